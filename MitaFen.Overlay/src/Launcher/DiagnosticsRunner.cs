using System.IO;
using System.Threading;
using ShellHubController = MitaFen.Shell.HubController;

namespace Launcher;

/// <summary>
/// Runs the built-in self-checks that need neither a headset nor a running host, writes one PASS
/// or FAIL line per check to diagnostics.txt in the output folder and returns 1 when any check
/// failed. A suite that throws is recorded as one failed check and the next suite still runs.
/// </summary>
internal static class DiagnosticsRunner
{
    internal const string ReportFileName = "diagnostics.txt";

    private static (string Name, Action<Action<bool, string>> Run)[] Suites(string directory) =>
    [
        (nameof(RefreshRateTests), RefreshRateTests.RunChecks),
        (nameof(StoreTests), StoreTests.RunStoreScenario),
        (nameof(WorkspaceAutoHideChecks), WorkspaceAutoHideChecks.RunChecks),
        (nameof(ShellHubController.RunChecks), ShellHubController.RunChecks),
        (nameof(ShellHubController.CheckHandDrag), ShellHubController.CheckHandDrag),
        (nameof(ShellHubController.CheckPoseFilter), ShellHubController.CheckPoseFilter),
        (nameof(ShellHubController.CheckSourceCapture), ShellHubController.CheckSourceCapture),
        (nameof(ShellHubController.CheckStageScroll), ShellHubController.CheckStageScroll),
        (nameof(ShellHubController.RunLayoutChecks), ShellHubController.RunLayoutChecks),
        (nameof(ShellHubController.RunDockChecks), check => check(ShellHubController.RunDockChecks(Path.Combine(directory, "dock"), false) == 0, "dock report")),
        (nameof(ShellHubController.ExportScreenshots), check => check(ShellHubController.ExportScreenshots(Path.Combine(directory, "screenshots")) == 0, "screenshot index")),
    ];

    internal static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var lines = new List<string>();
        var failed = false;
        foreach (var (name, run) in Suites(directory))
        {
            void Check(bool ok, string check)
            {
                failed |= !ok;
                lines.Add((ok ? "PASS " : "FAIL ") + name + ": " + check);
            }
            try { run(Check); }
            catch (Exception error) { Check(false, error.ToString()); }
        }
        File.WriteAllLines(Path.Combine(directory, ReportFileName), lines);
        return failed ? 1 : 0;
    }

    /// <summary>
    /// Runs the same checks on a thread of their own, in the single-threaded apartment the
    /// window-based checks need, and completes when the report is written.
    /// </summary>
    internal static Task<int> RunAsync(string directory)
    {
        var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(Run(directory)); }
            catch (Exception error) { completion.SetException(error); }
        }) { IsBackground = true, Name = "MitaFen diagnostics" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
