/*
 * Tracks when a retry is next due, doubling the wait after each failure, and only while enabled.
 */
using System;
namespace Launcher;
internal sealed class RetryBackoff
{
    private int failures;
    private double next;
    internal bool Enabled { get; private set; }
    internal void Enable() { Enabled = true; failures = 0; next = 0; }
    internal void Disable() { Enabled = false; }
    internal bool IsDue(double now) => Enabled && now >= next;
    /// <summary>
    /// Successive delays are 3000, 6000, 12000, 24000, then 30000 capped.
    /// </summary>
    internal void ScheduleNextAttempt(double now) => next = now + Math.Min(30000, 3000 * Math.Pow(2, Math.Min(failures++, 4)));
    internal void ResetFailures() => failures = 0;
}
