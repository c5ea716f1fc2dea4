/*
 * Manages the settings panel of the hub. It rebuilds the panel raster in the background and uses
 * cache keys to decide whether a finished job may still be shown. Trigger presses on the panel
 * become list-row reorders, scroll drags or button clicks, and each gesture is owned by one hand
 * until it is released. Scroll offsets are stored under numeric categories: 0 is the main content,
 * 1 presets, 2 screen, 3 the workspace popup, 4 navigation and 5 configuration. The single-hand
 * summon modes in handSummonMode are kept in step with the Project flags and are saved after each
 * change. A few helpers place panels and compose poses.
 */
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : global::App.Host.IHeadsetSession, System.IDisposable
{
    /// <summary>
    /// Joins every input that shapes the settings content, including Project serialized with the
    /// settingsContentJson options, so a change to any of them gives a different string.
    /// UpdateSettingsRaster stores it when a job starts and compares it when the job finishes, and
    /// BuildPanContentKey uses it for every category except 4.
    /// </summary>
    private string BuildSettingsCacheKey()
    {
        return SettingsNavigationKey + Localization.UiStrings.jr() + ToolbarSettingsCacheKey + Localization.UiStrings.jr() + configurationRevision + Localization.UiStrings.jr() + configurationSelected + Localization.UiStrings.jr() + restoreBackupPending + Localization.UiStrings.jr() + vrSettingsRevision + Localization.UiStrings.jr() + PresetNameState + Localization.UiStrings.jr() + global::Launcher.LocalizationManager.Current.Revision + Localization.UiStrings.jr() + extensionSnapshot.StructureRevision + Localization.UiStrings.jr() + settingsGroupFocus + Localization.UiStrings.jr() + System.Text.Json.JsonSerializer.Serialize(Project, settingsContentJson) + Localization.UiStrings.jr() + $"{Active.Id}{Localization.UiStrings.jr()}{page}{Localization.UiStrings.jr()}{preferenceGroup}{Localization.UiStrings.jr()}{workspaceMenu}{Localization.UiStrings.jr()}{sourcePicker}{Localization.UiStrings.jr()}{workspaceSelect}{Localization.UiStrings.jr()}{selected?.Id}{Localization.UiStrings.jr()}{removePending}{Localization.UiStrings.jr()}{removeWorkspacePending}{Localization.UiStrings.jr()}{string.Join(';', foldedSettings)}{Localization.UiStrings.jr()}{string.Join(';', Sources)}";
    }

    /// <summary>
    /// Disposes the worker and drops the pending job without waiting for it. A no-op continuation
    /// is attached on the default scheduler, and the field is cleared so that UpdateSettingsRaster
    /// never consumes that job's result.
    /// </summary>
    private void ReleaseRasterJob()
    {
        settingsRasterWorker?.Dispose();
        settingsRasterWorker = null;
        if (settingsRasterJob != null)
        {
            settingsRasterJob.ContinueWith(static delegate { }, System.Threading.Tasks.TaskScheduler.Default);
            settingsRasterJob = null;
        }
    }

    /// <summary>
    /// Clears the key captured for the last job and its pending hit snapshot before releasing the
    /// job, so nothing from an abandoned raster is applied later.
    /// </summary>
    private void ResetRasterState()
    {
        settingsRasterKey = Localization.UiStrings.Bx();
        pendingSettingsHits = null;
        ReleaseRasterJob();
    }

    /// <summary>
    /// Allows one raster job at a time. While a job runs, the method returns at once. A finished
    /// job is uploaded only if its key or context still matches. After that, the method decides
    /// whether to start a new job.
    /// </summary>
    private void UpdateSettingsRaster()
    {
        CompleteConfigurationRead();
        // A complete frame is requested only when no picker, menu or popup is open, no layout item
        // is dragged and no slider is captured, and the user is either panning or holding a
        // trigger while hovering the settings window.
        bool completeFrame = sourcePicker == Localization.UiStrings.Bx() && workspaceMenu == Localization.UiStrings.Bx() && workspaceSelect == Localization.UiStrings.Bx() && layoutDragHand < 0 && sliderCapture == null && (settingsPanHand >= 0 || Array.Exists(hands, static candidate => candidate.Trigger) && hoverKind == Localization.UiStrings.SettingsWindow());
        var job = settingsRasterJob;
        if (job != null)
        {
            if (!job.IsCompleted)
            {
                return;
            }
            settingsRasterJob = null;
            if (job.IsCompletedSuccessfully)
            {
                try
                {
                    // The full key includes Project's JSON, so a slider drag changes it on every
                    // step. The narrower raster context still accepts the frame while the same
                    // slider, layout drag or reorder is active, which lets intermediate frames
                    // appear during the drag.
                    if (settingsRasterKey == BuildSettingsCacheKey() || IsRasterContextCurrent())
                    {
                        var scene = job.Result.Frame.Scene;
                        // Compared before the upload, because the upload can change LogicalWidth
                        // and LogicalHeight.
                        bool resized = settings.LogicalWidth != scene.Width || settings.LogicalHeight != scene.Height;
                        if (settings.UploadUiUpdate(job.Result))
                        {
                            lastSettingsScene = scene;
                            var capturedHits = pendingSettingsHits;
                            // These hit areas were captured when the job started, so they match
                            // the uploaded image rather than the layout left behind by later
                            // calls.
                            if (capturedHits != null)
                            {
                                ApplyLayoutSnapshot(capturedHits);
                            }
                            // Presentation timestamps are taken here, when the new content first
                            // appears, and not when the change was requested.
                            if (settingsContentAwaitingPresentation)
                            {
                                pageChanged = FrameTime;
                                settingsContentAwaitingPresentation = false;
                            }
                            if (settingsNavigationAwaitingPresentation)
                            {
                                settingsNavigationChanged = FrameTime;
                                settingsNavigationAwaitingPresentation = false;
                            }
                            if (resized)
                            {
                                SyncDockedPanels(Localization.UiStrings.SettingsWindow());
                            }
                        }
                        else
                        {
                            // A rejected upload clears the paint key so that the next paint
                            // comparison sees a change.
                            lastSettingsPaintKey = Localization.UiStrings.Bx();
                        }
                    }
                }
                finally
                {
                    // Runs on the job result whether it was uploaded, discarded as stale or
                    // interrupted by an exception.
                    global::App.Controls.StaRenderer.Execute(job.Result);
                }
            }
            else if (job.IsFaulted)
            {
                log(Localization.UiStrings.aPf() + job.Exception?.GetBaseException().Message);
            }
        }
        // When a complete frame is not required and a scene already exists, a new job starts only
        // if RefreshSettingsPaint reports that one is needed.
        if (!completeFrame && lastSettingsScene != null && !RefreshSettingsPaint())
        {
            return;
        }
        // The live hit areas are saved here because GetSettingsBitmap rebuilds them for the new
        // frame. The finally block restores them, so pointer hits keep matching the image on
        // screen until the new frame is uploaded.
        var previousSettingsHits = CaptureLayoutSnapshot();
        settingsRasterKey = BuildSettingsCacheKey();
        settingsRasterSlider = sliderCapture;
        settingsRasterLayout = layoutDragHand < 0 ? null : layoutDragged?.Id;
        settingsRasterContext = BuildRasterContext();
        var previousDeferScene = global::App.HudPainter.DeferScene;
        // While the bitmap is built, scene requests go to RequestSettingsRaster. The previous
        // handler is restored in finally, even if the build throws.
        global::App.HudPainter.DeferScene = RequestSettingsRaster;
        try
        {
            GetSettingsBitmap();
            pendingSettingsHits = CaptureLayoutSnapshot();
        }
        finally
        {
            global::App.HudPainter.DeferScene = previousDeferScene;
            ApplyLayoutSnapshot(previousSettingsHits);
        }
    }

    /// <summary>
    /// A subset of the cache key: navigation, page, selection, popups, localization revision, font
    /// scale, revisions and folded groups. Project's serialized values and the pending flags are
    /// left out, so value edits made during a drag do not make the job stale.
    /// </summary>
    private string BuildRasterContext()
    {
        return $"{SettingsNavigationKey}{Localization.UiStrings.jr()}{ToolbarSettingsCacheKey}{Localization.UiStrings.jr()}{Active.Id}{Localization.UiStrings.jr()}{page}{Localization.UiStrings.jr()}{preferenceGroup}{Localization.UiStrings.jr()}{workspaceMenu}{Localization.UiStrings.jr()}{sourcePicker}{Localization.UiStrings.jr()}{workspaceSelect}{Localization.UiStrings.jr()}{selected?.Id}{Localization.UiStrings.jr()}{(global::Launcher.LocalizationManager.Current.Revision)}{Localization.UiStrings.jr()}{Project.InterfaceFontScale}{Localization.UiStrings.jr()}{vrSettingsRevision}{Localization.UiStrings.jr()}{extensionSnapshot.StructureRevision}{Localization.UiStrings.jr()}{string.Join(';', foldedSettings)}";
    }

    /// <summary>
    /// True only if the context is unchanged and one of the same interactions is still in progress:
    /// the slider captured at job start, the same dragged layout item, or any row reorder.
    /// </summary>
    private bool IsRasterContextCurrent()
    {
        return settingsRasterContext == BuildRasterContext() && (settingsRasterSlider != null && settingsRasterSlider == sliderCapture || settingsRasterLayout is { } layoutId && layoutDragHand >= 0 && layoutDragged?.Id == layoutId || settingsReorderHand >= 0);
    }

    /// <summary>
    /// Returns true when the input is consumed. If a reorder is active, only its hand is handled
    /// here, and other hands get false. Otherwise a fresh trigger press on a row of a reorder
    /// region starts a reorder.
    /// </summary>
    private bool HandleReorderInput(int hand, global::App.Controls.ControllerState controller, PointerHit hit)
    {
        if (settingsReorderHand >= 0)
        {
            if (hand != settingsReorderHand)
            {
                return false;
            }
            // The gesture continues while grip is up, the panel is open, the component category is
            // unchanged and settings is not known to be hidden; a null settings passes this check.
            if (!controller.Grip && settingsOpen && settingsReorderCategory == ComponentCategory && settings is not { Visible: false })
            {
                var region = settingsReorderRegions.FirstOrDefault(candidate => candidate.Key == settingsReorderKey);
                var item = region?.Items.FirstOrDefault(candidate => candidate.Id == settingsReorderItemId);
                if (!controller.Trigger)
                {
                    // A release without more than 6 px of vertical travel counts as a click and
                    // runs the item's Select action instead of leaving a reorder.
                    bool wasClick = !settingsReorderMoved;
                    settingsReorderHand = -1;
                    settingsReorderKey = settingsReorderItemId = Localization.UiStrings.Bx();
                    ReleasePress(false);
                    if (wasClick && item?.Select != null)
                    {
                        PulseHaptic(hand);
                        item.Select();
                    }
                    nextUi = 0d;
                    return true;
                }
                double pointerY = settingsReorderStartY;
                if (settings != null && global::App.Controls.MatrixMath.TryHitTest(controller.PointerPose, settings.Pose, out var localPoint, out _))
                {
                    // Local Y is measured from the panel centre with up as positive, so (0.5 -
                    // y/height) maps the top edge to 0. For example, y = height/4 gives a quarter
                    // of SettingsHeight from the top.
                    pointerY = (0.5 - localPoint.Y / settings.Height) * SettingsHeight;
                }
                else if (hit?.Kind == Localization.UiStrings.SettingsWindow())
                {
                    pointerY = hit.Uv.Y * SettingsHeight;
                }
                // Once movement exceeds 6 px, settingsReorderMoved stays true for the rest of the
                // gesture, even if the pointer comes back.
                if (Math.Abs(pointerY - settingsReorderStartY) > 6)
                {
                    settingsReorderMoved = true;
                }
                if (settingsReorderMoved && region != null && item != null && item.CanMove && region.Items.Count > 1)
                {
                    int currentIndex = -1;
                    for (int index = 0; index < region.Items.Count; index++)
                    {
                        if (region.Items[index].Id == settingsReorderItemId)
                        {
                            currentIndex = index;
                            break;
                        }
                    }
                    // The row index is taken below a 4 px top inset and clamped to the list. For
                    // example, with Bounds.Y 100, RowHeight 40 and pointerY 190, (190-104)/40 =
                    // 2.15 gives row 2, and a pointer past the last row picks the last item.
                    int targetIndex = Math.Clamp((int)Math.Floor((pointerY - region.Bounds.Y - 4) / region.RowHeight), 0, region.Items.Count - 1);
                    if (currentIndex >= 0 && targetIndex != currentIndex)
                    {
                        settingsReorderIndex = targetIndex;
                        item.MoveTo(targetIndex);
                        PulseHaptic(hand);
                        nextUi = 0d;
                    }
                }
                return true;
            }
            // Grip, a closed or hidden panel, or a category change cancels the reorder. The method
            // returns false when grip is held, so the grip press can reach other handlers.
            settingsReorderHand = -1;
            settingsReorderKey = settingsReorderItemId = Localization.UiStrings.Bx();
            ReleasePress(true);
            nextUi = 0d;
            return !controller.Grip;
        }
        // Only a rising trigger edge on the settings window starts a reorder, and only when the
        // shared pointer is free and no drag, picker or workspace popup is active.
        if (hit?.Kind != Localization.UiStrings.SettingsWindow() || sourcePicker != Localization.UiStrings.Bx() || workspaceSelect != Localization.UiStrings.Bx() || controller.Grip || !controller.Trigger || previousTrigger[hand] || pointer.Busy || dragHand >= 0 || layoutDragHand >= 0)
        {
            return false;
        }
        var point = new System.Windows.Point(hit.Uv.X * SettingsWidth, hit.Uv.Y * SettingsHeight);
        if (!settingsContentViewport.Contains(point))
        {
            return false;
        }
        var pressedRegion = settingsReorderRegions.FirstOrDefault(candidate => candidate.Bounds.Contains(point));
        if (pressedRegion == null || pressedRegion.Items.Count == 0)
        {
            return false;
        }
        // The reserved right-hand strip is a quarter of the inner width, clamped to 48–68 px. For
        // example, a 300 px region gives (288*0.25 = 72) capped to 68, so presses right of
        // Bounds.Right - 86 are left for other handlers.
        double handleWidth = Math.Min(68, Math.Max(48, (pressedRegion.Bounds.Width - 12) * 0.25));
        double handleLeft = pressedRegion.Bounds.Right - 6 - handleWidth - 12;
        if (point.X > handleLeft || point.X < pressedRegion.Bounds.X + 6)
        {
            return false;
        }
        int row = (int)Math.Floor((point.Y - pressedRegion.Bounds.Y - 4) / pressedRegion.RowHeight);
        if (row < 0 || row >= pressedRegion.Items.Count)
        {
            return false;
        }
        double rowTop = pressedRegion.Bounds.Y + 4 + row * pressedRegion.RowHeight;
        // The last 4 px of each row are a gap, and presses there are rejected.
        if (point.Y < rowTop || point.Y > rowTop + pressedRegion.RowHeight - 4)
        {
            return false;
        }
        var pressedItem = pressedRegion.Items[row];
        if (!pressedItem.CanMove && pressedItem.Select == null)
        {
            return false;
        }
        if (!pointer.TryAcquire(hand, null))
        {
            return false;
        }
        settingsReorderHand = hand;
        settingsReorderCategory = ComponentCategory;
        settingsReorderKey = pressedRegion.Key;
        settingsReorderItemId = pressedItem.Id;
        settingsReorderIndex = row;
        settingsReorderStartY = point.Y;
        settingsReorderMoved = false;
        PulseHaptic(hand);
        nextUi = 0d;
        return true;
    }

    /// <summary>
    /// Built fresh on each access. Its content height is the viewport height plus
    /// componentScrollMax, and its offset is the main scroll stored for SettingsScrollCategory.
    /// </summary>
    private global::App.Controls.ScrollRegion MainSettingsRegion => new(settingsContentViewport, settingsMainTrack, settingsContentViewport.Height + componentScrollMax, componentScroll.GetValueOrDefault(SettingsScrollCategory));

    private global::App.Controls.ScrollRegion GetRegionForCategory(int category)
    {
        return category switch
        {
            1 => settingsPresetRegion,
            2 => settingsScreenRegion,
            3 => workspacePopupRegion,
            4 => settingsNavRegion,
            5 => configurationRegion,
            _ => MainSettingsRegion
        };
    }

    /// <summary>
    /// Reads the stored offset for a category. The screen offset (2) is kept per active item id,
    /// and the main offset (0 and any other value) per SettingsScrollCategory.
    /// </summary>
    private double GetScrollOffset(int category)
    {
        return category switch
        {
            1 => presetScrollPixels,
            2 => stageSettingsOffsets.GetValueOrDefault(Active.Id),
            3 => workspaceSelectOffset,
            4 => settingsNavScroll,
            5 => configurationScroll,
            _ => componentScroll.GetValueOrDefault(SettingsScrollCategory)
        };
    }

    /// <summary>
    /// Clamps to the region's range before storing. For example, with Max 300, -20 becomes 0 and
    /// 450 becomes 300. If the category has no region, nothing is stored.
    /// </summary>
    private void SetScrollOffset(int category, double offset)
    {
        var region = GetRegionForCategory(category);
        if (region == null)
        {
            return;
        }
        offset = Math.Clamp(offset, 0, region.Max);
        if (category == 1)
        {
            presetScrollPixels = offset;
        }
        else if (category == 2)
        {
            stageSettingsOffsets[Active.Id] = offset;
        }
        else if (category == 3)
        {
            workspaceSelectOffset = offset;
        }
        else if (category == 4)
        {
            settingsNavScroll = offset;
        }
        else if (category == 5)
        {
            configurationScroll = offset;
        }
        else
        {
            componentScroll[SettingsScrollCategory] = offset;
        }
        nextUi = 0d;
    }

    /// <summary>
    /// When the workspace popup is open, it is the only target: 3 inside it, -1 elsewhere.
    /// Otherwise navigation is checked before the content bounds, and nested regions take priority
    /// over the main region (0). A region with Max 0 cannot scroll, so the press falls through to
    /// the next check.
    /// </summary>
    private int HitTestRegion(System.Windows.Point point)
    {
        if (workspaceSelect != Localization.UiStrings.Bx())
        {
            var popupRegion = workspacePopupRegion;
            return popupRegion != null && (popupRegion.Viewport.Contains(point) || popupRegion.Track.Contains(point)) ? 3 : -1;
        }
        var navRegion = settingsNavRegion;
        if (navRegion != null && navRegion.Max > 0 && (navRegion.Viewport.Contains(point) || navRegion.Track.Contains(point)))
        {
            return 4;
        }
        if (!settingsContentViewport.Contains(point) && !settingsMainTrack.Contains(point))
        {
            return -1;
        }
        var presetRegion = settingsPresetRegion;
        if (presetRegion != null && presetRegion.Max > 0 && (presetRegion.Viewport.Contains(point) || presetRegion.Track.Contains(point)))
        {
            return 1;
        }
        var screenRegion = settingsScreenRegion;
        if (screenRegion != null && screenRegion.Max > 0 && (screenRegion.Viewport.Contains(point) || screenRegion.Track.Contains(point)))
        {
            return 2;
        }
        var configRegion = configurationRegion;
        return configRegion != null && configRegion.Max > 0 && (configRegion.Viewport.Contains(point) || configRegion.Track.Contains(point)) ? 5 : 0;
    }

    /// <summary>
    /// Navigation (4) uses a narrow key built from category, size, localization revision and nav
    /// viewport, so edits to the content do not cancel a pending nav click. Every other category
    /// uses the full settings key.
    /// </summary>
    private string BuildPanContentKey(int category)
    {
        return category == 4 ? $"{Localization.UiStrings.aPG()}{ComponentCategory}{Localization.UiStrings.jr()}{SettingsWidth}{Localization.UiStrings.jr()}{SettingsHeight}{Localization.UiStrings.jr()}{(global::Launcher.LocalizationManager.Current.Revision)}{Localization.UiStrings.jr()}{settingsNavRegion?.Viewport}" : BuildSettingsCacheKey();
    }

    /// <summary>
    /// One hand owns a pan press from trigger-down to release. Travel over 8 px turns the press
    /// into a drag. Without such travel, a release becomes a click on the button under the press.
    /// </summary>
    private bool HandlePanInput(int hand, global::App.Controls.ControllerState controller, PointerHit hit)
    {
        if (settingsPanHand >= 0)
        {
            if (hand != settingsPanHand)
            {
                return false;
            }
            if (!controller.Grip && settingsOpen && settingsPanCategory == ComponentCategory && settings is { Visible: true })
            {
                if (!controller.Trigger)
                {
                    // The click only fires if no pan happened, the content key still matches the
                    // one taken at press time, and the release point is still inside the pressed
                    // button.
                    var clickedAction = !settingsPanning && settingsPanContentKey == BuildPanContentKey(settingsPanTarget) && hit?.Kind == Localization.UiStrings.SettingsWindow() && settingsPanButton is { } pressed && pressed.Bounds.Contains(new System.Windows.Point(hit.Uv.X * SettingsWidth, hit.Uv.Y * SettingsHeight)) ? pressed : null;
                    ReleasePress(true);
                    settingsPanButton = null;
                    if (clickedAction != null)
                    {
                        // Passes the horizontal release position as a fraction of the button. For
                        // example, with X 200, width 100 and a hit at 250, it passes 0.5, and the
                        // value is clamped to 0–1.
                        clickedAction.Activate((float)Math.Clamp((hit.Uv.X * SettingsWidth - clickedAction.Bounds.X) / clickedAction.Bounds.Width, 0d, 1d));
                    }
                    return true;
                }
                if (global::App.Controls.MatrixMath.TryHitTest(controller.PointerPose, settings.Pose, out var localPoint, out _) && GetRegionForCategory(settingsPanTarget) is { } panRange)
                {
                    double pointerY = (0.5 - localPoint.Y / settings.Height) * SettingsHeight;
                    if (Math.Abs(pointerY - settingsPanY) > 8)
                    {
                        settingsPanning = true;
                    }
                    if (settingsPanThumb || settingsPanning)
                    {
                        // A thumb drag maps the pointer to an offset through the region. A content
                        // drag adds the press-to-current travel to the start offset, so moving up
                        // 30 px scrolls 30 px further down, and SetScrollOffset clamps the result.
                        SetScrollOffset(settingsPanTarget, settingsPanThumb ? panRange.OffsetForThumb(pointerY, settingsThumbOffset) : settingsPanStart + settingsPanY - pointerY);
                    }
                }
                return true;
            }
            ReleasePress(true);
            settingsPanButton = null;
            return !controller.Grip;
        }
        if (hit?.Kind != Localization.UiStrings.SettingsWindow() || sourcePicker != Localization.UiStrings.Bx() || controller.Grip || !controller.Trigger || previousTrigger[hand] || pointer.Busy || dragHand >= 0 || layoutDragHand >= 0)
        {
            return false;
        }
        var point = new System.Windows.Point(hit.Uv.X * SettingsWidth, hit.Uv.Y * SettingsHeight);
        int target = HitTestRegion(point);
        var range = target < 0 ? null : GetRegionForCategory(target);
        if (range == null || range.Max <= 0)
        {
            return false;
        }
        bool thumb = range.Track.Contains(point);
        var button = settingsHits.Find(candidate => candidate.Bounds.Contains(point));
        // A press on the main region is declined when it lands on a button or on the visible
        // layout area. A press on a continuous button is declined in every region. A press on the
        // track is always taken.
        if (!thumb && ((target == 0 && (button != null || settingsLayoutVisible && layoutArea.Contains(point))) || button?.Continuous == true))
        {
            return false;
        }
        if (!pointer.TryAcquire(hand, null))
        {
            return false;
        }
        settingsPanHand = hand;
        settingsPanCategory = ComponentCategory;
        settingsPanTarget = target;
        settingsPanThumb = thumb;
        settingsPanning = thumb;
        settingsPanY = point.Y;
        settingsPanStart = range.Offset;
        settingsPanButton = thumb ? null : button;
        // A thumb press is treated as panning from the start and immediately jumps the offset. The
        // grab offset inside the thumb is kept so the thumb does not jump under the pointer.
        settingsThumbOffset = range.ThumbOffsetAt(point.Y);
        settingsPanContentKey = BuildPanContentKey(target);
        if (thumb)
        {
            SetScrollOffset(target, range.OffsetForThumb(point.Y, settingsThumbOffset));
        }
        return true;
    }

    /// <summary>
    /// Writes the clamped main offset only when it changes, so nextUi is only zeroed on a real
    /// change.
    /// </summary>
    private void ClampComponentScroll(double offset)
    {
        double clamped = Math.Clamp(offset, 0, componentScrollMax);
        if (clamped == componentScroll.GetValueOrDefault(SettingsScrollCategory))
        {
            return;
        }
        componentScroll[SettingsScrollCategory] = clamped;
        nextUi = 0d;
    }

    private bool singleHandConfirmation => dialogView.Open;

    /// <summary>
    /// The lookup key is the prefix plus key, with the aPH suffix added only in grip-only mode.
    /// </summary>
    private string BuildHandLabel(string key)
    {
        return global::Launcher.LocalizationManager.Lookup(Localization.UiStrings.aPg() + key + (Project.SingleHandGripOnly ? Localization.UiStrings.aPH() : Localization.UiStrings.Bx()));
    }

    private string SingleHandSummonLabel => global::Launcher.LocalizationManager.Lookup(Project.SingleHandGripOnly ? Localization.UiStrings.aPh() : Localization.UiStrings.akx());

    /// <summary>
    /// When Project's single-hand flags no longer match the last synced pair, both hands are reset
    /// to the project mode (0 off, 1 single-hand, 2 grip-only) and two-hand summon is re-enabled.
    /// Per-hand choices are lost at that point, so setters update syncedSummonProject themselves to
    /// keep them.
    /// </summary>
    private void SyncSummonProjectState()
    {
        var current = (Project.SingleHandMode, Project.SingleHandGripOnly);
        if (syncedSummonProject != current)
        {
            syncedSummonProject = current;
            handSummonMode[0] = handSummonMode[1] = Project.SingleHandMode ? (Project.SingleHandGripOnly ? 2 : 1) : 0;
            twoHandSummonEnabled = true;
        }
    }

    private int GetHandSummonMode(int hand)
    {
        SyncSummonProjectState();
        return handSummonMode[hand];
    }

    private static string CustomSummonLabel => global::Launcher.LocalizationManager.Translate(Localization.UiStrings.aPI());

    /// <summary>
    /// The mode is custom when two-hand summon is off or the two hands use different modes.
    /// </summary>
    private bool IsCustomSummonMode
    {
        get
        {
            SyncSummonProjectState();
            if (!twoHandSummonEnabled || handSummonMode[0] != handSummonMode[1])
            {
                return true;
            }
            // Grip-only setup removes trigger bindings, so a saved trigger press binding on either
            // hand means the setup no longer matches the preset.
            return handSummonMode[0] == 2 && Active.ControllerBindings.Any(DelegateCache.Instance.IsTriggerPressBinding);
        }
    }

    /// <summary>
    /// Reading IsCustomSummonMode syncs the project state first, so the switch sees current hand
    /// modes.
    /// </summary>
    private string SummonPresetLabel =>
        IsCustomSummonMode ? CustomSummonLabel :
        global::Launcher.LocalizationManager.Lookup(handSummonMode[0] switch
        {
            1 => Localization.UiStrings.akx(),
            2 => Localization.UiStrings.aPh(),
            _ => Localization.UiStrings.akX()
        });

    /// <summary>
    /// Turning the mode off is immediate. Turning it on is immediate only after an earlier
    /// confirmation; otherwise a dialog built by BuildSettingsMenu is shown instead.
    /// </summary>
    private void ToggleSingleHandMode()
    {
        if (Project.SingleHandMode)
        {
            ApplySingleHandMode(false);
            return;
        }
        if (Project.SingleHandModeConfirmed)
        {
            ApplySingleHandMode(true);
            return;
        }
        ShowDialog(BuildSettingsMenu);
    }

    private void SetSingleHandMode(bool enabled, bool? gripOnly = null)
    {
        if (gripOnly != null)
        {
            Project.SingleHandGripOnly = gripOnly.Value;
        }
        twoHandSummonEnabled = true;
        int mode = enabled ? Project.SingleHandGripOnly ? 2 : 1 : 0;
        handSummonMode[0] = handSummonMode[1] = mode;
        // Grip-only mode removes trigger bindings for both hands. The binding revision is only
        // bumped when something was actually removed.
        if (mode == 2)
        {
            if (Active.ControllerBindings.RemoveAll(static binding => binding.Button == ControllerButton.Trigger) > 0)
            {
                controllerBindingRevision++;
            }
        }
        ApplySingleHandMode(enabled);
        syncedSummonProject = (Project.SingleHandMode, Project.SingleHandGripOnly);
    }

    /// <summary>
    /// Changes one hand's summon mode. Grip-only removes trigger bindings only for that hand.
    /// SingleHandGripOnly follows the newly set nonzero mode, or the other hand's mode when this
    /// hand is turned off, and stays unchanged when both are off. For example, left 2 then right 1
    /// gives GripOnly false while the left hand stays 2.
    /// </summary>
    private void SetHandSummonMode(int hand, int mode)
    {
        SyncSummonProjectState();
        handSummonMode[hand] = mode;
        if (mode == 2 && Active.ControllerBindings.RemoveAll(binding => binding.Hand == hand && binding.Button == ControllerButton.Trigger) > 0)
        {
            controllerBindingRevision++;
        }
        bool active = handSummonMode[0] != 0 || handSummonMode[1] != 0;
        if (mode != 0)
        {
            Project.SingleHandGripOnly = mode == 2;
        }
        else if (handSummonMode[1 - hand] != 0)
        {
            Project.SingleHandGripOnly = handSummonMode[1 - hand] == 2;
        }
        ResetWorkspace();
        CloseWindow(Localization.UiStrings.Dialog());
        Project.SingleHandMode = active;
        if (gesture.Phase == WorkspacePhase.Preview)
        {
            gesture.Cancel();
        }
        waitForRelease[0] = waitForRelease[1] = true;
        if (active)
        {
            Project.SingleHandModeConfirmed = true;
        }
        // Recording the pair here stops the next SyncSummonProjectState from overwriting mixed
        // per-hand modes.
        syncedSummonProject = (Project.SingleHandMode, Project.SingleHandGripOnly);
        controllerBindingRevision++;
        ClearLayoutCaches();
        gesture.BlockChord();
        nextUi = 0d;
        TrySaveProject();
    }

    /// <summary>
    /// Only the two-hand flag changes. The same gesture cancel, release wait, chord block and save
    /// steps run so that no in-progress gesture uses the old setting.
    /// </summary>
    private void SetTwoHandSummonEnabled(bool enabled)
    {
        SyncSummonProjectState();
        twoHandSummonEnabled = enabled;
        if (gesture.Phase == WorkspacePhase.Preview)
        {
            gesture.Cancel();
        }
        waitForRelease[0] = waitForRelease[1] = true;
        controllerBindingRevision++;
        ClearLayoutCaches();
        gesture.BlockChord();
        nextUi = 0d;
        TrySaveProject();
    }

    /// <summary>
    /// Shared path for project-wide single-hand changes. It resets the workspace, closes the
    /// dialog, cancels any preview gesture and makes both hands wait for release before new input.
    /// Enabling marks the mode as confirmed, so later toggles skip the dialog.
    /// </summary>
    private void ApplySingleHandMode(bool enabled)
    {
        ResetWorkspace();
        CloseWindow(Localization.UiStrings.Dialog());
        Project.SingleHandMode = enabled;
        twoHandSummonEnabled = true;
        handSummonMode[0] = handSummonMode[1] = enabled ? Project.SingleHandGripOnly ? 2 : 1 : 0;
        syncedSummonProject = (Project.SingleHandMode, Project.SingleHandGripOnly);
        if (gesture.Phase == WorkspacePhase.Preview)
        {
            gesture.Cancel();
        }
        waitForRelease[0] = waitForRelease[1] = true;
        if (enabled)
        {
            Project.SingleHandModeConfirmed = true;
        }
        controllerBindingRevision++;
        ClearLayoutCaches();
        gesture.BlockChord();
        nextUi = 0d;
        TrySaveProject();
    }

    /// <summary>
    /// Frees both stick owners (-1), clears the ready flags for each hand and resets the distance
    /// offset, stamping the current frame time.
    /// </summary>
    private void ResetStickGrab()
    {
        scaleStickOwner = distanceStickOwner = -1;
        Array.Clear(scaleStickReady);
        Array.Clear(distanceStickReady);
        grabDistanceOffset = 0;
        grabDistanceTime = FrameTime;
    }

    private float ReadScaleStick()
    {
        // Passes the scale ready flags and owner by reference, so the resolver can claim or
        // release the scale stick for a hand.
        return ResolveGrabScroll(GrabStickAction.Scale, scaleStickReady, ref scaleStickOwner);
    }

    private bool PanelGrabbed =>
        dragHand >= 0 && IsManagedTarget(dragKind);

    /// <summary>
    /// During a single-hand preview, the owning hand index is cast to FollowTarget; otherwise the
    /// shared follow option is used.
    /// </summary>
    private FollowTarget PlacementFollow =>
        gesture.Phase == WorkspacePhase.Preview && gesture.SingleHandOwner >= 0 ? (FollowTarget)gesture.SingleHandOwner : SharedOptions.Follow;

    private System.Numerics.Matrix4x4 GetPlacementMatrix() =>
        PlacementFollow switch
        {
            FollowTarget.LeftHand => hands[0].RayPose,
            FollowTarget.RightHand => hands[1].RayPose,
            _ => global::App.Controls.MatrixMath.Translate(input.Head, 0, -0.2f, -0.85f)
        };

    /// <summary>
    /// Moves a pose from frame from to frame to by taking it into from's local space and back out
    /// through to. For example, an identity from gives pose * to. If from cannot be inverted, pose
    /// is returned unchanged.
    /// </summary>
    internal static System.Numerics.Matrix4x4 ComposeRelativeTransform(System.Numerics.Matrix4x4 pose, System.Numerics.Matrix4x4 from, System.Numerics.Matrix4x4 to)
    {
        return System.Numerics.Matrix4x4.Invert(from, out var inverse) ? pose * inverse * to : pose;
    }

    private System.Numerics.Matrix4x4 ApplyRelativeTransform(System.Numerics.Matrix4x4 pose, System.Numerics.Matrix4x4 from, System.Numerics.Matrix4x4 to)
    {
        return ComposeRelativeTransform(pose, from, to);
    }

    /// <summary>
    /// Only in stage mode, and only for a window or missing-source hit on the visible, unlocked
    /// stage window, does Active decide whether the window is presented. Every other hit returns
    /// false.
    /// </summary>
    private bool CanPresentHitWindow(PointerHit hit)
    {
        if (Active.StageMode && (hit?.Kind == Localization.UiStrings.WindowHit() || hit?.Kind == Localization.UiStrings.MissingSourceHit()) && hit.Window is { Visible: true } window && !window.Locked && window == GetStageWindow())
        {
            return Active.Presents(window);
        }
        return false;
    }
}
