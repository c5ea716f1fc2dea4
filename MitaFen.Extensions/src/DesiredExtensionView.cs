/*
 * Describes a desired extension view: identity, workspace, size, visibility, language and font
 * scale, plus optional window context, host state, theme version and retain-while-hidden setting.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed record DesiredExtensionView(
    Guid InstanceId, string Kind, string ContributionId, Guid WorkspaceId,
    int Width, int Height, bool Visible, string Language, double FontScale,
    string? SubpageId = null)
{
    public ViewWindowContext? Window { get; init; }
    public ViewHostState? HostState { get; init; }
    public string ThemeVersion { get; init; } = "default";
    public bool RetainWhileHidden { get; init; }
}
