/*
 * Lets one window of a workspace be resized and docked without touching the live workspace, and
 * refuses the edit if the workspace has changed since the transaction began. The constructor
 * records a JSON snapshot of the layout-defining fields. TryPrepare compares the current workspace
 * against that snapshot and validates the request. It then applies the resize and either an attach
 * or a reflow to a JSON deep copy. It rejects results with non-finite positions or overlapping
 * presented windows, and returns the copy with the pivot window's displacement.
 */
using System.Text.Json;

namespace MitaFen.Core;
public sealed record LayoutEditResult(Workspace Workspace, double AnchorShiftX, double AnchorShiftY);
public sealed class LayoutEditTransaction
{
    readonly Guid workspaceId, windowId;
    readonly string baseline;
    public LayoutEditTransaction(Workspace workspace, Guid window)
    {
        workspaceId = workspace.Id; windowId = window; baseline = Canonical(workspace);
    }
    /// <summary>
    /// Content window ids are sorted so that dictionary ordering cannot make two identical layouts
    /// serialize differently.
    /// </summary>
    static string Canonical(Workspace w) => JsonSerializer.Serialize(new { w.Id, w.Scale, w.Gap, w.StageMode, w.Layout, w.Windows, ContentIds = w.ContentWindows.Keys.Order().ToArray() });
    public bool TryPrepare(Workspace current, double width, double height,
        Guid? target, DockSide side, double slide, out LayoutEditResult? result)
    {
        result = null;
        // Allowed sizes are width 60 to 1600 and height 20 to 10000. The edited window must still
        // exist, be presented and be unlocked.
        if (current.Id != workspaceId || current.StageMode || Canonical(current) != baseline ||
            !double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(slide) ||
            width < 60 || width > 1600 || height < 20 || height > 10000 || !Enum.IsDefined(side) ||
            current.Windows.FirstOrDefault(c => c.Id == windowId && current.Presents(c) && !c.Locked) is null)
            return false;
        if (target == windowId || (target is { } id && !current.Windows.Any(c => c.Id == id && current.Presents(c))))
            return false;
        // With no target the edit only reflows, which is allowed only when exactly one window is
        // presented.
        if (target is null && current.Windows.Count(current.Presents) != 1) return false;
        // The round trip through JSON gives a detached copy, so a rejected edit leaves current
        // unchanged.
        var working = JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(current))!;
        var active = working.Windows.First(c => c.Id == this.windowId);
        var pivot = target is { } pivotId ? working.Windows.First(c => c.Id == pivotId) : active;
        // The pivot's position is captured before Attach or Reflow so its displacement can be
        // measured afterwards.
        double originX = pivot.X, originY = pivot.Y;
        active.Width = width; active.Height = height;
        if (target is { } docked) { if (!working.Attach(windowId, docked, side, slide)) return false; }
        else working.Reflow();
        // The shift is the pivot's old position minus its new one. For example, a pivot moving
        // from X=100 to X=80 gives AnchorShiftX 20. When the pivot is the edited window itself,
        // both shifts are 0.
        LayoutEditResult Result(Workspace candidate) => new(candidate,
            pivot == active ? 0 : originX - pivot.X, pivot == active ? 0 : originY - pivot.Y);
        var presented = working.Windows.Where(working.Presents).ToArray();
        if (presented.Any(c => !double.IsFinite(c.X) || !double.IsFinite(c.Y))) return false;
        for (int i = 0; i < presented.Length; i++)
            for (int j = i + 1; j < presented.Length; j++)
            {
                var a = presented[i]; var b = presented[j];
                // Two windows collide only if their intersection exceeds .01 on both axes, so
                // windows that merely touch edges are accepted.
                if (Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X) > .01 &&
                    Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y) > .01) return false;
            }
        result = Result(working);
        return true;
    }
}
