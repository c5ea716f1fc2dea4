/*
 * Brokers input and display between the host and extension surfaces. ExtensionSurfaceInputQueue
 * stamps each input event with its own sequence number. A background drain loop then delivers
 * queued events one at a time through the send delegate. The queue keeps at most one result per
 * pointer and kind, and TryTakeResult hands these out oldest first. ExtensionSurfacePresentation
 * serves a named pipe and, once a client connects, polls a frame source every 16 ms and writes
 * only frames whose id has advanced.
 */
using System.IO.Pipes;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed class ExtensionSurfaceInputQueue
{
    private readonly object sync = new();
    private readonly List<(string Extension, SurfaceInputEvent Event)> pending = [];
    private readonly Func<string, SurfaceInputEvent, CancellationToken, Task<SurfaceInputResult>> send;
    private (string Extension, SurfaceInputEvent Event)? inFlight;
    /// <summary>
    /// At most one result per pointer for delivery (Focus false) and one for focus (Focus true); a
    /// newer sequence replaces an older one.
    /// </summary>
    private readonly Dictionary<(int Pointer, bool Focus), (SurfaceInputEvent Input, SurfaceInputResult Result)> results = [];
    /// <summary>
    /// Per pointer, the identity of the latest focus-relevant event and the sequence from which
    /// focus results count; InvalidateFocusRequests raises that sequence without changing the
    /// identity.
    /// </summary>
    private readonly Dictionary<int, ((string Extension, int Pointer, Guid View, Guid Activation, long Revision) Identity, long Sequence)> focusIntents = [];
    /// <summary>
    /// Sequence of the newest down per pointer, so a result for an older down is dropped.
    /// </summary>
    private readonly Dictionary<int, long> downSequences = [];
    /// <summary>
    /// Down events already handed to send with no later up or cancel for the same identity;
    /// overflow uses these to queue cancels.
    /// </summary>
    private readonly Dictionary<(string Extension, int Pointer, Guid View, Guid Activation, long Revision), SurfaceInputEvent> active = [];
    /// <summary>
    /// Single counter for enqueued events and synthesized cancels, advanced only under sync.
    /// </summary>
    private long sequence;
    internal void InvalidateFocusRequests()
    {
        lock (sync)
        {
            // Every keyboard-focus snapshot is obsolete once the surface focus
            // authority changes, but unrelated pointer streams remain valid.
            var invalidation = ++sequence;
            // Raising the sequence keeps the identity but makes Complete reject focus results from
            // any event enqueued before this call.
            foreach (var pointer in focusIntents.Keys.ToArray()) focusIntents[pointer] = (focusIntents[pointer].Identity, invalidation);
            foreach (var stale in results.Keys.Where(k => k.Focus).ToArray()) results.Remove(stale);
        }
    }
    public bool TryTakeResult(out (SurfaceInputEvent Input, SurfaceInputResult Result) result)
    {
        lock (sync)
        {
            if (results.Count == 0) { result = default; return false; }
            // Oldest input first; for equal sequences the delivery result (Focus false) comes
            // before the focus one.
            var completed = results.OrderBy(p => p.Value.Input.Sequence).ThenBy(p => p.Key.Focus).First();
            result = completed.Value;
            results.Remove(completed.Key);
            return true;
        }
    }
    private static (string Extension, int Pointer, Guid View, Guid Activation, long Revision) Key(string extension, SurfaceInputEvent input)
        => (extension, input.PointerId, input.ViewId, input.ActivationId, input.ContextRevision);
    private void Complete(string extension, SurfaceInputEvent input, SurfaceInputResult result, bool focus = false)
    {
        lock (sync)
        {
            // A focus result counts only if it matches the extension, view, activation and
            // revision of the pointer's latest intent and is not older than that intent.
            if (focus && focusIntents.TryGetValue(input.PointerId, out var intent) &&
                (intent.Identity != Key(extension, input) || input.Sequence < intent.Sequence)) return;
            // If the pointer was pressed again, e.g. down seq 5 then down seq 9, the result of
            // down 5 is dropped.
            if (!focus && input.Kind is "down" && downSequences.GetValueOrDefault(input.PointerId) != input.Sequence) return;
            var key = (input.PointerId, focus);
            // Out-of-order completions cannot overwrite a newer result in the same slot.
            if (!results.TryGetValue(key, out var current) || current.Input.Sequence < input.Sequence)
                results[key] = (input, result);
            // A withdrawn grant has no live intent left to resynchronize.
            if (!focus && input.Kind is "cancel" && results.TryGetValue((input.PointerId, true), out var intentResult) && intentResult.Input.Sequence <= input.Sequence)
                results.Remove((input.PointerId, true));
        }
    }
    public ExtensionSurfaceInputQueue(Func<string, SurfaceInputEvent, CancellationToken, Task<SurfaceInputResult>> send) => this.send = send;
    public void Enqueue(string extension, SurfaceInputEvent input)
    {
        // Only pointer ids 0 to 2 are accepted, which bounds the per-pointer dictionaries.
        if (input.PointerId is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(input));
        lock (sync)
        {
            // The caller's Sequence is replaced, so ordering is total across extensions.
            input = input with { Sequence = ++sequence };
            // Down, cancel and blur always reset the focus intent; enter, move, up and scroll do
            // so only when the identity differs, so a run of moves keeps its original intent
            // sequence. A reset discards the pointer's stored focus result.
            if (input.Kind is "down" or "cancel" or "blur" || input.Kind is "enter" or "move" or "up" or "scroll" &&
                (!focusIntents.TryGetValue(input.PointerId, out var focusIntent) ||
                    focusIntent.Identity != Key(extension, input)))
            { focusIntents[input.PointerId] = (Key(extension, input), input.Sequence); results.Remove((input.PointerId, true)); }
            // A new press discards the pointer's previous delivery result.
            if (input.Kind == "down") { downSequences[input.PointerId] = input.Sequence; results.Remove((input.PointerId, false)); }
            var coalesced = false;
            // A move replaces the last pending entry when that entry is a move with the same
            // identity and FrameId, so only the latest position per frame is sent.
            if (input.Kind == "move" && pending.Count > 0)
            {
                var previous = pending[^1];
                if (Key(previous.Extension, previous.Event) == Key(extension, input) &&
                    previous.Event.Kind == "move" && previous.Event.FrameId == input.FrameId)
                { pending[^1] = (extension, input); coalesced = true; }
            }
            // Up to 64 entries are kept; the 65th triggers overflow handling.
            if (!coalesced && pending.Count < 64) pending.Add((extension, input));
            else if (!coalesced)
            {
                // Snapshot of streams whose down was handed to send, plus the event being sent
                // now, taken before pending is cleared.
                var queued = active.Select(p => (p.Key.Extension, p.Value)).ToList();
                if (inFlight is { } owed) queued.Add(owed);
                var events = pending.Append((extension, input)).ToArray();
                pending.Clear();
                // Every undelivered event, the new one included, becomes a queue_overflow cancel
                // that is completed locally and never sent.
                foreach (var touch in events)
                {
                    var (supersededExtension, superseded) = touch;
                    superseded = superseded with { Kind = "cancel", Sequence = ++sequence, Key = "queue_overflow", Text = null };
                    // Complete re-enters sync, which Monitor locks allow on the same thread.
                    Complete(supersededExtension, superseded, new(false, false, false, null));
                }
                // One cancel per identity, built from its last snapshot entry, is queued for
                // delivery so the extension can end the stream, and is also completed at once for
                // the host.
                foreach (var touch in queued.GroupBy(p => Key(p.Item1, p.Item2)).Select(g => g.Last()))
                {
                    var superseded = touch.Item2 with { Kind = "cancel", Sequence = ++sequence, Key = "queue_overflow", Text = null };
                    pending.Add((touch.Item1, superseded));
                    Complete(touch.Item1, superseded, new(false, false, false, null));
                }
            }
            // Checking and setting running under sync keeps a single drain loop alive and ensures
            // a loop that finds the queue empty cannot miss this event.
            if (running) return;
            running = true;
        }
        _ = Task.Run(Drain);
    }
    private bool running;
    /// <summary>
    /// Delivers pending events in FIFO order, one at a time; inFlight marks the one being sent so
    /// overflow can cancel its stream too.
    /// </summary>
    private async Task Drain()
    {
        while (true)
        {
            (string Extension, SurfaceInputEvent Event) item;
            lock (sync)
            {
                // running is cleared under the same lock Enqueue checks, so no event is left
                // without a drain.
                if (pending.Count == 0) { running = false; return; }
                inFlight = item = pending[0]; pending.RemoveAt(0);
                // active follows dequeue order, so it reflects what has been handed to send.
                if (item.Event.Kind is "down") active[Key(item.Extension, item.Event)] = item.Event;
                else if (item.Event.Kind is "up" or "cancel") active.Remove(Key(item.Extension, item.Event));
            }
            try
            {
                // Each delivery gets 2000 ms; a timeout, like any other exception, completes the
                // event with the all-false result.
                using var delivery = new CancellationTokenSource(2000);
                var result = await send(item.Extension, item.Event, delivery.Token).ConfigureAwait(false);
                Complete(item.Extension, item.Event, result);
            }
            catch (Exception)
            {
                Complete(item.Extension, item.Event, new(false, false, false, null));
            }
            finally { lock (sync) inFlight = null; }
        }
    }
}

internal sealed class ExtensionSurfacePresentation : IAsyncDisposable
{
    /// <summary>
    /// Each presentation gets a fresh stream id and pipe name; the stream id overwrites the one in
    /// every frame header written.
    /// </summary>
    internal SurfaceStreamLease Lease { get; } = new(Guid.NewGuid(), $"MitaFen.SurfaceDisplay.{Guid.NewGuid():N}", 16777216);
    private readonly NamedPipeServerStream pipe;
    private readonly CancellationTokenSource stop;
    private readonly Task runner;
    internal ExtensionSurfacePresentation(Func<ExtensionSurfaceFrame?> get, Func<bool> current, CancellationToken lifetime)
    {
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // Elsewhere the server allows one connection, in byte mode, for the current user only.
        pipe = OperatingSystem.IsWindows()
            ? ExtensionProcess.BridgePipe(Lease.PipeName)
            : new(Lease.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        runner = Task.Run(async () =>
        {
            try
            {
                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    // The client has 5 seconds to connect, or the runner ends and the pipe is
                    // closed.
                    connect.CancelAfter(5000);
                    await pipe.WaitForConnectionAsync(connect.Token);
                }
                long previous = 0;
                // Runs until disposal, until the lifetime token fires, or until current() returns
                // false.
                while (!stop.IsCancellationRequested && current())
                {
                    // The frame is disposed at the end of each pass whether written or not.
                    using var frame = get();
                    // With ids 3, 3, 5 frame 3 is written once, then 5; previous starts at 0, so
                    // id 0 is never sent.
                    if (frame is not null && frame.Header.FrameId > previous)
                    {
                        using var write = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                        write.CancelAfter(2000);
                        await ExtensionSurfaceFrames.WriteAsync(pipe, frame.Header with { StreamId = Lease.StreamId }, frame.Pixels, write.Token);
                        previous = frame.Header.FrameId;
                    }
                    await Task.Delay(16, stop.Token);
                }
            }
            catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException) { }
            finally { pipe.Dispose(); }
        });
    }
    /// <summary>
    /// True once the runner has ended for any reason, including a failed connect or write.
    /// </summary>
    internal bool Completed => runner.IsCompleted;
    public async ValueTask DisposeAsync()
    {
        // Disposing the pipe as well as cancelling unblocks pending I/O; an exception outside the
        // runner's filter resurfaces from await runner.
        stop.Cancel(); pipe.Dispose();
        await runner; stop.Dispose();
    }
}
