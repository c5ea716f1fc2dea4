using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

// More anonymous-object shapes, as in ShellPayloads.cs: the type parameters are the types of the
// values carried, the property names are the ones the readers look up.

/// <summary>The reply to an applied view.control request.</summary>
internal sealed record FailurePayload<TApplied>(TApplied Applied);

/// <summary>The reply naming the active workspace.</summary>
internal sealed record GuidPayload<TWorkspaceId>(TWorkspaceId WorkspaceId);

/// <summary>
/// The capture capability's reply: capture sources, the windows of the active workspace, its id
/// and the workspace hash that a later layout edit has to send back.
/// </summary>
internal sealed record CaptureSnapshot<TSources, TWindows, TWorkspaceId, TWorkspaceHash>(
    TSources Sources, TWindows Windows, TWorkspaceId WorkspaceId, TWorkspaceHash WorkspaceHash);

/// <summary>
/// A layout edit request, with the argument names ApplyLayoutCapability reads: operation,
/// workspace id, workspace hash, window id, width, height, target window and dock side.
/// </summary>
internal sealed record CreatePayload<TOperation, TWorkspaceId, THash, TWindowId, TWidth, THeight, TTarget, TSide>(
    [property: JsonPropertyName(nameof(UiStrings.jY))] TOperation Operation,
    [property: JsonPropertyName(nameof(UiStrings.vZ))] TWorkspaceId WorkspaceId,
    [property: JsonPropertyName(nameof(UiStrings.WC))] THash Hash,
    [property: JsonPropertyName(nameof(UiStrings.Wd))] TWindowId WindowId,
    [property: JsonPropertyName(nameof(UiStrings.sl))] TWidth Width,
    [property: JsonPropertyName(nameof(UiStrings.sM))] THeight Height,
    [property: JsonPropertyName(nameof(UiStrings.WE))] TTarget Target,
    [property: JsonPropertyName(nameof(UiStrings.We))] TSide Side);

/// <summary>
/// The arguments a form's submit button adds to the submitted values.
/// </summary>
internal sealed record JsonValueBox<TValue>([property: JsonPropertyName(nameof(UiStrings.TC))] TValue Value);

/// <summary>
/// A read-only list over a fixed array, for callers that take a list (like SingleItemList for
/// one item).
/// </summary>
internal sealed class ItemList<T>(T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
