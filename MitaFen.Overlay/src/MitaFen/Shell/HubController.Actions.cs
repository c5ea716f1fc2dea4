/*
 * Partial of the hub controller that holds small action handlers and helpers: menu and layout
 * resets, scale and opacity presets, settings raster requests, easing math, widget menu state
 * switches and hit tests. Most handlers only forward to other controller members, and several
 * share the same fields, such as nextUi, presetScrollPixels and the widget menu flags. The three
 * widget menu methods each return the scroll to the top and set widgetMenuDirty after changing
 * their flags.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using Widgets;
using static Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private void ResetMenus()
    {
        // The comparison is taken before ShowPage(0) runs, so the new workspaceMenu value depends
        // on its value on entry: if it matched nC() it becomes Bx(), otherwise nC().
        bool navigated = workspaceMenu == nC();
        ShowPage(0);
        workspaceMenu = navigated ? Bx() : nC();
        sourcePicker = Bx();
        nextUi = 0d;
    }

    private bool IsActiveWorkspace(Workspace workspace) => workspace.Id == Project.ActiveWorkspaceId;
    private bool MatchesActiveWorkspace(Workspace workspace) => workspace.Id == Project.ActiveWorkspaceId;
    private int GetBatteryPageCount() => BatteryPageCount;
    private int GetWristBatteryPage() => wristBatteryPage;
    private void ShowWristPanel() => HideAllPanels();
    private void CloseDetail() => SetDetailOpen(false);

    /// <summary>
    /// The three presets pass a factor to FitSelectedWindow, and ResetScale passes 0 rather than 1.
    /// </summary>
    private void SetScaleSmall() => FitSelectedWindow(0.9);
    private void ResetScale() => FitSelectedWindow(0d);
    private void SetScaleLarge() => FitSelectedWindow(1.1);
    /// <summary>
    /// Has an effect only when the selection is a HubWindow. Values are floored at 0.1 with no
    /// upper bound, so 0 becomes 0.1.
    /// </summary>
    private void SetSelectedOpacity(float value) { if (selected is HubWindow window) window.Opacity = Math.Max(.1, value); }
    private void RequestCompact() => RunWithPivot(CompactActiveWorkspace, null);
    private void CompactActiveWorkspace() => Active.Compact();

    internal static void AddActionItem(StackPanel2 panel, string label, Action action, bool enabled = true, bool divider = true)
    {
        // Wraps one enabled item in its own ActionGrid. The Divider is added after the grid, so it
        // sits below the item.
        panel.AddChild(new ActionGrid(new ActionItem[] { new(label, action, false, enabled, false, Bx()) }, int.MaxValue, true));
        if (divider) panel.AddChild(new Divider());
    }

    internal static void AddActions(StackPanel2 panel, params ActionItem[] actions) => panel.AddChild(new ActionGrid(actions, int.MaxValue, true));

    private void ShowNotice() => BeginSourcePicker(yq());
    private void ShowWarningNotice() => BeginSourcePicker(yq());

    private bool IsWindowVisibleInHub(HubWindow window) => window.Visible && HasVisibleArea(window);
    private bool IsPresentedVisible(HubWindow window) => Active.Presents(window) && HasVisibleArea(window);

    private void ResetLayout()
    {
        // The new workspace is added before ActivateWorkspace runs, then presetScrollPixels is set
        // to double.MaxValue.
        AddWorkspace();
        ActivateWorkspace();
        presetScrollPixels = double.MaxValue;
        nextUi = 0d;
    }

    private void ResetScrollState()
    {
        Duplicate();
        presetScrollPixels = double.MaxValue;
        nextUi = 0d;
    }

    private BitmapSource RequestSettingsRaster(LayeredSurface surface)
    {
        // The worker is created on the first call and reused after that. The job is kept in
        // settingsRasterJob, but the method returns emptySettingsRaster at once instead of the
        // job's result. A null settings object sends version 0.
        settingsRasterWorker ??= new();
        settingsRasterJob = settingsRasterWorker.RenderScene(SettingsWindow(), surface, settings?.UiVersion ?? 0L, false);
        return emptySettingsRaster;
    }

    private MessageRecord BuildSettingsMenu() => new(LocalizationManager.Lookup("Profile"), LocalizationManager.Lookup("Select to apply"), new ActionItem[] { new(LocalizationManager.Lookup("Save profile"), static () => { }, false, true, false, Bx()),
        new(LocalizationManager.Lookup("Import updated gestures"), ShowSettingsPanel, false, true, false, Bx()) });

    private void ShowSettingsPanel() => ApplySingleHandMode(true);
    private int ToWindowBit(HubWindow window) => IsCaptureCandidate(window) ? 1 : 0;

    private bool IsStageWindow(HubWindow window)
    {
        // Returns false for windows the active workspace does not present, and also when it has no
        // stage window id.
        if (!Active.Presents(window)) return false;
        Guid? stageId = Active.StageWindowId;
        return stageId.HasValue && window.Id == stageId.GetValueOrDefault();
    }

    /// <summary>
    /// Maps value onto 0..1 within from..to. For example, 5 in 0..10 gives 0.5, and 15 gives 1.5,
    /// which is clamped to 1. The span is floored at 0.0001, so equal or reversed bounds avoid
    /// dividing by zero and clamp to 0 or 1.
    /// </summary>
    internal static double Normalize(double value, double from, double to) => Math.Clamp((value - from) / Math.Max(0.0001, to - from), 0d, 1d);

    internal static double EaseOutCubic(double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        // At t = 0.5 this gives 1 - 0.125 = 0.875, so the curve moves fast early and slows toward
        // 1.
        return 1d - Math.Pow(1d - t, 3d);
    }

    internal static double SmoothStep(double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        // At t = 0.25 this gives 0.0625 * 2.5 = 0.15625, and t = 0.5 gives exactly 0.5.
        return t * t * (3d - 2d * t);
    }

    private string BuildDefinitionKey(KeyLabel entry) => entry.Key + aSW() + entry.Label + Ke() + (FindHandPanel(entry.Key) is null ? apH() : so());

    private bool CanOpenPanel(string key) => key != Dialog() && IsWindowOpen(key);

    private bool IsOpenAndAvailable(KeyValuePair<string, WidgetView> entry) => entry.Value.Open && IsWidgetAvailable(entry.Value.Definition);
    private bool HasOpenDefinition(KeyValuePair<string, WidgetView> entry) => IsWidgetAvailable(entry.Value.Definition);

    /// <summary>
    /// The width is the measured text plus 42 plus half the small gap. For example, text 100 with
    /// gap 8 gives 146. It is raised to CompactControlWidth, but the outer Min lets maxWidth win
    /// even below that.
    /// </summary>
    internal static double MeasureButtonWidth(HudPainter painter, double maxWidth, string label) =>
        Math.Min(maxWidth, Math.Max(painter.CompactControlWidth, painter.MeasureTextWidth(label, OpacityPaddingX, true) + 42d + painter.Metrics.SmallGap / 2d));

    /// <summary>
    /// A key with no entry in panelDocks.Links gets the default link value.
    /// </summary>
    private PanelLayoutShape CreatePanelLayout(KeyValuePair<string, DockPanelState> entry) =>
        new(entry.Key, entry.Value.Width, entry.Value.Height, entry.Value.Visible, panelDocks.Links.GetValueOrDefault(entry.Key), FindHandPanel(entry.Key));

    private bool IsMissingWindowTarget(string target)
    {
        Guid id = default;
        // Counts as missing when the target does not parse to an id, or when the id is not among
        // the active workspace's content windows.
        return !WindowTarget.TryId(target, aKo(), out id) || !Active.ContentWindows.ContainsKey(id);
    }

    /// <summary>
    /// hoverUv is scaled by the action bar size into pixel coordinates before the hit test.
    /// </summary>
    private bool IsHoverOverBounds(HitRegion region) => region.Bounds.Contains(new Point(hoverUv.X * ActionBarWidth, hoverUv.Y * ActionBarHeight));

    private void UpdateBottomBar(float value)
    {
        bottomBar.Expand(FrameTime);
        waitForRelease[0] = waitForRelease[1] = true;
        nextAccessories = 0d;
    }

    /// <summary>
    /// The conditions short-circuit, so FindHitTarget runs only for a valid, bound state with aim
    /// available. A null hit yields false.
    /// </summary>
    private bool HasMatchingAimKind(ControllerState state) => state.Valid && state.Bound && state.AimAvailable && FindHitTarget(state, null)?.Kind == KeyboardWindow();

    private string GetWindowLabel(HubWindow window) => GetWindowDisplayRect(window).ToString();

    private void AwaitTask(Task<PerformanceSample> task)
    {
        // Reading Exception on a faulted task marks its exception as observed. wristSampler is
        // disposed whether the task faulted or not.
        if (task.IsFaulted) _ = task.Exception;
        wristSampler.Dispose();
    }

    private void ShowWidgetMenu() => ToggleWindow(WidgetMenu());

    private void ResetWidgetMenu()
    {
        widgetCreating = widgetFunctionMenu = false;
        widgetMenuView.Scroll = 0d;
        widgetMenuDirty = true;
    }

    private void ShowWidgetFunctionMenu()
    {
        widgetFunctionMenu = true;
        widgetMenuView.Scroll = 0d;
        widgetMenuDirty = true;
    }

    private void ShowWidgetCreateMenu()
    {
        widgetCreating = true;
        widgetMenuView.Scroll = 0d;
        widgetMenuDirty = true;
    }

    /// <summary>
    /// A readonly record struct, so two values are equal only when all nine fields match.
    /// </summary>
    private readonly record struct PendingWindowInfo(int Width, int Height, bool Thumbnail, string Source, string StableSource, string Reason, string Title,
            ThemeDefinition Theme, long Language);

    private sealed class RecoveryOwner
    {
        internal double RefreshAt;
        internal PendingWindowInfo? Published;
        internal string Reason = Bx();
    }

    private sealed partial record SurfaceContact(ExtensionViewTarget Target, HitRegion Hit, OverlaySurface Surface, Vector2 Point);
}
