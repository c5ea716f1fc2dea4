/*
 * Holds the application's saved settings as one mutable object that System.Text.Json reads and
 * writes, with property initializers supplying defaults for any keys a file lacks. Window, widget
 * and hand-layout data sit in dictionaries and lists next to flat scalar options. A few properties
 * marked JsonIgnore are computed from stored values and never written. EnsureWorkspaceOptions
 * lazily creates the shared workspace options from an existing workspace the first time they are
 * needed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

public sealed class HubProject
{
    /// <summary>
    /// Any JSON property with no matching member lands here and is written back on save, so fields
    /// this class does not declare survive a load and save cycle.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    public Dictionary<string, WindowLayoutState> WindowLayouts { get; set; } = new();
    public Dictionary<string, PanelDock> PanelDocks { get; set; } = new();
    public bool WidgetPresetsMigrated { get; set; }
    public Dictionary<Guid,WidgetLayoutSize> WidgetLayouts { get; set; } = new();
    public Dictionary<Guid,WidgetPlacement> WidgetPlacements { get; set; } = new();
    public Dictionary<Guid,double> WidgetSizes { get; set; } = new();
    public double InterfaceFontScale { get; set; } = 1;
    public bool WidgetSizingMigrated { get; set; }
    public int WidgetPickerHeight { get; set; }
    public bool GuidedTutorialSeen { get; set; }
    public bool GuidedTutorialCompleted { get; set; }
    public int GuidedTutorialCheckpoint { get; set; }
    public int TutorialVersion { get; set; } = 4;
    public int TutorialStep { get; set; }
    public bool TutorialCompleted { get; set; }
    public GrabStickAction PrimaryGrabStick { get; set; } = GrabStickAction.Scale;
    public GrabStickAction SecondaryGrabStick { get; set; } = GrabStickAction.Distance;
    public bool SingleHandMode { get; set; }
    public bool SingleHandGripOnly { get; set; }
    public bool SingleHandModeConfirmed { get; set; }
    public bool FlatWrist { get; set; }
    public bool WristFollowView { get; set; } = true;
    /// <summary>
    /// A file without SchemaVersion loads as 1, because the initializer value stays.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// A new project starts with one default workspace; a file that has a Workspaces array replaces
    /// this list rather than adding to it.
    /// </summary>
    public List<Workspace> Workspaces { get; set; } = [new()];
    public Guid ActiveWorkspaceId { get; set; }
    public SharedWorkspaceOptions? WorkspaceOptions { get; set; }
    /// <summary>
    /// On the first call, while WorkspaceOptions is null, the source workspace is serialized and
    /// read back as SharedWorkspaceOptions, which copies only the properties whose JSON names
    /// match; the result is stored. Later calls return the stored instance and ignore source.
    /// </summary>
    public SharedWorkspaceOptions EnsureWorkspaceOptions(Workspace source)=>WorkspaceOptions??=JsonSerializer.Deserialize<SharedWorkspaceOptions>(JsonSerializer.Serialize(source))!;
    /// <summary>
    /// Each hand has its own preferences object, and the right-hand default sets RightHand to true;
    /// Wrist alone may be null after loading.
    /// </summary>
    public WristPreferences? Wrist { get; set; } = new();
    public WristPreferences LeftWrist { get; set; } = new();
    public WristPreferences RightWrist { get; set; } = new() { RightHand = true };
    public Dictionary<FollowTarget, HandWristLayoutPreferences> HandWristLayouts { get; set; } = new();
    public bool KeyboardAutoPopup { get; set; }
    public bool? KeyboardAutoHide { get; set; } = true;
    /// <summary>
    /// An explicit KeyboardAutoHide value wins; when it is null, for example from a JSON null,
    /// auto-hide follows KeyboardAutoPopup instead.
    /// </summary>
    [JsonIgnore]
    public bool KeyboardAutoHideEnabled => KeyboardAutoHide ?? KeyboardAutoPopup;
    public int KeyboardHideSeconds { get; set; } = 30;
    public bool Clock12Hour { get; set; }
    public int ClockDateFormat { get; set; }
    public bool WristMediaEnabled { get; set; } = true;
    public bool SystemNotificationsEnabled { get; set; } = true;
    public double NotificationDurationSeconds { get; set; } = 6;
    public int WristDefaultPage { get; set; }
    public string? WristDefaultPageId { get; set; }
    public int WristVisibilityLevel { get; set; } = 2;
    /// <summary>
    /// Defaults to three metrics; a file that lists metrics replaces the whole array.
    /// </summary>
    public WristMetric[] WristMetrics { get; set; } = [WristMetric.Cpu,WristMetric.Gpu,WristMetric.Memory];
    public bool ReduceMotion { get; set; }
    public bool HapticFeedback { get; set; }
    public int CapturePerformance { get; set; } = 0;
    public bool ShowVoiceInputButton { get; set; } = true;
    public bool DesktopTouchMode { get; set; }
    public bool ShowOperationHints { get; set; }
    public double OperationHintDistance { get; set; } = 0.95;
    public double OperationHintScale { get; set; } = 1;
    public int BackgroundReadabilityVersion { get; set; } = 1;
    public double HintBackgroundTransparency { get; set; } = 78; public double HintHoverDelayMs { get; set; } = 450; public double HintVerticalDegrees { get; set; } = -15.5;
    public double SettingsBackgroundTransparency { get; set; } = .25; public double InterfaceBackgroundTransparency { get; set; } = .15;
    public bool DesktopInputEnabled { get; set; } = true;
    public bool SteamVrAutoStart { get; set; } = true;
    public int WorkspaceAutoHideSeconds { get; set; } = 12;
    public int SimulatedHdr { get; set; } = 1;
    public double CaptureBrightness { get; set; } = 1;
    public double CaptureSharpness { get; set; }
    public double DesktopScrollSpeed { get; set; }=3;
    public int GrabStabilizationLevel { get; set; } = 1;
    public int PointerStabilizationLevel { get; set; } = 1;
    /// <summary>
    /// Maps stabilization levels 0 to 3 to 120, 150, 200 and 280 ms; any other value, including
    /// negatives, gets 150, the same as the default level 1.
    /// </summary>
    [JsonIgnore]
    public double ClickProtectionMs => PointerStabilizationLevel switch {
        0 => 120,
        1 => 150,
        2 => 200,
        3 => 280,
        _ => 150,
    };
    /// <summary>
    /// Uses the same level table as ClickProtectionMs: 0.3, 0.45, 0.7 and 1 degree for levels 0 to
    /// 3, and 0.45 for anything else.
    /// </summary>
    [JsonIgnore]
    public double DesktopDragDegrees => PointerStabilizationLevel switch {
        0 => .3,
        1 => .45,
        2 => .7,
        3 => 1,
        _ => .45,
    };
    public int KeyboardLayout { get; set; }
    public double KeyboardScale { get; set; } = 1;
    public PlacementPose? KeyboardPlacement { get; set; }
    public bool KeyboardPlacementDocked { get; set; }
    public bool KeyboardPlacementRelative { get; set; }
    public double SettingsScale { get; set; } = 1;
}
