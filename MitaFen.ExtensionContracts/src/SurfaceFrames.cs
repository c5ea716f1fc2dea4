/*
 * Rejects a surface frame unless its sides are 1 to 2048, its area is at most 2,097,152 pixels,
 * and its PNG data is 33 to 262,144 bytes. The data must start with the fixed signature and an
 * IHDR header whose width and height match the frame.
 */
using System.Buffers.Binary;
using System.IO;
namespace MitaFen.ExtensionContracts;

public static class SurfaceFrames
{
    public static void Validate(SurfaceFrame frame)
    {
        byte[]? png = frame?.Png;
        // The 33-byte floor keeps the reads at offsets 12, 16 and 20 in bounds, and a null frame
        // fails the same way as bad data.
        if (frame is null || frame.Width is < 1 or > 2048 || frame.Height is < 1 or > 2048 || (long)frame.Width * frame.Height > 2_097_152 || png is null || png.Length is < 33 or > 262_144 ||
            !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8) ||
            BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)) != frame.Width || BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) != frame.Height)
            throw new InvalidDataException("invalid_surface_frame");
    }
}
