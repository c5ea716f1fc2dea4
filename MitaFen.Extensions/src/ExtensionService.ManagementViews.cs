/*
 * Drains host operations that extension workers have queued, runs each one as content management,
 * view control or a generic host request, and reports the result back to the worker as a host
 * event. It also polls subscription topics and pushes a topic's value only when it has changed,
 * and it keeps management-view leases: opening, updating, validating, closing, expiring and
 * invoking actions on them. Each public management method runs its work through Locked. They share
 * the entries map, the operations queue, and each entry's Management leases and Operations list.
 * If a call to a worker fails, FaultOperationWorker faults only the activation that failed,
 * interrupts its operations and detaches all of its leases.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>
    /// Handles at most four dequeued operations per call, so one pass stays short. If any remain,
    /// Signal is raised at the end so that a later pass picks them up. Every branch increments
    /// processed, including drops and interrupts, so skipped operations also count toward the four.
    /// </summary>
    private async Task ProcessHostOperations(CancellationToken ct)
    {
        const int maxOperations = 4;
        var processed = 0;
        while (processed < maxOperations && operations.TryDequeue(out var operation))
        {
            // When the extension's entry no longer exists, the operation is dropped without any
            // notification.
            if (!entries.TryGetValue(operation.Extension, out var e))
            {
                processed++;
                continue;
            }
            // An activation mismatch means the worker that queued this operation has been
            // replaced. Such operations are interrupted rather than run, and so are operations
            // whose capability permission has been revoked.
            if (e.Process?.Activation != operation.Activation
                || !Granted(e, operation.Request.Capability))
            {
                operation.Interrupt();
                processed++;
                continue;
            }
            // If Claim fails, the operation is not executed, but the worker is still told its
            // current result through NotifyOperation, which delivers at most once.
            if (!operation.Claim())
            {
                await NotifyOperation(e, operation, ct);
                processed++;
                continue;
            }
            CapabilityResult? result = null;
            try
            {
                // A non-null validation result with Available false ends the operation here. A
                // null result, or an available one, lets execution continue.
                var invalid = ValidateInteractionRequest(e, operation.Request);
                if (invalid != null && !invalid.Available)
                {
                    operation.Complete(invalid);
                    await NotifyOperation(e, operation, ct);
                    processed++;
                    continue;
                }
                // Parameters are read with JsonElement.GetProperty, which throws when a property
                // is missing. The outer catch turns that into a failed result through Failed.
                if (operation.Request.Capability == "content.manage")
                {
                    var p = operation.Request.Parameters;
                    switch (p.GetProperty("operation").GetString())
                    {
                        case "create":
                            // The new instance id is returned to the worker inside the data as
                            // instanceId.
                            var id = await CreateInstanceAsync(e.Installed.Id, p.GetProperty("typeId").GetString()!, p.GetProperty("name").GetString(), ct);
                            result = new(true, ExtensionJson.Value(new { instanceId = id }));
                            break;
                        case "delete" or "rename":
                            // Delete and rename work only on instances that this extension owns.
                            // Any other id throws target_missing, and Failed keeps that as the
                            // failure code because it is lowercase letters and an underscore.
                            if (!repository.Registry.Instances.Any(i => i.Id == p.GetProperty("instanceId").GetGuid()
                                    && i.ExtensionId == e.Installed.Id))
                            {
                                throw new InvalidOperationException("target_missing");
                            }
                            var instance = p.GetProperty("instanceId").GetGuid();
                            if (p.GetProperty("operation").GetString() == "delete")
                            {
                                await DeleteInstanceAsync(instance, ct);
                            }
                            else
                            {
                                await RenameInstanceAsync(instance, p.GetProperty("name").GetString()!, ct);
                            }
                            result = new CapabilityResult(true, ExtensionJson.Empty);
                            break;
                        default:
                            // Any other operation name becomes a failed result with code
                            // unsupported_operation.
                            throw new InvalidOperationException("unsupported_operation");
                    }
                }
                else if (operation.Request.Capability == "view.control")
                {
                    // A view-context error is returned as an unavailable result without calling
                    // the handler. Otherwise the handler receives the last known state for that
                    // view as ExpectedState. With no handler set, the result is
                    // view_operation_unavailable.
                    var contextError = ValidateViewRequest(e, operation.Request.Parameters, out var context);
                    result = contextError != null
                        ? new CapabilityResult(false, ExtensionJson.Empty, contextError)
                        : ViewRequestHandler != null
                            ? await ViewRequestHandler(new ExtensionViewRequest(e.Installed.Id, context, ExtensionJson.Read<ViewControlRequest>(operation.Request.Parameters))
                            {
                                ExpectedState = e.ViewStates.GetValueOrDefault(context.ViewId)
                            }, ct)
                            : new CapabilityResult(false, ExtensionJson.Empty, "view_operation_unavailable");
                }
                else
                {
                    // Every other capability goes to HostHandler unchanged, or fails with
                    // host_unavailable when no handler is set.
                    result = HostHandler != null
                        ? await HostHandler(e.Installed.Id, operation.Request, ct)
                        : new CapabilityResult(false, ExtensionJson.Empty, "host_unavailable");
                }
                // Only tracked view.control calls get this. The handler's data is replaced with the
                // applied view and state once ApplyViewControl has applied them. If that fails, the
                // worker is faulted but this operation still reports success.
                if (result is { Available: true } && operation.Tracked && operation.Request.Capability == "view.control")
                {
                    try
                    {
                        // ApplyViewControl runs under the service lock and overwrites result with
                        // the applied view and state.
                        await Locked(async token => result = await ApplyViewControl(operation, e, result, token), ct, false);
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        await FaultOperationWorker(e, operation.Activation, ex, ct);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation after a result was produced keeps that result, and the finally
                // block still completes the operation with it.
                if (result == null)
                {
                    operation.InterruptedExecution();
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A result that was already set is kept. Otherwise the exception becomes a failed
                // result carrying a HostFailure.
                result ??= Failed(ex);
            }
            finally
            {
                if (result != null)
                {
                    // ResultFor removes any failure from an available result and makes sure an
                    // unavailable one carries a failure.
                    operation.Complete(ResultFor(e, result));
                }
                else
                {
                    operation.InterruptedExecution();
                }
                // The entry's operation list is trimmed after every operation, whatever the
                // outcome.
                e.Operations.Trim();
            }
            // The cancellation check comes after the finally block, so the operation's final state
            // is recorded before the loop ends by exception.
            ct.ThrowIfCancellationRequested();
            await NotifyOperation(e, operation, ct);
            processed++;
        }
        if (!operations.IsEmpty)
        {
            Signal();
        }
    }

    /// <summary>
    /// Sends the operation's result only to the activation that queued it, and only once, because
    /// NotifyOnce gates repeats. Tracked operations also carry a snapshot of their state. If
    /// delivery fails, that worker is faulted.
    /// </summary>
    private async Task NotifyOperation(Entry e, HostOperation operation, CancellationToken ct)
    {
        if (e.Process?.Activation != operation.Activation || !operation.NotifyOnce())
        {
            return;
        }
        var result = operation.Result;
        try
        {
            await e.Process.CallAsync("host.event", new HostEvent(operation.Id, operation.Request.Capability, result.Available, result.Data, result.Error)
            {
                Operation = operation.Tracked ? operation.Snapshot() : null
            }, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            await FaultOperationWorker(e, operation.Activation, ex, ct);
        }
    }

    /// <summary>
    /// Topics are polled at most every 250 ms. A worker gets a host event only when a topic's value
    /// differs from the one it was last sent; the first poll after subscribing always sends.
    /// </summary>
    private async Task ProcessHostSubscriptions(CancellationToken ct)
    {
        // TickCount64 is in milliseconds. For example, a check at 1000 sets the next check to
        // 1250, so a call at 1100 returns at once.
        if (Environment.TickCount64 < Interlocked.Read(ref nextSubscriptionCheck)) return;
        Interlocked.Exchange(ref nextSubscriptionCheck, Environment.TickCount64 + 250);
        // The entries and subscriptions are copied with ToArray, so awaits inside the loop can run
        // while those collections change.
        foreach (var e in entries.Values.Where(v => v.Process is not null && !v.Subscriptions.IsEmpty).ToArray())
        {
            foreach (var subscription in e.Subscriptions.Values.ToArray())
            {
                var process = e.Process;
                // Subscriptions of an older activation or a revoked permission are skipped.
                if (process?.Activation != subscription.Activation || !Granted(e, TopicPermission(subscription.Topic))) continue;
                CapabilityResult value;
                try
                {
                    // context and content are answered by the host itself; content is the list of
                    // instances this extension owns. Any other topic is sent to HostHandler as a
                    // request for the topic's permission with empty parameters.
                    value = subscription.Topic switch
                    {
                        "context" => ReadHostContext(e),
                        "content" => new(true, ExtensionJson.Value(repository.Registry.Instances.Where(i => i.ExtensionId == e.Installed.Id).ToArray())),
                        _ => HostHandler is null ? new(false, ExtensionJson.Empty, "host_unavailable")
                            : await HostHandler(e.Installed.Id, new CapabilityRequest(TopicPermission(subscription.Topic), ExtensionJson.Empty), ct)
                    };
                }
                catch (Exception) when (!ct.IsCancellationRequested) { continue; }
                // Values are compared as raw JSON text. An unavailable value or an equal value is
                // skipped, and LastValue stays as it was.
                var text = value.Data.GetRawText();
                if (!value.Available || text == subscription.LastValue) continue;
                subscription.LastValue = text;
                // LastValue and Revision are updated before the call, so a failed delivery does
                // not cause the same value to be sent again on the next poll.
                subscription.Revision++;
                try
                {
                    await process.CallAsync("host.event", new HostEvent(subscription.Id, "host.subscriptions", true, ExtensionJson.Value(new { data = value.Data })), ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    await FaultOperationWorker(e, subscription.Activation, ex, ct);
                }
            }
        }
    }

    /// <summary>
    /// Runs under the lock and does nothing if the entry is gone or now runs a different
    /// activation, so a late failure from an old worker never faults its replacement. Otherwise it
    /// interrupts every operation, detaches and clears all leases, faults the entry, then marks it
    /// dirty and publishes.
    /// </summary>
    private Task FaultOperationWorker(Entry e, Guid activation, Exception error, CancellationToken ct) => Locked(async token =>
    {
        var latest = entries.GetValueOrDefault(e.Installed.Id);
        if (latest?.Process?.Activation != activation)
        {
            return;
        }
        e.Operations.Interrupt();
        // The leases are copied with ToArray because DetachManagementLease removes entries from
        // Management while the loop runs.
        foreach (var lease in e.Management.Values.ToArray())
        {
            await DetachManagementLease(e, lease.Context.ViewId, token);
        }
        e.Management.Clear();
        await Fault(e, error);
        Dirty();
        Publish();
    }, ct, false);

    /// <summary>
    /// Returns contexts only when the entry is ready. The worker's own list is preferred, and the
    /// contexts of the host's leases are the fallback.
    /// </summary>
    private static ManagementViewContext[] ManagementContexts(Entry e) => e.State == "ready"
        ? e.Process?.ManagementContexts ?? e.Management.Values.Select(v => v.Context).ToArray()
        : [];

    /// <summary>
    /// Opens an extension-wide page (no instance) on the vr surface.
    /// </summary>
    public Task<ManagementPageSnapshot> OpenManagementViewAsync(
        string id,
        string page,
        int width,
        int height,
        string language,
        double fontScale = 1,
        CancellationToken ct = default) => OpenManagementView(id, page, null, "vr", width, height, language, fontScale, ct);

    /// <summary>
    /// Opens a page for one instance on the windows surface.
    /// </summary>
    public Task<ManagementPageSnapshot> OpenInstanceManagementViewAsync(
        string id,
        string page,
        Guid instanceId,
        int width,
        int height,
        string language,
        double fontScale = 1,
        CancellationToken ct = default) => OpenManagementView(id, page, instanceId, "windows", width, height, language, fontScale, ct);

    public Task<ManagementPageSnapshot> OpenManagementViewOnSurfaceAsync(
        string id,
        string page,
        Guid? instanceId,
        string surface,
        int width,
        int height,
        string language,
        double fontScale = 1,
        CancellationToken ct = default) => OpenManagementView(id, page, instanceId, surface, width, height, language, fontScale, ct);

    /// <summary>
    /// Under the lock, checks the target, wakes the worker and then creates a lease with a fresh
    /// view id. The view records the current process activation, or Guid.Empty when there is no
    /// process. The surface is stored in the context only when the manifest requires
    /// management.surfaces.
    /// </summary>
    private async Task<ManagementPageSnapshot> OpenManagementView(
        string id,
        string page,
        Guid? instanceId,
        string surface,
        int width,
        int height,
        string language,
        double fontScale,
        CancellationToken ct)
    {
        ManagementPageSnapshot? result = null;
        await Locked(async token =>
        {
            var e = entries.GetValueOrDefault(id) ?? throw new InvalidOperationException("extension_unavailable");
            ValidateManagementTarget(e, page, instanceId, surface);
            await Wake(e, token);
            // Limits are checked before the new lease is added. An extension that already has 8
            // views, or a total of 32 views across all extensions, gets the next open rejected.
            if (e.Management.Count >= 8
                || entries.Values.Sum(p => p.Management.Count) >= 32)
            {
                throw new InvalidOperationException("管理页面数量达到上限。");
            }
            var context = new ManagementViewContext(
                Guid.NewGuid(),
                e.Process?.Activation ?? Guid.Empty,
                page,
                1,
                width,
                height,
                true,
                language,
                fontScale)
            {
                InstanceId = instanceId,
                Surface = Supports(e, "management.surfaces") ? surface : null
            };
            result = await ApplyManagementContext(e, context, token, surface: surface);
        }, ct, false);
        return result!;
    }

    /// <summary>
    /// Reuses the open lease's context with a new size, language and font scale. The caller's
    /// revisions let ApplyManagementContext answer Unchanged when the caller already holds the
    /// current page.
    /// </summary>
    public async Task<ManagementPageSnapshot> UpdateManagementViewAsync(
        string id,
        Guid view,
        int width,
        int height,
        string language,
        double fontScale = 1,
        CancellationToken ct = default,
        long viewRevision = 0,
        long actionRevision = 0,
        long contextRevision = 0,
        long configurationRevision = -1)
    {
        ManagementPageSnapshot? result = null;
        await Locked(async token =>
        {
            // The extension must be in the ready state, and the view must still have a lease;
            // otherwise this throws.
            var e = Ready(id);
            if (!e.Management.TryGetValue(view, out var lease))
            {
                throw new InvalidOperationException("management_view_closed");
            }
            result = await ApplyManagementContext(e, lease.Context with
            {
                Width = width,
                Height = height,
                Language = language,
                FontScale = fontScale
            }, token, viewRevision, actionRevision, contextRevision, configurationRevision);
        }, ct, false);
        return result!;
    }

    private Entry Ready(string id)
    {
        if (!entries.TryGetValue(id, out var e) || e.State != "ready")
        {
            throw new InvalidOperationException("extension_unavailable");
        }
        return e;
    }

    /// <summary>
    /// SingleOrDefault throws if two pages share an id. Extension-wide pages reject an instance id.
    /// Instance pages need an instance owned by this extension with the page's type, and that
    /// type's feature must not be disabled (compared ordinally).
    /// </summary>
    private ManagementPageContribution ValidateManagementTarget(
        Entry e,
        string pageId,
        Guid? instanceId,
        string? surface = null)
    {
        var page = e.Package.ManagementPages.SingleOrDefault(p => p.Id == pageId)
            ?? throw new InvalidOperationException("management_page_missing");
        if (surface != null && !e.Package.AllowsManagementSurface(page, surface))
        {
            throw new InvalidOperationException("management_surface_unavailable");
        }
        if (page.InstanceTypeId == null)
        {
            if (instanceId != null)
            {
                throw new InvalidOperationException("management_page_scope_mismatch");
            }
            return page;
        }
        if (instanceId == null)
        {
            throw new InvalidOperationException("management_page_scope_mismatch");
        }
        if (!repository.Registry.Instances.Any(i =>
                i.Id == instanceId && i.ExtensionId == e.Installed.Id && i.TypeId == page.InstanceTypeId))
        {
            throw new InvalidOperationException("target_missing");
        }
        // Single throws when the package declares no instance type with that id, or more than one.
        var featureId = e.Package.InstanceTypes.Single(t => t.Id == page.InstanceTypeId).FeatureId;
        if (featureId != null
            && e.Installed.DisabledFeatures.Contains(featureId, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("feature_disabled");
        }
        return page;
    }

    /// <summary>
    /// The surface is chosen in this order: the explicit argument, then the existing lease's
    /// surface, then vr for extension-wide pages or windows for instance pages. The context must
    /// have a width of 240–4096, a height of 120–4096, a finite font scale of 0.5–3 and a non-blank
    /// language of at most 32 characters. For example, a width of 200 throws InvalidDataException.
    /// </summary>
    private async Task<ManagementPageSnapshot> ApplyManagementContext(
        Entry e,
        ManagementViewContext context,
        CancellationToken ct,
        long viewRevision = 0,
        long actionRevision = 0,
        long contextRevision = 0,
        long configurationRevision = -1,
        string? surface = null)
    {
        surface ??= e.Management.GetValueOrDefault(context.ViewId)?.Surface ?? (context.InstanceId == null ? "vr" : "windows");
        var page = ValidateManagementTarget(e, context.ContributionId, context.InstanceId, surface);
        context = context with { Surface = Supports(e, "management.surfaces") ? surface : null };
        if (context.Width is < 240 or > 4096 || context.Height is < 120 or > 4096
            || !double.IsFinite(context.FontScale) || context.FontScale is < 0.5 or > 3
            || string.IsNullOrWhiteSpace(context.Language) || context.Language.Length > 32)
        {
            throw new InvalidDataException("管理页面上下文无效。");
        }
        var existing = e.Management.GetValueOrDefault(context.ViewId)?.Context;
        // ManagementViewContext is compared by record value equality. A new view counts as a
        // mismatch but keeps its revision. A changed existing view gets its previous
        // ContextRevision plus one, so 3 becomes 4.
        var mismatch = existing != context;
        if (mismatch && existing != null)
        {
            context = context with { ContextRevision = existing.ContextRevision + 1 };
        }
        // Every call replaces the lease with a fresh renewal time, and ExpireManagementViews
        // removes leases that have not been renewed for 15 seconds.
        e.Management[context.ViewId] = new ManagementLease(context, Environment.TickCount64, surface);
        if (mismatch) Dirty();
        try
        {
            // The worker is told only about changed contexts. If that call fails, the entry is
            // faulted and the exception is rethrown, but the new lease stays stored.
            if (mismatch && e.Process != null)
            {
                await e.Process.ManagementContextAsync(context, ct);
            }
        }
        catch (Exception ex)
        {
            await Fault(e, ex);
            throw;
        }
        var viewSnapshot = (e.Process?.Views ?? ContentViews(e)).FirstOrDefault(p =>
            IsContextView(p, context));
        // A view rendered for an older context revision is discarded, so the caller never gets a
        // page built for a different size or language.
        if (viewSnapshot?.ContextRevision != context.ContextRevision)
        {
            viewSnapshot = null;
        }
        var actions = EffectiveActions(e);
        // Unchanged requires that the view, action, context and configuration revisions all match
        // what the caller sent. In that case the reply carries the title and context but no view
        // and no actions.
        bool unchanged = viewSnapshot != null
            && viewSnapshot.Revision == viewRevision
            && actions.Revision == actionRevision
            && context.ContextRevision == contextRevision
            && structureRevision == configurationRevision;
        if (unchanged)
        {
            return new ManagementPageSnapshot(
                e.Installed.Id,
                e.Package.Text(page.TitleKey, context.Language),
                context,
                null,
                new ActionStateSnapshot(actions.Revision, []))
            {
                Unchanged = true,
                ConfigurationRevision = structureRevision
            };
        }
        // Only the returned copy is localized for the context's language; the stored view snapshot
        // is left as it was.
        if (viewSnapshot != null)
        {
            viewSnapshot = viewSnapshot with
            {
                Document = viewSnapshot.Document with
                {
                    Root = Localize(viewSnapshot.Document.Root, e, context)
                }
            };
        }
        return new ManagementPageSnapshot(e.Installed.Id, e.Package.Text(page.TitleKey, context.Language), context, viewSnapshot, actions)
        {
            ConfigurationRevision = structureRevision
        };
    }

    /// <summary>
    /// A missing extension or an unknown view is a no-op.
    /// </summary>
    public Task CloseManagementViewAsync(string id, Guid view, CancellationToken ct = default) => Locked(async token =>
    {
        if (!entries.TryGetValue(id, out var e))
        {
            return;
        }
        await DetachManagementLease(e, view, token);
    }, ct, false);

    /// <summary>
    /// Nothing is checked when the extension or view is missing. Otherwise the surface must equal
    /// the one on the lease, and the page target must still pass validation.
    /// </summary>
    public Task ValidateManagementSurfaceAsync(string id, Guid view, string surface, CancellationToken ct = default) =>
        Locked(_ =>
        {
            if (entries.TryGetValue(id, out var e) && e.Management.TryGetValue(view, out var lease))
            {
                if (lease.Surface != surface)
                {
                    throw new InvalidOperationException("management_surface_mismatch");
                }
                ValidateManagementTarget(e, lease.Context.ContributionId, lease.Context.InstanceId, surface);
            }
            return Task.CompletedTask;
        }, ct, false);

    /// <summary>
    /// Removes the lease first and marks the entry dirty. A failure to tell the worker faults the
    /// entry but is not rethrown.
    /// </summary>
    private async Task DetachManagementLease(Entry e, Guid view, CancellationToken ct)
    {
        if (!e.Management.Remove(view))
        {
            return;
        }
        Dirty();
        if (e.Process != null)
        {
            try
            {
                await e.Process.DetachManagementAsync(view, ct);
            }
            catch (Exception ex)
            {
                await Fault(e, ex);
            }
        }
    }

    private async Task ExpireManagementViews(Entry e, CancellationToken ct)
    {
        // A lease expires when its renewal time is more than 15,000 ms old. For example, a lease
        // renewed at 10,000 has expired by 25,001. It is removed before the worker is told.
        foreach (var lease in e.Management.Values.Where(v => Environment.TickCount64 - v.Renewed > 15_000).ToArray())
        {
            e.Management.Remove(lease.Context.ViewId);
            if (e.Process != null)
            {
                await e.Process.DetachManagementAsync(lease.Context.ViewId, ct);
            }
            Dirty();
        }
    }

    public async Task<ActionResult> InvokeManagementAsync(string id, ManagementActionInvocation action, CancellationToken ct = default)
    {
        ActionResult result = new(false, "extension_unavailable");
        await Locked(async token =>
        {
            var e = Ready(id);
            // SingleOrDefault throws if more than one declared action matches the invocation.
            var definition = e.Package.Manifest.Contributes.Actions.SingleOrDefault(a => IsInvokedAction(a, action));
            // The action must be declared and enabled, target an owned instance of its type when it
            // is instance-bound, and be listed as enabled and not busy.
            if (definition is null || !ContributionEnabled(e, "action", definition.Id)
                || (definition.Target == "instance" && !repository.Registry.Instances.Any(i => IsActionInstance(i, id, action, definition)))
                || !EffectiveActions(e).Actions.Any(current => IsInvokedActionState(current, action) && current.Enabled && !current.Busy))
            {
                result = new(false, "action_unavailable");
                return;
            }
            // The invocation must name an open management view of this activation at its current
            // context revision, and the rendered document must still show the action for that
            // instance.
            var view = (e.Process?.Views ?? ContentViews(e)).FirstOrDefault(v => IsActionView(v, action));
            // Every revision the caller gives must be consistent with the host's current state.
            // The lease's activation and context revision must match exactly. The view revision
            // must be between 1 and the view's current revision, and the action-state revision
            // between 0 and the current one.
            if (!e.Management.TryGetValue(action.ViewId, out var lease) || lease.Context.ActivationId != action.ActivationId
                || lease.Context.ContextRevision != action.ContextRevision || view is null || view.ContextRevision != action.ContextRevision
                || action.ViewRevision <= 0 || action.ViewRevision > view.Revision
                || action.ActionStateRevision < 0 || action.ActionStateRevision > EffectiveActions(e).Revision
                || !ActionTargetsInstance(view.Document.Root, action))
            {
                result = new(false, "stale_context");
                return;
            }
            // Arguments are checked against the package only after the action and view checks
            // pass.
            e.Package.ValidateArguments(action.ActionId, action.Parameters);
            // Only a worker can run an extension action.
            if (e.Process == null)
            {
                result = new(false, "worker_required");
                return;
            }
            // A failed call faults the extension and is reported as an unsuccessful result.
            try { result = await e.Process.CallAsync<ActionResult, ManagementActionInvocation>("management.invoke", action, token); }
            catch (Exception error) { await Fault(e, error); result = new(false, e.Error); }
            // Publish runs after both successful and failed worker calls.
            Publish();
        }, ct, false);
        return result;
    }

    /// <summary>
    /// A feature counts as supported only when the manifest lists it among its required features.
    /// </summary>
    private static bool Supports(Entry e, string feature) => e.Package.Manifest.RequiredFeatures.Contains(feature);

    /// <summary>
    /// A code is kept only if it is 1–80 characters of lowercase ASCII letters, digits, '.' or '_';
    /// anything else becomes request_rejected, while the message stays as it was. target_missing is
    /// kept, and a null message becomes request_failed.
    /// </summary>
    private static HostFailure Failure(string message)
    {
        var code = message ?? "request_failed";
        return new HostFailure(code.Length is > 0 and <= 80 && code.All(c =>
            char.IsAsciiLetterLower(c) || c is '.' or '_' || char.IsAsciiDigit(c)) ? code : "request_rejected", code);
    }

    /// <summary>
    /// ExtensionHostRequestException supplies its own code. Other exceptions get a code derived
    /// from their message by Failure.
    /// </summary>
    private static CapabilityResult Failed(Exception error) =>
        new(false, ExtensionJson.Empty, error.Message)
        {
            Failure = error is ExtensionHostRequestException request
                ? new HostFailure(request.Code, request.Message)
                : Failure(error.Message)
        };

    private static CapabilityResult ResultFor(Entry e, CapabilityResult value) =>
        value with { Failure = value.Available ? null : value.Failure ?? Failure(value.Error) };

    /// <summary>
    /// Needs the host.operations feature and accepts only status or cancel with a non-empty id. An
    /// unknown id gives a successful reply whose status is unknown. A cancel that Cancel refuses
    /// gives too_late. On success, Signal wakes processing.
    /// </summary>
    private CapabilityResult RequestOperation(Entry e, JsonElement data)
    {
        if (!Supports(e, "host.operations"))
        {
            return new CapabilityResult(false, ExtensionJson.Empty, "feature_required");
        }

        HostOperationRequest request;
        try
        {
            request = ExtensionJson.Read<HostOperationRequest>(data);
        }
        catch (JsonException)
        {
            return new CapabilityResult(false, ExtensionJson.Empty, "invalid_request");
        }
        if (request.OperationId == Guid.Empty || request.Operation is not ("status" or "cancel"))
        {
            return new CapabilityResult(false, ExtensionJson.Empty, "invalid_request");
        }
        var operation = e.Operations.Find(request.OperationId);
        if (operation == null)
        {
            return new CapabilityResult(true, ExtensionJson.Value(new HostOperationStatus(
                request.OperationId,
                Guid.Empty,
                "",
                "unknown",
                ExtensionJson.Empty,
                null,
                null)));
        }
        // The permission is checked again against the capability of the stored operation, not
        // against this request.
        if (!Granted(e, operation.Request.Capability))
        {
            return new CapabilityResult(false, ExtensionJson.Empty, "permission_denied");
        }
        if (request.Operation == "cancel" && !operation.Cancel())
        {
            return new CapabilityResult(false, ExtensionJson.Empty, "too_late");
        }
        Signal();
        return new CapabilityResult(true, ExtensionJson.Value(operation.Snapshot()));
    }

    public Action<string>? DiagnosticLog { get; set; }

    /// <summary>
    /// Volatile.Read returns the most recently published snapshot without taking the lock.
    /// </summary>
    public ExtensionSnapshot Snapshot => Volatile.Read(ref snapshot);
}
