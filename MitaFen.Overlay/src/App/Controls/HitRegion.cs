/*
 * Describes a rectangular input area with its activation callbacks and display data (label,
 * tooltip, icon). ActivateAt takes a point in 0..1 coordinates and sends it to the two-axis
 * ActivatePoint callback when one is set, otherwise to the one-axis Activate.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace App.Controls;

internal record HitRegion(
    Rect Bounds,
    Action<float> Activate,
    bool Continuous = false,
    string Label = "",
    ushort? RepeatKey = null,
    bool Extended = false,
    string Tooltip = "",
    ushort? ModifierKey = null)
{
    internal Action<float, float> ActivatePoint { get; init; }

    internal global::App.ExtensionViewTarget SurfaceInput { get; init; }

    internal Rect? InputBounds { get; init; }

    internal string Icon { get; init; } = global::Localization.UiStrings.Bx();

    internal BitmapSource IconImage { get; init; }

    internal void ActivateAt(float x, float y)
    {
        // Clamping keeps callbacks in range, e.g. (1.3, -0.2) becomes (1, 0).
        x = Math.Clamp(x, 0f, 1f);
        y = Math.Clamp(y, 0f, 1f);
        Action<float, float> activatePoint = ActivatePoint;
        // Without ActivatePoint, only x reaches Activate and y is dropped.
        if (activatePoint != null)
        {
            activatePoint(x, y);
            return;
        }
        Activate(x);
    }
}
