/*
 * Defines small placement types. Most have a Valid method that rejects non-finite or out-of-range
 * stored values before they are used. UiMetrics only carries default spacing values for layout.
 */
namespace MitaFen.Core;

public sealed class BindingPlacement
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Distance { get; set; } = 1;
    public double Tilt { get; set; }
    public bool Dynamic { get; set; }
    public bool Level { get; set; }
    /// <summary>
    /// NaN and infinity fail the IsFinite checks. X and Y must lie within ±2, Distance within 0.005
    /// to 5, and Tilt within ±70. Dynamic and Level are not checked.
    /// </summary>
    public bool Valid()=>double.IsFinite(X)&&double.IsFinite(Y)&&Math.Abs(X)<=2&&Math.Abs(Y)<=2&&double.IsFinite(Distance)&&Distance>=.005&&Distance<=5&&double.IsFinite(Tilt)&&Math.Abs(Tilt)<=70;
}
public sealed class PlacementOffset
{
    public float Horizontal { get; set; }
    public float Distance { get; set; }
    /// <summary>
    /// Horizontal must be under 1000 in magnitude. Distance must be at least 0.2 and under 1000.
    /// </summary>
    public bool Valid() => float.IsFinite(Horizontal) && float.IsFinite(Distance) && Math.Abs(Horizontal) < 1000 && Distance >= .2f && Distance < 1000;
}
public sealed class PlacementPose
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Qx { get; set; }
    public float Qy { get; set; }
    public float Qz { get; set; }
    public float Qw { get; set; } = 1;
    /// <summary>
    /// All seven components must be finite, and the position must be under 1000 on each axis. The
    /// quaternion need not be normalized; only its squared length must exceed 0.0001, so an
    /// all-zero rotation fails. Because Qw defaults to 1, a default pose is a valid identity
    /// rotation.
    /// </summary>
    public bool Valid() => new[] { X, Y, Z, Qx, Qy, Qz, Qw }.All(float.IsFinite) && Math.Abs(X) < 1000 && Math.Abs(Y) < 1000 && Math.Abs(Z) < 1000 && Qx * Qx + Qy * Qy + Qz * Qz + Qw * Qw > .0001f;
}

public sealed record WidgetPlacement(bool Open, PlacementPose Pose)
{
    public double Scale { get; init; } = 1;
    public bool Pinned { get; init; }
    public bool AutoHide { get; init; }
    public double Opacity { get; init; } = 1;
    /// <summary>
    /// A null Pose fails. Scale must lie between 0.45 and 2 (MinScale to MaxScale, not the keyboard
    /// limit of 3) and Opacity between 0.1 and 1. Open, Pinned and AutoHide are not checked.
    /// </summary>
    public bool Valid() => Pose != null && Pose.Valid() && double.IsFinite(Scale) && Scale>= WindowSizePolicy.MinScale && Scale <= WindowSizePolicy.MaxScale && double.IsFinite(Opacity) && Opacity >= .1 && Opacity <= 1;
}
public sealed record UiMetrics
{
    public double PanelPadding { get; init; }=24;
    public double GroupPadding { get; init; }=20;
    public double Gap { get; init; }=12;
    public double SmallGap { get; init; }=8;
    public double ControlHeight { get; init; }=34;
    public double IconSize { get; init; }=32;
    public double HeaderHeight { get; init; }=48;
    public double ScrollbarWidth { get; init; }=14;
    public double PanelRadius { get; init; }=12;
    public double ControlRadius { get; init; }=6;
}
