/*
 * Immutable snapshot of workspace, input, display and accessibility state; the theme and
 * presentation are optional init-only extras.
 */
namespace MitaFen.ExtensionContracts;

using System.Text.Json.Serialization;

public sealed record HostRuntimeContext(
    Guid WorkspaceId,
    bool WorkspaceVisible,
    bool WorkspaceAutoHidden,
    bool InputLocked,
    bool SettingsVisible,
    bool KeyboardVisible,
    string WorkspaceHand,
    string Language,
    double FontScale,
    string ThemeVersion,
    bool ReduceMotion)
{
    public bool VrConnected { get; init; }

    /// <summary>
    /// Defaults to "tiled" when an initializer leaves it unset.
    /// </summary>
    public string LayoutMode { get; init; } = "tiled";

    public HostThemeTokens? Theme { get; init; }

    /// <summary>
    /// Left out of serialized JSON while null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostWorkspacePresentation? Presentation { get; init; }
}
