namespace MitaFen.Core;

/// <summary>
/// Action identifiers of the bundled controller defaults. None, the empty string, means no action.
/// </summary>
public static class BuiltInActions
{
    public const string None = "";
    public const string Settings = "builtin.settings";
    public const string Keyboard = "builtin.keyboard";
    public const string Dashboard = "builtin.dashboard";
    public const string Windows = "builtin.windows";
    public const string HubSettings = "builtin.hub-settings";
}
