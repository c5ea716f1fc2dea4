using System;
using System.Windows;
using MitaFen.Core;

namespace App;

/// <summary>
/// The frame of a settings-style panel: the title and the close button along the top, an optional
/// sidebar column on the left, the content area beside it and the scrollbar track right of the
/// content. Sidebar, content and track share one top and one bottom.
/// </summary>
internal sealed record SettingsLayout(Rect Title, Rect Close, Rect Sidebar, Rect Content, Rect Track)
{
    /// <summary>
    /// A panel with a header and a sidebar column sidebarWidth wide. The track is always reserved.
    /// </summary>
    internal static SettingsLayout Create(double width, double height, UiMetrics metrics, double sidebarWidth)
    {
        return Build(width, height, metrics, metrics.PanelPadding, true, Math.Max(0, sidebarWidth), true);
    }

    /// <summary>
    /// A panel with a header and no sidebar. The track takes width from the content only when
    /// scrollbar is set; a compact panel keeps a Gap instead of a PanelPadding to its edges.
    /// </summary>
    internal static SettingsLayout Create(double width, double height, UiMetrics metrics, bool scrollbar = false, bool compact = false)
    {
        return Build(width, height, metrics, compact ? metrics.Gap : metrics.PanelPadding, true, 0, scrollbar);
    }

    /// <summary>
    /// A dialog body: 16 on every side, no header, no sidebar and no track. A 400 by 300 dialog gets
    /// content (16, 16, 368, 268).
    /// </summary>
    internal static SettingsLayout Fit(double width, double height, UiMetrics metrics)
    {
        return Build(width, height, metrics, 16, false, 0, false);
    }

    /// <summary>
    /// The plain panel Create gives for this size, used where only the content width matters.
    /// </summary>
    internal static SettingsLayout Measure(double width, double height, UiMetrics metrics)
    {
        return Create(width, height, metrics);
    }

    private static SettingsLayout Build(double width, double height, UiMetrics metrics, double padding, bool header, double sidebarWidth, bool scrollbar)
    {
        // With a header, the body starts one Gap below the icon row. With the default metrics a
        // 600 by 400 panel has its title at (24, 24, 508, 32), close at (544, 24) and its body
        // from y 68 to 376.
        double titleWidth = Math.Max(0, width - 2 * padding - (header ? metrics.IconSize + metrics.Gap : 0));
        Rect title = new Rect(padding, padding, titleWidth, header ? metrics.IconSize : 0);
        Rect close = header ? new Rect(Math.Max(padding, width - padding - metrics.IconSize), padding, metrics.IconSize, metrics.IconSize) : new Rect(Math.Max(padding, width - padding), padding, 0, 0);
        double top = header ? padding + metrics.IconSize + metrics.Gap : padding;
        double bodyHeight = Math.Max(1, height - top - padding);
        Rect sidebar = new Rect(padding, top, sidebarWidth, bodyHeight);
        double left = sidebarWidth > 0 ? padding + sidebarWidth + metrics.Gap : padding;
        double trackWidth = scrollbar ? metrics.ScrollbarWidth : 0;
        double right = Math.Max(left, width - padding - (scrollbar ? trackWidth + metrics.SmallGap : 0));
        Rect content = new Rect(left, top, Math.Max(1, right - left), bodyHeight);
        Rect track = new Rect(scrollbar ? content.Right + metrics.SmallGap : content.Right, top, trackWidth, bodyHeight);
        return new SettingsLayout(title, close, sidebar, content, track);
    }
}
