/*
 * Immutable record types for reading and writing host settings and for describing toolbar entries,
 * serialized with System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

/// <summary>
/// Each setting keeps its configured and effective JSON values in separate fields, and Reason
/// defaults to null when not given.
/// </summary>
public sealed record HostSettingValue(string Key, JsonElement Configured,
    JsonElement Effective, string Source, bool Writable, string? Reason = null);
public sealed record HostSettingsSnapshot(
    HostTarget Target,
    string Revision,
    HostSettingValue[] Values);
public sealed record HostSettingsQuery(
    HostTarget Target,
    string[]? Keys = null);
public sealed record HostSettingChange(string Key, JsonElement Value);
public sealed record HostSettingsWrite(
    HostTarget Target,
    string ExpectedRevision,
    HostSettingChange[] Changes);

public sealed record ToolbarCondition(string Property, string Value);
public sealed record ToolbarEntry(
    string Id,
    string ActionId,
    string Placement = "primary",
    HostTarget? Target = null,
    JsonElement? Arguments = null,
    IconReference? Icon = null,
    ToolbarCondition[]? When = null,
    bool ExposeWhenChecked = false)
{
    /// <summary>
    /// When this property is null, serialization leaves it out entirely instead of writing a null
    /// value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Replaces { get; init; }
}
