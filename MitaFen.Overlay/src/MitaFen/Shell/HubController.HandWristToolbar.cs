/*
 * Animates the hub between a normal workspace pose and a compact hand-held pose, and builds,
 * paints and places a wrist toolbar with an expandable wrist panel above the panel bound to the
 * configured hand. UpdateHandPresentation keeps per-workspace animation state (start time plus
 * from and current blend, scale and center), which ComputeWorkspacePose then reads.
 * HandWristTarget picks the bound panel, and ApplyWristLayoutTarget resets toolbar and wrist state
 * whenever that pick changes. UpdateWristOverlay runs each frame: it repaints the toolbar bitmap
 * only when a signature string changes, then docks the expanded wrist panel on top of the toolbar.
 * The onboarding and settings page content is also built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using Panels;
using MitaFen.Core;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Eases from a "from" snapshot toward the current target over 240 ms. In compact mode the
    /// target is the UiStrings.FrameWindow() hand panel pose. Otherwise it is the normal group pose
    /// shifted by the stage center, so x = 200 with 1000 units per workspace would shift it 0.2.
    /// </summary>
    void UpdateHandPresentation(double now)
    {
        const double HandPresentationMillis = 240;
        var compact = HandWorkspaceCompact;
        var (x, y) = GetStageCenter();
        var target = compact ? GetPanelPose(UiStrings.FrameWindow(), normalGroupPose) :
            MatrixMath.Translate(normalGroupPose, (float)x / NormalWorkspaceUnits, (float)-y / NormalWorkspaceUnits, 0f);
        var targetScale = compact ? MiniWorkspaceScale : 1f;
        // A new workspace, or a missing frame hand panel, discards any running animation, so stale
        // state from another workspace never blends in.
        if (handPresentationWorkspace != Active.Id || FindHandPanel(UiStrings.FrameWindow()) is null)
        {
            handPresentationWorkspace = Active.Id;
            handPresentationCompact = compact;
            // Backdating the start by the full duration makes elapsed time already equal 240 ms,
            // so on a workspace switch or when no UiStrings.FrameWindow() hand panel exists the pose jumps
            // straight to the target instead of animating.
            handPresentationStartedAt = now - HandPresentationMillis;
            // Blend is 1 for compact and 0 for normal, so after this reset the values already sit
            // at their end points.
            handPresentationBlend = handPresentationFromBlend = compact ? 1f : 0f;
            handPresentationScale = handPresentationFromScale = targetScale;
            handPresentationCenter = handPresentationFromCenter = target;
        }
        // When the mode flips mid-animation, the current interpolated values become the new start,
        // so the motion reverses from where it is instead of snapping back.
        if (handPresentationCompact != compact)
        {
            handPresentationFromCenter = handPresentationCenter;
            handPresentationFromScale = handPresentationScale;
            handPresentationFromBlend = handPresentationBlend;
            handPresentationStartedAt = now;
            handPresentationCompact = compact;
        }
        // Reduced motion forces t = 1. Otherwise 120 ms elapsed gives an ease input of 0.5.
        var t = ReducedMotion ? 1f : (float)ValueAnimator.Ease((now - handPresentationStartedAt) / HandPresentationMillis);
        handPresentationBlend = handPresentationFromBlend + ((compact ? 1f : 0f) - handPresentationFromBlend) * t;
        handPresentationScale = handPresentationFromScale + (targetScale - handPresentationFromScale) * t;
        // Rotation is slerped through quaternions and translation is lerped on its own. The
        // resulting matrix is pure rotation plus translation, and scale is kept separately in
        // handPresentationScale.
        handPresentationCenter = Matrix4x4.CreateFromQuaternion(Quaternion.Slerp(
            Quaternion.CreateFromRotationMatrix(handPresentationFromCenter), Quaternion.CreateFromRotationMatrix(target), t));
        handPresentationCenter.Translation = Vector3.Lerp(
            handPresentationFromCenter.Translation, target.Translation, t);
    }
    /// <summary>
    /// With a zero blend the normal group pose is returned untouched. Otherwise the animated center
    /// is used only when its state belongs to the active workspace, with the frame panel pose as
    /// the fallback, and the stage center is then offset in WorkspaceUnits.
    /// </summary>
    Matrix4x4 ComputeWorkspacePose()
    {
        if (HandWorkspaceBlend == 0) return normalGroupPose;
        var flat = GetStageCenter();
        return MatrixMath.Translate(handPresentationWorkspace == Active.Id ? handPresentationCenter : GetPanelPose(UiStrings.FrameWindow(), normalGroupPose),
            (float)-flat.Item1 / WorkspaceUnits, (float)flat.Item2 / WorkspaceUnits, 0f);
    }
    /// <summary>
    /// PixelsPerMeter is cached on the binding, and zero means not yet computed. The larger of the
    /// two ratios makes the panel fit inside both limits. For example, 800×400 px with limits of
    /// 0.2 and 0.15 gives 4000 and about 2667, so 4000 is kept and the scale is 0.00025.
    /// </summary>
    float ResolvePanelScale(string key, PanelState panel, HandPanelBinding binding)
    {
        if (binding.PixelsPerMeter == 0)
        {
            var size = binding.BodySize ?? new WidgetLayoutSize(GetLayoutWidth(key, panel), GetLayoutHeight(key, panel));
            // A body of zero size leaves the value at zero, so it is recomputed on the next call.
            binding.PixelsPerMeter = Math.Max(size.Width / HandMaxWidth, size.Height / HandMaxHeight);
        }
        return (float)(1 / binding.PixelsPerMeter);
    }
    /// <summary>
    /// Hand-held targets use the smaller scale, except UiStrings.FrameWindow(), which uses it only when
    /// compact.
    /// </summary>
    float ResolveWristScale(string key) => FindHandPanel(key) is not null && (key != UiStrings.FrameWindow() || HandWorkspaceCompact) ? 0.00065f : 0.00125f;
    /// <summary>
    /// Panels follow the hand only while the workspace is compact or moving. The frame window
    /// itself is never reported as attached, only the panels docked under it.
    /// </summary>
    bool IsPanelAttachedToHand(string key) => (HandWorkspaceCompact || HandWorkspaceMoving) && key != UiStrings.FrameWindow() && IsPanelDockedTo(key, UiStrings.FrameWindow());
    /// <summary>
    /// Walks the parent chain of dock links upward from key. The loop runs at most link count + 1
    /// times, so a cycle in the links cannot spin forever.
    /// </summary>
    bool IsPanelDockedTo(string key, string ancestor)
    {
        var search = new DockSearch { key = key, Owner = this };
        for (var depth = 0; depth <= panelDocks.Links.Count; depth++)
        {
            if (search.key == ancestor) return true;
            // Another hand panel ends the walk, because a hand-bound panel is the root of its own
            // chain.
            if (FindHandPanel(search.key) is not null) return false;
            // Under UiStrings.FrameWindow(), keys starting with UiStrings.Wk() are resolved by matching the
            // active windows, not by dock links. The predicate is created once and reused.
            if (ancestor == UiStrings.FrameWindow() && search.key.StartsWith(UiStrings.Wk(), StringComparison.Ordinal))
                return Active.Windows.Any(search.Predicate ??= search.Matches);
            // A key with no dock link means the chain ended before reaching the ancestor.
            if (!panelDocks.Links.TryGetValue(search.key, out var link)) return false;
            search.key = link.Parent;
        }
        return false;
    }
    /// <summary>
    /// True when any live interaction targets key: a wrist drag, a hand drag, a resize, a button
    /// press, a slider capture, a busy pointer on a window, or a widget scroll. A busy pointer
    /// counts for the frame window only when the window is not one of the content windows.
    /// </summary>
    bool IsTargetActive(string key) =>
        dragHand >= 0 && dragKind == UiStrings.WristWindow() && key == HandWristTarget ||
        dragHand >= 0 && ResolveVisibleTarget(HandDragTarget) == key ||
        windowResize is { } resize && ResolveVisibleTarget(resize.Key) == key ||
        buttonPress is { } press && ResolveVisibleTarget(MapFromLinkedKey(press.Kind) ?? press.Kind) == key ||
        sliderCapture is not null && (opacityTarget == key || ResolvePanel(key)?.Surface == sliderSurface) ||
        pointer.Busy && pointer.Window is { } id
            && (key == UiStrings.FrameWindow() && !Active.ContentWindows.ContainsKey(id) || key == WindowTarget.Content(id)) ||
        !string.IsNullOrEmpty(widgetScrollKey) && ResolveVisibleTarget(widgetScrollKey) == key;
    /// <summary>
    /// When head tracking is invalid, this shows a notice and returns false with head left at
    /// default. Otherwise it pushes the pose along local -Z by the adaptive distance times the
    /// placement distance, clamped to 0.5–3, so 2 × 2 = 4 becomes 3.
    /// </summary>
    bool TryGetHeadPose(out Matrix4x4 head)
    {
        head = default;
        if (input?.HeadValid != true) { ShowNotice(UiStrings.aka()); return false; }
        head = MatrixMath.Translate(input.Head, 0f, 0f, -Math.Clamp(ComputeAdaptiveDistance() * (float)GetBindingPlacement().Distance, .5f, 3f));
        return true;
    }
    /// <summary>
    /// Ends a panel drag. The panel is revealed and sized first, then its dock link is dropped so
    /// it stands free at the new pose. Docks are saved before focusing and showing the toolbar.
    /// </summary>
    void FinishPanelDrag(HandPanelBinding binding, Matrix4x4 pose)
    {
        var id = binding.Target;
        RevealPanel(id);
        ApplyDisplayedBodySize(binding);
        panelDocks.Links.Remove(id);
        // Dropping the expanded frame window moves the whole group, so the gesture preview is
        // committed and the normal group pose and placement offset are updated together.
        if (id == UiStrings.FrameWindow() && !binding.Collapsed)
        {
            gesture.Hide();
            gesture.DoubleGrab(SharedOptions.Follow);
            gesture.CommitPreview();
            idle.Reset();
            SetNormalGroupPose(pose);
            RecordPlacementOffset(true);
        }
        else if (ResolvePanel(id) is { } window)
        {
            // Top-left resizing is turned off before the pose is set, so the new pose is applied
            // from the panel's usual anchor.
            window.ResizeFromTopLeft = false;
            window.Pose = pose;
            ApplyPanelState(id, window, true);
        }
        SavePanelDocks(true);
        FocusPanel(id);
        ShowWindowToolbar(id, null);
    }
    void ApplyMotionPreference(string id)
    {
        // For the frame window, the motion preference goes to every window surface of the active
        // workspace, not to a single panel.
        if (id == UiStrings.FrameWindow())
        {
            foreach (var window in Active.Windows) windows.GetValueOrDefault(window.Id)?.BeginPlacement(ReducedMotion);
        }
        else ResolvePanel(id)?.Surface?.BeginPlacement(ReducedMotion);
    }
    /// <summary>
    /// The frame window reveals the projection and cancels placement on every active window. Other
    /// ids end only the placement fade, and when no panel surface exists they fall back to a
    /// content window surface parsed from the id.
    /// </summary>
    void RevealPanel(string id)
    {
        if (id == UiStrings.FrameWindow())
        {
            projection.BeginReveal(); projectionTarget = true; projectionPreview = false;
            foreach (var window in Active.Windows) windows.GetValueOrDefault(window.Id)?.CancelPlacement();
            return;
        }
        var surface = ResolvePanel(id)?.Surface;
        if (surface is null && WindowTarget.TryId(id, UiStrings.aKo(), out Guid contentId))
            surface = windows.GetValueOrDefault(contentId);
        surface?.EndPlacementFadeOnly();
    }
    /// <summary>
    /// Returns null when there is no wrist target. The getter creates and stores a layout for the
    /// configured hand on first access, so reading it can change Project.HandWristLayouts.
    /// </summary>
    HandWristLayoutPreferences? CurrentHandWristLayout
    {
        get
        {
            if (HandWristTarget.Length == 0) return null;
            var hand = Project.Wrist.RightHand ? FollowTarget.RightHand : FollowTarget.LeftHand;
            if (!Project.HandWristLayouts.TryGetValue(hand, out var layout))
                Project.HandWristLayouts[hand] = layout = new HandWristLayoutPreferences();
            return layout;
        }
    }
    double WristSizeValue
    {
        // Writes go to the per-hand layout while a wrist target exists, and to the global wrist
        // size otherwise.
        get => CurrentHandWristLayout?.Size ?? Project.Wrist.Size;
        set { var layout = CurrentHandWristLayout; if (layout is not null) layout.Size = value; else Project.Wrist.Size = value; }
    }
    /// <summary>
    /// Picks the configured hand's binding only when it is not collapsed, the panel resolves, is
    /// open and is available. The frame window qualifies only in compact mode. Any failed check
    /// yields UiStrings.Bx().
    /// </summary>
    string HandWristTarget => Active.HandPanels.TryGetValue(Project.Wrist.RightHand ? FollowTarget.RightHand : FollowTarget.LeftHand, out var binding) && !binding.Collapsed &&
        binding.Target is var target && (target != UiStrings.FrameWindow() || HandWorkspaceCompact) && ResolvePanel(target) is { } window &&
        (IsSpecialTarget(target) ? IsWindowOpen(target) : window.Open) && IsPanelAvailable(target, window) ? target : UiStrings.Bx();
    bool FlatWristPresentation => Project.FlatWrist || HandWristTarget.Length > 0;
    /// <summary>
    /// Does nothing when the target is unchanged. Otherwise any wrist drag is finished before
    /// switching so it never carries over to the new target. The painted markers are cleared so the
    /// next shown frame repaints, and placement restarts on each wrist surface.
    /// </summary>
    void ApplyWristLayoutTarget()
    {
        var t = HandWristTarget;
        if (wristLayoutTarget == t) return;
        if (dragHand >= 0 && dragKind == UiStrings.WristWindow()) FinishDrag();
        wristLayoutTarget = t;
        ResetPanelState();
        handWristExpanded = false;
        handWristToolbarHits.Clear();
        handWristToolbarPainted = UiStrings.Bx();
        wristPainted = false;
        nextUi = 0;
        foreach (var c in new[] { wrist, wristRing, wristRingLower, wristTime, wristDate })
            c?.BeginPlacement(ReducedMotion);
    }
    ToolbarItem[] GetWristToolbarEntries()
    {
        // Only the third group from CreateWristToolbarEntries is passed in. The left, right and
        // center results are flattened in that order.
        var (left, right, center) = BuildToolbarGroups(HandWristTarget, [],
            [], CreateWristToolbarEntries().Item3, UiStrings.WristWindow());
        return [.. left, .. right, .. center];
    }
    /// <summary>
    /// Width is HelpGap plus each entry's height plus 6 for each gap between entries, so three
    /// entries add 12.
    /// </summary>
    static int MeasureToolbarWidth(ToolbarItem[] actions) => HelpGap + actions.Sum(DelegateCache.Instance.GetEntryHeight) + 6 * Math.Max(0, actions.Length - 1);
    int PresentedHandWristToolbarWidth => MeasureToolbarWidth(GetWristToolbarEntries());
    (Matrix4x4 Pose, float Width, float Height) ComputeToolbarPose(string key)
    {
        var binding = ResolvePanel(key);
        var s = ResolveWristScale(key);
        var wall = GetPanelMetrics(key, binding);
        var width = PresentedHandWristToolbarWidth * s;
        var height = HandWristToolbarHeight * s;
        return (MatrixMath.Translate(wall.Item1, 0f, wall.Item3 / 2 + 8 * s + height / 2, 0f), width, height);
    }
    (Matrix4x4 Pose, float Width, float Height) ComputeWristPanelPose(string key)
    {
        var toolbar = ComputeToolbarPose(key);
        var expandedHeight = toolbar.Width * WristUiHeight / WristUiWidth;
        var wristPose = PanelDockGraph.Pose(
            new DockPanelState(toolbar.Pose, toolbar.Width, toolbar.Height, true, 1, true),
            toolbar.Width, expandedHeight, new PanelDock(UiStrings.Bx(), DockSide.Top, 0, 0, null), 0);
        return (MatrixMath.Translate(wristPose, 0f, -.012f, 0f), toolbar.Width, expandedHeight);
    }
    void ToggleWristExpanded() => SetWristExpanded(!handWristExpanded);
    void SetWristExpanded(bool expand)
    {
        // Collapsing clears wrist hits and disables wrist input. Both directions invalidate the
        // painted markers so the toolbar and wrist redraw.
        if (handWristExpanded == expand) return;
        handWristExpanded = expand;
        if (!handWristExpanded)
        {
            wristHits.Clear();
            if (wrist is not null) wrist.Interactive = false;
        }
        wristPainted = false;
        handWristToolbarPainted = UiStrings.Bx();
        nextUi = 0;
    }
    void HandleToolbarPress(PointerHit? button)
    {
        // Presses on UiStrings.WristWindow() or UiStrings.WristDateWindow() entries leave the expansion unchanged. Any
        // other press, including a null hit, collapses it unless it falls inside the time bounds.
        if (!handWristExpanded || button?.Kind == UiStrings.WristWindow() || button?.Kind == UiStrings.WristDateWindow()) return;
        // The press UV is scaled to toolbar pixels using the surface's logical width, or the
        // presented width when no surface exists yet. It is then tested against the time bounds
        // recorded by RenderToolbar.
        if (button?.Kind == UiStrings.HandWristToolbar() &&
            handWristTimeBounds.Contains(new Point(button.Uv.X * (handWristToolbar?.LogicalWidth ?? PresentedHandWristToolbarWidth), button.Uv.Y * HandWristToolbarHeight)))
            return;
        SetWristExpanded(false);
    }
    (ToolbarItem[] left, ToolbarItem[] right, ToolbarItem[] time) CreateWristToolbarEntries()
    {
        // All three entry callbacks are methods of this guard. It holds the target key, workspace
        // id and hand binding as they were when the entries were built.
        var guard = new PanelBindingGuard { Owner = this, key = HandWristTarget, workspace = Active.Id };
        guard.binding = FindHandPanel(guard.key);
        // The time text is rebuilt on every call, using the 12- or 24-hour format choice and the
        // current culture.
        var time = DateTime.Now.ToString(
            Project.Clock12Hour ? UiStrings.akb() : UiStrings.akB(),
            LocalizationManager.Current.Culture);
        var actions = new ToolbarItem[] {
            new(UiStrings.WristWindow(), time, time, guard.RunRefresh, handWristExpanded, true, null, UiStrings.Bx(),
                false, false, false, UiStrings.akC(), UiStrings.akc(), UiStrings.Bx()),
            new(UiStrings.Ns(), LocalizationManager.Lookup(UiStrings.akD()), LocalizationManager.Lookup(Project.SingleHandMode ? UiStrings.akE() : UiStrings.akd()),
                guard.RunReload, Project.SingleHandMode, true, null, UiStrings.Bx(), false, false, false, UiStrings.Ns(), UiStrings.Bx(), UiStrings.Bx()),
            new(UiStrings.SettingsWindow(), UiStrings.ake(), UiStrings.ake(), guard.RunWithCachedCallback, settingsOpen, true, null, UiStrings.Bx(),
                false, false, false, UiStrings.SettingsWindow(), UiStrings.Bx(), UiStrings.Bx())
        };
        // Every entry goes in the third slot, which is the only group GetWristToolbarEntries
        // reads.
        return ([], [], actions);
    }
    BitmapSource GetToolbarBitmap() => RenderToolbar(GetWristToolbarEntries());
    /// <summary>
    /// Lays entries left to right from x = 8 at y = 6, each 32 high. Clock entries are 104 wide and
    /// others 32, with 6-unit gaps. A clock plus two buttons therefore spans 8–112, 118–150 and
    /// 156–188.
    /// </summary>
    BitmapSource RenderToolbar(ToolbarItem[] actions)
    {
        var e = BuildRenderContext(UiStrings.HandWristToolbar(), MeasureToolbarWidth(actions), HandWristToolbarHeight);
        var x = 8.0;
        // It is reset to Rect.Empty so that, without a clock entry, Contains returns
        // false and no press is treated as a time press.
        handWristTimeBounds = Rect.Empty;
        foreach (var action in actions)
        {
            // Entries matching either id are drawn as the wide clock button. If several match, the
            // last one's bounds are kept.
            var date = action.EntryId == UiStrings.akF() || action.EntryId == UiStrings.akC();
            var b = new Rect(x, 6, date ? 104 : 32, 32);
            if (date)
            {
                handWristTimeBounds = b;
                e.DrawButton(action.Label, b, action.Invoke, action.Selected, true, false, true, 26, true, true, false, true, Palette.Attention);
            }
            else DrawToolbarAction(e, action, b, false);
            x += b.Width + 6;
        }
        // The hit list is replaced with this render's hits so presses map to what is currently
        // shown.
        handWristToolbarHits = e.Hits;
        return e.RenderBitmap();
    }
    /// <summary>
    /// Runs every frame. The toolbar counts as shown only when show is false, the key is shown and
    /// the tracked hand is valid. Hiding also collapses the wrist. Returns whether the expanded
    /// wrist is visible.
    /// </summary>
    bool UpdateWristOverlay(double now, bool show, string key)
    {
        var shown = !show && IsTargetShown(key) && hands[GetFollowTargetIndex(key)].Valid;
        if (!shown) SetWristExpanded(false);
        // Clock motion receives the rising edge of shown, that is, shown now but not on the last
        // frame.
        clockMotion.Update(DateTime.Now, now, shown && !wasWristShown,
            Project.Clock12Hour, ReducedMotion);
        wasWristShown = shown;
        WristMedia(shown && handWristExpanded);
        wristRing?.SetVisible(false);
        wristRingLower?.SetVisible(false); wristTime?.SetVisible(false); wristDate?.SetVisible(false);
        // The toolbar surface is created once and reused afterwards.
        handWristToolbar ??= new OverlaySurface(UiStrings.HandWristToolbar(), PanelOrderFor(key));
        var actions = GetWristToolbarEntries();
        var toolbarSignature = JoinEntryLabels(actions);
        // Including the bounds of the hovered hit in the signature makes a hover change trigger a
        // repaint.
        var toolbarPresentationChanged = hoverKind == UiStrings.HandWristToolbar() ? handWristToolbarHits.Find(IsHoverInsideToolbar)?.Bounds : null;
        // Joins every input that affects the toolbar image, including the current time text, so
        // the bitmap is rebuilt only when one of them changes.
        var handWristToolbarPresentationSignature =
            $"{MeasureToolbarWidth(actions)}{UiStrings.jr()}{toolbarSignature}{UiStrings.jr()}{key}{UiStrings.jr()}{Active.Id}{UiStrings.jr()}{DateTime.Now.ToString(UiStrings.akf())}{UiStrings.jr()}{Project.Clock12Hour}{UiStrings.jr()}{Project.SingleHandMode}{UiStrings.jr()}{settingsOpen}{UiStrings.jr()}{handWristExpanded}{UiStrings.jr()}{LocalizationManager.Current.Revision}{UiStrings.jr()}{Project.InterfaceFontScale}{UiStrings.jr()}{Project.InterfaceBackgroundTransparency}{UiStrings.jr()}{theme.GetHashCode()}{UiStrings.jr()}{toolbarPresentationChanged}{UiStrings.jr()}{hoverKind == UiStrings.HandWristToolbar() && hoverPressed}";
        // While controls are moving, the toolbar repaints every frame regardless of the signature.
        if (shown && (handWristToolbarPainted != handWristToolbarPresentationSignature || ControlsMoving))
        {
            handWristToolbar.UploadBitmap(RenderToolbar(actions));
            handWristToolbarPainted = handWristToolbarPresentationSignature;
        }
        var toolbarPose = ComputeToolbarPose(key);
        UpdateSurfaceDim(handWristToolbar, dragKind == UiStrings.WristWindow() ? UiStrings.WristWindow() : key, now);
        handWristToolbar.SetPlacement(toolbarPose.Pose, toolbarPose.Width, 1);
        handWristToolbar.UpdateFade(shown, now, ReducedMotion, false);
        // The &= can only lower interactivity here. Input is blocked during any drag or while the
        // workspace moves.
        handWristToolbar.Interactive &= dragHand < 0 && !HandWorkspaceMoving;
        // Telemetry and the wrist repaint run only while the expanded wrist is visible.
        if (shown && handWristExpanded) { UpdateTelemetry(now); RepaintWrist(now); }
        var wristPose = ComputeWristPanelPose(key);
        UpdateSurfaceDim(wrist, dragKind == UiStrings.WristWindow() ? UiStrings.WristWindow() : key, now);
        // Wrist opacity comes from the project setting, while the toolbar always uses 1.
        wrist.SetPlacement(wristPose.Pose, wristPose.Width, (float)Project.Wrist.Opacity);
        wrist.UpdateFade(shown && handWristExpanded, now, ReducedMotion, false);
        wrist.Interactive &= shown && handWristExpanded && dragHand < 0;
        return shown && handWristExpanded;
    }
    CachedSizer BuildOnboardingPage()
    {
        // The current step is the first pending one. An index at or past the end means every step
        // is done, and the prompt switches to completion text.
        var state = new OnboardingState { Owner = this, steps = GetPromptItems(), current = FirstPendingStepIndex() };
        var finished = state.current >= state.steps.Length;
        var iconAndPrompt = GetIconAndPrompt();
        // When the language code equals UiStrings.fR(), fixed strings are used instead of
        // localization lookups.
        state.prompt = finished
            ? (LocalizationManager.Current.Code == UiStrings.fR() ? UiStrings.akg() : LocalizationManager.Lookup(UiStrings.akG()))
            : iconAndPrompt.Item2;
        state.welcomeBtnLabel = LocalizationManager.Current.Code == UiStrings.fR() ? UiStrings.akH() : LocalizationManager.Lookup(UiStrings.aJZ());
        return new CustomElement(state.MeasureHeight, state.Draw);
    }
    string GetWelcomeTitle() => LocalizationManager.Current.Code == UiStrings.fR() ? UiStrings.akh() : $"{UiStrings.mW()}{LocalizationManager.Lookup(UiStrings.aJZ())}";
    /// <summary>
    /// Builds the settings content as stacked sections: an intro, a language grid, motion and font
    /// choices, and hand options. The wide flag swaps in fixed strings in place of lookups and adds
    /// extra field text.
    /// </summary>
    CachedSizer BuildSettingsPanel(HudPainter painter)
    {
        var menu = new FontOptionsMenu { Owner = this };
        var wide = LocalizationManager.Current.Code == UiStrings.fR();
        var content = new StackPanel2 { Gap = painter.Metrics.Gap };
        menu.intro = wide ? UiStrings.akI() : LocalizationManager.Lookup(UiStrings.aKI()) + UiStrings.ib() + LocalizationManager.Lookup(UiStrings.aJZ());
        content.AddChild(new CustomElement(menu.MeasureIntro, menu.DrawIntro));

        var languages = new StackPanel2 { Gap = 10 };
        languages.AddChild(new Heading(wide ? UiStrings.akJ() : LocalizationManager.Lookup(UiStrings.aki()), true));
        var packs = LocalizationManager.Available;
        // Languages are grouped into rows of four, so 10 packs give rows of 4, 4 and 2.
        for (var i = 0; i < packs.Count; i += 4)
        {
            // The item factory delegate is created on the first row and reused for the rest.
            var items = packs.Skip(i).Take(4).Select(menu.ItemFactory ??= menu.CreateLanguageItem).ToArray();
            languages.AddChild(new ActionGrid(items, int.MaxValue, true));
        }
        content.AddChild(new PaddedBox(languages));

        var visual = new StackPanel2 { Gap = 10 };
        visual.AddChild(new Heading(wide ? UiStrings.akK() : LocalizationManager.Translate(UiStrings.akj()), true));
        var motion = new ActionGrid(new ActionItem[]
        {
            new(wide ? UiStrings.akk() : LocalizationManager.Translate(UiStrings.vs()), menu.SelectFirstOption, !ReducedMotion, true, true, UiStrings.Bx()),
            new(wide ? UiStrings.akl() : LocalizationManager.Translate(UiStrings.akL()), menu.SelectSecondOption, ReducedMotion, true, true, UiStrings.Bx())
        }, int.MaxValue, true);
        visual.AddChild(new LabeledField(LocalizationManager.Translate(UiStrings.akL()), motion, true, 440, .45, true, wide ? UiStrings.akM() : null));
        // The font scale becomes a whole percent, so 1.15 gives 115, the same units as the options
        // below.
        menu.currentFont = (int)Math.Round(Project.InterfaceFontScale * 100);
        var percents = new[] { 90, 100, 115, 125 };
        // Each branch supplies four labels, one per percent option.
        menu.fontLabels = wide
            ? new[] { UiStrings.akm(), UiStrings.ako(), UiStrings.akP(), UiStrings.akp() }
            : new[] { UiStrings.akm(), UiStrings.akN(), UiStrings.akn(), UiStrings.akO() };
        var fonts = new ActionGrid(percents.Select(menu.CreateFontItem).ToArray(), int.MaxValue, true);
        visual.AddChild(new LabeledField(LocalizationManager.Translate(UiStrings.akQ()), fonts, false, 440, .45, true, wide ? UiStrings.akq() : null));
        content.AddChild(new PaddedBox(visual));

        var handSection = new StackPanel2 { Gap = 10 };
        handSection.AddChild(new Heading(wide ? UiStrings.akR() : LocalizationManager.Lookup(UiStrings.aJZ()), true));
        // The first option is selected for the left hand and the second for the right hand.
        var wristHand = new ActionGrid(new ActionItem[]
        {
            new(LocalizationManager.Translate(UiStrings.akr()), menu.SelectThirdOption, !Project.Wrist.RightHand, true, true, UiStrings.Bx()),
            new(LocalizationManager.Translate(UiStrings.akS()), menu.SelectFourthOption, Project.Wrist.RightHand, true, true, UiStrings.Bx())
        }, int.MaxValue, true);
        handSection.AddChild(new LabeledField(LocalizationManager.Translate(UiStrings.aks()), wristHand, true, 440, .45, true, wide ? UiStrings.akT() : null));
        var follow = new ActionGrid(new[]
        {
            LocalizationManager.Translate(UiStrings.akr()), LocalizationManager.Translate(UiStrings.akS()), LocalizationManager.Translate(UiStrings.akt())
        }.Select(menu.CreateFollowItem).ToArray(), int.MaxValue, true);
        handSection.AddChild(new LabeledField(LocalizationManager.Translate(UiStrings.akU()), follow, true, 440, .45, true, wide ? UiStrings.aku() : null));
        var touch = new ActionGrid(new ActionItem[]
        {
            new(LocalizationManager.Translate(UiStrings.akV()), menu.SelectFifthOption, !Project.DesktopTouchMode, true, true, UiStrings.Bx()),
            new(LocalizationManager.Translate(UiStrings.akv()), menu.SelectSixthOption, Project.DesktopTouchMode, true, true, UiStrings.Bx())
        }, int.MaxValue, true);
        handSection.AddChild(new LabeledField(LocalizationManager.Translate(UiStrings.akW()), touch, true, 440, .45, true, wide ? UiStrings.akw() : null));
        var singleHand = new ActionGrid(new ActionItem[]
        {
            new(LocalizationManager.Lookup(UiStrings.akX()), menu.SelectSeventhOption, !Project.SingleHandMode, true, true, UiStrings.Bx()),
            new(LocalizationManager.Lookup(UiStrings.akx()), menu.SelectEighthOption, Project.SingleHandMode, true, true, UiStrings.Bx())
        }, int.MaxValue, true);
        handSection.AddChild(new LabeledField(LocalizationManager.Lookup(UiStrings.ajN()), singleHand, false, 440, .45, true, wide ? UiStrings.akY() : null));
        content.AddChild(new PaddedBox(handSection));
        return content;
    }
}
