/*
 * Handles an exit request. The widget manager and then the extension manager may each veto it;
 * after that the remote service is told to exit and the window closes. exitRequested blocks repeat
 * requests while one is pending, and it is reset on a veto or a failure so a later request can try
 * again.
 */
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async void RequestExit()
    {
        if (this.exitRequested) return;
        this.exitRequested = true;
        this.exitError = global::Localization.UiStrings.Bx();
        try
        {
            if (this.widgetManager is not null && !await this.widgetManager.WaitForOwnerExitAsync())
            {
                this.exitRequested = false;
                return;
            }

            if (this.extensionManager is not null && !await this.extensionManager.IsIdleAsync())
            {
                this.exitRequested = false;
                return;
            }

            if (this.service is global::Desktop.HudClient remote)
            {
                await remote.SendAsync(global::Localization.UiStrings.ExitCommand(), global::Localization.UiStrings.Bx(), 0);
            }

            this.exiting = true;
            this.Close();
        }
        catch (System.Exception ex)
        {
            // Once closing has begun, errors are ignored. Otherwise the error is logged and the
            // window is shown again.
            if (this.exiting || this.Dispatcher.HasShutdownStarted)
            {
                return;
            }

            this.exitRequested = false;
            this.exitError = global::Localization.UiStrings.aTd();
            this.AppendLog(ex.Message);
            this.ShowWindow();
        }
    }
}
