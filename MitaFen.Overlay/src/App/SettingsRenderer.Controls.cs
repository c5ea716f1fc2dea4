/*
 * Paints the HUD's interactive controls and measures the space they need: wrapping rows of text
 * chips, toggles, sliders, tiles, pin buttons, reorderable and scrollable lists, plus a splitter
 * that turns icon markup into text runs. Each Draw method paints into the shared drawing context
 * and appends hit regions to Hits. Several callers then rewrite or remove the newest Hits entry,
 * so the order of calls matters. SoftTextShadow is saved and restored around nested drawing, and
 * every clip or opacity push is matched by a pop. MeasureChipsHeight and the chip DrawActionStrip
 * share LayoutChipRows, so the measured height equals the painted height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using App.Controls;
using Launcher;
using MitaFen.Core;
using Widgets;
using Pen = System.Windows.Media.Pen;

namespace App;

internal sealed partial class HudPainter
{
    /// <summary>
    /// Greedily packs chips into rows and returns one rectangle per item, in item order, relative
    /// to a 6px outer margin, together with the total height. Chips are then widened so each row
    /// fills the width.
    /// </summary>
    private (List<Rect> Buttons, double Height) LayoutChipRows(double width, IReadOnlyList<ActionItem> items)
    {
        // With no items there are no rows, so the height is 0 and the painted strip takes no
        // space.
        if (items.Count == 0) return ([], 0);
        // Removes 6px of padding on each side. The floor keeps the layout on whole pixels, and the
        // minimum of 1 keeps every later division and clamp valid.
        var available = Math.Max(1, Math.Floor(width) - 12);
        var rowHeight = Math.Max(32, Metrics.ControlHeight - 4);
        var rows = new List<List<(int Index, double Width)>>();
        var row = new List<(int Index, double Width)>();
        var rowWidth = 0.0;
        for (var index = 0; index < items.Count; index++)
        {
            // The width is the text measured at size 13 plus 20px of padding, clamped to [min(56,
            // available), available]. A short label still gets 56px, and an overlong one is capped
            // at the row width.
            var chipWidth = Math.Clamp(Math.Ceiling(MeasureTextWidth(items[index].Text, 13, items[index].Raw)) + 20, Math.Min(56, available), available);
            // A chip wraps to a new row only if the current row already holds one. A chip that is
            // too wide on its own still gets a row by itself.
            if (row.Count > 0 && rowWidth + 6 + chipWidth > available)
            {
                rows.Add(row);
                row = [];
                rowWidth = 0;
            }
            // The 6px gap is counted only between chips, never before the first chip of a row.
            if (row.Count > 0) rowWidth += 6;
            row.Add((index, chipWidth));
            rowWidth += chipWidth;
        }
        // Adds the last open row, which the loop never adds because wrapping only happens when the
        // next chip arrives.
        if (row.Count > 0) rows.Add(row);
        var buttons = new List<Rect>(items.Count);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var current = rows[rowIndex];
            var used = current.Sum(entry => entry.Width) + Math.Max(0, current.Count - 1) * 6;
            // The leftover width is shared evenly among the row's chips. On a single row the
            // growth is capped at 44px, and the last chip fills the rest only when the share is at
            // most 44. Example: available 288 with chips of 60 and 60 gives used 126, extra 81,
            // and two 104px chips that stop short of the edge.
            var extra = Math.Max(0, (available - used) / current.Count);
            var grow = rows.Count > 1 ? extra : Math.Min(44, extra);
            var fillLast = rows.Count > 1 || extra <= 44;
            var x = 6.0;
            var y = 6 + rowIndex * (rowHeight + 6);
            for (var position = 0; position < current.Count; position++)
            {
                // The last chip takes everything up to the right edge at 6 + available. Example:
                // available 288 with chips of 100 and 100 gives extra 41. The first chip is 141, x
                // becomes 153, and the last chip is 6+288-153 = 141.
                var buttonWidth = position == current.Count - 1 && fillLast ? Math.Max(1, Math.Round(6 + available - x)) : Math.Round(current[position].Width + grow);
                buttons.Add(new Rect(x, y, buttonWidth, rowHeight));
                x += buttonWidth + 6;
            }
        }
        // The height is both margins plus the rows and the gaps between them. Example: 2 rows with
        // a row height of 32 give 12+64+6 = 82.
        return (buttons, Math.Round(12 + rows.Count * rowHeight + Math.Max(0, rows.Count - 1) * 6));
    }

    internal double MeasureChipsHeight(double width, IReadOnlyList<ActionItem> items) => LayoutChipRows(width, items).Height;

    internal void DrawActionStrip(Rect bounds, IReadOnlyList<ActionItem> items)
    {
        if (items.Count == 0) return;
        // The rectangle is inset by half a pixel so the 1px border lands on whole device pixels.
        draw.DrawRoundedRectangle(CreateBrush(theme.Section), new Pen(CreateBrush(theme.Border), 1), new(bounds.X + 0.5, bounds.Y + 0.5, Math.Max(1, bounds.Width - 1), Math.Max(1, bounds.Height - 1)), 10, 10);
        var buttons = LayoutChipRows(bounds.Width, items).Buttons;
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var button = buttons[index];
            // Rect is a struct, so Offset changes only this local copy and moves it from strip
            // coordinates to screen coordinates.
            button.Offset(bounds.X, bounds.Y);
            DrawButton(item.Text, button, item.Invoke, item.Selected, item.Enabled, false, true, 13, true, item.Raw, false, true, null);
            // This rewrites the newest Hits entry, so it relies on DrawButton having just appended
            // the button's own hit region.
            if (item.Enabled && item.Tooltip.Length > 0)
            {
                Hits[^1] = Hits[^1] with { Tooltip = item.Tooltip };
            }
            // A selected chip gets a 2px accent bar 3px above its bottom edge, inset 10px on each
            // side and at least 8px wide.
            if (item.Selected && item.Enabled) draw.DrawRoundedRectangle(CreateBrush(theme.Accent), null, new(button.X + 10, button.Bottom - 3, Math.Max(8, button.Width - 20), 2), 1, 1);
        }
    }

    /// <summary>
    /// The text is localized unless raw is set, and its size is scaled by fontScale. MaxTextWidth
    /// is clamped to at least 1 so a zero or negative width never reaches the formatter.
    /// </summary>
    private FormattedText CreateFormattedText(string text, double maxWidth, int size, bool raw) => new(Localize(text, raw), language.Culture, TextFlow, new(language.FontFamily), size * fontScale, CreateBrush(theme.Text), density){ MaxTextWidth = Math.Max(1, maxWidth) };
    internal double MeasureTextHeight(string text, double maxWidth, int size = 14, bool raw = false) => Math.Ceiling(CreateFormattedText(text, maxWidth, size, raw).Height);
    /// <summary>
    /// A max width of 100000 stops any wrapping, and trailing spaces are counted so padded labels
    /// measure their full width.
    /// </summary>
    internal double MeasureTextWidth(string text, int size = 14, bool raw = false) => CreateFormattedText(text, 100000, size, raw).WidthIncludingTrailingWhitespace;
    internal void DrawText(string text, Rect bounds, int size = 14, bool raw = false, bool muted = false)
    {
        var formatted = CreateFormattedText(text, bounds.Width, size, raw);
        if (muted) formatted.SetForegroundBrush(CreateBrush(theme.Muted));
        DrawFormattedText(formatted, bounds.TopLeft);
    }
    /// <summary>
    /// The element's height is always ControlHeight. value, action and label are captured when the
    /// element is created, so a changed value needs a new element.
    /// </summary>
    internal CachedSizer CreateToggle(bool value, Action action, string label) => new CustomElement(static (painter, _) => painter.Metrics.ControlHeight, (painter, bounds) => painter.DrawToggle(value, action, label, bounds));
    internal void DrawToggle(bool value, Action action, string label, Rect bounds)
    {
        var height = Metrics.ControlHeight;
        var width = Math.Min(68, bounds.Width);
        var knob = height - 8;
        // The track is at most 68px wide and right-aligned within the bounds, which leaves room
        // for a label on the left.
        var track = new Rect(bounds.Right - width, bounds.Y, width, height);
        draw.DrawRoundedRectangle(GetControlBrush(track, value, true), GetControlPen(track, value, false), track, Metrics.ControlRadius, Metrics.ControlRadius);
        // The animation key joins the motion scope with the label, so two toggles with the same
        // label in one scope share their knob position. Without a motion source the knob jumps to
        // its end.
        var progress = motion?.Animate(motionScope + nameof(DrawToggle) + label, value ? 1 : 0, motionTime, 140) ?? (value ? 1 : 0);
        // The knob is a square with a 4px inset and slides across width - knob - 8. Example:
        // ControlHeight 36 gives a 28px knob and 32px of travel, so a progress of 0.5 puts it at
        // track.X + 20.
        draw.DrawRoundedRectangle(CreateBrush(value ? theme.Accent : theme.Muted), null, new(track.X + 4 + (width - knob - 8) * progress, track.Y + 4, knob, knob), 2, 2);
        // The hit covers the whole track and calls action, which is expected to flip the value for
        // the next frame.
        Hits.Add(new(track, _ => action(), false, label, null, false, label, null));
    }

    internal void DrawSlider(Rect bounds, double fraction, string text, int size, bool enabled, Action<float> selectAt, string label, string tooltip)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        var radius = Metrics.ControlRadius;
        draw.DrawRoundedRectangle(GetControlBrush(bounds, false, enabled), GetControlPen(bounds, false, false), bounds, radius, radius);
        // The fill is skipped when the slider is disabled or nearly empty, because the 4px minimum
        // fill width would otherwise show a sliver at zero.
        if (fraction > 0.005 && enabled)
        {
            var inner = new Rect(bounds.X + 1, bounds.Y + 1, Math.Max(0, bounds.Width - 2), Math.Max(0, bounds.Height - 2));
            var filled = new Rect(inner.X, inner.Y, Math.Max(4, inner.Width * fraction), inner.Height);
            // Clipping to the inner rounded rectangle, with a radius 1px smaller, keeps the square
            // fill inside the rounded corners. Pop below removes the clip.
            draw.PushClip(new RectangleGeometry(inner, Math.Max(0, radius - 1), Math.Max(0, radius - 1)));
            draw.DrawRectangle(CreateBrush(theme.Selected), null, filled);
            draw.DrawRectangle(CreateBrush(theme.Accent), null, new(inner.X, inner.Bottom - 2.5, filled.Width, 2.5));
            draw.Pop();
        }
        // The text shadow is turned off just for the centered label and then restored, so later
        // controls keep the caller's setting.
        var shadow = SoftTextShadow;
        SoftTextShadow = false;
        DrawTextInRect(text, bounds, size, enabled ? theme.Text : theme.Disabled, TextAlignment.Center, true, true);
        SoftTextShadow = shadow;
        // A disabled slider adds no hit. ActivatePoint forwards the x coordinate of a press to
        // selectAt.
        if (enabled) Hits.Add(new(bounds, selectAt, true, label, null, false, tooltip, null){ ActivatePoint = (x, _) => selectAt(x) });
    }
    internal void DrawDisabledLabel(Rect bounds, string text, int size)
    {
        var radius = Metrics.ControlRadius;
        draw.DrawRoundedRectangle(CreateBrush(theme.DisabledControl), new Pen(CreateBrush(theme.ControlBorder), 1), bounds, radius, radius);
        var shadow = SoftTextShadow;
        SoftTextShadow = false;
        // The label is inset 6px on each side and drawn muted with the shadow off, and the
        // previous shadow setting is restored afterwards.
        DrawTextInRect(text, new(bounds.X + 6, bounds.Y, Math.Max(1, bounds.Width - 12), bounds.Height), size, theme.Muted, TextAlignment.Center, true, true);
        SoftTextShadow = shadow;
    }
    /// <summary>
    /// Either the single pointer or any entry in the pointers collection, tested by its first tuple
    /// item, counts as hovering.
    /// </summary>
    private bool IsPointerOver(Rect bounds) => pointer is { } point && bounds.Contains(point) || pointers is not null && pointers.Any(entry => bounds.Contains(entry.Item1));
    private void DrawIcon(string icon, Rect bounds, string color)
    {
        if (SoftTextShadow)
        {
            // The shadow cache key holds only the icon and its size, in invariant round-trip
            // format with NUL separators. The same icon at the same size shares one cached shadow
            // wherever it is drawn and whatever its color.
            var shadowKey = string.Create(
                CultureInfo.InvariantCulture,
                $"{icon}\0{bounds.Width:R}\0{bounds.Height:R}");
            BlurCache.DrawCached(draw, shadowKey, bounds.TopLeft, () =>
            {
                var shadow = new DrawingGroup();
                using (var context = shadow.Open())
                {
                    // The shadow uses the panel color for both brushes, and BlurCache.DrawCached
                    // draws it under the icon.
                    IconRenderer.DrawIcon(context, icon, bounds, CreateBrush(theme.Panel), CreateBrush(theme.Panel));
                }
                return shadow;
            });
        }
        // The icon itself is always drawn, on top of any shadow.
        IconRenderer.DrawIcon(draw, icon, bounds, CreateBrush(color), CreateBrush(theme.Panel));
    }
    internal void DrawTileButton(Rect bounds, string icon, string caption, string value, bool wide, bool attention, bool enabled, int captionSize, int valueSize, Action onClick, string label)
    {
        // The tile is at most 66px tall and centered vertically in taller bounds. The sub-layouts
        // below use fixed offsets within those 66px.
        var tile = new Rect(bounds.X, bounds.Y + Math.Max(0, (bounds.Height - 66) / 2), bounds.Width, Math.Min(66, bounds.Height));
        var radius = Metrics.ControlRadius;
        var hovered = IsPointerOver(tile);
        if (hovered) draw.DrawRoundedRectangle(GetControlBrush(tile, attention, true), GetControlPen(tile, true, attention), tile, radius, radius);
        var shadow = SoftTextShadow;
        // Hovered tiles draw on their highlight background without the text shadow.
        if (hovered) SoftTextShadow = false;
        if (icon is not null)
        {
            // Because | binds tighter than ?:, this reads as: attention gives Attention, otherwise
            // wide or enabled gives Text, otherwise Muted.
            var iconColor = attention ? theme.Attention : wide | enabled ? theme.Text : theme.Muted;
            // A wide tile puts a 16px icon beside the caption. A narrow tile stacks a 15px
            // centered icon above a smaller muted caption. Both put the value in the band from 39
            // to 61px.
            if (wide)
            {
                DrawIcon(icon, new Rect(tile.X + 7, tile.Y + 12, 16, 16), iconColor);
                DrawTextInRect(caption, new(tile.X + 24, tile.Y + 4, Math.Max(1, tile.Width - 28), 32), captionSize, theme.Text, TextAlignment.Center, true, true);
            }
            else
            {
                DrawIcon(icon, new Rect(tile.X + (tile.Width - 15) / 2, tile.Y + 5, 15, 15), iconColor);
                DrawTextInRect(caption, new(tile.X + 3, tile.Y + 21, Math.Max(1, tile.Width - 6), 18), captionSize, theme.Muted, TextAlignment.Center, true, true);
            }
            DrawTextInRect(value, new(tile.X + 3, tile.Y + 39, Math.Max(1, tile.Width - 6), 22), valueSize, attention ? theme.Attention : theme.Text, TextAlignment.Center, true, true);
        }
        else
        {
            // Without an icon, the caption uses the 36px freed above the value band.
            DrawTextInRect(caption, new(tile.X + 3, tile.Y + 4, Math.Max(1, tile.Width - 6), 36), captionSize, wide ? theme.Text : theme.Muted, TextAlignment.Center, true, true);
            DrawTextInRect(value, new(tile.X + 3, tile.Y + 39, Math.Max(1, tile.Width - 6), 22), valueSize, attention ? theme.Attention : theme.Text, TextAlignment.Center, true, true);
        }
        SoftTextShadow = shadow;
        // Only enabled tiles with a handler become clickable. The accessible text is the value,
        // then the separator, then the caption, and the icon falls back to LucideIcons.Empty.
        if (enabled && onClick is not null) Hits.Add(new(tile, _ => onClick(), false, label, null, false, value + MarkupAccess.Read(() => L.UI.Common.NaturalTextSeparator) + caption, null){ Icon = icon ?? LucideIcons.Empty });
    }
    internal void DrawIconButton(Rect bounds, bool pinned, Action onClick, string label)
    {
        var button = new Rect(bounds.X, bounds.Y + Math.Max(0, (bounds.Height - 66) / 2), bounds.Width, Math.Min(66, bounds.Height));
        var radius = Metrics.ControlRadius;
        var hovered = IsPointerOver(button);
        // The button background shows when hovered or pinned, and the pinned state is passed to
        // the pen as the emphasized look.
        if (hovered || pinned) draw.DrawRoundedRectangle(GetControlBrush(button, pinned, true), GetControlPen(button, hovered, pinned), button, radius, radius);
        // The icon shows the action a click performs, so a pinned item offers Unpin.
        var icon = pinned ? LucideIcons.Unpin : LucideIcons.Pin;
        var shadow = SoftTextShadow;
        if (hovered || pinned) SoftTextShadow = false;
        DrawIcon(icon, new Rect(button.X + (button.Width - 18) / 2, button.Y + (button.Height - 18) / 2, 18, 18), pinned ? theme.Attention : theme.Text);
        SoftTextShadow = shadow;
        // This overload always adds a hit, whether or not the button is enabled.
        Hits.Add(new(button, _ => onClick(), false, label, null, false, label, null) { Icon = icon });
    }
    /// <summary>
    /// Delegates entirely to ComputeThumbLength, with the same arguments in the same order.
    /// </summary>
    internal static double Lerp(double from, double to, double amount) => ComputeThumbLength(from, to, amount);

    public void DrawPanel(Rect bounds) => draw.DrawRoundedRectangle(CreateBrush(theme.Section), new Pen(CreateBrush(theme.Border), 1), bounds, Metrics.PanelRadius, Metrics.PanelRadius);
    /// <summary>
    /// Draws each row with a drag grip, a title, an optional status and a trailing toggle. The rows
    /// are registered as a reorder region so drags can be matched to them. There is no scroll
    /// offset, so rows below the bounds are clipped and culled.
    /// </summary>
    public void DrawReorderList(string id, Rect bounds, IReadOnlyList<ListRow> rows, string? draggingId = null, double rowHeight = 46, bool framed = true)
    {
        if (framed) DrawPanel(bounds);
        // The region is registered before any row is drawn and includes rows that are culled as
        // off-screen.
        ReorderRegions.Add(new(id, bounds, rowHeight, rows));
        PushClip(bounds);
        for (var index = 0; index < rows.Count; index++)
        {
            var item = rows[index];
            var top = bounds.Y + 4 + index * rowHeight;
            var row = new Rect(bounds.X + 6, top, Math.Max(1, bounds.Width - 12), rowHeight - 4);
            // Rows wholly outside the bounds are skipped, which also keeps their hit regions out
            // of Hits.
            if (row.Bottom <= bounds.Top || row.Top >= bounds.Bottom) continue;
            var highlighted = item.Selected || item.Id == draggingId;
            // The toggle takes 25% of the row, clamped to 48–68px, and is centered vertically 4px
            // from the right edge. The content area ends 8px before it.
            var toggleWidth = Math.Min(68, Math.Max(48, row.Width * 0.25));
            var toggleHeight = Metrics.ControlHeight;
            var toggle = new Rect(row.Right - toggleWidth - 4, row.Y + (row.Height - toggleHeight) / 2, toggleWidth, toggleHeight);
            var content = new Rect(row.X, row.Y, Math.Max(1, toggle.Left - row.X - 8), row.Height);
            // The brush is computed for the content rectangle but fills the whole row, so the
            // highlight also sits behind the toggle.
            draw.DrawRoundedRectangle(GetControlBrush(content, highlighted, true), highlighted ? GetControlPen(content, true, false) : null, row, Metrics.ControlRadius, Metrics.ControlRadius);
            var grip = new Pen(CreateBrush(item.CanMove ? theme.Muted : theme.Disabled), 1.6)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var gripX = row.X + 12;
            var gripY = row.Y + row.Height / 2;
            for (var line = -1; line <= 1; line++)
            {
                draw.DrawLine(grip, new(gripX, gripY + line * 4.5), new(gripX + 12, gripY + line * 4.5));
            }
            // The status column is as wide as the status text plus ListScrollbarWidth, capped at
            // 36% of the content. An empty status takes no space.
            var statusWidth = item.Status.Length is 0 ? 0 : Math.Min(content.Width * 0.36, MeasureTextWidth(item.Status, 12, item.Raw) + ListScrollbarWidth);
            var title = new Rect(row.X + 32, row.Y, Math.Max(1, content.Width - 38 - statusWidth), row.Height);
            DrawTextInRect(item.Title, title, 14, item.Enabled ? theme.Text : theme.Muted, TextAlignment.Left, item.Raw, false);
            if (statusWidth > 0) DrawTextInRect(item.Status, new(content.Right - statusWidth, row.Y, statusWidth - 6, row.Height), 12, theme.Muted, TextAlignment.Left, item.Raw, false);
            var tooltip = item.Title + (item.Status.Length is 0 ? LucideIcons.Empty : MarkupAccess.Read(() => L.UI.Common.NaturalTextSeparator) + item.Status) + (item.CanMove ? MarkupAccess.Read(() => L.UI.Common.ReorderTooltipSuffix) : LucideIcons.Empty);
            // The row's hit is clipped to the list bounds so a partly visible row cannot be
            // clicked outside the list.
            Hits.Add(new(Rect.Intersect(content, bounds), _ => item.Select(), false, item.Title, null, false, tooltip, null));
            var toggleLabel = LocalizationManager.Lookup(MarkupAccess.Read(() => L.UI.Common.ListToggleTooltip)) + MarkupAccess.Read(() => L.UI.Common.NaturalTextSeparator) + item.Title;
            if (item.ToggleEnabled)
            {
                // The toggle's newly added hit is then clipped to the list bounds in the same way.
                DrawToggle(item.Enabled, () => item.Toggle(!item.Enabled), toggleLabel, toggle);
                Hits[^1] = Hits[^1] with { Bounds = Rect.Intersect(Hits[^1].Bounds, bounds) };
            }
            else
            {
                // A locked toggle is drawn at 40% opacity with a no-op action, and the hit
                // DrawToggle just added is removed so it cannot be clicked. PopLayer matches the
                // opacity push.
                PushOpacity(0.4);
                DrawToggle(item.Enabled, static () => { }, toggleLabel, toggle);
                Hits.RemoveAt(Hits.Count - 1);
                PopLayer();
            }
        }
        // Matches the PushClip at the top.
        PopDrawing();
    }
    /// <summary>
    /// Draws a scrollable list of selectable rows, each with an optional trailing icon button. When
    /// there are no items it shows an empty-state message instead.
    /// </summary>
    public void DrawItemList(Rect bounds, IReadOnlyList<MenuItem> items, double scroll = 0, double rowHeight = 44, bool framed = true, string emptyMessage = "", bool noClip = false, bool centerTitle = false)
    {
        if (framed) DrawPanel(bounds);
        _ = Hits.Count;
        // noClip skips both the PushClip here and the matching PopDrawing at the end, so these two
        // must stay paired.
        if (!noClip) PushClip(bounds);
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            var top = bounds.Y + 4 + index * rowHeight - scroll;
            // scroll moves rows upward. A trailing button reserves rowHeight + 4 on the right of
            // the row.
            var row = new Rect(bounds.X + 6, top, Math.Max(1, bounds.Width - 12 - (item.Trailing is null ? 0 : rowHeight + 4)), rowHeight - 4);
            if (row.Bottom <= bounds.Top || row.Top >= bounds.Bottom) continue;
            draw.DrawRoundedRectangle(GetControlBrush(row, item.Selected, item.Enabled), item.Selected ? GetControlPen(row, true, false) : null, row, Metrics.ControlRadius, Metrics.ControlRadius);
            var statusWidth = item.Status.Length is 0 ? 0 : Math.Min(row.Width * 0.35, MeasureTextWidth(item.Status, 12, false) + 16);
            var title = new Rect(row.X + 10, row.Y, Math.Max(1, row.Width - 20 - statusWidth), row.Height);
            if (centerTitle)
            {
                // A centered title is measured first, then drawn in a box of exactly that height,
                // placed in the middle of the row. Raw mode is the opposite of LocalizeTitle.
                var titleHeight = MeasureTextHeight(item.Title, title.Width, 14, !item.LocalizeTitle);
                DrawText(item.Title, new(title.X, row.Y + (row.Height - titleHeight) / 2, title.Width, titleHeight), 14, !item.LocalizeTitle, !item.Enabled);
            }
            else DrawTextInRect(item.Title, title, 14, item.Enabled ? theme.Text : theme.Disabled, TextAlignment.Left, !item.LocalizeTitle, false);
            if (statusWidth > 0) DrawTextInRect(item.Status, new(row.Right - statusWidth, row.Y, statusWidth - 8, row.Height), 12, theme.Muted, TextAlignment.Left, false, false);
            // Disabled rows are painted but get no hit region.
            if (item.Enabled)
            {
                Hits.Add(new(Rect.Intersect(row, bounds), _ => item.Select(), false, item.Title, null, false, item.Title + (item.Status.Length is 0 ? LucideIcons.Empty : MarkupAccess.Read(() => L.UI.Common.NaturalTextSeparator) + item.Status), null));
            }
            var trailing = item.Trailing;
            if (trailing is { })
            {
                // The button square is rowHeight - 4 wide and starts 8px after the row. Example:
                // its right edge is bounds.Right - rowHeight - 10 + 8 + rowHeight - 4 =
                // bounds.Right - 6, which matches the left inset.
                var button = new Rect(row.Right + 8, top, rowHeight - 4, rowHeight - 4);
                DrawIconButton(trailing.Icon, button, trailing.Invoke, false, trailing.Title, null, false);
                // The trailing button's hit is clipped to the list. It is then removed when the
                // button is disabled, but the button is still drawn.
                Hits[^1] = Hits[^1] with { Bounds = Rect.Intersect(button, bounds) };
                if (!trailing.Enabled) Hits.RemoveAt(Hits.Count - 1);
            }
        }
        // The empty state is a title plus an optional caller message, laid out in a stack inset by
        // twice SmallGap.
        if (items.Count is 0)
        {
            var padding = Metrics.SmallGap * 2;
            var stack = new StackPanel2(){ Gap = Metrics.SmallGap }
                .AddChild(new global::Widgets.TextBlock2(MarkupAccess.Read(() => L.UI.Settings.ListEmptyTitle), 14, false, true));
            if (emptyMessage.Length > 0) stack.AddChild(new global::Widgets.TextBlock2(emptyMessage, 14, false, false));
            var width = Math.Max(1, bounds.Width - padding * 2);
            stack.ArrangeItem(this, new(bounds.X + padding, bounds.Y + padding, width, stack.GetSize(this, width)));
        }
        if (!noClip) PopDrawing();
    }
    /// <summary>
    /// Forwards value, minimum, maximum and highlighted unchanged to a five-argument DrawSlider
    /// overload.
    /// </summary>
    public void DrawMeter(Rect bounds, double value, double minimum, double maximum, bool highlighted = false) => DrawSlider(bounds, value, minimum, maximum, highlighted);
    /// <summary>
    /// Lays out square icon buttons of IconSize, left to right, with a SmallGap margin and SmallGap
    /// between them.
    /// </summary>
    public void DrawActionStrip(Rect bounds, IReadOnlyList<ActionButton2> actions)
    {
        var x = bounds.X + Metrics.SmallGap;
        foreach (var action in actions)
        {
            var button = new Rect(x, bounds.Y + Metrics.SmallGap / 2, Metrics.IconSize, Metrics.IconSize);
            if (action.Enabled)
            {
                // While an action is confirming, the button is drawn in its confirming state and
                // its tooltip asks for confirmation instead of showing the title.
                DrawIconButton(action.Icon, button, action.Invoke, action.Confirming, action.Title, action.Confirming ? MarkupAccess.Read(() => L.UI.Common.ConfirmationRequired) : action.Title, false);
            }
            else
            {
                // A disabled action is drawn at 35% opacity with a no-op handler, and its hit is
                // removed. PopLayer matches the opacity push.
                PushOpacity(0.35);
                DrawIconButton(action.Icon, button, static () => { }, false, action.Title, null, false);
                Hits.RemoveAt(Hits.Count - 1);
                PopLayer();
            }
            x += Metrics.IconSize + Metrics.SmallGap;
        }
    }
    /// <summary>
    /// Splits text at RichTags matches into runs. Plain text runs carry whether they lie inside an
    /// opening and closing marker pair, and each icon tag becomes its own run with empty text. Bad
    /// markup throws FormatException with a localized message.
    /// </summary>
    internal static IReadOnlyList<TextRun> ParseRichText(string text)
    {
        var runs = new List<TextRun>();
        var position = 0;
        var inside = false;
        foreach (Match match in RichTags.Matches(text))
        {
            // Text before a tag becomes a run that carries the current inside flag.
            if (match.Index > position) runs.Add(new(text[position..match.Index], inside, LucideIcons.Empty));
            // The opening marker cannot be nested, and the closing marker must match an open one.
            if (match.Value == LucideIcons.BgIcon)
            {
                if (inside) throw new FormatException(MarkupAccess.Read(() => L.UI.Common.NestedIconMarkup));
                inside = true;
            }
            else if (match.Value == LucideIcons.Pin)
            {
                if (!inside) throw new FormatException(MarkupAccess.Read(() => L.UI.Common.UnmatchedIconMarkup));
                inside = false;
            }
            else
            {
                var icon = match.Groups[1].Value;
                // Any other tag names its icon in capture group 1. Only five icon names are
                // accepted, and any other name throws, with the name added to the message.
                if (!(icon == LucideIcons.EyeOpen || icon == LucideIcons.Unpin || icon == LucideIcons.Check || icon == LucideIcons.CheckEmpty || icon == LucideIcons.Maximize)) throw new FormatException(MarkupAccess.Read(() => L.UI.Common.UnknownIconMarkupPrefix) + icon);
                runs.Add(new(LucideIcons.Empty, false, icon));
            }
            position = match.Index + match.Length;
        }
        // Markup left open at the end of the text is rejected. An empty or tag-free string returns
        // zero or one run.
        if (inside) throw new FormatException(MarkupAccess.Read(() => L.UI.Common.UnclosedIconMarkup));
        // Trailing text is always outside, since an open section would have thrown above.
        if (position < text.Length) runs.Add(new(text[position..], false, LucideIcons.Empty));
        return runs;
    }
}
