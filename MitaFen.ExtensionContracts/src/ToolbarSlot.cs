/*
 * Immutable records that describe toolbar slots, the contributions that fill them, per-owner user
 * overrides, the render context and the resolved entries, shaped for System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record ToolbarSlotDescriptor(
    string Id,
    string[] OwnerKinds,
    string[] Presentations);

public sealed record ToolbarContribution(
    string Id,
    string Slot,
    ToolbarEntry[] Entries,
    string? WidgetId = null,
    bool DefaultEnabled = false);

public sealed record ToolbarEntryOverride(
    string Id,
    bool? Hidden = null,
    int? Order = null,
    string? Placement = null);

public sealed record ToolbarUserConfiguration(
    string Slot,
    string OwnerId,
    ToolbarEntryOverride[] Entries,
    string[] EnabledContributions) {
    /// <summary>
    /// Declared outside the positional parameters, so it can only be set through an initializer and
    /// is an empty array rather than null when omitted.
    /// </summary>
    public string[] DisabledContributions { get; init; } = [];
}

public sealed record ToolbarContext(
    HostTarget Owner,
    string Slot,
    string? Presentation,
    IReadOnlyDictionary<string, string> Properties);

public sealed record ResolvedToolbarEntry(
    string Id,
    string ActionId,
    HostTarget Target,
    JsonElement Arguments,
    IconReference Icon,
    string Placement,
    bool ExposeWhenChecked,
    string? ExtensionId = null) {
    /// <summary>
    /// When Replaces is null, serialized JSON leaves the property out entirely instead of writing
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Replaces { get; init; }
}
