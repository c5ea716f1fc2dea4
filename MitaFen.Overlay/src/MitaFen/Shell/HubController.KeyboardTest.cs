/*
 * Runs a scripted self-check over practice HubController sessions and reports each expectation to
 * a caller-supplied callback. Each scenario builds its own disposable session and sets hand
 * controller states and head input directly. It then advances a simulated clock by calling
 * UpdateHandPanels, UpdateHandPresentation or similar methods with rising timestamps. The checks
 * cover hand-anchored placement, per-target toolbars, wrist resize gestures, docking while the
 * workspace is held in hand, workspace blend timing, auto-hide timing, hand-to-hand transfer and
 * stage bar layout. Order inside each scenario matters, because later checks read state that
 * earlier updates and action invocations left behind.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using App.Controls;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : App.Host.IHeadsetSession, IDisposable
{
    /// <summary>
    /// check receives a pass flag and a label made from a UiStrings check name plus the scenario
    /// parameter, so a failure names its case. saveImage receives rendered bitmaps with a name. The
    /// method throws, through LINQ Single, if an expected toolbar item is missing or appears twice.
    /// </summary>
    private static void RunKeyboardTest(Action<bool, string> check, Action<System.Windows.Media.Imaging.BitmapSource, string> saveImage)
    {
        // The shared stage and owner checks run first with the same callbacks, before any hand
        // scenario creates a session.
        RunStageChecks(check, saveImage);
        ApplyToOwners(check);
        // Both hand indices are tried with and without a palm pose, giving four fresh sessions.
        foreach (int hand in new[] { 0, 1 })
        {
            foreach (bool withPalm in new[] { false, true })
            {
                using HubController session = CreatePracticeSession();
                // System.Numerics uses row vectors, so the point is first rotated 0.45 radians
                // about Z and then moved to (0.2, -0.3, -0.7).
                Matrix4x4 handPose = Matrix4x4.CreateRotationZ(0.45f) * Matrix4x4.CreateTranslation(0.2f, -0.3f, -0.7f);
                // The record `with` copy replaces the stored controller state. Palm is null in the
                // no-palm case, so GetPalmOrRayPose sees both kinds of input across the loop.
                session.hands[hand] = session.hands[hand] with
                {
                    Pose = handPose,
                    Aim = MatrixMath.Translate(handPose, 0.01f, 0, 0.03f),
                    Palm = withPalm ? MatrixMath.Translate(handPose, FloatingPanelGap, 0.01f, -0.02f) : null,
                };
                // A grip point 0.1 up and 0.02 forward in hand space. The expected blend position
                // is its midpoint with the mounted anchor, within 1e-6.
                Vector3 gripPoint = Vector3.Transform(new Vector3(0, 0.1f, -0.02f), handPose);
                Vector3 anchorPoint = (session.GetDefaultHandMount(hand) * session.GetPalmOrRayPose(hand)).Translation;
                check(Vector3.Distance(session.GetHandBlendPosition(hand), (gripPoint + anchorPoint) / 2) < 1e-6f, UiStrings.HandAnchorCheck() + hand + UiStrings.PalmSuffix() + withPalm);
                // CreateWidget returns a tuple whose first item is the widget id.
                string widget = CreateWidget(session, UiStrings.HandWidgetName()).Item1;
                session.OpenOrMoveHandPanel(widget, hand);
                Matrix4x4 panelPose = session.GetHandPanelPose(widget);
                // The expected facing looks from the blend position toward the head. Its
                // translation is overwritten, but the check compares only the Z and Y axes, so
                // only orientation is tested.
                Matrix4x4 facing = MatrixMath.LookAt(session.GetHandBlendPosition(hand), session.input.Head.Translation);
                facing.Translation = anchorPoint;
                check(Vector3.Distance(Vector3.TransformNormal(Vector3.UnitZ, panelPose), Vector3.TransformNormal(Vector3.UnitZ, facing)) < 1e-5f && Vector3.Distance(Vector3.TransformNormal(Vector3.UnitY, panelPose), Vector3.TransformNormal(Vector3.UnitY, facing)) < 1e-5f, UiStrings.HandDirectionCheck() + hand + UiStrings.PalmSuffix() + withPalm);
                // Moving the head to (1, 0.5, 0) after placement must leave the panel's forward
                // axis unchanged. A placed hand panel does not turn to follow the head.
                session.input = CreateHeadInput(Matrix4x4.CreateTranslation(1, 0.5f, 0), true);
                check(Vector3.Distance(Vector3.TransformNormal(Vector3.UnitZ, session.GetHandPanelPose(widget)), Vector3.TransformNormal(Vector3.UnitZ, panelPose)) < 1e-5f, UiStrings.HandResetCheck() + hand + UiStrings.PalmSuffix() + withPalm);
                // The same motion is applied to pose, aim and palm. A null palm stays null under
                // the lifted nullable multiply.
                Matrix4x4 motion = Matrix4x4.CreateRotationX(0.2f) * Matrix4x4.CreateTranslation(0.1f, 0.2f, 0);
                session.hands[hand] = session.hands[hand] with
                {
                    Pose = handPose * motion,
                    Aim = session.hands[hand].Aim * motion,
                    Palm = session.hands[hand].Palm * motion,
                };
                // The panel must move rigidly with the hand: its new translation equals the old
                // panel pose times the motion.
                check(Vector3.Distance(session.GetHandPanelPose(widget).Translation, (panelPose * motion).Translation) < 1e-5f, UiStrings.HandAlignCheck() + hand + UiStrings.PalmSuffix() + withPalm);
            }
        }
        // Each of the seven target kinds runs in its own session, so no binding or flag carries
        // over between kinds.
        foreach (string kind in new[] { UiStrings.WidgetTargetKind(), UiStrings.SettingsTarget(), UiStrings.SourcePickerTarget(), UiStrings.WidgetMenuTarget(), UiStrings.KeyboardTarget(), UiStrings.ContentTargetKind(), UiStrings.WorkspaceTarget() })
        {
            using HubController session = CreatePracticeSession();
            // Fixed targets use their kind string as the id. The widget kind swaps in a created
            // widget's id, and the content kind swaps in a window target id.
            string targetId = kind;
            if (kind == UiStrings.WidgetTargetKind())
            {
                targetId = CreateWidget(session, UiStrings.ToolbarWidgetName()).Item1;
            }
            bool isContent = kind == UiStrings.ContentTargetKind() || kind == UiStrings.WorkspaceTarget();
            if (isContent)
            {
                // Both content kinds add a 180 by 600 window. Only the content kind registers a
                // placement, syncs it and retargets to that window.
                HubWindow window = new() { Name = UiStrings.ContentWindowName(), Width = 180, Height = 600 };
                session.Active.Add(window);
                if (kind == UiStrings.ContentTargetKind())
                {
                    session.Active.ContentWindows[window.Id] = new ContentWindowPlacement();
                    session.SyncContentWindows();
                    targetId = WindowTarget.Content(window.Id);
                }
            }
            // Setting every open flag plus a source picker mode makes each fixed target resolvable
            // by ResolvePanel.
            session.widgetMenuOpen = session.keyboardOpen = session.settingsOpen = true;
            session.sourcePicker = UiStrings.SourcePickerMode();
            PanelState state = session.ResolvePanel(targetId);
            // The layout size is captured before mounting, so it can be compared with the
            // binding's BodySize afterwards.
            WidgetLayoutSize layoutSize = new(session.GetLayoutWidth(targetId, state), session.GetLayoutHeight(targetId, state));
            // Mounting on hand 0 must succeed. After the update at 1000, the world-space panel
            // must fit within 0.24 by 0.18, with a 0.00001 tolerance.
            check(session.OpenOrMoveHandPanel(targetId, 0), UiStrings.MountCheck() + kind);
            session.UpdateHandPanels(1000, false);
            (Matrix4x4 panelPose, float panelWidth, float panelHeight) = session.GetPanelMetrics(targetId, state);
            check(panelWidth <= 0.24001f && panelHeight <= 0.18001f, UiStrings.PatchSizeCheck() + kind);
            if (!isContent)
            {
                // Only non-content targets must keep their layout size as the binding body size at
                // scale 1.
                check(layoutSize == session.FindHandPanel(targetId).BodySize && state.Scale == 1, UiStrings.ScaleCheck() + kind);
            }
            ToolbarItem[] actions = session.ActionsFor(targetId, state, Array.Empty<ToolbarItem>());
            // The predicates come from DelegateCache. Hand-mounted toolbars must offer no edit,
            // undo or delete items.
            check(!actions.Any(DelegateCache.Instance.IsEditLabel), UiStrings.FrameBodyCheck() + kind);
            check(actions.Count(DelegateCache.Instance.IsUndoLabel) == 0 && !actions.Any(DelegateCache.Instance.IsDeleteLabel), UiStrings.ChromeCheck() + kind);
            (int Width, int Height) toolbarSize = session.ViewToolbarSize(state, Array.Empty<ToolbarItem>());
            // The toolbar width is HelpGap, plus 32 per action, plus 6 between neighbours. For
            // example, 4 actions give HelpGap + 128 + 18.
            check(toolbarSize.Width == HelpGap + actions.Length * 32 + (actions.Length - 1) * 6, UiStrings.LayoutCheck() + kind);
            // 32 pixels must map to about 0.0208 world units, which is about 0.00065 per pixel.
            // The whole toolbar must then stay under 0.25, that is under about 384 pixels.
            check(toolbarSize.Width * session.ResolveWristScale(targetId) < 0.25f && Math.Abs(32f * session.ResolveWristScale(targetId) - 0.0208f) < 1e-5f, UiStrings.NonDuplicateCheck() + kind);
            if (kind == UiStrings.WidgetTargetKind())
            {
                // Images are saved only for the widget kind, so each image name is written once
                // per run.
                saveImage(session.RenderWidget(targetId, (WidgetView)state), UiStrings.LogoImageName());
                saveImage(session.RenderToolbar(targetId, state, Array.Empty<ToolbarItem>()), UiStrings.ChromeImageName());
            }
            // Rendering fills state.Toolbar.Hits; activating the title hit needs that render
            // first. The actions and size re-read afterwards form the expanded baseline.
            session.RenderToolbar(targetId, state, Array.Empty<ToolbarItem>());
            state.Toolbar.Hits.Single(DelegateCache.Instance.IsTitleLabel).Activate(0f);
            actions = session.ActionsFor(targetId, state, Array.Empty<ToolbarItem>());
            (int Width, int Height) expandedSize = session.ViewToolbarSize(state, Array.Empty<ToolbarItem>());
            // FindIndex returns -1 when no search item exists; the check below requires it to be
            // found.
            int searchIndex = Array.FindIndex(actions, DelegateCache.Instance.IsSearchLabel);
            HandPanelBinding binding = session.FindHandPanel(targetId);
            // The start pose and return size are kept to confirm that hiding and reopening leave
            // them untouched.
            Matrix4x4 startPose = state.Pose;
            WidgetLayoutSize returnSize = binding.ReturnBodySize;
            if (isContent)
            {
                bool touchMode = binding.DesktopTouchMode;
                bool projectTouchMode = session.Project.DesktopTouchMode;
                // For content targets, the submit item must toggle only the binding's touch mode
                // and leave the project setting alone. It must also set every waitForRelease flag,
                // and the accept item's Selected state must mirror the new mode.
                actions.Single(DelegateCache.Instance.IsSubmitLabel).Invoke();
                check(binding.DesktopTouchMode != touchMode && session.Project.DesktopTouchMode == projectTouchMode && session.waitForRelease.All(DelegateCache.Instance.Identity) && session.ActionsFor(targetId, state, Array.Empty<ToolbarItem>()).Single(DelegateCache.Instance.IsAcceptLabel).Selected == binding.DesktopTouchMode, UiStrings.TouchReleaseCheck() + kind);
            }
            else
            {
                // Non-content targets must not offer the confirm item at all.
                check(!actions.Any(DelegateCache.Instance.IsConfirmItem), UiStrings.TouchAbsentCheck() + kind);
            }
            // After the remove item runs and hand 1 hovers 0.3 in front of the panel, the rename
            // item must take the search item's slot, be enabled and keep the expanded width.
            actions.Single(DelegateCache.Instance.IsRemoveLabel).Invoke();
            session.hands[1] = session.hands[1] with { Pose = MatrixMath.Translate(panelPose, 0, 0, 0.3f) };
            session.UpdateHandPanels(1020, false);
            actions = session.ActionsFor(targetId, state, Array.Empty<ToolbarItem>());
            check(searchIndex >= 0 && Array.FindIndex(actions, DelegateCache.Instance.IsRenameLabel) == searchIndex && actions[searchIndex].Enabled && session.ViewToolbarSize(state, Array.Empty<ToolbarItem>()).Width == expandedSize.Width, UiStrings.CollapsedRowCheck() + kind);
            actions.Single(DelegateCache.Instance.IsCopyLabel).Invoke();
            // RevealInView must be false on the live binding and also after a JSON round trip, so
            // the flag survives serialization.
            check(!binding.RevealInView && !JsonSerializer.Deserialize<HandPanelBinding>(JsonSerializer.Serialize(binding)).RevealInView, UiStrings.RevealUncheckCheck() + kind);
            // With hand 1 invalid, hiding the panel and advancing the clock must leave the target
            // not shown.
            session.hands[1] = session.hands[1] with { Valid = false };
            session.UpdateHandPanels(1100, false);
            session.HidePanel(targetId, state);
            session.UpdateHandPanels(1200, false);
            check(!session.IsTargetShown(targetId), UiStrings.HideCheck() + kind);
            // Hand 1 comes back valid in front of the panel with no aim pose.
            session.hands[1] = session.hands[1] with { Valid = true, Pose = MatrixMath.Translate(panelPose, 0, 0, 0.3f), Aim = null };
            if (kind == UiStrings.WidgetTargetKind())
            {
                // Only for the widget, a resize drag by hand 1 is simulated. Opening must then
                // fail with the drag reason and leave the state closed. The drag fields are reset
                // so later steps are not blocked.
                session.dragHand = 1;
                session.dragKind = UiStrings.ResizeDragKind();
                session.UpdateHandPanels(1250, false);
                check(!session.TrySetPanelOpen(targetId, true, out string reason) && reason == UiStrings.DragRejectReason() && !state.Open, UiStrings.DragCheck());
                session.dragHand = -1;
                session.dragKind = UiStrings.DefaultDragKind();
            }
            session.UpdateHandPanels(1300, false);
            // After another update the target must still be hidden, with its pose and return size
            // unchanged.
            check(!session.IsTargetShown(targetId) && state.Pose == startPose && binding.ReturnBodySize == returnSize, UiStrings.RestoreCheck() + kind);
            // Each kind is reopened through its own path: the workspace by activate and
            // deactivate, the source picker by BeginSourcePicker, and the rest by TrySetPanelOpen.
            if (kind == UiStrings.WorkspaceTarget())
            {
                session.ActivateWorkspace();
                session.DeactivateWorkspace();
            }
            else if (kind == UiStrings.SourcePickerTarget())
            {
                session.BeginSourcePicker(UiStrings.SourcePickerMode());
            }
            else
            {
                check(session.TrySetPanelOpen(targetId, true, out string _), UiStrings.AcceptCheck() + kind);
            }
            session.UpdateHandPanels(1400, false);
            check(!binding.Collapsed && session.IsTargetShown(targetId), UiStrings.ReenterCheck() + kind);
            // Toggling hand 1 invalid and then valid before auto-hide is enabled sets up the
            // auto-hide sequence.
            session.hands[1] = session.hands[1] with { Valid = false };
            session.UpdateHandPanels(1500, false);
            session.hands[1] = session.hands[1] with { Valid = true };
            session.UpdateHandPanels(1600, false);
            binding.AutoHide = true;
            session.UpdateHandPanels(1700, false);
            // Hand 1 goes invalid at 1800 with auto-hide on. The target must still be shown at
            // that moment, and hidden by 4801, 3001 later.
            session.hands[1] = session.hands[1] with { Valid = false };
            session.UpdateHandPanels(1800, false);
            check(session.IsTargetShown(targetId), UiStrings.AutoHideDragCheck() + kind);
            session.UpdateHandPanels(4801, false);
            check(!session.IsTargetShown(targetId), UiStrings.AutoHideCheck() + kind);
            // Making hand 1 valid again at 4900 must bring the target back.
            session.hands[1] = session.hands[1] with { Valid = true };
            session.UpdateHandPanels(4900, false);
            check(session.IsTargetShown(targetId), UiStrings.RecoverCheck() + kind);
        }
        // For each mounting hand, the other hand resizes the widget's body by grabbing near its
        // lower-right corner.
        foreach (int hand in new[] { 0, 1 })
        {
            using HubController session = CreatePracticeSession();
            (string widget, WidgetView view) = CreateWidget(session, UiStrings.ResizeWidgetName());
            // The widget is docked to the workspace's right side before mounting, so resizing is
            // tested on a docked panel.
            session.panelDocks.Attach(widget, new PanelDock(UiStrings.WorkspaceTarget(), DockSide.Right, 0));
            session.OpenOrMoveHandPanel(widget, hand);
            session.UpdateHandPanels(1000, false);
            HandPanelBinding binding = session.FindHandPanel(widget);
            WidgetLayoutSize returnSize = binding.ReturnBodySize;
            int width = view.LayoutWidth, height = view.LayoutHeight;
            // scale converts layout pixels to world units. The grab point is 16 pixels in from the
            // right and bottom edges and 0.3 in front, and the hit UV marks the same spot.
            float scale = session.GetPixelScale(widget, view);
            Matrix4x4 grabPose = MatrixMath.Translate(session.GetHandPanelPose(widget), (width / 2f - 16f) * scale, (-height / 2f + 16f) * scale, 0.3f);
            ControllerState controller = session.hands[1 - hand] with { Pose = grabPose, Trigger = true };
            PointerHit hit = new(widget, null, new Vector2((width - 16f) / width, (height - 16f) / height), 1f, null);
            check(session.TryHandleResizeGesture(1 - hand, controller, hit, 1100), UiStrings.ResizeOpenCheck() + hand);
            // The drag direction flips depending on whether the mounting hand matches the
            // project's wrist side. A 64-pixel move must always grow the height by 64 and keep the
            // width; for example, 300 becomes 364.
            float direction = hand == (session.Project.Wrist.RightHand ? 1 : 0) ? 1 : -1;
            session.TryHandleResizeGesture(1 - hand, controller with { Pose = MatrixMath.Translate(grabPose, 0, direction * 64f * scale, 0) }, null, 1200);
            session.UpdateHandPanels(1200, false);
            check(view.LayoutWidth == width && view.LayoutHeight == height + 64, UiStrings.ResizeTopCheck() + hand);
            // Releasing the trigger commits the new BodySize but must keep ReturnBodySize at its
            // original value.
            session.TryHandleResizeGesture(1 - hand, controller with { Trigger = false }, null, 1300);
            session.UpdateHandPanels(1300, false);
            check(binding.BodySize == new WidgetLayoutSize(width, height + 64) && binding.ReturnBodySize == returnSize && view.LayoutHeight == height + 64, UiStrings.ResizeBelowCheck() + hand);
            // The release latch is cleared so the second grab is accepted. The grab point is
            // recomputed from the grown height.
            session.waitForRelease[1 - hand] = false;
            int grownHeight = view.LayoutHeight;
            grabPose = MatrixMath.Translate(session.GetHandPanelPose(widget), (width / 2f - 16f) * scale, (-grownHeight / 2f + 16f) * scale, 0.3f);
            controller = controller with { Pose = grabPose };
            hit = hit with { Uv = new Vector2((width - 16f) / width, (grownHeight - 16f) / grownHeight) };
            session.TryHandleResizeGesture(1 - hand, controller, hit, 1400);
            // Dragging 64 pixels the opposite way must restore the original height, and BodySize
            // must equal the saved return size.
            session.TryHandleResizeGesture(1 - hand, controller with { Pose = MatrixMath.Translate(grabPose, 0, -direction * 64f * scale, 0) }, null, 1500);
            session.TryHandleResizeGesture(1 - hand, controller with { Trigger = false }, null, 1600);
            session.UpdateHandPanels(1600, false);
            check(view.LayoutWidth == width && view.LayoutHeight == height && binding.BodySize == returnSize, UiStrings.ResizeRestoreCheck() + hand);
        }
        // Docking is checked both with and without stage mode, with the parent being the workspace
        // or the stage window target respectively.
        foreach (bool stageMode in new[] { false, true })
        {
            using HubController session = CreatePracticeSession();
            session.Active.StageMode = stageMode;
            HubWindow stageWindow = new() { Name = UiStrings.StageWindowName(), Width = SettingsSwitchDuration, Height = 180 };
            session.Active.Add(stageWindow);
            session.Active.Add(new HubWindow { Name = UiStrings.SecondWindowName() });
            (string Id, WidgetView View) docked = CreateWidget(session, UiStrings.DockedWidgetName());
            (string Id, WidgetView View) shared = CreateWidget(session, UiStrings.SharedWidgetName());
            (string Id, WidgetView View) attached = CreateWidget(session, UiStrings.AttachedWidgetName());
            (string Id, WidgetView View) sibling = CreateWidget(session, UiStrings.SiblingWidgetName());
            (string Id, WidgetView View) nested = CreateWidget(session, UiStrings.NestedWidgetName());
            // The sibling and the nested widget form a separate dock chain. They must stay
            // visible, interactive and unmoved throughout.
            session.panelDocks.Attach(nested.Id, new PanelDock(sibling.Id, DockSide.Left, 0));
            Matrix4x4 siblingPose = sibling.View.Pose;
            docked.View.Pinned = shared.View.Pinned = true;
            string parent = stageMode ? UiStrings.WorkspaceTarget() : UiStrings.WindowTargetPrefix() + stageWindow.Id;
            // shared docks on top of docked, and attached docks to its left. The layout widths and
            // docked pose are saved for the persistence check.
            session.panelDocks.Attach(docked.Id, new PanelDock(parent, DockSide.Top, 0));
            session.panelDocks.Attach(shared.Id, new PanelDock(docked.Id, DockSide.Top, 0));
            session.panelDocks.Attach(attached.Id, new PanelDock(docked.Id, DockSide.Left, 0));
            (int Docked, int Shared) widths = (docked.View.LayoutWidth, shared.View.LayoutWidth);
            Matrix4x4 dockedPose = docked.View.Pose;
            // Mounting attached on hand 1 and the workspace on hand 0 carries the chain under the
            // workspace into the hand.
            session.OpenOrMoveHandPanel(attached.Id, 1);
            session.OpenOrMoveHandPanel(UiStrings.WorkspaceTarget(), 0);
            session.UpdateHandPanels(2000, false);
            // docked and shared must count as hand-attached, with docked hidden and shared not
            // interactive. The presentation context must then be a non-interactive preview.
            check(session.IsPanelAttachedToHand(docked.Id) && session.IsPanelAttachedToHand(shared.Id) && !session.IsPanelVisible(docked.Id, docked.View) && !session.IsPanelInteractive(shared.Id), UiStrings.PosePreservedCheck() + stageMode);
            MitaFen.ExtensionContracts.ViewWindowContext presentationContext = session.BuildViewWindowContext(docked.Id, docked.View);
            check(presentationContext != null && presentationContext.Presentation == UiStrings.PreviewPresentation() && !presentationContext.CanInteract, UiStrings.PosePresentationCheck() + stageMode);
            // attached must remain visible and not count as hand-attached.
            check(session.IsPanelVisible(attached.Id, attached.View) && !session.IsPanelAttachedToHand(attached.Id), UiStrings.PoseAttachCheck() + stageMode);
            check(session.IsPanelVisible(sibling.Id, sibling.View) && session.IsPanelInteractive(sibling.Id) && session.IsPanelVisible(nested.Id, nested.View) && sibling.View.Pose == siblingPose, UiStrings.PoseSiblingCheck() + stageMode);
            // BuildDockPanelStates must agree: docked hidden, sibling visible.
            check(!session.BuildDockPanelStates(false, false)[docked.Id].Visible && session.BuildDockPanelStates(false, false)[sibling.Id].Visible, UiStrings.PoseNestingCheck() + stageMode);
            // Activating the workspace must release the chain back to normal open panels.
            session.ActivateWorkspace();
            check(!session.IsPanelAttachedToHand(docked.Id) && session.CanOpenPanel(docked.Id, docked.View) && docked.View.Open && shared.View.Open, UiStrings.OpenTransitionCheck() + stageMode);
            session.DeactivateWorkspace();
            // After deactivating and showing the workspace toolbar, the workspace loses its hand
            // binding. The docked pose, widths and dock parent must all be preserved.
            session.ShowWindowToolbar(UiStrings.WorkspaceTarget(), null);
            check(!session.HandWorkspaceCompact && session.FindHandPanel(UiStrings.WorkspaceTarget()) == null && docked.View.Pose == dockedPose && widths == (docked.View.LayoutWidth, shared.View.LayoutWidth) && session.panelDocks.Links[docked.Id].Parent == parent, UiStrings.PosePersistCheck() + stageMode);
        }
        // Times the workspace blend between its hand pose and its active pose.
        using (HubController session = CreatePracticeSession())
        {
            session.Active.Add(new HubWindow { Width = SettingsSwitchDuration, Height = 180 });
            session.UpdateHandPresentation(0);
            session.OpenOrMoveHandPanel(UiStrings.WorkspaceTarget(), 0);
            session.UpdateHandPresentation(10);
            session.UpdateHandPresentation(100);
            float blend = session.HandWorkspaceBlend;
            Matrix4x4 offsetPose = session.GetWorkspaceOffsetPose();
            // At 100, ten after the mount at 10, the blend must be partway and moving.
            check(blend > 0 && blend < 1 && session.HandWorkspaceMoving, UiStrings.RestStartCheck());
            // Activating at the same timestamp must not jump the blend or the offset pose.
            session.ActivateWorkspace();
            session.UpdateHandPresentation(100);
            check(Math.Abs(session.HandWorkspaceBlend - blend) < 1e-5 && Vector3.Distance(session.GetWorkspaceOffsetPose().Translation, offsetPose.Translation) < 1e-5, UiStrings.RestTurnCheck());
            // By 400 the blend must reach 0 and stop moving.
            session.UpdateHandPresentation(400);
            check(session.HandWorkspaceBlend == 0 && !session.HandWorkspaceMoving, UiStrings.RestCloseCheck());
            session.DeactivateWorkspace();
            // Deactivating at 410 must bring the blend back to 1 by 700. The offset pose then sits
            // on the hand panel pose.
            session.UpdateHandPresentation(410);
            session.UpdateHandPresentation(700);
            check(session.HandWorkspaceBlend == 1 && Vector3.Distance(session.GetWorkspaceOffsetPose().Translation, session.GetHandPanelPose(UiStrings.WorkspaceTarget()).Translation) < 1e-5, UiStrings.RestAgainCheck());
            // With reduced motion, activation at 710 must set the blend to 0 at once.
            session.Project.ReduceMotion = true;
            session.interfaceMotion.Reduced = true;
            session.ActivateWorkspace();
            session.UpdateHandPresentation(710);
            check(session.HandWorkspaceBlend == 0, UiStrings.RestReducedCheck());
        }
        using (HubController session = CreatePracticeSession())
        {
            (string widget, WidgetView view) = CreateWidget(session, UiStrings.AutoHideWidgetName());
            session.OpenOrMoveHandPanel(widget, 0);
            HandPanelBinding binding = session.FindHandPanel(widget);
            // Auto-hide is switched on before any update, so the first update already runs under
            // auto-hide.
            binding.AutoHide = true;
            (Matrix4x4 panelPose, float _, float _) = session.GetPanelMetrics(widget, view);
            session.hands[1] = session.hands[1] with { Pose = MatrixMath.Translate(panelPose, 0, 0, 0.3f) };
            session.UpdateHandPanels(1000, false);
            check(session.IsTargetShown(widget), UiStrings.LiftCheck());
            // Losing hand 1 must not hide the panel right away, and must keep auto-hide latched.
            // By 4002 the panel must be hidden.
            session.hands[1] = session.hands[1] with { Valid = false };
            session.UpdateHandPanels(1001, false);
            check(session.IsTargetShown(widget) && binding.AutoHide, UiStrings.LatchCheck());
            session.UpdateHandPanels(1100, false);
            session.UpdateHandPanels(1300, false);
            session.UpdateHandPanels(4002, false);
            check(!session.IsTargetShown(widget), UiStrings.PriorityCheck());
            // Resetting the left-hand mount and the visibility tracking, and clearing
            // HiddenUntilViewExit, must let the panel show again by 4221.
            binding.Mounts[FollowTarget.LeftHand] = ToPlacementPose(Matrix4x4.Identity);
            session.handPanels[0].Visibility.Reset();
            session.handPanels[0].HiddenUntilViewExit = false;
            session.UpdateHandPanels(4100, false);
            session.UpdateHandPanels(4221, false);
            check(session.IsTargetShown(widget), UiStrings.PristineCheck());
            (panelPose, _, _) = session.GetPanelMetrics(widget, view);
            // A brief hover at 4230 followed by loss of the hand restarts the timer. The panel
            // must be hidden by 7232, 3001 later.
            session.hands[1] = session.hands[1] with { Valid = true, Pose = MatrixMath.Translate(panelPose, 0, 0, 0.3f) };
            session.UpdateHandPanels(4230, false);
            session.hands[1] = session.hands[1] with { Valid = false };
            session.UpdateHandPanels(4231, false);
            session.UpdateHandPanels(7232, false);
            check(!session.IsTargetShown(widget), UiStrings.GestureResetCheck());
            Matrix4x4 heldPose = session.hands[0].Pose;
            // Moving hand 0 far below the view and back must show the panel again by 10521.
            session.hands[0] = session.hands[0] with { Pose = Matrix4x4.CreateTranslation(-0.2f, -2f, -0.6f) };
            session.UpdateHandPanels(7300, false);
            session.UpdateHandPanels(10301, false);
            session.hands[0] = session.hands[0] with { Pose = heldPose };
            session.UpdateHandPanels(10400, false);
            session.UpdateHandPanels(10521, false);
            check(session.IsTargetShown(widget), UiStrings.LookAwayCheck());
            // Turning auto-hide off must leave the panel shown and report AlwaysVisible. Pinning
            // must be refused with the pin reason.
            binding.AutoHide = false;
            session.UpdateHandPanels(10522, false);
            check(session.IsTargetShown(widget) && binding.AlwaysVisible, UiStrings.AlwaysVisibleCheck());
            check(!session.TrySetPanelPinning(widget, null, true, true, out string reason, null) && reason == UiStrings.PinRejectReason(), UiStrings.WithdrawCheck());
            // The JSON snapshot proves that ShowWindowToolbar with an untracked head leaves the
            // binding byte-for-byte unchanged.
            string serialized = JsonSerializer.Serialize(binding);
            session.input = new OpenVrInputSource(Matrix4x4.Identity, false, false);
            session.ShowWindowToolbar(widget, null);
            check(session.FindHandPanel(widget) != null && JsonSerializer.Serialize(binding) == serialized, UiStrings.CommitCheck());
            // With a tracked head, docking to the workspace and deactivating must remove the hand
            // binding and the dock link.
            Matrix4x4 forward = Matrix4x4.CreateRotationY(FloatingPanelNear) * Matrix4x4.CreateTranslation(3, 1, 2);
            session.input = new OpenVrInputSource(forward, true, false);
            session.panelDocks.Attach(widget, new PanelDock(UiStrings.WorkspaceTarget(), DockSide.Top, 0));
            session.DeactivateWorkspace();
            session.ShowWindowToolbar(widget, null);
            Matrix4x4.Invert(forward, out Matrix4x4 inverseForward);
            // In head space the widget must lie on the view axis: X and Y are zero and Z is
            // negative, straight ahead.
            Vector3 local = Vector3.Transform(view.Pose.Translation, inverseForward);
            check(session.FindHandPanel(widget) == null && Math.Abs(local.X) < 1e-5 && Math.Abs(local.Y) < 1e-5 && local.Z < 0 && !session.panelDocks.Links.ContainsKey(widget), UiStrings.DivergeCheck());
            // Completing the projection must leave the gesture hidden and the widget openable and
            // interactive.
            session.projection.Complete();
            check(session.gesture.Phase == WorkspacePhase.Hidden && session.CanOpenPanel(widget, view) && session.IsPanelInteractive(widget), UiStrings.StayCheck());
        }
        // For the keyboard and the source picker, deactivating the workspace and an automatic
        // keyboard update at 5000 must keep the window open and its hand binding.
        foreach (string target in new[] { UiStrings.KeyboardTarget(), UiStrings.SourcePickerTarget() })
        {
            using HubController session = CreatePracticeSession();
            session.keyboardOpen = true;
            session.sourcePicker = UiStrings.SourcePickerMode();
            session.sourceWorkspace = session.Active.Id;
            session.OpenOrMoveHandPanel(target, 0);
            session.DeactivateWorkspace();
            session.UpdateAutoKeyboard(5000);
            check(session.IsWindowOpen(target) && session.FindHandPanel(target) != null, UiStrings.ContractCheck() + target);
        }
        using (HubController session = CreatePracticeSession())
        {
            (string widget, WidgetView view) = CreateWidget(session, UiStrings.TransferWidgetName());
            session.Active.Add(new HubWindow { Width = 1600, Height = 900 });
            // Hand 0 has no aim, and hand 1 grips the widget and moves onto hand 0's pose, so the
            // grab update must start a transfer toward hand 0.
            session.hands[0] = session.hands[0] with { AimAvailable = false };
            session.hands[1] = session.hands[1] with { Grip = true };
            session.BeginDrag(1, widget, null);
            session.hands[1] = session.hands[1] with { Pose = session.hands[0].Pose };
            session.UpdatePanelGrabs(false);
            SpatialTransfer transfer = session.spatialTransfer;
            check(transfer != null && transfer.Destination == 0, UiStrings.FollowHolderCheck());
            // Releasing the grip must hand the widget to hand 0 as its follow target and leave it
            // open.
            session.hands[1] = session.hands[1] with { Grip = false };
            session.UpdatePanelGrabs(false);
            check(session.GetFollowTargetIndex(widget) == 0 && view.Open, UiStrings.GestureReleasedCheck());
        }
        using (HubController session = CreatePracticeSession())
        {
            // With StageListEdge 0, the stage bar is measured in stage space through the inverse
            // stage transform.
            session.Active.StageMode = true;
            session.Active.StageListEdge = 0;
            session.Active.Add(new HubWindow { Width = SettingsSwitchDuration, Height = 180 });
            session.Active.Add(new HubWindow { Width = 240, Height = StartupSplashReadyDelayMs });
            (Matrix4x4 barPose, float barWidth) = session.GetStageBarPose();
            Matrix4x4.Invert(session.GetStageTransform(session.GetStageBounds(), 0f), out Matrix4x4 inverseStage);
            Vector3 gap = Vector3.Transform(barPose.Translation, inverseStage);
            // The bar must be horizontally centered. Its height is barWidth times 44 over 158, and
            // its lower edge must sit above half the stage height in world units.
            check(Math.Abs(gap.X) < 1e-5 && gap.Y - barWidth * 44f / 158f / 2f > (float)session.GetStageBounds().Height / session.WorkspaceUnits / 2f, UiStrings.FlushGapCheck());
            saveImage(session.CreateHintBitmap(UiStrings.HintTitle(), UiStrings.HintBody(), UiStrings.HintFooter(), null), UiStrings.StageHintImageName());
        }
        // Each of the four list edges is tested with the workspace mounted on hand 0 and auto-hide
        // on.
        foreach (int edge in new[] { 0, 1, 2, 3 })
        {
            using HubController session = CreatePracticeSession();
            session.Active.StageMode = true;
            session.Active.StageListEdge = edge;
            session.Active.Add(new HubWindow { Width = SettingsSwitchDuration, Height = 180 });
            session.Active.Add(new HubWindow { Width = 240, Height = StartupSplashReadyDelayMs });
            session.OpenOrMoveHandPanel(UiStrings.WorkspaceTarget(), 0);
            session.FindHandPanel(UiStrings.WorkspaceTarget()).AutoHide = true;
            System.Windows.Rect bounds = session.GetStageBounds();
            // Hand 1 hovers 0.3 in front of the stage, and the workspace must stay visible at
            // 1000.
            session.hands[1] = session.hands[1] with { Pose = MatrixMath.Translate(session.GetStageTransform(bounds, 0f), 0, 0, 0.3f) };
            session.UpdateHandPanels(1000, false);
            check(session.HandWorkspaceVisible, UiStrings.StageVisibleCheck() + edge);
        }
    }
}
