// Stand-in for the WPF UI control library (Wpf.Ui), which no registry serves here: plain WPF
// controls with only the members this project calls. Their looks come from ControlsDictionary.
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Primary, Secondary, Transparent }

/// <summary>
/// Values are the DWM system backdrop types that DwmSetWindowAttribute takes.
/// </summary>
public enum WindowBackdropType { None = 1 }

/// <summary>
/// A button whose Appearance picks its fills (see ControlsDictionary), with rounded corners and
/// its own hover and pressed backgrounds.
/// </summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(nameof(Appearance),
        typeof(ControlAppearance), typeof(Button), new FrameworkPropertyMetadata(ControlAppearance.Secondary));
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius),
        typeof(CornerRadius), typeof(Button), new FrameworkPropertyMetadata(new CornerRadius(4)));
    public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.Register(nameof(MouseOverBackground),
        typeof(Brush), typeof(Button), new FrameworkPropertyMetadata(null));
    public static readonly DependencyProperty PressedBackgroundProperty = DependencyProperty.Register(nameof(PressedBackground),
        typeof(Brush), typeof(Button), new FrameworkPropertyMetadata(null));

    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Brush? MouseOverBackground { get => (Brush?)GetValue(MouseOverBackgroundProperty); set => SetValue(MouseOverBackgroundProperty, value); }
    public Brush? PressedBackground { get => (Brush?)GetValue(PressedBackgroundProperty); set => SetValue(PressedBackgroundProperty, value); }
}

/// <summary>
/// A check toggle drawn as a switch; OnContent or OffContent, when set, is shown beside it
/// instead of Content for that state.
/// </summary>
public class ToggleSwitch : ToggleButton
{
    public static readonly DependencyProperty OnContentProperty = DependencyProperty.Register(nameof(OnContent),
        typeof(object), typeof(ToggleSwitch), new FrameworkPropertyMetadata(null));
    public static readonly DependencyProperty OffContentProperty = DependencyProperty.Register(nameof(OffContent),
        typeof(object), typeof(ToggleSwitch), new FrameworkPropertyMetadata(null));

    public object? OnContent { get => GetValue(OnContentProperty); set => SetValue(OnContentProperty, value); }
    public object? OffContent { get => GetValue(OffContentProperty); set => SetValue(OffContentProperty, value); }
}

/// <summary>
/// A text box that shows PlaceholderText while it is empty.
/// </summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText),
        typeof(string), typeof(TextBox), new FrameworkPropertyMetadata(""));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
}

public class ComboBox : System.Windows.Controls.ComboBox
{
}

public class Slider : System.Windows.Controls.Slider
{
}
