/*
 * Holds one owner's toolbar settings for a slot: per-entry overrides plus contributions switched
 * on or off. Override fields left null carry no value.
 */
using System.Collections.Generic;

namespace MitaFen.Core;

public sealed class WorkspaceToolbarConfiguration
{
    public string Slot { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public List<WorkspaceToolbarEntryOverride> Entries { get; set; } = [];
    public List<string> EnabledContributions { get; set; } = [];
    public List<string> DisabledContributions { get; set; } = [];
}

public sealed record WorkspaceToolbarEntryOverride(string Id, bool? Hidden = null, int? Order = null, string? Placement = null);
