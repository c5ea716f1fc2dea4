/*
 * Runs an end-to-end self-check of one extension package against the hub runtime. It renders
 * widgets, wrist pages, menus and settings to PNG files in an output directory, and records pass
 * or fail checks along the way. RunScenario puts the output directory, the check list and the
 * extension service in a ScenarioContext. It then builds an ExtensionMatcher that holds the
 * runtime, two created instances, the widget view and intermediate snapshots; the matcher's
 * predicates feed WaitUntilTrue and RecordCheck. The steps must run in the written order, because
 * later checks rely on bindings, panels and instances set by earlier ones. Several steps restore
 * snapshot, workspace index, language or font scale before the run continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    internal static int RunScenario(string packagePath, string outputDirectory, bool withHeadset = false)
    {
        // The context exists before any validation so the catch and finally blocks at the end can
        // record failures and clean up through it.
        ScenarioContext context = new() { directory = outputDirectory };
        // A headset run needs a specific environment variable to be set. This is tested before
        // anything is created on disk, so a failure here throws straight to the caller without
        // recording a check.
        if (withHeadset && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Localization.UiStrings.pn())))
            throw new InvalidOperationException(Localization.UiStrings.aAc());
        // The output directory is made absolute once, so every saved image and the extensions root
        // resolve against the same base.
        context.directory = Path.GetFullPath(context.directory);
        Directory.CreateDirectory(context.directory);
        var extensionsRoot = Path.Combine(context.directory, Localization.UiStrings.CN());
        // The extensions root must not exist yet. Leftover instances from an earlier run would
        // break the later Single() lookups on live extensions and instances.
        if (Directory.Exists(extensionsRoot))
            throw new InvalidOperationException(Localization.UiStrings.aAD());
        // Starts empty; the exit code at the end is computed only from what is collected here.
        context.checks = [];
        context.service = new(extensionsRoot, Path.Combine(AppContext.BaseDirectory, Localization.UiStrings.Cn(), Localization.UiStrings.CO()), false, null);
        try
        {
            // The matcher uses the context as its Recorder, so all checks and images from this run
            // go to one list and one directory. Its fields carry state from step to step and are
            // read by its predicate methods.
            ExtensionMatcher run = new() { Recorder = context };
            if (withHeadset)
            {
                // Initialises OpenVR as a background application. Any init error is thrown, so the
                // catch below records it and the outer finally still calls Shutdown.
                var initError = Valve.VR.EVRInitError.None;
                _ = Valve.VR.OpenVR.Init(ref initError, Valve.VR.EVRApplicationType.VRApplication_Background, Localization.UiStrings.Bx());
                if (initError != Valve.VR.EVRInitError.None)
                    throw new InvalidOperationException(initError.ToString());
            }
            // Each async service call is blocked on with GetAwaiter().GetResult(), so every step
            // finishes before the next begins and exceptions surface unwrapped rather than as
            // AggregateException.
            run.Recorder.service.ImportAsync(packagePath, default, false, false).GetAwaiter().GetResult();
            run.Recorder.service.SetEnabledAsync(Localization.UiStrings.zr(), true, true).GetAwaiter().GetResult();
            // Two instances of the same extension type are created under different names. The
            // first is placed on the workspace and wrist; the second serves later as the alternate
            // wrist binding.
            run.first = run.Recorder.service.CreateInstanceAsync(Localization.UiStrings.zr(), Localization.UiStrings.zz(), Localization.UiStrings.aAd()).GetAwaiter().GetResult();
            run.second = run.Recorder.service.CreateInstanceAsync(Localization.UiStrings.zr(), Localization.UiStrings.zz(), Localization.UiStrings.aAE()).GetAwaiter().GetResult();
            // The runtime is built over the same service and is disposed in the inner finally,
            // before the service itself.
            run.runtime = new(DelegateCache.Instance.IgnoreTextR, false, null, DelegateCache.Instance.IgnoreCountO, null, null, run.Recorder.service, false);
            try
            {
                // Motion is reduced both in the project and in the interface state before any
                // rendering, so every screenshot below is taken with motion reduced.
                run.runtime.Project.ReduceMotion = true;
                run.runtime.interfaceMotion.Reduced = true;
                // The gesture is committed and the projection completed before widget views are
                // synced, so placement is settled when the widgets are laid out.
                run.runtime.gesture.DoubleGrab(FollowTarget.Head);
                run.runtime.gesture.CommitPreview();
                run.runtime.projection.Complete();
                run.runtime.SyncWidgetViews([.. run.runtime.EnumerateWidgetDefinitions()]);
                // Widget views are keyed by a fixed prefix plus the instance id; the same key form
                // is used for every widget lookup, render and toggle in this method.
                run.widget = run.runtime.widgetViews[Localization.UiStrings.wD() + run.first];
                // The widget is forced open and visible at WidgetWidth by 420, so the first render
                // has a known size.
                run.widget.Open = run.widget.Visible = true;
                run.widget.LayoutWidth = WidgetWidth;
                run.widget.LayoutHeight = 420;
                run.runtime.ApplyWidgetEdit(new ContributionChange(Localization.UiStrings.WristWindow(), Localization.UiStrings.zr(), Localization.UiStrings.aAe(), run.first, false, run.runtime.Active.Id));
                // Both toolbar entries aim at this target, which refers to the first instance.
                // Later checks confirm the target survives a JSON round trip and a retarget.
                var target = new HostTarget(Localization.UiStrings.aAF(), FormatGuid(run.first, Localization.UiStrings.VU()), run.runtime.Active.Id);
                run.toolbarPanel = new()
                {
                    Name = Localization.UiStrings.aAd(),
                    AttachedTo = Localization.UiStrings.FrameWindow(),
                    Entries =
                    [
                    ExtensionJson.Value(new ToolbarEntry(Localization.UiStrings.aAf(), Localization.UiStrings.aAG(), Localization.UiStrings.aAg(), target, null, null, null, false)),
                    ExtensionJson.Value(new ToolbarEntry(Localization.UiStrings.sd(), Localization.UiStrings.aAH(), Localization.UiStrings.LM(), target, null, null, null, false))
                    ]
                };
                // Saved into the active workspace. This same panel object is saved again further
                // down, to restore the toolbar after it has been cleared.
                run.runtime.SavePanel(run.toolbarPanel);
                // FindIndex yields -1 when no wrist page matches, and that value is passed to
                // ShowWrist unchanged.
                run.runtime.ShowWrist(Array.FindIndex(run.runtime.WristPages, DelegateCache.Instance.IsAuIdMatch));
                run.runtime.wasWristShown = true;
                run.runtime.SyncExtensions();
                // Rendering waits until the first instance is ready, so the screenshot shows
                // extension content rather than a loading state.
                run.Recorder.WaitUntilTrue(run.IsFirstInstanceReady, Localization.UiStrings.aAh());
                run.Recorder.SavePng(run.runtime.RenderWidget(Localization.UiStrings.wD() + run.first, run.widget), Localization.UiStrings.aAI());
                run.Recorder.RecordCheck(run.widget.Hits.Any(DelegateCache.Instance.HasAydLabelE), Localization.UiStrings.aAi());
                // widgetBounds must be assigned before the next check, because
                // IsInsideWidgetBounds reads it from the matcher.
                run.widgetBounds = GetContentRect(run.widget);
                run.Recorder.RecordCheck(run.widget.Hits.Where(DelegateCache.Instance.HasNotAyfLabel).All(run.IsInsideWidgetBounds), Localization.UiStrings.aAJ());
                // The wrist page is drawn into its own render context of page width by
                // WristContentHeight, so its hits can be checked apart from the runtime's wrist
                // render.
                var wristPainter = run.runtime.BuildRenderContext(Localization.UiStrings.aAj(), (int)run.runtime.WristPageBounds.Width, WristContentHeight);
                run.runtime.WristPages[run.runtime.WristPageIndex].Draw(wristPainter);
                run.Recorder.SavePng(wristPainter.RenderBitmap(), Localization.UiStrings.aAK());
                // FlatWrist is switched on before RenderWrist, so the second wrist image uses the
                // flat mode.
                run.runtime.Project.FlatWrist = true;
                run.Recorder.SavePng(run.runtime.RenderWrist(), Localization.UiStrings.aAk());
                // Any() is needed because All() is true on an empty sequence; without it, a page
                // that drew no hits would pass.
                run.Recorder.RecordCheck(wristPainter.Hits.Any() && wristPainter.Hits.All(run.IsInWristPageBounds), Localization.UiStrings.aAL());
                // Single() throws unless exactly one live extension exists; that exception ends
                // the run as one failed check.
                RunFormScenarios(run.runtime, run.Recorder.service.Snapshot.Live.Single().Package, run.Recorder.RecordCheck);
                run.Recorder.SavePng(run.runtime.RenderWorkspaceActions(), Localization.UiStrings.aAl());
                if (withHeadset)
                {
                    // In the headset branch the method returns early from inside the try. The exit
                    // code is computed first, then the inner finally disposes the runtime and the
                    // outer finally disposes the service and shuts down OpenVR.
                    RunWidgetScenario(run.runtime, run.Recorder.service, run.first, run.Recorder.RecordCheck, run.Recorder.SavePng, run.Recorder.WaitUntilTrue);
                    return run.Recorder.checks.Any(DelegateCache.Instance.StartsWithOrdinal2) ? 1 : 0;
                }
                // Single() throws if zero or several workspace action hits match, so the hit must
                // be unique.
                run.runtime.workspaceActionHits.Single(DelegateCache.Instance.HasAmAydTooltip).Activate(0f);
                run.Recorder.WaitUntilTrue(run.HasFirstInstanceAction, Localization.UiStrings.aAM());
                // Once the action exists for the first instance, the matching action state for the
                // second instance must still be unchecked.
                run.Recorder.RecordCheck(!run.Recorder.service.Snapshot.Live.Single().Actions.Actions.Single(run.IsSecondInstanceAction).Checked, Localization.UiStrings.aAm());
                // Waits until no extension call is pending, so the following screenshots show a
                // settled state.
                run.Recorder.WaitUntilTrue(run.HasNoExtensionCalls, Localization.UiStrings.aAN());
                run.Recorder.SavePng(run.runtime.RenderWidget(Localization.UiStrings.wD() + run.first, run.widget), Localization.UiStrings.aAn());
                run.Recorder.SavePng(run.runtime.RenderWorkspaceActions(), Localization.UiStrings.aAO());
                run.widget.Hits.Single(DelegateCache.Instance.HasAydLabelF).Activate(0f);
                run.Recorder.WaitUntilTrue(run.IsFirstActionUnchecked, Localization.UiStrings.aAo());
                // RenderWrist refreshes wristHits before one of them is picked; hits from an older
                // render would be stale.
                run.runtime.RenderWrist();
                run.runtime.wristHits.Single(DelegateCache.Instance.HasAydLabelG).Activate(0f);
                run.Recorder.WaitUntilTrue(run.IsSecondActionUnchecked, Localization.UiStrings.aAP());
                // This render refreshes widget.Hits so that the close hit can be found.
                run.runtime.RenderWidget(Localization.UiStrings.wD() + run.first, run.widget);
                var closeHit = run.widget.Hits.Single(DelegateCache.Instance.HasAydLabelH);
                // Open is cleared before the close hit is activated. The check expects that
                // activating it in this state starts no extension call.
                run.widget.Open = false;
                closeHit.Activate(0f);
                run.Recorder.RecordCheck(run.runtime.extensionCalls.Count == 0, Localization.UiStrings.aAp());
                run.runtime.RenderWorkspaceActions();
                run.runtime.workspaceActionHits.Single(DelegateCache.Instance.HasAmAyfTooltip).Activate(0f);
                // The workspace action hit must reopen the widget that was just closed.
                run.Recorder.RecordCheck(run.widget.Open, Localization.UiStrings.aAQ());
                run.Recorder.RecordCheck(!AppDomain.CurrentDomain.GetAssemblies().Any(DelegateCache.Instance.HasAssemblyNameAlt), Localization.UiStrings.aAq());
                // A larger font scale and a narrower, shorter layout are applied, then synced and
                // awaited, so the content overflows the viewport.
                run.runtime.Project.InterfaceFontScale = 1.25;
                run.widget.LayoutWidth = StartupSplashCanvasWidth;
                run.widget.LayoutHeight = 280;
                run.runtime.SyncExtensions();
                run.Recorder.WaitUntilTrue(run.IsFirstWidgetSized, Localization.UiStrings.aAR());
                run.Recorder.SavePng(run.runtime.RenderWidget(Localization.UiStrings.wD() + run.first, run.widget), Localization.UiStrings.aAr());
                run.Recorder.RecordCheck(run.widget.ContentHeight > GetContentRect(run.widget).Height, Localization.UiStrings.aAS());
                // Scrolls to the bottom and never below zero. For example, content 500 high in a
                // 230-high rect gives Scroll 270; content 200 high gives 0.
                run.widget.Scroll = Math.Max(0, run.widget.ContentHeight - GetContentRect(run.widget).Height);
                run.Recorder.SavePng(run.runtime.RenderWidget(Localization.UiStrings.wD() + run.first, run.widget), Localization.UiStrings.aAs());
                run.Recorder.RecordCheck(run.widget.Hits.All(run.IsWidgetVisibleLabel), Localization.UiStrings.aAT());
                // The current snapshot is kept as a baseline so the subpage experiments below can
                // be undone by assigning it back.
                run.baseline = run.runtime.extensionSnapshot;
                run.live = run.baseline.Live.Single();
                RunMultiWidgetScenario(run.baseline, run.Recorder.directory, run.Recorder.RecordCheck, run.Recorder.SavePng);
                RunExtensionSmokeTest(run.baseline, run.Recorder.directory, run.Recorder.RecordCheck, run.Recorder.SavePng);
                // The wrist context of the first instance is reused with a view that lists two
                // subpages, so subpage selection can be tested.
                run.wristContext = run.live.Contexts.Single(run.IsFirstInstanceContext);
                var twoPages = run.live.Views.Single(run.IsWristView) with
                { Subpages = [new(Localization.UiStrings.Hr(), Localization.UiStrings.hg()), new(Localization.UiStrings.HX(), Localization.UiStrings.aAt())] };
                run.ReplaceContextsAndViews(run.wristContext, twoPages);
                // Selecting index 1 must select the second subpage by its id.
                run.runtime.SelectSubpage(Localization.UiStrings.aAU(), 1);
                run.Recorder.RecordCheck(run.runtime.SelectedSubpage(Localization.UiStrings.aAU()) == Localization.UiStrings.HX(), Localization.UiStrings.aAu());
                // Only the context revision changes. Selection, the empty pending state and the
                // count of two subpages must all survive.
                var nextContext = run.wristContext with { ContextRevision = run.wristContext.ContextRevision + 1L };
                run.ReplaceContextsAndViews(nextContext, twoPages);
                run.Recorder.RecordCheck(run.runtime.FindPendingSubpage(Localization.UiStrings.aAU(), Localization.UiStrings.WristWindow()) is null && run.runtime.SelectedSubpage(Localization.UiStrings.aAU()) == Localization.UiStrings.HX() && run.runtime.WristSubpages(Localization.UiStrings.aAU()).Length == 2, Localization.UiStrings.aAV());
                // The subpages are swapped. The check expects the selection to follow the subpage
                // id, so the same id stays selected while its index becomes 0.
                var reordered = twoPages with
                {
                    ContextRevision = nextContext.ContextRevision,
                    Subpages = [twoPages.Subpages[1], twoPages.Subpages[0]]
                };
                run.ReplaceContextsAndViews(nextContext, reordered);
                run.Recorder.RecordCheck(run.runtime.SelectedSubpage(Localization.UiStrings.aAU()) == Localization.UiStrings.HX() && run.runtime.FindSubpageIndex(Localization.UiStrings.aAU()) == 0, Localization.UiStrings.aAv());
                // While the wrist points at the second instance, no subpage is selected. The
                // binding is then pointed back at the first instance.
                run.runtime.Active.ExtensionWristBindings[Localization.UiStrings.aAU()] = run.second;
                run.Recorder.RecordCheck(run.runtime.SelectedSubpage(Localization.UiStrings.aAU()) is null, Localization.UiStrings.aAW());
                run.runtime.Active.ExtensionWristBindings[Localization.UiStrings.aAU()] = run.first;
                // The selected subpage is removed from the view, and selection must fall back to
                // the one that remains.
                run.ReplaceContextsAndViews(nextContext, reordered with { Subpages = [twoPages.Subpages[0]] });
                run.Recorder.RecordCheck(run.runtime.SelectedSubpage(Localization.UiStrings.aAU()) == Localization.UiStrings.Hr(), Localization.UiStrings.aAw());
                // Restores the baseline snapshot and drops all subpage state, so later steps start
                // from the state before the experiments.
                run.runtime.extensionSnapshot = run.baseline;
                run.runtime.extensionSubpages.Clear();
                var documentPainter = run.runtime.BuildRenderContext(Localization.UiStrings.aAX(), WidgetWidth, 280);
                // The child node differs from its parent by carrying text, an extra string and a
                // true flag. The check expects rendering this document to register no hits.
                var hiddenDocument = new ViewDocument(1, new UiNode(Localization.UiStrings.Le(), Localization.UiStrings.aAx(), null, null, null, false, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), [
                    new UiNode(Localization.UiStrings.LH(), Localization.UiStrings.aAY(), null, new UiText(null, Localization.UiStrings.aAb()), Localization.UiStrings.aAy(), true, false, 0, 0, 100, 1, Localization.UiStrings.pZ(), null)]));
                ExtensionUiBuilder.RenderDocument(documentPainter, new Rect(16, 48, 500, 200), hiddenDocument, run.live.Package, Localization.UiStrings.fR(), DelegateCache.Instance.ApplyJsonValue, DelegateCache.Instance.AlwaysTrueText, 0, null, null, null, null, null, null, null);
                run.Recorder.RecordCheck(documentPainter.Hits.Count == 0, Localization.UiStrings.aAZ());
                // The package is loaded again from its root and its manifest is edited: one action
                // is retargeted and its InstanceTypeId is cleared. If no action matches, FindIndex
                // returns -1 and the indexer throws, which is recorded as a failure.
                var package = ExtensionPackage.Load(run.live.Package.Root);
                var actionIndex = Array.FindIndex(package.Manifest.Contributes.Actions, DelegateCache.Instance.HasActionIdAy);
                package.Manifest.Contributes.Actions[actionIndex] = package.Manifest.Contributes.Actions[actionIndex] with { Target = Localization.UiStrings.jQ(), InstanceTypeId = null };
                // The live entry is copied with this package and a single enabled action state, so
                // CanInvokeAction can be tested without touching the service.
                var retargeted = run.live with
                { Package = package, Actions = new ActionStateSnapshot(1, [new ActionState(Localization.UiStrings.aAy(), null, true, false, false, null)]) };
                run.Recorder.RecordCheck(run.runtime.CanInvokeAction(retargeted, Localization.UiStrings.aAy(), run.first), Localization.UiStrings.aAz());
                // A pending call for this package with an empty instance id must block the action
                // both for the first instance and for no instance.
                run.pendingGlobal = new();
                run.runtime.extensionCalls.Add((package.Manifest.Id, Guid.Empty, run.runtime.Active.Id, run.pendingGlobal.Task));
                run.Recorder.RecordCheck(!run.runtime.CanInvokeAction(retargeted, Localization.UiStrings.aAy(), run.first) && !run.runtime.CanInvokeAction(retargeted, Localization.UiStrings.aAy(), null), Localization.UiStrings.aaA());
                // The blocking entry is swapped for one under a different id, and the action must
                // become invocable again with no instance.
                _ = run.runtime.extensionCalls.RemoveAll(run.IsPendingTaskEntry);
                run.runtime.extensionCalls.Add((Localization.UiStrings.aaa(), Guid.Empty, run.runtime.Active.Id, run.pendingGlobal.Task));
                run.Recorder.RecordCheck(run.runtime.CanInvokeAction(retargeted, Localization.UiStrings.aAy(), null), Localization.UiStrings.aaB());
                // The fake call is removed and its task completed, so nothing is left pending when
                // the later steps run.
                _ = run.runtime.extensionCalls.RemoveAll(run.IsPendingTaskMatch);
                run.pendingGlobal.SetResult(new ActionResult(true, null));
                // A JSON round trip of the project must keep both toolbar entries with their
                // target and the wrist binding to the first instance.
                var reloaded = JsonSerializer.Deserialize<HubProject>(JsonSerializer.Serialize(run.runtime.Project))!;
                run.Recorder.RecordCheck(reloaded.Workspaces[0].ToolbarPanels.Single().Entries.Length == 2 && reloaded.Workspaces[0].ToolbarPanels.Single().Entries.All(run.IsToolbarEntryTarget) && reloaded.Workspaces[0].ExtensionWristBindings.Values.Contains(run.first), Localization.UiStrings.aab());
                run.runtime.toolbarSettingsOwner = Localization.UiStrings.FrameWindow();
                run.runtime.toolbarSettingsSlot = Localization.UiStrings.FrameWindow();
                // The guarded action is created while workspace 0 is active. Then a new workspace
                // is added and made active, and it must start with no panels, configurations or
                // bindings.
                var guarded = run.runtime.CreateRevisionGuardedAction(run.ClearToolbarPanel, false);
                run.runtime.Project.Workspaces.Add(new() { Name = Localization.UiStrings.aaC() });
                run.runtime.spaceIndex = 1;
                run.Recorder.RecordCheck(run.runtime.Active.ToolbarPanels.Count == 0 && run.runtime.Active.ToolbarConfigurations.Count == 0 && run.runtime.Active.ExtensionWristBindings.Count == 0, Localization.UiStrings.aac());
                // Invoking the guarded action after the switch must leave the new workspace
                // without toolbar panels.
                guarded();
                run.Recorder.RecordCheck(run.runtime.Active.ToolbarPanels.Count == 0, Localization.UiStrings.aaD());
                run.runtime.spaceIndex = 0;
                // The menu items are captured here and selected much later. listedItem is kept for
                // the CreateWidget call made once the package is disabled.
                var menuItems = run.runtime.GetWidgetMenuItems();
                var listedItem = ExtensionListBuilder.BuildListForSnapshot(run.Recorder.service.Snapshot, Localization.UiStrings.fR()).Single(DelegateCache.Instance.IsKindB);
                run.Recorder.RecordCheck(menuItems.Length == 1 && menuItems[0].Title.Contains(Localization.UiStrings.aad(), StringComparison.Ordinal), Localization.UiStrings.aaE());
                var management = run.Recorder.service.Snapshot.Management;
                // The long title is 77 copies of one character, a separator, and 40 more copies,
                // so the suggested name has to be shortened.
                run.longTitle = new string('名', 77) + Localization.UiStrings.aae() + new string('名', 40);
                var longNamed = management with
                { Packages = [.. management.Packages.Select(run.WithLongTitleWidgets)] };
                var suggested = ExtensionListBuilder.BuildListItems(longNamed).First(DelegateCache.Instance.IsKindC);
                // The suggested name must be non-null and at most 80 characters, with no high
                // surrogate third from the end. The [^3] index needs at least three characters.
                run.Recorder.RecordCheck(suggested.NewName is { Length: <= 80 } trimmedTitle && !char.IsHighSurrogate(trimmedTitle[^3]), Localization.UiStrings.aaF());
                // After an instance is created under the suggested name, rebuilding the list must
                // suggest a different name that still fits in 80 characters. The created instance
                // is then deleted.
                var createdId = run.Recorder.service.CreateInstanceAsync(suggested.Extension, suggested.Type, suggested.NewName).GetAwaiter().GetResult();
                var refreshedItems = ExtensionListBuilder.BuildListItems(longNamed with { Instances = run.Recorder.service.Snapshot.Management.Instances });
                var renamed = refreshedItems.First(DelegateCache.Instance.IsKindD);
                run.Recorder.RecordCheck(renamed.NewName != suggested.NewName && !(renamed.NewName.Length > 80), Localization.UiStrings.aaf());
                run.Recorder.service.DeleteInstanceAsync(createdId).GetAwaiter().GetResult();
                // With the wrist binding removed, the wrist page drawn into a fresh context must
                // still show a hit with a global label.
                _ = run.runtime.Active.ExtensionWristBindings.Remove(Localization.UiStrings.aAU());
                var emptyWrist = run.runtime.BuildRenderContext(Localization.UiStrings.aaG(), (int)run.runtime.WristPageBounds.Width, WristContentHeight);
                run.runtime.WristPages[run.runtime.WristPageIndex].Draw(emptyWrist);
                run.Recorder.SavePng(emptyWrist.RenderBitmap(), Localization.UiStrings.aag());
                run.Recorder.RecordCheck(emptyWrist.Hits.Any(DelegateCache.Instance.HasGlobalLabelA), Localization.UiStrings.aaH());
                // The input source is created without running its constructor, and two of its
                // properties are set through reflection to an identity matrix and true. This lets
                // ShowExtensionSettings run, and the input is cleared right after.
                run.runtime.input = (OpenVrInputSource)RuntimeHelpers.GetUninitializedObject(typeof(OpenVrInputSource));
                typeof(OpenVrInputSource).GetProperty(Localization.UiStrings.aah())!.SetValue(run.runtime.input, Matrix4x4.Identity);
                typeof(OpenVrInputSource).GetProperty(Localization.UiStrings.aaI())!.SetValue(run.runtime.input, true);
                run.runtime.ShowExtensionSettings();
                run.runtime.input = null;
                // Settings must be open on component category 2.
                run.Recorder.RecordCheck(run.runtime.settingsOpen && run.runtime.ComponentCategory == 2, Localization.UiStrings.aai());
                run.Recorder.SavePng(run.runtime.GetSettingsBitmap(), Localization.UiStrings.aaJ());
                run.Recorder.RecordCheck(run.runtime.settingsHits.Any(DelegateCache.Instance.HasGlobalLabelB), Localization.UiStrings.aaj());
                List<(string, bool, Action)> options = [];
                run.runtime.AppendExtensionOptions(Localization.UiStrings.aaK(), options);
                run.Recorder.RecordCheck(options.Any(DelegateCache.Instance.GetKeyWidth) && options.Any(DelegateCache.Instance.GetTupleItem) && options.Any(run.IsPendingTaskMatch), Localization.UiStrings.aak());
                // Running this option's action must rebind the wrist to the second instance.
                options.Single(DelegateCache.Instance.IsFirstItemC).Item3();
                run.Recorder.RecordCheck(run.runtime.Active.ExtensionWristBindings[Localization.UiStrings.aAU()] == run.second, Localization.UiStrings.aaL());
                // The exported panel's entries are rewritten with ToRetargetedJson and saved back.
                // It must still have two entries, and at least one must match.
                var panel = run.runtime.ExportPanels().Single(run.IsSameToolbarPanel);
                panel.Entries = [.. panel.Entries.Select(DelegateCache.Instance.ReadToolbarEntry).Select(run.ToRetargetedJson)];
                run.runtime.SavePanel(panel);
                run.Recorder.RecordCheck(run.runtime.Active.ToolbarPanels.Single().Entries.Length == 2 && run.runtime.Active.ToolbarPanels.Single().Entries.Any(run.MatchesToolbarEntry), Localization.UiStrings.aal());
                var toolbar = run.runtime.QueryToolbar(Localization.UiStrings.FrameWindow(), null);
                // The override id is a prefix plus the id of the single default toolbar action.
                // After it is saved, exactly one effective entry must carry the resolved prefix,
                // while panels, binding and the first instance stay as they were.
                var overrideId = Localization.UiStrings.aaM() + toolbar.Defaults.Single(DelegateCache.Instance.HasToolbarActionId).Id;
                run.runtime.SaveToolbarConfiguration(Localization.UiStrings.FrameWindow(), new ToolbarUserConfiguration(toolbar.Context.Slot, toolbar.Context.Owner.Id, [new ToolbarEntryOverride(overrideId, true, null, null)], []));
                run.Recorder.RecordCheck(run.runtime.QueryToolbar(Localization.UiStrings.FrameWindow(), null).Effective.Count(DelegateCache.Instance.HasResolvedPrefix) == 1 && run.runtime.Active.ToolbarPanels.Single().Entries.Length == 2 && run.runtime.Active.ExtensionWristBindings[Localization.UiStrings.aAU()] == run.second && run.Recorder.service.Snapshot.Management.Instances.Any(run.MatchesFirstInstance), Localization.UiStrings.aam());
                // Five settings sections are folded before the screenshot.
                run.runtime.ApplySettingsPage(0);
                run.runtime.foldedSettings.UnionWith([Localization.UiStrings.aaN(), Localization.UiStrings.aan(), Localization.UiStrings.aaO(), Localization.UiStrings.aao(), Localization.UiStrings.aaP()]);
                run.Recorder.SavePng(run.runtime.GetSettingsBitmap(), Localization.UiStrings.aap());
                // The option runs while workspace 1 is active, and workspace 1 must end with no
                // wrist bindings.
                run.runtime.spaceIndex = 1;
                options.Single(DelegateCache.Instance.IsFirstItemD).Item3();
                run.Recorder.RecordCheck(run.runtime.Active.ExtensionWristBindings.Count == 0, Localization.UiStrings.aaQ());
                run.runtime.spaceIndex = 0;
                // Selecting the same menu item twice must start only one creation.
                menuItems[0].Select();
                menuItems[0].Select();
                run.Recorder.RecordCheck(run.runtime.extensionCreations.Count == 1, Localization.UiStrings.aaq());
                // Once idle, the one instance that is neither first nor second must have an open
                // widget view.
                run.Recorder.WaitUntilTrue(run.IsIdleAfterRefresh, Localization.UiStrings.aaR());
                var widgetId = run.Recorder.service.Snapshot.Management.Instances.Single(run.IsNotFirstOrSecond).Id;
                run.Recorder.RecordCheck(run.runtime.widgetViews[Localization.UiStrings.wD() + widgetId].Open, Localization.UiStrings.aar());
                // The options are rebuilt from the current state before the pending-task option
                // runs.
                options.Clear();
                run.runtime.AppendExtensionOptions(Localization.UiStrings.aaK(), options);
                options.Single(run.IsPendingTaskMatch).Item3();
                run.Recorder.WaitUntilTrue(run.HasNoCreations, Localization.UiStrings.aaS());
                // The wrist must now be bound to an instance that is neither first, second, nor
                // the widget just created. Both new instances are then deleted.
                var boundId = run.runtime.Active.ExtensionWristBindings[Localization.UiStrings.aAU()];
                run.Recorder.RecordCheck(boundId != run.first && boundId != run.second && boundId != widgetId, Localization.UiStrings.aas());
                run.Recorder.service.DeleteInstanceAsync(widgetId).GetAwaiter().GetResult();
                run.Recorder.service.DeleteInstanceAsync(boundId).GetAwaiter().GetResult();
                // Restores the starting setup: views resynced, first instance placed on the wrist,
                // toolbar panel saved again, and the toolbar override removed.
                run.runtime.SyncExtensions();
                run.runtime.SyncWidgetViews([.. run.runtime.EnumerateWidgetDefinitions()]);
                run.runtime.PlaceInstanceOnWorkspace(Localization.UiStrings.WristWindow(), Localization.UiStrings.zr(), Localization.UiStrings.aAe(), run.first, run.runtime.Active.Id);
                run.runtime.SavePanel(run.toolbarPanel);
                run.runtime.RemoveToolbarConfiguration(Localization.UiStrings.FrameWindow(), null);
                // A creation that succeeds is deleted, and the run waits until no creation is
                // pending before the next attempt.
                run.runtime.CreateWidgetInstance(Localization.UiStrings.zr(), Localization.UiStrings.zz(), run.runtime.Active.Id, Localization.UiStrings.sk(), Localization.UiStrings.Bx(), null);
                run.Recorder.WaitUntilTrue(run.CreationSucceeded, Localization.UiStrings.aaT());
                var createdWidgetId = run.runtime.extensionCreations.Single().Result.Result;
                run.Recorder.service.DeleteInstanceAsync(createdWidgetId).GetAwaiter().GetResult();
                run.Recorder.WaitUntilTrue(run.HasNoPendingCreations, Localization.UiStrings.aat());
                // A creation is started and workspace 1 is made active before it finishes. The new
                // instance must not open a widget or touch that workspace's bindings or panels.
                run.runtime.CreateWidgetInstance(Localization.UiStrings.zr(), Localization.UiStrings.zz(), run.runtime.Active.Id, Localization.UiStrings.sk(), Localization.UiStrings.Bx(), null);
                run.runtime.spaceIndex = 1;
                run.Recorder.WaitUntilTrue(run.RefreshUntilIdle, Localization.UiStrings.aaU());
                var orphanId = run.Recorder.service.Snapshot.Management.Instances.Single(run.IsOtherInstance).Id;
                run.Recorder.RecordCheck(!run.runtime.widgetViews[Localization.UiStrings.wD() + orphanId].Open && run.runtime.Active.ExtensionWristBindings.Count == 0 && run.runtime.Active.ToolbarPanels.Count == 0, Localization.UiStrings.aau());
                run.runtime.spaceIndex = 0;
                run.Recorder.service.DeleteInstanceAsync(orphanId).GetAwaiter().GetResult();
                run.runtime.SyncExtensions();
                run.runtime.SyncWidgetViews([.. run.runtime.EnumerateWidgetDefinitions()]);
                // The scroll is set to double.MaxValue so the menu image is taken with the list
                // scrolled as far down as it goes.
                run.runtime.widgetMenuView.Scroll = double.MaxValue;
                run.Recorder.SavePng(run.runtime.RenderWidgetMenu(), Localization.UiStrings.aaV());
                // For each available language, the font scale is set again before settings are
                // shown. Each image and check name gets the language code as a suffix, so results
                // can be told apart.
                foreach (var language in LocalizationManager.Available)
                {
                    LocalizationManager.SelectLanguage(language.Code);
                    run.runtime.Project.InterfaceFontScale = 1.25;
                    run.runtime.ShowExtensionSettings();
                    run.Recorder.SavePng(run.runtime.GetSettingsBitmap(), Localization.UiStrings.aav() + language.Code);
                    run.Recorder.RecordCheck(run.runtime.settingsHits.Any(DelegateCache.Instance.HasAdLabel) && run.runtime.settingsHits.Where(DelegateCache.Instance.HasAdLabelB).All(run.IsInsideContentViewport), Localization.UiStrings.aaW() + language.Code);
                }
                // Restores the language, the font scale and the other UI state changed above
                // before the disable tests.
                LocalizationManager.SelectLanguage(Localization.UiStrings.fR());
                run.runtime.Project.InterfaceFontScale = 1;
                run.runtime.settingsOpen = false;
                run.runtime.workspaceSelect = Localization.UiStrings.Bx();
                run.runtime.ApplyPlacement(run.widget, false);
                // The widget's state and the serialized project and instances are captured here.
                // Disabling and enabling the package must leave them byte-for-byte equal.
                run.runtime.Project.WidgetLayouts[run.first] = new WidgetLayoutSize(run.widget.LayoutWidth, GetWidgetHeight(run.widget));
                var wasOpen = run.widget.Open;
                var pose = run.widget.Pose;
                var layoutWidth = run.widget.LayoutWidth;
                var layoutHeight = run.widget.LayoutHeight;
                var projectJson = run.SerializeProject();
                var instancesJson = JsonSerializer.Serialize(run.Recorder.service.Snapshot.Management.Instances);
                // While the package is disabled, the widget draws no hits but keeps its wrist
                // binding. The widget menu is empty, while the extension list still has three
                // items.
                run.Recorder.service.SetEnabledAsync(Localization.UiStrings.zr(), false, false).GetAwaiter().GetResult();
                run.runtime.SyncExtensions();
                run.Recorder.SavePng(run.runtime.RenderWidget(Localization.UiStrings.wD() + run.first, run.widget), Localization.UiStrings.aaw());
                run.Recorder.RecordCheck(run.widget.Hits.Count == 0 && run.runtime.Active.ExtensionWristBindings.Values.Contains(run.first), Localization.UiStrings.aaX());
                run.Recorder.RecordCheck(run.runtime.GetWidgetMenuItems().Length == 0, Localization.UiStrings.aax());
                run.Recorder.RecordCheck(ExtensionListBuilder.BuildListForSnapshot(run.Recorder.service.Snapshot, Localization.UiStrings.fR()).Length == 3, Localization.UiStrings.aaY());
                run.runtime.widgetCreating = false;
                var observedText = new List<string>();
                // ObserveText is static, so it is reset in finally; otherwise it would keep
                // collecting text from every later render.
                HudPainter.ObserveText = observedText.Add;
                try { run.Recorder.SavePng(run.runtime.RenderWidgetMenu(), Localization.UiStrings.aay()); }
                finally { HudPainter.ObserveText = null; }
                // No instance name and no looked-up text may be drawn in the menu while the
                // package is disabled.
                run.Recorder.RecordCheck(!observedText.Contains(Localization.UiStrings.aAd()) && !observedText.Contains(Localization.UiStrings.aAE()) && !observedText.Contains(LocalizationManager.Lookup(Localization.UiStrings.Vh())), Localization.UiStrings.aaZ());
                run.Recorder.RecordCheck(!run.runtime.widgetMenuHits.Any(DelegateCache.Instance.HasAdOrAeLabel), Localization.UiStrings.aaz());
                run.runtime.widgetMenuOpen = false;
                run.runtime.PaintWidgets(0);
                // After painting, the disabled widget's dock state is not visible, it has no hits
                // and it has no surface.
                run.Recorder.RecordCheck(!run.runtime.BuildDockPanelStates(false, false)[Localization.UiStrings.wD() + run.first].Visible && run.runtime.GetHitsForKey(Localization.UiStrings.wD() + run.first) is null && run.widget.Surface is null, Localization.UiStrings.aBA());
                // Toggling a disabled widget must change nothing: open flag, pose, size, project
                // JSON and instance JSON all stay identical.
                run.runtime.ToggleWidget(Localization.UiStrings.wD() + run.first);
                run.Recorder.RecordCheck(run.widget.Open == wasOpen && run.widget.Pose == pose && run.widget.LayoutWidth == layoutWidth && run.widget.LayoutHeight == layoutHeight && run.SerializeProject() == projectJson && JsonSerializer.Serialize(run.Recorder.service.Snapshot.Management.Instances) == instancesJson, Localization.UiStrings.aBa());
                var packageStatus = run.Recorder.service.Snapshot.Management.Packages.Single();
                // Each pair gives a package state and the key of its expected status message. For
                // each one, the status text is checked, the live snapshot is given that state for
                // a menu render, and the snapshot is put back.
                foreach (var (state, messageKey) in new[] { (Localization.UiStrings.LU(), Localization.UiStrings.VI()), (Localization.UiStrings.Hs(), Localization.UiStrings.Vi()), (Localization.UiStrings.LY(), Localization.UiStrings.Vg()) })
                {
                    // The state is wrapped in a StateCase so that WithState can be passed to
                    // Select as a method group.
                    StateCase stateCase = new() { state = state };
                    run.Recorder.RecordCheck(ExtensionStatusMessages.GetStatusMessage(packageStatus with { Enabled = true, State = stateCase.state }, Localization.UiStrings.zz(), null) == LocalizationManager.Lookup(messageKey), Localization.UiStrings.aBB() + stateCase.state);
                    var snapshot = run.runtime.extensionSnapshot;
                    run.runtime.extensionSnapshot = snapshot with { Live = [.. snapshot.Live.Select(stateCase.WithState)] };
                    observedText.Clear();
                    HudPainter.ObserveText = observedText.Add;
                    try { run.Recorder.SavePng(run.runtime.RenderWidgetMenu(), Localization.UiStrings.aBb() + stateCase.state); }
                    finally { HudPainter.ObserveText = null; }
                    run.Recorder.RecordCheck(!observedText.Contains(Localization.UiStrings.aAd()) && !run.runtime.BuildDockPanelStates(false, false)[Localization.UiStrings.wD() + run.first].Visible && run.runtime.GetHitsForKey(Localization.UiStrings.wD() + run.first) is null && run.SerializeProject() == projectJson, Localization.UiStrings.aBC() + stateCase.state + Localization.UiStrings.aBc());
                    run.runtime.extensionSnapshot = snapshot;
                }
                // Enabling the package again must bring back the menu entry, dock visibility and
                // the captured widget and project state.
                run.Recorder.service.SetEnabledAsync(packageStatus.Id, true, true).GetAwaiter().GetResult();
                run.runtime.SyncExtensions();
                run.Recorder.SavePng(run.runtime.RenderWidgetMenu(), Localization.UiStrings.aBD());
                run.Recorder.RecordCheck(run.runtime.widgetMenuHits.Any(DelegateCache.Instance.HasAdLabelC) && run.runtime.BuildDockPanelStates(false, false)[Localization.UiStrings.wD() + run.first].Visible && run.widget.Open == wasOpen && run.widget.Pose == pose && run.widget.LayoutWidth == layoutWidth && run.widget.LayoutHeight == layoutHeight && run.SerializeProject() == projectJson, Localization.UiStrings.aBd());
                // With the first widget's feature disabled, the menu must not show the instance or
                // the looked-up text, and the widget must not be docked.
                var featureId = run.Recorder.service.Snapshot.Management.Packages.Single().Widgets.First().FeatureId;
                run.Recorder.service.SetFeatureAsync(packageStatus.Id, featureId, false).GetAwaiter().GetResult();
                run.runtime.SyncExtensions();
                observedText.Clear();
                HudPainter.ObserveText = observedText.Add;
                try { run.Recorder.SavePng(run.runtime.RenderWidgetMenu(), Localization.UiStrings.aBE()); }
                finally { HudPainter.ObserveText = null; }
                run.Recorder.RecordCheck(!observedText.Contains(Localization.UiStrings.aAd()) && !observedText.Contains(LocalizationManager.Lookup(Localization.UiStrings.VK())) && !run.runtime.widgetMenuHits.Any(DelegateCache.Instance.HasAdLabelD) && !run.runtime.BuildDockPanelStates(false, false)[Localization.UiStrings.wD() + run.first].Visible && run.SerializeProject() == projectJson, Localization.UiStrings.aBe());
                // The feature is turned back on but the package is disabled. Creating from the
                // listedItem captured earlier must then start no creation.
                run.Recorder.service.SetFeatureAsync(packageStatus.Id, featureId, true).GetAwaiter().GetResult();
                run.Recorder.service.SetEnabledAsync(packageStatus.Id, false, false).GetAwaiter().GetResult();
                run.runtime.SyncExtensions();
                run.runtime.widgetCreating = true;
                run.Recorder.SavePng(run.runtime.RenderWidgetMenu(), Localization.UiStrings.aBF());
                run.runtime.CreateWidget(listedItem);
                run.Recorder.RecordCheck(run.runtime.extensionCreations.Count == 0, Localization.UiStrings.aBf());
                // Only one WPF Application may exist per AppDomain, so one is created only when
                // missing. OnExplicitShutdown keeps it alive when windows close.
                if (Application.Current is null)
                    new Application().ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var listPanel = new ExtensionListPanel(DelegateCache.Instance.LoadEmptyResult, null, null, null);
                var catalog = new CatalogModel(run.Recorder.service.Snapshot.Management, run.runtime.BuildWidgetMenu());
                listPanel.RenderCatalog(catalog);
                // The host borrows its resources from a themed window that is never shown, so the
                // panel renders with theme styles.
                var host = new Border { Background = ThemeHelper.CreateFrozenBrush(Localization.UiStrings.aBG()), Padding = new Thickness(24), Child = listPanel };
                var themeWindow = new Window();
                ThemeHelper.ApplyThemeToWindow(themeWindow);
                host.Resources = themeWindow.Resources;
                // The host is measured at width 980 with unbounded height, then arranged at its
                // desired height. The bitmap height is rounded up so a fractional last row is
                // kept.
                host.Measure(new Size(980, double.PositiveInfinity));
                host.Arrange(new Rect(0, 0, 980, host.DesiredSize.Height));
                host.UpdateLayout();
                var bitmap = new RenderTargetBitmap(980, (int)Math.Ceiling(host.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(host);
                run.Recorder.SavePng(bitmap, Localization.UiStrings.aBg());
                run.Recorder.RecordCheck(listPanel.Children.Count > 0 && host.ActualHeight > 0, Localization.UiStrings.aBH());
            }
            finally { run.runtime.Dispose(); }
        }
        catch (Exception ex) { context.RecordCheck(false, ex.ToString()); }
        finally
        {
            // Service disposal and OpenVR shutdown run whether the body passed, threw, or returned
            // early from the headset branch.
            Task.Run(context.DisposeServiceAsync).GetAwaiter().GetResult();
            if (withHeadset)
                Valve.VR.OpenVR.Shutdown();
        }
        // The exit code is 1 when any recorded entry matches the failure predicate, and 0
        // otherwise.
        return context.checks.Any(DelegateCache.Instance.StartsWithOrdinalB) ? 1 : 0;
    }
}
