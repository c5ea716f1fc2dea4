using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MitaFen.UpdateCore;

/// <summary>
/// A program of the installation runs either from its own image or, in compatibility mode, from a
/// renamed copy of that image beside it (MitaFen.Overlay.exe gives MitaFen.Overlay.compat.exe). A
/// process started from such a copy is in compatibility mode, and the processes it starts inherit
/// the mode through VRDH_COMPATIBILITY.
/// </summary>
public static class ProcessLaunchMode
{
    private const string Marker = ".compat";
    internal const string Variable = "VRDH_COMPATIBILITY";

    static ProcessLaunchMode()
    {
        if (Compatibility) Environment.SetEnvironmentVariable(Variable, "1");
    }

    public static bool Compatibility { get; } =
        IsCompatibilityImage(Environment.ProcessPath) || Environment.GetEnvironmentVariable(Variable) == "1";

    /// <summary>
    /// The channel of the build this process runs from; it stays the same across updates.
    /// </summary>
    public static string ReleaseTag => UpdateJson.Installed(AppContext.BaseDirectory).Channel;

    public static bool IsCompatibilityImage(string? path) =>
        !string.IsNullOrEmpty(path) && Path.GetFileNameWithoutExtension(path).EndsWith(Marker, StringComparison.OrdinalIgnoreCase);

    internal static string CompatibilityImage(string path) => Path.Combine(Path.GetDirectoryName(path) ?? "",
        Path.GetFileNameWithoutExtension(path) + Marker + Path.GetExtension(path));

    /// <summary>
    /// The image to start for a program: its compatibility copy in compatibility mode when that
    /// copy exists, otherwise the program itself.
    /// </summary>
    public static string Executable(string path) =>
        Compatibility && File.Exists(CompatibilityImage(path)) ? CompatibilityImage(path) : path;

    /// <summary>
    /// The image to restart a program with after its files were replaced. In compatibility mode the
    /// copy is made again from the new image first, since an update replaces only the image itself.
    /// </summary>
    public static string RestartExecutable(string path)
    {
        if (!Compatibility) return path;
        var copy = CompatibilityImage(path);
        UpdatePaths.NoLinks(copy);
        File.Copy(path, copy, true);
        return copy;
    }

    /// <summary>
    /// The process names a program can run under, without extension.
    /// </summary>
    public static IEnumerable<string> ProcessNames(string name) => [name, name + Marker];

    /// <summary>
    /// True when a running image is the given program or its compatibility copy.
    /// </summary>
    public static bool Matches(string? image, string executable) =>
        !string.IsNullOrEmpty(image) && (Same(image, executable) || Same(image, CompatibilityImage(executable)));

    private static bool Same(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
}

internal static class ProcessIdentity
{
    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, char[] name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The full image path of a process, or null when it has exited or cannot be queried. On
    /// Windows the limited query right reads elevated processes too.
    /// </summary>
    public static string? Executable(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return process.MainModule?.FileName;
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }
        var handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == 0) return null;
        try
        {
            var name = new char[32768];
            var size = name.Length;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? new string(name, 0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
