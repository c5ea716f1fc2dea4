/*
 * Keeps the windows of a headset workspace in a binary dock tree (Layout) and turns that tree into
 * window positions. Each change to the window set goes through Reflow. Reflow prunes the tree to
 * the visible windows, places any missing ones with a size-based score and computes boxes centred
 * on the origin. It then adds each window's LayoutOffset, moves windows attached to another window
 * onto that window's edge, and writes X and Y back. PreviewDock and PreviewAt compute a proposed
 * tree without changing anything, and Dock and Attach commit one. The rest of the class holds
 * placement, toolbar and binding settings, a validity check for spatial windows, and a remap used
 * when content ids change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

/// <summary>
/// A saved arrangement of the headset workspace.
/// </summary>
public sealed class Workspace
{
    /// <summary>
    /// System.Text.Json collects JSON properties with no matching member here and writes them back
    /// when the object is serialized, so unknown saved data survives a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? AdditionalData { get; set; }

    public WorkspaceWidgets? Widgets { get; set; }

    /// <summary>
    /// Places a width × height panel outside one edge of target, gap away, centred on that edge and
    /// shifted along it by slide. Before use, slide is clamped and, if it lies within magnet of one
    /// of three alignments, snapped to that alignment.
    /// </summary>
    public static LayoutBox EdgeBox(LayoutBox target, double width, double height, DockSide side,
        double slide, double gap, double magnet = 0)
    {
        bool vertical = side is DockSide.Left or DockSide.Right;
        double targetLength = vertical ? target.Height : target.Width;
        double panelLength = vertical ? height : width;
        // The limit keeps a quarter of the shorter length overlapping along the edge: target 400
        // and panel 200 give 300 − 50 = 250, so a slide of 250 still leaves 50 units side by side.
        double maximumSlide = (targetLength + panelLength) / 2 - Math.Min(targetLength, panelLength) * 0.25;
        slide = Math.Clamp(slide, -maximumSlide, maximumSlide);
        double centred = 0;
        double aligned = (panelLength - targetLength) / 2;
        double opposite = (targetLength - panelLength) / 2;
        // For a Top panel with target width 400 and panel width 200, the candidates are 0
        // (centred), −100 (left edges line up) and +100 (right edges line up). A slide of 92 with
        // magnet 10 snaps to 100. With the default magnet of 0, slide is only replaced by a
        // candidate equal to it.
        if (new[] { centred, aligned, opposite }.OrderBy(candidate =>
            Math.Abs(candidate - slide)).First() is var snap && Math.Abs(snap - slide) <= magnet) slide = snap;
        // Left and Right share the target's vertical centre and Top and Bottom its horizontal
        // centre, each before slide is added; any side other than Left, Right or Top is placed
        // below.
        return side switch
        {
            DockSide.Left => new LayoutBox(target.X - gap - width, target.Y + (target.Height - height) / 2 + slide, width, height),
            DockSide.Right => new LayoutBox(target.X + target.Width + gap, target.Y + (target.Height - height) / 2 + slide, width, height),
            DockSide.Top => new LayoutBox(target.X + (target.Width - width) / 2 + slide, target.Y - gap - height, width, height),
            _ => new LayoutBox(target.X + (target.Width - width) / 2 + slide, target.Y + target.Height + gap, width, height)
        };
    }

    /// <summary>
    /// Overwrites the box of each visible window attached to another visible window with an EdgeBox
    /// beside its target. The walk is depth-first, so a target's final box is settled before the
    /// windows hanging from it are placed.
    /// </summary>
    private void ApplyEdgeSlides(Dictionary<Guid, LayoutBox> boxes)
    {
        HashSet<Guid> visited = new();
        HashSet<Guid> visiting = new();
        foreach (HubWindow window in Windows.Where(window => window.Visible)) ApplyEdgeSlide(window);
        return;

        void ApplyEdgeSlide(HubWindow window)
        {
            // visited skips windows already done; visiting stops recursion when a chain of
            // AttachedTo links loops back on itself.
            if (visited.Contains(window.Id) || !visiting.Add(window.Id)) return;
            if (window.AttachedTo is { } targetId && targetId != window.Id)
            {
                HubWindow? target = Windows.FirstOrDefault(candidate => candidate.Id == targetId && candidate.Visible);
                // A target that is hidden, missing or already on the current path is ignored, and
                // the window keeps its tree box.
                if (target is not null && !visiting.Contains(targetId))
                {
                    ApplyEdgeSlide(target);
                    // Both boxes must exist; the attached window's own LayoutOffset is discarded
                    // here, because the EdgeBox is built from the target's box alone.
                    if (boxes.TryGetValue(targetId, out LayoutBox targetBox) && boxes.ContainsKey(window.Id))
                        boxes[window.Id] = EdgeBox(targetBox, window.Width, window.Height,
                            window.AttachedSide, window.EdgeSlide, Gap);
                }
            }
            visiting.Remove(window.Id);
            visited.Add(window.Id);
        }
    }

    /// <summary>
    /// Docks moving beside target and then attaches it to that edge at slide. All other visible
    /// windows stay where they were. Returns false, changing nothing, when slide is NaN or infinite
    /// or the dock would be refused.
    /// </summary>
    public bool Attach(Guid moving, Guid target, DockSide side, double slide)
    {
        if (!double.IsFinite(slide) || PreviewDock(moving, target, side) is null) return false;
        // Positions of every other visible window before the change, used later to undo the shift
        // caused by rebuilding the tree.
        Dictionary<Guid, (double X, double Y)> expected = Windows.Where(window => window.Visible && window.Id != moving)
            .ToDictionary(window => window.Id, window => (window.X, window.Y));
        // Windows hanging from moving are detached, so they stay in place instead of following it.
        foreach (HubWindow window in Windows.Where(window => window.AttachedTo == moving)) window.AttachedTo = null;
        if (!Dock(moving, target, side)) return false;
        HubWindow selected = Windows.First(window => window.Id == moving);
        // Walks the attachment chain upward from target. If it reaches moving or any window twice,
        // that link is cut: when target was itself attached to moving, target.AttachedTo becomes
        // null, so the new link cannot form a loop.
        HashSet<Guid> seen = new() { moving };
        HubWindow current = Windows.First(window => window.Id == target);
        while (current.AttachedTo is { } parentId)
        {
            if (!seen.Add(parentId)) { current.AttachedTo = null; break; }
            HubWindow? parent = Windows.FirstOrDefault(window => window.Id == parentId);
            if (parent is null) break;
            current = parent;
        }
        selected.AttachedTo = target; selected.AttachedSide = side;
        selected.EdgeSlide = slide; Reflow();
        // Unattached windows, and windows whose parent is not among the recorded ones, get their
        // offset changed by how far the reflow moved them. Windows attached to a recorded window
        // instead follow their parent's restored box.
        foreach (HubWindow window in Windows.Where(window => window.Visible
            && window.Id != moving)) if (window.AttachedTo is not { } parentId || !expected.ContainsKey(parentId))
        {
            (double x, double y) = expected[window.Id]; window.LayoutOffsetX += x - window.X;
            window.LayoutOffsetY += y - window.Y;
        }
        // A second pass applies the corrected offsets, and the edge boxes are recomputed from
        // them.
        Reflow();
        return true;
    }

    /// <summary>
    /// Leaves hold a WindowId; inner nodes hold First, Second and Horizontal, with Horizontal
    /// placing First left of Second and otherwise above it.
    /// </summary>
    public DockNode? Layout { get; set; }

    /// <summary>
    /// Ids must be unique, because every lookup below takes the first window with a given id;
    /// Reflow then finds a spot for the new window if it is visible.
    /// </summary>
    public void Add(HubWindow window)
    {
        if (Windows.Any(item => item.Id == window.Id)) throw new ArgumentException("That window is already in the workspace.");
        Windows.Add(window); Reflow();
    }

    /// <summary>
    /// Also drops the window's content placement and every hand panel bound to its content target;
    /// Reflow then prunes its leaf.
    /// </summary>
    public void Remove(HubWindow window)
    {
        Windows.Remove(window); ContentWindows.Remove(window.Id);
        foreach (FollowTarget target in HandPanels.Where(item => item.Value.Target == WindowTarget.Content(window.Id)).Select(item => item.Key).ToArray()) HandPanels.Remove(target);
        Reflow();
    }

    /// <summary>
    /// seen is filled by Prune with the ids already in the tree, so only visible windows absent
    /// from it are inserted, one at a time in list order.
    /// </summary>
    public void Reflow()
    {
        HashSet<Guid> ids = Windows.Where(window => window.Visible).Select(window => window.Id).ToHashSet();
        HashSet<Guid> seen = new();
        Layout = Prune(Layout, ids, seen);
        foreach (HubWindow window in Windows.Where(window => window.Visible && !seen.Contains(window.Id))) Layout = Insert(Layout, window.Id);
        ApplyDockGeometry(ComputeBoxes(Layout));
    }

    /// <summary>
    /// Clears every attachment, slide and offset and rebuilds the tree from nothing, so windows are
    /// packed purely by the Insert score in list order.
    /// </summary>
    public void Compact()
    {
        foreach (HubWindow window in Windows) { window.AttachedTo = null; window.EdgeSlide = 0; window.LayoutOffsetX = 0; window.LayoutOffsetY = 0; }
        Layout = null; Reflow();
    }

    /// <summary>
    /// Returns null when either window is unknown or hidden, moving is locked, the two are the
    /// same, side is not a defined DockSide, or target is not in the tree.
    /// </summary>
    public DockPreview? PreviewDock(Guid movingId, Guid targetId, DockSide side)
    {
        HubWindow? moving = Windows.FirstOrDefault(window => window.Id == movingId);
        HubWindow? target = Windows.FirstOrDefault(window => window.Id == targetId);
        if (moving is null || target is null || moving.Locked || !moving.Visible || !target.Visible || movingId == targetId) return null;
        if (!Enum.IsDefined(side)) return null;
        DockNode? proposed = PreviewInsert(movingId, targetId, side);
        if (proposed is null) return null;

        // The moving window's attachment is lifted during the computation so ApplyEdgeSlides does
        // not pull it to an edge. The finally block puts the attachment back even if box
        // computation throws.
        var standalone = moving.AttachedTo;
        moving.AttachedTo = null;
        Dictionary<Guid, LayoutBox> previewBoxes;
        try { previewBoxes = ComputeBoxes(proposed); }
        finally { moving.AttachedTo = standalone; }

        if (previewBoxes.TryGetValue(movingId, out LayoutBox movingBox))
        {
            // Moving's own offset is taken out, so the preview shows the plain slot it would get,
            // matching the offsets that Dock resets.
            previewBoxes[movingId] = movingBox with { X = movingBox.X - moving.LayoutOffsetX, Y = movingBox.Y - moving.LayoutOffsetY };
        }
        // Every box is shifted so the target stays where it is on screen: a target now at (500, 0)
        // whose new box is at (300, 0) gives deltaX 200, applied to all boxes.
        LayoutBox targetBox = previewBoxes[targetId]; double deltaX = target.X - targetBox.X, deltaY = target.Y - targetBox.Y;
        foreach (Guid id in previewBoxes.Keys.ToArray()) { LayoutBox box = previewBoxes[id]; previewBoxes[id] = box with { X = box.X + deltaX, Y = box.Y + deltaY }; }
        return new DockPreview(targetId, side, previewBoxes, deltaX, deltaY);
    }

    /// <summary>
    /// Refuses anything PreviewDock refuses. Unlike the preview, it applies the boxes as computed,
    /// centred on the origin without the delta, and it leaves other windows' attachments alone.
    /// </summary>
    public bool Dock(Guid movingId, Guid targetId, DockSide side)
    {
        if (PreviewDock(movingId, targetId, side) is null) return false;
        HubWindow moving = Windows.First(window => window.Id == movingId);
        moving.AttachedTo = null; moving.EdgeSlide = 0; moving.LayoutOffsetX = 0; moving.LayoutOffsetY = 0;
        Layout = PreviewInsert(movingId, targetId, side);
        ApplyDockGeometry(ComputeBoxes(Layout));
        return true;
    }

    /// <summary>
    /// Finds the visible window, other than moving, whose rectangle grown by padding contains the
    /// point, preferring the one whose centre is nearest in size-relative terms. It then picks the
    /// side facing the point.
    /// </summary>
    public DockPreview? PreviewAt(Guid movingId, double x, double y, double padding = 40)
    {
        HubWindow? target = Windows.Where(window => window.Visible && window.Id != movingId
            && x >= window.X - padding && x <= window.X + window.Width + padding && y >= window.Y - padding && y <= window.Y + window.Height + padding)
            .OrderBy(window => Math.Pow((x - window.X - window.Width / 2) / window.Width, 2) + Math.Pow((y - window.Y - window.Height / 2) / window.Height, 2)).FirstOrDefault();
        if (target is null) return null;
        // Distance is to the nearest of the four edge lines. For a 400 × 200 window at (0, 0) and
        // the point (390, 100), the distances are 390, 10, 100 and 100, so it is 10 and the point
        // is accepted; a point deep inside a large window is rejected.
        double distance = Math.Min(Math.Min(Math.Abs(x - target.X), Math.Abs(x - target.X - target.Width)), Math.Min(Math.Abs(y - target.Y), Math.Abs(y - target.Y - target.Height)));
        if (distance > padding) return null;
        double normalizedX = (x - target.X - target.Width / 2) / target.Width;
        double normalizedY = (y - target.Y - target.Height / 2) / target.Height;
        // The same point gives normalised offsets 0.475 and 0, so the horizontal offset wins and
        // the side is Right.
        DockSide side = Math.Abs(normalizedX) > Math.Abs(normalizedY)
            ? (normalizedX < 0 ? DockSide.Left : DockSide.Right)
            : (normalizedY < 0 ? DockSide.Top : DockSide.Bottom);
        return PreviewDock(movingId, target.Id, side);
    }

    /// <summary>
    /// Builds the would-be tree from the visible windows without moving. It returns null if target
    /// has no leaf there.
    /// </summary>
    private DockNode? PreviewInsert(Guid movingId, Guid targetId, DockSide side)
    {
        HashSet<Guid> ids = Windows.Where(window => window.Visible && window.Id != movingId).Select(window => window.Id).ToHashSet();
        DockNode? root = Prune(Layout, ids, new());
        if (!Contains(root, targetId)) return null;
        return InsertRelative(root, targetId, movingId, side);
    }

    /// <summary>
    /// Greedy placement: it tries every existing leaf on every side, plus wrapping the whole tree
    /// on every side. The score is the bounding box's aspect-ratio term plus 0.35 × its wasted-area
    /// fraction, and the lowest score wins.
    /// </summary>
    private DockNode Insert(DockNode? root, Guid id)
    {
        if (root is null) return new DockNode { WindowId = id };
        DockNode? best = null;
        double bestScore = double.PositiveInfinity;
        foreach (Guid? anchor in LeafIds(root).Select(value => (Guid?)value).Append(default))
            foreach (DockSide side in Enum.GetValues<DockSide>()) {
                // With Gap 16, two 400 × 200 windows side by side span 816 × 200, scoring about
                // 1.406 + 0.007. Stacked, they span 400 × 416, scoring about 0.039 + 0.014, so
                // stacking is chosen.
                DockNode candidate = anchor is { } anchorId
                    ? InsertRelative(root, anchorId, id, side) : Insert(root, new DockNode { WindowId = id }, side);
                (double width, double height) = DimensionsOf(candidate); double area = LeafIds(candidate)
                    .Sum(leaf => AreaOf(leaf)); double score = Math.Abs(Math.Log(width / height)) + 0.35 * (width * height / area - 1);
                // A candidate must be lower by more than 1e-9, so on a tie the earliest leaf and
                // side in enumeration order is kept.
                if (score < bestScore - 1e-9) { bestScore = score; best = candidate; }
            }
        return best!;
    }

    /// <summary>
    /// target is the existing subtree and root the node being added. root goes First for Left and
    /// Top, so it lands left of or above target.
    /// </summary>
    private static DockNode Insert(DockNode target, DockNode root, DockSide side) => new()
    {
        Horizontal = side is DockSide.Left or DockSide.Right,
        First = side is DockSide.Left or DockSide.Top ? root : target,
        Second = side is DockSide.Left or DockSide.Top ? target : root
    };

    /// <summary>
    /// Copies each split node on the way down and returns other leaves unchanged, so the input tree
    /// is not modified.
    /// </summary>
    private static DockNode InsertRelative(DockNode node, Guid anchorId, Guid id, DockSide side)
    {
        if (node.WindowId == anchorId) return Insert(node, new DockNode { WindowId = id }, side);
        if (node.WindowId is not null) return node;
        return new DockNode
        {
            Horizontal = node.Horizontal,
            First = InsertRelative(node.First!, anchorId, id, side),
            Second = InsertRelative(node.Second!, anchorId, id, side)
        };
    }

    /// <summary>
    /// Returns a new tree containing only leaves whose id is in ids, keeping the first occurrence
    /// of a duplicate in First-then-Second order. A split left with one child is replaced by that
    /// child, and null means nothing remained.
    /// </summary>
    private static DockNode? Prune(DockNode? node, HashSet<Guid> ids, HashSet<Guid> seen)
    {
        if (node is null) return null;
        if (node.WindowId is { } id) return ids.Contains(id) && seen.Add(id) ? new DockNode { WindowId = id } : null;
        DockNode? first = Prune(node.First!, ids, seen), second = Prune(node.Second!, ids, seen);
        return first is null ? second : second is null ? first : new DockNode { Horizontal = node.Horizontal, First = first, Second = second };
    }

    /// <summary>
    /// Yields leaf ids in the same First-then-Second order that Insert enumerates anchors in.
    /// </summary>
    private static IEnumerable<Guid> LeafIds(DockNode? node)
    {
        if (node is null) yield break;
        if (node.WindowId is { } id) yield return id;
        else
        {
            foreach (Guid value in LeafIds(node.First!)) yield return value;
            foreach (Guid value in LeafIds(node.Second!)) yield return value;
        }
    }

    private static bool Contains(DockNode? node, Guid id) => node is not null && LeafIds(node).Contains(id);

    /// <summary>
    /// The size of a split is its children laid end to end with Gap between them along its axis,
    /// and the larger child across it: two 400 × 200 leaves side by side give 816 × 200.
    /// </summary>
    private (double Width, double Height) DimensionsOf(DockNode node)
    {
        if (node is null) return (0, 0);
        if (node.WindowId is { } id) { HubWindow window = Windows.First(window => window.Id == id); return (window.Width, window.Height); }
        var first = DimensionsOf(node.First!); var second = DimensionsOf(node.Second!);
        return node.Horizontal ? (first.Width + Gap + second.Width, Math.Max(first.Height, second.Height)) : (Math.Max(first.Width, second.Width), first.Height + Gap + second.Height);
    }

    private double AreaOf(Guid id)
    {
        HubWindow window = Windows.First(item => item.Id == id);
        return window.Width * window.Height;
    }

    private Dictionary<Guid, LayoutBox> ComputeBoxes(DockNode? node)
    {
        Dictionary<Guid, LayoutBox> boxes = new();
        if (node is null) return boxes;
        // The whole layout's bounding box is centred on the origin, so absolute positions shift
        // whenever the tree's size changes.
        var dimensions = DimensionsOf(node); PlaceNode(node, -dimensions.Width / 2, -dimensions.Height / 2, boxes);
        // Offsets are added after tree placement, and edge slides run last, so an attached
        // window's position comes from its target rather than from its own offset.
        foreach (HubWindow window in Windows) if (boxes.TryGetValue(window.Id, out LayoutBox box)) boxes[window.Id] = box with { X = box.X + window.LayoutOffsetX, Y = box.Y + window.LayoutOffsetY };
        ApplyEdgeSlides(boxes);
        return boxes;
    }

    /// <summary>
    /// Lays children out at (x, y), centring each child across the split's axis: in a vertical
    /// split 400 wide, a child 300 wide is indented by 50.
    /// </summary>
    private void PlaceNode(DockNode node, double x, double y, Dictionary<Guid, LayoutBox> boxes)
    {
        var dimensions = DimensionsOf(node);
        if (node.WindowId is { } id) { boxes[id] = new LayoutBox(x, y, dimensions.Width, dimensions.Height); return; }
        var first = DimensionsOf(node.First!); var second = DimensionsOf(node.Second!);
        if (node.Horizontal) { PlaceNode(node.First!, x, y + (dimensions.Height - first.Height) / 2, boxes); PlaceNode(node.Second!, x + first.Width + Gap, y + (dimensions.Height - second.Height) / 2, boxes); }
        else { PlaceNode(node.First!, x + (dimensions.Width - first.Width) / 2, y, boxes); PlaceNode(node.Second!, x + (dimensions.Width - second.Width) / 2, y + first.Height + Gap, boxes); }
    }

    private void ApplyDockGeometry(Dictionary<Guid, LayoutBox> boxes)
    {
        // Only X and Y are written; windows without a box, such as hidden ones, keep their last
        // position.
        foreach (HubWindow window in Windows) if (boxes.TryGetValue(window.Id, out LayoutBox box)) { window.X = box.X; window.Y = box.Y; }
    }

    /// <summary>
    /// Content windows are excluded even when visible.
    /// </summary>
    public bool Presents(HubWindow window) => window.Visible && !ContentWindows.ContainsKey(window.Id);

    /// <summary>
    /// Throws InvalidDataException in any of these cases: a dictionary is null, there are more than
    /// 128 content placements or more than 2 hand panels, or a placement is null, invalid or refers
    /// to an unknown window. It also throws for a hand panel keyed Head or an undefined value, or
    /// one that is null or invalid. The same holds when two hand panels share a target, or one
    /// points to a "content:" id with no placement.
    /// </summary>
    public void ValidateSpatialWindows()
    {
        if (ContentWindows is null || HandPanels is null || ContentWindows.Count > 128 || HandPanels.Count > 2
            || ContentWindows.Any(entry => entry.Value is null || !entry.Value.Valid()
                || !Windows.Any(window => window.Id == entry.Key))
            || HandPanels.Any(entry => entry.Key == FollowTarget.Head || !Enum.IsDefined(entry.Key)
                || entry.Value is null || !entry.Value.Valid())
            || HandPanels.Values.Select(value => value.Target).Distinct().Count() != HandPanels.Count
            || HandPanels.Values.Any(value => WindowTarget.TryId(value.Target, "content:", out Guid target)
                && !ContentWindows.ContainsKey(target)))
            throw new InvalidDataException("Invalid spatial window state.");
    }

    public bool StageMode { get; set; }
    public double? StageHeight { get; set; }
    public int StageListEdge { get; set; } = -1;
    public bool StageListLeft { get; set; }
    public double StagePreviewScale { get; set; } = 1;
    public double StageListAngle { get; set; } = 14;
    public Guid? StageWindowId { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "HUB Workspace";
    /// <summary>
    /// Spacing used both between split children in the dock tree and between an attached window and
    /// its target's edge.
    /// </summary>
    public double Gap { get; set; } = 16;
    public double Scale { get; set; } = 1;
    public FollowTarget Follow { get; set; }
    public double PlacementX { get; set; }
    public double PlacementY { get; set; }
    public double? PlacementXRatio { get; set; }
    public double? PlacementYRatio { get; set; }
    public double? PlacementForwardRatio { get; set; }
    public double PlacementTiltDegrees { get; set; }
    public bool PlacementLevel { get; set; }
    public bool DynamicPlacement { get; set; }
    public bool RememberPosition { get; set; }
    public double PlacementForward { get; set; } = 0.2;
    public double? PlacementDistanceRatio { get; set; }
    public int PlacementDistanceVersion { get; set; }

    /// <summary>
    /// Acts only while PlacementDistanceVersion is 0: any stored ratio is halved once and the
    /// version set to 1, so later calls leave it unchanged.
    /// </summary>
    public void NormalizePlacementDistance()
    {
        if (PlacementDistanceVersion != 0) return;
        if (PlacementDistanceRatio is not null) PlacementDistanceRatio /= 2;
        PlacementDistanceVersion = 1;
    }
    public Dictionary<FollowTarget, PlacementOffset> PlacementOffsets { get; set; } = new();
    public string PlacementLayoutSignature { get; set; } = "hud-v1";
    public Dictionary<FollowTarget, BindingPlacement> BindingPositions { get; set; } = new();
    public Dictionary<FollowTarget, PlacementPose> CustomPositions { get; set; } = new();
    public double KeyboardOffset { get; set; }
    public double KeyboardTiltDegrees { get; set; } = 35;
    public bool KeyboardCenterWorkspace { get; set; }
    public Guid? KeyboardCenterWindowId { get; set; }
    public double Opacity { get; set; } = 1;
    public int? AutoHideSeconds { get; set; }
    public bool AutoHide { get; set; }
    public bool ToolbarFree { get; set; }
    public float ToolbarX { get; set; }
    public float ToolbarY { get; set; }
    public float ToolbarZ { get; set; }

    public bool AutoHideToolbar { get; set; }
    public double ToolbarAlong { get; set; } = 0.5;
    public int ToolbarEdge { get; set; } = 1;
    public int ToolbarAlignment { get; set; } = 1;
    public bool DimContentOnGrab { get; set; } = true;
    public List<HubWindow> Windows { get; set; } = new();
    public Dictionary<Guid, ContentWindowPlacement> ContentWindows { get; set; } = new();
    public Dictionary<FollowTarget, HandPanelBinding> HandPanels { get; set; } = new();
    public List<ExtensionToolbarPin> ExtensionToolbar { get; set; } = new();
    public Dictionary<string, Guid> ExtensionWristBindings { get; set; } = new();
    public List<WorkspaceToolbarConfiguration> ToolbarConfigurations { get; set; } = new();
    public List<WorkspaceToolbarPanel> ToolbarPanels { get; set; } = new();
    public List<ControllerBinding> ControllerBindings { get; set; } = new();

    /// <summary>
    /// Rewrites "content:" targets whose id appears in contents to the mapped id; targets with no
    /// mapping are returned as they were.
    /// </summary>
    internal void RemapContent(Guid previousWorkspace, IReadOnlyDictionary<Guid, Guid> contents)
    {
        string Remap(string target) => WindowTarget.TryId(target, "content:", out Guid old) && contents.TryGetValue(old, out Guid copy)
            ? WindowTarget.Content(copy) : target;
        foreach (WorkspaceToolbarConfiguration configuration in ToolbarConfigurations) configuration.OwnerId = Remap(configuration.OwnerId);
        foreach (WorkspaceToolbarPanel panel in ToolbarPanels)
        {
            if (panel.AttachedTo is { } target) panel.AttachedTo = Remap(target);
            panel.Entries = panel.Entries.Select(entry => {
                JsonNode json = JsonNode.Parse(entry.GetRawText())!;
                // Only entries whose kind object names previousWorkspace are rebound to this
                // workspace's Id and have their target remapped.
                if (json["kind"] is JsonObject prototype && prototype["workspaceId"]?.GetValue<Guid>() == previousWorkspace)
                {
                    prototype["workspaceId"] = Id;
                    if (prototype["target"]?.GetValue<string>() is { } target) prototype["target"] = Remap(target);
                }
                // Every entry is re-serialized from the parsed node, whether or not it was
                // changed.
                return JsonSerializer.SerializeToElement(json);
            }).ToArray();
        }
    }

    /// <summary>
    /// Centre of the bounding box of all visible windows, or (0, 0) when none are visible.
    /// </summary>
    public (double X, double Y) Center()
    {
        HubWindow[] visible = Windows.Where(window => window.Visible).ToArray();
        if (visible.Length == 0) return (0, 0);
        return ((visible.Min(window => window.X) + visible.Max(window => window.X + window.Width)) / 2, (visible.Min(window => window.Y) + visible.Max(window => window.Y + window.Height)) / 2);
    }

    public (double X, double Y) GrabPoint()
    {
        HubWindow[] visible = Windows.Where(window => window.Visible).ToArray();
        // A point 28 units below the lowest visible window's bottom edge, centred horizontally;
        // with no visible windows it is (0, 28).
        return visible.Length == 0 ? (0, 28) : (Center().X, visible.Max(window => window.Y + window.Height) + 28);
    }
}
