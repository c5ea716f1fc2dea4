/*
 * Text item for the HUD layout that measures and draws through a cached layout. Measuring and
 * arranging both go through GetLayout, which lays the text out once for each distinct width, so a
 * measure followed by an arrange at the same width costs one layout.
 */
using System.Windows;
using App;
using App.Controls;

namespace Panels;

/// <summary>
/// Wrapped text item whose layout is cached per available width.
/// </summary>
internal sealed class TextLayer : CachedSizer
{
    private string text;
    private int size;
    private TextAlignment alignment;
    /// <summary>
    /// Keys are exact double widths, and entries are never evicted.
    /// </summary>
    private readonly Dictionary<double, HudPainter.TextBlock2> layouts;

    public TextLayer(string text, int size = 18, TextAlignment alignment = TextAlignment.Left)
    {
        this.text = text;
        this.size = size;
        this.alignment = alignment;
        layouts = new Dictionary<double, HudPainter.TextBlock2>();
    }

    private HudPainter.TextBlock2 GetLayout(HudPainter painter, double width)
    {
        if (!layouts.TryGetValue(width, out var layout))
            layouts[width] = layout = painter.LayoutText(text, width, size);
        return layout;
    }

    protected override double MeasureSize(HudPainter painter, double width) => GetLayout(painter, width).Height;

    /// <summary>
    /// Only centered text passes the bounds width; every other alignment passes null.
    /// </summary>
    internal override void ArrangeItem(HudPainter painter, Rect bounds) =>
        painter.DrawTextLayout(GetLayout(painter, bounds.Width), bounds.TopLeft,
            alignment == TextAlignment.Center ? (double?)bounds.Width : null);
}
