/*
 * Runs layout, input and rendering self-tests and reports every result through the caller's
 * check(condition, message) callback instead of throwing, so one failed check does not stop the
 * ones after it. RunSelfChecks builds throwaway controllers with no-op callbacks. It checks
 * stage-mode window layout, then feeds scripted hand states to a second controller to confirm that
 * trigger taps select the stage window without emitting any values, and it requires the window
 * JSON to match exactly after stage mode is turned off. RunExtensionCheck replays one extension
 * action with single fields altered and expects a rejection for each. RenderHelpImages checks the
 * geometry of the help-text layout at three font scales and three widths, then writes a sample
 * PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Windows;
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
    internal static void RunSelfChecks(Action<bool, string> check) {
        // The fourth constructor argument receives uint values from the controller; here they are
        // discarded, while the nested controller below collects them in flags.
        using (HubController hub = new(_ => { }, false, null, _ => { }, null, null, null, false)) {
            hub.Project = new HubProject();
            // Window sizes differ by index, from 320x180 up to 464x258 for i = 6, so the layout is
            // not tested with uniform windows only.
            for (var i = 0; i < 7; i++) {
                hub.Active.Add(new HubWindow { Name = $"{UiStrings.aEm()}{i + 1}", Width = 320 + i * 24, Height = 180 + i * 13 });
            }
            // This snapshot is taken before stage mode is entered and is compared at the end, so
            // entering and leaving stage mode must leave every window field unchanged.
            var windowsJson = JsonSerializer.Serialize(hub.Active.Windows);
            hub.SetStageMode(true);
            var bounds = hub.GetWindowsBounds();
            var stageWindow = hub.GetStageWindow();
            check(!hub.Active.StageListLeft, UiStrings.afV());
            // Only windows that HasVisibleArea accepts must lie inside the bounds captured after
            // SetStageMode.
            foreach (var window in hub.Active.Windows.Where(hub.HasVisibleArea)) {
                check(bounds.Contains(hub.GetVisibleWindowRect(window)), UiStrings.afv() + window.Name);
            }
            var boxes = hub.Active.Windows.Select(hub.GetWindowDisplayRect).ToArray();
            // Each box is compared only with the boxes after it, so each unordered pair is tested
            // once; seven windows give 21 comparisons, and any overlap fails the check.
            check(!boxes.SelectMany((a, i) => boxes.Skip(i + 1).Select(b => a.IntersectsWith(b))).Any(x => x), UiStrings.afW());
            hub.EnterStageWithWindow(hub.Active.Windows[3]);
            // Window 3 is 392x219, so the stage metrics ratio Item1/Item2 must equal 392/219 to
            // within 1e-6.
            check(hub.GetStageWindow() == hub.Active.Windows[3] && Math.Abs(hub.GetStageMetrics().Item1 / hub.GetStageMetrics().Item2 - hub.Active.Windows[3].Width / hub.Active.Windows[3].Height) < 1e-6, UiStrings.afw());
            hub.Active.StageListLeft = true;
            // stageWindow is the stage window captured before EnterStageWithWindow; once the list
            // is moved to the left, it must lie entirely left of the new stage window.
            check(hub.GetWindowDisplayRect(stageWindow).Right < hub.GetWindowDisplayRect(hub.GetStageWindow()).Left, UiStrings.afX());
            hub.GetStageWindow().Visible = false;
            // Hiding the current stage window must still leave GetStageWindow returning a visible
            // window.
            check(hub.GetStageWindow() is { Visible: true }, UiStrings.afx());
            // Window 3 is made visible again so that the JSON comparison at the end matches the
            // snapshot.
            hub.Active.Windows[3].Visible = true;

            // Every value the nested controller passes to its fourth callback lands here; the
            // input checks below require the list to stay empty.
            var flags = new List<uint>();
            using (HubController stage = new(_ => { }, false, null, flags.Add, null, null, null, false)) {
                stage.Project = new HubProject();
                var source = new CaptureSource(UiStrings.afY(), UiStrings.afy(), new System.Drawing.Rectangle(0, 0, 800, 600), 60, UiStrings.afY(), 0, UiStrings.Bx(), UiStrings.Bx());
                stage.Sources = [source];
                stage.AddWindowFromSource(source);
                // The same 800x600 source is added twice, which gives two windows, and index 1
                // becomes the target.
                stage.AddWindowFromSource(source);
                stage.SetStageMode(true);
                stage.gesture.DoubleGrab(FollowTarget.Head);
                stage.gesture.CommitPreview();
                // The gesture preview and the projection are finished before any hand input, so
                // ProcessHands runs after those steps.
                stage.projection.Complete();
                var target = stage.Active.Windows[1];
                // Aim ignores the controller and always reports a hit at the center (0.5, 0.5) of
                // target, so every ProcessHands call points at the second window.
                PointerHit Aim(ControllerState _) => new(string.Empty, default!, new Vector2(0.5f, 0.5f), 0, target);
                // Clearing waitForRelease means no hand starts out blocked; a later check expects
                // entry 0 to become set.
                Array.Clear(stage.waitForRelease);
                // Only hand 0 is valid, posed one unit along z from groupPose; hand 1 is
                // invalidated so it cannot take part.
                stage.hands[0] = new ControllerState(1u, true, MatrixMath.Translate(stage.groupPose, 0, 0, 1), false, false, 0, true, false, 0, false, false, null, true, null, null, false, false, false);
                stage.hands[1] = stage.hands[1] with { Valid = false };
                // The first argument takes 100, 200, ModifierDoubleTapMs, ModifierTapMs and then
                // 400, so which checks pass depends on these values relative to the tap constants.
                stage.ProcessHands(100, Aim, true);
                check(flags.Count == 0, UiStrings.afZ());
                stage.hands[0] = stage.hands[0] with { RightClick = true, Scroll = 1 };
                stage.ProcessHands(200, Aim, true);
                // A right click with scroll aimed at a stage-mode window must emit nothing and
                // leave the pointer idle.
                check(flags.Count == 0 && !stage.pointer.Busy, UiStrings.afz());
                stage.hands[0] = stage.hands[0] with { RightClick = false, Scroll = 0, Trigger = true };
                stage.ProcessHands(ModifierDoubleTapMs, Aim, true);
                // Pressing the trigger makes the pointer busy but does not yet switch the stage
                // window to target.
                check(stage.GetStageWindow() != target && stage.pointer.Busy, UiStrings.aGA());
                stage.hands[0] = stage.hands[0] with { Trigger = false };
                stage.ProcessHands(ModifierTapMs, Aim, true);
                // Releasing the trigger switches the stage window to target, emits nothing, frees
                // the pointer and marks hand 0 as waiting for release.
                check(stage.GetStageWindow() == target && flags.Count == 0 && !stage.pointer.Busy && stage.waitForRelease[0], UiStrings.aGa());
                stage.hands[0] = stage.hands[0] with { Trigger = true };
                stage.ProcessHands(400, Aim, true);
                // Pressing again while hand 0 still waits for release must emit nothing either.
                check(flags.Count == 0, UiStrings.aGB());
                var pose = stage.GetWorkspaceOffsetPose();
                stage.ResizeDragWindow(target, target.Width * 1.2, target.Height * 1.2);
                // Resizing the target by a factor of 1.2 must not move the workspace offset
                // translation by more than 1e-4.
                check(Vector3.Distance(pose.Translation, stage.GetWorkspaceOffsetPose().Translation) < 1e-4f, UiStrings.aGb());
                var roundTrip = JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(stage.Active));
                // A serialize and deserialize round trip must keep stage mode, the list side and
                // the chosen stage window id.
                check(roundTrip!.StageMode && !roundTrip.StageListLeft && roundTrip.StageWindowId == target.Id, UiStrings.aGC());
            }
            hub.SetStageMode(false);
            check(JsonSerializer.Serialize(hub.Active.Windows) == windowsJson, UiStrings.aGc());
        }
    }

    /// <summary>
    /// Each Single call here throws unless exactly one live extension, one matching instance and
    /// one matching context exist. A second instance of the same type is created so it can be used
    /// as a wrong InstanceId.
    /// </summary>
    private static void RunExtensionCheck(ExtensionService service, Guid instance, Guid workspace, string actionId, JsonElement parameters, Action<bool, string> check) {
        var live = service.Snapshot.Live.Single();
        var extension = live.Package.Manifest.Id;
        check(live.Package.Manifest.RequiredFeatures.Contains(UiStrings.wG()), UiStrings.aGD());
        var type = service.Snapshot.Management.Instances.Single(x => x.Id == instance).TypeId;
        var other = service.CreateInstanceAsync(extension, type, UiStrings.aGd(), CancellationToken.None).GetAwaiter().GetResult();
        // The snapshot is read again on every call, so each invocation carries the current
        // activation id and context revision.
        ViewContext FindContext() => service.Snapshot.Live.Single().Contexts.Single(x => x.InstanceId == instance && x.WorkspaceId == workspace);
        ActionInvocation Invocation() {
            var context = FindContext();
            return new(Guid.NewGuid(), context.ActivationId, actionId, context.InstanceId, context.WorkspaceId, parameters, context.Kind, context.ViewId, 0, 0, context.ContextRevision) { Source = new ActionOriginContext(context.Kind, context.ContributionId, context.ViewId, context.ContextRevision) };
        }
        // Each call builds a fresh valid invocation, changes one field, and requires failure with
        // exactly the given error string.
        void InvokeAndCheck(Func<ActionInvocation, ActionInvocation> change, string error, string message) {
            var result = service.InvokeAsync(extension, change(Invocation()), CancellationToken.None).GetAwaiter().GetResult();
            check(!result.Success && result.Error == error, message);
        }
        // The unaltered invocation must succeed, so each later rejection can only come from the
        // one field that was changed.
        var full = service.InvokeAsync(extension, Invocation(), CancellationToken.None).GetAwaiter().GetResult();
        check(full.Success, UiStrings.aGE());
        InvokeAndCheck(x => x with { InstanceId = other }, UiStrings.aGe(), UiStrings.aGF());
        InvokeAndCheck(static x => x with { ViewId = Guid.NewGuid() }, UiStrings.aGe(), UiStrings.aGf());
        InvokeAndCheck(static x => x with { ContextRevision = x.ContextRevision + 1 }, UiStrings.aGe(), UiStrings.aGG());
        InvokeAndCheck(static x => x with { Source = x.Source! with { ContributionId = Guid.NewGuid().ToString() } }, UiStrings.aGe(), UiStrings.aGg());
        InvokeAndCheck(static x => x with { WorkspaceId = Guid.NewGuid() }, UiStrings.aGe(), UiStrings.aGH());
        // A changed ActivationId is the only case expected to return a different error string from
        // the rest.
        InvokeAndCheck(static x => x with { ActivationId = Guid.NewGuid() }, UiStrings.Wt(), UiStrings.aGh());
        InvokeAndCheck(static x => x with { Source = null }, UiStrings.aGe(), UiStrings.aGI());
        InvokeAndCheck(static x => x with { ViewRevision = x.ContextRevision }, UiStrings.aGe(), UiStrings.aGi());
        // The current contexts are saved as desired views so they can be restored in the finally
        // block.
        var desired = service.Snapshot.Live.Single().Contexts.Select(static x => new DesiredExtensionView(x.InstanceId, x.Kind, x.ContributionId, x.WorkspaceId, x.Width, x.Height, x.Visible, x.Language, x.FontScale, x.SubpageId)).ToArray();
        try {
            // The invocation is built while the view is still visible, so it carries a context
            // that was valid until the view is hidden.
            var invocation = Invocation();
            service.SetDesiredViews(desired.Select(x => x.InstanceId == instance ? x with { Visible = false } : x).ToArray());
            bool rejected;
            // A rejection counts whether it comes back as a failed result or as an
            // InvalidOperationException with the same message.
            try {
                var result = service.InvokeAsync(extension, invocation, CancellationToken.None).GetAwaiter().GetResult();
                rejected = !result.Success && result.Error == UiStrings.aGe();
            } catch (InvalidOperationException ex) {
                rejected = ex.Message == UiStrings.aGe();
            }
            check(rejected, UiStrings.aGJ());
        } finally {
            // Restoring the desired views in finally puts them back even if the invocation or the
            // check throws.
            service.SetDesiredViews(desired);
        }
    }

    private static void RenderHelpImages(Action<bool, string> check, string folder) {
        foreach (var scale in new[] { .8, 1, 1.25 }) {
            using HubController hub = new(_ => { }, false, null, _ => { }, null, null, null, false);
            hub.ApplyInterfaceFontScale(scale);
            foreach (var width in new[] { 120.0, 240, 480 }) {
                // Each width gets its own 640x640 renderer built with the scaled hub's theme, and
                // CloseDrawing releases it after all checks for that width.
                var renderer = new HudPainter(640, 640, false, null, false, 2, null, null, UiStrings.Bx(), 0, hub.theme);
                foreach (var topic in HelpTopics) {
                    var text = LocalizationManager.Lookup(UiStrings.aDW() + topic.Id);
                    var parsed = HudPainter.ParseRichText(text);
                    check(parsed.All(x => x.Icon.Length == 0), UiStrings.aGj() + topic.Id);
                    var layout = renderer.LayoutText(text, width, HelpBodySize);
                    // Two substrings are removed from the source, and both sides are then compared
                    // with all whitespace stripped, so wrapping may move breaks but must not add
                    // or drop any character.
                    var source = string.Concat(parsed.Select(x => x.Icon.Length > 0 ? x.Icon : x.Text)).Replace(UiStrings.kP(), UiStrings.Bx()).Replace(UiStrings.iB(), UiStrings.Bx());
                    var rendered = string.Concat(layout.Runs.Select(x => x.Run.Icon.Length > 0 ? x.Run.Icon : x.Run.Text));
                    check(string.Concat(source.Where(x => !char.IsWhiteSpace(x))) == string.Concat(rendered.Where(x => !char.IsWhiteSpace(x))), UiStrings.aGK() + topic.Id + UiStrings.jr() + scale + UiStrings.jr() + width);
                    check(layout.Runs.All(x => x.Bounds.Left >= 0 && x.Bounds.Right <= width), UiStrings.aGk() + topic.Id + UiStrings.jr() + scale + UiStrings.jr() + width);
                    // Key runs are left out of the vertical test; every other run must fit within
                    // the top and bottom of its line, and lines must not overlap vertically.
                    check(layout.Runs.Where(x => !x.IsKey).All(x => layout.Lines[x.Line].Top <= x.Bounds.Top && x.Bounds.Bottom <= layout.Lines[x.Line].Bottom), UiStrings.aGL() + topic.Id + UiStrings.jr() + scale + UiStrings.jr() + width);
                    check(layout.Lines.Zip(layout.Lines.Skip(1)).All(p => p.First.Bottom <= p.Second.Top), UiStrings.aGl() + topic.Id + UiStrings.jr() + scale + UiStrings.jr() + width);
                    foreach (var line in layout.Runs.GroupBy(x => x.Line)) {
                        // ReferenceEquals skips comparing a run with itself; any two different
                        // runs on the same line must not intersect.
                        check(line.All(x => line.All(y => ReferenceEquals(x, y) || !x.Bounds.IntersectsWith(y.Bounds))), UiStrings.aGM() + topic.Id + UiStrings.jr() + scale + UiStrings.jr() + width + UiStrings.jr() + line.Key);
                    }
                }
                foreach (var column in new[] { 1, 2 }) {
                    var l = renderer.MeasureLabel(LocalizationManager.Lookup(UiStrings.aGm()), column, width);
                    // For one and two columns, the frame must be centered within 0.001 of half the
                    // width, its label must start at 0 without touching it, and both must fit
                    // inside the measured size.
                    check(Math.Abs(l.Frame.Left + l.Frame.Width / 2 - width / 2) < .001, UiStrings.aGN());
                    check(l.Label.Left == 0 && !l.Label.IntersectsWith(l.Frame), UiStrings.aGn());
                    check(l.Frame.Right <= width && l.Frame.Bottom <= l.Height, UiStrings.aGO());
                }
                var mixed = renderer.LayoutText(UiStrings.aGo(), width, HelpBodySize);
                // The sample's first line must be shorter than its second, and its last line must
                // be the same height as its first.
                check(mixed.Lines[0].Height < mixed.Lines[1].Height && mixed.Lines[^1].Height == mixed.Lines[0].Height, UiStrings.aGP() + scale + UiStrings.jr() + width);
                var mixedIcons = mixed.Runs.Where(x => x.Run.Icon.Length > 0).ToArray();
                check(mixedIcons.All(x => x.Bounds.Width > x.Bounds.Height), UiStrings.aGp() + scale + UiStrings.jr() + width);
                var keys = renderer.LayoutText(UiStrings.aGQ(), width, HelpBodySize).Runs.Where(x => x.IsKey).ToArray();
                check(keys.Select(x => x.Line).Distinct().Count() == 1, UiStrings.aGq() + scale + UiStrings.jr() + width);
                // Each key run followed by an icon key must sit on or below it (a.Top >= b.Bottom)
                // and be horizontally centered with it.
                for (var i = 0; i < keys.Length - 1; i++) {
                    if (keys[i + 1].Run.Icon.Length > 0) {
                        var a = keys[i].Bounds;
                        var b = keys[i + 1].Bounds;
                        check(a.Top >= b.Bottom && Math.Abs(a.Left + a.Width / 2 - b.Left - b.Width / 2) < .001, UiStrings.aGR() + scale + UiStrings.jr() + width);
                    }
                }
                var split = renderer.LayoutText(UiStrings.aGr(), width, HelpBodySize);
                check(split.Runs.GroupBy(x => x.Line).All(line => line.Count() == 1), UiStrings.aGS());
                // Each line must hold exactly one run, and at least one line must have zero width.
                check(split.Lines.Any(x => x.Width == 0), UiStrings.aGs());
                var newlines = renderer.LayoutText(UiStrings.aGT(), width, HelpBodySize);
                // Runs from this sample must have empty text.
                check(newlines.Runs.GroupBy(x => x.Line).All(x => x.All(y => y.Run.Text.Length == 0)), UiStrings.aGt() + scale + UiStrings.jr() + width);
                renderer.CloseDrawing();
            }
        }

        var sample = new HudPainter(720, 150, true, null, false, 2, null, null, UiStrings.Bx(), 0, ThemeDefinition.Default);
        // The text is laid out 660 wide at size 28 and drawn at x = 30, which leaves a 30-pixel
        // margin on both sides of the 720-pixel bitmap.
        sample.DrawTextLayout(sample.LayoutText(UiStrings.aGU(), 660, 28), new Point(30, 35), null);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(sample.RenderBitmap()));
        // File.Create replaces any existing file of the same name in folder.
        using var stream = File.Create(Path.Combine(folder, UiStrings.aGu()));
        encoder.Save(stream);
    }
}
