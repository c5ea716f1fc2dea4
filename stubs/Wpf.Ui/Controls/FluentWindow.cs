// Stand-in for the WPF UI FluentWindow (see Controls.cs): a plain WPF window that can draw its
// content under the title bar and set the DWM system backdrop.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    private const int SystemBackdropAttribute = 38;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new FrameworkPropertyMetadata(false, (target, _) => ((FluentWindow)target).ApplyChrome()));
    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
        new FrameworkPropertyMetadata(WindowBackdropType.None, (target, _) => ((FluentWindow)target).ApplyBackdrop()));

    public FluentWindow() => SourceInitialized += (_, _) => ApplyBackdrop();

    public bool ExtendsContentIntoTitleBar { get => (bool)GetValue(ExtendsContentIntoTitleBarProperty); set => SetValue(ExtendsContentIntoTitleBarProperty, value); }
    public WindowBackdropType WindowBackdropType { get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty); set => SetValue(WindowBackdropTypeProperty, value); }

    /// <summary>
    /// The client area covers the title bar; the system caption buttons stay drawn over it.
    /// </summary>
    private void ApplyChrome() => WindowChrome.SetWindowChrome(this, ExtendsContentIntoTitleBar
        ? new WindowChrome { CaptionHeight = 32, GlassFrameThickness = new Thickness(0, 1, 0, 0), UseAeroCaptionButtons = true,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness }
        : null);

    private void ApplyBackdrop()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        var value = (int)WindowBackdropType;
        DwmSetWindowAttribute(handle, SystemBackdropAttribute, ref value, sizeof(int));
    }
}
