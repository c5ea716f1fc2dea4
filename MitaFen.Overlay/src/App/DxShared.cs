/*
 * Shares captured desktop frames through three shared GPU textures, each guarded by an atomic slot
 * state and a keyed mutex. The writer claims a slot by compare-exchange, copies the frame under
 * key 0, then publishes it with its version, generation and full flag. Slots are released only
 * from the idle states 0 or 1. A separate helper picks a render width with grow-fast, shrink-slow
 * hysteresis and turns viewing distance into a scale.
 */
using System;
using System.Numerics;
using System.Threading;
using App.Controls;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace App;

// Triple-buffered shared textures guarded by a fixed slot state machine.
internal sealed partial class TextureRing
{
    internal readonly TextureSlot[] Slots;
    internal readonly Texture2DDescription Description;
    internal int Faulted;

    internal TextureRing(GraphicsDevice gpu, ID3D11Texture2D texture)
    {
        Description = texture.Description;
        Slots = new TextureSlot[3];
        // If any slot fails to build, the slots already created are released before rethrowing;
        // the null-conditional call skips entries that were never assigned.
        try { for (var i = 0; i < Slots.Length; i++) Slots[i] = new TextureSlot(gpu, Description); }
        catch { foreach (var slot in Slots) slot?.TryRelease(); throw; }
    }

    /// <summary>
    /// Only width, height and format are compared, so a texture differing in other description
    /// fields still counts as a match.
    /// </summary>
    internal bool MatchesDescription(ID3D11Texture2D texture)
    {
        var info = texture.Description;
        return info.Width == Description.Width && info.Height == Description.Height && info.Format == Description.Format;
    }

    internal bool TryCopyIntoSlot(GraphicsDevice gpu, ID3D11Texture2D desktop, long version, long generation, bool full)
    {
        // The first pass takes slots in state 0, and only the second pass overwrites a slot in
        // state 1 that holds an earlier published frame. Slots in states 2, 3 or 4 are never
        // taken, so false means none was in state 0 or 1.
        for (var expected = 0; expected < 2; expected++)
            foreach (var slot in Slots)
            {
                var found = expected;
                // Moving the slot to state 3 gives this writer exclusive use, and TryRelease
                // refuses to dispose it meanwhile.
                if (Interlocked.CompareExchange(ref slot.State, 3, found) != found) continue;
                var published = false;
                try
                {
                    // Leaving with continue still runs the outer finally, which puts the slot back
                    // in the state it was claimed from.
                    if (!Acquire(slot.Mutex)) continue;
                    try
                    {
                        gpu.Context.CopyResource(slot.Texture, desktop);
                        // Flushing submits the copy before key 0 is released for the other side of
                        // the mutex.
                        gpu.Context.Flush();
                    }
                    finally { slot.Mutex.ReleaseSync(0); }
                    // The metadata is written before the Volatile.Write of state 1, so a reader
                    // that observes state 1 also sees these values.
                    slot.Version = version;
                    slot.Generation = generation;
                    slot.Full = full;
                    published = true;
                    return true;
                }
                finally { Volatile.Write(ref slot.State, published ? 1 : found); }
            }
        return false;
    }

    /// <summary>
    /// Takes the keyed mutex with key 0 without waiting. A timeout (WAIT_TIMEOUT) or abandoned wait
    /// comes back as a success code other than S_OK, which the wrapper's AcquireSync does not
    /// report, so the method is called through the vtable (slot 8 after IUnknown, IDXGIObject and
    /// IDXGIDeviceSubObject) and only S_OK counts as acquired.
    /// </summary>
    internal static unsafe bool Acquire(IDXGIKeyedMutex mutex)
    {
        var vtable = *(void***)mutex.NativePointer;
        return ((delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)vtable[8])(mutex.NativePointer, 0, 0) == 0;
    }

    internal bool TryReleaseAll()
    {
        var clear = true;
        // TryRelease is evaluated before the accumulated flag, so every slot is attempted even
        // after one fails.
        foreach (var slot in Slots) clear = slot.TryRelease() && clear;
        return clear;
    }

    internal sealed class TextureSlot
    {
        internal int State; internal readonly ID3D11Texture2D Texture; internal readonly IDXGIKeyedMutex Mutex;
        internal readonly nint Handle; internal long Version, Generation; internal bool Full;
        internal TextureSlot(GraphicsDevice gpu, Texture2DDescription desc)
        {
            // desc is a copy of the ring's description, so adding the shared flag leaves
            // Description unchanged.
            desc.MiscFlags = ResourceOptionFlags.Shared;
            Texture = gpu.Device.CreateTexture2D(ref desc);
            try
            {
                Mutex = Texture.QueryInterface<IDXGIKeyedMutex>();
                using var resource = Texture.QueryInterface<IDXGIResource>();
                Handle = resource.SharedHandle;
            }
            catch { Texture.Dispose(); throw; }
        }
        internal bool TryRelease()
        {
            // Already released (4) counts as success; busy states 2 and 3, or losing the race for
            // the state, return false without disposing.
            var state = Volatile.Read(in State);
            if (state == 4) return true;
            if (state is 2 or 3 || Interlocked.CompareExchange(ref State, 4, state) != state) return false;
            Mutex.Dispose(); Texture.Dispose(); return true;
        }
    }
}

// The fitted extent must win every axis.
internal sealed class WidthHysteresis
{
    private int width, lower;
    private double lowerSince;

    internal int ComputeWidth(int full, double fittedWidth, double now)
    {
        // For full = 3840 the floor is max(512, 960) = 960; for full = 1000 it is capped at 1000.
        var floor = Math.Min(full, Math.Max(512, (int)Math.Ceiling(full / 4.0)));
        var desired = double.IsFinite(fittedWidth)
            ? (int)Math.Clamp(Math.Ceiling(fittedWidth / 128.0) * 128.0, floor, full)
            : full;
        // Growth and a first or stale width apply at once. A shrink needs desired ≤ 80% of the
        // width and the same desired value held for 750 time units; for width 2048, desired 1024
        // shrinks after that wait, while 1792 resets the timer.
        if (width == 0 || width > full || desired > width)
        {
            width = desired;
            lower = 0;
        }
        else if (desired <= width * 0.80)
        {
            if (lower != desired) { lower = desired; lowerSince = now; }
            else if (now - lowerSince >= 750)
            {
                width = desired;
                lower = 0;
            }
        }
        else lower = 0;
        return width;
    }

    internal static double ComputeDistanceScale(Matrix4x4 overlay, float width, float height, Vector3 offset, double horizontal,
        double rows, float aspect, float poseAspect, int full, int lines)
    {
        // Degenerate sizes or a non-invertible pose yield infinity, meaning no finite scale.
        if (width <= 0 || height <= 0 || full <= 0 || lines <= 0 || !Matrix4x4.Invert(overlay, out var inverse)) return double.PositiveInfinity;
        var gaze = Vector3.Transform(offset, inverse);
        // Clamping the gaze point to the rectangle in the local z = 0 plane makes the distance the
        // gap to the nearest point on the overlay.
        var clamped = new Vector3(Math.Clamp(gaze.X, -width / 2f, width / 2f), Math.Clamp(gaze.Y, -height / 2f, height / 2f), 0);
        double distance = Vector3.Distance(gaze, clamped);
        if (distance < 0.05) return double.PositiveInfinity;
        // Aspect divisors are kept at or above 0.001 to avoid dividing by zero.
        var required = Math.Max(width * horizontal / Math.Max(0.001f, aspect),
            height * rows / Math.Max(0.001f, poseAspect) * full / lines);
        return 1.5 * required / distance;
    }
}
