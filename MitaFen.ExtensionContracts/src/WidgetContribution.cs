namespace MitaFen.ExtensionContracts;

using System.Text.Json.Serialization;

/// <summary>Declares a desktop widget type that HUB may create and compose automatically.</summary>
/// <param name="Id">
/// Stable widget type identifier (for example <c>@steam.MitaFen/widgets/library</c>).
/// This is also the value users configure under an extension-managed toolbar action's
/// <c>widgetTypeId</c>.
/// </param>
/// <param name="TitleKey">Localization key used for the widget title and default toolbar labels.</param>
/// <param name="InitialView">Webview-relative HTML entry loaded for each widget instance.</param>
/// <param name="Icon">Optional webview-relative icon path forwarded to HUB for the automatic widget menu.</param>
/// <param name="Sizing">HUB sizing strategy: <c>layout</c>, <c>shared</c>, <c>dynamic</c>, or <c>fixed</c>.</param>
/// <param name="Size">Optional default size. Required when <paramref name="Sizing"/> is <c>fixed</c>.</param>
/// <param name="SupportsMultipleInstances">Whether users may open more than one instance of this widget type.</param>
public sealed record WidgetContribution(
    string Id,
    string TitleKey,
    string InitialView,
    string? Icon = null,
    string Sizing = "layout",
    WidgetSize? Size = null,
    bool SupportsMultipleInstances = true)
{
    /// <summary>Optional logical instance type of the widget.</summary>
    public string? InstanceTypeId { get; init; }

    /// <summary>Optional feature identity of the widget.</summary>
    public string? FeatureId { get; init; }

    /// <summary>Optional identifier of the contribution this widget replaces.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Replaces { get; init; }
}
