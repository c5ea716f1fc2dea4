namespace MitaFen.Overlay;

/// <summary>
/// As a record, two captions with equal Source strings compare equal.
/// </summary>
internal sealed record DesktopCaption(string Source);
