/*
 * Draws soft black shadows built from arbitrary WPF drawings, caching each rasterized result per
 * thread under a caller-chosen string key. On a miss, DrawCached renders the drawing into a padded
 * bitmap. ComputeDistanceField turns that bitmap's coverage into a distance map, and a Gaussian of
 * that distance becomes the alpha of an all-black image. Entries are evicted first-in first-out to
 * stay within an entry-count limit and a pixel budget. The counters expose the calling thread's
 * cache state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Controls
{
    internal static class BlurCache
    {
        /// <summary>
        /// Each thread gets its own state, created on its first DrawCached call, so a bitmap built
        /// on one thread is never reused on another. The counters below report 0 on a thread that
        /// has not drawn yet.
        /// </summary>
        [ThreadStatic]
        private static CacheState local;

        internal static int Rasterizations => local?.Rasterizations ?? 0;
        internal static int CachedPixels => local?.Pixels ?? 0;
        internal static int CachedEntries => local?.Entries.Count ?? 0;

        internal static void DrawCached(DrawingContext context, string key, Point origin, Func<Drawing> createDrawing)
        {
            CacheState state = local ?? (local = new CacheState());
            CacheEntry entry;

            // The key alone identifies an entry. A later call with the same key reuses the stored
            // bitmap without calling createDrawing, even if the drawing would now differ.
            if (!state.Entries.TryGetValue(key, out entry))
            {
                Drawing drawing = createDrawing();
                Rect bounds = drawing.Bounds;
                // An empty drawing draws nothing, stores nothing and is not counted, so its
                // factory runs again on the next call.
                if (bounds.IsEmpty)
                    return;

                // Adds a 24-pixel margin for the falloff, then snaps the rectangle outward to
                // whole pixels. For example, bounds (10.3, 5.7, 20, 10) inflate to (-13.7, -18.3,
                // 68, 58) and snap to (-14, -19, 69, 59).
                bounds.Inflate(24, 24);
                bounds = new Rect(Math.Floor(bounds.Left), Math.Floor(bounds.Top),
                    Math.Ceiling(bounds.Right) - Math.Floor(bounds.Left), Math.Ceiling(bounds.Bottom) - Math.Floor(bounds.Top));

                int width = (int) bounds.Width;
                int height = (int) bounds.Height;
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext visualContext = visual.RenderOpen())
                {
                    // Shifts the drawing so the padded top-left lands at bitmap pixel (0, 0). The
                    // entry keeps the bounds so DrawImage can undo the shift.
                    visualContext.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
                    visualContext.DrawDrawing(drawing);
                    visualContext.Pop();
                }

                RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                target.Render(visual);

                byte[] pixels = new byte[width * height * 4];
                target.CopyPixels(pixels, width * 4, 0);

                float[] distances = ComputeDistanceField(pixels, width, height);
                // Zeroing every channel makes the colour black. Only alpha is then written, which
                // keeps the premultiplied Pbgra32 data consistent.
                System.Array.Clear(pixels);

                for (int i = 0; i < distances.Length; i++)
                    pixels[i * 4 + 3] = (byte) Math.Round(255 * .32 * Math.Exp(-distances[i] * distances[i] / (2 * 8f * 8f)));

                BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4);
                bitmap.Freeze();
                entry = new CacheEntry(bitmap, bounds, width * height);
                // Counts every miss, including bitmaps too large to be stored.
                state.Rasterizations++;

                // The cache budget is 2097152 pixels across at most 128 entries. A bitmap larger
                // than the whole budget is drawn but never stored, so it is rebuilt on every call.
                if (entry.Pixels <= 2097152)
                {
                    // Evicts in insertion order; cache hits do not move a key to the back. The
                    // loop also stops once the queue is empty.
                    while (state.Order.Count > 0 && (state.Entries.Count >= 128 || state.Pixels + entry.Pixels > 2097152))
                    {
                        string evicted = state.Order.Dequeue();
                        state.Pixels -= state.Entries[evicted].Pixels;
                        state.Entries.Remove(evicted);
                    }
                    state.Entries.Add(key, entry);
                    state.Order.Enqueue(key);
                    state.Pixels += entry.Pixels;
                }
            }

            // The stored bounds are in drawing coordinates, so offsetting them by origin places
            // the shadow where the drawing would sit if translated by origin.
            Rect destination = entry.Bounds;
            destination.Offset(origin.X, origin.Y);
            context.DrawImage(entry.Bitmap, destination);
        }

        /// <summary>
        /// Uses a two-pass chamfer transform to approximate, for each pixel, the Euclidean distance
        /// to the nearest pixel whose alpha exceeds 64. Returns one float per pixel in row-major
        /// order.
        /// </summary>
        internal static float[] ComputeDistanceField(byte[] pixels, int width, int height)
        {
            float[] distances = new float[width * height];
            for (int i = 0; i < distances.Length; i++)
                distances[i] = pixels[i * 4 + 3] > 64 ? 0 : 1000;

            // The forward pass takes the minimum over neighbours already visited (left, above,
            // above-left, above-right). A straight step costs 1 and a diagonal step costs
            // 1.414214, roughly √2.
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                if (x > 0)
                    distances[index] = Math.Min(distances[index], distances[index - 1] + 1);
                if (y <= 0)
                    continue;
                distances[index] = Math.Min(distances[index], distances[index - width] + 1);
                if (x > 0)
                    distances[index] = Math.Min(distances[index], distances[index - width - 1] + 1.414214f);
                if (x + 1 < width)
                    distances[index] = Math.Min(distances[index], distances[index - width + 1] + 1.414214f);
            }

            // The backward pass mirrors the forward pass from the bottom-right, so distances also
            // spread up and to the left. A pixel 3 right and 1 below a seed ends at 1.414 + 2 =
            // 3.414, where the exact value is 3.162.
            for (int y = height - 1; y >= 0; y--)
            for (int x = width - 1; x >= 0; x--)
            {
                int index = y * width + x;
                if (x + 1 < width)
                    distances[index] = Math.Min(distances[index], distances[index + 1] + 1);
                if (y + 1 >= height)
                    continue;
                distances[index] = Math.Min(distances[index], distances[index + width] + 1);
                if (x > 0)
                    distances[index] = Math.Min(distances[index], distances[index + width - 1] + 1.414214f);
                if (x + 1 < width)
                    distances[index] = Math.Min(distances[index], distances[index + width + 1] + 1.414214f);
            }

            return distances;
        }

        /// <summary>
        /// Pixels is width × height of the bitmap and is what the budget sums.
        /// </summary>
        private sealed record CacheEntry(BitmapSource Bitmap, Rect Bounds, int Pixels);
        private sealed class CacheState
        {
            internal int Pixels;
            internal int Rasterizations;
            /// <summary>
            /// Entries and Order hold the same keys; Order records insertion order for eviction.
            /// </summary>
            internal readonly Dictionary<string, CacheEntry> Entries = new();
            internal readonly Queue<string> Order = new();
        }
    }
}
