/*
 * Defines a fixed 56-byte little-endian header for raw pixel frames, checks a header against the
 * stream request it answers, and writes header plus pixels to a stream. Encode and Decode use the
 * same byte layout, but Decode checks only length, magic and version, so callers should run
 * Validate on its result before trusting any size. WriteAsync validates the header, then writes
 * the header, the pixel bytes and a flush in that order, so a reader takes 56 bytes and then
 * exactly ByteLength bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Threading.Tasks;

namespace MitaFen.ExtensionContracts;

public static class ExtensionSurfaceFrames
{
    /// <summary>
    /// Four bytes of magic, four of version, sixteen of stream id, two eight-byte longs and four
    /// four-byte ints make 4+4+16+16+16 = 56.
    /// </summary>
    public const int HeaderBytes = 56;
    public const int MaximumFrameBytes = 16 * 1024 * 1024;
    public const int MaximumDimension = 2048;
    private const uint Magic = 0x46534456;

    /// <summary>
    /// FrameId must exceed previousFrame, so accepted frames strictly increase. The limits fit
    /// together: at width 2048 the stride must be both at least and at most 8192, and with height
    /// 2048 ByteLength is 16,777,216, exactly MaximumFrameBytes.
    /// </summary>
    public static void Validate(SurfaceFrameHeader header, SurfaceStreamRequest request, Guid stream, long previousFrame)
    {
        if (header.StreamId != stream ||
            header.ContextRevision != request.ContextRevision ||
            header.FrameId <= previousFrame ||
            header.Width != request.Width ||
            header.Height != request.Height ||
            header.Width is < 1 or > MaximumDimension ||
            header.Height is < 1 or > MaximumDimension ||
            header.Stride < header.Width * 4 ||
            header.Stride > 8192 ||
            (header.Stride & 3) != 0 ||
            header.ByteLength != (long)header.Stride * header.Height ||
            header.ByteLength > MaximumFrameBytes)
        {
            throw new InvalidDataException("invalid_surface_frame");
        }
    }

    public static byte[] Encode(SurfaceFrameHeader header)
    {
        byte[] bytes = new byte[HeaderBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        // The version is always written as 1, and Decode rejects any other value.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 1);
        header.StreamId.TryWriteBytes(bytes.AsSpan(8, 16));
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(24), header.ContextRevision);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(32), header.FrameId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), header.Width);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(44), header.Height);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(48), header.Stride);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(52), header.ByteLength);
        return bytes;
    }

    public static SurfaceFrameHeader Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != HeaderBytes ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic ||
            BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]) != 1)
        {
            throw new InvalidDataException("invalid_surface_header");
        }

        return new SurfaceFrameHeader(
            new Guid(bytes.Slice(8, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(bytes[24..]),
            BinaryPrimitives.ReadInt64LittleEndian(bytes[32..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[40..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[44..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[48..]),
            BinaryPrimitives.ReadInt32LittleEndian(bytes[52..]));
    }

    public static async ValueTask WriteAsync(Stream stream, SurfaceFrameHeader header, ReadOnlyMemory<byte> pixels, CancellationToken ct = default)
    {
        // The request is built from the header itself, so only the internal size rules can fail
        // here; passing 0 as previousFrame means FrameId must be at least 1.
        Validate(header, new SurfaceStreamRequest(Guid.Empty, Guid.Empty, header.ContextRevision, header.Width, header.Height, "bgra8-premultiplied"), header.StreamId, 0);
        if (pixels.Length != header.ByteLength)
        {
            throw new InvalidDataException("invalid_surface_payload");
        }

        await stream.WriteAsync(Encode(header), ct);
        await stream.WriteAsync(pixels, ct);
        await stream.FlushAsync(ct);
    }
}
