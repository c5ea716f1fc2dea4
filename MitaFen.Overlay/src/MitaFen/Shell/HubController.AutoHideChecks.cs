/*
 * Runs scripted self-checks of the hub's docked overlay panels, each on a fresh HubController with
 * reduced motion, and reports every result through the caller's check callback.
 * RunDockingBenchmark drives corner resizes and drag-scaling of chained docked panels for every
 * DockSide, times each resize step, and writes median, 95th-percentile and maximum timings to a
 * file. It then calls RunAutoHideChecks and RunKeyboardTest in that order. SaveWorkspaceSnapshot
 * composites several panel surfaces into one PNG, laid out by their poses relative to the first
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell
{
    internal sealed partial class HubController : IHeadsetSession, IDisposable
    {
        /// <summary>
        /// Runs the docking cases first, then the sibling-clamp cases, then writes the timing file.
        /// The timing file is written only after both loops finish, because it needs every
        /// collected sample.
        /// </summary>
        private static void RunDockingBenchmark(Action<bool, string> check, Action<OverlaySurface, string> saveImage, string outputDirectory)
        {
            // Collects one sample per resize step: eight steps for each side and corner-offset
            // pair.
            var timings = new List<double>();
            // The scene value is passed by ref to the helpers, which keep the host and panel ids
            // in it between calls.
            HierarchyNode scene = default;
            foreach (DockSide side in Enum.GetValues<DockSide>())
            {
                foreach (var cornerOffset in new[] { 0f, 40.445244f })
                {
                    // Each case gets its own host, which the finally block disposes, so state from
                    // one side or offset never carries into the next.
                    scene.Host = new HubController(_ => { }, false, null, _ => { }, null, null, null, false);
                    try
                    {
                        scene.Host.Project.ReduceMotion = true;
                        scene.Host.interfaceMotion.Reduced = true;
                        scene.Host.Active.Windows.Clear();
                        scene.Host.panelDocksLoaded = true;
                        scene.Host.gesture.DoubleGrab(FollowTarget.Head);
                        scene.Host.gesture.CommitPreview();
                        scene.Host.projection.Complete();
                        // The small Z rotation places the workspace off axis, so the alignment
                        // checks also cover a non-identity orientation.
                        scene.origin = Matrix4x4.CreateRotationZ(0.12f) * Matrix4x4.CreateTranslation(0, -100, -1);
                        scene.root = AddWidgetView(Localization.UiStrings.zn(), 700, 620, ref scene);
                        scene.child = AddWidgetView(Localization.UiStrings.aHW(), 350, 260, ref scene);
                        scene.grandchild = AddWidgetView(Localization.UiStrings.aHw(), 300, 238, ref scene);
                        // The child panel is docked to the root on the current side, and the
                        // grandchild to the child on the same side. This makes a resize of the
                        // child move a dependent panel. A non-zero corner offset also passes 1 as
                        // the third PanelDock argument.
                        scene.Host.panelDocks.Attach(scene.child, new PanelDock(scene.root, side, cornerOffset != 0 ? 1 : 0, cornerOffset));
                        scene.Host.panelDocks.Attach(scene.grandchild, new PanelDock(scene.child, side, 0, 0f));
                        ScrollWidgetTo(0, true, ref scene);

                        var originalFrame = scene.Host.widgetViews[scene.child];
                        var surface = originalFrame.Surface;
                        // The grip pose sits at the child's lower-right corner, one unit out along
                        // Z, with the trigger held.
                        var grip = new ControllerState(1, true, MatrixMath.Translate(surface.Pose, surface.Width / 2, -surface.Height / 2, 1), false, true, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
                        // The hit at UV (0.99, 0.99) lands on the corner, so the first call has to
                        // claim the resize gesture.
                        check(scene.Host.TryHandleResizeGesture(0, grip, new PointerHit(scene.child, surface, new Vector2(0.99f, 0.99f), 1f, null), 10), Localization.UiStrings.aHX() + side);
                        // CornerGain maps drag distance onto X and Y for this dock link. The
                        // controller is moved by amount times each component.
                        var gain = PanelResizeConstraints.CornerGain(scene.Host.panelDocks.Links[scene.child]);
                        var shrinkExact = true;
                        var shrinkBounded = true;
                        Stopwatch eventClock;
                        for (var step = 1; step <= 8; step++)
                        {
                            // The multiplier rises through 1, 2, 3, 4 and then falls through 3, 2,
                            // 1, 0. The drag therefore goes out and returns to its start. At step
                            // 4 the amount is 4 × 30 × 0.0011607142 ≈ 0.139.
                            var amount = (step <= 4 ? step : 8 - step) * 30 * 0.0011607142f;
                            eventClock = Stopwatch.StartNew();
                            scene.Host.TryHandleResizeGesture(0, grip with { Pose = MatrixMath.Translate(grip.Pose, amount * gain.X, -amount * gain.Y, 0f) }, null, 50 + step * 50);
                            ScrollWidgetTo(50 + step * 50, false, ref scene);
                            // Only the resize call and the scroll that follows it are timed. The
                            // raster wait below is excluded.
                            timings.Add(eventClock.Elapsed.TotalMilliseconds);
                            // Waits up to three seconds for any pending raster job, so the
                            // alignment check sees finished surfaces.
                            scene.Host.widgetRasterJob?.Task.Wait(3000);
                            ScrollWidgetTo(50 + step * 50 + 1, true, ref scene);
                            shrinkExact &= AreWidgetsAligned(ref scene);
                            // At the furthest point the child must reach exactly 464 × 384 with no
                            // blocked edges.
                            if (step == 4)
                                shrinkBounded = originalFrame.LayoutWidth == 464 && GetWidgetHeight(originalFrame) == 384 && originalFrame.ResizeBlockedEdges == 0;
                        }
                        // Since the drag ended where it began, the child must be back at 352 ×
                        // 256. Both per-step flags must also have held.
                        check(shrinkExact && shrinkBounded && originalFrame.LayoutWidth == 352 && GetWidgetHeight(originalFrame) == 256, Localization.UiStrings.aHx() + side + Localization.UiStrings.yT() + cornerOffset + Localization.UiStrings.aHY() + originalFrame.LayoutWidth + Localization.UiStrings.afh() + GetWidgetHeight(originalFrame) + Localization.UiStrings.aHy() + shrinkExact + Localization.UiStrings.aHZ() + shrinkBounded);
                        // Releasing the trigger ends the resize. The docked tree must still line
                        // up afterwards.
                        scene.Host.TryHandleResizeGesture(0, grip with { Trigger = false }, null, 550); ScrollWidgetTo(600, true, ref scene);
                        check(AreWidgetsAligned(ref scene), Localization.UiStrings.aHz() + side);
                        // A held grip on the root starts a drag. Scroll of 1 then scales the whole
                        // docked tree over six 40 ms frames.
                        var held = new ControllerState(1, true, scene.origin, true, false, 0, true, false, 0, false, true, null, true, null, null, false, false, false);
                        scene.Host.hands[0] = held;
                        scene.Host.BeginDrag(0, scene.root, null);
                        // panelScaleTime is set to the same time as the first AdvanceDragScale
                        // call, so scaling starts from that time and not from an earlier one.
                        scene.Host.panelScaleTime = 700d;
                        scene.Host.AdvanceDragScale(700);
                        scene.Host.hands[0] = held with { Scroll = 1f };
                        var remainingScaleExact = true;
                        for (var frame = 1; frame <= 6; frame++)
                        {
                            scene.Host.AdvanceDragScale(700d + frame * 40);
                            ScrollWidgetTo(700 + frame * 40, true, ref scene);
                            remainingScaleExact &= AreWidgetsAligned(ref scene);
                        }
                        scene.Host.EndDrag();
                        ScrollWidgetTo(1000, true, ref scene);
                        check(remainingScaleExact && AreWidgetsAligned(ref scene), Localization.UiStrings.ahA() + side);
                        // Images are saved for only one representative case, to keep the output
                        // small.
                        if (side == DockSide.Right && cornerOffset == 0)
                        {
                            saveImage(originalFrame.Surface, Localization.UiStrings.aha());
                            SaveWorkspaceSnapshot(scene.Host, [scene.root, scene.child, scene.grandchild], outputDirectory, Localization.UiStrings.ahB());
                        }
                    }
                    finally
                    {
                        scene.Host?.Dispose();
                    }
                }
            }
            // Second pass: two siblings docked to the same side of the root must never overlap
            // while one of them is resized or scaled.
            HostLinkFirst link = default;
            PoseHold hold = default;
            foreach (DockSide side in Enum.GetValues<DockSide>())
            {
                link.Host = new HubController(_ => { }, false, null, _ => { }, null, null, null, false);
                try
                {
                    link.Host.Project.ReduceMotion = true;
                    link.Host.interfaceMotion.Reduced = true;
                    link.Host.Active.Windows.Clear();
                    link.Host.panelDocksLoaded = true;
                    link.Host.gesture.DoubleGrab(FollowTarget.Head);
                    link.Host.gesture.CommitPreview();
                    link.Host.projection.Complete();
                    hold.pose = Matrix4x4.CreateTranslation(0, -100, -1);
                    // Left and Right docks stack siblings vertically. For those sides the root
                    // uses WidgetWidth and height is the measured dimension; for the other sides
                    // width is measured.
                    hold.vertical = side is DockSide.Left or DockSide.Right;
                    var root = AddButtonWidgetView(Localization.UiStrings.zn(), hold.vertical ? WidgetWidth : 1000, 650, ref link, ref hold);
                    var opacity = AddButtonWidgetView(Localization.UiStrings.aHW(), 350, OpacityWidth, ref link, ref hold);
                    var settings = AddButtonWidgetView(Localization.UiStrings.ahb(), 350, OpacityWidth, ref link, ref hold);
                    // The third PanelDock argument is 1 for one sibling and -1 for the other,
                    // placing them on opposite sides of the dock slot.
                    link.Host.panelDocks.Attach(opacity, new PanelDock(root, side, 1, 0));
                    link.Host.panelDocks.Attach(settings, new PanelDock(root, side, -1, 0));
                    var keyboardWasOpen = false;
                    var pointerHovering = false;
                    link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering);
                    WaitForRaster(link.Host, 0);
                    var originalFrame = link.Host.widgetViews[opacity];
                    var opacityIdle = originalFrame.Surface;
                    hold.held = new ControllerState(1, true, MatrixMath.Translate(opacityIdle.Pose, opacityIdle.Width / 2, -opacityIdle.Height / 2, 1), false, true, 0, true, false, 0f, false, false, null, true, null, null, false, false, false);
                    // The hit UV is the centre of the resize handle divided by the logical size,
                    // so the hit lands on the handle itself.
                    var spacerCenter = ResizeHandleRect(opacityIdle.LogicalWidth, opacityIdle.LogicalHeight);
                    check(link.Host.TryHandleResizeGesture(0, hold.held, new PointerHit(opacity, opacityIdle, new Vector2((float)(spacerCenter.X + spacerCenter.Width / 2) / opacityIdle.LogicalWidth, (float)(spacerCenter.Y + spacerCenter.Height / 2) / opacityIdle.LogicalHeight), 1f, null), 10), Localization.UiStrings.ahC() + side);
                    // ComputeHeldPose(450) pulls far enough that the panel would run into its
                    // sibling.
                    link.Host.TryHandleResizeGesture(0, hold.held with { Pose = ComputeHeldPose(450f, ref hold) }, null, 60);
                    WaitForRaster(link.Host, 100);
                    link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering);
                    // Here gain holds the panel's size along the stacking axis: height for
                    // vertical docks, width otherwise.
                    link.Host.PaintWidgets(101); var gain = hold.vertical ? GetWidgetHeight(originalFrame) : originalFrame.LayoutWidth; var links = link.Host.BuildDockPanelStates(false, false);
                    // The resize must stop short of 470 or 650. It must set ResizeBlockedEdges and
                    // leave zero overlap with the sibling.
                    check(gain < (hold.vertical ? 470 : 650) && originalFrame.ResizeBlockedEdges != 0 && PanelResizeConstraints.Overlap(links[opacity], links[settings]) == 0f, Localization.UiStrings.ahc() + side + Localization.UiStrings.ahD() + gain + Localization.UiStrings.ahd() + originalFrame.ResizeBlockedEdges);
                    if (side == DockSide.Right)
                    {
                        saveImage(opacityIdle, Localization.UiStrings.ahE());
                        SaveWorkspaceSnapshot(link.Host, [root, opacity, settings], outputDirectory, Localization.UiStrings.ahe());
                    }
                    // Pulling back to 434 must shrink the panel below the clamped size. Releasing
                    // the trigger must then clear the blocked edges.
                    link.Host.TryHandleResizeGesture(0, hold.held with { Pose = ComputeHeldPose(434f, ref hold) }, null, 150); WaitForRaster(link.Host, 200);
                    check((hold.vertical ? GetWidgetHeight(originalFrame) : originalFrame.LayoutWidth) < gain, Localization.UiStrings.ahF() + side); link.Host.TryHandleResizeGesture(0, hold.held with { Trigger = false }, null, 240);
                    check(originalFrame.ResizeBlockedEdges == 0, Localization.UiStrings.ahf() + side);
                    // A grip at the panel's own pose starts a drag of the docked sibling instead
                    // of a resize.
                    var shrinkOutward = new ControllerState(1, true, originalFrame.Pose, true, false, 0, true, false, 0f, false, true, null, true, null, null, false, false, false);
                    link.Host.hands[0] = shrinkOutward;
                    link.Host.BeginDrag(0, opacity, null);
                    link.Host.panelScaleTime = ModifierDoubleTapMs; link.Host.AdvanceDragScale(ModifierDoubleTapMs);
                    link.Host.hands[0] = shrinkOutward with { Scroll = 1f };
                    // Twelve frames of Scroll 1 grow the panel. Dock state is reapplied every
                    // frame, so the clamp is recomputed against the sibling.
                    for (var frame = 1; frame <= 12; frame++)
                    {
                        link.Host.AdvanceDragScale(300 + frame * 40); link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering);
                        WaitForRaster(link.Host, 300 + frame * 40);
                    }
                    links = link.Host.BuildDockPanelStates(false, false);
                    check(originalFrame.ResizeBlockedEdges != 0 && PanelResizeConstraints.Overlap(links[opacity], links[settings]) == 0f, Localization.UiStrings.ahG() + side);
                    var outwardScale = originalFrame.Scale;
                    // Reversing the scroll for a single step must lower the scale even while an
                    // edge is blocked.
                    link.Host.hands[0] = shrinkOutward with { Scroll = -1f }; link.Host.AdvanceDragScale(820);
                    check(originalFrame.Scale < outwardScale, Localization.UiStrings.ahg() + side + Localization.UiStrings.ahH() + outwardScale.ToString(Localization.UiStrings.ahh()) + Localization.UiStrings.ahI() + originalFrame.Scale.ToString(Localization.UiStrings.ahh()) + Localization.UiStrings.ahi() + originalFrame.ResizeBlockedEdges);
                    link.Host.FinishDrag();
                    link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering); WaitForRaster(link.Host, 850);
                    // After FinishDrag the panel must still be docked to the root and clear of its
                    // sibling.
                    check(link.Host.panelDocks.Links[opacity].Parent == root && PanelResizeConstraints.Overlap(link.Host.BuildDockPanelStates(false, false)[opacity], link.Host.BuildDockPanelStates(false, false)[settings]) == 0f, Localization.UiStrings.ahJ() + side);
                }
                finally
                {
                    link.Host?.Dispose();
                }
            }
            // Sorting makes index Count/2 the median, (int)(Count*0.95) the 95th percentile and
            // the last element the maximum. For 64 samples these are indices 32, 60 and 63.
            timings.Sort();
            var timingPath = Path.Combine(outputDirectory, Localization.UiStrings.ahj());
            File.WriteAllText(timingPath, Localization.UiStrings.ahK() + timings[timings.Count / 2].ToString(Localization.UiStrings.yu()) + Localization.UiStrings.ahk() + timings[(int)(timings.Count * .95)].ToString(Localization.UiStrings.yu()) + Localization.UiStrings.ahL() + timings[^1].ToString(Localization.UiStrings.yu()) + Localization.UiStrings.ahl());
            RunAutoHideChecks(check);
            RunKeyboardTest(check, saveImage);
        }

        /// <summary>
        /// Runs once with stage mode off and once with it on. Each run checks that hovering a
        /// docked panel keeps auto-hide from firing.
        /// </summary>
        private static void RunAutoHideChecks(Action<bool, string> check)
        {
            foreach (var stage in new[] { false, true })
            {
                HostLinkSecond link = default;
                link.Host = new HubController(_ => { }, false, null, _ => { }, null, null, null, false);
                try
                {
                    link.Host.Project.ReduceMotion = true;
                    link.Host.interfaceMotion.Reduced = true;
                    link.Host.Active.Windows.Clear();
                    link.Host.Active.Add(new HubWindow { Width = 800, Height = 450 });
                    link.Host.Active.StageMode = stage;
                    link.Host.Active.AutoHide = true;
                    // With a hide delay of one second, any idle gap above 1000 ms should hide the
                    // panels.
                    link.Host.PresetHideSeconds = 1;
                    link.Host.panelDocksLoaded = true;
                    link.Host.gesture.DoubleGrab(FollowTarget.Head);
                    link.Host.gesture.CommitPreview();
                    link.Host.projection.Complete();
                    link.Host.SetNormalGroupPose(Matrix4x4.CreateTranslation(0, -100, -2));
                    var compactPanel = AddDefaultWidgetView(Localization.UiStrings.ahM(), ref link);
                    var opacityPanel = AddDefaultWidgetView(Localization.UiStrings.ahm(), ref link);
                    var infoPanel = AddDefaultWidgetView(Localization.UiStrings.ahN(), ref link);
                    // The panels form a chain: compact on the right of the frame window, opacity
                    // below compact, info to the right of opacity.
                    link.Host.panelDocks.Attach(compactPanel, new PanelDock(Localization.UiStrings.FrameWindow(), DockSide.Right, 0, 0f));
                    link.Host.panelDocks.Attach(opacityPanel, new PanelDock(compactPanel, DockSide.Bottom, 0, 0f));
                    link.Host.panelDocks.Attach(infoPanel, new PanelDock(opacityPanel, DockSide.Right, 0, 0f));
                    var keyboardWasOpen = false;
                    var pointerHovering = false;
                    link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering);
                    WaitForRaster(link.Host, 0);
                    var shownAt = 0d;
                    // For each panel the controller aims straight at its surface. The hit test
                    // must return that panel. Then 5000 ms pass with no hide.
                    foreach (var id in new[] { compactPanel, opacityPanel, infoPanel })
                    {
                        var pose = link.Host.widgetViews[id].Surface.Pose;
                        link.Host.hands[0] = new ControllerState(1, true, MatrixMath.Translate(pose, 0, 0, 1), false, false, 0, true, false, 0f, false, false, null, true, null, null, false, false, false);
                        check(link.Host.FindHitTarget(link.Host.hands[0], null)?.Kind == id, $"{Localization.UiStrings.ahn()}{stage}{Localization.UiStrings.fN()}{id}");
                        link.Host.CaptureSchedule(shownAt, true, false);
                        shownAt += 5_000;
                        link.Host.CaptureSchedule(shownAt, true, false);
                        check(!link.Host.idle.Hidden, $"{Localization.UiStrings.ahO()}{stage}{Localization.UiStrings.fN()}{id}");
                    }
                    // Moves the pointer off every panel. The gap from shownAt + 1 to shownAt +
                    // 1102 is 1101 ms, past the one-second delay.
                    link.Host.hands[0] = link.Host.hands[0] with { Pose = Matrix4x4.CreateTranslation(30, -100, -1) };
                    link.Host.CaptureSchedule(shownAt + 1, true, false);
                    link.Host.CaptureSchedule(shownAt + 1_102, true, false);
                    link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering);
                    link.Host.PaintWidgets(shownAt + 1_200);
                    // Besides hiding, every widget view must have settled its visual activity.
                    check(link.Host.idle.Hidden && link.Host.widgetViews.Values.All(o => o.Activity == VisualActivity.Settled), $"{Localization.UiStrings.aho()}{stage}");
                    link.Host.idle.Reset();
                    // Removing the link undocks the info panel. Moving its pose places it apart
                    // from the chain.
                    link.Host.panelDocks.Links.Remove(infoPanel);
                    link.Host.widgetViews[infoPanel].Pose = Matrix4x4.CreateTranslation(10, -100, -2);
                    link.Host.ApplyPanelDockState(ref keyboardWasOpen, ref pointerHovering);
                    WaitForRaster(link.Host, shownAt + 1300);
                    link.Host.hands[0] = new ControllerState(1, true, MatrixMath.Translate(link.Host.widgetViews[infoPanel].Surface.Pose, 0, 0, 1), false, false, 0, true, false, 0f, false, false, null, true, null, null, false, false, false);
                    // With the pointer on the undocked panel for 1101 ms, the hub must still hide.
                    link.Host.CaptureSchedule(shownAt + 1400, true, false);
                    link.Host.CaptureSchedule(shownAt + 2501, true, false);
                    check(link.Host.idle.Hidden, $"{Localization.UiStrings.ahP()}{stage}");
                }
                finally
                {
                    link.Host?.Dispose();
                }
            }
        }

        /// <summary>
        /// Checks the on-screen keyboard in two ways. A pressed key must change rendered pixels,
        /// and a latched modifier must wrap the next key in the expected event order.
        /// </summary>
        private static void RunKeyboardTest(Action<bool, string> check, Action<OverlaySurface, string> saveImage)
        {
            var events = new List<(ushort Key, bool Down)>();
            using var host = new HubController(_ => { }, false, null, _ => { }, null, null, null, false);
            // Key events go to this list and not to the desktop, so their order can be compared.
            host.desktopInput.KeyTestSink = (key, down) => events.Add((key, down));
            host.keyboardOpen = true;
            host.keyboard = new OverlaySurface(Localization.UiStrings.ahp(), FloatingPanelOrder);
            host.keyboard.SetPlacement(Matrix4x4.CreateTranslation(0, -100, -1), host.KeyboardMeters, 1);
            // Pressing and releasing the modifier leaves it latched for the next key.
            host.PressModifier(0, HelpGap, 0);
            host.ReleaseModifier(0, 50, false);
            host.keyboard.UploadBitmap(host.RenderKeyboard());
            host.keyboard.SetVisible(true);
            saveImage(host.keyboard, Localization.UiStrings.ahQ());
            // Picks the first actionable key whose bounds lie strictly inside the keyboard, so the
            // sampled pixel is not on the border.
            var letter = host.keyboardHits.First(o => o.Activate is not null && o.Bounds.Left > 0 && o.Bounds.Top > 0 && o.Bounds.Right < host.KeyboardWidth && o.Bounds.Bottom < host.KeyboardHeight);
            // Takes the byte offset of a point 10 logical units inside the key's top-left corner,
            // scaled to pixels, four bytes per pixel. For a 1000-unit-wide keyboard rendered 2000
            // pixels wide, Left 50 maps to column 120.
            var offset = ((int)((letter.Bounds.Top + 10) * host.keyboard.PixelHeight / host.KeyboardHeight) * host.keyboard.PixelWidth + (int)((letter.Bounds.Left + 10) * host.keyboard.PixelWidth / host.KeyboardWidth)) * 4;
            var normal = host.keyboard.ReadOverlayPixels();
            // Activates the first actionable key at 0.5.
            host.keyboardHits.First(o => o.Activate is not null).Activate(.5f);
            host.keyboard.UploadBitmap(host.RenderKeyboard());
            // The 160 ms pause lets the press animation run before the second render.
            Thread.Sleep(160);
            host.keyboard.UploadBitmap(host.RenderKeyboard());
            saveImage(host.keyboard, Localization.UiStrings.ahq());
            var pressed = host.keyboard.ReadOverlayPixels();
            // Compares only the first three bytes of the pixel, leaving out the fourth.
            check(host.cachedKeyboardMotionComplete && !normal.AsSpan(offset, 3).SequenceEqual(pressed.AsSpan(offset, 3)), Localization.UiStrings.ahR());
            // Expected order: the modifier with false, key 191 with false and then true, and the
            // modifier with true. Afterwards no modifiers may remain latched.
            check(events.SequenceEqual([((ushort)HelpGap, false), ((ushort)191, false), ((ushort)191, true), ((ushort)HelpGap, true)]) && host.keyboardModifiers.Count == 0, Localization.UiStrings.ahr());
        }

        /// <summary>
        /// Lays the given panels out in the first panel's local space. Only their translations and
        /// sizes are used. The result is saved as one PNG.
        /// </summary>
        private static void SaveWorkspaceSnapshot(HubController host, string[] ids, string outputDirectory, string name)
        {
            var panels = ids.Select(id => host.widgetViews[id].Surface).ToArray();
            // Multiplying by the inverse of the first panel's pose expresses every pose relative
            // to it. The first panel ends up at the origin.
            Matrix4x4.Invert(panels[0].Pose, out var inverse);
            var poses = panels.Select(o => o.Pose * inverse).ToArray();
            // Each bound is a panel centre plus or minus half its size.
            var minX = panels.Select((o, i) => poses[i].M41 - o.Width / 2).Min();
            var maxX = panels.Select((o, i) => poses[i].M41 + o.Width / 2).Max();
            var minY = panels.Select((o, i) => poses[i].M42 - o.Height / 2).Min();
            var maxY = panels.Select((o, i) => poses[i].M42 + o.Height / 2).Max();
            // Each unit becomes 750 pixels. The 48 adds 24 on each side; the 72 adds 24 on top and
            // 48 on the bottom for the caption.
            var w = (int)((maxX - minX) * 750) + 48;
            var h = (int)((maxY - minY) * 750) + 72;
            var drawing = new DrawingVisual();
            using (var c = drawing.RenderOpen())
            {
                c.DrawRectangle(Brushes.DimGray, null, new(0, 0, w, h));
                for (var i = 0; i < panels.Length; i++)
                {
                    var panel = panels[i];
                    var bytes = panel.ReadOverlayPixels();
                    for (var o = 0; o < bytes.Length; o += 4)
                        (bytes[o], bytes[o + 2]) = (bytes[o + 2], bytes[o]);
                    var source = BitmapSource.Create(panel.PixelWidth, panel.PixelHeight, 96, 96, PixelFormats.Bgra32, null, bytes, panel.PixelWidth * 4);
                    // Y is measured down from maxY, because image rows grow downward while pose Y
                    // grows upward.
                    c.DrawImage(source, new(24 + (poses[i].M41 - panel.Width / 2 - minX) * 750, 24 + (maxY - poses[i].M42 - panel.Height / 2) * 750, panel.Width * 750, panel.Height * 750));
                }
                // The caption sits 32 pixels above the bottom, inside the extra bottom margin.
                c.DrawText(new(Localization.UiStrings.ahS(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new(Localization.UiStrings.ZG()), 15, Brushes.White, 1), new(24, h - 32));
            }
            var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            target.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var stream = File.Create(Path.Combine(outputDirectory, name + Localization.UiStrings.IZ()));
            encoder.Save(stream);
        }
    }
}
