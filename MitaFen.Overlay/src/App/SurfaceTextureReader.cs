using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App;

/// <summary>
/// Turns extension surface pixels into frozen WPF bitmaps: a streamed frame of premultiplied BGRA
/// rows, or a document's static frame given as PNG.
/// </summary>
internal static class SurfaceTextureReader
{
    /// <summary>
    /// Copies the pixels, so the bitmap stays valid after the frame is disposed.
    /// </summary>
    internal static BitmapSource ToBitmap(ExtensionSurfaceFrame frame)
    {
        var header = frame.Header;
        var bitmap = BitmapSource.Create(header.Width, header.Height, 96, 96, PixelFormats.Pbgra32, null, frame.Pixels.ToArray(), header.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Decodes at load, so the stream can be closed at once.
    /// </summary>
    internal static BitmapSource Read(SurfaceFrame frame)
    {
        using var stream = new MemoryStream(frame.Png, false);
        var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        bitmap.Freeze();
        return bitmap;
    }

    internal static ImageSource A(SurfaceFrame? frame) => frame is null ? null! : Read(frame);
}
