/*
 * Manages extension-provided instances in the hub. It renders extension view documents and queues
 * asynchronous instance creation, then places each finished instance on the active workspace. It
 * also builds the menus and option lists for toolbar and wrist pins, and answers view-control
 * requests that extensions enqueue. CreateWidgetInstance adds an ExtensionCreation holding a
 * running Task to extensionCreations; later calls to ProcessPendingCreations collect completed
 * tasks and either toggle the new widget view or call PlaceInstanceOnWorkspace. ServeViewRequests
 * installs its bridge handler once, pushes the host runtime context, then hands queued requests to
 * HandleViewRequest. Methods that change visible state set widgetMenuDirty and zero nextUi, and
 * some also zero nextAccessories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

namespace MitaFen.Shell
{
    internal sealed partial class HubController
    {
        /// <summary>
        /// Builds a per-call RenderContext, refreshes the cached form for this view and returns
        /// whatever ExtensionUiBuilder.RenderDocument returns. The context supplies the callbacks
        /// the renderer uses for matching, field submission, text buffers and node actions.
        /// </summary>
        private double RenderExtensionView(HudPainter painter, Rect bounds, ViewDocument document, ExtensionLive live, ViewContext context, string origin, double scroll = 0d)
        {
            var state = new RenderContext();
            state.context = context;
            state.Settings8 = this;
            state.live = live;
            state.origin = origin;
            // The form key joins workspace id, instance id, kind and contribution id with the
            // UiStrings.jr() separator, e.g. W, I, K, C gives W·I·K·C. Because of this, each view
            // instance keeps its own form across frames through GetOrUpdateForm.
            state.key = string.Concat(new string[] { state.context.WorkspaceId.ToString(), UiStrings.jr(), state.context.InstanceId.ToString(), UiStrings.jr(), state.context.Kind, UiStrings.jr(), state.context.ContributionId });
            state.form = GetOrUpdateForm(state.key, document);
            // The form is updated with the revision of the matching live view, or 0 when no view
            // in state.live.Views matches.
            state.form.Update(document, state.live.Views.FirstOrDefault(state.MatchesSnapshotView)?.Revision ?? 0L);
            return ExtensionUiBuilder.RenderDocument(painter, bounds, document, state.live.Package, ExtensionLanguage, DelegateCache.Instance.ApplyJsonSetting, state.MatchesInstanceOf, scroll, state.form, state.SubmitField, state.GetTextBuffer, state.SubmitFormField, MarkWidgetsDirty, state.MatchesNodeAction, RegisterContextDocument(state.live, state.context));
        }

        /// <summary>
        /// Lazy query over the current snapshot, so each enumeration rebuilds the list. It keeps
        /// entries passing IsUnboundKind and projects them through WidgetSourceOf into the tuples
        /// that the menu and option builders consume.
        /// </summary>
        private IEnumerable<(string, WidgetContribution, string, string)> GetWidgetEntries()
        {
            return ExtensionListBuilder.BuildListForSnapshot(extensionSnapshot, ExtensionLanguage).Where(DelegateCache.Instance.IsUnboundKind).Select(WidgetSourceOf);
        }

        private string Localize(string name)
        {
            // Formats the UiStrings.Wo() pattern with name as its only argument.
            return LocalizationManager.Current.Format(UiStrings.Wo(), new object[] { name });
        }

        private void CreateWidgetInstance(string extension, string type, Guid workspace, string kind = "widget", string contribution = "", string name = null)
        {
            var state = new InstanceCreationMatcher();
            state.@extension = extension;
            state.type = type;
            state.workspace = workspace;
            state.contribution = contribution;
            state.name = name;
            // Returns silently when there is no extension service or the workspace is not the
            // active one. It also returns when eight creations are already pending, or when a
            // matching creation is already pending, so repeated clicks don't start duplicates.
            if (extensions is null || state.workspace != Active.Id || extensionCreations.Count >= 8 || extensionCreations.Any(state.MatchesCreatedInstance))
            {
                return;
            }

            state.live = extensionSnapshot.Live.FirstOrDefault(state.MatchesRunningExtension);
            var instanceType = state.live?.Package.InstanceTypes.FirstOrDefault(state.MatchesInstanceType);
            // Creation needs both a running extension matching the id and an instance type it
            // declares. Otherwise nothing is queued.
            if (state.live is null || instanceType is null)
            {
                return;
            }

            // For the UiStrings.sk() kind with no contribution given, the first widget
            // contribution matching the business type is used, falling back to UiStrings.Bx().
            if (kind == UiStrings.sk() && string.IsNullOrEmpty(state.contribution))
            {
                state.contribution = state.live.Package.Manifest.Contributes.Widgets.FirstOrDefault(state.MatchesWidgetBusinessType)?.Id ?? UiStrings.Bx();
            }
            // The chosen contribution must be declared in the manifest and enabled through
            // FeatureEnabled. Otherwise the request is dropped.
            if (kind == UiStrings.sk() && (!state.live.Package.Manifest.Contributes.Widgets.Any(state.MatchesWidgetContribution) || !FeatureEnabled(state.live, UiStrings.sk(), state.contribution)))
            {
                return;
            }

            var title = state.live.Package.Text(instanceType.TitleKey, ExtensionLanguage);
            if (state.name == null)
            {
                // Without an explicit name, a unique one is generated from the localized
                // instance-type title and the current management state.
                state.name = ExtensionListBuilder.GenerateUniqueKey(title, state.@extension, state.type, extensionSnapshot.Management);
            }
            state.service = extensions;
            // CreateInstance runs on the thread pool through Task.Run. The activation and package
            // hash recorded here let ProcessPendingCreations skip placement if the extension
            // restarted or changed before the task finished.
            extensionCreations.Add(new ExtensionCreation(state.@extension, state.type, state.workspace, state.live.Activation, kind, state.contribution, Task.Run<Guid>(state.CreateInstance), state.live.Package.Hash));
            widgetMenuDirty = true;
            nextUi = 0d;
        }

        private void ProcessPendingCreations()
        {
            // Only entries whose result task has completed are handled. Unfinished creations stay
            // in the list for a later call.
            var completed = extensionCreations.Where(DelegateCache.Instance.IsResultCompleted).ToArray();
            for (var index = 0; index < completed.Length; index++)
            {
                var probe = new CreationProbe();
                probe.pending = completed[index];
                // A task that faulted or was canceled is dropped, logged, and shown as a notice
                // until FrameTime + 4000. UiStrings.Wp() stands in when there is no exception
                // message.
                if (!probe.pending.Result.IsCompletedSuccessfully)
                {
                    extensionCreations.Remove(probe.pending);
                    log(UiStrings.WP() + (probe.pending.Result.Exception?.GetBaseException().Message ?? UiStrings.Wp()));
                    notice = probe.pending.Result.Exception?.GetBaseException().Message ?? UiStrings.Wp();
                    noticeUntil = FrameTime + 4000d;
                }
                else
                {
                    var created = new CreatedInstanceRef();
                    created.id = probe.pending.Result.Result;
                    // A new id that isn't yet in the hub's snapshot is kept pending while the
                    // service has a newer revision than the hub has applied. If the revisions
                    // already match, the instance isn't coming and the creation is discarded.
                    if (!extensionSnapshot.Management.Instances.Any(created.MatchesInstanceId))
                    {
                        if (extensions.Snapshot.Revision != extensionSnapshot.Revision)
                        {
                            continue;
                        }
                        extensionCreations.Remove(probe.pending);
                        widgetMenuDirty = true;
                        nextUi = 0d;
                        continue;
                    }

                    // Widget state is synced before looking up the view key so that a view for the
                    // new instance can be found.
                    SyncWidgetState();
                    var viewKey = FindWidgetViewKey(created.id, probe.pending.Contribution);
                    // Creations of the UiStrings.sk() kind stay pending until their widget view
                    // exists.
                    if (probe.pending.Kind == UiStrings.sk() && viewKey == null)
                    {
                        continue;
                    }

                    // The creation is removed before the placement checks, so it is consumed even
                    // when placement is skipped below.
                    extensionCreations.Remove(probe.pending);
                    var live = extensionSnapshot.Live.FirstOrDefault(probe.MatchesPendingExtension);
                    // Placement only happens on the same workspace and with the extension in state
                    // UiStrings.jm() and an unchanged package hash. The activation must also
                    // match, unless the creation recorded Guid.Empty.
                    if (Active.Id == probe.pending.Workspace
                        && live?.State == UiStrings.jm() && live.Package.Hash == probe.pending.PackageHash
                        && (probe.pending.Activation == Guid.Empty || live.Activation == probe.pending.Activation))
                    {
                        if (probe.pending.Kind == UiStrings.sk())
                        {
                            ToggleWidget(viewKey);
                        }
                        else
                        {
                            PlaceInstanceOnWorkspace(probe.pending.Kind, probe.pending.Extension, probe.pending.Contribution, created.id, probe.pending.Workspace);
                        }
                    }
                }
                // Reached by the failure path and the placement path; the continue statements
                // above skip this refresh.
                widgetMenuDirty = true;
                nextUi = nextAccessories = 0d;
            }
        }

        private HudPainter.MenuItem[] GetWidgetMenuItems()
        {
            // The factory captures the active workspace id at build time, so each entry it creates
            // targets that workspace.
            var factory = new WidgetCreationFactory();
            factory.hub = this;
            factory.workspace = Active.Id;
            return GetWidgetEntries().Select(factory.CreateWidgetEntry).ToArray();
        }

        private void PlaceInstanceOnWorkspace(string kind, string extension, string contribution, Guid instance, Guid workspace)
        {
            var state = new ExtensionPinMatcher();
            state.@extension = extension;
            state.kind = kind;
            state.contribution = contribution;
            state.instance = instance;
            // Nothing happens unless the target workspace is active and a matching live extension
            // exists.
            if (Active.Id != workspace || !extensionSnapshot.Live.Any(state.MatchesActiveExtension))
            {
                return;
            }
            // The instance must appear among the widget menu options that belong to this toolbar
            // entry.
            if (!BuildWidgetMenu().Options.Where(state.MatchesToolbarEntry).ToArray().Any(state.MatchesInstance))
            {
                return;
            }

            if (state.kind == UiStrings.jp())
            {
                // At most 32 other pins are allowed. Beyond that a notice is shown and nothing is
                // added.
                if (Active.ExtensionToolbar.Count(state.IsOtherPin) >= 32)
                {
                    notice = UiStrings.WQ();
                    noticeUntil = FrameTime + 4000d;
                    return;
                }
                // Any existing pin for the same target is removed first, so the toolbar holds one
                // pin per target. Guid.Empty is stored as a null instance.
                Active.ExtensionToolbar.RemoveAll(state.IsSamePin);
                Active.ExtensionToolbar.Add(new ExtensionToolbarPin(state.@extension, state.contribution, state.instance == Guid.Empty ? (Guid?)null : state.instance));
            }
            else if (state.kind == UiStrings.WristWindow())
            {
                // Wrist bindings are keyed by extension plus UiStrings.jr() plus contribution.
                // Clearing the unselected mark for this workspace and key lets the new binding
                // take effect, and the binding replaces any earlier instance.
                var key = state.@extension + UiStrings.jr() + state.contribution;
                unselectedSingletonWristPages.Remove((Active.Id, key));
                Active.ExtensionWristBindings[key] = state.instance;
            }
            widgetMenuDirty = true;
            nextUi = nextAccessories = 0d;
        }

        private StackPanel2 BuildActionMenu(string kind)
        {
            var menu = new OptionMenuContext();
            menu.kind = kind;
            menu.hub = this;
            var panel = new StackPanel2();
            foreach (var current in extensionSnapshot.Live.Where(DelegateCache.Instance.IsLiveRunning))
            {
                var liveContext = new LiveOptionContext();
                liveContext.kindContext = menu;
                liveContext.live = current;
                // Non-wrist kinds list only actions with a toolbar placement, while the wrist kind
                // lists every wrist page.
                IEnumerable<(string, string)> entries = liveContext.kindContext.kind != UiStrings.WristWindow()
                    ? liveContext.live.Package.Manifest.Contributes.Actions.Where(DelegateCache.Instance.HasToolbarPlacement).Select(DelegateCache.Instance.GetActionEntry)
                    : liveContext.live.Package.Manifest.Contributes.WristPages.Select(DelegateCache.Instance.GetWristEntry);
                foreach (var (id, titleKey) in entries)
                {
                    var item = new OptionItemContext();
                    item.liveContext = liveContext;
                    item.id = id;
                    item.titleKey = titleKey;
                    var label = new OptionLabelContext();
                    label.owner = item;
                    var selected = BuildWidgetMenu().Options.Where(label.owner.MatchesSelectedEntry).ToArray();
                    // Shows the UiStrings.WR() lookup when nothing is selected; otherwise it joins
                    // the selected option titles with UiStrings.Wq().
                    label.value = selected.Length == 0 ? LocalizationManager.Lookup(UiStrings.WR()) : string.Join(UiStrings.Wq(), selected.Select(label.owner.ResolveTitle));
                    label.key = UiStrings.Wr() + label.owner.liveContext.kindContext.kind + UiStrings.Ke() + label.owner.liveContext.live.Package.Manifest.Id + UiStrings.jr() + label.owner.id;
                    var name = label.owner.liveContext.live.Package.Text(label.owner.liveContext.live.Package.Manifest.NameKey, ExtensionLanguage);
                    var title = label.owner.liveContext.live.Package.Text(label.owner.titleKey, ExtensionLanguage);
                    // When the extension name and the entry title are ordinally equal, the name is
                    // shown once. Otherwise it is name, UiStrings.ib(), title.
                    var text = string.Equals(name, title, StringComparison.Ordinal) ? name : name + UiStrings.ib() + title;
                    panel.AddChild((CachedSizer)new LabeledField(text, new CustomElement(DelegateCache.Instance.GetControlHeight, label.ApplyToolbarPanel), true, 440d, 0.45, true, null));
                }
            }
            return panel;
        }

        private void AppendExtensionOptions(string selector, List<(string, bool, Action)> options)
        {
            var state = new OptionsBuildContext();
            state.hub = this;
            // A selector starting with UiStrings.WS() means the wrist kind, and any other selector
            // means UiStrings.jp(). The text after the first ':' (or the whole selector when there
            // is none) is split at its first '/', e.g. prefix:ext/contrib gives extension ext and
            // contribution contrib. A selector without '/' adds no options.
            state.kind = selector.StartsWith(UiStrings.WS(), StringComparison.Ordinal) ? UiStrings.WristWindow() : UiStrings.jp();
            var value = selector.Substring(selector.IndexOf(':') + 1);
            var slash = value.IndexOf('/');
            if (slash < 0)
            {
                return;
            }

            state.@extension = value.Substring(0, slash);
            state.contribution = value.Substring(slash + 1);
            state.workspace = Active.Id;
            var live = extensionSnapshot.Live.FirstOrDefault(state.MatchesJoinedExtension);
            if (live is null)
            {
                return;
            }

            var installed = BuildWidgetMenu().Options.Where(state.MatchesRemovedEntry).ToArray();
            // The first option removes the entry and is marked selected when none of the installed
            // choices is selected.
            options.Add((LocalizationManager.Lookup(UiStrings.Ws()), !installed.Any(DelegateCache.Instance.IsSelectedItem), new Action(state.RemoveToolbarEntry)));
            for (var index = 0; index < installed.Length; index++)
            {
                var apply = new ChoiceApplyAction();
                apply.owner = state;
                apply.choice = installed[index];
                var instance = extensionSnapshot.Management.Instances.FirstOrDefault(apply.MatchesChoiceInstance);
                // A choice with no matching instance falls back to the label of the action
                // matching the id. Single requires exactly one such action.
                var name = instance?.Name ?? live.Package.Text(live.Package.Manifest.Contributes.Actions.Single(apply.owner.MatchesActionId).LabelKey, ExtensionLanguage);
                options.Add((name, apply.choice.Selected, new Action(apply.ApplyChoice)));
            }

            // The instance type comes from the wrist page or action that matches the contribution,
            // and may be null.
            state.type = state.kind == UiStrings.WristWindow()
                ? live.Package.Manifest.Contributes.WristPages.FirstOrDefault(state.MatchesWristId)?.InstanceTypeId
                : live.Package.Manifest.Contributes.Actions.FirstOrDefault(state.MatchesActionContribution)?.InstanceTypeId;
            state.widget = GetWidgetEntries().FirstOrDefault(state.MatchesWidgetTuple);
            // Item2 is null when no widget entry matched, because FirstOrDefault gives a default
            // tuple. Only a found entry adds the option that restores the widget.
            if (state.widget.Item2 is not null)
            {
                options.Add((Localize(state.widget.Item3), false, new Action(state.ReinstateWidget)));
            }
        }

        private void ShowExtensionSettings()
        {
            // HideAllPanels is called while settings are closed; the method continues only if
            // settingsOpen is true afterwards.
            if (!settingsOpen)
            {
                HideAllPanels();
            }
            if (!settingsOpen)
            {
                return;
            }

            // Opens page 2, unfolds the UiStrings.WT() group and flags it for focus on the next
            // pass.
            ApplySettingsPage(2);
            foldedSettings.Remove(UiStrings.WT());
            settingsGroupFocus = UiStrings.WT();
            settingsGroupFocusPending = true;
            nextUi = 0d;
        }

        private void ServeViewRequests()
        {
            if (extensions is null)
            {
                return;
            }

            // The handler is installed once. It holds the hub only through a WeakReference, so the
            // service's reference to the handler doesn't keep the hub alive.
            if (!extensionViewBridgeReady)
            {
                var bridge = new BridgeOwner();
                bridge.owner = new WeakReference<HubController>(this);
                extensions.ViewRequestHandler = bridge.RequestView;
                extensionViewBridgeReady = true;
            }

            var theme = BuildFontTheme();
            var palette = theme.Palette;
            // A negative index passes null, index 0 passes UiStrings.No() and any other index
            // passes UiStrings.Nq().
            var followTarget = GetFollowTargetIndex(UiStrings.FrameWindow());
            // The runtime context is refreshed before requests are served, so handlers see the
            // current workspace, visibility and theme. Presentation is computed only when some
            // live extension passes IsLiveFeatureEnabled.
            extensions.SetRuntimeContext(new HostRuntimeContext(Active.Id, WidgetWorkspaceActive || HandWorkspaceVisible, idle.Hidden, !Project.DesktopInputEnabled, settings?.Visible ?? settingsOpen, keyboard?.Visible ?? keyboardOpen, followTarget >= 0 ? followTarget == 0 ? UiStrings.No() : UiStrings.Nq() : null, ExtensionLanguage, Project.InterfaceFontScale, theme.Id, ReducedMotion)
            {
                VrConnected = connected,
                LayoutMode = Active.StageMode ? UiStrings.Mn() : UiStrings.Ta(),
                Presentation = extensions.Snapshot.Live.Any(DelegateCache.Instance.IsLiveFeatureEnabled) ? GetWorkspacePresentation() : null,
                Theme = new HostThemeTokens(palette.Text, palette.Muted, palette.Disabled, palette.Panel, palette.Border, palette.Accent, palette.Control, palette.Hover, palette.Pressed, palette.Selected)
            });

            // At most four requests are handled per call; the rest stay queued for later calls.
            for (var served = 0; served < 4 && extensionViewRequests.TryDequeue(out var request); served++)
            {
                // Requests that can't be claimed are skipped. Once claimed, the completion always
                // gets a result, and an exception becomes a failed CapabilityResult carrying its
                // message.
                if (request.TryClaim())
                {
                    try
                    {
                        request.Completion.TrySetResult(HandleViewRequest(request.Request));
                    }
                    catch (Exception exception)
                    {
                        request.Completion.TrySetResult(new CapabilityResult(false, ExtensionJson.Empty, exception.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns a failed result with a distinct UiStrings
        /// message for the first one that fails. The first check is any error reported by the
        /// service.
        /// </summary>
        private CapabilityResult HandleViewRequest(ExtensionViewRequest request)
        {
            var state = new ExtensionViewMatcher();
            state.operation = request;
            state.view = state.operation.View;
            var control = state.operation.Request;
            var snapshot = extensions.Snapshot;
            var error = extensions.ViewRequestError(state.operation);
            if (error != null)
            {
                return new CapabilityResult(false, ExtensionJson.Empty, error);
            }

            var live = snapshot.Live.FirstOrDefault(state.MatchesLive);
            var context = live is not null ? live.Contexts.FirstOrDefault(state.MatchesView) : null;
            // The request is treated as stale unless all of these hold: the hub isn't disposed,
            // the extension is running with the same activation, the context is the same one, the
            // workspace is active and the instance still exists.
            if (disposed || live is null || live.State != UiStrings.jm() || live.Activation != state.view.ActivationId || context != state.view || Active.Id != state.view.WorkspaceId || !snapshot.Management.Instances.Any(state.MatchesInstance))
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.Wt());
            }
            if (!live.Enabled(state.view.Kind, state.view.ContributionId))
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.WU());
            }
            // Only views of the UiStrings.sk() kind can be controlled here.
            if (state.view.Kind != UiStrings.sk())
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.Wu());
            }

            var key = FindWidgetViewKey(state.view.InstanceId, state.view.ContributionId);
            if (key == null || !widgetViews.TryGetValue(key, out var view))
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.Kb());
            }
            // Requests are refused while the dashboard is visible or while an input exists without
            // a valid head.
            if (dashboardVisible || input != null && !input.HeadValid)
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.WV());
            }
            // Requests are refused during any drag, resize, busy pointer or open text edit.
            if (dragHand >= 0 || layoutDragHand >= 0 || layoutDragged is not null || pointer.Busy || windowResize is not null || extensionText is not null || presetNameEdit is not null)
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.WD());
            }

            var window = state.view.Window;
            var expected = state.operation.ExpectedState;
            // The caller's width, height, window and expected host state must equal the current
            // ones. An expected state without Presentation is compared against the host state with
            // Presentation cleared.
            if (state.view.Width != GetLayoutWidth(view) || state.view.Height != GetWidgetHeight(view)
                || window is not null && window != BuildViewWindowContext(key, view)
                || expected is not null && expected != (expected.Presentation is not null ? BuildViewHostState(key, view) : BuildViewHostState(key, view) with { Presentation = null }))
            {
                return new CapabilityResult(false, ExtensionJson.Empty, UiStrings.Wt());
            }

            var result = ApplyViewControl(key, control);
            if (result.Available)
            {
                // After a successful UiStrings.kq() operation with Visible false, the view is
                // hidden. UiStrings.kq() with any other visibility, or UiStrings.Mn(), unhides it.
                if (control.Operation == UiStrings.kq() && control.Visible == false)
                {
                    extensionHiddenViews.Add(key);
                }
                else if (control.Operation == UiStrings.kq() || control.Operation == UiStrings.Mn())
                {
                    extensionHiddenViews.Remove(key);
                }
                nextUi = nextAccessories = 0d;
                // The latest service snapshot is applied so that the hub reflects the change at
                // once.
                ApplyExtensionSnapshot(extensions.Snapshot);
            }
            return result;
        }
    }
}
