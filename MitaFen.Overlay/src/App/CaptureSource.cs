using System;
using System.Drawing;
namespace App;

/// <summary>Selectable display or window capture target.</summary>
/// <param name="Id">Windows monitor device name, e.g. <c>\\.\DISPLAY1</c>.</param>
/// <param name="Name">Friendly label shown to the user.</param>
/// <param name="Bounds">Pixel rectangle of the monitor or window.</param>
/// <param name="RefreshHz">Refresh rate of the source. Defaults to 60 Hz.</param>
/// <param name="StableId">Optional stable identity used to match the same source again.</param>
/// <param name="Window">HWND for a window target; <c>IntPtr.Zero</c> for a display.</param>
/// <param name="ApplicationPath">Executable path under a window target, or <c>""</c> for a display.</param>
/// <param name="WindowClass">Native window class name of a window target (e.g. <c>Chrome_WidgetWin_1</c>), or <c>""</c> for a display.</param>
internal record CaptureSource(
    string Id,
    string Name,
    Rectangle Bounds,
    double RefreshHz = 60,
    string StableId = "",
    IntPtr Window = default,
    string ApplicationPath = "",
    string WindowClass = ""
) {
    /// <summary>
    /// A zero handle marks a display. Any other value makes this a window, which skips the bounds
    /// check in GetStream and selects the window capture path.
    /// </summary>
    public bool IsWindow => Window != IntPtr.Zero;
}
