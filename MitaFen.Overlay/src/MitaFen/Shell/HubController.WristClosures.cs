/*
 * Small helper objects for HubController. Each one holds values in fields, such as the controller,
 * a workspace id, a page, a slot or a command string, and exposes a method that is handed out as a
 * predicate, a callback or a menu action. Many are chained through back-references, for example
 * MenuItemActivator to MenuBuildState to HubController, so a deferred action reaches the
 * controller when it runs. The fields are read each time a method is invoked, so changing a field
 * later changes what the handed-out delegate does. Several callbacks first recheck the active
 * workspace id, so an action built for one workspace does nothing after a switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Returns the absolute distance between a candidate's numeric part and the stored previous
    /// value; the Guid part of the tuple is ignored. For example, with previous = 2.5 and candidate
    /// (1.0, id) the result is 1.5.
    /// </summary>
    private sealed class DeltaCalculator
    {
        /// <summary>
        /// Reference value for ComputeDelta. It keeps its default of 0 until the caller assigns it.
        /// </summary>
        public double previous;

        internal double ComputeDelta((double, Guid?) candidate)
        {
            return Math.Abs(candidate.Item1 - previous);
        }
    }

    /// <summary>
    /// Decides whether a controller's pointer ray hits the bottom bar's rectangle at pose. The
    /// rectangle's size depends on whether the bar is expanded and how the toolbar is oriented.
    /// </summary>
    private sealed class AimHitTester
    {
        public Matrix4x4 pose;
        public HubController host;

        internal bool IsAimInRange(ControllerState state)
        {
            // An invalid controller state, or one with no aim data, yields false without any hit
            // test.
            if (state.Valid && state.AimAvailable)
            {
                Vector2 uv;
                float distance;
                // Expanded sizes follow the action bar: ActionBarWidth / 800 + FloatingPanelGap by
                // ActionBarHeight / 800 + 0.01, so a width of 400 gives 0.5 plus the gap.
                // Collapsed, the strip is 0.022 by 0.22 when vertical and 0.22 by 0.022 when
                // horizontal. The uv and distance outputs are discarded; only the hit result is
                // returned.
                return MatrixMath.TryHitTestUv(
                    state.PointerPose,
                    pose,
                    host.bottomBar.Expanded ? host.ActionBarWidth / 800f + FloatingPanelGap : host.ToolbarVertical ? 0.022f : 0.22f,
                    host.bottomBar.Expanded ? host.ActionBarHeight / 800f + 0.01f : host.ToolbarVertical ? 0.22f : 0.022f,
                    out uv,
                    out distance);
            }
            return false;
        }
    }

    /// <summary>
    /// Forwards extension view requests to a controller held through a WeakReference, so this
    /// bridge does not keep the controller alive.
    /// </summary>
    private sealed class BridgeOwner
    {
        public WeakReference<HubController> owner;

        internal Task<CapabilityResult> RequestView(ExtensionViewRequest request, CancellationToken cancellationToken)
        {
            HubController controller;
            // If the controller has been collected or disposed, the method returns an already
            // completed failed result with an empty payload and never touches the controller.
            if (!owner.TryGetTarget(out controller) || controller.disposed)
            {
                return Task.FromResult(new CapabilityResult(false, ExtensionJson.Empty, UiStrings.asF()));
            }
            return controller.HandleViewRequestAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Builds a hint bitmap for a hit region, reading host, title, description and hit when
    /// BuildIcon runs.
    /// </summary>
    private sealed class HitIconBuilder
    {
        public HubController host;
        public string title;
        public string description;
        public HitRegion hit;

        internal BitmapSource BuildIcon()
        {
            // An empty Icon string falls back to a default icon. Because Length is read, Icon must
            // not be null.
            return host.CreateHintBitmap(title, description, hit.Icon.Length > 0 ? hit.Icon : UiStrings.ky(), hit.IconImage);
        }
    }

    /// <summary>
    /// Predicates used to find the live extension, the view context and the instance behind one
    /// view request.
    /// </summary>
    private sealed class ExtensionViewMatcher
    {
        public ExtensionViewRequest operation;
        public ViewContext view;

        internal bool MatchesLive(ExtensionLive live)
        {
            return live.Package.Manifest.Id == operation.ExtensionId;
        }

        internal bool MatchesView(ViewContext context)
        {
            return context.ViewId == view.ViewId;
        }

        /// <summary>
        /// Both ids must agree, so an instance with the right id but belonging to a different
        /// extension is not matched.
        /// </summary>
        internal bool MatchesInstance(ExtensionInstance instance)
        {
            return instance.Id == view.InstanceId && instance.ExtensionId == operation.ExtensionId;
        }
    }

    /// <summary>
    /// Flip actions that read the current state from host each time they run, so repeated
    /// invocations alternate. handBinding is used by HandBindingContext.
    /// </summary>
    private sealed class ActiveStageToggler
    {
        public HubController host;
        public HandPanelBinding handBinding;

        internal void ToggleStageMode()
        {
            host.SetStageMode(!host.Active.StageMode);
        }

        internal void ToggleDesktopInput()
        {
            host.SetDesktopInputEnabled(!host.Project.DesktopInputEnabled);
        }

        /// <summary>
        /// Toggles the opacity target keyed by FrameWindow(); nothing else is changed.
        /// </summary>
        internal void ApplyCurrentWorkspace()
        {
            host.ToggleOpacityTarget(UiStrings.FrameWindow());
        }
    }

    private sealed class HandBindingContext
    {
        public Guid workspace;
        public ActiveStageToggler context3;

        internal void TogglePinnedHandPanel()
        {
            // The callback is ignored if the workspace changed or this hand panel binding is no
            // longer the one found under FrameWindow(). This keeps a stale button from flipping the wrong
            // panel.
            if (context3.host.Active.Id != workspace || !ReferenceEquals(context3.handBinding, context3.host.FindHandPanel(UiStrings.FrameWindow())))
            {
                return;
            }
            // The press is released before the pin state flips.
            context3.host.ReleasePress(true);
            context3.handBinding.Pinned = !context3.handBinding.Pinned;
            // Resets nextAccessories to 0 after the change; ToolbarBuildClosure does the same
            // after expanding the bar.
            context3.host.nextAccessories = 0d;
            // Saves the project so the new pinned value is persisted along with it.
            context3.host.TrySaveProject();
        }
    }

    /// <summary>
    /// Expand action for the bottom bar, bound to the workspace and expansion state that existed
    /// when it was created.
    /// </summary>
    private sealed class ToolbarBuildClosure
    {
        public HubController host;
        public Guid workspace;
        public ExpansionState state;

        internal void UpdateWorkspaceVisibility()
        {
            // Does nothing if the active workspace changed or the state is no longer visible.
            if (host.Active.Id != workspace || !state.Visible)
            {
                return;
            }
            // Rebuilds the toolbar buttons and passes the second tuple item to state.Toggle. This
            // happens before the bar expands, so the expansion sees the freshly built items.
            state.Toggle(host.BuildToolbarButtons(true).Item2);
            host.ClearOpacityTarget(UiStrings.FrameWindow());
            host.bottomBar.Expand(host.FrameTime);
            host.nextAccessories = 0d;
        }
    }

    /// <summary>
    /// Supplies per-item widths when toolbar items are laid out.
    /// </summary>
    private sealed class ToolbarItemWidthSelector
    {
        public bool vertical;
        public HubController host;

        internal int GetItemWidth(ToolbarItem item)
        {
            // Every non-title item, and every item in a vertical toolbar, is 38 wide. Only title
            // items in a horizontal toolbar grow: with ActionNameWidth = 120 the width is 146.
            if (!item.IsTitle || vertical)
            {
                return 38;
            }
            return host.ActionNameWidth + 26;
        }
    }

    /// <summary>
    /// Runs the add choice for the first label of the pair; the second label is not used here.
    /// </summary>
    private sealed class StringCommandRunner
    {
        public (string, string) labels;
        public HubController host;

        internal void OpenLabel()
        {
            host.RunAddChoice(labels.Item1);
        }
    }

    private sealed class WorkspaceSelectRunner
    {
        public Workspace workspace5;
        public HubController host;

        internal void SelectWorkspace()
        {
            host.SelectWorkspaceFromChooser(workspace5.Id);
        }
    }

    private sealed class DockLookupClosure
    {
        public Guid id;

        internal bool MatchesWindowId(HubWindow window)
        {
            return window.Id == id;
        }
    }

    /// <summary>
    /// Predicates used while restoring a workspace, comparing the controller's current windows and
    /// hand panels with the restored workspace.
    /// </summary>
    private sealed class RestoreContext
    {
        public Workspace restored;
        public HubWindow pivot;
        public HubController host;
        public Func<HandPanelBinding, bool> predicate;

        /// <summary>
        /// True when no hand panel in the restored workspace has the same Target. Only Target is
        /// compared, not the binding's identity.
        /// </summary>
        internal bool IsBindingUnused(HandPanelBinding binding)
        {
            HandPanelTargetMatcher2 matcher = new HandPanelTargetMatcher2();
            matcher.binding3 = binding;
            return !restored.HandPanels.Values.Any(matcher.MatchesTarget);
        }

        internal bool IsWindowVisibleInWorkspace(HubWindow window)
        {
            VisibleWindowMatcher2 matcher = new VisibleWindowMatcher2();
            matcher.window6 = window;
            // A window counts only if it is visible itself and the restored workspace also holds a
            // visible window with the same id.
            return matcher.window6.Visible && restored.Windows.Any(matcher.MatchesVisibleWindow);
        }

        internal bool MatchesPivotWindow(HubWindow window)
        {
            return window.Id == pivot.Id;
        }

        internal bool MatchesSelectedWindow(HubWindow window)
        {
            // When nothing is selected the right-hand side is null, so no window with a non-null
            // id matches.
            return window.Id == host.selected?.Id;
        }
    }

    private sealed class HandPanelTargetMatcher2
    {
        public HandPanelBinding binding3;

        internal bool MatchesTarget(HandPanelBinding binding)
        {
            return binding.Target == binding3.Target;
        }
    }

    private sealed class VisibleWindowMatcher2
    {
        public HubWindow window6;

        internal bool MatchesVisibleWindow(HubWindow window)
        {
            return window.Id == window6.Id && window.Visible;
        }
    }

    /// <summary>
    /// Open/close action for a workspace-select drop-down, anchored under the button that created
    /// it.
    /// </summary>
    private sealed class SettingsButtonContext
    {
        public HubController host;
        public string kind;
        public Rect bounds;
        public double drawingOffset;

        internal void ApplyWorkspaceSelect()
        {
            // Any layout drag and pending press are cancelled first, so opening the menu does not
            // continue an earlier gesture.
            host.CancelLayoutDrag();
            host.ReleasePress(true);
            // Pressing the button for the kind that is already open resets the selection to
            // UiStrings.Bx(); any other kind becomes the open one.
            host.workspaceSelect = host.workspaceSelect == kind ? UiStrings.Bx() : kind;
            host.workspaceSelectAnchor = bounds;
            // Rect is a value type, so Offset moves only the stored anchor, downward by
            // drawingOffset, and leaves bounds untouched.
            host.workspaceSelectAnchor.Offset(0d, drawingOffset);
            // Resets the menu offset and nextUi to 0 every time the menu opens or closes.
            host.workspaceSelectOffset = 0d;
            host.nextUi = 0d;
        }
    }

    /// <summary>
    /// Shared state for building one drop-down menu of the given kind. Many runner classes below
    /// reach the controller through its host field.
    /// </summary>
    private sealed class MenuBuildState
    {
        public HubController host;
        public HudPainter menu;
        public string kind;

        internal void SelectDefaultItem()
        {
            host.LoadWorkspaceSelection(UiStrings.eT());
        }

        /// <summary>
        /// Calls SetStageMode(false) only when stage mode is on, so running it twice has no further
        /// effect.
        /// </summary>
        internal void ToggleStageModeOff()
        {
            if (host.Active.StageMode)
            {
                host.SetStageMode(false);
            }
        }

        internal void ToggleStageModeOn()
        {
            if (!host.Active.StageMode)
            {
                host.SetStageMode(true);
            }
        }

        /// <summary>
        /// Shows the preset error only when desktop touch mode is already on; it does not change
        /// the mode. ToggleTouchModeOff mirrors this for the off state.
        /// </summary>
        internal void ToggleTouchModeOn()
        {
            if (host.Project.DesktopTouchMode)
            {
                host.ShowPresetError();
            }
        }

        internal void ToggleTouchModeOff()
        {
            if (!host.Project.DesktopTouchMode)
            {
                host.ShowPresetError();
            }
        }

        /// <summary>
        /// The three overlay actions call SetSingleHandMode with (false, null), (true, false) and
        /// (true, true) respectively.
        /// </summary>
        internal void HideOverlay()
        {
            host.SetSingleHandMode(false, default(bool?));
        }

        internal void ShowOverlayUnlocked()
        {
            host.SetSingleHandMode(true, false);
        }

        internal void ShowOverlayLocked()
        {
            host.SetSingleHandMode(true, true);
        }

        /// <summary>
        /// Measures a label's text width with OpacityPaddingX, so the menu can be sized before its
        /// items are built.
        /// </summary>
        internal double MeasureOption((string, bool, Action) option)
        {
            return menu.MeasureTextWidth(option.Item1, OpacityPaddingX, true);
        }

        internal HudPainter.MenuItem BuildMenuItem((string, bool, Action) item)
        {
            // The option is wrapped in MenuItemActivator so that choosing it closes the menu,
            // releases the press and redraws, in addition to running the option's own action.
            MenuItemActivator activator = new MenuItemActivator { host = this, item = item };
            string label = activator.item.Item1;
            Action action = activator.ActivateItem;
            bool isChecked = activator.item.Item2;
            bool fixedKind;
            string currentKind = kind;
            // These four kinds are treated as fixed, and fixed kinds turn the sixth MenuItem
            // argument off.
            if (currentKind == UiStrings.aRp() || currentKind == UiStrings.aOr() || currentKind == UiStrings.ch() || currentKind == UiStrings.aRQ())
            {
                fixedKind = true;
            }
            else
            {
                fixedKind = false;
            }
            // The sixth argument is true only if the kind is not fixed and starts with none of the
            // three prefixes. Prefixes are compared ordinally, so case and culture have no effect.
            return new HudPainter.MenuItem(
                label,
                action,
                isChecked,
                UiStrings.Bx(),
                true,
                !fixedKind
                    && !kind.StartsWith(UiStrings.Wr(), StringComparison.Ordinal)
                    && !kind.StartsWith(UiStrings.aRq(), StringComparison.Ordinal)
                    && !kind.StartsWith(UiStrings.ajG(), StringComparison.Ordinal),
                null);
        }
    }

    private sealed class CodeCommandRunner
    {
        public string code;
        public MenuBuildState host;

        internal void SelectCode()
        {
            host.host.LoadWorkspaceSelection(code);
        }
    }

    /// <summary>
    /// Assigns metric to the slot held by SlotHolder, reaching the controller through
    /// context4.host.host.
    /// </summary>
    private sealed class WristMetricApplier
    {
        public WristMetric metric;
        public SlotHolder context4;

        internal void ApplyMetric()
        {
            context4.host.host.AssignMetric(context4.slot, metric);
        }
    }

    /// <summary>
    /// Carries which grab stick is meant (primary or not) along with the slot holder for
    /// GrabStickActionApplier.
    /// </summary>
    private sealed class GrabStickState
    {
        public bool primary;
        public SlotHolder context5;
    }

    private sealed class GrabStickActionApplier
    {
        public GrabStickAction action;
        public GrabStickState context6;

        internal void ApplyGrabAction()
        {
            context6.context5.host.host.SetGrabStickAction(context6.primary, action);
        }
    }

    private sealed class MenuItemWidthCalculator
    {
        public double textWidth;
        public MenuBuildState host;

        /// <summary>
        /// Measures the wrapped height of an option's label at width textWidth, not its width.
        /// </summary>
        internal double MeasureTextOption((string, bool, Action) option)
        {
            return host.menu.MeasureTextHeight(option.Item1, textWidth, OpacityPaddingX, true);
        }
    }

    private sealed class MenuItemActivator
    {
        public (string, bool, Action) item;
        public MenuBuildState host;

        internal void ActivateItem()
        {
            // workspaceSelect is cleared before the option's action runs, so an action that opens
            // another menu keeps that menu open.
            host.host.workspaceSelect = UiStrings.Bx();
            host.host.ReleasePress(true);
            item.Item3();
            // nextUi is reset after the action so its changes are picked up.
            host.host.nextUi = 0d;
        }
    }

    private sealed class WorkspaceActivator
    {
        public Workspace workspace6;
        public MenuBuildState host;

        internal void ActivateWorkspace()
        {
            host.host.SelectWorkspace(workspace6.Id);
        }
    }

    private sealed class WindowFocusRunner
    {
        public HubWindow window7;
        public MenuBuildState host;

        internal void FocusWindow()
        {
            host.host.SelectWindow(window7);
        }
    }

    private sealed class EdgeSetter
    {
        public int edge;
        public MenuBuildState host;

        internal void SetEdge()
        {
            host.host.SetStageEdge(edge);
        }
    }

    private sealed class EdgeResetter
    {
        public int edge;
        public MenuBuildState host;

        /// <summary>
        /// Commits this edge with a null alignment value.
        /// </summary>
        internal void ClearEdge()
        {
            host.host.CommitToolbarEdge(edge, default(int?));
        }
    }

    private sealed class ToolbarAlignSetter
    {
        public int align;
        public MenuBuildState host;

        internal void SetToolbarAlign()
        {
            // Keeps the active workspace's current edge, read at call time, and changes only the
            // alignment.
            host.host.CommitToolbarEdge(host.host.Active.ToolbarEdge, align);
        }
    }

    private sealed class KeyboardLayoutItem
    {
        public int layout;
        public MenuBuildState host;

        internal void SetLayout()
        {
            host.host.SetKeyboardLayout(layout);
        }
    }

    private sealed class CountSetter
    {
        public int count;
        public MenuBuildState host;

        internal void SetCount()
        {
            host.host.SetWristPanelCount(count);
        }
    }

    /// <summary>
    /// Holds the wrist slot a submenu was opened for, plus the menu state; metric and grab-stick
    /// appliers read the slot through it.
    /// </summary>
    private sealed class SlotHolder
    {
        public int slot;
        public MenuBuildState host;
    }

    private sealed class ExtensionIdMatcher
    {
        public string id;

        internal bool MatchesPageId(WristPage page)
        {
            return page.Id == id;
        }
    }

    /// <summary>
    /// Helpers for ordering, labeling, positioning and filtering the wrist pages.
    /// </summary>
    private sealed class PageOrderContext
    {
        public string[] order;
        public HashSet<string> duplicateTitles;
        public Dictionary<string, WristPage> byId;
        public HubController host;
        public Dictionary<string, int> positionOverride;
        public HashSet<string> suppressed;
        public Func<WristPage, bool> predicate;

        internal int GetOrder(WristPage page)
        {
            // Ids missing from order get int.MaxValue and so sort after every listed page. With
            // order ["a","b"], page "b" gets 1 and page "c" gets int.MaxValue.
            int index = Array.IndexOf(order, page.Id);
            if (index < 0)
            {
                return int.MaxValue;
            }
            return index;
        }

        internal WristPage ResolveTitle(WristPage page)
        {
            // The title is left as is when it is unique, when the page has no Source, or when it
            // already ends with the closing suffix. The last check keeps the suffix from being
            // appended twice.
            if (!duplicateTitles.Contains(page.Title) || string.IsNullOrEmpty(page.Source) || page.Title.EndsWith(UiStrings.ajL(), StringComparison.Ordinal))
            {
                return page;
            }
            // The `with` expression returns a modified copy, so the original page record keeps its
            // title.
            return page with { Title = string.Concat(page.Title, UiStrings.ajk(), page.Source, UiStrings.ajL()) };
        }

        internal (WristPage, int) GetPosition(WristPage page, int index)
        {
            // A position override stored for the page id wins; otherwise the page keeps its
            // running index.
            return (page, positionOverride.GetValueOrDefault(page.Id, index));
        }

        internal bool IsNotSuppressed((WristPage, int) entry)
        {
            return !suppressed.Contains(entry.Item1.Id);
        }

        internal bool IsPageEnabled(WristPage page)
        {
            return host.IsWidgetNotHidden(page.Id);
        }
    }

    private sealed class PageGroupContext
    {
        public IGrouping<string, WristPage> group;

        internal bool MatchesGroupKey(WristPage page)
        {
            return page.Id == group.Key;
        }
    }

    private sealed class HiddenPageFilter
    {
        public WristPage[] all;
        public HashSet<string> hidden;

        /// <summary>
        /// True when any page in all has this id; the hidden set is not consulted here.
        /// </summary>
        internal bool IsHiddenId(string id)
        {
            PageIdMatcher matcher = new PageIdMatcher();
            matcher.id3 = id;
            return all.Any(matcher.MatchesId);
        }

        internal bool IsNotHidden(WristPage page)
        {
            return !hidden.Contains(page.Id);
        }
    }

    private sealed class PageIdMatcher
    {
        public string id3;

        internal bool MatchesId(WristPage page)
        {
            return page.Id == id3;
        }
    }

    private sealed class PageListFilter
    {
        public string id;
        public List<string> list;

        internal bool MatchesPageIdValue(WristPage page)
        {
            return page.Id == id;
        }

        internal bool IsNotInList(string value)
        {
            // The membership test is ordinal, so ids differing only in case count as different.
            return !list.Contains(value, StringComparer.Ordinal);
        }
    }

    private sealed class PageIdFilter
    {
        public string id;

        internal bool MatchesPage(WristPage page)
        {
            return page.Id == id;
        }
    }

    /// <summary>
    /// Builds the list rows of the wrist page registry, including the callbacks that toggle, move
    /// and select each page.
    /// </summary>
    private sealed class PageEntryBuilder
    {
        public HubController host;
        public WristPage[] pages;
        public bool hiddenEditable;
        public int enabledCount;
        public bool editable;
        public string id;

        internal bool IsWristSelected(WristPage page)
        {
            return page.Id == host.wristRegistrySelection;
        }

        internal bool IsWristSelectedPage(WristPage page)
        {
            return page.Id == host.wristRegistrySelection;
        }

        internal bool IsEnabledPage(WristPage page)
        {
            return host.IsWidgetNotHidden(page.Id);
        }

        internal HudPainter.ListRow BuildPageEntry(WristPage page)
        {
            ReplacedPageResolver resolver = new ReplacedPageResolver();
            resolver.host = this;
            resolver.page2 = page;
            // The source caption is set to UiStrings.Bx() when the page has no Source or its
            // Source equals its Title.
            string source = resolver.page2.Source == null || string.Equals(resolver.page2.Source, resolver.page2.Title, StringComparison.Ordinal) ? UiStrings.Bx() : resolver.page2.Source;
            resolver.rep = resolver.page2.Replaces;
            bool enabled;
            if (resolver.rep != null)
            {
                string replacedTitle;
                WristPage replaced = pages.FirstOrDefault(resolver.MatchesReplacement);
                // If the replaced page is found, its title is translated only when it has no
                // Source. If it is not among pages, the raw replaced id is shown instead.
                replacedTitle = replaced != null ? replaced.Source == null ? LocalizationManager.Translate(replaced.Title) : replaced.Title : resolver.rep;
                // A non-empty caption gets the replacement text appended after the aZx joiner; an
                // empty one is given the aZX prefix instead.
                source = source.Length > 0 ? string.Concat(source, UiStrings.aZx(), replacedTitle) : string.Concat(UiStrings.aZX(), replacedTitle);
            }
            enabled = host.IsWidgetNotHidden(resolver.page2.Id);
            // The visibility toggle is editable only while it would not hide the last enabled
            // page: when enabledCount is 1 and this page is enabled, it is locked. Moving pages
            // requires more than one page.
            return new HudPainter.ListRow(
                resolver.page2.Id,
                resolver.page2.Source == null ? LocalizationManager.Translate(resolver.page2.Title) : resolver.page2.Title,
                enabled,
                new Action<bool>(resolver.SetPageEnabled),
                new Action<int>(resolver.SetPageSlot),
                new Action(resolver.SelectPage),
                resolver.page2.Id == host.wristRegistrySelection,
                source,
                hiddenEditable && (!enabled || enabledCount > 1),
                editable && pages.Length > 1,
                true);
        }

        /// <summary>
        /// Both opacity helpers set the detail height ratio for the captured id; the clear version
        /// passes null.
        /// </summary>
        internal void SetPageOpacity(double value)
        {
            host.SetDetailHeightRatio(id, value);
        }

        internal void ClearPageOpacity()
        {
            host.SetDetailHeightRatio(id, default(double?));
        }
    }

    private sealed class ReplacedPageResolver
    {
        public string rep;
        public WristPage page2;
        public PageEntryBuilder host;

        internal bool MatchesReplacement(WristPage page)
        {
            return page.Id == rep;
        }

        internal void SetPageEnabled(bool enabled)
        {
            host.host.WristSetVisible(page2.Id, enabled);
        }

        internal void SetPageSlot(int slot)
        {
            host.host.WristMovePage(page2.Id, slot);
        }

        internal void SelectPage()
        {
            // Selecting a page sets the controller's registry selection and resets nextUi.
            host.host.wristRegistrySelection = page2.Id;
            host.host.nextUi = 0d;
        }
    }

    /// <summary>
    /// Runs UpdateContact for one hand and stores its result in handled, which the caller reads
    /// after the delegate has run.
    /// </summary>
    private sealed class HandInputDispatcher
    {
        public bool handled;
        public HubController host;
        public int hand;
        public ControllerState state;
        public PointerHit hit;
        public double now;

        internal void DispatchHandInput()
        {
            handled = host.UpdateContact(hand, state, hit, now);
        }
    }

    private sealed class ControlMatcher
    {
        public HitRegion control;

        /// <summary>
        /// A region matches only if both its label and its bounds are equal.
        /// </summary>
        internal bool MatchesControl(HitRegion region)
        {
            return region.Label == control.Label && region.Bounds == control.Bounds;
        }
    }

    private sealed class MenuRefresher
    {
        public HubController host;
        public HudPainter menu;
        public Action callback;

        internal void RefreshMenu()
        {
            host.DrawStrip(menu);
        }
    }

    private sealed class PanelIndexContext
    {
        public int selected;
        public MenuRefresher parent5;
    }

    private sealed class HitActionContext
    {
        public HitRegion hit;
        public Action<float, float> point;
        public PanelIndexContext parent6;

        /// <summary>
        /// The value is wrapped in ValueActivator and run through RunForPanel with the captured
        /// panel index, rather than calling hit.Activate directly.
        /// </summary>
        internal void ActivateValue(float value)
        {
            ValueActivator activator = new ValueActivator();
            activator.parent7 = this;
            activator.value = value;
            parent6.parent5.host.RunForPanel(parent6.selected, new Action(activator.InvokeValue));
        }

        /// <summary>
        /// Same routing as ActivateValue, but forwards both coordinates to the captured point
        /// callback.
        /// </summary>
        internal void ActivatePoint(float x, float y)
        {
            PointActivator activator = new PointActivator();
            activator.parent8 = this;
            activator.x = x;
            activator.y = y;
            parent6.parent5.host.RunForPanel(parent6.selected, new Action(activator.InvokePoint));
        }
    }

    private sealed class ValueActivator
    {
        public float value;
        public HitActionContext parent7;

        internal void InvokeValue()
        {
            parent7.hit.Activate(value);
        }
    }

    private sealed class PointActivator
    {
        public float x;
        public float y;
        public HitActionContext parent8;

        internal void InvokePoint()
        {
            parent8.point(x, y);
        }
    }

    private sealed class PageContext2
    {
        public WristPage page;
        public HubController host;

        internal bool MatchesPageOwner(ExtensionLive live)
        {
            // A page belongs to an extension when its id starts, ordinally, with the manifest id
            // followed by the jr() separator.
            return page.Id.StartsWith(live.Package.Manifest.Id + UiStrings.jr(), StringComparison.Ordinal);
        }

        internal void ToggleWristDetail(float value)
        {
            // The float argument is ignored; each call flips wristDetailOpen.
            host.SetDetailOpen(!host.wristDetailOpen);
        }
    }

    private sealed class MediaContext
    {
        public HubController host;
        public NowPlaying media;
        public Rect box;
        public double controlWidth;
        public HudPainter menu;

        internal void EnableWristMedia()
        {
            // Turns wrist media on in the project and resets nextUi.
            host.Project.WristMediaEnabled = true;
            host.nextUi = 0d;
        }

        internal bool MatchesMedia(MediaApp app)
        {
            return app.Id == media.Id;
        }

        internal void AddMediaControl(int index, string icon, bool enabled, string label, string command)
        {
            MediaCommandRunner runner = new MediaCommandRunner();
            runner.parent10 = this;
            runner.command = command;
            // Splits the rightmost controlWidth of box into three columns with a 2-unit gap and
            // centers a 36-high button vertically. With Right = 300, controlWidth = 120 and index
            // 1, x = 220 and the width is 38; with a box height of 60, y = 12.
            Rect bounds = new Rect(box.Right - controlWidth + index * controlWidth / 3d, (box.Height - 36d) / 2d, controlWidth / 3d - 2d, 36d);
            menu.PushOpacity(enabled ? 1d : 0.25);
            menu.DrawIconButton(icon, bounds, new Action(runner.SendMediaCommand), false, (string)null, label, true);
            menu.PopLayer();
            // Removes the last entry of menu.Hits, the one DrawIconButton appended last, so a
            // disabled button is drawn dimmed but cannot be pressed.
            if (!enabled)
            {
                menu.Hits.RemoveAt(menu.Hits.Count - 1);
            }
        }
    }

    private sealed class MediaAppContext
    {
        public string next;
        public MediaContext parent9;

        internal void NavigateNext(float value)
        {
            // Sends a uZ() system event carrying next; the float argument is ignored.
            parent9.host.WristSystem(new SystemEvent(UiStrings.uZ(), next, 0d));
        }
    }

    private sealed class MediaCommandRunner
    {
        public string command;
        public MediaContext parent10;

        internal void SendMediaCommand()
        {
            // Sends the captured command for the current media session's id.
            parent10.host.WristSystem(new SystemEvent(command, parent10.media.Id, 0d));
        }
    }

    private sealed class TelemetryContext
    {
        public HubController host;
        public WristMetric[] metrics;
        public int adapter;

        internal PerformanceSample SampleMetrics()
        {
            return host.wristSampler.Sample(metrics, adapter);
        }
    }

    /// <summary>
    /// Numbers readings of two kinds separately. The counters are pre-incremented, so the first
    /// reading of each kind gets 1. They live on the instance, so reusing it continues the
    /// numbering.
    /// </summary>
    private sealed class BatterySortContext
    {
        public int tracker;
        public int other;

        internal BatteryReading LabelItem(BatteryReading reading)
        {
            // Readings of any other kind are returned unchanged; labeled ones are copies made with
            // `with`.
            if (!(reading.Kind == UiStrings.ari()))
            {
                if (!(reading.Kind == UiStrings.ka()))
                {
                    return reading;
                }
                return reading with { Label = string.Concat(UiStrings.arc(), (++other).ToString()) };
            }
            return reading with { Label = string.Concat(UiStrings.aZY(), (++tracker).ToString()) };
        }
    }

    private sealed class CreationContext
    {
        public ExtensionListItem option;
        public WidgetDefinition definition;

        internal bool MatchesOption(ExtensionListItem item)
        {
            return item.Key == option.Key;
        }

        /// <summary>
        /// Loads the shared widget configuration, adds the definition, saves it, and returns the
        /// definition's id only after the save has been awaited.
        /// </summary>
        internal async Task<Guid> AddWidgetAsync()
        {
            IWidgetConfigurationStore store = WidgetConfigStore.Shared;
            WidgetConfiguration configuration = store.Load();
            // With 64 or more definitions the call throws, and because the method is async the
            // exception surfaces through the returned task. At 63 definitions the add succeeds and
            // the count becomes 64.
            if (configuration.Definitions.Count >= 64)
            {
                throw new InvalidOperationException(UiStrings.BaI());
            }
            configuration.Definitions.Add(definition);
            await store.SaveAsync(configuration);
            return definition.Id;
        }
    }

    private sealed class InstanceExtensionMatcher
    {
        public ExtensionInstance instance2;

        internal bool MatchesInstanceExtension(ExtensionLive live)
        {
            return live.Package.Manifest.Id == instance2.ExtensionId;
        }
    }

    private sealed class WidgetTypeMatcher
    {
        public (ExtensionInstance Instance, ExtensionLive Live) matcher;

        internal bool MatchesInstanceType(WidgetContribution contribution)
        {
            // Matches a contribution when the package's BusinessType for it equals the instance's
            // TypeId.
            return matcher.Live.Package.BusinessType(contribution) == matcher.Instance.TypeId;
        }
    }

    private sealed class NotePageContext
    {
        public Guid? id;

        internal bool MatchesNotePageId(WidgetNotePage page)
        {
            return page.Id == id;
        }
    }

    private sealed class NotePageCommands
    {
        public WidgetView view;
        public HubController host;
        public WidgetNotePage page;

        internal bool MatchesNotePage(WidgetNotePage notePage)
        {
            return notePage.Id == view.NotePage;
        }

        internal HudPainter.MenuItem BuildNotePageEntry(WidgetNotePage notePage)
        {
            NotePageSelector selector = new NotePageSelector();
            selector.parent11 = this;
            selector.page3 = notePage;
            // A blank or whitespace title falls back to a default label. The entry is built
            // unchecked, with the sixth argument false.
            return new HudPainter.MenuItem(string.IsNullOrWhiteSpace(selector.page3.Title) ? UiStrings.arU() : selector.page3.Title, new Action(selector.SelectNotePage), false, UiStrings.Bx(), true, false, null);
        }

        internal void ClearNoteSelection()
        {
            // SetNotePage is called without an instance, so it is a static member of
            // HubController; this call passes a null page id.
            SetNotePage(view, default(Guid?));
        }

        internal void AddNotePage()
        {
            // Starts a copy of the page's text as a new clipboard entry with a fresh Guid.
            host.BeginCopy(view, new ClipboardEntry(Guid.NewGuid(), page.Text, null), true);
        }
    }

    private sealed class NotePageSelector
    {
        public WidgetNotePage page3;
        public NotePageCommands parent11;

        internal void SelectNotePage()
        {
            SetNotePage(parent11.view, page3.Id);
        }
    }

    private sealed class RasterContext
    {
        public HubController host;
        public Task<StaRenderer.RenderResult> task;
        public string key;
        public WidgetView view;

        internal BitmapSource RasterizeWidget(LayeredSurface surface)
        {
            // The raster worker is created on first use and kept on host, so later widgets share
            // it.
            if (host.widgetRasterWorker == null)
            {
                host.widgetRasterWorker = new StaRenderer();
            }
            // The render task is stored in task for the caller to collect later, and
            // emptySettingsRaster is returned right away. A missing Surface makes the version 0.
            task = host.widgetRasterWorker.RenderScene(key, surface, view.Surface?.UiVersion ?? 0L, false);
            return emptySettingsRaster;
        }
    }

    private sealed partial class InstanceContributionKey
    {
        /// <summary>
        /// Pairs an instance id with a contribution name.
        /// </summary>
        public Guid instance;
        public string contribution;
    }
}
