/*
 * Gathers small predicate, selector and projection methods on a nested helper class, plus nested
 * closure classes that each hold a few captured values (a key, an id, a JSON payload, the owning
 * controller) so that an instance method can be passed as a delegate to LINQ queries or UI
 * callbacks. A closure's fields are assigned by its creator before its method is handed out.
 * FrameContext.IsWindowAbsent shows the pattern: it fills a WindowIdMatcher and passes
 * MatchesWindowId to Any. HitCollector adds pointer hits for one controller state to a shared
 * list. PageBuildState builds settings sections into a shared dictionary keyed by group. Several
 * window matchers compare a prefix plus the window id string against a stored key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Panels;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
private sealed partial class DelegateCache
{
internal WidgetDefinition ToWidgetDefinition(WorkspaceToolbarPanel panel)
{
// Uses the toolbar panel kind for Kind, so IsNotFixedKind rejects definitions built here.
return new WidgetDefinition { Id = panel.Id, Kind = UiStrings.ToolbarPanelKind(), Name = panel.Name };
}

internal bool HasDefinitionKind(KeyValuePair<string, ContentWindowState> entry)
{
// Returns only the window's Open flag, so as a Where predicate it keeps open content windows; no
// kind is examined.
return entry.Value.Open;
}

internal KeyLabel GetKeyCode(KeyValuePair<string, ContentWindowState> entry)
{
// Pairs the dictionary key with a label that WindowLabel derives from the window's content.
return new KeyLabel(entry.Key, WindowLabel(entry.Value.Content));
}

internal KeyLabel GetDockKey(KeyValuePair<string, WidgetView> entry)
{
return new KeyLabel(entry.Key, entry.Value.Definition.Name);
}

internal ToolbarEntryOverride ShowEntryOverride(ToolbarEntryOverride entry)
{
// The with expression yields a copy with Hidden cleared and leaves the original entry unchanged.
return entry with { Hidden = false };
}

internal string GetOverrideId(ToolbarEntryOverride entry)
{
return entry.Id;
}

internal string GetPanelName(WorkspaceToolbarPanel panel)
{
return panel.Name;
}

internal bool IsLiveStateActive(ExtensionLive live)
{
string state = live.State;
// Running, starting and loading all count as active; any other state string, including null, gives
// false.
return state == UiStrings.LiveStateRunning() || state == UiStrings.LiveStateStarting() || state == UiStrings.LiveStateLoading();
}

internal string GetDockStateKey(KeyValuePair<string, DockPanelState> entry)
{
return entry.Key;
}

internal DockPanelState GetDockStateValue(KeyValuePair<string, DockPanelState> entry)
{
return entry.Value;
}

internal Vector2 ToVector2(Vector3 point)
{
// Drops Z, projecting the point onto the XY plane.
return new Vector2(point.X, point.Y);
}

internal IEnumerable<Vector2> AsVector2Sequence(Vector2[] points)
{
return points;
}

internal float IdentityFloatA(float value)
{
return value;
}

internal float IdentityFloatB(float value)
{
return value;
}

internal string GetPanelDockKey(KeyValuePair<string, PanelDock> entry)
{
return entry.Key;
}

internal string GetEntryName(KeyValuePair<string, PanelDock> entry)
{
return entry.Key;
}

/// <summary>
/// Returns the dock value of the entry; no text is read.
/// </summary>
internal PanelDock GetFeedbackText(KeyValuePair<string, PanelDock> entry)
{
return entry.Value;
}

internal bool IsToggleEntry(ToolbarItem item)
{
return item.IsToggle;
}

internal bool IsNotToggleEntry(ToolbarItem item)
{
return !item.IsToggle;
}

internal bool IsNotToggleEntryAlt(ToolbarItem item)
{
return !item.IsToggle;
}

internal bool IsAimReady(ControllerState state)
{
// All three flags must hold, so a controller that is valid but not bound is not aim-ready.
return state.Valid && state.Bound && state.AimAvailable;
}

internal bool IsAimReadyAlt(ControllerState state)
{
return state.Valid && state.Bound && state.AimAvailable;
}

internal string DescribeEntry(ToolbarItem item)
{
// Joins label, hint, selected, enabled and the image hash with the field separator; a null Image
// leaves its last segment empty through the null-conditional call. Two items with equal fields and
// the same image hash give equal strings.
return $"{item.Label}{UiStrings.FieldSeparator()}{item.Hint}{UiStrings.FieldSeparator()}{item.Selected}{UiStrings.FieldSeparator()}{item.Enabled}{UiStrings.FieldSeparator()}{item.Image?.GetHashCode()}";
}

internal string DescribeEntryIds(ToolbarItem item)
{
// Joins entry id, setting id, icon and label with the id separator, in that order.
return item.EntryId + UiStrings.IdSeparator() + item.SettingId + UiStrings.IdSeparator() + item.Icon + UiStrings.IdSeparator() + item.Label;
}

internal void NoOpFloatB(float value)
{
}

internal void NoOpFloatC(float value)
{
}

internal bool IsLabelMatch(HitRegion region)
{
// True only for regions whose label is the keyboard window label.
return region.Label == UiStrings.KeyboardWindow();
}

internal void NoOpFloatD(float value)
{
}

internal string DescribeWorkspace(Workspace workspace)
{
return $"{workspace.Id}{UiStrings.FieldSeparator()}{workspace.Name}";
}

internal bool IsLabelMatchAlt(HitRegion region)
{
return region.Label == UiStrings.aqz();
}

internal bool IsLabelOrIconMatch(HitRegion region)
{
string label = region.Label;
// Matches when the label equals either of two strings, or, failing that, when the icon equals the
// Np string.
bool labelMatches = label == UiStrings.aQe() || label == UiStrings.aQE();
return labelMatches || region.Icon == UiStrings.Np();
}

internal bool IsTriggered(ControllerState state)
{
return state.Trigger;
}

internal void NoOpA2()
{
}

internal void NoOpFloatE(float value)
{
}

internal bool HasDefinitionKind(KeyValuePair<string, double> entry)
{
// Key must be non-blank and at most 256 characters and the value finite before the range is
// checked. Example: 2.5 and 3.0 pass, 0.5 fails the range, NaN fails the finiteness check first.
if (!string.IsNullOrWhiteSpace(entry.Key) && entry.Key.Length <= 256 && double.IsFinite(entry.Value))
{
double ratio = entry.Value;
// Both bounds are inclusive.
return ratio >= 1d && ratio <= 3d;
}
return false;
}

internal bool IsValidKey(string key)
{
// Same key rule as the ratio check above: non-blank and at most 256 characters.
return !string.IsNullOrWhiteSpace(key) && key.Length <= 256;
}

internal string GetTitle(WristPage page)
{
return page.Title;
}

internal bool HasDuplicateTitles(IGrouping<string, WristPage> group)
{
// A group whose title is shared by more than one page; Count walks the group once.
return group.Count() > 1;
}

internal string GetGroupKey(IGrouping<string, WristPage> group)
{
return group.Key;
}

internal string GetItemId(WristPage page)
{
return page.Id;
}

internal string GetItemReplaces(WristPage page)
{
return page.Replaces;
}

internal int GetKeyWidth((WristPage, int) x)
{
// Returns the integer half of the page/number pair.
return x.Item2;
}

internal WristPage GetTupleItem((WristPage, int) x)
{
return x.Item1;
}

internal string IdentityString(string value)
{
return value;
}

internal string GetItemIdAlt(WristPage page)
{
return page.Id;
}

internal void NoOpRevisionA(HudPainter ui)
{
}

internal void NoOpRevisionB(HudPainter ui)
{
}

internal int ReturnOne()
{
return 1;
}

internal int ReturnZero()
{
return 0;
}

internal void NoOpInt(int value)
{
}

internal void NoOpRevisionC(HudPainter ui)
{
}

internal int ReturnOneAlt()
{
return 1;
}

internal int ReturnZeroAlt()
{
return 0;
}

internal void NoOpIntAlt(int value)
{
}

internal bool IsDetailOpen(WristPanel panel)
{
return panel.DetailOpen;
}

internal bool IsInRange(int value)
{
// Inclusive range, so 1, 2 and 3 pass while 0 and 4 fail.
return value >= 1 && value <= 3;
}

internal bool IsInRangeAlt(int value)
{
return value >= 1 && value <= 3;
}

internal void NoOpFloatF(float value)
{
}

internal bool IsEmptyBounds(HitRegion region)
{
// Covers the Empty rectangle as well as rectangles with zero or negative width or height.
return region.Bounds.IsEmpty || region.Bounds.Width <= 0d || region.Bounds.Height <= 0d;
}

internal int GetKindIndex(BatteryReading reading)
{
// Maps the three known kinds to 0, 1 and 2 for ordering; any other kind, including null, gets 3
// and so sorts last.
string kind = reading.Kind;
if (kind == UiStrings.BatteryKindFirst()) return 0;
if (kind == UiStrings.BatteryKindSecond()) return 1;
if (kind == UiStrings.BatteryKindThird()) return 2;
return 3;
}

internal int GetKindPriority(BatteryReading reading)
{
// Only readings of the second kind get distinct priorities: first label 0, second label 1, other
// labels 2. Every other kind returns 0.
if (reading.Kind != UiStrings.BatteryKindSecond()) return 0;
if (reading.Label == UiStrings.BatteryLabelFirst()) return 0;
if (reading.Label == UiStrings.BatteryLabelSecond()) return 1;
return 2;
}

internal string GetOptionId(BatteryReading reading)
{
return reading.Id;
}

internal bool IsDefinitionKind(WidgetView view)
{
return view.Definition.Kind == UiStrings.DefinitionKind();
}

internal WidgetDefinition GetDefinition(WidgetView view)
{
return view.Definition;
}

internal void HandleLoadCompletion(Task<StaRenderer.RenderResult> task)
{
// On success the render result goes to StaRenderer.Execute on this thread.
if (task.IsCompletedSuccessfully)
{
StaRenderer.Execute(task.Result);
return;
}
if (task.IsFaulted)
{
// Reading Exception marks the fault as observed so it is not reported as an unobserved task
// exception; a canceled task falls through with no action.
_ = task.Exception;
}
}

internal bool IsExtensionIdMatch(ExtensionStatus status)
{
return status.Id == UiStrings.StatusExtensionId();
}

internal bool IsNotFixedKind(WidgetDefinition definition)
{
return definition.Kind != UiStrings.ToolbarPanelKind();
}

internal string DescribeWidgetId(WidgetDefinition definition)
{
// Builds the widget id key as the prefix followed by the Guid's default string form.
return UiStrings.WidgetIdPrefix() + definition.Id.ToString();
}

internal IEnumerable<WorkspaceToolbarPanel> GetToolbarPanels(Workspace workspace)
{
return workspace.ToolbarPanels;
}

internal bool IsExtensionStateMatch(ExtensionStatus status)
{
return status.State == UiStrings.ExtensionStateMatch();
}

internal string GetDockParent(PanelDock dock)
{
return dock.Parent;
}

internal FollowTarget GetEntryKey(KeyValuePair<FollowTarget, HandPanelBinding> entry)
{
return entry.Key;
}

internal string GetDockKey(KeyValuePair<string, PanelDock> entry)
{
return entry.Key;
}

internal IEnumerable<(string, bool)> BuildBoolChoices(string key)
{
// The factory holds the key, and Select runs WithFlag once for false and then for true. Select is
// deferred, so WithFlag runs only when the result is enumerated.
KeyTupleFactory factory = new KeyTupleFactory();
factory.key = key;
return new bool[] { false, true }.Select(factory.WithFlag);
}

internal (string, bool) GetKeyWidth((string, bool) item)
{
return item;
}

internal JsonElement GetTupleItem((string, bool) item)
{
// Wraps the pair as a single-entry dictionary and converts it through ExtensionJson.Value.
return ExtensionJson.Value(new Dictionary<string, bool> { { item.Item1, item.Item2 } });
}

internal (string, string) GetKeyWidth((string, string) item)
{
return item;
}

internal JsonElement GetTupleItem((string, string) item)
{
// Same as the boolean overload, for string values.
return ExtensionJson.Value(new Dictionary<string, string> { { item.Item1, item.Item2 } });
}
}

/// <summary>
/// Holds one setting change so MatchesSettingKey can find snapshot values with the same key.
/// </summary>
private sealed class HostSettingSnapshotFilterA
{
public HostSettingChange change;

internal bool MatchesSettingKey(HostSettingValue value)
{
return value.Key == change.Key;
}
}

/// <summary>
/// Same key match as filter A, kept as a separate capture.
/// </summary>
private sealed class HostSettingSnapshotFilterB
{
public HostSettingChange change;

internal bool MatchesSettingKeyAlt(HostSettingValue value)
{
return value.Key == change.Key;
}
}

private sealed class LayoutMoveContext
{
/// <summary>
/// Id of the window being moved in the layout.
/// </summary>
public Guid moving;

internal bool MatchesMovingWindow(HubWindow window)
{
return window.Id == moving;
}
}

private sealed class ParentWindowMatcher
{
public string parent;

internal bool MatchesParentKey(HubWindow window)
{
// Parent keys use the Wk prefix followed by the window id string.
return parent == UiStrings.Wk() + window.Id.ToString();
}
}

private sealed class PanelParentMatcher
{
public KeyValuePair<string, PanelDock> panelEntry;

internal bool MatchesPanelParent(HubWindow window)
{
// Compares against the captured dock's Parent with the same Wk prefix as ParentWindowMatcher.
return UiStrings.Wk() + window.Id.ToString() == panelEntry.Value.Parent;
}
}

private sealed class ActiveParentMatcher
{
public string parent;
public HubController owner;

internal bool MatchesActivePresentParent(HubWindow window)
{
// Uses the window key prefix and also requires that the active workspace presents the window.
return string.Concat(UiStrings.WindowKeyPrefix(), window.Id.ToString()) == parent && owner.Active.Presents(window);
}
}

private sealed class OpacityContext
{
public string root;

internal bool MatchesRootKey(HubWindow window)
{
return UiStrings.WindowKeyPrefix() + window.Id.ToString() == root;
}
}

private sealed class DockLookup
{
public string key;
public HubController owner;
public Func<HubWindow, bool> presentFilter;

internal bool MatchesVisibleContent(HubWindow window)
{
// Every condition must hold: key match, presented by the active workspace, a surface in
// owner.windows that is visible, and idle not hidden. Short-circuiting means the surface lookup
// runs only after the first two pass.
return string.Concat(UiStrings.WindowKeyPrefix(), window.Id.ToString()) == key && owner.Active.Presents(window) && owner.windows.TryGetValue(window.Id, out OverlaySurface surface) && surface.Visible && !owner.idle.Hidden;
}
}

private sealed class ConfigurationHistoryReader
{
public string path;

internal ConfigurationRevision[] ReadRevisions()
{
// ToArray materializes the history, so each call reads the file at path afresh.
return ConfigurationHistory.Read(path).ToArray();
}
}

private sealed class ConfigurationSelectContext
{
public string revisionId;

internal bool MatchesRevisionAvailable(ConfigurationRevision revision)
{
// A revision matches only if its id equals the captured one and it is still available.
return revision.Id == revisionId && revision.Available;
}
}

private sealed class BubbleContext
{
public HubController owner;
public string target;

internal void ApplyTargetValue(float value)
{
// Forwards each value to the owner for the captured target.
owner.SetTargetOpacity(target, value);
}
}

private sealed class RevisionRestorer
{
public ConfigurationRevision point;
public HubController owner;

internal void RestoreRevision()
{
// Restores by id through the owner's normal revision selection.
owner.SelectConfigurationRevision(point.Id);
}
}

private sealed class WorkspaceSwitcher
{
public Workspace workspace4;
public HubController owner;

internal void SwitchWorkspace()
{
// Switches only when the chosen workspace is not already active.
if (workspace4.Id != owner.Active.Id)
{
// The menu mode is read before SelectWorkspace and afterwards set back to the workspace menu mode
// if it was in that mode, otherwise to default mode.
bool keepMenu = owner.workspaceMenu == UiStrings.WorkspaceMenuMode();
owner.SelectWorkspace(workspace4.Id);
owner.workspaceMenu = keepMenu ? UiStrings.WorkspaceMenuMode() : UiStrings.DefaultMode();
}
// Runs even when no switch happened, setting nextUi to zero.
owner.nextUi = 0d;
}
}

private sealed class RestoreRevisionContext
{
public string revision;

internal bool MatchesRevisionIdAvailable(ConfigurationRevision candidate)
{
// Same id-and-available rule as ConfigurationSelectContext.
return candidate.Id == revision && candidate.Available;
}
}

private sealed class CapabilityRequestContext
{
public JsonElement data;

internal bool MatchesWorkspacePayloadId(Workspace workspace)
{
// GetProperty throws KeyNotFoundException when the property is missing, and GetGuid throws when
// the value is not a GUID string, so a malformed payload throws inside the query.
return workspace.Id == data.GetProperty(UiStrings.WorkspaceIdProperty()).GetGuid();
}
}

private sealed class SecureSourceMatcher
{
public CaptureSource source;

internal bool MatchesSecureSource(FrameStreamHub.ConsumedStream stream)
{
// With a null source, any stream that is secure, available and fully ready matches; otherwise the
// source ids must also be equal.
return stream.Secure && stream.Available && stream.FullReady && (source is null || stream.Source.Id == source.Id);
}
}

private sealed class LayoutCapabilityContext
{
public JsonElement data;
public HubController owner;

internal bool MatchesPayloadString(CaptureSource source)
{
// The payload must carry a string source id; a missing property throws.
return source.Id == data.GetProperty(UiStrings.SourceIdProperty()).GetString();
}

internal bool MatchesPayloadWindow(HubWindow window)
{
// The payload must carry a GUID window id; a missing or malformed value throws.
return window.Id == data.GetProperty(UiStrings.WindowIdProperty()).GetGuid();
}
}

private sealed class LayoutWindowContext
{
public HubWindow window;
public bool visible;
public LayoutCapabilityContext owner;

internal void ApplyVisibility()
{
// Visibility is set before Reflow so the active workspace lays out with the new value.
window.Visible = visible;
owner.owner.Active.Reflow();
}
}

private sealed class DefinitionInstanceMatcher
{
public WidgetDefinition definition;

internal bool MatchesDefinitionInstance(ExtensionInstance instance)
{
Guid? instanceId = definition.ExtensionInstanceId;
// Uses the definition's extension instance id when set, otherwise the definition's own id.
return instance.Id == (instanceId ?? definition.Id);
}
}

private sealed class HitCollector
{
public string excludedTransfer;
public HubController owner;
public ControllerState pointerSource;
public List<PointerHit> hits;

internal void CollectHit(string kind, OverlaySurface surface, HubWindow window = null)
{
// Exclusion applies only while a transfer is set and equals the hand wrist target, and then only
// to the hand wrist and wrist window kinds.
bool excluded = excludedTransfer != null && excludedTransfer == owner.HandWristTarget;
if (excluded)
{
excluded = kind == UiStrings.HandWristKind() || kind == UiStrings.WristWindow();
}
if (excluded)
{
return;
}
string target;
if (window is null)
{
// Surfaces without a window target the linked key mapped from kind, or the kind itself when no
// mapping exists.
target = owner.MapFromLinkedKey(kind) ?? kind;
}
else
{
// Content windows are targeted by content id; any other window falls back to the frame window
// target.
target = owner.Active.ContentWindows.ContainsKey(window.Id) ? WindowTarget.Content(window.Id) : UiStrings.FrameWindow();
}
if (excludedTransfer != null)
{
// During a transfer, surfaces docked to the transfer target are skipped, as is the opacity bubble
// when its target is the transfer target.
bool transferred = owner.IsPanelDockedTo(target, excludedTransfer) || kind == UiStrings.OpacityBubble() && owner.opacityTarget == excludedTransfer;
if (!transferred && excludedTransfer == UiStrings.FrameWindow())
{
// When the frame window is being transferred, presented windows and both stage kinds are skipped
// too.
transferred = window is not null && owner.Active.Presents(window) || kind == UiStrings.StageKind() || kind == UiStrings.StageScrollKind();
}
if (transferred)
{
return;
}
}
bool held = false;
// Held applies only while grip is pressed on a managed target whose panel resolves and is
// available; special targets follow whether their window is open, others whether their panel is
// interactive.
if (pointerSource.Grip && owner.IsManagedTarget(kind))
{
PanelState panel = owner.ResolvePanel(kind);
if (panel != null && owner.IsPanelAvailable(kind, panel))
{
held = IsSpecialTarget(kind) ? owner.IsWindowOpen(kind) : owner.IsPanelInteractive(kind);
}
}
// A target hidden by the owner yields no hit even if held.
if (!owner.IsPanelVisible(target))
{
return;
}
HelpView help = owner.surfaces(kind);
bool helpOpen = help != null && help.Open;
// Because | binds tighter than &&, this requires a non-null visible surface, then any of
// interactive, held or open help, and only then runs the UV hit test against the pointer pose.
if (surface != null && surface.Visible && surface.Interactive | held | helpOpen && MatrixMath.TryHitTestUv(pointerSource.PointerPose, surface.Pose, surface.Width, surface.Height, out Vector2 uv, out float distance))
{
// On the wrist window, hits whose UV Y lies beyond the wrist page are dropped.
if (kind != UiStrings.WristWindow() || !owner.IsBeyondWristPage(uv.Y))
{
hits.Add(new PointerHit(kind, surface, uv, distance, window));
}
}
}

internal int GetHitLayerA(PointerHit hit)
{
// Gives 0 only to dialog hits while the dialog is open; all other hits get 1.
if (!owner.dialogView.Open || owner.ResolveOpacityKey(hit.Kind) != UiStrings.Dialog())
{
return 1;
}
return 0;
}

internal int GetHitLayerB(PointerHit hit)
{
// Gives 0 to hits whose opacity key is the floating foreground, 1 to the rest.
return owner.ResolveOpacityKey(hit.Kind) != owner.floatingForeground ? 1 : 0;
}
}

private sealed class FrameContext
{
public HubController owner;
public bool preview;
public Func<Guid, bool> idPredicate;

internal bool IsContentWindowPresent(HubWindow window)
{
// Requires the window to be a content window of the active workspace and visible according to the
// owner.
return owner.Active.ContentWindows.ContainsKey(window.Id) && owner.IsWindowVisible(window);
}

internal bool IsPreviewablePresent(HubWindow window)
{
if (window.Visible)
{
// Passes when the owner reports the window visible, or in preview mode when the workspace presents
// it; it must still have a visible area.
if (owner.IsWindowVisible(window) || preview && owner.Active.Presents(window))
{
return owner.HasVisibleArea(window);
}
}
return false;
}

internal bool IsCaptureFailing(HubWindow window)
{
// True when the pointer is over this window and its source has recorded capture failures.
return owner.pointer.Window == window.Id && owner.captureFailures.ContainsKey(window.SourceId);
}

internal bool IsWindowAbsent(Guid id)
{
// True when no window in the active workspace has the given id, including when the workspace has
// no windows.
WindowIdMatcher matcher = new WindowIdMatcher();
matcher.windowId = id;
return !owner.Active.Windows.Any(matcher.MatchesWindowId);
}
}

private sealed class WindowIdMatcher
{
public Guid windowId;

internal bool MatchesWindowId(HubWindow window)
{
return window.Id == windowId;
}
}

private sealed class NewWindowContext
{
public HubController owner;
public HubWindow window3;

internal void AddWindow()
{
// Adds the captured new window to the active workspace.
owner.Active.Add(window3);
}
}

private sealed class DuplicateWindowContext
{
public HubController owner;
public HubWindow copy;

internal void AddWindowCopy()
{
// Adds the captured copy to the active workspace.
owner.Active.Add(copy);
}
}

private sealed partial class PageBuildState
{
/// <summary>
/// Only groups listed here are built; AddSection ignores others.
/// </summary>
public string[] groups;
/// <summary>
/// Switches headings, section wrapping and descriptions between the recommended and full settings
/// views.
/// </summary>
public bool recommended;
public int category;
public HubController Owner;
/// <summary>
/// Filled by AddSection, keyed by group name.
/// </summary>
public Dictionary<string, CachedSizer> sections;
public HudPainter HostContext;
public Action ResetSettingsAction;
public Action<HudPainter, Rect> OnLayout;
public Action ToolbarAutoHideAction;
public Action DimContentAction;
public Action<double> StagePreviewScaleAction;
public Action<int> FollowTargetAction;
public Action PlacementResetAction;
public Action<double> ScrollSpeedAction;
public Action<double> CaptureBrightnessAction;
public Action<int> CapturePerformanceAction;
public Action<double> CaptureSharpnessAction;
public Action<int> SimulatedHdrAction;
public Action ReduceMotionAction;
public Action KeyboardPopupAction;
public Action<int> WristHandAction;
public Action VoiceInputAction;
public Action KeyboardAutoPopupAction;
public Action KeyboardAutoHideAction;
public Action<double> KeyboardHideSecondsAction;
public Action WristFollowViewAction;
public Action Clock12HourAction;
public Action<int> ClockDateFormatAction;
public Action WristMediaAction;
public Action<int> WristVisibilityAction;
public Action<int> WristDetailLevelAction;
public Action OperationHintsAction;
public Action<double> OperationHintScaleAction;
public Action NotificationsAction;
public Action<double> NoticeDurationAction;
public Action<double> HintHoverDelayAction;
public Action<double> HintTransparencyAction;
public Action<double> HintDistanceAction;
public Action<double> HintVerticalAction;
public Action InterfaceMotionAction;
public Action<double> InterfaceTransparencyAction;
public Action<double> SettingsTransparencyAction;
public Action<int> PointerStabilizationAction;
public Action<int> GrabStabilizationAction;
public Action HapticAction;
public Action SteamVrAction;
public Action<int> VrTargetCompatibilityAction;

internal void AddSection(string group, string title, Action<StackPanel2> build)
{
BodyLayoutAdapter layout = new BodyLayoutAdapter();
layout.Owner = this;
// Groups not in the requested list produce no section and never call build.
if (!groups.Contains(group))
{
return;
}
layout.body = new StackPanel2();
if (recommended)
{
// In the recommended view each of the four known groups gets a fixed heading; any other group gets
// none.
string heading = group == UiStrings.SettingsGroupA() ? UiStrings.GroupHeadingA()
: group == UiStrings.SettingsGroupB() ? UiStrings.GroupHeadingB()
: group == UiStrings.SettingsGroupC() ? UiStrings.GroupHeadingC()
: group == UiStrings.SettingsGroupD() ? UiStrings.GroupHeadingD()
: null;
if (heading != null)
{
layout.body.AddChild(new Heading(heading, false));
}
}
else
{
// In the full view the title appears only when several groups are shown, the title is not blank,
// and the group is not one of the two plain groups.
bool showTitle = groups.Length > 1 && !string.IsNullOrWhiteSpace(title);
if (showTitle)
{
showTitle = !(group == UiStrings.PlainGroupA() || group == UiStrings.PlainGroupB());
}
if (showTitle)
{
layout.body.AddChild(new Heading(title, false));
}
}
build(layout.body);
// Only group B in the full view with category 0 is wrapped in a CustomElement using the layout's
// scale and visibility callbacks; every other case uses the body directly.
CachedSizer section = recommended || group != UiStrings.SettingsGroupB() || category != 0 ? layout.body : new CustomElement(layout.ScaleAt, layout.UpdateSettingsVisibility);
// Dictionary.Add throws if the same group is added twice in one build.
sections.Add(group, section);
}

internal void AddFoldedSection(StackPanel2 parent, string key, Action<StackPanel2> build)
{
FoldedSettingClosure folded = new FoldedSettingClosure();
folded.Owner = this;
folded.key = key;
StackPanel2 content = new StackPanel2();
build(content);
// One language code uses a fixed title; every other language looks the title up.
string title = LocalizationManager.Current.Code == UiStrings.FoldLanguageCode() ? UiStrings.FoldTitle() : LocalizationManager.Lookup(UiStrings.FoldTitleKey());
// A section starts expanded unless its key is in the owner's folded set.
bool expanded = !Owner.foldedSettings.Contains(folded.key);
parent.AddChild(new CollapsibleSection(title, expanded, folded.ToggleFolded, content) { Key = folded.key });
}

internal void AddToggleRow(StackPanel2 parent, string label, bool value, Action toggle, string description = null, bool enabled = true)
{
// Toggle rows use a 240 width; the other row builders use 440.
parent.AddChild(new LabeledField(label, HostContext.CreateToggle(value, toggle, label), enabled, 240d, 0.45, false, description));
}

internal void AddSliderRow(StackPanel2 parent, string label, double value, Action<double> setter, double min, double max, double factor, double step = 5d, string unit = "%", string description = null, bool enabled = true)
{
// The setter is held in a closure with min and max, and the slider receives the closure's
// ApplyClamped rather than the raw setter.
ClampedSetterClosure clamped = new ClampedSetterClosure();
clamped.Owner = this;
clamped.@set = setter;
clamped.min = min;
clamped.max = max;
parent.AddChild(new LabeledField(label, Owner.CreateSliderRow(HostContext, label, value, clamped.ApplyClamped, factor, step, unit), enabled, 440d, 0.45, false, description));
}

internal void AddChoiceRow(StackPanel2 parent, string label, string key, string value, string description = null, bool enabled = true)
{
KeyValueRowClosure row = new KeyValueRowClosure();
row.Owner = this;
row.key = key;
row.value = value;
// The row height comes from the shared delegate cache, and drawing comes from the closure holding
// this key and value.
parent.AddChild(new LabeledField(label, new CustomElement(DelegateCache.Instance.MeasureRowHeight, row.DrawKeyValueRow), enabled, 440d, 0.45, false, description));
}

internal void AddActionRow(StackPanel2 parent)
{
// The ??= stores the reset delegate on first use, so later rebuilds reuse the same instance. While
// a reset is pending, the label becomes the vX string instead of the looked-up text.
ActionGrid actions = new ActionGrid(new ActionItem[] { new ActionItem(Owner.resetDefaultsPending ? UiStrings.vX() : LocalizationManager.Lookup(recommended ? UiStrings.ResetRecommendedKey() : UiStrings.ResetAllKey()), ResetSettingsAction ??= new Action(ResetSettings), false, true, false, UiStrings.DefaultMode()) }, int.MaxValue, true);
// The description is omitted in the recommended view.
parent.AddChild(new LabeledField(LocalizationManager.Lookup(UiStrings.ResetRowKey()), actions, true, 440d, 0.45, true, recommended ? null : UiStrings.ResetDescription()));
}

internal void ResetSettings()
{
Owner.ResetDefaults();
}

internal void AddGrabSticksRow(StackPanel2 parent)
{
// The two rows differ only in label, key (aRX versus aRx) and which grab stick setting they show.
AddChoiceRow(parent, LocalizationManager.Lookup(UiStrings.PrimaryGrabStickKey()), UiStrings.aRX(), GetGrabStickLabel(Owner.Project.PrimaryGrabStick), null, true);
AddChoiceRow(parent, LocalizationManager.Lookup(UiStrings.SecondaryGrabStickKey()), UiStrings.aRx(), GetGrabStickLabel(Owner.Project.SecondaryGrabStick), null, true);
}

internal void AddPresetRow(StackPanel2 parent)
{
// The description is omitted in the recommended view, as in the reset row.
AddChoiceRow(parent, LocalizationManager.Lookup(UiStrings.SummonPresetKey()), UiStrings.aRQ(), Owner.SummonPresetLabel, recommended ? null : LocalizationManager.Lookup(UiStrings.SummonPresetDescriptionKey()), true);
}
}
}
