namespace App;

using System;
using System.Windows;
using System.Windows.Media;

internal sealed partial class HudPainter
{
    /// <summary>
    /// One navigable row of an overlay menu. Equatable so change detection can compare rows.
    /// </summary>
    public sealed record MenuItem(string Title, Action Select, bool Selected = false, string Status = "",
        bool Enabled = true, bool LocalizeTitle = false, ActionButton2? Trailing = null);

    /// <summary>
    /// A trailing action button on a row, with a flag for a pending confirmation.
    /// </summary>
    public sealed record ActionButton2(string Icon, string Title, Action Invoke, bool Enabled = true, bool Confirming = false);

    /// <summary>
    /// One row of an ON/OFF toggle submenu. Equatable so change detection can compare rows.
    /// </summary>
    public sealed record ListRow(string Id, string Title, bool Enabled,
        Action<bool> Toggle, Action<int> MoveTo, Action? Select = null,
        bool Selected = false, string Status = "",
        bool ToggleEnabled = true, bool CanMove = true, bool Raw = true);

    /// <summary>
    /// A styled span of menu text, later laid out into glyphs. As a record it compares by Text,
    /// Highlight and Icon, so a rebuilt run with the same three values counts as unchanged and the
    /// overlay need not redraw it.
    /// </summary>
    internal sealed record TextRun(string Text, bool Highlight, string Icon = "");

    internal sealed partial record GlyphRun2(TextRun Run, Rect Bounds, FormattedText Glyphs, int Line,
        bool IsKey = false, int KeyGroup = -1);

    /// <summary>
    /// Text laid out by LayoutText: the placed runs, the bounds of each line, and the total height.
    /// </summary>
    internal sealed record TextBlock2(IReadOnlyList<GlyphRun2> Runs, IReadOnlyList<Rect> Lines, double Height);

    /// <summary>
    /// A run placed on the line being built but not yet flushed. BlockHeight is the height of its
    /// key group, if it belongs to one; OffsetY moves it down inside that group.
    /// </summary>
    private sealed record PendingRun(TextRun Run, FormattedText? Glyphs, double X, double Width, double Height, double? BlockHeight, double OffsetY, int KeyGroup);
}
