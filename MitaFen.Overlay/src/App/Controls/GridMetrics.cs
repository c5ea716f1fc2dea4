using System.Windows;

namespace App.Controls;

internal static class GridMetrics
{
    /// <summary>A grid cell's size, in device-independent units.</summary>
    internal const double CellWidth = 236, CellHeight = 54;

    /// <summary>Spacing between a grid's cells, in device-independent units.</summary>
    internal const double ColumnGap = 12, RowGap = 14;

    /// <summary>How many columns of grid cells fit in a row of the specified width.</summary>
    internal static int ColumnCount(double width) => Math.Max(1, (int)((width + ColumnGap) / (CellWidth + ColumnGap)));

    /// <summary>Area of the specified cell within a grid, assigned in reading order.</summary>
    internal static Rect CellBounds(Rect area, int index, double translation, int columns = int.MaxValue)
    {
        // This holds the column count, not a width, and is at least 1. For example, an area 496
        // wide gives (496+12)/(236+12) = 2 columns.
        int width = ColumnCount(area.Width);
        // In an area narrower than one cell, the cell shrinks to fit.
        double column = Math.Min(CellWidth, area.Width);

        //  The last row may hold fewer cells than the others
        int partial = Math.Min(width, Math.Max(1, columns - index / width * width));

        //  Each row is centered within the area

        double offset = Math.Max(0, (area.Width - (partial * column) - ((partial - 1) * ColumnGap)) / 2);

        // Rows are 68 units apart. The translation moves every cell up by the same amount.
        return new(
            area.X + offset + ((index % width) * (column + ColumnGap)),
            area.Y + ((index / width) * (CellHeight + RowGap)) - translation,
            column,
            CellHeight);
    }
}
