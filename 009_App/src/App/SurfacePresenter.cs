namespace App
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using App.Host;
    using MitaFen.ExtensionContracts;

    /// <summary>
    /// Shows one extension view surface in an Image. With a lease it reads the view's frames from
    /// the lease's pipe and hands the image to show once the first frame is on it; a page's
    /// document surface instead gets its frames through ShowFrame. Read failures go to fail and
    /// end the stream.
    /// </summary>
    sealed class SurfacePresenter : IDisposable
    {
        readonly ManagementViewContext context;

        readonly Action<Image> show;

        readonly Action<Exception> fail;

        readonly Image image;

        readonly CancellationTokenSource stop = new();

        WriteableBitmap? bitmap;

        internal bool HasFrame { get; private set; }

        internal SurfacePresenter(string extension, ManagementViewContext context, SurfaceStreamLease? lease, Func<string, string, Task<OperationResult>> request, Action<Image> show, Action<Exception> fail, Image? image)
        {
            this.context = context;
            this.show = show;
            this.fail = fail;
            this.image = image ?? new Image { Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
            if (lease is not null) _ = ReadAsync(lease);
        }

        /// <summary>
        /// Shows a document surface frame, decoded from its PNG.
        /// </summary>
        internal void ShowFrame(SurfaceFrame frame, ExtensionViewTarget target)
        {
            if (stop.IsCancellationRequested) return;
            var decoded = new BitmapImage();
            using (var stream = new MemoryStream(frame.Png))
            {
                decoded.BeginInit();
                // OnLoad decodes during EndInit, so the stream can be closed right after.
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.StreamSource = stream;
                decoded.EndInit();
            }
            decoded.Freeze();
            image.Source = decoded;
            HasFrame = true;
        }

        async Task ReadAsync(SurfaceStreamLease lease)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", lease.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(5000, stop.Token).ConfigureAwait(false);
                var header = new byte[ExtensionSurfaceFrames.HeaderBytes];
                var expected = new SurfaceStreamRequest(context.ViewId, context.ActivationId, context.ContextRevision, context.Width, context.Height);
                long previous = 0;
                while (!stop.IsCancellationRequested)
                {
                    await pipe.ReadExactlyAsync(header, stop.Token).ConfigureAwait(false);
                    var frame = ExtensionSurfaceFrames.Decode(header);
                    // Frames of another stream, context or size, repeated frames and frames over the
                    // lease's limit end the stream.
                    ExtensionSurfaceFrames.Validate(frame, expected, lease.StreamId, previous);
                    if (frame.ByteLength > lease.MaximumFrameBytes) throw new InvalidDataException("invalid_surface_frame");
                    var pixels = new byte[frame.ByteLength];
                    await pipe.ReadExactlyAsync(pixels, stop.Token).ConfigureAwait(false);
                    previous = frame.FrameId;
                    await image.Dispatcher.InvokeAsync(() => Present(frame, pixels));
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (ObjectDisposedException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { fail(ex); }
        }

        void Present(SurfaceFrameHeader frame, byte[] pixels)
        {
            if (stop.IsCancellationRequested) return;
            // The bitmap is reused while the size stays the same.
            if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
            {
                bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Pbgra32, null);
                image.Source = bitmap;
            }
            bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), pixels, frame.Stride, 0);
            if (!HasFrame)
            {
                HasFrame = true;
                show(image);
            }
        }

        public void Dispose()
        {
            if (stop.IsCancellationRequested) return;
            stop.Cancel();
        }
    }
}
