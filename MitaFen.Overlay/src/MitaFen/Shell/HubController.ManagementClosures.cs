/*
 * Holds the small nested helper classes that HubController's lookups, UI callbacks and drawing
 * code run through. Most of them keep the values a LINQ predicate or a callback needs in fields: a
 * pin, an instance, a page, a node. They are then passed as method groups, for example to
 * FirstOrDefault or Any over the extension snapshot. Several classes link through Parent fields so
 * that a deeply nested callback can still reach the HubController host. Others draw things: the
 * wrist detail page with scrolling, the clock digits, an arc that reveals progress, and hint
 * bitmaps rendered off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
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
    private sealed partial class WristPageKey
    {
        /// <summary>
        /// Draws the wrist detail page for this key. If no extension instance resolves, it draws a
        /// settings button. Next it tries a surface frame. If the runtime is incomplete it draws
        /// fallback text. Otherwise it renders the extension document at the current scroll offset,
        /// then clamps that offset and draws the scrollbar.
        /// </summary>
        internal void Draw(HudPainter ui)
        {
            HubController host = Filter.Host;
            Guid? instanceId = host.ResolveWristInstance(key, null);
            if (!instanceId.HasValue)
            {
                // With no instance bound to this key there is nothing to render, so only a button
                // that opens the extension settings is shown.
                ui.DrawButton(LocalizationManager.Lookup(UiStrings.aYG()), new Rect(0d, 16d, host.WristInformationWidth, 44d), host.ShowExtensionSettings, false, true, false, true, OpacityPaddingX, true, false, false, false, null);
                return;
            }

            (ExtensionLive live, ViewContext context, ViewSnapshot snapshot) = host.ResolveRuntime(instanceId.Value, UiStrings.WristWindow(), page.Id);
            Rect viewport = new Rect(0d, 0d, host.WristInformationWidth, host.WristDetailViewportHeight);
            // When DrawSurfaceFrame reports that it drew, the frame takes the place of the
            // document view, and the offset clamping and the slider below are skipped.
            if (live != null && context != null && host.DrawSurfaceFrame(ui, viewport, live, context))
            {
                return;
            }
            // A missing live extension, context or snapshot leaves nothing to render from, so
            // placeholder text is shown instead.
            if (live == null || context == null || snapshot == null)
            {
                ui.DrawWrappedText(UiStrings.wg(), 0d, 8d, host.WristInformationWidth, OpacityPaddingX, false, 0d);
                return;
            }

            // wristDetailOffset counts rows, so it is scaled by WristDetailRowHeight to get the
            // pixel scroll passed to RenderExtensionView.
            double contentHeight = host.RenderExtensionView(ui, viewport, snapshot.Document, live, context, UiStrings.WristWindow(), host.wristDetailOffset * WristDetailRowHeight);
            // The measured height is cached on the active wrist panel so code outside this draw
            // pass can read the current content size.
            host.wristPanels[host.wristPanel].ContentHeight = contentHeight;
            // The number of rows that can be scrolled is the overflow divided by 36, rounded up.
            // For example, a content height of 200 in a viewport of 128 gives ceil(72 / 36) = 2,
            // and content that fits gives 0.
            int maxOffset = (int)Math.Ceiling(Math.Max(0d, contentHeight - host.WristDetailViewportHeight) / 36d);
            // If the content shrank, an offset past the new maximum is pulled back and nextUi is
            // reset to zero.
            if (host.wristDetailOffset > maxOffset)
            {
                host.wristDetailOffset = maxOffset;
                host.nextUi = 0d;
            }
            // The scrollbar is a 10-pixel strip placed 11 pixels in from the right edge. It spans
            // the viewport and is sized from contentHeight against the viewport height.
            ui.DrawSlider(new Rect(host.WristInformationWidth - 11, 0d, 10d, host.WristDetailViewportHeight), host.WristDetailScroll, contentHeight, host.WristDetailViewportHeight, false);
        }

        /// <summary>
        /// Reports at least one line even when the key has no subpages, so the caller never gets a
        /// zero count.
        /// </summary>
        internal int ContentLineCount()
        {
            return Math.Max(1, Filter.Host.WristSubpages(key).Length);
        }

        /// <summary>
        /// The offset is the index of the selected subpage, so reading and writing it go through
        /// the host's subpage selection.
        /// </summary>
        internal int GetOffset()
        {
            return Filter.Host.FindSubpageIndex(key);
        }

        internal void SetOffset(int offset)
        {
            Filter.Host.SelectSubpage(key, offset);
        }
    }

    /// <summary>
    /// Turns one pinned extension action into a ToolbarItem for the hand toolbars, or returns null
    /// when the pin should not be shown. Each call creates a fresh ToolbarPinMatcher that keeps the
    /// resolved extension, action and state for the item's callback.
    /// </summary>
    private sealed class ToolbarPinBuilder
    {
        public HubController Host;
        /// <summary>
        /// When true, the check of which toolbar the action belongs to is skipped, so any
        /// resolvable and enabled pin is built.
        /// </summary>
        public bool overflow;
        /// <summary>
        /// Compared against the toolbar value derived from the action's Kind. Only pins whose
        /// derived value equals this group are kept.
        /// </summary>
        public string group;
        public Guid workspace;

        internal ToolbarItem BuildToolbarItem(ExtensionToolbarPin pin)
        {
            ToolbarPinMatcher matcher = new ToolbarPinMatcher();
            matcher.Owner = this;
            matcher.pin = pin;
            // The extension is found by manifest id, and the action by id within that extension's
            // contributed actions. Either one can come back null.
            matcher.live = Host.extensionSnapshot.Live.FirstOrDefault(matcher.MatchesExtension);
            matcher.action = matcher.live?.Package.Manifest.Contributes.Actions.FirstOrDefault(matcher.MatchesAction);

            // A pin is hidden when its extension or action no longer resolves, or when
            // FeatureEnabled rejects the action's feature.
            bool hidden = matcher.live == null || matcher.action == null || !FeatureEnabled(matcher.live, UiStrings.PZ(), matcher.action.Id);
            if (!hidden && !overflow)
            {
                string toolbar = matcher.action.Toolbar;
                bool onHandToolbar = toolbar == UiStrings.aza() || toolbar == UiStrings.azB();
                // The action must declare one of the two hand toolbar values. Its Kind then
                // selects the group: kind KW maps to aza and every other kind maps to azB, and the
                // result must equal this builder's group.
                hidden = !onHandToolbar || (matcher.action.Kind == UiStrings.KW() ? UiStrings.aza() : UiStrings.azB()) != group;
            }
            if (hidden)
            {
                return null;
            }

            // Whether the item is enabled is worked out before the action state lookup, because
            // the state lookup needs matcher.action to be set and only reads from it.
            bool enabled = Host.CanInvokeAction(matcher.live, matcher.action.Id, matcher.pin.InstanceId);
            matcher.state = matcher.live.Actions.Actions.FirstOrDefault(matcher.MatchesActionState);
            string label = matcher.live.Package.Text(matcher.action.LabelKey, Host.ExtensionLanguage);
            ExtensionInstance instance = Host.extensionSnapshot.Management.Instances.FirstOrDefault(matcher.MatchesInstance);
            // When the pin targets a named instance, the title becomes the instance name, the ib
            // separator and the label.
            string title = instance == null ? label : instance.Name + UiStrings.ib() + label;
            if (!enabled)
            {
                // For an extension in the jm state, the action's own DisabledReason is used, or
                // azb if there is none. For any other state the title explains the extension state
                // itself.
                string reason = matcher.live.State == UiStrings.jm()
                    ? matcher.state?.DisabledReason ?? UiStrings.azb()
                    : DescribeExtensionState(matcher.live);
                title = title + UiStrings.ib() + reason;
            }

            string kind = matcher.action.Kind == UiStrings.KW() ? UiStrings.nA() : UiStrings.Np();
            string icon = matcher.action.Icon;
            // The icon is looked up by package hash, the jr separator and the icon name. A missing
            // entry yields null from GetValueOrDefault. The KW kind test is passed again as a
            // flag, and ApplyPinAction is the item's callback.
            return new ToolbarItem(kind, label, title, matcher.ApplyPinAction, matcher.state?.Checked ?? false, enabled,
                icon != null ? Host.extensionIcons.GetValueOrDefault(matcher.live.Package.Hash + UiStrings.jr() + icon) : null,
                UiStrings.Bx(), false, false, matcher.action.Kind == UiStrings.KW(), UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx());
        }
    }

    /// <summary>
    /// Keeps one pin together with the extension, action and state resolved for it. Its methods
    /// serve as the predicates for those lookups and as the toolbar item's invoke callback.
    /// </summary>
    private sealed class ToolbarPinMatcher
    {
        public ExtensionToolbarPin pin;
        public ActionContribution action;
        public ExtensionLive live;
        public ActionState state;
        public ToolbarPinBuilder Owner;

        internal bool MatchesExtension(ExtensionLive candidate)
        {
            return candidate.Package.Manifest.Id == pin.ExtensionId;
        }

        internal bool MatchesAction(ActionContribution candidate)
        {
            return candidate.Id == pin.ActionId;
        }

        internal bool MatchesActionState(ActionState candidate)
        {
            // Uses action.Id, so this predicate may only run after action has been resolved.
            return candidate.ActionId == action.Id && candidate.InstanceId == pin.InstanceId;
        }

        internal bool MatchesInstance(ExtensionInstance candidate)
        {
            return candidate.Id == pin.InstanceId;
        }

        /// <summary>
        /// Runs the pinned action on the pin's instance within the owner's workspace. For the KW
        /// kind it sends the negated checked state as a bool, so a null state sends true. Other
        /// kinds send an empty payload.
        /// </summary>
        internal void ApplyPinAction()
        {
            Owner.Host.InvokeExtension(live, action.Id, pin.InstanceId,
                action.Kind == UiStrings.KW() ? ExtensionJson.Value(new JsonValue<bool>(state?.Checked != true)) : ExtensionJson.Empty,
                UiStrings.jp(), Owner.workspace, null, null);
        }
    }

    private sealed class ActionInvoker
    {
        public ToolbarItem Item2;

        /// <summary>
        /// Invokes the item only while it is enabled, so a disabled item ignores activation.
        /// </summary>
        internal void Run()
        {
            if (Item2.Enabled)
            {
                Item2.Invoke();
            }
        }
    }

    /// <summary>
    /// Carries an extension instance for the predicates that find its live extension, its wrist
    /// pages and its instance-targeted actions. The two Func fields hold delegates built from these
    /// methods.
    /// </summary>
    private sealed class InstanceLiveMatch
    {
        public ExtensionInstance instance;
        public Func<WristContribution, bool> WristTypeFilter;
        public Func<ActionContribution, bool> ActionFilter;

        internal bool MatchesLive(ExtensionLive live)
        {
            return live.Package.Manifest.Id == instance.ExtensionId;
        }

        internal bool MatchesWrist(WristContribution page)
        {
            return page.InstanceTypeId == instance.TypeId;
        }

        internal bool MatchesActionContribution(ActionContribution action)
        {
            // An action is kept only when its Toolbar is not aeh, its Target equals aAF, and its
            // instance type equals the instance's type.
            return action.Toolbar != UiStrings.aeh() && action.Target == UiStrings.aAF() && action.InstanceTypeId == instance.TypeId;
        }
    }

    private sealed class ManagementEditMatcher
    {
        public ContributionChange edit;

        internal bool MatchesEdit(ContributionOption option)
        {
            // An option matches an edit only when kind, extension, contribution and instance all
            // agree. A partial match does not count.
            return option.Kind == edit.Kind && option.ExtensionId == edit.ExtensionId && option.ContributionId == edit.ContributionId && option.InstanceId == edit.InstanceId;
        }
    }

    private sealed class RecoveryWindowMatcher
    {
        public HubController Host;
        public PendingWindowInfo pending;

        /// <summary>
        /// A window counts as the one being recovered only when its id is the host's recoveryWindow
        /// and its source, stable source, label and stage-candidate flag all equal the values
        /// recorded in the pending entry.
        /// </summary>
        internal bool MatchesWindow(HubWindow window)
        {
            return window.Id == Host.recoveryWindow
                && window.SourceId == pending.Source
                && window.SourceStableId == pending.StableSource
                && WindowLabel(window) == pending.Title
                && Host.IsStageCandidate(window) == pending.Thumbnail;
        }
    }

    /// <summary>
    /// Keeps a service, extension id and in-flight tasks so that reloads can be started later
    /// through StartSettingsRefresh and StartSettingsAction.
    /// </summary>
    private sealed class ManagementPageReader
    {
        public ExtensionService service;
        public string @extension;
        public Task<ManagementPageSnapshot> read;
        public Task<ActionResult> pending;
        public ManagementPageSnapshot page;

        internal Task ReloadAsync()
        {
            return StartSettingsRefresh(service, @extension, read, pending);
        }

        internal Task ReloadPageAsync()
        {
            // Reloads using the extension id and view id from the loaded page, not from the
            // @extension field.
            return StartSettingsAction(service, page.ExtensionId, page.Context.ViewId, pending);
        }
    }

    private sealed class ManagementPageQuery
    {
        public WidgetDefinition definition;
        public ExtensionInstance instance;

        internal bool MatchesDefinitionInstance(ExtensionInstance candidate)
        {
            // A widget definition without an ExtensionInstanceId falls back to its own Id as the
            // instance id.
            return candidate.Id == (definition.ExtensionInstanceId ?? definition.Id);
        }

        internal bool MatchesStatus(ExtensionStatus status)
        {
            // With no instance set, the comparison is against null, so only a status whose Id is
            // null would match.
            return status.Id == instance?.ExtensionId;
        }

        internal bool MatchesPageType(ExtensionInstanceManagementPage page)
        {
            // A page type qualifies only if it matches the instance's type and lists the agu
            // surface among its Surfaces.
            return page.TypeId == instance?.TypeId && page.Surfaces.Contains(UiStrings.agu());
        }
    }

    private sealed class SettingsOpenContext
    {
        public WidgetView widget;

        internal bool MatchesWidgetInstance(ExtensionInstance candidate)
        {
            // Uses the same fallback as ManagementPageQuery: the definition's Id stands in when
            // ExtensionInstanceId is null.
            return candidate.Id == (widget.Definition.ExtensionInstanceId ?? widget.Definition.Id);
        }
    }

    /// <summary>
    /// Keeps the parameters for opening a management view on the agu surface or refreshing one,
    /// along with the predicates that find the configured VR settings extension and page.
    /// </summary>
    private sealed class ManagementPageLoader
    {
        public HubController Host;
        public ExtensionLive live;
        public ExtensionService service;
        public string @extension;
        public ManagementPageSnapshot current;
        public int width;
        public int height;
        public string language;
        public double font;
        public string contribution;
        public Guid? instance;

        internal bool MatchesVrSettingsExtension(ExtensionLive candidate)
        {
            return candidate.Package.Manifest.Id == Host.vrSettingsExtension;
        }

        /// <summary>
        /// A page qualifies only if its id is the host's vrSettingsPage and the package allows it
        /// on the agu surface. A page tied to an instance type also needs a configured instance of
        /// that type and an enabled type contribution. A page with no instance type qualifies only
        /// when no VR settings instance is configured.
        /// </summary>
        internal bool IsVrSettingsPage(ManagementPageContribution page)
        {
            ManagementTypeMatcher matcher = new ManagementTypeMatcher();
            matcher.Parent = this;
            matcher.Page = page;
            if (matcher.Page.Id != Host.vrSettingsPage || !live.Package.AllowsManagementSurface(matcher.Page, UiStrings.agu()))
            {
                return false;
            }
            if (matcher.Page.InstanceTypeId != null)
            {
                return Host.extensionSnapshot.Management.Instances.Any(matcher.MatchesSettingsInstance)
                    && live.Package.InstanceTypes.Any(matcher.MatchesInstanceType);
            }
            return !Host.vrSettingsInstance.HasValue;
        }

        internal Task<ManagementPageSnapshot> RefreshAsync()
        {
            // Sends the revisions of the current view (0 when there is no view), actions, context
            // and configuration along with the new size, language and font.
            return service.UpdateManagementViewAsync(@extension, current.Context.ViewId, width, height, language, font, default,
                current.View?.Revision ?? 0L, current.Actions.Revision, current.Context.ContextRevision, current.ConfigurationRevision);
        }

        internal Task<ManagementPageSnapshot> OpenAsync()
        {
            return service.OpenManagementViewOnSurfaceAsync(@extension, contribution, instance, UiStrings.agu(), width, height, language, font, default);
        }
    }

    private sealed class ManagementTypeMatcher
    {
        public ManagementPageContribution Page;
        public ManagementPageLoader Parent;

        internal bool MatchesSettingsInstance(ExtensionInstance candidate)
        {
            // Comparing a Guid with the nullable vrSettingsInstance is false when that value is
            // null, so no instance matches until one is configured.
            return candidate.Id == Parent.Host.vrSettingsInstance
                && candidate.ExtensionId == Parent.Host.vrSettingsExtension
                && candidate.TypeId == Page.InstanceTypeId;
        }

        internal bool MatchesInstanceType(InstanceTypeContribution type)
        {
            // A type counts as enabled when it names no feature or when its feature is not in the
            // live extension's DisabledFeatures.
            return type.Id == Page.InstanceTypeId && (type.FeatureId == null || !Parent.live.DisabledFeatures.Contains(type.FeatureId));
        }
    }

    /// <summary>
    /// Keeps a UI node and a management action so that nodes, their action state and the invoke
    /// call can all be referenced from callbacks.
    /// </summary>
    private sealed class ManagementNodeInvoker
    {
        public UiNode node;
        public ExtensionService service;
        public string @extension;
        public ManagementActionInvocation action;

        internal bool MatchesNode(UiNode candidate)
        {
            return candidate.Id == node.Id;
        }

        internal bool MatchesNodeState(ActionState state)
        {
            return state.ActionId == node.ActionId && state.InstanceId == node.InstanceId;
        }

        internal Task<ActionResult> InvokeAsync()
        {
            return service.InvokeManagementAsync(@extension, action, default);
        }
    }

    /// <summary>
    /// Keeps the callbacks used by the VR settings screens: navigation, catalog reset, text editing
    /// and action handling. Nested helpers reach the host through the Parent fields that lead back
    /// here.
    /// </summary>
    private sealed class VrSettingsCommands
    {
        public HubController Host;
        public Guid target;
        public ManagementPageSnapshot page;
        public string key;
        public ExtensionFormState form;
        public Func<KeyValuePair<string, string>, bool> EntryFilter;

        /// <summary>
        /// Dropping the catalog instance widens the catalog filter back to every instance. The
        /// revision bump and nextUi reset mark the view as changed.
        /// </summary>
        internal void ResetCatalog()
        {
            Host.vrSettingsCatalogInstance = null;
            Host.vrSettingsRevision++;
            Host.nextUi = 0d;
        }

        /// <summary>
        /// Ignores the entry. The result depends only on whether a catalog instance is currently
        /// chosen.
        /// </summary>
        internal bool IsUnbound(KeyValuePair<string, string> entry)
        {
            return !Host.vrSettingsCatalogInstance.HasValue;
        }

        internal void ShowCatalog()
        {
            Host.ClearSettingsState(true);
            Host.componentScroll[6] = 0d;
        }

        internal bool MatchesExtension(ExtensionLive live)
        {
            return live.Package.Manifest.Id == Host.vrSettingsExtension;
        }

        /// <summary>
        /// Each navigation clears the settings state with true, then applies one fixed page index
        /// and selects another. The order matters because clearing comes first.
        /// </summary>
        internal void ShowDetail()
        {
            Host.ClearSettingsState(true);
            Host.ApplySettingsPage(7);
            Host.SelectSettingsPage(1);
        }

        internal void ShowList()
        {
            Host.ClearSettingsState(true);
            Host.ApplySettingsPage(2);
            Host.SelectSettingsPage(1);
        }

        internal void ShowHome()
        {
            Host.ClearSettingsState(true);
            Host.ApplySettingsPage(0);
            Host.SelectSettingsPage(5);
        }

        internal bool MatchesInstanceId(ExtensionInstance instance)
        {
            return instance.Id == target;
        }

        /// <summary>
        /// Unlike the navigation methods, this passes false when clearing. It then records the
        /// error text and the frame time at which the view opened, and refreshes the view.
        /// </summary>
        internal void ShowError()
        {
            Host.ClearSettingsState(false);
            Host.vrSettingsError = UiStrings.Bx();
            Host.vrSettingsOpenedAt = Host.FrameTime;
            Host.UpdateSettingsView();
        }

        internal bool HasEnabledAction(UiNode node)
        {
            UiNodeActionMatcher matcher = new UiNodeActionMatcher();
            matcher.node = node;
            // Reports false while a VR settings action is still pending. Otherwise it needs a
            // state for the node's action and instance that is enabled and not busy.
            return Host.vrSettingsAction == null && page.Actions.Actions.Any(matcher.MatchesEnabledNode);
        }

        internal void Activate(UiNode node)
        {
            Host.BeginExtensionText(key, node.Id, form, null, page.Context);
        }

        /// <summary>
        /// Returns the live edit buffer only when the active text edit belongs to this key and
        /// field. Any other field gets null.
        /// </summary>
        internal TextEditBuffer GetTextBuffer(string field)
        {
            ExtensionTextState text = Host.extensionText;
            if (text == null || text.Key != key || text.Field != field)
            {
                return null;
            }
            return text.Buffer;
        }

        internal void ApplyNodeValue(UiNode node, JsonElement value)
        {
            Host.HandleSettingsAction(page, form, node, value);
        }

        internal void BumpRevision()
        {
            Host.vrSettingsRevision++;
            Host.nextUi = 0d;
        }
    }

    private sealed class ComponentToolbarLayout
    {
        public List<HudPainter.MenuItem> items;
        public VrSettingsCommands Parent;

        internal double MeasureHeight(HudPainter ui, double width)
        {
            // The height ignores the width and never drops below 100, so an empty list still takes
            // up 100.
            return Math.Max(100, items.Count * HandWristToolbarHeight);
        }

        internal void Render(HudPainter ui, Rect bounds)
        {
            // Draws the toolbar items as a list with a row height of 44.
            ui.DrawItemList(bounds, items, 0d, 44d, false, UiStrings.azC(), false, false);
        }
    }

    private sealed class ExtensionPackageMatcher
    {
        public ExtensionStatus package;
        public ComponentToolbarLayout Parent;
        public Func<ExtensionInstance, bool> InstanceFilter;

        internal bool MatchesPackage(ExtensionLive live)
        {
            return live.Package.Manifest.Id == package.Id;
        }

        /// <summary>
        /// Limits catalog instances to this package. When a catalog instance is chosen, only that
        /// instance passes. Otherwise every instance of the package passes.
        /// </summary>
        internal bool MatchesCatalogInstance(ExtensionInstance instance)
        {
            if (instance.ExtensionId != package.Id)
            {
                return false;
            }
            Guid? catalogInstance = Parent.Parent.Host.vrSettingsCatalogInstance;
            return !catalogInstance.HasValue || instance.Id == catalogInstance.Value;
        }
    }

    /// <summary>
    /// Links a resolved live extension into the Parent chain so that the page invokers below can
    /// reach both the package and the host.
    /// </summary>
    private sealed class ExtensionPackageHolder
    {
        public ExtensionLive live;
        public ExtensionPackageMatcher Parent;
    }

    private sealed class ManagementPageEntryInvoker
    {
        public KeyValuePair<string, string> entry;
        public ExtensionPackageHolder Parent;

        internal bool MatchesEntryKey(ManagementPageContribution page)
        {
            return page.Id == entry.Key;
        }

        internal void ClearEntry()
        {
            // Despite its name, this opens the settings page named by the entry key for the
            // package, with no instance. It reaches Host through the holder, package matcher,
            // toolbar layout and VrSettingsCommands.
            Parent.Parent.Parent.Parent.Host.OpenSettingsPage(Parent.Parent.package.Id, entry.Key, null);
        }
    }

    private sealed class InstanceTypeMatcher
    {
        public ExtensionInstance instance;
        public ExtensionPackageHolder Holder;
        public Func<ExtensionInstanceManagementPage, bool> PageFilter;
        public Func<InstanceTypeContribution, bool> TypeFilter;

        internal bool MatchesPageType(ExtensionInstanceManagementPage page)
        {
            return page.TypeId == instance.TypeId && page.Surfaces.Contains(UiStrings.agu());
        }

        internal bool MatchesTypeContribution(InstanceTypeContribution type)
        {
            // Uses the same enabled-type rule as ManagementTypeMatcher, checked against the
            // holder's live extension.
            return type.Id == instance.TypeId && (type.FeatureId == null || !Holder.live.DisabledFeatures.Contains(type.FeatureId));
        }
    }

    private sealed class InstancePageInvoker
    {
        public ExtensionInstanceManagementPage entry;
        public InstanceTypeMatcher Parent;

        internal void SelectInstancePage()
        {
            // Opens the instance's management page, passing the package id, the page id and the
            // instance id.
            Parent.Holder.Parent.Parent.Parent.Host.OpenSettingsPage(Parent.Holder.Parent.package.Id, entry.Id, Parent.instance.Id);
        }
    }

    private sealed class UiNodeActionMatcher
    {
        public UiNode node;

        internal bool MatchesEnabledNode(ActionState state)
        {
            // An action state must match the node's action and instance, be enabled, and not be
            // busy.
            return state.ActionId == node.ActionId && state.InstanceId == node.InstanceId && state.Enabled && !state.Busy;
        }
    }

    private sealed class HintRasterizer
    {
        public HubController Host;
        public HintKey key;

        /// <summary>
        /// Starts an off-thread render of the drawing and returns the shared empty raster right
        /// away. The worker is created on first use and reused. Each call records its key and
        /// replaces the stored job.
        /// </summary>
        internal BitmapSource Rasterize(DrawingGroup drawing, int width, int height, int scale)
        {
            if (Host.hintRasterWorker == null)
            {
                Host.hintRasterWorker = new StaRenderer();
            }
            Host.hintRasterPending = key;
            Host.hintRasterJob = Host.hintRasterWorker.RenderDrawing(drawing, width, height, scale, 2048);
            return emptySettingsRaster;
        }
    }

    /// <summary>
    /// Draws five glyph slots. A slot whose character changed between previous and current slides
    /// and cross-fades while Progress2 is below 1. Both strings must have at least five characters.
    /// </summary>
    private sealed class ClockFaceDrawing
    {
        public double Progress2;
        public string previous;
        public string current;

        internal void Paint(DrawingContext dc)
        {
            DrawingContextHolder context;
            context.Drawing = dc;
            // Smoothstep easing, 3p² − 2p³. For example, p = 0.5 gives 0.5 and p = 0.25 gives
            // 0.15625.
            double eased = Progress2 * Progress2 * (3d - 2d * Progress2);
            for (int digit = 0; digit < 5; digit++)
            {
                BoundsHolder bounds;
                double[] lefts = new double[] { 10d, 110d, 210d, 254d, 354d };
                // The slots start at fixed left edges. Slot 2 is HandWristToolbarHeight wide and
                // the others are 100. The clip keeps a sliding glyph inside its own slot.
                bounds.box = new Rect(lefts[digit], 2d, digit == 2 ? HandWristToolbarHeight : 100, 122d);
                context.Drawing.PushClip(new RectangleGeometry(bounds.box));
                if (Progress2 < 1d && previous[digit] != current[digit])
                {
                    // The old glyph moves from 0 to −80 while fading out, and the new glyph moves
                    // from +80 to 0 while fading in, both driven by the same eased value.
                    DrawGlyph(previous[digit], -eased * 80d, 1d - eased, ref context, ref bounds);
                    DrawGlyph(current[digit], (1d - eased) * 80d, eased, ref context, ref bounds);
                }
                else
                {
                    DrawGlyph(current[digit], 0d, 1d, ref context, ref bounds);
                }
                // Pops the clip pushed for this slot, so every PushClip is matched within the
                // loop.
                context.Drawing.Pop();
            }
        }
    }

    private sealed class RevealArcPainter
    {
        public double reveal;

        internal void PaintArcs(DrawingContext dc)
        {
            // One arc of radius 214 around (250, 250). It starts at 0 degrees and ends at
            // ModifierDoubleTapMs, and that end value is treated as degrees.
            foreach ((double Radius, double Start, double End, double Width) arc in new (double, double, double, double)[] { (214d, 0d, ModifierDoubleTapMs, 5d) })
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext sink = geometry.Open())
                {
                    for (int step = 0; step <= 100; step++)
                    {
                        // Samples 101 points along the revealed part of the arc. With reveal 0.5,
                        // the last point sits at half the end angle. Angle 0 points straight up
                        // and the angle increases clockwise, because x uses sin and y subtracts
                        // cos.
                        double angle = (arc.Start + (arc.End - arc.Start) * step / 100d * Math.Clamp(reveal, 0d, 1d)) * Math.PI / 180d;
                        Point point = new Point(250d + arc.Radius * Math.Sin(angle), 250d - arc.Radius * Math.Cos(angle));
                        if (step == 0)
                        {
                            sink.BeginFigure(point, false, false);
                        }
                        else
                        {
                            sink.LineTo(point, true, false);
                        }
                    }
                }
                // The same geometry is stroked five times, from widest (width + 26) down to a 1.5
                // line, so each narrower pen draws over the wider ones.
                dc.DrawGeometry(null, new Pen(HudPainter.CreateBrush(UiStrings.azc()), arc.Width + 26d), geometry);
                dc.DrawGeometry(null, new Pen(HudPainter.CreateBrush(UiStrings.azD()), arc.Width + 14d), geometry);
                dc.DrawGeometry(null, new Pen(HudPainter.CreateBrush(UiStrings.azd()), arc.Width + 5d), geometry);
                dc.DrawGeometry(null, new Pen(HudPainter.CreateBrush(UiStrings.azE()), arc.Width), geometry);
                dc.DrawGeometry(null, new Pen(HudPainter.CreateBrush(UiStrings.aze()), 1.5), geometry);
            }
        }
    }

    private sealed class CaptureContext
    {
        public HubController Host;
        public HashSet<string> retained;
        public Func<HubWindow, (HubWindow, CaptureSource)> WindowMapper;
        public Func<string, bool> KeyFilter;

        /// <summary>
        /// Pairs each window with the capture source found for it. That source may be absent.
        /// </summary>
        internal (HubWindow, CaptureSource) MapWindow(HubWindow window)
        {
            return (window, Host.FindSourceWithFrame(window));
        }

        /// <summary>
        /// Selects the keys that are not in the retained set.
        /// </summary>
        internal bool IsNotRetained(string key)
        {
            return !retained.Contains(key);
        }
    }

    private sealed partial class KeyboardPanelActions
    {
        public HubController Host;
        public bool caps;
        public bool shift;
        public HudPainter Renderer;
    }
}
