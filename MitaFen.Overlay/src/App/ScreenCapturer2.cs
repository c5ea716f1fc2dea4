/*
 * Grabs a screen region into a 32-bit bitmap, scales it down to a maximum width when needed, and
 * copies its rows into a packed BGRA byte array. CaptureBitmap wraps that array in a frozen WPF
 * image. GetScreens lists each screen, followed by the visible windows, as capture sources. The
 * full-size bitmap, the scaled bitmap and the byte array are kept between calls and rebuilt only
 * when a size changes, so Dispose releases them.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using Launcher;

namespace App;

internal sealed class ScreenCapturer2 : IDisposable
{
  private Bitmap? buffer;
  private Bitmap? scaled;
  private byte[] pixels = Array.Empty<byte>();

  public static List<CaptureSource> GetScreens()
  {
    return Screen.AllScreens
      .Select((screen, index) => new CaptureSource(
        screen.DeviceName,
        $"{Localization.UiStrings.aSY()}{index + 1}{Localization.UiStrings.ib()}{screen.Bounds.Width}{Localization.UiStrings.aSy()}{screen.Bounds.Height}",
        screen.Bounds,
        ScreenNameMapper.GetScale(screen.DeviceName),
        ReorderRegion.GetDisplayName(screen.DeviceName),
        0,
        Localization.UiStrings.Bx(),
        Localization.UiStrings.Bx()))
      .Concat(WindowHelper.ListVisibleWindows())
      .ToList();
  }

  public BitmapSource CaptureBitmap(CaptureSource source, int maxWidth = 1280)
  {
    var (data, width, height) = CapturePixels(source, maxWidth);
    var image = BitmapSource.Create(width, height, 96d, 96d, System.Windows.Media.PixelFormats.Bgra32, null, data, width * 4);
    image.Freeze();
    return image;
  }

  internal (byte[] Pixels, int Width, int Height) CapturePixels(CaptureSource source, int maxWidth = int.MaxValue)
  {
    var bounds = source.Bounds;
    if (buffer is null || buffer.Width != bounds.Width || buffer.Height != bounds.Height)
    {
      buffer?.Dispose();
      buffer = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
    }
    // A failed copy raises Win32Exception, which is swallowed, so the buffer keeps whatever it
    // held before.
    try
    {
      using var graphics = Graphics.FromImage(buffer);
      graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
    }
    catch (Win32Exception)
    {
    }
    var width = Math.Min(maxWidth, bounds.Width);
    // Height keeps the aspect ratio and is at least 1: a 1920×1080 source with maxWidth 1280 gives
    // 1280×720.
    var height = Math.Max(1, (int)Math.Round((double)bounds.Height * width / bounds.Width));
    var target = buffer;
    if (width != bounds.Width || height != bounds.Height)
    {
      if (scaled is null || scaled.Width != width || scaled.Height != height)
      {
        scaled?.Dispose();
        scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb);
      }
      using (var graphics = Graphics.FromImage(scaled))
      {
        graphics.InterpolationMode = InterpolationMode.Bilinear;
        graphics.DrawImage(buffer, new Rectangle(0, 0, width, height));
      }
      target = scaled;
    }
    var data = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    try
    {
      if (pixels.Length != width * height * 4)
        pixels = new byte[width * height * 4];
      // Rows are copied one at a time because Stride can be larger than width * 4, which the
      // packed array has no room for.
      for (var row = 0; row < height; row++)
        Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * width * 4, width * 4);
      // The same array is returned on every call of that size, so a caller must copy it before
      // capturing again.
      return (pixels, width, height);
    }
    finally
    {
      target.UnlockBits(data);
    }
  }

  public void Dispose()
  {
    buffer?.Dispose();
    scaled?.Dispose();
    pixels = Array.Empty<byte>();
  }
}
