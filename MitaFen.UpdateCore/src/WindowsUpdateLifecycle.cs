/*
 * Drives the Windows side of an update. StopAsync finds overlay processes running from the
 * installation, asks one of them over the shutdown pipe to exit, waits for all of them, then stops
 * the admin broker and remembers whether it had been running. StartAndCheckAsync launches the new
 * build with the update token and polls named events until it reports ready with a heartbeat.
 * StopStartedAsync shuts that launch down again, and StartRestored relaunches without checking.
 * The instance fields carry state between these calls, so StopAsync has to run first for the
 * broker to be restarted.
 */
using System.Diagnostics;

namespace MitaFen.UpdateCore;

public sealed class WindowsUpdateLifecycle : IUpdateLifecycle
{
    private Process? started;
    private bool brokerWasRunning;
    private string? brokerInstallation;

    /// <summary>
    /// Returns only live processes whose executable matches the installation's; the caller owns and
    /// must dispose them, while every rejected process is disposed here.
    /// </summary>
    public static Process[] InstalledProcesses(string installation)
    {
        var executable = Path.Combine(UpdatePaths.Root(installation), "MitaFen.Overlay.exe");
        var processes = new List<Process>();
        foreach (var process in ProcessLaunchMode.ProcessNames("MitaFen.Overlay")
            .SelectMany(Process.GetProcessesByName))
        {
            try
            {
                if (process.HasExited)
                {
                    process.Dispose();
                    continue;
                }

                if (ProcessLaunchMode.Matches(ProcessIdentity.Executable(process.Id), executable))
                    processes.Add(process);
                else
                    process.Dispose();
            }
            catch (InvalidOperationException)
            {
                process.Dispose();
            }
            catch
            {
                process.Dispose();
                throw;
            }
        }

        return processes.ToArray();
    }

    public async Task StopAsync(string installation, CancellationToken cancellation)
    {
        brokerInstallation = installation;
        var processes = InstalledProcesses(installation);
        try
        {
            if (processes.Length == 0)
            {
                // The broker flag is sticky: a repeated stop that finds the broker already down
                // keeps the earlier true.
                var wasRunning = brokerWasRunning;
                var stopped = await AdminBrokerClient.StopAsync(installation, cancellation);
                brokerWasRunning = wasRunning || stopped;
                return;
            }
            // Prefers a process whose Ready event does not exist yet, and falls back to the first
            // one.
            var primary = processes.FirstOrDefault(p => !IsReady(p)) ?? processes[0];
            var reply = await UpdateShutdownServer.RequestAsync(primary.Id, cancellation);
            // An empty error string is replaced by a default cancellation message.
            if (!reply.Ok) throw new IOException(reply.Error.Length > 0 ? reply.Error : "应用取消了更新。");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // One 20-second budget is shared across all waits; when it expires, WaitForExitAsync
            // throws OperationCanceledException.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            foreach (var process in processes) await process.WaitForExitAsync(timeout.Token);
            // A second scan catches an instance that was launched after the shutdown request.
            var remaining = InstalledProcesses(installation);
            try
            {
                if (remaining.Length > 0) throw new IOException("应用又被启动，更新已停止。");
            }
            finally
            {
                foreach (var process in remaining) process.Dispose();
            }
            var wasBrokerRunning = brokerWasRunning;
            var stoppedBroker = await AdminBrokerClient.StopAsync(installation, cancellation);
            brokerWasRunning = wasBrokerRunning || stoppedBroker;
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    public async Task<bool> StartAndCheckAsync(string installation, string token, CancellationToken cancellation)
    {
        var startInfo = new ProcessStartInfo(
            ProcessLaunchMode.RestartExecutable(Path.Combine(installation, "MitaFen.Overlay.exe")))
        {
            UseShellExecute = false,
            WorkingDirectory = installation,
        };
        startInfo.Environment["VRDH_UPDATE_TOKEN"] = token;
        started = Process.Start(startInfo)
            ?? throw new IOException("无法启动新版。");
        // The broker is restarted only if StopAsync recorded it as running.
        if (brokerWasRunning) AdminBrokerClient.StartIfElevated(installation);
        var deadline = DateTime.UtcNow.AddSeconds(25);
        var beats = 0;
        while (DateTime.UtcNow < deadline)
        {
            cancellation.ThrowIfCancellationRequested();
            if (started.HasExited) return false;
            try
            {
                using var ready = EventWaitHandle.OpenExisting("Local\\MitaFen.Runtime.Ready." + started.Id);
                using var heartbeat = EventWaitHandle.OpenExisting("Local\\MitaFen.Runtime.Heartbeat." + started.Id);
                // Short-circuiting counts a beat only on polls where both events are signalled,
                // and beats are cumulative rather than consecutive. At 300 ms per poll, success
                // comes about 600 ms after the first good poll at the earliest.
                if (ready.WaitOne(0) && heartbeat.WaitOne(0) && ++beats >= 3) return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            await Task.Delay(300, cancellation);
        }

        return false;
    }

    public async Task StopStartedAsync()
    {
        // Uses the installation remembered by StopAsync, because this method receives none.
        if (brokerWasRunning && brokerInstallation is not null)
            await AdminBrokerClient.StopAsync(brokerInstallation, CancellationToken.None);
        if (started is null || started.HasExited) return;
        try
        {
            // Signalling the Exit event asks for a graceful shutdown; if the process is still
            // running after 8 seconds, it is killed.
            using var exit = EventWaitHandle.OpenExisting("Local\\MitaFen.Exit." + started.Id);
            exit.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            await started.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            if (!started.HasExited) started.Kill();
            await started.WaitForExitAsync();
        }
    }

    public void StartRestored(string installation)
    {
        if (brokerWasRunning) AdminBrokerClient.StartIfElevated(installation);
        // Fire-and-forget: the process is neither awaited nor health-checked.
        Process.Start(new ProcessStartInfo(
            ProcessLaunchMode.RestartExecutable(Path.Combine(installation, "MitaFen.Overlay.exe")))
        {
            WorkingDirectory = installation,
            UseShellExecute = false,
        });
    }

    /// <summary>
    /// Checks only that the Ready event exists, not whether it is signalled.
    /// </summary>
    internal static bool IsReady(Process process)
    {
        try
        {
            using var ready = EventWaitHandle.OpenExisting("Local\\MitaFen.Runtime.Ready." + process.Id);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }
}
