/*
 * Drives an end-to-end self-check of the overlay host and supplies the pieces that the host and
 * its desktop child use during it. Run starts a WPF dispatcher with a HubController backed by
 * OpenVrDisplay and a named restart event keyed by the current process ID. RunAsync launches such
 * a host as a child process, talks to it over named pipes, and records each check, stopping at the
 * first failure and writing all results to a results file. PrepareHiddenWindow and WatchWindow run
 * in the desktop process: they publish its process file and a screenshot, and answer the freeze
 * event the check uses to stall its UI thread. Files in the working directory and named events
 * carrying process IDs are the shared state that coordinates the processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Localization;
using Valve.VR;
using MitaFen.Core;

namespace Launcher;

internal static class AppBootstrap
{
    /// <summary>
    /// Keeps the HubController alive on a WPF dispatcher until something calls Shutdown, since
    /// ShutdownMode.OnExplicitShutdown means closing windows alone never ends application.Run; 0 is
    /// returned only after Run returns.
    /// </summary>
    internal static int Run(string directory, bool native)
    {
        Directory.CreateDirectory(directory);
        // The name ends with this process ID, so RunAsync can open it as the restart prefix plus
        // host.Id and signal it; AutoReset means each Set releases a single wait.
        using var complete = new EventWaitHandle(false, EventResetMode.AutoReset, UiStrings.RestartEventPrefix() + Environment.ProcessId);
        var application = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The controller gets a factory that builds a new OpenVrDisplay with the same native flag
        // on each call, and a predicate that is true while the lock file exists in the directory.
        using var controller = new HubController(complete, () => new OpenVrDisplay(native), directory, null, () => File.Exists(Path.Combine(directory, UiStrings.LockFile())), true);
        application.Run();
        return 0;
    }

    /// <summary>
    /// Runs the check sequence against a freshly launched host and returns 0 when every check
    /// passes or 1 when any step throws. Record adds each entry before throwing, so results holds
    /// the passing checks in order plus, at most, the failing one, whose name becomes the exception
    /// message.
    /// </summary>
    internal static async Task<int> RunAsync(string directory, bool native)
    {
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        var results = new List<object>();
        Process host = null;
        Process desktop = null;
        var session = UiStrings.Blank();

        // Appends a result entry and throws on failure so the outer catch ends the run; optional
        // details such as timings or snapshots are serialized with the entry.
        void Record(string name, bool ok, object details = null)
        {
            results.Add(new { name, ok, details });
            if (!ok)
            {
                throw new InvalidOperationException(name);
            }
        }

        // Sends one request through PipeProtocol with a 5000 ms timeout, addressed by host.Id and
        // session, so it works only after the host is started and the ready file parsed.
        async Task<OperationResult> SendRequest(string kind, string data = "", int revision = 0)
        {
            return await PipeProtocol.SendRequestAsync(host.Id, session, kind, data, revision, 5000);
        }

        // The checks compare successive snapshots from this call for Enabled, Frames, Attempts,
        // PresetRevision and Workspace.Connected.
        async Task<SessionSnapshot> GetState()
        {
            return (await SendRequest(UiStrings.StateCommand(), UiStrings.Blank(), 0)).State;
        }

        // Unlike SendRequest, writes a caller-built SessionMessage as a raw frame, letting checks
        // reuse a message Id, change Protocol or substitute Session. One 5000 ms token covers
        // connect, write and read, and the pipe name is the PipeProtocol channel for host.Id and
        // session plus the shared suffix.
        async Task<OperationResult> SendCommand(SessionMessage request)
        {
            using var pipe = new NamedPipeClientStream(UiStrings.PipeServer(), PipeProtocol.BuildChannelName(host.Id, session) + UiStrings.SharedPipeSuffix(), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            using var timeout = new CancellationTokenSource(5000);
            await pipe.ConnectAsync(timeout.Token);
            await PipeProtocol.WriteFrameAsync(pipe, request, timeout.Token);
            return await PipeProtocol.ReadFrameAsync<OperationResult>(pipe, timeout.Token);
        }

        try
        {
            try
            {
                var dashboardDirectory = Path.Combine(directory, UiStrings.ReleaseDirectory());
                Directory.CreateDirectory(dashboardDirectory);
                // Writing with false must make the first applications entry point at the dashboard
                // executable inside the release directory.
                ManifestManager.WriteManifest(dashboardDirectory, false);
                using (var activeManifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(dashboardDirectory, UiStrings.ManifestFile()))))
                {
                    Record("manifest active during code", activeManifest.RootElement.GetProperty(UiStrings.ApplicationsKey())[0].GetProperty(UiStrings.ExecutableKey()).GetString() == Path.Combine(dashboardDirectory, UiStrings.DashboardExecutable()));
                }

                // The check expects writing true and then null to leave compatibility enabled,
                // i.e. null keeps the previous setting, and writing false afterwards to turn it
                // off.
                ManifestManager.WriteManifest(dashboardDirectory, true);
                ManifestManager.WriteManifest(dashboardDirectory, null);
                Record("legacy executable active", ManifestManager.IsCompatibilityEnabled(dashboardDirectory));
                ManifestManager.WriteManifest(dashboardDirectory, false);
                Record("legacy executable retained", !ManifestManager.IsCompatibilityEnabled(dashboardDirectory));

                // Tests SnapshotWriter coalescing: the callback signals firstWrite and then blocks
                // its first call on writeGate for up to 5000 ms, so every later Enqueue lands
                // while the writer is busy.
                using (var writeGate = new ManualResetEventSlim())
                using (var firstWrite = new ManualResetEventSlim())
                {
                    var writes = 0;
                    var written = UiStrings.Blank();
                    using (var nativeWriter = new SnapshotWriter((key, payload) =>
                    {
                        // Interlocked keeps the count exact when the callback runs on another
                        // thread; only the first call parks on the gate.
                        if (Interlocked.Increment(ref writes) == 1)
                        {
                            firstWrite.Set();
                            writeGate.Wait(5000);
                        }

                        written = payload;
                    }))
                    {
                        nativeWriter.Enqueue(UiStrings.WriterKey(), UiStrings.InitialPayload());
                        // firstWrite within 2000 ms shows the initial enqueue reached the callback
                        // on its own before the burst.
                        Record("initial transaction isolated", firstWrite.Wait(2000));
                        var measured = Stopwatch.StartNew();
                        // 1000 more enqueues while the first write is blocked; with the initial
                        // one that makes 1001, the revision the final check expects.
                        for (var index = 0; index < 1000; index++)
                        {
                            nativeWriter.Enqueue(UiStrings.WriterKey(), index.ToString());
                        }

                        // Under 500 ms with Completed.Revision still 0 means Enqueue returned
                        // without waiting for the blocked callback and no write has completed yet.
                        Record("writer does not wait for encoder", measured.ElapsedMilliseconds < 500 && nativeWriter.Completed.Revision == 0, new
                        {
                            elapsed = measured.ElapsedMilliseconds
                        });
                        writeGate.Set();
                        // After release, Stop must finish within 3000 ms with exactly two callback
                        // calls: the blocked first one and one carrying the latest payload, the
                        // 1000 queued in between having collapsed into it, while Revision 1001
                        // still counts every enqueue.
                        Record("latest transaction retained after contention", nativeWriter.Stop(3000) && writes == 2 && written == UiStrings.LatestPayload() && nativeWriter.Completed.Revision == 1001, new
                        {
                            writes,
                            payload = written
                        });
                    }
                }

                var lockFile = Path.Combine(directory, UiStrings.LockFile());
                // The lock file exists while the host starts, so the controller's lock predicate
                // is true; the next checks expect the host to stay inactive and refuse activation
                // until the file is deleted.
                File.WriteAllText(lockFile, UiStrings.LockFileContent());
                // Starts the host child; the third argument is EnabledFlag for native runs and
                // DriverArgument otherwise.
                host = Process.Start(ProcessLauncher.CreateStartInfo(new[] { UiStrings.BootstrapCommand(), directory, native ? UiStrings.EnabledFlag() : UiStrings.DriverArgument() }));
                await WaitUntil(() => File.Exists(Path.Combine(directory, UiStrings.ReadyFile())));
                using (var initialHost = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, UiStrings.ReadyFile()))))
                {
                    // The Session value read here addresses all later pipe traffic.
                    session = initialHost.RootElement.GetProperty("Session").GetString();
                }

                await Task.Delay(1000);
                // A stop request must succeed and leave the host disabled with no process file,
                // meaning no desktop child has registered yet.
                var bypassed = (await SendRequest(UiStrings.StopCommand(), UiStrings.Blank(), 0)).Ok;
                if (bypassed)
                {
                    bypassed = !(await GetState()).Enabled;
                }

                Record("internal session bypasses transport", bypassed && !File.Exists(Path.Combine(directory, UiStrings.ProcessFile())));
                // An enable request made while the lock file exists must fail.
                var planted = await SendRequest(UiStrings.EnableCommand(), UiStrings.Blank(), 0);
                Record("planted activation is rejected", !planted.Ok);
                File.Delete(lockFile);
                // With the lock file gone the host proceeds; the wait needs both files WatchWindow
                // writes, the process file after about 100 ms and the screenshot after about 2 s.
                await WaitUntil(() => File.Exists(Path.Combine(directory, UiStrings.ProcessFile())) && File.Exists(Path.Combine(directory, UiStrings.ScreenshotFile())));
                using (var managedHost = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, UiStrings.ProcessFile()))))
                {
                    desktop = Process.GetProcessById(managedHost.RootElement.GetProperty("process").GetInt32());
                }

                var before = await GetState();
                // The desktop must be a separate process from the host, with the workspace already
                // connected.
                Record("disabled host starts inert", desktop.Id != host.Id && before.Workspace.Connected, before);

                var probe = await SendRequest(UiStrings.GetConfigurationCommand(), UiStrings.Blank(), 0);
                var probeSettings = JsonSerializer.Deserialize<WidgetState>(probe.Data);
                // Flipping TextOnly makes the write a real change; the message uses protocol 1, a
                // fresh Guid and the fetched revision.
                probeSettings.Configuration.TextOnly = !probeSettings.Configuration.TextOnly;
                var initialization = new SessionMessage(1, session, Guid.NewGuid(), UiStrings.SetConfigurationCommand(), JsonSerializer.Serialize(probeSettings.Configuration), probeSettings.Revision);
                // Sends the identical message twice concurrently; both must succeed while the
                // revision advances by exactly one, e.g. probe revision 4 ends at 5, so the
                // repeated message Id is applied once.
                var activeTransfers = await Task.WhenAll(SendCommand(initialization), SendCommand(initialization));
                var activeOutcomes = activeTransfers.All(result => result.Ok);
                if (activeOutcomes)
                {
                    var activeSettings = await SendRequest(UiStrings.GetConfigurationCommand(), UiStrings.Blank(), 0);
                    activeOutcomes = JsonSerializer.Deserialize<WidgetState>(activeSettings.Data).Revision == probeSettings.Revision + 1;
                }

                Record("active transfers serialize", activeOutcomes);
                // Resending with probeSettings.Revision, now stale, must be rejected.
                var explicitRevision = await SendRequest(UiStrings.SetConfigurationCommand(), JsonSerializer.Serialize(probeSettings.Configuration), probeSettings.Revision);
                Record("explicit initialization revision rejected", !explicitRevision.Ok);
                var activeSettingsResult = await SendRequest(UiStrings.GetConfigurationCommand(), UiStrings.Blank(), 0);
                var activeRevision = JsonSerializer.Deserialize<WidgetState>(activeSettingsResult.Data).Revision;
                // Writing the same configuration with the current revision must succeed, and the
                // check requires the revision to stay at activeRevision afterwards.
                var currentRevision = (await SendRequest(UiStrings.SetConfigurationCommand(), JsonSerializer.Serialize(probeSettings.Configuration), activeRevision)).Ok;
                if (currentRevision)
                {
                    currentRevision = JsonSerializer.Deserialize<WidgetState>((await SendRequest(UiStrings.GetConfigurationCommand(), UiStrings.Blank(), 0)).Data).Revision == activeRevision;
                }

                Record(UiStrings.CurrentRevisionCheck(), currentRevision);

                var presets = JsonSerializer.Deserialize<Preset[]>((await SendRequest(UiStrings.GetPresetsCommand(), UiStrings.Blank(), 0)).Data);
                // presets[0] is read without a length check; an empty array throws here and ends
                // the run like a failed check.
                var firstPreset = presets[0];
                var firstState = (await GetState()).PresetRevision;
                var applied = await SendRequest(UiStrings.ApplyWorkspaceCommand(), JsonSerializer.Serialize(new WorkspaceCommand(UiStrings.ApplyPresetAction(), firstPreset.Id, firstPreset.Name, UiStrings.Blank())), 0);
                // Applying the first preset must leave exactly two workspaces in the project file
                // as loaded by ProjectStore.
                Record("preset applies real separate workspaces", applied.Ok && ProjectStore.Load(Path.Combine(directory, UiStrings.ProjectFile())).Workspaces.Count == 2);
                await Task.Delay(350);
                var applying = await GetState();
                Record("application remains monotonic", applying.PresetRevision > firstState);
                // Single throws unless applied.Data holds exactly one preset with an Id other than
                // the first, which ends the run.
                var restored = JsonSerializer.Deserialize<Preset[]>(applied.Data).Single(preset => preset.Id != firstPreset.Id);

                // Assigning with TestWorkspaceName must be accepted and add a workspace of that
                // name; the same request with OtherWorkspaceName must be rejected.
                var connectedRestore = await SendRequest(UiStrings.ApplyWorkspaceCommand(), JsonSerializer.Serialize(new WorkspaceCommand(UiStrings.AssignWorkspaceAction(), restored.Id, restored.Name, UiStrings.TestWorkspaceName())), 0);
                Record("connected preset is accepted", connectedRestore.Ok && ProjectStore.Load(Path.Combine(directory, UiStrings.ProjectFile())).Workspaces.Any(workspace => workspace.Name == UiStrings.TestWorkspaceName()));
                var disconnectedRestore = await SendRequest(UiStrings.ApplyWorkspaceCommand(), JsonSerializer.Serialize(new WorkspaceCommand(UiStrings.AssignWorkspaceAction(), restored.Id, restored.Name, UiStrings.OtherWorkspaceName())), 0);
                Record(UiStrings.UnknownWorkspaceCheck(), !disconnectedRestore.Ok);
                // Renaming the other preset to TestWorkspaceName must succeed; renaming the first
                // preset to its existing name must fail.
                var renamed = await SendRequest(UiStrings.ApplyWorkspaceCommand(), JsonSerializer.Serialize(new WorkspaceCommand(UiStrings.RenamePresetAction(), restored.Id, UiStrings.TestWorkspaceName(), UiStrings.Blank())), 0);
                Record(UiStrings.RenameCheck(), renamed.Ok);
                var renamedFirst = await SendRequest(UiStrings.ApplyWorkspaceCommand(), JsonSerializer.Serialize(new WorkspaceCommand(UiStrings.RenamePresetAction(), firstPreset.Id, firstPreset.Name, UiStrings.Blank())), 0);
                Record(UiStrings.RenameFirstCheck(), !renamedFirst.Ok);

                // Each with-expression copies the accepted message, changes one field and gives a
                // new Id, so the rejection comes from protocol 99 or the foreign session alone,
                // not from a repeated Id.
                var invalid = await SendCommand(initialization with { Protocol = 99, Id = Guid.NewGuid() });
                Record("unsupported protocol names existing revision", !invalid.Ok);
                var foreign = await SendCommand(initialization with { Session = UiStrings.ForeignSession(), Id = Guid.NewGuid() });
                Record(UiStrings.ForeignSessionCheck(), !foreign.Ok);
                var unauthorized = await PipeProtocol.SendRequestAsync(host.Id, session, UiStrings.UnauthorizedCommand(), UiStrings.Blank(), 0, 5000);
                Record(UiStrings.UnauthorizedCheck(), !unauthorized.Ok);

                // Signals the desktop's freeze event, named with its PID, making WatchWindow write
                // the freeze file and block its UI thread for 10 s.
                using (var freeze = EventWaitHandle.OpenExisting(UiStrings.FreezeEventPrefix() + desktop.Id))
                {
                    freeze.Set();
                }

                await WaitUntil(() => File.Exists(Path.Combine(directory, UiStrings.FreezeFile())));
                before = await GetState();
                var samples = new List<SessionSnapshot>();
                // Eight samples about one second apart fall inside that 10 s stall; the load probe
                // alternates true and false and must answer within 1000 ms each time.
                for (var index = 0; index < 8; index++)
                {
                    await Task.Delay(1000);
                    var loaded = Stopwatch.StartNew();
                    var measurement = await SendRequest(UiStrings.LoadProbeCommand(), (index % 2 == 0).ToString(), 0);
                    Record("transport remains serviced under load " + index, measurement.Ok && loaded.ElapsedMilliseconds < 1000, new
                    {
                        elapsed = loaded.ElapsedMilliseconds
                    });
                    samples.Add(await GetState());
                }

                // The return file must still be absent, every sample must show more frames than
                // before the stall, and the last must be over 300 ahead, so the host kept
                // rendering while its child was frozen.
                Record("retained frame samples advance", !File.Exists(Path.Combine(directory, UiStrings.ReturnFile())) && samples.All(sample => sample.Frames > before.Frames) && samples[samples.Count - 1].Frames - before.Frames > 300, samples);
                await WaitUntil(() => File.Exists(Path.Combine(directory, UiStrings.ReturnFile())));
                // Once the stall ends the desktop must still be alive; it is then killed and
                // frames must keep advancing over the next second.
                Record(UiStrings.FrozenDesktopCheck(), !desktop.HasExited);
                var oldDesktop = desktop.Id;
                desktop.Kill();
                await desktop.WaitForExitAsync();
                before = await GetState();
                await Task.Delay(1000);
                Record(UiStrings.FramesAfterKillCheck(), (await GetState()).Frames > before.Frames);

                // Signals the restart event Run created with the host's PID, then polls the
                // process file until it names a different PID; the catch treats a missing, partly
                // written or malformed file as not ready yet.
                using (var restart = EventWaitHandle.OpenExisting(UiStrings.RestartEventPrefix() + host.Id))
                {
                    restart.Set();
                }

                await WaitUntil(() =>
                {
                    try
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, UiStrings.ProcessFile())));
                        return document.RootElement.GetProperty("process").GetInt32() != oldDesktop;
                    }
                    catch
                    {
                        return false;
                    }
                });
                using (var recoveredDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, UiStrings.ProcessFile()))))
                {
                    // The old Process object is disposed before the variable is pointed at the new
                    // child.
                    desktop.Dispose();
                    desktop = Process.GetProcessById(recoveredDocument.RootElement.GetProperty("process").GetInt32());
                }

                var replaced = await GetState();
                // Attempts must be exactly 1 after this replacement, with the new child running.
                Record(UiStrings.ReplacementCheck(), replaced.Attempts == 1 && !desktop.HasExited);
                // Disable must succeed and clear Enabled; enable must then reconnect the
                // workspace, and one second later Attempts must be 2 with frames advancing.
                var disabled = (await SendRequest(UiStrings.DisableCommand(), UiStrings.Blank(), 0)).Ok;
                if (disabled)
                {
                    disabled = !(await GetState()).Enabled;
                }

                Record(UiStrings.DisableCheck(), disabled);
                var enabled = (await SendRequest(UiStrings.EnableCommand(), UiStrings.Blank(), 0)).Ok;
                if (enabled)
                {
                    enabled = (await GetState()).Workspace.Connected;
                }

                Record(UiStrings.EnableCheck(), enabled);
                before = await GetState();
                await Task.Delay(1000);
                var recovered = await GetState();
                Record(UiStrings.RecoveryCheck(), recovered.Attempts == 2 && recovered.Workspace.Connected && recovered.Frames > before.Frames, recovered);
                // Reset gets 15000 ms instead of the usual 5000; afterwards the host must be
                // disabled and a further enable refused.
                var reset = (await PipeProtocol.SendRequestAsync(host.Id, session, UiStrings.ResetCommand(), UiStrings.Blank(), 0, 15000)).Ok;
                if (reset)
                {
                    reset = !(await GetState()).Enabled;
                }

                Record(UiStrings.ResetCheck(), reset);
                var blockedEnable = await SendRequest(UiStrings.EnableCommand(), UiStrings.Blank(), 0);
                Record(UiStrings.BlockedEnableCheck(), !blockedEnable.Ok);

                // Deleting the old freeze file lets the wait below observe the new stall, so exit
                // is requested while the new desktop is frozen.
                File.Delete(Path.Combine(directory, UiStrings.FreezeFile()));
                using (var freeze = EventWaitHandle.OpenExisting(UiStrings.FreezeEventPrefix() + desktop.Id))
                {
                    freeze.Set();
                }

                await WaitUntil(() => File.Exists(Path.Combine(directory, UiStrings.FreezeFile())));
                var exitChild = Stopwatch.StartNew();
                await SendRequest(UiStrings.ExitCommand(), UiStrings.Blank(), 0);
                // The host must exit within 8 s and the frozen desktop within 5 s more; WaitAsync
                // throws TimeoutException otherwise, landing in the catch.
                await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
                await desktop.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Record("exit request bounds host", host.ExitCode == 0 && exitChild.ElapsedMilliseconds < 8000, new
                {
                    elapsed = exitChild.ElapsedMilliseconds
                });
                // Success writes ok true with every result; the catch writes ok false, the
                // exception text and the results up to the failing one.
                File.WriteAllText(Path.Combine(directory, UiStrings.ResultsFile()), JsonSerializer.Serialize(new { ok = true, native, results }, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(directory, UiStrings.ResultsFile()), JsonSerializer.Serialize(new { ok = false, native, error = ex.ToString(), results }, new JsonSerializerOptions { WriteIndented = true }));
                return 1;
            }
        }
        finally
        {
            // Runs on both paths: a still-running host is asked to exit and given 5 s, and any
            // failure there, including the request itself, falls back to Kill.
            if (host != null && !host.HasExited)
            {
                try
                {
                    await SendRequest(UiStrings.ExitCommand(), UiStrings.Blank(), 0);
                    await host.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch
                {
                    host.Kill();
                }
            }

            if (desktop != null && !desktop.HasExited)
            {
                desktop.Kill();
            }

            desktop?.Dispose();
            host?.Dispose();
        }
    }

    /// <summary>
    /// In the desktop process, a visible-mode file means the window is shown normally and not
    /// watched; otherwise it is moved off-screen to -10000, -10000, kept off the taskbar and
    /// watched.
    /// </summary>
    internal static void PrepareHiddenWindow(MainWindow window, string directory)
    {
        if (File.Exists(Path.Combine(directory, UiStrings.VisibleModeFile())))
        {
            WindowPresenter.Show(window, directory);
            return;
        }

        Directory.CreateDirectory(directory);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -10000;
        window.Top = -10000;
        window.ShowInTaskbar = false;
        WatchWindow(window, directory);
    }

    /// <summary>
    /// A 100 ms dispatcher timer writes the process file on its first tick and then polls the
    /// freeze event without blocking on every tick. When set, it writes the freeze file, sleeps 10
    /// s on the UI thread and writes the return file, both holding TickCount64. A one-shot 2 s
    /// timer renders the window into a PNG screenshot file.
    /// </summary>
    internal static void WatchWindow(MainWindow window, string directory)
    {
        // Named with this PID so RunAsync can open it as the freeze prefix plus desktop.Id;
        // AutoReset lets each Set trigger one stall.
        var freeze = new EventWaitHandle(false, EventResetMode.AutoReset, UiStrings.FreezeEventPrefix() + Environment.ProcessId);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        var ready = false;
        timer.Tick += (_, _) =>
        {
            if (!ready)
            {
                ready = true;
                File.WriteAllText(Path.Combine(directory, UiStrings.ProcessFile()), JsonSerializer.Serialize(new
                {
                    process = Environment.ProcessId,
                    path = Environment.ProcessPath,
                    compatibility = MitaFen.UpdateCore.ProcessLaunchMode.Compatibility
                }));
            }
            if (freeze.WaitOne(0))
            {
                File.WriteAllText(Path.Combine(directory, UiStrings.FreezeFile()), Environment.TickCount64.ToString());
                // Sleeping on the dispatcher thread halts both timers and the window for the full
                // 10 s, which is the stall the host must survive.
                Thread.Sleep(10000);
                File.WriteAllText(Path.Combine(directory, UiStrings.ReturnFile()), Environment.TickCount64.ToString());
            }
        };
        timer.Start();
        window.Closed += (_, _) =>
        {
            timer.Stop();
            freeze.Dispose();
        };
        var capture = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        capture.Tick += (_, _) =>
        {
            // Stopping first makes the capture happen once.
            capture.Stop();
            window.UpdateLayout();
            // Size comes from the laid-out ActualWidth and ActualHeight truncated to int; 96 DPI
            // makes one pixel equal one device-independent unit.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(directory, UiStrings.ScreenshotFile()));
            encoder.Save(stream);
        };
        capture.Start();
        window.Closed += (_, _) => capture.Stop();
    }

    /// <summary>
    /// Polls every 50 ms until condition returns true, throwing TimeoutException once TickCount64
    /// passes the deadline; the 15000 ms default allows about 300 polls. A condition already true
    /// returns at once, and exceptions from condition reach the caller.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition, int milliseconds = 15000)
    {
        var deadline = Environment.TickCount64 + milliseconds;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline)
            {
                throw new TimeoutException();
            }

            await Task.Delay(50);
        }
    }

    /// <summary>
    /// IHeadsetSession built by Run's factory. Without native it only counts calls and reports
    /// connected after Start; with native it runs an OpenVR background session with one overlay and
    /// checks ray hits against it.
    /// </summary>
    private sealed class OpenVrDisplay : IHeadsetSession, IDisposable
    {
        private bool native;
        private readonly Stopwatch clock;
        private OverlaySurface overlay;
        private bool shown;
        private long hits;
        private long reads;
        /// <summary>
        /// Filled by GetDeviceToAbsoluteTrackingPose; its length of 64 is reported in
        /// MemoryResources.
        /// </summary>
        private readonly TrackedDevicePose_t[] poses;

        public OpenVrDisplay(bool native)
        {
            this.native = native;
            clock = Stopwatch.StartNew();
            poses = new TrackedDevicePose_t[64];
        }

        public bool Connected { get; private set; }

        public SessionState SessionStatus => new SessionState(Connected, shown, UiStrings.SessionStatusName(), 1, $"{UiStrings.ReadsLabel()}{reads}{UiStrings.HitsLabel()}{hits}");

        /// <summary>
        /// Milliseconds since construction or the last Start, whose Restart resets the clock.
        /// </summary>
        public double FrameTime => clock.Elapsed.TotalMilliseconds;

        public double HeadsetHz => 90d;

        public bool HeadsetConnected => Connected;

        public bool ShutdownRequested => false;

        public string BackgroundStage => UiStrings.Blank();

        public string InputWarning => UiStrings.Blank();

        public object DiagnosticSnapshot => new { Connected, native, shown, reads, hits };

        public object MemoryResources => new { overlays = overlay == null ? 0 : 1, poses = poses.Length };

        /// <summary>
        /// Native init errors throw before Connected is set, so Dispose then skips OpenVR.Shutdown.
        /// The overlay gets a 256x128 label bitmap and sits at translation (0, -100, -2).
        /// </summary>
        public void Start()
        {
            if (native)
            {
                var error = EVRInitError.None;
                OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background, UiStrings.Blank());
                if (error != EVRInitError.None)
                {
                    throw new InvalidOperationException(error.ToString());
                }

                overlay = new OverlaySurface(UiStrings.TestOverlayKey(), 60u);
                var painter = new HudPainter(256, 128, true, null, false, 2, null, null, UiStrings.Blank(), 0d, null);
                painter.DrawLabel(UiStrings.TestOverlayLabel(), 20d, 40d, 20, null, 0d, false, true);
                overlay.UploadBitmap(painter.RenderBitmap());
                overlay.SetPlacement(Matrix4x4.CreateTranslation(0f, -100f, -2f), 1f, 1f);
                overlay.SetVisible(true);
            }

            clock.Restart();
            Connected = true;
        }

        public void Stop()
        {
            if (native)
            {
                // Refreshes poses, then slides the overlay along x by sin(elapsed seconds) × 0.1,
                // e.g. 0.1 at about 1.57 s.
                OpenVR.System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseStanding, 0f, poses);
                var offset = (float)Math.Sin(clock.Elapsed.TotalSeconds) * 0.1f;
                overlay.SetPlacement(Matrix4x4.CreateTranslation(offset, -100f, -2f), 1f, 1f);
                // The ray starts at the same x offset and y -100 and points along -z, so it should
                // meet the overlay 2 units away; misses within 500 ms of Start are ignored, later
                // ones throw.
                var parameters = new VROverlayIntersectionParams_t
                {
                    eOrigin = ETrackingUniverseOrigin.TrackingUniverseStanding,
                    vSource = new HmdVector3_t { v0 = offset, v1 = -100f },
                    vDirection = new HmdVector3_t { v2 = -1f }
                };
                var intersection = default(VROverlayIntersectionResults_t);
                if (OpenVR.Overlay.ComputeOverlayIntersection(overlay.Handle, ref parameters, ref intersection))
                {
                    hits++;
                }
                else if (clock.ElapsedMilliseconds > 500)
                {
                    throw new InvalidOperationException(UiStrings.OverlayIntersectionMissed());
                }
            }

            // reads counts every call in either mode and, with hits, feeds the status text.
            reads++;
        }

        public void Pause()
        {
        }

        /// <summary>
        /// Resume and Flush only toggle shown, which SessionStatus and DiagnosticSnapshot report.
        /// </summary>
        public void Resume()
        {
            shown = true;
        }

        public void Flush()
        {
            shown = false;
        }

        public void Reset()
        {
        }

        public void Update()
        {
        }

        /// <summary>
        /// Shuts OpenVR down only for a native session that reached Connected, then clears
        /// Connected so a second Dispose skips Shutdown.
        /// </summary>
        public void Dispose()
        {
            overlay?.Dispose();
            overlay = null;
            if (native && Connected)
            {
                OpenVR.Shutdown();
            }

            Connected = false;
        }
    }
}
