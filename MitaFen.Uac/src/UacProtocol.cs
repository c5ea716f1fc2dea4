using System.Text.Json;

namespace MitaFen.Uac;

internal sealed record UacFrame(long Epoch, bool Secure, bool Ready, int X, int Y, int Width, int Height, int Bytes, string Error);

internal sealed record UacInput(int Kind, int Flags, int Key, int X, int Y, int Data, int Scan);

internal sealed record UacRequest(string Display, UacInput[] Inputs);

internal static class UacProtocol
{
    internal const int MaxPixels = 67_108_864;
    internal static string Pipe(int owner, string nonce) => "MitaFen.Uac." + owner + "." + nonce;
    internal static async Task Write<T>(Stream stream, T message, CancellationToken cancel)
    {
        var b = JsonSerializer.SerializeToUtf8Bytes(message);
        if (b.Length > 65_536) throw new InvalidDataException("UAC message too large");
        // Native byte order, matching BitConverter in Read.
        await stream.WriteAsync(BitConverter.GetBytes(b.Length), cancel);
        await stream.WriteAsync(b, cancel);
    }
    internal static async Task<T> Read<T>(Stream stream, CancellationToken cancel)
    {
        var len = new byte[4];
        await stream.ReadExactlyAsync(len, cancel);
        var n = BitConverter.ToInt32(len);
        // Rejects zero and lengths above Write's 65,536 cap before allocating.
        if (n is < 1 or > 65_536) throw new InvalidDataException("UAC message length");
        var b = new byte[n];
        await stream.ReadExactlyAsync(b, cancel);
        return JsonSerializer.Deserialize<T>(b) ?? throw new InvalidDataException("UAC message");
    }
    internal static void Validate(UacRequest request)
    {
        if (request.Display == null || request.Display.Length > 64 || request.Inputs == null || request.Inputs.Length > 128)
            throw new InvalidDataException("UAC request bounds");
        foreach (var input in request.Inputs)
        {
            var keyboard = input.Kind == 0 && input.Flags is 2 or 4 or 8 or 16 or 32 or 64 or 2048 or 4096 or 49153;
            var key = input.Kind == 1 && input.Flags <= 7 &&
                ((input.Flags & 4) == 0 ? input.Key is > 0 and <= 255 : input.Key == 0);
            if (!keyboard && !key) throw new InvalidDataException("UAC input bounds");
            // Flag value 49153 requires X and Y within 0..65535.
            if (input.Flags == 49153 && (input.X is < 0 or > 65_535 || input.Y is < 0 or > 65_535))
                throw new InvalidDataException("UAC input bounds");
        }
    }
    internal static void Validate(UacFrame frame)
    {
        // Bytes is zero or exactly Width*Height*4 of a ready frame; the largest, 4096*4096*4 =
        // 67,108,864, equals MaxPixels. A ready frame must be secure and non-empty.
        if (frame.Bytes is < 0 or > MaxPixels || frame.Width is < 0 or > 4096 || frame.Height is < 0 or > 4096 ||
            (frame.Bytes != 0 && frame.Bytes != (frame.Ready ? (long)frame.Width * frame.Height * 4 : 0)) ||
            frame.Ready && (!frame.Secure || frame.Width == 0 || frame.Height == 0)) throw new InvalidDataException("UAC frame bounds");
    }
}
