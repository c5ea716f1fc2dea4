/*
 * Keeps a map from child panel id to a PanelDock link on a parent, and turns those links into 3D
 * poses relative to each parent's pose. Resolve walks up the parent chain recursively, memoizing
 * results and hiding nodes caught in a cycle or whose parent is missing. Candidate resolves every
 * node first, then tries each visible, attachable parent and each edge. For each pair it snaps the
 * hinge angle and position, aligns against neighbouring panels through Snap, and keeps the closest
 * dock within AttachRange. CanAttach guards both Attach and Candidate against creating cycles.
 */
using System.Numerics;

namespace MitaFen.Core;

/// <summary>Parent-relative docking.</summary>
public sealed class PanelDockGraph
{
    /// <summary>
    /// Spacing kept between a panel and a neighbour it aligns beside. Candidate also subtracts it
    /// from an aligned candidate's score.
    /// </summary>
    public const float EdgeGap = .012f;
    public const float AlignmentSnap = .012f;
    public const float AttachRange = .035f;
    /// <summary>
    /// The angle snaps to 0 within 5 degrees, but an already flat link on the same parent and edge
    /// stays flat up to 7 degrees.
    /// </summary>
    public const float AngleSnapEnter = 5f;
    public const float AngleSnapExit = 7f;
    /// <summary>
    /// Only for flat links: slides the child along the parent edge so it sits EdgeGap beside
    /// another coplanar, unrotated panel. It works in the parent's local frame and picks the
    /// nearest such slot within the threshold. If none is found it returns false and leaves result
    /// unchanged.
    /// </summary>
    bool Snap(string child, DockPanelState parent, DockPanelState childState,
        IReadOnlyDictionary<string, DockPanelState> all, PanelDock? previous, ref PanelDock result)
    {
        if (result.AngleDegrees != 0 || !Matrix4x4.Invert(parent.Pose, out var inverseParent)) return false;
        bool horizontal = result.Edge is DockSide.Left or DockSide.Right;
        // Half of the child's travel along the edge. An Along of ±1 maps to ±otherHalf in
        // parent-local units.
        float otherHalf = horizontal ? (parent.Height - childState.Height) / 2 : (parent.Width - childState.Width) / 2;
        var current = Vector3.Transform(childState.Pose.Translation, inverseParent);
        float currentOtherAxis = horizontal ? current.Y : current.X;
        float bestDistance = float.MaxValue, value = result.Along;
        var unrotated = Pose(parent, childState.Width, childState.Height, result, 0);
        var candidatePose = unrotated * inverseParent;
        // The candidate's centre on the axis perpendicular to the parent edge, used to require
        // that the neighbour overlaps it on that axis.
        float otherOrigin = horizontal ? candidatePose.M41 : candidatePose.M42;
        float selfHalf = (horizontal ? childState.Width : childState.Height) / 2;
        float selfHalfOther = (horizontal ? childState.Height : childState.Width) / 2;
        // Ordinal ordering makes ties between equally distant neighbours resolve the same way
        // every time.
        foreach (var (otherId, otherState) in all.OrderBy(c => c.Key, StringComparer.Ordinal))
        {
            if (otherId == result.Parent || !otherState.Visible || !CanAttach(child, otherId)) continue;
            var local = otherState.Pose * inverseParent;
            if (Math.Abs(local.M43) > .002f) continue; // only snap inside the selected surface plane
            if (Vector3.Distance(Vector3.TransformNormal(Vector3.UnitX, local), Vector3.UnitX) > .001f) continue; // direct edge contact needs zero yaw
            if (Vector3.Distance(Vector3.TransformNormal(Vector3.UnitY, local), Vector3.UnitY) > .001f) continue; // and zero pitch
            float otherCenter = horizontal ? local.M41 : local.M42;
            float otherHalfOther = (horizontal ? otherState.Width : otherState.Height) / 2;
            if (Math.Min(otherOrigin + selfHalf, otherCenter + otherHalfOther) - Math.Max(otherOrigin - selfHalf, otherCenter - otherHalfOther) <= .001f) continue;
            float otherAxis = horizontal ? local.M42 : local.M41;
            float otherHalfAxis = (horizontal ? otherState.Height : otherState.Width) / 2;
            foreach (float edge in new[] { -1f, 1f })
            {
                float otherPosition = otherAxis + edge * (otherHalfAxis + selfHalfOther + EdgeGap);
                // Skips slots that would push the child past the end of the parent's edge.
                if (Math.Abs(otherPosition) > Math.Abs(otherHalf) + .0001f) continue; // beside the side, not through it
                // A slot this link already occupied gets a wider threshold of .022, so the
                // alignment is not lost to small hand jitter.
                bool wasSnapped = previous is not null && previous.Parent == result.Parent &&
                    previous.Edge == result.Edge && Math.Abs(previous.Along * otherHalf - otherPosition) < .001f;
                float distance = Math.Abs(otherPosition - currentOtherAxis), threshold = wasSnapped ? AlignmentSnap + .010f : AlignmentSnap;
                if (distance <= threshold && distance < bestDistance)
                {
                    bestDistance = distance;
                    // For example, a slot at .1 with otherHalf .2 gives Along .5.
                    value = Math.Abs(otherHalf) < .001f ? 0 : otherPosition / otherHalf;
                }
            }
        }
        if (bestDistance == float.MaxValue) return false;
        result = result with { Along = value };
        return true;
    }
    /// <summary>
    /// Walks up from the proposed parent through Links. It returns false on reaching child or any
    /// repeated id, and true at an unlinked root. For example, with B docked to A,
    /// CanAttach("A","B") visits B and then A, which is already seen, so it returns false. A panel
    /// can never attach to itself.
    /// </summary>
    public bool CanAttach(string child, string parent)
    {
        var seen = new HashSet<string> { child };
        while (true)
        {
            if (!seen.Add(parent)) return false;
            if (!Links.TryGetValue(parent, out var link)) return true;
            parent = link.Parent;
        }
    }
    public bool Attach(string child, PanelDock link)
    {
        // ScaleRatio must lie between .15 and 6.67. An out-of-range Along is clamped rather than
        // rejected.
        if (link.ScaleRatio is { } ratio && (!float.IsFinite(ratio) || ratio is < .15f or > 6.67f) ||
            !float.IsFinite(link.Along) || link.AngleDegrees is { } angle && !float.IsFinite(angle) ||
            !Enum.IsDefined(link.Edge) || !CanAttach(child, link.Parent)) return false;
        Links[child] = link with { Along = Math.Clamp(link.Along, -1, 1) };
        return true;
    }
    /// <summary>
    /// Removes the panel's own link and the links of panels docked directly to it.
    /// </summary>
    public void Remove(string id)
    {
        Links.Remove(id);
        foreach (var child in Links.Where(c => c.Value.Parent == id).Select(c => c.Key).ToArray()) Links.Remove(child);
    }
    /// <summary>
    /// Older tilt-based overload: only a bottom edge gets an angle, namely the negated tilt.
    /// </summary>
    public static Matrix4x4 Pose(DockPanelState parent, float width, float height, DockSide edge, float along, float bottomTilt)
        => Pose(parent, width, height, new(default, edge, along, edge == DockSide.Bottom ? -bottomTilt : 0, null));
    public static Vector3 EdgeCenter(float width, float height, DockSide edge) => edge switch
    {
        DockSide.Left => new(-width / 2, 0, 0),
        DockSide.Right => new(width / 2, 0, 0),
        DockSide.Top => new(0, height / 2, 0),
        _ => new(0, -height / 2, 0),
    };
    public static DockSide Opposite(DockSide edge) => edge switch
    {
        DockSide.Left => DockSide.Right,
        DockSide.Right => DockSide.Left,
        DockSide.Top => DockSide.Bottom,
        _ => DockSide.Top,
    };
    /// <summary>
    /// The joint is the parent's edge centre pushed outward by 12 mm and slid along the edge by
    /// Along times half the size difference. The child is rotated so that the centre of its
    /// opposite edge stays on that joint. For example, parent height .4, child height .2 and Along
    /// 1 give joint.Y .1, so the tops line up.
    /// </summary>
    public static Matrix4x4 Pose(DockPanelState parent, float width, float height, PanelDock link, float legacyTilt = 0)
    {
        bool horizontal = link.Edge is DockSide.Left or DockSide.Right;
        // An explicit AngleDegrees wins. Otherwise only a bottom edge takes the negated
        // legacyTilt.
        float angle = (link.AngleDegrees ?? (link.Edge == DockSide.Bottom ? -legacyTilt : 0)) * MathF.PI / 180;
        // Hinge rotation belongs to the joint, never to the translation.
        var rotation = horizontal
            ? Matrix4x4.CreateRotationY(angle)
            : Matrix4x4.CreateRotationX(angle);
        const float PanelGap = .012f; // fixed 12 mm physical gap
        var joint = EdgeCenter(parent.Width, parent.Height, link.Edge);
        joint += Vector3.Normalize(joint) * PanelGap;
        if (horizontal) joint.Y = link.Along * (parent.Height - height) / 2;
        else joint.X = link.Along * (parent.Width - width) / 2;
        var childJoint = Vector3.TransformNormal(EdgeCenter(width, height, Opposite(link.Edge)), rotation);
        var localCenter = joint - childJoint; // joint remains coincident after rotation
        // With System.Numerics row vectors this rotates in child space first, then moves into
        // parent-local space, then into the parent's world pose.
        return rotation * Matrix4x4.CreateTranslation(localCenter) * parent.Pose;
    }
    /// <summary>
    /// The done dictionary memoizes each node so shared parents are resolved once. The active set
    /// holds the current chain, and a node met again on it is returned hidden to cut cycles. Ids
    /// marked independent keep their own pose. A child whose parent is absent is hidden, and a
    /// child is visible only if its parent is.
    /// </summary>
    DockPanelState Resolve(string id, IReadOnlyDictionary<string, DockPanelState> nodes, float tilt, Dictionary<string, DockPanelState> done, HashSet<string> active, Func<string, bool>? independent)
    {
        if (done.TryGetValue(id, out var resolved)) return resolved;
        var state = nodes[id];
        if (!active.Add(id)) return state with { Visible = false };
        if (independent?.Invoke(id) != true && Links.TryGetValue(id, out var link))
        {
            if (!nodes.ContainsKey(link.Parent)) state = state with { Visible = false };
            else
            {
                var parent = Resolve(link.Parent, nodes, tilt, done, active, independent);
                // A scale-inheriting child takes the parent's scale times the link ratio, clamped
                // between .45 and the window's maximum, and its size is rescaled to match.
                if (state.InheritsScale)
                    state = InheritScale(state, InheritedScale(parent.Scale, link, state.Scale,
                        (float)WindowSizePolicy.MaxScaleFor(id)));
                state = state with
                {
                    Pose = Pose(parent, state.Width, state.Height, link, tilt),
                    Visible = state.Visible && parent.Visible,
                };
            }
        }
        active.Remove(id);
        done[id] = state;
        return state;
    }
    /// <summary>
    /// One done and active pair is shared across all ids, so each node is computed once however
    /// many children reference it.
    /// </summary>
    public Dictionary<string, DockPanelState> ResolveAll(IReadOnlyDictionary<string, DockPanelState> nodes, float tilt,
        Func<string, bool>? independent = null)
    {
        var result = new Dictionary<string, DockPanelState>(nodes.Count);
        var active = new HashSet<string>();
        foreach (var id in nodes.Keys) Resolve(id, nodes, tilt, result, active, independent);
        return result;
    }
    /// <summary>
    /// For example, parent 1.2 and ratio 1.5 give 1.8, which is under the default maximum of 2. A
    /// link without a ratio keeps the child's own scale.
    /// </summary>
    public static float InheritedScale(float parent, PanelDock link, float own,
        float maxScale = 2f) => link.ScaleRatio is { } ratio
        ? (float)Math.Clamp((double)(parent * ratio), .45, maxScale) : own;
    /// <summary>
    /// Rescales size proportionally. For example, width .3 at scale 1.5 changed to scale 1.0
    /// becomes .2.
    /// </summary>
    public static DockPanelState InheritScale(DockPanelState child, float scale) => child with
    {
        Width = child.Width / child.Scale * scale,
        Height = child.Height / child.Scale * scale,
        Scale = scale,
    };
    public Dictionary<string, PanelDock> Links { get; } = new();
    /// <summary>
    /// Fresh caches on each call, so results reflect the current Links.
    /// </summary>
    public DockPanelState Resolve(string id, IReadOnlyDictionary<string, DockPanelState> nodes, float tilt,
        Func<string, bool>? independent = null) =>
        Resolve(id, nodes, tilt, new(), new(), independent);
    /// <summary>
    /// Returns the best dock for child, or null when the child is unknown or no edge lies within
    /// AttachRange. Nodes are resolved first, so parents are compared at their docked poses.
    /// </summary>
    public (PanelDock Link, Matrix4x4 Pose, float Width, float Height)? Candidate(
        string child, IReadOnlyDictionary<string, DockPanelState> nodes, float tilt, PanelDock? previous = null,
        Func<string, bool>? independent = null)
    {
        nodes = ResolveAll(nodes, tilt, independent);
        if (!nodes.TryGetValue(child, out var childState)) return null;
        float best = float.MaxValue;
        (PanelDock, Matrix4x4, float, float)? snapped = null;
        foreach (var (parentId, parentState) in nodes)
        {
            if (!parentState.Visible || !CanAttach(child, parentId) || !Matrix4x4.Invert(parentState.Pose, out var inverseParent))
                continue;
            var relative = childState.Pose * inverseParent;
            foreach (var edge in Enum.GetValues<DockSide>())
            {
                // Preserves the child's current scale relative to this parent, clamped the same
                // way Resolve would.
                float scaleRatio = childState.Scale / parentState.Scale;
                var sizedChild = InheritScale(childState, (float)Math.Clamp(
                    (double)(parentState.Scale * scaleRatio), .45,
                    WindowSizePolicy.MaxScaleFor(child)));
                bool horizontal = edge is DockSide.Left or DockSide.Right;
                var planeNormal = horizontal ? Vector3.UnitY : Vector3.UnitX;
                // The hinge axis must be within 5 degrees of the child's. For left and right edges
                // that axis is Y, and for top and bottom it is X.
                if (Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(planeNormal, relative)), planeNormal) <
                    MathF.Cos(5 * MathF.PI / 180)) continue;
                // The centre of the child's edge that faces the parent, in parent space.
                var p = Vector3.Transform(EdgeCenter(childState.Width, childState.Height, Opposite(edge)), relative);
                var normal = Vector3.TransformNormal(Vector3.UnitZ, relative);
                // Left and right edges measure yaw from the child's normal, while top and bottom
                // edges measure pitch.
                float angle = (horizontal ? MathF.Atan2(normal.X, normal.Z) : MathF.Atan2(-normal.Y, normal.Z)) * 180 / MathF.PI;
                if (previous is { AngleDegrees: 0, Parent: var previousParent, Edge: var previousEdge } &&
                    previousParent == parentId && previousEdge == edge)
                    // Hysteresis keeps a pushed-away, still-connected panel from
                    // leaving its hinge. Only this same neighbouring link may hold
                    // its wider threshold; otherwise recentering is impossible.
                    { if (Math.Abs(angle) <= AngleSnapExit) angle = 0; }
                else if (Math.Abs(angle) <= AngleSnapEnter) angle = 0;
                // Allow tiny local drift, then choose the chord-nearest edge centre
                // out of -1/0/+1.
                float half = horizontal ? (parentState.Height - sizedChild.Height) / 2 : (parentState.Width - sizedChild.Width) / 2;
                // Raw Along is clamped to ±1. It then snaps to the centre or either end if within
                // 12 mm. For example, half .1 and Along .95 has error .005 to 1 and snaps. Along
                // .5, 5 cm from both 0 and 1, is kept.
                float along = Math.Abs(half) < .001f ? 0 : Math.Clamp((horizontal ? p.Y : p.X) / half, -1, 1);
                float bestDistance = along;
                float bestPositionError = .012f;
                foreach (float center in new[] { 0f, -1f, 1f })
                {
                    float error = Math.Abs((along - center) * half);
                    if (error < bestPositionError) { bestDistance = center; bestPositionError = error; }
                }
                along = bestDistance;
                var link = new PanelDock(parentId, edge, along, angle, scaleRatio);
                bool aligned = Snap(child, parentState, sizedChild, nodes, previous, ref link);
                var dockedPose = Pose(parentState, sizedChild.Width, sizedChild.Height, link);
                // The score is how far the child's facing edge centre would move to reach its
                // docked place.
                float distance = Vector3.Distance(Vector3.Transform(
                        EdgeCenter(sizedChild.Width, sizedChild.Height, Opposite(edge)), dockedPose),
                    Vector3.Transform(EdgeCenter(childState.Width, childState.Height, Opposite(edge)), childState.Pose));
                // An aligned candidate is favoured by EdgeGap, but the AttachRange test still uses
                // the raw distance.
                float candidateDistance = distance - (aligned ? EdgeGap : 0);
                if (distance < AttachRange && candidateDistance < best)
                {
                    best = candidateDistance;
                    snapped = (link, dockedPose, sizedChild.Width, sizedChild.Height);
                }
            }
        }
        return snapped;
    }
}
