/*
 * Runs WPF rasterization on one background STA thread fed by a queue that holds one pending job.
 * Submit wraps work so that it completes a TaskCompletionSource, and a rejected add fails the task
 * at once. RenderDrawing renders a DrawingGroup into a pooled buffer. RenderScene keeps per-key
 * TileDiffer instances that are touched only on the render thread. A RenderResult holds either a
 * bitmap and pixels or a frame whose bitmap and pixels are produced lazily, and Release returns
 * its pooled arrays.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Controls;

/// <summary>
/// Runs panel rasterization on a dedicated STA thread. The job queue holds a single pending job;
/// a submission that cannot be queued fails immediately.
/// </summary>
internal sealed class StaRenderer : IDisposable
{
    internal sealed class RenderResult
    {
        private BitmapSource? bitmap;
        private byte[]? pixels;

        internal FrameUpdate? Frame { get; }
        internal RenderResult(BitmapSource bitmap, byte[] pixels)
        {
            this.bitmap = bitmap;
            this.pixels = pixels;
        }
        internal RenderResult(FrameUpdate frame) => Frame = frame;
        /// <summary>
        /// For frame results the full scene is rendered on first access; this relies on Frame being
        /// set whenever no bitmap was supplied.
        /// </summary>
        internal BitmapSource Bitmap => bitmap ??= Frame!.Scene.RenderBitmap(null);
        internal byte[] Pixels
        {
            get
            {
                if (pixels is null)
                {
                    // A rented array can be longer than requested, so readers should size their
                    // reads from the bitmap, not from Length.
                    pixels = ArrayPool<byte>.Shared.Rent(Bitmap.PixelWidth * Bitmap.PixelHeight * 4);
                    PixelCopy.CopyBgraPixels(Bitmap, pixels);
                }
                return pixels;
            }
        }
        internal void Release()
        {
            if (pixels is not null)
            {
                ArrayPool<byte>.Shared.Return(pixels);
                pixels = null;
            }
            // pixels is nulled after it is returned, but patch buffers are returned on every call,
            // so release a result only once.
            if (Frame is { } frame) foreach (var patch in frame.Patches) ArrayPool<byte>.Shared.Return(patch.Pixels);
        }
    }

    /// <summary>Rasterizes a drawing at the requested density, optionally limited to a maximum pixel dimension.</summary>
    internal Task<RenderResult> RenderDrawing(DrawingGroup drawing, int width, int height, int density, int maxDimension = 0) =>
        Submit(() =>
        {
            // The scale is the density, lowered so the longer side fits maxDimension. For example,
            // 400x200 at density 2 with a maximum of 500 gives min(2, 1.25) and produces 500x250.
            var scale = maxDimension > 0 ? Math.Min(density, (double)maxDimension / Math.Max(width, height)) : density;
            int pixelWidth = Math.Max(1, (int)Math.Round(width * scale));
            int pixelHeight = Math.Max(1, (int)Math.Round(height * scale));
            var visual = new DrawingVisual();
            TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
            using (var context = visual.RenderOpen())
                context.DrawDrawing(drawing);
            // The DPI is chosen so that the drawing's width-by-height units map exactly onto the
            // rounded pixel size.
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96d * pixelWidth / width,
                96d * pixelHeight / height, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            var backing = ArrayPool<byte>.Shared.Rent(pixelWidth * pixelHeight * 4);
            try
            {
                PixelCopy.CopyBgraPixels(bitmap, backing);
                return new RenderResult(bitmap, backing);
            }
            catch
            {
                ArrayPool<byte>.Shared.Return(backing);
                throw;
            }
        });

    /// <summary>Computes the dirty regions of a scene against the per-key differ on the render thread.</summary>
    internal Task<RenderResult> RenderScene(
        string key, LayeredSurface scene, long baseVersion, bool forceFull = false) =>
        Submit(() =>
        {
            if (!incremental.TryGetValue(key, out var renderer))
            {
                // Once 16 keys exist, every differ is dropped to bound memory, and each key then
                // starts with a fresh differ.
                if (incremental.Count >= 16) incremental.Clear();
                incremental[key] = renderer = new TileDiffer();
            }
            return new RenderResult(renderer.ComputeDirtyRegions(scene, baseVersion, forceFull));
        });

    internal static void Execute(RenderResult result) => result.Release();

    private Task<RenderResult> Submit(Func<RenderResult> work)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the STA
        // thread.
        var completion = new TaskCompletionSource<RenderResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TryAdd does not wait, so a submission made while a job is already pending fails.
        if (!jobs.TryAdd(() =>
        {
            try { completion.SetResult(work()); }
            catch (Exception problem) { completion.SetException(problem); }
        }))
            completion.SetException(new InvalidOperationException(Localization.UiStrings.Og()));
        return completion.Task;
    }

    private void Run()
    {
        // This blocks until a job arrives and ends once adding is completed and the queue has
        // drained. Per-key differs are cleared here on the render thread.
        try { foreach (var job in jobs.GetConsumingEnumerable()) job(); }
        finally { incremental.Clear(); jobs.Dispose(); }
    }

    /// <summary>
    /// This does not wait for the thread; any pending job still runs before the loop exits.
    /// </summary>
    public void Dispose() => jobs.CompleteAdding();

    private readonly Thread thread;
    private readonly BlockingCollection<Action> jobs = new(1);
    private readonly Dictionary<string, TileDiffer> incremental = [];

    internal StaRenderer()
    {
        thread = new Thread(Run) { IsBackground = true, Name = Localization.UiStrings.OG() };
        // The apartment state must be set before Start, and WPF rendering requires STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
