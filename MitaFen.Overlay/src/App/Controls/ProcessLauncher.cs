using System.Diagnostics;
using System.Threading;
using System.Windows;
using App;
using Launcher;
using Localization;

namespace App.Controls;

internal static class ProcessLauncher
{
    private static long started;
    private static int loaded;
    private static string mode = "";

    /// <summary>
    /// Assemblies loaded since Initialize. The scheduler trace reports it, so a slow frame can be
    /// matched with late loading.
    /// </summary>
    internal static int Loaded => Volatile.Read(ref loaded);

    /// <summary>
    /// How this process started: the start mode, the milliseconds from Initialize to now and the
    /// assemblies loaded so far.
    /// </summary>
    internal static object StartupResult => new { Mode = mode, ElapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds, Loaded };

    /// <summary>
    /// Runs first in every start: the startup clock begins and assembly loads are counted.
    /// </summary>
    internal static void Initialize()
    {
        started = Stopwatch.GetTimestamp();
        AppDomain.CurrentDomain.AssemblyLoad += (_, _) => Interlocked.Increment(ref loaded);
    }

    /// <summary>
    /// Records the start mode. A background start comes from Windows startup, so it goes on only
    /// while a startup registration (the startup copy or the autostart task) is still enabled.
    /// </summary>
    internal static bool ShouldStart(string[] args)
    {
        var background = args.Contains(UiStrings.BackgroundStartArgument());
        mode = args.Length == 0 ? UiStrings.NormalStartArgument() : args[0];
        return !background || StartupManager.Enabled || AutostartManager.TaskExists();
    }

    /// <summary>
    /// Needs at least three arguments. Returns 2 for bad arguments or a parent not running this
    /// same executable, and 0 when another helper already serves that parent.
    /// </summary>
    internal static int Launch(string[] args)
    {
        if (!int.TryParse(args[1], out var parentProcessId) || !Guid.TryParseExact(args[2], "N", out _))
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
