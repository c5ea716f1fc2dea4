using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public static partial class ToolbarComposition {
	/// <summary>
	/// A replacement the user pinned, by an override that explicitly sets Hidden to false, ranks
	/// before the others; nothing else is preferred, so the owner is never chosen implicitly.
	/// </summary>
	private static bool IsPreferredReplacement(ToolbarContext context, Dictionary<string, ToolbarEntryOverride> overrides, ResolvedToolbarEntry entry)
		=> overrides.TryGetValue(entry.Id, out var pinned) && pinned.Hidden == false;
}
