/*
 * Fetches the configuration revision history from the remote client and passes the deserialized
 * reply to ShowConfigurationHistory. configurationBusy stays set for the whole exchange, so other
 * configuration actions are refused meanwhile.
 */
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async Task LoadConfigurationHistoryAsync()
    {
        if (this.configurationBusy || this.configurationRevisions is null || this.service is not global::Desktop.HudClient remote) return;
        this.configurationBusy = true;
        this.RefreshConfigurationButtons();
        try
        {
            var reply = await remote.SendAsync(global::Localization.UiStrings.cD(), global::Localization.UiStrings.Bx(), 0);
            // A null deserialization result is turned into an exception so the catch block handles
            // it.
            this.ShowConfigurationHistory(System.Text.Json.JsonSerializer.Deserialize<PresetConfigurationReply>(reply.Data) ?? throw new System.InvalidOperationException());
        }
        catch (System.Exception ex)
        {
            // Clearing the history makes RestoreConfigurationAsync refuse to run until a later
            // load succeeds.
            this.configurationHistory = null;
            if (this.configurationStatus is not null)
            {
                this.configurationStatus.Text = ex.Message;
            }

            this.AppendLog(global::Localization.UiStrings.aTH() + ex.Message);
        }
        finally
        {
            this.configurationBusy = false;
            this.RefreshConfigurationButtons();
        }
    }
}
