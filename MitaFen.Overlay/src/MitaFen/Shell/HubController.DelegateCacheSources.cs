/*
 * Gives the shared DelegateCache singleton a set of small, stateless, single-purpose methods. Each
 * has the shape of a LINQ selector or predicate, a task continuation or an Action/Func callback:
 * one argument in, one value or bool out. Many read one property of a capture source, window,
 * extension, widget view, hit region or configuration revision, or compare it with a string from
 * UiStrings. A few build records, menu items, key tuples and frozen WPF geometry. The only cached
 * state is the UnitWidthSelector delegate that GetRowWidth creates on first use, so the methods
 * can be called in any order through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// The single shared instance. GetRowWidth binds its key-width selector to this object, so
        /// the cached delegate always targets this instance and never a second one.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        /// <summary>
        /// Tests the CaptureSource half of a window/source pair. It is true only when a source is
        /// attached, so GetTupleItem can then read its Id without a null check.
        /// </summary>
        internal bool GetKeyWidth((HubWindow, CaptureSource) entry)
        {
            return entry.Item2 is not null;
        }

        /// <summary>
        /// Reads the source Id from a window/source pair. If Item2 is null this throws
        /// NullReferenceException, so filter first with the matching null test.
        /// </summary>
        internal string GetTupleItem((HubWindow, CaptureSource) entry)
        {
            return entry.Item2.Id;
        }

        internal string GetSourceId(FrameStreamHub.CaptureItem item)
        {
            return item.Source.Id;
        }

        internal bool IsFrameVisible(OverlaySurface surface)
        {
            return surface.Visible;
        }

        internal bool IsWindowVisible(HubWindow window)
        {
            return window.Visible;
        }

        /// <summary>
        /// Handles the outcome of a render task. On success the RenderResult goes to
        /// StaRenderer.Execute. On fault the exception is only read. A cancelled or still-running
        /// task does nothing.
        /// </summary>
        internal void ObserveImageFailure(Task<StaRenderer.RenderResult> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                // Reading Result cannot block or throw here, because IsCompletedSuccessfully has
                // already confirmed a finished, non-faulted task.
                StaRenderer.Execute(task.Result);
                return;
            }
            if (task.IsFaulted)
            {
                // Reading Exception marks the fault as observed. Without this, the task's
                // finalizer would raise TaskScheduler.UnobservedTaskException.
                _ = task.Exception;
            }
        }

        internal bool IsFrameShown(OverlaySurface surface)
        {
            return surface.Visible;
        }

        internal bool IsPositive(float value)
        {
            return value > 0f;
        }

        internal bool IsWindowEntry(CaptureSource source)
        {
            return source.IsWindow;
        }

        /// <summary>
        /// Same outcome handling as the render-result observer: run the result on success, observe
        /// the exception on fault, ignore cancellation.
        /// </summary>
        internal void ObserveSaveResult(Task<StaRenderer.RenderResult> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                StaRenderer.Execute(task.Result);
                return;
            }
            if (task.IsFaulted)
            {
                _ = task.Exception;
            }
        }

        internal Guid GetWindowGuid(HubWindow window)
        {
            return window.Id;
        }

        internal IEnumerable<HubWindow> GetWorkspaceWidgets(Workspace workspace)
        {
            return workspace.Windows;
        }

        internal bool IsWindowShown(HubWindow window)
        {
            return window.Visible;
        }

        /// <summary>
        /// Copies a capture source into a flat record. Width and height come from Bounds, so a
        /// 1920×1080 window yields (Id, Name, IsWindow, 1920, 1080).
        /// </summary>
        internal WindowSourceRecord<string, string, bool, int, int> ToWindowRecord(CaptureSource source)
        {
            return new WindowSourceRecord<string, string, bool, int, int>(source.Id, source.Name, source.IsWindow, source.Bounds.Width, source.Bounds.Height);
        }

        /// <summary>
        /// Builds a host target for a workspace. Both text slots use UiStrings.FrameWindow() and
        /// the target carries the workspace Id. The descriptor shows the workspace name and leaves
        /// its three optional fields null.
        /// </summary>
        internal HostTargetDescriptor CreateWorkspaceTarget(Workspace workspace)
        {
            return new HostTargetDescriptor(new HostTarget(UiStrings.FrameWindow(), UiStrings.FrameWindow(), new Guid?(workspace.Id)), workspace.Name, (bool?)null, (Guid?)null, (string?)null);
        }

        internal bool IsViewVisible(ViewContext context)
        {
            return context.Visible;
        }

        internal void ApplyJsonSetting(string key, JsonElement value)
        {
        }

        /// <summary>
        /// True only for items whose Kind equals UiStrings.jQ() and whose Existing has no value.
        /// Any other kind returns false whatever Existing holds.
        /// </summary>
        internal bool IsUnboundKind(ExtensionListItem item)
        {
            if (item.Kind == UiStrings.jQ())
            {
                return !item.Existing.HasValue;
            }
            return false;
        }

        /// <summary>
        /// IsCompleted is also true for faulted or cancelled results, so this reports "finished"
        /// rather than "succeeded".
        /// </summary>
        internal bool IsResultCompleted(ExtensionCreation creation)
        {
            return creation.Result.IsCompleted;
        }

        /// <summary>
        /// A live extension counts here when its State equals UiStrings.jm() or UiStrings.gz().
        /// IsLiveActive adds UiStrings.Lt() to the same set.
        /// </summary>
        internal bool IsLiveRunning(ExtensionLive live)
        {
            string state = live.State;
            return state == UiStrings.jm() || state == UiStrings.gz();
        }

        internal (string, string) GetWristEntry(WristContribution contribution)
        {
            return (contribution.Id, contribution.TitleKey);
        }

        /// <summary>
        /// Any Toolbar value other than UiStrings.aeh() counts as placed, including null and empty
        /// strings.
        /// </summary>
        internal bool HasToolbarPlacement(ActionContribution contribution)
        {
            return contribution.Toolbar != UiStrings.aeh();
        }

        internal (string, string) GetActionEntry(ActionContribution contribution)
        {
            return (contribution.Id, contribution.LabelKey);
        }

        /// <summary>
        /// The width argument is ignored. The height comes from the painter's fixed metrics, so
        /// every control gets the same height whatever width it is given.
        /// </summary>
        internal double GetControlHeight(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal bool IsSelectedItem(ContributionOption option)
        {
            return option.Selected;
        }

        /// <summary>
        /// Needs both a state of UiStrings.Lt() or UiStrings.jm() and a manifest that lists
        /// UiStrings.aef() among its required features. The array is viewed as a ReadOnlySpan so
        /// Contains can do a plain equality scan without LINQ.
        /// </summary>
        internal bool IsLiveFeatureEnabled(ExtensionLive live)
        {
            string state = live.State;
            bool running = state == UiStrings.Lt() || state == UiStrings.jm();
            return running && ((ReadOnlySpan<string>)live.Package.Manifest.RequiredFeatures).Contains(UiStrings.aef());
        }

        internal bool PassThroughFlag(bool value)
        {
            return value;
        }

        /// <summary>
        /// Pairs an instance with its live extension so that later selectors, such as
        /// BuildWidgetSet, receive both in one argument.
        /// </summary>
        internal InstanceLivePair<ExtensionInstance, ExtensionLive> PairExtension(ExtensionInstance instance, ExtensionLive live)
        {
            return new InstanceLivePair<ExtensionInstance, ExtensionLive>(instance, live);
        }

        /// <summary>
        /// Selects the widgets a live package contributes that match this instance. The pair is
        /// stored on a WidgetTypeMatcher, and its MatchesInstanceType method filters the manifest's
        /// widget list. ToArray runs the filter once, so later reads of the set do not re-run it.
        /// </summary>
        internal InstanceWidgetSet<InstanceLivePair<ExtensionInstance, ExtensionLive>, WidgetContribution[]> BuildWidgetSet(InstanceLivePair<ExtensionInstance, ExtensionLive> pair)
        {
            WidgetTypeMatcher typeMatcher = new WidgetTypeMatcher();
            typeMatcher.matcher = (pair.instance, pair.live);
            return new InstanceWidgetSet<InstanceLivePair<ExtensionInstance, ExtensionLive>, WidgetContribution[]>(
                pair,
                typeMatcher.matcher.Live.Package.Manifest.Contributes.Widgets.Where(typeMatcher.MatchesInstanceType).ToArray());
        }

        internal IEnumerable<WidgetContribution> GetWidgets(InstanceWidgetSet<InstanceLivePair<ExtensionInstance, ExtensionLive>, WidgetContribution[]> set)
        {
            return set.widgets;
        }

        internal string GetPackageHash(ExtensionLive live)
        {
            return live.Package.Hash;
        }

        internal bool HasDefinitionKind(KeyValuePair<string, WidgetView> entry)
        {
            return entry.Value.Definition.Kind == UiStrings.jQ();
        }

        /// <summary>
        /// True once the pending action task has finished in any way, including fault or
        /// cancellation. The string and Guid parts of the tuple are not read.
        /// </summary>
        internal bool GetKeyWidth((string, Guid, Guid, Task<ActionResult>) call)
        {
            return call.Item4.IsCompleted;
        }

        internal IEnumerable<ViewContext> GetContexts(ExtensionLive live)
        {
            return live.Contexts;
        }

        internal ExtensionPackage GetPackage(ExtensionLive live)
        {
            return live.Package;
        }

        /// <summary>
        /// Wider than IsLiveRunning. It accepts UiStrings.jm(), UiStrings.gz() or UiStrings.Lt(),
        /// so a state of UiStrings.Lt() passes here but not there.
        /// </summary>
        internal bool IsLiveActive(ExtensionLive live)
        {
            string state = live.State;
            return state == UiStrings.jm() || state == UiStrings.gz() || state == UiStrings.Lt();
        }

        internal string GetPinExtensionId(ExtensionToolbarPin pin)
        {
            return pin.ExtensionId;
        }

        internal string GetBindingExtensionId(ControllerBinding binding)
        {
            return binding.ExtensionId;
        }

        internal IEnumerable<string> GetEnabledContributions(WorkspaceToolbarConfiguration configuration)
        {
            return configuration.EnabledContributions;
        }

        /// <summary>
        /// Returns the text before the first '/'. For example, "ext/panel/main" gives "ext", a
        /// string with no slash comes back whole, and "/x" gives an empty string. A null path
        /// throws.
        /// </summary>
        internal string GetFirstSegment(string path)
        {
            return path.Split('/', StringSplitOptions.None)[0];
        }

        internal void ApplySettingValue(string key, JsonElement value)
        {
        }

        internal bool AlwaysFalse(string text)
        {
            return false;
        }

        internal bool IsLiveStopped(ExtensionLive live)
        {
            string state = live.State;
            return state == UiStrings.jm() || state == UiStrings.gz();
        }

        /// <summary>
        /// Wraps a toolbar item as a hud menu entry. The ActionInvoker holds the item, and its Run
        /// method is the click action. The label is the item's Hint and the checked state copies
        /// Selected, so clicking runs the invoker against that same item.
        /// </summary>
        internal HudPainter.MenuItem CreateHintItem(ToolbarItem item)
        {
            ActionInvoker invoker = new ActionInvoker();
            invoker.Item2 = item;
            return new HudPainter.MenuItem(invoker.Item2.Hint, new Action(invoker.Run), invoker.Item2.Selected, UiStrings.Bx(), true, false, (HudPainter.ActionButton2?)null);
        }

        /// <summary>
        /// Stricter than HasToolbarPlacement. The contribution must also target UiStrings.jQ().
        /// </summary>
        internal bool IsToolbarTarget(ActionContribution contribution)
        {
            return contribution.Toolbar != UiStrings.aeh() && contribution.Target == UiStrings.jQ();
        }

        /// <summary>
        /// Checks only the task in a pending form submission. The form state and the value
        /// dictionary are not read.
        /// </summary>
        internal bool GetKeyWidth((Task<ActionResult>, ExtensionFormState, Dictionary<string, JsonElement>) pending)
        {
            return pending.Item1.IsCompleted;
        }

        internal bool HasInputBinding(ActionContribution contribution)
        {
            return contribution.InputBinding;
        }

        /// <summary>
        /// Picks display text in order: Text, then Key, then UiStrings.Bx(). A null UiText falls
        /// straight through to UiStrings.Bx(), and an empty Text is kept because only null falls
        /// back.
        /// </summary>
        internal string ResolveUiText(UiText text)
        {
            string? value = text?.Text;
            if (value == null)
            {
                value = text?.Key ?? UiStrings.Bx();
            }
            return value;
        }

        internal void ApplyJsonOption(string key, JsonElement value)
        {
        }

        internal bool AlwaysTrue(string text)
        {
            return true;
        }

        internal void ObserveLoadOutcome(Task<StaRenderer.RenderResult> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                StaRenderer.Execute(task.Result);
                return;
            }
            if (task.IsFaulted)
            {
                _ = task.Exception;
            }
        }

        internal void ObserveImageFailure(Task<BitmapSource> task)
        {
            if (task.IsFaulted)
            {
                _ = task.Exception;
            }
        }

        /// <summary>
        /// Builds a filled, closed outline from the points with points[0] as the start. It needs at
        /// least one point: an empty array throws IndexOutOfRangeException, and a single point
        /// gives an empty polyline.
        /// </summary>
        internal Geometry BuildPolylineGeometry(System.Windows.Point[] points)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], true, true);
                // The segments are stroked, with no smooth joins, so corners stay sharp and the
                // widened band follows them.
                context.PolyLineTo(points[1..], true, false);
            }
            // Widening with a 4-unit pen makes a band 2 units to each side of every edge.
            // Excluding that band from the shape leaves the interior shrunk inward by 2 units.
            PathGeometry outline = Geometry.Combine(geometry, geometry.GetWidenedPathGeometry(new Pen(Brushes.Black, 4d)), GeometryCombineMode.Exclude, null);
            // Freezing makes the geometry immutable, so it can be cached and used from other
            // threads without being copied.
            outline.Freeze();
            return outline;
        }

        /// <summary>
        /// Gives the pixel count of the stream's current texture, or 0 when none exists yet. Both
        /// sides are widened to long before multiplying, so a product above the 32-bit range does
        /// not wrap; 3840×2160 gives 8,294,400.
        /// </summary>
        internal long GetTextureArea(FrameStreamHub.ConsumedStream stream)
        {
            Vortice.Direct3D11.ID3D11Texture2D texture = stream.Texture;
            if (texture is null)
            {
                return 0L;
            }
            return (long)texture.Description.Width * (long)texture.Description.Height;
        }

        internal int GetWindowCount(Workspace workspace)
        {
            return workspace.Windows.Count;
        }

        /// <summary>
        /// Flattens one hand-panel binding into a record keyed by the target's string form. Scale
        /// is rounded to three places, so 0.87549 is reported as 0.875.
        /// </summary>
        internal HandPanelInfo<string, string, bool, bool, bool, bool, double> HasDefinitionKind(KeyValuePair<FollowTarget, HandPanelBinding> entry)
        {
            return new HandPanelInfo<string, string, bool, bool, bool, bool, double>(entry.Key.ToString(), entry.Value.Target, entry.Value.Collapsed, entry.Value.AutoHide, entry.Value.RevealInView, entry.Value.DesktopTouchMode, Math.Round(entry.Value.Scale, 3));
        }

        internal bool GetKeyCode(KeyValuePair<string, WidgetView> entry)
        {
            return entry.Value.Open;
        }

        internal string GetEntryKey(KeyValuePair<string, WidgetView> entry)
        {
            return entry.Key;
        }

        /// <summary>
        /// True when the view has feedback to show. An empty feedback string gives false.
        /// </summary>
        internal bool GetPanelDockKey(KeyValuePair<string, WidgetView> entry)
        {
            return entry.Value.Feedback.Length > 0;
        }

        internal string GetEntryName(KeyValuePair<string, WidgetView> entry)
        {
            return entry.Key;
        }

        internal string GetFeedbackText(KeyValuePair<string, WidgetView> entry)
        {
            return DiagnosticsLogger.Sanitize(entry.Value.Feedback);
        }

        /// <summary>
        /// Builds a diagnostics record for a consumed stream. A null Error becomes UiStrings.Bx()
        /// before sanitizing, and a missing texture gives null width and height instead of
        /// throwing.
        /// </summary>
        internal CaptureStreamInfo<string, string, bool, double, double, long, long, string, uint?, uint?> ToDisplayRecord(FrameStreamHub.ConsumedStream stream)
        {
            return new CaptureStreamInfo<string, string, bool, double, double, long, long, string, uint?, uint?>(
                stream.Backend,
                stream.ColorStatus,
                stream.HdrSource,
                stream.TargetHz,
                stream.DisplayHz,
                stream.AcquiredFrames,
                stream.Timeouts,
                DiagnosticsLogger.Sanitize(stream.Error ?? UiStrings.Bx()),
                stream.Texture?.Description.Width,
                stream.Texture?.Description.Height);
        }

        /// <summary>
        /// True only for keys latched with ModifierLatch.Once; any other latch value returns false.
        /// </summary>
        internal bool HasDefinitionKind(KeyValuePair<ushort, ModifierLatch> entry)
        {
            return entry.Value == ModifierLatch.Once;
        }

        internal ushort GetKeyCode(KeyValuePair<ushort, ModifierLatch> entry)
        {
            return entry.Key;
        }

        internal bool IsNotNull(ModifierPress press)
        {
            return press != null;
        }

        internal bool HasValue(ModifierPress press)
        {
            return press != null;
        }

        /// <summary>
        /// Aim is pending whenever any of the three checks fails. For example, a valid, bound state
        /// without aim still returns true.
        /// </summary>
        internal bool IsAimPending(ControllerState state)
        {
            return !state.Valid || !state.Bound || !state.AimAvailable;
        }

        internal ushort PassThroughKey(ushort key)
        {
            return key;
        }

        /// <summary>
        /// All three conditions must hold: the slot equals UiStrings.XS(), it is selected and it is
        /// available. IsAvailableHostSlot applies the same test.
        /// </summary>
        internal bool IsSelectedHostSlot(HostProviderState state)
        {
            return state.Slot == UiStrings.XS() && state.Selected && state.Available;
        }

        internal bool IsAvailableHostSlot(HostProviderState state)
        {
            return state.Slot == UiStrings.XS() && state.Selected && state.Available;
        }

        /// <summary>
        /// Sums the width units of every key in a row, so keys of 1, 1 and 1.5 units give 3.5. The
        /// selector delegate is created once through ??= and then reused on later calls.
        /// </summary>
        internal double GetRowWidth(KeyboardRowDefinition row)
        {
            return row.Keys.Sum(UnitWidthSelector ??= new Func<KeyboardKeyDefinition, double>(Instance.GetKeyUnits));
        }

        internal double GetKeyUnits(KeyboardKeyDefinition key)
        {
            return key.Units;
        }

        internal ushort PassThroughCode(ushort code)
        {
            return code;
        }

        internal ushort GetEntryKey(KeyValuePair<ushort, ModifierLatch> entry)
        {
            return entry.Key;
        }

        internal double GetKeyWidth((string, ushort, double) key)
        {
            return key.Item3;
        }

        internal double GetKeyWidthUnits(KeyboardKeyDefinition key)
        {
            return key.Units;
        }

        /// <summary>
        /// Turns a character into a one-unit key. The label is the character, and the code is its
        /// UTF-16 code unit, so 'a' gives ("a", 97, 1.0).
        /// </summary>
        internal (string, ushort, double) CreateKeyEntry(char character)
        {
            return (character.ToString(), (ushort)character, 1d);
        }

        /// <summary>
        /// Same mapping as CreateKeyEntry: the character as label, its code unit as key code, and a
        /// width of 1 unit.
        /// </summary>
        internal (string, ushort, double) CreateCharKey(char character)
        {
            return (character.ToString(), (ushort)character, 1d);
        }

        /// <summary>
        /// Also yields a one-unit key, so symbols take the same width as letters when GetKeyWidth
        /// is summed.
        /// </summary>
        internal (string, ushort, double) CreateSymbolKey(char character)
        {
            return (character.ToString(), (ushort)character, 1d);
        }

        internal void ApplyWorkspaceName(string name)
        {
        }

        internal void ApplyCounter(uint count)
        {
        }

        internal bool IsDefaultWorkspace(ConfigurationRevision revision)
        {
            return revision.WorkspaceName == UiStrings.xz();
        }

        internal bool IsBackupWorkspace(ConfigurationRevision revision)
        {
            return revision.WorkspaceName == UiStrings.xZ();
        }

        /// <summary>
        /// True when the first revision was created at or after the second, so equal timestamps
        /// count as newer.
        /// </summary>
        internal bool GetKeyWidth((ConfigurationRevision, ConfigurationRevision) pair)
        {
            return pair.Item1.CreatedAt >= pair.Item2.CreatedAt;
        }

        internal bool IsRecentWorkspace(ConfigurationRevision revision)
        {
            return revision.WorkspaceName == UiStrings.xZ();
        }

        internal bool HasDuLabel(HitRegion region)
        {
            return region.Label == UiStrings.du();
        }

        internal bool IsWorkspaceYG(ConfigurationRevision revision)
        {
            return revision.WorkspaceName == UiStrings.YG();
        }

        internal bool IsWorkspaceYg(ConfigurationRevision revision)
        {
            return revision.WorkspaceName == UiStrings.Yg();
        }

        internal void IgnoreText(string text)
        {
        }

        internal void IgnoreCountA(uint count)
        {
        }

        internal Guid GetWindowGuidB(HubWindow window)
        {
            return window.Id;
        }

        internal void IgnoreTextC(string text)
        {
        }

        internal void IgnoreCountB(uint count)
        {
        }

        internal Guid GetWindowGuidC(HubWindow window)
        {
            return window.Id;
        }

        internal void IgnoreTextD(string text)
        {
        }

        internal void IgnoreCountC(uint count)
        {
        }

        internal Guid GetWindowGuidD(HubWindow window)
        {
            return window.Id;
        }

        internal void IgnoreTextE(string text)
        {
        }

        internal void IgnoreCountD(uint count)
        {
        }

        internal void IgnoreTextF(string text)
        {
        }

        internal void IgnoreCountE(uint count)
        {
        }

        internal void IgnoreTextG(string text)
        {
        }

        internal void IgnoreCountF(uint count)
        {
        }

        internal void IgnoreTextH(string text)
        {
        }

        internal void IgnoreCountG(uint count)
        {
        }

        internal void IgnoreTextI(string text)
        {
        }

        internal void IgnoreCountH(uint count)
        {
        }

        internal void IgnoreTextJ(string text)
        {
        }

        internal void IgnoreCountI(uint count)
        {
        }

        /// <summary>
        /// Needs both a workspace name of UiStrings.fA() and the Available flag. A matching name
        /// alone returns false.
        /// </summary>
        internal bool IsAvailableWorkspace(ConfigurationRevision revision)
        {
            return revision.WorkspaceName == UiStrings.fA() && revision.Available;
        }

        internal bool AlwaysTrueNoArgs()
        {
            return true;
        }

        internal double ZeroValue()
        {
            return 0d;
        }

        internal IDisposable SubscribeNoOp(Action callback)
        {
            throw new InvalidOperationException();
        }

        internal void IgnoreTextK(string text)
        {
        }

        internal void IgnoreTextL(string text)
        {
        }

        internal void IgnoreCountJ(uint count)
        {
        }

        /// <summary>
        /// This StartsWith overload compares with the current culture. The ordinal variants lower
        /// down match the exact characters instead. A null text throws NullReferenceException.
        /// </summary>
        internal bool StartsWithPrefixA(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix());
        }

        internal void IgnoreTextM(string text)
        {
        }

        internal void IgnoreCountK(uint count)
        {
        }

        internal bool HasYlLabel(HitRegion region)
        {
            return region.Label == UiStrings.yL();
        }

        internal void NoOpA()
        {
        }

        internal void NoOpB()
        {
        }

        internal bool HasAybLabel(HitRegion region)
        {
            return region.Label == UiStrings.aYB();
        }

        internal bool HasYnLabel(HitRegion region)
        {
            return region.Label == UiStrings.yN();
        }

        internal bool HasFpLabel(HitRegion region)
        {
            return region.Label == UiStrings.fP();
        }

        internal bool HasAqeLabel(HitRegion region)
        {
            return region.Label == UiStrings.aQe();
        }

        internal bool HasObTooltip(HitRegion region)
        {
            return region.Label == UiStrings.ob() && region.Tooltip == UiStrings.apB();
        }

        internal bool HasSkTooltip(HitRegion region)
        {
            return region.Label == UiStrings.sk() && region.Tooltip == UiStrings.aRk();
        }

        internal bool HasObLabel(HitRegion region)
        {
            return region.Label == UiStrings.ob();
        }

        internal bool HasSkLabel(HitRegion region)
        {
            return region.Label == UiStrings.sk();
        }

        internal bool StartsWithPrefixB2(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix());
        }

        internal void ApplyFrameText(OverlaySurface surface, string text)
        {
        }

        internal bool StartsWithPrefixC(string text)
        {
            return text.StartsWith(UiStrings.PassPrefix());
        }

        internal bool StartsWithPrefixD2(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix());
        }

        internal bool StartsWithPrefixE(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix());
        }

        internal void IgnoreTextN(string text)
        {
        }

        internal void IgnoreCountL(uint count)
        {
        }

        internal long GetFrameCount(OverlaySurface surface)
        {
            return surface.Frames;
        }

        internal long GetFrameCountAlt(OverlaySurface surface)
        {
            return surface.Frames;
        }

        /// <summary>
        /// Widens each float component to double for the WPF 3D point; no rounding happens.
        /// </summary>
        internal Point3D ToPoint3D(Vector3 vector)
        {
            return new Point3D(vector.X, vector.Y, vector.Z);
        }

        internal float GetVectorY(Vector3 vector)
        {
            return vector.Y;
        }

        internal float GetVectorYAlt(Vector3 vector)
        {
            return vector.Y;
        }

        internal void IgnoreTextO(string text)
        {
        }

        internal Guid GetDefinitionId(WidgetView view)
        {
            return view.Definition.Id;
        }

        internal bool IsIdMatch(WristPage page)
        {
            return page.Id == UiStrings.ZL();
        }

        internal bool HasManifestIdA(ExtensionLive live)
        {
            return live.Package.Manifest.Id == UiStrings.Zi();
        }

        internal bool HasExtensionViewId(WidgetView view)
        {
            return view.Definition.ExtensionViewId == UiStrings.HX();
        }

        internal bool IsNonZero(byte value)
        {
            return value != 0;
        }

        internal bool HasAybLabelA(HitRegion region)
        {
            return region.Label == UiStrings.aYb();
        }

        internal bool HasAybLabelB(HitRegion region)
        {
            return region.Label == UiStrings.aYb();
        }

        internal bool HasAvoLabel(HitRegion region)
        {
            return region.Label == UiStrings.aVO();
        }

        internal bool HasManifestIdB(ExtensionLive live)
        {
            return live.Package.Manifest.Id == UiStrings.Zi();
        }

        /// <summary>
        /// Walks the document down to its root content text. If Content or Text is null, the ??
        /// makes the result false instead of throwing. EndsWith here uses the current culture.
        /// </summary>
        internal bool EndsWithDocumentText(ViewSnapshot snapshot)
        {
            return snapshot.Document.Root.Content?.Text?.EndsWith(UiStrings.aYC()) ?? false;
        }

        internal bool HasManifestIdC(ExtensionLive live)
        {
            return live.Package.Manifest.Id == UiStrings.Zi();
        }

        internal bool HasNodeId(UiNode node)
        {
            return node.Id == UiStrings.aYc();
        }

        internal bool HasKmLabelA(HitRegion region)
        {
            return region.Label == UiStrings.Km();
        }

        internal bool HasKmLabelB(HitRegion region)
        {
            return region.Label == UiStrings.Km();
        }

        internal void IgnoreTextP(string text)
        {
        }

        internal void IgnoreCountM(uint count)
        {
        }

        internal bool StartsWithPrefixF(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix());
        }

        internal bool IsNonZeroAlt(byte value)
        {
            return value != 0;
        }

        internal bool HasAydLabel(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        /// <summary>
        /// Both substrings must occur somewhere in the tooltip, in any order. string.Contains
        /// compares ordinally.
        /// </summary>
        internal bool HasAmTooltip(HitRegion region)
        {
            return region.Tooltip.Contains(UiStrings.aAd()) && region.Tooltip.Contains(UiStrings.aYD());
        }

        internal bool HasAydLabelB(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        internal WorkspaceWidgets GetWorkspaceWidgetSet(Workspace workspace)
        {
            return workspace.Widgets;
        }

        internal bool HasStatusId(ExtensionStatus status)
        {
            return status.Id == UiStrings.zr();
        }

        internal bool HasAydLabelC(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        internal bool HasStatusIdAlt(ExtensionStatus status)
        {
            return status.Id == UiStrings.zr();
        }

        /// <summary>
        /// GetName().Name is the simple assembly name without version or culture, so only the bare
        /// name is compared.
        /// </summary>
        internal bool HasAssemblyName(Assembly assembly)
        {
            return assembly.GetName().Name == UiStrings.aYd();
        }

        internal bool IsContributionKind(ExtensionListItem item)
        {
            return item.Kind == UiStrings.jQ();
        }

        internal bool HasAydLabelD(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        internal void IgnoreTextQ(string text)
        {
        }

        internal void IgnoreCountN(uint count)
        {
        }

        /// <summary>
        /// Returns a renamed copy through with and leaves the input unchanged. Index 0 gets
        /// UiStrings.aYe(), and every other index gets UiStrings.aYE() repeated four times and
        /// joined.
        /// </summary>
        internal ExtensionInstance RenameInstance(ExtensionInstance instance, int index)
        {
            return instance with { Name = index == 0 ? UiStrings.aYe() : string.Concat(Enumerable.Repeat(UiStrings.aYE(), 4)) };
        }

        internal string GetWidgetName(WidgetDefinition definition)
        {
            return definition.Name;
        }

        internal Guid GetWidgetId(WidgetDefinition definition)
        {
            return definition.Id;
        }

        internal void IgnoreCountO(uint count)
        {
        }

        internal bool IsAuIdMatch(WristPage page)
        {
            return page.Id == UiStrings.aAU();
        }

        internal bool HasAydLabelE(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        /// <summary>
        /// The inverse test: any label other than UiStrings.aYF() passes, including null.
        /// </summary>
        internal bool HasNotAyfLabel(HitRegion region)
        {
            return region.Label != UiStrings.aYF();
        }

        /// <summary>
        /// Ordinal comparison, so the match is exact character by character and the current culture
        /// has no effect.
        /// </summary>
        internal bool StartsWithOrdinal2(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix(), StringComparison.Ordinal);
        }

        internal bool HasAmAydTooltip(HitRegion region)
        {
            return region.Tooltip.Contains(UiStrings.aAd()) && region.Tooltip.Contains(UiStrings.aYD());
        }

        internal bool HasAydLabelF(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        internal bool HasAydLabelG(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        internal bool HasAydLabelH(HitRegion region)
        {
            return region.Label == UiStrings.aYD();
        }

        /// <summary>
        /// Like HasAmAydTooltip, but the second required substring is UiStrings.aYf().
        /// </summary>
        internal bool HasAmAyfTooltip(HitRegion region)
        {
            return region.Tooltip.Contains(UiStrings.aAd()) && region.Tooltip.Contains(UiStrings.aYf());
        }

        internal bool HasAssemblyNameAlt(Assembly assembly)
        {
            return assembly.GetName().Name == UiStrings.aYd();
        }

        internal void ApplyJsonValue(string key, JsonElement value)
        {
        }

        internal bool AlwaysTrueText(string text)
        {
            return true;
        }

        internal bool HasActionIdAy(ActionContribution contribution)
        {
            return contribution.Id == UiStrings.aAy();
        }

        internal bool IsKindB(ExtensionListItem item)
        {
            return item.Kind == UiStrings.jQ();
        }

        internal bool IsKindC(ExtensionListItem item)
        {
            return item.Kind == UiStrings.jQ();
        }

        internal bool IsKindD(ExtensionListItem item)
        {
            return item.Kind == UiStrings.jQ();
        }

        /// <summary>
        /// Compares against the localized text that LocalizationManager.Lookup returns for the key,
        /// not against the key itself. The result can therefore change when the active language
        /// changes.
        /// </summary>
        internal bool HasGlobalLabelA(HitRegion region)
        {
            return region.Label == LocalizationManager.Lookup(UiStrings.aYG());
        }

        internal bool HasGlobalLabelB(HitRegion region)
        {
            return region.Label == LocalizationManager.Lookup(UiStrings.WR());
        }

        /// <summary>
        /// True when the option's label is UiStrings.aAd(); the flag and the callback in the tuple
        /// are not read.
        /// </summary>
        internal bool GetKeyWidth((string, bool, Action) option)
        {
            return option.Item1 == UiStrings.aAd();
        }

        internal bool GetTupleItem((string, bool, Action) option)
        {
            return option.Item1 == UiStrings.aAE();
        }

        internal bool IsFirstItemC((string, bool, Action) option)
        {
            return option.Item1 == UiStrings.aAE();
        }

        /// <summary>
        /// Deserializes one JSON element into a ToolbarEntry through ExtensionJson.Read.
        /// </summary>
        internal ToolbarEntry ReadToolbarEntry(JsonElement element)
        {
            return ExtensionJson.Read<ToolbarEntry>(element);
        }

        internal bool HasToolbarActionId(ToolbarEntry entry)
        {
            return entry.ActionId == UiStrings.aAG();
        }

        /// <summary>
        /// Ordinal prefix test on the resolved action id against UiStrings.aYg().
        /// </summary>
        internal bool HasResolvedPrefix(ResolvedToolbarEntry entry)
        {
            return entry.ActionId.StartsWith(UiStrings.aYg(), StringComparison.Ordinal);
        }

        internal bool IsFirstItemD((string, bool, Action) option)
        {
            return option.Item1 == UiStrings.aAd();
        }

        internal bool HasAdLabel(HitRegion region)
        {
            return region.Label == UiStrings.aAd();
        }

        internal bool HasAdLabelB(HitRegion region)
        {
            return region.Label == UiStrings.aAd();
        }

        internal WorkspaceWidgets GetWorkspaceWidgetSetAlt(Workspace workspace)
        {
            return workspace.Widgets;
        }

        /// <summary>
        /// Accepts either of two labels, UiStrings.aAd() or UiStrings.aAE(). The label is read once
        /// and then compared twice.
        /// </summary>
        internal bool HasAdOrAeLabel(HitRegion region)
        {
            string label = region.Label;
            return label == UiStrings.aAd() || label == UiStrings.aAE();
        }

        internal bool HasAdLabelC(HitRegion region)
        {
            return region.Label == UiStrings.aAd();
        }

        internal bool HasAdLabelD(HitRegion region)
        {
            return region.Label == UiStrings.aAd();
        }

        /// <summary>
        /// Ignores both arguments and returns a task that is already complete, with a false flag,
        /// UiStrings.Bx() in both text fields and no session snapshot. Awaiting it finishes at
        /// once.
        /// </summary>
        internal Task<OperationResult> LoadEmptyResult(string key, string value)
        {
            return Task.FromResult(new OperationResult(false, UiStrings.Bx(), UiStrings.Bx(), (SessionSnapshot?)null));
        }

        internal bool StartsWithOrdinalB(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix(), StringComparison.Ordinal);
        }
    }
}
