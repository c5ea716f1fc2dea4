using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.UpdateCore;
using UiStrings = Localization.UiStrings;

namespace App;

/// <summary>Owns the overlay host, desktop child, queue, diagnostics, updates, and tray lifecycle.</summary>
internal sealed partial class HubController : IDisposable
{
    /// <summary>Runs one bounded lifecycle iteration for commands, state, logs, and update shutdown.</summary>
    private void Poll()
    {
        if (stopping)
        {
            return;
        }

        // Reap startup registration independently of window cleanup.
        if (startupRegistration is { HasExited: true })
        {
            // ExitCode is read only after HasExited. The handle is released and nulled, so this
            // runs once per registration.
            if (startupRegistration.ExitCode != 0)
            {
                LogDiagnostic(UiStrings.Cv() + startupRegistration.ExitCode);
            }

            startupRegistration.Dispose();
            startupRegistration = null;
        }

        // Explicit quit wins over a wake request.
        if (exit.WaitOne(0))
        {
            BeginShutdown();

            return;
        }

        if (wake.WaitOne(0))
        {
            LaunchDesktop(false);
        }

        double now = clock.Elapsed.TotalMilliseconds;
        if (now >= nextStatus)
        {
            service.Connect();
            SyncClipboardState();
            UpdateSleepState();
            PublishState();
            // Signalled on each status refresh, and only after CreateUpdateServer has created the
            // handle.
            updateHeartbeat?.Set();
            CompleteCancelledUpdate();
            // The status refresh runs every 250 ms while awake and every 2000 ms while sleeping.
            nextStatus = now + (sleeping ? 2000 : 250);
        }

        // Bound command work within one poll by count and time.
        long cycle = Stopwatch.GetTimestamp();
        int command = 0;
        // At most four commands run per poll, and the 0.5 ms budget is checked only after a
        // command finishes, so one slow command still runs. If the first takes 2 ms, the loop
        // stops after it and the rest wait.
        while (command++ < 4 && mailbox.TryTakeNext(out PipeServer.PendingRequest? request))
        {
            ExecuteCommand(request);
            if (stopping || Stopwatch.GetElapsedTime(cycle).TotalMilliseconds >= 0.5)
            {
                break;
            }
        }

        if (mailbox.Pending > 0)
        {
            // Requests left in the queue schedule another poll at once instead of waiting for the
            // next timer tick.
            SchedulePoll();
        }

        // Diagnostics run only while logging is on, a headset is connected and the host is awake.
        // The three schedules advance independently, every 2, 10 and 30 seconds.
        if (logs.Enabled && service.HeadsetConnected && !sleeping)
        {
            if (now >= nextDiagnostic)
            {
                logs.LogEvent(UiStrings.CW(), service.DiagnosticSnapshot);
                logs.LogEvent(UiStrings.Cw(), new { state = State, queued = mailbox.Pending, desktopPid = desktop is { HasExited: false } ? desktop.Id : 0 });
                nextDiagnostic = now + 2000;
            }

            if (now >= nextMemory)
            {
                logs.LogMemory(service.MemoryResources);
                nextMemory = now + 10000;
            }

            if (now >= nextRecentMemory)
            {
                logs.LogResources(service.MemoryResources);
                nextRecentMemory = now + 30000;
            }
        }
    }

    /// <summary>Executes a submitted public command on the UI thread and returns its result to its exclusive caller.</summary>
    /// <param name="item">The typed caller request and its completion channel.</param>
    private void ExecuteCommand(PipeServer.PendingRequest item)
    {
        WidgetOperations operations = new WidgetOperations();
        operations.Host = this;
        operations.Request = item.Request;
        var request = operations.Request;

        // Only the desktop handshake and the quit request pass while an update is being prepared.
        if ((preparingUpdate || waitingForUpdateCommit) &&
            request.Kind != UiStrings.StateCommand() && request.Kind != UiStrings.ExitCommand())
        {
            item.Completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), UiStrings.CY(), null));

            return;
        }

        try
        {
            if (TryHandleExtensionRequest(item))
            {
                return;
            }

            var completion = item.Completion;
            string? kind = request.Kind;
            if (kind == UiStrings.Cz())
            {
                completion.TrySetResult(new OperationResult(true, JsonSerializer.Serialize<object>(CreateDiagnosticSnapshot()), UiStrings.Bx(), null));

                return;
            }
            else if (kind == UiStrings.cA())
            {
                // Null JSON raises an error here, which the catch below turns into a failed
                // result.
                WindowVisibility hello = JsonSerializer.Deserialize<WindowVisibility>(request.Data) ?? throw new InvalidDataException();

                // This result belongs only to the child generation currently launched by this host.
                if (desktop is null || desktop.HasExited || hello.ProcessId != desktop.Id)
                {
                    throw new InvalidOperationException(UiStrings.cJ());
                }

                desktopActive = hello.Active;
                desktopHidden = hello.Hidden;
                UpdateSleepState();
            }
            else if (kind == UiStrings.StateCommand())
            {
                // Only the state refresh below applies.
            }
            else if (kind == UiStrings.GetPresetsCommand() || kind == UiStrings.ApplyWorkspaceCommand())
            {
                Task changed = SubmitConfigurationAsync(item);
                // Completed tasks are pruned before adding, so the list holds only work that
                // Dispose still needs to wait for.
                pendingWrites.RemoveAll(static task => task.IsCompleted);
                pendingWrites.Add(changed);

                return;
            }
            else if (kind == UiStrings.cD() || kind == UiStrings.cd() || kind == UiStrings.ce())
            {
                Task changed = ApplyPresetAsync(item);
                pendingWrites.RemoveAll(static task => task.IsCompleted);
                pendingWrites.Add(changed);

                return;
            }
            else if (kind == UiStrings.EnableCommand())
            {
                service.Start();
            }
            else if (kind == UiStrings.DisableCommand())
            {
                service.Pause();
            }
            else if (kind == UiStrings.FrameWindow())
            {
                // bool.Parse throws on text other than true or false. The catch below reports it
                // as a failure.
                service.SetWorkspaceShown(bool.Parse(request.Data));
            }
            else if (kind == UiStrings.cB())
            {
                service.Suspend();
            }
            else if (kind == UiStrings.SettingsWindow())
            {
                service.Resume();
            }
            else if (kind == UiStrings.ch())
            {
                LocalizationManager.SelectLanguage(request.Data);
                // Outside test runs the preference is saved. A save failure is logged, and the
                // language stays selected.
                if (testDirectory is null)
                {
                    try
                    {
                        LocalizationManager.SavePreference();
                    }
                    catch (Exception failure)
                    {
                        LogDiagnostic(UiStrings.cj() + failure.Message);
                    }
                }
            }
            else if (kind == UiStrings.cf())
            {
                // Configure diagnostics and restart every schedule when enabled.
                logs.SetEnabled(request.Data == UiStrings.Pa());
                if (logs.Enabled)
                {
                    // Zero makes every diagnostic schedule due on the next poll.
                    nextDiagnostic = nextMemory = nextRecentMemory = 0;
                }
            }
            else if (kind == UiStrings.GetConfigurationCommand())
            {
                RunInBackground(item, operations.SerializeWidgets);

                return;
            }
            else if (kind == UiStrings.SetConfigurationCommand())
            {
                RunInBackground(item, operations.ApplyWidgetConfig);

                return;
            }
            else if (kind == UiStrings.cg())
            {
                if (testDirectory is null)
                {
                    // Outside tests the clipboard monitor is suspended while no headset is
                    // connected.
                    ClipboardMonitor.Shared.SetSuspended(!service.HeadsetConnected);
                }

                RunInBackground(item, operations.ValidateData);

                return;
            }
            else if (kind == UiStrings.CZ())
            {
                SnapshotSaveContext save = new SnapshotSaveContext();
                save.Operations = operations;
                // The snapshot is taken here on the UI thread, before the background save runs.
                save.snapshot = CreateDiagnosticSnapshot();
                RunInBackground(item, save.SaveSnapshot);

                return;
            }
            else if (kind == UiStrings.cC())
            {
                RunInBackground(item, operations.RefreshAfterCheck);

                return;
            }
            else if (kind == UiStrings.cE())
            {
                RunCommandAsync(item);

                return;
            }
            else if (kind == UiStrings.ExitCommand())
            {
                // Move to the shutdown sequence after acknowledging, so another quit cannot queue a second exit.
                completion.TrySetResult(new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), null));
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(BeginShutdown));

                return;
            }
            else if (kind == UiStrings.ci())
            {
                _ = ShutdownAsync(item);

                return;
            }
            else
            {
                completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), UiStrings.cK(), null));

                return;
            }

            // Only synchronous commands reach this point, and they reply with the refreshed state.
            UpdateSleepState();
            PublishState();
            completion.TrySetResult(new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), State));
        }
        catch (Exception failure)
        {
            // TrySetResult does not throw when the request was already completed.
            item.Completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), failure.Message, null));
        }
    }

    /// <summary>Runs a blocking command off the UI thread and signals its submitter only after the action finishes.</summary>
    /// <param name="item">The queued public client command.</param>
    /// <param name="action">The blocking operation that produces state for the response.</param>
    private void RunInBackground(PipeServer.PendingRequest item, Func<Task<OperationResult>> action)
    {
        Task task = Task.Run(async delegate
        {
            try
            {
                // Any exception from the action becomes a failed result, and the submitter is
                // always answered.
                item.Completion.TrySetResult(await action());
            }
            catch (Exception failure)
            {
                item.Completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), failure.Message, null));
            }
        });

        // Only config applies and kinds with this ordinal prefix are tracked, so Dispose waits for
        // these. Other background commands are not awaited at shutdown.
        if (item.Request.Kind == UiStrings.SetConfigurationCommand() || item.Request.Kind.StartsWith(UiStrings.Cd(), StringComparison.Ordinal))
        {
            pendingWrites.RemoveAll(static pending => pending.IsCompleted);
            pendingWrites.Add(task);
        }
    }

    /// <summary>Reads the packaged default preset used when the user config is absent.</summary>
    /// <returns>The template text, or the fallback value when it cannot be read.</returns>
    private static string ReadDefaultPresetTemplate()
    {
        try
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, UiStrings.ck()));
        }
        catch
        {
            // Any read failure falls back to this value.
            return UiStrings.cL();
        }
    }

    /// <summary>Launches the single VR desktop when no live child owns the overlay.</summary>
    /// <param name="hidden">Whether the new child should start hidden until a headset appears.</param>
    private void LaunchDesktop(bool hidden = false)
    {
        // No child is started during an update. The flag lets CompleteCancelledUpdate relaunch
        // once the update is no longer pending.
        if (IsUpdatePending())
        {
            waitingForUpdateCommit = true;

            return;
        }

        // A live child is asked to show itself instead of starting a second one.
        if (desktop is { HasExited: false })
        {
            try
            {
                using EventWaitHandle control = EventWaitHandle.OpenExisting(UiStrings.cl() + desktop.Id);
                control.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }

            return;
        }

        // With a tray present and no headset, a hidden launch only records the hidden state, and
        // no process is started.
        if (hidden && primaryTray is not null && !service.HeadsetConnected)
        {
            desktopActive = false;
            desktopHidden = true;
            UpdateSleepState();
            PublishState();

            return;
        }

        // The previous handle belongs to an exited child and is released before it is replaced.
        desktop?.Dispose();
        desktop = null;
        desktopActive = !hidden;
        desktopHidden = hidden;
        UpdateSleepState();
        ProcessStartInfo info = ProcessLauncher.CreateStartInfo(new string[] { UiStrings.LaunchCommand(), Environment.ProcessId.ToString(), session });
        // Inherited values are removed first, so the child sees these variables only when this
        // host sets them below.
        info.Environment.Remove(UiStrings.cm());
        info.Environment.Remove(UiStrings.cN());
        if (primaryTray is not null)
        {
            info.Environment[UiStrings.cN()] = UiStrings.cn();
        }

        if (hidden)
        {
            info.Environment[UiStrings.cm()] = UiStrings.cn();
        }

        if (testDirectory is not null)
        {
            info.ArgumentList.Add(testDirectory);
        }

        try
        {
            // Process.Start can return null, which the log records as a missing pid.
            desktop = Process.Start(info);
            logs.LogEvent(UiStrings.cO(), new { pid = desktop?.Id });
        }
        catch (Exception exception)
        {
            LogDiagnostic(UiStrings.co() + exception.Message);
        }
    }

    /// <summary>Begins one ordered shutdown through the timer, command queue, and main thread.</summary>
    private void BeginShutdown()
    {
        if (stopping)
        {
            return;
        }

        // Set before any other step, so repeated calls from the tray, the exit handle or the quit
        // command return early, and Poll stops doing work.
        stopping = true;
        timer.Stop();

        PublishState();
        try
        {
            service.Dispose();

            // Ask the desktop child to exit before this process shuts down.
            if (desktop is not null && !desktop.HasExited)
            {
                try
                {
                    using EventWaitHandle control = EventWaitHandle.OpenExisting(UiStrings.Cr() + desktop.Id);
                    control.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { }
            }
        }
        finally
        {
            // Runs even if disposing the service throws, so the application always shuts down.
            application.Shutdown();
        }
    }

    /// <summary>Completes shutdown and releases all host resources owned by the UI loop.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        stopping = true;
        timer.Stop();
        // Wait callbacks are unregistered before the exit handle and the others are disposed, so
        // no callback runs against a disposed handle.
        UnregisterWaitHandles();

        primaryTray?.Dispose();
        primaryTrayIcon?.Dispose();
        runtimeUpdateServer?.Dispose();
        updateHeartbeat?.Dispose();
        dispatcher.UnhandledException -= OnDispatcherUnhandledException;
        application.SessionEnding -= OnSessionEnding;
        service.Dispose();
        mailbox.Dispose();
        exit.Dispose();
        ready.Dispose();
        // Dispose can block for a bounded time: 3000 ms for registration, 3000 for persistence,
        // 3000 for writes, 10000 for extensions and 1500 for the child, or 20.5 s at most.
        if (startupRegistration is not null)
        {
            try
            {
                // Failed startup may leave its background registration child alive.
                if (!startupRegistration.HasExited)
                {
                    startupRegistration.Kill();
                    startupRegistration.WaitForExit(3000);
                }
            }
            finally
            {
                startupRegistration.Dispose();
            }
        }
        // Persistence gets 3000 ms to stop, and a recorded error is logged either way.
        if (!persistence.Stop(3000))
        {
            LogDiagnostic(UiStrings.cP());
        }

        if (persistence.Completed.Error.Length > 0)
        {
            LogDiagnostic(UiStrings.cp() + persistence.Completed.Error);
        }

        if (!Task.WhenAll(pendingWrites).Wait(3000))
        {
            LogDiagnostic(UiStrings.cQ());
        }

        // On the thread pool the extension awaits do not need to resume on this thread, which Wait
        // keeps blocked for up to 10 seconds.
        if (!Task.Run(DisposeExtensionsAsync).Wait(10000))
        {
            LogDiagnostic(UiStrings.cq());
        }

        if (testDirectory is null && ClipboardMonitor.IsCreated)
        {
            ClipboardMonitor.Shared.Dispose();
        }

        if (desktop is { HasExited: false })
        {
            try
            {
                // Keep quit bounded even when the child stalls.
                if (!desktop.WaitForExit(1500))
                {
                    desktop.Kill();
                }
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }

        desktop?.Dispose();
        statePublisher.Dispose();
        logs.Dispose();
    }

    /// <summary>Checks whether a verified update is prepared and waiting for this overlay to stop.</summary>
    /// <returns><c>true</c> when the host must stop before the screen-capture desktop.</returns>
    private bool IsUpdatePending()
    {
        if (updatePending is not null)
        {
            return updatePending();
        }

        // Without this variable the update files are never checked, and a delegate set on the
        // field takes precedence over both.
        if (Environment.GetEnvironmentVariable(UiStrings.cR()) is null)
        {
            return false;
        }

        return UpdateTransaction.Pending(AppContext.BaseDirectory);
    }

    /// <summary>Finishes a cancelled update attempt by reconnecting the extensions and relaunching the desktop.</summary>
    private void CompleteCancelledUpdate()
    {
        // Runs only after an update was deferred and is no longer pending. The relaunch is hidden
        // when the flag is on this process's command line.
        if (!waitingForUpdateCommit || IsUpdatePending())
        {
            return;
        }

        waitingForUpdateCommit = false;
        extensions.Activate();
        service.Start();
        PublishState();
        LaunchDesktop(Environment.GetCommandLineArgs().Contains(UiStrings.cr()));
    }

    /// <summary>Creates the private single-owner channel for the update lifecycle.</summary>
    private void CreateUpdateServer()
    {
        // The name includes this process id, so each host has its own heartbeat. Auto reset means
        // each Set releases one waiter.
        updateHeartbeat = new EventWaitHandle(false, EventResetMode.AutoReset, UiStrings.cS() + Environment.ProcessId);
        runtimeUpdateServer = new UpdateShutdownServer(RequestUpdateShutdown, PostShutdown);
    }

    /// <summary>Returns the active preset revision, refreshing it from the runtime owner or the persistence revision.</summary>
    /// <returns>A counter the named-pipe server compares with its cached preset response.</returns>
    private int GetPresetRevision()
    {
        MitaFen.Shell.HubController? extension = service.RuntimeOwner;
        if (extension is not null)
        {
            RecordPresets(extension.ExportProject());
        }
        else if (presetSaveRevision != persistence.CurrentRevision)
        {
            // With no runtime owner, each persistence revision change bumps the counter once.
            presetSaveRevision = persistence.CurrentRevision;
            presetRevision++;
        }

        return presetRevision;
    }

    /// <summary>Records presets read after a rename, preset change, or save notification.</summary>
    /// <param name="current">The complete ordered preset catalog.</param>
    private void RecordPresets(Preset[] current)
    {
        // Compared element by element in order, so a reorder also counts as a change and bumps the
        // revision.
        if (publishedPresets is null || !publishedPresets.SequenceEqual(current))
        {
            publishedPresets = current;
            presetRevision++;
        }

        // Kept in step so GetPresetRevision does not bump again for a save that this catalog
        // already reflects.
        presetSaveRevision = persistence.CurrentRevision;
    }

    private string PresetConfigPath => Path.Combine(
        testDirectory ?? Roots.Root,
        UiStrings.ProjectFile());

    /// <summary>Returns the stored preset catalog, or a new one when no project file exists yet.</summary>
    private MitaFen.Core.HubProject LoadStoredProject()
    {
        if (!File.Exists(PresetConfigPath))
        {
            return new MitaFen.Core.HubProject();
        }

        return MitaFen.Core.ProjectStore.Load(PresetConfigPath);
    }

    /// <summary>Clears the coalescing flag before polling after external state changes.</summary>
    private void ProcessQueuedPoll()
    {
        // Cleared before polling, so a request arriving during Poll queues a fresh poll.
        Interlocked.Exchange(ref queuedPoll, 0);
        Poll();
    }

    /// <summary>Starts shutdown on the dispatcher when the exit handle is signalled.</summary>
    /// <param name="_">Unused wait state.</param>
    /// <param name="__">Unused timeout flag.</param>
    private void OnExitSignaled(object? _, bool __)
    {
        PostToDispatcher(BeginShutdown);
    }

    /// <summary>Shows the desktop on the dispatcher when the wake handle is signalled.</summary>
    /// <param name="_">Unused wait state.</param>
    /// <param name="__">Unused timeout flag.</param>
    private void OnWakeSignaled(object? _, bool __)
    {
        PostToDispatcher(ShowDesktop);
    }

    private void ShowDesktop()
    {
        LaunchDesktop(false);
    }

    /// <summary>Starts the overlay desktop from a tray-icon click.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private void OnTrayClick(object? _, EventArgs __)
    {
        LaunchDesktop(false);
    }

    /// <summary>Toggles the workspace from the tray menu.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private void OnToggleWorkspaceClick(object? _, EventArgs __)
    {
        service.ToggleWorkspace();
    }

    /// <summary>Suspends the runtime from the tray menu.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private void OnSuspendClick(object? _, EventArgs __)
    {
        service.Suspend();
    }

    /// <summary>Switches the runtime between paused and started and publishes the new state.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private void OnToggleServiceClick(object? _, EventArgs __)
    {
        if (service.Enabled)
        {
            service.Pause();
        }
        else
        {
            service.Start();
        }

        UpdateSleepState();
        PublishState();
    }

    /// <summary>Starts host initialization from the tray and logs any failure.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private async void OnInitializeClick(object? _, EventArgs __)
    {
        try
        {
            await InitializeAsync();
        }
        catch (Exception exception)
        {
            LogDiagnostic(exception.ToString());
        }
    }

    /// <summary>Requests normal quit from the tray menu.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private void OnQuitClick(object? _, EventArgs __)
    {
        BeginShutdown();
    }

    /// <summary>Opens the desktop from the tray menu.</summary>
    /// <param name="_">Unused event publisher.</param>
    /// <param name="__">Unused event data.</param>
    private void OnOpenDesktopClick(object? _, EventArgs __)
    {
        LaunchDesktop(false);
    }

    /// <summary>Disposes the installed extension host.</summary>
    /// <returns>A task that completes after the extensions are disposed.</returns>
    private async Task DisposeExtensionsAsync()
    {
        await extensions.DisposeAsync();
    }

    /// <summary>Runs update preparation on the dispatcher for the update shutdown server.</summary>
    /// <returns>The reply sent back to the update host.</returns>
    private Task<ShutdownReply> RequestUpdateShutdown()
    {
        // Unwrap returns the preparation task itself rather than the dispatcher task that wraps
        // it.
        return dispatcher.InvokeAsync(PrepareUpdateOnDispatcherAsync).Task.Unwrap();
    }

    /// <summary>Refuses update preparation while the desktop child runs, otherwise prepares the update.</summary>
    /// <returns>The reply sent back to the update host.</returns>
    private async Task<ShutdownReply> PrepareUpdateOnDispatcherAsync()
    {
        // Runs on the dispatcher like LaunchDesktop, so the child check cannot interleave with a
        // launch.
        if (desktop is { HasExited: false })
        {
            return new ShutdownReply(false, UiStrings.asd());
        }

        return await PrepareShutdown();
    }

    /// <summary>Queues the ordered shutdown on the dispatcher.</summary>
    private void PostShutdown()
    {
        dispatcher.BeginInvoke(new Action(BeginShutdown));
    }

    /// <summary>Returns the stored preset catalog without starting its native host.</summary>
    /// <returns>A catalog containing the default preset when no project file exists yet.</returns>
    private MitaFen.Core.HubProject ReadStoredProject()
    {
        return File.Exists(PresetConfigPath) ? MitaFen.Core.ProjectStore.Load(PresetConfigPath) : new MitaFen.Core.HubProject();
    }
}
