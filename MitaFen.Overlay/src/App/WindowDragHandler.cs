/*
 * Lets a screen point drive a top-level WPF window: it finds which frame part lies under the
 * point, then moves or resizes the window or runs a caption-button action. FromPoint resolves the
 * root window, hit-tests it and returns a handler that snapshots the window's geometry and DPI
 * scale. ApplyDrag computes every move from that snapshot, so each call positions the window
 * relative to the starting point, not to the last call. HandleMouseMove repeats the hit test and
 * queues the minimize, maximize or close action on the window's dispatcher.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace App;

internal sealed class WindowDragHandler
{
	private readonly MainWindow host;

	private readonly IntPtr handle;

	/// <summary>
	/// The standard Win32 hit-test code found when the handler was created; it selects the move,
	/// resize or button behaviour.
	/// </summary>
	private readonly int hit;

	private readonly System.Drawing.Point origin;

	private readonly double left;

	private readonly double top;

	private readonly double width;

	private readonly double height;

	private readonly double scaleX;

	private readonly double scaleY;

	[DllImport("user32.dll")]
	private static extern IntPtr WindowFromPoint(System.Drawing.Point point);

	[DllImport("user32.dll")]
	private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

	[DllImport("dwmapi.dll")]
	private static extern bool DwmDefWindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, out IntPtr result);

	[DllImport("dwmapi.dll")]
	private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out NativeRect value, int size);

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);

	private WindowDragHandler(MainWindow host, IntPtr handle, int hit, System.Drawing.Point point)
	{
		this.host = host;
		this.handle = handle;
		this.hit = hit;
		origin = point;
		left = host.Left;
		top = host.Top;
		width = host.ActualWidth;
		height = host.ActualHeight;
		// DPI scale is read once here, so device-pixel deltas can later be converted to WPF units.
		DpiScale dpi = VisualTreeHelper.GetDpi(host);
		scaleX = dpi.DpiScaleX;
		scaleY = dpi.DpiScaleY;
	}

	internal static int HitTestNonClient(IntPtr hwnd, System.Drawing.Point point)
	{
		// Attribute 5 asks DWM for the caption button area in window-relative pixels, so the point
		// is first made relative to the window rectangle.
		if (DwmGetWindowAttribute(hwnd, 5, out var buttonBounds, 16) == 0 && GetWindowRect(hwnd, out var windowRect))
		{
			int x = point.X - windowRect.Left;
			int y = point.Y - windowRect.Top;
			if (buttonBounds.Right > buttonBounds.Left && x >= buttonBounds.Left && x < buttonBounds.Right && y >= buttonBounds.Top && y < buttonBounds.Bottom)
			{
				// Splits the button strip into three equal parts, e.g. width 90 and offset 45
				// gives 45*3/90 = 1, the maximize code 9; part 2 falls through to 20, close.
				switch ((x - buttonBounds.Left) * 3 / (buttonBounds.Right - buttonBounds.Left))
				{
				case 0:
					return 8;
				case 1:
					return 9;
				}
				return 20;
			}
		}
		// Packs the screen point as WM_NCHITTEST (132) expects: Y in the high word, X masked to
		// the low 16 bits.
		IntPtr lParam = new IntPtr((point.Y << 16) | (point.X & 0xFFFF));
		// DWM answers first when it owns the frame; otherwise the window's own handler is asked
		// synchronously.
		if (DwmDefWindowProc(hwnd, 132u, IntPtr.Zero, lParam, out var result))
		{
			return (int)result.ToInt64();
		}
		return (int)SendMessage(hwnd, 132u, IntPtr.Zero, lParam).ToInt64();
	}

	internal static WindowDragHandler FromPoint(System.Drawing.Point point)
	{
		IntPtr hwnd = GetAncestor(WindowFromPoint(point), 2u);
		// Returns null unless the root window is this app's MainWindow and the caller is on its
		// dispatcher thread.
		if (!(HwndSource.FromHwnd(hwnd)?.RootVisual is MainWindow window) || !window.Dispatcher.CheckAccess())
		{
			return null;
		}
		int hitCode = HitTestNonClient(hwnd, point);
		// Accepts caption (2), minimize, maximize, the eight resize edges and corners (10–17) and
		// close (20).
		bool supported = hitCode == 2 || hitCode == 8 || hitCode == 9 || (hitCode >= 10 && hitCode <= 17) || hitCode == 20;
		if (!supported)
		{
			return null;
		}
		return new WindowDragHandler(window, hwnd, hitCode, point);
	}

	internal void ApplyDrag(System.Drawing.Point point)
	{
		if (!host.IsVisible || host.WindowState != WindowState.Normal)
		{
			return;
		}
		double deltaX = (point.X - origin.X) / scaleX;
		double deltaY = (point.Y - origin.Y) / scaleY;
		if (hit == 2)
		{
			host.Left = left + deltaX;
			host.Top = top + deltaY;
			return;
		}
		if (hit < 10 || hit > 17)
		{
			return;
		}
		bool leftEdge = hit == 10 || hit == 13 || hit == 16;
		bool rightEdge = hit == 11 || hit == 14 || hit == 17;
		bool topEdge = hit >= 12 && hit <= 14;
		bool bottomEdge = hit >= 15 && hit <= 17;
		double newWidth = Math.Clamp(width + (rightEdge ? deltaX : (leftEdge ? (0.0 - deltaX) : 0.0)), host.MinWidth, host.MaxWidth);
		double newHeight = Math.Clamp(height + (bottomEdge ? deltaY : (topEdge ? (0.0 - deltaY) : 0.0)), host.MinHeight, host.MaxHeight);
		host.Width = newWidth;
		host.Height = newHeight;
		if (leftEdge)
		{
			host.Left = left + width - newWidth;
		}
		if (topEdge)
		{
			host.Top = top + height - newHeight;
		}
	}

	internal void HandleMouseMove(System.Drawing.Point point, bool cancelled)
	{
		// The action runs only if the point still hits the same frame part as when the handler was
		// created.
		if (cancelled || !host.IsVisible || HitTestNonClient(handle, point) != hit)
		{
			return;
		}
		if (hit == 8 || hit == 9 || hit == 20)
		{
			host.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(ExecuteCaptionButton));
		}
	}

	private void ExecuteCaptionButton()
	{
		if (!host.IsVisible)
		{
			return;
		}
		if (hit == 8)
		{
			host.WindowState = WindowState.Minimized;
		}
		else if (hit == 9)
		{
			// Maximize acts as a toggle between maximized and normal.
			if (host.WindowState == WindowState.Maximized)
			{
				host.WindowState = WindowState.Normal;
			}
			else
			{
				host.WindowState = WindowState.Maximized;
			}
		}
		else
		{
			host.Close();
		}
	}

	private struct NativeRect
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}
}
