namespace MitaFen.Core;

/// <summary>
/// Property names ProjectStore reads from the raw profile JSON, and the messages it fails with.
/// </summary>
public static class MigrationText
{
    /// <summary>
    /// The first names are JSON property names. The remaining constants are messages, and
    /// ConfigurationHistory.Read shows a load failure's message as the revision error.
    /// </summary>
    public static class Text
    {
        /// <summary>
        /// nameof ties each name to its property, so renaming the property also changes the name
        /// looked up in stored JSON.
        /// </summary>
        public const string Workspaces = nameof(HubProject.Workspaces);
        public const string Windows = nameof(Workspace.Windows);
        /// <summary>
        /// The constant's name differs from its value, which is "PlacementOffsets".
        /// </summary>
        public const string DockEdgeOutsets = nameof(Workspace.PlacementOffsets);
        public const string SettingsBackgroundTransparency = nameof(HubProject.SettingsBackgroundTransparency);

        public const string Profile = "The profile is empty.";
        public const string InvalidNullWorkspaceWindow = "The profile has a missing workspace or window.";
        public const string PanelDockList = "Invalid panel dock list.";
        public const string PanelDockCycle = "Panel docks form a cycle.";
        public const string WidgetLayoutEntries = "Invalid widget layout sizes.";
        public const string GrabStickAction = "Invalid grab stick action.";
        public const string WindowLayoutEntries = "Invalid system window layouts.";
        public const string WidgetPlacements = "Invalid widget placements.";
        public const string InterfaceSizing = "Invalid interface font scale or widget picker height.";
        public const string WidgetSizes = "Invalid widget sizes.";
        public const string ChoiceSettings = "Invalid keyboard, clock, wrist visibility or capture choice.";
        public const string WristDefaultPage = "Invalid wrist default page.";
        public const string WristDefaultPageId = "Wrist default page id is too long.";
        /// <summary>
        /// The HubProject default, Cpu, Gpu and Memory, is three distinct metrics.
        /// </summary>
        public const string WristMetrics = "Wrist metrics must be three distinct known metrics.";
        /// <summary>
        /// The HubProject default of 30 seconds lies inside this range.
        /// </summary>
        public const string KeyboardHideSeconds = "Keyboard hide delay must be 5-300 seconds.";
        public const string AppRangeSettings = "Hint, notification or background setting out of range.";
        public const string UnsupportedSystemWristSchema = "Unsupported profile schema or no workspace.";
        public const string WristSettings = "Invalid wrist settings.";
        public const string SettingsScale = "Invalid settings scale.";
        public const string KeyboardPlacement = "Invalid keyboard placement.";
        public const string KeyboardScale = "Invalid keyboard scale.";
        public const string DesktopScroll = "Invalid desktop scroll speed.";
        public const string Sharpness = "Invalid capture sharpness.";
        public const string Brightness = "Invalid capture brightness.";
        public const string HdrLevel = "Invalid simulated HDR level.";
        public const string GrabStabilization = "Invalid grab stabilization level.";
        public const string PointerStabilization = "Invalid pointer stabilization level.";
        /// <summary>
        /// The HubProject default of 12 seconds lies inside this range.
        /// </summary>
        public const string WorkspaceAutoHide = "Workspace auto-hide must be 0-300 seconds.";
        public const string ControllerBindingsMissing = "Controller bindings are missing.";
        public const string ExtensionBindingState = "Invalid extension toolbar or wrist bindings.";
        public const string CollectionWindowAutoHide = "Workspace window auto-hide must be 0-300 seconds.";
        public const string CollectionOpacity = "Invalid workspace opacity.";
        public const string StageSettings = "Invalid stage list edge or preview scale.";
        public const string StageHeight = "Invalid stage height.";
        public const string StageListAngle = "Invalid stage list angle.";
        public const string BindingPositions = "Invalid binding positions.";
        public const string CollectionOffsets = "Invalid custom positions or placement offsets.";
        public const string CollectionPlacementDistance = "Invalid placement distance.";
        public const string CollectionPlacementMetadata = "Invalid placement distance version.";
        public const string CollectionPlacementRatios = "Invalid placement tilt or ratios.";
        public const string KeyboardTilt = "Invalid keyboard tilt.";
        public const string CollectionPlacement = "Invalid workspace placement.";
        public const string CollectionFollowGap = "Invalid follow target or gap.";
        public const string CollectionWindowLayout = "Invalid window layout.";
        public const string HandWristLayouts = "Invalid hand wrist layouts.";
        public const string WristPreferenceSettings = "Invalid wrist preferences.";
        public const string WristMount = "Invalid wrist mount.";
    }
}
