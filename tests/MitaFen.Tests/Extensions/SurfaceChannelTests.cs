using System.Collections.Concurrent;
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
        // changed is released on each publish or failure, so the test waits on it instead of
        // polling.
        await using var channel = new ExtensionSurfaceChannel(request, name => ExtensionProcess.BridgePipe(name), _ => { }, () => changed.Release());
        using var producer = new NamedPipeClientStream(".", channel.Lease.PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
        await producer.ConnectAsync(5000);
        // The header's 2, 1, 8, 8 match a 2x1 frame of 4-byte pixels, 8 bytes in all.
        SurfaceFrameHeader Header(long frame) => new(channel.Lease.StreamId, 1, frame, 2, 1, 8, 8);

        // Every channel is at most the pixel's alpha of 4, so this frame counts as premultiplied.
        await ExtensionSurfaceFrames.WriteAsync(producer, Header(1), new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 });
        Assert.True(await changed.WaitAsync(5000));
        using (var latest = channel.Acquire()) Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 }, latest!.Pixels.ToArray());

        // A channel of 9 over alpha 4 fails the check; the channel records the failure and drops
        // its latest frame.
        await ExtensionSurfaceFrames.WriteAsync(producer, Header(2), new byte[] { 9, 0, 0, 4, 0, 0, 0, 0 });
        Assert.True(await changed.WaitAsync(5000));
        Assert.Equal("surface_not_premultiplied", channel.Failure?.Message);
        Assert.Null(channel.Latest);
    }

    [Fact]
    public async Task InputQueue_AnOverflowCancelsAPressAlreadyDelivered()
    {
        var sent = new ConcurrentQueue<SurfaceInputEvent>();
        var hold = new TaskCompletionSource();
        var queue = new ExtensionSurfaceInputQueue(async (_, input, _) =>
        {
            sent.Enqueue(input);
            if (input.PointerId == 1) await hold.Task;
            return new SurfaceInputResult(true);
        });
        var (view, activation) = (Guid.NewGuid(), Guid.NewGuid());
        SurfaceInputEvent Input(int pointer, string kind, long frame) => new(view, activation, 1, frame, 0, pointer, kind);
        // Polls at most 200 × 25 ms = 5 s before the final assertion.
        async Task Until(Func<bool> probe) { for (var i = 0; i < 200 && !probe(); i++) await Task.Delay(25); Assert.True(probe()); }
        queue.Enqueue("x", Input(0, "down", 1));
        await Until(() => sent.Any(e => e.Kind == "down"));
        // Pointer 1's delivery is held, so the next 65 moves overflow the 64-entry queue.
        queue.Enqueue("x", Input(1, "enter", 1));
        await Until(() => sent.Any(e => e.PointerId == 1));
        for (var frame = 2; frame <= 66; frame++) queue.Enqueue("x", Input(1, "move", frame));
        hold.SetResult();
        // Pointer 0 was pressed and never released, so the overflow has to cancel it, with key
        // queue_overflow.
        await Until(() => sent.Any(e => e.PointerId == 0 && e.Kind == "cancel"));
        Assert.Equal("queue_overflow", sent.Single(e => e.PointerId == 0 && e.Kind == "cancel").Key);
    }
}
