using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using WinRT;
using App.Controls;
using MitaFen.Uac;
using Color4 = Vortice.Mathematics.Color4;
using Box = Vortice.Mathematics.Box;

namespace App;

internal static class FrameProtocol
{
    /// <summary>
    /// 64 MiB equals 4096 * 4096 * 4, one full frame at the largest size ValidateFrameHeader
    /// allows.
    /// </summary>
    internal const int MaxPixels = 64 * 1024 * 1024;
    /// <summary>
    /// The name follows ".v2" with no separator, so id 3 and name "Pipe" give
    /// "MitaFen.Overlay.3.v2Pipe".
    /// </summary>
    internal static string WrapLabel(int id, string name) => "MitaFen.Overlay." + id + ".v2" + name;
    internal static async Task WriteFrameAsync<T>(Stream stream, T message, CancellationToken cancel)
    {
        byte[] b = JsonSerializer.SerializeToUtf8Bytes(message);
        if (b.Length > 65536) throw new InvalidDataException("Overlay IPC message too large.");
        // The frame is a 4-byte length prefix in BitConverter's byte order followed by UTF-8 JSON.
        // ReadFrameAsync expects this exact layout.
        await stream.WriteAsync(BitConverter.GetBytes(b.Length), cancel); await stream.WriteAsync(b, cancel);
    }
    internal static async Task<T> ReadFrameAsync<T>(Stream stream, CancellationToken cancel)
    {
        byte[] n = new byte[4]; await stream.ReadExactlyAsync(n, cancel);
        int size = BitConverter.ToInt32(n);
        // Zero and negative lengths are rejected along with anything over the 64 KiB cap that
        // WriteFrameAsync enforces.
        if (size < 1 || size > 65536) throw new InvalidDataException("Invalid overlay IPC header.");
        byte[] b = new byte[size]; await stream.ReadExactlyAsync(b, cancel);
        // A payload that deserializes to null, such as the JSON literal null, is rejected.
        return JsonSerializer.Deserialize<T>(b) ?? throw new InvalidDataException("Overlay IPC message was empty.");
    }
    internal static void ValidateInputBatch(UacRequest i)
    {
        if (i.Display == null || i.Display.Length > 64 || i.Inputs == null || i.Inputs.Length > 128) throw new InvalidDataException("Overlay input size exceeded.");
        foreach (var e in i.Inputs)
        {
            // Kind 0 accepts only the listed flag values. Kind 1 accepts flags 0 to 7; with bit
            // 0x0004 clear the key must be 1 to 255, and with it set the key must be 0.
            bool valid = e.Kind == 0 && e.Flags is 0x0002 or 0x0004 or 0x0008 or 0x0010 or 0x0020 or 0x0040 or 0x0800 or 0x1000 or 0xC001
                || e.Kind == 1 && e.Flags <= 7 && ((e.Flags & 0x0004) == 0 ? e.Key > 0 && e.Key <= 0xFF : e.Key == 0);
            // The uint cast also rejects negative coordinates, so X and Y must both fall in
            // 0..65535.
            if (valid && e.Flags == 0xC001 && ((uint)e.X > 65535 || (uint)e.Y > 65535)) valid = false;
            if (!valid) throw new InvalidDataException("Invalid overlay input event.");
        }
    }
    internal static void ValidateFrameHeader(UacFrame c)
    {
        // A ready frame must be non-empty and secure, and carry either no bytes or exactly
        // Width*Height*4. A frame that is not ready must carry no bytes. At the 4096x4096 limit
        // that is 67,108,864 bytes, which is exactly MaxPixels.
        if (c.Bytes < 0
            || c.Bytes > MaxPixels
            || c.Width < 0
            || c.Height < 0
            || c.Width > 4096
            || c.Height > 4096
            || (c.Bytes != 0 && c.Bytes != (c.Ready ? (long)c.Width * c.Height * 4 : 0))
            || c.Ready && (!c.Secure || c.Width == 0 || c.Height == 0)) throw new InvalidDataException("Overlay frame size exceeded.");
    }
}

internal sealed class ScreenCapturer(GraphicsDevice gpu) : IDisposable
{
    private sealed class MonitorCapture(CaptureSource source, DesktopCapture capture) : IDisposable
    {
        internal readonly CaptureSource Source = source;
        internal readonly DesktopCapture Capture = capture;
        internal ID3D11Texture2D Texture;
        public void Dispose() => Capture.Dispose();
    }
    private readonly Dictionary<string, MonitorCapture> monitors = [];
    private Rectangle previousBounds;
    private ID3D11Texture2D texture;
    private ID3D11RenderTargetView target;
    internal ID3D11Texture2D Texture => texture;

    internal void DiscardPendingFrames() { foreach (var monitor in monitors.Values) monitor.Capture.DrainFrames(); }
    internal static Rectangle IntersectBounds(Rectangle a, Rectangle b) => Rectangle.Intersect(a, b);
    /// <summary>
    /// Returns true only when the composite texture was redrawn. It returns false when nothing
    /// changed or some monitor has not delivered a frame yet.
    /// </summary>
    internal bool CaptureRegion(Rectangle bounds)
    {
        var screens = System.Windows.Forms.Screen.AllScreens.Where(s => !IntersectBounds(bounds, s.Bounds).IsEmpty).ToArray();
        var ids = screens.Select(s => s.DeviceName).ToHashSet();
        bool changed = bounds != previousBounds;
        // The keys are copied with ToArray because removing entries while enumerating the
        // dictionary would throw.
        foreach (string id in monitors.Keys.Where(id => !ids.Contains(id)).ToArray())
        {
            monitors[id].Dispose(); monitors.Remove(id); changed = true;
        }
        foreach (var screen in screens)
        {
            // A monitor whose bounds moved gets a new capture, because the old source still
            // records the previous position.
            if (monitors.TryGetValue(screen.DeviceName, out var old) && old.Source.Bounds != screen.Bounds)
            {
                old.Dispose(); monitors.Remove(screen.DeviceName);
            }
            if (!monitors.TryGetValue(screen.DeviceName, out var monitor))
            {
                var source = new CaptureSource(screen.DeviceName, screen.DeviceName, screen.Bounds, 60, "", 0, "", "");
                monitor = new MonitorCapture(source, new DesktopCapture(gpu, source));
                monitors.Add(screen.DeviceName, monitor); changed = true;
            }
            // With no new frame, the texture from the previous call is kept and reused.
            if (monitor.Capture.TryGetFrame(out var next)) { monitor.Texture = next; changed = true; }
        }
        // The composite is built only once every covered monitor has produced at least one frame.
        // Until then it is released.
        if (monitors.Count == 0 || monitors.Values.Any(m => m.Texture == null))
        {
            target?.Dispose(); target = null; texture?.Dispose(); texture = null; return false;
        }
        if (!changed && texture != null) return false;
        if (texture == null || texture.Description.Width != bounds.Width || texture.Description.Height != bounds.Height)
        {
            target?.Dispose(); target = null; texture?.Dispose();
            texture = gpu.CreateTexture(bounds.Width, bounds.Height, Format.R16G16B16A16_Float);
            target = gpu.Device.CreateRenderTargetView(texture);
        }
        // Parts of the region that no monitor covers stay opaque black.
        gpu.Context.ClearRenderTargetView(target, new Color4(0, 0, 0, 1));
        foreach (var monitor in monitors.Values)
        {
            Rectangle screen = monitor.Source.Bounds;
            var source = monitor.Texture;
            // The copy is clamped to the captured texture in case it is smaller than the screen
            // bounds.
            var captured = new Rectangle(screen.X, screen.Y, Math.Min(screen.Width, (int)source.Description.Width), Math.Min(screen.Height, (int)source.Description.Height));
            Rectangle part = IntersectBounds(bounds, captured);
            if (part.IsEmpty) continue;
            // For example, with bounds (1000,0,2000x1080) and a monitor at (1920,0,1920x1080),
            // part is (1920,0,1080x1080). That writes at x=920 from the source box x 0..1080.
            gpu.Context.CopySubresourceRegion(texture, 0, (uint)(part.Left - bounds.Left), (uint)(part.Top - bounds.Top), 0,
                source, 0, new Box(part.Left - screen.Left, part.Top - screen.Top, 0, part.Right - screen.Left, part.Bottom - screen.Top, 1));
        }
        // previousBounds is updated only after a completed composite, so a skipped call keeps the
        // change pending.
        gpu.Context.Flush(); previousBounds = bounds;
        return true;
    }
    public void Dispose()
    {
        foreach (var monitor in monitors.Values) monitor.Dispose();
        monitors.Clear(); target?.Dispose(); target = null; texture?.Dispose(); texture = null;
    }
}

internal sealed class DesktopCapture : IDisposable
{
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    private interface ICaptureItemInterop
    {
        IntPtr CreateForMonitor(IntPtr handle, in Guid iid);
        IntPtr CreateForWindow(IntPtr handle, in Guid iid);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    private interface ISurfaceInterop
    {
        IntPtr GetInterface(in Guid iid);
    }

    internal static Action<string> Trace;
    private readonly GraphicsDevice gpu;
    private global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice device;
    private GraphicsCaptureItem item;
    private Direct3D11CaptureFramePool pool;
    private GraphicsCaptureSession session;
    private bool borderApplied;
    private ID3D11Texture2D texture;
    private global::Windows.Graphics.SizeInt32 size;
    private Size observedBounds;

    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string text, int length, out IntPtr value);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr value);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(IntPtr type, in Guid iid, out IntPtr result);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr value, out IntPtr result);

    internal DesktopCapture(GraphicsDevice gpu, CaptureSource source)
    {
        this.gpu = gpu; observedBounds = source.Bounds.Size;
        try
        {
            Trace?.Invoke("start");
            if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Windows Graphics Capture is unavailable.");
            const string name = "Windows.Graphics.Capture.GraphicsCaptureItem";
            Marshal.ThrowExceptionForHR(WindowsCreateString(name, name.Length, out IntPtr nameHandle));
            try
            {
                Marshal.ThrowExceptionForHR(RoGetActivationFactory(nameHandle, typeof(ICaptureItemInterop).GUID, out IntPtr factoryPointer));
                try
                {
                    var interop = (ICaptureItemInterop)Marshal.GetObjectForIUnknown(factoryPointer);
                    try
                    {
                        Trace?.Invoke("item-object");
                        Guid itemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
                        IntPtr monitor = DisplayColorInfo.MonitorFromPoint(new System.Drawing.Point(source.Bounds.X + source.Bounds.Width / 2, source.Bounds.Y + source.Bounds.Height / 2), 2);
                        IntPtr itemPointer = source.IsWindow ? interop.CreateForMonitor(source.Window, itemId) : interop.CreateForWindow(monitor, itemId);
                        try { item = MarshalInterface<GraphicsCaptureItem>.FromAbi(itemPointer); }
                        finally { Marshal.Release(itemPointer); }
                    }
                    finally { Marshal.ReleaseComObject(interop); }
                }
                finally { Marshal.Release(factoryPointer); }
            }
            finally { WindowsDeleteString(nameHandle); }
            using (var dxgiDevice = gpu.Device.QueryInterface<IDXGIDevice>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr devicePointer));
                try { device = MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(devicePointer); }
                finally { Marshal.Release(devicePointer); }
            }
            Trace?.Invoke("device");
            size = item.Size;
            // The pool format matches the composite texture's format, so later region copies need
            // no conversion.
            pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, global::Windows.Graphics.DirectX.DirectXPixelFormat.R16G16B16A16Float, 2, size);
            Trace?.Invoke("pool");
            session = pool.CreateCaptureSession(item);
            session.IsCursorCaptureEnabled = false;
            borderApplied = CaptureAccess.IsCaptureAllowed(session);
            Trace?.Invoke("session");
            session.StartCapture();
            Trace?.Invoke("started");
        }
        catch { Dispose(); throw; }
    }

    internal void ResizeFramePool(Size nativeSize)
    {
        // Sizes that are unchanged or non-positive leave the pool alone.
        if (nativeSize == observedBounds || nativeSize.Width <= 0 || nativeSize.Height <= 0) return;
        var nextSize = new global::Windows.Graphics.SizeInt32 { Width = nativeSize.Width, Height = nativeSize.Height };
        pool.Recreate(device, global::Windows.Graphics.DirectX.DirectXPixelFormat.R16G16B16A16Float, 2, nextSize);
        size = nextSize; observedBounds = nativeSize;
    }
    /// <summary>
    /// At most two frames are dropped, the same as the pool's buffer count.
    /// </summary>
    internal void DrainFrames() { for (int i = 0; i < 2; i++) using (var ignored = pool?.TryGetNextFrame()) if (ignored == null) break; }

    internal bool TryGetFrame(out ID3D11Texture2D result)
    {
        if (!borderApplied) borderApplied = CaptureAccess.IsCaptureAllowed(session);
        // Even when false is returned, result holds the last copied texture, which may be null.
        result = texture;
        Direct3D11CaptureFrame frame = pool.TryGetNextFrame();
        if (frame == null) return false;
        Direct3D11CaptureFrame newest;
        // Of up to two queued frames, only the newest is kept and the older one is released.
        try { newest = pool.TryGetNextFrame(); if (newest != null) { frame.Dispose(); frame = newest; } }
        catch { frame.Dispose(); throw; }
        using (frame)
        {
            var frameSize = frame.ContentSize;
            if (frameSize.Width <= 0 || frameSize.Height <= 0) return false;
            // After a size change, the pool is recreated and this frame is dropped. A later frame
            // at the new size is copied instead.
            if (frameSize.Width != size.Width || frameSize.Height != size.Height)
            {
                size = frameSize; frame.Dispose(); pool.Recreate(device, global::Windows.Graphics.DirectX.DirectXPixelFormat.R16G16B16A16Float, 2, size); return false;
            }
            var access = frame.Surface.As<ISurfaceInterop>();
            Guid iid = typeof(ID3D11Texture2D).GUID;
            using var source = new ID3D11Texture2D(access.GetInterface(in iid));
            var desc = source.Description;
            // The frame's surface goes back to the pool when the frame is disposed, so its content
            // is copied into a texture this object owns. That texture is recreated only when size
            // or format differ.
            if (texture == null || texture.Description.Width != desc.Width || texture.Description.Height != desc.Height || texture.Description.Format != desc.Format)
            { texture?.Dispose(); texture = null;
                desc.Usage = ResourceUsage.Default; desc.CPUAccessFlags = 0; desc.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget; desc.MiscFlags = ResourceOptionFlags.Shared;
                texture = gpu.Device.CreateTexture2D(desc);
            }
            gpu.Context.CopyResource(texture, source);
            gpu.Context.Flush();
            result = texture;
            return true;
        }
    }
    public void Dispose()
    {
        if (session != null)
        {
            // The session is closed before the pool it was created from.
            session.Dispose(); session = null; Trace?.Invoke("session-closed");
        }
        pool?.Dispose(); pool = null; device?.Dispose(); device = null; texture?.Dispose(); texture = null;
        item = null;
    }
}
