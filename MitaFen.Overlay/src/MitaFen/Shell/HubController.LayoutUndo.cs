/*
 * Keeps per-workspace layout undo and redo history as JSON snapshots, runs the toolbar's idle
 * auto-hide timer, and rasterises and places the outline frame drawn around the window group.
 * State serialises a deep copy of the active workspace together with live widget placements.
 * Remember and StepLayout push these snapshots onto an undo list, and RestoreState moves the
 * newest one between the undo and redo lists while keeping the group anchored in space.
 * BuildOutline chooses the bounds and builds or reuses a bitmap cached under a key of everything
 * that affects its pixels. The BitmapSource overload then pads that bitmap into a fixed 800×1600
 * BGRA buffer for upload. Workspace removal, duplication and external commands share the same
 * history, selection and UI-refresh state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
namespace MitaFen.Shell;
internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// The layout flag or a switch of workspace restarts the timer. Hands that point at content can
    /// mark the toolbar as held or in use, and a change in hidden state either releases presses or
    /// arms release-waiting.
    /// </summary>
    private void CaptureSchedule(double now, bool active, bool layout)
    {
        // In compact hand mode the timer stays reset but still tracks the workspace id, so leaving
        // compact mode is not treated as a workspace switch.
        if (HandWorkspaceCompact)
        {
            idle.Reset();
            idleWorkspace = Active.Id;
            return;
        }
        // Restarting on a workspace switch stops idle time built up in one workspace from hiding
        // another's toolbar.
        if (idleWorkspace != Active.Id || layout) { idle.Reset(); idleWorkspace = Active.Id; }
        if (!active)
        {
            // While inactive, the timer is reset only once the projection has fully retracted;
            // during the animation it keeps its state.
            if (projection.Progress == 0f)
                idle.Reset();
            return;
        }
        var full = false;
        var keepheld = false;
        // Only two hand slots exist. A hand without tracking, a binding or an aim ray is ignored.
        for (var i = 0; i < 2; i++)
        {
            var hand = hands[i];
            if (!hand.Valid || !hand.Bound || !hand.AimAvailable) continue;
            var placing = IsHandOverGroup(hand);
            var source = FindHitTarget(hand, null);
            var kind = source?.Kind;
            // full is set when a hand points at the group or at one of the listed sources. It is
            // also set for the browser while the opacity target is YouTube or active, for any
            // active target, and for a widget whose extension key is active.
            if (placing || kind == BuiltinSource.Keyboard || kind == BuiltinSource.KeyboardDictation || kind == BuiltinSource.MouseHovermap || kind == BuiltinSource.Toolbar || kind == BuiltinSource.ExtensionHost
                || kind == BuiltinSource.Browser && (opacityTarget == BuiltinSource.Youtube || IsTargetActive(opacityTarget))
                || IsTargetActive(kind)
                || FindWidgetByKey(kind ?? BuiltinSource.None) is { } widget && IsTargetActive(BuiltinSource.ExtensionPrefix + widget.Definition.Id.ToString())) full = true;
            // keepheld needs the hand to be over the group while it hits nothing or hits the
            // keyboard.
            if (placing && (source is null || kind == BuiltinSource.Keyboard || kind == BuiltinSource.KeyboardDictation))
                keepheld = true;
        }
        // The timeout is zero when the workspace does not auto-hide or is pinned in keepVisible.
        // The long OR gathers open menus, pending holds, drags, keyboard focus, editing, a trigger
        // pressed on the docked open keyboard and an unready projection into one flag.
        var hidden = idle.Hidden; idle.Update(now, !Active.AutoHide || keepVisible.Contains(Active.Id) ? 0 : PresetHideSeconds, settingsOpen || presetChooser.Open || addChooser.Open || presetHoldHand >= 0 || addHoldHand >= 0 || Active.Windows.Count == 0 || layoutDragHand >= 0 || KeyboardFocused || dragHand >= 0 || pointer.Busy || keyboardDocked && keyboardOpen && hands.Any(h => h.Trigger) || edit || gesture.LayoutHeld || !projection.Ready, keepheld, full);
        // Only a change of idle.Hidden has side effects; a steady state falls through without
        // them.
        if (hidden != idle.Hidden)
        {
            log($"toolbar idle hidden={idle.Hidden} held={keepheld} playing={full} reveal={projection.Progress} drag={dragHand}");
            if (idle.Hidden)
            {
                // Hiding releases any press. When the keyboard is open and the hovermap target is
                // active, it also clears modifier state.
                ReleasePress(true);
                if (keyboardOpen && IsTargetActive(BuiltinSource.MouseHovermap)) ResetModifierState();
                return;
            }
            // On reveal, both hands must release before new input counts, and the capture schedule
            // is reset.
            waitForRelease[0] = waitForRelease[1] = true;
            nextCapture = 0;
        }
    }
    /// <summary>
    /// Builds one history entry and returns it serialised. Active is deep-copied by a JSON round
    /// trip so later edits cannot change the snapshot. Live widget sizes and placements are added,
    /// and for a special builtin key that is not on a hand panel, its window layout is stored too.
    /// </summary>
    private string State(string? builtinKey = null)
    {
        var before = JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(Active))!;
        WorkspaceWidgets.Remember(Project, before);
        // Widgets shown on a hand panel are skipped and keep whatever the copied workspace already
        // holds.
        foreach (var source in widgetViews)
            if (FindHandPanel(source.Key) is null)
            {
                var view = source.Value;
                before.Widgets.Layouts[view.Definition.Id] = new WidgetLayoutSize(view.LayoutWidth, GetWidgetHeight(view));
                before.Widgets.Placements[view.Definition.Id] = new WidgetPlacement(view.Open, ToPlacementPose(view.Pose)) { Scale = view.Scale, Pinned = view.Pinned, AutoHide = view.AutoHide, Opacity = view.Opacity };
            }
        // A key that is not special, or that sits on a hand panel, stores no layout and leaves
        // BuiltinKey null.
        var projectBuiltin = builtinKey is not null && IsSpecialTarget(builtinKey) && FindHandPanel(builtinKey) is null ? builtinKey : null;
        var layouts = new Dictionary<string, WindowLayoutState>();
        if (projectBuiltin is not null)
        {
            var view = GetViewForKey(projectBuiltin);
            layouts[projectBuiltin] = new WindowLayoutState(GetLayoutWidth(projectBuiltin, view), GetLayoutHeight(projectBuiltin, view), view.Scale, view.Opacity);
        }
        return JsonSerializer.Serialize(new WorkspaceSnapshot(before, layouts, projectBuiltin));
    }
    /// <summary>
    /// Redo for the active workspace is dropped before the duplicate check, so even a skipped
    /// duplicate clears it.
    /// </summary>
    private void Remember(string state)
    {
        // Nothing is recorded before history is ready, or for an empty state.
        if (!historyReady || state.Length == 0) return;
        layoutRedo.Remove(Active.Id);
        if (!layoutUndo.TryGetValue(Active.Id, out var states)) layoutUndo[Active.Id] = states = [];
        // An unchanged layout serialises to an identical string, so repeated calls without edits
        // add only one entry.
        if (states.LastOrDefault() == state) return;
        states.Add(state);
        // The list is capped at HelpTitleSize entries, and the oldest is dropped first.
        if (states.Count > HelpTitleSize) states.RemoveAt(0);
    }
    /// <summary>
    /// The optional key names a builtin whose window layout should also be captured in the entry.
    /// </summary>
    private void StepLayout(string? state = null)
    {
        if (!historyReady) return;
        RememberWidgetScope();
        Remember(State(state));
    }
    /// <summary>
    /// Both flags are per workspace, and a workspace with no list counts as empty.
    /// </summary>
    private bool CanUndoLayout => layoutUndo.TryGetValue(Active.Id, out var states) && states.Count > 0;
    private bool CanRedoLayout => layoutRedo.TryGetValue(Active.Id, out var states) && states.Count > 0;
    /// <summary>
    /// Undo and Redo are mirror calls: the list that is popped and the list that is pushed swap
    /// roles.
    /// </summary>
    private void Undo()
    {
        RestoreState(layoutUndo, layoutRedo);
    }

    private void Redo()
    {
        RestoreState(layoutRedo, layoutUndo);
    }

    /// <summary>
    /// The current state is added straight to target rather than through Remember. This means an
    /// undo does not clear the redo list.
    /// </summary>
    private void RestoreState(Dictionary<Guid, List<string>> source, Dictionary<Guid, List<string>> target)
    {
        if (!source.TryGetValue(Active.Id, out var states) || states.Count == 0) return;
        ResetWorkspace(); RememberWidgetScope();
        if (!target.TryGetValue(Active.Id, out var reverse)) target[Active.Id] = reverse = [];
        var snapshot = JsonSerializer.Deserialize<WorkspaceSnapshot>(states[^1])!;
        // The reverse entry uses the same builtin key, so the builtin's present layout is saved
        // before the snapshot overwrites it below.
        reverse.Add(State(snapshot.BuiltinKey));
        if (reverse.Count > HelpTitleSize) reverse.RemoveAt(0);
        var restored = snapshot.Workspace;
        states.RemoveAt(states.Count - 1);
        if (snapshot.BuiltinKey is { } builtinKey && snapshot.WindowLayouts.TryGetValue(builtinKey, out var layout))
            Project.WindowLayouts[builtinKey] = layout;
        ResetWindowLayouts();
        // Hand-panel bindings that are absent from the restored workspace are released before
        // HandPanels is replaced.
        foreach (var binding in Active.HandPanels.Values.Where(binding => !restored.HandPanels.Values.Contains(binding)))
            ReleaseHandPanel(binding);
        // Restored windows are re-linked to sources that are live now, so their stored ids point
        // at current captures.
        foreach (var window in restored.Windows)
            if (FindSourceWithFrame(window) is { } capture)
            {
                window.SourceId = capture.Id;
                window.SourceStableId = capture.StableId;
            }
        restored.Reflow();
        // pivot is taken from the current list before that list is replaced, so its X and Y are
        // the old coordinates used further down.
        var pivot = Active.Windows.FirstOrDefault(w => w.Visible && restored.Windows.Any(other => other.Id == w.Id));
        var before = GetStageCenter();
        // The stage-centre pose is computed with the centre scaled by Active.Scale / 400 and kept
        // for the stage-mode case below.
        var old = MatrixMath.Translate(normalGroupPose, (float)(before.Item1 * Active.Scale / 400d),
            (float)(-before.Item2 * Active.Scale / 400d), 0f);
        var mode = Active.StageMode;
        var arrangement = SerializeStageState();
        Active.StageMode = restored.StageMode;
        Active.StageListLeft = restored.StageListLeft;
        Active.StageListEdge = restored.StageListEdge;
        Active.StagePreviewScale = restored.StagePreviewScale;
        Active.StageWindowId = restored.StageWindowId;
        Active.ContentWindows = restored.ContentWindows;
        Active.HandPanels = restored.HandPanels;
        Active.Windows = restored.Windows; Active.Layout = restored.Layout;
        Active.Gap = restored.Gap; Active.Reflow();
        // Placement offsets are cleared only when the serialised stage arrangement actually
        // changed.
        if (arrangement != SerializeStageState()) ClearPlacementOffsets();
        // If stage mode was on before or is on now, the stage pose is restored. Otherwise the
        // group is shifted by the pivot's displacement so the pivot window stays fixed in space.
        // For example, X 400 restored at 300 shifts by 100 / WorkspaceUnits, with Y negated.
        if (mode || Active.StageMode) SetNormalGroupPose(old);
        else if (pivot is not null)
        {
            var restoredPivot = Active.Windows.First(w => w.Id == pivot.Id);
            groupPose = MatrixMath.Translate(groupPose, (float)(pivot.X - restoredPivot.X) / WorkspaceUnits,
                (float)-(pivot.Y - restoredPivot.Y) / WorkspaceUnits, 0f);
        }
        // The selection keeps the same window id if it survives the restore; otherwise it falls
        // back to the first window, or null.
        selected = Active.Windows.FirstOrDefault(w => w.Id == selected?.Id) ?? Active.Windows.FirstOrDefault();
        // A snapshot with null Widgets leaves the current widgets untouched.
        if (restored.Widgets is not null) { Active.Widgets = restored.Widgets; ReloadWidgetPlacements(); }
        // Bumping the revision and clearing pickers, pending removal and the UI timers forces a
        // fresh redraw. After that, hands must release and the idle timer restarts.
        IncrementLayoutRevision(); sourcePicker = BuiltinSource.None;
        removePending = null; nextUi = nextCapture = 0;
        waitForRelease[0] = waitForRelease[1] = true;
        idle.Reset();
    }
    /// <summary>
    /// Switches to the copy and shows the list page that contains it, at six per page: index 7
    /// gives page 1.
    /// </summary>
    private void Duplicate()
    {
        RememberWidgetScope();
        var copy = WorkspacePresets.Duplicate(Project, Active);
        SelectWorkspace(copy.Id); listPage = spaceIndex / 6;
    }
    /// <summary>
    /// Removal takes two steps. The first call only marks the workspace pending and redraws; a
    /// second call while it is still pending removes it. The last remaining workspace is never
    /// removed.
    /// </summary>
    private void Remove()
    {
        if (Project.Workspaces.Count <= 1) return;
        if (removeWorkspacePending != Active.Id)
        {
            removeWorkspacePending = Active.Id;
            nextUi = 0;
            return;
        }
        _ = SharedOptions;
        RememberWidgetScope(); EndPresetRename();
        ResetWorkspacePickers();
        var closing = gesture.Phase == WorkspacePhase.Hidden;
        var placement = GetWorkspaceOffsetPose();
        var removed = Active;
        DeactivateWorkspace();
        Project.Workspaces.Remove(removed);
        // The removed workspace's history lists are dropped with it.
        layoutUndo.Remove(removed.Id); layoutRedo.Remove(removed.Id);
        // Clamps the index into the shortened list: removing the last of three at index 2 leaves
        // 1.
        spaceIndex = Math.Min(spaceIndex, Project.Workspaces.Count - 1);
        Project.ActiveWorkspaceId = Active.Id; RestoreWidgetScope(true);
        selected = Active.Windows.FirstOrDefault();
        removeWorkspacePending = null; sourcePicker = BuiltinSource.None;
        removePending = null;
        projection.Reset();
        projectionTarget = false;
        // When the gesture was hidden, the removed workspace's offset pose is applied to the group
        // and the preview is committed.
        if (closing)
        {
            SetNormalGroupPose(placement); gesture.DoubleGrab(SharedOptions.Follow);
            gesture.CommitPreview();
        }
        nextUi = 0;
    }
    private void ToggleKeepVisible()
    {
        // HashSet.Add returns false when the id is already present, so a single call toggles the
        // pin on or off.
        if (!keepVisible.Add(Active.Id)) keepVisible.Remove(Active.Id);
        idle.Reset(); nextUi = 0;
    }
    /// <summary>
    /// Rebuilds the outline texture with resetOnly, so the frame stays hidden, then logs how long
    /// it took.
    /// </summary>
    private void CaptureProjection()
    {
        var timer = Stopwatch.GetTimestamp();
        BuildOutline(false, true, false, true);
        if (frame.Frames == 0)
        {
            // Before the first frame, present a neutral placeholder rather than blank space.
            var placeholder = new BorderCanvas(800, 450);
            // The border is inset 2 px inside 800×450, which fits the 800×1600 upload buffer.
            placeholder.DrawBorder(new Rect(2, 2, 796, 446), true, 2);
            BuildOutline(placeholder.ToBitmap());
        }
        log(FormattableString.Invariant($"capture projection {Stopwatch.GetElapsedTime(timer).TotalMilliseconds:F1} ms animating={!frame.Visible}"));
    }
    /// <summary>
    /// Decides whether the outline is shown, picks its bounds, uploads a texture only when the key
    /// changes and places the frame. With resetOnly, the texture and placement are updated but the
    /// frame stays hidden.
    /// </summary>
    private void BuildOutline(bool showCandidate, bool showDisplacement, bool showDrag, bool resetOnly = false)
    {
        var previewed = false;
        var candidateBounds = GetWindowsBounds();
        // nativeDrag needs a visible selected window and no hand drag. It also needs edit mode, a
        // held layout gesture, or settings open on page 0 or 1 before the highlight deadline.
        var nativeDrag = selected is not null && selected.Visible && dragHand < 0
            && (edit || gesture.LayoutHeld || settingsOpen && page is 0 or 1
            && clock.Elapsed.TotalMilliseconds < layoutHighlightUntil);
        var show = previewed || showCandidate && idle.Hidden || showDrag || showDisplacement
            || (dragKind == BuiltinSource.LayoutResize || dragKind == BuiltinSource.Toolbar) && dragHand >= 0;
        // Empty group bounds hide the frame in every case.
        var shown = (show || anchorHand >= 0 || dock is not null || nativeDrag) && !candidateBounds.IsEmpty;
        if (shown)
        {
            // Bounds are chosen in this order: edge bounds for a toolbar drag, the group for an
            // idle-hidden candidate, the selected window for a native drag without showDrag, and
            // otherwise the group.
            Rect bounds = dragKind == BuiltinSource.Toolbar && dragHand >= 0 ? GetEdgeBounds(ToolbarEdge)
                : showCandidate && idle.Hidden ? candidateBounds : nativeDrag && !showDrag ? GetWindowDisplayRect(selected!)
                : candidateBounds;
            // A dragged native window's outline follows its candidate box, or else its
            // hand-moved position and size.
            if (layoutDragged is { } draggedWindow && nativeDrag)
            {
                if (layoutCandidate is { } native && native.Boxes.TryGetValue(draggedWindow.Id, out var remote))
                    bounds = new Rect(remote.X, remote.Y, remote.Width, remote.Height);
                else
                    bounds = new Rect(layoutPosition.X, layoutPosition.Y, layoutWidth, layoutHeight);
            }
            // Dock boxes widen the outline so it covers them too.
            if (dock is not null) foreach (var box in dock.Boxes.Values) bounds.Union(new Rect(box.X, box.Y, box.Width, box.Height));
            (var pixelWidth,var pixelHeight) = OutlineSize(bounds);
            // The key includes every input that changes the pixels, so an equal key can safely
            // reuse the texture.
            var key = $"{dragKind}:{ToolbarEdge}:{ToolbarAlignment}:{ToolbarSnapped}:{pixelWidth}:{pixelHeight}:{bounds}:{nativeDrag}:{previewed}:{showDisplacement || showDrag}:{idle.Hidden}:" +
                string.Join(";", Active.Windows.Where(Active.Presents).Select(GetWindowLabel)) + (dock is null ? BuiltinSource.None : JsonSerializer.Serialize(dock.Boxes));
            // A re-upload is also forced before the first frame, and when the idle-hidden state
            // differs from the last upload.
            if (key != outlineTextureKey || frame.Frames == 0 || idleFrameUploaded != idle.Hidden)
            {
                var firstOutline = traceOpening ? Stopwatch.GetTimestamp() : 0L;
                var opening = openingOutlineUploadMs;
                // A recurring key uploads a cached texture instead of re-rasterising every pixel.
                if (!outlineImages.TryGetValue(key, out var outline))
                {
                    // An idle-hidden candidate with no displacement or drag gets only a plain
                    // translucent border.
                    if (showCandidate && idle.Hidden && !showDisplacement && !showDrag)
                        outline = Solid(pixelWidth, pixelHeight);
                    else
                    {
                        var plaque = new BorderCanvas(pixelWidth, pixelHeight);
                        plaque.DrawBorder(new Rect(2, 2, pixelWidth - 4, pixelHeight - 4), showDisplacement || showDrag || nativeDrag || previewed, 2);
                        // Three markers sit at the start, middle and end of the snapped edge, and
                        // the chosen alignment is drawn thicker. On a horizontal edge 800 px wide,
                        // they fall at x = 12, 400 and 788.
                        if (dragHand >= 0 && dragKind == BuiltinSource.Toolbar && ToolbarSnapped)
                            for (var i = 0; i < 3; i++)
                            {
                                var t = i / 2d; var cx = ToolbarVertical ? ToolbarEdge == 2 ? 12 : pixelWidth - 12 : 12 + t * (pixelWidth - 24);
                                var cy = ToolbarVertical ? 12 + t * (pixelHeight - 24) : ToolbarEdge == 0 ? 12 : pixelHeight - 12;
                                plaque.DrawBorder(new Rect(cx - 5, cy - 5, 10, 10), i == ToolbarAlignment, i == ToolbarAlignment ? 3 : 1);
                            }
                        // Window rects are mapped into pixels with a 6-unit margin: x = (X -
                        // bounds.X + 6) / (bounds.Width + 12) * pixelWidth. A window on the left
                        // edge therefore starts 6 / (W + 12) of the width in.
                        if (showDisplacement || showDrag)
                            foreach (var item in Active.Windows.Where(IsPresentedVisible))
                            {
                                var source = GetVisibleWindowRect(item);
                                plaque.DrawBorder(new Rect((source.X - bounds.X + 6) / (bounds.Width + 12) * pixelWidth, (source.Y - bounds.Y + 6) / (bounds.Height + 12) * pixelHeight, source.Width / (bounds.Width + 12) * pixelWidth, source.Height / (bounds.Height + 12) * pixelHeight), true, 2);
                            }
                        // The dragged window's dock box is outlined in the same mapped space.
                        if (dock is { } current && dragWindow is { } window)
                        {
                            var box = current.Boxes[window.Id];
                            plaque.DrawBorder(new Rect((box.X - bounds.X + 6) / (bounds.Width + 12) * pixelWidth, (box.Y - bounds.Y + 6) / (bounds.Height + 12) * pixelHeight, box.Width / (bounds.Width + 12) * pixelWidth, box.Height / (bounds.Height + 12) * pixelHeight), true, 2);
                        }
                        outline = plaque.ToBitmap();
                    }
                    // A resize crosses many sizes; a small cap keeps the overlay's memory flat.
                    while (outlineImages.Count >= 4 && outlineImageOrder.TryDequeue(out var evicted))
                        outlineImages.Remove(evicted);
                    // The key enters the dictionary and the queue together, so the queue holds
                    // insertion order for eviction.
                    outlineImages.Add(key, outline);
                    outlineImageOrder.Enqueue(key);
                }
                BuildOutline(outline);
                outlineTextureKey = key;
                // Build time excludes the upload time the nested call added during this build, by
                // subtracting the rise in openingOutlineUploadMs.
                if (traceOpening) openingOutlineBuildMs += Stopwatch.GetElapsedTime(firstOutline).TotalMilliseconds - (openingOutlineUploadMs - opening);
            }
            idleFrameUploaded = idle.Hidden;
            // The frame is centred on the bounds in world units with Y negated, and its width is
            // padded by 12 units. An idle-hidden candidate sits at .006 instead of -.003 and
            // passes .65 instead of 1 as the final argument.
            frame.SetPlacement(MatrixMath.Translate(groupPose, (float)(bounds.X + bounds.Width / 2) / WorkspaceUnits,
                (float)-(bounds.Y + bounds.Height / 2) / WorkspaceUnits, showCandidate && idle.Hidden ? .006f : -.003f),
                (float)(bounds.Width + 12) / WorkspaceUnits, showCandidate && idle.Hidden ? .65f : 1f);
        }
        // While dragging, the placement is overridden by the projection arc pose, with size scaled
        // by travel. The final argument is 1 - Reveal unless displacement is shown, and the frame
        // is not interactive.
        if (showDrag && !candidateBounds.IsEmpty)
        {
            var transform = ProjectionPose(candidateBounds, out var scale);
            frame.SetPlacement(transform, (float)(candidateBounds.Width + 12) / WorkspaceUnits * scale, showDisplacement ? 1f : 1 - projection.Reveal);
            frame.Interactive = false;
        }
        frame.SetVisible(shown && !resetOnly);
        // Clearing the flag makes the next shown pass upload again.
        if (!shown) idleFrameUploaded = false;
    }
    /// <summary>
    /// Copies the image into the top-left of a reused 800×1600 BGRA buffer and crops to the used
    /// part: a 400×1600 image gets a horizontal crop of 0.5. Images must fit 800×1600, which
    /// OutlineSize ensures.
    /// </summary>
    private void BuildOutline(System.Windows.Media.Imaging.BitmapSource image)
    {
        var traceBuild = traceOpening ? Stopwatch.GetTimestamp() : 0L;
        var bgra = outlineUploadPixels ??= new byte[800 * 1600 * 4];
        // The buffer is reused, so without this a smaller image would leave old pixels in the
        // texture outside its own area.
        Array.Clear(bgra);
        new System.Windows.Media.Imaging.FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0)
            .CopyPixels(bgra, 800 * 4, 0);
        var converted = System.Windows.Media.Imaging.BitmapSource.Create(800, 1600, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, bgra, 800 * 4);
        // Freezing makes the WPF bitmap read-only and usable from other threads.
        converted.Freeze();
        frame.UploadPreparedBitmap(converted, bgra);
        frame.SetCropBounds(0, image.PixelWidth / 800f, 0, image.PixelHeight / 1600f);
        if (traceOpening) openingOutlineUploadMs += Stopwatch.GetElapsedTime(traceBuild).TotalMilliseconds;
    }
    /// <summary>
    /// Worked example: bounds 988×488 give a ratio of 0.5, so width clamps to 800 and height is
    /// 400. Bounds 388×1588 give a ratio of 4 and a 400×1600 texture. A ratio of 2 fills both
    /// limits.
    /// </summary>
    private static (int Width,int Height) OutlineSize(Rect bounds)
    {
        // Size the texture to the outline's aspect so a non-square layout keeps square pixels
        // instead of being stretched.
        var ratio = (bounds.Height + 12) / (bounds.Width + 12);
        var width = Math.Clamp((int)Math.Floor(1600 / ratio), 1, 800);
        return (width, Math.Clamp((int)Math.Round(width * ratio), 1, 1600));
    }
    private static System.Windows.Media.Imaging.BitmapSource Solid(int width, int height)
    {
        // Draws a half-transparent white border 2 px wide.
        var image = new BorderCanvas(width, height);
        image.DrawBorder(new Rect(2, 2, width - 4, height - 4), System.Windows.Media.Color.FromArgb(128, 255, 255, 255), 2);
        return image.ToBitmap();
    }
    /// <summary>
    /// The active id is synced into Project first, so the export records the current workspace.
    /// </summary>
    internal Preset[] ExportProject() { Project.ActiveWorkspaceId = Active.Id; return WorkspaceCommands.Export(Project); }
    /// <summary>
    /// Removing the active workspace pre-sets the pending id, so Remove skips its confirmation step
    /// and removes at once. Other commands are applied directly, and spaceIndex is found again,
    /// with a miss of -1 clamped to 0. Returns the serialised project.
    /// </summary>
    internal string ApplyWorkspaceCommand(WorkspaceCommand command)
    {
        var target = WorkspaceCommands.FindTarget(Project, command);
        RememberWidgetScope();
        if (command.Operation == "remove" && ReferenceEquals(target, Active))
        {
            removeWorkspacePending = target.Id;
            Remove();
        }
        else
        {
            WorkspaceCommands.Apply(Project, command);
            if (renameWorkspace == target.Id) EndPresetRename();
            spaceIndex = Math.Max(0, Project.Workspaces.FindIndex(MatchesActiveWorkspace));
        }
        nextUi = nextAccessories = 0;
        return SerializeProject();
    }
    /// <summary>
    /// scale is 0.07 at travel 0, 0.535 at 0.5 and 1 at 1. The pose sits at the bounds centre,
    /// -.003 deep, and arcs in from projectionSource.
    /// </summary>
    private Matrix4x4 ProjectionPose(Rect bounds, out float scale)
    {
        var travel = projection.Travel;
        scale = 0.07f + 0.93f * travel;
        return ArcFrom(MatrixMath.Translate(groupPose, (float)(bounds.X + bounds.Width / 2) / WorkspaceUnits,
            (float)-(bounds.Y + bounds.Height / 2) / WorkspaceUnits, -0.003f), projectionSource.Translation, travel);
    }
    /// <summary>
    /// Position is interpolated from origin to the pose, plus an upward bulge of
    /// WorkspaceReturnWidth * t(1 - t). The bulge is zero at both ends and peaks at a quarter of
    /// the width at t = 0.5. Orientation comes from the pose.
    /// </summary>
    private static Matrix4x4 ArcFrom(Matrix4x4 pose, Vector3 origin, float travel)
    {
        if (travel >= 1f) return pose;
        var moved = pose;
        moved.Translation = Vector3.Lerp(origin, pose.Translation, travel) + Vector3.UnitY * (WorkspaceReturnWidth * travel * (1f - travel));
        return moved;
    }
    /// <summary>
    /// Setting the same value does nothing. Closing to None remembers the select that was open,
    /// opening clears that record, and every change stamps FrameTime.
    /// </summary>
    private string workspaceSelect { get => workspaceSelectValue; set { if (value == workspaceSelectValue) return; workspaceSelectClosing = value == BuiltinSource.None ? workspaceSelectValue : BuiltinSource.None; workspaceSelectValue = value; workspaceSelectChanged = FrameTime; } }
    /// <summary>
    /// The closing state lasts under 90 FrameTime units after a close, and never applies under
    /// reduced motion.
    /// </summary>
    private bool WorkspaceSelectClosing => !ReducedMotion && workspaceSelect == BuiltinSource.None && workspaceSelectClosing != BuiltinSource.None && FrameTime - workspaceSelectChanged < 90;
    /// <summary>
    /// drawingOffset is read at draw time and captured by SelectOption, so a click uses the offset
    /// from when the button was drawn. Page 6 uses no offset.
    /// </summary>
    private void Button(HudPainter img, string kind, string label, Rect bounds, bool dangerous = false)
    {
        var drawingOffset = page == 6 ? 0d : settingsDrawingOffsetY;
        // The label is highlighted when its kind is the open select. The extra flag is true for
        // the listed kinds and for kinds with the listed prefixes, matched ordinally.
        img.DrawHitLabel(label, bounds, SelectOption, workspaceSelect == kind, kind == BuiltinSource.ImportSortedProject || kind == BuiltinSource.ChoosePointer || kind == BuiltinSource.WidgetLongPress || kind == BuiltinSource.ScreenshotFormat || kind.StartsWith(BuiltinSource.ProjectVisionFormat, StringComparison.Ordinal) || kind.StartsWith(BuiltinSource.WorkspaceTransition, StringComparison.Ordinal) || kind.StartsWith(BuiltinSource.ScreenshotArrowHead, StringComparison.Ordinal), dangerous);
        void SelectOption() { ApplyWorkspaceSelect(kind, bounds, drawingOffset); }
    }
    /// <summary>
    /// Scales the hit UV into settings pixels. A point inside the anchor or the popup returns false
    /// and leaves it open; anywhere else closes it, releases the press, redraws and returns true.
    /// </summary>
    private bool CloseWorkspaceSelect(PointerHit input)
    {
        var point = new Point(input.Uv.X * SettingsWidth, input.Uv.Y * SettingsHeight);
        if (workspaceSelectAnchor.Contains(point) || workspaceSelectPopup.Contains(point)) return false;
        workspaceSelect = BuiltinSource.None; ReleasePress(true); nextUi = 0; return true;
    }
}
