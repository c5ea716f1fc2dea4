/*
 * Strokes anti-aliased rounded-rectangle outlines into a fixed-size BGRA byte buffer on the CPU,
 * then wraps that buffer as a frozen WPF bitmap. DrawBorder scans only the pixels near the
 * outline. For each one it takes the signed distance from the pixel center to the rounded
 * rectangle, turns it into coverage, and blends the stroke color over the pixel already there.
 * Calls accumulate in the shared buffer, so later borders land on top of earlier ones, and
 * ToBitmap snapshots whatever has been drawn so far.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MitaFen.Core;
using Color = System.Windows.Media.Color;

namespace App.Controls;

/// <summary>
/// CPU canvas that strokes anti-aliased rounded-rectangle borders into a BGRA pixel buffer.
/// </summary>
internal sealed class BorderCanvas
{
    private int width;
    private int height;
    private readonly byte[] pixels;

    public BorderCanvas(int width, int height)
    {
        this.width = width;
        this.height = height;
        // checked makes an overflowing width*height*4 throw OverflowException instead of
        // allocating a buffer of the wrong size.
        pixels = new byte[checked(this.width * this.height * 4)];
    }

    public void DrawBorder(Rect rect, bool accent = false, double thickness = 2d) =>
        DrawBorder(rect, accent ? Accent : Border, thickness);

    internal void DrawBorder(Rect rect, Color color, double thickness = 2d)
    {
        if (rect.IsEmpty || rect.Width <= 0d || rect.Height <= 0d) return;
        // The corner radius is 8 but is capped at half the shorter side, so a 10x40 rectangle gets
        // radius 5 and its corners meet.
        double radius = Math.Min(8d, Math.Min(rect.Width, rect.Height) / 2d);
        double halfStroke = thickness / 2d;
        // The scanned box is the rectangle grown by half the stroke plus one pixel of
        // anti-aliasing margin, clamped to the buffer.
        int left = Math.Max(0, (int)Math.Floor(rect.Left - halfStroke - 1d));
        int right = Math.Min(width, (int)Math.Ceiling(rect.Right + halfStroke + 1d));
        int top = Math.Max(0, (int)Math.Floor(rect.Top - halfStroke - 1d));
        int bottom = Math.Min(height, (int)Math.Ceiling(rect.Bottom + halfStroke + 1d));
        for (int y = top; y < bottom; y++)
        {
            double centerY = y + 0.5;
            for (int x = left; x < right; x++)
            {
                double centerX = x + 0.5;
                // An interior pixel lies more than a stroke plus margin from the side edges and
                // from the corner arcs vertically, so it cannot receive any coverage.
                bool inside = centerY > rect.Top + radius + halfStroke + 1d && centerY < rect.Bottom - radius - halfStroke - 1d
                    && centerX > rect.Left + halfStroke + 1d && centerX < rect.Right - halfStroke - 1d;
                if (inside)
                {
                    // Jump over the untouched middle of the row to the right-hand stroke.
                    x = Math.Max(x, (int)Math.Floor(rect.Right - halfStroke - 2d));
                    continue;
                }

                // edgeX and edgeY measure the point against the rectangle shrunk by the radius,
                // which gives a rounded-box signed distance: negative inside, zero on the outline,
                // positive outside.
                double edgeX = Math.Abs(centerX - rect.Left - rect.Width / 2d) - (rect.Width / 2d - radius);
                double edgeY = Math.Abs(centerY - rect.Top - rect.Height / 2d) - (rect.Height / 2d - radius);
                double outsideX = Math.Max(edgeX, 0d);
                double outsideY = Math.Max(edgeY, 0d);
                double distance = Math.Sqrt(outsideX * outsideX + outsideY * outsideY)
                    + Math.Min(Math.Max(edgeX, edgeY), 0d) - radius;
                // Coverage is full when |distance| <= halfStroke - 0.5 and zero past halfStroke +
                // 0.5. With thickness 2, |d| = 1 gives 0.5, and the result is then scaled by the
                // color's alpha.
                double alpha = color.A / 255d * Math.Clamp(halfStroke + 0.5 - Math.Abs(distance), 0d, 1d);
                if (alpha <= 0d) continue;

                int offset = (y * width + x) * 4;
                // This is straight-alpha source-over: the existing alpha is weighted by what the
                // stroke lets through, and each channel is a weighted average divided by the
                // output alpha, which is positive because alpha > 0.
                double below = pixels[offset + 3] / 255d * (1d - alpha);
                double total = alpha + below;
                pixels[offset] = (byte)Math.Round((color.B * alpha + pixels[offset] * below) / total);
                pixels[offset + 1] = (byte)Math.Round((color.G * alpha + pixels[offset + 1] * below) / total);
                pixels[offset + 2] = (byte)Math.Round((color.R * alpha + pixels[offset + 2] * below) / total);
                pixels[offset + 3] = (byte)Math.Round(total * 255d);
            }
        }
    }

    public BitmapSource ToBitmap()
    {
        // The stride is width*4, and 96 DPI maps one pixel to one unit. Bgra32 is
        // non-premultiplied, which matches the blending above.
        var bitmap = BitmapSource.Create(width, height, 96d, 96d, PixelFormats.Bgra32, null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Both stroke colors are resolved once, from the default theme palette.
    /// </summary>
    private static readonly Color Border = HudPainter.CreateBrush(ThemeDefinition.Default.Palette.StrongBorder).Color;
    private static readonly Color Accent = HudPainter.CreateBrush(ThemeDefinition.Default.Palette.Attention).Color;
}
