using System.IO.Pipes;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Tests.Contracts;

public sealed class WireTests
{
    /// <summary>
    /// Created once when the class loads, so the 20 seconds run from then for every test in the
    /// class, not from the start of each test.
    /// </summary>
    private static readonly CancellationToken Timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    /// <summary>
    /// A fresh name per call keeps tests that run in parallel off each other's pipes. Both ends are
    /// connected before the pair is returned.
    /// </summary>
    private static async Task<(Stream Server, Stream Client)> Pipe()
    {
        var name = "mitafen-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(Timeout), client.ConnectAsync(Timeout));
        return (server, client);
    }

    [Fact]
    public async Task RpcLinksCallEachOtherAcrossAPipe()
    {
        var (hostEnd, workerEnd) = await Pipe();
        var activation = Guid.NewGuid();
        var noted = new TaskCompletionSource<string>();
        await using var worker = new RpcLink(workerEnd, activation, (kind, payload, ct) =>
        {
            if (kind == "note") noted.SetResult(payload.GetProperty("text").GetString()!);
            else if (kind != "echo") throw new InvalidOperationException("unknown_" + kind);
            return Task.FromResult(payload);
        });
        await using var host = new RpcLink(hostEnd, activation, (kind, payload, ct) => Task.FromResult(ExtensionJson.Value(new { seen = kind })));

        var echoed = await host.CallAsync("echo", new { text = "hi", count = 2 }, Timeout);
        Assert.Equal(2, echoed.GetProperty("count").GetInt32());
        Assert.Equal("ping", (await worker.CallAsync("ping", new { }, Timeout)).GetProperty("seen").GetString());
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => host.CallAsync("other", new { }, Timeout));
        Assert.Equal("unknown_other", failed.Message);
        // Notify waits for no reply, so delivery is seen only when the worker's handler completes
        // noted.
        host.Notify("note", new { text = "n" });
        Assert.Equal("n", await noted.Task.WaitAsync(Timeout));

        // The host sees the closed pipe on its own read loop, so the test polls IsClosed before
        // calling again.
        await worker.DisposeAsync();
        while (!host.IsClosed) await Task.Delay(10, Timeout);
        var closed = await Assert.ThrowsAsync<IOException>(() => host.CallAsync("echo", new { }, Timeout));
        Assert.Equal("extension_unavailable", closed.Message);
        Assert.IsAssignableFrom<IOException>(host.Failure);
    }

    /// <summary>
    /// Each row breaks one rule: a version other than 1, an activation not the link's, or sequence
    /// 0 (sequences start at 1).
    /// </summary>
    [Theory]
    [InlineData(2, false, 1)]
    [InlineData(1, true, 1)]
    [InlineData(1, false, 0)]
    public async Task FrameFromAnotherVersionActivationOrSequenceEndsTheLink(int version, bool otherActivation, long sequence)
    {
        var (linkEnd, peerEnd) = await Pipe();
        var activation = Guid.NewGuid();
        await using var link = new RpcLink(linkEnd, activation, (_, payload, _) => Task.FromResult(payload));
        var message = new WireMessage(version, otherActivation ? Guid.NewGuid() : activation, sequence, Guid.NewGuid(), "echo", ExtensionJson.Empty);
        await ExtensionWire.WriteAsync(peerEnd, message, Timeout);

        while (!link.IsClosed) await Task.Delay(10, Timeout);
        Assert.Equal("stale_context", link.Failure!.Message);
        // The using declaration covers only the link, so the peer end is closed here.
        peerEnd.Dispose();
    }

    [Fact]
    public async Task RepeatedRequestGetsTheStoredReplyWithoutRunningAgain()
    {
        var (linkEnd, peerEnd) = await Pipe();
        var activation = Guid.NewGuid();
        var runs = 0;
        await using var link = new RpcLink(linkEnd, activation, (_, _, _) => Task.FromResult(ExtensionJson.Value(Interlocked.Increment(ref runs))));
        // The same request id goes out with sequences 1 and 2. Both replies carry a count of 1, so
        // the handler ran once and the second reply is the stored one, stamped with the new
        // sequence.
        var id = Guid.NewGuid();
        for (var sequence = 1; sequence <= 2; sequence++)
        {
            await ExtensionWire.WriteAsync(peerEnd, new WireMessage(1, activation, sequence, id, "count", ExtensionJson.Empty), Timeout);
            var reply = await ExtensionWire.ReadAsync(peerEnd, Timeout);
            Assert.True(reply.Reply);
            Assert.Equal(sequence, reply.Sequence);
            Assert.Equal(1, reply.Payload.GetInt32());
        }
        // The known id now comes with a different payload, which ends the link instead of
        // returning the stored reply.
        await ExtensionWire.WriteAsync(peerEnd, new WireMessage(1, activation, 3, id, "count", ExtensionJson.Value(1)), Timeout);
        while (!link.IsClosed) await Task.Delay(10, Timeout);
        Assert.IsType<InvalidDataException>(link.Failure);
        peerEnd.Dispose();
    }

    [Theory]
    [InlineData(0)]
    [InlineData(ExtensionWire.MaximumBytes + 1)]
    public async Task ExtensionWireRefusesBadLengthsAndOversizedMessages(int length)
    {
        // The frame header is a four-byte little-endian length; both zero and one past
        // MaximumBytes are refused before any body is read.
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header, length);
        await Assert.ThrowsAsync<InvalidDataException>(() => ExtensionWire.ReadAsync(new MemoryStream(header), default));
        // MaximumBytes characters of text, plus the JSON around them, exceed the limit, so the
        // writer refuses the message.
        var big = new WireMessage(1, Guid.Empty, 0, Guid.Empty, "x", ExtensionJson.Value(new string('a', ExtensionWire.MaximumBytes)));
        // Checked for the oversized row only, so it does not run twice.
        if (length > 0) await Assert.ThrowsAsync<InvalidDataException>(() => ExtensionWire.WriteAsync(new MemoryStream(), big, default));
    }

    private static Task Send(Stream stream, BackendFrame frame) => BackendWire.WriteAsync(stream, frame, Timeout).AsTask();
    private static Task<BackendFrame> Receive(Stream stream) => BackendWire.ReadAsync<BackendFrame>(stream, Timeout).AsTask();

    [Fact]
    public async Task BackendEventServerAnswersRequestsAndDeliversWatchedEvents()
    {
        var (serverEnd, client) = await Pipe();
        var server = new BackendEventServer();
        var session = Guid.NewGuid();
        // The server reads and writes the same pipe end. A handler that throws becomes a response
        // with Success false and the message as Error.
        var running = server.RunAsync(serverEnd, serverEnd, (request, _) => request.Method == "add"
            ? ValueTask.FromResult(ExtensionJson.Value(request.Parameters.GetProperty("a").GetInt32() + 1))
            : throw new InvalidOperationException("no_such_method"), Timeout);

        // A session starts with an "open" frame and is answered "ready" before any request.
        await Send(client, new BackendFrame("open", session));
        Assert.Equal("ready", (await Receive(client)).Kind);

        var id = Guid.NewGuid();
        await Send(client, new BackendFrame("request", session) { Request = new(id, "add", ExtensionJson.Value(new { a = 41 })) });
        var answer = (await Receive(client)).Response!;
        Assert.True(answer.Success);
        Assert.Equal(id, answer.Id);
        Assert.Equal(42, answer.Data.GetInt32());

        await Send(client, new BackendFrame("request", session) { Request = new(Guid.NewGuid(), "other", ExtensionJson.Empty) });
        var refused = (await Receive(client)).Response!;
        Assert.False(refused.Success);
        Assert.Equal("no_such_method", refused.Error);

        // With nobody watching the topic, publishing returns false and sends nothing.
        Assert.False(await server.PublishAsync("media.state", ExtensionJson.Value(1)));
        await Send(client, new BackendFrame("watch", session) { Request = new(Guid.NewGuid(), "watch", ExtensionJson.Empty), Topics = ["media.state"] });
        Assert.True((await Receive(client)).Response!.Success);
        Assert.True(server.HasSubscribers("media.state"));
        // Events are numbered per session from 1, and the key may be null.
        Assert.True(await server.PublishAsync("media.state", ExtensionJson.Value(new { playing = true }), "k", Timeout));
        Assert.True(await server.PublishAsync("media.state", ExtensionJson.Value(new { playing = false }), null, Timeout));
        var first = (await Receive(client)).Event!;
        var second = (await Receive(client)).Event!;
        Assert.Equal((session, 1L, "k"), (first.SessionId, first.Sequence, first.Key));
        Assert.Equal(2, second.Sequence);
        Assert.False(second.Data.GetProperty("playing").GetBoolean());

        // A frame for another session ends the server.
        await Send(client, new BackendFrame("request", Guid.NewGuid()) { Request = new(Guid.NewGuid(), "add", ExtensionJson.Empty) });
        // The server's run ends faulted, and it drops all subscriptions on the way out.
        await Assert.ThrowsAsync<InvalidDataException>(() => running);
        Assert.False(server.HasSubscribers("media.state"));
        client.Dispose();
    }

    /// <summary>
    /// Refused openings: a first frame that is not "open", an empty session id, or an "open" that
    /// already names topics.
    /// </summary>
    public static TheoryData<BackendFrame> BadOpenings => new()
    {
        new BackendFrame("request", Guid.NewGuid()),
        new BackendFrame("open", Guid.Empty),
        new BackendFrame("open", Guid.NewGuid()) { Topics = ["a"] },
    };

    [Theory, MemberData(nameof(BadOpenings))]
    public async Task BackendEventServerRefusesABadOpening(BackendFrame opening)
    {
        var (serverEnd, client) = await Pipe();
        var running = new BackendEventServer().RunAsync(serverEnd, serverEnd, (_, _) => ValueTask.FromResult(ExtensionJson.Empty), Timeout);
        await Send(client, opening);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => running);
        Assert.Equal("backend_invalid_open", error.Message);
        client.Dispose();
    }

    [Fact]
    public async Task AReplyWaitsForRoomInAFullSendQueueInsteadOfEndingTheLink()
    {
        var (linkEnd, peerEnd) = await Pipe();
        var activation = Guid.NewGuid();
        var called = new TaskCompletionSource();
        // Completed off the test's context, the result runs the dispatcher on to the reply's enqueue
        // before SetResult returns.
        var result = new TaskCompletionSource<JsonElement>();
        await using var link = new RpcLink(linkEnd, activation, (_, _, _) => { called.SetResult(); return result.Task; });
        // The peer reads nothing yet, so notifications fill the link's send queue until it refuses them.
        var fill = new { text = new string('a', 40_000) };
        // 1000 notifications of about 40,000 characters each cap the fill at roughly 40 MB.
        for (var i = 0; i < 1000; i++)
            try { link.Notify("fill", fill); }
            catch (InvalidOperationException busy) { Assert.Equal("busy", busy.Message); break; }
        var id = Guid.NewGuid();
        await ExtensionWire.WriteAsync(peerEnd, new WireMessage(1, activation, 1, id, "echo", ExtensionJson.Empty), Timeout);
        await called.Task.WaitAsync(Timeout);
        await Task.Run(() => result.SetResult(ExtensionJson.Value(new { n = 7 })));
        // The reply waited for room in the queue instead of failing, so the link is still open.
        Assert.False(link.IsClosed);
        WireMessage reply;
        // Queued notifications come ahead of the reply on the pipe, so frames are skipped until a
        // reply arrives.
        do reply = await ExtensionWire.ReadAsync(peerEnd, Timeout); while (!reply.Reply);
        Assert.Equal((id, 7), (reply.RequestId, reply.Payload.GetProperty("n").GetInt32()));
        peerEnd.Dispose();
    }
}
