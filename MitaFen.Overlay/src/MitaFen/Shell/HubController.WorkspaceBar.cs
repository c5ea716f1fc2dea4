/*
 * Runs the workspace action bar and its thin keyboard-launcher strip each frame, shows hover hints
 * over toolbars and panels, and builds the toolbar button sets. UpdateWorkspaceBars is the
 * per-frame entry. It creates the overlay surfaces lazily and expands or collapses the bar through
 * bottomBar. It repaints the bar bitmap only when a flag mask or a text stamp changes, then places
 * both surfaces from the stage view matrix. UpdateTooltip maps hoverKind to a surface and its hit
 * regions, picks a title and description for the hit under hoverUv, and poses a hint bubble.
 * BuildToolbarButtons and CreateDockButton supply the ToolbarItem arrays the action frame is drawn
 * from.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// The keyboard border and keyboard return run first on every call, even when the bar stays
    /// hidden.
    /// </summary>
    void UpdateWorkspaceBars(double now)
    {
        UpdateKeyboardBorder(now);
        TickKeyboardReturn(now);
        // Empty window bounds count as a request for the bar, so with no windows shown the bar is
        // both kept alive and held open.
        bool barRequested = GetWindowsBounds().IsEmpty;
        bool barVisible = WorkspaceBarVisible;
        if (!barVisible) workspaceToolbar.Settings.Hide();
        if (workspaceActions == null && barVisible) workspaceActions = new OverlaySurface(UiStrings.WorkspaceActions(), FloatingPanelOrder);
        // Until the first visible frame creates workspaceActions, the method ends here, so fades,
        // interactivity and UpdateChoosers do not run yet.
        if (workspaceActions == null) return;
        if (barVisible)
        {
            // aimed is true when any hand's aim falls in range of the bar at the current stage
            // view pose.
            var aim = new AimHitTester { host = this, pose = GetStageViewMatrix() };
            bool aimed = hands.Any(aim.IsAimInRange);
            // bottomBar.Update runs only while something holds the bar open: auto-hide off, no
            // windows shown, a chooser open, the bar as opacity target, a hand holding a chooser,
            // or a drag of kind WorkspaceDrag or WorkspaceActions.
            bool holdOpen = !Active.AutoHideToolbar || barRequested || presetChooser.Open || addChooser.Open || opacityTarget == UiStrings.FrameWindow() || presetHoldHand >= 0 || addHoldHand >= 0 || (dragHand >= 0 && (dragKind == UiStrings.WorkspaceDrag() || dragKind == UiStrings.WorkspaceActions()));
            // Expand is called before Update so that a held-open bar counts as expanded in this
            // same frame.
            if (holdOpen) bottomBar.Expand(now);
            // The last argument is true while windows are absent, edit mode is on, a hand drags,
            // or the pointer is busy.
            bottomBar.Update(now, true, aimed, barRequested || edit || dragHand >= 0 || pointer.Busy);
            // Collapsing also hides the settings panel, drops the frame window as opacity target
            // and clears the settings scope, so none of them outlive the bar.
            if (bottomBar.Expanded) BuildActionFrame(true);
            else
            {
                workspaceToolbar.Settings.Hide();
                ClearOpacityTarget(UiStrings.FrameWindow());
                workspaceToolbar.Settings.ClearScope();
            }
            // This placement feeds the hand layout, the layout stamp, the repaint stamp and the
            // rendered bitmap below.
            var toolbarPlacement = BuildActionFrame(false);
            var toolbarDock = GetPanelMetrics(UiStrings.FrameWindow(), handWorkspaceView);
            // The dock state reuses the first three values from GetPanelMetrics for the frame
            // window under the hand workspace view.
            PlaceToolbarPanel(UiStrings.FrameWindow(), new DockPanelState(toolbarDock.Item1, toolbarDock.Item2, toolbarDock.Item3, true, 1, true), BuildHandLayout(toolbarPlacement), Active.Id);
            UpdateLayoutStamp(workspaceToolbar, workspaceActions, toolbarPlacement);
            // The pose is read again after PlaceToolbarPanel so both SetPlacement calls use the
            // matrix as it stands after placement.
            aim.pose = GetStageViewMatrix();
            // Each flag sets its own bit: with the keyboard and settings both open, for example,
            // state is 1 | 4 = 5. Any change in it forces a repaint.
            int state = (keyboardOpen ? 1 : 0) | (edit ? 2 : 0) | (settingsOpen ? 4 : 0) | (AutoHideEnabled ? 8 : 0) | (Project.DesktopInputEnabled ? HelpGap : 0) | (Active.StageMode ? 32 : 0) | (addChooser.Open ? 64 : 0);
            // Highlighted bounds exist only while hovering the action bar over one of its hit
            // regions, so hover moves on the bar change the stamp.
            var highlighted = hoverKind == UiStrings.WorkspaceActions() ? workspaceActionHits.Find(IsHoverOverBounds)?.Bounds : null;
            // The stamp joins every value the painted bar shows; two frames that differ in any of
            // them give different strings.
            string stamp = $"{ToolbarEdge}{UiStrings.Ke()}{ToolbarAlignment}{UiStrings.Ke()}{Active.Id}{UiStrings.Ke()}{Active.Name}{UiStrings.Ke()}{Project.Workspaces.Count}{UiStrings.Ke()}{Project.DesktopTouchMode}{UiStrings.Ke()}{Project.InterfaceBackgroundTransparency}{UiStrings.Ke()}{opacityTarget}{UiStrings.Ke()}{highlighted}{UiStrings.Ke()}{hoverPressed}{UiStrings.Ke()}{toolbarPlacement.Stamp}";
            // nextAccessories is only tested for zero here, so it marks the first paint.
            // barWasMoving adds one more repaint on the frame after movement stops.
            if (nextAccessories == 0 || state != lastBarState || stamp != lastBarPaint || ControlsMoving || barWasMoving)
            {
                lastBarPaint = stamp;
                workspaceActions.UploadBitmap(RenderActionFrame(toolbarPlacement));
                nextAccessories = now + (UiMoving ? 0 : 100);
                lastBarState = state;
            }
            barWasMoving = ControlsMoving;
            UpdateSurfaceDim(workspaceActions, UiStrings.FrameWindow(), now);
            // The width is ActionBarWidth / 800, so a bar 800 units wide gets a width of 1.
            workspaceActions.SetPlacement(aim.pose, ActionBarWidth / 800f, 1);
            keyboardLauncher ??= new OverlaySurface(UiStrings.KeyboardLauncher(), FloatingPanelOrder);
            // The launcher bitmap is rebuilt only on its first frame or when the toolbar switches
            // between vertical and horizontal.
            if (keyboardLauncher.Frames == 0 || launcherWasVertical != ToolbarVertical)
            {
                launcherWasVertical = ToolbarVertical;
                // UpdateTooltip repeats these 10 by 160 sizes for the launcher hit test, so the
                // two places must stay in step.
                int width = ToolbarVertical ? 10 : 160, height = ToolbarVertical ? 160 : 10;
                var renderer = new HudPainter(width, height, false, null, false, 3, null, null, UiStrings.Bx(), 0, null);
                renderer.DrawFocusOutline(new Rect(2, 2, width - 4, height - 4), false, 1, 1);
                // The whole strip is one hit region that calls UpdateBottomBar. Its label is the
                // one UpdateTooltip matches to give the launcher its own description.
                renderer.Hits.Add(new HitRegion(new Rect(0, 0, width, height), UpdateBottomBar, false, UiStrings.aqu(), null, false, UiStrings.Bx(), null));
                keyboardLauncherHits = renderer.Hits;
                keyboardLauncher.UploadBitmap(renderer.RenderBitmap());
            }
            // The widths keep the bitmap's aspect: 0.2 / 160 × 10 = 0.0125, so the vertical strip
            // is as thin as the horizontal one is short.
            keyboardLauncher.SetPlacement(aim.pose, ToolbarVertical ? .0125f : .2f, .22f);
        }
        else bottomBar.Update(now, false, false, false);
        // The bar fades in only while expanded and the launcher only while collapsed, so at most
        // one of them is shown at a time.
        workspaceActions.UpdateFade(barVisible && bottomBar.Expanded, now, ReducedMotion, false);
        // Set after UpdateFade, so a drag or frame-window motion overrides whatever interactivity
        // the fade set.
        if (dragHand >= 0 || HasMotion(UiStrings.FrameWindow())) workspaceActions.Interactive = false;
        keyboardLauncher?.UpdateFade(barVisible && !bottomBar.Expanded, now, ReducedMotion, true);
        if (keyboardLauncher != null)
            keyboardLauncher.Interactive &= barVisible && !bottomBar.Expanded && dragHand < 0 && !HasMotion(UiStrings.FrameWindow());
        UpdateChoosers(now);
    }

    bool WorkspaceBarVisible
    {
        get
        {
            // The bar shows only in the Visible phase when not idle-hidden. It also needs either a
            // ready projection or no windows at all.
            if (gesture.Phase == WorkspacePhase.Visible && !idle.Hidden)
                return projection.Ready || GetWindowsBounds().IsEmpty;
            return false;
        }
    }

    /// <summary>
    /// Measures in two passes. A one-pixel-tall canvas sizes the text, then a canvas of the final
    /// height draws it. Title height 20 becomes 24, bodyY = 12 + 24 + 10 = 46, and a 40-tall body
    /// gives height 100.
    /// </summary>
    BitmapSource CreateHintBitmap(string title, string body, string icon = "info", BitmapSource? image = null)
    {
        var measure = CreateCanvas(StartupSplashCanvasWidth, 1, false, null);
        double titleHeight = Math.Max(24, measure.MeasureTextHeight(title, 296, HelpGap, false));
        double bodyY = 12 + titleHeight + 10;
        double height = bodyY + measure.MeasureTextHeight(body, 328, OpacityPaddingX, false) + 14;
        measure.CloseDrawing();
        var renderer = CreateCanvas(StartupSplashCanvasWidth, (int)Math.Ceiling(height), true, null);
        // A supplied image replaces the named icon in the same 24 by 24 slot.
        if (image != null) renderer.DrawImage(image, new Rect(14, 12, 24, 24));
        else renderer.DrawIconWithShadow(icon, new Rect(14, 12, 24, 24));
        renderer.DrawWrappedText(title, 48, 12, 296, 15, false, 0);
        // The divider sits 5 units below the title, inside the 10-unit gap before the body.
        renderer.DrawFadeDivider(14, 12 + titleHeight + 5, 332);
        // The body box is at least 20 tall; with height 100 and bodyY 46 it is 100 - 46 - 10 = 44.
        renderer.DrawText(body, new Rect(16, bodyY, 328, Math.Max(20, height - bodyY - 10)), 13, false, true);
        return renderer.RenderBitmap();
    }

    /// <summary>
    /// When hints are off, the bubble is hidden and the stored target and text are reset, so a
    /// later re-enable starts the hover delay over.
    /// </summary>
    void UpdateTooltip(double now)
    {
        var tip = new HitIconBuilder { host = this };
        if (!Project.ShowOperationHints)
        {
            HideNotice(barTooltip);
            barTooltipTarget = barTooltipText = UiStrings.Bx();
            return;
        }
        OverlaySurface? surface = null;
        tip.hit = null;
        int hoveredWidth = 1, hoveredHeight = 1;
        // No hit is looked up during drags, layout drags, custom placement or a busy pointer.
        // surface then stays null, so show is false and the bubble hides.
        if (dragHand < 0 && layoutDragHand < 0 && !customPlacement && !pointer.Busy)
        {
            (OverlaySurface? Surface, List<HitRegion> Hits, int Width, int Height) source = hoverKind switch
            {
                var kind when kind == UiStrings.StageList() => (stageListSurface, stageListHits, StageBarLogicalSize.Item1, StageBarLogicalSize.Item2),
                var kind when kind == UiStrings.WorkspaceActions() => (workspaceActions, workspaceActionHits, ActionBarWidth, ActionBarHeight),
                var kind when kind == UiStrings.KeyboardLauncher() => (keyboardLauncher, keyboardLauncherHits, ToolbarVertical ? 10 : 160, ToolbarVertical ? 160 : 10),
                var kind when kind == UiStrings.KeyboardWindow() => (keyboard, keyboardHits, KeyboardWidth, KeyboardHeight),
                var kind when kind == UiStrings.SettingsWindow() => (settings, settingsHits, SettingsWidth, SettingsHeight),
                var kind when kind == UiStrings.WristWindow() => (wrist, wristHits, WristUiWidth, WristUiHeight),
                var kind when kind == UiStrings.WristDateWindow() => (wristDate, wristDateHits, WristDateUiWidth, WristDateUiHeight),
                var kind when kind == UiStrings.HandWristToolbar() => (handWristToolbar, handWristToolbarHits, handWristToolbar?.LogicalWidth ?? 1, HandWristToolbarHeight),
                _ => ((OverlaySurface?)null, new List<HitRegion>(), 1, 1)
            };
            // A hovered window with unmatched-source hits uses that window's surface and those
            // hits instead of the table above.
            if (hoverKind == UiStrings.MissingSourceHit() && hoveredSurface is { Window: { } hoveredWindow } && missingSourceHits.TryGetValue(hoveredWindow.Id, out var unmatched))
                source = (hoveredSurface.Surface, unmatched, hoveredSurface.Surface.LogicalWidth, hoveredSurface.Surface.LogicalHeight);
            // A popup toolbar found for hoverKind is applied last, so it wins over both earlier
            // choices.
            var popupSource = FindWindowByKey(hoverKind);
            if (popupSource is { Toolbar.Surface: { } popupToolbar })
                source = (popupToolbar, popupSource.Toolbar.Hits, popupToolbar.LogicalWidth, popupToolbar.LogicalHeight);
            (surface, _, hoveredWidth, hoveredHeight) = source;
            // Only a visible, interactive surface is hit-tested; hoverUv is scaled against the
            // logical size chosen above.
            if (surface is { Visible: true, Interactive: true })
                tip.hit = HudPainter.FindHitAt(source.Hits, hoverUv.X, hoverUv.Y, hoveredWidth, hoveredHeight);
        }
        // With desktop input off, hovering the keyboard outside any button still yields a hit. The
        // region starts at y 44 and has a no-op action, so only its tooltip matters.
        if (surface is { Visible: true, Interactive: true } && hoverKind == UiStrings.KeyboardWindow() && !Project.DesktopInputEnabled && tip.hit == null)
            tip.hit = new HitRegion(new Rect(0, 44, hoveredWidth, hoveredHeight - HandWristToolbarHeight), static _ => { }, false, UiStrings.aqV(), null, false, UiStrings.aqv(), null);
        // The overrides below run in order, so a later matching line replaces an earlier
        // description.
        tip.description = tip.hit?.Tooltip ?? UiStrings.Bx();
        if (tip.hit?.Label == UiStrings.SettingsWindow()) tip.description = UiStrings.aqW();
        if (hoverKind == UiStrings.KeyboardWindow() && tip.hit?.Label == UiStrings.fP()) tip.description = UiStrings.aqw();
        if (hoverKind == UiStrings.KeyboardWindow() && tip.hit?.Label == UiStrings.Gl()) tip.description = UiStrings.aqX();
        if (tip.hit?.Label is var hitLabel && (hitLabel == UiStrings.kp() || hitLabel == UiStrings.ajC())) tip.description = UiStrings.aqx();
        if (hoverKind == UiStrings.KeyboardWindow() && tip.hit?.Label == UiStrings.Xw()) tip.description = BuildKeyboardStatus();
        // On settings, HoverHint is appended after the hit's own tooltip, or used alone when that
        // tooltip is empty.
        if (hoverKind == UiStrings.SettingsWindow() && tip.hit != null && HoverHint() is { Length: > 0 } volume) tip.description = tip.hit.Tooltip.Length > 0 ? $"{tip.description}{UiStrings.aqY()}{volume}" : volume;
        if (tip.hit?.Label == UiStrings.aqu()) tip.description = UiStrings.aqy();
        tip.title = GetHitTitle(tip.hit);
        if (tip.title.Length == 0) tip.title = UiStrings.aoB();
        // target names the hovered item only. When it changes, barTooltipSince resets and the
        // hover delay starts again, while report updates without a reset.
        string target = tip.description.Length > 0 ? $"{hoverKind}{UiStrings.jr()}{tip.hit?.Bounds}" : UiStrings.Bx();
        string report = tip.description.Length <= 0 ? UiStrings.Bx() : $"{hoverKind}{UiStrings.jr()}{tip.hit?.Bounds}{UiStrings.jr()}{tip.title}{UiStrings.jr()}{tip.description}{UiStrings.jr()}{tip.hit?.Icon}";
        if (target != barTooltipTarget) { barTooltipTarget = target; barTooltipSince = now; }
        barTooltipText = report;
        bool fromToolbar = hoverKind == UiStrings.HandWristToolbar() || FindWindowByKey(hoverKind) != null || hoverKind == UiStrings.WorkspaceActions() || hoverKind == UiStrings.StageList();
        // Toolbar hits, hits with an icon, the launcher and keyboard hits within the top
        // HandWristToolbarHeight show at once; the rest wait HintHoverDelay.
        bool immediate = fromToolbar || tip.hit?.Icon is { Length: > 0 } || hoverKind == UiStrings.KeyboardLauncher() || (hoverKind == UiStrings.KeyboardWindow() && tip.hit != null && tip.hit.Bounds.Bottom <= HandWristToolbarHeight);
        // Toolbar hints are held back while an opacity target is set or either chooser is open,
        // and every hint needs a valid head pose.
        bool show = report.Length > 0 && (immediate || now - barTooltipSince >= HintHoverDelay) && input?.HeadValid == true && surface is { Visible: true, Interactive: true } && (!fromToolbar || (opacityTarget.Length == 0 && !presetChooser.Open && !addChooser.Open));
        if (!show) tooltipPoseFollower.Reset();
        if (show && surface != null && tip.hit != null)
        {
            barTooltip ??= new OverlaySurface(UiStrings.wS(), ActiveHintSortOrder) { Interactive = false };
            barTooltip.SetSortOrder(ActiveHintSortOrder);
            // While the bubble's animation is still wanted it is posed again even if RenderHint
            // reports no change.
            bool tipMoving = barTooltip.Visible && noticeAnimations.TryGetValue(barTooltip, out var tipMotion) && tipMotion.Wanted;
            if (RenderHint(barTooltip, $"{UiStrings.aqZ()}{report}", tip.BuildIcon, tip.hit.IconImage, tipMoving) || tipMoving)
            {
                if (fromToolbar)
                {
                    // The edge comes from the frame window for the action bar and is fixed at 3
                    // for the hand-wrist toolbar. Other keys use the stage scale kind or their
                    // linked key, defaulting to 1.
                    var edge = hoverKind == UiStrings.WorkspaceActions() ? GetPanelEdge(UiStrings.FrameWindow(), ToolbarEdge) : hoverKind == UiStrings.HandWristToolbar() ? 3 : GetPanelEdge(hoverKind == UiStrings.StageList() ? UiStrings.StageScaleDragKind() : MapFromLinkedKey(hoverKind) ?? UiStrings.Bx(), 1);
                    // The bubble's logical width is converted to the hovered surface's world width
                    // by the ratio surface.Width / surface.LogicalWidth.
                    SetNoticeAnimation(barTooltip, ComputeBubblePose(surface, tip.hit, barTooltip.LogicalWidth, barTooltip.LogicalHeight, edge), barTooltip.LogicalWidth * surface.Width / surface.LogicalWidth, 0, true);
                }
                else
                {
                    var pose = GetNoticeMatrix(now);
                    if (input != null && Matrix4x4.Invert(input.Head, out var inverseHead))
                    {
                        // The near depth of the hovered panel in head space sets how far away the
                        // hint may float.
                        float near = GetPanelBounds(new DockPanelState(surface.Pose, surface.Width, surface.Height, true, 1, true), inverseHead).NearZ;
                        // The limit sits 0.06 in front of the panel, clamped between HandMaxWidth
                        // and OperationHintDistance. A panel at near -0.8 gives 0.74 if that lies
                        // in range.
                        float show2 = Math.Clamp(-near - .06f, HandMaxWidth, OperationHintDistance);
                        var delta = pose.Translation - input.Head.Translation;
                        float length = delta.Length();
                        // A farther hint is pulled along its head ray to the limit. The 0.0001
                        // guard keeps the division away from zero.
                        if (length > show2 && length > .0001f) pose.Translation = input.Head.Translation + delta * (show2 / length);
                    }
                    SetNoticeAnimation(barTooltip, pose, .36f * OperationHintScale, 1, immediate);
                }
            }
        }
        if (!show) HideNotice(barTooltip);
        // The bubble is forced non-interactive every frame so it never takes hits from what lies
        // behind it.
        if (barTooltip != null) barTooltip.Interactive = false;
    }

    /// <summary>
    /// Maps hit labels to titles, some through LocalizationManager.Lookup. Unknown labels fall back
    /// to the label itself.
    /// </summary>
    static string GetHitTitle(HitRegion? hit) => hit?.Label switch
    {
        var label when label == UiStrings.Ns() => LocalizationManager.Lookup(UiStrings.akD()),
        var label when label == UiStrings.aqz() => LocalizationManager.Lookup(UiStrings.aQD()),
        var label when label == UiStrings.SettingsWindow() => UiStrings.ake(),
        var label when label == UiStrings.KeyboardWindow() => UiStrings.aQF(),
        var label when label == UiStrings.kp() => LocalizationManager.Lookup(UiStrings.aRA()),
        var label when label == UiStrings.ajC() => LocalizationManager.Lookup(UiStrings.aRA()),
        var label when label == UiStrings.kF() => UiStrings.aPZ(),
        var label when label == UiStrings.kf() => UiStrings.apA(),
        var label when label == UiStrings.No() => UiStrings.aPz(),
        var label when label == UiStrings.Nq() => UiStrings.apa(),
        var label when label == UiStrings.Np() => UiStrings.apB(),
        var label when label == UiStrings.ia() => UiStrings.aRa(),
        var label when label == UiStrings.nq() => UiStrings.aKk(),
        var label when label == UiStrings.Ny() => UiStrings.aRB(),
        var label when label == UiStrings.NX() => UiStrings.aRb(),
        var label when label == UiStrings.NY() => UiStrings.aRC(),
        var label when label == UiStrings.NZ() => UiStrings.aRc(),
        _ => hit?.Label ?? UiStrings.Bx()
    };

    /// <summary>
    /// A null touchMode follows Project.DesktopTouchMode, and a null action falls back to
    /// ShowPresetError.
    /// </summary>
    ToolbarItem CreateDockButton(Action? invoke = null, bool? touchMode = default)
    {
        bool touch = touchMode ?? Project.DesktopTouchMode;
        return new ToolbarItem(touch ? UiStrings.nI() : UiStrings.nh(), touch ? UiStrings.akv() : UiStrings.akV(), touch ? UiStrings.aRd() : UiStrings.aRD(), invoke ?? ShowPresetError, touch, true, null, UiStrings.Bx(), false, false, false, UiStrings.agc(), UiStrings.Bx(), UiStrings.Bx());
    }

    (ToolbarItem[] Top, ToolbarItem[] Bottom, ToolbarItem[] Bar) BuildToolbarButtons(bool requestWorkspaceBar = true)
    {
        // The bottom items bind to this toggler's methods; handBinding is filled in only after the
        // array is built.
        var toggles = new ActiveStageToggler { host = this };
        var top = new List<ToolbarItem> { new ToolbarItem(UiStrings.SettingsWindow(), UiStrings.SettingsWindow(), UiStrings.ake(), HideAllPanels, settingsOpen, true, null, UiStrings.Bx(), false, false, false, UiStrings.SettingsWindow(), UiStrings.Bx(), UiStrings.Bx()) };
        var bottom = new ToolbarItem[]
        {
            WithSetting(UiStrings.kR(), new ToolbarItem(UiStrings.NT(), UiStrings.aLz(), Active.StageMode ? UiStrings.aRe() : UiStrings.aRE(), toggles.ToggleStageMode, Active.StageMode, true, null, UiStrings.Bx(), false, false, false, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx()), false),
            WithSetting(UiStrings.eT(), new ToolbarItem(UiStrings.nA(), AutoHideEnabled ? UiStrings.ait() : UiStrings.ait(), AutoHideEnabled ? UiStrings.aRf() : UiStrings.aRF(), ToggleAutoHide, AutoHideEnabled, true, null, UiStrings.Bx(), false, false, false, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx()), true),
            WithSetting(UiStrings.Kf(), new ToolbarItem(Project.DesktopInputEnabled ? UiStrings.nG() : UiStrings.Kf(), Project.DesktopInputEnabled ? UiStrings.aQp() : UiStrings.aRG(), Project.DesktopInputEnabled ? UiStrings.aRH() : UiStrings.aRg(), toggles.ToggleDesktopInput, !Project.DesktopInputEnabled, true, null, UiStrings.Bx(), false, false, false, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx()), true),
            WithSetting(UiStrings.agc(), CreateDockButton(null, null), true),
            WithSetting(UiStrings.nB(), new ToolbarItem(UiStrings.nB(), UiStrings.aiu(), UiStrings.aRh(), toggles.ApplyCurrentWorkspace, opacityTarget == UiStrings.FrameWindow(), true, null, UiStrings.Bx(), false, false, false, UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx()), false)
        };
        toggles.handBinding = FindHandPanel(UiStrings.FrameWindow());
        if (toggles.handBinding != null)
        {
            var pin = new HandBindingContext { context3 = toggles, workspace = Active.Id };
            // The pin item is appended only when a hand panel is bound to the frame window.
            bottom = [.. bottom, CreateToolbarItem(pin.context3.handBinding.Pinned, pin.TogglePinnedHandPanel)];
        }
        // The workspace title button is added only when ShowWorkspaceTitle is set, and is enabled
        // only with more than one workspace. The stage state item appears only in stage mode.
        ToolbarItem[] bar =
        [
            .. ShowWorkspaceTitle ? new[] { new ToolbarItem(UiStrings.Bx(), UiStrings.aqz(), UiStrings.aRI(), SwitchToNextWorkspace, false, Project.Workspaces.Count > 1, null, UiStrings.Bx(), false, true, false, UiStrings.apl(), UiStrings.Bx(), UiStrings.Bx()) } : Array.Empty<ToolbarItem>(),
            new ToolbarItem(UiStrings.KeyboardWindow(), UiStrings.KeyboardWindow(), UiStrings.aRi(), ToggleKeyboard, keyboardOpen, true, null, UiStrings.Bx(), false, false, false, UiStrings.KeyboardWindow(), UiStrings.Bx(), UiStrings.Bx()),
            .. Active.StageMode ? new[] { BuildToolbarState() } : Array.Empty<ToolbarItem>(),
            new ToolbarItem(UiStrings.Np(), UiStrings.aQe(), UiStrings.aRJ(), ToggleAddChooser, addChooser.Open || widgetMenuOpen || sourcePicker != UiStrings.Bx(), true, null, UiStrings.Bx(), false, false, false, UiStrings.Np(), UiStrings.Bx(), UiStrings.Bx()),
            new ToolbarItem(UiStrings.nF(), UiStrings.yH(), UiStrings.Fk(), DeactivateWorkspace, false, true, null, UiStrings.Bx(), false, false, false, UiStrings.nF(), UiStrings.Bx(), UiStrings.Bx())
        ];
        // Without a workspace-bar request the raw arrays are returned; otherwise
        // BuildToolbarGroups arranges them for the frame window.
        return requestWorkspaceBar ? BuildToolbarGroups(UiStrings.FrameWindow(), top.ToArray(), bottom, bar, null) : (top.ToArray(), bottom, bar);
    }
}
