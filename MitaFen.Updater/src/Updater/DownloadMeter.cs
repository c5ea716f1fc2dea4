/*
 * Turns a download's byte count into speed, remaining time, idle time and status strings. Reset
 * must run first for each download to set the total, timestamps and baseline sample; Observe then
 * records progress, and Sample and Describe each add a point to the rolling window.
 */
using System.Diagnostics;

namespace MitaFen.Updater;

internal sealed class DownloadMeter
{
    /// <summary>
    /// Optional clock in seconds; when null, the stopwatch started in the constructor is used.
    /// </summary>
    private readonly Func<double>? clockSource;
    private readonly Stopwatch watch;

    private readonly Queue<(double Time, long Received)> samples;
    private double started, lastData;

    public DownloadMeter(Func<double>? clock = null)
    {
        clockSource = clock;
        watch = Stopwatch.StartNew();
        samples = [];
    }

    internal long Received { get; private set; }
    internal long Total { get; private set; }
    private double Now => clockSource?.Invoke() ?? watch.Elapsed.TotalSeconds;

    internal void Reset(long total)
    {
        Received = 0;
        Total = total;
        started = lastData = Now;
        samples.Clear();
        samples.Enqueue((Now, 0));
    }

    internal void Observe(long received)
    {
        // lastData moves only when the count grows, so a repeated or smaller value counts as idle
        // time.
        if (received > Received) lastData = Now;
        Received = received;
    }

    internal (double BytesPerSecond, double? EtaSeconds, double IdleSeconds, double Elapsed) Sample()
    {
        var clock = Now;
        samples.Enqueue((clock, Received));
        while (samples.Count > 1 && samples.Peek().Time < clock - 5) samples.Dequeue();
        var oldest = samples.Peek();
        var span = clock - oldest.Time;
        // Oldest (10 s, 1,000,000) and now (14 s, 3,000,000) give 500,000 B/s; Math.Max keeps the
        // speed at zero if Received fell.
        var speed = span > 0 ? Math.Max(0, Received - oldest.Received) / span : 0;
        var idle = clock - lastData;

        // 进度已有三秒没有新字节：这是卡住，不是真实速度。
        if (idle >= 3) speed = 0;
        // No estimate when the speed is zero or Total is not above Received, e.g. a total of 0.
        var eta = speed > 0 && Total > Received ? (Total - Received) / speed : (double?)null;
        return (speed, eta, idle, clock - started);
    }

    internal string Describe()
    {
        var sample = Sample();
        var eta = sample.EtaSeconds is { } seconds ? Duration(seconds) : "—";
        var stall = sample.IdleSeconds >= 10 ? $" · 已 {sample.IdleSeconds:N0} 秒未收到数据，可取消后重试" : Received == 0 ? " · 等待服务器响应" : "";
        return $"{Size(Received)} / {Size(Total)} · {Size(sample.BytesPerSecond)}/s · 预计剩余 {eta}{stall}";
    }

    internal string Summary() => $"已下载 {Size(Received)} / {Size(Total)} · 用时 {Duration(Now - started)}";

    /// <summary>
    /// Binary units: 1,572,864 bytes gives 1.5 MiB.
    /// </summary>
    internal static string Size(double bytes) => bytes >= 1024 * 1024 * 1024 ? $"{bytes / (1024 * 1024 * 1024):N2} GiB" : bytes >= 1024 * 1024 ? $"{bytes / (1024 * 1024):N1} MiB" : bytes >= 1024 ? $"{bytes / 1024:N1} KiB" : $"{bytes:N0} B";
    /// <summary>
    /// Under a minute rounds up with a floor of one second, so 0.2 gives 1 second; 3725 gives 1
    /// hour 2 minutes.
    /// </summary>
    internal static string Duration(double seconds) => seconds >= 3600 ? $"{(int)seconds / 3600}小时{(int)seconds % 3600 / 60}分" : seconds >= 60 ? $"{(int)seconds / 60}分{(int)seconds % 60}秒" : $"{Math.Max(1, (int)Math.Ceiling(seconds))}秒";
}
