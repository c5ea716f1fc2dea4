namespace App.Controls;

/// <summary>
/// How the hub names its SteamVR overlays: key prefix, then the process id, then the group's
/// prefixed name; the display name is the prefix and the name.
/// </summary>
internal static class HubIdentity
{
    internal const string KeyPrefix = "mitafen.hub.";
    /// <summary>The prefix of overlays outside an isolated group.</summary>
    internal const string Namespace = "shared/";
    internal const string DisplayPrefix = "MitaFen ";
}
