namespace MitaFen.Core;

internal static class Strings
{
    /// <summary>
    /// Internal, so unlike the MigrationText messages only this assembly can reference it.
    /// </summary>
    internal const string ControllerBindingsInvalid = "Invalid controller bindings.";
}
