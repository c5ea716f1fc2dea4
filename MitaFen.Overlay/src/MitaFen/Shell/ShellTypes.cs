using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// A scrollable list panel: the rows viewport, the scrollbar track right of it and, when asked
/// for, an action strip along the bottom. The panel keeps SmallGap padding inside its bounds, so
/// rows overflow once the content is taller than the bounds minus 2 * SmallGap (minus the strip's
/// HeaderHeight as well when there is a strip).
/// </summary>
internal sealed record ConfigurationLayout(Rect Rows, Rect Track, Rect Actions)
{
    internal static ConfigurationLayout Compute(Rect bounds, UiMetrics metrics, bool actions, bool scrollbar)
    {
        double padding = metrics.SmallGap;
        double left = bounds.X + padding;
        double top = bounds.Y + padding;
        double right = Math.Max(left, bounds.Right - padding);
        double bottom = Math.Max(top, bounds.Bottom - padding);
        // The strip takes HeaderHeight from the bottom; the rows end where it starts.
        Rect strip = actions
            ? new Rect(left, Math.Max(top, bottom - metrics.HeaderHeight), right - left, Math.Min(metrics.HeaderHeight, bottom - top))
            : new Rect(left, bottom, right - left, 0);
        double rowsBottom = strip.Top;
        double trackWidth = scrollbar ? metrics.ScrollbarWidth : 0;
        double rowsRight = scrollbar ? Math.Max(left, right - trackWidth - metrics.SmallGap) : right;
        Rect rows = new Rect(left, top, Math.Max(1, rowsRight - left), Math.Max(1, rowsBottom - top));
        Rect track = new Rect(scrollbar ? rows.Right + metrics.SmallGap : rows.Right, top, trackWidth, rows.Height);
        return new ConfigurationLayout(rows, track, strip);
    }

    internal static ConfigurationLayout Create(Rect bounds, UiMetrics metrics, bool actions, bool scrollbar) =>
        Compute(bounds, metrics, actions, scrollbar);

    internal static ConfigurationLayout A(Rect bounds, UiMetrics metrics, bool actions, bool scrollbar) =>
        Compute(bounds, metrics, actions, scrollbar);
}

/// <summary>
/// Hit kinds and panel keys that the toolbar hover tests compare against.
/// </summary>
internal static class Hits
{
    /// <summary>The key of the hand workspace panel.</summary>
    internal static string Workspaces => UiStrings.FrameWindow();

    /// <summary>The workspace action bar, which opens the workspaces.</summary>
    internal static string WorkspacesTrigger => UiStrings.WorkspaceActions();

    /// <summary>The opacity control aimed at a panel.</summary>
    internal static string Opacity => UiStrings.OpacityBubble();

    internal const string Advanced = "advanced";

    internal const string Extension = "extension";

    /// <summary>Separates the hover kind from the rest of the bar tooltip text.</summary>
    internal static string TooltipSeparator => UiStrings.jr();
}

/// <summary>
/// Delegates built once and shared by every caller.
/// </summary>
internal static class CachedDelegates
{
    internal static Func<JsonElement, ToolbarEntry>? ToolbarEntryParser;
}

/// <summary>
/// Local widget regions that need host-side data before their definition is published.
/// </summary>
internal static class ExtensionRegionService
{
    /// <summary>
    /// A note book keeps its pages on the definition; they are built from its text now, so the
    /// published definition already carries them.
    /// </summary>
    internal static void EnsureLocalNoteBook(ExtensionService? extensions, WidgetDefinition definition)
    {
        if (definition.Kind == WidgetKinds.NoteBook)
        {
            definition.GetNotePages();
        }
    }
}

/// <summary>
/// Decodes an icon of an extension package for the in-VR UI.
/// </summary>
internal static class ExtensionIconUiImage
{
    /// <summary>
    /// The icon is decoded now and frozen in Pbgra32, so it can be used from any thread. A
    /// reference the package holds no icon for gives null.
    /// </summary>
    internal static BitmapSource? Load(ExtensionPackage package, string reference)
    {
        if (!package.Icons.TryGetValue(reference, out byte[]? bytes))
        {
            return null;
        }

        using MemoryStream stream = new MemoryStream(bytes, false);
        BitmapSource frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (frame.Format != PixelFormats.Pbgra32)
        {
            frame = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
        }

        int stride = frame.PixelWidth * 4;
        byte[] pixels = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(pixels, stride, 0);
        BitmapSource image = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY, PixelFormats.Pbgra32, null, pixels, stride);
        image.Freeze();
        return image;
    }
}

/// <summary>
/// Which exceptions of an extension resource load are left to propagate.
/// </summary>
internal static class ExtensionExceptionPolicy
{
    /// <summary>
    /// A damaged or unreadable resource (IO, format, unsupported, argument or COM errors) costs only that
    /// resource; every other exception is not handled here.
    /// </summary>
    internal static bool CaseNotHandled(Exception exception) =>
        exception is not (IOException or FormatException or NotSupportedException or ArgumentException or COMException or InvalidDataException);
}
