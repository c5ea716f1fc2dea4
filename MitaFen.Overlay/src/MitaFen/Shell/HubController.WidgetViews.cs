/*
 * Keeps the hub's widget views in step with widget definitions and saved project data, and chooses
 * which widget surface to paint next. SyncWidgetViews rebuilds the widgetViews dictionary from the
 * definitions. It disposes views that disappeared, prunes saved placements, layouts, hand-panel
 * bindings and docks that nothing still references, then creates or refreshes the remaining views.
 * The toggle methods open, re-place or close the widget menu and single widgets, and write their
 * state into Project.WidgetPlacements through ApplyPlacement. PaintWidgets runs per frame: it
 * updates every view, picks at most one due surface and hands it to ScheduleRaster.
 * RenderWidgetMenu and RenderWidget draw the bitmaps with HudPainter. The drag state (dragHand,
 * dragKind) and windowResize are shared by most of these methods and block placement writes while
 * a gesture is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private void SyncWidgetViews(WidgetDefinition[] definitions)
    {
        // Definitions of the UiStrings.jp() kind are dropped from the incoming array and the
        // GetPanelWidgets() results are appended, so the rest of the method works on this merged
        // list.
        definitions = [.. definitions.Where(static p => p.Kind != Localization.UiStrings.jp()).Concat(GetPanelWidgets())];
        // A runtime key is the UiStrings.wD() prefix followed by the Guid text; any existing view
        // whose key is not in this set is torn down below.
        HashSet<string> keys = [.. definitions.Select(static p => string.Concat(Localization.UiStrings.wD(), p.Id.ToString()))];
        bool restart = false;
        // retained starts as a copy of keys and only grows; any widget key in it keeps its saved
        // placement, layout, dock and hand-panel data even when it has no live view, and the
        // toolbar panels of every workspace are added next.
        HashSet<string> retained = [.. keys];
        foreach (string id in Project.Workspaces.SelectMany(static p => p.ToolbarPanels).Select(static p => WindowTarget.Widget(p.Id)))
        {
            retained.Add(id);
        }
        // While the extension snapshot looks incomplete (revision 0, a package in the starting,
        // missing or invalid state, or an instance with no view key), every widget key already
        // referenced by project data is retained, so saved data is not pruned while the snapshot
        // is in this state.
        if (extensions is not null && (extensionSnapshot.Revision == 0 || extensionSnapshot.Management.Packages.Any(static p => p.State is "starting" or "missing" or "invalid") ||
            extensionSnapshot.Management.Instances.Any(item => FindWidgetViewKey(item.Id) is null)))
        {
            RetainIds(Project.WidgetPlacements.Keys);
            RetainIds(Project.WidgetLayouts.Keys);
            RetainDocks(Project.PanelDocks);
            RetainDocks(panelDocks.Links);
            foreach (Workspace workspace in Project.Workspaces)
            {
                foreach (HandPanelBinding binding in workspace.HandPanels.Values)
                {
                    if (IsWidgetKey(binding.Target)) retained.Add(binding.Target);
                }
                WorkspaceWidgets? widgets = workspace.Widgets;
                if (widgets is not null)
                {
                    RetainIds(widgets.Placements.Keys);
                    RetainIds(widgets.Layouts.Keys);
                    RetainDocks(widgets.Docks);
                }
            }
        }
        // The keys are copied to an array first because widgetViews is modified inside the loop.
        string[] removedWidgets = [.. widgetViews.Keys.Where(item => !keys.Contains(item))];
        foreach (string removed in removedWidgets)
        {
            // A drag on the widget being removed is finished first, so the drag state no longer
            // names a key that has no view.
            if (dragHand >= 0 && dragKind == removed) FinishDrag();
            widgetViews[removed].Surface?.Dispose();
            widgetViews[removed].Toolbar.Surface?.Dispose();
            ClearOpacityTarget(removed);
            widgetViews.Remove(removed);
            // The dock link is dropped only when nothing retains the key; a retained widget keeps
            // its dock so it can be restored later.
            if (!retained.Contains(removed)) panelDocks.Remove(removed);
            restart = true;
        }
        // Both child keys and parent keys of the dock links are collected, limited to widget keys
        // outside retained and de-duplicated; non-widget keys are never removed here.
        string[] roots = [.. panelDocks.Links.Keys.Concat(panelDocks.Links.Values.Select(dock => dock.Parent)).Where(item => IsWidgetKey(item) && !retained.Contains(item)).Distinct()];
        foreach (string remove in roots) { panelDocks.Remove(remove); restart = true; }
        // ToArray snapshots the matching keys so the dictionary can be changed while removing
        // them; the same pattern is used for the layouts and the per-workspace data below.
        foreach (Guid remove in Project.WidgetPlacements.Keys.Where(id => !retained.Contains(WindowTarget.Widget(id))).ToArray()) Project.WidgetPlacements.Remove(remove);
        foreach (Guid remove in Project.WidgetLayouts.Keys.Where(id => !retained.Contains(WindowTarget.Widget(id))).ToArray()) Project.WidgetLayouts.Remove(remove);
        foreach (Workspace workspace in Project.Workspaces)
        {
            // Hand-panel bindings are removed per workspace when they target a widget key that is
            // no longer retained.
            foreach (FollowTarget key in workspace.HandPanels.Where(kv => IsWidgetKey(kv.Value.Target) && !retained.Contains(kv.Value.Target)).Select(kv => kv.Key).ToArray())
            {
                workspace.HandPanels.Remove(key);
            }
            WorkspaceWidgets? widgets = workspace.Widgets;
            if (widgets is not null)
            {
                foreach (Guid remove in widgets.Placements.Keys.Where(id => !retained.Contains(WindowTarget.Widget(id))).ToArray()) widgets.Placements.Remove(remove);
                foreach (Guid remove in widgets.Layouts.Keys.Where(id => !retained.Contains(WindowTarget.Widget(id))).ToArray()) widgets.Layouts.Remove(remove);
                foreach (string remove in widgets.Docks.Where(kv => IsWidgetKey(kv.Key) && !retained.Contains(kv.Key)).Select(static kv => kv.Key).ToArray())
                {
                    widgets.Docks.Remove(remove);
                }
            }
        }
        // After any removal the docks are saved and all placements are re-applied;
        // ApplyAllPlacements itself does nothing while a resize or drag is active.
        if (restart) { SavePanelDocks(false); ApplyAllPlacements(); }
        foreach (WidgetDefinition widget in definitions)
        {
            string runtimeId = string.Concat(Localization.UiStrings.wD(), widget.Id.ToString());
            // newView is read before TryGetValue, because the branch below inserts the view and
            // would make ContainsKey true.
            bool newView = !widgetViews.ContainsKey(runtimeId);
            if (!widgetViews.TryGetValue(runtimeId, out WidgetView? view))
            {
                widgetViews[runtimeId] = view = new WidgetView();
                // A new view of the UiStrings.jQ() kind takes its starting size from
                // ResolveWidgetSize, or a Width of 560 and Height of 280 when that returns null.
                if (widget.Kind == Localization.UiStrings.jQ())
                {
                    MitaFen.ExtensionContracts.WidgetSize size = ResolveWidgetSize(widget.Id) ?? new MitaFen.ExtensionContracts.WidgetSize(560, 280, 360, 240, 960, 714);
                    view.LayoutWidth = size.Width;
                    view.LayoutHeight = size.Height;
                }
                // Saved placement values are copied only when the view is first created; later
                // syncs leave the live pose, scale and flags alone.
                if (Project.WidgetPlacements.TryGetValue(widget.Id, out WidgetPlacement? placement))
                {
                    view.Open = placement.Open;
                    view.Pose = ToMatrix(placement.Pose);
                    view.Pinned = placement.Pinned;
                    view.AutoHide = placement.AutoHide;
                    view.Opacity = placement.Opacity;
                    view.Scale = placement.Scale;
                }
            }
            view.Definition = widget;
            // A brand-new view with neither a saved placement nor a saved layout gets a computed
            // size, which is stored in Project.WidgetLayouts so later syncs take the stored-layout
            // path.
            if (newView && !Project.WidgetPlacements.ContainsKey(widget.Id) && !Project.WidgetLayouts.ContainsKey(widget.Id))
            {
                WidgetLayoutSize layout = GetWidgetLayoutSize(view, false);
                view.LayoutWidth = layout.Width;
                view.LayoutHeight = layout.Height;
                Project.WidgetLayouts[widget.Id] = layout;
            }
            // The stored layout overrides the view size unless this widget is being resized or
            // dragged, so a gesture in progress is not snapped back to the saved size.
            if (windowResize?.Key != runtimeId && (dragHand < 0 || dragKind != runtimeId))
            {
                if (Project.WidgetLayouts.TryGetValue(widget.Id, out WidgetLayoutSize? userLayout))
                {
                    view.LayoutWidth = userLayout.Width;
                    view.LayoutHeight = userLayout.Height;
                }
            }
            // A widget bound to a hand panel has that binding refreshed, and every surviving view
            // is marked dirty for repainting.
            HandPanelBinding? bind = FindHandPanel(runtimeId);
            if (bind is not null)
                RefreshHandPanel(bind);
            view.Dirty = true;
        }

        // Adds the widget key of each Guid to the retained set captured from the enclosing method.
        void RetainIds(IEnumerable<Guid> ids)
        {
            foreach (Guid id in ids) retained.Add(WindowTarget.Widget(id));
        }

        // Both the docked key and its parent are retained, each only if it is a widget key.
        void RetainDocks(IEnumerable<KeyValuePair<string, PanelDock>> docks)
        {
            foreach (KeyValuePair<string, PanelDock> dock in docks)
            {
                if (IsWidgetKey(dock.Key)) retained.Add(dock.Key);
                if (IsWidgetKey(dock.Value.Parent)) retained.Add(dock.Value.Parent);
            }
        }
    }

    /// <summary>
    /// With the workspace hidden or its window bounds empty, the anchor is placed in front of the
    /// head, 0.08 down at FloatingPanelDistance, or at 1 unit along negative Z when there is no
    /// input; otherwise it is the workspace offset pose moved FloatingPanelGap along Z.
    /// </summary>
    private Matrix4x4 GetAnchorPose()
    {
        if (!WorkspaceShown || GetWindowsBounds().IsEmpty)
        {
            if (input == null) return Matrix4x4.CreateTranslation(0f, 0f, -1f);
            return PlaceInFront(input.Head, 0f, -0.08f, FloatingPanelDistance);
        }
        return MatrixMath.Translate(GetWorkspaceOffsetPose(), 0f, 0f, FloatingPanelGap);
    }

    /// <summary>
    /// An open menu that is not bound to a hand panel and is not off the head stays open and is
    /// placed again at the anchor; in every other case the open flag flips.
    /// </summary>
    private void ToggleWidgetMenu()
    {
        SyncWidgetState();
        bool keepOpen = widgetMenuOpen && FindHandPanel(Localization.UiStrings.WidgetMenu()) is null && !IsPoseOffHead(widgetMenuPose);
        widgetMenuOpen = keepOpen || !widgetMenuOpen;
        if (widgetMenuOpen)
        {
            widgetCreating = false;
            widgetFunctionMenu = false;
            panelDocks.Links.Remove(Localization.UiStrings.WidgetMenu());
            menuDockVisible = true;
            // The width is 0.65 and the height is scaled by WidgetMenuHeight over 560; for example
            // a menu height of 560 gives 0.65 by 0.65. The dock link is removed first so the menu
            // is placed fresh.
            widgetMenuPose = PlaceDockedPanels(Localization.UiStrings.WidgetMenu(), GetAnchorPose(), 0.65f, 0.65f * WidgetMenuHeight / 560f, false);
            SavePanelDocks(false);
        }
        widgetMenuView.Scroll = 0;
        widgetMenuDirty = true;
        nextUi = 0;
    }

    private void ToggleWidget(string key, bool close = false)
    {
        // Unknown keys and widgets whose definition is not available are ignored.
        if (!widgetViews.TryGetValue(key, out WidgetView? view) || !IsWidgetAvailable(view.Definition)) return;
        if (dragHand >= 0 && dragKind == key) FinishDrag();
        ClearOpacityTarget(key);
        view.Toolbar.Expanded = false;
        view.Idle.Reset();
        // This uses the same rule as the menu: a visible, unbound, open widget is re-placed
        // instead of closed, unless close asks for it to be closed.
        bool keepOpen = !close && view.Open && FindHandPanel(key) is null && !IsPoseOffHead(view.Pose);
        view.Open = keepOpen || !view.Open;
        if (view.Open)
        {
            panelDocks.Links.Remove(key);
            view.ResizeFromTopLeft = false;
            // Size follows scale and layout; for example, Scale 1 with a 560 by 280 layout gives
            // 0.65 by 0.325.
            view.Pose = PlaceDockedPanels(key, GetAnchorPose(), 0.65f * (float)view.Scale * GetLayoutWidth(view) / 560f, 0.65f * (float)view.Scale * GetWidgetHeight(view) / 560f, false);
            view.NotePage = null;
            view.NoteListScroll = 0;
            view.Scroll = 0;
            view.Dirty = true;
            SavePanelDocks(false);
        }
        // Closing hides the toolbar and the surface and turns off the surface's input.
        if (!view.Open)
        {
            HideToolbar(view);
            view.Surface?.SetVisible(false);
            OverlaySurface? surface = view.Surface;
            if (surface is not null) surface.Interactive = false;
            // A press is only released when this widget owns the scroll target.
            if (widgetScrollKey == key) ReleasePress(true);
        }
        // The placement is written whether the widget opened or closed, and both generation
        // counters are bumped.
        ApplyPlacement(view, false);
        view.Generation++;
        widgetMenuView.Generation++;
        widgetMenuDirty = true;
        // The menu keeps repainting until 220 past FrameTime so it reflects the toggle.
        widgetMenuHoverUntil = FrameTime + 220;
        nextUi = 0;
    }

    /// <summary>
    /// Does nothing during a resize or drag unless force is set, and writes nothing when the pose
    /// is invalid, so the previous entry stays.
    /// </summary>
    private void ApplyPlacement(WidgetView view, bool force = false)
    {
        if (!force && (windowResize is not null || dragHand >= 0)) return;
        PlacementPose? saved = Project.WidgetPlacements.GetValueOrDefault(view.Definition.Id)?.Pose;
        // The saved pose is reused when it is valid and converts to exactly the current matrix;
        // otherwise the matrix is converted again.
        PlacementPose pose = saved is not null && saved.Valid() && ToMatrix(saved) == view.Pose ? saved : ToPlacementPose(view.Pose);
        // A widget bound to a hand panel keeps its saved scale, or 1 when none is saved, instead
        // of the live view scale.
        double scale = FindHandPanel(WindowTarget.Widget(view.Definition.Id)) is not null
            ? Project.WidgetPlacements.GetValueOrDefault(view.Definition.Id)?.Scale ?? 1
            : view.Scale;
        if (pose.Valid())
        {
            Project.WidgetPlacements[view.Definition.Id] = new WidgetPlacement(view.Open, pose) { Pinned = view.Pinned, AutoHide = view.AutoHide, Opacity = view.Opacity, Scale = scale };
        }
    }

    /// <summary>
    /// Applies the same gesture guard once, then writes every widget view and every content window.
    /// </summary>
    private void ApplyAllPlacements()
    {
        if (windowResize is not null || dragHand >= 0) return;
        foreach (WidgetView view in widgetViews.Values) ApplyPlacement(view, false);
        foreach (KeyValuePair<string, ContentWindowState> item in contentWindows) ApplyPanelState(item.Key, item.Value, false);
    }

    /// <summary>
    /// Disposes every widget and toolbar surface and clears the views and dock links, setting
    /// widgetRevision to -1 and panelDocksLoaded to false before SyncWidgetState is called.
    /// </summary>
    private void ResetWidgets()
    {
        HideSurfaces();
        CancelRasterWork();
        foreach (WidgetView view in widgetViews.Values) { view.Surface?.Dispose(); view.Toolbar.Surface?.Dispose(); }
        widgetViews.Clear();
        widgetMenuOpen = false; widgetRevision = -1;
        panelDocks.Links.Clear(); panelDocksLoaded = false; normalizedFocusWorkspace = Guid.Empty;
        SyncWidgetState();
    }

    private BitmapSource RenderWidgetMenu()
    {
        // The rows come from one of three modes: the function menu shows toolbar buttons, creation
        // mode shows the extension list, otherwise the open widgets followed by the content
        // windows.
        HudPainter.MenuItem[] rows = widgetFunctionMenu
            ? BuildToolbarButtons()
            : widgetCreating
                ? [.. ExtensionListBuilder.BuildListForSnapshot(extensionSnapshot, ExtensionLanguage).Select(CreateProviderItem)]
                : [.. widgetViews.Where(HasOpenDefinition).Select(CreatePanelMenuItem), .. GetContentWindowModels()];
        int height = WidgetMenuHeight;
        widgetMenuView.LayoutHeight = height;
        // Each row is 55 tall, so for example 8 rows give a content height of 440; the scroll is
        // clamped to that before drawing.
        widgetMenuView.ContentHeight = rows.Length * 55;
        HudPainter palette = BuildRenderContext(Localization.UiStrings.WidgetMenu(), widgetMenuView.LayoutWidth, height);
        // In either submode the left button calls ResetWidgetMenu and the create button is left
        // out; in the list mode the left button appears only when BuildToolbarButtons returns
        // entries.
        palette.BuildDialogPanel(widgetFunctionMenu ? Localization.UiStrings.aru() : widgetCreating ? Localization.UiStrings.ic() : Localization.UiStrings.aQE(), ShowWidgetMenu, Localization.UiStrings.vs(), false, false,
            widgetCreating || widgetFunctionMenu ? new HudPainter.ActionButton2(Localization.UiStrings.NO(), Localization.UiStrings.La(), ResetWidgetMenu, true, false) : BuildToolbarButtons().Length > 0 ? new HudPainter.ActionButton2(Localization.UiStrings.SettingsWindow(), Localization.UiStrings.aru(), ShowWidgetFunctionMenu, true, false) : null,
            widgetCreating || widgetFunctionMenu ? null : new HudPainter.ActionButton2(Localization.UiStrings.Np(), Localization.UiStrings.ic(), ShowWidgetCreateMenu, true, false));
        Rect rowBounds = GetContentRect(widgetMenuView);
        widgetMenuView.Scroll = Math.Clamp(widgetMenuView.Scroll, 0, GetMaxScroll(widgetMenuView));
        palette.DrawItemList(rowBounds, rows, widgetMenuView.Scroll, 55, false, Localization.UiStrings.Bx(), false, false);
        palette.DrawMeter(GetTrackRect(widgetMenuView), widgetMenuView.Scroll, widgetMenuView.ContentHeight, rowBounds.Height, false);
        ApplyRenderState(palette, Localization.UiStrings.WidgetMenu(), widgetMenuView);
        // Hits are kept both on the view and in widgetMenuHits.
        widgetMenuHits = widgetMenuView.Hits = palette.Hits;
        CapturePaintState(widgetMenuView);
        return palette.RenderBitmap();
    }

    private BitmapSource RenderWidget(string key, WidgetView view)
    {
        int width = GetLayoutWidth(view);
        int height = GetWidgetHeight(view);
        HudPainter painter = BuildRenderContext(key, width, height);
        // Drawing is chosen by Definition.Kind; the final else branch draws the clipboard history.
        if (view.Definition.Kind == Localization.UiStrings.jp())
        {
            LayoutWidget(painter, view);
        }
        else if (view.Definition.Kind == Localization.UiStrings.fo())
        {
            Rect bounds = GetContentRect(view);
            List<MitaFen.Core.WidgetButton> items = view.Definition.Buttons;
            view.Scroll = Math.Clamp(view.Scroll, 0, GetMaxScroll(view));
            int region = painter.Hits.Count; painter.PushClip(bounds);
            for (int i = 0; i < items.Count; i++)
            {
                Rect row = GridMetrics.CellBounds(bounds, i, view.Scroll, items.Count);
                // Cells scrolled fully outside the content rectangle are skipped.
                if (!row.IntersectsWith(bounds)) continue;
                MitaFen.Core.WidgetButton button = items[i];
                Action activate = () => SendButtonChord(view, button);
                painter.DrawButton(button.Label, row, activate, false, true, false, true, 14, true, true, false, false, null);
            }
            painter.PopDrawing();
            // Hit rectangles added inside the clip are intersected with the content bounds, so a
            // partly scrolled cell cannot be hit outside the visible area.
            for (int p = region; p < painter.Hits.Count; p++) painter.Hits[p] = painter.Hits[p] with { Bounds = Rect.Intersect(painter.Hits[p].Bounds, bounds) };
            painter.DrawMeter(GetTrackRect(view), view.Scroll, GetContentHeight(view), bounds.Height, false);
            if (items.Count == 0) painter.DrawWrappedText(Localization.UiStrings.arV(), bounds.X, bounds.Y, bounds.Width, 14, false, 0);
        }
        else if (view.Definition.Kind == Localization.UiStrings.eq())
            PaintNotes(painter, view);
        else if (view.Definition.Kind == Localization.UiStrings.jQ())
            PaintExtensionWidget(painter, view);
        else
        {
            Rect bounds = GetContentRect(view); ClipboardEntry[] history = widgetClipboard?.Items ?? Array.Empty<ClipboardEntry>();
            // Each history entry is 53 tall; for example 10 entries give a content height of 530.
            view.ContentHeight = history.Length * 53;
            view.Scroll = Math.Clamp(view.Scroll, 0, GetMaxScroll(view));
            int region = painter.Hits.Count; painter.PushClip(bounds);
            painter.DrawItemList(bounds, [.. history.Select(entry => CreateClipboardTile(view, entry))], view.Scroll, 53, false, Localization.UiStrings.arv(), false, false);
            painter.PopDrawing();
            for (int p = region; p < painter.Hits.Count; p++) painter.Hits[p] = painter.Hits[p] with { Bounds = Rect.Intersect(painter.Hits[p].Bounds, bounds) };
            painter.DrawMeter(GetTrackRect(view), view.Scroll, view.ContentHeight, bounds.Height, false);
        }
        // For the UiStrings.GT() kind a non-empty clipboard error replaces the view feedback; with
        // no clipboard the comparison is false and view.Feedback is used.
        string feedback = view.Definition.Kind == Localization.UiStrings.GT() && widgetClipboard?.Error.Length > 0 ? widgetClipboard.Error : view.Feedback;
        if (feedback.Length > 0) painter.DrawTextInRect(feedback, new Rect(24, height - 29, width - 64, 24), 13, Palette.Muted, TextAlignment.Left, true, false);
        // The chevrons are highlighted when the hover UV, scaled to pixels, falls inside the
        // resize handle.
        painter.DrawChevrons(ResizeHandleRect(width, height), hoverKind == key && ResizeHandleRect(width, height).Contains(new Point(hoverUv.X * width, hoverUv.Y * height)));
        painter.DrawEdges(width, height, view.ResizeAlignedEdges, false);
        painter.DrawEdges(width, height, view.ResizeBlockedEdges, true);
        view.Hits = painter.Hits; CapturePaintState(view); return painter.RenderBitmap();
    }

    private void BeginCopy(WidgetView view, ClipboardEntry entry, bool wholeNote)
    {
        // A new copy is ignored while the previous one is still running.
        if (view.PendingCopy?.IsCompleted == false) return;
        view.CopyWholeNote = wholeNote; view.PendingCopy = widgetClipboard?.AddEntryAsync(entry);
        // With no clipboard PendingCopy stays null and the arw message is shown; otherwise the arW
        // message is shown until the task finishes.
        view.Feedback = view.PendingCopy == null ? Localization.UiStrings.arw() : Localization.UiStrings.arW(); view.Dirty = true;
    }

    private static void UpdateCopyFeedback(WidgetView view)
    {
        // Acts only once the task has completed; a faulted, cancelled or false result picks the
        // arX message, and a true result picks one of two messages by CopyWholeNote.
        if (view.PendingCopy?.IsCompleted != true) return;
        view.Feedback = view.PendingCopy.IsCompletedSuccessfully && view.PendingCopy.Result ? view.CopyWholeNote ? Localization.UiStrings.arY() : Localization.UiStrings.arx() : Localization.UiStrings.arX();
        view.PendingCopy = null; view.Dirty = true;
    }

    private void PaintWidgets(double now)
    {
        SyncWidgetState();
        ReconcileBuiltinCreation();
        RefreshClipboardState();
        widgetMenuView.LayoutHeight = WidgetMenuHeight;
        ApplyCompletedRaster();
        WidgetView? best = null;
        string id = Localization.UiStrings.Bx();
        double bestAt = double.MaxValue;
        string resizing = ResizingWidgetKey;
        foreach (KeyValuePair<string, WidgetView> item in widgetViews)
        {
            WidgetView view = item.Value;
            UpdateCopyFeedback(view);
            UpdateWidgetView(item.Key, view, now);
            bool available = IsWidgetAvailable(view.Definition);
            bool toolbarShown = IsWidgetTargeted(view) && !view.Idle.Hidden;
            if (toolbarShown && view.Definition.Kind == Localization.UiStrings.jp() && view.ToolbarContentStamp != JoinEntryLabels(ResolveWidgetEntries(view)))
                view.Dirty = true;
            // The hover point and press state are compared with the last painted ones; a change
            // marks the view dirty and keeps it due until 220 past now.
            Vector2 hover = hoverKind == item.Key ? hoverUv : new Vector2(-1, -1);
            bool pressed = hoverKind == item.Key && hoverPressed;
            if (hover != view.PaintedHover || pressed != view.PaintedPressed)
            {
                view.Dirty = true;
                view.HoverUntil = now + 220;
            }
            if (toolbarShown)
            {
                bool toolbarTurn = item.Key == resizing;
                view.Surface ??= new OverlaySurface(item.Key, PanelOrderFor(item.Key));
                // Only views whose toolbar is shown compete, and the widget being resized gets
                // double.MinValue so it wins. Otherwise the earliest PaintAt wins; for example, if
                // A is due at 100 and B at 90, B is chosen.
                double toolbarAt = toolbarTurn ? double.MinValue : view.PaintAt;
                if (now >= view.PaintAt && (view.Dirty || view.Surface.Frames == 0 || now < view.HoverUntil)
                    && toolbarAt < bestAt)
                {
                    best = view; id = item.Key; bestAt = toolbarAt;
                }
            }
            if (view.Surface is not null)
            {
                UpdateSurfaceState(item.Key, view.Surface, toolbarShown, now);
                // Input stays enabled only if the panel is interactive and the widget is
                // available.
                view.Surface.Interactive &= IsPanelInteractive(item.Key) & available;
            }
            UpdateToolbar(item.Key, view, now);
        }
        Vector2 menuHover = hoverKind == Localization.UiStrings.WidgetMenu() ? hoverUv : new Vector2(-1, -1);
        bool menuPressed = hoverKind == Localization.UiStrings.WidgetMenu() && hoverPressed;
        if (menuHover != widgetMenuPaintedHover || menuPressed != widgetMenuPaintedPressed)
        {
            widgetMenuDirty = true;
            widgetMenuHoverUntil = now + 220;
        }
        bool menuShown = widgetMenuOpen && menuDockVisible && WidgetsWorkspaceReady;
        if (menuShown)
        {
            widgetMenu ??= new OverlaySurface(Localization.UiStrings.WidgetMenu(), PanelOrderFor(Localization.UiStrings.WidgetMenu()));
            widgetMenuView.Surface = widgetMenu;
            // The menu takes the slot when it is the resize target or its paint time is at or
            // before the best widget's, so ties go to the menu.
            if (now >= widgetMenuPaintAt && (widgetMenuDirty || widgetMenuView.Dirty || widgetMenu.Frames == 0 || now < widgetMenuHoverUntil)
                && (resizing == Localization.UiStrings.WidgetMenu() || widgetMenuPaintAt <= bestAt))
            {
                best = widgetMenuView; id = Localization.UiStrings.WidgetMenu();
            }
            UpdateSurfaceState(Localization.UiStrings.WidgetMenu(), widgetMenu, true, now);
        }
        else widgetMenu?.SetVisible(false);
        // The menu accepts input only after it has been drawn at the current layout width and menu
        // height, so input is not taken on a bitmap of another size.
        if (widgetMenu is not null)
            widgetMenu.Interactive = menuShown && widgetMenu.Frames > 0 && widgetMenu.LogicalWidth == widgetMenuView.LayoutWidth && widgetMenu.LogicalHeight == WidgetMenuHeight;
        // Only one raster job runs at a time; the resize target may repaint after 16 and
        // everything else after 33.
        if (widgetRasterJob is null && best is not null)
        {
            ScheduleRaster(id, best);
            best.Dirty = false;
            double delay = id == resizing ? 16 : 33;
            if (id == Localization.UiStrings.WidgetMenu())
            {
                widgetMenuDirty = false;
                widgetMenuPaintedHover = menuHover;
                widgetMenuPaintedPressed = menuPressed;
                widgetMenuPaintAt = now + delay;
            }
            else
            {
                // The hover and press state just painted is recorded for the next frame's
                // comparison.
                best.PaintedHover = hoverKind == id ? hoverUv : new Vector2(-1, -1);
                best.PaintedPressed = hoverKind == id && hoverPressed;
                best.PaintAt = now + delay;
            }
        }
    }
}
