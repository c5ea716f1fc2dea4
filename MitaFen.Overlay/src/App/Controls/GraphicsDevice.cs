/*
 * Wraps one Direct3D 11 device and its immediate context for textures shared with OpenVR, under a
 * reference count. A single shared instance, placed on the adapter OpenVR reports, is handed out
 * by AcquireShared; standalone instances start already owned once. Pixel data moves in through
 * full or partial uploads, is shifted within a viewport through a spare texture, and moves out
 * through a staging copy. SaveMirrorPng combines the read-back with the OpenVR mirror texture to
 * write a PNG. Dispose releases the device only when the count reaches zero.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Valve.VR;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using System.Windows;

namespace App.Controls
{
    internal sealed class GraphicsDevice : IDisposable
    {
        /// <summary>
        /// Set lazily by AcquireShared and cleared by Dispose at count zero, so the next acquire
        /// builds a fresh device.
        /// </summary>
        private static GraphicsDevice shared;

        /// <summary>
        /// Number of outstanding owners. Each AcquireShared and each Create* call must be balanced
        /// by one Dispose.
        /// </summary>
        private int references;

        internal readonly ID3D11Device Device;
        internal readonly ID3D11DeviceContext Context;
        internal readonly int AdapterIndex;

        private GraphicsDevice(bool standalone = false, int? adapterIndex = null)
        {
            using (IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>())
            {
                int adapter = adapterIndex ?? 0;
                // Only the shared path asks OpenVR.System which DXGI adapter drives the headset,
                // overwriting the default of 0.
                if (!standalone && adapterIndex == null)
                    OpenVR.System.GetDXGIOutputInfo(ref adapter);

                // A negative index from either source is clamped to adapter 0.
                AdapterIndex = Math.Max(0, adapter);
                // CheckError throws if the adapter index does not exist.
                factory.EnumAdapters1((uint) Math.Max(0, adapter), out IDXGIAdapter1 dxgiAdapter).CheckError();
                // Direct3D 11 requires DriverType.Unknown when an explicit adapter is given.
                // BgraSupport allows BGRA formats. Only feature level 11_0 is requested, so
                // creation fails on hardware below it.
                using (dxgiAdapter)
                    D3D11.D3D11CreateDevice(dxgiAdapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                        new[] { FeatureLevel.Level_11_0 }, out Device, out _, out Context).CheckError();
            }
        }

        /// <summary>
        /// These instances start at 1, so a single Dispose frees them; they are never stored in
        /// shared.
        /// </summary>
        internal static GraphicsDevice CreateStandalone() => new GraphicsDevice(true) { references = 1 };
        internal static GraphicsDevice CreateForAdapter(int adapterIndex) => new GraphicsDevice(true, adapterIndex) { references = 1 };

        public static GraphicsDevice AcquireShared()
        {
            // A new device starts at 0 references, so the first acquire leaves the count at 1.
            if (shared == null)
                shared = new GraphicsDevice();
            shared.references++;
            return shared;
        }

        /// <summary>
        /// Creates a single-mip, non-multisampled texture usable as both render target and shader
        /// input. The Shared flag lets another Direct3D device open the same texture.
        /// </summary>
        public ID3D11Texture2D CreateTexture(int width, int height, Format format = Format.R8G8B8A8_UNorm)
        {
            return Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint) width,
                Height = (uint) height,
                MipLevels = 1,
                ArraySize = 1,
                Format = format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                MiscFlags = ResourceOptionFlags.Shared
            });
        }

        public void UploadPixels(ID3D11Texture2D texture, byte[] pixels, int width)
        {
            // The array is pinned so its address stays fixed while the native call reads it.
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                // A null box updates the whole texture. The row pitch of width × 4 assumes a
                // 4-byte pixel format and a tightly packed array.
                Context.UpdateSubresource(texture, 0, null, pin.AddrOfPinnedObject(), (uint) (width * 4), 0);
                // The upload is flushed so it is submitted at once.
                Context.Flush();
            }
            finally
            {
                pin.Free();
            }
        }

        internal void UploadRegion(ID3D11Texture2D texture, PixelPatch patch)
        {
            GCHandle pin = GCHandle.Alloc(patch.Pixels, GCHandleType.Pinned);
            Int32Rect rect = patch.Bounds;
            try
            {
                // The box right and bottom are exclusive, so the patch must hold exactly Width ×
                // Height tightly packed 4-byte pixels. Unlike UploadPixels, no flush follows.
                Context.UpdateSubresource(texture, 0,
                    new Box(rect.X, rect.Y, 0, rect.X + rect.Width, rect.Y + rect.Height, 1),
                    pin.AddrOfPinnedObject(), (uint) (rect.Width * 4), 0);
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Shifts the viewport's pixels vertically by DeltaY, with positive values moving them
        /// down. For example, viewport Y 100, height 500, DeltaY +40 gives visible 460: rows
        /// 100–559 move to 140–599, and rows 100–139 keep their old content. With DeltaY −40, rows
        /// 140–599 move to 100–559.
        /// </summary>
        internal void ScrollTexture(ID3D11Texture2D content, ID3D11Texture2D spare, ScrollState delta)
        {
            Int32Rect rect = delta.Viewport;
            int dy = delta.DeltaY;
            int visible = rect.Height - Math.Abs(dy);
            // Nothing moves when there is no shift, or when the shift is at least the viewport
            // height.
            if (visible <= 0 || dy == 0)
                return;

            int sourceTop = rect.Y + Math.Max(0, -dy);
            int destinationTop = rect.Y + Math.Max(0, dy);

            // Direct3D 11 copies cannot use the same resource as both source and destination, so
            // the rows go out to spare and back. spare must be at least Width × visible.
            Context.CopySubresourceRegion(spare, 0, 0, 0, 0, content, 0,
                new Box(rect.X, sourceTop, 0, rect.X + rect.Width, sourceTop + visible, 1));
            Context.CopySubresourceRegion(content, 0, (uint) rect.X, (uint) destinationTop, 0, spare, 0,
                new Box(0, 0, 0, rect.Width, visible, 1));
        }

        public byte[] ReadPixels(ID3D11Texture2D texture)
        {
            // Clones the description as a CPU-readable staging texture of the same size and
            // format.
            Texture2DDescription description = texture.Description;
            description.Usage = ResourceUsage.Staging;
            description.BindFlags = BindFlags.None;
            description.MiscFlags = ResourceOptionFlags.None;
            description.CPUAccessFlags = CpuAccessFlags.Read;

            using ID3D11Texture2D staging = Device.CreateTexture2D(description);
            Context.CopyResource(staging, texture);

            MappedSubresource mapped = Context.Map(staging, 0, MapMode.Read);
            try
            {
                byte[] pixels = new byte[(int) (description.Width * description.Height) * 4];
                ulong rows = (ulong) description.Height;
                // Copies row by row because the mapped RowPitch can exceed Width × 4. The result
                // is tightly packed and assumes 4 bytes per pixel.
                for (int row = 0; row < (long) rows; row++)
                    Marshal.Copy(mapped.DataPointer + row * (int) mapped.RowPitch, pixels, row * (int) description.Width * 4,
                        (int) description.Width * 4);
                return pixels;
            }
            finally
            {
                // Unmapping runs before the using declaration disposes the staging texture at
                // method exit.
                Context.Unmap(staging, 0);
            }
        }

        public void SaveMirrorPng(string path)
        {
            bool wasVisible = OpenVR.Compositor.IsMirrorWindowVisible();
            // Shows the mirror window only if it was hidden; the finally block hides it again.
            if (!wasVisible)
                OpenVR.Compositor.ShowMirrorWindow();

            // Blocks the calling thread for 1.5 seconds before requesting the mirror texture.
            Thread.Sleep(1500);

            IntPtr viewPointer = IntPtr.Zero;
            // Requests the left-eye mirror as a shader resource view opened on this device.
            EVRCompositorError error = OpenVR.Compositor.GetMirrorTextureD3D11(EVREye.Eye_Left,
                Device.NativePointer, ref viewPointer);

            if (error != EVRCompositorError.None)
                throw new InvalidOperationException("GetMirrorTextureD3D11 failed: " + error);

            try
            {
                // The wrapper releases one reference when disposed. AddRef balances that, leaving
                // the reference that ReleaseMirrorTextureD3D11 gives back.
                Marshal.AddRef(viewPointer);
                using (ID3D11ShaderResourceView view = new ID3D11ShaderResourceView(viewPointer))
                using (ID3D11Resource resource = view.Resource)
                using (ID3D11Texture2D mirror = resource.QueryInterface<ID3D11Texture2D>())
                {
                    Texture2DDescription description = mirror.Description;
                    byte[] pixels = ReadPixels(mirror);

                    // RGBA byte order is converted to BGRA by swapping bytes 0 and 2 of each
                    // pixel. BGRA formats pass through unchanged, and any other format throws.
                    if (description.Format == Format.R8G8B8A8_Typeless || description.Format == Format.R8G8B8A8_UNorm ||
                        description.Format == Format.R8G8B8A8_UNorm_SRgb)
                    {
                        for (int i = 0; i < pixels.Length; i += 4)
                            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                    }
                    else if (description.Format != Format.B8G8R8A8_UNorm && description.Format != Format.B8G8R8A8_UNorm_SRgb)
                    {
                        throw new InvalidOperationException("Unexpected mirror format: " + description.Format);
                    }

                    // Alpha is forced to 255 so the PNG is fully opaque.
                    for (int i = 3; i < pixels.Length; i += 4)
                        pixels[i] = 255;

                    System.Windows.Media.Imaging.BitmapSource bitmap =
                        System.Windows.Media.Imaging.BitmapSource.Create((int) description.Width, (int) description.Height, 96, 96,
                            System.Windows.Media.PixelFormats.Bgra32, null, pixels, (int) description.Width * 4);
                    System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));

                    using FileStream stream = File.Create(path);
                    encoder.Save(stream);
                }
            }
            finally
            {
                OpenVR.Compositor.ReleaseMirrorTextureD3D11(viewPointer);
                if (!wasVisible)
                    OpenVR.Compositor.HideMirrorWindow();
            }
        }

        /// <summary>
        /// Each call decrements the count. Only the call that brings it to exactly zero clears,
        /// flushes and releases the context and device.
        /// </summary>
        public void Dispose()
        {
            if (--references != 0)
                return;

            Context.ClearState();
            Context.Flush();
            Context.Dispose();
            Device.Dispose();
            if (shared == this)
                shared = null;
        }
    }
}
