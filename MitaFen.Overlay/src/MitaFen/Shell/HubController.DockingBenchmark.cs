/*
 * Runs two self-checks against a headless hub controller and reports each outcome through a
 * callback that takes a pass flag and a message. RunDockingBenchmark sets private fields directly,
 * then steps through grab, commit, reset and complete calls interleaved with rendering passes. It
 * verifies widget visibility, a controller-ray hit, a trigger drag that scrolls without emitting
 * keys, and menu layout, then times forty render passes into a report file. RunExtensionSmokeTest
 * copies the single live extension package to a scratch folder and rewrites its manifest. It
 * checks the toolbar actions, imports the package through a real ExtensionService and invokes an
 * action, and finally expects two altered manifests to fail loading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using L = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// The integer passed to each ApplyZoom and ProcessHands call only increases across the run, so
    /// the steps must stay in this order.
    /// </summary>
    static void RunDockingBenchmark(Action<bool, string> check, Action<BitmapSource, string> save, string folder)
    {
        // Logging and input callbacks are no-ops, and `using` disposes the controller when the
        // method returns.
        using var spy = new HubController(log => { }, false, null, input => { });
        var capture = new CaptureHandler { save = save, Host = spy };
        // Both reduced-motion flags are set before the first gesture, so every later step runs
        // under the same setting.
        spy.Project.ReduceMotion = true;
        spy.interfaceMotion.Reduced = true;
        // This grab, commit and complete sequence runs once up front; it is repeated below with
        // checks between the steps.
        spy.gesture.DoubleGrab(FollowTarget.Head);
        spy.gesture.CommitPreview();
        spy.projection.Complete();
        // Sixteen labels, each of which becomes one button of the widget.
        var controls = new[] { L.fP(), L.Gl(), L.Gm(), L.aIp(), L.aIQ(), L.aIq(), L.aIR(), L.aIr(), L.aIS(), L.aIs(), L.aIT(), L.aIt(), L.aIU(), L.aIu(), L.dv(), L.aIV() };
        var definition = new WidgetDefinition { Name = L.fm(), Buttons = [.. controls.Select(name => new WidgetButton { Label = name })] };
        var key = L.wD() + definition.Id;
        var open = new WidgetView { Definition = definition, Open = true, Visible = true, LayoutHeight = 230, Pose = Matrix4x4.CreateTranslation(0.7f, -100, -2) };
        var text = new WidgetDefinition { Name = L.fM(), Kind = L.eq(), Text = L.aIv() };
        foreach (var started in BuildWidgetDefinitions(new WidgetConfiguration { Definitions = [definition, text] }))
        {
            var startedKey = L.wD() + started.Id;
            if (!spy.widgetViews.ContainsKey(startedKey))
                spy.widgetViews[startedKey] = new WidgetView { Definition = started, Open = false };
        }
        spy.widgetViews[key] = open;
        spy.widgetMenuOpen = true;
        spy.menuDockVisible = true;
        spy.widgetMenuPose = Matrix4x4.CreateTranslation(0, -100, -2);
        capture.ApplyZoom(0, true);
        var shown = open.Surface;
        capture.SaveSnapshot(shown, L.aIW());
        capture.SaveSnapshot(spy.widgetMenu, L.aIw());
        check(Valve.VR.OpenVR.Overlay.IsOverlayVisible(shown.Handle) && shown.Interactive, L.aIX());
        // A second double grab must hide both the widget surface and the menu.
        spy.gesture.DoubleGrab(FollowTarget.Head);
        capture.ApplyZoom(100, true);
        check(!shown.Visible && !shown.Interactive && WaitForSurface(shown, false) && WaitForSurface(spy.widgetMenu, false), L.aIx());
        spy.gesture.CommitPreview();
        spy.projection.Reset();
        capture.ApplyZoom(150, true);
        check(WaitForSurface(shown, false), L.aIY());
        spy.projection.Complete();
        capture.ApplyZoom(200, true);
        check(WaitForSurface(shown, true) && !spy.widgetViews[L.wD() + text.Id].Open, L.aIy());
        // First throws if every hit label starts with "Widget".
        var firstControl = open.Hits.First(hit => !hit.Label.StartsWith("Widget"));
        var bounds = firstControl.Bounds;
        // The centre of the button is normalised to 0..1 surface coordinates. For example, X=20
        // and Width=40 on a LogicalWidth of 400 give u = 40/400 = 0.1.
        var uv = new Vector2((float)(bounds.X + (bounds.Width / 2)) / shown.LogicalWidth, (float)(bounds.Y + (bounds.Height / 2)) / shown.LogicalHeight);
        // Converts uv to offsets from the surface centre, flipping Y because logical Y grows
        // downward. With u=0.1 and Width=0.5 the X offset is (0.1-0.5)*0.5 = -0.2.
        var pose = MatrixMath.Translate(shown.Pose, (uv.X - 0.5f) * shown.Width, (0.5f - uv.Y) * shown.Height, 1);
        var ray = new ControllerState(1, true, pose, false, true, 0, true, false, 0, false, false, null, true, null, null, false, false, false);
        capture.hit = spy.FindHitTarget(ray, null);
        // The ray must land on the open widget, identified by its key.
        check(capture.hit?.Kind == key, L.aIZ());
        // The counter is reset and the sink is hooked so that any keystroke produced during the
        // drag is counted.
        capture.keys = 0;
        spy.desktopInput.KeyTestSink = capture.CountKey;
        spy.hands[0] = ray;
        spy.waitForRelease[0] = false;
        spy.waitForRelease[1] = true;
        spy.ProcessHands(ModifierDoubleTapMs, capture.HitFor, true);
        // Marks the trigger as already held, so moving the pose 0.08 upward below is processed as
        // a drag rather than a fresh press.
        spy.previousTrigger[0] = true;
        spy.hands[0] = ray with { Pose = MatrixMath.Translate(pose, 0, 0.08f, 0) };
        spy.ProcessHands(600, capture.HitForPoint, true);
        // Releasing the trigger ends the drag.
        spy.hands[0] = spy.hands[0] with { Trigger = false };
        spy.ProcessHands(650, capture.HitForPointAlt, true);
        capture.ApplyZoom(700, true);
        // The drag must scroll the widget, emit no keys and leave the pointer idle.
        check(capture.keys == 0 && open.Scroll > 0 && !spy.pointer.Busy, L.aIz());
        capture.SaveSnapshot(shown, L.aiA());
        spy.ToggleWidget(key);
        capture.ApplyZoom(1000, true);
        check(!shown.Interactive && WaitForSurface(shown, false) && spy.widgetMenuOpen, L.aia());
        capture.SaveSnapshot(spy.widgetMenu, L.aiB());
        // Every menu hit rectangle must lie fully inside the menu's logical bounds.
        check(spy.widgetMenuHits.All(hit => new System.Windows.Rect(0, 0, spy.widgetMenu!.LogicalWidth, spy.widgetMenu.LogicalHeight).Contains(hit.Bounds)), L.aib());
        spy.ToggleWidget(key);
        capture.ApplyZoom(1300, true);
        check(open.Open && spy.widgetMenuOpen, L.aiC());
        // Two hundred further passes may add at most one frame to the surface.
        var frames = shown.Frames;
        for (var frame = 0; frame < 200; frame++)
            capture.ApplyZoom(1600 + (frame * 12), true);
        check(shown.Frames - frames <= 1, L.aic());
        var samples = new double[40];
        for (var index = 0; index < samples.Length; index++)
        {
            // Scroll position cycles as index*9 modulo the maximum; for example, index 5 with a
            // maximum of 30 gives 45 % 30 = 15.
            SetWidgetScroll(open, index * 9 % GetMaxScroll(open));
            var timer = Stopwatch.StartNew();
            capture.ApplyZoom(5000 + (index * 40), false);
            samples[index] = timer.Elapsed.TotalMilliseconds;
            // Waits up to 3000 ms for a pending raster job so that it does not overlap the next
            // timed pass.
            spy.widgetRasterJob?.Task.Wait(3000);
        }
        capture.ApplyZoom(6800, true);
        check(open.Hits.Count > 1 && spy.widgetRasterJob == null, L.aiD());
        // Sorting ascending turns indices into rank positions: samples[38] is the second-largest
        // of 40 and samples[^1] the largest.
        Array.Sort(samples);
        var report = Path.Combine(folder, L.aid());
        // Overwrites any existing report at that path.
        File.WriteAllText(report, $"""
        {L.aiE()}{samples[HelpTitleSize]:0.###}{L.ahk()}{samples[38]:0.###}{L.ahL()}{samples[^1]:0.###}{L.aie()}
        """);
    }

    /// <summary>
    /// Here message serves as a parent folder path.
    /// </summary>
    static void RunExtensionSmokeTest(ExtensionSnapshot snapshot, string message, Action<bool, string> test, Action<BitmapSource, string> save)
    {
        var scope = new ExtensionScope();
        // Single requires exactly one live extension.
        var live = snapshot.Live.Single();
        scope.root = Path.Combine(message, L.aiF());
        foreach (var packageFile in Directory.GetFiles(live.Package.Root, L.Qb(), SearchOption.AllDirectories))
        {
            var copy = Path.Combine(scope.root, Path.GetRelativePath(live.Package.Root, packageFile));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // File.Copy without overwrite throws if a target already exists, so the scratch folder
            // must not already hold the files.
            File.Copy(packageFile, copy);
        }
        scope.manifest = live.Package.Manifest;
        // Every contributed action is rewritten to the host-command kind.
        var actions = scope.manifest.Contributes.Actions.Select(action => action with { Kind = ExtensionActionKinds.HostCommand }).ToArray();
        var viewWidget = scope.manifest.Contributes.Widgets.Single(widget => widget.Id == L.zz());
        var copiedWidget = viewWidget with { Id = L.ka(), InstanceTypeId = live.Package.BusinessType(viewWidget) };
        var toolbars = new[] { new ToolbarContribution(L.aif(), L.sk(), [new ToolbarEntry(L.KW(), scope.manifest.Id + L.aiG(), L.aAg(), null, null, null, null, false)], L.zz(), true) };
        // Distinct keeps the feature list free of duplicates when the appended features are
        // already required.
        scope.manifest = scope.manifest with
        {
            Api = new ApiRange(L.hu(), L.hV()),
            RequiredFeatures = scope.manifest.RequiredFeatures.Append(L.wG()).Append(L.aee()).Distinct().ToArray(),
            Contributes = scope.manifest.Contributes with { Actions = actions, Toolbars = toolbars, Widgets = [.. scope.manifest.Contributes.Widgets, copiedWidget] }
        };
        scope.WriteManifest();
        // Reloading from disk makes the package reflect the rewritten manifest.
        var package = ExtensionPackage.Load(scope.root);
        using var host = new HubController(log => { }, false, null, input => { });
        host.extensionSnapshot = snapshot with { Live = [live with { Package = package }] };
        scope.definition = new WidgetDefinition { Kind = L.jQ(), Id = snapshot.Management.Instances[0].Id, ExtensionViewId = L.zz() };
        var view = new WidgetView { Definition = scope.definition, Open = true, Visible = true };
        var target = WindowTarget.Widget(scope.definition.Id);
        host.Active.Id = snapshot.Live.Single().Contexts.First(scope.IsDefinitionView).WorkspaceId;
        host.widgetViews[target] = view;
        host.gesture.DoubleGrab(FollowTarget.Head);
        host.gesture.CommitPreview();
        host.projection.Complete();
        // Exactly one enabled manifest entry must appear for the original view.
        var items = host.ActionsFor(target, view, []).Where(scope.IsManifestEntry).ToArray();
        test(items.Length == 1 && items[0].Enabled, L.aig());
        view.Toolbar.Expanded = true;
        save(host.RenderToolbar(target, view, []), L.aiH());
        view.Definition = new WidgetDefinition { Kind = L.jQ(), Id = scope.definition.Id, ExtensionViewId = L.ka() };
        test(host.ActionsFor(target, view, []).All(scope.IsNotManifestEntry), L.aih());
        // The service gets its own folder, and the finally block disposes it synchronously even
        // when a step throws.
        scope.service = new ExtensionService(Path.Combine(message, L.aiI()), Path.Combine(AppContext.BaseDirectory, L.Cn(), L.CO()), false, null);
        try
        {
            var predicates = new ExtensionPredicates { ManifestFilter = scope };
            // Import, enable and instance creation each block with GetResult and run in this
            // order.
            scope.service.ImportAsync(scope.root, default, false, false).GetAwaiter().GetResult();
            scope.service.SetEnabledAsync(scope.manifest.Id, true, true, default).GetAwaiter().GetResult();
            predicates.TargetId = scope.service.CreateInstanceAsync(scope.manifest.Id, L.zz(), L.aii(), default).GetAwaiter().GetResult();
            var calls = new List<string>();
            using var owner = new HubController(calls.Add, false, null, input => { }, null, null, scope.service, false);
            predicates.owner = owner;
            owner.gesture.DoubleGrab(FollowTarget.Head);
            owner.gesture.CommitPreview();
            owner.projection.Complete();
            owner.SyncWidgetViews([.. owner.EnumerateWidgetDefinitions()]);
            predicates.shown = owner.widgetViews[L.wD() + predicates.TargetId];
            predicates.shown.Open = predicates.shown.Visible = true;
            var changed = WaitWithTimeout(predicates.HasLiveExtension);
            test(changed, L.aiJ());
            owner.SyncExtensions();
            // Single throws unless exactly one action matches.
            owner.ActionsFor(L.wD() + predicates.TargetId, predicates.shown, []).Single(scope.MatchesManifestEntry).Invoke();
            test(WaitWithTimeout(predicates.HasCheckedAction), L.aij());
            File.WriteAllText(Path.Combine(message, L.aiK()), JsonSerializer.Serialize(new { Calls = calls, scope.service.Snapshot.Live.Single().Contexts, scope.service.Snapshot.Live.Single().Actions }, ExtensionJson.Options));
            owner.SyncExtensions();
            test(owner.ActionsFor(L.wD() + predicates.TargetId, predicates.shown, []).Single(scope.MatchesManifestEntryAlt).Selected, L.aik());
            RunExtensionCheck(scope.service, predicates.TargetId, owner.Active.Id, L.aAf(), ExtensionJson.Value(new { enabled = true }), test);
        }
        finally { scope.service.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        // Only an InvalidDataException whose Data entry equals the expected string counts as a
        // rejection; any other exception propagates.
        scope.manifest = scope.manifest with { Api = new ApiRange(L.aiL(), L.ail()) };
        scope.WriteManifest();
        var legacyRejected = false;
        try { ExtensionPackage.Load(scope.root); }
        catch (InvalidDataException error) { legacyRejected = error.Data[L.aiM()] as string == L.aim(); }
        test(legacyRejected, L.aiN());
        // Restores the API range but moves the toolbar to another slot; any InvalidDataException
        // counts as a rejection.
        scope.manifest = scope.manifest with { Api = new ApiRange(L.hu(), L.hV()), Contributes = scope.manifest.Contributes with { Toolbars = toolbars.Select(toolbar => toolbar with { Slot = ToolbarDelivery.OverlayOrP() }).ToArray() } };
        scope.WriteManifest();
        var availabilityRejected = false;
        try { ExtensionPackage.Load(scope.root); }
        catch (InvalidDataException) { availabilityRejected = true; }
        test(availabilityRejected, L.ain());
    }
}
