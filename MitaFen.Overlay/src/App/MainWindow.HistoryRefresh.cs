/*
 * Sends a refresh command to the remote client, shows the returned history and sets a success
 * status. Unlike LoadConfigurationHistoryAsync, it does not require the revision list to exist and
 * keeps the previous history on failure.
 */
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async Task RefreshConfigurationHistoryAsync()
    {
        if (this.configurationBusy || this.service is not global::Desktop.HudClient remote) return;
        this.configurationBusy = true;
        this.RefreshConfigurationButtons();
        try
        {
            var reply = await remote.SendAsync(global::Localization.UiStrings.ce(), global::Localization.UiStrings.Bx(), 0);
            this.ShowConfigurationHistory(System.Text.Json.JsonSerializer.Deserialize<PresetConfigurationReply>(reply.Data) ?? throw new System.InvalidOperationException());
            // The status control may be null, so each write to it is guarded.
            if (this.configurationStatus is not null)
            {
                this.configurationStatus.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTc());
            }
        }
        catch (System.Exception ex)
        {
            if (this.configurationStatus is not null)
            {
                this.configurationStatus.Text = ex.Message;
            }

            this.AppendLog(global::Localization.UiStrings.aTD() + ex.Message);
        }
        finally
        {
            // Cleared in finally, so a failed refresh cannot leave configurationBusy stuck and
            // block later configuration actions.
            this.configurationBusy = false;
            this.RefreshConfigurationButtons();
        }
    }
}
