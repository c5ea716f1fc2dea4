/*
 * Works out which pixel areas of a layered overlay scene changed since the last captured frame and
 * captures only those areas as BGRA tiles. TileDiffer pairs each layer of the new scene with the
 * scene it last captured. It asks DrawingDiff for the changed bounds inside each layer's drawing
 * tree, then pads, clips and merges the resulting rectangles before rendering them. A vertically
 * moved viewport that sits on whole pixels can be reported as a scroll copy plus the uncovered
 * strip, instead of a repaint. An incremental diff is made only when baseVersion equals the
 * version this instance last returned; otherwise the whole surface is sent.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Controls;

/// <summary>
/// State kept from one call (previous, version) is the baseline for the next, so each instance
/// follows one stream of frames.
/// </summary>
internal sealed class TileDiffer
{
    private readonly LayerCache opacityCache = new();
    /// <summary>
    /// Scene from the last successful call; it is replaced only after every tile was captured, so a
    /// failed capture keeps the old baseline.
    /// </summary>
    private LayeredSurface? previous;
    /// <summary>
    /// Version handed out with the last successful update; a caller must pass it back as
    /// baseVersion to get an incremental diff.
    /// </summary>
    private long version;
    /// <summary>
    /// Shared by all instances and advanced with Interlocked, so versions from different differs
    /// never collide.
    /// </summary>
    private static long sequence;
    internal FrameUpdate ComputeDirtyRegions(LayeredSurface? scene, long baseVersion, bool forceFull = false)
    {
        var diffStopwatch = Stopwatch.StartNew();
        var dirty = new List<Rect>();
        ScrollState? scroll = null;
        // Any change that breaks per-layer comparison falls back to one full-surface rectangle in
        // DIPs. That covers a forced repaint, the first frame, a stale base version, a changed
        // size or density, and a different layer count, since layers are paired by index.
        if (forceFull || previous is null || baseVersion != version || previous.Width != scene!.Width || previous.Height != scene.Height || previous.Density != scene.Density ||
            previous.Layers.Count != scene.Layers.Count)
        {
            dirty.Add(new Rect(0, 0, scene!.Width, scene.Height));
        }
        else
        {
            for (var index = 0; index < scene.Layers.Count; index++)
            {
                var oldLayer = previous.Layers[index]; var newLayer = scene.Layers[index];
                // Layers are matched by position; a new key or viewport means the pair is
                // unrelated, so the whole surface is dirtied.
                if (oldLayer.Key != newLayer.Key || oldLayer.Viewport != newLayer.Viewport) { dirty.Add(new Rect(0, 0, scene.Width, scene.Height)); continue; }
                if (oldLayer.Opacity != newLayer.Opacity)
                {
                    // An opacity change repaints the layer's drawn area, shifted by its offset and
                    // clipped to its viewport.
                    var fade = newLayer.Drawing.Bounds;
                    if (!fade.IsEmpty)
                    {
                        fade.Offset(newLayer.Offset);
                        if (newLayer.Viewport is { } clip) fade.Intersect(clip);
                        if (!fade.IsEmpty) dirty.Add(fade);
                    }
                }
                var moved = oldLayer.Offset != newLayer.Offset;
                if (moved)
                {
                    var deltaY = (newLayer.Offset.Y - oldLayer.Offset.Y) * scene.Density;
                    // A scroll copy requires all of these: the viewport edges and the shift land
                    // on whole pixels, the move is purely vertical, both frames opt in, and the
                    // shift is smaller than the viewport. There must also be no earlier scroll in
                    // this frame, since only one is reported.
                    if (newLayer.Viewport is { } clipView && Aligned(clipView.X * scene.Density) && Aligned(clipView.Y * scene.Density) && Aligned(clipView.Width * scene.Density) && Aligned(clipView.Height * scene.Density) && scroll is null && oldLayer.ScrollCopy && newLayer.ScrollCopy && oldLayer.Offset.X == newLayer.Offset.X && Aligned(deltaY) && Math.Abs(deltaY) < clipView.Height * scene.Density)
                    {
                        var src = Convert(clipView, scene, 0);
                        var dy = (int)Math.Round(deltaY);
                        scroll = new(src, dy);
                        // Only the strip the shift uncovers is repainted. Example: viewport
                        // (0,0,100,50) at density 2 with offset Y going from 10 to 5 gives deltaY
                        // -10 px, so dy is -10 and the bottom strip (0,45,100,5) is dirty.
                        if (dy < 0) dirty.Add(new(clipView.X, clipView.Bottom + (double)dy / scene.Density, clipView.Width, -(double)dy / scene.Density)); else if (dy > 0) dirty.Add(new(clipView.X, clipView.Y, clipView.Width, (double)dy / scene.Density));
                    }
                    else if (newLayer.Viewport is { } clip) dirty.Add(clip); else dirty.Add(new(0, 0, scene.Width, scene.Height));
                }
                // Changed areas come back in drawing coordinates, so each is shifted to the
                // layer's new position and clipped to its viewport.
                foreach (var data in DrawingDiff.DiffDrawings(oldLayer.Drawing, newLayer.Drawing))
                {
                    var damage = data; damage.Offset(newLayer.Offset);
                    if (newLayer.Viewport is { } clip) damage.Intersect(clip);
                    if (!damage.IsEmpty) dirty.Add(damage);
                    // When the layer moved without a scroll copy, the same area at the old
                    // position is dirtied too, so what was drawn there gets erased.
                    if (moved && scroll is null) { damage = data; damage.Offset(oldLayer.Offset); if (oldLayer.Viewport is { } odd) damage.Intersect(odd); if (!damage.IsEmpty) dirty.Add(damage); }
                }
            }
        }

        // Rectangles are converted to device pixels with 2 px padding, zero-area ones are dropped,
        // and the rest are merged against the surface's pixel size.
        var rects = Normalize(dirty.Select(r => Convert(r, scene, 2)).Where(r => r.Width > 0 && r.Height > 0).ToList(), scene!.Width * scene.Density, scene.Height * scene.Density);
        var diff = diffStopwatch.Elapsed.TotalMilliseconds; double capture = 0, convert = 0; var tiles = new List<PixelPatch>();
        // Any failure hands every buffer rented so far back to the pool before rethrowing.
        try
        {
            diffStopwatch.Restart();
            // Refresh runs only when there is something to render; its result decides whether
            // tiles come from the cache's Render or directly from scene.RenderBitmap.
            var useScrollOpacity = rects.Count > 0 && opacityCache.Refresh(scene);
            capture += diffStopwatch.Elapsed.TotalMilliseconds;
            foreach (var rect in rects)
            {
                diffStopwatch.Restart();
                var bitmap = useScrollOpacity ? opacityCache.Render(scene, rect) : scene.RenderBitmap(rect);
                capture += diffStopwatch.Elapsed.TotalMilliseconds;
                // Buffers hold 4 bytes per pixel and may be longer than requested; on success they
                // leave inside the returned tiles and are not returned to the pool here.
                var pixels = ArrayPool<byte>.Shared.Rent(rect.Width * rect.Height * 4);
                try { diffStopwatch.Restart(); PixelCopy.CopyBgraPixels(bitmap, pixels); convert += diffStopwatch.Elapsed.TotalMilliseconds; tiles.Add(new(rect, pixels)); }
                catch { ArrayPool<byte>.Shared.Return(pixels); throw; }
            }
            // Baseline and version advance only after all tiles were captured.
            previous = scene; version = Interlocked.Increment(ref sequence); opacityCache.ClearIfFullyOpaque(scene);
            return new(baseVersion, version, scene, tiles, scroll, diff, capture, convert);
        }
        catch { foreach (var tile in tiles) ArrayPool<byte>.Shared.Return(tile.Pixels); throw; }
    }
    /// <summary>
    /// The 1e-7 tolerance absorbs floating-point error from DIP-to-pixel scaling; for example,
    /// 2.9999999999 counts as aligned.
    /// </summary>
    private static bool Aligned(double value) => Math.Abs(value - Math.Round(value)) < .0000001;
    private static Int32Rect Convert(Rect rect, LayeredSurface scene, int padding)
    {
        // Edges are floored or ceiled outward so partial pixels are covered, then grown by padding
        // and clamped to the surface. Example: a left edge of 10.3 at density 2 is 20.6, which
        // floors to 20, and minus padding 2 gives 18.
        if (rect.IsEmpty) return Int32Rect.Empty; int left = Math.Max(0, (int)Math.Floor(rect.Left * scene.Density) - padding), top = Math.Max(0, (int)Math.Floor(rect.Top * scene.Density) - padding), right = Math.Min(scene.Width * scene.Density, (int)Math.Ceiling(rect.Right * scene.Density) + padding), bottom = Math.Min(scene.Height * scene.Density, (int)Math.Ceiling(rect.Bottom * scene.Density) + padding);
        return right > left && bottom > top ? new(left, top, right - left, bottom - top) : Int32Rect.Empty;
    }
    private static List<Int32Rect> Normalize(List<Int32Rect> rects, int width, int height)
    {
        // Each rectangle absorbs any kept rectangle it overlaps or touches within 1 pixel. After a
        // merge the scan restarts, because the grown rectangle may now reach ones already checked.
        var result = new List<Int32Rect>(); foreach (var rect in rects) { var value = new Rect(rect.X, rect.Y, rect.Width, rect.Height); for (var index = 0; index < result.Count; index++) { var other = result[index]; if (value.IntersectsWith(new Rect(other.X - 1, other.Y - 1, other.Width + 2, other.Height + 2))) { value.Union(new Rect(other.X, other.Y, other.Width, other.Height)); result.RemoveAt(index); index = -1; } } result.Add(new((int)value.X, (int)value.Y, (int)value.Width, (int)value.Height)); }
        // More than 24 tiles, or coverage above 70% of the surface, collapses to one full-surface
        // tile; on a 1000x500 surface the threshold is 350000 pixels.
        return result.Count > 24 || result.Sum(r => (long)r.Width * r.Height) > (long)width * height * 0.70 ? new() { new(0, 0, width, height) } : result;
    }
}
/// <summary>
/// Walks two drawing trees side by side and lists, in root coordinates, the bounds of the parts
/// that differ.
/// </summary>
internal static class DrawingDiff
{
    internal static List<Rect> DiffDrawings(Drawing oldDrawing, Drawing newDrawing)
    {
        // Starts with the identity transform and an empty clip, which here means no clip.
        var result = new List<Rect>(); Add(oldDrawing, newDrawing, Matrix.Identity, Rect.Empty, result); return result;
    }
    private static void Add(Drawing drawing, Matrix transform, Rect clip, List<Rect> result)
    {
        // Maps the bounds of a single drawing through the accumulated transform and clips them;
        // empty drawings add nothing.
        var rect = drawing.Bounds; if (rect.IsEmpty) return; rect = Rect.Transform(rect, transform); if (!clip.IsEmpty) rect.Intersect(clip); if (!rect.IsEmpty) result.Add(rect);
    }
    private static void Add(Drawing oldDrawing, Drawing newDrawing, Matrix transform, Rect clip, List<Rect> result)
    {
        // Identical instances cannot differ, which cuts short unchanged subtrees.
        if (ReferenceEquals(oldDrawing, newDrawing)) return;
        // Groups are descended into only when all their properties except Children match;
        // otherwise the group is compared as a whole further down.
        if (oldDrawing is DrawingGroup oldGroup && newDrawing is DrawingGroup newGroup && SamePropertyState(oldGroup, newGroup, DrawingGroup.ChildrenProperty))
        {
            // The group's own transform is applied before the parent's, matching the row-vector
            // order of WPF's Matrix.
            var childTransform = (oldGroup.Transform?.Value ?? Matrix.Identity) * transform; var childClip = clip;
            // A group clip is reduced to its transformed bounds; if nothing of the group is
            // visible inside the outer clip, its changes are ignored.
            if (oldGroup.ClipGeometry is { } oldClip) { var bounds = Rect.Transform(oldClip.Bounds, childTransform); childClip = clip.IsEmpty ? bounds : Rect.Intersect(clip, bounds); if (childClip.IsEmpty) return; }
            // Equal child counts are paired by index.
            if (oldGroup.Children.Count == newGroup.Children.Count) { for (var index = 0; index < oldGroup.Children.Count; index++) Add(oldGroup.Children[index], newGroup.Children[index], childTransform, childClip, result); return; }
            var remaining = newGroup.Children.ToList();
            foreach (var oldChild in oldGroup.Children)
            {
                // Otherwise each old child takes the first unclaimed new child of the same type
                // and bounds. Unmatched old children count as removed, and leftover new children
                // as added.
                var match = remaining.FindIndex(child => child.GetType() == oldChild.GetType() && child.Bounds == oldChild.Bounds);
                if (match < 0) Add(oldChild, childTransform, childClip, result); else { Add(oldChild, remaining[match], childTransform, childClip, result); remaining.RemoveAt(match); }
            }
            foreach (var added in remaining) Add(added, childTransform, childClip, result);
            return;
        }
        if (Same(oldDrawing, newDrawing)) return;
        // A changed leaf, or a group whose own properties differ, dirties both its old and its new
        // bounds.
        Add(oldDrawing, transform, clip, result); Add(newDrawing, transform, clip, result);
    }
    /// <summary>
    /// Compares every property set locally on either object; a property set on only one side is
    /// compared against the other object's effective value.
    /// </summary>
    private static bool SamePropertyState(DependencyObject oldValue, DependencyObject newValue, DependencyProperty? exclude = null)
    {
        if (oldValue.GetType() != newValue.GetType()) return false;
        var properties = new HashSet<DependencyProperty>();
        var enumerator = oldValue.GetLocalValueEnumerator(); while (enumerator.MoveNext()) if (enumerator.Current.Property != exclude) properties.Add(enumerator.Current.Property);
        enumerator = newValue.GetLocalValueEnumerator(); while (enumerator.MoveNext()) if (enumerator.Current.Property != exclude) properties.Add(enumerator.Current.Property);
        foreach (var property in properties) if (!Same(oldValue.GetValue(property), newValue.GetValue(property))) return false;
        return true;
    }
    private static bool Same(object? oldValue, object? newValue)
    {
        if (ReferenceEquals(oldValue, newValue)) return true; if (oldValue is null || newValue is null || oldValue.GetType() != newValue.GetType()) return false;
        // Bitmaps are never compared by content, so distinct instances always count as changed.
        if (oldValue is BitmapSource) return false;
        if (oldValue is GeometryDrawing oldGeometry && newValue is GeometryDrawing newGeometry) return Same(oldGeometry.Geometry, newGeometry.Geometry) && Same(oldGeometry.Brush, newGeometry.Brush) && Same(oldGeometry.Pen, newGeometry.Pen);
        if (oldValue is GlyphRunDrawing oldGlyph && newValue is GlyphRunDrawing newGlyph) return Same(oldGlyph.ForegroundBrush, newGlyph.ForegroundBrush) && Same(oldGlyph.GlyphRun, newGlyph.GlyphRun);
        if (oldValue is ImageDrawing oldImage && newValue is ImageDrawing newImage) return oldImage.Rect == newImage.Rect && Same(oldImage.ImageSource, newImage.ImageSource);
        // Stream geometry keeps its figures outside its properties, so both sides are expanded to
        // PathGeometry and compared that way.
        if (oldValue is StreamGeometry oldStream && newValue is StreamGeometry newStream) return SamePropertyState(oldStream, newStream) && Same(PathGeometry.CreateFromGeometry(oldStream), PathGeometry.CreateFromGeometry(newStream));
        if (oldValue is GlyphRun oldRun && newValue is GlyphRun newRun) return oldRun.BaselineOrigin == newRun.BaselineOrigin && oldRun.FontRenderingEmSize == newRun.FontRenderingEmSize && oldRun.PixelsPerDip == newRun.PixelsPerDip && oldRun.BidiLevel == newRun.BidiLevel && oldRun.IsSideways == newRun.IsSideways && oldRun.GlyphTypeface.FontUri == newRun.GlyphTypeface.FontUri && oldRun.GlyphTypeface.StyleSimulations == newRun.GlyphTypeface.StyleSimulations && Same(oldRun.GlyphIndices, newRun.GlyphIndices) && Same(oldRun.AdvanceWidths, newRun.AdvanceWidths) && Same(oldRun.GlyphOffsets, newRun.GlyphOffsets);
        // Dependency objects that are also collections must match both in their properties and
        // element by element.
        if (oldValue is DependencyObject oldDependency && newValue is DependencyObject newDependency) return SamePropertyState(oldDependency, newDependency) && (oldValue is not System.Collections.IEnumerable oldValues || Same(oldValues, (System.Collections.IEnumerable)newValue));
        if (oldValue is System.Collections.IEnumerable leftValues && newValue is System.Collections.IEnumerable rightValues && oldValue is not string) return Same(leftValues, rightValues);
        // Everything else, such as Color or Matrix values, falls back to Equals.
        return oldValue.Equals(newValue);
    }
    private static bool Same(System.Collections.IEnumerable oldValues, System.Collections.IEnumerable newValues)
    {
        if (ReferenceEquals(oldValues, newValues)) return true; if (oldValues is null || newValues is null) return false;
        // Lengths must match too: leftover elements on either side mean the sequences differ.
        var left = oldValues.GetEnumerator(); var right = newValues.GetEnumerator(); try { while (left.MoveNext()) { if (!right.MoveNext() || !Same(left.Current, right.Current)) return false; } return !right.MoveNext(); } finally { (left as IDisposable)?.Dispose(); (right as IDisposable)?.Dispose(); }
    }
}
/// <summary>
/// Fields mirror what ComputeDirtyRegions compares per layer. Defaults are no viewport, zero
/// offset, no scroll copy and full opacity.
/// </summary>
internal sealed record LayerState(string Key, DrawingGroup Drawing, Rect? Viewport = null, Vector Offset = default, bool ScrollCopy = false, double Opacity = 1.0);
