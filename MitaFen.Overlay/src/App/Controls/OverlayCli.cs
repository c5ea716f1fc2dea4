using Localization;
using MitaFen.UpdateCore;

namespace App.Controls;

/// <summary>
/// Arguments of the elevated start: the command, the requester's process id and the token of the
/// event it waits on, and an optional minimized flag.
/// </summary>
internal static class OverlayCli
{
    internal static string ElevationCommand => UiStrings.ElevatedStartArgument();
    internal const string ArgumentSeparator = " ";
    internal static string ElevationCommandPrefix => ElevationCommand + ArgumentSeparator;
    /// <summary>The command-line flag of a start without the desktop window.</summary>
    internal static string Minimized => UiStrings.oU();
    internal const string Elevated = "elevated";
    internal const string InvalidElevationArguments = "The elevation arguments are invalid.";
}

/// <summary>
/// Environment variables that shape how an overlay process starts.
/// </summary>
internal static class OverlayProcessLifetime
{
    /// <summary>Set to "1" for a start without the desktop window, as the host sets it for its child.</summary>
    internal static string StartupEnvironmentVariable => UiStrings.cm();
    internal const string ElevationChildEnvironmentVariable = "VRDH_ELEVATION_CHILD";
}

internal static class UpdateInstallArguments
{
    internal const string GuidFormat = "D";
}

/// <summary>
/// Names of the events a start signals: the running instance's activation, and the requester of
/// an elevated start.
/// </summary>
internal static class UpdateCheckSettings
{
    internal const string StartupSignalName = "Local\\MitaFen.Activate";
    internal const string ElevatedStartupSignalPrefix = "Local\\MitaFen.Elevated.";
    internal const string ProductName = global::MitaFen.ProductInfo.Name;
    internal const string OverlayExecutableName = UpdatePaths.MainExe;
}
