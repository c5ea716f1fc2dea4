/*
 * Paints HUD controls into the painter's shared DrawingContext and adds a HitRegion to Hits for
 * each interactive control, so that normalized pointer positions can later be mapped back to
 * actions through ActivateHitAt or FindHitAt. BeginRegion and EndRegion must be paired and may
 * nest. Inside a region, drawing and the pointer use local coordinates, and EndRegion shifts the
 * new hits back to outer coordinates. Scroll layers split the drawing into frozen DrawingGroup
 * layers: each boundary closes the current visual into sceneLayers and opens a fresh one.
 * BuildScene closes the last layer into a LayeredSurface, which RenderBitmap either passes to a
 * deferral callback or rasterizes itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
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
    public void DrawHitLabel(string label, Rect bounds, Action action, bool expanded, bool verbatim = false, bool wrap = false)
    {
        // The next line rewrites the last entry of Hits, so this call must be the one that
        // appended it. With-expression copies of that entry then carry the caller's label instead
        // of the string passed here.
        DrawButton(UiStrings.Bx(), bounds, action, expanded, true, false, true, 14, true, false, false, false, null);
        var hits = Hits; hits[^1] = hits[^1] with { Label = label };
        // Subtracting 42 keeps the centred text clear of the 10 px left inset and of the 20 px
        // glyph placed 28 px from the right edge. Without wrap, the text is cut to one line with
        // an ellipsis.
        var text = new FormattedText(Localize(label, verbatim), language.Culture, TextFlow, new Typeface(language.FontFamily), 14 * fontScale, CreateBrush(theme.Text), density)
        {
            MaxTextWidth = Math.Max(1, bounds.Width - 42),
            MaxLineCount = wrap ? int.MaxValue : 1,
            Trimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
        };
        // Centres the text vertically. For example, a 40 px row holding 19 px text starts it 10.5
        // px down.
        DrawFormattedText(text, new Point(bounds.X + 10, bounds.Y + (bounds.Height - text.Height) / 2));
        DrawTextInRect(expanded ? UiStrings.eZ() : UiStrings.ex(), new Rect(bounds.Right - 28, bounds.Y, 20, bounds.Height), 14, theme.Muted, TextAlignment.Center, false, false);
    }

    /// <summary>
    /// Walks backwards so that RemoveAt never shifts an entry not yet visited. It only considers
    /// hits added since the current region began, and it removes any that merely overlap the area,
    /// not only those fully inside it.
    /// </summary>
    public void RemoveHitsInside(Rect area)
    {
        for (int index = Hits.Count - 1; index >= regionHitStart; index--)
        {
            if (Hits[index].Bounds.IntersectsWith(area))
            {
                Hits.RemoveAt(index);
            }
        }
    }

    public void DrawPopupFrame(Rect bounds)
    {
        draw.DrawRoundedRectangle(CreateBrush(theme.Popup), new Pen(CreateBrush(theme.StrongBorder), 1), bounds, 8, 8);
    }

    public void DrawScrollThumb(double x, double y, double trackHeight, double position, double visibleFraction)
    {
        draw.DrawRoundedRectangle(CreateBrush(theme.SliderTrack), null, new Rect(x, y, 3, trackHeight), 1.5, 1.5);
        // The thumb is never shorter than 24 px. For a 200 px track with visibleFraction 0.25, the
        // thumb is 50 px, and position 0.5 puts its top 75 px down; position 0 and 1 pin it to the
        // track's ends.
        var thumbHeight = Math.Max(24, trackHeight * visibleFraction);
        draw.DrawRoundedRectangle(CreateBrush(theme.Muted), null, new Rect(x, y + (trackHeight - thumbHeight) * position, 3, thumbHeight), 1.5, 1.5);
    }

    public bool SettingsToggleLines { get; set; }

    public bool FlatSections { get; set; }

    public void DrawFadeDivider(double x, double y, double length)
    {
        // Horizontal gradient whose alpha goes 0, 85, 85, 0. The 1 px white line therefore fades
        // in over its first fifth and out over its last fifth.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(85, 255, 255, 255), 0.2));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(85, 255, 255, 255), 0.8));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0));
        draw.DrawRectangle(brush, null, new Rect(x, y, length, 1));
    }

    public void DrawToggleRow(string label, Rect bounds, bool value, Action action, bool enabled = true)
    {
        // Subtracting 52 reserves the 40 px switch track plus a 12 px gap at the right.
        DrawTextInRect(label, new Rect(bounds.X, bounds.Y, Math.Max(1, bounds.Width - 52), bounds.Height), 14, enabled ? theme.Text : theme.Disabled, TextAlignment.Left, false, false);
        var track = new Rect(bounds.Right - 40, bounds.Y + (bounds.Height - 18) / 2, 40, 18);
        draw.DrawRoundedRectangle(GetControlBrush(bounds, value, true), GetControlPen(bounds, value, false), track, 9, 9);
        // The knob centre moves from track.X + 10 to track.X + 30 as the animated value goes from
        // 0 to 1. Its key joins motionScope with the row bounds in invariant format, so each row
        // position animates on its own; a row that moves gets a fresh key. With no motion object,
        // the knob jumps straight to its end position.
        draw.DrawEllipse(CreateBrush(value ? theme.Text : theme.Muted), null, new Point(track.X + 10 + 20 * (motion?.Animate(motionScope + UiStrings.KW() + bounds.ToString(CultureInfo.InvariantCulture), value ? 1 : 0, motionTime, 140) ?? (value ? 1 : 0)), track.Y + 9), 6, 6);
        if (SettingsToggleLines)
        {
            DrawFadeDivider(bounds.X, bounds.Bottom + 6, bounds.Width);
        }
        if (enabled)
        {
            // Disabled rows add no hit region, so they cannot be activated. The last string is the
            // label plus one of two suffixes chosen by the current value.
            Hits.Add(new HitRegion(bounds, _ => action(), false, label, null, false, label + (value ? UiStrings.KX() : UiStrings.Kw()), null));
        }
    }

    public void DrawSliderRow(string label, Rect bounds, double value, Action<float> change, bool enabled = true)
    {
        // Values are clamped to 0–1 before display. For example, 0.456 shows as 46 via Math.Round;
        // Math.Round's default midpoint rule sends 0.125 to 12, not 13.
        double amount = Math.Clamp(value, 0, 1);
        string percent = Math.Round(amount * 100).ToString() + UiStrings.Kx();
        DrawTextInRect(language.Translate(label), new Rect(bounds.X, bounds.Y - 2, Math.Max(1, bounds.Width - 48), 18), 13, enabled ? theme.Text : theme.Disabled, TextAlignment.Left, true, false);
        DrawSingleLineText(percent, new Rect(bounds.X, bounds.Y - 2, bounds.Width, 18), 13, enabled ? theme.Accent : theme.Disabled, true);
        var track = new Rect(bounds.X, bounds.Y + 21, bounds.Width, 6);
        draw.DrawRoundedRectangle(CreateBrush(theme.SliderTrack), new Pen(CreateBrush(theme.ControlBorder), 1), track, 3, 3);
        // The thumb travels over Width − 12 so that its 12 px body stays inside the track. At
        // amount 1 it sits flush with the right edge.
        var thumbX = bounds.X + amount * Math.Max(0, bounds.Width - 12);
        // Below 0.5% no fill is drawn, so a near-zero value shows an empty track. Otherwise the
        // fill runs at least 6 px, out to the thumb's centre (thumbX + 6).
        if (amount > 0.005)
        {
            draw.DrawRoundedRectangle(CreateBrush(enabled ? theme.Accent : theme.Disabled), null, new Rect(bounds.X, track.Y, Math.Max(6, thumbX - bounds.X + 6), track.Height), 3, 3);
        }
        draw.DrawRoundedRectangle(CreateBrush(enabled ? theme.Text : theme.Disabled), new Pen(CreateBrush(enabled ? theme.Accent : theme.ControlBorder), 1.5), new Rect(thumbX, bounds.Y + 15, 12, 18), 5, 5);
        if (enabled)
        {
            // The change callback receives the float the region is activated with. ActivateHitAt
            // below calls ActivateAt with the pointer's fractional position inside these bounds.
            Hits.Add(new HitRegion(bounds, v => change(v), true, label, null, false, UiStrings.KY(), null));
        }
    }

    public void DrawSpotlight(Rect bounds, bool strong = false)
    {
        // Dark radial vignette filling the ellipse inscribed in bounds, fading to fully
        // transparent at its rim. The strong variant uses higher alphas and adds an extra stop at
        // 0.86, keeping it dark further out.
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(strong ? (byte)244 : (byte)210, 3, 5, 8), 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(strong ? (byte)224 : (byte)180, 3, 5, 8), strong ? 0.62 : 0.55));
        if (strong)
        {
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(156, 3, 5, 8), 0.86));
        }
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 3, 5, 8), 1.0));
        draw.DrawEllipse(brush, null, new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2), bounds.Width / 2, bounds.Height / 2);
    }

    internal void DrawIcon(string icon, Rect bounds)
    {
        // Icons are authored on a 24×24 grid. The two pushed transforms place and scale that grid
        // onto bounds (a 48×48 rect scales by 2), and the two Pops at the end undo them in order.
        // Any icon name not matched by the first three tests falls to the last branch.
        draw.PushTransform(new TranslateTransform(bounds.X, bounds.Y));
        draw.PushTransform(new ScaleTransform(bounds.Width / 24, bounds.Height / 24));
        var pen = new Pen(CreateBrush(theme.Muted), 1.7) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        if (icon == UiStrings.Ky())
        {
            draw.DrawGeometry(null, pen, IconRenderer.ParseGeometry(UiStrings.KZ()));
            draw.DrawEllipse(null, pen, new Point(9, 7.2), 2.4, 2.4);
            draw.DrawEllipse(CreateBrush(theme.Muted), null, new Point(15.8, 6.2), 1.2, 1.2);
            draw.DrawEllipse(CreateBrush(theme.Muted), null, new Point(17.8, 9), 1.2, 1.2);
        }
        else if (icon == UiStrings.Kz())
        {
            draw.DrawGeometry(null, pen, IconRenderer.ParseGeometry(UiStrings.kA()));
            draw.DrawLine(pen, new Point(6, 13), new Point(8.5, 13));
            draw.DrawLine(pen, new Point(15.5, 13), new Point(18, 13));
        }
        else if (icon == UiStrings.ka())
        {
            draw.DrawRoundedRectangle(null, pen, new Rect(3, 3, 18, 18), 4, 4);
            draw.DrawEllipse(null, pen, new Point(12, 12), 4, 4);
        }
        else
        {
            draw.DrawGeometry(null, pen, IconRenderer.ParseGeometry(UiStrings.kB()));
            draw.DrawEllipse(null, pen, new Point(12, 13), 3.8, 3.8);
            foreach (Point dot in new Point[] { new(12, 5.2), new(5.5, 17.8), new(18.5, 17.8) })
            {
                draw.DrawEllipse(CreateBrush(theme.Muted), null, dot, 1.2, 1.2);
            }
        }
        draw.Pop();
        draw.Pop();
    }

    public void DrawBatteryGauge(BatteryReading reading, Rect bounds, double size = 24)
    {
        // While hovered, the gauge shows its percentage text in place of the icon.
        bool hover = pointer.HasValue && bounds.Contains(pointer.Value);
        double center = bounds.X + bounds.Width / 2;
        // Percent is nullable, and a null reading does not match the pattern, so an unknown level
        // is never treated as low.
        bool low = reading.Percent is <= 20;
        if (hover)
        {
            DrawCenteredText(reading.Percent is { } shown ? shown.ToString() + UiStrings.Kx() : UiStrings.kb(), center, bounds.Y + 3, bounds.Width, size > 24 ? 18 : 14, low ? theme.Attention : theme.Text, false);
        }
        else
        {
            DrawIcon(reading.Kind, new Rect(center - size / 2, bounds.Y, size, size));
        }
        var trackBrush = CreateBrush(low ? theme.Attention : theme.Muted);
        // The track is drawn strong (0.7) only when the level is exactly 0, and faint (0.2)
        // otherwise.
        trackBrush.Opacity = reading.Percent == 0 ? 0.7 : 0.2;
        var bar = new Rect(center - size / 2, bounds.Y + size + 3, size, 2);
        if (reading.Percent is { } percent)
        {
            draw.DrawRoundedRectangle(trackBrush, null, bar, 1, 1);
            // The fill advances in quarter steps, rounded up. For a 24 px bar, 30% gives ceil(1.2)
            // = 2 quarters = 12 px, 1% already shows 6 px, and 0% draws no fill.
            double filled = size * Math.Ceiling(Math.Clamp(percent, 0, 100) / 25.0) / 4;
            if (filled > 0)
            {
                var fillBrush = CreateBrush(low ? theme.Attention : theme.Muted);
                fillBrush.Opacity = low ? 1 : 0.65;
                draw.DrawRoundedRectangle(fillBrush, null, new Rect(bar.X, bar.Y, filled, 2), 1, 1);
            }
        }
        else
        {
            // With no percentage known, a centred 8 px dash stands in for the bar.
            var unknownBrush = CreateBrush(theme.Muted);
            unknownBrush.Opacity = 0.5;
            draw.DrawRoundedRectangle(unknownBrush, null, new Rect(center - 4, bar.Y, 8, 2), 1, 1);
        }
        if (reading.Charging)
        {
            draw.PushTransform(new TranslateTransform(center + size / 2 + 4, bounds.Y + size / 2 - 2));
            draw.DrawGeometry(CreateBrush(theme.Muted), null, IconRenderer.ParseGeometry(UiStrings.kC()));
            draw.Pop();
        }
        DrawCenteredText(reading.Label, center, bounds.Y + size + 8, bounds.Width, 11, theme.Muted, false);
        // Adds a region whose action does nothing, so the gauge can still be found with FindHitAt.
        // Its last string is Status, a separator and Id when Status is non-empty, and just Id
        // otherwise.
        Hits.Add(new HitRegion(bounds, _ => { }, false, reading.Label, null, false, reading.Status.Length > 0 ? reading.Status + UiStrings.ib() + reading.Id : reading.Id, null));
    }

    public void DrawIconButton(string icon, Rect bounds, Action action, bool selected = false, string? label = null, string? tooltip = null, bool flat = false)
    {
        if (!flat)
        {
            draw.DrawRoundedRectangle(GetControlBrush(bounds, selected, true), GetControlPen(bounds, selected, false), bounds, Metrics.ControlRadius, Metrics.ControlRadius);
        }
        // Centres a 20 px icon and nudges it 1 px down while the pointer is pressed inside the
        // button.
        DrawIconWithShadow(icon, new Rect(bounds.X + (bounds.Width - 20) / 2, bounds.Y + (bounds.Height - 20) / 2 + (pressed && pointer is { } current && bounds.Contains(current) ? 1 : 0), 20, 20));
        // The label falls back to the icon name; the tooltip falls back to the label, then to the
        // icon name.
        Hits.Add(new HitRegion(bounds, _ => action(), false, label ?? icon, null, false, tooltip ?? label ?? icon, null) { Icon = icon });
    }

    public void DrawIconWithShadow(string icon, Rect bounds)
    {
        if (SoftTextShadow)
        {
            // The key combines the icon name and size with invariant formatting, so equal icons of
            // equal size share one cached drawing. The delegate draws at the origin, and
            // DrawCached positions the result at bounds.TopLeft; the sharp icon is then drawn over
            // it in every case.
            string key = FormattableString.Invariant(FormattableStringFactory.Create(UiStrings.kc(), icon, bounds.Width, bounds.Height));
            BlurCache.DrawCached(draw, key, bounds.TopLeft, () =>
            {
                var shape = new DrawingGroup();
                using (var context = shape.Open())
                {
                    IconRenderer.DrawIcon(context, icon, new Rect(0, 0, bounds.Width, bounds.Height), CreateBrush(theme.Text), CreateBrush(theme.Panel));
                }
                return shape;
            });
        }
        IconRenderer.DrawIcon(draw, icon, bounds, CreateBrush(theme.Text), CreateBrush(theme.Panel));
    }

    public void BeginRegion(double x, double y)
    {
        // Saves the enclosing region's state on a stack so that regions can nest. Hits recorded
        // from here on are in local coordinates until EndRegion.
        regions.Push((regionHitStart, regionPointer));
        regionHitStart = Hits.Count;
        regionPointer = pointer;
        if (pointer is { } current)
        {
            // Moves the pointer into local coordinates so that hover and press tests inside the
            // region line up with the translated drawing.
            pointer = new(current.X - x, current.Y - y);
        }
        draw.PushTransform(new TranslateTransform(x, y));
    }

    public void EndRegion(double x, double y)
    {
        // x and y must match the values given to BeginRegion. A local hit at (10,10) in a region
        // opened at (100,50) ends at (110,60). Nested regions offset their hits again when the
        // outer region ends, because those hits sit past the outer regionHitStart.
        draw.Pop();
        pointer = regionPointer;
        for (int index = regionHitStart; index < Hits.Count; index++)
        {
            var hitBounds = Hits[index].Bounds;
            hitBounds.Offset(x, y);
            Hits[index] = Hits[index] with { Bounds = hitBounds };
        }
        (regionHitStart, regionPointer) = regions.Pop();
    }

    public void DrawSection(Rect bounds, bool selected = false)
    {
        // With FlatSections set, nothing is drawn, and the caller's content sits directly on the
        // background.
        if (!FlatSections)
        {
            draw.DrawRoundedRectangle(CreateBrush(selected ? theme.Selected : theme.Section), new Pen(CreateBrush(selected ? theme.SelectedBorder : theme.Border), 1), bounds, 12, 12);
        }
    }

    public void PushOpacity(double opacity)
    {
        // The push methods here and the Pop methods below share one DrawingContext stack, so every
        // push needs exactly one Pop, in reverse order. Either Pop method will remove whichever
        // entry is on top.
        draw.PushOpacity(Math.Clamp(opacity, 0, 1));
    }

    public void PopLayer()
    {
        draw.Pop();
    }

    internal void DrawWith(Action<DrawingContext> paint)
    {
        paint(draw);
    }

    public void PushClip(Rect clip)
    {
        draw.PushClip(new RectangleGeometry(clip));
    }

    public void PopDrawing()
    {
        draw.Pop();
    }

    public void DrawFocusOutline(Rect bounds, bool attention = false, float progress = 1, double thickness = 2)
    {
        var pen = new Pen(CreateBrush(attention ? theme.Attention : theme.StrongBorder), thickness);
        // A progress below 1 draws a partial outline. Top and bottom lines grow from opposite
        // corners, and the side lines appear only above 0.33. Fraction never drops below 0.08; for
        // a 100 px wide box at 0.5, each horizontal line is 50 px.
        if (progress >= 1)
        {
            draw.DrawRoundedRectangle(null, pen, bounds, 8, 8);
        }
        else
        {
            double fraction = Math.Max(0.08, progress);
            draw.DrawLine(pen, bounds.TopLeft, new(bounds.Left + bounds.Width * fraction, bounds.Top));
            draw.DrawLine(pen, bounds.BottomRight, new(bounds.Right - bounds.Width * fraction, bounds.Bottom));
            if (progress > 0.33)
            {
                draw.DrawLine(pen, bounds.TopRight, new(bounds.Right, bounds.Top + bounds.Height * fraction));
                draw.DrawLine(pen, bounds.BottomLeft, new(bounds.Left, bounds.Bottom - bounds.Height * fraction));
            }
        }
    }

    public void DrawDropShadow()
    {
        // Seven nested rounded rectangles, each inset 1 px further, with alpha 5, 7, …, 17.
        // Because they overlap, the shade builds toward the inside and stays lightest at the outer
        // edge.
        for (int step = 0; step < 7; step++)
        {
            var color = Color.FromArgb((byte)(5 + step * 2), 0, 0, 0);
            draw.DrawRoundedRectangle(new SolidColorBrush(color), null, new Rect(step, step, Math.Max(1, width - 2 * step), Math.Max(1, height - 2 * step)), 8, 8);
        }
    }

    internal void CloseDrawing()
    {
        draw.Close();
    }

    public BitmapSource RenderBitmap()
    {
        // CompletedScene is set before either deferral path returns, so it is available after
        // every call. Only local rasterization adds to RasterMilliseconds.
        var timer = Stopwatch.StartNew();
        var scene = BuildScene();
        CompletedScene = scene;
        if (DeferScene is { } deferScene)
        {
            return deferScene(scene);
        }
        if (DeferRaster is { } deferRaster)
        {
            return deferRaster(scene.ToDrawingGroup(), width, height, density);
        }
        var bitmap = scene.RenderBitmap(null);
        RasterMilliseconds += timer.Elapsed.TotalMilliseconds;
        return bitmap;
    }

    internal LayeredSurface? CompletedScene { get; private set; }

    public static void ActivateHitAt(List<HitRegion> hits, float x, float y, int pixelWidth, int pixelHeight)
    {
        // x and y are normalized 0–1 and scaled to pixels. Only the first region in list order
        // that contains the point is activated, with the point's position inside it expressed as
        // fractions of its width and height.
        var point = new Point(x * pixelWidth, y * pixelHeight);
        foreach (var hit in hits)
        {
            if (hit.Bounds.Contains(point))
            {
                hit.ActivateAt((float)((point.X - hit.Bounds.X) / hit.Bounds.Width), (float)((point.Y - hit.Bounds.Y) / hit.Bounds.Height));
                return;
            }
        }
    }

    public static HitRegion? FindHitAt(List<HitRegion> hits, float x, float y, int pixelWidth, int pixelHeight)
    {
        // Uses the same first-match-in-list-order rule as ActivateHitAt, but only returns the
        // region, or null when nothing contains the point.
        return hits.Find(v => v.Bounds.Contains(new Point(x * pixelWidth, y * pixelHeight)));
    }

    internal GaugeLayout MeasureLabel(string label, int count, double availableWidth)
    {
        var text = LayoutText(label, availableWidth, 18);
        var labelWidth = text.Lines.Max(v => v.Width);
        var padding = 8 * FontScale;
        var gap = 8 * FontScale;
        // Each square side is capped at 80 px (times FontScale), and otherwise shares the width
        // left after padding and gaps. For width 400, scale 1 and count 3: (400 − 16 − 16)/3 ≈
        // 122.7, so side is 80, the frame is 272 wide and frameX is 64.
        var side = Math.Min(80 * FontScale, Math.Max(1, (availableWidth - 2 * padding - (count - 1) * gap) / count));
        var frameWidth = side * count + 2 * padding + (count - 1) * gap;
        var frameHeight = side + 2 * padding;
        var frameX = (availableWidth - frameWidth) / 2;
        // If the label plus a gap does not fit left of the centred frame, the frame moves below
        // the text. Otherwise label and frame are vertically centred against each other. The last
        // value returned is the total height.
        var stacked = labelWidth + Metrics.Gap > frameX;
        var frameY = stacked ? text.Height + Metrics.Gap : Math.Max(0, (text.Height - frameHeight) / 2);
        var frame = new Rect(frameX, frameY, frameWidth, frameHeight);
        var labelBounds = new Rect(0, stacked ? 0 : Math.Max(0, (frameHeight - text.Height) / 2), labelWidth, text.Height);
        return new(labelBounds, frame, side, padding, gap, Math.Max(labelBounds.Bottom, frame.Bottom));
    }

    internal void DrawGroupedLabels(string label, string[] icons, Rect bounds)
    {
        var layout = MeasureLabel(label, icons.Length, bounds.Width);
        var frame = layout.Frame;
        // MeasureLabel works in local coordinates, so the frame is shifted into bounds before
        // drawing. Icons then run left to right inside the frame's padding.
        frame.Offset(bounds.X, bounds.Y);
        DrawButtonBackground(frame);
        DrawTextLayout(LayoutText(label, bounds.Width, 18), new Point(bounds.X, bounds.Y + layout.Label.Top), null);
        for (int index = 0; index < icons.Length; index++)
        {
            DrawIcon(icons[index], new Rect(frame.X + layout.Padding + index * (layout.Side + layout.Gap), frame.Y + layout.Padding, layout.Side, layout.Side), false);
        }
    }

    internal int RasterDensity => density;

    private void AddSceneLayer(string name, Rect? bounds = null, Vector offset = default, bool fadeHeader = false, double opacity = 1)
    {
        // Closes the current context and freezes whatever was recorded; an empty visual becomes an
        // empty group. draw is unusable afterwards until BeginVisual opens a new one.
        draw.Close();
        var source = (DrawingGroup)(visual.Drawing ?? new DrawingGroup()).GetAsFrozen();
        sceneLayers.Add(new(name, source, bounds, offset, fadeHeader, opacity));
    }

    private void BeginVisual()
    {
        visual = new DrawingVisual();
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        draw = visual.RenderOpen();
    }

    internal void BeginScrollLayer(string name, Rect viewport, double offset, bool copy, double opacity = 1)
    {
        // Only one scroll layer may be open at a time. Content drawn before it is flushed into its
        // own layer, named by the current layer count.
        if (scrollLayer is not null)
        {
            throw new InvalidOperationException(UiStrings.kD());
        }
        AddSceneLayer(UiStrings.kd() + sceneLayers.Count);
        BeginVisual();
        scrollLayer = name;
        scrollViewport = viewport;
        scrollOffset = new(0, -offset);
        scrollCopy = copy;
        layerOpacity = opacity;
        // Content is recorded unscrolled and moved up by offset when composed, so the pointer is
        // moved down to match. An offset of 120 turns pointer y 50 into 170.
        pointer = pointer is { } current ? new Point(current.X, current.Y + offset) : null;
    }

    internal void EndScrollLayer()
    {
        if (scrollLayer is null)
        {
            throw new InvalidOperationException(UiStrings.kE());
        }
        AddSceneLayer(scrollLayer, scrollViewport, scrollOffset, scrollCopy, layerOpacity);
        BeginVisual();
        // scrollOffset.Y is −offset, so this undoes the shift made in BeginScrollLayer: 170 +
        // (−120) = 50.
        pointer = pointer is { } current ? new Point(current.X, current.Y + scrollOffset.Y) : null;
        scrollLayer = null;
    }

    private LayeredSurface BuildScene()
    {
        if (scrollLayer is not null)
        {
            throw new InvalidOperationException(UiStrings.ke());
        }
        // Flushes the content drawn after the last scroll layer. It throws if a scroll layer is
        // still open, because that layer's drawing would otherwise be merged into the wrong layer.
        AddSceneLayer(UiStrings.kd() + sceneLayers.Count);
        return new(width, height, density, sceneLayers.ToArray());
    }

    internal double CompactControlWidth => 96 + 2 * Metrics.ControlHeight + 2 * Metrics.SmallGap;

    internal void DrawControlBackground(Rect bounds)
    {
        DrawRoundedFrame(theme.Control, theme.ControlBorder, bounds);
    }

    internal void DrawAttentionRow(string text, Rect bounds, bool bold = false)
    {
        // A 3 px accent bar, at most 16 px tall, is vertically centred at the left edge. The text
        // is indented 11 px and centred vertically using its measured height.
        draw.DrawRoundedRectangle(CreateBrush(theme.Attention), null, new Rect(bounds.X, bounds.Y + Math.Max(0, (bounds.Height - 16) / 2), 3, Math.Min(16, bounds.Height)), 1.5, 1.5);
        double textHeight = MeasureTextHeight(text, Math.Max(1, bounds.Width - 11), 15, bold);
        DrawText(text, new Rect(bounds.X + 11, bounds.Y + Math.Max(0, (bounds.Height - textHeight) / 2), Math.Max(1, bounds.Width - 11), textHeight), 15, bold, false);
    }
}
