/*
 * Draws small illustration panels, percentage gauges, bars and border marks onto the shared
 * drawing context `draw`, resolving theme colour names through CreateBrush. DrawStatePanel picks
 * one layout by comparing the class string with UiStrings values, and it shrinks the whole slide
 * for small panes or enlarges only the glyphs for large ones. Battery readings appear either as a
 * ring (DrawPercentRing) or as a row (DrawListRow), which delegates its bar to DrawBar and appends
 * an entry to Hits. Every Push on `draw` in these methods is matched by a Pop in the same method,
 * so callers get the transform and clip stack back as they left it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Localization;
using MitaFen.Core;

namespace App;

internal sealed partial class HudPainter
{
    // Draws the tutorial slide for its class on the 300×96 design field.
    internal void DrawStatePanel(string gestureClass, Rect frame)
    {
        // An empty or inverted frame draws nothing, and because this return comes before any Push,
        // the stack stays balanced.
        if (frame.Width <= 0 || frame.Height <= 0)
            return;
        // A pane smaller than the 300×96 reference window gets the whole slide fit
        // uniformly inside it instead of being clipped.
        if (frame.Width < 300 || frame.Height < 96)
        {
            // The single factor keeps the aspect ratio. For example, a 150×96 frame gives fit =
            // min(0.5, 1) = 0.5, so the slide becomes 150×48.
            double fit = Math.Min(
                frame.Width / 300,
                frame.Height / 96);
            // The translation centres the shrunk slide by splitting the leftover space evenly. For
            // the 150×96 case that is an x offset of 0 and a y offset of (96 − 48) / 2 = 24.
            draw.PushTransform(new TranslateTransform(
                frame.X + (frame.Width - 300 * fit) / 2,
                frame.Y + (frame.Height - 96 * fit) / 2));
            // Because the scale is pushed after the translate, drawing coordinates are scaled
            // first and then moved, so the slide's origin lands on the centred offset.
            draw.PushTransform(new ScaleTransform(fit, fit));
            // The recursive call gets exactly 300×96, which fails the size test above, so
            // recursion goes only one level deep. The two Pops that follow undo the scale and then
            // the translate.
            DrawStatePanel(gestureClass, new Rect(0, 0, 300, 96));
            draw.Pop();
            draw.Pop();
            return;
        }
        // The clip uses the same 8 px corner radius as the border, so glyph parts that stray
        // outside are cut at the rounded edge. It is popped last, after the switch.
        draw.PushClip(new RectangleGeometry(frame, 8, 8));
        draw.DrawRoundedRectangle(CreateBrush(theme.Section), new Pen(CreateBrush(theme.ControlBorder), 1), frame, 8, 8);
        double cx = frame.X + frame.Width / 2, cy = frame.Y + frame.Height / 2;
        // Only the glyphs grow on a large-enough pane.
        double scale = Math.Clamp(Math.Min(frame.Width / 340, frame.Height / 116), 1, 1.32);
        // Growth under 1% is skipped. The same test at the end decides the three Pops, so the two
        // checks must stay identical.
        if (scale > 1.01)
        {
            // The translate–scale–translate sandwich scales about (cx, cy), so enlarged glyphs
            // stay centred. The clip was pushed earlier and is not enlarged.
            draw.PushTransform(new TranslateTransform(cx, cy));
            draw.PushTransform(new ScaleTransform(scale, scale));
            draw.PushTransform(new TranslateTransform(-cx, -cy));
        }
        // Cases are tried top to bottom and the first match wins. A null class matches none of the
        // string patterns and falls to the default layout. All offsets are relative to the centre
        // and are sized for the 300-wide field.
        switch (gestureClass)
        {
            case string g when g == UiStrings.Hr():
                DrawIconAt(UiStrings.KG(), cx - 95, cy + 4, 0.5, true, true);
                Rect cell = new(cx - 42, cy - 34, 88, 54);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5), cell, 5, 5);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 10, cy - 18, 24, 24));
                Rect now2 = new(cx - 32, cy + 25, 68, 12);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1), now2, 3, 3);
                DrawIconAt(UiStrings.WristWindow(), cx + 95, cy + 4, 0.5, false, false);
                break;
            // Two class values share this layout, in which the highlighted cell has a dashed
            // border.
            case string g when g == UiStrings.kQ() || g == UiStrings.ku():
                DrawIconAt(UiStrings.KG(), cx - 78, cy + 4, 0.52, true, true);
                DrawIconAt(UiStrings.KG(), cx + 78, cy + 4, 0.52, false, true);
                Rect hintIcon = new(cx - 38, cy - 26, 76, 52);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5) { DashStyle = DashStyles.Dash }, hintIcon, 5, 5);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 12, cy - 12, 24, 24));
                break;
            // Two class values share this layout: a dashed outer column with a solid highlighted
            // cell inside it.
            case string g when g == UiStrings.kV() || g == UiStrings.Ko():
                DrawIconAt(UiStrings.Ko(), cx - 64, cy + 4, 0.54, false, true);
                Rect complicationColumn = new(cx + 4, cy - 38, 102, 76);
                Rect complicationMic = new(cx + 18, cy - 26, 74, 52);
                draw.DrawRoundedRectangle(null, new Pen(CreateBrush(theme.Attention), 1.2) { DashStyle = DashStyles.Dash }, complicationColumn, 5, 5);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5), complicationMic, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx + 43, cy - 12, 24, 24));
                break;
            case string g when g == UiStrings.kv():
                DrawIconAt(UiStrings.KG(), cx - 96, cy + 6, 0.46, true, true);
                Rect cocoon2 = new(cx - 52, cy - 32, 64, 60);    // the icon, far left
                Rect gap = new(cx + 22, cy - 36, 62, 56);        // the free slot, right
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), cocoon2, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 30, cy - 12, 20, 20));
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 2), gap, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx + 43, cy - 18, 20, 20));
                // Homing arrow toward the gap.
                Pen homing = new(CreateBrush(theme.Attention), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                // The stroke runs from just right of the left box up toward the highlighted slot
                // and stops 4 px before its left edge at cx + 22.
                draw.DrawLine(homing, new Point(cx - 2, cy - 4), new Point(cx + 18, cy - 8));
                DrawIconAt(UiStrings.KG(), cx + 104, cy + 6, 0.46, false, true);
                break;
            case string g when g == UiStrings.kU():
                DrawIconAt(UiStrings.KG(), cx - 88, cy + 4, 0.48, true, false);
                // A filled circle of radius 28 around the centre, with a 24 px icon drawn centred
                // in it from (cx − 12, cy − 12).
                draw.DrawEllipse(CreateBrush(theme.Selected), new Pen(CreateBrush(theme.Attention), 2), new(cx, cy), 28, 28);
                DrawIcon(UiStrings.Ed(), cx - 12, cy - 12);
                DrawIconAt(UiStrings.KG(), cx + 88, cy + 4, 0.48, false, false);
                break;
            case string g when g == UiStrings.jp():
                Rect pageDock = new(cx - 100, cy - 42, 200, 84);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), pageDock, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 16, cy - 28, 32, 32));
                Rect closer = new(cx - 90, cy + 16, 180, 22);
                draw.DrawRoundedRectangle(CreateBrush(theme.ControlBorder), new Pen(CreateBrush(theme.Attention), 1), closer, 3, 3);
                DrawIconWithShadow(UiStrings.SettingsWindow(), new Rect(cx - 60, cy + 19, 16, 16));
                DrawIconWithShadow(UiStrings.kY(), new Rect(cx - 8, cy + 19, 16, 16));
                DrawIconWithShadow(UiStrings.KeyboardWindow(), new Rect(cx + 44, cy + 19, 16, 16));
                break;
            case string g when g == UiStrings.kS():
                DrawIconAt(UiStrings.WristWindow(), cx - 80, cy + 4, 0.52, true, false);
                DrawIconAt(UiStrings.KG(), cx + 80, cy + 4, 0.52, false, true);
                Rect rootChip = new(cx - 20, cy - 24, 40, 48);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5), rootChip, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 10, cy - 10, 20, 20));
                draw.DrawLine(new Pen(CreateBrush(theme.Attention), 2), new(cx + 38, cy), new(cx + 24, cy));
                break;
            // Three class values share the three-panel layout. The middle panel is 10 px taller
            // and is the one outlined in the Attention colour.
            case string g when g == UiStrings.kr() || g == UiStrings.kR() || g == UiStrings.kW():
                Rect leftPanel = new(cx - 95, cy - 35, 60, 70);
                Rect centerPanel = new(cx - 30, cy - 40, 60, 80);
                Rect rightPanel = new(cx + 35, cy - 35, 60, 70);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), leftPanel, 4, 4);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 2), centerPanel, 4, 4);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), rightPanel, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 77, cy - 12, 24, 24));
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 12, cy - 12, 24, 24));
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx + 53, cy - 12, 24, 24));
                break;
            case string g when g == UiStrings.kX():
                Rect widgetHead = new(cx - 96, cy - 28, 192, 56);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5), widgetHead, 6, 6);
                DrawIconWithShadow(UiStrings.ky(), new Rect(cx - 82, cy - 12, 24, 24));
                // Two filled bars of different length, in Text and Muted colours, sit beside the
                // icon inside the outlined box.
                draw.DrawRoundedRectangle(CreateBrush(theme.Text), null, new(cx - 48, cy - 12, 84, 8), 3, 3);
                draw.DrawRoundedRectangle(CreateBrush(theme.Muted), null, new(cx - 48, cy + 4, 126, 6), 3, 3);
                break;
            case string g when g == UiStrings.kq():
                Rect folderLeft = new(cx - 80, cy - 35, 75, 70);
                Rect folderRight = new(cx + 15, cy - 35, 75, 70);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), folderLeft, 4, 4);
                DrawIconWithShadow(UiStrings.kY(), new Rect(cx - 55, cy - 12, 24, 24));
                draw.DrawRoundedRectangle(null, new Pen(CreateBrush(theme.Muted), 1.5) { DashStyle = DashStyles.Dash }, folderRight, 4, 4);
                DrawIconWithShadow(UiStrings.kY(), new Rect(cx + 40, cy - 12, 24, 24));
                draw.DrawLine(new Pen(CreateBrush(theme.Text), 1.5), new(cx - 1, cy), new(cx + 11, cy));
                break;
            case string g when g == UiStrings.KeyboardWindow():
                Rect band = new(cx - 95, cy - 34, 156, 68);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5), band, 6, 6);
                DrawIconWithShadow(UiStrings.KeyboardWindow(), new Rect(cx - 41, cy - 24, 48, 48));
                DrawIconAt(UiStrings.Kg(), cx + 86, cy + 6, 0.46, false, true);
                break;
            case string g when g == UiStrings.WristWindow():
                DrawIconAt(UiStrings.WristWindow(), cx - 54, cy + 4, 0.56, true, false);
                Rect shelfOrb = new(cx - 6, cy - 26, 48, 52);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 1.5), shelfOrb, 5, 5);
                DrawIconWithShadow(UiStrings.SettingsWindow(), new Rect(cx + 8, cy - 10, 20, 20));
                DrawIconAt(UiStrings.KG(), cx + 74, cy + 4, 0.48, false, true);
                break;
            case string g when g == UiStrings.kw() || g == UiStrings.cb():
                Rect moveBand = new(cx - 88, cy - 38, 102, 76);
                Rect displaced = new(cx + 22, cy - 26, 66, 52);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), moveBand, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 52, cy - 15, 30, 30));
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.Attention), 2), displaced, 4, 4);
                DrawIconWithShadow(UiStrings.Cd(), new Rect(cx + 43, cy - 12, 24, 24));
                // A vertical dashed divider at cx + 18 separates the two boxes, 4 px left of the
                // highlighted one.
                draw.DrawLine(new Pen(CreateBrush(theme.Attention), 2) { DashStyle = DashStyles.Dash }, new(cx + 18, cy - 35), new(cx + 18, cy + 35));
                DrawIconAt(UiStrings.KG(), cx + 108, cy + 6, 0.44, false, true);
                break;
            // Any class not matched above, including null, gets one neutral box with a centred 32
            // px icon.
            default:
                Rect cocoon = new(cx - 60, cy - 35, 120, 70);
                draw.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.5), cocoon, 4, 4);
                DrawIconWithShadow(UiStrings.kx(), new Rect(cx - 16, cy - 16, 32, 32));
                break;
        }
        // These three Pops match the three transforms pushed under the identical scale test.
        if (scale > 1.01)
        {
            draw.Pop();
            draw.Pop();
            draw.Pop();
        }
        // Removes the rounded clip pushed before the glyphs were drawn.
        draw.Pop();
    }

    /// <summary>
    /// Whatever DrawAvatar draws is scaled by `scale` and then offset to (x, y). Note that
    /// `pressable` and `move` are passed to DrawAvatar in swapped order.
    /// </summary>
    private void DrawIconAt(string kind, double x, double y, double scale, bool move = true, bool pressable = true)
    {
        draw.PushTransform(new TranslateTransform(x, y));
        draw.PushTransform(new ScaleTransform(scale, scale));
        DrawAvatar(kind, -100, -85, 0, pressable, move, false);
        draw.Pop();
        draw.Pop();
    }

    public void DrawDot(double x, double y, bool reserve)
    {
        // Reserve dots use the Attention colour and a radius of 2 instead of 1.4.
        draw.DrawEllipse(CreateBrush(reserve ? theme.Attention : theme.Muted), null, new(x, y), reserve ? 2.0 : 1.4, reserve ? 2.0 : 1.4);
    }

    public void DrawImageOrPlaceholder(System.Windows.Media.Imaging.BitmapSource? source, Rect icon)
    {
        // The 5 px rounded clip applies to both the image and the placeholder, so both get the
        // same corners.
        draw.PushClip(new RectangleGeometry(icon, 5, 5));
        if (source is not null)
            draw.DrawImage(source, icon);
        else
        {
            draw.DrawRectangle(CreateBrush(theme.Section), null, icon);
            // When no bitmap is given, a Section-coloured fill and a Muted label at a fixed 12/4
            // offset take its place.
            DrawLabel(UiStrings.kZ(), icon.X + 12, icon.Y + 4, 28, theme.Muted, 0, false, true);
        }
        draw.Pop();
    }

    /// <summary>
    /// Unlike DrawBar, `value` here is a fraction from 0 to 1, clamped. With a 200 px slot and
    /// value 0.25, the fill is 50 px wide and the knob centre sits at slot.X + 50, at the middle of
    /// the 3 px track (Y + 6.5).
    /// </summary>
    public void DrawProgressBar(Rect slot, double value)
    {
        draw.DrawRoundedRectangle(CreateBrush(theme.Control), null, new(slot.X, slot.Y + 5, slot.Width, 3), 1.5, 1.5);
        draw.DrawRoundedRectangle(CreateBrush(theme.Attention), null, new(slot.X, slot.Y + 5, Math.Clamp(value, 0, 1) * slot.Width, 3), 1.5, 1.5);
        draw.DrawEllipse(CreateBrush(theme.Text), null, new(slot.X + Math.Clamp(value, 0, 1) * slot.Width, slot.Y + 6.5), 3, 3);
    }

    private static readonly Pen TextOutline = new(System.Windows.Media.Brushes.Black, 2) { LineJoin = PenLineJoin.Round };
    /// <summary>
    /// Built once for the type from the pattern that UiStrings.LA() returns, with culture-invariant
    /// matching.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RichTags =
        new(UiStrings.LA(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Each thread holds its own value, which starts as null on every thread until assigned there.
    /// </summary>
    [ThreadStatic]
    internal static Action<string>? ObserveText;

    // Draws one text line and returns its height so stacked lines can advance.
    public double MeasureText(string text, double x, double y, double wrap, int size)
    {
        // The font size is multiplied by fontScale. MaxTextWidth makes long text wrap, so the
        // returned Height covers all wrapped lines.
        var t = new FormattedText(text, language.Culture, TextFlow, new Typeface(language.FontFamily),
            size * fontScale, CreateBrush(theme.Text), density) { MaxTextWidth = wrap };
        DrawFormattedText(t, new Point(x, y));
        return t.Height;
    }

    // A ring gauge for one metric: track, arc proportional to the percentage,
    // amber at or below 20%.
    internal void DrawPercentRing(BatteryReading metric, Rect area)
    {
        // The ring is at most 42 px across and otherwise leaves 3 px on each side; a 30 px wide
        // area gives a 24 px ring. The centre is horizontally centred and one radius down from the
        // top.
        double side = Math.Min(42, area.Width - 6);
        double cx = area.X + area.Width / 2, cy = area.Y + side / 2;
        // A missing percentage does not match `<= 20`, so it is drawn in the Text colour.
        string fill = metric.Percent is <= 20 ? theme.Attention : theme.Text;
        // track
        draw.DrawEllipse(null, new Pen(CreateBrush(theme.StrongBorder), 3), new(cx, cy), side / 2 - 2, side / 2 - 2);
        // arc (clockwise from 12 o'clock)
        if (metric.Percent is > 0 and var p)
        {
            // The sweep is the share of a full turn, and values above 100 clamp to a full circle.
            // For 75% it is 1.5π, traced as 50 straight segments.
            double sweep = Math.Clamp(p, 0, 100) * Math.PI * 2 / 100;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                const int steps = 50;
                for (int i = 0; i <= steps; i++)
                {
                    double a = sweep * i / steps;
                    // At angle 0 the point lies straight above the centre. Increasing angles move
                    // right and then down, which is clockwise on screen because y grows downward.
                    Point point = new(cx + Math.Sin(a) * (side / 2 - 2), cy - Math.Cos(a) * (side / 2 - 2));
                    // The first point opens an unfilled, unclosed figure, and each following point
                    // adds a stroked segment.
                    if (i == 0)
                        context.BeginFigure(point, false, false);
                    else
                        context.LineTo(point, true, false);
                }
            }
            draw.DrawGeometry(null, new Pen(CreateBrush(fill), 3), geometry);
        }
        // centred value
        DrawTextInRect(metric.Percent is { } percent ? percent.ToString() : UiStrings.kb(), new(cx - side / 2, cy - side / 2, side, side), 16, fill,
            TextAlignment.Center, true, false);
        // The label goes 4 px below the ring, with a suffix chosen by the charging flag.
        DrawTextInRect(metric.Label + (metric.Charging ? UiStrings.kz() : UiStrings.Bx()),
            new(area.X, area.Y + side + 4, area.Width, 24), 14, theme.Text, TextAlignment.Center, true, false);
    }

    // One horizontal metric bar.
    internal void DrawListRow(BatteryReading metric, Rect row)
    {
        // Layout from left to right: a 22 px icon, a 60 px label starting at X + 26, the bar from
        // X + 92 to Right − 70 (at least 12 px wide), and a right-aligned 66 px value column.
        DrawIcon(metric.Kind, new(row.X, row.Y + 7, 22, 22));
        DrawTextInRect(metric.Label, new(row.X + 26, row.Y, 60, row.Height), 13, null, TextAlignment.Left, true, false);
        Rect track = new(row.X + 92, row.Y + 15, Math.Max(12, row.Width - 162), 6);
        // The raw percentage is passed through, and DrawBar does the clamping. A null percentage
        // leaves only the track, and values at or below 20 use the reserve colour.
        DrawBar(track, metric.Percent is { } p ? p : null, metric.Percent is <= 20);
        DrawTextInRect(metric.Percent is { } value ? value + UiStrings.Kx() + (metric.Charging ? UiStrings.kz() : UiStrings.Bx()) : UiStrings.kb(),
            new(row.Right - 66, row.Y, 66, row.Height), 16, metric.Percent is <= 20 ? theme.Attention : theme.Text,
            TextAlignment.Right, true, false);
        // Records the whole row as a hit area with a no-op action and a composed text of label,
        // percentage (or the kb() fallback) and status.
        Hits.Add(new(row, _ => { }, false, metric.Label, null, false, metric.Label + UiStrings.ib()
            + (metric.Percent is { } pp ? pp + UiStrings.Kx() : UiStrings.kb()) + UiStrings.fN() + metric.Status, null));
    }

    internal void DrawBar(Rect slot, double? percent, bool reserve = false)
    {
        // `percent` is on a 0–100 scale and is clamped. On a 100 px slot, 37 fills 37 px, and a
        // null value draws just the track.
        draw.DrawRoundedRectangle(CreateBrush(theme.Control), null, slot, 3, 3);
        if (percent is { } p)
            draw.DrawRoundedRectangle(CreateBrush(reserve ? theme.Attention : theme.Text), null,
                new(slot.X, slot.Y, slot.Width * Math.Clamp(p, 0, 100) / 100, slot.Height), 3, 3);
    }

    /// <summary>
    /// `edges` is a bitmask in which bit (1 &lt;&lt; (int)side) turns on that side's line. A zero
    /// mask draws nothing.
    /// </summary>
    internal void DrawEdges(int width, int height, int edges, bool reserve = false)
    {
        if (edges == 0)
            return;
        // The reserve variant uses a fixed RGB colour rather than a theme entry.
        Pen pen = new(reserve ? new SolidColorBrush(Color.FromRgb(238, 124, 90)) : CreateBrush(theme.Attention), 2)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        void Edge(DockSide side, Point from, Point to)
        {
            if ((edges & (1 << (int)side)) != 0)
                draw.DrawLine(pen, from, to);
        }
        // Lines sit 2 px inside the border and start 24 px in from the corners. The right and
        // bottom lines stop 38 px short of the bottom-right corner instead of 24.
        Edge(DockSide.Left, new(2, 24), new(2, height - 24));
        Edge(DockSide.Right, new(width - 2, 24), new(width - 2, height - 38));
        Edge(DockSide.Top, new(24, 2), new(width - 24, 2));
        Edge(DockSide.Bottom, new(24, height - 2), new(width - 38, height - 2));
    }

    /// <summary>
    /// Draws three nested 45° strokes anchored 6 px inside the bottom-right corner, with insets of
    /// 5, 10 and 15. For i = 2, the stroke runs from (Right − 21, Bottom − 6) to (Right − 6, Bottom
    /// − 21).
    /// </summary>
    internal void DrawChevrons(Rect handle, bool active)
    {
        Pen pen = new(CreateBrush(active ? theme.Attention : theme.Muted), 2)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        for (int i = 0; i < 3; i++)
        {
            double inset = 5 + i * 5;
            draw.DrawLine(pen, new(handle.Right - 6 - inset, handle.Bottom - 6), new(handle.Right - 6, handle.Bottom - 6 - inset));
        }
    }

    internal sealed partial record GaugeLayout(Rect Label, Rect Frame, double Side, double Padding, double Gap, double Height);
}
