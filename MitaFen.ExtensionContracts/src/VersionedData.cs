/*
 * Wraps raw JSON with a data version and revision, and carries that global state in an extension's
 * startup record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record VersionedData(
    int DataVersion,
    long Revision,
    JsonElement Data);

public sealed record ExtensionBootstrap(
    string ExtensionId,
    Guid ActivationId,
    string ApiVersion,
    string[] GrantedCapabilities,
    VersionedData Global)
{
    /// <summary>
    /// Features is left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FeatureState[]? Features { get; init; }
}
