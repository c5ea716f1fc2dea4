/*
 * Keeps the panels mounted on each hand in step with the active workspace every frame, and draws a
 * pointer dot and ray for each controller. UpdateHandPanels walks the two per-hand records in
 * handPanels and matches each one to the binding in Active.HandPanels. It decides from tracking,
 * view angle, auto-hide and pointer state whether the panel shows, and paints an outline overlay
 * for it. The mount methods edit Active.HandPanels, keyed by a hand index 0 or 1 cast to
 * FollowTarget, then call ShowWindow and make both hands wait for a release. A drag starts in
 * BeginHandMove(int, string), which snapshots width, scale and layout so CancelHandMove can
 * restore them, and BeginHandMove(ControllerState) advances it each frame until grip release
 * commits the mount.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using MitaFen.Core;
using Valve.VR;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Runs once per frame. time is compared with PointerHideAt and has HandRevealMilliseconds
    /// added to it, so all three share one unit. collapseRequested forces binding to false and is
    /// also passed to the visibility state machine.
    /// </summary>
    private void UpdateHandPanels(double time, bool collapseRequested)
    {
        // Every mounted binding is refreshed first, so each widget's scale and layout match the
        // stored body size before poses, sizes and availability are read below.
        foreach (var item in Active.HandPanels.Values)
        {
            RefreshHandPanel(item);
        }

        // There are exactly two hands, and each index is cast directly to FollowTarget to look up
        // that hand's binding.
        for (var hand = 0; hand < 2; hand++)
        {
            var panel = handPanels[hand];
            Active.HandPanels.TryGetValue((FollowTarget)hand, out var mountedPanel);
            // If the workspace changed or a different binding now sits on this hand, the cached
            // per-hand state belongs to the old panel. Resetting fade, grace timer, latches and
            // the paint signature makes the new panel start hidden and forces a fresh outline
            // paint.
            if (panel.Workspace != Active.Id || !ReferenceEquals(panel.Binding, mountedPanel))
            {
                panel.Workspace = Active.Id;
                panel.Binding = mountedPanel;
                panel.Visibility.Reset();
                panel.Painted = string.Empty;
                panel.Interacting = panel.BodyWasOver = panel.HiddenUntilViewExit = false;
                panel.PointerHideAt = 0;
            }

            // With nothing mounted on this hand, the outline is hidden and the rest of the loop is
            // skipped.
            if (mountedPanel == null)
            {
                panel.Shown = false;
                panel.Outline?.SetVisible(false);
                continue;
            }

            var navigation = hands[hand];
            // view may be null. Placement then comes from GetHandPanelPose with zero width and
            // height, and binding below ends up false.
            var view = ResolvePanel(mountedPanel.Target);
            // A collapsed panel's view, unless it is the workspace, is hidden again on every frame
            // for as long as it stays collapsed.
            if (mountedPanel.Collapsed && mountedPanel.Target != WindowTarget.Workspace && view != null)
            {
                HidePanel(mountedPanel.Target, view);
            }
            // Special targets report their open state through IsWindowOpen, and other views
            // through their own Open flag.
            var open = view != null && (IsSpecialTarget(mountedPanel.Target) ? IsWindowOpen(mountedPanel.Target) : view.Open);
            var placement = view != null ? GetPanelMetrics(mountedPanel.Target, view) : (GetHandPanelPose(mountedPanel.Target), 0f, 0f);
            var pose = placement.Item1;
            // Without input the head defaults to (0,0,1), so the facing test still has a point to
            // measure from.
            var head = input?.Head.Translation ?? new Vector3(0, 0, 1);
            var viewOffset = head - pose.Translation;
            var viewDistance = viewOffset.Length();

            // binding collects every condition for the panel to be on the hand at all: the hand is
            // tracked and bound, the head is tracked (assumed when there is no input), no collapse
            // is requested, and the view is open, not collapsed, present and available.
            var binding = navigation.Valid
                && navigation.Bound
                && (input?.HeadValid ?? true)
                && !collapseRequested
                && open
                && !mountedPanel.Collapsed
                && view != null
                && IsPanelAvailable(mountedPanel.Target, view);
            // Facing test: the unit vector from the panel to the head is dotted with the panel's
            // +Z axis. An already visible panel needs only 0.05, while a hidden one needs 0.25, so
            // a dot of 0.15 keeps a shown panel up but does not reveal a hidden one. A head nearer
            // than 0.1 never counts as visible.
            var visible = viewDistance > 0.1f
                && Vector3.Dot(
                    viewOffset / viewDistance,
                    Vector3.TransformNormal(Vector3.UnitZ, pose)) > (panel.Visibility.Visible ? 0.05f : 0.25f);
            // The workspace target may appear on the hand only while the hand workspace is
            // compact. Every other target passes this check.
            var workspaceAvailable = mountedPanel.Target != WindowTarget.Workspace || HandWorkspaceCompact;
            // Checks that the panel rectangle (Item2 wide, Item3 high) lies within the head's
            // view. The angle comes from the wrist visibility level and widens or narrows with the
            // current visibility. With no input, the check passes.
            var cullingPass = input == null || MatrixMath.IsInView(
                input.Head,
                pose,
                placement.Item2,
                placement.Item3,
                CustomizationPolicy.WristViewAngle(Project.WristVisibilityLevel, panel.Visibility.Visible));
            // shown is the result of the fade state machine. It matters below only for panels that
            // reveal themselves when looked at.
            var shown = panel.Visibility.Update(
                time,
                mountedPanel.RevealInView,
                visible,
                cullingPass,
                binding && workspaceAvailable,
                collapseRequested);
            mountedPanel.AlwaysVisible = !mountedPanel.AutoHide;
            // The false and true arguments pick an exact hit and a whole-body hit. The exact hit
            // drives interaction, and the body hit is only stored in BodyWasOver.
            var exactPointerOver = binding && workspaceAvailable && IsHandOverPanel(
                mountedPanel.Target,
                view!,
                false);
            var bodyOver = binding && workspaceAvailable && IsHandOverPanel(
                mountedPanel.Target,
                view!,
                true);
            panel.BodyWasOver = bodyOver;
            var draggedOver = IsTargetActive(mountedPanel.Target);
            // When the panel leaves the view or turns away, the latch clears, so looking back at
            // it can reveal it again.
            if (!cullingPass || !visible)
            {
                panel.HiddenUntilViewExit = false;
            }

            var pointerOver = exactPointerOver || draggedOver;
            // While pointed at or dragged, no grace timer runs. On the first frame after that,
            // Interacting is still true from the previous frame, so the timer starts and the latch
            // is set. Once the grace ends, the in-view reveal alone cannot keep the panel up until
            // the user looks away.
            if (pointerOver)
            {
                panel.PointerHideAt = 0;
                panel.HiddenUntilViewExit = false;
            }
            else if (panel.Interacting)
            {
                // The grace window runs from the last touch.
                panel.PointerHideAt = time + HandRevealMilliseconds;
                panel.HiddenUntilViewExit = true;
            }
            panel.Interacting = pointerOver;
            // Panels without auto-hide never keep a grace deadline.
            if (!mountedPanel.AutoHide)
            {
                panel.PointerHideAt = 0;
            }
            // After the binding checks, any one condition shows the panel. Example: with auto-hide
            // on and the pointer leaving at time T, the panel stays until T +
            // HandRevealMilliseconds. After that it reappears only once the view test has failed
            // and passed again.
            panel.Shown = binding
                && workspaceAvailable
                && (!mountedPanel.AutoHide
                    || pointerOver
                    || time < panel.PointerHideAt
                    || (mountedPanel.RevealInView && shown && !panel.HiddenUntilViewExit));
            // Pinning overrides auto-hide and the view tests, except while the widget workspace is
            // active.
            if (mountedPanel.Pinned && !WidgetWorkspaceActive)
            {
                panel.Shown = binding && workspaceAvailable;
            }
            // An unbound or unavailable panel drops its fade and pointer state, so the next bind
            // starts from hidden.
            if (!binding || !workspaceAvailable)
            {
                panel.Visibility.Reset();
                panel.Interacting = panel.HiddenUntilViewExit = false;
                panel.PointerHideAt = 0;
            }
            // The outline stands in for the panel. It shows when the panel is bound but hidden,
            // or, for the workspace target, when no window in the active workspace is presenting.
            // It never shows while the hand workspace is blending between sizes.
            var visibleSurface = binding && workspaceAvailable
                && (!panel.Shown
                    || (mountedPanel.Target == WindowTarget.Workspace
                        && !Active.Windows.Any(Active.Presents)))
                && !HandWorkspaceMoving;
            if (!binding || !workspaceAvailable || !SpatialNativeReady)
            {
                panel.Outline?.SetVisible(false);
                continue;
            }

            // The longer panel side maps to 512 pixels, and each side is at least 8. Example: a
            // 0.3 by 0.2 panel gives a ratio of about 1706.7 and a 512x341 border. The theme is
            // part of the signature, so a theme change repaints.
            var ratio = 512 / MathF.Max(placement.Item2, placement.Item3);
            var borderWidth = Math.Max(8, (int)Math.Round(placement.Item2 * ratio));
            var borderHeight = Math.Max(8, (int)Math.Round(placement.Item3 * ratio));
            var signature = $"{borderWidth}x{borderHeight}x{theme}";
            // This border is an unfocusable sizing guide and is never an
            // interaction plane.
            panel.Outline ??= new OverlaySurface(OverlayKeys.OutlinePrefix + hand, FloatingPanelOrder)
            {
                Interactive = false
            };
            // A repaint happens only when the size or theme signature changes, or when the overlay
            // has not received a frame yet.
            if (panel.Painted != signature || panel.Outline.Frames == 0)
            {
                var canvas = new BorderCanvas(borderWidth, borderHeight);
                canvas.DrawBorder(new Rect(2, 2, borderWidth - 4, borderHeight - 4), HudPainter.CreateBrush(theme.Palette.StrongBorder).Color, Math.Max(1, 0.0015f * ratio));
                // One 512x512 BGRA buffer (stride 512*4) is allocated once per hand and reused.
                // Clearing it stops pixels outside a smaller new border from keeping an older,
                // larger drawing.
                panel.OutlinePixels ??= new byte[512 * 512 * 4];
                Array.Clear(panel.OutlinePixels);
                canvas.ToBitmap().CopyPixels(panel.OutlinePixels, 512 * 4, 0);
                var bitmap = BitmapSource.Create(
                    512,
                    512,
                    96,
                    96,
                    PixelFormats.Bgra32,
                    null,
                    panel.OutlinePixels,
                    512 * 4);
                // Freezing makes the WPF bitmap immutable, so it can be handed to the overlay
                // upload.
                bitmap.Freeze();
                panel.Outline.UploadPreparedBitmap(bitmap, panel.OutlinePixels);
                panel.Painted = signature;
            }
            // Only the painted corner of the texture is shown. The 512x341 example crops the
            // vertical range to 341/512, about 0.666.
            panel.Outline.SetCropBounds(0, borderWidth / 512f, 0, borderHeight / 512f);
            // Multiplying the panel aspect by the border's height-to-width ratio offsets the
            // rounding of the pixel border. For 0.3 by 0.2 and 512x341 this gives 1.5 × 341/512 ≈
            // 0.999.
            panel.Outline.SetContentAspect(placement.Item2 / placement.Item3 * borderHeight / borderWidth);
            panel.Outline.SetPlacement(pose, placement.Item2, 0.45f);
            panel.Outline.SetVisible(visibleSurface);
        }
    }

    /// <summary>
    /// Invalidates cached rendering for one window: it bumps Generation, clears the toolbar
    /// signature, resets idle tracking and marks widgets dirty. It also clears every hand outline
    /// signature and sets nextUi, nextCapture and nextAccessories to zero. An unresolved window
    /// still gets the outline and field resets.
    /// </summary>
    private void ShowWindow(string window)
    {
        var state = ResolvePanel(window);
        if (state != null)
        {
            state.Generation++;
            state.Toolbar.Painted = string.Empty;
            state.Idle.Reset();
            if (state is WidgetView widget)
            {
                widget.Dirty = true;
            }
        }

        foreach (var panel in handPanels)
        {
            panel.Painted = string.Empty;
        }

        ClearOpacityTarget(null);
        nextUi = nextCapture = nextAccessories = 0;
    }

    /// <summary>
    /// Mounts window on the given hand in spaceRef. It fails for a hand outside 0..1, an untracked
    /// or unbound hand, or an invalid target. An existing binding for the same target is reused;
    /// otherwise a new one is made with width clamped to 0.001..4.
    /// </summary>
    private bool SpawnWindow(Workspace spaceRef, string window, int hand, double width)
    {
        if (hand is < 0 or > 1 || !hands[hand].Valid || !hands[hand].Bound || !WindowTarget.Valid(window))
        {
            return false;
        }

        var panel = spaceRef.HandPanels.Values.FirstOrDefault(item => item.Target == window) ?? new HandPanelBinding
        {
            Target = window,
            Width = Math.Clamp(width, 0.001, 4),
            AlwaysVisible = true
        };
        // MountHandPanel runs before the binding is written into the dictionary below.
        MountHandPanel(panel, hand);
        var state = ResolvePanel(window);
        // On the first mount of a widget that is neither a content window nor the workspace, its
        // current layout becomes both the body size and the return size. PixelsPerMeter uses the
        // larger of the two ratios against HandMaxWidth and HandMaxHeight, so the tighter limit
        // decides.
        if (state != null
            && state is not ContentWindowState
            && window != WindowTarget.Workspace
            && panel.BodySize == null)
        {
            ApplyPanelState(window, state, false);
            panel.ReturnBodySize = new WidgetLayoutSize(GetLayoutWidth(window, state), GetLayoutHeight(window, state));
            panel.BodySize = panel.ReturnBodySize;
            panel.PixelsPerMeter = Math.Max(panel.BodySize.Width / HandMaxWidth, panel.BodySize.Height / HandMaxHeight);
        }
        // The target is removed from every hand key, including the one it is about to occupy, so a
        // target is bound to at most one hand. ToArray collects the keys first, so the dictionary
        // is not changed while it is being enumerated.
        foreach (var stale in spaceRef.HandPanels
                     .Where(item => item.Value.Target == window)
                     .Select(item => item.Key)
                     .ToArray())
        {
            spaceRef.HandPanels.Remove(stale);
        }
        // Whatever binding this hand held is overwritten here. Callers that need the displaced
        // panel read it beforehand.
        spaceRef.HandPanels[(FollowTarget)hand] = panel;
        panel.Collapsed = false;
        return true;
    }

    private bool OpenOrMoveHandPanel(string window, int hand)
    {
        // Windows for which Learning returns true are never mounted.
        if (Learning(window))
        {
            return false;
        }

        if (hand is < 0 or > 1 || !hands[hand].Valid || !hands[hand].Bound)
        {
            return false;
        }

        var widget = ResolvePanel(window);
        // The workspace target skips the availability check; every other window must resolve and
        // be available.
        if (window != WindowTarget.Workspace
            && (widget == null || !IsPanelAvailable(window, widget)))
        {
            return false;
        }

        // If a different window is being replaced, the head pose is needed to place the displaced
        // panel. Without it the call aborts before changing anything.
        var previousPanel = Active.HandPanels.GetValueOrDefault((FollowTarget)hand);
        var previousKey = previousPanel?.Target;
        var previousPose = default(Matrix4x4);
        if (previousPanel != null && previousKey != window && !TryGetHeadPose(out previousPose))
        {
            return false;
        }
        // The default width is 0.24. A content window is capped at 0.18 times its aspect: 1600x900
        // gives 0.32, so 0.24 stays, while 900x1600 gives about 0.101.
        double width = 0.24f;
        if (widget is ContentWindowState content)
        {
            width = Math.Min(width, (double)0.18f * content.Content.Width / content.Content.Height);
        }

        ClearOpacityTarget(null);
        ResetWorkspace();
        if (!SpawnWindow(Active, window, hand, width))
        {
            return false;
        }
        // The displaced panel was dropped from this hand's slot by SpawnWindow and is placed
        // through FinishPanelDrag at the head pose read earlier.
        if (previousPanel != null && previousPanel.Target != window)
        {
            FinishPanelDrag(previousPanel, previousPose);
        }

        // The binding exists here because SpawnWindow succeeded.
        RefreshHandPanel(FindHandPanel(window)!);
        if (window != WindowTarget.Workspace)
        {
            ApplyMotionPreference(window);
        }
        // Both the new window and any displaced one are invalidated, so each repaints in its new
        // place.
        ShowWindow(window);
        if (previousKey != null)
        {
            ShowWindow(previousKey);
        }
        if (window == WindowTarget.Workspace)
        {
            DeactivateWorkspace();
        }
        ShowWindowToolbar(window, null);
        waitForRelease[0] = waitForRelease[1] = true;
        return true;
    }

    /// <summary>
    /// Returns true with no change when the window is not on a hand, and false when the head pose
    /// is unavailable. panelPose, when given, replaces the head pose as the placement passed to
    /// FinishPanelDrag.
    /// </summary>
    private bool CloseOrDocumentHandPanel(string window, Matrix4x4? panelPose = null)
    {
        var hand = GetFollowTargetIndex(window);
        if (hand < 0)
        {
            return true;
        }

        if (!TryGetHeadPose(out var pose))
        {
            return false;
        }
        if (panelPose != null)
        {
            pose = panelPose.Value;
        }

        ClearOpacityTarget(null);
        ResetWorkspace();
        var panel = Active.HandPanels[(FollowTarget)hand];
        Active.HandPanels.Remove((FollowTarget)hand);
        // Activates the workspace when a panel that is neither a content window nor the workspace
        // leaves the hand while the workspace gesture is hidden.
        if (window != WindowTarget.Workspace && ResolvePanel(window) is not ContentWindowState && gesture.Phase == WorkspacePhase.Hidden)
        {
            ActivateWorkspace();
        }
        FinishPanelDrag(panel, pose);
        waitForRelease[0] = waitForRelease[1] = true;
        return true;
    }

    /// <summary>
    /// Moves a mounted window to the other hand (1 - previous). If that hand already holds a panel,
    /// the two swap. When the window is not mounted, previous is -1 and the short-circuit returns
    /// before hands is indexed with 2.
    /// </summary>
    private void SwitchHand(string window)
    {
        var previous = GetFollowTargetIndex(window);
        var newHand = 1 - previous;
        if (previous < 0 || !hands[newHand].Valid || !hands[newHand].Bound)
        {
            return;
        }

        ClearOpacityTarget(null);
        ReleasePress(true);
        var moving = Active.HandPanels[(FollowTarget)previous];
        if (Active.HandPanels.Remove((FollowTarget)newHand, out var displaced))
        {
            Active.HandPanels[(FollowTarget)previous] = displaced;
            ApplyMotionPreference(displaced.Target);
            ShowWindow(displaced.Target);
        }
        else
        {
            Active.HandPanels.Remove((FollowTarget)previous);
        }
        Active.HandPanels[(FollowTarget)newHand] = moving;

        ApplyMotionPreference(window);
        ShowWindow(window);
        ShowWindowToolbar(window, null);
        waitForRelease[0] = waitForRelease[1] = true;
    }

    /// <summary>
    /// Advances an active hand drag once per frame. It returns false only when the drag target has
    /// no binding; every other path, including ending the drag, returns true.
    /// </summary>
    private bool BeginHandMove(ControllerState input)
    {
        var dragWindowKey = HandDragTarget;
        if (FindHandPanel(dragWindowKey) == null)
        {
            return false;
        }
        var grabbedHand = GetFollowTargetIndex(dragWindowKey);
        // If the panel's hand lost tracking or binding, or the panel became unavailable, the drag
        // is finished rather than continued.
        if (grabbedHand < 0 || !hands[grabbedHand].Valid || !hands[grabbedHand].Bound || ResolvePanel(dragWindowKey) is not { } grabbedWidget || !IsPanelAvailable(dragWindowKey, grabbedWidget))
        {
            FinishDrag();
            return true;
        }

        // dragOriginal × inverse(dragStart) × current hand pose applies the hand's motion since
        // the grab to the panel's starting pose. On the first frame it gives dragOriginal. If
        // dragStart cannot be inverted, the previous frame's pose is kept.
        if (Matrix4x4.Invert(dragStart, out var inverseStart))
        {
            handPanelDragPose = ApplyPanelSnap(dragWindowKey, OffsetPoseByGrabDistance(dragOriginal * inverseStart * FilterHandState(input).Pose, input));
        }
        // The elapsed time since the last frame is clamped to 0..100, so a stalled frame cannot
        // cause a large scale jump.
        ResizePanel(dragWindowKey, ReadScaleStick(), Math.Clamp(clock.Elapsed.TotalMilliseconds - panelScaleTime, 0, 100));
        panelScaleTime = clock.Elapsed.TotalMilliseconds;
        // A transfer made in another workspace ends the drag. Releasing the grip over a return or
        // pop-out candidate completes the transfer, and the method returns early.
        if (spatialTransfer is { } transfer)
        {
            if (transfer.Workspace != Active.Id)
            {
                FinishDrag();
                return true;
            }
            transfer.Preview = handPanelDragPose;
            UpdateWorkspaceReturn(transfer, input);
            UpdatePopOutHint(transfer, input);
            if (!input.Grip && (transfer.WorkspaceCandidate || transfer.PopOutCandidate) && TryCompleteTransfer(transfer))
            {
                return true;
            }
        }

        // On grip release, the dropped pose is re-expressed relative to the palm or ray pose of
        // the panel's hand. It is stored only within 1 unit of that pose; otherwise a notice
        // appears and the old mount stays. The basis version is 1 without a palm and 2 with one.
        if (!input.Grip)
        {
            var previous = GetFollowTargetIndex(dragWindowKey);
            if (previous >= 0 && hands[previous].Valid && Matrix4x4.Invert(GetPalmOrRayPose(previous), out var relative))
            {
                var candidateMount = handPanelDragPose * relative;
                if (candidateMount.Translation.Length() <= 1f)
                {
                    FindHandPanel(dragWindowKey)!.Mounts[(FollowTarget)previous] = ToPlacementPose(candidateMount);
                    FindHandPanel(dragWindowKey)!.MountBasisVersions[(FollowTarget)previous] = hands[previous].Palm == null ? 1 : 2;
                }
                else
                {
                    ShowNotice(TextCatalog.DefaultText.NoHandReferenceNote);
                }
            }
            if (ResolvePanel(dragWindowKey) is { } widget)
            {
                // The drag-start snapshot is passed to Remember only when scale or layout actually
                // changed during the drag. The layout is saved either way.
                if (handDragLayout is { } layout
                    && (widget.Scale != windowDragScale
                        || GetLayoutWidth(dragWindowKey, widget) != layout.Width
                        || GetLayoutHeight(dragWindowKey, widget) != layout.Height))
                {
                    Remember(windowDragSnapshot);
                }
                SaveLayoutState(dragWindowKey, widget);
            }
            ResetSpatialTransfer();
            dragHand = -1;
            dragWindow = null;
            ClearResizeFeedback();
            SyncDockedPanels(dragWindowKey);
            waitForRelease[0] = waitForRelease[1] = true;
            ShowWindow(dragWindowKey);
        }
        return true;
    }

    /// <summary>
    /// Starts dragging a mounted, visible panel with a hand other than the one holding it. The
    /// workspace pocket key maps to the workspace target, while dragKind keeps the key as given.
    /// </summary>
    private bool BeginHandMove(int hand, string windowKey)
    {
        var target = windowKey == WindowPockets.Workspace ? WindowTarget.Workspace : windowKey;
        var panel = FindHandPanel(target);
        if (panel == null || hand == GetFollowTargetIndex(target) || !IsPanelVisible(target))
        {
            return false;
        }

        ResetSpatialTransfer();
        ClearResizeFeedback();
        ClearOpacityTarget(null);
        ReleasePress(true);
        windowDragSnapshot = State(null);
        dragHand = hand;
        dragKind = windowKey;
        dragWindow = null;
        anchorHand = -1;
        ShowWindowToolbar(target, null);
        // dragStart and dragOriginal are taken together, so the per-frame formula reproduces the
        // original pose until the hand moves.
        dragStart = hands[hand].Pose;
        dragOriginal = handPanelDragPose = GetHandPanelPose(target);
        handDragWidth = panel.Width;
        var state = ResolvePanel(target);
        // Layout is snapshotted only for panels that are neither content windows nor the
        // workspace. CancelHandMove restores layout only when this is set.
        handDragLayout = state != null && state is not ContentWindowState && target != WindowTarget.Workspace
            ? new WidgetLayoutSize(GetLayoutWidth(target, state), GetLayoutHeight(target, state))
            : null;
        windowDragCanvas = handDragLayout;
        windowDragScale = ResolvePanel(target)?.Scale ?? 1;
        panelScaleTime = clock.Elapsed.TotalMilliseconds;
        ResetStickGrab();
        FilterHandPoses(hand);
        worldLevelSnapped = false;
        ShowWindowToolbar(target == WindowTarget.Workspace ? WindowPockets.Workspace : target, null);
        return true;
    }

    /// <summary>
    /// Undoes a drag: restores the width and scale, and the layout when it was captured. It returns
    /// false when no drag is active or the binding is gone, and then changes nothing.
    /// </summary>
    private bool CancelHandMove()
    {
        if (dragHand < 0)
        {
            return false;
        }

        var panel = FindHandPanel(HandDragTarget);
        if (panel == null)
        {
            return false;
        }

        panel.Width = handDragWidth;
        if (ResolvePanel(HandDragTarget) is { } widget)
        {
            widget.Scale = windowDragScale;
        }
        if (handDragLayout is { } layout && ResolvePanel(HandDragTarget) is { } dragWidget)
        {
            dragWidget.Scale = windowDragScale;
            dragWidget.LayoutWidth = layout.Width;
            dragWidget.LayoutHeight = layout.Height;
            MarkViewDirty(HandDragTarget, dragWidget);
        }
        dragHand = -1;
        dragWindow = null;
        anchorHand = -1;
        ClearResizeFeedback();
        SyncDockedPanels(panel.Target);
        waitForRelease[0] = waitForRelease[1] = true;
        return true;
    }

    /// <summary>
    /// Scales a panel from stick input. A resolved window other than the workspace goes through
    /// ApplyWindowScale. Otherwise the binding width is multiplied by a ScaleTowards factor bounded
    /// by 0.45 and 2.00, then clamped to 0.08..2.00.
    /// </summary>
    private void ResizePanel(string window, float delta, double elapsed)
    {
        var panel = FindHandPanel(window);
        if (panel == null)
        {
            return;
        }

        var widget = ResolvePanel(window);
        if (widget != null && window != WindowTarget.Workspace)
        {
            ApplyWindowScale(window, widget, delta, elapsed);
        }
        else
        {
            panel.Width = Math.Clamp(
            panel.Width * ScaleTowards(1, delta, elapsed, 0.45, 2.00), 0.08, 2.00);
        }
    }

    /// <summary>
    /// Pushes the binding's scale and body size into its widget. &amp;&amp; binds tighter than ||,
    /// so the skip applies while this target is being dragged or resized, leaving those live edits
    /// alone.
    /// </summary>
    private void RefreshHandPanel(HandPanelBinding panel)
    {
        var widget = ResolvePanel(panel.Target);
        if (widget == null || panel.Target == WindowTarget.Workspace)
        {
            return;
        }
        if (dragHand >= 0 && HandDragTarget == panel.Target || windowResize?.Key == panel.Target)
        {
            return;
        }

        widget.Scale = panel.Scale;
        if (panel.BodySize is not { } layout || widget is ContentWindowState)
        {
            return;
        }
        // Writes only on a real mismatch, so a steady layout is not marked dirty on every frame.
        if (GetLayoutWidth(panel.Target, widget) == layout.Width && GetLayoutHeight(panel.Target, widget) == layout.Height)
        {
            return;
        }

        widget.LayoutWidth = layout.Width;
        widget.LayoutHeight = layout.Height;
        widget.Dirty = true;
        widget.Generation++;
    }

    /// <summary>
    /// Restores a panel's view to its remembered return size and its stored project scale. A
    /// content window only takes the scale from its own state.
    /// </summary>
    private void ApplyDisplayedBodySize(HandPanelBinding panel)
    {
        if (ResolvePanel(panel.Target) is ContentWindowState content)
        {
            content.Scale = content.State.Scale;
            return;
        }
        if (panel.ReturnBodySize is not { } remembered || ResolvePanel(panel.Target) is not PanelState state || panel.Target == WindowTarget.Workspace)
        {
            return;
        }

        // Scale comes from the widget placement for ordinary widgets and from the window layout
        // for other views, defaulting to 1 when none is stored.
        var scale = state is WidgetView widget && !IsSpecialTarget(panel.Target)
            ? Project.WidgetPlacements.GetValueOrDefault(widget.Definition.Id)?.Scale ?? 1
            : Project.WindowLayouts.GetValueOrDefault(panel.Target)?.Scale ?? 1;
        state.Scale = scale;
        state.LayoutWidth = remembered.Width;
        state.LayoutHeight = remembered.Height;
        state.Dirty = true;
        state.Generation++;
        // Ordinary widgets persist the restored size to their project layout; other views are
        // marked dirty.
        if (state is WidgetView widgetState && !IsSpecialTarget(panel.Target))
        {
            Project.WidgetLayouts[widgetState.Definition.Id] = remembered;
        }
        else
        {
            MarkViewDirty(panel.Target, state);
        }
    }

    /// <summary>
    /// Captures the widget's current width and measured height. They go to its hand binding when it
    /// is mounted (with its scale), otherwise to the project layouts.
    /// </summary>
    private void UseLiveSize(WidgetView state)
    {
        var size = new WidgetLayoutSize(state.LayoutWidth, GetWidgetHeight(state));
        var panel = FindHandPanel(WindowTarget.Widget(state.Definition.Id));
        if (panel != null)
        {
            panel.BodySize = size;
            panel.Scale = state.Scale;
            return;
        }
        Project.WidgetLayouts[state.Definition.Id] = size;
    }

    /// <summary>
    /// During a hand-mounted resize of this window, only the display pose is updated. A mounted
    /// window stores its pose relative to the palm or ray pose. Anything else keeps the pose as a
    /// world pose.
    /// </summary>
    private void SetHandWindowPose(string window, PanelState state, Matrix4x4 pose)
    {
        if (windowResize is { HandMount: not null } resize && resize.Key == window)
        {
            windowResizeDisplayPose = pose;
            return;
        }
        var hand = GetFollowTargetIndex(window);
        if (hand >= 0
            && FindHandPanel(window) is { } panel
            && Matrix4x4.Invert(GetPalmOrRayPose(hand), out var inverse))
        {
            panel.Mounts[(FollowTarget)hand] = ToPlacementPose(pose * inverse);
            panel.MountBasisVersions[(FollowTarget)hand] = hands[hand].Palm == null ? 1 : 2;
            return;
        }
        state.Pose = pose;
    }

    /// <summary>
    /// Hides toolbars, outlines and hints and clears fade and pointer state, but keeps the overlays
    /// for later reuse.
    /// </summary>
    private void ResetHandPanelState()
    {
        foreach (var window in BuiltinWindowKeys)
        {
            HideToolbar(GetViewForKey(window));
        }
        foreach (var state in contentWindows.Values)
        {
            HideToolbar(state);
        }
        HideToolbar(handWorkspaceView);
        foreach (var panel in handPanels)
        {
            panel.Outline?.SetVisible(false);
            panel.Visibility.Reset();
            panel.Shown = panel.BodyWasOver = panel.Interacting = false;
            panel.PointerHideAt = 0;
        }
        HideTransferHints();
    }

    /// <summary>
    /// Releases the toolbar, outline and hint overlays. contentWindows is cleared only after its
    /// toolbars are disposed.
    /// </summary>
    private void DisposeHandPanelState()
    {
        foreach (var window in BuiltinWindowKeys)
        {
            GetViewForKey(window).Toolbar.Surface?.Dispose();
        }

        foreach (var state in contentWindows.Values)
        {
            state.Toolbar.Surface?.Dispose();
        }
        contentWindows.Clear();
        handWorkspaceView.Toolbar.Surface?.Dispose();
        foreach (var panel in handPanels)
        {
            panel.Outline?.Dispose();
        }
        DisposeTransferHints();
    }

    /// <summary>
    /// True only for a toolbar hit on a window that IsStageCandidate rejects.
    /// </summary>
    private bool ToolbarArea(PointerHit? hit)
    {
        return hit != null
            && hit.Kind == ElementKeys.Toolbar
            && hit.Window != null
            && !IsStageCandidate(hit.Window);
    }

    /// <summary>
    /// Per frame, for each hand, chooses the hit for the dot and the target for the ray, then
    /// places both overlays or hides them.
    /// </summary>
    private void UpdateHandVisualization()
    {
        for (var hand = 0; hand < 2; hand++)
        {
            if (!hands[hand].Valid || !hands[hand].AimAvailable)
            {
                handDots[hand]?.SetVisible(false);
                handRays[hand]?.SetVisible(false);
                continue;
            }
            // Only the dragging hand gets transfer context for hit testing.
            var transfer = hand == dragHand ? spatialTransfer : null;
            // The ray is measured with InteractionAim cleared, so it follows the controller's own
            // aim, while the dot uses the full hit.
            var ownerAim = hands[hand] with { InteractionAim = null };
            var rayPlacement = FindHitTarget(ownerAim, transfer?.Target);
            var hit = FindHitTarget(hands[hand], transfer?.Target);
            // A transfer candidate replaces the hit. The ray is kept only when the candidate came
            // from the ray.
            if (transfer != null && FindTransferCandidate(hands[hand], transfer) is { } transferPointer)
            {
                hit = transferPointer;
                rayPlacement = transfer.RayCandidate ? hit : null;
            }
            // During a button press, the pressing hand's dot stays on the pressed element.
            if (buttonPress != null && pointer.Hand == hand)
            {
                hit = buttonPress;
            }
            hit = ResolveMouseHit(hand, hit);
            if (hit == null || gesture.Phase == WorkspacePhase.Preview)
            {
                handDots[hand]?.SetVisible(false);
                handRays[hand]?.SetVisible(false);
                continue;
            }
            // The overlays are created on first use, with the dot ordered 101 and the ray 99. The
            // dot is a ring of radius 9 around a 3.5 disc in 32x32 pixels.
            if (handDots[hand] == null)
            {
                handDots[hand] = new OverlaySurface(OverlayKeys.DotPrefix + hand, 101)
                {
                    Interactive = false
                };
                handRays[hand] = new OverlaySurface(OverlayKeys.RayPrefix + hand, 99)
                {
                    Interactive = false
                };
                handDots[hand]!.UploadBitmap(RenderToBitmap(32, 32, context =>
                {
                    context.DrawEllipse(null, new Pen(Brushes.White, 1.5), new Point(16, 16), 9, 9);
                    context.DrawEllipse(Brushes.White, null, new Point(16, 16), 3.5, 3.5);
                }, 1));
            }
            // A ray landing on a toolbar uses the framed desktop texture and is cut to at most
            // 0.5.
            var hitRay = ToolbarArea(rayPlacement);

            solidRayTexture ??= RenderToBitmap(8, 8, context =>
            {
                // Center an opaque white core and soften the edges.
                var brush = new RadialGradientBrush { GradientOrigin = new Point(.5, .5), Center = new Point(.5, .5), RadiusX = .45, RadiusY = .45 };
                brush.GradientStops.Add(new GradientStop(Color.FromScRgb(1, 1, 1, 1), 0));
                brush.GradientStops.Add(new GradientStop(Color.FromScRgb(0, 1, 1, 1), 1));
                context.DrawRectangle(brush, null, new Rect(0, 0, 8, 8));
            }, 1);
            // Four rounded gradient bars surround a 48x48 hole at (40,40) in a 128x128 texture,
            // each fading toward the outside.
            desktopRayTexture ??= RenderToBitmap(128, 128, context =>
            {
                var hole = new Rect(40, 40, 48, 48);
                const double guard = 10;
                context.DrawRoundedRectangle(new LinearGradientBrush
                {
                    StartPoint = new Point(0, .5),
                    EndPoint = new Point(1, .5),
                    GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Colors.Black, .5), new GradientStop(Color.FromArgb(128, 0, 0, 0), 1) }
                }, null, new Rect(hole.Left, hole.Top, guard, hole.Height), 5, 5);
                context.DrawRoundedRectangle(new LinearGradientBrush
                {
                    StartPoint = new Point(1, .5),
                    EndPoint = new Point(0, .5),
                    GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Colors.Black, .5), new GradientStop(Color.FromArgb(128, 0, 0, 0), 1) }
                }, null, new Rect(hole.Right - guard, hole.Top, guard, hole.Height), 5, 5);
                context.DrawRoundedRectangle(new LinearGradientBrush
                {
                    StartPoint = new Point(.5, 0),
                    EndPoint = new Point(.5, 1),
                    GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Colors.Black, .5), new GradientStop(Color.FromArgb(128, 0, 0, 0), 1) }
                }, null, new Rect(0, 0, 128, hole.Top + guard + 5), 5, 5);
                context.DrawRoundedRectangle(new LinearGradientBrush
                {
                    StartPoint = new Point(.5, 1),
                    EndPoint = new Point(.5, 0),
                    GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Colors.Black, .5), new GradientStop(Color.FromArgb(128, 0, 0, 0), 1) }
                }, null, new Rect(0, hole.Bottom - guard + 5, 128, 128 - hole.Bottom + guard - 5), 5, 5);
            }, 1);
            handRays[hand]!.UploadBitmap(hitRay ? desktopRayTexture : solidRayTexture);
            // The dot is full strength when a transfer is running or this hand owns the busy
            // pointer; otherwise it is full only for the hover hand.
            var selected = transfer != null
                || (pointer.Busy ? pointer.Hand == hand : desktopHoverHand == hand);
            // Position the marker directly on the hit surface.
            var dot = MatrixMath.Translate(
                hit.Surface.Pose,
                (hit.Uv.X - 0.5f) * hit.Surface.Width,
                (0.5f - hit.Uv.Y) * hit.Surface.Height,
                0.003f);
            handDots[hand]!.SetPlacement(dot, .009f, selected ? 1 : .65f);
            handDots[hand]!.SetVisible(true);

            if (rayPlacement == null)
            {
                handRays[hand]!.SetVisible(false);
                continue;
            }
            // The ray points along -Z of the ray pose.
            var origin = hands[hand].RayPose.Translation;
            var direction = Vector3.Normalize(Vector3.TransformNormal(
                -Vector3.UnitZ,
                hands[hand].RayPose));
            var hitDistance = rayPlacement.Distance;
            var distance = hitRay ? MathF.Min(0.5f, hitDistance) : hitDistance;
            var from = origin;
            var to = origin + direction * distance;
            var line = to - from;
            // Rays shorter than 0.025 are hidden, which also keeps the division by distance below
            // away from tiny values.
            if (distance < 0.025f)
            {
                handRays[hand]!.SetVisible(false);
                continue;
            }
            // Builds a billboard frame: Y runs along the ray, and X is perpendicular to both the
            // ray and the direction to the head, so the flat quad faces the viewer. When the two
            // are nearly parallel, a world axis is used instead.
            var tangent = line / distance;
            var viewToOrigin = input.Head.Translation - (from + to) * 0.5f;
            var facing = Vector3.Cross(tangent, viewToOrigin);
            if (facing.LengthSquared() < 1e-6f)
            {
                facing = Vector3.Cross(tangent, MathF.Abs(tangent.Y) < .9f ? Vector3.UnitY : Vector3.UnitX);
            }
            facing = Vector3.Normalize(facing);
            var normal = Vector3.Normalize(Vector3.Cross(facing, tangent));
            var middle = (from + to) * 0.5f;
            const float rayDiameter = 0.0013f;
            // The rows are the X, Y, Z axes and the translation (System.Numerics row-vector
            // layout), so the quad is centred on the ray's midpoint.
            var pose = new Matrix4x4(
                facing.X, facing.Y, facing.Z, 0,
                tangent.X, tangent.Y, tangent.Z, 0,
                normal.X, normal.Y, normal.Z, 0,
                middle.X, middle.Y, middle.Z, 1);
            // The texel aspect is the diameter over the length: a 0.3 ray gives about 0.0043,
            // stretching the square texture along the ray while its width stays rayDiameter.
            OverlaySurface.CheckOverlayError(Valve.VR.OpenVR.Overlay.SetOverlayTexelAspect(
                handRays[hand]!.Handle,
                rayDiameter / distance));
            handRays[hand]!.SetPlacement(pose, rayDiameter, selected ? FloatingPanelDistance : .3f);
            handRays[hand]!.SetVisible(true);
        }
    }

    private void HideHandVisualization()
    {
        foreach (var dot in handDots)
        {
            dot?.SetVisible(false);
        }
        foreach (var ray in handRays)
        {
            ray?.SetVisible(false);
        }
    }

    private void DisposeHandVisualization()
    {
        foreach (var dot in handDots)
        {
            dot?.Dispose();
        }
        foreach (var ray in handRays)
        {
            ray?.Dispose();
        }
    }

    /// <summary>
    /// 0 when the workspace is not on a hand. Otherwise it is the live blend when the presentation
    /// belongs to the active workspace, or else 1 or 0 depending on compact mode. Moving means
    /// strictly between 0 and 1.
    /// </summary>
    private float HandWorkspaceBlend => FindHandPanel(WindowTarget.Workspace) == null
        ? 0
        : handPresentationWorkspace == Active.Id ? handPresentationBlend : (HandWorkspaceCompact ? 1 : 0);
    private bool HandWorkspaceMoving => HandWorkspaceBlend is > 0 and < 1;

}
