/*
 * One captured clipboard item: an identifier, its text and an optional image.
 */
using System;
using System.Windows.Media.Imaging;

namespace App.Host;

sealed record ClipboardEntry(Guid Id, string Text, BitmapSource Image);
