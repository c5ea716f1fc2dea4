using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Adds a line to the host log shown on the status pages and to the debug log. The shown log
    /// keeps about the last 8,000 characters, cut at a line start, so older lines roll off.
    /// </summary>
    private void AppendLog(string line)
    {
        hostLog.AppendLine(line);
        if (hostLog.Length > 8_000)
        {
            var text = hostLog.ToString();
            var start = text.IndexOf('\n', text.Length - 8_000);
            hostLog.Remove(0, start < 0 ? text.Length - 8_000 : start + 1);
        }
        debugLogs?.LogText(global::Localization.UiStrings.ST(), line);
        UpdateLogView();
    }

    /// <summary>
    /// The installed build's version, as the update manifest beside the executable names it.
    /// </summary>
    private static string ReadManifestVersion() => global::MitaFen.UpdateCore.UpdateJson.Installed(AppContext.BaseDirectory).Version;

    /// <summary>
    /// Brings the window back from the tray or the taskbar: shown, restored when minimized, and
    /// activated.
    /// </summary>
    private void ShowWindow()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Writes the desktop preferences when they differ from what was saved last. The file is
    /// written beside and then moved over the old one, so it is never left half written; a
    /// failure is logged and the preferences stay in memory, as a diagnostic run keeps them.
    /// </summary>
    private void SavePreferences()
    {
        if (hostPreferences is null || diagnostic) return;
        var json = JsonSerializer.Serialize(hostPreferences);
        if (json == savedHostPreferences) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(hostPreferencesPath)!);
            var temporary = hostPreferencesPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, json);
            File.Move(temporary, hostPreferencesPath, true);
            savedHostPreferences = json;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppendLog(exception.Message);
        }
    }

    /// <summary>
    /// Shows the update notice while an update is available whose build was not dismissed, and
    /// names its version; a development installation words it as a development build.
    /// </summary>
    private void RefreshUpdateNotice()
    {
        if (updateNotice is null) return;
        var update = availableUpdate;
        var shown = update is not null && update.Manifest.BuildId != hostPreferences?.DismissedUpdateBuild;
        updateNotice.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (shown && updateNoticeText is not null)
        {
            var development = global::MitaFen.UpdateCore.UpdateJson.Installed(AppContext.BaseDirectory).Development;
            updateNoticeText.Text = global::Launcher.Localizer.Format(development ? global::Localization.UiStrings.Fs() : global::Localization.UiStrings.FS(), new object[] { update!.Manifest.Version });
        }
    }

    /// <summary>
    /// True while the overlay's host instance runs, which holds the single-instance mutex.
    /// </summary>
    internal static bool IsAnotherInstanceRunning()
    {
        if (!Mutex.TryOpenExisting(global::Localization.UiStrings.SingleInstanceMutexName(), out var instance)) return false;
        instance.Dispose();
        return true;
    }

    /// <summary>
    /// A language picked in the combo box is selected at once. Through the host the choice is
    /// sent there, which saves it; without one it is saved here. A selection made by
    /// SyncLanguageCombo itself is ignored, and a failure is logged with the language kept.
    /// </summary>
    private async void OnConfigurationChangedAsync(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (syncingLanguageCombo || languageCombo?.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: string code }) return;
        pendingLanguageCode = code;
        try
        {
            global::Launcher.LocalizationManager.SelectLanguage(code);
            if (service is global::Desktop.HudClient remote) await remote.SendAsync(global::Localization.UiStrings.ch(), code, 0);
            else global::Launcher.LocalizationManager.SavePreference();
        }
        catch (Exception exception)
        {
            AppendLog(exception.Message);
        }
        finally
        {
            if (pendingLanguageCode == code) pendingLanguageCode = null;
        }
        RefreshHostCaptions();
    }

    /// <summary>
    /// Puts a widget manager for the store on the widget page. Through the host, its extension
    /// requests go to the host; a reveal request opens the widget page, and each save updates the
    /// widget summary.
    /// </summary>
    private void BindWidgetManager(global::App.Host.IWidgetConfigurationStore store)
    {
        var binding = new WidgetBindingContext { Owner = this };
        Func<string, string, System.Threading.Tasks.Task<global::App.Host.OperationResult>>? request = null;
        if (service is global::Desktop.HudClient remote)
        {
            binding.client = remote;
            request = binding.RequestInstanceAsync;
        }
        widgetManager = new ExtensionManagerPanel(store, request, AppendLog);
        widgetManager.RevealRequested += binding.ReloadAndRefresh;
        widgetManager.Saved += binding.ApplyWidgetConfiguration;
        widgetPageHost.Child = widgetManager;
        widgetHeaderActionsHost.Child = widgetManager.HeaderActions;
        widgetHeaderActionsHost.Visibility = desktopPage == global::Localization.UiStrings.Er() ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the connection state: the status line, the workspace line, the log header, and the
    /// actions that need a connection, which are enabled only while one is up. The summaries and
    /// the log follow, and a changed text fades in.
    /// </summary>
    private void RefreshStatus()
    {
        var state = service.State;
        var session = service.Status;
        if (service is global::Desktop.HudClient { Snapshot.Language: { Length: > 0 } language } && pendingLanguageCode is null && language != global::Launcher.LocalizationManager.Selection)
        {
            global::Launcher.LocalizationManager.SelectLanguage(language);
            RefreshHostCaptions();
        }
        var connected = state == global::App.Host.ServiceState.Connected && session.Connected;
        status.Text = global::Launcher.Localizer.Translate(session.Status.Length > 0 ? session.Status : state.ToString());
        if (workspaceText is not null) workspaceText.Text = connected ? session.Name : string.Empty;
        hostDetail = state + " " + session.SourceCount;
        foreach (var action in connectedActions) action.IsEnabled = connected;
        RefreshSummary();
        UpdateLogView();
        extensionManager?.PollForChanges();
        AnimateStatusText();
    }

    /// <summary>
    /// An exception that reaches the window's dispatcher is logged; it is not marked handled.
    /// </summary>
    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppendLog(e.Exception.ToString());
        debugLogs?.Flush();
    }

    /// <summary>
    /// Turns the VR connection off when it is on and on when it is off, then shows the new state.
    /// </summary>
    private void ToggleService()
    {
        if (service.Enabled) service.Pause();
        else service.Start();
        RefreshStatus();
    }
}
