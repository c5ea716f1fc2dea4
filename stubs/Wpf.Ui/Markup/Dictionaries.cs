// Stand-in for the WPF UI resource dictionaries (see Controls/Controls.cs): the theme's brushes and
// the styles of the controls, loaded from this assembly's XAML.
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme theme;

    public ThemesDictionary() => Theme = ApplicationTheme.Dark;

    public ApplicationTheme Theme
    {
        get => theme;
        set
        {
            theme = value;
            Source = new Uri($"pack://application:,,,/Wpf.Ui;component/Markup/{value}.xaml", UriKind.Absolute);
        }
    }
}

public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() =>
        Source = new Uri("pack://application:,,,/Wpf.Ui;component/Markup/Controls.xaml", UriKind.Absolute);
}
