/*
 * Draws extension-rendered surface frames into the HUD, registers their view documents, and routes
 * controller pointer and text input back to those surfaces. UpdateContact keeps per-hand state in
 * surfaceContacts, surfacePressed and surfaceCapture, and emits enter, move, down, up, wheel,
 * leave and cancel events through RouteSurfaceInput into a lazily created
 * ExtensionSurfaceInputQueue. DispatchQueuedResults later drains that queue's results. It records
 * pointer capture and opens a local text editor when a result reports text focus. The
 * extensionText and surfaceText* fields are shared editing state that BeginExtensionText,
 * CommitTextEdit, EndTextEdit and CloseSurfaceText keep in step. BuildConfigurationPanel is the
 * check used everywhere to decide whether a target still accepts input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell
{
internal sealed partial class HubController : IHeadsetSession, IDisposable
{
/// <summary>
/// Caches the derived theme in fontTheme and rebuilds it only when the resolved accent or
/// Project.InterfaceFontScale changes. When the accent equals the base accent, the id is the base
/// id. Otherwise the id is base id, separator and accent, so each accent gets its own cache
/// identity.
/// </summary>
private ThemeDefinition BuildFontTheme()
{
string accent = ResolveProviderSlot(UiStrings.AccentSettingKey(), baseTheme.Palette.Accent);
string themeId = accent == baseTheme.Palette.Accent ? baseTheme.Id : string.Concat(baseTheme.Id, UiStrings.Separator(), accent);
ThemeDefinition current = fontTheme;
if (current is not null && current.Id == themeId && current.FontScale == Project.InterfaceFontScale)
{
return current;
}
ThemeDefinition created = baseTheme with {Id = themeId, FontScale = Project.InterfaceFontScale};
// One accent value drives Accent, Attention and SelectedBorder together.
created = created with {Palette = baseTheme.Palette with {Accent = accent, Attention = accent, SelectedBorder = accent}};
fontTheme = created;
return created;
}
/// <summary>
/// Returns false when there is no extension host or no frame for this view, activation and context
/// revision. The bitmap is made before the using block disposes the frame. The hit target carries
/// the frame's FrameId, so later input names the exact frame it was aimed at.
/// </summary>
private bool DrawSurfaceFrame(HudPainter painter, Rect bounds, ExtensionLive live, ViewContext context)
{
using (ExtensionSurfaceFrame frame = extensions?.GetSurfaceFrame(live.Package.Manifest.Id, context.ViewId, live.Activation, context.ContextRevision, true))
{
if (frame is null)
{
return false;
}
ExtensionViewTarget target = new ExtensionViewTarget(live.Package.Manifest.Id, context.ViewId, live.Activation, context.ContextRevision, frame.Header.FrameId);
painter.DrawImageWithHit(SurfaceTextureReader.ToBitmap(frame), bounds, FormatGuid(context.ViewId, UiStrings.GuidFormat()), null, target);
return true;
}
}
/// <summary>
/// Returns null when no view snapshot matches the context, when the host is absent, or when
/// registration fails. The last target field here is the view's Revision, not a frame id.
/// </summary>
private ExtensionViewTarget RegisterContextDocument(ExtensionLive live, ViewContext context)
{
ContextFilter filter = new ContextFilter();
filter.context = context;
ViewSnapshot view = live.Views.FirstOrDefault(filter.MatchesContext);
if (view is null || !(extensions?.RegisterSurfaceDocument(live.Package.Manifest.Id, view) ?? false))
{
return null;
}
return new ExtensionViewTarget(live.Package.Manifest.Id, filter.context.ViewId, live.Activation, filter.context.ContextRevision, view.Revision);
}
/// <summary>
/// Calls state.PaintSurface for every visible context of every live extension, and for the VR
/// settings page when it belongs to that extension. It then drops surfacePainted entries that
/// state.IsViewInactive reports.
/// </summary>
private void PruneInactiveViews()
{
SnapshotState state = new SnapshotState();
state.Owner = this;
// With no host the method returns before the view set exists, leaving surfacePainted untouched.
if (extensions is null)
{
return;
}
state.activeViews = new HashSet<Guid>();
foreach (ExtensionLive live in extensionSnapshot.Live)
{
LiveExtensionHolder holder = default;
holder.live = live;
foreach (ViewContext context in holder.live.Contexts.Where(DelegateCache.Instance.IsViewVisible))
{
state.PaintSurface(context.ViewId, context.ActivationId, context.ContextRevision, context.InstanceId, context.ContributionId, context.Kind, ref holder);
}
if (vrSettingsSnapshot?.ExtensionId == holder.live.Package.Manifest.Id)
{
ManagementViewContext management = vrSettingsSnapshot.Context;
if (management is not null)
{
state.PaintSurface(management.ViewId, management.ActivationId, management.ContextRevision, null, null, UiStrings.VrSettingsKind(), ref holder);
}
}
}
// ToArray snapshots the keys, because removing from the dictionary while enumerating its Keys
// would throw.
foreach (Guid view in surfacePainted.Keys.Where(state.IsViewInactive).ToArray())
{
surfacePainted.Remove(view);
}
}
/// <summary>
/// Captures the frame bitmap and its target in PageState, and returns an element sized by FitHeight
/// and drawn by Draw. It returns null when no frame is available.
/// </summary>
private CachedSizer CreateManagementPageSurface(HudPainter painter, ManagementPageSnapshot page)
{
PageState state = new PageState();
state.page = page;
using (ExtensionSurfaceFrame frame = extensions?.GetSurfaceFrame(state.page.ExtensionId, state.page.Context.ViewId, state.page.Context.ActivationId, state.page.Context.ContextRevision, true))
{
if (frame is null)
{
return null;
}
state.image = SurfaceTextureReader.ToBitmap(frame);
state.target = new ExtensionViewTarget(state.page.ExtensionId, state.page.Context.ViewId, state.page.Context.ActivationId, state.page.Context.ContextRevision, frame.Header.FrameId);
return new CustomElement(new Func<HudPainter, double, double>(state.FitHeight), new Action<HudPainter, Rect>(state.Draw));
}
}
/// <summary>
/// Same contract as RegisterContextDocument, but the view comes from the page snapshot and the ids
/// from the page context.
/// </summary>
private ExtensionViewTarget RegisterPageDocument(ManagementPageSnapshot page)
{
ViewSnapshot view = page.View;
if (view is null || !(extensions?.RegisterSurfaceDocument(page.ExtensionId, view) ?? false))
{
return null;
}
return new ExtensionViewTarget(page.ExtensionId, page.Context.ViewId, page.Context.ActivationId, page.Context.ContextRevision, view.Revision);
}
/// <summary>
/// Does nothing without a host. Focus candidates are tracked only for pointer ids 0 and 1, one per
/// hand, but every input is enqueued.
/// </summary>
private void RouteSurfaceInput(ExtensionViewTarget target, SurfaceInputEvent input)
{
if (extensions is null)
{
return;
}
int pointerId = input.PointerId;
if (pointerId >= 0 && pointerId <= 1)
{
// A press clears both hands' candidates and invalidates pending focus requests, so only the
// pressed target can take focus from this point.
if (input.Kind == UiStrings.PointerDownKind())
{
ClearFocusCandidates();
}
string kind = input.Kind;
if (kind == UiStrings.PointerEnterKind() || kind == UiStrings.PointerMoveKind() || kind == UiStrings.PointerDownKind() || kind == UiStrings.PointerUpKind() || kind == UiStrings.PointerWheelKind())
{
surfaceFocusCandidates[pointerId] = target;
}
else if (kind == UiStrings.PointerCancelKind() || kind == UiStrings.FocusLostKind())
{
if (surfaceFocusCandidates[pointerId]?.Matches(target) ?? false)
{
surfaceFocusCandidates[pointerId] = null;
}
}
}
// The queue is created on first use and sends through the host's SendSurfaceInputAsync.
if (surfaceInputQueue is null)
{
surfaceInputQueue = new ExtensionSurfaceInputQueue(extensions.SendSurfaceInputAsync);
}
surfaceInputQueue.Enqueue(target.Extension, input);
}
/// <summary>
/// Decides whether a target still accepts input; the name does not describe this. The host must
/// report input available for the exact view, activation and context revision. A live extension
/// context must then match the revision, sit in the active workspace and be interactive. Without
/// such a context, the visible VR settings page must show the same view and activation at that
/// revision. Example: a context whose revision moved from 4 to 5 rejects targets built with 4.
/// </summary>
private bool BuildConfigurationPanel(ExtensionViewTarget target)
{
TargetFilter filter = new TargetFilter();
filter.target = target;
if (extensions?.SurfaceInputAvailable(filter.target.Extension, filter.target.View, filter.target.Activation, filter.target.Context) != true)
{
return false;
}
ExtensionLive live = extensionSnapshot.Live.FirstOrDefault(filter.MatchesLiveExtension);
ViewContext context = live?.Contexts.FirstOrDefault(filter.MatchesView);
if (context is not null)
{
return context.ContextRevision == filter.target.Context && context.WorkspaceId == Active.Id && IsContextInteractive(context);
}
if (VrSettingsVisible)
{
ManagementViewContext management = vrSettingsSnapshot?.Context;
if (management is not null && management.ViewId == filter.target.View && management.ActivationId == filter.target.Activation)
{
return management.ContextRevision == filter.target.Context;
}
}
return false;
}
/// <summary>
/// Sends cancel, or leave when cancel is false, at the last known point, then clears this hand's
/// contact, press and capture. The shared pointer is released only if this hand pressed and owns
/// it. A cancelled press also cancels surface text editing on the same view and context.
/// </summary>
private void ReleaseContact(int hand, bool cancel = true)
{
SurfaceContact contact = surfaceContacts[hand];
if (contact is null)
{
return;
}
bool wasPressed = surfacePressed[hand];
RouteSurfaceInput(contact.Target, contact.Target.CreateInput(hand, cancel ? UiStrings.PointerCancelKind() : UiStrings.PointerLeaveKind(), contact.Point.X, contact.Point.Y, 0d, 0d, null, null, 0, 0));
surfaceContacts[hand] = null;
surfacePressed[hand] = false;
surfaceCapture[hand] = null;
if (wasPressed && pointer.Hand == hand)
{
pointer.Release();
}
if (wasPressed && cancel)
{
ExtensionViewTarget textTarget = surfaceTextTarget;
if (textTarget is not null && textTarget.View == contact.Target.View && textTarget.Context == contact.Target.Context)
{
EndTextEdit(true, false);
}
}
}
/// <summary>
/// Cancels both hands, then clears all focus candidates and pending focus requests.
/// </summary>
private void ReleaseAllContacts()
{
ReleaseContact(0, true);
ReleaseContact(1, true);
ClearFocusCandidates();
}
private void ClearFocusCandidates()
{
surfaceFocusCandidates[0] = surfaceFocusCandidates[1] = null;
surfaceInputQueue?.InvalidateFocusRequests();
}
/// <summary>
/// Wrist and settings windows have dedicated hit lists; any other kind is looked up by key and may
/// yield null.
/// </summary>
private List<HitRegion> GetHitsForKind(PointerHit hit)
{
string kind = hit.Kind;
if (kind == UiStrings.WristWindow())
{
return wristHits;
}
if (kind == UiStrings.SettingsWindow())
{
return settingsHits;
}
return GetHitsForKey(hit.Kind);
}
/// <summary>
/// Maps a surface uv into 0..1 coordinates of the region's input bounds. Example: uv.X 0.5 on
/// LogicalWidth 800 with bounds X 300 and width 200 gives (400-300)/200 = 0.5. Points outside the
/// bounds give values outside 0..1.
/// </summary>
private static Vector2 ComputeLocalUv(PointerHit hit, HitRegion region)
{
Rect bounds = region.InputBounds ?? region.Bounds;
return new Vector2((float)((hit.Uv.X * hit.Surface.LogicalWidth - bounds.X) / bounds.Width), (float)((hit.Uv.Y * hit.Surface.LogicalHeight - bounds.Y) / bounds.Height));
}
/// <summary>
/// Per-frame update for one hand; it returns true when the surface consumes the hand. Grip, an
/// active workspace drag or a preview gesture cancels any contact.
/// </summary>
private bool UpdateContact(int hand, ControllerState controller, PointerHit hit, double now)
{
if (controller.Grip || dragHand >= 0 || gesture.Phase == WorkspacePhase.Preview)
{
ReleaseContact(hand, true);
return false;
}
// The other hand owns the pointer, so this hand's contact is cancelled.
if (pointer.Busy && pointer.Hand != hand)
{
ReleaseContact(hand, true);
return false;
}
// The pointer is busy for this hand but not because of a surface press, so the contact leaves
// rather than cancels.
if (pointer.Busy && !surfacePressed[hand])
{
ReleaseContact(hand, false);
return false;
}
SurfaceContact contact = surfaceContacts[hand];
// A target that no longer accepts input is cancelled and the hand falls through to fresh hit
// testing.
if (contact is not null && !BuildConfigurationPanel(contact.Target))
{
ReleaseContact(hand, true);
contact = null;
}
// A pressed contact stays bound to its original surface and region rather than to whatever the ray
// now hits.
if (surfacePressed[hand] && contact is not null)
{
// false means the result said the press was not captured. null means no result yet and is treated
// like capture. Only an explicit false cancels the press when the ray leaves the region.
if (surfaceCapture[hand] == false)
{
bool inside = false;
if (hit is not null && ReferenceEquals(hit.Surface, contact.Surface))
{
Rect hitBounds = contact.Hit.InputBounds ?? contact.Hit.Bounds;
inside = hitBounds.Contains(new Point(hit.Uv.X * hit.Surface.LogicalWidth, hit.Uv.Y * hit.Surface.LogicalHeight));
}
if (!inside)
{
ReleaseContact(hand, true);
return true;
}
}
Vector2 point = contact.Point;
// Re-projects the controller ray onto the contact's surface plane, so a captured drag keeps
// reporting points beyond the region. Local coordinates are centred with Y up, hence +0.5 for X
// and 0.5 - y for Y. Example: local.X 0 maps to half of LogicalWidth. If the hit test fails, the
// last point is kept.
if (MatrixMath.TryHitTest(controller.PointerPose, contact.Surface.Pose, out Vector2 local, out _))
{
Rect bounds = contact.Hit.InputBounds ?? contact.Hit.Bounds;
point = new Vector2((float)(((local.X / contact.Surface.Width + 0.5) * contact.Surface.LogicalWidth - bounds.X) / bounds.Width), (float)(((0.5 - local.Y / contact.Surface.Height) * contact.Surface.LogicalHeight - bounds.Y) / bounds.Height));
}
if (point != contact.Point)
{
RouteSurfaceInput(contact.Target, contact.Target.CreateInput(hand, UiStrings.PointerMoveKind(), point.X, point.Y, 0d, 0d, null, null, 0, 0));
}
surfaceContacts[hand] = contact with {Point = point};
// Releasing the trigger sends up and clears press and capture. The contact itself stays, so
// hovering continues.
if (!controller.Trigger)
{
RouteSurfaceInput(contact.Target, contact.Target.CreateInput(hand, UiStrings.PointerUpKind(), point.X, point.Y, 0d, 0d, null, null, 0, 0));
surfacePressed[hand] = false;
surfaceCapture[hand] = null;
if (pointer.Hand == hand)
{
pointer.Release();
}
}
return true;
}
// Hover path: the region under the ray decides the target.
HitRegion region = null;
if (hit is not null)
{
List<HitRegion> hits = GetHitsForKind(hit);
region = hits != null ? HudPainter.FindHitAt(hits, hit.Uv.X, hit.Uv.Y, hit.Surface.LogicalWidth, hit.Surface.LogicalHeight) : null;
}
ExtensionViewTarget target = region?.SurfaceInput;
// No input-enabled region, or a rejected target, turns the old contact into a leave.
if (target is null || !BuildConfigurationPanel(target))
{
ReleaseContact(hand, false);
return false;
}
Vector2 uv = ComputeLocalUv(hit, region);
// Sameness ignores Frame. A new frame under an unchanged point still sends a move, so the
// extension learns the current frame id.
bool sameTarget = contact is not null && contact.Target.View == target.View && contact.Target.Activation == target.Activation && contact.Target.Context == target.Context;
if (!sameTarget)
{
ReleaseContact(hand, false);
RouteSurfaceInput(target, target.CreateInput(hand, UiStrings.PointerEnterKind(), uv.X, uv.Y, 0d, 0d, null, null, 0, 0));
}
else if (contact.Point != uv || contact.Target.Frame != target.Frame)
{
RouteSurfaceInput(target, target.CreateInput(hand, UiStrings.PointerMoveKind(), uv.X, uv.Y, 0d, 0d, null, null, 0, 0));
}
surfaceContacts[hand] = new SurfaceContact(target, region, hit.Surface, uv);
// A press starts only on the trigger's rising edge and only if this hand can acquire the pointer.
if (controller.Trigger && !previousTrigger[hand] && pointer.TryAcquire(hand, null))
{
surfacePressed[hand] = true;
surfaceCapture[hand] = null;
RouteSurfaceInput(target, target.CreateInput(hand, UiStrings.PointerDownKind(), uv.X, uv.Y, 0d, 0d, null, null, 0, 0));
PulseHaptic(hand);
}
// Wheel events need more than 0.3 deflection on either axis and are throttled to one per 80 units
// of now.
if (now > nextScroll && (Math.Abs(controller.Scroll) > 0.3 || Math.Abs(controller.ScrollX) > 0.3))
{
RouteSurfaceInput(target, target.CreateInput(hand, UiStrings.PointerWheelKind(), uv.X, uv.Y, controller.ScrollX, controller.Scroll, null, null, 0, 0));
nextScroll = now + 80d;
}
return true;
}
/// <summary>
/// Drops contacts and the text edit whose targets no longer accept input, then drains queued
/// results.
/// </summary>
private void DispatchQueuedResults()
{
for (int hand = 0; hand < 2; hand++)
{
SurfaceContact contact = surfaceContacts[hand];
if (contact is not null && !BuildConfigurationPanel(contact.Target))
{
ReleaseContact(hand, true);
}
}
ExtensionViewTarget textTarget = surfaceTextTarget;
if (textTarget is not null && !BuildConfigurationPanel(textTarget))
{
EndTextEdit(true, false);
}
if (surfaceInputQueue is null)
{
return;
}
(SurfaceInputEvent Input, SurfaceInputResult Result) queued = default;
while (surfaceInputQueue.TryTakeResult(out queued))
{
SurfaceInputEvent input = queued.Input;
SurfaceInputResult result = queued.Result;
int hand = input.PointerId;
// Results for pointer ids other than the two hands are ignored.
if (hand < 0 || hand > 1)
{
continue;
}
// A cancel result releases the contact only if it still points at the same view, revision and
// activation. ReleaseContact nulls the contact, so its own cancel finds nothing to release.
if (input.Kind == UiStrings.PointerCancelKind())
{
ExtensionViewTarget contactTarget = surfaceContacts[hand]?.Target;
if (contactTarget is not null && contactTarget.View == input.ViewId && contactTarget.Context == input.ContextRevision && contactTarget.Activation == input.ActivationId)
{
ReleaseContact(hand, true);
}
continue;
}
// Capture is recorded only for the press still held, matched down to the exact frame.
if (input.Kind == UiStrings.PointerDownKind() && surfacePressed[hand])
{
ExtensionViewTarget pressed = surfaceContacts[hand]?.Target;
if (pressed is not null && pressed.View == input.ViewId && pressed.Activation == input.ActivationId && pressed.Context == input.ContextRevision && pressed.Frame == input.FrameId)
{
surfaceCapture[hand] = result.Handled && result.Capture;
}
}
// The hand's focus candidate wins; otherwise the current text target is used if this hand owns the
// text edit.
ExtensionViewTarget focusTarget = surfaceFocusCandidates[hand] ?? (surfaceTextPointer == hand ? surfaceTextTarget : null);
if (!result.Focus || focusTarget is null || !focusTarget.Matches(input) || !BuildConfigurationPanel(focusTarget))
{
continue;
}
// A Focus result for the already-open text target is skipped, so the Focus event sent by
// OpenSurfaceText does not reopen the editor.
if (input.Kind == UiStrings.FocusKind() && (surfaceTextTarget?.Matches(focusTarget) ?? false))
{
continue;
}
SurfaceTextFocus textFocus = result.TextFocus;
if (textFocus is not null)
{
OpenSurfaceText(focusTarget with {Frame = input.FrameId}, hand, textFocus);
}
}
}
/// <summary>
/// Opens a local editor on a one-node form built from the surface's text, MaxLength and Multiline,
/// keyed by the text prefix plus the view id.
/// </summary>
private void OpenSurfaceText(ExtensionViewTarget target, int hand, SurfaceTextFocus focus)
{
TargetFilter matcher = new TargetFilter();
matcher.target = target;
ViewContext context = extensionSnapshot.Live.First(matcher.MatchesLiveExtension).Contexts.FirstOrDefault(matcher.MatchesView);
ManagementViewContext management = vrSettingsSnapshot?.Context.ViewId == matcher.target.View ? vrSettingsSnapshot.Context : null;
ExtensionFormState form = new ExtensionFormState();
form.Update(new ViewDocument(1, new UiNode(UiStrings.SurfaceTextNodeKind(), UiStrings.SurfaceTextFieldId(), null, null, null, true, false, 0d, 0d, 100d, 1d, UiStrings.SurfaceTextInputMode(), null){TextValue = focus.Text, MaxLength = focus.MaxLength, Multiline = focus.Multiline}), 0L);
// Clearing surfaceTextTarget first makes CloseSurfaceText return early during the EndTextEdit that
// BeginExtensionText performs.
surfaceTextTarget = null;
openingSurfaceText = true;
try
{
BeginExtensionText(UiStrings.SurfaceTextKeyPrefix() + matcher.target.View.ToString(), UiStrings.SurfaceTextFieldId(), form, context, management);
}
finally
{
openingSurfaceText = false;
}
// If this hand is still pressed, pointer ownership is taken again for it.
if (surfacePressed[hand])
{
pointer.TryAcquire(hand, null);
}
// The caret moves to the selection start, then extends it. Example: start 2 and length 3 select
// 2..5.
extensionText.Buffer.Move(focus.SelectionStart, false);
extensionText.Buffer.Move(focus.SelectionStart + focus.SelectionLength, true);
surfaceTextTarget = matcher.target;
surfaceTextPointer = hand;
surfaceTextValue = focus.Text;
surfaceTextStart = focus.SelectionStart;
surfaceTextLength = focus.SelectionLength;
RouteSurfaceInput(matcher.target, matcher.target.CreateInput(hand, UiStrings.FocusKind(), 0d, 0d, 0d, 0d, null, null, 0, 0));
}
/// <summary>
/// Ignores states for other keys and buffers whose text and selection match the last values sent,
/// so only real changes reach the extension.
/// </summary>
private void HandleTextBufferChanged(ExtensionTextState state)
{
ExtensionViewTarget target = surfaceTextTarget;
if (target is null || state.Key != UiStrings.SurfaceTextKeyPrefix() + target.View.ToString() || surfaceTextValue == state.Buffer.Text && surfaceTextStart == state.Buffer.Start && surfaceTextLength == state.Buffer.Length)
{
return;
}
surfaceTextValue = state.Buffer.Text;
surfaceTextStart = state.Buffer.Start;
surfaceTextLength = state.Buffer.Length;
RouteSurfaceInput(target, target.CreateInput(surfaceTextPointer, UiStrings.TextChangedKind(), 0d, 0d, 0d, 0d, surfaceTextValue, UiStrings.TextEditReason(), surfaceTextStart, surfaceTextLength));
}
/// <summary>
/// On commit the final buffer is sent before TextEnd carries the commit or cancel reason. Focus
/// loss follows, and the target is cleared.
/// </summary>
private void CloseSurfaceText(ExtensionTextState state, bool commit)
{
ExtensionViewTarget target = surfaceTextTarget;
if (target is null || state.Key != UiStrings.SurfaceTextKeyPrefix() + target.View.ToString())
{
return;
}
if (commit)
{
HandleTextBufferChanged(state);
}
RouteSurfaceInput(target, target.CreateInput(surfaceTextPointer, UiStrings.TextEndKind(), 0d, 0d, 0d, 0d, null, commit ? UiStrings.CommitReason() : UiStrings.CancelReason(), 0, 0));
RouteSurfaceInput(target, target.CreateInput(surfaceTextPointer, UiStrings.FocusLostKind(), 0d, 0d, 0d, 0d, null, null, 0, 0));
surfaceTextTarget = null;
surfaceTextValue = UiStrings.EmptyText();
}
/// <summary>
/// True while any of the three local editors is open.
/// </summary>
private bool LocalTextEditing
{
get
{
return (object)presetNameEdit != null || (object)extensionText != null || (object)settingNumberEdit != null;
}
}
/// <summary>
/// Precedence is preset name, then extension text, then number edit; null when none is open.
/// </summary>
private MitaFen.Core.TextEditBuffer LocalTextBuffer
{
get
{
MitaFen.Core.TextEditBuffer buffer = presetNameEdit;
if ((object)buffer == null)
{
buffer = extensionText?.Buffer;
if ((object)buffer == null)
{
NumberEditState numberEdit = settingNumberEdit;
if ((object)numberEdit == null)
{
return null;
}
buffer = numberEdit.Buffer;
}
}
return buffer;
}
}
/// <summary>
/// One form per key is kept and refreshed with the latest document.
/// </summary>
private ExtensionFormState GetOrUpdateForm(string key, ViewDocument document)
{
if (!extensionForms.TryGetValue(key, out ExtensionFormState form))
{
extensionForms[key] = form = new ExtensionFormState();
}
form.Update(document, 0L);
return form;
}
/// <summary>
/// Ends number, preset and text edits first, so at most one editor exists. The prior keyboard state
/// is remembered for restoring later. A MaxLength of 0 means 16384 characters. The original JSON
/// value is kept so a cancel can restore it.
/// </summary>
private void BeginExtensionText(string key, string scope, ExtensionFormState form, ViewContext context, ManagementViewContext management = null)
{
EndNumberEdit();
EndPresetRename();
EndTextEdit(false, false);
JsonElement value = form.Value(form.Node(scope));
bool wasOpen = keyboardOpen;
ShowKeyboard(false);
UiNode node = form.Node(scope);
extensionText = new ExtensionTextState(key, scope, form, new TextEditBuffer(value.GetString() ?? UiStrings.EmptyText(), node.MaxLength == 0 ? 16384 : node.MaxLength, node.Multiline), value, context, wasOpen, management);
ResetModifierState();
MarkWidgetsDirty();
}
/// <summary>
/// If the edited field no longer exists in the form, the edit ends without writing. Otherwise the
/// buffer is stored as a JSON string and forwarded to the surface.
/// </summary>
private void CommitTextEdit()
{
FieldNodeMatcher matcher = new FieldNodeMatcher();
matcher.current = extensionText;
if (matcher.current is not null)
{
if (!matcher.current.Form.Nodes.Any(matcher.MatchesFieldNode))
{
EndTextEdit(false, false);
return;
}
matcher.current.Form.Edit(matcher.current.Field, ExtensionJson.Value<string>(matcher.current.Buffer.Text));
HandleTextBufferChanged(matcher.current);
}
MarkWidgetsDirty();
}
/// <summary>
/// Ends the edit once its view is no longer shown. Management edits require the VR settings page to
/// show the same view and activation.
/// </summary>
private void ValidateTextEditTarget()
{
TextTargetState state = new TextTargetState();
ExtensionTextState current = extensionText;
if (current is null)
{
return;
}
ManagementViewContext management = current.Management;
if (management is not null)
{
bool stillShown = VrSettingsVisible && vrSettingsSnapshot?.Context.ViewId == management.ViewId && vrSettingsSnapshot.Context.ActivationId == management.ActivationId;
if (!stillShown)
{
EndTextEdit(false, false);
}
return;
}
state.context = current.Context;
ExtensionInstance instance = extensionSnapshot.Management.Instances.FirstOrDefault(state.MatchesViewInstance);
bool visible = false;
// Other edits need the active workspace and the runtime still resolving to this view. A widget
// additionally needs a matching open widget view. Other kinds need the wrist shown with this
// extension's page detail open.
if (state.context.WorkspaceId == Active.Id && ResolveRuntime(state.context.InstanceId, state.context.Kind, state.context.ContributionId).Item2?.ViewId == state.context.ViewId)
{
if (state.context.Kind != UiStrings.WidgetKind())
{
visible = wasWristShown && IsPageDetailOpen(instance?.ExtensionId + UiStrings.jr() + state.context.ContributionId);
}
else
{
visible = widgetViews.Values.Any(state.MatchesOpenViewDefinition);
}
}
if (!visible)
{
EndTextEdit(false, false);
}
}
/// <summary>
/// Closes the surface side first. When cancelling, the original value is restored only if the field
/// still exists.
/// </summary>
private void EndTextEdit(bool cancel = false, bool commit = false)
{
FieldNodeSelector selector = new FieldNodeSelector();
selector.current = extensionText;
if (selector.current is null)
{
return;
}
CloseSurfaceText(selector.current, commit);
if (cancel && selector.current.Form.Nodes.Any(selector.MatchesCurrentField))
{
selector.current.Form.Edit(selector.current.Field, selector.current.Original);
}
extensionText = null;
presetNamePaste = null;
ResetModifierState();
MarkWidgetsDirty();
}
/// <summary>
/// Commits and closes the edit, then runs the action of the field's row, if it has one.
/// </summary>
private void ActivateTextFormAction()
{
FieldNodeFilter filter = new FieldNodeFilter();
filter.current = extensionText;
if (filter.current is null)
{
return;
}
CommitTextEdit();
EndTextEdit(false, true);
UiNode node = filter.current.Form.Nodes.FirstOrDefault(filter.MatchesFieldRow);
string actionId = node?.ActionId;
if (actionId != null)
{
ActionDispatchState dispatch = new ActionDispatchState();
// Management edits go to HandleSettingsAction. Other edits invoke the live extension that owns the
// context, and the node's instance id overrides the context's.
if (filter.current.Management is not null)
{
ManagementPageSnapshot page = vrSettingsSnapshot;
if (page is not null)
{
HandleSettingsAction(page, filter.current.Form, node, filter.current.Form.Parameters(node));
}
// The keyboard is hidden only if it was closed when editing began.
if (!filter.current.KeyboardWasOpen)
{
HideKeyboard();
}
return;
}
dispatch.context = filter.current.Context;
ExtensionLive live = extensionSnapshot.Live.FirstOrDefault(dispatch.HasMatchingContext);
ViewSnapshot view = live is not null ? live.Views.FirstOrDefault(dispatch.MatchesSnapshotViewId) : null;
if (live is not null && view is not null)
{
InvokeExtension(live, actionId, node.InstanceId ?? dispatch.context.InstanceId, filter.current.Form.Parameters(node), dispatch.context.Kind, dispatch.context.WorkspaceId, view, null);
}
}
if (!filter.current.KeyboardWasOpen)
{
HideKeyboard();
}
}
/// <summary>
/// Flags every widget-role view for redraw.
/// </summary>
private void MarkWidgetsDirty()
{
foreach (WidgetView view in widgetViews.Values)
{
if (view.Definition.Kind == ExtensionRoles.Widget)
{
view.Dirty = true;
}
}
nextUi = 0d;
}
}
}
