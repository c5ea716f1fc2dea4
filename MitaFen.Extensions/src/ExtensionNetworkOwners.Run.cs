using System.Diagnostics;
using System.IO;

namespace MitaFen.Extensions;

internal sealed partial class ExtensionNetworkOwners
{
    /// <summary>
    /// Serves one sandboxed client at a time. Each request is a 4-byte count of 1 to 64 followed
    /// by that many 4-byte ports; the reply is a 4-byte owner count followed by port, pid (4 bytes
    /// each) and start time ticks (8 bytes) per owner, all in native byte order. A bad request or
    /// the client closing ends the session, and a new pipe is built.
    /// </summary>
    private async Task Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = ExtensionProcess.BridgePipe(PipeName, sandbox.Sid);
                await pipe.WaitForConnectionAsync(stop.Token);
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid)) continue;
                using (var client = Process.GetProcessById((int)pid)) sandbox.Validate(client);
                var header = new byte[4];
                while (await pipe.ReadAtLeastAsync(header, 4, false, stop.Token) == 4)
                {
                    var count = BitConverter.ToInt32(header);
                    if (count is < 1 or > 64) break;
                    var body = new byte[count * 4];
                    await pipe.ReadExactlyAsync(body, stop.Token);
                    var ports = Enumerable.Range(0, count).Select(i => BitConverter.ToInt32(body, i * 4)).ToArray();
                    if (ports.Any(port => port is < 1 or > 65535)) break;
                    var owners = Read(ports);
                    var reply = new byte[4 + owners.Length * 16];
                    BitConverter.TryWriteBytes(reply, owners.Length);
                    for (var i = 0; i < owners.Length; i++)
                    {
                        var row = reply.AsSpan(4 + i * 16);
                        BitConverter.TryWriteBytes(row, owners[i].Port);
                        BitConverter.TryWriteBytes(row[4..], owners[i].Pid);
                        BitConverter.TryWriteBytes(row[8..], owners[i].Started);
                    }
                    await pipe.WriteAsync(reply, stop.Token);
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { }
        }
    }
}
