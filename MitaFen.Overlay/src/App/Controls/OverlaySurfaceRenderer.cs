/*
 * Records for one frame's incremental update: changed pixel patches, a scroll shift, and timings,
 * with derived size totals.
 */
using System.Collections.Generic;
using System.Linq;

namespace App.Controls;

internal sealed record PixelPatch(System.Windows.Int32Rect Bounds, byte[] Pixels);

internal sealed record ScrollState(System.Windows.Int32Rect Viewport, int DeltaY);

internal sealed record FrameUpdate(
    long BaseVersion,
    long Version,
    LayeredSurface Scene,
    IReadOnlyList<PixelPatch> Patches,
    ScrollState Scroll,
    double DiffMs,
    double RasterMs,
    double ConversionMs)
{
    /// <summary>
    /// Each pixel counts as 4 bytes, so a 10×20 patch adds 800 bytes. Casting to long before
    /// multiplying avoids int overflow.
    /// </summary>
    internal long UploadedBytes => Patches.Sum(patch => (long)patch.Bounds.Width * (long)patch.Bounds.Height * 4L);

    internal long RasterPixels => Patches.Sum(patch => (long)patch.Bounds.Width * (long)patch.Bounds.Height);
}
