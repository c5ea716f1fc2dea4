/*
 * Drives the head-following overlay surfaces for a startup splash, a pointer cursor and system
 * notifications, and builds toolbar slot and context data. UpdateStartupSplash and UpdateNotices
 * run each frame with a time in milliseconds. The splash re-renders its bitmap only when its
 * quantized draw step or the language revision changes. Notifications flow from wristSystemState
 * through seenNotices and pendingNotices into visibleNotices. Each notice surface then gets an
 * entry in noticeAnimations, which UpdateNoticeAnimations eases in and out. The toolbar helpers
 * turn a target key into a ToolbarContext and the slot descriptors that apply to it.
 */
using System.IO;
using System.Numerics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Returns at once in practice mode. It also returns when the splash is neither persisted nor
    /// forced and has never started, so force is what lets a caller begin it without persist.
    /// </summary>
    internal void UpdateStartupSplash(double now, bool force = false)
    {
        if (isPractice || (!persist && !force && startupSplashStartedAt < 0))
        {
            return;
        }
        // Losing head tracking or opening the dashboard resets the ready timer, so the readiness
        // delay starts over. The surface is hidden only while StartupSplashActive is false.
        if (input?.HeadConnected != true || !input.HeadValid || dashboardVisible)
        {
            startupSplashReadySince = -1;
            if (!StartupSplashActive)
            {
                startupSplash?.SetVisible(false);
            }

            return;
        }
        // The head must stay valid for StartupSplashReadyDelayMs in a row before the splash is
        // shown; any interruption restarts the wait at the line above.
        if (!startupSplashShown)
        {
            if (startupSplashReadySince < 0)
            {
                startupSplashReadySince = now;
            }

            if (now - startupSplashReadySince < StartupSplashReadyDelayMs)
            {
                return;
            }

            ShowStartupSplash(now);
        }
        // Covers a finished splash and one whose start time is still unset after the show step.
        if (startupSplashFinished || startupSplashStartedAt < 0)
        {
            startupSplash?.SetVisible(false);
            return;
        }
        // Opening any workspace gesture, settings, help or a dialog records only the first such
        // moment, so the 180 ms departure fade is not restarted on later frames.
        if (gesture.Phase != WorkspacePhase.Hidden || settingsOpen || helpView.Open || dialogView.Open)
        {
            startupSplashDismissAt = startupSplashDismissAt >= 0 ? startupSplashDismissAt : now;
        }
        var elapsed = Math.Max(0, now - startupSplashStartedAt);
        if (elapsed >= StartupSplashTotalDurationMs)
        {
            DismissStartupSplash();
            return;
        }
        var departureAlpha = 1f;
        if (startupSplashDismissAt >= 0)
        {
            var dismissed = Math.Max(0, now - startupSplashDismissAt);
            // Departure fade is linear over 180 ms; for example, 90 ms after dismissal
            // departureAlpha is 0.5.
            if (dismissed >= 180)
            {
                DismissStartupSplash();
                return;
            }
            departureAlpha = 1 - (float)(dismissed / 180);
        }
        // Draw progress is quantized into 33 steps (0–32); halfway through
        // StartupSplashDrawDurationMs gives step 16 and a frame rendered at 0.5. Reduced motion
        // jumps straight to the final frame.
        var drawT = ReducedMotion ? 1 : Math.Clamp(elapsed / StartupSplashDrawDurationMs, 0d, 1d);
        var step = ReducedMotion ? 32 : (int)Math.Round(drawT * 32);
        startupSplash ??= new OverlaySurface(Lib.StartupSplashSurfaceId, FloatingPanelOrder) { Interactive = false };
        // A new bitmap is uploaded only for the first frame, a new step or a changed language
        // revision, which avoids rendering every tick.
        if (startupSplash.Frames == 0 || step != startupSplashStep || startupSplashLanguage != LocalizationManager.Current.Revision)
        {
            startupSplash.UploadBitmap(RenderSplashFrame(step / 32d));
            startupSplashStep = step;
            startupSplashLanguage = LocalizationManager.Current.Revision;
        }
        // Ease-out cubic over 260 ms; at 130 ms appearT is 0.5 and appear is 1 − 0.125 = 0.875.
        var appearT = ReducedMotion ? 1 : (float)Math.Clamp(elapsed / 260, 0d, 1d);
        var appear = 1 - MathF.Pow(1 - appearT, 3);
        // The exit smoothstep starts 1900 ms after the splash begins, and reduced motion does not
        // skip it.
        var exitT = (float)Math.Clamp((elapsed - 1900) / StartupSplashFadeOutDurationMs, 0d, 1d);
        var exit = exitT * exitT * (3 - 2 * exitT);
        var alpha = Math.Clamp(appear * (1 - exit) * departureAlpha, 0f, 1f);
        // Scale grows from 0.92 to 1 while appearing, then to 1.03 while exiting. Lift starts
        // 0.015 below and ends 0.012 above.
        var scale = (0.92f + 0.08f * appear) * (1 + 0.03f * exit);
        var lift = (1 - appear) * -0.015f + exit * 0.012f;
        var pose = startupSplashFollower.Follow(input.Head, now, -0.06f, 0.68f);
        startupSplash.SetPlacement(MatrixMath.Translate(pose, 0, lift, 0), StartupSplashPhysicalWidth * scale, alpha);
        startupSplash.Interactive = false;
        // Nearly transparent frames hide the surface instead of drawing it.
        startupSplash.SetVisible(alpha > 0.005f);
    }
    /// <summary>
    /// Each icon part animates over its own slice of progress, eased with EaseOutCubic: the disc
    /// over 0–.35, the screens from .06 and .14, and the check over .40–.85. This staggers them
    /// within one 0–1 timeline.
    /// </summary>
    internal BitmapSource RenderSplashFrame(double progress)
    {
        var icon = new DiscIconRenderer();
        progress = Math.Clamp(progress, 0, 1);
        var page = new HudPainter(StartupSplashCanvasWidth, StartupSplashCanvasHeight, false, null, false, 2, null, null, UiStrings.Bx(), 0, theme);
        icon.discEase = EaseOutCubic(Normalize(progress, 0, .35)); icon.ringSweep = EaseOutCubic(Normalize(progress, 0, .68)); icon.pulseT = EaseOutCubic(Normalize(progress, .42, .98));
        icon.backScreenT = EaseOutCubic(Normalize(progress, .06, .44)); icon.frontScreenT = EaseOutCubic(Normalize(progress, .14, .52)); icon.dockPillT = EaseOutCubic(Normalize(progress, .30, .68));
        icon.checkT = EaseOutCubic(Normalize(progress, .40, .85));
        var wordmarkAlpha = SmoothStep(Normalize(progress, .38, .88));
        page.DrawWith(icon.Render);
        // The wordmark pill is skipped until its fade passes 1%.
        if (wordmarkAlpha > .01)
        {
            var pill = new PillRenderer();
            var full = LocalizationManager.Translate(ShellTexts.Dashboard);
            // Pill width is text width plus 48, clamped to 180–336, and centred on x = 180; text
            // 100 wide gives 148, which clamps to 180 with the left edge at x = 90.
            var width = Math.Clamp(page.MeasureTextWidth(full, 15, true) + 48, 180d, 336d);
            // The pill rises 6 units into place as it fades in.
            var top = 182 + (1 - wordmarkAlpha) * 6;
            pill.pillRect = new Rect(180 - width * .5, top, width, 32);
            // Opacity pushed here is undone by PopLayer below, so it affects only the pill and its
            // text.
            page.PushOpacity(wordmarkAlpha);
            page.DrawWith(pill.Render);
            page.DrawTextAndMeasure(full, new Rect(pill.pillRect.X + 26, pill.pillRect.Y, pill.pillRect.Width - 36, pill.pillRect.Height), 15, Palette.Text, TextAlignment.Center, false, true, false);
            page.PopLayer();
        }
        return page.RenderBitmap();
    }
    /// <summary>
    /// Angles are in degrees, clockwise from the top, because y uses −cos with a downward screen
    /// axis. There is one segment per 3.5°, at least 8; for example, 0→90° gives ceil(25.7) = 26
    /// segments and 27 points.
    /// </summary>
    private static StreamGeometry BuildArcGeometry(double centerX, double centerY, double radius, double start, double end)
    {
        var geometry = new StreamGeometry();
        var steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(end - start) / 3.5));
        using var context = geometry.Open();
        for (var index = 0; index <= steps; index++)
        {
            var angle = (start + (end - start) * index / steps) * Math.PI / 180;
            var point = new System.Windows.Point(centerX + radius * Math.Sin(angle), centerY - radius * Math.Cos(angle));
            if (index == 0) context.BeginFigure(point, false, false);
            else context.LineTo(point, true, true);
        }
        context.Close();
        // Frozen so the geometry is read-only and can be shared.
        geometry.Freeze();
        return geometry;
    }
    /// <summary>
    /// The first 37% of progress draws the short leg to the corner and the rest draws the long leg.
    /// At progress .685, t is .5 and the end point is (497, 558).
    /// </summary>
    private static StreamGeometry BuildCheckGeometry(double progress)
    {
        var start = new System.Windows.Point(400, 548);
        var corner = new System.Windows.Point(452, 608);
        var finish = new System.Windows.Point(542, 508);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(start, false, false);
            if (progress <= .37)
            {
                var t = progress / .37;
                context.LineTo(new System.Windows.Point(start.X + (corner.X - start.X) * t, start.Y + (corner.Y - start.Y) * t), true, true);
            }
            else
            {
                context.LineTo(corner, true, true);
                var t = (progress - .37) / .63;
                context.LineTo(new System.Windows.Point(corner.X + (finish.X - corner.X) * t, corner.Y + (finish.Y - corner.Y) * t), true, true);
            }
        }
        geometry.Freeze();
        return geometry;
    }
    /// <summary>
    /// The hit UV is mapped to surface-centred coordinates, with UV .5 at 0 and y flipped. The
    /// operating-system cursor image is used only on a desktop surface while a mouse or
    /// desktop-hover hand is active.
    /// </summary>
    private void UpdateCursor(PointerHit mask)
    {
        var drawing = mask.Kind == NativeShell.InteractionSurfaceKind.Desktop && (mouseHand >= 0 || desktopHoverHand >= 0) ? systemCursor.GetCurrentCursor() : null;
        var x = (mask.Uv.X - .5f) * mask.Surface.Width;
        var y = (.5f - mask.Uv.Y) * mask.Surface.Height;
        var width = .012f;
        if (drawing is not null && mask.Window is { } hoveredWindow && FindSourceWithFrame(hoveredWindow) is { } metrics)
        {
            // Uploads only when the cursor pixel object changes by reference, not on every frame.
            if (!ReferenceEquals(cursorPixels, drawing.Pixels))
            {
                cursor.UploadBitmap(drawing.Pixels);
                cursorPixels = drawing.Pixels;
            }
            // Converts source pixels to surface units. The hotspot offset shifts the image so the
            // hotspot, not its centre, lands on the hit point; a 32‑px cursor with hotspot (0,0)
            // moves 16·scale right and down.
            var scale = mask.Surface.Width / metrics.Bounds.Width;
            width = drawing.Pixels.PixelWidth * scale;
            x += (drawing.Pixels.PixelWidth * .5f - drawing.X) * scale;
            y -= (drawing.Pixels.PixelHeight * .5f - drawing.Y) * scale;
            cursorWasSystem = true;
        }
        else if (cursorWasSystem)
        {
            var target = new HudPainter(20, 20, false, null, false, 1, null, null, UiStrings.Bx(), 0, null);
            target.DrawFocusOutline(new Rect(5, 5, 10, 10), false, 1, 2);
            cursor.UploadBitmap(target.RenderBitmap());
            cursorPixels = null;
            cursorWasSystem = false;
        }
        // The 0.002 z offset keeps the cursor just in front of the surface.
        cursor.SetPlacement(MatrixMath.Translate(mask.Surface.Pose, x, y, .002f), width, 1f);
        cursor.SetVisible(true);
    }
    /// <summary>
    /// Draws the hint background frame by default; pass hint false for a bare canvas.
    /// </summary>
    HudPainter CreateCanvas(int width, int height, bool hint = true, System.Windows.Point? origin = null)
    {
        var target = new HudPainter(width, height, false, origin, false, 3, null, null, UiStrings.Bx(), 0, theme);
        if (hint) target.DrawRoundedFrame(HintBackground, theme.Palette.StrongBorder, null);
        return target;
    }
    /// <summary>
    /// Creates the animation entry on first use. The third argument is stored as the width and the
    /// fourth as the slide direction. Snap sets Value to 1, which skips the fade-in.
    /// </summary>
    void SetNoticeAnimation(OverlaySurface id, Matrix4x4 parent, float cursorX, float verticalOffset, bool snap = false)
    {
        if (!noticeAnimations.TryGetValue(id, out var animation))
        {
            noticeAnimations[id] = animation = new NoticeAnimation();
        }
        animation.Wanted = true;
        animation.Pose = parent;
        animation.Width = cursorX;
        animation.Direction = verticalOffset;
        if (snap) animation.Value = 1;
    }
    /// <summary>
    /// Uses the shared notice matrix, scales the width by OperationHintScale and slides with
    /// direction 1, the opposite side from notices, which use −1.
    /// </summary>
    void SetFollowingNoticeAnimation(OverlaySurface id, PoseFollower follower, double now, float cursorX, bool snap = false)
        => SetNoticeAnimation(id, GetNoticeMatrix(now), cursorX * OperationHintScale, 1, snap);
    /// <summary>
    /// Only clears Wanted; the fade-out and hiding happen in UpdateNoticeAnimations. Null or
    /// unregistered surfaces are ignored.
    /// </summary>
    void HideNotice(OverlaySurface id)
    {
        if (id is not null && noticeAnimations.TryGetValue(id, out var animation))
        {
            animation.Wanted = false;
        }
    }
    /// <summary>
    /// True means the surface must yield. Any non-notice surface yields while notifications are
    /// enabled and shown, and barTooltip also yields while the edit-mode hint is wanted.
    /// </summary>
    bool IsNoticeVisible(OverlaySurface id) => input?.HeadValid == true && ((Project.SystemNotificationsEnabled && visibleNotices.Count > 0 && !visibleNotices.Any(notice => ReferenceEquals(notice.Surface, id))) || (ReferenceEquals(id, barTooltip) && editModeHint is not null && noticeAnimations.TryGetValue(editModeHint, out var tweak) && tweak.Wanted));

    /// <summary>
    /// Each frame's delta is in seconds, capped at 0.05 so a stall cannot jump a fade. Value moves
    /// by delta/0.22, so a full fade takes 0.22 s; a 16 ms frame advances it about 0.073.
    /// </summary>
    void UpdateNoticeAnimations(double now)
    {
        foreach (var (id, animation) in noticeAnimations)
        {
            var yielded = IsNoticeVisible(id);
            var delta = (float)Math.Clamp((now - animation.Time) / 1000, 0, .05);
            animation.Time = now;
            if (yielded)
            {
                // Yielding surfaces snap to zero, so they fade in again once allowed.
                animation.Value = 0;
                id.SetVisible(false);
                id.Interactive = false;
                continue;
            }
            animation.Value = ReducedMotion ? animation.Wanted ? 1 : 0 : Math.Clamp(animation.Value + (animation.Wanted ? delta : -delta) / .22f, 0, 1);
            var value = animation.Value;
            // Cubic easing drives the scale from 0.86 to 1, the slide from
            // FloatingPanelGap·Direction to 0, and the opacity.
            var eased = 1 - MathF.Pow(1 - value, 3);
            var scale = .86f + .14f * eased;
            id.SetPlacement(MatrixMath.Translate(animation.Pose, 0, (1 - eased) * FloatingPanelGap * animation.Direction, 0), animation.Width * scale, eased);
            id.SetVisible(value > 0);
            id.Interactive = false;
        }
    }
    /// <summary>
    /// The duration setting in seconds passes through ClampFinite with 3, 60 and 10, then is
    /// converted to milliseconds.
    /// </summary>
    double NoticeDuration => ClampFinite(Project.NotificationDurationSeconds, 3, 60, 10) * 1000;
    Matrix4x4 GetNoticeMatrix(double now) => noticeFollower.Follow(input.Head, now, HintVerticalOffset, OperationHintDistance);
    /// <summary>
    /// Hides the notices but keeps the items and their surfaces so they can resume. Resetting
    /// noticeLastTime makes the next elapsed time zero.
    /// </summary>
    void ResetNotices()
    {
        foreach (var notice in visibleNotices)
        {
            if (notice.Surface is not null)
            {
                notice.Surface.SetVisible(false);
                if (noticeAnimations.TryGetValue(notice.Surface, out var animation))
                {
                    animation.Value = 0;
                    animation.Wanted = false;
                }
            }
        }
        noticeFollower.Reset();
        noticeLastTime = 0;
    }
    /// <summary>
    /// Removal and disposal wait until ProcessNoticeQueue sees the fade reach zero.
    /// </summary>
    void CloseNotice(ExpiringItem notice)
    {
        notice.Closing = true;
        if (notice.Surface is not null)
        {
            HideNotice(notice.Surface);
        }
    }
    /// <summary>
    /// Disposes every surface and empties the lists and animations. seenNotices is kept, so
    /// already-known items are not queued again.
    /// </summary>
    void ClearNotices()
    {
        foreach (var notice in visibleNotices)
        {
            notice.Surface?.Dispose();
        }
        visibleNotices.Clear();
        pendingNotices.Clear();
        noticeAnimations.Clear();
    }
    /// <summary>
    /// The finally block still runs animations and clears the Interactive flags if queue processing
    /// throws.
    /// </summary>
    void UpdateNotices(double now)
    {
        try { ProcessNoticeQueue(now); }
        finally
        {
            UpdateNoticeAnimations(now);
            foreach (var notice in visibleNotices)
            {
                if (notice.Surface is not null) notice.Surface.Interactive = false;
            }
            if (editModeHint is not null) editModeHint.Interactive = false;
            if (barTooltip is not null) barTooltip.Interactive = false;
        }
    }
    void ProcessNoticeQueue(double now)
    {
        // Disabling notifications disposes everything and drops the baseline, so re-enabling
        // re-baselines instead of replaying existing notifications.
        if (!Project.SystemNotificationsEnabled)
        {
            foreach (var notice in visibleNotices)
            {
                if (notice.Surface is { } surface)
                {
                    noticeAnimations.Remove(surface);
                    surface.Dispose();
                }
            }
            visibleNotices.Clear();
            pendingNotices.Clear();
            seenNotices.Clear();
            noticeBaseline = false;
            noticeRevision = -1;
            noticeLastTime = 0;
            return;
        }
        var notifications = wristSystemState.Notifications;
        // Re-scans only when the native list is ready and its revision differs from the last one
        // processed.
        if (notifications.Status == NativeShellStatuses.Ready && noticeRevision != wristSystemState.Revision)
        {
            var ids = notifications.Items.Select(static item => item.Id).ToHashSet();
            // The first ready snapshot only marks items as seen, so notifications present at that
            // point are never shown.
            if (!noticeBaseline)
            {
                foreach (var item in notifications.Items) seenNotices[item.Id] = item;
                noticeBaseline = true;
            }
            else
            {
                // Items are taken in creation order and queued when new or unequal to their stored
                // copy. The queue is capped at 30, but dropped items are still marked seen.
                foreach (var item in notifications.Items.OrderBy(static item => item.Created))
                {
                    if (!seenNotices.TryGetValue(item.Id, out var previous) || previous != item)
                    {
                        if (pendingNotices.Count < 30) pendingNotices.Enqueue(item);
                    }
                    seenNotices[item.Id] = item;
                }
            }
            // Forgets ids that have left the list, so an id that reappears counts as new; the keys
            // are copied before removal.
            foreach (var id in seenNotices.Keys.Where(id => !ids.Contains(id)).ToArray()) seenNotices.Remove(id);
            noticeRevision = wristSystemState.Revision;
        }
        // Checked after the scan, so seen state keeps updating while the head is invalid.
        if (input?.HeadValid != true)
        {
            ResetNotices();
            return;
        }
        // Elapsed is capped at 100 ms per frame and is zero on the first frame after a reset.
        var elapsed = noticeLastTime > 0 ? Math.Clamp(now - noticeLastTime, 0, 100) : 0;
        noticeLastTime = now;
        // The front notice is captured before closing items are removed, since only it counts down
        // this frame.
        var current = visibleNotices.FirstOrDefault();
        foreach (var notice in visibleNotices.ToArray())
        {
            if (notice.Closing)
            {
                // A closing notice is removed once it has no surface, no animation entry, or has
                // faded to zero.
                if (notice.Surface is null || !noticeAnimations.TryGetValue(notice.Surface, out var animation) || animation.Value <= 0)
                {
                    if (notice.Surface is not null)
                    {
                        noticeAnimations.Remove(notice.Surface);
                        notice.Surface.Dispose();
                    }
                    visibleNotices.Remove(notice);
                }
                continue;
            }
            // Only the front notice loses time, and only while fully shown; a 10 s duration runs
            // out after 10 s of full visibility.
            if (!ReferenceEquals(notice, current) || notice.Surface is not { } surface || !noticeAnimations.TryGetValue(surface, out var shown) || shown.Value < 1) continue;
            notice.Remaining -= elapsed;
            if (notice.Remaining <= 0) CloseNotice(notice);
        }
        // At most three entries are visible, counting closing ones that are still fading.
        while (visibleNotices.Count < 3 && pendingNotices.TryDequeue(out var item))
        {
            visibleNotices.Add(new(item, NoticeDuration));
        }
        var spacing = .4f * OperationHintScale;
        var parent = GetNoticeMatrix(now);
        var moving = 0;
        var drawn = false;
        for (var index = 0; index < visibleNotices.Count; index++)
        {
            var notice = visibleNotices[index];
            if (notice.Closing) continue;
            // The stack offset comes from the list index, which counts closing entries:
            // 0.012·OperationHintScale per place.
            var target = index * .012f * OperationHintScale;
            // New notices start at their target. When a target changes, the move starts from the
            // current position, and each notice moving in the same frame starts 75 ms after the
            // previous one.
            if (!notice.Placed)
            {
                notice.Position = notice.From = notice.Target = target;
                notice.Placed = true;
            }
            else if (Math.Abs(target - notice.Target) > .0001)
            {
                notice.From = notice.Position;
                notice.Target = target;
                notice.MoveAt = now + moving++ * 75;
            }
            // Smoothstep over 260 ms.
            var moveT = ReducedMotion ? 1 : (float)Math.Clamp((now - notice.MoveAt) / 260, 0d, 1d);
            notice.Position = notice.From + (notice.Target - notice.From) * moveT * moveT * (3 - 2 * moveT);
            // At most one bitmap is rendered per frame. A notice without a surface waits for a
            // later frame rather than appearing blank.
            if (notice.Surface is null && drawn) continue;
            // An incrementing sequence makes each surface id unique.
            notice.Surface ??= new(Lib.SystemNoticeSurfaceId + ++noticeSurfaceSequence, ActiveHintSortOrder) { Interactive = false };
            notice.Surface.SetSortOrder(ActiveHintSortOrder);
            // A repaint happens when the language, the item, the background, the theme or the
            // front/back status changes.
            var key = HashCode.Combine(LocalizationManager.Current.Revision, notice.Item, HintBackground, theme, index > 0);
            if ((!notice.Painted || key != notice.PaintKey) && !drawn)
            {
                drawn = true;
                notice.Surface.UploadBitmap(RenderNotice(notice, index > 0));
                notice.PaintKey = key;
                notice.Painted = true;
            }
            // Each place back pushes the card 0.004·scale deeper and 3.5% narrower; index 2 is
            // 0.4·scale·0.93 wide.
            SetNoticeAnimation(notice.Surface, MatrixMath.Translate(parent, 0, notice.Position, -index * .004f * OperationHintScale), spacing * (1 - index * .035f), -1);
        }
    }
    /// <summary>
    /// When fresh is true only the frame is drawn, with no text. Body null characters are replaced
    /// with spaces.
    /// </summary>
    BitmapSource RenderNotice(ExpiringItem notice, bool fresh)
    {
        var item = notice.Item;
        var page = CreateCanvas(NoticeWidth, NoticeHeight);
        if (!fresh)
        {
            page.DrawLabel(item.Source, 14, 8, 12, Palette.Muted, 280, true, true);
            page.DrawSingleLineText(item.Created.LocalDateTime.ToString("HH:mm"), new Rect(304, 8, 82, 20), 12, Palette.Muted, true);
            page.DrawLabel(item.Title, 14, 31, 17, null, 370, true, true);
            page.DrawWrappedText(item.Body.Replace("\0", " "), 14, 61, 370, OpacityPaddingX, true, 61);
        }
        return page.RenderBitmap();
    }
    static string JoinEntryLabels(IEnumerable<ToolbarItem> items) => string.Join(", ", items.Select(DelegateCache.Instance.BuildEntryKey));
    /// <summary>
    /// A new array is built on every access. The detach button applies to all three owners but only
    /// in CollapsibleInformation mode.
    /// </summary>
    internal static ToolbarSlotDescriptor[] ToolbarSlots =>
    [
        new(Slot.Dashboard, [Slot.Dashboard], [ToolbarVisibility.AllVisible, ToolbarVisibility.CollapsibleInformation]),
        new(Slot.GlobalTopToolbar, [Slot.GlobalTopToolbar], [ToolbarVisibility.AllVisible, ToolbarVisibility.CollapsibleInformation]),
        new(Slot.GlobalBottomToolbar, [Slot.GlobalBottomToolbar], [ToolbarVisibility.AllVisible, ToolbarVisibility.CollapsibleInformation]),
        new(Slot.WidgetDetachButton, [Slot.Dashboard, Slot.GlobalTopToolbar, Slot.GlobalBottomToolbar], [ToolbarVisibility.CollapsibleInformation]),
        new(Slot.WidgetConfigurationButton,[Slot.GlobalBottomToolbar],[ToolbarVisibility.AllVisible, ToolbarVisibility.CollapsibleInformation]),
    ];
    /// <summary>
    /// Detach and configuration slots are kept only for custom widgets.
    /// </summary>
    internal ToolbarSlotDescriptor[] GetToolbarSlots(string target)
    {
        var context = CreateToolbarContext(target);
        var custom = ResolvePanel(target) is WidgetView { Definition.Kind: var kind } && kind == WidgetKinds.Custom;
        return ToolbarSlots.Where(slot => custom || slot.Id != Slot.WidgetDetachButton && slot.Id != Slot.WidgetConfigurationButton).ToArray();
    }
    ToolbarContext CreateToolbarContext(string target, string slot = null)
    {
        var widget = ResolvePanel(target) as WidgetView;
        // Dashboard keeps its own kind, widget keys map to the bottom toolbar and all other
        // targets map to the top toolbar.
        var kind = target == Slot.Dashboard ? Slot.Dashboard : (IsWidgetKey(target) ? Slot.GlobalBottomToolbar : Slot.GlobalTopToolbar);
        var targetId = target;
        Dictionary<string, string> visibility = new(StringComparer.Ordinal);
        var definition = widget?.Definition;
        // Extension widgets with a matching instance add view, extension and formatted instance-id
        // keys for visibility rules.
        if (definition is not null && definition.Kind == WidgetKinds.Extension && extensionSnapshot.Management.Instances.FirstOrDefault(item => item.Id == definition.Id) is { } instance)
        {
            visibility[ToolbarVisibilityKeys.ExtensionView] = definition.ExtensionViewId ?? instance.TypeId;
            visibility[ToolbarVisibilityKeys.Extension] = instance.ExtensionId;
            visibility[ToolbarVisibilityKeys.Instance] = FormatGuid(instance.Id, UiStrings.VU());
        }
        // Dashboard is collapsible when the hand workspace is compact; other targets are
        // collapsible when attached to a hand panel.
        var collapsible = target == Slot.Dashboard ? HandWorkspaceCompact : FindHandPanel(target) is not null;
        return new(new HostTarget(kind, targetId, Active.Id), slot ?? kind, collapsible ? ToolbarVisibility.CollapsibleInformation : ToolbarVisibility.AllVisible, visibility);
    }
    static string GetToolbarOwnerId(ToolbarContext context) => context.Owner.Kind == Slot.Dashboard ? Slot.Dashboard : context.Owner.Id;
    ToolbarUserConfiguration FindUserToolbarConfiguration(ToolbarContext context)
    {
        // Matches stored settings by slot and owner id and copies the entries into override
        // records; null means no user configuration.
        var stored = Active.ToolbarConfigurations.FirstOrDefault(item => item.Slot == context.Slot && item.OwnerId == GetToolbarOwnerId(context));
        return stored is null ? null : new(context.Slot, context.Owner.Id, stored.Entries.Select(static entry => new ToolbarEntryOverride(entry.Id, entry.Hidden, entry.Order, entry.Placement)).ToArray(), stored.EnabledContributions.ToArray()) { DisabledContributions = stored.DisabledContributions.ToArray() };
    }
    /// <summary>
    /// Only live extensions whose state is "ready" contribute, and a missing toolbar list counts as
    /// empty.
    /// </summary>
    RegisteredToolbar[] GetRegisteredToolbars() => extensionSnapshot.Live.Where(static live => live.State == "ready").SelectMany(static live => (live.Package.Manifest.Contributes.Toolbars ?? []).Select(toolbar => new RegisteredToolbar(live.Package.Manifest.Id, toolbar))).ToArray();
    ToolbarEntry CreateToolbarEntry(ToolbarItem hint, string resource, ToolbarContext context = null)
    {
        context ??= CreateToolbarContext(Slot.Dashboard);
        var id = hint.EntryId.Length > 0 && hint.EntryId != UiStrings.Bx() ? hint.EntryId : hint.SettingId;
        // Falls back to the setting id when the entry id is empty or Bx(), the host's "none"; an
        // entry with neither cannot be addressed.
        if (string.IsNullOrEmpty(id)) throw new InvalidDataException(ShellTexts.ToolbarEntryIdMissing);
        // The time entry's default icon resource is swapped for the Activity icon.
        if (id == ToolbarEntryIds.Time && resource == ShellTexts.IconResource) resource = MitaFen.ExtensionContracts.Icons.Activity;
        var (command, target, argument) = BuildHostCommand(context, hint, id);
        // A symbol icon reference is attached only when the hint names an icon.
        return new ToolbarEntry(id, command, resource, target, argument, hint.Icon.Length > 0 ? new IconReference(MitaFen.ExtensionContracts.ResourceTypes.Symbol, hint.Icon) : null, null, hint.ExposeWhenSelected);
    }
}
