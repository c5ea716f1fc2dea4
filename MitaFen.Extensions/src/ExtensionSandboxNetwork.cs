/*
 * Reads the system's AppContainer loopback exemption list through FirewallAPI, and changes one
 * SID's entry by running CheckNetIsolation.exe, which may ask for elevation. SetAsync reads the
 * list, returns early if nothing needs to change, runs the tool, then reads the list again to
 * check the result. ChangeAsync wraps SetAsync around a caller-supplied commit step and restores
 * the earlier exemption if either step throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace MitaFen.Extensions;

// Grants or revokes the loopback exemption of one AppContainer SID through CheckNetIsolation.
[SupportedOSPlatform("windows")]
internal static class ExtensionSandboxNetwork
{
    internal static async Task ChangeAsync(
        SecurityIdentifier sid,
        bool granted,
        Func<Task> commit,
        CancellationToken ct)
    {
        // The exemption state is captured before any change, so the rollback restores what was
        // actually there rather than the opposite of the request.
        bool previous = Read().Contains(sid.Value);
        try
        {
            await SetAsync(sid, granted, ct);
            // The commit runs only after the exemption has been applied and verified, so both
            // outcomes fall under the same rollback.
            await commit();
        }
        catch (Exception commitError)
        {
            try
            {
                // CancellationToken.None lets the rollback run even when the caller's token has
                // already been cancelled.
                await SetAsync(sid, previous, CancellationToken.None);
            }
            catch (Exception rollbackError)
            {
                // If the rollback also fails, both errors are reported together, because the
                // exemption may now be left in either state.
                throw new AggregateException("network_permission_rollback_failed", commitError, rollbackError);
            }
            throw;
        }
    }

    internal static HashSet<string> Read()
    {
        uint result = NetworkIsolationGetAppContainerConfig(out uint count, out IntPtr entries);
        if (result != 0) throw new Win32Exception((int)result);
        HashSet<string> sids = new(StringComparer.Ordinal);
        try
        {
            for (uint index = 0; index < count; index++)
            {
                // Entries form a contiguous array. On 64-bit each entry takes 16 bytes (an 8-byte
                // pointer, a 4-byte uint and 4 bytes of padding), so index 2 starts at offset 32.
                IntPtr item = entries + (int)index * Marshal.SizeOf<SidAndAttributes>();
                SidAndAttributes entry = Marshal.PtrToStructure<SidAndAttributes>(item);
                sids.Add(new SecurityIdentifier(entry.Sid).Value);
            }
        }
        finally
        {
            // The finally block frees each SID buffer and then the array itself, so the memory is
            // released even if parsing a SID throws.
            for (uint index = 0; index < count; index++)
            {
                IntPtr item = entries + (int)index * Marshal.SizeOf<SidAndAttributes>();
                SidAndAttributes entry = Marshal.PtrToStructure<SidAndAttributes>(item);
                HeapFree(GetProcessHeap(), 0, entry.Sid);
            }
            HeapFree(GetProcessHeap(), 0, entries);
        }
        return sids;
    }

    internal static async Task SetAsync(SecurityIdentifier sid, bool granted, CancellationToken ct)
    {
        HashSet<string> before = Read();
        // The call returns early when the exemption already matches the request, so no process is
        // started and no elevation prompt appears.
        if (before.Contains(sid.Value) == granted) return;
        ct.ThrowIfCancellationRequested();
        string path = Path.Combine(Environment.SystemDirectory, "CheckNetIsolation.exe");
        ProcessStartInfo info = new(
            path,
            "LoopbackExempt " + (granted ? "-a" : "-d") + " -p=" + sid.Value)
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // When not elevated, the "runas" verb asks Windows for elevation; the verb takes effect
        // only because UseShellExecute is true.
        if (!ExtensionService.IsElevated()) info.Verb = "runas";
        using Process process = Process.Start(info)
            ?? throw new IOException("network_permission_process_failed");
        await process.WaitForExitAsync();
        // The tool's result is confirmed by reading the list again, not only by its exit code.
        HashSet<string> after = Read();
        if (process.ExitCode != 0 || after.Contains(sid.Value) != granted)
            throw new IOException("network_permission_not_applied");
        // Any SID that was exempt before, other than the target, must still be present afterwards.
        if (before.Where(s => s != sid.Value).Any(s => !after.Contains(s)))
            throw new IOException("network_permission_unrelated_entry_changed");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    [DllImport("FirewallAPI.dll")]
    private static extern uint NetworkIsolationGetAppContainerConfig(out uint count, out IntPtr entries);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetProcessHeap();

    [DllImport("kernel32.dll")]
    private static extern bool HeapFree(IntPtr heap, uint flags, IntPtr value);
}
