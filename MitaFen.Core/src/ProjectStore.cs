/*
 * Turns a profile JSON string into a HubProject and writes profiles to disk by replacing the old
 * file. Parse deserializes the text, then re-reads it as a JsonDocument to reject duplicate
 * property names at chosen levels. It then checks every setting against fixed ranges, throwing
 * InvalidDataException on the first failure, and finally fills in derived workspace values. Save
 * and SaveSnapshot run the snapshot through Parse before writing, so an invalid profile never
 * reaches the live path. The file goes to a temp path first, then to a history capture, and only
 * then takes the place of the existing file.
 */
using System.Text.Json;
using System.Text;
using static MitaFen.Core.MigrationText;


// Bounded project JSON parse and atomic replacement.
namespace MitaFen.Core;
public static class ProjectStore
{
    public static HubProject Load(string path) => Parse(File.ReadAllText(path));

    public static HubProject Parse(string json)
    {
        // Deserialization runs first, so a literal JSON null throws here. The typed object is used
        // for range checks, while the JsonDocument below is used only for structure checks.
        var project = JsonSerializer.Deserialize<HubProject>(json, Options) ?? throw new InvalidDataException(Text.Profile);
        using var document = JsonDocument.Parse(json);
        // Duplicate names are checked only on the root, each workspace, each window and each dock
        // edge outset value. Objects nested deeper are not scanned.
        RejectDuplicateProperties(document.RootElement);
        if (document.RootElement.TryGetProperty(Text.Workspaces, out var workspaces) && workspaces.ValueKind == JsonValueKind.Array)
            foreach (var workspace in workspaces.EnumerateArray())
            {
                // This call comes before the object check on the next line, which is harmless
                // because the helper returns early on non-objects.
                RejectDuplicateProperties(workspace);
                if (workspace.ValueKind != JsonValueKind.Object) continue;
                if (workspace.TryGetProperty(Text.Windows, out var windows) && windows.ValueKind == JsonValueKind.Array)
                    foreach (var window in windows.EnumerateArray()) RejectDuplicateProperties(window);
                if (workspace.TryGetProperty(Text.DockEdgeOutsets, out var outsets) && outsets.ValueKind == JsonValueKind.Object)
                    foreach (var edge in outsets.EnumerateObject()) RejectDuplicateProperties(edge.Value);
            }
        // When the profile has no settings transparency property, exact old default values are
        // moved to new ones. For example, a hint transparency of 35 becomes 15 and a settings
        // transparency of 20 becomes 10. Any other value is kept as it is.
        if (!document.RootElement.TryGetProperty(Text.SettingsBackgroundTransparency, out _))
        {
            if (project.HintBackgroundTransparency == 35) project.HintBackgroundTransparency = 15;
            if (project.InterfaceBackgroundTransparency == 35) project.InterfaceBackgroundTransparency = 15;
            if (project.SettingsBackgroundTransparency == 20) project.SettingsBackgroundTransparency = 10;
        }
        // A null workspace list, null workspace, null window list or null window entry is rejected
        // here. Later loops rely on this and dereference these without further checks.
        if (project.Workspaces is null || project.Workspaces.Any(static w => w?.Windows is null || w.Windows.Any(static x => x is null))) throw new InvalidDataException(Text.InvalidNullWorkspaceWindow);
        foreach (var workspace in project.Workspaces) workspace.Widgets?.Validate();
        // Up to 128 dock entries are allowed. Each needs a non-blank key and parent, a finite
        // Along within -1..1 and a defined Edge.
        if (project.PanelDocks is null || project.PanelDocks.Count > 128 || project.PanelDocks.Any(static dock => string.IsNullOrWhiteSpace(dock.Key) || dock.Value is null || string.IsNullOrWhiteSpace(dock.Value.Parent) || !float.IsFinite(dock.Value.Along) || Math.Abs(dock.Value.Along) > 1f || !Enum.IsDefined(dock.Value.Edge))) throw new InvalidDataException(Text.PanelDockList);
        var graph = new PanelDockGraph();
        // Attach returning false for any entry rejects the whole profile as a dock cycle.
        foreach (var dock in project.PanelDocks) if (!graph.Attach(dock.Key, dock.Value)) throw new InvalidDataException(Text.PanelDockCycle);
        // Widths must be within 298..1084 and heights within 162..714, both inclusive.
        if (project.WidgetLayouts is null || project.WidgetLayouts.Any(static size => size.Value is null || size.Value.Width < 298 || size.Value.Width > 1084 || size.Value.Height < 162 || size.Value.Height > 714)) throw new InvalidDataException(Text.WidgetLayoutEntries);
        if (!Enum.IsDefined(project.PrimaryGrabStick) || project.PrimaryGrabStick == GrabStickAction.None || !Enum.IsDefined(project.SecondaryGrabStick)) throw new InvalidDataException(Text.GrabStickAction);
        // Only the four system window ids are accepted, so there are at most four entries. Each
        // layout is checked against the maximum scale for its own id.
        if (project.WindowLayouts is null || project.WindowLayouts.Count > 4 || project.WindowLayouts.Any(static window => window.Key is not (SystemWindowIds.Chat or SystemWindowIds.Keyboard or SystemWindowIds.Wrist or SystemWindowIds.Desktop) || window.Value is null || !window.Value.Valid(WindowSizePolicy.MaxScaleFor(window.Key)))) throw new InvalidDataException(Text.WindowLayoutEntries);
        if (project.WidgetPlacements is null || project.WidgetPlacements.Count > 128 || project.WidgetPlacements.Any(static p => p.Value is null || !p.Value.Valid())) throw new InvalidDataException(Text.WidgetPlacements);
        // A picker height of 0 passes, as do values from 228 to 714. A value of 100 fails.
        if (!double.IsFinite(project.InterfaceFontScale) || project.InterfaceFontScale is < 0.8 or > 1.25 || project.WidgetPickerHeight is not (0 or >= 228 and <= 714)) throw new InvalidDataException(Text.InterfaceSizing);
        if (project.WidgetSizes is null || project.WidgetSizes.Any(static size => !double.IsFinite(size.Value) || size.Value < 0.45 || size.Value > 2)) throw new InvalidDataException(Text.WidgetSizes);
        if (project.KeyboardLayout is < 0 or > 2 || project.ClockDateFormat is < 0 or > 2 || project.WristVisibilityLevel is < 0 or > 2 || project.CapturePerformance is < 0 or > 2) throw new InvalidDataException(Text.ChoiceSettings);
        if (project.WristDefaultPage is < 0 or > 2) throw new InvalidDataException(Text.WristDefaultPage);
        if (project.WristDefaultPageId?.Length > 256) throw new InvalidDataException(Text.WristDefaultPageId);
        // There must be exactly three metrics, all distinct and all defined. For example, [A, A,
        // B] fails because Distinct yields two.
        if (project.WristMetrics is not { Length: 3 } || project.WristMetrics.Distinct().Count() != 3 || project.WristMetrics.Any(static m => !Enum.IsDefined(m))) throw new InvalidDataException(Text.WristMetrics);
        if (project.KeyboardHideSeconds is < 5 or > 300) throw new InvalidDataException(Text.KeyboardHideSeconds);
        // InRange also rejects NaN and infinities, so each setting must be a finite value inside
        // its inclusive bounds.
        if (!InRange(project.NotificationDurationSeconds, 3, 60) || !InRange(project.OperationHintDistance, .3, 1.5) || !InRange(project.OperationHintScale, .4, 1.5) || !InRange(project.HintBackgroundTransparency, 0, 90) || !InRange(project.InterfaceBackgroundTransparency, 0, 90) || !InRange(project.SettingsBackgroundTransparency, 0, 90) || !InRange(project.HintHoverDelayMs, 100, 2000) || !InRange(project.HintVerticalDegrees, -35, 10)) throw new InvalidDataException(Text.AppRangeSettings);
        // Accepting unknown schema versions while falling back to defaults can silently erase settings
        // that an older build cannot represent.
        if (project.SchemaVersion != 1 || project.Workspaces.Count == 0) throw new InvalidDataException(Text.UnsupportedSystemWristSchema);
        // The main Wrist block must exist and carry in-range values. The loop further down repeats
        // these checks and adds mount checks for all three wrist blocks.
        if (project.Wrist is null || !double.IsFinite(project.Wrist.Size) || project.Wrist.Size < .3 || project.Wrist.Size > 1.5 || !double.IsFinite(project.Wrist.Opacity) || project.Wrist.Opacity < .4 || project.Wrist.Opacity > 1 || !double.IsFinite(project.Wrist.OffsetX) || !double.IsFinite(project.Wrist.OffsetY)) throw new InvalidDataException(Text.WristSettings);
        if (!double.IsFinite(project.SettingsScale) || project.SettingsScale is < .45 or > 2) throw new InvalidDataException(Text.SettingsScale);
        if (project.KeyboardPlacement is { } k && !k.Valid()) throw new InvalidDataException(Text.KeyboardPlacement);
        if (!double.IsFinite(project.KeyboardScale) || project.KeyboardScale is < .45 or > 3) throw new InvalidDataException(Text.KeyboardScale);
        if (!double.IsFinite(project.DesktopScrollSpeed) || project.DesktopScrollSpeed is < .5 or > 10) throw new InvalidDataException(Text.DesktopScroll);
        if (!double.IsFinite(project.CaptureSharpness) || project.CaptureSharpness is < 0 or > 1) throw new InvalidDataException(Text.Sharpness);
        if (!double.IsFinite(project.CaptureBrightness) || project.CaptureBrightness is < .25 or > 2) throw new InvalidDataException(Text.Brightness);
        if (project.SimulatedHdr is < 0 or > 2) throw new InvalidDataException(Text.HdrLevel);
        if (project.GrabStabilizationLevel is < 0 or > 3) throw new InvalidDataException(Text.GrabStabilization);
        if (project.PointerStabilizationLevel is < 0 or > 3) throw new InvalidDataException(Text.PointerStabilization);
        if (project.WorkspaceAutoHideSeconds < 0 || project.WorkspaceAutoHideSeconds > 300) throw new InvalidDataException(Text.WorkspaceAutoHide);
        // The active workspace is the one whose Id matches ActiveWorkspaceId, or else the first
        // one. The earlier Count == 0 check means index 0 always exists here.
        var active = project.Workspaces!.FirstOrDefault(w => w.Id == project.ActiveWorkspaceId) ?? project.Workspaces[0];
        var shared = project.EnsureWorkspaceOptions(active);
        // The shared options are copied by a JSON round trip with default serializer options. The
        // copy is validated together with the workspaces, so the normalization inside the loop
        // changes the copy, not shared.
        var sharedAlias = JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(shared))!;
        foreach (var collection in project.Workspaces.Append(sharedAlias!))
        {
            if (collection.ControllerBindings is null) throw new InvalidDataException(Text.ControllerBindingsMissing);
            ControllerBindingDefaults.Validate(collection.ControllerBindings);
            // The toolbar may hold at most 32 distinct, non-null entries with bounded id lengths.
            // Wrist bindings may hold at most 64 entries, with non-blank keys of up to 256
            // characters and non-empty Guids.
            if (collection.ExtensionToolbar is null || collection.ExtensionWristBindings is null || collection.ExtensionToolbar.Count > 32 || collection.ExtensionWristBindings.Count > 64 || collection.ExtensionToolbar.Distinct().Count() != collection.ExtensionToolbar.Count || collection.ExtensionToolbar.Any(static p => p is null || string.IsNullOrWhiteSpace(p.ExtensionId) || p.ExtensionId.Length > 128 || string.IsNullOrWhiteSpace(p.ActionId) || p.ActionId.Length > 64) || collection.ExtensionWristBindings.Any(static b => string.IsNullOrWhiteSpace(b.Key) || b.Key.Length > 256 || b.Value == Guid.Empty)) throw new InvalidDataException(Text.ExtensionBindingState);
            if (collection.AutoHideSeconds is < 0 or > 300) throw new InvalidDataException(Text.CollectionWindowAutoHide);
            if (!double.IsFinite(collection.Opacity) || collection.Opacity is < 0.1 or > 1) throw new InvalidDataException(Text.CollectionOpacity);
            if (collection.StageListEdge is < -1 or > 3 || !double.IsFinite(collection.StagePreviewScale) || collection.StagePreviewScale is < .5 or > 2) throw new InvalidDataException(Text.StageSettings);
            if (collection.StageHeight is { } height && (!double.IsFinite(height) || height < 20)) throw new InvalidDataException(Text.StageHeight);
            if (!double.IsFinite(collection.StageListAngle) || Math.Abs(collection.StageListAngle) > 70) throw new InvalidDataException(Text.StageListAngle);
            if (collection.BindingPositions is null || collection.BindingPositions.Any(static entry => !Enum.IsDefined(entry.Key) || entry.Value is null || !entry.Value.Valid())) throw new InvalidDataException(Text.BindingPositions);
            if (collection.CustomPositions is null || collection.CustomPositions.Any(static entry => !Enum.IsDefined(entry.Key) || entry.Value is null || !entry.Value.Valid()) || collection.PlacementOffsets is null || collection.PlacementOffsets.Any(static entry => !Enum.IsDefined(entry.Key) || entry.Value is null || !entry.Value.Valid())) throw new InvalidDataException(Text.CollectionOffsets);
            if (collection.PlacementDistanceRatio is { } distanceRatio && (!double.IsFinite(distanceRatio) || distanceRatio is < .005 or > 5)) throw new InvalidDataException(Text.CollectionPlacementDistance);
            if (collection.PlacementDistanceVersion is < 0 or > 1) throw new InvalidDataException(Text.CollectionPlacementMetadata);
            // Normalization runs after the distance ratio and version checks and before the ratio
            // range checks below, so those checks see normalized values.
            collection.NormalizePlacementDistance();
            if (!double.IsFinite(collection.PlacementTiltDegrees) || Math.Abs(collection.PlacementTiltDegrees) > 70 || new double?[] { collection.PlacementXRatio, collection.PlacementYRatio }.Any(static value => value is { } number && (!double.IsFinite(number) || Math.Abs(number) > 100)) || collection.PlacementForwardRatio is { } radialRatio && (!double.IsFinite(radialRatio) || radialRatio is < 0 or > 100)) throw new InvalidDataException(Text.CollectionPlacementRatios);
            if (!double.IsFinite(collection.KeyboardTiltDegrees) || collection.KeyboardTiltDegrees is < 0 or > 70) throw new InvalidDataException(Text.KeyboardTilt);
            if (!double.IsFinite(collection.Scale) || collection.Scale is < .45 or > 2 || !double.IsFinite(collection.PlacementX) || Math.Abs(collection.PlacementX) > .5 || !double.IsFinite(collection.PlacementY) || Math.Abs(collection.PlacementY) > .5 || !double.IsFinite(collection.PlacementForward) || collection.PlacementForward is < 0 or > 1 || !double.IsFinite(collection.KeyboardOffset) || Math.Abs(collection.KeyboardOffset) > 1) throw new InvalidDataException(Text.CollectionPlacement);
            if (!Enum.IsDefined(collection.Follow) || !double.IsFinite(collection.Gap) || collection.Gap is < 0 or > 200) throw new InvalidDataException(Text.CollectionFollowGap);
            collection.ValidateSpatialWindows();
            // Window offsets and slides must be finite and within ±10000. Width and height must be
            // at least 20, and opacity within 0.1..1.
            foreach (var window in collection.Windows) if (!double.IsFinite(window.EdgeSlide) || Math.Abs(window.EdgeSlide) > 10000 || !Enum.IsDefined(window.AttachedSide) || !double.IsFinite(window.LayoutOffsetX) || !double.IsFinite(window.LayoutOffsetY) || Math.Abs(window.LayoutOffsetX) > 10000 || Math.Abs(window.LayoutOffsetY) > 10000 || !Enum.IsDefined(window.SourceKind) || !double.IsFinite(window.X) || !double.IsFinite(window.Y) || !double.IsFinite(window.Width) || !double.IsFinite(window.Height) || !double.IsFinite(window.Opacity) || window.Width < 20 || window.Height < 20 || window.Opacity is < .1 or > 1) throw new InvalidDataException(Text.CollectionWindowLayout);
        }
        // Only LeftHand and RightHand keys are allowed, so there can be at most two entries, each
        // with a valid layout.
        if (project.HandWristLayouts is null || project.HandWristLayouts.Count > 2 || project.HandWristLayouts.Any(static l => l.Key is not (FollowTarget.LeftHand or FollowTarget.RightHand) || l.Value is null || !l.Value.Valid())) throw new InvalidDataException(Text.HandWristLayouts);
        // Some saved profiles/imports leave the left/right wrist preference
        // blocks null. Skip them instead of dereferencing null.
        foreach (var w in new[] { project.Wrist, project.LeftWrist, project.RightWrist }.Where(static w => w is not null))
            if (!double.IsFinite(w!.Size) || w.Size < .3 || w.Size > 1.5 || !double.IsFinite(w.Opacity) || w.Opacity < .4 || w.Opacity > 1 || !double.IsFinite(w.OffsetX) || !double.IsFinite(w.OffsetY)) throw new InvalidDataException(Text.WristPreferenceSettings);
            else
            {
                // The first three values are the mount position and the last four are the rotation
                // quaternion components.
                var mount = new[] { w.MountX, w.MountY, w.MountZ, w.RotationX, w.RotationY, w.RotationZ, w.RotationW };
                var quaternionLengthSquared = w.RotationX * w.RotationX + w.RotationY * w.RotationY + w.RotationZ * w.RotationZ + w.RotationW * w.RotationW;
                // Each position component must be within ±1. The quaternion must be close to unit
                // length: (0,0,0,1) gives 1 and passes, while (0,0,0,0.99) gives 0.9801 and fails.
                if (mount.Any(static v => !double.IsFinite(v)) || (mount.Take(3).Any(static v => Math.Abs(v) > 1) || quaternionLengthSquared is < .99 or > 1.01)) throw new InvalidDataException(Text.WristMount);
            }
        // This applies the same normalization to the live shared options that the loop applied
        // only to their validated copy.
        shared.NormalizePlacementDistance();
        foreach (var collection in project.Workspaces)
        {
            // A workspace with no auto-hide value takes the project-wide one. For example, null
            // with a project value of 30 becomes 30.
            var auto = collection.AutoHideSeconds ?? project.WorkspaceAutoHideSeconds;
            if (collection.AutoHideSeconds is null) collection.AutoHideSeconds = auto;
            // Reflow runs only after every check has passed and auto-hide is filled in.
            collection.Reflow();
        }
        return project;
    }

    /// <summary>
    /// The project is serialized with the indented options and then goes through the same validated
    /// write path as raw snapshots.
    /// </summary>
    public static void Save(string path, HubProject project) => SaveSnapshot(path, JsonSerializer.Serialize(project, Options));

    /// <summary>
    /// If the snapshot is invalid, Parse throws before any directory, temp file or history entry is
    /// touched.
    /// </summary>
    public static void SaveSnapshot(string path, string snapshot)
    {
        // Validate with the exact production parser before replacing the live profile.
        Parse(snapshot);
        // The full path is resolved first so that a bare file name still yields its parent
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file sits beside the target, so the later replace or move stays within one
        // directory.
        var temp = path + ".tmp";
        try
        {
            // FileMode.Create truncates any leftover temp file, and FileShare.None blocks other
            // access while writing.
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(file, new UTF8Encoding(false)))
            {
                writer.Write(snapshot);
                writer.Flush();
                // Flushing the writer, then the stream to disk, makes the content durable before
                // the temp file takes the place of the live one.
                file.Flush(flushToDisk: true);
            }
            // History is captured while both the current file and the new temp file still exist.
            ConfigurationHistory.CaptureAutomatic(path, temp);
            // An existing profile is replaced and its previous content is kept as a .bak file,
            // with metadata errors ignored. With no existing file, the temp file is simply moved
            // into place.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
        }
        finally
        {
            // After a successful replace or move the temp file is gone. If any step threw, the
            // partial temp file is removed here.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// These options are also passed to Deserialize in Parse. The indented setting only affects
    /// writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// The comparison is ordinal, so "a" and "A" count as different names. Only the direct
    /// properties of this one object are compared. The thrown JsonException carries the duplicate
    /// name as its path and has no message.
    /// </summary>
    internal static void RejectDuplicateProperties(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject()) if (!names.Add(property.Name)) throw new JsonException(null, property.Name, null, null);
    }

    /// <summary>
    /// Both bounds are inclusive. NaN and infinities always return false, whatever the bounds.
    /// </summary>
    internal static bool InRange(double value, double minimum, double maximum) => double.IsFinite(value) && value >= minimum && value <= maximum;
}
