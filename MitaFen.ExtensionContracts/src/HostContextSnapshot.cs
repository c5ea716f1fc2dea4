namespace MitaFen.ExtensionContracts;

/// <summary>Snapshot of the host runtime context and its views.</summary>
public sealed record HostContextSnapshot(bool RuntimeAvailable, HostRuntimeContext? Runtime, HostViewContext[]? Views);
