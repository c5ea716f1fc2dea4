/*
 * Places toolbars beside floating panels in 3D and keeps panel state in step with saved
 * placements. BuildPanelLayout and BuildHandLayout turn a panel's size and its toolbar's action
 * count into a DockLayout. ProjectPanelOutlines flattens other panels into 2D obstacle polygons in
 * the overlay plane. FindBestSlot searches edges and offsets for a toolbar envelope that overlaps
 * none of those obstacles, and ResolveToolbarPose turns the chosen slot into a world pose.
 * SyncContentWindows copies saved placements into live ContentWindowState objects, and
 * ApplyPanelState writes live changes back into them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using MitaFen.Core;
namespace MitaFen.Shell {
  internal sealed partial class HubController : global::App.Host.IHeadsetSession, IDisposable {
    /// <summary>
    /// With no chosen slot, Preferred is moved by half the anchor-minus-size width difference on X
    /// and by half the size-minus-anchor height difference on Y. For example, an anchor width of .2
    /// and a size width of .1 shift X by +.05. Motion offset is added only when ReducedMotion is
    /// off and a placement exists.
    /// </summary>
    private Matrix4x4 ResolveToolbarPose(string key, DockPanelState panel, DockLayout layout, Vector2 size) {
      DockSlot selection = toolbarPlacements.GetValueOrDefault(key)?.Selection;
      Vector3 offset = selection == null ? layout.Preferred + new Vector3((layout.AnchorSize.X - size.X) / 2f, (size.Y - layout.AnchorSize.Y) / 2f, 0f) : selection.ComputeOffset(layout, size);
      if (!ReducedMotion && toolbarPlacements.TryGetValue(key, out ToolbarPlacement placement)) offset += GetMotionOffset(placement, FrameTime);
      return global::App.Controls.MatrixMath.Translate(panel.Pose, offset.X, offset.Y, offset.Z);
    }
    /// <summary>
    /// Falls back when there is no placement or the placement has no selected slot yet.
    /// </summary>
    private int GetPanelEdge(string key, int fallback) => toolbarPlacements.GetValueOrDefault(key)?.Selection?.Edge ?? fallback;
    /// <summary>
    /// A null previous layout always counts as changed. Sizes and positions are compared within
    /// small tolerances (1e-5 per dimension, 1e-10 squared distance), while edge, gap, depth and
    /// the cross sizes must match exactly.
    /// </summary>
    private static bool SameLayout(DockLayout previous, DockLayout next) => previous is not null && previous.Edge == next.Edge
      && Math.Abs(previous.BodyWidth - next.BodyWidth) < 1e-05f && Math.Abs(previous.BodyHeight - next.BodyHeight) < 1e-05f
      && Vector2.DistanceSquared(previous.AnchorSize, next.AnchorSize) < 1e-10f && Vector2.DistanceSquared(previous.EnvelopeSize, next.EnvelopeSize) < 1e-10f
      && Vector3.DistanceSquared(previous.Preferred, next.Preferred) < 1e-10f && previous.Gap == next.Gap && previous.Depth == next.Depth
      && previous.CrossAnchorSize == next.CrossAnchorSize && previous.CrossEnvelopeSize == next.CrossEnvelopeSize;
    private DockLayout BuildPanelLayout(string key, PanelState panel, ActionFrame frame, ToolbarItem[] items) {
      (Matrix4x4, float, float) metrics = GetPanelMetrics(key, panel);
      float scale = ResolveWristScale(key);
      // Counts anchor actions at 32 each with 6 between neighbours, plus HelpGap, times the wrist
      // scale; for example, 3 actions give (HelpGap + 96 + 12) * scale.
      float anchorWidth = (HelpGap + frame.AnchorActions.Length * 32 + (frame.AnchorActions.Length - 1) * 6) * scale;
      ToolbarPlacement currentPlacement;
      // While the placement's scope (active id, this panel, its hand panel) is unchanged, the
      // anchor width last requested is kept instead, so the anchor does not resize mid-session; a
      // new scope recomputes it.
      if (toolbarPlacements.TryGetValue(key, out currentPlacement) && Equals(currentPlacement.Scope, (Active.Id, panel, FindHandPanel(key)))) { DockLayout last = currentPlacement.Request; if (last != null) { anchorWidth = last.AnchorSize.X; } }
      int actions = frame.Actions.Length;
      // The envelope applies the same 32 + 6 spacing to all frame actions, giving the toolbar's
      // full extent rather than the anchor's.
      float envelopeWidth = (HelpGap + actions * 32 + (actions - 1) * 6) * scale;
      float height = 44f * scale;
      // Preferred centres the toolbar below the body: half the body height, a scaled 8 gap and
      // half the toolbar height below centre, at depth .003, on edge 1, which EdgeOffset puts on
      // the negative-Y side.
      return new DockLayout(
        metrics.Item2,
        metrics.Item3,
        new Vector2(anchorWidth, height),
        new Vector2(envelopeWidth, height),
        new Vector3(0f, -metrics.Item3 / 2 - 8f * scale - height / 2f, .003f),
        1, 8f * scale, .003f);
    }
    private DockLayout BuildHandLayout(ActionFrame frame) {
      PanelState surface = handWorkspaceView;
      (Matrix4x4, float, float) p = GetPanelMetrics(Localization.UiStrings.HandWorkspaceTarget(), surface);
      int edge = DefaultToolbarEdge;
      // Edges 2 and 3 run vertically, so the long axis moves from X to Y while the thickness stays
      // .055.
      bool vertical = edge >= 2;
      // MeasureFrameWidth results are divided by 800; the first flag true gives the anchor length
      // and false gives the envelope length.
      float anchor = MeasureFrameWidth(frame, true, vertical) / 800f;
      float far = MeasureFrameWidth(frame, false, vertical) / 800f;
      // A free toolbar uses its stored coordinates; otherwise it sits on the default edge, using
      // ToolbarAlignment halved when it is non-negative, else ToolbarAlong.
      Vector3 placement = Active.ToolbarFree ? new Vector3((float)Active.ToolbarX, (float)Active.ToolbarY, (float)Active.ToolbarZ) : GetEdgePosition(edge, Active.ToolbarAlignment >= 0 ? Active.ToolbarAlignment / 2.0 : Active.ToolbarAlong);
      Rect bounds = GetWindowsBounds();
      // The position is made relative to the windows' bounds centre, divided by WorkspaceUnits
      // with Y negated; empty bounds leave it unchanged.
      float centerX = bounds.IsEmpty ? 0f : (float)(bounds.X + bounds.Width / 2) / WorkspaceUnits;
      float centerY = bounds.IsEmpty ? 0f : (float)(-(bounds.Y + bounds.Height / 2)) / WorkspaceUnits;
      Vector2 size = vertical ? new Vector2(.055f, anchor) : new Vector2(anchor, .055f);
      Vector2 envelope = vertical ? new Vector2(.055f, far) : new Vector2(far, .055f);
      // Cross sizes measure the same frame in the opposite orientation, with the .055 thickness on
      // the other axis.
      float crossAnchor = MeasureFrameWidth(frame, true, !vertical) / 800f;
      float crossFar = MeasureFrameWidth(frame, false, !vertical) / 800f;
      return new DockLayout(p.Item2, p.Item3, size, envelope, new Vector3(placement.X - centerX, placement.Y - centerY, placement.Z), edge, .012f, .006f)
        { CrossAnchorSize = vertical ? new Vector2(crossAnchor, .055f) : new Vector2(.055f, crossAnchor), CrossEnvelopeSize = vertical ? new Vector2(crossFar, .055f) : new Vector2(.055f, crossFar) };
    }
    /// <summary>
    /// Across the edge, outside placement puts the centre at half the body extent plus half the
    /// anchor thickness plus Gap. Inside placement uses the room between them minus Gap, never
    /// below zero, scaled by 1 - reduction. along multiplies half the body length. Example: body
    /// height .2, thickness .055 and gap .012, outside on edge 1, give y = -.1395.
    /// </summary>
    private static Vector3 EdgeOffset(DockLayout layout, int edge, float along, bool inside, float reduction = 0) { bool vt = edge >= 2; layout = layout.WithCrossAxis(edge);
      float bs = vt ? layout.BodyWidth : layout.BodyHeight;
      float distance = vt ? layout.AnchorSize.X : layout.AnchorSize.Y;
      float gap = inside ? Math.Max(0, (bs - distance) / 2 - layout.Gap) : (bs + distance) / 2 + layout.Gap; if (inside) gap *= 1 - reduction;
      // Edges 1 and 2 lie on the negative side of their axis.
      if (edge == 1 || edge == 2) gap = -gap;
      if (!vt) return new Vector3(along * layout.BodyWidth / 2, gap, layout.Depth);
      return new Vector3(gap, along * layout.BodyHeight / 2, layout.Depth);
    }
    private static Rect ToRect(Vector3 center, Vector2 size) => new Rect((double)(center.X - size.X / 2), (double)(center.Y - size.Y / 2), (double)size.X, (double)size.Y);
    /// <summary>
    /// One half-plane clip step. Each edge from the previous vertex adds its boundary crossing when
    /// it changes side, and vertices on the kept side (at or above the boundary with keepAbove,
    /// else at or below) are kept. Empty or fully cut input returns an empty list.
    /// </summary>
    private static List<Vector2> ClipPolygonToAxis(IReadOnlyList<Vector2> polygon, int axis, float boundary, bool keepAbove) {
      float SelectAxis(Vector2 point) => axis == 0 ? point.X : point.Y;
      List<Vector2> result = new List<Vector2>(); if (polygon.Count == 0) return result;
      Vector2 previous = polygon[polygon.Count - 1]; float beforeDistance = SelectAxis(previous) - boundary;
      foreach (Vector2 vertex in polygon) { float nextDistance = SelectAxis(vertex) - boundary;
        // The factor is the edge's fraction before the boundary; distances 2 and -1 give 2/3. A
        // side change guarantees the two distances differ, so the denominator is nonzero.
        if (keepAbove ? beforeDistance >= 0 != (nextDistance >= 0) : beforeDistance <= 0 != (nextDistance <= 0)) result.Add(Vector2.Lerp(previous, vertex, beforeDistance / (beforeDistance - nextDistance)));
        if (keepAbove ? nextDistance >= 0 : nextDistance <= 0) result.Add(vertex);
        previous = vertex; beforeDistance = nextDistance; }
      return result;
    }
    /// <summary>
    /// Clips left, right, top and bottom in turn; Rect.Top is its smallest Y, so keepAbove keeps
    /// the inside on both axes.
    /// </summary>
    private static List<Vector2> ClipPolygonToRect(IReadOnlyList<Vector2> polygon, Rect bounds) => ClipPolygonToAxis(ClipPolygonToAxis(ClipPolygonToAxis(ClipPolygonToAxis(polygon, 0, (float)bounds.Left, true), 0, (float)bounds.Right, false), 1, (float)bounds.Top, true), 1, (float)bounds.Bottom, false);
    /// <summary>
    /// Shoelace formula taken unsigned, so winding order does not matter; fewer than three vertices
    /// give 0, and a unit square gives 1.
    /// </summary>
    private static float PolygonArea(IReadOnlyList<Vector2> polygon) { float sum = 0; for (int i = 0; i < polygon.Count; i++) { Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count]; sum += a.X * b.Y - a.Y * b.X; } return Math.Abs(sum) / 2; }
    /// <summary>
    /// For each visible panel, adds the outline of its part between the overlay plane and depth,
    /// and, given a viewer, that part's shadow cast from the viewer onto z = depth, both in
    /// overlay-local XY.
    /// </summary>
    private static List<Vector2[]> ProjectPanelOutlines(Matrix4x4 overlayPose, IReadOnlyList<DockPanelState> panels, float depth, Vector3? viewer = null) {
      Matrix4x4.Invert(overlayPose, out Matrix4x4 worldToOverlay); Vector3? observer = viewer.HasValue ? Vector3.Transform(viewer.GetValueOrDefault(), worldToOverlay) : null;
      List<Vector2[]> obstacles = new List<Vector2[]>();
      // System.Numerics composes row vectors left to right, so this maps panel-local corners into
      // overlay space.
      foreach (DockPanelState panel in panels) { if (!panel.Visible) continue; Matrix4x4 local = panel.Pose * worldToOverlay;
        Vector3[] corners = new[] { new Vector3(-panel.Width / 2, -panel.Height / 2, 0), new Vector3(panel.Width / 2, -panel.Height / 2, 0),
          new Vector3(panel.Width / 2, panel.Height / 2, 0), new Vector3(-panel.Width / 2, panel.Height / 2, 0) }.Select(v => Vector3.Transform(v, local)).ToArray();
        // The slab from 0 to depth is padded by .001 so panels lying in either plane still count.
        float imageMinimum = Math.Min(0, depth) - .001f, imageMaximum = Math.Max(0, depth) + .001f;
        var front = ClipByDepth(corners, imageMinimum, imageMaximum).Select(v => new Vector2(v.X, v.Y)).ToList();
        if (PolygonArea(front) > 1e-8f) obstacles.Add(front.ToArray());
        if (observer.HasValue) { Vector3 o = observer.GetValueOrDefault();
          if (Math.Abs(o.Z - depth) > .0001f) {
            float observerMinimum = Math.Min(o.Z, depth), observerMaximum = Math.Max(o.Z, depth);
            // Trimming .0001 on the observer's side keeps clipped vertices off the observer's
            // depth, where v.Z - o.Z in t would be zero.
            if (o.Z > depth) observerMaximum -= .0001f; else observerMinimum += .0001f;
            // t extends the ray from observer through vertex to z = depth; an observer at z .5,
            // depth 0 and a vertex at .25 give t = 2, doubling the XY offset from the observer.
            Vector2[] above = ClipByDepth(corners, observerMinimum, observerMaximum).Select(v => { float t = (depth - o.Z) / (v.Z - o.Z); return new Vector2(o.X + (v.X - o.X) * t, o.Y + (v.Y - o.Y) * t); }).ToArray();
            if (PolygonArea(above) > 1e-8f) obstacles.Add(above); } } } return obstacles; }
    /// <summary>
    /// Clips on Z, keeping z &gt;= minimum and then z &lt;= maximum, and stops once the polygon is
    /// empty.
    /// </summary>
    private static List<Vector3> ClipByDepth(IReadOnlyList<Vector3> polygon, float minimum, float maximum) {
      List<Vector3> result = polygon.ToList();
      foreach ((float boundary, bool keepAbove) in new[] { (minimum, true), (maximum, false) }) {
        List<Vector3> source = result; result = new List<Vector3>(); if (source.Count == 0) break;
        Vector3 previous = source[source.Count - 1]; float beforeDepth = previous.Z - boundary;
        foreach (Vector3 current in source) { float nextDepth = current.Z - boundary;
          if (keepAbove ? beforeDepth >= 0 != (nextDepth >= 0) : beforeDepth <= 0 != (nextDepth <= 0)) result.Add(Vector3.Lerp(previous, current, beforeDepth / (beforeDepth - nextDepth)));
          if (keepAbove ? nextDepth >= 0 : nextDepth <= 0) result.Add(current);
          previous = current; beforeDepth = nextDepth; }
      }
      return result; }
    /// <summary>
    /// A slot is clear when its envelope, oriented for the slot's edge and grown by .001 per side,
    /// overlaps each obstacle by under 1e-8 area.
    /// </summary>
    private static bool IsSlotClear(DockLayout layout, DockSlot slot, IReadOnlyList<Vector2[]> obstacles) { Vector2 envelope = layout.WithCrossAxis(slot.Edge).EnvelopeSize; Rect bounds = ToRect(slot.ComputeOffset(layout, envelope), envelope); bounds.Inflate(.001, .001); return obstacles.All(obstacle => PolygonArea(ClipPolygonToRect(obstacle, bounds)) < 1e-8f); }
    /// <summary>
    /// Tries the preferred spot first, then an outside pass, then an inside pass; within a pass
    /// each edge is tried and the clear slot nearest desired (default: start) wins.
    /// </summary>
    private static DockSlot FindBestSlot(DockLayout layout, IReadOnlyList<Vector2[]> obstacles, Vector3? desired = null) {
      float SumObstacleGap(Vector3 center, Vector2 size) { Rect area = ToRect(center, size); return obstacles.Sum(obstacle => PolygonArea(ClipPolygonToRect(obstacle, area))); }
      Vector3 start = layout.Preferred + new Vector3(layout.EnvelopeShift, 0);
      if (SumObstacleGap(start, layout.EnvelopeSize) < 1e-8f) return new DockSlot(layout.Edge, 0, false, true, true, 0); DockLayout anchor = layout.WithCrossAxis(layout.Edge);
      bool vt = layout.Edge >= 2;
      float lane = vt ? layout.BodyHeight : layout.BodyWidth, movable = Math.Max(0, (lane - (vt ? anchor.AnchorSize.Y : anchor.AnchorSize.X)) / 2);
      // initial is the clamped start position along the lane in half-lane units, used only by the
      // final fallback.
      float initialTravel = Math.Clamp((vt ? start.Y : start.X) - (vt ? anchor.EnvelopeShift.Y : anchor.EnvelopeShift.X), -movable, movable), initial = lane > 0 ? initialTravel * 2 / lane : 0;
      Vector3 desiredBase = desired.GetValueOrDefault(start);
      // The layout's own edge comes first, then 0 to 3 without repeats.
      int[] edges = new[] { layout.Edge, 0, 1, 2, 3 }.Distinct().ToArray();
      // Pass one keeps the toolbar outside the body, and only the own edge aims at desired. Pass
      // two places it inside, where motion shrinks the inside offset toward the body's centre
      // line.
      foreach (bool sameTurn in new[] { false, true }) {
        DockSlot best = null; float bestError = float.MaxValue;
        foreach (int candidate in edges) { bool vertical = candidate >= 2, sameEdge = !sameTurn && candidate == layout.Edge; DockLayout edge = layout.WithCrossAxis(candidate);
          float targetBody = vertical ? layout.BodyHeight : layout.BodyWidth, envelope = vertical ? edge.EnvelopeSize.Y : edge.EnvelopeSize.X;
          float anchorBody = vertical ? edge.AnchorSize.Y : edge.AnchorSize.X, movableTarget = Math.Max(0, (targetBody - anchorBody) / 2);
          float targetShift = vertical ? edge.EnvelopeShift.Y : edge.EnvelopeShift.X;
          float desiredTravel = (vertical ? desiredBase.Y : desiredBase.X) - targetShift, fallbackTravel = (vertical ? start.Y : start.X) - targetShift;
          // Other edges start centred (-targetShift); every target is clamped so the anchor stays
          // within the body's length.
          float target = Math.Clamp(sameEdge ? desiredTravel : -targetShift, -movableTarget, movableTarget);
          float farthest = Math.Abs(desiredTravel - target) > .00001f ? desiredTravel : fallbackTravel;
          // near is the side of target that the desired position lies on, or 0 if they coincide.
          int near = Math.Abs(farthest - target) > .00001f ? Math.Sign(farthest - target) : 0;
          float halfEnvelope = (vertical ? edge.EnvelopeSize.X : edge.EnvelopeSize.Y) / 2 + .001f;
          float reducedRoom = Math.Max(0, (vertical ? layout.BodyWidth - edge.AnchorSize.X : layout.BodyHeight - edge.AnchorSize.Y) / 2 - layout.Gap);
          var motionCandidates = new List<float> { 0f };
          // Adds ratios 0 and 1, plus for each obstacle corner the ratio that lands the envelope
          // just past it. Since the offset scales by 1 - ratio, ratio = 1 - limit / reducedRoom;
          // room .05 and limit .02 give .6. Only values strictly between 0 and 1 are kept.
          if (sameTurn && reducedRoom > .00001f) {
            motionCandidates.Add(1f);
            foreach (Vector2 corner in obstacles.SelectMany(obstacle => obstacle)) { float alignedCoordinate = vertical ? corner.X : corner.Y;
              foreach (float side in new[] { -1f, 1f }) { float limit = alignedCoordinate + side * (halfEnvelope + .0002f);
                if (candidate == 1 || candidate == 2) limit = -limit;
                float limitRatio = 1 - limit / reducedRoom; if (limitRatio > 0 && limitRatio < 1) motionCandidates.Add(limitRatio); }
            }
          } DockSlot solution = null;
          // Ascending order means the smallest shrink that gives a clear slot wins.
          foreach (float motion in motionCandidates.Distinct().OrderBy(ratio => ratio)) {
            Vector3 reduced = EdgeOffset(layout, candidate, 0, sameTurn, motion);
            float travel = vertical ? reduced.X : reduced.Y;
            var travels = new List<float> { target, -movableTarget, movableTarget };
            // Each obstacle is cut to the band the envelope covers across the edge, and its extent
            // along the edge yields travels just before and just after it.
            foreach (Vector2[] obstacle in obstacles) {
              List<Vector2> interval = ClipPolygonToAxis(obstacle, vertical ? 0 : 1, travel - halfEnvelope, true);
              interval = ClipPolygonToAxis(interval, vertical ? 0 : 1, travel + halfEnvelope, false);
              if (interval.Count == 0) continue;
              float jump = interval.Min(c => vertical ? c.Y : c.X) - envelope / 2 - .001f - targetShift;
              float cross = interval.Max(c => vertical ? c.Y : c.X) + envelope / 2 + .001f - targetShift;
              travels.Add(Math.Clamp(jump - .0001f, -movableTarget, movableTarget)); travels.Add(Math.Clamp(cross + .0001f, -movableTarget, movableTarget));
            }
            // Candidates not opposite near come first, then those closest to target, then those on
            // near's side, then by value; the first clear one is taken. The ratio is travel in
            // half-body units, so .05 on a .4 body gives .25.
            foreach (float travelCandidate in travels.Distinct().OrderBy(item => near != 0 && Math.Sign(item - target) == -near ? 1 : 0).ThenBy(item => Math.Abs(item - target)).ThenBy(item => Math.Sign(item) == near ? 0 : 1).ThenBy(item => item)) { float motionRatio = targetBody > 0 ? travelCandidate * 2 / targetBody : 0;
              DockSlot current = new DockSlot(candidate, motionRatio, sameTurn, false, true, motion);
              if (SumObstacleGap(current.ComputeOffset(layout, edge.EnvelopeSize), edge.EnvelopeSize) < 1e-8f && solution == null) { solution = current; break; }
            } if (solution != null) break;
          }
          // Edges are ranked by squared distance to desiredBase; ties keep the earlier edge.
          if (solution != null) { DockSlot commit = solution; float error = Vector3.DistanceSquared(desiredBase, commit.ComputeOffset(layout, edge.EnvelopeSize)); if (error < bestError) { bestError = error; best = commit; } }
        } if (best != null) return best; }
      // If neither pass finds a clear slot, the own edge at the initial ratio is returned even
      // though it overlaps.
      return new DockSlot(layout.Edge, initial, true, false, false, 0); }
    private static ToolbarItem WithSetting(string settingId, ToolbarItem item, bool exposeWhenSelected = true) { ToolbarItem tool = item with { SettingId = settingId, ExposeWhenSelected = exposeWhenSelected }; return tool; }
    /// <summary>
    /// A negative FrameFirst draws nothing. Otherwise the rectangles at FrameFirst and FrameLast
    /// are merged, grown by 3 and outlined at 75% opacity, and the pushed layer is then popped.
    /// </summary>
    private static void DrawHandHighlight(global::App.HudPainter painter, ActionFrame frame, IReadOnlyList<Rect> rectangles) { if (frame.FrameFirst < 0) return;
      Rect r = rectangles[frame.FrameFirst]; r.Union(rectangles[frame.FrameLast]); r.Inflate(3, 3);
      const double alpha = .75; painter.PushOpacity(alpha); painter.DrawFocusOutline(r, true, 1f, 1.5); painter.PopLayer(); }
    private static bool TryResolveWindowId(string target) => MitaFen.Core.WindowTarget.TryId(target, Localization.UiStrings.WindowTargetPrefix(), out _);
    private static bool IsSpecialTarget(string target) => BuiltinWindowKeys.Contains(target);
    private bool IsManagedTarget(string target) => IsWidgetKey(target) || TryResolveWindowId(target) || IsSpecialTarget(target);
    /// <summary>
    /// Tries the hand workspace, then GetViewForKey, then widgets, then content windows, yielding
    /// null if none match.
    /// </summary>
    private PanelState ResolvePanel(string key) => key == Localization.UiStrings.HandWorkspaceTarget() ? handWorkspaceView : GetViewForKey(key) ?? (PanelState)widgetViews.GetValueOrDefault(key) ?? contentWindows.GetValueOrDefault(key);
    /// <summary>
    /// Drops states whose target IsMissingWindowTarget reports, disposing their toolbar surfaces,
    /// then ensures a state exists for each placement whose window exists. Fields are copied,
    /// Generation bumped and Idle reset only when the placement object itself differs. Because
    /// ApplyPanelState edits placements in place, its writes are not copied back over live state.
    /// </summary>
    private void SyncContentWindows() { foreach (string key in contentWindows.Keys.Where(IsMissingWindowTarget).ToArray()) { contentWindows[key].Toolbar.Surface?.Dispose(); contentWindows.Remove(key); }
      foreach (KeyValuePair<Guid, ContentWindowPlacement> pair in Active.ContentWindows) { HubWindow window = Active.Windows.FirstOrDefault(item => item.Id == pair.Key);
        if (window == null) continue;
        string handle = MitaFen.Core.WindowTarget.Content(pair.Key);
        if (!contentWindows.TryGetValue(handle, out var state)) contentWindows[handle] = state = new ContentWindowState();
        state.Content = window;
        if (!ReferenceEquals(state.State, pair.Value)) { state.State = pair.Value; state.Pose = ToMatrix(pair.Value.Pose); state.Width = pair.Value.Width;
          state.Scale = pair.Value.Scale; state.Open = pair.Value.Open; state.Pinned = pair.Value.Pinned; state.FixedInWorld = pair.Value.FixedInWorld;
          state.AutoHide = pair.Value.AutoHide; state.Opacity = pair.Value.Opacity; state.Visible = true; state.Generation++; state.Idle.Reset(); } }
    }
    private void ApplyPanelState(string key, PanelState panel, bool force = false) {
      // Skipped while the key is learning, and, unless forced, while this key is being resized or
      // hand-dragged.
      if (Learning(key)) return; if (!force && (windowResize?.Key == key || dragHand >= 0 && HandDragTarget == key)) return;
      if (IsSpecialTarget(key)) SaveLayoutState(key, panel);
      else if (panel is WidgetView widget) ApplyPlacement(widget, force);
      else if (panel is ContentWindowState content && Active.ContentWindows.TryGetValue(content.Content.Id, out MitaFen.Core.ContentWindowPlacement placement)) { placement.Pose = ToPlacementPose(panel.Pose); placement.Width = content.Width; placement.Open = panel.Open;
        if (FindHandPanel(key) == null) placement.Scale = panel.Scale; placement.Pinned = panel.Pinned; placement.FixedInWorld = content.FixedInWorld; placement.AutoHide = panel.AutoHide; placement.Opacity = panel.Opacity; } }
    /// <summary>
    /// The hand workspace is centred on the windows' bounds (Y negated, divided by WorkspaceUnits)
    /// with at least .08 width and .06 height; empty bounds use GetWorkspaceOffsetPose.
    /// </summary>
    private (System.Numerics.Matrix4x4, float, float) GetPanelMetrics(string key, PanelState panel) { if (key == Localization.UiStrings.HandWorkspaceTarget()) { Rect b = GetWindowsBounds(); return (b.IsEmpty ? GetWorkspaceOffsetPose() : global::App.Controls.MatrixMath.Translate(groupPose, (float)(b.X + b.Width / 2) / WorkspaceUnits, (float)(-(b.Y + b.Height / 2)) / WorkspaceUnits, 0f), Math.Max(.08f, (float)b.Width / WorkspaceUnits), Math.Max(.06f, (float)b.Height / WorkspaceUnits)); }
      // Width comes from the hand panel when attached, times the panel scale; height follows the
      // content's height-to-width ratio.
      if (panel is ContentWindowState s) { float width = (float)((FindHandPanel(key)?.Width ?? s.Width) * GetPanelScale(key, 0)); return (GetPanelPose(key, s.Pose), width, width * (float)(s.Content.Height / s.Content.Width)); }
      float scale = GetPixelScale(key, panel); return (GetResizedPose(key, panel), scale * GetSurfaceWidth(key, panel), scale * GetSurfaceHeight(key, panel)); }
    /// <summary>
    /// The hand workspace and special targets always count; widgets depend on their definition, and
    /// content windows need visible content plus a saved placement.
    /// </summary>
    private bool IsPanelAvailable(string key, PanelState panel) => key == Localization.UiStrings.HandWorkspaceTarget() || IsSpecialTarget(key) || (panel is WidgetView widget ? IsWidgetAvailable(widget.Definition) : panel is ContentWindowState content && content.Content.Visible && Active.ContentWindows.ContainsKey(content.Content.Id));
  }
}
