/*
 * Manages one headset session built by a factory: Start enables retrying and calls Connect, which
 * creates and starts a session when the runtime is available and the backoff says an attempt is
 * due, then hooks OnFrame to the frame source. Each frame does or skips work according to the
 * pacing limiter and tears the session down when it disconnects, fails or asks to shut down.
 * Ordinary failures schedule a retry, which happens only when Connect is called again;
 * configuration errors and Pause disable retrying until Start.
 */
using App;
using App.Host;
using Launcher;
using Localization;
using System;
using System.Diagnostics;
using System.Threading;
using MitaFen.Shell;
using HubController = MitaFen.Shell.HubController;

namespace Desktop
{
    internal sealed class RuntimeConnector : HostService, IDisposable
    {
        private readonly Func<IHeadsetSession> create;
        private readonly Func<bool> available;
        private readonly Func<double> now;
        private readonly Func<Action, IDisposable> startFrames;
        private readonly Action<string> log;
        private IHeadsetSession session;
        private IDisposable frames;
        private bool disposed;

        internal HubController RuntimeOwner => session as HubController;
        public event Action RuntimeShutdown;
        public ServiceState State { get; private set; }
        public bool Enabled => retry.Enabled;
        public int Attempts { get; private set; }
        internal long CompletedFrames { get; private set; }
        internal long LastFrameTimestamp { get; private set; }
        internal string BackgroundStage => Volatile.Read(in session)?.BackgroundStage ?? UiStrings.awF();
        /// <summary>
        /// Built anew on each read, with both error texts passed through the sanitizer.
        /// </summary>
        public object DiagnosticSnapshot => new
        {
            State = State.ToString(),
            Attempts,
            Connected = session?.Connected == true,
            LastConnectionError = DiagnosticsLogger.Sanitize(lastConnectionError),
            LastConfigurationError = DiagnosticsLogger.Sanitize(ConfigurationError),
            Session = session?.DiagnosticSnapshot
        };
        public object MemoryResources => new
        {
            State = State.ToString(),
            Session = session?.MemoryResources
        };
        public string InputWarning => session?.InputWarning ?? UiStrings.Bx();
        public SessionState Status => session?.SessionStatus ?? new SessionState(false, false, UiStrings.Bx(), 0, UiStrings.Bx());
        internal bool HeadsetConnected => session?.HeadsetConnected == true;
        private readonly RetryBackoff retry = new RetryBackoff();
        private readonly FrameRateLimiter pacing = new FrameRateLimiter();
        private string lastConnectionError = UiStrings.Bx();
        internal string ConfigurationError { get; private set; } = UiStrings.Bx();
        internal RuntimeConnector(Func<IHeadsetSession> create, Func<bool> available, Func<double> now, Func<Action, IDisposable> startFrames, Action<string> log)
        {
            this.create = create;
            this.available = available;
            this.now = now;
            this.startFrames = startFrames;
            this.log = log;
        }

        public void Start()
        {
            // While already enabled, Start neither clears errors nor forces an attempt.
            if (disposed || Enabled) return;
            lastConnectionError = UiStrings.Bx(); ConfigurationError = UiStrings.Bx();
            retry.Enable(); Connect();
        }
        public void Connect()
        {
            if (disposed || !Enabled) return;
            // With a live session, Connect only syncs the frame pump's active flag with the
            // headset connection.
            if (session != null) { (frames as Dispatch.IFramePump)?.SetActive(session.HeadsetConnected); return; }
            if (State == ServiceState.Waiting)
            {
                if (!available()) return;
                retry.Enable();
            }
            if (!retry.IsDue(now())) return;
            // Attempts counts only tries that pass the backoff check.
            Attempts++;
            try
            {
                if (!available()) { State = ServiceState.Waiting; retry.ScheduleNextAttempt(now()); return; }
                State = ServiceState.Connecting;
                // If Start throws, the new session is already stored, so the Reset in the handler
                // disposes it.
                session = create();
                session.Start();
                retry.ResetFailures();
                lastConnectionError = UiStrings.Bx();
                pacing.Reset();
                State = ServiceState.Connected;
                frames = startFrames(OnFrame);
            }
            catch (ProjectIOException error)
            {
                lastConnectionError = error.ToString();
                log(lastConnectionError);
                // Pause runs before ConfigurationError is set because Pause clears it.
                Pause();
                ConfigurationError = error.Message;
            }
            catch (Exception error)
            {
                var text = error.ToString();
                // Identical repeated failures are logged once.
                if (lastConnectionError != text) { lastConnectionError = text; log(text); }
                Reset();
            }
        }

        private void OnFrame()
        {
            if (disposed || session == null || !Enabled) return;
            try
            {
                // The limiter decides per frame whether to call session.Stop and count a completed
                // frame or call session.Pause instead.
                if (pacing.TryTick(session.FrameTime, session.HeadsetHz))
                {
                    session.Stop();
                    CompletedFrames++;
                    LastFrameTimestamp = Stopwatch.GetTimestamp();
                }
                else session.Pause();
                (frames as Dispatch.IFramePump)?.SetActive(session.HeadsetConnected);
                // A requested shutdown disables retrying and ends in Stopped rather than Paused
                // before listeners are told.
                if (session.ShutdownRequested) { Pause(); State = ServiceState.Stopped; RuntimeShutdown?.Invoke(); return; }
                if (!session.Connected) Reset();
            }
            catch (Exception error) { log(error.ToString()); Reset(); }
        }

        private void StopRuntime()
        {
            // Both fields are cleared before disposing so calls made meanwhile see no session;
            // separate catches let the session be disposed even if the frame source throws.
            var currentFrames = frames;
            frames = null;
            var currentSession = session;
            session = null;
            try { currentFrames?.Dispose(); }
            catch (Exception error) { log(UiStrings.awf() + error); }
            try { currentSession?.Dispose(); }
            catch (Exception error) { log(UiStrings.awG() + error); }
        }
        private void Reset()
        {
            StopRuntime();
            // After Pause or Dispose no retry is scheduled and the state set by the caller is
            // kept.
            if (disposed || !Enabled) return;
            retry.ScheduleNextAttempt(now());
            State = ServiceState.Retrying;
        }
        public void Pause()
        {
            retry.Disable(); StopRuntime();
            ConfigurationError = UiStrings.Bx();
            if (!disposed) State = ServiceState.Paused;
        }

        public void ToggleWorkspace() { if (session?.SessionStatus.Connected == true) { if (session.SessionStatus.WorkspaceShown) session.Flush(); else session.Resume(); } }
        /// <summary>
        /// Acts only on a connected session whose shown state differs from the request.
        /// </summary>
        internal void SetWorkspaceShown(bool visible) { if (session?.SessionStatus.Connected == true && session.SessionStatus.WorkspaceShown != visible) { if (visible) session.Resume(); else session.Flush(); } }
        public void Suspend() { if (session?.SessionStatus.Connected == true) session.Reset(); }
        public void Resume() { if (session?.SessionStatus.Connected == true) session.Update(); }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true; Pause(); State = ServiceState.Stopped;
        }
    }
}
