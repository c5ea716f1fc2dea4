/*
 * Request and result records for host capability calls, with parameters and returned data kept as
 * raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record CapabilityRequest(string Capability, JsonElement Parameters);

public sealed record CapabilityResult(
    bool Available,
    JsonElement Data,
    string? Error = null)
{
    /// <summary>
    /// Left out of serialized output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostFailure? Failure { get; init; }
}
