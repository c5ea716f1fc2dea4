using System.Text.Json.Serialization;

namespace MitaFen.Extensions;

/// <summary>A warning recorded while scanning or loading extension sources.</summary>
public sealed record ExtensionSourceError(
    string Path,
    string Message,
    string? ExtensionId = null);

/// <summary>One versioned global-extension management response.</summary>
public sealed record ExtensionManagementSnapshot(
    long Revision,
    ExtensionStatus[] Packages,
    ExtensionInstance[] Instances)
{
    /// <summary>Immutable route-addressed provider endpoints.</summary>
    public HostProviderState[] Providers { get; init; } = [];

    /// <summary>Resolved local extension directory.</summary>
    public string? LocalDirectory { get; init; }

    /// <summary>Warnings for invalid or inaccessible extension directories.</summary>
    public ExtensionSourceError[] SourceErrors { get; init; } = [];
}
