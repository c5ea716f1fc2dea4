/*
 * Handles three jobs: switching the UI language, editing the window layout by dragging, and
 * docking panels to each other. A language switch bumps a revision, and RefreshLanguageState
 * clears every cached paint key and schedule so the next frame redraws all text. A layout drag
 * begins with BeginLayoutDrag, is updated by AdjustLayoutWidth and MoveLayoutPreview, and ends
 * with TryCommitLayoutDrag, which hands a prepared result to ApplyLayoutEdit. A panel drag goes
 * BeginPanelDrag, then ApplyPanelDockState each frame, which calls UpdateDockedPanelAngle, then
 * EndPanelDrag or CancelPanelDrag. These steps share panelDocks.Links, dragKind, dragHand,
 * dragDockBefore, panelDockPreview and dockDragScaleOverride.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    #region Localization

    /// <summary>
    /// Selects the language and clears both workspace selection strings. When persist is set it
    /// saves the choice, and a failed save is logged and shown as a notice instead of being thrown.
    /// </summary>
    private void LoadWorkspaceSelection(string language)
    {
        LocalizationManager.SelectLanguage(language);
        workspaceSelect = string.Empty;
        workspaceSelectClosing = string.Empty;
        if (persist)
        {
            try
            {
                LocalizationManager.SavePreference();
            }
            catch (Exception error)
            {
                log("log.settingsSaveError" + error.Message);
                ShowNotice(LocalizationManager.Lookup("settings.writeFailed"));
            }
        }
        // Runs even when saving failed, so the chosen language still takes effect for this
        // session.
        RefreshLanguageState();
    }

    private void ReportWorkspaceErrors()
    {
        // Reloads the language packs and logs each error the manager reports, then refreshes the
        // language state.
        LocalizationManager.LoadPacks();
        foreach (string error in LocalizationManager.Errors)
        {
            log("log.languageError" + error);
        }
        RefreshLanguageState();
    }

    private void RefreshLanguageState()
    {
        // Compares against the stored revision, so calling this repeatedly without a language
        // change does nothing.
        if (languageRevision == LocalizationManager.Current.Revision)
        {
            return;
        }
        languageRevision = LocalizationManager.Current.Revision;
        // The catalog snapshot is sent to the extensions only when extensions exist, so it carries
        // the new language.
        extensions?.ConfigureInteractionCatalog(HostCatalog.CreateSnapshot());
        // Emptying the paint keys and zeroing the schedule fields makes the cached text rasters
        // count as stale, so they are repainted with the new strings.
        lastSettingsPaintKey = settingsRasterKey = wristDatePaintKey = string.Empty;
        helpView.Dirty = true;
        wristPainted = false;
        measuredActionName = string.Empty;
        nextStageUi = sourcePaintAt = 0;
        nextCapture = 0;
        nextUi = nextSettingsPaint = nextKeyboardPaint = nextAccessories = 0;
        ClearHintCache();
    }

    #endregion

    #region Layout editor

    /// <summary>
    /// Records the workspace id so a commit is refused if the active workspace changes during the
    /// drag. The transaction captures the workspace and window the edit starts from.
    /// </summary>
    private void BeginLayoutDrag(HubWindow window)
    {
        layoutDragWorkspace = Active.Id;
        layoutDragged = window;
        layoutCandidate = null;
        layoutTransaction = new(Active, window.Id);
        layoutStart = layoutPosition = new(window.X, window.Y);
        layoutWidth = layoutIntent = window.Width;
        layoutHeight = window.Height;
        // A hand drag of a window uses distances as fractions of WorkspaceUnits. Otherwise the
        // distances are pixels divided by the map scale, clamped to at least .0001 so the division
        // is finite. Example: a map scale of 2 gives a snap bias of 12, an align distance of 6 and
        // a move tolerance of 1.5.
        bool physical = dragHand >= 0 && dragKind == KindWindow;
        double targetUnit = Math.Max(.0001, layoutMapScale);
        layoutTargetBias = physical ? .02 * WorkspaceUnits : 24 / targetUnit;
        // A provider for the snap-distance slot overrides the bias in both modes, and its value
        // (default .02) is treated as a fraction of WorkspaceUnits.
        if (extensionSnapshot.Providers.Any(provider => provider.Slot == "layout.snapDistance"))
        {
            layoutTargetBias = ResolveProviderSlot<double>("layout.snapDistance", .02) * WorkspaceUnits;
        }
        layoutAlignDistance = physical ? .008 * WorkspaceUnits : 12 / targetUnit;
        layoutMoveTolerance = physical ? .001 * WorkspaceUnits : 3 / targetUnit;
        layoutInside = true;
        layoutEdgeSlide = 0;
        sizeMagnet.Reset();
    }

    /// <summary>
    /// Inputs with a magnitude of .22 or less are a dead zone and are ignored. layoutIntent keeps
    /// the unsnapped width so aspect snapping does not build up over frames. The lower bound is the
    /// larger of 60 and 20 times the aspect ratio. For a 4000×100 window that is 800, and the upper
    /// bound is always 1600.
    /// </summary>
    private void AdjustLayoutWidth(float targetFit, double deltaSeconds)
    {
        HubWindow? window = layoutDragged;
        if (window is null || Math.Abs(targetFit) <= .22f)
        {
            return;
        }
        layoutIntent = Math.Clamp(
            layoutIntent * ScaleTowards(1, targetFit, deltaSeconds, .45, 2),
            Math.Max(60, 20 * window.Width / window.Height), 1600);
        layoutWidth = SnapToWindowAspects(window, layoutIntent);
        // The height follows the window's own aspect ratio, so resizing never distorts the window.
        layoutHeight = layoutWidth * window.Height / window.Width;
    }

    /// <summary>
    /// Ignores non-finite coordinates. When the dock preview contains a box for the dragged window,
    /// the position snaps to that box. Otherwise it follows the raw point.
    /// </summary>
    private void MoveLayoutPreview(double x, double y)
    {
        HubWindow? window = layoutDragged;
        if (window is null || !double.IsFinite(x) || !double.IsFinite(y))
        {
            return;
        }
        layoutPosition = new(x, y);
        layoutCandidate = FindDockPreview(window, x, y);
        if (layoutCandidate is not null &&
            layoutCandidate.Boxes.TryGetValue(window.Id, out LayoutBox box))
        {
            layoutPosition = new(box.X, box.Y);
        }
    }

    /// <summary>
    /// A commit needs the pointer inside the layout, plus either a dock candidate or a workspace
    /// that presents exactly one window.
    /// </summary>
    private bool LayoutCanCommit =>
        layoutInside && (layoutCandidate is not null || Active.Windows.Count(Active.Presents) == 1);

    private void TryCommitLayoutDrag()
    {
        HubWindow? window = layoutDragged;
        if (window is null || !layoutInside ||
            Active.Id != layoutDragWorkspace)
        {
            return;
        }
        // Without a dock candidate, only a workspace presenting a single window can take the edit.
        if (layoutCandidate is null &&
            Active.Windows.Count(Active.Presents) != 1)
        {
            return;
        }
        // Treats a width change of .01 or less and a move within the tolerance as no edit, so a
        // simple click does not rewrite the layout.
        if (Math.Abs(layoutWidth - window.Width) <= .01 &&
            (layoutPosition - layoutStart).Length <= layoutMoveTolerance)
        {
            return;
        }
        // When there is no candidate, the target passed is null and the side defaults to Right.
        if (layoutTransaction is { } transaction &&
            transaction.TryPrepare(Active, layoutWidth, layoutHeight,
                layoutCandidate?.Target, layoutCandidate?.Side ?? DockSide.Right,
                layoutEdgeSlide, out LayoutEditResult? result) &&
            result is not null)
        {
            ApplyLayoutEdit(result, window.Id);
        }
    }

    /// <summary>
    /// Only the drag references and the inside flag are cleared. The sizes and tolerances are
    /// overwritten by the next BeginLayoutDrag.
    /// </summary>
    private void ResetLayoutDrag()
    {
        layoutDragged = null;
        layoutCandidate = null;
        layoutTransaction = null;
        layoutInside = false;
    }

    private void ApplyLayoutEdit(LayoutEditResult result, Guid moving)
    {
        HideWindowToolbar();
        Active.Windows = result.Workspace.Windows;
        Active.Layout = result.Workspace.Layout;
        // Shifts the group pose by the layout's anchor shift, scaled down by WorkspaceUnits, with
        // the Y shift negated.
        groupPose = MatrixMath.Translate(groupPose,
            (float)result.AnchorShiftX / WorkspaceUnits,
            (float)(-result.AnchorShiftY) / WorkspaceUnits, 0);
        // The selection is looked up again by id because the window list was just replaced.
        selected = Active.Windows.FirstOrDefault(window => window.Id == moving);
        ClearPlacementOffsets();
        nextCapture = nextUi = 0;
    }

    #endregion

    #region Dock graph

    /// <summary>
    /// Docked panel keys are the keyboard, settings, source picker and widget menu, plus any key
    /// that IsManagedTarget accepts.
    /// </summary>
    private bool IsDockedPanelKey(string kind) => kind is KindKeyboard or KindSettings or KindSourcePicker or
        KindWidgetMenu || IsManagedTarget(kind);

    /// <summary>
    /// Maps each dock key to a pose, a size in workspace units and visibility. InheritDockScales
    /// runs first, so links missing a scale ratio get one before the scales below are read.
    /// </summary>
    private Dictionary<string, DockPanelState> BuildDockPanelStates(bool renderedSettings, bool renderedKeyboard)
    {
        InheritDockScales();
        var normal = new Dictionary<string, DockPanelState>();
        Rect workspace = GetStageFocusRect();
        // The workspace entry exists only when the stage focus rect is not empty. Its width and
        // height are divided by WorkspaceUnits.
        if (!workspace.IsEmpty)
        {
            normal[DockWorkspace] = new(GetWorkspaceOffsetPose(),
                (float)workspace.Width / (float)WorkspaceUnits,
                (float)workspace.Height / (float)WorkspaceUnits,
                (WorkspaceShown && !idle.Hidden) || HandWorkspaceVisible);
        }
        // Window entries are added only outside stage mode, and only for presented windows that
        // have a live overlay surface.
        if (!Active.StageMode)
        {
            foreach (HubWindow child in Active.Windows.Where(Active.Presents))
            {
                if (windows.TryGetValue(child.Id, out OverlaySurface? view))
                {
                    normal[DockWindowPrefix + child.Id] = new(view.Pose, view.Width, view.Height,
                        view.Visible && !idle.Hidden);
                }
            }
        }
        foreach ((string kind, bool visible) in new[]
        {
            (KindKeyboard, renderedKeyboard),
            (KindSettings, renderedSettings),
            (KindSourcePicker, sourcePicker != string.Empty),
            (KindWidgetMenu, widgetMenuOpen && WidgetsWorkspaceReady),
            (LeftKey, helpView.Open),
            (DialogKey, dialogView.Open)
        })
        {
            PanelState window = GetViewForKey(kind);
            (Matrix4x4 pose, float width, float height) = GetPanelMetrics(kind, window);
            // A fixed panel counts as visible only if its own flag is set, it is not held in a
            // hand, it is not idle-hidden, and it has no hand panel or its target is shown.
            normal[kind] = new(pose, width, height,
                visible && !IsPanelAttachedToHand(kind) && !window.Idle.Hidden && (FindHandPanel(kind) is null ||
                    IsTargetShown(kind)));
        }
        foreach (KeyValuePair<string, WidgetView> item in widgetViews)
        {
            WidgetView view = item.Value;
            (Matrix4x4 pose, float width, float height) = GetPanelMetrics(item.Key, view);
            normal[item.Key] = new(pose, width, height,
                CanOpenPanel(item.Key, view) && !view.Idle.Hidden);
        }
        foreach (KeyValuePair<string, ContentWindowState> item in contentWindows)
        {
            (Matrix4x4 pose, float width, float height) = GetPanelMetrics(item.Key, item.Value);
            normal[item.Key] = new(pose, width, height,
                CanOpenPanel(item.Key, item.Value) && !item.Value.Idle.Hidden);
        }
        // Iterates over a copy of the keys because the values are replaced inside the loop.
        // InheritsScale is false only for the panel a hand is dragging while the drag scale
        // override is on.
        foreach (string kind in normal.Keys.ToArray())
        {
            normal[kind] = normal[kind] with
            {
                Scale = (float)GetPanelScale(kind),
                InheritsScale = !dockDragScaleOverride ||
                    dragHand < 0 || dragKind != kind
            };
        }
        return normal;
    }

    /// <summary>
    /// On the first call, loads the saved docks. A missing angle becomes the negated keyboard tilt
    /// for bottom edges and 0 otherwise. The legacy key is dropped and the cleaned set is saved.
    /// </summary>
    private void SyncPanelDocks()
    {
        if (!panelDocksLoaded)
        {
            panelDocksLoaded = true;
            foreach (KeyValuePair<string, PanelDock> item in Project.PanelDocks)
            {
                panelDocks.Attach(item.Key, item.Value with
                {
                    AngleDegrees = item.Value.AngleDegrees ?? (item.Value.Edge ==
                        DockSide.Bottom ? -(float)SharedOptions.KeyboardTiltDegrees : 0)
                });
            }
            panelDocks.Remove(LegacyDockKey);
            SavePanelDocks();
        }
        // Outside stage mode the marker is cleared, so returning to stage mode normalizes the
        // links again.
        if (!Active.StageMode)
        {
            normalizedFocusWorkspace = Guid.Empty;
            return;
        }
        // In stage mode, normalization runs once per workspace id. Links selected by
        // CreatePanelLayout are re-parented to the workspace.
        if (normalizedFocusWorkspace == Active.Id)
        {
            return;
        }
        normalizedFocusWorkspace = Active.Id;
        bool changed = false;
        foreach (string child in panelDocks.Links
            .Where(CreatePanelLayout)
            .Select(link => link.Key).ToArray())
        {
            PanelDock link = panelDocks.Links[child];
            panelDocks.Attach(child, link with { Parent = DockWorkspace });
            changed = true;
        }
        // The pre-drag link and the preview are re-parented the same way, so a cancel or preview
        // does not point at a parent that was re-parented.
        if (dragDockBefore is { } before && HasWindowUnderParent(before.Parent))
        {
            dragDockBefore = before with { Parent = DockWorkspace };
        }
        if (panelDockPreview is { } preview && HasWindowUnderParent(preview.Parent))
        {
            panelDockPreview = preview with { Parent = DockWorkspace };
        }
        if (changed)
        {
            SavePanelDocks();
        }
    }

    /// <summary>
    /// Saves a copy of the links. While a hand drags a docked panel that is not held as a hand
    /// panel, the temporary drag link is replaced by the pre-drag link, or removed if there was
    /// none. This keeps a half-finished drag out of the project. EndPanelDrag passes true to store
    /// the final link.
    /// </summary>
    private void SavePanelDocks(bool allowTransientDragLink = false)
    {
        var links = new Dictionary<string, PanelDock>(panelDocks.Links);
        if (!allowTransientDragLink && dragHand >= 0 && IsDockedPanelKey(dragKind)
            && FindHandPanel(HandDragTarget) is null)
        {
            links.Remove(dragKind);
            if (dragDockBefore is not null)
            {
                links[dragKind] = dragDockBefore;
            }
        }
        Project.PanelDocks = links;
    }

    /// <summary>
    /// SyncPanelDocks runs first so the link saved as dragDockBefore is already normalized. The
    /// snapshot is kept for undo, and the panel's rendered dock state before the drag is kept for
    /// the scale ratio.
    /// </summary>
    private void BeginPanelDrag(string panel)
    {
        ClearResizeFeedback();
        if (!IsDockedPanelKey(panel))
        {
            return;
        }
        SyncPanelDocks();
        windowDragSnapshot = State(panel);
        dragDockBefore = panelDocks.Links.GetValueOrDefault(panel);
        panelDockPreview = dragDockBefore;
        dragDockSizeBefore = BuildDockPanelStates(settingsOpen, keyboardOpen).GetValueOrDefault(panel);
        dragDockEscaped = false;
        double scale = GetPanelScale(panel);
        PanelState? widget = ResolvePanel(panel);
        if (widget is not null)
        {
            widget.ResizeFromTopLeft = false;
            windowDragScale = widget.Scale;
            windowDragCanvas = new(GetLayoutWidth(panel, widget), GetLayoutHeight(panel, widget));
            // Sets the widget's own scale to its effective inherited scale. While the override is
            // on, GetPanelScale returns the own scale, so the panel keeps its size. The original
            // scale is restored at the end of the drag.
            widget.Scale = scale;
        }
        dockDragScaleOverride = true;
        // Removing the link lets the panel move freely. UpdateDockedPanelAngle may re-attach it as
        // a preview.
        panelDocks.Links.Remove(panel);
    }

    private void SetPanelPose(string kind, Matrix4x4 pose)
    {
        PanelState? widget = ResolvePanel(kind);
        if (widget is not null)
        {
            widget.Pose = pose;
        }
        // When the source picker was opened from settings, moving settings carries the picker
        // along by the stored offset.
        if (kind == KindSettings && sourcePicker != string.Empty && sourceFromSettings)
        {
            sourcePose = pose * sourceDragOffset;
        }
    }

    /// <summary>
    /// The widget menu keeps its pose in a separate field. Other kinds use the resolved panel's
    /// pose, or the fallback when no panel resolves.
    /// </summary>
    private Matrix4x4 GetPanelPose2(string kind, Matrix4x4 fallback)
    {
        Matrix4x4 current = kind == KindWidgetMenu ? widgetMenuPose : ResolvePanel(kind)?.Pose ?? fallback;
        return current;
    }

    /// <summary>
    /// Runs only while a hand drags a docked panel that had a link before the drag. Once the hand
    /// moves more than .035 from the drag start, the escaped flag stays set until the next
    /// BeginPanelDrag, and the link stays removed.
    /// </summary>
    private void UpdateDockedPanelAngle()
    {
        if (dragHand < 0 || dragDockBefore is null || dragDockSizeBefore is null || !IsDockedPanelKey(dragKind))
        {
            return;
        }
        Matrix4x4 hand = hands[dragHand].Pose;
        if (Vector3.Distance(hand.Translation, dragStart.Translation) > .035f)
        {
            dragDockEscaped = true;
        }
        if (dragDockEscaped)
        {
            panelDocks.Links.Remove(dragKind);
            return;
        }
        Dictionary<string, DockPanelState> renderedDockStates = BuildDockPanelStates(settingsOpen, keyboardOpen);
        if (!renderedDockStates.TryGetValue(dragKind, out DockPanelState? child) ||
            !renderedDockStates.ContainsKey(dragDockBefore.Parent))
        {
            return;
        }
        // The child's pose is taken relative to the resolved parent pose. A parent pose that
        // cannot be inverted skips this frame.
        DockPanelState parent = panelDocks.Resolve(dragDockBefore.Parent, renderedDockStates,
            (float)SharedOptions.KeyboardTiltDegrees, HasHandPanel);
        if (!Matrix4x4.Invert(parent.Pose, out Matrix4x4 parentInverse))
        {
            return;
        }
        Matrix4x4 relative = child.Pose * parentInverse;
        // The edge axis is Y for left and right edges and X for top and bottom edges. If that axis
        // tilts more than 5 degrees (.087266462 rad) out of line, the panel escapes the dock.
        bool sideEdge = dragDockBefore.Edge is DockSide.Left or DockSide.Right;
        Vector3 edgeNormal = sideEdge ? Vector3.UnitY : Vector3.UnitX;
        if (Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(edgeNormal, relative)),
            edgeNormal) < MathF.Cos(.087266462f))
        {
            dragDockEscaped = true;
            panelDocks.Links.Remove(dragKind);
            return;
        }
        Vector3 childAxis = Vector3.TransformNormal(Vector3.UnitZ, relative);
        // The twist is the rotation of the child's Z axis about the edge, in degrees.
        float twist = (sideEdge
                ? MathF.Atan2(childAxis.X, childAxis.Z)
                : MathF.Atan2(-childAxis.Y, childAxis.Z)) * 180 / MathF.PI;
        // Hysteresis: a preview already at 0 stays flat up to 7 degrees, otherwise only up to 5.
        // Example: a 6 degree twist stays 0 when the preview is flat, but stays 6 when it is not.
        float twistThreshold = panelDockPreview?.AngleDegrees == 0 ? 7f : 5f;
        if (Math.Abs(twist) <= twistThreshold)
        {
            twist = 0;
        }
        // ScaleRatio keeps the panel's pre-drag scale relative to the parent, so re-docking does
        // not resize it.
        var preview = dragDockBefore with
        {
            AngleDegrees = twist,
            ScaleRatio = dragDockSizeBefore.Scale / parent.Scale
        };
        panelDocks.Attach(dragKind, preview);
        panelDockPreview = preview;
    }

    /// <summary>
    /// Makes a final angle update, then looks for the nearest dock placement. A link that survived
    /// the drag takes precedence over the nearest candidate.
    /// </summary>
    private void EndPanelDrag()
    {
        ClearResizeFeedback();
        if (!IsDockedPanelKey(dragKind))
        {
            return;
        }
        UpdateDockedPanelAngle();
        Dictionary<string, DockPanelState> renderedDockStates = BuildDockPanelStates(settingsOpen, keyboardOpen);
        (PanelDock dock, Matrix4x4 pose, float width, float height)? nearest = ResolveDockPlacement(dragKind, renderedDockStates);
        if (dragKind == KindKeyboard)
        {
            keyboardDocked = false;
        }
        if (panelDocks.Links.ContainsKey(dragKind))
        {
            SetPanelPose(dragKind,
                panelDocks.Resolve(dragKind, renderedDockStates,
                    (float)SharedOptions.KeyboardTiltDegrees, HasHandPanel).Pose);
        }
        else if (nearest is { } candidate)
        {
            panelDocks.Attach(dragKind, candidate.dock);
            SetPanelPose(dragKind, candidate.pose);
        }
        // Once the override is off, the original scale is restored and the pose is resolved again.
        // The panel's size now comes from the inherited scale, which can change the resolved pose.
        dockDragScaleOverride = false;
        if (panelDocks.Links.ContainsKey(dragKind))
        {
            PanelState? dragged = ResolvePanel(dragKind);
            if (dragged is not null)
            {
                dragged.Scale = windowDragScale;
            }
            renderedDockStates = BuildDockPanelStates(settingsOpen, keyboardOpen);
            SetPanelPose(dragKind,
                panelDocks.Resolve(dragKind, renderedDockStates,
                    (float)SharedOptions.KeyboardTiltDegrees, HasHandPanel).Pose);
        }
        if (dragKind == KindKeyboard)
        {
            ApplyKeyboardPlacement();
        }
        PanelState? final = ResolvePanel(dragKind);
        if (final is not null)
        {
            // An undo snapshot is recorded only when the canvas size, scale or scale ratio changed
            // during the drag.
            if (windowDragCanvas is { } canvas &&
                (canvas.Width != GetLayoutWidth(dragKind, final) ||
                canvas.Height != GetLayoutHeight(dragKind, final) ||
                windowDragScale != final.Scale ||
                dragDockBefore?.ScaleRatio !=
                    panelDocks.Links.GetValueOrDefault(dragKind)?.ScaleRatio))
            {
                Remember(windowDragSnapshot);
            }
            SaveLayoutState(dragKind, final);
            ApplyPanelState(dragKind, final, true);
        }
        // Passes true so the link set during this drag is saved, not the pre-drag one.
        SavePanelDocks(allowTransientDragLink: true);
        dragDockBefore = null;
        panelDockPreview = null;
        panelSnapSurface?.SetVisible(false);
    }

    /// <summary>
    /// The previous link is restored only if its parent still has a dock state. Otherwise the panel
    /// is left undocked.
    /// </summary>
    private void CancelPanelDrag()
    {
        ClearResizeFeedback();
        if (dragHand < 0 || !IsDockedPanelKey(dragKind))
        {
            return;
        }
        dockDragScaleOverride = false;
        panelDocks.Links.Remove(dragKind);
        if (dragDockBefore is not null && BuildDockPanelStates(settingsOpen, keyboardOpen).ContainsKey(dragDockBefore.Parent))
        {
            panelDocks.Attach(dragKind, dragDockBefore);
        }
        dragDockBefore = null;
        PanelState? dragged = ResolvePanel(dragKind);
        if (dragged is not null)
        {
            // Bumping Generation, then restoring the pose, scale and canvas, returns the panel to
            // its state at drag start.
            dragged.Generation++;
            dragged.Pose = dragOriginal;
            dragged.Scale = windowDragScale;
            if (windowDragCanvas is { } canvas)
            {
                dragged.LayoutWidth = canvas.Width;
                dragged.LayoutHeight = canvas.Height;
                MarkViewDirty(dragKind, dragged);
            }
        }
        panelDockPreview = null;
        panelSnapSurface?.SetVisible(false);
    }

    /// <summary>
    /// Per-frame docking pass. Widget and dock state are synced, and the drag angle is updated
    /// before the states are built, so the resolved poses include this frame's preview link.
    /// </summary>
    private void ApplyPanelDockState(ref bool renderedSettings, ref bool renderedKeyboard)
    {
        SyncWidgetState();
        SyncPanelDocks();
        ApplyCompletedRaster();
        UpdateDockedPanelAngle();
        Dictionary<string, DockPanelState> renderedDockStates = BuildDockPanelStates(renderedSettings, renderedKeyboard);
        // Removes the links selected by HasOpenDefinition, saving after each one.
        foreach (string child in panelDocks.Links
            .Where(HasOpenDefinition)
            .Select(link => link.Key)
            .ToArray())
        {
            panelDocks.Links.Remove(child);
            SavePanelDocks();
        }
        // A pending keyboard dock attaches to the bottom of the workspace. Its center is clamped
        // to [-1, 1] and its angle is the negated keyboard tilt. It needs a workspace dock state
        // to exist.
        if (keyboardDocked && !panelDocks.Links.ContainsKey(KindKeyboard) &&
            renderedDockStates.ContainsKey(DockWorkspace))
        {
            panelDocks.Attach(KindKeyboard, new(DockWorkspace, DockSide.Bottom,
                (float)Math.Clamp(GetKeyboardCenter(), -1, 1),
                -(float)SharedOptions.KeyboardTiltDegrees));
            keyboardDocked = false;
            SavePanelDocks();
        }
        foreach (KeyValuePair<string, DockPanelState> item in panelDocks.ResolveAll(renderedDockStates,
            (float)SharedOptions.KeyboardTiltDegrees, HasHandPanel))
        {
            string key = item.Key;
            DockPanelState state = item.Value;
            // Hidden when held in a hand, or when its dock chain is not clear.
            if (IsPanelAttachedToHand(key) || !IsDockChainClear(key))
            {
                state = state with { Visible = false };
            }
            // Only docked panels that are not hand panels and are not held get their pose from the
            // dock graph. Keyboard and settings visibility are returned through the ref
            // parameters.
            if (panelDocks.Links.ContainsKey(key) && !HasHandPanel(key) && !IsPanelAttachedToHand(key))
            {
                SetPanelPose(key, state.Pose);
            }
            if (key == KindKeyboard)
            {
                renderedKeyboard = state.Visible;
            }
            else if (key == KindSettings)
            {
                renderedSettings = state.Visible;
            }
            else if (ResolvePanel(key) is { } widget)
            {
                if (widget.Visible != state.Visible)
                {
                    // A change in a widget's visibility marks the widget menu for repaint.
                    widgetMenuDirty = true;
                }
                widget.Visible = state.Visible;
            }
            else if (key == KindSourcePicker)
            {
                sourceDockVisible = state.Visible;
            }
            else if (key == KindWidgetMenu)
            {
                menuDockVisible = state.Visible;
            }
        }
        // While a docked panel is dragged, an outline shows where it would dock. With no
        // candidate, or no such drag, the preview is cleared and hidden.
        if (dragHand >= 0 && IsDockedPanelKey(dragKind))
        {
            (PanelDock dock, Matrix4x4 pose, float width, float height)? current =
                ResolveDockPlacement(dragKind, renderedDockStates);
            if (current is { } candidate)
            {
                panelDockPreview = candidate.dock;
                panelSnapSurface ??= new("panelSnap", FloatingPanelOrder)
                { Interactive = false };
                // The outline is 500 logical pixels wide, with a height in the panel's ratio.
                // Example: a 0.4×0.2 panel gives a height of 250. It is redrawn only on the first
                // frame or when that height changes.
                int logicalHeight = (int)(500f * candidate.height / candidate.width);
                if (panelSnapSurface.Frames == 0 || panelSnapSurface.LogicalHeight != logicalHeight)
                {
                    var surface = new HudPainter(500, logicalHeight, false, null, false, 1, null, null, string.Empty, 0, null);
                    surface.DrawFocusOutline(new Rect(2, 2, 496, logicalHeight - 4), true, 1f, 2);
                    panelSnapSurface.UploadBitmap(surface.RenderBitmap());
                }
                panelSnapSurface.SetPlacement(candidate.pose, candidate.width, 1);
                panelSnapSurface.SetVisible(true);
            }
            else
            {
                panelDockPreview = null;
                panelSnapSurface?.SetVisible(false);
            }
        }
        else
        {
            panelDockPreview = null;
            panelSnapSurface?.SetVisible(false);
        }
    }

    /// <summary>
    /// Returns null for hand panels and for undocked keys.
    /// </summary>
    private string? GetDockParent(string kind) =>
        !HasHandPanel(kind) && panelDocks.Links.TryGetValue(kind, out PanelDock? dock) ? dock.Parent : null;

    /// <summary>
    /// Follows parents to the top of the chain. The loop is capped at the link count plus one
    /// steps, so a cyclic chain still ends and returns the key reached.
    /// </summary>
    private string GetDockRoot(string kind)
    {
        for (int step = 0; step <= panelDocks.Links.Count; step++)
        {
            string? parent = GetDockParent(kind);
            if (parent is null)
            {
                return kind;
            }
            kind = parent;
        }
        return kind;
    }

    /// <summary>
    /// Past the link count in depth, the scale is 1, which ends recursion through cycles. The panel
    /// being dragged under the override uses its own scale, not the inherited one.
    /// </summary>
    private double GetPanelScale(string kind, int depth = 0)
    {
        if (depth > panelDocks.Links.Count)
        {
            return 1;
        }
        if (!(dockDragScaleOverride && dragHand >= 0 && dragKind == kind))
        {
            string? parent = GetDockParent(kind);
            if (parent is not null)
            {
                return PanelDockGraph.InheritedScale((float)GetPanelScale(parent, depth + 1),
                    panelDocks.Links[kind], (float)(ResolvePanel(kind)?.Scale ?? 1), 2f);
            }
        }
        // The workspace and window keys take the active workspace's scale.
        if (kind == DockWorkspace || kind.StartsWith(DockWindowPrefix, StringComparison.Ordinal))
        {
            return Active.Scale;
        }
        return ResolvePanel(kind)?.Scale ?? 1;
    }

    /// <summary>
    /// Returns at once when every link has a ratio. Otherwise, for links with an existing panel and
    /// an existing parent, it stores own scale ÷ parent's effective scale. Example: 1.5 under a
    /// parent at 0.75 stores 2. Hand panels are skipped.
    /// </summary>
    private void InheritDockScales()
    {
        if (!panelDocks.Links.Values.Any(dock => dock.ScaleRatio is null))
        {
            return;
        }
        bool changed = false;
        foreach (KeyValuePair<string, PanelDock> link in panelDocks.Links.ToArray())
        {
            if (link.Value.ScaleRatio is not null || HasHandPanel(link.Key))
            {
                continue;
            }
            PanelState? workspace = ResolvePanel(link.Key);
            if (workspace is null)
            {
                continue;
            }
            string parent = link.Value.Parent;
            if (parent.StartsWith(DockWindowPrefix, StringComparison.Ordinal) &&
                !Active.Windows.Any(item => DockWindowPrefix + item.Id == parent))
            {
                continue;
            }
            if (parent != DockWorkspace && !parent.StartsWith(DockWindowPrefix, StringComparison.Ordinal) &&
                ResolvePanel(parent) is null)
            {
                continue;
            }
            changed |= panelDocks.Attach(link.Key, link.Value with
            {
                ScaleRatio = (float)(workspace.Scale / GetPanelScale(parent))
            });
        }
        if (changed)
        {
            SavePanelDocks();
        }
    }

    /// <summary>
    /// A chain rooted at a window multiplies workspace opacity by that window's opacity, which is 1
    /// if the window is not found. Other roots use the target opacity.
    /// </summary>
    private double GetPanelOpacity(string kind)
    {
        string root = GetDockRoot(kind);
        return root.StartsWith(DockWindowPrefix, StringComparison.Ordinal)
            ? Active.Opacity * (Active.Windows.FirstOrDefault(item => root == DockWindowPrefix + item.Id)?.Opacity ?? 1)
            : GetTargetOpacity(root);
    }

    #endregion
}
