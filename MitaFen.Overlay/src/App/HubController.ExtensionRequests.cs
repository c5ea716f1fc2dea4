using System.IO;
using System.Text.Json;
using App.Host;
using Launcher;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed partial class HubController
{
    /// <summary>
    /// Takes the extension requests of the desktop window: the catalog, contribution changes,
    /// package and instance commands, management views and their surfaces. Each completes its
    /// request on its own, so true means the caller has nothing left to do. Any other kind gives
    /// false and goes on to the host's own commands.
    /// </summary>
    private bool TryHandleExtensionRequest(PipeServer.PendingRequest item)
    {
        string kind = item.Request.Kind;
        if (kind == UiStrings.Cd())
        {
            _ = LoadManagementAsync(item);
            return true;
        }
        if (kind == UiStrings.CE())
        {
            // A contribution change saves the project, so Dispose waits for it like other writes.
            pendingWrites.RemoveAll(static task => task.IsCompleted);
            pendingWrites.Add(ApplyMailboxCommandAsync(item));
            return true;
        }
        if (kind == UiStrings.gf() || kind == UiStrings.HR() || kind == UiStrings.gg() || kind == UiStrings.hh() || kind == UiStrings.atj() || kind == UiStrings.HG()
            || kind == UiStrings.aUg() || kind == UiStrings.HE() || kind == UiStrings.aUh() || kind == UiStrings.aUH() || kind == UiStrings.aUI())
        {
            ExtensionCommandRunner runner = new ExtensionCommandRunner();
            runner.kind = kind;
            runner.host = this;
            runner.request = JsonSerializer.Deserialize<ExtensionRequestPayload>(item.Request.Data, ExtensionJson.Options) ?? throw new InvalidDataException();
            RunInBackground(item, runner.ExecuteAsync);
            return true;
        }
        // A management page sends its view operations under its own prefix: open, update, close
        // and invoke, which the view handler knows by its kinds.
        string view = kind == UiStrings.Ce() + UiStrings.sd() ? UiStrings.gK()
            : kind == UiStrings.Ce() + UiStrings.aUE() ? UiStrings.gM()
            : kind == UiStrings.Ce() + UiStrings.kp() ? UiStrings.aVC()
            : kind == UiStrings.Ce() + UiStrings.aeJ() ? UiStrings.aVc()
            : kind;
        if (view == UiStrings.gK() || view == UiStrings.gM() || view == UiStrings.aVC() || view == UiStrings.aVc())
        {
            ManagementViewHandler handler = new ManagementViewHandler();
            handler.owner = new ExtensionCommandRunner();
            handler.owner.kind = view;
            handler.owner.host = this;
            handler.viewRequest = JsonSerializer.Deserialize<ViewRequest>(item.Request.Data, ExtensionJson.Options) ?? throw new InvalidDataException();
            RunInBackground(item, handler.ExecuteAsync);
            return true;
        }
        if (kind == UiStrings.Cb() || kind == UiStrings.Cc() || kind == UiStrings.SurfaceInputCommand())
        {
            SurfaceOperation operation = new SurfaceOperation();
            operation.host = this;
            operation.kind = kind;
            operation.request = JsonSerializer.Deserialize<HostSurfaceRequest>(item.Request.Data, ExtensionJson.Options) ?? throw new InvalidDataException();
            RunInBackground(item, operation.ExecuteAsync);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The desktop's connect request: the runtime restarts itself, and this copy shuts down once
    /// the replacement has been started. The reply is sent before shutdown begins.
    /// </summary>
    private async void RunCommandAsync(PipeServer.PendingRequest item)
    {
        try
        {
            bool restarted = await BeginRestart();
            item.Completion.TrySetResult(new OperationResult(restarted, UiStrings.Bx(), UiStrings.Bx(), State));
            if (restarted) PostShutdown();
        }
        catch (Exception failure)
        {
            item.Completion.TrySetResult(new OperationResult(false, UiStrings.Bx(), failure.Message, null));
        }
    }

    /// <summary>
    /// The tray's compatibility check: restarting re-evaluates the compatibility mode and the
    /// in-process extensions. A refused restart (already restarting or stopping) does nothing.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (await BeginRestart()) BeginShutdown();
    }

    /// <summary>
    /// True once startup has set the ready event, false when it is not set within 30 seconds.
    /// The wait runs on a pool thread so the dispatcher keeps running startup meanwhile.
    /// </summary>
    private Task<bool> WaitForReadyAsync() => Task.Run(() => ready.WaitOne(30000));

    /// <summary>
    /// Host interaction requests of one extension activation. Action states and settings are read
    /// from the runtime or the saved project; a command or settings write is applied and saved, and
    /// its result tells whether the save finished. Each setting and action is checked against the
    /// extension's grants, and an activation that is no longer live is granted nothing.
    /// </summary>
    private async Task<CapabilityResult> InvokeExtensionCapabilityAsync(string extension, Guid activation, CapabilityRequest request, CancellationToken ct)
    {
        ActivationState check = new ActivationState();
        check.extension = extension;
        check.activation = activation;
        check.host = this;
        ActivationRequestState owner = new ActivationRequestState();
        owner.capabilityCheck = check;
        owner.runtime = service.RuntimeOwner;
        try
        {
            if (request.Capability == "host.catalog")
                return new(true, ExtensionJson.Value(HostCatalog.CreateSnapshot()), null);
            if (request.Capability == "host.action-state")
            {
                if (owner.runtime is null) return new(false, ExtensionJson.Empty, UiStrings.UnsupportedCapabilityCode());
                ActionStateResolver resolver = new ActionStateResolver();
                resolver.query = ExtensionJson.Read<HostActionQuery>(request.Parameters);
                resolver.owner = owner;
                return new(true, ExtensionJson.Value(resolver.query.ActionIds.Select(resolver.Resolve).ToArray()), null);
            }
            if (request.Capability == "host.settings.read")
            {
                HostCatalogSnapshot catalog = HostCatalog.CreateSnapshot();
                ScopedSettingResolver settings = new ScopedSettingResolver();
                settings.query = ExtensionJson.Read<HostSettingsQuery>(request.Parameters);
                settings.granted = check.HasGrantedCapability;
                settings.scoped = catalog.Settings.Where(settings.TargetsKind).ToArray();
                // A key counts as granted when the extension holds its read permission.
                ValidateHostSettingsQuery(settings.query, catalog, key => !settings.IsDenied(settings.FindSetting(key)));
                var project = await LoadPresetProjectAsync();
                var live = service.RuntimeOwner;
                return new(true, ExtensionJson.Value(live is not null ? live.ReadSettings(settings.query, extension) : HostSettingsMapper.FilterSnapshot(HostSettingsMapper.CreateSnapshot(project, settings.query.Target, extensions.Snapshot.Providers), settings.query.Keys)), null);
            }
            if (request.Capability == "host.settings.write")
            {
                var write = ExtensionJson.Read<HostSettingsWrite>(request.Parameters);
                await extensionProjectEdits.WaitAsync(ct);
                try
                {
                    var project = await LoadPresetProjectAsync();
                    var runtime = service.RuntimeOwner;
                    var current = runtime?.ReadSettings(new(write.Target, null), extension) ?? HostSettingsMapper.CreateSnapshot(project, write.Target, extensions.Snapshot.Providers);
                    // The write must be based on the current settings, or a newer change would be
                    // overwritten.
                    if (current.Revision != write.ExpectedRevision)
                        return new(false, ExtensionJson.Empty, UiStrings.RevisionConflictKey());
                    // Catalog keys are the runtime's dimmer; the rest are saved in the project.
                    var dimmed = write.Changes.Where(DelegateCache.KnownSettingChangeFilter ??= DelegateCache.Instance.IsKnownSetting).ToArray();
                    var updated = dimmed.Length < write.Changes.Length ? HostSettingsMapper.ApplyWriteCopy(project, write with { Changes = write.Changes.Except(dimmed).ToArray() }) : project;
                    if (dimmed.Length > 0)
                    {
                        HostCatalog.Validation.Validate(write with { Changes = dimmed }, key => true);
                        if (dimmed.Select(change => current.Values.Single(value => value.Key == change.Key)).FirstOrDefault(value => !value.Writable) is { } refused)
                            return new(false, ExtensionJson.Empty, refused.Reason);
                        foreach (var change in dimmed)
                            runtime!.screenDimmer.SetDimAmount((float)change.Value.GetDouble());
                        if (updated == project)
                            return new(true, ExtensionJson.Value(runtime!.ReadSettings(new(write.Target, null), extension)), null);
                    }
                    string json = runtime is not null ? runtime.LoadProject(updated) : JsonSerializer.Serialize(updated);
                    RevisionLoader saved = new RevisionLoader();
                    saved.revision = persistence.Enqueue(PresetConfigPath, json);
                    saved.owner = owner;
                    var applied = new CapabilityResult(true, ExtensionJson.Value(runtime?.ReadSettings(new(write.Target, null), extension) ?? HostSettingsMapper.CreateSnapshot(updated, write.Target, extensions.Snapshot.Providers)), null);
                    return await CommitResultAsync(applied, saved.LoadAsync);
                }
                finally
                {
                    extensionProjectEdits.Release();
                }
            }
            if (request.Capability == "host.execute")
            {
                if (owner.runtime is null) return new(false, ExtensionJson.Empty, UiStrings.UnsupportedCapabilityCode());
                var command = ExtensionJson.Read<HostCommandRequest>(request.Parameters);
                var descriptor = HostCatalog.FindAction(command.ActionId);
                if (descriptor is not null && !check.HasGrantedCapability(descriptor.Permission))
                    return new(false, ExtensionJson.Empty, UiStrings.CB());
                var result = owner.runtime.ExecuteCommand(command, extension);
                // A command that changed nothing is not saved.
                return result.Available ? await CommitResultAsync(result, owner.SavePresetAsync) : result;
            }
            return new(false, ExtensionJson.Empty, UiStrings.UnsupportedCapabilityCode());
        }
        catch (Exception failure) when (failure is JsonException or InvalidDataException)
        {
            return new(false, ExtensionJson.Empty, failure.Message);
        }
        catch (UnauthorizedAccessException failure)
        {
            return new(false, ExtensionJson.Empty, failure.Message);
        }
    }
}
