/*
 * Two immutable records describe an extension for callers: ExtensionStatus is a status snapshot of
 * one extension, and ExtensionWidgetRegistration describes one widget it registers. Collection
 * properties start empty rather than null, and IsLoading is derived from the State string.
 */
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed record ExtensionStatus(
    string Id,
    string Name,
    string Version,
    string State,
    string Error,
    bool Enabled,
    bool HasCode,
    bool HasUpdate,
    int ProcessId,
    string[] WidgetTypes,
    Dictionary<string, string>? WidgetTitles = null,
    bool CodeAllowed = false,
    string Author = "",
    string Description = "",
    int WristPageCount = 0,
    int ToolbarActionCount = 0)
{
    /// <summary>
    /// Each collection property defaults to an empty instance, so a status built without setting it
    /// can still be enumerated without a null check.
    /// </summary>
    public Dictionary<string, string> ManagementPages { get; init; } = new();
    public Dictionary<string, string> ConnectionPages { get; init; } = new();
    public ExtensionInstanceManagementPage[] InstanceManagementPages { get; init; } = Array.Empty<ExtensionInstanceManagementPage>();
    public Dictionary<string, string> InstanceTypes { get; init; } = new();
    public FeatureStatus[] Features { get; init; } = Array.Empty<FeatureStatus>();
    public string[] GrantedCapabilities { get; init; } = Array.Empty<string>();
    public string[] RequestedCapabilities { get; init; } = Array.Empty<string>();
    public Dictionary<string, string> WidgetContentTypes { get; init; } = new();
    public ExtensionWidgetRegistration[] Widgets { get; init; } = Array.Empty<ExtensionWidgetRegistration>();
    /// <summary>
    /// Defaults to false unless set in an initializer.
    /// </summary>
    public bool IsBundled { get; init; }
    /// <summary>True while the extension's worker is still starting.</summary>
    public bool IsLoading => State == "starting";
}
public sealed record ExtensionWidgetRegistration(
    string Id,
    string TypeId,
    string Title,
    string FeatureId,
    bool Multiple)
{
    /// <summary>
    /// Stays null unless set in an initializer, because it is not a constructor parameter.
    /// </summary>
    public string? Replaces { get; init; }
}
