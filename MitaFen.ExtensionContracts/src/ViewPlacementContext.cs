namespace MitaFen.ExtensionContracts;

/// <summary>Immutable placement state made available to view extensions.</summary>
public sealed record ViewPlacementContext(
    string TargetId,
    string Reference,
    HostPose Pose,
    string? DockParent,
    string? DockSide,
    double? DockAlong)
{
    /// <summary>
    /// Init-only, not positional: it stays null unless set with an object initializer.
    /// </summary>
    public double? DockAngleDegrees { get; init; }
}
