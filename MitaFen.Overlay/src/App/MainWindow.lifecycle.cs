using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using App.Controls;
using App.Host;
using Desktop;
using Dispatch;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using MitaFen.Shell;
using FluentButton = Wpf.Ui.Controls.Button;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using Forms = System.Windows.Forms;
using ToggleSwitch = Wpf.Ui.Controls.ToggleSwitch;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// ActualWidth stays 0 until layout has run, so a positive width means the toggle has been
        /// measured and arranged.
        /// </summary>
        internal bool IsToggleRendered(ToggleSwitch toggle) => toggle.ActualWidth > 0d;

        /// <summary>
        /// The threshold is inclusive: 240 passes, 239.5 does not.
        /// </summary>
        internal bool IsListBoxWide(ListBox list) => list.ActualWidth >= 240d;

        internal bool IsTextBoxVisible(TextBox box) => box.IsVisible;

        internal bool IsTextBoxWide(TextBox box) => box.ActualWidth >= 80d;

        internal bool IsTextBoxShown(TextBox box) => box.IsVisible;

        internal bool IsTextBoxRoomy(TextBox box) => box.ActualWidth >= 80d;

        internal bool HasExpectedButtonText(Button button) => button.Content is string text && text == Localizer.Translate(UiStrings.Lp());

        internal string GetItemSource(HostCaption caption) => caption.Source;

        internal bool IsTypeWithNamePrefix(Type type) => type.Name.StartsWith(UiStrings.aso());

        internal bool IsWindowType(Type type) => typeof(Window).IsAssignableFrom(type);

        internal bool StartsWithBasePrefix(string value) => value.StartsWith(UiStrings.FailPrefix());

        internal bool IsPrimaryAutomationButton(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.asP();

        internal bool MatchesPrimaryAutomationId(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.asP();

        internal bool IsIdleWithoutError(ManagementPage page) => !page.IsBusy && page.LastError == null;

        internal bool IsTextEqualToExpected(TextBlock block) => block.Text == UiStrings.asp();

        internal bool MatchesAutomationIdQ(FrameworkElement element) => AutomationProperties.GetAutomationId(element) == UiStrings.asQ();

        internal bool IsNotBusy(ManagementPage page) => !page.IsBusy;

        internal bool MatchesAutomationIdLower(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.asq();

        internal bool HasNoLastError(ManagementPage page) => page.LastError == null;

        /// <summary>
        /// Ordinal prefix match. StartsWithBasePrefix and StartsWithBase test the same prefix with
        /// the culture-sensitive default.
        /// </summary>
        internal bool HasBasePrefixOrdinal(string value) => value.StartsWith(UiStrings.FailPrefix(), StringComparison.Ordinal);

        internal string? NoValue() => null;

        internal void ShowTimedNotice() => MainWindow.PumpFramesEvery(30);

        internal bool HasGsAutomationPrefix(Button button) => AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.gs(), StringComparison.Ordinal);

        internal bool HasAutomationPrefixR(Button button) => AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.asR()) || AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.asr());

        internal bool MatchesIdAutomation(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.id();

        internal bool IsKindEq(ExtensionListItem item) => item.Kind == UiStrings.eq();

        internal bool IsKindFo(ExtensionListItem item) => item.Kind == UiStrings.fo();

        internal bool HasJmAutomationId(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.jM();

        /// <summary>
        /// Throws if Tag is null or is not an ExtensionListItem.
        /// </summary>
        internal string GetTagKey(ListBoxItem item) => ((ExtensionListItem)item.Tag).Key;

        internal string GetKey(ExtensionListItem item) => item.Key;

        internal bool IsJmButton(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.jM();

        internal bool IsHqButton(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.hq();

        internal bool IsInlineUiChild(InlineUIContainer container) => container.Child is IconControl;

        internal bool HasInlineUiChild(InlineUIContainer container) => container.Child is IconControl;

        internal bool ContainsVhText(TextBlock block) => block.Text.Contains(LocalizationManager.Lookup(UiStrings.Vh()));

        internal bool IsIdOrHqButton(Button button)
        {
            string id = AutomationProperties.GetAutomationId(button);
            return id == UiStrings.id() || id == UiStrings.hq();
        }

        internal double GetRectTop(Rect bounds) => bounds.Top;

        internal double GetRectTopEdge(Rect bounds) => bounds.Top;

        internal bool ContainsVhTextAlt(TextBlock block) => block.Text.Contains(LocalizationManager.Lookup(UiStrings.Vh()));

        internal bool HasIhContent(Button button) => Equals(button.Content, Localizer.Translate(UiStrings.ih()));

        internal string GetInstanceName(ExtensionInstance instance) => instance.Name;

        internal bool HasLePrefix(CheckBox box) => AutomationProperties.GetAutomationId(box).StartsWith(UiStrings.le());

        internal bool IsFeatureDisabled(FeatureStatus status) => !status.Enabled;

        internal bool IsVisibleWithLyPrefix(TextBlock block) => block.IsVisible && AutomationProperties.GetAutomationId(block).StartsWith(UiStrings.ly());

        /// <summary>
        /// Needs both a width of at least 64 and non-empty text, so a 64-wide empty block fails.
        /// </summary>
        internal bool HasRoomForText(TextBlock block) => block.ActualWidth >= 64d && block.Text.Length > 0;

        /// <summary>
        /// Only visible buttons, text boxes, check boxes and combo boxes count. Every other element
        /// type returns false.
        /// </summary>
        internal bool IsVisibleInteractiveControl(FrameworkElement element) =>
            element.IsVisible && (element is Button || element is TextBox || element is CheckBox || element is ComboBox);

        internal bool HasMbPrefix(Button button) => AutomationProperties.GetAutomationId(button).StartsWith(UiStrings.MB(), StringComparison.Ordinal);

        internal bool IsEnabledHqButton(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.hQ() && button.IsEnabled;

        internal bool IsReadyForWork(ManagementPage page) => !page.IsBusy && page.LastError == null;

        internal bool HasFeatureId(FeatureContribution feature) => feature.Id == UiStrings.hG();

        /// <summary>
        /// Only contributions for the gF instance type are changed, to feature hG, through a copy
        /// made with "with". All others come back unchanged.
        /// </summary>
        internal InstanceTypeContribution ApplyDefaultFeature(InstanceTypeContribution contribution) =>
            contribution.Id != UiStrings.gF() ? contribution : contribution with { FeatureId = UiStrings.hG() };

        /// <summary>
        /// Same rule as for instance types, keyed on InstanceTypeId.
        /// </summary>
        internal WidgetContribution ApplyDefaultFeatureToWidget(WidgetContribution contribution) =>
            contribution.InstanceTypeId != UiStrings.gF() ? contribution : contribution with { FeatureId = UiStrings.hG() };

        /// <summary>
        /// Same rule as for instance types, keyed on InstanceTypeId.
        /// </summary>
        internal ActionContribution ApplyDefaultFeatureToAction(ActionContribution contribution) =>
            contribution.InstanceTypeId != UiStrings.gF() ? contribution : contribution with { FeatureId = UiStrings.hG() };

        internal bool IsInstanceNamed(ExtensionInstance instance) => instance.Name == UiStrings.hI();

        internal bool IsLbButton(Button button) => AutomationProperties.GetAutomationId(button) == UiStrings.LB();

        internal bool HasInstanceName(ExtensionInstance instance) => instance.Name == UiStrings.hi();

        internal Guid GetInstanceId(ExtensionInstance instance) => instance.Id;

        internal bool HasHnPrefix(ListBoxItem item) => AutomationProperties.GetAutomationId(item).StartsWith(UiStrings.HN());

        internal bool DiffersFromExpected(string value) => value != UiStrings.asS();

        internal bool HasNoInstanceType(ManagementPageContribution page) => page.InstanceTypeId == null;

        internal bool HasAssText(TextBlock block) => block.Text == Localizer.Translate(UiStrings.ass());

        internal bool IsPopupOpen(Popup popup) => popup.IsOpen;

        internal bool HasIhLabel(Button button) => button.Content as string == Localizer.Translate(UiStrings.ih());

        internal bool HasAsTText(TextBlock block) => block.Text == UiStrings.asT();

        internal bool IsIhLabelled(Button button) => button.Content as string == Localizer.Translate(UiStrings.ih());

        internal bool IsLiNode(UiNode node) => node.Type == UiStrings.LI();

        internal bool IsSubmitAction(UiNode node) => node.Type == UiStrings.LH() && node.Submit && node.ActionId != null;

        internal bool IsEnabledButton(Button button) => button.IsEnabled;

        internal bool HasGbPrefixOrdinal(string value) => value.StartsWith(UiStrings.FailPrefix(), StringComparison.Ordinal);

        internal bool HasFoLabel(Button button) => button.Content is string text && text == UiStrings.FO();

        internal bool HasFrLabel(Button button) => button.Content is string text && text == Localizer.Translate(UiStrings.Fr());

        internal bool HasEuLabel(Button button) => button.Content is string text && text == Localizer.Translate(UiStrings.eu());

        internal bool HasEVLabel(Button button) => button.Content is string text && text == Localizer.Translate(UiStrings.eV());

        internal bool StartsWithBase(string value) => value.StartsWith(UiStrings.FailPrefix());

        internal Task<Preset[]> LoadHostExtensionsAsync(WorkspaceCommand command) => MainWindow.GetOfflinePresets();

        internal int GetRevision() => LocalizationManager.Current.Revision;
    }

    /// <summary>
    /// Handlers for the window's session-end, closing and timer events. Owner must be set before
    /// any of them fires.
    /// </summary>
    private sealed class WindowEventHandlers
    {
        public MainWindow Owner = null!;
        public EventWaitHandle? wake;

        internal void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
        {
            // Set first so any Closing that follows is not turned into a hide. The timer stops
            // before the service is disposed, so a tick can't call into a disposed service.
            Owner.exiting = true;
            Owner.hostTimer.Stop();
            Owner.service.Dispose();
            Owner.debugLogs.Dispose();
            Owner.tray?.Dispose();
            Owner.trayAppIcon?.Dispose();
        }

        internal void OnClosing(object? sender, CancelEventArgs e)
        {
            // Closing turns into a hide only when the app isn't already exiting, close-to-tray is
            // on and the window can live in the tray. Diagnostic runs take this path only with
            // hostReview set. Every real exit must set exiting before Close, or it lands here and
            // is cancelled.
            if (!Owner.exiting && (!Owner.diagnostic || Owner.hostReview) && Owner.hostPreferences.CloseToTray && Owner.CanStartInTray)
            {
                e.Cancel = true;
                Owner.Hide();
                // The tray hint appears once. TrayHintShown is saved at once, so later sessions
                // skip it too. Diagnostic runs neither show nor record it.
                if (!Owner.diagnostic && !Owner.hostPreferences.TrayHintShown)
                {
                    Owner.tray?.ShowBalloonTip(2500, UiStrings.CL(), Localizer.Translate(UiStrings.ast()), Forms.ToolTipIcon.Info);
                    Owner.hostPreferences.TrayHintShown = true;
                    Owner.SavePreferences();
                }
                return;
            }

            // With a HudClient service, the close is still cancelled when not hiding to the tray,
            // and RequestExit takes over instead.
            if (!Owner.exiting && Owner.service is HudClient)
            {
                e.Cancel = true;
                Owner.RequestExit();
            }
        }

        internal void OnDisposeWidgets(object? sender, EventArgs e)
        {
            Owner.widgetManager?.Dispose();
        }

        internal void OnHostTick(object? sender, EventArgs e)
        {
            // WaitOne(0) polls without blocking the UI thread. An update exit closes for real
            // instead of hiding to the tray.
            if (Owner.updateExitSignal?.WaitOne(0) ?? false)
            {
                Owner.exiting = true;
                Owner.Close();
                return;
            }

            Owner.service.Connect();
            Owner.RefreshDebugState();
            if (wake?.WaitOne(0) ?? false)
                Owner.ShowWindow();
            // Status is refreshed only while the window is on screen and not minimized. Hidden or
            // minimized windows skip the work.
            if (Owner.IsVisible && Owner.WindowState != WindowState.Minimized)
                Owner.RefreshStatus();
        }
    }

    private sealed class WidgetBindingContext
    {
        public HudClient client = null!;
        public MainWindow Owner = null!;

        /// <summary>
        /// Forwards the operation and payload to the client unchanged.
        /// </summary>
        internal Task<OperationResult> RequestInstanceAsync(string operation, string payload) => client.SendAsync(operation, payload, 0);

        internal void ReloadAndRefresh()
        {
            Owner.NavigatePage(UiStrings.Er());
            Owner.ShowWindow();
        }

        internal void ApplyWidgetConfiguration(WidgetConfiguration configuration)
        {
            Owner.desktopWidgets = configuration;
            Owner.RefreshWidgetSummary();
        }
    }

    private sealed class TrayMenuHandlers
    {
        public MainWindow Owner = null!;
        public Dictionary<Forms.ToolStripItem, string> trayLabels = null!;
        public Forms.ToolStripItem workspace = null!;
        public Forms.ToolStripItem recover = null!;
        public Forms.ToolStripItem serviceItem = null!;

        internal void OnDashboardRequested(object? sender, EventArgs e) => Owner.ShowWindow();

        internal void OnWorkspaceAction(object? sender, EventArgs e) => Owner.service.ToggleWorkspace();

        internal void OnServiceToggle(object? sender, EventArgs e) => Owner.ToggleService();

        internal void OnExitRequested(object? sender, EventArgs e) => Owner.RequestExit();

        /// <summary>
        /// An async void handler has no caller to observe its exceptions, so every one is caught
        /// and logged here.
        /// </summary>
        internal async void OnConnectClickedAsync(object? sender, EventArgs e)
        {
            try
            {
                if (Owner.service is HudClient client)
                {
                    OperationResult result = await client.SendAsync(UiStrings.cE(), UiStrings.Bx(), 0);
                    if (!result.Ok)
                        Owner.AppendLog(result.Error);
                }
                else
                {
                    // Without a HudClient, the app restarts itself and then closes with exiting
                    // set.
                    await RestartCoordinator.RestartAsync();
                    Owner.exiting = true;
                    Owner.Close();
                }
            }
            catch (Exception error)
            {
                Owner.AppendLog(error.ToString());
            }
        }

        internal void OnSettingsRequested(object? sender, EventArgs e) => Owner.RequestExit();

        internal void OnTrayMenuOpening(object? sender, CancelEventArgs e)
        {
            // Labels are translated again each time the menu opens, so a language change shows
            // without rebuilding the menu.
            foreach (KeyValuePair<Forms.ToolStripItem, string> item in trayLabels)
                item.Key.Text = Localizer.Translate(item.Value);
            // Both items work only while the service reports a connection.
            workspace.Enabled = recover.Enabled = Owner.service.Status.Connected;
            workspace.Text = Localizer.Translate(Owner.service.Status.WorkspaceShown ? UiStrings.Fk() : UiStrings.Ch());
            serviceItem.Text = Localizer.Translate(Owner.service.Enabled ? UiStrings.Ci() : UiStrings.asE());
        }

        internal void OnTrayShowRequested(object? sender, EventArgs e) => Owner.ShowWindow();
    }

    private sealed class UpdateBarBuilder
    {
        public MainWindow Owner = null!;
        public bool development;

        internal void ToggleDevelopmentMode() => Owner.LaunchUpdater(!development);

        /// <summary>
        /// Does nothing when no update is available. Otherwise it stores that update's build ID as
        /// dismissed, saves, and refreshes the notice.
        /// </summary>
        internal void DismissAvailableUpdate()
        {
            if (Owner.availableUpdate == null)
                return;
            Owner.hostPreferences.DismissedUpdateBuild = Owner.availableUpdate.Manifest.BuildId;
            Owner.SavePreferences();
            Owner.RefreshUpdateNotice();
        }
    }

    /// <summary>
    /// Startup and shutdown handlers. Delegates they hand out are created on first use and cached
    /// in fields.
    /// </summary>
    private sealed class LifecycleHandlers
    {
        public MainWindow Owner = null!;
        public bool diagnostic;
        public bool offline;
        public Action<string>? LogMessageAction;
        public Func<bool>? IsDebugEnabledFunc;
        public Action? ShutdownAction;

        internal IHeadsetSession CreateHostOptions()
        {
            Action<string> log = Owner.AppendLog;
            // The value-changed callback exists only in diagnostic runs. It is cached in a static
            // field, so every host gets the same delegate.
            Action<uint>? valueChanged = diagnostic ? (DelegateCache.UintHandler ??= DelegateCache.Instance.OnValueChanged) : null;
            return new global::MitaFen.Shell.HubController(log, !diagnostic, null, valueChanged, Owner.hostTheme, null, null, false);
        }

        internal bool IsOnlineAvailable() => !offline && MainWindow.IsAnotherInstanceRunning();

        internal double GetConnectionElapsedMs() => Owner.connectionClock.Elapsed.TotalMilliseconds;

        /// <summary>
        /// The log and debug-check delegates are created on first use and kept, so each pump
        /// receives the same instances.
        /// </summary>
        internal IDisposable CreateDispatchScope(Action action) =>
            new DispatchPump(Owner.Dispatcher, action, LogMessageAction ??= LogDebugMessage, IsDebugEnabledFunc ??= IsDebugLoggingEnabled);

        internal void LogDebugMessage(string message) => Owner.debugLogs.LogText(UiStrings.ST(), message);

        internal bool IsDebugLoggingEnabled() => Owner.debugLogs.Enabled;

        internal void ShutdownOnDispatcher()
        {
            // Queued with BeginInvoke, so this can be called from any thread. It returns before
            // the window has closed.
            Owner.Dispatcher.BeginInvoke(ShutdownAction ??= ShutdownWindow);
        }

        internal void ShutdownWindow()
        {
            Owner.exiting = true;
            Owner.Close();
        }

        internal void OnHostClosed(object? sender, EventArgs e)
        {
            // Detached first, so exceptions raised during the teardown below don't reach the
            // window's handler.
            Owner.Dispatcher.UnhandledException -= Owner.OnUnhandledException;
            Owner.hostTimer.Stop();
            Owner.updateExitSignal?.Dispose();
            Owner.tray?.Dispose();
            Owner.trayAppIcon?.Dispose();

            // Requested before Dispose, since the client is disposed right after. Skipped when
            // exiting is set, so deliberate exits and session ends don't trigger a restart.
            if (!Owner.exiting && Owner.service is HudClient client)
                client.RequestPriorityRestart();

            Owner.service.Dispose();

            // Only an in-process, non-diagnostic run disposes the shared clipboard monitor.
            if (!diagnostic && Owner.service is not HudClient)
                ClipboardMonitor.Shared.Dispose();

            Owner.debugLogs.Dispose();
        }

        internal void OnStartupLoaded(object? sender, EventArgs e)
        {
            // Guards against Loaded firing more than once, so the service starts and the window
            // hides at most once per window.
            if (Owner.startupAttempted) return;
            Owner.startupAttempted = true;

            if (!offline && Owner.service is not HudClient) Owner.service.Start();
            // Hides at startup only for an in-process, non-diagnostic run that may live in the
            // tray with StartHidden on. The cm environment variable holding the cn value overrides
            // this. A pending elevation startup message keeps the window shown so it can be read.
            if (!diagnostic && Owner.service is not HudClient
                && Owner.CanStartInTray && Owner.hostPreferences.StartHidden
                && Environment.GetEnvironmentVariable(UiStrings.cm()) != UiStrings.cn()
                && ElevationHelper.StartupMessage.Length == 0)
            {
                Owner.Hide();
            }
        }
    }

    private sealed class LogMessageContext
    {
        public MainWindow Owner = null!;
        public string text = null!;

        internal void ForwardMessage() => Owner.AppendLog(text);
    }

    /// <summary>
    /// Autostart repair card: its message, its repair button, and the card that is hidden once
    /// repair succeeds.
    /// </summary>
    private sealed class AdminCardBuilder
    {
        public TextBlock message = null!;
        public FluentButton button = null!;
        public MainWindow Owner = null!;
        public Border card = null!;
        public Action<string>? MessageAction;

        internal void SetMessageText(string text)
        {
            message.Text = Localizer.Translate(text);
            // An empty key collapses the message instead of leaving a blank line. The check looks
            // at the key, not at the translated text.
            message.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal async void OnRepairClickedAsync(object? sender, RoutedEventArgs e)
        {
            // The disabled button also guards against re-entry while the awaits below run. Every
            // failure path turns it back on.
            if (!button.IsEnabled || Owner.diagnostic)
                return;

            button.IsEnabled = false;
            SetMessageText(UiStrings.BAQ());

            // Already elevated: autostart is set here and the card hidden on success, with no
            // restart.
            if (ElevationHelper.IsAdministrator)
            {
                try
                {
                    await AutostartManager.SetAutostartAsync(true);
                    card.Visibility = Visibility.Collapsed;
                }
                catch (Exception error)
                {
                    SetMessageText(ElevationHelper.GetElevationErrorMessage(error));
                    button.IsEnabled = true;
                }
                return;
            }

            bool succeeded;
            if (Owner.service is HudClient client)
            {
                try
                {
                    await client.SendAsync(UiStrings.cC(), UiStrings.Bx(), 0);
                    succeeded = true;
                }
                catch (Exception error)
                {
                    SetMessageText(error.Message);
                    succeeded = false;
                }
            }
            else
            {
                succeeded = await ElevationHelper.StartBrokerAsync(MessageAction ??= ShowAndReportMessage);
            }

            // After a handed-off repair, preferences are saved first. The window then closes with
            // exiting set, so it bypasses close-to-tray.
            if (succeeded)
            {
                Owner.SavePreferences();
                Owner.exiting = true;
                Owner.Close();
            }
            else
            {
                button.IsEnabled = true;
            }
        }

        internal void ShowAndReportMessage(string text)
        {
            SetMessageText(text);
            Owner.AppendLog(text);
        }
    }

    private sealed partial class AdminOptionBuilder
    {
        public bool syncing;
        public ToggleSwitch option = null!;
        public MainWindow Owner = null!;
        public TextBlock message = null!;
    }
}
