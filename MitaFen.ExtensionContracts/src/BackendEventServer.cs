/*
 * Serves one peer session over an input and output stream, answering framed requests and pushing
 * topic events to the same peer. RunAsync reads an "open" frame that fixes the session id and
 * starts a writer loop that drains a bounded channel. It then queues "ready" and reads "request"
 * or "watch" frames until cancellation or a read failure. A "watch" frame replaces the subscribed
 * topic set, which PublishAsync checks under the same lock before it queues an event. Responses
 * and events both pass through the one channel, so only the writer loop touches the output stream
 * and numbers events in send order. RunAsync can be started once per instance.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
namespace MitaFen.ExtensionContracts;

public sealed class BackendEventServer
{
    /// <summary>
    /// Capacity 16 with Wait mode, so publishers and the request loop block while the writer loop
    /// falls behind; the writer loop is the single reader.
    /// </summary>
    private readonly Channel<BackendFrame> outgoing = Channel.CreateBounded<BackendFrame>(new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly object sync = new();
    private Guid session;
    private HashSet<string> topics = new(StringComparer.Ordinal);
    /// <summary>
    /// Set to 1 by Interlocked.Exchange and never reset, so a second RunAsync on the same instance
    /// throws even after the first one has ended.
    /// </summary>
    private int running;
    /// <summary>
    /// Default until RunAsync assigns it; PublishAsync links to it so a pending channel write is
    /// cancelled when the server stops.
    /// </summary>
    private CancellationToken lifetime;
    public event Action? SubscriptionsChanged;
    public bool HasSubscribers(string topic) { lock (sync) return topics.Contains(topic); }
    public async ValueTask<bool> PublishAsync(string topic, JsonElement data, string? key = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Guid target;
        // Session and subscription are read together under the lock; with no matching watch,
        // nothing is queued and false comes back.
        lock (sync) { target = session; if (!topics.Contains(topic)) return false; }
        BackendEvent value = new(target, 1, topic, data, key);
        BackendEvents.ValidateEvent(value);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
        // Clone keeps the stored element valid after the caller's JsonDocument is disposed.
        await outgoing.Writer.WriteAsync(new("event", target) { Event = value with { Data = data.Clone() } }, linked.Token);
        return true;
    }
    public async Task RunAsync(Stream input, Stream output, Func<BackendRequest, CancellationToken, ValueTask<JsonElement>> handle, CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref running, 1) != 0) throw new InvalidOperationException("backend_server_already_started");
        using var stopped = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lifetime = stopped.Token;
        Task? writer = null;
        try
        {
            // WaitAsync lets cancellation end the wait even if the stream read does not observe
            // the token.
            BackendFrame opening = await BackendWire.ReadAsync<BackendFrame>(input, stopped.Token).AsTask().WaitAsync(stopped.Token);
            if (opening.Kind != "open" || opening.SessionId == Guid.Empty || opening.Request is not null || opening.Response is not null || opening.Event is not null || opening.Topics is not null) throw new InvalidDataException("backend_invalid_open");
            lock (sync) session = opening.SessionId;
            async Task WriteLoop()
            {
                long sequence = 0;
                try
                {
                    // Any failure here, including a write error, cancels stopped, which also ends
                    // the read loop in RunAsync.
                    await foreach (var value in outgoing.Reader.ReadAllAsync(stopped.Token))
                    {
                        // Only event frames get numbers, so the first three events written carry
                        // 1, 2, 3 whatever responses sit between them.
                        BackendFrame frame = value.Event is null ? value : value with { Event = value.Event with { Sequence = ++sequence } };
                        await BackendWire.WriteAsync(output, frame, stopped.Token).AsTask().WaitAsync(stopped.Token);
                    }
                }
                catch { stopped.Cancel(); throw; }
            }
            writer = WriteLoop();
            // Queued after the writer starts, so "ready" is the first frame written.
            await outgoing.Writer.WriteAsync(new BackendFrame("ready", opening.SessionId), stopped.Token);
            while (!stopped.IsCancellationRequested)
            {
                BackendFrame request = await BackendWire.ReadAsync<BackendFrame>(input, stopped.Token).AsTask().WaitAsync(stopped.Token);
                // A malformed frame or a wrong session id throws out of RunAsync and ends the
                // session instead of producing an error response.
                if (request.SessionId != session || (request.Kind != "request" && request.Kind != "watch") || request.Request is not { Id: var id } value2 || id == Guid.Empty || value2.Parameters.ValueKind == JsonValueKind.Undefined || request.Response is not null || request.Event is not null) throw new InvalidDataException("backend_invalid_request");
                BackendResponse response;
                try
                {
                    object result;
                    if (request.Kind == "watch")
                    {
                        // An empty topics array is allowed and clears every subscription; more
                        // than 256 topics is rejected.
                        if (value2.Method != "watch" || request.Topics is null || request.Topics.Length > 256) throw new InvalidDataException("backend_invalid_watch");
                        if (request.Topics.Length != 0) BackendEvents.ValidateTopics(request.Topics, 256);
                        // The whole set is replaced, not merged, and SubscriptionsChanged fires
                        // outside the lock.
                        lock (sync) topics = request.Topics.ToHashSet(StringComparer.Ordinal);
                        SubscriptionsChanged?.Invoke();
                        result = ExtensionJson.Empty;
                    }
                    else { if (request.Topics is not null) throw new InvalidDataException("backend_invalid_request"); result = await handle(value2, stopped.Token); }
                    var element = result as JsonElement? ?? ExtensionJson.Value(result);
                    response = new(id, true, element, null);
                }
                catch (Exception failure) when (failure is not OperationCanceledException || !stopped.IsCancellationRequested)
                {
                    // Handler and watch failures, including the validation throws above, become a
                    // failed response carrying the exception message; only cancellation caused by
                    // stopping propagates.
                    response = new BackendResponse(id, false, ExtensionJson.Empty, failure.Message);
                }
                BackendFrame reply = new("response", session) { Response = response };
                await outgoing.Writer.WriteAsync(reply, stopped.Token);
            }
        }
        finally
        {
            stopped.Cancel();
            // Completing the writer makes later PublishAsync writes fail, and clearing topics
            // makes them return false before reaching it.
            outgoing.Writer.TryComplete();
            lock (sync) topics.Clear();
            // Only cancellation from the writer is swallowed; any other writer failure surfaces
            // from RunAsync.
            if (writer is not null) { try { await writer; } catch (OperationCanceledException) { } }
        }
    }
}
