using System.IO;
using System.Text.Json;
using System.Windows;
using App;
using Localization;

namespace Launcher;

/// <summary>
/// The visible counterpart of AppBootstrap.PrepareHiddenWindow: the tray-started window is shown
/// on screen, and the process file is written so the bootstrap run still finds this process.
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
        File.WriteAllText(Path.Combine(directory, UiStrings.ProcessFile()), JsonSerializer.Serialize(new
        {
            process = Environment.ProcessId,
            path = Environment.ProcessPath,
            compatibility = MitaFen.UpdateCore.ProcessLaunchMode.Compatibility
        }));
    }
}
