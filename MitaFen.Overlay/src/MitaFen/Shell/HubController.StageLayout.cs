/*
 * Lays out, paints and drives the stage mode of the active workspace. One stage window is shown at
 * full size, and a scrolling strip of smaller presented windows runs beside it, each with its own
 * painted title surface, plus a floating bar of four icon buttons. UpdateStage runs each frame: it
 * decides what is visible, disposes stale titles, repaints titles and bar only when a throttle or
 * a paint key allows, and places every surface through GetStageTransform. Geometry flows from
 * GetStageMetrics to GetStageAreaRect, GetStageBounds and GetStageWindowRect. BeginStagePress and
 * UpdateStagePress turn a trigger press into a click or a pan that writes per-workspace scroll
 * offsets. The file also holds preview cards for uncaptured windows, capture-reset helpers and
 * startup splash state.
 */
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
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Per-frame stage update. The stage counts as active only in stage mode, with non-empty window
    /// bounds, and with either the workspace visible (phase Visible, projection ready, not
    /// idle-hidden) or the hand workspace visible.
    /// </summary>
    private void UpdateStage(double now)
    {
        ControlLayoutContext layout = new ControlLayoutContext();
        layout.Host = this;
        bool stageActive = Active.StageMode
            && (gesture.Phase == WorkspacePhase.Visible && projection.Ready && !idle.Hidden || HandWorkspaceVisible)
            && !GetWindowsBounds().IsEmpty;
        if (!stageActive)
        {
            stageBarWorkspace = default(Guid?);
            stageDeleteWorkspace = default(Guid?);
            stageListSurface?.SetVisible(false);
            HideStageTitles();
            return;
        }

        // The bar has a stricter test than the titles: visibility of the hand workspace alone does
        // not count, and moving the hand workspace hides the bar while titles can remain.
        bool barVisible = gesture.Phase == WorkspacePhase.Visible && projection.Ready && !idle.Hidden && !HandWorkspaceMoving;
        if (!barVisible)
        {
            stageBarWorkspace = default(Guid?);
            stageDeleteWorkspace = default(Guid?);
            stageBarUntil = 0d;
            // Dropping the hit list stops button rects from the last painted bar from being hit
            // while the bar is hidden.
            stageListHits.Clear();
            stageListSurface?.SetVisible(false);
        }
        else if (stageBarWorkspace != Active.Id)
        {
            // This is the first visible frame for this workspace: the bar's show time is extended,
            // and zeroing nextStageUi forces a repaint below.
            stageBarWorkspace = Active.Id;
            ExtendStageBar(now);
            nextStageUi = 0.0;
        }

        ResetStageShadows();
        UpdateStageScrollHints();
        // ToArray snapshots the keys so the loop can remove entries. Each id accepted by
        // layout.IsIdFree loses its surface and its paint key together, which keeps the two
        // dictionaries in step.
        foreach (Guid item in stageTitles.Keys.Where(layout.IsIdFree).ToArray())
        {
            stageTitles[item].Dispose();
            stageTitles.Remove(item);
            stageTitlePaint.Remove(item);
        }

        GetStageUnionRect();
        var metrics = GetStageMetrics();
        bool repaint = now >= nextStageUi;
        foreach (HubWindow window in Active.Windows)
        {
            Rect rect = GetWindowDisplayRect(window);
            // The title keeps the 240x24 bitmap's aspect: an itemWidth of 240 gives a height of
            // 24.
            double titleHeight = metrics.itemWidth * 24.0 / 240.0;
            // Centres the title inside the scroll-step gap above the window. With a step of 40 and
            // a title height of 24, titleY is rect.Top - 40 + 8, which is rect.Top - 32.
            double titleY = rect.Top - GetStageScrollStep() + (GetStageScrollStep() - titleHeight) / 2.0;
            // The width is capped at itemWidth, and the rect is clipped to the strip so scrolled
            // titles are cut at its edge.
            Rect titleRect = Rect.Intersect(new Rect(rect.X, titleY, Math.Min(rect.Width, metrics.itemWidth), titleHeight), GetStageBounds());
            // A title is hidden while the stage moves, for the stage window itself or
            // non-presented windows (IsStageCandidate), and when clipping leaves a sliver of 0.01
            // units or less.
            if (StageMoving || !IsStageCandidate(window) || titleRect.IsEmpty || !(titleRect.Width > 0.01)
                || !(titleRect.Height > 0.01))
            {
                if (stageTitles.TryGetValue(window.Id, out var hiddenTitle))
                {
                    hiddenTitle.SetVisible(false);
                }

                continue;
            }

            if (!stageTitles.TryGetValue(window.Id, out var title))
            {
                // Title surfaces are created lazily, one per window id, and are named by appending
                // the id to a fixed string.
                stageTitles[window.Id] = title = new OverlaySurface(Localization.UiStrings.aPY() + window.Id.ToString(), FloatingPanelOrder);
            }

            // A surface that has never shown a frame is always painted, even between throttle
            // ticks.
            if (repaint || title.Frames == 0L)
            {
                string label = (StageDeleting && window.Locked ? LocalizationManager.Translate(Localization.UiStrings.aPy()) : Localization.UiStrings.Bx()) + WindowLabel(window);
                // The key joins the localization revision, the attention state and the label. A
                // language change, a delete toggle or a rename forces a new upload, and otherwise
                // the upload is skipped.
                string paintKey = $"{LocalizationManager.Current.Revision}{Localization.UiStrings.jr()}{StageDeleting && !window.Locked}{Localization.UiStrings.jr()}{label}";
                if (title.Frames == 0L || ((IReadOnlyDictionary<Guid, string>)stageTitlePaint).GetValueOrDefault(window.Id) != paintKey)
                {
                    HudPainter painter = new HudPainter(240, 24, false, null, false, 2, null, null, Localization.UiStrings.Bx(), 0.0, theme);
                    // Unlocked windows are drawn in the attention colour while delete mode is on.
                    painter.DrawLabel(label, 4.0, 2.0, OpacityPaddingX, StageDeleting && !window.Locked ? theme.Palette.Attention : Palette.Text, 232.0, true, true);
                    title.UploadBitmap(painter.RenderBitmap());
                    stageTitlePaint[window.Id] = paintKey;
                }
            }

            // Crop bounds are fractions of the full, unclipped title. If 6 of 24 units are clipped
            // at the top, the top crop is 0.25. Horizontal fractions are measured from rect.Left
            // over itemWidth.
            title.SetCropBounds((float)((titleRect.Left - rect.Left) / metrics.itemWidth), (float)((titleRect.Right - rect.Left) / metrics.itemWidth), (float)((titleRect.Top - titleY) / titleHeight), (float)((titleRect.Bottom - titleY) / titleHeight));
            // The title is pushed 0.008 in front of the window pose. Its width is converted from
            // workspace units by dividing by WorkspaceUnits.
            title.SetPlacement(MatrixMath.Translate(GetWindowPose(window, titleRect), 0f, 0f, 0.008f), (float)titleRect.Width / WorkspaceUnits, 1f);
            title.Interactive = dragHand < 0 && !StageMoving && !HandWorkspaceMoving;
            title.SetVisible(true);
        }

        // The titles are placed by now. Everything below concerns only the bar.
        if (!barVisible)
        {
            return;
        }

        if (stageListSurface == null)
        {
            stageListSurface = new OverlaySurface(Localization.UiStrings.StageList(), FloatingPanelOrder);
        }

        // A change of controlSize, which depends on the panel edge, also forces a repaint through
        // the size check below.
        layout.controlSize = StageBarLogicalSize;
        if (repaint || stageListSurface.LogicalWidth != layout.controlSize.Item1 || stageListSurface.LogicalHeight != layout.controlSize.Item2)
        {
            HudPainter painter = BuildRenderContext(Localization.UiStrings.StageList(), layout.controlSize.Item1, layout.controlSize.Item2);
            // Four buttons fill slots 0 to 3. The first two swap icon and tooltip with the strip
            // orientation, and the fourth shows the pressed state while deleting.
            painter.DrawIconButton(StageHorizontal ? Localization.UiStrings.No() : Localization.UiStrings.kF(), layout.SlotRect(0), layout.MoveUp, false, null, StageHorizontal ? Localization.UiStrings.aPz() : Localization.UiStrings.aPZ(), false);
            painter.DrawIconButton(StageHorizontal ? Localization.UiStrings.Nq() : Localization.UiStrings.kf(), layout.SlotRect(1), layout.MoveDown, false, null, StageHorizontal ? Localization.UiStrings.apa() : Localization.UiStrings.apA(), false);
            painter.DrawIconButton(Localization.UiStrings.Np(), layout.SlotRect(2), layout.ClearWorkspace, false, null, Localization.UiStrings.apB(), false);
            painter.DrawIconButton(StageDeleting ? Localization.UiStrings.nq() : Localization.UiStrings.ia(), layout.SlotRect(3), ToggleStageDelete, StageDeleting, null, StageDeleting ? Localization.UiStrings.apC() : Localization.UiStrings.apb(), false);
            // The hits are taken from the same painter whose bitmap is uploaded, so hit rects
            // always match what is shown.
            stageListHits = painter.Hits;
            stageListSurface.UploadBitmap(painter.RenderBitmap());
            // The next throttled repaint of the bar and titles waits until 100 past now.
            nextStageUi = now + 100.0;
        }

        (Matrix4x4 Pose, float PixelScale) barPose = GetStageBarPose();
        UpdateSurfaceDim(stageListSurface, Localization.UiStrings.StageList(), now);
        stageListSurface.SetPlacement(barPose.Pose, barPose.PixelScale, 1f);
        // The bar stays up while any hand aim passes layout.IsAimTargetUsable with no mouse hand,
        // while a press is in progress, or while delete mode is on.
        if ((hands.Any(layout.IsAimTargetUsable) && mouseHand < 0) || (stagePressWindow != null || StageDeleting))
        {
            ExtendStageBar(now);
        }

        // Outside the extended window, or during a desktop drag, the bar fades out, honouring
        // ReducedMotion.
        bool showBar = now < stageBarUntil && !StageDesktopDragging;
        stageListSurface.UpdateFade(showBar, now, ReducedMotion, true);
        // &= only narrows whatever interactivity UpdateFade left. The bar goes inert during drags,
        // stage or hand-workspace moves, and the scale-drag motion.
        stageListSurface.Interactive &= dragHand < 0 && !StageMoving && !HandWorkspaceMoving && !HasMotion(Localization.UiStrings.StageScaleDragKind());
    }

    /// <summary>
    /// If GetPanelEdge returns below 2, the bar is 158 wide by HandWristToolbarHeight tall.
    /// Otherwise the two dimensions swap for an upright bar.
    /// </summary>
    private (int Width, int Height) StageBarLogicalSize
    {
        get
        {
            if (GetPanelEdge(Localization.UiStrings.StageScaleDragKind(), StageEdge != 0 ? 1 : 0) < 2)
            {
                return (158, HandWristToolbarHeight);
            }

            return (HandWristToolbarHeight, 158);
        }
    }

    /// <summary>
    /// Builds a dock panel from the strip's transform and its size in metres, then lets
    /// ResolveToolbarPose place a bar sized by the wrist scale. The returned scale is the logical
    /// width times that wrist scale.
    /// </summary>
    private (Matrix4x4 Pose, float PixelScale) GetStageBarPose()
    {
        GetStageBarTransform();
        Rect r = GetStageBounds();
        DockPanelState panelState =
            new DockPanelState(GetStageTransform(r), (float)r.Width / WorkspaceUnits, (float)r.Height / WorkspaceUnits, true, 1f, true);
        var (itemWidth, itemHeight) = StageBarLogicalSize;
        float scale = ResolveWristScale(Localization.UiStrings.FrameWindow());
        Vector2 size = new Vector2(itemWidth * scale, itemHeight * scale);
        Matrix4x4 pose = ResolveToolbarPose(Localization.UiStrings.StageScaleDragKind(), panelState, GetStageBarParams(), size);
        return (pose, itemWidth * scale);
    }

    /// <summary>
    /// Supplies the default placement for ResolveToolbarPose. Multiplying the card pose by the
    /// inverse stage transform expresses it relative to the strip (System.Numerics row-vector
    /// order). The size keeps the 158:44 bar aspect.
    /// </summary>
    private DockLayout GetStageBarParams()
    {
        Rect r = GetStageBounds();
        Matrix4x4.Invert(GetStageTransform(r), out var inverse);
        var (pose, width) = GetStageBarTransform();
        Vector2 size = new Vector2(width, width * 44f / 158f);
        Vector3 offset = (pose * inverse).Translation;
        return new DockLayout((float)r.Width / WorkspaceUnits,
            (float)r.Height / WorkspaceUnits,
            size,
            size,
            offset,
            StageEdge != 0 ? 1 : 0,
            8f * ResolveWristScale(Localization.UiStrings.FrameWindow()),
            0.006f);
    }

    /// <summary>
    /// The default card is 158 times the wrist scale wide in metres, with a height of width*44/158.
    /// It is centred on the strip and sits one spacing above the strip's top when StageEdge is 0,
    /// or below its bottom otherwise.
    /// </summary>
    private (Matrix4x4 Pose, float PixelScale) GetStageBarTransform()
    {
        Rect rect = GetStageBounds();
        float width = 158f * ResolveWristScale(Localization.UiStrings.FrameWindow());
        double cardWidth = width * WorkspaceUnits;
        double cardHeight = cardWidth * 44.0 / 158.0;
        double spacing = 8f * ResolveWristScale(Localization.UiStrings.FrameWindow()) * WorkspaceUnits;
        Rect cardRect = new Rect(rect.X + (rect.Width - cardWidth) / 2.0,
            StageEdge == 0 ? rect.Top - spacing - cardHeight : rect.Bottom + spacing,
            cardWidth,
            cardHeight);
        return (GetStageTransform(cardRect), width);
    }

    /// <summary>
    /// A press is recorded only if the pointer hits the strip plane and the pointer lock for this
    /// window is acquired. The position is taken along the scroll axis, negating X in horizontal
    /// mode to match UpdateStagePress.
    /// </summary>
    private void BeginStagePress(int side, HubWindow window)
    {
        Matrix4x4 plane = GetStageTransform(GetStageBounds());
        if (MatrixMath.TryHitTest(hands[side].PointerPose, plane, out var hit, out var _) && pointer.TryAcquire(side, window.Id))
        {
            stagePressWindow = window;
            stagePressY = StageHorizontal ? (0f - hit.X) : hit.Y;
            stagePressOffset = GetStageOffset();
            stagePanning = false;
            // Later hits reuse this plane, so the drag is measured against the strip as it was at
            // press time even while scrolling moves the content.
            stagePanPlane = plane;
            // Pinning the scroll target to the current offset means the press starts from where
            // the strip actually is.
            stageScrollTargets[Active.Id] = GetStageOffset();
        }
    }

    private void UpdateStagePress(int side, ControllerState hand)
    {
        HubWindow pressed = stagePressWindow;
        if (pressed == null)
        {
            return;
        }

        // The press is cancelled if its window left the workspace or became the stage window.
        if (!Active.Windows.Contains(pressed) || !IsStageCandidate(pressed))
        {
            ReleasePress(true);
            return;
        }

        if (!hand.Trigger)
        {
            // A release with no pan counts as a click. The press is released before the click is
            // handled.
            bool wasClick = !stagePanning;
            ReleasePress(true);
            if (wasClick)
            {
                HandleStageWindowRelease(pressed);
            }

            // Both hands must release their triggers before new input is taken.
            waitForRelease[0] = waitForRelease[1] = true;
        }
        else
        {
            if (!MatrixMath.TryHitTest(hand.PointerPose, stagePanPlane, out var hit, out var _))
            {
                return;
            }

            double delta = (StageHorizontal ? (0f - hit.X) : hit.Y) - stagePressY;
            // A pan starts once the drag exceeds 0.018 in plane units. Until then, small jitter
            // stays a click.
            if (!stagePanning && Math.Abs(delta) > 0.018f)
            {
                stagePanning = true;
                // The signed slop is later subtracted from delta, so content follows the drag
                // beyond the slop instead of jumping by the whole threshold distance.
                stagePanOrigin = Math.Sign(delta) * StageClickSlop;
            }

            if (stagePanning)
            {
                ExtendStageBar(FrameTime);
                // Plane distance is converted to workspace units and the result is clamped to [0,
                // GetStageMaxScroll()]. Setting both the offset and the target moves the strip
                // directly with the hand.
                double offset = Math.Clamp(stagePressOffset + (delta - stagePanOrigin) * WorkspaceUnits, 0.0, GetStageMaxScroll());
                stageOffsets[Active.Id] = offset;
                stageScrollTargets[Active.Id] = offset;
                stageDragTarget = null;
                idle.Reset();
            }
        }
    }

    /// <summary>
    /// In stage mode with a stage window, the focus is that window's display rect. Otherwise it is
    /// the bounds of all windows.
    /// </summary>
    private Rect GetStageFocusRect()
    {
        HubWindow stageWindow;
        if (!Active.StageMode || (stageWindow = GetStageWindow()) == null)
        {
            return GetWindowsBounds();
        }

        return GetWindowDisplayRect(stageWindow);
    }

    /// <summary>
    /// Falls back to the workspace centre when the focus rect is empty.
    /// </summary>
    private (double X, double Y) GetStageCenter()
    {
        Rect rect = GetStageFocusRect();
        if (!rect.IsEmpty)
        {
            return (rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0);
        }

        return Active.Center();
    }

    private Matrix4x4 GetStageViewMatrix()
    {
        return GetToolbarPose();
    }

    /// <summary>
    /// A non-application source picks between two fixed strings depending on whether a source is
    /// found. Application sources defer to WindowHelper.ValidateWindowHandle with the stable id.
    /// </summary>
    private string GetWindowStatusText(HubWindow window)
    {
        if (window.SourceKind != CaptureKind.Application)
        {
            if (FindSourceForWindow(window) == null)
            {
                return Localization.UiStrings.aEJ();
            }

            return Localization.UiStrings.aEK();
        }

        return WindowHelper.ValidateWindowHandle(window.SourceStableId);
    }

    /// <summary>
    /// Metres times RecoveryPixelsPerMeter, rounded and clamped to 4..32768 on each axis, so a
    /// zero-size rect still yields 4x4.
    /// </summary>
    private (int Width, int Height) GetRecoveryPixelSize(Rect rect)
    {
        return ((int)Math.Clamp(Math.Round(rect.Width / WorkspaceUnits * RecoveryPixelsPerMeter), 4.0, 32768.0),
            (int)Math.Clamp(Math.Round(rect.Height / WorkspaceUnits * RecoveryPixelsPerMeter), 4.0, 32768.0));
    }

    /// <summary>
    /// Renders a placeholder card for a window. reason defaults to the window's status text, and
    /// the card's hits are stored under the window id.
    /// </summary>
    private BitmapSource RenderWindowPreview(HubWindow w, int width = 640,
        int height = 360, string reason = null, bool compactCard = false)
    {
        PreviewState preview = new PreviewState();
        preview.Host = this;
        preview.Window6 = w;
        if (compactCard)
        {
            // The larger ratio wins, so the card is scaled until both minimums are met, which can
            // shrink or enlarge it. A 320x90 request gives a height ratio of 2 and becomes 640x180
            // when that ratio is the larger one.
            double scale = Math.Max(SettingsSwitchDuration / width, 180.0 / (double)height);
            width = (int)Math.Ceiling((double)width * scale);
            height = (int)Math.Ceiling((double)height * scale);
            HudPainter card = new HudPainter(width, height, true, null, false, 2, null, null, Localization.UiStrings.Bx(), 0.0,
                theme);
            string text = reason ?? GetWindowStatusText(preview.Window6);
            double panelPadding = card.Metrics.PanelPadding;
            double textWidth = width - 2.0 * panelPadding;
            double textHeight = card.MeasureTextHeight(text, textWidth, 24, false);
            card.DrawText(text, new Rect(panelPadding, ((double)height - textHeight) / 2.0, textWidth, textHeight), 24, false, false);
            missingSourceHits[preview.Window6.Id] = card.Hits;
            return card.RenderBitmap();
        }

        HudPainter painter = new HudPainter(width, height, true, null, false, 2, null, null, Localization.UiStrings.Bx(), 0.0,
            theme);
        if (reason == null)
        {
            reason = GetWindowStatusText(preview.Window6);
        }

        double padding = painter.Metrics.PanelPadding;
        double available = Math.Max(1.0, (double)width - 2.0 * padding);
        // The content column is at most 480 wide and never below 1.
        preview.column = Math.Min(480.0, available);
        List<ActionItem> actions = new List<ActionItem>
        {
            new ActionItem(Localization.UiStrings.alv(), preview.Pin, false, true, false, Localization.UiStrings.apc()),
            new ActionItem(Localization.UiStrings.alb(), preview.Close, false, true, false, Localization.UiStrings.apD())
        };
        // An extra action is placed first only for the Hidden reason.
        if (reason == Localization.UiStrings.Hidden())
        {
            actions.Insert(0, new ActionItem(Localization.UiStrings.aos(), preview.ResetCapture, false, true, false, Localization.UiStrings.Bx()));
        }

        ActionGrid actionGrid = new ActionGrid(actions, int.MaxValue, false);
        TextBlock2 reasonText = new TextBlock2(reason, 24, false, false);
        CustomElement previewElement = new CustomElement(preview.ColumnHeight, preview.DrawControl);
        TextBlock2 hintText = new TextBlock2((reason == Localization.UiStrings.Missing()) ? Localization.UiStrings.ape() : ((reason == Localization.UiStrings.aEJ()) ? Localization.UiStrings.apE() : Localization.UiStrings.apd()),
            HelpGap,
            false,
            true);
        StackPanel2 stack = new StackPanel2
        {
            Gap = painter.Metrics.Gap
        };
        stack.AddChild(reasonText).AddChild(previewElement).AddChild(hintText)
            .AddChild(actionGrid);
        double maxHeight = Math.Max(1.0, height - 2.0 * padding);
        // If reason, preview, hint and actions don't fit, the preview and hint are dropped.
        if (stack.GetSize(painter, preview.column) > maxHeight)
        {
            stack = new StackPanel2
            {
                Gap = painter.Metrics.Gap
            };
            stack.AddChild(reasonText).AddChild(actionGrid);
        }

        double stackHeight = stack.GetSize(painter, preview.column);
        if (stackHeight <= maxHeight)
        {
            stack.ArrangeItem(painter,
                new Rect((width - preview.column) / 2.0, (height - stackHeight) / 2.0, preview.column, stackHeight));
        }
        else if (actionGrid.GetSize(painter, preview.column) <= maxHeight)
        {
            actionGrid.ArrangeItem(painter,
                new Rect((width - preview.column) / 2.0, (height - actionGrid.GetSize(painter, preview.column)) / 2.0,
                    preview.column, actionGrid.GetSize(painter, preview.column)));
        }
        else
        {
            // Last resort: just the reason text in a 4-pixel inset.
            painter.DrawTextInRect(reason, new Rect(4.0, 4.0, Math.Max(1,
                width - 8), Math.Max(1, height - 8)), HelpGap, null, TextAlignment.Left, false, false);
        }

        // These hits replace any earlier ones for this window, so input uses the layout just
        // drawn.
        missingSourceHits[preview.Window6.Id] = painter.Hits;
        return painter.RenderBitmap();
    }

    private void EnsureWindowCapture(HubWindow w)
    {
        // A reset happens only for windows still in the workspace that have no source with a frame
        // or have a recorded capture failure.
        if (Active.Windows.Contains(w) && (FindSourceWithFrame(w) == null || captureFailures.ContainsKey(w.SourceId)))
        {
            SelectWindowAndReset(w);
        }
    }

    private void RecaptureWindowIfUnlocked(HubWindow w)
    {
        if (!w.Locked && Active.Windows.Contains(w))
        {
            SelectWindowAndReset(w);
        }
    }

    /// <summary>
    /// Resets the workspace, runs focus.RemoveWindow through RunWithPivot and forgets recovery
    /// data. Selection falls back to the stage window or the first window, which is null if none
    /// remain.
    /// </summary>
    private void SelectWindowAndReset(HubWindow w)
    {
        FocusState focus = new FocusState();
        focus.Host = this;
        focus.Window7 = w;
        ResetWorkspace();
        RunWithPivot(focus.RemoveWindow, null);
        ForgetWindowRecovery(focus.Window7.Id);
        selected = GetStageWindow() ?? Active.Windows.FirstOrDefault();
        removePending = null;
        waitForRelease[0] = waitForRelease[1] = true;
        // Zeroing the three timers makes UI, capture and stage repaint on the next frame.
        nextUi = (nextCapture = (nextStageUi = 0.0));
    }

    /// <summary>
    /// Selects a window still in the workspace and opens the source picker for it.
    /// </summary>
    private void SelectWindow2(HubWindow w)
    {
        if (Active.Windows.Contains(w))
        {
            ResetWorkspace();
            selected = w;
            ReportSourceCounts();
            BeginSourcePicker(Localization.UiStrings.Mo());
            waitForRelease[0] = waitForRelease[1] = true;
        }
    }

    /// <summary>
    /// A found source decides via IsWindow. Otherwise either id starting with the window prefix,
    /// compared case-insensitively, counts.
    /// </summary>
    private bool IsCaptureCandidate(HubWindow window)
    {
        return FindSourceForWindow(window)?.IsWindow ?? (window.SourceId.StartsWith(Localization.UiStrings.WindowIdPrefix(),
            StringComparison.OrdinalIgnoreCase) || window.SourceStableId.StartsWith(Localization.UiStrings.WindowIdPrefix(), StringComparison.OrdinalIgnoreCase));
    }

    private HubWindow[] GetWindowsByOrder()
    {
        return Active.Windows.OrderBy(ToWindowBit).ToArray();
    }

    /// <summary>
    /// Strip windows in ToWindowBit order, excluding the stage window.
    /// </summary>
    private HubWindow[] GetPresentedWindows()
    {
        return GetWindowsByOrder().Where(IsStageCandidate).ToArray();
    }

    /// <summary>
    /// In the vertical layout the strip sits inside the widened area rect: at edge 2 the strip
    /// starts at area.X; otherwise it ends at area.Right.
    /// </summary>
    private double GetStageEdgeX()
    {
        if (StageEdge != 2)
        {
            return GetStageAreaRect().Right - GetStageMetrics().itemWidth;
        }

        return GetStageAreaRect().X + GetStageMetrics().itemWidth;
    }

    private double GetStageStripWidth()
    {
        return GetStageMetrics().itemWidth;
    }

    /// <summary>
    /// Each strip slot is the window's size along the scroll axis plus one scroll step, which holds
    /// its title.
    /// </summary>
    private double GetWindowStageOffset(HubWindow window)
    {
        var (width, height) = GetWindowStageSize(window);
        return (StageHorizontal ? width : height) + GetStageScrollStep();
    }

    private double GetWindowStageSpan(HubWindow window)
    {
        // The start of a window is the sum of the slots before it. With heights 100 and 80 and a
        // step of 30, the third window starts at 130 + 110 = 240.
        return GetPresentedWindows().TakeWhile((HubWindow item) => item != window).Sum(GetWindowStageOffset);
    }

    private Rect GetStageBounds()
    {
        Rect rect = GetStageAreaRect();
        if (rect.IsEmpty)
        {
            return rect;
        }

        double stripWidth = GetStageStripWidth();
        if (StageHorizontal)
        {
            // A horizontal strip is itemWidth plus one step tall and sits itemHeight away from the
            // area: above it when StageEdge is 0, below it otherwise.
            double height = stripWidth + GetStageScrollStep();
            return new Rect(rect.X,
                StageEdge == 0 ? rect.Top - GetStageMetrics().itemHeight - height : rect.Bottom + GetStageMetrics().itemHeight, rect.Width, height);
        }

        return new Rect(StageEdge == 2 ? (GetStageEdgeX() - stripWidth) : GetStageEdgeX(), rect.Y, stripWidth, rect.Height);
    }

    private Rect GetStageWindowRect(HubWindow w, int index, HubWindow[] visibleWindows)
    {
        var (_, _, itemWidth, _, _) = GetStageMetrics();
        Rect rect = GetStageAreaRect();
        var (width, height) = GetWindowStageSize(w);
        double step = GetStageScrollStep();
        Rect bounds = GetStageBounds();
        if (StageHorizontal)
        {
            // Horizontal: the window scrolls along X and sits one step below the strip top,
            // leaving room for its title.
            return new Rect(bounds.X + GetWindowStageSpan(w) - GetStageOffset(), bounds.Y + step, width, height);
        }

        double x = ((StageEdge == 2) ? (GetStageEdgeX() - itemWidth) : GetStageEdgeX());
        // Vertical: the window scrolls along Y from the area top, shifted by the step for its
        // title.
        double y = rect.Y + step + GetWindowStageSpan(w) - GetStageOffset();
        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// Converts a workspace-unit rect centre to metres with Y flipped, relative to an origin at the
    /// strip edge X and the area's vertical centre. It then applies the zero yaw and moves into
    /// groupPose at that origin.
    /// </summary>
    private Matrix4x4 GetStageTransform(Rect rect, float depth = 0f)
    {
        float yaw = 0f;
        float originX = (float)GetStageEdgeX() / WorkspaceUnits;
        Rect area = GetStageAreaRect();
        float originY = (float)(0.0 - (area.Y + area.Height / 2.0)) / WorkspaceUnits;
        return Matrix4x4.CreateTranslation((float)(rect.X + rect.Width / 2.0) / WorkspaceUnits - originX,
            (float)(0.0 - (rect.Y + rect.Height / 2.0)) / WorkspaceUnits - originY, depth) * Matrix4x4.CreateRotationY(yaw) *
               MatrixMath.Translate(groupPose, originX, originY, 0f);
    }

    private bool IsPointerOverStage(ControllerState hand)
    {
        Rect rect = GetStageBounds();
        if (!rect.IsEmpty && hand.Valid && hand.AimAvailable)
        {
            // The slop widens the hit area so pointers just off the strip edge still count.
            return MatrixMath.TryHitTestUv(hand.PointerPose, GetStageTransform(rect),
                (float)rect.Width / WorkspaceUnits + StageClickSlop,
                (float)rect.Height / WorkspaceUnits + StageClickSlop, out _, out _);
        }

        return false;
    }

    private void AnimateStageShelfYaw(double frameTime)
    {
        float? yaw;
        if (!Active.StageMode)
        {
            yaw = null;
        }
        else
        {
            // Eases towards GetStageListRotation, keyed per workspace so each animates on its own.
            // Outside stage mode the yaw is null.
            yaw = (float)interfaceMotion.Animate(Localization.UiStrings.apF() + Active.Id.ToString(), GetStageListRotation(), frameTime, 220.0);
        }

        stageShelfRenderedYaw = yaw;
    }

    private void HideStageShadows()
    {
        foreach (OverlaySurface value in stageShadows.Values)
        {
            value.SetVisible(false);
        }
    }

    private void DisposeStageShadows()
    {
        foreach (OverlaySurface value in stageShadows.Values)
        {
            value.Dispose();
        }

        stageShadows.Clear();
    }

    /// <summary>
    /// Only hides the shadows; the surfaces are kept for reuse, unlike DisposeStageShadows.
    /// </summary>
    private void ResetStageShadows()
    {
        HideStageShadows();
    }

    private HubWindow GetStageWindow()
    {
        HubWindow stageWindow =
            Active.Windows.FirstOrDefault(IsStageWindow);
        // The first window passing IsStageWindow, else the first presented window. Null when
        // neither exists.
        return stageWindow ?? Active.Windows.FirstOrDefault(Active.Presents);
    }

    private bool IsStageCandidate(HubWindow window)
    {
        if (Active.StageMode && window != null && Active.Presents(window))
        {
            return window != GetStageWindow();
        }

        return false;
    }

    /// <summary>
    /// Returns zeros when nothing is presented, which callers test via width == 0. The stage height
    /// is read from the workspace, or copied from the stage window on first use and stored, so
    /// later calls keep it.
    /// </summary>
    private (double Width, double WindowHeight, double itemWidth, double
        itemHeight, int focusOffset) GetStageMetrics()
    {
        if (Active.Windows.Where(Active.Presents).ToArray().Length == 0)
        {
            return (Width: 0.0, WindowHeight: 0.0, itemWidth: 0.0, itemHeight: 0.0,
                focusOffset: 0);
        }

        HubWindow stageWindow = GetStageWindow();
        double stageHeight;
        Workspace workspace = Active;
        double storedHeight = workspace.StageHeight ?? stageWindow.Height;
        if (!workspace.StageHeight.HasValue)
        {
            stageHeight = stageWindow.Height;
            workspace.StageHeight = stageHeight;
        }
        else
        {
            stageHeight = storedHeight;
        }

        double windowHeight = stageHeight;
        // The width keeps the stage window's aspect: with a stored height of 900 and a 1600x900
        // window, the width is 1600.
        double width = windowHeight * stageWindow.Width / stageWindow.Height;
        // itemWidth is 0.24 of the height (horizontal) or the width (vertical), times the preview
        // scale clamped to 0.5..2. Vertical at scale 1: 384. itemHeight is max(12, 3.5% of width):
        // 56. focusOffset is always 1.
        return (width, windowHeight,
            (StageHorizontal ? windowHeight : width) * 0.24 *
            Math.Clamp(Active.StagePreviewScale, 0.5, 2.0), Math.Max(12.0, width * 0.035),
            1);
    }

    private Rect GetStageAreaRect()
    {
        var (width, height, itemWidth, itemHeight, focusOffset) = GetStageMetrics();
        if (width == 0.0)
        {
            return Rect.Empty;
        }

        var (centerX, centerY) = Active.Center();
        // In the vertical layout the area widens by itemWidth + itemHeight for the strip and its
        // gap: 1600 + 384 + 56 = 2040.
        double totalWidth = width + (StageHorizontal ? 0.0 : (double)focusOffset * (itemWidth + itemHeight));
        return new Rect(centerX - totalWidth / 2.0, centerY - height / 2.0, totalWidth, height);
    }

    private (double Width, double Height) GetStageExtents()
    {
        var (_, windowHeight, _, _, _) = GetStageMetrics();
        HubWindow[] source = Active.Windows.Where(Active.Presents).ToArray();
        if (source.Length == 0)
        {
            return (Width: 0.0, Height: 0.0);
        }

        // Uses the widest aspect among presented windows rather than the stage window's, so the
        // extents cover any of them becoming the stage window.
        double width = windowHeight * source.Max((HubWindow window) => window.Width / window.Height);
        double itemWidth = (StageHorizontal ? windowHeight : width) * 0.24 *
                      Math.Clamp(Active.StagePreviewScale, 0.5, 2.0);
        double spacing = Math.Max(12.0, width * 0.035);
        if (StageHorizontal)
        {
            return (width, windowHeight + spacing + itemWidth * 1.1166666666666667);
        }

        return (width + itemWidth + spacing, windowHeight);
    }

    private Rect GetStageUnionRect()
    {
        Rect rect = GetStageAreaRect();
        if (rect.IsEmpty)
        {
            return rect;
        }

        // The union of the stage area and the strip.
        rect.Union(GetStageBounds());
        return rect;
    }

    private Rect GetWindowDisplayRect(HubWindow window)
    {
        if (!Active.StageMode)
        {
            return new Rect(window.X, window.Y, window.Width, window.Height);
        }

        var (width, height, itemWidth, itemHeight, focusOffset) = GetStageMetrics();
        if (width == 0.0)
        {
            return new Rect(window.X, window.Y, window.Width, window.Height);
        }

        Rect rect = GetStageAreaRect();
        // With the strip on edge 2, the stage window shifts right past the strip and its gap.
        double left = rect.X + (StageEdge == 2 ? (double)focusOffset * (itemWidth + itemHeight) : 0.0);
        HubWindow stageWindow = GetStageWindow();
        if (window == stageWindow)
        {
            return new Rect(left, rect.Y, width, height);
        }

        HubWindow[] visibleWindows = GetPresentedWindows();
        int index = Array.IndexOf(visibleWindows, window);
        if (index < 0)
        {
            // Windows that are neither the stage window nor on the strip keep their own free rect.
            return new Rect(window.X, window.Y, window.Width, window.Height);
        }

        return GetStageWindowRect(window, index, visibleWindows);
    }

    private void SetStageMode(bool enabled)
    {
        ResetWorkspace();
        StepLayout((string)null);
        // The pose is captured before StageMode flips, because the flip changes every layout rect;
        // it is reapplied afterwards.
        Matrix4x4 before = GetWorkspaceOffsetPose();
        SnapshotStageMotion();
        Active.StageMode = enabled;
        if (enabled)
        {
            HubWindow stageWindow = GetStageWindow();
            if (stageWindow != null)
            {
                // Pins the current stage window's id so the choice persists in the workspace.
                Active.StageWindowId = stageWindow.Id;
            }
        }

        SetNormalGroupPose(before);
        ClearPlacementOffsets();
        idle.Reset();
        nextUi = 0.0;
        waitForRelease[0] = waitForRelease[1] = true;
    }

    private void SwitchToEdgeDock()
    {
        ResetWorkspace();
        StepLayout((string)null);
        // Toggles between edges 2 and 3; any other edge becomes 2.
        SetStageEdge(StageEdge == 2 ? 3 : 2);
        ClearPlacementOffsets();
    }

    /// <summary>
    /// Promotes a presented window to the stage window, using the same capture-then-reapply pose
    /// pattern as SetStageMode.
    /// </summary>
    private void EnterStageWithWindow(HubWindow window)
    {
        if (!Active.StageMode || !Active.Presents(window) || !Active.Windows.Contains(window))
        {
            return;
        }

        Matrix4x4 before = GetWorkspaceOffsetPose();
        ReleasePress(true);
        SnapshotStageMotion();
        Active.StageWindowId = window.Id;
        SetNormalGroupPose(before);
        selected = window;
        idle.Reset();
        nextUi = 0.0;
    }

    /// <summary>
    /// True only after ShowStartupSplash has set a start time and before DismissStartupSplash marks
    /// it finished.
    /// </summary>
    internal bool StartupSplashActive
    {
        get
        {
            if (startupSplashStartedAt >= 0.0)
            {
                return !startupSplashFinished;
            }

            return false;
        }
    }

    internal void ShowStartupSplash(double now)
    {
        startupSplashShown = true;
        startupSplashFinished = false;
        startupSplashStartedAt = now;
        // -1 marks the dismiss time and the step as not yet set.
        startupSplashDismissAt = -1.0;
        startupSplashStep = -1;
        startupSplashFollower.Reset();
    }

    private void DismissStartupSplash()
    {
        startupSplash?.SetVisible(false);
        startupSplashFollower.Reset();
        // Finishing is recorded only for a splash that was started, so a dismiss before any show
        // leaves StartupSplashActive false.
        if (startupSplashStartedAt >= 0.0)
        {
            startupSplashFinished = true;
        }
    }
}
