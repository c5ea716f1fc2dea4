/*
 * A layout item that gets its height from the painter's label measurement at the given width and
 * draws the label with its icons inside the assigned bounds.
 */
using System.Windows;

namespace Widgets;

internal sealed class IconLabel : global::App.Controls.CachedSizer
{
    private string _label;
    private string[] _icons;

    public IconLabel(string label, params string[] icons)
    {
        _label = label;
        _icons = icons;
    }

    protected override double MeasureSize(global::App.HudPainter painter, double width)
    {
        // Only the number of icons, not their text, affects the measured height.
        return painter.MeasureLabel(_label, _icons.Length, width).Height;
    }

    internal override void ArrangeItem(global::App.HudPainter painter, Rect bounds)
    {
        painter.DrawGroupedLabels(_label, _icons, bounds);
    }
}
