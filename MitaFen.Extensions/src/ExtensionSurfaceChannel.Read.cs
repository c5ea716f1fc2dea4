using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

internal sealed partial class ExtensionSurfaceChannel
{
    /// <summary>
    /// Accepts one producer, authenticates it, then reads frames (a 56-byte header followed by its
    /// pixels) until the stream ends. Each valid frame replaces Latest; the first bad frame, an
    /// authentication failure or the producer closing the pipe records Failure and clears Latest.
    /// </summary>
    private async Task Read()
    {
        try
        {
            await pipe.WaitForConnectionAsync(stop.Token);
            authenticate(pipe);
            var header = new byte[ExtensionSurfaceFrames.HeaderBytes];
            long previous = 0;
            while (true)
            {
                if (await pipe.ReadAtLeastAsync(header, header.Length, false, stop.Token) < header.Length)
                    throw new IOException("surface_stream_closed");
                var frameHeader = ExtensionSurfaceFrames.Decode(header);
                ExtensionSurfaceFrames.Validate(frameHeader, Request, Lease.StreamId, previous);
                var frame = ExtensionSurfaceFrame.Rent(Request.ViewId, Request.ActivationId, frameHeader);
                try
                {
                    await pipe.ReadExactlyAsync(frame.WritablePixels, stop.Token);
                    ValidatePremultiplied(frame.WritablePixels.Span, frameHeader);
                }
                catch
                {
                    frame.Dispose();
                    throw;
                }
                previous = frameHeader.FrameId;
                lock (sync)
                {
                    // A producer that exited meanwhile has already failed the channel.
                    if (Failure is not null) { frame.Dispose(); return; }
                    Interlocked.Exchange(ref latest, frame)?.Dispose();
                }
                changed();
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
        catch (Exception error)
        {
            lock (sync)
            {
                Failure ??= error;
                Interlocked.Exchange(ref latest, null)?.Dispose();
            }
            changed();
        }
    }
}
