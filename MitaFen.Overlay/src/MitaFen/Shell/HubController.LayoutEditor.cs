/*
 * Builds the hub's settings pages and runs the layout pad, where window cards are drawn, picked up
 * by a hand ray, dragged and committed. BuildPage fills a section dictionary for one category and
 * emits the sections in the page's group order, and BuildSettingsSections puts the pad above the
 * controls for the selected window. DrawLayout sets layoutMapScale and layoutMapOrigin, and
 * HandleLayoutClick and UpdateLayoutDrag use them to map pad points back to stage coordinates, so
 * a draw has to come before any click or drag on the pad. ExportScreenshots drives a standalone
 * hub through every page and writes PNGs plus index files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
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
    // Settings UI
    private StackPanel2 BuildPage(HudPainter ui, int category, bool recommended = false)
    {
        // The section builders add their output to state.sections, keyed by the group name passed
        // to AddSection.
        var state = new PageBuildState { recommended = recommended, category = category, Owner = this, HostContext = ui };
        // Categories 6 and 7 return their own views before any section is built, so the group and
        // section logic below only serves the other categories and the recommended page.
        if (category == 6) return BuildVrSettingsView(ui);
        if (category == 7) return BuildHintPanel(ui, settingsPageIndex[7]);
        var settings = new StackPanel2();
        state.sections = new Dictionary<string, CachedSizer>();
        // The recommended page uses a fixed group list. Other pages use the Groups of the selected
        // sub-page, with the index clamped: an index of 9 on a category with 3 pages picks page 2.
        state.groups = recommended
            ? new[]
            {
                UiStrings.Help(), UiStrings.aON(), UiStrings.aOn(), UiStrings.aOO(), UiStrings.kq(), UiStrings.oa(), UiStrings.ob(), UiStrings.aOo()
            }
            : SettingsPages[category][Math.Clamp(settingsPageIndex[category], 0, SettingsPages[category].Length - 1)].Groups;
        // The help section is added on the recommended page and on category 4.
        if (recommended || category == 4)
        {
            state.AddSection(UiStrings.Help(), UiStrings.aOP(), state.AddActionRow);
        }
        if (category == 0)
        {
            state.AddSection(UiStrings.aOn(), LocalizationManager.Lookup(UiStrings.aOp()), state.AddGrabSticksRow);
            state.AddSection(UiStrings.aON(), LocalizationManager.Lookup(UiStrings.aOQ()), state.AddPresetRow);
            state.AddSection(UiStrings.ca(), UiStrings.aOq(), state.BuildWindowSection);
            state.AddSection(UiStrings.kq(), UiStrings.aOR(), state.BuildAutoHideSection);
            state.AddSection(UiStrings.aOr(), UiStrings.aOS(), state.BuildCustomContent);
            state.AddSection(UiStrings.jp(), UiStrings.aOs(), state.BuildStageSection);
            state.AddSection(UiStrings.aOO(), UiStrings.aOT(), state.BuildFollowSection);
            state.AddSection(UiStrings.oa(), UiStrings.aOt(), state.BuildScrollSection);
            state.AddSection(UiStrings.ob(), UiStrings.aOU(), state.BuildCaptureSection);
            // The recommended page only gets category 0's sections when category is 0, and only
            // then does it also get the interface section.
            if (recommended)
            {
                state.AddSection(UiStrings.aOo(), UiStrings.akj(), state.BuildInterfaceSection);
            }
        }
        else if (category == 1)
        {
            state.AddSection(UiStrings.kR(), UiStrings.aOu(), state.BuildVoiceSection);
            state.AddSection(UiStrings.eT(), UiStrings.aOV(), state.BuildKeyboardSection);
        }
        else if (category == 2)
        {
            // The checker captures the current hand wrist layout and the project's wrist settings,
            // and both its builders read them.
            var wrist = new LayoutChangeChecker { Builder = state, handLayout = CurrentHandWristLayout, ordinaryWrist = Project.Wrist };
            state.AddSection(UiStrings.aOv(), UiStrings.aOW(), wrist.BuildWristSettings);
            // The clock section is offered only while a live extension has loaded wrist pages.
            if (extensionSnapshot.Live.Any(DelegateCache.Instance.HasLoadedWristPages)) state.AddSection(UiStrings.aOw(), LocalizationManager.Lookup(UiStrings.aOX()), state.BuildClockSection);
            state.AddSection(UiStrings.aOx(), UiStrings.aOY(), state.BuildWristSection);
            state.AddSection(UiStrings.aOy(), UiStrings.aOZ(), state.BuildWristMetricsSection);
            state.AddSection(UiStrings.kq(), UiStrings.aOR(), state.BuildWristVisibilitySection);
            state.AddSection(UiStrings.aOz(), UiStrings.aoA(), wrist.BuildHandSettings);
        }
        else if (category == 3)
        {
            state.AddSection(UiStrings.aoa(), UiStrings.aoB(), state.BuildOperationHintsSection);
            state.AddSection(UiStrings.aOv(), UiStrings.aOW(), state.BuildOperationHintScaleSection);
            state.AddSection(UiStrings.aob(), UiStrings.uY(), state.BuildNotificationsSection);
            state.AddSection(UiStrings.aOO(), UiStrings.aOT(), state.BuildHintSection);
        }
        else if (category == 4)
        {
            state.AddSection(UiStrings.aoC(), LocalizationManager.Lookup(UiStrings.aoc()), state.BuildElementSection);
            state.AddSection(UiStrings.ch(), LocalizationManager.Lookup(UiStrings.aki()), state.BuildAdvancedSection);
            state.AddSection(UiStrings.LG(), UiStrings.aoD(), state.BuildFontScaleSection);
            state.AddSection(UiStrings.aOv(), UiStrings.aod(), state.BuildBackgroundSection);
            state.AddSection(UiStrings.oa(), UiStrings.aOt(), state.BuildStabilizationSection);
        }
        else
        {
            // The final else serves category 5 and any other value not matched above.
            // BuildConfigurationPanel belongs to the hub, not to the page state.
            state.AddSection(UiStrings.aoE(), UiStrings.du(), BuildConfigurationPanel);
            state.AddSection(UiStrings.aoe(), UiStrings.dt(), state.BuildSteamVrSection);
            state.AddSection(UiStrings.wT(), UiStrings.aoF(), state.BuildExtensionsSection);
            state.AddSection(UiStrings.aAy(), UiStrings.aof(), state.BuildResetSection);
        }
        // Sections appear in the page's group order
        foreach (var group in state.groups)
        {
            // A section whose key is missing from groups is built but never shown, and a group
            // without a section is skipped.
            if (state.sections.TryGetValue(group, out var section))
            {
                settings.AddChild(section);
            }
        }
        return settings;
    }
    // Renders every settings page and help topic to numbered PNG files in a folder and writes an index of them
    internal static int ExportScreenshots(string folder)
    {
        // The scan holds the output folder, the owning hub, the list of written file names and
        // Depth2, the running counter used to number files.
        DirectoryScan scan = default;
        scan.directory = folder;
        // Software rendering is set process-wide, so bitmaps render without a GPU.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        Directory.CreateDirectory(scan.directory);
        // The hub gets no-op callbacks and null services, and the using declaration disposes it
        // when the method returns.
        using var hub = new HubController((string _) => { }, false, null, (uint _) => { }, null, null, null, false);
        scan.Owner = hub;
        // Header & Environment
        hub.Project = new HubProject();
        hub.Active.Name = UiStrings.aoG();
        hub.interfaceMotion.Reduced = true;
        // The two sources sit side by side. The first is 2560x1440 at the origin and the second is
        // 1920x1080 starting at x 2560, so together they span 4480 pixels across.
        var displayOne = new CaptureSource(UiStrings.aog(), UiStrings.aoH(), new System.Drawing.Rectangle(0, 0, 2560, 1440), 60, UiStrings.Bx(), 0, UiStrings.Bx(), UiStrings.Bx());
        var displayTwo = new CaptureSource(UiStrings.aoh(), UiStrings.aoI(), new System.Drawing.Rectangle(2560, 0, 1920, 1080), 60, UiStrings.Bx(), 0, UiStrings.Bx(), UiStrings.Bx());
        // Windows
        hub.Sources = [displayOne, displayTwo];
        hub.AddWindowFromSource(displayOne);
        hub.AddWindowFromSource(displayTwo);
        // The first window is selected so the selection controls have a window to show.
        hub.selected = hub.Active.Windows[0];
        scan.files = new List<string>();
        scan.Depth2 = 0;
        // ordinarySections[c] lists the groups of component page c, and pageGroups[c][page] gives
        // the matching file-name suffix. The rows are parallel, with lengths 4, 3, 3, 3, 3 and 2.
        var ordinarySections = new[]
        {
            new[] { UiStrings.ca(), UiStrings.aOO(), UiStrings.oa(), UiStrings.ob() },
            new[] { UiStrings.kR(), UiStrings.aOO(), UiStrings.eT() },
            new[] { UiStrings.aOv(), UiStrings.kq(), UiStrings.aOz() },
            new[] { UiStrings.aoa(), UiStrings.aOv(), UiStrings.aOO() },
            new[] { UiStrings.aOv(), UiStrings.oa(), UiStrings.Help() },
            new[] { UiStrings.aoe(), UiStrings.aAy() },
        };
        var pageGroups = new[]
        {
            new[] { UiStrings.aOq(), UiStrings.aOT(), UiStrings.aOt(), UiStrings.aOU() },
            new[] { UiStrings.aOu(), UiStrings.aOT(), UiStrings.aOV() },
            new[] { UiStrings.aOW(), UiStrings.aOR(), UiStrings.aoA() },
            new[] { UiStrings.aOR(), UiStrings.aOW(), UiStrings.aOT() },
            new[] { UiStrings.aod(), UiStrings.aOt(), UiStrings.aOP() },
            new[] { UiStrings.dt(), UiStrings.aof() },
        };
        hub.OpenSettingsRoot();
        CaptureScrollSequence(UiStrings.aoi(), ref scan);
        // Covers components 0 to 5. For each one it takes a scroll sequence first, then one shot
        // per section.
        for (int c = 0; c < 6; c++)
        {
            hub.ApplySettingsPage(c);
            hub.foldedSettings.Clear();
            CaptureScrollSequence(ComponentNames[c] + UiStrings.aoJ(), ref scan);
            // Component 5 takes one extra shot of its second sub-page and skips the per-section
            // loop below.
            if (c == 5)
            {
                hub.settingsPageIndex[5] = 1;
                hub.componentScroll[5] = 0;
                CaptureScreenshot(UiStrings.Iv(), ref scan);
                continue;
            }
            for (int page = 0; page < ordinarySections[c].Length; page++)
            {
                hub.foldedSettings.Clear();
                // Every group except the current one is folded, so only one section is expanded in
                // each shot.
                foreach (var group in ordinarySections[c])
                {
                    if (group != ordinarySections[c][page]) hub.foldedSettings.Add(c + UiStrings.jr() + group);
                }
                hub.componentScroll[c] = 0;
                // A render at scroll 0 comes before the scroll is set from componentScrollMax on
                // the next line.
                hub.GetSettingsBitmap();
                // The scroll steps by OpacityHeight per section, capped at the maximum. Page 2
                // scrolls to 2*OpacityHeight unless that is past componentScrollMax.
                hub.componentScroll[c] = Math.Min(page * OpacityHeight, hub.componentScrollMax);
                CaptureScreenshot(ComponentNames[c] + UiStrings.YJ() + pageGroups[c][page], ref scan);
                // One group of component 0 gets an extra shot scrolled to the very bottom.
                if (c == 0 && ordinarySections[c][page] == UiStrings.aOO())
                {
                    hub.componentScroll[c] = hub.componentScrollMax;
                    CaptureScreenshot(UiStrings.aoj(), ref scan);
                }
            }
        }
        // Main, settings closed, stage
        hub.ApplySettingsPage(0);
        hub.foldedSettings.Clear();
        CaptureScrollSequence(UiStrings.aoK(), ref scan);
        hub.componentScroll[0] = 0;
        hub.Active.StageMode = true;
        CaptureScreenshot(UiStrings.aok(), ref scan);
        // Window behind the source menu
        hub.sourcePicker = UiStrings.yq();
        CaptureScreenshot(UiStrings.aoL(), ref scan);
        hub.sourcePicker = UiStrings.Bx();
        hub.ResetWorkspacePickersOnOpen();
        hub.foldedSettings.Clear();
        CaptureScreenshot(UiStrings.aol(), ref scan);
        hub.ApplySettingsPage(1);
        hub.foldedSettings.Clear();
        hub.componentScroll[1] = 0;
        hub.GetSettingsBitmap();
        // First throws if no hit passes HasXULabel. This depends on page 1 having just
        // been rendered above.
        hub.settingsHits.First(DelegateCache.Instance.HasXULabel).Activate(0);
        CaptureScreenshot(UiStrings.aoM(), ref scan);
        // The keyboard layout is switched before the help topics are rendered.
        hub.SetKeyboardLayout(1);
        foreach (var topic in HelpTopics)
        {
            hub.OpenHelpTopic(topic.Id);
            var topicBitmap = hub.RenderHelp();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(topicBitmap));
            // The counter carries on from the screenshots, so help files are numbered after them.
            var topicFile = (++scan.Depth2).ToString(UiStrings.fn()) + UiStrings.aom() + topic.Id + UiStrings.IZ();
            using (var stream = File.Create(Path.Combine(scan.directory, topicFile))) encoder.Save(stream);
            scan.files.Add(topicFile);
        }
        // The index holds four header lines, then every written file name in capture order.
        File.WriteAllLines(Path.Combine(scan.directory, UiStrings.aoN()),
            new[] { UiStrings.aon(), UiStrings.aoO(), UiStrings.aoo(), UiStrings.Bx() }.Concat(scan.files));
        // A second file joins each file's escaped path after a fixed prefix.
        File.WriteAllText(Path.Combine(scan.directory, UiStrings.aoP()), UiStrings.aop() + string.Join(UiStrings.iB(), scan.files.Select(DelegateCache.Instance.BuildEscapedPath)));
        // Always returns 0. Exceptions from rendering or file I/O propagate to the caller.
        return 0;
    }
    private void SelectWindow(HubWindow window)
    {
        // Choosing a different window clears removePending. Re-selecting the same window keeps it.
        if (selected != window) removePending = null;
        selected = window;
        // The layout highlight lasts 1600 ms from now.
        layoutHighlightUntil = clock.Elapsed.TotalMilliseconds + 1600.0;
        nextUi = 0;
    }
    // Maps stage coordinates onto the layout pad
    private Rect ToLayoutRect(double x, double y, double width, double height) => new(layoutMapOrigin.X + x * layoutMapScale, layoutMapOrigin.Y + y * layoutMapScale, Math.Max(6, width * layoutMapScale - 2), Math.Max(6, height * layoutMapScale - 2));

    /// <summary>
    /// Draws the window cards on the layout pad, the dragged card on top of them, and a status line
    /// while a hand drags.
    /// </summary>
    private void DrawLayout(HudPainter ui)
    {
        // Card rectangles are only rebuilt while no card is held
        if (layoutDragged == null)
        {
            // While a card is held, the cached card rectangles and map transform stay frozen, so
            // the pad does not re-fit under the hand.
            layoutCards.Clear();
            Rect bounds = GetWindowsBounds();
            // With empty bounds the pad shows a notice button and returns before pushing a clip,
            // so no PopDrawing is needed.
            if (bounds.IsEmpty)
            {
                ui.DrawButton(UiStrings.alQ(), new Rect(layoutArea.X + 12, layoutArea.Y + 60, Math.Max(1, layoutArea.Width - 24), 40), ShowNotice, false, true, false, true, OpacityPaddingX, true, false, false, false, null);
                return;
            }
            // Fits the stage bounds into the pad with 64 px spare across and 48 px down. Bounds of
            // 4480x1440 in a 600x300 pad give min(536/4480, 252/1440) = min(0.1196, 0.175) =
            // 0.1196.
            double scale = Math.Min((layoutArea.Width - 64) / bounds.Width, (layoutArea.Height - 48) / bounds.Height);
            layoutMapScale = scale;
            // The scaled bounds are centred in the pad, and bounds.X and bounds.Y are subtracted,
            // so the stage's top-left corner lands at the corner of the centred box.
            layoutMapOrigin = new Point(layoutArea.X + (layoutArea.Width - bounds.Width * scale) / 2 - bounds.X * scale,
                layoutArea.Y + (layoutArea.Height - bounds.Height * scale) / 2 - bounds.Y * scale);
            // Cards are keyed by window id. ToLayoutRect trims 2 px off each size for a gap and
            // never goes below 6 px.
            foreach (var window in Active.Windows.Where(IsWindowVisibleInHub)) { var cardBounds = GetWindowDisplayRect(window); layoutCards[window.Id] = ToLayoutRect(cardBounds.X, cardBounds.Y, cardBounds.Width, cardBounds.Height); }
        }
        ui.PushClip(layoutArea);
        foreach (var pair in layoutCards)
        {
            // Windows are looked up by id on every draw, and cards whose window is gone or being
            // dragged are skipped.
            var window = Active.Windows.FirstOrDefault(candidate => candidate.Id == pair.Key);
            if (window == null || window == layoutDragged) continue;
            // The lock icon is drawn only when the card has room for it
            ui.DrawButton(WindowLabel(window), pair.Value, () => SelectWindow(window), selected == window, true, false, true, 12, true, true, false, false, null);
            // The lock icon needs a card wider than 48 and taller than 46, and it sits 30 px in
            // from the right edge.
            if (!window.Locked || pair.Value.Width <= 48 || pair.Value.Height <= 46) continue;
            ui.DrawIcon(UiStrings.Kf(), pair.Value.Right - 30, pair.Value.Top + 5);
        }
        if (layoutDragged is { } dragged)
        {
            // The held card is drawn at its live drag position and size in stage units. If the
            // preview has a box for it, that target is outlined.
            ui.DrawButton(WindowLabel(dragged), ToLayoutRect(layoutPosition.X, layoutPosition.Y, layoutWidth, layoutHeight), () => { }, true, true, false, true, 12, true, true, false, false, null);
            if (layoutCandidate is { } preview && preview.Boxes.TryGetValue(dragged.Id, out var box)) ui.DrawFocusOutline(ToLayoutRect(box.X, box.Y, box.Width, box.Height), true, 1, 2);
        }
        ui.PopDrawing();
        // The status text picks one of three messages: inside the pad and committable, inside but
        // not committable, or outside the pad.
        if (layoutDragHand >= 0 && layoutDragged != null) ui.DrawLabel(layoutInside ? LayoutCanCommit ? UiStrings.aoq() : UiStrings.aoQ() : UiStrings.aoR(), layoutArea.X, layoutArea.Bottom - 20, 12, Palette.Muted, layoutArea.Width, false, true);
    }
    // Picks up the layout card under the pointer, or only selects it when it cannot be moved
    private bool HandleLayoutClick(int hand, PointerHit hit)
    {
        // Returns false, leaving the click to other handlers, unless the pad is visible under the
        // hit and all these hold: not stage mode, settings open, page 0 or 1, and no menu, picker
        // or workspace select open or closing.
        if (!(settingsLayoutVisible && settingsContentViewport.Contains(new Point(hit.Uv.X * SettingsWidth, hit.Uv.Y * SettingsHeight)))
            || Active.StageMode || !settingsOpen || page is not (0 or 1) || workspaceMenu != UiStrings.Bx() || sourcePicker != UiStrings.Bx() || workspaceSelect != UiStrings.Bx() || WorkspaceSelectClosing) return false;
        // UV coordinates are scaled to settings-panel pixels, the same space as layoutArea.
        Point point = new(hit.Uv.X * SettingsWidth, hit.Uv.Y * SettingsHeight);
        if (!layoutArea.Contains(point)) return false;
        var id = layoutCards.FirstOrDefault(candidate => candidate.Value.Contains(point)).Key;
        var window = Active.Windows.FirstOrDefault(candidate => candidate.Id == id);
        if (window == null) return false;
        SelectWindow(window);
        if (Active.StageMode) { EnterStageWithWindow(window); return true; }
        // A locked window is selected and a notice is shown, but no drag starts.
        if (window.Locked) { ShowNotice(UiStrings.aor()); return true; }
        ReleasePress(true);
        layoutDragHand = hand;
        BeginLayoutDrag(window);
        // The grab offset is in stage units. With scale 0.1 and origin (10,20), point (60,70) maps
        // to stage (500,500), and a window at (400,450) gives an offset of (100,50).
        layoutGrabOffset = new((point.X - layoutMapOrigin.X) / layoutMapScale - window.X, (point.Y - layoutMapOrigin.Y) / layoutMapScale - window.Y);
        // layoutLimits is the pad area expressed in stage coordinates. UpdateLayoutDrag clamps the
        // card position against it.
        layoutLimits = new((layoutArea.Left - layoutMapOrigin.X) / layoutMapScale, (layoutArea.Top - layoutMapOrigin.Y) / layoutMapScale, layoutArea.Width / layoutMapScale, layoutArea.Height / layoutMapScale);
        // layoutTick starts the frame clock that UpdateLayoutDrag uses to measure elapsed time for
        // width changes.
        layoutTick = clock.Elapsed.TotalMilliseconds; layoutInside = true; ResetStickGrab(); sizeMagnet.Reset(); nextUi = 0; return true;
    }
    // Ends any card drag without committing it
    private void CancelLayoutDrag()
    {
        // Clearing state only zeroes nextUi when a drag was actually in progress.
        bool wasDragging = layoutDragHand >= 0 || layoutDragged != null;
        // When a hand held the drag, both hands must release before their presses count again.
        if (layoutDragHand >= 0) { waitForRelease[0] = waitForRelease[1] = true; ResetStickGrab(); }
        layoutDragHand = -1; ResetLayoutDrag();
        if (wasDragging) nextUi = 0;
    }
    // Moves the held card with the hand ray; another hand's grip takes the drag over and releasing the trigger commits it
    private void UpdateLayoutDrag(Func<ControllerState, PointerHit> hitTest = null, bool stage = false)
    {
        // Does nothing unless a hand owns the drag.
        int hand = layoutDragHand; if (hand < 0) return;
        var controller = hands[hand];
        // Any of these cancels the drag and makes the hand wait for release. These include a
        // workspace switch since the drag began and the hand losing tracking, binding, aim or
        // input capture.
        if (Active.StageMode || !settingsOpen || page is not (0 or 1) || workspaceMenu != UiStrings.Bx() || sourcePicker != UiStrings.Bx()
            || Active.Id != layoutDragWorkspace
            || !controller.Valid || !controller.Bound || !controller.AimAvailable
            || input is { } interactionInput && !interactionInput.IsCaptured(hand) || controller.Secondary)
        {
            CancelLayoutDrag();
            waitForRelease[hand] = true;
            return;
        }
        // A fresh grip is one that is down now, was up last frame and is not waiting for release.
        // On the dragging hand it always switches to a SettingsWindow drag. On the other hand it does so only
        // when that hand's ray hits a SettingsWindow target.
        for (int candidate = 0; candidate < 2; candidate++)
        {
            var other = hands[candidate];
            if (!other.Valid || !other.Bound || !other.AimAvailable || !other.Grip || previousGrip[candidate] || waitForRelease[candidate]
                || !(stage || input?.IsCaptured(candidate) != false)) continue;
            var action = hitTest == null ? FindHitTarget(other, null) : hitTest(other);
            if (candidate != hand && action?.Kind != UiStrings.SettingsWindow()) continue;
            CancelLayoutDrag();
            waitForRelease[hand] = true;
            BeginDrag(candidate, UiStrings.SettingsWindow(), null);
            return;
        }
        var now = clock.Elapsed.TotalMilliseconds;
        // Elapsed time is clamped to 0–100 ms, so a stalled frame changes the width by at most 100
        // ms worth.
        double elapsed = Math.Clamp(now - layoutTick, 0, 100);
        layoutTick = now;
        float grabSensitivity = ReadScaleStick();
        // While the trigger is held, the stick reading resizes the card.
        if (controller.Trigger) AdjustLayoutWidth(grabSensitivity, elapsed);
        // Project the hand ray onto the settings panel and map the hit back onto the stage
        layoutInside = false; layoutCandidate = null;
        if (settings is { Visible: true } && MatrixMath.TryHitTest(controller.PointerPose, settings.Pose, out var uv, out _))
        {
            // The hit is in panel units with the centre at the origin and y pointing up. It
            // becomes pixels with y pointing down: uv (0, Height/2) maps to (SettingsWidth/2, 0).
            Point point = new((uv.X / settings.Width + 0.5) * SettingsWidth, (0.5 - uv.Y / settings.Height) * SettingsHeight);
            layoutInside = layoutArea.Contains(point) && settingsContentViewport.Contains(point);
            if (layoutInside)
            {
                double mapX = (point.X - layoutMapOrigin.X) / layoutMapScale, mapY = (point.Y - layoutMapOrigin.Y) / layoutMapScale;
                // Clamping keeps the card's left and top edges within half a card of the pad
                // limits. With Left 0, Right 1000 and width 200, x stays between -100 and 900.
                MoveLayoutPreview(Math.Clamp(mapX - layoutGrabOffset.X, layoutLimits.Left - layoutWidth / 2d, layoutLimits.Right - layoutWidth / 2d),
                    Math.Clamp(mapY - layoutGrabOffset.Y, layoutLimits.Top - layoutHeight / 2d, layoutLimits.Bottom - layoutHeight / 2d));
            }
        }
        // While dragging, the highlight is renewed for 1200 ms on every frame.
        layoutHighlightUntil = now + 1200;
        nextUi = 0;
        // Releasing the trigger tries to commit. The drag is then cancelled whether or not the
        // commit took, and the hand must release.
        if (controller.Trigger) return;
        TryCommitLayoutDrag(); CancelLayoutDrag(); waitForRelease[hand] = true;
    }
    // Preset list with its scroll bar and management actions
    private void LayoutPresets(HudPainter ui, Rect area)
    {
        // Content height is workspace count times HandWristToolbarHeight. A scroll track is
        // requested when that height exceeds the area's height minus 64.
        double height = Project.Workspaces.Count * HandWristToolbarHeight;
        var menu = ConfigurationLayout.Compute(area, ui.Metrics, true, height > area.Height - 64);
        // Scroll is clamped to the range 0 to (content height minus visible rows height). With 440
        // px of content in 300 px of rows, the maximum is 140.
        presetScrollPixels = Math.Clamp(presetScrollPixels, 0, Math.Max(0, height - menu.Rows.Height));
        ui.DrawPanel(area);
        ui.DrawItemList(menu.Rows, Project.Workspaces.Select(CreateWorkspaceItem).ToArray(), presetScrollPixels, 44, false, UiStrings.Bx(), false, false);
        ui.DrawMeter(menu.Track, presetScrollPixels, height, menu.Rows.Height, false);
        // The remove button shows its confirming label while the active workspace is pending
        // removal, and it is enabled only when more than one workspace exists.
        bool removing = removeWorkspacePending == Active.Id;
        ui.DrawActionStrip(menu.Actions, [
            new HudPainter.ActionButton2(UiStrings.Np(), UiStrings.alC(), ResetLayout, true, false), new(UiStrings.KA(), UiStrings.aMd(), ResetScrollState, true, false),
            new(UiStrings.ia(), removing ? UiStrings.Uh() : UiStrings.ih(), Remove, Project.Workspaces.Count > 1, removing)]);
        // The stored region, viewport and track let later scroll input use this frame's geometry.
        settingsPresetRegion = new ScrollRegion(menu.Rows, menu.Track, height, presetScrollPixels);
        presetListViewport = menu.Rows;
        presetListTrack = menu.Track;
    }
    private CachedSizer BuildSettingsSections(HudPainter ui)
    {
        // The card state carries the owner and the current window for the callbacks below.
        var card = new CardActionsState { Owner = this };
        var settings = new StackPanel2();
        settings.AddChild(new LabeledField(UiStrings.aoS(), new CustomElement(DelegateCache.Instance.GetControlHeightD, card.DrawHeader), true, 440, 0.45, false, null));
        settings.AddChild(new CustomElement(card.MeasureToolbar, card.DrawLayoutSurface));
        StackPanel2 selection = new();
        card.current = selected;
        var current = card.current;
        // Controls appear only when the selected window still belongs to the active workspace.
        // Otherwise placeholder text is shown.
        if (current != null && Active.Windows.Contains(current))
        {
            selection.AddChild(new Heading(WindowLabel(current), true));
            // A window with no framed source, or with a recorded capture failure, gets status text
            // and actions instead of controls.
            if (FindSourceWithFrame(current) == null || captureFailures.ContainsKey(current.SourceId))
            {
                // No capture: status text plus a retry
                selection.AddChild(new TextBlock2(GetWindowStatusText(current), OpacityPaddingX, false, true));
                selection.AddChild(new ActionGrid([new(UiStrings.vS(), card.ShowCurrentWindow, false, true, false, UiStrings.Bx())], int.MaxValue, true));
                // The extra capture action appears only for the Hidden status.
                if (GetWindowStatusText(current) == UiStrings.Hidden())
                {
                    selection.AddChild(new ActionGrid([new(UiStrings.aos(), card.CaptureStableSource, false, true, false, UiStrings.Bx())], int.MaxValue, true));
                }
            }
            else
            {
                if (!Active.StageMode)
                {
                    var sizeSlider = new SizeSliderClosure { Owner = card };
                    // The size percent is the width divided by GetSwitchDurationFor(current),
                    // times 100. A width of 1.2 against 1.5 gives 80.
                    sizeSlider.percent = current.Width / GetSwitchDurationFor(current) * 100;
                    sizeSlider.size = CreateSliderRow(ui, UiStrings.aoT(), sizeSlider.percent, sizeSlider.ApplySizePercent, 100, 5, UiStrings.Kx());
                    selection.AddChild(new LabeledField(UiStrings.aoT(), new CustomElement(sizeSlider.MeasureSize, sizeSlider.DrawSize), true, 440, 0.45, false, null));
                }
                selection.AddChild(new LabeledField(UiStrings.aiu(), CreateSliderRow(ui, UiStrings.aiu(), current.Opacity * 100, card.SetCurrentOpacity, 100, 5, UiStrings.Kx()), true, 440, 0.45, false, null));
                selection.AddChild(new LabeledField(UiStrings.aot(), ui.CreateToggle(current.Visible, card.ShowVisibilityMenu, UiStrings.aot()), true, 440, 0.45, false, null));
                selection.AddChild(new LabeledField(UiStrings.alA(), ui.CreateToggle(current.Locked, card.DeleteCurrent, UiStrings.alA()), false, 440, 0.45, false, null));
                var tools = new List<ActionItem>();
                if (!Active.StageMode)
                {
                    // The fit action is enabled only for an unlocked window when another window
                    // passes card.IsOtherVisible.
                    tools.Add(new(UiStrings.alp(), FitSelectedWindowAspect, false, !current.Locked && Active.Windows.Any(card.IsOtherVisible), false, UiStrings.Bx()));
                }
                // The second action is disabled while the window is locked.
                tools.Add(new(UiStrings.vS(), card.OpenMoreSettings, false, !current.Locked, false, UiStrings.Bx()));
                selection.AddChild(new ActionGrid(tools, int.MaxValue, true));
                selection.AddChild(new Divider());
            }
        }
        else
        {
            selection.AddChild(new TextBlock2(UiStrings.aoU(), OpacityPaddingX, false, true));
        }
        return new StackPanel2().AddChild(settings).AddChild(selection);
    }
    /// <summary>
    /// Returns -1 while the root navigation is shown, otherwise the current component category.
    /// </summary>
    private int SettingsScrollCategory => settingsRootNavigation ? -1 : ComponentCategory;
}
