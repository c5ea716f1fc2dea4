/*
 * Pairs a view control request with its extension, view and expected host state.
 */
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed record ExtensionViewRequest(string ExtensionId, ViewContext View, ViewControlRequest Request) { public ViewHostState ExpectedState { get; init; } }
