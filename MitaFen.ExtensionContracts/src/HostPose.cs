/*
 * Immutable pose record: three position doubles and four rotation components.
 */
namespace MitaFen.ExtensionContracts;

public sealed record HostPose(
    double X,
    double Y,
    double Z,
    double RotationX,
    double RotationY,
    double RotationZ,
    double RotationW);
