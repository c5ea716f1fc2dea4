/*
 * Carries JSON request, reply and notification messages over one duplex Stream, each framed as a
 * 4-byte little-endian length followed by UTF-8 JSON of at most 1 MiB. RpcLink starts three
 * background loops: the writer drains a bounded outgoing queue, the reader validates frames and
 * either completes a pending call or queues inbound work, and the dispatcher runs the handler one
 * message at a time and enqueues replies. Byte budgets cap outgoing, queued incoming and cached
 * reply data at 4 MiB each. Any loop error goes through Fail, which records the first error, fails
 * pending calls and stops the link for good.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

/// <summary>
/// A RequestId of Guid.Empty marks a notification that gets no reply; Sequence is left at 0 by
/// senders and stamped by the writer loop.
/// </summary>
public sealed record WireMessage(
    int ProtocolVersion,
    Guid ActivationId,
    long Sequence,
    Guid RequestId,
    string Kind,
    JsonElement Payload,
    bool Reply = false,
    string? Error = null);

public static class ExtensionWire
{
    public const int Version = 1, MaximumBytes = 1024 * 1024;

    public static async Task WriteAsync(Stream stream, WireMessage message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, ExtensionJson.Options);
        // Checked before any bytes are written, so an oversized message leaves the stream
        // untouched.
        if (bytes.Length > MaximumBytes)
            throw new InvalidDataException("Message exceeds 1 MiB.");
        var frame = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, bytes.Length);
        await stream.WriteAsync(frame, ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<WireMessage> ReadAsync(Stream stream, CancellationToken ct)
    {
        var frame = new byte[4];
        await stream.ReadExactlyAsync(frame, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(frame);
        // Validated before allocating, so a corrupt or hostile prefix cannot force a huge buffer;
        // zero is also rejected because a valid message is never empty JSON.
        if (length is <= 0 or > MaximumBytes)
            throw new InvalidDataException("Invalid message length.");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, ct);
        return JsonSerializer.Deserialize<WireMessage>(data, ExtensionJson.Options) ?? throw new InvalidDataException("Empty message.");
    }
}

public sealed class RpcLink : IAsyncDisposable
{
    private readonly Stream stream;
    private readonly CancellationTokenSource stopping = new();
    private readonly System.Threading.Channels.Channel<WireMessage> outgoing = System.Threading.Channels.Channel.CreateBounded<WireMessage>(64);
    private readonly System.Threading.Channels.Channel<WireMessage> incoming = System.Threading.Channels.Channel.CreateBounded<WireMessage>(32);
    /// <summary>
    /// Maps each outstanding call's RequestId to the completion the reader resolves when the
    /// matching reply arrives.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, TaskCompletionSource<JsonElement>> pending = new();
    /// <summary>
    /// Limits concurrent outstanding calls to 32.
    /// </summary>
    private readonly SemaphoreSlim callSlots = new(32);
    private readonly Guid activation;
    private readonly Func<string, JsonElement, CancellationToken, Task<JsonElement>> handler;
    private readonly Task reader, writer, dispatcher;
    private long sequence, received, outgoingBytes, incomingBytes;
    private int disposed;
    private Exception? failure;

    /// <summary>
    /// An estimate, not the exact wire size: payload, kind and error UTF-8 lengths plus 256 for the
    /// other fields, e.g. payload {} with kind "ping" gives 2 + 4 + 0 + 256 = 262.
    /// </summary>
    private static int Size(WireMessage message) =>
        System.Text.Encoding.UTF8.GetByteCount(message.Payload.GetRawText()) + System.Text.Encoding.UTF8.GetByteCount(message.Kind) + System.Text.Encoding.UTF8.GetByteCount(message.Error ?? "") + 256;

    public Exception? Failure =>
        Volatile.Read(in failure);
    public bool IsClosed =>
        stopping.IsCancellationRequested;

    public RpcLink(Stream stream, Guid activation, Func<string, JsonElement, CancellationToken, Task<JsonElement>> handler)
    {
        this.stream = stream; this.activation = activation; this.handler = handler;
        // The loops start immediately, so the stream must be ready for use when the link is
        // constructed.
        reader = Task.Run(ReadLoop); writer = Task.Run(WriteLoop); dispatcher = Task.Run(DispatchLoop);
    }

    public async Task<JsonElement> CallAsync<T>(string kind, T payload, CancellationToken ct, int timeoutMs = 5000)
    {
        ct.ThrowIfCancellationRequested();
        // Wait(0) does not block; a 33rd concurrent call fails at once with "busy".
        if (!callSlots.Wait(0)) throw new InvalidOperationException("busy");
        var id = Guid.NewGuid();
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!pending.TryAdd(id, completion)) throw new InvalidOperationException();
        try
        {
            ct.ThrowIfCancellationRequested();
            Enqueue(new WireMessage(ExtensionWire.Version, activation, 0, id, kind, ExtensionJson.Value(payload)));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
            // The wait ends on caller cancellation, link shutdown or timeoutMs (default 5000 ms);
            // a reply that arrives later finds no pending entry and is dropped by the reader.
            timeout.CancelAfter(timeoutMs);
            return await completion.Task.WaitAsync(timeout.Token);
        }
        finally { pending.TryRemove(id, out _); callSlots.Release(); }
    }

    public void Notify<T>(string kind, T payload)
    {
        // Guid.Empty tells the remote dispatcher not to send a reply.
        Enqueue(new WireMessage(ExtensionWire.Version, activation, 0, Guid.Empty, kind, ExtensionJson.Value(payload)));
    }

    private void Enqueue(WireMessage message)
    {
        if (IsClosed)
            throw new IOException("extension_unavailable", Failure);
        var size = Size(message);
        // The size is reserved before TryWrite and rolled back on either rejection, so
        // outgoingBytes only counts messages actually queued; the writer releases it after
        // sending.
        if (Interlocked.Add(ref outgoingBytes, size) > 4 * 1024 * 1024)
        {
            Interlocked.Add(ref outgoingBytes, -size);
            throw new InvalidOperationException("busy");
        }
        if (!outgoing.Writer.TryWrite(message))
        {
            Interlocked.Add(ref outgoingBytes, -size);
            throw new InvalidOperationException("busy");
        }
    }

    // Replies wait for room in the queue instead of being rejected as "busy".
    private async Task EnqueueReplyAsync(WireMessage message)
    {
        if (IsClosed)
            throw new IOException("extension_unavailable", Failure);
        var size = Size(message);
        // Unlike Enqueue this has no 4 MiB ceiling, so replies can exceed the budget; the
        // reservation is undone if the write is cancelled or the channel is completed.
        Interlocked.Add(ref outgoingBytes, size);
        try { await outgoing.Writer.WriteAsync(message, stopping.Token); }
        catch { Interlocked.Add(ref outgoingBytes, -size); throw; }
    }

    private async Task WriteLoop()
    {
        try
        {
            // Sequence is stamped here rather than at enqueue, so numbers on the stream rise
            // strictly from 1 in write order; the finally releases the byte reservation even when
            // a write fails.
            await foreach (var item in outgoing.Reader.ReadAllAsync(stopping.Token))
                try { await ExtensionWire.WriteAsync(stream, item with { Sequence = Interlocked.Increment(ref sequence) }, stopping.Token); }
                finally { Interlocked.Add(ref outgoingBytes, -Size(item)); }
        }
        catch (Exception ex) { Fail(ex); }
    }

    private async Task ReadLoop()
    {
        var rate = System.Diagnostics.Stopwatch.StartNew();
        var bytes = 0;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                var item = await ExtensionWire.ReadAsync(stream, stopping.Token);
                // received starts at 0 and only this loop touches it, so the first frame must
                // carry Sequence 1 or higher and any repeat or regression is fatal.
                if (item.ProtocolVersion != ExtensionWire.Version || item.ActivationId != activation || item.Sequence <= received)
                    throw new InvalidDataException("stale_context");
                received = item.Sequence;
                // A fixed window: once a second has passed the counter resets, and more than 4 MiB
                // of estimated size within one window ends the link.
                if (rate.ElapsedMilliseconds >= 1000) { rate.Restart(); bytes = 0; }
                bytes += Size(item);
                if (bytes > 4 * 1024 * 1024)
                    throw new InvalidDataException("Message rate exceeded.");
                if (item.Reply)
                {
                    // Replies bypass the incoming queue; an unknown RequestId, such as one whose
                    // call already timed out, is ignored.
                    if (pending.TryRemove(item.RequestId, out var completion))
                    {
                        if (item.Error is null) completion.TrySetResult(item.Payload);
                        else completion.TrySetException(new InvalidOperationException(item.Error));
                    }
                }
                else
                {
                    var size = Size(item);
                    if (Interlocked.Add(ref incomingBytes, size) > 4 * 1024 * 1024)
                    {
                        Interlocked.Add(ref incomingBytes, -size);
                        throw new InvalidDataException("Incoming byte budget exceeded.");
                    }
                    // A full queue is treated as a protocol error rather than awaited, so a peer
                    // that outpaces the dispatcher by more than 32 messages closes the link.
                    if (!incoming.Writer.TryWrite(item))
                    {
                        Interlocked.Add(ref incomingBytes, -size);
                        throw new InvalidDataException("Incoming queue exceeded.");
                    }
                }
            }
        }
        catch (Exception ex) { Fail(ex); }
    }

    private async Task DispatchLoop()
    {
        // Recent replies keyed by RequestId, evicted in arrival order via order, so a resent
        // request gets its earlier reply without running the handler again.
        var completed = new Dictionary<Guid, (WireMessage Reply, string Fingerprint)>();
        var order = new Queue<Guid>();
        long cacheBytes = 0;
        try
        {
            await foreach (var item in incoming.Reader.ReadAllAsync(stopping.Token))
            {
                Interlocked.Add(ref incomingBytes, -Size(item));
                // The fingerprint joins the kind with a SHA-256 hex of the raw payload, so a retry
                // matches only if both kind and payload text are identical.
                var fingerprint = item.Kind + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(item.Payload.GetRawText())));
                if (item.RequestId != Guid.Empty && completed.TryGetValue(item.RequestId, out var cached))
                {
                    if (cached.Fingerprint != fingerprint)
                        throw new InvalidDataException("Request identity reused with different contents.");
                    await EnqueueReplyAsync(cached.Reply);
                    continue;
                }
                JsonElement result = ExtensionJson.Empty;
                string? error = null;
                try { result = await handler(item.Kind, item.Payload, stopping.Token); }
                catch (Exception ex) { error = ex is OperationCanceledException ? "cancelled" : ex.Message; }
                if (item.RequestId != Guid.Empty)
                {
                    var reply = new WireMessage(ExtensionWire.Version, activation, 0, item.RequestId, item.Kind, result, true, error);
                    completed[item.RequestId] = (reply, fingerprint);
                    order.Enqueue(item.RequestId);
                    cacheBytes += Size(reply);
                    // Keeps at most 128 cached replies and at most 4 MiB of their estimated size,
                    // dropping the oldest first.
                    while (order.Count > 128 || cacheBytes > 4 * 1024 * 1024)
                    {
                        var remove = order.Dequeue();
                        cacheBytes -= Size(completed[remove].Reply);
                        completed.Remove(remove);
                    }
                    await EnqueueReplyAsync(reply);
                }
                else if (error is not null)
                    throw new InvalidDataException(error);
            }
        }
        catch (Exception ex) { Fail(ex); }
    }

    private void Fail(Exception error)
    {
        // Only the first error is kept; later failures from other loops do not overwrite it.
        Interlocked.CompareExchange(ref failure, error, null);
        foreach (var entry in pending.Values)
            entry.TrySetException(new IOException("extension_unavailable", error));
        // Cancelling the token and completing both channels lets every loop exit; the stream
        // itself is closed only by DisposeAsync.
        stopping.Cancel();
        outgoing.Writer.TryComplete();
        incoming.Writer.TryComplete();
    }

    public async ValueTask DisposeAsync()
    {
        // Makes repeated disposal a no-op.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        stopping.Cancel();
        // Disposing the stream unblocks a reader stuck in ReadExactlyAsync.
        stream.Dispose();
        outgoing.Writer.TryComplete(); incoming.Writer.TryComplete();
        // Calls already failed by Fail keep their exception, since TrySetCanceled only affects
        // completions that are still open.
        foreach (var entry in pending.Values) entry.TrySetCanceled();
        // Waits at most one second for the loops and swallows both their errors and the timeout.
        try { await Task.WhenAll(reader, writer, dispatcher).WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
    }
}
