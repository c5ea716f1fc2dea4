using System.Windows;

namespace App.Controls;

/// <summary>
/// A scrolled viewport and its scrollbar track, with the content height and the current offset.
/// The thumb is laid out as HudPainter.DrawSlider draws it.
/// </summary>
internal sealed record ScrollRegion(Rect Viewport, Rect Track, double ContentHeight, double Offset)
{
    /// <summary>Settable, so a copy can record the offset that was actually painted.</summary>
    public double Offset { get; set; } = Offset;

    /// <summary>The largest offset; 0 when the content fits.</summary>
    internal double Max => Math.Max(0, ContentHeight - Viewport.Height);

    private double ThumbLength => HudPainter.ComputeThumbLength(Track.Height, ContentHeight, Viewport.Height);

    private double ThumbTop => Track.Y + (Track.Height - ThumbLength) * (Max > 0 ? Math.Clamp(Offset / Max, 0, 1) : 0);

    internal ScrollRegion Copy() => this with { };

    /// <summary>
    /// Where y grabs the thumb: its distance below the thumb's top when y is on the thumb, or half
    /// the thumb, so the thumb centres under the pointer, when y is elsewhere on the track.
    /// </summary>
    internal double ThumbOffsetAt(double y)
    {
        double grab = y - ThumbTop;
        return grab >= 0 && grab <= ThumbLength ? grab : ThumbLength / 2;
    }

    /// <summary>The offset that puts the thumb's grab point at y, clamped to 0..Max.</summary>
    internal double OffsetForThumb(double y, double grab)
    {
        double travel = Track.Height - ThumbLength;
        return travel <= 0 ? 0 : Math.Clamp((y - grab - Track.Y) / travel, 0, 1) * Max;
    }
}
