/*
 * Runs the two-handed workspace gestures of the headset hub. A second grip taken while one hand
 * already drags can turn a workspace drag into a layout, stage-scale or window-transfer drag, or
 * can hand a panel drag over to the other hand. In the two-hand cases the first hand is kept in
 * anchorHand, and when either hand lets go, control returns to a plain workspace drag. Thumbstick
 * input scales whatever is being dragged at an exponential rate, and separate placement math
 * positions and turns the workspace group relative to the head. A spatial transfer follows a
 * window pulled off its surface: it detaches and reattaches with hysteresis, shows a live preview
 * and commits when the grip is released.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Returns true when this hand's new grip became part of a two-hand gesture. Every branch needs
    /// the other hand to be dragging, still valid and still gripping. The branches are tried in
    /// order, so in stage mode a window that is not a stage candidate can still fall through to the
    /// transfer branch.
    /// </summary>
    private bool TryBeginDragTarget(int hand, PointerHit target)
    {
        // A hand that owns the scale or distance stick and is pushing it past the 0.22 dead zone
        // is steering that stick, so its grip must not start a gesture.
        if (scaleStickOwner == hand || distanceStickOwner == hand)
        {
            if (MathF.Abs(hands[hand].Scroll) >= 0.22f)
            {
                return false;
            }
        }

        if (dragHand < 0 || dragHand == hand || !hands[dragHand].Grip || !hands[dragHand].Valid)
        {
            return false;
        }

        if (dragKind == Localization.UiStrings.WorkspaceDrag() && !Active.StageMode)
        {
            // The second grip only counts once ModifierDoubleTapMs has passed since the first drag
            // began, so it is not mistaken for a double tap.
            if (clock.Elapsed.TotalMilliseconds - dragStartedAt >= ModifierDoubleTapMs)
            {
                if (target?.Kind == Localization.UiStrings.WindowHit())
                {
                    var window = target.Window;
                    // Only a visible, unlocked window that belongs to the active workspace and is
                    // shown there can start a layout drag.
                    if (window != null && window.Visible && !window.Locked && Active.Presents(window) && Active.Windows.Contains(window))
                    {
                        // The first hand is read before BeginDrag moves the drag to this hand, so
                        // that it can then be stored as the anchor.
                        var firstHand = dragHand;
                        // Offsets saved under one workspace scale are not valid under another, so
                        // a scale change made during this drag drops them.
                        if (Active.Scale != workspaceDragScale)
                        {
                            ClearPlacementOffsets();
                        }
                        else
                        {
                            RecordPlacementOffset(false);
                        }

                        BeginDrag(hand, Localization.UiStrings.LayoutDrag(), window);
                        anchorHand = firstHand;
                        if (isPractice)
                        {
                            CompletePracticeStep(3);
                        }

                        nextUi = nextCapture = 0;
                        return true;
                    }
                }
            }
        }

        if (dragKind == Localization.UiStrings.WorkspaceDrag() && Active.StageMode)
        {
            if (clock.Elapsed.TotalMilliseconds - dragStartedAt >= ModifierDoubleTapMs)
            {
                // Stage scaling starts from a stage candidate window, from the keyboard, or from
                // empty space when the pointer lies over the stage.
                if (IsStageCandidate(target?.Window) || target?.Kind == Localization.UiStrings.KeyboardHitKind() || target == null && IsPointerOverStage(hands[hand]))
                {
                    var firstHand = dragHand;
                    BeginDrag(hand, Localization.UiStrings.StageScaleDragKind(), target?.Window);
                    anchorHand = firstHand;
                    if (isPractice)
                    {
                        CompletePracticeStep(3);
                    }

                    return true;
                }
            }
        }

        if (dragKind == Localization.UiStrings.WorkspaceDrag())
        {
            // Any workspace drag that reaches this point, in either mode, becomes a window
            // transfer when the targeted window can be presented.
            if (clock.Elapsed.TotalMilliseconds - dragStartedAt >= ModifierDoubleTapMs && CanPresentHitWindow(target))
            {
                var firstHand = dragHand;
                BeginDrag(hand, Localization.UiStrings.WindowTransferDragKind(), target.Window);
                anchorHand = firstHand;
                if (isPractice)
                {
                    CompletePracticeStep(3);
                }

                return true;
            }
        }

        if (IsManagedTarget(dragKind))
        {
            // Grabbing the same panel kind with the other hand passes the drag to that hand. The
            // old drag is ended first and dragHand cleared before BeginDrag. The first hand then
            // waits for release so its held grip starts nothing new.
            if (target?.Kind == dragKind)
            {
                var firstHand = dragHand;
                var previousKind = dragKind;
                EndPanelDrag();
                dragHand = -1;
                BeginDrag(hand, previousKind, null);
                waitForRelease[firstHand] = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears all two-hand state. If the anchor hand is still tracked, bound and gripping, it goes
    /// on as a plain workspace drag, so dropping the second hand keeps the workspace in hand.
    /// </summary>
    private void ReleaseDragAnchor()
    {
        var firstHand = anchorHand;
        anchorHand = -1;
        dragHand = -1;
        dragWindow = null;
        dock = null;
        if (firstHand >= 0 && hands[firstHand].Valid && hands[firstHand].Bound && hands[firstHand].Grip)
        {
            BeginDrag(firstHand, Localization.UiStrings.WorkspaceDrag(), null);
        }

        nextUi = nextCapture = 0;
    }

    /// <summary>
    /// Returns true when it ended or changed the two-hand drag this frame, and false when there is
    /// no anchor or nothing changed.
    /// </summary>
    private bool UpdateAnchorState()
    {
        if (anchorHand >= 0)
        {
            // If either hand loses tracking or binding, the whole drag ends and both hands must
            // release before they can act again.
            if (!hands[anchorHand].Valid || !hands[anchorHand].Bound || dragHand < 0 || !hands[dragHand].Valid || !hands[dragHand].Bound)
            {
                FinishDrag();
                waitForRelease[0] = waitForRelease[1] = true;
                return true;
            }

            // Pressing secondary on the dragging hand cancels the layout change and hands control
            // back to the anchor.
            if (hands[dragHand].Secondary)
            {
                if (dragKind == Localization.UiStrings.StageScaleDragKind())
                {
                    EndStageGrab();
                }

                ResetLayoutDrag();
                waitForRelease[dragHand] = true;
                ReleaseDragAnchor();
                return true;
            }

            // When the anchor lets go, the dragging hand is kept in remaining before dragHand is
            // cleared, and it carries on with a workspace drag only while it still grips.
            if (!hands[anchorHand].Grip)
            {
                ResetLayoutDrag();
                if (dragKind == Localization.UiStrings.StageScaleDragKind())
                {
                    EndStageGrab();
                }

                var remaining = dragHand;
                anchorHand = -1;
                dock = null;
                dragHand = -1;
                dragWindow = null;
                if (hands[remaining].Grip)
                {
                    BeginDrag(remaining, Localization.UiStrings.WorkspaceDrag(), null);
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Routes this frame's scale-stick input to the target that fits dragKind. The elapsed time is
    /// clamped to 0–100 ms so that a stalled frame cannot cause a large jump.
    /// </summary>
    private void AdvanceDragScale(double now)
    {
        var elapsed = Math.Clamp(now - panelScaleTime, 0, 100);
        panelScaleTime = now;
        var stick = ReadScaleStick();
        var presentation = ClassifyPresentation(dragKind);
        var panel = ResolvePanel(dragKind);
        // A resolved panel is scaled directly, except during a panel-size drag.
        if (panel != null && dragKind != Localization.UiStrings.PanelSizeDragKind() && presentation.CanScale)
        {
            ApplyWindowScale(dragKind, panel, stick, elapsed);
            return;
        }

        // Scalable content without a resizable area either scales the whole workspace or, for an
        // unlocked dragged window, changes its layout width.
        if (presentation.CanScale && !presentation.CanResizeArea)
        {
            if (dragKind == Localization.UiStrings.WorkspaceDrag())
            {
                ApplyWorkspaceScale(ScaleTowards(Active.Scale, stick, elapsed));
                return;
            }

            var window = dragWindow;
            if (window != null && !window.Locked)
            {
                AdjustLayoutWidth(stick, elapsed);
            }

            return;
        }

        if (dragKind == Localization.UiStrings.WristWindow())
        {
            // The minimum is passed as 0.3 to match the outer clamp, and the outer clamp also cuts
            // the helper's default maximum of 2 down to 1.5.
            WristSizeValue = Math.Clamp(ScaleTowards(WristSizeValue, stick, elapsed, 0.3), 0.3, 1.5);
            return;
        }

        // A stick at rest leaves the stage preview scale untouched, so no setter runs on idle
        // frames.
        if (dragKind == Localization.UiStrings.StageScaleDragKind() && stick != 0)
        {
            SetStagePreviewScale(ScaleTowards(Active.StagePreviewScale, stick, elapsed));
        }
    }

    /// <summary>
    /// Keyboard kinds map to Keyboard. Layout and workspace drags, and kinds that resolve as a
    /// window id, map to Capture. All other kinds map to Layout.
    /// </summary>
    private static WindowPresentation ClassifyPresentation(string kind)
    {
        var isKeyboard = kind == Localization.UiStrings.KeyboardWindow();
        var isPenetration = isKeyboard
            ? WindowPresentation.Keyboard
            : kind == Localization.UiStrings.LayoutDrag() || kind == Localization.UiStrings.WorkspaceDrag() || TryResolveWindowId(kind) ? WindowPresentation.Capture : WindowPresentation.Layout;
        return isPenetration;
    }

    /// <summary>
    /// Scales value by a time-based exponential. The stick is capped at magnitude 1, and the 0.22
    /// dead zone is taken out and the rest rescaled to 0–1. At full deflection the rate is 0.85 per
    /// second, which multiplies the value by about 2.34 over one second. A non-finite or dead-zone
    /// stick returns value unchanged.
    /// </summary>
    internal static double ScaleTowards(double value, float stick, double elapsedMs, double minimum = 0.45, double maximum = 2)
    {
        if (!float.IsFinite(stick) || Math.Abs(stick) < 0.22f)
        {
            return value;
        }

        // Example: stick 0.61 gives drive (0.61 − 0.22) / 0.78 = 0.5. Over 100 ms that is exp(0.5
        // × 0.85 × 0.1) ≈ 1.043, so a value of 1.0 becomes about 1.043 before the clamp.
        var drive = Math.Sign(stick) * (Math.Min(1, Math.Abs(stick)) - 0.22) / 0.78;
        return Math.Clamp(value * Math.Exp(drive * 0.85 * Math.Clamp(elapsedMs, 0, 100) / 1000), minimum, maximum);
    }

    /// <summary>
    /// Layout units per pose unit. At scale 1 this is 400, and at scale 2 it is 200, so the same
    /// layout size covers twice the span.
    /// </summary>
    private float NormalWorkspaceUnits => 400f / (float)Active.Scale;

    private float WorkspaceUnits => NormalWorkspaceUnits / WorkspaceHandScale;

    private bool ScaleGrabbed => dragHand >= 0;

    /// <summary>
    /// The stick's Y axis moves previewDistanceOffset exponentially at stick rate per second. The
    /// resulting distance stays between 0.2 and 8, or the current distance if that is larger.
    /// </summary>
    private void UpdatePreviewDistance(double now)
    {
        var seconds = Math.Clamp(now - previewDistanceTime, 0, 100) / 1000;
        previewDistanceTime = now;
        var stick = GetScrollStickInput().Y;
        if (stick == 0)
        {
            return;
        }

        var planned = ApplyRelativeTransform(previewBasis, previewReference, GetPlacementMatrix());
        // In adaptive mode, distance comes from the workspace width and the binding's distance
        // factor. Otherwise it is the planned pose's actual distance from the head.
        var current = SharedOptions.AdaptivePosition
            ? MathF.Max(0.2f, ComputeAdaptiveDistance() * (float)GetBindingPlacement().Distance)
            : Vector3.Distance(planned.Translation, input.Head.Translation);
        var rate = stick;
        // Example: current 1.0, offset 0, stick 1, 0.1 s gives 1.0 × e^0.1 ≈ 1.105, so the offset
        // becomes about 0.105.
        var desired = Math.Clamp(MathF.Max(0.2f, current + previewDistanceOffset) * MathF.Exp(rate * (float)seconds), 0.2f, MathF.Max(8, current));
        previewDistanceOffset = desired - current;
    }

    /// <summary>
    /// Sets groupPose only in the Preview phase. It smooths the raw pose, applies the distance
    /// offset, snaps the pose, then moves it so the stage center sits on it.
    /// </summary>
    private void UpdateGroupPlacement(Matrix4x4 rawPose)
    {
        if (gesture.Phase != WorkspacePhase.Preview)
        {
            return;
        }

        rawPose = placementPoseFilter.Smooth(rawPose, FrameTime, Project.GrabStabilizationLevel);
        var basis = previewBasis;
        if (SharedOptions.AdaptivePosition)
        {
            // In adaptive mode the offset shifts the basis along the preview depth axis before the
            // relative transform. The non-adaptive path pushes along the head ray afterwards
            // instead.
            basis.Translation += previewDepthAxis * previewDistanceOffset;
        }

        var pose = ApplyRelativeTransform(basis, previewReference, rawPose);
        var center = GetStageCenter();
        if (input?.HeadValid == true && previewDistanceOffset != 0 && !SharedOptions.AdaptivePosition)
        {
            var ray = pose.Translation - input.Head.Translation;
            var distance = ray.Length();
            if (distance > 0.001f)
            {
                // Keeps the direction from the head and changes only the length, with a floor of
                // 0.2.
                pose.Translation = input.Head.Translation + (ray / distance * MathF.Max(0.2f, distance + previewDistanceOffset));
            }
        }

        pose = ApplyHeadAdaptiveSnap(pose, ref worldLevelSnapped, true);
        // The center is converted from layout units to pose units. The X and Y signs are opposite,
        // just as in ApplyWorkspaceScale's pivot shift.
        groupPose = MatrixMath.Translate(pose, (float)-center.Item1 / NormalWorkspaceUnits, (float)center.Item2 / NormalWorkspaceUnits, 0);
    }

    /// <summary>
    /// In adaptive mode, turns the pose so its up axis follows the head's up while its facing
    /// direction is kept. Its position is rotated about the point where the view ray meets the
    /// panel's plane, so the panel stays where the user is looking.
    /// </summary>
    private Matrix4x4 OrientToHead(Matrix4x4 pose)
    {
        if (!SharedOptions.AdaptivePosition)
        {
            return pose;
        }

        var normal = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, pose));
        var right = Vector3.Cross(input?.HeadValid == true ? Vector3.TransformNormal(Vector3.UnitY, input.Head) : Vector3.UnitY, normal);
        // If head up is parallel to the facing direction the cross product vanishes. The code then
        // projects head X, and after that a world axis, onto the plane.
        if (right.LengthSquared() < 0.00000001f)
        {
            right = input?.HeadValid == true ? Vector3.TransformNormal(Vector3.UnitX, input.Head) : Vector3.UnitX;
            right -= normal * Vector3.Dot(right, normal);
            if (right.LengthSquared() < 0.00000001f)
            {
                right = Vector3.Cross(MathF.Abs(normal.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitZ, normal);
            }
        }

        right = Vector3.Normalize(right);
        // Rebuilds up and then normal from right, so that the three axes are exactly orthonormal
        // before they fill the matrix rows.
        var up = Vector3.Normalize(Vector3.Cross(normal, right));
        normal = Vector3.Normalize(Vector3.Cross(right, up));
        var translation = pose.Translation;
        var adapted = new Matrix4x4(right.X, right.Y, right.Z, 0, up.X, up.Y, up.Z, 0, normal.X, normal.Y, normal.Z, 0, translation.X, translation.Y, translation.Z, 1);
        if (input?.HeadValid == true)
        {
            var origin = input.Head.Translation;
            var viewNormal = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, input.Head));
            var alignment = Vector3.Dot(viewNormal, normal);
            var forward = Vector3.Dot(translation - origin, viewNormal);
            // Below an alignment of 0.08 the view ray runs almost parallel to the plane, and its
            // intersection distance would blow up. The code then keeps the plain forward depth,
            // and it also keeps it if the intersection lies behind 0.05.
            if (MathF.Abs(alignment) > 0.08f)
            {
                var preserved = Vector3.Dot(translation - origin, normal) / alignment;
                if (preserved > 0.05f)
                {
                    forward = preserved;
                }
            }

            var head = origin + (viewNormal * MathF.Max(0.05f, forward));
            var source = pose;
            source.Translation = Vector3.Zero;
            var destination = adapted;
            destination.Translation = Vector3.Zero;
            if (Matrix4x4.Invert(source, out var inverse))
            {
                // inverse × destination removes the old rotation and applies the new one. Turning
                // the offset from the view point this way rotates the panel around that point.
                adapted.Translation = head + Vector3.TransformNormal(translation - head, inverse * destination);
            }
        }

        return adapted;
    }

    /// <summary>
    /// Stage focus size in pose units, or 0.8 × 0.45 when the focus rect is empty.
    /// </summary>
    private (float, float) GetWorkspaceSizeUnits()
    {
        var bounds = GetStageFocusRect();
        return bounds.IsEmpty ? (0.8f, 0.45f) : ((float)bounds.Width / NormalWorkspaceUnits, (float)bounds.Height / NormalWorkspaceUnits);
    }

    private float ComputeAdaptiveDistance()
    {
        var size = GetWorkspaceSizeUnits();
        // This is twice the distance at which half the width fills 55°. Example: width 0.8 gives
        // 0.8 / (2 × tan 55° ≈ 2.856) ≈ 0.28, doubled to about 0.56. The floor is 0.4.
        return 2 * MathF.Max(0.2f, size.Item1 / (2 * MathF.Tan(55 * MathF.PI / 180)));
    }

    /// <summary>
    /// Puts the pose at the given distance from the head, with a floor of 0.2, along its current
    /// direction. A pose sitting at the head uses the head's forward direction instead.
    /// </summary>
    private Matrix4x4 ClampDistanceFromHead(Matrix4x4 pose, float distance)
    {
        if (input?.HeadValid != true)
        {
            return pose;
        }

        var head = input.Head.Translation;
        var ray = pose.Translation - head;
        if (ray.LengthSquared() < 0.000001f)
        {
            ray = Vector3.TransformNormal(-Vector3.UnitZ, input.Head);
        }

        pose.Translation = head + (Vector3.Normalize(ray) * MathF.Max(0.2f, distance));
        return pose;
    }

    /// <summary>
    /// Fills only the ratios that are still null, by dividing the absolute placement values by the
    /// current workspace size. Ratios already stored are kept.
    /// </summary>
    private void EnsurePlacementRatios()
    {
        SharedOptions.NormalizePlacementDistance();
        var size = GetWorkspaceSizeUnits();
        SharedOptions.PlacementDistanceRatio ??= 1;
        SharedOptions.PlacementXRatio ??= SharedOptions.PlacementX / size.Item1;
        SharedOptions.PlacementYRatio ??= SharedOptions.PlacementY / size.Item2;
        SharedOptions.PlacementForwardRatio ??= SharedOptions.PlacementForward / size.Item1;
    }

    private Matrix4x4 ToHandPoseOffset(Matrix4x4 pose) => ComputeBindingPose(pose, true);

    private Matrix4x4 CreatePoseFromVectors(Vector3 position, Vector3 target)
    {
        var pose = MatrixMath.LookAt(position, target);
        return ToHandPoseOffset(pose);
    }

    /// <summary>
    /// Changes the workspace scale while keeping the layout point at workspaceScalePivot fixed in
    /// space, by moving dragOriginal by the pivot times the change in 1/units.
    /// </summary>
    private void ApplyWorkspaceScale(double scale)
    {
        var oldUnits = WorkspaceUnits;
        if (Active.Scale != scale)
        {
            ClearPlacementOffsets();
        }

        Active.Scale = scale;
        // Example: pivot X 100, hand scale 1, scale 1 → 2. Units go from 400 to 200, so size is
        // 1/400 − 1/200 = −0.0025 and the shift is −0.25. The pivot was at 0.25 and would now be
        // at 0.5, so it stays at 0.25.
        var size = 1 / oldUnits - 1 / WorkspaceUnits;
        dragOriginal = MatrixMath.Translate(dragOriginal, (float)workspaceScalePivot.Item1 * size, (float)-workspaceScalePivot.Item2 * size, 0);
    }

    /// <summary>
    /// Restores the scale and group pose captured when the workspace drag began.
    /// </summary>
    private void RevertDragScale()
    {
        Active.Scale = workspaceDragScale;
        dragOriginal = groupDragStartPose;
    }

    /// <summary>
    /// Resizes a window and reflows the layout without a visible jump. The reference window is the
    /// first one the closure's predicate accepts, or the resized window itself.
    /// </summary>
    private void ResizeDragWindow(HubWindow window, double width, double height)
    {
        var closure = new VisibleOtherWindowClosure { window = window };
        var offsetPose = GetWorkspaceOffsetPose();
        var anchor = Active.Windows.FirstOrDefault(closure.IsOtherVisibleWindow) ?? closure.window;
        double previousX = anchor.X;
        double previousY = anchor.Y;
        if (closure.window.Width != width || closure.window.Height != height)
        {
            // A real size change makes the saved placement offsets stale.
            ClearPlacementOffsets();
        }

        closure.window.Width = width;
        closure.window.Height = height;
        Active.Reflow();
        if (Active.StageMode)
        {
            SetNormalGroupPose(offsetPose);
        }
        else
        {
            // Outside stage mode, groupPose is moved by the anchor's shift in layout position,
            // converted to pose units, so the anchor stays put in space.
            groupPose = MatrixMath.Translate(groupPose, (float)(previousX - anchor.X) / WorkspaceUnits, (float)-(previousY - anchor.Y) / WorkspaceUnits, 0);
        }

        nextUi = nextCapture = 0;
    }

    /// <summary>
    /// Hand-relative mount matrices. Index 1 and the other hand use opposite rotation signs and X
    /// offsets, so the two hands mirror each other.
    /// </summary>
    private static Matrix4x4 CreateHandAnchorPose(int hand, bool forward)
    {
        if (!forward)
        {
            return Matrix4x4.CreateRotationZ((hand == 1 ? -1 : 1) * MathF.PI / 2) *
                Matrix4x4.CreateRotationX(-MathF.PI / 2) *
                Matrix4x4.CreateTranslation(0, 0.04f, 0.08f);
        }

        var mirror = hand == 1 ? 1 : -1;
        return Matrix4x4.CreateRotationZ(-mirror * MathF.PI / 2) *
            new Matrix4x4(0, -mirror, 0, 0, 0, 0, -1, 0, mirror, 0, 0, 0, mirror * 0.035f, 0, 0.045f, 1);
    }

    private Matrix4x4 GetCurrentWristPose()
    {
        // Any wrist target other than Bx takes its pose from the panel computation. Otherwise an
        // active wrist drag's pose wins over the stored local mount.
        var target = HandWristTarget;
        if (target != Localization.UiStrings.Bx())
        {
            return ComputeWristPanelPose(target).Item1;
        }

        return dragHand >= 0 && dragKind == Localization.UiStrings.WristWindow()
            ? wristDragPose
            : GetWristLocalPose() * GetHandLocalPose();
    }

    private void ResetWristLayout()
    {
        // Any drag is finished before the mount is cleared, so no drag keeps writing the old
        // mount.
        FinishDrag();
        var layout = CurrentHandWristLayout;
        if (layout is not null)
        {
            layout.Mount = null;
        }
        else
        {
            Project.Wrist.CustomMount = false;
        }

        nextUi = 0;
    }

    private bool IsSurfaceTargetable(OverlaySurface surface)
    {
        // Without native spatial surfaces, every surface counts as targetable. With them, a
        // surface must be visible, its notice animation wanted and at least 90% through, and no
        // notice may be showing.
        return !SpatialNativeReady || surface is { Visible: true } && noticeAnimations.TryGetValue(surface, out var notice) && notice.Wanted && notice.Value >= 0.9f && !IsNoticeVisible(surface);
    }

    private bool TryGetSurfaceAim(ControllerState hand, OverlaySurface surface, Matrix4x4 fallbackPose, float fallbackWidth, float fallbackHeight, out float distance)
    {
        distance = 0;
        if (!hand.AimAvailable || !IsSurfaceTargetable(surface))
        {
            return false;
        }

        // Native surfaces give their own pose and size, and the caller's fallback geometry is used
        // only otherwise.
        if (SpatialNativeReady && surface is not null)
        {
            fallbackPose = surface.Pose;
            (fallbackWidth, fallbackHeight) = (surface.Width, surface.Height);
        }

        return MatrixMath.TryHitTestUv(hand.RayPose, fallbackPose, fallbackWidth, fallbackHeight, out _, out distance);
    }

    /// <summary>
    /// Chooses the hint surface in priority order: a hand destination, then workspace return, then
    /// pop-out. Candidates without a ray are reported at UV center with distance 0. Ray candidates
    /// need an actual hit.
    /// </summary>
    private PointerHit FindTransferCandidate(ControllerState hand, SpatialTransfer transfer)
    {
        string kind;
        OverlaySurface surface;
        if (transfer.Destination < 0)
        {
            if (!transfer.WorkspaceCandidate)
            {
                if (!transfer.PopOutCandidate)
                {
                    kind = Localization.UiStrings.None();
                    surface = null;
                }
                else
                {
                    surface = handPopOutHint;
                    kind = Localization.UiStrings.HandPopOutTarget();
                }
            }
            else
            {
                surface = workspaceReturnHint;
                kind = Localization.UiStrings.WorkspaceReturnTarget();
            }
        }
        else
        {
            surface = transferHints[transfer.Destination];
            kind = Localization.UiStrings.HandAttachTarget();
        }

        if (surface == null || !IsSurfaceTargetable(surface))
        {
            return null;
        }

        if (!transfer.RayCandidate)
        {
            return new PointerHit(kind, surface, new Vector2(0.5f), 0, null);
        }

        return !MatrixMath.TryHitTestUv(hand.RayPose, surface.Pose, surface.Width, surface.Height, out var uv, out var distance) ? null :
            new PointerHit(kind, surface, uv, distance, null);
    }

    /// <summary>
    /// Returns 0 when the ray lands inside the rectangle and 90 when it misses the plane. Otherwise
    /// it returns the degrees between the ray's forward and the direction to the nearest point on
    /// the rectangle.
    /// </summary>
    internal static float GetAngleToSurface(Matrix4x4 hand, Matrix4x4 plane, float width, float height)
    {
        if (!MatrixMath.TryHitTest(hand, plane, out var hit, out _))
        {
            return 90;
        }

        // The hit is clamped into the rectangle. If clamping changed nothing, the hit was inside.
        var clampedX = Math.Clamp(hit.X, -width / 2, width / 2);
        var clampedY = Math.Clamp(hit.Y, -height / 2, height / 2);
        if (clampedX == hit.X && clampedY == hit.Y)
        {
            return 0;
        }

        var intended = MatrixMath.Translate(plane, clampedX, clampedY, 0).Translation - hand.Translation;
        return intended.LengthSquared() < 0.000001f
            ? 0
            : MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, hand)), Vector3.Normalize(intended)), -1, 1))
                * 180 / MathF.PI;
    }

    /// <summary>
    /// Advances the active transfer each frame and commits it when the grip is released. The return
    /// value tells whether the transfer is still claiming the hand this frame.
    /// </summary>
    private bool UpdateSpatialTransfer(ControllerState hand)
    {
        var transfer = spatialTransfer;
        if (transfer == null)
        {
            return false;
        }

        // A transfer begun in another workspace is dropped as soon as the active workspace
        // changes.
        if (transfer.Workspace != Active.Id)
        {
            ResetSpatialTransfer();
            return false;
        }

        var angle = GetAngleToSurface(hand.RayPose, transfer.Plane, transfer.Width, transfer.Height);
        if (Matrix4x4.Invert(transfer.Start, out var start))
        {
            // Body × inverse(Start) × current hand pose keeps the grab-time offset between the
            // hand and the body.
            transfer.Preview = OffsetPoseByGrabDistance(transfer.Body * start * FilterHandState(hand).Pose, hand);
        }

        UpdateDragHands(transfer, hand);
        UpdateWorkspaceReturn(transfer, hand);
        // Hysteresis: detaching takes 20° or a hand destination, and reattaching needs 12° or less
        // with no destination, so the state does not flicker near one threshold.
        if (!transfer.Detached && (angle >= 20 || transfer.Destination >= 0))
        {
            if (dragKind == Localization.UiStrings.StageScaleDragKind())
            {
                EndStageGrab();
            }

            transfer.Detached = true;
            // Setting the version to −1 makes the next captured frame upload even if its version
            // matches the last one seen.
            transferFrameVersion = -1;
        }

        if (transfer.Detached && angle <= 12 && transfer.Destination < 0)
        {
            transfer.Detached = false;
        }

        if (transfer.Detached)
        {
            if (transfer.Content is not null)
            {
                var now = clock.Elapsed.TotalMilliseconds;
                var elapsed = Math.Clamp(now - panelScaleTime, 0, 100);
                panelScaleTime = now;
                // The stick scales the ratio of current to original width, so the width stays
                // within 0.45–2× the original.
                transfer.BodyWidth = (float)(transfer.OriginalBodyWidth * ScaleTowards(transfer.BodyWidth / transfer.OriginalBodyWidth, ReadScaleStick(), elapsed));
            }

            if (transfer.Content is not null)
            {
                transfer.Preview = ApplyHeadAdaptiveSnap(transfer.Preview, ref worldLevelSnapped, true);
            }

            if (SpatialNativeReady)
            {
                var window = transfer.Content;
                if (window is not null)
                {
                    transferPreview ??= new OverlaySurface(Localization.UiStrings.TransferPreviewKey(), FloatingPanelOrder);
                    // The placeholder label bitmap is redrawn only for a new surface or when the
                    // content window changes.
                    if (transferPreview.Frames == 0 || transferPreviewContent != window.Id)
                    {
                        var painter = new HudPainter(320, 180, false, default(Point?), false, 2, null, null, Localization.UiStrings.None(), 0d, theme);
                        painter.DrawFocusOutline(new Rect(2, 2, 316, 176), true, 1f, 2d);
                        painter.DrawLabel(window.Name, 12, 12, HelpBodySize, null, 0d, true, true);
                        transferPreview.UploadBitmap(painter.RenderBitmap());
                        transferPreviewContent = window.Id;
                        transferFrameVersion = -1;
                    }

                    var source = FindSourceWithFrame(window);
                    if (source != null && gpuCapture?.UpsertStream(source) is { } stream && stream.Texture is { } texture &&
                        stream.Available && stream.Version != transferFrameVersion)
                    {
                        transferPreview.SetExternalTexture(texture);
                        transferFrameVersion = stream.Version;
                    }

                    UpdateSurfaceDim(transferPreview, transfer.Target, FrameTime);
                    transfer.PopOutMotion.AdvancePreview(FrameTime);
                    if (ReducedMotion)
                    {
                        transfer.PopOutMotion.BeginReveal();
                    }

                    var travel = transfer.PopOutMotion.Travel;
                    // The preview grows from 85% to full size as travel goes from 0 to 1.
                    var scale = 0.85f + (0.15f * travel);
                    var pose = SmoothWristView(transfer.Preview, transfer.PopOutOrigin, travel);
                    transferPreview.SetContentAspect((float)(window.Width / window.Height));
                    transferPreview.SetPlacement(pose, transfer.BodyWidth * scale, (float)(Active.Opacity * window.Opacity));
                    transferPreview.Interactive = false;
                    transferPreview.SetVisible(true);
                    if (transfer.Destination < 0)
                    {
                        if (transferExtractHint == null)
                        {
                            var created = new OverlaySurface(Localization.UiStrings.TransferExtractHintKey(), FloatingPanelOrder) { Interactive = false };
                            transferExtractHint = created;
                        }

                        var hint = transferExtractHint;
                        // The hint is repainted when the theme or the localization revision
                        // changes, or when the surface has no frames yet.
                        var paint = $"{theme}-{LocalizationManager.Current.Revision}";
                        if (transferExtractPaint != paint || hint.Frames == 0)
                        {
                            hint.UploadBitmap(RenderStageHint(true));
                            transferExtractPaint = paint;
                        }

                        var halfWidth = MathF.Min(WorkspaceReturnWidth, transfer.BodyWidth * 0.75f) * scale;
                        hint.SetPlacement(MatrixMath.Translate(pose, 0, 0, 0.006f), halfWidth, 0.35f + (0.65f * travel));
                        hint.Interactive = false;
                        hint.SetVisible(true);
                    }
                    else
                    {
                        transferExtractHint?.SetVisible(false);
                    }
                }
            }
        }
        else
        {
            transferPreview?.SetVisible(false);
            transferExtractHint?.SetVisible(false);
            if (transfer.Content is not null)
            {
                transfer.PopOutMotion.Reset();
            }
        }

        if (!hand.Grip)
        {
            // Releasing the grip always ends the transfer, whether or not the commit succeeded.
            var committed = TryCompleteTransfer(transfer);
            ResetSpatialTransfer();
            return committed;
        }

        return transfer.Content is not null && transfer.Detached || dragKind == Localization.UiStrings.WindowTransferDragKind();
    }

    /// <summary>
    /// Tries, in order, workspace return, pop-out, then extraction. The return value tells whether
    /// the release was consumed. Failed extraction or spawn steps still return true after ending
    /// the drag.
    /// </summary>
    private bool TryCompleteTransfer(SpatialTransfer transfer)
    {
        if (transfer.Workspace != Active.Id || spatialTransfer != transfer || dragHand < 0)
        {
            return false;
        }

        if (transfer.WorkspaceCandidate && transfer.ReturningContent is { } returning)
        {
            spatialTransfer = null;
            HideTransferHints();
            return TryReturnContentWindow(returning);
        }

        if (transfer.PopOutCandidate && transfer.PopOutPose is { } popOutPose && transfer.Workspace == Active.Id &&
            FindHandPanel(transfer.Target) is not null)
        {
            spatialTransfer = null;
            HideTransferHints();
            return CloseOrDocumentHandPanel(transfer.Target, popOutPose);
        }

        if (!transfer.Detached)
        {
            return false;
        }

        var preferredHand = anchorHand;
        if (transfer.Content is { } content)
        {
            var placement = new ContentWindowPlacement
            {
                Pose = ToPlacementPose(transfer.Preview),
                Width = Math.Clamp(transfer.BodyWidth, 0.08, 4d)
            };
            // A missing or refused transaction means the source changed, so the drag ends and a
            // notice is shown.
            if (transfer.Transaction is not { } transaction || !transaction.TryExtract(Active, placement, out var extracted))
            {
                FinishDrag();
                ShowNotice("Runtime.TransferChanged");
                return true;
            }

            HandPanelBinding binding = null;
            var initialPose = default(Matrix4x4);
            if (transfer.Destination >= 0)
            {
                binding = Active.HandPanels.GetValueOrDefault((FollowTarget)transfer.Destination);
                if (binding is not null && !TryGetHeadPose(out initialPose))
                {
                    FinishDrag();
                    return true;
                }

                // Width follows the aspect ratio with a cap of 0.24. Example: 16:9 gives 0.32,
                // capped to 0.24, while a square window gives 0.18.
                var preferredWidth = Math.Min(0.24f, 0.18f * content.Width / content.Height);
                if (!SpawnWindow(extracted, transfer.Target, transfer.Destination, preferredWidth))
                {
                    FinishDrag();
                    return true;
                }
            }

            spatialTransfer = null;
            HideTransferHints();
            // The extracted workspace is applied only after any hand spawn has succeeded.
            ApplyWorkspace(extracted);
            if (binding != null)
            {
                FinishPanelDrag(binding, initialPose);
            }

            if (transfer.Destination >= 0)
            {
                ShowWindowToolbar(transfer.Target, default(double?));
            }

            // An anchor hand that still grips goes on as a workspace drag.
            if (preferredHand >= 0 && hands[preferredHand].Valid && hands[preferredHand].Grip)
            {
                BeginDrag(preferredHand, Localization.UiStrings.WorkspaceDrag(), null);
            }

            return true;
        }

        if (transfer.Destination < 0)
        {
            return false;
        }

        spatialTransfer = null;
        HideTransferHints();
        OpenOrMoveHandPanel(transfer.Target, transfer.Destination);
        return true;
    }

    /// <summary>
    /// Halfway between a point offset from the hand pose and the default mount position for that
    /// hand.
    /// </summary>
    private Vector3 GetHandBlendPosition(int hand) => Vector3.Lerp(MatrixMath.Translate(hands[hand].Pose, 0, 0.1f, -0.02f).Translation, (GetDefaultHandMount(hand) * GetPalmOrRayPose(hand)).Translation, 0.5f);
}
