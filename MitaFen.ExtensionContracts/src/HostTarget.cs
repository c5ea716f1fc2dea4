namespace MitaFen.ExtensionContracts;

/// <summary>
/// What a host action, setting or toolbar entry applies to: Kind names the sort of target, Id
/// the target itself, and WorkspaceId the workspace it lives in, where it has one.
/// </summary>
public sealed record HostTarget(string Kind, string? Id, Guid? WorkspaceId);
