/*
 * Immutable window details: presentation, hand, content size, interactivity and physical size in
 * meters.
 */
namespace MitaFen.ExtensionContracts;

public sealed record ViewWindowContext(
    string Presentation,
    string Hand,
    double ContentWidth,
    double ContentHeight,
    bool CanInteract,
    double WidthMeters,
    double HeightMeters);
