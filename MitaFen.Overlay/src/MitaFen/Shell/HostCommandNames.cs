using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// Ids of the built-in host actions. Each id is the one Launcher.HostCatalog.BuildActions
/// registers (a shared prefix plus the action, or a single name), so FindAction resolves every
/// command handled in ExecuteCommand.
/// </summary>
internal static class Commands
{
    internal const string ShowKeyboard = nameof(UiStrings.sE) + nameof(UiStrings.sd);
    internal const string HideKeyboard = nameof(UiStrings.sE) + nameof(UiStrings.kp);
    internal const string OpenWorkspace = nameof(UiStrings.sH) + nameof(UiStrings.sf);
    internal const string CloseWorkspace = nameof(UiStrings.sH) + nameof(UiStrings.nF);
    internal const string EnableStageOverlay = nameof(UiStrings.sH) + nameof(UiStrings.sG);
    internal const string DisableStageOverlay = nameof(UiStrings.sH) + nameof(UiStrings.sg);
    internal const string SwitchWorkspace = nameof(UiStrings.sH) + nameof(UiStrings.jZ);
    internal const string ShowSettings = nameof(UiStrings.sh);
    internal const string HideSettings = nameof(UiStrings.sj);
    internal const string ShowPanel = nameof(UiStrings.sK) + nameof(UiStrings.sd);
    internal const string ClosePanel = nameof(UiStrings.sK) + nameof(UiStrings.kp);
    internal const string FocusPanel = nameof(UiStrings.sK) + nameof(UiStrings.Mn);
    internal const string ResizePanel = nameof(UiStrings.sL);
    internal const string ResetPanelSize = nameof(UiStrings.sN);
    internal const string SetPanelOpacity = nameof(UiStrings.sn);
    internal const string AttachPanelToHand = nameof(UiStrings.sO);
    internal const string DetachPanelFromHand = nameof(UiStrings.sP);
    internal const string SetPanelPinning = nameof(UiStrings.sp);
    internal const string AddSource = nameof(UiStrings.ss);
    /// <summary>
    /// Shared by the commands on a captured source window (close, extract, return).
    /// </summary>
    internal const string SourcePrefix = nameof(UiStrings.su);
    internal const string CloseSource = SourcePrefix + nameof(UiStrings.st);
    internal const string ExtractSource = SourcePrefix + nameof(UiStrings.sU);
    internal const string ReturnSource = SourcePrefix + nameof(UiStrings.kr);
}

/// <summary>
/// Target kinds of host actions, as HostCatalog lists them in each action's TargetKinds.
/// </summary>
internal static class Kinds
{
    internal const string Workspace = nameof(UiStrings.FrameWindow);
    internal const string Panel = nameof(UiStrings.LayoutDrag);
    internal const string Widget = nameof(UiStrings.sk);
    internal const string ServiceRestart = nameof(UiStrings.se);
}

/// <summary>
/// Argument names of host actions, as HostCatalog declares them in the parameter schemas.
/// </summary>
internal static class Keys
{
    internal const string Category = nameof(UiStrings.sI);
    internal const string ChildIndex = nameof(UiStrings.RX);
    internal const string Width = nameof(UiStrings.sl);
    internal const string Height = nameof(UiStrings.sM);
    internal const string Scale = nameof(UiStrings.sm);
    internal const string Opacity = nameof(UiStrings.nB);
    internal const string Hand = nameof(UiStrings.so);
    internal const string Pinned = nameof(UiStrings.sQ);
    internal const string AutoHide = nameof(UiStrings.sR);
    internal const string FixedInWorld = nameof(UiStrings.sr);
    internal const string RevealInView = nameof(UiStrings.sS);
    internal const string SourceId = nameof(UiStrings.sT);
}

/// <summary>
/// Values of the hand argument of AttachPanelToHand (the enum in its HostCatalog schema).
/// </summary>
internal static class Hands
{
    internal const string Left = nameof(UiStrings.No);
}

/// <summary>
/// Reason codes a refused or failed host action reports.
/// </summary>
internal static class HostActionErrors
{
    internal const string UnknownAction = "unknown_action";
    internal const string TargetMismatch = "target_mismatch";
    internal const string WorkspaceMismatch = "workspace_mismatch";
    internal const string Unauthorized = "unauthorized";
    internal const string Unavailable = "unavailable";
    internal const string Unsupported = "unsupported";
    internal const string SystemVisible = "system_visible";
    internal const string Busy = "busy";
    internal const string Docked = "docked";
    internal const string Invalid = "invalid";
    internal const string InvalidRequest = "invalid_request";
    internal const string MissingArguments = "missing_arguments";
    internal const string StaleRevision = "stale_revision";
    internal const string OperationFailed = "operation_failed";
}

/// <summary>
/// Ids of captured content windows are this prefix and the window id (MitaFen.Core
/// WindowTarget.Content).
/// </summary>
internal static class ContentWindow
{
    internal const string Prefix = "content:";
}

/// <summary>
/// Keys of the built-in panels, the same keys IsWindowOpen and GetViewForKey resolve (help: the
/// key its hits are collected under).
/// </summary>
internal static class Panels
{
    internal const string Keyboard = nameof(UiStrings.KeyboardWindow);
    internal const string Settings = nameof(UiStrings.SettingsWindow);
    internal const string SourcePicker = nameof(UiStrings.SourceWindow);
    internal const string WidgetMenu = nameof(UiStrings.WidgetMenu);
    internal const string Help = nameof(UiStrings.Help);
}
