/*
 * Frames each JSON message as a 4-byte little-endian length followed by its UTF-8 bytes, limited
 * to 65,536 bytes in both directions.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

public static class BackendWire
{
    public const int MaximumBytes = 65_536;

    public static async ValueTask WriteAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        // The size check runs before anything is written, so an oversized message leaves the
        // stream untouched.
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(value, ExtensionJson.Options); if (data.Length > MaximumBytes) throw new InvalidDataException("backend_message_too_large");
        byte[] header = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
        await stream.WriteAsync(header, ct); await stream.WriteAsync(data, ct); await stream.FlushAsync(ct);
    }

    public static async ValueTask<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        // A header of 10 00 00 00 announces a 16-byte body; a stream ending early makes
        // ReadExactlyAsync throw.
        byte[] header = new byte[4]; await stream.ReadExactlyAsync(header, ct);
        // Zero and negative lengths are rejected with the same message as oversized ones.
        int size = BinaryPrimitives.ReadInt32LittleEndian(header); if (size <= 0 || size > MaximumBytes) throw new InvalidDataException("backend_message_too_large");
        byte[] data = new byte[size]; await stream.ReadExactlyAsync(data, ct);
        // A JSON null body throws instead of returning null.
        return JsonSerializer.Deserialize<T>(data, ExtensionJson.Options) ?? throw new InvalidDataException("backend_invalid_message");
    }
}
