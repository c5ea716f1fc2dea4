/*
 * Answers an external shutdown request with a ShutdownReply that carries a success flag and a
 * message. It refuses while an exit is already requested or when the widget manager does not
 * confirm owner exit. It disables the window before sending the command and re-enables it if the
 * send fails.
 */
using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async Task<MitaFen.UpdateCore.ShutdownReply> RequestShutdownAsync()
    {
        if (this.exitRequested) return new MitaFen.UpdateCore.ShutdownReply(false, global::Localization.UiStrings.aTf());
        try
        {
            if (this.widgetManager is not null && !await this.widgetManager.WaitForOwnerExitAsync())
            {
                return new(false, global::Localization.UiStrings.aTG());
            }

            this.IsEnabled = false;
            if (this.service is global::Desktop.HudClient remote)
            {
                await remote.SendAsync(global::Localization.UiStrings.ci(), global::Localization.UiStrings.Bx(), 0);
            }
            else throw new System.InvalidOperationException(global::Localization.UiStrings.aTg());

            return new(true, global::Localization.UiStrings.Bx());
        }
        catch (System.Exception ex)
        {
            this.IsEnabled = true;
            return new(false, ex.Message);
        }
    }
}
