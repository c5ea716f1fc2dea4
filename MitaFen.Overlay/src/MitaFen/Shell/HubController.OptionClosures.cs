using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    private sealed class WidgetCreationFactory
    {
        public HubController hub;
        public Guid workspace;

        /// <summary>
        /// A menu row that creates a new instance of the widget's business type on the workspace
        /// the menu was built for.
        /// </summary>
        internal HudPainter.MenuItem CreateWidgetEntry((string, WidgetContribution, string, string) entry) =>
            new(hub.Localize(entry.Item3), () => hub.CreateWidgetInstance(entry.Item1, entry.Item2.InstanceTypeId ?? entry.Item2.Id, workspace, UiStrings.sk(), entry.Item2.Id), false, entry.Item4 ?? string.Empty);
    }

    private sealed class OptionMenuContext
    {
        public HubController hub;
        public string kind;
    }

    private sealed class LiveOptionContext
    {
        public OptionMenuContext kindContext;
        public ExtensionLive live;
    }

    private sealed class OptionItemContext
    {
        public LiveOptionContext liveContext;
        public string id;
        public string titleKey;

        internal bool MatchesSelectedEntry(ContributionOption option) =>
            option.Selected && option.Kind == liveContext.kindContext.kind && option.ExtensionId == liveContext.live.Package.Manifest.Id && option.ContributionId == id;

        internal string ResolveTitle(ContributionOption option) => option.Label;
    }

    private sealed class OptionLabelContext
    {
        public OptionItemContext owner;
        public string key;
        public string value;

        /// <summary>Draws the select button that opens this entry's choices.</summary>
        internal void ApplyToolbarPanel(HudPainter painter, Rect bounds) => owner.liveContext.kindContext.hub.Button(painter, key, value, bounds);
    }

    private sealed class OptionsBuildContext
    {
        public HubController hub;
        public string kind;
        public string @extension;
        public string contribution;
        public Guid workspace;
        public string type;
        public (string, WidgetContribution, string, string) widget;

        internal bool MatchesJoinedExtension(ExtensionLive live) => live.Package.Manifest.Id == @extension;

        internal bool MatchesRemovedEntry(ContributionOption option) =>
            option.Kind == kind && option.ExtensionId == @extension && option.ContributionId == contribution;

        internal bool MatchesActionId(ActionContribution action) => action.Id == contribution;

        internal bool MatchesActionContribution(ActionContribution action) => action.Id == contribution;

        internal bool MatchesWristId(WristContribution wrist) => wrist.Id == contribution;

        internal bool MatchesWidgetTuple((string, WidgetContribution, string, string) entry) =>
            entry.Item1 == @extension && (entry.Item2.InstanceTypeId ?? entry.Item2.Id) == type;

        /// <summary>
        /// Takes the entry off the workspace: a toolbar action loses its pins, a wrist page is
        /// unbound and marked unselected, as ApplyWidgetEdit removes them.
        /// </summary>
        internal void RemoveToolbarEntry()
        {
            if (hub.Active.Id != workspace) return;
            if (kind == UiStrings.WristWindow())
            {
                string key = @extension + UiStrings.jr() + contribution;
                hub.unselectedSingletonWristPages.Add((hub.Active.Id, key));
                hub.Active.ExtensionWristBindings.Remove(key);
            }
            else
            {
                hub.Active.ExtensionToolbar.RemoveAll(pin => pin.ExtensionId == @extension && pin.ActionId == contribution);
            }
            hub.widgetMenuDirty = true;
            hub.nextUi = hub.nextAccessories = 0d;
        }

        /// <summary>
        /// Creates a new instance for this entry; once created it is placed on the workspace
        /// (ProcessPendingCreations).
        /// </summary>
        internal void ReinstateWidget() => hub.CreateWidgetInstance(@extension, type, workspace, kind, contribution);
    }

    private sealed class LabelIconProvider
    {
        public HubController Host;
        public bool hover;
        public string label;

        internal BitmapSource CreateImage() => Host.RenderHintPanel(label, hover);
    }

    private sealed class LayoutScenario
    {
        public HubController host;
        public PointerHit target;

        /// <summary>Every hand points at the scenario's target.</summary>
        internal PointerHit ResolveTarget(ControllerState hand) => target;
    }

    private sealed class RequestCounter
    {
        public int requests;

        internal void CountRequest(string path, string snapshot) => Interlocked.Increment(ref requests);
    }

    private sealed class WriteGate
    {
        public int defaultWrites;
        public int writes;
        public string written;
        public ManualResetEventSlim started;
        public ManualResetEventSlim release;

        internal void CountDefaultWrite(string path, string snapshot) => Interlocked.Increment(ref defaultWrites);

        /// <summary>
        /// Records the snapshot, signals that a write started and blocks until released.
        /// </summary>
        internal void WriteAndWait(string path, string snapshot)
        {
            written = snapshot;
            Interlocked.Increment(ref writes);
            started.Set();
            release.Wait();
        }
    }

    private sealed class OutputChecks
    {
        public string output;
        public List<string> checks;
        public HubController host;

        /// <summary>
        /// Polls for up to 10 seconds, syncing the extensions and painting the settings panel as
        /// the frame loop does.
        /// </summary>
        internal void WaitForOutput(Func<bool> condition)
        {
            long deadline = Environment.TickCount64 + 10000;
            do
            {
                host.SyncExtensions();
                if (host.settings is not null) host.UpdateSettingsRaster();
                if (condition()) return;
                Thread.Sleep(15);
            }
            while (Environment.TickCount64 < deadline);
            throw new TimeoutException("Settings check timed out.");
        }

        /// <summary>The report file is rewritten after every check.</summary>
        internal void WriteOutputCheck(bool passed, string message)
        {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
            File.WriteAllLines(Path.Combine(output, UiStrings.ResultsFileName()), checks);
        }

        internal void WriteOutputCheck(BitmapSource image, string name)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(Path.Combine(output, name));
            encoder.Save(stream);
        }

        internal bool HasOutputView() => host.vrSettingsSnapshot?.View is not null && host.extensionForms.ContainsKey(host.VrSettingsFormKey);

        internal bool HasOutputDocument() => host.vrSettingsSnapshot is { View: not null } snapshot && snapshot.Context.ContributionId == host.vrSettingsPage;

        internal bool HasOutputPage() => HasOutputDocument() && host.extensionForms.ContainsKey(host.VrSettingsFormKey);

        internal bool HasOutputLayout() => HasOutputPage();

        internal bool HasOutputContent() => HasOutputDocument() && host.vrSettingsSnapshot.View.Document.Root.Children is { Length: > 0 };

        internal bool HasOutputChildren() => host.vrSettingsAction is null;
    }

    private sealed class SnapshotState
    {
        public HubController Owner;
        public HashSet<Guid> activeViews;

        /// <summary>Keeps the painted state of a view that is still shown; a view whose revisions changed repaints its widget, or the wrist and settings.</summary>
        internal void PaintSurface(Guid view, Guid activation, long revision, Guid? instance, string contribution, string kind, ref LiveExtensionHolder holder)
        {
            activeViews.Add(view);
            (Guid, long, long) painted = (activation, revision, holder.live.Views.FirstOrDefault(item => item.ViewId == view)?.Revision ?? 0L);
            if (Owner.surfacePainted.TryGetValue(view, out var previous) && previous == painted) return;
            Owner.surfacePainted[view] = painted;
            if (kind == ViewKind.Widget && Owner.FindWidgetViewKey(instance ?? Guid.Empty, contribution) is { } key) Owner.widgetViews[key].Dirty = true;
            else Owner.nextUi = Owner.nextAccessories = 0;
        }

        internal bool IsViewInactive(Guid view) => !activeViews.Contains(view);
    }

    private sealed class PageState
    {
        public ManagementPageSnapshot page;
        public BitmapSource image;
        public ExtensionViewTarget target;

        /// <summary>The page keeps the aspect of its surface frame.</summary>
        internal double FitHeight(HudPainter painter, double width) => image.PixelWidth == 0 ? 0 : width * image.PixelHeight / image.PixelWidth;

        /// <summary>Draws the frame; input on it goes to the page's surface.</summary>
        internal void Draw(HudPainter painter, Rect bounds) => painter.DrawImageWithHit(image, bounds, page.Context.ViewId.ToString(), null, target);
    }

    private sealed class TargetFilter
    {
        public ExtensionViewTarget target;

        internal bool MatchesLiveExtension(ExtensionLive live) => live.Package.Manifest.Id == target.Extension && live.Activation == target.Activation;

        internal bool MatchesView(ViewContext context) => context.ViewId == target.View && context.ActivationId == target.Activation;
    }

    private sealed class ScaleXRatio
    {
        public Vector2 before;

        internal float ComputeXRatio(Vector2 size) => size.X / before.X;
    }

    private sealed class WindowAspectTester
    {
        public HubWindow window4;
        public double aspect;

        internal bool IsOtherVisibleWindow(HubWindow window) => window != window4 && window.Visible;

        /// <summary>
        /// Widths to snap to: the other window's width, and the width at which this window is as
        /// high as the other one.
        /// </summary>
        internal IEnumerable<double> WindowSizes(HubWindow window) => [window.Width, window.Height / aspect];
    }

    private sealed class OtherVisibleWindowMatcher
    {
        public HubWindow window5;

        internal bool IsOtherVisible(HubWindow window) => window != window5 && window.Visible;
    }

    private sealed class VisibleOtherWindowClosure
    {
        public HubWindow window;

        internal bool IsOtherVisibleWindow(HubWindow other) => other != window && other.Visible;
    }

    /// <summary>
    /// The commands of a panel's toolbar. Each acts only while the workspace and the panel
    /// generation it was built for are still current.
    /// </summary>
    private sealed class PanelCommandSet
    {
        public HubController hub;
        public string key;
        public PanelState view;
        public Guid workspace;
        public int generation;
        public WidgetDefinition definition;
        public HandPanelBinding binding;
        public ContentWindowState modeContent;
        public ContentWindowState content;
        public WidgetView settingsWidget;

        private bool Current => hub.Active.Id == workspace && view.Generation == generation;

        internal void TogglePinnedCommand()
        {
            if (Current) hub.TrySetPanelPinning(key, !binding.Pinned, null, null, out _);
        }

        internal void ToggleAutoHideCommand()
        {
            if (Current) hub.TrySetPanelPinning(key, null, !binding.AutoHide, null, out _);
        }

        internal void RevealInViewCommand()
        {
            if (Current) hub.TrySetPanelPinning(key, null, null, null, out _, !binding.RevealInView);
        }

        internal void DockCommand()
        {
            if (Current) hub.ToggleTouchMode(binding);
        }

        internal void ToggleViewPinnedCommand()
        {
            if (Current) hub.TrySetPanelPinning(key, !view.Pinned, null, null, out _);
        }

        internal void ViewAutoHideCommand()
        {
            if (Current) hub.TrySetPanelPinning(key, null, !view.AutoHide, null, out _);
        }

        /// <summary>Opens or closes the opacity control of this panel.</summary>
        internal void RefreshCommand()
        {
            if (Current) hub.ToggleOpacityTarget(key);
        }

        internal void ModeContentCommand()
        {
            if (Current) hub.ToggleTouchModeFor(modeContent);
        }

        internal void FixedInWorldCommand()
        {
            if (!Current) return;
            content.FixedInWorld = !content.FixedInWorld;
            content.State.FixedInWorld = content.FixedInWorld;
            hub.TrySaveProject();
            hub.nextUi = 0;
        }

        /// <summary>Hides the keyboard, or shows it placed at this panel.</summary>
        internal void CloseCommand()
        {
            if (!Current) return;
            if (hub.keyboardOpen)
            {
                hub.HideKeyboard();
                return;
            }
            hub.ShowKeyboard(false);
            if (hub.keyboardOpen) hub.PlaceKeyboardAt(key);
        }

        /// <summary>Returns the panel to its default size.</summary>
        internal void HideCommand()
        {
            if (Current) hub.TryResizePanel(key, null, null, null, true, out _);
        }

        internal void SettingsCommand()
        {
            if (Current) hub.OpenInstanceSettings(settingsWidget);
        }

        /// <summary>Moves the hand panel to the other hand.</summary>
        internal void RecallCommand()
        {
            if (Current) hub.TrySetPanelScale(key, hub.GetFollowTargetIndex(key) == 0 ? 1 : 0, out _);
        }

        /// <summary>Detaches the panel from the hand.</summary>
        internal void ResetPoseCommand()
        {
            if (Current) hub.TrySetPanelScale(key, null, out _);
        }

        internal void ResetPoseToDefaultCommand()
        {
            if (Current) hub.TrySetPanelScale(key, null, out _);
        }

        internal void ExpandCommand()
        {
            if (!Current) return;
            view.Toolbar.Expanded = !view.Toolbar.Expanded;
            view.Toolbar.Painted = "";
            hub.nextUi = 0;
        }

        /// <summary>Puts a hand panel back in its document, or closes any other panel.</summary>
        internal void ShowDockedCommand()
        {
            if (!Current) return;
            if (binding != null) hub.CloseOrDocumentHandPanel(key);
            else hub.TrySetPanelOpen(key, false, out _);
        }
    }

    private sealed class PillRenderer
    {
        public Rect pillRect;

        /// <summary>A rounded pill with a small accent dot before the text.</summary>
        internal void Render(DrawingContext context)
        {
            var palette = ThemeDefinition.Default.Palette;
            double radius = pillRect.Height / 2;
            context.DrawRoundedRectangle(HudPainter.CreateBrush(palette.Control), new Pen(HudPainter.CreateBrush(palette.Border), 1), pillRect, radius, radius);
            context.DrawEllipse(HudPainter.CreateBrush(palette.Accent), null, new Point(pillRect.X + 16, pillRect.Y + radius), 4, 4);
        }
    }

    private sealed class PreviewState
    {
        public HubController Host;
        public HubWindow Window6;
        public double column;

        internal void Pin() => Host.ToggleWindowLock(Window6);

        internal void Close() => Host.RemoveWindow(Window6);

        internal void ResetCapture() => Host.SelectWindowAndReset(Window6);

        /// <summary>The window outline keeps the window's aspect.</summary>
        internal double ColumnHeight(HudPainter painter, double width) => Window6.Width > 0 ? width * Window6.Height / Window6.Width : 0;

        internal void DrawControl(HudPainter painter, Rect bounds)
        {
            painter.DrawSection(bounds, false);
            painter.DrawTextInRect(WindowLabel(Window6), bounds, 14, Palette.Muted, TextAlignment.Center, true, false);
        }
    }

    private sealed class RegisteredToolbarFactory
    {
        public ExtensionLive Live;

        internal RegisteredToolbar ToRegistered(ToolbarContribution toolbar) => new(Live.Package.Manifest.Id, toolbar);
    }

    private sealed class SecondaryRun
    {
        public ExtensionViewSession session;
        public ViewContext current;
        public HubWindow first;

        /// <summary>The view document records an action from the current view.</summary>
        internal bool IsCurrentViewActive() =>
            session.Query.GetViewDocumentJson() is { } document
            && document.TryGetProperty(UiStrings.aeD(), out var action) && action.ValueKind == JsonValueKind.Object
            && action.TryGetProperty(UiStrings.aFK(), out var view) && view.TryGetGuid(out var id) && id == current.ViewId;

        internal bool MatchesFirstWindow(HubWindow window) => window.Id == first.Id;

        internal bool MatchesPresentedWindow(HostContentPresentation presentation) => presentation.WindowId == first.Id;

        internal bool MatchesPresentedWindowId(HostContentPresentation presentation) => presentation.WindowId == first.Id;
    }

    private sealed class SizeSliderClosure
    {
        public CardActionsState Owner;
        public double percent;
        public CachedSizer size;

        /// <summary>
        /// Sizes the selected window to this percentage of its default width.
        /// </summary>
        internal void ApplySizePercent(double value)
        {
            percent = value;
            HubWindow window = Owner.current;
            if (window == null || window.Locked || window.Width <= 0) return;
            Owner.Owner.FitSelectedWindow(value / 100 * Owner.Owner.GetSwitchDurationFor(window) / window.Width);
        }

        internal double MeasureSize(HudPainter painter, double width) => size.GetSize(painter, width);

        internal void DrawSize(HudPainter painter, Rect bounds) => size.ArrangeItem(painter, bounds);
    }

    private struct SummaryHolder
    {
        public StackPanel2 summary;
    }

    /// <summary>
    /// Turns toolbar items into entries for composition, remembering each host item, and turns the
    /// composed entries back into items.
    /// </summary>
    private sealed class ToolbarEntryResolver
    {
        public HubController Host;
        public ToolbarContext context;
        public Dictionary<string, ToolbarItem> originals;
        public long revision;
        public Guid workspace;
        public string scopeRevision;

        internal IEnumerable<ToolbarEntry> ResolveAll(ToolbarItem[] items, string placement)
        {
            foreach (ToolbarItem item in items)
            {
                ToolbarEntry entry = Host.CreateToolbarEntry(item, placement, context);
                originals[entry.Id] = item;
                yield return entry;
            }
        }

        /// <summary>
        /// Host entries ("host/" plus the entry id) get back their own item, acting only on the
        /// workspace it was built for; extension entries are built from their contribution, and
        /// are null when that is not available.
        /// </summary>
        internal (ResolvedToolbarEntry, ToolbarItem) ResolvePair(ResolvedToolbarEntry entry)
        {
            const string hostPrefix = "host/";
            if (entry.ExtensionId is null && entry.Id.StartsWith(hostPrefix, StringComparison.Ordinal)
                && originals.TryGetValue(entry.Id[hostPrefix.Length..], out ToolbarItem original))
            {
                Action invoke = original.Invoke;
                return (entry, original with
                {
                    Invoke = () => { if (Host.Active.Id == workspace) invoke(); },
                    Revision = original.Revision + UiStrings.jr() + revision + UiStrings.jr() + scopeRevision,
                });
            }
            return (entry, Host.CreateToolbarItem(context, entry));
        }
    }

    private sealed class ViewIdMatcher
    {
        public ViewContext? view;

        internal bool MatchesView(ViewSnapshot snapshot) => view is not null && snapshot.ViewId == view.ViewId;
    }
}
