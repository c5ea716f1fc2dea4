/*
 * Builds, sizes, renders and places the toolbar that sits beside each overlay panel, decides
 * whether a hand is over a panel so auto-hide can be held off, and snaps and docks the virtual
 * keyboard under the stage focus rectangle. UpdateToolbar is the per-frame driver: it decides
 * whether the toolbar may show, builds the action layout through BuildLayout, places the surface,
 * and re-renders only when a composed state string changes. UpdateIdleState uses IsHandOverPanel
 * to drive view.Idle, and Idle.Hidden in turn gates UpdateToolbar. Clearing view.Toolbar.Painted
 * is the shared way to force the next repaint. DockKeyboard runs TrySnapKeyboard and stores the
 * result in SharedOptions, which GetKeyboardCenter reads back; UpdateKeyboardBorder then outlines
 * the docked keyboard until keyboardSnapUntil.
 */
using System.Windows.Media.Imaging;
using System.Numerics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Only widget views have a Definition, so for any other view the extension instance and live
    /// activation both resolve to null and the close callback never marks anything dirty.
    /// </summary>
    private ActionFrame BuildLayout(string key, PanelState view,
        ToolbarItem[]? extensions, bool pruneStale = false)
    {
        var state = view.Toolbar.Settings;
        var binding = FindHandPanel(key);
        var workspace = Active.Id;
        var generation = view.Generation;
        var identity = (view as WidgetView)?.Definition;
        // The instance is matched on ExtensionInstanceId, falling back to the definition's own Id.
        var instance = extensionSnapshot.Management.Instances
            .FirstOrDefault(instance => identity != null && instance.Id == (identity.ExtensionInstanceId ?? identity.Id));
        // Finds the live package for this instance that has a visible widget context in the active
        // workspace for the same instance and contribution, where the contribution falls back to
        // the instance TypeId; identity is non-null whenever instance is, because instance only
        // matches when identity is set.
        var activity = extensionSnapshot.Live.FirstOrDefault(activity =>
            instance != null && activity.Package.Manifest.Id == instance.ExtensionId &&
            activity.Contexts.Any(context => context.Visible && context.Kind == global::MitaFen.ExtensionContracts.ViewKind.Widget &&
                context.WorkspaceId == workspace && context.InstanceId == instance.Id &&
                context.ContributionId == (identity!.ExtensionViewId ?? instance.TypeId)))?.Activation;
        // The scope captures everything the layout depends on. The callback below toggles the
        // settings group, and marks the widget dirty only if the settings are still in this scope.
        var scope = (workspace, generation, identity, binding, binding?.Target, activity);
        state.SetScope(scope);
        var (own, available, loaded) = BuildToolbarSections(key, view, extensions, true);
        // Only the rendering paths (RenderToolbar, UpdateToolbar) pass pruneStale; sizing, pose
        // and ActionsFor build the layout without calling Show.
        if (pruneStale) state.Show(available);
        return state.BuildLayout(own, available, loaded, () =>
        {
            state.Toggle(available);
            // An empty Painted string can never equal the state string composed in UpdateToolbar,
            // so the next update repaints the bitmap.
            view.Toolbar.Painted = "";
            nextUi = 0;
            if (instance == null || !state.IsInScope(scope)) return;
            if (view is WidgetView widget) widget.Dirty = true;
        });
    }

    private ToolbarItem[] ActionsFor(string key, PanelState view,
        ToolbarItem[]? extensions) =>
        BuildLayout(key, view, extensions).Actions;
    /// <summary>
    /// Does nothing unless the widget exists and is open; ends any drag on this panel and releases
    /// the press before toggling, then sets both waitForRelease flags.
    /// </summary>
    private void CloseWidgetPanel(string key)
    {
        if (!widgetViews.TryGetValue(key, out var widget) || !widget.Open) return;
        if (dragHand >= 0 && dragKind == key) FinishDrag();
        ReleasePress(true);
        ToggleWidget(key, true);
        waitForRelease[0] = waitForRelease[1] = true;
    }
    /// <summary>
    /// An edge value of 2 or more selects the vertical toolbar layout; this result is the vertical
    /// flag for sizing, rendering and pose.
    /// </summary>
    private bool IsPointedAt(string key) => GetPanelEdge(key, 1) >= 2;
    /// <summary>
    /// Main-axis length is HelpGap plus 32 per action plus a 6 gap between neighbours, e.g. 3
    /// actions give HelpGap + 96 + 12 = HelpGap + 108; the cross axis is always
    /// HandWristToolbarHeight, and vertical swaps the two.
    /// </summary>
    private static (int Width, int Height) ToolbarSize(ActionFrame layout,
        bool vertical = false)
    {
        var length = HelpGap + layout.Actions.Length * 32 +
            (layout.Actions.Length - 1) * 6;
        return vertical ? (HandWristToolbarHeight, length) :
            (length, HandWristToolbarHeight);
    }
    /// <summary>
    /// Resolves the window target key from the view itself and builds the toolbar items when none
    /// are passed in.
    /// </summary>
    private (int Width, int Height) ViewToolbarSize(PanelState view,
        ToolbarItem[]? extensions = null) => ToolbarSize(
            BuildLayout(ResolveWindowTarget(view), view, extensions ?? BuildToolbarItems(view)),
            IsPointedAt(ResolveWindowTarget(view)));

    /// <summary>
    /// Scales the toolbar pixel size by the wrist scale and lets ResolveToolbarPose place it
    /// against the panel's pose and surface layout.
    /// </summary>
    private Matrix4x4 ComputePanelPose(string key, PanelState view, int height)
    {
        var (panelPose, panelWidth, panelHeight) = GetPanelMetrics(key, view);
        var scale = ResolveWristScale(key);
        var layout = BuildLayout(key, view, BuildToolbarItems(view));
        var panelSurface = BuildPanelLayout(key, view, layout, BuildToolbarItems(view));
        var size = ToolbarSize(layout, IsPointedAt(key));
        return ResolveToolbarPose(key, new DockPanelState(panelPose, panelWidth, panelHeight, true, 1f, true),
            panelSurface, new(size.Width * scale, size.Height * scale));
    }

    private BitmapSource RenderToolbar(string key, PanelState view,
        ToolbarItem[]? extensions) =>
        RenderToolbarLayout(key, view, BuildLayout(key, view, extensions, true));

    /// <summary>
    /// Lays out one 32×32 button per action and stores the renderer's hit regions in
    /// view.Toolbar.Hits, which later hover lookups search.
    /// </summary>
    private BitmapSource RenderToolbarLayout(string key, PanelState view, ActionFrame layout)
    {
        var vertical = IsPointedAt(key);
        var size = ToolbarSize(layout, vertical);
        var stamp = MapToLinkedKey(key);
        var renderer = BuildRenderContext(stamp, size.Width, size.Height);
        var rectangles = new List<Rect>();
        for (var index = 0; index < layout.Actions.Length; index++)
        {
            // The 38 step is the 32 button plus the 6 gap, matching ToolbarSize; e.g. index 2
            // starts at 8 + 76 = 84, with 6 of inset on the cross axis.
            double offset = 8 + index * 38;
            var item = vertical ? new Rect(6, offset, 32, 32) : new Rect(offset, 6, 32, 32);
            rectangles.Add(item);
            DrawToolbarAction(renderer, layout.Actions[index], item, vertical);
        }
        DrawHandHighlight(renderer, layout, rectangles);
        view.Toolbar.Hits = renderer.Hits;
        return renderer.RenderBitmap();
    }
    /// <summary>
    /// Returns true as soon as any non-null hand counts as over this panel. With clearUnsaved only
    /// the panel quad counts and the opacity and trigger shortcuts are skipped; otherwise the
    /// toolbar, the gap to the toolbar, the opacity bubble and this panel's tooltip count too.
    /// </summary>
    private bool IsHandOverPanel(string key, PanelState view, bool clearUnsaved = false)
    {
        var toolbarSize = ViewToolbarSize(view, null);
        var (panelPose, panelWidth, panelHeight) = GetPanelMetrics(key, view);
        var toolbarPose = ComputePanelPose(key, view, toolbarSize.Height);
        var vertical = GetPanelEdge(key, 1) >= 2;
        var handScale = ResolveWristScale(key);
        foreach (var hand in hands.Where(hand => hand is not null))
        {
            var trigger = FindHitTarget(hand, null);
            // For the workspaces panel, hovering also covers the workspaces trigger and any window
            // of the active workspace that it presents.
            var hovering = trigger?.Kind == key || key == Hits.Workspaces && trigger != null &&
                (trigger.Kind == Hits.WorkspacesTrigger || trigger.Window is { } window &&
                    Active.Windows.Contains(window) && Active.Presents(window));
            if (!clearUnsaved && trigger?.Kind == Hits.Opacity && opacityTarget == key) return true;
            // A hand aimed at a different panel that is in the floating foreground is ignored for
            // this panel.
            if (trigger != null && floatingForeground.Length > 0 &&
                ResolveOpacityKey(trigger.Kind) == floatingForeground && key != floatingForeground) continue;
            if (!clearUnsaved && (hovering || key == HandWristTarget &&
                    (trigger?.Kind == Hits.Advanced || trigger?.Kind == Hits.Extension))) return true;
            var onPanel = MatrixMath.TryHitTestUv(hand.PointerPose, panelPose, panelWidth, panelHeight,
                out _, out var panelDistance);
            if (clearUnsaved)
            {
                // The 0.001 tolerance lets a tie count for this panel: another target blocks it
                // only when more than 1 mm nearer than the panel hit.
                if (onPanel && (trigger == null || hovering || trigger.Distance >= panelDistance - 0.001f)) return true;
                continue;
            }
            var onToolbar = MatrixMath.TryHitTestUv(hand.PointerPose, toolbarPose,
                toolbarSize.Width * handScale, toolbarSize.Height * handScale + 0.008f,
                out _, out var toolbarDistance);
            var onAction = TryIntersectPointer(hand, panelPose, panelWidth, panelHeight, toolbarPose,
                toolbarSize.Width * handScale, toolbarSize.Height * handScale, vertical, out var actionDistance);
            var bubbleDistance = 0f;
            var onBubble = opacityTarget == key && opacityBubble is { Visible: true } &&
                view.Toolbar.Surface is { } toolbarSurface && TryIntersectPointer(hand, toolbarPose,
                    toolbarSize.Width * handScale, toolbarSize.Height * handScale, GetBubblePose(toolbarSurface),
                    180 * handScale, 56 * handScale, vertical, out bubbleDistance);
            var tooltipDistance = 0f;
            // A tooltip belongs to this panel only when its text starts with the panel's linked
            // key followed by the tooltip separator.
            var onTooltip = barTooltip is { Visible: true } tooltip &&
                barTooltipText.StartsWith(MapToLinkedKey(key) + Hits.TooltipSeparator, StringComparison.Ordinal) &&
                (MatrixMath.TryHitTestUv(hand.PointerPose, tooltip.Pose, tooltip.Width, tooltip.Height,
                    out _, out tooltipDistance) || TryIntersectPointer(hand, toolbarPose,
                    toolbarSize.Width * handScale, toolbarSize.Height * handScale, tooltip.Pose,
                    tooltip.Width, tooltip.Height, vertical, out tooltipDistance));
            if (onPanel || onToolbar || onAction || onBubble || onTooltip)
            {
                // The distance comes from the first matched surface in the order panel, toolbar,
                // gap, bubble, tooltip.
                var distance = onPanel ? panelDistance : onToolbar ? toolbarDistance :
                    onAction ? actionDistance : onBubble ? bubbleDistance : tooltipDistance;
                if (trigger == null || hovering || trigger.Kind == MapToLinkedKey(key) ||
                    trigger.Distance >= distance - 0.001f) return true;
            }
        }
        return false;
    }
    private void UpdateWidgetView(string key, WidgetView view, double frameTime) =>
        UpdateIdleState(key, view, frameTime);

    /// <summary>
    /// Resets the idle timer while the panel is hidden, non-interactive, or bound to a hand panel,
    /// so those panels never auto-hide here.
    /// </summary>
    private void UpdateIdleState(string key, PanelState view, double frameTime)
    {
        if (!IsPanelVisible(key, view) || !IsPanelInteractive(key))
        {
            view.Idle.Reset();
            return;
        }
        if (FindHandPanel(key) is not null)
        {
            view.Idle.Reset();
            return;
        }
        var hovered = IsHandOverPanel(key, view);
        // The panel counts as held while it is dragged, scrolled, pressed, its toolbar owns the
        // slider, or its opacity bubble slider is captured.
        var held = dragHand >= 0 && dragKind == key || widgetScrollKey == key ||
            buttonPress?.Kind == MapToLinkedKey(key) ||
            view.Toolbar.Surface is { } toolbarSurface && sliderSurface == toolbarSurface ||
            opacityTarget == key && sliderCapture != null && sliderSurface == opacityBubble;
        var wasHidden = view.Idle.Hidden;
        // The hide delay is at least 1 second when auto-hide applies and 0 otherwise.
        view.Idle.Update(frameTime, FindHandPanel(key)?.AutoHide ?? view.AutoHide ?
            Math.Max(1, PresetHideSeconds) : 0, held, hovered, hovered);
        // When the panel reappears, both hands must release before new input is taken, and a
        // widget is marked dirty to redraw.
        if (wasHidden && !view.Idle.Hidden)
        {
            waitForRelease[0] = waitForRelease[1] = true;
            if (view is WidgetView widget) widget.Dirty = true;
        }
    }
    /// <summary>
    /// True when any hand's current hit target is this panel, or this panel's opacity bubble slider
    /// is captured.
    /// </summary>
    private bool IsHandPressing(string key, PanelState view) =>
        hands.Where(hand => hand is not null).Any(hand => FindHitTarget(hand, null)?.Kind == key) ||
        opacityTarget == key && sliderCapture != null && sliderSurface == opacityBubble;

    private void UpdateToolbar(string key, PanelState view, double? frameTime = null)
    {
        var now = frameTime ?? FrameTime;
        var clearLayout = activeToolbarWorkspace == Active.Id && activeWindowToolbar == key;
        var dragging = dragHand >= 0 && HandDragTarget == key;
        // Dragging or pointing at the active window toolbar pushes its reveal deadline
        // HandRevealMilliseconds past now.
        if (clearLayout && (dragging || IsHandPressing(key, view))) windowToolbarUntil = now + HandRevealMilliseconds;
        var visible = IsPanelInteractive(key) && IsPanelVisible(key, view) && !view.Idle.Hidden &&
            (key == Hits.Workspaces || view.Surface is { Visible: true });
        // The toolbar shows only for the active toolbar key in the active workspace, before the
        // reveal deadline, with no layout drag and, for workspaces, no workspace move.
        if (!(visible && clearLayout && now < windowToolbarUntil &&
            layoutDragHand < 0 && (key != Hits.Workspaces || !HandWorkspaceMoving)))
        {
            if (view.Toolbar.Settings.Visible) RemoveToolbarPlacement(key);
            // While the panel stays shown on a clear dock chain, the toolbar state is cleared but the
            // surface only fades out and turns non-interactive instead of being reset.
            if (IsPanelVisible(key, view) && IsDockChainClear(key) &&
                view.Surface is { Visible: true } && view.Toolbar.Surface is { } linkedToolbar)
            {
                view.Toolbar.Settings.Hide();
                view.Toolbar.Expanded = false;
                view.Toolbar.Painted = "";
                view.Toolbar.Hits.Clear();
                linkedToolbar.UpdateFade(false, now, ReducedMotion, false);
                linkedToolbar.Interactive = false;
            }
            else HideToolbar(view);
            // Every hide path also clears the opacity target for this key.
            ClearOpacityTarget(key);
            return;
        }
        var actions = BuildToolbarItems(view);
        var layout = BuildLayout(key, view, actions, true);
        var toolbar = view.Toolbar;
        var (panelPose, panelWidth, panelHeight) = GetPanelMetrics(key, view);
        PlaceToolbarPanel(key, new DockPanelState(panelPose, panelWidth, panelHeight, true, 1f, true),
            BuildPanelLayout(key, view, layout, actions), (Active.Id, view, FindHandPanel(key)));
        var size = ToolbarSize(layout, IsPointedAt(key));
        var surfaceKey = MapToLinkedKey(key);
        // The surface is created once per toolbar under the linked key and reused after that.
        toolbar.Surface ??= new OverlaySurface(surfaceKey, PanelOrderFor(key));
        UpdateLayoutStamp(toolbar, toolbar.Surface, layout);
        // Hover bounds are part of the state string only while the hover is on this toolbar
        // surface.
        Rect? hoverBounds = hoverKind == surfaceKey ? toolbar.Hits.Find(IsHoverInsideToolbar)?.Bounds : null;
        var stamp = string.Join(",", actions.Select(action => action.EntryId));
        var activeBinding = FindHandPanel(key);
        var advancedActivity = key != Hits.Workspaces && IsWindowAtDefaultSize(key, view);
        var definition = (view as WidgetView)?.Definition;
        // Same extension and activation lookup as BuildLayout, repeated here so a change in
        // activation alters the state string.
        var extension = extensionSnapshot.Management.Instances.FirstOrDefault(instance => definition != null && instance.Id == (definition.ExtensionInstanceId ?? definition.Id));
        var activation = extensionSnapshot.Live.FirstOrDefault(activity => extension != null && activity.Package.Manifest.Id == extension.ExtensionId &&
            activity.Contexts.Any(context => context.Visible && context.Kind == global::MitaFen.ExtensionContracts.ViewKind.Widget && context.WorkspaceId == Active.Id &&
                context.InstanceId == extension.Id && context.ContributionId == (definition!.ExtensionViewId ?? extension.TypeId)))?.Activation;
        // Joins every input that affects the bitmap; a change in any of them makes the string
        // differ from Painted and triggers a repaint.
        var state = $"{GetPanelEdge(key, 1)}:{size.Width}:{size.Height}:{Active.Id}:{view.Generation}:{view.Pinned}:{view.AutoHide}:" +
            $"{activeBinding?.AlwaysVisible}:{activeBinding?.AutoHide}:{activeBinding?.RevealInView}:{activeBinding?.Target}:" +
            $"{activeBinding?.DesktopTouchMode}:{advancedActivity}:" +
            $"{toolbar.Expanded}:{layout.Stamp}:{opacityTarget}:{activation}:" +
            $"{stamp}:{ExtensionLanguage}:{Project.InterfaceFontScale}:{theme}:" +
            $"{Project.InterfaceBackgroundTransparency}:{hoverBounds}:{hoverPressed}";
        // While controls move the toolbar repaints every frame, and WasMoving adds one more
        // repaint on the frame after motion stops.
        if (toolbar.Painted != state || ControlsMoving || toolbar.WasMoving)
        {
            toolbar.Surface.UploadBitmap(RenderToolbarLayout(key, view, layout));
            toolbar.Painted = state;
        }
        toolbar.WasMoving = ControlsMoving;
        UpdateSurfaceDim(toolbar.Surface, key, now);
        toolbar.Surface.SetPlacement(ComputePanelPose(key, view, size.Height), size.Width * ResolveWristScale(key), 1f);
        // The &= can only clear Interactive here: it drops while a hand drags, the placement moves
        // or the panel is in motion.
        toolbar.Surface.UpdateFade(true, now, ReducedMotion, false); toolbar.Surface.Interactive &= dragHand < 0 &&
            !toolbar.Surface.PlacementMoving && !HasMotion(key);
    }
    /// <summary>
    /// Clears the settings, expansion, paint state and hits, and resets the surface if one exists.
    /// </summary>
    private static void HideToolbar(PanelState view)
    {
        view.Toolbar.Settings.Hide(); view.Toolbar.Expanded = false; view.Toolbar.Painted = "";
        view.Toolbar.Hits.Clear(); view.Toolbar.Surface?.HideAndReset();
    }
    private static void UpdateLayoutStamp(ToolbarState toolbar, OverlaySurface surface, ActionFrame layout)
    {
        var layoutStamp = string.Join(",", layout.Actions.Select(action => action.EntryId));
        // The first stamp is empty, so only a real change in the action list resets the surface,
        // e.g. "a,b" to "a,c".
        if (toolbar.LayoutStamp.Length > 0 && toolbar.LayoutStamp != layoutStamp) surface.HideAndReset();
        toolbar.LayoutStamp = layoutStamp;
    }
    /// <summary>
    /// Returns the keyboard's horizontal center in half-widths of the stage focus rect, 0 being its
    /// middle; e.g. rect X 0, width 2000 and a window centered at 1500 give (1500 − 1000) / 1000 =
    /// 0.5. Falls back to the stored KeyboardOffset if the window is gone or the rect is empty.
    /// </summary>
    private double GetKeyboardCenter()
    {
        if (SharedOptions.KeyboardCenterWorkspace) return 0;
        if (SharedOptions.KeyboardCenterWindowId is { } id)
        {
            var window = Active.Windows.FirstOrDefault(target => target.Id == id);
            var group = GetStageFocusRect();
            if (window != null && !group.IsEmpty)
            {
                var bounds = GetWindowDisplayRect(window);
                return (bounds.X + bounds.Width / 2 - group.X - group.Width / 2) / (group.Width / 2);
            }
        }
        return SharedOptions.KeyboardOffset;
    }
    private Matrix4x4 GetKeyboardPose(double? center = null)
    {
        // The height in meters keeps the keyboard's pixel aspect ratio.
        var height = KeyboardMeters * KeyboardHeight / KeyboardWidth;
        return ComputeKeyboardPose(height, center ?? GetKeyboardCenter());
    }

    /// <summary>
    /// Keeps the current keyboard pose when there is no focus rect. Otherwise the keyboard is
    /// tilted about its own X axis and then moved to the rect center plus center half-widths, below
    /// the rect's bottom by the gap (larger in edit mode) plus half its tilted height, with depth
    /// growing with the tilt.
    /// </summary>
    private Matrix4x4 ComputeKeyboardPose(float height, double center)
    {
        var group = GetStageFocusRect();
        if (group.IsEmpty) return keyboardPose;
        var tilt = (float)(SharedOptions.KeyboardTiltDegrees * Math.PI / 180);
        var gap = edit ? 0.16f : 0.09f;
        return Matrix4x4.CreateRotationX(-tilt) * MatrixMath.Translate(groupPose, (float)(group.X + group.Width / 2 + center * group.Width / 2) /
            WorkspaceUnits, (float)(-(group.Y + group.Height)) / WorkspaceUnits - gap - MathF.Cos(tilt) * height / 2,
            0.008f + MathF.Sin(tilt) * height / 2);
    }
    /// <summary>
    /// Fails without changing the pose unless the workspace is visible, the rect is non-empty, the
    /// projection is ready and groupPose inverts. Works in group-local space: snap stops are the
    /// rect center (0) and each visible window's normalized center.
    /// </summary>
    private bool TrySnapKeyboard(out Matrix4x4 pose, out double center)
    {
        pose = keyboardPose;
        center = 0;
        var group = GetStageFocusRect();
        if (gesture.Phase != WorkspacePhase.Visible || group.IsEmpty || !projection.Ready ||
            !Matrix4x4.Invert(groupPose, out var inverse)) return false;
        var local = Vector3.Transform(keyboardPose.Translation, inverse);
        var groupCenter = (group.X + group.Width / 2) / WorkspaceUnits;
        var groupHalf = group.Width / 2.0 / WorkspaceUnits;
        center = Math.Clamp((local.X - groupCenter) / groupHalf, -1, 1);
        var stops = Active.Windows.Where(IsWindowVisibleInHub).Select(window =>
            (stop: (GetWindowDisplayRect(window).X + GetWindowDisplayRect(window).Width / 2 - group.X - group.Width / 2) /
                (group.Width / 2), (Guid?)window.Id))
            .Prepend((stop: 0d, (Guid?)null)).ToArray();
        var proposed = center;
        var target = stops.OrderBy(stop => Math.Abs(stop.stop - proposed)).First();
        keyboardSnapWindow = null;
        keyboardSnapGroup = false;
        // Distances are scaled back from half-widths to local units; e.g. with groupHalf 0.5 a
        // center of 0.1 is 0.05 from stop 0, under 0.08, so it snaps. An earlier magnet keeps its
        // hold up to 0.12, so the snap does not flicker at the 0.08 edge.
        if (Math.Abs(target.stop - proposed) * groupHalf < 0.08 || keyboardMagnet is { } previousStop &&
            Math.Abs(previousStop - proposed) * groupHalf < 0.12)
        {
            // While the earlier magnet still holds, the stop nearest that magnet wins over the
            // stop nearest the new position.
            if (keyboardMagnet is { } previous && Math.Abs(previous - proposed) * groupHalf < 0.12)
                target = stops.OrderBy(stop => Math.Abs(stop.stop - previous)).First();
            center = target.stop;
            keyboardSnapWindow = target.Item2;
            keyboardSnapGroup = target.Item2 == null;
            keyboardMagnet = center;
        }
        else keyboardMagnet = null;
        pose = GetKeyboardPose(center);
        var posed = Vector3.Transform(pose.Translation, inverse);
        // The snap fields above are updated even when this returns false; true needs the keyboard
        // within the rect width plus 0.12, and within 0.24 vertically and 0.22 in depth of the
        // snapped pose.
        return Math.Abs(local.X - groupCenter) <= groupHalf + 0.12 &&
            Math.Abs(local.Y - posed.Y) < 0.24 && Math.Abs(local.Z - posed.Z) < 0.22;
    }
    /// <summary>
    /// Undocks first and docks only on a successful snap, storing center and snap target in
    /// SharedOptions for GetKeyboardCenter; the snap border then shows for 900 ms. Placement is
    /// applied either way.
    /// </summary>
    private void DockKeyboard()
    {
        keyboardDocked = false;
        if (TrySnapKeyboard(out var pose, out var center))
        {
            SharedOptions.KeyboardOffset = center;
            SharedOptions.KeyboardCenterWorkspace = keyboardSnapGroup;
            SharedOptions.KeyboardCenterWindowId = keyboardSnapWindow;
            keyboardDocked = true; keyboardPose = pose;
            keyboardSnapUntil = clock.Elapsed.TotalMilliseconds + 900;
        }
        ApplyKeyboardPlacement();
    }
    /// <summary>
    /// The outline shows only while the keyboard is open and docked, the workspace is visible, the
    /// hub is not idle-hidden and the snap deadline has not passed.
    /// </summary>
    private void UpdateKeyboardBorder(double frameTime)
    {
        var active = false;
        var pose = keyboardPose;
        if (keyboardOpen && keyboardDocked && gesture.Phase == WorkspacePhase.Visible &&
            !idle.Hidden && frameTime < keyboardSnapUntil)
        {
            active = true;
            pose = GetKeyboardPose();
        }
        if (active)
        {
            keyboardSnapBorder ??= new OverlaySurface("keyboardSnap", FloatingPanelOrder)
            { Interactive = false };
            // The bitmap is 600 px wide with height by the keyboard's aspect, e.g. a 0.4 ratio
            // gives 240; it is redrawn only when that height changes or nothing has been uploaded
            // yet.
            var height = (int)Math.Round(600.0 * KeyboardHeight / KeyboardWidth);
            if (keyboardSnapBorder.PixelHeight != height || keyboardSnapBorder.Frames == 0)
            {
                var pixels = new HudPainter(600, height);
                pixels.DrawFocusOutline(new Rect(2, 2, 596, height - 4), true, 1f, 2);
                keyboardSnapBorder.UploadBitmap(pixels.RenderBitmap());
            }
            // Placed 3 mm in front of the keyboard and 8 mm wider than it.
            keyboardSnapBorder.SetPlacement(MatrixMath.Translate(pose, 0, 0, 0.003f), KeyboardMeters + 0.008f, 1f);
        }
        // The border surface is only created once it is first active; until then the null check
        // skips this call.
        keyboardSnapBorder?.SetVisible(active);
    }
}
