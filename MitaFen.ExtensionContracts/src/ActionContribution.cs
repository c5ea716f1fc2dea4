namespace MitaFen.ExtensionContracts;

using System.Text.Json.Serialization;

/// <summary>Declares a command exposed in HUB's generic toolbar action picker.</summary>
/// <param name="Id">Stable key referenced by a user's toolbar action configuration.</param>
/// <param name="LabelKey">Localization key for the user-visible command name.</param>
/// <param name="ParameterSchema">
/// JSON Schema, serialized as a JSON string, used by HUB to validate a configured
/// action's optional parameters before delivery.
/// </param>
/// <param name="Kind">
/// In-VR HUB affordance this action occupies: <c>command</c> or <c>toggle</c>. A toggle may
/// also use the extension's TypeScript <c>stateTopic</c> convention.
/// </param>
/// <param name="Target">Invocation target. <c>instance</c> requires the HUB action's source instance.</param>
/// <param name="InstanceTypeId">Restricts an <c>instance</c> command to one stable instance type.</param>
/// <param name="Handler">Must be <c>extension</c>; HUB fails fast on unknown values.</param>
/// <param name="Toolbar">Which HUB toolbar, if any, may offer this action.</param>
/// <param name="TooltipKey">Tooltip localization key; falls back to <paramref name="LabelKey"/>.</param>
/// <param name="Icon">Webview-relative icon path forwarded to HUB for an automatic toolbar button.</param>
/// <param name="WidgetTypeId">Existing key-based field carrying HUB's full <c>ExtensionId/LocalWidgetType</c> key.</param>
public sealed record ActionContribution(
    string Id,
    string LabelKey,
    string ParameterSchema,
    string Kind = "command",
    string Target = "instance",
    string? InstanceTypeId = null,
    string Handler = "extension",
    string Toolbar = "none",
    string? TooltipKey = null,
    string? Icon = null,
    string? WidgetTypeId = null)
{
    /// <summary>
    /// When true, grants HUB (as the sole sender) read-only lifecycle awareness
    /// (<c>input_bound</c>/<c>input_unbound</c>); never carries a value. Not a user
    /// setting — the binding is the existing action binding.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool InputBinding { get; init; }

    /// <summary>Extension-owned default input shortcut; undefined means unbound.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultInputBinding { get; init; }

    /// <summary>Existing source-prefixed feature identity, e.g. <c>Steam</c> or <c>PTZ</c>.</summary>
    public string? FeatureId { get; init; }

    /// <summary>Optional action-specific layout advertised to the automatic widget toolbar.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WidgetToolbar { get; init; }
}
