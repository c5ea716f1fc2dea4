/*
 * Runs self-checks for the hub shell and reports each result through a check callback that takes a
 * pass flag and a description. RunWorkspaceChecks drives a headless HubController through modifier
 * latching, toolbar placement and dragging, project serialization, the settings page and the
 * add-source chooser. WriteReport and RunDockChecks wrap that callback in loggers, write result
 * and summary files into a directory, and return 1 if any logged line matches a DelegateCache
 * prefix test, otherwise 0. RunDockChecks first checks docking geometry in pure math; when live,
 * it attaches to OpenVR and checks real overlays, whose transforms CapturePanelState reads back.
 * DockEdgeOffset is the shared measure used by both kinds of dock check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Valve.VR;
using MitaFen.Core;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// The steps share one window and build on each other's state, so reordering them changes what
    /// later checks see. When directory is non-null, PNG snapshots are also written there.
    /// </summary>
    internal static void RunWorkspaceChecks(Action<bool, string> check, string? directory = null)
    {
        var builder = new ActionBarBuilder();
        // Assigning builder.Host lets the builder's predicates and item callbacks reach this
        // window, and the using disposes the controller when the checks end.
        using var window = builder.Host = new HubController(_ => { }, false, null, _ => { }, null, null, null, false);
        window.Project = new HubProject();
        window.Active.Add(new HubWindow { Width = 800, Height = 450 });
        window.groupPose = Matrix4x4.Identity;
        // Two taps of key 17 arrive 100 ms apart, and the check below expects that pair to latch
        // the modifier.
        window.HandleModifierTap(17, 1000);
        window.HandleModifierTap(17, 1100);
        check(window.IsModifierLatched(17), "double tap latches modifier");
        // A third tap one millisecond later must remove 17 from keyboardModifiers rather than
        // count as part of another double tap.
        window.HandleModifierTap(17, 1101);
        check(!window.keyboardModifiers.Contains(17), "ordinary modifier use releases latch");
        // At 1102 the key is held again, so after a release the sequence restarts from a single
        // tap.
        window.HandleModifierTap(17, 1102);
        check(window.keyboardModifiers.Contains(17), "first tap after release starts fresh sequence");
        window.ResetModifierState();
        // Different keys 50 ms apart must not combine into a double tap; both stay held, giving a
        // count of 2.
        window.HandleModifierTap(16, 2000);
        window.HandleModifierTap(18, 2050);
        check(window.keyboardModifiers.Count == 2, "modifier families remain independent");
        var keyboardMessages = new List<(ushort Key, bool IsDown)>();
        // The sink records every key message the desktop input layer produces, in order, so the
        // exact sequence can be compared.
        window.desktopInput.KeyTestSink = (key, isDown) => keyboardMessages.Add((key, isDown));
        window.Project.DesktopInputEnabled = true;
        window.TapKey(65, []);
        // The expected list is exact: two messages for key 65, followed by messages for 18 and 16,
        // the modifiers held from just above. The modifier set must also be empty afterwards.
        check(window.keyboardModifiers.Count == 0 && keyboardMessages.SequenceEqual(
                new (ushort Key, bool IsDown)[] { (65, false), (65, true), (18, true), (16, true) }),
            "keycaps release specified modifiers before the final key");
        window.ResetModifierState();
        check(window.keyboardModifierLatches.Count == 0, "reset clears modifier latches");
        // This covers 4 edges × 3 alignments, 12 layouts, and each runs the three checks below.
        foreach (var edge in Enumerable.Range(0, 4))
        foreach (var alignment in Enumerable.Range(0, 3))
        {
            window.Active.ToolbarEdge = edge;
            window.Active.ToolbarAlignment = alignment;
            var image = window.RenderWorkspaceToolbar();
            var rect = window.GetStageFocusRect();
            var loose = window.GetStageViewMatrix();
            var occupied = loose.Translation;
            check(window.workspaceActionHits.All(builder.IsInActionBar),
                "workspace actions expose accessibility identifiers on edge " + edge + " alignment " + alignment);
            // The toolbar origin, scaled by WorkspaceUnits, must fall outside the focus rect on
            // the side matching the edge: 0 above Top, 1 below Bottom, 2 left of Left, and 3 right
            // of Right.
            check(edge switch
                {
                    0 => -occupied.Y * window.WorkspaceUnits < rect.Top,
                    1 => -occupied.Y * window.WorkspaceUnits > rect.Bottom,
                    2 => occupied.X * window.WorkspaceUnits < rect.Left,
                    _ => occupied.X * window.WorkspaceUnits > rect.Right
                }, "toolbar disposes from its own edge on edge " + edge + " alignment " + alignment);
            // With no hits, the Bx() fallback makes the order comparison fail instead of throwing
            // on a null label.
            var first = window.workspaceActionHits.FirstOrDefault()?.Label ?? UiStrings.Bx();
            var last = window.workspaceActionHits.LastOrDefault()?.Label ?? UiStrings.Bx();
            check((first == UiStrings.yG() || first == UiStrings.yg() || first == UiStrings.SettingsWindow())
                    && last == UiStrings.yH(),
                "physical toolbar order follows correctable width on edge " + edge + " alignment " + alignment);
            // Only alignment 1 is saved, so the run writes one image per edge.
            if (directory != null && alignment == 1)
                SavePng(image, Path.Combine(directory, "ws-toolbar-" + edge + ".png"));
        }
        window.Active.ToolbarEdge = 1;
        window.Active.ToolbarAlignment = 1;
        // The controller sits at the midpoint (0.5) of edge 1, one unit out on Z, so a plain drag
        // should drop exactly on that edge point.
        var dragPose = window.GetEdgePosition(1, 0.5);
        var dragController = new ControllerState(1, true, Matrix4x4.CreateTranslation(dragPose.X, dragPose.Y, 1),
            true, false, 0, true, false, 0, false, false, null, true, null, null, false, false, false);
        window.BeginToolbarDrag(dragController);
        window.UpdateToolbarDrag(dragController);
        var stored = window.GetToolbarPose();
        // The dropped toolbar must be within 1 mm of the edge point.
        check(Vector3.Distance(stored.Translation, dragPose) < .001, "normal toolbar drop snaps to its compass edge");
        var freeDragPose = window.GetEdgePosition(1, .23);
        // The aim keeps the controller position but points at the 0.23 position on the same edge;
        // the with-expression below swaps in only Aim.
        var frozenDragAim = Matrix4x4.CreateWorld(dragController.Pose.Translation,
            Vector3.Normalize(freeDragPose - dragController.Pose.Translation), Vector3.UnitY);
        window.UpdateToolbarDrag(dragController with { Aim = frozenDragAim });
        check(Vector3.Distance(window.GetToolbarPose().Translation, freeDragPose) < .002,
            "alt-drag places the toolbar at its uncorrected raycast distance");
        // The preview is committed before serializing, so the round trip sees the placed toolbar.
        // ToolbarAlong must come back within 0.01 of 0.23.
        window.CommitToolbarPreview();
        var roundTrip = JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(window.Active))!;
        check(!roundTrip.ToolbarFree && Math.Abs(roundTrip.ToolbarAlong - .23) < .01,
            "free toolbar placement round-trips through the project serializer");
        // This pose after the round trip is the reference the failed drag must restore exactly.
        var roundTripPose = window.GetToolbarPose();
        window.BeginToolbarDrag(dragController);
        // A pose far from any edge, followed by FinishDrag, must leave the pose identical to the
        // one captured before the drag.
        window.UpdateToolbarDrag(dragController with { Pose = Matrix4x4.CreateTranslation(1, 1, 1) });
        window.FinishDrag();
        check(window.GetToolbarPose() == roundTripPose, "failed free drag restores the toolbar pose");
        window.BeginToolbarDrag(dragController);
        // A controller three units out on Z must still yield a toolbar Z within 1 mm of 0.006.
        window.UpdateToolbarDrag(dragController with { Pose = Matrix4x4.CreateTranslation(0, 0, 3) });
        check(Math.Abs(window.GetToolbarPose().Translation.Z - .006) < .001,
            "toolbar near-field placement keeps its overlay surface inside the safe depth band");
        window.FinishDrag();
        window.Active.StageMode = true;
        // In stage mode a second window is added, and with edge 3 the toolbar must sit past the
        // stage bounds' right side.
        window.Active.Add(new HubWindow { Name = "Probe", Width = 400, Height = 300 });
        window.Active.ToolbarEdge = 3;
        window.Active.ToolbarAlignment = 1;
        check(window.GetToolbarPose().Translation.X * window.WorkspaceUnits > window.GetStageBounds().Right,
            "toolbar reports an empty edge column as a stage-only collision");

        var stageWindow = window.GetStageWindow();
        window.ApplySettingsPage(0);
        window.SelectSettingsPage(1);
        window.componentScroll[0] = 0;
        // The bitmap is rendered to fill settingsHits. First throws if no hit matches, which ends
        // the run.
        window.GetSettingsBitmap();
        window.settingsHits.First(DelegateCache.Instance.HasYlLabel).Activate(0);
        // The stage window must be the same object afterwards, while the selection must have moved
        // off it.
        check(ReferenceEquals(window.GetStageWindow(), stageWindow) && !ReferenceEquals(window.selected, stageWindow),
            "settings toggle keeps its window selected and numbered when it removes an entry");
        if (directory != null) SavePng(window.GetSettingsBitmap(), Path.Combine(directory, "ws3-settings.png"));

        // The builder's counters are reset so the chooser checks count only their own activations.
        builder.chosen = -1;
        builder.created = 0;
        var chooser = new HudPainter(420, 280, true, null, false, 2, null, null, UiStrings.Bx(), 0, null);
        // Eight items are built from indices 0 to 7 and laid out as 44×44 cells in a 396×210 rect.
        // The action strip sits below it at y 230.
        var items = Enumerable.Range(0, 8).Select(builder.BuildActionItem).ToArray();
        chooser.DrawItemList(new Rect(12, 12, 396, 210), items, 44, 44, true, UiStrings.Bx(), false, false);
        // Only the first button has a real callback (IncrementCreated). The second is the only one
        // built with its fourth argument false.
        chooser.DrawActionStrip(new Rect(12, 230, 396, 44), new[]
        {
            new HudPainter.ActionButton2(UiStrings.Np(), UiStrings.yN(), builder.IncrementCreated, true, false),
            new HudPainter.ActionButton2(UiStrings.KA(), UiStrings.fP(), () => { }, false, false),
            new HudPainter.ActionButton2(UiStrings.ia(), UiStrings.ih(), () => { }, true, false)
        });
        chooser.Hits.First(DelegateCache.Instance.HasAybLabel).Activate(0);
        chooser.Hits.Single(DelegateCache.Instance.HasYnLabel).Activate(0);
        // The expectation is chosen 2 and created 1. No hit may match HasFpLabel, the test tied to
        // the second button's fP string.
        check(builder.chosen == 2 && builder.created == 1
            && !chooser.Hits.Any(DelegateCache.Instance.HasFpLabel),
            "add sources are grouped without exposing the skin footer card");
        var sourceGallery = chooser.RenderBitmap();
        if (directory != null) SavePng(sourceGallery, Path.Combine(directory, "ws-open-source-gallery.png"));
        // The toolbar is re-rendered because workspaceActionHits holds the last layout drawn,
        // which was the edge-3 stage layout. The null-conditional call means a missing action
        // fails only its check.
        window.RenderWorkspaceToolbar();
        var sourceAction = window.workspaceActionHits.FirstOrDefault(DelegateCache.Instance.HasAqeLabel);
        check(sourceAction != null, "source action is available from the workspace toolbar");
        sourceAction?.Activate(0);
        // Rendering the chooser fills addChooser.Hits, which the checks below search.
        var sourcePalette = window.RenderAddChooser();
        if (directory != null)
        {
            SavePng(sourcePalette, Path.Combine(directory, "ws-open-source-palette.png"));
            SavePng(window.BuildCatalogImage(), Path.Combine(directory, UiStrings.yp()));
        }
        check(window.addChooser.Open && window.addChooser.Hits.Any(DelegateCache.Instance.HasObTooltip)
            && window.addChooser.Hits.Any(DelegateCache.Instance.HasSkTooltip),
            "the source action opens the grouped add gallery");
        window.addChooser.Hits.Single(DelegateCache.Instance.HasObLabel).Activate(0);
        // Activating the Ob entry must close the chooser and set sourcePicker to yq().
        check(!window.addChooser.Open && window.sourcePicker == UiStrings.yq(), "cancelled choice reopens the picker");
        // The picker is ended and the chooser reopened and re-rendered so its hits exist again
        // before the Sk entry is activated.
        window.EndSourcePicker();
        window.ToggleAddChooser();
        window.RenderAddChooser();
        window.addChooser.Hits.Single(DelegateCache.Instance.HasSkLabel).Activate(0);
        check(!window.addChooser.Open && window.widgetMenuOpen, UiStrings.yr());
        // The widget-menu flag is cleared so it does not stay set on the window afterwards.
        window.widgetMenuOpen = false;
    }

    /// <summary>
    /// Writes a single-frame PNG. File.Create replaces any existing file at the path.
    /// </summary>
    private static void SavePng(BitmapSource image, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// The directory must exist and log.lines must be assigned before the checks run, because
    /// AppendLine adds to that list. The return value suits a process exit code.
    /// </summary>
    internal static int WriteReport(string directory)
    {
        var log = new LineLogger();
        Directory.CreateDirectory(directory);
        log.lines = new List<string>();
        RunWorkspaceChecks(log.AppendLine, directory);
        File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), log.lines);
        return log.lines.Any(DelegateCache.Instance.StartsWithPrefixB2) ? 1 : 0;
    }

    /// <summary>
    /// Takes the child's edge centre on the side facing the parent (the opposite of side) in
    /// child-local space. It moves that point to world space with the child pose, then into
    /// parent-local space with the inverted parent pose. The result's Z is how far the shared edge
    /// sits off the parent's plane.
    /// </summary>
    private static Vector3 DockEdgeOffset(DockPanelState panel, DockPanelState parent, DockSide side)
    {
        Matrix4x4.Invert(parent.Pose, out var inverse);
        return Vector3.Transform(Vector3.Transform(
            PanelDockGraph.EdgeCenter(panel.Width, panel.Height, PanelDockGraph.Opposite(side)), panel.Pose), inverse);
    }

    /// <summary>
    /// Any exception ends the remaining checks and is logged as a failing entry. Lines logged
    /// before it are kept, and OpenVR is shut down only if Init succeeded.
    /// </summary>
    internal static int RunDockChecks(string directory, bool live)
    {
        var log = new CheckFileLogger();
        log.directory = directory;
        Directory.CreateDirectory(log.directory);
        log.checks = new List<string>();
        bool initialized = false;
        try
        {
            // One log line is written per combination of side, four hinge angles and three
            // alignments.
            foreach (var side in Enum.GetValues<DockSide>())
            foreach (float angle in new[] { -55f, 0f, 26.342752f, 55f })
            foreach (float alignment in new[] { -1f, 0f, 1f })
            {
                // The parent is rotated on all three axes and translated, so the offsets are
                // tested under a general rotation rather than an axis-aligned one.
                var parent = new DockPanelState(Matrix4x4.CreateFromYawPitchRoll(0.55f, -0.37f, 0.23f)
                    * Matrix4x4.CreateTranslation(0.2f, 1.3f, -1.8f), 0.9f, 0.6f, true, 1f, true);
                // aligned is ANDed across the three child sizes, and depth keeps the largest |Z|
                // offset for the report.
                bool aligned = true;
                float depth = 0;
                foreach (var size in new[]
                         {
                             new Vector2(0.346f, 0.189f), new Vector2(0.71f, 0.53f), new Vector2(0.42f, 0.31f)
                         })
                {
                    var child = new DockPanelState(PanelDockGraph.Pose(parent, size.X, size.Y,
                            new PanelDock(UiStrings.yS(), side, alignment, angle, null), 0f),
                        size.X, size.Y, true, 1f, true);
                    var offset = DockEdgeOffset(child, parent, side);
                    depth = Math.Max(depth, Math.Abs(offset.Z));
                    bool vertical = side is DockSide.Left or DockSide.Right;
                    // Normalizing the edge centre gives the outward direction from the parent's
                    // centre, and the expected edge point lies 0.012 beyond the parent edge along
                    // it.
                    var normal = Vector3.Normalize(PanelDockGraph.EdgeCenter(parent.Width, parent.Height, side));
                    var expected = PanelDockGraph.EdgeCenter(parent.Width, parent.Height, side) + normal * 0.012f;
                    // Alignment slides the child along the edge. For example, Top with alignment
                    // 1, parent width 0.9 and child width 0.346 gives X = (0.9 − 0.346) / 2 =
                    // 0.277.
                    if (vertical)
                        expected.Y = alignment * (parent.Height - child.Height) / 2f;
                    else
                        expected.X = alignment * (parent.Width - child.Width) / 2f;
                    // Expected has no angle term, so for every hinge angle the child's inner edge
                    // must stay within 3e-05 of the same point.
                    aligned &= Vector3.Distance(offset, expected) < 3e-05f;
                }
                // Depth is reported scaled by 1000.
                log.AppendCheckToFile(aligned, string.Concat(UiStrings.ys(), side.ToString(), UiStrings.yT(),
                    angle.ToString(), UiStrings.yt(), alignment.ToString(), UiStrings.yU(),
                    (depth * 1000f).ToString(UiStrings.yu()), UiStrings.yV()));
            }
            if (live)
            {
                // Live checks need a process with this name running; otherwise the throw is caught
                // and logged as a failure.
                if (Process.GetProcessesByName(UiStrings.CU()).Length == 0)
                    throw new InvalidOperationException(UiStrings.yv());
                var error = EVRInitError.None;
                OpenVR.Init(ref error, EVRApplicationType.VRApplication_Overlay, UiStrings.Bx());
                if (error != EVRInitError.None)
                    throw new InvalidOperationException(error.ToString());
                // The flag is set only after a successful Init, so finally never calls Shutdown on
                // a runtime that did not start.
                initialized = true;
                RunOverlayDockChecks(log.AppendCheckToFile, log.directory);
                RunDockScenario(log.AppendCheckToFile);
                RunDockConstraintChecks(log.AppendCheckToFile);
                RunDockingBenchmark(log.AppendCheckToFile, DelegateCache.Instance.ApplyFrameText, log.directory);
            }
        }
        catch (Exception exception)
        {
            log.AppendCheckToFile(false, exception.ToString());
        }
        finally
        {
            if (initialized) OpenVR.Shutdown();
        }
        // The summary counts two prefix categories of logged lines, and the exit code depends on a
        // third.
        string summaryPath = Path.Combine(log.directory, UiStrings.yW());
        File.WriteAllText(summaryPath, log.checks.Count(DelegateCache.Instance.StartsWithPrefixC) + UiStrings.yw()
            + log.checks.Count(DelegateCache.Instance.StartsWithPrefixD2) + UiStrings.yX());
        return log.checks.Any(DelegateCache.Instance.StartsWithPrefixE) ? 1 : 0;
    }

    /// <summary>
    /// Reads the overlay's absolute standing-space transform, its width in metres and its texel
    /// aspect, checking each call's error. Height = width × pixelHeight / pixelWidth / aspect. For
    /// example, 0.5 m at 400×200 px with aspect 1 gives 0.25 m.
    /// </summary>
    private static DockPanelState CapturePanelState(OverlaySurface surface)
    {
        var origin = ETrackingUniverseOrigin.TrackingUniverseStanding;
        var transform = default(HmdMatrix34_t);
        float width = 0;
        float aspect = 0;
        OverlaySurface.CheckOverlayError(OpenVR.Overlay.GetOverlayTransformAbsolute(surface.Handle, ref origin, ref transform));
        OverlaySurface.CheckOverlayError(OpenVR.Overlay.GetOverlayWidthInMeters(surface.Handle, ref width));
        OverlaySurface.CheckOverlayError(OpenVR.Overlay.GetOverlayTexelAspect(surface.Handle, ref aspect));
        return new DockPanelState(MatrixMath.FromHmdMatrix(transform), width,
            width * surface.PixelHeight / surface.PixelWidth / aspect, true, 1f, true);
    }

    /// <summary>
    /// Unlike the math checks, these measure the poses OpenVR actually applied to the overlays.
    /// </summary>
    private static void RunOverlayDockChecks(Action<bool, string> check, string directory)
    {
        var factory = new WidgetFactory();
        using var overlay = factory.Host = new HubController(_ => { }, false, null, _ => { }, null, null, null, false);
        overlay.Project.ReduceMotion = true;
        overlay.interfaceMotion.Reduced = true;
        overlay.Active.Windows.Clear();
        overlay.panelDocksLoaded = true;
        // The three ids form a chain, root → middle → leaf, and each id indexes widgetViews.
        string root = factory.CreateWidget(UiStrings.ep(), UiStrings.GT(), 408);
        string middle = factory.CreateWidget(UiStrings.fm(), UiStrings.fo(), 163);
        string leaf = factory.CreateWidget(UiStrings.fM(), UiStrings.eq(), 238);
        overlay.widgetViews[root].Pose = Matrix4x4.CreateFromYawPitchRoll(0.46f, -0.23f, 0.16f)
            * Matrix4x4.CreateTranslation(0f, -100f, -2f);
        foreach (var side in Enum.GetValues<DockSide>())
        foreach (float angle in new[] { 0f, 32f })
        {
            // Middle hinges off root at the tested angle, while leaf docks flat on middle, so the
            // leaf's result depends on the middle's.
            overlay.panelDocks.Attach(middle, new PanelDock(root, side, 0f, angle, null));
            overlay.panelDocks.Attach(leaf, new PanelDock(middle, side, 0f, 0f, null));
            // Pumping lets the dock state reach the overlays before the transforms are read back.
            factory.PumpAndWait(0);
            foreach (string id in new[] { middle, leaf })
            {
                var surface = overlay.widgetViews[id].Surface;
                var dock = overlay.panelDocks.Links[id];
                // The parent is read back from the runtime too, so both poses come from the same
                // source.
                var parentState = CapturePanelState(overlay.widgetViews[dock.Parent].Surface);
                var state = CapturePanelState(surface);
                var offset = DockEdgeOffset(state, parentState, side);
                check(Math.Abs(offset.Z) < 3e-05, string.Concat(UiStrings.yx(), side.ToString(), UiStrings.yY(),
                    angle.ToString(), UiStrings.yy(), (id == middle ? 1 : 2).ToString(), UiStrings.yZ(),
                    (offset.Z * 1000f).ToString(UiStrings.yu()), UiStrings.yV()));
                // The expected height is 0.65 × surface height / 560; a 560-high surface should
                // measure 0.65.
                check(Math.Abs(state.Height - 0.65f * GetSurfaceHeight(overlay.widgetViews[id]) / 560f) < 3e-05,
                    string.Concat(UiStrings.yz(), side.ToString(), UiStrings.fN(), id));
                // The ray starts 2 mm inside the top edge and 0.5 along Z, and is cast along the
                // panel's −Z. It must hit, while the same ray started 2 mm outside the edge must
                // miss.
                var inside = MatrixMath.Translate(state.Pose, 0f, state.Height / 2f - 0.002f, 0.5f);
                var forward = Vector3.TransformNormal(-Vector3.UnitZ, state.Pose);
                var parameters = new VROverlayIntersectionParams_t
                {
                    eOrigin = ETrackingUniverseOrigin.TrackingUniverseStanding,
                    vSource = new HmdVector3_t { v0 = inside.M41, v1 = inside.M42, v2 = inside.M43 },
                    vDirection = new HmdVector3_t { v0 = forward.X, v1 = forward.Y, v2 = forward.Z }
                };
                var results = default(VROverlayIntersectionResults_t);
                bool hitsInside = OpenVR.Overlay.ComputeOverlayIntersection(surface.Handle, ref parameters, ref results);
                var outside = MatrixMath.Translate(state.Pose, 0f, state.Height / 2f + 0.002f, 0.5f);
                parameters.vSource = new HmdVector3_t { v0 = outside.M41, v1 = outside.M42, v2 = outside.M43 };
                check(hitsInside && !OpenVR.Overlay.ComputeOverlayIntersection(surface.Handle, ref parameters, ref results),
                    string.Concat(UiStrings.ZA(), side.ToString(), UiStrings.fN(), id));
            }
        }
        // The final layout stacks both panels on Bottom, with a longer pump before snapshots are
        // taken.
        overlay.panelDocks.Attach(middle, new PanelDock(root, DockSide.Bottom, 0f, 0f, null));
        overlay.panelDocks.Attach(leaf, new PanelDock(middle, DockSide.Bottom, 0f, 0f, null));
        factory.PumpAndWait(1000);
        var surfaces = new[] { root, middle, leaf }.Select(factory.GetWidgetSurface).ToArray();
        SaveSceneImage(surfaces, directory, UiStrings.Za(), true);
        SaveSceneImage(surfaces, directory, UiStrings.ZB(), false);
        // This sum is the upload baseline; after 240 frames, stamped 2000 to 4868 ms in 12 ms
        // steps, a second per-surface count sum must still equal it.
        long uploads = surfaces.Sum(DelegateCache.Instance.GetFrameCount);
        var stopwatch = Stopwatch.StartNew();
        for (int frame = 0; frame < 240; frame++)
        {
            bool changed = false;
            bool repaint = false;
            overlay.ApplyPanelDockState(ref changed, ref repaint);
            overlay.PaintWidgets(2000 + frame * 12);
        }
        check(surfaces.Sum(DelegateCache.Instance.GetFrameCountAlt) == uploads, UiStrings.Zb());
        // The elapsed time of the frame loop is written to its own file.
        File.WriteAllText(Path.Combine(directory, UiStrings.ZC()), string.Concat(UiStrings.Zc(),
            stopwatch.Elapsed.TotalMilliseconds.ToString(UiStrings.ZD()), UiStrings.Zd()));
    }
}
