using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace MitaFen.Shell;

/// <summary>
/// The desktop's current mouse cursor image and its hotspot in image pixels.
/// </summary>
internal sealed record CursorImage(BitmapSource Pixels, int X, int Y);

/// <summary>
/// Reads the system cursor so it can be drawn over a captured window. The image is converted only
/// when the cursor handle changes, so an unchanged cursor returns the same bitmap instance.
/// </summary>
internal sealed class CursorCapture
{
    private const int CursorShowing = 1;
    private IntPtr handle;
    private CursorImage? image;

    /// <summary>
    /// Null while the cursor is hidden or cannot be read.
    /// </summary>
    internal CursorImage? GetCurrentCursor()
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == IntPtr.Zero) return null;
        if (info.Cursor == handle && image is not null) return image;
        if (!GetIconInfo(info.Cursor, out var icon)) return null;
        try
        {
            var pixels = Imaging.CreateBitmapSourceFromHIcon(info.Cursor, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            pixels.Freeze();
            handle = info.Cursor;
            image = new CursorImage(pixels, icon.HotspotX, icon.HotspotY);
            return image;
        }
        catch (Exception error) when (error is COMException or ArgumentException)
        {
            return null;
        }
        finally
        {
            // GetIconInfo hands over copies of both bitmaps, which the caller must delete.
            if (icon.Mask != IntPtr.Zero) DeleteObject(icon.Mask);
            if (icon.Color != IntPtr.Zero) DeleteObject(icon.Color);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public IntPtr Cursor;
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool Icon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr Mask;
        public IntPtr Color;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
