/*
 * Provides a per-process named-pipe shutdown handshake for updates. The constructor starts a
 * background loop that serves one client at a time on a pipe named after the current process id
 * and limited to the current user. Each connection reads a one-byte request, runs the shutdown
 * callback and writes the ShutdownReply as a 4-byte length prefix followed by JSON. RequestAsync
 * is the matching client, addressed by the target's pid. Dispose ends the loop by cancelling its
 * shared token.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace MitaFen.UpdateCore;

public sealed class UpdateShutdownServer : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;

    public static string PipeName(int pid) => $"MitaFen.Update.Shutdown.{pid}";

    public UpdateShutdownServer(Func<Task<ShutdownReply>> shutdown, Action? afterReply = null)
    {
        loop = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(
                        PipeName(Environment.ProcessId),
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(stop.Token);
                    var request = new byte[1];
                    await pipe.ReadExactlyAsync(request, stop.Token);
                    // Any byte other than 1 drops this connection without a reply, and the loop
                    // creates a fresh pipe.
                    if (request[0] is not 1) continue;
                    var reply = await shutdown();
                    var data = JsonSerializer.SerializeToUtf8Bytes(reply);
                    // The prefix uses BitConverter's native byte order, which RequestAsync reads
                    // back with BitConverter as well.
                    await pipe.WriteAsync(BitConverter.GetBytes(data.Length), stop.Token);
                    await pipe.WriteAsync(data, stop.Token);
                    await pipe.FlushAsync(stop.Token);
                    // afterReply runs only after the reply is flushed, so the client already holds
                    // its answer when it fires.
                    if (reply.Ok) afterReply?.Invoke();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other failures, such as a client disconnecting mid-exchange, pause 250 ms
                    // before the pipe is recreated.
                    if (!stop.IsCancellationRequested) await Task.Delay(250, stop.Token).ConfigureAwait(false);
                }
            }
        });
    }

    public static async Task<ShutdownReply> RequestAsync(int pid, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 3-minute bound covers the whole exchange, including the time the server's shutdown
        // callback takes before replying.
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        using var pipe = new NamedPipeClientStream(".", PipeName(pid), PipeDirection.InOut, PipeOptions.Asynchronous);
        // Connecting gives up after 3000 ms if no server instance is listening for that pid.
        await pipe.ConnectAsync(3000, timeout.Token);
        await pipe.WriteAsync(new byte[] { 1 }, timeout.Token);
        var prefix = new byte[4];
        await pipe.ReadExactlyAsync(prefix, timeout.Token);
        var length = BitConverter.ToInt32(prefix);
        // A prefix outside 1 to 65,536 bytes is rejected before any buffer is allocated.
        if (length is < 1 or > 65_536) throw new InvalidDataException("更新退出回复无效。");
        var data = new byte[length];
        await pipe.ReadExactlyAsync(data, timeout.Token);
        // A JSON null deserializes to a failed reply instead of returning null.
        return JsonSerializer.Deserialize<ShutdownReply>(data) ?? new(false, "未收到退出确认。");
    }

    /// <summary>
    /// Only cancels; the loop stops when its pending await observes the token.
    /// </summary>
    public void Dispose() => stop.Cancel();
}
