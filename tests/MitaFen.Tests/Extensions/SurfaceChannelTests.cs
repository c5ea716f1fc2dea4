using System.IO.Pipes;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

public sealed class SurfaceChannelTests
{
    [Fact]
    public async Task Read_PublishesValidFramesAndFailsOnAFrameThatIsNotPremultiplied()
    {
        var request = new SurfaceStreamRequest(Guid.NewGuid(), Guid.NewGuid(), 1, 2, 1);
        var changed = new SemaphoreSlim(0);
        await using var channel = new ExtensionSurfaceChannel(request, name => ExtensionProcess.BridgePipe(name), _ => { }, () => changed.Release());
        using var producer = new NamedPipeClientStream(".", channel.Lease.PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
        await producer.ConnectAsync(5000);
        SurfaceFrameHeader Header(long frame) => new(channel.Lease.StreamId, 1, frame, 2, 1, 8, 8);

        await ExtensionSurfaceFrames.WriteAsync(producer, Header(1), new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 });
        Assert.True(await changed.WaitAsync(5000));
        using (var latest = channel.Acquire()) Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 }, latest!.Pixels.ToArray());

        await ExtensionSurfaceFrames.WriteAsync(producer, Header(2), new byte[] { 9, 0, 0, 4, 0, 0, 0, 0 });
        Assert.True(await changed.WaitAsync(5000));
        Assert.Equal("surface_not_premultiplied", channel.Failure?.Message);
        Assert.Null(channel.Latest);
    }
}
