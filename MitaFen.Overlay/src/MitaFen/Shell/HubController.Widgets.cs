/*
 * Handles the hub's widgets end to end: creating them, reopening existing ones, paging and drawing
 * note-book widgets, rendering widget images off the UI thread, and reloading widget
 * configuration. Creating a built-in widget while persisting starts a background task stored in
 * builtinCreation; ReconcileBuiltinCreation checks it on later calls and opens the widget once its
 * view exists. Rendering works the same way: ScheduleRaster starts a single widgetRasterJob, and
 * ApplyCompletedRaster uploads the result only if the view still matches what was drawn.
 * SyncWidgetState compares stored revision counters against the config store and extension
 * snapshot, and rebuilds the views only when one of them has moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Desktop;
using MitaFen.Core;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Does nothing until the clipboard's Revision changes. After that, every clipboard-kind view
    /// gets a new Generation and is marked dirty so it repaints. Scroll is reset to the top only
    /// when a different first item appears, so edits further down the history keep the reader's
    /// position.
    /// </summary>
    private void RefreshClipboardState()
    {
        var clipboard = widgetClipboard;
        if (clipboard is null || clipboardRevision == clipboard.Revision)
        {
            return;
        }
        clipboardRevision = clipboard.Revision;
        var first = clipboard.Items.FirstOrDefault()?.Id;
        // An empty clipboard gives a null first item, which does not count as a change.
        // clipboardFirstItem still becomes null, so the next item to arrive will reset the scroll.
        var firstChanged = first is not null && first != clipboardFirstItem;
        clipboardFirstItem = first;
        foreach (var view in widgetViews.Values.Where(static v => v.Definition.Kind == WidgetKinds.Clipboard))
        {
            if (firstChanged)
            {
                view.Scroll = 0;
            }
            ++view.Generation;
            view.Dirty = true;
        }
    }

    private void CreateWidget(ExtensionListItem option)
    {
        // Practice mode builds an in-memory definition, saves nothing, and opens the new widget
        // straight away.
        if (isPractice)
        {
            var created = new WidgetDefinition { Id = Guid.NewGuid(), Kind = option.Kind, Name = option.Title };
            SyncWidgetViews([.. widgetViews.Values.Select(v => v.Definition), created]);
            widgetCreating = false;
            widgetMenuDirty = true;
            ToggleWidget(WidgetViewKeys.Definition(created.Id));
            return;
        }
        // While a built-in creation is pending, further requests are ignored until
        // ReconcileBuiltinCreation clears it.
        if (builtinCreation is not null)
        {
            return;
        }
        // Looks the option up again in the current extension snapshot, matching every field. An
        // option from an outdated menu finds no match and is dropped.
        var source = ExtensionListBuilder.BuildListForSnapshot(extensionSnapshot, ExtensionLanguage).FirstOrDefault(candidate =>
            candidate.Kind == option.Kind
            && candidate.Title == option.Title
            && candidate.Existing == option.Existing
            && candidate.Extension == option.Extension
            && candidate.Type == option.Type
            && candidate.Contribution == option.Contribution
            && candidate.NewName == option.NewName);
        if (source is null)
        {
            return;
        }
        option = source;
        if (option.Existing is { } existingId)
        {
            // The Bluetooth entry is always keyed by Guid.Empty, because BuildWidgetDefinitions
            // prepends it with that id.
            var existingKey = option.Kind == WidgetKinds.Bluetooth
                ? WidgetViewKeys.Definition(Guid.Empty)
                : FindWidgetViewKey(existingId, option.Contribution);
            // Only a closed widget is toggled, so choosing one that is already open does not close
            // it.
            if (existingKey is not null && widgetViews.TryGetValue(existingKey, out var existingView) && !existingView.Open)
            {
                ToggleWidget(existingKey);
            }
            widgetCreating = false;
            widgetMenuDirty = true;
            return;
        }
        if (option.Kind == WidgetKinds.ExtensionRegion)
        {
            CreateWidgetInstance(
                option.Extension!,
                option.Type,
                Active.Id,
                WorkspaceKinds.Normal,
                option.Contribution,
                option.NewName);
            widgetCreating = false;
            widgetMenuDirty = true;
            return;
        }
        var definition = ExtensionListBuilder.CreateWidgetDefinition(option.Kind);
        var workspaceId = Active.Id;
        // When persisting, the note book setup and the publish run on the thread pool. The task
        // returns the new id so ReconcileBuiltinCreation can open the widget once its view
        // appears.
        if (persist)
        {
            builtinCreation = (workspaceId, Task.Run(() =>
            {
                ExtensionRegionService.EnsureLocalNoteBook(extensions, definition);
                PublishBuiltinWidgets([.. BuildWidgetDefinitions(widgetConfig), definition]);
                return definition.Id;
            }));
        }
        else
        {
            // Without persistence the definition is added and synced right away, and a task that
            // has already completed stands in for the pending creation.
            widgetConfig.Definitions.Add(definition);
            SyncWidgetViews([.. BuildWidgetDefinitions(widgetConfig), .. EnumerateWidgetDefinitions()]);
            builtinCreation = (workspaceId, Task.FromResult(definition.Id));
        }
        widgetCreating = false;
        widgetMenuDirty = true;
    }

    /// <summary>
    /// Meant to be called repeatedly. It waits for the task to finish and then for the new view to
    /// exist. A failed task clears the pending creation and shows its base exception message.
    /// </summary>
    private void ReconcileBuiltinCreation()
    {
        if (builtinCreation is not { } creation || !creation.Item2.IsCompleted)
        {
            return;
        }
        var task = creation.Item2;
        if (!task.IsCompletedSuccessfully)
        {
            builtinCreation = null;
            ShowNotice(task.Exception?.GetBaseException().Message ?? UiStrings.arr());
            return;
        }
        var key = WidgetViewKeys.Definition(task.Result);
        // The view appears only after the published definitions are synced. Until then
        // builtinCreation stays set, and CreateWidget keeps refusing new built-ins.
        if (!widgetViews.ContainsKey(key))
        {
            return;
        }
        builtinCreation = null;
        // The widget is opened only if the user is still in the workspace where it was requested.
        if (creation.Item1 == Active.Id)
        {
            ToggleWidget(key);
        }
        widgetMenuDirty = true;
    }

    /// <summary>
    /// The 32 units make room for the back/copy header row that PaintNotes draws while a page is
    /// open.
    /// </summary>
    private static double GetNoteOffset(WidgetView view) => view.Definition.Kind == WidgetKinds.NoteBook && view.NotePage is not null ? 32 : 0;

    /// <summary>
    /// An id that matches no page is ignored, and null returns to the list. The list's scroll is
    /// saved when leaving the list and restored on return, while a page always opens at the top.
    /// </summary>
    private static void SetNotePage(WidgetView view, Guid? id)
    {
        if (id is { } pageId && !view.Definition.GetNotePages().Any(p => p.Id == pageId))
        {
            return;
        }
        if (view.NotePage is null)
        {
            view.NoteListScroll = view.Scroll;
        }
        view.NotePage = id;
        view.Scroll = id is null ? view.NoteListScroll : 0;
        view.Feedback = string.Empty;
        view.PendingCopy = null;
        ++view.Generation;
        view.Dirty = true;
        view.PaintAt = 0;
    }

    private void PaintNotes(HudPainter surface, WidgetView view)
    {
        var pages = view.Definition.GetNotePages();
        var page = pages.FirstOrDefault(page => page.Id == view.NotePage);
        // The open page was deleted, so fall back to the list.
        if (view.NotePage is not null && page is null)
        {
            SetNotePage(view, null);
            page = null;
        }
        var client = GetContentRect(view);
        if (page is null)
        {
            // The scale is clamped to at least 1, so rows never shrink below 48. For example, a
            // scale of 1.5 gives 72-unit rows, and 10 pages give a ContentHeight of 720.
            var rowHeight = 48 * Math.Max(1, Project.InterfaceFontScale);
            view.ContentHeight = pages.Count * rowHeight;
            view.Scroll = Math.Clamp(view.Scroll, 0, GetMaxScroll(view));
            // A title that is blank after trimming is replaced by the page Id in "D" format.
            surface.DrawItemList(client, [.. pages.Select(p => new HudPainter.MenuItem((p.Title.Trim() is { Length: > 0 } title ? title : p.Id.ToString("D", CultureInfo.InvariantCulture)).Trim(), () => SetNotePage(view, p.Id)))], view.Scroll, rowHeight, false, UiStrings.arS(), false, false);
        }
        else if (string.IsNullOrWhiteSpace(page.Text))
        {
            surface.DrawWrappedText(UiStrings.ars(), client.X + 12, client.Y + 16, client.Width - 24, 15, true, 0);
            view.ContentHeight = 0;
            view.Scroll = 0;
        }
        else
        {
            var lineHeight = 26 * Project.InterfaceFontScale;
            // Wrapped lines are cached and rebuilt only when the text, the client width or the
            // font scale changes.
            if (view.NoteText != page.Text || view.NoteWidth != client.Width || view.NoteFont != surface.FontScale)
            {
                view.NoteText = page.Text;
                view.NoteWidth = client.Width;
                view.NoteFont = surface.FontScale;
                view.NoteLines = surface.WrapText(page.Text, client.Width, HelpBodySize);
            }
            view.ContentHeight = view.NoteLines.Length * lineHeight;
            view.Scroll = Math.Clamp(view.Scroll, 0, GetMaxScroll(view));
            surface.PushClip(client);
            var first = Math.Max(0, (int)(view.Scroll / lineHeight));
            for (var i = first; i < view.NoteLines.Length && client.Y + i * lineHeight - view.Scroll < client.Bottom; i++)
            {
                surface.DrawLabel(view.NoteLines[i], client.X, client.Y + i * lineHeight - view.Scroll, HelpBodySize, null, client.Width, true, true);
            }
            surface.PopDrawing();
        }
        surface.DrawMeter(GetTrackRect(view), view.Scroll, view.ContentHeight, client.Height, false);
        if (page is not null)
        {
            var backButton = GetWidgetLayout(view).Content;
            // closeRight mirrors the back button's left inset on the right edge. The title fills
            // the space between the two 24-unit buttons, with 32 units of padding on each side.
            var closeRight = GetLayoutWidth(view) - backButton.X;
            surface.DrawIconButton(UiStrings.No(), new Rect(backButton.X, backButton.Y, 24, 24), () => SetNotePage(view, null), false, UiStrings.arT(), null, true);
            surface.DrawIconButton(UiStrings.KA(), new Rect(closeRight - 24, backButton.Y, 24, 24), () => CopyNotePage(view, page), false, UiStrings.art(), null, true);
            surface.DrawTextInRect(string.IsNullOrWhiteSpace(page.Title) ? UiStrings.arU() : page.Title, new Rect(backButton.X + 32, backButton.Y, closeRight - backButton.X - 64, 24), 12, Palette.Muted, TextAlignment.Left, true, false);
        }
    }

    private static void CapturePaintState(WidgetView view) => view.Painted = new(view.Definition, view.Generation, GetLayoutWidth(view), GetWidgetHeight(view), GetScrollRegion(view));
    /// <summary>
    /// A cached paint counts as current only if it drew this same definition object at the same
    /// Generation and the same size. The captured scroll region is not part of the check.
    /// </summary>
    private static bool IsPaintCurrent(WidgetView view) => view.Painted is { } cached && ReferenceEquals(cached.Definition, view.Definition) && cached.Generation == view.Generation && cached.Width == GetLayoutWidth(view) && cached.Height == GetWidgetHeight(view);

    /// <summary>
    /// Runs at most one job at a time. DeferScene is swapped so the scene produced by the render
    /// call is sent to the worker instead of being drawn; only the first scene is captured.
    /// </summary>
    private void ScheduleRaster(string key, WidgetView view)
    {
        if (widgetRasterJob is not null)
        {
            return;
        }
        var factory = HudPainter.DeferScene;
        var hits = view.Hits;
        var painted = view.Painted;
        Task<StaRenderer.RenderResult>? task = null;
        HudPainter.DeferScene = image =>
        {
            task ??= (widgetRasterWorker ??= new()).RenderScene(key, image, view.Surface?.UiVersion ?? 0L, false);
            return null!;
        };
        try
        {
            if (key == KindWidgetMenu)
            {
                RenderWidgetMenu();
            }
            else
            {
                RenderWidget(key, view);
            }
            // The Hits and Painted values the render just produced go into the job.
            widgetRasterJob = new(key, view, task!, view.Hits, GetLayoutWidth(view), GetWidgetHeight(view), view.Definition, view.Generation, view.Painted);
        }
        finally
        {
            HudPainter.DeferScene = factory;
            // The previous Hits and Painted are put back, so hit testing keeps matching the image
            // on screen until ApplyCompletedRaster uploads the new one.
            view.Hits = hits;
            view.Painted = painted;
            if (key == KindWidgetMenu)
            {
                widgetMenuHits = hits;
            }
        }
    }

    /// <summary>
    /// Meant to be called repeatedly. A result is thrown away, and the view marked dirty, if the
    /// view was replaced, closed, hidden or untargeted, or if its definition or Generation changed
    /// since scheduling.
    /// </summary>
    private void ApplyCompletedRaster()
    {
        var job = widgetRasterJob;
        if (job is null || !job.Task.IsCompleted)
        {
            return;
        }
        widgetRasterJob = null;
        if (!job.Task.IsCompletedSuccessfully)
        {
            // Reading Exception marks the fault as observed. The view is then marked dirty so it
            // is rendered again.
            _ = job.Task.Exception;
            job.View.Dirty = true;
            return;
        }
        var image = job.Task.Result;
        try
        {
            var view = FindWidgetView(job.Key);
            if (!ReferenceEquals(view, job.View) || view is not { Open: true } || view.Surface is not { } surface || !(job.Key == KindWidgetMenu ? view.Visible && WidgetsWorkspaceReady : IsWidgetTargeted(view) && !view.Idle.Hidden) || !IsWidgetAvailable(view.Definition) || !ReferenceEquals(job.Definition, view.Definition) || job.Generation != view.Generation)
            {
                job.View.Dirty = true;
                return;
            }
            var resize = surface.LogicalWidth != job.Width || surface.LogicalHeight != job.Height;
            if (!surface.UploadUiUpdate(image))
            {
                view.Dirty = true;
                return;
            }
            view.Hits = job.Hits;
            view.Painted = job.Painted;
            if (job.Key == KindWidgetMenu)
            {
                widgetMenuHits = job.Hits;
            }
            if (resize)
            {
                SyncDockedPanels(job.Key);
            }
            // The layout changed while the render was running, so another repaint is queued.
            if (job.Width != GetLayoutWidth(view) || job.Height != GetWidgetHeight(view))
            {
                view.Dirty = true;
            }
        }
        finally
        {
            // StaRenderer.Execute receives the image on every path after a successful task,
            // including the paths that discard it.
            StaRenderer.Execute(image);
        }
    }

    private void CancelRasterWork()
    {
        // Disposes the worker. A job still running has its result passed to StaRenderer.Execute
        // when it finishes, just as ApplyCompletedRaster would do.
        widgetRasterWorker?.Dispose();
        widgetRasterWorker = null;
        if (widgetRasterJob is { } job)
        {
            _ = job.Task.ContinueWith(task => { if (task.IsCompletedSuccessfully) StaRenderer.Execute(task.Result); }, TaskScheduler.Default);
            widgetRasterJob = null;
        }
    }

    private Matrix4x4 widgetMenuPose
    {
        get => widgetMenuView.Pose;
        set => widgetMenuView.Pose = value;
    }

    private int WidgetMenuHeight => GetLayoutHeight(KindWidgetMenu, GetViewForKey(KindWidgetMenu));

    /// <summary>
    /// Not ready during Preview. In the Visible phase, readiness waits for the projection. Every
    /// other phase counts as ready.
    /// </summary>
    private bool WidgetsWorkspaceReady => gesture.Phase != WorkspacePhase.Preview && (gesture.Phase != WorkspacePhase.Visible || projection.Ready);

    private static int GetLayoutWidth(WidgetView view) => view.LayoutWidth;

    /// <summary>
    /// An explicit LayoutHeight always wins. For the kind named by UiStrings.fo(), the height is 94
    /// plus 68 for each row of two buttons, with 1 to 3 rows. For example, 5 buttons give 3 rows
    /// and a height of 298, and 0 buttons give 162.
    /// </summary>
    private static int GetWidgetHeight(WidgetView view)
    {
        if (view.LayoutHeight > 0)
        {
            return view.LayoutHeight;
        }
        if (view.Definition.Kind == UiStrings.fo())
        {
            return 94 + 68 * Math.Clamp((view.Definition.Buttons.Count + 1) / 2, 1, 3);
        }
        return view.Definition.Kind == WidgetKinds.NoteBook ? 280 : WidgetHeight;
    }

    /// <summary>
    /// Once the surface has shown a frame, its real logical size is used instead of the layout
    /// size.
    /// </summary>
    private static int GetSurfaceWidth(WidgetView view) => view.Surface is not { Frames: > 0 } surface ? GetLayoutWidth(view) : surface.LogicalWidth;

    private static int GetSurfaceHeight(WidgetView view) => view.Surface is not { Frames: > 0 } surface ? GetWidgetHeight(view) : surface.LogicalHeight;

    private string ResizingWidgetKey
    {
        get
        {
            // A window resize takes priority. Otherwise a hand that is dragging a widget or the
            // widget menu names the key, and in every other case the result is empty.
            var key = windowResize?.Key;
            if (key is null)
            {
                if (dragHand < 0 || !IsWidgetKey(dragKind) && dragKind != KindWidgetMenu)
                {
                    return string.Empty;
                }
                key = dragKind;
            }
            return key;
        }
    }

    private bool IsWidgetKey(string key) => key is not null && key.StartsWith(UiStrings.wD(), StringComparison.Ordinal);

    /// <summary>
    /// Checks toolbars first, then the empty workspace, then widgets. Widget hits are returned only
    /// while the paint is current, so outdated regions are never hit-tested.
    /// </summary>
    private List<HitRegion>? GetHitsForKey(string key)
    {
        var hits = GetToolbarHits(key);
        if (hits is not null)
        {
            return hits;
        }
        if (key == UiStrings.EmptyWorkspace())
        {
            return emptyWorkspaceHits;
        }
        var view = FindWidgetView(key);
        if (view is null || !IsWidgetAvailable(view.Definition) || !IsPaintCurrent(view))
        {
            return null;
        }
        return view.Hits;
    }

    private static IEnumerable<WidgetDefinition> BuildWidgetDefinitions(WidgetConfiguration configuration) =>
        configuration.Definitions.Prepend(new WidgetDefinition { Id = Guid.Empty, Kind = WidgetKinds.Bluetooth, Name = UiStrings.ep() });

    private void SyncWidgetState()
    {
        // Skipped when not persisting, or while extensions have no snapshot yet (revision 0) or a
        // package is still loading.
        if (!persist || extensions is not null && (extensionSnapshot.Revision == 0 || extensionSnapshot.Management.Packages.Any(static package => package.IsLoading)))
        {
            return;
        }
        // Panel docks and size migration run on every call. The full reload below happens only
        // when the store revision or the extension structure revision has changed.
        SyncPanelDocks();
        MigrateWidgetSizes();
        var store = WidgetConfigStore.Shared;
        if (widgetRevision == store.Revision && widgetExtensionRevision == extensionSnapshot.StructureRevision)
        {
            return;
        }
        widgetExtensionRevision = extensionSnapshot.StructureRevision;
        var state = store.Capture();
        widgetConfig = state.Configuration;
        widgetRevision = state.Revision;
        ++widgetMenuView.Generation;
        SyncWidgetViews([.. BuildWidgetDefinitions(widgetConfig), .. EnumerateWidgetDefinitions()]);
        // The shared clipboard monitor is attached on the first reload. Its text-only setting and
        // history limit are applied again on each reload.
        widgetClipboard ??= ClipboardMonitor.Shared;
        widgetClipboard.SetTextOnlyAndLimit(widgetConfig.TextOnly, widgetConfig.HistoryLimit);
        widgetMenuDirty = true;
    }
}
