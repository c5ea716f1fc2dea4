using Launcher;
using App.Host;
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;

namespace Desktop;

/// <summary>
/// Polls one runtime process until it exits, reports stopping, or Dispose cancels. Polling runs
/// every 250 ms while the desktop is active and every 1000 ms otherwise.
/// </summary>
internal sealed class HudClient : HostService, IDisposable
{
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Ordinary requests and the priority kinds have separate pools of 16 and 2 slots, so a backlog
    /// of ordinary requests cannot block a priority one.
    /// </summary>
    private readonly SemaphoreSlim actions = new(16), priorityActions = new(2);
    /// <summary>
    /// Last time frame progress was seen. InputWarning reports a stall once this is more than 3 s
    /// old.
    /// </summary>
    private long frameProgressAt = Stopwatch.GetTimestamp();
    private readonly Action<string> log;
    private SessionSnapshot snapshot; internal SessionSnapshot Snapshot => Volatile.Read(ref snapshot); internal readonly int ProcessId; internal readonly string Session;
    private volatile bool desktopActive = true;
    private readonly SemaphoreSlim presentationGate = new(1, 1);
    private int presentationRevision;

    public event System.Action RuntimeShutdown; internal event System.Action DesktopSleepRequested;

    internal HudClient(int process, string session, Action<string> log)
    {
        ProcessId = process; Session = session; this.log = log;
        // Placeholder snapshot, so Snapshot is never null before the first successful read.
        snapshot = new SessionSnapshot(1, session, process, Localization.UiStrings.aWY(), true, 0, new SessionState(false, false, Localization.UiStrings.Bx(), 0, Localization.UiStrings.Bx()), Localization.UiStrings.Bx(), 0L, 0L, Localization.UiStrings.Bx(), 0, false, Localization.UiStrings.Bx(), false);
        this.MonitorProcessAsync();
    }

    internal async System.Threading.Tasks.Task SetPresentationAsync(bool active, bool hidden)
    {
        desktopActive = active;
        // The revision is taken before waiting on the gate. Only the newest caller sends, so rapid
        // toggles collapse into one request carrying the final state.
        int revision = Interlocked.Increment(ref presentationRevision);
        await presentationGate.WaitAsync(stop.Token);
        try { if (revision == Volatile.Read(ref presentationRevision)) await SendAsync(Localization.UiStrings.cA(), System.Text.Json.JsonSerializer.Serialize(new WindowVisibility(System.Environment.ProcessId, active, hidden))); }
        finally { presentationGate.Release(); }
    }

    private async System.Threading.Tasks.Task MonitorProcessAsync()
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(ProcessId);
            using var observer = SharedMemoryReader.TryOpen(ProcessId, Session);
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    if (process.HasExited) { RuntimeShutdown?.Invoke(); return; }
                    // The observer is null when shared memory could not be opened. A null read
                    // falls back to a pipe request with a 1500 ms timeout.
                    var state = observer?.Read();
                    if (state is null)
                    {
                        var result = await PipeProtocol.SendRequestAsync(ProcessId, Session, Localization.UiStrings.StateCommand(), Localization.UiStrings.Bx(), 0, 1500).ConfigureAwait(false);
                        if (!result.Ok) throw new System.InvalidOperationException(result.Error);
                        state = result.State;
                    }
                    if (state is not null)
                    {
                        // Compared against the previous snapshot before it is replaced below. The
                        // stall timer keeps ageing only while in this state with an unchanged
                        // frame count.
                        if (state.State != Localization.UiStrings.dalbezo() || state.Frames != Snapshot.Frames || state.State != Snapshot.State) Volatile.Write(ref frameProgressAt, Stopwatch.GetTimestamp());
                        Volatile.Write(ref snapshot, state);
                        if (state.Stopping) { RuntimeShutdown?.Invoke(); return; }
                        // Raised on every poll while the flag stays set, not once.
                        if (state.DesktopSleepRequested) DesktopSleepRequested?.Invoke();
                    }
                }
                catch (System.Exception exception)
                {
                    bool stillRunning;
                    // HasExited can itself throw, and that is treated as exited.
                    try { stillRunning = !process.HasExited; } catch { stillRunning = false; }
                    if (!stillRunning) { RuntimeShutdown?.Invoke(); return; }
                    // Keeps the last good snapshot but marks it with a warning. Only
                    // InvalidOperationException is logged.
                    Volatile.Write(ref snapshot, Snapshot with { InputWarning = Localization.UiStrings.Bag() });
                    if (exception is System.InvalidOperationException) log(exception.Message);
                }
                await System.Threading.Tasks.Task.Delay(desktopActive ? 250 : 1000, stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (System.ArgumentException) { if (!stop.IsCancellationRequested) RuntimeShutdown?.Invoke(); }
    }

    internal async System.Threading.Tasks.Task<OperationResult> SendAsync(string kind, string data = "", int revision = 0)
    {
        var semaphore = kind == Localization.UiStrings.DisableCommand() || kind == Localization.UiStrings.ExitCommand() || kind == Localization.UiStrings.ci() ? priorityActions : actions;
        // Does not wait. A full pool fails the request immediately.
        if (!semaphore.Wait(0)) throw new System.InvalidOperationException(Localization.UiStrings.BaH());
        try { var result = await PipeProtocol.SendRequestAsync(ProcessId, Session, kind, data, revision, kind == Localization.UiStrings.cC() ? 60000 : kind == Localization.UiStrings.CZ() ? 14000 : 12000).ConfigureAwait(false); return result.Ok ? result : throw new System.InvalidOperationException(result.Error); }
        finally { semaphore.Release(); }
    }

    /// <summary>
    /// Nothing awaits an async void, so failures are only logged here.
    /// </summary>
    private async void Post(string kind, string data = "")
    { try { await SendAsync(kind, data); } catch (System.Exception exception) { log(exception.Message); } }

    public void RequestRefresh() => this.Post(Localization.UiStrings.EnableCommand(), Localization.UiStrings.Bx());
    public void RequestPriorityUpdate() => this.Post(Localization.UiStrings.DisableCommand(), Localization.UiStrings.Bx());
    public void OnIdle() { }
    /// <summary>
    /// Sends the inverse of the last polled value, so a stale snapshot can repeat a toggle.
    /// </summary>
    public void SetWorkspaceVisibility() => this.Post(Localization.UiStrings.FrameWindow(), (!Status.WorkspaceShown).ToString());
    public void RequestPause() => this.Post(Localization.UiStrings.cB(), Localization.UiStrings.Bx());
    public void RequestResume() => this.Post(Localization.UiStrings.SettingsWindow(), Localization.UiStrings.Bx());
    internal void RequestPriorityRestart() => this.Post(Localization.UiStrings.ExitCommand(), Localization.UiStrings.Bx());

    public ServiceState State => System.Enum.TryParse<ServiceState>(this.Snapshot.State, out var state) ? state : ServiceState.Waiting;
    public bool Enabled => this.Snapshot.Enabled;
    public int Attempts => this.Snapshot.Attempts;
    public SessionState Status => this.Snapshot.Workspace;
    /// <summary>
    /// An explicit warning wins. Otherwise a stall warning shows when connected with no progress
    /// for over 3 s. A null HeadsetConnected falls back to Workspace.Connected.
    /// </summary>
    public string InputWarning => this.Snapshot.InputWarning.Length > 0 ? this.Snapshot.InputWarning : this.Snapshot.State == Localization.UiStrings.dalbezo() && (this.Snapshot.HeadsetConnected ?? this.Snapshot.Workspace.Connected) && Stopwatch.GetElapsedTime(Volatile.Read(ref frameProgressAt)).TotalSeconds > 3 ? Localization.UiStrings.aWx() : Localization.UiStrings.Bx();
    public object DiagnosticSnapshot => this.Snapshot;
    public object MemoryResources => new ProcessMemoryResource<int>(this.ProcessId);
    public void Dispose() => this.stop.Cancel();
    // The controls of HostService, forwarded to the host under the names above.
    void HostService.Start() => RequestRefresh();
    void HostService.Connect() => OnIdle();
    void HostService.Pause() => RequestPriorityUpdate();
    void HostService.ToggleWorkspace() => SetWorkspaceVisibility();
    void HostService.Suspend() => RequestPause();
    void HostService.Resume() => RequestResume();
}
