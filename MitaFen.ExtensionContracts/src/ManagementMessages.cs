/*
 * Immutable message records for management views (view context, action invocations, instance
 * deletion, versioned state writes, save results), serialized with System.Text.Json.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record ManagementViewContext(
    Guid ViewId,
    Guid ActivationId,
    string ContributionId,
    long ContextRevision,
    int Width,
    int Height,
    bool Visible,
    string Language = "zh-CN",
    double FontScale = 1)
{
    /// <summary>
    /// Left out of the serialized JSON when null, here and for Surface below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? InstanceId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Surface { get; init; }
}

public sealed record ManagementActionInvocation(
    Guid RequestId,
    Guid ActivationId,
    Guid ViewId,
    long ContextRevision,
    long ViewRevision,
    long ActionStateRevision,
    string ActionId,
    Guid? InstanceId,
    JsonElement Parameters);

public sealed record InstanceDeleted(Guid InstanceId);

public sealed record StateWrite(
    string Scope,
    Guid? InstanceId,
    int DataVersion,
    long ExpectedRevision,
    JsonElement Data);

/// <summary>
/// Error defaults to null when not supplied.
/// </summary>
public sealed record SaveResult(bool Saved, long Revision, string? Error = null);
