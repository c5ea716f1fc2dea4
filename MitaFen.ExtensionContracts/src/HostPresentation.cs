/*
 * Positional records that carry host view, workspace and action-origin state between components;
 * they hold no logic and compare by value.
 */
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public sealed record ViewControlApplied(bool Applied, ViewContext View, ViewHostState State);

public sealed record HostContentPresentation(
    Guid WindowId,
    string Kind,
    string Hand,
    string RootTargetId,
    bool Open,
    bool? Visible,
    bool? CanInteract,
    string DesktopInputMode,
    string InteractionBlock);

/// <summary>
/// Contents nests one presentation record per content window, and the stage fields are nullable, so
/// a workspace may be described without a stage.
/// </summary>
public sealed record HostWorkspacePresentation(
    string Mode,
    string Revision,
    Guid? StageWindowId,
    double? StageHeight,
    string DesktopInputMode,
    HostContentPresentation[] Contents);

public sealed record HostViewPresentation(
    string RootTargetId,
    string DesktopInputMode,
    bool DisplayPolicyAvailable);

public sealed record ActionOriginContext(
    string Surface,
    string ContributionId,
    Guid? ViewId,
    long ContextRevision);
