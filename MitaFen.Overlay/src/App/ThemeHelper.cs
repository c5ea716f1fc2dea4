/*
 * Builds the dark look of WPF windows and the small styled elements placed in them.
 * ApplyThemeToWindow fills one window's resource dictionary. It merges the Wpf.Ui theme
 * dictionaries first, then writes frozen brushes and colors under keys returned by UiStrings.
 * Last, it replaces the implicit styles for buttons, form controls, list items, thumbs and scroll
 * bars, most of them based on the style the window resolved just before. The Create* factories
 * each return one configured element; their visible text goes through Localizer.Translate and the
 * untranslated text is kept in a SourceRecord tag. Reveal, ClearAnimations and
 * CreateEasedAnimation work together so that an element is left at opacity 1 with an identity
 * transform once a slide-in ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Controls;
using Launcher;
using Localization;
using Wpf.Ui.Appearance;
using Wpf.Ui.Markup;

namespace App;

internal static class ThemeHelper
{
    /// <summary>
    /// Colors written as #RRGGBB strings, the form ColorConverter reads; CreateTag's color
    /// parameters take strings of the same form.
    /// </summary>
    internal const string Background = "#181818";
    internal const string SidebarBackground = "#131313";
    internal const string SidebarBorder = "#232323";
    internal const string CardBackground = "#202020";
    internal const string SubtleBackground = "#1A1A1A";
    internal const string InputBackground = "#151515";
    internal const string BorderColor = "#2D2D2D";
    internal const string Muted = "#8E8E8E";
    internal const string Accent = "#FF9D42";
    internal const string ErrorColor = "#FF7474";
    internal const string WarningColor = "#FFAE5C";
    internal const string SuccessColor = "#30D158";

    /// <summary>A color string that can't be parsed gives transparent, a blank placeholder.</summary>
    internal static Color ParseColor(string color)
    {
        // ColorConverter reads named colors and the #RGB, #ARGB, #RRGGBB and #AARRGGBB hex forms;
        // a string it cannot read raises FormatException, which the catch below handles.
        try
        {
            // ConvertFromString returns object, so the boxed Color is unboxed here.
            return (Color)ColorConverter.ConvertFromString(color);
        }
        catch (FormatException)
        {
            // Transparent draws nothing, so a bad color string leaves an element invisible instead
            // of stopping the theme from being applied.
            return Colors.Transparent;
        }
    }

    /// <summary>
    /// Each call builds a new brush, so callers passing the same string get separate but equal
    /// objects; the casts to SolidColorBrush in ApplyThemeToWindow rely on this return type.
    /// </summary>
    internal static Brush CreateFrozenBrush(string color)
    {
        // Freezing makes the brush immutable and usable from any thread.
        var brush = new SolidColorBrush(ParseColor(color));
        brush.Freeze();
        return brush;
    }

    // Applies the dark theme to the window: theme dictionaries, resource brushes,
    // and implicit styles for standard buttons, form controls, list items and scroll bars.
    internal static void ApplyThemeToWindow(Window window)
    {
        // Merged dictionaries are searched only when a key is missing from the window's own
        // dictionary, so the direct assignments below win over Wpf.Ui values with the same keys.
        // Both merges must run before the TryFindResource calls further down, so that those calls
        // return the Wpf.Ui styles to use as bases.
        window.Resources.MergedDictionaries.Add(new ThemesDictionary { Theme = ApplicationTheme.Dark });
        window.Resources.MergedDictionaries.Add(new ControlsDictionary());

        // These six keys all receive a brush from the same color string, each key getting its own
        // frozen instance.
        foreach (var key in new[]
        {
            UiStrings.DA(),
            UiStrings.Da(),
            UiStrings.DB(),
            UiStrings.Db(),
            UiStrings.DC(),
            UiStrings.Dc()
        })
        {
            window.Resources[key] = CreateFrozenBrush(UiStrings.DD());
        }

        // These four keys hold a Color, not a brush. The value is read back from a new brush, so
        // an unreadable string yields Transparent here just as it does in ParseColor.
        window.Resources[UiStrings.Dd()] = ((SolidColorBrush)CreateFrozenBrush(UiStrings.DD())).Color;
        window.Resources[UiStrings.DE()] = ((SolidColorBrush)CreateFrozenBrush(UiStrings.DD())).Color;
        window.Resources[UiStrings.De()] = ((SolidColorBrush)CreateFrozenBrush(UiStrings.DD())).Color;
        window.Resources[UiStrings.DF()] = ((SolidColorBrush)CreateFrozenBrush(UiStrings.DD())).Color;

        // These fourteen keys use the same color string as the first group of six.
        foreach (var key in new[]
        {
            UiStrings.Df(),
            UiStrings.DG(),
            UiStrings.Dg(),
            UiStrings.DH(),
            UiStrings.Dh(),
            UiStrings.DI(),
            UiStrings.Di(),
            UiStrings.DJ(),
            UiStrings.Dj(),
            UiStrings.DK(),
            UiStrings.Dk(),
            UiStrings.DL(),
            UiStrings.Dl(),
            UiStrings.DM()
        })
        {
            window.Resources[key] = CreateFrozenBrush(UiStrings.DD());
        }

        // These nine keys share the color string from UiStrings.DR, which CreateButton and
        // CreateIconText also use as their default.
        foreach (var key in new[]
        {
            UiStrings.Dm(),
            UiStrings.DN(),
            UiStrings.Dn(),
            UiStrings.DO(),
            UiStrings.Do(),
            UiStrings.DP(),
            UiStrings.Dp(),
            UiStrings.DQ(),
            UiStrings.Dq()
        })
        {
            window.Resources[key] = CreateFrozenBrush(UiStrings.DR());
        }

        // Each key below gets its own color string, though several repeat strings used above (DD,
        // DR, DS, DY, dD, dE). Changing one of those strings therefore also changes the styles
        // that use it.
        window.Resources[UiStrings.Dr()] = CreateFrozenBrush(UiStrings.DS());
        window.Resources[UiStrings.Ds()] = CreateFrozenBrush(UiStrings.DT());
        window.Resources[UiStrings.Dt()] = CreateFrozenBrush(UiStrings.DD());
        window.Resources[UiStrings.DU()] = CreateFrozenBrush(UiStrings.Du());
        window.Resources[UiStrings.DV()] = CreateFrozenBrush(UiStrings.Dv());
        window.Resources[UiStrings.DW()] = CreateFrozenBrush(UiStrings.DR());
        window.Resources[UiStrings.Dw()] = CreateFrozenBrush(UiStrings.DR());
        window.Resources[UiStrings.DX()] = CreateFrozenBrush(UiStrings.DR());
        window.Resources[UiStrings.Dx()] = CreateFrozenBrush(UiStrings.DY());
        window.Resources[UiStrings.Dy()] = CreateFrozenBrush(UiStrings.DZ());
        window.Resources[UiStrings.Dz()] = CreateFrozenBrush(UiStrings.dA());
        window.Resources[UiStrings.da()] = CreateFrozenBrush(UiStrings.dB());
        window.Resources[UiStrings.db()] = CreateFrozenBrush(UiStrings.dC());
        window.Resources[UiStrings.dc()] = CreateFrozenBrush(UiStrings.dD());
        window.Resources[UiStrings.dd()] = CreateFrozenBrush(UiStrings.dE());
        window.Resources[UiStrings.de()] = CreateFrozenBrush(UiStrings.dF());
        // Values stored under SystemColors keys shadow the system highlight brushes, but only for
        // lookups made inside this window's resource scope.
        window.Resources[SystemColors.HighlightBrushKey] = CreateFrozenBrush(UiStrings.df());
        window.Resources[SystemColors.HighlightTextBrushKey] = CreateFrozenBrush(UiStrings.dG());
        // Foreground is inherited down the element tree, so text that sets no color of its own
        // takes this brush.
        window.Background = CreateFrozenBrush(UiStrings.dg());
        window.Foreground = CreateFrozenBrush(UiStrings.dE());
        // WPF tries the families in the list from left to right, falling back to Segoe UI where
        // Segoe UI Variable is not installed.
        window.FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        // 13 device-independent pixels, the same value as the FontSize setters in the styles
        // below.
        window.FontSize = 13;

        // The native window handle exists only from SourceInitialized on, so the call to
        // WindowBackgroundManager waits for that event. If this method runs after the window has
        // already been initialized, this handler is not raised.
        window.SourceInitialized += (_, _) => WindowBackgroundManager.ApplyDarkThemeToWindow(window);

        // Only FluentWindow instances get these two settings; a plain Window skips them.
        var fluent = window as Wpf.Ui.Controls.FluentWindow;
        if (fluent != null)
        {
            fluent.ExtendsContentIntoTitleBar = true;
            fluent.WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.None;
        }

        // The style resolved from the merged Wpf.Ui dictionaries becomes BasedOn, so the setters
        // below add to it and keep its template. If no style is found, the as-cast gives null and
        // the new style starts from WPF's defaults.
        var buttonBase = window.TryFindResource(typeof(Button)) as Style;
        var fluentButtonStyle = new Style(typeof(Button), buttonBase);
        // 32.0 and 13.0 are written as doubles because a Setter's value must match the property
        // type; an int boxed here would be rejected when the style is sealed.
        fluentButtonStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        fluentButtonStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        fluentButtonStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        fluentButtonStyle.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        // Keyed by the Type, this becomes the implicit style for elements whose type is exactly
        // Button and that set no Style; implicit lookup does not match derived types such as
        // Wpf.Ui.Controls.Button.
        window.Resources[typeof(Button)] = fluentButtonStyle;

        // CheckBox and RadioButton follow the same pattern as Button: they are based on the
        // resolved style, with only the foreground color and 13 pt size changed.
        var checkBoxBase = window.TryFindResource(typeof(CheckBox)) as Style;
        var darkCheckBox = new Style(typeof(CheckBox), checkBoxBase);
        darkCheckBox.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        darkCheckBox.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        window.Resources[typeof(CheckBox)] = darkCheckBox;

        var radioButtonBase = window.TryFindResource(typeof(RadioButton)) as Style;
        var darkRadioButton = new Style(typeof(RadioButton), radioButtonBase);
        darkRadioButton.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        darkRadioButton.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        window.Resources[typeof(RadioButton)] = darkRadioButton;

        // Fully qualified so the style targets the WPF Expander type; its border uses the same dD
        // string as CreateCard's border.
        var expanderBase = window.TryFindResource(typeof(System.Windows.Controls.Expander)) as Style;
        var darkExpander = new Style(typeof(System.Windows.Controls.Expander), expanderBase);
        darkExpander.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        darkExpander.Setters.Add(new Setter(Control.BackgroundProperty, CreateFrozenBrush(UiStrings.dh())));
        darkExpander.Setters.Add(new Setter(Control.BorderBrushProperty, CreateFrozenBrush(UiStrings.dD())));
        window.Resources[typeof(System.Windows.Controls.Expander)] = darkExpander;

        // Text boxes are 32 tall and vertically centered like buttons. They get a 1-pixel border
        // and a caret in the same color string as the first group of resource keys.
        var textBoxBase = window.TryFindResource(typeof(TextBox)) as Style;
        var darkTextBox = new Style(typeof(TextBox), textBoxBase);
        darkTextBox.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        darkTextBox.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        darkTextBox.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        darkTextBox.Setters.Add(new Setter(Control.BackgroundProperty, CreateFrozenBrush(UiStrings.DS())));
        darkTextBox.Setters.Add(new Setter(Control.BorderBrushProperty, CreateFrozenBrush(UiStrings.dI())));
        darkTextBox.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        darkTextBox.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        // CaretBrush is defined on TextBoxBase, so the setter names that owner class.
        darkTextBox.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, CreateFrozenBrush(UiStrings.DD())));
        window.Resources[typeof(TextBox)] = darkTextBox;

        // Combo boxes match buttons and text boxes in height and font size, with their own
        // background and border strings.
        var comboBoxBase = window.TryFindResource(typeof(ComboBox)) as Style;
        var darkComboBox = new Style(typeof(ComboBox), comboBoxBase);
        darkComboBox.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        darkComboBox.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        darkComboBox.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        darkComboBox.Setters.Add(new Setter(Control.BackgroundProperty, CreateFrozenBrush(UiStrings.dg())));
        darkComboBox.Setters.Add(new Setter(Control.BorderBrushProperty, CreateFrozenBrush(UiStrings.di())));
        darkComboBox.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        window.Resources[typeof(ComboBox)] = darkComboBox;

        // The Template setter added further down replaces the base style's template. As a result,
        // hover and selection visuals come only from the two triggers defined below.
        var comboBoxItemBase = window.TryFindResource(typeof(ComboBoxItem)) as Style;
        var darkComboBoxItem = new Style(typeof(ComboBoxItem), comboBoxItemBase);
        darkComboBoxItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 7, 12, 7)));
        darkComboBoxItem.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        darkComboBoxItem.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));
        var comboBoxItemTemplate = new ControlTemplate(typeof(ComboBoxItem));
        // The factory Name lets the trigger setters below reach this Border through TargetName.
        // The same UiStrings.dJ() value must appear in both places, or the template fails when it
        // is applied.
        var comboBoxItemBorder = new FrameworkElementFactory(typeof(Border))
        {
            Name = UiStrings.dJ()
        };
        comboBoxItemBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        comboBoxItemBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // Border and background start from the same string, so the border cannot be told apart
        // from the fill until a trigger changes one of them.
        comboBoxItemBorder.SetValue(Border.BorderBrushProperty, CreateFrozenBrush(UiStrings.dj()));
        comboBoxItemBorder.SetValue(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dj()));
        // Binds the border's Padding to the item property whose path UiStrings.dK() returns, read
        // through TemplatedParent.
        comboBoxItemBorder.SetBinding(Border.PaddingProperty, new Binding(UiStrings.dK())
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });

        // A ContentPresenter inside a ControlTemplate takes the templated item's Content by
        // default, so no binding is set on it.
        var comboBoxItemPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        comboBoxItemPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        comboBoxItemBorder.AppendChild(comboBoxItemPresenter);
        comboBoxItemTemplate.VisualTree = comboBoxItemBorder;

        var comboBoxItemMouseTrigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        comboBoxItemMouseTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.DY()), UiStrings.dJ()));
        comboBoxItemMouseTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, CreateFrozenBrush(UiStrings.dj()), UiStrings.dJ()));
        comboBoxItemTemplate.Triggers.Add(comboBoxItemMouseTrigger);

        // Added after the hover trigger. When both triggers match, the later one wins for the same
        // property, so a selected item under the mouse keeps the selection colors.
        var comboBoxItemSelectionTrigger = new Trigger
        {
            Property = ListBoxItem.IsSelectedProperty,
            Value = true
        };
        comboBoxItemSelectionTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dk()), UiStrings.dJ()));
        comboBoxItemSelectionTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, CreateFrozenBrush(UiStrings.dL()), UiStrings.dJ()));
        // This setter has no TargetName, so Foreground is set on the ComboBoxItem itself and
        // inherited by its presented content.
        comboBoxItemSelectionTrigger.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.DD())));
        comboBoxItemTemplate.Triggers.Add(comboBoxItemSelectionTrigger);

        darkComboBoxItem.Setters.Add(new Setter(Control.TemplateProperty, comboBoxItemTemplate));
        window.Resources[typeof(ComboBoxItem)] = darkComboBoxItem;
        // ListBoxItem uses the non-collapsed form of the shared builder. The collapsed form is
        // produced only when a caller passes true.
        window.Resources[typeof(ListBoxItem)] = CreateListBoxItemStyle(window.TryFindResource(typeof(ListBoxItem)) as Style, false);

        // This style is not based on any other. Through the type key it applies to every Thumb in
        // the window whose Style is not set, giving a rounded 4-pixel bar.
        var scrollThumbStyle = new Style(typeof(Thumb));
        var scrollThumbTemplate = new ControlTemplate(typeof(Thumb));
        // The name is the TargetName that the hover and drag setters use to reach this border.
        var scrollThumbBorder = new FrameworkElementFactory(typeof(Border))
        {
            Name = UiStrings.dl()
        };
        scrollThumbBorder.SetValue(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dM()));
        scrollThumbBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        // Control.WidthProperty is the inherited FrameworkElement.WidthProperty field, so it sets
        // the Border's own Width.
        scrollThumbBorder.SetValue(Control.WidthProperty, 4.0);
        // Because the thumb is centered, widening it from 4 to 6 grows it by 1 pixel on each side.
        scrollThumbBorder.SetValue(Control.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        var scrollThumbMouseTrigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // On hover the thumb widens from 4 to 6 and the radius goes from 2 to 3. The radius stays
        // half the width, so the ends remain fully rounded.
        scrollThumbMouseTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dm()), UiStrings.dl()));
        scrollThumbMouseTrigger.Setters.Add(new Setter(Control.WidthProperty, 6.0, UiStrings.dl()));
        scrollThumbMouseTrigger.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3), UiStrings.dl()));
        scrollThumbTemplate.Triggers.Add(scrollThumbMouseTrigger);

        // Added after the hover trigger, so while dragging its color wins over the hover color for
        // the same property.
        var scrollThumbDraggingTrigger = new Trigger
        {
            Property = Thumb.IsDraggingProperty,
            Value = true
        };
        scrollThumbDraggingTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dN()), UiStrings.dl()));
        scrollThumbDraggingTrigger.Setters.Add(new Setter(Control.WidthProperty, 6.0, UiStrings.dl()));
        scrollThumbDraggingTrigger.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3), UiStrings.dl()));
        scrollThumbTemplate.Triggers.Add(scrollThumbDraggingTrigger);

        scrollThumbTemplate.VisualTree = scrollThumbBorder;
        scrollThumbStyle.Setters.Add(new Setter(Control.TemplateProperty, scrollThumbTemplate));
        window.Resources[typeof(Thumb)] = scrollThumbStyle;

        var scrollBarStyle = new Style(typeof(ScrollBar));
        // XamlReader.Parse has no default namespaces, so both xmlns declarations are required. The
        // Track must be named PART_Track for ScrollBar to find it. The 9-pixel track takes its
        // fill from the bar's Foreground at 0.45 opacity, and IsDirectionReversed places the
        // minimum at the top. The transparent repeat buttons cover the empty track on each side of
        // the thumb.
        var scrollBarTemplate = (ControlTemplate)global::System.Windows.Markup.XamlReader.Parse(@"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""{x:Type ScrollBar}"">
    <Grid Width=""9"" Background=""Transparent"">
        <Border x:Name=""TrackBackground""
                Width=""9""
                HorizontalAlignment=""Stretch""
                Background=""{TemplateBinding Foreground}""
                CornerRadius=""4""
                Opacity=""0.45"" />

        <Track x:Name=""PART_Track"" IsDirectionReversed=""true"">
            <Track.Thumb>
                <Thumb x:Name=""Thumb"" Style=""{x:Null}"" />
            </Track.Thumb>

            <Track.DecreaseRepeatButton>
                <RepeatButton Style=""{x:Null}""
                              Width=""9""
                              Background=""Transparent""
                              BorderThickness=""0""
                              Focusable=""False""
                              IsTabStop=""False"" />
            </Track.DecreaseRepeatButton>

            <Track.IncreaseRepeatButton>
                <RepeatButton Style=""{x:Null}""
                              Width=""9""
                              Background=""Transparent""
                              BorderThickness=""0""
                              Focusable=""False""
                              IsTabStop=""False"" />
            </Track.IncreaseRepeatButton>
        </Track>
    </Grid>
</ControlTemplate>");
        // This Template setter supplies the vertical layout, which is the default.
        scrollBarStyle.Setters.Add(new Setter(Control.TemplateProperty, scrollBarTemplate));
        // Horizontal scroll bars get the same template laid out along X, with the minimum on the
        // left.
        var horizontalScrollBarTemplate = (ControlTemplate)global::System.Windows.Markup.XamlReader.Parse(@"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""{x:Type ScrollBar}"">
    <Grid Height=""9"" Background=""Transparent"">
        <Border Height=""9"" VerticalAlignment=""Stretch"" Background=""{TemplateBinding Foreground}"" CornerRadius=""4"" Opacity=""0.45"" />
        <Track x:Name=""PART_Track"">
            <Track.Thumb>
                <Thumb Style=""{x:Null}"" />
            </Track.Thumb>
            <Track.DecreaseRepeatButton>
                <RepeatButton Style=""{x:Null}"" Height=""9"" Background=""Transparent"" BorderThickness=""0"" Focusable=""False"" IsTabStop=""False"" />
            </Track.DecreaseRepeatButton>
            <Track.IncreaseRepeatButton>
                <RepeatButton Style=""{x:Null}"" Height=""9"" Background=""Transparent"" BorderThickness=""0"" Focusable=""False"" IsTabStop=""False"" />
            </Track.IncreaseRepeatButton>
        </Track>
    </Grid>
</ControlTemplate>");
        // A Style trigger overrides the style's own Template setter while it matches, so
        // horizontal bars switch to the second template and vertical bars keep the first.
        var horizontalScrollBar = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
        horizontalScrollBar.Setters.Add(new Setter(Control.TemplateProperty, horizontalScrollBarTemplate));
        scrollBarStyle.Triggers.Add(horizontalScrollBar);
        window.Resources[typeof(ScrollBar)] = scrollBarStyle;
        // The same Style object is also stored under the dO key, so lookups by that key and
        // implicit lookups by type share one instance.
        window.Resources[UiStrings.dO()] = scrollBarStyle;
    }

    // Dark ListBoxItem style with a selection line; the collapsed variant drops padding,
    // borders, hover and focus highlighting.
    internal static Style CreateListBoxItemStyle(Style? basedOn, bool collapsed = false)
    {
        var indicatorHeight = collapsed ? 16.0 : 15.0;
        var indicatorMarginTop = collapsed ? 16 : 0;
        var indicatorMarginLeft = collapsed ? 0 : 2;

        var style = new Style(typeof(ListBoxItem), basedOn);
        // Collapsed items have no padding or bottom gap; expanded items get 10/8 padding and a
        // 3-pixel gap below each item.
        style.Setters.Add(new Setter(Control.PaddingProperty, collapsed ? new Thickness(0) : new Thickness(10, 8, 10, 8)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, collapsed ? new Thickness(0) : new Thickness(0, 0, 0, 3)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, CreateFrozenBrush(UiStrings.dE())));

        var template = new ControlTemplate(typeof(ListBoxItem));
        // The @ prefix is how C# calls a member named do, which is a keyword; this name is the
        // TargetName used by the triggers below.
        var border = new FrameworkElementFactory(typeof(Border))
        {
            Name = UiStrings.@do()
        };
        // Collapsed items are square and borderless. Expanded items have 6-pixel rounded corners
        // and a 1-pixel border that starts in the same color as the background.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(collapsed ? 0 : 6));
        border.SetValue(Border.BorderThicknessProperty, collapsed ? new Thickness(0) : new Thickness(1));
        border.SetValue(Border.BorderBrushProperty, CreateFrozenBrush(UiStrings.dj()));
        border.SetValue(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dj()));

        // Both children go into one Grid cell, so the selection line lies over the left edge of
        // the content instead of taking up space beside it.
        var grid = new FrameworkElementFactory(typeof(Grid));
        var selectionLine = new FrameworkElementFactory(typeof(Border))
        {
            Name = UiStrings.dP()
        };
        // ZIndex 1 draws the line above the presenter even though it is added first. Because hit
        // testing is turned off, clicks pass through the line to the content.
        selectionLine.SetValue(Panel.ZIndexProperty, 1);
        selectionLine.SetValue(UIElement.IsHitTestVisibleProperty, false);
        selectionLine.SetValue(FrameworkElement.WidthProperty, 3.0);
        selectionLine.SetValue(FrameworkElement.HeightProperty, indicatorHeight);
        selectionLine.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        selectionLine.SetValue(FrameworkElement.VerticalAlignmentProperty, collapsed ? VerticalAlignment.Top : VerticalAlignment.Center);
        selectionLine.SetValue(Border.CornerRadiusProperty, new CornerRadius(1.5));
        selectionLine.SetValue(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.DD()));
        // The line stays hidden until the selection trigger makes it visible.
        selectionLine.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        selectionLine.SetValue(FrameworkElement.MarginProperty, new Thickness(indicatorMarginLeft, indicatorMarginTop, 0, 0));

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // In the expanded form, the 8-pixel left margin clears the line, which spans from 2 to 5
        // pixels.
        presenter.SetValue(FrameworkElement.MarginProperty, collapsed ? new Thickness(0) : new Thickness(8, 0, 0, 0));

        // Uses the same TemplatedParent binding as the ComboBoxItem template, so the item's
        // Padding setter takes effect inside the border.
        border.SetBinding(Border.PaddingProperty, new Binding(UiStrings.dK())
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });

        grid.AppendChild(selectionLine);
        grid.AppendChild(presenter);
        border.AppendChild(grid);
        template.VisualTree = border;

        var mouseTrigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // The hover trigger is always built, but it is attached only to the expanded form, so
        // collapsed items show no hover color.
        mouseTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dp()), UiStrings.@do()));
        if (!collapsed)
        {
            template.Triggers.Add(mouseTrigger);
        }

        var selectionTrigger = new Trigger
        {
            Property = ListBoxItem.IsSelectedProperty,
            Value = true
        };
        // Only expanded items change background and border when selected; in both forms, selection
        // shows the line.
        if (!collapsed)
        {
            selectionTrigger.Setters.Add(new Setter(Border.BackgroundProperty, CreateFrozenBrush(UiStrings.dQ()), UiStrings.@do()));
            selectionTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, CreateFrozenBrush(UiStrings.dq()), UiStrings.@do()));
        }
        selectionTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, UiStrings.dP()));
        template.Triggers.Add(selectionTrigger);

        // Added after the selection trigger, so when an expanded item is both selected and
        // focused, this border color wins.
        var focusTrigger = new Trigger
        {
            Property = UIElement.IsKeyboardFocusWithinProperty,
            Value = true
        };
        if (!collapsed)
        {
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, CreateFrozenBrush(UiStrings.DD()), UiStrings.@do()));
            template.Triggers.Add(focusTrigger);
        }

        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    // Small secondary label — e.g. section header above cards or help text.
    internal static TextBlock CreateTextBlock(string text, double fontSize = 13, bool primary = false) =>
        new TextBlock
        {
            Text = Localizer.Translate(text),
            Tag = new SourceRecord(text),
            FontSize = fontSize,
            Foreground = CreateFrozenBrush(primary ? UiStrings.dF() : UiStrings.dE()),
            TextWrapping = TextWrapping.Wrap
        };

    // Surface card — rounded background with a hair border.
    internal static Border CreateCard(UIElement child, Thickness? padding = null) =>
        new Border
        {
            Child = child,
            Background = CreateFrozenBrush(UiStrings.dC()),
            BorderBrush = CreateFrozenBrush(UiStrings.dD()),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding ?? new Thickness(18, 15, 18, 15),
            Margin = new Thickness(0, 0, 0, 12)
        };

    // Small status chip with optional colored text.
    internal static Border CreateTag(string text, string background = "#252525", string borderColor = "#333333", string textColor = "#BDBDBD") =>
        new Border
        {
            Background = CreateFrozenBrush(background),
            BorderBrush = CreateFrozenBrush(borderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = Localizer.Translate(text),
                Tag = new SourceRecord(text),
                FontSize = 11.5,
                FontWeight = FontWeights.Medium,
                Foreground = CreateFrozenBrush(textColor)
            }
        };

    /// <summary>
    /// Primary buttons are 34 tall instead of 32 and use semi-bold text. Tag keeps the untranslated
    /// text, as in the other factories.
    /// </summary>
    internal static Wpf.Ui.Controls.Button CreateButton(string text, bool primary = false)
    {
        var button = new Wpf.Ui.Controls.Button
        {
            Content = Localizer.Translate(text),
            Tag = new SourceRecord(text),
            FontSize = 13,
            Appearance = primary ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary,
            MinHeight = (primary ? 34 : 32),
            Padding = new Thickness(13, 5, 13, 5),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(5)
        };
        // A zero initial delay shows a tooltip as soon as the pointer rests on the button.
        ToolTipService.SetInitialShowDelay(button, 0);

        if (primary)
        {
            button.FontWeight = FontWeights.SemiBold;
            // A local function, so the same choice runs once now and again on every later change
            // of IsEnabled.
            void ApplyForeground()
            {
                // Enabled primary buttons take the DR string; disabled ones take IX.
                button.Foreground = CreateFrozenBrush(button.IsEnabled
                    ? UiStrings.DR()
                    : UiStrings.IX());
            }
            ApplyForeground();
            // The handler captures the button, so it lives exactly as long as the button does.
            button.IsEnabledChanged += (_, _) => ApplyForeground();
        }

        return button;
    }

    /// <summary>
    /// OnContent and OffContent are set to null, which leaves Content as the only text on the
    /// switch.
    /// </summary>
    internal static Wpf.Ui.Controls.ToggleSwitch CreateToggleSwitch(string text, bool isChecked = false) =>
        new Wpf.Ui.Controls.ToggleSwitch
        {
            Content = Localizer.Translate(text),
            Tag = new SourceRecord(text),
            FontSize = 13,
            Foreground = CreateFrozenBrush(UiStrings.dE()),
            IsChecked = isChecked,
            OnContent = null,
            OffContent = null,
            Margin = new Thickness(0, 0, 0, 6),
            VerticalAlignment = VerticalAlignment.Center
        };

    internal static TextBlock CreateIconText(string symbol, double fontSize = 16, string? color = null)
    {
        // With BlockLineHeight, each line is exactly LineHeight tall. For example, fontSize 16
        // gives a 16-pixel line with no extra leading above or below the icon.
        var text = new TextBlock
        {
            FontSize = fontSize,
            LineHeight = fontSize,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        // Without a color, the icon uses the DR string, the same foreground as enabled primary
        // buttons.
        text.Foreground = color is null ? CreateFrozenBrush(UiStrings.DR()) : CreateFrozenBrush(color);
        text.VerticalAlignment = VerticalAlignment.Center;
        // The icon is a fontSize-by-fontSize square hosted inline. It ignores hit testing, so
        // mouse input goes to the TextBlock.
        text.Inlines.Add(new InlineUIContainer(new IconControl
        {
            Icon = symbol,
            Width = fontSize,
            Height = fontSize,
            IsHitTestVisible = false
        })
        {
            // Centers the inline container on the text line instead of resting it on the baseline.
            BaselineAlignment = BaselineAlignment.Center
        });
        return text;
    }

    internal static Border CreateDivider(Thickness? margin = null) =>
        new Border
        {
            Height = 1,
            Background = CreateFrozenBrush(UiStrings.DY()),
            Margin = margin ?? new Thickness(0, 12, 0, 12)
        };

    // Eased fade-in with a vertical slide.
    internal static void SlideInVertical(UIElement element, double slideY = 12, int durationMs = 200) =>
        Reveal(element, 0, slideY, durationMs);

    // Eased fade-in with a horizontal slide.
    internal static void SlideInHorizontal(UIElement element, double slideX = 16, int durationMs = 200) =>
        Reveal(element, slideX, 0, durationMs);

    /// <summary>
    /// FillBehavior.Stop drops the animated value back to the base value when the animation ends.
    /// Callers must set final values themselves; for opacity, ClearAnimations sets the base to 1,
    /// so the fade from 0 to 1 ends without a jump.
    /// </summary>
    internal static DoubleAnimation CreateEasedAnimation(double from, double to, int durationMs) =>
        new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(durationMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };

    // Clears any opacity / translate animation state so the element returns to its
    // default on-screen state.
    internal static void ClearAnimations(UIElement element)
    {
        // Passing null removes any running animation on the property and returns it to its base
        // value.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        // Only a TranslateTransform has its X and Y animations removed; any other transform is
        // simply replaced below.
        if (element.RenderTransform is TranslateTransform existing)
        {
            existing.BeginAnimation(TranslateTransform.XProperty, null);
            existing.BeginAnimation(TranslateTransform.YProperty, null);
        }
        element.Opacity = 1;
        // After this assignment the element no longer holds a Reveal transform, so the Completed
        // check in a pending Reveal does nothing for it.
        element.RenderTransform = Transform.Identity;
    }

    // Fade-in plus a vertical or horizontal slide — replacing any prior animation
    // and finishing with the transform cleared back to Identity.
    private static void Reveal(UIElement element, double slideX, double slideY, int durationMs)
    {
        // Clearing first means that repeated calls start from opacity 1 with no leftover
        // transform.
        ClearAnimations(element);

        // When client-area animation is turned off in Windows, or the duration is zero or
        // negative, the element simply stays fully visible in place.
        if (!SystemParameters.ClientAreaAnimation || durationMs <= 0)
            return;

        var translate = new TranslateTransform();
        element.RenderTransform = translate;
        // A zero slideX selects Y; if both offsets are nonzero, only X is animated. For example,
        // SlideInVertical passes 0 and 12, so Y moves from 12 to 0.
        var slideProperty = slideX == 0
            ? TranslateTransform.YProperty
            : TranslateTransform.XProperty;
        var slideAnimation = CreateEasedAnimation(slideX == 0 ? slideY : slideX, 0, durationMs);
        // A later Reveal or ClearAnimations replaces RenderTransform, so this check stops an
        // earlier animation's completion from clearing a newer one.
        slideAnimation.Completed += (_, _) =>
        {
            if (element.RenderTransform == translate)
                ClearAnimations(element);
        };

        // Opacity animates on the element and the slide runs on the transform, both over the same
        // duration and with the same ease-out curve.
        element.BeginAnimation(UIElement.OpacityProperty, CreateEasedAnimation(0, 1, durationMs));
        translate.BeginAnimation(slideProperty, slideAnimation);
    }

    /// <summary>
    /// Hands the ExpanderCard five frozen brushes built from theme strings, plus the caller's inset
    /// and its initial expanded state.
    /// </summary>
    internal static ExpanderCard CreateStatusIndicator(TextBlock header, TextBlock description, UIElement content, double leftInset = 0, bool expanded = false) =>
        new ExpanderCard(
            header,
            description,
            content,
            CreateFrozenBrush(UiStrings.dC()),
            CreateFrozenBrush(UiStrings.dr()),
            CreateFrozenBrush(UiStrings.dS()),
            CreateFrozenBrush(UiStrings.dD()),
            CreateFrozenBrush(UiStrings.dF()),
            leftInset,
            expanded);

    // Card without padding or margin whose content is clipped to its rounded corners.
    internal static Border CreateClippedGroup(UIElement content)
    {
        // CreateCard's 12-pixel bottom margin is cleared after creation, so the group sits flush
        // with its neighbors.
        var group = CreateCard(content, new Thickness(0));
        group.Margin = new Thickness(0);
        group.SizeChanged += (_, _) =>
        {
            // The clip is rebuilt from RenderSize on every resize. It uses the top-left radius for
            // both axes, so with the card's radius of 8 every corner is clipped with an 8-by-8
            // rounding.
            group.Clip = new RectangleGeometry(new Rect(group.RenderSize), group.CornerRadius.TopLeft, group.CornerRadius.TopLeft);
        };
        return group;
    }

    // Moves the panel into the ScrollViewer's template grid so it floats over the top of
    // the content, below the scroll bars.
    internal static void OverlayOnScrollViewer(ScrollViewer scrollViewer, FrameworkElement panel)
    {
        // Template parts exist only after the template has been applied; without this call,
        // FindName could return null for a ScrollViewer that has not been laid out yet.
        scrollViewer.ApplyTemplate();

        // The casts expect the template to contain a ScrollBar named PART_VerticalScrollBar whose
        // parent is a Grid.
        var scrollBar = (ScrollBar)scrollViewer.Template.FindName("PART_VerticalScrollBar", scrollViewer);
        var scrollGrid = (Grid)scrollBar.Parent;

        // An element can belong to only one panel, so it is removed from any other Panel parent
        // before being added to the scroll grid.
        if (panel.Parent is Panel panelParent && panelParent != scrollGrid)
            panelParent.Children.Remove(panel);

        // Row 0, column 0 with a span of 2 covers the top row across both columns, and top
        // alignment keeps the panel at its own height.
        Grid.SetRow(panel, 0);
        Grid.SetColumn(panel, 0);
        Grid.SetColumnSpan(panel, 2);
        panel.VerticalAlignment = VerticalAlignment.Top;

        // The panel draws above the scrolled content at z-index 1, while the scroll bar draws
        // above the panel at z-index 2.
        Panel.SetZIndex(panel, 1);
        Panel.SetZIndex(scrollBar, 2);

        // If the template has a part named PART_HeaderHost that is a ScrollBar, it is raised above
        // the panel in the same way.
        if (scrollViewer.Template.FindName("PART_HeaderHost", scrollViewer) is ScrollBar secondScrollBar)
            Panel.SetZIndex(secondScrollBar, 2);

        // The Contains check lets this method be called again for the same panel without adding it
        // twice.
        if (!scrollGrid.Children.Contains(panel))
            scrollGrid.Children.Add(panel);
    }
}
