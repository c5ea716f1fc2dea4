using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MitaFen.Extensions;

internal sealed partial class ExtensionLoopbackHttp
{
    /// <summary>
    /// Relays one sandboxed client at a time to a loopback TCP port it cannot reach itself. The
    /// client sends the port as a 4-byte integer in native byte order; after that the bytes pass
    /// unchanged both ways until either side closes. A new pipe is built for every session.
    /// </summary>
    async Task Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = ExtensionProcess.BridgePipe(PipeName, sandbox.Sid);
                await pipe.WaitForConnectionAsync(stop.Token);
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) continue;
                // The client must pass sandbox validation before any connection is made.
                using (var client = Process.GetProcessById((int)pid)) sandbox.Validate(client);
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header, stop.Token);
                var port = BitConverter.ToInt32(header);
                if (port is < 1 or > 65535) continue;
                using var socket = new TcpClient(AddressFamily.InterNetwork);
                await socket.ConnectAsync(IPAddress.Loopback, port, stop.Token);
                using var network = socket.GetStream();
                using var connection = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                var upload = Copy(pipe, network, connection.Token);
                var download = Copy(network, pipe, connection.Token);
                // Whichever direction ends first ends the session.
                await Task.WhenAny(upload, download);
                connection.Cancel();
                await Task.WhenAll(upload, download);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or SocketException or System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { }
        }
    }

    static async Task Copy(Stream from, Stream to, CancellationToken ct)
    {
        try { await from.CopyToAsync(to, ct); }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException) { }
    }
}
