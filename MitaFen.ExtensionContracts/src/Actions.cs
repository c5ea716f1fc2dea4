/*
 * Immutable records for extension actions: per-action state, revisioned snapshots of that state,
 * invocation requests carrying JSON parameters and revision counters, and a success-or-error
 * result.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record ActionState(
    string ActionId,
    Guid? InstanceId,
    bool Enabled = true,
    bool Checked = false,
    bool Busy = false,
    string? DisabledReason = null);

public sealed record ActionStateSnapshot(long Revision, ActionState[] Actions);

public sealed record ActionInvocation(
    Guid RequestId,
    Guid ActivationId,
    string ActionId,
    Guid? InstanceId,
    Guid WorkspaceId,
    JsonElement Parameters,
    string Origin = "widget",
    Guid? ViewId = null,
    long ViewRevision = 0,
    long ActionStateRevision = 0,
    long ContextRevision = 0)
{
    /// <summary>
    /// When serialized with System.Text.Json, a null Source is left out of the output instead of
    /// being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ActionOriginContext? Source { get; init; }
}

public sealed record ActionResult(bool Success, string? Error = null);
