/*
 * Turns overlay autostart on or off on a worker thread. An administrator process reconfigures the
 * task directly. Otherwise the code starts an elevated process with an apply command and waits for
 * its exit code. A nonzero result or a failed launch becomes an InvalidOperationException with a
 * localized message.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace App.Controls;

internal static partial class AutostartManager
{
    internal static async Task SetAutostartAsync(bool enabled)
    {
        // The SID is read in the calling process and passed on, because ConfigureTask returns 2
        // whenever it differs from the SID of the process doing the work.
        var sid = UserSid;
        await Task.Run(async () =>
        {
            if (ElevationHelper.IsAdministrator)
            {
                if (ConfigureTask(enabled, sid) != 0)
                    throw new InvalidOperationException(
                        Launcher.LocalizationManager.Lookup("Overlay_Autostart_UpdateFailed"));
                return;
            }
            var info = ElevationHelper.CreateElevatedStartInfo(
                TaskConstants.ApplyCommand + (enabled
                    ? TaskConstants.EnableAction
                    : TaskConstants.DisableAction) + " " + sid);
            using var process = Process.Start(info) ?? throw new InvalidOperationException(
                Launcher.LocalizationManager.Lookup("Overlay_Autostart_LaunchFailed"));
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidOperationException(Launcher.LocalizationManager.Lookup("Overlay_Autostart_UpdateFailed"));
        });
    }
}
