using MitaFen.Core;

namespace App.Controls;

/// <summary>
/// Shared overlay colours, taken from the default theme palette so that painters that have no
/// theme at hand draw in the same colours, and the raster density overlay surfaces are painted at.
/// </summary>
internal static class Palette
{
    /// <summary>Raster density of a named overlay panel, the density the other panel painters pass.</summary>
    private const int PanelDensity = 2;

    public static string Text => ThemeDefinition.Default.Palette.Text;

    public static string Muted => ThemeDefinition.Default.Palette.Muted;

    public static string Attention => ThemeDefinition.Default.Palette.Attention;

    /// <summary>
    /// Density for the surface with this key; a painter without a surface key draws at 1.
    /// </summary>
    public static int Resolve(string surface) => string.IsNullOrEmpty(surface) ? 1 : PanelDensity;

    public static int ForKind(string kind) => Resolve(kind);

    /// <summary>Pixels per DIP for text measured for the surface with this key.</summary>
    public static double A(string surface) => Resolve(surface);
}
