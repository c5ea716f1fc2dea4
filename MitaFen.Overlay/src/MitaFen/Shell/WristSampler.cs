using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MitaFen.Core;
using Valve.VR;
using Vortice.DXGI;

namespace MitaFen.Shell;

/// <summary>
/// Reads processor, memory and graphics load for the wrist metrics. Processor and 3D engine load
/// are rates, so the first sample after creation only primes them and reports them as
/// unavailable. Samples may run on a worker thread, one at a time.
/// </summary>
internal sealed class WristSampler : IDisposable
{
    private const uint PdhFormatDouble = 0x200;
    /// <summary>
    /// Status returned by the sizing call of PdhGetFormattedCounterArray when items exist and a
    /// buffer is needed.
    /// </summary>
    private const uint PdhMoreData = 0x800007D2;
    private readonly object gate = new();
    /// <summary>
    /// Previous GetSystemTimes readings. ReadProcessor measures from these, so they are written
    /// only there.
    /// </summary>
    private long idle, kernel, user;
    private bool cpuPrimed;
    /// <summary>
    /// Kept across samples, because a rate counter needs two collections on the same query.
    /// </summary>
    private IntPtr query, counter;
    private bool gpuPrimed;
    private IDXGIFactory1? factory;
    private bool disposed;

    internal double LastDurationMs { get; private set; }

    /// <summary>
    /// Each distinct metric is measured at most once per call. Every measured metric ends up in
    /// exactly one of values or reasons. The 0..100 clamp also applies to frame times in
    /// milliseconds.
    /// </summary>
    internal PerformanceSample Sample(WristMetric[] metrics, int adapter)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var start = Stopwatch.GetTimestamp();
            var values = new Dictionary<WristMetric, double>();
            var reasons = new Dictionary<WristMetric, string>();
            var gpuName = string.Empty;
            foreach (var metric in metrics)
            {
                if (values.ContainsKey(metric) || reasons.ContainsKey(metric)) continue;
                double? value = null;
                // Kept as the reason for any metric the switch does not handle.
                string reason = "not measured";
                switch (metric)
                {
                    case WristMetric.Cpu:
                        value = ReadProcessor(out reason);
                        break;
                    case WristMetric.Memory:
                        value = ReadMemory(out reason);
                        break;
                    case WristMetric.Gpu:
                        // Passed by ref so either graphics metric can report the adapter
                        // description. It stays empty when no adapter opened.
                        value = ReadGraphicsLoad(adapter, ref gpuName, out reason);
                        break;
                    case WristMetric.VideoMemory:
                        value = ReadVideoMemory(adapter, ref gpuName, out reason);
                        break;
                    case WristMetric.CpuFrameTime:
                    case WristMetric.GpuFrameTime:
                        value = ReadFrameTime(metric == WristMetric.GpuFrameTime, out reason);
                        break;
                }
                if (value is { } number) values[metric] = Math.Clamp(number, 0, 100);
                else reasons[metric] = reason;
            }
            LastDurationMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            return new PerformanceSample(DateTime.UtcNow, gpuName, values, reasons);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // Set under the lock before the handles close, so a Sample waiting on the lock throws
            // ObjectDisposedException instead of using closed handles.
            disposed = true;
            if (query != IntPtr.Zero) PdhCloseQuery(query);
            query = counter = IntPtr.Zero;
            factory?.Dispose();
            factory = null;
        }
    }

    /// <summary>
    /// Busy time over all time since the previous call: with 400 of 1000 ticks idle the load is 60%.
    /// Kernel time includes idle time.
    /// </summary>
    private double? ReadProcessor(out string reason)
    {
        reason = "processor times unavailable";
        if (!GetSystemTimes(out var idleNow, out var kernelNow, out var userNow)) return null;
        long idleDelta = idleNow - idle, total = kernelNow - kernel + (userNow - user);
        (idle, kernel, user) = (idleNow, kernelNow, userNow);
        bool primed = cpuPrimed;
        cpuPrimed = true;
        reason = "sampling";
        // On the first call the stored times are zero, so the deltas would span all uptime. A zero
        // total would divide by zero.
        if (!primed || total <= 0) return null;
        return 100.0 * (total - idleDelta) / total;
    }

    private static double? ReadMemory(out string reason)
    {
        reason = "memory status unavailable";
        // The length field must hold the structure's size before the call.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return GlobalMemoryStatusEx(ref status) ? status.MemoryLoad : null;
    }

    /// <summary>
    /// The compositor's timing of its last frame, read as the frame log reads it: its render CPU
    /// time, or the GPU time of the whole frame, in milliseconds.
    /// </summary>
    private static double? ReadFrameTime(bool gpu, out string reason)
    {
        reason = "compositor timing unavailable";
        var timing = new Compositor_FrameTiming { m_nSize = (uint)Marshal.SizeOf<Compositor_FrameTiming>() };
        if (OpenVR.Compositor is not CVRCompositor compositor || !compositor.GetFrameTiming(ref timing, 0)) return null;
        return gpu ? timing.m_flTotalRenderGpuMs : timing.m_flCompositorRenderCpuMs;
    }

    private IDXGIAdapter1? OpenAdapter(int index, ref string name)
    {
        // The factory is created once and reused until Dispose. Negative indexes select adapter 0.
        factory ??= DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // An index past the last adapter fails here and is reported as "graphics adapter
        // unavailable".
        if (factory.EnumAdapters1((uint)Math.Max(0, index), out var adapter).Failure) return null;
        name = adapter.Description1.Description;
        return adapter;
    }

    /// <summary>
    /// Local video memory in use over the budget the system gives this adapter.
    /// </summary>
    private double? ReadVideoMemory(int index, ref string name, out string reason)
    {
        reason = "graphics adapter unavailable";
        using var adapter = OpenAdapter(index, ref name);
        if (adapter is null) return null;
        // Only IDXGIAdapter3 offers QueryVideoMemoryInfo. Without it the reason stays "graphics
        // adapter unavailable".
        using var adapter3 = adapter.QueryInterfaceOrNull<IDXGIAdapter3>();
        if (adapter3 is null) return null;
        var info = adapter3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
        reason = "no video memory budget";
        // For example, 3 GiB used of a 4 GiB budget is 75%. Usage above the budget is clamped to
        // 100 by Sample.
        return info.Budget == 0 ? null : 100.0 * info.CurrentUsage / info.Budget;
    }

    /// <summary>
    /// The summed utilization of the adapter's 3D engines, from the GPU Engine performance
    /// counters. Counter instances name the adapter by its LUID.
    /// </summary>
    private double? ReadGraphicsLoad(int index, ref string name, out string reason)
    {
        reason = "graphics adapter unavailable";
        using var adapter = OpenAdapter(index, ref name);
        if (adapter is null) return null;
        var luid = adapter.Description1.Luid;
        // PDH instance names embed the LUID as two eight-digit hex halves. Matching below is a
        // case-insensitive substring test.
        var instance = $"luid_0x{luid.HighPart:X8}_0x{luid.LowPart:X8}";
        reason = "graphics counters unavailable";
        // On failure both handles are reset to zero, so the next sample tries again from scratch.
        if (query == IntPtr.Zero)
        {
            if (PdhOpenQuery(null, IntPtr.Zero, out query) != 0) { query = IntPtr.Zero; return null; }
            if (PdhAddEnglishCounter(query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", IntPtr.Zero, out counter) != 0) { PdhCloseQuery(query); query = counter = IntPtr.Zero; return null; }
        }
        // Each collection is one sample of a rate, so the first only primes the query.
        if (PdhCollectQueryData(query) != 0) return null;
        bool primed = gpuPrimed;
        gpuPrimed = true;
        reason = "sampling";
        if (!primed) return null;
        uint size = 0, count = 0;
        // Sizing call with no buffer. It reports the needed byte size, which covers the name
        // strings the items point to.
        var status = PdhGetFormattedCounterArray(counter, PdhFormatDouble, ref size, ref count, IntPtr.Zero);
        // No running 3D engine instance at all reads as an idle adapter.
        if (status == 0 || size == 0) return status == 0 ? 0 : null;
        if (status != PdhMoreData) return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(counter, PdhFormatDouble, ref size, ref count, buffer) != 0) return null;
            double total = 0;
            int stride = Marshal.SizeOf<CounterItem>();
            for (int item = 0; item < count; item++)
            {
                var entry = Marshal.PtrToStructure<CounterItem>(buffer + item * stride);
                var instanceName = Marshal.PtrToStringUni(entry.Name) ?? string.Empty;
                // Engines of other adapters and items with a bad status are skipped. A sum over
                // several engines can pass 100, and Sample clamps it.
                if (entry.Status == 0 && instanceName.Contains(instance, StringComparison.OrdinalIgnoreCase)) total += entry.Value;
            }
            return total;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Must match MEMORYSTATUSEX field for field, because Length is this structure's marshalled
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    /// <summary>
    /// Must match the PDH item layout for a double value: name pointer, status, then the value at
    /// its 8-byte aligned offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CounterItem
    {
        public IntPtr Name;
        public uint Status;
        public double Value;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhOpenQueryW")]
    private static extern uint PdhOpenQuery(string? source, IntPtr user, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, ref uint count, IntPtr items);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);
}
