/*
 * A background thread wakes about once a millisecond on a high-resolution waitable timer and, each
 * time, either queues one frame callback onto the WPF dispatcher or checks on the callback already
 * queued. The pending flag keeps at most one callback outstanding: the loop sets it before
 * queuing, and Run clears it when the tick ends, or the loop clears it if the operation was
 * aborted. Run keeps running maxima for queue wait, the gap between dispatches and tick length,
 * and the loop reports and resets them every 2 s while tracing. SetActive switches between the
 * fast cadence and a one-second idle pulse, and Dispose stops the thread and waits for it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Launcher;
using Microsoft.Win32.SafeHandles;
namespace Dispatch
{
    // Paces the overlay frame callback from a dedicated thread with a high-resolution waitable
    // timer and queues it onto the WPF dispatcher at Background priority; a callback that is
    // still waiting after 4 ms is promoted to Loaded priority.
    internal sealed class DispatchPump : IFramePump, IDisposable
    {
        /// <summary>
        /// Flag and access mask passed to CreateWaitableTimerEx to ask for a high-resolution timer
        /// with full access.
        /// </summary>
        private const uint CreateWaitableTimerHighResolution = 2;
        private const uint TimerAllAccess = 0x1F0003;

        private readonly Thread worker;
        private readonly Dispatcher dispatcher;
        private readonly Action tick;
        private readonly Action dispatchTick;
        private readonly Action<string>? report;
        private readonly Func<bool>? reportEnabled;
        /// <summary>
        /// Written by the caller's thread and read by the worker, so both flags are volatile.
        /// </summary>
        private volatile bool stopped;
        private volatile bool active = true;
        private readonly AutoResetEvent scheduleChanged = new(false);
        /// <summary>
        /// Holds 0 or 1, is shared by the worker and the dispatcher thread, and is only touched
        /// through Volatile or Interlocked.
        /// </summary>
        private int pending;
        private int disposed;
        /// <summary>
        /// The loop holds the last queued operation so it can promote it or see that it was
        /// aborted.
        /// </summary>
        private DispatcherOperation? operation;
        /// <summary>
        /// Written on the worker just before each queue and read in Run to measure how long the
        /// callback waited.
        /// </summary>
        private long queuedAt;
        private long lastReport;
        private long lastPromotionReport;
        private int promotions;
        private long callbacks;
        /// <summary>
        /// Only Run touches this, on the dispatcher thread; 0 means no dispatch has happened yet.
        /// </summary>
        private long lastDispatchAt;
        private long maxQueueWait;
        private long maxDispatchGap;
        private long maxTick;

        [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeWaitHandle CreateWaitableTimerEx(IntPtr attributes, string? name, uint flags, uint desiredAccess);

        [DllImport("kernel32.dll", EntryPoint = "SetWaitableTimer", SetLastError = true)]
        private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr completionArgument, bool resume);

        [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
        private static extern uint WaitForSingleObject(SafeWaitHandle handle, uint milliseconds);

        public DispatchPump(Dispatcher dispatcher, Action tick, Action<string>? report = null, Func<bool>? reportEnabled = null)
        {
            this.dispatcher = dispatcher;
            this.tick = tick;
            this.report = report;
            this.reportEnabled = reportEnabled;
            // The delegate is cached once so that each BeginInvoke does not allocate a new one
            // from the method group.
            dispatchTick = Run;
            // A background thread does not keep the process alive if Dispose is never called.
            worker = new Thread(Loop) { IsBackground = true, Name = "MitaFen overlay plane" };
            worker.Start();
        }

        private void Loop()
        {
            // Created lazily while active and disposed when the pump goes inactive or the loop
            // exits.
            TimerResolution? resolution = null;
            using SafeWaitHandle waitTimer = CreateWaitableTimerEx(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
            try
            {
                while (!stopped)
                {
                    if (!active)
                    {
                        resolution?.Dispose();
                        resolution = null;
                        // While inactive, still pulse once a second unless the schedule changes.
                        if (scheduleChanged.WaitOne(1000)) continue;
                    }
                    else
                    {
                        resolution ??= new TimerResolution();
                        // Relative due time of 1 ms in 100 ns units.
                        long dueTime = -10000L;
                        // If the timer handle is invalid or cannot be armed, this falls back to
                        // Sleep(1). Otherwise the wait is capped at 20 ms so a missed signal
                        // cannot stall the loop.
                        if (waitTimer.IsInvalid || !SetWaitableTimer(waitTimer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false))
                            Thread.Sleep(1);
                        else
                            WaitForSingleObject(waitTimer, 20);
                    }

                    // Checked after every wait, because Dispose or dispatcher shutdown may happen
                    // during it.
                    if (stopped || dispatcher.HasShutdownStarted) break;
                    // A null reportEnabled counts as enabled, since null != false is true.
                    bool traceScheduler = active && report is not null && reportEnabled?.Invoke() != false;

                    if (Volatile.Read(ref pending) == 0)
                    {
                        // Pending and queuedAt are set before BeginInvoke. If they were set after
                        // it, Run could finish first and its cleared flag would be overwritten
                        // with 1, and the pump would never queue again.
                        Interlocked.Exchange(ref pending, 1);
                        queuedAt = StopwatchMilliseconds();
                        // The exception is swallowed only during dispatcher shutdown; at any other
                        // time it propagates.
                        try { operation = dispatcher.BeginInvoke(DispatcherPriority.Background, dispatchTick); }
                        catch (InvalidOperationException) when (dispatcher.HasShutdownStarted) { break; }
                    }
                    else if (operation is { } current)
                    {
                        long waiting = StopwatchMilliseconds() - queuedAt;
                        // An aborted operation never runs Run, so pending would stay at 1 forever.
                        // Clearing it lets the next pass queue a new callback.
                        if (current.Status == DispatcherOperationStatus.Aborted) Interlocked.Exchange(ref pending, 0);
                        else if (waiting >= 4 && current.Status == DispatcherOperationStatus.Pending && current.Priority == DispatcherPriority.Background)
                        {
                            // The status check for Background means each operation is promoted at
                            // most once.
                            current.Priority = DispatcherPriority.Loaded;
                            promotions++;
                            long now = StopwatchMilliseconds();
                            if (traceScheduler && now - lastPromotionReport >= 2000) { lastPromotionReport = now; report?.Invoke($"overlay schedule priority-promoted after waitMs={waiting}"); }
                        }
                    }

                    // Interlocked.Exchange reads each counter and resets it, so every report
                    // covers only the window since the previous one.
                    if (traceScheduler && StopwatchMilliseconds() - lastReport >= 2000)
                    {
                        lastReport = StopwatchMilliseconds();
                        report?.Invoke($"overlay schedule pending={Volatile.Read(ref pending)} status={operation?.Status} ageMs={lastReport - queuedAt} promote={promotions} ticks={Interlocked.Exchange(ref callbacks, 0)} maxWaitMs={Interlocked.Exchange(ref maxQueueWait, 0)} maxGapMs={Interlocked.Exchange(ref maxDispatchGap, 0)} maxTickMs={Interlocked.Exchange(ref maxTick, 0)} loaded={App.Controls.ProcessLauncher.Loaded}");
                    }
                }
            }
            finally
            {
                resolution?.Dispose();
            }
        }

        private void Run()
        {
            long start = StopwatchMilliseconds();
            // Queue wait is the time from the worker's queuedAt to the start of this dispatch.
            Record(ref maxQueueWait, start - Interlocked.Read(ref queuedAt));
            if (lastDispatchAt != 0) Record(ref maxDispatchGap, start - lastDispatchAt);
            lastDispatchAt = start;
            Interlocked.Increment(ref callbacks);
            // After Dispose the tick is skipped. The finally still clears pending, even if tick
            // throws; without that no further callback would be queued.
            try { if (!stopped) tick(); }
            finally { Record(ref maxTick, StopwatchMilliseconds() - start); Interlocked.Exchange(ref pending, 0); }
        }

        /// <summary>
        /// A lock-free maximum: it retries the compare-exchange only while value is still larger
        /// than the stored one. For example, with 5 stored and value 8 it stores 8, and with 9
        /// stored it does nothing.
        /// </summary>
        private static void Record(ref long target, long value)
        {
            for (long known = Interlocked.Read(ref target); value > known; known = Interlocked.Read(ref target))
            {
                long previous = Interlocked.CompareExchange(ref target, value, known);
                if (previous == known) break;
            }
        }

        /// <summary>
        /// The signal happens only on a real change, and it ends an idle one-second wait so that
        /// activation takes effect at once.
        /// </summary>
        public void SetActive(bool value) { if (active != value) { active = value; scheduleChanged.Set(); } }

        // Monotonic milliseconds from the high-resolution performance counter.
        private static long StopwatchMilliseconds() => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;

        /// <summary>
        /// Dispose signals the event so an idle wait ends, then joins the worker before disposing
        /// the event the worker may still be waiting on.
        /// </summary>
        public void Dispose()
        {
            // Disposal is idempotent.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            stopped = true;
            scheduleChanged.Set();
            worker.Join();
            scheduleChanged.Dispose();
        }
    }
}
