/*
 * Draws the wrist clock panel, the wrist date strip, a seven-segment clock face, a reveal ring and
 * an input notice into frozen bitmaps, and holds some of HubController's per-frame input and
 * settings logic. The wrist renderers each build a HudPainter, draw on it, then keep its Hits so
 * later hit tests match what was drawn. The clock renderers share clockMotion: they fill it on
 * first use and then cross-fade or slide between its Previous and Current text by its progress.
 * ProcessInputCapture asks HandEngaged about each hand and turns captureLatch changes into
 * input.SetCaptured calls, ending presses and drags on hands that are let go. The modifier methods
 * keep keyboardModifierLatches, modifierPresses, keyboardModifiers and nativeModifiers in step,
 * sending key down or up so the desktop's modifier state matches the overlay's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;

namespace MitaFen.Shell;
internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Paints the wrist panel and records its hit targets in wristHits, so it must run before any
    /// hit test against the new image. The order of drawing matters: frame, clock text under an
    /// opacity layer, then date text and header buttons at full opacity.
    /// </summary>
    internal BitmapSource BuildWristClockImage()
    {
        int width = WristUiWidth;
        int height = WristUiHeight;
        // Hover arrives as UV in 0..1 and is scaled to panel pixels, so a UV of (0.5, 0.5) lands
        // at the panel centre. It is null unless the wrist panel is the hovered UI.
        Point? hoverPoint = hoverKind == UiKind.WristPanel
            ? new Point(hoverUv.X * WristUiWidth, hoverUv.Y * WristUiHeight)
            : null;
        var background = new HudPainter(
            width,
            height,
            false,
            hoverPoint,
            hoverPressed,
            2,
            null,
            interfaceMotion,
            MotionStyle.ReducedMotion,
            FrameTime,
            theme);
        int watchTop = WristWatchTop;
        background.DrawRoundedFrame(
            WristPanelBackground,
            theme.Palette.StrongBorder,
            new Rect(1, watchTop + 1, WristUiWidth - 2, Math.Max(2, WristWatchBodyHeight - 2)));
        // clockMotion starts empty, so the first paint seeds it with the current time; after that,
        // other code advances it.
        if (clockMotion.Current.Length == 0)
        {
            clockMotion.Update(
                DateTime.Now,
                FrameTime,
                true,
                Project.Clock12Hour,
                ReducedMotion);
        }
        double clockTransition = clockMotion.Progress(FrameTime);
        // Counts as animating only while the text has changed and progress is still below 1, so a
        // settled clock draws at full opacity.
        bool clockAnimating = clockMotion.Previous != clockMotion.Current && clockTransition < 1;
        background.PushOpacity(
            clockAnimating
                ? 0.4 + 0.6 * Math.Abs(clockTransition * 2 - 1)
                : 1);

        // The date column sits 104 px in from the right edge; the clock gets the space to its
        // left, minus a 6 px gap, but never less than 120 px wide.
        double dateX = WristUiWidth - 104;
        Rect clockBounds = new(
            WristPageBounds.Left,
            watchTop + OpacityPaddingX,
            Math.Max(120, dateX - WristPageBounds.Left - 6),
            80);
        // Shows the old text for the first half of a transition and the new text after it. The
        // measured rectangle is reused to line up the date and buttons with the clock's real
        // glyphs.
        Rect clockText = background.DrawTextAndMeasure(
            clockAnimating && clockTransition < .5
                ? clockMotion.Previous
                : clockMotion.Current,
            clockBounds,
            68,
            Palette.Attention,
            TextAlignment.Center,
            false,
            true,
            false);
        // Ends the opacity layer pushed above, so the date and buttons are not faded with the
        // clock.
        background.PopLayer();
        background.DrawTextAndMeasure(
            FormatClockText(),
            new Rect(dateX - 12, clockText.Top, 92, 24),
            15, null, TextAlignment.Center,
            true,
            true,
            false);
        // Buttons sit 25.5 px above the clock text's bottom, rounded to a whole pixel; Math.Round
        // rounds halves to even, so a bottom of 100 gives 74.5 and then 74.
        DrawHeaderButtons(background, dateX, Math.Round(clockText.Bottom - 25.5));
        // Hit targets are built on the same painter before its Hits are read, so the stored list
        // includes the buttons just drawn.
        BuildHitTargets(background);
        wristHits = background.Hits;
        return background.RenderBitmap();
    }
    /// <summary>
    /// Scale multiplies both the pixel size and the DPI, so the image keeps its logical size but
    /// gains detail: 460×126 at scale 2 becomes 920×252 pixels at 192 DPI.
    /// </summary>
    private static BitmapSource RenderToBitmap(int width, int height,
        Action<DrawingContext> paint,
        int scale = 1)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen()) paint(context);
        var bitmap = new RenderTargetBitmap(
            width * scale, height * scale,
            96 * scale, 96 * scale,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, which WPF requires before it can be used from a
        // thread other than the one that made it.
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Uses the caller's elapsed time, not FrameTime, both to seed clockMotion when it is empty and
    /// to measure transition progress.
    /// </summary>
    internal BitmapSource RenderClockImage(double elapsed)
    {
        if (clockMotion.Current.Length == 0)
        {
            clockMotion.Update(
                DateTime.Now,
                elapsed,
                true,
                Project.Clock12Hour,
                ReducedMotion);
        }
        return RenderClockFace(
            clockMotion.Current,
            clockMotion.Previous,
            clockMotion.Progress(elapsed));
    }

    /// <summary>
    /// Draws each character in a fixed cell, and a changed character slides: the old glyph moves up
    /// 44 px while the new one rises from 44 px below into place.
    /// </summary>
    private static BitmapSource RenderClockFace(
        string text,
        string previous,
        double transition)
    {
        return RenderToBitmap(460, 126, paint: context =>
        {
            const double glyphWidth = 45;
            const double gap = 7;
            // The longer of the two strings sets the cell count, so a character present in only
            // one of them still slides, paired with '\0', which draws nothing.
            int length = Math.Max(previous.Length, text.Length);
            // Centres the row of cells in the 460 px width; for "12:34", length 5 gives (460 − 225
            // − 28) / 2 = 103.5 as the first cell's x.
            double start = (460 - length * glyphWidth - (length - 1) * gap) / 2;
            for (int i = 0; i < length; i++)
            {
                char character = i < text.Length ? text[i] : '\0';
                char old = i < previous.Length ? previous[i] : '\0';
                double x = start + i * (glyphWidth + gap);
                if (old != character)
                {
                    // At transition 0.25 the old glyph sits at y = −11 and the new one at y = 33;
                    // at 1 the old one is 44 px up and the new one rests at 0.
                    DrawDigitSegments(context, old, x, -44 * transition);
                    DrawDigitSegments(context, character, x,
                        44 * (1 - transition));
                }
                else DrawDigitSegments(context, character, x, 0);
            }
        }, 2);
    }

    /// <summary>
    /// Builds seven closed, filled polygons in a 60×100 box: top, upper right, lower right, bottom,
    /// lower left, upper left and middle, in that index order, which the bit masks in
    /// DrawDigitSegments rely on.
    /// </summary>
    private static Geometry[] ClockSegmentGeometries() => Array.ConvertAll(
        new[]
        {
            new[] { new Point(0, 0), new Point(60, 0),
                new Point(46, 14), new Point(14, 14) },
            new[] { new Point(60, 0), new Point(60, 50),
                new Point(53, 50), new Point(46, 43), new Point(46, 14) },
            new[] { new Point(60, 50), new Point(60, 100),
                new Point(46, 86), new Point(46, 57), new Point(53, 50) },
            new[] { new Point(14, 86), new Point(46, 86),
                new Point(60, 100), new Point(0, 100) },
            new[] { new Point(0, 50), new Point(7, 50), new Point(14, 57),
                new Point(14, 86), new Point(0, 100) },
            new[] { new Point(0, 0), new Point(14, 14), new Point(14, 43),
                new Point(7, 50), new Point(0, 50) },
            new[] { new Point(14, 43), new Point(46, 43),
                new Point(53, 50), new Point(46, 57), new Point(14, 57),
                new Point(7, 50) }
        }, points =>
        {
            var pathGeometry = new StreamGeometry();
            using (var context = pathGeometry.Open())
            {
                // The first point opens a filled, closed figure and each later point adds a
                // stroked straight edge, so the last edge back to the start is implied.
                context.BeginFigure(points[0], true, true);
                for (int i = 1; i < points.Length; i++)
                    context.LineTo(points[i], true, false);
            }
            // Frozen so the clock's worker thread can draw the segments the static setup built.
            pathGeometry.Freeze();
            return (Geometry)pathGeometry;
        });
    /// <summary>
    /// Draws one character at (x, y) under a translation that must be popped on every exit path;
    /// the colon and non-digit branches pop before returning early.
    /// </summary>
    private static void DrawDigitSegments(DrawingContext context, char character,
        double x, double y)
    {
        var transform = new TranslateTransform(x, y);
        context.PushTransform(transform);
        if (character == ':')
        {
            // A colon is two 8×8 rounded dots at x 23, centred near a third and two thirds of the
            // 100 px glyph height.
            foreach (double dotY in new[] { 29.0, 71 })
                context.DrawRoundedRectangle(
                    HudPainter.CreateBrush(WidgetTextColor.Separator), null,
                    new Rect(23, dotY, 8, 8), 2, 2);
            context.Pop();
            return;
        }
        // Any other character, including the '\0' padding from RenderClockFace, draws nothing.
        if (!char.IsAsciiDigit(character)) { context.Pop(); return; }
        // Bit i of a digit's mask turns on segment i; for example 1 is 0b0000110, which lights
        // only segments 1 and 2, the right-hand side.
        int[] masks = [0b0111111, 0b0000110, 0b1011011, 0b1001111,
            0b1100110, 0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111];
        for (int segmentIndex = 0; segmentIndex < 7; segmentIndex++)
        {
            Geometry segment = ClockSegments[segmentIndex];
            if ((masks[character - '0'] & (1 << segmentIndex)) == 0) continue;
            context.DrawGeometry(Brushes.White, null, segment);
        }
        context.Pop();
    }

    /// <summary>
    /// Paints the standalone date strip, with a soft text shadow in place of a panel frame, and
    /// stores its hits in wristDateHits for later hit testing.
    /// </summary>
    internal BitmapSource RenderWristDateImage()
    {
        int width = WristDateUiWidth;
        int height = WristDateUiHeight;
        Point? hoverPoint = hoverKind == UiKind.WristDate
            ? new Point(hoverUv.X * 152f,
                hoverUv.Y * 112f)
            : null;
        var result = new HudPainter(
            width,
            height,
            false,
            hoverPoint,
            hoverPressed,
            2,
            null,
            interfaceMotion,
            MotionStyle.ReducedMotion,
            FrameTime,
            theme);
        // Set before drawing so the date label is drawn with the shadow.
        result.SoftTextShadow = true;
        result.DrawTextAndMeasure(FormatClockText(), new Rect(30, 32, 92, 24), 15,
            WidgetTextColor.Bright, TextAlignment.Center,
            true, true, false);
        DrawHeaderButtons(result, 42, 54);
        wristDateHits = result.Hits;
        return result.RenderBitmap();
    }

    /// <summary>
    /// reveal runs from 0 to 1: the outer ring shrinks from a radius of 242 to 190 while every
    /// stroke thickens from zero width, so at 0 only the text shows.
    /// </summary>
    internal BitmapSource RenderRevealImage(double reveal = 1)
    {
        return RenderToBitmap(500, 500, context =>
        {
            var blue = WidgetTextColor.LowerBodyGuide;
            double ring = 190 + (1 - reveal) * 52;
            context.DrawEllipse(null,
                new Pen(HudPainter.CreateBrush(WidgetTextColor.LowerBodyGuide), 7 * reveal),
                new Point(250, 250), ring, ring);
            context.DrawEllipse(null,
                new Pen(HudPainter.CreateBrush(blue), 13 * reveal), new Point(250, 250),
                150, 150);
            // The second 150 px ring is drawn over the first with the same brush but a thinner
            // pen.
            context.DrawEllipse(null,
                new Pen(HudPainter.CreateBrush(blue), 8 * reveal), new Point(250, 250),
                150, 150);
            var text = new FormattedText("打开全身工作区", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei UI"), 42,
                HudPainter.CreateBrush(blue), VisualPixelsPerDip);
            // Centres the label horizontally on x = 250 and vertically on y = 270, a little below
            // the ring centre.
            context.DrawText(text,
                new Point(250 - text.Width / 2, 270 - text.Height / 2));
        });
    }

    /// <summary>
    /// Runs once per project: it folds each old size factor into that widget's layout size, clears
    /// the factors and sets the flag so a later call returns at once.
    /// </summary>
    private void MigrateWidgetSizes()
    {
        if (Project.WidgetSizingMigrated) return;
        foreach (var old in Project.WidgetSizes)
        {
            // A widget with no saved layout starts from the default WidgetWidth × WidgetHeight
            // before scaling.
            var layout = Project.WidgetLayouts.GetValueOrDefault(old.Key) ??
                new WidgetLayoutSize(WidgetWidth, WidgetHeight);
            // Scaled sizes are clamped to 298..1084 × 238..714; a 400×300 layout with factor 1.5
            // becomes 600×450, while factor 3 gives 1200×900, clamped to 1084×714.
            Project.WidgetLayouts[old.Key] = new(
                (int)Math.Clamp(Math.Round(layout.Width * old.Value), 298, 1084),
                (int)Math.Clamp(Math.Round(layout.Height * old.Value), 238, 714));
        }
        Project.WidgetSizes.Clear();
        Project.WidgetSizingMigrated = true;
    }
    private void SetInterfaceFontScalePercent(double percent)
    {
        // Takes a percentage, so 110 becomes 1.1; 150 becomes 1.5 and is then clamped to 1.25 in
        // ApplyInterfaceFontScale.
        ApplyInterfaceFontScale(percent / 100);
    }

    /// <summary>
    /// Stores the clamped scale, then marks every cached text surface as stale so all of them
    /// repaint at the new size.
    /// </summary>
    private void ApplyInterfaceFontScale(double scale)
    {
        Project.InterfaceFontScale = Math.Clamp(scale, 0.8, 1.25);
        foreach (var view in widgetViews.Values)
        {
            view.Dirty = true;
            // Bumping Generation as well as setting Dirty lets code that caches by generation see
            // the change; NoteText is cleared so it is built again.
            view.Generation++;
            view.NoteText = null;
        }
        widgetMenuView.Generation++;
        widgetMenuDirty = true;
        sourcePaintAt = 0;
        wristPainted = false;
        // An empty paint key never matches a stored key, so the date strip is painted again.
        wristDatePaintKey = string.Empty;
        helpView.Dirty = true;
        ClearHintCache();
    }
    /// <summary>
    /// Gives the content target of the last clicked desktop window, but only if that window is
    /// still one of the active content windows, is visible and is not in touch mode; otherwise
    /// null.
    /// </summary>
    private string? AutoKeyboardContent
    {
        get
        {
            var window = lastDesktopClick?.Window;
            return window != null && Active.ContentWindows.ContainsKey(window.Id) &&
                IsWindowIdVisible(window.Id) && !IsWindowTouchMode(window)
                ? WindowTarget.Content(window.Id)
                : null;
        }
    }
    /// <summary>
    /// Called with the current time each frame; it decides between keeping the keyboard,
    /// idle-hiding it and acting on the auto-keyboard state machine, in that order of priority.
    /// </summary>
    private void UpdateAutoKeyboard(double now)
    {
        // While a keyboard target resolves as visible, the keyboard counts as in use, so its idle
        // timer is reset and focus probing is turned off.
        if (ResolveVisibleTarget(UiKind.Keyboard).Length > 0)
        {
            keyboardIdle.MarkActivity(now);
            if (focusMonitor != null) focusMonitor.Enabled = false;
            return;
        }

        string? autoTarget = AutoKeyboardContent;
        // Auto-popup is wanted only when it is enabled, desktop input is on and not in touch mode,
        // not editing, and either the workspace is shown and not idle-hidden or a clicked content
        // window can take the keyboard.
        bool preferredDesktop = Project.KeyboardAutoPopup && !desktopInput.TouchMode &&
            Project.DesktopInputEnabled &&
            ((gesture.Phase == WorkspacePhase.Visible && !idle.Hidden) || autoTarget != null) &&
            !edit;
        // The focus monitor is created only when it is wanted and persist or AutoKeyboardProbe is
        // set; once made, it is kept and only turned on or off.
        if ((persist || AutoKeyboardProbe) && preferredDesktop && focusMonitor == null)
            focusMonitor = new(AutoKeyboardProbe);
        // Any of these keeps the keyboard from idle-hiding: local text editing, keyboard focus, an
        // active drag or press, a held key, or a trigger pulled while hovering the keyboard.
        bool keepOpen = LocalTextEditing || KeyboardFocused || dragHand >= 0 || pointer.Busy ||
            heldKey != null || (hoverKind == UiKind.Keyboard && (hands[0].Trigger || hands[1].Trigger));
        // An idle hide ends the frame, so the auto-keyboard machine does not reopen the keyboard
        // in the same frame.
        if (keyboardIdle.HasIdled(now,
            Project.KeyboardAutoHideEnabled && !desktopInput.TouchMode, keyboardOpen, keepOpen,
            Project.KeyboardHideSeconds))
        {
            HideKeyboard();
            return;
        }
        if (focusMonitor == null) return;
        focusMonitor.Enabled = preferredDesktop;
        var focus = focusMonitor.Latest;
        // A focus sample older than 1200 ms is treated as unknown (null) rather than as a stale
        // yes or no.
        bool? editable = Environment.TickCount64 - focus.Time <= 1200 ? focus.Editable : null;
        bool otherModality = KeyboardFocused || dragHand >= 0 || pointer.Busy || renameWorkspace != null ||
            keyboardForDesktop || hands[0].Trigger || hands[1].Trigger ||
            hands[0].Grip || hands[1].Grip;
        var action = autoKeyboard.Advance(now,
            focus.Identity, editable, preferredDesktop, otherModality, keyboardOpen);
        if (action == AutoKeyboardAction.Show)
        {
            ShowKeyboard(true);
            if (autoTarget != null) PlaceKeyboardAt(autoTarget);
        }
        else if (action == AutoKeyboardAction.Hide)
        {
            // A Hide from the state machine closes the keyboard only when auto-hide is enabled;
            // otherwise the keyboard stays open.
            if (Project.KeyboardAutoHideEnabled)
                CloseKeyboard(false);
        }
    }
    /// <summary>
    /// Empty when there is no input or override works; otherwise the same admin-rights warning that
    /// ProcessInputCapture logs.
    /// </summary>
    string IHeadsetSession.InputWarning => input == null || input.OverrideAvailable
        ? string.Empty
        : "系统控制器覆盖不可用：请以管理员权限启动程序";

    /// <summary>
    /// Counts are read on each access; with no GPU capture, the stream count and byte total are 0.
    /// </summary>
    object IHeadsetSession.MemoryResources
    {
        get
        {
            int windowCount = windows.Count;
            int gpuStreams = gpuCapture?.Streams.Count() ?? 0;
            long gpuBytes = gpuCapture?.Streams.Sum(item => item.Bytes) ?? 0;
            return new
            {
                Window = windowCount,
                GpuStream = gpuStreams,
                GpuBytes = gpuBytes,
                Workspace = Project.Workspaces.Count,
                Desktop = Project.Workspaces.Sum(item => item.Windows.Count),
                settingsOpen = settingsOpen,
                keyboardOpen = keyboardOpen,
                gesture = gesture.Phase.ToString()
            };
        }
    }
    /// <summary>
    /// Builds a fresh anonymous object on each read. Names, paths and the failure text from
    /// external sources go through DiagnosticsLogger.Sanitize, and dragKind is empty unless a hand
    /// is dragging.
    /// </summary>
    object IHeadsetSession.DiagnosticSnapshot => new
    {
        connected = Connected,
        HeadsetHz,
        capturedFrames = CapturedFrames,
        submittedFrames = SubmittedFrames,
        state = gesture.Phase.ToString(),
        gpu = gpuCapture?.Diagnostics,
        dashboardVisible,
        idleHidden = idle.Hidden,
        idleOpacity = idle.Opacity,
        frameVisible = frame?.Visible,
        frames = frame?.Frames,
        panelProgress = projection.Progress,
        overrideAvailable = input?.OverrideAvailable,
        headConnected = input?.HeadConnected,
        headValid = input?.HeadValid,
        cursorHands = hands.Select(BuildInputSnapshot).ToArray(),
        helpOpen = helpView.Open,
        helpTopic = helpTopic,
        dragKind = dragHand >= 0 ? dragKind : string.Empty,
        dragHand,
        hoverKind,
        settingsOpen,
        windows = Active.Windows.Count,
        activeBinding = new
        {
            workspace = Active.Id,
            name = Active.Name,
            stage = Active.StageMode,
            single = Project.SingleHandMode,
            desktopInput = Project.DesktopInputEnabled,
            touch = Project.DesktopTouchMode,
            compact = HandWorkspaceCompact,
            visible = HandWorkspaceVisible,
            scale = Math.Round(Active.Scale, 3)
        },
        toolbar = new
        {
            edge = Active.ToolbarEdge.ToString(),
            alignment = Active.ToolbarAlignment.ToString(),
            along = Math.Round(Active.ToolbarAlong, 3),
            free = Active.ToolbarFree,
            autoHide = Active.AutoHideToolbar,
            visible = WorkspaceBarVisible,
            window = activeWindowToolbar
        },
        handPanels = Active.HandPanels.Select(item => new
        {
            target = item.Key.ToString(),
            workspace = item.Value.Target,
            item.Value.Collapsed,
            position = Math.Round(item.Value.WristGap, 3),
            trigger = item.Value.RevealInView,
            independent = item.Value.Mounts.ContainsKey(item.Key)
        }).ToArray(),
        practice = new
        {
            running = practiceRuntime != null,
            awaiting = isPractice,
            step = (practiceRuntime ?? this).FirstPendingStepIndex(),
            completed = (practiceRuntime ?? this).PracticeCompletedStepCount,
            welcomeOpen = welcomePanelOpen,
            completedTutorial = Project.GuidedTutorialCompleted,
            seen = Project.GuidedTutorialSeen,
            hint = practiceHintPaint,
            secondaryHint = practiceSecondaryHintPaint
        },
        uacDesktop = uacDesktop is null ? null : new
        {
            active = uacDesktop.Active,
            blocked = uacDesktop.Blocked,
            ready = uacDesktop.Ready,
            failure = DiagnosticsLogger.Sanitize(uacDesktop.LastFailure ?? string.Empty),
            requestMs = Math.Round(uacDesktop.LastRequestMilliseconds, 2)
        },
        wrist = new
        {
            visible = wrist?.Visible ?? false,
            rightHand = Project.Wrist.RightHand,
            locked = Project.Wrist.Locked,
            size = Math.Round(Project.Wrist.Size, 3),
            level = Project.WristVisibilityLevel,
            mediaEnabled = Project.WristMediaEnabled,
            notificationsEnabled = Project.SystemNotificationsEnabled,
            mediaDiagnostic = wristSystem?.Snapshot.Media.Message ?? string.Empty,
            notificationDiagnostic = wristSystem?.Snapshot.Notifications.Status ?? string.Empty
        },
        widgets = new
        {
            notes = widgetViews.Where(item => item.Value.NoteText != null)
                .Select(item => item.Value.NoteText!).ToArray(),
            positions = widgetViews.Where(item => item.Value.Surface != null)
                .ToDictionary(item => item.Key, item => item.Value.Surface!.Pose.Translation.ToString())
        },
        captures = gpuCapture?.Streams.Select(item => new
        {
            title = DiagnosticsLogger.Sanitize(item.Source.Name ?? string.Empty),
            sourceWindow = DiagnosticsLogger.Sanitize(item.Source.ApplicationPath ?? string.Empty),
            attached = item.Available,
            fps = Math.Round(item.TargetHz, 1),
            objectsPerSecond = Math.Round(item.DisplayHz, 1),
            item.DroppedFrames,
            item.Timeouts,
            geometry = item.CaptureGeometryStatus,
            item.CaptureWidth,
            item.CaptureHeight
        }).ToArray()
    };
    /// <summary>
    /// Paints the notice with a fixed 680×156 size and no hover or motion; the uac flag chooses
    /// between the two titles and bodies.
    /// </summary>
    private BitmapSource RenderInputNoticeImage()
    {
        int width = 680;
        int height = 156;
        var image = new HudPainter(
            width,
            height,
            false,
            null,
            false,
            2,
            null,
            null,
            string.Empty,
            0,
            theme);
        image.DrawRoundedFrame(HintBackground, theme.Palette.StrongBorder, null);
        image.DrawLabel(inputNoticeUac ? "当前用户需要管理员权限" : "手套 UI 暂时无响应", 20, 16, 22, null, 0, false, true);
        // Each body is split on '\n' so any line breaks are drawn as separate labels, 27 px apart
        // below OpacityHeight.
        var lines = (inputNoticeUac
            ? "VR Desktop Hub 没有管理员权限，因此无法覆盖手套输入。请从系统开始菜单或快捷方式重新启动程序。"
            : "检测到普通窗口采集仍在工作，Quest 控制器输入也正常。手套 UI 通常是管理员权限窗口：首次打开后会请求 Windows 批准，完成后保持采集会话即可继续操作。"
            ).Split('\n');
        for (int i = 0; i < lines.Length; i++)
            image.DrawLabel(
                lines[i].Trim(), 20, OpacityHeight + i * 27, 17,
                null, 640, false, true);
        return image.RenderBitmap();
    }
    /// <summary>
    /// Shows the notice only when input exists, the head pose is valid, and either override is
    /// unavailable or the UAC desktop is blocked and not ready; otherwise it hides the notice and
    /// resets its follower.
    /// </summary>
    private void UpdateInputAvailabilityNotice()
    {
        bool uacBlocked = uacDesktop?.Blocked == true && uacDesktop.Ready != true;
        if (input == null || input.OverrideAvailable && !uacBlocked || !input.HeadValid)
        {
            inputAvailabilityNotice?.SetVisible(false);
            inputNoticeFollower.Reset();
            return;
        }
        // Made lazily on first need and not interactive, so it cannot take pointer hits.
        inputAvailabilityNotice ??= new("输入提示", FloatingPanelOrder)
        {
            Interactive = false
        };
        // Re-renders only when nothing has been uploaded yet, the language revision changed, or
        // the UAC state flipped, not every frame.
        if (inputAvailabilityNotice.Frames == 0 ||
            inputNoticeLanguage != LocalizationManager.Current.Revision ||
            inputNoticeUac != uacBlocked)
        {
            inputNoticeUac = uacBlocked;
            inputAvailabilityNotice.UploadBitmap(RenderInputNoticeImage());
            inputNoticeLanguage = LocalizationManager.Current.Revision;
        }
        inputAvailabilityNotice.SetPlacement(
            inputNoticeFollower.Follow(input.Head, FrameTime,
            -.18f, .65f), .68f, 1f);
        inputAvailabilityNotice.SetVisible(true);
    }
    /// <summary>
    /// Finds what the hand points at now and asks whether that engagement should capture the hand's
    /// input.
    /// </summary>
    private bool HandEngaged(int handIndex) =>
        HandEngagedBy(handIndex, FindHitTarget(hands[handIndex], null));

    /// <summary>
    /// Checks in priority order: held modifier keys, preset holds and ongoing drags or presses
    /// always engage, then the current mode narrows which hit kinds count.
    /// </summary>
    private bool HandEngagedBy(
        int handIndex,
        PointerHit? captureHand)
    {
        if (modifierPresses[handIndex] != null) return true;
        if (presetHoldHand == handIndex) return true;
        if (layoutDragHand == handIndex || customDragHand == handIndex ||
            dragHand == handIndex || anchorHand == handIndex || (pointer.Busy && pointer.Hand == handIndex))
            return true;
        if (gesture.Phase == WorkspacePhase.Preview) return UpdatePlacementHand(handIndex);
        if (customPlacement)
            return captureHand?.Kind == UiKind.WidgetPlacement;
        if (layoutDragHand >= 0)
            return captureHand?.Kind == UiKind.WidgetLayout;
        if (dragHand >= 0)
        {
            // During a drag, the other hand stays engaged when SecondaryGrabStickEnabled is set,
            // so its stick can act on the grab.
            if (handIndex != dragHand && SecondaryGrabStickEnabled) return true;
            if (IsManagedTarget(dragKind))
                return captureHand?.Kind == dragKind;
            if (dragKind == UiKind.Grab && anchorHand < 0)
            {
                // Outside stage mode, a grab only engages on a visible, unlocked workspace window.
                if (!Active.StageMode)
                    return captureHand?.Kind == UiKind.WorkspaceWindow &&
                        captureHand.Window is { Visible: true, Locked: false };
                return CanPresentHitWindow(captureHand) || IsStageCandidate(captureHand?.Window) ||
                    captureHand?.Kind == UiKind.DesktopContent ||
                    (captureHand == null && IsPointerOverStage(hands[handIndex]));
            }
            return false;
        }
        // While the other hand holds a press, this hand engages only on controls, wrist surfaces
        // or active content windows, or when it hovers a group and the UI is not idle-hidden.
        if (pointer.Busy && pointer.Hand != handIndex)
        {
            bool claimed = captureHand != null;
            if (claimed)
            {
                bool control = IsManagedTarget(captureHand!.Kind) || MapFromLinkedKey(captureHand.Kind) != null ||
                    captureHand.Kind == UiKind.WristPanel || captureHand.Kind == UiKind.WristDate ||
                    captureHand.Kind == UiKind.WristNotice;
                claimed = control ||
                    (captureHand.Window is { } window && Active.ContentWindows.ContainsKey(window.Id));
            }
            return claimed ||
                (!idle.Hidden && IsHandOverGroup(hands[handIndex]));
        }
        return captureHand != null || (!idle.Hidden && IsHandOverGroup(hands[handIndex]));
    }

    /// <summary>
    /// Logs the override warning once per stretch of unavailability; overrideWarning resets once
    /// override works again, so a later loss logs again.
    /// </summary>
    private void ProcessInputCapture()
    {
        if (input == null) return;
        if (!input.OverrideAvailable)
        {
            if (!overrideWarning)
            {
                log("系统控制器覆盖不可用：请以管理员权限启动程序");
                overrideWarning = true;
            }
        }
        else
        {
            overrideWarning = false;
        }
        bool inputChanged = false;
        for (int i = 0; i < 2; i++)
        {
            bool pressed = HandEngaged(i);
            // Raw controller-binding hands are used when present. Only a hand whose latch reports
            // a change updates capture and waits for release.
            if (captureLatch.UpdateHeld(i, pressed, (controllerBindingRawHands ?? hands)[i],
                input.OverrideAvailable))
            {
                inputChanged = true;
                input.SetCaptured(i, captureLatch.Held[i]);
                waitForRelease[i] = true;
                // A hand losing capture ends its press and any drag it owns, so neither stays
                // stuck while input goes back to the system.
                if (!captureLatch.Held[i])
                {
                    if (pointer.Hand == i) ReleasePress(true);
                    if (dragHand == i || anchorHand == i)
                        FinishDrag();
                }
            }
        }
        // After a capture change, hands are re-polled and the aim is stabilized at once, so this
        // frame sees the new state.
        if (inputChanged && connected)
        {
            var latest = input.Poll();
            hands[0] = latest.Item1;
            hands[1] = latest.Item2;
            UpdateControllerHands(clock.Elapsed.TotalMilliseconds, false, false);
            StabilizeAim(clock.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Only a Locked latch counts; a Once latch or a missing entry returns false.
    /// </summary>
    private bool IsModifierLatched(ushort modifier) =>
        keyboardModifierLatches.TryGetValue(
            modifier, out var latch) &&
        latch == ModifierLatch.Locked;

    /// <summary>
    /// Drops one-shot latches and keeps Locked ones. The keys are copied to an array first, because
    /// removing entries while enumerating the dictionary would throw.
    /// </summary>
    private void ClearModifierLatches()
    {
        lastModifierTap = null;
        foreach (ushort modifier in keyboardModifierLatches
            .Where(item => item.Value == ModifierLatch.Once)
            .Select(item => item.Key).ToArray())
            keyboardModifierLatches.Remove(modifier);
    }

    /// <summary>
    /// Sends key-up for each native modifier in reverse of its stored order. A failure leaves that
    /// modifier stored and the loop goes on; the first failure is rethrown after all have been
    /// tried.
    /// </summary>
    private void ReleaseNativeModifiers()
    {
        PauseRequestException? nativeError = null;
        foreach (ushort modifier in nativeModifiers.ToArray().Reverse())
        {
            try
            {
                desktopInput.SendKey(modifier, true);
                nativeModifiers.Remove(modifier);
            }
            catch (PauseRequestException failure)
            {
                nativeError ??= failure;
            }
        }
        if (nativeError != null) throw nativeError;
    }

    /// <summary>
    /// The wanted set is every latched modifier plus every held press. Native modifiers no longer
    /// wanted are released first, then missing ones are pressed, unless desktop input is off or
    /// text is being edited locally.
    /// </summary>
    private void SyncKeyboardModifiers()
    {
        keyboardModifiers.Clear();
        keyboardModifiers.UnionWith(keyboardModifierLatches.Keys);
        foreach (var press in modifierPresses)
            if (press != null) keyboardModifiers.Add(press.Key);

        foreach (ushort modifier in nativeModifiers.ToArray().Reverse())
            if (!keyboardModifiers.Contains(modifier))
            {
                // The true flag is the release form, matching ReleaseNativeModifiers; the false
                // flag below presses the key.
                desktopInput.SendKey(modifier, true);
                nativeModifiers.Remove(modifier);
            }
        if (!Project.DesktopInputEnabled || LocalTextEditing) return;
        foreach (ushort modifier in keyboardModifiers)
        {
            if (nativeModifiers.Contains(modifier)) continue;
            nativeModifiers.Add(modifier);
            desktopInput.SendKey(modifier, false);
        }
        nextUi = 0;
    }

    /// <summary>
    /// Clears all overlay modifier state before releasing the native keys, so a release failure is
    /// only logged and the overlay still ends with no modifiers.
    /// </summary>
    private void ResetModifierState()
    {
        Array.Clear(modifierPresses);
        keyboardModifiers.Clear();
        keyboardModifierLatches.Clear();
        lastModifierTap = null;
        try { ReleaseNativeModifiers(); }
        catch (PauseRequestException failure)
        { log("桌面键盘修饰键释放不可用：" + failure.Message); }
        nextUi = 0;
    }
}
