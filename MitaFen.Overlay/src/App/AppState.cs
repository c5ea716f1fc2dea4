/*
 * Asks the system once for a borderless graphics capture capability, applies it to each capture
 * session through a COM interface taken from the session, and looks up HDR state and a white level
 * for the display showing a capture source. RequestAccess stores a single task in a static field,
 * so later calls reuse it; any failure becomes an already completed denied task, with a message in
 * Status. IsCaptureAllowed calls RequestAccess itself, returns false until that task has finished,
 * then calls SetEnabled(false) on the session and returns true. QueryForWindow walks the active
 * display paths and returns an unknown default whenever a query fails.
 */
using Vortice.Direct3D11;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;
using System.Runtime.InteropServices;

namespace App;

/// <summary>
/// Requests the borderless graphics capture capability and applies it to capture sessions.
/// Any failure is recorded in <see cref="Status"/> and treated as denied.
/// </summary>
internal static class CaptureAccess
{
    /// <summary>
    /// Assigned only by RequestAccess and never cleared; once it is non-null, later RequestAccess
    /// calls return at once.
    /// </summary>
    private static Task<AppCapabilityAccessStatus>? request;
    /// <summary>
    /// Result of the metadata presence check; when false, IsCaptureAllowed returns true without
    /// touching the session.
    /// </summary>
    private static bool supported;
    internal static string Status { get; private set; } = "not requested";

    /// <summary>
    /// The string created by WindowsCreateString must be freed with WindowsDeleteString, which the
    /// outermost finally block in RequestAccess does.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string source, int length, out nint hstring);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint hstring, in Guid iid, out nint factory);

    /// <summary>
    /// Calls go through vtable slots in declaration order after IUnknown, so the first three
    /// members only fill the slots that come before GetItem; reordering them would call a different
    /// native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("743ED370-06EC-5040-A58A-901F0F757095")]
    private interface IActivationFactory
    {
        void GetRuntimeHandles(out uint count, out nint iids);
        void GetHandle(out nint name);
        void GetCount(out int level);
        nint GetItem(int capabilityKind);
    }

    /// <summary>
    /// Same slot layout as above: GetEnabled and SetEnabled sit in the fourth and fifth slots after
    /// IUnknown.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("F2CDD966-22AE-5EA1-9596-3A289344C3BE")]
    private interface ICaptureAccess
    {
        void GetRuntimeHandles(out uint count, out nint iids);
        void GetHandle(out nint name);
        void GetCount(out int level);
        [return: MarshalAs(UnmanagedType.U1)] bool GetEnabled();
        void SetEnabled([MarshalAs(UnmanagedType.U1)] bool value);
    }

    /// <summary>
    /// Runs its body at most once: the success path, the unsupported branch and the catch all set
    /// request. The nested finally blocks release native handles in reverse order of acquisition:
    /// the async pointer after it is wrapped, then the factory object, the factory pointer and the
    /// string.
    /// </summary>
    internal static void RequestAccess()
    {
        if (request is not null) return;
        try
        {
            // When this check reports false, the request is completed at once as denied, so
            // callers never wait on it.
            supported = Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                "MitaFen.Overlay.BorderlessCapability",
                "IsBorderRequired");
            if (!supported)
            {
                Status = "WindowsCapabilityAccess missing";
                request = Task.FromResult(AppCapabilityAccessStatus.DeniedBySystem);
                return;
            }
            var id = "windows.graphicsCaptureBorderless";
            // ThrowExceptionForHR turns a failing HRESULT into an exception, which the catch below
            // records in Status.
            Marshal.ThrowExceptionForHR(WindowsCreateString(id, id.Length, out var text));
            try
            {
                var iid = typeof(IActivationFactory).GUID;
                Marshal.ThrowExceptionForHR(RoGetActivationFactory(text, in iid, out var factory));
                try
                {
                    var statics = (IActivationFactory)Marshal.GetObjectForIUnknown(factory);
                    try
                    {
                        // GetItem(0) returns a raw async-operation pointer, which is wrapped and
                        // turned into the stored Task before the finally releases the pointer
                        // obtained here.
                        var async = statics.GetItem(0);
                        try { request = MarshalInterface<IAsyncOperation<AppCapabilityAccessStatus>>.FromAbi(async).AsTask(); }
                        finally { Marshal.Release(async); }
                    }
                    finally { Marshal.ReleaseComObject(statics); }
                }
                finally { Marshal.Release(factory); }
            }
            finally { WindowsDeleteString(text); }
        }
        catch (Exception e)
        {
            // Any exception leaves request set to a denied result, so the native lookup is not
            // retried on later calls.
            Status = "error: " + e.Message;
            request = Task.FromResult(AppCapabilityAccessStatus.DeniedBySystem);
        }
    }

    /// <summary>Turns off the capture border once the capability request has completed; false while it is still pending.</summary>
    internal static bool IsCaptureAllowed(GraphicsCaptureSession session)
    {
        RequestAccess();
        var pending = request;
        // Returns false while the request is still running; a later call returns true once it
        // completes.
        if (pending is null || !pending.IsCompleted) return false;
        try
        {
            // Every path past the pending check returns true, including the unsupported, faulted
            // and cancelled cases; only Status tells them apart.
            if (!supported) return true;
            if (request!.IsFaulted) { Status = "error: " + request.Exception?.GetBaseException().Message; return true; }
            if (request.IsCanceled) { Status = "cancelled"; return true; }
            Status = request.Result.ToString();
            // GetEnabled is read back after the write, so Status shows what the session reports,
            // for example "Allowed required=False".
            var contract = session.As<ICaptureAccess>();
            contract.SetEnabled(false);
            Status += " required=" + contract.GetEnabled().ToString();
            DesktopCapture.Trace?.Invoke("borderless capability " + Status);
        }
        catch (Exception e)
        {
            // Failures while applying the setting go to Status and the trace hook, but the method
            // still returns true.
            Status = "error: " + e.Message;
            DesktopCapture.Trace?.Invoke(Status);
        }
        return true;
    }
}

/// <summary>Authoritative state of the display owning a capture window/output.</summary>
internal readonly record struct DisplayColorInfo(bool Hdr, float WhiteScale, bool Known)
{
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);
    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] byte[] paths, ref uint modeCount, [Out] byte[] modes, nint currentTopology);
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo([In, Out] byte[] info);
    [DllImport("user32.dll")]
    internal static extern nint MonitorFromPoint(System.Drawing.Point point, uint flags);

    /// <summary>
    /// Uses the screen holding the window as the device name, or the source's Id for non-window
    /// sources, then scans the active paths for a source whose device name matches it
    /// case-insensitively. Any failing size or path query, any thrown exception, or no match
    /// returns Known=false with scale 1.
    /// </summary>
    internal static DisplayColorInfo QueryForWindow(CaptureSource identity)
    {
        try
        {
            string device = identity.IsWindow
                ? System.Windows.Forms.Screen.FromHandle(identity.Window).DeviceName
                : identity.Id;
            if (GetDisplayConfigBufferSizes(2, out uint pathCount, out uint modeCount) != 0)
                return new(false, 1f, false);
            // Each path record is taken as 72 bytes and each mode record as 64; checked makes an
            // oversized count throw, and the empty catch turns that into the unknown result.
            byte[] paths = new byte[checked((int)pathCount * 72)], modes = new byte[checked((int)modeCount * 64)];
            if (QueryDisplayConfig(2, ref pathCount, paths, ref modeCount, modes, 0) != 0)
                return new(false, 1f, false);
            for (int i = 0; i < pathCount; i++)
            {
                // The reply's device name is read as UTF-16 from offset 20 for 64 bytes (32
                // characters), with trailing nulls trimmed before the comparison.
                byte[] source = Packet(1, 84, false, paths, i);
                if (DisplayConfigGetDeviceInfo(source) != 0 ||
                    !string.Equals(System.Text.Encoding.Unicode.GetString(source, 20, 64).TrimEnd('\0'), device,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                byte[] color = Packet(9, 32, true, paths, i);
                // A failing color query on the matched path ends the search with the unknown
                // result rather than trying other paths.
                if (DisplayConfigGetDeviceInfo(color) != 0) return new(false, 1f, false);
                bool hdr = (BitConverter.ToUInt32(color, 20) & 2) != 0;
                byte[] level = Packet(11, 24, true, paths, i);
                // The level at offset 20 is divided by 1000 and clamped to 1..20: 3000 gives 3,
                // 500 gives 1 and 25000 gives 20. A failed level query falls back to 1 while HDR
                // and Known keep their values.
                float scale = DisplayConfigGetDeviceInfo(level) == 0
                    ? Math.Clamp(BitConverter.ToUInt32(level, 20) / 1000f, 1f, 20f) : 1f;
                // The white scale is kept only for HDR; an SDR display reports 1 whatever the
                // level query returned.
                return new(hdr, hdr ? scale : 1f, true);
            }
        }
        catch { }
        return new(false, 1f, false);
    }

    /// <summary>
    /// Writes type at offset 0 and total size at offset 4, then copies 12 bytes from path record
    /// index into offset 8; color moves the copy 20 bytes into the record. For index 2 with color
    /// true, bytes 164 to 175 of paths are copied.
    /// </summary>
    private static byte[] Packet(int type, int size, bool color, byte[] paths, int index)
    {
        byte[] packet = new byte[size];
        BitConverter.GetBytes(type).CopyTo(packet, 0);
        BitConverter.GetBytes(size).CopyTo(packet, 4);
        Array.Copy(paths, index * 72 + (color ? 20 : 0), packet, 8, 12);
        return packet;
    }
}
