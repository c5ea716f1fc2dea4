/*
 * Immutable record of ten theme values, each a string, compared by value.
 */
namespace MitaFen.ExtensionContracts;

public sealed record HostThemeTokens(
    string Text,
    string Muted,
    string Disabled,
    string Panel,
    string Border,
    string Accent,
    string Control,
    string Hover,
    string Pressed,
    string Selected);
