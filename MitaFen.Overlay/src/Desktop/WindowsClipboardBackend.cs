/*
 * Windows clipboard access for ClipboardMonitor. It reads text, or an image when allowed and small
 * enough, into a new entry, writes an entry back, and exposes the system clipboard sequence number
 * used to detect changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using App.Host;
using UiStrings = Localization.UiStrings;

namespace Desktop;

sealed class WindowsClipboardBackend : IClipboardBackend
{
	[DllImport("user32.dll")]
	static extern uint GetClipboardSequenceNumber();

	public uint Sequence => GetClipboardSequenceNumber();

	public ClipboardEntry ReadClipboard(bool textOnly)
	{
		// Text takes priority. Empty text or text over 1,000,000 characters yields null without
		// checking for an image.
		if (Clipboard.ContainsText())
		{
			var text = Clipboard.GetText();
			var length = text.Length;
			if (length <= 0 || length > 1_000_000)
				return null;
			return new ClipboardEntry(Guid.NewGuid(), text, null);
		}

		if (!textOnly && Clipboard.ContainsImage())
		{
			var image = Clipboard.GetImage();
			// At most 4,000,000 pixels: 2000×2000 passes and 2001×2000 does not. Freezing lets the
			// bitmap be used outside the STA worker.
			if (image != null && (long)image.PixelWidth * image.PixelHeight <= 4_000_000L)
			{
				image.Freeze();
				return new ClipboardEntry(Guid.NewGuid(), UiStrings.Sl(), image);
			}
		}
		return null;
	}

	public void WriteClipboard(ClipboardEntry entry)
	{
		var image = entry.Image;
		if (image != null)
		{
			Clipboard.SetImage(image);
			return;
		}
		Clipboard.SetText(entry.Text);
	}
}
