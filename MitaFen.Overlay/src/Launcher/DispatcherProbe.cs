/*
 * Runs a timing probe on the current thread's WPF dispatcher, writes a PASS/FAIL report to
 * outputPath, and returns 0 on pass or 1 otherwise. In the first phase, a DispatchPump callback
 * counts its calls and re-entry depth. On its first call it pushes a nested frame that a 400 ms
 * Send-priority timer ends, then queues two Input items that record the call count. The outer
 * frame ends after twelve calls or after a 3 s watchdog. The second phase floods the queue with
 * self-requeuing Input items and times how fast a second pump callback ends a recovery frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;
using System.Text.Json;
using System.IO;
using MitaFen.Core;
using Dispatch;
using Localization;
namespace Launcher;

internal static class DispatcherProbe
{
    internal static int Run(string outputPath)
    {
        // depth goes up on entry and down in finally, so maxDepth stays 1 unless the callback is
        // re-entered during the nested frame.
        int depth = 0, maxDepth = 0, frames = 0;
        bool nestedCompleted = false;
        var dispatcher = Dispatcher.CurrentDispatcher;
        int downAt = -1, upAt = -1;
        var outer = new DispatcherFrame();
        using (new DispatchPump(dispatcher, () =>
        {
            int d = ++depth; maxDepth = Math.Max(maxDepth, d);
            int f = ++frames;
            try
            {
                if (f == 1)
                {
                    var nested = new DispatcherFrame();
                    var timer = new DispatcherTimer(DispatcherPriority.Send)
                    { Interval = TimeSpan.FromMilliseconds(400) };
                    timer.Tick += (_, _) => { timer.Stop(); nested.Continue = false; };
                    timer.Start();
                    Dispatcher.PushFrame(nested);
                    nestedCompleted = true;
                    // These run after the nested frame returns; the pass check expects both to see
                    // frames == 1, meaning they ran before the callback's second call.
                    dispatcher.BeginInvoke(DispatcherPriority.Input, () => downAt = frames);
                    dispatcher.BeginInvoke(DispatcherPriority.Input, () => upAt = frames);
                }
                Thread.Sleep(4);
                // The outer frame ends after the twelfth call; the watchdog below limits the wait
                // if calls stop arriving.
                if (frames >= 12) outer.Continue = false;
            }
            finally { depth--; }
        }, null, null))
        {
            var watchdog = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            watchdog.Tick += (_, _) => { watchdog.Stop(); outer.Continue = false; };
            watchdog.Start();
            Dispatcher.PushFrame(outer);
            watchdog.Stop();
        }
        var recoveryFrame = new DispatcherFrame();
        int recovered = 0; bool promoted = false;
        var clock = Stopwatch.StartNew();
        long until = Environment.TickCount64 + 900;
        Action flood = null!;
        flood = () =>
        {
            // Each run requeues itself at Input priority until 900 ms have passed or the recovery
            // callback has run, keeping the queue busy while recovery is timed.
            if (Environment.TickCount64 < until && recovered == 0)
                dispatcher.BeginInvoke(DispatcherPriority.Input, flood);
        };
        dispatcher.BeginInvoke(DispatcherPriority.Input, flood);
        using (new DispatchPump(dispatcher,
            () => { recovered++; recoveryFrame.Continue = false; },
            value => { if (value.StartsWith(UiStrings.avl())) promoted = true; }, null))
        {
            Dispatcher.PushFrame(recoveryFrame);
        }
        long recoveryMilliseconds = clock.ElapsedMilliseconds;
        // Passing needs recovery under 100 ms, a string starting with UiStrings.avl() seen by the
        // second callback, exactly one recovery call, and the first phase's depth, ordering and
        // count expectations.
        bool pass = recoveryMilliseconds < 100 && promoted && recovered == 1
                    && nestedCompleted && maxDepth == 1 && downAt == 1 && upAt == 1 && frames >= 12;
        // The directory is taken from the full path, so a bare file name still resolves to the
        // working directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        File.WriteAllText(outputPath,
$$"""
{{(pass ? "PASS" : "FAIL")}}
recovery_ms={{recoveryMilliseconds}}
promoted={{promoted}}
recovered={{recovered}}
nested_completed={{nestedCompleted}}
max_restoration_depth={{maxDepth}}
down_frame={{downAt}}
up_frame={{upAt}}
frames={{frames}}

""");
        return pass ? 0 : 1;
    }
}
