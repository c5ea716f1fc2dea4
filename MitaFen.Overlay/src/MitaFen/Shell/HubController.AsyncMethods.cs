/*
 * Holds asynchronous work and toolbar entry building for the hub controller. Extension view
 * requests go into a queue, and a shared claim decides which side completes each one. Settings
 * helpers wait for an action and then close a management view, ignoring any failure. Configuration
 * restore waits for pending saves, detects edits made while it runs, and rolls back when the load
 * fails. Toolbar entries are built lazily from host catalog actions and then from live extension
 * contributions. The file ends with small field-only structs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell
{
    internal sealed partial class HubController : IHeadsetSession, IDisposable
    {
        /// <summary>
        /// Returns whatever result the code that dequeues the PendingViewRequest puts into
        /// Completion. The TryClaim calls below decide whether that code or this timeout or
        /// cancellation path gets to complete it.
        /// </summary>
        private async Task<CapabilityResult> HandleViewRequestAsync(ExtensionViewRequest request, CancellationToken ct)
        {
            PendingViewRequest pending = new PendingViewRequest(request);
            extensionViewRequests.Enqueue(pending);
            try
            {
                // WaitAsync only stops this wait after two seconds or on cancellation. The pending
                // request stays in the queue, and its Completion task is not cancelled.
                return await pending.Completion.Task.WaitAsync(TimeSpan.FromSeconds(2L), ct);
            }
            catch (TimeoutException)
            {
                // The failure result is set only if this side wins the claim.
                if (pending.TryClaim())
                {
                    pending.Completion.TrySetResult(new CapabilityResult(false, ExtensionJson.Empty, Localization.UiStrings.asF()));
                }

                // If the claim was lost, the consumer already owns the request, so this waits with
                // no time limit for the result it sets.
                return await pending.Completion.Task;
            }
            catch (OperationCanceledException)
            {
                // Marks the request cancelled only when the consumer has not claimed it yet. The
                // exception is rethrown either way.
                if (pending.TryClaim())
                {
                    pending.Completion.TrySetCanceled(ct);
                }

                throw;
            }
        }

        /// <summary>
        /// A null action closes the view at once. Otherwise the action's result and any exception
        /// are ignored, so the view closes whether the action succeeded or failed.
        /// </summary>
        private static async Task StartSettingsAction(ExtensionService service, string extension, Guid view, Task<ActionResult> action)
        {
            if (action != null)
            {
                try
                {
                    await action.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            await service.CloseManagementViewAsync(extension, view).ConfigureAwait(false);
        }

        /// <summary>
        /// The view to close is known only after the snapshot read finishes. If the read faults,
        /// the action is never awaited here and no view is closed. Every exception, including one
        /// from closing, is swallowed.
        /// </summary>
        private static async Task StartSettingsRefresh(ExtensionService service, string extension, Task<ManagementPageSnapshot> read, Task<ActionResult> action)
        {
            try
            {
                ManagementPageSnapshot managementPageSnapshot = await read.ConfigureAwait(false);
                await StartSettingsAction(service, extension, managementPageSnapshot.Context.ViewId, action).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private async Task RestoreConfigurationAsync(string revision)
        {
            HubProject backupProject = null;
            string backupToken = null;
            try
            {
                // Waits until the current revision is persisted before restoring. An IOException
                // is logged and the restore still goes ahead.
                if (persistence != null)
                {
                    try
                    {
                        await persistence.WaitForRevision(persistence.CurrentRevision);
                    }
                    catch (IOException ex)
                    {
                        log(ex.ToString());
                    }
                }

                // Snapshot of the project before the awaited restore. It is compared afterwards to
                // detect edits made while the restore ran.
                string expectedToken = SerializeProject();
                HubProject result = await configurationStorage.RestoreProjectAsync(config, revision, expectedToken);
                // If the controller was disposed during the await, the method ends with no load,
                // no notice and no rollback.
                if (disposed)
                {
                    return;
                }

                // The project changed during the restore. Throwing sends control to the failure
                // notice, and because backupProject is still null, nothing is rolled back.
                if (SerializeProject() != expectedToken)
                {
                    throw new InvalidOperationException(Localization.UiStrings.vt());
                }

                // The backup is kept before loading. backupToken holds what LoadProject returns,
                // so the catch block can tell whether the loaded project has been edited since.
                backupProject = Project;
                backupToken = LoadProject(result);
                SaveProject();
                if (persistence != null)
                {
                    // Waits for the restored project's save to reach storage before re-reading
                    // configuration.
                    await persistence.WaitForRevision(persistence.CurrentRevision);
                }

                if (!disposed)
                {
                    BeginConfigurationRead();
                    ShowNotice(Localization.UiStrings.aTI());
                }
            }
            catch (Exception ex2)
            {
                // Rolls back only after a load has happened and while the project still matches
                // what was loaded, so later edits are not overwritten.
                if (!disposed && backupProject != null && SerializeProject() == backupToken)
                {
                    try
                    {
                        LoadProject(backupProject);
                        SaveProject();
                    }
                    catch (Exception ex3)
                    {
                        log(ex3.ToString());
                    }
                }

                // Cleared on every failure path, including ones that throw before any load.
                restoreBackupPending = false;
                log(ex2.ToString());
                if (!disposed)
                {
                    ShowNotice(Localization.UiStrings.vt());
                }
            }
        }

        /// <summary>
        /// An iterator, so the catalog snapshot and every check run only when the caller enumerates
        /// the result. Host actions are yielded first, then extension actions.
        /// </summary>
        private IEnumerable<EntryChoice> ResolveToolbarEntries(HostTarget owner)
        {
            HostCatalogSnapshot catalog = Launcher.HostCatalog.CreateSnapshot();
            foreach (HostActionDescriptor hostActionDescriptor in catalog.Actions)
            {
                // Host actions whose parameter schema has a non-empty array under this property
                // are left out.
                if (hostActionDescriptor.ParameterSchema.TryGetProperty(Localization.UiStrings.BAk(), out JsonElement jsonElement) && jsonElement.GetArrayLength() > 0)
                {
                    continue;
                }

                HostTarget hubTargetRef;
                // The target is picked in this order: the owner itself if its kind is supported,
                // then a fixed target whose kind and id are the same string, then the frame window
                // bound to Active.Id. If none applies, the action is skipped.
                if (hostActionDescriptor.TargetKinds.Contains(owner.Kind))
                {
                    hubTargetRef = owner;
                }
                else if (hostActionDescriptor.TargetKinds.Contains(Localization.UiStrings.se()))
                {
                    string kind = Localization.UiStrings.se();
                    string id = Localization.UiStrings.se();
                    Guid? profileId = null;
                    hubTargetRef = new HostTarget(kind, id, profileId);
                }
                else if (hostActionDescriptor.TargetKinds.Contains(Localization.UiStrings.FrameWindow()))
                {
                    hubTargetRef = new HostTarget(Localization.UiStrings.FrameWindow(), Localization.UiStrings.FrameWindow(), Active.Id);
                }
                else
                {
                    hubTargetRef = null;
                }

                // An action is also dropped when GetActionState reports it unavailable for the
                // chosen target.
                if (hubTargetRef == null || !GetActionState(hostActionDescriptor.Id, hubTargetRef, null, false).Available)
                {
                    continue;
                }

                // The title is looked up from a key formed by a prefix plus the action id.
                string title = Launcher.LocalizationManager.Lookup(Localization.UiStrings.sV() + hostActionDescriptor.Id);
                string commandId = Localization.UiStrings.BAL();
                string commandTarget = hostActionDescriptor.Id;
                string presentation = Localization.UiStrings.LM();
                HostTarget target = hubTargetRef;
                IconReference icon = hostActionDescriptor.Icon;
                JsonElement? jsonElement2Nullable = null;
                yield return new EntryChoice(title, new ToolbarEntry(commandId, commandTarget, presentation, target, jsonElement2Nullable, icon, null, false));
            }

            // Second pass: only live extensions that pass IsLiveStateActive contribute entries.
            foreach (ExtensionLive extensionLive in extensionSnapshot.Live.Where(DelegateCache.Instance.IsLiveStateActive))
            {
                LiveExtensionContext liveContext = new LiveExtensionContext();
                liveContext.live = extensionLive;
                foreach (ActionContribution action in liveContext.live.Package.Manifest.Contributes.Actions)
                {
                    ActionFilterContext actionContext = new ActionFilterContext();
                    actionContext.Owner = liveContext;
                    actionContext.action = action;
                    ExtensionLive live = liveContext.live;
                    if (!FeatureEnabled(live, Localization.UiStrings.PZ(), action.Id))
                    {
                        continue;
                    }

                    // Validating the action against empty JSON keeps only actions that can run
                    // with no arguments. InvalidDataException means the action is skipped.
                    try
                    {
                        live.Package.ValidateArguments(action.Id, ExtensionJson.Empty);
                    }
                    catch (InvalidDataException)
                    {
                        continue;
                    }

                    string extensionName = live.Package.Text(live.Package.Manifest.NameKey, ExtensionLanguage);
                    string extensionLabel = extensionName + Localization.UiStrings.ib() + live.Package.Text(action.LabelKey, ExtensionLanguage);
                    // The command target joins the manifest id and the action id with a separator,
                    // so actions with the same id in different extensions stay distinct.
                    string commandTarget = live.Package.Manifest.Id + Localization.UiStrings.Bv() + action.Id;
                    // Actions aimed at the extension itself yield at most one entry. The continue
                    // keeps them out of the per-instance loop below.
                    if (action.Target == Localization.UiStrings.jQ())
                    {
                        if (CanInvokeAction(live, action.Id, null))
                        {
                            HostTarget menuTarget = new HostTarget(Localization.UiStrings.jQ(), live.Package.Manifest.Id, null);
                            yield return new EntryChoice(extensionLabel, new ToolbarEntry(Localization.UiStrings.BAL(), commandTarget, Localization.UiStrings.LM(), menuTarget, null, null, null, false));
                        }

                        continue;
                    }

                    // One entry is yielded per instance that matches the action and that
                    // CanInvokeAction accepts for that instance id.
                    foreach (ExtensionInstance instance in extensionSnapshot.Management.Instances.Where(actionContext.MatchesActionInstance))
                    {
                        if (!CanInvokeAction(live, action.Id, instance.Id))
                        {
                            continue;
                        }

                        // The instance name is appended only when it differs (ordinal comparison)
                        // from the extension name. With extension "Notes", an instance named
                        // "Notes" keeps the plain label, while an instance named "Work" gets the
                        // label, the separator and "Work".
                        string presentation2 = !string.Equals(instance.Name, extensionName, StringComparison.Ordinal) ? extensionLabel + Localization.UiStrings.ib() + instance.Name : extensionLabel;
                        HostTarget instanceTarget = new HostTarget(Localization.UiStrings.aAF(), FormatGuid(instance.Id, Localization.UiStrings.VU()), null);
                        yield return new EntryChoice(presentation2, new ToolbarEntry(Localization.UiStrings.BAL(), commandTarget, Localization.UiStrings.LM(), instanceTarget, null, null, null, false));
                    }
                }
            }
        }

        /// <summary>
        /// Field-only structs with no methods. Each groups values that belong together under one
        /// name.
        /// </summary>
        private struct LiveExtensionHolder
        {
            public ExtensionLive live;
        }

        private struct PanelLayoutState
        {
            public int Width2;
            public int Height2;
            /// <summary>
            /// Four integer limits in a single tuple. Their meaning is not given by the field
            /// names.
            /// </summary>
            public (int, int, int, int) limits;
            public WidgetLayoutSize defaults;
            public float unit;
            public PanelResizeConstraints constraints;
            public HubController Owner;
            public string key;
            public int blocked;
        }

        private struct BoundsHolder
        {
            public System.Windows.Rect box;
        }

        private struct DrawingContextHolder
        {
            public System.Windows.Media.DrawingContext Drawing;
        }

        private struct HostLinkFirst
        {
            public HubController Host;
        }

        private struct HostLinkSecond
        {
            public HubController Host;
        }

        private struct CheckContext
        {
            public List<string> checks;
            public string directory;
        }

        private struct HierarchyNode
        {
            public Matrix4x4 origin;
            public HubController Host;
            public string child;
            public string grandchild;
            public string root;
        }

        private struct PoseHold
        {
            public Matrix4x4 pose;
            public ControllerState held;
            public bool vertical;
        }

        private struct BodyHolder
        {
            public global::Widgets.StackPanel2 Value2;
        }

        private struct ViewportSpec
        {
            public int width;
        }

        private struct OutlineHolder
        {
            public bool outline;
        }

        private struct FractionHolder
        {
            public double fraction;
        }

        private struct LookAtHolder
        {
            public Matrix4x4 lookAt;
        }

        private struct HarnessScope
        {
            public HubController Owner;
        }

        private struct HarnessState
        {
            public HubController Owner;
            public ControllerState neutral;
        }

        private struct GrabStickContext
        {
            public GrabStickAction action;
            public int primary;
        }

        private struct HitTestContext
        {
            public HubController Owner;
            public bool synthetic;
            public Func<ControllerState, PointerHit?> hitTest;
        }

        private struct ChangeSet
        {
            public Dictionary<string, JsonElement> changes;
        }

        /// <summary>
        /// The raw pixel bytes are kept with their stride, which is the byte length of one row as
        /// used for BitmapSource pixel copies, so that rows can be located inside the pixels array.
        /// </summary>
        private struct ImageFrame
        {
            public System.Windows.Media.Imaging.BitmapSource image;
            public byte[] pixels;
            public int stride;
        }

        private struct LayoutShift
        {
            public double Offset2;
        }
    }
}
