using System.IO;
using System.Windows;
using App;

namespace Launcher;

/// <summary>
/// The visible counterpart of AppBootstrap.PrepareHiddenWindow: the tray-started window is shown
/// on screen, and it gets the same process file, freeze event and screenshot as the hidden one.
/// </summary>
internal static class WindowPresenter
{
    internal static void Show(MainWindow window, string directory)
    {
        Directory.CreateDirectory(directory);
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowInTaskbar = true;
        window.Show();
        window.Activate();
        AppBootstrap.WatchWindow(window, directory);
    }
}
