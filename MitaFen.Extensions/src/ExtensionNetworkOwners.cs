/*
 * Finds which processes own chosen local IPv4 UDP ports, and runs a background task from
 * construction until disposal. Read sizes the owner table, fetches it in up to three attempts,
 * filters the rows by port and address, and adds each owner's start time. DisposeAsync cancels the
 * stop token and awaits that task.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MitaFen.Extensions;

/// <summary>
/// Serves Microsoft's read-only UDP owner table over a process-scoped pipe. The pipe name
/// grants nothing because the connected client's process identity is checked before data is sent.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class ExtensionNetworkOwners : IAsyncDisposable
{
    private readonly ExtensionSandbox sandbox;
    private readonly Task runner;
    internal string PipeName { get; } = "MitaFen.NetworkOwners." + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource stop = new();

    internal ExtensionNetworkOwners(ExtensionSandbox sandbox)
    {
        this.sandbox = sandbox;
        runner = Task.Run(Run);
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool sorted,
        uint family, int kind, uint reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);

    internal static Owner[] Read(int[] ports)
    {
        var size = 0;
        // A null buffer asks only for the size; family 2 is IPv4, kind 1 adds the owning pids, and
        // 122 means the buffer is too small.
        var code = GetExtendedUdpTable(IntPtr.Zero, ref size, false, 2, 1, 0);
        // Fewer than 4 bytes leaves no room for the row count, and more than 16 MiB is refused.
        if (code != 122 || size is < 4 or > 16 * 1024 * 1024)
        {
            throw new IOException("network_owner_table_unavailable");
        }
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var pointer = Marshal.AllocHGlobal(size);
            try
            {
                var received = size;
                code = GetExtendedUdpTable(pointer, ref size, false, 2, 1, 0);
                // The table grew between calls, so size now holds the new need; finally frees this
                // buffer and the next attempt allocates again.
                if (code == 122)
                {
                    continue;
                }
                if (code != 0)
                {
                    throw new IOException("network_owner_table_unavailable");
                }
                var rows = Marshal.ReadInt32(pointer);
                // Rows are 12 bytes each after the 4-byte count, so the count is checked against
                // the allocated length kept in received.
                if (rows < 0 || rows > (received - 4) / 12)
                {
                    throw new IOException("network_owner_table_invalid");
                }
                var owners = new Dictionary<int, int>();
                for (var i = 0; i < rows; i++)
                {
                    var row = pointer + 4 + i * 12;
                    var address = (uint)Marshal.ReadInt32(row);
                    var raw = Marshal.ReadInt32(row, 4);
                    // Swaps the network-order port bytes: for 5353, raw is 0xE914 and the swap
                    // gives 0x14E9.
                    var network = ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);
                    var process = Marshal.ReadInt32(row, 8);
                    // Keeps only the wildcard address 0 and 127.x.x.x loopback addresses, because
                    // the first octet is the low byte.
                    if (!ports.Contains(network) || (address != 0 && (address & 0xff) != 127))
                    {
                        continue;
                    }
                    // Two different pids on one port give 0, and later rows keep that 0.
                    owners[network] = owners.TryGetValue(network, out var otherPid) && otherPid != process
                        ? 0 : process;
                }
                var result = new List<Owner>();
                // Drops the ambiguous ports and any pid of 4 or below.
                foreach (var row in owners.Where(row => row.Value > 4))
                {
                    try
                    {
                        // Processes that have exited or cannot be inspected are skipped, so one of
                        // them does not fail the whole read.
                        using var process = Process.GetProcessById(row.Value);
                        // The UTC start time tells this process apart from a later one that reuses
                        // its pid.
                        result.Add(new Owner(row.Key, row.Value, process.StartTime.ToUniversalTime().Ticks));
                    }
                    catch (Exception exception) when (exception is Win32Exception or ArgumentException or InvalidOperationException)
                    {
                    }
                }
                return [.. result];
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
        throw new IOException("network_owner_table_changed");
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // Awaiting the runner first keeps stop alive until the task ends.
        await runner;
        stop.Dispose();
    }

    internal sealed record Owner(int Port, int Pid, long Started);
}
