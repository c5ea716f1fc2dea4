using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable {
private static double RoundLayout(double width) => Math.Round(width, 4);
private void PublishExtensionViews(
ExtensionSnapshot latest)
{
if (extensions is not { }
service) return;
List<DesiredExtensionView> desired = [];
// Drop hidden-view keys whose widget is gone, so RetainWhileHidden only applies to existing
// widgets.
extensionHiddenViews.RemoveWhere(
key => !widgetViews.ContainsKey(key));
// Idle-hidden widgets stay desired so their views survive, but they are never interactive.
foreach (WidgetView
view in widgetViews.Values.Where(
candidate => candidate.Open || candidate.Idle.Hidden))
{
ExtensionInstance?
instance =
latest.Management.Instances.FirstOrDefault(
record
=> record.Id
== (view.Definition.ExtensionInstanceId
?? view.Definition.Id));
if (instance is null)
continue;
string viewKey =
nameof(
global::MitaFen.Core
.DashboardToolbarView
.Widget)
+ view.Definition.Id;
bool interactive = IsWidgetTargeted(
view)
&& !view.Idle.Hidden;
desired.Add(new(
instance
.Id,

global::MitaFen
.ExtensionContracts.ViewKind.Widget,
view.Definition
.ExtensionViewId
?? instance.TypeId,
Active.Id,
GetLayoutWidth(view),
GetWidgetHeight(view),
interactive,
ExtensionLanguage,
Project
.InterfaceFontScale,
null)
{
Window =
BuildViewWindowContext(viewKey,
view),
HostState =
BuildViewHostState(
viewKey,
view),
ThemeVersion =
BuildFontTheme().Id,
RetainWhileHidden =
extensionHiddenViews.Contains(
viewKey)
});
}
foreach (ExtensionLive live
in latest.Live.Where(
static candidate => candidate.State ==
ExtensionRuntimeState.Active)
)
foreach (
WristContribution page
in live.Package.Manifest.Contributes
.WristPages)
{
string viewKey =
$"{live.Package.Manifest.Id}/{page.Id}";
if (!HasPage(viewKey))
continue;
if (ResolveWristInstance(
viewKey,
latest)
is not { } instance)
continue;
// A page with a summary strip is interactive only while its detail is open. A page without one is
// interactive whenever the wrist is shown.
desired.Add(new(
instance,
ViewKind.WristPage,
page.Id,
Active.Id,
WristInformationWidth,
GetDetailHeight(viewKey),
wasWristShown
&& (page.SummaryView is null
|| IsPageDetailOpen(viewKey)),
ExtensionLanguage,
Project
.InterfaceFontScale,
SelectedSubpage(viewKey))
{
Window =
BuildWristViewContext(
viewKey, false),
HostState =
new ViewHostState(
Open:
true,
Pinned:
false,
AutoHide:
false,
Collapsed:
false,
Opacity: 1,
Scale: 1,
Focused:
extensionText?.Key
== viewKey,
InteractionBlock:
ExtensionContentReady
? ViewPresentation.ForegroundOpen
: ViewPresentation.ExtensionDegraded)
{
Presentation =
new HostViewPresentation(
ViewKind.WristPage,
HostPresentationPolicy.Authored,
false)
},
ThemeVersion = BuildFontTheme().Id
});
// The summary strip is a separate view at strip height. It always reports loading, as the degraded
// block, and never takes the editor.
if (page.SummaryView is not null)
desired.Add(new(
instance,

ViewKind.Inactivity,
page.Id,
Active.Id,
WristInformationWidth,
WristStripHeight,
wasWristShown,
ExtensionLanguage,
Project
.InterfaceFontScale,
null)
{
Window =
BuildWristViewContext(
viewKey, true),
HostState =
new ViewHostState(
Open:
true,
Pinned:
false,
AutoHide:
false,
Collapsed:
false,
Opacity: 1,
Scale: 1,
Focused: false,
InteractionBlock:
ViewPresentation.ExtensionDegraded)
{
Presentation =
new HostViewPresentation(
ViewKind.WristPage,
HostPresentationPolicy.Authored,
false)
},
ThemeVersion = BuildFontTheme().Id
});
}
service.SetDesiredViews(
desired.ToArray());
// Activity is the union of toolbar pins, controller bindings and toolbar slots, each kept only if
// its package is live. A slot's package id is the text before its first '/', or the whole entry
// when there is none. Nothing is active until the widgets workspace is ready.
service.SetActivePackages(
WidgetsWorkspaceReady
? Active.ExtensionToolbar
.Where(
pin => latest.Live.Any(
candidate => candidate.Package.Manifest.Id
== pin.ExtensionId))
.Select(
static pin
=> pin.ExtensionId)
.Concat(
Active.ControllerBindings.Where(
binding => latest.Live.Any(
candidate => candidate.Package.Manifest.Id
== binding.ExtensionId))
.Select(
static binding
=> binding
.ExtensionId))
.Concat(
Active.ToolbarConfigurations
.SelectMany(
static configuration
=> configuration.EnabledContributions)
.Select(
static entry => entry.Split('/')[0])
.Where(
id => latest.Live.Any(
candidate => candidate.Package.Manifest.Id
== id)))
.Distinct()
.ToArray()
: []);
}
/// <summary>
/// Wrist pages need the wrist shown and content ready. Other kinds need an open widget with the
/// same instance and view. A missing window does not block interaction.
/// </summary>
private bool IsContextInteractive(
ViewContext context)
=> context.Visible
&& (context.Window?.CanInteract
?? true)
&& (context.Kind != ViewKind.WristPage
? widgetViews.Values.Any(
view
=> view.Open
&& (view.Definition.ExtensionInstanceId
?? view.Definition.Id)
== context.InstanceId
&& view.Definition
.ExtensionViewId
== context.ContributionId)
: wasWristShown
&& ExtensionContentReady);
private (
ExtensionLive? Live,
ViewContext? Context,
ViewSnapshot? Snapshot
) ResolveRuntime(
Guid instance,
string kind,
string? contribution)
{
ExtensionInstance?
record =
extensionSnapshot.Management
.Instances.FirstOrDefault(
value => value.Id == instance);
ExtensionLive? packageLive =
extensionSnapshot.Live.FirstOrDefault(
value => record is not null
&& value.Package.Manifest.Id
== record.ExtensionId);
ViewContext? context =
packageLive?.Contexts.FirstOrDefault(
candidate => candidate.WorkspaceId
== Active.Id
&& candidate.InstanceId == instance
&& candidate.Kind == kind
&& candidate.ContributionId
== contribution);
ViewSnapshot? snapshot =
packageLive?.Views.FirstOrDefault(
candidate => candidate.ViewId
== context?.ViewId);
return (packageLive, context, snapshot);
}
/// <summary>
/// One call at a time per package and instance. Package-target actions are counted under
/// Guid.Empty, so a package allows only one of them in flight whatever instance was passed.
/// </summary>
private bool CanInvokeAction(
ExtensionLive live,
string action,
Guid? instance)
{
ActionContribution? contribution =
live.Package.Manifest.Contributes
.Actions.FirstOrDefault(
candidate => candidate.Id == action);
if (contribution?.Target
== nameof(
ActionTarget.Package))
instance = null;
if (contribution is null
|| live.State
!= ExtensionRuntimeState.Active
|| !live.Enabled(
ExtensionActionHosts.Dashboard,
action)
|| extensionCalls.Any(
call => call.Key ==
live.Package.Manifest.Id
&& call.Window
== (instance ?? Guid.Empty)))
return false;
return contribution.Handler
==
ActionHandler.Host
|| live.Actions.Actions.Any(
candidate => candidate.ActionId
== action);
}
private void InvokeExtension(
ExtensionLive drawn,
string actionId,
Guid? instance,
JsonElement parameters,
string kind,
Guid workspace,
ViewSnapshot? view = null,
ViewContext? source = null
)
{
// §25.29: the drawn view's owning extension is the accounting owner of whatever
// it invokes — start (and the reason to stop) are per package, never per view.
// Re-resolve the live handle (any earlier re-entrant host verb may have retired
// the drawn activation meanwhile) and never reach into a view of another workspace.
if (extensions is null
|| Active.Id != workspace)
return;
// Matched by activation, so a package that was reactivated after the draw gets no call.
var live = extensionSnapshot.Live.FirstOrDefault(candidate => candidate.Activation == drawn.Activation);
if (live is null
|| live.Activation != drawn.Activation
|| !CanInvokeAction(live,
actionId,
instance))
return;
// CanInvokeAction has already confirmed the action exists. Single still throws if two actions
// share the id.
var definition =
live.Package.Manifest.Contributes
.Actions
.Single(candidate => candidate.Id == actionId);
// §21.6 / §21.10.2: a Package-owned action is not associated with any instance.
if (definition.Target == nameof(ActionTarget.Package))
instance = null;
if (source is not null
&& (live.Contexts.FirstOrDefault(
context => context.ViewId == source.ViewId)
!= source
|| source.WorkspaceId != workspace
|| !IsContextInteractive(source)))
return;
ViewContext? associatedContext;
// A view event counts only while its context still has the same revision, is in this workspace and
// is interactive. For a wrist page, its detail must also be open. Events from an older render are
// dropped.
if (view is not null
&& ((associatedContext =
live.Contexts.FirstOrDefault(
context => context.ViewId
== view.ViewId))
is null
|| associatedContext.ContextRevision
!= view.ContextRevision
|| associatedContext.WorkspaceId != workspace
|| (kind == ViewKind.WristPage
&& !IsPageDetailOpen(
$"{live.Package.Manifest.Id}/{associatedContext.ContributionId}"))
|| !IsContextInteractive(associatedContext)))
return;
// Host actions never reach the guest. They only open a closed widget, never close one, and queue
// no call.
if (definition.Handler == ActionHandler.Host)
{
if (instance is { } id
&& extensionSnapshot.Management.Instances.Any(record => record.Id == id))
{
// §18.7.17: the host still honours one-shot widget pin semantics,
// but without choosing or forcing visibility. WidgetTypeId is the full
// ExtensionId/LocalWidgetType key; the widget's definition holds the local part.
var key = FindWidgetViewKey(id, definition.WidgetTypeId![(definition.WidgetTypeId.IndexOf('/') + 1)..]);
if (key is not null && widgetViews.TryGetValue(key, out var widget) && !widget.Open)
{
ToggleWidget(key);
}
}
return;
}
// Source stays null unless the package requires actions.origin. Without an explicit source it
// takes the first context of this kind whose resource matches the instance. If none matches, the
// origin carries only the kind.
var request = new ActionInvocation(
Guid.NewGuid(),
live.Activation,
actionId,
instance,
Active.Id,
parameters,
kind,
view?.ViewId,
view?.Revision ?? 0,
live.Actions.Revision,
view?.ContextRevision ?? 0)
{
Source = !live.Package.Manifest.RequiredFeatures.Contains(ExtensionFeature.ContextActions)
? null
: (source
?? live.Contexts.FirstOrDefault(
match => match.Kind == kind
&& (instance is null
|| match.InstanceId == instance))) is not { } origin
? new ActionOriginContext(kind, null, null, 0)
: new ActionOriginContext(
kind,
origin.ContributionId,
origin.ViewId,
origin.ContextRevision)
};
// At most 32 calls may be outstanding. Further requests are dropped, not queued.
if (extensionCalls.Count >= 32)
return;
// The task captures the service seen now, so it does not read the field later.
var service = extensions;
extensionCalls.Add((live.Package.Manifest.Id,
instance ?? Guid.Empty,
Active.Id,
Task.Run(
() => service.InvokeAsync(live.Package.Manifest.Id, request))));
nextUi = nextAccessories = 0;
}
/// <summary>
/// Active and one other state show the same text.
/// </summary>
private static string UnavailableWidgetText(ExtensionLive? live) => live?.State switch {
var state when state == ExtensionRuntimeState.Active
|| state == global::Localization.UiStrings.Lt()
=> global::Localization.UiStrings.wg(),
var state when state == global::Localization.UiStrings.Hs()
=> global::Localization.UiStrings.wH(),
var state when state == global::Localization.UiStrings.LU()
=> global::Localization.UiStrings.wh(),
_ => global::Localization.UiStrings.wI()
};
private void PaintExtensionWidget(HudPainter ui, WidgetView view)
{
Rect rect = GetContentRect(view);
Guid instance =
view.Definition.ExtensionInstanceId
?? view.Definition.Id;
var runtime = ResolveRuntime(
instance,
ViewKind.Widget,
view.Definition.ExtensionViewId);
ExtensionLive? drawn
= runtime.Live;
ViewContext? host
= runtime.Context;
ViewSnapshot? content
= runtime.Snapshot;
// EXTENSION §26.5: a live view the host refuses to draw keeps its container's
// background and says so with the same dependable text as a missing view — never a silent blank.
if (drawn
is not null
&& host
is not null
&& DrawSurfaceFrame(ui,
rect,
drawn,
host))
{
view.ContentHeight =
rect.Height;
return;
}
if (drawn is null
|| drawn.State
!= ExtensionRuntimeState.Active
|| host is null
|| content is null)
{
// A fixed height of 60 holds the unavailable text.
view.ContentHeight = 60;
ui.DrawWrappedText(
UnavailableWidgetText(drawn),
rect.X,
rect.Y,
rect.Width,
OpacityPaddingX,
false,
0);
return;
}
// EXTENSION §11.5: the host computes the card height from its own
// component metrics and never trusts the guest estimate.
view.ContentHeight
= RenderExtensionView(ui,
rect,
content.Document,
drawn,
host,

ViewKind
.Widget,
view.Scroll);
// Clamp after the height is recomputed, since the content may have shrunk below the old scroll.
view.Scroll
= Math.Clamp(
view.Scroll,
0,
GetMaxScroll(view));
ui.DrawMeter(
GetTrackRect(view),
view.Scroll,
view.ContentHeight,
rect.Height,
false);
}
/// <summary>
/// A wrist page is addressable by extension identity and page identity alone:
/// it binds lazily to the instance the page declares (§18.3 / §21.3).
/// </summary>
private ViewSnapshot? WristSnapshot(
string key,
string kind = "wrist")
{
Guid instance;
if (ResolveWristInstance(key)
is { } resolved)
instance = resolved;
else
return null;
// Keys are "extension/page". A key without '/' never resolves an instance, so the slice is only
// taken on valid keys.
string contribution =
key[(key.IndexOf('/') + 1)..];
return ResolveRuntime(instance, kind,
contribution).Snapshot;
}
private bool PaintWristSummary(
HudPainter ui,
string key,
Rect rect)
{
Guid instance;
if (ResolveWristInstance(key)
is { } resolved)
instance = resolved;
else
return false;
var runtime = ResolveRuntime(instance, ViewKind.Inactivity, key[(key.IndexOf('/') + 1)..]);
ExtensionLive? live = runtime.Live;
ViewContext?
host = runtime.Context;
ViewSnapshot? content = runtime.Snapshot;
if (live is null || host is null)
return false;
string title
= WristPages
.FirstOrDefault(
page => page.Id
== key)
?.Title
?? key;
// This root id renders with a lens button, so 38 px is reserved on the right for the 32 px toggle.
// Math.Max keeps the width at least 1, so a 30 px rect gives 1.
if (content?.Document.Root.Id == global::Localization.UiStrings.wi())
{
Rect info = new(
rect.X,
rect.Y,
Math.Max(1, rect.Width - (38)),
rect.Height);
Guid workspace
= Active.Id;
ui.PushClip(info);
ExtensionUiBuilder.RenderDocument(
ui,
info,
content.Document,
live.Package,
ExtensionLanguage,
// A full-surface view interacts only while the shared info lens is
// lowered (§24.4.4), so every event here is the visible view's.
(id, parameters)
=> InvokeExtension(
live,
id,
null,
parameters,

ViewKind.
InformationLens,
workspace),
actionId => InformationLensOpen(live, actionId),
0,
null,
null,
null,
null,
null,
null,
null);
ui.PopDrawing();
ui.DrawIconButton(
new Rect(
rect.Right
- (32),
rect.Y,
(32),
rect.Height),
wristDetailOpen,
InformationLensToggle,
title);
return true;
}
// Hits added while rendering the strip are removed, so the whole strip acts as one toggle.
int hitsBefore = ui.Hits.Count;
ui.PushClip(rect);
if (!DrawSurfaceFrame(ui, rect, live, host)
&& content is not null)
ExtensionUiBuilder.RenderDocument(
ui,
rect,
content.Document,
live.Package,
ExtensionLanguage,
// An always-on strip (§23.10.1) declares no lens; this neutral resolver never
// matches, so neither the unreachable drawing envelope nor its button renders.
(_, _) => { },
_ => false,
0,
null,
null,
null,
null,
null,
null,
null);
ui.PopDrawing();
ui.Hits.RemoveRange(
hitsBefore,
ui.Hits.Count - hitsBefore);
// The lens gesture stays the last hit so launcher veils cover real controls (§21.3.2).
ui.Hits.Add(new(
rect,
_ => InformationLensToggle(),
Continuous: false,
title,
null,
false,
title,
null));
return true;
}
/// <summary>
/// Resolves an extension key to the instance whose <b>live</b> record declares
/// that page (§5.6.6), or null when nothing does.
/// </summary>
private Guid? ResolveWristInstance(
string id,
ExtensionSnapshot? snapshot = null)
{
ExtensionSnapshot current = snapshot ?? extensionSnapshot;
int route = id.IndexOf('/');
if (route < 0)
return null;
string extensionId
= id[..route];
string pageId
= id[(route + 1)..];
ExtensionLive? live =
current.Live.FirstOrDefault(
live => live.Package.Manifest.Id
== extensionId);
WristContribution? page =
live?.Package.Manifest.Contributes
.WristPages
.FirstOrDefault(
page => page.Id == pageId);
if (live is null
|| page is null)
return null;
// The profile's own assignment wins; otherwise the page announces itself against its
// declared type. Multiple types stay on their user-authored page (§24.6.1).
if (Active.ExtensionWristBindings
.TryGetValue(
id,
out Guid bound)
&& current.Management.Instances.Any(
instance => instance.Id == bound))
return bound;
// Unselected roots remain diagnosable after an explicit profile action selects
// another target on the same page; the explicit action retires this claim.
if (unselectedSingletonWristPages.Contains(
(Active.Id, id)))
return null;
InstanceTypeContribution? type =
live.Package.InstanceTypes.FirstOrDefault(
type => type.Id == page.InstanceTypeId);
if (type is not null
&& !type.SupportsMultipleInstances)
{
ExtensionInstance? instance =
current.Management.Instances.FirstOrDefault(
instance => instance.ExtensionId == extensionId
&& instance.TypeId == type.Id);
if (instance is not null)
return instance.Id;
}
return null;
}
/// <summary>
/// An unresolved page maps to Guid.Empty, so every unbound use of the key shares one entry.
/// </summary>
private (
Guid Workspace,
Guid Instance,
string Page
) SubpageKey(string key)
=> (Active.Id,
ResolveWristInstance(key)
?? Guid.Empty,
key);
private Subpage[] WristSubpages(
string key)
{
Guid instance;
if (ResolveWristInstance(key)
is { } resolved)
instance = resolved;
else
return [];
var runtime
= ResolveRuntime(instance,

ViewKind
.WristPage,
key[(key.IndexOf('/') + 1)..]);
ViewContext? context
= runtime.Context;
Subpage[]? declared
= runtime.Live?.Views
.FirstOrDefault(
view => view.ViewId
== context?.ViewId)
?.Subpages;
return declared ?? [];
}
/// <summary>
/// A stored selection is cleared only once the page's snapshot exists and declares no subpages.
/// While the snapshot is still missing, the earlier choice is kept. When subpages exist, a stale or
/// absent choice falls back to the first one and is written back.
/// </summary>
private string? SelectedSubpage(
string key)
{
(Guid workspace, Guid
instance, string page)
= SubpageKey(key);
Subpage[] ids =
WristSubpages(key);
if (ids.Length == 0)
{
if (WristSnapshot(
key,

ViewKind.
WristPage)
is not null)
extensionSubpages
.Remove(
(workspace,
instance,
page));
return extensionSubpages
.GetValueOrDefault(
(workspace,
instance,
page));
}
string?
selected
= extensionSubpages
.GetValueOrDefault(
(workspace,
instance,
page));
if (!ids.Any(
id
=> id.Id == selected))
selected = ids[0].Id;
extensionSubpages[
(workspace,
instance,
page)]
= selected;
return selected;
}
}
