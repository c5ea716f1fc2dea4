/*
 * Decides whether docked panels are visible, active or dimmed by walking each panel's chain of
 * dock parents, and accepts a proposed dock only when it adds no overlap. It also runs a
 * two-decimal opacity slider bubble anchored beside a toolbar button. Finally it computes and
 * remembers workspace placement poses from binding ratios, head-relative offsets and custom poses.
 * Every parent walk is capped at Links.Count + 1 hops, so a cyclic chain ends with false or 1f
 * instead of looping. Remembered placement offsets are tagged with a JSON stage signature and are
 * dropped as soon as the layout no longer matches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Walks from the key up to its dock root, checking each hop. The frame window and window keys
    /// return their own visibility at once. A panel must resolve and be available, not idle-hidden,
    /// not attached to a hand, and open. At the root the answer is CanOpenPanel. A chain with n
    /// links has at most n parents, so running past n + 1 hops means a cycle and yields false.
    /// </summary>
    private bool IsDockChainVisible(string key)
    {
        if (!IsDockChainClear(key))
            return false;
        for (int hop = 0; hop <= panelDocks.Links.Count; hop++)
        {
            // && binds tighter than ||, so hand-workspace visibility alone is enough.
            if (key == UiStrings.FrameWindow())
                return WorkspaceShown && !idle.Hidden || HandWorkspaceVisible;
            if (key.StartsWith(UiStrings.Wk(), StringComparison.Ordinal))
            {
                string contentKey = key;
                // A window key is the Wk prefix followed by the window Id, for example the prefix
                // plus "7" for window 7.
                return Active.Windows.Any(window => contentKey == UiStrings.Wk() + window.Id.ToString() && IsWindowPresented(window));
            }
            PanelState panel = ResolvePanel(key);
            if (panel == null || !IsPanelAvailable(key, panel) || panel.Idle.Hidden || IsPanelAttachedToHand(key))
                return false;
            // Special targets use their window's open state; other panels use their own Open flag.
            if (!(IsSpecialTarget(key) ? IsWindowOpen(key) : panel.Open))
                return false;
            string parent = GetDockParent(key);
            if (parent == null)
                return CanOpenPanel(key, panel);
            key = parent;
        }
        return false;
    }

    /// <summary>
    /// Returns false when any ancestor is the frame window or a window while the workspace gesture
    /// is in preview, the hand workspace is moving, or the workspace is visible before its
    /// projection is ready. Reaching a root returns true; a cycle exhausts the hops and returns
    /// false.
    /// </summary>
    private bool IsDockChainClear(string key)
    {
        for (int hop = 0; hop <= panelDocks.Links.Count; hop++)
        {
            string parent = GetDockParent(key);
            if (parent == null)
                return true;

            if (parent == UiStrings.FrameWindow() || parent.StartsWith(UiStrings.Wk(), StringComparison.Ordinal))
            {
                if (gesture.Phase == WorkspacePhase.Preview || HandWorkspaceMoving || (gesture.Phase == WorkspacePhase.Visible && !projection.Ready)) return false;
            }

            key = parent;
        }
        return false;
    }

    /// <summary>
    /// Undocked panels are always active. Docked panels need a visible parent chain, and then
    /// follow their root: workspace-owned roots use WidgetWorkspaceActive, panel roots use
    /// IsPanelInteractive.
    /// </summary>
    private bool IsPanelActive(string key)
    {
        string parent = GetDockParent(key);
        if (parent == null) return true;
        if (!IsDockChainVisible(parent)) return false;
        string root = GetDockRoot(parent);
        return root == UiStrings.FrameWindow() || root.StartsWith(UiStrings.Wk(), StringComparison.Ordinal) ? WidgetWorkspaceActive : IsPanelInteractive(root);
    }

    /// <summary>
    /// An existing link, for a panel not held by a hand, is resolved as-is and yields null when
    /// hidden. Otherwise a candidate link from the dock preview is tried and kept only if it raises
    /// no overlap.
    /// </summary>
    private (PanelDock Link, Matrix4x4 Pose, float W, float H)? ResolveDockPlacement(string key, Dictionary<string, DockPanelState> states)
    {
        if (!HasHandPanel(key) && panelDocks.Links.TryGetValue(key, out PanelDock link))
        {
            DockPanelState state = panelDocks.Resolve(key, states, 0f, HasHandPanel);
            return state.Visible ? (link, state.Pose, state.Width, state.Height) : null;
        }
        (PanelDock Link, Matrix4x4 Pose, float W, float H)? candidate = panelDocks.Candidate(key, states, 0f, panelDockPreview, HasHandPanel);
        if (!candidate.HasValue)
        {
            return null;
        }

        // Copies the current links into a separate graph so the candidate can be resolved without
        // touching panelDocks.
        PanelDockGraph trial = new();
        foreach (KeyValuePair<string, PanelDock> entry in panelDocks.Links)
        {
            trial.Attach(entry.Key, entry.Value);
        }

        trial.Attach(key, candidate.Value.Link);
        // Only the trial states mark the candidate as inheriting scale; the caller's dictionary is
        // not modified.
        Dictionary<string, DockPanelState> oldScales = new(states)
        {
            [key] = states[key] with { InheritsScale = true }
        };
        Dictionary<string, DockPanelState> activeBefore = panelDocks.ResolveAll(states, 0f, HasHandPanel);
        Dictionary<string, DockPanelState> activeAfter = trial.ResolveAll(oldScales, 0f, HasHandPanel);
        // Grows the set to all transitive dock children of the key in the trial graph, skipping
        // hand panels. It repeats until a full pass adds nothing.
        HashSet<string> affected = [key];
        bool expanded;
        do
        {
            expanded = false;
            foreach (KeyValuePair<string, PanelDock> entry in trial.Links)
            {
                if (!HasHandPanel(entry.Key) && affected.Contains(entry.Value.Parent))
                {
                    expanded |= affected.Add(entry.Key);
                }
            }
        }
        while (expanded);

        // Each affected panel is compared with every other resolved panel. Overlap that already
        // existed is tolerated; any increase above 1e-08 rejects the candidate.
        foreach (string id in affected)
        {
            foreach (string otherId in activeAfter.Keys)
            {
                if (id != otherId && activeAfter.ContainsKey(id)
                    && PanelResizeConstraints.Overlap(activeAfter[id], activeAfter[otherId])
                        > PanelResizeConstraints.Overlap(activeBefore[id], activeBefore[otherId]) + 1e-08f)
                {
                    return null;
                }
            }
        }
        return candidate;
    }

    /// <summary>
    /// Returns 0.45 when the key or any dock ancestor is what a hand is currently dragging, and 1
    /// otherwise or when grab-dimming is off. The walk stops at the root.
    /// </summary>
    private float GetDragDimFactor(string key)
    {
        if (!Active.DimContentOnGrab || dragHand < 0)
            return 1f;
        for (int hop = 0; hop <= panelDocks.Links.Count; hop++)
        {
            bool workspaceOwned = key == UiStrings.FrameWindow() || key.StartsWith(UiStrings.Wk(), StringComparison.Ordinal);
            // The dragged target covers several cases: the hand's drag target, the wrist target
            // during a wrist drag, any workspace-owned key during workspace drag, scale or action
            // drags, the auxiliary panel, the dragged window, and the source or target of a
            // spatial transfer.
            bool dragged = HandDragTarget == key
                || dragKind == UiStrings.WristWindow() && key == HandWristTarget
                || workspaceOwned && (dragKind == UiStrings.WorkspaceDrag() || dragKind == UiStrings.WorkspaceScaleKind() || dragKind == UiStrings.WorkspaceActions())
                || dragKind == UiStrings.AuxiliaryDragKind() && key == UiStrings.AuxiliaryPanelKey()
                || dragWindow != null && key == UiStrings.Wk() + dragWindow.Id.ToString()
                || spatialTransfer?.Content != null
                    && (key == spatialTransfer.Target || key == UiStrings.Wk() + spatialTransfer.Content.Id.ToString());
            if (dragged)
                return 0.45f;
            string parent = GetDockParent(key);
            if (parent == null)
                break;
            key = parent;
        }
        return 1f;
    }

    private void UpdateSurfaceDim(OverlaySurface surface, string key, double deltaSeconds)
    {
        // The fade is told to dim only when the factor drops below 1, which in practice means the
        // 0.45 case.
        surface?.UpdateGrabFade(GetDragDimFactor(key) < 1f, deltaSeconds, ReducedMotion);
    }

    /// <summary>
    /// Choosing the current target again closes the bubble. A new target first clears the old one,
    /// then records the active workspace id so a workspace switch can be detected. It empties
    /// opacityPainted to force a repaint.
    /// </summary>
    private void ToggleOpacityTarget(string key)
    {
        if (opacityTarget == key)
        {
            ClearOpacityTarget(null);
            return;
        }
        ClearOpacityTarget(null);
        opacityTarget = key;
        opacityWorkspace = Active.Id;
        opacityPainted = UiStrings.Empty();
        nextAccessories = 0;
    }

    /// <summary>
    /// With a key, clearing happens only if that key is the current target; a null key clears
    /// unconditionally.
    /// </summary>
    private void ClearOpacityTarget(string key = null)
    {
        if (key != null && opacityTarget != key)
            return;
        // Ends a press still held on the bubble's slider before the bubble is hidden.
        if (opacityBubble != null && sliderSurface == opacityBubble)
            ReleasePress(true);
        opacityTarget = UiStrings.Empty();
        opacityHits.Clear();
        opacityBubble?.SetVisible(false);
        if (opacityBubble != null)
            opacityBubble.Interactive = false;
        nextAccessories = 0;
    }

    private bool HasPanelOverride(string key)
    {
        // The frame window only takes its hand-panel opacity while the hand workspace is compact.
        return FindHandPanel(key) != null && (key != UiStrings.FrameWindow() || HandWorkspaceCompact);
    }

    private bool IsWorkspaceActive(string key)
    {
        return key == UiStrings.FrameWindow() && !HandWorkspaceCompact ? WidgetWorkspaceActive : IsPanelInteractive(key);
    }

    private double GetTargetOpacity(string key)
    {
        // Lookup order: hand-panel override, then workspace opacity for the frame window, then the
        // panel, defaulting to 1.
        if (HasPanelOverride(key))
            return FindHandPanel(key).Opacity;
        if (key == UiStrings.FrameWindow())
            return Active.Opacity;
        return ResolvePanel(key)?.Opacity ?? 1d;
    }

    private void SetTargetOpacity(string key, double value)
    {
        // Slider callbacks are ignored once the target, workspace or activity has changed, or when
        // the panel has been docked.
        if (opacityTarget != key || opacityWorkspace != Active.Id || !IsWorkspaceActive(key) || GetDockParent(key) != null)
            return;
        // Rounds to two decimals, then clamps. For example 0.456 becomes 0.46 and 0.03 becomes
        // 0.1.
        value = Math.Clamp(Math.Round(value * 100) / 100, 0.1, 1);
        if (HasPanelOverride(key))
        {
            FindHandPanel(key).Opacity = value;
        }
        else if (key == UiStrings.FrameWindow())
        {
            Active.Opacity = value;
        }
        else
        {
            PanelState panel = ResolvePanel(key);
            if (panel != null && IsPanelVisible(key, panel))
            {
                panel.Opacity = value;
                ApplyPanelState(key, panel, false);
            }
        }
        // Clearing the painted key makes the next UpdateOpacityBubble re-render the slider at the
        // new value.
        opacityPainted = UiStrings.Empty();
        nextUi = nextAccessories = 0;
    }

    private BitmapSource RenderOpacityImage()
    {
        // The target is captured at render time, so a stale bitmap's callback names its old target
        // and SetTargetOpacity rejects it.
        string target = opacityTarget;
        HudPainter painter = BuildRenderContext(UiStrings.OpacityBubble(), OpacityWidth, OpacityHeight);
        painter.DrawSliderRow(UiStrings.OpacityLabel(), new Rect(14, 10, 152, 36), GetTargetOpacity(target), value => SetTargetOpacity(target, value), true);
        // The painter's hit regions replace opacityHits so pointer hits match the bitmap just
        // rendered.
        opacityHits = painter.Hits;
        return painter.RenderBitmap();
    }

    /// <summary>
    /// Each call re-checks that the bubble still belongs on screen and clears the target otherwise.
    /// The bubble is created on first use, and its bitmap is uploaded only when paintKey changes.
    /// </summary>
    private void UpdateOpacityBubble()
    {
        if (opacityTarget.Length == 0)
            return;
        // The frame window in full mode anchors to the workspace actions bar; other targets anchor
        // to their panel's toolbar surface.
        OverlaySurface anchor = opacityTarget == UiStrings.FrameWindow() && !HandWorkspaceCompact
            ? workspaceActions
            : ResolvePanel(opacityTarget)?.Toolbar.Surface;
        if (opacityWorkspace != Active.Id || GetDockParent(opacityTarget) != null || !IsWorkspaceActive(opacityTarget)
            || dragHand >= 0 || anchor == null || !anchor.Visible || !anchor.Interactive)
        {
            ClearOpacityTarget(null);
            return;
        }
        opacityBubble ??= new OverlaySurface(UiStrings.OpacityBubble(), ActiveHintSortOrder);
        opacityBubble.SetSortOrder(ActiveHintSortOrder);
        string separator = UiStrings.Separator();
        // Any change in target, opacity, theme, font scale, background transparency or language
        // produces a new key and a repaint.
        string paintKey = $"{opacityTarget}{separator}{GetTargetOpacity(opacityTarget)}{separator}{theme}{separator}{Project.InterfaceFontScale}{separator}{Project.InterfaceBackgroundTransparency}{separator}{LocalizationManager.Current.Code}";
        if (paintKey != opacityPainted)
        {
            opacityBubble.UploadBitmap(RenderOpacityImage());
            opacityPainted = paintKey;
        }
        // The bubble uses the anchor's world-per-logical scale. An anchor 0.4 wide with logical
        // width 400 gives 0.001 per unit, applied to OpacityWidth.
        opacityBubble.SetPlacement(GetBubblePose(anchor), OpacityWidth * anchor.Width / anchor.LogicalWidth, 1f);
        opacityBubble.SetVisible(true);
        opacityBubble.Interactive = true;
    }

    private Matrix4x4 GetBubblePose(OverlaySurface anchor)
    {
        bool workspaceBar = opacityTarget == UiStrings.FrameWindow() && !HandWorkspaceCompact;
        List<HitRegion> hits = workspaceBar ? workspaceActionHits : ResolvePanel(opacityTarget).Toolbar.Hits;
        // Locates the toolbar button whose label equals UiStrings.aiu(); if none is found,
        // ComputeBubblePose centers on the anchor.
        HitRegion button = hits.Find(hit => hit.Label == UiStrings.aiu());
        int edge = GetPanelEdge(opacityTarget, workspaceBar ? ToolbarEdge : 1);
        return ComputeBubblePose(anchor, button, OpacityWidth, OpacityHeight, edge);
    }

    /// <summary>
    /// The button center goes from logical coordinates (origin top-left, y down) to anchor-centered
    /// world offsets with y up. With logical width 400 and a button at X 300 and width 40, the
    /// center 320 gives 320/400 − 0.5 = 0.3 of anchor.Width. Edge then overrides one axis: 0 goes
    /// to +Y, 1 to −Y, 2 to −X and anything else to +X. The offset is half the anchor plus half the
    /// bubble plus a 6-unit gap, scaled.
    /// </summary>
    private static Matrix4x4 ComputeBubblePose(OverlaySurface anchor, HitRegion button, int width, int height, int edge = 1)
    {
        float scale = anchor.Width / anchor.LogicalWidth;
        float x = button == null ? 0f : (float)((button.Bounds.X + button.Bounds.Width / 2) / anchor.LogicalWidth - 0.5) * anchor.Width;
        float y = button == null ? 0f : (float)(0.5 - (button.Bounds.Y + button.Bounds.Height / 2) / anchor.LogicalHeight) * anchor.Height;
        if (edge < 2)
            y = (edge == 0 ? 1 : -1) * (anchor.Height / 2f + (height / 2f + 6f) * scale);
        else
            x = (edge == 2 ? -1 : 1) * (anchor.Width / 2f + (width / 2f + 6f) * scale);
        // The 0.003 local Z offset lifts the bubble off the anchor's plane.
        return MatrixMath.Translate(anchor.Pose, x, y, 0.003f);
    }

    /// <summary>
    /// Builds the gap rectangle between this surface and another in this surface's local frame and
    /// hit-tests the pointer against it. Horizontal mode spans from the near edge of one to the
    /// facing edge of the other along X, limited to their shared Y range. Vertical mode is the same
    /// with the axes swapped. For example, width 1 and another 0.6 wide at X 1.5 give a gap from
    /// 0.5 to 1.2.
    /// </summary>
    private static bool TryIntersectPointer(ControllerState hand, Matrix4x4 surfacePose, float surfaceWidth, float surfaceHeight, Matrix4x4 otherPose, float otherWidth, float otherHeight, bool horizontal, out float distance)
    {
        distance = 0;
        if (!Matrix4x4.Invert(surfacePose, out Matrix4x4 inverse))
            return false;
        Vector3 caps = Vector3.Transform(otherPose.Translation, inverse);
        float min1, max1, min2, max2;
        if (horizontal)
        {
            min1 = caps.X > 0 ? surfaceWidth / 2 : caps.X + otherWidth / 2;
            max1 = caps.X > 0 ? caps.X - otherWidth / 2 : -surfaceWidth / 2;
            min2 = Math.Max(-surfaceHeight / 2, caps.Y - otherHeight / 2);
            max2 = Math.Min(surfaceHeight / 2, caps.Y + otherHeight / 2);
        }
        else
        {
            min1 = Math.Max(-surfaceWidth / 2, caps.X - otherWidth / 2);
            max1 = Math.Min(surfaceWidth / 2, caps.X + otherWidth / 2);
            min2 = caps.Y > 0 ? surfaceHeight / 2 : caps.Y + otherHeight / 2;
            max2 = caps.Y > 0 ? caps.Y - otherHeight / 2 : -surfaceHeight / 2;
        }
        // Overlapping or non-facing surfaces leave an empty span, and no patch is tested.
        if (max1 <= min1 || max2 <= min2)
            return false;
        // The patch sits at the gap's center and at the other surface's local depth.
        Matrix4x4 patch = MatrixMath.Translate(surfacePose, (min1 + max1) / 2, (min2 + max2) / 2, caps.Z);
        return MatrixMath.TryHitTestUv(hand.PointerPose, patch, max1 - min1, max2 - min2, out _, out distance);
    }

    private void ReconcileOpacityTarget(PointerHit hit)
    {
        // Pointing at the bubble itself keeps the target. Any other hit, including a null one,
        // must come from the owner's surface or the target is cleared.
        if (opacityTarget.Length == 0 || hit?.Kind == UiStrings.OpacityBubble())
            return;
        string ownerKind = opacityTarget == UiStrings.FrameWindow() && !HandWorkspaceCompact
            ? UiStrings.WorkspaceActions()
            : MapToLinkedKey(opacityTarget);
        if (hit?.Kind != ownerKind)
            ClearOpacityTarget(null);
    }

    /// <summary>
    /// Stores translation plus a normalized rotation quaternion; ToMatrix rebuilds only rotation
    /// and translation, so any scale in the matrix is lost on a round trip.
    /// </summary>
    private static PlacementPose ToPlacementPose(Matrix4x4 pose)
    {
        Quaternion rotation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(pose));
        Vector3 position = pose.Translation;
        return new PlacementPose
        {
            X = position.X,
            Y = position.Y,
            Z = position.Z,
            Qx = rotation.X,
            Qy = rotation.Y,
            Qz = rotation.Z,
            Qw = rotation.W
        };
    }

    private static Matrix4x4 ToMatrix(PlacementPose pose)
    {
        // System.Numerics multiplies row vectors, so the rotation applies first and the
        // translation after it.
        return Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(new Quaternion(pose.Qx, pose.Qy, pose.Qz, pose.Qw)))
            * Matrix4x4.CreateTranslation(pose.X, pose.Y, pose.Z);
    }

    private Matrix4x4 GetFollowPose()
    {
        // Hand index 0 is the left hand and 1 is the right; any other follow target uses the head.
        return SharedOptions.Follow switch
        {
            FollowTarget.LeftHand => hands[0].RayPose,
            FollowTarget.RightHand => hands[1].RayPose,
            _ => input.Head
        };
    }

    private Matrix4x4 GetWorkspaceOffsetPose()
    {
        (double centerX, double centerY) = GetStageCenter();
        // Converts the stage center from workspace units into pose space with Y negated.
        // SetNormalGroupPose applies the opposite offset, using NormalWorkspaceUnits.
        return MatrixMath.Translate(groupPose, (float)centerX / WorkspaceUnits, (float)(-centerY) / WorkspaceUnits, 0f);
    }

    private void SetNormalGroupPose(Matrix4x4 pose)
    {
        // Compact hand workspaces leave the normal group pose unchanged.
        if (HandWorkspaceCompact)
            return;
        (double centerX, double centerY) = GetStageCenter();
        normalGroupPose = MatrixMath.Translate(pose, (float)(-centerX) / NormalWorkspaceUnits, (float)centerY / NormalWorkspaceUnits, 0f);
    }

    /// <summary>
    /// Produces the layout signature for remembered offsets. Windows are ordered by Id, so list
    /// order alone never changes the string.
    /// </summary>
    private string SerializeStageState()
    {
        return JsonSerializer.Serialize(new
        {
            Version = 3,
            Active.Scale,
            Active.StageMode,
            Active.StageHeight,
            Active.StageListLeft,
            Active.StageListEdge,
            Active.StagePreviewScale,
            Windows = Active.Windows
                .OrderBy(window => window.Id)
                .Select(window => new
                {
                    window.Id,
                    window.X,
                    window.Y,
                    window.Width,
                    window.Height,
                    window.Visible
                })
        });
    }

    private void ClearPlacementOffsets()
    {
        SharedOptions.PlacementOffsets.Clear();
        SharedOptions.PlacementLayoutSignature = UiStrings.Empty();
    }

    private void ResetStalePlacementOffsets()
    {
        // Offsets from a different layout are discarded as a whole, for every follow target.
        if (SharedOptions.PlacementOffsets.Count > 0 && SharedOptions.PlacementLayoutSignature != SerializeStageState())
            ClearPlacementOffsets();
    }

    private void RecordPlacementOffset(bool force = false)
    {
        // Only records during normal adaptive placement with a valid head and at least one window.
        // A visible workspace phase is also required unless force is set.
        if (customPlacement || !SharedOptions.AdaptivePosition || suppressPlacementMemory
            || !force && gesture.Phase != WorkspacePhase.Visible
            || input?.HeadValid != true || GetWindowsBounds().IsEmpty)
            return;
        if (!Matrix4x4.Invert(input.Head, out Matrix4x4 headInverse))
            return;
        // In head space forward is −Z, matching ComputeBindingPose, which places the pose at
        // −distance along the origin's Z.
        Vector3 local = Vector3.Transform(GetWorkspaceOffsetPose().Translation, headInverse);
        // Stale offsets must be cleared before the new signature is written; otherwise old offsets
        // for other follow targets would pass as matching.
        ResetStalePlacementOffsets();
        SharedOptions.PlacementLayoutSignature = SerializeStageState();
        SharedOptions.PlacementOffsets[SharedOptions.Follow] = new PlacementOffset
        {
            Horizontal = local.X,
            Distance = MathF.Max(0.2f, -local.Z)
        };
    }

    /// <summary>
    /// Starts from the binding pose. When a matching offset is remembered for the follow target, it
    /// replaces only the head-local depth with the stored distance and keeps X and Y.
    /// </summary>
    private Matrix4x4 ApplyAdaptivePlacement(Matrix4x4 anchor, bool useMemory = true)
    {
        ResetStalePlacementOffsets();
        Matrix4x4 pose = ComputeBindingPose(anchor, true);
        if (useMemory && SharedOptions.AdaptivePosition && !suppressPlacementMemory
            && SharedOptions.PlacementOffsets.TryGetValue(SharedOptions.Follow, out PlacementOffset offset)
            && input?.HeadValid == true && Matrix4x4.Invert(input.Head, out Matrix4x4 headInverse))
        {
            Vector3 local = Vector3.Transform(pose.Translation, headInverse);
            local.Z = -offset.Distance;
            pose.Translation = Vector3.Transform(local, input.Head);
        }
        return ApplyHandPlacement(pose);
    }

    /// <summary>
    /// placementHands is a bitmask, with −1 meaning not yet set. It starts as the single-hand
    /// owner's bit (owner 1 gives 2) or as 3 for both hands. A hand leaves the mask when it becomes
    /// invalid or unbound, or when it lets go of grip, or of the trigger if it is the single-hand
    /// owner and grip is not required. It cannot rejoin until ResetPlacementState.
    /// </summary>
    private bool UpdatePlacementHand(int handIndex)
    {
        if (placementHands < 0)
        {
            placementHands = gesture.SingleHandOwner >= 0
                                 ? 1 << gesture.SingleHandOwner
                                 : 3;
        }

        ControllerState hand = hands[handIndex];
        if (!hand.Valid || !hand.Bound
            || !(hand.Grip || gesture.SingleHandOwner == handIndex && !Project.SingleHandGripOnly && hand.Trigger))
        {
            placementHands &= ~(1 << handIndex);
        }

        return (placementHands & (1 << handIndex)) != 0;
    }

    private void ResetPlacementState()
    {
        placementHands = -1;
        placementStickOwner = -1;
        Array.Clear(placementStickReady);
    }

    /// <summary>
    /// Arbitrates stick ownership. A hand becomes ready only after its stick rests below 0.25. The
    /// first ready hand that then pushes to 0.25 or more becomes owner and gets a haptic pulse.
    /// Ownership ends when the owner's stick falls below 0.25. A stick already pushed when
    /// scrolling becomes possible cannot take over.
    /// </summary>
    private Vector2 GetScrollStickInput()
    {
        for (int i = 0; i < 2; i++)
        {
            if (!CanScrollHand(i))
            {
                placementStickReady[i] = false;
                if (placementStickOwner == i)
                    placementStickOwner = -1;
            }
            else if (GetHandScrollMagnitude(i) < .25f)
            {
                placementStickReady[i] = true;
            }
        }

        if (placementStickOwner >= 0 && GetHandScrollMagnitude(placementStickOwner) < .25f)
            placementStickOwner = -1;
        if (placementStickOwner < 0)
        {
            for (int i = 0; i < 2; i++)
            {
                if (CanScrollHand(i) && placementStickReady[i] && GetHandScrollMagnitude(i) >= .25f)
                {
                    placementStickOwner = i;
                    PulseHaptic(i);
                    break;
                }
            }
        }

        if (placementStickOwner < 0)
            return Vector2.Zero;
        int owner = placementStickOwner;
        int other = 1 - owner;
        // While one hand owns the stick, pushing the other stick un-readies it, so that hand must
        // return to rest before it can claim ownership.
        if (CanScrollHand(other) && GetHandScrollMagnitude(other) >= .25f)
            placementStickReady[other] = false;
        // Only the owner's deadzoned scroll is returned, and only on the Y axis.
        return new Vector2(0, ApplyScrollDeadzone(hands[owner].Scroll));
    }

    private void EndCustomPlacement(bool save)
    {
        if (!customPlacement)
        {
            return;
        }

        // The pose is saved relative to the follow pose so it moves with that hand or the head.
        // Saving switches off adaptive positioning and drops the remembered offset for this follow
        // target.
        if (save && Matrix4x4.Invert(GetFollowPose(), out Matrix4x4 followInverse))
        {
            SharedOptions.CustomPositions[SharedOptions.Follow]
            = ToPlacementPose(customPose * followInverse);
            SharedOptions.AdaptivePosition = false;
            SharedOptions.PlacementOffsets.Remove(SharedOptions.Follow);
            SetNormalGroupPose(customPose);
        }

        customPlacement = false;
        customDragHand = -1;
        gesture.BlockChord();
        customPlacementSurface?.SetVisible(false);
        editModeHint?.SetVisible(false);
        ReleasePress(true);
        // Both hands are marked as waiting for release, and the settings panel returns to its
        // state from before the edit.
        waitForRelease[0] = waitForRelease[1] = true;
        settingsOpen = customSettingsWasOpen;
        nextUi = nextCapture = 0;
        ShowNotice(save
            ? UiStrings.FollowTargetPositionSaved()
            : UiStrings.PositionCanceled());
    }

    private Matrix4x4 GetDefaultPlacementPose()
    {
        // Adaptive mode binds to the head without hand placement. Otherwise the fixed placement
        // matrix is adapted without remembered offsets.
        return SharedOptions.AdaptivePosition ? ComputeBindingPose(input.Head, false) : ApplyAdaptivePlacement(GetPlacementMatrix(), false);
    }

    /// <summary>
    /// Returns the cached placement for the follow target. The first time, it builds one from the
    /// global ratios (X and Y clamped to ±2). A saved custom pose overrides X, Y and distance. The
    /// result is cached, so later option changes do not affect it for that target.
    /// </summary>
    private BindingPlacement GetBindingPlacement()
    {
        if (SharedOptions.BindingPositions.TryGetValue(SharedOptions.Follow, out BindingPlacement stored))
            return stored;
        EnsurePlacementRatios();
        (float unitX, float unitY) = GetWorkspaceSizeUnits();
        BindingPlacement placement = new()
        {
            X = Math.Clamp(SharedOptions.PlacementXRatio.Value, -2, 2),
            Y = Math.Clamp(SharedOptions.PlacementYRatio.Value, -2, 2),
            Distance = SharedOptions.PlacementDistanceRatio.Value,
            Tilt = SharedOptions.PlacementTiltDegrees,
            Dynamic = SharedOptions.DynamicPlacement,
            Level = SharedOptions.PlacementLevel
        };
        if (SharedOptions.CustomPositions.TryGetValue(SharedOptions.Follow, out PlacementPose custom))
        {
            // The custom offset is expressed in workspace-size units: 0.3 over a unit of 0.6 gives
            // 0.5.
            placement.X = Math.Clamp(custom.X / unitX, -2f, 2f);
            placement.Y = Math.Clamp(custom.Y / unitY, -2f, 2f);
            // Distance becomes a ratio of the adaptive distance, clamped from 0.005 to 5.
            placement.Distance = Math.Clamp((double)(Math.Abs(custom.Z) / ComputeAdaptiveDistance()), 0.005, 5);
        }
        SharedOptions.BindingPositions[SharedOptions.Follow] = placement;
        return placement;
    }

    private Matrix4x4 ComputeBindingPose(Matrix4x4 anchor, bool applyHand = true)
    {
        BindingPlacement bindingPlacement = GetBindingPlacement();
        (float unitX, float unitY) = GetWorkspaceSizeUnits();
        // The live head is the origin only in adaptive mode and when head input exists; otherwise
        // the given anchor is used.
        Matrix4x4 origin = (SharedOptions.AdaptivePosition ? (input?.Head) : null) ?? anchor;
        // Tilt is in degrees, so 15 becomes about 0.2618 radians about the origin's X axis.
        Matrix4x4 pose = Matrix4x4.CreateRotationX((float)(bindingPlacement.Tilt * Math.PI / 180.0)) * origin;
        // The ratio is scaled by the adaptive distance with a 0.2 floor: 1.2 × 0.1 = 0.12 is
        // raised to 0.2.
        float distance = Math.Max(0.2f, ComputeAdaptiveDistance() * (float)bindingPlacement.Distance);
        pose.Translation = MatrixMath.Translate(origin, 0, 0, 0 - distance).Translation;
        pose = ClampDistanceFromHead(pose, distance);
        pose = OrientToHead(pose);
        // The X and Y offsets follow the oriented pose's own axes, scaled by the workspace size
        // units.
        pose.Translation += Vector3.TransformNormal(new Vector3
        {
            X = (float)bindingPlacement.X * unitX,
            Y = (float)bindingPlacement.Y * unitY
        }, pose);
        bool snapped = false;
        pose = ApplyHeadAdaptiveSnap(pose, ref snapped, false);
        return applyHand ? ApplyHandPlacement(pose) : pose;
    }

    /// <summary>
    /// Flipping the mode also resets world-level snapping, the position preview and the idle state,
    /// and zeroes the UI and capture timers.
    /// </summary>
    private void ToggleAdaptivePosition()
    {
        SharedOptions.AdaptivePosition = !SharedOptions.AdaptivePosition;
        worldLevelSnapped = false;
        positionPreviewKey = null;
        idle.Reset();
        nextUi = nextCapture = 0;
    }

    internal static string GetHintTitle()
    {
        // Other languages join the localized title and its suffix with a space; the source
        // language uses the built-in title.
        if (LocalizationManager.Current.Code != UiStrings.SourceLanguageCode())
            return LocalizationManager.Lookup(UiStrings.HintTitleKey()) + UiStrings.Space() + LocalizationManager.Lookup(UiStrings.HintTitleSuffixKey());
        return UiStrings.HintTitle();
    }

    internal static string GetHintSubtitle()
    {
        // The first part goes through Translate and the suffix through Lookup.
        if (LocalizationManager.Current.Code != UiStrings.SourceLanguageCode())
            return LocalizationManager.Translate(UiStrings.HintSubtitleKey()) + UiStrings.Space() + LocalizationManager.Lookup(UiStrings.HintSubtitleSuffixKey());
        return UiStrings.HintSubtitle();
    }

    /// <summary>
    /// Both branches return five cards with the same icons in the same order. In other languages
    /// the second, fourth and fifth cards share ShortcutDescriptionKey as their description.
    /// </summary>
    internal static PromptCard[] GetPromptItems()
    {
        if (LocalizationManager.Current.Code == UiStrings.SourceLanguageCode())
        {
            return new PromptCard[]
            {
                new(UiStrings.MoveReadyTitle(), UiStrings.MoveReadyDescription(), UiStrings.MoveReadyIcon(), UiStrings.MoveReadyPrompt()),
                new(UiStrings.MoveModeTitle(), UiStrings.MoveModeDescription(), UiStrings.MoveModeIcon(), UiStrings.MoveModePrompt()),
                new(UiStrings.AutoOpenTitle(), UiStrings.AutoOpenDescription(), UiStrings.AutoOpenIcon(), UiStrings.AutoOpenPrompt()),
                new(UiStrings.CustomPositionTitle(), UiStrings.CustomPositionDescription(), UiStrings.CustomPositionIcon(), UiStrings.CustomPositionPrompt()),
                new(UiStrings.ResetPositionTitle(), UiStrings.ResetPositionDescription(), UiStrings.ResetPositionIcon(), UiStrings.ResetPositionPrompt())
            };
        }
        return new PromptCard[]
        {
            new(LocalizationManager.Lookup(UiStrings.MoveReadyTitleKey()), LocalizationManager.Lookup(UiStrings.MoveReadyDescriptionKey()), UiStrings.MoveReadyIcon(), LocalizationManager.Lookup(UiStrings.MoveReadyPromptKey())),
            new(LocalizationManager.Lookup(UiStrings.MoveModeTitleKey()), LocalizationManager.Lookup(UiStrings.ShortcutDescriptionKey()), UiStrings.MoveModeIcon(), LocalizationManager.Lookup(UiStrings.MoveModePromptKey())),
            new(LocalizationManager.Lookup(UiStrings.AutoOpenTitleKey()), LocalizationManager.Lookup(UiStrings.AutoOpenDescriptionKey()), UiStrings.AutoOpenIcon(), LocalizationManager.Lookup(UiStrings.AutoOpenPromptKey())),
            new(LocalizationManager.Lookup(UiStrings.CustomPositionTitleKey()), LocalizationManager.Lookup(UiStrings.ShortcutDescriptionKey()), UiStrings.CustomPositionIcon(), LocalizationManager.Lookup(UiStrings.CustomPositionPromptKey())),
            new(LocalizationManager.Lookup(UiStrings.ResetPositionTitleKey()), LocalizationManager.Lookup(UiStrings.ShortcutDescriptionKey()), UiStrings.ResetPositionIcon(), LocalizationManager.Lookup(UiStrings.ResetPositionPromptKey()))
        };
    }

    /// <summary>
    /// Hidden and preview phases have fixed prompts. Otherwise the prompt comes from the first
    /// pending step's card, and an index outside the five cards, such as −1, returns an empty icon
    /// and prompt.
    /// </summary>
    internal (string, string) GetIconAndPrompt()
    {
        if (gesture.Phase == WorkspacePhase.Hidden)
            return (UiStrings.MoveReadyIcon(), LocalizationManager.Current.Code == UiStrings.SourceLanguageCode() ? UiStrings.MoveReadyPhasePrompt() : LocalizationManager.Lookup(UiStrings.MoveReadyPromptKey()));
        if (gesture.Phase == WorkspacePhase.Preview)
            return (UiStrings.MoveModeIcon(), LocalizationManager.Current.Code == UiStrings.SourceLanguageCode() ? UiStrings.MoveModePhasePrompt() : LocalizationManager.Lookup(UiStrings.MoveModePhasePromptKey()));

        PromptCard[] items = GetPromptItems();
        int step = FirstPendingStepIndex();
        if (step >= 0 && step < items.Length)
        {
            return (items[step].Icon, items[step].Prompt);
        }

        return (UiStrings.Empty(), UiStrings.Empty());
    }
}
