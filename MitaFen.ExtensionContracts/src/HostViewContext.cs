namespace MitaFen.ExtensionContracts;

/// <summary>Combined host-visible view identity and immediate interaction state.</summary>
public sealed record HostViewContext(ViewContext View, ViewHostState State);
