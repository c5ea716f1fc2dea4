using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

/// <summary>One loaded generic extension definition paired with its supervised worker.</summary>
public sealed record ExtensionLive(
    ExtensionPackage Package,
    string State,
    string? Error,
    Guid Activation,
    ViewContext[] Contexts,
    ViewSnapshot[] Views,
    ActionStateSnapshot Actions)
{
    /// <summary>Final managed handlers for route-instance-dependent context-menu contexts.</summary>
    public ManagementViewContext[] ManagementContexts { get; init; } = [];

    /// <summary>Manifest features disabled by host configuration.</summary>
    public string[] DisabledFeatures { get; init; } = [];

    /// <summary>True when the feature is allowed at runtime.</summary>
    public bool Enabled(string kind, string id) =>
        !DisabledFeatures.Contains(Package.Feature(kind, id), StringComparer.Ordinal);
}

/// <summary>One versioned generic-platform export.</summary>
public sealed record ExtensionSnapshot(
    long Revision,
    long StructureRevision,
    ExtensionLive[] Live,
    ExtensionManagementSnapshot Management)
{
    /// <summary>Immutable route-addressed provider endpoints.</summary>
    public HostProviderState[] Providers => Management.Providers;
}
