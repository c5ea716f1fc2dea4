/*
 * Serves the extension host's surface-facing operations: invoking actions, applying updates,
 * restoring management views, streaming frames and sending input to rendered surfaces, and
 * choosing providers. Most of them look up the entry by id and require its state to be "ready"
 * before reaching its process. Work that changes entries goes through Locked, while frame and
 * input queries read the entries dictionary directly. Each Entry keeps an OperationJournal of
 * HostOperation records that move from queued through executing to a final status and are trimmed
 * oldest-first once final. DisposeAsync cancels stopping, interrupts operations, waits for the
 * runner and then closes files and processes under the gate.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>
    /// Waits up to 500 polls of 10 ms (about 5 s) for the entry to appear, then reports
    /// "extension_unavailable" unless the entry is ready and declares the action. "open-content-ui"
    /// is served locally, by focusing the view, only when ViewId names a context still live in the
    /// process. Otherwise InvokeActionAsync checks and runs it, and a refusal comes back as the
    /// result's error.
    /// </summary>
    public async Task<ActionResult> InvokeAsync(string extensionId, ActionInvocation action, CancellationToken ct = default) { var result = new ActionResult(false, "extension_unavailable"); await Locked(async token => { for (var restore = 0; !entries.TryGetValue(extensionId, out _) && restore++ < 500; await Task.Delay(10, token)) { } if (entries.TryGetValue(extensionId, out var entry) && entry.State == "ready" && entry.Package.Manifest.Contributes.Actions.Any(a => a.Id == action.ActionId)) { if (action.ActionId == "open-content-ui" && action.ViewId is { } viewId && entry.Process?.Contexts.SingleOrDefault(c => c.ViewId == viewId) is { } context && ViewRequestHandler is not null && (await ViewRequestHandler(new ExtensionViewRequest(extensionId, context, new ViewControlRequest(viewId, context.ActivationId, context.ContextRevision, "focus")) { ExpectedState = entry.ViewStates.GetValueOrDefault(viewId) }, token)).Available) { entry.LastActivity = Environment.TickCount64; result = new(true, null); } else try { await InvokeActionAsync(extensionId, action, value => result = value, token); } catch (Exception error) when (error is InvalidOperationException or InvalidDataException) { result = new(false, error.Message); } } }, ct, false); return result; }
    /// <summary>
    /// Runs UpdateAsync through Locked with true as the last argument, as SelectProviderAsync does,
    /// while InvokeAsync passes false.
    /// </summary>
    public Task ApplyUpdateAsync(string id, CancellationToken ct = default) => Locked(token => UpdateAsync(id, token), ct, true);

    /// <summary>
    /// Reapplies saved management leases to an entry, each with a fresh context. The activation
    /// comes from the current process, or is Guid.Empty when there is none. The revision is raised
    /// by one, so a lease at revision 4 comes back at 5.
    /// </summary>
    private async Task RestoreManagement(Entry entry, ManagementLease[] leases, CancellationToken ct)
    {
        // Keeps only leases renewed less than 15,000 ms ago whose contribution is still a
        // management page. Renewed at tick 100,000 and checked at 114,999, a lease is kept;
        // checked at 115,000, the gap is not below 15,000 and it is dropped.
        foreach (var lease in leases.Where(l => Environment.TickCount64 - l.Renewed < 15_000
            && entry.Package.ManagementPages.Any(p => p.Id == l.Context.ContributionId)))
        {
            // Only InvalidOperationException skips a lease; any other exception leaves the loop
            // and the leases after it are not restored.
            try { ValidateManagementTarget(entry, lease.Context.ContributionId, lease.Context.InstanceId, lease.Surface); }
            catch (InvalidOperationException) { continue; }
            await ApplyManagementContext(entry, lease.Context with { ActivationId = entry.Process?.Activation ?? Guid.Empty, ContextRevision = lease.Context.ContextRevision + 1 }, ct, surface: lease.Surface);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes every presentation's liveness check false and signals the runner
        // before anything is torn down.
        stopping.Cancel();
        foreach (var entry in entries.Values)
        {
            // Without includeExecuting only queued operations become interrupted; executing ones
            // are left to finish.
            entry.Operations.Interrupt();
        }
        foreach (var source in directorySources)
        {
            source.Dispose();
        }
        // Waits at most 7 s and ignores any exception, including the timeout, so the IsCompleted
        // check below decides what happens next.
        try { await runner.WaitAsync(TimeSpan.FromSeconds(7)); } catch { }
        if (!runner.IsCompleted)
        {
            foreach (var entry in entries.Values)
            {
                // The runner is still going, so executing operations are closed as interrupted
                // with "outcome_unknown", because their result cannot be confirmed.
                entry.Operations.Interrupt(includeExecuting: true);
            }
        }
        // Takes the gate without a token, so disposal waits for any locked work still in flight;
        // the finally block releases it even if a close throws.
        await gate.WaitAsync();
        try
        {
            foreach (var entry in entries.Values)
            {
                // Files close before the process is disposed. An exception on one entry stops the
                // loop for all entries after it.
                await entry.Files.CloseAsync();
                if (entry.Process != null) await entry.Process.DisposeAsync();
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns null when no frame exists yet. Otherwise it replaces any presentation for the view
    /// with a new one that rebuilds frames from the same activation and revision.
    /// </summary>
    public async Task<SurfaceStreamLease?> OpenManagementSurfaceStreamAsync(string extension, Guid view, Guid activation, long contextRevision, CancellationToken ct = default)
    {
        await ValidateManagementSurfaceAsync(extension, view, "windows", ct);
        // The initial frame only proves that one exists and is disposed when the method returns;
        // the presentation fetches its own frames.
        using var initialFrame = GetSurfaceFrame(extension, view, activation, contextRevision);
        if (initialFrame is null)
        {
            return null;
        }

        // Iterates over a copy so entries can be removed, and TryRemove lets only one caller
        // dispose a given completed presentation.
        foreach (var item in surfacePresentations.ToArray())
        {
            if (item.Value.Completed && surfacePresentations.TryRemove(item.Key, out var old))
            {
                await old.DisposeAsync();
            }
        }
        // At most one presentation per view id: the previous one is disposed before its
        // replacement is stored.
        if (surfacePresentations.TryRemove(view, out var previous))
        {
            await previous.DisposeAsync();
        }
        // The liveness check needs a live, ready snapshot of this manifest with the same
        // activation and a visible management context at the same view and revision. A revision
        // bump, such as RestoreManagement's, therefore ends the old presentation's liveness.
        var presentation = new ExtensionSurfacePresentation(
            () => GetSurfaceFrame(extension, view, activation, contextRevision),
            () => !stopping.IsCancellationRequested && Snapshot.Live.Any(l => l.Package.Manifest.Id == extension
                && l.Activation == activation
                && l.State == "ready"
                && l.ManagementContexts.Any(c => c.ViewId == view && c.ContextRevision == contextRevision && c.Visible))
                && SurfaceInputAvailable(extension, view, activation, contextRevision),
            stopping.Token);
        surfacePresentations[view] = presentation;
        return presentation.Lease;
    }

    public bool RegisterSurfaceDocument(string extension, ViewSnapshot view)
    {
        // False when the entry is missing or not ready, when it has no process, or when the
        // process refuses the document.
        return entries.TryGetValue(extension, out var entry) && entry.State == "ready" && entry.Process?.RegisterSurfaceDocument(view) is true;
    }

    /// <summary>
    /// A view whose context kind is "wrist-summary" never accepts input. With no process the middle
    /// clause passes, but the last clause yields false.
    /// </summary>
    public bool SurfaceInputAvailable(string extension, Guid view, Guid activation, long contextRevision)
    {
        return entries.TryGetValue(extension, out var entry)
            && entry.State == "ready"
            && (entry.Process is not { } process
                || !process.Contexts.Any(c => c.ViewId == view && c.Kind == "wrist-summary"))
            && (entry.Process?.SurfaceInputAvailable(view, activation, contextRevision) ?? false);
    }

    /// <summary>
    /// Null unless the entry is ready, enabled and not removed. It is also null when no process is
    /// running.
    /// </summary>
    public ExtensionSurfaceFrame? GetSurfaceFrame(string extension, Guid view, Guid activation, long contextRevision, bool forPresentation = true)
    {
        if (!entries.TryGetValue(extension, out var entry) || entry.State != "ready" || !entry.Installed.Enabled || entry.Installed.Removed)
        {
            return null;
        }
        return entry.Process?.SurfaceFrame(view, activation, contextRevision, forPresentation);
    }

    /// <summary>
    /// Rejection returns four false/null fields without calling the process.
    /// </summary>
    public Task<SurfaceInputResult> SendSurfaceInputAsync(string extension, SurfaceInputEvent input, CancellationToken ct = default)
    {
        var process = entries.TryGetValue(extension, out var entry) ? entry.Process : null;
        // Input for another activation or for a wrist-summary view is refused even before the
        // entry's state is checked.
        if (process is null || process.Activation != input.ActivationId || process.Contexts.Any(c => c.ViewId == input.ViewId && c.Kind == "wrist-summary"))
            return Task.FromResult<SurfaceInputResult>(new(false, false, false, null));
        // "cancel", "leave" and "blur" still reach the process when the entry is no longer ready,
        // enabled or present. Entry is non-null here because a process was found through it.
        if (input.Kind is not ("cancel" or "leave" or "blur")
            && (entry!.State != "ready" || !entry.Installed.Enabled || entry.Installed.Removed))
        {
            return Task.FromResult<SurfaceInputResult>(new(false, false, false, null));
        }
        return process.SurfaceInputAsync(input, ct);
    }

    public Task SelectProviderAsync(string slot, string? key, CancellationToken ct = default)
    {
        return Locked(async token =>
        {
            // "ext/clock" yields "clock"; a key with no '/' gives IndexOf -1, so the slice starts
            // at 0 and keeps the whole key. A null key yields a null id, which no declared
            // provider id can match in this comparison, so no candidates are found.
            var providerId = key?[(key.IndexOf('/') + 1)..];
            // Candidates from the extension named in the key come first, then higher versions.
            // Versions compare ordinally, so "1.9.0" sorts above "1.10.0" because '9' > '1' at
            // index 2. Each is kept awake for the slot's new provider.
            var candidates = entries.Values.Where(e => e.State == "ready" && (e.Package.Manifest.Contributes.Providers ?? []).Any(p => p.Id == providerId && p.Slot == slot))
                .OrderByDescending(e => key?.StartsWith(e.Package.Manifest.Id + "/", StringComparison.Ordinal) == true).ThenByDescending(e => e.Package.Manifest.Version, StringComparer.Ordinal).ToArray();
            // Only the activity time of candidates changes here; nothing is started or stopped
            // directly.
            foreach (var entry in candidates) entry.LastActivity = Environment.TickCount64;
            // SetProviderAsync checks and saves the choice, which the next snapshot carries to the
            // slot; a null key clears the slot.
            await SetProviderAsync(slot, key, token);
        }, ct, true);
    }

    /// <summary>
    /// A provider is available only if its entry is ready, enabled, not removed, its feature is on and
    /// its process, if it has one, is not closing. It is selected when the registry names its key
    /// for its slot.
    /// </summary>
    private HostProviderState[] Providers() => this.entries.Values.SelectMany(e => (e.Package.Manifest.Contributes.Providers ?? []).Select(p => { var key = e.Package.Manifest.Id + "/" + p.Id; return new HostProviderState(key, e.Package.Manifest.Id, p.Slot, e.Package.Text(e.Package.Manifest.NameKey, "zh-CN") + " · " + e.Package.Text(p.TitleKey, "zh-CN"), p.Value, e.State == "ready" && e.Installed.Enabled && !e.Installed.Removed && !e.Installed.DisabledFeatures.Contains(e.Package.Feature("provider", p.Id)) && e.Process?.Closing != true, repository.Registry.SelectedProviders.GetValueOrDefault(p.Slot) == key); })).OrderBy(p => p.ExtensionId).ThenBy(p => p.Key).ToArray();

    /// <summary>
    /// Checked depth-first. A disabled node hides its whole subtree, because Enabled is tested
    /// before the children are searched.
    /// </summary>
    internal static bool ActionTargetsInstance(UiNode node, ManagementActionInvocation invocation)
        => node.Enabled && ((node.ActionId == invocation.ActionId && node.InstanceId == invocation.InstanceId)
            || (node.Children ?? []).Any(child => ActionTargetsInstance(child, invocation)));

    /// <summary>
    /// A per-topic subscription held by an activation. Id is new for each instance, while Revision
    /// and LastValue change as values are delivered.
    /// </summary>
    private sealed class HostSubscription(Guid activation, string topic)
    {
        public readonly Guid Activation = activation;
        public readonly Guid Id = Guid.NewGuid();
        public readonly string Topic = topic;
        public long Revision;
        public string? LastValue;
    }

    /// <summary>
    /// Renewed is an Environment.TickCount64 value in milliseconds, which RestoreManagement
    /// compares against 15,000.
    /// </summary>
    private sealed record ManagementLease(ManagementViewContext Context, long Renewed, string Surface);

    /// <summary>
    /// A thread-safe record of one capability call. Claim moves it from queued to executing; Cancel
    /// and Interrupt move queued to a final status; Complete finishes queued or executing;
    /// InterruptedExecution finishes executing. Each transition checks the current state, so a
    /// final status never changes.
    /// </summary>
    private sealed class HostOperation(string extension, Guid activation, Guid id, CapabilityRequest request, bool tracked)
    {
        public readonly string Extension = extension;
        public readonly Guid Activation = activation;
        public readonly Guid Id = id;
        public readonly CapabilityRequest Request = request;
        public readonly bool Tracked = tracked;
        private readonly object sync = new();
        private string state = "queued";
        private CapabilityResult? result;
        private bool notified;
        /// <summary>
        /// Only the first caller while the state is queued gets true.
        /// </summary>
        public bool Claim() { lock (sync) { if (state != "queued") return false; state = "executing"; return true; } }
        /// <summary>
        /// Repeat cancels return true; cancelling an operation that is executing or already
        /// finished another way returns false.
        /// </summary>
        public bool Cancel() { lock (sync) { if (state != "queued") return state == "cancelled"; Set("cancelled", new(false, ExtensionJson.Empty, "cancelled")); return true; } }
        public void Interrupt() { lock (sync) if (state == "queued") Set("interrupted", new(false, ExtensionJson.Empty, "interrupted")); }
        /// <summary>
        /// Accepts queued as well, so a result can close an operation that was never claimed.
        /// </summary>
        public void Complete(CapabilityResult value) { lock (sync) if (state is "queued" or "executing") Set(value.Available ? "succeeded" : "failed", value); }
        public void InterruptedExecution() { lock (sync) if (state == "executing") Set("interrupted", new(false, ExtensionJson.Empty, "outcome_unknown") { Failure = new("outcome_unknown", "Host execution was interrupted before its outcome could be confirmed.") }); }
        private void Set(string status, CapabilityResult value) { state = status; result = value; }
        /// <summary>
        /// Failure is null when there is no result or it is available, and otherwise falls back to
        /// one built from Error. The commit label is "applied" for view.control, runtime.control
        /// and host.execute, "committed" for other capabilities, and null unless succeeded.
        /// </summary>
        public HostOperationStatus Snapshot() { lock (sync) { var failure = result is null || result.Available ? null : result.Failure ?? Failure(result.Error); return new(Id, Activation, Request.Capability, state, result?.Data ?? ExtensionJson.Empty, failure, state == "succeeded" ? Request.Capability is "view.control" or "runtime.control" or "host.execute" ? "applied" : "committed" : null); } }
        /// <summary>
        /// True for the first call only, so each operation is notified once.
        /// </summary>
        public bool NotifyOnce() { lock (sync) { if (notified) return false; notified = true; return true; } }
        public bool Terminal { get { lock (sync) return state is not ("queued" or "executing"); } }
        /// <summary>
        /// Before any result is set, this reports an "interrupted" placeholder instead of null.
        /// </summary>
        public CapabilityResult Result { get { lock (sync) return result ?? new(false, ExtensionJson.Empty, "interrupted"); } }
    }

    /// <summary>
    /// Operations by id, with a linked list that keeps insertion order so trimming goes
    /// oldest-first.
    /// </summary>
    private sealed class OperationJournal
    {
        private readonly object sync = new();
        private readonly Dictionary<Guid, HostOperation> values = [];
        private readonly LinkedList<Guid> order = new();
        /// <summary>
        /// Dictionary.Add throws on a duplicate id; GetOrAdd is the variant that tolerates one.
        /// </summary>
        public void Add(HostOperation operation) { lock (sync) { values.Add(operation.Id, operation); order.AddLast(operation.Id); Trim(); } }
        /// <summary>
        /// For a duplicate id the first stored operation wins and the argument is discarded.
        /// </summary>
        public HostOperation GetOrAdd(HostOperation operation) { lock (sync) { if (values.TryGetValue(operation.Id, out var existing)) return existing; values.Add(operation.Id, operation); order.AddLast(operation.Id); Trim(); return operation; } }
        /// <summary>
        /// Returns null for an unknown id despite the non-null annotation.
        /// </summary>
        public HostOperation Find(Guid id) { lock (sync) return values.GetValueOrDefault(id)!; }
        /// <summary>
        /// Queued operations become interrupted first. They are then final, so the executing pass
        /// only touches operations still executing.
        /// </summary>
        public void Interrupt(bool includeExecuting = false) { lock (sync) foreach (var operation in values.Values) { operation.Interrupt(); if (includeExecuting) operation.InterruptedExecution(); } }
        public void Trim()
        {
            lock (sync)
            {
                // Size is the UTF-8 length of each operation's serialized snapshot.
                var bytes = values.Values.Sum(v => (long)Encoding.UTF8.GetByteCount(ExtensionJson.Value(v.Snapshot()).GetRawText()));
                // Stops once there are at most 128 operations and at most 4,194,304 bytes. With
                // 130 operations whose two oldest are final, removing those two brings the count
                // to 128.
                for (var node = order.First; node is not null && (values.Count > 128 || bytes > 4_194_304);)
                {
                    var next = node.Next;
                    var operation = values[node.Value];
                    // Queued or executing operations are never removed, so the journal can stay
                    // above both limits while they remain active.
                    if (operation.Terminal)
                    {
                        bytes -= Encoding.UTF8.GetByteCount(ExtensionJson.Value(operation.Snapshot()).GetRawText());
                        values.Remove(node.Value);
                        order.Remove(node);
                    }
                    node = next;
                }
            }
        }
    }

    /// <summary>
    /// Mutable state for one installed extension. State starts at "disabled" and LastActivity at
    /// creation time. Installed can be replaced while Package stays fixed, and InvokeAsync reads
    /// ViewStates for the expected state of a focused view.
    /// </summary>
    private sealed class Entry(InstalledExtension installed, ExtensionPackage package)
    {
        public InstalledExtension Installed = installed;
        public readonly ExtensionPackage Package = package;
        public ExtensionPackage? Candidate;
        public ExtensionProcess? Process;
        public string State = "disabled";
        public string Error = "";
        public readonly Dictionary<string, ViewContext> ContentContexts = [];
        public readonly Dictionary<Guid, ManagementLease> Management = [];
        public long LastActivity = Environment.TickCount64;
        public readonly ConcurrentDictionary<string, HostSubscription> Subscriptions = new();
        public readonly ConcurrentDictionary<Guid, ViewHostState> ViewStates = new();
        public readonly OperationJournal Operations = new();
        public readonly ExtensionFileRequests Files = new();
    }

}
