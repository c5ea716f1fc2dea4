/*
 * Composes stacked drawing layers into one frozen drawing and can rasterize all of it or a pixel
 * region of it. Width and Height are in device-independent units and Density multiplies them into
 * bitmap pixels. RenderBitmap builds the composed drawing through ToDrawingGroup on each call and
 * then renders it at 96 times Density DPI.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Controls;

internal sealed record LayeredSurface(int Width, int Height, int Density, System.Collections.Generic.IReadOnlyList<LayerState> Layers)
{
    internal DrawingGroup ToDrawingGroup()
    {
        var drawing = new DrawingGroup();

        using (var context = drawing.Open())
        {
            // Each layer's opacity, optional clip and offset are pushed and then popped in reverse
            // order, so no setting leaks into the next layer. The clip is pushed before the
            // translate, so a viewport is given in surface coordinates.
            foreach (var layer in Layers)
            {
                context.PushOpacity(layer.Opacity);

                if (layer.Viewport is { } viewport)

                    context.PushClip(new RectangleGeometry(viewport));

                context.PushTransform(new TranslateTransform(layer.Offset.X, layer.Offset.Y));

                context.DrawDrawing(layer.Drawing);

                context.Pop();

                // The clip pop runs only when a clip was pushed, keeping pushes and pops balanced.
                if (layer.Viewport is not null)

                    context.Pop();

                context.Pop();
            }
        }

        drawing.Freeze();

        return drawing;
    }

    internal BitmapSource RenderBitmap(Int32Rect? region = null)
    {
        // The region is in bitmap pixels. By default it covers the whole surface, for example 300
        // by 200 units at Density 2 gives a 600 by 400 pixel region.
        Int32Rect coverage = region ?? new(0, 0, Width * Density, Height * Density);

        DrawingVisual visual = new();

        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);

        using (var context = visual.RenderOpen())
        {
            // Pixel offsets are divided by Density to get drawing units: region (100, 50) at
            // Density 2 shifts the drawing by (-50, -25), so the region's corner lands at the
            // bitmap's origin.
            context.PushTransform(new TranslateTransform(-coverage.X / (double)Density, -coverage.Y / (double)Density));

            context.DrawDrawing(ToDrawingGroup());

            context.Pop();
        }

        // At 96 × Density DPI, one drawing unit spans Density pixels, which matches the
        // pixel-to-unit division above.
        RenderTargetBitmap rendering = new(coverage.Width, coverage.Height, 96 * Density, 96 * Density, PixelFormats.Pbgra32);

        rendering.Render(visual);
        rendering.Freeze();

        return rendering;
    }
}
