namespace MitaFen.ExtensionContracts;

using System.Text.Json.Serialization;

/// <summary>Declares a VR wrist overlay type that HUB may create and carry between hands.</summary>
/// <param name="Id">Stable overlay type identifier. It is also the value users put in toolbar actions' <c>overlayTypeId</c>.</param>
/// <param name="TitleKey">Localization key used for the overlay title and default toolbar labels.</param>
/// <param name="InstanceTypeId">Logical wrist instance namespace. A stable value allows persisted handedness; unique values make handedness session-only.</param>
/// <param name="InitialView">Webview-relative HTML entry loaded for each overlay instance.</param>
/// <param name="Icon">Optional webview-relative icon path forwarded to HUB for the toolbar's extension actions menu.</param>
public sealed record WristContribution(
    string Id,
    string TitleKey,
    string InstanceTypeId,
    string InitialView,
    string? Icon = null)
{
    /// <summary>Optional feature identity of the overlay.</summary>
    public string? FeatureId { get; init; }

    /// <summary>An optional compact view shown when the overlay collapses to its title bar. Defaults to <see cref="InitialView"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SummaryView { get; init; }

    /// <summary>Optional (0, 1] fraction of showcase geometry occupied by the detail area when expanded.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DetailHeightRatio { get; init; }

    /// <summary>Optional identifier of the contribution this overlay replaces.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Replaces { get; init; }
}
