/*
 * Removes a registered instance, runs an action request against the extension's live process and
 * views, and records which provider fills a host slot. StopInstance commits the registry removal
 * before deleting stored state, then detaches that instance's management leases and notifies the
 * process. InvokeActionAsync returns silently when the extension is not ready, throws on any
 * mismatch between the request and current state, and reports its outcome through the complete
 * callback rather than a return value. SetProviderAsync rewrites the selected-provider map inside
 * a repository commit.
 */
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    private async Task StopInstance(Guid id, CancellationToken token)
    {
        // Single throws unless exactly one instance has this id; the ExtensionId is read here
        // because the next commit removes the record.
        ExtensionInstance source = repository.Registry.Instances.Single(i => i.Id == id);
        await repository.CommitAsync(r => r with { Instances = r.Instances.Where(i => i.Id != id).ToArray() }, token);
        await repository.DeleteInstanceStateAsync(source.ExtensionId, id, token);
        if (entries.TryGetValue(source.ExtensionId, out var entry))
        {
            // The matching leases are copied to an array first, so detaching does not iterate the
            // live collection.
            foreach (var lease in entry.Management.Values.Where(l => l.Context.InstanceId == id).ToArray())
                await DetachManagementLease(entry, lease.Context.ViewId, token);
            // Notification is skipped when no process is running, and a failed call is routed to
            // Fault instead of propagating, so the committed removal stands.
            try { if (entry.Process is not null) await entry.Process.CallAsync("instance.deleted", new InstanceDeleted(id), token); }
            catch (Exception error) { await Fault(entry, error); }
        }
    }

    public async Task InvokeActionAsync(string extensionId, ActionInvocation action, Action<ActionResult> complete, CancellationToken token)
    {
        var entry = entries.GetValueOrDefault(extensionId);
        ActionContribution definition; Guid viewId;
        // A missing or not-ready extension gets no exception and complete is never called.
        if (entry?.State != "ready") return;
        definition = entry.Package.Manifest.Contributes.Actions.Single(a => a.Id == action.ActionId);
        if (!ContributionEnabled(entry, "action", action.ActionId)) throw new InvalidOperationException("feature_disabled");
        if (definition.Target == "instance" && !repository.Registry.Instances.Any(i => i.ExtensionId == extensionId && i.Id == action.InstanceId && i.TypeId == definition.InstanceTypeId))
            throw new InvalidOperationException("target_missing");
        // With no process, only an empty activation id matches.
        if (action.ActivationId != (entry.Process?.Activation ?? Guid.Empty)) throw new InvalidOperationException("stale_context");
        ValidateActionOrigin(entry, definition, action);
        if (action.ViewId is { } requestedViewId)
        {
            viewId = requestedViewId;
            // Views and contexts come from the running process, or from content sources when there
            // is no process.
            var v = (entry.Process?.Views ?? ContentViews(entry)).SingleOrDefault(v => v.ViewId == viewId);
            var context = (entry.Process?.Contexts ?? entry.ContentContexts.Values.ToArray()).SingleOrDefault(v => v.ViewId == viewId);
            if (context?.Kind == "wrist-summary") throw new InvalidOperationException("read_only_view");
            // A node shows the action if it is enabled and either names this action (for instance
            // targets, its own InstanceId, else the context's, must match) or any child does; a
            // disabled node hides its whole subtree.
            bool ShowsAction(UiNode node) => node.Enabled && ((node.ActionId == action.ActionId && (definition.Target != "instance" || (node.InstanceId ?? context.InstanceId) == action.InstanceId)) || (node.Children ?? []).Any(ShowsAction));
            // The view must be built from the request's context revision, the view revision must
            // be between 1 and the current one (exactly current for a surface root), and the
            // context must be visible, interactive, in the requested workspace and matched by a
            // visible desired view.
            if (v is null || context is null || v.ContextRevision != context.ContextRevision ||
                action.ViewRevision <= 0 || action.ContextRevision != context.ContextRevision ||
                action.ViewRevision > v.Revision || !context.Visible || context.Window?.CanInteract == false ||
                !Volatile.Read(in desired).Any(view => view.InstanceId == context.InstanceId && view.Kind == context.Kind &&
                    view.ContributionId == context.ContributionId && view.WorkspaceId == context.WorkspaceId && view.Visible &&
                    (view.Window?.CanInteract ?? true)) ||
                (v.Document.Root.Type == "surface" && action.ViewRevision != v.Revision) ||
                context.WorkspaceId != action.WorkspaceId ||
                !ShowsAction(v.Document.Root)) throw new InvalidOperationException("stale_context");
        }
        // Without a process the upper bound is 1, so only 0 or 1 pass.
        if (action.ActionStateRevision < 0 || action.ActionStateRevision > (entry.Process?.Actions.Revision ?? 1)) throw new InvalidOperationException("stale_context");
        // Key-binding calls must target a binding-enabled action with empty parameters, no view
        // data and exactly the current action-state revision.
        if (action.Origin == "binding" && (!definition.InputBinding || !JsonElement.DeepEquals(action.Parameters, ExtensionJson.Empty) ||
            action.ViewId is not null || action.ViewRevision != 0 || action.ContextRevision != 0 || action.ActionStateRevision != entry.Process?.Actions.Revision)) throw new InvalidOperationException("stale_context");
        var state = entry.Process?.Actions.Actions.SingleOrDefault(a => a.ActionId == action.ActionId && a.InstanceId == action.InstanceId);
        // The message is the state's DisabledReason when one is given.
        if (definition.Handler == "extension" && (state is null || !state.Enabled || state.Busy)) throw new InvalidOperationException(state?.DisabledReason ?? "动作尚未就绪。");
        entry.Package.ValidateArguments(action.ActionId, action.Parameters);
        // This handler completes successfully without calling the process.
        if (definition.Handler == "host.openWidget") { complete(new(true, null)); return; }
        ActionResult result;
        try { result = await entry.Process!.CallAsync<ActionResult, ActionInvocation>("action.invoke", action, token); }
        catch (Exception error) { await Fault(entry, error); result = new(false, entry.Error); }
        complete(result);
    }
    public async Task SetProviderAsync(string slot, string? key, CancellationToken cancellationToken = default)
    {
        HostProviderSlots.Title(slot);
        // A null key clears the slot and needs no availability check.
        if (key is not null && !Snapshot.Providers.Any(p => p.Slot == slot && p.Key == key && p.Available)) throw new InvalidOperationException("提供者不可用。");
        await repository.CommitAsync(r =>
        {
            // The map is copied so the previous registry record is left unchanged.
            var providers = new Dictionary<string, string>(r.SelectedProviders);
            if (key is null) providers.Remove(slot);
            else providers[slot] = key;
            return r with { SelectedProviders = providers };
        }, cancellationToken);
    }
}
