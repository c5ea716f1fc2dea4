/*
 * Entry point that turns the command line into an exit code. A pipe-session request is handled
 * first, before any process-wide setup. After that it initialises the process launcher,
 * per-monitor DPI awareness and localization, then tries a long chain of tool commands, each
 * matched by its first argument and an exact argument count. Arguments that match no command and
 * are not a start argument give exit code 2. A plain start checks the update transaction, handles
 * elevation, enforces a single instance through a named mutex and an activation event, and runs a
 * WPF application until it shuts down explicitly. Any exception is written to a crash log and
 * gives exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using App.Controls;
using Localization;
using MitaFen.ExtensionContracts;
using MitaFen.UpdateCore;
using AppHubController = App.HubController;
using AppMainWindow = App.MainWindow;
using ControlsProcessLauncher = App.Controls.ProcessLauncher;
using ShellHubController = MitaFen.Shell.HubController;

namespace Launcher;

internal static class CommandDispatcher
{
    /// <summary>
    /// The value -4 is the Windows pseudo-handle for per-monitor-v2 DPI awareness; it is passed as
    /// the context handle.
    /// </summary>
    private static readonly nint PerMonitorAwareV2 = new(-4);

    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(nint context);

    [STAThread]
    public static int Run(string[] args)
    {
        // A pipe session skips all the initialisation below; a port that does not parse lets the
        // arguments fall through to the normal command checks.
        if (args.Length == 3 && args[0] == UiStrings.PipeSessionCommand() && int.TryParse(args[2], out int port))
        {
            return BridgeHelpers.RunPipeSessionAsync(args[1], port).GetAwaiter().GetResult();
        }

        ControlsProcessLauncher.Initialize();
        // The result of this call is not checked, so startup goes on even if the awareness context
        // cannot be set.
        SetProcessDpiAwarenessContext(PerMonitorAwareV2);
        // Localization is told whether this is an interactive start: no arguments, or one of the
        // normal, background or restart arguments.
        bool interactiveStart = args.Length == 0 ||
            args[0] == UiStrings.NormalStartArgument() ||
            args[0] == UiStrings.BackgroundStartArgument() ||
            args[0] == UiStrings.RestartArgument();
        LocalizationManager.Initialize(interactiveStart, null, null, null);
        try
        {
            // A successful resume clears args, so the rest of Run treats the process as a plain
            // start with no arguments.
            if (args.Length != 0 && args[0] == UiStrings.RestartArgument())
            {
                if (!RestartCoordinator.TryResume(args))
                {
                    return 1;
                }

                args = Array.Empty<string>();
            }

            if (args.Length == 2 && args[0] == UiStrings.WriteHostCatalogCommand())
            {
                // The anonymous object's shape sets the JSON layout written to the path in
                // args[1]; property naming follows ExtensionJson.Options.
                File.WriteAllText(
                    args[1],
                    JsonSerializer.Serialize(
                        new
                        {
                            Schema = UiStrings.CatalogSchemaName(),
                            Version = UiStrings.CatalogSchemaVersion(),
                            Catalog = HostCatalog.CreateSnapshot(),
                            Pipe = new
                            {
                                Name = UiStrings.CatalogPipeName(),
                                Request = UiStrings.CatalogRequestFormat(),
                                Response = UiStrings.CatalogResponseFormat()
                            },
                            Surface = new
                            {
                                InputKinds = SurfaceInputKinds.All,
                                Api = new { Major = 0, Minor = 1, Revision = 2 },
                                Format = UiStrings.CatalogSurfaceFormat(),
                                Layout = UiStrings.CatalogSurfaceLayout(),
                                Transport = UiStrings.CatalogSurfaceTransport(),
                                Encoding = UiStrings.CatalogSurfaceEncoding(),
                                Shared = true
                            }
                        },
                        ExtensionJson.Options));
                return 0;
            }

            // Every command below needs its exact argument count; with any other count the
            // arguments fall through to later checks.
            if (args.Length == 3 && args[0] == UiStrings.SaveProbeResultCommand())
            {
                return ShellHubController.SaveProbeResult(args[1], args[2]);
            }

            if (args.Length == 3 && args[0] == UiStrings.BootstrapCommand())
            {
                return AppBootstrap.Run(args[1], args[2] == UiStrings.EnabledFlag());
            }

            if (args.Length == 2 && args[0] == UiStrings.DiagnosticsCommand())
            {
                return DiagnosticsRunner.Run(args[1]);
            }

            if (args.Length == 2 && args[0] == UiStrings.SetupVerificationCommand())
            {
                return AppMainWindow.RunSetupVerification(args[1]);
            }

            // The third argument is optional and is passed as null when it is absent.
            if (args.Length is 2 or 3 && args[0] == UiStrings.BackupChecksCommand())
            {
                return ShellHubController.RunAllBackupChecks(args[1], args.Length == 3 ? args[2] : null);
            }

            if (args.Length == 3 && args[0] == UiStrings.SettingsScenarioCommand())
            {
                return ShellHubController.RunSettingsScenario(args[1], args[2]);
            }

            if (args.Length == 3 && args[0] == UiStrings.ScreenshotCaptureCommand())
            {
                return AppMainWindow.RunScreenshotCapture(args[1], args[2]);
            }

            if (args.Length == 3 && args[0] == UiStrings.SetupCheckCommand())
            {
                return AppMainWindow.RunSetupCheck(args[1], args[2]);
            }

            // Both command spellings run the same check; the last parameter is true only when the
            // first argument ends with the configured suffix.
            if (args.Length == 3 &&
                (args[0] == UiStrings.SettingsPageCheckCommand() || args[0] == UiStrings.SettingsPageCheckAlternateCommand()))
            {
                return ShellHubController.RunSettingsPageCheck(
                    args[1],
                    args[2],
                    args[0].EndsWith(UiStrings.SettingsPageCheckSuffix(), StringComparison.Ordinal));
            }

            if (args.Length == 3 && args[0] == UiStrings.InstallExtensionPackageCommand())
            {
                return AppMainWindow.InstallExtensionPackage(args[1], args[2]);
            }

            if (args.Length == 2 && args[0] == UiStrings.ManagementPageTestsCommand())
            {
                return ManagementPageTests.RunAll(new[] { args[1] });
            }

            if (args.Length == 3 && args[0] == UiStrings.ScenarioCommand())
            {
                return ShellHubController.RunScenario(args[1], args[2], false);
            }

            if (args.Length == 3 && args[0] == UiStrings.InstallFromFolderCommand())
            {
                return ShellHubController.InstallFromFolder(args[1], args[2], true);
            }

            if (args.Length == 3 && args[0] == UiStrings.SmokeTestCommand())
            {
                return ShellHubController.RunSmokeTest(args[1], args[2], false);
            }

            if (args.Length == 3 && args[0] == UiStrings.ExtensionCheckCommand())
            {
                return AppMainWindow.RunExtensionCheck(args[1], args[2]);
            }

            if (args.Length == 3 && args[0] == UiStrings.PersistenceChecksCommand())
            {
                return ShellHubController.RunPersistenceChecks(args[1], args[2] == UiStrings.EnabledFlag());
            }

            if (args.Length == 2 && args[0] == UiStrings.ProbeCommand())
            {
                return ProbeRunner.RunAsync(args[1]).GetAwaiter().GetResult();
            }

            if (args.Length == 2 && args[0] == UiStrings.DiagnosticsAsyncCommand())
            {
                return DiagnosticsRunner.RunAsync(args[1]).GetAwaiter().GetResult();
            }

            if (args.Length == 3 && args[0] == UiStrings.BootstrapAsyncCommand())
            {
                return AppBootstrap.RunAsync(args[1], args[2] == UiStrings.EnabledFlag()).GetAwaiter().GetResult();
            }

            // The launcher receives the whole argument array, command included.
            if (args.Length is 3 or 4 && args[0] == UiStrings.LaunchCommand())
            {
                return ProcessLauncher.Launch(args);
            }

            // Traced: [cmd] leaves both null; [cmd, "true"] sets register true; [cmd, option] uses
            // the current ProcessLaunchMode.Compatibility; [cmd, option, "false"] sets
            // compatibility false. A non-boolean value makes bool.Parse throw, which ends in the
            // crash log and exit code 1.
            if (args.Length is >= 1 and <= 3 && args[0] == UiStrings.ManifestCommand())
            {
                bool? register = args.Length == 2 && args[1] != UiStrings.ManifestCompatibilityOption()
                    ? bool.Parse(args[1])
                    : null;
                bool? compatibility = args.Length >= 2 && args[1] == UiStrings.ManifestCompatibilityOption()
                    ? (args.Length == 3 ? bool.Parse(args[2]) : ProcessLaunchMode.Compatibility)
                    : null;
                return ManifestManager.Run(register, compatibility);
            }

            if (args.Length is 2 or 3 && args[0] == UiStrings.SelfCheckCommand())
            {
                return ShellHubController.RunSelfCheck(args[1], args.Length == 3 && args[2] == UiStrings.EnabledFlag());
            }

            if (args.Length == 2 && args[0] == UiStrings.ScreenshotChecksCommand())
            {
                return ShellHubController.RunScreenshotChecks(args[1]);
            }

            if (args.Length == 2 && args[0] == UiStrings.DispatcherProbeCommand())
            {
                return DispatcherProbe.Run(args[1]);
            }

            if (args.Length == 2 && args[0] == UiStrings.MainSmokeTestCommand())
            {
                return AppMainWindow.RunSmokeTest(args[1]);
            }

            if (args.Length == 2 && args[0] == UiStrings.DesktopSmokeCommand())
            {
                return AppMainWindow.RunDesktopSmoke(args[1]);
            }

            // After the report is written, the exit code comes from scanning the results file: 1
            // if it contains the fail prefix, otherwise 0.
            if (args.Length == 2 && args[0] == UiStrings.SelfTestReportCommand())
            {
                ShellHubController.WriteReport(args[1]);
                return File.ReadAllText(Path.Combine(args[1], UiStrings.ResultsFileName()))
                    .Contains(UiStrings.FailPrefix()) ? 1 : 0;
            }

            if (args.Length == 2 && args[0] == UiStrings.UpdateCheckCommand())
            {
                return AppMainWindow.RunUpdateCheck(args[1]);
            }

            // Only the enable and disable options are accepted; any other value falls through.
            if (args.Length == 3 && args[0] == UiStrings.AutostartTaskCommand() &&
                (args[1] == UiStrings.EnableOption() || args[1] == UiStrings.DisableOption()))
            {
                return AutostartManager.ConfigureTask(args[1] == UiStrings.EnableOption(), args[2]);
            }

            if (args.Length == 2 && args[0] == UiStrings.StartupInstallCommand() &&
                (args[1] == UiStrings.EnableOption() || args[1] == UiStrings.DisableOption()))
            {
                StartupManager.Install(args[1] == UiStrings.EnableOption());
                return 0;
            }

            if (args.Length == 1 && args[0] == UiStrings.AutostartRemoveCommand())
            {
                AutostartManager.RemoveTask();
                return 0;
            }

            if (args.Length == 1 && args[0] == AdminBrokerClient.BrokerArgument && ElevationHelper.IsAdministrator)
            {
                // Started as the overlay's image (the logon task), it only hands the broker to the
                // .NET host, where an update does not count it as a copy of the overlay.
                if (ProcessLaunchMode.Matches(Environment.ProcessPath, Path.Combine(AppContext.BaseDirectory, UpdatePaths.MainExe)))
                    AdminBrokerClient.StartIfElevated(AppContext.BaseDirectory);
                else
                    AdminBrokerServer.RunAsync(AppContext.BaseDirectory, OverlayCli.ElevationCommand, OverlayCli.Minimized).GetAwaiter().GetResult();
                return 0;
            }

            // Any remaining first argument that is not a start argument exits with 2 and starts no
            // UI.
            if (args.Length != 0 &&
                args[0] != UiStrings.NormalStartArgument() &&
                args[0] != UiStrings.BackgroundStartArgument() &&
                args[0] != UiStrings.ElevatedStartArgument())
            {
                return 2;
            }

            // A reserved prefix anywhere in the arguments throws, and the catch below turns this
            // into a crash log and exit code 1.
            if (args.Any(argument => argument.StartsWith(UiStrings.ReservedArgumentPrefix(), StringComparison.Ordinal)))
            {
                throw new ArgumentException(UiStrings.UnsupportedArgumentMessage());
            }

            // While an update transaction blocks startup, the updater, if it is present, is asked
            // to finish with this base directory; either way this process exits with 0 and shows
            // no UI.
            if (!UpdateTransaction.StartupAllowed(AppContext.BaseDirectory))
            {
                string updater = ProcessLaunchMode.Executable(
                    Path.Combine(AppContext.BaseDirectory, UiStrings.UpdaterDirectory(), UiStrings.UpdaterExecutable()));
                if (File.Exists(updater))
                {
                    Process.Start(new ProcessStartInfo(updater)
                    {
                        UseShellExecute = false,
                        ArgumentList = { UiStrings.UpdaterFinishArgument(), AppContext.BaseDirectory }
                    });
                }

                return 0;
            }

            if (!ElevationHelper.HandleArguments(args))
            {
                return 0;
            }

            if (!ControlsProcessLauncher.ShouldStart(args))
            {
                return 0;
            }

            using EventWaitHandle? activation = ElevationHelper.CreateAutoResetEvent();
            // Without an activation event the process exits quietly and does not start a second
            // UI.
            if (activation == null)
            {
                return 0;
            }

            using Mutex instance = new(true, UiStrings.SingleInstanceMutexName(), out bool createdNew);
            // A later instance signals the running one through the activation event, except on a
            // background start, and then exits; the mutex stays owned by the first instance until
            // it is disposed.
            if (!createdNew)
            {
                if (!args.Contains(UiStrings.BackgroundStartArgument()))
                {
                    activation.Set();
                }

                return 0;
            }

            // OnExplicitShutdown keeps the application alive with no windows; Run blocks until
            // shutdown, after which the controller, the mutex and the event are disposed in
            // reverse order.
            System.Windows.Application application = new()
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
            };
            using AppHubController controller = new(activation, null, null, null, null, true);
            application.Run();
            return 0;
        }
        catch (Exception exception)
        {
            // The crash log in the base directory is overwritten on each failure; a message box
            // appears only when args is empty, which includes a restart that was resumed.
            string logPath = Path.Combine(AppContext.BaseDirectory, UiStrings.CrashLogFileName());
            File.WriteAllText(logPath, exception.ToString());
            if (args.Length == 0)
            {
                System.Windows.MessageBox.Show(
                    exception.Message + UiStrings.CrashLogSeparator() + logPath,
                    UiStrings.ErrorCaptionTitle());
            }

            return 1;
        }
    }
}
