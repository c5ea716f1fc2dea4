/*
 * Runs the per-frame headset interaction for the hub. RunFrame wraps CheckWorkspaceIdle in trace
 * and diagnostic-stage bookkeeping. CheckWorkspaceIdle drains OpenVR events, polls both
 * controllers, handles the blocked-desktop state and refreshes capture sources in the background.
 * It then hands the frame to the keyboard reset, practice, custom placement or UpdateWorkspace,
 * which moves the gesture phase on, renders, hit-tests the hands and stores button states for edge
 * detection on the next frame. BeginDrag, EndDrag and FinishDrag share dragHand, dragKind,
 * dragWindow and dragOriginal: BeginDrag records a start, EndDrag commits it and FinishDrag
 * reverts it.
 */
namespace MitaFen.Shell;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using App;
using App.Controls;
using App.Host;
using Valve.VR;
using MitaFen.Core;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using UiStrings = Localization.UiStrings;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Creates every overlay surface and uploads the first cursor and keyboard bitmaps. The wrist
    /// clock, projection and hint surfaces are then prepared on top of those surfaces.
    /// </summary>
    private void InitializePanels()
    {
        // An existing keyboard surface is kept, while every other surface is created anew on each
        // call.
        if (keyboard == null)
            keyboard = new OverlaySurface(UiStrings.KeyboardWindow(), FloatingPanelOrder);
        wrist = new OverlaySurface(UiStrings.WristWindow(), FloatingPanelOrder);
        wristRing = new OverlaySurface(UiStrings.WristRingWindow(), FloatingPanelOrder);
        wristRingLower = new OverlaySurface(UiStrings.WristRingLowerWindow(), FloatingPanelOrder);
        wristTime = new OverlaySurface(UiStrings.WristTimeWindow(), FloatingPanelOrder);
        wristDate = new OverlaySurface(UiStrings.WristDateWindow(), FloatingPanelOrder);
        settings = new OverlaySurface(UiStrings.SettingsWindow(), FloatingPanelOrder);
        frame = new OverlaySurface(UiStrings.FrameWindow(), FloatingPanelOrder);
        // The cursor uses a fixed sort order of 100 rather than FloatingPanelOrder.
        cursor = new OverlaySurface(UiStrings.CursorWindow(), 100u);
        tools = new OverlaySurface(UiStrings.ToolsWindow(), FloatingPanelOrder);
        // The cursor image is painted once here: a 10 by 10 focus outline at offset 5,5 on a
        // HelpTitleSize square canvas.
        var cursorPainter = new HudPainter(HelpTitleSize, HelpTitleSize, false, (Point?)null, false, 1, null, null, UiStrings.Hidden(), 0, null);
        cursorPainter.DrawFocusOutline(new Rect(5, 5, 10, 10), false, 1f, 2);
        cursor.UploadBitmap(cursorPainter.RenderBitmap());
        keyboard.UploadBitmap(RenderKeyboard());
        RefreshWristClock();
        CaptureProjection();
        EnsureHintSurfaces();
    }
    /// <summary>
    /// Shows the workspace in front of the head. Without a valid head pose it only sets a status
    /// message and changes nothing.
    /// </summary>
    public void ActivateWorkspace()
    {
        if (input == null || !input.HeadValid) { SetStatus(UiStrings.HeadsetNotReady()); return; }
        // Any drag or held press from before activation is cancelled, so no stale input carries
        // into the new placement.
        FinishDrag();
        ReleasePress(true);
        idle.Reset();
        var framePanel = FindHandPanel(UiStrings.FrameWindow());
        if (framePanel != null) framePanel.Collapsed = false;
        gesture.Hide();
        // Resets the gesture to a double grab on the configured follow target and commits it at
        // once, skipping the preview phase.
        gesture.DoubleGrab(SharedOptions.Follow);
        gesture.CommitPreview();
        edit = false;
        _ = input.Head;
        worldLevelSnapped = false;
        // The group pose is rebuilt from the current placement matrix with adaptive placement, and
        // the world-level snap is cleared first so it can apply again.
        groupPose = ApplyAdaptivePlacement(GetPlacementMatrix(), true);
        if (!GetWindowsBounds().IsEmpty)
        {
            var center = GetStageCenter();
            // Centres the windows on the placement: X is negated and Y kept, because workspace Y
            // grows downward. Example: a stage centre of (200, 100) with NormalWorkspaceUnits of
            // 1000 translates by (-0.2, 0.1, 0).
            normalGroupPose = MatrixMath.Translate(normalGroupPose, (float)-center.Item1 / NormalWorkspaceUnits, (float)center.Item2 / NormalWorkspaceUnits, 0f);
        }
        // A zero nextCapture makes the next frame capture at once instead of waiting for its
        // timer.
        nextCapture = 0;
    }
    /// <summary>
    /// Hides the workspace. The source picker and keyboard are closed only when they are neither
    /// visible as targets nor docked to a parent.
    /// </summary>
    public void DeactivateWorkspace()
    {
        SetWristExpanded(false);
        if (ResolveVisibleTarget(UiStrings.SourceWindow()).Length == 0 && GetDockParent(UiStrings.SourceWindow()) == null)
            EndSourcePicker();
        ResetWorkspace();
        // Drops the active workspace id from keepVisible so it does not stay shown after
        // deactivation.
        keepVisible.Remove(Active.Id);
        gesture.Hide();
        edit = false;
        if (ResolveVisibleTarget(UiStrings.KeyboardWindow()).Length == 0 && GetDockParent(UiStrings.KeyboardWindow()) == null)
            HideKeyboard();
    }
    /// <summary>
    /// When settings are open this toggles the settings window; otherwise it resets the workspace,
    /// marks settings open and zeroes nextUi so the UI repaints on the next frame.
    /// </summary>
    public void HideAllPanels()
    {
        if (settingsOpen) ToggleWindow(UiStrings.SettingsWindow());
        else { ResetWorkspace(); settingsOpen = true; nextUi = 0; }
    }
    string IHeadsetSession.BackgroundStage => diagnosticStage;
    /// <summary>
    /// Set while the host has suspended the session: frames still run, and every surface stays
    /// hidden as while the dashboard is open.
    /// </summary>
    private bool suspended;
    void IHeadsetSession.Start() => Connect();
    void IHeadsetSession.Stop() => RunFrame();
    /// <summary>
    /// A frame the pacing skips only keeps capture moving, so the next frame finds fresh content.
    /// </summary>
    void IHeadsetSession.Pause() => CaptureFrame();
    void IHeadsetSession.Resume() => ActivateWorkspace();
    void IHeadsetSession.Flush() => DeactivateWorkspace();
    /// <summary>
    /// Marks the session suspended, so the dispatch at the end of CheckWorkspaceIdle only resets
    /// the keyboard until Update clears the flag.
    /// </summary>
    void IHeadsetSession.Reset()
    {
        suspended = true;
        ResetKeyboard();
    }
    void IHeadsetSession.Update()
    {
        // The next frame paints and captures at once instead of waiting for its timers.
        suspended = false;
        nextUi = nextCapture = 0;
    }
    /// <summary>
    /// One full frame. The finally block reports opening timing, ends the source frame and records
    /// the trace even when the tick returns early or throws.
    /// </summary>
    public void RunFrame()
    {
        using var trace = surfaceGroup.EnterScope();
        openingTickStart = Stopwatch.GetTimestamp();
        traceOpening = false;
        diagnosticStage = UiStrings.WorkspaceTickStarting();
        RefreshLanguageState();
        sourceFrame.BeginFrame();
        liveTrace?.BeginFrame();
        // FrameTime is read before the tick, so the trace records the value it had when the frame
        // started.
        var frameTime = FrameTime;
        try { CheckWorkspaceIdle(); }
        finally
        {
            ReportOpeningTiming();
            diagnosticStage = UiStrings.PostTick();
            sourceFrame.EndFrame();
            // The drag label is dragKind while a hand drags, Grabbing during a preview gesture,
            // and Hidden otherwise.
            liveTrace?.RecordFrame(frameTime, HeadsetHz, WorkspaceShown, settingsOpen, keyboardOpen, wrist?.Visible == true,
                dragHand >= 0 ? dragKind! : gesture.Phase == WorkspacePhase.Preview ? UiStrings.Grabbing() : UiStrings.Hidden(),
                Active.Windows.Count, wristSampler.LastDurationMs, wristSampleTask is { IsCompleted: false },
                wristSystem?.LastMediaMs ?? 0, wristSystem?.LastNotificationMs ?? 0);
            diagnosticStage = UiStrings.Idle();
        }
    }
    /// <summary>
    /// Does nothing until connected with an input source. The optional beforeInput callback runs
    /// after hand poses are stored and before the blocked state is read.
    /// </summary>
    private void CheckWorkspaceIdle(Action? beforeInput = null)
    {
        if (!connected || input == null) return;
        gpuCapture?.ApplyPublished();
        SyncExtensions();
        diagnosticStage = UiStrings.PollEvents();
        var vrEvent = default(VREvent_t);
        // System events are drained fully each frame. On a quit request the session acknowledges
        // it, disposes and returns, so no later step runs on disposed state.
        while (OpenVR.System.PollNextEvent(ref vrEvent, (uint)Marshal.SizeOf<VREvent_t>()))
        {
            if (vrEvent.eventType == (uint)EVREventType.VREvent_Quit)
            {
                ShutdownRequested = true;
                OpenVR.System.AcknowledgeQuit_Exiting();
                Dispose();
                return;
            }
            // Device index 0 is the OpenVR headset, so its deactivation tells the GPU capture that
            // VR has gone.
            if (vrEvent.eventType == (uint)EVREventType.VREvent_TrackedDeviceDeactivated && vrEvent.trackedDeviceIndex == 0u)
                gpuCapture?.SetVrConnected(false);
        }
        // Keyboard events arrive on the settings overlay. Finished text is applied only when no
        // preset name is being edited, and is read into a buffer of 1024 characters.
        while (settings != null && OpenVR.Overlay.PollNextOverlayEvent(settings.Handle, ref vrEvent, (uint)Marshal.SizeOf<VREvent_t>()))
        {
            if (vrEvent.eventType == (uint)EVREventType.VREvent_KeyboardDone && presetNameEdit == null)
            {
                var text = new StringBuilder(1024);
                OpenVR.Overlay.GetKeyboardText(text, 1024u);
                ApplyKeyboardText(text.ToString());
            }
            if (vrEvent.eventType == (uint)EVREventType.VREvent_KeyboardClosed)
            {
                // Closing the keyboard ends a workspace rename unless a preset name edit owns the
                // keyboard, and always clears the desktop-keyboard flag.
                if (presetNameEdit == null) renameWorkspace = null;
                keyboardForDesktop = false;
            }
        }
        diagnosticStage = UiStrings.HandPrepare();
        var poses = input.Poll();
        hands[0] = poses.Item1;
        hands[1] = poses.Item2;
        // The blocked-desktop handler is active only while the head is connected and tracked and
        // the dashboard is hidden.
        if (uacDesktop != null)
            uacDesktop.Active = input.HeadConnected && input.HeadValid && !OpenVR.Overlay.IsDashboardVisible();
        beforeInput?.Invoke();
        var blocked = uacDesktop?.Blocked ?? false;
        var epoch = uacDesktop?.Current?.Frame.Epoch ?? 0;
        // Leaving the blocked state releases every key and button still held on the desktop.
        if (uacWasBlocked && !blocked)
            desktopInput.ReleaseAll();
        // Any change in the blocked state or the desktop epoch clears presses, modifiers and
        // keyboard state and makes both hands wait for release. Storing the new values keeps this
        // to once per change.
        if (blocked != uacWasBlocked || epoch != uacEpoch)
        {
            ReleasePress(true);
            ResetModifierState();
            ResetKeyboardState();
            waitForRelease[0] = waitForRelease[1] = true;
            uacWasBlocked = blocked;
            uacEpoch = epoch;
        }
        // Controller input is enabled only with a tracked head, no blocking, no dashboard, no
        // practice and no custom placement.
        UpdateControllerHands(clock.Elapsed.TotalMilliseconds, input.HeadConnected && input.HeadValid && !blocked && !OpenVR.Overlay.IsDashboardVisible()
            && practiceRuntime == null && !isPractice && !customPlacement, true);
        // On disconnect SetHeadConnected has already reset the keyboard and disabled window
        // interaction, so the rest of the frame is skipped.
        if (!SetHeadConnected(input.HeadConnected)) return;
        var now = clock.Elapsed.TotalMilliseconds;
        StabilizeAim(now);
        TickPersistence(now);
        // A finished source refresh is consumed only outside practice and layout drags. Its result
        // is applied only if sourceVersion has not changed since the refresh started, so stale
        // lists are dropped. A failure is logged, and in both cases the task is cleared so a new
        // one can start.
        if (practiceRuntime == null && layoutDragged == null)
        {
            var refresh = sourceRefresh;
            if (refresh is { IsCompleted: true })
            {
                sourceRefresh = null;
                if (refresh.IsCompletedSuccessfully)
                {
                    if (sourceRefreshVersion == sourceVersion) ReconcileSources(refresh.Result);
                }
                else log(UiStrings.SourceRefreshFailed() + refresh.Exception?.GetBaseException().Message);
            }
        }
        // Starts at most one screen enumeration at a time, at least 2000 ms apart, and tags it
        // with the current source version.
        if (practiceRuntime == null && now >= nextSources && sourceRefresh == null)
        { sourceRefreshVersion = sourceVersion; sourceRefresh = Task.Run<List<CaptureSource>>(ScreenCapturer2.GetScreens); nextSources = now + 2000; }
        diagnosticStage = UiStrings.RuntimeFrame();
        dashboardVisible = OpenVR.Overlay.IsDashboardVisible();
        // While the dashboard is open or the session is suspended, that takes precedence over
        // practice, custom placement and the workspace.
        if (dashboardVisible || suspended) ResetKeyboard();
        else if (practiceRuntime != null) UpdatePracticeFrame(now);
        else if (customPlacement) RunCustomPlacement(now);
        else UpdateWorkspace(now);
    }

    /// <summary>
    /// The normal workspace frame: gesture, rendering, hit testing, cursor, notices and status,
    /// ending with the button snapshot.
    /// </summary>
    private void UpdateWorkspace(double now)
    {
        if (input == null) return;
        // Needs a valid head. In single-hand mode, outside preview or once one hand owns the
        // gesture, one valid hand is enough; otherwise both hands must be valid.
        var bothHandsVisible = input.HeadValid && (Project.SingleHandMode && (gesture.Phase != WorkspacePhase.Preview || gesture.SingleHandOwner >= 0)
            ? hands.Any(hand => hand.Valid) : hands.All(hand => hand.Valid));
        // The phase is captured before UpdateGesture, which may change it. Pending
        // controller actions run only on frames where the phase stayed the same and no grab is in
        // progress.
        var oldPhase = gesture.Phase;
        UpdateGesture(now, bothHandsVisible);
        ProcessPendingControllerActions(input.HeadValid && oldPhase == gesture.Phase && gesture.Phase != WorkspacePhase.Preview
            && practiceRuntime == null && !isPractice);
        // Without a head pose the keyboard is reset and nothing is rendered this frame.
        if (!input.HeadValid) { ResetKeyboard(); return; }
        // On any phase change the transition is logged, and drags and presses are dropped so
        // nothing started in the old phase continues.
        if (oldPhase != gesture.Phase)
        {
            log($"{UiStrings.PhaseChanged()}{oldPhase}{UiStrings.PhaseArrow()}{gesture.Phase}{UiStrings.ProgressLabel()}{projection.Progress.ToString(UiStrings.ProgressFormat())}{UiStrings.FrameVisibleLabel()}{frame?.Visible}{UiStrings.FrameCountLabel()}{frame?.Frames}");
            FinishDrag(); ReleasePress(true);
            // Entering Preview takes the current placement as the preview reference and resets
            // the distance offset and pose filter, so the preview starts where the workspace is.
            if (gesture.Phase == WorkspacePhase.Preview)
            {
                ResetPlacementState();
                previewDistanceOffset = 0; previewDistanceTime = now; previewReference = GetPlacementMatrix();
                placementPoseFilter.Seed(previewReference, now);
                previewBasis = ApplyAdaptivePlacement(previewReference, true);
                previewDepthAxis = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, input.Head));
            }
            if (gesture.Phase == WorkspacePhase.Hidden) edit = false;
            // Leaving Preview for Visible keeps the placement offset and makes both hands wait for
            // release before acting again.
            if (oldPhase == WorkspacePhase.Preview && gesture.Phase == WorkspacePhase.Visible) { RecordPlacementOffset(false); waitForRelease[0] = waitForRelease[1] = true; }
            nextCapture = 0;
        }
        // During preview the distance and group placement follow the hands every frame.
        if (gesture.Phase == WorkspacePhase.Preview)
        {
            UpdatePreviewDistance(now); UpdateGroupPlacement(GetPlacementMatrix());
        }
        if (!isPractice && input.OverrideAvailable) UpdateGrabDistance(now);
        PromptFirstRunHelp(now);
        // Practice can start during this frame, so the method stops here, and again after
        // TickScene.
        if (practiceRuntime != null) return;
        UpdatePanelGrabs(false);
        ApplyPracticeState();
        UpdatePositionPreview();
        UpdateHover();
        liveTrace?.EndStage(0);
        RenderFrame(now);
        diagnosticStage = UiStrings.DockTracking();
        liveTrace?.EndStage(5);
        ProcessInputCapture();
        diagnosticStage = UiStrings.UiHover();
        TickScene(now, null);
        if (practiceRuntime != null) return;
        if (!isPractice) UpdateAutoKeyboard(now);
        // While the pointer is idle the right hand (index 1) is tried before the left, unless
        // desktopHoverHand picks one. While the pointer is busy only its own hand is tested.
        PointerHit? hit = null;
        if (!pointer.Busy)
            hit = desktopHoverHand < 0 ? FindHitTarget(hands[1]) ?? FindHitTarget(hands[0]) : FindHitTarget(hands[desktopHoverHand]);
        else
            hit = FindHitTarget(hands[pointer.Hand]);
        // A hand acting as the mouse may replace the hit found by the ray.
        if (mouseHand >= 0)
            hit = ResolveMouseHit(mouseHand, hit);
        // With no hit the cursor is hidden.
        if (hit != null) UpdateCursor(hit); else cursor.SetVisible(false);
        UpdateHandVisualization();
        diagnosticStage = UiStrings.PointerActions();
        if (isPractice) { UpdatePracticeActions(); TickPractice(); } else RefreshHints();
        UpdateTooltip(now); if (!isPractice) { UpdateStartupSplash(now, false); UpdateInputAvailabilityNotice(); UpdateNotices(now); }
        // The status line is rebuilt at most once every 1000 ms.
        if (now >= nextStatus)
        {
            Status = $"{gesture.Phase}{UiStrings.StatusHead()}{input.HeadValid}{UiStrings.StatusLeftHand()}{hands[0].Valid}{UiStrings.StatusSeparator()}{hands[0].Bound}{UiStrings.StatusRight()}{hands[1].Valid}{UiStrings.StatusSeparator()}{hands[1].Bound}" +
                $"{UiStrings.StatusCapture()}{CapturedFrames}{UiStrings.StatusSubmit()}{SubmittedFrames}{UiStrings.StatusDesktopInput()}{desktopInput.Events}{UiStrings.StatusOverride()}{input.OverrideAvailable}{UiStrings.StatusLeft()}{input.IsCaptured(0)}{UiStrings.StatusRight()}{input.IsCaptured(1)}";
            nextStatus = now + 1000;
        }
        // This must come last, so the next frame compares its buttons against this frame's values.
        SaveHandStates();
    }
    /// <summary>
    /// Records the head connection and returns it. A change is logged only when the GPU capture's
    /// own VR state differs. On disconnect the keyboard is reset and every window is made
    /// non-interactive.
    /// </summary>
    private bool SetHeadConnected(bool connected)
    {
        headConnected = connected;
        var sourceVrChanged = gpuCapture != null && gpuCapture.VrConnected != connected;
        gpuCapture?.SetVrConnected(connected);
        if (sourceVrChanged) log(connected ? UiStrings.VrHeadsetConnected() : UiStrings.NoVrHeadset());
        if (connected) return true;
        ResetKeyboard();
        foreach (var window in windows.Values) window.Interactive = false;
        return false;
    }
    /// <summary>
    /// The follow point is the chosen hand's position, or else a point 0.2 m below and 0.85 m ahead
    /// of the head, since -Z is forward in OpenVR head space.
    /// </summary>
    private Vector3 GetFollowPosition() => SharedOptions.Follow switch
    {
        FollowTarget.LeftHand => hands[0].Pose.Translation,
        FollowTarget.RightHand => hands[1].Pose.Translation,
        _ => Vector3.Transform(new Vector3(0f, -0.2f, -0.85f), input!.Head),
    };
    /// <summary>
    /// Copies the five button states of both hands, for press and release edges on the next frame.
    /// </summary>
    private void SaveHandStates()
    {
        for (var index = 0; index < 2; index++)
        {
            previousGrip[index] = hands[index].Grip;
            previousTrigger[index] = hands[index].Trigger;
            previousSecondary[index] = hands[index].Secondary;
            previousRightClick[index] = hands[index].RightClick;
            previousMiddle[index] = hands[index].Middle;
        }
    }
    /// <summary>
    /// True only when the workspace is visible and ready, the aim ray hits the group plane, and the
    /// hit falls inside the window union. Example: uv (0.3, -0.2) with WorkspaceUnits 1000 tests
    /// the point (300, 200).
    /// </summary>
    private bool IsHandOverGroup(ControllerState hand)
    {
        if (!hand.Valid || !hand.AimAvailable || gesture.Phase != WorkspacePhase.Visible || !projection.Ready
            || !MatrixMath.TryHitTest(hand.PointerPose, groupPose, out var uv, out _))
            return false;
        return GetWindowsBounds().Contains(new Point(uv.X * WorkspaceUnits, -uv.Y * WorkspaceUnits));
    }
    /// <summary>
    /// This reads as (visible and not idle-hidden) or the hand workspace is visible.
    /// </summary>
    private bool CanGrabWrist => gesture.Phase == WorkspacePhase.Visible && !idle.Hidden || HandWorkspaceVisible;
    /// <summary>
    /// Starts a drag of kind with the given hand. A wrist grab is redirected to HandWristTarget
    /// when one is set, with the frame mapped to the hand frame. It returns early for an invisible
    /// panel, a panel this hand already follows, or a hand move.
    /// </summary>
    private void BeginDrag(int hand, string kind, HubWindow? window)
    {
        if (kind == UiStrings.WristWindow() && !CanGrabWrist) return;
        if (kind == UiStrings.WristWindow())
        {
            var target = HandWristTarget;
            if (!string.IsNullOrEmpty(target))
                kind = target == UiStrings.FrameWindow() ? UiStrings.HandFrameWindow() : target;
        }
        if (kind == UiStrings.WristWindow())
        {
            wrist?.CancelPlacement();
            wristDragHandLayout = CurrentHandWristLayout;
        }
        var wristPose = kind == UiStrings.WristWindow() ? GetCurrentWristPose() : Matrix4x4.Identity;
        if (!IsPanelVisible(kind)) return;
        // A panel that already follows this hand is not dragged again.
        if (GetFollowTargetIndex(kind == UiStrings.HandFrameWindow() ? UiStrings.FrameWindow() : kind) == hand) return;
        ResolvePanel(kind)?.Surface?.CancelPlacement();
        worldLevelSnapped = false;
        keyboardReturnHintUntil = 0;
        // When BeginHandMove takes over, none of the drag fields are set.
        if (BeginHandMove(hand, kind)) return;
        ClearOpacityTarget(null);
        ReleasePress(true);
        BeginPanelDrag(kind);
        stageMotionFrom.Clear();
        dragStartedAt = clock.Elapsed.TotalMilliseconds;
        dragHand = hand;
        dragKind = kind;
        dragWindow = window;
        if (window != null) selected = window;
        if (ScaleGrabbed)
        {
            panelScaleTime = clock.Elapsed.TotalMilliseconds;
            ResetStickGrab();
        }
        // Start scales are kept so EndDrag can tell whether the scale changed and FinishDrag can
        // restore it.
        workspaceDragScale = Active.Scale;
        wristDragScale = WristSizeValue;
        if (kind == UiStrings.WorkspaceDrag())
        {
            worldLevelSnapped = false;
            bottomBar.Expand(FrameTime);
            nextAccessories = 0;
            workspaceScalePivot = GetStageCenter();
            groupDragStartPose = groupPose;
        }
        if (kind == UiStrings.LayoutDrag() && window != null)
        {
            windowDragWidth = window.Width;
            windowDragHeight = window.Height;
            BeginLayoutDrag(window);
            // The grab offset is the hit point in workspace units minus the window origin, or the
            // window centre without a hit. Example: uv (0.5, -0.3), WorkspaceUnits 1000 and a
            // window at (400, 200) give (100, 100).
            layoutGrabOffset = MatrixMath.TryHitTest(hands[hand].RayPose, groupPose, out var uv, out _)
                ? new Point(uv.X * WorkspaceUnits - window.X, -uv.Y * WorkspaceUnits - window.Y)
                : new Point(window.Width / 2, window.Height / 2);
        }
        if (kind == UiStrings.StageScaleDragKind()) BeginStageGrab();
        if (kind == UiStrings.WorkspaceActions()) BeginToolbarDrag(hands[hand]);
        if (kind == UiStrings.SourceWindow()) sourceFromSettings = false;
        if (kind == UiStrings.SettingsWindow()) UpdateSourceDragOffset();
        if (kind == UiStrings.KeyboardWindow())
        {
            keyboardMagnet = null;
            // The docked state is saved so FinishDrag can restore it when the drag is cancelled.
            keyboardWasDocked = keyboardDocked;
            keyboardDocked = false;
        }
        // The hand poses are filtered before dragStart is read, so the drag starts from the
        // filtered pose.
        FilterHandPoses(hand);
        dragStart = hands[hand].Pose;
        var panel = ResolvePanel(kind);
        // The start pose is the panel's pose, or the wrist pose for the wrist, or else the group
        // pose, then adjusted by GetPanelPose2.
        dragOriginal = panel != null ? panel.Pose : kind == UiStrings.WristWindow() ? wristPose : groupPose;
        dragOriginal = GetPanelPose2(kind, dragOriginal);
        if (kind == UiStrings.WristWindow()) wristDragPose = dragOriginal;
        dock = null;
        AttachDragTarget(kind, window);
        ShowWindowToolbar(kind == UiStrings.WorkspaceDrag() ? UiStrings.FrameWindow() : kind, (double?)null);
    }
    /// <summary>
    /// Commits the current drag. A workspace drag that changed scale clears the placement offsets
    /// instead of recording one. With an anchor hand the anchor is released and the drag fields are
    /// kept.
    /// </summary>
    private void EndDrag()
    {
        ResetSpatialTransfer();
        if (ScaleGrabbed) waitForRelease[0] = waitForRelease[1] = true;
        if (dragHand >= 0) waitForRelease[dragHand] = true;
        if (dragKind == UiStrings.WorkspaceDrag())
        {
            if (Active.Scale != workspaceDragScale) ClearPlacementOffsets();
            else RecordPlacementOffset(false);
        }
        if (dragKind == UiStrings.WorkspaceActions()) CommitToolbarPreview();
        EndPanelDrag();
        if (dragKind == UiStrings.WristWindow()) CommitWristDrag();
        if (dragKind == UiStrings.LayoutDrag())
        {
            TryCommitLayoutDrag();
            ResetLayoutDrag();
        }
        IncrementLayoutRevision();
        if (anchorHand >= 0)
        {
            ReleaseDragAnchor();
            return;
        }
        dragHand = -1;
        dragWindow = null;
        dock = null;
        ApplyAllPlacements();
        // Zero timers force a repaint and capture on the next frame.
        nextUi = nextCapture = 0;
    }
    /// <summary>
    /// Cancels the current drag and restores the start state. A hand move that was cancelled ends
    /// it here.
    /// </summary>
    private void FinishDrag()
    {
        ResetSpatialTransfer();
        if (CancelHandMove()) return;
        ClearOpacityTarget(null);
        CancelPanelDrag();
        if (dragKind == UiStrings.StageScaleDragKind() && dragHand >= 0) EndStageGrab();
        ClearToolbarPreview();
        if (ScaleGrabbed || anchorHand >= 0) waitForRelease[0] = waitForRelease[1] = true;
        anchorHand = -1;
        if (dragHand >= 0)
        {
            // A cancelled workspace drag restores both its scale and its start pose.
            if (dragKind == UiStrings.WorkspaceDrag())
            {
                RevertDragScale();
                groupPose = dragOriginal;
            }
            if (dragKind == UiStrings.LayoutDrag()) ResetLayoutDrag();
            if (dragKind == UiStrings.WristWindow())
            {
                var layout = wristDragHandLayout;
                if (layout != null) layout.Size = wristDragScale;
                else Project.Wrist.Size = wristDragScale;
            }
            // When the source picker was opened from settings, its pose is rebuilt from the
            // settings pose and the stored offset.
            if (dragKind == UiStrings.SettingsWindow() && sourcePicker != UiStrings.Hidden() && sourceFromSettings)
                sourcePose = settingsPose * sourceDragOffset;
            if (dragKind == UiStrings.KeyboardWindow()) keyboardDocked = keyboardWasDocked;
        }
        // The kind is kept before the fields are cleared so docked panels can be synced for it;
        // dragKind itself is not cleared.
        var kind = dragKind;
        dragHand = -1;
        dragWindow = null;
        dock = null;
        SyncDockedPanels(kind);
    }
    /// <summary>
    /// Bounding box of the presented windows, empty when there are none. Example: (0,0,800,600) and
    /// (900,100,400,300) give (0, 0, 1300, 600).
    /// </summary>
    private Rect GetWindowsBounds()
    {
        var presented = Active.Windows.Where(Active.Presents).ToArray();
        if (presented.Length == 0) return Rect.Empty;
        if (Active.StageMode) return GetStageUnionRect();
        var left = presented.Min(window => window.X);
        var top = presented.Min(window => window.Y);
        return new Rect(left, top, presented.Max(window => window.X + window.Width) - left, presented.Max(window => window.Y + window.Height) - top);
    }
    /// <summary>
    /// Returns the top hit for a hand, or null for an invalid hand, no aim or no hit. Hits are
    /// sorted by layer A, gesture rank, layer B, then distance, and since the sort is stable,
    /// collection order only breaks exact ties.
    /// </summary>
    private PointerHit? FindHitTarget(ControllerState hand, string? excludedTransfer = null)
    {
        var collector = new HitCollector { excludedTransfer = excludedTransfer, owner = this, pointerSource = hand };
        if (!hand.Valid || !hand.AimAvailable) return null;
        collector.hits = new List<PointerHit>();
        if (sourcePicker != UiStrings.Hidden()) collector.CollectHit(UiStrings.SourceWindow(), sourceWindow, null);
        collector.CollectHit(UiStrings.PresetChooser(), presetChooser.Surface, null);
        collector.CollectHit(UiStrings.AddChooser(), addChooser.Surface, null);
        collector.CollectHit(UiStrings.EmptyWorkspace(), emptyWorkspace, null);
        foreach (var window in Active.Windows.Where(IsStageCandidate))
        {
            if (stageTitles.TryGetValue(window.Id, out var title))
                collector.CollectHit(UiStrings.WindowHit(), title, window);
        }
        collector.CollectHit(UiStrings.PracticeActions(), practiceActions, null);
        collector.CollectHit(UiStrings.Help(), helpView.Surface, null);
        collector.CollectHit(UiStrings.Dialog(), dialogView.Surface, null);
        collector.CollectHit(UiStrings.StageList(), stageListSurface, null);
        collector.CollectHit(UiStrings.CustomPlacement(), customPlacementSurface, null);
        collector.CollectHit(UiStrings.KeyboardLauncher(), keyboardLauncher, null);
        collector.CollectHit(UiStrings.WorkspaceActions(), workspaceActions, null);
        collector.CollectHit(UiStrings.KeyboardWindow(), keyboard, null);
        collector.CollectHit(UiStrings.SettingsWindow(), settings, null);
        collector.CollectHit(UiStrings.WristWindow(), wrist, null);
        collector.CollectHit(UiStrings.WristDateWindow(), wristDate, null);
        collector.CollectHit(UiStrings.HandWristToolbar(), handWristToolbar, null);
        collector.CollectHit(UiStrings.WristRingHit(), wristRing, null);
        collector.CollectHit(UiStrings.ToolsHit(), tools, null);
        collector.CollectHit(UiStrings.OpacityBubble(), opacityBubble, null);
        foreach (var entry in contentWindows)
            collector.CollectHit(MapToLinkedKey(entry.Key), entry.Value.Toolbar.Surface, null);
        foreach (var key in BuiltinWindowKeys)
            collector.CollectHit(MapToLinkedKey(key), GetViewForKey(key).Toolbar.Surface, null);
        collector.CollectHit(MapToLinkedKey(UiStrings.FrameWindow()), handWorkspaceView.Toolbar.Surface, null);
        collector.CollectHit(UiStrings.WidgetMenu(), widgetMenu, null);
        foreach (var entry in widgetViews)
        {
            collector.CollectHit(entry.Key, entry.Value.Surface, null);
            collector.CollectHit(MapToLinkedKey(entry.Key), entry.Value.Toolbar.Surface, null);
        }
        foreach (var window in Active.Windows.Where(window => window.Visible))
        {
            if (windows.TryGetValue(window.Id, out var surface))
                collector.CollectHit(missingSourceHits.ContainsKey(window.Id) && !IsStageCandidate(window) ? UiStrings.MissingSourceHit() : UiStrings.WindowHit(), surface, window);
        }
        return collector.hits
            .OrderBy(collector.GetHitLayerA)
            .ThenBy(DelegateCache.Instance.GetGestureRank)
            .ThenBy(collector.GetHitLayerB)
            .ThenBy(hit => hit.Distance)
            .FirstOrDefault();
    }
    /// <summary>
    /// Grabbed content uses the frame window's drag dim factor.
    /// </summary>
    private float GrabContentOpacity => GetDragDimFactor(UiStrings.FrameWindow());
}
