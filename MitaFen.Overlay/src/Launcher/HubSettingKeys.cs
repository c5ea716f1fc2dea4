using Localization;

namespace Launcher;

/// <summary>
/// Keys of the host settings the hub itself owns. The project settings share their keys with the
/// project-setting capability (HubProjectHelpers.ApplyProjectSetting), and a key that a provider
/// may override is also the slot the runtime resolves it from; the toolbar writes the workspace
/// auto-hide pair under the same keys (StageWindow.Toolbar).
/// </summary>
internal static class HubSettingKeys
{
    internal const string Language = "language";
    internal const string InterfaceFontScale = nameof(UiStrings.ju);
    internal const string ReduceMotion = nameof(UiStrings.jU);
    internal const string KeyboardLayout = nameof(UiStrings.jt);
    internal const string Performance = nameof(UiStrings.jV);
    internal const string CaptureBrightness = "captureBrightness";
    internal const string CaptureSharpness = "captureSharpness";
    internal const string SimulatedHdr = "simulatedHdr";
    internal const string DesktopTouchMode = "desktopTouchMode";
    internal const string Selection = "selection";
    internal const string WindowAutoHide = nameof(UiStrings.sZ);
    internal const string WindowAutoHideSeconds = nameof(UiStrings.sz);
    internal const string WindowArrangementStyle = "windowArrangementStyle";
    internal const string WindowOpacity = "windowOpacity";
    internal const string SeatedOverlayAnchorBone = "seatedOverlayAnchorBone";
    internal const string SeatedOverlayOpacity = "seatedOverlayOpacity";
    internal const string SeatedOverlayUseBodyAnchor = "seatedOverlayUseBodyAnchor";
    internal const string SeatedOverlayUseBodyOrientation = "seatedOverlayUseBodyOrientation";
    internal const string SeatedOverlayGazeEnabled = "seatedOverlayGazeEnabled";
    internal const string SeatedOverlayKeyboardNavigationEnabled = "seatedOverlayKeyboardNavigationEnabled";
}

/// <summary>
/// The two codes of the desktop touch mode choice; the hub reports the same codes as a panel's
/// desktop input mode.
/// </summary>
internal static class DesktopTouchMode
{
    internal static class Enabled
    {
        internal static string Code => UiStrings.nI();
    }

    internal static class Disabled
    {
        internal static string Code => UiStrings.nh();
    }
}

/// <summary>
/// The two codes of a workspace's window arrangement, the same as the workspace's layout mode.
/// </summary>
internal static class WindowArrangementStyle
{
    internal static class Absolute
    {
        internal static string Code => UiStrings.Ta();
    }

    internal static class Stage
    {
        internal static string Code => UiStrings.Mn();
    }
}

/// <summary>
/// Target kinds a seated-overlay setting applies to.
/// </summary>
internal static class HostSlots
{
    internal static class SeatedOverlay
    {
        internal const string Slot = "slotSeatedOverlay";
        internal const string Selectable = "slotSeatedOverlaySelectable";
    }
}

/// <summary>
/// Settings groups of the editable hub settings.
/// </summary>
internal static class ProjectSettingGroups
{
    internal const string General = "general";
    internal const string Display = "display";
    internal const string Advanced = "advanced";
}

/// <summary>
/// The overlay settings target: its kind is also its id, and it names no workspace.
/// </summary>
internal static class HostSettingsTargetKinds
{
    internal static string Overlay => UiStrings.se();
}

/// <summary>
/// The workspace settings target: its kind is also its id, and the workspace id names the
/// workspace.
/// </summary>
internal static class HubScope
{
    internal static class Workspace
    {
        internal static string Code => UiStrings.FrameWindow();
    }
}
