/*
 * Builds the gesture hint card that floats in front of the headset user and draws a frame around
 * the grabbed panel. It also keeps floating panels in draw order, places panels in front of the
 * head, and tracks the practice steps. RefreshHints runs UpdateOperationHint and then
 * UpdateGrabFocus. BuildHintCard reads the drag and placement fields (layoutDragHand, dragHand,
 * dragKind, gesture, anchorHand) and picks a CueGroup, which RenderHint turns into a bitmap.
 * PlaceDockedPanels runs PullPanelIntoView, PushPanelApart, PullPanelIntoView again and then
 * SetFloatingForeground, so a panel that still overlaps another is drawn above the others. The
 * practice methods change step flags, clear the cached paint strings and bump helpView.Generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
	/// <summary>
	/// The checks run in priority order and the first match wins, so moving a branch changes which
	/// card shows when several states hold at once. Null means no card, and a window resize always
	/// gives null.
	/// </summary>
	CueGroup? BuildHintCard()
	{
		if (windowResize is not null) return null;
		// A layout drag takes precedence over a plain drag, and a negative value means no hand.
		// The switch maps 1 to the right hand, 0 to the left hand and anything else, including -1,
		// to either hand.
		var dragging = layoutDragHand >= 0 ? layoutDragHand : dragHand;
		string hints = UiStrings.GestureHintKeyHints();
		string pullHand = dragging switch
		{
			1 => UiStrings.GestureHintPullRightHand(),
			0 => UiStrings.GestureHintPullLeftHand(),
			_ => UiStrings.GestureHintPullEitherHand(),
		};
		// Both cues are built before the branches, but only the layout-edit branch below uses
		// them.
		CancelCue panelDragHint = new(hints, pullHand, UiStrings.WorkingToolDropRelease());
		CancelCue dockDragHint = new(UiStrings.GestureHintDoubletap2xGrip(), layoutDragHand == 0
			? UiStrings.GestureHintHoldLeftForMainWindowHere()
			: UiStrings.GestureHintHoldRightForMainWindowHere(), UiStrings.GestureHintOtherHandAction());
		// While editing the layout, the first cue's action depends on LayoutCanCommit. Cues that
		// fail IsScaleIconFree are dropped before the array is built.
		if (layoutDragHand >= 0)
			return new(UiStrings.DockLayoutEditTitle(), new CancelCue[]
			{
				new(UiStrings.GestureHintGrip(), UiStrings.GestureHintMoveACopiesToB(), LayoutCanCommit
					? UiStrings.DockLayoutDropToPosition()
					: UiStrings.DockLayoutSelectTwoActivePanels()),
				panelDragHint,
				dockDragHint
			}.Where(IsScaleIconFree).ToArray());
		if (customPlacement) return new(UiStrings.FloatingStagePlacementTitle(), new CancelCue[]
		{
			new(hints, UiStrings.GestureHintMoveHere(), UiStrings.GestureHintMoveAction()),
			new(UiStrings.GestureHintGrip(), UiStrings.GestureHintIsHere(), UiStrings.FloatingStagePlacementReady())
		}.Where(IsPlacementIconFree).ToArray());
		// In a preview owned by one hand, the pull text names the owning hand and the grip label
		// names the other hand: owner 0 gives left-hand pull text and the right-hand key label.
		if (gesture.Phase == WorkspacePhase.Preview && gesture.SingleHandOwner >= 0) return new(UiStrings.DockOfferTitle(), new CancelCue[]
		{
			new(hints, gesture.SingleHandOwner == 0
				? UiStrings.GestureHintPullLeftHand() : UiStrings.GestureHintPullRightHand(), UiStrings.GestureHintMoveAction()),
			new(Project.SingleHandGripOnly ? UiStrings.GestureHintSingleGrip() : UiStrings.GestureHint2xGrip(),
				BuildHandLabel(gesture.SingleHandOwner == 0
					? UiStrings.GestureHintRightHandKey() : UiStrings.GestureHintLeftHandKey()), UiStrings.GestureHintHoldForDropOptions()),
			PlacementCancelCue
		}.Where(IsPlacementIconFreeAlt).ToArray());
		// A preview with no single owning hand takes its aim text from SharedOptions.Follow, and
		// any follow target other than left or right gives the either-hand text.
		if (gesture.Phase == WorkspacePhase.Preview)
		{
			var desktopLayout = new CancelCue(hints, UiStrings.GestureHintDropPanelOnDesktop(), UiStrings.GestureHintMoveAction());
			string handHere = SharedOptions.Follow switch
			{
				FollowTarget.LeftHand => UiStrings.GestureHintAimLeftHandHere(),
				FollowTarget.RightHand => UiStrings.GestureHintAimRightHandHere(),
				_ => UiStrings.GestureHintAimEitherHandHere(),
			};
			return new(UiStrings.DockOfferTitle(), new CancelCue[]
			{
				desktopLayout,
				new(UiStrings.GestureHintSingleGrip(), handHere, UiStrings.GestureHintHoldForDropOptions()),
				PlacementCancelCue
			}.Where(IsPlacementIconFreeOther).ToArray());
		}
		// The nested ternary gives three results. If LayoutCanCommit and there is no
		// layoutCandidate, the action is drop-to-position. If it can commit and a candidate
		// exists, the action is hold-for-drop-options. If it cannot commit, the action is
		// move-out. The cancel cues are appended after the two gesture cues.
		if (anchorHand >= 0 && dragKind == UiStrings.LayoutDrag()) return new(UiStrings.MainWindowLayoutTitle(),
			new CancelCue[]
			{
				new(UiStrings.GestureHintSingleGrip(), dragHand == 0
					? UiStrings.GestureHintAimLeftHandHere()
					: UiStrings.GestureHintAimRightHandHere(),
					LayoutCanCommit ? layoutCandidate is null
						? UiStrings.DockLayoutDropToPosition() : UiStrings.GestureHintHoldForDropOptions() : UiStrings.GestureHintMoveOutOfRewriting()),
				new(UiStrings.GestureHintDoubletap2xGrip(), dragHand == 0
					? UiStrings.GestureHintHoldLeftForMainWindowHere() : UiStrings.GestureHintHoldRightForMainWindowHere(),
					UiStrings.GestureHintMoveOutOfRewriting())
			}.Concat(GetCancelCues()).Where(IsScaleAndDistanceIconFree).ToArray());
		if (dragHand >= 0)
		{
			// During a drag, an owned scale or distance stick or a keyboard-title drag suppresses
			// the card, so none of the branches below can apply.
			if (scaleStickOwner >= 0 || distanceStickOwner >= 0 || dragKind == UiStrings.KeyboardTitle()) return null;
		}
		// A zoom-handle drag gets the cancel cues plus a reopen cue, but only outside stage mode.
		if (dragHand >= 0 && dragKind == UiStrings.ZoomHandleKey() && !Active.StageMode) return new(UiStrings.GestureHintHelpTitle(),
			GetCancelCues().Append(new CancelCue(UiStrings.GestureHintSingleGrip(), UiStrings.ToastTabDropPanelHere(),
				UiStrings.ToastTabDragReopenHint())).ToArray());
		if (dragHand >= 0 && dragKind == UiStrings.RetentionZoneKey()) return new(UiStrings.RetentionZoneTitle(), GetCancelCues());
		// For a generic grab the title comes from dragKind. The widget and content-window tests
		// come before TryResolveWindowId, so those keys never get the main window layout title,
		// and any unknown kind falls back to the help title.
		if (ScaleGrabbed || anchorHand >= 0)
		{
			string kind = dragKind;
			string title;
			if (kind == UiStrings.KeyboardWindow()) title = UiStrings.KeyboardGrabTitle();
			else if (kind == UiStrings.SettingsWindow()) title = UiStrings.SettingsGrabTitle();
			else if (kind == UiStrings.SourceWindow()) title = UiStrings.SourceWindowGrabTitle();
			else if (IsWidgetKey(kind) || kind == UiStrings.WidgetMenu()) title = LocalizationManager.Lookup(UiStrings.WidgetGrabTitleKey());
			else if (IsContentWindowKey(kind)) title = LocalizationManager.Lookup(UiStrings.ContentWindowGrabTitleKey());
			else if (TryResolveWindowId(kind)) title = UiStrings.MainWindowLayoutTitle();
			else if (kind == UiStrings.PanelToolbarKey()) title = UiStrings.PanelToolbarGrabTitle();
			else title = UiStrings.GestureHintHelpTitle();
			return new(title, GetCancelCues());
		}
		if (StageDeleting) return new(UiStrings.GestureHintKeepTitle(),
		[
			new(UiStrings.GestureHintGrip(), UiStrings.GestureHintIsHere(), UiStrings.GestureHintCancelDeletion()),
			new(UiStrings.GestureHintReleaseIcon(), UiStrings.GestureHintReleaseThisHand(), UiStrings.GestureHintMoveToStage())
		]);
		// The placed-keyboard card shows only while FrameTime is earlier than
		// keyboardReturnHintUntil and the keyboard is open but not docked.
		if (keyboardOpen && !keyboardDocked && FrameTime < keyboardReturnHintUntil) return new(UiStrings.GestureHintPlacedTitle(),
				[new(UiStrings.GestureHintGrip(), UiStrings.GestureHintMoveOrderHere(), UiStrings.GestureHintPlacementComplete())]);
		return null;
	}

	/// <summary>
	/// The canvas is 190 px per cue plus 24 px wide and 100 px tall, so three cues give 594 px.
	/// Each cue gets a column with its icon at y 51, the muted key label 34 px to the right and the
	/// action text below it.
	/// </summary>
	BitmapSource RenderHint(CueGroup descriptor)
	{
		var g = CreateCanvas(descriptor.Cues.Length * 190 + 24, 100, true, null);
		g.DrawLabel(descriptor.Title, 16, 10, 17, null, 0, false, true);
		for (int i = 0; i < descriptor.Cues.Length; i++)
		{
			var cue = descriptor.Cues[i];
			double left = HelpGap + i * 190;
			g.DrawIcon(cue.Icon, left, 51);
			g.DrawLabel(cue.Key, left + 34, 44, 13, Palette.Muted, 150, false, true);
			g.DrawLabel(cue.Action, left + 34, 65, 15, null, 150, false, true);
		}
		return g.RenderBitmap();
	}

	void RefreshHints()
	{
		UpdateOperationHint();
		UpdateGrabFocus();
	}
	/// <summary>
	/// Whenever hints are off, no card applies or the head pose is invalid, the follower is reset
	/// and the notice is hidden, so a stale card never stays in view.
	/// </summary>
	void UpdateOperationHint()
	{
		if (!Project.ShowOperationHints) { hintPoseFollower.Reset(); HideNotice(editModeHint); return; }
		var hint = BuildHintCard();
		if (hint == null || input?.HeadValid != true) { hintPoseFollower.Reset(); HideNotice(editModeHint); return; }
		// The joined title, icons, keys and actions form part of the appearance key, so any change
		// in the card's text gives a different key.
		string content = hint.Title + string.Join(UiStrings.HintActionSeparator(),
			hint.Cues.Select(cue => cue.Icon + cue.Key + ' ' + cue.Action));
		// The surface is created once and reused. Its sort order is reapplied on every update
		// because the foreground panel can change between frames.
		editModeHint ??= new(UiStrings.GestureHintSurface(), ActiveHintSortOrder) { Interactive = false };
		editModeHint.SetSortOrder(ActiveHintSortOrder);
		// The width passed to the follower is the bitmap width scaled by .001, so three cues give
		// .594. The follower is only updated when RenderHint returns true.
		if (RenderHint(editModeHint, UiStrings.GestureHintAppearanceKeyPrefix() + content, () => RenderHint(hint), null, false))
			SetFollowingNoticeAnimation(editModeHint, hintPoseFollower,
				FrameTime, (hint.Cues.Length * 190 + 24) * .001f, false);
	}

	// A single shared frame drawn around whichever floating panel the user is currently grabbing.
	void UpdateGrabFocus()
	{
		// Hides the frame when nothing is grabbed or the grabbed panel's surface is missing or
		// hidden.
		if (!PanelGrabbed) { grabFocus?.SetVisible(false); return; }
		var source = ResolvePanel(dragKind)?.Surface;
		if (source == null || !source.Visible) { grabFocus?.SetVisible(false); return; }
		grabFocus ??= new OverlaySurface(UiStrings.WorkspaceGrabFocusSurface(), FloatingPanelOrder) { Interactive = false };
		// The frame bitmap keeps the source's aspect ratio at a width of 600 px: a 1.2 by 0.8
		// panel gives a height of 400. The height is part of the appearance key, so panels with
		// the same ratio share one render.
		int height = (int)Math.Round(600f * source.Height / source.Width);
		if (!RenderHint(grabFocus, UiStrings.WorkspaceGrabFocusAppearanceKeyPrefix() + height, () => RenderGrabFocus(height), null, false)) return;
		// The frame is offset by .002 on Z from the panel pose and is .006 wider than the panel,
		// so it shows just around the panel's edges.
		grabFocus.SetPlacement(MatrixMath.Translate(source.Pose, 0f, 0f, .002f), source.Width + .006f, 1f);
		grabFocus.SetVisible(true);
	}

	/// <summary>
	/// The opacity bubble key resolves to the current opacityTarget. Any other key goes through
	/// MapFromLinkedKey and stays unchanged when that returns null.
	/// </summary>
	string ResolveOpacityKey(string key)
	{
		if (key == UiStrings.OpacityBubble()) return opacityTarget;
		return MapFromLinkedKey(key) ?? key;
	}

	/// <summary>
	/// The dialog key has its own order. Every other panel gets FloatingPanelOrder, plus one when
	/// it is the foreground panel: with a base of 10, the foreground panel gets 11.
	/// </summary>
	uint PanelOrderFor(string key) => key == DialogKey
		? DialogPanelOrder
		: FloatingPanelOrder + (key == floatingForeground ? 1u : 0u);

	/// <summary>
	/// Hints, tooltips and notices rise by one whenever any panel is foreground, which keeps them
	/// level with the raised panel.
	/// </summary>
	uint ActiveHintSortOrder => FloatingPanelOrder + (floatingForeground.Length > 0 ? 1u : 0u);

	/// <summary>
	/// Stores the new foreground key, then reapplies sort orders to every known panel surface and
	/// toolbar and to the hint-level surfaces, so the whole stack reflects the change at once.
	/// </summary>
	void SetFloatingForeground(string key)
	{
		floatingForeground = key;
		settings?.SetSortOrder(PanelOrderFor(UiStrings.SettingsWindow()));
		sourceWindow?.SetSortOrder(PanelOrderFor(UiStrings.SourceWindow()));
		widgetMenu?.SetSortOrder(PanelOrderFor(UiStrings.WidgetMenu()));
		keyboard?.SetSortOrder(PanelOrderFor(UiStrings.KeyboardWindow()));
		foreach (string panel in new[] { UiStrings.SettingsWindow(), UiStrings.KeyboardWindow(), UiStrings.SourceWindow(), UiStrings.WidgetMenu() })
			GetViewForKey(panel)?.Toolbar.Surface?.SetSortOrder(PanelOrderFor(panel));
		foreach (string learning in LearningWindowKeys)
		{
			var view = surfaces(learning);
			view.Surface?.SetSortOrder(PanelOrderFor(learning));
			view.Toolbar.Surface?.SetSortOrder(PanelOrderFor(learning));
		}
		foreach (var (viewKey, view) in widgetViews)
		{
			view.Surface?.SetSortOrder(PanelOrderFor(viewKey));
			view.Toolbar.Surface?.SetSortOrder(PanelOrderFor(viewKey));
		}
		foreach (var (windowKey, window) in contentWindows)
		{
			window.Surface?.SetSortOrder(PanelOrderFor(windowKey));
			window.Toolbar.Surface?.SetSortOrder(PanelOrderFor(windowKey));
		}
		uint order = ActiveHintSortOrder;
		barTooltip?.SetSortOrder(order);
		editModeHint?.SetSortOrder(order);
		opacityBubble?.SetSortOrder(order);
		foreach (var notice in visibleNotices)
			notice.Surface?.SetSortOrder(order);
	}

	/// <summary>
	/// Returns true when the head is invalid, the pose is more than 10 away vertically, or the head
	/// matrix cannot be inverted. It returns false when the pose is less than .2 in front of the
	/// head, more than 3 away, or faces the head by .1 or less. Otherwise the result compares the
	/// squared off-axis ratio (x²+y²)/z² with FloatingPanelFar.
	/// </summary>
	bool IsPoseOffHead(Matrix4x4 pose)
	{
		if (input is not { HeadValid: true } || Math.Abs(pose.Translation.Y - input.Head.Translation.Y) > 10f
			|| !Matrix4x4.Invert(input.Head, out var toHead))
			return true;
		var local = Vector3.Transform(pose.Translation, toHead);
		if (local.Z >= -.2f || local.LengthSquared() > 9f) return false;
		if (Vector3.Dot(Vector3.TransformNormal(Vector3.UnitZ, pose), input.Head.Translation - pose.Translation) <= .1f) return false;
		return (local.X * local.X + local.Y * local.Y) / (local.Z * local.Z) <= FloatingPanelFar;
	}

	/// <summary>
	/// The gaze is flattened, and its vertical part is clamped to ±.35 before normalising. Looking
	/// 60° down, forward (0,-.866,-.5) becomes (0,-.35,-.5), which normalises to about 35° down. If
	/// the gaze is almost vertical, the raw forward vector is used, and the head's X axis takes
	/// over as the side vector.
	/// </summary>
	static Matrix4x4 PlaceInFront(Matrix4x4 head, float right = 0f, float up = 0f, float distance = FloatingPanelDistance)
	{
		var forward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, head));
		var level = new Vector3(forward.X, 0f, forward.Z);
		var direction = level.LengthSquared() > .0001f
			? Vector3.Normalize(new Vector3(level.X, Math.Clamp(forward.Y, -.35f, .35f), level.Z))
			: forward;
		var side = Vector3.Cross(direction, Vector3.UnitY);
		side = side.LengthSquared() > .0001f ? Vector3.Normalize(side) : Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, head));
		var lift = Vector3.Normalize(Vector3.Cross(side, direction));
		return MatrixMath.LookAt(head.Translation + direction * distance + side * right + lift * up, head.Translation);
	}

	/// <summary>
	/// Anchors are the primary docks unless stage mode is on or there is not exactly one primary
	/// dock. In that case the secondary docks are used if any exist, and the primary docks
	/// otherwise.
	/// </summary>
	Matrix4x4 PlaceDockedPanels(string key, Matrix4x4 requested, float width, float height, bool keepRequested = false)
	{
		SyncPanelDocks();
		var docks = panelDocks.ResolveAll(BuildDockPanelStates(settingsOpen, keyboardOpen),
			(float)SharedOptions.KeyboardTiltDegrees, HasHandPanel);
		var others = docks.Where(entry => CanAttachVisible(entry, key)).Select(entry => entry.Value).ToArray();
		Matrix4x4 head = input is { HeadValid: true } ? input.Head : MatrixMath.Translate(requested, 0f, 0f, FloatingPanelDistance);
		var primary = docks.Where(IsPrimaryAnchor).Select(entry => entry.Value).ToArray();
		var secondary = docks.Where(IsSecondaryAnchor).Select(entry => entry.Value).ToArray();
		var anchors = Active.StageMode || primary.Length != 1 ? secondary.Length != 0 ? secondary : primary : primary;
		bool anchored;
		Matrix4x4 pose;
		// anchored is true only when a nearest anchor was found, or when keepRequested is set and
		// the head is valid.
		if (!keepRequested && input is { HeadValid: true })
			pose = FindNearestPanelPoseFlagged(head, anchors, out anchored);
		else
		{
			pose = requested;
			anchored = keepRequested && input is { HeadValid: true };
		}
		// An anchored panel may sit beyond FloatingPanelFar, up to 2.4, with .05 of slack over its
		// current distance. This keeps the anchored position instead of pulling it in.
		float reach = anchored
			? Math.Max(FloatingPanelFar, Math.Min(2.4f, Vector3.Distance(pose.Translation, head.Translation) + .05f))
			: FloatingPanelFar;
		var state = new DockPanelState(pose, width, height, true, 1f, true);
		state = state with { Pose = PullPanelIntoView(state, head, reach) };
		pose = PushPanelApart(state, head, others);
		// The second pull is needed because pushing along the panel normal can carry it past reach
		// again.
		pose = PullPanelIntoView(state with { Pose = pose }, head, reach);
		state = state with { Pose = pose };
		Matrix4x4.Invert(head, out var inverse);
		var view = GetPanelBounds(state, inverse);
		// A panel that still nearly overlaps another after the push becomes the foreground, which
		// raises its sort order above the others.
		bool overlapping = others.Select(other => GetPanelBounds(other, inverse)).Any(other => IsNearOverlap(other, view));
		SetFloatingForeground(overlapping ? key : UiStrings.EmptyText());
		return pose;
	}

	/// <summary>
	/// The four corners are moved into view space. NearZ is the largest corner Z, closest to the
	/// eye since forward is -Z, and FarZ is the smallest. The screen rectangle divides X and Y by
	/// depth, clamped to at least .05: a corner at (.3,.1,-1.5) maps to (.2,.067).
	/// </summary>
	static DockView GetPanelBounds(DockPanelState panel, Matrix4x4 toView)
	{
		var pose = panel.Pose * toView;
		var screen = Rect.Empty;
		float nearest = float.NegativeInfinity, farthest = float.PositiveInfinity;
		foreach (float x in new[] { -panel.Width / 2f, panel.Width / 2f })
			foreach (float y in new[] { -panel.Height / 2f, panel.Height / 2f })
			{
				var corner = Vector3.Transform(new Vector3(x, y, 0f), pose);
				nearest = Math.Max(nearest, corner.Z);
				farthest = Math.Min(farthest, corner.Z);
				float depth = Math.Max(.05f, -corner.Z);
				screen.Union(new Point(corner.X / depth, corner.Y / depth));
			}
		return new DockView(screen, nearest, farthest);
	}

	/// <summary>
	/// First the offset from the head is scaled down to reach: at distance 3 with reach 2 it is
	/// scaled by 2/3. Then the panel moves back along head Z until its nearest corner is at least
	/// FloatingPanelNear in front. If that moves it beyond reach, the pose falls back to straight
	/// ahead at the clamped distance.
	/// </summary>
	static Matrix4x4 PullPanelIntoView(DockPanelState panel, Matrix4x4 head, float reach = FloatingPanelFar)
	{
		Matrix4x4.Invert(head, out var toHead);
		var local = Vector3.Transform(panel.Pose.Translation, toHead);
		var pose = panel.Pose;
		float distance = local.Length();
		if (distance > reach) local *= reach / distance;
		pose.Translation = Vector3.Transform(local, head);
		var bounds = GetPanelBounds(panel with { Pose = pose }, toHead);
		local.Z -= Math.Max(0f, bounds.NearZ + FloatingPanelNear);
		if (local.LengthSquared() > reach * reach + 1e-6f)
			return MatrixMath.Translate(head, 0f, 0f, -Math.Clamp(distance, FloatingPanelDistance, reach));
		pose.Translation = Vector3.Transform(local, head);
		return pose;
	}

	/// <summary>
	/// The panel moves only along its own +Z normal, and only when that normal points toward the
	/// viewer in head space. limit stops the near edge from coming closer than .7 in front of the
	/// head.
	/// </summary>
	static Matrix4x4 PushPanelApart(DockPanelState panel, Matrix4x4 head, IReadOnlyList<DockPanelState> others)
	{
		Matrix4x4.Invert(head, out var toHead);
		Matrix4x4.Invert(panel.Pose, out var toPanel);
		var normal = Vector3.TransformNormal(Vector3.UnitZ, panel.Pose);
		float approach = Vector3.TransformNormal(normal, toHead).Z;
		if (approach <= 1e-5f) return panel.Pose;
		var start = GetPanelBounds(panel, toHead);
		float limit = Math.Max(0f, (-.7f - start.NearZ) / approach);
		float offset = 0f;
		// Each pass can uncover new overlaps, so there are up to others.Count + 1 passes. The loop
		// stops early once a pass gives no further increase.
		for (int pass = 0; pass <= others.Count; pass++)
		{
			var pose = panel.Pose;
			pose.Translation += normal * offset;
			var bounds = GetPanelBounds(panel with { Pose = pose }, toHead);
			float next = offset;
			foreach (var other in others)
			{
				if (!other.Visible) continue;
				var otherBounds = GetPanelBounds(other, toHead);
				// Only others that lie fully in front of the eye and overlap on screen count. The
				// offset must clear the other panel's frontmost corner, measured in this panel's
				// local Z, by FloatingPanelGap.
				if (otherBounds.FarZ >= -.05f || !bounds.Screen.IntersectsWith(otherBounds.Screen)) continue;
				float front = float.NegativeInfinity;
				var inPanel = other.Pose * toPanel;
				foreach (float x in new[] { -other.Width / 2f, other.Width / 2f })
					foreach (float y in new[] { -other.Height / 2f, other.Height / 2f })
						front = Math.Max(front, Vector3.Transform(new Vector3(x, y, 0f), inPanel).Z);
				next = Math.Max(next, front + FloatingPanelGap);
			}
			next = Math.Min(next, limit);
			if (next <= offset + 1e-6f) return pose;
			offset = next;
		}
		var result = panel.Pose;
		result.Translation += normal * offset;
		return result;
	}

	static Matrix4x4 FindNearestPanelPose(Matrix4x4 head, IEnumerable<DockPanelState> panels) =>
		FindNearestPanelPoseFlagged(head, panels, out _);

	/// <summary>
	/// Invisible panels, panels behind the head and panels facing away are skipped. A gaze ray
	/// hitting the panel scores -1. A hit within WorkspaceReturnWidth horizontally or .22
	/// vertically of the panel scores -.5. Other panels score their squared off-axis ratio and are
	/// dropped above 1, which is 45° off the gaze.
	/// </summary>
	static Matrix4x4 FindNearestPanelPoseFlagged(Matrix4x4 head, IEnumerable<DockPanelState> panels, out bool found)
	{
		Matrix4x4.Invert(head, out var toHead);
		DockPanelState? best = null;
		float bestScore = float.MaxValue, bestDistance = float.MaxValue;
		foreach (var panel in panels)
		{
			if (!panel.Visible) continue;
			var local = Vector3.Transform(panel.Pose.Translation, toHead);
			if (local.Z >= -.05f) continue;
			if (Vector3.Dot(Vector3.TransformNormal(Vector3.UnitZ, panel.Pose), head.Translation - panel.Pose.Translation) <= 0f) continue;
			Matrix4x4.Invert(panel.Pose, out var toPanel);
			var eye = Vector3.Transform(head.Translation, toPanel);
			var ray = Vector3.TransformNormal(Vector3.TransformNormal(-Vector3.UnitZ, head), toPanel);
			float hit = ray.Z < -1e-5f ? -eye.Z / ray.Z : float.PositiveInfinity;
			var point = eye + ray * hit;
			bool inside = hit > 0f && float.IsFinite(hit)
				&& Math.Abs(point.X) <= panel.Width / 2f && Math.Abs(point.Y) <= panel.Height / 2f;
			bool near = !inside && hit > 0f && float.IsFinite(hit)
				&& Math.Abs(point.X) <= panel.Width / 2f + WorkspaceReturnWidth && Math.Abs(point.Y) <= panel.Height / 2f + .22f;
			float score = inside ? -1f : near ? -.5f : (local.X * local.X + local.Y * local.Y) / (local.Z * local.Z);
			if (score > 1f) continue;
			float distance = inside || near ? hit * hit : local.LengthSquared();
			// Scores within 1e-6 of each other are ties, broken by squared distance: the hit
			// distance for ray hits and the center distance for the rest.
			if (score < bestScore - 1e-6f || Math.Abs(score - bestScore) < 1e-6f && distance < bestDistance)
			{
				best = panel;
				bestScore = score;
				bestDistance = distance;
			}
		}
		found = best is not null;
		// Without a candidate, found is false and the pose is placed straight ahead. Otherwise the
		// pose sits FloatingPanelGap in front of the best panel.
		if (best is null) return PlaceInFront(head, 0f, 0f, FloatingPanelDistance);
		return MatrixMath.Translate(best.Pose, 0f, 0f, FloatingPanelGap);
	}

	static string PracticeKey(string key) => LocalizationManager.Lookup(UiStrings.PracticeKeyPrefix() + key);

	/// <summary>
	/// Creates a practice desktop on first request for an id and returns the same instance after
	/// that.
	/// </summary>
	PracticeDesktop PracticeDesktopFor(Guid id)
	{
		if (!practiceDesktops.TryGetValue(id, out var desktop))
			practiceDesktops[id] = desktop = new PracticeDesktop();
		return desktop;
	}

	internal int PracticeCompletedStepCount => practiceStepDone.Count(done => done);

	/// <summary>
	/// Returns the array length when every step is done, so [true,true] gives 2.
	/// </summary>
	internal int FirstPendingStepIndex()
	{
		for (int i = 0; i < practiceStepDone.Length; i++)
			if (!practiceStepDone[i]) return i;
		return practiceStepDone.Length;
	}

	internal void CompletePracticeStep(int step)
	{
		// Out-of-range and already finished steps are ignored, so repeated completion does not
		// invalidate the cached paints again.
		if (step < 0 || step >= practiceStepDone.Length || practiceStepDone[step]) return;
		practiceStepDone[step] = true;
		practiceActionsPaint = practiceHintPaint = practiceSecondaryHintPaint = UiStrings.EmptyText();
		if (helpView.Open)
		{
			helpView.Generation++;
			helpView.Dirty = true;
		}
		nextUi = 0;
	}

	/// <summary>
	/// Applies the change to this controller and, in a practice session with an owner, to the owner
	/// as well. In that case only the owner's project is saved, when the owner persists. The help
	/// view is invalidated in every case.
	/// </summary>
	internal void ApplyToOwners(Action<HubController> change)
	{
		change(this);
		if (isPractice && practiceOwner is { } owner)
		{
			change(owner);
			if (owner.persist) owner.TrySaveProject();
		}
		else if (persist)
			TrySaveProject();
		helpView.Generation++;
		helpView.Dirty = true;
		practiceActionsPaint = practiceHintPaint = practiceSecondaryHintPaint = UiStrings.EmptyText();
		nextUi = 0;
	}

	internal void ExitPractice()
	{
		welcomePanelOpen = false;
		CloseLearningWindows();
		// A practice session also closes the owner's learning windows and sets both exit flags.
		// Outside practice, the practice entry window opens instead.
		if (isPractice)
		{
			practiceOwner?.CloseLearningWindows();
			practiceExit = practiceExitConfirmed = true;
		}
		else
			OpenLearningWindow(UiStrings.PracticeEntryKey());
		nextUi = 0;
	}

	internal void ShowDefaultHelp()
	{
		welcomePanelOpen = false;
		// Switches to the tutorial topic, resets the first offset and marks the help view dirty so
		// it redraws from the start.
		helpTopic = TutorialTopicId;
		helpView.Offsets[0] = 0;
		helpView.Generation++;
		helpView.Dirty = true;
		practiceActionsPaint = UiStrings.EmptyText();
		nextUi = 0;
	}
}
