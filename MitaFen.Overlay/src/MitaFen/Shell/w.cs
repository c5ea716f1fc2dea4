namespace MitaFen.Shell;

/// <summary>
/// Hidden strings of the panel commands (HubController.PanelCommands.cs), read as properties.
/// Each returns its own name, like Localization.UiStrings.
/// </summary>
internal static class w
{
    public static string CW => nameof(CW);
    public static string DJ => nameof(DJ);
    public static string Py => nameof(Py);
    public static string R6 => nameof(R6);
    public static string TD => nameof(TD);
    public static string UB => nameof(UB);
    public static string UV => nameof(UV);
    public static string UW => nameof(UW);
    public static string UX => nameof(UX);
    public static string UY => nameof(UY);
    public static string UZ => nameof(UZ);
    public static string V0 => nameof(V0);
    public static string aQR => nameof(aQR);
    public static string aqd => nameof(aqd);
    public static string lW => nameof(lW);
    public static string nR => nameof(nR);
}
