/*
 * Record of what an extension adds: three required arrays and five optional init-only arrays.
 */
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record Contributions(
    WidgetContribution[] Widgets,
    WristContribution[] WristPages,
    ActionContribution[] Actions)
{
    /// <summary>
    /// When null, this and ManagementPages are left out on write; Features, Providers and Toolbars
    /// lack the attribute, so default options write them as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InstanceTypeContribution[]? InstanceTypes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagementPageContribution[]? ManagementPages { get; init; }
    public FeatureContribution[]? Features { get; init; }
    public HostProviderContribution[]? Providers { get; init; }
    public ToolbarContribution[]? Toolbars { get; init; }
}
