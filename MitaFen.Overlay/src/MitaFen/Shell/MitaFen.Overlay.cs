/*
 * Draws the overlay's small graphics into bitmaps (window tiles, window thumbnails, label badges
 * and a placement outline) and updates per-frame interaction state for the wrist overlay's roll, a
 * hold-to-dock keyboard gesture, two-click confirmations, reset to defaults and hand-relative
 * placement. It works through fields shared with the rest of HubController: wristViewAngle and
 * wristViewTime carry the smoothing between frames, the keyboardReturn fields hold the gesture's
 * hand and timer, and positionPreviewKey, Basis and Reference cache the outline's base pose.
 * HandleKeyboardTrigger starts and advances the hold, and TickKeyboardReturn cancels it when the
 * controller stops being usable. UpdatePositionPreview feeds DrawPositionOutline, which renders
 * through RenderPreviewBitmap and places the result with PlaceOutlineRect.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Primary and danger tiles get the heavier outline (1.5 instead of 1). Tiles at least 42 high
    /// show the heading and detail on two rows; shorter tiles join them on one line at size 13.
    /// Text is inset 8 on each side, and Max(1, …) keeps the width positive for tiles narrower than
    /// 16.
    /// </summary>
    internal static void DrawWindowTile(HudPainter drawer, Rect rect, int clicks, string title, string detail, bool primary, bool danger)
    {
        drawer.DrawFocusOutline(rect, primary || danger, 1f, primary || danger ? 1.5 : 1);
        // Only primary tiles get the count prefix, so a non-primary tile with 3 clicks reads "3",
        // the arrow, then the title.
        string mark = primary ? $"{UiStrings.CountPrefix()}{clicks}" : $"{clicks}";
        string heading = mark + UiStrings.Arrow() + title;
        // Primary takes precedence over danger when both are set.
        string tone = primary ? Palette.Text : danger ? Palette.Attention : Palette.Muted;
        if (rect.Height >= 42)
        {
            drawer.DrawTextInRect(heading, new Rect(rect.X + 8, rect.Y + 4, System.Math.Max(1, rect.Width - 16), 20), OpacityPaddingX, tone, TextAlignment.Left, true, false);
            drawer.DrawTextInRect(detail, new Rect(rect.X + 8, rect.Y + 24, System.Math.Max(1, rect.Width - 16), 18), 12, primary ? Palette.Text : Palette.Muted, TextAlignment.Left, true, false);
        }
        else
        {
            drawer.DrawTextInRect(heading + UiStrings.Separator() + detail, new Rect(rect.X + 8, rect.Y + 2, System.Math.Max(1, rect.Width - 16), rect.Height - 4), 13, tone, TextAlignment.Left, true, false);
        }
    }

    /// <summary>
    /// Paints a fixed 800×500 logical mock window: a 38-high title bar, two placeholder cards, a
    /// central hint with the surface name and either the click count or the tap prompt, a marker at
    /// the last tap, and a footer with four chips. Desktop-monitor sources differ from other
    /// sources in their gradient and accent and in which footer chip is lit. The accent turns green
    /// once the practice desktop has recorded a click.
    /// </summary>
    BitmapSource RenderWindowThumbnail(HubWindow surface)
    {
        bool desktop = surface.SourceId == UiStrings.DesktopMonitorId();
        PracticeDesktop touch = PracticeDesktopFor(surface.Id);
        DrawingVisual drawing = new();
        using (DrawingContext context = drawing.RenderOpen())
        {
            LinearGradientBrush background = new(desktop ? Color.FromRgb(28, 54, 78) : Color.FromRgb(40, 42, 84), desktop ? Color.FromRgb((byte)OpacityPaddingX, 26, 42) : Color.FromRgb((byte)HelpBodySize, (byte)HelpTitleSize, 40), 45);
            context.DrawRectangle(background, null, new Rect(0, 0, 800, 500));
            Pen border = new(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), 1.5);
            SolidColorBrush tint = new(Color.FromArgb(140, 12, 15, 24));
            context.DrawRectangle(tint, null, new Rect(0, 0, 800, 38));
            context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1), new System.Windows.Point(0, 38), new System.Windows.Point(800, 38));
            SolidColorBrush accent = new(touch.Clicks > 0 ? Color.FromRgb(64, 204, 126) : desktop ? Color.FromRgb(76, 175, 240) : Color.FromRgb(224, 138, 60));
            context.DrawRoundedRectangle(accent, null, new Rect(18, 12, 10, 14), 3, 3);
            FormattedText title = new(surface.Name, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface(UiStrings.UiFont()), 14, new SolidColorBrush(Color.FromArgb(210, 242, 242, 245)), 1);
            context.DrawText(title, new System.Windows.Point(36, 10));
            SolidColorBrush dot = new(Color.FromArgb(90, 255, 255, 255));
            context.DrawEllipse(dot, null, new System.Windows.Point(740, 19), 4.5, 4.5);
            context.DrawEllipse(dot, null, new System.Windows.Point(758, 19), 4.5, 4.5);
            context.DrawEllipse(accent, null, new System.Windows.Point(776, 19), 4.5, 4.5);
            SolidColorBrush soft = new(Color.FromArgb(32, 255, 255, 255)), stroke = new(Color.FromArgb(45, 255, 255, 255));
            context.DrawRoundedRectangle(soft, null, new Rect(48, 74, 210, 130), 10, 10);
            context.DrawRoundedRectangle(stroke, null, new Rect(66, 96, 110, 10), 4, 4);
            context.DrawRoundedRectangle(soft, null, new Rect(66, 118, StartupSplashReadyDelayMs, 8), 4, 4);
            context.DrawRoundedRectangle(soft, null, new Rect(66, 136, 136, 8), 4, 4);
            context.DrawRoundedRectangle(soft, null, new Rect(542, 268, 210, 130), 10, 10);
            context.DrawRoundedRectangle(stroke, null, new Rect(560, 290, 120, 10), 4, 4);
            context.DrawRoundedRectangle(soft, null, new Rect(560, 312, StartupSplashReadyDelayMs, 8), 4, 4);
            context.DrawRoundedRectangle(soft, null, new Rect(560, 330, 130, 8), 4, 4);
            Rect hint = new(210, 146, 380, 184);
            context.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(165, (byte)HelpGap, (byte)HelpTitleSize, 32)), new Pen(accent, 2.2), hint, 16, 16);
            FormattedText action = new(surface.Name, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface(UiStrings.UiFont()), 34, Brushes.White, 1);
            context.DrawText(action, new System.Windows.Point((800 - action.Width) / 2, hint.Y + 28));
            // The click count is shown once the practice desktop has been tapped; before that, the
            // tap prompt and hint are shown, joined by an em dash.
            string mode = touch.Clicks > 0
                ? $"{UiStrings.CountPrefix()}{PracticeKey(UiStrings.PracticeClicks())}{UiStrings.Separator()}{touch.Clicks}"
                : PracticeKey(UiStrings.PracticeTapPrompt()) + UiStrings.EmDash() + PracticeKey(UiStrings.PracticeTapHint());
            FormattedText label = new(mode, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface(UiStrings.UiFont()), 18, accent, 1);
            context.DrawText(label, new System.Windows.Point((800 - label.Width) / 2, hint.Y + 108));
            if (touch.Clicks > 0)
            {
                // Maps the last click's UV (0..1) into the 800×500 canvas and clamps it so the
                // 26-radius ring stays clear of the title bar and footer. For example, UV (0.5,
                // 0.98) gives (400, 490), which is clamped to (400, 440).
                System.Windows.Point tap = new(System.Math.Clamp(touch.LastClickUv.X * 800f, 36f, 764f), System.Math.Clamp(touch.LastClickUv.Y * 500f, 52f, 440f));
                context.DrawEllipse(new SolidColorBrush(Color.FromArgb(55, 64, 204, 126)), new Pen(accent, 2), tap, 26, 26);
                context.DrawEllipse(accent, null, tap, 5, 5);
            }
            context.DrawRectangle(tint, null, new Rect(0, 456, 800, 44));
            context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 1), new System.Windows.Point(0, 456), new System.Windows.Point(800, 456));
            for (int dotIndex = 0; dotIndex < 4; dotIndex++)
            {
                // Lights chip 1 for desktop sources and chip 0 for other sources.
                SolidColorBrush status = dotIndex == (desktop ? 1 : 0) ? accent : new SolidColorBrush(Color.FromArgb(75, 255, 255, 255));
                context.DrawRoundedRectangle(status, null, new Rect(332 + dotIndex * WristDetailRowHeight, 470, 24, 16), 4, 4);
            }
            context.DrawRoundedRectangle(null, border, new Rect(1, 1, 798, 498), 8, 8);
        }
        // At 192 DPI, twice the 96-DPI logical size, the 800×500 drawing fills the 1600×1000
        // pixels exactly. Freezing makes the bitmap immutable, so WPF lets it be used from other
        // threads.
        RenderTargetBitmap bitmap = new(1600, 1000, 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The label is measured first with a throwaway painter so the card can be sized to fit. With
    /// an agent, the text column is 480 − 28 − 56 − 12 = 384 wide; without one, it is 452. The card
    /// height is max(chip, text height) + 28. For example, a 40-high label with an agent gives 84,
    /// which puts the chip at y 14 and the text at y 22, both centered.
    /// </summary>
    BitmapSource RenderLabelBadge(string agent, string label)
    {
        bool hasAgent = !string.IsNullOrEmpty(agent);
        double cw = 480, pad = 14, chip = hasAgent ? 56 : 0, gap = hasAgent ? 12 : 0;
        double textWidth = cw - pad * 2 - chip - gap;
        int ps = 10, pv = 10;
        bool bold = false;
        HudPainter measure = new(ps, pv, bold, default(System.Windows.Point?), false, 2, null, null, UiStrings.Blank(), 0, InterfaceTheme);
        double h = measure.MeasureTextHeight(label, textWidth, HelpBodySize, true);
        // Closes the measuring painter before the painter that draws the card is created.
        measure.CloseDrawing();
        double cardHeight = System.Math.Max(chip, h) + pad * 2;
        double contentWidth = System.Math.Min(cw, textWidth + pad * 2 + chip + gap);
        int pw = System.Math.Max(1, (int)System.Math.Ceiling(contentWidth)), ph = System.Math.Max(1, (int)System.Math.Ceiling(cardHeight));
        HudPainter d = new(pw, ph, false, default(System.Windows.Point?), false, 2, null, null, UiStrings.Blank(), 0, InterfaceTheme);
        // Insets the card frame by 2 on every side of the bitmap.
        Rect card = new(2, 2, pw - 4, ph - 4);
        d.DrawPopupFrame(card);
        double textX = pad;
        if (hasAgent)
        {
            Rect chipRect = new(pad, (cardHeight - chip) / 2, chip, chip);
            d.DrawNamedIcon(agent, chipRect);
            textX += chip + gap;
        }
        Rect textRect = new(textX, (cardHeight - h) / 2, textWidth, h);
        d.DrawText(label, textRect, HelpBodySize, true, false);
        return d.RenderBitmap();
    }

    /// <summary>
    /// In every disabled case, including a desktop drag held by a hand, the pose is returned
    /// unrotated and the smoothed angle is cleared so smoothing restarts from zero. Stamping the
    /// time keeps the next elapsed interval from spanning the disabled period.
    /// </summary>
    System.Numerics.Matrix4x4 ApplyWristView(System.Numerics.Matrix4x4 pose, double now, bool visuallyVisible)
    {
        if (!Project.WristFollowView || FlatWristPresentation || !visuallyVisible || input == null || !input.HeadValid || (dragKind == UiStrings.DesktopDrag() && dragHand >= 0))
        {
            wristViewAngle = null;
            wristViewTime = now;
            return pose;
        }
        return SmoothWristView(pose, input.Head, now);
    }

    /// <summary>
    /// Rolls the pose about its own Z axis by an angle that follows the panel's in-plane rotation
    /// relative to the viewer. Elapsed time is clamped to 0–100 ms so a stalled frame cannot cause
    /// a large jump.
    /// </summary>
    Matrix4x4 SmoothWristView(Matrix4x4 pose, Matrix4x4 head, double now)
    {
        float angle = wristViewAngle ?? 0;
        double elapsedMs = System.Math.Clamp(now - wristViewTime, 0, 100);
        wristViewTime = now;

        Vector3 offset = pose.Translation - head.Translation;
        Vector3 faceNormal = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, pose));
        Vector3 headUp = Vector3.TransformNormal(Vector3.UnitY, head);
        Vector3 headRight = Vector3.TransformNormal(Vector3.UnitX, head);
        Vector3 headForward = Vector3.TransformNormal(-Vector3.UnitZ, head);
        float distance = Vector3.Dot(offset, headForward);
        // The previous angle is kept when the panel is less than 5 cm ahead along the gaze, within
        // 5 cm of the head (0.0025 = 0.05²), or turned mostly away from the viewer (facing dot <
        // 0.15).
        if (distance < 0.05f || offset.LengthSquared() < 0.0025f || Vector3.Dot(faceNormal, -Vector3.Normalize(offset)) < 0.15f)
            return Matrix4x4.CreateRotationZ(angle) * pose;

        // Latitude and the tilt of the window's own normal would rotate the image. Preserve only yaw.
        Vector3 viewUp = headUp - headForward * (Vector3.Dot(offset, headUp) / distance);
        // Each head axis is shifted by forward times the offset's share along that axis over the
        // forward distance. This makes the up and right axes describe the view toward the panel
        // rather than straight ahead.
        Vector3 viewRight = headRight - headForward * (Vector3.Dot(offset, headRight) / distance);
        // The cross product lies in the panel's plane and is level with respect to the view. It
        // degenerates when the panel's normal nearly lines up with viewUp.
        Vector3 reference = Vector3.Cross(viewUp, faceNormal);
        if (reference.LengthSquared() < 0.0025f)
            return Matrix4x4.CreateRotationZ(angle) * pose;
        reference = Vector3.Normalize(reference);
        // Pointing the reference along viewRight makes the yaw sign consistent.
        if (Vector3.Dot(reference, viewRight) < 0) reference = -reference;

        // Measures the angle of the reference direction within the panel's local X/Y plane.
        float yaw = MathF.Atan2(Vector3.Dot(reference, Vector3.TransformNormal(Vector3.UnitY, pose)), Vector3.Dot(reference, Vector3.TransformNormal(Vector3.UnitX, pose)));
        // Wraps the difference into (−π, π]. For example, a yaw of 179° and an angle of −179° give
        // an error of −2°, not 358°.
        float error = MathF.Atan2(MathF.Sin(yaw - angle), MathF.Cos(yaw - angle));
        // A dead zone keeps sensor noise from rotating a stationary overlay.
        if (MathF.Abs(error) > (float)(2 * Math.PI / 180))
        {
            // Exponential smoothing toward the target angle, capped at 120°/s.
            float adaptive = ReducedMotion ? 1 : (float)(1 - System.Math.Exp(-elapsedMs / StartupSplashReadyDelayMs));
            // At 16 ms per frame the cap is 16/1000 × 120° = 1.92° per frame. With ReducedMotion
            // the factor is 1 and there is no cap, so the angle jumps straight to the target. The
            // smoothing time constant is StartupSplashReadyDelayMs milliseconds.
            float correction = error * adaptive;
            if (!ReducedMotion)
            {
                float maxStep = (float)elapsedMs / 1000f * 120f * MathF.PI / 180f;
                correction = System.Math.Clamp(correction, -maxStep, maxStep);
            }
            angle += correction;
        }
        wristViewAngle = angle;
        return Matrix4x4.CreateRotationZ(angle) * pose;
    }

    /// <summary>
    /// Serves as the hold timer for keyboard docking. A negative hand cancels the hold. A change of
    /// hand restarts the timer at now. Progress is the elapsed milliseconds over 1000, clamped to
    /// 0..1, and the method returns true after a full second: started at 1000 and now at 1500 gives
    /// 0.5.
    /// </summary>
    bool UpdateKeyboardReturn(int selectedHand, double now)
    {
        if (selectedHand < 0)
        {
            keyboardReturnHand = -1;
            keyboardReturnProgress = 0;
            return false;
        }
        if (keyboardReturnHand != selectedHand)
        {
            keyboardReturnHand = selectedHand;
            keyboardReturnStarted = now;
        }
        keyboardReturnProgress = System.Math.Clamp((now - keyboardReturnStarted) / 1000, 0, 1);
        return keyboardReturnProgress >= 1;
    }

    /// <summary>
    /// Runs every frame. It cancels an active hold if that controller becomes invalid, unbound or
    /// loses aim, is waiting for release, or if any drag begins.
    /// </summary>
    void TickKeyboardReturn(double now)
    {
        UpdateKeyboardDetachHint(now);
        if (keyboardReturnHand < 0) return;
        ControllerState selectedHand = hands[keyboardReturnHand];
        if (!selectedHand.Valid || !selectedHand.Bound || !selectedHand.AimAvailable
            || waitForRelease[keyboardReturnHand] || dragHand >= 0)
        {
            UpdateKeyboardReturn(-1, now);
            nextAccessories = 0;
        }
    }

    /// <summary>
    /// The hint stays armed while keyboardDocked is set or the keyboard has a panel-dock link. On
    /// the first frame where neither holds, it disarms and, if the keyboard is open, shows the
    /// return hint for 7000 ms. A keyboard drag defers this until the drag ends.
    /// </summary>
    void UpdateKeyboardDetachHint(double now)
    {
        if (dragHand >= 0 && dragKind == UiStrings.KeyboardWindow()) return;
        bool detached = keyboardDocked || panelDocks.Links.ContainsKey(UiStrings.KeyboardWindow());
        if (detached)
        {
            keyboardDetachHintArmed = true;
            keyboardReturnHintUntil = 0;
            return;
        }
        if (!keyboardDetachHintArmed) return;
        keyboardDetachHintArmed = false;
        if (keyboardOpen) keyboardReturnHintUntil = now + 7000;
    }

    /// <summary>
    /// Returns true when the trigger was consumed. A hold starts only on a fresh trigger press
    /// (previousTrigger false) over the keyboard chip in the workspace action bar, with no grip and
    /// no drag in progress. A hand other than the holding one has its trigger consumed only while
    /// it points at the chip.
    /// </summary>
    bool HandleKeyboardTrigger(int hand, ControllerState state, PointerHit? hit, double t)
    {
        bool keyboardChip = hit?.Kind == UiStrings.WorkspaceActions() && HudPainter.FindHitAt(workspaceActionHits, hit.Uv.X, hit.Uv.Y, ActionBarWidth, ActionBarHeight)?.Label == UiStrings.KeyboardWindow();
        if (keyboardReturnHand < 0)
        {
            if (!keyboardChip || !state.Trigger || previousTrigger[hand] || state.Grip || dragHand >= 0) return false;
            UpdateKeyboardReturn(hand, t);
            nextAccessories = 0;
            return true;
        }

        if (keyboardReturnHand != hand) return keyboardChip && state.Trigger;
        // Moving off the chip, gripping or starting a drag cancels the hold. waitForRelease keeps
        // the trigger, which is still down, from acting on whatever is under the pointer next.
        if (!keyboardChip || state.Grip || dragHand >= 0)
        {
            UpdateKeyboardReturn(-1, t);
            waitForRelease[hand] = true;
            nextAccessories = 0;
            return true;
        }
        // Releasing the trigger before the second is up counts as a plain click and toggles the
        // keyboard.
        if (!state.Trigger)
        {
            UpdateKeyboardReturn(-1, t);
            ToggleKeyboard();
            nextAccessories = 0;
            return true;
        }

        bool ready = UpdateKeyboardReturn(hand, t);
        nextAccessories = 0;
        if (!ready)
            return true;
        DockKeyboard(hand, t);
        return true;
    }

    /// <summary>
    /// Opens the keyboard if it is closed, drops any active press and modifiers, removes its
    /// panel-dock link (then saves) and recenters the shared keyboard options. If the workspace is
    /// visible and has windows, the keyboard counts as docked and takes GetKeyboardPose(null).
    /// Otherwise it is placed 0.3 below and 0.75 ahead in head space, facing the head.
    /// </summary>
    void DockKeyboard(int hand, double now)
    {
        if (!keyboardOpen) ShowKeyboard(false);
        ReleasePress(true);
        ResetModifierState();
        bool detached = gesture.Phase == WorkspacePhase.Visible && !GetWindowsBounds().IsEmpty;
        SyncPanelDocks();
        panelDocks.Links.Remove(UiStrings.KeyboardWindow());
        SavePanelDocks(false);
        SharedOptions.KeyboardOffset = 0;
        SharedOptions.KeyboardCenterWorkspace = true;
        SharedOptions.KeyboardCenterWindowId = null;
        keyboardDocked = detached;
        keyboardPose = detached ? GetKeyboardPose(null) : MatrixMath.LookAt(Vector3.Transform(new Vector3(0f, -0.3f, -0.75f), input.Head), input.Head.Translation);
        ApplyKeyboardPlacement();
        // Sets keyboardSnapUntil to 900 ms from now.
        keyboardSnapUntil = now + 900;
        keyboardReturnHintUntil = 0;
        PulseHaptic(hand);
        // The trigger is still held after docking, so the hand must release it before it can press
        // anything.
        waitForRelease[hand] = true;
        keyboardReturnHand = -1;
        keyboardReturnProgress = 0;
        nextUi = nextAccessories = 0;
    }

    bool PositionPreviewRequested => settingsOpen && ComponentCategory == 0 && settingsPositionVisible;

    /// <summary>
    /// When adaptive positioning is off, the outline's base pose is computed once per key and later
    /// frames apply only how the window pose has moved since that capture. The key is a JSON
    /// snapshot of the active workspace, follow mode, placement and stage state, and any change to
    /// it forces a new capture. Clearing the key when the preview closes, a drag runs or adaptive
    /// mode is on makes the next showing recapture.
    /// </summary>
    void UpdatePositionPreview()
    {
        if (!PositionPreviewRequested)
        {
            positionPreviewKey = null;
            positionOutline?.SetVisible(false);
            return;
        }
        if (input?.HeadValid != true)
        {
            positionOutline?.SetVisible(false);
            return;
        }
        Matrix4x4 windowPose = GetPlacementMatrix();
        string key = JsonSerializer.Serialize(new
        {
            Active.Id,
            SharedOptions.Follow,
            Placement = GetBindingPlacement(),
            Active.StageWindowId,
            StageState = SerializeStageState()
        });
        if (dragHand >= 0 || gesture.Phase == WorkspacePhase.Preview)
        {
            positionPreviewKey = null;
            positionOutline?.SetVisible(false);
            return;
        }
        if (!PositionPreviewActive)
        {
            positionOutline?.SetVisible(false);
            return;
        }
        if (SharedOptions.AdaptivePosition)
        {
            positionPreviewKey = null;
            DrawPositionOutline(GetDefaultPlacementPose());
            return;
        }
        if (positionPreviewKey != key)
        {
            positionPreviewKey = key;
            positionPreviewBasis = ApplyAdaptivePlacement(windowPose, true);
            positionPreviewReference = windowPose;
        }
        DrawPositionOutline(ApplyRelativeTransform(positionPreviewBasis, positionPreviewReference, windowPose));
    }

    /// <summary>
    /// Returns at once when nothing is pending. Otherwise it resolves the button label under the
    /// pointer from the settings panel's hits or from the hit window's missing-source card, and
    /// uses a blank label for every other hit.
    /// </summary>
    void ResetPendingConfirmations(PointerHit? hit)
    {
        if (removePending == null && removeWorkspacePending == null && !resetDefaultsPending) return;
        string label = hit?.Kind == UiStrings.SettingsWindow() ? HudPainter.FindHitAt(settingsHits, hit.Uv.X, hit.Uv.Y, SettingsWidth, SettingsHeight)?.Label ?? UiStrings.Blank()
            : hit?.Kind == UiStrings.MissingSourceHit() && hit.Window is { } window && missingSourceHits.TryGetValue(window.Id, out var card) ? HudPainter.FindHitAt(card, hit.Uv.X, hit.Uv.Y, hit.Surface.LogicalWidth, hit.Surface.LogicalHeight)?.Label ?? UiStrings.Blank() : UiStrings.Blank();
        // Any pointer hit other than the matching button drops that pending confirmation: a
        // window card's remove, or the settings' remove-workspace and reset buttons while pending.
        // A second click must land on the same button.
        if (label != UiStrings.alb()) removePending = null;
        if (label != UiStrings.Uh()) removeWorkspacePending = null;
        if (label != UiStrings.vX()) resetDefaultsPending = false;
        nextUi = 0;
    }

    /// <summary>
    /// The first call only arms the reset and clears restoreBackupPending, and the second call
    /// performs it. The current Project is written first, so if the write throws, nothing has been
    /// cleared yet and the catch just disarms and logs.
    /// </summary>
    void ResetDefaults()
    {
        if (!resetDefaultsPending)
        {
            resetDefaultsPending = true;
            restoreBackupPending = false;
            nextUi = 0;
            return;
        }
        try
        {
            ProjectStore.Save(config + UiStrings.ProjectFileName(), Project);
            CancelLayoutDrag();
            DeactivateWorkspace();
            ReleasePress(true);
            Project = new HubProject();
            spaceIndex = 0;
            ResetWidgets();
            // Adds at most two starting windows, taken in Sources order from the desktop-monitor
            // and UnrealConcertId entries.
            foreach (CaptureSource option in Sources.Where(item => item.Id == UiStrings.DesktopMonitorId() || item.Id == UiStrings.UnrealConcertId()).Take(2)) AddWindowFromSource(option);
            Active.Gap = 0;
            Active.Reflow();
            selected = null;
            layoutUndo.Clear();
            layoutRedo.Clear();
            keepVisible.Clear();
            desktopInput.Enabled = Project.DesktopInputEnabled;
            desktopInput.TouchMode = Project.DesktopTouchMode;
            wristVisibility.Reset();
            wristFade.Reset();
            workspaceSelect = workspaceSelectClosing = sourcePicker = UiStrings.Blank();
            resetDefaultsPending = false;
            page = 4;
            nextUi = nextCapture = 0;
            ShowNotice(UiStrings.ResetDone());
        }
        catch (Exception ex)
        {
            resetDefaultsPending = false;
            log(ex.ToString());
            ShowNotice(UiStrings.ResetFailed());
        }
    }

    /// <summary>
    /// Uses the right hand when follow is RightHand, or when follow is not LeftHand and the wrist
    /// setting is right-handed. If that hand is invalid or lacks aim it falls back to the other
    /// hand, and with neither hand usable the pose is returned unchanged.
    /// </summary>
    Matrix4x4 ApplyHandPlacement(Matrix4x4 pose)
    {
        bool rightHand = PlacementFollow == FollowTarget.RightHand
            || (PlacementFollow != FollowTarget.LeftHand && Project.Wrist.RightHand);
        int hand = rightHand ? 1 : 0;
        if (!hands[hand].Valid || !hands[hand].AimAvailable)
        {
            hand = 1 - hand;
            if (!hands[hand].Valid || !hands[hand].AimAvailable) return pose;
        }
        Matrix4x4 ray = hands[hand].RayPose;
        Vector3 forward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, ray));
        if (SharedOptions.AdaptivePosition && input?.HeadValid == true)
            return IntersectPanelPlane(pose, ray, input.Head);
        (float width, float height) = GetWorkspaceSizeUnits();
        // Half the panel's width and height projected onto the ray gives how far the panel reaches
        // toward the controller. For example, a panel square to the ray has extent 0, so a center
        // 0.04 ahead is pushed forward 0.06 to reach the 0.1 clearance.
        float extent = System.Math.Abs(Vector3.Dot(Vector3.TransformNormal(Vector3.UnitX, pose), forward)) * width / 2f
            + System.Math.Abs(Vector3.Dot(Vector3.TransformNormal(Vector3.UnitY, pose), forward)) * height / 2f;
        float clearance = Vector3.Dot(pose.Translation - ray.Translation, forward) - extent;
        if (clearance < 0.1f) pose.Translation += forward * (0.1f - clearance);
        return pose;
    }

    /// <summary>
    /// Slides the panel along head-forward until its plane contains the point 0.1 ahead of the ray
    /// origin, since moving by d changes the plane offset by d × facing. The move is skipped when
    /// the gaze is nearly parallel to the plane (|facing| ≤ 0.1) or when it would move the panel
    /// backward.
    /// </summary>
    internal static Matrix4x4 IntersectPanelPlane(Matrix4x4 panel, Matrix4x4 ray, Matrix4x4 head)
    {
        Vector3 rayForward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, ray));
        Vector3 headForward = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, head));
        Vector3 normal = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, panel));
        float facing = Vector3.Dot(headForward, normal);
        if (System.Math.Abs(facing) > 0.1f)
        {
            float distance = Vector3.Dot(ray.Translation + rayForward * 0.1f - panel.Translation, normal) / facing;
            if (distance > 0f) panel.Translation += headForward * distance;
        }
        return panel;
    }

    (Matrix4x4, float, float) PlaceOutlineRect(Matrix4x4 pose, Rect rect)
    {
        (double centerX, double centerY) = GetStageCenter();
        // Converts a stage rect into an offset from the stage center in workspace units, flipping
        // Y because stage Y grows downward. With 1000 units, a rect centered 100 right of and 50
        // below the center translates by (0.1, −0.05).
        float units = NormalWorkspaceUnits;
        return (MatrixMath.Translate(pose, (float)(rect.X + rect.Width / 2 - centerX) / units, (float)(-(rect.Y + rect.Height / 2 - centerY)) / units, 0f), (float)rect.Width / units, (float)rect.Height / units);
    }

    /// <summary>
    /// Creates the surface lazily and re-renders its bitmap only when the stage, stage window or
    /// offset key changes, or when the surface has shown no frames yet. The outline is never
    /// interactive.
    /// </summary>
    void DrawPositionOutline(Matrix4x4 pose)
    {
        Rect bounds = GetPreviewBounds();
        if (bounds.IsEmpty)
        {
            positionOutline?.SetVisible(false);
            return;
        }
        positionOutline ??= new OverlaySurface(UiStrings.PositionOutline(), FloatingPanelOrder);
        string key = SerializeStageState() + UiStrings.KeySeparator() + Active.StageWindowId.ToString() + UiStrings.KeySeparator() + GetStageOffset().ToString();
        if (positionOutlineKey != key || positionOutline.Frames == 0)
        {
            positionOutline.UploadBitmap(RenderPreviewBitmap(bounds));
            positionOutlineKey = key;
        }
        (Matrix4x4 placed, float width, float height) = PlaceOutlineRect(pose, bounds);
        // Sets the content aspect from the placed width and height so the bitmap is not stretched.
        positionOutline.SetContentAspect(width / height);
        positionOutline.SetPlacement(placed, width, 1f);
        positionOutline.SetVisible(true);
        positionOutline.Interactive = false;
    }

    /// <summary>
    /// Draws a 2-pixel border for each presented window of the active workspace, in preview pixel
    /// coordinates.
    /// </summary>
    BitmapSource RenderPreviewBitmap(Rect bounds)
    {
        (int width, int height) = ComputePreviewPixelSize(bounds);
        BorderCanvas canvas = new(width, height);
        foreach (HubWindow window in Active.Windows.Where(IsWindowPresented))
            canvas.DrawBorder(MapRectToPreview(GetVisibleWindowRect(window), bounds), true, 2);
        return canvas.ToBitmap();
    }

    Rect GetPreviewBounds()
    {
        Rect bounds = GetWindowsBounds();
        if (bounds.IsEmpty) return bounds;
        // A margin of 3/800 of the longest side comes to about 3 pixels once the preview is scaled
        // to 800, which leaves room around the outermost borders.
        double margin = System.Math.Max(bounds.Width, bounds.Height) * 3 / 800;
        bounds.Inflate(margin, margin);
        return bounds;
    }

    static (int, int) ComputePreviewPixelSize(Rect bounds)
    {
        // Scales the longest side to 800 pixels. For example, 1600×900 bounds give a scale of 0.5
        // and an 800×450 canvas. Rounding up and the minimum of 1 keep both sides at least one
        // pixel.
        double scale = 800 / System.Math.Max(bounds.Width, bounds.Height);
        return (System.Math.Max(1, (int)System.Math.Ceiling(bounds.Width * scale)), System.Math.Max(1, (int)System.Math.Ceiling(bounds.Height * scale)));
    }

    /// <summary>
    /// Recomputes the same pixel size that RenderPreviewBitmap uses, so the mapped rects match the
    /// canvas. With bounds X 100 and width 1600, a window at X 900 maps to (800/1600) × 800 = 400.
    /// </summary>
    static Rect MapRectToPreview(Rect rect, Rect bounds)
    {
        (int width, int height) = ComputePreviewPixelSize(bounds);
        return new Rect((rect.X - bounds.X) / bounds.Width * width, (rect.Y - bounds.Y) / bounds.Height * height, rect.Width / bounds.Width * width, rect.Height / bounds.Height * height);
    }
}
