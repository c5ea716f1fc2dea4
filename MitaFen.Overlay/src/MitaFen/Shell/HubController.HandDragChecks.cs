/*
 * Self-check routines and one per-tick save routine for the hub controller. Each check builds a
 * HubController harness with cached delegates, sets its internal fields directly, and calls the
 * same drag, layout, gesture, scroll and source-reconciliation methods that live input would
 * reach. Each expectation goes to a caller-supplied callback as a pass flag plus a label. Within a
 * check, scenarios run in sequence on one shared controller, and each starts with a helper call
 * that rebuilds the state it needs. TickPersistence handles finished background saves first, then
 * decides whether to start a new checkpoint save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Checks who owns each hand during window drags, grip handovers, layout drags and gesture
    /// sequences. Every harness field it touches is set before the method under test runs.
    /// </summary>
    internal static void CheckHandDrag(Action<bool, string> check)
    {
        // HarnessState is a value type that the helpers take by ref, so their changes land in this
        // local. The controller is created before the try block, so the finally block only needs a
        // null check to dispose it.
        HarnessState state = default;
        state.Owner = new HubController(DelegateCache.Instance.OnTag, false, null, DelegateCache.Instance.OnOffset, null, null, null, false);
        try
        {
            state.Owner.Project = new HubProject { SecondaryGrabStick = GrabStickAction.None };
            state.Owner.Active.Add(new HubWindow());
            // The getter runs and its value is discarded. Any work it does happens before the
            // scenarios start.
            _ = state.Owner.SharedOptions;
            state.Owner.settingsOpen = true;
            // Template pose with no buttons pressed. Later scenarios derive their inputs from it
            // with `with`, changing only the buttons or the device id.
            state.neutral = new ControllerState(1u, true, Matrix4x4.Identity, false, false, 0f, true, false, 0f, false, true, null, true, null, null, false, false, false);
            string snapshot;
            // Runs the same checks for both hands. `1 - hand` is the other hand, so 0 maps to 1
            // and 1 maps to 0.
            foreach (int hand in new[] { 0, 1 })
            {
                ResetToNeutralState(ref state);
                state.Owner.BeginDrag(hand, UiStrings.WindowKind(), null);
                check(state.Owner.HandEngagedBy(hand, null) && !state.Owner.HandEngagedBy(1 - hand, null), UiStrings.DragOwnsHandCheck() + hand.ToString());
                // While one hand drags, a content hit on the active window must not count as
                // engaging the other hand. A window-kind hit with no window, on the next line,
                // must count.
                check(!state.Owner.HandEngagedBy(1 - hand, new PointerHit(UiStrings.ContentKind(), null, new Vector2(0.5f), 1f, state.Owner.Active.Windows[0])), UiStrings.OtherHandWindowHitCheck());
                check(state.Owner.HandEngagedBy(1 - hand, new PointerHit(UiStrings.WindowKind(), null, new Vector2(0.5f), 1f, null)), UiStrings.OtherHandFreeHitCheck());
            }

            ResetToNeutralState(ref state);
            // Hand 0 holds the pointer with its trigger down. previousTrigger marks that as a
            // continued hold rather than a new press, so hand 1's grip is the only fresh input.
            state.Owner.pointer.TryAcquire(0, null);
            state.Owner.hands[0] = state.neutral with { Trigger = true };
            state.Owner.previousTrigger[0] = true;
            state.Owner.hands[1] = state.neutral with { Device = 2u, Grip = true };
            // Here the spec delegate yields a window spec. The grip should move the drag to hand 1
            // as a settings-window drag and free the pointer.
            state.Owner.ProcessHands(1d, DelegateCache.Instance.CreateWindowSpec, true);
            check(state.Owner.dragHand == 1 && state.Owner.dragKind == UiStrings.SettingsWindow() && !state.Owner.pointer.Busy, UiStrings.GripTransfersDragCheck());

            ResetToNeutralState(ref state);
            state.Owner.pointer.TryAcquire(0, null);
            state.Owner.hands[0] = state.neutral with { Trigger = true };
            state.Owner.previousTrigger[0] = true;
            state.Owner.hands[1] = state.neutral with { Device = 2u, Grip = true };
            // With no window spec, no drag starts, and the trigger hand keeps the pointer.
            state.Owner.ProcessHands(2d, DelegateCache.Instance.CreateNoWindow, true);
            check(state.Owner.dragHand < 0 && state.Owner.pointer.Busy, UiStrings.TriggerKeepsPointerCheck());

            RunSettingsOpenSequence(ref state);
            check(state.Owner.layoutDragHand == 0, UiStrings.SettingsLayoutDragCheck());
            // This snapshot lets the handover check show that moving from a layout drag to a
            // window drag leaves the serialized project unchanged.
            snapshot = state.Owner.SerializeProject();
            state.Owner.hands[1] = state.neutral with { Device = 2u, Grip = true };
            // With an empty spec, the grip on hand 1 must not interrupt hand 0's layout drag.
            state.Owner.UpdateLayoutDrag(DelegateCache.Instance.CreateEmptySpec, true);
            check(state.Owner.layoutDragHand == 0 && state.Owner.dragHand < 0, UiStrings.LayoutDragHoldsCheck());
            state.Owner.UpdateLayoutDrag(DelegateCache.Instance.CreateWindowSpecIfDevice, true);
            check(state.Owner.layoutDragHand < 0 && state.Owner.dragHand == 1 && state.Owner.dragKind == UiStrings.SettingsWindow() && state.Owner.SerializeProject() == snapshot, UiStrings.LayoutDragHandoverCheck());

            RunSettingsOpenSequence(ref state);
            state.Owner.hands[1] = state.neutral with { Device = 2u, Grip = true };
            // previousGrip set to true makes the grip a held button rather than a new press, so
            // the layout drag must ignore it.
            state.Owner.previousGrip[1] = true;
            state.Owner.UpdateLayoutDrag(DelegateCache.Instance.CreateDefaultSpec, true);
            check(state.Owner.layoutDragHand == 0 && state.Owner.dragHand < 0, UiStrings.HeldGripIgnoredCheck());

            RunSettingsOpenSequence(ref state);
            // A grip on the same hand that owns the layout drag turns it into a window drag on
            // that hand.
            state.Owner.hands[0] = state.Owner.hands[0] with { Grip = true };
            state.Owner.UpdateLayoutDrag(DelegateCache.Instance.CreateNullSpec, true);
            check(state.Owner.dragHand == 0 && state.Owner.layoutDragHand < 0, UiStrings.SameHandGripDragCheck());

            RunSettingsOpenSequence(ref state);
            // The width is changed before the snapshot is taken. The check after the gesture
            // therefore shows the gesture itself wrote no layout change.
            state.Owner.layoutWidth *= 1.5;
            snapshot = state.Owner.SerializeProject();
            // Alternating inputs at 0, 10, 60 and 120 ms drive a full gesture. It must end with
            // the workspace hidden and neither kind of drag active.
            ApplyGripTrigger(0d, false, ref state);
            ApplyGripTrigger(10d, true, ref state);
            ApplyGripTrigger(60d, false, ref state);
            ApplyGripTrigger(120d, true, ref state);
            check(state.Owner.gesture.Phase == WorkspacePhase.Hidden && state.Owner.layoutDragHand < 0 && state.Owner.dragHand < 0, UiStrings.GestureEndsIdleCheck());
            check(state.Owner.SerializeProject() == snapshot, UiStrings.LayoutUnchangedCheck());
            check(state.Owner.waitForRelease.All(DelegateCache.Instance.ReturnValue), UiStrings.ReleaseWaitClearedCheck());

            RunSettingsOpenSequence(ref state);
            // Closing settings through the gesture must end a running layout drag.
            state.Owner.UpdateGesture(100d, false);
            check(state.Owner.layoutDragHand < 0, UiStrings.SettingsCloseEndsDragCheck());

            RunSettingsOpenSequence(ref state);
            // Switching the settings page must also end the layout drag and leave page 2 selected.
            state.Owner.ShowPage(2);
            check(state.Owner.layoutDragHand < 0 && state.Owner.page == 2, UiStrings.PageChangeEndsDragCheck());
        }
        finally
        {
            if (state.Owner != null)
            {
                ((IDisposable)state.Owner).Dispose();
            }
        }
    }

    /// <summary>
    /// Checks PoseSmoother and group placement. The third Smooth argument is a strength level: 0
    /// passes the pose through unchanged, and higher levels follow more slowly.
    /// </summary>
    internal static void CheckPoseFilter(Action<bool, string> check)
    {
        global::Launcher.PoseSmoother smoother = new global::Launcher.PoseSmoother();
        Matrix4x4 target = Matrix4x4.CreateRotationY(0.1f) * Matrix4x4.CreateTranslation(0.08f, 0f, 0f);
        // Before any Seed call, Smooth returns the target unchanged.
        check(smoother.Smooth(target, 0d, 2) == target, UiStrings.UnseededPoseCheck());
        smoother.Seed(Matrix4x4.Identity, 0d);
        // A motion of 0.001 rad and 0.8 mm, 8 ms after seeding, is below the hold threshold, so
        // the output stays exactly identity.
        Matrix4x4 small = Matrix4x4.CreateRotationY(0.001f) * Matrix4x4.CreateTranslation(0.0008f, 0f, 0f);
        check(smoother.Smooth(small, 8d, 2) == Matrix4x4.Identity, UiStrings.SmallMotionHeldCheck());
        Matrix4x4 smoothed = smoother.Smooth(target, 16d, 2);
        // A step of 0.1 rad and 80 mm is followed only partly. X lands strictly between 0 and
        // 0.08, and the rotation term M13 is nonzero but smaller in size than the target's.
        check(smoothed.Translation.X > 0f && smoothed.Translation.X < 0.08f && smoothed.M13 != 0f && Math.Abs(smoothed.M13) < Math.Abs(target.M13), UiStrings.LargeMotionSmoothedCheck());
        // Thirty more frames, 8 ms apart (24 to 256 ms), must bring the translation within 1.3 mm
        // of the target.
        for (int frame = 1; frame <= 30; frame++)
        {
            smoothed = smoother.Smooth(target, 16 + frame * 8, 2);
        }
        check(Vector3.Distance(smoothed.Translation, target.Translation) < 0.0013f, UiStrings.PoseConvergesCheck());
        smoother.Seed(Matrix4x4.Identity, 0d);
        // Both runs are reseeded to identity at 0 ms and sampled once at 8 ms. Level 3 must cover
        // less distance than level 1.
        Matrix4x4 light = smoother.Smooth(target, 8d, 1);
        smoother.Seed(Matrix4x4.Identity, 0d);
        Matrix4x4 strong = smoother.Smooth(target, 8d, 3);
        check(strong.Translation.X < light.Translation.X, UiStrings.StrongerFilterSlowerCheck());
        check(smoother.Smooth(target, 9d, 0) == target, UiStrings.FilterOffPassesCheck());
        smoother.Seed(target, 10d);
        // After reseeding at the target, smoothing toward that same target returns it exactly.
        check(smoother.Smooth(target, 18d, 2) == target, UiStrings.ReseedSnapsCheck());

        using (HubController harness = new HubController(DelegateCache.Instance.OnTitle, false, null, DelegateCache.Instance.OnHeight, null, null, null, false))
        {
            harness.Project = new HubProject();
            harness.Active.Add(new HubWindow());
            harness.Project.GrabStabilizationLevel = 2;
            harness.gesture.DoubleGrab(FollowTarget.Head);
            harness.previewReference = Matrix4x4.Identity;
            harness.previewBasis = Matrix4x4.CreateTranslation(0f, 0f, -1f);
            // The filter is seeded 16 ms before the harness frame time. The first placement update
            // then sees one normal frame step.
            harness.placementPoseFilter.Seed(Matrix4x4.Identity, harness.FrameTime - 16d);
            harness.UpdateGroupPlacement(Matrix4x4.Identity);
            Matrix4x4 settled = harness.groupPose;
            // At level 2, a sub-threshold hand motion must leave groupPose exactly as it was.
            harness.UpdateGroupPlacement(small);
            check(harness.groupPose == settled, UiStrings.GroupPoseStableCheck());
            // Level 0 disables smoothing, so the same placement path must follow the 80 mm target
            // by more than 10 mm.
            harness.Project.GrabStabilizationLevel = 0;
            harness.UpdateGroupPlacement(target);
            Matrix4x4 moved = harness.groupPose;
            check(Vector3.Distance(moved.Translation, settled.Translation) > 0.01f, UiStrings.GroupPoseFollowsCheck());
            // Once the preview is committed, later placement updates must not move groupPose, even
            // for a 2 m jump.
            harness.gesture.CommitPreview();
            harness.UpdateGroupPlacement(Matrix4x4.CreateTranslation(2f, 0f, 0f));
            check(harness.groupPose == moved, UiStrings.CommittedPoseFrozenCheck());
        }
    }

    /// <summary>
    /// Runs every tick. It first handles at most one completed background write, then may start a
    /// new save at most once per 500 ms. Failure notices appear only when MarkFailure reports a new
    /// failure, and a recovery notice appears on the first success after a failure.
    /// </summary>
    private void TickPersistence(double now)
    {
        // When persistence is null there is no background writer, so this step is skipped.
        SnapshotWriter.WriteResult completed = persistence?.Completed;
        // Only results with a higher revision than the last one handled are processed, so each
        // completed write is acted on once.
        if (completed is not null && completed.Revision > completedSaveRevision)
        {
            completedSaveRevision = completed.Revision;
            // The pending snapshot is cleared only if this write stored it. A newer pending
            // snapshot stays in place.
            if (completed.Snapshot == pendingSaveSnapshot)
            {
                pendingSaveSnapshot = null;
            }
            // An empty Error string means the write succeeded.
            if (completed.Error.Length == 0)
            {
                // FailurePending is read before MarkPersisted, which clears it (see the tracker
                // checks below). Reading it afterwards would never trigger the recovery notice.
                bool recovered = checkpoint.FailurePending;
                savedSnapshot = completed.Snapshot;
                checkpoint.MarkPersisted(savedSnapshot);
                if (recovered)
                {
                    ShowNotice(UiStrings.SaveRecoveredNotice());
                }
            }
            else if (checkpoint.MarkFailure(now))
            {
                log(completed.Error);
                ShowNotice(UiStrings.SaveFailedNotice());
            }
        }

        // Saving is skipped while a layout drag, window drag or slider capture is active, and
        // until nextCheckpoint is reached.
        if (!persist || layoutDragHand >= 0 || dragHand >= 0 || sliderCapture is not null || now < nextCheckpoint)
        {
            return;
        }

        // The next time is set before ShouldReport runs, so an unchanged project also waits 500 ms
        // before the next serialization. For example, a tick at now=1200 gives 1700.
        nextCheckpoint = now + 500d;
        string snapshot = SerializeProject();
        if (!checkpoint.ShouldReport(now, snapshot, savedSnapshot))
        {
            return;
        }

        try
        {
            bool recovering = checkpoint.FailurePending;
            SaveProject();
            // With a background writer, the recovery notice comes from the completed-result branch
            // above. This branch covers a save with no writer.
            if (recovering && persistence == null)
            {
                ShowNotice(UiStrings.SaveRecoveredNotice());
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            if (checkpoint.MarkFailure(now))
            {
                log(ex.ToString());
                ShowNotice(UiStrings.SaveFailedNotice());
            }
        }
    }

    /// <summary>
    /// Checks frame-rate clamping, translation and roll smoothing, pointer handling when sources
    /// disappear, per-frame source caching, capture-buffer reuse, source matching for restored
    /// windows, keyboard raster caching, failure tracking and window status text.
    /// </summary>
    internal static void CheckSourceCapture(Action<bool, string> check)
    {
        ReadCounter counter = new ReadCounter();
        check(FrameRateLimiter.ClampRate(72d) == 72d && FrameRateLimiter.ClampRate(90d) == 90d && FrameRateLimiter.ClampRate(120d) == 120d, UiStrings.SupportedRatesCheck());
        // Rates above the top supported rate clamp to 120, so 144 gives 120. NaN falls back to 60.
        check(FrameRateLimiter.ClampRate(144d) == 120d && FrameRateLimiter.ClampRate(double.NaN) == 60d, UiStrings.RateClampCheck());

        global::Launcher.PoseSmoother smoother = new global::Launcher.PoseSmoother();
        Matrix4x4 origin = Matrix4x4.Identity;
        smoother.Seed(origin, 0d);
        Matrix4x4 nudged = origin;
        nudged.Translation = new Vector3(0.0005f, 0f, 0f);
        // A 0.5 mm nudge 11 ms after seeding is held, so the translation is unchanged.
        check(smoother.Smooth(nudged, 11d, 2).Translation == origin.Translation, UiStrings.TinyTranslationHeldCheck());
        Matrix4x4 shifted = origin;
        shifted.Translation = new Vector3(0.1f, 0f, 0f);
        Matrix4x4 smoothed = smoother.Smooth(shifted, 22d, 2);
        // A 100 mm shift is followed more than halfway but not fully within one 11 ms step.
        check(smoothed.Translation.X > 0.05f && smoothed.Translation.X < 0.1f, UiStrings.TranslationSmoothedCheck());
        check(smoother.Smooth(shifted, 33d, 0) == shifted, UiStrings.UnfilteredTranslationCheck());
        smoother.Seed(origin, 34d);
        check(smoother.Smooth(origin, 45d, 2) == origin, UiStrings.ReseedTranslationCheck());
        smoother.Seed(origin, 0d);
        // A 0.45 rad roll is smoothed over 30 frames 10 ms apart. The rotated X axis must end
        // within 0.004 of the target's.
        Matrix4x4 rolled = Matrix4x4.CreateRotationZ(0.45f);
        Matrix4x4 rolling = origin;
        for (int frame = 1; frame <= 30; frame++)
        {
            rolling = smoother.Smooth(rolled, frame * 10, 2);
        }
        check(Vector3.Distance(Vector3.TransformNormal(Vector3.UnitX, rolling), Vector3.TransformNormal(Vector3.UnitX, rolled)) < 0.004f, UiStrings.RotationConvergesCheck());

        CaptureSource first = new CaptureSource(UiStrings.TestSourceId(), UiStrings.TestSourceName(), new System.Drawing.Rectangle(0, 0, 800, 600), 60d, UiStrings.TestSourceId(), IntPtr.Zero, UiStrings.EmptyValue(), UiStrings.EmptyValue());
        // The second source differs from the first only in its ids. It backs a window in a
        // separate workspace, so it is still referenced when the first source disappears.
        CaptureSource second = first with { Id = UiStrings.SecondSourceId(), StableId = UiStrings.SecondSourceId() };

        using (HubController harness = new HubController(DelegateCache.Instance.OnLabel, false, null, DelegateCache.Instance.OnWidth, null, null, null, false))
        {
            harness.Project = new HubProject();
            harness.Sources = new List<CaptureSource> { first, second };
            harness.AddWindowFromSource(first);
            HubWindow window = harness.Active.Windows[0];
            Workspace workspace = new Workspace();
            workspace.Add(new HubWindow { SourceId = second.Id, SourceStableId = second.StableId });
            harness.Project.Workspaces.Add(workspace);

            // Release waits are cleared so each reconcile check sees only the flags set by that
            // reconcile.
            Array.Clear(harness.waitForRelease);
            harness.pointer.TryAcquire(0, window.Id);
            harness.mouseHand = 0;
            // Hand 0 holds the pointer on a window whose source is still listed. The pointer
            // stays, and no release wait is set.
            harness.ReconcileSources(new List<CaptureSource> { first });
            check(harness.pointer.Busy && harness.pointer.Hand == 0 && harness.waitForRelease.All(DelegateCache.Instance.Negate), UiStrings.MissingSourceKeepsPointerCheck());
            // With no sources left, the pointer is released, and only hand 0, its holder, is
            // marked to wait for release.
            harness.ReconcileSources(new List<CaptureSource>());
            check(!harness.pointer.Busy && harness.waitForRelease[0] && !harness.waitForRelease[1], UiStrings.LostSourceReleasesPointerCheck());
            harness.ReleasePress(true);
            Array.Clear(harness.waitForRelease);
            // A pointer held by hand 1 with no window id is not tied to a source, so reconciling
            // keeps it.
            harness.pointer.TryAcquire(1, null);
            harness.ReconcileSources(new List<CaptureSource> { first });
            check(harness.pointer.Busy && harness.pointer.Hand == 1 && harness.waitForRelease.All(DelegateCache.Instance.Invert), UiStrings.FreePointerKeptCheck());

            SourceFrame frame = new SourceFrame();
            counter.reads = 0;
            frame.BeginFrame();
            // Within one frame, two reads of the same source call the reader once and return the
            // cached result.
            check(frame.Read(first, counter.ReadOnce) == first && frame.Read(first, counter.ReadOnce) == first && counter.reads == 1, UiStrings.FrameReadCachedCheck());
            frame.EndFrame();
            frame.BeginFrame();
            frame.Read(first, counter.ReadOnce);
            check(counter.reads == 2, UiStrings.NextFrameReadsCheck());
            frame.Invalidate();
            // After Invalidate, both reads return null, and the counter rises by one, from 2 to 3.
            check(frame.Read(first, counter.ReadOnce) is null && frame.Read(first, counter.ReadOnce) is null && counter.reads == 3, UiStrings.InvalidatedFrameCheck());
            frame.EndFrame();
            frame.Read(first, counter.ReadOnce);
            // Outside BeginFrame and EndFrame, each read calls the reader.
            check(counter.reads == 4, UiStrings.OutsideFrameReadsCheck());
            frame.BeginFrame();
            counter.moved = first with { Bounds = new System.Drawing.Rectangle(20, 20, 800, 600) };
            counter.movedReads = 0;
            // The source is read, then read again as a copy with moved bounds. The moved reader
            // must be counted once.
            frame.Read(first, counter.ReadMoved);
            frame.Read(counter.moved, counter.ReadMovedItem);
            check(counter.movedReads == 1, UiStrings.MovedSourceReadCheck());
            frame.EndFrame();

            using (ScreenCapturer2 capturer = new ScreenCapturer2())
            {
                CaptureSource screen = ScreenCapturer2.GetScreens().First(DelegateCache.Instance.IsNotWindow);
                // Two captures at size 160 must return the same pixel array. A capture at 200 gets
                // a new array whose length is Item2 × Item3 × 4.
                var smallCapture = capturer.CapturePixels(screen, 160);
                var repeatedCapture = capturer.CapturePixels(screen, 160);
                check(smallCapture.Item1 == repeatedCapture.Item1, UiStrings.CaptureBufferReusedCheck());
                var largerCapture = capturer.CapturePixels(screen, 200);
                check(largerCapture.Item1.Length == largerCapture.Item2 * largerCapture.Item3 * 4 && largerCapture.Item1 != smallCapture.Item1, UiStrings.CaptureBufferResizedCheck());
            }

            CaptureSource named = first with
            {
                Id = UiStrings.NamedSourceId(),
                StableId = UiStrings.NamedSourceId(),
                Window = new IntPtr(123),
                Name = UiStrings.NamedSourceTitle(),
                ApplicationPath = UiStrings.NamedSourcePath(),
                WindowClass = UiStrings.NamedSourceClass()
            };
            HubWindow restored = new HubWindow
            {
                SourceKind = CaptureKind.Application,
                Name = UiStrings.NamedSourceTitle(),
                SourceWindowTitle = UiStrings.NamedSourceTitle(),
                SourceApplicationPath = named.ApplicationPath,
                SourceWindowClass = named.WindowClass
            };
            // The restored window carries title, application path and class, so it matches the
            // single source that agrees on all three.
            check(MatchSource(restored, new List<CaptureSource> { named }) == named, UiStrings.SourceMatchedByWindowCheck());
            // Two candidates that differ only in id and window handle make the match ambiguous, so
            // the result is null.
            check(MatchSource(restored, new List<CaptureSource> { named, named with { Id = UiStrings.OtherSourceId(), Window = new IntPtr(124) } }) is null, UiStrings.AmbiguousSourceCheck());
            // A differing application path rules the candidate out, even when the title matches.
            check(MatchSource(restored, new List<CaptureSource> { named with { ApplicationPath = UiStrings.OtherApplicationPath() } }) is null, UiStrings.PathMismatchCheck());
            HubWindow titled = new HubWindow { SourceKind = CaptureKind.Application, Name = UiStrings.NamedSourceTitle() };
            // A window with only a name matches by name, and fails when the source's name differs.
            check(MatchSource(titled, new List<CaptureSource> { named }) == named, UiStrings.SourceMatchedByNameCheck());
            check(MatchSource(titled, new List<CaptureSource> { named with { Name = UiStrings.OtherWindowTitle() } }) is null, UiStrings.NameMismatchCheck());

            harness.Project.ReduceMotion = false;
            harness.dragHand = 0;
            harness.dragKind = UiStrings.WindowKind();
            harness.hoverKind = UiStrings.WindowKind();
            // The keyboard is rendered while a window drag and hover are set. Animating an
            // unrelated key must still return the same cached bitmap instance.
            BitmapSource keyboard = harness.RenderKeyboard();
            harness.interfaceMotion.Animate(UiStrings.AnimationKey(), 0d, harness.FrameTime, 120d);
            harness.interfaceMotion.Animate(UiStrings.AnimationKey(), 1d, harness.FrameTime, 120d);
            check(ReferenceEquals(keyboard, harness.RenderKeyboard()), UiStrings.KeyboardRasterCachedCheck());
            // The drag fields are reset so later checks on this harness start with no drag.
            harness.dragHand = -1;
            harness.dragKind = UiStrings.EmptyValue();

            PersistenceTracker tracker = new PersistenceTracker();
            // The first failure reports, and a second one at 5000 ms does not. FailurePending
            // stays true until MarkPersisted clears it, after which a new failure reports again.
            check(tracker.MarkFailure(0d) && !tracker.MarkFailure(5000d), UiStrings.FailureReportedOnceCheck());
            check(tracker.FailurePending, UiStrings.FailurePendingCheck());
            tracker.MarkPersisted(UiStrings.PersistedSnapshot());
            check(!tracker.FailurePending && tracker.MarkFailure(10000d), UiStrings.PersistClearsFailureCheck());

            harness.Sources.Clear();
            // Status text for a window differs depending on whether its source is in Sources.
            check(harness.GetWindowStatusText(window) == UiStrings.aEJ(), UiStrings.NoSourceStatusCheck());
            harness.Sources.Add(first);
            check(harness.GetWindowStatusText(window) == UiStrings.aEK(), UiStrings.SourceStatusCheck());
        }
    }

    /// <summary>
    /// Checks workspace-bar visibility, scroll clamping in stage mode, settings hit placement, and
    /// component scrolling driven by the controller's scroll axis.
    /// </summary>
    internal static void CheckStageScroll(Action<bool, string> check)
    {
        ScenarioState state = new ScenarioState();
        state.SettingsHost = new HubController(DelegateCache.Instance.OnFooter, false, null, DelegateCache.Instance.OnScroll, null, null, null, false);
        try
        {
            HubController host = state.SettingsHost;
            // With no windows, a committed double grab must still show the workspace bar.
            host.Active.Windows.Clear();
            host.gesture.Hide();
            host.gesture.DoubleGrab(host.SharedOptions.Follow);
            host.gesture.CommitPreview();
            check(host.WorkspaceBarVisible, UiStrings.EmptyWorkspaceBarCheck());
            // Idle updates at 0 and 2000 ms must hide the bar whether AutoHideToolbar is false or
            // true. Reset then clears the idle state for the stage checks.
            host.idle.Update(0d, 1, false, false, false);
            host.idle.Update(2000d, 1, false, false, false);
            host.Active.AutoHideToolbar = false;
            check(!host.WorkspaceBarVisible, UiStrings.IdleBarHiddenCheck());
            host.Active.AutoHideToolbar = true;
            check(!host.WorkspaceBarVisible, UiStrings.AutoHideBarHiddenCheck());
            host.idle.Reset();

            host.Active.StageMode = true;
            // Windows are added until there are nine, with names built from the prefix and the
            // current count, so the page has enough content to scroll.
            while (host.Active.Windows.Count < 9)
            {
                host.Active.Windows.Add(new HubWindow { Name = UiStrings.WindowNamePrefix() + host.Active.Windows.Count.ToString() });
            }
            host.ApplySettingsPage(0);
            host.SelectSettingsPage(1);
            host.componentScroll[0] = 0d;
            host.GetSettingsBitmap();
            // The bitmap render sets settingsScreenRegion.Max, which serves as the scroll limit
            // for the next checks.
            double limit = host.settingsScreenRegion.Max;
            // An offset of double.MaxValue must be clamped to that limit when the offset is stored
            // for the active workspace.
            host.SetScrollOffset(2, double.MaxValue);
            host.GetSettingsBitmap();
            check(host.stageSettingsOffsets[host.Active.Id] == limit, UiStrings.ScrollClampedCheck());
            // An offset 13.5 inside the limit must be kept exactly.
            host.SetScrollOffset(2, limit - 13.5);
            host.GetSettingsBitmap();
            check(host.stageSettingsOffsets[host.Active.Id] == limit - 13.5, UiStrings.ScrollOffsetKeptCheck());
            check(!host.settingsHits.Any(DelegateCache.Instance.IsVisibleLabel), UiStrings.NoVisibleLabelsCheck());
            // Every hit with the matching label prefix must lie inside the settings viewport.
            check(host.settingsHits.Where(DelegateCache.Instance.HasPrefixLabel).All(state.IsInSettingsViewport), UiStrings.HitsInViewportCheck());

            host.SelectSettingsPage(2);
            host.GetSettingsBitmap();
            host.componentScrollMax = 2000d;
            PointerHit hit = new PointerHit(UiStrings.SettingsWindow(), null, new Vector2(0.8f, 0.5f), 1f, null);
            // The sixth argument is the scroll axis, set here to -1. Hand 0 receives the same
            // state with Scroll reset to 0 and no hit.
            ControllerState scrolling = new ControllerState(1u, true, Matrix4x4.Identity, false, false, -1f, true, false, 0f, false, false, null, true, null, null, false, false, false);
            // Ten frames 16 ms apart with hand 1 scrolling over the settings window at (0.8, 0.5)
            // must move the component scroll past 90, within the 2000 maximum.
            for (int frame = 1; frame <= 10; frame++)
            {
                host.TryHandleComponentScroll(0, null, scrolling with { Scroll = 0f }, frame * 16);
                host.TryHandleComponentScroll(1, hit, scrolling, frame * 16);
            }
            check(host.componentScroll.GetValueOrDefault(host.ComponentCategory) > 90d, UiStrings.ComponentScrollCheck());
        }
        finally
        {
            // The host is disposed even if a check throws, mirroring the cleanup in CheckHandDrag.
            if (state.SettingsHost != null)
            {
                ((IDisposable)state.SettingsHost).Dispose();
            }
        }
    }
}
