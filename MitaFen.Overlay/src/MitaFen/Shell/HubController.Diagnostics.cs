/*
 * Runs a sequence of self-checks against HubController, each building a throwaway controller in a
 * using block so it is disposed before the next scenario starts. Each scenario sets up windows,
 * poses, controller states or pointer ownership directly through internal fields, drives the
 * controller through gesture, projection, tick, drag or release calls, then hands a boolean
 * condition and a Korean failure message to the caller's check callback. One EventRecorder is
 * shared across scenarios as the controller's event hook; its flags and lists are reset before
 * each block that uses it. The first and fourth constructor arguments change per scenario.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Results go through check rather than exceptions, so every scenario still runs when an
    /// earlier condition is false; the callback gets the condition first and the message second.
    /// </summary>
    internal static void RunChecks(Action<bool, string> check)
    {
        // This recorder serves as the hook for several later scenarios; its fields are reassigned
        // before each use so no scenario reads events left by another.
        var recorder = new EventRecorder();
        using (var workspace = new HubController(DelegateCache.Instance.OnSearch, false, null, DelegateCache.Instance.OnLimit, null, null, null, false))
        {
            // Double grab on the head target followed by CommitPreview happens before the window
            // list is replaced; the first check expects the hand not to count as over the group
            // while the projection has not yet completed.
            workspace.gesture.DoubleGrab(FollowTarget.Head);
            workspace.gesture.CommitPreview();
            workspace.Active.Windows.Clear();
            // A single 320x180 window at the origin with the group translated to z = -1; the
            // controller at (0.4, -0.225, 0) is the pose tested against it.
            workspace.Active.Windows.Add(new() { X = 0, Y = 0, Width = 320, Height = 180 });
            workspace.groupPose = Matrix4x4.CreateTranslation(0, 0, -1);
            var pinnedFront = new ControllerState(1, true, Matrix4x4.CreateTranslation(0.4f, -0.225f, 0), true, false, 0, true, false, 0, false,
                false, null, true, null, null, false, false, false);
            check(!workspace.IsHandOverGroup(pinnedFront), "고정된 전면 창은 Stage 전환을 방해하지 않아야 합니다.");
            // Completing the projection is the only change between the two checks, so the second
            // result isolates the effect of the transition ending.
            workspace.projection.Complete();
            check(workspace.IsHandOverGroup(pinnedFront), "전환 종료 직후 다시 잠긴 전면 창은 Stage 환경 순환을 중단해야 합니다.");
        }

        using (var workspace = new HubController(DelegateCache.Instance.OnDescribe, false, null, DelegateCache.Instance.OnPage, null, null, null, false))
        {
            // Hand 0 takes the pointer with no window and button 2 is pressed, so the denied-input
            // handler starts from a held mouse state; afterwards the check expects input still
            // enabled, the pointer free and mouseHand negative.
            workspace.pointer.TryAcquire(0, null);
            workspace.mouseHand = 0;
            workspace.desktopInput.PressButton(2u);
            workspace.HandleInputDenied(new PauseRequestException(Localization.UiStrings.aEq(), false), -1);
            check(workspace.Project.DesktopInputEnabled && workspace.desktopInput.Enabled && !workspace.pointer.Busy
                && workspace.mouseHand < 0,
                "메뉴 옵션으로 변경된 값은 입력 대상이 아직 이동 모드여도 이후 마우스 조작에 유지되어야 합니다.");
        }

        // With denyDown set the recorder refuses the press, and PauseRequestException from
        // PressButton is caught and passed to HandleInputDenied.
        recorder.denyDown = true;
        recorder.scopedEvents = new List<uint>();
        using (var workspace = new HubController(DelegateCache.Instance.OnHeader, false, null, recorder.RecordScopedEvent, null, null, null, false))
        {
            try { workspace.desktopInput.PressButton(2u); }
            catch (PauseRequestException ex) { workspace.HandleInputDenied(ex, -1); }
            check(workspace.Project.DesktopInputEnabled && workspace.desktopInput.Enabled && !recorder.scopedEvents.Contains(4u),
                "Alt 탭으로 마우스 모드가 해제되는 순간 클릭된 이전 창에 Windows 우클릭 메뉴가 표시되지 않아야 합니다.");
            // Once presses are allowed again, a full press and ReleaseAll must leave exactly two
            // recorded events, 2 then 4, in that order.
            recorder.denyDown = false;
            workspace.desktopInput.PressButton(2u);
            workspace.desktopInput.ReleaseAll(false);
            check(recorder.scopedEvents.Count == 2 && recorder.scopedEvents[0] == 2u && recorder.scopedEvents[1] == 4u,
                "Alt 탭으로 복귀한 입력은 우클릭도 통과시켜야 합니다.");
            // MakeInputError is checked for two codes: 49153 must not set PauseAll, while 4 must.
            check(!InputSender.MakeInputError(49153u).PauseAll && InputSender.MakeInputError(4u).PauseAll,
                "조이스틱 한계 사격모드 중에는 마우스 모드를 차단해야 합니다.");
        }

        // Reset so the check below can require exactly one hover attempt after the first tick.
        recorder.hoverAttempts = 0;
        using (var workspace = new HubController(DelegateCache.Instance.OnFooterText, false, null, recorder.RejectHover, null, null, null, false))
        {
            var windows = new WindowPair();
            workspace.Project = new HubProject();
            workspace.groupPose = Matrix4x4.CreateTranslation(0, 0, -1);
            var source = new CaptureSource(Localization.UiStrings.aET(), Localization.UiStrings.aEt(),
                new Rectangle(0, 0, 800, 600), 60, Localization.UiStrings.Bx(), IntPtr.Zero, Localization.UiStrings.Bx(), Localization.UiStrings.Bx());
            workspace.Sources = new() { source };
            // Two windows from one source: index 0 becomes the stage front window and index 1 is
            // stored in the WindowPair whose CreateBindingForDevice is passed to TickScene.
            workspace.AddWindowFromSource(source); workspace.AddWindowFromSource(source);
            windows.front = workspace.Active.Windows[0]; windows.thumbnail = workspace.Active.Windows[1];
            workspace.Active.StageMode = true; workspace.Active.StageWindowId = windows.front.Id;
            workspace.gesture.DoubleGrab(FollowTarget.Head); workspace.gesture.CommitPreview(); workspace.projection.Complete();
            workspace.hands[0] = new ControllerState(1, true, Matrix4x4.Identity, false, false, 0, true, false, 0, false,
                false, null, true, null, null, false, false, false);
            workspace.hands[1] = new ControllerState(2, true, Matrix4x4.Identity, false, false, 0, true, false, 0, false,
                false, null, true, null, null, false, false, false);
            // Both release waits start cleared so each check can tell which hand a tick set
            // waiting.
            workspace.waitForRelease[0] = workspace.waitForRelease[1] = false;
            workspace.TickScene(0, windows.CreateBindingForDevice);
            check(recorder.hoverAttempts == 1 && !workspace.waitForRelease[0] && !workspace.waitForRelease[1],
                "마우스 모드 입력에 성공하면 해제 대기 관리 손잡이를 건드리지 않아야 합니다.");
            // A second tick with unchanged hands must not reach the hover hook again; the count
            // stays at 1.
            workspace.TickScene(1, windows.CreateBindingForDevice);
            check(recorder.hoverAttempts == 1, "마우스 모드 입력 성공 후 잔여 프롤로그 상태를 호출하지 않아야 합니다.");
            // The with expressions copy each state with only Trigger changed, so poses and other
            // fields stay as before.
            workspace.hands[0] = workspace.hands[0] with { Trigger = true }; workspace.hands[1] = workspace.hands[1] with { Trigger = true };
            workspace.TickScene(2, windows.CreateBindingForDevice);
            // The expected result is a stage press window set and the pointer owned by hand 1,
            // with only hand 0 left waiting for release.
            check(workspace.stagePressWindow is not null && workspace.pointer.Hand == 1,
                "주 손의 미확인 상태가 보조 손의 Stage 조작을 차단하지 않아야 합니다.");
            check(workspace.waitForRelease[0] && !workspace.waitForRelease[1] && workspace.Project.DesktopInputEnabled,
                "입력 성공 전 취소하던 보조 손 해제 대기만 예약하고 다른 손의 제어권을 건드리지 않아야 합니다.");
        }

        // blockedMove starts false and is toggled during the scenario; dragEvents collects every
        // event from the hook.
        recorder.blockedMove = false; recorder.dragEvents = new List<uint>();
        using (var workspace = new HubController(DelegateCache.Instance.OnSubtitle, false, null, recorder.RecordDragEvent, null, null, null, false))
        {
            workspace.Project = new HubProject();
            var source = new CaptureSource(Localization.UiStrings.aEW(), Localization.UiStrings.aEw(),
                new Rectangle(0, 0, 800, 600), 60, Localization.UiStrings.Bx(), IntPtr.Zero, Localization.UiStrings.Bx(), Localization.UiStrings.Bx());
            workspace.Sources = new() { source }; workspace.AddWindowFromSource(source); workspace.AddWindowFromSource(source); workspace.AddWindowFromSource(source);
            workspace.Active.StageMode = true; var front = workspace.Active.Windows[0];
            var middle = workspace.Active.Windows[1]; var top = workspace.Active.Windows[2];
            workspace.gesture.DoubleGrab(FollowTarget.Head); workspace.gesture.CommitPreview();
            workspace.projection.Complete();
            var hand = new ControllerState(1, true, Matrix4x4.Identity, false, true, 0, true, false, 0, false,
                false, null, true, null, null, false, false, false);
            workspace.hands[0] = hand;
            // Hand 0 owns the pointer on the front window with button 2 held before any stage
            // drag, so the drags below run while a desktop press is active.
            workspace.pointer.TryAcquire(0, front.Id); workspace.mouseHand = 0; workspace.desktopInput.PressButton(2u);
            recorder.blockedMove = true;
            var frame = new PointerHit(Localization.UiStrings.WindowHit(), null, new Vector2(0.5f), 1, middle);
            // Each target is hit twice with timestamps 500 apart (200/700, then 800/1300, then
            // 1400/1900), and the stage-window check follows each pair.
            workspace.TryBeginStageDrag(0, hand, frame, 200); workspace.TryBeginStageDrag(0, hand, frame, 700);
            check(ReferenceEquals(workspace.GetStageWindow(), middle) && workspace.pointer.Busy && workspace.Project.DesktopInputEnabled
                && !recorder.dragEvents.Contains(4u),
                "고정되지 않은 Stage 창은 주 손 토글에서 전면으로 회전해야 하며 마우스 이동용 우클릭·작업 표시줄 전환 토글 입력은 현재 상호작용을 방해하지 않고 통과해야 합니다.");
            recorder.blockedMove = false;
            frame = new PointerHit(Localization.UiStrings.WindowHit(), null, new Vector2(0.5f), 1, top);
            workspace.TryBeginStageDrag(0, hand, frame, 800); workspace.TryBeginStageDrag(0, hand, frame, 1300);
            check(ReferenceEquals(workspace.GetStageWindow(), top) && workspace.pointer.Window == front.Id && !recorder.dragEvents.Contains(4u),
                "마우스 모드가 아닌 잠긴 창의 우클릭은 해당 Stage 창을 최상단으로 올려야 합니다.");
            // Bounds for the unmoved source are captured, then a copy moved to (300, 200) is
            // passed in; the check expects the returned bounds to stay equal.
            var bounds = workspace.GetDragCoordinateSource(source).Bounds;
            var moved = source with { Bounds = new Rectangle(300, 200, 800, 600) };
            check(workspace.GetDragCoordinateSource(moved).Bounds == bounds,
                "Stage 모드에서는 씬 동기화에서 창 위치/크기 변경 요청을 모두 거부해야 합니다.");
            frame = new PointerHit(Localization.UiStrings.WindowHit(), null, new Vector2(0.5f), 1, front);
            workspace.TryBeginStageDrag(0, hand, frame, 1400); workspace.TryBeginStageDrag(0, hand, frame, 1900);
            check(ReferenceEquals(workspace.GetStageWindow(), front) && workspace.pointer.Window == front.Id && workspace.pointer.Busy,
                "작업 표시줄 버튼으로 전환되는 상호작용 중 우클릭은 피크 창에 전달하고 즉시 실행을 종료해야 합니다.");
            // The pointer is still busy from the last drag pair when this release runs.
            workspace.ReleasePress(false);
            // ReleasePress(false) must emit the device-four event exactly once. A second release
            // would make the count 2.
            check(recorder.dragEvents.FindAll(DelegateCache.Instance.IsDeviceFour).Count == 1 && !workspace.pointer.Busy,
                "닫힘/읽기 실패 경로는 보조 손 해제를 기다리지 않고 눌린 마우스 단추를 즉시 해제해야 합니다.");
        }

        // With reject set the recorder refuses events, and the first tick's attempt is expected to
        // disable both project and desktop input with the pointer left free.
        recorder.reject = true; recorder.events = new List<uint>();
        using (var workspace = new HubController(DelegateCache.Instance.OnBadge, false, null, recorder.RecordEvent, null, null, null, false))
        {
            var binder = new WindowBinder();
            var source = new CaptureSource(Localization.UiStrings.aEz(), Localization.UiStrings.aeA(),
                new Rectangle(0, 0, 800, 600), 60, Localization.UiStrings.Bx(), IntPtr.Zero, Localization.UiStrings.Bx(), Localization.UiStrings.Bx());
            workspace.Sources = new() { source }; workspace.AddWindowFromSource(source);
            binder.window = workspace.Active.Windows[^1];
            workspace.hands[0] = new ControllerState(1, true, Matrix4x4.Identity, false, true, 0, true, false, 0, false,
                false, null, true, null, null, false, false, false);
            workspace.waitForRelease[0] = false;
            workspace.TickScene(0, binder.BindWindow);
            check(!workspace.Project.DesktopInputEnabled && !workspace.desktopInput.Enabled && !workspace.pointer.Busy,
            "거부된 초기 입력 시도는 위치를 잠그고 대상 시스템에는 어떤 입력도 보내지 않아야 합니다.");
            // Both flags are re-enabled by hand and previousTrigger[0] is cleared, so the next
            // tick sees a fresh trigger edge rather than a held one.
            recorder.reject = false; workspace.Project.DesktopInputEnabled = true; workspace.desktopInput.Enabled = true; workspace.previousTrigger[0] = false;
            workspace.TickScene(1, binder.BindWindowCentered);
            check(!workspace.pointer.Busy, "손 해제 후 다음 궤적은 이전 거부 버튼으로 갑자기 클릭을 보낼 수 없어야 합니다.");
            workspace.hands[0] = workspace.hands[0] with { Trigger = false };
            workspace.TickScene(2, DelegateCache.Instance.CreateNoSpec);
            // Saving the released frame makes the following Trigger = true a new press, which the
            // check expects to reach the recorder as event 2.
            workspace.SaveHandStates();
            workspace.hands[0] = workspace.hands[0] with { Trigger = true };
            workspace.TickScene(3, binder.BindWindowOverlay);
            check(workspace.pointer.Busy && recorder.events.Contains(2u), "입력 시작 후 대상 잠금은 진행 중인 클릭 궤적을 방해해서는 안 됩니다.");
            // reject is turned back on before ReleasePress(true); the check expects the pointer
            // free and desktop input disabled afterwards.
            recorder.reject = true; workspace.ReleasePress(true);
            check(!workspace.pointer.Busy && !workspace.desktopInput.Enabled, "프로젝트 전다면은 진행 중인 입력과 마우스 모드를 끝까지 중지해야 합니다.");
        }
    }
}
