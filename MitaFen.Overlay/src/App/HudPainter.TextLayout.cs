/*
 * Lays out and paints the overlay's rich text, scroll areas, dialog headers and small vector icons
 * through the shared draw context and theme brushes. LayoutText turns marked-up text into a
 * TextBlock2 of positioned runs and line rectangles, using a LineBuilder for line state. It keeps
 * a highlighted caption followed by an icon, plus any joined caption-icon pairs, on one row,
 * shrunk to fit. DrawTextLayout later paints such a block: first one rounded background per key
 * group, then every text run or icon, optionally centring each line in a given width.
 * RenderScrollArea measures and arranges content inside a scroll layer, clips the hit regions that
 * content added, and draws a slider sized by ComputeThumbLength. Every PushTransform or PushClip
 * made here is matched by a pop before the method returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using App.Controls;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace App;

internal sealed partial class HudPainter {
    /// <summary>
    /// Builds the block in one pass over ParseRichText's runs, appending to layout.pending and
    /// flushing to placed and lines through LineBuilder. The returned height is at least one text
    /// line, so empty input still yields a usable block.
    /// </summary>
    internal TextBlock2 LayoutText(string text, double maxWidth, int fontSize = 18) {
        var layout = new LineBuilder();
        layout.host = this;
        layout.size = fontSize;
        layout.width = maxWidth;
        // Flooring the width at 1 keeps the later divisions by layout.width and the icon clamps
        // finite when the caller passes zero or a negative width.
        layout.width = Math.Max(1.0, layout.width);
        // The reference line height is measured once from a fixed UI string at scale 1 and seeds
        // rowHeight for every line.
        layout.textHeight = layout.CreateText(Localization.UiStrings.kn(), false, 1.0).Height;
        var iconSize = layout.size * fontScale * 2.25;
        var iconPadding = layout.size * fontScale / 3.0;
        layout.CurrentX = 0.0;
        layout.y = 0.0;
        layout.rowHeight = layout.textHeight;
        layout.gap = Metrics.SmallGap * fontScale;
        var groupIndex = 0;
        layout.pending = new List<PendingRun>();
        layout.placed = new List<GlyphRun2>();
        layout.lines = new List<Rect>();
        layout.runs = ParseRichText(text);
        for (var index = 0; index < layout.runs.Count; index++) {
            var run = layout.runs[index];
            // A key group starts only at a highlighted run with no newline that is directly
            // followed by an icon run. Any other highlighted run goes to the plain text branch.
            if (run.Highlight && index + 1 < layout.runs.Count && layout.runs[index + 1].Icon.Length > 0 && !run.Text.Contains('\n')) {
                var formatter = new RunFormatter();
                formatter.Layout = layout;
                groupIndex++;
                // end is exclusive and first covers the caption and its icon.
                var end = index + 2;
                // Each extra step swallows a triple: a joiner run whose trimmed text equals iP(),
                // a highlighted caption and an icon. For runs [caption, icon, joiner, caption,
                // icon], end moves from 2 to 5. A triple is only taken when all three runs exist,
                // checked by end + 2 < Count.
                while (end + 2 < layout.runs.Count
                    && layout.runs[end].Icon.Length == 0
                    && layout.runs[end].Text.Trim() == Localization.UiStrings.iP()
                    && !layout.runs[end].Text.Contains('\n')
                    && layout.runs[end + 1].Highlight
                    && !layout.runs[end + 1].Text.Contains('\n')
                    && layout.runs[end + 2].Icon.Length > 0)
                    end += 3;
                var keySize = layout.size * fontScale * 3.25;
                formatter.captionScale = 0.8;
                var captionGap = 4.0 * fontScale;
                var keyPadding = 4.0 * fontScale;
                var naturalWidth = 0.0;
                // Estimates the group's unscaled width. A caption's slot is the wider of the key
                // and its text, plus padding on both sides. The joiner's slot is only its text.
                for (var k = index; k < end; k++) {
                    if (layout.runs[k].Icon.Length > 0)
                        continue;
                    var formatted = layout.CreateText(layout.runs[k].Text, layout.runs[k].Highlight, formatter.captionScale);
                    var isCaption = k + 1 < end && layout.runs[k + 1].Icon.Length > 0;
                    naturalWidth += isCaption
                        ? Math.Max(keySize, formatted.WidthIncludingTrailingWhitespace) + 2.0 * (iconPadding + keyPadding)
                        : formatted.WidthIncludingTrailingWhitespace;
                }
                // The starting scale only ever shrinks. If naturalWidth is 0, the division gives
                // infinity and Math.Min keeps the scale at 1.
                formatter.FitScale = Math.Min(1.0, layout.width / naturalWidth);
                FormattedText[] texts;
                double rowWidth;
                double captionHeight;
                // The texts are re-formatted through formatter.FormatRun after every FitScale
                // change, and the row is measured again. The loop ends once the row fits within a
                // 0.001 tolerance.
                while (true) {
                    texts = Enumerable.Range(index, end - index).Select(new Func<int, FormattedText>(formatter.FormatRun)).ToArray();
                    rowWidth = 0.0;
                    captionHeight = 0.0;
                    for (var k = index; k < end; k++) {
                        if (layout.runs[k].Icon.Length > 0)
                            continue;
                        var formatted = texts[k - index];
                        var isCaption = k + 1 < end && layout.runs[k + 1].Icon.Length > 0;
                        rowWidth += isCaption
                            ? Math.Max(keySize * formatter.FitScale, formatted.WidthIncludingTrailingWhitespace) + 2.0 * (iconPadding + keyPadding) * formatter.FitScale
                            : formatted.WidthIncludingTrailingWhitespace;
                        if (isCaption)
                            captionHeight = Math.Max(captionHeight, formatted.Height);
                    }
                    if (rowWidth <= layout.width + 0.001)
                        break;
                    // The 0.999 factor undershoots slightly so repeated passes converge. For width
                    // 300 and rowWidth 400, FitScale is multiplied by 0.74925.
                    formatter.FitScale = formatter.FitScale * (layout.width / rowWidth * 0.999);
                }
                // The group's height is the scaled key, padding and caption gap plus the tallest
                // caption. It later raises rowHeight so the whole line makes room for the keys.
                var groupHeight = (keySize + captionGap + 2.0 * keyPadding) * formatter.FitScale + captionHeight;
                // A group that no longer fits after earlier content starts a new line. A group at
                // the start of a line stays put, since it was already fitted to the full width.
                if (layout.CurrentX > 0.0 && layout.CurrentX + rowWidth > layout.width + 0.001)
                    layout.FlushLine();
                for (var k = index; k < end; k++) {
                    var formatted = texts[k - index];
                    if (k + 1 < end && layout.runs[k + 1].Icon.Length > 0) {
                        var slotWidth = Math.Max(keySize * formatter.FitScale, formatted.WidthIncludingTrailingWhitespace) + 2.0 * (iconPadding + keyPadding) * formatter.FitScale;
                        // The caption is centred in its slot. Its vertical value exceeds the key's
                        // keyPadding*FitScale by the scaled key height plus captionGap, so it sits
                        // under the key.
                        layout.pending.Add(new PendingRun(layout.runs[k], formatted, layout.CurrentX + (slotWidth - formatted.WidthIncludingTrailingWhitespace) / 2.0, formatted.WidthIncludingTrailingWhitespace, formatted.Height, groupHeight, (keyPadding + keySize + captionGap) * formatter.FitScale, groupIndex));
                        // The icon run is consumed here, together with its caption, so the loop
                        // skips it.
                        k++;
                        // The icon gets no FormattedText and is centred in the same slot as its
                        // caption.
                        layout.pending.Add(new PendingRun(layout.runs[k], null, layout.CurrentX + (slotWidth - (keySize + 2.0 * iconPadding) * formatter.FitScale) / 2.0, (keySize + 2.0 * iconPadding) * formatter.FitScale, keySize * formatter.FitScale, groupHeight, keyPadding * formatter.FitScale, groupIndex));
                        layout.CurrentX = layout.CurrentX + slotWidth;
                    }
                    else {
                        // A joiner is offset by the key padding plus half the difference between
                        // key height and text height, which centres it vertically on the keys.
                        layout.pending.Add(new PendingRun(layout.runs[k], formatted, layout.CurrentX, formatted.WidthIncludingTrailingWhitespace, formatted.Height, groupHeight, keyPadding * formatter.FitScale + (keySize * formatter.FitScale - formatted.Height) / 2.0, groupIndex));
                        layout.CurrentX = layout.CurrentX + formatted.WidthIncludingTrailingWhitespace;
                    }
                }
                layout.rowHeight = Math.Max(layout.rowHeight, groupHeight);
                // end - 1 because the for loop's increment then lands on the first run after the
                // group.
                index = end - 1;
            }
            else if (run.Icon.Length > 0) {
                // A standalone icon shrinks to whatever width remains after both paddings, but
                // never below 1. Its advance is capped at the line width.
                var iconWidth = Math.Min(iconSize, Math.Max(1.0, layout.width - 2.0 * iconPadding));
                layout.AppendRun(run, null, Math.Min(layout.width, iconWidth + 2.0 * iconPadding), iconWidth);
            }
            else {
                foreach (var piece in EnumerateStrings(run.Text)) {
                    // A piece equal to iB() only ends the current line and is never drawn.
                    if (piece == Localization.UiStrings.iB()) {
                        layout.FlushLine();
                        continue;
                    }
                    var formatted = layout.CreateText(piece, run.Highlight, 1.0);
                    // A one-character piece is appended whole even when wider than the line.
                    // Longer pieces that overflow are re-split by EnumerateSegments and measured
                    // again.
                    if (formatted.WidthIncludingTrailingWhitespace <= layout.width || piece.Length == 1) {
                        layout.AppendRun(run with { Text = piece }, formatted, formatted.WidthIncludingTrailingWhitespace, formatted.Height);
                    }
                    else {
                        foreach (var segment in EnumerateSegments(piece)) {
                            var segmentText = layout.CreateText(segment, run.Highlight, 1.0);
                            layout.AppendRun(run with { Text = segment }, segmentText, segmentText.WidthIncludingTrailingWhitespace, segmentText.Height);
                        }
                    }
                }
            }
        }
        // Flushes any runs left on the last line, and also guarantees that an empty text yields
        // one line entry.
        if (layout.pending.Count > 0 || layout.lines.Count == 0)
            layout.FlushLine();
        // layout.y minus one gap is the block height, but never less than one text line.
        return new TextBlock2(layout.placed, layout.lines, Math.Max(layout.textHeight, layout.y - layout.gap));
    }
    /// <summary>
    /// Positions come from LayoutText relative to the block, and origin shifts them all. With
    /// lineWidth set, each line is centred by adding half of lineWidth minus that line's width.
    /// </summary>
    internal void DrawTextLayout(TextBlock2 block, Point origin, double? lineWidth = null) {
        // The first pass paints the key backgrounds before any run, so captions and icons are
        // drawn on top. Only runs that HasKeyGroup accepts take part, bucketed by GetKeyGroup. The
        // two delegates are created once and cached in static fields.
        foreach (var group in block.Runs.Where(DelegateCache.hasKeyGroupFilter ?? (DelegateCache.hasKeyGroupFilter = new Func<GlyphRun2, bool>(DelegateCache.Instance.HasKeyGroup))).GroupBy(DelegateCache.keyGroupSelector ?? (DelegateCache.keyGroupSelector = new Func<GlyphRun2, int>(DelegateCache.Instance.GetKeyGroup)))) {
            var first = group.First();
            var bounds = Rect.Empty;
            var keyPadding = 0.0;
            foreach (var run in group) {
                var runBounds = run.Bounds;
                // An icon run's box includes its side padding. It is narrowed to a centred square
                // as tall as the key before joining the union.
                if (run.Run.Icon.Length > 0) {
                    var keySize = runBounds.Height;
                    // Recovers the padding from the key height. A 58.5 key gives 58.5 / 3.25 = 18,
                    // then 18 / 18 * 4 = 4. When a group holds several icons, the last one seen
                    // sets the value.
                    keyPadding = keySize / 3.25;
                    keyPadding = keyPadding / 18.0 * 4.0;
                    runBounds = new Rect(runBounds.X + (runBounds.Width - keySize) / 2.0, runBounds.Y, keySize, keySize);
                }
                // Starting from Rect.Empty, the first run's box is copied in instead of unioned.
                if (bounds.IsEmpty) {
                    bounds = runBounds;
                    continue;
                }
                bounds.Union(runBounds);
            }
            bounds.Inflate(keyPadding, keyPadding);
            // The whole background follows the centring shift of the line holding the group's
            // first run.
            bounds.Offset(origin.X + (lineWidth is { } available ? (available - block.Lines[first.Line].Width) / 2.0 : 0.0), origin.Y);
            DrawButtonBackground(bounds);
        }
        foreach (var run in block.Runs) {
            var bounds = run.Bounds;
            bounds.Offset(origin.X + (lineWidth is { } available ? (available - block.Lines[run.Line].Width) / 2.0 : 0.0), origin.Y);
            var glyphs = run.Glyphs;
            if (glyphs is not null)
                DrawFormattedText(glyphs, bounds.TopLeft);
            else
                DrawIcon(run.Run.Icon, bounds, !run.IsKey);
        }
    }
    void DrawButtonBackground(Rect bounds) {
        // The corner radius is capped at a quarter of the width so narrow boxes keep straight
        // sides.
        var radius = Math.Min(this.Metrics.ControlRadius, bounds.Width / 4.0);
        draw!.DrawRoundedRectangle(CreateBrush(theme.Control), new Pen(CreateBrush(theme.ControlBorder), 1.0), bounds, radius, radius);
    }
    /// <summary>
    /// The icon is drawn in a square of the shorter side, centred horizontally and aligned to the
    /// top of area.
    /// </summary>
    void DrawIcon(string icon, Rect area, bool withBackground = true) {
        var side = Math.Min(area.Width, area.Height);
        var x = area.X + (area.Width - side) / 2.0;
        var y = area.Y;
        var bounds = new Rect(x, y, side, side);
        if (withBackground)
            DrawButtonBackground(bounds);
        var inset = bounds.Width * 0.1;
        // A 10% inset on each side, with the artwork scaled so 150 units span the rest. A 60-wide
        // box gives inset 6 and scale 48/150 = 0.32.
        var scale = (bounds.Width - 2.0 * inset) / 150.0;
        // The translation is pushed before the scale so the offset stays in screen units. Both
        // pushes are undone by the two Pops below, in reverse order.
        draw!.PushTransform(new TranslateTransform(bounds.X + bounds.Width / 2.0 - 100.0 * scale, bounds.Y + inset - 15.0 * scale));
        draw!.PushTransform(new ScaleTransform(scale, scale));
        // "screenshot" maps to the camera drawing, any name ending in "-sleep" maps to the moon,
        // and everything else maps to the sun. A "demo-" prefix sets one DrawAvatar flag.
        DrawAvatar(icon == "screenshot" ? "camera" : icon.EndsWith("-sleep", StringComparison.Ordinal) ? "moon" : "sun", 0.0, 0.0, 0.0, true, icon.StartsWith("demo-", StringComparison.Ordinal), false);
        draw!.Pop();
        draw!.Pop();
    }
    internal static double ComputeThumbLength(double trackLength, double contentLength, double viewportLength) {
        // The thumb length is the track scaled by the visible fraction. Dividing by the larger of
        // viewport and content keeps it at most the full track. The lower bound is min(24, track)
        // so Math.Clamp never sees min > max on short tracks. For track 200, content 1000 and
        // viewport 100, the raw value is 20 and is raised to 24.
        return Math.Clamp(trackLength * viewportLength / Math.Max(viewportLength, contentLength), Math.Min(24.0, trackLength), trackLength);
    }
    internal Rect GetScrollbarRect(Rect viewport, double bottomInset = 14.0) {
        // The bar sits one SmallGap right of the viewport and is shortened by bottomInset, but
        // never below 1 in height.
        return new Rect(viewport.Right + this.Metrics.SmallGap, viewport.Y, this.Metrics.ScrollbarWidth, Math.Max(1.0, viewport.Height - bottomInset));
    }
    public void DrawSlider(Rect bounds, double offset, double contentLength, double viewportLength, bool horizontal = false) {
        // Nothing is drawn when the content fits or the bounds are empty, so callers may call it
        // every frame.
        if (contentLength <= viewportLength || bounds.Width <= 0.0 || bounds.Height <= 0.0)
            return;
        // Hovering the slider thickens the bar from 6 to 8 and switches the thumb from Accent to
        // Attention.
        var contains = this.pointer.HasValue && bounds.Contains(this.pointer.GetValueOrDefault());
        // The 1e-06 floor guards the division. The clamp keeps an out-of-range offset from pushing
        // the thumb off the track.
        var progress = Math.Clamp(offset / Math.Max(1e-06, contentLength - viewportLength), 0.0, 1.0);
        if (horizontal) {
            var thickness = Math.Min(bounds.Height, contains ? 8 : 6);
            var radiusY = thickness / 2.0;
            var y = bounds.Y + (bounds.Height - thickness) / 2.0;
            var track = new Rect(bounds.X, y, bounds.Width, thickness);
            draw!.DrawRoundedRectangle(CreateBrush(theme.SliderTrack), new Pen(CreateBrush(theme.ControlBorder), 1.0), track, radiusY, radiusY);
            var thumbLength = ComputeThumbLength(bounds.Width, contentLength, viewportLength);
            // The thumb travels over the track length minus its own length. With width 200, thumb
            // 40 and progress 0.5, x = X + 80.
            var x = bounds.X + (bounds.Width - thumbLength) * progress;
            draw!.DrawRoundedRectangle(CreateBrush(contains ? theme.Attention : theme.Accent), null, new Rect(x, y, thumbLength, thickness), radiusY, radiusY);
        }
        else {
            var thickness = Math.Min(bounds.Width, contains ? 8 : 6);
            var radiusX = thickness / 2.0;
            var x = bounds.X + (bounds.Width - thickness) / 2.0;
            var track = new Rect(x, bounds.Y, thickness, bounds.Height);
            draw!.DrawRoundedRectangle(CreateBrush(theme.SliderTrack), new Pen(CreateBrush(theme.ControlBorder), 1.0), track, radiusX, radiusX);
            var thumbLength = ComputeThumbLength(bounds.Height, contentLength, viewportLength);
            var y = bounds.Y + (bounds.Height - thumbLength) * progress;
            draw!.DrawRoundedRectangle(CreateBrush(contains ? theme.Attention : theme.Accent), null, new Rect(x, y, thickness, thumbLength), radiusX, radiusX);
        }
    }
    internal ScrollRegion RenderScrollArea(string key, CachedSizer content, Rect viewport, Rect scrollbar, double offset, bool clip = true, double opacity = 1.0) {
        // The content height is measured at the viewport width before arranging. The offset is
        // then clamped, so content 500, viewport 200 and offset 400 give a scroll of 300.
        var contentHeight = content.GetSize(this, viewport.Width);
        var scroll = Math.Clamp(offset, 0.0, Math.Max(0.0, contentHeight - viewport.Height));
        // Hits added after this count came from this content. Only those are adjusted below, while
        // earlier hits are left alone.
        var count = Hits.Count;
        // ArrangeItem must run between BeginScrollLayer and EndScrollLayer so the content is drawn
        // with the scroll and clip applied. It is arranged at full content height, not viewport
        // height.
        this.BeginScrollLayer(key, viewport, scroll, clip, opacity);
        content.ArrangeItem(this, new Rect(viewport.X, viewport.Y, viewport.Width, contentHeight));
        this.EndScrollLayer();
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet. Each
        // hit is moved up by the scroll and cut to the viewport, and hits with no visible area are
        // dropped.
        for (var index = Hits.Count - 1; index >= count; --index) {
            var bounds = Hits[index].Bounds;
            bounds.Offset(0.0, -scroll);
            var visible = Rect.Intersect(bounds, viewport);
            if (visible.IsEmpty || visible.Width <= 0.0 || visible.Height <= 0.0)
                Hits.RemoveAt(index);
            else
                Hits[index] = Hits[index] with {
                    Bounds = visible
                };
        }
        this.DrawSlider(scrollbar, scroll, contentHeight, viewport.Height);
        // The clamped scroll is returned so callers can store the corrected offset.
        return new ScrollRegion(viewport, scrollbar, contentHeight, scroll);
    }
    internal string[] WrapText(string text, double maxWidth, int fontSize) {
        var lines = new List<string>();
        // "<br>" becomes a line break, and every source line wraps on its own. An empty source
        // line adds a "\n" entry.
        foreach (var line in text.Replace("<br>", "\n").Split('\n')) {
            // starts lists the beginning of each text element, so a break never splits a combining
            // sequence or surrogate pair.
            var starts = StringInfo.ParseCombiningCharacters(line);
            if (starts.Length == 0)
                lines.Add("\n");
            else {
                var index = 0;
                while (index < starts.Length) {
                    // Binary search for the largest element count from index whose width fits. low
                    // starts one element ahead, so each line takes at least one element even if
                    // that element alone is too wide. This guarantees progress.
                    var low = index + 1;
                    var high = starts.Length;
                    while (low < high) {
                        // Rounding middle up keeps low = middle from repeating when high = low +
                        // 1.
                        var middle = (low + high + 1) / 2;
                        var endIndex = middle < starts.Length ? starts[middle] : line.Length;
                        var startIndex = starts[index];
                        var substring = line.Substring(startIndex, endIndex - startIndex);
                        if (MeasureTextWidth(substring, fontSize, true) <= maxWidth)
                            low = middle;
                        else
                            high = middle - 1;
                    }
                    var breakAt = low;
                    if (breakAt < starts.Length) {
                        // Only the later half of the range is searched for whitespace, so a break
                        // never shortens the line by more than half. From index 0 with breakAt 20,
                        // elements 19 down to 11 are tried. The whitespace stays at the end of the
                        // earlier line, and without any, the line breaks hard at breakAt.
                        for (var candidate = breakAt - 1; candidate > index + (breakAt - index) / 2; --candidate) {
                            if (char.IsWhiteSpace(line[starts[candidate]])) {
                                breakAt = candidate + 1;
                                break;
                            }
                        }
                    }
                    var lineStart = starts[index];
                    var length = (breakAt < starts.Length ? starts[breakAt] : line.Length) - lineStart;
                    lines.Add(line.Substring(lineStart, length));
                    index = breakAt;
                }
            }
        }
        return [.. lines];
    }
    internal SettingsLayout BuildDialogPanel(string title, Action onClose, string closeLabel = "关闭", bool compact = false, bool vertical = false, ActionButton2? leadingAction = null, ActionButton2? trailingAction = null) {
        // The layout is a record, and each action rewrites its Title with a with copy. The
        // returned value reflects both adjustments.
        var layout = SettingsLayout.Create(this.width, this.height, this.Metrics, compact: compact);
        if (leadingAction is not null) {
            var action = leadingAction;
            // A leading button takes the title's left corner. The title then starts one Gap after
            // it and shrinks by the same amount, but never below width 1.
            var bounds = new Rect(layout.Title.X, layout.Title.Y, this.Metrics.IconSize, this.Metrics.IconSize);
            this.DrawIconButton(action.Icon, bounds, action.Invoke, false, action.Title, null, true);
            layout = layout with {
                Title = new Rect(bounds.Right + this.Metrics.Gap, layout.Title.Y, Math.Max(1.0, layout.Title.Width - this.Metrics.IconSize - this.Metrics.Gap), layout.Title.Height)
            };
        }
        if (trailingAction is not null) {
            var action = trailingAction;
            // A trailing button sits one Gap left of the close button. The title is cut to end one
            // Gap before it, measured from the possibly shifted Title.X, which is why the leading
            // case runs first.
            var bounds = new Rect(layout.Close.Left - this.Metrics.Gap - this.Metrics.IconSize, layout.Close.Y, this.Metrics.IconSize, this.Metrics.IconSize);
            this.DrawIconButton(action.Icon, bounds, action.Invoke, false, action.Title, null, false);
            layout = layout with {
                Title = new Rect(layout.Title.X, layout.Title.Y, Math.Max(1.0, bounds.Left - this.Metrics.Gap - layout.Title.X), layout.Title.Height)
            };
        }
        // The title is drawn only after both adjustments so it cannot overlap the action buttons.
        this.DrawTextInRect(title, layout.Title, 20, null, TextAlignment.Left, vertical, false);
        this.DrawIconButton("close", layout.Close, onClose, false, closeLabel, null, false);
        return layout;
    }
    public void DrawNamedIcon(string name, Rect bounds) {
        // Zero or negative bounds return before PushClip, so nothing needs popping.
        if (bounds.Width <= 0.0 || bounds.Height <= 0.0)
            return;
        // The clip is balanced by PopDrawing in the finally block, so a throwing branch still
        // restores the drawing stack.
        this.PushClip(bounds);
        try {
            var size = Math.Min(bounds.Width, bounds.Height);
            var centerX = bounds.X + bounds.Width / 2.0;
            var centerY = bounds.Y + bounds.Height / 2.0;
            // A null name becomes an empty string. Trimming and lower-casing make matching ignore
            // case and surrounding spaces.
            var key = (name ?? string.Empty).Trim().ToLowerInvariant();
            SolidColorBrush attention = CreateBrush(theme.Attention);
            SolidColorBrush textBrush = CreateBrush(theme.Text);
            SolidColorBrush muted = CreateBrush(theme.Muted);
            SolidColorBrush panel = CreateBrush(theme.Panel);
            SolidColorBrush border = CreateBrush(theme.Border);
            if (key == Localization.UiStrings.kQ()) {
                // The scale fits a 380 by 190 area into the bounds, and the two sun drawings sit
                // 0.24 of the shorter side either side of the centre. For bounds 100 by 80, the
                // scale is min(0.263, 0.421) = 0.263.
                var scale = Math.Min(bounds.Width / 380.0, bounds.Height / 190.0);
                DrawIconAt("sun", centerX - size * 0.24, centerY, scale, true, true);
                DrawIconAt("sun", centerX + size * 0.24, centerY, scale, false, true);
            }
            else if (key == Localization.UiStrings.Ko()) {
                var scale = Math.Min(bounds.Width / 200.0, bounds.Height / 170.0);
                DrawIconAt(Localization.UiStrings.Ko(), centerX, centerY, scale, false, true);
            }
            else if (key == Localization.UiStrings.kR()) {
                var bodyWidth = size * 0.36;
                var bodyHeight = size * 0.5;
                draw!.DrawRoundedRectangle(attention, null, new Rect(centerX - bodyWidth / 2.0, centerY - bodyHeight / 2.0, bodyWidth, bodyHeight), 2.0, 2.0);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - bodyWidth / 2.0 - size * 0.24, centerY - bodyHeight * 0.38, size * 0.18, bodyHeight * 0.76), 1.5, 1.5);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX + bodyWidth / 2.0 + size * 0.06, centerY - bodyHeight * 0.38, size * 0.18, bodyHeight * 0.76), 1.5, 1.5);
            }
            else if (key == Localization.UiStrings.kr()) {
                var arcPen = new Pen(textBrush, Math.Max(1.6, size * 0.07)) {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                // Freezing makes the pen and the geometries below unmodifiable, which WPF requires
                // before a Freezable can be shared across threads and lets it skip change
                // tracking.
                arcPen.Freeze();
                var arcGeometry = new StreamGeometry();
                using (var arcContext = arcGeometry.Open()) {
                    arcContext.BeginFigure(new Point(centerX + size * 0.26, centerY + size * 0.16), false, false);
                    arcContext.ArcTo(new Point(centerX - size * 0.12, centerY - size * 0.06), new Size(size * 0.28, size * 0.28), 0.0, false, SweepDirection.Counterclockwise, true, false);
                }
                arcGeometry.Freeze();
                draw!.DrawGeometry(null, arcPen, arcGeometry);
                var arrowGeometry = new StreamGeometry();
                using (var arrowContext = arrowGeometry.Open()) {
                    arrowContext.BeginFigure(new Point(centerX - size * 0.26, centerY - size * 0.1), true, true);
                    arrowContext.LineTo(new Point(centerX - size * 0.08, centerY - size * 0.22), true, false);
                    arrowContext.LineTo(new Point(centerX - size * 0.08, centerY + size * 0.02), true, false);
                }
                arrowGeometry.Freeze();
                draw!.DrawGeometry(textBrush, null, arrowGeometry);
            }
            else if (key == Localization.UiStrings.kS()) {
                var framePen = new Pen(textBrush, Math.Max(1.4, size * 0.06));
                framePen.Freeze();
                draw!.DrawRoundedRectangle(null, framePen, new Rect(centerX - size * 0.34, centerY - size * 0.24, size * 0.68, size * 0.48), 3.0, 3.0);
                draw!.DrawEllipse(attention, null, new Point(centerX, centerY), size * 0.09, size * 0.09);
            }
            else if (key == Localization.UiStrings.jp()) {
                var barPen = new Pen(border, 1.2);
                barPen.Freeze();
                draw!.DrawRoundedRectangle(panel, barPen, new Rect(centerX - size * 0.42, centerY - size * 0.18, size * 0.84, size * 0.36), size * 0.18, size * 0.18);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - size * 0.3, centerY - size * 0.09, size * 0.16, size * 0.18), 2.0, 2.0);
                draw!.DrawRoundedRectangle(attention, null, new Rect(centerX - size * 0.08, centerY - size * 0.09, size * 0.16, size * 0.18), 2.0, 2.0);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX + size * 0.14, centerY - size * 0.09, size * 0.16, size * 0.18), 2.0, 2.0);
            }
            else if (key == "playlist") {
                var framePen = new Pen(textBrush, Math.Max(1.4, size * 0.055));
                framePen.Freeze();
                draw!.DrawRoundedRectangle(null, framePen, new Rect(centerX - size * 0.4, centerY - size * 0.26, size * 0.8, size * 0.52), 3.0, 3.0);
                var cellWidth = size * 0.12;
                var cellHeight = size * 0.09;
                // Draws two rows of three cells, each cell stepped by its width plus 0.06 of the
                // size, and then one wider bar underneath.
                for (var index = 0; index < 3; ++index) {
                    draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - size * 0.28 + index * (cellWidth + size * 0.06), centerY - size * 0.16, cellWidth, cellHeight), 1.0, 1.0);
                    draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - size * 0.28 + index * (cellWidth + size * 0.06), centerY - size * 0.03, cellWidth, cellHeight), 1.0, 1.0);
                }
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - size * 0.2, centerY + size * 0.1, size * 0.4, cellHeight), 1.0, 1.0);
            }
            else if (key == Localization.UiStrings.cb()) {
                var tile = size * 0.26;
                var spacing = size * 0.08;
                draw!.DrawRoundedRectangle(attention, null, new Rect(centerX - tile - spacing / 2.0, centerY - tile - spacing / 2.0, tile, tile), 3.0, 3.0);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX + spacing / 2.0, centerY - tile - spacing / 2.0, tile, tile), 3.0, 3.0);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - tile - spacing / 2.0, centerY + spacing / 2.0, tile, tile), 3.0, 3.0);
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX + spacing / 2.0, centerY + spacing / 2.0, tile, tile), 3.0, 3.0);
            }
            else if (key == Localization.UiStrings.WristWindow()) {
                var facePen = new Pen(textBrush, Math.Max(1.5, size * 0.06));
                facePen.Freeze();
                draw!.DrawRoundedRectangle(muted, null, new Rect(centerX - size * 0.14, centerY - size * 0.4, size * 0.28, size * 0.8), 2.0, 2.0);
                draw!.DrawRoundedRectangle(panel, facePen, new Rect(centerX - size * 0.28, centerY - size * 0.28, size * 0.56, size * 0.56), 4.0, 4.0);
                draw!.DrawEllipse(attention, null, new Point(centerX, centerY), size * 0.06, size * 0.06);
                var handPen = new Pen(textBrush, 1.8) {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                handPen.Freeze();
                draw!.DrawLine(handPen, new Point(centerX, centerY), new Point(centerX + size * 0.12, centerY - size * 0.08));
            }
            else if (key == Localization.UiStrings.kq()) {
                var eyePen = new Pen(textBrush, Math.Max(1.6, size * 0.065));
                eyePen.Freeze();
                var eyeGeometry = new StreamGeometry();
                using (var eyeContext = eyeGeometry.Open()) {
                    eyeContext.BeginFigure(new Point(centerX - size * 0.36, centerY), false, false);
                    eyeContext.QuadraticBezierTo(new Point(centerX, centerY - size * 0.26), new Point(centerX + size * 0.36, centerY), true, false);
                    eyeContext.QuadraticBezierTo(new Point(centerX, centerY + size * 0.26), new Point(centerX - size * 0.36, centerY), true, false);
                }
                eyeGeometry.Freeze();
                draw!.DrawGeometry(null, eyePen, eyeGeometry);
                draw!.DrawEllipse(attention, null, new Point(centerX, centerY), size * 0.11, size * 0.11);
            }
            else {
                // Unmatched names fall back to substring checks in order: sun, then moon, then
                // camera. Anything else gets a plain Attention square half the size of the box.
                var scale = Math.Min(bounds.Width / 200.0, bounds.Height / 170.0);
                if (key.Contains("sun"))
                    DrawIconAt("sun", centerX, centerY, scale, false, true);
                else if (key.Contains("moon") || key.Contains(Localization.UiStrings.kT()))
                    DrawIconAt("moon", centerX, centerY, scale, false, true);
                else if (key.Contains("camera") || key.Contains(Localization.UiStrings.kt()))
                    DrawIconAt("camera", centerX, centerY, scale, false, false);
                else
                    draw!.DrawRoundedRectangle(attention, null, new Rect(centerX - size * 0.25, centerY - size * 0.25, size * 0.5, size * 0.5), 3.0, 3.0);
            }
        }
        finally {
            this.PopDrawing();
        }
    }
}
