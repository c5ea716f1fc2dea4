using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Launcher;

/// <summary>
/// Tick-driven animator: each named track eases out cubic from its current
/// value to a new target over its duration.
/// </summary>
internal sealed class ValueAnimator
{
    private readonly Dictionary<string, AnimationTrack> tracks = [];

    /// <summary>When set, every track lands on its target immediately.</summary>
    internal bool Reduced { get; set; }

    /// <summary>The time at which the last re-timed track settles.</summary>
    internal double Until { get; private set; }

    internal static double Ease(double progress)
    {
        // With clamping, progress past the duration holds at the target. At progress 0.5 this
        // gives 1 - 0.5³ = 0.875.
        progress = Math.Clamp(progress, 0, 1);
        return 1 - Math.Pow(1 - progress, 3);
    }

    internal double Animate(string key, double target, double time, double duration = 120)
    {
        if (Reduced)
        {
            // Dropping every track means that once Reduced is cleared, each key restarts from its
            // target instead of easing from a stale value.
            tracks.Clear();
            Until = time;
            return target;
        }

        if (!tracks.TryGetValue(key, out AnimationTrack current))
        {
            // Past 2048 keys all tracks are discarded to bound memory, and every key then snaps on
            // its next call.
            if (tracks.Count > 2048)
            {
                tracks.Clear();
            }

            // A new key starts settled, so its first value appears without easing.
            tracks[key] = new AnimationTrack(target, target, time, duration);
            return target;
        }

        double value = Value(current, time);
        if (current.To != target)
        {
            // Re-targeting starts from the value reached so far, so a change mid-flight does not
            // jump.
            current = new AnimationTrack(value, target, time, duration);
            tracks[key] = current;
            // Max keeps the latest settle time even if a shorter track is re-timed after a longer
            // one.
            Until = Math.Max(Until, time + duration);
        }

        return Value(current, time);
    }

    /// <summary>A color whose ARGB channels each ease to <paramref name="color"/>.</summary>
    internal SolidColorBrush AnimateColor(string key, string color, double time)
    {
        Color value = App.ThemeHelper.ParseColor(color);
        // Each channel has its own track key, and the cast truncates the eased value toward zero.
        return new SolidColorBrush(Color.FromArgb((byte)Animate(key + "A", value.A, time), (byte)Animate(key + "R", value.R, time),
            (byte)Animate(key + "G", value.G, time), (byte)Animate(key + "B", value.B, time)));
    }

    private static double Value(AnimationTrack track, double time)
        => track.From + (track.To - track.From) * Ease((time - track.Start) / track.Duration);

    private record AnimationTrack(double From, double To, double Start, double Duration);
}
