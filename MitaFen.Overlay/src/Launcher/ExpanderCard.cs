/*
 * Builds a bordered card with a header row (title, optional version, summary, chevron), a
 * right-aligned actions panel and a body below a divider. The Heading grid's style picks the row
 * background for hover and press, and the Header button's backgrounds are bound back to it so the
 * whole row shows one colour. With animateBody, SetExpanded animates the body height and rotates
 * the chevron; StopMotion snaps both to the final state. motionRevision keeps a finished older
 * animation from undoing a newer one. Without animateBody, SetExpanded does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using App;
using Localization;
using Button = Wpf.Ui.Controls.Button;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Launcher;

internal sealed class ExpanderCard : Border
{
    /// <summary>
    /// Null unless animateBody is true. It wraps Body, and its Height is what gets animated;
    /// ClipToBounds hides the part of Body that is outside the current height.
    /// </summary>
    private readonly ConstrainedBorder animatedBody;
    private readonly Grid bodyContainer = new();
    /// <summary>
    /// Incremented by every new animation and every StopMotion, so a Completed handler can tell
    /// whether its animation is still the latest.
    /// </summary>
    private int motionRevision;

    /// <summary>
    /// Starts from Body's visibility at construction and changes only through SetExpanded.
    /// </summary>
    public bool IsExpanded { get; private set; }

    public ExpanderCard(
        TextBlock title,
        TextBlock summary,
        UIElement body,
        Brush surface,
        Brush hover,
        Brush pressed,
        Brush border,
        Brush muted,
        double trailingInset = 0,
        bool animateBody = false)
    {
        Title = title;
        Summary = summary;
        Body = body;
        Title.FontSize = 14;
        Title.FontWeight = FontWeights.SemiBold;
        Title.TextWrapping = TextWrapping.NoWrap;
        Title.TextTrimming = TextTrimming.CharacterEllipsis;
        Title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(Title, 0);
        Version = new()
        {
            Visibility = Visibility.Collapsed,
            FontSize = 12,
            Foreground = muted,
            MaxWidth = 100,
            Margin = new(12, 0, 0, 0),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(Version, 1);
        Summary.FontSize = 12;
        Summary.Foreground = muted;
        Summary.MaxWidth = 160;
        Summary.Margin = new(12, 0, 0, 0);
        Summary.TextWrapping = TextWrapping.NoWrap;
        Summary.TextTrimming = TextTrimming.CharacterEllipsis;
        Summary.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(Summary, 2);
        Chevron = ThemeHelper.CreateIconText(UiStrings.kf(), 12, null);
        Chevron.Foreground = muted;
        Chevron.Margin = new(12, 0, 0, 0);
        Chevron.IsHitTestVisible = false;
        Chevron.RenderTransformOrigin = new(.5, .5);
        Chevron.RenderTransform = new RotateTransform();
        Grid.SetColumn(Chevron, 3);
        Grid content = new();
        // The title column takes the remaining width while the other columns size to content, so
        // the title is the part that trims with an ellipsis when space runs out.
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(Title);
        content.Children.Add(Version);
        content.Children.Add(Summary);
        content.Children.Add(Chevron);
        Header = new()
        {
            Appearance = ControlAppearance.Secondary,
            Background = surface,
            BorderThickness = new(0),
            CornerRadius = new(0),
            Padding = new(14, 8, 8, 8),
            MinHeight = 48,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = content,
        };
        Grid.SetColumn(Header, 0);
        Actions = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 4, 8, 4),
        };
        Grid.SetColumn(Actions, 1);
        Heading = new();
        Heading.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Fixed-width trailing column that matches the one added to bodyContainer, so the heading
        // and the body end at the same right edge.
        Heading.ColumnDefinitions.Add(new() { Width = new(trailingInset) });
        Heading.Children.Add(Header);
        Heading.Children.Add(Actions);
        var style = new Style(typeof(Grid));
        style.Setters.Add(new Setter(BackgroundProperty, surface));
        // Hover only applies while the card is enabled.
        var overHeader = new MultiTrigger();
        overHeader.Conditions.Add(new Condition(IsMouseOverProperty, true));
        overHeader.Conditions.Add(new Condition(IsEnabledProperty, true));
        overHeader.Setters.Add(new Setter(BackgroundProperty, hover));
        style.Triggers.Add(overHeader);
        // Added after the hover trigger, so pressed wins when the pointer is over a pressed
        // header, because later style triggers take precedence.
        var pressedHeader = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(Button.IsPressed)) { Source = Header }, Value = true };
        pressedHeader.Setters.Add(new Setter(BackgroundProperty, pressed));
        style.Triggers.Add(pressedHeader);
        Heading.Style = style;
        // Binding all three header backgrounds to Heading's Background stops the button from
        // painting its own hover or press colour over the row colour chosen by the style.
        foreach (var property in (DependencyProperty[])[BackgroundProperty, Button.MouseOverBackgroundProperty, Button.PressedBackgroundProperty])
            Header.SetBinding(property, new System.Windows.Data.Binding(nameof(Background)) { Source = Heading });
        Header.Resources[UiStrings.SX()] = surface;
        StackPanel card = new() { Orientation = System.Windows.Controls.Orientation.Vertical };
        card.Children.Add(Heading);
        bodyContainer.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bodyContainer.ColumnDefinitions.Add(new() { Width = new(trailingInset) });
        IsExpanded = Body.Visibility == Visibility.Visible;
        if (animateBody)
        {
            animatedBody = new()
            {
                Child = Body,
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Body.Visibility,
            };
            bodyContainer.Children.Add(animatedBody);
            ((RotateTransform)Chevron.RenderTransform).Angle = IsExpanded ? 180 : 0;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnVisibilityChanged;
        }
        else
        {
            bodyContainer.Children.Add(Body);
        }
        bodyContainer.Background = ThemeHelper.CreateFrozenBrush(UiStrings.dh());
        Rectangle divider = new() { Height = 1, VerticalAlignment = VerticalAlignment.Top, Fill = ThemeHelper.CreateFrozenBrush(UiStrings.dQ()), IsHitTestVisible = false };
        Grid.SetColumnSpan(divider, 2);
        // The divider follows whichever element controls visibility (the animated wrapper or Body
        // itself), so it disappears when the card is collapsed.
        divider.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(UIElement.Visibility)) { Source = (UIElement?)animatedBody ?? Body });
        bodyContainer.Children.Add(divider);
        card.Children.Add(bodyContainer);
        Background = surface;
        BorderBrush = border;
        BorderThickness = new(0, 0, 0, 1);
        Child = card;
    }

    public void SetExpanded(bool expanded)
    {
        if (animatedBody is null || IsExpanded == expanded)
            return;
        // The start height and angle are read before StopMotion. StopMotion resets Height to auto
        // and snaps the visibility and angle, so reading them afterwards would lose the in-flight
        // values.
        var from = animatedBody.Visibility == Visibility.Visible ? animatedBody.ActualHeight : 0;
        var chevron = (RotateTransform)Chevron.RenderTransform;
        var fromAngle = chevron.Angle;
        StopMotion();
        IsExpanded = expanded;
        Body.IsHitTestVisible = expanded;
        // Shown in both directions so a collapse animation has something to shrink. When
        // collapsing, StopMotion later sets Visibility back to Collapsed.
        Body.Visibility = animatedBody.Visibility = Visibility.Visible;
        // When the system turns off client-area animation, or the card is not loaded or not
        // visible, StopMotion applies the final state at once.
        if (!SystemParameters.ClientAreaAnimation || !IsLoaded || !IsVisible)
        {
            StopMotion();
            return;
        }

        // Measuring with the body column's width (at least 1) and unbounded height gives Body's
        // natural height, which is the target when expanding.
        Body.Measure(new(Math.Max(1, bodyContainer.ColumnDefinitions[0].ActualWidth), double.PositiveInfinity));
        var to = expanded ? Body.DesiredSize.Height : 0;
        var revision = ++motionRevision;
        // The base value is the target height; the animation overrides it until StopMotion removes
        // the animation and resets Height to auto.
        animatedBody.Height = to;
        // Expanding takes 200 ms and collapsing 160 ms.
        DoubleAnimation height = ThemeHelper.CreateEasedAnimation(from, to, expanded ? 200 : 160);
        height.Completed += (_, _) =>
        {
            // An earlier animation replaced by a quicker toggle completes with a stale revision
            // and is ignored.
            if (revision == motionRevision)
                StopMotion();
        };
        // SnapshotAndReplace starts from the current animated value, so reversing mid-way does not
        // jump.
        animatedBody.BeginAnimation(HeightProperty, height, HandoffBehavior.SnapshotAndReplace);
        chevron.Angle = expanded ? 180 : 0;
        chevron.BeginAnimation(RotateTransform.AngleProperty, ThemeHelper.CreateEasedAnimation(fromAngle, chevron.Angle, 160), HandoffBehavior.SnapshotAndReplace);
    }

    private void StopMotion()
    {
        if (animatedBody is null)
            return;
        ++motionRevision;
        animatedBody.BeginAnimation(HeightProperty, null);
        // NaN means auto height, so after the motion the body resizes with its content again.
        animatedBody.Height = double.NaN;
        Body.Visibility = animatedBody.Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;
        Body.IsHitTestVisible = IsExpanded;
        var chevron = (RotateTransform)Chevron.RenderTransform;
        chevron.BeginAnimation(RotateTransform.AngleProperty, null);
        chevron.Angle = IsExpanded ? 180 : 0;
    }

    public Button Header { get; }

    public Grid Heading { get; }

    public TextBlock Title { get; }

    public TextBlock Summary { get; }

    public TextBlock Version { get; }

    public TextBlock Chevron { get; }

    public WrapPanel Actions { get; }

    public UIElement Body { get; }

    private void OnUnloaded(object sender, RoutedEventArgs e) => StopMotion();

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only becoming hidden cancels motion; becoming visible leaves the state as it is.
        if (!IsVisible)
            StopMotion();
    }
}
