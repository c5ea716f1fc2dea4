/*
 * Keeps per-layer rasterizations of a LayeredSurface so that a scene containing partially
 * transparent layers can be recomposited without re-rendering layers whose drawing and placement
 * are unchanged. Refresh must run first. It rebuilds the entry list in scene order, reusing
 * matching entries and rasterizing misses at full opacity into a padded device rectangle. Render
 * walks the entries in that same order and composites each one into the requested region with
 * premultiplied source-over blending. Layer opacity is applied during the blend in 16.16 fixed
 * point, so changing only a layer's opacity never forces a re-rasterization. Counters report how
 * many rasterizations and reuses have happened.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Controls;

/// <summary>
/// Keeps rasterized copies of a scene's layers so that unchanged layers are not rendered again,
/// and composites the retained pixels into a requested device region.
/// </summary>
internal sealed class LayerCache
{
    /// <summary>
    /// The order of this list is the scene's layer order, and Render relies on it for stacking.
    /// </summary>
    private List<CacheEntry> entries = [];

    internal int Retained => entries.Count;
    internal long RetainedBytes => entries.Sum(entry => entry.Pixels.LongLength);
    internal int Rasterizations { get; private set; }
    internal int Reuses { get; private set; }

    /// <summary>
    /// Rebuilds the entry list from the scene's visible layers. A layer is reused when an entry with
    /// the same density, device bounds, key, viewport, offset and drawing exists; otherwise it is
    /// rasterized at full opacity. Nothing is cached while the cache is empty and every layer is opaque.
    /// </summary>
    internal bool Refresh(LayeredSurface scene)
    {
        // A false result means nothing is cached. Once entries exist, Refresh keeps running even
        // for fully opaque scenes until ClearIfFullyOpaque empties the cache.
        if (entries.Count == 0 && scene.Layers.All(layer => layer.Opacity == 1)) return false;
        List<CacheEntry> retained = [];
        foreach (var layer in scene.Layers)
        {
            var bounds = layer.Drawing.Bounds;
            if (bounds.IsEmpty) continue;
            // The bounds are moved into scene coordinates, then clipped to the layer viewport and
            // to the scene, all in device-independent units.
            bounds.Offset(layer.Offset);
            if (layer.Viewport is { } viewport) bounds.Intersect(viewport);
            bounds.Intersect(new Rect(0, 0, scene.Width, scene.Height));
            if (bounds.IsEmpty) continue;
            // Bounds are scaled by density, padded by 2 pixels on each side for anti-aliasing
            // spill, and clamped to the scene's device size. For example, X = 10.3 at density 2
            // starts at floor(20.6) - 2 = 18.
            var device = new Int32Rect(
                Math.Max(0, (int)Math.Floor(bounds.X * scene.Density) - 2),
                Math.Max(0, (int)Math.Floor(bounds.Y * scene.Density) - 2),
                Math.Min(scene.Width * scene.Density, (int)Math.Ceiling(bounds.Right * scene.Density) + 2) - Math.Max(0, (int)Math.Floor(bounds.X * scene.Density) - 2),
                Math.Min(scene.Height * scene.Density, (int)Math.Ceiling(bounds.Bottom * scene.Density) + 2) - Math.Max(0, (int)Math.Floor(bounds.Y * scene.Density) - 2));
            // Opacity is not part of the match, so a layer whose only change is opacity still
            // reuses its pixels. Each candidate that passes the cheaper checks is compared with a
            // drawing diff.
            var entry = entries.FirstOrDefault(existing =>
                existing.Density == scene.Density && existing.Bounds == device &&
                existing.Layer.Key == layer.Key && existing.Layer.Viewport == layer.Viewport &&
                existing.Layer.Offset == layer.Offset && DrawingDiff.DiffDrawings(existing.Layer.Drawing, layer.Drawing).Count == 0);
            if (entry is null)
            {
                // The layer is rendered alone at opacity 1, so its real opacity can be applied
                // later in Render.
                var bitmap = new LayeredSurface(
                    scene.Width, scene.Height, scene.Density,
                    [layer with { Opacity = 1 }]).RenderBitmap(device);
                // The buffer holds four bytes per pixel in rows of device.Width pixels, which is
                // the layout Render indexes into.
                var pixels = new byte[device.Width * device.Height * sizeof(uint)];
                bitmap.CopyPixels(pixels, device.Width * sizeof(uint), 0);
                entry = new CacheEntry(layer, scene.Density, device, pixels);
                Rasterizations++;
            }
            else
            {
                // The reused entry takes the current layer state, so Render sees the layer's
                // current opacity.
                entry = entry with { Layer = layer };
                Reuses++;
            }
            retained.Add(entry);
        }
        // Entries whose layers are no longer visible or matched drop out here.
        entries = retained;
        return true;
    }

    internal void ClearIfFullyOpaque(LayeredSurface scene)
    {
        if (scene.Layers.All(layer => layer.Opacity == 1)) entries.Clear();
    }

    /// <summary>
    /// Composites the retained entries that intersect the supplied device rectangle, applying each
    /// layer's opacity, and returns the result as a frozen premultiplied bitmap of that region.
    /// </summary>
    internal BitmapSource Render(LayeredSurface scene, Int32Rect region)
    {
        // The output starts zeroed, meaning transparent, so pixels that no entry covers stay
        // transparent.
        var output = new byte[region.Width * region.Height * sizeof(uint)];
        var destination = MemoryMarshal.Cast<byte, uint>(output.AsSpan());
        var first = true;
        foreach (var entry in entries)
        {
            var source = entry.Bounds;
            int left = Math.Max(source.X, region.X), top = Math.Max(source.Y, region.Y);
            int right = Math.Min(source.X + source.Width, region.X + region.Width);
            int bottom = Math.Min(source.Y + source.Height, region.Y + region.Height);
            // Opacity becomes 16.16 fixed point, so 1.0 gives 65536 and 0.5 gives 32768. Entries
            // with zero opacity or no overlap are skipped before first is cleared.
            var opacity = (uint)Math.Round(Math.Clamp(entry.Layer.Opacity, 0, 1) * 65_536D);
            if (opacity == 0 || right <= left || bottom <= top) continue;

            var sourcePixels = MemoryMarshal.Cast<byte, uint>(new ReadOnlySpan<byte>(entry.Pixels));
            for (int y = top; y < bottom; y++)
            {
                var sourceStart = (y - source.Y) * source.Width + left - source.X;
                var source32 = sourcePixels.Slice(sourceStart, right - left);
                var destinationStart = (y - region.Y) * region.Width + left - region.X;
                var destination32 = destination.Slice(destinationStart, right - left);
                // Over a still-transparent destination, source-over equals the source, so the
                // first drawn entry at full opacity can be copied directly.
                if (first && opacity == 65_536)
                    source32.CopyTo(destination32);
                else
                    Blend(source32, destination32, opacity);
            }
            first = false;
        }
        var bitmap = BitmapSource.Create(region.Width, region.Height,
            96d * scene.Density, 96d * scene.Density, PixelFormats.Pbgra32, null,
            output, region.Width * sizeof(uint));
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Scales the two 8-bit channels at bits 0-7 and 16-23 by an 8-bit factor and divides by 255
    /// with rounding via (v + v&gt;&gt;8) &gt;&gt; 8. For example, 255*255 + 128 = 65153 yields
    /// 255.
    /// </summary>
    private static System.Numerics.Vector<uint> Src(
        System.Numerics.Vector<uint> pixels, System.Numerics.Vector<uint> opacity)
    {
        var mask = new System.Numerics.Vector<uint>(0x00ff00ffu);
        var value = (pixels & mask) * opacity + new System.Numerics.Vector<uint>(0x00800080u);
        return (value + ((value >> 8) & mask)) >> 8 & mask;
    }

    private static uint Src(uint pixels, uint opacity)
    {
        const uint mask = 0x00ff00ffu;
        var value = (pixels & mask) * opacity + 0x00800080u;
        return (value + ((value >> 8) & mask)) >> 8 & mask;
    }

    /// <summary>
    /// Scales all four bytes by weight/65536 with rounding, which applies layer opacity to a
    /// premultiplied pixel. For example, byte 200 at weight 32768 becomes 100.
    /// </summary>
    private static System.Numerics.Vector<uint> Unpremultiply(
        System.Numerics.Vector<uint> pixels, System.Numerics.Vector<uint> weight)
    {
        var mask = new System.Numerics.Vector<uint>(0xffu);
        var half = new System.Numerics.Vector<uint>(0x8000u);
        return A(pixels, mask, weight, half)
            | (A(pixels >> 8, mask, weight, half) << 8)
            | (A(pixels >> 16, mask, weight, half) << 16)
            | (A(pixels >> 24, mask, weight, half) << 24);

        static System.Numerics.Vector<uint> A(System.Numerics.Vector<uint> value,
            System.Numerics.Vector<uint> mask, System.Numerics.Vector<uint> weight, System.Numerics.Vector<uint> half) =>
            ((value & mask) * weight + half) >> 16;
    }

    private static uint Unpremultiply(uint value, uint weight)
    {
        static uint A(uint pixels, uint weight) => ((pixels & 0xffu) * weight + 0x8000u) >> 16;
        return A(value, weight) | (A(value >> 8, weight) << 8) |
            (A(value >> 16, weight) << 16) | (A(value >> 24, weight) << 24);
    }

    /// <summary>
    /// Premultiplied source-over: result = source + target*(255 - sourceAlpha)/255. The vector loop
    /// handles full vector widths and the scalar loop finishes the remainder.
    /// </summary>
    private static void Blend(ReadOnlySpan<uint> foreground, Span<uint> background, uint opacity)
    {
        int index = 0;
        var opacityVector = new System.Numerics.Vector<uint>(opacity);
        var full = new System.Numerics.Vector<uint>(255u);
        for (; index <= foreground.Length - System.Numerics.Vector<uint>.Count; index += System.Numerics.Vector<uint>.Count)
        {
            var source = new System.Numerics.Vector<uint>(foreground.Slice(index));
            // Opacity is applied before the source alpha is read, so the inverse factor reflects
            // the faded alpha.
            if (opacity != 65_536) source = Unpremultiply(source, opacityVector);
            var target = new System.Numerics.Vector<uint>(background.Slice(index));
            // Src(target) covers bytes 0 and 2 and Src(target>>8) covers bytes 1 and 3. Adding
            // source stays within each byte as long as every source channel does not exceed its
            // alpha.
            var inverse = full - (source >> 24);
            (source + (Src(target, inverse) | (Src(target >> 8, inverse) << 8)))
                .CopyTo(background.Slice(index));
        }
        for (; index < foreground.Length; index++)
        {
            var source = opacity == 65_536 ? foreground[index] : Unpremultiply(foreground[index], opacity);
            var target = background[index];
            var inverse = 255u - (source >> 24);
            background[index] = source + (Src(target, inverse) | (Src(target >> 8, inverse) << 8));
        }
    }

    /// <summary>
    /// Bounds are in device pixels, and Pixels is row-major with Bounds.Width pixels per row.
    /// </summary>
    private sealed record CacheEntry(LayerState Layer, int Density, Int32Rect Bounds, byte[] Pixels);
}
