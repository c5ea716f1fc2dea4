/*
 * Runs self-checks on panel docking and reports each result with its message text through the
 * caller's check callback. It first tests whether panels in a dock chain are shown as that chain
 * is built, made circular, rooted on a window and then broken. It then builds small dock graphs,
 * resolves them into poses and asks PanelResizeConstraints to limit resizes against a parent, a
 * wall, a sibling and an obstacle. Each scenario builds its own graph and scene, so the only thing
 * the sections share is the callback.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IDisposable
{
	private static void RunDockConstraintChecks(Action<bool, string> check)
	{
		// The host gets no-op callbacks and is disposed when the chain checks end.
		using (HubController host = new HubController(static (string _) => { }, false, null, static (uint _) => { }, null, null, null, false))
		{
			// Builds the chain root, first, second, leaf; the check below expects the leaf to be
			// shown while an id that was never attached is not.
			host.panelDocks.Attach(UiStrings.DockChainFirstId(), new PanelDock(UiStrings.DockRootId(), DockSide.Right, 0f, null, null));
			host.panelDocks.Attach(UiStrings.DockChainSecondId(), new PanelDock(UiStrings.DockChainFirstId(), DockSide.Bottom, 0f, null, null));
			host.panelDocks.Attach(UiStrings.DockChainLeafId(), new PanelDock(UiStrings.DockChainSecondId(), DockSide.Left, 0f, null, null));
			check(host.IsPanelShown(UiStrings.DockChainLeafId()) && !host.IsPanelShown(UiStrings.DockChainMissingId()), UiStrings.DockChainInitialMessage());
			// Redocking first onto leaf closes the loop first, leaf, second, first, and the leaf
			// is then expected to be hidden.
			host.panelDocks.Links[UiStrings.DockChainFirstId()] = new PanelDock(UiStrings.DockChainLeafId(), DockSide.Right, 0f, null, null);
			check(!host.IsPanelShown(UiStrings.DockChainLeafId()), UiStrings.DockChainReparentMessage());
			// Clearing the windows first leaves exactly one window, whose key is the prefix plus
			// its Id.
			host.Active.Windows.Clear();
			HubWindow window = new();
			host.Active.Add(window);
			// With first docked to that window key, the leaf is expected to be shown again.
			host.panelDocks.Links[UiStrings.DockChainFirstId()] = new PanelDock(UiStrings.WindowKeyPrefix() + window.Id, DockSide.Top, 0f, null, null);
			check(host.IsPanelShown(UiStrings.DockChainLeafId()), UiStrings.DockChainWindowMessage());
			// Removing the window breaks the chain, so the leaf is expected to be hidden once
			// more.
			host.Active.Windows.Clear();
			check(!host.IsPanelShown(UiStrings.DockChainLeafId()), UiStrings.DockChainClearedMessage());
		}
		// Each DockSide is tried with 3 positions and 7 gaps, so 21 cases per side.
		foreach (DockSide side in Enum.GetValues<DockSide>())
			foreach (float position in new[] { -1f, 0f, 1f })
				foreach (float gap in new[] { -80f, -40.445244f, 0f, 25f, 40.445244f, 43.39575f, 80f })
				{
					// pair holds the link and the parent state that CreateDockState reads; parent
					// must be set from the resolved scene before the constraints are built.
					DockPoseFactory pair = new();
					PanelDockGraph graph = new();
					// The parent is rotated and moved so the checks run off-axis; the target
					// starts at .3 by .25, the same size passed to Limit below.
					Dictionary<string, DockPanelState> scene = new() { [UiStrings.ResizeParentId()] = new DockPanelState(Matrix4x4.CreateRotationZ(.3f) * Matrix4x4.CreateRotationX(.2f) * Matrix4x4.CreateTranslation(.2f, .5f, -1f), .8f, FloatingPanelNear, true, 1, true), [UiStrings.ResizeTargetId()] = new DockPanelState(Matrix4x4.Identity, .3f, .25f, true, 1, true), [UiStrings.ResizeChildId()] = new DockPanelState(Matrix4x4.Identity, .2f, HandMaxHeight, true, 1, true) };
					pair.link = new PanelDock(UiStrings.ResizeParentId(), side, position, gap, null);
					graph.Attach(UiStrings.ResizeTargetId(), pair.link);
					// The child sits on the same side and position with no gap, so resizing the
					// target must carry the child with it.
					graph.Attach(UiStrings.ResizeChildId(), new PanelDock(UiStrings.ResizeTargetId(), side, position, 0f, null));
					Dictionary<string, DockPanelState> resolved = graph.ResolveAll(scene, 0, null);
					pair.parent = resolved[UiStrings.ResizeParentId()];
					PanelResizeConstraints constraints = new PanelResizeConstraints(UiStrings.ResizeTargetId(), resolved, graph.Links, pair.CreateDockState, null);
					bool reachable = true;
					foreach (Vector2 size in new[] { new Vector2(.52f, .4f), new Vector2(HandMaxWidth, .2f), new Vector2(.35f, .5f) })
					{
						// Every requested size is expected to be reached within .0001, with the
						// parent left unchanged.
						Vector2 limited = constraints.Limit(new Vector2(.3f, .25f), size, false);
						Dictionary<string, DockPanelState> status = constraints.Scene(limited);
						reachable &= Vector2.Distance(limited, size) < .0001f && status[UiStrings.ResizeParentId()] == pair.parent;
						// The resized target must not overlap its parent or its child.
						reachable &= PanelResizeConstraints.Overlap(status[UiStrings.ResizeTargetId()], pair.parent) == 0 && PanelResizeConstraints.Overlap(status[UiStrings.ResizeTargetId()], status[UiStrings.ResizeChildId()]) == 0;
						// Rebuilds the child pose from the resized target and compares it with the
						// pose that Scene produced.
						Matrix4x4 childPose = PanelDockGraph.Pose(status[UiStrings.ResizeTargetId()], .2f, HandMaxHeight, graph.Links[UiStrings.ResizeChildId()], 0);
						reachable &= Vector3.Distance(childPose.Translation, status[UiStrings.ResizeChildId()].Pose.Translation) < .0001f;
						// The target's facing, +Z through its pose, must match before and after
						// the resize, so resizing may move it but not turn it.
						Vector3 resolvedNormal = Vector3.TransformNormal(Vector3.UnitZ, resolved[UiStrings.ResizeTargetId()].Pose);
						Vector3 adoptedNormal = Vector3.TransformNormal(Vector3.UnitZ, status[UiStrings.ResizeTargetId()].Pose);
						reachable &= Vector3.Distance(resolvedNormal, adoptedNormal) < .0001f;
					}
					// The message ends with the side, position and gap so a failing case can be
					// found.
					check(reachable, $"{UiStrings.ResizeSceneMessage()}{side}{UiStrings.ResizePositionSeparator()}{position}{UiStrings.GapSeparator()}{gap}");
				}
		Vector2 start = new(.2f, .2f);
		// The wall is turned a quarter turn about Y and placed at x .4, so it stands across the X
		// axis in the target's path.
		Dictionary<string, DockPanelState> reflectionScene = new() { [UiStrings.ReflectionTargetId()] = CreateDockStateAt(start), [UiStrings.ReflectionWallId()] = new DockPanelState(Matrix4x4.CreateRotationY(MathF.PI / 2f) * Matrix4x4.CreateTranslation(.4f, 0, 0), .4f, .5f, true, 1, true) };
		PanelResizeConstraints reflection = new PanelResizeConstraints(UiStrings.ReflectionTargetId(), reflectionScene, new Dictionary<string, PanelDock>(), CreateDockStateAt, null);
		// Growing toward width 2 is expected to stop just under .8, where the wall blocks it.
		Vector2 grown = reflection.Limit(start, new Vector2(2, .2f), false);
		check(grown.X is > .79f and < .8f, UiStrings.ReflectionGrowMessage());
		// Shrinking back to the start must not be blocked.
		check(Vector2.Distance(reflection.Limit(grown, start, false), start) < .0001f, UiStrings.ReflectionShrinkMessage());
		foreach (DockSide side in Enum.GetValues<DockSide>())
		{
			DockPoseFactory factory = new();
			// For Left and Right docks the panels share the edge along Y, otherwise along X.
			bool horizontal = side is DockSide.Left or DockSide.Right;
			PanelDockGraph graph = new();
			factory.parent = new DockPanelState(Matrix4x4.Identity, .6f, .6f, true, 1, true);
			Dictionary<string, DockPanelState> scene = new() { [UiStrings.ResizeParentId()] = factory.parent, [UiStrings.ReflectionTargetId()] = new DockPanelState(Matrix4x4.Identity, WorkspaceReturnWidth, WorkspaceReturnWidth, true, 1, true), [UiStrings.SiblingId()] = new DockPanelState(Matrix4x4.Identity, WorkspaceReturnWidth, WorkspaceReturnWidth, true, 1, true) };
			// Target and sibling sit at positions 1 and -1 on the same edge of a .6 parent, so
			// growing along that edge pushes the target toward the sibling.
			factory.link = new PanelDock(UiStrings.ResizeParentId(), side, 1f, 0f, null);
			graph.Attach(UiStrings.ReflectionTargetId(), factory.link);
			graph.Attach(UiStrings.SiblingId(), new PanelDock(UiStrings.ResizeParentId(), side, -1f, 0f, null));
			Dictionary<string, DockPanelState> resolved = graph.ResolveAll(scene, 0, null);
			PanelResizeConstraints constraints = new PanelResizeConstraints(UiStrings.ReflectionTargetId(), resolved, graph.Links, factory.CreateDockState, null);
			Vector2 requested = horizontal ? new Vector2(.25f, .55f) : new Vector2(.55f, .25f);
			Vector2 limited = constraints.Limit(new Vector2(WorkspaceReturnWidth, WorkspaceReturnWidth), requested, false);
			Dictionary<string, DockPanelState> status = constraints.Scene(limited);
			// Along the shared edge the target must stay under .44 and clear of the sibling.
			check((horizontal ? limited.Y : limited.X) < .44f && PanelResizeConstraints.Overlap(status[UiStrings.ReflectionTargetId()], status[UiStrings.SiblingId()]) == 0, $"{UiStrings.SiblingLimitMessage()}{side}");
			// Returning to the starting size must succeed in full.
			Vector2 restored = constraints.Limit(limited, new Vector2(WorkspaceReturnWidth, WorkspaceReturnWidth), false);
			check(Vector2.Distance(restored, new Vector2(WorkspaceReturnWidth, WorkspaceReturnWidth)) < .0001f, $"{UiStrings.SiblingRestoreMessage()}{side}");
			// The cross axis is not blocked and must reach .25 exactly.
			check(Math.Abs((horizontal ? limited.X : limited.Y) - .25f) < .0001f, $"{UiStrings.SiblingCrossAxisMessage()}{side}");
		}
		foreach (DockSide side in Enum.GetValues<DockSide>())
		{
			PanelDockGraph graph = new();
			Dictionary<string, DockPanelState> scene = new() { [UiStrings.SinkRootId()] = new DockPanelState(Matrix4x4.Identity, .3f, .3f, true, 1, true), [UiStrings.ResizeTargetId()] = new DockPanelState(Matrix4x4.Identity, .2f, .2f, true, 1, true), [UiStrings.ResizeChildId()] = new DockPanelState(Matrix4x4.Identity, .2f, .2f, true, 1, true) };
			graph.Attach(UiStrings.ResizeTargetId(), new PanelDock(UiStrings.SinkRootId(), side, 0f, 0f, null));
			graph.Attach(UiStrings.ResizeChildId(), new PanelDock(UiStrings.ResizeTargetId(), side, 0f, 0f, null));
			// The normalized edge center gives the direction of this side; the obstacle goes .9
			// out along it and .016 forward in Z.
			Vector3 edgeDirection = Vector3.Normalize(PanelDockGraph.EdgeCenter(1, 1, side));
			scene[UiStrings.SinkObstacleId()] = new DockPanelState(Matrix4x4.CreateTranslation(edgeDirection * .9f + new Vector3(0, 0, .016f)), HandMaxHeight, HandMaxHeight, true, 1, true);
			Dictionary<string, DockPanelState> resolved = graph.ResolveAll(scene, 0, null);
			PanelResizeConstraints constraints = new PanelResizeConstraints(UiStrings.SinkRootId(), resolved, graph.Links, CreateDefaultDockState, null);
			// Growing the root toward 2 by 2 with true as the last argument; the chain's child
			// must stop short of the obstacle and keep the width under 1.
			Vector2 kept = constraints.Limit(new Vector2(.3f, .3f), new Vector2(2, 2), true);
			Dictionary<string, DockPanelState> status = constraints.Scene(kept);
			check(kept.X < 1 && PanelResizeConstraints.Overlap(status[UiStrings.ResizeChildId()], status[UiStrings.SinkObstacleId()]) == 0, $"{UiStrings.SinkKeepMessage()}{side}");
			// Hiding the obstacle and resolving again is expected to let the full 2 by 2 through,
			// so a hidden panel does not limit the resize.
			scene[UiStrings.SinkObstacleId()] = scene[UiStrings.SinkObstacleId()] with { Visible = false };
			resolved = graph.ResolveAll(scene, 0, null);
			Vector2 cleared = new PanelResizeConstraints(UiStrings.SinkRootId(), resolved, graph.Links, CreateDefaultDockState, null).Limit(new Vector2(.3f, .3f), new Vector2(2, 2), true);
			check(Vector2.Distance(cleared, new Vector2(2, 2)) < .0001f, $"{UiStrings.SinkReleaseMessage()}{side}");
		}
	}
}
