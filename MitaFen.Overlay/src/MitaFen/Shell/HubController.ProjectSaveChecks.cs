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
    internal static int RunPersistenceChecks(string fa)
    {
        BackupContext report = new BackupContext();
        report.directory = fa;
        Directory.CreateDirectory(report.directory);
        report.checks = new List<string>();
        try
        {
            WriteGate gate = new WriteGate();
            gate.defaultWrites = 0;
            // This controller has no project path. Even after a rename, saving must not enable
            // canSave, bump the revision or call the write callback.
            using (SnapshotWriter fc = new SnapshotWriter(gate.CountDefaultWrite))
            {
                using HubController fd = new HubController(DelegateCache.Instance.OnNoteA, false, null,
                    DelegateCache.Instance.OnNoteB, null, fc, null, false);
                fd.Active.Name = UiStrings.aFt();
                fd.TrySaveProject();
                // Stop waits up to 3000 ms, so a queued write would have happened before the
                // counters are read.
                fc.Stop(3000);
                report.AppendCheck(!fd.canSave && fc.CurrentRevision == 0L && gate.defaultWrites == 0,
                    UiStrings.aFU());
            }

            string fd2 = Path.Combine(report.directory, UiStrings.aFu());
            using (HubController fe = new HubController(DelegateCache.Instance.OnNoteC, false, fd2,
                DelegateCache.Instance.OnNoteD, null, null, null, false))
            {
                RequestCounter counter = new RequestCounter();
                // This first save creates the file; SetLastWriteTimeUtc below needs it to exist.
                fe.SaveProject();
                // The file is backdated two minutes and the stored time is read back. The
                // comparison then uses the value the file system actually kept, not the requested
                // DateTime.
                DateTime fd3 = DateTime.UtcNow.AddMinutes(-2.0);
                File.SetLastWriteTimeUtc(fd2, fd3);
                fd3 = File.GetLastWriteTimeUtc(fd2);
                // Saving with no change must leave the backdated timestamp untouched, proving an
                // unchanged project is not rewritten.
                fe.SaveProject();
                report.AppendCheck(File.GetLastWriteTimeUtc(fd2) == fd3, UiStrings.aFV());
                fe.Active.Name = UiStrings.aFv();
                fe.SaveProject();
                report.AppendCheck(ProjectStore.Load(fd2).Workspaces[0].Name == UiStrings.aFv(), UiStrings.aFW());
                File.SetLastWriteTimeUtc(fd2, fd3);
                counter.requests = 0;
                using SnapshotWriter oo = new SnapshotWriter(counter.CountRequest);
                using HubController fg = new HubController(DelegateCache.Instance.OnNoteE, false, fd2,
                    DelegateCache.Instance.OnNoteF, null, oo, null, false);
                // Once savedSnapshot is assigned, a save with no change must not reach the writer:
                // revision stays 0 and no request is counted.
                fg.savedSnapshot = fg.SerializeProject();
                fg.SaveProject();
                report.AppendCheck(oo.CurrentRevision == 0L && counter.requests == 0, UiStrings.aFw());
            }

            // The writer callback blocks inside its write until release is set, so the rename back
            // below happens while a write of the renamed state is still in flight.
            using (gate.started = new ManualResetEventSlim())
            using (gate.release = new ManualResetEventSlim())
            {
                gate.written = UiStrings.Bx();
                gate.writes = 0;
                using (SnapshotWriter fi = new SnapshotWriter(gate.WriteAndWait))
                {
                    using HubController fj = new HubController(DelegateCache.Instance.OnNoteG, false,
                        Path.Combine(report.directory, UiStrings.xy()), DelegateCache.Instance.OnNoteH, null, fi, null, false);
                    fj.persist = true;
                    fj.savedSnapshot = fj.SerializeProject();
                    string name = fj.Active.Name;
                    fj.Active.Name = UiStrings.aFX();
                    fj.SaveProject();
                    report.AppendCheck(gate.started.Wait(3000), UiStrings.aFx());
                    fj.Active.Name = name;
                    // Release sits in finally so the blocked writer is freed even if Dispose
                    // throws; otherwise Stop below would time out.
                    try
                    {
                        fj.Dispose();
                    }
                    finally
                    {
                        gate.release.Set();
                    }
                    report.AppendCheck(fi.Stop(3000), UiStrings.aFY());
                    // The last JSON handed to the writer must carry the restored name. The revert
                    // made after the first write began has to be flushed by Dispose, not lost
                    // behind the in-flight write.
                    report.AppendCheck(JsonSerializer.Deserialize<HubProject>(gate.written)!.Workspaces[0].Name == name,
                        UiStrings.aFy());
                }
                ExtensionManagerPanel.VerifyEditorBehavior(report.AppendCheck);
            }
        }
        catch (Exception ex)
        {
            // The exception text goes to a file in the report directory, and the run counts as
            // failed.
            File.WriteAllText(Path.Combine(report.directory, UiStrings.GB()), ex.ToString());
            return 1;
        }
        // The result is 1 if any recorded check line matches the predicate, otherwise 0.
        return report.checks.Any(DelegateCache.Instance.StartsWithPrefixB) ? 1 : 0;
    }

    internal static void RunLayoutChecks(Action<bool, string> fa)
    {
        LayoutScenario scenario = new LayoutScenario();
        using HubController fb = new HubController(DelegateCache.Instance.OnNoteI, false, null,
            DelegateCache.Instance.OnNoteJ, null, null, null, false);
        scenario.host = fb;
        fb.Project = new HubProject();
        for (int i = 0; i < 8; i++)
            fb.Active.Add(new HubWindow { Name = UiStrings.aFZ() + i, Width = 800, Height = i % 2 == 0 ? 450 : 600 });
        fb.Active.StageMode = true;
        fb.groupPose = Matrix4x4.Identity;
        Vector3 translation = fb.GetWorkspaceOffsetPose().Translation;
        for (int i = 0; i < 4; i++)
        {
            EdgeProbe probe = new EdgeProbe();
            probe.resolver = scenario;
            fb.SetStageEdge(i);
            probe.shelf = fb.GetStageBounds();
            Rect rect = fb.GetWindowDisplayRect(fb.GetStageWindow());
            fa.Invoke(!probe.shelf.IntersectsWith(rect), UiStrings.aFz() + i);
            fa.Invoke(Vector3.Distance(translation, fb.GetWorkspaceOffsetPose().Translation) < 0.001,
                UiStrings.afA() + i);
            fa.Invoke(fb.GetStageMaxScroll() > 0.0, UiStrings.afa() + i);
            // The offset is left at the maximum, so later edges start scrolled to the end.
            fb.stageOffsets[fb.Active.Id] = fb.GetStageMaxScroll();
            // At the maximum offset the last presented window must be hidden, and every hidden
            // window must lie on the shelf.
            fa.Invoke(fb.HasVisibleArea(fb.GetPresentedWindows().Last()), UiStrings.afB() + i);
            fa.Invoke(fb.GetPresentedWindows().Where(fb.HasVisibleArea).All(probe.IsOnShelf),
                UiStrings.afb() + i);
        }
        fb.SetStagePreviewScale(1.6);
        Workspace reloaded = JsonSerializer.Deserialize<Workspace>(
            JsonSerializer.Serialize(fb.Active))!;
        // The loop ended on edge 3, so the round trip must keep edge 3 and the 1.6 preview scale.
        fa.Invoke(reloaded.StageListEdge == 3 && Math.Abs(reloaded.StagePreviewScale - 1.6) < .001,
            UiStrings.afC());

        fb.hands[0] = new ControllerState(1, true, Matrix4x4.CreateTranslation(0, 0, 1), true, false, 0, true, false,
            0, false, true, null, true, null, null, false, false, false);
        fb.hands[1] = new ControllerState(2, true, Matrix4x4.CreateTranslation(0, 0, 1), true, false, 0, true, false,
            0, false, true, null, true, null, null, false, false, false);
        fb.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
        // The drag start is put at -1000, well before the 0 to 200 timestamps used below.
        fb.dragStartedAt = -1000;
        scenario.target = new PointerHit(UiStrings.WindowHit(), null, new Vector2(.5f), 1, fb.GetPresentedWindows()[0]);
        fa.Invoke(fb.HandEngagedBy(1, scenario.target), UiStrings.afc());
        fa.Invoke(fb.HandEngagedBy(1, new PointerHit(UiStrings.WindowHit(), null, new Vector2(.5f), 1, fb.GetStageWindow())),
            UiStrings.afD());
        fb.waitForRelease[0] = fb.waitForRelease[1] = false;
        fb.ProcessHands(0, scenario.ResolveTarget, true);
        fa.Invoke(fb.dragKind == UiStrings.StageScaleDragKind() && fb.anchorHand == 0, UiStrings.afE());
        double scale = fb.Active.StagePreviewScale;
        fb.AdvanceDragScale(0);
        fb.hands[0] = fb.hands[0] with { Scroll = 1 };
        // Scroll on the anchor hand alone must not change the scale.
        fb.AdvanceDragScale(100);
        fa.Invoke(fb.Active.StagePreviewScale == scale, UiStrings.afe());
        fb.hands[1] = fb.hands[1] with { Scroll = -1 };
        // With the hands scrolling in opposite directions, the preview scale must shrink.
        fb.AdvanceDragScale(200);
        fa.Invoke(fb.Active.StagePreviewScale < scale, UiStrings.afF());
        Rect before = fb.GetStageFocusRect();
        // The second hand is moved to the top centre of the focus rect so the snap picks edge 0.
        Matrix4x4 val = MatrixMath.Translate(fb.groupPose, (float)(before.X + before.Width / 2) / fb.WorkspaceUnits,
            (float)(0 - before.Top) / fb.WorkspaceUnits, 1f);
        fb.SnapStageEdge(fb.hands[1] with { Pose = val });
        fa.Invoke(fb.StageEdge == 0, UiStrings.aff());
        fb.FinishDrag();
        // FinishDrag reverts the preview scale and the edge changed during the two-hand drag, back
        // to edge 3 from the loop.
        fa.Invoke(fb.Active.StagePreviewScale == scale && fb.StageEdge == 3,
            UiStrings.afG());
        fb.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
        fb.dragStartedAt = -1000;
        fb.TryBeginDragTarget(1, scenario.target);
        fb.SetStageEdge(1);
        // After EndDrag, the edge set mid-drag stays. The drag is back to the single-hand kind on
        // hand 0 with no anchor.
        fb.EndDrag();
        fa.Invoke(fb.StageEdge == 1 && fb.dragKind == UiStrings.WorkspaceDrag() && fb.dragHand == 0
            && fb.anchorHand < 0, UiStrings.afg());
        fb.FinishDrag();
    }

    private static void RunStageChecks(Action<bool, string> fa, Action<BitmapSource, string> fb)
    {
        RunSelfChecks(fa);
        RunEdgeChecks(fa, fb);
        using (HubController fc = CreatePracticeSession())
        {
            (double, double)[] array =
            [
                (SettingsSwitchDuration, 180),
                (180, 600),
                (720, 120)
            ];
            for (int i = 0; i < array.Length; i++)
                fc.Active.Add(new HubWindow { Width = array[i].Item1, Height = array[i].Item2 });
            string text = JsonSerializer.Serialize(fc.Active.Windows);
            fc.SetStageMode(true);
            Rect fd = fc.GetWindowDisplayRect(fc.GetStageWindow());
            double height = fd.Height;
            Vector3 translation = fc.GetWorkspaceOffsetPose().Translation;
            foreach (HubWindow window2 in fc.Active.Windows)
            {
                fc.EnterStageWithWindow(window2);
                Rect rect = fc.GetWindowDisplayRect(window2);
                // Every window entered on stage gets the same display height and keeps its own
                // aspect ratio, without moving the workspace.
                fa.Invoke(Math.Abs(rect.Height - height) < 1E-06
                    && Math.Abs(rect.Width / rect.Height - window2.Width / window2.Height) < 1E-06,
                    UiStrings.afH() + window2.Width + UiStrings.afh() + window2.Height);
                fa.Invoke(Vector3.Distance(translation, fc.GetWorkspaceOffsetPose().Translation) < 1E-05f,
                    UiStrings.afI());
            }
            fc.selected = fc.GetStageWindow();
            fc.FitSelectedWindow(1.1);
            fc.FitSelectedWindowAspect();
            // Fitting the selected window must not change the stored window frames.
            fa.Invoke(JsonSerializer.Serialize(fc.Active.Windows) == text,
                UiStrings.afi());
            fc.input = CreateHeadInput(Matrix4x4.Identity, true);
            fc.hands[0] = fc.hands[0] with
            {
                Grip = true,
                Scroll = 0,
                StickBound = true
            };
            fc.BeginDrag(0, UiStrings.WorkspaceDrag(), null);
            fc.AdvanceDragScale(1000);
            double num = height / fc.WorkspaceUnits;
            fc.hands[0] = fc.hands[0] with { Scroll = 1 };
            fc.AdvanceDragScale(1100);
            // Grip scroll raises Scale and the displayed height, but StageHeight and the stored
            // frames stay as they were.
            fa.Invoke(fc.Active.Scale > 1.0
                && fc.GetWindowDisplayRect(fc.GetStageWindow()).Height / fc.WorkspaceUnits > num
                && fc.Active.StageHeight == height
                && JsonSerializer.Serialize(fc.Active.Windows) == text,
                UiStrings.afJ());
            fc.FinishDrag();
            // FinishDrag resets Scale to exactly 1.0.
            fa.Invoke(fc.Active.Scale == 1.0, UiStrings.afj());
            HubWindow window = fc.GetStageWindow();
            ContentWindowTransaction placementTransaction = new ContentWindowTransaction(fc.Active, window.Id);
            // A detached workspace must keep the stage height, and so must the window after it
            // returns.
            fa.Invoke(placementTransaction.TryExtract(fc.Active, new ContentWindowPlacement(), out Workspace detached)
                && detached.StageHeight == height, UiStrings.afK());
            fc.Project.Workspaces[0] = detached;
            fa.Invoke((object)fc.GetStageWindow() != window
                && fc.GetWindowDisplayRect(fc.GetStageWindow()).Height == height,
                UiStrings.afk());
            fa.Invoke(fc.TryReturnContentWindow(window.Id) && fc.GetStageWindow().Id == window.Id
                && fc.GetWindowDisplayRect(fc.GetStageWindow()).Height == height,
                UiStrings.afL());
            HubWindow hubWindow = fc.GetStageWindow();
            hubWindow.Visible = false;
            fa.Invoke(fc.GetWindowDisplayRect(fc.GetStageWindow()).Height == height,
                UiStrings.afl());
            hubWindow.Visible = true;
            Workspace workspace = JsonSerializer.Deserialize<Workspace>(
                JsonSerializer.Serialize(fc.Active))!;
            fa.Invoke(workspace.StageHeight == height, UiStrings.afM());
            fc.OpenOrMoveHandPanel(UiStrings.FrameWindow(), 0);
            fc.UpdateHandPanels(2000.0, false);
            // MiniWorkspaceScale must not depend on which window is on stage.
            float num2 = fc.MiniWorkspaceScale;
            foreach (HubWindow window3 in fc.Active.Windows)
            {
                fc.EnterStageWithWindow(window3);
                fa.Invoke(Math.Abs(fc.MiniWorkspaceScale - num2) < 1E-06,
                    UiStrings.afm());
            }
            fc.EnterStageWithWindow(fc.Active.Windows[1]);
            fc.ShowWindowToolbar(UiStrings.FrameWindow(), null);
            fa.Invoke(fc.Active.StageHeight == height
                && fc.GetWindowDisplayRect(fc.GetStageWindow()).Height == height,
                UiStrings.afN());
            fc.SetStageMode(false);
            fa.Invoke(JsonSerializer.Serialize(fc.Active.Windows) == text,
                UiStrings.afn());
            using (HubController doc = CreatePracticeSession())
            {
                doc.Active.StageMode = true;
                doc.Active.Add(new HubWindow { Width = 400, Height = 240 });
                doc.Active.Add(new HubWindow { Width = 180, Height = 600 });
                doc.Active.StageWindowId = doc.Active.Windows[1].Id;
                // Window 1 is 600 tall. Entering the 240-tall window must not lower the stage
                // height from 600.
                double height2 = doc.GetStageMetrics().Item2;
                doc.EnterStageWithWindow(doc.Active.Windows[0]);
                fa.Invoke(height2 == 600 && doc.GetStageMetrics().Item2 == 600,
                    UiStrings.afO());
            }
        }
    }

    private static void RunEdgeChecks(Action<bool, string> fa, Action<BitmapSource, string> fb)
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
            fa.Invoke(rects.All(run.HasMatchingExtent),
                UiStrings.afP() + (func.edge < 2 ? UiStrings.sM() : UiStrings.sl()) + UiStrings.afp() + func.edge);
            fa.Invoke(all.All(run.HasMatchingAspect), UiStrings.afQ() + func.edge);
            fa.Invoke(rects.Zip(rects.Skip(1)).All(func.IsSeparated),
                UiStrings.afq() + func.edge);
            if (func.edge == 0)
            {
                Rect bounds = r.GetStageUnionRect();
                const double scale = 1.8;
                // The scale is 1.8 with a 16-pixel margin on each side. For example, bounds of 500
                // by 200 give a bitmap of 932 by 392.
                int width = (int)Math.Ceiling(bounds.Width * scale + 32), height = (int)Math.Ceiling(bounds.Height * scale + 32);
                HudPainter miniMap = new HudPainter(width, height, false, null, false, 2, null, null, UiStrings.Bx(), 0, r.theme);
                miniMap.DrawRoundedFrame(UiStrings.afR(), r.theme.Palette.StrongBorder, null);
                foreach (HubWindow item in r.Active.Windows)
                {
                    Rect source = r.GetVisibleWindowRect(item);
                    if (source.IsEmpty) continue;
                    Rect rect3 = new Rect(16 + (source.X - bounds.X) * scale,
                        16 + (source.Y - bounds.Y) * scale,
                        source.Width * scale, source.Height * scale);
                    miniMap.DrawFocusOutline(rect3, (object)item == r.GetStageWindow(), 1, 2.0);
                    miniMap.DrawTextInRect(item.Name + UiStrings.ib() + item.Width + UiStrings.FO() + item.Height,
                        rect3, OpacityPaddingX, null, TextAlignment.Left, true, false);
                }
                fb.Invoke(miniMap.RenderBitmap(), UiStrings.afr());
            }
            r.stageOffsets[r.Active.Id] = r.GetStageMaxScroll();
            // At the maximum offset the last window is hidden, yet its visible rect stays inside
            // the stage bounds.
            fa.Invoke(r.HasVisibleArea(all[all.Length - 1]) && r.GetStageBounds().Contains(r.GetVisibleWindowRect(all[all.Length - 1])),
                UiStrings.afS() + func.edge);
            r.OpenOrMoveHandPanel(UiStrings.FrameWindow(), 0);
            HandPanelBinding handBinding = r.FindHandPanel(UiStrings.FrameWindow());
            handBinding.AutoHide = true;
            handBinding.RevealInView = false;
            Rect selectedWorkspaceRect = r.GetWindowDisplayRect(r.GetStageWindow()), fromWorkspaceRect = r.GetStageBounds();
            // The hand goes midway between the shelf and the stage window on the side given by the
            // edge. Edge 2 uses shelf right to window left, edge 3 uses window right to shelf
            // left, and edges 0 and 1 do the same vertically. The other axis uses the window
            // centre.
            double workspaceCenterX = func.edge == 2
                    ? (fromWorkspaceRect.Right + selectedWorkspaceRect.Left) / 2 : func.edge == 3
                    ? (selectedWorkspaceRect.Right + fromWorkspaceRect.Left) / 2
                    : selectedWorkspaceRect.X + selectedWorkspaceRect.Width / 2;
            double workspaceCenterY = func.edge == 0
                    ? (fromWorkspaceRect.Bottom + selectedWorkspaceRect.Top) / 2 : func.edge == 1
                    ? (selectedWorkspaceRect.Bottom + fromWorkspaceRect.Top) / 2
                    : selectedWorkspaceRect.Y + selectedWorkspaceRect.Height / 2;
            // Layout Y grows downward and pose Y upward, hence the negated Y; dividing by
            // WorkspaceUnits converts layout units to pose units.
            r.hands[1] = r.hands[1] with { Pose = MatrixMath.Translate(r.groupPose, (float)workspaceCenterX / r.WorkspaceUnits,
                (float)(0 - workspaceCenterY) / r.WorkspaceUnits, .3f) };
            // Hand 1 is placed on the gap between the shelf and the stage window, so the hand
            // panel must be both shown and hovered.
            r.UpdateHandPanels(1000d, false);
            fa.Invoke(r.IsTargetShown(UiStrings.FrameWindow()) && r.IsHandOverPanel(UiStrings.FrameWindow(), r.handWorkspaceView, false),
                UiStrings.afs() + func.edge);
            // Hand 1 is lost at the 1100 call, and the panel must still be shown at 4099, just
            // under 3000 later.
            r.hands[1] = r.hands[1] with { Valid = false };
            r.UpdateHandPanels(1100d, false);
            r.UpdateHandPanels(4099d, false);
            fa.Invoke(r.IsTargetShown(UiStrings.FrameWindow()), UiStrings.afT() + func.edge);
            r.hands[1] = r.hands[1] with { Valid = true };
            r.UpdateHandPanels(4100d, false);
            fa.Invoke(r.IsTargetShown(UiStrings.FrameWindow()), UiStrings.aft() + func.edge);
            // Lost again at 4200, the panel must be gone by 7200, so auto-hide really takes
            // effect.
            r.hands[1] = r.hands[1] with { Valid = false };
            r.UpdateHandPanels(4200d, false); r.UpdateHandPanels(7200d, false);
            fa.Invoke(!r.IsTargetShown(UiStrings.FrameWindow()), UiStrings.afU() + func.edge);
            r.ShowWindowToolbar(UiStrings.FrameWindow(), null);
            Matrix4x4 groupPose = r.GetWorkspaceOffsetPose();
            // Switching to edge 3 must leave the stored frames and the workspace offset unchanged.
            r.SetStageEdge(3);
            fa.Invoke(JsonSerializer.Serialize(r.Active.Windows) == frames
                && Vector3.Distance(groupPose.Translation, r.GetWorkspaceOffsetPose().Translation) < .001f,
                UiStrings.afu() + func.edge);
        }
    }
}
