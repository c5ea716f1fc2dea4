/*
 * Builds, validates and stores the toolbar setup for each owner and slot, and manages the floating
 * toolbar panels kept in the active workspace. QueryToolbar gathers the host defaults, the
 * registered extension toolbars and the user's stored overrides, and passes them to
 * ToolbarComposition.Resolve. SaveToolbarConfiguration and SavePanel check their input against
 * that data, then replace the matching entry in Active. Every method that changes Active then
 * calls RefreshToolbarPaint and then TrySaveProject, so open toolbars are redrawn before the
 * project is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Host entries get the plain action state. An extension entry stays enabled only if its
    /// extension is live, the action is in the host catalog, and the action's permission is both
    /// granted to the package and declared by its manifest as required or optional. Otherwise it is
    /// disabled with a reason.
    /// </summary>
    HostActionState ResolveEntryState(ResolvedToolbarEntry entry)
    {
        var request = GetActionState(entry.ActionId, entry.Target, entry.ExtensionId, true);
        if (entry.ExtensionId is null) return request;
        var live = extensionSnapshot.Live.FirstOrDefault(instance => instance.Package.Manifest.Id == entry.ExtensionId);
        var descriptor = HostCatalog.FindAction(entry.ActionId);
        var status = extensionSnapshot.Management.Packages.FirstOrDefault(status => status.Id == entry.ExtensionId);
        return live is not null && descriptor is not null && status?.GrantedCapabilities.Contains(descriptor.Permission) == true &&
            live.Package.Manifest.Capabilities.Required.Concat(live.Package.Manifest.Capabilities.Optional).Contains(descriptor.Permission)
            ? request
            : request with { Enabled = false, Reason = S._("Permission is unavailable.") };
    }
    /// <summary>
    /// A widget target id is used first, and the context's ComponentId property only when the
    /// target is not a parseable widget. The id is returned only if the management snapshot lists
    /// an instance with that id owned by the live extension, so an id that belongs to another
    /// extension gives null.
    /// </summary>
    Guid? ResolveOwnerId(ToolbarContext context, ResolvedToolbarEntry entry, ExtensionLive? live, ActionContribution action)
    {
        var directId = entry.Target.Kind == HostTargetKinds.Widget && Guid.TryParse(entry.Target.Id, out var parsed) ? parsed : (Guid?)null;
        var componentId = context.Properties.TryGetValue(ExtensionToolbarProperties.ComponentId, out var value) && Guid.TryParse(value, out var parsedComponentId)
            ? parsedComponentId : (Guid?)null;
        var id = directId ?? componentId;
        return id is { } componentIdValue && extensionSnapshot.Management.Instances.Any(instance =>
            instance.ExtensionId == live!.Package.Manifest.Id && instance.Id == componentIdValue)
            ? componentIdValue : null;
    }
    /// <summary>
    /// Each call rebuilds the defaults and copies the registered toolbars, so the snapshot reflects
    /// the current state and no earlier result is reused.
    /// </summary>
    internal ToolbarSnapshot QueryToolbar(string owner, string? slot = null)
    {
        var context = CreateToolbarContext(owner, slot);
        if (!GetToolbarSlots(owner).Any(value => value.Id == context.Slot)) throw new InvalidDataException(S._("Select a registered toolbar slot."));
        // The three host groups become entries placed as "primary", "settings" and "trailing", in
        // that order.
        var groups = context.Slot == ExtensionToolbarSlots.Hand ? CreateWristToolbarEntries()
            : owner == MitaFenContract.DesktopToolbarOwner ? BuildToolbarButtons(false)
            : ResolvePanel(owner) is { } panel ? BuildToolbarSections(owner, panel, BuildToolbarItems(panel), false)
            : throw new InvalidDataException(S._("The toolbar owner is not available."));
        // For a widget panel in the overflow slot, the panel's own stored entries are the
        // defaults. Otherwise the host groups are followed by the entries of any floating panels
        // attached to this owner and slot.
        var defaults = context.Slot == MitaFenContract.OverflowWorkspaceToolbarSlot && ResolvePanel(owner) is WidgetView view
            ? GetPanelEntries(view.Definition.Id)
            : groups.Item1.Select(item => CreateToolbarEntry(item, "primary", context))
                .Concat(groups.Item2.Select(item => CreateToolbarEntry(item, "settings", context)))
                .Concat(groups.Item3.Select(item => CreateToolbarEntry(item, "trailing", context)))
                .Concat(CollectPanelEntries(owner, context.Slot)).ToArray();
        // The with expression copies each registered toolbar record, so the snapshot's list is
        // separate from the registry's.
        var live = GetRegisteredToolbars().Select(static toolbar => toolbar with { }).ToArray();
        var configuration = FindUserToolbarConfiguration(context);
        return new(context, defaults, live, configuration,
            MitaFen.Extensions.ToolbarComposition.Resolve(context, defaults, live, configuration));
    }
    /// <summary>
    /// The configuration is checked against a fresh query for its slot before anything is stored.
    /// </summary>
    internal void SaveToolbarConfiguration(string owner, MitaFen.ExtensionContracts.ToolbarUserConfiguration configuration)
    {
        var query = QueryToolbar(owner, configuration.Slot);
        if (configuration.OwnerId != query.Context.Owner.Id) throw new InvalidDataException(S._("Toolbar configuration owner no longer matches the surface."));
        // A contribution counts as available when it is enabled, or when no other enabled
        // contribution claims its slot.
        bool Enabled(RegisteredToolbar toolbar) => MitaFen.Extensions.ToolbarComposition.IsEnabled(query.Context, toolbar, query.Configured);
        static string Key(RegisteredToolbar toolbar) => toolbar.ExtensionId + "/" + toolbar.Definition.Id;
        // For example, if contributions A and B share a slot and only A is enabled, B is dropped.
        // If neither is enabled, both stay available.
        var available = query.Contributions.Where(toolbar => Enabled(toolbar)
            || !query.Contributions.Any(other => Enabled(other) && Key(other) != Key(toolbar) && other.Definition.Slot == toolbar.Definition.Slot)).ToArray();
        // Overrides name the resolved ids the composition matches them by: host/<id> for a default
        // and <extension>/<toolbar>/<entry> for a contribution. Ids from the stored configuration
        // stay valid, so overrides that name contributions which have since gone can be saved again.
        var knownEntries = query.Defaults.Select(static entry => MitaFen.Extensions.ToolbarComposition.NormalizeTargetId(entry.Id)!).Concat(available.SelectMany(static toolbar => toolbar.Definition.Entries.Select(entry => Key(toolbar) + "/" + entry.Id)))
            .Concat(query.Configured?.Entries.Select(static entry => entry.Id) ?? []).ToHashSet(StringComparer.Ordinal);
        var knownContributions = available.Select(Key).Concat(query.Configured?.EnabledContributions ?? [])
            .Concat(query.Configured?.DisabledContributions ?? []).ToHashSet(StringComparer.Ordinal);
        // Caps at 512 entry overrides and 256 enabled plus disabled contribution ids. Any id
        // outside the known sets rejects the whole configuration.
        if (configuration.Entries.Length > 512 || configuration.EnabledContributions.Length + configuration.DisabledContributions.Length > 256
            || configuration.Entries.Any(value => !knownEntries.Contains(value.Id)) || configuration.EnabledContributions.Any(value => !knownContributions.Contains(value))
            || configuration.DisabledContributions.Any(value => !knownContributions.Contains(value))) throw new InvalidDataException(S._("Toolbar customization references an unregistered contribution or entry."));
        // The result is discarded. The call runs before Active is changed, so if it throws,
        // nothing is stored or repainted.
        MitaFen.Extensions.ToolbarComposition.Resolve(query.Context, query.Defaults, query.Contributions, configuration);
        var ownerId = GetToolbarOwnerId(query.Context);
        // Replaces any earlier configuration with the same slot and owner id instead of adding a
        // second one.
        Active.ToolbarConfigurations.RemoveAll(value => value.Slot == configuration.Slot && value.OwnerId == ownerId);
        Active.ToolbarConfigurations.Add(new()
        {
            Slot = configuration.Slot, OwnerId = ownerId,
            Entries = configuration.Entries.Select(static value => new WorkspaceToolbarEntryOverride(value.Id, value.Hidden, value.Order, value.Placement)).ToList(),
            EnabledContributions = configuration.EnabledContributions.ToList(), DisabledContributions = configuration.DisabledContributions.ToList()
        });
        RefreshToolbarPaint();
        TrySaveProject();
    }
    internal void RemoveToolbarConfiguration(string owner, string? slot = null)
    {
        // The owner id comes from the context, and the scope match is done by
        // RemoveConfigurationContext.MatchesScope.
        var context = CreateToolbarContext(owner, slot);
        // Only this owner's configuration for the slot is removed; other owners keep theirs.
        Active.ToolbarConfigurations.RemoveAll(new RemoveConfigurationContext { context = context }.MatchesScope);
        RefreshToolbarPaint();
        TrySaveProject();
    }
    /// <summary>
    /// Invalidates every toolbar so it is rebuilt on the next paint. It is called after each change
    /// to toolbar panels or configurations.
    /// </summary>
    void RefreshToolbarPaint()
    {
        toolbarConfigurationRevision++;
        workspaceToolbar.Painted = MitaFenContract.Pid();
        workspaceToolbar.Settings.ClearScope();
        handWristToolbarPainted = MitaFenContract.Pid();
        // These counters are reset together with the paint marks.
        nextAccessories = nextUi = 0;
        // The widget and content window keys plus the fixed owners may resolve to the same panel
        // state. Distinct makes each one marked once, and names with no panel are dropped by
        // OfType.
        foreach (var view in widgetViews.Keys.Concat(contentWindows.Keys).Concat((string[])
            [MitaFenContract.DesktopToolbarOwner, MitaFenContract.HandToolbarOwner, MitaFenContract.WindowChromeToolbarOwner,
             MitaFenContract.SettingsWindowChromeToolbarOwner, MitaFenContract.RadialMenuToolbarOwner, MitaFenContract.SettingsWindowTarget,
             ExtensionHostActionCatalog.CatalogTarget]).Select(ResolvePanel).OfType<PanelState>().Distinct())
        {
            view.Toolbar.Painted = MitaFenContract.Pid();
            view.Toolbar.Settings.ClearScope();
            view.Dirty = true;
        }
    }
    /// <summary>
    /// Each stored entry is kept as JSON and parsed into a ToolbarEntry on every call.
    /// </summary>
    IEnumerable<ToolbarEntry> CollectPanelEntries(string target, string slot)
        => Active.ToolbarPanels.Where(panel => panel.AttachedTo == target && panel.Slot == slot)
            .SelectMany(panel => panel.Entries.Select(ExtensionJson.Read<ToolbarEntry>));
    /// <summary>
    /// Builds a key from the overflow slot, the id as 32 hex digits without dashes, and the value.
    /// </summary>
    static string BuildCacheKey(Guid id, string value)
    {
        var id16 = id.ToString("N");
        var readable = MitaFenContract.OverflowWorkspaceToolbarSlot + ":" + id16 + ":" + value;
        // When the readable form exceeds 160 characters, the value is replaced by the 64-digit hex
        // SHA-256 of its UTF-8 bytes. For example, a 200-character value gives the slot, two
        // colons, 32 id digits and 64 hash digits.
        return readable.Length <= 160 ? readable :
            MitaFenContract.OverflowWorkspaceToolbarSlot + ":" + id16 + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    }
    /// <summary>
    /// The JSON round trip returns copies, so callers cannot change Active.ToolbarPanels through
    /// the result.
    /// </summary>
    internal MitaFen.Core.WorkspaceToolbarPanel[] ExportPanels() => JsonSerializer.Deserialize<MitaFen.Core.WorkspaceToolbarPanel[]>(
        JsonSerializer.Serialize(Active.ToolbarPanels))!;
    internal void SavePanel(MitaFen.Core.WorkspaceToolbarPanel value)
    {
        // The id must be non-empty, and the name must be 1 to 128 characters with no control
        // characters. A panel may be unattached, attached to the desktop toolbar, or attached to
        // an owner that resolves to a panel.
        if (value.Id == Guid.Empty || string.IsNullOrWhiteSpace(value.Name)
            || value.Name.Length > 128
            || value.Name.Any(char.IsControl) || value.AttachedTo is { } attachedTo && attachedTo != MitaFenContract.DesktopToolbarOwner
            && ResolvePanel(attachedTo) is null) throw new InvalidDataException(S._("The floating toolbar panel is invalid."));
        // A panel id that already belongs to a widget of another kind is refused, so the two
        // cannot share one window target.
        if (widgetViews.TryGetValue(MitaFen.Core.WindowTarget.Widget(value.Id), out var widget) && widget.Definition.Kind != WidgetKinds.Toolbar)
            throw new InvalidDataException(S._("The floating toolbar identifier is already bound to another component."));
        var entries = value.Entries.Select(ExtensionJson.Read<ToolbarEntry>).ToArray();
        MitaFen.Extensions.ToolbarComposition.Validate(new ToolbarContribution(MitaFenContract.OverflowWorkspaceToolbarSlot,
            MitaFenContract.OverflowWorkspaceToolbarSlot, entries));
        // An empty slot is allowed, and any other slot must be registered.
        if (value.Slot.Length > 0 && !ToolbarSlots.Any(slot => slot.Id == value.Slot)) throw new InvalidDataException(S._("Select a registered toolbar slot."));
        foreach (var entry in entries)
        {
            if (entry.Icon is { Kind: IconKinds.System } icon && !IconRenderer.SemanticIcons.Contains(icon.Id))
                throw new InvalidDataException(S._("A floating toolbar button uses an unknown semantic icon."));
            // A built-in action must exist in the catalog, accept the entry's target kind when a
            // target is given, and have arguments that fit its schema. Missing arguments are
            // checked as the empty value.
            if (entry.ActionId.StartsWith(ExtensionHostActionCatalog.BuiltInPrefix, StringComparison.Ordinal))
            {
                var builtIn = HostCatalog.FindAction(entry.ActionId) ?? throw new InvalidDataException(S._("A floating toolbar button uses an unknown action."));
                if (entry.Target is { } builtInTarget && !builtIn.TargetKinds.Contains(builtInTarget.Kind))
                    throw new InvalidDataException(S._("A floating toolbar button uses an incompatible target."));
                MitaFen.Extensions.ExtensionArgumentSchema.Validate(builtIn.ParameterSchema, entry.Arguments ?? ExtensionJson.Empty);
            }
            // Any other action must start with the manifest id of a live extension followed by the
            // value of UiStrings.Bv().
            if (!entry.ActionId.StartsWith(ExtensionHostActionCatalog.BuiltInPrefix, StringComparison.Ordinal)
                && !extensionSnapshot.Live.Any(instance => entry.ActionId.StartsWith(instance.Package.Manifest.Id + Localization.UiStrings.Bv(), StringComparison.Ordinal)))
            {
                // If none matches, the action is still accepted when another panel already stores
                // an entry with the same action id. The panel being replaced does not count.
                if (!Active.ToolbarPanels.Where(panel => panel.Id != value.Id).SelectMany(panel => panel.Entries.Select(ExtensionJson.Read<ToolbarEntry>)).Any(stored => stored.ActionId == entry.ActionId))
                    throw new InvalidDataException(S._("A floating toolbar button uses an unknown action."));
            }
        }
        // The limit applies only to new panels, so an existing panel can still be replaced when 32
        // already exist.
        if (!Active.ToolbarPanels.Any(panel => panel.Id == value.Id) && Active.ToolbarPanels.Count >= 32) throw new InvalidDataException(S._("A workspace can contain at most 32 floating toolbar panels."));
        // The round trip stores a copy that does not share state with the caller's object.
        var stored = JsonSerializer.Deserialize<WorkspaceToolbarPanel>(JsonSerializer.Serialize(value));
        Active.ToolbarPanels.RemoveAll(panel => panel.Id == value.Id);
        Active.ToolbarPanels.Add(stored!);
        SyncWidgetViews([.. widgetViews.Values.Select(static view => view.Definition)]);
        RefreshToolbarPaint();
        TrySaveProject();
    }
    /// <summary>
    /// Removes the panel and everything keyed to its widget target: its toolbar configurations, its
    /// placements and layouts in the project and workspace, and its docks.
    /// </summary>
    internal void RemovePanel(Guid id)
    {
        if (!Active.ToolbarPanels.Any(panel => panel.Id == id)) throw new InvalidDataException(S._("The floating toolbar panel does not exist."));
        Active.ToolbarPanels.RemoveAll(panel => panel.Id == id);
        Active.ToolbarConfigurations.RemoveAll(configuration => configuration.OwnerId == MitaFen.Core.WindowTarget.Widget(id));
        var key = MitaFen.Core.WindowTarget.Widget(id);
        Project.WidgetPlacements.Remove(id); Project.WidgetLayouts.Remove(id); panelDocks.Remove(key);
        var workspace = Active.Widgets;
        if (workspace is not null)
        {
            workspace.Placements.Remove(id); workspace.Layouts.Remove(id);
            // Docks whose parent is this panel are removed as well. Keys are collected into an
            // array first, so the dictionary is not changed while it is being enumerated.
            foreach (var dock in workspace.Docks.Where(pair => pair.Key == key || pair.Value.Parent == key).Select(static pair => pair.Key).ToArray()) workspace.Docks.Remove(dock);
        }
        SyncWidgetViews([.. widgetViews.Values.Select(static view => view.Definition)]);
        SavePanelDocks(false); RefreshToolbarPaint(); TrySaveProject();
    }
    /// <summary>
    /// Only unattached panels become widgets. Attached panels are merged into their owner's toolbar
    /// by CollectPanelEntries.
    /// </summary>
    internal IEnumerable<WidgetDefinition> GetPanelWidgets() => Active.ToolbarPanels.Where(static p => p.AttachedTo is null).Select(ToolbarDefinition);
    /// <summary>
    /// Single throws unless exactly one panel has the id.
    /// </summary>
    ToolbarEntry[] GetPanelEntries(Guid id) => [.. Active.ToolbarPanels.Single(panel => panel.Id == id).Entries
        .Select(ExtensionJson.Read<ToolbarEntry>)];
    /// <summary>
    /// Resolves a floating panel widget in the overflow slot, applying registered toolbars and user
    /// overrides to its stored entries. Results that CreateToolbarItem turns into null are dropped.
    /// </summary>
    ToolbarItem[] ResolveWidgetEntries(WidgetView view)
    {
        var context = CreateToolbarContext(MitaFen.Core.WindowTarget.Widget(view.Definition.Id), MitaFenContract.OverflowWorkspaceToolbarSlot);
        return MitaFen.Extensions.ToolbarComposition.Resolve(context, GetPanelEntries(view.Definition.Id), GetRegisteredToolbars(), FindUserToolbarConfiguration(context))
            .Select(value => CreateToolbarItem(context, value)).OfType<ToolbarItem>().ToArray();
    }
}
