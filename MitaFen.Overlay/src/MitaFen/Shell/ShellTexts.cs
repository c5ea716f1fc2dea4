using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// Texts and values the toolbar and the startup splash use by name.
/// </summary>
internal static class ShellTexts
{
    /// <summary>The dashboard's name, the text the settings target list translates for it.</summary>
    public static string Dashboard => UiStrings.Eq();

    /// <summary>Message of a toolbar entry with neither an entry id nor a setting id, in the style of the toolbar validation errors.</summary>
    public const string ToolbarEntryIdMissing = "toolbar_entry_id_missing";

    /// <summary>The generic placement: ToolbarEntry's default "primary", which the toolbar groups pass as UiStrings.aAg().</summary>
    public static string IconResource => UiStrings.aAg();
}
