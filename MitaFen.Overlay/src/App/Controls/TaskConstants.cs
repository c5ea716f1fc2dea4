using Localization;
using MitaFen.UpdateCore;

namespace App.Controls;

/// <summary>
/// The logon task that starts the overlay elevated, and the elevated command that changes it.
/// </summary>
internal static class TaskConstants
{
    internal const string Schema = "http://schemas.microsoft.com/windows/2004/02/mit/task";
    internal const string TaskFormatVersion = "1.2";
    internal const string TaskSchedulerProgId = "Schedule.Service";
    /// <summary>The root folder, which always exists.</summary>
    internal const string BrokerTaskFolder = "";
    internal const string OverlayTaskNamePrefix = "MitaFen Overlay ";
    internal const string AutostartTaskDescription = "Starts the MitaFen overlay at logon.";
    internal const string PrincipalIdAttributeName = "id";
    internal const string PrincipalId = "Author";
    internal const string InteractiveTokenLogonType = "InteractiveToken";
    internal const string HighestPrivilegesRunLevel = "HighestAvailable";
    internal const string MultipleInstancesPolicy = "IgnoreNew";
    internal const string UnlimitedExecutionTime = "PT0S";
    internal const string OverlayExecutableName = UpdatePaths.MainExe;
    internal const string LegacyDesktopManagerExecutableName = "MitaFen.exe";
    internal const string LegacyAutostartArguments = "";
    /// <summary>A logon start runs the admin broker.</summary>
    internal static string OverlayAutostartArguments => AdminBrokerClient.BrokerArgument;
    /// <summary>The elevated helper's arguments: this command, the action, then the SID.</summary>
    internal static string ApplyCommand => UiStrings.AutostartTaskCommand() + " ";
    internal static string EnableAction => UiStrings.EnableOption();
    internal static string DisableAction => UiStrings.DisableOption();
}
