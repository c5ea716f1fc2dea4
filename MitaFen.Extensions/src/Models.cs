/*
 * Records describing extension registry state, namely installed packages with flags, capabilities
 * and a nested earlier entry, plus named widget instances and provider selections, under a
 * revision number.
 */
namespace MitaFen.Extensions;

public sealed record InstalledExtension(
    string Id,
    string SourceKey,
    string PackagePath,
    string PackageHash,
    string DataGeneration,
    bool Enabled = false,
    bool CodeAllowed = false,
    string? CandidatePath = null,
    InstalledExtension? Rollback = null)
{
    /// <summary>
    /// Array properties default to empty, so readers see no null unless one is set explicitly.
    /// </summary>
    public string[] DisabledFeatures { get; init; } = [];
    public string[] GrantedCapabilities { get; init; } = [];
    public bool Removed { get; init; }
    public string[] InitializedWidgetTypes { get; init; } = [];
}

public sealed record ExtensionInstance(Guid Id, string ExtensionId, string TypeId, string Name);

public sealed record ExtensionRegistry(
    long Revision,
    InstalledExtension[] Packages,
    ExtensionInstance[] Instances)
{
    /// <summary>
    /// A `with` expression copies this dictionary's reference, not its contents, so derived
    /// registries share one map.
    /// </summary>
    public Dictionary<string, string> SelectedProviders { get; init; } = new();
}
