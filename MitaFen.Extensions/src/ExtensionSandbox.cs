using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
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
    /// <summary>
    /// ERROR_ALREADY_EXISTS as an HRESULT, returned when a profile with this name already exists.
    /// </summary>
    private const int AlreadyExists = unchecked((int)0x800700B7);
    private const uint ExtendedStartupInfoPresent = 0x00080000, CreateNoWindow = 0x08000000;
    /// <summary>
    /// PROC_THREAD_ATTRIBUTE_SECURITY_CAPABILITIES.
    /// </summary>
    private static readonly IntPtr SecurityCapabilitiesAttribute = 0x00020009;

    internal SecurityIdentifier Sid { get; }

    internal ExtensionSandbox(SecurityIdentifier sid) => Sid = sid;

    /// <summary>
    /// The container of one package, made on first use; the given folders (the package and the
    /// worker's own) are opened to it for reading and running. A folder whose access list this
    /// user may not change (under Program Files, which containers may read already) is left.
    /// </summary>
    internal static ExtensionSandbox ForPackage(string id, params string[] folders)
    {
        // The name depends only on id, so every call for one package reaches the same container
        // and SID.
        var name = "MitaFen.Extension." + id;
        var result = CreateAppContainerProfile(name, name, name, IntPtr.Zero, 0, out var pointer);
        // A profile made earlier is reused; its SID is derived from the same name.
        if (result == AlreadyExists) result = DeriveAppContainerSidFromAppContainerName(name, out pointer);
        if (result != 0) throw new Win32Exception(result);
        SecurityIdentifier sid;
        // The SID is copied into a managed object, so the native one can be freed at once.
        try { sid = new SecurityIdentifier(pointer); }
        finally { FreeSid(pointer); }
        foreach (var folder in folders)
        {
            var directory = new DirectoryInfo(folder);
            var security = directory.GetAccessControl();
            // Inherited by files and subfolders, so content added later is readable too.
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            try { directory.SetAccessControl(security); }
            catch (UnauthorizedAccessException) { }
        }
        return new(sid);
    }

    /// <summary>
    /// Starts the command of info inside the container, with no redirected streams.
    /// </summary>
    internal Process Start(ProcessStartInfo info)
    {
        var sid = new byte[Sid.BinaryLength];
        Sid.GetBinaryForm(sid, 0);
        // Pinned so the address stored in SecurityCapabilities stays valid until CreateProcessW
        // has used it.
        var pinned = GCHandle.Alloc(sid, GCHandleType.Pinned);
        var size = IntPtr.Zero;
        // This call only reports the size the list needs; its failure is expected and ignored.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var list = Marshal.AllocHGlobal(size);
        var capabilities = Marshal.AllocHGlobal(Marshal.SizeOf<SecurityCapabilities>());
        try
        {
            if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            Marshal.StructureToPtr(new SecurityCapabilities { AppContainerSid = pinned.AddrOfPinnedObject() }, capabilities, false);
            if (!UpdateProcThreadAttribute(list, 0, SecurityCapabilitiesAttribute, capabilities, Marshal.SizeOf<SecurityCapabilities>(), IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var startup = new StartupInfoEx { AttributeList = list };
            // With EXTENDED_STARTUPINFO_PRESENT the size must be that of the extended structure.
            startup.StartupInfo.Size = Marshal.SizeOf<StartupInfoEx>();
            // Every part is quoted and inner quotes escaped: C:\w.exe with the argument x y
            // becomes "C:\w.exe" "x y". A StringBuilder is used because CreateProcessW may write
            // into the command buffer.
            var command = new StringBuilder(string.Join(" ", new[] { info.FileName }.Concat(info.ArgumentList).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")));
            // No handles are inherited and the environment is the caller's; the process gets the
            // container token from the attribute list.
            if (!CreateProcessW(null, command, IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent | CreateNoWindow, IntPtr.Zero, info.WorkingDirectory, ref startup, out var created))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            CloseHandle(created.Thread);
            // The native process handle is closed either way; the caller works through the
            // returned Process.
            try { return Process.GetProcessById(created.ProcessId); }
            finally { CloseHandle(created.Process); }
        }
        finally
        {
            // The list is deleted before its memory is freed.
            DeleteProcThreadAttributeList(list);
            Marshal.FreeHGlobal(list);
            Marshal.FreeHGlobal(capabilities);
            pinned.Free();
        }
    }

    /// <summary>
    /// Throws UnauthorizedAccessException unless the process token carries this container's SID;
    /// a process outside any AppContainer has none.
    /// </summary>
    internal void Validate(Process process)
    {
        // An exited process is refused outright.
        if (process.HasExited) throw new UnauthorizedAccessException("sandbox_process_exited");
        if (!OpenProcessToken(process.SafeHandle, TokenQuery, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            // This call only reports the buffer length; a length of zero or less means the token
            // could not be queried.
            GetTokenInformation(token, TokenAppContainerSid, IntPtr.Zero, 0, out var length);
            if (length <= 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenAppContainerSid, buffer, length, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // TOKEN_APPCONTAINER_INFORMATION holds a single SID pointer, null outside a container.
                var sid = Marshal.ReadIntPtr(buffer);
                // SIDs are compared by value, not by pointer.
                if (sid == IntPtr.Zero || new SecurityIdentifier(sid) != Sid) throw new UnauthorizedAccessException("sandbox_mismatch");
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    /// <summary>
    /// Field order follows SECURITY_CAPABILITIES.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityCapabilities
    {
        public IntPtr AppContainerSid, Capabilities;
        public uint CapabilityCount, Reserved;
    }

    /// <summary>
    /// Field order follows STARTUPINFOW; the strings marshal as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, Columns, Rows, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public IntPtr Reserved2, Input, Output, Error;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateAppContainerProfile(string name, string displayName, string description, IntPtr capabilities, uint count, out IntPtr sid);

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int DeriveAppContainerSidFromAppContainerName(string name, out IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr FreeSid(IntPtr sid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes,
        bool inherit, uint flags, IntPtr environment, string? directory, ref StartupInfoEx startup, out ProcessInformation created);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returned);
}
