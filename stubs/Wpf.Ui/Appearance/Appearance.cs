// Stand-in for the WPF UI appearance helpers (see Controls/Controls.cs).
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Dark }

public static class WindowBackgroundManager
{
    private const int ImmersiveDarkModeAttribute = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Asks DWM to draw the window's frame and title bar dark; a window without a handle yet is
    /// left alone.
    /// </summary>
    public static void ApplyDarkThemeToWindow(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        var enabled = 1;
        DwmSetWindowAttribute(handle, ImmersiveDarkModeAttribute, ref enabled, sizeof(int));
    }
}
