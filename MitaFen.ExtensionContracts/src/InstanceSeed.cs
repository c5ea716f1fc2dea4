/*
 * Immutable records for creating or duplicating an instance, for seed JSON, and for the context an
 * instance receives with its versioned state.
 */
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

public sealed record CreateInstanceRequest(Guid InstanceId, string TypeId, string? Name);
public sealed record DuplicateInstanceRequest(Guid SourceInstanceId, Guid InstanceId, string Name);
public sealed record InstanceSeed(JsonElement Data);

public sealed record InstanceContext(
    Guid InstanceId,
    string TypeId,
    VersionedData State)
{
    /// <summary>
    /// A null Name is left out of the serialized JSON instead of being written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }
}
