/*
 * Immutable record types for updates: a package manifest listing its files and the files of a base
 * build, a release manifest pointing to a full asset and an optional delta asset, the installed
 * build, and an available update pairing a release manifest with notes and URLs.
 */
namespace MitaFen.UpdateCore;

public sealed record PackageManifest
{
    public int Schema { get; init; } = 1;
    public string Product { get; init; } = "MitaFen";
    public string Architecture { get; init; } = "win-x64";
    public string Kind { get; init; } = "full";
    public string Channel { get; init; } = "alpha";
    /// <summary>
    /// Version and build ids default to empty strings rather than null.
    /// </summary>
    public string Version { get; init; } = "";
    public string BuildId { get; init; } = "";
    public long Sequence { get; init; }
    public string BaseBuildId { get; init; } = "";
    public int MinimumUpdaterProtocol { get; init; } = 1;
    /// <summary>
    /// Both file lists default to empty arrays, never null.
    /// </summary>
    public PackageFile[] Files { get; init; } = [];
    public PackageFile[] BaseFiles { get; init; } = [];
}
public sealed record ReleaseAsset(string Name, long Length, string Sha256);

/// <summary>
/// One file of a package: its path relative to the installation, with forward slashes, its length
/// and its lowercase SHA-256.
/// </summary>
public sealed record PackageFile(string Path, long Length, string Sha256);

public sealed record ReleaseManifest
{
    public int Schema { get; init; } = 1;
    public string Product { get; init; } = "MitaFen";
    public string Channel { get; init; } = "alpha";
    public string Architecture { get; init; } = "win-x64";
    public string Version { get; init; } = "";
    public string BuildId { get; init; } = "";
    public long Sequence { get; init; }
    public string BaseBuildId { get; init; } = "";
    /// <summary>
    /// Full defaults to an asset with empty name and hash and zero length, while Delta stays null
    /// when absent.
    /// </summary>
    public ReleaseAsset Full { get; init; } = new("", 0, "");
    public ReleaseAsset? Delta { get; init; }
}

public sealed record InstalledBuild(string Version, string BuildId, long Sequence, string Channel, bool Development);

public sealed record AvailableUpdate(ReleaseManifest Manifest, string Notes, string PageUrl, string FullUrl, string DeltaUrl);
