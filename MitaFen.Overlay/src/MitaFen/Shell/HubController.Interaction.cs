/*
 * Handles pointer-driven resizing of hub panels and builds their toolbars. TryHandleResizeGesture
 * runs per hand and per sample: a fresh trigger press in a panel's bottom-right handle opens a
 * WindowResizeState. Later samples turn pointer travel on the panel plane into pixel sizes, which
 * ClampWindowSize passes through WindowSizePolicy and dock constraints from
 * BuildResizeConstraints. Releasing the trigger commits the size or discards it. The windowResize
 * record, windowResizeInputOffset, windowResizePaint and windowSizeFeedbackKey carry state between
 * frames; other members snap or scale sizes, show or hide the per-window toolbar, map linked keys
 * and assemble toolbar sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Returns true when this hand's sample was used by a resize, false so other handlers can take
    /// it. With no active resize it may start one; with one active it either cancels, commits on
    /// trigger release, or applies a throttled size step.
    /// </summary>
    private bool TryHandleResizeGesture(int hand, ControllerState sample, PointerHit? hit, double now)
    {
        // An active resize keeps its own key even after the pointer leaves the panel; with no
        // resize and no hit the key is empty.
        string key = windowResize?.Key ?? hit?.Kind ?? string.Empty;
        if (!IsPanelVisible(key))
        {
            // A resize whose panel is no longer visible is dropped with ReleasePress(true) before
            // returning false.
            if (windowResize != null) ReleasePress(true);
            return false;
        }
        if (windowResize is { } active)
        {
            // Only the hand that started the resize can drive it; the other hand's samples pass
            // through untouched.
            if (active.Hand != hand) return false;
            PanelState? activeView = ResolvePanel(active.Key);
            // The resize is abandoned if the panel vanished or hid, a grip is held, or a drag
            // began. A held grip returns false so the grip can still reach other handlers.
            if (activeView == null || !IsPanelVisible(active.Key, activeView) || sample.Grip || dragHand >= 0)
            {
                ReleasePress(true);
                return !sample.Grip;
            }
            // Trigger released: the resize ends here, either discarded or committed.
            if (!sample.Trigger)
            {
                // Unchanged size: nothing is saved and no snapshot is recorded.
                if (activeView.LayoutWidth == active.Width && GetLayoutHeight(active.Key, activeView) == active.Height)
                {
                    ReleaseWindowResize();
                    ReleasePress(false);
                    return true;
                }
                // The snapshot taken when the resize began is passed to Remember before the new
                // layout is saved.
                Remember(active.Snapshot);
                SaveLayoutState(active.Key, activeView);
                ClearResizeFeedback();
                windowResize = null;
                // Hand-mounted panels get their pose set from windowResizeDisplayPose, which was
                // set to the start reference when the resize began.
                if (active.HandMount != null) SetHandWindowPose(active.Key, activeView, windowResizeDisplayPose);
                if (active.Dock != null && panelDocks.Links.ContainsKey(active.Key)) SyncDockedPanels(active.Key);
                // The final state is applied and saved, and waitForRelease is set for this hand.
                SavePanelDocks(false); ApplyPanelState(active.Key, activeView, false); MarkViewDirty(active.Key, activeView); ReleasePress(false); waitForRelease[hand] = true;
                return true;
            }
            // The secondary button cancels an ongoing resize with ReleasePress(true) and still
            // consumes the sample.
            if (sample.Secondary) { ReleasePress(true); waitForRelease[hand] = true; return true; }
            // Throttle: after each applied size change windowResizePaint is moved 16 ahead of now,
            // so steps between are consumed without work.
            if (now < windowResizePaint) return true;
            Matrix4x4 resizeReference = ResolvePanelPose(active);
            // The pointer must hit the start plane at a positive distance; otherwise the frame is
            // consumed with no change.
            if (MatrixMath.TryHitTest(sample.PointerPose, resizeReference, out Vector2 current, out float pointerDistance) && pointerDistance > 0f)
            {
                // Inverse of the pixel scale, e.g. a scale of 0.001 gives 1000 pixels per plane
                // unit.
                float unitsPerMeter = 1f / GetPixelScale(active.Key, activeView);
                Vector2 direction = PanelResizeConstraints.CornerGain(active.Dock);
                // Y is negated so pointer travel downward on the plane grows the height. The
                // accumulated input offset is subtracted so travel already absorbed by clamping
                // need not be undone.
                Vector2 delta = new Vector2(current.X - active.Start.X, -(current.Y - active.Start.Y)) - windowResizeInputOffset;
                (int minWidth, int minHeight, int maxWidth, int maxHeight) limits = GetSizeLimits(active.Key, activeView);
                // Example: start width 800, delta.X 0.1, 1000 pixels per unit and gain 1 give 900;
                // CornerGain divides, so a gain of 2 halves the growth.
                double pixelWidth = active.Width + (delta.X * unitsPerMeter / direction.X), pixelHeight = active.Height + (delta.Y * unitsPerMeter / direction.Y);
                (int w, int h) = ClampWindowSize(active.Key, activeView, Math.Clamp(pixelWidth, limits.minWidth, limits.maxWidth), Math.Clamp(pixelHeight, limits.minHeight, limits.maxHeight), resizeReference, active.Width, active.Height, true);
                // Limits snapped inward to multiples of 16, e.g. min 300 becomes 304 and max 1000
                // becomes 992.
                int lowestWidth = (int)Math.Ceiling(limits.minWidth / 16.0) * 16, highestWidth = limits.maxWidth / 16 * 16;
                int lowestHeight = (int)Math.Ceiling(limits.minHeight / 16.0) * 16, highestHeight = limits.maxHeight / 16 * 16;
                // The clamp range is widened to include the current layout width, so a current
                // size outside the 16-aligned range is not pulled back.
                double reportedWidth = Math.Clamp(pixelWidth, Math.Min(activeView.LayoutWidth, lowestWidth), Math.Max(activeView.LayoutWidth, highestWidth));
                double reportedHeight = Math.Clamp(pixelHeight, Math.Min(GetLayoutHeight(active.Key, activeView), lowestHeight), Math.Max(GetLayoutHeight(active.Key, activeView), highestHeight));
                // Mask 3 selects the bits that make widthBlocked and mask 12 those that make
                // heightBlocked, as set by ClampWindowSize.
                bool widthBlocked = (activeView.ResizeBlockedEdges & 3) != 0, heightBlocked = (activeView.ResizeBlockedEdges & 12) != 0;
                // The overshoot between requested pixels and the applied size (w when blocked,
                // else the reported size) goes back into plane units and into the offset. Example:
                // 1100 requested, 992 reported, 1000 per unit, gain 1 adds 0.108, so reversing the
                // pointer responds at once.
                windowResizeInputOffset.X += (float)(pixelWidth - (widthBlocked ? w : reportedWidth)) / unitsPerMeter * direction.X;
                windowResizeInputOffset.Y += (float)(pixelHeight - (heightBlocked ? h : reportedHeight)) / unitsPerMeter * direction.Y;
                // Layout, pose and docks are touched only when the clamped size differs from the
                // current layout.
                if (w != activeView.LayoutWidth || h != GetLayoutHeight(active.Key, activeView))
                {
                    activeView.LayoutWidth = w; activeView.LayoutHeight = h;
                    // Hand-mounted or undocked panels are offset from the start pose by half the
                    // size change, +X for width and −Y for height, keeping the corner opposite
                    // that shift in place for a centered pose.
                    if (active.HandMount != null || !panelDocks.Links.ContainsKey(active.Key))
                        SetHandWindowPose(active.Key, activeView, MatrixMath.Translate(resizeReference, (w - active.Width) / unitsPerMeter / 2, -(h - active.Height) / unitsPerMeter / 2, 0));
                    SyncDockedPanels(active.Key);
                    MarkViewDirty(active.Key, activeView);
                    windowResizePaint = now + 16;
                }
            }
            return true;
        }
        // A resize starts only on the trigger's rising edge (pressed now, not on the previous
        // sample), with the pointer free, no drag or grip, and a hit on a kind whose presentation
        // allows resizing.
        if (pointer.Busy || dragHand >= 0 || sample.Grip || !sample.Trigger || previousTrigger[hand] || hit is not { } grabbed || !ClassifyPresentation(grabbed.Kind).CanResizeArea) return false;
        PanelState? view = ResolvePanel(grabbed.Kind);
        // ContentWindowState panels are never resized through this handle.
        if (view == null || view is ContentWindowState) return false;
        int width = GetLayoutWidth(grabbed.Kind, view), height = GetLayoutHeight(grabbed.Kind, view);
        // UV is scaled to layout pixels for the handle test.
        float cornerX = grabbed.Uv.X * width, cornerY = grabbed.Uv.Y * height;
        // For an 800×600 panel the handle covers x 770–798 and y 570–598.
        if (!ResizeHandleRect(width, height).Contains(new Point(cornerX, cornerY))) return false;
        Matrix4x4 reference = GetResizedPose(grabbed.Kind, view);
        // The pointer is acquired only after the plane hit succeeds, so a miss leaves it free.
        if (!MatrixMath.TryHitTest(sample.PointerPose, reference, out Vector2 start, out _) ||
            !pointer.TryAcquire(hand, null)) return false;
        int index = GetFollowTargetIndex(grabbed.Kind);
        // For a panel following a target whose palm or ray pose inverts, the reference is stored
        // relative to that pose. Such a resize then carries no dock link but does carry the hand
        // panel's mount for that target.
        Matrix4x4? mountRelativeToGeometry = index >= 0 && Matrix4x4.Invert(GetPalmOrRayPose(index), out Matrix4x4 geometryInverse) ? reference * geometryInverse : null;
        windowResize = new WindowResizeState(grabbed.Kind, hand, reference, new Vector2(start.X, start.Y), width, height,
            mountRelativeToGeometry.HasValue ? null : panelDocks.Links.GetValueOrDefault(grabbed.Kind),
            mountRelativeToGeometry,
            mountRelativeToGeometry.HasValue ? FindHandPanel(grabbed.Kind)?.Mounts.GetValueOrDefault((FollowTarget)index) : null,
            State(grabbed.Kind));
        // Per-resize fields are reset so no offset, throttle or feedback carries over from an
        // earlier resize.
        keyboardReturnHintUntil = 0;
        ClearResizeFeedback();
        windowResizeInputOffset = Vector2.Zero;
        windowResizeDisplayPose = reference;
        windowResizePaint = 0;
        view.ResizeFromTopLeft = true;
        MarkViewDirty(grabbed.Kind, view);
        return true;
    }

    /// <summary>
    /// A 28-pixel square inset 2 pixels from the bottom-right corner, in layout pixels.
    /// </summary>
    private static Rect ResizeHandleRect(int width, int height)
    {
        return new Rect(width - 30, height - 30, 28, 28);
    }

    /// <summary>
    /// The aligned and blocked flags are cleared on the panel that last showed feedback, marking it
    /// dirty only when a flag was set, and the feedback key is then emptied.
    /// </summary>
    private void ClearResizeFeedback()
    {
        if (ResolvePanel(windowSizeFeedbackKey) is { } previous && (previous.ResizeAlignedEdges != 0 || previous.ResizeBlockedEdges != 0))
        { previous.ResizeAlignedEdges = previous.ResizeBlockedEdges = 0; MarkViewDirty(windowSizeFeedbackKey, previous); }
        windowSizeFeedbackKey = string.Empty;
    }

    /// <summary>
    /// Gathers the resolved dock nodes and the unmanaged dock links, and returns constraints for
    /// the panel; targetState yields the dock pose factory's ComputeDockPose. An optional
    /// scaleFactor is passed through for scale-based limits.
    /// </summary>
    private PanelResizeConstraints BuildResizeConstraints(
        string key,
        PanelState view,
        Matrix4x4 reference,
        int startWidth,
        int startHeight,
        bool corner,
        out Func<Vector2, DockPanelState> targetState,
        Func<Vector2, float>? scaleFactor = null)
    {
        DockPanelPoseFactory factory = new DockPanelPoseFactory { hub = this, corner = corner, reference = reference, startWidth = startWidth, startHeight = startHeight };
        factory.unit = GetPixelScale(key, view);
        factory.nodes = panelDocks.ResolveAll(BuildDockPanelStates(settingsOpen, keyboardOpen), 0f, HasHandPanel);
        // ToDictionary builds a new dictionary, so adding to nodes below leaves panelDocks.Links
        // unchanged.
        Dictionary<string, PanelDock> nodes = panelDocks.Links.Where(factory.IsUnmanagedPanel).ToDictionary(DelegateCache.Instance.GetEntryName, DelegateCache.Instance.GetFeedbackText);
        factory.link = nodes.GetValueOrDefault(key);
        // A drag of this panel that has moved no more than 0.035 from its start and has not
        // escaped its dock still uses its previous dock link, so a tiny drag keeps the docked
        // constraints.
        if (!HasHandPanel(key) && !factory.corner && factory.link == null && !dragDockEscaped && dragKind == key && dragHand >= 0 &&
            Vector3.Distance(hands[dragHand].Pose.Translation, dragStart.Translation) <= .035f &&
            dragDockBefore != null)
        { factory.link = dragDockBefore; nodes[key] = factory.link; }
        targetState = factory.ComputeDockPose;
        return new PanelResizeConstraints(key, factory.nodes, nodes, targetState, scaleFactor);
    }

    /// <summary>
    /// Turns requested sizes into a final layout size and records which edges were blocked in
    /// view.ResizeBlockedEdges.
    /// </summary>
    private (int Width, int Height) ClampWindowSize(string key, PanelState view, double width, double height, Matrix4x4 reference, int startWidth, int startHeight, bool corner)
    {
        PanelLayoutState layout = default;
        layout.Owner = this;
        layout.key = key;
        // Moving feedback to another panel clears the old panel's edge flags first.
        if (windowSizeFeedbackKey != layout.key) { ClearResizeFeedback(); windowSizeFeedbackKey = layout.key; }
        layout.unit = GetPixelScale(layout.key, view);
        layout.constraints = BuildResizeConstraints(layout.key, view, reference, startWidth, startHeight, corner, out _);
        layout.limits = GetSizeLimits(layout.key, view);
        layout.defaults = GetLayoutSize(layout.key, view);
        layout.Width2 = view.LayoutWidth;
        layout.Height2 = GetLayoutHeight(layout.key, view);
        layout.blocked = 0;
        // Width uses limit items 1 and 3, height items 2 and 4, each with the layout default.
        width = WindowSizePolicy.Resize(width, layout.Width2, layout.limits.Item1, layout.limits.Item3, layout.defaults.Width);
        height = WindowSizePolicy.Resize(height, layout.Height2, layout.limits.Item2, layout.limits.Item4, layout.defaults.Height);
        // Width is resolved before height, and both axes add to layout.blocked.
        ResizePanelAxis(true, (int)width, ref layout);
        ResizePanelAxis(false, (int)height, ref layout);
        // Aligned edges are cleared and blocked edges replaced, marking the view dirty only on
        // change.
        if (view.ResizeAlignedEdges != 0 || view.ResizeBlockedEdges != layout.blocked) { view.ResizeAlignedEdges = 0; view.ResizeBlockedEdges = layout.blocked; MarkViewDirty(layout.key, view); }
        return (layout.Width2, layout.Height2);
    }

    /// <summary>
    /// One sixth of the source width, e.g. 1920 gives 320.
    /// </summary>
    private static double ComputeUnitSize(CaptureSource source) => source.Bounds.Width / 6d;

    /// <summary>
    /// Falls back to SettingsSwitchDuration when no capture source has a frame for the window.
    /// </summary>
    private double GetSwitchDurationFor(HubWindow window)
    {
        CaptureSource? source = FindSourceWithFrame(window);
        if (source == null) return SettingsSwitchDuration;
        return ComputeUnitSize(source);
    }

    /// <summary>
    /// The window's height-to-width ratio goes into the tester, and sizeMagnet snaps the value
    /// against sizes taken from the other visible windows.
    /// </summary>
    private double SnapToWindowAspects(HubWindow window, double value)
    {
        WindowAspectTester tester = new WindowAspectTester { window4 = window };
        tester.aspect = tester.window4.Height / tester.window4.Width;
        return sizeMagnet.Snap(value, Active.Windows
            .Where(tester.IsOtherVisibleWindow)
            .SelectMany(tester.WindowSizes)
            .ToArray());
    }

    /// <summary>
    /// Resizes the selected window to the height of another visible window while keeping its own
    /// aspect. Nothing happens in stage mode, with no selection, a locked selection or no other
    /// visible window.
    /// </summary>
    private void FitSelectedWindowAspect()
    {
        OtherVisibleWindowMatcher matcher = new OtherVisibleWindowMatcher();
        if (Active.StageMode)
            return;
        matcher.window5 = selected;
        if (matcher.window5 == null || matcher.window5.Locked)
            return;
        HubWindow? stage = Active.Windows.FirstOrDefault(matcher.IsOtherVisible);
        if (stage == null)
            return;
        // Example: stage height 600 and a 400×300 selection give 800.
        double targetWidth = stage.Height * matcher.window5.Width / matcher.window5.Height;
        // Widths outside 60–1600, or a stage under 20 high, are left alone.
        if (targetWidth < 60 || targetWidth > 1600 || stage.Height < 20)
            return;
        StepLayout((string?)null);
        ResizeDragWindow(matcher.window5, targetWidth, stage.Height);
    }

    /// <summary>
    /// Compact widgets are 340×280; otherwise a stored size for jQ widgets, a size by kind, or the
    /// widget defaults, clamped by WindowSizePolicy.Default.
    /// </summary>
    private WidgetLayoutSize GetWidgetLayoutSize(WidgetView widget, bool compact)
    {
        (int, int, int, int) limits = WindowSizePolicy.WidgetLimits;
        WidgetSize? size = widget.Definition.Kind == UiStrings.jQ() ? ResolveWidgetSize(widget.Definition.Id) : null;
        int width = compact ? 340 : size?.Width ?? WidgetWidth;
        // For fo widgets the height grows with button rows, capped at three: 0 buttons give 162, 3
        // give 230, 5 or more give 298.
        int height = compact ? 280 : size?.Height ?? (widget.Definition.Kind == UiStrings.fo()
            ? 94 + 68 * Math.Clamp((widget.Definition.Buttons.Count + 1) / 2, 1, 3)
            : widget.Definition.Kind == UiStrings.eq() ? 280 : WidgetHeight);
        return new WidgetLayoutSize(WindowSizePolicy.Default(width, limits.Item1, limits.Item3), WindowSizePolicy.Default(height, limits.Item2, limits.Item4));
    }

    /// <summary>
    /// Moves view.Scale toward a target between .45 and the key's maximum. Dock constraints may
    /// shorten the step, and then all edges are flagged blocked and the scale follows the bounded
    /// width instead.
    /// </summary>
    void ApplyWindowScale(string key, PanelState view, float aspect, double fraction)
    {
        ScaleXRatio ratio = new ScaleXRatio();
        double maximumScale = WindowSizePolicy.MaxScaleFor(key);
        double targetScale = ScaleTowards(view.Scale, aspect, fraction, .45, maximumScale);
        if (Math.Abs(targetScale - view.Scale) < 1e-9) return;
        int width = GetLayoutWidth(key, view), height = GetLayoutHeight(key, view);
        (Matrix4x4 pose, float visualWidth, float visualHeight) = GetPanelMetrics(key, view);
        ratio.before = new Vector2(visualWidth, visualHeight);
        // Target visual size is the current size times the scale ratio, e.g. 0.5 wide at scale 1
        // going to 1.2 becomes 0.6.
        Vector2 target = ratio.before * (float)(targetScale / view.Scale);
        PanelResizeConstraints constraints = BuildResizeConstraints(key, view, pose, width, height, false,
            out _, ratio.ComputeXRatio);
        if (windowSizeFeedbackKey != key) ClearResizeFeedback();
        windowSizeFeedbackKey = key;
        Vector2 bounded = constraints.Limit(ratio.before, target, true);
        // 15 sets all four edge bits (3 and 12 combined) whenever the constraints moved the
        // target.
        int blocked = Vector2.DistanceSquared(bounded, target) > 1e-10f ? 15 : 0;
        if (view.ResizeBlockedEdges != blocked) { view.ResizeBlockedEdges = blocked; view.Dirty = true; }
        // When blocked, the scale follows the bounded width ratio, e.g. 0.5 bounded to 0.55
        // multiplies the scale by 1.1, still clamped to the range.
        view.Scale = blocked == 0 ? targetScale : Math.Clamp(view.Scale * bounded.X / ratio.before.X, .45, maximumScale);
        // Clears the dock preview, refreshes docked panels and sets nextUi to 0.
        panelDockPreview = null; UpdateDockedPanelAngle(); SyncDockedPanels(key); nextUi = 0;
    }

    /// <summary>
    /// True only when width and height equal the layout defaults and the panel scale is 1 within
    /// 1e-9.
    /// </summary>
    private bool IsWindowAtDefaultSize(string key, PanelState view)
    {
        WidgetLayoutSize metricDefault = GetLayoutSize(key, view);
        return GetLayoutWidth(key, view) == metricDefault.Width && GetLayoutHeight(key, view) == metricDefault.Height && Math.Abs(GetPanelScale(key, 0) - 1) < 1e-9;
    }

    /// <summary>
    /// The notice appears only when TryResizePanel fails with the error equal to aqf; other
    /// failures stay silent.
    /// </summary>
    private void ShowSizeNotice(string key, PanelState view)
    {
        if (!TryResizePanel(key, null, null, null, true, out string error) && error == UiStrings.aqf())
            ShowNotice(UiStrings.aqh());
    }

    /// <summary>
    /// Switching toolbars either bumps the layout revision while placement is busy or drops the new
    /// key's stale placement, then hides the previous toolbar. The deadline is FrameTime, or the
    /// given time, plus HandRevealMilliseconds.
    /// </summary>
    void ShowWindowToolbar(string key, double? now = null)
    {
        if (ResolvePanel(key) == null) return;
        if (activeWindowToolbar != key)
        {
            if (ToolbarPlacementBusy) IncrementLayoutRevision();
            else RemoveToolbarPlacement(key);
            if (ResolvePanel(activeWindowToolbar) is { } previous) HideToolbar(previous);
            ClearOpacityTarget(null);
        }
        activeWindowToolbar = key; activeToolbarWorkspace = Active.Id;
        windowToolbarUntil = (now ?? FrameTime) + HandRevealMilliseconds; nextAccessories = 0;
    }

    /// <summary>
    /// Hides the current toolbar, resets its key and deadline, and clears the opacity target and
    /// all placements.
    /// </summary>
    private void HideWindowToolbar()
    {
        if (ResolvePanel(activeWindowToolbar) is { } toolbarView) HideToolbar(toolbarView);
        activeWindowToolbar = string.Empty; windowToolbarUntil = 0; ClearOpacityTarget(null); toolbarPlacements.Clear();
    }

    bool WidgetWorkspaceActive => gesture.Phase == WorkspacePhase.Visible && projection.Ready && !idle.Hidden;

    private bool IsWidgetTargeted(WidgetView widget) => IsPanelVisible(WindowTarget.Widget(widget.Definition.Id), widget);

    /// <summary>
    /// MapFromLinkedKey strips the prefix it found, and MapToLinkedKey strips wD from keys
    /// starting with it, so a key round-trips whatever the prefixes' lengths.
    /// </summary>
    private static string MapToLinkedKey(string key) =>
        key.StartsWith(UiStrings.wD(), StringComparison.Ordinal) ? UiStrings.aqi() + key.Substring(UiStrings.wD().Length) : UiStrings.aqI() + key;

    /// <summary>
    /// Keys with neither prefix give null, which FindWindowByKey turns into no panel; aqi is tested
    /// before aqI.
    /// </summary>
    private string? MapFromLinkedKey(string key) =>
        key.StartsWith(UiStrings.aqi(), StringComparison.Ordinal)
            ? UiStrings.wD() + key.Substring(UiStrings.aqi().Length) : key.StartsWith(UiStrings.aqI(), StringComparison.Ordinal) ? key.Substring(UiStrings.aqI().Length) : null;

    private PanelState? FindWindowByKey(string key) => MapFromLinkedKey(key) is { } owner ? ResolvePanel(owner) : null;

    private WidgetView? FindWidgetByKey(string key) => FindWindowByKey(key) as WidgetView;

    /// <summary>
    /// Two fixed keys have their own hit lists; any other key goes through the linked-key mapping.
    /// </summary>
    private List<HitRegion>? GetToolbarHits(string key)
    {
        if (key == UiStrings.HandWristToolbar()) return handWristToolbarHits;
        if (key == UiStrings.OpacityBubble()) return opacityHits;
        return FindWindowByKey(key)?.Toolbar.Hits;
    }

    /// <summary>
    /// Widgets currently get no buttons of their own.
    /// </summary>
    private ToolbarItem[] GetWidgetButtons(WidgetView widget) => Array.Empty<ToolbarItem>();

    /// <summary>
    /// Non-widgets get a single focus item only when they are content windows not bound to a hand
    /// panel; every other non-widget gets none.
    /// </summary>
    private ToolbarItem[] BuildToolbarItems(PanelState view)
    {
        CaptureFocusAction focus = new CaptureFocusAction { hub = this };
        if (view is not WidgetView widget)
        {
            focus.capture = view as ContentWindowState;
            if (focus.capture == null || FindHandPanel(WindowTarget.Content(focus.capture.Content.Id)) != null) return Array.Empty<ToolbarItem>();
            return new[]
            {
                new ToolbarItem(UiStrings.nO(), UiStrings.aQr(), UiStrings.aqJ(), focus.FocusCapturedPanel, false, true, null, string.Empty, false, false, false, UiStrings.nO(), string.Empty, string.Empty)
            };
        }
        return GetWidgetButtons(widget);
    }

    private static ToolbarItem CreateToolbarItem(bool pinned, Action toggle) =>
        new ToolbarItem(pinned ? UiStrings.Kf() : UiStrings.nG(), UiStrings.acT(), pinned ? UiStrings.aqj() : UiStrings.act(), toggle, pinned, true, null, UiStrings.apr(), true, false, false, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Returns extension toggles, placement items and the remaining actions. With grouped set,
    /// BuildToolbarGroups combines them; PanelCommandSet captures the workspace and view generation
    /// at build time.
    /// </summary>
    private (ToolbarItem[], ToolbarItem[], ToolbarItem[]) BuildToolbarSections(string key, PanelState view, ToolbarItem[] extensionItems, bool grouped = true)
    {
        PanelCommandSet commands = new PanelCommandSet { hub = this, key = key, view = view };
        commands.workspace = Active.Id;
        commands.generation = commands.view.Generation;
        commands.definition = (commands.view as WidgetView)?.Definition;
        commands.binding = FindHandPanel(commands.key);
        List<ToolbarItem> items = new List<ToolbarItem>();
        // Hand-bound panels take pin, auto-hide and reveal from the binding; reveal is enabled
        // only while auto-hide is on.
        if (commands.binding != null)
        {
            items.Add(CreateToolbarItem(commands.binding.Pinned, commands.TogglePinnedCommand));
            items.Add(new ToolbarItem(UiStrings.nA(), UiStrings.ait(), commands.binding.AutoHide ? UiStrings.aqk() : UiStrings.aqK(), commands.ToggleAutoHideCommand,
                commands.binding.AutoHide, true, null, UiStrings.eT(), true, false, false, string.Empty, string.Empty, string.Empty));
            items.Add(new ToolbarItem(UiStrings.kY(), UiStrings.acx(), commands.binding.AutoHide ? UiStrings.aql() : UiStrings.aqL(), commands.RevealInViewCommand,
                commands.binding.AutoHide && commands.binding.RevealInView, commands.binding.AutoHide, null, UiStrings.apS(), true, false, false, string.Empty, string.Empty, string.Empty));
            if (commands.key == UiStrings.FrameWindow() || commands.view is ContentWindowState)
                items.Add(WithSetting(UiStrings.agc(), CreateDockButton(commands.DockCommand, commands.binding.DesktopTouchMode), true));
        }
        else if (!IsSpecialTarget(commands.key))
        {
            // Unbound, non-special panels take pin and auto-hide from the view itself.
            items.Add(CreateToolbarItem(commands.view.Pinned, commands.ToggleViewPinnedCommand));
            items.Add(new ToolbarItem(UiStrings.nA(), UiStrings.ait(), commands.view.AutoHide ? UiStrings.aqm() : UiStrings.aqM(), commands.ViewAutoHideCommand,
                commands.view.AutoHide, true, null, UiStrings.eT(), true, false, false, string.Empty, string.Empty, string.Empty));
        }
        // This item is shown active while the panel is the opacity target and is enabled only when
        // it has no dock parent.
        items.Add(new ToolbarItem(UiStrings.nB(), UiStrings.aiu(), GetDockParent(commands.key) == null ? UiStrings.aqn() : UiStrings.aqN(), commands.RefreshCommand,
            opacityTarget == commands.key, GetDockParent(commands.key) == null, null, UiStrings.nB(), false, false, false, string.Empty, string.Empty, string.Empty));
        commands.modeContent = commands.view as ContentWindowState;
        if (commands.modeContent != null && commands.binding == null)
            items.Add(WithSetting(UiStrings.agc(), CreateDockButton(commands.ModeContentCommand, commands.modeContent.State.DesktopTouchMode), true));
        commands.content = commands.view as ContentWindowState;
        if (commands.content != null && commands.binding == null)
            items.Add(new ToolbarItem(UiStrings.ns(), UiStrings.aQQ(), UiStrings.aqO(), commands.FixedInWorldCommand,
                commands.content.FixedInWorld, true, null, UiStrings.ns(), true, false, false, string.Empty, string.Empty, string.Empty));
        // Everything so far forms the placement section; the list is then reused for the action
        // section.
        ToolbarItem[] placement = items.ToArray();
        items.Clear();
        if (commands.key == UiStrings.FrameWindow() && Active.StageMode)
            items.Add(BuildToolbarState());
        if (commands.key != UiStrings.KeyboardWindow())
            items.Add(new ToolbarItem(UiStrings.KeyboardWindow(), UiStrings.KeyboardWindow(), UiStrings.aQF(), commands.CloseCommand,
                keyboardOpen, true, null, string.Empty, false, false, false, UiStrings.KeyboardWindow(), string.Empty, string.Empty));
        // The frame window gets no such item, and it is enabled only when the panel is off its
        // default size or scale.
        if (commands.key != UiStrings.FrameWindow())
            items.Add(new ToolbarItem(UiStrings.nD(), UiStrings.aiQ(), UiStrings.aqo(), commands.HideCommand,
                false, !IsWindowAtDefaultSize(commands.key, commands.view), null, string.Empty, false, false, false, UiStrings.nD(), string.Empty, string.Empty));
        commands.settingsWidget = commands.view as WidgetView;
        if (commands.settingsWidget != null && FindManagementPages(commands.settingsWidget).Length != 0)
            items.Add(new ToolbarItem(UiStrings.SettingsWindow(), UiStrings.aqP(), UiStrings.aqp(), commands.SettingsCommand,
                false, true, null, string.Empty, false, false, false, UiStrings.SettingsWindow(), string.Empty, string.Empty));
        if (commands.binding != null)
        {
            items.Add(new ToolbarItem(UiStrings.nJ(), UiStrings.aQq(), UiStrings.aqQ(), commands.RecallCommand,
                false, true, null, string.Empty, false, false, false, UiStrings.nJ(), string.Empty, string.Empty));
            items.Add(commands.view is ContentWindowState
                ? new ToolbarItem(UiStrings.nR(), UiStrings.aPq(), UiStrings.aqR(), commands.ResetPoseCommand,
                    false, true, null, string.Empty, false, false, false, UiStrings.nR(), string.Empty, string.Empty)
                : new ToolbarItem(UiStrings.nE(), UiStrings.aPR(), UiStrings.aqq(), commands.ResetPoseToDefaultCommand,
                    false, true, null, string.Empty, false, false, false, UiStrings.nE(), string.Empty, string.Empty));
        }
        // Toggle-type extension entries form their own section only for content windows or
        // expanded toolbars.
        ToolbarItem[] extensions = commands.view is ContentWindowState || commands.view.Toolbar.Expanded
            ? extensionItems.Where(DelegateCache.Instance.IsToggleEntry).ToArray()
            : Array.Empty<ToolbarItem>();
        // Content windows get their non-toggle extensions inline; other panels get an expand item,
        // and its extensions only while expanded.
        if (commands.view is ContentWindowState)
        {
            items.AddRange(extensionItems.Where(DelegateCache.Instance.IsNotToggleEntry));
        }
        else if (extensionItems.Length != 0)
        {
            items.Add(new ToolbarItem(UiStrings.nC(), UiStrings.lE(), commands.view.Toolbar.Expanded ? UiStrings.aqS() : UiStrings.aqr(), commands.ExpandCommand,
                commands.view.Toolbar.Expanded, true, null, string.Empty, false, false, false, UiStrings.nC(), string.Empty, string.Empty));
            if (commands.view.Toolbar.Expanded)
                items.AddRange(extensionItems.Where(DelegateCache.Instance.IsNotToggleEntryAlt));
        }
        // The closing item's label depends on whether the panel is hand-bound, a widget, or
        // neither.
        items.Add(new ToolbarItem(UiStrings.nF(),
            commands.binding != null ? UiStrings.aqT() : commands.view is WidgetView ? UiStrings.aiq() : UiStrings.aqs(),
            UiStrings.aqt(), commands.ShowDockedCommand, false, true, null, string.Empty, false, false, false, UiStrings.nF(), string.Empty, string.Empty));
        if (!grouped)
            return (extensions, placement, items.ToArray());
        return BuildToolbarGroups(commands.key, extensions, placement, items.ToArray(), null);
    }
}
