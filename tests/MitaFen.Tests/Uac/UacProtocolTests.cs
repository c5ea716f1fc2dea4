using MitaFen.Uac;

namespace MitaFen.Tests.Uac;

public sealed class UacProtocolTests
{
    /// <summary>
    /// One pointer input with flags 2 and no key or coordinates, which InputLimits accepts. It
    /// fills requests up to the count limit.
    /// </summary>
    private static readonly UacInput Click = new(0, 2, 0, 0, 0, 0, 0);

    [Fact]
    public async Task FramedRequestRoundTripsAndOversizedRequestIsRefused()
    {
        using var stream = new MemoryStream();
        // The first input uses coordinate 65535, the largest InputLimits accepts; 65536 is refused
        // there.
        var request = new UacRequest("\\\\.\\DISPLAY1", [new(0, 49153, 0, 65535, 100, 0, 0), new(1, 2, 13, 0, 0, 0, 0)]);
        await UacProtocol.Write(stream, request, default);
        stream.Position = 0;

        var read = await UacProtocol.Read<UacRequest>(stream, default);
        UacProtocol.Validate(read);

        Assert.Equal(request.Display, read.Display);
        Assert.Equal(request.Inputs, read.Inputs);
        Assert.Equal("MitaFen.Uac.12.abc", UacProtocol.Pipe(12, "abc"));
        // 64 display characters and 128 inputs are the most accepted. One more of either is
        // refused below.
        UacProtocol.Validate(new UacRequest(new string('d', 64), Enumerable.Repeat(Click, 128).ToArray()));
        Assert.Throws<InvalidDataException>(() => UacProtocol.Validate(request with { Inputs = Enumerable.Repeat(Click, 129).ToArray() }));
        Assert.Throws<InvalidDataException>(() => UacProtocol.Validate(request with { Display = new string('d', 65) }));
        Assert.Throws<InvalidDataException>(() => UacProtocol.Validate(request with { Inputs = null! }));
        // A 70,000-character display serializes to more bytes than the largest length prefix Read
        // accepts, so Write refuses it.
        await Assert.ThrowsAsync<InvalidDataException>(() => UacProtocol.Write(new MemoryStream(), new UacRequest(new string('d', 70_000), []), default));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(65_537)]
    public async Task BadLengthPrefixIsRefusedBeforeReading(int length)
    {
        // The stream holds only the four-byte prefix, so the refusal has to come from the length
        // itself and not from a short body.
        using var stream = new MemoryStream(BitConverter.GetBytes(length));
        await Assert.ThrowsAsync<InvalidDataException>(() => UacProtocol.Read<UacRequest>(stream, default));
    }

    [Fact]
    public async Task JsonNullIsRefused()
    {
        // A valid prefix of 4 followed by the JSON literal null. It deserializes to null, which
        // Read must refuse rather than return.
        using var stream = new MemoryStream([.. BitConverter.GetBytes(4), .. "null"u8.ToArray()]);
        await Assert.ThrowsAsync<InvalidDataException>(() => UacProtocol.Read<UacRequest>(stream, default));
    }

    /// <summary>
    /// Each row is one input. Kind 2 is not a known kind and is refused whatever its fields.
    /// </summary>
    [Theory]
    [InlineData(0, 2, 0, 0, 0, true)]
    [InlineData(0, 1, 0, 0, 0, false)]
    [InlineData(0, 49153, 0, 65536, 0, false)]
    [InlineData(1, 0, 255, 0, 0, true)]
    [InlineData(1, 0, 0, 0, 0, false)]
    [InlineData(1, 4, 0, 0, 0, true)]
    [InlineData(1, 4, 65, 0, 0, false)]
    [InlineData(1, 8, 65, 0, 0, false)]
    [InlineData(2, 2, 0, 0, 0, false)]
    public void InputLimits(int kind, int flags, int key, int x, int y, bool valid)
    {
        var request = new UacRequest("d", [new(kind, flags, key, x, y, 0, 0)]);
        var error = Record.Exception(() => UacProtocol.Validate(request));
        Assert.Equal(valid, error is null);
        if (!valid) Assert.IsType<InvalidDataException>(error);
    }

    /// <summary>
    /// 67,108,864 is 4096 × 4096 × 4. A 2 × 2 frame takes 0 or 16 bytes, so 15 is refused. 4097 × 1
    /// × 4 = 16,388 is refused even though the size matches, because the width is over 4096.
    /// </summary>
    [Theory]
    [InlineData(true, true, 4096, 4096, 67_108_864, true)]
    [InlineData(true, true, 2, 2, 0, true)]
    [InlineData(false, false, 0, 0, 0, true)]
    [InlineData(true, true, 2, 2, 15, false)]
    [InlineData(true, false, 2, 2, 16, false)]
    [InlineData(false, false, 2, 2, 16, false)]
    [InlineData(true, true, 0, 2, 0, false)]
    [InlineData(true, true, 4097, 1, 16388, false)]
    [InlineData(false, false, 0, 0, -1, false)]
    public void FrameLimits(bool ready, bool secure, int width, int height, int bytes, bool valid)
    {
        var frame = new UacFrame(1, secure, ready, 0, 0, width, height, bytes, "");
        Assert.Equal(valid, Record.Exception(() => UacProtocol.Validate(frame)) is null);
    }
}
