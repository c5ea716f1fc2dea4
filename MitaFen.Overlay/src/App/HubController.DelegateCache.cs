/*
 * Holds the small helper types that HubController hands to LINQ queries and async work.
 * DelegateCache supplies stateless selectors and filters that turn workspaces, windows, extension
 * statuses, source errors and provider states into payload records. Its static delegate fields are
 * filled with ??= on first use, as in ToWorkspaceSnapshot and ExecuteAsync. Each of the other
 * types carries values such as an extension id and activation, a query or a request, so its
 * methods can be passed as predicates or run later. ActivationState decides whether an activation
 * holds a capability, ActionStateResolver gates action states on it, and SurfaceOperation sends a
 * management-surface request to stream, document or input handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using WindowEntry = WindowPayload<System.Guid, string, string, MitaFen.Core.CaptureKind, bool, bool, double, double, double, double, System.Nullable<System.Guid>, MitaFen.Core.DockSide, double>;
using WorkspaceEntry = WorkspacePayload<System.Guid, string, bool, string, System.Collections.Generic.IEnumerable<WindowPayload<System.Guid, string, string, MitaFen.Core.CaptureKind, bool, bool, double, double, double, double, System.Nullable<System.Guid>, MitaFen.Core.DockSide, double>>>;
using ExtensionStatusEntry = ExtensionStatusPayload<string, string, string, string, bool, bool, bool, bool, int, bool, string, string[]>;
using SourceErrorEntry = SourceErrorPayload<string, string, string>;
using ProviderEntry = ProviderPayload<string, string, string, string, bool, bool>;

namespace App {
    internal sealed partial class HubController : IDisposable {
        /// <summary>
        /// Stateless helpers whose instance methods back the static delegate fields, so that once a
        /// field is set, later queries reuse the same delegate object.
        /// </summary>
        private sealed class DelegateCache {
            /// <summary>
            /// Each field starts null; a call site assigns it from Instance with ??= the first time
            /// it is needed and reuses it afterwards.
            /// </summary>
            public static Func<ActionContribution, bool> ToolbarVisibleFilter;
            public static Func<Workspace, Guid> WorkspaceIdSelector;
            public static Func<Workspace, IEnumerable<HubWindow>> WorkspaceWindowsSelector;
            public static Func<HubWindow, Guid> WindowIdSelector;
            public static Func<HubWindow, WindowEntry> WindowSnapshotSelector;
            public static Func<Workspace, WorkspaceEntry> WorkspaceSnapshotSelector;
            public static Func<HostSettingChange, bool> KnownSettingChangeFilter;
            public static Func<HostSettingChange, bool> SettingChangeKeyFilter;
            public static Func<ExtensionLive, IEnumerable<ViewSnapshot>> ExtensionViewsSelector;
            public static Func<ExtensionStatus, ExtensionStatusEntry> ExtensionStatusSelector;
            public static Func<ExtensionSourceError, SourceErrorEntry> SourceErrorSelector;
            public static Func<HostProviderState, ProviderEntry> ProviderStateSelector;
            /// <summary>
            /// All three predicates test Task.IsCompleted, which is true for tasks that ran to
            /// completion, faulted or were canceled.
            /// </summary>
            public static Predicate<Task> TaskCompletedPredicate;
            public static Predicate<Task> TaskCompletedCheck;
            public static Predicate<Task> TaskDonePredicate;
            /// <summary>
            /// Shared receiver for the method groups assigned to the static fields; it holds no
            /// state.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Passes unless Toolbar equals a value from Localization.UiStrings under ordinal
            /// string equality.
            /// </summary>
            internal bool HasToolbar(ActionContribution contribution) {
                return contribution.Toolbar != Localization.UiStrings.aeh();
            }

            internal Guid GetWorkspaceId(Workspace workspace) {
                return workspace.Id;
            }

            internal IEnumerable<HubWindow> GetWorkspaceWindows(Workspace workspace) {
                return workspace.Windows;
            }

            internal Guid GetWindowId(HubWindow window) {
                return window.Id;
            }

            internal WorkspaceEntry ToWorkspaceSnapshot(Workspace workspace) {
                // Window entries come from Select, which is deferred: workspace.Windows is read
                // each time the resulting sequence is enumerated, not when the entry is built. The
                // hash, by contrast, is computed once here from the workspace as it is now.
                return new WorkspaceEntry(workspace.Id, workspace.Name, workspace.StageMode, HubProjectHelpers.ComputeWorkspaceHash(workspace), workspace.Windows.Select(WindowSnapshotSelector ??= Instance.ToWindowSnapshot));
            }

            /// <summary>
            /// Copies identity, visibility, geometry and attachment fields one to one; a null
            /// AttachedTo is carried through unchanged.
            /// </summary>
            internal WindowEntry ToWindowSnapshot(HubWindow window) {
                return new WindowEntry(window.Id, window.Name, window.SourceId, window.SourceKind, window.Visible, window.Locked, window.X, window.Y, window.Width, window.Height, window.AttachedTo, window.AttachedSide, window.EdgeSlide);
            }

            /// <summary>
            /// Leaves key recognition to SettingsCatalog, so changes to keys it does not list are
            /// filtered out.
            /// </summary>
            internal bool IsKnownSetting(HostSettingChange change) {
                return SettingsCatalog.IsKnownKey(change.Key);
            }

            /// <summary>
            /// Matches one specific key taken from Localization.UiStrings, using ordinal,
            /// case-sensitive string equality.
            /// </summary>
            internal bool IsSettingKey(HostSettingChange change) {
                return change.Key == Localization.UiStrings.sW();
            }

            internal IEnumerable<ViewSnapshot> GetViews(ExtensionLive live) {
                return live.Views;
            }

            internal ExtensionStatusEntry ToExtensionStatusSnapshot(ExtensionStatus status) {
                // Only Error passes through DiagnosticsLogger.Sanitize; identifiers, flags, the
                // process id and GrantedCapabilities are copied as they are.
                return new ExtensionStatusEntry(status.Id, status.Name, status.Version, status.State, status.Enabled, status.HasCode, status.CodeAllowed, status.HasUpdate, status.ProcessId, status.IsBundled, DiagnosticsLogger.Sanitize(status.Error), status.GrantedCapabilities);
            }

            internal SourceErrorEntry ToSourceErrorSnapshot(ExtensionSourceError error) {
                // Path and Message are sanitized before they go into the payload, while
                // ExtensionId is passed unchanged.
                return new SourceErrorEntry(DiagnosticsLogger.Sanitize(error.Path), DiagnosticsLogger.Sanitize(error.Message), error.ExtensionId);
            }

            internal ProviderEntry ToProviderSnapshot(HostProviderState provider) {
                return new ProviderEntry(provider.Slot, provider.Key, provider.ExtensionId, provider.Title, provider.Available, provider.Selected);
            }

            internal bool IsTaskCompleted(Task task) {
                return task.IsCompleted;
            }

            internal bool IsTaskDone(Task task) {
                return task.IsCompleted;
            }

            internal bool IsTaskFinished(Task task) {
                return task.IsCompleted;
            }
        }

        /// <summary>
        /// Carries the HubProject whose ActiveWorkspaceId both predicates compare against; offline
        /// must be set before either runs, or they throw NullReferenceException.
        /// </summary>
        private sealed class ActiveWorkspaceFilter {
            public HubProject offline;

            internal bool IsActiveWorkspace(Workspace workspace) {
                return workspace.Id == offline.ActiveWorkspaceId;
            }

            internal bool IsActiveWorkspaceMatch(Workspace workspace) {
                return workspace.Id == offline.ActiveWorkspaceId;
            }
        }

        /// <summary>
        /// Holds one request's extension id and activation id plus the owning controller; live
        /// entries are matched on both ids, status entries on the id alone.
        /// </summary>
        private sealed class ActivationState {
            public string extension;
            public Guid activation;
            public HubController host;

            internal bool MatchesLiveActivation(ExtensionLive live) {
                return live.Package.Manifest.Id == extension && live.Activation == activation;
            }

            internal bool MatchesStatusId(ExtensionStatus status) {
                return status.Id == extension;
            }

            internal bool HasGrantedCapability(string capability) {
                // Reads Snapshot once, so both lookups below see the same state.
                ExtensionSnapshot snapshot = host.extensions.Snapshot;
                // SingleOrDefault gives null when nothing matches and throws
                // InvalidOperationException if more than one entry matches.
                ExtensionLive live = snapshot.Live.SingleOrDefault(IsLiveActivationMatch);
                ExtensionStatus status = snapshot.Management.Packages.SingleOrDefault(IsStatusIdMatch);
                // All four conditions must hold: the package is enabled, the activation is live,
                // GrantedCapabilities contains the capability, and the manifest declares it as
                // required or optional. For example, a capability that is granted but absent from
                // both manifest lists is refused. A null status fails the first test, so status is
                // non-null in the later ones.
                return status?.Enabled == true
                    && live is not null
                    && status.GrantedCapabilities.Contains(capability)
                    && live.Package.Manifest.Capabilities.Required.Concat(live.Package.Manifest.Capabilities.Optional).Contains(capability);
            }

            internal bool IsLiveActivationMatch(ExtensionLive live) {
                return live.Package.Manifest.Id == extension && live.Activation == activation;
            }

            internal bool IsStatusIdMatch(ExtensionStatus status) {
                return status.Id == extension;
            }
        }

        private sealed class ActivationRequestState {
            /// <summary>
            /// runtime supplies the project object and answers action-state queries;
            /// capabilityCheck supplies the extension identity and the host.
            /// </summary>
            public global::MitaFen.Shell.HubController runtime;
            public ActivationState capabilityCheck;

            internal async Task SavePresetAsync() {
                // Enqueue returns a revision number for this write; awaiting WaitForRevision with
                // that number means the method completes only once that revision is reported, not
                // merely once it is queued.
                long revision = capabilityCheck.host.persistence.Enqueue(capabilityCheck.host.PresetConfigPath, JsonSerializer.Serialize(runtime.DeserializeProject()));
                await capabilityCheck.host.persistence.WaitForRevision(revision);
            }
        }

        private sealed class ActionStateResolver {
            public HostActionQuery query;
            public ActivationRequestState owner;

            /// <summary>
            /// Actions with no descriptor are not gated and go straight to the runtime; known
            /// actions reach the runtime only when the activation holds the descriptor's
            /// Permission.
            /// </summary>
            internal HostActionState Resolve(string actionId) {
                HostActionDescriptor descriptor = HostCatalog.FindAction(actionId);
                if (descriptor is null || owner.capabilityCheck.HasGrantedCapability(descriptor.Permission)) {
                    return owner.runtime.GetActionState(actionId, query.Target, owner.capabilityCheck.extension, false);
                }
                // Denied case: returns a fixed state for the same action and target with a
                // localized reason, without consulting the runtime.
                return new HostActionState(actionId, query.Target, true, false, false, false, Localization.UiStrings.CB());
            }
        }

        private sealed class RevisionLoader {
            /// <summary>
            /// The caller sets revision, so LoadAsync can later wait on it through the same
            /// persistence object that SavePresetAsync uses.
            /// </summary>
            public long revision;
            public ActivationRequestState owner;

            /// <summary>
            /// Returns the persistence task directly instead of awaiting it, so any exception
            /// surfaces to whoever awaits the returned task.
            /// </summary>
            internal Task LoadAsync() {
                return owner.capabilityCheck.host.persistence.WaitForRevision(revision);
            }
        }

        private sealed class ScopedSettingResolver {
            public HostSettingsQuery query;
            /// <summary>
            /// scoped is the descriptor set that FindSetting searches; granted reports whether a
            /// permission name is held.
            /// </summary>
            public HostSettingDescriptor[] @scoped;
            public Func<string, bool> granted;

            /// <summary>
            /// Keeps descriptors whose TargetKinds include the kind of the query's target.
            /// </summary>
            internal bool TargetsKind(HostSettingDescriptor descriptor) {
                return descriptor.TargetKinds.Contains(query.Target.Kind);
            }

            internal HostSettingDescriptor FindSetting(string key) {
                SettingKeyFilter filter = new SettingKeyFilter();
                filter.key = key;
                // Throws InvalidDataException for an unknown key; a key listed twice makes
                // SingleOrDefault throw InvalidOperationException instead.
                return @scoped.SingleOrDefault(filter.MatchesKey) ?? throw new InvalidDataException(Localization.UiStrings.Tf());
            }

            /// <summary>
            /// A descriptor is denied when its ReadPermission is not granted, so used as a filter
            /// this keeps the unreadable ones.
            /// </summary>
            internal bool IsDenied(HostSettingDescriptor descriptor) {
                return !granted(descriptor.ReadPermission);
            }
        }

        private sealed class SettingKeyFilter {
            /// <summary>
            /// Holds the key for one FindSetting lookup; each call creates a fresh filter, so
            /// lookups never share it.
            /// </summary>
            public string key;

            internal bool MatchesKey(HostSettingDescriptor descriptor) {
                return descriptor.Key == key;
            }
        }

        private sealed class SurfaceOperation {
            public HubController host;
            public HostSurfaceRequest request;
            public string kind;
            public Func<ViewSnapshot, bool> viewFilter;

            /// <summary>
            /// Validation runs first, and any exception from it ends the request before a branch is
            /// taken. kind is then compared with two localized strings, and input handling covers
            /// every other value.
            /// </summary>
            internal async Task<OperationResult> ExecuteAsync() {
                await host.extensions.ValidateManagementSurfaceAsync(request.Extension, request.View, Localization.UiStrings.gI(), default);
                if (kind == Localization.UiStrings.Cb()) {
                    // Opens a stream lease and returns it serialized with ExtensionJson.Options.
                    SurfaceStreamLease lease = await host.extensions.OpenManagementSurfaceStreamAsync(request.Extension, request.View, request.Activation, request.ContextRevision, default);
                    return new OperationResult(true, JsonSerializer.Serialize(lease, ExtensionJson.Options), Localization.UiStrings.Bx(), null);
                }
                if (kind == Localization.UiStrings.Cc()) {
                    // Searches the views of every live extension and takes the first that matches
                    // view, activation, context revision and frame id; the filter delegate is
                    // cached on this instance.
                    ViewSnapshot view = host.extensions.Snapshot.Live
                        .SelectMany(DelegateCache.ExtensionViewsSelector ??= DelegateCache.Instance.GetViews)
                        .FirstOrDefault(viewFilter ??= MatchesRequestView);
                    // The payload is a serialized boolean: false when no view matched, otherwise
                    // whatever RegisterSurfaceDocument returns.
                    return new OperationResult(true, JsonSerializer.Serialize(view is not null && host.extensions.RegisterSurfaceDocument(request.Extension, view), ExtensionJson.Options), Localization.UiStrings.Bx(), null);
                }
                // An input request must carry an event whose view, activation and context revision
                // echo the request and whose PointerId is exactly 2; any mismatch throws the same
                // InvalidDataException as a missing event.
                SurfaceInputEvent input = request.Input ?? throw new InvalidDataException(Localization.UiStrings.CD());
                if (input.ViewId != request.View || input.ActivationId != request.Activation || input.ContextRevision != request.ContextRevision || input.PointerId != 2) {
                    throw new InvalidDataException(Localization.UiStrings.CD());
                }
                SurfaceInputResult result = await host.extensions.SendSurfaceInputAsync(request.Extension, input, default);
                return new OperationResult(true, JsonSerializer.Serialize(result, ExtensionJson.Options), Localization.UiStrings.Bx(), null);
            }

            /// <summary>
            /// FrameId is matched against the view's Revision, so a request for an older or newer
            /// frame of the same view finds nothing.
            /// </summary>
            internal bool MatchesRequestView(ViewSnapshot view) {
                return view.ViewId == request.View && view.ActivationId == request.Activation && view.ContextRevision == request.ContextRevision && view.Revision == request.FrameId;
            }
        }

        private sealed partial class ExtensionCommandRunner {
            public string kind;
            public HubController host;
            public ExtensionRequestPayload request;
            /// <summary>
            /// Delegate fields of the same shape as the two matchers below.
            /// </summary>
            public Func<ExtensionInstance, bool> matchesInstance;
            public Func<ExtensionInstance, bool> matchesInstanceId;

            /// <summary>
            /// The stricter match, requiring both the instance id and the extension id;
            /// MatchesInstance checks the instance id only.
            /// </summary>
            internal bool MatchesInstanceAndExtension(ExtensionInstance instance) {
                return instance.Id == request.InstanceId && instance.ExtensionId == request.Id;
            }

            internal bool MatchesInstance(ExtensionInstance instance) {
                return instance.Id == request.InstanceId;
            }
        }
    }
}
