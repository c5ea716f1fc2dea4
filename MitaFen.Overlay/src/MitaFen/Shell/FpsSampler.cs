using System.Runtime.InteropServices;
using Valve.VR;

namespace MitaFen.Shell;

/// <summary>
/// The compositor's presented frames per second, from the change in its cumulative present count
/// between two samples. The first sample after creation or Reset only primes the count.
/// </summary>
internal sealed class FpsSampler
{
    private uint presents;
    private double sampledAt = double.NaN;

    /// <summary>
    /// now is in milliseconds. 90 presents counted over 1000 ms give 90.
    /// </summary>
    internal double? Sample(double now)
    {
        var compositor = OpenVR.Compositor;
        if (compositor is null)
        {
            Reset();
            return null;
        }
        var stats = new Compositor_CumulativeStats();
        compositor.GetCumulativeStats(ref stats, (uint)Marshal.SizeOf<Compositor_CumulativeStats>());
        var count = stats.m_nNumFramePresents;
        var previous = presents;
        var previousAt = sampledAt;
        presents = count;
        sampledAt = now;
        if (double.IsNaN(previousAt) || now <= previousAt || count < previous) return null;
        return (count - previous) * 1000d / (now - previousAt);
    }

    internal void Reset()
    {
        presents = 0;
        sampledAt = double.NaN;
    }
}
