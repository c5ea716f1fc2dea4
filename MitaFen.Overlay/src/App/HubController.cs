/*
 * Runs the overlay runtime's hub on the UI thread. The constructor wires up the pieces: logging,
 * the extension service, widget layouts, the headset connector, shared-memory state publishing, a
 * named-pipe mailbox, named exit and ready events, a tray icon and a dispatcher timer, then queues
 * startup to run after it returns. Each runtime state is captured as a new SessionSnapshot. It is
 * stored with a volatile write, so pipe and other threads read State without locks, and the same
 * instance goes to shared memory. Wait-handle callbacks, pipe requests and extension capability
 * calls never touch state directly; they are posted back onto the dispatcher.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using MitaFen.UpdateCore;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace App;

internal sealed partial class HubController : IDisposable
{
    private readonly SnapshotRestorer configurationStorage = new(null, null);
    /// <summary>
    /// A single-slot semaphore, so at most one holder enters at a time.
    /// </summary>
    private readonly SemaphoreSlim extensionProjectEdits = new(1, 1);
    private readonly ExtensionService extensions;
    private readonly Dispatcher dispatcher;
    private readonly Application application;
    private readonly DispatcherTimer timer;
    private readonly Stopwatch clock;
    private readonly RuntimeConnector service;
    private readonly DiagnosticsLogger logs;
    private readonly PipeServer mailbox;
    private readonly SharedMemoryWriter statePublisher;
    private readonly EventWaitHandle exit;
    private readonly EventWaitHandle wake;
    private readonly WidgetConfigStore widgets;
    private readonly SnapshotWriter persistence = new(null);
    private readonly List<Task> pendingWrites = [];
    private readonly EventWaitHandle ready;
    /// <summary>
    /// Thirty-two hex digits with no hyphens ("N" format), unique per run, shared by the state
    /// publisher, the pipe server and the test runtime.json.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private readonly string? testDirectory;
    private readonly Func<bool>? updatePending;
    /// <summary>
    /// Replaced whole, never mutated: written by PublishState with Volatile.Write and read through
    /// State.
    /// </summary>
    private SessionSnapshot state;
    private Process? desktop;
    private Process? startupRegistration;
    private bool stopping;
    private bool disposed;
    private bool restarting;
    /// <summary>
    /// A 0/1 flag changed with Interlocked so that at most one ProcessQueuedPoll sits in the
    /// dispatcher queue.
    /// </summary>
    private int queuedPoll;
    private bool sleeping, desktopActive = true, desktopHidden, clipboardActive;
    private int configuredWidgetRevision;
    /// <summary>
    /// Deadlines in milliseconds on the controller's clock; nextPresence gates
    /// RefreshVrAvailability.
    /// </summary>
    private double nextStatus, nextDiagnostic, nextMemory, nextRecentMemory, nextPresence;
    private bool vrAvailable;
    private UpdateShutdownServer? runtimeUpdateServer;
    private EventWaitHandle? updateHeartbeat;
    private bool preparingUpdate, waitingForUpdateCommit;
    private RegisteredWaitHandle? exitWait, wakeWait;
    private NotifyIcon? primaryTray;
    private System.Drawing.Icon? primaryTrayIcon;
    private Task<HubProject>? presetProjectLoad;
    private Preset[]? publishedPresets;
    private int presetRevision;
    private long presetSaveRevision;
    /// <summary>
    /// Hashes the UTF-8 bytes of the text with SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Hex(string prompt) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(prompt)));

    /// <summary>Reads the latest runtime snapshot without waiting for hardware, WebView2, or extension work.</summary>
    internal SessionSnapshot State => Volatile.Read(ref state);

    /// <summary>
    /// Must run on the UI thread: the dispatcher captured here receives every posted action, poll
    /// and capability call. Field order matters because BuildState reads service, widgets, logs and
    /// extensions.
    /// </summary>
    internal HubController(EventWaitHandle wake, Func<IHeadsetSession>? factory = null, string? testDirectory = null, Func<bool>? available = null, Func<bool>? updatePending = null, bool launchDesktop = true)
    {
        dispatcher = Dispatcher.CurrentDispatcher;
        application = Application.Current;
        clock = Stopwatch.StartNew();
        this.wake = wake;
        this.testDirectory = testDirectory;
        this.updatePending = updatePending;
        var logDirectory = testDirectory ?? Roots.Root;
        Directory.CreateDirectory(logDirectory);
        logs = new DiagnosticsLogger(Path.Combine(logDirectory, "runtime.log"), 2 * 1024 * 1024);
        if (testDirectory is null)
        {
            // Only outside test runs. I/O and access failures are logged so startup continues; any
            // other exception escapes the constructor.
            try { ManifestManager.WriteManifest(AppContext.BaseDirectory, null); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { LogDiagnostic(ex.ToString()); }
        }
        // Read before the extension service is built, because that service takes the flag to
        // decide whether startup is deferred.
        waitingForUpdateCommit = IsUpdatePending();
        var extensionState = Path.Combine(logDirectory, "mods");
        var updateResult = ProcessLaunchMode.Executable(Path.Combine(AppContext.BaseDirectory, "updater", "MitaFen.Updater.exe"));
        // The worker sits beside this executable and the bundled packages under Extensions; a
        // test run loads only its own corpus. Startup is deferred while an update waits to be
        // committed, and CompleteCancelledUpdate activates it.
        extensions = new ExtensionService(extensionState, AppContext.BaseDirectory, testDirectory is null ? Path.Combine(AppContext.BaseDirectory, "Extensions") : null, waitingForUpdateCommit, testDirectory is null ? Path.Combine(logDirectory, "Extensions") : Path.Combine(testDirectory, "Extension-Corpus"));
        // Set before anything can run an extension, so diagnostics and capability calls have their
        // sinks from the start.
        extensions.DiagnosticLog = LogDiagnostic;
        extensions.HostHandler = CreateHostHandler();
        // Test runs keep their layouts in their own directory instead of the shared store.
        widgets = testDirectory is null ? WidgetConfigStore.Shared : new WidgetConfigStore(Path.Combine(logDirectory, "widget-layouts.json"));
        // Baseline for SyncClipboardState, which reapplies clipboard settings when the store's
        // revision moves past this value.
        configuredWidgetRevision = widgets.Revision;
        var startup = new StartupContext { Host = this, factory = factory, testDirectory = testDirectory, launchDesktop = launchDesktop };
        // Without a factory the headset session is the overlay's own. Unless told otherwise, VR
        // counts as available once the runtime is installed, a headset is present and the runtime
        // answers within 3 s. Frames are paced by the dispatcher pump, timed against this
        // controller's clock.
        service = new RuntimeConnector(factory ?? startup.CreateService, available ?? (() => OpenVr.Available && OpenVr.WaitForServices(3000)), startup.ElapsedMilliseconds, startup.StartTimedScope, LogDiagnostic);
        // The tray icon does not exist yet, so this first snapshot reports PrimaryTrayAvailable
        // and DesktopSleepRequested as false. It is published before the pipe opens, so the first
        // client already finds a snapshot.
        state = BuildState(); statePublisher = new(Environment.ProcessId, session); statePublisher.Publish(state);
        // The lambda reads State on every request, so clients always get the latest published
        // snapshot rather than this first one.
        mailbox = new PipeServer(session, () => State, LogDiagnostic, SchedulePoll);
        if (testDirectory is not null)
        {
            // The file is written under a unique temp name and then moved over runtime.json with
            // overwrite. A reader sees either the old file or the complete new one, never a
            // partial write.
            var owner = Path.Combine(testDirectory, "runtime.json");
            var temp = Path.Combine(testDirectory, $"runtime.json.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temp, JsonSerializer.Serialize(new { ProcessId = Environment.ProcessId, Session = session, Executable = Environment.ProcessPath, LaunchMode = ProcessLaunchMode.Compatibility }));
            File.Move(temp, owner, true);
        }
        // The process id keeps the names unique per instance; for process 4242 this is
        // "Local\MitaFen.Exit.4242". Exit is auto-reset, so each signal is consumed once. Ready is
        // manual-reset, so it stays signaled after it is set.
        exit = EventHandleFactory.CreateEvent(false, EventResetMode.AutoReset, "Local\\MitaFen.Exit." + Environment.ProcessId);
        ready = EventHandleFactory.CreateEvent(false, EventResetMode.ManualReset, "Local\\MitaFen.Runtime.Ready." + Environment.ProcessId);
        CreateTrayIcon();
        // Must follow the creation of the exit event, which the registration waits on.
        RegisterWaitHandles();
        service.RuntimeShutdown += BeginShutdown;
        application.SessionEnding += OnSessionEnding;
        dispatcher.UnhandledException += OnDispatcherUnhandledException;
        // Background priority ticks yield to input and rendering. UpdateSleepState later moves
        // this between 250 ms and 2000 ms.
        timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += startup.OnTick;
        timer.Start();
        logs.LogEvent("RuntimeStartup", ProcessLauncher.StartupResult);
        logs.LogEvent("RuntimeIdentity", new
        {
            Mode = Roots.ModeName,
            ProcessId = Environment.ProcessId,
            UiThreadId = Environment.CurrentManagedThreadId,
            Session = session,
        });
        // Startup runs after the constructor returns, once the dispatcher processes the queue. The
        // desktop window is its own process, launched there unless launchDesktop is false.
        dispatcher.BeginInvoke(startup.RunStartup);
    }

    /// <summary>
    /// Capability calls arrive from extension threads. Apart from one capability handed straight to
    /// BridgeHelpers, each is routed on the UI dispatcher.
    /// </summary>
    private Task<CapabilityResult> RouteCapabilityRequest(string extension, CapabilityRequest request, CancellationToken ct)
    {
        if (request.Capability == Localization.UiStrings.bx())
        {
            return BridgeHelpers.ExecuteCapabilityAsync(request, ct);
        }
        // Guid.Empty when no live package has this manifest id.
        var activation = extensions.Snapshot.Live.FirstOrDefault(v => v.Package.Manifest.Id == extension)?.Activation ?? Guid.Empty;
        // The call runs at Background priority on the UI dispatcher. Unwrap flattens the nested
        // task, and the token also cancels a call that has not started yet.
        // Workspace and capture requests go to the project; host interaction requests are checked
        // against the extension's grants first.
        var router = new CapabilityRouter { extension = extension, request = request, Host = this, activation = activation, Token = ct };
        return dispatcher.InvokeAsync(router.Route, DispatcherPriority.Background, ct).Task.Unwrap();
    }

    private Func<string, CapabilityRequest, CancellationToken, Task<CapabilityResult>> CreateHostHandler()
    {
        // The interaction catalog is set when the handler is created, before any request can be
        // routed.
        extensions.ConfigureInteractionCatalog(HostCatalog.CreateSnapshot());
        return RouteCapabilityRequest;
    }

    /// <summary>
    /// True if the kind matches any one of five host capability kinds.
    /// </summary>
    private static bool IsHostCapabilityKind(string kind) =>
        kind == Localization.UiStrings.bY() || kind == Localization.UiStrings.by() || kind == Localization.UiStrings.bZ() || kind == Localization.UiStrings.bz() || kind == Localization.UiStrings.CA();

    /// <summary>
    /// Only settings whose TargetKinds include the query's target kind are in scope, and having
    /// none throws InvalidDataException. With Keys null every scoped setting must be granted.
    /// Otherwise each requested key must name a scoped setting and be granted. For keys ["a","x"]
    /// where "x" is not in scope, the lookup yields null and UnauthorizedAccessException is thrown.
    /// An empty Keys array passes.
    /// </summary>
    internal static void ValidateHostSettingsQuery(HostSettingsQuery query, HostCatalogSnapshot catalog, Func<string, bool> granted)
    {
        var scoped = catalog.Settings.Where(v => v.TargetKinds.Contains(query.Target.Kind)).ToArray();
        if (scoped.Length == 0)
        {
            throw new InvalidDataException(Localization.UiStrings.Ca());
        }
        if ((query.Keys is null ? scoped : query.Keys.Select(key => scoped.FirstOrDefault(v => v.Key == key)).ToArray()).Any(v => v is null || !granted(v.Key)))
        {
            throw new UnauthorizedAccessException(Localization.UiStrings.CB());
        }
    }

    /// <summary>
    /// Consulted only in test runs. A missing, unreadable or malformed file counts as false.
    /// </summary>
    private bool ReadStartHiddenFlag()
    {
        try
        {
            if (testDirectory is null)
            {
                return false;
            }
            var path = Path.Combine(testDirectory, "start-hidden.json");
            return File.Exists(path) && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) is { StartHidden: true };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The stopping check comes before the exchange, so shutdown never sets the flag. If the
    /// exchange finds 1, a poll is already queued and this call merges into it.
    /// </summary>
    private void SchedulePoll()
    {
        if (stopping || dispatcher.HasShutdownStarted || Interlocked.Exchange(ref queuedPoll, 1) != 0)
        {
            return;
        }
        try
        {
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ProcessQueuedPoll));
        }
        catch (InvalidOperationException)
        {
            // BeginInvoke failed, so nothing is queued; clearing the flag lets a later call try
            // again.
            Interlocked.Exchange(ref queuedPoll, 0);
        }
    }

    /// <summary>Hosts independently signaled control operations off both the UI and render threads.</summary>
    private void RegisterWaitHandles()
    {
        // The timeout is infinite and the registration is not one-shot, so each signal fires the
        // callback on a pool thread. The callback only posts to the UI dispatcher.
        exitWait = ThreadPool.RegisterWaitForSingleObject(exit, (_, _) => _ = application.Dispatcher.BeginInvoke(BeginShutdown), null, Timeout.Infinite, false);
        wakeWait = ThreadPool.RegisterWaitForSingleObject(wake, (_, _) => _ = application.Dispatcher.BeginInvoke(ShowDesktop), null, Timeout.Infinite, false);
    }

    /// <summary>
    /// Drops the action silently once stopping or dispatcher shutdown has begun, including when
    /// BeginInvoke itself throws.
    /// </summary>
    private void PostToDispatcher(Action action)
    {
        if (stopping || dispatcher.HasShutdownStarted)
        {
            return;
        }
        try
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void UnregisterWaitHandles()
    {
        // Passing null releases each registration without waiting on a completion handle.
        exitWait?.Unregister(null);
        wakeWait?.Unregister(null);
    }

    /// <summary>Releases an exited desktop process and switches the polling interval with the sleep state.</summary>
    private void UpdateSleepState()
    {
        // A desktop process that has exited counts as inactive and hidden, which lets sleep begin.
        if (desktop?.HasExited == true)
        {
            desktop.Dispose();
            desktop = null;
            desktopActive = false;
            desktopHidden = true;
        }
        // Sleeps only when all four hold: desktop inactive, no headset, no update being prepared,
        // and none awaiting commit. For example, once the desktop exits with the headset unplugged
        // and no update under way, the timer drops to 2000 ms.
        var next = !desktopActive && !service.HeadsetConnected && !preparingUpdate && !waitingForUpdateCommit;
        if (sleeping != next)
        {
            sleeping = next;
            logs.LogEvent("RuntimeSleepState", next ? "Sleeping" : "Live");
            // On each sleep transition the status deadline is reset to zero on the clock.
            nextStatus = 0;
        }
        var interval = TimeSpan.FromMilliseconds(sleeping ? 2000 : 250);
        if (timer is not null && timer.Interval != interval)
        {
            // Assigned only when the interval differs from the current one.
            timer.Interval = interval;
        }
    }

    /// <summary>Applies clipboard and headset service requirements during regular state polling rather than on every frame predicate.</summary>
    private void SyncClipboardState()
    {
        // Test runs never touch the shared clipboard monitor.
        if (testDirectory is not null)
        {
            return;
        }
        var headset = service.HeadsetConnected;
        if (headset)
        {
            // Keep the bounded clipboard history current while available without polling widget state per frame.
            if (!clipboardActive || configuredWidgetRevision != widgets.Revision)
            {
                var profile = widgets.Capture();
                ClipboardMonitor.Shared.SetTextOnlyAndLimit(profile.Configuration.TextOnly, profile.Configuration.HistoryLimit);
                configuredWidgetRevision = profile.Revision;
            }
        }
        // Suspends or resumes only on a headset transition, and only when the monitor already
        // exists.
        if (headset != clipboardActive && ClipboardMonitor.IsCreated)
        {
            ClipboardMonitor.Shared.SetSuspended(!headset);
        }
        clipboardActive = headset;
    }

    /// <summary>
    /// Item visibility and labels are worked out each time the menu opens, from the current fields.
    /// On any failure the icon is discarded and logged, and later snapshots report no primary tray.
    /// </summary>
    private void CreateTrayIcon()
    {
        try
        {
            var menu = new ContextMenuStrip();
            var open = menu.Items.Add("Open workspace", null, OnOpenDesktopClick);
            var workspace = menu.Items.Add("Hide VR workspace", null, OnToggleWorkspaceClick);
            var recover = menu.Items.Add("Show windows", null, (_, _) => SafeRecovery.Run(dispatcher));
            menu.Items.Add(new ToolStripSeparator());
            var connection = menu.Items.Add("Disable VR connection", null, OnToggleServiceClick);
            var compatibility = menu.Items.Add("Run compatibility check", null, OnInitializeClick);
            var quit = menu.Items.Add("Quit", null, OnQuitClick);
            menu.Opening += (_, _) =>
            {
                open.Visible = sleeping;
                workspace.Visible = desktopActive && desktop is not null && !preparingUpdate && !waitingForUpdateCommit;
                connection.Text = service.Enabled ? "Disable VR connection" : "Enable VR connection";
                compatibility.Visible = AppRestartDecision.CanRestart(extensions.Snapshot.Live.Any(live => live.ManagementContexts.Length > 0), waitingForUpdateCommit);
                compatibility.Text = service.State == ServiceState.CompatibilityRequired ? "Run compatibility check" : "Re-evaluate in-process extensions";
            };
            // A missing embedded resource throws here and ends in the catch below.
            using var stream = typeof(HubController).Assembly.GetManifestResourceStream("icon.ico") ?? throw new InvalidOperationException("Tray icon is missing.");
            using var icon = new System.Drawing.Icon(stream);
            // A 32×32 copy is kept for the tray; the icon loaded from the stream is disposed at
            // the end of the block.
            primaryTrayIcon = new System.Drawing.Icon(icon, 32, 32);
            primaryTray = new NotifyIcon
            {
                Icon = primaryTrayIcon,
                Text = "VR Desktop HUB Overlay",
                ContextMenuStrip = menu,
                Visible = true
            };
            primaryTray.DoubleClick += OnTrayClick;
        }
        catch (Exception ex)
        {
            primaryTray?.Dispose();
            primaryTray = null;
            LogDiagnostic("Primary tray failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The answer is cached for 2000 ms of clock time. A call at 5000 ms sets the next check to
    /// 7000 ms, and calls before then return the cached value. With no matching process, &amp;&amp;
    /// skips the HMD query.
    /// </summary>
    private bool RefreshVrAvailability()
    {
        var now = clock.Elapsed.TotalMilliseconds;
        if (now < nextPresence)
        {
            return vrAvailable;
        }
        nextPresence = now + 2000;
        var processes = Process.GetProcessesByName(Localization.UiStrings.CU());
        try
        {
            return vrAvailable = processes.Length != 0 && OpenVR.IsHmdPresent();
        }
        finally
        {
            // Each Process object from the lookup is disposed, even if the HMD query throws.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private SessionSnapshot BuildState() => new(1, session, Environment.ProcessId, service.State.ToString(), service.Enabled, service.Attempts, service.Status, service.InputWarning, service.CompletedFrames, service.LastFrameTimestamp, LocalizationManager.Selection, widgets.Revision, logs.Enabled, logs.Error, stopping)
    {
        Sleeping = sleeping,
        DesktopSleepRequested = sleeping && desktopHidden && primaryTray is not null && !preparingUpdate,
        PrimaryTrayAvailable = primaryTray is not null,
        HeadsetConnected = service.HeadsetConnected,
        PresetRevision = GetPresetRevision(),
        ExtensionRevision = extensions.Snapshot.Revision,
        ExtensionStructureRevision = extensions.Snapshot.StructureRevision
    };

    /// <summary>
    /// Builds one snapshot and gives the same instance to in-process readers and to shared memory,
    /// so both see identical values.
    /// </summary>
    private void PublishState()
    {
        var current = BuildState();
        Volatile.Write(ref state, current);
        statePublisher.Publish(current);
    }

    /// <summary>
    /// Each message is recorded twice, as a structured event and as a text line.
    /// </summary>
    private void LogDiagnostic(string value)
    {
        logs.LogEvent("Diagnostic", (object)value);
        logs.LogText("Diagnostic", value);
    }

    /// <summary>
    /// The exception is logged and flushed, but Handled stays false, so it still propagates.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        logs.LogEvent("DispatcherException", e.Exception.ToString());
        logs.Flush();
    }

    private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
        // Logoff or system shutdown starts the same shutdown path as the exit event, without
        // cancelling the session end.
        BeginShutdown();
    }

    /// <summary>Builds diagnostics from retained immutable snapshots; no frame, extension, or synchronous provider call occurs.</summary>
    private object CreateDiagnosticSnapshot()
    {
        // Read once, so every extension field below comes from the same snapshot.
        var extensionState = extensions.Snapshot;
        return new
        {
            GeneratedAt = DateTimeOffset.UtcNow,
            Runtime = State,
            Bridge = service.DiagnosticSnapshot,
            service.MemoryResources,
            Persistence = new { Revision = persistence.CurrentRevision, CompletedRevision = persistence.Completed.Revision, Error = DiagnosticsLogger.Sanitize(persistence.Completed.Error), ConfigurationError = DiagnosticsLogger.Sanitize(service.ConfigurationError) },
            Widgets = new { Revision = widgets.Revision, LoadError = DiagnosticsLogger.Sanitize(widgets.LoadError), ClipboardRunning = ClipboardMonitor.IsCreated, ClipboardError = ClipboardMonitor.IsCreated ? DiagnosticsLogger.Sanitize(ClipboardMonitor.Shared.Error) : "" },
            Extensions = new
            {
                Revision = extensionState.Revision,
                StructureRevision = extensionState.StructureRevision,
                Packages = extensionState.Management.Packages.Select(DelegateCache.ExtensionStatusSelector ??= DelegateCache.Instance.ToExtensionStatusSnapshot).ToArray(),
                Sources = extensionState.Management.SourceErrors.Select(DelegateCache.SourceErrorSelector ??= DelegateCache.Instance.ToSourceErrorSnapshot).ToArray(),
                Providers = extensionState.Providers.Select(DelegateCache.ProviderStateSelector ??= DelegateCache.Instance.ToProviderSnapshot).ToArray()
            },
            Logs = logs.GetBufferedEvents()
        };
    }
}
