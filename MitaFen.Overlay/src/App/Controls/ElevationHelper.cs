/*
 * Decides at startup whether this process keeps running, hands off to an elevated copy of itself,
 * or acts as that elevated copy. Elevated copies are requested first through the admin broker and,
 * in StartBrokerAsync only, through a UAC "runas" launch. The requesting side creates a named
 * event from a fresh GUID token. The elevated child opens that event, sets it to confirm it is up,
 * and then waits for its parent to exit. StartupMessage is the one piece of state it holds, set
 * during argument handling for display elsewhere.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Launcher;
using MitaFen.UpdateCore;

namespace App.Controls;

internal static class ElevationHelper
{
    /// <summary>
    /// Starts as the "elevation requested" text and is replaced only when the elevation command
    /// runs without administrator rights.
    /// </summary>
    internal static string? StartupMessage { get; private set; } =
        LocalizationManager.Lookup("StartupElevation.Message.ElevationRequested");

    /// <summary>
    /// Re-reads the current token's group membership on every access, so repeated checks in
    /// HandleArguments each query Windows again.
    /// </summary>
    internal static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    internal static bool IsOnlyFirstSet(bool first, bool second, bool third) =>
        first && !second && !third;

    /// <summary>
    /// On access denial the user sees a message box and the caller receives null instead of an
    /// exception.
    /// </summary>
    internal static EventWaitHandle? CreateAutoResetEvent()
    {
        try
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, UpdateCheckSettings.StartupSignalName);
        }
        catch (UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(
                LocalizationManager.Translate("StartupElevation.Message.StartupSignalDenied"),
                UpdateCheckSettings.ProductName);
            return null;
        }
    }

    /// <summary>
    /// Returns false when an elevated copy confirmed its start, when the Elevated flag is present,
    /// or when the parent outlives the 30 s wait; otherwise returns true.
    /// </summary>
    internal static bool HandleArguments(string[] arguments)
    {
        if (arguments.Length > 0 && arguments[0] == OverlayCli.ElevationCommand)
        {
            if (!IsAdministrator)
            {
                StartupMessage = LocalizationManager.Lookup("StartupElevation.Message.ElevationRequired");
                return true;
            }
            // Without a task, or with startup disabled, the task is configured for the user;
            // otherwise the existing install is refreshed and the broker started.
            if (!AutostartManager.TaskExists() || !StartupManager.Enabled)
                AutostartManager.ConfigureTask(true, AutostartManager.UserSid);
            else
            {
                if (!StartupManager.Current) StartupManager.Install(true);
                AdminBrokerClient.StartIfElevated(AppContext.BaseDirectory);
            }
            // Expected layout is command, parent PID, token GUID and an optional Minimized flag,
            // matching the string StartBrokerAsync builds; other lengths skip the handshake.
            if (arguments.Length is 3 or 4)
            {
                if (!int.TryParse(arguments[1], out int parentId) ||
                    parentId == Environment.ProcessId ||
                    !Guid.TryParseExact(arguments[2], UpdateInstallArguments.GuidFormat, out _) ||
                    arguments.Length == 4 && arguments[3] != OverlayCli.Minimized)
                    throw new ArgumentException(OverlayCli.InvalidElevationArguments);

                using Process parent = Process.GetProcessById(parentId);
                using EventWaitHandle ready = EventWaitHandle.OpenExisting(
                    UpdateCheckSettings.ElevatedStartupSignalPrefix + arguments[2]);
                // Opens the event the requesting parent created under the same token and sets it,
                // which ends the parent's 30 s wait.
                ready.Set();
                if (!parent.WaitForExit(30000)) return false;
            }
            return true;
        }
        if (IsAdministrator)
        {
            if (StartupManager.Enabled && !StartupManager.Current) StartupManager.Install(true);
            if (AutostartManager.TaskExists()) AdminBrokerClient.StartIfElevated(AppContext.BaseDirectory);
        }
        if (arguments.Contains(OverlayCli.Elevated))
        {
            if (IsAdministrator) AutostartManager.ConfigureTask(true, AutostartManager.UserSid);
            return false;
        }
        // The environment variable marks a child started by the elevation path, so a non-admin
        // child does not ask for elevation again.
        if (!IsAdministrator &&
            Environment.GetEnvironmentVariable(OverlayProcessLifetime.ElevationChildEnvironmentVariable) == null)
        {
            // The window starts hidden when the startup variable is exactly "1" or the Minimized
            // flag is passed.
            bool hidden = Environment.GetEnvironmentVariable(OverlayProcessLifetime.StartupEnvironmentVariable) == "1" ||
                arguments.Contains(OverlayCli.Minimized);
            if (RequestElevationAsync(hidden).GetAwaiter().GetResult()) return false;
        }
        return true;
    }

    /// <summary>
    /// The event is created before the broker request so the elevated child can open it by name.
    /// </summary>
    private static async Task<bool> RequestElevationAsync(bool hidden)
    {
        string token = Guid.NewGuid().ToString(UpdateInstallArguments.GuidFormat);
        using var ready = new EventWaitHandle(
            false,
            EventResetMode.ManualReset,
            UpdateCheckSettings.ElevatedStartupSignalPrefix + token);

        AdminBrokerCommand command = BrokerCommand(hidden);
        int? exitCode = await AdminBrokerClient.RequestAsync(
            AppContext.BaseDirectory, command, Guid.ParseExact(token, UpdateInstallArguments.GuidFormat), true);
        // If the broker gives no exit code and RemoveTask succeeds, up to 50 retries run 100 ms
        // apart, about 5 s in all.
        if (!exitCode.HasValue && AutostartManager.RemoveTask())
        {
            for (int attempt = 0; attempt < 50 && !exitCode.HasValue; attempt++)
            {
                await Task.Delay(100);
                exitCode = await AdminBrokerClient.RequestAsync(
                    AppContext.BaseDirectory, command, Guid.ParseExact(token, UpdateInstallArguments.GuidFormat), true);
            }
        }

        // Success needs both exit code 0 and the child's signal within 30 s; either alone yields
        // false.
        return exitCode == 0 && await Task.Run(() => ready.WaitOne(30000));
    }

    internal static async Task<bool> StartBrokerAsync(Action<string> report)
    {
        try
        {
            // The broker path is tried first, and the UAC prompt is the fallback.
            if (await RequestElevationAsync(false))
                return true;

            string token = Guid.NewGuid().ToString(UpdateInstallArguments.GuidFormat);
            using var ready = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                UpdateCheckSettings.ElevatedStartupSignalPrefix + token);

            using Process? process = await Task.Run(() => Process.Start(CreateElevatedStartInfo(
                $"{OverlayCli.ElevationCommandPrefix}{Environment.ProcessId}{OverlayCli.ArgumentSeparator}{token}")));
            if (process == null)
            {
                report(LocalizationManager.Lookup("StartupElevation.Message.ElevationNotCompleted"));
                return false;
            }
            // A child that has already exited counts as a failure even if the event was signaled.
            if (!await Task.Run(() => ready.WaitOne(30000)) || process.HasExited)
            {
                report(LocalizationManager.Lookup("StartupElevation.Message.ElevationNotConfirmed"));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            report(GetElevationErrorMessage(ex));
            return false;
        }
    }

    private static AdminBrokerCommand BrokerCommand(bool hidden)
    {
        if (!ProcessLaunchMode.Compatibility)
            return hidden ? AdminBrokerCommand.LaunchHidden : AdminBrokerCommand.Launch;
        // Hidden and compatibility mode together pick one of four broker commands.
        return hidden
            ? AdminBrokerCommand.LaunchCompatibilityHidden
            : AdminBrokerCommand.LaunchCompatibility;
    }

    internal static ProcessStartInfo CreateElevatedStartInfo(string arguments) =>
        new(ProcessLaunchMode.Executable(Path.Combine(AppContext.BaseDirectory, UpdateCheckSettings.OverlayExecutableName)))
        {
            // The runas verb only takes effect with shell execution, which is why UseShellExecute
            // is true.
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
            Arguments = arguments,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

    internal static string GetElevationErrorMessage(Exception exception)
    {
        // 1223 is the Win32 cancelled-operation code, which a declined UAC prompt produces; any
        // other exception maps to the generic not-completed message.
        return exception is Win32Exception { NativeErrorCode: 1223 }
            ? LocalizationManager.Lookup("StartupElevation.Message.ElevationDenied")
            : LocalizationManager.Lookup("StartupElevation.Message.ElevationNotCompleted");
    }
}
