/*
 * Renders a clock face into frozen WPF bitmaps on a background worker, and declares small state
 * holders for the hub controller. Enqueue puts a request and a task completion source on the
 * shared queue, and ProcessJobs drains it with a single painter, settling each task with the
 * bitmap or the exception. The painter caches the rendered clock mask and its halo, and rebuilds
 * them only when Current, Previous or the quantized Progress changes. Each frame warps the mask by
 * eye position and layers tinted offset copies, scanlines and grain over that halo.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private sealed partial class BitmapWorker : IDisposable
    {
        public Task<BitmapSource> Enqueue(AnimationFrameState request)
        {
            // Asynchronous continuations keep awaiting code from running inline on the worker
            // thread when SetResult is called.
            TaskCompletionSource<BitmapSource> source = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // TryAdd returns false once Dispose has called CompleteAdding, so a late request
            // throws instead of waiting forever.
            if (!jobs.TryAdd((request, source))) { throw new InvalidOperationException(Localization.UiStrings.awz()); }
            return source.Task;
        }
        private void ProcessJobs()
        {
            DiagnosticClockPainter painter = new();
            // Each job has its own try, so a failed render faults only that job's task. The one
            // painter, with its cache and pixel buffer, is only touched from this loop.
            try { foreach ((AnimationFrameState Request, TaskCompletionSource<BitmapSource> Source) job in jobs.GetConsumingEnumerable()) { try { job.Source.SetResult(painter.Render(job.Request)); } catch (Exception ex) { job.Source.SetException(ex); } } }
            finally { jobs.Dispose(); }
        }
        /// <summary>
        /// Only closes the queue. Jobs already queued still render, and the worker disposes the
        /// collection after draining them.
        /// </summary>
        public void Dispose() => jobs.CompleteAdding();
    }
    private sealed class DiagnosticClockPainter
    {
        private const int Width = 1040;
        private const int Height = 352;
        private readonly Color ink = (Color)ColorConverter.ConvertFromString(Palette.Attention);
        private string clockMaskKey = Localization.UiStrings.Bx();
        private byte[]? clockMask;
        private float[]? clockHalo;
        private readonly byte[] pixels = new byte[Width * Height * 4];
        public BitmapSource Render(AnimationFrameState state)
        {
            // Progress is bucketed into 30 steps: 0.50 and 0.51 both give 15 and reuse the cached
            // mask.
            string key = state.Current + state.Previous + ((int)(state.Progress * 30)).ToString();
            MaskBuffer buffer;
            if (clockMask == null || clockMaskKey != key)
            {
                clockMask = PixelCopy.ToPixelBytes(HubController.RenderClockFace(state.Current, state.Previous, state.Progress));
                byte[] mask = new byte[Width * Height * 4];
                // Copies 252 rows of the 920-pixel-wide mask into the canvas, 50 rows down and
                // (1040 − 920) / 2 = 60 pixels in, so the distance field sees it centred.
                for (int row = 0; row < 252; row++) { Buffer.BlockCopy(clockMask, row * 920 * 4, mask, ((row + 50) * Width + (Width - 920) / 2) * 4, 920 * 4); }
                float[] distances = BlurCache.ComputeDistanceField(mask, Width, Height);
                clockHalo = new float[distances.Length];
                for (int index = 0; index < distances.Length; index++) { clockHalo[index] = HubController.GaussianWeight(distances[index]); }
                clockMaskKey = key;
            }
            buffer.mask = clockMask;
            Array.Clear(pixels);
            // The 0.15 floor keeps the division bounded when Eye.Z is near zero.
            float vertical = Math.Max(0.15f, Math.Abs(state.Eye.Z));
            float ex = Math.Clamp(state.Eye.X / vertical, -1f, 1f), ey = Math.Clamp(state.Eye.Y / vertical, -1f, 1f);
            // With Reduced set, the grain pattern stays fixed. Otherwise it changes every 140
            // units of Time.
            int frame = state.Reduced ? 0 : (int)(state.Time / 140);
            for (int py = 0; py < Height; py++) for (int px = 0; px < Width; px++)
            {
                // vy runs from −1 at the top row to +1 at the bottom. The eye shears and scales
                // rows around it, then bx is moved into mask columns: at px = 520, py = 176, vy is
                // 0 and bx is 460, the mask's centre.
                float vy = (py - Height / 2f) / (Height / 2f), bx = (px - Width / 2f - ex * vy * 4f) / (1f + ey * vy * FloatingPanelGap) + 920 / 2f, y = py - 50f;
                float h1 = SampleMask(bx - 4f - ex, y - 3f, ref buffer), h2 = SampleMask(bx + 2f - ex, y - 2f, ref buffer), h4 = SampleMask(bx - 2f, y - 1f, ref buffer), dial = SampleMask(bx, y, ref buffer);
                int imageX = (int)MathF.Round(bx) + (Width - 920) / 2, imageY = (int)MathF.Round(y) + 50;
                // The halo is read at the canvas pixel that matches the warped mask position, not
                // at px, py.
                float halo = imageX >= 0 && imageY >= 0 && imageX < Width && imageY < Height ? clockHalo![imageY * Width + imageX] : 0;
                // A hash of position and frame gives grain from 0 to 1 in steps of 0.01.
                float grain = (float)(unchecked((uint)(px * 73856093 ^ py * 19349663 ^ frame * 83492791)) % 101) / 100;
                Accumulator blend = default;
                float scan = (py % 4 == 0 ? 0.5f : 1f) * (FloatingPanelNear + 0.3f * grain);
                Blend(halo, 0, 0, 0, ref blend);
                Blend(h1 * 0.12f * scan, 116, 96, 204, ref blend);
                Blend(h2 * WorkspaceReturnWidth * scan, 80, 168, 233, ref blend);
                Blend(h4 * HandMaxHeight * scan, 99, 217, 231, ref blend);
                Blend(dial, ink.R, ink.G, ink.B, ref blend);
                // Bytes are written in BGRA order. Blend composites over a zeroed accumulator, so
                // the colours are already premultiplied, as Pbgra32 expects.
                int o = (py * Width + px) * 4; pixels[o] = (byte)Math.Clamp(blend.Blue, 0, 255); pixels[o + 1] = (byte)Math.Clamp(blend.Green, 0, 255); pixels[o + 2] = (byte)Math.Clamp(blend.Red, 0, 255); pixels[o + 3] = (byte)(blend.Alpha * 255);
            }
            // At 192 DPI, the 1040×352 image lays out at 520×176 device-independent units.
            BitmapSource image = BitmapSource.Create(Width, Height, 192, 192, System.Windows.Media.PixelFormats.Pbgra32, null, pixels, Width * 4);
            // Freezing lets the bitmap built on the worker thread be used on the UI thread.
            image.Freeze(); return image;
        }
        private static float SampleMask(float x, float y, ref MaskBuffer buffer)
        {
            int column = (int)MathF.Round(x), row = (int)MathF.Round(y);
            // Nearest-neighbour lookup of the alpha byte in the 920×252 mask. Anything outside the
            // mask reads as 0.
            return column < 0 || row < 0 || column >= 920 || row >= 252 ? 0 : buffer.mask![(row * 920 + column) * 4 + 3] / 255f;
        }
        private static void Blend(float alpha, float red, float green, float blue, ref Accumulator target)
        {
            // Source-over compositing: alpha 1 replaces the accumulator, alpha 0 leaves it
            // unchanged, and 0.5 averages the colours.
            alpha = Math.Clamp(alpha, 0, 1); target.Red = red * alpha + target.Red * (1 - alpha); target.Green = green * alpha + target.Green * (1 - alpha); target.Blue = blue * alpha + target.Blue * (1 - alpha); target.Alpha = alpha + target.Alpha * (1 - alpha);
        }
        private struct MaskBuffer
        {
            public byte[]? mask;
        }
        private struct Accumulator
        {
            public float Red;
            public float Green;
            public float Blue;
            public float Alpha;
        }
    }
    private sealed class ModifierPress
    {
        public ushort Key;
        public double Started;
        public bool Used;
        public ModifierPress(ushort key, double started)
        {
            Key = key;
            Started = started;
        }
    }
    private sealed record HelpAction(string Icon, string Text);
    private sealed record HeldKey(ushort Key, bool Extended, ushort[] Modifiers, Rect Bounds) { public double Next { get; set; } }
    private sealed partial record HelpTopic(string Id, string Chapter, Dictionary<string, HelpAction> Hints);
    private sealed record CueGroup(string Title, CancelCue[] Cues);
    private sealed record CancelCue(string Icon, string Key, string Action);
    private sealed class PracticeDesktop
    {
        internal int Clicks, Language = -1;
        internal Vector2 LastClickUv = new(.5f, .5f);
        internal bool Dirty = true;
    }
    private sealed class HandPanel
    {
        public Guid Workspace;
        public HandPanelBinding Binding = null!;
        public OverlaySurface Outline = null!;
        public byte[] OutlinePixels = null!;
        public bool Shown, Interacting, BodyWasOver, HiddenUntilViewExit;
        public double PointerHideAt;
        public readonly WristVisibility Visibility = new() { ShowDelayMs = 120, HideDelayMs = 3000 };
        public string Painted = Localization.UiStrings.Bx();
    }
    private readonly record struct DockView(Rect Screen, float NearZ, float FarZ);
}
