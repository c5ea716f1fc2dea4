using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// A grabbed panel that a hand can carry, or a workspace window pulled out of the workspace,
    /// becomes a spatial transfer: it can be handed to the other hand, returned to the workspace
    /// or, for a pulled window, set down on its own. Learning panels and panels no hand can carry
    /// stay an ordinary drag.
    /// </summary>
    private void AttachDragTarget(string kind, HubWindow? window)
    {
        spatialTransfer = null;
        if (dragHand < 0) return;
        SpatialTransfer transfer;
        if (kind == UiStrings.WindowTransferDragKind())
        {
            if (window is null || !Active.Windows.Contains(window)) return;
            var displayRect = GetWindowDisplayRect(window);
            var body = GetWindowPose(window, displayRect);
            var width = (float)(displayRect.Width / WorkspaceUnits);
            transfer = new SpatialTransfer
            {
                Target = WindowTarget.Content(window.Id),
                Content = window,
                Transaction = new ContentWindowTransaction(Active, window.Id),
                Body = body,
                Plane = body,
                Width = width,
                Height = (float)(displayRect.Height / WorkspaceUnits),
                BodyWidth = (float)Math.Clamp(width, 0.08, 4d),
            };
        }
        else
        {
            if (Learning(kind) || !WindowTarget.Valid(kind) || ResolvePanel(kind) is not { } panel) return;
            var (pose, width, height) = GetPanelMetrics(kind, panel);
            transfer = new SpatialTransfer
            {
                Target = kind,
                // A content window can go back into the workspace it came from.
                ReturningContent = panel is ContentWindowState content ? content.Content.Id : null,
                Body = dragOriginal,
                Plane = pose,
                Width = width,
                Height = height,
                BodyWidth = width,
            };
        }
        transfer.Workspace = Active.Id;
        transfer.Start = dragStart;
        transfer.Preview = transfer.PopOutOrigin = transfer.Body;
        if (FindHandPanel(transfer.Target) is not null && TryGetHeadPose(out var popOut)) transfer.PopOutPose = popOut;
        transfer.OriginalBodyWidth = transfer.BodyWidth;
        // The grab point is kept in the body's own space, so it travels with the preview.
        transfer.GrabPoint = MatrixMath.TryHitTest(hands[dragHand].RayPose, transfer.Plane, out var uv, out _) ? new Vector3(uv.X, uv.Y, 0) : Vector3.Zero;
        spatialTransfer = transfer;
    }

    /// <summary>
    /// The wrist panel stays where the drag set it down: its pose is stored relative to the
    /// wrist hand's palm, or its ray without a palm, on the hand wrist layout when a hand panel
    /// carries the wrist, else as the project's custom wrist mount. Like hand panel mounts, a pose
    /// more than 1 m from the hand is not kept.
    /// </summary>
    private void CommitWristDrag()
    {
        var hand = Project.Wrist.RightHand ? 1 : 0;
        if (!hands[hand].Valid || !Matrix4x4.Invert(GetHandLocalPose(), out var inverse)) return;
        var mount = wristDragPose * inverse;
        if (mount.Translation.Length() > 1f)
        {
            ShowNotice(TextCatalog.DefaultText.NoHandReferenceNote);
            return;
        }
        var pose = ToPlacementPose(mount);
        var basis = hands[hand].Palm == null ? 1 : 2;
        var layout = wristDragHandLayout;
        if (layout is not null)
        {
            layout.Mount = pose;
            layout.MountBasisVersion = basis;
        }
        else
        {
            var wristPreferences = Project.Wrist;
            wristPreferences.CustomMount = true;
            wristPreferences.MountX = pose.X;
            wristPreferences.MountY = pose.Y;
            wristPreferences.MountZ = pose.Z;
            wristPreferences.RotationX = pose.Qx;
            wristPreferences.RotationY = pose.Qy;
            wristPreferences.RotationZ = pose.Qz;
            wristPreferences.RotationW = pose.Qw;
            wristPreferences.MountBasisVersion = basis;
        }
        nextUi = 0;
    }

    /// <summary>
    /// The wrist panel's mount relative to GetHandLocalPose: the project's custom mount once one
    /// was saved, else the default anchor beside that hand's wrist. A mount saved against the ray
    /// (basis 1) is carried over to the palm when one is tracked, as hand panel mounts are.
    /// </summary>
    private Matrix4x4 GetWristLocalPose()
    {
        var wristPreferences = Project.Wrist;
        var hand = wristPreferences.RightHand ? 1 : 0;
        if (!wristPreferences.CustomMount) return CreateHandAnchorPose(hand, hands[hand].Palm != null);
        var mount = ToMatrix(new PlacementPose
        {
            X = (float)wristPreferences.MountX,
            Y = (float)wristPreferences.MountY,
            Z = (float)wristPreferences.MountZ,
            Qx = (float)wristPreferences.RotationX,
            Qy = (float)wristPreferences.RotationY,
            Qz = (float)wristPreferences.RotationZ,
            Qw = (float)wristPreferences.RotationW
        });
        return wristPreferences.MountBasisVersion == 1 && hands[hand].Palm is { } palm && Matrix4x4.Invert(palm, out var palmInverse)
            ? mount * hands[hand].RayPose * palmInverse
            : mount;
    }

    /// <summary>
    /// The pose the wrist panel is mounted on: the palm, or the ray without a palm, of the hand
    /// the wrist is worn on.
    /// </summary>
    private Matrix4x4 GetHandLocalPose() => GetPalmOrRayPose(Project.Wrist.RightHand ? 1 : 0);

    /// <summary>
    /// The stored subpage choice of a page that the page's current snapshot does not declare; it
    /// is still waiting to be replaced. Null when there is no choice or it is declared.
    /// </summary>
    private string? FindPendingSubpage(string key, string kind)
    {
        var stored = extensionSubpages.GetValueOrDefault(SubpageKey(key));
        if (stored is null) return null;
        var matcher = new SubpageMatcher { selected = stored };
        return (WristSnapshot(key, kind)?.Subpages ?? []).Any(matcher.MatchesSelected) ? null : stored;
    }

    /// <summary>
    /// A write that leaves the scale alone keeps a docked panel at the size it shows now: a dock
    /// link without a scale ratio takes the ratio of the panel's scale to its parent's, as
    /// InheritDockScales does for every link.
    /// </summary>
    private void ApplyIndependentScale(string id)
    {
        if (HasHandPanel(id) || !panelDocks.Links.TryGetValue(id, out var link) || link.ScaleRatio is not null || ResolvePanel(id) is not { } panel)
            return;
        if (panelDocks.Attach(id, link with { ScaleRatio = (float)(panel.Scale / GetPanelScale(link.Parent)) }))
            SavePanelDocks();
    }

    /// <summary>
    /// The outline shows where the workspace would appear, so it is drawn only while the
    /// workspace itself is out of sight.
    /// </summary>
    private bool PositionPreviewActive => gesture.Phase == WorkspacePhase.Hidden || idle.Hidden;

    /// <summary>
    /// The practice hint of the current step, taken from the topic's hint table, floats in view
    /// like the operation hint, and fades out when the topic has no hint for it. It is repainted
    /// only when its topic, its key or the language changes.
    /// </summary>
    private void TickPractice()
    {
        var key = ResolveHintText();
        var hint = HelpTopics.FirstOrDefault(t => t.Id == helpTopic)?.Hints.GetValueOrDefault(key);
        if (hint == null || input?.HeadValid != true)
        {
            HideNotice(practiceHint);
            hintPoseFollower.Reset();
            return;
        }
        practiceHint ??= new OverlaySurface("OpenVrPracticeHint", FloatingPanelOrder) { Interactive = false };
        var paint = $"{LocalizationManager.Current.Revision}{UiStrings.Ke()}{helpTopic}{UiStrings.Ke()}{key}";
        if (practiceHintPaint != paint || practiceHint.Frames == 0)
        {
            practiceHint.UploadBitmap(CreateHintBitmap(LocalizationManager.Lookup(hint.Text), UiStrings.Bx(), hint.Icon));
            practiceHintPaint = paint;
        }
        SetFollowingNoticeAnimation(practiceHint, hintPoseFollower, FrameTime, StartupSplashCanvasWidth * .001f);
    }

    /// <summary>
    /// A frame of custom placement. A fresh grip picks the workspace outline up and it follows
    /// that hand; letting go sets it down and saves the position for the follow target. A
    /// secondary press, or losing the head pose, cancels.
    /// </summary>
    private void RunCustomPlacement(double now)
    {
        if (input?.HeadValid != true)
        {
            EndCustomPlacement(false);
            return;
        }
        for (var index = 0; index < 2; index++)
        {
            if (hands[index].Valid && hands[index].Secondary && !previousSecondary[index])
            {
                EndCustomPlacement(false);
                SaveHandStates();
                return;
            }
        }
        if (customDragHand >= 0)
        {
            var hand = hands[customDragHand];
            if (!hand.Valid || !hand.Grip)
            {
                EndCustomPlacement(true);
                SaveHandStates();
                return;
            }
            if (Matrix4x4.Invert(customDragStart, out var inverse)) customPose = customDragOriginal * inverse * hand.Pose;
        }
        else
        {
            for (var index = 0; index < 2; index++)
            {
                var hand = hands[index];
                // As in ProcessHands, a hand that must release acts again only once it is idle.
                if (waitForRelease[index])
                {
                    if (HeldStateTracker.IsIdle(hand)) waitForRelease[index] = false;
                    continue;
                }
                if (!hand.Valid || !hand.Bound || !hand.Grip || previousGrip[index]) continue;
                customDragHand = index;
                customDragStart = hand.Pose;
                customDragOriginal = customPose;
                break;
            }
        }
        DrawPositionOutline(customPose);
        SaveHandStates();
    }
}
