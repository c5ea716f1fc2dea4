/*
 * Builds one ordered toolbar from host default entries, extension contributions and a user
 * configuration for a single slot and owner. Validate checks static contribution data, and
 * ResolveCore runs the whole pass: it checks the configuration, adds defaults, adds enabled
 * contributions, settles replacement groups, applies user overrides, then sorts by placement,
 * order and insertion index. Resolve, ResolveEditable and FindConflicts all call ResolveCore. They
 * differ only in whether user-hidden entries are kept and whether entries or conflicts are
 * returned. IsEnabled and Identifier are checks used inside that pass.
 */
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;
/// <summary>Composes versioned host toolbar contributions without host-specific builtins or a shell dependency.</summary>
public static partial class ToolbarComposition {
	/// <summary>Toolbar placements supported by the v1 host contract.</summary>
	public static readonly string[] Placements = ["prefix", "settings", "primary", "trailing"];
	/// <summary>Context properties a static toolbar contribution may use for deterministic visibility conditions.</summary>
	public static readonly string[] ConditionProperties = ["ownerKind", "presentation", "widgetId"];

	/// <summary>Normalizes a replacement target, accepting the historical bare host identifier form.</summary>
	/// <param name="replaces">Raw replacement selector from a manifest or user configuration.</param>
	/// <returns>The canonical owner-scoped replacement selector, or null when no replacement was requested.</returns>
	public static string? NormalizeTargetId(string? replaces) {
		// Null, empty or whitespace selectors mean no replacement.
		if (string.IsNullOrWhiteSpace(replaces))
			return null;
		// Any selector with a slash is kept as given; a bare one is scoped to the host, so
		// "search" becomes "host/search".
		return replaces.Contains('/') ? replaces : $"host/{replaces}";
	}

	/// <summary>Validates static data from an extension before it can be registered.</summary>
	public static void Validate(ToolbarContribution contribution) {
		// Extension contributions get a 32-entry limit, while host defaults are checked against
		// 1024 in ResolveCore.
		Validate(contribution, 32);
	}
	private static void Validate(ToolbarContribution contribution, int limit) {
		Identifier(contribution.Id);
		Identifier(contribution.Slot);
		if (contribution.Entries.Length > limit) throw new InvalidDataException("toolbar_entry_limit");
		var entries = new HashSet<string>(StringComparer.Ordinal);
		var targets = new HashSet<string>(StringComparer.Ordinal);
		foreach (var entry in contribution.Entries) {
			Identifier(entry.Id);
			Identifier(entry.ActionId);
			if (!entries.Add(entry.Id)) throw new InvalidDataException("duplicate_toolbar_entry");
			if (!Placements.Contains(entry.Placement)) throw new InvalidDataException("invalid_toolbar_placement");
			if (entry.Replaces is not null) {
				// A selector may have one to three non-blank segments, each a valid identifier, so
				// "a//b" fails. Three segments cover extension entry ids of the form
				// extension/contribution/entry.
				var path = entry.Replaces.Split('/');
				if (path.Length is < 1 or > 3 || path.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("invalid_toolbar_replacement");
				foreach (var segment in path) Identifier(segment);
				var target = NormalizeTargetId(entry.Replaces)!;
				// Duplicates are found after normalization, so "search" and "host/search" in one
				// contribution collide.
				if (!targets.Add(target)) throw new InvalidDataException("duplicate_toolbar_replacement");
			}
			if (entry.Icon is not null && (entry.Icon.Kind is not ("builtin" or "asset") || string.IsNullOrWhiteSpace(entry.Icon.Id))) throw new InvalidDataException("invalid_toolbar_icon");
			if (entry.Arguments is { } arguments && arguments.ValueKind != JsonValueKind.Object) throw new InvalidDataException("invalid_toolbar_arguments");
			// At most eight conditions are allowed, each on a listed property and with a non-blank
			// value.
			if (entry.When is { Length: > 8 } || entry.When?.Any(c => !ConditionProperties.Contains(c.Property) || string.IsNullOrWhiteSpace(c.Value)) is true)
				throw new InvalidDataException("invalid_toolbar_condition");
		}
	}

	/// <summary>Resolves enabled contributions and user overrides into a deterministic, shell-independent action list.</summary>
	public static ResolvedToolbarEntry[] Resolve(ToolbarContext context, ToolbarEntry[] defaults,
		IEnumerable<RegisteredToolbar> contributions, ToolbarUserConfiguration? configuration)
		=> ResolveCore(context, defaults, contributions, configuration, false, out _);
	/// <summary>Resolves every applicable entry for editing, including user-hidden entries.</summary>
	public static ResolvedToolbarEntry[] ResolveEditable(ToolbarContext context, ToolbarEntry[] defaults,
		IEnumerable<RegisteredToolbar> contributions, ToolbarUserConfiguration? configuration)
		=> ResolveCore(context, defaults, contributions, configuration, true, out _);
	/// <summary>Reports hard same-placement replacement conflicts without choosing an owner implicitly.</summary>
	public static ToolbarConflict[] FindConflicts(ToolbarContext context, ToolbarEntry[] defaults,
		IEnumerable<RegisteredToolbar> contributions, ToolbarUserConfiguration? configuration) {
		// Conflicts come from the non-editing pass, so they match what Resolve would show.
		ResolveCore(context, defaults, contributions, configuration, false, out var conflicts);
		return conflicts;
	}

	private static ResolvedToolbarEntry[] ResolveCore(ToolbarContext context, ToolbarEntry[] defaults,
		IEnumerable<RegisteredToolbar> contributions, ToolbarUserConfiguration? configuration, bool includeHidden,
		out ToolbarConflict[] conflicts) {
		// A configuration saved for another slot or owner is rejected rather than applied.
		if (configuration is not null && (configuration.Slot != context.Slot || configuration.OwnerId != context.Owner.Id))
			throw new InvalidDataException("toolbar_configuration_target_mismatch");
		// The enabled and disabled lists must each be free of duplicates and must not share any
		// id.
		if (configuration is not null && (configuration.EnabledContributions.Distinct(StringComparer.Ordinal).Count() != configuration.EnabledContributions.Length ||
			configuration.DisabledContributions.Distinct(StringComparer.Ordinal).Count() != configuration.DisabledContributions.Length ||
			configuration.EnabledContributions.Intersect(configuration.DisabledContributions, StringComparer.Ordinal).Any()))
			throw new InvalidDataException("invalid_toolbar_contribution_override");
		// Defaults go through the same checks as extensions, wrapped as a contribution with id
		// "builtin".
		Validate(new("builtin", context.Slot, defaults, null, false), 1024);
		var entries = new List<ResolvedToolbarEntry>();
		// Defaults are added first under "host/{id}", which is the form NormalizeTargetId
		// produces, so they have the lowest insertion indexes and can be replaced.
		foreach (var entry in defaults)
			Add(entry, $"host/{entry.Id}", null);
		var seen = new HashSet<string>(StringComparer.Ordinal);
		// Ordinal sorting by extension id, then contribution id, makes insertion indexes
		// independent of the caller's enumeration order. Contributions for other slots are skipped
		// before validation.
		foreach (var toolbar in contributions.OrderBy(c => c.ExtensionId, StringComparer.Ordinal).ThenBy(c => c.Definition.Id, StringComparer.Ordinal)) {
			var contribution = toolbar.Definition;
			if (contribution.Slot != context.Slot) continue;
			Validate(contribution);
			Identifier(toolbar.ExtensionId);
			var localId = $"{toolbar.ExtensionId}/{contribution.Id}";
			// The duplicate check runs before the enablement check, so a duplicate throws even
			// when it is disabled.
			if (!seen.Add(localId)) throw new InvalidDataException("duplicate_toolbar_contribution");
			if (!IsEnabled(context, toolbar, configuration)) continue;
			foreach (var entry in contribution.Entries) Add(entry, $"{localId}/{entry.Id}", toolbar.ExtensionId);
		}
		var overrides = new Dictionary<string, ToolbarEntryOverride>(StringComparer.Ordinal);
		// Overrides are keyed by resolved entry id, and a placement in an override must be one of
		// the supported placements.
		foreach (var item in configuration?.Entries ?? []) {
			if (!overrides.TryAdd(item.Id, item)) throw new InvalidDataException("duplicate_toolbar_override");
			if (item.Placement is { } placement && Array.IndexOf(Placements, placement) < 0) throw new InvalidDataException("invalid_toolbar_placement");
		}
		var entryIndex = entries.Select((e, i) => (e.Id, i)).ToDictionary(p => p.Id, p => p.i, StringComparer.Ordinal);
		var entryById = entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
		var suppressedIds = new HashSet<string>(StringComparer.Ordinal);
		var replacedDefaults = new Dictionary<string, ResolvedToolbarEntry>(StringComparer.Ordinal);
		var found = new List<ToolbarConflict>();
		// Only replacements whose target was actually added (it passed its conditions) are
		// grouped. The target may be a default or another extension's entry.
		foreach (var group in entries.Where(e => e.Replaces is not null && entryById.ContainsKey(e.Replaces!)).GroupBy(e => e.Replaces!, StringComparer.Ordinal)) {
			var target = group.Key;
			// Candidates the user hid are dropped before a winner is picked, and a group with none
			// left changes nothing.
			var candidates = group.Where(e => { var ov = overrides.GetValueOrDefault(e.Id); return ov is null || ov.Hidden != true; }).ToArray();
			if (candidates.Length == 0) continue;
			// The winner is chosen by preference first, then by the override Order (no override
			// counts as int.MaxValue), then by insertion index. With equal preference and no
			// overrides, the entry from the ordinally earlier extension wins.
			var ordered = candidates.OrderByDescending(e => IsPreferredReplacement(context, overrides, e)).ThenBy(e => overrides.GetValueOrDefault(e.Id)?.Order ?? int.MaxValue).ThenBy(e => entryIndex[e.Id]).ToArray();
			var winner = ordered[0];
			if (ordered.Length > 1) {
				// A conflict is recorded only when two or more candidates remain, and the losers
				// are suppressed even in editing mode.
				found.Add(new(target, winner.Id, ordered.Skip(1).Select(e => e.Id).ToArray()));
				foreach (var loser in ordered.Skip(1)) suppressedIds.Add(loser.Id);
			}
			// The target is hidden unless its override sets Hidden to exactly false. A missing
			// override gives null, which is not false, so the target is suppressed. In editing
			// mode the target stays visible.
			if (!includeHidden && overrides.GetValueOrDefault(target)?.Hidden != false) {
				suppressedIds.Add(target);
				// Remembering the replaced entry lets the winner take over its position.
				replacedDefaults[winner.Id] = entryById[target];
			}
		}
		conflicts = found.ToArray();
		return entries.Select((entry, index) => {
			var ov = overrides.GetValueOrDefault(entry.Id);
			// A winner takes the replaced entry's insertion index, so it sorts where that entry
			// stood.
			var originalIndex = replacedDefaults.TryGetValue(entry.Id, out var originalDefault) ? entryIndex[originalDefault.Id] : index;
			// A winner placed "primary" inherits the replaced entry's placement, while any other
			// placement is kept as declared.
			var originalPlacement = replacedDefaults.TryGetValue(entry.Id, out var defaultItem) && entry.Placement == "primary" ? defaultItem.Placement : entry.Placement;
			// A user placement beats the derived one, and without an override Order the entry
			// sorts by its index.
			return (entry: entry with { Placement = ov?.Placement ?? originalPlacement }, index: originalIndex, ov, order: ov?.Order ?? originalIndex);
		}).Where(item => !suppressedIds.Contains(item.entry.Id) && (includeHidden || item.ov?.Hidden != true))
			.OrderBy(item => Array.IndexOf(Placements, item.entry.Placement)).ThenBy(item => item.order).ThenBy(item => item.index).Select(item => item.entry).ToArray();

		void Add(ToolbarEntry entry, string id, string? extension) {
			// Entries failing any condition are never added, so they get no index and cannot serve
			// as replacement targets.
			if (entry.When is not null && !entry.When.All(Matches)) return;
			// Without its own target, an entry acts on the context owner. Arguments are cloned, or
			// empty when absent.
			entries.Add(new(id, entry.ActionId, entry.Target ?? context.Owner, entry.Arguments?.Clone() ?? ExtensionJson.Empty,
				entry.Icon, entry.Placement, entry.ExposeWhenChecked, extension) { Replaces = NormalizeTargetId(entry.Replaces) });
		}
		// Properties other than ownerKind and presentation, including widgetId, are looked up in
		// the context property map.
		bool Matches(ToolbarCondition condition) => condition.Property switch {
			"ownerKind" => context.Owner.Kind == condition.Value,
			"presentation" => context.Presentation == condition.Value,
			_ => context.Properties.TryGetValue(condition.Property, out var value) && value == condition.Value
		};
	}

	/// <summary>Decides whether a contribution is enabled by static data, properties, and user configuration.</summary>
	public static bool IsEnabled(ToolbarContext context, RegisteredToolbar toolbar, ToolbarUserConfiguration? configuration) {
		var contribution = toolbar.Definition;
		if (contribution.Slot != context.Slot) return false;
		// The contribution counts as a widget match only when both the context's widgetId and its
		// extensionId match this toolbar.
		bool widget = contribution.WidgetId is not null && context.Properties.TryGetValue("widgetId", out var widgetId)
			&& widgetId == contribution.WidgetId && context.Properties.TryGetValue("extensionId", out var ownerId) && ownerId == toolbar.ExtensionId;
		if (contribution.WidgetId is not null && !widget) return false;
		var localId = $"{toolbar.ExtensionId}/{contribution.Id}";
		// Disabling wins over enabling because it is checked first.
		if (configuration?.DisabledContributions.Contains(localId) == true) return false;
		if (configuration?.EnabledContributions.Contains(localId) == true) return true;
		// Without a configuration entry, only a matching widget contribution that is enabled by
		// default shows. A contribution with no WidgetId appears only when the user enabled it.
		return widget && contribution.DefaultEnabled;
	}
	private static void Identifier(string? value) {
		// Identifiers must be 1 to 160 characters of ASCII letters, digits, '-', '.' or '_'.
		// Because a slash is excluded, no identifier can add segments to the composed ids.
		if (string.IsNullOrWhiteSpace(value) || value.Length > 160 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
			throw new InvalidDataException("invalid_toolbar_identifier");
	}
}
