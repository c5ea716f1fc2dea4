/*
 * Wraps Win32 and DWM calls to enumerate, describe, validate and restore top-level windows as
 * CaptureSource records. ReadWindowInfo is the shared filter: it drops hidden, minimized, cloaked,
 * untitled or tiny windows. It builds a stable id from the process id, the process start time and
 * the handle, so a reused handle or pid does not match an old id. Validation, refresh and
 * hit-testing all compare against that id or against the root window under a point.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App;
using App.Controls;
using Localization;

namespace Launcher;

static class WindowHelper
{
    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Matches the Win32 RECT layout of four ints, which is the 16 bytes passed to
    /// DwmGetWindowAttribute.
    /// </summary>
    struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool EnumWindows(EnumWindowsProc x, IntPtr l);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint p);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder t, int c);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool GetWindowRect(IntPtr h, out WindowRect r);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int i, out WindowRect b, int c);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int i, out int b, int c);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point p);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint f);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] static extern bool ShowWindowAsync(IntPtr h, int c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder t, int c);

    internal static string ValidateWindowHandle(string stableId)
    {
        try
        {
            // The handle is the hex text after the last colon of the stable id; for example, an id
            // ending in ":1A2B" gives handle 0x1A2B.
            var window = new IntPtr(Convert.ToInt64(stableId[(stableId.LastIndexOf(':') + 1)..], 16));
            // Rebuilding the id from the live handle catches a handle that now belongs to another
            // process, or to a restarted process with the same pid.
            if (!IsWindow(window) || CreateStableId(window) != stableId) return UiStrings.Missing();
            return IsIconic(window) ? UiStrings.Hidden() : UiStrings.Visible();
        }
        catch { return UiStrings.Visible(); }
    }

    internal static bool RestoreWindowFromHandle(string stableId)
    {
        // Only a window validated as minimized is restored; 9 is the ShowWindow restore command.
        if (ValidateWindowHandle(stableId) != UiStrings.Hidden()) return false;
        var window = new IntPtr(Convert.ToInt64(stableId[(stableId.LastIndexOf(':') + 1)..], 16));
        return ShowWindowAsync(window, 9);
    }

    static string CreateStableId(IntPtr window)
    {
        GetWindowThreadProcessId(window, out var id);
        // GetProcessById throws if the process has exited; both callers in this class catch that.
        using var process = Process.GetProcessById((int)id);
        // Format: prefix, pid, process start time in UTC ticks, then the handle in uppercase hex.
        return $"{UiStrings.WindowIdPrefix()}{id}:{process.StartTime.ToUniversalTime().Ticks}:{window.ToInt64():X}";
    }

    internal static CaptureSource? ReadWindowInfo(IntPtr window, bool includeChildWindows = false, bool includePath = true)
    {
        try
        {
            if (!IsWindowVisible(window)) return null;
            if (IsIconic(window)) return null;
            GetWindowThreadProcessId(window, out var id);
            // Windows owned by this process are skipped unless includeChildWindows is set.
            if (!includeChildWindows && id == Environment.ProcessId) return null;
            // Attribute 14 is the DWM cloaked state; a nonzero value means the window is cloaked,
            // for example on another virtual desktop. If the call fails, the window is kept.
            if (DwmGetWindowAttribute(window, 14, out int cloaked, 4) == 0 && cloaked != 0) return null;
            var name = new StringBuilder(512);
            GetWindowText(window, name, name.Capacity);
            if (name.Length == 0) return null;
            // Attribute 9 asks DWM for the extended frame bounds, which leave out the invisible
            // resize border; GetWindowRect is used only when that call fails.
            if (DwmGetWindowAttribute(window, 9, out WindowRect rect, 16) != 0 && !GetWindowRect(window, out rect)) return null;
            var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            // Windows smaller than 32 pixels on either side are dropped; for example, a 300 by 20
            // strip is rejected.
            if (bounds.Width < 32 || bounds.Height < 32) return null;
            var stableId = CreateStableId(window);
            var screen = Screen.FromHandle(window);
            var executable = UiStrings.Unknown();
            // The executable path is looked up only on request; any access failure leaves the
            // unknown placeholder in place.
            try { if (includePath) using (var process = Process.GetProcessById((int)id)) executable = process.MainModule?.FileName ?? UiStrings.Unknown(); }
            catch {}
            var className = new StringBuilder(256);
            GetClassName(window, className, className.Capacity);
            return new CaptureSource(
                stableId, name.ToString(), bounds, ScreenNameMapper.Normalize(screen.DeviceName), stableId, window, executable, className.ToString());
        }
        catch { return null; }
    }

    internal static List<CaptureSource> ListVisibleWindows()
    {
        var result = new List<CaptureSource>();
        // Returning true keeps enumeration going over every top-level window.
        EnumWindows((window, _) => { var info = ReadWindowInfo(window); if (info != null) result.Add(info); return true; }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Reads the window again, keeping this process's windows and skipping the path lookup, and
    /// returns null if the window vanished or its id changed.
    /// </summary>
    internal static CaptureSource? RefreshWindow(CaptureSource source) { var actual = ReadWindowInfo(source.Window, true, false); return actual?.StableId == source.StableId ? actual : null; }

    internal static bool IsForeground(IntPtr window) => GetForegroundWindow() == window;
    internal static void ActivateIfNotForeground(IntPtr window) { if (!IsForeground(window)) SetForegroundWindow(window); }
    internal static CaptureSource? FindWindowAt(Point point) => ReadWindowInfo(Root(WindowFromPoint(point)), true, true);

    internal static bool HitTestWindow(CaptureSource w, float x, float y, CaptureSource? dragOwner = null)
    {
        var point = TouchInjector.ToScreenPoint(w.Bounds, x, y);
        var hit = Root(WindowFromPoint(new Point(point.X, point.Y)));
        // A hit counts if the root window under the point is the target, or is the drag owner
        // while that owner still refreshes successfully.
        return hit == w.Window || (dragOwner != null && hit == dragOwner.Window && RefreshWindow(dragOwner) != null);
    }

    /// <summary>
    /// Flag 2 asks for the root ancestor, so a child control resolves to its top-level window.
    /// </summary>
    static IntPtr Root(IntPtr window) => GetAncestor(window, 2);
}
