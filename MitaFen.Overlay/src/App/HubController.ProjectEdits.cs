/*
 * Serializes extension-driven edits to the hub's preset project behind one gate,
 * `extensionProjectEdits`. Each edit either goes to a live runtime owner or is applied to a
 * freshly loaded project. The resulting JSON is then persisted, and the method waits for that
 * revision before answering. `InvokeCapabilityAsync` answers the two read capabilities directly
 * and routes the write capabilities. `ApplyMailboxCommandAsync` does the same for widget changes
 * arriving over the pipe, reporting through the pending request rather than throwing. Because both
 * methods hold the gate, one edit's load, change and persist finish before another starts.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed partial class HubController : IDisposable
{
    public async Task<CapabilityResult> InvokeCapabilityAsync(
        CapabilityRequest request,
        CancellationToken ct,
        bool presentation,
        string? caller)
    {
        // Taken before loading so that concurrent requests cannot each load the same project and
        // overwrite each other's saves. The token only cancels this wait, and the release happens
        // in `finally`.
        await extensionProjectEdits.WaitAsync(ct);
        try
        {
            var project = await LoadPresetProjectAsync();
            // An active id that matches no workspace falls back to the first workspace. With an
            // empty workspace list this indexing throws, and the gate is still released.
            if (project.Workspaces.All(workspace => workspace.Id != project.ActiveWorkspaceId))
                project.ActiveWorkspaceId = project.Workspaces[0].Id;
            // Captured before any change and passed to `BuildWorkspaceRecord` alongside the
            // persisted project.
            var beforeWorkspaceIds = project.Workspaces.Select(workspace => workspace.Id).ToArray();
            var beforeWindowIds = project.Workspaces.SelectMany(workspace => workspace.Windows).Select(window => window.Id).ToArray();

            // This is a read-only branch that returns without persisting anything.
            if (request.Capability == UiStrings.CaptureTargetsCapability())
            {
                var runtime = service.RuntimeOwner;
                if (runtime is null)
                    return new(false, ExtensionJson.Empty, UiStrings.UnsupportedCapabilityCode());
                var targets = runtime.GetCapabilityResult();
                return presentation
                    ? targets with { Data = PresentationHelper.WithPresentation(targets.Data, runtime.GetWorkspacePresentation()) }
                    : targets;
            }

            if (request.Capability == UiStrings.GetWorkspaceCapability())
            {
                var data = ExtensionJson.Value(new
                {
                    activeWorkspaceId = project.ActiveWorkspaceId,
                    caller = service.RuntimeOwner?.GetHostTargets(caller) ?? ExtensionJson.Value(Array.Empty<object>()),
                    // Each workspace with its windows, in the same shape as the host's workspace
                    // snapshot.
                    workspaces = project.Workspaces.Select(DelegateCache.WorkspaceSnapshotSelector ??= DelegateCache.Instance.ToWorkspaceSnapshot),
                    keyboardLayout = HostProviderSlots.Resolve(extensions.Snapshot.Providers, UiStrings.KeyboardLayoutSlot(), project.KeyboardLayout),
                    interfaceFontScale = project.InterfaceFontScale,
                    reduceMotion = HostProviderSlots.Resolve(extensions.Snapshot.Providers, UiStrings.ReduceMotionSlot(), project.ReduceMotion)
                });
                // The snapshot is round-tripped through a `JsonNode` so that each serialized
                // workspace entry can gain a presentation property.
                if (presentation)
                {
                    var workspace = JsonNode.Parse(data.GetRawText())!.AsObject();
                    foreach (var item in workspace[UiStrings.WorkspacesKey()]!.AsArray())
                    {
                        // Workspaces are matched by id. `Single` throws if an id occurs zero times
                        // or more than once.
                        var projectedWorkspace = project.Workspaces.Single(entry => entry.Id == item!["id"]!.GetValue<Guid>());
                        var runtime = service.RuntimeOwner;
                        // Only the active workspace, and only when a runtime exists, uses the
                        // runtime's live presentation. Other workspaces get one built from stored
                        // data. The state is Ready for the active workspace with no runtime and
                        // Inactive otherwise, and a hash is computed from the workspace.
                        var presentationSnapshot = projectedWorkspace.Id == project.ActiveWorkspaceId && runtime is not null
                            ? runtime.GetWorkspacePresentation()
                            : new HostWorkspacePresentation(
                                projectedWorkspace.Id == project.ActiveWorkspaceId
                                    ? UiStrings.OperationalStateReady()
                                    : UiStrings.OperationalStateInactive(),
                                HubProjectHelpers.ComputeWorkspaceStateHash(projectedWorkspace),
                                projectedWorkspace.StageWindowId,
                                projectedWorkspace.StageHeight,
                                project.DesktopTouchMode
                                    ? UiStrings.SurfaceInputDesktop()
                                    : UiStrings.SurfaceInputHardwareKeyboard(),
                                projectedWorkspace.Windows.Select(new PresentationBuilder { workspace = projectedWorkspace, ItemMatcher = new ItemWorkspaceState { item = item!, Project = new ProjectFilter { project = project } } }.BuildPresentation).ToArray());
                        item![UiStrings.PresentationKey()] = JsonSerializer.SerializeToNode(presentationSnapshot, ExtensionJson.Options);
                    }
                    data = ExtensionJson.Value(workspace);
                }
                return new(true, data, null);
            }

            string json;
            var owner = service.RuntimeOwner;
            if (owner is not null)
            {
                // With a runtime owner, that owner handles the request, and the JSON it returns is
                // what gets persisted. The loaded project is not edited here.
                json = owner.HandleCapabilityRequest(request);
            }
            else
            {
                if (request.Capability == UiStrings.ProjectSettingCapability())
                {
                    // With no runtime owner, changes are made directly on the project loaded
                    // above.
                    HubProjectHelpers.ApplyProjectSetting(project, request.Parameters);
                }
                else if (request.Capability == UiStrings.WorkspaceChangeCapability())
                {
                    // The general change is applied for every workspace change before the
                    // kind-specific step below.
                    HubProjectHelpers.ApplyWorkspaceChange(project, request.Parameters);
                    var parameters = request.Parameters;
                    var kind = parameters.GetProperty(UiStrings.KindKey()).GetString();
                    // The new workspace takes a preset name. Its stage mode comes from a provider
                    // slot, defaulting to false.
                    if (kind == UiStrings.WorkspaceDesktopKind())
                    {
                        project.Workspaces.Add(new Workspace
                        {
                            Name = WorkspacePresets.Name(parameters.GetProperty(UiStrings.NameKey()).GetString()),
                            StageMode = HostProviderSlots.Resolve(extensions.Snapshot.Providers, UiStrings.WorkspaceStageModeSlot(), false)
                        });
                    }
                    else if (kind == UiStrings.ActivateWorkspaceKind())
                    {
                        var id = parameters.GetProperty(UiStrings.WorkspaceIdKey()).GetGuid();
                        // An unknown id throws before anything is enqueued, so nothing is
                        // persisted. The exception reaches the caller after the gate is released.
                        var workspace = project.Workspaces.SingleOrDefault(entry => entry.Id == id) ?? throw new InvalidOperationException(UiStrings.InvalidWorkspace());
                        project.ActiveWorkspaceId = id;
                        WorkspaceWidgets.Restore(project, workspace);
                    }
                    else
                    {
                        // All remaining kinds require a workspace id and a content handle, and
                        // `GetProperty` throws if either is absent. A missing name falls back to
                        // the default text.
                        WorkspaceCommands.Apply(project, new WorkspaceCommand(
                            kind,
                            parameters.GetProperty(UiStrings.WorkspaceIdKey()).GetGuid(),
                            parameters.GetProperty(UiStrings.ContentHandleKey()).GetString(),
                            parameters.TryGetProperty(UiStrings.NameKey(), out var changeName) ? changeName.GetString() : UiStrings.DefaultText()));
                    }
                }
                else return new(false, ExtensionJson.Empty, UiStrings.UnsupportedCapabilityCode());
                json = JsonSerializer.Serialize(project);
            }

            // The enqueue returns a revision number, and awaiting that revision means a success
            // result is only returned once the save has completed.
            var revision = persistence.Enqueue(PresetConfigPath, json);
            await persistence.WaitForRevision(revision);
            // The record is built from the persisted JSON rather than from `project`, so both the
            // runtime-owner path and the local path report what was actually written.
            return new(true, HubProjectHelpers.BuildWorkspaceRecord(JsonSerializer.Deserialize<HubProject>(json)!, beforeWorkspaceIds, beforeWindowIds), null);
        }
        finally
        {
            extensionProjectEdits.Release();
        }
    }

    /// <summary>
    /// Copies the result data into a mutable object and sets the applied flag regardless of
    /// outcome. The persisted flag then follows whether `save` completes. On failure, the result
    /// turns unsuccessful with the persistence-failed code and the exception message, while the
    /// data still says applied is true.
    /// </summary>
    private static async Task<CapabilityResult> CommitResultAsync(CapabilityResult applied, Func<Task> save)
    {
        var data = JsonNode.Parse(applied.Data.GetRawText())!.AsObject();
        data[UiStrings.AppliedKey()] = true;
        try
        {
            await save();
            data[UiStrings.PersistedKey()] = true;
            return applied with { Data = ExtensionJson.Value(data) };
        }
        catch (Exception ex)
        {
            data[UiStrings.PersistedKey()] = false;
            return new(false, ExtensionJson.Value(data), UiStrings.PersistenceFailedCode())
            {
                Failure = new HostFailure(UiStrings.PersistenceFailedCode(), ex.Message)
            };
        }
    }

    public async Task ApplyMailboxCommandAsync(PipeServer.PendingRequest command)
    {
        // There is no cancellation token here, so this waits for the gate for as long as another
        // edit holds it.
        await extensionProjectEdits.WaitAsync();
        try
        {
            // Every failure, including deserialization, loading and persistence, is reported
            // through `Completion` instead of propagating. `TrySetResult` leaves an
            // already-completed request unchanged.
            try
            {
                var change = JsonSerializer.Deserialize<ContributionChange>(command.Request.Data, ExtensionJson.Options)!;
                var project = await LoadPresetProjectAsync();
                var runtime = service.RuntimeOwner;
                string json;
                if (runtime is not null)
                {
                    // The runtime applies the widget command itself and returns the JSON to
                    // persist.
                    json = runtime.ApplyWidgetCommand(change);
                }
                else
                {
                    // Without a runtime, the change is applied to the loaded project using the
                    // current extension snapshot.
                    HubProjectHelpers.ApplyExtensionEdit(project, extensions.Snapshot, change);
                    json = JsonSerializer.Serialize(project);
                }
                var revision = persistence.Enqueue(PresetConfigPath, json);
                await persistence.WaitForRevision(revision);
                // Success is signalled only after the enqueued revision has been written.
                command.Completion.TrySetResult(new OperationResult(true, UiStrings.DefaultText(), UiStrings.DefaultText(), null));
            }
            catch (Exception ex)
            {
                command.Completion.TrySetResult(new OperationResult(false, UiStrings.DefaultText(), ex.Message, null));
            }
        }
        finally
        {
            extensionProjectEdits.Release();
        }
    }
}
