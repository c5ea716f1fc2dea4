/*
 * Holds small helper classes that carry captured state for HubController's deferred work. They map
 * extension contributions to UI items, run startup, answer widget, snapshot and broker requests,
 * route capability calls and build content-window presentations. Each class keeps in fields the
 * values a lambda would capture and offers instance methods to be used as delegates. Some helpers
 * reach shared state through each other: SnapshotSaveContext reads Host and Request through its
 * WidgetOperations, and PresentationBuilder reaches the project through ItemWorkspaceState and
 * ProjectFilter. Most fields are read without null checks, so they must be assigned before any
 * method runs.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Controls;
using App.Host;
using Dispatch;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App;

internal sealed partial class HubController
{
    private sealed partial class ContributionMapper
    {
        /// <summary>
        /// The lookup key joins the manifest id and contribution id with a separator. The binding
        /// is the stored Guid when that key exists, and the last argument is 1 when bound,
        /// otherwise 0.
        /// </summary>
        internal ContributionItem CreateWristItem(WristContribution contribution)
        {
            var key = Extension.Package.Manifest.Id + UiStrings.jr() + contribution.Id;
            Guid? binding = Context.Workspace.ExtensionWristBindings.TryGetValue(key, out var bound) ? bound : null;
            return new ContributionItem(Extension.Package.Manifest.Id, UiStrings.WristWindow(), contribution.Id, Extension.Package.Text(contribution.TitleKey, Context.Owner.read.Language), contribution.InstanceTypeId,
                binding,
                Context.Workspace.ExtensionWristBindings.ContainsKey(Extension.Package.Manifest.Id + UiStrings.jr() + contribution.Id) ? 1 : 0);
        }

        internal ContributionItem CreateActionItem(ActionContribution contribution)
        {
            // Collects every toolbar pin for this exact extension and action pair.
            var pins = Context.Workspace.ExtensionToolbar.Where(p => p.ExtensionId == Extension.Package.Manifest.Id && p.ActionId == contribution.Id).ToArray();
            // An instance id is passed only when there is exactly one pin, with Guid.Empty for a
            // pin that has no instance. With zero or several pins it is null, and the pin count is
            // passed as the last argument.
            return new ContributionItem(Extension.Package.Manifest.Id, UiStrings.jp(), contribution.Id, Extension.Package.Text(contribution.LabelKey, Context.Owner.read.Language), contribution.InstanceTypeId, pins.Length == 1 ? pins[0].InstanceId ?? Guid.Empty : null, pins.Length);
        }
    }

    private sealed class StartupContext
    {
        public HubController Host;
        public Func<IHeadsetSession> factory;
        public string testDirectory;
        public bool launchDesktop;
        public Action<string> LogSink;
        public Func<bool> LoggingEnabled;

        internal IHeadsetSession CreateService() =>
            new MitaFen.Shell.HubController(Host.LogDiagnostic, true, null, null, null, Host.persistence, Host.extensions, false);

        /// <summary>
        /// True when a session factory was supplied, otherwise falls back to a fresh VR
        /// availability check.
        /// </summary>
        internal bool HasFactory() => factory != null || Host.RefreshVrAvailability();

        internal double ElapsedMilliseconds() => Host.clock.Elapsed.TotalMilliseconds;

        /// <summary>
        /// The ??= assignments store the default log delegates on the first call, so later scopes
        /// reuse the same instances.
        /// </summary>
        internal IDisposable StartTimedScope(Action action) =>
            new DispatchPump(Host.dispatcher, action, LogSink ??= WriteLog, LoggingEnabled ??= IsLoggingEnabled);

        /// <summary>
        /// When there is no service, the stage part is empty and only the message and separator are
        /// logged.
        /// </summary>
        internal void WriteLog(string message) =>
            Host.logs.LogEvent(UiStrings.ST(), (object)(message + UiStrings.ase() + Host.service?.BackgroundStage));

        internal bool IsLoggingEnabled() => Host.logs.Enabled;

        internal SessionSnapshot GetState() => Host.State;

        internal void OnTick(object sender, EventArgs e) => Host.Poll();

        internal void RunStartup()
        {
            // While an update commit is pending, the service is not started and the helper is not
            // launched. The update server and state publishing below still run.
            if (!Host.waitingForUpdateCommit)
            {
                Host.service.Start();
                // The helper is started only outside test mode and only when the service reports
                // no connection.
                if (testDirectory == null && !Host.service.Status.Connected)
                {
                    try
                    {
                        Host.startupRegistration = ManifestManager.StartHelperIfNotRunning();
                    }
                    catch (Exception error)
                    {
                        // A failure to start the helper is logged and not rethrown, so startup
                        // continues.
                        Host.LogDiagnostic(error.Message);
                    }
                }
            }
            if (testDirectory == null)
            {
                Host.CreateUpdateServer();
            }
            // The state is published before ready is signalled.
            Host.PublishState();
            Host.ready.Set();
            if (launchDesktop)
            {
                // The desktop starts hidden if any one of three things holds: a command-line
                // switch is present, an environment variable matches, or the stored start-hidden
                // flag is set.
                Host.LaunchDesktop(Environment.GetCommandLineArgs().Contains(UiStrings.oU()) || Environment.GetEnvironmentVariable(UiStrings.cm()) == UiStrings.cn() || Host.ReadStartHiddenFlag());
            }
        }
    }

    private sealed class WidgetOperations
    {
        public HubController Host;
        public SessionMessage Request;

        /// <summary>
        /// The work is synchronous; the captured widgets are wrapped in an already completed task.
        /// </summary>
        internal Task<OperationResult> SerializeWidgets() =>
            Task.FromResult(new OperationResult(true, JsonSerializer.Serialize(Host.widgets.Capture()), UiStrings.Bx(), null));

        internal async Task<OperationResult> ApplyWidgetConfig()
        {
            // A JSON null becomes InvalidDataException. Malformed JSON throws from the
            // deserializer.
            var value = JsonSerializer.Deserialize<MitaFen.Core.WidgetConfiguration>(Request.Data) ?? throw new InvalidDataException();
            // The request revision goes along with the save, and the returned count is sent back
            // as text.
            var count = await Host.widgets.SaveAsync(value, Request.Revision);
            return new OperationResult(true, count.ToString(), UiStrings.Bx(), null);
        }

        internal async Task<OperationResult> ValidateData()
        {
            var success = await ClipboardMonitor.Shared.AddTextAsync(Request.Data);
            return new OperationResult(success, UiStrings.Bx(), UiStrings.arX(), null);
        }

        internal async Task<OperationResult> RefreshAfterCheck()
        {
            // Shutdown is queued on the dispatcher only when the broker started. BeginInvoke lets
            // this result return before the shutdown runs.
            var success = await ElevationHelper.StartBrokerAsync(Host.LogDiagnostic);
            if (success)
            {
                Host.dispatcher.BeginInvoke(new Action(Host.BeginShutdown));
            }
            return new OperationResult(success, UiStrings.Bx(), UiStrings.BAp(), null);
        }
    }

    private sealed class SnapshotSaveContext
    {
        public object snapshot;
        public WidgetOperations Operations;

        internal async Task<OperationResult> SaveSnapshot()
        {
            // Exports the log bundle for the request data, tagged with the version installed in
            // the application base directory and the captured snapshot.
            await Operations.Host.logs.ExportBundleAsync(Operations.Request.Data, MitaFen.UpdateCore.UpdateJson.Installed(AppContext.BaseDirectory).Version, snapshot);
            return new OperationResult(true, UiStrings.Bx(), UiStrings.Bx(), null);
        }
    }

    private sealed class CommandRunner
    {
        public PipeServer.PendingRequest command;
        public Func<Task<OperationResult>> action;

        internal async Task Run()
        {
            try
            {
                // The completion source is read before awaiting the action. Any exception from the
                // action becomes a failed result that carries its message.
                var completion = command.Completion;
                var result = await action();
                completion.TrySetResult(result);
            }
            catch (Exception error)
            {
                command.Completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), error.Message, null));
            }
        }
    }

    private sealed class CapabilityRouter
    {
        public string extension;
        public CapabilityRequest request;
        public HubController Host;
        public Guid activation;
        public CancellationToken Token;
        public Func<ExtensionLive, bool> ExtensionMatcher;

        internal bool MatchesId(ExtensionLive live) => live.Package.Manifest.Id == extension;

        internal Task<CapabilityResult> Route()
        {
            // For capabilities that are not host kinds, the flag passed tells whether a live
            // extension with this id declares the required feature. The matcher defaults to
            // HasFeature and is cached on first use.
            if (!HubController.IsHostCapabilityKind(request.Capability))
            {
                return Host.InvokeCapabilityAsync(request, Token, Host.extensions.Snapshot.Live.Any(ExtensionMatcher ??= HasFeature), extension);
            }
            return Host.InvokeExtensionCapabilityAsync(extension, activation, request, Token);
        }

        internal bool HasFeature(ExtensionLive live) =>
            live.Package.Manifest.Id == extension && live.Package.Manifest.RequiredFeatures.Contains(UiStrings.aef());
    }

    private sealed class ProjectFilter
    {
        public HubProject project;

        internal bool IsInactive(Workspace workspace) => workspace.Id != project.ActiveWorkspaceId;
    }

    private sealed class ItemWorkspaceState
    {
        public JsonNode item;
        public ProjectFilter Project;

        internal bool MatchesItemId(Workspace workspace) => workspace.Id == item[UiStrings.Pc()].GetValue<Guid>();
    }

    private sealed class PresentationBuilder
    {
        public Workspace workspace;
        public ItemWorkspaceState ItemMatcher;

        internal HostContentPresentation BuildPresentation(HubWindow window)
        {
            // A window with a stored placement in this workspace targets its own content slot; any
            // other window targets the frame window.
            var key = workspace.ContentWindows.ContainsKey(window.Id) ? WindowTarget.Content(window.Id) : UiStrings.FrameWindow();
            // When no hand panel targets the key, the default pair has a null Value, so onHand is
            // false.
            var panel = workspace.HandPanels.FirstOrDefault(pair => pair.Value.Target == key);
            var onHand = panel.Value is not null;
            ContentWindowPlacement placement;
            // Arguments are evaluated left to right, so the TryGetValue below assigns placement
            // before the touch-mode expression reads it.
            return new HostContentPresentation(
                window.Id,
                onHand ? UiStrings.wc() : key == UiStrings.FrameWindow() ? UiStrings.FrameWindow() : UiStrings.LayoutDrag(),
                onHand ? (panel.Key == FollowTarget.LeftHand ? UiStrings.No() : UiStrings.Nq()) : null,
                key,
                workspace.ContentWindows.TryGetValue(window.Id, out placement) ? placement.Open : window.Visible,
                null,
                null,
                (onHand ? panel.Value.DesktopTouchMode : placement?.DesktopTouchMode ?? ItemMatcher.Project.project.DesktopTouchMode) ? UiStrings.nI() : UiStrings.nh(),
                UiStrings.asF());
        }
    }

    private sealed class WorkspaceIdMatcher
    {
        public Guid WorkspaceId;

        internal bool MatchesWorkspace(Workspace workspace) => workspace.Id == WorkspaceId;
    }
}
