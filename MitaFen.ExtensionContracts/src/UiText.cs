/*
 * Holds UI text as Text or Key, both optional and null by default.
 */
namespace MitaFen.ExtensionContracts;

public sealed record UiText(
    string? Text = null,
    string? Key = null);
