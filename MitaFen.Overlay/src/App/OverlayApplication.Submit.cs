/*
 * Serves pipe requests that read or change the preset configuration, and also handles restart,
 * shutdown preparation and the extension catalog listing. The project handlers take the
 * extensionProjectEdits semaphore so that only one of them reads and writes the project at a time.
 * A live runtime owner's project takes precedence when one exists. Otherwise the code falls back
 * to the pending JSON in persistence.Latest, and then to the stored file. Writes go through
 * persistence.Enqueue, which returns a revision number. Handlers await that revision before
 * reporting success through command.Completion.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using MitaFen.UpdateCore;
using ShellController = MitaFen.Shell.HubController;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed partial class HubController : IDisposable
{
    private async Task SubmitConfigurationAsync(PipeServer.PendingRequest command)
    {
        // The semaphore is held from the first read to the enqueue and wait, and it is released in
        // the outer finally even when the reply fails.
        await extensionProjectEdits.WaitAsync();
        try
        {
            try
            {
                ActiveWorkspaceFilter projectHolder = new ActiveWorkspaceFilter();
                projectHolder.offline = null;
                // With no runtime, the project comes from pending JSON if there is any. Otherwise
                // it comes from a shared cached load task, which is started once and reused by
                // later calls.
                if (service.RuntimeOwner is null)
                {
                    string? latest = persistence.Latest;
                    if (latest is not null)
                    {
                        projectHolder.offline = JsonSerializer.Deserialize<HubProject>(latest);
                    }
                    else
                    {
                        presetProjectLoad ??= Task.Run(LoadStoredProject);
                        projectHolder.offline = await presetProjectLoad;
                    }
                }
                // This is checked after the await, because stopping may have been set while the
                // stored project was loading.
                if (stopping) throw new InvalidOperationException(UiStrings.ServiceStopping());
                ShellController? runtime = service.RuntimeOwner;
                if (runtime is null)
                {
                    // This re-reads persistence.Latest so that a value appearing during the await
                    // replaces the project loaded from storage.
                    string? latestJson = persistence.Latest;
                    if (latestJson is not null) projectHolder.offline = JsonSerializer.Deserialize<HubProject>(latestJson);
                }
                // If the active id matches no workspace, the first one becomes active. An empty
                // list makes Any false, so the index throws, and the outer catch turns that into a
                // failed result.
                if (runtime is null && projectHolder.offline is not null && !projectHolder.offline.Workspaces.Any(projectHolder.IsActiveWorkspace))
                {
                    projectHolder.offline.ActiveWorkspaceId = projectHolder.offline.Workspaces[0].Id;
                }
                // The value stays 0 when nothing is enqueued, so the wait before replying is
                // skipped.
                long revision = 0;
                if (command.Request.Kind == UiStrings.ApplyWorkspaceCommand())
                {
                    WorkspaceCommand workspaceCommand = JsonSerializer.Deserialize<WorkspaceCommand>(command.Request.Data) ?? throw new InvalidDataException();
                    string configuration;
                    // A live runtime applies the command itself and returns the configuration
                    // text. Offline, the command is applied to the in-memory copy: the active
                    // workspace is resolved, its widgets are restored, the command is applied and
                    // the project is serialized.
                    if (runtime is not null)
                    {
                        configuration = runtime.ApplyWorkspaceCommand(workspaceCommand);
                    }
                    else
                    {
                        projectHolder.offline ??= new HubProject();
                        Workspace workspace = projectHolder.offline.Workspaces.FirstOrDefault(projectHolder.IsActiveWorkspaceMatch) ?? projectHolder.offline.Workspaces[0];
                        projectHolder.offline.ActiveWorkspaceId = workspace.Id;
                        WorkspaceWidgets.Restore(projectHolder.offline, workspace);
                        WorkspaceCommands.Apply(projectHolder.offline, workspaceCommand);
                        configuration = JsonSerializer.Serialize(projectHolder.offline);
                    }
                    // Enqueue returns the revision of this write, which is awaited only after the
                    // presets are built.
                    revision = persistence.Enqueue(PresetConfigPath, configuration);
                }
                // RuntimeOwner is read again here, so the presets reflect whichever owner exists
                // now rather than the one captured earlier.
                Preset[] presets = service.RuntimeOwner?.ExportProject() ?? WorkspaceCommands.CreatePresets(projectHolder.offline);
                RecordPresets(presets);
                string serializedRuntimeProjects = JsonSerializer.Serialize(presets);
                // The success reply is sent only after persistence reports the write's revision.
                if (revision > 0) await persistence.WaitForRevision(revision).ConfigureAwait(false);
                command.Completion.TrySetResult(new OperationResult(true, serializedRuntimeProjects, UiStrings.Empty(), null));
            }
            catch (Exception exception)
            {
                // Deserialization, persistence and runtime errors all become a failed
                // OperationResult carrying the exception message.
                command.Completion.TrySetResult(new OperationResult(false, UiStrings.Empty(), exception.Message, null));
            }
        }
        finally
        {
            extensionProjectEdits.Release();
        }
    }

    /// <summary>
    /// Requests of kind cD or ce only report the current configuration hash, history, error and
    /// whether content exists, and ce also backs up a snapshot first. Any other kind restores a
    /// stored revision, guarded by a SHA-256 comparison with the hash the client sent.
    /// </summary>
    private async Task ApplyPresetAsync(PipeServer.PendingRequest command)
    {
        await extensionProjectEdits.WaitAsync();
        try
        {
            try
            {
                ConfigurationFileReader offlineHolder = new ConfigurationFileReader();
                offlineHolder.path = PresetConfigPath;
                // The source order is runtime serialization, then pending persistence JSON, then
                // the file on disk.
                string latestConfigJson = service.RuntimeOwner?.SerializeProject() ?? persistence.Latest ?? await Task.Run(offlineHolder.ReadFileText);
                string kind = command.Request.Kind;
                if (kind == UiStrings.cD() || kind == UiStrings.ce())
                {
                    // The backup is skipped when the configuration text is empty.
                    if (command.Request.Kind == UiStrings.ce() && latestConfigJson.Length > 0)
                    {
                        await configurationStorage.BackupSnapshotAsync(offlineHolder.path, latestConfigJson);
                    }
                    ConfigurationRevision[] revisions = await Task.Run(offlineHolder.ReadHistory);
                    command.Completion.TrySetResult(new OperationResult(
                        true,
                        JsonSerializer.Serialize(new PresetConfigurationReply(
                            Sha256Hex(latestConfigJson),
                            revisions,
                            service.ConfigurationError,
                            latestConfigJson.Length > 0
                        )),
                        UiStrings.Empty(),
                        null));
                    return;
                }
                ProjectRevisionRequest request3 = JsonSerializer.Deserialize<ProjectRevisionRequest>(command.Request.Data) ?? throw new InvalidDataException();
                // The client must have seen exactly this configuration. Any change since then
                // shows up as a hash mismatch and is rejected as a revision conflict.
                if (Sha256Hex(latestConfigJson) != request3.CurrentId)
                    throw new InvalidOperationException(LocalizationManager.Translate(UiStrings.RevisionConflictKey()));
                try
                {
                    // Pending writes are drained before restoring. An IOException here is only
                    // logged and does not stop the restore.
                    await persistence.WaitForRevision(persistence.CurrentRevision);
                }
                catch (IOException exception)
                {
                    LogDiagnostic(exception.ToString());
                }
                HubProject loadedProject = await configurationStorage.RestoreProjectAsync(offlineHolder.path, request3.Revision, latestConfigJson);
                if (stopping)
                    throw new InvalidOperationException(LocalizationManager.Translate(UiStrings.RevisionConflictKey()));
                // The hash is checked again because the configuration may have changed during the
                // awaits above. This read uses the OrEmpty variant of the file reader.
                string currentJson = service.RuntimeOwner?.SerializeProject() ?? persistence.Latest ?? await Task.Run(offlineHolder.ReadFileTextOrEmpty);
                if (Sha256Hex(currentJson) != request3.CurrentId)
                    throw new InvalidOperationException(LocalizationManager.Translate(UiStrings.RevisionConflictKey()));
                // This records whether a configuration error existed before loading, so the
                // service can be started once the restored project is saved.
                bool flag = service.ConfigurationError.Length > 0;
                ShellController? runtime2 = service.RuntimeOwner;
                // The previous project is kept so the runtime can be rolled back if saving fails.
                HubProject? previousProject = runtime2?.Project;
                string revisionText = runtime2 is not null
                    ? runtime2.LoadProject(loadedProject)
                    : JsonSerializer.Serialize(loadedProject);
                try
                {
                    long revision = persistence.Enqueue(offlineHolder.path, revisionText);
                    await persistence.WaitForRevision(revision);
                }
                catch
                {
                    // Rollback happens only if nothing has replaced the new state in the meantime.
                    // Offline, the old JSON is re-enqueued only while Latest still equals the new
                    // text. With a runtime, it reloads the previous project only if the same
                    // runtime still owns it and still serializes to the new text.
                    if (runtime2 is null && service.RuntimeOwner is null && persistence.Latest == revisionText)
                        persistence.Enqueue(offlineHolder.path, latestConfigJson);
                    else if (runtime2 is not null && runtime2 == service.RuntimeOwner && runtime2.SerializeProject() == revisionText)
                        persistence.Enqueue(offlineHolder.path, runtime2.LoadProject(previousProject));
                    throw;
                }
                // Later offline reads that fall back to the cached load now get the restored
                // project.
                presetProjectLoad = Task.FromResult(loadedProject);
                if (flag) service.Start();
                PublishState();
                command.Completion.TrySetResult(new OperationResult(true, UiStrings.Empty(), UiStrings.Empty(), null));
            }
            catch (Exception exception)
            {
                command.Completion.TrySetResult(new OperationResult(false, UiStrings.Empty(), exception.Message, null));
            }
        }
        finally
        {
            extensionProjectEdits.Release();
        }
    }

    /// <summary>
    /// Returns false when a restart or stop is already under way, and throws while an update is
    /// being prepared or awaiting commit. If the restart fails, the flag is cleared so another
    /// attempt can start. On success it stays set.
    /// </summary>
    private async Task<bool> BeginRestart()
    {
        if (restarting || stopping) return false;
        if (preparingUpdate || waitingForUpdateCommit)
            throw new InvalidOperationException();
        restarting = true;
        try
        {
            await RestartCoordinator.RestartAsync();
            return true;
        }
        catch
        {
            restarting = false;
            throw;
        }
    }

    /// <summary>
    /// Pauses the service and waits up to ten seconds for persistence and pendingWrites to finish.
    /// On success preparingUpdate stays true, which later blocks restarts. On any failure the flag
    /// is cleared and the service is restarted if it was enabled before.
    /// </summary>
    private async Task<ShutdownReply> PrepareShutdown()
    {
        if (preparingUpdate)
            return new ShutdownReply(false,
                UiStrings.UpdateInProgress());
        preparingUpdate = true;
        bool wasEnabled = service.Enabled;
        try
        {
            service.Pause();
            PublishState();
            long revision = persistence.CurrentRevision;
            // A revision of 0 means nothing has been enqueued, so only pendingWrites is awaited.
            // WaitAsync throws TimeoutException after ten seconds, and the catch below reports
            // that.
            Task writes = Task.WhenAll([revision > 0
                ? persistence.WaitForRevision(revision) : Task.CompletedTask,
                Task.WhenAll(pendingWrites.ToArray())])
                .WaitAsync(TimeSpan.FromSeconds(10));
            await writes;
            // A failed last write is treated as a shutdown failure even though all the waits
            // completed.
            if (persistence.Completed.Error.Length > 0)
                throw new InvalidOperationException(
                    persistence.Completed.Error
                );
            return new ShutdownReply(true, UiStrings.Empty());
        }
        catch (Exception exception)
        {
            preparingUpdate = false;
            if (wasEnabled) service.Start();
            PublishState();
            return new ShutdownReply(
                false,
                UiStrings.StopFailedPrefix() +
                    exception.Message);
        }
    }

    /// <summary>
    /// The reply is set before PostShutdown runs, so the client gets an answer first. PostShutdown
    /// runs only when preparation succeeded.
    /// </summary>
    private async Task ShutdownAsync(PipeServer.PendingRequest command)
    {
        ShutdownReply reply = await PrepareShutdown();
        command.Completion.TrySetResult(new OperationResult(
            reply.Ok, UiStrings.Empty(), reply.Error, null));
        if (reply.Ok) PostShutdown();
    }

    /// <summary>
    /// Does not take the edit semaphore. Empty or whitespace data falls back to the default
    /// language, and the language must be non-blank and at most 32 characters.
    /// </summary>
    private async Task LoadManagementAsync(
        PipeServer.PendingRequest command)
    {
        try
        {
            ExtensionListRequestHolder requestHolder = new ExtensionListRequestHolder();
            requestHolder.read = !string.IsNullOrWhiteSpace(command.Request.Data)
                ? JsonSerializer.Deserialize<CatalogRequestPayload>(
                    command.Request.Data,
                    ExtensionJson.Options
                ) ?? throw new InvalidDataException()
                : new CatalogRequestPayload(UiStrings.DefaultLanguage());
            if (string.IsNullOrWhiteSpace(requestHolder.read.Language) ||
                requestHolder.read.Language.Length > 32)
                throw new InvalidDataException(
                    UiStrings.RequestLanguageInvalid()
                );
            HubProject project = await LoadPresetProjectAsync();
            // The extension snapshot is captured into the holder once, before the workspaces are
            // projected through its Project method and the catalog is localized.
            requestHolder.snapshot = extensions.Snapshot;
            ExtensionWorkspace[] workspaces = project.Workspaces
                .Select(requestHolder.Project)
                .ToArray();
            command.Completion.TrySetResult(new OperationResult(
                true,
                JsonSerializer.Serialize(
                    new CatalogModel(ExtensionService.LocalizeManagement(
                        requestHolder.snapshot, requestHolder.read.Language), null)
                    { Workspaces = workspaces },
                    ExtensionJson.Options),
                UiStrings.Empty(),
                null));
        }
        catch (Exception exception)
        {
            command.Completion.TrySetResult(new OperationResult(false,
                UiStrings.Empty(), exception.Message, null));
        }
    }
}
