/*
 * Turns each frame's controller state for two hands into HUD actions, drags, slider captures and
 * desktop mouse or touch input, and also handles the keyboard-driven text editing and touch-mode
 * switching that this input path relies on. ProcessHands runs the keyboard hands first, then walks
 * hands 0 and 1 through a fixed chain of handlers, where the first handler that claims a hand ends
 * that hand's turn. Shared fields such as pointer, mouseHand, sliderCapture, dragHand and
 * waitForRelease carry a press from the frame it starts to the frames that continue or release it.
 * StabilizeAim rewrites each hand's InteractionAim. HandleKeyPress edits whichever local text
 * buffer is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Per-frame input dispatch; a supplied hitTest replaces FindHitTarget, and syntheticTestInput
    /// requires a desktop test sink and skips the capture check. Handlers that return true set
    /// hoveredDesktop, which later suppresses desktop hover; a break ends processing for both
    /// remaining hands this frame.
    /// </summary>
    void ProcessHands(double now, Func<ControllerState, PointerHit>? hitTest = null, bool syntheticTestInput = false)
    {
        if (syntheticTestInput && !desktopInput.HasTestSink) throw new InvalidOperationException(Localization.UiStrings.XG());
        // Returns a bitmask of hands the keyboard claimed: bit 0 for hand 0, bit 1 for hand 1;
        // those hands are skipped below.
        int grippedHands = ProcessKeyboardHands(now, hitTest, syntheticTestInput);
        if (keyboardForDesktop) { ReleasePress(true); return; }
        // A layout drag is exclusive: while one is active no other hand handling runs.
        if (layoutDragHand >= 0) { UpdateLayoutDrag(hitTest, syntheticTestInput); return; }
        bool hoveredDesktop = false;
        for (int i = 0; i < 2; i++)
        {
            if ((grippedHands & 1 << i) != 0) continue;
            ControllerState hand = hands[i];
            try
            {
            // A hand that loses tracking, binding or aim drops its contact and must go idle before
            // it can act again, so a held trigger cannot fire on reacquire.
            if (!hand.Valid || !hand.Bound || !hand.AimAvailable)
            {
                ReleaseContact(i, true);
                waitForRelease[i] = true;
                if (pointer.Hand == i) { ReleasePress(true); }
                continue;
            }
            // Stays blocked until HeldStateTracker reports the hand idle, which swallows the rest
            // of a press that began in another mode.
            if (waitForRelease[i])
            {
                ReleaseContact(i, true);
                if (HeldStateTracker.IsIdle(hand)) waitForRelease[i] = false;
                continue;
            }
            PointerHit? direct = hitTest is null ? FindHitTarget(hand, null) : hitTest(hand);
            if (TryHandleHoverExit(i, direct)) { hoveredDesktop = true; continue; }
            // During local text editing, window hits are ignored so pointing at a window cannot
            // steal input from the editor.
            if (LocalTextEditing && direct?.Kind == Localization.UiStrings.WindowHit()) direct = null;
            // A held surface whose publication is not current absorbs the hand unless it is
            // gripping or the surface is the one being resized.
            if (direct is not null && surfaces(direct.Kind) is { } held && !PublicationCurrent(direct.Kind, held) && !hand.Grip &&
                windowResize?.Key != direct.Kind)
            {
                hoveredDesktop = true;
                continue;
            }
            // When a button drag was handled and the trigger is up, break skips hand 1 for this
            // frame.
            if (TryHandleButtonDrag(i, hand, direct)) { hoveredDesktop = true; if (!hand.Trigger) break; continue; }
            // Trigger rising edge (held now, not held on the previous frame): clears focus and
            // confirmation state before any handler acts on the press.
            if (hand.Trigger && !previousTrigger[i])
            {
                ClearFocusCandidates();
                ResetPendingConfirmations(direct);
                ReconcileOpacityTarget(direct);
                HandleToolbarPress(direct);
            }
            // Without a synthetic test, a hand the input layer has not captured gets no further
            // handling.
            if (!syntheticTestInput && input is not null && !input.IsCaptured(i)) continue;
            if (HandlePresetChooserInput(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (HostInteract(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (TryHandleResizeGesture(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (UpdateContact(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (HandleWidgetPointer(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (HandleAddChooserInput(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (HandleKeyboardTrigger(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            // A trigger press on anything other than the source window closes an open source
            // picker.
            if (sourcePicker != Localization.UiStrings.Bx() && direct is not null && direct.Kind != Localization.UiStrings.SourceWindow() && hand.Trigger && !previousTrigger[i]) EndSourcePicker();
            if (HandleSourceInput(i, hand, direct, now)) continue;
            if (HandleReorderInput(i, hand, direct)) continue;
            if (HandlePanInput(i, hand, direct)) continue;
            if (TryStickStageScroll(direct, hand, now)) continue;
            if (TryHandleComponentScroll(i, direct, hand, now)) continue;
            // Closing the workspace selector from the settings window returns from the whole
            // method and makes the hand wait for release, so the same press does not also click
            // beneath.
            if (direct?.Kind == Localization.UiStrings.SettingsWindow() && workspaceSelect != Localization.UiStrings.Bx() && !hand.Grip && hand.Trigger && !previousTrigger[i] &&
                CloseWorkspaceSelect(direct)) { waitForRelease[i] = true; return; }
            if (!pointer.Busy || pointer.Hand == i)
            {
                if (dragHand < 0 && !hand.Grip && hand.Trigger && !previousTrigger[i])
                {
                    // A settings layout click ends processing for both hands this frame.
                    if (direct?.Kind == Localization.UiStrings.SettingsWindow() && HandleLayoutClick(i, direct)) return;
                }
            }
            // Double-click detection only applies to window hits that are not stage candidates.
            if (direct?.Kind == Localization.UiStrings.WindowHit() && !IsStageCandidate(direct.Window!) && hand.Trigger && !previousTrigger[i])
                direct = ApplyDoubleClick(direct, i, now);
            if (hand.Grip)
            {
                // Drag targeting runs on the grip's rising edge, or again during a workspace drag
                // held at least ModifierDoubleTapMs, which lets a long grip retarget.
                if (!previousGrip[i] || dragKind == Localization.UiStrings.WorkspaceDrag() && clock.Elapsed.TotalMilliseconds - dragStartedAt >= ModifierDoubleTapMs)
                    if (TryBeginDragTarget(i, direct)) continue;
            }
            // On a new grip with no drag in progress, the first matching branch picks the drag
            // kind; the order decides priority when a hit fits several.
            if (dragHand < 0 && hand.Grip && !previousGrip[i])
            {
                // Wrist surfaces can only be dragged by the hand without the wrist: with the wrist
                // on the right (index 1), only hand 0 starts this drag.
                if ((direct?.Kind == Localization.UiStrings.WristWindow() || direct?.Kind == Localization.UiStrings.WristDateWindow() || direct?.Kind == Localization.UiStrings.WristRingHit() || direct?.Kind == Localization.UiStrings.HandWristToolbar()) &&
                    i != (Project.Wrist.RightHand ? 1 : 0)) BeginDrag(i, Localization.UiStrings.WristWindow(), null);
                else if (direct?.Kind == Localization.UiStrings.WorkspaceActions() || direct?.Kind == Localization.UiStrings.KeyboardLauncher()) BeginDrag(i, Localization.UiStrings.WorkspaceActions(), null);
                else if (direct is not null && MapFromLinkedKey(direct.Kind) is { } grabKind)
                    BeginDrag(i, grabKind == Localization.UiStrings.FrameWindow() ? Localization.UiStrings.HandFrameWindow() : grabKind, null);
                else if (direct?.Window is { } directWindow && Active.ContentWindows.ContainsKey(directWindow.Id))
                    BeginDrag(i, WindowTarget.Content(directWindow.Id), null);
                else if (HandWorkspaceVisible && direct?.Window is not null) BeginDrag(i, Localization.UiStrings.HandFrameWindow(), null);
                else if (direct is not null && IsManagedTarget(direct.Kind))
                    BeginDrag(i, direct.Kind, null);
                else if (direct?.Kind == Localization.UiStrings.WindowHit() && gesture.Phase == WorkspacePhase.Visible &&
                         direct.Window is { } movedWindow &&
                         (edit || gesture.LayoutHeld))
                {
                    // Locked windows are not moved, but the branch still consumes the grip, so
                    // later branches do not start.
                    if (!movedWindow.Locked) BeginDrag(i, Localization.UiStrings.LayoutDrag(), movedWindow);
                }
                else if (direct is not null && (direct.Kind == Localization.UiStrings.WindowHit() || direct.Kind == Localization.UiStrings.MissingSourceHit()))
                {
                    // A plain window or missing-source hit starts a workspace drag only when the
                    // hand is over the group.
                    if (IsHandOverGroup(hand))
                        BeginDrag(i, Localization.UiStrings.WorkspaceDrag(), null);
                }
            }
            // Any active drag or preview phase cancels the pointer press, so dragging never also
            // clicks.
            if (dragHand >= 0 || gesture.Phase == WorkspacePhase.Preview) { ReleasePress(true); continue; }
            if (hand.Grip) { if (pointer.Hand == i) ReleasePress(true); continue; }
            if (pointer.Busy && pointer.Hand != i) continue;
            if (HandleWristTouchpad(i, hand, direct, now)) continue;
            // A stage press, once started, stays with its hand until UpdateStagePress ends it.
            if (stagePressWindow is not null && pointer.Hand == i) { UpdateStagePress(i, hand); continue; }
            // A slider captured by a continuous hit region keeps tracking this hand until the
            // trigger is released or the surface hides.
            if (sliderCapture is { } slider && pointer.Hand == i)
            {
                if (hand.Trigger && sliderSurface is { Visible: true } capturedSurface)
                {
                    if (MatrixMath.TryHitTest(hand.PointerPose, capturedSurface.Pose,
                        out Vector2 local, out _))
                    {
                        // Converts the centred hit offset to logical pixels: Width 2, LogicalWidth
                        // 400, local.X 0.5 gives (0.25 + 0.5) * 400 = 300; with Bounds X 200 and
                        // width 200, the slider gets 0.5.
                        float x = (local.X / capturedSurface.Width + .5f) * capturedSurface.LogicalWidth;
                        slider.Activate((float)Math.Clamp((x - slider.Bounds.X) / slider.Bounds.Width, 0d, 1d));
                        // Zeroing nextUi appears to request an immediate UI refresh, and the same
                        // pattern repeats below.
                        nextUi = 0;
                    }
                }
                else ReleasePress(true);
                continue;
            }
            if (heldKey is not null && pointer.Hand == i) { UpdateHeldKey(i, hand, direct, now); continue; }
            // Branch for a hand that owns a desktop mouse session started by a trigger or button
            // press further down.
            if (mouseHand == i)
            {
                uint captureButtons = GetMouseButtons(hand);
                bool buttonDown = captureButtons != 0;
                // If the ray leaves the window the press began on, the press is released.
                if (!RayTargetsPointerWindow(pointer.Window)) { ReleasePress(true); continue; }
                if (!buttonDown)
                {
                    // On button release, the last position goes to the last drag hit, or to the
                    // press hit if there was no drag, then the press ends with false instead of
                    // true.
                    PointerHit? releaseHit = mouseLastDragHit ?? mousePressHit;
                    if (releaseHit?.Window is { } pointerWindow && !IsStageCandidate(pointerWindow) &&
                        IsPointerWindow(pointerWindow) &&
                        FindSourceWithFrame(pointerWindow) is { } target &&
                        !captureFailures.ContainsKey(pointerWindow.SourceId))
                        SendPointerToDesktop(target, releaseHit.Uv);
                    ReleasePress(false);
                    continue;
                }
                // While buttons are held, button state is applied before any stage drag or pointer
                // move.
                ApplyMouseButtons(captureButtons);
                if (TryBeginStageDrag(i, hand, direct, now)) continue;
                direct = ResolveDragHit(direct, now);
                if (direct?.Window is { } currentWindow && !IsStageCandidate(currentWindow) &&
                    IsPointerWindow(currentWindow) &&
                    FindSourceWithFrame(currentWindow) is { } currentTarget &&
                    !captureFailures.ContainsKey(currentWindow.SourceId))
                    SendPointerToDesktop(currentTarget, direct.Uv);
                else desktopInput.SendRelativeMotion();
                ApplyScroll(hand, now);
                continue;
            }
            // Stage candidate windows take only trigger presses; a press starts a stage press and
            // ends processing for both hands.
            if (direct?.Kind == Localization.UiStrings.WindowHit() && IsStageCandidate(direct.Window!))
            {
                if (hand.Trigger && !previousTrigger[i]) { BeginStagePress(i, direct.Window!); return; }
                continue;
            }
            if (isPractice && HandleWindowClick(i, hand, direct, now)) { hoveredDesktop = true; continue; }
            if (hand.Trigger && !previousTrigger[i])
            {
                // surfaces is checked first, so a held view overrides every other kind; unmatched
                // kinds fall back to GetHitsForKey.
                List<HitRegion>? actions = direct?.Kind switch
                {
                    string kind when surfaces(kind) is { } heldView => heldView.Hits,
                    string kind when kind == Localization.UiStrings.MissingSourceHit() => direct!.Window?.Id is { } windowId && missingSourceHits.TryGetValue(windowId, out List<HitRegion>? missing) ? missing : null,
                    string kind when kind == Localization.UiStrings.PracticeActions() => practiceActionHits,
                    string kind when kind == Localization.UiStrings.StageList() => stageListHits,
                    string kind when kind == Localization.UiStrings.KeyboardLauncher() => keyboardLauncherHits,
                    string kind when kind == Localization.UiStrings.WorkspaceActions() => workspaceActionHits,
                    string kind when kind == Localization.UiStrings.KeyboardWindow() => keyboardHits,
                    string kind when kind == Localization.UiStrings.WristWindow() => wristHits,
                    string kind when kind == Localization.UiStrings.WristDateWindow() => wristDateHits,
                    string kind when kind == Localization.UiStrings.SettingsWindow() => settingsHits,
                    string kind when kind == Localization.UiStrings.SourceWindow() => sourceHits,
                    string kind when kind == Localization.UiStrings.ToolsHit() => toolHits,
                    _ => direct is null ? null : GetHitsForKey(direct.Kind)
                };
                // Any hit with an action list counts as handled and breaks out of the loop, even
                // when no region lies under the pointer.
                if (direct is not null && actions is not null)
                {
                    // The keyboard window uses fixed KeyboardWidth and KeyboardHeight instead of
                    // the surface's logical size, so its hit regions use keyboard coordinates.
                    int actionWidth = direct.Kind == Localization.UiStrings.KeyboardWindow() ? KeyboardWidth : direct.Surface.LogicalWidth;
                    int actionHeight = direct.Kind == Localization.UiStrings.KeyboardWindow() ? KeyboardHeight : direct.Surface.LogicalHeight;
                    HitRegion? triggered = HudPainter.FindHitAt(actions,
                        direct.Uv.X, direct.Uv.Y, actionWidth, actionHeight);
                    if (triggered is not null)
                    {
                        // One-shot regions outside the keyboard go to SetButtonPress rather than
                        // being activated here.
                        if (!triggered.Continuous && direct.Kind != Localization.UiStrings.KeyboardWindow())
                        {
                            SetButtonPress(i, direct, triggered);
                            hoveredDesktop = true;
                            break;
                        }
                        // A continuous region becomes the captured slider only if this hand can
                        // take the pointer; either way it still activates below.
                        if (triggered.Continuous && pointer.TryAcquire(i, null))
                        {
                            if (!KeepsFocus(direct.Kind)) FocusPanel(null);
                            sliderCapture = triggered;
                            sliderSurface = direct.Surface;
                        }
                        if (direct.Kind == Localization.UiStrings.KeyboardWindow()) keyboardIdle.MarkActivity(now);
                        // Keyboard keys mark activity and start key repeat for the hand.
                        if (direct.Kind == Localization.UiStrings.KeyboardWindow()) RepeatHeldKey(i, triggered, now);
                        PulseHaptic(i);
                        // Activation value is the fraction across the region: Uv.X 0.5 at width
                        // 400 gives 200; Bounds X 150 and width 100 give 0.5, clamped to 0 to 1.
                        triggered.Activate((float)Math.Clamp(
                            (direct.Uv.X * actionWidth - triggered.Bounds.X) / triggered.Bounds.Width, 0d, 1d));
                        nextUi = 0;
                    }
                    hoveredDesktop = true;
                    break;
                }
                // A trigger press on a window with no action list selects it and, outside edit or
                // layout mode, starts a desktop mouse press that later frames continue through the
                // mouseHand branch.
                if (direct?.Window is { } selectedWindow)
                {
                    selected = selectedWindow;
                    nextUi = 0;
                    if (!edit && !gesture.LayoutHeld && desktopInput.Enabled &&
                        FindSourceWithFrame(selectedWindow) is { } selectTarget &&
                        !captureFailures.ContainsKey(selectedWindow.SourceId) && pointer.TryAcquire(i, selectedWindow.Id))
                    {
                        SyncTouchMode(direct);
                        desktopInput.MoveTo(selectTarget, direct.Uv.X, direct.Uv.Y,
                            (GetMouseButtons(hand) & 40u) != 0u, true, false);
                        BeginMousePress(direct, now);
                        mouseButton = 2u;
                        ApplyMouseButtons(GetMouseButtons(hand));
                        mouseHand = i;
                        desktopHoverHand = i;
                        hoverPosition = null;
                        ApplyScroll(hand, now);
                    }
                }
            }
            // Any pointer owner, including this hand just now, stops wheel and secondary-button
            // handling.
            if (pointer.Busy) continue;
            if (!edit && !gesture.LayoutHeld && direct?.Window is { } wheelWindow &&
                FindSourceWithFrame(wheelWindow) is { } wheelTarget &&
                !captureFailures.ContainsKey(wheelWindow.SourceId))
            {
                // Each of the three buttons starts a press only on its rising edge.
                bool pressed = (hand.RightClick && !previousRightClick[i]) || (hand.Middle && !previousMiddle[i]) ||
                               hand.Secondary && !previousSecondary[i];
                if (pressed && desktopInput.Enabled &&
                    pointer.TryAcquire(i, wheelWindow.Id))
                {
                    SyncTouchMode(direct);
                    desktopInput.MoveTo(wheelTarget, direct.Uv.X, direct.Uv.Y, true, true, false);
                    // The press button code is 8 for RightClick and 32 for the middle or secondary
                    // buttons.
                    mouseButton = (uint)(hand.RightClick ? 8 : 32);
                    BeginMousePress(direct, now);
                    ApplyMouseButtons(GetMouseButtons(hand));
                    mouseHand = i;
                    desktopHoverHand = i;
                    hoverPosition = null;
                    ApplyScroll(hand, now);
                    break;
                }
                // Scrolling starts once either stick axis passes 0.3 in magnitude and now has
                // passed nextScroll.
                if (desktopInput.Enabled && now > nextScroll &&
                    (Math.Abs(hand.Scroll) > 0.3f || Math.Abs(hand.ScrollX) > 0.3f))
                {
                    SyncTouchMode(direct);
                    desktopInput.MoveTo(wheelTarget, direct.Uv.X, direct.Uv.Y, true, true, false);
                    desktopHoverHand = i;
                    hoverPosition = null;
                    ApplyScroll(hand, now);
                    break;
                }
            }
            }
            catch (PauseRequestException exception) { HandleInputDenied(exception, i); }
        }
        // Any claimed hand clears desktop hover; otherwise hover is recomputed from the same hit
        // test.
        if (hoveredDesktop) { desktopHoverHand = -1; hoverPosition = null; }
        else UpdateHover(hitTest, syntheticTestInput);
    }

    /// <summary>
    /// Filters each hand's ray into InteractionAim; the hand is copied with `with` and written back
    /// into hands[i].
    /// </summary>
    void StabilizeAim(double now)
    {
        for (int i = 0; i < 2; i++)
        {
            ControllerState hand = hands[i];
            // Aim counts as interactive only when tracked, not gripping, and no drag or preview is
            // running.
            bool interactive = hand.Valid && hand.AimAvailable && !hand.Grip &&
                               dragHand < 0 && gesture.Phase != WorkspacePhase.Preview;
            // && binds tighter than ||, so the stabilizer resets for a slider held by this hand,
            // or for this hand's settings pan or source scroll, letting aim follow the ray without
            // lag while dragging values.
            if (pointer.Hand == i && sliderCapture is not null || settingsPanHand == i || sourceScrollHand == i)
                pointerStabilizers[i].Reset();
            hands[i] = hand with
            {
                InteractionAim = pointerStabilizers[i].Filter(hand.RayPose, hand.Device, now,
                    hand.Trigger || hand.RightClick || hand.Middle, interactive,
                    Project.ClickProtectionMs)
            };
        }
    }

    /// <summary>
    /// Joins the rename id, the local buffer text, caret, anchor and caps flag with a separator; a
    /// null buffer gives empty segments.
    /// </summary>
    string PresetNameState => $"{renameWorkspace}{Localization.UiStrings.jr()}{LocalTextBuffer?.Text}{Localization.UiStrings.jr()}{LocalTextBuffer?.Caret}{Localization.UiStrings.jr()}{LocalTextBuffer?.Anchor}{Localization.UiStrings.jr()}{presetNameCaps}";
    bool KeyboardInputEnabled => Project.DesktopInputEnabled || LocalTextEditing;

    /// <summary>
    /// Does nothing if a rename is already open; ends number and text edits first so only one
    /// editor holds the keyboard.
    /// </summary>
    void BeginPresetRename()
    {
        if (presetNameEdit is not null) return;
        EndNumberEdit();
        EndTextEdit(false, false);
        // Stores whether the keyboard was open so that committing or Escape can hide it again only
        // if rename opened it.
        keyboardBeforeRename = keyboardOpen;
        ShowKeyboard(false);
        ResetModifierState();
        renameWorkspace = Active.Id;
        presetNameEdit = new TextEditBuffer(Active.Name);
        presetNameCaps = false;
        nextUi = 0;
    }

    void EndPresetRename()
    {
        // Also drops any pending paste task; keyboard visibility is left to the caller.
        if (presetNameEdit is null) return;
        presetNameEdit = null;
        presetNamePaste = null;
        renameWorkspace = null;
        ResetModifierState();
        nextUi = 0;
    }

    /// <summary>
    /// WorkspacePresets.Name may throw ArgumentException; the message is then shown and the rename
    /// stays open so the user can correct it.
    /// </summary>
    void CommitPresetRename()
    {
        TextEditBuffer? edit = presetNameEdit;
        if (edit is null) return;
        try
        {
            string name = WorkspacePresets.Name(edit.Text);
            ApplyKeyboardText(name);
            EndPresetRename();
            if (!keyboardBeforeRename) HideKeyboard();
            TrySaveProject();
        }
        catch (ArgumentException exception) { ShowNotice(exception.Message); }
    }

    /// <summary>
    /// Shows the live buffer while renaming, otherwise the active preset name; BeginPresetRename is
    /// the field's activation callback.
    /// </summary>
    void ShowPresetNameEditor(HudPainter renderer, Rect bounds)
    {
        renderer.DrawTextField(presetNameEdit?.Text ?? Active.Name, bounds, BeginPresetRename,
            presetNameEdit is not null, Localization.UiStrings.Ug(), presetNameEdit, ResetUiTimer, GetPresetNameBuffer, false, false);
    }

    /// <summary>
    /// Polls the paste task started by a paste shortcut; nothing happens until it completes, and a
    /// faulted or null result is dropped.
    /// </summary>
    void ApplyPastedText()
    {
        Task<string?>? task = presetNamePaste;
        if (task?.IsCompleted != true) return;
        presetNamePaste = null;
        if (task.IsCompletedSuccessfully && task.Result is { } pasted &&
            LocalTextBuffer is { } edit)
        {
            // Inserts into whatever local buffer is active when the task finishes, not necessarily
            // the one that requested the paste.
            edit.Insert(pasted);
            CommitTextEdit();
            nextUi = 0;
        }
    }

    /// <summary>
    /// Returns false only when no local text buffer exists; otherwise every key is consumed, even
    /// keys that insert nothing.
    /// </summary>
    bool HandleKeyPress(ushort keyCode, ushort[] modifiers)
    {
        TextEditBuffer? edit = LocalTextBuffer;
        if (edit is null) return false;
        // An empty modifiers array falls back to the latched on-screen keyboard modifiers.
        ushort[] active = modifiers.Length == 0 ? keyboardModifiers.ToArray() : modifiers;
        bool shift = active.Contains((ushort)16);
        bool control = active.Contains((ushort)17);
        // Marks each pending modifier press as used, so a modifier tap counts as a combination
        // instead of a lone tap.
        foreach (ModifierPress press in modifierPresses) if (press is not null) press.Used = true;
        // Number edits take precedence: key 27 cancels and key 13 commits before text or rename
        // handling.
        if (settingNumberEdit is { } numberEdit && keyCode == 27)
        {
            EndNumberEdit();
            if (!numberEdit.KeyboardWasOpen) HideKeyboard();
            return true;
        }
        if (settingNumberEdit is not null && keyCode == 13)
        {
            CommitNumberEdit();
            return true;
        }
        // Key 27 cancels an extension text request if one exists, otherwise it ends the preset
        // rename; either way the keyboard is hidden only if it was closed before.
        if (keyCode == 27)
        {
            if (extensionText is { } request)
            {
                EndTextEdit(true, false);
                if (!request.KeyboardWasOpen) HideKeyboard();
            }
            else
            {
                EndPresetRename();
                if (!keyboardBeforeRename) HideKeyboard();
            }
            return true;
        }
        if (keyCode == 13)
        {
            // In a multiline extension field, key 13 inserts a line break unless control is held,
            // in which case it triggers the form action.
            if (extensionText is not null && edit.Multiline && !control)
            {
                edit.Insert(Localization.UiStrings.iB());
                CommitTextEdit();
                nextUi = 0;
            }
            else if (extensionText is not null) ActivateTextFormAction();
            else CommitPresetRename();
            return true;
        }
        if (control)
        {
            if (keyCode == 65) edit.SelectAll();
            else if (keyCode is 67 or 88)
            {
                // Copy (67) and cut (88) do nothing on an empty buffer; cut also replaces the
                // selection through Insert.
                if (edit.Length > 0)
                {
                    ClipboardMonitor.Shared.AddTextAsync(edit.Selection);
                    if (keyCode == 88) edit.Insert(Localization.UiStrings.Bx());
                }
            }
            else if (keyCode == 86 && presetNamePaste is null)
                presetNamePaste = ClipboardMonitor.Shared.GetCurrentTextAsync();
        }
        else if (!active.Contains((ushort)18) && !active.Contains((ushort)91))
            switch (keyCode)
            {
                case 8: edit.Delete(true); break;
                case 46: edit.Delete(false); break;
                case 37: edit.Step(-1, shift); break;
                case 39: edit.Step(1, shift); break;
                // Vertical keys move the caret only in multiline buffers.
                case 38: if (edit.Multiline) edit.Line(-1, shift); break;
                case 40: if (edit.Multiline) edit.Line(1, shift); break;
                case 36: edit.Move(0, shift); break;
                case 35: edit.Move(edit.Text.Length, shift); break;
                // Key 20 flips presetNameCaps, which changes letter case for any active buffer,
                // not just rename.
                case 20: presetNameCaps = !presetNameCaps; break;
                case 32: edit.Insert(Localization.UiStrings.fN()); break;
                default:
                    // Letters use shift XOR caps: key 65 with neither gives 65 + 32 = 'a', with
                    // shift gives 'A', and with both gives 'a'.
                    if (keyCode is >= 65 and <= 90) edit.Insert(((char)(keyCode + (shift ^ presetNameCaps ? 0 : 32))).ToString());
                    else if (keyCode is >= 48 and <= 57) edit.Insert(shift && keyCode - 48 < Localization.UiStrings.XJ().Length ? Localization.UiStrings.XJ()[keyCode - 48].ToString() : ((char)keyCode).ToString());
                    else if (keyCode is >= 96 and <= 105) edit.Insert((keyCode - 96).ToString());
                    else
                    {
                        string punctuation = keyCode switch
                        {
                            192 => Localization.UiStrings.Xj(), 189 => Localization.UiStrings.XK(), 187 => Localization.UiStrings.Xk(), 219 => Localization.UiStrings.XL(),
                            221 => Localization.UiStrings.Xl(), 220 => Localization.UiStrings.XM(), 186 => Localization.UiStrings.Xm(), 222 => Localization.UiStrings.XN(),
                            188 => Localization.UiStrings.Xn(), 190 => Localization.UiStrings.XO(), 191 => Localization.UiStrings.Xo(), 110 => Localization.UiStrings.XP(),
                            111 => Localization.UiStrings.Xp(), 106 => Localization.UiStrings.XQ(), 107 => Localization.UiStrings.Xq(), 109 => Localization.UiStrings.XR(),
                            _ => Localization.UiStrings.Bx()
                        };
                        // Each punctuation string holds the unshifted character at index 0 and the
                        // shifted one at index 1; unmapped keys insert nothing.
                        if (punctuation.Length > 0) edit.Insert(punctuation[shift ? 1 : 0].ToString());
                    }
                    break;
            }
        // Every handled key clears modifier latches and commits the buffer.
        ClearModifierLatches();
        SyncKeyboardModifiers();
        CommitTextEdit();
        nextUi = 0;
        return true;
    }

    #region Desktop Hover and Touch
    /// <summary>
    /// A hit without a window uses the project-wide touch mode.
    /// </summary>
    bool GetWindowCapture(PointerHit hit)
    {
        if (hit.Window is not { } window) return Project.DesktopTouchMode;
        return IsWindowTouchMode(window);
    }

    /// <summary>
    /// Priority: a hand panel bound to the visible target, then the content window's placement,
    /// then the project default.
    /// </summary>
    bool IsWindowTouchMode(HubWindow window)
    {
        string surface = Active.ContentWindows.ContainsKey(window.Id)
            ? WindowTarget.Content(window.Id) : Localization.UiStrings.FrameWindow();
        string target = ResolveVisibleTarget(surface);
        if (target.Length > 0 && FindHandPanel(target) is { } binding) return binding.DesktopTouchMode;
        return Active.ContentWindows.TryGetValue(window.Id, out ContentWindowPlacement? placement)
            ? placement.DesktopTouchMode : Project.DesktopTouchMode;
    }

    /// <summary>
    /// Flips touch mode for one content window and makes both hands wait for release, so a held
    /// trigger does not act under the new mode.
    /// </summary>
    void ToggleTouchModeFor(ContentWindowState hit)
    {
        autoKeyboard.Invalidate();
        ReleasePress(true);
        hit.State.DesktopTouchMode = !hit.State.DesktopTouchMode;
        desktopInput.TouchMode = hit.State.DesktopTouchMode;
        waitForRelease[0] = waitForRelease[1] = true;
        hoverPosition = null;
        nextUi = nextAccessories = 0;
    }

    /// <summary>
    /// Changes the desktop touch mode only when it differs from the window's mode, clearing the
    /// hover position so it is not reused across modes.
    /// </summary>
    void SyncTouchMode(PointerHit hit)
    {
        bool touch = GetWindowCapture(hit);
        if (desktopInput.TouchMode == touch) return;
        desktopInput.TouchMode = touch;
        hoverPosition = null;
    }

    /// <summary>
    /// Toggles the project-wide touch mode by passing no binding.
    /// </summary>
    void ShowPresetError() => ToggleTouchMode(null);

    void ToggleTouchMode(HandPanelBinding? binding)
    {
        autoKeyboard.Invalidate();
        ReleasePress(true);
        // A null binding flips the project setting; otherwise only that panel flips, and the
        // desktop mode follows whichever changed.
        if (binding is null) Project.DesktopTouchMode = !Project.DesktopTouchMode;
        else binding.DesktopTouchMode = !binding.DesktopTouchMode;
        desktopInput.TouchMode = binding?.DesktopTouchMode ?? Project.DesktopTouchMode;
        waitForRelease[0] = waitForRelease[1] = true;
        hoverPosition = null;
        nextUi = nextAccessories = 0;
    }
    #endregion

    #region Keyboard Model
    bool ShowKeyboardVoice => !isPractice && Project.ShowVoiceInputButton;
    /// <summary>
    /// Layout is clamped to 0 to 2; when uacDesktop is blocked the provider slot is skipped and the
    /// project value is used directly.
    /// </summary>
    int KeyboardLayout => uacDesktop?.Blocked ?? false
        ? Math.Clamp(Project.KeyboardLayout, 0, 2)
        : ResolveProviderSlot(Localization.UiStrings.jt(), Math.Clamp(Project.KeyboardLayout, 0, 2));
    /// <summary>
    /// Parses the keyboard-type provider's value only when it changes and reuses the cached layout
    /// otherwise; with no provider, or when blocked, it returns null but keeps the cache.
    /// </summary>
    KeyboardLayoutDefinition? CustomKeyboard
    {
        get
        {
            if (uacDesktop?.Blocked ?? false) return null;
            HostProviderState? provider = extensionSnapshot.Providers
                .FirstOrDefault(state => state.Slot is KnownExtensions.KeyboardType);
            if (provider is null) return null;
            if (!provider.Value.Equals(customKeyboardValue))
            {
                customKeyboardValue = provider.Value;
                customKeyboardLayout = ExtensionJson.Read<KeyboardLayoutDefinition>(provider.Value);
            }
            return customKeyboardLayout;
        }
    }
    #endregion
}
