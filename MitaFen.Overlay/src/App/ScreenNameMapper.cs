using System.Runtime.InteropServices;

namespace App;

/// <summary>
/// Reads a display's current refresh rate from its GDI device name (\\.\DISPLAY1). Windows carry
/// the rate of the screen that holds them.
/// </summary>
internal static class ScreenNameMapper
{
    private const int CurrentSettings = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsW")]
    private static extern bool EnumDisplaySettings(string deviceName, int mode, ref DeviceMode settings);

    /// <summary>
    /// The rate in hertz, or 60 when the display is unknown or reports 0 or 1 (the hardware
    /// default).
    /// </summary>
    internal static double GetScale(string deviceName)
    {
        var settings = new DeviceMode { Size = (ushort)Marshal.SizeOf<DeviceMode>() };
        return EnumDisplaySettings(deviceName, CurrentSettings, ref settings) && settings.DisplayFrequency > 1
            ? settings.DisplayFrequency
            : 60;
    }

    internal static double Normalize(string deviceName) => GetScale(deviceName);
}

/// <summary>
/// A display's id that stays the same when Windows renumbers its GDI names: the device interface
/// path of the monitor attached to it.
/// </summary>
internal static class ReorderRegion
{
    private const uint GetDeviceInterfaceName = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
    private static extern bool EnumDisplayDevices(string device, uint index, ref DisplayDevice info, uint flags);

    /// <summary>
    /// Falls back to the GDI name when no monitor is reported for the display.
    /// </summary>
    internal static string GetDisplayName(string deviceName)
    {
        var monitor = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        return EnumDisplayDevices(deviceName, 0, ref monitor, GetDeviceInterfaceName) && !string.IsNullOrEmpty(monitor.DeviceId)
            ? "display:" + monitor.DeviceId
            : "display:" + deviceName;
    }
}
