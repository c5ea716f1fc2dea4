using System.Diagnostics;
using System.Globalization;
using Localization;
using ControlsProcessLauncher = App.Controls.ProcessLauncher;

namespace Launcher;

/// <summary>
/// Restarts the program in two halves: the running copy starts a new one with the restart
/// argument and its own process id, and the new copy waits until the old one has ended before it
/// goes on as a plain start, so the single-instance check sees the old copy gone.
/// </summary>
internal static class RestartCoordinator
{
    private const int ExitTimeoutMilliseconds = 30000;

    /// <summary>
    /// Starts the replacement off the calling thread. The caller ends this process afterwards.
    /// </summary>
    internal static async Task RestartAsync()
    {
        var info = ControlsProcessLauncher.CreateStartInfo([UiStrings.RestartArgument(), Environment.ProcessId.ToString(CultureInfo.InvariantCulture)]);
        using var process = await Task.Run(() => Process.Start(info)) ?? throw new InvalidOperationException("The restarted program did not start.");
    }

    /// <summary>
    /// Expects the restart argument and the old process id. False for any other form, for this
    /// process's own id, or when the old process is still running after 30 seconds.
    /// </summary>
    internal static bool TryResume(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out var processId) || processId == Environment.ProcessId)
            return false;
        Process previous;
        try
        {
            previous = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // The old copy has already ended.
            return true;
        }
        using (previous)
            return previous.WaitForExit(ExitTimeoutMilliseconds);
    }
}
