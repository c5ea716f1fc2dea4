using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using App;
using MitaFen.Uac;

namespace Launcher;

/// <summary>
/// Client of the secure-desktop helper. While Active it asks the helper, over the pipe named by
/// UacProtocol.Pipe for this session and the primary instance's mutex name (the task parameters
/// the logon runtime is run with), for the primary display's frame, sending the queued
/// input with each request. Blocked follows the helper's Secure flag; Current keeps the last ready
/// frame with its pixels, and Version grows whenever new pixels arrive.
/// </summary>
internal sealed class FrameSyncService : IDisposable
{
    internal sealed record SecureFrame(UacFrame Frame, byte[] Pixels, long Version);

    private readonly string pipeName = UacProtocol.Pipe(Process.GetCurrentProcess().SessionId, Localization.UiStrings.SingleInstanceMutexName());
    private readonly ConcurrentQueue<UacInput> inputs = new();
    private readonly AutoResetEvent wake = new(false);
    private readonly CancellationTokenSource stop = new();
    private readonly Thread worker;
    private readonly Func<string> primaryDisplay;
    private volatile bool active = true;
    private volatile bool blocked;
    private volatile bool ready;
    private volatile SecureFrame? current;
    private volatile string? lastFailure;
    private double lastRequestMilliseconds;
    private long version;

    /// <summary>
    /// Windows Forms names the primary display unless primaryDisplay does, as where Windows Forms
    /// doesn't load.
    /// </summary>
    internal FrameSyncService(Func<string>? primaryDisplay = null)
    {
        this.primaryDisplay = primaryDisplay ?? (() => System.Windows.Forms.Screen.PrimaryScreen?.DeviceName ?? "");
        worker = new Thread(Run) { IsBackground = true, Name = "MitaFen secure desktop" };
        worker.Start();
    }

    /// <summary>
    /// Turning it off drops the secure state and any queued input.
    /// </summary>
    internal bool Active
    {
        get => active;
        set
        {
            if (active == value) return;
            active = value;
            wake.Set();
        }
    }

    internal bool Blocked => blocked;

    internal bool Ready => ready;

    internal SecureFrame? Current => current;

    internal string? LastFailure => lastFailure;

    internal double LastRequestMilliseconds => Volatile.Read(ref lastRequestMilliseconds);

    /// <summary>
    /// Queues one input for the secure desktop. It is refused unless the desktop is blocked and
    /// ready, the epoch is the current frame's, and fewer than 128 inputs wait, the most one
    /// request carries.
    /// </summary>
    internal bool EnqueueInput(uint type, int dx, int dy, uint flags, uint mouseData, ushort key, ushort scan, long? epoch)
    {
        if (!active || !blocked || !ready || epoch is null || current?.Frame.Epoch != epoch || inputs.Count >= 128) return false;
        inputs.Enqueue(new UacInput((int)type, (int)flags, key, dx, dy, (int)mouseData, scan));
        wake.Set();
        return true;
    }

    private void Run()
    {
        while (!stop.IsCancellationRequested)
        {
            if (!active)
            {
                Clear(null);
                wake.WaitOne(250);
                continue;
            }
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
                pipe.Connect(500);
                while (active && !stop.IsCancellationRequested)
                {
                    Exchange(pipe);
                    // A blocked desktop is polled at about 30 frames a second, otherwise four times
                    // a second; queued input wakes the loop at once.
                    wake.WaitOne(blocked ? 33 : 250);
                }
            }
            catch (Exception error) when (error is IOException or TimeoutException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException)
            {
                if (stop.IsCancellationRequested) break;
                Clear(error.Message);
                wake.WaitOne(1000);
            }
        }
        Clear(null);
    }

    private void Exchange(Stream pipe)
    {
        var batch = new System.Collections.Generic.List<UacInput>();
        while (batch.Count < 128 && inputs.TryDequeue(out var input)) batch.Add(input);
        var request = new UacRequest(primaryDisplay(), batch.ToArray());
        FrameProtocol.ValidateInputBatch(request);
        long started = Stopwatch.GetTimestamp();
        FrameProtocol.WriteFrameAsync(pipe, request, stop.Token).GetAwaiter().GetResult();
        var frame = FrameProtocol.ReadFrameAsync<UacFrame>(pipe, stop.Token).GetAwaiter().GetResult();
        FrameProtocol.ValidateFrameHeader(frame);
        // A ready frame without bytes repeats the previous pixels.
        byte[]? pixels = null;
        if (frame.Bytes > 0)
        {
            pixels = new byte[frame.Bytes];
            pipe.ReadExactly(pixels);
        }
        Volatile.Write(ref lastRequestMilliseconds, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        var previous = current;
        if (frame.Ready && (pixels is not null || previous is not null && previous.Frame.Epoch == frame.Epoch && previous.Frame.Width == frame.Width && previous.Frame.Height == frame.Height))
            current = new SecureFrame(frame, pixels ?? previous!.Pixels, pixels is null ? previous!.Version : Interlocked.Increment(ref version));
        ready = frame.Ready && current?.Frame.Epoch == frame.Epoch;
        blocked = frame.Secure;
        lastFailure = string.IsNullOrEmpty(frame.Error) ? null : frame.Error;
        // Input queued for a secure desktop that has closed is dropped.
        if (!frame.Secure) inputs.Clear();
    }

    private void Clear(string? failure)
    {
        blocked = false;
        ready = false;
        current = null;
        inputs.Clear();
        lastFailure = failure;
    }

    public void Dispose()
    {
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        wake.Set();
    }
}
