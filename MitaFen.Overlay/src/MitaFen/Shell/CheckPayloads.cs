using System.Text.Json.Serialization;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

// Anonymous-object shapes of the host checks, as in ShellPayloads.cs: the type parameters are the
// types of the values carried, the property names are the ones the readers look up.

/// <summary>A management action's arguments: the capability to call and its JSON value.</summary>
internal sealed record PairPayload<TCapability, TValue>(TCapability Capability, TValue Value);

/// <summary>A host subscription request, read as HostSubscriptionRequest.</summary>
internal sealed record StringPairRequest<TOperation, TTopic>(TOperation Operation, TTopic Topic);

/// <summary>The final record of a view check run, written to its report folder.</summary>
internal sealed record SnapshotRecord<TName, TContexts, TEvents, TChecks, TFailed, TTimedOut>(
    TName Name, TContexts Contexts, TEvents Events, TChecks Checks, TFailed Failed, TTimedOut TimedOut);

/// <summary>
/// Window actions, with the argument names the workspace capabilities read: operation,
/// workspace id, workspace hash, then the source or window.
/// </summary>
internal sealed record SourceAddedPayload<TOperation, TWorkspaceId, THash, TSourceId>(
    [property: JsonPropertyName(nameof(UiStrings.jY))] TOperation Operation,
    [property: JsonPropertyName(nameof(UiStrings.vZ))] TWorkspaceId WorkspaceId,
    [property: JsonPropertyName(nameof(UiStrings.WC))] THash Hash,
    [property: JsonPropertyName(nameof(UiStrings.Wd))] TSourceId SourceId);

internal sealed record WindowAddedPayload<TOperation, TWorkspaceId, THash, TWindowId, TVisible>(
    [property: JsonPropertyName(nameof(UiStrings.jY))] TOperation Operation,
    [property: JsonPropertyName(nameof(UiStrings.vZ))] TWorkspaceId WorkspaceId,
    [property: JsonPropertyName(nameof(UiStrings.WC))] THash Hash,
    [property: JsonPropertyName(nameof(UiStrings.Wd))] TWindowId WindowId,
    [property: JsonPropertyName(nameof(UiStrings.Wh))] TVisible Visible);

internal sealed record WindowRemovedPayload<TOperation, TWorkspaceId, THash, TWindowId>(
    [property: JsonPropertyName(nameof(UiStrings.jY))] TOperation Operation,
    [property: JsonPropertyName(nameof(UiStrings.vZ))] TWorkspaceId WorkspaceId,
    [property: JsonPropertyName(nameof(UiStrings.WC))] THash Hash,
    [property: JsonPropertyName(nameof(UiStrings.Wd))] TWindowId WindowId);

/// <summary>A workspace command with the new title, named as the workspace capability reads them.</summary>
internal sealed record WorkspaceTitlePayload<TOperation, TName>(
    [property: JsonPropertyName(nameof(UiStrings.jY))] TOperation Operation,
    [property: JsonPropertyName(nameof(UiStrings.pA))] TName Name);
