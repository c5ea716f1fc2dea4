/*
 * Self-checks FrameRateLimiter through a check callback. They cover how MinClampedRate clamps and
 * falls back, and how many ticks TryTick gives over ten simulated seconds at common rates. They
 * also check that a repeated timestamp does not fire twice, including after a rate change.
 */
using System;
using Localization;

namespace Launcher;

internal static class RefreshRateTests
{
    internal static void RunChecks(Action<bool, string> check)
    {
        // When both rates are valid, the result is the lower of the two.
        check(
            FrameRateLimiter.MinClampedRate(90d, 60d) == 60d &&
            FrameRateLimiter.MinClampedRate(90d, 144d) == 90d &&
            FrameRateLimiter.MinClampedRate(120d, 144d) == 120d,
            UiStrings.RateClampCheck());
        // A zero requested rate or a NaN second rate falls back to 60.
        check(
            FrameRateLimiter.MinClampedRate(0d, 144d) == 60d &&
            FrameRateLimiter.MinClampedRate(90d, double.NaN) == 60d,
            UiStrings.RateFallbackCheck());
        check(FrameRateLimiter.MinClampedRate(90d, 30d) == 30d, UiStrings.RateLowerCheck());

        // Ten thousand one-millisecond steps must give rate×10 ticks within one, e.g. 59.94
        // expects 599.4, so 599 or 600 passes.
        foreach (double rate in new[] { 60d, 90d, 120d, 144d, 59.94 })
        {
            FrameRateLimiter limiter = new();
            int ticks = 0;
            for (int millisecond = 0; millisecond < 10000; millisecond++)
            {
                if (limiter.TryTick(millisecond, rate))
                {
                    ticks++;
                }
            }

            check(
                Math.Abs(ticks - rate * 10d) <= 1d,
                UiStrings.TickCountCheckPrefix() + rate.ToString() + UiStrings.TickCountCheckSuffix());
        }

        FrameRateLimiter repeated = new();
        repeated.TryTick(0d, 60d);
        // A second call at the same timestamp must return false, even right after a tick at that
        // timestamp.
        check(repeated.TryTick(1000d, 60d) && !repeated.TryTick(1000d, 60d), UiStrings.SameTickCheck());
        check(repeated.TryTick(1001d, 90d) && !repeated.TryTick(1001d, 90d), UiStrings.RateChangeTickCheck());
    }
}
