/*
 * Handles the VR settings panel and the project-level actions behind it. It switches between
 * settings pages, categories and workspaces, edits numbers, adds and removes workspaces and
 * windows, refreshes capture sources, applies text from the SteamVR keyboard, and saves the
 * project. Most actions clear some UI state and set nextUi to 0. RefreshSettingsPaint treats that
 * zero as a forced repaint; otherwise it repaints only when a long key built from the visible
 * state changes. Layout results (hit regions, cards, scroll limits) can be captured into a
 * LayoutSnapshot and put back later. SerializeProject sits behind the repaint key, the Dirty check
 * and saving.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Key for the current settings navigation state, used in the repaint key and the
    /// render-context key. The page index is clamped the same way SelectSettingsPage clamps it, so
    /// an out-of-range stored index maps to the same key as its clamped page.
    /// </summary>
    string SettingsNavigationKey => $"{ComponentCategory}/{Math.Clamp(settingsPageIndex[ComponentCategory], 0, SettingsPages[ComponentCategory].Length - 1)}/{settingsRootNavigation}/{controllerBindingHandFilter}/{Project.SingleHandMode}/{Project.SingleHandGripOnly}/{handSummonMode[0]}/{handSummonMode[1]}/{twoHandSummonEnabled}/{settingsReorderItemId}";
    /// <summary>
    /// Only category 0, page 5, outside the root list, adds the toolbar editor state to the repaint
    /// key. Every other view gives an empty string here.
    /// </summary>
    string ToolbarSettingsCacheKey => ComponentCategory == 0 && settingsPageIndex[0] == 5 && !settingsRootNavigation ? ToolbarSettingsEditorState : "";
    /// <summary>
    /// In Russian the title is a literal. In other languages it takes the translated name at [7][3]
    /// and keeps only the text before the first "..." or ". . ." separator.
    /// </summary>
    static string BothHandsPageTitle => LocalizationManager.Current.Code == "ru" ? "Обе руки" : LocalizationManager.Lookup(SettingsTranslatedNames[7][3]).Split(["...", ". . ."], StringSplitOptions.None)[0];
    /// <summary>
    /// Two entries get special names: (4,3) uses a lookup key and (7,3) uses BothHandsPageTitle.
    /// Other entries use the Russian name table directly in Russian, and the translated name table
    /// otherwise.
    /// </summary>
    static string ResolvePageName(int index, int item) => index == 4 && item == 3 ? LocalizationManager.Lookup("Мышь стола") : index == 7 && item == 3 ? BothHandsPageTitle : LocalizationManager.Current.Code == "ru" ? SettingsPageNames[index][item] : LocalizationManager.Translate(SettingsTranslatedNames[index][item]);
    static string SettingsBackLabel => LocalizationManager.Current.Code == "ru" ? "В настройки" : LocalizationManager.Lookup("В настройки");

    /// <summary>
    /// Right-aligns a box of at most CompactControlWidth inside bounds. For example, bounds X=100
    /// and width 300 with a compact width of 120 give X=280 and width 120. A narrower bounds is
    /// kept whole.
    /// </summary>
    static Rect FitRectToWidth(HudPainter ui, Rect bounds, string category) => new(bounds.Right - Math.Min(bounds.Width, ui.CompactControlWidth), bounds.Y, Math.Min(bounds.Width, ui.CompactControlWidth), bounds.Height);

    /// <summary>Открывает категорию как чистую страницу, чтобы Back возвращал в настройки.</summary>
    void SelectSettingsPage(int index)
    {
        // In category 4, item 3 calls ApplySettingsPage(7) first and then opens item 1 instead of
        // item 3.
        if (ComponentCategory == 4 && index == 3)
        {
            ApplySettingsPage(7);
            index = 1;
        }
        toolbarSettingsDelete = null;
        controllerBindingHandFilter = -1;
        ResetWorkspace();
        EndPresetRename();
        workspaceSelect = workspaceSelectClosing = "";
        // The clamp stops bad indices from selecting a missing page. With five pages, 9 becomes 4
        // and -2 becomes 0.
        settingsPageIndex[ComponentCategory] = Math.Clamp(index, 0, SettingsPages[ComponentCategory].Length - 1);
        settingsRootNavigation = false;
        settingsGroupFocus = "";
        settingsGroupFocusPending = false;
        componentScroll[ComponentCategory] = 0;
        ClearLayoutCaches();
        // RefreshSettingsPaint treats nextUi == 0 as a forced repaint, so the new page is drawn
        // even if the repaint key happens to match.
        nextUi = 0;
    }

    /// <summary>Возвращает VR-настройки к списку категорий, где обычный Back закрывает оверлей.</summary>
    void OpenSettingsRoot()
    {
        toolbarSettingsDelete = null;
        controllerBindingHandFilter = -1;
        ResetWorkspace();
        EndPresetRename();
        ClearSettingsState(true);
        workspaceSelect = workspaceSelectClosing = "";
        settingsRootNavigation = true;
        settingsNavScroll = 0;
        // Slot -1 of componentScroll holds the scroll of the root category list.
        componentScroll[-1] = 0;
        ClearLayoutCaches();
        nextUi = 0;
    }

    /// <summary>
    /// Clears the hit regions, reorder regions and layout cards, and hides the layout and position
    /// views. Targets from the page being left then stay empty until a later layout fills them
    /// again.
    /// </summary>
    void ClearLayoutCaches()
    {
        settingsHits.Clear();
        settingsReorderRegions.Clear();
        layoutCards.Clear();
        settingsLayoutVisible = settingsPositionVisible = false;
    }

    /// <summary>
    /// Only acts while a focus request is pending. It uses the last '/'-separated segment of
    /// settingsGroupFocus, so "a/b/grip" looks for "grip". It opens the first page whose Groups
    /// contain that key. The pending flag is cleared even when no page matches.
    /// </summary>
    void FocusPendingGroup(int index)
    {
        if (!settingsGroupFocusPending) return;
        string key = settingsGroupFocus.Split('/').Last();
        int item = Array.FindIndex(SettingsPages[index], entry => entry.Groups.Contains(key));
        if (item >= 0)
        {
            settingsPageIndex[index] = item;
            settingsRootNavigation = false;
            componentScroll[index] = 0;
        }
        settingsGroupFocusPending = false;
    }

    SettingsLayout ComputeLayout(HudPainter ui)
    {
        // Column width is the widest translated component name (or the extra label) plus 56,
        // clamped between 184 and 32% of the settings width, then rounded. For example, at width
        // 1000 the cap is 320, so a 300 px name gives 356, which becomes 320.
        double columnWidth = Math.Round(Math.Clamp(ComponentNames.Select(LocalizationManager.Translate).Append(LocalizationManager.Lookup("Энергосбережение джойстика")).Max(item => ui.MeasureTextWidth(item)) + 56, 184, SettingsWidth * .32));
        return SettingsLayout.Create(SettingsWidth, SettingsHeight, ui.Metrics, columnWidth);
    }

    /// <summary>
    /// A second call with the same title returns early, so clicking the value again does not wipe
    /// what was typed. Any other rename, text edit or number edit is closed first.
    /// </summary>
    void BeginNumberEdit(string title, double value, Action<double> apply)
    {
        if (settingNumberEdit?.Label == title) return;
        EndPresetRename();
        EndTextEdit(false, false);
        EndNumberEdit();
        // Records whether the keyboard was open before this edit, so CommitNumberEdit can decide
        // whether to hide it afterwards.
        bool keyboard = keyboardOpen;
        ShowKeyboard(false);
        ResetModifierState();
        settingNumberEdit = new(title, new(value.ToString(CultureInfo.InvariantCulture), 32, false), apply, keyboard);
        // Selecting all of the text means the first key typed replaces the old value.
        settingNumberEdit.Buffer.SelectAll();
        nextUi = 0;
    }

    void EndNumberEdit()
    {
        if (settingNumberEdit is null) return;
        settingNumberEdit = null;
        presetNamePaste = null;
        ResetModifierState();
        nextUi = 0;
    }

    void CommitNumberEdit()
    {
        if (settingNumberEdit is not { } edit) return;
        // A comma is turned into a dot so "1,5" parses as 1.5. Text that does not parse, or that
        // gives NaN or infinity, leaves the edit open without applying anything.
        if (!double.TryParse(edit.Buffer.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) return;
        edit.Apply(value);
        EndNumberEdit();
        // The keyboard is hidden only if it was closed when the edit began.
        if (!edit.KeyboardWasOpen) HideKeyboard();
    }

    /// <summary>
    /// Builds a row one ControlHeight tall, made of square cells whose side equals the row height.
    /// With width 400 and height 40, the label takes 0–240, "−" takes 240–280, the value 280–360
    /// and "+" 360–400. The buttons pass value ± step to change without clamping. Clicking the
    /// value opens a number edit that applies through the same change callback.
    /// </summary>
    CachedSizer CreateSliderRow(HudPainter ui, string label, double value, Action<double> change, double min, double step, string unit = "") => new CustomElement(static (painter, width) => painter.Metrics.ControlHeight, (painter, rect) =>
    {
        double side = rect.Height;
        painter.DrawText(label, new Rect(rect.X, rect.Y, Math.Max(0, rect.Width - side * 4), side), 0, false, false);
        painter.DrawHitLabel("−", new Rect(rect.Right - side * 4, rect.Y, side, side), () => change(value - step), false, false, false);
        painter.DrawHitLabel(value.ToString(CultureInfo.InvariantCulture) + unit, new Rect(rect.Right - side * 3, rect.Y, side * 2, side), () => BeginNumberEdit(label, value, change), false, false, false);
        painter.DrawHitLabel("+", new Rect(rect.Right - side, rect.Y, side, side), () => change(value + step), false, false, false);
    });

    bool RefreshSettingsPaint()
    {
        // moved is the previous frame's moving state, so one more repaint happens on the frame
        // after movement stops.
        bool moving = ControlsMoving, moved = settingsWasMoving;
        settingsWasMoving = moving;
        // These conditions force a repaint: an explicit request, no rendered frame yet, movement,
        // a drag, a captured slider, or a closing popup. Clearing the last key makes sure the next
        // normal check also counts as changed.
        if (nextUi == 0 || settings is not { Frames: > 0 } || moving || moved || layoutDragHand >= 0 || sliderCapture is not null || WorkspaceSelectClosing)
        {
            settingsPaintReason = $"invalidate:{nextUi}/frame:{settings?.Frames}/moving:{moving}/{moved}/page:{page}/drag:{layoutDragHand}/sliders:{sliderCapture is not null}/closing:{WorkspaceSelectClosing}";
            lastSettingsPaintKey = "";
            return true;
        }
        // Turns the hover UV into settings pixels. For example, (0.5, 0.25) on an 800×600 panel
        // gives (400, 150).
        var pointer = new Point(hoverUv.X * SettingsWidth, hoverUv.Y * SettingsHeight);
        bool track = hoverKind == "track" && (settingsMainTrack.Contains(pointer) || settingsNavRegion?.Track.Contains(pointer) == true || settingsPresetRegion?.Track.Contains(pointer) == true || settingsScreenRegion?.Track.Contains(pointer) == true || configurationRegion?.Track.Contains(pointer) == true);
        // Only the bounds of the hovered hit region go into the key. Moving within one button
        // causes no repaint, but crossing to another button, or changing the press state, does.
        string hitKey = hoverKind == "track"
            ? $"{settingsHits.Find(item => item.Bounds.Contains(pointer))?.Bounds}/{track}/{hoverPressed}"
            : "";
        // Every piece of visible state goes into the key, including the whole serialized project,
        // so any project edit repaints. The notice text counts only until it expires.
        string key = $"{SettingsNavigationKey}|{ToolbarSettingsCacheKey}|{vrSettingsRevision}/{settingsNavScroll}|{SettingsWidth}/{SettingsHeight}|{PresetNameState}|{LocalizationManager.Current.Revision}|{SerializeProject()}|{page}/{preferenceGroup}/{workspaceMenu}/{sourcePicker}/{workspaceSelect}/{selected?.Id}/{removePending}/{removeWorkspacePending}/{presetScrollPixels}/{workspaceSelectOffset}/{listPage}/{stageSettingsOffsets.GetValueOrDefault(Active.Id)}|{string.Join(';', componentScroll)}|{string.Join(';', foldedSettings)}|{hitKey}|{string.Join(';', Sources)}|{string.Join(';', captureFailures.Keys)}|{(noticeUntil > FrameTime ? notice : "")}";
        bool changed = key != lastSettingsPaintKey;
        settingsPaintReason = changed ? "presentation-changed" : "presentation-unchanged";
        lastSettingsPaintKey = key;
        return changed;
    }

    int SettingsWidth => GetLayoutWidth(Localization.UiStrings.SettingsWindow(), GetViewForKey(Localization.UiStrings.SettingsWindow()));

    int SettingsHeight => GetLayoutHeight(Localization.UiStrings.SettingsWindow(), GetViewForKey(Localization.UiStrings.SettingsWindow()));

    /// <summary>
    /// Once a frame exists, the height comes from that rendered frame rather than from the current
    /// layout size.
    /// </summary>
    int SettingsDisplayHeight => settings is { Frames: > 0 } ? settings.LogicalHeight : SettingsHeight;

    /// <summary>
    /// True while the rendered frame's size differs from the size the layout now asks for.
    /// </summary>
    bool SettingsSizePending => settings is { Frames: > 0 } && (settings.LogicalWidth != SettingsWidth || settings.LogicalHeight != SettingsHeight);

    /// <summary>
    /// True on pages 0 and 1, and on page 2 when the preference group is 0, 4 or 5.
    /// </summary>
    bool WorkspaceSettingsPage => page is 0 or 1 || page == 2 && preferenceGroup is 0 or 4 or 5;

    /// <summary>
    /// Has side effects: it writes the active workspace id and the remembered widget scope into
    /// Project before serializing. Dirty and every repaint check therefore update Project too.
    /// </summary>
    internal string SerializeProject()
    {
        Project.ActiveWorkspaceId = Active.Id;
        RememberWidgetScope();
        return JsonSerializer.Serialize(Project);
    }

    /// <summary>
    /// Compares the current serialization with the last snapshot the synchronous save path
    /// recorded.
    /// </summary>
    public bool Dirty => savedSnapshot != SerializeProject();

    void ShowNotice(string message)
    {
        notice = message;
        // The notice lasts 3.5 seconds from now on the controller's clock. The message is also
        // written to the log.
        noticeUntil = clock.Elapsed.TotalMilliseconds + 3500;
        nextUi = 0;
        log(message);
    }

    /// <summary>
    /// The hover point is passed only when the pointer is over this same surface. The "track"
    /// surface adds navigation state to its render key. "track" and "block" use the settings theme,
    /// "sound" uses the interface theme, and all others use the main theme.
    /// </summary>
    HudPainter BuildRenderContext(string action, int width, int height) => new(width, height, true, hoverKind == action ? new Point(hoverUv.X * width, hoverUv.Y * height) : null, hoverPressed, Palette.Resolve(action), null, interfaceMotion, action + (action == "track" ? $"/{SettingsNavigationKey}/{page}/{preferenceGroup}/{workspaceMenu}/{sourcePicker}" : ""), FrameTime, action is "track" or "block" ? SettingsTheme : action == "sound" ? InterfaceTheme : theme);

    void ShowPage(int index)
    {
        ClearSettingsState(true);
        workspaceSelect = "";
        workspaceSelectClosing = "";
        ResetWorkspace();
        ClearLayoutCaches();
        // Maps requested pages onto three views: 0 and 1 become 0, 4 stays 4, and anything else
        // becomes 2. For example, 3 gives 2.
        page = index is 0 or 1 ? 0 : index == 4 ? 4 : 2;
        restoreBackupPending = false;
        pageChanged = clock.Elapsed.TotalMilliseconds;
        listPage = 0;
        sourcePicker = "";
        removePending = null;
        removeWorkspacePending = null;
        resetDefaultsPending = false;
        nextUi = 0;
    }

    void SelectWorkspace(Guid id)
    {
        int newIndex = Project.Workspaces.FindIndex(item => item.Id == id);
        // Does nothing for an unknown id or for the workspace that is already active.
        if (newIndex < 0 || newIndex == spaceIndex) return;
        _ = SharedOptions;
        RememberWidgetScope();
        EndPresetRename();
        ResetWorkspace();
        ResetWorkspacePickers();
        // If a grab preview is running, the current stage pose is saved before deactivation. It is
        // put back on the new workspace and the grab is redone and committed, so the held
        // workspace stays where it was.
        bool grabbing = gesture.Phase == WorkspacePhase.Preview;
        var previousStageTransform = GetWorkspaceOffsetPose();
        DeactivateWorkspace();
        projection.Reset();
        projectionTarget = false;
        spaceIndex = newIndex;
        selected = null;
        sourcePicker = "";
        removePending = removeWorkspacePending = null;
        nextUi = 0;
        Project.ActiveWorkspaceId = Active.Id;
        RestoreWidgetScope(true);
        if (grabbing)
        {
            SetNormalGroupPose(previousStageTransform);
            gesture.DoubleGrab(SharedOptions.Follow);
            gesture.CommitPreview();
        }
    }

    void AddWorkspace()
    {
        _ = SharedOptions;
        RememberWidgetScope();
        EndPresetRename();
        ResetWorkspace();
        ResetWorkspacePickers();
        bool grabbing = gesture.Phase == WorkspacePhase.Preview;
        var previousStageTransform = GetWorkspaceOffsetPose();
        DeactivateWorkspace();
        projection.Reset();
        projectionTarget = false;
        int number = 1;
        while (Project.Workspaces.Any(item => item.Name == "Рабочая область " + number)) number++;
        var createdWorkspace = new Workspace { Name = "Рабочая область " + number, Gap = 0, StageMode = ResolveProviderSlot(Localization.UiStrings.vy(), false) };
        Project.Workspaces.Add(createdWorkspace);
        spaceIndex = Project.Workspaces.Count - 1;
        selected = null;
        Project.ActiveWorkspaceId = Active.Id;
        RestoreWidgetScope(true);
        if (grabbing)
        {
            SetNormalGroupPose(previousStageTransform);
            gesture.DoubleGrab(SharedOptions.Follow);
            gesture.CommitPreview();
        }
        // The workspace list shows six per page, so index 7 opens page 1.
        listPage = spaceIndex / 6;
        ShowNotice("Рабочая область создана");
    }

    void ReloadSources()
    {
        ReleasePress(true);
        FinishDrag();
        ReportSourceCounts();
        BeginSourcePicker("list");
    }

    void ReportSourceCounts()
    {
        // Bumps the source version, rescans the screens, clears recorded capture failures and
        // resets the capture timer. The notice counts frames (Window == 0) and window elements
        // separately.
        sourceVersion++;
        ReleasePress(true);
        ReconcileSources(ScreenCapturer2.GetScreens());
        captureFailures.Clear();
        nextCapture = 0;
        ShowNotice("Список обновлён: рамок " + Sources.Count(item => item.Window == 0) + ", элементов " + Sources.Count(item => item.Window != 0));
    }

    void HandleSourceClick(CaptureSource item)
    {
        // Outside the "all" picker, a click adds a new window and jumps the list to the page
        // holding the last window. In "all" mode it reassigns the selected window's source, but
        // only if that window is unlocked, has no frame source, or has a recorded capture failure.
        // The picker is closed in every case.
        if (sourcePicker != "all")
        {
            AddWindowFromSource(item);
            listPage = (Active.Windows.Count - 1) / 6;
        }
        else if (sourcePicker == "all" && selected is { } source && (!source.Locked || FindSourceWithFrame(source) is null || captureFailures.ContainsKey(source.SourceId))) RunWithPivot(() => AssignSource(source, item), source);
        EndSourcePicker();
    }

    void RemoveWindow(HubWindow w)
    {
        // Locked windows cannot be removed. The first call only marks the window as pending, and a
        // second call on the same window removes it.
        if (w.Locked) return;
        if (removePending != w.Id)
        {
            removePending = w.Id;
            nextUi = 0;
            return;
        }
        int index = Active.Windows.IndexOf(w);
        ReleasePress(true);
        RunWithPivot(() =>
        {
            ForgetWindowRecovery(w.Id);
            Active.Windows.Remove(w);
        }, null);
        // Keeps the selection at the same position. For example, removing index 2 of 3 selects the
        // new index 1, and removing the last window clears the selection.
        selected = Active.Windows.Count == 0 ? null : Active.Windows[Math.Clamp(index, 0, Active.Windows.Count - 1)];
        removePending = null;
        nextUi = 0;
    }

    void ToggleKeyboard(bool canvas)
    {
        if (canvas)
        {
            BeginPresetRename();
            return;
        }
        // The desktop keyboard opens only when the settings overlay exists and no rename or
        // desktop keyboard session is already open. Text is limited to 1024 characters.
        if (settings is null || renameWorkspace is not null || keyboardForDesktop) return;
        ReleasePress(true);
        var result = OpenVR.Overlay.ShowKeyboardForOverlay(settings.Handle, 0, 0, 0, canvas ? "Workspace name" : "Desktop text", (uint)(canvas ? 48 : 1024), canvas ? Active.Name : "", 0);
        if (result != EVROverlayError.None) ShowNotice("Не удалось открыть клавиатуру \"" + result);
        else if (canvas) renameWorkspace = Active.Id;
        else keyboardForDesktop = true;
    }

    /// <summary>
    /// The result is used for whichever session is open. A rename ignores text that is blank after
    /// trimming and cuts it to 48 characters. Desktop typing happens only while desktop input is
    /// enabled, and a pause request goes to HandleInputDenied. Both session flags are reset in
    /// every case.
    /// </summary>
    void ApplyKeyboardText(string text)
    {
        if (renameWorkspace is { } id)
        {
            var target = Project.Workspaces.FirstOrDefault(item => item.Id == id);
            string name = text.Trim();
            if (target is not null && name.Length > 0)
            {
                target.Name = name[..Math.Min(48, name.Length)];
                nextUi = 0;
            }
        }
        else if (keyboardForDesktop && Project.DesktopInputEnabled)
        {
            try
            {
                desktopInput.TypeText(text);
            }
            catch (PauseRequestException ex)
            {
                HandleInputDenied(ex, -1);
            }
        }
        renameWorkspace = null;
        keyboardForDesktop = false;
    }

    /// <summary>
    /// Nothing is saved in practice mode or when saving is disabled.
    /// </summary>
    void SaveProject()
    {
        if (isPractice || !canSave) return;
        if (persistence is not null)
        {
            string persistedSnapshot = SerializeProject();
            // With a persistence queue, a snapshot that matches the saved one, with nothing
            // pending and the file present, is skipped. A snapshot equal to the pending one is not
            // queued twice.
            if (persistedSnapshot == savedSnapshot && pendingSaveSnapshot is null && File.Exists(config)) return;
            if (persistedSnapshot != pendingSaveSnapshot)
            {
                persistence.Enqueue(config, persistedSnapshot);
                pendingSaveSnapshot = persistedSnapshot;
            }
            return;
        }
        string snapshot = SerializeProject();
        // The synchronous path writes the file, records the snapshot for Dirty, marks the
        // checkpoint and then deletes the ".v2backup" file if it exists.
        if (snapshot == savedSnapshot && File.Exists(config)) return;
        ProjectStore.Save(config, Project);
        savedSnapshot = snapshot;
        checkpoint.MarkPersisted(savedSnapshot);
        if (File.Exists(config + ".v2backup")) File.Delete(config + ".v2backup");
    }

    public void TrySaveProject()
    {
        try
        {
            SaveProject();
        }
        catch (Exception ex)
        {
            log(ex.ToString());
            ShowNotice("Не удалось сохранить");
        }
    }

    internal BitmapSource GetSettingsBitmap() => BuildSettingsView();

    /// <summary>
    /// Swaps the page and picker state in only to render one bitmap. The finally block puts both
    /// back even if rendering throws.
    /// </summary>
    internal BitmapSource RenderPage(int targetPage, bool targetSourcePicker = false)
    {
        int oldPage = page;
        string oldSourcePicker = sourcePicker;
        try
        {
            page = targetPage;
            sourcePicker = targetSourcePicker ? "all" : "";
            return GetSettingsBitmap();
        }
        finally
        {
            page = oldPage;
            sourcePicker = oldSourcePicker;
        }
    }

    BitmapSource? lastSettingsRaster => lastSettingsScene?.RenderBitmap(null);

    /// <summary>
    /// A 1×1 Bgra32 bitmap with a stride of 4 bytes, one pixel. Freezing makes it read-only, so WPF
    /// can share it across threads.
    /// </summary>
    static BitmapSource CreateBlankBitmap()
    {
        var result = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// The hit list is passed as it stands, while the reorder regions and cards are wrapped in new
    /// collections.
    /// </summary>
    LayoutSnapshot CaptureLayoutSnapshot() => new(settingsHits, new(settingsReorderRegions), new(layoutCards), layoutMapScale, layoutMapOrigin, settingsLayoutOffsetY, settingsLayoutVisible, settingsPositionVisible, presetListViewport, layoutArea, settingsContentViewport, settingsMainTrack, componentScrollMax, settingsPresetRegion, settingsScreenRegion, workspacePopupRegion, workspaceSelectPopup, settingsNavRegion, configurationRegion);

    void ApplyLayoutSnapshot(LayoutSnapshot frame)
    {
        settingsHits = frame.Hits;
        settingsReorderRegions = new(frame.ReorderRegions);
        // The card dictionary is refilled in place rather than replaced, so other references to
        // layoutCards see the restored cards.
        layoutCards.Clear();
        foreach (var card in frame.Cards) layoutCards[card.Key] = card.Value;
        layoutMapScale = frame.Scale;
        layoutMapOrigin = frame.Origin;
        settingsLayoutOffsetY = frame.Offset;
        settingsLayoutVisible = frame.Layout;
        settingsPositionVisible = frame.Position;
        presetListViewport = frame.Presets;
        layoutArea = frame.LayoutArea;
        settingsContentViewport = frame.Viewport;
        settingsMainTrack = frame.Track;
        componentScrollMax = frame.ScrollMax;
        settingsPresetRegion = frame.PresetRegion;
        settingsScreenRegion = frame.ScreenRegion;
        workspacePopupRegion = frame.PopupRegion;
        workspaceSelectPopup = frame.Popup;
        settingsNavRegion = frame.NavRegion;
        configurationRegion = frame.ConfigurationRegion;
    }

    /// <summary>
    /// Adds a resolver modifier that gives nullable bool type info empty PolymorphismOptions when
    /// it has none and its kind is None or Object.
    /// </summary>
    static JsonSerializerOptions CreateJsonOptions()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(x =>
        {
            if (x.Type == typeof(bool?) && x.PolymorphismOptions is null && x.Kind is JsonTypeInfoKind.None or JsonTypeInfoKind.Object) x.PolymorphismOptions = new();
        });
        return new() { TypeInfoResolver = resolver };
    }
}
