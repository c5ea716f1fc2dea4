namespace App;

/// <summary>
/// Icon names used by the settings renderer, and the two rich-text markers: BgIcon opens a
/// highlighted span and Pin closes it.
/// </summary>
internal static class LucideIcons
{
    internal const string Empty = "";
    internal const string Pin = "pin";
    internal const string Unpin = "pin-off";
    internal const string EyeOpen = "eye";
    internal const string Check = "square-check";
    internal const string CheckEmpty = "square";
    internal const string Maximize = "maximize";
    internal const string BgIcon = "bg";
}
