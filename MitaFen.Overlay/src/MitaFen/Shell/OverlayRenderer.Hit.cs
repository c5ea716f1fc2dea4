/*
 * Keeps the hub's overlay panels, settings window and controller bindings in step each frame.
 * UpdateSurfaceState places, fades or hides a panel and masks its interactivity. Pointer input is
 * resolved through ResolveHits, which picks the hit list for a surface kind, including the
 * settingsHits that BuildSettingsView publishes after it draws the settings bitmap. A button press
 * is recorded by SetButtonPress and then followed frame by frame in TryHandleButtonDrag until it
 * is cancelled or activated. UpdateControllerHands rewrites the raw hand states through the active
 * bindings and queues gesture actions, which ProcessPendingControllerActions then runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Interactivity can only be narrowed here, never widened. A panel attached to a hand, a hidden
    /// hand-panel target or an invisible dock chain all force it off before the fade and hit
    /// checks.
    /// </summary>
    private void UpdateSurfaceState(string key, OverlaySurface surface, bool interactive, double elapsed)
    {
        var state = ResolvePanel(key);
        state.Surface = surface;
        // Special targets take their open flag from the live window state rather than keeping
        // their own.
        if (IsSpecialTarget(key))
            state.Open = IsWindowOpen(key);
        var allowed = !IsPanelAttachedToHand(key)
            && (FindHandPanel(key) is null || IsTargetShown(key))
            && (GetDockParent(key) is null || IsDockChainVisible(key));
        interactive &= allowed;
        // Under reduced motion the pending placement is cancelled before the new one is set, so
        // the panel moves straight to its pose.
        if (ReducedMotion)
            surface.CancelPlacement();
        UpdateSurfaceDim(surface, key, elapsed);
        // Pose and opacity are applied even when the panel is about to be hidden below, so the
        // surface still holds its latest transform.
        var placement = ResolveWorldTransform(key, state);
        surface.SetPlacement(placement.Item1, placement.Item2, (float)GetPanelOpacity(key));
        // By C# precedence this reads A || !B || (C && !D). A panel with no dock parent is hidden
        // only when it is attached to a hand or its dock chain is not clear.
        if (IsPanelAttachedToHand(key) || !IsDockChainClear(key) || GetDockParent(key) is not null && !IsDockChainVisible(key))
        {
            surface.HideAndReset();
            HideToolbar(state);
            ClearOpacityTarget(key);
            return;
        }
        // The surface counts as interactive for the fade only once it has presented at least one
        // frame.
        surface.UpdateFade(interactive && surface.Frames > 0L, elapsed, ReducedMotion, true);
        // The &= keeps Interactive false once cleared. It also drops input while the logical size
        // differs from the layout size, for example during a resize.
        surface.Interactive &= interactive && IsPanelVisible(key) && IsPanelActive(key)
            && surface.LogicalWidth == GetLayoutWidth(key, state) && surface.LogicalHeight == GetLayoutHeight(key, state);
    }

    private void ResetWindowLayouts()
    {
        // windowLayoutProject is cleared before SyncLayoutsWithProject, so the sync runs with it
        // null.
        windowLayoutProject = null;
        SyncLayoutsWithProject();
        // Each of these four windows has its resize anchor reset, is marked dirty, and gets its
        // toolbar's painted key set to UiStrings.Bx().
        foreach (var key in new[] { UiStrings.SettingsWindow(), UiStrings.KeyboardWindow(), UiStrings.SourceWindow(), UiStrings.WidgetMenu() })
        {
            var state = GetViewForKey(key);
            state.ResizeFromTopLeft = false;
            MarkViewDirty(key, state);
            state.Toolbar.Painted = UiStrings.Bx();
        }
    }

    /// <summary>
    /// The checks run in a fixed priority: a held surface first, then widget views, then the fixed
    /// named surfaces, then the GetHitsForKey fallback.
    /// </summary>
    private List<HitRegion>? ResolveHits(string surface)
    {
        // A held view (help, dialog) overrides every other kind, as the press took its hits.
        if (surfaces(surface) is { } held)
            return held.Hits;
        var view = widgetViews.GetValueOrDefault(surface);
        // A widget view that exists but cannot be paint yields null here. It does not fall through
        // to the named surfaces.
        if (view != null)
            return IsViewPaintable(surface, view) ? view.Hits : null;
        if (surface == UiStrings.StageList())
            return stageListHits;
        if (surface == UiStrings.PracticeActions())
            return practiceActionHits;
        if (surface == UiStrings.WorkspaceActions())
            return workspaceActionHits;
        if (surface == UiStrings.KeyboardLauncher())
            return keyboardLauncherHits;
        if (surface == UiStrings.SettingsWindow())
            return settingsHits;
        if (surface == UiStrings.SourceWindow())
            return sourceHits;
        if (surface == UiStrings.ToolsHit())
            return toolHits;
        // Missing-source hits are kept per window and keyed by the Id of the window under the
        // current button press. With no press, or no entry for that Id, there are no hits.
        if (surface == UiStrings.MissingSourceHit())
            return buttonPress?.Window is { } window && missingSourceHits.TryGetValue(window.Id, out var hits) ? hits : null;
        return GetHitsForKey(surface);
    }

    /// <summary>
    /// Nothing is recorded unless the pointer can be acquired for this hand, so a press from the
    /// other hand cannot overwrite an active one.
    /// </summary>
    private void SetButtonPress(int hand, PointerHit press, HitRegion control)
    {
        if (!pointer.TryAcquire(hand, null))
            return;
        buttonPress = press;
        buttonControl = control;
        nextUi = 0;
    }

    /// <summary>
    /// Returns false when there is no press or another hand owns the pointer, leaving the input to
    /// other handlers. Otherwise the press is cancelled, kept, or activated on trigger release.
    /// </summary>
    private bool TryHandleButtonDrag(int hand, ControllerState state, PointerHit? hit)
    {
        var press = buttonPress;
        var control = buttonControl;
        if (press == null || control == null || pointer.Hand != hand)
            return false;
        // A grip, any active drag, or the pressed surface becoming invisible cancels the press.
        var released = state.Grip || dragHand >= 0 || press.Surface?.Visible == false;

        // The control is looked up again in the current hits by label and bounds. If a redraw
        // moved or removed it, the press is cancelled rather than activating a stale target.
        var controls = ResolveHits(press.Kind);
        var current = controls?.FirstOrDefault(existing => existing.Label == control.Label && existing.Bounds == control.Bounds);
        var bounds = control.Bounds;
        // This gives a 6-unit tolerance on every side. A 100x30 control at (20,40) accepts points
        // within a 112x42 box at (14,34).
        bounds.Inflate(6, 6);
        var sameSurface = hit != null && hit.Kind == press.Kind &&
            ReferenceEquals(hit.Surface, press.Surface) &&
            bounds.Contains(new Point(hit.Uv.X * (press.Surface?.LogicalWidth ?? SettingsWidth),
                hit.Uv.Y * (press.Surface?.LogicalHeight ?? SettingsHeight)));
        if (released || current == null || !sameSurface)
        {
            ReleasePress(true);
            nextUi = 0;
            // After a cancel, input is consumed unless grip is held, so a grip can still reach
            // grab handling.
            return !state.Grip;
        }
        // While the trigger stays down the press is simply kept. Activation happens only on
        // release over the control.
        if (state.Trigger)
            return true;

        // The hit point becomes a control-local fraction clamped to 0..1. With a control at X=20
        // and width 100, a hit at x=70 gives u=0.5. The null-forgiving hit! holds because
        // sameSurface already required hit to be non-null.
        var u = (float)Math.Clamp((hit!.Uv.X * (press.Surface?.LogicalWidth ?? SettingsWidth)
            - control.Bounds.X) / control.Bounds.Width, 0, 1);
        var v = (float)Math.Clamp((hit!.Uv.Y * (press.Surface?.LogicalHeight ?? SettingsHeight)
            - control.Bounds.Y) / control.Bounds.Height, 0, 1);
        ReleasePress(false);
        PulseHaptic(hand);
        current.ActivateAt(u, v);
        nextUi = 0;
        return true;
    }

    /// <summary>
    /// Calls Project.EnsureWorkspaceOptions on every read, with the active workspace.
    /// </summary>
    private MitaFen.Core.SharedWorkspaceOptions SharedOptions => Project.EnsureWorkspaceOptions(Active);
    private int PresetHideSeconds
    {
        // The workspace's own value wins and the project default is the fallback. The setter
        // always writes a workspace override.
        get => Active.AutoHideSeconds ?? Project.WorkspaceAutoHideSeconds;
        set => Active.AutoHideSeconds = value;
    }

    private void ResetWorkspacePickers()
    {
        ResetWorkspace();
        workspaceMenu = UiStrings.Bx();
        sourcePicker = UiStrings.Bx();
        // Only the scroll offset of category 0 is reset, and the other categories keep theirs.
        componentScroll[0] = 0;
        nextUi = 0;
    }

    private void ResetWorkspacePickersOnOpen() => ResetWorkspacePickers();

    /// <summary>
    /// Maps the visible page to a settings category. Workspace settings give 0 and page 4 gives 5.
    /// Preference groups 3, 1, 6, 7 and 8 map to 1, 2, 3, 6 and 7, and any other group maps to 4.
    /// ApplySettingsPage writes the inverse mapping.
    /// </summary>
    private int ComponentCategory => WorkspaceSettingsPage ? 0
        : page == 4 ? 5 : preferenceGroup switch
        {
            3 => 1, 1 => 2, 6 => 3, 7 => 6, 8 => 7, _ => 4
        };

    /// <summary>
    /// Transient edits, focus and menus are cleared before the switch, so no number edit or rename
    /// carries over to another page.
    /// </summary>
    private void ApplySettingsPage(int category)
    {
        toolbarSettingsDelete = null;
        controllerBindingHandFilter = -1;
        settingsGroupFocus = UiStrings.Bx();
        settingsGroupFocusPending = false;
        settingsRootNavigation = false;
        EndNumberEdit();
        EndPresetRename();
        workspaceMenu = UiStrings.Bx();
        // Category 5 shows main page 4, category 0 shows page 0, and every other category shares
        // page 2 and is told apart by preferenceGroup.
        var mainCategory = category switch { 5 => 4, 0 => 0, _ => 2 };
        ShowPage(mainCategory);
        preferenceGroup = category switch { 1 => 3, 2 => 1, 3 => 6, 6 => 7, 7 => 8, _ => 2 };
        if (category == 5)
            BeginConfigurationRead();
        // The rail scroll is clamped so the chosen row, at a 48 pitch with a 38 extent, stays
        // inside the viewport. Category 3 with a 100-high viewport gives a range of 82 to 144.
        if (settingsNavRegion is { } groupRail)
            settingsNavScroll = Math.Clamp(settingsNavScroll,
                Math.Max(0, category * 48 + 38 - groupRail.Viewport.Height),
                category * 48);
        nextUi = 0;
    }

    private void ScrollSettingsByDelta(double delta)
    {
        // Open workspace selection menus are closed before the active category's scroll offset is
        // moved and clamped.
        workspaceSelect = UiStrings.Bx();
        workspaceSelectClosing = UiStrings.Bx();
        ClampComponentScroll(componentScroll.GetValueOrDefault(SettingsScrollCategory) + delta);
    }

    private bool TryHandleComponentScroll(int hand, PointerHit? hit, ControllerState state, double now)
    {
        // The tick is stored before any early return, so elapsed time always runs from the
        // previous frame. It is clamped to 0..50 ms, and the first call assumes 16 ms.
        var previousTick = lastComponentScrollTick[hand];
        var elapsedMs = previousTick > 0 ? Math.Clamp(now - previousTick, 0, 50) : 16;
        lastComponentScrollTick[hand] = now;

        // Stick scrolling applies only over the settings window, with no source picker, trigger,
        // grip, layout drag or busy pointer, and outside a 0.3 dead zone.
        if (hit?.Kind != UiStrings.SettingsWindow() || sourcePicker != UiStrings.Bx() ||
            state.Grip || state.Trigger || layoutDragHand >= 0 || pointer.Busy ||
            Math.Abs(state.Scroll) < 0.3)
            return false;
        var handIndex = HitTestRegion(new Point(hit.Uv.X * SettingsWidth,
            hit.Uv.Y * SettingsHeight));
        if (handIndex < 0 || GetRegionForCategory(handIndex) == null)
            return false;

        // The stick range past the dead zone is rescaled to 0..1 for a top speed of 650 units per
        // second. Scroll 0.65 over 16 ms gives distance 0.5 and delta -5.2, so a positive stick
        // value lowers the offset.
        var distance = (Math.Abs(state.Scroll) - 0.3) / 0.7;
        var delta = -Math.Sign(state.Scroll) * distance
            * 650 * elapsedMs / 1000;
        SetScrollOffset(handIndex, GetScrollOffset(handIndex) + delta);
        return true;
    }

    private BitmapSource BuildSettingsView()
    {
        var category = ComponentCategory;
        // The workspace category always resets the page index to 0.
        if (category == 0)
            page = 0;
        FocusPendingGroup(category);
        var view = $"{SettingsNavigationKey}{UiStrings.jr()}{workspaceMenu}{UiStrings.jr()}{sourcePicker}";
        // A change in the view key stamps pageChanged, which SwitchProgress turns into the page
        // transition factor for the content and title layers.
        if (lastSettingsView != view)
        {
            lastSettingsView = view;
            pageChanged = FrameTime;
            settingsContentAwaitingPresentation = true;
        }
        var navigation = settingsRootNavigation
            ? UiStrings.aHC() : UiStrings.aJy() + category;
        if (lastSettingsNavigation != navigation)
        {
            lastSettingsNavigation = navigation;
            settingsNavigationChanged = FrameTime;
            settingsNavigationAwaitingPresentation = true;
        }
        var navigationFactor = SwitchProgress(settingsNavigationChanged);
        var pageFactor = SwitchProgress(pageChanged);
        var surface = BuildRenderContext(UiStrings.SettingsWindow(), SettingsWidth, SettingsHeight);
        var layout = ComputeLayout(surface);
        surface.DrawSection(layout.Sidebar, false);
        var h = surface.Metrics.ControlHeight;
        var gap = h + 12;
        var sidebar = new Rect(layout.Sidebar.X + 12, layout.Sidebar.Y + 12,
            layout.Sidebar.Width - 24, layout.Sidebar.Height - 24);
        surface.DrawButton(LocalizationManager.Lookup(UiStrings.aJZ()), new Rect(sidebar.X, sidebar.Y, sidebar.Width, h), OpenSettingsRoot,
            settingsRootNavigation, true, false, true, OpacityPaddingX, true, true, false, false, null);
        surface.DrawFadeDivider(sidebar.X, sidebar.Y + h + 11, sidebar.Width);
        sidebar = new Rect(sidebar.X, sidebar.Y + h + 22, sidebar.Width, Math.Max(1, sidebar.Height - h - 22));
        // The rail has no gap after its last row. With 7 names and a control height of 36, the gap
        // is 48 and the content is 7*48-12 = 324.
        var railContent = ComponentNames.Length * gap - 12;
        settingsNavScroll = Math.Clamp(settingsNavScroll, 0, Math.Max(0, railContent - sidebar.Height));
        // When the rows overflow, the rail narrows by 10 to make room for the scroll track at its
        // right edge.
        if (railContent > sidebar.Height)
            sidebar.Width = Math.Max(1, sidebar.Width - 10);
        var navTrack = new Rect(layout.Sidebar.Right - 13, sidebar.Y, 10, sidebar.Height);
        settingsNavRegion = new ScrollRegion(sidebar, navTrack, railContent, settingsNavScroll);
        // Hits recorded after this boundary belong to the rail and are clipped to it below.
        var surfaceHitBoundary = surface.Hits.Count;
        surface.BeginScrollLayer(UiStrings.aJz(), Rect.Union(sidebar, navTrack), 0, false, 1);
        surface.PushClip(sidebar);
        for (var index = 0; index < ComponentNames.Length; index++)
        {
            var bounds = new Rect(sidebar.X, sidebar.Y + index * gap - settingsNavScroll,
                sidebar.Width, h);
            if (!bounds.IntersectsWith(sidebar))
                continue;
            // The copy gives each lambda its own row index. A C# for-loop variable is shared, so
            // capturing index would hand every row the final value.
            var rowIndex = index;
            surface.DrawButton(ComponentNames[index], bounds, () => ApplySettingsPage(rowIndex),
                !settingsRootNavigation && category == index, true, false, true, OpacityPaddingX, true, false, false, false, null);
        }
        surface.PopDrawing();
        // Trim any row target clipped by the independently scrolled rail.
        for (var index = surface.Hits.Count - 1; index >= surfaceHitBoundary; index--)
        {
            var clipped = Rect.Intersect(surface.Hits[index].Bounds, sidebar);
            if (clipped.IsEmpty) surface.Hits.RemoveAt(index);
            else surface.Hits[index] = surface.Hits[index] with { Bounds = clipped };
        }
        surface.DrawMeter(navTrack, settingsNavScroll, railContent, sidebar.Height, false);
        surface.EndScrollLayer();
        var content = layout.Content;
        var contentTrack = layout.Track;
        // Categories with several sub-pages get a chip strip above the content. The content
        // viewport and track then start 12 below it, rounded to a whole unit.
        if (!settingsRootNavigation && SettingsPages[category].Length > 1)
        {
            var sectionItems = Enumerable.Range(0, SettingsPages[category].Length)
                .Select(index => new ActionItem(ResolvePageName(category, index), () => SelectSettingsPage(index),
                    settingsPageIndex[category] == index, true, true, UiStrings.Bx())).ToArray();
            var sectionNavigation = surface.MeasureChipsHeight(layout.Content.Width, sectionItems);
            var sectionRect = new Rect(layout.Content.X, layout.Sidebar.Y, layout.Content.Width, sectionNavigation);
            surface.BeginScrollLayer(UiStrings.ajA() + navigation, sectionRect, 0, false, navigationFactor);
            surface.DrawActionStrip(sectionRect, sectionItems);
            surface.EndScrollLayer();
            var contentTop = Math.Round(sectionRect.Bottom + 12);
            content = new Rect(layout.Content.X, contentTop, layout.Content.Width, Math.Max(1, layout.Sidebar.Bottom - contentTop));
            contentTrack = new Rect(layout.Track.X, contentTop, layout.Track.Width, content.Height);
        }
        settingsContentViewport = content;
        settingsMainTrack = contentTrack;
        // Region state from the previous frame is cleared before BuildPage, so only regions the
        // current page sets again survive.
        settingsDrawingOffsetY = settingsLayoutOffsetY = 0;
        settingsLayoutVisible = settingsPositionVisible = false;
        configurationRegion = null;
        settingsPresetRegion = settingsScreenRegion = null;
        presetListTrack = presetListViewport = Rect.Empty;
        var settingsContent = BuildPage(surface, settingsRootNavigation ? 0 : category, settingsRootNavigation);
        if (settingsRootNavigation)
        {
            layoutCards.Clear();
            layoutArea = Rect.Empty;
        }
        var contentHeight = settingsContent.GetSize(surface, content.Width);
        componentScrollMax = Math.Max(0, contentHeight - content.Height);
        // The scroll is clamped to the new content height and stored back, so a shorter page
        // cannot keep an out-of-range offset.
        var contentScroll = Math.Clamp(componentScroll.GetValueOrDefault(SettingsScrollCategory), 0, componentScrollMax);
        componentScroll[SettingsScrollCategory] = contentScroll;
        // The offset snaps to the raster pixel grid. Scroll 10.3 at density 2 gives round(20.6)/2
        // = 10.5.
        var preciseContentOffset = Math.Round(contentScroll * surface.RasterDensity) / surface.RasterDensity;
        var contentHitBoundary = surface.Hits.Count;
        // Children draw in scrolled space; the recorded targets are translated afterwards.
        var drawnContent = content;
        // Children are laid out unscrolled from content.Y, so the viewport moved down by the
        // offset is the window that decides which children to arrange.
        drawnContent.Offset(0, preciseContentOffset);
        settingsContentViewport = drawnContent;
        // Recorded layout regions are moved into scrolled drawing space for the children's draw
        // and moved back after the layer ends.
        ShiftLayoutByOffset(preciseContentOffset);
        settingsDrawingOffsetY = -preciseContentOffset;
        surface.BeginScrollLayer(UiStrings.aja() + SettingsNavigationKey, content, preciseContentOffset,
            workspaceSelect == UiStrings.Bx() && !WorkspaceSelectClosing && !ControlsMoving, pageFactor);
        var childTop = content.Y;
        foreach (var child in settingsContent.Children)
        {
            var height = child.GetSize(surface, content.Width);
            var childRect = new Rect(content.X, childTop, content.Width, height);
            if (childRect.IntersectsWith(drawnContent))
                child.ArrangeItem(surface, childRect);
            childTop += height + settingsContent.Gap;
        }
        surface.EndScrollLayer();
        ShiftLayoutByOffset(-preciseContentOffset);
        settingsDrawingOffsetY = 0;
        settingsContentViewport = content;
        // Content hits are translated back to surface space, then clipped to the viewport.
        // Anything thinner than one unit is dropped.
        for (var index = contentHitBoundary; index < surface.Hits.Count; index++)
        {
            var shifted = surface.Hits[index].Bounds;
            shifted.Offset(0, -preciseContentOffset);
            surface.Hits[index] = surface.Hits[index] with { Bounds = shifted };
        }
        for (var index = surface.Hits.Count - 1; index >= contentHitBoundary; index--)
        {
            var visible = Rect.Intersect(surface.Hits[index].Bounds, content);
            if (visible.IsEmpty || visible.Width < 1 || visible.Height < 1)
                surface.Hits.RemoveAt(index);
            else
                surface.Hits[index] = surface.Hits[index] with { Bounds = visible };
        }
        // Reorder regions get the same translation, so drag targets line up with the drawn rows.
        for (var index = 0; index < surface.ReorderRegions.Count; index++)
        {
            var shifted = surface.ReorderRegions[index].Bounds;
            shifted.Offset(0, -preciseContentOffset);
            surface.ReorderRegions[index] = surface.ReorderRegions[index] with { Bounds = shifted };
        }
        surface.DrawMeter(contentTrack, preciseContentOffset, contentHeight, content.Height, false);
        surface.DrawSection(new Rect(16, 8, SettingsWidth - 32, 48), false);
        // The stored sub-page index is clamped to the category's page count before it names the
        // title.
        var effectiveCategory = Math.Clamp(settingsPageIndex[category], 0, SettingsPages[category].Length - 1);
        var surfaceTitle = settingsRootNavigation ? LocalizationManager.Lookup(UiStrings.aJZ())
            : SettingsPages[category].Length == 1 ? LocalizationManager.Translate(ComponentNames[category])
            : LocalizationManager.Translate(ComponentNames[category]) + UiStrings.ajB() + ResolvePageName(category, effectiveCategory);
        surface.BeginScrollLayer(UiStrings.ajb(), layout.Title, 0, false, pageFactor);
        surface.DrawTextInRect(surfaceTitle, layout.Title, HelpTitleSize, null, TextAlignment.Left, true, false);
        surface.EndScrollLayer();
        surface.DrawIconButton(UiStrings.kp(), layout.Close, () => ClearSettingsState(true), false,
            UiStrings.ajC(), null, false);
        BuildWorkspaceSelectMenu(surface);
        // The hits and reorder regions published here are what ResolveHits returns for the
        // settings window until the next build.
        ApplyRenderState(surface, UiStrings.SettingsWindow(), settingsView);
        settingsHits = surface.Hits;
        settingsReorderRegions = surface.ReorderRegions;
        return surface.RenderBitmap();
    }

    private void ShiftLayoutByOffset(double offset)
    {
        // Empty rects are left as they are, because WPF's Rect.Offset throws on Rect.Empty.
        Rect Move(Rect value)
        {
            if (!value.IsEmpty)
                value.Offset(0, offset);
            return value;
        }
        ScrollRegion? MoveRegion(ScrollRegion? region) =>
            region is null ? null : region with { Viewport = Move(region.Viewport), Track = Move(region.Track) };
        foreach (var key in layoutCards.Keys.ToArray())
            layoutCards[key] = Move(layoutCards[key]);
        layoutMapOrigin.Offset(0, offset);
        layoutArea = Move(layoutArea);
        presetListViewport = Move(presetListViewport);
        presetListTrack = Move(presetListTrack);
        settingsPresetRegion = MoveRegion(settingsPresetRegion);
        settingsScreenRegion = MoveRegion(settingsScreenRegion);
        configurationRegion = MoveRegion(configurationRegion);
    }

    private static ControllerGestureRecognizer[,] CreateGestureRecognizers()
    {
        // Each of the 2 hands by 7 controls gets its own recognizer, so gesture timing is tracked
        // per hand and per button.
        var recognizers = new ControllerGestureRecognizer[2, 7];
        for (var hand = 0; hand < 2; hand++)
            for (var control = 0; control < 7; control++)
                recognizers[hand, control] = new ControllerGestureRecognizer();
        return recognizers;
    }

    private ControllerBinding GetControllerBinding(int hand, ControllerButton control, ControllerGesture gesture)
    {
        // The table is rebuilt when absent, when the binding list instance changes, or when the
        // binding revision moves.
        if (effectiveControllerBindings == null || !ReferenceEquals(effectiveBindingSource, Active.ControllerBindings)
            || effectiveBindingRevision != controllerBindingRevision)
        {
            effectiveControllerBindings = new ControllerBinding[2, 7, 3];
            for (var handIndex = 0; handIndex < 2; handIndex++)
                foreach (var controlIndex in ControllerButtons)
                    foreach (var gestureIndex in Enum.GetValues<ControllerGesture>())
                    {
                        // If several bindings match a slot, the first one wins.
                        var binding = Active.ControllerBindings.FirstOrDefault(b => b.Hand == handIndex
                            && b.Button == controlIndex && b.Gesture == gestureIndex);
                        // An unbound press falls back to the button's default action, and an
                        // unbound double or long press gets UiStrings.Bx() as its action.
                        effectiveControllerBindings[handIndex, (int)controlIndex, (int)gestureIndex] = binding ?? new ControllerBinding(handIndex,
                            controlIndex, gestureIndex, gestureIndex == ControllerGesture.Press
                            ? ControllerBindingDefaults.Action(controlIndex) : UiStrings.Bx(), null, null);
                    }
            effectiveBindingSource = Active.ControllerBindings;
            effectiveBindingRevision = controllerBindingRevision;
        }
        return effectiveControllerBindings[hand, (int)control, (int)gesture];
    }

    private static bool IsButtonPressed(ControllerState state, ControllerButton control) => control switch
    {
        ControllerButton.Trigger => state.Trigger,
        ControllerButton.Grip => state.Grip,
        ControllerButton.Secondary => state.Secondary,
        ControllerButton.Primary => state.RightClick,
        ControllerButton.Stick => state.Middle,
        ControllerButton.Menu => state.Menu,
        ControllerButton.Pad => state.Pad,
        _ => false
    };

    private void UpdateControllerHands(double now, bool ready, bool execute = true)
    {
        controllerBindingRawHands ??= new ControllerState[2];
        // The raw states are copied before hands is rewritten below, so the unmapped input stays
        // available.
        hands.CopyTo(controllerBindingRawHands, 0);
        if (execute)
            pendingControllerActions.Clear();
        // After a workspace switch, bindings stay inert until every valid hand releases all seven
        // buttons. A button held across the switch cannot fire in the new workspace, and invalid
        // hands count as neutral.
        if (bindingWorkspace != Active.Id)
            bindingAwaitNeutral = true;
        if (bindingAwaitNeutral && hands.All(hand => !hand.Valid || !(IsButtonPressed(hand, ControllerButton.Trigger) ||
            IsButtonPressed(hand, ControllerButton.Grip) || IsButtonPressed(hand, ControllerButton.Secondary) ||
            IsButtonPressed(hand, ControllerButton.Primary) || IsButtonPressed(hand, ControllerButton.Stick) ||
            IsButtonPressed(hand, ControllerButton.Menu) || IsButtonPressed(hand, ControllerButton.Pad))))
            bindingAwaitNeutral = false;
        // Gesture recognizers restart when the workspace, the binding revision or the extension
        // structure changes.
        var rebuild = bindingWorkspace != Active.Id || bindingSeenRevision != controllerBindingRevision
            || bindingStructure != extensionSnapshot.StructureRevision;
        bindingWorkspace = Active.Id;
        bindingSeenRevision = controllerBindingRevision;
        bindingStructure = extensionSnapshot.StructureRevision;

        for (var hand = 0; hand < 2; hand++)
        {
            var state = hands[hand];
            var usable = ready && state.Valid && !bindingAwaitNeutral;
            var deviceChanged = bindingDevices[hand] != state.Device;
            bindingDevices[hand] = state.Device;
            var grip = false;
            var trigger = false;
            var secondary = false;
            var rightClick = false;
            var middle = false;
            foreach (var control in ControllerButtons)
            {
                var recognizer = bindingGestures[hand, (int)control];
                if (rebuild || deviceChanged)
                    recognizer.Reset();
                var press = GetControllerBinding(hand, control, ControllerGesture.Press);
                var raw = IsButtonPressed(state, control);
                // A physical button sets the logical flag whose default action matches its press
                // binding. Practice mode uses the defaults. Extension-owned press bindings get
                // UiStrings.Bx() as the action, so they set no logical flag.
                var action = practiceRuntime != null || isPractice
                    ? ControllerBindingDefaults.Action(control) : press.ExtensionId == null ? press.ActionId : UiStrings.Bx();
                if (raw && state.Valid && !bindingAwaitNeutral)
                {
                    if (action == ControllerBindingDefaults.Action(ControllerButton.Grip)) grip = true;
                    else if (action == ControllerBindingDefaults.Action(ControllerButton.Trigger)) trigger = true;
                    else if (action == ControllerBindingDefaults.Action(ControllerButton.Secondary)) secondary = true;
                    else if (action == ControllerBindingDefaults.Action(ControllerButton.Primary)) rightClick = true;
                    else if (action == ControllerBindingDefaults.Action(ControllerButton.Stick)) middle = true;
                }
                var doubleBinding = GetControllerBinding(hand, control, ControllerGesture.DoublePress);
                var holdBinding = GetControllerBinding(hand, control, ControllerGesture.LongPress);
                // Without execute, the hand is still remapped, but no gestures are recognized or
                // queued.
                if (!execute)
                    continue;
                // The recognizer is told whether double and long presses are bound, so it only
                // needs to tell those gestures apart when they can fire.
                var gesture = recognizer.Update(raw, now, usable, doubleBinding.ActionId.Length > 0,
                    holdBinding.ActionId.Length > 0);
                if (gesture == null)
                    continue;
                var binding = gesture switch
                {
                    ControllerGesture.DoublePress => doubleBinding,
                    ControllerGesture.Press => press,
                    _ => holdBinding
                };
                // Actions with an empty id are skipped. Non-extension actions whose id starts with
                // the UiStrings.ajF() prefix are not queued.
                if (binding.ActionId.Length > 0 && (binding.ExtensionId != null
                    || !binding.ActionId.StartsWith(UiStrings.ajF(), StringComparison.Ordinal)))
                    pendingControllerActions.Add(binding);
            }
            // Only the five remapped flags are replaced. Menu, Pad and every other field keep
            // their raw values.
            hands[hand] = state with { Grip = grip, Trigger = trigger, Secondary = secondary, RightClick = rightClick, Middle = middle };
        }
    }

    private void ProcessPendingControllerActions(bool execute)
    {
        // When execution is off, every recognizer is reset and the queue dropped, so a
        // half-finished gesture cannot fire once execution resumes.
        if (!execute)
        {
            foreach (var recognizer in bindingGestures)
                recognizer.Reset();
            pendingControllerActions.Clear();
            return;
        }
        if (pendingControllerActions.Count == 0)
            return;
        // The queue is copied and cleared before running, so triggered bindings run from a fixed
        // list.
        var bindings = pendingControllerActions.ToArray();
        pendingControllerActions.Clear();
        var workspaceId = Active.Id;
        var revision = controllerBindingRevision;
        foreach (var binding in bindings)
        {
            // If an action switches workspace or edits bindings, the remaining queued actions are
            // abandoned.
            if (Active.Id != workspaceId || controllerBindingRevision != revision)
                break;
            TriggerBinding(binding);
        }
    }
}
