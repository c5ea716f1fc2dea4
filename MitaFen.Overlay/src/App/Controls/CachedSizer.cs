using System.Windows;
using System.Windows.Controls;

namespace App.Controls;

/// <summary>An item whose size is measured once for each width and then reused.</summary>
internal abstract class CachedSizer
{
    /// <summary>
    /// Runs at most once for each distinct width on a given instance.
    /// </summary>
    protected abstract double MeasureSize(HudPainter painter, double width);

    internal abstract void ArrangeItem(HudPainter painter, Rect area);

    /// <summary>Size of the item for the specified width, cached per width.</summary>
    internal double GetSize(HudPainter painter, double width)
    {
        // Widths are matched exactly. Entries are never removed, so the measurement must depend
        // only on the width.
        if (!sizes.TryGetValue(width, out double size))

            sizes[width] = size = MeasureSize(painter, width);

        return size;
    }

    /// <summary>Size measured for each width the item was asked for.</summary>
    private readonly Dictionary<double, double> sizes = [];
}
