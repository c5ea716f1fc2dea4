/*
 * Defines the theme as an immutable record whose defaults form a complete theme. Validate rejects
 * any theme whose schema version is not 1, whose id is blank, or whose font scale falls outside
 * 0.8 to 1.25. It also rejects invalid metric and color values.
 */
namespace MitaFen.Core;
public sealed record ThemeDefinition {
    public static ThemeDefinition Default { get; } = new();
    public int SchemaVersion { get; init; } = 1;
    public string Id { get; init; } = "vr-dark";
    public ThemePalette Palette { get; init; } = new();
    public DesktopPalette Desktop { get; init; } = new();
    public double FontScale { get; init; } = 1;
    public UiMetrics Metrics { get; init; } = new();
    public void Validate() {
        if (SchemaVersion != 1 || string.IsNullOrWhiteSpace(Id) || Palette is null || Desktop is null) throw new ArgumentException("Invalid theme");
        if (!double.IsFinite(FontScale) || FontScale < .8 || FontScale > 1.25) throw new ArgumentException("Invalid font scale");
        if (Metrics is null) throw new ArgumentException("Missing metrics");
        // Reflection covers every public property of UiMetrics, so each one, including any added
        // later, must be a finite double above 0 and at most 128.
        foreach (var item in typeof(UiMetrics).GetProperties()) {
            object? raw = item.GetValue(Metrics);
            if (raw is not double d || !double.IsFinite(d) || d <= 0 || d > 128) throw new ArgumentException("Invalid metric " + item.Name);
        }
        // Each public property of both palettes must be a string such as "#1A2B3C"; a three-digit
        // "#FFF" or a null value throws.
        foreach (object group in new object[] { Palette, Desktop })
            foreach (var item in group.GetType().GetProperties())
                if (item.GetValue(group) is not string color || !System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$"))
                    throw new ArgumentException("Invalid color " + item.Name);
    }
}
