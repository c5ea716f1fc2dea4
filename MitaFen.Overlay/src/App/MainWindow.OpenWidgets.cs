/*
 * Navigates to the widget page and, if no manager is bound yet, obtains a widget configuration
 * store and binds it. With a HudClient, the store wraps the remote client and its current widget
 * state. Without one, only diagnostic mode falls back to the shared local store. openingWidgets
 * prevents a second concurrent load, and a failure shows a retry control.
 */
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private async void OpenWidgets()
    {
        this.NavigatePage(global::Localization.UiStrings.Er());
        // Navigation happens even when a manager is already bound or a load is running; only the
        // load is skipped.
        if (this.widgetManager is not null || this.openingWidgets) return;
        this.openingWidgets = true;
        this.widgetLoadMessage.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTE());
        this.widgetRetry.Visibility = System.Windows.Visibility.Collapsed;

        try
        {
            global::App.Host.IWidgetConfigurationStore? widgetManager = null;
            if (this.service is global::Desktop.HudClient remote)
            {
                var reply = await remote.SendAsync(global::Localization.UiStrings.GetConfigurationCommand(), global::Localization.UiStrings.Bx(), 0);
                widgetManager = new global::Desktop.WidgetConfigurationSource(remote, System.Text.Json.JsonSerializer.Deserialize<global::Launcher.WidgetState>(reply.Data));
            }

            // The window may have started exiting during the await, so binding is skipped in that
            // case.
            if (this.exiting) return;
            this.BindWidgetManager(widgetManager ?? (this.diagnostic ? global::Desktop.WidgetConfigStore.Shared : throw new System.InvalidOperationException(global::Localization.UiStrings.aTe())));
        }
        catch (System.Exception ex)
        {
            this.AppendLog(ex.Message);
            this.widgetLoadMessage.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTF());
            this.widgetRetry.Visibility = System.Windows.Visibility.Visible;
        }
        finally
        {
            this.openingWidgets = false;
        }
    }
}
