/*
 * Reports the owner window's presentation to the remote service. The first argument is true when
 * the window is visible and not minimized; the second is true when it is hidden.
 */
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private sealed partial class SleepRequestHandler
    {
        private async void HibernateAsync()
        {
            if (this.Owner.exiting is true) return;
            try
            {
                await this.remote.SetPresentationAsync(this.Owner.IsVisible && this.Owner.WindowState is not System.Windows.WindowState.Minimized, !this.Owner.IsVisible);
            }
            catch (System.Exception ex)
            {
                // Errors are logged only while the owner is not exiting.
                if (this.Owner.exiting is false)
                {
                    this.Owner.AppendLog(ex.Message);
                }
            }
        }
    }
}
