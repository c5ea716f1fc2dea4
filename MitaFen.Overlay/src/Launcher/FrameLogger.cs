/*
 * Times each rendered frame by stage, buffers the samples, and hands JSON-line records to one
 * background writer task through a small bounded queue. The render thread calls BeginFrame, then
 * EndStage or AddStageElapsed for stages 0 to 9, then RecordFrame. RecordFrame summarizes the
 * buffer every 5000 ms or when it fills, and polls OpenVR compositor timing every 1000 ms. Dispose
 * flushes what is left and stops the writer.
 */
namespace Launcher;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Localization;
using Valve.VR;
using static System.MemoryExtensions;
using System.Collections.Generic;

internal sealed class FrameLogger : IDisposable
{
    internal readonly record struct FrameSample(double AtMs, double IntervalMs, double CpuMs, double InputMs,
        double LayoutMs, double CaptureMs, double SurfacesMs, double WristMs, double UiMs,
        double KeyboardPaintMs, double SettingsPaintMs, double ToolbarMs, double StageListMs,
        double InteractionMs, bool Workspace, bool Settings, bool Keyboard, bool Wrist,
        string Drag, int Sources, int Gen0, int Gen2);
    /// <summary>
    /// Returns null when the variable is unset or blank, so callers must null-check before calling
    /// any member.
    /// </summary>
    internal static FrameLogger CreateFromEnvironment()
    {
        string logPath = Environment.GetEnvironmentVariable(UiStrings.Tm());
        return string.IsNullOrWhiteSpace(logPath) ? null : new FrameLogger(logPath);
    }

    private readonly Task writer;
    /// <summary>
    /// The queue holds 8 items; Enqueue drops work when it is full rather than block the frame
    /// loop.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new(8);
    private readonly FrameSample[] buffer = new FrameSample[1024];
    private readonly double[] stages = new double[10];
    private readonly string path;
    private int count, gc0, gc2, dropped;
    private long start, mark;
    private double last = double.NaN, nextBatch, nextCompositor, lastHz = 120;
    private bool disposed;

    private FrameLogger(string path)
    {
        this.path = path;
        // The writer task starts first so that the header is the first record it takes from the
        // queue.
        writer = Task.Run(this.RunWriter);
        this.Enqueue(this.WriteHeader);
    }
    /// <summary>
    /// Before each append, a file over 16 MiB (16777216 bytes) is moved aside under a suffixed
    /// name, replacing any earlier rotated file, so the log starts fresh.
    /// </summary>
    private void Write(object record) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); if (File.Exists(path) && new FileInfo(path).Length > 16777216) File.Move(path, path + UiStrings.QE(), true); File.AppendAllText(path, JsonSerializer.Serialize(record, new JsonSerializerOptions { IncludeFields = true }) + Environment.NewLine); }
    /// <summary>
    /// Each rejected item adds to dropped. That count is never cleared, so later batches report a
    /// running total as lost.
    /// </summary>
    private void Enqueue(Action work) { if (!disposed && !queue.TryAdd(work)) dropped++; }
    internal void BeginFrame() { start = mark = Stopwatch.GetTimestamp(); Array.Clear(stages); gc0 = GC.CollectionCount(0); gc2 = GC.CollectionCount(2); }
    /// <summary>
    /// Charges the time since the previous mark to the stage, then moves the mark, so stages
    /// measured back to back do not overlap.
    /// </summary>
    internal void EndStage(int stage) { long now = Stopwatch.GetTimestamp(); stages[stage] += Stopwatch.GetElapsedTime(mark, now).TotalMilliseconds; mark = now; }
    internal void AddStageElapsed(int stage, long startedAt) => stages[stage] += Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
    internal void RecordFrame(double now, double refreshHz, bool workspace, bool settings, bool keyboard, bool wrist, string drag, int sources,
        double samplingMs, bool samplingBusy, double mediaMs, double notificationMs)
    {
        if (disposed) return; lastHz = refreshHz;
        double duration = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        // The first frame gets interval 0 because last starts as NaN. InteractionMs is whatever
        // time remains after the last EndStage mark.
        buffer[count++] = new FrameSample(now, double.IsNaN(last) ? 0 : now - last, duration,
            stages[0], stages[1], stages[2], stages[3], stages[4], stages[5], stages[6], stages[7], stages[8], stages[9],
            Stopwatch.GetElapsedTime(mark).TotalMilliseconds, workspace, settings, keyboard, wrist, drag, sources,
            GC.CollectionCount(0) - gc0, GC.CollectionCount(2) - gc2);
        last = now;
        // nextBatch starts at 0, so the first frame flushes at once. Flushing when count reaches
        // 1024 keeps the next count++ inside the buffer.
        if (now >= nextBatch || count == buffer.Length) { nextBatch = now + 5000; this.FlushBatch(refreshHz); Action action = delegate { Write(new
        {
            type = UiStrings.aWv(), at = DateTimeOffset.UtcNow, now, sampling = samplingMs, samplingBusy, media = mediaMs, notification = notificationMs
        }); }; Enqueue(action); }
        // m_nSize must hold the struct size for OpenVR. Index 0 asks for the most recent frame.
        // queryMs records how long both calls take on the frame thread.
        if (now >= nextCompositor && OpenVR.Compositor is CVRCompositor compositor) { nextCompositor = now + 1000; Compositor_FrameTiming timing = new() { m_nSize = (uint)Marshal.SizeOf<Compositor_FrameTiming>() }; Compositor_CumulativeStats cumulative = new(); long queryAt = Stopwatch.GetTimestamp(); bool valid = compositor.GetFrameTiming(ref timing, 0); compositor.GetCumulativeStats(ref cumulative, (uint)Marshal.SizeOf<Compositor_CumulativeStats>()); double queryMs = Stopwatch.GetElapsedTime(queryAt).TotalMilliseconds; Action action1 = delegate { this.Write(new
        {
            type = UiStrings.aWW(), at = DateTimeOffset.UtcNow, now, queryMs, valid, timing, cumulative
        }); }; Enqueue(action1); }
    }
    /// <summary>
    /// Copies the samples and resets count before enqueuing, so the writer never reads the buffer
    /// that the frame loop is refilling.
    /// </summary>
    private void FlushBatch(double hz) { if (count == 0) return; var samples = buffer.AsSpan(0, count).ToArray(); count = 0; int lost = dropped; this.Enqueue(delegate { Write(new
    {
            type = UiStrings.aWw(), at = DateTimeOffset.UtcNow, refreshHz = hz, lost,
            frame = Summarize(samples.Select(static s => s.CpuMs).ToArray(), hz),
            interval = Summarize(samples.Where(static s => s.IntervalMs > 0).Select(static s => s.IntervalMs).ToArray(), hz),
            worstFrames = samples.OrderByDescending(static s => Math.Max(s.CpuMs, s.IntervalMs)).Take(12),
            contexts = samples.GroupBy(static s => new { s.Workspace, s.Settings, s.Keyboard, s.Wrist, s.Drag }).Select(static g => new { context = g.Key, count = g.Count() })
        }); }); }
    /// <summary>
    /// The flush comes before disposed is set, because Enqueue ignores work once disposed is true.
    /// The writer gets up to 1500 ms to drain.
    /// </summary>
    public void Dispose() { if (disposed) return; this.FlushBatch(lastHz); disposed = true; queue.CompleteAdding(); writer.Wait(1500); }
    /// <summary>
    /// Errors are swallowed so one failed write does not end the consumer loop.
    /// </summary>
    private void RunWriter() { foreach (Action action in queue.GetConsumingEnumerable()) try { action(); } catch { } }
    private static object Summarize(double[] values, double hz)
    {
        Array.Sort(values);
        if (values.Length == 0) return new { samples = 0 };
        // For 500 sorted values, tail is 495: p99 is values[495] and average covers the top 5. For
        // a single value, tail is 0 and average covers it.
        int tail = (int)(values.Length * .99);
        // over112 counts samples that take longer than one refresh period, 1000/hz ms.
        return new
        {
            samples = values.Length,
            p99 = values[Math.Min(values.Length - 1, tail)],
            average = values.Skip(tail).Average(),
            max = values[^1],
            over112 = values.Count(v => v > 1000 / hz)
        };
    }
    private void WriteHeader() { this.Write(new
            {
                type = UiStrings.gF(), at = DateTimeOffset.UtcNow, pid = Environment.ProcessId,
                version = UiStrings.TN()
            }); }
}
