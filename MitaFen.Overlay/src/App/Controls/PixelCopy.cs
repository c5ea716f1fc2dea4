using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Controls;

internal static class PixelCopy
{
    /// <summary>
    /// Copies a BitmapSource into byte[] and swizzles it from BGRA into RGBA.
    /// </summary>
    public static byte[] ToPixelBytes(BitmapSource bitmap)
    {
        var size = bitmap.PixelWidth * bitmap.PixelHeight * 4;
        var result = new byte[size];
        CopyPixelsSwapped(bitmap, result);
        return result;
    }

    /// <summary>
    /// Copies the source as BGRA into a caller-owned upload buffer.
    /// </summary>
    public static void CopyBgraPixels(BitmapSource bitmap, byte[] destination)
    {
        // Non-Bgra32 sources are converted first. The destination must hold at least PixelWidth *
        // PixelHeight * 4 bytes at a stride of PixelWidth * 4.
        var source = bitmap.Format == PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        source.CopyPixels(destination, bitmap.PixelWidth * 4, 0);
    }

    /// <summary>
    /// Copies as BGRA, then swaps the red and blue channels (BGRA -> RGBA).
    /// </summary>
    public static void CopyPixelsSwapped(BitmapSource bitmap, byte[] destination)
    {
        CopyBgraPixels(bitmap, destination);

        // Assumes the length is a multiple of 4, one pixel per step.
        for (int i = 0; i < destination.Length; i += 4)
            (destination[i], destination[i + 2]) = (destination[i + 2], destination[i]);
    }
}
