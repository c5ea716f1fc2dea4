/*
 * Defines immutable color palettes and window presentation and layout settings. The two palette
 * records hold hex color strings with defaults that callers can override through init or
 * with-expressions. WindowPresentation pairs a content kind with sizing flags, and its two
 * properties read those flags. WindowLayoutState checks a size, scale and opacity against fixed
 * inclusive ranges.
 */
namespace MitaFen.Core;

/// <summary>
/// Each default is a "#RRGGBB" string, but nothing here parses or checks an override, so any text
/// is accepted.
/// </summary>
public sealed record ThemePalette
{
    public string Text { get; init; } = "#F5F7FA";
    public string Muted { get; init; } = "#A6AAB1";
    public string Disabled { get; init; } = "#777777";
    public string Panel { get; init; } = "#202020";
    public string Border { get; init; } = "#2D4478";
    public string Accent { get; init; } = "#ED63FF";
    public string Attention { get; init; } = "#B4FF55";
    public string Control { get; init; } = "#252525";
    public string Hover { get; init; } = "#303030";
    public string Pressed { get; init; } = "#191919";
    public string Selected { get; init; } = "#2D4478";
    public string ControlBorder { get; init; } = "#333333";
    public string DisabledControl { get; init; } = "#232323";
    public string Popup { get; init; } = "#242424";
    public string StrongBorder { get; init; } = "#333333";
    public string SliderTrack { get; init; } = "#3B3B3B";
    public string Section { get; init; } = "#151515";
    public string SelectedBorder { get; init; } = "#4C6FB5";
}

/// <summary>
/// Being a record, two palettes with equal strings compare equal.
/// </summary>
public sealed record DesktopPalette
{
    public string Background { get; init; } = "#181818";
    public string Card { get; init; } = "#202020";
    public string Border { get; init; } = "#2B4478";
    public string Text { get; init; } = "#F5F7FA";
    public string Muted { get; init; } = "#A6AAB1";
    public string Control { get; init; } = "#252525";
    public string ControlBorder { get; init; } = "#333333";
    public string Hover { get; init; } = "#303030";
    public string Pressed { get; init; } = "#191919";
    public string Focus { get; init; } = "#ED63FF";
    public string Attention { get; init; } = "#B4FF55";
    public string SwitchOn { get; init; } = "#B4FF55";
    public string SwitchOff { get; init; } = "#555555";
}

public sealed record WindowPresentation(WindowContentKind Kind, WindowSizingMode Sizing)
{
    /// <summary>
    /// Layout sets both flags, so CanResizeArea and CanScale are both true for it, while Keyboard
    /// and Capture can only scale.
    /// </summary>
    public static WindowPresentation Layout { get; } = new(WindowContentKind.Layout, WindowSizingMode.Reflow | WindowSizingMode.UniformScale);

    public static WindowPresentation Keyboard { get; } = new(WindowContentKind.Keyboard, WindowSizingMode.UniformScale);

    public static WindowPresentation Capture { get; } = new(WindowContentKind.Capture, WindowSizingMode.UniformScale);

    /// <summary>
    /// HasFlag is true whenever the Reflow bit is set, whatever other bits are present.
    /// </summary>
    public bool CanResizeArea => Sizing.HasFlag(WindowSizingMode.Reflow);

    public bool CanScale => Sizing.HasFlag(WindowSizingMode.UniformScale);
}

public sealed record WindowLayoutState(int Width, int Height, double Scale = 1.0, double Opacity = 1.0)
{
    /// <summary>
    /// All bounds are inclusive. For example, 800x600 at scale 2.5 fails with the default maxScale
    /// of 2.0 but passes with 3.0. A NaN or infinite Scale or Opacity fails the IsFinite checks
    /// before any comparison.
    /// </summary>
    public bool Valid(double maxScale = 2.0)
    {
        return Width is >= 160 and <= 2048 &&
            Height is >= 160 and <= 1600 &&
            double.IsFinite(Scale) &&
            Scale >= 0.45 &&
            Scale <= maxScale &&
            double.IsFinite(Opacity) &&
            Opacity >= 0.1 &&
            Opacity <= 1;
    }
}
