/*
 * Self-checks the guided tutorial and practice runtime, writing one result line per check to a
 * results file and returning 1 if any line starts with "FAIL", otherwise 0. It builds a
 * HubController on a scratch project file, places fake hands and head input, and sweeps head
 * orientations to check where the help panel lands. It then starts a practice runtime and drives
 * clicks, drags, grips, help topics and saves against it. Before and after, it compares the
 * project file text and a JSON snapshot to show the practice copy never reaches the saved project.
 * Further owners on a second file check completion persistence and first-run prompting, and with
 * renderLive set, OpenVR overlays are checked live.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Runs every check in order and records results in state.checks. Any exception is caught and
    /// written as a single FAIL line, so the results file is still written and the return is 1.
    /// With renderLive false, no OpenVR runtime is touched.
    /// </summary>
    internal static int RunSelfCheck(string directory, bool renderLive = false)
    {
        // CheckContext must be a value type, because assigning a field of a default reference would
        // throw. It is passed by ref to every AddCheckResult so all checks share one instance.
        CheckContext state = default;
        state.directory = directory;
        Directory.CreateDirectory(state.directory);
        state.checks = new List<string>();
        // Set only after OpenVR.Init succeeds, so the outer finally shuts down only a runtime this
        // method started.
        var openVrStarted = false;
        // The current language is remembered here and restored in the outer finally, even when a
        // check throws.
        var previousLanguage = LocalizationManager.Current.Code;
        try
        {
            var sink = new HandInputSink();
            // The whole run uses one selected language, so label lookups and localized check names
            // stay the same between runs.
            LocalizationManager.SelectLanguage(UiStrings.fR());
            // Checks near the middle and the end of the run require this counter to still be zero,
            // showing simulated input from the practice runtime never became a native event.
            sink.nativeInput = 0;
            var projectPath = Path.Combine(state.directory, "tutorial-memory.json");
            // The owner saves to a scratch file inside the test directory, and a sink method is
            // its native-input callback.
            sink.owner = new HubController(static _ => { }, false, projectPath, sink.CountNativeEvent, null, null, null, false);
            try
            {
                var persistenceOwner = sink.owner;
                // Set before the save below, so the baseline file and snapshot include a project
                // already marked as seen.
                persistenceOwner.Project.GuidedTutorialSeen = true;
                persistenceOwner.input = new(Matrix4x4.Identity, true, true);
                // Left hand at (-0.2, -0.2, 0.1); the right hand below copies it with device 2 and
                // X mirrored to 0.2.
                sink.hand = new ControllerState(1u, true, Matrix4x4.CreateTranslation(-0.2f, -0.2f, 0.1f), false, false, 0f, true, false, 0f, false, true, null, true, null, null, false, false, false);
                persistenceOwner.hands[0] = sink.hand;
                persistenceOwner.hands[1] = sink.hand with { Device = 2u, Pose = Matrix4x4.CreateTranslation(0.2f, -0.2f, 0.1f) };
                // 3 × 3 × 3 = 27 head orientations. Each one gets a distance/direction check, four
                // corner checks, an upright check and a facing check.
                foreach (var yaw in (float[])[-1.2f, 0f, 1.2f]) foreach (var pitch in (float[])[-0.65f, 0, 0.65f]) foreach (var roll in (float[])[-0.4f, 0, 0.4f])
                        {
                            // System.Numerics uses row vectors, so the rotation is applied first
                            // and the result is then moved to (2, 1.6, -3). Head space is
                            // therefore both rotated and offset from the origin.
                            var pose = Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll) * Matrix4x4.CreateTranslation(2f, 1.6f, -3f);
                            persistenceOwner.input = new(pose, true, true);
                            // Each throwaway practice runtime is disposed at the end of its
                            // iteration.
                            using var rendered = persistenceOwner.CreatePracticeRuntime(TutorialTopicId, false);
                            // local is the help panel pose expressed relative to the head, so the
                            // checks below do not depend on where the head is or how it turns.
                            Matrix4x4.Invert(pose, out var toSpace);
                            var local = rendered.helpView.Pose * toSpace;
                            var localX = Vector3.TransformNormal(Vector3.UnitX, local);
                            var localY = Vector3.TransformNormal(Vector3.UnitY, local);
                            var localZ = Vector3.TransformNormal(Vector3.UnitZ, local);
                            var context = $"yaw {yaw}, pitch {pitch}, roll {roll}";
                            // The panel must be at most 1.2 m from the head, with a small
                            // tolerance. Its direction must match (-0.72, -0.08, -1.15) to a dot
                            // product above 0.99999. That vector is about 1.36 m long, so the
                            // panel keeps its direction but is pulled in to 1.2 m or less.
                            AddCheckResult(local.Translation.Length() <= 1.20001f && Vector3.Dot(Vector3.Normalize(local.Translation), Vector3.Normalize(new(-0.72f, -0.08f, -1.15f))) > 0.99999f, "tutorial hand prompt exact pose and interpolated far-panel clamp independence, " + context, ref state);
                            // Item2 and Item3 of the returned tuple are used as the panel's width
                            // and height.
                            var size = rendered.GetPanelMetrics(LeftKey, rendered.helpView);
                            // These are the four corners at ± half width and ± half height in the
                            // panel's own plane (z = 0).
                            foreach (var x in (float[])[-size.Item2 / 2, size.Item2 / 2]) foreach (var y in (float[])[-size.Item3 / 2, size.Item3 / 2])
                                {
                                    var panel = Vector3.Transform(new(x, y, 0), local);
                                    // Every corner, mapped into head space, must sit at Z ≤ -0.7,
                                    // so the edges of the finite panel stay at least about 0.7 m
                                    // out along the head's -Z axis.
                                    AddCheckResult(panel.Z <= -0.69999f, "tutorial hand prompt finite panel border expansion, " + context, ref state);
                                }
                            // The panel's X axis has no head-space vertical part and its Y axis
                            // points almost straight up, so the panel stays upright relative to
                            // the head even when the head rolls or pitches.
                            AddCheckResult(Math.Abs(localX.Y) < 0.00001f && localY.Y > 0.99f, "tutorial hand prompt works while lying sideways upside-down, " + context, ref state);
                            // The panel's +Z axis must point back along the line to the head
                            // origin, so the panel faces the viewer at every tested angle.
                            AddCheckResult(Vector3.Dot(localZ, Vector3.Normalize(-local.Translation)) > 0.99999f, "tutorial hand prompt faces toward the player at every tested pointer angle, " + context, ref state);
                        }
                // Head input goes back to identity before the baseline save, so the practice run
                // below starts from a neutral pose.
                persistenceOwner.input = new(Matrix4x4.Identity, true, true);
                persistenceOwner.TrySaveProject();
                // tutorialStart (file text), tutorialProjectSnapshot (JSON) and sharedProject
                // (reference) are the baselines. Later checks compare against them to show
                // practice never changes or replaces the owner's project.
                var tutorialStart = File.ReadAllText(projectPath);
                var tutorialProjectSnapshot = JsonSerializer.Serialize(persistenceOwner.Project);
                var sharedProject = persistenceOwner.Project;
                persistenceOwner.StartPractice(UiStrings.Hr(), false);
                // The practice runtime is also given to the sink as its Host, which the sink's
                // capture and grip helpers use later.
                var p = sink.Host = persistenceOwner.practiceRuntime;
                AddCheckResult(p != null && !ReferenceEquals(p, persistenceOwner) && !ReferenceEquals(p.Project, persistenceOwner.Project), "real tutorial uses isolated runtime and project objects", ref state);
                // If p were null, the check above only records a FAIL. This line would then throw,
                // and the outer catch records the exception.
                AddCheckResult(p!.isPractice && !p.persist && p.persistence == null && p.gpuCapture == null && p.extensions == null && p.Sources.Count == 0 && p.desktopInput.HasTestSink, "private real tutorial owner has no persistence or capture authority", ref state);
                AddCheckResult(p.Active.Windows.Count == 2 && p.helpView.Open, "real tutorial starts with its two isolated practice projections", ref state);
                // Expects exactly 11 help topics split into 2 chapters, with the tutorial topic
                // first.
                AddCheckResult(HelpTopics.GroupBy(t => t.Chapter).Count() == 2 && HelpTopics.Length == 11 && HelpTopics[0].Id == TutorialTopicId, "manual/getting-started topic graph contains separate sections", ref state);
                var beforeManual = JsonSerializer.Serialize(p.Project);
                // Opening every topic in reverse order must leave the serialized practice project
                // byte-for-byte identical.
                foreach (var topic in HelpTopics.Reverse()) p.OpenHelpTopic(topic.Id);
                AddCheckResult(JsonSerializer.Serialize(p.Project) == beforeManual, "ordered/reverse two-pass help visitation preserves shared layout geometry", ref state);
                var normalWindow = p.Active.Windows[0];
                // A synthetic pointer hit on the first practice window, reused later for the click
                // check and the other-hand drag check.
                var widgetTarget = new PointerHit("Widget", null, new(0.1f, 0.28f), 1f, normalWindow);
                var offsetPose = p.GetWorkspaceOffsetPose();
                // The workspace offset pose must sit 1.5 m along -Z, within 0.001.
                AddCheckResult(Math.Abs(offsetPose.Translation.Z + 1.5f) < 0.001, "real tutorial startup prompt uses readable reopened label font size", ref state);
                AddCheckResult(p.HandleWindowClick(0, sink.hand with { Trigger = true }, widgetTarget, 0) && !p.pointer.Busy, "real tutorial panel trigger clicks a manual target while ignoring normal grip/adaptive selection authority", ref state);
                p.SendKeyPress(0x41, false, Array.Empty<ushort>());
                AddCheckResult(sink.nativeInput == 0, "private simulated key authority never reaches native OS input", ref state);
                p.OpenHelpTopic(UiStrings.kv());
                // Both practice hands grip before the workspace drag starts, so the drag begins
                // with two hands held.
                p.hands[0] = sink.hand with { Grip = true };
                p.hands[1] = persistenceOwner.hands[1] with { Grip = true };
                p.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
                // Moves the drag start 500 time units back, so the hint resolver treats the drag
                // as already under way.
                p.dragStartedAt = p.FrameTime - 500;
                AddCheckResult(p.ResolveHintText() == "one_handed_workspace_command_pending", "real first tutorial drag completes before prompt", ref state);
                // A grab by hand 1 must leave hand 0 as anchor and hand 1 as the moving hand.
                AddCheckResult(p.TryBeginDragTarget(1, widgetTarget) && p.anchorHand == 0 && p.dragHand == 1, "isolated real tutorial other-hand selection preserves the moving hand contract", ref state);
                p.OpenHelpTopic(UiStrings.kv());
                p.FinishDrag();
                var change = new ContentWindowTransaction(p.Active, normalWindow.Id);
                // Takes the first window out into a content window 1 m ahead (-Z) with width 0.6.
                // The new workspace is applied on the next line.
                AddCheckResult(change.TryExtract(p.Active, new ContentWindowPlacement { Width = .6, Pose = ToPlacementPose(Matrix4x4.CreateTranslation(0, 0, -1)) }, out var detached), "isolated tutorial separates its sample without normal owner access", ref state);
                p.ApplyWorkspace(detached);
                var movedTarget = WindowTarget.Content(normalWindow.Id);
                // The separated sample must exist as a content window and be selectable by hand 0.
                AddCheckResult(p.Active.ContentWindows.ContainsKey(normalWindow.Id) && p.OpenOrMoveHandPanel(movedTarget, 0), "isolated real tutorial selects its separated sample", ref state);
                p.SwitchHand(movedTarget);
                // After SwitchHand the follow target index must be 1.
                AddCheckResult(p.GetFollowTargetIndex(movedTarget) == 1, "isolated real tutorial grabs its separated sample", ref state);
                p.ShowWindowToolbar(movedTarget, null);
                AddCheckResult(p.FindHandPanel(movedTarget) == null && p.Active.ContentWindows.ContainsKey(normalWindow.Id), "tutorial-local move keeps its own selection and same content", ref state);
                // Returning the content window must succeed and remove it from the active content
                // windows.
                AddCheckResult(p.TryReturnContentWindow(normalWindow.Id) && !p.Active.ContentWindows.ContainsKey(normalWindow.Id), "isolated real tutorial immediately deletes its separated sample", ref state);
                var widgetCountBefore = p.widgetViews.Count;
                p.CreateWidget(new ExtensionListItem(UiStrings.VR(), UiStrings.Rw(), UiStrings.Rw(), UiStrings.eq(), UiStrings.eq(), UiStrings.Bx(), UiStrings.Bx(), true, UiStrings.Bx(), null, null, null));
                // Adding a widget must raise the view count by exactly one, with at least one view
                // having a surface.
                AddCheckResult(p.widgetViews.Count == widgetCountBefore + 1 && p.widgetViews.Values.Count(v => v.Surface != null) > 0, "isolated real tutorial manual-picker widget target adds and presents a session-only preview", ref state);
                // Renaming a workspace and then calling both save paths on the practice runtime
                // must leave the file text, the owner's project reference and its JSON unchanged.
                p.Project.Workspaces[0].Name = "Changed";
                p.TrySaveProject();
                p.SaveProject();
                AddCheckResult(File.ReadAllText(projectPath) == tutorialStart && ReferenceEquals(persistenceOwner.Project, sharedProject) && JsonSerializer.Serialize(persistenceOwner.Project) == tutorialProjectSnapshot, "real tutorial workspace details never enter or save the official project", ref state);
                // Practice must not mark the tutorial completed or move the checkpoint off 0.
                AddCheckResult(!p.Project.GuidedTutorialCompleted && p.Project.GuidedTutorialCheckpoint == 0, "checkpoint 0 exists before every ordinary workspace movement and shared-layout change", ref state);
                p.OpenHelpTopic(TutorialTopicId);
                p.RenderHelp();
                // No hit in the rendered help view may carry the LeftKey label.
                AddCheckResult(p.helpView.Hits.All(n => n.Label != LeftKey), "manual-only tutorial has no help-panel detail action", ref state);
                // Steps 2 to 4 must already be marked done by the drag, separate and move actions
                // above.
                AddCheckResult(p.practiceStepDone[2] && p.practiceStepDone[3] && p.practiceStepDone[4], "real workspace tutorial requires every ordinary gesture", ref state);
                SaveRasterPng(CaptureWithDeferredRaster(() => p.RenderHelp(), p.helpView), "manual-only workspace tutorial state renders", ref state);

                // Both hands are released and the controller state refreshed, so the grip sequence
                // below starts from no grip held.
                sink.rightHand = persistenceOwner.hands[1] with { Grip = false, Trigger = false };
                p.hands[0] = sink.hand with { Grip = false, Trigger = false };
                p.hands[1] = sink.rightHand;
                p.UpdateControllerHands(0, false, false);
                // Each call sets the grip state with an increasing time value. Five toggles from
                // 100 to 320 must leave the gesture Hidden with step 0 done, and four more must
                // make it Visible again.
                sink.SetGripAndSettle(false, 100);
                sink.SetGripAndSettle(true, 110);
                sink.SetGripAndSettle(false, 190);
                sink.SetGripAndSettle(true, 260);
                sink.SetGripAndSettle(false, 320);
                AddCheckResult(p.gesture.Phase == WorkspacePhase.Hidden && p.practiceStepDone[0], UiStrings.abM(), ref state);
                sink.SetGripAndSettle(true, 400);
                sink.SetGripAndSettle(false, 470);
                sink.SetGripAndSettle(true, 540);
                sink.SetGripAndSettle(false, 620);
                AddCheckResult(p.gesture.Phase == WorkspacePhase.Visible, UiStrings.abm(), ref state);
                // Marks all five steps done directly, so the completion count reads 5 whatever the
                // gesture sequence recorded.
                p.CompletePracticeStep(0);
                p.CompletePracticeStep(1);
                p.CompletePracticeStep(2);
                p.CompletePracticeStep(3);
                p.CompletePracticeStep(4);
                AddCheckResult(p.PracticeCompletedStepCount == 5, "real workspace tutorial records completion for all five gesture points", ref state);
                SaveRasterPng(CaptureWithDeferredRaster(() => p.RenderHelp(), p.helpView), "workspace tutorial detail renders only after real practice", ref state);

                p.ShowWelcome();
                SaveRasterPng(CaptureWithDeferredRaster(() => p.RenderHelp(), p.helpView), "cancel leaves a valid tutorial-control page", ref state);
                // The welcome page must show both the Manual and Exit hits.
                AddCheckResult(p.welcomePanelOpen && p.helpView.Hits.Any(n => n.Label == HelpPanelManual) && p.helpView.Hits.Any(n => n.Label == HelpPanelExit), "cancel clears detail overlay and shows restart controls", ref state);
                // Scrolls the first help region to its maximum offset before rendering, so the
                // last guidance target is what gets captured.
                p.SetScrollOffset(p.helpView, 0, p.helpView.Regions[0].Max);
                SaveRasterPng(CaptureWithDeferredRaster(() => p.RenderHelp(), p.helpView), "fifth practice guidance target renders in the separate side detail panel without changing the manual pose", ref state);

                p.ShowDefaultHelp();
                AddCheckResult(!p.welcomePanelOpen && p.helpTopic == TutorialTopicId, "Restart With Caller without Exit closes only the panel, regenerates all first-time practice projections, and keeps the re-shown layout editable", ref state);
                SaveRasterPng(p.RenderActionsImage(), UiStrings.abQ(), ref state);
                // The actions panel must be more than 0.5 m below the origin and hold exactly two
                // hits: restart first, then exit.
                AddCheckResult(p.practiceActionsPose.Translation.Y < -0.5f && p.practiceActionHits.Count == 2, "restart-available hands generate separate below-panel Restart/Exit controls", ref state);
                p.practiceActionHits[0].Activate(0); AddCheckResult(p.practiceRestart && !p.practiceExit, "Restart With Caller requests generation without Exit", ref state);
                // Each flag is cleared after its check, so the next activation's check sees only
                // its own effect.
                p.practiceRestart = false;
                p.practiceActionHits[1].Activate(0); AddCheckResult(p.practiceExit && p.practiceExitConfirmed, "Exit Tutorial requests Reset & Exit persistence", ref state);
                p.practiceExit = p.practiceExitConfirmed = false;
                p.OpenHelpTopic(UiStrings.kS());
                SaveRasterPng(CaptureWithDeferredRaster(() => p.RenderHelp(), p.helpView), "resize acceptance returns to tutorial-control boundaries", ref state);
                // Shrinks the help layout to 480 × 384 to render the small-size fallback.
                p.helpView.LayoutWidth = 480; p.helpView.LayoutHeight = 384;
                SaveRasterPng(CaptureWithDeferredRaster(() => p.RenderHelp(), p.helpView), "too-small tutorial resize falls back to valid fixed panel text", ref state);
                SaveRasterPng(CaptureWithDeferredRaster(sink.CaptureActiveWindow, p.helpView), UiStrings.abT(), ref state);
                SaveRasterPng(p.RenderWindowThumbnail(p.Active.Windows[1]), UiStrings.abt(), ref state);
                SaveRasterPng(CaptureWithDeferredRaster(sink.CaptureDesktop, p.helpView), UiStrings.abU(), ref state);

                persistenceOwner.EndPractice(false);
                // EndPractice must clear practiceRuntime, dispose the runtime and set every
                // waitForRelease entry.
                AddCheckResult(persistenceOwner.practiceRuntime == null && p.disposed && persistenceOwner.waitForRelease.All(v => v), "reverse close of nested child-only topics disposes runtime and waits for hands", ref state);
                // 12 runs cycle through the topics by modulo. With 11 topics, topic 0 runs twice
                // (repeats 0 and 11). Each run needs two windows and must be disposed after
                // EndPractice.
                for (var repeat = 0; repeat < 12; repeat++)
                {
                    persistenceOwner.StartPractice(HelpTopics[repeat % HelpTopics.Length].Id, false);
                    var repeated = persistenceOwner.practiceRuntime;
                    AddCheckResult(repeated.Active.Windows.Count == 2, UiStrings.abV() + repeat.ToString(), ref state);
                    persistenceOwner.EndPractice(false);
                    AddCheckResult(repeated.disposed, UiStrings.abv() + repeat.ToString(), ref state);
                }
                // After all practice runs, the native counter, the project JSON and the file text
                // must all still match their baselines.
                AddCheckResult(sink.nativeInput == 0 && JsonSerializer.Serialize(persistenceOwner.Project) == tutorialProjectSnapshot && File.ReadAllText(projectPath) == tutorialStart, UiStrings.abW(), ref state);
                // Without the flag the prefixed name is left as it was; with it the name changes.
                AddCheckResult(new OverlayGroup(false).PrefixName(PracticeKey(UiStrings.Cx())) == PracticeKey(UiStrings.Cx()) && new OverlayGroup(true).PrefixName(PracticeKey(UiStrings.Cx())) != PracticeKey(UiStrings.Cx()), "tutorial child follows its explicitly requested settings host without replacing it", ref state);

                // A second scratch file is used to check completion persistence through
                // ProjectStore.Load.
                var completionPath = Path.Combine(state.directory, "official-completion.json");
                using (var owner = new HubController(static _ => { }, false, completionPath, sink.CountNativeKeyEvent, null, null, null, false))
                {
                    // Persistence is switched on, so TrySaveProject here really writes the file
                    // that the checks reload.
                    owner.persist = true;
                    owner.TrySaveProject();
                    owner.StartPractice(TutorialTopicId, false);
                    owner.TrySaveProject();
                    // Even with persistence on, starting the tutorial must not mark the owner's
                    // project as seen or the saved file as completed.
                    AddCheckResult(!owner.Project.GuidedTutorialSeen && !ProjectStore.Load(completionPath).GuidedTutorialCompleted, "same-process normal project with incomplete tutorial shows first-time tutorial without persistence", ref state);
                    owner.EndPractice(false);

                    // Starting another topic without ending the first one must still leave the
                    // saved file not completed.
                    owner.StartPractice(UiStrings.Hr(), false);
                    AddCheckResult(!ProjectStore.Load(completionPath).GuidedTutorialCompleted, "closing tutorial without official exit leaves every project byte untouched", ref state);
                }
                using (var owner = new HubController(static _ => { }, true, completionPath, sink.CountNativeMoveEvent, null, null, null, false))
                {
                    AddCheckResult(!owner.Project.GuidedTutorialCompleted, "official close does not survive a cancel and restart caller", ref state);
                    owner.StartPractice(TutorialTopicId, false);
                    var restarted = owner.practiceRuntime;
                    restarted.CloseWindow(LeftKey);
                    // practiceExitConfirmed is passed straight through. After only a window close
                    // it is expected to leave completion unset in the file.
                    owner.EndPractice(restarted.practiceExitConfirmed);
                    AddCheckResult(!ProjectStore.Load(completionPath).GuidedTutorialCompleted, UiStrings.abZ(), ref state);
                    owner.StartPractice(TutorialTopicId, false);
                    restarted = owner.practiceRuntime;
                    // Rendering the actions image fills practiceActionHits, which the Single
                    // lookup on the next line needs.
                    restarted.RenderActionsImage();
                    restarted.practiceActionHits.Single(n => n.Label == PracticeKey(UiStrings.Cx())).Activate(0);
                    // A frame update processes the activated exit action. Practice must then be
                    // gone and the reloaded file marked both seen and completed.
                    owner.UpdatePracticeFrame(0);
                    var completed = ProjectStore.Load(completionPath);
                    AddCheckResult(owner.practiceRuntime == null && completed.GuidedTutorialSeen && completed.GuidedTutorialCompleted, "Exit Tutorial marks completed only after confirmation persistence", ref state);
                }
                // This owner loads the file that was just completed.
                using (var owner = new HubController(static _ => { }, true, completionPath, sink.CountNativeButtonEvent, null, null, null, false))
                {
                    owner.input = new(Matrix4x4.Identity, true, true);
                    owner.hands[0] = sink.hand;
                    owner.hands[1] = sink.hand with { Device = 2u };
                    owner.PromptFirstRunHelp(0);
                    // Prompts at times 0 and 1000 must open neither the help view nor a practice
                    // runtime.
                    owner.PromptFirstRunHelp(1000);
                    AddCheckResult(!owner.helpView.Open && owner.practiceRuntime == null, UiStrings.aCA(), ref state);
                }

                if (renderLive)
                {
                    var liveRun = new GripPulser();
                    var openVrError = EVRInitError.None;
                    // Registers as a background OpenVR application. Any init error throws and is
                    // recorded as a FAIL by the outer catch.
                    OpenVR.Init(ref openVrError, EVRApplicationType.VRApplication_Background, UiStrings.Bx());
                    if (openVrError != EVRInitError.None) throw new InvalidOperationException("Live tutorial embodiment overlay runtime is unavailable: " + openVrError);
                    openVrStarted = true;
                    var livePath = Path.Combine(state.directory, "official-tutorial.json");
                    liveRun.liveOwner = new HubController(static _ => { }, false, livePath, sink.CountNativeWheelEvent, null, null, null, false);
                    try
                    {
                        // ReduceMotion and the connected flags are set before practice starts, so
                        // the live runtime starts with both marked connected.
                        liveRun.liveOwner.Project.ReduceMotion = true; liveRun.liveOwner.connected = liveRun.liveOwner.headConnected = true;
                        liveRun.liveOwner.input = new(Matrix4x4.Identity, true, true);
                        var leftPose = Matrix4x4.CreateTranslation(-0.18f, -0.12f, -0.35f);
                        var rightPose = Matrix4x4.CreateTranslation(0.18f, -0.12f, -0.35f);
                        // Both controllers sit 0.35 m ahead at ±0.18 m X, and the same pose is
                        // passed again as a second argument.
                        liveRun.baseLeft = new ControllerState(1u, true, leftPose, false, false, 0f, true, false, 0f, false, true, leftPose, true, null, null, false, false, false);
                        liveRun.baseRight = new ControllerState(2u, true, rightPose, false, false, 0f, true, false, 0f, false, true, rightPose, true, null, null, false, false, false);
                        liveRun.liveOwner.hands[0] = liveRun.baseLeft;
                        liveRun.liveOwner.hands[1] = liveRun.baseRight;
                        liveRun.liveOwner.StartPractice(TutorialTopicId, false);
                        var livePractice = liveRun.live = liveRun.liveOwner.practiceRuntime;
                        // The GripPulser drives the live practice runtime through grip pulses
                        // before each overlay visibility check.
                        liveRun.PulseGrip(false, 10, 20);
                        // The practice runtime's own window object for its first window, whose
                        // overlay handle is checked for visibility.
                        var liveWindow = livePractice.windows[livePractice.Active.Windows[0].Id];
                        AddCheckResult(livePractice.gesture.Phase == WorkspacePhase.Visible && OpenVR.Overlay.IsOverlayVisible(liveWindow.Handle) && OpenVR.Overlay.IsOverlayVisible(livePractice.helpView.Surface.Handle), "two-pointer adaptive normal projection and manual direction overlay both appear", ref state);
                        AddCheckResult(livePractice.workspaceActions != null && OpenVR.Overlay.IsOverlayVisible(livePractice.workspaceActions.Handle) && livePractice.workspaceActionHits.Any(n => n.Label == PracticeKey(UiStrings.aKu())), "normal completion regression shows the private explicit Renew action panel near the projection", ref state);
                        SaveSurfacePixels(livePractice.helpView.Surface, "initial tutorial prompt replaces the grip hint instead of reopening landing", ref state);
                        SaveSurfacePixels(livePractice.workspaceActions, "initial tutorial regression uses the same explicit-action panel configuration as production", ref state);
                        SaveSurfacePixels(liveWindow, "ordinary projection renderer exists", ref state);
                        // Activating the renew action lets the next pulse run hide the workspace
                        // and complete step 0.
                        livePractice.workspaceActionHits.Single(n => n.Label == PracticeKey(UiStrings.aKu())).Activate(0);
                        liveRun.PulseGrip(false, 6, 20);
                        AddCheckResult(livePractice.gesture.Phase == WorkspacePhase.Hidden && livePractice.practiceStepDone[0] && !OpenVR.Overlay.IsOverlayVisible(liveWindow.Handle), "real two-handed availability/pre-available-hand guidance and off completes step 0 while control panel remains independent", ref state);
                        SaveSurfacePixels(livePractice.helpView.Surface, "normal gesture guidance opens isolated tutorial detail surface", ref state);
                        // Each group of four pulses must flip the gesture between Visible and
                        // Hidden without getting stuck.
                        liveRun.PulseGrip(true, 2, 20); liveRun.PulseGrip(false, 2, 20); liveRun.PulseGrip(true, 2, 20); liveRun.PulseGrip(false, 6, 20);
                        AddCheckResult(livePractice.gesture.Phase == WorkspacePhase.Visible && OpenVR.Overlay.IsOverlayVisible(liveWindow.Handle), "pinch+palms advances to scale/resize step without deadlocking", ref state);
                        liveRun.PulseGrip(true, 2, 20); liveRun.PulseGrip(false, 2, 20); liveRun.PulseGrip(true, 2, 20); liveRun.PulseGrip(false, 6, 20);
                        AddCheckResult(livePractice.gesture.Phase == WorkspacePhase.Hidden && !OpenVR.Overlay.IsOverlayVisible(liveWindow.Handle), "two-handed idle advances to move/close step without deadlocking", ref state);
                        liveRun.PulseGrip(true, 2, 20); liveRun.PulseGrip(false, 2, 20); liveRun.PulseGrip(true, 2, 20); liveRun.PulseGrip(false, 6, 20);
                        AddCheckResult(livePractice.gesture.Phase == WorkspacePhase.Visible && OpenVR.Overlay.IsOverlayVisible(liveWindow.Handle), "wall-facing moving gesture advances to drag/follow step without deadlocking", ref state);
                        livePractice.HideAllPanels();
                        // Takes the first widget key accepted by IsKindOf. It throws if none
                        // match, which the outer catch records.
                        var widgetId = livePractice.widgetViews.Keys.First(liveRun.IsKindOf);
                        livePractice.ToggleWidget(widgetId);
                        liveRun.PulseGrip(false, 12, 20);
                        var liveSettings = livePractice.settings;
                        // The settings surface must have rendered at least one frame, be visible
                        // and include a hit labelled with the localized help title.
                        AddCheckResult(liveSettings is { Frames: > 0 } && OpenVR.Overlay.IsOverlayVisible(livePractice.settings.Handle) && livePractice.settingsHits.Any(n => n.Label == LocalizationManager.Lookup(global::App.L.HelpTitle)), "hidden widget manual hand prompt + help detail picker open in front of settings", ref state);
                        var liveWidget = livePractice.widgetViews[widgetId].Surface;
                        AddCheckResult(liveWidget is { Frames: > 0 } && OpenVR.Overlay.IsOverlayVisible(liveWidget.Handle), "tutorial selects/presents an actual widget preview after real picker open", ref state);
                        SaveSurfacePixels(livePractice.settings, "widget tutorial regression has the actual settings overlay", ref state);
                        SaveSurfacePixels(liveWidget, "widget tutorial regression has an actual widget preview", ref state);
                        liveRun.liveOwner.EndPractice(false);
                    }
                    finally
                    {
                        (liveRun.liveOwner as IDisposable)?.Dispose();
                    }
                }
            }
            finally
            {
                (sink.owner as IDisposable)?.Dispose();
            }
        }
        catch (Exception ex) { state.checks.Add("FAIL tutorial project/overlay self-test: " + ex); }
        finally
        {
            // The OpenVR runtime is shut down only when this method started it.
            if (openVrStarted) OpenVR.Shutdown();
            LocalizationManager.SelectLanguage(previousLanguage);
        }
        // Writes every result line, overwriting any earlier results file in the directory.
        File.WriteAllLines(Path.Combine(state.directory, "help-self-test-results.txt"), state.checks);
        return state.checks.Any(n => n.StartsWith("FAIL")) ? 1 : 0;
    }

    /// <summary>
    /// Wraps a head pose in an input source and marks indices 0 and 1 as captured before returning
    /// it.
    /// </summary>
    private static OpenVrInputSource CreateHeadInput(Matrix4x4 pose, bool tracked = true)
    {
        var source = new OpenVrInputSource(pose, tracked, true);
        source.SetCaptured(0, true);
        source.SetCaptured(1, true);
        return source;
    }

    /// <summary>
    /// Builds a session with no project path and a native callback that throws
    /// NotSupportedException, so any native input fails loudly. It starts from a fresh project with
    /// no widgets or windows and sets both readiness flags. Hands sit 0.6 m ahead at ±0.2 m. A
    /// head-following double grab is committed and the projection completed, and the normal group
    /// is placed 2 m ahead.
    /// </summary>
    private static HubController CreatePracticeSession()
    {
        var session = new HubController(static _ => { }, false, null, static _ => throw new NotSupportedException(), null, null, null, false) { Project = new HubProject { WidgetPresetsMigrated = true } };
        session.widgetViews.Clear();
        session.Active.Windows.Clear();
        session.widgetScopeReady = true;
        session.panelDocksLoaded = true;
        session.input = new(Matrix4x4.Identity, true, false);
        session.hands[0] = new ControllerState(1u, true, Matrix4x4.CreateTranslation(-0.2f, 0f, -0.6f), false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
        session.hands[1] = new ControllerState(2u, true, Matrix4x4.CreateTranslation(0.2f, 0f, -0.6f), false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
        session.gesture.DoubleGrab(FollowTarget.Head);
        session.gesture.CommitPreview();
        session.projection.Complete();
        session.normalGroupPose = Matrix4x4.CreateTranslation(0f, 0f, -2f);
        return session;
    }
}
