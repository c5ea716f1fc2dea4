/*
 * Rebuilds preview images for hub windows whose capture source is missing, and runs the
 * capture-source picker panel: layout, placement, painting, scrolling and pointer input. Images
 * are painted off the calling path: one job is started at a time, and a later call harvests it. A
 * result is published only if the key saved when it was queued still matches the current state.
 * Hit lists and scroll regions built during a paint are held aside as pending, and swapped in only
 * when the upload succeeds, so input keeps using the geometry of the image on screen.
 * FindSourceForWindow and MatchSource tie hub windows back to entries in Sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Drops the cached preview state and saved hit list for a window, so the next QueueRecovery
    /// for that id starts with a fresh cache.
    /// </summary>
    private void ForgetWindowRecovery(Guid windowId)
    {
        missingSourceHits.Remove(windowId);
        recoveryRasters.Remove(windowId);
    }

    /// <summary>
    /// Harvests the single recovery job started by QueueRecovery; while the job is still running it
    /// returns and leaves all pending state untouched.
    /// </summary>
    private void CompleteRecovery()
    {
        var matcher = new RecoveryWindowMatcher();
        matcher.Host = this;
        var task = recoveryJob;
        // Clearing recoveryJob before publishing lets QueueRecovery start the next job even if the
        // upload below throws.
        if (task is null || !task.IsCompleted) return;
        recoveryJob = null;
        if (task.IsCompletedSuccessfully)
        {
            try
            {
                // The result is published only if the window's cache is still the object that
                // queued the job (ForgetWindowRecovery or DisposeRecovery may have replaced or
                // removed it) and the window still exists.
                if (recoveryRasters.TryGetValue(recoveryWindow, out var cache) &&
                    ReferenceEquals(cache, recoveryOwner) &&
                    windows.TryGetValue(recoveryWindow, out var window) &&
                    recoveryPending is { } pending)
                {
                    matcher.pending = pending;
                    // The pending key must still match the current theme, language revision and
                    // status reason, and a window in the active workspace must pass the matcher;
                    // otherwise the image is out of date and is dropped without upload.
                    if (pending.Theme == theme &&
                        pending.Language == LocalizationManager.Current.Revision &&
                        pending.Reason == cache.Reason &&
                        Active.Windows.Any(matcher.MatchesWindow))
                    {
                        window.UploadPreparedBitmap(task.Result!.Bitmap, task.Result.Pixels);
                        // Hit regions gathered while painting are swapped in only together with
                        // the uploaded bitmap, so pointer hits match the image being shown.
                        missingSourceHits[recoveryWindow] = recoveryPendingHits!;
                        // Recording Published makes QueueRecovery skip this window until some part
                        // of its key changes.
                        cache.Published = pending;
                        submittedDesktop.Remove(recoveryWindow);
                    }
                }
            }
            finally { StaRenderer.Execute(task.Result!); }
        }
        else if (task.IsFaulted)
        {
            log(UiStrings.vo() + task.Exception?.GetBaseException().Message);
        }
        // Reset on every completed job, whatever its outcome, so a failed or dropped result does
        // not block the next queue.
        recoveryOwner = null;
        recoveryPending = null;
        recoveryPendingHits = null;
    }

    /// <summary>
    /// Starts a recovery render for one window unless a job is already running or the key equals
    /// the last published one.
    /// </summary>
    private void QueueRecovery(HubWindow window, Rect bounds, double now)
    {
        if (!recoveryRasters.TryGetValue(window.Id, out var cache))
        {
            cache = new();
            recoveryRasters[window.Id] = cache;
        }
        // The status text is refreshed at most once per 2000 units of now (milliseconds, judging
        // by the stick-scroll timing below). This stops the key, and with it the image, from
        // changing every frame.
        if (now >= cache.RefreshAt)
        {
            cache.Reason = GetWindowStatusText(window);
            cache.RefreshAt = now + 2000;
        }
        var (width, height) = GetRecoveryPixelSize(bounds);
        var key = new PendingWindowInfo(width, height, IsStageCandidate(window), window.SourceId, window.SourceStableId, cache.Reason, WindowLabel(window), theme, LocalizationManager.Current.Revision);
        // Only one recovery job exists across all windows; the other windows wait for later calls.
        if (recoveryJob is not null || key == cache.Published) return;
        var previousBackend = HudPainter.DeferRaster;
        // The current hit list is saved because RenderWindowPreview overwrites missingSourceHits
        // for this window; the live entry must stay the one that matches the bitmap already on
        // screen.
        missingSourceHits.TryGetValue(window.Id, out var previousHits);
        recoveryWindow = window.Id;
        recoveryOwner = cache;
        recoveryPending = key;
        // While the painter's DeferRaster points at RasterizeDrawing, the preview render goes
        // through that method instead of the previous backend; the finally block restores it even
        // if rendering throws.
        HudPainter.DeferRaster = RasterizeDrawing;
        try
        {
            RenderWindowPreview(window, width, height, cache.Reason, key.Thumbnail);
            // The new hits are held in recoveryPendingHits until CompleteRecovery uploads the
            // matching bitmap.
            recoveryPendingHits = missingSourceHits[window.Id];
        }
        finally
        {
            HudPainter.DeferRaster = previousBackend;
            // With no earlier entry, the key is removed rather than left holding unpublished hits.
            if (previousHits is not null) missingSourceHits[window.Id] = previousHits;
            else missingSourceHits.Remove(window.Id);
        }
    }

    /// <summary>
    /// Disposes the worker and clears all caches. An in-flight job is not awaited: a continuation
    /// on the default scheduler observes its outcome so a failure there is not left unobserved.
    /// </summary>
    private void DisposeRecovery()
    {
        recoveryWorker?.Dispose();
        var recoveryTask = recoveryJob;
        recoveryTask?.ContinueWith(new Action<Task<StaRenderer.RenderResult>>(DelegateCache.Instance.ObserveImageFailure), TaskScheduler.Default);
        recoveryJob = null;
        recoveryRasters.Clear();
        missingSourceHits.Clear();
    }

    private int SourcePickerWidth => GetLayoutWidth(UiStrings.SourceWindow(), GetViewForKey(UiStrings.SourceWindow()));

    private int SourcePickerHeight => GetLayoutHeight(UiStrings.SourceWindow(), GetViewForKey(UiStrings.SourceWindow()));

    /// <summary>
    /// Once the surface has uploaded frames, its logical height is used to convert pointer UV to
    /// pixels, so hits line up with the image actually shown rather than with a newer layout.
    /// </summary>
    private int SourceDisplayHeight => sourceWindow is { Frames: > 0 } ? sourceWindow.LogicalHeight : SourcePickerHeight;

    /// <summary>
    /// Visible row count at 46 px per row, never below 1; with a 326 px catalog area, 326/46 = 7.08
    /// gives 7 rows.
    /// </summary>
    private int SourceRows => System.Math.Max(1, (int)(catalogArea.Height / 46));

    private OverlaySurface sourceWindow
    {
        get => sourceView.Surface;
        set => sourceView.Surface = value;
    }

    private Matrix4x4 sourcePose
    {
        get => sourceView.Pose;
        set => sourceView.Pose = value;
    }

    private int catalogOffset => (int)(catalogScroll / 46d);

    private ScrollRegion CatalogRegion => new ScrollRegion(catalogArea, catalogTrack, Sources.Count * ChooserRowHeight + 8, catalogScroll);

    private SettingsLayout SourceFrame => SettingsLayout.Create(SourcePickerWidth, SourcePickerHeight, ThemeDefinition.Default.Metrics, false);

    /// <summary>
    /// The catalog height is a whole number of 46 px rows plus 4, at least 96, leaving 60 px below
    /// it for the status line. Example: content height 400 gives floor(340/46)=7 rows, 7*46+4 =
    /// 326.
    /// </summary>
    private Rect catalogArea => new Rect(SourceFrame.Content.X, SourceFrame.Content.Y, SourceFrame.Content.Width, System.Math.Max(96, System.Math.Floor((SourceFrame.Content.Height - 60) / 46) * 46 + 4));

    private Rect catalogTrack => new Rect(SourceFrame.Track.X, SourceFrame.Track.Y, SourceFrame.Track.Width, catalogArea.Height);

    private void UpdateSourceDragOffset()
    {
        // Stores the picker pose relative to the settings panel, so it can be moved along with
        // settings. This is done only when the picker was opened from settings and the settings
        // pose can be inverted.
        if (sourceFromSettings && Matrix4x4.Invert(settingsPose, out var inverse)) sourceDragOffset = inverse * sourcePose;
    }

    /// <summary>
    /// Opens the picker in the mode given by built, which UpdateSourcePicker and BuildCatalogImage
    /// read through sourcePicker.
    /// </summary>
    private void BeginSourcePicker(string built)
    {
        SyncPanelDocks();
        panelDocks.Links.Remove(UiStrings.SourceWindow());
        sourceDockVisible = true;
        ResetWorkspace();
        sourcePicker = built;
        catalogScroll = 0;
        sourceFromSettings = settingsOpen;
        // Bumping the generation changes BuildSourceContentKey, so any raster or scroll press from
        // an earlier opening no longer matches.
        sourceGeneration++;
        sourceWorkspace = Active.Id;
        // A replace target is kept only in the UiStrings.Mo() mode, taken from the current
        // selection.
        sourceReplaceTarget = built == UiStrings.Mo() ? selected?.Id : null;
        // The default spot is in front of the settings panel, FloatingPanelGap along its local Z
        // axis. It is used when opened from settings or when there is no input.
        sourcePose = MatrixMath.Translate(settingsPose, 0, 0, FloatingPanelGap);
        if (!sourceFromSettings && input is not null)
        {
            var wall = new ForwardDistanceCalc();
            wall.head = input.Head;
            wall.forward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, wall.head));
            // Finds the nearest positive forward distance from the head to any shown window,
            // falling back to 0.95 when none qualifies.
            var wallDistance = windows.Values.Where(DelegateCache.Instance.IsFrameShown).Select(wall.ForwardDistance).Where(DelegateCache.Instance.IsPositive).DefaultIfEmpty(0.95f).Min();
            // Places the panel 0.15 in front of that wall, kept in 0.15..0.80. Example: a window
            // 0.5 away gives 0.35; the 0.95 fallback gives 0.80.
            var distance = Math.Clamp(wallDistance - 0.15f, 0.15f, 0.80f);
            sourcePose = PlaceInFront(wall.head, 0, -0.08f, distance);
        }
        // Panel width converted to world units by the pixel scale, used as the dock gap; the
        // vertical gap is scaled by height over width.
        var gap = GetPixelScale(UiStrings.SourceWindow(), sourceView) * SourcePickerWidth;
        sourcePose = PlaceDockedPanels(UiStrings.SourceWindow(), sourcePose, gap, gap * SourcePickerHeight / SourcePickerWidth, sourceFromSettings);
        UpdateSourceDragOffset();
        SavePanelDocks(false);
        sourcePaintAt = 0;
        nextUi = 0;
    }

    /// <summary>
    /// Releases any drag, resize or scroll press owned by the picker before closing it, so no hand
    /// stays captured by a hidden panel.
    /// </summary>
    private void EndSourcePicker()
    {
        if (dragKind == UiStrings.SourceWindow() && dragHand >= 0) FinishDrag();
        if (windowResize?.Key == UiStrings.SourceWindow()) ReleasePress(true);
        if (sourceScrollHand >= 0) ReleasePress(true);
        // A sourcePicker equal to UiStrings.Bx() is the closed state that the update and input
        // code check for.
        sourcePicker = UiStrings.Bx();
        sourceReplaceTarget = null;
        sourceGeneration++;
        sourceWindow?.SetVisible(false);
        nextUi = 0;
    }

    /// <summary>
    /// OrderBy is stable, so entries for which IsWindowEntry is false come first, each group in its
    /// original order.
    /// </summary>
    private CaptureSource[] SortedSources() => Sources.OrderBy(DelegateCache.Instance.IsWindowEntry).ToArray();

    private void ScrollToRow(int rows) => ScrollCatalogTo(rows * 46d);

    /// <summary>
    /// Every scroll change goes through here. The value is clamped to the region, and changes under
    /// 0.01 px are ignored so they do not force a repaint.
    /// </summary>
    private void ScrollCatalogTo(double value)
    {
        var bounded = System.Math.Clamp(value, 0, CatalogRegion.Max);
        if (System.Math.Abs(bounded - catalogScroll) < .01) return;
        catalogScroll = bounded;
        sourcePaintAt = 0;
    }

    /// <summary>
    /// Draws the whole picker and returns its bitmap. As a side effect it sets sourceHits and
    /// sourceDisplayedRegion, which PaintSourcePicker moves to pending.
    /// </summary>
    private BitmapSource BuildCatalogImage()
    {
        var s = BuildRenderContext(UiStrings.SourceWindow(), SourcePickerWidth, SourcePickerHeight);
        s.DrawPanel(catalogArea);
        var sources = SortedSources();
        ScrollCatalogTo(catalogScroll);
        // Snaps the scroll offset to the raster pixel grid. At density 1.5, a scroll of 10.3 gives
        // round(15.45)=15, so 10 is painted.
        var paintedOffset = System.Math.Round(catalogScroll * s.RasterDensity) / s.RasterDensity;
        var paintedArea = catalogArea;
        paintedArea.Offset(0, paintedOffset);
        var scrollStart = s.Hits.Count;
        s.BeginScrollLayer(UiStrings.vp(), catalogArea, paintedOffset, !ControlsMoving, 1);
        s.DrawItemList(paintedArea, sources.Select(CreateWindowRow).ToArray(), paintedOffset, 46, false, UiStrings.Bx(), true, false);
        s.EndScrollLayer();
        // Hits recorded inside the scroll layer were laid out in the shifted area; subtracting the
        // painted offset moves them to viewport coordinates, where pointer positions are measured.
        for (var i = scrollStart; i < s.Hits.Count; i++)
        {
            var bounds = s.Hits[i].Bounds;
            bounds.Offset(0, -paintedOffset);
            var moved = s.Hits[i] with { Bounds = bounds };
            s.Hits[i] = moved;
        }
        s.DrawMeter(catalogTrack, paintedOffset, sources.Length * ChooserRowHeight + 8, catalogArea.Height, false);
        // Index of the last row at least partly visible, capped at the source count. Example:
        // scroll 92 and area 326 give ceil(414/46)=9.
        var observedRows = System.Math.Min(sources.Length, (int)System.Math.Ceiling((catalogScroll + catalogArea.Height - 4) / 46d));
        var status = catalogArea.Bottom + 16;
        s.DrawTextInRect(sources.Length == 0 ? UiStrings.vR() : (catalogOffset + 1) + UiStrings.vQ() + observedRows + UiStrings.vq() + sources.Length, new Rect(catalogArea.X + 4, status, 240, 32), 14, Palette.Muted, TextAlignment.Left, false, false);
        s.DrawIconButton(UiStrings.eG(), new Rect(SourceFrame.Close.X, status, SourceFrame.Close.Width, SourceFrame.Close.Height), new System.Action(ResetViewState), false, UiStrings.dv(), null, false);
        s.BuildDialogPanel(sourcePicker == UiStrings.Mo() ? UiStrings.vS() : UiStrings.vr(), EndSourcePicker, UiStrings.vs(), false, false, null, null);
        ApplyRenderState(s, UiStrings.SourceWindow(), sourceView);
        // These fields are later restored by PaintSourcePicker; only the pending copies are
        // published on upload.
        sourceHits = s.Hits;
        var displayed = CatalogRegion.Copy();
        displayed.Offset = paintedOffset;
        sourceDisplayedRegion = displayed;
        return s.RenderBitmap();
    }

    /// <summary>
    /// Closes the picker when the workspace changed, or when it is neither docked nor targeted and
    /// the panel it was opened from (settings or workspace) is no longer shown. It then shows,
    /// paints or hides the surface.
    /// </summary>
    private void UpdateSourcePicker(double now, bool settingsVisible)
    {
        var targeted = ResolveVisibleTarget(UiStrings.SourceWindow()).Length > 0;
        var docked = GetDockParent(UiStrings.SourceWindow()) != null;
        if (sourcePicker != UiStrings.Bx() &&
            (sourceWorkspace != Active.Id || !docked && !targeted && (sourceFromSettings ? !settingsOpen : !WorkspaceShown)))
        {
            EndSourcePicker();
        }
        var visible = sourceDockVisible && sourcePicker != UiStrings.Bx() &&
            (docked ? IsDockChainVisible(UiStrings.SourceWindow()) : targeted ? CanOpenPanel(UiStrings.SourceWindow(), sourceView) : sourceFromSettings ? settingsVisible : WorkspaceShown);
        // When hidden, an outstanding job is harvested without publishing, and the keys are
        // cleared so the next show paints again.
        if (!visible)
        {
            sourceWindow?.SetVisible(false);
            ProcessSourceRaster(false);
            return;
        }
        sourceWindow ??= new OverlaySurface(UiStrings.SourceWindow(), PanelOrderFor(UiStrings.SourceWindow()));
        PaintSourcePicker();
        UpdateSurfaceState(UiStrings.SourceWindow(), sourceWindow, true, now);
        // The surface accepts input only while the published image matches the current content
        // key, so clicks never land on a stale list.
        sourceWindow.Interactive &= sourcePublishedContentKey == BuildSourceContentKey();
    }

    /// <summary>
    /// Returns true when the picker used the input for this hand. A hand that owns a scroll press
    /// is handled before any other hit test.
    /// </summary>
    private bool HandleSourceInput(int hand, ControllerState state, PointerHit? hit, double now)
    {
        if (sourceScrollHand == hand)
        {
            // Grip, closing or hiding cancels the press. Returning false on grip lets other grip
            // handling see it.
            if (state.Grip || sourcePicker == UiStrings.Bx() || sourceWindow is not { Visible: true })
            {
                ReleasePress(true);
                sourceScrollButton = null;
                return !state.Grip;
            }
            // On trigger release, a press that never became a pan counts as a tap. The button
            // fires only if the content is unchanged and the pointer is still inside the button
            // pressed.
            if (!state.Trigger)
            {
                var released = !sourcePanning &&
                    sourceScrollContentKey == BuildSourceContentKey() &&
                    hit?.Kind == UiStrings.SourceWindow() &&
                    sourceScrollButton is { } pressed &&
                    pressed.Bounds.Contains(new Point(hit.Uv.X * SourcePickerWidth, hit.Uv.Y * SourceDisplayHeight))
                        ? sourceScrollButton
                        : null;
                ReleasePress(true);
                sourceScrollButton = null;
                released?.Activate(0.5f);
                return true;
            }
            if (MatrixMath.TryHitTest(state.PointerPose, sourceWindow.Pose, out var local, out _))
            {
                // The local hit is centered with Y up, so local.Y = height/2 maps to pixel row 0
                // and -height/2 to the bottom.
                var y = (0.5 - local.Y / sourceWindow.Height) * SourceDisplayHeight;
                // Moving more than 8 px turns the press into a pan for the rest of the press, so a
                // tap can no longer fire.
                if (System.Math.Abs(y - sourceScrollY) > 8) sourcePanning = true;
                if (sourcePanning)
                {
                    // A thumb drag maps the pointer to an offset through the region. A content
                    // drag moves the list with the pointer: dragging up by 50 px scrolls 50 px
                    // further down.
                    ScrollCatalogTo(sourceScrollThumb
                        ? (sourceDisplayedRegion ?? CatalogRegion).OffsetForThumb(y, sourceThumbOffset)
                        : sourceScrollStart + sourceScrollY - y);
                }
            }
            return true;
        }
        if (hit?.Kind != UiStrings.SourceWindow() || sourcePicker == UiStrings.Bx() || state.Grip || dragHand >= 0) return false;
        var containment = new PointerContainment();
        containment.Pointer = new Point(hit.Uv.X * SourcePickerWidth, hit.Uv.Y * SourceDisplayHeight);
        var region = sourceDisplayedRegion ?? CatalogRegion;
        // A new press starts only on a fresh trigger edge inside the track or viewport, and only
        // if the shared pointer can be acquired for this hand.
        if (state.Trigger && !previousTrigger[hand] && !pointer.Busy &&
            (region.Track.Contains(containment.Pointer) || region.Viewport.Contains(containment.Pointer)) &&
            pointer.TryAcquire(hand, null))
        {
            sourceScrollHand = hand;
            sourceScrollY = containment.Pointer.Y;
            sourceScrollStart = region.Offset;
            sourceScrollThumb = region.Track.Contains(containment.Pointer);
            // Thumb presses pan at once and jump to the pointer; viewport presses remember the
            // button under them for a possible tap.
            sourcePanning = sourceScrollThumb;
            sourceScrollButton = sourceScrollThumb ? null : sourceHits.Find(containment.ContainsPointer);
            sourceScrollContentKey = BuildSourceContentKey();
            sourceThumbOffset = region.ThumbOffsetAt(containment.Pointer.Y);
            if (sourceScrollThumb) ScrollCatalogTo(region.OffsetForThumb(containment.Pointer.Y, sourceThumbOffset));
            return true;
        }
        // Stick scrolling runs at 440 px per second per unit of stick beyond a 0.3 dead zone.
        // Example: stick 1.0 over 16 ms moves 7.04 px.
        if (!state.Trigger && System.Math.Abs(state.Scroll) > 0.3 && region.Viewport.Contains(containment.Pointer))
        {
            // A negative stored time means no previous sample, so one 16 ms frame is assumed; gaps
            // are capped at 40 ms so a stall cannot jump the list.
            var elapsed = sourceStickTime[hand] < 0 ? 0.016 : System.Math.Clamp((now - sourceStickTime[hand]) / 1000d, 0d, 0.04);
            sourceStickTime[hand] = now;
            ScrollCatalogTo(catalogScroll - state.Scroll * 440f * elapsed);
            return true;
        }
        // The time is refreshed even when not scrolling, so the first scroll frame measures from
        // the last frame, not from an old scroll.
        sourceStickTime[hand] = now;
        return false;
    }

    /// <summary>
    /// Everything that changes the list's content: generation, language, mode, workspace, replace
    /// target, serialized theme and the source list. Any change here keeps a finished raster from
    /// being published.
    /// </summary>
    private string BuildSourceContentKey() =>
        $"{sourceGeneration}{UiStrings.jr()}{LocalizationManager.Current.Revision}{UiStrings.jr()}{sourcePicker}{UiStrings.jr()}{sourceWorkspace}{UiStrings.jr()}{sourceReplaceTarget}{UiStrings.jr()}{JsonSerializer.Serialize(SettingsTheme)}{UiStrings.jr()}{string.Join(';', Sources)}";

    /// <summary>
    /// Adds size, scroll and hover state to the content key. When this key is unchanged and nothing
    /// moves, PaintSourcePicker skips repainting.
    /// </summary>
    private string BuildSourcePaintKey(string contentKey)
    {
        var bounds = new PointerBoundsCheck();
        bounds.pointer = new Point(hoverUv.X * SourcePickerWidth, hoverUv.Y * SourceDisplayHeight);
        var overTrack = hoverKind == UiStrings.SourceWindow() && sourceDisplayedRegion is { Max: > 0 } region && region.Track.Contains(bounds.pointer);
        var hoverKey = hoverKind == UiStrings.SourceWindow()
            ? $"{sourceHits.Find(bounds.ContainsPointerBounds)?.Bounds}{UiStrings.jr()}{overTrack}{UiStrings.jr()}{hoverPressed}"
            : UiStrings.Bx();
        return $"{contentKey}{UiStrings.jr()}{SourcePickerWidth}{UiStrings.jr()}{SourcePickerHeight}{UiStrings.jr()}{catalogScroll}{UiStrings.jr()}{hoverKey}";
    }

    /// <summary>
    /// Harvests the finished picker raster job. With publish false, the result is discarded and
    /// both keys are cleared so a later paint cannot be skipped.
    /// </summary>
    private void ProcessSourceRaster(bool publish)
    {
        if (!publish)
        {
            sourceRasterContentKey = UiStrings.Bx();
            lastSourcePaintKey = UiStrings.Bx();
        }
        var task = sourceRasterJob;
        if (task is null || !task.IsCompleted) return;
        sourceRasterJob = null;
        if (task.IsCompletedSuccessfully)
        {
            try
            {
                // A result whose content key no longer matches is dropped, and clearing
                // lastSourcePaintKey forces a new paint.
                if (publish && sourceRasterContentKey == BuildSourceContentKey())
                {
                    var scene = task.Result!.Frame.Scene;
                    // Checked before upload, because the upload may change the surface's logical
                    // size; docked panels are re-placed only when it did.
                    var geometry = sourceWindow.LogicalWidth != scene.Width || sourceWindow.LogicalHeight != scene.Height;
                    if (sourceWindow.UploadUiUpdate(task.Result!))
                    {
                        sourcePublishedContentKey = sourceRasterContentKey;
                        sourceHits = pendingSourceHits!;
                        sourceDisplayedRegion = pendingSourceRegion;
                        if (geometry) SyncDockedPanels(UiStrings.SourceWindow());
                    }
                    else lastSourcePaintKey = UiStrings.Bx();
                }
                else lastSourcePaintKey = UiStrings.Bx();
            }
            finally { StaRenderer.Execute(task.Result!); }
        }
        else
        {
            lastSourcePaintKey = UiStrings.Bx();
            if (task.IsFaulted) log(UiStrings.vT() + task.Exception?.GetBaseException().Message);
        }
        pendingSourceHits = null;
        pendingSourceRegion = null;
    }

    /// <summary>
    /// Starts at most one raster job at a time, after first harvesting any finished one.
    /// </summary>
    private void PaintSourcePicker()
    {
        ProcessSourceRaster(true);
        if (sourceRasterJob is not null) return;
        var contentKey = BuildSourceContentKey();
        var paintKey = BuildSourcePaintKey(contentKey);
        var moving = ControlsMoving;
        var wasMoving = sourceWasMoving;
        sourceWasMoving = moving;
        // Skips painting when an image is already shown, nothing moved this frame or the last, and
        // the paint key is unchanged. Painting again one frame after motion stops catches the
        // final position.
        if (sourceWindow.Frames > 0 && sourcePaintAt != 0 && !moving && !wasMoving && paintKey == lastSourcePaintKey) return;
        var previousHits = sourceHits;
        var previousRegion = sourceDisplayedRegion;
        var previousBackend = HudPainter.DeferScene;
        sourceRasterContentKey = contentKey;
        // With DeferScene set to RasterizeSource, BuildCatalogImage's render goes through that
        // method instead of the previous backend, until the finally block restores it.
        HudPainter.DeferScene = RasterizeSource;
        try
        {
            BuildCatalogImage();
            // BuildCatalogImage overwrote the live hits and region; they are kept as pending until
            // the upload succeeds.
            pendingSourceHits = sourceHits;
            pendingSourceRegion = sourceDisplayedRegion;
            // Built after painting because BuildCatalogImage may have clamped catalogScroll.
            lastSourcePaintKey = BuildSourcePaintKey(contentKey);
            sourcePaintAt = 1;
        }
        finally
        {
            HudPainter.DeferScene = previousBackend;
            // Restores the geometry of the image still on screen, so input keeps matching it until
            // the new one is published.
            sourceHits = previousHits;
            sourceDisplayedRegion = previousRegion;
        }
    }

    /// <summary>
    /// Disposes the raster worker and attaches a continuation that observes any in-flight job
    /// instead of waiting for it.
    /// </summary>
    private void DisposeSourceRaster()
    {
        sourceRasterWorker?.Dispose();
        var task = sourceRasterJob;
        if (task is not null)
        {
            task.ContinueWith(new Action<Task<StaRenderer.RenderResult>>(DelegateCache.Instance.ObserveSaveResult), TaskScheduler.Default);
            sourceRasterJob = null;
        }
    }

    /// <summary>
    /// Matches by stable id when the window has one; otherwise by source id. The first matching
    /// entry in Sources wins.
    /// </summary>
    private CaptureSource? FindSourceForWindow(HubWindow window)
    {
        var matcher = new SourceWindowMatcher();
        matcher.window = window;
        if (!string.IsNullOrEmpty(matcher.window.SourceStableId)) return Sources.FirstOrDefault(matcher.MatchesSourceStableId);
        return Sources.FirstOrDefault(matcher.MatchesSourceId);
    }

    /// <summary>
    /// For window sources, the source is read through sourceFrame with WindowHelper.RefreshWindow;
    /// other sources are returned as found.
    /// </summary>
    private CaptureSource? FindSourceWithFrame(HubWindow window)
    {
        var source = FindSourceForWindow(window);
        return source?.IsWindow == true ? sourceFrame.Read(source, WindowHelper.RefreshWindow) : source;
    }

    private CaptureSource? FindSourceFrame(HubWindow window)
    {
        var source = FindSourceForWindow(window);
        return source?.IsWindow == true ? sourceFrame.Read(source) : source;
    }

    /// <summary>
    /// Copies application path, window class and title onto the window only when the source has a
    /// non-empty application path.
    /// </summary>
    private static void ApplySourceInfo(HubWindow window, CaptureSource source)
    {
        if (source.ApplicationPath.Length <= 0) return;
        window.SourceApplicationPath = source.ApplicationPath;
        window.SourceWindowClass = source.WindowClass;
        window.SourceWindowTitle = source.Name;
    }

    /// <summary>
    /// Finds a replacement source for a window, using process matches narrowed by title. It returns
    /// null when the result is ambiguous.
    /// </summary>
    internal static CaptureSource? MatchSource(HubWindow window, List<CaptureSource> sources)
    {
        var matcher = new WindowSourceMatcher();
        matcher.Window9 = window;
        matcher.title = string.IsNullOrEmpty(window.SourceWindowTitle) ? window.Name : window.SourceWindowTitle;
        // Only windows whose stable id carries the window prefix, or whose kind is Application,
        // are eligible.
        if (!window.SourceStableId.StartsWith(UiStrings.WindowIdPrefix(), StringComparison.OrdinalIgnoreCase) && window.SourceKind != CaptureKind.Application) return null;
        var processMatches = sources.Where(matcher.MatchesWindowSource).ToArray();
        var titleMatches = processMatches.Where(matcher.MatchesName).ToArray();
        // A single title match is taken directly; two or more are ambiguous.
        if (titleMatches.Length == 1) return titleMatches[0];
        // With no title match, a lone process match is accepted, but only if the window records an
        // application path.
        return titleMatches.Length == 0 && !string.IsNullOrEmpty(window.SourceApplicationPath) && processMatches.Length == 1 ? processMatches[0] : null;
    }
}
