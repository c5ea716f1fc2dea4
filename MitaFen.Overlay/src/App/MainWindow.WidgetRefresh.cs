/*
 * Fetches the current widget state from the remote client and stores its revision and
 * configuration for the widget summary. loadingDesktopWidgets marks the fetch as in progress. On
 * any failure, nextDesktopWidgetRetry is set 3000 ms past connectionClock's current elapsed time.
 */
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async void StartWidgetRefresh(global::Desktop.HudClient remote)
    {
        this.loadingDesktopWidgets = true;
        try
        {
            var reply = await remote.SendAsync(global::Localization.UiStrings.GetConfigurationCommand(), global::Localization.UiStrings.Bx(), 0);
            var state = System.Text.Json.JsonSerializer.Deserialize<global::Launcher.WidgetState>(reply.Data) ?? throw new System.IO.InvalidDataException();
            // Results that arrive after exit has begun are dropped.
            if (this.exiting || this.Dispatcher.HasShutdownStarted)
            {
                return;
            }

            this.desktopWidgetRevision = state.Revision;
            this.desktopWidgets = state.Configuration;
            this.RefreshWidgetSummary();
        }
        catch (System.Exception)
        {
            this.nextDesktopWidgetRetry = this.connectionClock.Elapsed.TotalMilliseconds + 3000.0;
        }
        finally
        {
            this.loadingDesktopWidgets = false;
        }
    }
}
