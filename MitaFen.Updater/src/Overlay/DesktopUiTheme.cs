/*
 * Builds the dark visual theme for the app's WPF windows, along with small factory helpers that
 * create pre-styled controls. Apply first merges the WPF-UI dark theme and controls dictionaries
 * into one window. It then overwrites accent, fill and text resource keys with this file's palette
 * and registers implicit styles keyed by control type. Most of those styles are based on whatever
 * style the window resolves for that type at that moment, so the dictionary merge must happen
 * before the style lookups. The factory methods (Text, Card, Badge, Action, Switch, Icon, Divider)
 * build elements with frozen brushes from Brush. The animation helpers share StopEntrance to reset
 * opacity and transform before an entrance motion starts and after it ends.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Appearance;
using Wpf.Ui.Markup;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace MitaFen.Overlay;

/// <summary>
/// Static theme holder: palette constants, a window-level Apply step, and element factories that
/// all draw their colors from the same brush helper.
/// </summary>
internal static class DesktopUiTheme
{
    /// <summary>
    /// Hex palette shared by Apply and the factories; each value is parsed by Brush on every use,
    /// so changing a constant here recolors every place that references it.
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

    /// <summary>
    /// Parses a color string with WPF's ColorConverter, which accepts forms such as "#RRGGBB" and
    /// named colors like "Transparent", and throws on a string it cannot parse. Every call returns
    /// a new SolidColorBrush, so callers may cast the result to SolidColorBrush, as Apply does.
    /// </summary>
    internal static Brush Brush(string value)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        // Freezing makes the brush immutable, so it can be shared by many elements and styles
        // without change notifications.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Call once per window, before controls that need these styles are shown. A second call merges
    /// the dictionaries again and, because TryFindResource checks the window's own entries first,
    /// bases each new style on the style stored by the previous call.
    /// </summary>
    internal static void Apply(Window window)
    {
        // Later merged dictionaries win over earlier ones, and entries set directly on
        // window.Resources below win over both, which is what lets the overrides that follow
        // replace the theme's accent values.
        window.Resources.MergedDictionaries.Add(new ThemesDictionary { Theme = ApplicationTheme.Dark });
        window.Resources.MergedDictionaries.Add(new ControlsDictionary());
        foreach (var key in new[] {
            "SystemAccentColorPrimaryBrush", "SystemAccentColorSecondaryBrush",
            "SystemAccentColorTertiaryBrush", "AccentFillColorDefaultBrush",
            "AccentFillColorSecondaryBrush", "AccentFillColorTertiaryBrush"
        }) {
            // Each key gets its own brush instance; all of them carry the same accent color.
            window.Resources[key] = Brush(Accent);
        }

        // These keys hold Color values rather than brushes; the cast holds because Brush always
        // returns a SolidColorBrush.
        window.Resources["SystemAccentColor"] = ((SolidColorBrush)Brush(Accent)).Color;
        window.Resources["SystemAccentColorPrimary"] = ((SolidColorBrush)Brush(Accent)).Color;
        window.Resources["SystemAccentColorSecondary"] = ((SolidColorBrush)Brush(Accent)).Color;
        window.Resources["SystemAccentColorTertiary"] = ((SolidColorBrush)Brush(Accent)).Color;
        // On/checked states of toggle switches, check boxes and radio buttons are filled and
        // stroked with the accent.
        foreach (var key in new[] {
            "ToggleSwitchFillOn", "ToggleSwitchStrokeOn", "ToggleSwitchFillOnPointerOver",
            "ToggleSwitchFillOnPressed", "CheckBoxFillChecked", "CheckBoxStrokeChecked",
            "CheckBoxFillCheckedPointerOver", "CheckBoxStrokeCheckedPointerOver",
            "CheckBoxFillCheckedPressed", "CheckBoxStrokeCheckedPressed",
            "RadioButtonOuterEllipseCheckedFill", "RadioButtonOuterEllipseCheckedStroke",
            "RadioButtonOuterEllipseCheckedPointerOver", "RadioButtonOuterEllipseCheckedPressed"
        }) window.Resources[key] = Brush(Accent);
        // Glyphs and knobs drawn on top of the accent fill use the same dark value as the primary
        // button text set below.
        foreach (var key in new[] {
            "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundCheckedPointerOver",
            "CheckBoxCheckGlyphForegroundCheckedPressed", "RadioButtonCheckGlyphFill",
            "RadioButtonCheckGlyphFillPointerOver", "RadioButtonCheckGlyphFillPressed",
            "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed"
        }) window.Resources[key] = Brush("#121212");
        // Off-state switch colors are set separately, so an unchecked switch keeps the input
        // background instead of the theme default.
        window.Resources["ToggleSwitchFillOff"] = Brush(InputBackground);
        window.Resources["ToggleSwitchStrokeOff"] = Brush("#585858");
        window.Resources["AccentButtonBackground"] = Brush(Accent);
        // Hover and pressed variants are set per key; changing Accent alone does not update these
        // two.
        window.Resources["AccentButtonBackgroundPointerOver"] = Brush("#FFAD5C");
        window.Resources["AccentButtonBackgroundPressed"] = Brush("#E58832");
        window.Resources["AccentButtonForeground"] = Brush("#121212");
        window.Resources["AccentButtonForegroundPointerOver"] = Brush("#121212");
        window.Resources["AccentButtonForegroundPressed"] = Brush("#121212");
        window.Resources["ControlFillColorDefaultBrush"] = Brush("#282828");
        window.Resources["ControlFillColorSecondaryBrush"] = Brush("#303030");
        window.Resources["ControlFillColorTertiaryBrush"] = Brush("#222222");
        window.Resources["ControlStrokeColorDefaultBrush"] = Brush("#343434");
        window.Resources["CardBackgroundFillColorDefaultBrush"] = Brush(CardBackground);
        window.Resources["CardStrokeColorDefaultBrush"] = Brush(BorderColor);
        window.Resources["TextFillColorPrimaryBrush"] = Brush("#F2F2F2");
        window.Resources["TextFillColorSecondaryBrush"] = Brush(Muted);
        // SystemColors highlight keys are read by standard WPF controls for selected text and
        // items, so this retints selection inside text boxes and similar controls.
        window.Resources[SystemColors.HighlightBrushKey] = Brush("#4D2E12");
        window.Resources[SystemColors.HighlightTextBrushKey] = Brush("#FFFFFF");

        // Background, Foreground and font are set on the window itself; Foreground and the font
        // properties inherit down the element tree to children that do not set their own.
        window.Background = Brush(Background);
        window.Foreground = Brush("#F2F2F2");
        // A comma-separated family list acts as a fallback chain: characters missing from the
        // first face are drawn from the second.
        window.FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        window.FontSize = 13;
        // SourceInitialized is raised when the window's native handle is created. If Apply runs
        // after that has already happened, this handler never fires.
        window.SourceInitialized += delegate {
            WindowBackgroundManager.ApplyDarkThemeToWindow(window);
        };
        // Only FluentWindow instances get the content-into-title-bar layout and the disabled
        // backdrop; plain Window objects skip this block.
        if (window is Wpf.Ui.Controls.FluentWindow fluentWindow) {
            fluentWindow.ExtendsContentIntoTitleBar = true;
            fluentWindow.WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.None;
        }

        // The base style is the Button style found at this point, normally the one from
        // ControlsDictionary; if none is found, the `as` cast yields null and the new style has no
        // base. Storing it under typeof(Button) makes it the implicit style for Buttons in this
        // window.
        var buttonStyle = new Style(typeof(Button), window.TryFindResource(typeof(Button)) as Style);
        buttonStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        buttonStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        window.Resources[typeof(Button)] = buttonStyle;

        // Check boxes, radio buttons and expanders follow the same pattern: inherit the resolved
        // style, then override only text color and size, or panel colors for the expander.
        var checkStyle = new Style(typeof(CheckBox), window.TryFindResource(typeof(CheckBox)) as Style);
        checkStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        checkStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        window.Resources[typeof(CheckBox)] = checkStyle;
        var radioStyle = new Style(typeof(RadioButton), window.TryFindResource(typeof(RadioButton)) as Style);
        radioStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        radioStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        window.Resources[typeof(RadioButton)] = radioStyle;
        var expanderStyle = new Style(typeof(Expander), window.TryFindResource(typeof(Expander)) as Style);
        expanderStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        expanderStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush(SubtleBackground)));
        expanderStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush(BorderColor)));
        window.Resources[typeof(Expander)] = expanderStyle;

        // Text boxes get the dark input background, a 1-pixel border and an accent caret; height
        // and alignment match the button style so they line up in rows.
        var textBoxStyle = new Style(typeof(TextBox), window.TryFindResource(typeof(TextBox)) as Style);
        textBoxStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        textBoxStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        textBoxStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        textBoxStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush(InputBackground)));
        textBoxStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#2E2E2E")));
        textBoxStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            textBoxStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
            textBoxStyle.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Brush(Accent)));
        window.Resources[typeof(TextBox)] = textBoxStyle;

        // Combo boxes use the same 32-pixel minimum height and centered content as buttons and
        // text boxes.
        var comboStyle = new Style(typeof(ComboBox), window.TryFindResource(typeof(ComboBox)) as Style);
        comboStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        comboStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        comboStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        comboStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brush(Background)));
        comboStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#323232")));
        comboStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        window.Resources[typeof(ComboBox)] = comboStyle;

        // This style replaces the whole item template below, so only the base style's setters
        // survive; anything its template drew is gone.
        var comboItemStyle = new Style(typeof(ComboBoxItem), window.TryFindResource(typeof(ComboBoxItem)) as Style);
        comboItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 7, 12, 7)));
        comboItemStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 32.0));
        comboItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        // The template is built in code with FrameworkElementFactory. The Name "ItemBorder" is
        // what the trigger setters below use as their TargetName.
        var itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
        var itemBorder = new FrameworkElementFactory(typeof(Border));
        itemBorder.Name = "ItemBorder";
        itemBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        itemBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            itemBorder.SetValue(Border.BorderBrushProperty, Brush("Transparent"));
            itemBorder.SetValue(Border.BackgroundProperty, Brush("Transparent"));
        // Binds the border's Padding to the item's Padding, so the style's 12,7,12,7 value is
        // applied inside the rounded border.
        itemBorder.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var itemContent = new FrameworkElementFactory(typeof(ContentPresenter));
        itemContent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        itemBorder.AppendChild(itemContent);
        itemTemplate.VisualTree = itemBorder;
        // When both triggers are true, the one added later wins for the same property. A hovered
        // item that is also selected therefore shows the selected colors, because that trigger is
        // added second.
        var comboHoverTrigger = new Trigger { Property = ComboBoxItem.IsMouseOverProperty, Value = true };
        comboHoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#282828"), "ItemBorder"));
        comboHoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("Transparent"), "ItemBorder"));
        itemTemplate.Triggers.Add(comboHoverTrigger);
        // ComboBoxItem derives from ListBoxItem, so ListBoxItem.IsSelectedProperty is the property
        // a combo item's selection sets.
        var comboSelectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        comboSelectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#2C2218"), "ItemBorder"));
        comboSelectedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#5A3E23"), "ItemBorder"));
        // This setter has no TargetName, so it sets Foreground on the item itself, and the
        // ContentPresenter inherits it.
        comboSelectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brush(Accent)));
        itemTemplate.Triggers.Add(comboSelectedTrigger);
        comboItemStyle.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
        window.Resources[typeof(ComboBoxItem)] = comboItemStyle;
        // Plain list items get the non-accordion variant of ListItemStyle, based on the
        // ListBoxItem style resolved so far.
        window.Resources[typeof(ListBoxItem)] = ListItemStyle(window.TryFindResource(typeof(ListBoxItem)) as Style);
        // This Thumb style has no base style: it draws a centered 4-pixel rounded bar that widens
        // to 6 pixels with radius 3 on hover or drag.
        var thumbStyle = new Style(typeof(Thumb));
        var thumbTemplate = new ControlTemplate(typeof(Thumb));
        var thumbBorder = new FrameworkElementFactory(typeof(Border)) { Name = "ThumbBorder" };
        thumbBorder.SetValue(Border.BackgroundProperty, Brush("#484848"));
        thumbBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        thumbBorder.SetValue(FrameworkElement.WidthProperty, 4.0);
        thumbBorder.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        var thumbHover = new Trigger { Property = Thumb.IsMouseOverProperty, Value = true };
        thumbHover.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#666666"), "ThumbBorder"));
        thumbHover.Setters.Add(new Setter(FrameworkElement.WidthProperty, 6.0, "ThumbBorder"));
        thumbHover.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3), "ThumbBorder"));
        thumbTemplate.Triggers.Add(thumbHover);
        var thumbDrag = new Trigger { Property = Thumb.IsDraggingProperty, Value = true };
        thumbDrag.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#7A7A7A"), "ThumbBorder"));
        thumbDrag.Setters.Add(new Setter(FrameworkElement.WidthProperty, 6.0, "ThumbBorder"));
        thumbDrag.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3), "ThumbBorder"));
        thumbTemplate.Triggers.Add(thumbDrag);
        thumbTemplate.VisualTree = thumbBorder;
        thumbStyle.Setters.Add(new Setter(Control.TemplateProperty, thumbTemplate));
        window.Resources[typeof(Thumb)] = thumbStyle;
        // Vertical is the default template; a style trigger further down swaps in the horizontal
        // one.
        var scroll = new Style(typeof(ScrollBar));
        // XamlReader.Parse builds the template at runtime and throws if the string is malformed.
        // PART_Track is the name ScrollBar looks for to wire up its track. IsDirectionReversed
        // puts the minimum at the top. The non-hit-testable TrackRail lets clicks fall through to
        // the transparent page-up and page-down repeat buttons. The thumb repeats the code-built
        // Thumb template, and the rail widens to 8 pixels while the mouse is over the bar.
        var template = (ControlTemplate)XamlReader.Parse(
            @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                                    TargetType='ScrollBar'>
              <Grid Background='Transparent'>
                <Border x:Name='TrackRail' Background='Transparent' CornerRadius='3' Width='6'
                        HorizontalAlignment='Center' Margin='0,2,0,2' IsHitTestVisible='False'/>
                <Track x:Name='PART_Track' IsDirectionReversed='True' Margin='0,2,0,2'>
                  <Track.DecreaseRepeatButton>
                    <RepeatButton Command='ScrollBar.PageUpCommand' IsTabStop='False' Focusable='False'>
                      <RepeatButton.Template>
                        <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>
                      </RepeatButton.Template>
                    </RepeatButton>
                  </Track.DecreaseRepeatButton>
                  <Track.Thumb>
                    <Thumb>
                      <Thumb.Template>
                        <ControlTemplate TargetType='Thumb'>
                          <Border x:Name='ThumbBorder' Background='#484848' CornerRadius='2' Width='4'
                                  HorizontalAlignment='Center'/>
                          <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                              <Setter TargetName='ThumbBorder' Property='Background' Value='#666666'/>
                              <Setter TargetName='ThumbBorder' Property='Width' Value='6'/>
                              <Setter TargetName='ThumbBorder' Property='CornerRadius' Value='3'/>
                            </Trigger>
                            <Trigger Property='IsDragging' Value='True'>
                              <Setter TargetName='ThumbBorder' Property='Background' Value='#7A7A7A'/>
                              <Setter TargetName='ThumbBorder' Property='Width' Value='6'/>
                              <Setter TargetName='ThumbBorder' Property='CornerRadius' Value='3'/>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Thumb.Template>
                    </Thumb>
                  </Track.Thumb>
                  <Track.IncreaseRepeatButton>
                    <RepeatButton Command='ScrollBar.PageDownCommand' IsTabStop='False' Focusable='False'>
                      <RepeatButton.Template>
                        <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>
                      </RepeatButton.Template>
                    </RepeatButton>
                  </Track.IncreaseRepeatButton>
                </Track>
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'>
                  <Setter TargetName='TrackRail' Property='Background' Value='#14FFFFFF'/>
                  <Setter TargetName='TrackRail' Property='Width' Value='8'/>
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>")!;
        // Registered as a setter, so a local Template on a specific scroll bar still overrides it.
        scroll.Setters.Add(new Setter(Control.TemplateProperty, template));
        // Horizontal scroll bars use a matching template laid out along the X axis, with the
        // minimum on the left.
        var horizontalTemplate = (ControlTemplate)XamlReader.Parse(
            @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                                    TargetType='ScrollBar'>
              <Grid Background='Transparent'>
                <Border x:Name='TrackRail' Background='Transparent' CornerRadius='3' Height='6'
                        VerticalAlignment='Center' Margin='2,0,2,0' IsHitTestVisible='False'/>
                <Track x:Name='PART_Track' IsDirectionReversed='False' Margin='2,0,2,0'>
                  <Track.DecreaseRepeatButton>
                    <RepeatButton Command='ScrollBar.PageLeftCommand' IsTabStop='False' Focusable='False'>
                      <RepeatButton.Template>
                        <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>
                      </RepeatButton.Template>
                    </RepeatButton>
                  </Track.DecreaseRepeatButton>
                  <Track.Thumb>
                    <Thumb>
                      <Thumb.Template>
                        <ControlTemplate TargetType='Thumb'>
                          <Border x:Name='ThumbBorder' Background='#484848' CornerRadius='2' Height='4'
                                  VerticalAlignment='Center'/>
                          <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                              <Setter TargetName='ThumbBorder' Property='Background' Value='#666666'/>
                              <Setter TargetName='ThumbBorder' Property='Height' Value='6'/>
                              <Setter TargetName='ThumbBorder' Property='CornerRadius' Value='3'/>
                            </Trigger>
                            <Trigger Property='IsDragging' Value='True'>
                              <Setter TargetName='ThumbBorder' Property='Background' Value='#7A7A7A'/>
                              <Setter TargetName='ThumbBorder' Property='Height' Value='6'/>
                              <Setter TargetName='ThumbBorder' Property='CornerRadius' Value='3'/>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Thumb.Template>
                    </Thumb>
                  </Track.Thumb>
                  <Track.IncreaseRepeatButton>
                    <RepeatButton Command='ScrollBar.PageRightCommand' IsTabStop='False' Focusable='False'>
                      <RepeatButton.Template>
                        <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>
                      </RepeatButton.Template>
                    </RepeatButton>
                  </Track.IncreaseRepeatButton>
                </Track>
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property='IsMouseOver' Value='True'>
                  <Setter TargetName='TrackRail' Property='Background' Value='#14FFFFFF'/>
                  <Setter TargetName='TrackRail' Property='Height' Value='8'/>
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>")!;
        // Style triggers take precedence over style setters, so a horizontal scroll bar gets this
        // template instead of the vertical one.
        var horizontalScroll = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
        horizontalScroll.Setters.Add(new Setter(Control.TemplateProperty, horizontalTemplate));
        scroll.Triggers.Add(horizontalScroll);
        window.Resources[typeof(ScrollBar)] = scroll;
        // The same style instance is also stored under a string key, so it can be referenced
        // explicitly as well as applied implicitly.
        window.Resources["DefaultScrollBarStyle"] = scroll;
    }

    /// <summary>
    /// Builds a ListBoxItem style with a left accent bar that is shown only while the item is
    /// selected. With accordion true, padding, margin, corner radius and border all drop to zero,
    /// the bar sits at the top with a 16-pixel top offset, and no hover, selected-background or
    /// keyboard-focus triggers are added. Otherwise the row gets 10,8 padding, a 3-pixel gap below,
    /// radius 6, and the bar centered with content shifted 8 pixels right.
    /// </summary>
    internal static Style ListItemStyle(Style? basedOn, bool accordion = false)
    {
        var style = new Style(typeof(ListBoxItem), basedOn);
        style.Setters.Add(new Setter(Control.PaddingProperty, accordion ? new Thickness(0) : new Thickness(10, 8, 10, 8)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, accordion ? new Thickness(0) : new Thickness(0, 0, 0, 3)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F2F2F2")));
        var template = new ControlTemplate(typeof(ListBoxItem));
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "Row";
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(accordion ? 0 : 6));
        border.SetValue(Border.BorderThicknessProperty, accordion ? new Thickness(0) : new Thickness(1));
        border.SetValue(Border.BorderBrushProperty, Brush("Transparent"));
        border.SetValue(Border.BackgroundProperty, Brush("Transparent"));
        // The grid stacks the indicator and the content in the same cell. ZIndex 1 keeps the bar
        // above the content, and disabling hit testing lets clicks on it reach the content.
        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        var indicator = new FrameworkElementFactory(typeof(Border));
        indicator.Name = "Indicator";
        indicator.SetValue(System.Windows.Controls.Panel.ZIndexProperty, 1);
        indicator.SetValue(UIElement.IsHitTestVisibleProperty, false);
        indicator.SetValue(FrameworkElement.WidthProperty, 3.0);
        indicator.SetValue(FrameworkElement.HeightProperty, accordion ? 16.0 : 15.0);
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        indicator.SetValue(FrameworkElement.VerticalAlignmentProperty,
            accordion ? VerticalAlignment.Top : VerticalAlignment.Center);
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(1.5));
        indicator.SetValue(Border.BackgroundProperty, Brush(Accent));
        // The bar starts collapsed and takes no space; only the selected trigger makes it visible.
        indicator.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        indicator.SetValue(FrameworkElement.MarginProperty,
            accordion ? new Thickness(0, 16, 0, 0) : new Thickness(2, 0, 0, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.MarginProperty,
            accordion ? new Thickness(0) : new Thickness(8, 0, 0, 0));
        // Padding set on the item, or by the setter above, is applied inside the border through
        // this binding to the templated parent.
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        grid.AppendChild(indicator);
        grid.AppendChild(content);
        border.AppendChild(grid);
        template.VisualTree = border;
        // The hover trigger is always built, but it is attached only in non-accordion mode.
        var hover = new Trigger { Property = ListBoxItem.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#252525"), "Row"));
        if (!accordion) template.Triggers.Add(hover);
        // The selected trigger is added in both modes. In accordion mode it only reveals the
        // indicator; otherwise it also tints the row. Added after hover, it wins when both apply.
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        if (!accordion) {
            selected.Setters.Add(new Setter(Border.BackgroundProperty, Brush("#2A2A2A"), "Row"));
            selected.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("#383838"), "Row"));
        }
        selected.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Indicator"));
        template.Triggers.Add(selected);
        // IsKeyboardFocusWithin is also true when a control inside the row has focus. Added last,
        // this accent border overrides the selected border color when both triggers are true.
        var keyboardFocus = new Trigger { Property = ListBoxItem.IsKeyboardFocusWithinProperty, Value = true };
        keyboardFocus.Setters.Add(new Setter(Border.BorderBrushProperty, Brush(Accent), "Row"));
        if (!accordion) template.Triggers.Add(keyboardFocus);
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// The displayed text comes from DesktopL10n.Text, while the raw input string is kept in Tag
    /// inside a DesktopCaption. Wrapping is on, so long text needs a width constraint from its
    /// container.
    /// </summary>
    internal static TextBlock Text(string text, double size = 13, bool muted = false)
    {
        return new TextBlock {
            Text = DesktopL10n.Text(text),
            Tag = new DesktopCaption(text),
            FontSize = size,
            Foreground = Brush(muted ? Muted : "#F2F2F2"),
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// The 12-pixel bottom margin spaces stacked cards; a null padding falls back to 18,15.
    /// </summary>
    internal static Border Card(UIElement child, Thickness? padding = null)
    {
        var border = new Border {
            Child = child,
            Background = Brush(CardBackground),
            BorderBrush = Brush(BorderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding ?? new Thickness(18, 15, 18, 15),
            Margin = new Thickness(0, 0, 0, 12)
        };
        return border;
    }

    /// <summary>
    /// Badge colors are hex strings passed through Brush, so an invalid string throws when the
    /// badge is created.
    /// </summary>
    internal static Border Badge(string text, string background = "#252525", string border = "#333333",
                                 string foreground = "#BDBDBD")
    {
        var shell = new Border {
            Background = Brush(background),
            BorderBrush = Brush(border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        shell.Child = new TextBlock {
            Text = DesktopL10n.Text(text),
            Tag = new DesktopCaption(text),
            FontSize = 11.5,
            FontWeight = FontWeights.Medium,
            Foreground = Brush(foreground)
        };
        return shell;
    }

    /// <summary>
    /// Creates a WPF-UI button with the same text handling as Text: shown text from
    /// DesktopL10n.Text, raw string in Tag. Primary buttons use the Primary appearance and are 2
    /// pixels taller.
    /// </summary>
    internal static Wpf.Ui.Controls.Button Action(string text, bool primary = false)
    {
        var button = new Wpf.Ui.Controls.Button {
            Content = DesktopL10n.Text(text),
            Tag = new DesktopCaption(text),
            FontSize = 13,
            Appearance = primary ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary,
            MinHeight = primary ? 34 : 32,
            Padding = new Thickness(13, 5, 13, 5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new System.Windows.CornerRadius(5)
        };
        // An initial delay of zero makes any tooltip set on the button appear as soon as the
        // pointer rests on it.
        ToolTipService.SetInitialShowDelay(button, 0);
        if (primary) {
            button.FontWeight = FontWeights.SemiBold;
            // A local Foreground on a primary button is set from IsEnabled: the dark value when
            // enabled, gray when disabled. The delegate captures the button, so one instance
            // serves both the first call and later changes.
            Action<object?, EventArgs> updateForeground = delegate {
                button.Foreground = Brush(button.IsEnabled ? "#121212" : "#757575");
            };
            // Called once immediately, because IsEnabledChanged fires only on a change and the
            // starting state needs the right color too.
            updateForeground(null, EventArgs.Empty);
            button.IsEnabledChanged += delegate { updateForeground(null, EventArgs.Empty); };
        }
        return button;
    }

    /// <summary>
    /// OnContent and OffContent are set to null, so no separate on/off text is supplied. The label
    /// comes from Content and follows the same text and Tag handling as the other factories.
    /// </summary>
    internal static Wpf.Ui.Controls.ToggleSwitch Switch(string text, bool value = false)
    {
        var toggle = new Wpf.Ui.Controls.ToggleSwitch {
            Content = DesktopL10n.Text(text),
            Tag = new DesktopCaption(text),
            FontSize = 13,
            Foreground = Brush("#F2F2F2"),
            IsChecked = value,
            OnContent = null,
            OffContent = null,
            Margin = new Thickness(0, 0, 0, 6),
            VerticalAlignment = VerticalAlignment.Center
        };
        return toggle;
    }

    /// <summary>
    /// The line height is pinned to the icon size with BlockLineHeight, so the TextBlock is exactly
    /// as tall as the icon. The icon is hosted as an inline element centered on the baseline. A
    /// null color falls back to #D4D4D4.
    /// </summary>
    internal static TextBlock Icon(string glyph, double size = 16, string? color = null)
    {
        var block = new TextBlock {
            FontSize = size,
            LineHeight = size,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = color != null ? Brush(color) : Brush("#D4D4D4"),
            VerticalAlignment = VerticalAlignment.Center
        };
        block.Inlines.Add(new System.Windows.Documents.InlineUIContainer(new UiVectorIcon {
            Icon = glyph,
            Width = size,
            Height = size,
            IsHitTestVisible = false
        }) { BaselineAlignment = System.Windows.BaselineAlignment.Center });
        return block;
    }

    /// <summary>
    /// Draws a 1-pixel rule; a null margin falls back to 12 above and below.
    /// </summary>
    internal static Border Divider(Thickness? margin = null)
    {
        var divider = new Border {
            Height = 1,
            Background = Brush("#282828")
        };
        divider.Margin = margin ?? new Thickness(0, 12, 0, 12);
        return divider;
    }

    /// <summary>
    /// Slides the element along Y from fromY to 0 while fading it in. With the default 12, it
    /// starts 12 pixels lower and rises into place over 200 ms.
    /// </summary>
    internal static void AnimateEntrance(UIElement element, double fromY = 12, int ms = 200)
    {
        AnimateTranslation(element, 0, fromY, ms);
    }

    /// <summary>
    /// Slides along X from fromX to 0 while fading in. Because AnimateTranslation picks the axis by
    /// testing fromX against zero, passing fromX 0 animates Y from 0 instead, which is a fade with
    /// no movement.
    /// </summary>
    internal static void AnimateSlideHorizontal(UIElement element, double fromX = 16, int ms = 200)
    {
        AnimateTranslation(element, fromX, 0, ms);
    }

    /// <summary>
    /// FillBehavior.Stop removes the animated value once the animation finishes, so the property
    /// falls back to its base value: the local Opacity 1 and translation 0 set by StopEntrance.
    /// </summary>
    internal static DoubleAnimation Motion(double from, double to, int ms)
    {
        return new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
    }

    /// <summary>
    /// Passing null to BeginAnimation removes any running animation on that property. The element
    /// is then forced fully opaque, and its RenderTransform is replaced with Identity, which
    /// discards any other transform it had.
    /// </summary>
    internal static void StopEntrance(UIElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty, null);
        if (element.RenderTransform is TranslateTransform translate) {
            translate.BeginAnimation(TranslateTransform.XProperty, null);
            translate.BeginAnimation(TranslateTransform.YProperty, null);
        }
        element.Opacity = 1;
        element.RenderTransform = Transform.Identity;
    }

    /// <summary>
    /// Always resets the element first, so calling it again mid-animation restarts from a clean
    /// state. Example: AnimateSlideHorizontal(e, 16, 200) gives fromX 16, so X animates from 16 to
    /// 0 and opacity from 0 to 1, both over 200 ms with cubic ease-out.
    /// </summary>
    private static void AnimateTranslation(UIElement element, double fromX, double fromY, int ms)
    {
        StopEntrance(element);
        // When the system turns off client-area animation, or ms is zero or negative, the element
        // is left static at full opacity after the reset.
        if (!SystemParameters.ClientAreaAnimation || ms <= 0) return;
        var translate = new TranslateTransform();
        // Each run installs a new TranslateTransform, so the completion check below can tell
        // whether a later call has replaced it.
        element.RenderTransform = translate;
        var property = fromX == 0 ? TranslateTransform.YProperty : TranslateTransform.XProperty;
        var motion = Motion(fromX == 0 ? fromY : fromX, 0, ms);
        // If a newer call has already installed its own transform, this stale completion leaves it
        // alone instead of cancelling the newer animation.
        motion.Completed += delegate {
            if (ReferenceEquals(element.RenderTransform, translate)) StopEntrance(element);
        };
        // Opacity and translation use the same duration, so both finish together.
        element.BeginAnimation(UIElement.OpacityProperty, Motion(0, 1, ms));
        translate.BeginAnimation(property, motion);
    }
}
