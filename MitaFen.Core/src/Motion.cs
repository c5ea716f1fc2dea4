/*
 * FadeMotion moves a linear value toward 1 or 0 by elapsed time over the enter or exit duration
 * and returns it smoothstepped. ClockMotion keeps the current and previous formatted time plus a
 * start time, so a 220 ms transition can be drawn between them.
 */
namespace MitaFen.Core;

public sealed class FadeMotion
{
    double last = double.NaN;
    public float Value { get; private set; }
    public float Update(double now, bool shown, int enter = 220, int exit = 140)
    {
        // The first update after Snap or Reset gets dt 0, and gaps are capped at 100 so a stall
        // cannot jump the fade. For example, enter 220 with dt 55 adds 0.25.
        var dt = double.IsNaN(last) ? 0 : Math.Clamp(now - last, 0, 100);
        last = now;
        Value = Math.Clamp(Value + (float)(dt / (shown ? enter : exit)) * (shown ? 1f : -1f), 0, 1);
        // Smoothstep easing: a linear 0.5 stays 0.5, while 0.25 becomes about 0.156.
        return Value * Value * (3 - 2 * Value);
    }
    public void Snap(bool shown) { Value = shown ? 1 : 0; last = double.NaN; }
    public void Reset() { Value = 0; last = double.NaN; }
}
public sealed class ClockMotion
{
    public string Current { get; private set; } = "";
    public string Previous { get; private set; } = "";
    public double Started { get; private set; }
    public void Update(DateTime time, double now, bool justShown, bool twelveHour = false, bool reduced = false)
    {
        var next = time.ToString(twelveHour ? "h:mm" : "HH:mm");
        // Backdating Started by 220 makes Progress report 1 at once, so no transition is shown.
        if (justShown || reduced || Current.Length == 0) { Current = Previous = next; Started = now - 220; return; }
        if (next == Current) return;
        Previous = Current; Current = next; Started = now;
    }
    public double Progress(double now) => Math.Clamp((now - Started) / 220, 0, 1);
}
