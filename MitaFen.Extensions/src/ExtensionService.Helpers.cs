/*
 * Helper members of the extension service: a view-control step that applies views and reports the
 * requested view's context and stored state, an uninstall commit that removes or replaces a
 * package and its instances, an activation-guarded fault call, recursive localization of UI text,
 * and predicates that match views, actions, action states and instances to an invocation.
 */
namespace MitaFen.Extensions;
using System;
using System.Linq;
using MitaFen.ExtensionContracts;

public sealed partial class ExtensionService : IAsyncDisposable
{
    async System.Threading.Tasks.Task<CapabilityResult> ApplyViewControl(HostOperation operation, Entry e, CapabilityResult result, System.Threading.CancellationToken token)
    {
        var activation = e.Process?.Activation;
        // If the entry's current activation differs from the operation's, the incoming result is
        // returned unchanged and no views are applied.
        if (activation != operation.Activation) return result;
        await ApplyViews(e, token);
        var requested = ExtensionJson.Read<ViewControlRequest>(operation.Request.Parameters);
        // SingleOrDefault throws when several contexts share the view id; when none match, context
        // is null and the reported view state is null as well.
        var context = e.Process?.Contexts.SingleOrDefault(v => v.ViewId == requested.ViewId);
        return new CapabilityResult(true, ExtensionJson.Value(new ViewControlApplied(true, context, context is null ? null : e.ViewStates.GetValueOrDefault(context.ViewId))), null);
    }
    /// <summary>
    /// With deleteSource the package record is removed; otherwise it is replaced by next. Instances
    /// of the extension are dropped when either flag is set.
    /// </summary>
    async System.Threading.Tasks.Task CommitUninstall(string id, InstalledExtension next, bool deleteSource, bool clearData, System.Threading.CancellationToken token)
        => await repository.CommitAsync(r => r with
        {
            Packages = deleteSource
                ? [.. r.Packages.Where(p => p.Id != id)]
                : [.. r.Packages.Select(p => p.Id == id ? next : p)],
            Instances = clearData || deleteSource ? [.. r.Instances.Where(i => i.ExtensionId != id)] : r.Instances,
        }, token);
    static bool IsEntryInstance(ExtensionInstance i, Guid id, Entry e) => i.Id == id && i.ExtensionId == e.Installed.Id;
    async System.Threading.Tasks.Task FaultIfActive(Entry e, Guid activation, Exception error, System.Threading.CancellationToken token)
    {
        // An error tied to an earlier activation is ignored, so it cannot fault the process that
        // is running now.
        if (e.Process?.Activation != activation) return;
        await Fault(e, error);
    }
    static bool IsContextView(ViewSnapshot v, ManagementViewContext context) => v.ViewId == context.ViewId;
    /// <summary>
    /// Label, choice labels and content are resolved in the context language, and children are
    /// localized recursively; null members stay null.
    /// </summary>
    static UiNode Localize(UiNode node, Entry e, ManagementViewContext context) => node with
    {
        Label = node.Label is null ? null : new UiText(e.Package.Text(node.Label, context.Language), null),
        Choices = node.Choices?.Select(c => c with { Label = new UiText(e.Package.Text(c.Label, context.Language), null) }).ToArray(),
        Content = node.Content is null ? null : new UiText(e.Package.Text(node.Content, context.Language), null),
        Children = node.Children?.Select(child => Localize(child, e, context)).ToArray(),
    };
    static bool IsActionView(ViewSnapshot v, ManagementActionInvocation action) => v.ViewId == action.ViewId;
    static bool IsInvokedAction(ActionContribution a, ManagementActionInvocation action) => a.Id == action.ActionId;
    /// <summary>
    /// A state matches only when both its action id and its instance id equal the invocation's.
    /// </summary>
    static bool IsInvokedActionState(ActionState a, ManagementActionInvocation action) => a.ActionId == action.ActionId && a.InstanceId == action.InstanceId;
    static bool IsActionInstance(ExtensionInstance i, string id, ManagementActionInvocation action, ActionContribution definition)
        => i.ExtensionId == id && i.Id == action.InstanceId && i.TypeId == definition.InstanceTypeId;
}
