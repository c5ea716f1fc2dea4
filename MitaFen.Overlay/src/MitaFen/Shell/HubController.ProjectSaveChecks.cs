/*
 * Self-checks that drive HubController through saving, stage layout, drag scaling and hand-panel
 * scenarios, each turning an observed state into a pass/fail entry. RunPersistenceChecks collects
 * entries in a BackupContext under an output directory and returns an exit code. The other
 * routines report through a caller-supplied check callback. RunStageChecks first calls
 * RunSelfChecks and RunEdgeChecks, then runs its own stage-height scenarios. Each scenario builds
 * its own controller inside a using block, so no controller state carries from one scenario to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Returns 1 if any step throws, after writing the exception text to a file in the output
    /// directory, or if any recorded entry matches the StartsWithPrefixB test. Otherwise it returns
    /// 0.
    /// </summary>
    internal static int RunPersistenceChecks(string outputDir)
    {
        BackupContext report = new BackupContext();
        report.directory = outputDir;
        // The directory must exist before the project file or the exception file is written into
        // it; creating an existing directory is harmless.
        Directory.CreateDirectory(report.directory);
        report.checks = new List<string>();
        try
        {
            // One gate is shared by two scenarios: defaultWrites counts writes from the pathless
            // host, and the event, written and writes fields serve the blocked-writer scenario.
            WriteGate gate = new WriteGate();
            gate.defaultWrites = 0;
            // Every write from this writer goes to CountDefaultWrite, so the check can require
            // that zero writes happened.
            using (SnapshotWriter idleWriter = new SnapshotWriter(gate.CountDefaultWrite))
            {
                using HubController pathlessHost = new HubController(DelegateCache.Instance.OnNoteA, false, null,
                    DelegateCache.Instance.OnNoteB, null, idleWriter, null, false);
                // Renaming makes the project differ from its saved state, yet a host built with a
                // null path must still refuse to save.
                pathlessHost.Active.Name = UiStrings.aFt();
                pathlessHost.TrySaveProject();
                // Stop waits up to 3000 ms so that a queued write would finish and show in the
                // counters before they are read.
                idleWriter.Stop(3000);
                report.AppendCheck(!pathlessHost.canSave && idleWriter.CurrentRevision == 0L && gate.defaultWrites == 0,
                    UiStrings.aFU());
            }

            string projectPath = Path.Combine(report.directory, UiStrings.aFu());
            using (HubController fileHost = new HubController(DelegateCache.Instance.OnNoteC, false, projectPath,
                DelegateCache.Instance.OnNoteD, null, null, null, false))
            {
                // The counter is only used by the counted host further down.
                RequestCounter counter = new RequestCounter();
                fileHost.SaveProject();
                // Backdating by two minutes makes a rewrite visible. The time is read back because
                // the file system may store it at coarser precision, and the later comparison
                // needs the stored value.
                DateTime writeTime = DateTime.UtcNow.AddMinutes(-2.0);
                File.SetLastWriteTimeUtc(projectPath, writeTime);
                writeTime = File.GetLastWriteTimeUtc(projectPath);
                // Saving an unchanged project must not touch the file, so its write time must
                // equal the backdated value.
                fileHost.SaveProject();
                report.AppendCheck(File.GetLastWriteTimeUtc(projectPath) == writeTime, UiStrings.aFV());
                // A real change must reach disk: reloading the file must show the new name on the
                // first workspace.
                fileHost.Active.Name = UiStrings.aFv();
                fileHost.SaveProject();
                report.AppendCheck(ProjectStore.Load(projectPath).Workspaces[0].Name == UiStrings.aFv(), UiStrings.aFW());
                // Puts the backdated write time back on the file before the counted host opens it.
                File.SetLastWriteTimeUtc(projectPath, writeTime);
                // Reset the counter before a new writer is wired to CountRequest.
                counter.requests = 0;
                using SnapshotWriter oo = new SnapshotWriter(counter.CountRequest);
                using HubController countedHost = new HubController(DelegateCache.Instance.OnNoteE, false, projectPath,
                    DelegateCache.Instance.OnNoteF, null, oo, null, false);
                // Recording the current serialization as the saved snapshot marks the host as
                // clean. SaveProject must then neither advance the writer's revision nor call its
                // callback.
                countedHost.savedSnapshot = countedHost.SerializeProject();
                countedHost.SaveProject();
                report.AppendCheck(oo.CurrentRevision == 0L && counter.requests == 0, UiStrings.aFw());
            }

            // Two events coordinate with gate.WriteAndWait: the check waits for started, and
            // release is set only after the host is disposed, so a write is in flight during
            // Dispose.
            using (gate.started = new ManualResetEventSlim())
            using (gate.release = new ManualResetEventSlim())
            {
                // Clear the recorded content and the write count before the gated writer can run.
                gate.written = UiStrings.Bx();
                gate.writes = 0;
                using (SnapshotWriter gatedWriter = new SnapshotWriter(gate.WriteAndWait))
                {
                    using HubController blockedHost = new HubController(DelegateCache.Instance.OnNoteG, false,
                        Path.Combine(report.directory, UiStrings.xy()), DelegateCache.Instance.OnNoteH, null, gatedWriter, null, false);
                    // Enable persistence and record the clean baseline, so that the following
                    // rename is the only pending change.
                    blockedHost.persist = true;
                    blockedHost.savedSnapshot = blockedHost.SerializeProject();
                    // Keep the original name; it is put back while the first write is still
                    // blocked.
                    string name = blockedHost.Active.Name;
                    blockedHost.Active.Name = UiStrings.aFX();
                    blockedHost.SaveProject();
                    // started must be signaled within 3000 ms, which shows the rename reached the
                    // writer.
                    report.AppendCheck(gate.started.Wait(3000), UiStrings.aFx());
                    // The revert happens before Dispose. The final check expects the last recorded
                    // content to carry this original name, so the revert must reach the writer
                    // after the blocked write.
                    blockedHost.Active.Name = name;
                    try
                    {
                        // The finally block sets release even if Dispose throws; otherwise the
                        // writer stays blocked and Stop times out.
                        blockedHost.Dispose();
                    }
                    finally
                    {
                        gate.release.Set();
                    }
                    // Stop reports whether the writer drained within 3000 ms, after the release.
                    report.AppendCheck(gatedWriter.Stop(3000), UiStrings.aFY());
                    report.AppendCheck(JsonSerializer.Deserialize<HubProject>(gate.written)!.Workspaces[0].Name == name,
                        UiStrings.aFy());
                }
                // Editor checks from the extension panel append to the same report.
                ExtensionManagerPanel.VerifyEditorBehavior(report.AppendCheck);
            }
        }
        catch (Exception ex)
        {
            // The full exception text goes to a file, because no check entry records the failure.
            File.WriteAllText(Path.Combine(report.directory, UiStrings.GB()), ex.ToString());
            return 1;
        }
        // The exit code is the result of this prefix test over all recorded entries.
        return report.checks.Any(DelegateCache.Instance.StartsWithPrefixB) ? 1 : 0;
    }

    /// <summary>
    /// Puts eight windows in stage mode and checks, for each of the four edges, shelf placement,
    /// scrolling and visibility. Then it checks two-hand stage scaling and edge snapping during
    /// drags.
    /// </summary>
    internal static void RunLayoutChecks(Action<bool, string> check)
    {
        // The scenario holds the host and the pointer target that ResolveTarget returns to
        // ProcessHands.
        LayoutScenario scenario = new LayoutScenario();
        using HubController hub = new HubController(DelegateCache.Instance.OnNoteI, false, null,
            DelegateCache.Instance.OnNoteJ, null, null, null, false);
        scenario.host = hub;
        // A fresh project replaces whatever the pathless constructor set up.
        hub.Project = new HubProject();
        // Windows are 800 wide and alternate between 450 high at even indices and 600 high at odd
        // ones, so the shelf has mixed aspects.
        for (int i = 0; i < 8; i++)
            hub.Active.Add(new HubWindow { Name = UiStrings.aFZ() + i, Width = 800, Height = i % 2 == 0 ? 450 : 600 });
        hub.Active.StageMode = true;
        hub.groupPose = Matrix4x4.Identity;
        // Baseline offset translation; changing the edge must move it by less than 0.001.
        Vector3 translation = hub.GetWorkspaceOffsetPose().Translation;
        for (int i = 0; i < 4; i++)
        {
            // The probe tests each window against the shelf bounds captured for the current edge.
            EdgeProbe probe = new EdgeProbe();
            probe.resolver = scenario;
            hub.SetStageEdge(i);
            probe.shelf = hub.GetStageBounds();
            Rect rect = hub.GetWindowDisplayRect(hub.GetStageWindow());
            // The shelf must not overlap the stage window's display rect.
            check.Invoke(!probe.shelf.IntersectsWith(rect), UiStrings.aFz() + i);
            check.Invoke(Vector3.Distance(translation, hub.GetWorkspaceOffsetPose().Translation) < 0.001,
                UiStrings.afA() + i);
            check.Invoke(hub.GetStageMaxScroll() > 0.0, UiStrings.afa() + i);
            // Scrolling the active workspace to its maximum offset must leave the last presented
            // window visible, and every visible window on the shelf.
            hub.stageOffsets[hub.Active.Id] = hub.GetStageMaxScroll();
            check.Invoke(hub.HasVisibleArea(hub.GetPresentedWindows().Last()), UiStrings.afB() + i);
            check.Invoke(hub.GetPresentedWindows().Where(hub.HasVisibleArea).All(probe.IsOnShelf),
                UiStrings.afb() + i);
        }
        // The loop ends on edge 3. A JSON round trip must then keep that edge and the 1.6 preview
        // scale.
        hub.SetStagePreviewScale(1.6);
        Workspace reloaded = JsonSerializer.Deserialize<Workspace>(
            JsonSerializer.Serialize(hub.Active))!;
        check.Invoke(reloaded.StageListEdge == 3 && Math.Abs(reloaded.StagePreviewScale - 1.6) < .001,
            UiStrings.afC());

        // Both hands are valid and posed one unit along z, ready for a two-hand gesture.
        hub.hands[0] = new ControllerState(1, true, Matrix4x4.CreateTranslation(0, 0, 1), true, false, 0, true, false,
            0, false, true, null, true, null, null, false, false, false);
        hub.hands[1] = new ControllerState(2, true, Matrix4x4.CreateTranslation(0, 0, 1), true, false, 0, true, false,
            0, false, true, null, true, null, null, false, false, false);
        // Hand 0 starts a workspace drag whose start time is pushed far into the past.
        hub.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
        hub.dragStartedAt = -1000;
        scenario.target = new PointerHit(UiStrings.WindowHit(), null, new Vector2(.5f), 1, hub.GetPresentedWindows()[0]);
        // Hand 1 pointing at the first presented window, or at the stage window, must count as
        // engaged.
        check.Invoke(hub.HandEngagedBy(1, scenario.target), UiStrings.afc());
        check.Invoke(hub.HandEngagedBy(1, new PointerHit(UiStrings.WindowHit(), null, new Vector2(.5f), 1, hub.GetStageWindow())),
            UiStrings.afD());
        // Clearing waitForRelease lets ProcessHands act on both hands at once.
        hub.waitForRelease[0] = hub.waitForRelease[1] = false;
        // With hand 1 on a window during hand 0's drag, the drag must become a stage-scale drag
        // anchored on hand 0.
        hub.ProcessHands(0, scenario.ResolveTarget, true);
        check.Invoke(hub.dragKind == UiStrings.StageScaleDragKind() && hub.anchorHand == 0, UiStrings.afE());
        double scale = hub.Active.StagePreviewScale;
        // A call at time 0 sets the baseline. Scrolling the anchor hand must leave the scale
        // alone, while hand 1 scrolling by -1 must shrink it.
        hub.AdvanceDragScale(0);
        hub.hands[0] = hub.hands[0] with { Scroll = 1 };
        hub.AdvanceDragScale(100);
        check.Invoke(hub.Active.StagePreviewScale == scale, UiStrings.afe());
        hub.hands[1] = hub.hands[1] with { Scroll = -1 };
        hub.AdvanceDragScale(200);
        check.Invoke(hub.Active.StagePreviewScale < scale, UiStrings.afF());
        Rect before = hub.GetStageFocusRect();
        // The target point is the focus rect's horizontal centre and top edge. Y is negated to
        // turn rect coordinates into pose space, and dividing by WorkspaceUnits converts to pose
        // units at depth 1.
        Matrix4x4 val = MatrixMath.Translate(hub.groupPose, (float)(before.X + before.Width / 2) / hub.WorkspaceUnits,
            (float)(0 - before.Top) / hub.WorkspaceUnits, 1f);
        // A hand at the top of the focus rect must snap the stage to edge 0.
        hub.SnapStageEdge(hub.hands[1] with { Pose = val });
        check.Invoke(hub.StageEdge == 0, UiStrings.aff());
        // Finishing this drag must restore both the original preview scale and edge 3.
        hub.FinishDrag();
        check.Invoke(hub.Active.StagePreviewScale == scale && hub.StageEdge == 3,
            UiStrings.afG());
        hub.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
        hub.dragStartedAt = -1000;
        // In a second workspace drag, an edge change made while hand 1 holds a target must survive
        // EndDrag. The drag must then revert to hand 0's workspace drag with no anchor hand.
        hub.TryBeginDragTarget(1, scenario.target);
        hub.SetStageEdge(1);
        hub.EndDrag();
        check.Invoke(hub.StageEdge == 1 && hub.dragKind == UiStrings.WorkspaceDrag() && hub.dragHand == 0
            && hub.anchorHand < 0, UiStrings.afg());
        hub.FinishDrag();
    }

    /// <summary>
    /// The stage window must keep one reference height across window switches, fit commands,
    /// transient scaling, detaching and returning, hiding and serialization, and none of these may
    /// alter the stored window frames.
    /// </summary>
    private static void RunStageChecks(Action<bool, string> check, Action<BitmapSource, string> capture)
    {
        RunSelfChecks(check);
        RunEdgeChecks(check, capture);
        using (HubController hub = CreatePracticeSession())
        {
            (double, double)[] array =
            [
                (SettingsSwitchDuration, 180),
                (180, 600),
                (720, 120)
            ];
            for (int i = 0; i < array.Length; i++)
                hub.Active.Add(new HubWindow { Width = array[i].Item1, Height = array[i].Item2 });
            // Baseline JSON of the window frames; stage operations must leave it byte-identical.
            string text = JsonSerializer.Serialize(hub.Active.Windows);
            hub.SetStageMode(true);
            // The first stage window's display height becomes the reference. For example, the
            // 720x120 window must show at this height with width six times it.
            Rect stageRect = hub.GetWindowDisplayRect(hub.GetStageWindow());
            double height = stageRect.Height;
            Vector3 translation = hub.GetWorkspaceOffsetPose().Translation;
            foreach (HubWindow window2 in hub.Active.Windows)
            {
                hub.EnterStageWithWindow(window2);
                Rect rect = hub.GetWindowDisplayRect(window2);
                check.Invoke(Math.Abs(rect.Height - height) < 1E-06
                    && Math.Abs(rect.Width / rect.Height - window2.Width / window2.Height) < 1E-06,
                    UiStrings.afH() + window2.Width + UiStrings.afh() + window2.Height);
                check.Invoke(Vector3.Distance(translation, hub.GetWorkspaceOffsetPose().Translation) < 1E-05f,
                    UiStrings.afI());
            }
            // Fitting the stage window must not rewrite its stored frame.
            hub.selected = hub.GetStageWindow();
            hub.FitSelectedWindow(1.1);
            hub.FitSelectedWindowAspect();
            check.Invoke(JsonSerializer.Serialize(hub.Active.Windows) == text,
                UiStrings.afi());
            // Hand 0 grips with its stick bound. Scrolling during the workspace drag must enlarge
            // Active.Scale and the shown stage height, but not StageHeight or the frames.
            hub.input = CreateHeadInput(Matrix4x4.Identity, true);
            hub.hands[0] = hub.hands[0] with
            {
                Grip = true,
                Scroll = 0,
                StickBound = true
            };
            hub.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
            hub.AdvanceDragScale(1000);
            double num = height / hub.WorkspaceUnits;
            hub.hands[0] = hub.hands[0] with { Scroll = 1 };
            hub.AdvanceDragScale(1100);
            check.Invoke(hub.Active.Scale > 1.0
                && hub.GetWindowDisplayRect(hub.GetStageWindow()).Height / hub.WorkspaceUnits > num
                && hub.Active.StageHeight == height
                && JsonSerializer.Serialize(hub.Active.Windows) == text,
                UiStrings.afJ());
            // Scale is only transient: finishing the drag must return it to 1.
            hub.FinishDrag();
            check.Invoke(hub.Active.Scale == 1.0, UiStrings.afj());
            HubWindow window = hub.GetStageWindow();
            // Extracting the stage window produces a detached workspace that must keep
            // StageHeight.
            ContentWindowTransaction placementTransaction = new ContentWindowTransaction(hub.Active, window.Id);
            check.Invoke(placementTransaction.TryExtract(hub.Active, new ContentWindowPlacement(), out Workspace detached)
                && detached.StageHeight == height, UiStrings.afK());
            // After swapping in the detached workspace, another window takes the stage but keeps
            // the reference height.
            hub.Project.Workspaces[0] = detached;
            check.Invoke((object)hub.GetStageWindow() != window
                && hub.GetWindowDisplayRect(hub.GetStageWindow()).Height == height,
                UiStrings.afk());
            // Returning the window must make it the stage window again at the same height.
            check.Invoke(hub.TryReturnContentWindow(window.Id) && hub.GetStageWindow().Id == window.Id
                && hub.GetWindowDisplayRect(hub.GetStageWindow()).Height == height,
                UiStrings.afL());
            HubWindow hubWindow = hub.GetStageWindow();
            // Hiding the stage window must not change the height it reports; visibility is
            // restored right after.
            hubWindow.Visible = false;
            check.Invoke(hub.GetWindowDisplayRect(hub.GetStageWindow()).Height == height,
                UiStrings.afl());
            hubWindow.Visible = true;
            Workspace workspace = JsonSerializer.Deserialize<Workspace>(
                JsonSerializer.Serialize(hub.Active))!;
            check.Invoke(workspace.StageHeight == height, UiStrings.afM());
            // The hand panel is opened and updated once, and the mini workspace scale is recorded.
            // Switching stage windows must not change that scale.
            hub.OpenOrMoveHandPanel(UiStrings.FrameWindow(), 0);
            hub.UpdateHandPanels(2000.0, false);
            float num2 = hub.MiniWorkspaceScale;
            foreach (HubWindow window3 in hub.Active.Windows)
            {
                hub.EnterStageWithWindow(window3);
                check.Invoke(Math.Abs(hub.MiniWorkspaceScale - num2) < 1E-06,
                    UiStrings.afm());
            }
            // Showing the toolbar over the tall 180x600 window must keep the reference height.
            hub.EnterStageWithWindow(hub.Active.Windows[1]);
            hub.ShowWindowToolbar(UiStrings.FrameWindow(), null);
            check.Invoke(hub.Active.StageHeight == height
                && hub.GetWindowDisplayRect(hub.GetStageWindow()).Height == height,
                UiStrings.afN());
            // Leaving stage mode must restore the frames exactly.
            hub.SetStageMode(false);
            check.Invoke(JsonSerializer.Serialize(hub.Active.Windows) == text,
                UiStrings.afn());
            // A second session sets StageWindowId directly to the 180x600 window. Metrics must
            // report 600, and must still report 600 after the 400x240 window takes the stage.
            using (HubController doc = CreatePracticeSession())
            {
                doc.Active.StageMode = true;
                doc.Active.Add(new HubWindow { Width = 400, Height = 240 });
                doc.Active.Add(new HubWindow { Width = 180, Height = 600 });
                doc.Active.StageWindowId = doc.Active.Windows[1].Id;
                double height2 = doc.GetStageMetrics().Item2;
                doc.EnterStageWithWindow(doc.Active.Windows[0]);
                check.Invoke(height2 == 600 && doc.GetStageMetrics().Item2 == 600,
                    UiStrings.afO());
            }
        }
    }

    /// <summary>
    /// For each edge, five windows of mixed aspect must share the stage extent, keep their aspect
    /// and not overlap neighbours. Scrolling, hand-panel auto-hide and edge switching are then
    /// checked.
    /// </summary>
    private static void RunEdgeChecks(Action<bool, string> check, Action<BitmapSource, string> capture)
    {
        int[] array = [0, 1, 2, 3];
        for (int i = 0; i < array.Length; i++)
        {
            EdgeCase func = new EdgeCase();
            func.edge = array[i];
            EdgeRun run = new EdgeRun();
            run.edgeInfo = func;
            using HubController r = CreatePracticeSession();
            run.host = r;
            (double, double)[] array2 =
            [
                (SettingsSwitchDuration, 180),
                (180, 420),
                (560, 180),
                (240, 240),
                (1200, 180)
            ];
            for (int j = 0; j < array2.Length; j++)
                r.Active.Add(new HubWindow { Name = UiStrings.afo() + r.Active.Windows.Count, Width = array2[j].Item1, Height = array2[j].Item2 });
            string frames = JsonSerializer.Serialize(r.Active.Windows);
            r.SetStageMode(true);
            r.SetStageEdge(func.edge);
            HubWindow[] all = r.GetPresentedWindows();
            Rect[] rects = all.Select(r.GetWindowDisplayRect).ToArray();
            // The midpoint maths below places the shelf above the stage window for edge 0, below
            // for 1, left for 2 and right for 3.
            check.Invoke(rects.All(run.HasMatchingExtent),
                UiStrings.afP() + (func.edge < 2 ? UiStrings.sM() : UiStrings.sl()) + UiStrings.afp() + func.edge);
            check.Invoke(all.All(run.HasMatchingAspect), UiStrings.afQ() + func.edge);
            // Each adjacent pair of display rects must be separated.
            check.Invoke(rects.Zip(rects.Skip(1)).All(func.IsSeparated),
                UiStrings.afq() + func.edge);
            // Only edge 0 renders a mini-map. With scale 1.8 and a 16-pixel margin per side, a
            // 500x300 union gives a ceil(932) by ceil(572) bitmap.
            if (func.edge == 0)
            {
                Rect bounds = r.GetStageUnionRect();
                const double scale = 1.8;
                int width = (int)Math.Ceiling(bounds.Width * scale + 32), height = (int)Math.Ceiling(bounds.Height * scale + 32);
                HudPainter miniMap = new HudPainter(width, height, false, null, false, 2, null, null, UiStrings.Bx(), 0, r.theme);
                miniMap.DrawRoundedFrame(UiStrings.afR(), r.theme.Palette.StrongBorder, null);
                foreach (HubWindow item in r.Active.Windows)
                {
                    Rect source = r.GetVisibleWindowRect(item);
                    // Windows with no visible rect are not drawn.
                    if (source.IsEmpty) continue;
                    // Positions are taken relative to the union's origin, scaled, then shifted by
                    // the margin.
                    Rect rect3 = new Rect(16 + (source.X - bounds.X) * scale,
                        16 + (source.Y - bounds.Y) * scale,
                        source.Width * scale, source.Height * scale);
                    miniMap.DrawFocusOutline(rect3, (object)item == r.GetStageWindow(), 1, 2.0);
                    miniMap.DrawTextInRect(item.Name + UiStrings.ib() + item.Width + UiStrings.FO() + item.Height,
                        rect3, OpacityPaddingX, null, TextAlignment.Left, true, false);
                }
                capture.Invoke(miniMap.RenderBitmap(), UiStrings.afr());
            }
            // At maximum scroll the last window must be visible and lie wholly inside the stage
            // bounds.
            r.stageOffsets[r.Active.Id] = r.GetStageMaxScroll();
            check.Invoke(r.HasVisibleArea(all[all.Length - 1]) && r.GetStageBounds().Contains(r.GetVisibleWindowRect(all[all.Length - 1])),
                UiStrings.afS() + func.edge);
            r.OpenOrMoveHandPanel(UiStrings.FrameWindow(), 0);
            HandPanelBinding handBinding = r.FindHandPanel(UiStrings.FrameWindow());
            // Auto-hide is on and reveal-in-view off, so visibility depends only on hand presence
            // and timing.
            handBinding.AutoHide = true;
            handBinding.RevealInView = false;
            Rect selectedWorkspaceRect = r.GetWindowDisplayRect(r.GetStageWindow()), fromWorkspaceRect = r.GetStageBounds();
            // For side edges the hand goes midway between shelf and stage window on the
            // perpendicular axis, and at the stage window's centre on the other.
            double workspaceCenterX = func.edge == 2
                    ? (fromWorkspaceRect.Right + selectedWorkspaceRect.Left) / 2 : func.edge == 3
                    ? (selectedWorkspaceRect.Right + fromWorkspaceRect.Left) / 2
                    : selectedWorkspaceRect.X + selectedWorkspaceRect.Width / 2;
            double workspaceCenterY = func.edge == 0
                    ? (fromWorkspaceRect.Bottom + selectedWorkspaceRect.Top) / 2 : func.edge == 1
                    ? (selectedWorkspaceRect.Bottom + fromWorkspaceRect.Top) / 2
                    : selectedWorkspaceRect.Y + selectedWorkspaceRect.Height / 2;
            // Y is negated for pose space; the hand sits at depth 0.3.
            r.hands[1] = r.hands[1] with { Pose = MatrixMath.Translate(r.groupPose, (float)workspaceCenterX / r.WorkspaceUnits,
                (float)(0 - workspaceCenterY) / r.WorkspaceUnits, .3f) };
            r.UpdateHandPanels(1000d, false);
            check.Invoke(r.IsTargetShown(UiStrings.FrameWindow()) && r.IsHandOverPanel(UiStrings.FrameWindow(), r.handWorkspaceView, false),
                UiStrings.afs() + func.edge);
            // The hand is lost at time 1100. The panel must still show 2999 ms later at time 4099
            // and while the hand returns at 4100.
            r.hands[1] = r.hands[1] with { Valid = false };
            r.UpdateHandPanels(1100d, false);
            r.UpdateHandPanels(4099d, false);
            check.Invoke(r.IsTargetShown(UiStrings.FrameWindow()), UiStrings.afT() + func.edge);
            r.hands[1] = r.hands[1] with { Valid = true };
            r.UpdateHandPanels(4100d, false);
            check.Invoke(r.IsTargetShown(UiStrings.FrameWindow()), UiStrings.aft() + func.edge);
            // Lost again at time 4200, the panel must be hidden 3000 ms later.
            r.hands[1] = r.hands[1] with { Valid = false };
            r.UpdateHandPanels(4200d, false); r.UpdateHandPanels(7200d, false);
            check.Invoke(!r.IsTargetShown(UiStrings.FrameWindow()), UiStrings.afU() + func.edge);
            r.ShowWindowToolbar(UiStrings.FrameWindow(), null);
            // Switching to edge 3 after showing the toolbar must keep the frames and the offset
            // translation.
            Matrix4x4 groupPose = r.GetWorkspaceOffsetPose();
            r.SetStageEdge(3);
            check.Invoke(JsonSerializer.Serialize(r.Active.Windows) == frames
                && Vector3.Distance(groupPose.Translation, r.GetWorkspaceOffsetPose().Translation) < .001f,
                UiStrings.afu() + func.edge);
        }
    }
}
