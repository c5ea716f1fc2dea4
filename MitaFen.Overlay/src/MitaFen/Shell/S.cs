using Launcher;

namespace MitaFen.Shell;

/// <summary>
/// Short translation helper for host messages written in English: S._("text") returns the text in
/// the current overlay language through Localizer (its catalogs, then LocalizationManager).
/// </summary>
internal static class S
{
    internal static string _(string text) => Localizer.Translate(text);
}
