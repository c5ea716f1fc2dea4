/*
 * Runs a guided practice session as a second HubController that the main controller owns and
 * drives every frame, and holds the grab-stick, hand-panel and follow-target helpers both
 * instances use. StartPractice builds a sandbox controller with a copied subset of the project's
 * hand and display preferences, two sample windows and a note widget, then pauses the owner's
 * capture and hides its surfaces. Each frame UpdatePracticeFrame copies hand state into the
 * sandbox and runs its workspace update inside the sandbox's surface scope, ending or restarting
 * the session when the sandbox raises its exit or restart flags. ApplyPracticeState turns observed
 * gestures, drags and spawned windows into numbered tutorial steps, which the actions panel counts
 * beside restart and exit buttons. The grab-stick code decides which hand's thumbstick owns scroll
 * input and uses it to push or pull the dragged target along the aim ray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using Widgets;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell
{
    internal sealed partial class HubController
    {
        /// <summary>
        /// Marks tutorial steps from live state: step 0 on any change into or out of the hidden
        /// phase, step 1 when a drag moves or rescales the workspace or when any drag ends, step 3
        /// for certain drag kinds or a two-handed anchor, and step 4 once a content window or hand
        /// panel exists or a transfer is detached.
        /// </summary>
        private void ApplyPracticeState()
        {
            // Returns at once outside practice mode, so the owning controller never records steps.
            if (!isPractice)
                return;
            if (gesture.Phase != practiceLastPhase)
            {
                if (gesture.Phase == WorkspacePhase.Hidden || practiceLastPhase == WorkspacePhase.Hidden ||
                    gesture.Phase == WorkspacePhase.Hidden)
                    CompletePracticeStep(0);
                practiceLastPhase = gesture.Phase;
                // Resetting the cached paint keys makes the next paint-key comparison fail, so the
                // actions panel is redrawn for the new phase.
                practiceSecondaryHintPaint = practiceHintPaint = practiceActionsPaint = UiStrings.Bx();
                if (helpView.Open)
                {
                    // Bumping the generation and setting the dirty flag makes an open help view
                    // redraw for the new phase.
                    helpView.Generation++;
                    helpView.Dirty = true;
                }
                nextUi = 0;
            }
            if (dragHand >= 0)
            {
                practiceWasDragging = true;
                // 0.0004 is the squared distance, so the hand has to move more than 0.02 from
                // where the drag started, or the workspace scale has to move more than 0.001 from
                // its value at drag start.
                if (hands[dragHand].Valid && Vector3.DistanceSquared(dragStart.Translation,
                        hands[dragHand].Pose.Translation) > 0.0004f ||
                    Math.Abs(Active.Scale - workspaceDragScale) > 0.001)
                    CompletePracticeStep(1);
                string dragKind = this.dragKind;
                if (dragKind == UiStrings.LayoutDrag() || dragKind == UiStrings.StageScaleDragKind() || dragKind == UiStrings.aKO() ||
                    anchorHand >= 0 || dragKind.StartsWith(UiStrings.aKo(), StringComparison.Ordinal) ||
                    dragKind.StartsWith(UiStrings.wD(), StringComparison.Ordinal))
                    CompletePracticeStep(3);
            }
            else if (practiceWasDragging)
            {
                // A drag that ends also counts as step 1, even if it never crossed the movement
                // threshold.
                practiceWasDragging = false;
                CompletePracticeStep(1);
            }
            if (Active.ContentWindows.Count > 0 || Active.HandPanels.Count > 0 ||
                spatialTransfer?.Detached == true)
                CompletePracticeStep(4);
        }

        private HubController CreatePracticeRuntime(string topic, bool overview = false)
        {
            // Everything after construction is inside the try, so a failure part-way disposes the
            // half-built sandbox rather than leaking its surfaces.
            var practice = new HubController(log, false, null, _ => { }, baseTheme, null, null, true);
            try
            {
                practice.practiceOwner = this;
                // A fresh project copies only grab, hand, wrist and display preferences from the
                // owner, so nothing done during practice changes the user's real project; keyboard
                // auto popup and the voice button are off and desktop input is on.
                practice.Project = new MitaFen.Core.HubProject
                {
                    KeyboardAutoPopup = false,
                    ShowVoiceInputButton = false,
                    DesktopInputEnabled = true,
                    PrimaryGrabStick = Project.PrimaryGrabStick,
                    SecondaryGrabStick = Project.SecondaryGrabStick,
                    SingleHandMode = Project.SingleHandMode,
                    SingleHandGripOnly = Project.SingleHandGripOnly,
                    SingleHandModeConfirmed = Project.SingleHandModeConfirmed,
                    InterfaceFontScale = Project.InterfaceFontScale,
                    FlatWrist = Project.FlatWrist,
                    ReduceMotion = Project.ReduceMotion,
                    DesktopTouchMode = Project.DesktopTouchMode,
                    Wrist = new MitaFen.Core.WristPreferences
                    {
                        RightHand = Project.Wrist.RightHand,
                        Size = Project.Wrist.Size
                    }
                };
                // A single workspace with no gap and auto-hide off, sharing the owner's follow
                // setting.
                var workspace = new MitaFen.Core.Workspace
                {
                    Name = PracticeKey(UiStrings.aKP()),
                    Gap = 0,
                    Follow = SharedOptions.Follow,
                    AutoHide = false
                };
                // Both sample windows use SettingsSwitchDuration as their width and a fixed height
                // of 200.
                workspace.Add(new MitaFen.Core.HubWindow
                {
                    Name = PracticeKey(UiStrings.aKp()),
                    SourceId = UiStrings.aKQ(),
                    Width = SettingsSwitchDuration,
                    Height = 200
                });
                workspace.Add(new MitaFen.Core.HubWindow
                {
                    Name = PracticeKey(UiStrings.aKq()),
                    SourceId = UiStrings.aKR(),
                    Width = SettingsSwitchDuration,
                    Height = 200
                });
                // The workspace index, active id and binding id must all point at this one
                // workspace before SyncSummonProjectState reads them.
                practice.Project.Workspaces = [workspace];
                practice.spaceIndex = 0;
                practice.Project.ActiveWorkspaceId = workspace.Id;
                practice.bindingWorkspace = workspace.Id;
                practice.SyncSummonProjectState();
                // The sandbox shares the owner's input provider and connection flags instead of
                // opening its own.
                practice.input = input;
                practice.connected = connected;
                practice.headConnected = headConnected;
                // An unknown topic falls back to the first help topic.
                practice.helpTopic = HelpTopics.Any(c => c.Id == topic)
                    ? topic
                    : HelpTopics[0].Id;
                var widget = new MitaFen.Core.WidgetDefinition
                {
                    Id = Guid.NewGuid(),
                    Kind = UiStrings.eq(),
                    Name = PracticeKey(UiStrings.eq())
                };
                // The page text is UiStrings.aKS() when the current language code equals
                // UiStrings.fR(), otherwise a practice key lookup.
                widget.GetNotePages().Add(new MitaFen.Core.WidgetNotePage
                {
                    Title = PracticeKey(UiStrings.eq()),
                    Text = LocalizationManager.Current.Code == UiStrings.fR() ? UiStrings.aKS() : PracticeKey(UiStrings.aKr())
                });
                practice.SyncWidgetViews([widget]);
                practice.hands[0] = hands[0];
                practice.hands[1] = hands[1];
                practice.SaveHandStates();
                // Copying the hands and setting both waitForRelease flags makes the sandbox wait
                // for buttons already held when practice starts to be released before acting on
                // them.
                practice.waitForRelease[0] = practice.waitForRelease[1] = true;
                if (connected)
                    using (practice.surfaceGroup.EnterScope()) practice.InitializePanels();
                practice.ActivateWorkspace();
                practice.bottomBar.Expand(practice.FrameTime);
                practice.practiceLastPhase = practice.gesture.Phase;
                if (input?.HeadValid == true)
                    practice.SetNormalGroupPose(MatrixMath.Translate(input.Head, 0.4f, -0.08f, -1.5f));
                practice.ShowHelp(practice.helpTopic, overview);
                if (input?.HeadValid == true)
                {
                    // The actions panel sits 0.65 below and 0.85 in front of the head and is
                    // turned to face it.
                    var helpAnchor = MatrixMath.Translate(input.Head, 0.0f, -0.65f, -0.85f).Translation;
                    practice.practiceActionsPose = MatrixMath.LookAt(helpAnchor, input.Head.Translation);
                    // The help panel starts left of view at (-0.72, -0.08, -1.15) in head space
                    // and is then pulled into view out to FloatingPanelFar.
                    var helpAt = MatrixMath.LookAt(new Vector3(-0.72f, -0.08f, -1.15f), Vector3.Zero) * input.Head;
                    var (_, helpWidth, helpHeight) = practice.GetPanelMetrics(UiStrings.Help(), practice.helpView);
                    practice.helpView.Pose = PullPanelIntoView(new MitaFen.Core.DockPanelState(helpAt, helpWidth, helpHeight,
                        true, 1, true), input.Head, FloatingPanelFar);
                }
                return practice;
            }
            catch
            {
                practice.Dispose();
                // The sandbox is disposed and the original exception rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// With a connection the action sets are refreshed; without one capture is cleared for both
        /// hands directly.
        /// </summary>
        private void ReleaseInputCapture()
        {
            if (input == null)
                return;
            if (connected)
                input.UpdateActionSets();
            else
                for (var i = 0; i < 2; i++) input.SetCaptured(i, false);
        }

        /// <summary>
        /// When called from inside the sandbox, or while a sandbox already runs, the request only
        /// switches the shown topic or welcome page; a new sandbox is built only when none exists.
        /// </summary>
        private void StartPractice(string topic, bool overview = false)
        {
            if (isPractice)
            {
                if (overview)
                    ShowWelcome();
                else
                    OpenHelpTopic(topic);
                return;
            }

            if (practiceRuntime != null)
            {
                if (overview)
                    practiceRuntime.ShowWelcome();
                else
                    practiceRuntime.OpenHelpTopic(topic);
                return;
            }

            // The sandbox is built before any owner state is touched, so if construction throws
            // the owner is left as it was.
            var practice = CreatePracticeRuntime(topic, overview);
            ResetWorkspace();
            ResetModifierState();
            captureLatch.ClearHeld();
            ReleaseInputCapture();
            gpuCapture?.Pause();
            if (focusMonitor != null)
                focusMonitor.Enabled = false;
            // The owner's surfaces stay hidden for the session, and UpdatePracticeFrame hides them
            // again every frame.
            surfaceGroup.HideAllSurfaces();
            practiceRuntime = practice;
            helpShownThisSession = true;
        }

        /// <summary>
        /// Gives the sandbox this frame's hand states; an existing raw-binding array on the sandbox
        /// is overwritten in place, one with two entries is allocated if missing, and a null source
        /// clears it.
        /// </summary>
        internal void CopyStateTo(HubController practice)
        {
            practice.hands[0] = hands[0];
            practice.hands[1] = hands[1];
            if (controllerBindingRawHands != null)
            {
                practice.controllerBindingRawHands ??= new ControllerState[2];
                controllerBindingRawHands.CopyTo(practice.controllerBindingRawHands, 0);
            }
            else
                practice.controllerBindingRawHands = null;
        }

        /// <summary>
        /// Expects practiceRuntime to be set; it runs one sandbox frame, then handles any exit or
        /// restart the sandbox requested during it.
        /// </summary>
        private void UpdatePracticeFrame(double now)
        {
            var practice = practiceRuntime;
            surfaceGroup.HideAllSurfaces();
            using (practice.surfaceGroup.EnterScope())
            {
                CopyStateTo(practice);
                var renderTime = practice.FrameTime;
                // Aim stabilization and the frame both use the sandbox's own frame time, not the
                // owner's now.
                practice.StabilizeAim(renderTime);
                practice.sourceFrame.BeginFrame();
                try
                {
                    // An exception in the sandbox frame is logged and turned into an unconfirmed
                    // exit, and EndFrame runs in every case.
                    practice.UpdateWorkspace(renderTime);
                }
                catch (Exception exception)
                {
                    log(exception.ToString());
                    practice.practiceExit = true;
                    practice.practiceExitConfirmed = false;
                }
                finally
                {
                    practice.sourceFrame.EndFrame();
                }
            }

            if (practice.practiceExit)
            {
                // Exit is checked after leaving the sandbox scope, so disposal does not happen
                // inside that scope.
                EndPractice(practice.practiceExitConfirmed);
                return;
            }

            if (practice.practiceRestart)
            {
                // The topic is read before EndPractice disposes the sandbox, and with
                // practiceRuntime cleared StartPractice builds a fresh one on that topic.
                var topic = practice.helpTopic;
                EndPractice();
                StartPractice(topic);
            }
        }

        /// <summary>
        /// Returns quietly with no session; only a confirmed exit marks the tutorial as done.
        /// </summary>
        private void EndPractice(bool confirmed = false)
        {
            var practice = practiceRuntime;
            if (practice == null)
                return;
            // The field is cleared before disposal, so later calls during teardown see no session.
            practiceRuntime = null;
            practice.surfaceGroup.HideAllSurfaces();
            practice.Dispose();
            captureLatch.ClearHeld();
            ReleaseInputCapture();
            // As at start, both hands must release held buttons, and the UI, capture and accessory
            // schedules are zeroed so they run on the next frame.
            waitForRelease[0] = waitForRelease[1] = true;
            SaveHandStates();
            nextUi = nextCapture = nextAccessories = 0;
            if (confirmed)
                MarkTutorialCompleted();
        }

        /// <summary>
        /// Re-renders the thumbnail only when the surface has no frames yet, the window is dirty,
        /// or the localization revision changed since the last upload.
        /// </summary>
        private void RefreshWindowView(MitaFen.Core.HubWindow hubWindow, OverlaySurface surface)
        {
            var window = PracticeDesktopFor(hubWindow.Id);
            if (surface.Frames > 0 && !window.Dirty && window.Language == LocalizationManager.Current.Revision)
                return;
            surface.UploadBitmap(RenderWindowThumbnail(hubWindow));
            window.Language = LocalizationManager.Current.Revision;
            window.Dirty = false;
        }

        /// <summary>
        /// Returns true for every window hit that is not a stage candidate, consuming it even with
        /// no new press; a click is counted only on the frame the trigger goes down.
        /// </summary>
        private bool HandleWindowClick(int hand, ControllerState state, PointerHit hit, double now)
        {
            if (hit?.Kind != UiStrings.WindowHit() || hit.Window == null || IsStageCandidate(hit.Window))
                return false;
            // For a hand index outside 0 and 1 there is no previous-trigger entry, so any frame
            // with the trigger set counts.
            if (state.Trigger && (hand < 0 || hand >= 2 || !previousTrigger[hand]))
            {
                var clickedWindow = PracticeDesktopFor(hit.Window.Id);
                clickedWindow.Clicks++;
                clickedWindow.LastClickUv = hit.Uv;
                clickedWindow.Dirty = true;
                CompletePracticeStep(2);
                // The unsigned cast makes negative hands wrap to large values, so only hands 0 and
                // 1 get a haptic pulse.
                if ((uint)hand <= 1)
                    PulseHaptic(hand);
            }

            return true;
        }

        /// <summary>
        /// Returns the first matching hint in priority order, with UiStrings.Bx() as the fallback:
        /// an active resize, the hidden phase, the jp topic, spatial transfer states, drag states,
        /// then a one-shot modifier latch.
        /// </summary>
        private string ResolveHintText()
        {
            if (windowResize != null)
                return UiStrings.Bx();
            if (gesture.Phase == WorkspacePhase.Hidden)
            {
                string C = helpTopic;
                return (C == UiStrings.ku() || C == UiStrings.kS()) ? UiStrings.aKs() : UiStrings.Bx();
            }

            // For the jp topic the settings hint appears when either the active window's toolbar
            // settings or the workspace toolbar settings are expanded.
            if (helpTopic == UiStrings.jp())
                return (activeWindowToolbar.Length > 0 && ResolvePanel(activeWindowToolbar)?.Toolbar.Settings.Expanded == true) ||
                       workspaceToolbar.Settings.Expanded
                    ? UiStrings.SettingsWindow()
                    : UiStrings.Bx();
            // Transfer states are checked from workspace candidate, to a chosen destination, to
            // detached.
            if (spatialTransfer?.WorkspaceCandidate == true) return UiStrings.kr();
            if (spatialTransfer?.Destination >= 0) return UiStrings.aKT();
            if (spatialTransfer?.Detached == true) return UiStrings.aKt();
            if (dragHand >= 0)
            {
                // These drags give no hint, such as dragging the help panel or, on a topic about
                // one panel, dragging something else.
                if (dragKind == UiStrings.Help() ||
                    helpTopic == UiStrings.WristWindow() && dragKind != UiStrings.WristWindow() ||
                    helpTopic == UiStrings.KeyboardWindow() && dragKind != UiStrings.KeyboardWindow() ||
                    helpTopic == UiStrings.cb() && !IsWidgetKey(dragKind))
                    return UiStrings.Bx();
                if (helpTopic == UiStrings.kW() && anchorHand >= 0)
                    return UiStrings.NQ();
                // On these topics the hint needs a workspace drag held for at least
                // ModifierDoubleTapMs.
                if (helpTopic == UiStrings.kv() || helpTopic == UiStrings.kW())
                    return dragKind == UiStrings.WorkspaceDrag() && FrameTime - dragStartedAt >= ModifierDoubleTapMs
                        ? UiStrings.abe()
                        : UiStrings.Bx();
                return ScaleGrabbed || dragKind == UiStrings.WorkspaceDrag() || dragKind == UiStrings.WristWindow()
                    ? UiStrings.abe()
                    : UiStrings.Bx();
            }
            if (keyboardModifierLatches.Values.Contains(ModifierLatch.Once))
                return UiStrings.aKU();
            return helpTopic == UiStrings.ku() && gesture.Phase == WorkspacePhase.Hidden
                ? UiStrings.jm()
                : UiStrings.Bx();
        }

        /// <summary>
        /// Lays out restart and exit buttons at 448 wide in a 480 by 100 context, then draws a
        /// canvas sized to fit: height is the button height plus 28 plus 34, so 40 px of buttons
        /// gives 102. The header reads completed steps out of practiceStepDone.Length.
        /// </summary>
        internal BitmapSource RenderActionsImage()
        {
            CachedSizer completeButton = new ActionGrid(
            [
                new ActionItem(PracticeKey(UiStrings.aKu()), new Action(RequestPracticeRestart), false, true, true, UiStrings.Bx()),
                new ActionItem(PracticeKey(UiStrings.Cx()), new Action(RequestPracticeExit), false, true, true, UiStrings.Bx())
            ], int.MaxValue, false);
            var hitMeasure = BuildRenderContext(UiStrings.PracticeActions(), 480, 100);
            var buttonHeight = completeButton.GetSize(hitMeasure, 448);
            // The measuring context is closed before the drawing context is built.
            hitMeasure.CloseDrawing();
            var draw = BuildRenderContext(UiStrings.PracticeActions(), 480, (int)Math.Ceiling(buttonHeight + 28 + 34));
            draw.DrawAttentionRow(
                $"{LocalizationManager.Lookup(UiStrings.aKI())}{UiStrings.ib()}{PracticeKey(UiStrings.aKP())}{UiStrings.aKV()}{PracticeCompletedStepCount}{UiStrings.jr()}{practiceStepDone.Length}{UiStrings.aKv()}",
                new Rect(18, 10, 444, 22), true);
            draw.DrawFadeDivider(16, 36, 448);
            completeButton.ArrangeItem(draw, new Rect(16, 44, 448, buttonHeight));
            // Hit regions are replaced with those of the bitmap just drawn, so clicks match what
            // is shown.
            practiceActionHits.Clear();
            practiceActionHits.AddRange(draw.Hits);
            return draw.RenderBitmap();
        }

        private void UpdatePracticeActions()
        {
            // Step state is updated before the paint key is built, so a newly finished step shows
            // in this frame's count.
            ApplyPracticeState();
            // Without a valid head pose the panel is hidden, since its pose was placed relative to
            // the head.
            if (input?.HeadValid != true)
            {
                practiceActions?.SetVisible(false);
                return;
            }

            practiceActions ??= new OverlaySurface(UiStrings.PracticeActions(), FloatingPanelOrder);
            // The paint key joins language revision, font scale, step count and hover state, so
            // the costly render runs only when one of them changes.
            var paint =
                $"{LocalizationManager.Current.Revision}{UiStrings.Ke()}{Project.InterfaceFontScale}{UiStrings.Ke()}{PracticeCompletedStepCount}{UiStrings.Ke()}{hoverKind}{UiStrings.Ke()}{hoverUv}{UiStrings.Ke()}{hoverPressed}";
            if (practiceActionsPaint != paint)
            {
                practiceActions.UploadBitmap(RenderActionsImage());
                practiceActionsPaint = paint;
            }

            practiceActions.SetPlacement(practiceActionsPose, 0.6f, 1f);
            practiceActions.SetVisible(true);
        }

        private static string GetGrabStickLabel(GrabStickAction action)
        {
            // None and any other value share the last label.
            return LocalizationManager.Lookup(action switch
            {
                GrabStickAction.Scale => UiStrings.aKX(),
                GrabStickAction.Distance => UiStrings.aKx(),
                _ => UiStrings.aKY()
            });
        }

        private GrabStickAction GetGrabStickAction(int hand)
        {
            // The dragging hand uses the primary stick mapping and the other hand the secondary.
            return hand == dragHand
                ? Project.PrimaryGrabStick
                : Project.SecondaryGrabStick;
        }

        /// <summary>
        /// Distance is adjustable only during a drag whose target has a pose to move: workspace,
        /// wrist window, managed target, hand panel, or a detached transfer with content.
        /// </summary>
        private bool GrabDistanceAvailable => dragHand >= 0 && (dragKind == UiStrings.WorkspaceDrag() || dragKind == UiStrings.WristWindow() || IsManagedTarget(dragKind) ||
                                                                FindHandPanel(HandDragTarget) != null ||
                                                                spatialTransfer is { Detached: true, Content: not null });

        /// <summary>
        /// The secondary stick works only in a one-handed drag, not for the workspace actions drag,
        /// and a distance mapping also needs GrabDistanceAvailable.
        /// </summary>
        private bool SecondaryGrabStickEnabled => dragHand >= 0 && anchorHand < 0 &&
                                                  Project.SecondaryGrabStick != GrabStickAction.None &&
                                                  (Project.SecondaryGrabStick == GrabStickAction.Scale ||
                                                   GrabDistanceAvailable) &&
                                                  dragKind != UiStrings.WorkspaceActions();

        /// <summary>
        /// Settles which hand's stick owns this action: a stick must return inside the 0.22
        /// deadzone (ready) before it can claim, the primary hand wins ties, and while one hand
        /// owns, a deflected other stick loses readiness and must recenter. Example: primary pushed
        /// to 0.5 from rest claims and returns 0.5; when it drops to 0.1 ownership clears and 0 is
        /// returned.
        /// </summary>
        private float ResolveGrabScroll(GrabStickAction action, bool[] ready, ref int owner)
        {
            // A layout drag hand takes precedence over the normal drag hand.
            var primary = layoutDragHand >= 0 ? layoutDragHand : dragHand;
            if (primary < 0)
            {
                // With no drag, readiness and ownership are cleared so the next drag starts fresh.
                Array.Clear(ready);
                owner = -1;
                return 0;
            }

            var stick = new GrabStickContext { action = action, primary = primary };
            for (var i = 0; i < 2; i++)
            {
                // A hand whose stick is not mapped to this action loses readiness and any
                // ownership.
                if (!IsGrabActionPrimary(i, ref stick))
                {
                    ready[i] = false;
                    if (owner == i)
                        owner = -1;
                }
                else if (Math.Abs(hands[i].Scroll) < 0.22f)
                {
                    ready[i] = true;
                    if (owner == i)
                        owner = -1;
                }
            }

            if (owner < 0)
            {
                if (IsGrabActionPrimary(primary, ref stick) && ready[primary] && Math.Abs(hands[primary].Scroll) >= 0.22f)
                {
                    owner = primary;
                    // A pulse signals that the stick has taken control.
                    PulseHaptic(owner);
                }
                else if (IsGrabActionPrimary(1 - primary, ref stick) && ready[1 - primary] && Math.Abs(hands[1 - primary].Scroll) >= 0.22f)
                {
                    owner = 1 - primary;
                    PulseHaptic(owner);
                }
            }

            if (owner < 0)
                return 0;
            var other = 1 - owner;
            if (IsGrabActionPrimary(other, ref stick) && Math.Abs(hands[other].Scroll) >= 0.22f)
                ready[other] = false;
            return hands[owner].Scroll;
        }

        /// <summary>
        /// Undefined values are ignored, and the primary stick cannot be set to None.
        /// </summary>
        private void SetGrabStickAction(bool primary, GrabStickAction action)
        {
            if (!Enum.IsDefined(action) || primary && action == GrabStickAction.None)
                return;
            // Current drags and stick grabs are reset so no gesture runs under the old mapping.
            ResetWorkspace();
            ResetStickGrab();
            if (primary)
                Project.PrimaryGrabStick = action;
            else
                Project.SecondaryGrabStick = action;
            waitForRelease[0] = waitForRelease[1] = true;
            nextUi = 0;
            TrySaveProject();
        }

        private Matrix4x4 OffsetPoseByGrabDistance(Matrix4x4 pose, ControllerState state)
        {
            // Pushes the pose along the aim ray's forward axis (-Z) by the accumulated grab
            // distance offset.
            pose.Translation +=
                Vector3.TransformNormal(-Vector3.UnitZ, state.RayPose) * grabDistanceOffset;
            return pose;
        }

        /// <summary>
        /// Only accumulates grabDistanceOffset, within limits; poses take it through
        /// OffsetPoseByGrabDistance.
        /// </summary>
        private void UpdateGrabDistance(double now)
        {
            // Elapsed milliseconds are clamped to 0..100 and turned into seconds, so a stall moves
            // at most 0.1 s worth.
            var dt = Math.Clamp(now - grabDistanceTime, 0, 100) / 1000;
            grabDistanceTime = now;
            if (!GrabDistanceAvailable || !hands[dragHand].Grip)
            {
                // Without a usable drag and a held grip, stick arbitration is reset.
                distanceStickOwner = -1;
                Array.Clear(distanceStickReady);
                return;
            }

            var sign = ResolveGrabScroll(GrabStickAction.Distance, distanceStickReady, ref distanceStickOwner);
            if (Math.Abs(sign) < 0.22f || dt <= 0)
                return;
            var pose = hands[dragHand];
            if (!pose.AimAvailable)
                return;
            var selectedPanel = FindHandPanel(HandDragTarget);
            var transfer = spatialTransfer;
            // Picks the pose being moved: hand panel drag pose, then detached transfer preview,
            // workspace group, wrist window, or the dragged panel.
            var target = selectedPanel != null
                ? handPanelDragPose
                : transfer is { Detached: true, Content: not null }
                    ? transfer.Preview
                    : dragKind == UiStrings.WorkspaceDrag()
                        ? groupPose
                        : dragKind == UiStrings.WristWindow()
                            ? wristDragPose
                            : ResolvePanel(dragKind).Pose;
            var forward = Vector3.TransformNormal(-Vector3.UnitZ, pose.RayPose);
            var current = Vector3.Dot(target.Translation - pose.RayPose.Translation, forward);
            // Speed scales the deflection past the deadzone to 0..1, times seconds, times current
            // distance clamped to 0.25..3; full stick for 0.016 s at distance 2 gives 0.032, and a
            // 0.61 deflection halves that.
            var delta = Math.Sign(sign) * (Math.Min(1, Math.Abs(sign)) - 0.22f) / 0.78f * (float)dt * Math.Clamp(Math.Abs(current), 0.25f, 3);
            // Only steps that would pass closer than 0.1 or beyond 8 along the ray are refused;
            // steps back toward the range are allowed.
            if (current + delta < 0.1f && delta < 0 || current + delta > 8 && delta > 0)
                return;
            var proposedTranslation = target.Translation + forward * delta;
            // The wrist window follows the right hand (1) when that preference is set, otherwise
            // the left (0).
            var targetHand = dragKind == UiStrings.WristWindow()
                ? Project.Wrist.RightHand ? 1 : 0
                : GetFollowTargetIndex(HandDragTarget);
            // A target that follows a hand may not be pushed more than 0.95 from that hand's palm
            // or ray.
            if (targetHand >= 0 && Vector3.Distance(proposedTranslation, GetPalmOrRayPose(targetHand).Translation) > 0.95f)
                return;
            grabDistanceOffset += delta;
        }

        /// <summary>
        /// Seeds both smoothing filters with the hand's current pose and ray at the clock time, so
        /// smoothing starts from where the hand is.
        /// </summary>
        private void FilterHandPoses(int hand)
        {
            var now = clock.Elapsed.TotalMilliseconds;
            grabPoseFilter.Seed(hands[hand].Pose, now);
            grabAimFilter.Seed(hands[hand].RayPose, now);
        }

        /// <summary>
        /// Returns a copy with Pose and Aim smoothed at the project's grab stabilization level; the
        /// state passed in is not modified.
        /// </summary>
        private ControllerState FilterHandState(ControllerState state)
        {
            var now = clock.Elapsed.TotalMilliseconds;
            var copy = state with
            {
                Pose = grabPoseFilter.Smooth(state.Pose, now, Project.GrabStabilizationLevel),
                Aim = grabAimFilter.Smooth(state.RayPose, now, Project.GrabStabilizationLevel)
            };
            return copy;
        }

        private string ResolveFollowTarget(string target)
        {
            // Group-level targets follow the frame window panel.
            if (target == UiStrings.StageList() || target == UiStrings.HandFrameWindow() || target == UiStrings.WorkspaceDrag() || target == UiStrings.WorkspaceActions() || target == UiStrings.StageScaleDragKind())
                target = UiStrings.FrameWindow();
            var visible = ResolveVisibleTarget(target);
            if (visible.Length > 0)
                return visible;
            // When no visible ancestor is found, targets whose dock root starts with
            // UiStrings.Wk() fall back to the frame window's visible target.
            return GetDockRoot(target).StartsWith(UiStrings.Wk(), StringComparison.Ordinal)
                ? ResolveVisibleTarget(UiStrings.FrameWindow())
                : UiStrings.Bx();
        }

        private bool IsPanelVisible(string target)
        {
            // Visible unless the resolved target is a pinned hand panel, and always visible while
            // the widget workspace is active.
            return FindHandPanel(ResolveFollowTarget(target))?.Pinned != true || WidgetWorkspaceActive;
        }

        private string GetWindowTarget(PointerHit hit)
        {
            var window = hit.Window;
            // Non-window hits map through linked keys, the opacity bubble redirects to
            // opacityTarget, and windows in the active workspace map to a content target, others
            // to the frame window.
            return window == null
                ? MapFromLinkedKey(hit.Kind) ?? (hit.Kind == UiStrings.OpacityBubble() ? opacityTarget : hit.Kind)
                : Active.ContentWindows.ContainsKey(window.Id)
                    ? MitaFen.Core.WindowTarget.Content(window.Id)
                    : UiStrings.FrameWindow();
        }

        private bool TryHandleHoverExit(int hand, PointerHit hit)
        {
            // Hits on panels that are not visible are consumed, and this hand's press is released
            // if it held the pointer.
            if (hit == null || IsPanelVisible(GetWindowTarget(hit)))
                return false;
            if (pointer.Hand == hand)
                ReleasePress(true);
            return true;
        }

        private bool SpatialNativeReady => connected || spatialNativeChecks;

        private MitaFen.Core.HandPanelBinding FindHandPanel(string target)
        {
            // Returns the first binding for the target, or null.
            foreach (var binding in Active.HandPanels.Values)
                if (binding.Target == target)
                    return binding;

            return null;
        }

        private bool HasHandPanel(string target)
        {
            return FindHandPanel(target) != null;
        }

        private int GetFollowTargetIndex(string target)
        {
            foreach (var entry in Active.HandPanels)
                if (entry.Value.Target == target)
                    return (int)entry.Key;

            return -1;
        }

        /// <summary>
        /// Walks parent dock links upward and returns the first target that has a hand panel; the
        /// frame window counts only in the compact hand workspace. At most Links.Count + 1 steps
        /// are taken, so the walk ends even if links loop.
        /// </summary>
        private string ResolveVisibleTarget(string target)
        {
            for (var i = 0; i <= panelDocks.Links.Count; i++)
            {
                if (FindHandPanel(target) != null && (target != UiStrings.FrameWindow() || HandWorkspaceCompact))
                    return target;
                if (!panelDocks.Links.TryGetValue(target, out var next))
                    return UiStrings.Bx();
                target = next.Parent;
            }

            return UiStrings.Bx();
        }

        private bool HandWorkspaceCompact => FindHandPanel(UiStrings.FrameWindow()) != null && gesture.Phase == WorkspacePhase.Hidden;

        private bool HandWorkspaceVisible => HandWorkspaceCompact && IsTargetShown(UiStrings.FrameWindow()) && !handWorkspaceView.Idle.Hidden;

        private bool IsTargetShown(string target)
        {
            // Shown only when the target is bound to a hand whose panel is shown, the binding is
            // not collapsed, the panel resolves and is open, and the frame window also needs the
            // hidden phase.
            if (GetFollowTargetIndex(target) is >= 0 and var i && handPanels[i].Shown &&
                FindHandPanel(target) is { Collapsed: false } entry && ResolvePanel(target) is { } panel &&
                (IsSpecialTarget(target) ? IsWindowOpen(target) : panel.Open))
                return target != UiStrings.FrameWindow() || gesture.Phase == WorkspacePhase.Hidden;
            return false;
        }

        private Matrix4x4 GetPalmOrRayPose(int hand)
        {
            // The palm pose is preferred when tracked, otherwise the aim ray pose.
            return hands[hand].Palm ?? hands[hand].RayPose;
        }

        /// <summary>
        /// Mounts are stored relative to the palm-or-ray pose; version 1 mounts were made relative
        /// to the ray, so when a palm appears the mount is rewritten as mount × ray ×
        /// inverse(palm), keeping the same world pose, and marked version 2. Returns Identity
        /// without a binding or hand.
        /// </summary>
        private Matrix4x4 GetHandPanelPose(string target)
        {
            var hand = GetFollowTargetIndex(target);
            var binding = FindHandPanel(target);
            if (hand < 0 || binding == null)
                return Matrix4x4.Identity;
            MountHandPanel(binding, hand);
            var follow = (FollowTarget)hand;
            if (binding.Mounts.TryGetValue(follow, out var mount) &&
                binding.MountBasisVersions.GetValueOrDefault(follow, 1) == 1)
            {
                if (hands[hand].Palm != null && Matrix4x4.Invert(GetPalmOrRayPose(hand), out var inverse))
                {
                    binding.Mounts[follow] = ToPlacementPose(ToMatrix(mount) * hands[hand].RayPose * inverse);
                    binding.MountBasisVersions[follow] = 2;
                }
            }

            return (binding.Mounts.TryGetValue(follow, out mount) ? ToMatrix(mount) : GetDefaultHandMount(hand)) * GetPalmOrRayPose(hand);
        }

        /// <summary>
        /// Creates a mount only once per hand, only with a valid hand, valid head and invertible
        /// palm-or-ray pose: the panel faces the head from the hand blend position, sits at the
        /// default mount position, and is stored relative to the palm-or-ray pose, with the version
        /// telling which basis was used.
        /// </summary>
        private void MountHandPanel(MitaFen.Core.HandPanelBinding binding, int hand)
        {
            var follow = (FollowTarget)hand;
            if (binding.Mounts.ContainsKey(follow) || !hands[hand].Valid || input?.HeadValid != true ||
                !Matrix4x4.Invert(GetPalmOrRayPose(hand), out var palmInverse))
                return;
            var towardHead = MatrixMath.LookAt(GetHandBlendPosition(hand), input.Head.Translation);
            towardHead.Translation = (GetDefaultHandMount(hand) * GetPalmOrRayPose(hand)).Translation;
            binding.Mounts[follow] = ToPlacementPose(towardHead * palmInverse);
            binding.MountBasisVersions[follow] =
                hands[hand].Palm == null ? 1 : 2;
        }

        private Matrix4x4 GetPanelPose(string target, Matrix4x4 pose)
        {
            // Panels not bound to a hand keep the pose passed in.
            if (FindHandPanel(target) == null)
                return pose;
            var resize = windowResize;
            // While this hand-mounted panel is resized, the resize display pose is shown instead
            // of the mount.
            if (resize?.HandMount != null && resize.Key == target)
                return windowResizeDisplayPose;
            return dragHand >= 0 && HandDragTarget == target
                ? handPanelDragPose
                : GetHandPanelPose(target);
        }

        /// <summary>
        /// Dragging the hand frame window moves the frame window's panel.
        /// </summary>
        private string HandDragTarget => dragKind == UiStrings.HandFrameWindow()
            ? UiStrings.FrameWindow()
            : dragKind;

        /// <summary>
        /// Uses the saved presentation scale when it belongs to the active workspace, the mini
        /// scale in compact mode, else 1.
        /// </summary>
        private float WorkspaceHandScale =>
            FindHandPanel(UiStrings.FrameWindow()) == null
                ? 1
                : handPresentationWorkspace == Active.Id
                    ? handPresentationScale
                    : HandWorkspaceCompact
                        ? MiniWorkspaceScale
                        : 1;

        /// <summary>
        /// Fits the window bounds, or stage extents in stage mode, into the hand panel: width goes
        /// to the panel width (default 0.24), height to width × 0.18 / 0.24, each source side
        /// counts at least 20, and the result is multiplied by 400 / Active.Scale. Example: 800×450
        /// at scale 1 gives min(0.0003, 0.0004) × 400 = 0.12.
        /// </summary>
        private float MiniWorkspaceScale
        {
            get
            {
                var source = GetWindowsBounds();
                if (source.IsEmpty)
                    return 1;
                if (Active.StageMode)
                {
                    var (width, height) = GetStageExtents();
                    source = new Rect(0, 0, width, height);
                }

                var target = FindHandPanel(UiStrings.FrameWindow())?.Width ?? 0.24f;
                return (float)(Math.Min(target / Math.Max(20, source.Width),
                           target * 0.18f / 0.24f /
                           Math.Max(20, source.Height)) *
                       400 / Active.Scale);
            }
        }
    }
}
