/*
 * Validates a surface stream request, issues a lease with a unique pipe name, opens the pipe and
 * starts a background reader. The channel holds the latest frame, which consumers acquire or offer
 * as their own retained handles. The IDs of the last eight distinct offered frames are recorded so
 * WasOffered can check them. A bound producer lifetime, when cancelled, records a failure, drops
 * the latest frame and closes the pipe. Each ExtensionSurfaceFrame handle shares one
 * reference-counted buffer, and a pooled array goes back to the shared ArrayPool when the last
 * handle releases it.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

internal sealed partial class ExtensionSurfaceChannel : IAsyncDisposable
{
    private readonly NamedPipeServerStream pipe;
    private readonly CancellationTokenSource stop = new();
    private readonly Task reader;
    private readonly Action<NamedPipeServerStream> authenticate;
    private readonly Action changed;
    private readonly object sync = new();
    private readonly Queue<long> offered = new();
    private ExtensionSurfaceFrame? latest;
    private CancellationTokenRegistration producerLifetime;
    internal SurfaceStreamRequest Request { get; }
    internal SurfaceStreamLease Lease { get; }
    internal Exception? Failure { get; private set; }

    internal ExtensionSurfaceChannel(SurfaceStreamRequest request,
                                     Func<string, NamedPipeServerStream> create,
                                     Action<NamedPipeServerStream> authenticate,
                                     Action changed)
    {
        // For example, a width of 0 or 4096 throws here, before any pipe is created.
        if (request.ViewId == Guid.Empty || request.ActivationId == Guid.Empty ||
            request.ContextRevision < 1 || request.Width is < 1 or > 2048 ||
            request.Height is < 1 or > 2048 || request.PixelFormat != "bgra8-premultiplied")
        {
            throw new InvalidDataException("invalid_surface_request");
        }
        Request = request;
        this.authenticate = authenticate;
        this.changed = changed;
        // The "N" format gives 32 hex digits without hyphens, so each channel gets its own pipe
        // name.
        Lease = new SurfaceStreamLease(Guid.NewGuid(),
                                       $"MitaFen.Surface.{Guid.NewGuid().ToString("N")}",
                                       16777216);
        // The pipe is created after Lease is set, because it needs the pipe name, and the reader
        // starts last, after every field is assigned.
        pipe = create(Lease.PipeName);
        reader = Task.Run(Read);
    }

    internal ExtensionSurfaceFrame? Latest => Volatile.Read(ref latest);

    internal ExtensionSurfaceFrame? Acquire()
    {
        // A second attempt covers the case where the latest frame's buffer is released between
        // reading it and retaining it. If both attempts fail, the result is null, and any frame
        // returned must be disposed by the caller.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var current = Latest;
            if (current == null)
            {
                continue;
            }
            if (current.Retain() is { } retained)
            {
                return retained;
            }
        }
        return null;
    }

    internal ExtensionSurfaceFrame? Offer()
    {
        var frame = Acquire();
        if (frame == null)
        {
            return null;
        }
        lock (sync)
        {
            // A repeated offer of the same frame is not added again, so it does not push older IDs
            // out.
            if (!offered.Contains(frame.Header.FrameId))
            {
                offered.Enqueue(frame.Header.FrameId);
            }
            // At most eight IDs are kept: a ninth distinct ID evicts the oldest one.
            while (offered.Count > 8)
            {
                offered.Dequeue();
            }
        }
        return frame;
    }

    internal bool WasOffered(long frame)
    {
        lock (sync)
        {
            // After a producer failure, or once no latest frame is held, this returns false even
            // for a recorded ID.
            return Failure == null && Latest != null && offered.Contains(frame);
        }
    }

    internal void BindProducer(CancellationToken lifetime)
    {
        // The callback runs under the lock, so WasOffered sees Failure and the cleared frame
        // together. changed is invoked only after the lock is released.
        producerLifetime = lifetime.Register(() =>
        {
            lock (sync)
            {
                Failure = new IOException("surface_producer_exited");
                Interlocked.Exchange(ref latest, null)?.Dispose();
                stop.Cancel();
                pipe.Dispose();
            }
            changed();
        });
    }

    public async ValueTask DisposeAsync()
    {
        // stop is disposed last, after the reader finishes and the producer registration is
        // removed, because the producer callback calls Cancel on it.
        stop.Cancel();
        pipe.Dispose();
        await reader;
        producerLifetime.Dispose();
        Interlocked.Exchange(ref latest, null)?.Dispose();
        lock (sync)
        {
            offered.Clear();
        }
        stop.Dispose();
    }

    private static void ValidatePremultiplied(ReadOnlySpan<byte> pixels, SurfaceFrameHeader header)
    {
        // This shuffle mask copies each pixel's alpha byte (indices 3, 7, 11, 15) into all four of
        // that pixel's lanes.
        var alpha = Vector128.Create((byte)3, 3, 3, 3, 7, 7, 7, 7,
                                     11, 11, 11, 11, 15, 15, 15, 15);
        for (int row = 0; row < header.Height; row++)
        {
            // Each row starts at row * Stride, and only Width * 4 bytes are checked, so stride
            // padding is ignored.
            var pixelRow = pixels.Slice(row * header.Stride, header.Width * 4);
            int offset = 0;
            if (Ssse3.IsSupported)
            {
                for (; offset + Vector128<byte>.Count <= pixelRow.Length; offset += Vector128<byte>.Count)
                {
                    var vector = MemoryMarshal.Read<Vector128<byte>>(pixelRow.Slice(offset));
                    // A saturating subtract gives zero wherever a byte is at or below its alpha.
                    // For example, B=200 with A=128 leaves 72, which throws.
                    var surplus = Sse2.SubtractSaturate(vector, Ssse3.Shuffle(vector, alpha));
                    if (!Vector128.EqualsAll(surplus, Vector128<byte>.Zero))
                    {
                        throw new InvalidDataException("surface_not_premultiplied");
                    }
                }
            }
            // This loop checks the leftover pixels, or the whole row without SSSE3. For example, a
            // width of 5 gives 20 bytes: 16 are checked as a vector and the last pixel here.
            for (; offset < pixelRow.Length; offset += 4)
            {
                if (pixelRow[offset] > pixelRow[offset + 3] ||
                    pixelRow[offset + 1] > pixelRow[offset + 3] ||
                    pixelRow[offset + 2] > pixelRow[offset + 3])
                {
                    throw new InvalidDataException("surface_not_premultiplied");
                }
            }
        }
    }
}

public sealed class ExtensionSurfaceFrame : IDisposable
{
    /// <summary>
    /// One Buffer is shared by every handle made through Retain, and references counts the live
    /// handles.
    /// </summary>
    private sealed class Buffer
    {
        internal readonly byte[] Bytes;
        internal readonly int Length;
        private readonly bool pooled;
        private int references;

        public Buffer(byte[] bytes, int length, bool pooled)
        {
            this.pooled = pooled;
            Bytes = bytes;
            Length = length;
            references = 1;
        }

        /// <summary>
        /// The compare-exchange increments only while the count is positive, so a buffer that
        /// reached zero cannot be revived.
        /// </summary>
        internal bool Retain()
        {
            int observed = Volatile.Read(ref references);
            while (observed > 0)
            {
                int prior = Interlocked.CompareExchange(ref references, observed + 1, observed);
                if (prior == observed)
                {
                    return true;
                }
                observed = prior;
            }
            return false;
        }

        internal void Release()
        {
            // Only the decrement that reaches zero returns the array, and only if it was rented.
            if (Interlocked.Decrement(ref references) == 0 && pooled)
            {
                ArrayPool<byte>.Shared.Return(Bytes);
            }
        }
    }

    private readonly Buffer buffer;
    /// <summary>
    /// A handle releases once, even if both Dispose and the finalizer run.
    /// </summary>
    private int disposed;

    public Guid ViewId { get; }
    public Guid ActivationId { get; }
    public SurfaceFrameHeader Header { get; }
    public ReadOnlyMemory<byte> Pixels
    {
        get
        {
            if (Volatile.Read(ref disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(ExtensionSurfaceFrame));
            }
            // Rented arrays can be longer than requested, so the memory is sliced to ByteLength.
            return buffer.Bytes.AsMemory(0, buffer.Length);
        }
    }
    internal Memory<byte> WritablePixels => buffer.Bytes.AsMemory(0, buffer.Length);
    /// <summary>
    /// Retained copies return the same object, so reference equality shows they share pixels.
    /// </summary>
    internal object CacheIdentity => buffer;

    private ExtensionSurfaceFrame(Guid view, Guid activation, SurfaceFrameHeader header,
                                  Buffer buffer)
    {
        ViewId = view;
        ActivationId = activation;
        Header = header;
        this.buffer = buffer;
    }

    internal static ExtensionSurfaceFrame Rent(
        Guid view, Guid activation, SurfaceFrameHeader header)
        => new(view, activation, header,
               new Buffer(ArrayPool<byte>.Shared.Rent(header.ByteLength), header.ByteLength, true));

    /// <summary>
    /// Each retained copy is a separate handle that needs its own Dispose.
    /// </summary>
    internal ExtensionSurfaceFrame? Retain()
        => buffer.Retain() ? new ExtensionSurfaceFrame(ViewId, ActivationId, Header, buffer) : null;

    ~ExtensionSurfaceFrame()
    {
        Release();
    }

    private void Release()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            buffer.Release();
        }
    }

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }
}
