/*
 * Helper methods for HubController, grouped into four kinds. Some look up live extensions and
 * widget contributions in extensionSnapshot. Others test hover points against hit regions, build
 * synthetic controller states and poses, and decide which hand may scroll or drive grab-stick
 * actions. A further set drives a check harness: it resets the controller to a neutral state, adds
 * widget views, checks dock alignment and pixel coverage, and records pass/fail lines and PNG
 * snapshots to a directory. The blocking waits either pump nested dispatcher frames (ShowDialog,
 * AwaitTask) or sleep or spin the calling thread (WaitWithTimeout, WaitForSurface), so each one
 * must be called from a thread that suits it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Returns the item's extension, title and provider together with its widget contribution. The
    /// contribution is found by taking the one live extension the filter matches and then the one
    /// widget in that package's manifest it matches. Single throws if either step finds zero
    /// matches or more than one.
    /// </summary>
    private (string, WidgetContribution, string, string) WidgetSourceOf(ExtensionListItem item)
    {
        ExtensionMatchFilter filter = new ExtensionMatchFilter();
        filter.selection = item;
        return (filter.selection.Extension,
            extensionSnapshot.Live.Single(filter.MatchesExtension).Package.Manifest.Contributes.Widgets.Single(filter.MatchesContribution),
            filter.selection.Title,
            filter.selection.Provider);
    }

    /// <summary>
    /// Live is read now, but the Where filter runs lazily, each time the caller enumerates the
    /// result.
    /// </summary>
    private IEnumerable<ExtensionLive> LiveExtensionsFor(ExtensionInstance instance)
    {
        InstanceExtensionMatcher matcher = new InstanceExtensionMatcher();
        matcher.instance2 = instance;
        return extensionSnapshot.Live.Where(matcher.MatchesInstanceExtension);
    }

    /// <summary>
    /// Builds a hint bitmap from three UiStrings texts, passing null as the last argument.
    /// </summary>
    private BitmapSource CreateBlankRaster()
    {
        return CreateHintBitmap(UiStrings.aoB(), UiStrings.Bx(), UiStrings.ky(), null);
    }

    /// <summary>
    /// Scales the normalized hover position by a fixed 152 by 112 size before the containment test;
    /// for example, hoverUv (0.5, 0.25) tests the point (76, 28).
    /// </summary>
    private bool GetUserConfiguration(HitRegion region)
    {
        return region.Bounds.Contains(new Point(hoverUv.X * 152f, hoverUv.Y * 112f));
    }

    /// <summary>
    /// Same test as above, but scaled by WristUiWidth and WristUiHeight instead of fixed numbers.
    /// </summary>
    private bool IsHoverInsideWristBounds(HitRegion region)
    {
        return region.Bounds.Contains(new Point(hoverUv.X * WristUiWidth, hoverUv.Y * WristUiHeight));
    }

    /// <summary>
    /// Pushes three layers (opacity, translation, scale) and pops all three, so the caller's
    /// DrawingContext stack is left as it was. The scale is pushed inside the translation, so the
    /// digit is first scaled by 1.15 and then placed 5 right of the box's left edge and 3 below
    /// top.
    /// </summary>
    private static void DrawGlyph(char glyph, double top, double opacity, ref DrawingContextHolder holder, ref BoundsHolder bounds)
    {
        holder.Drawing.PushOpacity(opacity);
        holder.Drawing.PushTransform(new TranslateTransform(bounds.box.X + 5d, top + 3d));
        holder.Drawing.PushTransform(new ScaleTransform(1.15, 1.15));
        DrawDigitSegments(holder.Drawing, glyph, 0d, 0d);
        holder.Drawing.Pop();
        holder.Drawing.Pop();
        holder.Drawing.Pop();
    }

    /// <summary>
    /// The last element is null when there is no input object; otherwise it reports whether that
    /// hand index is captured.
    /// </summary>
    private HandStatus<int, bool, bool, bool, bool?> BuildInputSnapshot(ControllerState hand, int index)
    {
        return new HandStatus<int, bool, bool, bool, bool?>(index, hand.Valid, hand.Bound, hand.AimAvailable, input?.IsCaptured(index));
    }

    private void ResetUiTimer()
    {
        nextUi = 0d;
    }

    private TextEditBuffer GetPresetNameBuffer()
    {
        return presetNameEdit;
    }

    /// <summary>
    /// Each loop pushes a nested DispatcherFrame with its own 20 ms DispatcherTimer wired to
    /// OnTimerTick, so dispatcher work keeps running on this thread while it waits. The 15 second
    /// deadline is counted from the call and checked only after the condition fails. A condition
    /// that turns true at the deadline therefore still returns normally; otherwise TimeoutException
    /// is thrown.
    /// </summary>
    internal static void ShowDialog(Func<bool> condition)
    {
        long deadline = Environment.TickCount64 + 15000L;
        while (!condition())
        {
            FrameTimeout timeout = new FrameTimeout();
            if (Environment.TickCount64 >= deadline)
            {
                throw new TimeoutException();
            }
            timeout.frame = new DispatcherFrame();
            timeout.timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20L) };
            timeout.timer.Tick += timeout.OnTimerTick;
            timeout.timer.Start();
            Dispatcher.PushFrame(timeout.frame);
        }
    }

    /// <summary>
    /// Pumps the dispatcher through ShowDialog until the task is done, then GetResult returns the
    /// value or rethrows the task's own exception unwrapped. A task still unfinished after 15
    /// seconds ends in TimeoutException instead.
    /// </summary>
    internal static T AwaitTask<T>(Task<T> task)
    {
        TaskHolder<T> holder = new TaskHolder<T> { task = task };
        ShowDialog(holder.IsDone);
        return holder.task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Maps a logical point on the surface to a local offset. X becomes (x / LogicalWidth - 0.5) *
    /// Width, Y is flipped so that logical top is positive, and the pose sits 0.4 along Z. The
    /// surface center therefore maps to the surface origin. The state uses device uint.MaxValue,
    /// and pressed sets the trigger-position flag.
    /// </summary>
    internal static ControllerState CreateSurfaceCursor(OverlaySurface surface, Point point, bool pressed = false)
    {
        Matrix4x4 pose = MatrixMath.Translate(surface.Pose, ((float)point.X / surface.LogicalWidth - 0.5f) * surface.Width, (0.5f - (float)point.Y / surface.LogicalHeight) * surface.Height, 0.4f);
        return new ControllerState(uint.MaxValue, true, pose, false, pressed, 0f, true, false, 0f, false, false, pose, true, null, null, false, false, false);
    }

    /// <summary>
    /// The result line is recorded before the throw, so a failing check appears in the list and
    /// also stops the sequence that called it.
    /// </summary>
    private static void AddCheckResult(bool passed, string message, ref CheckContext state)
    {
        state.checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
        if (!passed)
        {
            throw new InvalidOperationException(message);
        }
    }

    private static void SaveRasterPng(BitmapSource image, string name, ref CheckContext state)
    {
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // File.Create overwrites any earlier file with the same name in state.directory.
        using (FileStream stream = File.Create(Path.Combine(state.directory, name + UiStrings.IZ())))
        {
            encoder.Save(stream);
        }
    }

    private static void SaveSurfacePixels(OverlaySurface surface, string name, ref CheckContext state)
    {
        // Swaps the first and third byte of every 4-byte pixel before the buffer is read as
        // Bgra32; the stride assumes tightly packed rows of PixelWidth * 4 bytes.
        byte[] pixels = surface.ReadOverlayPixels();
        for (int i = 0; i < pixels.Length; i += 4)
        {
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        }
        SaveRasterPng(BitmapSource.Create(surface.PixelWidth, surface.PixelHeight, 96d, 96d, PixelFormats.Bgra32, null, pixels, surface.PixelWidth * 4), name, ref state);
    }

    private static void RotateLookAt(double degrees, ref HarnessScope scope, ref LookAtHolder look)
    {
        // Converts degrees to radians (90 becomes π/2) and applies the Y rotation before
        // look.lookAt, replacing the owner's input with a head input built from the result.
        scope.Owner.input = CreateHeadInput(Matrix4x4.CreateRotationY((float)(degrees * Math.PI / 180d)) * look.lookAt, true);
    }

    private static bool HasOpaqueCoverage(Rect area, ref ImageFrame frame)
    {
        // Pixels per DIP, for example 192 px over a width of 96 gives 2. The area is scaled by
        // this value, and the loop bounds are clamped to the image's pixel size on the bottom and
        // right.
        double scale = frame.image.PixelWidth / frame.image.Width;
        int count = 0;
        for (int y = (int)(area.Top * scale); y < Math.Min((double)frame.image.PixelHeight, area.Bottom * scale); y++)
        {
            for (int x = (int)(area.Left * scale); x < Math.Min((double)frame.image.PixelWidth, area.Right * scale); x++)
            {
                int offset = y * frame.stride + x * 4;
                // A pixel counts only when all four bytes exceed 180; more than 40 such pixels
                // means the area is covered.
                if (frame.pixels[offset] > 180 && frame.pixels[offset + 1] > 180 && frame.pixels[offset + 2] > 180 && frame.pixels[offset + 3] > 180)
                {
                    count++;
                }
            }
        }
        return count > 40;
    }

    /// <summary>
    /// Clears drag, press and gesture state before overwriting the hands, then clears the grip and
    /// trigger history so that no edge from an earlier step carries over. Hand 1 is the same
    /// neutral state with Device 2, and the pass ends with page 0, the settings panel open and both
    /// menus set to UiStrings.Bx().
    /// </summary>
    private static void ResetToNeutralState(ref HarnessState state)
    {
        state.Owner.CancelLayoutDrag();
        state.Owner.FinishDrag();
        state.Owner.ReleasePress(true);
        state.Owner.gesture.Hide();
        state.Owner.gesture.DoubleGrab(FollowTarget.Head);
        state.Owner.gesture.CommitPreview();
        state.Owner.hands[0] = state.neutral;
        state.Owner.hands[1] = state.neutral with { Device = 2u };
        Array.Clear(state.Owner.waitForRelease);
        Array.Clear(state.Owner.previousGrip);
        Array.Clear(state.Owner.previousTrigger);
        state.Owner.page = 0;
        state.Owner.workspaceMenu = UiStrings.Bx();
        state.Owner.sourcePicker = UiStrings.Bx();
        state.Owner.settingsOpen = true;
    }

    private static void RunSettingsOpenSequence(ref HarnessState state)
    {
        ResetToNeutralState(ref state);
        state.Owner.ApplySettingsPage(0);
        state.Owner.SelectSettingsPage(1);
        state.Owner.componentScroll[0] = 56d;
        // Called before layoutCards and settingsContentViewport are read below, after page 1 is
        // selected and scrolled to 56.
        state.Owner.GetSettingsBitmap();
        // Clipping the first card to the content viewport keeps the click on its visible part.
        // Dividing the clipped center by SettingsWidth and SettingsHeight gives the normalized
        // position passed in the hit.
        Rect card = Rect.Intersect(state.Owner.layoutCards.Values.First(), state.Owner.settingsContentViewport);
        state.Owner.hands[0] = state.neutral with { Trigger = true };
        state.Owner.previousTrigger[0] = true;
        state.Owner.HandleLayoutClick(0, new PointerHit(UiStrings.SettingsWindow(), null, new Vector2((float)((card.X + card.Width / 2d) / state.Owner.SettingsWidth), (float)((card.Y + card.Height / 2d) / state.Owner.SettingsHeight)), 1f, null));
    }

    private static void ApplyGripTrigger(double time, bool grip, ref HarnessState state)
    {
        // Both hands take the same grip value, but only hand 0 holds the trigger; UpdateGesture
        // then runs at the given time.
        state.Owner.hands[0] = state.neutral with { Grip = grip, Trigger = true };
        state.Owner.hands[1] = state.neutral with { Device = 2u, Grip = grip };
        state.Owner.UpdateGesture(time, true);
    }

    internal static bool IsSamePose(Matrix4x4 first, Matrix4x4 second)
    {
        // Compares translations and the transformed up vectors, each within 0.0001.
        // TransformNormal ignores translation, and a rotation purely about the Y axis leaves the
        // up vector unchanged, so such a rotation still counts as the same pose.
        return Vector3.Distance(first.Translation, second.Translation) < 0.0001f && Vector3.Distance(Vector3.TransformNormal(Vector3.UnitY, first), Vector3.TransformNormal(Vector3.UnitY, second)) < 0.0001f;
    }

    internal static DockPanelState CreateDockStateAt(Vector2 size)
    {
        // Identity pose with the given width and height; the remaining arguments are true, 1 and
        // true.
        return new DockPanelState(Matrix4x4.Identity, size.X, size.Y, true, 1f, true);
    }

    internal static DockPanelState CreateDefaultDockState(Vector2 size)
    {
        return new DockPanelState(Matrix4x4.Identity, size.X, size.Y, true, 1f, true);
    }

    private static string AddWidgetView(string name, int width, int height, ref HierarchyNode node)
    {
        WidgetView view = new WidgetView
        {
            Definition = new WidgetDefinition { Name = name, Kind = UiStrings.eq(), Text = UiStrings.aSr() },
            Open = true,
            Visible = true,
            LayoutWidth = width,
            LayoutHeight = height,
            Pose = node.origin
        };
        // The key is UiStrings.wD() followed by the definition Id, the same form WidgetViewKey
        // builds; an existing view under that key is replaced.
        string key = UiStrings.wD() + view.Definition.Id.ToString();
        node.Host.widgetViews[key] = view;
        return key;
    }

    private static void ScrollWidgetTo(double offset, bool waitForRaster, ref HierarchyNode node)
    {
        bool first = false;
        bool second = false;
        // The two flags the dock pass writes back are not read here. The widgets are then painted
        // at the offset either through WaitForRaster or directly.
        node.Host.ApplyPanelDockState(ref first, ref second);
        if (waitForRaster)
        {
            WaitForRaster(node.Host, offset);
            return;
        }
        node.Host.PaintWidgets(offset);
    }

    private static bool AreWidgetsAligned(ref HierarchyNode node)
    {
        Dictionary<string, DockPanelState> states = node.Host.BuildDockPanelStates(false, false);
        bool aligned = true;
        foreach (string key in new string[] { node.child, node.grandchild })
        {
            OverlaySurface surface = node.Host.widgetViews[key].Surface;
            PanelDock link = node.Host.panelDocks.Links[key];
            Matrix4x4 pose = PanelDockGraph.Pose(states[link.Parent], surface.Width, surface.Height, link, 0f);
            // For the child and grandchild, recomputes the expected pose from the parent's dock
            // state and link. It requires translation within 0.0002, and Width / LogicalWidth
            // equal to 0.0011607142 times the panel scale within 1e-6. For example, at scale 1 a
            // logical width of 350 must give a Width of about 0.40625.
            aligned &= Vector3.Distance(pose.Translation, surface.Pose.Translation) < 0.0002f && Math.Abs(surface.Width / surface.LogicalWidth - 0.0011607141932472587 * node.Host.GetPanelScale(key, 0)) < 1e-06;
        }
        OverlaySurface rootSurface = node.Host.widgetViews[node.root].Surface;
        OverlaySurface childSurface = node.Host.widgetViews[node.child].Surface;
        OverlaySurface grandchildSurface = node.Host.widgetViews[node.grandchild].Surface;
        // Also requires zero overlap between root and child and between child and grandchild.
        return aligned && PanelResizeConstraints.Overlap(ToDockState(rootSurface), ToDockState(childSurface)) == 0f && PanelResizeConstraints.Overlap(ToDockState(childSurface), ToDockState(grandchildSurface)) == 0f;
    }

    internal static DockPanelState ToDockState(OverlaySurface surface)
    {
        return new DockPanelState(surface.Pose, surface.Width, surface.Height, true, 1f, true);
    }

    /// <summary>
    /// Same key and registration as AddWidgetView, but with two buttons and a pose taken from
    /// hold.pose.
    /// </summary>
    private static string AddButtonWidgetView(string name, int width, int height, ref HostLinkFirst link, ref PoseHold hold)
    {
        WidgetView view = new WidgetView
        {
            Definition = new WidgetDefinition
            {
                Name = name,
                Kind = UiStrings.fo(),
                Buttons = new List<WidgetButton>
                {
                    new WidgetButton { Label = UiStrings.fP(), Chord = UiStrings.fp() },
                    new WidgetButton { Label = UiStrings.Gl(), Chord = UiStrings.GM() }
                }
            },
            Open = true,
            Visible = true,
            LayoutWidth = width,
            LayoutHeight = height,
            Pose = hold.pose
        };
        string key = UiStrings.wD() + view.Definition.Id.ToString();
        link.Host.widgetViews[key] = view;
        return key;
    }

    private static Matrix4x4 ComputeHeldPose(float offset, ref PoseHold hold)
    {
        // Converts the offset with the same 0.0011607142 factor used in AreWidgetsAligned and
        // shifts along negative X, or along negative Y when vertical. For example, an offset of
        // 100 moves the pose by -0.11607.
        return MatrixMath.Translate(hold.held.Pose, hold.vertical ? 0f : -offset * 0.0011607142f, hold.vertical ? -offset * 0.0011607142f : 0f, 0f);
    }

    private static string AddDefaultWidgetView(string name, ref HostLinkSecond link)
    {
        // Fixed 350 by 250 layout; no Pose is set, so the view keeps the initializer's default.
        WidgetView view = new WidgetView
        {
            Definition = new WidgetDefinition { Name = name, Kind = UiStrings.eq(), Text = UiStrings.aSS() },
            Open = true,
            Visible = true,
            LayoutWidth = 350,
            LayoutHeight = 250
        };
        string key = UiStrings.wD() + view.Definition.Id.ToString();
        link.Host.widgetViews[key] = view;
        return key;
    }

    private static void WriteCheckReport(bool passed, string message, ref CheckContext context)
    {
        // Unlike AddCheckResult, this does not throw. It rewrites the whole results file with
        // every line collected so far.
        context.checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
        File.WriteAllLines(Path.Combine(context.directory, UiStrings.ResultsFileName()), context.checks);
    }

    internal static bool IsSamePoseAlternate(Matrix4x4 first, Matrix4x4 second)
    {
        return Vector3.Distance(first.Translation, second.Translation) < 0.0001f && Vector3.Distance(Vector3.TransformNormal(Vector3.UnitY, first), Vector3.TransformNormal(Vector3.UnitY, second)) < 0.0001f;
    }

    internal static string WidgetViewKey(WidgetDefinition definition)
    {
        return UiStrings.wD() + definition.Id.ToString();
    }

    internal static void FinishGestureProjection(HubController controller)
    {
        // Same DoubleGrab and CommitPreview order as ResetToNeutralState, after which the
        // projection is completed.
        controller.gesture.DoubleGrab(FollowTarget.Head);
        controller.gesture.CommitPreview();
        controller.projection.Complete();
    }

    internal static bool WaitForSurface(OverlaySurface surface, bool expected)
    {
        // Spins for up to 500 ms and returns false if the surface never reaches the expected
        // visibility.
        return SpinWait.SpinUntil(new OverlayVisibilityCheck { surface = surface, expected = expected }.IsVisibleMatching, 500);
    }

    internal static bool WaitWithTimeout(Func<bool> condition)
    {
        long deadline = Environment.TickCount64 + 7000L;
        // Blocks the calling thread in 20 ms sleeps for up to 7 seconds. The final call evaluates
        // the condition once more, so the result reflects the state at return.
        while (!condition() && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(20);
        }
        return condition();
    }

    internal static ControllerState CreateCenteredPointer(OverlaySurface surface, double x, double y)
    {
        // Same mapping as CreateSurfaceCursor, but with device 1, a depth of 0.5 and no press, and
        // null where that method passes its pose a second time.
        return new ControllerState(1u, true, MatrixMath.Translate(surface.Pose, (float)(x / surface.LogicalWidth - 0.5) * surface.Width, (float)(0.5 - y / surface.LogicalHeight) * surface.Height, 0.5f), false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
    }

    private static Rect OffsetRectByViewport(Rect rect, ref LayoutShift shift)
    {
        // Rect is a value type, so only the returned copy moves. Empty rects are returned
        // unchanged because Rect.Offset throws on Rect.Empty.
        if (!rect.IsEmpty)
        {
            rect.Offset(0d, shift.Offset2);
        }
        return rect;
    }

    private static ScrollRegion OffsetLayoutTracks(ScrollRegion region, ref LayoutShift shift)
    {
        // A null region stays null; otherwise a copy is returned with the viewport and track
        // shifted by the same offset.
        if (region is not null)
        {
            return region with
            {
                Viewport = OffsetRectByViewport(region.Viewport, ref shift),
                Track = OffsetRectByViewport(region.Track, ref shift)
            };
        }
        return null;
    }

    /// <summary>
    /// After the bindings are cleared, the revision is bumped and bindingAwaitNeutral is set. The
    /// layout caches are dropped and nextUi is zeroed, and only then is the project saved, so the
    /// saved state has no bindings.
    /// </summary>
    private void ResetControllerBindings()
    {
        ResetWorkspace();
        Active.ControllerBindings.Clear();
        SetSingleHandMode(false, false);
        controllerBindingRevision++;
        bindingAwaitNeutral = true;
        ClearLayoutCaches();
        nextUi = 0d;
        TrySaveProject();
    }

    private PointerHit ResolveHandHit(int index, ref HitTestContext context)
    {
        ControllerState hand = hands[index];
        // Hover scrolling applies only to desktopHoverHand, with no grip, trigger, secondary or
        // middle button held, and with scroll above 0.3 on either axis. For example, a scroll of
        // 0.2 does not qualify.
        bool hoverScroll = index == desktopHoverHand && !hand.Grip && !hand.Trigger && !hand.Secondary && !hand.Middle && (Math.Abs(hand.Scroll) > 0.3f || Math.Abs(hand.ScrollX) > 0.3f);
        // The hand must be valid and bound and not waiting for release, and either idle or hover
        // scrolling. Real input, as opposed to synthetic, must also be captured whenever an input
        // object exists.
        if (!hand.Valid || !hand.Bound || waitForRelease[index] || !(HeldStateTracker.IsIdle(hand) || hoverScroll) || !context.synthetic && input != null && !input.IsCaptured(index))
        {
            return null;
        }
        // A hit-test delegate in the context replaces FindHitTarget.
        PointerHit hit = context.hitTest == null ? FindHitTarget(hand, null) : context.hitTest(hand);
        if (hit?.Kind == UiStrings.WindowHit())
        {
            HubWindow window = hit.Window;
            // Only window hits pass. The window must be shown (idle not hidden, listed in the
            // active content windows, or the hand workspace visible), not a stage candidate,
            // backed by a source with a frame, and free of a recorded capture failure.
            if (window != null
                && (!idle.Hidden || Active.ContentWindows.ContainsKey(window.Id) || HandWorkspaceVisible)
                && !IsStageCandidate(window)
                && FindSourceWithFrame(window) != null
                && !captureFailures.ContainsKey(window.SourceId))
            {
                return hit;
            }
        }
        return null;
    }

    private ActionItem BindAction(ActionItem action)
    {
        ActionRunner runner = new ActionRunner();
        runner.Host = this;
        runner.action = action;
        // Returns a copy whose Invoke goes through a runner that keeps this host and the original
        // action.
        return runner.action with { Invoke = runner.InvokeAndNotify };
    }

    private bool CanGrabWithStick(bool primary)
    {
        return primary || SecondaryGrabStickEnabled;
    }

    private (bool, GrabStickAction) BuildGrabStickSlot(bool primary)
    {
        // Pairs the primary flag with that hand's configured grab-stick action from the project.
        return (primary, primary ? Project.PrimaryGrabStick : Project.SecondaryGrabStick);
    }

    private bool CreateLabeledItem((bool, GrabStickAction) slot)
    {
        // && binds tighter than ||, so Scale always qualifies and Distance qualifies only while
        // GrabDistanceAvailable.
        return slot.Item2 == GrabStickAction.Scale || slot.Item2 == GrabStickAction.Distance && GrabDistanceAvailable;
    }

    private bool IsScaleIconFree(CancelCue cue)
    {
        // Cues with any other icon are always free; the UiStrings.KI() icon is free only while no
        // hand owns the scale stick (owner below zero).
        return cue.Icon != UiStrings.KI() || scaleStickOwner < 0;
    }

    private bool IsPlacementIconFree(CancelCue cue)
    {
        return cue.Icon != UiStrings.KI() || placementStickOwner < 0;
    }

    private bool IsPlacementIconFreeAlt(CancelCue cue)
    {
        return cue.Icon != UiStrings.KI() || placementStickOwner < 0;
    }

    private bool IsPlacementIconFreeOther(CancelCue cue)
    {
        return cue.Icon != UiStrings.KI() || placementStickOwner < 0;
    }

    private bool IsScaleAndDistanceIconFree(CancelCue cue)
    {
        // The UiStrings.KI() icon needs both the scale and the distance stick unowned.
        return cue.Icon != UiStrings.KI() || scaleStickOwner < 0 && distanceStickOwner < 0;
    }

    private void RequestPracticeRestart()
    {
        practiceRestart = true;
    }

    private void RequestPracticeExit()
    {
        practiceExit = practiceExitConfirmed = true;
    }

    private bool IsHelpTopic(HelpTopic topic)
    {
        return topic.Id == helpTopic;
    }

    private bool IsGrabActionPrimary(int index, ref GrabStickContext context)
    {
        // The hand must be valid, bound and stick-bound with a finite scroll value, and captured
        // whenever an input object exists.
        if (hands[index].Valid && hands[index].Bound && hands[index].StickBound && float.IsFinite(hands[index].Scroll))
        {
            if (input == null || input.IsCaptured(index))
            {
                if (layoutDragHand < 0)
                {
                    // With no layout drag, the hand's action must match. It must also be the
                    // primary hand, or be a non-anchor hand while SecondaryGrabStickEnabled.
                    return GetGrabStickAction(index) == context.action && (index == context.primary || SecondaryGrabStickEnabled && anchorHand != index);
                }
                // During a layout drag, only the primary hand doing Scale qualifies.
                return index == context.primary && context.action == GrabStickAction.Scale;
            }
        }
        return false;
    }

    private bool IsHoverInsideToolbar(HitRegion region)
    {
        Rect bounds = region.Bounds;
        // Width falls back to PresentedHandWristToolbarWidth when there is no toolbar surface; the
        // height is a fixed 44.
        return bounds.Contains(new Point(hoverUv.X * (handWristToolbar?.LogicalWidth ?? PresentedHandWristToolbarWidth), hoverUv.Y * 44f));
    }

    private HostSettingValue ApplyAutoHideSetting(HostSettingValue setting)
    {
        // Only the setting keyed UiStrings.sZ() is changed; all others pass through as they are.
        if (setting.Key != UiStrings.sZ())
        {
            return setting;
        }
        // Effective is taken from AutoHideEnabled. The source is replaced only when the active
        // workspace's Id is in keepVisible.
        return setting with
        {
            Effective = ExtensionJson.Value<bool>(AutoHideEnabled),
            Source = keepVisible.Contains(Active.Id) ? UiStrings.aSs() : setting.Source
        };
    }

    internal static HostSettingValue CreateHostSetting(string key, object value, object effective = null, bool editable = true, string reason = null, string source = "configuration")
    {
        // A null effective value falls back to the value itself.
        return new HostSettingValue(key, ExtensionJson.Value<object>(value), ExtensionJson.Value<object>(effective ?? value), source, editable, reason);
    }

    private static bool? TryGetBoolChange(string key, ref ChangeSet changeSet)
    {
        // Returns null when the key is absent from the change set.
        if (!changeSet.changes.TryGetValue(key, out var value))
        {
            return null;
        }
        return value.GetBoolean();
    }

    private BitmapSource RequestKeyboardRaster(LayeredSurface surface)
    {
        // The renderer is created once, on first use, and reused afterwards.
        if (keyboardRasterWorker == null)
        {
            keyboardRasterWorker = new StaRenderer();
        }
        // The render job is stored and the placeholder emptySettingsRaster is returned at once, so
        // callers never get the rendered result from this call.
        keyboardRasterJob = keyboardRasterWorker.RenderScene(UiStrings.KeyboardWindow(), surface, keyboard.UiVersion, false);
        return emptySettingsRaster;
    }

    private bool HasWindowUnderParent(string parent)
    {
        ParentWindowMatcher matcher = new ParentWindowMatcher();
        matcher.parent = parent;
        // Keys without the UiStrings.Wk() prefix fail before any window is searched.
        return matcher.parent.StartsWith(UiStrings.Wk()) && Active.Windows.Any(matcher.MatchesParentKey);
    }

    private bool CreatePanelLayout(KeyValuePair<string, PanelDock> entry)
    {
        return HasWindowUnderParent(entry.Value.Parent);
    }

    private bool HasOpenDefinition(KeyValuePair<string, PanelDock> entry)
    {
        PanelParentMatcher matcher = new PanelParentMatcher();
        matcher.panelEntry = entry;
        if (matcher.panelEntry.Value.Parent.StartsWith(UiStrings.Wk()))
        {
            // True only for a prefixed parent that matches no window in any workspace of the
            // project.
            return !Project.Workspaces.SelectMany(workspace => workspace.Windows).Any(matcher.MatchesPanelParent);
        }
        return false;
    }

    private bool CanScrollHand(int index)
    {
        // UpdatePlacementHand is called only in the Preview phase, and scrolling is allowed there
        // only when it returns true.
        if (gesture.Phase != WorkspacePhase.Preview || UpdatePlacementHand(index))
        {
            if (hands[index].Valid && hands[index].Bound && hands[index].StickBound)
            {
                if (input == null || input.IsCaptured(index))
                {
                    return float.IsFinite(hands[index].Scroll);
                }
            }
        }
        return false;
    }

    private float GetHandScrollMagnitude(int index)
    {
        return Math.Abs(hands[index].Scroll);
    }

    internal static float ApplyScrollDeadzone(float value)
    {
        if (!(Math.Abs(value) <= 0.25f))
        {
            // Values within ±0.25 give 0; larger ones are clamped to magnitude 1 and rescaled to
            // reach ±1. For example, 0.625 gives (0.625 - 0.25) / 0.75 = 0.5, and -2 gives -1.
            return Math.Sign(value) * (Math.Min(1f, Math.Abs(value)) - 0.25f) / 0.75f;
        }
        return 0f;
    }

    private bool IsWindowPresented(HubWindow window)
    {
        return Active.Presents(window) && HasVisibleArea(window);
    }

    private void ScrollWorkspaceTabsBack()
    {
        // Never goes below 0.
        workspaceTabStart = Math.Max(0, workspaceTabStart - 1);
        nextUi = 0d;
    }

    private void ScrollWorkspaceTabsForward()
    {
        // Capped at Count - 4, floored at 0; with 6 workspaces, for example, the start stops at 2.
        workspaceTabStart = Math.Min(Math.Max(0, Project.Workspaces.Count - 4), workspaceTabStart + 1);
        nextUi = 0d;
    }

    private void ResetWorkspaceTabs()
    {
        AddWorkspace();
        ActivateWorkspace();
        // After the workspace is added and activated, the start jumps to the same cap, so the
        // newest workspace falls inside the range beginning there.
        workspaceTabStart = Math.Max(0, Project.Workspaces.Count - 4);
        workspaceMenu = UiStrings.Bx();
        nextUi = 0d;
    }
}
