/*
 * Immutable records describing what a manifest contributes: instance types, management pages,
 * features and each feature's enabled state, with the optional members settable only during
 * initialization.
 */
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record InstanceTypeContribution(
    string Id,
    string TitleKey,
    bool SupportsMultipleInstances = true)
{
    public string? FeatureId { get; init; }
}

public sealed record ManagementPageContribution(
    string Id,
    string TitleKey,
    string InitialView)
{
    /// <summary>
    /// Each of these three optional page fields is left out of the JSON output when null, instead
    /// of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InstanceTypeId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Surfaces { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Purpose { get; init; }
}

public sealed record FeatureContribution(string Id, string TitleKey);

public sealed record FeatureState(string Id, bool Enabled);
