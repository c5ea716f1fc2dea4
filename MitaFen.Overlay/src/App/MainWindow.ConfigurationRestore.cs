/*
 * Restores a selected configuration revision in two clicks: the first call only arms a
 * confirmation, and the second sends the restore request through the remote client. The
 * configurationBusy flag blocks overlapping configuration requests. It is cleared in finally,
 * before the history reload, because LoadConfigurationHistoryAsync returns at once while that flag
 * is set.
 */
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async Task RestoreConfigurationAsync()
    {
        // Returns without action unless the window is idle, a history is loaded, the service is a
        // HudClient and the selected list item's Tag holds an available revision.
        if (this.configurationBusy || this.configurationHistory is null || this.service is not global::Desktop.HudClient remote || this.configurationRevisions?.SelectedItem is not System.Windows.Controls.ListBoxItem { Tag: global::MitaFen.Core.ConfigurationRevision { Available: true } revision }) return;
        // First call: switch the button label, show Cancel and set a prompt, then return. The
        // request goes out only on the next call.
        if (this.configurationConfirmed is false)
        {
            this.configurationConfirmed = true;
            this.configurationRestore.Content = global::Launcher.Localizer.Translate(global::Localization.UiStrings.vU());
            this.configurationRestore.Tag = new global::Launcher.SourceRecord(global::Localization.UiStrings.vU());
            this.configurationCancel.Visibility = System.Windows.Visibility.Visible;
            this.configurationStatus.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.vu());
            return;
        }

        this.configurationBusy = true;
        this.RefreshConfigurationButtons();
        var restored = false;
        try
        {
            // The request pairs the chosen revision's Id with the loaded history's CurrentId.
            await remote.SendAsync(global::Localization.UiStrings.cd(), System.Text.Json.JsonSerializer.Serialize(new ProjectRevisionRequest(revision.Id, this.configurationHistory.CurrentId)), 0);
            restored = true;
            // The history is dropped so no later restore can use its old CurrentId before the
            // reload below.
            this.configurationHistory = null;
        }
        catch (System.Exception ex)
        {
            this.configurationStatus.Text = ex.Message;
            this.AppendLog(global::Localization.UiStrings.aTh() + ex.Message);
        }
        finally
        {
            // This runs after success and failure alike, so every later restore again needs two
            // clicks.
            this.configurationConfirmed = false;
            this.configurationCancel.Visibility = System.Windows.Visibility.Collapsed;
            this.configurationRestore.Content = global::Launcher.Localizer.Translate(global::Localization.UiStrings.du());
            this.configurationRestore.Tag = new global::Launcher.SourceRecord(global::Localization.UiStrings.du());
            this.configurationBusy = false;
            this.RefreshConfigurationButtons();
        }

        // Reload only after finally has cleared configurationBusy; called inside the try,
        // LoadConfigurationHistoryAsync would see the flag and skip the reload.
        if (restored)
        {
            await this.LoadConfigurationHistoryAsync();
            this.configurationStatus.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTI());
        }
    }
}
