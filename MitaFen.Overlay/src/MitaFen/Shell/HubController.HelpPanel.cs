/*
 * Renders the help window and the dialog window offscreen, and handles their scrolling and pointer
 * input. The help window shows either a welcome page or a chaptered topic menu beside a body pane.
 * Animate runs every frame for each learning window: it hides windows that are closed, creates
 * surfaces lazily and calls PaintSurface. PaintSurface compares a signature and, when it has
 * changed, starts an asynchronous render by temporarily replacing HudPainter.DeferScene. AwaitJob
 * later uploads the finished image, and only then does it publish the new hit list and scroll
 * regions. A new press is rejected, and an active drag is cancelled, unless PublicationCurrent
 * holds; bumping Generation on open, close or topic change makes the published content stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Panels;
using MitaFen.Core;
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Lays out either the welcome page or the current topic into a fresh painter and records the
    /// scroll regions and hit list on the view. PaintSurface keeps these as pending and restores
    /// the published ones afterwards.
    /// </summary>
    BitmapSource RenderHelp()
    {
        var view = helpView;
        var r = BuildRenderContext(LeftKey, view.LayoutWidth, view.LayoutHeight);
        // Regions are rebuilt from empty so only the scroll areas laid out in this pass exist,
        // each added by RenderHostSection.
        view.Regions = new();
        if (welcomePanelOpen)
        {
            // On the welcome page the dialog's close action opens the current help topic instead
            // of closing the window.
            var box = r.BuildDialogPanel(GetWelcomeTitle(), () => OpenHelpTopic(helpTopic), LocalizationManager.Lookup(L.Close), false, false, null, null).Content;
            // The footer labels are chosen differently when the current language code is ZhHans.
            bool chinese = LocalizationManager.Current.Code == L.ZhHans;
            CachedSizer footer = new ActionGrid([
                new(chinese ? L.WelcomeLearnPractice : LocalizationManager.Lookup(L.WelcomeLearn), ExitPractice, false, true, true, Constants.None),
                new(chinese ? L.WelcomeStart : LocalizationManager.Lookup(L.WelcomeStart2), ShowDefaultHelp, true, true, true, Constants.None),
            ], int.MaxValue, false);
            // The footer is 36 narrower than the box and sits at its bottom. For example, with box
            // width 600, bottom 800 and footer height 60, the footer is 564 wide at y 740.
            double footerW = Math.Max(1, box.Width - 36), footerH = footer.GetSize(r, footerW), footerY = box.Bottom - footerH;
            r.DrawFadeDivider(box.X, footerY - r.Metrics.Gap / 2, footerW);
            footer.ArrangeItem(r, new(box.X, footerY, footerW, footerH));
            // The content area shrinks by the footer height plus one gap so the scroll area ends
            // above the divider.
            box.Height = Math.Max(0, box.Height - footerH - r.Metrics.Gap);
            if (box.Width > 0 && box.Height > 0)
            {
                // The viewport is narrowed by a small gap plus the scrollbar width so the bar
                // placed by HostViewport fits on its right.
                double scrollReserve = r.Metrics.SmallGap + r.Metrics.ScrollbarWidth;
                Rect viewport = new(box.X, box.Y, Math.Max(1, box.Width - scrollReserve), box.Height);
                RenderHostSection(r, view, BuildSettingsPanel(r), viewport, HostViewport(r, viewport));
            }
            ApplyRenderState(r, LeftKey, view);
            view.Hits = r.Hits;
            return r.RenderBitmap();
        }
        var reel = r.BuildDialogPanel(LocalizationManager.Lookup(L.HelpTitle), () => CloseWindow(LeftKey), LocalizationManager.Lookup(L.Close), false, false, null, null).Content;
        // An unknown topic id falls back to index 0, so the selection, step badge and navigation
        // stay in range.
        int topic = Array.FindIndex(HelpTopics, value => value.Id == helpTopic);
        if (topic < 0) topic = 0;
        // Previous and Next are enabled only when topic-1 or topic+1 exists, which keeps the
        // indexing inside the lambdas in bounds.
        CachedSizer navigation = new ActionGrid([
            new(L.Previous, () => OpenHelpTopic(HelpTopics[topic - 1].Id), false, topic > 0, false, Constants.None),
            new(L.Next, () => OpenHelpTopic(HelpTopics[topic + 1].Id), false, topic < HelpTopics.Length - 1, false, Constants.None),
        ], int.MaxValue, false);
        double navWidth = Math.Max(1, reel.Width - 36), navHeight = navigation.GetSize(r, navWidth), navY = reel.Bottom - navHeight;
        r.DrawFadeDivider(reel.X, navY - r.Metrics.Gap / 2, navWidth);
        navigation.ArrangeItem(r, new(reel.X, navY, navWidth, navHeight));
        reel.Height = Math.Max(0, reel.Height - navHeight - r.Metrics.Gap);
        if (reel.Width > 0 && reel.Height > 0)
        {
            // Reels up to 520 wide give the menu 32% clamped to 130..160; for example, 400 gives
            // 128, which becomes 130. Wider reels use 28% clamped to 160..220; for example, 1000
            // gives 280, which becomes 220.
            double menuWidth = reel.Width <= 520 ? Math.Clamp(reel.Width * 0.32, 130, 160) : Math.Clamp(reel.Width * 0.28, 160, 220);
            double gap = HelpGap, scrollReserve = r.Metrics.SmallGap + r.Metrics.ScrollbarWidth;
            Rect menuScroll = new(reel.X, reel.Y, Math.Max(1, menuWidth - scrollReserve), reel.Height);
            // The body starts after the menu plus HelpGap and also leaves room for its own
            // scrollbar.
            Rect bodyScroll = new(reel.X + menuWidth + gap, reel.Y, Math.Max(1, reel.Width - menuWidth - gap - scrollReserve), reel.Height);
            r.DrawSection(menuScroll, false);
            var menuStack = new StackPanel2 { Gap = r.Metrics.SmallGap };
            // GroupBy keeps chapters in order of first appearance and topics in source order, so
            // each chapter heading is followed by its own topics.
            foreach (var topicGroup in HelpTopics.GroupBy(t => t.Chapter))
            {
                string chapterTitle = LocalizationManager.Lookup(L.HelpChapterPrefix + topicGroup.Key);
                menuStack.AddChild(new CustomElement(
                    (painter, width) => painter.MeasureTextHeight(chapterTitle, width, HelpBodySize, false),
                    (painter, bounds) => painter.DrawText(chapterTitle, bounds, HelpBodySize, false, false)));
                var items = topicGroup.Select(topicDefinition => new HudPainter.MenuItem(
                    LocalizationManager.Lookup(L.HelpTopicPrefix + topicDefinition.Id), () => OpenHelpTopic(topicDefinition.Id),
                    topicDefinition.Id == helpTopic, Constants.None, true, false, null)).ToArray();
                // Every row is at least 44 high; the list element's height is the item count times
                // this row height.
                double rowHeight = Math.Max(44, r.MeasureTextHeight(L.HelpMenuSample, menuScroll.Width, 14, false) + 16);
                menuStack.AddChild(new CustomElement(
                    (_, _) => items.Length * rowHeight,
                    (painter, bounds) => painter.DrawItemList(bounds, items, 0, rowHeight, false, Constants.None, false, false)));
            }
            // The menu uses scroll region key 1 and the body uses key 0. OpenHelpTopic resets only
            // key 0, so the menu keeps its scroll position across topic changes.
            RenderHostSection(r, view, menuStack, menuScroll, HostViewport(r, menuScroll), 1);
            var selected = HelpTopics[topic];
            var body = new StackPanel2 { Gap = r.Metrics.Gap };
            string topicTitle = LocalizationManager.Lookup(L.HelpTopicPrefix + selected.Id + L.HelpTopicTitleSuffix);
            // For the third of twelve topics this is 3, the separator, then 12, drawn
            // right-aligned on the title line.
            string stepBadge = $"{topic + 1}{L.HelpStepSeparator}{HelpTopics.Length}";
            body.AddChild(new CustomElement(
                (painter, width) => painter.MeasureTextHeight(topicTitle, width, 24, false),
                (painter, bounds) =>
                {
                    painter.DrawText(topicTitle, bounds, 24, false, false);
                    painter.DrawTextInRect(stepBadge, bounds, HelpBodySize, Constants.None, TextAlignment.Right, false, false);
                }));
            // The tutorial topic shows the onboarding page and three illustrated rows; subtitles
            // are added only for ZhHans.
            if (selected.Id == TutorialTopicId)
            {
                body.AddChild(BuildOnboardingPage());
                bool chinese = LocalizationManager.Current.Code == L.ZhHans;
                body.AddChild(new IconLabel(LocalizationManager.Lookup(L.HelpIllustrationLearn), [L.HelpWorkspaceLearnLeft, L.HelpWorkspaceLearnRight]));
                if (chinese)
                    body.AddChild(new TextLayer(L.HelpWorkspaceLearnSubtitle, 16, TextAlignment.Left));
                body.AddChild(new IconLabel(LocalizationManager.Lookup(L.HelpIllustrationWindow), [L.HelpWorkspaceWindow1, L.HelpWorkspaceWindow2]));
                if (chinese)
                    body.AddChild(new TextLayer(L.HelpWorkspaceWindowSubtitle, 16, TextAlignment.Left));
                body.AddChild(new IconLabel(LocalizationManager.Lookup(L.HelpIllustrationApps), [L.HelpWorkspaceApps]));
                if (chinese)
                    body.AddChild(new TextLayer(L.HelpWorkspaceAppsSubtitle, 16, TextAlignment.Left));
            }
            else
            {
                body.AddChild(new TextLayer(LocalizationManager.Lookup(L.HelpDescriptionPrefix + selected.Id), HelpBodySize, TextAlignment.Left));
                string illustrationKind = selected.Id;
                // The illustration is half as tall as the available width and picks its icon by
                // topic id.
                body.AddChild(new CustomElement((_, width) => width * 0.5, (painter, bounds) => painter.DrawNamedIcon(illustrationKind, bounds)));
            }
            RenderHostSection(r, view, body, bodyScroll, HostViewport(r, bodyScroll));
        }
        ApplyRenderState(r, LeftKey, view);
        view.Hits = r.Hits;
        return r.RenderBitmap();
    }

    /// <summary>
    /// Ends the current press if the scroll drag, the button press or the slider surface belongs to
    /// this window key.
    /// </summary>
    void ResetSlider(string key)
    {
        if (learningScroll?.Key == key || buttonPress?.Kind == key || sliderSurface != null && surfaces(key)?.Surface == sliderSurface) ReleasePress(true);
    }

    /// <summary>
    /// Keys without a laid-out region are ignored. Offsets are clamped to 0..Max, so with Max 300 a
    /// value of -20 becomes 0 and 450 becomes 300; the view is then marked for repaint.
    /// </summary>
    void SetScrollOffset(HelpView item, int key, double offset)
    {
        if (!item.Regions.TryGetValue(key, out var region)) return;
        item.Offsets[key] = Math.Clamp(offset, 0, region.Max); item.Dirty = true;
    }

    /// <summary>
    /// Returns true when the input was consumed. An active scroll drag is handled first; otherwise
    /// a new hit may start stick scrolling, a track press or a button press.
    /// </summary>
    bool HostInteract(int hand, ControllerState h, PointerHit? hit, double now)
    {
        if (learningScroll is { } drag)
        {
            if (drag.Hand != hand) return false;
            var view = surfaces(drag.Key)!;
            // The drag is cancelled when grip is held, another drag is running, or the window is
            // closed, regenerated, stale or hidden. Input is still consumed unless grip is held.
            if (!(!h.Grip && dragHand < 0 && view.Open && view.Generation == drag.Generation && PublicationCurrent(drag.Key, view) && view.Surface?.Visible == true))
            {
                ReleasePress(true);
                return !h.Grip;
            }
            // On trigger release, a press that never turned into a pan and is still over its
            // button activates the control found at that button's location, after the press is
            // released.
            if (!h.Trigger)
            {
                var pressed = !drag.Panning && hit?.Kind == drag.Key && drag.Button?.Bounds.Contains(new Point(hit.Uv.X * view.LayoutWidth, hit.Uv.Y * view.LayoutHeight)) == true ? drag.Button : null;
                var released = pressed == null ? null : view.Hits.FirstOrDefault(d => d.Bounds.Contains(pressed.Bounds.Location));
                ReleasePress(true);
                released?.Activate(0f);
                return true;
            }
            if (view.Regions.TryGetValue(drag.Region, out var region) && MatrixMath.TryHitTest(h.PointerPose, view.Surface!.Pose, out var localPoint, out _))
            {
                // Maps surface-local Y to layout pixels with the top edge at 0: a local Y of
                // +Height/2 gives 0, and -Height/2 gives LayoutHeight.
                double pointerY = (.5 - localPoint.Y / view.Surface.Height) * view.LayoutHeight;
                if (Math.Abs(pointerY - drag.PointerY) > 8) drag.Panning = true; // tolerate tracking/render jitter
                // A thumb drag maps the pointer through the region. A pan moves content against
                // the pointer, so raising the pointer 50 pixels increases the offset by 50.
                if (drag.Thumb || drag.Panning)
                    SetScrollOffset(view, drag.Region, drag.Thumb ? region.OffsetForThumb(pointerY, drag.Grab) : drag.Start + drag.PointerY - pointerY);
            }
            return true;
        }
        if (hit == null) return false;
        var view2 = surfaces(hit.Kind);
        if (view2 == null || !view2.Open || h.Grip || dragHand >= 0 || pointer.Busy || !PublicationCurrent(hit.Kind, view2)) return false;
        var point = new Point(hit.Uv.X * view2.LayoutWidth, hit.Uv.Y * view2.LayoutHeight);
        // When several regions hold the point in their viewport or track, the highest region key
        // wins. With no match the default entry has a null Value, which is rejected below.
        var entry = view2.Regions.OrderByDescending(r => r.Key).FirstOrDefault(r => r.Value.Viewport.Contains(point) || r.Value.Track.Contains(point));
        var region2 = entry.Value;
        // Regions with nothing to scroll (Max ≤ 0) do not capture input.
        if (region2 == null || region2.Max <= 0) return false;
        if (!h.Trigger)
        {
            // dt is the time since the hand's last sample: 16 on the first sample, otherwise
            // clamped to 0..100. The time is stored before the dead-zone test so pauses are
            // measured correctly.
            double dt = learningStickTime[hand] < 0 ? 16
                : Math.Clamp(now - learningStickTime[hand], 0, 100);
            learningStickTime[hand] = now;
            if (Math.Abs(h.Scroll) < .3) return false;
            // For example, with Scroll 1.0 and dt 16 the offset falls by 9.6. Stick values under
            // 0.3 are ignored.
            SetScrollOffset(view2, entry.Key, view2.Offsets.GetValueOrDefault(entry.Key) - h.Scroll * dt * .6);
            return true;
        }
        // Only the rising edge of the trigger starts a press; a held trigger does not restart one.
        if (previousTrigger[hand]) return false;
        var thumb = region2.Track;
        var pressedTrack = thumb.Contains(point);
        var pressedControl = view2.Hits.FirstOrDefault(d => d.Bounds.Contains(point));
        // Continuous controls are left to other input handling.
        if (pressedControl?.Continuous == true) return false;
        if (!pointer.TryAcquire(hand, null)) return false;
        // Records the starting pointer Y, offset and thumb grab point. A track press starts as a
        // pan and moves the thumb at once; any other press remembers the control so it can be
        // activated on release.
        learningScroll = new(hit.Kind, hand, view2.Generation, entry.Key, pressedTrack, point.Y,
            view2.Offsets.GetValueOrDefault(entry.Key), region2.ThumbOffsetAt(point.Y), pressedTrack ? null : pressedControl) { Panning = pressedTrack };
        if (pressedTrack) SetScrollOffset(view2, entry.Key, region2.OffsetForThumb(point.Y, learningScroll.Grab));
        return true;
    }

    /// <summary>
    /// Any change to the generation, layout size, localization revision, theme or, for the help
    /// window, the topic or welcome flag changes this string and makes the published content stale.
    /// </summary>
    string ContentDescriptor(string key, HelpView item) => $"{key}:{item.Generation}:{item.LayoutWidth}:{item.LayoutHeight}:{LocalizationManager.Current.Revision}:{JsonSerializer.Serialize(theme)}:{(key == LeftKey ? $"{helpTopic}:{welcomePanelOpen}" : Constants.None)}";

    bool PublicationCurrent(string key, HelpView item) => item.PublishedContent == ContentDescriptor(key, item);

    /// <summary>
    /// Adds the scroll offsets, the hovered control bounds, the hovered track and the press state
    /// to the content descriptor, so hover or scroll changes trigger a repaint.
    /// </summary>
    string Signature(string key, HelpView item)
    {
        var point = new Point(hoverUv.X * item.LayoutWidth, hoverUv.Y * item.LayoutHeight);
        var pressed = hoverKind == key ? item.Hits.FirstOrDefault(d => d.Bounds.Contains(point))?.Bounds : null;
        var hovered = hoverKind == key ? item.Regions.Values.FirstOrDefault(r => r.Track.Contains(point))?.Track : null;
        return $"{ContentDescriptor(key, item)}|{string.Join(';', item.Offsets.OrderBy(k => k.Key))}|{pressed}|{hovered}|{hoverPressed}";
    }

    /// <summary>
    /// Does not block: it returns while the job is missing or still running. An image is uploaded
    /// and its hits and regions published only when apply is set and the pending descriptor still
    /// matches. Every other outcome clears Painted so the next PaintSurface renders again.
    /// </summary>
    void AwaitJob(string key, HelpView item, bool apply)
    {
        var job = item.Job; if (job == null || !job.IsCompleted) return; item.Job = null;
        if (job.IsCompletedSuccessfully)
        {
            try
            {
                if (apply)
                {
                    var pending = item.Pending;
                    if (pending != null && pending.Content == ContentDescriptor(key, item))
                    {
                        if (item.Surface.UploadUiUpdate(job.Result)) { item.Hits = pending.Hits; item.Regions = pending.Regions; item.PublishedContent = pending.Content; SyncDockedPanels(key); }
                        else item.Painted = Constants.None;
                    }
                    else item.Painted = Constants.None;
                }
                else item.Painted = Constants.None;
            }
            finally { StaRenderer.Execute(job.Result); }
        }
        else { item.Painted = Constants.None; if (job.IsFaulted) log(Constants.RenderFailedPrefix + job.Exception?.GetBaseException().Message); }
        // Pending is cleared on every completed job, including failed ones.
        item.Pending = null;
    }

    /// <summary>
    /// Allows one render job per surface at a time. It skips work when the surface is not dirty,
    /// has shown at least one frame and its signature matches the last painted one.
    /// </summary>
    void PaintSurface(string key, HelpView item)
    {
        AwaitJob(key, item, true);
        if (item.Job != null) return;
        string signature = Signature(key, item);
        if (!item.Dirty && item.Surface.Frames > 0 && signature == item.Painted) return;
        var hits = item.Hits; var regions = item.Regions;
        var build = HudPainter.DeferScene; string contentDescriptor = ContentDescriptor(key, item);
        // While the render call runs, scenes are queued on the surface's own StaRenderer instead
        // of being drawn inline. Returning null means the bitmap from RenderHelp or RenderDialog
        // is not used here.
        HudPainter.DeferScene = scene =>
        {
            item.Job = (item.Raster ??= new StaRenderer()).RenderScene(key, scene, item.Surface.UiVersion, false);
            return null;
        };
        try
        {
            if (key == DialogKey) RenderDialog(); else RenderHelp();
            // The new hits and regions wait in Pending while the finally block restores the
            // published ones, so input keeps matching what is on screen until AwaitJob uploads.
            item.Pending = new(contentDescriptor, item.Hits, item.Regions); item.Painted = Signature(key, item); item.Dirty = false;
        }
        finally { HudPainter.DeferScene = build; item.Hits = hits; item.Regions = regions; }
    }

    void Animate(double now)
    {
        foreach (string key in LearningWindowKeys)
        {
            var item = surfaces(key)!;
            if (key == DialogKey && item.Open) MeasureDialog();
            // Closed windows, or any window while head tracking is invalid, drain their job
            // without applying it and hide the surface and toolbar.
            if (!item.Open || input?.HeadValid != true) { AwaitJob(key, item, false); item.Surface?.SetVisible(false); HideToolbar(item); continue; }
            item.Surface ??= new OverlaySurface(key, PanelOrderFor(key));
            if (!PublicationCurrent(key, item)) ResetSlider(key);
            PaintSurface(key, item);
            UpdateSurfaceState(key, item.Surface, true, now);
            // The surface accepts interaction only while its published content is current.
            item.Surface.Interactive &= PublicationCurrent(key, item);
        }
    }

    void DeactivateSurfaces()
    {
        // Jobs still running have their results passed to StaRenderer.Execute when they finish.
        foreach (var item in new[] { helpView, dialogView }) { item.Open = false; item.Raster?.Dispose(); item.Job?.ContinueWith(task => StaRenderer.Execute(task.Result), TaskScheduler.Default); item.Job = null; item.Surface?.Dispose(); }
    }

    static bool Learning(string key) => Array.IndexOf(LearningWindowKeys, key) >= 0;
    static Dictionary<string, DockPanelState> LearningLayout(Dictionary<string, DockPanelState> source) => source.Where(item => Learning(item.Key)).ToDictionary(item => item.Key, item => item.Value);

    HelpView? surfaces(string key) => key == LeftKey ? helpView : key == DialogKey ? dialogView : null;

    /// <summary>
    /// Throws for an unknown id. It resets the body scroll to 0 and bumps the generation, which
    /// stales the published content and cancels drags on it.
    /// </summary>
    void OpenHelpTopic(string id)
    {
        if (HelpTopics.All(t => t.Id != id)) throw new ArgumentOutOfRangeException(nameof(id));
        ResetSlider(LeftKey);
        welcomePanelOpen = false;
        helpTopic = id;
        helpView.Offsets[0] = 0;
        helpView.Generation++;
        helpView.Dirty = true;
    }

    /// <summary>
    /// An already open window is only invalidated for repaint; a closed one is opened and placed
    /// through ShowWindow.
    /// </summary>
    internal void ShowWelcome()
    {
        ResetSlider(LeftKey);
        welcomePanelOpen = true;
        helpView.Offsets[0] = 0;
        if (!helpView.Open) ShowWindow(LeftKey, helpView, 0f);
        else { helpView.Generation++; helpView.Dirty = true; nextUi = 0; }
        helpShownThisSession = true;
    }

    /// <summary>
    /// When connected and not in practice, this hands off to StartPractice with the given id or the
    /// current topic; otherwise the window is opened locally.
    /// </summary>
    void ShowHelp(string? id = null, bool welcome = false)
    {
        if (!isPractice && connected) StartPractice(id ?? helpTopic, welcome);
        else { if (id != null) OpenHelpTopic(id); welcomePanelOpen = welcome; ShowWindow(LeftKey, helpView, 0f); helpShownThisSession = true; }
    }

    void MarkTutorialCompleted()
    {
        // Returns early once completed, sets both the seen and completed flags, and saves only
        // when persist is set.
        if (Project.GuidedTutorialCompleted) return; Project.GuidedTutorialSeen = Project.GuidedTutorialCompleted = true; if (persist) TrySaveProject();
    }

    /// <summary>
    /// Ends drags and resizes on this key before reopening. Placement happens only with a valid
    /// head pose, and its size is the layout size times the pixel scale.
    /// </summary>
    void ShowWindow(string key, HelpView item, float depth)
    {
        ResetSlider(key); if (dragHand >= 0 && dragKind == key) FinishDrag();
        if (windowResize?.Key == key) ReleasePress(true);
        item.Open = item.Visible = true; item.Generation++; item.Dirty = true;
        if (input?.HeadValid == true)
        {
            var head = PlaceInFront(input.Head, depth, key == DialogKey ? 0 : -0.06f, key == DialogKey ? FloatingPanelDistance : 1.05f);
            float scale = GetPixelScale(key, item);
            item.Pose = PlaceDockedPanels(key, head, item.LayoutWidth * scale, item.LayoutHeight * scale, key != DialogKey);
        }
        item.Idle.Reset(); nextUi = 0;
    }

    void CloseWindow(string key)
    {
        // Closing the help window during practice sets practiceExit. The window's hits and regions
        // are cleared and both hands are flagged to wait for release.
        var item = surfaces(key); if (item == null) return; if (isPractice && key == LeftKey) practiceExit = true; ResetSlider(key);
        if (dragHand >= 0 && dragKind == key) FinishDrag();
        if (windowResize?.Key == key) ReleasePress(true);
        item.Open = false; item.Generation++; item.Hits.Clear(); item.Regions.Clear(); item.Surface?.SetVisible(false);
        HideToolbar(item); ClearOpacityTarget(key);
        if (floatingForeground == key) SetFloatingForeground(Constants.None);
        waitForRelease[0] = waitForRelease[1] = true;
    }

    /// <summary>
    /// Shows the tutorial once all ready conditions have held for 500 without a break; any break
    /// resets the timer. For example, ready from 1000 onward shows it at the first call where now
    /// is at least 1500.
    /// </summary>
    void PromptFirstRunHelp(double now)
    {
        if (!persist || helpShownThisSession || Project.GuidedTutorialCompleted) return;
        bool ready = input?.HeadValid == true && hands.All(h => !h.Grip && !h.Trigger) &&
            gesture.Phase != WorkspacePhase.Preview && !settingsOpen && !pointer.Busy && dragHand < 0;
        if (!ready)
        {
            helpReadySince = -1;
            return;
        }
        if (helpReadySince < 0) helpReadySince = now;
        if (now - helpReadySince < 500) return;
        ShowHelp(TutorialTopicId, true);
        helpReadySince = -1;
    }

    static Rect HostViewport(HudPainter r, Rect contentArea) => r.GetScrollbarRect(contentArea, 14);

    /// <summary>
    /// Lays out a scroll area under this key, then stores the region's offset back and keeps the
    /// region for hit testing.
    /// </summary>
    static void RenderHostSection(
        HudPainter r, HelpView view, CachedSizer content, Rect viewport, Rect overflowViewport,
        int key = 0)
    {
        var region = r.RenderScrollArea(
            Layer.ContentScrollKeyPrefix + key, content, viewport, overflowViewport,
            view.Offsets.GetValueOrDefault(key), true, 1);
        view.Offsets[key] = region.Offset; view.Regions[key] = region;
    }

    bool HostInteractionTransactionBusy => IsHostInteractionBusy(false);
    /// <summary>
    /// Busy when any drag, layout drag or resize is active, a practice runtime exists, or the
    /// preview phase is running. A busy pointer counts too, unless allowButtonPress is set and a
    /// button press holds it.
    /// </summary>
    bool IsHostInteractionBusy(bool allowButtonPress) => !(dragHand < 0 && layoutDragHand < 0 && windowResize == null && (!pointer.Busy || allowButtonPress && buttonPress != null) &&
        gesture.Phase != WorkspacePhase.Preview) || practiceRuntime != null;
    bool HostInteractionBusy => HostInteractionTransactionBusy || StageMoving;
}
