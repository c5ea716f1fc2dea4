using System.Diagnostics;
using System.Threading;
using System.Windows;
using App;
using Launcher;
using Localization;

namespace App.Controls;

internal static class ProcessLauncher
{
    /// <summary>
    /// Needs at least three arguments. Returns 2 for bad arguments or a parent not running this
    /// same executable, and 0 when another helper already serves that parent.
    /// </summary>
    internal static int Launch(string[] args)
    {
        if (!int.TryParse(args[1], out var parentProcessId) || !Guid.TryParseExact(args[2], "D", out _))
            return 2;
        using var parentProcess = Process.GetProcessById(parentProcessId);
        if (!string.Equals(parentProcess.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            return 2;
        // A named mutex keyed on the parent's process id allows one helper per parent.
        using var instance = new Mutex(true, UiStrings.SY() + parentProcessId, out var acquired);
        if (!acquired)
            return 0;
        using var restart = new EventWaitHandle(false, EventResetMode.AutoReset, UiStrings.cl() + Environment.ProcessId);

        // A fourth argument means a tray start and is handed to PrepareHiddenWindow.
        var startsInTray = args.Length == 4;
        var application = new Application();
        var window = new MainWindow(startsInTray, restart, false, null, parentProcessId, args[2]);
        if (startsInTray)
            AppBootstrap.PrepareHiddenWindow(window, args[3]);
        // When this variable is "1", the application runs without showing the window and shuts
        // down when the window closes.
        if (!startsInTray && Environment.GetEnvironmentVariable(UiStrings.cm()) == "1" && window.CanStartInTray)
        {
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.Closed += (_, _) => application.Shutdown();
            application.Run();
            return 0;
        }

        application.Run(window);
        return 0;
    }

    /// <summary>
    /// Starts this same executable with the given arguments, without the shell, so callers can
    /// still set its environment.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string[] args)
    {
        var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        foreach (var argument in args)
            info.ArgumentList.Add(argument);
        return info;
    }
}
