/*
 * Keeps installed extensions in step with their directory sources and checks requests that
 * extensions send back to the host. RefreshDirectorySource expands a source's pending full or
 * targeted scan into candidate paths and fingerprints each folder or .vrdhmod.zip. It imports or
 * updates changed packages and marks vanished ones missing. The per-path dictionaries
 * sourceAttempts and sourceErrors and the set dismissedSourceErrors carry results between scans.
 * ValidateActionOrigin, ViewRequestError and RequestHostContext check a caller's activation,
 * features and granted capabilities before an action, view request or host-context read goes
 * ahead.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>
    /// Error set on an entry whose source path no longer exists; a later scan that finds the path
    /// again clears it.
    /// </summary>
    private const string LocalSourceMissingError = "本地 MOD 来源已移走；放回原目录后恢复。";
    /// <summary>
    /// runtimeHeartbeat holds Environment.TickCount64 from the last SetRuntimeContext call, and
    /// ReadHostContext uses it to judge freshness.
    /// </summary>
    private HostRuntimeContext? runtimeContext; private long runtimeHeartbeat, nextSubscriptionCheck;
    private HostInteractionCatalog? interactionCatalog;
    /// <summary>
    /// Throws an error code unless the action's claimed origin still matches a live, visible,
    /// interactable view. Wrist-summary views are rejected outright as read-only.
    /// </summary>
    private void ValidateActionOrigin(Entry e,ActionContribution definition,ActionInvocation action)
    {
        if(action.Origin=="wrist-summary" || e.Process?.Contexts.Any(c=>c.ViewId==(action.ViewId??action.Source?.ViewId)&&c.Kind=="wrist-summary")==true)throw new InvalidOperationException("read_only_view");
        // Extensions without the actions.origin feature may not send a Source at all, and their
        // actions skip origin checks.
        if(!Supports(e,"actions.origin"))
        {
            if(action.Source is not null)throw new InvalidOperationException("feature_required");
            return;
        }
        ActionOriginContext? source=action.Source;
        if(source is null || source.Surface!=action.Origin)throw new InvalidOperationException("stale_origin");
        // An origin with no view is accepted only for toolbar or binding surfaces that carry no
        // contribution, revision 0 and no ViewId.
        if(source.ViewId is not Guid viewId)
        {
            if((source.Surface is "toolbar" or "binding") && source.ContributionId is null && source.ContextRevision==0 && action.ViewId is null)return;
            throw new InvalidOperationException("stale_origin");
        }
        // SingleOrDefault throws if two contexts share the same ViewId, so duplicate views never
        // validate.
        ViewContext? context=e.Process?.Contexts.SingleOrDefault(c=>c.ViewId==viewId);
        // The view must match the action's activation, workspace, revision and contribution. It
        // must also still be visible, enabled and present in the host's desired set with the same
        // instance, kind and workspace.
        if(context is null || context.ActivationId!=action.ActivationId || context.WorkspaceId!=action.WorkspaceId || context.ContextRevision!=source.ContextRevision ||
            context.ContributionId!=source.ContributionId || !context.Visible || context.Window?.CanInteract==false ||
            !ContributionEnabled(e,context.Kind,context.ContributionId) || !Volatile.Read(ref desired).Any(v=>v.InstanceId==context.InstanceId && v.Kind==context.Kind &&
            v.ContributionId==context.ContributionId && v.WorkspaceId==context.WorkspaceId && v.Visible && (v.Window?.CanInteract??true)))throw new InvalidOperationException("stale_origin");
        if(source.Surface=="toolbar")
        {
            // A toolbar action needs a widget context. When the definition targets "instance", the
            // action's InstanceId must equal the widget's. The action must also carry no ViewId
            // and revision 0.
            if(context.Kind=="widget" && !(definition.Target=="instance" && context.InstanceId!=action.InstanceId) && action.ViewId is null && action.ContextRevision==0)return;
        }
        else if(source.Surface=="widget-toolbar"
            && context.Kind=="widget" && definition.WidgetToolbar==context.ContributionId && context.InstanceId==action.InstanceId && action.ViewId is null)return;
        else if(source.Surface==context.Kind && viewId==action.ViewId && action.ContextRevision==context.ContextRevision)return;
        throw new InvalidOperationException("stale_origin");
    }

    private readonly ExtensionRepository repository;
    private readonly string hostPath, localDirectory, bundledDirectory;
    private readonly Func<string?> launchError;
    private readonly Task runner;
    private long revision, structureRevision; private DateTime nextHealth;
    /// <summary>
    /// Paths are normalised with GetFullPath so these keys match the ones the scanner uses.
    /// Dismissing an error suppresses it during full scans until a targeted scan of that path
    /// arrives.
    /// </summary>
    private void ClearSourceState(string? path, bool dismissError = false)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var full = Path.GetFullPath(path);
        sourceAttempts.Remove(full);
        sourceErrors.Remove(full);
        if (dismissError) dismissedSourceErrors.Add(full);
    }
    /// <summary>
    /// Matches only direct children of the local directory: with local "C:\mods\", "C:\mods\a" is
    /// owned but "C:\mods\a\b" is not. Comparison ignores case and trailing separators.
    /// </summary>
    internal bool OwnsLocalPath(string path) => !string.IsNullOrWhiteSpace(localDirectory)
        && string.Equals(Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)),
            Path.GetFullPath(localDirectory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matches any depth under the bundled directory, because the prefix ends in a separator and so
    /// "C:\bundledX" does not match "C:\bundled".
    /// </summary>
    internal bool IsBundledPath(string path) => !string.IsNullOrWhiteSpace(bundledDirectory) && Path.GetFullPath(path).StartsWith(
        Path.GetFullPath(bundledDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Forgets every recorded attempt, error and dismissal, then forces a full scan of each source
    /// under the structure lock.
    /// </summary>
    public Task RefreshSourcesAsync(CancellationToken ct = default) => Locked(async token =>
    {
        sourceAttempts.Clear(); sourceErrors.Clear(); dismissedSourceErrors.Clear();
        foreach (var source in directorySources) { source.MarkFullNow(); await RefreshDirectorySource(source, token); }
    }, ct, structure: true);

    /// <summary>
    /// Dropping the attempt lets the same fingerprint be imported again when the source refreshes
    /// this key.
    /// </summary>
    private void RetryDirectorySource(InstalledExtension installed)
    {
        var source = directorySources.FirstOrDefault(s=>s.Owns(installed.SourceKey));
        if (source is null) return; sourceAttempts.Remove(installed.SourceKey); source.Refresh(installed.SourceKey);
    }
    private async Task RefreshDirectorySources(CancellationToken ct) { foreach (var source in directorySources) await RefreshDirectorySource(source, ct); }
    private async Task RefreshDirectorySource(ExtensionDirectorySource source, CancellationToken ct)
    {
        // Take reports whether anything is pending; all requests a full scan, and targeted lists
        // individual changed paths.
        if (!source.Take(out var all, out var targeted)) return;
        var targets = new HashSet<string>(targeted, StringComparer.OrdinalIgnoreCase);
        // A single target is a confirmed change under that source, not proof this
        // is a full directory scan. Full scans still remove packages that disappeared
        // from their source; targeted scans preserve other installs from the same root.
        var changedState = false;
        try
        {
            ExtensionPackage.RejectLinks(source.Root);
            if (all)
            {
                if (Directory.Exists(source.Root))
                {
                    // A full scan covers folders with a manifest, loose zips, every registry
                    // record from this source and every path with an outstanding error. Records
                    // whose path vanished are then visited and marked missing.
                    targets.UnionWith(Directory.EnumerateDirectories(source.Root).Where(p => File.Exists(Path.Combine(p, "manifest.json"))));
                    targets.UnionWith(Directory.EnumerateFiles(source.Root, "*.vrdhmod.zip"));
                }
                targets.UnionWith(repository.Registry.Packages.Where(p => source.Owns(p.SourceKey)).Select(p => p.SourceKey));
                targets.UnionWith(sourceErrors.Keys.Where(source.Owns));
            }
            // Reaching here means the root itself is readable, so a root-level error is cleared.
            changedState |= sourceErrors.Remove(source.Root);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // When the root is unreadable, no path under it is processed in this pass.
            ReportSourceError(source.Root, error.Message); return;
        }
        foreach (var path in targets.Order(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // A targeted change lifts a dismissal, so a path the user dismissed is re-examined
            // once it actually changes.
            if (!all) dismissedSourceErrors.Remove(path);
            if (dismissedSourceErrors.Contains(path)) { sourceAttempts.Remove(path); changedState |= sourceErrors.Remove(path); continue; }
            var previous = repository.Registry.Packages.SingleOrDefault(p => p.SourceKey.Equals(path, StringComparison.OrdinalIgnoreCase));
            var folder = Directory.Exists(path); var zip = !folder && File.Exists(path);
            // A removed package stays out of management even if its source reappears.
            if (previous?.Removed == true)
            {
                // Removed packages may resurface when a previously missing
                // source directory is recreated. Never re-import/recover a
                // package the user explicitly removed from management.
                sourceAttempts.Remove(path);
                changedState |= sourceErrors.Remove(path);
                // Only removed records from the local directory are purged once
                // their source path is gone; other sources may return.
                if (!folder && !zip && OwnsLocalPath(path))
                {
                    await repository.CommitAsync(r => r with { Packages = r.Packages.Where(p => p.Id != previous.Id).ToArray() }, ct);
                    entries.TryRemove(previous.Id, out _); loadErrors.Remove(previous.Id); changedState = true;
                }
                continue;
            }
            var attempted = false;
            try
            {
                // The source is gone: the running entry is put to sleep, its management state is
                // cleared and it is shown as missing, while the registry record is kept.
                if (!folder && !zip)
                {
                    sourceAttempts.Remove(path); changedState |= sourceErrors.Remove(path);
                    if (previous is not null && entries.TryGetValue(previous.Id, out var missing) && missing.State != "missing")
                    {
                        await Sleep(missing);
                        missing.Management.Clear(); missing.State = "missing"; missing.Error = LocalSourceMissingError; changedState = true;
                    }
                    continue;
                }
                if (folder && !File.Exists(Path.Combine(path, "manifest.json")))
                {
                    // A folder that briefly lacks its manifest keeps the installed version. The
                    // throw reports the error and, with attempted still false, queues a retry.
                    if (previous is not null) throw new IOException("manifest.json 暂时不可用，继续使用上一版。");
                    changedState |= sourceErrors.Remove(path); sourceAttempts.Remove(path); continue;
                }
                // Only reachable for targeted paths, since a full scan never adds other file
                // types.
                if (!folder && !path.EndsWith(".vrdhmod.zip", StringComparison.OrdinalIgnoreCase)) continue;
                var packageFingerprint = folder ? ExtensionPackage.Load(path).Hash : "";
                if (!folder)
                {
                    // The size limit is 256 MiB, or 268,435,456 bytes; larger zips are reported as
                    // errors without being hashed.
                    ExtensionPackage.RejectLinks(path); if (new FileInfo(path).Length > 256L * 1024 * 1024) throw new InvalidDataException("本地 MOD 压缩包过大。");
                    using var stream = File.OpenRead(path); packageFingerprint = Convert.ToHexString(SHA256.HashData(stream));
                }
                // Successful import and update are both terminal; an unchanged
                // fingerprint is not imported again.
                if (sourceAttempts.TryGetValue(path, out var seen) && seen.Fingerprint == packageFingerprint)
                {
                    // Automatic is true only after a complete success, so an error from a failed
                    // update survives while the fingerprint is unchanged.
                    if (seen.Automatic) changedState |= sourceErrors.Remove(path);
                    continue;
                }
                sourceAttempts.Remove(path);
                // Folders with an unchanged hash and no pending candidate skip import; zips are
                // imported every time their fingerprint is new.
                if (previous?.PackageHash != packageFingerprint || previous?.CandidatePath is not null || !folder)
                    await ImportPackage(path, replaceSource: false, ct);
                // ImportPackage is the single source of truth for the installed
                // record; read it back rather than re-deriving it.
                var installed = repository.Registry.Packages.Single(p => p.SourceKey.Equals(path, StringComparison.OrdinalIgnoreCase));
                // An entry that was missing returns to dormant if enabled, otherwise to disabled,
                // and its error is cleared.
                if (entries.GetValueOrDefault(installed.Id) is { State: "missing" } restore)
                {
                    restore.Error = "";
                    if (installed.Enabled) SetDormant(restore);
                    else restore.State = "disabled";
                    changedState = true;
                }
                // The attempt is recorded with Automatic false before UpdateAsync, so if the update
                // throws, the same fingerprint is not imported again, its error survives later
                // scans, and the source is not queued for retry.
                sourceAttempts[path] = (packageFingerprint, false); attempted = true;
                if (installed.CandidatePath is not null) await UpdateAsync(installed.Id, ct, retainViews: true);
                sourceAttempts[path] = (packageFingerprint, true); changedState = true;
                changedState |= sourceErrors.Remove(path);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error) { ReportSourceError(path, error.Message); if (!attempted) source.Retry(path); }
        }
        if (changedState) StructureChanged();
    }

    public Func<ExtensionViewRequest, CancellationToken, Task<CapabilityResult>>? ViewRequestHandler { get; set; }

    /// <summary>
    /// Returns "stale_context" when the extension is unknown, disabled, from another activation or
    /// lacks view.control; otherwise ValidateViewRequest decides.
    /// </summary>
    public string? ViewRequestError(ExtensionViewRequest request)
    {
        if (!entries.TryGetValue(request.ExtensionId, out var entry)
            || entry.Process?.Activation != request.View.ActivationId
            || !entry.Installed.Enabled || !Granted(entry, "view.control")) return "stale_context";
        return ValidateViewRequest(entry, ExtensionJson.Value(request.Request), out _);
    }

    /// <summary>
    /// The heartbeat is refreshed on every call. Signal fires only when the new context differs by
    /// value from the previous one.
    /// </summary>
    public void SetRuntimeContext(HostRuntimeContext context)
    {
        var previous = Interlocked.Exchange(ref runtimeContext, context);
        Interlocked.Exchange(ref runtimeHeartbeat, Environment.TickCount64);
        if (previous != context) Signal();
    }

    CapabilityResult ReadHostContext(Entry e)
    {
        var runtime = Volatile.Read(ref runtimeContext);
        // The context counts as fresh only if SetRuntimeContext ran within the last 2000 ms. Stale
        // context is withheld, but view contexts are still returned.
        var fresh = runtime is not null && Environment.TickCount64 - Interlocked.Read(ref runtimeHeartbeat) < 2000;
        var contexts = (e.Process?.Contexts ?? Array.Empty<ViewContext>()).OrderBy(v => v.ViewId)
                .Select(v => new HostViewContext(v, e.ViewStates.GetValueOrDefault(v.ViewId))).ToArray();
        // Presentation is dropped without the host.presentation feature. Its contents and stage
        // window are emptied unless workspace.read or capture.read is granted.
        if (runtime is not null) { runtime = runtime with { Presentation = !Supports(e, "host.presentation") ? null
            : runtime.Presentation is { } presentation && !Granted(e, "workspace.read") && !Granted(e, "capture.read")
            ? presentation with { Contents = [], StageWindowId = null } : runtime.Presentation }; }
        return new CapabilityResult(true,
            ExtensionJson.Value(new HostContextSnapshot(fresh, fresh ? runtime : null, contexts)));
    }
    static ViewHostState? StateFor(Entry e,ViewHostState? state) =>
        state is null || Supports(e,"host.presentation") ? state : state with { Presentation = null };

    /// <summary>
    /// An unknown topic maps to "", which RequestHostContext rejects as invalid_request.
    /// </summary>
    static string TopicPermission(string topic) => topic switch
    {
        "context" => "host.context.read",
        "content" => "content.read",
        "workspace" => "workspace.read",
        "capture" => "capture.read",
        _ => ""
    };

    /// <summary>
    /// A capability counts only if the user granted it and the manifest declares it as required or
    /// optional. A grant the manifest never declared is ignored.
    /// </summary>
    static bool Granted(Entry e, string permission) =>
        e.Installed.GrantedCapabilities.Contains(permission)
        && e.Package.Manifest.Capabilities.Required.Concat(e.Package.Manifest.Capabilities.Optional).Contains(permission);
    CapabilityResult RequestHostContext(Entry e, CapabilityRequest request)
    {
        // Reading context needs the host.context feature; every other capability routed here needs
        // host.subscriptions.
        var featureName = request.Capability == "host.context.read" ? "host.context" : "host.subscriptions";
        if (!e.Package.Manifest.RequiredFeatures.Contains(featureName))
            return new CapabilityResult(false, ExtensionJson.Empty, "feature_required");
        if (request.Capability == "host.context.read") return ReadHostContext(e);
        HostSubscriptionRequest value;
        try { value = ExtensionJson.Read<HostSubscriptionRequest>(request.Parameters); }
        catch (JsonException) { return new(false, ExtensionJson.Empty, "invalid_request"); }
        var permission = TopicPermission(value.Topic);
        if (permission.Length == 0 || value.Operation is not ("subscribe" or "unsubscribe"))
            return new(false, ExtensionJson.Empty, "invalid_request");
        // Context is a covered feature: permission-bearing topics cannot use it to
        // observe host state the extension package was not permitted to subscribe to.
        if (!Granted(e, permission) || (value.Topic == "context" && !e.Package.Manifest.RequiredFeatures.Contains("host.context")))
            return new(false, ExtensionJson.Empty, "permission_denied");
        // Unsubscribing from a topic with no subscription still succeeds.
        if (value.Operation is "unsubscribe") { e.Subscriptions.TryRemove(value.Topic, out _); return new(true, ExtensionJson.Empty); }
        // GetOrAdd makes repeated subscribes return the existing subscription id instead of
        // creating a second one. Signal then lets pending subscriptions be served.
        var subscription = e.Subscriptions.GetOrAdd(value.Topic, _ => new(e.Process!.Activation, _));
        Signal();
        return new(true, ExtensionJson.Value(new HostSubscriptionReceipt(subscription.Id, value.Topic)));
    }
}
