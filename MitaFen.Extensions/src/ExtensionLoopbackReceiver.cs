/*
 * Relays UDP datagrams to a sandboxed process over a named pipe. A background loop opens a pipe
 * restricted to the sandbox's SID and passes the connecting process to the sandbox for validation.
 * It then binds a loopback UDP socket on a free port and writes that port to the client. Each
 * loopback datagram is forwarded as source port, length and payload until the client disconnects
 * or disposal cancels, and the loop then waits for the next client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MitaFen.Extensions;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ExtensionLoopbackReceiver : IAsyncDisposable
{
    internal string PipeName { get; } = "MitaFen.LoopbackReceiver." + Guid.NewGuid().ToString("N");
    readonly ExtensionSandbox sandbox; readonly CancellationTokenSource stop = new(); readonly Task runner;
    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);
    internal ExtensionLoopbackReceiver(ExtensionSandbox sandbox) { this.sandbox = sandbox; runner = Task.Run(Run); }
    async Task Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A new pipe instance per iteration serves one client, and using disposes it
                // before the next connection is awaited.
                using var pipe = ExtensionProcess.BridgePipe(PipeName, sandbox.Sid);
                await pipe.WaitForConnectionAsync(stop.Token);
                // If the client's process id cannot be read, the connection is dropped and the
                // loop waits again.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) continue;
                using var client = Process.GetProcessById((int)pid); sandbox.Validate(client);
                // Port 0 lets the OS choose a free loopback port.
                using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); socket.Client.ReceiveBufferSize = 262144;
                // The port goes out as a 4-byte int in machine byte order, the first data the
                // client receives.
                await pipe.WriteAsync(BitConverter.GetBytes(((IPEndPoint)socket.Client.LocalEndPoint!).Port), stop.Token);
                using var connection = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // Any completion of this one-byte read, data or end of stream, is treated as the
                // client leaving.
                var disconnected = pipe.ReadAsync(new byte[1], connection.Token).AsTask();
                try
                {
                    while (!connection.IsCancellationRequested)
                    {
                        var receive = socket.ReceiveAsync(connection.Token).AsTask();
                        if (await Task.WhenAny(receive, disconnected) == disconnected) break;
                        var packet = await receive;
                        // Datagrams from non-loopback senders are dropped.
                        if (!IPAddress.IsLoopback(packet.RemoteEndPoint.Address)) continue;
                        // Each frame is the sender's port and the payload length as 4-byte ints,
                        // followed by the payload bytes.
                        await pipe.WriteAsync(BitConverter.GetBytes(packet.RemoteEndPoint.Port), connection.Token);
                        await pipe.WriteAsync(BitConverter.GetBytes(packet.Buffer.Length), connection.Token);
                        await pipe.WriteAsync(packet.Buffer, connection.Token);
                    }
                }
                finally { connection.Cancel(); }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or SocketException or System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException) { }
        }
    }
    public async ValueTask DisposeAsync()
    { stop.Cancel(); await runner; stop.Dispose(); }
}
