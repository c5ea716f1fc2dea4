using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using App.Controls;
using Widgets;

namespace App;

internal sealed partial class HudPainter
{
    private static IEnumerable<string> EnumerateStrings(string text)
    {
        return new WordSplitEnumerator(-2) { source = text };
    }

    private static IEnumerable<string> EnumerateSegments(string text)
    {
        return new TextElementSplitEnumerator(-2) { source = text };
    }

    /// <summary>
    /// A stepper row: the label, then "−", the value with its unit and "+", each a square of row
    /// height except the value, which takes two. The steps are relative to the value captured when
    /// the row was built, and clicking the value sets it back to reset.
    /// </summary>
    internal CachedSizer CreateSlider(string label, double value, Action<double> change, double reset, double step, string unit) => new CustomElement(static (painter, _) => painter.Metrics.ControlHeight, (painter, bounds) =>
    {
        double side = bounds.Height;
        painter.DrawText(label, new Rect(bounds.X, bounds.Y, Math.Max(0, bounds.Width - side * 4), side), 14, true, false);
        painter.DrawHitLabel("−", new Rect(bounds.Right - side * 4, bounds.Y, side, side), () => change(value - step), false, true, false);
        painter.DrawHitLabel(value.ToString(System.Globalization.CultureInfo.InvariantCulture) + unit, new Rect(bounds.Right - side * 3, bounds.Y, side * 2, side), () => change(reset), false, true, false);
        painter.DrawHitLabel("+", new Rect(bounds.Right - side, bounds.Y, side, side), () => change(value + step), false, true, false);
    });

    /// <summary>
    /// The box of the character at index. Past the last character, where no highlight geometry
    /// exists, it is a zero-width box at the right edge of the character before, or at the origin
    /// for empty text.
    /// </summary>
    private static Rect HitTestTextPosition(FormattedText text, int index)
    {
        if (index < text.Text.Length && text.BuildHighlightGeometry(default, index, 1)?.Bounds is { IsEmpty: false } glyph)
            return glyph;
        if (index > 0 && text.BuildHighlightGeometry(default, index - 1, 1)?.Bounds is { IsEmpty: false } previous)
            return new Rect(previous.Right, previous.Top, 0, previous.Height);
        return new Rect(0, 0, 0, text.Height);
    }

    private sealed partial class LineBuilder
    {
        public HudPainter host;
        public int size;
        public double width;
        public double textHeight;
        public double CurrentX;
        public double y;
        public double rowHeight;
        public double gap;
        public List<PendingRun> pending;
        public List<GlyphRun2> placed;
        public List<Rect> lines;
        public IReadOnlyList<TextRun> runs;

        internal FormattedText CreateText(string text, bool highlight, double scale)
        {
            // Highlighted runs use the attention colour; scale multiplies the font size.
            return new FormattedText(text, host.language.Culture, host.TextFlow, new Typeface(host.language.FontFamily), size * host.fontScale * scale, CreateBrush(highlight ? host.theme.Attention : host.theme.Text), host.density);
        }

        internal void FlushLine()
        {
            // Each pending run is centred vertically in the row; runs of a key group are centred
            // as one block and moved down by their OffsetY inside it.
            int line = lines.Count;
            foreach (PendingRun run in pending)
            {
                double top = y + (rowHeight - (run.BlockHeight ?? run.Height)) / 2 + run.OffsetY;
                placed.Add(new GlyphRun2(run.Run, new Rect(run.X, top, run.Width, run.Height), run.Glyphs, line, run.KeyGroup >= 0, run.KeyGroup));
            }
            lines.Add(new Rect(0, y, CurrentX, rowHeight));
            y += rowHeight + gap;
            CurrentX = 0;
            rowHeight = textHeight;
            pending.Clear();
        }
    }
}
