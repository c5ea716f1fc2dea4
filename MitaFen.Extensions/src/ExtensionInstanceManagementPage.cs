namespace MitaFen.Extensions;

/// <summary>Declared page information used to create a singleton enabled instance.</summary>
public sealed record ExtensionInstanceManagementPage(string Id, string TypeId, string Title)
{
    /// <summary>Declared surfaces used as route targets.</summary>
    public string[] Surfaces { get; init; } = ["vr", "windows"];
}

/// <summary>Semantic feature state exposed to native protocol management UI.</summary>
public sealed record FeatureStatus(string Id, string Title, bool Enabled);
