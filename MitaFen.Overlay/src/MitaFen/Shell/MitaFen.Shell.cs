/*
 * Nested helper classes of HubController that each hold a few values and expose small methods,
 * which are passed as delegates to LINQ queries, UI element factories and button callbacks. The
 * matcher classes filter extension instances, toolbar slots, panels, configurations and entries by
 * comparing ids. The builder classes create toolbar entries, list rows and buttons for the toolbar
 * settings page. Settings-page buttons, visibility toggles, moves and entry additions are wrapped
 * with CreateRevisionGuardedAction before they run. RevisionActionClosure runs its action only
 * while the workspace, the selected owner and slot, and three revision counters still equal the
 * values it holds. Inner helpers keep an Owner reference to an outer helper, so a callback such as
 * ReplacementResolver → SettingsPageBuilder → Settings6 can reach both its own value and the
 * HubController state.
 */
namespace MitaFen.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Windows;
    using global::App;
    using global::App.Controls;
    using global::App.Host;
    using global::Launcher;
    using global::Panels;
    using global::Widgets;
    using global::MitaFen.Core;
    using global::MitaFen.Extensions;
    using global::MitaFen.ExtensionContracts;
    using UiStrings = global::Localization.UiStrings;
    sealed partial class HubController : IHeadsetSession, IDisposable
    {
        sealed partial class ActionBinding
        {
            /// <summary>
            /// Null means no specific instance is expected, and then MatchesInstance can never
            /// succeed, because a lifted Guid? comparison with null is false.
            /// </summary>
            public Guid? ExpectedInstanceId;
            public ExtensionLive live;
            public ActionContribution action;
            /// <summary>
            /// All three checks must hold: the instance id, the extension id from the live
            /// package's manifest, and the instance type required by the action.
            /// </summary>
            internal bool MatchesInstance(ExtensionInstance instance) => instance.Id == ExpectedInstanceId && instance.ExtensionId == live.Package.Manifest.Id && instance.TypeId == action.InstanceTypeId;
        }
        sealed class QueryContext
        {
            public ToolbarContext context;
            public HubController Owner;
            internal bool MatchesSlot(ToolbarSlotDescriptor slot) => slot.Id == context.Slot;
            /// <summary>
            /// The three builders differ only in the UiStrings value passed as the second argument
            /// to CreateToolbarEntry; the item and the query context are the same.
            /// </summary>
            internal ToolbarEntry BuildAllEntries(ToolbarItem item) => Owner.CreateToolbarEntry(item, UiStrings.aAg(), context);
            internal ToolbarEntry BuildDefaultEntries(ToolbarItem item) => Owner.CreateToolbarEntry(item, UiStrings.SettingsWindow(), context);
            internal ToolbarEntry BuildLastEntries(ToolbarItem item) => Owner.CreateToolbarEntry(item, UiStrings.LM(), context);
        }
        sealed class SaveConfigurationContext
        {
            public ToolbarUserConfiguration configuration;
            public ToolbarSnapshot query;
            public HashSet<string> knownEntries;
            public HashSet<string> knownContributions;
            public string owner;
            /// <summary>
            /// The &amp;&amp; binds tighter than the ||. A toolbar with no WidgetId therefore
            /// matches on slot alone, while a widget-specific toolbar also needs both context
            /// properties (UiStrings.apI() and UiStrings.api()) to equal its widget id and its
            /// extension id.
            /// </summary>
            internal bool MatchesRegisteredToolbar(RegisteredToolbar toolbar) => toolbar.Definition.Slot == configuration.Slot && (toolbar.Definition.WidgetId is null || query.Context.Properties.GetValueOrDefault(UiStrings.apI()) == toolbar.Definition.WidgetId && query.Context.Properties.GetValueOrDefault(UiStrings.api()) == toolbar.ExtensionId);
            /// <summary>
            /// Entry overrides and contributions are tested against the two id sets filled by the
            /// caller. An id missing from the set counts as unknown, and an empty set marks every
            /// id as unknown.
            /// </summary>
            internal bool IsUnknownOverride(ToolbarEntryOverride entryOverride) => !knownEntries.Contains(entryOverride.Id);
            internal bool IsUnknownContribution(string contribution) => !knownContributions.Contains(contribution);
            internal bool IsNewContribution(string contribution) => !knownContributions.Contains(contribution);
            /// <summary>
            /// A stored workspace configuration belongs to this save only when both its slot and
            /// its owner id match. The same slot under a different owner stays separate.
            /// </summary>
            internal bool MatchesConfiguration(WorkspaceToolbarConfiguration candidate) => candidate.Slot == configuration.Slot && candidate.OwnerId == owner;
        }
        sealed class ToolbarEntryKeyBuilder
        {
            public RegisteredToolbar Toolbar2;
            /// <summary>
            /// Builds a composite key by joining extension id, toolbar definition id and entry id
            /// with the UiStrings.jr() separator. For example, extension "a", toolbar "b" and entry
            /// "c" give "a", separator, "b", separator, "c".
            /// </summary>
            internal string BuildEntryKey(ToolbarEntry entry) => Toolbar2.ExtensionId + UiStrings.jr() + Toolbar2.Definition.Id + UiStrings.jr() + entry.Id;
        }
        sealed class RemoveConfigurationContext
        {
            public ToolbarContext context;
            /// <summary>
            /// GetToolbarOwnerId derives the owner id from the context, so only configurations
            /// stored for this exact slot and owner pair are selected.
            /// </summary>
            internal bool MatchesScope(WorkspaceToolbarConfiguration configuration) => configuration.Slot == context.Slot && configuration.OwnerId == GetToolbarOwnerId(context);
        }
        sealed class PanelEntriesContext
        {
            public string key;
            public string slot;
            public HubController Owner;
            /// <summary>
            /// A panel matches only when it is attached to this key. Its own slot then decides the
            /// match.
            /// </summary>
            internal bool MatchesPanelSlot(WorkspaceToolbarPanel panel)
            {
                if (panel.AttachedTo != key)
                    return false;
                // An empty slot means the panel uses the default slot. That default is obtained by
                // creating a toolbar context for the key and reading its Slot.
                if (panel.Slot.Length == 0)
                {
                    ToolbarContext context = Owner.CreateToolbarContext(key, null);
                    return context.Slot == slot;
                }
                else
                    return panel.Slot == slot;
            }
        }
        sealed class PanelEntryIdPrefixer
        {
            public WorkspaceToolbarPanel Panel;
            /// <summary>
            /// Returns a copy of the entry whose id is combined with the panel id through
            /// BuildCacheKey. Entries with the same id in different panels therefore get distinct
            /// ids.
            /// </summary>
            internal ToolbarEntry PrefixEntryId(ToolbarEntry entry) => entry with { Id = BuildCacheKey(Panel.Id, entry.Id) };
        }
        sealed class SavePanelContext
        {
            public WorkspaceToolbarPanel panel;
            public HubController Owner;
            public Func<WorkspaceToolbarPanel, bool> PanelPredicate;
            /// <summary>
            /// A slot descriptor fits the panel only if its id equals the panel's slot.
            /// </summary>
            internal bool MatchesSlotDescriptor(ToolbarSlotDescriptor slot)
            {
                if (slot.Id != panel.Slot)
                    return false;
                // An attached panel also needs the slot to allow the owner kind of the context
                // created from the panel's AttachedTo key.
                if (panel.AttachedTo is not null)
                    return slot.OwnerKinds.Contains(Owner.CreateToolbarContext(panel.AttachedTo, null).Owner.Kind);
                // An unattached panel is accepted only in the slot whose id equals
                // UiStrings.aph().
                return slot.Id == UiStrings.aph();
            }
            internal bool MatchesPanelId(WorkspaceToolbarPanel candidate) => candidate.Id == panel.Id;
            internal bool IsSamePanel(WorkspaceToolbarPanel candidate) => candidate.Id == panel.Id;
            internal bool IsPanelWithId(WorkspaceToolbarPanel candidate) => candidate.Id == panel.Id;
        }
        sealed class ActionEntryMatcher
        {
            public ToolbarEntry entry;
            /// <summary>
            /// Checks whether any action declared in the live extension's manifest produces this
            /// entry's ActionId.
            /// </summary>
            internal bool HasMatchingAction(ExtensionLive live)
            {
                ActionIdMatcher matcher = new();
                matcher.Owner = this;
                matcher.Live = live;
                return matcher.Live.Package.Manifest.Contributes.Actions.Any(new Func<ActionContribution, bool>(matcher.MatchesActionEntry));
            }
            internal bool MatchesEntryIds(ToolbarEntry candidate) => candidate.Id == entry.Id && candidate.ActionId == entry.ActionId;
        }
        sealed class ActionIdMatcher
        {
            public ExtensionLive Live;
            public ActionEntryMatcher Owner;
            /// <summary>
            /// An action's full id is the manifest id, the UiStrings.Bv() separator and the action
            /// id. It must equal the entry's ActionId exactly.
            /// </summary>
            internal bool MatchesActionEntry(ActionContribution action) => Live.Package.Manifest.Id + UiStrings.Bv() + action.Id == Owner.entry.ActionId;
        }
        sealed class PanelDockMatcher
        {
            public Guid PanelId;
            public string key;
            public Func<KeyValuePair<string, PanelDock>, bool> DockPredicate;
            internal bool MatchesPanelIdStrict(WorkspaceToolbarPanel panel) => panel.Id == PanelId;
            internal bool MatchesPanelIdLoose(WorkspaceToolbarPanel panel) => panel.Id == PanelId;
            /// <summary>
            /// Selects configurations whose owner id is the widget target built from this panel id.
            /// </summary>
            internal bool MatchesWidgetOwner(WorkspaceToolbarConfiguration configuration) => configuration.OwnerId == WindowTarget.Widget(PanelId);
            /// <summary>
            /// Matches the dock stored under key and also any dock whose Parent is key. A query
            /// with this predicate returns a dock together with its direct children.
            /// </summary>
            internal bool MatchesDockKey(KeyValuePair<string, PanelDock> dock) => dock.Key == key || dock.Value.Parent == key;
        }
        sealed class FieldNodeMatcher
        {
            public ExtensionTextState current;
            internal bool MatchesFieldNode(UiNode node) => node.Id == current.Field;
        }
        sealed class PanelEntryContext
        {
            public Guid PanelId;
            internal bool MatchesPanelById(WorkspaceToolbarPanel panel) => panel.Id == PanelId;
        }
        sealed class ResolvedEntryConverter
        {
            public HubController Settings2;
            public ToolbarContext context;
            internal ToolbarItem ResolveEntryRequest(ResolvedToolbarEntry entry) => Settings2.CreateToolbarItem(context, entry);
        }
        sealed class TextTargetState
        {
            public ViewContext context;
            internal bool MatchesViewInstance(ExtensionInstance instance) => instance.Id == context.InstanceId;
            /// <summary>
            /// A view matches only if it is open, visible and of the UiStrings.jQ() kind. Its
            /// instance id must equal the context's instance id; when ExtensionInstanceId is null,
            /// the definition's own id is compared instead. Its ExtensionViewId must also equal the
            /// context's contribution id.
            /// </summary>
            internal bool MatchesOpenViewDefinition(WidgetView view) => view.Open && view.Visible && view.Definition.Kind == UiStrings.jQ() && (view.Definition.ExtensionInstanceId ?? view.Definition.Id) == context.InstanceId && view.Definition.ExtensionViewId == context.ContributionId;
        }
        /// <summary>
        /// Holds the settings state seen when an action was created, so the action can be dropped
        /// if that state changes before it runs.
        /// </summary>
        sealed class RevisionActionClosure
        {
            public HubController Settings3;
            public Guid workspace;
            public string owner;
            public string slot;
            public long revision;
            public long configurationRevision;
            public long structureRevision;
            public bool preserveDelete;
            public Action action;
            public Func<KeyLabel, bool> TargetPredicate;
            internal void ApplyIfUnchanged()
            {
                // Any change to the active workspace, the selected owner or slot, the UI revision,
                // the configuration revision or the extension structure revision cancels the
                // action silently. So does the owner no longer appearing among the settings
                // targets. The target predicate is created once and cached through ??=.
                if (Settings3.Active.Id != workspace || Settings3.toolbarSettingsOwner != owner || Settings3.toolbarSettingsSlot != slot ||
                    Settings3.toolbarSettingsUiRevision != revision || Settings3.toolbarConfigurationRevision != configurationRevision ||
                    Settings3.extensionSnapshot.StructureRevision != structureRevision ||
                    !Settings3.BuildSettingsTargets().Any(TargetPredicate ??= new Func<KeyLabel, bool>(MatchesTargetKey))) return;
                // Unless preserveDelete is set, a pending delete confirmation is cleared, so any
                // other action cancels a half-finished two-click delete.
                if (!preserveDelete) Settings3.toolbarSettingsDelete = null;
                action();
                // The UI revision is reset after the action runs, which invalidates actions
                // created against the old revision.
                Settings3.ResetUiRevision();
            }
            internal bool MatchesTargetKey(KeyLabel target) => target.Key == owner;
        }
        sealed class ContributionFilter
        {
            public ToolbarSnapshot snapshot;
            internal bool MatchesSnapshotToolbar(RegisteredToolbar toolbar) => toolbar.Definition.Slot == snapshot.Context.Slot && (toolbar.Definition.WidgetId is null || snapshot.Context.Properties.GetValueOrDefault(UiStrings.apI()) == toolbar.Definition.WidgetId && snapshot.Context.Properties.GetValueOrDefault(UiStrings.api()) == toolbar.ExtensionId);
        }
        sealed class OptionSelectionClosure
        {
            public KeyLabel target;
            public HubController Settings4;
            /// <summary>
            /// Choosing a new target owner resets the dependent selection. The slot becomes
            /// UiStrings.Bx(), no panel is selected, adding mode ends and the first scroll offset
            /// returns to zero.
            /// </summary>
            internal void ResetToTarget()
            {
                Settings4.toolbarSettingsOwner = target.Key;
                Settings4.toolbarSettingsSlot = UiStrings.Bx();
                Settings4.toolbarSettingsPanel = null;
                Settings4.toolbarSettingsAdding = false;
                Settings4.componentScroll[0] = 0;
            }
        }
        sealed class SlotResetAction
        {
            public ToolbarSlotDescriptor slot;
            public HubController Settings5;
            /// <summary>
            /// Selecting a slot clears the panel selection and adding mode but keeps the owner.
            /// </summary>
            internal void ResetToSlot()
            {
                Settings5.toolbarSettingsSlot = slot.Id;
                Settings5.toolbarSettingsPanel = null;
                Settings5.toolbarSettingsAdding = false;
            }
        }
        sealed class FieldNodeSelector
        {
            public ExtensionTextState current;
            internal bool MatchesCurrentField(UiNode node) => node.Id == current.Field;
        }
        sealed class EntryOverrideFinder
        {
            public string EntryId2;
            internal bool MatchesOverrideId(ToolbarEntryOverride entryOverride) => entryOverride.Id == EntryId2;
            internal bool ExcludesOverrideId(ToolbarEntryOverride entryOverride) => entryOverride.Id != EntryId2;
        }
        sealed class EntryMoveClosure
        {
            public string EntryId3;
            internal bool MatchesResolvedId(ResolvedToolbarEntry entry) => entry.Id == EntryId3;
        }
        sealed class EntryIndexFinder
        {
            public string EntryId4;
            internal bool FindsResolvedId(ResolvedToolbarEntry entry) => entry.Id == EntryId4;
        }
        sealed class ContributionIdFilter
        {
            public string ContributionId;
            internal bool IsNotContribution(string contribution) => contribution != ContributionId;
            internal bool IsNotContributionAlt(string contribution) => contribution != ContributionId;
        }
        sealed class EntryLabelResolver
        {
            public ResolvedToolbarEntry entry;
        }
        sealed class ActionEntryIdMatcher
        {
            public ExtensionLive live;
            public EntryLabelResolver Holder;
            internal bool MatchesActionEntryId(ActionContribution action) => live.Package.Manifest.Id + UiStrings.Bv() + action.Id == Holder.entry.ActionId;
        }
        sealed class SettingsPageBuilder
        {
            public HubController Settings6;
            public ToolbarContext defaultContext;
            public StackPanel2 body;
            public ToolbarUserConfiguration configuration;
            public ResolvedToolbarEntry[] entries;
            public ToolbarSnapshot snapshot;
            internal bool MatchesSettingsOwner(KeyLabel target) => target.Key == Settings6.toolbarSettingsOwner;
            internal bool MatchesSettingsSlot(ToolbarSlotDescriptor slot) => slot.Id == Settings6.toolbarSettingsSlot && slot.OwnerKinds.Contains(defaultContext.Owner.Kind);
            /// <summary>
            /// The label is looked up with the UiStrings.aZV() prefix. The action is guarded, and
            /// the second guard argument is true only for labels equal to UiStrings.aqa() or
            /// UiStrings.aqB().
            /// </summary>
            internal ActionItem CreateButton(string label, Action action, bool active = false, bool enabled = true) => new ActionItem(LocalizationManager.Lookup(UiStrings.aZV() + label), Settings6.CreateRevisionGuardedAction(action, label == UiStrings.aqa() || label == UiStrings.aqB()), active, enabled, true, UiStrings.Bx());
            /// <summary>
            /// Each row gets its own TextLayoutMeasurer holding the value and kind. Its measure and
            /// arrange methods become the callbacks of a CustomElement, placed in a LabeledField
            /// with fixed layout arguments.
            /// </summary>
            internal void AddTextRow(string label, string kind, string value, bool enabled = true)
            {
                TextLayoutMeasurer row = new();
                row.Owner = this;
                row.value = value;
                row.kind = kind;
                body.AddChild(new LabeledField(LocalizationManager.Lookup(UiStrings.aZV() + label), new CustomElement(new Func<HudPainter, double, double>(row.MeasureTextHeight), new Action<HudPainter, Rect>(row.ArrangeText)), enabled, 440, 0.45, true, null));
            }
            internal bool MatchesSettingsOwnerAlt(KeyLabel target) => target.Key == Settings6.toolbarSettingsOwner;
            internal void RefreshSettings() => Settings6.RemoveToolbarConfiguration(Settings6.toolbarSettingsOwner, Settings6.toolbarSettingsSlot);
            /// <summary>
            /// Builds one list row for a resolved entry: its visibility from the user's overrides,
            /// its display name, an optional replacement note, and the toggle and move callbacks.
            /// </summary>
            internal HudPainter.ListRow BuildEntryElement(ResolvedToolbarEntry entry)
            {
                ReplacementResolver resolver = new();
                resolver.Owner = this;
                resolver.entry = entry;
                var entryOverride = configuration.Entries.FirstOrDefault(new Func<ToolbarEntryOverride, bool>(resolver.MatchesEntryOverride));
                // Only an override with Hidden == true hides the entry. A missing override or a
                // null Hidden leaves it visible.
                bool visible = entryOverride is null || entryOverride.Hidden != true;
                string label = Settings6.GetEntryDisplayName(resolver.entry);
                resolver.replacedId = resolver.entry.Replaces;
                string replacement;
                // When the entry replaces another entry that is in the current list, the note is
                // UiStrings.aZv() plus that entry's display name. If the replaced entry is absent,
                // or nothing is replaced, the note is UiStrings.Bx().
                if (resolver.replacedId != null)
                {
                    var replaced = entries.FirstOrDefault(new Func<ResolvedToolbarEntry, bool>(resolver.MatchesReplacedEntry));
                    replacement = replaced is null ? UiStrings.Bx() : UiStrings.aZv() + Settings6.GetEntryDisplayName(replaced);
                }
                else
                    replacement = UiStrings.Bx();
                // The row receives the entry id as its key, and entries.Length > 1 as the flag for
                // whether the list holds more than one entry.
                return new HudPainter.ListRow(resolver.entry.Id, label, visible, new Action<bool>(resolver.SetEnabledAndRun), new Action<int>(resolver.MoveAndRun), null, false, replacement, true, entries.Length > 1, true);
            }
        }
        sealed class TextLayoutMeasurer
        {
            public string value;
            public string kind;
            public SettingsPageBuilder Owner;
            /// <summary>
            /// The text width is the button width minus 42, clamped to at least 1. The height is
            /// the measured text height plus 16, but never below the control height. For example, a
            /// button width of 30 gives a text width of 1 instead of -12.
            /// </summary>
            internal double MeasureTextHeight(HudPainter painter, double width) => Math.Max(painter.Metrics.ControlHeight, painter.MeasureTextHeight(value, Math.Max(1, MeasureButtonWidth(painter, width, value) - 42), OpacityPaddingX, true) + 16);
            internal void ArrangeText(HudPainter painter, Rect bounds)
            {
                // The button is right-aligned: it keeps its measured width and ends at the right
                // edge of the bounds.
                double width = MeasureButtonWidth(painter, bounds.Width, value);
                Owner.Settings6.Button(painter, kind, value, new Rect(bounds.Right - width, bounds.Y, width, bounds.Height), true);
            }
        }
        sealed class ConflictEntryFinder
        {
            public ToolbarConflict conflict;
            internal bool MatchesWinner(ResolvedToolbarEntry entry) => entry.Id == conflict.WinnerEntryId;
            internal bool MatchesConflictTarget(ResolvedToolbarEntry entry) => entry.Id == conflict.TargetId;
        }
        sealed class ReplacementResolver
        {
            public ResolvedToolbarEntry entry;
            public string replacedId;
            public SettingsPageBuilder Owner;
            internal bool MatchesEntryOverride(ToolbarEntryOverride entryOverride) => entryOverride.Id == entry.Id;
            internal bool MatchesReplacedEntry(ResolvedToolbarEntry candidate) => candidate.Id == replacedId;
            /// <summary>
            /// The visibility change is wrapped by CreateRevisionGuardedAction with false and
            /// invoked at once, so it runs only if the guard allows it at that moment.
            /// </summary>
            internal void SetEnabledAndRun(bool next)
            {
                EnabledToggleAction toggle = new();
                toggle.Owner = this;
                toggle.next = next;
                Owner.Settings6.CreateRevisionGuardedAction(new Action(toggle.ApplyEnabled), false)();
            }
            internal void MoveAndRun(int targetIndex)
            {
                MoveEntryAction move = new();
                move.Owner = this;
                move.targetIndex = targetIndex;
                Owner.Settings6.CreateRevisionGuardedAction(new Action(move.ApplyMove), false)();
            }
        }
        sealed class EnabledToggleAction
        {
            public bool next;
            public ReplacementResolver Owner;
            internal void ApplyEnabled() => Owner.Owner.Settings6.SetEntryVisibility(Owner.entry.Id, next);
        }
        sealed class MoveEntryAction
        {
            public int targetIndex;
            public ReplacementResolver Owner;
            internal void ApplyMove() => Owner.Owner.Settings6.MoveEntryToIndex(Owner.entry.Id, targetIndex);
        }
        sealed class ContributionEntryConverter
        {
            public RegisteredToolbar contribution;
            public SettingsPageBuilder Owner;
            internal bool MatchesContributionExtension(ExtensionLive live) => live.Package.Manifest.Id == contribution.ExtensionId;
            /// <summary>
            /// Builds a resolved entry only to get its display name. A missing Target falls back to
            /// the snapshot's owner, and missing Arguments fall back to ExtensionJson.Empty.
            /// </summary>
            internal string ConvertContributionEntry(ToolbarEntry entry) => Owner.Settings6.GetEntryDisplayName(new ResolvedToolbarEntry(entry.Id, entry.ActionId, entry.Target ?? Owner.snapshot.Context.Owner, entry.Arguments ?? ExtensionJson.Empty, entry.Icon, entry.Placement, entry.ExposeWhenChecked, contribution.ExtensionId));
        }
        sealed class ContributionRowState
        {
            public string EntryId5;
            public bool enabled;
            public ContributionEntryConverter Owner;
            /// <summary>
            /// Writes the opposite of the captured enabled value, so each click flips the
            /// contribution's state as it was when the row was built.
            /// </summary>
            internal void ToggleEnabled() => Owner.Owner.Settings6.SetContributionEnabled(EntryId5, !enabled);
        }
        sealed class PanelVisibilityFilter
        {
            public Func<string, Action, bool, bool, ActionItem> button;
            public bool customContent;
            public HubController Settings7;
            public ToolbarSnapshot snapshot;
            public Action OnClose;
            internal ActionItem CreateButtonFromFactory(string label, Action action, bool active = false, bool enabled = true) => button(label, action, active, enabled);
            /// <summary>
            /// Unattached panels are always listed. Attached panels are listed only when there is
            /// no custom content, the panel is attached to the selected owner, and its slot equals
            /// the selected slot, with an empty slot standing for the snapshot owner's kind.
            /// </summary>
            internal bool IsPanelVisible(WorkspaceToolbarPanel panel) => panel.AttachedTo is null || !customContent && panel.AttachedTo == Settings7.toolbarSettingsOwner && ((panel.Slot.Length == 0 ? snapshot.Context.Owner.Kind : panel.Slot) == Settings7.toolbarSettingsSlot);
            internal void ShowAddPanel() => Settings7.CreateNewPanel(true);
            internal void HideAddPanel() => Settings7.CreateNewPanel(false);
            internal void ToggleAdding() => Settings7.toolbarSettingsAdding = !Settings7.toolbarSettingsAdding;
        }
        sealed class PanelActions
        {
            public WorkspaceToolbarPanel panel;
            public PanelVisibilityFilter Owner;
            /// <summary>
            /// Unattached panels are opened through ShowWidgetPanel. For attached panels the
            /// selection toggles: clicking the selected panel deselects it. Adding mode is closed
            /// in either case.
            /// </summary>
            internal void TogglePanelSelection()
            {
                if (panel.AttachedTo is null)
                    Owner.Settings7.ShowWidgetPanel(panel.Id);
                else
                    Owner.Settings7.toolbarSettingsPanel = Owner.Settings7.toolbarSettingsPanel == panel.Id ? null : panel.Id;
                Owner.Settings7.toolbarSettingsAdding = false;
            }
            internal void RemovePanel() => Owner.Settings7.ShowWidgetPanel(panel.Id);
            /// <summary>
            /// A delete takes two clicks. The first marks this panel as pending. A second click on
            /// the same panel removes it and clears both the pending mark and the selection.
            /// Clicking another panel moves the pending mark to that panel.
            /// </summary>
            internal void ToggleDeleteConfirm()
            {
                if (Owner.Settings7.toolbarSettingsDelete == panel.Id)
                {
                    Owner.Settings7.RemovePanel(panel.Id);
                    Owner.Settings7.toolbarSettingsPanel = Owner.Settings7.toolbarSettingsDelete = null;
                }
                else
                    Owner.Settings7.toolbarSettingsDelete = panel.Id;
            }
            internal ActionItem CreateChoiceButton(EntryChoice choice)
            {
                EntryAddAction adder = new();
                adder.Owner = this;
                adder.choice = choice;
                return new(adder.choice.Label, Owner.Settings7.CreateRevisionGuardedAction(new Action(adder.AppendEntry), false), false, true, true, UiStrings.Bx());
            }
        }
        sealed class EntryRemovalAction
        {
            public ToolbarEntry entry;
            public PanelActions Owner;
            public Func<JsonElement, bool> EntryPredicate;
            internal void RemoveEntry()
            {
                // Entries are stored as JSON elements, so each one is read back as a ToolbarEntry
                // to compare ids. Every entry with the matching id is dropped before the panel is
                // saved.
                Owner.panel.Entries = Owner.panel.Entries.Where(EntryPredicate ??= new Func<JsonElement, bool>(IsNotEntry)).ToArray();
                Owner.Owner.Settings7.SavePanel(Owner.panel);
            }
            internal bool IsNotEntry(JsonElement element) => ExtensionJson.Read<ToolbarEntry>(element).Id != entry.Id;
        }
        sealed class EntryAddAction
        {
            public EntryChoice choice;
            public PanelActions Owner;
            internal void AppendEntry()
            {
                // The chosen entry is copied with a new id made of the UiStrings.aZW() prefix and
                // a freshly generated Guid, so adding the same choice twice yields distinct
                // entries. The panel is saved and adding mode is closed afterwards.
                Owner.panel.Entries = Owner.panel.Entries.Append(ExtensionJson.Value(choice.Entry with { Id = UiStrings.aZW() + FormatGuid(Guid.NewGuid(), UiStrings.CM()) })).ToArray();
                Owner.Owner.Settings7.SavePanel(Owner.panel);
                Owner.Owner.Settings7.toolbarSettingsAdding = false;
            }
        }
        sealed class FieldNodeFilter
        {
            public ExtensionTextState current;
            internal bool MatchesFieldRow(UiNode node) => node.Id == current.Field;
        }
        sealed class ActionDispatchState
        {
            public ViewContext context;
            public Func<ViewContext, bool> ContextPredicate;
            /// <summary>
            /// The live extension matches when any of its contexts has the same ViewId. The
            /// predicate is created on first use and cached.
            /// </summary>
            internal bool HasMatchingContext(ExtensionLive live) => live.Contexts.Any(ContextPredicate ??= new Func<ViewContext, bool>(MatchesViewId));
            internal bool MatchesViewId(ViewContext candidate) => candidate.ViewId == context.ViewId;
            internal bool MatchesSnapshotViewId(ViewSnapshot snapshot) => snapshot.ViewId == context.ViewId;
        }
        sealed class LiveExtensionContext
        {
            public ExtensionLive live;
        }
        sealed class ActionFilterContext
        {
            public ActionContribution action;
            public LiveExtensionContext Owner;
            public Func<ExtensionInstance, bool> InstancePredicate;
            internal bool MatchesActionInstance(ExtensionInstance instance) => instance.ExtensionId == Owner.live.Package.Manifest.Id && instance.TypeId == action.InstanceTypeId;
        }
        sealed partial class RenderContext
        {
            public ViewContext context;
            public HubController Settings8;
            public ExtensionLive live;
            public string key;
            public ExtensionFormState form;
            public string origin;
            public Predicate<ViewSnapshot> SnapshotPredicate;
            internal bool MatchesSnapshotView(ViewSnapshot snapshot) => snapshot.ViewId == context.ViewId;
            internal bool MatchesInstanceOf(string action) => Settings8.CanInvokeAction(live, action, context.InstanceId);
            internal void SubmitField(UiNode node) => Settings8.BeginExtensionText(key, node.Id, form, context, null);
            /// <summary>
            /// Returns the active edit buffer only when the current text edit belongs to this key
            /// and field. Otherwise, including when no edit is active, it returns null.
            /// </summary>
            internal TextEditBuffer GetTextBuffer(string field)
            {
                ExtensionTextState text = Settings8.extensionText;
                if (text is null || text.Key != key || text.Field != field)
                    return null;
                return text.Buffer;
            }
            internal void SubmitFormField(UiNode node, JsonElement value)
            {
                FormSubmission submission = new();
                submission.filter = this;
                // The form's state for the node is captured before the call, so the
                // acknowledgement later refers to what was submitted.
                submission.submitted = form.Capture(node);
                // The call count is recorded before invoking. A larger count afterwards shows that
                // this invocation queued a call.
                int count = Settings8.extensionCalls.Count;
                // The node's own instance id takes precedence over the context's. The view passed
                // along is the live extension's view with the same ViewId, or null when the
                // extension has no views or Array.Find finds none.
                Settings8.InvokeExtension(live, node.ActionId, node.InstanceId ?? context.InstanceId, value, origin, context.WorkspaceId, live.Views.Length == 0 ? null : Array.Find(live.Views, SnapshotPredicate ??= new Predicate<ViewSnapshot>(IsSameView)), null);
                // The acknowledgement is registered under Item4 of the newest call. When no call
                // was queued, nothing is registered.
                if (Settings8.extensionCalls.Count > count)
                    Settings8.extensionAcknowledgements[Settings8.extensionCalls[^1].Item4] = submission.Acknowledge;
            }
            internal bool IsSameView(ViewSnapshot snapshot) => snapshot.ViewId == context.ViewId;
        }
    }
}
