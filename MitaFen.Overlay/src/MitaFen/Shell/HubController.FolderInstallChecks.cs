/*
 * Installs an extension package from a source folder into a new output directory and then runs a
 * scripted host session against it, recording each outcome through a shared CheckLogger. The
 * package files are copied and the manifest is rewritten into a fixed test shape, with extra host
 * contributions added in primary mode. The package is then imported, granted capabilities, enabled
 * and instantiated in an extension service. A headless HubController built on that service is then
 * driven through layout, visibility, opacity, follow, drag preview, docking and deactivation
 * scenarios. The ExtensionHost carries the logger, rewritten definition and service, and the
 * ExtensionViewSession carries the runtime, widget and the context revisions that the waits
 * compare against. Snapshots go to the output directory on every path, and the exit code is 0 when
 * the script finishes and 1 when any step throws inside the try.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : global::App.Host.IHeadsetSession, IDisposable
{
    /// <summary>
    /// Returns 0 when the whole script completes and 1 when a step inside the try throws.
    /// outputDirectory must not exist yet. primary adds API, capability, action and toolbar entries
    /// to the manifest and runs the extra content-window block near the end.
    /// </summary>
    internal static int InstallFromFolder(string sourceFolder, string outputDirectory, bool primary = false)
    {
        // The logger's directory is the root for every file this method writes, and its checks
        // list collects the recorded results.
        CheckLogger logger = new();

        logger.directory = outputDirectory;
        logger.IsPrimary = primary;
        // This throw and the CreateDirectory call come before the try, so their exceptions reach
        // the caller instead of producing exit code 1. Refusing an existing directory keeps
        // earlier runs' files out of the results.
        if (Directory.Exists(logger.directory)) throw new InvalidOperationException(UiStrings.aec());

        // The directory must exist before the try so that the catch block has somewhere to write
        // the exception text.
        Directory.CreateDirectory(logger.directory);
        // The check list starts empty, so the count in the final record covers only this run.
        logger.checks = [];
        try
        {
            // The host bundles the logger, the rewritten definition and the service, and later
            // serves as session.Query for every call.
            ExtensionHost host = new();

            host.Logger = logger;

            // The copied package sits in a subfolder of the output directory, and target is reused
            // for each file in the loop.
            string packageFolder = Path.Combine(host.Logger.directory, UiStrings.aeD()), target;

            // Copies every matching file recursively and keeps its path relative to sourceFolder.
            // File.Copy does not overwrite, but each relative path is unique and the folder is
            // new, so targets never collide.
            foreach (string file in Directory.GetFiles(sourceFolder, UiStrings.Qb(), SearchOption.AllDirectories))
            {
                target = Path.Combine(packageFolder, Path.GetRelativePath(sourceFolder, file));

                // Nested subfolders must exist before a copy can go into them. A combined path is
                // never a root, so GetDirectoryName does not return null here.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }

            // Only the manifest of the copied package is used. Loading problems throw and end in
            // exit code 1.
            ExtensionManifest manifest = ExtensionPackage.Load(packageFolder).Manifest;

            // Builds a non-destructive copy that forces manifest version 2 and a fixed Id. The
            // widget list is replaced with two widgets: one derived from the original's first
            // widget, with a fixed size, and one new widget. Both share a single declared instance
            // type. A manifest with no widgets makes the index throw. One required feature is
            // appended to the original list.
            host.definition = manifest with
            {
                ManifestVersion = 2,
                Id = UiStrings.aed(),
                Contributes = manifest.Contributes with
                {
                    Widgets = [
                        manifest.Contributes.Widgets[0] with { InstanceTypeId = UiStrings.zz(), Size = new(WidgetWidth, 280, NoticeWidth, 240, 800, WidgetWidth) },
                        new(UiStrings.wi(), UiStrings.hg(), UiStrings.aeE(), null, UiStrings.kR(), null, true) { InstanceTypeId = UiStrings.zz() }
                    ],
                    InstanceTypes = [new(UiStrings.zz(), UiStrings.hg(), true)]
                },
                RequiredFeatures = [.. manifest.RequiredFeatures, UiStrings.aee()]
            };

            // Primary mode layers more onto the rewritten definition. Required capabilities are
            // emptied and the optional ones are merged with three extras and deduplicated.
            // Required features are extended. Actions are filtered through IsNotHelpAction and one
            // new action is added, which uses the manifest icon or a fallback. The toolbar list
            // becomes a single toolbar whose item refers to the already replaced Id plus a suffix.
            if (host.Logger.IsPrimary) host.definition = host.definition with
            {
                Api = new(UiStrings.hu(), UiStrings.hV()),
                Runtime = host.definition.Runtime with { EntryType = UiStrings.aeF() },
                Capabilities = new(Array.Empty<string>(), [.. host.definition.Capabilities.Optional.Concat(new[] { UiStrings.lk(), UiStrings.lh(), UiStrings.lG() }).Distinct()]),
                RequiredFeatures = [.. host.definition.RequiredFeatures.Concat(new[] { UiStrings.aef(), UiStrings.lk(), UiStrings.wG(), UiStrings.aeG() }).Distinct()],
                Contributes = host.definition.Contributes with
                {
                    Actions = [
                        .. host.definition.Contributes.Actions.Where(DelegateCache.Instance.IsNotHelpAction),
                        new(UiStrings.jp(), UiStrings.hg(), UiStrings.aeg(), UiStrings.aeH(), UiStrings.aAF(), UiStrings.zz(), UiStrings.jQ(), UiStrings.aeh(), UiStrings.hg(), manifest.Icon ?? UiStrings.aeI(), null)
                    ],
                    Toolbars = [new(UiStrings.aei(), UiStrings.sk(), [new(UiStrings.aeJ(), host.definition.Id + UiStrings.aej(), UiStrings.LM(), null, null, null, null, false)], UiStrings.zz(), true)]
                }
            };

            // Overwrites the copied manifest, so the import below reads the rewritten definition
            // rather than the original.
            File.WriteAllText(Path.Combine(packageFolder, UiStrings.hH()), JsonSerializer.Serialize(host.definition, ExtensionJson.Options));
            // The service keeps its store under the output directory and takes a second path
            // resolved from the application base directory.
            host.service = new(Path.Combine(host.Logger.directory, UiStrings.aeK()), Path.Combine(AppContext.BaseDirectory, UiStrings.Zg()), false, null);

            // This finally runs before the outer catch. The service snapshot is therefore written
            // and the service disposed even when a check step throws.
            try
            {
                // From here on, the session reaches the host, logger, definition and service
                // through Query.
                ExtensionViewSession session = new(); session.Query = host;

                // Each async call is blocked with GetAwaiter().GetResult(), which rethrows the
                // original exception rather than an AggregateException.
                session.Query.service.ImportAsync(packageFolder, default, false, false).GetAwaiter().GetResult();

                // Grants every optional capability. In primary mode these include the three added
                // above, because the required list was emptied.
                foreach (string capability in session.Query.definition.Capabilities.Optional) session.Query.service.SetCapabilityAsync(session.Query.definition.Id, capability, true, default).GetAwaiter().GetResult();

                // The steps run in order: enable, create an instance of the declared instance
                // type, then make this package the only active one before the runtime is built.
                session.Query.service.SetEnabledAsync(session.Query.definition.Id, true, true, default).GetAwaiter().GetResult();
                session.instance = session.Query.service.CreateInstanceAsync(session.Query.definition.Id, UiStrings.zz(), UiStrings.aek(), default).GetAwaiter().GetResult();
                session.Query.service.SetActivePackages([session.Query.definition.Id]);
                // The runtime reports through the logger's AppendLine and works on the same
                // service instance, so its view syncs reach this package.
                session.runtime = new HubController(session.Query.Logger.AppendLine, false, null, DelegateCache.Instance.ThrowUnsupportedIndex, null, null, session.Query.service, false);

                // Disposes the runtime whether the checks finish or throw.
                try
                {
                    // Head, widgets and hands all sit at y = -100, so only their x and z offsets
                    // differ.
                    session.runtime.input = CreateHeadInput(Matrix4x4.CreateTranslation(0, -100, 0), true);
                    // A fresh project with ReduceMotion on. The first snapshot check expects the
                    // runtime context to report ReduceMotion.
                    session.runtime.Project = new() { ReduceMotion = true, WidgetPresetsMigrated = true };
                    // Views and windows are cleared and the readiness flags are set, so
                    // SyncWidgetViews builds views only from the enumerated widget definitions.
                    session.runtime.widgetViews.Clear();
                    session.runtime.Active.Windows.Clear();
                    session.runtime.panelDocksLoaded = session.runtime.widgetScopeReady = session.runtime.historyReady = true;
                    // The collection expression materializes the definitions before the sync walks
                    // them.
                    session.runtime.SyncWidgetViews([.. session.runtime.EnumerateWidgetDefinitions()]);

                    string otherKey;
                    WidgetView other;

                    // Both widgets belong to the same instance. The dictionary lookups that follow
                    // throw if either key is missing.
                    session.key = session.runtime.FindWidgetViewKey(session.instance, UiStrings.zz());
                    otherKey = session.runtime.FindWidgetViewKey(session.instance, UiStrings.wi());
                    session.widget = session.runtime.widgetViews[session.key];
                    other = session.runtime.widgetViews[otherKey];
                    // Both views start open and visible, and the snapshot check below expects
                    // exactly two views.
                    session.widget.Open = session.widget.Visible = other.Open = other.Visible = true;
                    session.widget.LayoutWidth = WidgetWidth; session.widget.LayoutHeight = 420;
                    // The session widget is placed at x 0 and the other at x 4, both 2 units along
                    // -z.
                    session.widget.Pose = Matrix4x4.CreateTranslation(0, -100, -2);
                    other.Pose = Matrix4x4.CreateTranslation(4, -100, -2);
                    // The gesture, preview commit and projection completion run before the hands
                    // are placed and before the first readiness wait.
                    session.runtime.gesture.DoubleGrab(FollowTarget.Head);
                    session.runtime.gesture.CommitPreview();
                    session.runtime.projection.Complete();
                    // Hand index 0 is at x -0.3 and index 1 at x 0.3, both at z -1. Hand 0 is
                    // later gripped to start a drag.
                    session.runtime.hands[0] = new(1, true, Matrix4x4.CreateTranslation(-.3f, -100, -1), false, false, 0, true, false, 0, false, false, null, true, null, null, false, false, false);
                    session.runtime.hands[1] = new(2, true, Matrix4x4.CreateTranslation(.3f, -100, -1), false, false, 0, true, false, 0, false, false, null, true, null, null, false, false, false);
                    // The initial context is captured only after the session reports ready.
                    session.WaitForReady();

                    // Kept for later comparisons: the hide and show steps must keep its ViewId,
                    // and the deactivation check looks for this view among the live contexts.
                    session.initial = session.Query.GetContext();

                    // The snapshot must report an available runtime, the expected layout mode,
                    // ReduceMotion, a theme and exactly two views. The next check requires two
                    // distinct view ids that match the host's views.
                    HostContextSnapshot snapshot = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data);

                    session.Query.Logger.CheckAndWrite(snapshot.RuntimeAvailable && snapshot.Runtime is { } runtimeContext && runtimeContext.LayoutMode == UiStrings.Ta() && runtimeContext.ReduceMotion && runtimeContext.Theme is not null && snapshot.Views.Length == 2, UiStrings.aeL());
                    session.Query.Logger.CheckAndWrite(snapshot.Views.All(session.MatchesHostView) && snapshot.Views.Select(DelegateCache.Instance.GetViewId).Distinct().Count() == 2, UiStrings.ael());

                    // The subscription id is read from the response as a Guid. The wait after it
                    // requires a matching event before any view control runs.
                    session.subscription = session.InvokeCapability(UiStrings.lM(), new StringPairRequest<string, string>(UiStrings.aeM(), UiStrings.aem())).Data.GetProperty(UiStrings.aeN()).GetGuid();

                    session.WaitUntil(session.HasSubscriptionEvent, UiStrings.aen());

                    // Expected sizes: medium gives 304x240 and large gives 1072x704. The
                    // width-only control must fail and leave the width at 1072.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyMediumLayout).Success && session.widget.LayoutWidth == 304 && session.widget.LayoutHeight == 240, UiStrings.aeO());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyLargeLayout).Success && session.widget.LayoutWidth == 1072 && session.widget.LayoutHeight == 704, UiStrings.aeo());
                    session.Query.Logger.CheckAndWrite(!session.ApplyViewControl(DelegateCache.Instance.ApplyWidth).Success && session.widget.LayoutWidth == 1072, UiStrings.aeP());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyScaledLayout).Success, UiStrings.aep());
                    // The scaled layout gives 640x448 at scale 1.137, within 1e-9. The other
                    // widget must not become 640 wide, so the control affects only the session's
                    // view.
                    session.Query.Logger.CheckAndWrite(session.widget.LayoutWidth == 640 && session.widget.LayoutHeight == 448 && Math.Abs(session.widget.Scale - 1.137) < .000000001 && other.LayoutWidth != 640, UiStrings.aeQ());
                    session.WaitUntil(session.HasFilteredSubscriptionEvent, UiStrings.aeq());

                    ViewContext initial = session.initial;
                    // The request is built from the initial context captured earlier. It must come
                    // back unavailable with the expected error.
                    CapabilityResult unavailable = session.InvokeCapability(UiStrings.lg(), new ViewControlRequest(initial.ViewId, initial.ActivationId, initial.ContextRevision, UiStrings.Mn()));

                    session.Query.Logger.CheckAndWrite(!unavailable.Available && unavailable.Error == UiStrings.Wt(), UiStrings.aeR());

                    // Undo depth is read for the active workspace, so the check can require that
                    // the operation adds exactly one entry.
                    int beforeReset = session.runtime.layoutUndo[session.runtime.Active.Id].Count;

                    // The operation must restore the default window size and push one undo entry,
                    // which is then reverted below.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyOperationOnly).Success && session.runtime.IsWindowAtDefaultSize(session.key, session.widget) && session.runtime.layoutUndo[session.runtime.Active.Id].Count == beforeReset + 1, UiStrings.aer());

                    // Undo must bring back the scaled state of 640x448 at 1.137, which shows that
                    // the reset went through layout history.
                    session.runtime.Undo();
                    session.WaitForReady();
                    session.Query.Logger.CheckAndWrite(session.widget.LayoutWidth == 640 && session.widget.LayoutHeight == 448 && Math.Abs(session.widget.Scale - 1.137) < .000000001, UiStrings.aeS());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyPinnedAutoHide).Success && session.widget.Pinned && session.widget.AutoHide, UiStrings.aes());

                    // After hiding, the context must keep the same ViewId and report not visible.
                    // Showing again must keep both the ViewId and the instance id.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.HideView).Success && !session.widget.Open, UiStrings.aeT());
                    session.Query.Logger.CheckAndWrite(session.Query.GetContext().ViewId == session.initial.ViewId && !session.Query.GetContext().Visible, UiStrings.aet());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ShowView).Success && session.widget.Open, UiStrings.aeU());
                    session.Query.Logger.CheckAndWrite(session.Query.GetContext().ViewId == session.initial.ViewId && session.Query.GetContext().InstanceId == session.instance, UiStrings.aeu());

                    // While the pointer is held, the opacity change must be rejected with an error
                    // and leave opacity at 1. The pointer is released right after that call so
                    // later controls are not blocked.
                    session.runtime.pointer.TryAcquire(0, null);
                    HostEvent fade = session.ApplyViewControl(DelegateCache.Instance.ApplyLowOpacity);

                    session.runtime.pointer.Release();

                    session.Query.Logger.CheckAndWrite(!fade.Success && fade.Error == UiStrings.WD() && session.widget.Opacity == 1, UiStrings.aeV());

                    // Opacity is compared exactly to .63.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyHighOpacity).Success && session.widget.Opacity == .63, UiStrings.aev());
                    // Moving the view to a hand must give follow target index 0. The next two
                    // steps check the hand panel flags: always visible with auto-hide off, then
                    // reveal-in-view off.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyHand).Success && session.runtime.GetFollowTargetIndex(session.key) == 0, UiStrings.aeW());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyAlwaysVisible).Success && session.runtime.FindHandPanel(session.key) is { AlwaysVisible: true, AutoHide: false }, UiStrings.aew());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyNoReveal).Success && session.runtime.FindHandPanel(session.key) is { RevealInView: false }, UiStrings.aeX());

                    // Single throws unless exactly one view matches, and that exception ends the
                    // run with exit code 1.
                    HostViewContext hostViewContext = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data).Views.Single(DelegateCache.Instance.IsContributionMatch);

                    session.Query.Logger.CheckAndWrite(hostViewContext.State is { RevealInView: false }, UiStrings.aex());
                    // Scale must become 1.173. The next operation must detach the view (index -1)
                    // and restore scale 1.137 and width 640.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyScale).Success && Math.Abs(session.widget.Scale - 1.173) < .000000001, UiStrings.aeY());

                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyOperationNE).Success && session.runtime.GetFollowTargetIndex(session.key) == -1 && Math.Abs(session.widget.Scale - 1.137) < .000000001 && session.widget.LayoutWidth == 640, UiStrings.aey());
                    // This operation must make the session view the floating foreground.
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyOperationMn).Success && session.runtime.floatingForeground == session.key, UiStrings.aeZ());

                    HostViewContext focusedView = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data).Views.Single(DelegateCache.Instance.IsContributionMatchB);

                    // A focused, open view must report visibility equal to the runtime's targeting
                    // state for the widget.
                    session.Query.Logger.CheckAndWrite(focusedView.State is { Focused: true, Open: true } && focusedView.View.Visible == session.runtime.IsWidgetTargeted(session.widget), UiStrings.aez());

                    // Scale and placement are captured before the drag, so the check can show that
                    // the host keeps reporting these committed values during the preview.
                    double scaleBeforePreview = session.widget.Scale;
                    ViewPlacementContext placementBeforePreview = session.runtime.BuildViewHostState(session.key, session.widget).Placement;

                    session.beforePreview = session.Query.GetContext().ContextRevision;
                    // Hand 0 must grip before BeginDrag. The check then requires that hand 0 and
                    // this view key own the drag.
                    session.runtime.hands[0] = session.runtime.hands[0] with { Grip = true };
                    session.runtime.BeginDrag(0, session.key, null);
                    session.Query.Logger.CheckAndWrite(session.runtime.dragHand == 0 && session.runtime.dragKind == session.key, UiStrings.aFA());

                    // The scale changes locally at once, and the wait below requires the context
                    // revision to move past the pre-preview value.
                    session.runtime.ApplyWindowScale(session.key, session.widget, 1f, 100d);

                    session.Query.Logger.CheckAndWrite(session.widget.Scale != scaleBeforePreview, UiStrings.aFa());
                    session.WaitUntil(session.PreviewAdvanced, UiStrings.aFB());

                    session.WaitForReady();

                    HostViewContext previewView = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data).Views.Single(DelegateCache.Instance.IsContributionMatchC);

                    // During the preview, the snapshot must show an interaction block and still
                    // report the pre-drag scale and placement, even though the widget's own scale
                    // has changed.
                    session.Query.Logger.CheckAndWrite(session.widget.Scale != scaleBeforePreview && previewView.State is { } previewState && previewState.InteractionBlock == UiStrings.wB() && previewState.Scale == scaleBeforePreview && previewState.Placement == placementBeforePreview, UiStrings.aFb());

                    // A second scale change and two syncs 80 ms apart must leave the context
                    // revision unchanged while the drag is still active.
                    session.previewRevision = session.Query.GetContext().ContextRevision;
                    session.runtime.ApplyWindowScale(session.key, session.widget, 1f, 100d);
                    session.runtime.SyncExtensions();
                    Thread.Sleep(80);
                    session.runtime.SyncExtensions();
                    session.Query.Logger.CheckAndWrite(session.Query.GetContext().ContextRevision == session.previewRevision, UiStrings.aFC());
                    // Finishing the drag and releasing the grip must advance the revision beyond
                    // the value recorded during the preview.
                    session.runtime.FinishDrag();
                    session.runtime.hands[0] = session.runtime.hands[0] with { Grip = false };
                    session.WaitUntil(session.PreviewRevisionAdvanced, UiStrings.aFc());

                    session.WaitForReady();
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyHandAlt).Success, UiStrings.aFD());

                    HostViewContext handView = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data).Views.Single(DelegateCache.Instance.IsContributionMatchD);
                    // A non-null placement implies a non-null State, so the direct State access in
                    // the check cannot be null.
                    ViewPlacementContext placement = handView.State?.Placement;

                    // The reported pose must equal the left-hand mount of the hand panel after
                    // conversion to host pose form.
                    session.Query.Logger.CheckAndWrite(placement is not null && placement.Reference == UiStrings.Wx() && placement.Pose is not null && handView.State.Placement.Pose == ToHostPose(session.runtime.FindHandPanel(session.key).Mounts[FollowTarget.LeftHand]), UiStrings.aFd());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyAutoHide).Success, UiStrings.aFE());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyOperationMnAlt).Success, UiStrings.aFe());

                    HostViewContext hiddenView = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data).Views.Single(DelegateCache.Instance.IsContributionMatchE);

                    // A hidden auto-hide view must still report focused and open, but not visible,
                    // not always visible and not interactive.
                    session.Query.Logger.CheckAndWrite(hiddenView.State is { Focused: true, Open: true, AlwaysVisible: false } && !hiddenView.View.Visible && hiddenView.View.Window is { CanInteract: false }, UiStrings.aFF());
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ApplyOperationNEAlt).Success, UiStrings.aFf());

                    // Docks on the right with .15 and 23 degrees. The reported placement must name
                    // the dock parent, side and an angle of 23.
                    session.beforeDock = session.Query.GetContext().ContextRevision;
                    session.runtime.panelDocks.Attach(session.key, new PanelDock(UiStrings.FrameWindow(), MitaFen.Core.DockSide.Right, .15f, 23, null));
                    session.WaitUntil(session.DockAdvanced, UiStrings.aFG());

                    HostViewContext dockedView = ExtensionJson.Read<HostContextSnapshot>(session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data).Views.Single(DelegateCache.Instance.IsContributionMatchF);

                    placement = dockedView.State?.Placement;
                    session.Query.Logger.CheckAndWrite(placement is not null && placement.Reference == UiStrings.WY() && placement.DockParent == UiStrings.FrameWindow() && placement.DockSide == UiStrings.aFg() && placement.DockAngleDegrees == 23, UiStrings.aFH());

                    // Undocking is confirmed by waiting for the revision to pass the value
                    // recorded before removal.
                    session.beforeUndock = session.Query.GetContext().ContextRevision;
                    session.runtime.panelDocks.Remove(session.key);
                    session.WaitUntil(session.UndockAdvanced, UiStrings.aFh());
                    session.WaitForReady();
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.HideViewAlt).Success, UiStrings.aFI());

                    // Closes the other view and clears the active packages, then syncs every 25 ms
                    // for 2300 ms (about 92 passes).
                    other.Open = false;
                    session.Query.service.SetActivePackages([]);

                    Guid activation = session.Query.GetLiveExtension().Activation;
                    long deadline = Environment.TickCount64 + 2300;

                    while (Environment.TickCount64 < deadline)
                    {
                        session.runtime.SyncExtensions();
                        Thread.Sleep(25);
                    }

                    // After that period the live extension must be in the expected state, keep the
                    // same activation id and still include the initial view among its contexts.
                    session.Query.Logger.CheckAndWrite(session.Query.GetLiveExtension().State == UiStrings.jm() && session.Query.GetLiveExtension().Activation == activation && session.Query.GetLiveExtension().Contexts.Any(session.MatchesInitialView), UiStrings.aFi());

                    // The other view is reopened before the last show control, so later steps
                    // again start with both views open.
                    other.Open = true;
                    session.WaitForReady();
                    session.Query.Logger.CheckAndWrite(session.ApplyViewControl(DelegateCache.Instance.ShowViewAlt).Success, UiStrings.aFJ());

                    if (session.Query.Logger.IsPrimary)
                    {
                        // SecondaryRun holds the session, the current context and the first window
                        // that the match predicates below use.
                        SecondaryRun run = new();

                        run.session = session;
                        // Both hands' wait-for-release flags are cleared before the toolbar action
                        // is invoked.
                        run.session.runtime.waitForRelease[0] = run.session.runtime.waitForRelease[1] = false;
                        run.session.WaitForReady();
                        run.current = run.session.Query.GetContext();
                        // The third item of the toolbar sections holds the invokable entries.
                        // Single picks the one matching the action id and throws if there is not
                        // exactly one.
                        run.session.runtime.BuildToolbarSections(run.session.key, run.session.widget, [], true).Item3.Single(run.session.Query.MatchesActionId).Invoke();
                        run.session.WaitUntil(run.IsCurrentViewActive, UiStrings.aFj());
                        // The view document must carry the current view's id under the nested
                        // properties.
                        run.session.Query.Logger.CheckAndWrite(run.session.Query.GetViewDocumentJson().Value.GetProperty(UiStrings.aeD()).GetProperty(UiStrings.aFK()).GetGuid() == run.current.ViewId, UiStrings.aFk());

                        HostEvent applied = run.session.ApplyViewControl(DelegateCache.Instance.ApplyLargeScale);
                        ViewControlApplied appliedView = ExtensionJson.Read<ViewControlApplied>(applied.Data);

                        // The result must have the expected status and completion level, carry the
                        // current revision, and report width 656 with scale 1.129.
                        run.session.Query.Logger.CheckAndWrite(applied.Operation is { } operation && operation.Status == UiStrings.aFL() && operation.CompletionLevel == UiStrings.aFl() && appliedView.View?.ContextRevision == run.session.Query.GetContext().ContextRevision && appliedView.View.Width == 656 && appliedView.State is { } appliedState && appliedState.Scale == 1.129, UiStrings.aFM());

                        // Querying the operation by its id must return the same status and raw
                        // data identical to the original result.
                        HostOperationStatus status = ExtensionJson.Read<HostOperationStatus>(run.session.InvokeCapability(UiStrings.lk(), new HostOperationRequest(UiStrings.CW(), applied.OperationId)).Data);

                        run.session.Query.Logger.CheckAndWrite(status.Status == UiStrings.aFL() && status.Data.GetRawText() == applied.Data.GetRawText(), UiStrings.aFm());

                        // Both windows are 400 wide and use ModifierDoubleTapMs as their height.
                        // Stage mode is turned off and Reflow is called before the hashes are
                        // taken.
                        run.first = new() { Name = UiStrings.aFN(), Width = 400, Height = ModifierDoubleTapMs };

                        HubWindow second = new() { Name = UiStrings.aFn(), Width = 400, Height = ModifierDoubleTapMs };

                        run.session.runtime.Active.Windows = [run.first, second];
                        run.session.runtime.Active.StageMode = false;
                        run.session.runtime.Active.Reflow();

                        // Both hashes and an edit transaction are taken before extraction, so the
                        // checks can show a change and a stale transaction.
                        string workspaceHash = global::App.HubProjectHelpers.ComputeWorkspaceHash(run.session.runtime.Active);
                        string workspaceStateHash = global::App.HubProjectHelpers.ComputeWorkspaceStateHash(run.session.runtime.Active);
                        LayoutEditTransaction edit = new(run.session.runtime.Active, run.first.Id);

                        // Extraction must succeed, and applying the extracted workspace must
                        // change both the workspace hash and the state hash.
                        run.session.Query.Logger.CheckAndWrite(new ContentWindowTransaction(run.session.runtime.Active, run.first.Id).TryExtract(run.session.runtime.Active, new ContentWindowPlacement(), out Workspace extracted), UiStrings.aFO());
                        run.session.runtime.ApplyWorkspace(extracted);
                        run.session.Query.Logger.CheckAndWrite(workspaceHash != global::App.HubProjectHelpers.ComputeWorkspaceHash(run.session.runtime.Active) && workspaceStateHash != global::App.HubProjectHelpers.ComputeWorkspaceStateHash(run.session.runtime.Active), UiStrings.aFo());
                        // Both the transaction created before extraction and a new one for the
                        // extracted window must fail to prepare.
                        run.session.Query.Logger.CheckAndWrite(!edit.TryPrepare(run.session.runtime.Active, 450, ModifierDoubleTapMs, second.Id, MitaFen.Core.DockSide.Left, 0, out _) && !new LayoutEditTransaction(run.session.runtime.Active, run.first.Id).TryPrepare(run.session.runtime.Active, 450, ModifierDoubleTapMs, second.Id, MitaFen.Core.DockSide.Left, 0, out _), UiStrings.aFP());

                        run.session.runtime.Project.DesktopTouchMode = true;

                        string windowTarget = WindowTarget.Content(run.first.Id);

                        // Opens the extracted window as a hand panel on hand 0 with desktop touch
                        // mode on, then syncs so that the snapshot reflects it.
                        run.session.Query.Logger.CheckAndWrite(run.session.runtime.OpenOrMoveHandPanel(windowTarget, 0), UiStrings.aFp());
                        run.session.runtime.SyncExtensions();

                        HostContextSnapshot presented = ExtensionJson.Read<HostContextSnapshot>(run.session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data);
                        HostContentPresentation content = presented.Runtime.Presentation.Contents.Single(run.MatchesPresentedWindow);

                        // The content's kind, hand and input mode, and the presentation-wide input
                        // mode, are each checked against their own expected value.
                        run.session.Query.Logger.CheckAndWrite(content is not null && content.Kind == UiStrings.wc() && content.Hand == UiStrings.No() && content.DesktopInputMode == UiStrings.nh() && presented.Runtime.Presentation.DesktopInputMode == UiStrings.nI(), UiStrings.aFQ());

                        // After touch mode is enabled on the panel and hands are switched, the
                        // content must report the other hand and the presentation's input mode.
                        run.session.runtime.FindHandPanel(windowTarget).DesktopTouchMode = true;
                        run.session.runtime.SwitchHand(windowTarget);
                        run.session.runtime.SyncExtensions();
                        presented = ExtensionJson.Read<HostContextSnapshot>(run.session.InvokeCapability(UiStrings.ll(), new EmptyRequest()).Data);

                        HostContentPresentation touched = presented.Runtime.Presentation.Contents.Single(run.MatchesPresentedWindowId);

                        run.session.Query.Logger.CheckAndWrite(touched is not null && touched.Hand == UiStrings.Nq() && touched.DesktopInputMode == UiStrings.nI(), UiStrings.aFq());
                        run.session.runtime.ShowWindowToolbar(windowTarget, null);
                        // Returning the window must succeed, put it back among the workspace
                        // windows and remove it from ContentWindows.
                        run.session.Query.Logger.CheckAndWrite(run.session.runtime.TryReturnContentWindow(run.first.Id), UiStrings.aFR());
                        run.session.Query.Logger.CheckAndWrite(run.session.runtime.Active.Windows.Any(run.MatchesFirstWindow) && !run.session.runtime.Active.ContentWindows.ContainsKey(run.first.Id), UiStrings.aFr());
                    }

                    // The final record holds the single live extension's contexts, the host events
                    // and the number of recorded checks. Single throws unless exactly one live
                    // entry exists.
                    File.WriteAllText(Path.Combine(session.Query.Logger.directory, UiStrings.aFS()), JsonSerializer.Serialize(new SnapshotRecord<string, ViewContext[], HostEvent[], int, bool, bool>(UiStrings.aFs(), session.Query.service.Snapshot.Live.Single().Contexts, session.Query.ReadHostEvents(), session.Query.Logger.checks.Count, false, false), new JsonSerializerOptions { WriteIndented = true }));

                    // A return of 0 means that the script ran to the end without an exception.
                    return 0;
                }
                finally
                {
                    // The runtime is null only when an earlier step threw before it was assigned.
                    // It is disposed through the IDisposable interface.
                    if (session.runtime != null) ((IDisposable)session.runtime).Dispose();
                }
            }
            finally
            {
                // The service snapshot is written before disposal on both success and failure, and
                // disposal is blocked synchronously.
                File.WriteAllText(Path.Combine(host.Logger.directory, UiStrings.aFT()), JsonSerializer.Serialize(host.service.Snapshot, ExtensionJson.Options));
                host.service.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            // The full exception text goes into the output directory, and the method returns 1
            // instead of rethrowing.
            File.WriteAllText(Path.Combine(logger.directory, UiStrings.GB()), ex.ToString());
            return 1;
        }
    }
}
