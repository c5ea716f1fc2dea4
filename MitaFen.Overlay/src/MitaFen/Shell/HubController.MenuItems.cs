using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Media.Imaging;
using App;
using App.Host;
using App.Controls;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Panels;
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    // Built-in panel keys, the ones host commands name them by.
    private const string KindKeyboard = Panels.Keyboard;
    private const string KindSettings = Panels.Settings;
    private const string KindSourcePicker = Panels.SourcePicker;
    private const string KindWidgetMenu = Panels.WidgetMenu;
    // The drag kind BeginDrag hands to BeginLayoutDrag.
    private const string KindWindow = nameof(Localization.UiStrings.LayoutDrag);
    // Dock parents: the workspace, and captured windows by id after the prefix.
    private const string DockWorkspace = nameof(Localization.UiStrings.FrameWindow);
    private const string DockWindowPrefix = nameof(Localization.UiStrings.Wk);
    // A dock key no panel uses any more; SyncPanelDocks drops its links once.
    private const string LegacyDockKey = "legacy-dock";

    /// <summary>
    /// A free-floating toolbar panel shown as a widget: same id and name, toolbar kind.
    /// </summary>
    static WidgetDefinition ToolbarDefinition(WorkspaceToolbarPanel panel) =>
        new() { Id = panel.Id, Kind = WidgetKinds.Toolbar, Name = panel.Name };

    /// <summary>
    /// The workspace action bar as UpdateWorkspaceBars paints it, from a fresh action frame.
    /// </summary>
    internal BitmapSource RenderWorkspaceActions() => RenderActionFrame(BuildActionFrame(false));

    /// <summary>
    /// The secure-desktop epoch of the frame shown for a source, or null when that stream shows
    /// no complete secure frame. Without a source (keyboard input) the first secure stream of
    /// the active workspace's windows answers.
    /// </summary>
    private long? FindStreamSecureEpoch(CaptureSource? source)
    {
        if (gpuCapture is null) return null;
        if (source is not null)
        {
            var stream = gpuCapture.UpsertStream(source);
            return stream.Secure && stream.FullReady ? stream.SecureEpoch : null;
        }
        foreach (HubWindow window in Active.Windows)
        {
            if (FindSourceWithFrame(window) is { } shown && gpuCapture.UpsertStream(shown) is { Secure: true, FullReady: true } stream)
                return stream.SecureEpoch;
        }
        return null;
    }

    /// <summary>
    /// Applies one axis of a resize through the dock constraints. Sizes are pixels and the
    /// constraints work in metres, layout.unit metres per pixel. A cut axis sets its two edge
    /// bits: 3 for the width, 12 for the height.
    /// </summary>
    private static void ResizePanelAxis(bool horizontal, int size, ref PanelLayoutState layout)
    {
        var from = new Vector2(layout.Width2, layout.Height2) * layout.unit;
        var desired = (horizontal ? new Vector2(size, layout.Height2) : new Vector2(layout.Width2, size)) * layout.unit;
        var allowed = layout.constraints.Limit(from, desired, false);
        int applied = (int)Math.Round((horizontal ? allowed.X : allowed.Y) / layout.unit);
        if (applied != size) layout.blocked |= horizontal ? 3 : 12;
        if (horizontal) layout.Width2 = applied;
        else layout.Height2 = applied;
    }

    /// <summary>
    /// One row of the add chooser; picking it runs the choice as a click on its row does.
    /// </summary>
    private HudPainter.MenuItem CreateLabeledItem((string Action, string Hint) choice) =>
        new(choice.Hint, () => RunAddChoice(choice.Action));

    /// <summary>
    /// One row of the workspace chooser; the active workspace is the selected row.
    /// </summary>
    private HudPainter.MenuItem CreateWorkspaceItem(Workspace workspace) =>
        new(workspace.Name, () => SelectWorkspaceFromChooser(workspace.Id), workspace.Id == Active.Id);

    private sealed partial class ExpansionState
    {
        private sealed partial class EnvelopeContext
        {
            public ToolbarItem[] settings = [];
            public HashSet<string> exposed = [];
            public Dictionary<string, ToolbarItem> byId = [];
        }
    }

    /// <summary>
    /// A settings-menu choice on the active workspace: one undo step before the change, then a
    /// repaint.
    /// </summary>
    private void PatchActive(Action<Workspace> patch)
    {
        StepLayout();
        patch(Active);
        nextUi = nextAccessories = 0;
    }

    /// <summary>
    /// Sets the project-wide desktop touch mode; an unchanged value does nothing.
    /// </summary>
    private void Touch(bool enabled)
    {
        if (Project.DesktopTouchMode != enabled) ToggleTouchMode(null);
    }

    /// <summary>
    /// A row of the widget create list; picking it creates the widget.
    /// </summary>
    private HudPainter.MenuItem CreateProviderItem(ExtensionListItem item) =>
        new(item.Title, () => CreateWidget(item), false, item.Reason ?? string.Empty, item.Enabled);

    /// <summary>
    /// A row of the widget menu for an open widget; picking it shows or hides the widget.
    /// </summary>
    private HudPainter.MenuItem CreatePanelMenuItem(KeyValuePair<string, WidgetView> entry) =>
        new(entry.Value.Definition.Name, () => TrySetPanelOpen(entry.Key, !entry.Value.Open, out _), entry.Value.Open);

    /// <summary>
    /// Sends a button widget's chord to the desktop, with the feedback the button shows.
    /// </summary>
    private void SendButtonChord(WidgetView view, WidgetButton button) =>
        new ButtonChordSender { button = button, Renderer = new RenderContext2 { view = view, Host = this } }.SendChord();

    /// <summary>
    /// One clipboard history tile of a clipboard widget.
    /// </summary>
    private HudPainter.MenuItem CreateClipboardTile(WidgetView view, ClipboardEntry entry) =>
        new RenderContext2 { view = view, Host = this }.CreateTile(entry);

    /// <summary>
    /// After a follow target or placement change, as ToggleAdaptivePosition does: the level snap
    /// and the position preview basis are recomputed, and the workspace shows and repaints.
    /// </summary>
    private void ApplyPlacementChange()
    {
        worldLevelSnapped = false;
        positionPreviewKey = null;
        idle.Reset();
        nextUi = nextCapture = 0;
    }

    /// <summary>
    /// One label and value line of a settings summary; rule draws the divider under it.
    /// </summary>
    private static void AddRectangleItem(string label, string value, bool rule, ref SummaryHolder holder) =>
        holder.summary.AddChild(new LabeledField(label, new TextBlock2(value, 14, true), rule));

    /// <summary>
    /// A settings row choosing one of several options; select gets the picked index.
    /// </summary>
    private static void AddOptionList(StackPanel2 parent, string label, string[] options, int selected, Action<int> select, string? description = null, bool enabled = true) =>
        parent.AddChild(new LabeledField(label, new ActionGrid(options.Select((option, index) => new ActionItem(option, () => select(index), index == selected, enabled)).ToArray(), int.MaxValue, true),
            true, 440d, 0.45, false, description));

    /// <summary>
    /// A V coordinate below the last wrist strip, in the margin under the page, lies beyond the
    /// page.
    /// </summary>
    private bool IsBeyondWristPage(float v) => v * WristUiHeight > WristHeight(WristPanelCount);

    private sealed partial class DelegateCache
    {
        public static Func<HostViewContext, bool>? ViewMatchPredicate;

        internal double MeasureRowHeight(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        /// <summary>
        /// Toolbar buttons are told apart by their icon: pin (either state), opacity and close.
        /// </summary>
        internal bool IsToolbarPinHit(HitRegion region) => region.Icon == Localization.UiStrings.Kf() || region.Icon == Localization.UiStrings.nG();

        internal bool IsOpacityHit(HitRegion region) => region.Icon == Localization.UiStrings.nB();

        internal bool IsCloseHit(HitRegion region) => region.Icon == Localization.UiStrings.nF();
    }

    private sealed partial class ExtensionViewSession
    {
        /// <summary>
        /// Has the test extension call a host capability: the action named after the capability
        /// carries the request as its parameters, the extension makes the call and writes the
        /// result into its view document, which is read back once the view has a newer revision.
        /// </summary>
        internal CapabilityResult InvokeCapability<T>(string capability, T request)
        {
            ViewContext context = this.Query.GetContext();
            long before = this.Query.GetLiveExtension().Views.Single(this.Query.IsViewOfContext).Revision;
            ActionInvocation invocation = new(Guid.NewGuid(), context.ActivationId, capability, context.InstanceId, context.WorkspaceId, ExtensionJson.Value(request),
                context.Kind, context.ViewId, 0, 0, context.ContextRevision) { Source = new ActionOriginContext(context.Kind, context.ContributionId, context.ViewId, context.ContextRevision) };
            ActionResult result = this.Query.service.InvokeAsync(this.Query.definition.Id, invocation).GetAwaiter().GetResult();
            if (!result.Success) throw new InvalidOperationException(result.Error);
            this.WaitUntil(() => this.Query.GetLiveExtension().Views.Single(this.Query.IsViewOfContext).Revision > before, capability);
            return this.Query.ReadCapabilities();
        }

        /// <summary>
        /// Sends a view control request for the current context, changed by change, and returns
        /// the host event of its operation. A request the host refuses at once comes back as a
        /// failed event carrying that error.
        /// </summary>
        internal HostEvent ApplyViewControl(Func<ViewControlRequest, ViewControlRequest> change)
        {
            ViewContext context = this.Query.GetContext();
            CapabilityResult queued = this.InvokeCapability(Localization.UiStrings.lg(),
                change(new ViewControlRequest(context.ViewId, context.ActivationId, context.ContextRevision, Localization.UiStrings.Bx())));
            if (!queued.Available) return new HostEvent(Guid.Empty, Localization.UiStrings.lg(), false, queued.Data, queued.Error);
            Guid operation = queued.Data.GetProperty("operationId").GetGuid();
            HostEvent? applied = null;
            this.WaitUntil(() => (applied = this.Query.ReadHostEvents().LastOrDefault(item => item.OperationId == operation)) is not null, Localization.UiStrings.lg());
            return applied!;
        }

        internal bool MatchesHostView(HostViewContext view) => view.View.InstanceId == this.instance;

        internal bool HasSubscriptionEvent() => this.Query.ReadHostEvents().Any(item => item.OperationId == this.subscription);

        internal bool HasFilteredSubscriptionEvent() =>
            this.Query.ReadHostEvents().Where(item => item.OperationId == this.subscription).Any(DelegateCache.Instance.HasMatchingView);

        internal bool PreviewAdvanced() => this.Query.GetContext().ContextRevision > this.beforePreview;

        internal bool PreviewRevisionAdvanced() => this.Query.GetContext().ContextRevision > this.previewRevision;

        internal bool DockAdvanced() => this.Query.GetContext().ContextRevision > this.beforeDock;

        internal bool UndockAdvanced() => this.Query.GetContext().ContextRevision > this.beforeUndock;

        internal bool MatchesInitialView(ViewContext context) => context.ViewId == this.initial.ViewId;
    }
}
