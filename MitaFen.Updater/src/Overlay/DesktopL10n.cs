namespace MitaFen.Overlay;

internal static class DesktopL10n
{
    /// <summary>
    /// Returns the given text unchanged, null included; no lookup or translation happens here.
    /// </summary>
    internal static string Text(string text) => text;
}
