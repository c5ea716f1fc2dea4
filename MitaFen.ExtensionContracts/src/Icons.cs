namespace MitaFen.ExtensionContracts;

/// <summary>
/// Resource names of built-in toolbar icons.
/// </summary>
public static class Icons
{
    public const string Activity = "activity";
}
