/*
 * Creates a named EventWaitHandle and, only when the process is an administrator, applies the
 * mandatory label taken from an SDDL string in UiStrings to it. The string is parsed into a native
 * security descriptor with advapi32. Only its label part is written to the event, and the native
 * buffer is freed on every path.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using App.Controls;
using Localization;

namespace Launcher;

internal static class EventHandleFactory
{
    /// <summary>
    /// Revision value required by the SDDL parser.
    /// </summary>
    private const uint SddlRevision1 = 1;
    /// <summary>
    /// LABEL_SECURITY_INFORMATION: only the descriptor's integrity label is applied, and its owner,
    /// group and DACL are left as they are.
    /// </summary>
    private const uint LabelSecurityInformation = 0x10;

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptor", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string stringSecurityDescriptor,
        uint revision,
        out nint securityDescriptor,
        out uint securityDescriptorSize);

    [DllImport("advapi32.dll", EntryPoint = "SetKernelObjectSecurity", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(
        SafeWaitHandle handle,
        uint securityInformation,
        nint securityDescriptor);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint memory);

    internal static EventWaitHandle CreateEvent(bool initialState, EventResetMode mode, string name)
    {
        // If an event with this name already exists, the constructor opens that event, and
        // initialState and mode do not change it.
        EventWaitHandle handle = new(initialState, mode, name);
        if (!ElevationHelper.IsAdministrator)
        {
            return handle;
        }

        nint descriptor = IntPtr.Zero;
        try
        {
            // A descriptor string that can't be parsed leaves the event's default security.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                    UiStrings.EventSecurityDescriptor(),
                    SddlRevision1,
                    out descriptor,
                    out _))
            {
                return handle;
            }

            // A failed apply throws with the Win32 error code; the catch then disposes the handle
            // before rethrowing.
            if (!SetKernelObjectSecurity(handle.SafeWaitHandle, LabelSecurityInformation, descriptor))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return handle;
        }
        catch
        {
            // A label that can't be applied disposes the handle, so a caller never receives an
            // event whose parsed label was refused.
            handle.Dispose();
            throw;
        }
        finally
        {
            // The parser allocates the descriptor, so it has to be released with LocalFree, and
            // that happens on the early return as well.
            if (descriptor != IntPtr.Zero)
            {
                LocalFree(descriptor);
            }
        }
    }
}
