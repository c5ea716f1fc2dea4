/*
 * Handles panel commands for the overlay hub: it places panels docked under a moving parent,
 * decides whether a panel is visible, interactive or openable, and applies open, hide, resize,
 * pin, opacity and hand-mount changes. Each command method first passes through CanMutatePanel,
 * which blocks changes during drags, resizes, pointer activity or preview. After a change it
 * re-applies panel state and clears the painted toolbar text. Most commands also set
 * waitForRelease for both hands, so the press that ran the command cannot trigger again.
 * ApplyWorkspace swaps in a prepared workspace and re-parents the dock links of windows that move
 * in or out of content mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Walks up the dock chain from key until it finds an ancestor whose placement is animating,
    /// then re-expresses the panel relative to that ancestor's interpolated placement. The loop
    /// runs at most one step more than there are dock links, so even a cyclic chain ends. If no
    /// ancestor is animating, the panel's own metrics are returned.
    /// </summary>
    private (Matrix4x4 Local, float WorldWidth, float WorldHeight) ResolveWorldTransform(string key, PanelState panel)
    {
        (Matrix4x4 Local, float WorldWidth, float WorldHeight) local = GetPanelMetrics(key, panel);
        for(var steps = 0; steps <= panelDocks.Links.Count; steps++)
        {
            var parent = GetDockParent(key);
            if(parent is null) break;
            var parentPanel = ResolvePanel(parent);
            OverlaySurface parentSurface;
            Matrix4x4 invertedFrame;
            float parentScale;
            // An ancestor whose surface is mid-placement supplies its own metrics as the frame to
            // interpolate against.
            if(parentPanel?.Surface is { PlacementMoving: true } resolvedSurface)
            {
                parentSurface = resolvedSurface;
                var resolved = GetPanelMetrics(parent, parentPanel);
                (invertedFrame, parentScale) = (resolved.Item1, resolved.Item2);
            }
            else if(parent != Localization.UiStrings.HandWorkspaceTarget() && !parent.StartsWith(Localization.UiStrings.WindowKeyPrefix(), StringComparison.Ordinal))
            {
                // Any other parent is skipped, so the walk continues with the grandparent.
                key = parent;
                continue;
            }
            else
            {
                // For the hand workspace or a window-keyed parent, the frame comes from the hub
                // window whose content target matches the parent. If there is none, the walk moves
                // up instead.
                var hubWindow = Active.Windows.FirstOrDefault(candidate => MitaFen.Core.WindowTarget.Content(candidate.Id) == parent);
                if(hubWindow is null) { key = parent; continue; }
                parentSurface = windows[hubWindow.Id];
                // Window scale is pixel width per workspace unit, matching the child scale ratio
                // computed below.
                var parentFrame = GetWindowDisplayRect(hubWindow);
                (invertedFrame, parentScale) = (GetWindowPose(hubWindow, parentFrame), (float)parentFrame.Width / WorkspaceUnits);
            }
            // A singular frame or a non-positive scale stops the walk, and the unmodified local
            // metrics are returned.
            if(!Matrix4x4.Invert(invertedFrame, out var parentInverse) || parentScale <= 0) break;
            // The returned pose comes from the first animating ancestor only. childRatio rescales
            // the child: a parent at static scale 2 that is currently interpolated at 1 gives 0.5,
            // halving the child's offset from the parent and its world size.
            var composed = parentSurface.InterpolatePlacement(invertedFrame, parentScale);
            var childRatio = composed.Item2 / parentScale;
            var ancestorPose = local.Local * parentInverse;
            ancestorPose.Translation *= childRatio;
            return (ancestorPose * composed.Item1, local.WorldWidth * childRatio, local.WorldHeight * childRatio);
        }
        return local;
    }

    /// <summary>
    /// Hand-workspace compact or moving modes count as widget workspace only for panels not docked
    /// to the hand workspace itself.
    /// </summary>
    private bool IsInWidgetWorkspace(string key) => WidgetWorkspaceActive || ((HandWorkspaceCompact || HandWorkspaceMoving) && !IsPanelDockedTo(key, Localization.UiStrings.HandWorkspaceTarget()));
    private bool IsFixedContent(string key) => contentWindows.TryGetValue(key, out var panel) && panel.FixedInWorld;

    /// <summary>
    /// The checks run in priority order, and the first rule that applies decides the result.
    /// </summary>
    private bool IsPanelInteractive(string key)
    {
        // While a hand drags the hand workspace, panels whose visible target is the wrist target
        // stop taking input. An empty HandWristTarget disables this rule.
        if(dragHand >= 0 && dragKind == Localization.UiStrings.HandWorkspaceTarget() && HandWristTarget.Length > 0 && ResolveVisibleTarget(key) == HandWristTarget) return false;
        if(!IsPanelVisible(key) || ResolvePanel(key)?.Surface?.PlacementMoving == true) return false;
        // Docked panels need every ancestor in the chain to be visible, plus their own active
        // state.
        if(GetDockParent(key) is not null) return IsDockChainVisible(key) && IsPanelActive(key);
        if(IsPanelAttachedToHand(key)) return false;
        if(ResolveVisibleTarget(key) is { Length: > 0 } parent) return IsTargetShown(parent);
        // && binds tighter than ||, so this is widget workspace OR (fixed content AND explicitly
        // unpinned). A null panel yields false for the second part.
        if(!IsSpecialTarget(key)) return IsInWidgetWorkspace(key) || IsFixedContent(key) && ResolvePanel(key)?.Pinned == false;
        // Special targets defer entirely to their surface's visible and interactive flags.
        return ResolvePanel(key)?.Surface is { Visible: true, Interactive: true };
    }

    /// <summary>
    /// Uses the same rule order as IsPanelVisible, but asks whether the panel may be opened rather
    /// than whether it is shown now.
    /// </summary>
    private bool CanOpenPanel(string key, PanelState hand)
    {
        if(GetDockParent(key) is null)
        {
            if(IsPanelAttachedToHand(key)) return false;
            if(IsSpecialTarget(key)) return IsWindowOpen(key);
            if(!(hand.Open && IsPanelAvailable(key, hand) && WidgetsWorkspaceReady)) return false;
            // A panel routed to a workspace depends on that workspace being shown; otherwise
            // widget workspace, fixed content or pinning allows it.
            return ResolveVisibleTarget(key) is { Length: > 0 } workspace ? IsTargetShown(workspace) : IsInWidgetWorkspace(key) || IsFixedContent(key) || hand.Pinned;
        }
        // Docked panels skip the workspace-readiness check; only special targets need their window
        // open.
        return !IsPanelAttachedToHand(key) && (IsSpecialTarget(key) ? IsWindowOpen(key) : hand.Open) && IsPanelAvailable(key, hand);
    }

    private bool IsPanelVisible(string key, PanelState hand)
    {
        if(GetDockParent(key) is not null) return IsDockChainVisible(key);
        if(IsPanelAttachedToHand(key)) return false;
        // A special target with no surface counts as visible once its window is open.
        if(IsSpecialTarget(key)) return IsWindowOpen(key) && (hand.Surface is null || hand.Surface.Visible);
        if(!(hand.Open && IsPanelAvailable(key, hand) && WidgetsWorkspaceReady)) return false;
        // The workspace panel itself ignores hand.Visible; panels shown inside it also require it.
        if(ResolveVisibleTarget(key) is { Length: > 0 } workspace) return IsTargetShown(workspace) && (workspace == key || hand.Visible);
        // Outside the widget workspace and fixed content, only pinned panels stay visible.
        return IsInWidgetWorkspace(key) || IsFixedContent(key) ? hand.Visible : hand.Pinned;
    }

    private void HidePanel(string key, PanelState residentHand)
    {
        // Hand-bound panels are saved first. Only the hand workspace is marked collapsed and
        // returns here; other hand panels fall through to the remaining close paths.
        if(FindHandPanel(key) is { } persisted) { ReleasePress(true); persisted.Collapsed = key == Localization.UiStrings.HandWorkspaceTarget(); SaveLayoutState(key, residentHand); if(key == Localization.UiStrings.HandWorkspaceTarget()) { HideToolbar(residentHand); waitForRelease[0] = waitForRelease[1] = true; return; } }
        if(IsSpecialTarget(key)) { ToggleWindow(key); return; }
        if(residentHand is WidgetView)
        {
            CloseWidgetPanel(key);
            return;
        }
        // An active drag of this panel is finished before the panel closes.
        if(dragKind == key && dragHand >= 0) FinishDrag();
        ReleasePress(true); residentHand.Open = false; ApplyPanelState(key, residentHand, false); HideToolbar(residentHand); residentHand.Surface?.SetVisible(false); waitForRelease[0] = waitForRelease[1] = true;
    }

    /// <summary>
    /// Replaces the active workspace with prepared. Windows are released and docks rewritten before
    /// Active's fields are overwritten.
    /// </summary>
    private void ApplyWorkspace(MitaFen.Core.Workspace prepared)
    {
        ClearOpacityTarget(null); ResetWorkspace();
        // Captured before the reset so stage mode can restore the group pose afterwards.
        var frame = GetWorkspaceOffsetPose();
        if(Active.StageMode) SnapshotStageMotion();
        // Releases only the hand panels whose binding is the same object as one of the current
        // workspace's hand panel entries.
        foreach(var mount in Active.HandPanels.Values.Where(value => handPanels.Any(panel => ReferenceEquals(panel.Binding, value)))) ReleaseHandPanel(mount);
        // Iterates over the ids present in exactly one of the two workspaces, that is, windows
        // switching into or out of content mode. ToArray fixes the set before anything is changed.
        foreach(var id in Active.ContentWindows.Keys.Union(prepared.ContentWindows.Keys).ToArray())
        {
            if(Active.ContentWindows.ContainsKey(id) == prepared.ContentWindows.ContainsKey(id)) continue;
            if(windows.TryGetValue(id, out var window))
            {
                // A window entering content mode only ends its placement fade; one leaving is
                // hidden. Both stop taking input.
                if(prepared.ContentWindows.ContainsKey(id)) window.EndPlacementFadeOnly();
                else window.SetVisible(false);
                window.Interactive = false;
            }
            panelDocks.Links.Remove(MitaFen.Core.WindowTarget.Content(id));
            // Children docked to the old key follow the window: a window becoming content moves
            // children from Wk()+id to its content target, and the reverse direction swaps the two
            // keys.
            var from = prepared.ContentWindows.ContainsKey(id) ? Localization.UiStrings.Wk() + id : MitaFen.Core.WindowTarget.Content(id);
            var to = prepared.ContentWindows.ContainsKey(id) ? MitaFen.Core.WindowTarget.Content(id) : Localization.UiStrings.Wk() + id;
            // ToArray snapshots the matching keys because Attach changes Links during the loop.
            foreach(var child in panelDocks.Links.Where(link => link.Value.Parent == from).Select(link => link.Key).ToArray())
                panelDocks.Attach(child, panelDocks.Links[child] with { Parent = to });
        }
        SavePanelDocks(false);
        Active.Windows = prepared.Windows; Active.Layout = prepared.Layout; Active.StageWindowId = prepared.StageWindowId; Active.ContentWindows = prepared.ContentWindows; Active.HandPanels = prepared.HandPanels;
        if(isPractice && (Active.ContentWindows.Count > 0 || Active.HandPanels.Count > 0)) CompletePracticeStep(4);
        if(Active.StageMode) SetNormalGroupPose(frame);
        // The selection survives only if a window with the same id exists in the new workspace;
        // otherwise it becomes null.
        selected = Active.Windows.FirstOrDefault(window => selected is not null && window.Id == selected.Id);
        ResetStageScroll(); SyncContentWindows(); ClearPlacementOffsets(); waitForRelease[0] = waitForRelease[1] = true; nextUi = nextCapture = 0;
    }

    /// <summary>
    /// The workspace id is captured when the item is built, so the extract callback acts on that
    /// workspace. The action is enabled only for a visible, unlocked stage window with no drag and
    /// no stage movement.
    /// </summary>
    private ToolbarItem BuildToolbarState()
    {
        var workspace = Active.Id;
        var stageWindow = GetStageWindow();
        return new ToolbarItem(w.nR, w.aQR, w.aqd, () => ExtractStageWindow(workspace), false, stageWindow is not null && stageWindow.Visible && !stageWindow.Locked && dragHand < 0 && !StageMoving, null, "", false, false, false, w.nR, "", "");
    }

    private bool TryReturnContentWindow(Guid k)
    {
        Workspace resident;
        // If the return transaction fails, a notice is shown and the workspace is left unchanged.
        if(!new ContentWindowTransaction(Active, k).TryReturn(Active, out resident)) { ShowNotice(w.UX); return false; }
        ApplyWorkspace(resident);
        // A workspace that is not already visible is activated; one that is visible only has its
        // idle timer reset.
        if(gesture.Phase != WorkspacePhase.Visible) ActivateWorkspace(); else idle.Reset(); return true;
    }

    private IEnumerable<HudPainter.MenuItem> GetContentWindowModels()
    {
        SyncContentWindows();
        // Content panels are synchronized first; the models are then materialized as a snapshot.
        return contentWindows.Select(CreatePanelLayout).ToArray();
    }

    /// <summary>
    /// Content windows follow their panel visibility and idle hiding. Other windows need their own
    /// Visible flag plus either the shown, non-idle workspace or a visible hand workspace.
    /// </summary>
    private bool IsWindowVisible(MitaFen.Core.HubWindow window) => Active.ContentWindows.TryGetValue(window.Id, out _) ? contentWindows.TryGetValue(MitaFen.Core.WindowTarget.Content(window.Id), out var panel) && IsPanelVisible(MitaFen.Core.WindowTarget.Content(window.Id), panel) && !panel.Idle.Hidden : window.Visible && ((gesture.Phase == WorkspacePhase.Visible && !idle.Hidden) || HandWorkspaceVisible);

    private bool IsWindowIdVisible(Guid? key)
    {
        // A null id or an id not in the active workspace is never visible.
        if(!key.HasValue || Active.Windows.FirstOrDefault(window => window.Id == key.Value) is null) return false;
        if(Active.ContentWindows.ContainsKey(key.Value))
            return contentWindows.TryGetValue(MitaFen.Core.WindowTarget.Content(key.Value), out var panel) && IsPanelVisible(MitaFen.Core.WindowTarget.Content(key.Value), panel) && IsPanelInteractive(MitaFen.Core.WindowTarget.Content(key.Value)) && !panel.Idle.Hidden;
        // Non-content windows are counted visible through the hand workspace panel.
        return IsPanelVisible(Localization.UiStrings.HandWorkspaceTarget()) && ((gesture.Phase == WorkspacePhase.Visible && !idle.Hidden) || HandWorkspaceVisible);
    }

    private void SyncContentWindow(MitaFen.Core.HubWindow window, OverlaySurface surface)
    {
        var key = MitaFen.Core.WindowTarget.Content(window.Id);
        // Under reduced motion, any running placement animation is cancelled on every sync.
        if(!contentWindows.TryGetValue(key, out var panel)) return; if(ReducedMotion) surface.CancelPlacement();
        UpdateSurfaceDim(surface, key, FrameTime);
        var placement = ResolveWorldTransform(key, panel);
        surface.SetContentAspect((float)(window.Width / window.Height));
        // Crop is reset to the full surface. Final opacity multiplies panel opacity by idle
        // opacity: for example 0.8 × 0.5 gives 0.4.
        surface.SetCropBounds(0, 1, 0, 1); surface.SetPlacement(placement.Local, placement.WorldWidth, (float)GetPanelOpacity(key) * panel.Idle.Opacity);
    }

    private void AdvanceContentAnimations(double time)
    {
        foreach(var panel in contentWindows) { UpdateIdleState(panel.Key, panel.Value, time); UpdateToolbar(panel.Key, panel.Value, time); }
        // The hand workspace gets idle and toolbar updates only in compact mode; otherwise its
        // toolbar is hidden.
        if(HandWorkspaceCompact) { UpdateIdleState(Localization.UiStrings.HandWorkspaceTarget(), handWorkspaceView, time); UpdateToolbar(Localization.UiStrings.HandWorkspaceTarget(), handWorkspaceView, time); }
        else HideToolbar(handWorkspaceView);
    }

    /// <summary>
    /// Common guard for the command methods. It rejects unknown panels, the hand workspace itself,
    /// and any moment when a drag, layout drag, window resize, busy pointer or preview is in
    /// progress.
    /// </summary>
    private bool CanMutatePanel(string target, out PanelState hand, out string error)
    {
        hand = ResolvePanel(target)!; error = "";
        if(hand is null || target == Localization.UiStrings.HandWorkspaceTarget()) { error = w.UB; return false; }
        if(dragHand >= 0 || layoutDragHand >= 0 || windowResize is not null || pointer.Busy || gesture.Phase == WorkspacePhase.Preview) { error = w.TD; return false; }
        if(!IsPanelAvailable(target, hand)) { error = w.Py; return false; }
        return true;
    }

    /// <summary>
    /// Applies a requested width, height and/or scale, or resets all of them when resetArea is set.
    /// Requests that would be clamped are rejected rather than partially applied.
    /// </summary>
    private bool TryResizePanel(string key, int? width, int? height, double? scale, bool resetArea, out string error)
    {
        if(!CanMutatePanel(key, out var hand, out error)) return false;
        var (minWidth, minHeight, maxWidth, maxHeight) = GetSizeLimits(key, hand); var input = GetLayoutSize(key, hand); var currentWidth = GetLayoutWidth(key, hand); var currentHeight = GetLayoutHeight(key, hand);
        // Scale-only requests are allowed even where area resizing is not.
        if(!ClassifyPresentation(key).CanResizeArea && (width.HasValue || height.HasValue)) { error = w.DJ; return false; }
        var maxScale = MitaFen.Core.WindowSizePolicy.MaxScaleFor(key);
        // Scale must be finite and between 0.45 and the key's maximum, and sizes must lie within
        // the limits. Because && binds tighter than ||, each clause checks only the values that
        // were supplied.
        if(scale is { } targetScale && (!double.IsFinite(targetScale) || targetScale < .45 || targetScale > maxScale) || width is int requestedWidth && (requestedWidth < minWidth || requestedWidth > maxWidth) || height is int requestedHeight && (requestedHeight < minHeight || requestedHeight > maxHeight)) { error = w.UY; return false; }
        var nextWidth = resetArea ? input.Width : width is int targetWidth ? MitaFen.Core.WindowSizePolicy.Resize(targetWidth, currentWidth, minWidth, maxWidth, input.Width) : currentWidth;
        var nextHeight = resetArea ? input.Height : height is int targetHeight ? MitaFen.Core.WindowSizePolicy.Resize(targetHeight, currentHeight, minHeight, maxHeight, input.Height) : currentHeight;
        var nextScale = resetArea ? 1d : scale ?? hand.Scale;
        var originalScale = GetPanelScale(key, 0); var parent = GetDockParent(key); var attached = parent is not null;
        // A docked panel's scale is measured against its original panel scale; an undocked one
        // uses the stored scale value.
        var targetRatio = attached ? resetArea ? 1d : scale.GetValueOrDefault(originalScale) : nextScale;
        // An unchanged request succeeds without touching any state; scales are compared within
        // 1e-9.
        if(nextWidth == currentWidth && nextHeight == currentHeight && System.Math.Abs(targetRatio - originalScale) < .000000001d && (!resetArea || hand.Scale == 1d)) return true;
        var frame = GetPanelMetrics(key, hand);
        // If clamping would change the requested layout size, the command fails instead of
        // applying a smaller size.
        if((nextWidth != currentWidth || nextHeight != currentHeight) && ClampWindowSize(key, hand, nextWidth, nextHeight, frame.Item1, currentWidth, currentHeight, false) is var (safeWidth, safeHeight) && (safeWidth != nextWidth || safeHeight != nextHeight)) { ClearResizeFeedback(); error = w.V0; return false; }
        var pixelScale = GetPixelScale(key, hand);
        var before = new Vector2(frame.Item2, frame.Item3);
        var scaleRatio = (float)(targetRatio / originalScale);
        // Content windows and scale-only requests keep their current world size times the ratio:
        // 0.4×0.3 at ratio 1.5 becomes 0.6×0.45. Otherwise the new layout pixels are converted to
        // world units first.
        var desired = hand is ContentWindowState || (!resetArea && width is null && height is null) ? before * scaleRatio : new Vector2(nextWidth * pixelScale, nextHeight * pixelScale) * scaleRatio;
        // Any adjustment by the resize constraints rejects the request. The resolveDock callback
        // it returns supplies the final pose below.
        if(Vector2.DistanceSquared(BuildResizeConstraints(key, hand, frame.Item1, currentWidth, currentHeight, false, out var resolveDock, size => size.X / before.X).Limit(before, desired, true), desired) > 1e-10f) { ClearResizeFeedback(); error = w.V0; return false; }
        // Layout state is saved both before and after the change.
        SaveLayoutState(key, hand);
        RememberWidgetScope();
        ClearOpacityTarget(key);
        hand.LayoutWidth = nextWidth; hand.LayoutHeight = nextHeight; hand.Scale = nextScale; hand.ResizeFromTopLeft = false;
        // A docked link stores scale relative to its parent: a target of 1.2 under a parent at 0.8
        // stores 1.5.
        if(attached) panelDocks.Attach(key, panelDocks.Links[key] with { ScaleRatio = (float)(targetRatio / GetPanelScale(parent!, 0)) });
        SetHandWindowPose(key, hand, resolveDock(desired).Pose); SyncDockedPanels(key); ClearResizeFeedback(); SaveLayoutState(key, hand); ApplyPanelState(key, hand, false); SavePanelDocks(false); MarkViewDirty(key, hand); hand.Generation++; hand.Toolbar.Painted = "";
        waitForRelease[0] = waitForRelease[1] = true; return true;
    }

    private bool TrySetPanelPinning(string key, bool? pinned, bool? docked, bool? alwaysVisible, out string error, bool? revealInView = null)
    {
        if(!CanMutatePanel(key, out var hand, out error)) return false;
        var panel = FindHandPanel(key);
        // Always-visible and reveal-in-view settings exist only on hand panels.
        if(panel is null && (alwaysVisible is not null || revealInView is not null)) { error = w.lW; return false; }
        // Equal docked and alwaysVisible values contradict each other, because AlwaysVisible is
        // kept as the inverse of AutoHide.
        if(panel is not null && docked is bool documentDocked && alwaysVisible is bool documentPinned && documentDocked == documentPinned) { error = w.R6; return false; }
        // Requests that change nothing succeed without side effects.
        if((pinned is null || pinned == (panel?.Pinned ?? hand.Pinned)) && (docked is null || docked == (panel?.AutoHide ?? hand.AutoHide)) && (alwaysVisible is null || alwaysVisible == panel?.AlwaysVisible) && (revealInView is null || revealInView == panel?.RevealInView))
            return true;
        ClearOpacityTarget(null);
        if(panel is not null)
        {
            if(pinned is { } persistentDock) panel.Pinned = persistentDock;
            if(docked is { } persistentAutoHide) panel.AutoHide = persistentAutoHide;
            else if(alwaysVisible is { } persistentAlwaysVisible) panel.AutoHide = !persistentAlwaysVisible;
            // alwaysVisible applies only when docked is absent. AlwaysVisible is always re-derived
            // from AutoHide.
            panel.AlwaysVisible = !panel.AutoHide;
            if(revealInView is { } revealOnInput) panel.RevealInView = revealOnInput;
        }
        else
        {
            if(pinned is { } residentDock) hand.Pinned = residentDock;
            if(docked is { } residentAutoHide) hand.AutoHide = residentAutoHide;
        }
        hand.Idle.Reset(); ApplyPanelState(key, hand, false); hand.Toolbar.Painted = ""; nextUi = 0; return true;
    }

    private bool TrySetPanelOpen(string key, bool open, out string error)
    {
        if(!CanMutatePanel(key, out var hand, out error)) return false;
        if(open)
        {
            // The source window cannot open without a non-empty sourcePicker.
            if(key == Localization.UiStrings.SourceWindow() && sourcePicker == "") { error = w.Py; return false; }
            if(FindHandPanel(key) is { } visiblePanel) visiblePanel.Collapsed = false;
            if(IsSpecialTarget(key))
            {
                if(key == Localization.UiStrings.SettingsWindow()) settingsOpen = true;
                else if(key == Localization.UiStrings.KeyboardWindow()) keyboardOpen = true;
                else if(key == Localization.UiStrings.WidgetMenu()) widgetMenuOpen = true;
                else if(sourcePicker == "") { error = w.Py; return false; }
            }
            else
            {
                // A closed widget with no hand panel is opened by toggling it, which bypasses the
                // state application below.
                if(hand is WidgetView { Open: false } && FindHandPanel(key) is null) { ToggleWidget(key); waitForRelease[0] = waitForRelease[1] = true; return true; }
                // A closed content window is undocked and placed at the anchor pose before it
                // reopens.
                if(!hand.Open && hand is ContentWindowState && FindHandPanel(key) is null) { panelDocks.Links.Remove(key); var metrics = GetPanelMetrics(key, hand); hand.Pose = PlaceDockedPanels(key, GetAnchorPose(), metrics.Item2, metrics.Item3, false); SavePanelDocks(false); }
                hand.Open = true;
            }
            hand.Idle.Reset(); ApplyPanelState(key, hand, false); MarkViewDirty(key, hand); waitForRelease[0] = waitForRelease[1] = true;
        }
        else HidePanel(key, hand);
        return true;
    }

    private bool TrySetPanelOpacity(string key, double opacity, out string error)
    {
        if(!CanMutatePanel(key, out var hand, out error)) return false;
        // Docked panels are rejected; opacity must be finite and between 0.1 and 1.
        if(GetDockParent(key) is not null) { error = w.DJ; return false; }
        if(!double.IsFinite(opacity) || opacity < .1 || opacity > 1) { error = w.UZ; return false; }
        // The hand panel's opacity takes precedence over the resident state, both for the no-op
        // check and for storing.
        if(System.Math.Abs((FindHandPanel(key)?.Opacity ?? hand.Opacity) - opacity) < .000000001) return true;
        ClearOpacityTarget(key);
        if(FindHandPanel(key) is { } panel) panel.Opacity = opacity; else hand.Opacity = opacity;
        ApplyPanelState(key, hand, false); hand.Toolbar.Painted = ""; nextUi = 0; return true;
    }

    private bool TryShowPanel(string key, out string error)
    {
        if(!TrySetPanelOpen(key, true, out error)) return false;
        // After opening, the panel is brought to the floating foreground.
        SetFloatingForeground(key);
        return true;
    }

    private bool TrySetPanelScale(string key, int? palette, out string error)
    {
        if(!CanMutatePanel(key, out _, out error)) return false;
        if(palette is null)
        {
            // A null palette closes or documents the hand panel instead of moving it.
            if(CloseOrDocumentHandPanel(key, default(Matrix4x4?))) return true;
            error = w.CW;
            return false;
        }
        // Only palettes 0 and 1 are accepted.
        if(palette is < 0 or > 1) { error = w.UW; return false; }
        if(!OpenOrMoveHandPanel(key, palette.Value)) { error = w.UV; return false; }
        return true;
    }
    /// <summary>
    /// Measures the settings layout at the given width with the default theme metrics and returns
    /// the content width as a grid column count.
    /// </summary>
    internal static int ToWidgetUnits(int width) => GridMetrics.ColumnCount(SettingsLayout.Measure(width, 390d, MitaFen.Core.ThemeDefinition.Default.Metrics).Content.Width);

    private void ReleaseWindowResize()
    {
        var resize = windowResize;
        if(resize is null) return;
        // The resize state is cleared first, and the resizing hand must release before it can
        // press again.
        windowResize = null; waitForRelease[resize.Hand] = true;
        ClearResizeFeedback();
        // The final size is committed and the generation bumped so dependent views refresh.
        if(ResolvePanel(resize.Key) is { } hand) { hand.Generation++; hand.ResizeFromTopLeft = false; hand.LayoutWidth = resize.Width; hand.LayoutHeight = resize.Height;
            // For a hand-mounted resize, the follow target's mount is restored to its original
            // value, or removed if there was none.
            if(resize.HandMount.HasValue && GetFollowTargetIndex(resize.Key) >= 0 && FindHandPanel(resize.Key) is { } handPanel)
            {
                var target = (FollowTarget)GetFollowTargetIndex(resize.Key);
                if(resize.OriginalMount is { } mount) handPanel.Mounts[target] = mount;
                else handPanel.Mounts.Remove(target);
            }
            else if(resize.HandMount is null && (resize.Dock is null || panelDocks.Links.ContainsKey(resize.Key))) hand.Pose = resize.Pose;
            MarkViewDirty(resize.Key, hand);
        }
        if(resize.Dock is not null && panelDocks.Links.ContainsKey(resize.Key)) SyncDockedPanels(resize.Key);
    }

    /// <summary>
    /// Returns early unless key is docked or has docked children.
    /// </summary>
    private void SyncDockedPanels(string key)
    {
        if(!panelDocks.Links.ContainsKey(key) && !panelDocks.Links.Values.Any(link => link.Parent == key)) return;
        var states = BuildDockPanelStates(settingsOpen, keyboardOpen);
        // Resolved poses are applied only to panels that are still docked and not bound to a hand.
        foreach(var dock in panelDocks.ResolveAll(states, (float)SharedOptions.KeyboardTiltDegrees, HasHandPanel))
            if(panelDocks.Links.ContainsKey(dock.Key) && !HasHandPanel(dock.Key) && !IsPanelAttachedToHand(dock.Key)) SetPanelPose(dock.Key, dock.Value.Pose);
    }

    /// <summary>
    /// Computes the live pose for an ongoing resize: hand mounts follow the palm or ray, docked
    /// panels follow their resolved parent at the resize size, and everything else keeps the stored
    /// pose.
    /// </summary>
    private Matrix4x4 ResolvePanelPose(WindowResizeState resize)
    {
        if(resize.HandMount is { } mount && GetFollowTargetIndex(resize.Key) >= 0) return mount * GetPalmOrRayPose(GetFollowTargetIndex(resize.Key));
        if(!panelDocks.Links.TryGetValue(resize.Key, out var dock) || ResolvePanel(resize.Key) is not { } panel) return resize.Pose;
        var states = BuildDockPanelStates(settingsOpen, keyboardOpen);
        // If the dock parent is not among the current dock states, the stored resize pose is used.
        return !states.ContainsKey(dock.Parent) ? resize.Pose : PanelDockGraph.Pose(panelDocks.Resolve(dock.Parent, states, (float)SharedOptions.KeyboardTiltDegrees, HasHandPanel), GetPixelScale(resize.Key, panel) * resize.Width, GetPixelScale(resize.Key, panel) * resize.Height, dock, (float)SharedOptions.KeyboardTiltDegrees);
    }
}
