/*
 * Runs self-checks on note-page widgets and on saving and restoring widget placements, and reports
 * each result as a pass or fail entry. RunPersistenceChecks drives everything. It first runs
 * RunNotePageChecks with callbacks that send results to WriteCheckReport and rendered images to
 * SaveRasterPng. It then builds short-lived HubController instances that save a project file, load
 * it into other controllers and compare placements, layouts and dock links. When startupTest is
 * set, it also starts OpenVR and compares live overlay surfaces with the stored poses.
 * WaitForRaster repaints until the background raster job has finished, so checks read settled
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Valve.VR;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Checks note-page behaviour on a detached controller. Results go only through the two
    /// callbacks: expect receives a condition and its message, and save receives a rendered bitmap
    /// and a file name.
    /// </summary>
    static void RunNotePageChecks(Action<bool, string> expect, Action<BitmapSource, string> save)
    {
        WidgetDefinition note = new() { Kind = WidgetCatalogState.NoteKind, Name = WidgetCatalog.Names[3], Text = WidgetCatalog.TextBox };
        WidgetConfiguration noteConfiguration = new() { Definitions = [note] };
        // The check on the next line expects Validate to give a note with no pages exactly one
        // page carrying the note's Text.
        noteConfiguration.Validate();
        expect(note.GetNotePages().Count == 1 && note.GetNotePages()[0].Text == note.Text, WidgetProbe.ac());
        note.NotePages.Clear();
        // Round-trips the configuration through JSON after its pages were cleared. The following
        // check expects Validate to leave an empty page list empty rather than rebuilding it from
        // Text.
        WidgetConfiguration legacyConfiguration = JsonSerializer.Deserialize<WidgetConfiguration>(JsonSerializer.Serialize(noteConfiguration))!;
        legacyConfiguration.Validate();
        expect(legacyConfiguration.Definitions[0].GetNotePages().Count == 0, WidgetProbe.ad());
        // Nine pages, titled with a shared prefix plus 1 to 9. Page 1 gets its own text and the
        // others get a prefixed text ending in their number.
        WidgetDefinition hitPage = new() { Kind = WidgetCatalogState.NoteKind, Name = WidgetProbe.i(), NotePages = [.. Enumerable.Range(1, 9).Select(static number => new WidgetNotePage { Title = WidgetProbe.j() + number, Text = number == 1 ? WidgetProbe.k() : WidgetProbe.l() + number })] };
        using HubController hitTest = new(_ => { }, false, null, _ => { }, null, null, null, false);
        hitTest.Project.ReduceMotion = true;
        hitTest.interfaceMotion.Reduced = true;
        WidgetView hitView = new() { Definition = hitPage, Open = true, Visible = true };
        string askKey = WidgetProbe.a() + hitPage.Id;
        // RenderWidget works on the view it is given, but hit activation and later renders use
        // this key, so the view is registered under it first.
        hitTest.widgetViews[askKey] = hitView;
        save(hitTest.RenderWidget(askKey, hitView), WidgetProbe.h());
        // Before the refresh hit is activated, no page is selected and no page-control hit exists.
        expect(hitView.NotePage is null && hitView.Hits.All(hit => hit.Label != SurfaceHitSource.PageControl), WidgetProbe.b());
        // Activate(0) runs the hit's action. The next render should then select the first page and
        // add page controls.
        hitView.Hits.Single(static hit => hit.Label == SurfaceHitSource.RefreshButton).Activate(0);
        save(hitTest.RenderWidget(askKey, hitView), WidgetProbe.c());
        expect(hitView.NotePage == hitPage.NotePages[0].Id && hitView.Hits.Any(static hit => hit.Label == WidgetProbe.abf()) && hitView.Hits.Any(static hit => hit.Label == SurfaceHitSource.PageControl), WidgetProbe.d());
        hitView.Hits.Single(static hit => hit.Label == SurfaceHitSource.NextPageButton).Activate(0);
        hitTest.RenderWidget(askKey, hitView);
        // Scrolls to the bottom of the second page and keeps that offset to compare after the
        // later previous-page step.
        SetWidgetScroll(hitView, GetMaxScroll(hitView));
        double scroll = hitView.Scroll;
        hitTest.RenderWidget(askKey, hitView);
        WidgetNotePage lastPage = hitPage.NotePages.Last();
        // Jumps straight to page 9 through its own page button rather than stepping through the
        // pages.
        hitView.Hits.Single(hit => hit.Label == SurfaceHitSource.PageButton(lastPage.Id)).Activate(0);
        hitTest.RenderWidget(askKey, hitView);
        SetWidgetScroll(hitView, GetMaxScroll(hitView));
        hitTest.RenderWidget(askKey, hitView);
        // Expects the last rendered line on page 9 to contain the empty-note text and the scroll
        // to be above zero.
        expect(hitView.NoteLines.Last().Contains(WidgetCatalog.EmptyNoteText) && hitView.Scroll > 0, WidgetProbe.e());
        hitView.Hits.Single(static hit => hit.Label == SurfaceHitSource.PreviousPageButton).Activate(0);
        hitTest.RenderWidget(askKey, hitView);
        // Expects the scroll after previous-page to come back within .01 of the offset captured on
        // the earlier page.
        expect(Math.Abs(hitView.Scroll - scroll) < .01, WidgetProbe.f());
        SetNotePage(hitView, lastPage.Id);
        // The selected page is removed from the definition, and the next render is expected to
        // clear NotePage instead of keeping a stale id.
        hitPage.NotePages.Remove(lastPage);
        hitTest.RenderWidget(askKey, hitView);
        expect(hitView.NotePage is null, WidgetProbe.g());
        hitPage.NotePages.Clear();
        save(hitTest.RenderWidget(askKey, hitView), WidgetProbe.m());
        // With no pages left, the refresh button should no longer be produced.
        expect(hitView.Hits.All(static hit => hit.Label != SurfaceHitSource.RefreshButton), WidgetProbe.n());
        // Renders at a small and a large font scale in a fixed 350 by 238 layout. The list is
        // cleared at the end of each pass, so each render sees exactly one page.
        foreach (double fontScale in new[] { .8, 1.25 })
        {
            hitTest.Project.InterfaceFontScale = fontScale;
            hitPage.NotePages.Add(new() { Title = WidgetProbe.o(), Text = WidgetProbe.p() });
            SetNotePage(hitView, hitPage.NotePages[0].Id);
            hitView.LayoutWidth = 350;
            hitView.LayoutHeight = 238;
            save(hitTest.RenderWidget(askKey, hitView), WidgetProbe.q() + fontScale);
            expect(hitView.Hits.All(static hit => hit.Label != SurfaceHitSource.RefreshButton), WidgetProbe.r() + fontScale);
            hitPage.NotePages.Clear();
        }
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 when any failed or an exception escaped. In the
    /// exception case the exception text is written to a file in the directory.
    /// </summary>
    internal static int RunPersistenceChecks(string directory, bool startupTest)
    {
        // The lambdas on the next call capture this local, so entries written through ref inside
        // them accumulate in the same context that the final failure scan reads.
        CheckContext context = default;
        context.directory = directory;
        Directory.CreateDirectory(context.directory);
        context.checks = [];
        // Set only after OpenVR.Init succeeds, so the finally block shuts OpenVR down only when it
        // was started.
        bool overlayStarted = false;
        try
        {
            RunNotePageChecks((passed, message) => WriteCheckReport(passed, message, ref context), (image, name) => SaveRasterPng(image, name, ref context));
            WidgetDefinition root = new() { Name = WidgetCatalog.Names[8], Kind = WidgetCatalogState.NoteKind };
            WidgetDefinition samplePanel = new() { Name = WidgetCatalog.Names[0], Kind = WidgetCatalog.Kinds[0] };
            // This panel uses Guid.Empty as its id. Unlike the others, it is never toggled or
            // reopened, only docked and checked for visibility.
            WidgetDefinition dragPanel = new() { Id = Guid.Empty, Name = WidgetCatalog.Names[1], Kind = WidgetCatalogState.WidgetKind };
            WidgetDefinition closed = new() { Name = WidgetProbe.s(), Kind = WidgetCatalogState.NoteKind };
            WidgetDefinition[] definitions = [root, samplePanel, dragPanel, closed];
            string project = Path.Combine(directory, global::Localization.UiStrings.ProjectFile());
            // This first controller writes the project file and is disposed before any reload, so
            // the restored controller reads only what was saved.
            using (HubController test = new(_ => { }, false, project, _ => { }, null, null, null, false))
            {
                test.Project = new();
                FinishGestureProjection(test);
                test.SyncPanelDocks();
                test.SyncWidgetViews(definitions);
                foreach (WidgetDefinition definition in definitions)
                {
                    WidgetView view = test.widgetViews[WidgetViewKey(definition)];
                    // Every view except closed is open when saved, and all get the same rotated
                    // pose.
                    view.Open = !ReferenceEquals(definition, closed);
                    view.Pose = Matrix4x4.CreateFromYawPitchRoll(.25f, -.12f, .08f) * Matrix4x4.CreateTranslation(.2f, -100, -2);
                }
                test.widgetViews[WidgetViewKey(root)].LayoutWidth = 720;
                test.widgetViews[WidgetViewKey(root)].LayoutHeight = 430;
                test.Project.WidgetLayouts[root.Id] = new(720, 430);
                // Builds a two-level chain: samplePanel is docked to the right of root, and
                // dragPanel is docked below samplePanel.
                test.panelDocks.Attach(WidgetViewKey(samplePanel), new(WidgetViewKey(root), DockSide.Right, 1, HelpTitleSize, null));
                test.panelDocks.Attach(WidgetViewKey(dragPanel), new(WidgetViewKey(samplePanel), DockSide.Bottom, -1, -15, null));
                bool unloaded = false;
                bool openChanged = false;
                // Order matters: dock state is applied, docks are saved, placements are applied,
                // and only then is the project written.
                test.ApplyPanelDockState(ref unloaded, ref openChanged);
                test.SavePanelDocks(false);
                test.ApplyAllPlacements();
                test.TrySaveProject();
            }
            using HubController restored = new(_ => { }, false, Path.Combine(directory, WidgetProbe.av()), _ => { }, null, null, null, false);
            restored.Project = ProjectStore.Load(project);
            FinishGestureProjection(restored);
            restored.SyncPanelDocks();
            restored.SyncWidgetViews(definitions);
            bool placementsUnchanged = false;
            bool layoutsUnchanged = false;
            restored.ApplyPanelDockState(ref placementsUnchanged, ref layoutsUnchanged);
            WriteCheckReport(definitions.All(definition => restored.Project.WidgetPlacements.ContainsKey(definition.Id)), WidgetProbe.t(), ref context);
            HubProject originalProject = ProjectStore.Load(project);
            WriteCheckReport(definitions.All(definition => originalProject.WidgetPlacements.ContainsKey(definition.Id)), WidgetProbe.u(), ref context);
            // Expects every restored placement to have Open false, even though three views were
            // open when saved.
            WriteCheckReport(definitions.All(definition => !restored.Project.WidgetPlacements[definition.Id].Open), WidgetProbe.v(), ref context);
            WriteCheckReport(restored.widgetViews[WidgetViewKey(root)].LayoutWidth == 720 && restored.widgetViews[WidgetViewKey(root)].LayoutHeight == 430, WidgetProbe.w(), ref context);
            // Docks samplePanel to each side of root in turn, saves, and reloads the file into a
            // separate controller. The root is moved there before dock state is applied, so the
            // panel has to follow the moved parent.
            foreach (DockSide side in Enum.GetValues<DockSide>())
            {
                restored.panelDocks.Attach(WidgetViewKey(samplePanel), new(WidgetViewKey(root), side, 1, 22, null));
                restored.SavePanelDocks(false);
                restored.TrySaveProject();
                HubProject parallelProject = ProjectStore.Load(Path.Combine(directory, WidgetProbe.av()));
                using HubController parallel = new(_ => { }, false, null, _ => { }, null, null, null, false);
                parallel.Project = parallelProject;
                FinishGestureProjection(parallel);
                parallel.SyncPanelDocks();
                parallel.SyncWidgetViews(definitions);
                parallel.widgetViews[WidgetViewKey(root)].Pose *= Matrix4x4.CreateTranslation(.3f, .1f, 0);
                parallel.ApplyPanelDockState(ref placementsUnchanged, ref layoutsUnchanged);
                Dictionary<string, DockPanelState> parallelStates = parallel.BuildDockPanelStates(false, false);
                Vector3 parallelDock = DockEdgeOffset(parallelStates[WidgetViewKey(samplePanel)], parallelStates[WidgetViewKey(root)], side);
                // The expected offset is half the root's width or height plus a .012 gap. For
                // example, a root .6 wide on the Right side gives .3 + .012 = .312 on X. The 1 and
                // 22 passed to Attach do not enter this value.
                float expectedDock = side switch { DockSide.Left => -parallelStates[WidgetViewKey(root)].Width / 2 - .012f, DockSide.Right => parallelStates[WidgetViewKey(root)].Width / 2 + .012f, DockSide.Top => parallelStates[WidgetViewKey(root)].Height / 2 + .012f, _ => -parallelStates[WidgetViewKey(root)].Height / 2 - .012f };
                // Uses X for Left and Right and Y for the other sides, which relies on Left and
                // Right preceding Top and Bottom in DockSide. Z must stay within .0001 of zero.
                bool dockApplied = Math.Abs((side <= DockSide.Right ? parallelDock.X : parallelDock.Y) - expectedDock) < .0001f && Math.Abs(parallelDock.Z) < .0001f;
                // Also requires dragPanel, which is docked to samplePanel, to stay visible after
                // the parent moves.
                WriteCheckReport(dockApplied && parallel.widgetViews[WidgetViewKey(dragPanel)].Visible, $"{WidgetProbe.x()}{side}{WidgetProbe.y()}", ref context);
            }
            // Docks samplePanel to the catalog root and clears the active windows. The check below
            // expects the panel to stay open but hidden, and its docked child to be hidden too.
            restored.panelDocks.Attach(WidgetViewKey(samplePanel), new(WidgetCatalog.Root, DockSide.Bottom, 0, 0, null));
            restored.Active.Windows.Clear();
            restored.ApplyPanelDockState(ref placementsUnchanged, ref layoutsUnchanged);
            WriteCheckReport(restored.widgetViews[WidgetViewKey(samplePanel)].Open && !restored.widgetViews[WidgetViewKey(samplePanel)].Visible && !restored.widgetViews[WidgetViewKey(dragPanel)].Visible, WidgetProbe.z(), ref context);
            restored.ApplyAllPlacements();
            restored.TrySaveProject();
            // The hidden-but-open state must still be saved as Open.
            WriteCheckReport(ProjectStore.Load(Path.Combine(directory, WidgetProbe.av())).WidgetPlacements[samplePanel.Id].Open, WidgetProbe.aa(), ref context);
            // The first toggle closes the panel and the saved placement must show Open false.
            restored.ToggleWidget(WidgetViewKey(samplePanel));
            restored.TrySaveProject();
            WriteCheckReport(!ProjectStore.Load(Path.Combine(directory, WidgetProbe.av())).WidgetPlacements[samplePanel.Id].Open, WidgetProbe.ab(), ref context);
            restored.ToggleWidget(WidgetViewKey(samplePanel));
            // The second toggle reopens it undocked, and the check expects its position to be
            // within .5 of (0, 0, -1).
            WriteCheckReport(restored.widgetViews[WidgetViewKey(samplePanel)].Open && !restored.panelDocks.Links.ContainsKey(WidgetViewKey(samplePanel)) && Vector3.Distance(restored.widgetViews[WidgetViewKey(samplePanel)].Pose.Translation, new(0, 0, -1)) < .5f, WidgetProbe.aq(), ref context);
            Matrix4x4 openSourcePose = restored.widgetViews[WidgetViewKey(samplePanel)].Pose;
            restored.SyncWidgetViews(definitions);
            // Syncing the same definitions again must keep the pose the panel got when it
            // reopened.
            WriteCheckReport(IsSamePoseAlternate(openSourcePose, restored.widgetViews[WidgetViewKey(samplePanel)].Pose), WidgetProbe.at(), ref context);
            // Syncing without root must drop root's placement and every dock link whose parent is
            // root.
            restored.SyncWidgetViews([samplePanel, dragPanel, closed]);
            WriteCheckReport(!restored.Project.WidgetPlacements.ContainsKey(root.Id) && !restored.panelDocks.Links.Values.Any(dock => ReferenceEquals(dock.Parent, WidgetViewKey(root))), WidgetProbe.ae(), ref context);
            using (HubController fallback = new(_ => { }, false, null, _ => { }, null, null, null, false))
            {
                fallback.Project = JsonSerializer.Deserialize<HubProject>(WidgetProbe.af())!;
                fallback.SyncWidgetViews(definitions);
                // Expects a project deserialized from a stored JSON string to give every view a
                // scale of 1 and to add no layout entries.
                WriteCheckReport(fallback.widgetViews.Values.All(view => !fallback.Project.WidgetLayouts.ContainsKey(view.Definition.Id) && view.Scale == 1), WidgetProbe.ag(), ref context);
            }
            using (HubController fallbackSource = new(_ => { }, false, null, _ => { }, null, null, null, false))
            {
                fallbackSource.Project.WidgetPlacements[root.Id] = new(true, ToPlacementPose(Matrix4x4.Identity));
                fallbackSource.SyncWidgetViews([root]);
                // A placement without a layout should fall back to a widget height of 280 and
                // still store no layout.
                WriteCheckReport(GetWidgetHeight(fallbackSource.widgetViews[WidgetViewKey(root)]) == 280 && !fallbackSource.Project.WidgetLayouts.ContainsKey(root.Id), WidgetProbe.ah(), ref context);
            }
            using (HubController durable = new(_ => { }, false, null, _ => { }, null, null, null, false))
            {
                bool recovered = true;
                WidgetDefinition crashPanel = new() { Id = Guid.NewGuid(), Kind = WidgetCatalogState.NoteKind, Name = WidgetCatalog.Names[10] };
                // Runs 32 cycles, each with a distinct closed placement. For cycle 2, X is .034
                // and yaw is .369. Each cycle repeats sync, apply and reset four times, and the
                // serialized placement must match the committed one every time.
                for (int cycle = 0; cycle < 32; cycle++)
                {
                    Quaternion rotation = Quaternion.CreateFromYawPitchRoll(.123f * (cycle + 1), -.07f * (cycle + 1), .033f * (cycle + 1));
                    PlacementPose candidate = new() { X = .017f * cycle, Y = .8f, Z = -.9f, Qx = rotation.X, Qy = rotation.Y, Qz = rotation.Z, Qw = rotation.W };
                    durable.Project.WidgetPlacements[crashPanel.Id] = new(false, candidate);
                    string committed = JsonSerializer.Serialize(durable.Project.WidgetPlacements[crashPanel.Id]);
                    for (int save = 0; save < 4; save++)
                    {
                        durable.SyncWidgetViews([crashPanel]);
                        durable.ApplyAllPlacements();
                        recovered &= committed == JsonSerializer.Serialize(durable.Project.WidgetPlacements[crashPanel.Id]);
                        durable.ResetWidgets();
                    }
                }
                WriteCheckReport(recovered, WidgetProbe.ai(), ref context);
                // The panel is synced again after the loop, and opening it should flip Open while
                // keeping the same Pose object.
                durable.SyncWidgetViews([crashPanel]);
                WidgetView crashView = durable.widgetViews[WidgetViewKey(crashPanel)];
                WidgetPlacement committedPose = durable.Project.WidgetPlacements[crashPanel.Id];
                crashView.Open = true;
                durable.ApplyAllPlacements();
                WriteCheckReport(durable.Project.WidgetPlacements[crashPanel.Id].Open && ReferenceEquals(committedPose.Pose, durable.Project.WidgetPlacements[crashPanel.Id].Pose), WidgetProbe.au(), ref context);
                // Pose times translation shifts the panel by FloatingPanelGap along world X. The
                // saved X should move by the same amount within 1e-5.
                crashView.Pose *= Matrix4x4.CreateTranslation(FloatingPanelGap, 0, 0);
                durable.ApplyAllPlacements();
                WriteCheckReport(Math.Abs(durable.Project.WidgetPlacements[crashPanel.Id].Pose.X - committedPose.Pose.X - FloatingPanelGap) < 1e-5f, WidgetProbe.aj(), ref context);
            }
            if (startupTest)
            {
                EVRInitError overlayError = EVRInitError.None;
                // Starts OpenVR as a background application. An init error is thrown, which the
                // catch turns into a return of 1 while overlayStarted stays false.
                OpenVR.Init(ref overlayError, EVRApplicationType.VRApplication_Background, WidgetProbe.ak());
                if (overlayError != EVRInitError.None) throw new InvalidOperationException(overlayError.ToString());
                overlayStarted = true;
                restored.gesture.DoubleGrab(FollowTarget.Head);
                restored.gesture.CommitPreview();
                restored.projection.Complete();
                restored.widgetViews[WidgetViewKey(samplePanel)].Pose = Matrix4x4.CreateTranslation(.2f, -100, -2);
                restored.ApplyPanelDockState(ref placementsUnchanged, ref layoutsUnchanged);
                WaitForRaster(restored, 10000);
                // Each wait uses a later time value, 10000 plus a multiple of HelpTitleSize, so
                // each repeated paint gets a different time.
                for (int cycle = 1; cycle <= 12; cycle++) WaitForRaster(restored, 10000 + cycle * HelpTitleSize);
                foreach (WidgetDefinition probePanel in new[] { samplePanel, dragPanel })
                {
                    WidgetView view = restored.widgetViews[WidgetViewKey(probePanel)];
                    // A panel without a surface ends the run through the exception path.
                    OverlaySurface gpuSurface = view.Surface ?? throw new InvalidOperationException(WidgetProbe.al());
                    HmdMatrix34_t transform = default;
                    ETrackingUniverseOrigin origin = ETrackingUniverseOrigin.TrackingUniverseStanding;
                    float width = 0;
                    // Reads the overlay's absolute transform in the standing universe and its
                    // width in meters, and CheckOverlayError handles the returned status.
                    OverlaySurface.CheckOverlayError(OpenVR.Overlay.GetOverlayTransformAbsolute(gpuSurface.Handle, ref origin, ref transform));
                    OverlaySurface.CheckOverlayError(OpenVR.Overlay.GetOverlayWidthInMeters(gpuSurface.Handle, ref width));
                    // Writes a per-kind JSON diagnostic. The expected width scales .65 m by
                    // LayoutWidth over 560, so a 720-wide layout expects about .836 m.
                    File.WriteAllText(Path.Combine(directory, probePanel.Kind + WidgetProbe.am()), JsonSerializer.Serialize(new { overlayVisible = OpenVR.Overlay.IsOverlayVisible(gpuSurface.Handle), open = view.Open, visible = view.Visible, frames = gpuSurface.Frames, width, expectedWidth = .65f * view.LayoutWidth / 560f, savedPose = ToPlacementPose(MatrixMath.FromHmdMatrix(transform)), livePose = ToPlacementPose(view.Pose) }, new JsonSerializerOptions { WriteIndented = true }));
                    // Passes only if the overlay is visible, its transform matches the view pose,
                    // and its width is within .0001 of the expected value.
                    WriteCheckReport(OpenVR.Overlay.IsOverlayVisible(gpuSurface.Handle) && IsSamePoseAlternate(MatrixMath.FromHmdMatrix(transform), view.Pose) && Math.Abs(width - .65f * view.LayoutWidth / 560f) < .0001, $"{WidgetProbe.an()}{probePanel.Kind}", ref context);
                    if (probePanel.Kind == WidgetCatalogState.WidgetKind)
                    {
                        byte[] pixels = gpuSurface.ReadOverlayPixels();
                        // Swaps bytes 0 and 2 of each 4-byte pixel, so the buffer matches the
                        // Bgra32 format used for encoding.
                        for (int pixel = 0; pixel < pixels.Length; pixel += 4) (pixels[pixel], pixels[pixel + 2]) = (pixels[pixel + 2], pixels[pixel]);
                        PngBitmapEncoder encoder = new();
                        // The stride is PixelWidth times 4 bytes, with no row padding.
                        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(gpuSurface.PixelWidth, gpuSurface.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, gpuSurface.PixelWidth * 4)));
                        using FileStream output = File.Create(Path.Combine(directory, WidgetProbe.ao()));
                        encoder.Save(output);
                    }
                }
                restored.ApplyAllPlacements();
                restored.ResetWidgets();
                restored.SyncPanelDocks();
                // After the reset, the views are rebuilt without root, and dragPanel must still
                // produce a surface with at least one frame.
                restored.SyncWidgetViews([samplePanel, dragPanel, closed]);
                restored.ApplyPanelDockState(ref placementsUnchanged, ref layoutsUnchanged);
                WaitForRaster(restored, 12000);
                OverlaySurface captureSurface = restored.widgetViews[WidgetViewKey(dragPanel)].Surface;
                WriteCheckReport(captureSurface is not null && captureSurface.Frames > 0, WidgetProbe.ap(), ref context);
                restored.HideSurfaces();
            }
            // Any entry with the failure prefix counts as a failure. The method returns 0 only when
            // every check passed.
            int probeResult = context.checks.Any(DelegateCache.Instance.StartsWithOrdinal) ? 1 : 0;
            return probeResult;
        }
        catch (Exception error)
        {
            // Any exception, including overlay init errors and raster timeouts, is written to a
            // file and reported as 1.
            File.WriteAllText(Path.Combine(directory, WidgetProbe.fm()), error.ToString());
            return 1;
        }
        finally
        {
            if (overlayStarted) OpenVR.Shutdown();
        }
    }

    /// <summary>
    /// Paints once, then waits for any pending raster job and paints again to pick up its result.
    /// Each of at most 70 polls waits up to 3 seconds and throws on a timeout. If a job is still
    /// pending after 70 polls, the method returns without throwing.
    /// </summary>
    static void WaitForRaster(HubController test, double time)
    {
        test.PaintWidgets(time);
        for (int polls = 0; polls < 70 && test.widgetRasterJob is not null; polls++)
            if (!test.widgetRasterJob.Task.Wait(3000)) throw new InvalidOperationException(WidgetProbe.ar());
            else test.PaintWidgets(time);
    }

}
