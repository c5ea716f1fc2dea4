using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// One request to create an extension instance (CreateWidgetInstance).
    /// </summary>
    private sealed class InstanceCreationMatcher
    {
        public string @extension;
        public string type;
        public Guid workspace;
        public string contribution;
        public string name;
        public ExtensionLive live;
        public ExtensionService service;

        /// <summary>A creation already in flight for the same extension, type, workspace and contribution.</summary>
        internal bool MatchesCreatedInstance(ExtensionCreation creation) =>
            creation.Extension == @extension && creation.Type == type && creation.Workspace == workspace && creation.Contribution == contribution;

        internal bool MatchesRunningExtension(ExtensionLive candidate) =>
            candidate.Package.Manifest.Id == @extension && candidate.State == ExtensionRuntimeState.Active;

        internal bool MatchesInstanceType(InstanceTypeContribution instanceType) => instanceType.Id == type;

        internal bool MatchesWidgetBusinessType(WidgetContribution widget) => live.Package.BusinessType(widget) == type;

        internal bool MatchesWidgetContribution(WidgetContribution widget) => widget.Id == contribution;

        internal Task<Guid> CreateInstance() => service.CreateInstanceAsync(@extension, type, name);
    }

    private sealed class CreationProbe
    {
        public ExtensionCreation pending;

        internal bool MatchesPendingExtension(ExtensionLive live) => live.Package.Manifest.Id == pending.Extension;
    }

    private sealed class CreatedInstanceRef
    {
        public Guid id;

        internal bool MatchesInstanceId(ExtensionInstance instance) => instance.Id == id;
    }

    /// <summary>
    /// One instance of an extension contribution to place on the workspace; Guid.Empty stands for
    /// no instance (a null instance on the pin).
    /// </summary>
    private sealed class ExtensionPinMatcher
    {
        public string @extension;
        public string kind;
        public string contribution;
        public Guid instance;

        internal bool MatchesActiveExtension(ExtensionLive live) =>
            live.Package.Manifest.Id == @extension && live.State == ExtensionRuntimeState.Active;

        internal bool MatchesToolbarEntry(ContributionOption option) =>
            option.Kind == kind && option.ExtensionId == @extension && option.ContributionId == contribution;

        internal bool MatchesInstance(ContributionOption option) => option.InstanceId == instance;

        internal bool IsSamePin(ExtensionToolbarPin pin) =>
            pin.ExtensionId == @extension && pin.ActionId == contribution && pin.InstanceId == (instance == Guid.Empty ? null : instance);

        internal bool IsOtherPin(ExtensionToolbarPin pin) => !IsSamePin(pin);
    }

    /// <summary>
    /// One installed option of a toolbar or wrist entry; choosing it places that instance.
    /// </summary>
    private sealed class ChoiceApplyAction
    {
        public OptionsBuildContext owner;
        public ContributionOption choice;

        internal bool MatchesChoiceInstance(ExtensionInstance instance) => instance.Id == choice.InstanceId;

        internal void ApplyChoice() =>
            owner.hub.PlaceInstanceOnWorkspace(choice.Kind, choice.ExtensionId, choice.ContributionId, choice.InstanceId, owner.workspace);
    }

    private sealed class ContentWindowMatch
    {
        public Guid WindowId;

        internal bool MatchesOpenWindow(HubWindow window) => window.Id == WindowId;
    }

    /// <summary>
    /// The stage bar: four equal slots along its long side (scroll back, scroll on, clear, delete
    /// mode).
    /// </summary>
    private sealed class ControlLayoutContext
    {
        public HubController Host;
        public (int Width, int Height) controlSize;

        internal Rect SlotRect(int index)
        {
            bool horizontal = controlSize.Width >= controlSize.Height;
            double slot = (horizontal ? controlSize.Width : controlSize.Height) / 4.0;
            return horizontal
                ? new Rect(index * slot, 0, slot, controlSize.Height)
                : new Rect(0, index * slot, controlSize.Width, slot);
        }

        internal void MoveUp() => Host.ScrollStageByStep(-1);

        internal void MoveDown() => Host.ScrollStageByStep(1);

        internal void ClearWorkspace() => Host.ResetWorkspace();

        /// <summary>A title whose window is no longer in the active workspace.</summary>
        internal bool IsIdFree(Guid id) => !Host.Active.Windows.Any(window => window.Id == id);

        internal bool IsAimTargetUsable(ControllerState hand) => Host.IsPointerOverStage(hand);
    }

    private sealed class FocusState
    {
        public HubController Host;
        public HubWindow Window7;

        internal void RemoveWindow() => Host.Active.Remove(Window7);
    }

    /// <summary>
    /// The shape of a panel being resized: docked panels follow their dock, a corner resize keeps
    /// the top-left corner where it was at the start, any other resize keeps the centre.
    /// </summary>
    private sealed class DockPanelPoseFactory
    {
        public HubController hub;
        public bool corner;
        public Matrix4x4 reference;
        public int startWidth;
        public int startHeight;
        public float unit;
        public IReadOnlyDictionary<string, DockPanelState> nodes;
        public PanelDock? link;

        /// <summary>Hand panels follow their hand, not a dock.</summary>
        internal bool IsUnmanagedPanel(KeyValuePair<string, PanelDock> entry) => !hub.HasHandPanel(entry.Key);

        internal DockPanelState ComputeDockPose(Vector2 size)
        {
            if (link != null && nodes.TryGetValue(link.Parent, out DockPanelState? parent))
            {
                return new DockPanelState(PanelDockGraph.Pose(parent, size.X, size.Y, link, 0f), size.X, size.Y, true, 1f, true);
            }

            Matrix4x4 pose = corner
                ? MatrixMath.Translate(reference, (size.X - startWidth * unit) / 2f, -(size.Y - startHeight * unit) / 2f, 0f)
                : reference;
            return new DockPanelState(pose, size.X, size.Y, true, 1f, true);
        }
    }

    private sealed class CaptureFocusAction
    {
        public HubController hub;
        public ContentWindowState? capture;

        internal void FocusCapturedPanel() => hub.SetFloatingForeground(WindowTarget.Content(capture!.Content.Id));
    }

    /// <summary>
    /// The screenshot export: the folder, the hub drawn, the files written and the running file
    /// number.
    /// </summary>
    private struct DirectoryScan
    {
        public string directory;
        public HubController Owner;
        public List<string> files;
        public int Depth2;
    }

    /// <summary>
    /// The layout card of the settings and the controls of the selected window.
    /// </summary>
    private sealed class CardActionsState
    {
        public HubController Owner;
        public HubWindow? current;

        internal void DrawHeader(HudPainter painter, Rect bounds) => painter.DrawTextInRect(Owner.Active.Name, bounds);

        /// <summary>The layout pad keeps a 16:9 shape.</summary>
        internal double MeasureToolbar(HudPainter painter, double width) => width * 9.0 / 16.0;

        internal void DrawLayoutSurface(HudPainter painter, Rect bounds)
        {
            // The pad is hit-tested in layoutArea while the layout is shown.
            Owner.layoutArea = bounds;
            Owner.settingsLayoutVisible = true;
            Owner.DrawLayout(painter);
        }

        /// <summary>A window without a frame is taken off the workspace.</summary>
        internal void ShowCurrentWindow() => Owner.EnsureWindowCapture(current!);

        /// <summary>The window is matched to a source again by its identity.</summary>
        internal void CaptureStableSource()
        {
            CaptureSource? match = MatchSource(current!, Owner.Sources);
            if (match is null)
            {
                return;
            }

            current!.SourceId = match.Id;
            current.SourceStableId = match.StableId;
            ApplySourceInfo(current, match);
            Owner.nextCapture = Owner.nextUi = 0d;
        }

        internal void SetCurrentOpacity(double percent)
        {
            current!.Opacity = Math.Clamp(percent / 100d, .1, 1);
            Owner.nextUi = 0d;
        }

        internal void ShowVisibilityMenu()
        {
            HubWindow window = current!;
            Owner.RunWithPivot(() => window.Visible = !window.Visible, null);
            Owner.nextUi = 0d;
        }

        internal void DeleteCurrent() => Owner.ToggleWindowLock(current!);

        internal bool IsOtherVisible(HubWindow window) => window != current && window.Visible;

        internal void OpenMoreSettings() => Owner.RecaptureWindowIfUnlocked(current!);
    }

    private sealed class FoldedSettingClosure
    {
        public PageBuildState Owner;
        public string key;

        internal void ToggleFolded()
        {
            if (!Owner.Owner.foldedSettings.Remove(key))
            {
                Owner.Owner.foldedSettings.Add(key);
            }

            Owner.Owner.nextUi = 0d;
        }
    }

    private sealed class ClampedSetterClosure
    {
        public PageBuildState Owner;
        public Action<double> @set;
        public double min;
        public double max;

        internal void ApplyClamped(double value) => @set(Math.Clamp(value, min, max));
    }

    /// <summary>
    /// A choice row: the current value as a select that opens the options of its key.
    /// </summary>
    private sealed class KeyValueRowClosure
    {
        public PageBuildState Owner;
        public string key;
        public string value;

        internal void DrawKeyValueRow(HudPainter painter, Rect bounds) => Owner.Owner.Button(painter, key, value, bounds);
    }

    private sealed class DelayOptionsState
    {
        public PageBuildState Owner;
        public int[] delays;

        internal void SetPresetDelay(int index)
        {
            Owner.Owner.PresetHideSeconds = delays[index];
            Owner.Owner.nextUi = 0d;
        }
    }

    /// <summary>
    /// The extensions section: the launch mode, the SteamVR package and its instance.
    /// </summary>
    private sealed class ExtensionSettingsClosure
    {
        public PageBuildState Owner;
        public bool isCompat;
        public string currentModeName;
        public ExtensionStatus? steamvrPackage;
        public ExtensionInstance? steamvrInstance;

        internal void DrawModeLabel(HudPainter painter, Rect bounds) => painter.DrawTextInRect(currentModeName, bounds);

        internal bool MatchesSteamVrInstance(ExtensionInstance instance) => instance.ExtensionId == steamvrPackage?.Id;

        /// <summary>Opens the settings page of the SteamVR instance.</summary>
        internal void ActivateSteamVr()
        {
            ExtensionInstanceManagementPage? page = steamvrPackage?.InstanceManagementPages.FirstOrDefault(candidate => candidate.TypeId == steamvrInstance!.TypeId);
            if (page is null)
            {
                return;
            }

            if (!Owner.Owner.settingsOpen)
            {
                Owner.Owner.HideAllPanels();
            }

            if (!Owner.Owner.settingsOpen)
            {
                return;
            }

            Owner.Owner.ApplySettingsPage(6);
            Owner.Owner.OpenSettingsPage(steamvrInstance!.ExtensionId, page.Id, steamvrInstance.Id);
        }

        /// <summary>
        /// The launch mode choice; index 1 is the compatibility mode (SetVrTargetCompatibility).
        /// </summary>
        internal void BuildExtensionSettings(StackPanel2 panel) =>
            HubController.AddOptionList(panel, UiStrings.aZd(), new[] { UiStrings.Eb(), UiStrings.EC() },
                Owner.Owner.vrTargetCompatibility ? 1 : 0, Owner.SetVrTargetCompatibility, null, true);
    }

    private sealed class ExtensionMatchFilter
    {
        public ExtensionListItem selection;

        internal bool MatchesExtension(ExtensionLive live) => live.Package.Manifest.Id == selection.Extension;

        internal bool MatchesContribution(WidgetContribution widget) => widget.Id == selection.Contribution;
    }

    private sealed class ContextFilter
    {
        public ViewContext context;

        internal bool MatchesContext(ViewSnapshot view) => view.ViewId == context.ViewId && view.ContextRevision == context.ContextRevision;
    }

    /// <summary>
    /// One toolbar entry and the state it was built in. Its command runs only while the workspace
    /// and the toolbar configuration are still the ones it was built for.
    /// </summary>
    private sealed class EntryResolution
    {
        public HubController Host;
        public ResolvedToolbarEntry entry;
        public ToolbarContext context;
        public ExtensionLive? live;
        public ActionContribution? contributionAction;
        public Guid workspace;
        public string ownerKey;
        public PanelState? ownerView;
        public int? generation;
        public WidgetDefinition? ownerDefinition;
        public HandPanelBinding? binding;
        public long revision;

        /// <summary>
        /// The extension that contributed the entry, or whose id prefixes the action id (the form
        /// floating toolbar panels store, extension id and separator before the action).
        /// </summary>
        internal bool MatchesLive(ExtensionLive candidate) => entry.ExtensionId != null
            ? candidate.Package.Manifest.Id == entry.ExtensionId
            : entry.ActionId.StartsWith(candidate.Package.Manifest.Id + UiStrings.Bv(), StringComparison.Ordinal);

        internal bool MatchesAction(ActionContribution action) =>
            action.Id == entry.ActionId || entry.ActionId == live!.Package.Manifest.Id + UiStrings.Bv() + action.Id;

        internal bool IsCurrent => Host.Active.Id == workspace && Host.toolbarConfigurationRevision == revision;

        internal void Execute()
        {
            if (!IsCurrent)
            {
                return;
            }

            Host.ExecuteCommand(new HostCommandRequest(Guid.NewGuid(), entry.ActionId, entry.Target, entry.Arguments), entry.ExtensionId);
        }
    }

    /// <summary>
    /// An extension action entry: the instance it targets, its reported state and the view it was
    /// offered from.
    /// </summary>
    private sealed class ActionResolution
    {
        public EntryResolution Owner;
        public Guid? instance;
        public ActionState? state;
        public string sourceInstance;
        public ViewContext? source;
        public bool originReady;
        public Guid target;

        internal bool MatchesState(ActionState candidate) => candidate.ActionId == Owner.contributionAction!.Id && candidate.InstanceId == instance;

        internal bool MatchesSourceView(ViewContext context) =>
            Guid.TryParse(sourceInstance, out Guid id) && context.InstanceId == id && context.WorkspaceId == Owner.workspace;

        internal bool MatchesInstance(ExtensionInstance candidate) => candidate.Id == target;

        /// <summary>The source view's kind is the origin; without one, the toolbar slot is.</summary>
        internal void Dispatch()
        {
            if (!Owner.IsCurrent)
            {
                return;
            }

            Owner.Host.InvokeExtension(Owner.live!, Owner.contributionAction!.Id, instance, Owner.entry.Arguments,
                source?.Kind ?? Owner.context.Slot, Owner.workspace, null, source);
        }
    }

    private sealed class InjectionState
    {
        public int injected;

        internal void CountInjectedInput(uint key) => Interlocked.Increment(ref injected);
    }

    /// <summary>
    /// The dock scenario: widgets made on the host, dock refreshes and the checks on them.
    /// </summary>
    private sealed class DockScenarioState
    {
        public HubController host;

        internal string CreateWidget(string name)
        {
            WidgetView view = new WidgetView
            {
                Definition = new WidgetDefinition { Name = name, Kind = UiStrings.eq(), Text = UiStrings.aSS() },
                Open = true,
                Visible = true,
                LayoutWidth = WidgetWidth,
                LayoutHeight = WidgetHeight,
                Pose = Matrix4x4.CreateTranslation(0f, -100f, -2f)
            };
            string key = UiStrings.wD() + view.Definition.Id.ToString();
            host.widgetViews[key] = view;
            return key;
        }

        internal void RefreshDocks()
        {
            bool renderedSettings = false;
            bool renderedKeyboard = false;
            host.ApplyPanelDockState(ref renderedSettings, ref renderedKeyboard);
        }

        /// <summary>The widget sits where its dock places it.</summary>
        internal bool PoseMatchesDock(string key)
        {
            if (!host.panelDocks.Links.ContainsKey(key))
            {
                return false;
            }

            Dictionary<string, DockPanelState> resolved = host.panelDocks.ResolveAll(host.BuildDockPanelStates(false, false), 0f, null);
            return resolved.TryGetValue(key, out DockPanelState? state) && IsSamePose(state.Pose, host.widgetViews[key].Pose);
        }

        internal bool IsWidgetHidden(string key) => !host.widgetViews[key].Visible;

        internal bool IsWidgetVisible(string key) => host.widgetViews[key].Visible;

        internal bool IsWidgetShown(string key) => host.widgetViews[key].Open && host.widgetViews[key].Visible;
    }

    private sealed class EdgeProbe
    {
        public LayoutScenario resolver;
        public Rect shelf;

        /// <summary>What is still visible of the window lies on the shelf.</summary>
        internal bool IsOnShelf(HubWindow window) => shelf.Contains(resolver.host.GetVisibleWindowRect(window));
    }

    /// <summary>
    /// One stage edge. Edges 0 and 1 lay the strip out in a row, 2 and 3 in a column.
    /// </summary>
    private sealed class EdgeCase
    {
        public int edge;

        /// <summary>Neighbouring previews do not overlap along the strip.</summary>
        internal bool IsSeparated((Rect First, Rect Second) pair) =>
            edge < 2 ? pair.First.Right <= pair.Second.Left + 1E-06 : pair.First.Bottom <= pair.Second.Top + 1E-06;
    }

    private sealed class EdgeRun
    {
        public EdgeCase edgeInfo;
        public HubController host;

        /// <summary>Each preview spans the strip: its height in a row, its width in a column.</summary>
        internal bool HasMatchingExtent(Rect rect) =>
            Math.Abs((edgeInfo.edge < 2 ? rect.Height : rect.Width) - host.GetStageStripWidth()) < 1E-06;

        /// <summary>The preview keeps its window's aspect.</summary>
        internal bool HasMatchingAspect(HubWindow window)
        {
            Rect rect = host.GetWindowDisplayRect(window);
            return Math.Abs(rect.Width / rect.Height - window.Width / window.Height) < 1E-06;
        }
    }

    /// <summary>
    /// The startup splash icon, drawn in a 1024-unit square (the space BuildArcGeometry and
    /// BuildCheckGeometry use) scaled into the top of the splash canvas. Each part shows as far as
    /// its own progress.
    /// </summary>
    private sealed class DiscIconRenderer
    {
        public double discEase;
        public double ringSweep;
        public double pulseT;
        public double backScreenT;
        public double frontScreenT;
        public double dockPillT;
        public double checkT;

        internal void Render(DrawingContext context)
        {
            ThemePalette palette = ThemeDefinition.Default.Palette;
            Brush accent = HudPainter.CreateBrush(palette.Accent);
            const double size = 160;
            const double scale = size / 1024;
            context.PushTransform(new MatrixTransform(scale, 0, 0, scale, (StartupSplashCanvasWidth - size) / 2, 14));
            // The disc grows from the centre.
            if (discEase > 0)
            {
                context.DrawEllipse(HudPainter.CreateBrush(palette.Panel), new Pen(HudPainter.CreateBrush(palette.StrongBorder), 12), new Point(512, 512), 440 * discEase, 440 * discEase);
            }

            // The ring sweeps clockwise from the top.
            if (ringSweep > 0)
            {
                context.DrawGeometry(null, new Pen(accent, 28) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, BuildArcGeometry(512, 512, 470, 0, 360 * ringSweep));
            }

            // The pulse ring widens and fades.
            if (pulseT > 0 && pulseT < 1)
            {
                context.PushOpacity(1 - pulseT);
                context.DrawEllipse(null, new Pen(accent, 10), new Point(512, 512), 470 + 50 * pulseT, 470 + 50 * pulseT);
                context.Pop();
            }

            // Two screens rise into place, the back one first.
            DrawScreen(context, palette.Control, palette.Border, new Rect(250, 290, 420, 270), backScreenT);
            DrawScreen(context, palette.Hover, palette.SelectedBorder, new Rect(340, 360, 420, 270), frontScreenT);
            // The dock pill opens from its centre below the screens.
            if (dockPillT > 0)
            {
                double width = 260 * dockPillT;
                context.DrawRoundedRectangle(accent, null, new Rect(512 - width / 2, 700, width, 44), 22, 22);
            }

            if (checkT > 0)
            {
                context.DrawGeometry(null, new Pen(HudPainter.CreateBrush(palette.Attention), 40) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, BuildCheckGeometry(checkT));
            }

            context.Pop();
        }

        private static void DrawScreen(DrawingContext context, string fill, string border, Rect rect, double progress)
        {
            if (progress <= 0)
            {
                return;
            }

            context.PushOpacity(progress);
            rect.Offset(0, 60 * (1 - progress));
            context.DrawRoundedRectangle(HudPainter.CreateBrush(fill), new Pen(HudPainter.CreateBrush(border), 10), rect, 28, 28);
            context.Pop();
        }
    }

    /// <summary>
    /// A submitted form: once its call succeeds, the submitted values stop counting as edits.
    /// </summary>
    private sealed class FormSubmission
    {
        public RenderContext filter;
        public Dictionary<string, JsonElement> submitted;

        internal void Acknowledge()
        {
            filter.form.Acknowledge(submitted);
            filter.Settings8.nextUi = 0d;
        }
    }

    /// <summary>A host event whose data is the snapshot of a subscription.</summary>
    private sealed record HostSnapshotEvent(JsonElement Data);
}
