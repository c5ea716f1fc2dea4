/*
 * Runs one backend child process over a framed pipe protocol, serving one request at a time and
 * passing the events it pushes to subscriptions by topic. Start launches the child, sends "open"
 * and waits for "ready". A background Read loop then matches each response to the single Pending
 * slot and sends each event to every subscription that lists its topic. Fail tears a connection
 * down once and completes all of its waiters. The operations semaphore serializes requests,
 * subscribes, watch updates and disposal, and current holds the live Connection that they share.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

internal sealed class BackendEventSession(string root, BackendEntry entry,
    Func<Process, CancellationToken, Task> register) : IAsyncDisposable
{
    /// <summary>
    /// Count 1: only one operation at a time may send frames or replace current; RequestAsync does
    /// not queue on it but fails at once with backend_busy.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1);
    private Connection? current;
    private bool disposed;

    public async ValueTask<JsonElement> RequestAsync(string method, JsonElement parameters, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        BackendEvents.ValidateTopic(method);
        if (parameters.ValueKind == JsonValueKind.Undefined) throw new ArgumentException("backend_invalid_parameters");
        if (!operations.Wait(0)) throw new InvalidOperationException("backend_busy");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer covers both a possible child launch in Start and the exchange itself, so a
            // slow spawn uses up the same TimeoutMs budget.
            timeout.CancelAfter(entry.TimeoutMs);
            try
            {
                var connection = await Start(timeout.Token);
                return await Exchange(connection, new("request", connection.Id)
                {
                    Request = new(Guid.NewGuid(), method, parameters)
                }, timeout.Token);
            }
            catch (BusinessRejected)
            {
                // A BusinessRejected means the backend answered with Success false, so the
                // connection is still healthy and is left running.
                throw;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the internal timer fired, so a late reply could still arrive; the
                // connection is torn down and the caller sees a TimeoutException. Cancellation by
                // the caller falls through to the general catch instead.
                await Stop();
                throw new TimeoutException("backend_timeout");
            }
            catch
            {
                await Stop();
                throw;
            }
        }
        finally
        {
            operations.Release();
        }
    }

    public async ValueTask<IBackendEventSubscription> SubscribeAsync(string[] topics, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Array.ForEach(topics, BackendEvents.ValidateTopic);
        await operations.WaitAsync(ct);
        Subscription? subscription = null;
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(entry.TimeoutMs);
            var connection = await Start(timeout.Token);
            subscription = new(this, connection, topics);
            // The subscription is added before Watch, so the topic set that is sent includes its
            // topics, and Read can route matching events to it as soon as the backend accepts.
            lock (connection.Sync) connection.Subscriptions.Add(subscription.Id, subscription);
            await Watch(connection, timeout.Token);
            // Registered only after the watch succeeds. If ct is already cancelled, the callback
            // runs at once, and its removal waits on the semaphore until this method releases it.
            subscription.Register(ct);
            current = connection;
            return subscription;
        }
        catch (BusinessRejected)
        {
            if (subscription is not null) Detach(subscription);
            throw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Detached before Stop, so it completes with a cancellation error rather than the
            // session-closed IOException from Fail.
            if (subscription is not null) Detach(subscription, new OperationCanceledException(ct));
            await Stop();
            throw new TimeoutException("backend_timeout");
        }
        catch
        {
            if (subscription is not null) Detach(subscription);
            await Stop();
            throw;
        }
        finally
        {
            operations.Release();
        }
    }

    /// <summary>
    /// Reuses current while it has no recorded failure and its process is alive; otherwise it stops
    /// the old connection and launches a fresh child under a new WorkerJob.
    /// </summary>
    private async Task<Connection> Start(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var connection = current;
        if (connection is not null && Volatile.Read(ref connection.Failure) is null && !connection.Child.Process.HasExited) return connection;
        await Stop();
        var job = new WorkerJob();
        BackendChild child;
        try
        {
            child = await BackendChild.StartAsync(Path.GetFullPath(Path.Combine(root, entry.Executable)),
                root, entry.Arguments, job, register, ct, true);
        }
        catch { job.Dispose(); throw; }
        var next = new Connection(child, job);
        // Set before the handshake, so a failing handshake leaves the connection where the
        // caller's Stop can find and tear it down.
        current = next;
        // Drain and Read start before "open" is written, so stderr is consumed and the "ready"
        // frame has a reader waiting for it.
        next.Drain = Drain(child.Error);
        next.Reader = Read(next);
        // WaitAsync ends the await on cancellation whether or not the write itself completes.
        await BackendWire.WriteAsync(child.Input, new BackendFrame("open", next.Id), ct).AsTask().WaitAsync(ct);
        await next.Ready.Task.WaitAsync(ct);
        return next;
    }

    /// <summary>
    /// Reads and discards stderr until end of stream; I/O or disposal errors from a closing child
    /// end the loop quietly.
    /// </summary>
    private static async Task Drain(StreamReader reader)
    {
        var buffer = new char[1024];
        try { while (await reader.ReadAsync(buffer) != 0) { } }
        catch (IOException) { } catch (ObjectDisposedException) { }
    }

    private static async Task<JsonElement> Exchange(Connection connection, BackendFrame frame, CancellationToken ct)
    {
        var pending = new Pending(frame.Request!.Id);
        // Published before the failure check and the write. If Fail ran just before this store,
        // its TrySetException missed this Pending, and the Failure check below covers that window.
        Volatile.Write(ref connection.Pending, pending);
        try
        {
            if (Volatile.Read(ref connection.Failure) is { } error) throw error;
            await BackendWire.WriteAsync(connection.Child.Input, frame, ct).AsTask().WaitAsync(ct);
            return await pending.Done.Task.WaitAsync(ct);
        }
        finally { Interlocked.CompareExchange(ref connection.Pending, null, pending); }
    }

    /// <summary>
    /// Sends the union of all subscriptions' topics, deduplicated ordinally; for example ["a","b"]
    /// and ["b"] give ["a","b"]. The reply data is returned but the callers ignore it.
    /// </summary>
    private static Task<JsonElement> Watch(Connection connection, CancellationToken ct)
    {
        string[] topics;
        lock (connection.Sync)
            topics = connection.Subscriptions.Values.SelectMany(s => s.Topics).Distinct(StringComparer.Ordinal).ToArray();
        return Exchange(connection, new("watch", connection.Id)
        {
            Request = new(Guid.NewGuid(), "watch", ExtensionJson.Empty), Topics = topics
        }, ct);
    }

    private static async Task Read(Connection connection)
    {
        var ready = false;
        // ready and sequence are local, so each new connection starts over with its own handshake
        // and sequence numbering.
        long sequence = 0;
        long bytes = 0;
        var rate = Stopwatch.StartNew();
        try
        {
            while (!connection.Stop.IsCancellationRequested)
            {
                var frame = await BackendWire.ReadAsync<BackendFrame>(connection.Child.Output, connection.Stop.Token);
                if (frame.SessionId != connection.Id) throw new InvalidDataException("backend_stale_session");
                // Byte budget per window: the counter resets once at least one second has passed
                // since the last reset. Each frame is measured by serializing it again. Five 1 MiB
                // frames inside one window reach 5 MiB and fail the connection at the fifth.
                if (rate.ElapsedMilliseconds >= 1000) { rate.Restart(); bytes = 0; }
                bytes += JsonSerializer.SerializeToUtf8Bytes(frame, ExtensionJson.Options).Length;
                if (bytes > 4194304) throw new InvalidDataException("backend_event_rate_exceeded");
                switch (frame)
                {
                    // "ready" is accepted once and only with no payload; any other frame before it
                    // falls to default and fails the connection.
                    case { Kind: "ready", Request: null, Response: null, Event: null, Topics: null } when !ready:
                        ready = true;
                        connection.Ready.TrySetResult();
                        break;
                    case { Kind: "response", Response: { } response, Event: null, Request: null, Topics: null } when ready:
                        var pending = Volatile.Read(ref connection.Pending);
                        // There is at most one outstanding request, so a reply with no Pending, a
                        // different id or undefined data is a protocol error.
                        if (pending is null || response.Id != pending.Id ||
                            response.Data.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("backend_reply_mismatch");
                        // TrySet returns false when Done is already completed, as with a duplicate
                        // reply, and that is treated as a mismatch.
                        if (response.Success ? !pending.Done.TrySetResult(response.Data) :
                            !pending.Done.TrySetException(new BusinessRejected(response.Error ?? "backend_request_failed")))
                            throw new InvalidDataException("backend_reply_mismatch");
                        break;
                    case { Kind: "event" } when ready && frame.Event is { } value && frame.Request is null &&
                        frame.Response is null && frame.Topics is null:
                        BackendEvents.ValidateEvent(value);
                        // Events must carry this connection's id and a strictly increasing
                        // sequence; after 7, a 7 or a 5 fails, but 9 is accepted.
                        if (value.SessionId != connection.Id || value.Sequence <= sequence) throw new InvalidDataException("backend_stale_event");
                        sequence = value.Sequence;
                        // Held under Sync so the subscription set cannot change during dispatch;
                        // every subscription listing the topic (ordinal match) receives the event.
                        lock (connection.Sync)
                            foreach (var subscription in connection.Subscriptions.Values.Where(s => s.Topics.Contains(value.Topic, StringComparer.Ordinal)))
                                subscription.Push(value);
                        break;
                    default: throw new InvalidDataException("backend_invalid_message");
                }
            }
        }
        catch (Exception error) { Fail(connection, new IOException("backend_event_session_closed: " + error.Message, error)); }
    }

    private static void Fail(Connection connection, Exception error)
    {
        // The first failure wins; later calls return here, so a Stop after a reader error keeps
        // the original error.
        if (Interlocked.CompareExchange(ref connection.Failure, error, null) is not null) return;
        connection.Ready.TrySetException(error);
        Volatile.Read(ref connection.Pending)?.Done.TrySetException(error);
        lock (connection.Sync) foreach (var subscription in connection.Subscriptions.Values) subscription.Complete(error);
        connection.Stop.Cancel();
        connection.Job.Dispose();
    }

    /// <summary>
    /// Runs fire-and-forget from a token callback, so expected teardown errors are swallowed rather
    /// than left unobserved.
    /// </summary>
    private async Task Cancel(Subscription subscription, CancellationToken ct)
    {
        try { await Remove(subscription, new OperationCanceledException(ct)); }
        catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException or ObjectDisposedException) { }
    }

    private async ValueTask Remove(Subscription subscription, Exception? error = null)
    {
        // Dispose, the end of enumeration and cancellation can all arrive here; only the first
        // caller does the work.
        if (Interlocked.Exchange(ref subscription.Removed, 1) != 0) return;
        var connection = subscription.Connection;
        lock (connection.Sync) connection.Subscriptions.Remove(subscription.Id);
        subscription.Complete(error);
        subscription.Cancellation.Dispose();
        await operations.WaitAsync();
        try
        {
            // The watch is re-sent with the remaining topics only while this connection is still
            // current and healthy.
            if (disposed || !ReferenceEquals(current, connection) || connection.Failure is not null) return;
            using var timeout = new CancellationTokenSource(entry.TimeoutMs);
            // Uses its own timeout rather than a caller token. A failed watch stops the connection
            // and rethrows with the original stack trace.
            try { await Watch(connection, timeout.Token); }
            catch (Exception reason) { await Stop(); ExceptionDispatchInfo.Capture(reason).Throw(); }
        }
        finally { operations.Release(); }
    }

    private static void Detach(Subscription subscription, Exception? error = null)
    {
        // Used while the operations semaphore is already held, so no watch is re-sent here.
        if (Interlocked.Exchange(ref subscription.Removed, 1) != 0) return;
        lock (subscription.Connection.Sync) subscription.Connection.Subscriptions.Remove(subscription.Id);
        subscription.Complete(error);
        subscription.Cancellation.Dispose();
    }

    private async Task Stop()
    {
        // current is cleared before failing, so the next Start launches a fresh child.
        var connection = current;
        current = null;
        if (connection is null) return;
        Fail(connection, new IOException("backend_session_closed"));
        // Waits up to two seconds for the child to exit. Whether or not that wait throws, the
        // child is disposed and Read and Drain are awaited before their Stop source is disposed.
        try { await connection.Child.Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
        finally { connection.Child.Dispose(); await Task.WhenAll(connection.Reader, connection.Drain); connection.Stop.Dispose(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for any running operation to finish; once disposed is set, Start throws
        // ObjectDisposedException.
        await operations.WaitAsync();
        try { disposed = true; await Stop(); }
        finally { operations.Release(); }
    }

    private sealed class Pending
    {
        /// <summary>
        /// Asynchronous continuations keep the requester's code from running inline on the Read
        /// loop when it completes Done.
        /// </summary>
        public Pending(Guid id) { Id = id; Done = new(TaskCreationOptions.RunContinuationsAsynchronously); }
        internal Guid Id { get; }
        internal TaskCompletionSource<JsonElement> Done { get; }
    }

    private sealed class Connection
    {
        /// <summary>
        /// Pending and Failure are fields so they can be accessed through Volatile and Interlocked
        /// across the reader and callers.
        /// </summary>
        internal Pending? Pending;
        internal Exception? Failure;
        internal Task Reader = Task.CompletedTask, Drain = Task.CompletedTask;
        public Connection(BackendChild child, WorkerJob job)
        {
            Id = Guid.NewGuid(); Child = child; Job = job; Stop = new();
            Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Subscriptions = [];
            Sync = new();
        }
        internal Guid Id { get; }
        internal BackendChild Child { get; }
        internal WorkerJob Job { get; }
        internal CancellationTokenSource Stop { get; }
        internal TaskCompletionSource Ready { get; }
        internal Dictionary<Guid, Subscription> Subscriptions { get; }
        internal object Sync { get; }
    }

    private sealed class BusinessRejected(string message) : InvalidOperationException(message);

    private sealed class Subscription(BackendEventSession owner, Connection connection, string[] topics) : IBackendEventSubscription
    {
        private readonly object sync = new();
        private readonly LinkedList<BackendEvent> queue = [];
        /// <summary>
        /// Maps (topic, key) to the queued node, so a newer keyed event replaces the unread older
        /// one.
        /// </summary>
        private readonly Dictionary<(string Topic, string Key), LinkedListNode<BackendEvent>> latest = new();
        /// <summary>
        /// Maximum count 1 makes this a wake flag; Wake releases only when the count is zero, so
        /// the limit is never exceeded.
        /// </summary>
        private readonly SemaphoreSlim signal = new(0, 1);
        private int bytes, reading;
        private bool closed;
        private Exception? failure;
        internal CancellationTokenRegistration Cancellation;
        internal int Removed;
        internal Guid Id { get; } = Guid.NewGuid();
        internal Connection Connection { get; } = connection;
        internal string[] Topics { get; } = topics;
        public Guid SessionId => Connection.Id;

        internal void Push(BackendEvent value)
        {
            lock (sync)
            {
                if (closed) return;
                var size = Size(value);
                // The replaced event is removed before the limit check, so coalescing never counts
                // the same key twice.
                if (value.Key is not null && latest.Remove((value.Topic, value.Key), out var old))
                { bytes -= Size(old.Value); queue.Remove(old); }
                // Limits are 64 queued events or 262144 accounted bytes. Overflow closes the
                // subscription, drops everything queued, and the reader sees the error next.
                if (queue.Count >= 64 || bytes + size > 262144)
                { Close(new IOException("backend_event_overflow")); return; }
                var node = queue.AddLast(value);
                bytes += size;
                if (value.Key is not null) latest[(value.Topic, value.Key)] = node;
                Wake();
            }
        }

        private static int Size(BackendEvent value) =>
            Encoding.UTF8.GetByteCount(value.Data.GetRawText()) + 1024;
        private void Wake() { if (signal.CurrentCount == 0) signal.Release(); }
        /// <summary>
        /// Unregisters the cancellation callback and wakes a waiting reader so it observes closed.
        /// </summary>
        private void Close(Exception? error) { closed = true; failure = error; queue.Clear(); latest.Clear(); bytes = 0; Cancellation.Unregister(); Wake(); }
        internal void Register(CancellationToken ct)
        {
            var registration = ct.Register(() => _ = owner.Cancel(this, ct));
            // If the subscription closed before the registration was stored, it is undone here.
            lock (sync) { Cancellation = registration; if (closed) Cancellation.Unregister(); }
        }
        internal void Complete(Exception? error) { lock (sync) if (!closed) Close(error); }

        public async IAsyncEnumerable<BackendEvent> ReadAllAsync([EnumeratorCancellation] CancellationToken ct = default)
        {
            // Only one enumeration may ever run; a second call fails even after the first has
            // ended.
            if (Interlocked.Exchange(ref reading, 1) != 0) throw new InvalidOperationException("backend_subscription_single_reader");
            try
            {
                while (true)
                {
                    BackendEvent? value = null;
                    lock (sync)
                    {
                        if (closed)
                        {
                            // A close without an error ends enumeration normally; otherwise the
                            // stored error is rethrown with its original stack.
                            if (failure is not null) ExceptionDispatchInfo.Throw(failure);
                            yield break;
                        }
                        var node = queue.First;
                        if (node is not null)
                        {
                            value = node.Value;
                            queue.RemoveFirst();
                            bytes -= Size(value);
                            if (value.Key is not null) latest.Remove((value.Topic, value.Key));
                        }
                    }
                    // Yields outside the lock. An extra signal can cause one empty pass, which
                    // just loops back to check the queue.
                    if (value is not null) yield return value;
                    else await signal.WaitAsync(ct);
                }
            }
            finally { await owner.Remove(this); }
        }
        /// <summary>
        /// Shares Remove with the reader's finally, and Remove's flag makes repeated calls
        /// harmless.
        /// </summary>
        public ValueTask DisposeAsync() => owner.Remove(this);
    }
}
