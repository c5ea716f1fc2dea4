/*
 * Immutable record carrying a view's identity, revision, size and visibility, with defaults for
 * display settings.
 */
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record ViewContext(
    Guid ViewId,
    Guid ActivationId,
    string Kind,
    string ContributionId,
    Guid InstanceId,
    Guid WorkspaceId,
    long ContextRevision,
    int Width,
    int Height,
    bool Visible,
    string Language = "zh-CN",
    double FontScale = 1,
    string ThemeVersion = "default",
    string? SubpageId = null)
{
    /// <summary>
    /// When null, System.Text.Json skips the property instead of writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ViewWindowContext? Window { get; init; }
}
