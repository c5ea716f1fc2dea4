using System.Windows;
using System.Windows.Threading;

namespace App;

/// <summary>
/// Brings back every window of this process: shown, restored from minimized, moved onto the
/// primary work area when it lies off every screen, and activated. One window failing does not
/// stop the others.
/// </summary>
internal static class SafeRecovery
{
    internal static void Run(Dispatcher dispatcher) => dispatcher.BeginInvoke(() =>
    {
        foreach (Window window in Application.Current.Windows)
        {
            try
            {
                window.Show();
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                var bounds = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
                var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                if (!desktop.IntersectsWith(bounds))
                {
                    window.Left = SystemParameters.WorkArea.Left;
                    window.Top = SystemParameters.WorkArea.Top;
                }
                window.ShowInTaskbar = true;
                window.Activate();
            }
            catch (InvalidOperationException)
            {
                // A window that is closing cannot be shown again.
            }
        }
    });
}
