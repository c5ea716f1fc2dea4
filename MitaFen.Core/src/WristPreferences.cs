/*
 * Holds per-hand wrist settings. HandWristLayoutPreferences can check itself, while
 * WristPreferences has no checks. Their MountBasisVersion defaults differ: 2 for the layout type
 * and 1 for the wrist type.
 */
namespace MitaFen.Core;

public sealed class HandWristLayoutPreferences
{
    public double Size { get; set; } = 1;
    public int MountBasisVersion { get; set; } = 2;
    public PlacementPose? Mount { get; set; }
    /// <summary>
    /// Size must lie between 0.3 and 1.5, Mount may be absent but must be a valid pose if present,
    /// and only basis versions 1 and 2 pass.
    /// </summary>
    public bool Valid() => double.IsFinite(Size) && Size >= .3 && Size <= 1.5 && (Mount == null || Mount.Valid()) && MountBasisVersion is 1 or 2;
}
public sealed class WristPreferences
{
    public const double MinimumSize = .3;
    public bool RightHand { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public bool Locked { get; set; }= true;
    public bool CustomMount { get; set; }
    public double MountX { get; set; }
    public double MountY { get; set; }
    public double MountZ { get; set; }
    public double RotationX { get; set; }
    public double RotationY { get; set; }
    public double RotationZ { get; set; }
    public double RotationW { get; set; } = 1;
    public double Size { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public int MountBasisVersion { get; set; } = 1;
}
