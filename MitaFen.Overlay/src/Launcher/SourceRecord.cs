/*
 * FrameRateLimiter gates ticks to the display rate, normalised to 10–1000 Hz (otherwise 60). Its
 * schedule is realigned whenever the rate changes.
 */
namespace Launcher;

internal sealed record SourceRecord(string Source);

internal sealed class FrameRateLimiter
{
    private double next = double.NaN, rate;

    internal static double MinClampedRate(double displayHz, double renderHz) => Math.Min(NormalizeRate(displayHz), NormalizeRate(renderHz));

    internal static double ClampRate(double displayHz) => Math.Min(120, NormalizeRate(displayHz));

    public static double NormalizeRate(double displayHz) => double.IsFinite(displayHz) && displayHz is >= 10 and <= 1000 ? displayHz : 60;

    public bool TryTick(double elapsed, double displayHz)
    {
        displayHz = NormalizeRate(displayHz);
        var frame = 1000 / displayHz;
        if (displayHz != rate)
        {
            rate = displayHz;
            next = Math.Floor(elapsed / frame) * frame;
        }
        if (double.IsNaN(next)) next = elapsed;
        if (elapsed + .001 < next) return false;
        // Moves past any missed frames. At 100 Hz (10 ms frames), with next at 30 and elapsed at
        // 57, next becomes 30 + 3×10 = 60.
        next += Math.Max(1, Math.Floor((elapsed - next) / frame) + 1) * frame;
        return true;
    }

    public void Reset()
    {
        next = double.NaN;
        rate = 0;
    }
}
