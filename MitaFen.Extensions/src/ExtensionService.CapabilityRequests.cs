/*
 * Decides whether each extension entry is missing, dormant, permission-required, ready or removed,
 * and answers the capability requests a running extension process sends to the host. HostRequest
 * wraps HostRequestCore, which checks in a fixed order: the service is not stopping, a process
 * exists and the package is enabled; the capability is granted and declared; the interaction
 * catalog allows it. Only then is the request answered locally, passed to the file channel or
 * HostHandler, or queued on the shared operations queue. The feature, capability, rename and
 * uninstall methods run inside Locked with structure set, commit a new registry record, then
 * update the cached entry and call StructureChanged. The catalog and the active package list are
 * swapped whole through Volatile reads and writes, so readers see one complete value.
 */
#nullable enable annotations
#nullable disable warnings

using System.Collections.Concurrent;
using MitaFen.ExtensionContracts;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading.Channels;
using System.Text.Json;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>
    /// Until this is called the catalog is null, and ValidateInteractionRequest answers every
    /// interaction request with host_unavailable.
    /// </summary>
    public void ConfigureInteractionCatalog(HostCatalogSnapshot catalog) => Volatile.Write(ref interactionCatalog, new HostInteractionCatalog(catalog));

    /// <summary>
    /// Receives the extension id with the request; while it is null, every request routed to it
    /// gets host_unavailable instead of an exception.
    /// </summary>
    public Func<string, CapabilityRequest, CancellationToken, Task<CapabilityResult>> HostHandler { get; set; }

    public void SetActivePackages(string[] ids)
    {
        // Duplicates are dropped and the ids sorted, so ["b","a","a"] and ["a","b"] both become
        // ["a","b"] and compare equal below, which avoids a needless Signal.
        var values = ids.Distinct().Order().ToArray();
        if (Volatile.Read(ref activePackages).SequenceEqual(values)) return;
        Volatile.Write(ref activePackages, values);
        Signal();
    }

    /// <summary>
    /// An empty string means the entry may start. A managed runtime is checked for a code execution
    /// error first; otherwise the first required capability without a grant yields the prompt
    /// message.
    /// </summary>
    string PermissionError(Entry e)
    {
        if (e.Package.Manifest.Runtime.Kind == "managed")
        {
            var m = CodeExecutionError(e.Installed);
            if (m is { Length: > 0 }) return m;
        }
        if (e.Package.Manifest.Capabilities.Required.Any(c => !e.Installed.GrantedCapabilities.Contains(c))) return "请先允许此 MOD 声明的必需能力。";
        return "";
    }

    /// <summary>
    /// The missing state applies only to sources owned by a directory source whose path now exists
    /// neither as a directory nor as a file; every other entry gets dormant or permission-required
    /// from PermissionError.
    /// </summary>
    void SetDormant(Entry e)
    {
        if (directorySources.Any(source => source.Owns(e.Installed.SourceKey)) &&
            !Directory.Exists(e.Installed.SourceKey) && !File.Exists(e.Installed.SourceKey))
        {
            e.Error = LocalSourceMissingError;
            e.State = "missing";
            return;
        }
        e.Error = PermissionError(e);
        e.State = e.Error.Length == 0 ? "dormant" : "permission-required";
    }

    /// <summary>
    /// The manifest must declare the id under that kind, and the package's feature key for it must
    /// not be in DisabledFeatures. A wrist-summary also needs a SummaryView, and an unknown kind is
    /// never enabled.
    /// </summary>
    bool ContributionEnabled(Entry e, string kind, string id) => kind switch
    {
        "widget" => e.Package.Manifest.Contributes.Widgets.Any(w => w.Id == id),
        "wrist" => e.Package.Manifest.Contributes.WristPages.Any(w => w.Id == id),
        "wrist-summary" => e.Package.Manifest.Contributes.WristPages.Any(w => w.Id == id && w.SummaryView is not null),
        "action" => e.Package.Manifest.Contributes.Actions.Any(w => w.Id == id),
        _ => false
    } && !e.Installed.DisabledFeatures.Contains(e.Package.Feature(kind, id));

    /// <summary>
    /// Actions of disabled features are kept but reported with Enabled false and reason
    /// feature_disabled; with no process the result is an empty snapshot.
    /// </summary>
    ActionStateSnapshot EffectiveActions(Entry e)
    {
        var snapshot = e.Process?.Actions ?? new(1, []);
        return snapshot with { Actions = snapshot.Actions.Select(a => ContributionEnabled(e, "action", a.ActionId) ? a : a with { Enabled = false, DisabledReason = "feature_disabled" }).ToArray() };
    }

    /// <summary>
    /// Returns null when the request may proceed, with view set to the matching context; otherwise
    /// returns an error code and view may stay null.
    /// </summary>
    string ValidateViewRequest(Entry e, JsonElement data, out ViewContext view)
    {
        view = null;
        if (!e.Package.Manifest.RequiredFeatures.Contains("view.requests")) return "feature_required";
        ViewControlRequest r; try { r = ExtensionJson.Read<ViewControlRequest>(data); }
        catch (JsonException) { return "invalid_request"; }
        view = e.Process?.Contexts.SingleOrDefault(v => v.ViewId == r.ViewId);
        // A request naming an older activation or context revision than the live view is refused,
        // so a reply meant for a previous view state cannot act on the current one.
        if (view is null || r.ActivationId != view.ActivationId || r.ContextRevision != view.ContextRevision) return "stale_context";
        var instanceId = view.InstanceId;
        if (!repository.Registry.Instances.Any(i => i.Id == instanceId && i.ExtensionId == e.Installed.Id) ||
            !ContributionEnabled(e, view.Kind, view.ContributionId)) return "target_missing";
        var resize = r.Operation == "resize";
        var opacity = r.Operation == "opacity";
        var hand = r.Operation == "hand";
        var visibility = r.Operation == "visibility";
        var display = r.Operation == "display-policy";
        // The flags above are computed before this check, but they are only used once the
        // operation is known to be one of these eight.
        if (r.Operation is not ("focus" or "visibility" or "reset-size" or "resize" or "opacity" or "restore" or "hand" or "display-policy"))
            return "unsupported_operation";
        // Each field is allowed only with its own operation, so focus, reset-size and restore must
        // carry none. Resize needs at least one of width, height or scale, sizes in 1..16384 and
        // scale in 0.45..2; opacity must be in 0.1..1. For example resize with Width 0, or opacity
        // 0.05, gives invalid_request. NaN is rejected explicitly, since it would pass the range
        // patterns.
        if ((!resize && (r.Width != null || r.Height != null || r.Scale != null)) ||
            (!opacity && r.Opacity != null) ||
            (!hand && r.Hand != null) ||
            (!visibility && r.Visible != null) ||
            (!display && (r.Pinned != null || r.AutoHide != null || r.AlwaysVisible != null || r.RevealInView != null)) ||
            (resize && ((r.Width is null && r.Height is null && r.Scale is null) || r.Width is <= 0 or > 16384 || r.Height is <= 0 or > 16384 || (r.Scale is { } scale && (double.IsNaN(scale) || scale is < 0.45 or > 2)))) ||
            (opacity && (r.Opacity is not { } level || double.IsNaN(level) || level is < 0.1 or > 1)) ||
            (hand && r.Hand is not ("left" or "right")) ||
            (visibility && r.Visible is null) ||
            (display && r.Pinned is null && r.AutoHide is null && r.AlwaysVisible is null && r.RevealInView is null))
        {
            return "invalid_request";
        }
        return null;
    }

    /// <summary>
    /// An entry counts as active while it has management work, holds the background grant, is in
    /// the active package list, or has a desired view of an existing instance of its own whose
    /// contribution is enabled. A hidden view counts only if retained and the package requires
    /// view.requests.
    /// </summary>
    bool HasActivity(Entry e) =>
        e.Management.Count > 0 ||
        e.Installed.GrantedCapabilities.Contains("lifecycle.background") ||
        Volatile.Read(ref activePackages).Contains(e.Installed.Id) ||
        Volatile.Read(ref desired).Any(v => (v.Visible || v.RetainWhileHidden && e.Package.Manifest.RequiredFeatures.Contains("view.requests")) &&
        repository.Registry.Instances.Any(i => i.Id == v.InstanceId && i.ExtensionId == e.Installed.Id) &&
        ContributionEnabled(e, v.Kind, v.ContributionId));

    /// <summary>
    /// Only a dormant entry is started; a missing or permission-required one falls through to the
    /// next check and throws with its stored error.
    /// </summary>
    async Task Wake(Entry e, CancellationToken ct)
    {
        if (!e.Installed.Enabled || e.Installed.Removed) throw new InvalidOperationException("请先启用扩展。");
        if (e.State == "dormant") await Start(e, ct);
        if (e.State != "ready") throw new InvalidOperationException(e.Error.Length > 0 ? e.Error : "extension_unavailable");
        e.LastActivity = Environment.TickCount64;
    }

    async Task Sleep(Entry e)
    {
        // Process is cleared before any awaiting, so requests arriving during teardown see no
        // process and HostRequestCore answers stale_context; the old process is disposed last.
        var process = e.Process;
        e.Process = null; await e.Files.CloseAsync();
        e.Operations.Interrupt(false); e.Subscriptions.Clear(); e.ViewStates.Clear(); e.ContentContexts.Clear(); e.Management.Clear();
        e.State = "dormant";
        if (process is not null) await process.DisposeAsync();
        StructureChanged();
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id. Feature keys are compared ordinally, and the
    /// cached entry is updated only after the commit succeeds.
    /// </summary>
    public Task SetFeatureAsync(string id, string feature, bool enabled, CancellationToken ct = default) => Locked(async view =>
    {
        var installed = repository.Registry.Packages.SingleOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException();
        var disabled = installed.DisabledFeatures.ToHashSet(StringComparer.Ordinal);
        if (enabled) disabled.Remove(feature); else disabled.Add(feature);
        var next = installed with { DisabledFeatures = [.. disabled] };
        await repository.CommitAsync(r => WithPackage(r, next), view);
        if (entries.TryGetValue(id, out var entry)) entry.Installed = next;
        StructureChanged();
    }, ct, structure: true);

    public Task SetCapabilityAsync(string id, string capability, bool granted, CancellationToken ct = default) => Locked(async view =>
    {
        var installed = repository.Registry.Packages.SingleOrDefault(p => p.Id == id) ?? throw new KeyNotFoundException();
        // Grants are compared ordinally; adding an existing grant or removing an absent one still
        // commits an unchanged list.
        var granted_set = installed.GrantedCapabilities.ToHashSet(StringComparer.Ordinal);
        if (granted) granted_set.Add(capability); else granted_set.Remove(capability);
        var next = installed with { GrantedCapabilities = [.. granted_set] };
        // The running process's capability runtime is changed before the grant is persisted. If
        // that throws or is cancelled, the registry keeps the old grant.
        if (entries.GetValueOrDefault(installed.Id)?.Process is { } running)
            await running.ChangeCapabilityAsync(capability, granted, () => repository.CommitAsync(r => WithPackage(r, next), view), view);
        else await repository.CommitAsync(r => WithPackage(r, next), view);
        // A dormant entry is checked again, so a required grant moves it out of, or into,
        // permission-required; a started one that loses a required grant is put to sleep first.
        if (entries.TryGetValue(id, out var entry))
        {
            entry.Installed = next;
            if (!granted && entry.State == "ready" && entry.Package.Manifest.Capabilities.Required.Contains(capability)) await Sleep(entry);
            // After Sleep the state is dormant, so this line moves the entry to
            // permission-required with the message from PermissionError.
            if (next.Enabled && entry.State is "dormant" or "permission-required") SetDormant(entry);
        }
        StructureChanged();
    }, ct, structure: true);

    public Task RenameInstanceAsync(Guid id, string name, CancellationToken ct = default) => Locked(async view =>
    {
        // A null name is treated as empty, so null, "" and "   " all fail the 1..128 length check
        // after trimming.
        var normalized = (name ?? "").Trim();
        if (normalized.Length is 0 or > 128) throw new ArgumentException("placement_name_invalid", nameof(name));
        var instance = repository.Registry.Instances.SingleOrDefault(i => i.Id == id);
        if (instance is null) throw new KeyNotFoundException("placement_not_found");
        // An unchanged name returns before any commit and without StructureChanged.
        if (string.Equals(instance.Name, normalized, StringComparison.Ordinal)) return;
        await repository.CommitAsync(r => r with { Instances = r.Instances.Select(i => i.Id == id ? i with { Name = normalized } : i).ToArray() }, view);
        StructureChanged();
    }, ct, structure: true);

    void DeletePhysicalSource(string sourcePath)
    {
        // Nothing outside OwnsLocalPath is touched, and a blank path is ignored rather than
        // resolved to the current directory.
        if (string.IsNullOrWhiteSpace(sourcePath) || !OwnsLocalPath(sourcePath)) return;
        var path = Path.GetFullPath(sourcePath);
        ExtensionPackage.RejectLinks(path);
        if (Directory.Exists(path))
        {
            ExtensionPackage.Files(path);
            Directory.Delete(path, true);
        }
        else if (File.Exists(path)) File.Delete(path);
    }

    public Task UninstallAsync(string id, bool clearData = false, CancellationToken ct = default, bool deleteSource = false) => Locked(async view =>
    {
        var e = repository.Registry.Packages.SingleOrDefault(p => p.Id == id);
        // An id no package has is an unreadable source's path: it is deleted on request and its
        // error dismissed.
        if (e is null) { if (deleteSource) DeletePhysicalSource(id); ClearSourceState(id, dismissError: true); StructureChanged(); return; }
        if (deleteSource) DeletePhysicalSource(e.SourceKey);
        var running = entries.GetValueOrDefault(id);
        // The record stays marked removed so a directory scan does not import it again; deleting
        // the source drops it. Instances and their state go with clearData or deleteSource.
        var next = e with { Enabled = false, Removed = true };
        var instances = repository.Registry.Instances.Where(i => i.ExtensionId == id).Select(i => i.Id).ToArray();
        await CommitUninstall(id, next, deleteSource, clearData, view);
        // Instance state is deleted only after the uninstall commit, using ids collected before
        // it.
        if (clearData || deleteSource) foreach (var instance in instances) await repository.DeleteInstanceStateAsync(id, instance, view);
        // Data is deleted only under the data root. The appended separator keeps a
        // sibling such as root "C:\ws" from matching "C:\ws2\x". Case is ignored.
        if (clearData && Path.GetFullPath(e.SourceKey) is var source &&
            Path.GetFullPath(repository.Root) is var root && source.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            Directory.Delete(source, true);
        if (running is not null)
        {
            // The process is stopped only after the registry is saved.
            if (running.Process is not null) await Sleep(running);
            running.Installed = next; running.State = "removed";
            // Without deleteSource the entry stays cached with state removed; only deleting the
            // source drops it from entries.
            if (deleteSource) entries.TryRemove(id, out _);
        }
        StructureChanged();
    }, ct, structure: true);

    /// <summary>
    /// Every result, including failures, passes through ResultFor. Exceptions become a failed
    /// result unless the caller's token was cancelled, in which case they propagate.
    /// </summary>
    async Task<CapabilityResult> HostRequest(Entry e, CapabilityRequest request, CancellationToken ct)
    {
        try
        {
            var result = await HostRequestCore(e, request, ct);
            return ResultFor(e, result);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return ResultFor(e, Failed(ex));
        }
    }

    Task<CapabilityResult> HostRequestCore(Entry e, CapabilityRequest request, CancellationToken ct)
    {
        // Checked first so a request from a process being stopped, or from a disabled package, is
        // refused before any grant check.
        if (stopping.IsCancellationRequested || e.Process is null || !e.Installed.Enabled)
            return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "stale_context"));
        // A grant alone is not enough: the capability must also be declared as required or
        // optional, so a stored grant for an undeclared capability is refused.
        if (!e.Installed.GrantedCapabilities.Contains(request.Capability) ||
            !e.Package.Manifest.Capabilities.Required.Concat(e.Package.Manifest.Capabilities.Optional).Contains(request.Capability))
            return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "permission_denied"));
        // Also answers host.catalog itself, which therefore never reaches the branches below.
        if (ValidateInteractionRequest(e, request) is { } invalid) return Task.FromResult(invalid);
        if (request.Capability is "host.context.read" or "host.subscriptions") return Task.FromResult(RequestHostContext(e, request));
        if (request.Capability == "host.operations") return Task.FromResult(RequestOperation(e, request.Parameters));
        if (request.Capability == "files.json")
        {
            if (!Supports(e, "host.files.json")) return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "feature_required"));
            // The file channel receives a callback, not a result, so it decides when HostHandler
            // is called and with which token.
            return Task.FromResult(e.Files.Request(request.Parameters, token => HostHandler?.Invoke(e.Installed.Id, request, token) ?? Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "host_unavailable"))));
        }
        if (request.Capability == "view.control")
        {
            // A valid view.control request is not answered here; it falls through to the
            // operations queue below.
            if (ValidateViewRequest(e, request.Parameters, out _) is { } violation)
                return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, violation));
        }
        if (request.Capability == "lifecycle.background") return Task.FromResult(new CapabilityResult(true, ExtensionJson.Value(new { background = true })));
        if (request.Capability == "content.read")
            return Task.FromResult(new CapabilityResult(true, ExtensionJson.Value(repository.Registry.Instances.Where(i => i.ExtensionId == e.Installed.Id).ToArray())));
        if (request.Capability is "workspace.read" or "capture.read" or "host.action-state" or "host.settings.read")
            return HostHandler?.Invoke(e.Installed.Id, request, ct) ?? Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "host_unavailable"));
        // The limit is shared by all extensions: once 64 operations wait, every queued request is
        // refused with host_busy.
        if (operations.Count >= 64) return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "host_busy"));
        // host.execute keeps the caller's OperationId so a retry can find the earlier operation;
        // other requests get a new Guid and are never matched.
        var id = request.Capability == "host.execute" ? ExtensionJson.Read<HostCommandRequest>(request.Parameters).OperationId : Guid.NewGuid();
        // An operation is tracked for host.execute, or when the extension supports
        // host.operations.
        var operation = new HostOperation(e.Installed.Id, e.Process.Activation, id, request, request.Capability == "host.execute" || Supports(e, "host.operations"));
        if (operation.Tracked)
        {
            // When GetOrAdd returns a different instance, this request repeats one already held:
            // an identical capability and deep-equal parameters get that operation's snapshot
            // without queueing again, while any difference is an operation_conflict.
            var existing = e.Operations.GetOrAdd(operation);
            if (!ReferenceEquals(existing, operation))
            {
                if (existing.Request.Capability != request.Capability || !JsonElement.DeepEquals(existing.Request.Parameters, request.Parameters))
                    return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, "operation_conflict"));
                return Task.FromResult(new CapabilityResult(true, ExtensionJson.Value(existing.Snapshot())));
            }
        }
        operations.Enqueue(operation);
        Signal();
        // The answer only confirms queueing; the operation runs later after Signal wakes the queue
        // processing.
        return Task.FromResult(new CapabilityResult(true, ExtensionJson.Value(new { operationId = operation.Id, status = "queued" })));
    }

    /// <summary>
    /// Null lets the request go on. Host interaction requests need the host.interaction feature and
    /// a configured catalog; a command or settings write must pass the catalog's checks. The
    /// catalog request itself is answered here with the catalog.
    /// </summary>
    CapabilityResult? ValidateInteractionRequest(Entry e, CapabilityRequest request)
    {
        // Only these five capabilities are checked; any other gets null and continues in
        // HostRequestCore.
        if (request.Capability is not ("host.catalog" or "host.execute" or "host.action-state" or "host.settings.read" or "host.settings.write")) return null;
        if (!Supports(e, "host.interaction")) return new CapabilityResult(false, ExtensionJson.Empty, "feature_required");
        var catalog = Volatile.Read(ref interactionCatalog);
        if (catalog is null) return new CapabilityResult(false, ExtensionJson.Empty, "host_unavailable");
        try
        {
            if (request.Capability == "host.catalog") return new CapabilityResult(true, ExtensionJson.Value(catalog.Describe()));
            // The catalog receives a predicate that asks Granted for each capability it needs.
            // InvalidDataException and UnauthorizedAccessException become failed results carrying
            // their message, while other exceptions reach HostRequest, which turns them into
            // failed results through Failed.
            if (request.Capability == "host.execute") catalog.Validate(ExtensionJson.Read<HostCommandRequest>(request.Parameters), c => Granted(e, c));
            else if (request.Capability == "host.settings.write") catalog.Validate(ExtensionJson.Read<HostSettingsWrite>(request.Parameters), c => Granted(e, c));
        }
        catch (JsonException) { return new CapabilityResult(false, ExtensionJson.Empty, "invalid_request"); }
        catch (Exception error) when (error is InvalidDataException or UnauthorizedAccessException) { return new CapabilityResult(false, ExtensionJson.Empty, error.Message); }
        return null;
    }
}
