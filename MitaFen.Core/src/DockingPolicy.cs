using System;
using System.Collections.Generic;

namespace MitaFen.Core
{
    /// <summary>
    /// One window's rectangle; a DockPreview maps each window id to one.
    /// </summary>
    public readonly record struct LayoutBox(double X, double Y, double Width, double Height);

    /// <summary>Combines an existing workspace window with a dragged peer window.</summary>
    public sealed record DockPreview(
        Guid Target,
        DockSide Side,
        Dictionary<Guid, LayoutBox> Boxes,
        double AnchorShiftX = 0,
        double AnchorShiftY = 0);
}
