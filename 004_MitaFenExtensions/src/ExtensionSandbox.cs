using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace MitaFen.Extensions;

/// <summary>
/// The AppContainer an extension's processes run in. Host relays serve a pipe client only after
/// Validate has confirmed that the client process runs in this container.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ExtensionSandbox
{
    private const uint TokenQuery = 0x0008;
    private const int TokenAppContainerSid = 31;

    internal SecurityIdentifier Sid { get; }

    internal ExtensionSandbox(SecurityIdentifier sid) => Sid = sid;

    /// <summary>
    /// Throws UnauthorizedAccessException unless the process token carries this container's SID;
    /// a process outside any AppContainer has none.
    /// </summary>
    internal void Validate(Process process)
    {
        if (process.HasExited) throw new UnauthorizedAccessException("sandbox_process_exited");
        if (!OpenProcessToken(process.SafeHandle, TokenQuery, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            GetTokenInformation(token, TokenAppContainerSid, IntPtr.Zero, 0, out var length);
            if (length <= 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenAppContainerSid, buffer, length, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // TOKEN_APPCONTAINER_INFORMATION holds a single SID pointer, null outside a container.
                var sid = Marshal.ReadIntPtr(buffer);
                if (sid == IntPtr.Zero || new SecurityIdentifier(sid) != Sid) throw new UnauthorizedAccessException("sandbox_mismatch");
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returned);
}
