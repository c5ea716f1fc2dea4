/*
 * Turns controller state into keyboard and desktop-mouse input for the hub, and keeps modifier
 * keys, held-key repeat and hover in step with it. Modifier keys follow one path:
 * ProcessKeyboardHands starts a press on a fresh trigger over a keyboard modifier key,
 * ReleaseModifier ends it, and HandleModifierTap turns short presses into one-shot or locked
 * latches before SyncKeyboardModifiers publishes them. Mouse presses go through BeginMousePress,
 * ResolveDragHit and SmoothDragHit, which share mousePressHit, mouseLastDragHit and the drag
 * flags. ReleasePress and ResetKeyboard clear this shared state.
 */
namespace MitaFen.Shell;

using System;
using System.Linq;
using System.Numerics;
using App;
using App.Controls;
using MitaFen.Core;
using Point = System.Windows.Point;

internal sealed partial class HubController
{
    private void HandleModifierTap(ushort key, double now)
    {
        // While keyboard input is disabled a tap changes no latch and does not sync.
        if (!KeyboardInputEnabled) return;
        if (keyboardModifierLatches.TryGetValue(key, out var state))
        {
            // A second tap on a one-shot latch locks it only if it is the same key and comes
            // within ModifierDoubleTapMs after the first; a tap on a locked latch, or a late one,
            // removes the latch.
            if (state == ModifierLatch.Once && lastModifierTap is { } tap && tap.Item1 == key &&
                now >= tap.Item2 && now - tap.Item2 <= ModifierDoubleTapMs)
                keyboardModifierLatches[key] = ModifierLatch.Locked;
            else keyboardModifierLatches.Remove(key);
            lastModifierTap = null;
        }
        else
        {
            keyboardModifierLatches[key] = ModifierLatch.Once;
            lastModifierTap = (key, now);
        }
        SyncKeyboardModifiers();
    }

    private void PressModifier(int hand, ushort key, double now)
    {
        var press = new ModifierPress(key, now);
        // Holding a second modifier while another is held makes a chord: both presses are marked
        // used, so neither counts as a tap on release, and any pending double-tap is dropped.
        foreach (var existing in modifierPresses)
            if (existing is not null)
            {
                existing.Used = true;
                press.Used = true;
                lastModifierTap = null;
            }
        if (lastModifierTap is { } tap && tap.Item1 != key) lastModifierTap = null;
        modifierPresses[hand] = press;
        SyncKeyboardModifiers();
    }

    private void ReleaseModifier(int hand, double now, bool cancel = false)
    {
        var press = modifierPresses[hand];
        if (press is null) return;
        modifierPresses[hand] = null;
        // A press counts as a tap only if it was not cancelled, joined no chord and lasted less
        // than ModifierTapMs; otherwise releasing just clears the pending double-tap.
        if (!cancel && !press.Used && now - press.Started < ModifierTapMs) HandleModifierTap(press.Key, now);
        else
        {
            lastModifierTap = null;
            SyncKeyboardModifiers();
        }
    }

    /// <summary>
    /// Returns a bit mask of the hands taken by modifier keys this frame (bit 0 for hand 0, bit 1
    /// for hand 1), so the caller can skip those hands.
    /// </summary>
    private int ProcessKeyboardHands(double now, Func<ControllerState, PointerHit?>? hitTest, bool allow)
    {
        var mask = 0;
        // When the keyboard cannot take input, all modifier state is dropped and no hand is
        // claimed.
        if (!keyboardOpen || !KeyboardInputEnabled || !IsPanelVisible(KindKeyboard) || dragHand >= 0 ||
            keyboardForDesktop)
        {
            if (modifierPresses.Any(press => press is not null) || nativeModifiers.Count > 0 ||
                keyboardModifierLatches.Count > 0) ResetModifierState();
            return 0;
        }
        if (nativeModifiers.Count > 0 || keyboardModifierLatches.Count > 0 ||
            modifierPresses.Any(press => press is not null))
        {
            // A grip or right-click on either hand while any modifier is active cancels every
            // modifier and claims both hands (mask 3).
            if (hands.Any(hand => hand.Grip || hand.RightClick))
            {
                ResetModifierState();
                return 3;
            }
        }
        for (var modifierHand = 0; modifierHand < 2; modifierHand++)
            if (modifierPresses[modifierHand] is not null)
            {
                mask |= 1 << modifierHand;
                // The bit stays set even when the trigger is released here, so that hand cannot
                // start a new modifier press in the same frame.
                if (!hands[modifierHand].Trigger) ReleaseModifier(modifierHand, now);
            }
        for (var modifierHand = 0; modifierHand < 2; modifierHand++)
        {
            var hand = hands[modifierHand];
            // A new press needs a trigger that is down now but was not down last frame, on a
            // bound, aimed hand with no grip, while no pointer is busy and the hand is allowed or
            // captured.
            if ((mask & 1 << modifierHand) != 0 || waitForRelease[modifierHand] || !hand.Valid || !hand.Bound ||
                !hand.AimAvailable || hand.Grip || !hand.Trigger || previousTrigger[modifierHand] || pointer.Busy ||
                !allow && input?.IsCaptured(modifierHand) != true) continue;
            var hit = hitTest is null ? FindHitTarget(hand, null) : hitTest(hand);
            if (hit?.Kind != KindKeyboard) continue;
            // Only keyboard regions with a ModifierKey start a press; other keys are left to the
            // normal pointer path.
            var key = HudPainter.FindHitAt(keyboardHits, hit.Uv.X, hit.Uv.Y, KeyboardWidth, KeyboardHeight)?.ModifierKey;
            if (key is null) continue;
            PressModifier(modifierHand, key.Value, now);
            keyboardIdle.MarkActivity(now);
            PulseHaptic(modifierHand);
            mask |= 1 << modifierHand;
        }
        return mask;
    }

    private void ApplyKeyboardPlacement()
    {
        var keyboard = keyboardPose;
        Project.KeyboardPlacementDocked = keyboardDocked;
        // The placement is saved relative to the window group only while the workspace is visible
        // with windows and the group pose can be inverted.
        Project.KeyboardPlacementRelative = gesture.Phase == WorkspacePhase.Visible && !GetWindowsBounds().IsEmpty &&
                                            Matrix4x4.Invert(groupPose, out _);
        if (Project.KeyboardPlacementRelative && Matrix4x4.Invert(groupPose, out var inverse))
            keyboard *= inverse;
        Project.KeyboardPlacement = ToPlacementPose(keyboard);
    }

    private void PlaceKeyboard(Matrix4x4 head)
    {
        var grouped = gesture.Phase == WorkspacePhase.Visible && !GetWindowsBounds().IsEmpty;
        var placement = Project.KeyboardPlacement;
        // A saved pose is used unless it was saved relative to a group and no group is showing
        // now.
        if (placement?.Valid() == true && !(Project.KeyboardPlacementRelative && !grouped))
        {
            keyboardDocked = Project.KeyboardPlacementDocked && grouped;
            keyboardPose = keyboardDocked ? GetKeyboardPose(null) :
                ToMatrix(placement) * (Project.KeyboardPlacementRelative ? groupPose : Matrix4x4.Identity);
            return;
        }
        keyboardDocked = grouped;
        // With no usable saved pose, the keyboard docks to the group or floats 0.28 below head
        // height at FloatingPanelDistance.
        keyboardPose = grouped ? GetKeyboardPose(null) : PlaceInFront(head, 0, -0.28f, FloatingPanelDistance);
        // The panel height keeps the keyboard's pixel aspect ratio: KeyboardMeters *
        // KeyboardHeight / KeyboardWidth.
        if (!grouped) keyboardPose = PlaceDockedPanels(KindKeyboard, keyboardPose, KeyboardMeters,
            KeyboardMeters * KeyboardHeight / KeyboardWidth, true);
    }

    private static bool IsNavigationOrEditKey(ushort key)
    {
        // True for 8, for 33 through 40 inclusive, and for 46; every other code gives false.
        return key == 8 || key is >= 33 and <= 40 || key == 46;
    }

    private void RepeatHeldKey(int hand, HitRegion area, double now)
    {
        if (area.RepeatKey is not { } key ||
            !pointer.TryAcquire(hand, null)) return;
        // The current modifiers are copied in sorted order, and the first repeat waits 450 ms.
        heldKey = new HeldKey(key, area.Extended, keyboardModifiers.OrderBy(v => v).ToArray(),
            area.Bounds) { Next = now + 450d };
    }

    private void UpdateHeldKey(int hand, ControllerState current, PointerHit? hit, double now)
    {
        if (heldKey is not { } held) return;
        // A missing hit maps to (-1, -1), which the key bounds never contain, so losing the hit
        // ends the repeat.
        var point = hit is null ? new Point(-1, -1) : new Point(hit.Uv.X * KeyboardWidth, hit.Uv.Y * KeyboardHeight);
        if (!current.Trigger || !keyboardOpen || !KeyboardInputEnabled || hit?.Kind != KindKeyboard || !held.Bounds.Contains(point))
        {
            ReleasePress(true);
            // If the trigger is still down after the finger leaves the key, the hand must lift
            // before it can press again.
            if (current.Trigger) waitForRelease[hand] = true;
            return;
        }
        if (now < held.Next) return;
        // After the first delay, repeats come every 65 ms, and each sends the key with an empty
        // modifier list.
        held.Next = now + 65d;
        SendKeyPress(held.Key, held.Extended, Array.Empty<ushort>());
    }

    private static uint GetMouseButtons(ControllerState hand)
    {
        // Trigger maps to bit 2, right-click to bit 8, and middle or secondary to bit 32.
        return (uint)((hand.Trigger ? 2 : 0) | (hand.RightClick ? 8 : 0) | ((hand.Middle || hand.Secondary) ? 32 : 0));
    }

    private void ApplyMouseButtons(uint buttons)
    {
        // The mask steps 2, 8, 32. New presses go out before releases; for example, going from 2
        // to 10 presses 8 and releases nothing.
        for (var mask = 2u; mask <= 32; mask <<= 2)
            if ((mouseButtons & mask) == 0 && (buttons & mask) != 0)
                desktopInput.PressButton(mask);
        for (var mask = 2u; mask <= 32; mask <<= 2)
            if ((mouseButtons & mask) != 0 && (buttons & mask) == 0)
                desktopInput.ReleaseButton(mask, false);
        if (buttons != 0 && buttons != mouseButton) mouseDragStarted = true;
        mouseButtons = buttons;
    }

    private void ApplyScroll(ControllerState hand, double now)
    {
        // Scrolling runs at most once per 80 ms and only when either axis is past 0.3; both axes
        // are then sent, vertical first.
        if (now <= nextScroll || (Math.Abs(hand.Scroll) <= 0.3f && Math.Abs(hand.ScrollX) <= 0.3f)) return;
        desktopInput.Scroll(hand.Scroll, false, Project.DesktopScrollSpeed);
        desktopInput.Scroll(hand.ScrollX, true, Project.DesktopScrollSpeed);
        nextScroll = now + 80;
    }

    private void BeginMousePress(PointerHit hit, double now)
    {
        mousePressHit = hit;
        mousePressedAt = now;
        mouseDragStarted = false;
        mouseLastDragHit = hit;
        dragCoordinateSources.Clear();
        if (hit.Window is not null && FindSourceWithFrame(hit.Window) is { } source)
            GetDragCoordinateSource(source);
    }

    private PointerHit? ResolveDragHit(PointerHit? hit, double now)
    {
        // A touch-mode trigger drag passes the live hit straight through, with no press pinning or
        // smoothing.
        if (desktopInput.TouchMode && mouseButton == 2)
        {
            if (hit is not null) mouseLastDragHit = hit;
            return hit;
        }
        var pressed = mousePressHit;
        if (pressed is null) return hit;
        if (mouseDragStarted) return SmoothDragHit(hit, now);
        // Before the drag unlocks, the cursor stays on the pressed point: during
        // ClickProtectionMs, with no hit, over a stage candidate, or while the aim has moved less
        // than DesktopDragDegrees.
        if (now - mousePressedAt < Project.ClickProtectionMs) return pressed;
        if (hit is null || IsStageCandidate(hit.Window)) return pressed;
        if (AngleBetweenHits(pressed, hit) < Project.DesktopDragDegrees) return pressed;
        // A drag that crosses into another window unlocks without smoothing, as there is no shared
        // UV to blend from.
        if (!ReferenceEquals(hit.Window, pressed.Window))
        {
            mouseDragStarted = true;
            mouseDragUnlockedAt = now;
            return mouseLastDragHit = hit;
        }
        mouseDragStarted = true;
        mouseDragUnlockedAt = now;
        return SmoothDragHit(hit, now);
    }

    private PointerHit? SmoothDragHit(PointerHit? hit, double now)
    {
        if (hit is null) return null;
        var pressed = mousePressHit;
        if (pressed is not null && ReferenceEquals(hit.Window, pressed.Window))
        {
            // Smoothstep over 70 ms from unlock: at 35 ms t = 0.5 gives 0.5, and at 17.5 ms t =
            // 0.25 gives 0.156 of the way from the pressed UV.
            var amount = (float)Math.Clamp((now - mouseDragUnlockedAt) / 70d, 0, 1);
            // The record copy leaves the caller's hit unchanged.
            var clone = hit with { Uv = Vector2.Lerp(pressed.Uv, hit.Uv, amount * amount * (3 - 2 * amount)) };
            hit = clone;
        }
        return mouseLastDragHit = hit;
    }

    private PointerHit? ResolveMouseHit(int hand, PointerHit? hit)
    {
        if (mouseHand != hand || (desktopInput.TouchMode && mouseButton == 2)) return hit;
        // For the mouse hand, the last drag hit comes first, then the press hit, then the live
        // hit.
        return mouseLastDragHit ?? mousePressHit ?? hit;
    }

    private float AngleBetweenHits(PointerHit pressed, PointerHit hit)
    {
        if (pressed.Surface is { } source && pointer.Hand >= 0)
        {
            // Maps the pressed UV to a world point: UV (0.5, 0.5) is the surface centre, and Y is
            // flipped because UV grows downward.
            var target = MatrixMath.Translate(source.Pose, (pressed.Uv.X - 0.5f) * source.Width,
                (0.5f - pressed.Uv.Y) * source.Height, 0f).Translation;
            var ray = hands[pointer.Hand].RayPose;
            var current = Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, ray));
            var delta = target - ray.Translation;
            // If the ray starts on the target, 180 is returned so the drag threshold is always
            // passed.
            if (delta.LengthSquared() < 0.000001f) return 180;
            return MathF.Acos(Math.Clamp(Vector3.Dot(current, Vector3.Normalize(delta)), -1, 1)) * 180f / MathF.PI;
        }
        var uvDelta = hit.Uv - pressed.Uv;
        // Fallback with no surface or pointer hand: the UV change is weighted 0.6 on X and 0.4 on
        // Y and read as an angle at the pressed distance; for example, 0.1 on X at 1 m gives about
        // 3.4 degrees.
        return MathF.Atan2(new Vector2(uvDelta.X * 0.6f, uvDelta.Y * 0.4f).Length(),
            Math.Max(0.001f, pressed.Distance)) * 180f / MathF.PI;
    }

    private bool IsPointerWindow(HubWindow value)
    {
        return pointer.Window == value.Id || FindSourceForWindow(value) is not null;
    }

    private void ReleasePress(bool cancelled = true)
    {
        // Contacts are kept while surface text is opening.
        if (!openingSurfaceText) ReleaseAllContacts();
        settingsReorderHand = -1;
        settingsReorderKey = settingsReorderItemId = string.Empty;
        try
        {
            desktopInput.ReleaseAll(cancelled);
            CaptureDesktopClick(cancelled);
        }
        catch (PauseRequestException ex)
        {
            HandleInputDenied(ex, -1);
        }
        finally { ResetInteractionState(); }
    }

    private void ResetKeyboard()
    {
        practiceRuntime?.ResetKeyboard();
        gpuCapture?.Pause();
        inputAvailabilityNotice?.SetVisible(false);
        helpReadySince = -1;
        if (focusMonitor is not null) focusMonitor.Enabled = false;
        autoKeyboard.Clear();
        keyboardIdle.MarkActivity(FrameTime);
        if (customPlacement) EndCustomPlacement(false);
        ResetWorkspace();
        gesture.Cancel();
        ResetModifierState();
        captureLatch.ClearHeld();
        input?.UpdateActionSets();
        // Both hands must release their triggers first, so a trigger held through the reset does
        // not fire.
        waitForRelease[0] = waitForRelease[1] = true;
        HideAllSurfaces();
        SaveHandStates();
    }

    private void UpdateHover()
    {
        if (dragHand >= 0)
        {
            hoveredSurface = null;
            // During a drag the hover shows the drag kind, with a workspace drag shown as a frame
            // window, and no UV.
            hoverKind = dragKind == Localization.UiStrings.WorkspaceDrag() ? Localization.UiStrings.FrameWindow() : dragKind;
            hoverUv = new Vector2(-1, -1);
            hoverPressed = false;
            return;
        }
        // Without a busy pointer, hand 0 is checked first only when it alone has its trigger down;
        // otherwise hand 1, and then the other hand if that misses.
        var hand = pointer.Busy ? pointer.Hand : hands[0].Trigger && !hands[1].Trigger ? 0 : 1;
        var hit = FindHitTarget(hands[hand], null);
        if (hit is null && !pointer.Busy)
        {
            hand = 1 - hand;
            hit = FindHitTarget(hands[hand], null);
        }
        // While a button is pressed, hover stays on that button for the hand that owns the
        // pointer, even if the ray has moved off it.
        if (buttonPress is not null && pointer.Hand == hand) hit = buttonPress;
        hoveredSurface = hit;
        hoverKind = hit?.Kind ?? string.Empty;
        hoverUv = hit?.Uv ?? Vector2.Zero;
        hoverPressed = hands[hand].Trigger;
    }
}
