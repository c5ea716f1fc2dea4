/*
 * Builds parts of the main window in code: the configuration-history card with its revision list
 * and action buttons, plus shared helpers for section cards, button rows, info rows and navigation
 * buttons. BuildConfigurationCard creates the card's controls and stores them in fields.
 * ShowConfigurationHistory then fills the list from a PresetConfigurationReply, and
 * RefreshConfigurationButtons recomputes which controls are enabled from configurationBusy, the
 * loaded history and the current selection. The navigation helpers record their buttons, icons and
 * labels in the desktopNavigation, desktopNavItems and settingsCategoryTabs dictionaries, so that
 * NavigatePage and ShowSettingsCategory can restyle them later without keeping other references.
 */
using System.Linq;
using Localization;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.UpdateCore;

namespace App;

internal sealed partial class MainWindow : global::Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// The configuration fields below stay null until BuildConfigurationCard runs, and
    /// RefreshConfigurationButtons does nothing while the list, restore or checkpoint button is
    /// still null.
    /// </summary>
    private global::System.Windows.Controls.ListBox? configurationRevisions;
    private global::System.Windows.Controls.Button? configurationRestore;
    private global::System.Windows.Controls.Button? configurationCheckpoint;
    private global::System.Windows.Controls.Button? configurationCancel;
    private global::System.Windows.Controls.TextBlock? configurationStatus;
    private global::System.Windows.Controls.TextBlock? configurationDetails;
    /// <summary>
    /// The reply most recently passed to ShowConfigurationHistory. While it is null, both restore
    /// and checkpoint stay disabled.
    /// </summary>
    private global::App.PresetConfigurationReply? configurationHistory;
    private global::System.Windows.FrameworkElement? configurationHistoryCard;
    /// <summary>
    /// When true, RefreshConfigurationButtons disables the revision list, cancel, restore and
    /// checkpoint together.
    /// </summary>
    private bool configurationBusy;
    /// <summary>
    /// Set back to false every time a new history is shown.
    /// </summary>
    private bool configurationConfirmed;
    /// <summary>
    /// These dictionaries are keyed by the page, button or category name string, so registering the
    /// same name again replaces the earlier entry.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<string, global::System.Windows.FrameworkElement> desktopPages;
    private readonly global::System.Collections.Generic.Dictionary<string, global::Wpf.Ui.Controls.Button> desktopNavigation;
    /// <summary>
    /// For desktop navigation items, the Row slot holds the selection bar Border built in
    /// CreateDesktopNavButton, not the whole row.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<string, (global::System.Windows.Controls.Border Row, global::System.Windows.Controls.TextBlock Icon, global::System.Windows.Controls.TextBlock Label)> desktopNavItems;
    private readonly global::System.Collections.Generic.Dictionary<string, global::System.Windows.Controls.StackPanel> settingsCategories;
    /// <summary>
    /// Holds each settings tab's button, icon and title, in the order given by the out values of
    /// CreateNavTabButton.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<string, (global::Wpf.Ui.Controls.Button, global::System.Windows.Controls.TextBlock, global::System.Windows.Controls.TextBlock)> settingsCategoryTabs;
    /// <summary>
    /// The currently shown settings category key, compared in ShowSettingsCategory to tell a real
    /// change from a reselect.
    /// </summary>
    private string? settingsCategory;
    private global::System.Windows.Controls.TextBlock? desktopHeading;
    private global::System.Windows.Controls.TextBlock? desktopDescription;
    private global::System.Windows.Controls.TextBlock? workspaceSummary;
    private string? desktopPage;
    private global::System.Windows.Controls.Border? overviewVersionBadge;
    /// <summary>
    /// Collects the caption text blocks from CreateCaptionText and every desktop navigation button.
    /// Because it is a HashSet of objects, adding the same element twice keeps a single entry.
    /// </summary>
    private readonly global::System.Collections.Generic.HashSet<global::System.Windows.DependencyObject> dynamicDesktopCaptions;
    private global::System.Windows.Controls.TextBlock? screenSummary;
    private global::System.Windows.Controls.TextBlock? widgetCount;
    private readonly global::System.Windows.Controls.StackPanel widgetSummaryRows;
    private global::MitaFen.Core.WidgetConfiguration? desktopWidgets;
    private int desktopWidgetRevision;
    private int desktopWidgetLanguage;
    private bool loadingDesktopWidgets;
    private readonly global::System.Windows.Controls.Border widgetPageHost;
    private readonly global::System.Windows.Controls.Border widgetHeaderActionsHost;
    private global::System.Windows.Controls.TextBlock? widgetLoadMessage;
    private global::System.Windows.Controls.Button? widgetRetry;
    private double nextDesktopWidgetRetry;
    private bool isSidebarCollapsed;
    private global::System.Windows.Controls.Border? sidebarBg;
    private global::System.Windows.Controls.ColumnDefinition? sidebarCol;
    private global::System.Windows.Controls.DockPanel? sidebarPanel;
    private global::Wpf.Ui.Controls.Button? navToggleBtn;
    private global::System.Windows.Controls.TextBlock? navToggleIcon;
    private global::System.Windows.Controls.TextBlock? navToggleLabel;
    private global::System.Windows.Controls.StackPanel? statusBadgesRow;
    private global::System.Windows.Controls.Border? identityBadge;
    private global::System.Windows.Controls.Border? modeBadge;
    private global::System.Windows.Controls.TextBlock? identityBadgeText;
    private global::System.Windows.Controls.TextBlock? modeBadgeText;
    private global::Wpf.Ui.Controls.Button? hideBtn;
    private global::Wpf.Ui.Controls.Button? exitBtn;
    private global::System.Windows.Controls.TextBlock? hideBtnIcon;
    private global::System.Windows.Controls.TextBlock? hideBtnLabel;
    private global::System.Windows.Controls.TextBlock? exitBtnIcon;
    private global::System.Windows.Controls.TextBlock? exitBtnLabel;
    private global::System.Windows.Controls.ComboBox? languageCombo;
    private global::System.Windows.Controls.ComboBoxItem? languageAutoItem;
    private bool syncingLanguageCombo;
    private string? pendingLanguageCode;
    private global::System.Windows.Threading.DispatcherTimer? sidebarAnimTimer;
    private global::System.Action? updateStartupEntryUi;
    private bool desktopSleeping;
    private global::App.ExtensionListPanel? extensionManager;
    private readonly global::System.Collections.Generic.Dictionary<string, global::MitaFen.Extensions.ExtensionFormState> extensionDrafts;
    private readonly global::System.Collections.Generic.List<HostCaption> hostCaptions;
    private int hostLanguageRevision;
    private string? lastHostStatus;
    private string? lastWorkspaceSummary;
    private readonly global::System.Windows.Threading.DispatcherTimer hostTimer;
    private readonly global::System.Text.StringBuilder hostLog;
    private string? hostDetail;
    private readonly global::MitaFen.Core.ThemeDefinition hostTheme;
    private global::App.AppSettings? hostPreferences;
    private string? savedHostPreferences;
    private readonly string hostPreferencesPath;
    private global::System.Windows.Forms.NotifyIcon? tray;
    private global::System.Drawing.Icon? trayAppIcon;
    private bool exiting;
    private bool hostReview;
    private global::System.Threading.EventWaitHandle? updateExitSignal;
    private global::App.ExtensionManagerPanel? widgetManager;
    private global::System.Windows.Controls.Button? serviceButton;
    private global::System.Windows.Controls.Button? workspaceButton;
    private global::System.Windows.Controls.TextBlock? workspaceText;
    private global::System.Windows.Controls.TextBlock? detailText;
    private global::System.Windows.Controls.Expander? logExpander;
    private global::System.Windows.Controls.Border? statusDot;
    private global::System.Windows.Controls.Border? statusBadge;
    private global::System.Windows.Controls.TextBlock? statusBadgeText;
    private readonly global::System.Collections.Generic.List<global::System.Windows.Controls.Button> connectedActions;
    private bool exitRequested;
    private string? exitError;
    private bool openingWidgets;
    private global::System.Windows.Controls.Border? updateNotice;
    private global::System.Windows.Controls.TextBlock? updateNoticeText;
    private global::System.Windows.Controls.TextBlock? updateSettingText;
    private global::MitaFen.UpdateCore.AvailableUpdate? availableUpdate;
    private bool checkingUpdate;
    private global::System.DateTime nextUpdateCheck;
    private readonly global::System.Threading.CancellationTokenSource updateStop;
    private global::MitaFen.UpdateCore.UpdateShutdownServer? desktopUpdateServer;

    private readonly global::App.Host.HostService service;
    private bool startupAttempted;
    private readonly bool diagnostic;
    /// <summary>
    /// Its elapsed milliseconds are the timestamps passed to each action button's IntervalGate.
    /// </summary>
    private readonly global::System.Diagnostics.Stopwatch connectionClock;
    private readonly global::System.Windows.Controls.TextBlock status;
    private readonly global::System.Windows.Controls.TextBox log;
    private global::Launcher.DiagnosticsLogger debugLogs;
    private const string DebugLoggingDisabled = "调试日志已关闭，正常运行不写日志。排查问题时请先开启，再复现问题。";
    private global::System.Windows.Controls.TextBlock? debugStatus;
    private global::Wpf.Ui.Controls.ToggleSwitch? debugToggle;
    private bool applyingRemoteDebug;
    private double nextDebugSnapshot;
    private double nextMemorySnapshot;
    private double nextRecentMemory;
    private string lastDebugState = string.Empty;

    private global::App.Host.PresetListPanel presetManager;

    private void BuildConfigurationCard(global::System.Windows.Controls.StackPanel parent)
    {
        // The parent panel is itself used as the card, so the history card field points at the
        // panel the caller supplied.
        var configurationCard = parent;
        configurationHistoryCard = configurationCard;
        configurationRevisions = new global::System.Windows.Controls.ListBox(); configurationRevisions.MinHeight = 100; configurationRevisions.MaxHeight = 260; configurationRevisions.Margin = new global::System.Windows.Thickness(0, 0, 0, 10); configurationRevisions.HorizontalContentAlignment = global::System.Windows.HorizontalAlignment.Stretch;
        // Gives the list an accessible name through the localizer, because it has no visible label
        // of its own.
        global::System.Windows.Automation.AutomationProperties.SetName(configurationRevisions, global::Launcher.Localizer.Translate(UiStrings.dt()));
        configurationRevisions.SelectionChanged += OnRevisionSelectionChanged;
        configurationCard.Children.Add(configurationRevisions);
        configurationDetails = global::App.ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, true);
        configurationCard.Children.Add(configurationDetails);
        configurationStatus = global::App.ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, true); configurationStatus.Margin = new global::System.Windows.Thickness(0, 8, 0, 12);
        configurationCard.Children.Add(configurationStatus);
        // Both handlers start their async work without awaiting, so the click handler returns at
        // once.
        configurationCheckpoint = CreateActionButton(UiStrings.dU(), () => _ = RefreshConfigurationHistoryAsync(), false);
        configurationRestore = CreateActionButton(UiStrings.du(), () => _ = RestoreConfigurationAsync(), false);
        // Cancel starts collapsed, and ShowConfigurationHistory collapses it again on every
        // refresh.
        configurationCancel = CreateActionButton(UiStrings.dV(), ResetConfigurationSelection, false); configurationCancel.Visibility = global::System.Windows.Visibility.Collapsed;
        // The button that calls LoadConfigurationHistoryAsync is never stored in a field, so
        // RefreshConfigurationButtons never enables or disables it. Buttons appear in the order
        // checkpoint, load, restore, cancel.
        AddButtonRow(configurationCard, configurationCheckpoint, CreateActionButton(UiStrings.dv(), () => _ = LoadConfigurationHistoryAsync(), false), configurationRestore, configurationCancel);
        // Must come after all the fields above are assigned, or the early return inside would skip
        // it. On a first build with no history, this leaves restore and checkpoint disabled.
        RefreshConfigurationButtons();
    }

    private void RefreshConfigurationButtons()
    {
        // Cancel is optional here and is checked on its own below.
        if (configurationRevisions is null || configurationRestore is null || configurationCheckpoint is null) return;
        configurationRevisions.IsEnabled = !configurationBusy; if (configurationCancel is not null) configurationCancel.IsEnabled = !configurationBusy;
        // Restore needs every condition together. For example, if the list selects a revision
        // whose Available is false, restore stays disabled even when nothing is busy and a history
        // is loaded.
        configurationRestore.IsEnabled = !configurationBusy && configurationHistory is not null && configurationRevisions.SelectedItem is global::System.Windows.Controls.ListBoxItem item && item.Tag is global::MitaFen.Core.ConfigurationRevision revision && revision.Available;
        // A null history makes HasCurrent count as false through the ?? fallback.
        configurationCheckpoint.IsEnabled = !configurationBusy && (configurationHistory?.HasCurrent ?? false);
    }
    
    private void ShowConfigurationHistory(global::App.PresetConfigurationReply history)
    {
        if (configurationRevisions is null) return;
        // The selected revision is captured before Items.Clear, because clearing drops the
        // selection. Clearing and the reselection below also raise SelectionChanged, so
        // OnRevisionSelectionChanged runs during this rebuild.
        var selectedRevision = (configurationRevisions.SelectedItem as global::System.Windows.Controls.ListBoxItem)?.Tag as global::MitaFen.Core.ConfigurationRevision;
        configurationHistory = history;
        // The list is rebuilt from scratch on each call. Items are never merged.
        configurationRevisions.Items.Clear();
        // Any earlier confirmation is dropped whenever a new history arrives.
        configurationConfirmed = false;
        foreach (var revision in history.Revisions)
        {
            var date = revision.CreatedAt.ToLocalTime();
            // The creation time is converted to local time and formatted with the UiStrings.dW()
            // pattern. The separator and workspace name are appended only when the name is
            // non-empty.
            var text = date.ToString(UiStrings.dW()) + (revision.WorkspaceName.Length > 0 ? UiStrings.dw() + revision.WorkspaceName : UiStrings.Bx());
            // Unavailable revisions are disabled but still show their Error as a tooltip, because
            // ShowOnDisabled is turned on. Available ones get no tooltip.
            var item = new global::System.Windows.Controls.ListBoxItem { Content = text, Tag = revision, IsEnabled = revision.Available }; global::System.Windows.Controls.ToolTipService.SetShowOnDisabled(item, true); item.ToolTip = revision.Available ? null : revision.Error;
            configurationRevisions.Items.Add(item);
            // Reselects the revision with the same Id, if it is still present. Setting
            // SelectedItem works even on a disabled item, so a revision that has become
            // unavailable can stay selected, which then keeps restore disabled.
            if (revision.Id == selectedRevision?.Id) configurationRevisions.SelectedItem = item;
        }
        // If nothing was reselected, the first available revision is chosen. When none is
        // available, FirstOrDefault yields null and the list is left with no selection.
        if (configurationRevisions.SelectedItem is null) configurationRevisions.SelectedItem = configurationRevisions.Items.OfType<global::System.Windows.Controls.ListBoxItem>().FirstOrDefault(item => (item.Tag as global::MitaFen.Core.ConfigurationRevision)?.Available == true);
        // Resets the restore button's caption to the translated UiStrings.du() text and its Tag to
        // a SourceRecord of the same value, whatever they held before.
        if (configurationRestore is not null) { configurationRestore.Content = global::Launcher.Localizer.Translate(UiStrings.du()); configurationRestore.Tag = new global::Launcher.SourceRecord(UiStrings.du()); }
        if (configurationCancel is not null) configurationCancel.Visibility = global::System.Windows.Visibility.Collapsed;
        // An error in the reply takes precedence. Otherwise an empty revision list shows the
        // translated UiStrings.dX() text, and any other case shows UiStrings.Bx().
        if (configurationStatus is not null) configurationStatus.Text = history.Error.Length > 0 ? history.Error : history.Revisions.Length == 0 ? global::Launcher.Localizer.Translate(UiStrings.dX()) : UiStrings.Bx();
        RefreshConfigurationButtons();
    }

    /// <summary>
    /// Creates a text block with the UiStrings.Bx() text and registers it in
    /// dynamicDesktopCaptions. The caller sets the real text later.
    /// </summary>
    private System.Windows.Controls.TextBlock CreateCaptionText(double fontSize = 13, bool muted = false)
    {
        var text = global::App.ThemeHelper.CreateTextBlock(UiStrings.Bx(), fontSize, muted);
        dynamicDesktopCaptions.Add(text);
        return text;
    }

    /// <summary>
    /// Every button made here runs its onClick only when its own IntervalGate allows the click.
    /// </summary>
    private global::System.Windows.Controls.Button CreateActionButton(string text, System.Action onClick, bool primary = false)
    {
        // 把按钮上的文字存着（同一种按钮在不同页出现可能文字不一样）。
        string label = text;
        var button = global::App.ThemeHelper.CreateButton(label, primary);
        // A new gate is created per button, so clicks on one button never affect another.
        var cooldown = new global::Launcher.IntervalGate();
        // The time passed to TryAcquire is connectionClock's elapsed milliseconds. When it returns
        // false, the click is ignored without any feedback.
        button.Click += (sender, e) => { if (cooldown.TryAcquire(connectionClock.Elapsed.TotalMilliseconds)) { onClick(); } };
        return button;
    }

    // settings 页里的分组卡片
    private static global::System.Windows.Controls.StackPanel AddSectionHeader(global::System.Windows.Controls.StackPanel parent, string headingText)
    {
        // Adds a heading to a new panel, wraps the panel in a card and appends the card to parent.
        // The caller receives the inner panel, so any content it adds lands inside the card below
        // the heading.
        var panel = new global::System.Windows.Controls.StackPanel();
        var heading = global::App.ThemeHelper.CreateTextBlock(headingText, 14.5, false); heading.FontWeight = global::System.Windows.FontWeights.SemiBold; heading.Margin = new global::System.Windows.Thickness(0, 0, 0, 12);
        panel.Children.Add(heading);
        parent.Children.Add(global::App.ThemeHelper.CreateCard(panel, null));
        return panel;
    }

    /// <summary>
    /// Buttons are placed in a WrapPanel, so they move to a new line when the row is too narrow. An
    /// empty params array still adds an empty row with its top margin.
    /// </summary>
    private static void AddButtonRow(global::System.Windows.Controls.Panel parent, params global::System.Windows.Controls.Button[] buttons)
    {
        var row = new global::System.Windows.Controls.WrapPanel { Margin = new global::System.Windows.Thickness(0, 12, 0, 0) };
        foreach (var button in buttons)
        {
            // Overwrites any margin the button already had.
            button.Margin = new global::System.Windows.Thickness(0, 0, 8, 6);
            row.Children.Add(button);
        }
        parent.Children.Add(row);
    }

    // 一行信息卡片：图标在左、标题+描述在右
    private static global::System.Windows.Controls.Border CreateInfoCard(string iconGlyph, string titleText, string descriptionText)
    {
        var row = new global::System.Windows.Controls.Border { Background = global::App.ThemeHelper.CreateFrozenBrush(UiStrings.dh()), BorderBrush = global::App.ThemeHelper.CreateFrozenBrush(UiStrings.dI()), BorderThickness = new global::System.Windows.Thickness(1), CornerRadius = new global::System.Windows.CornerRadius(6), Padding = new global::System.Windows.Thickness(12, 10, 12, 10) };
        // Named grid but it is a DockPanel. The icon is docked left, and the text stack, added
        // last, fills the rest because LastChildFill defaults to true.
        var grid = new global::System.Windows.Controls.DockPanel();
        var icon = global::App.ThemeHelper.CreateIconText(iconGlyph, 18, null); icon.Foreground = global::App.ThemeHelper.CreateFrozenBrush(UiStrings.DD());
        icon.Margin = new global::System.Windows.Thickness(0, 0, 10, 0);
        global::System.Windows.Controls.DockPanel.SetDock(icon, global::System.Windows.Controls.Dock.Left);
        grid.Children.Add(icon);
        var text = new global::System.Windows.Controls.StackPanel();
        var title = global::App.ThemeHelper.CreateTextBlock(titleText, 13, false); title.FontWeight = global::System.Windows.FontWeights.SemiBold;
        text.Children.Add(title);
        var description = global::App.ThemeHelper.CreateTextBlock(descriptionText, 11.5, true); description.Margin = new global::System.Windows.Thickness(0, 2, 0, 0);
        text.Children.Add(description);
        grid.Children.Add(text);
        row.Child = grid;
        return row;
    }

    // 一行导航按钮：34 高，透明背景，选中态由外部改 Background 控制。
    // 图标在左、标题在右。选中态的颜色由调用方自己改，这里只负责构建结构
    private global::Wpf.Ui.Controls.Button CreateNavTabButton(string iconGlyph, string label, System.Action onClick, out global::System.Windows.Controls.TextBlock iconText, out global::System.Windows.Controls.TextBlock titleText)
    {
        // The cast back to the Wpf.Ui type holds because ThemeHelper.CreateButton yields that
        // type, which CreateDesktopNavButton also relies on. Going through CreateActionButton
        // gives each tab the same per-button click gate.
        var button = (global::Wpf.Ui.Controls.Button)CreateActionButton(label, onClick);
        button.MinHeight = 34; button.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Stretch; button.HorizontalContentAlignment = global::System.Windows.HorizontalAlignment.Stretch; button.Appearance = global::Wpf.Ui.Controls.ControlAppearance.Transparent; button.Background = global::System.Windows.Media.Brushes.Transparent; button.BorderBrush = global::System.Windows.Media.Brushes.Transparent; button.Padding = new global::System.Windows.Thickness(0); button.CornerRadius = new global::System.Windows.CornerRadius(5);
        var grid = new global::System.Windows.Controls.StackPanel { Orientation = global::System.Windows.Controls.Orientation.Horizontal, Margin = new global::System.Windows.Thickness(12, 0, 12, 0), VerticalAlignment = global::System.Windows.VerticalAlignment.Center };
        var icon = global::App.ThemeHelper.CreateIconText(iconGlyph, 15, UiStrings.dF()); icon.Margin = new global::System.Windows.Thickness(0, 0, 10, 0);
        grid.Children.Add(icon);
        var title = global::App.ThemeHelper.CreateTextBlock(label, 12.5, false); title.Foreground = global::App.ThemeHelper.CreateFrozenBrush(UiStrings.dx()); grid.Children.Add(title);
        // Replacing Content means the visible label is the title text block built here, not the
        // text the button was created with.
        button.Content = grid;
        // The icon and title are handed back so the caller can store them, for example in
        // settingsCategoryTabs, and recolor them on selection.
        iconText = icon; titleText = title;
        return button;
    }

    // 左侧导航列表里的一项：图标 + 名称，选中时左侧显示竖条。
    // 这个按钮自己什么也不存，"选中"状态（竖条 Visibility、文字颜色）由页面级别的 desktopNavItems 记录，由调用方切换。
    private global::Wpf.Ui.Controls.Button CreateDesktopNavButton(string buttonName, string iconGlyph)
    {
        // Unlike CreateActionButton, this button is built directly, so its clicks have no
        // IntervalGate and call NavigatePage on every click.
        string name = buttonName;
        var button = global::App.ThemeHelper.CreateButton(name, false);
        button.MinHeight = 36; button.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Stretch; button.HorizontalContentAlignment = global::System.Windows.HorizontalAlignment.Stretch;
        button.Margin = new global::System.Windows.Thickness(0, 0, 0, 2); button.Padding = new global::System.Windows.Thickness(0); button.CornerRadius = new global::System.Windows.CornerRadius(5);
        // The bar and the text share the grid's single cell. The bar is left-aligned and sits in
        // the 12-pixel left margin of the text.
        var grid = new global::System.Windows.Controls.Grid();
        // 选中时显示的竖条，默认折叠
        var bar = new global::System.Windows.Controls.Border { Width = 3, Height = 15, HorizontalAlignment = global::System.Windows.HorizontalAlignment.Left, VerticalAlignment = global::System.Windows.VerticalAlignment.Center, CornerRadius = new global::System.Windows.CornerRadius(1.5), Background = global::App.ThemeHelper.CreateFrozenBrush(UiStrings.DD()), Visibility = global::System.Windows.Visibility.Collapsed };
        grid.Children.Add(bar);
        var text = new global::System.Windows.Controls.StackPanel { Orientation = global::System.Windows.Controls.Orientation.Horizontal, Margin = new global::System.Windows.Thickness(12, 0, 12, 0), VerticalAlignment = global::System.Windows.VerticalAlignment.Center };
        var icon = global::App.ThemeHelper.CreateIconText(iconGlyph, 15, UiStrings.dF()); icon.Margin = new global::System.Windows.Thickness(0, 0, 12, 0);
        text.Children.Add(icon);
        var title = global::App.ThemeHelper.CreateTextBlock(name, 13, false); text.Children.Add(title);
        grid.Children.Add(text);
        button.Content = grid;
        button.Click += (sender, e) => NavigatePage(name);
        // Registering under a name already present replaces the earlier button and item in both
        // dictionaries.
        desktopNavigation[name] = button;
        // The button itself is added to the caption set alongside the text blocks from
        // CreateCaptionText.
        this.dynamicDesktopCaptions.Add(button);
        desktopNavItems[name] = (bar, icon, title);
        return button;
    }

    // 切换 settings 里的分类子页并改变分类栏的高亮样式。
    private void ShowSettingsCategory(string categoryKey, bool animate = true)
    {
        // An unknown key changes nothing: no field, panel or tab is touched.
        if (!settingsCategories.ContainsKey(categoryKey)) { return; }
        // Computed before settingsCategory is overwritten, because after the assignment the
        // comparison would always be false.
        bool annotatedAccountEditBaseTransition = settingsCategory != categoryKey;
        settingsCategory = categoryKey;
        // For the UiStrings.dY() category, history loading starts on every call, including
        // reselects, and is not awaited, so the switch does not wait for it.
        if (categoryKey == UiStrings.dY()) { _ = LoadConfigurationHistoryAsync(); }
        // Only the newly selected panel slides in, and only on a real change with animate true.
        // Reselecting the current category just reapplies visibility.
        foreach (var (category, panel) in settingsCategories) { bool selected = category == categoryKey; panel.Visibility = selected ? global::System.Windows.Visibility.Visible : global::System.Windows.Visibility.Collapsed; if (selected && annotatedAccountEditBaseTransition && animate) { global::App.ThemeHelper.SlideInVertical(panel, 8, 160); } }
        // Every tab is restyled, so only the tab whose key equals categoryKey looks selected. A tab
        // key with no category can never be selected, since unknown keys return above.
        foreach (var (category, typed) in settingsCategoryTabs)
        {
            var (button, icon, title) = typed;
            bool isSelected = category == categoryKey;
            button.Background = global::App.ThemeHelper.CreateFrozenBrush(isSelected ? UiStrings.dy() : UiStrings.dj());
            button.BorderBrush = global::App.ThemeHelper.CreateFrozenBrush(isSelected ? UiStrings.dL() : UiStrings.dj());
            icon.Foreground = global::App.ThemeHelper.CreateFrozenBrush(isSelected ? UiStrings.DD() : UiStrings.dF());
            title.Foreground = global::App.ThemeHelper.CreateFrozenBrush(isSelected ? UiStrings.DD() : UiStrings.dZ());
            title.FontWeight = isSelected ? global::System.Windows.FontWeights.SemiBold : global::System.Windows.FontWeights.Normal;
        }
    }

}
