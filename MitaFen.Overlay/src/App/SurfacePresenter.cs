namespace App
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using App.Host;
    using Localization;
    using MitaFen.ExtensionContracts;

    /// <summary>
    /// Shows one extension view surface in an Image. With a lease it reads the view's frames from
    /// the lease's pipe and hands the image to show once the first frame is on it; a page's
    /// document surface instead gets its frames through ShowFrame. Read failures go to fail and
    /// end the stream. Mouse and key input on the image goes to the host as the shown frame's
    /// input, from the desktop's pointer 2.
    /// </summary>
    sealed class SurfacePresenter : IDisposable
    {
        readonly string extension;

        readonly ManagementViewContext context;

        readonly Func<string, string, Task<OperationResult>> request;

        readonly Action<Image> show;

        readonly Action<Exception> fail;

        readonly Image image;

        readonly CancellationTokenSource stop = new();

        WriteableBitmap? bitmap;

        ExtensionViewTarget? target;

        internal bool HasFrame { get; private set; }

        internal SurfacePresenter(string extension, ManagementViewContext context, SurfaceStreamLease? lease, Func<string, string, Task<OperationResult>> request, Action<Image> show, Action<Exception> fail, Image? image)
        {
            this.extension = extension;
            this.context = context;
            this.request = request;
            this.show = show;
            this.fail = fail;
            this.image = image ?? new Image { Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
            this.image.Focusable = true;
            this.image.MouseEnter += (_, e) => Forward(SurfaceInputKinds.Enter, e.GetPosition(this.image), 0, null, null);
            this.image.MouseMove += (_, e) => Forward(SurfaceInputKinds.Move, e.GetPosition(this.image), 0, null, null);
            this.image.MouseLeave += (_, e) => Forward(SurfaceInputKinds.Leave, e.GetPosition(this.image), 0, null, null);
            this.image.MouseLeftButtonDown += (_, e) => { this.image.Focus(); this.image.CaptureMouse(); Forward(SurfaceInputKinds.Down, e.GetPosition(this.image), 0, null, null); };
            this.image.MouseLeftButtonUp += (_, e) => { Forward(SurfaceInputKinds.Up, e.GetPosition(this.image), 0, null, null); this.image.ReleaseMouseCapture(); };
            this.image.MouseWheel += (_, e) => Forward(SurfaceInputKinds.Scroll, e.GetPosition(this.image), e.Delta / 120d, null, null);
            this.image.KeyDown += (_, e) => Forward(SurfaceInputKinds.Key, default, 0, null, e.Key.ToString());
            this.image.TextInput += (_, e) => Forward(SurfaceInputKinds.Text, default, 0, e.Text, null);
            this.image.LostKeyboardFocus += (_, _) => Forward(SurfaceInputKinds.Blur, default, 0, null, null);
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
            this.target = target;
            HasFrame = true;
        }

        /// <summary>
        /// Sends one input event for the shown frame, at its position as a fraction of the image;
        /// nothing is sent before a frame is shown.
        /// </summary>
        async void Forward(string kind, Point point, double scroll, string? text, string? key)
        {
            if (target is not { } shown || stop.IsCancellationRequested) return;
            var input = shown.CreateInput(2, kind, point.X / image.ActualWidth, point.Y / image.ActualHeight, 0, scroll, text, key, 0, 0);
            try
            {
                var result = await request(UiStrings.SurfaceInputCommand(), JsonSerializer.Serialize(new HostSurfaceRequest(extension, shown.View, shown.Activation, shown.Context, input, 0), ExtensionJson.Options)).ConfigureAwait(true);
                if (!result.Ok) throw new InvalidOperationException(result.Error);
            }
            catch (Exception ex) when (!stop.IsCancellationRequested) { fail(ex); }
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
            target = new ExtensionViewTarget(extension, context.ViewId, context.ActivationId, context.ContextRevision, frame.FrameId);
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
