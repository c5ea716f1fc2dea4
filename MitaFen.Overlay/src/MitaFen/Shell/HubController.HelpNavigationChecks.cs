/*
 * Exercises HubController scenarios without a headset by building throwaway controllers, setting
 * hand records, head input and increasing timestamps by hand, then reporting each expectation
 * through a check callback that takes a pass flag and a message. ApplyToOwners covers view-frustum
 * probes and auto-hiding hand panels. CheckHelpNavigation drives the help window through topic
 * links, scrolling, dragging, two-hand gestures and first-run prompting, and confirms that the
 * saved project is left unchanged. RunScreenshotChecks runs the help checks, re-renders every
 * topic across languages, font scales and layout sizes, saves annotated PNGs and writes a results
 * file. CheckWorkspaceIdle covers idle hiding, trigger release and modifier latches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.UpdateCore;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Wpf.Ui.Markup;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = Wpf.Ui.Controls.ComboBox;
using Size = System.Windows.Size;
using Slider = Wpf.Ui.Controls.Slider;
using TextBox = Wpf.Ui.Controls.TextBox;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// The first three probes use an identity view matrix and the same trailing arguments apart
    /// from the third. A target 1.5 to the side and 1 forward must be in view, and one 5 to the
    /// side must be out of view. The second probe passes 10 instead of 2 and expects a target 0.8
    /// up to be in view.
    /// </summary>
    private static void ApplyToOwners(Action<bool, string> check)
    {
        check(MatrixMath.IsInView(Matrix4x4.Identity, Matrix4x4.CreateTranslation(1.5f, 0f, -1f), 2f, 0.1f, 45d), UiStrings.acV());
        check(MatrixMath.IsInView(Matrix4x4.Identity, Matrix4x4.CreateTranslation(0f, 0.8f, -1f), 10f, 0.1f, 45d), UiStrings.acv());
        check(!MatrixMath.IsInView(Matrix4x4.Identity, Matrix4x4.CreateTranslation(5f, 0f, -1f), 2f, 0.1f, 45d), UiStrings.acW());
        using (var scratchpad = CreatePracticeSession())
        {
            var target = CreateWidget(scratchpad, UiStrings.acw());
            // Hand 1 is made invalid, so the panel opened on hand 0 is the only hand panel in
            // play.
            scratchpad.hands[1] = scratchpad.hands[1] with { Valid = false };
            scratchpad.OpenOrMoveHandPanel(target.Item1, 0);
            scratchpad.FindHandPanel(target.Item1).AutoHide = true;
            var preview = scratchpad.GetPanelMetrics(target.Item1, target.Item2);
            // The head is built by looking from the origin toward the negated panel translation
            // and then turning 50° about Y (50·π/180 ≈ 0.873 rad). The updates at 1000 and 1121
            // are 121 apart, and the panel must still be shown afterwards.
            scratchpad.input = CreateHeadInput(Matrix4x4.CreateRotationY(50f * (float)Math.PI / 180f) * MatrixMath.LookAt(Vector3.Zero, -preview.Item1.Translation), true);
            scratchpad.UpdateHandPanels(1000, false);
            scratchpad.UpdateHandPanels(1121, false);
            check(scratchpad.IsTargetShown(target.Item1), UiStrings.acX());
        }
        // Runs the same scenario once for each hand. The opposite hand is invalid, and the active
        // hand sits 0.2 to its own side, 1.1 below and 0.7 forward. Each message gets the hand
        // index appended, so a failure names the hand.
        foreach (var hand in new[] { 0, 1 })
        {
            using var guard = CreatePracticeSession();
            var subject = CreateWidget(guard, UiStrings.acx());
            guard.hands[1 - hand] = guard.hands[1 - hand] with { Valid = false };
            guard.hands[hand] = guard.hands[hand] with { Pose = Matrix4x4.CreateTranslation(hand == 0 ? -0.2f : 0.2f, -1.1f, -0.7f) };
            // A pitch of −1 rad about X (about 57°) is the head pose that reveals the wrist panel.
            // It is stored so the same pose can be restored after the head turns away.
            var wristStart = Matrix4x4.CreateRotationX(-1f);
            guard.input = CreateHeadInput(wristStart, true);
            guard.OpenOrMoveHandPanel(subject.Item1, hand);
            guard.FindHandPanel(subject.Item1).AutoHide = true;
            guard.UpdateHandPanels(1000, false);
            guard.UpdateHandPanels(1121, false);
            check(guard.IsTargetShown(subject.Item1), UiStrings.acY() + hand);
            // Turning the head 180° about Y and letting 3001 units pass (1200 to 4201) must hide
            // the panel. Returning to wristStart must reveal it again within 121.
            guard.input = CreateHeadInput(Matrix4x4.CreateRotationY((float)Math.PI), true);
            guard.UpdateHandPanels(1200, false);
            guard.UpdateHandPanels(4201, false);
            check(!guard.IsTargetShown(subject.Item1), UiStrings.acy() + hand);
            guard.input = CreateHeadInput(wristStart, true);
            guard.UpdateHandPanels(4300, false);
            guard.UpdateHandPanels(4421, false);
            check(guard.IsTargetShown(subject.Item1), UiStrings.acZ() + hand);
            // Pinning with all-null targets must succeed. Once pinned, the panel must stay hidden
            // and its view host must not request RevealInView.
            check(guard.TrySetPanelPinning(subject.Item1, null, null, null, out _, false), UiStrings.acz() + hand);
            guard.UpdateHandPanels(4500, false);
            guard.UpdateHandPanels(4600, false);
            check(!guard.IsTargetShown(subject.Item1) && !guard.BuildViewHostState(subject.Item1, subject.Item2).RevealInView, UiStrings.aDA() + hand);
            var wrist = guard.GetPanelMetrics(subject.Item1, subject.Item2);
            // Making the other hand valid at 0.3 along Z from the panel pose reveals the panel by
            // the next update.
            guard.hands[1 - hand] = guard.hands[1 - hand] with { Valid = true, Pose = MatrixMath.Translate(wrist.Item1, 0f, 0f, 0.3f) };
            guard.UpdateHandPanels(4700, false);
            check(guard.IsTargetShown(subject.Item1), UiStrings.aDa() + hand);
            guard.ShowWindowToolbar(subject.Item1, null);
            // While the window toolbar is shown, pinning with the final flag set must fail and
            // return exactly UiStrings.aDB() as the reveal text.
            check(!guard.TrySetPanelPinning(subject.Item1, null, null, null, out var reveal, true) && reveal == UiStrings.aDB(), UiStrings.aDb() + hand);
        }
        // Repeats the wrist check for visibility levels 0, 1 and 2. RotateLookAt receives an angle
        // offset relative to CustomizationPolicy.WristViewAngle and updates both the scope and the
        // stored look-at by reference. The four expectations are: shown 1° inside the non-strict
        // angle, still shown 15° past it, hidden 15° past the angle given with true, and still
        // hidden when turned back to 15° past the non-strict angle. Once the panel is hidden,
        // returning to the smaller angle does not bring it back.
        foreach (var visibility in new[] { 0, 1, 2 })
        {
            var scope = new HarnessScope { Owner = CreatePracticeSession() };
            try
            {
                scope.Owner.Project.WristVisibilityLevel = visibility;
                var subject = CreateWidget(scope.Owner, UiStrings.aDC());
                scope.Owner.hands[1] = scope.Owner.hands[1] with { Valid = false };
                scope.Owner.OpenOrMoveHandPanel(subject.Item1, 0);
                scope.Owner.FindHandPanel(subject.Item1).AutoHide = true;
                var view = new LookAtHolder { lookAt = MatrixMath.LookAt(Vector3.Zero, -scope.Owner.GetHandPanelPose(subject.Item1).Translation) };
                RotateLookAt(CustomizationPolicy.WristViewAngle(visibility, false) - 1, ref scope, ref view);
                scope.Owner.UpdateHandPanels(1000, false);
                scope.Owner.UpdateHandPanels(1121, false);
                check(scope.Owner.IsTargetShown(subject.Item1), UiStrings.aDc() + visibility);
                RotateLookAt(CustomizationPolicy.WristViewAngle(visibility, false) + 15, ref scope, ref view);
                scope.Owner.UpdateHandPanels(1200, false);
                scope.Owner.UpdateHandPanels(1600, false);
                check(scope.Owner.IsTargetShown(subject.Item1), UiStrings.aDD() + visibility);
                RotateLookAt(CustomizationPolicy.WristViewAngle(visibility, true) + 15, ref scope, ref view);
                scope.Owner.UpdateHandPanels(1700, false);
                scope.Owner.UpdateHandPanels(4701, false);
                check(!scope.Owner.IsTargetShown(subject.Item1), UiStrings.aDd() + visibility);
                RotateLookAt(CustomizationPolicy.WristViewAngle(visibility, false) + 15, ref scope, ref view);
                scope.Owner.UpdateHandPanels(4800, false);
                scope.Owner.UpdateHandPanels(5200, false);
                check(!scope.Owner.IsTargetShown(subject.Item1), UiStrings.aDE() + visibility);
            }
            finally { scope.Owner?.Dispose(); }
        }
    }
    /// <summary>
    /// Swaps the process-wide HudPainter.DeferRaster hook for a renderer backed by the view's
    /// StaRenderer. The renderer is created on first use and cached in view.Raster, so later
    /// captures reuse it. The previous hook is restored in finally, so a throwing render cannot
    /// leave the swap in place for later painting.
    /// </summary>
    private static BitmapSource CaptureWithDeferredRaster(Func<BitmapSource> render, HelpView view)
    {
        var renderer = new BitmapRenderer { worker = view.Raster ??= new StaRenderer() };
        var previous = HudPainter.DeferRaster;
        HudPainter.DeferRaster = renderer.RenderBitmap;
        try
        {
            return render();
        }
        finally
        {
            HudPainter.DeferRaster = previous;
        }
    }
    private static void CheckHelpNavigation(Action<bool, string> check, string directory = null)
    {
        // When no directory is given, output goes to a subfolder of the application base
        // directory. CreateDirectory is a no-op if the folder already exists.
        directory ??= Path.Combine(AppContext.BaseDirectory, UiStrings.aDe());
        Directory.CreateDirectory(directory);
        // Both controllers in this method use callbacks on this counter. The method ends by
        // requiring injections to still be 0.
        var counter = new InjectionCounter { injections = 0 };
        using var scratchpad = new HubController(DelegateCache.Instance.OnLog, false, Path.Combine(directory, UiStrings.aDF()), counter.CountInjection, null, null, null, false);
        scratchpad.SyncPanelDocks();
        scratchpad.SyncLayoutsWithProject();
        scratchpad.Project.GuidedTutorialSeen = true;
        scratchpad.input = new OpenVrInputSource(Matrix4x4.Identity, true, true);
        // The hand-0 record and, via with, the hand-1 record on Device 2 come from this one
        // positional ControllerState. Later steps reset hands to guard to drop grips and poses set
        // in between.
        var guard = new ControllerState(1, true, Matrix4x4.Identity, default, default,
            default, true, default, default, default, true, default, true, default,
            default, default, default, default);
        scratchpad.hands[0] = guard;
        scratchpad.hands[1] = guard with { Device = 2 };
        // Keeps both the project reference and a JSON snapshot. Opening help must neither replace
        // the project object nor change any serialized field, and the snapshot is compared again
        // after navigation and dragging.
        var previous = scratchpad.Project;
        var snapshot = JsonSerializer.Serialize(scratchpad.Project);
        scratchpad.ShowHelp(null, false);
        check(ReferenceEquals(scratchpad.Project, previous), UiStrings.aDf());
        // Fixes the exact order of help chapter ids. Later loops depend on HelpTopics[0] being
        // first and on walking neighbours by index.
        check(HelpTopics.Select(DelegateCache.Instance.GetChapterId).SequenceEqual([
            UiStrings.aBw(),
            UiStrings.Hr(),
            UiStrings.ku(),
            UiStrings.kV(),
            UiStrings.kv(),
            UiStrings.kU(),
            UiStrings.kS(),
            UiStrings.kw(),
            UiStrings.kX(),
            UiStrings.WristWindow(),
            UiStrings.KeyboardWindow()
        ]), UiStrings.aDG());
        scratchpad.RenderHelp();
        // Region 1 must lie wholly left of region 0, with its right edge strictly less than region
        // 0's left edge.
        check(scratchpad.helpView.Regions[1].Viewport.Right < scratchpad.helpView.Regions[0].Viewport.Left, UiStrings.aDg());
        // For each topic, help restarts on UiStrings.Hr() with region 1 scrolled to the top. The
        // loop then scrolls region 1 by half its viewport height per pass, up to 30 passes, until
        // a hit matches the topic label. With a viewport height of 300, that is 150 per pass and
        // at most 4500 of scrolling. If target is still null, the check fails and Activate then
        // throws.
        foreach (var topic in Enumerable.Reverse(HelpTopics))
        {
            var matcher = new TopicBoundsMatcher { topic = topic };
            scratchpad.OpenHelpTopic(UiStrings.Hr());
            scratchpad.helpView.Offsets[1] = 0;
            scratchpad.RenderHelp();
            HitRegion target = null;
            for (var pass = 0; pass < 30; pass++)
            {
                target = scratchpad.helpView.Hits.FirstOrDefault(matcher.MatchesTopicLabel);
                if (target != null)
                {
                    break;
                }

                var region = scratchpad.helpView.Regions[1];
                scratchpad.SetScrollOffset(scratchpad.helpView, 1, scratchpad.helpView.Offsets[1] + region.Viewport.Height / 2);
                scratchpad.RenderHelp();
            }

            check(target != null, UiStrings.aDH() + matcher.topic.Id);
            target.Activate(0);
            scratchpad.RenderHelp();
            check(scratchpad.helpTopic == matcher.topic.Id, UiStrings.aDh() + matcher.topic.Id);
        }

        // Starting from the first topic, no hit may satisfy IsNotPinnedLabel's counterpart. Each
        // activation of the single focus-label hit must advance exactly one topic. Single throws
        // unless exactly one such hit exists.
        scratchpad.OpenHelpTopic(HelpTopics[0].Id);
        scratchpad.RenderHelp();
        check(scratchpad.helpView.Hits.All(DelegateCache.Instance.IsNotPinnedLabel), UiStrings.aDI());
        for (var index = 1; index < HelpTopics.Length; index++)
        {
            scratchpad.helpView.Hits.Single(DelegateCache.Instance.IsFocusLabel).Activate(0);
            scratchpad.RenderHelp();
            check(scratchpad.helpTopic == HelpTopics[index].Id, UiStrings.aDi() + HelpTopics[index].Id);
        }

        // At the last topic, no focus-label hit may remain. Walking back through the pinned-label
        // hit must then return one topic at a time to index 0.
        check(scratchpad.helpView.Hits.All(DelegateCache.Instance.IsNotFocusLabel), UiStrings.aDJ());
        for (var index = HelpTopics.Length - 2; index >= 0; index--)
        {
            scratchpad.helpView.Hits.Single(DelegateCache.Instance.IsPinnedLabel).Activate(0);
            scratchpad.RenderHelp();
            check(scratchpad.helpTopic == HelpTopics[index].Id, UiStrings.aDj() + HelpTopics[index].Id);
        }

        check(JsonSerializer.Serialize(scratchpad.Project) == snapshot, UiStrings.aDK());
        // Switches to a compact 480×384 layout, where both regions must overflow (Max > 0). The
        // regions are then checked to scroll independently. GetValueOrDefault reads 0 when region
        // 1 has no stored offset.
        var textSize = new { w = scratchpad.helpView.LayoutWidth, h = scratchpad.helpView.LayoutHeight };
        scratchpad.helpView.LayoutWidth = 480;
        scratchpad.helpView.LayoutHeight = 384;
        scratchpad.helpView.Offsets[1] = 0;
        scratchpad.OpenHelpTopic(UiStrings.kS());
        scratchpad.RenderHelp();
        var regions = new
        {
            left = scratchpad.helpView.Regions[0],
            right = scratchpad.helpView.Regions[1]
        };
        check(regions.right.Viewport.Right < regions.left.Viewport.Left && regions.right.Max > 0 && regions.left.Max > 0,
            UiStrings.aDk());
        scratchpad.SetScrollOffset(scratchpad.helpView, 0, regions.left.Max);
        scratchpad.RenderHelp();
        check(scratchpad.helpView.Offsets[0] == regions.left.Max && scratchpad.helpView.Offsets.GetValueOrDefault(1) == 0,
            UiStrings.aDL());
        scratchpad.SetScrollOffset(scratchpad.helpView, 1, regions.right.Max);
        scratchpad.RenderHelp();
        check(
            scratchpad.helpView.Offsets[0] == regions.left.Max && scratchpad.helpView.Offsets[1] == regions.right.Max,
            UiStrings.aDl());
        // Activating the wrapped label must switch to the keyboard topic. It resets region 0 to
        // the top and keeps region 1's scroll position.
        scratchpad.helpView.Hits.Single(DelegateCache.Instance.IsWrappedLabel).Activate(0);
        scratchpad.RenderHelp();
        check(scratchpad.helpTopic == UiStrings.KeyboardWindow() && scratchpad.helpView.Offsets[0] == 0
            && scratchpad.helpView.Offsets[1] == regions.right.Max, UiStrings.aDM());
        // Restores the original layout size before the drag checks, so the width comparison below
        // uses the regular value.
        scratchpad.helpView.LayoutWidth = textSize.w;
        scratchpad.helpView.LayoutHeight = textSize.h;
        scratchpad.helpView.Offsets[1] = 0;
        scratchpad.OpenHelpTopic(UiStrings.Hr());
        scratchpad.RenderHelp();
        scratchpad.helpView.Pose = Matrix4x4.CreateTranslation(0f, 0f, -2f);
        scratchpad.hands[0] = guard with
        {
            Grip = true
        };
        var regularPose = scratchpad.helpView.Pose;
        // Scaling during a drag must enlarge the window without relaying out its text, so
        // LayoutWidth is unchanged. FinishDrag must then return the scale to 1 and the pose to
        // where it was before the drag.
        scratchpad.BeginDrag(0, UiStrings.Help(), null);
        scratchpad.ApplyWindowScale(UiStrings.Help(), scratchpad.helpView, 1f, 100);
        check(scratchpad.helpView.Scale > 1 && scratchpad.helpView.LayoutWidth == textSize.w,
            UiStrings.aDm());
        scratchpad.FinishDrag();
        check(scratchpad.helpView.Scale == 1 && scratchpad.helpView.Pose == regularPose, UiStrings.aDN());

        // A second drag moves the gripping hand 0.08 along X. Releasing the grip must leave the
        // help window at a new pose.
        scratchpad.BeginDrag(0, UiStrings.Help(), null);
        scratchpad.hands[0] = guard with
        {
            Grip = true,
            Pose = Matrix4x4.CreateTranslation(0.08f, 0f, 0f)
        };
        scratchpad.UpdatePanelGrabs(false);

        scratchpad.hands[0] = scratchpad.hands[0] with { Grip = false };
        scratchpad.UpdatePanelGrabs(false);
        check(scratchpad.helpView.Pose != regularPose, UiStrings.aDn());
        // Help must not start a spatial transfer or become a hand panel. After the move it must
        // have no dock link and must not change the saved project.
        check(scratchpad.spatialTransfer == null && !scratchpad.OpenOrMoveHandPanel(UiStrings.Help(), 0), UiStrings.aDO());
        check(!scratchpad.panelDocks.Links.ContainsKey(UiStrings.Help())
            && JsonSerializer.Serialize(scratchpad.Project) == snapshot, UiStrings.aDo());
        // The workspace gesture is committed first, so the grab-and-release sequence below starts
        // from a committed state.
        scratchpad.gesture.DoubleGrab(scratchpad.SharedOptions.Follow);
        scratchpad.gesture.CommitPreview();
        scratchpad.hands[0] = guard;
        scratchpad.hands[1] = guard with { Device = 2 };
        scratchpad.UpdateGesture(0, true);
        scratchpad.hands[0] = scratchpad.hands[0] with { Grip = true };
        scratchpad.hands[1] = scratchpad.hands[1] with { Grip = true };
        scratchpad.UpdateGesture(10, true);
        scratchpad.hands[0] = guard;
        scratchpad.hands[1] = guard with { Device = 2 };
        scratchpad.UpdateGesture(90, true);
        scratchpad.hands[0] = scratchpad.hands[0] with { Grip = true };
        scratchpad.hands[1] = scratchpad.hands[1] with { Grip = true };
        scratchpad.UpdateGesture(170, true);
        // A double grab and release twice, at 0, 10, 90 and 170, must end Hidden and leave help
        // open.
        check(scratchpad.gesture.Phase == WorkspacePhase.Hidden && scratchpad.helpView.Open, UiStrings.aDP());
        // Closes help, turns on persistence and saves the project as seen but not completed. This
        // prepares both the first-run prompt checks and the reload check.
        scratchpad.CloseWindow(UiStrings.Help());
        scratchpad.persist = true;
        scratchpad.Project.GuidedTutorialSeen = true;
        scratchpad.Project.GuidedTutorialCompleted = false;
        scratchpad.helpShownThisSession = false;
        scratchpad.TrySaveProject();
        // With both hands invalid and unbound, prompting at 200 and 900 must not open help.
        scratchpad.hands[0] = guard with
        {
            Valid = false,
            Bound = false
        };
        scratchpad.hands[1] = guard with
        {
            Device = 2,
            Valid = false,
            Bound = false
        };
        scratchpad.PromptFirstRunHelp(200);
        scratchpad.PromptFirstRunHelp(900);
        check(!scratchpad.helpView.Open, UiStrings.aDp());
        // With both hands tracked again, prompting at 1000 and 1600 must open help without marking
        // the tutorial completed.
        scratchpad.hands[0] = guard;
        scratchpad.hands[1] = guard with { Device = 2 };
        scratchpad.PromptFirstRunHelp(1000);
        scratchpad.PromptFirstRunHelp(1600);
        check(scratchpad.helpView.Open && !scratchpad.Project.GuidedTutorialCompleted, UiStrings.aDQ());
        // After the user closes help, further prompts in the same session must not reopen it.
        scratchpad.CloseWindow(UiStrings.Help());
        scratchpad.PromptFirstRunHelp(2000);
        scratchpad.PromptFirstRunHelp(HandRevealMilliseconds);
        check(!scratchpad.helpView.Open, UiStrings.aDq());
        // The saved file must keep the tutorial flags and must not contain a window layout for
        // help.
        var reloaded = ProjectStore.Load(Path.Combine(directory, UiStrings.aDF()));
        check(reloaded.GuidedTutorialSeen && !reloaded.GuidedTutorialCompleted && !reloaded.WindowLayouts.ContainsKey(UiStrings.Help()), UiStrings.aDR());
        // A second controller loads the same project file in a new session. It must prompt again
        // because the tutorial is still not completed.
        using (var reopened = new HubController(DelegateCache.Instance.OnFilter, true, Path.Combine(directory, UiStrings.aDF()), counter.CountKeyInjection, null, null, null, false))
        {
            reopened.input = new OpenVrInputSource(Matrix4x4.Identity, true, true);
            reopened.hands[0] = guard;
            reopened.hands[1] = guard with { Device = 2 };
            reopened.PromptFirstRunHelp(1000);
            reopened.PromptFirstRunHelp(1600);
            check(reopened.helpView.Open && !reopened.Project.GuidedTutorialCompleted, UiStrings.aDr());
        }
        check(counter.injections == 0, UiStrings.aDS());
    }

    /// <summary>
    /// Returns 1 when any result line satisfies DelegateCache.Instance.StartsWithOrdinal, otherwise
    /// 0. An exception becomes a result line instead of escaping, and the language is restored in
    /// finally. The results file is written after that, so it exists even when a step throws.
    /// </summary>
    internal static int RunScreenshotChecks(string directory)
    {
        var run = new CheckRun { directory = directory };
        Directory.CreateDirectory(run.directory);
        run.checks = new List<string>();
        var previousLanguage = LocalizationManager.Current.Code;
        try
        {
            RenderHelpImages(run.Check, run.directory);
            CheckHelpNavigation(run.Check, run.directory);
            using (var scratchpad = new HubController(DelegateCache.Instance.OnExpand, false, null, DelegateCache.Instance.OnIndex, null, null, null, true))
            {
                // Stores the default layout size. The matrix below alternates it with 480×384 and
                // restores it afterwards.
                var textSize = (scratchpad.helpView.LayoutWidth, scratchpad.helpView.LayoutHeight);
                // With the 11 topic ids expected above, the loops render 8 languages × 3 font
                // scales × 2 sizes × 11 topics = 528 times, with two checks per render.
                foreach (var language in new[]
                             {
                                 UiStrings.fR(),
                                 UiStrings.Sy(),
                                 UiStrings.aDs(),
                                 UiStrings.aDT(),
                                 UiStrings.aDt(),
                                 UiStrings.aDU(),
                                 UiStrings.aDu(),
                                 UiStrings.aDV()
                             })
                {
                    LocalizationManager.SelectLanguage(language);
                    RenderHelpImages(run.Check, run.directory);
                    foreach (var scale in new[] { .8, 1, 1.25 })
                    {
                        scratchpad.ApplyInterfaceFontScale(scale);
                        foreach (var size in new[] { textSize, (480, 384) })
                        {
                            var layoutCase = new LayoutCase { size = size };
                            scratchpad.helpView.LayoutWidth = layoutCase.size.Item1;
                            scratchpad.helpView.LayoutHeight = layoutCase.size.Item2;
                            foreach (var topic in HelpTopics)
                            {
                                scratchpad.OpenHelpTopic(topic.Id);
                                scratchpad.RenderHelp();
                                // Every hit region must fit inside its viewport for this language,
                                // scale, size and topic. The message lists those values so a
                                // failure can be reproduced.
                                run.Check(scratchpad.helpView.Hits.All(layoutCase.IsWithinViewport),
                                    UiStrings.aDv() + language + UiStrings.jr() + scale + UiStrings.jr() +
                                    layoutCase.size + UiStrings.jr() + topic.Id);
                                // The localized text for the key prefix plus the topic id must be
                                // non-empty. Text that begins with the key prefix itself is
                                // treated as unresolved.
                                var text = LocalizationManager.Lookup(UiStrings.aDW() + topic.Id);
                                run.Check(!string.IsNullOrEmpty(text) && !text.StartsWith(UiStrings.aDW(), StringComparison.Ordinal),
                                    UiStrings.aDw() + language + UiStrings.jr() + scale + UiStrings.jr() + layoutCase.size + UiStrings.jr() + topic.Id);
                                // Exactly one matrix cell saves screenshots: scale 1, default
                                // size, the UiStrings.Hr() topic and the UiStrings.aDs() language.
                                // It saves the top view and then the view scrolled to the bottom
                                // of region 0.
                                if (scale == 1 && layoutCase.size == textSize && topic.Id == UiStrings.Hr() && language == UiStrings.aDs())
                                {
                                    run.SaveAnnotatedPng(
                                        CaptureWithDeferredRaster(
                                            scratchpad.RenderHelp,
                                            scratchpad.helpView),
                                        UiStrings.aDX());
                                    scratchpad.SetScrollOffset(scratchpad.helpView, 0, scratchpad.helpView.Regions[0].Max);
                                    run.SaveAnnotatedPng(
                                        CaptureWithDeferredRaster(
                                            scratchpad.RenderHelp,
                                            scratchpad.helpView),
                                        UiStrings.aDx());
                                }
                            }
                        }
                    }
                }

                // Back on the first language at scale 1 and default size, this captures every
                // topic. It adds a second, scrolled capture only when region 0 overflows.
                LocalizationManager.SelectLanguage(UiStrings.fR());
                scratchpad.ApplyInterfaceFontScale(1);
                scratchpad.helpView.LayoutWidth = textSize.Item1;
                scratchpad.helpView.LayoutHeight = textSize.Item2;
                foreach (var topic in HelpTopics)
                {
                    scratchpad.OpenHelpTopic(topic.Id);
                    run.SaveAnnotatedPng(
                        CaptureWithDeferredRaster(
                            scratchpad.RenderHelp,
                            scratchpad.helpView),
                        UiStrings.aDY() + topic.Id);
                    if (scratchpad.helpView.Regions[0].Max > 0)
                    {
                        scratchpad.SetScrollOffset(scratchpad.helpView, 0, scratchpad.helpView.Regions[0].Max);
                        run.SaveAnnotatedPng(
                            CaptureWithDeferredRaster(
                                scratchpad.RenderHelp,
                                scratchpad.helpView),
                            UiStrings.aDY() + topic.Id + UiStrings.aDy());
                    }
                }

                // Finishes with the compact layout at the largest font scale for two topics, the
                // tightest case covered above.
                scratchpad.helpView.LayoutWidth = 480;
                scratchpad.helpView.LayoutHeight = 384;
                scratchpad.OpenHelpTopic(UiStrings.Hr());
                scratchpad.ApplyInterfaceFontScale(1.25);
                run.SaveAnnotatedPng(
                    CaptureWithDeferredRaster(
                        scratchpad.RenderHelp,
                        scratchpad.helpView),
                    UiStrings.aDZ());
                scratchpad.OpenHelpTopic(UiStrings.kS());
                run.SaveAnnotatedPng(
                    CaptureWithDeferredRaster(
                        scratchpad.RenderHelp,
                        scratchpad.helpView),
                    UiStrings.aDz());
            }
            // The pass line is added only if every step above ran without throwing.
            run.checks.Add(UiStrings.adA());
        }
        catch (Exception exception)
        {
            run.checks.Add(UiStrings.FailPrefix() + exception);
        }
        finally { LocalizationManager.SelectLanguage(previousLanguage); }
        File.WriteAllLines(Path.Combine(run.directory, UiStrings.ResultsFileName()), run.checks);
        return run.checks.Any(DelegateCache.Instance.StartsWithOrdinal) ? 1 : 0;
    }

    internal static void CheckWorkspaceIdle(Action<bool, string> check)
    {
        // Builds an isolated workspace with one 800×450 auto-hiding window, marked as the idle
        // workspace. The gesture is committed, the projection completed and the group pose set to
        // identity, so window bounds map directly into pose space.
        using var scratchpad = new HubController(DelegateCache.Instance.OnCollapse, false, null, DelegateCache.Instance.OnCount, null, null, null, false);
        scratchpad.Active.Windows.Clear();
        scratchpad.Active.Add(new HubWindow { Width = 800, Height = 450 });
        scratchpad.Active.AutoHide = true;
        scratchpad.idleWorkspace = scratchpad.Active.Id;
        scratchpad.gesture.DoubleGrab(default(FollowTarget));
        scratchpad.gesture.CommitPreview();
        scratchpad.projection.Complete();
        scratchpad.groupPose = Matrix4x4.Identity;
        var hud = scratchpad.GetWindowsBounds();
        // Places the hand at the centre of the window bounds, scaled by WorkspaceUnits, with y
        // negated and 0.5 forward. With bounds at (0, 0, 800, 450) and 1000 units, this gives
        // (0.4, −0.225, 0.5).
        var regularPose = MatrixMath.Translate(scratchpad.groupPose,
            (float)(hud.X + hud.Width / 2) / scratchpad.WorkspaceUnits,
            (float)(-(hud.Y + hud.Height / 2)) / scratchpad.WorkspaceUnits, 0.5f);
        // Like the guard record in the help checks, but with one of those flags left at default.
        // Trigger is set explicitly to false later.
        scratchpad.hands[0] = new ControllerState(1, true, regularPose, default, default,
            default, true, default, default, default, default, default, true, default,
            default, default, default, default);
        scratchpad.idle.Update(0, 1, false, false, false);
        scratchpad.idle.Update(2000, 1, false, false, false);
        // With settings open and the hand moved 20 units away, the workspace must be hidden by
        // 2100, after the idle updates at 0 and 2000.
        scratchpad.settingsOpen = true;
        scratchpad.hands[0] = scratchpad.hands[0] with
        {
            Pose = Matrix4x4.CreateTranslation(20f, 0f, .5f)
        };
        scratchpad.CaptureSchedule(2100, true, false);
        check(scratchpad.idle.Hidden, UiStrings.ada());
        // Bringing the hand back with the trigger released, and with previousTrigger cleared so no
        // old edge carries over, must wake the workspace. At 2300 both hands must still be waiting
        // for release.
        scratchpad.hands[0] = scratchpad.hands[0] with
        {
            Pose = regularPose,
            Trigger = false
        };
        scratchpad.previousTrigger[0] = false;
        scratchpad.CaptureSchedule(2200, true, false);
        check(!scratchpad.idle.Hidden, UiStrings.adB());
        scratchpad.previousTrigger[0] = false;
        scratchpad.CaptureSchedule(2300, true, false);
        check(!scratchpad.idle.Hidden && scratchpad.waitForRelease[0] && scratchpad.waitForRelease[1],
            UiStrings.adb());
        // Points the desktop input's key test sink at a DelegateCache handler before the modifier
        // checks.
        scratchpad.desktopInput.KeyTestSink = DelegateCache.Instance.OnKeyState;
        scratchpad.settingsOpen = false;
        scratchpad.hands[0] = scratchpad.hands[0] with
        {
            Valid = false
        };
        // With the keyboard docked, a 1-second preset hide and the hand invalid, tapping modifier
        // 17 and then idling until hidden must clear both native modifiers and keyboard latches.
        scratchpad.keyboardOpen = true;
        scratchpad.keyboardDocked = true;
        scratchpad.PresetHideSeconds = 1;
        scratchpad.idle.Reset();
        scratchpad.HandleModifierTap(17, HandRevealMilliseconds);
        scratchpad.CaptureSchedule(HandRevealMilliseconds, true, false);
        scratchpad.CaptureSchedule(4200, true, false);
        check(scratchpad.idle.Hidden && scratchpad.nativeModifiers.Count == 0
            && scratchpad.keyboardModifierLatches.Count == 0, UiStrings.adC());
        // Undocked, the same tap-and-idle sequence must still hide the workspace but must keep
        // modifier 17 held natively.
        scratchpad.keyboardDocked = false;
        scratchpad.idle.Reset();
        scratchpad.HandleModifierTap(17, 5000);
        scratchpad.CaptureSchedule(5000, true, false);
        scratchpad.CaptureSchedule(6200, true, false);
        check(scratchpad.idle.Hidden && scratchpad.nativeModifiers.Contains(17), UiStrings.adc());
        // Clears the modifier left held by the undocked case before the controller is disposed.
        scratchpad.ResetModifierState();
    }
}
