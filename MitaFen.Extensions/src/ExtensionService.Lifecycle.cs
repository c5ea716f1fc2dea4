/*
 * Runs the lifecycle of installed extensions: it starts and faults their workers, keeps their
 * attached views in step with the desired set, imports and enables packages, and creates, copies
 * and deletes their instances. Every public operation goes through Locked, which waits for
 * initialization, holds a single gate and afterwards signals structure changes and publishes once
 * if anything marked the service dirty. Starting a managed entry creates an ExtensionProcess,
 * restores each stored instance into it and then creates any pending default widgets. Instance
 * creation writes the state first, then commits the registry, then restores the instance, and
 * undoes both if the restore fails. The entries map, the repository registry and the desired view
 * list are shared by all of these paths.
 */
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>
    /// Only an entry that SetDormant leaves in "dormant" is started; any other state returns after
    /// the structure notice. Content-only runtimes skip the worker entirely and go straight to
    /// "ready". If the worker fails to start or restore, the process reference is cleared and
    /// disposed before the exception propagates, so the entry never points at a dead worker.
    /// </summary>
    private async Task Start(Entry entry, CancellationToken cancellationToken)
    {
        SetDormant(entry);
        StructureChanged();
        if (entry.State != "dormant") return;
        entry.State = "starting";
        if (entry.Package.Manifest.Runtime.Kind == "managed")
        {
            // The count covers entries whose Process is already set, and this entry's process is
            // assigned only below. So eight running workers block a ninth.
            if (entries.Values.Count(v => v.Process is not null) >= 8)
                throw new InvalidOperationException("活动代码扩展已达到上限。");
            var process = new ExtensionProcess(entry.Package, entry.Installed, repository, Dirty, false,
                (request, token) => HostRequest(entry, request, token));
            entry.Process = process;
            try
            {
                await process.StartAsync(hostPath, cancellationToken);
                // Every registered instance of this extension is restored right after start-up, so
                // the worker holds its state before any view is attached to it.
                foreach (var instance in repository.Registry.Instances.Where(i => i.ExtensionId == entry.Installed.Id))
                    await Restore(entry, instance, cancellationToken);
            }
            catch
            {
                entry.Process = null;
                await process.DisposeAsync();
                throw;
            }
        }
        entry.State = "ready";
        // Default widgets are created only after the state is "ready", so CreateInstance can ask
        // the running worker for their seed data.
        await EnsureDefaultWidgets(entry, cancellationToken);
        StructureChanged();
    }

    /// <summary>
    /// Reads the instance's stored state at the manifest's DataVersion and sends it with the name
    /// as "instance.restore". Callers must make sure a Process exists, because this dereferences it
    /// unconditionally.
    /// </summary>
    private Task Restore(Entry entry, ExtensionInstance instance, CancellationToken cancellationToken) =>
        entry.Process!.CallAsync<InstanceContext>("instance.restore",
            new InstanceContext(instance.Id, instance.TypeId, repository.ReadState(entry.Installed, instance.Id,
                entry.Package.Manifest.DataVersion))
            {
                Name = instance.Name
            }, cancellationToken);

    /// <summary>
    /// Tears the entry down in a fixed order. It interrupts pending operations, drops subscriptions
    /// and view states, marks the entry failed and detaches the process before StructureChanged and
    /// Publish, so the published snapshot already shows no worker. Disposal of the files and the
    /// worker comes last.
    /// </summary>
    private async Task Fault(Entry entry, Exception error)
    {
        entry.Operations.Interrupt();
        entry.Subscriptions.Clear();
        entry.ViewStates.Clear();
        entry.State = "failed";
        // The worker's own failure reason wins. If there is none, a cancellation is reported as a
        // timeout whose outcome is unknown, and any other error reports its message.
        entry.Error = entry.Process?.FailureReason ??
            (error is OperationCanceledException ? "扩展响应超时，已停止。操作结果可能未知。" : error.Message);
        DiagnosticLog?.Invoke($"扩展故障 [{entry.Installed.Id}]: {entry.Error}");
        var process = entry.Process;
        entry.Process = null;
        entry.ContentContexts.Clear();
        entry.Management.Clear();
        StructureChanged();
        Publish();
        await entry.Files.CloseAsync();
        if (process is not null) await process.DisposeAsync();
    }

    /// <summary>
    /// Reconciles the views this extension should show with those currently attached. Running
    /// workers own their contexts; without a worker they live in ContentContexts, keyed by ViewKey.
    /// Stale views are removed first, then each wanted view is attached, updated or left alone.
    /// </summary>
    private async Task ApplyViews(Entry entry, CancellationToken cancellationToken)
    {
        // Keeps only requests whose instance belongs to this extension and whose contribution is
        // enabled, capped at the first 16 in desired order.
        var requests = Volatile.Read(ref desired).Where(v => repository.Registry.Instances.Any(i =>
                i.Id == v.InstanceId && i.ExtensionId == entry.Installed.Id) &&
            ContributionEnabled(entry, v.Kind, v.ContributionId)).Take(16).ToArray();
        var contexts = entry.Process?.Contexts ?? entry.ContentContexts.Values.ToArray();
        // A context is stale when no request matches its instance, kind and contribution id; it is
        // detached from the worker or dropped from ContentContexts, and its host state is
        // discarded.
        foreach (var old in contexts.Where(old => !requests.Any(v => v.InstanceId == old.InstanceId &&
            v.Kind == old.Kind && v.ContributionId == old.ContributionId)))
        {
            if (entry.Process is not null)
                await entry.Process.DetachAsync(old.ViewId, cancellationToken);
            else entry.ContentContexts.Remove(ViewKey(old.InstanceId, old.Kind, old.ContributionId));
            entry.ViewStates.TryRemove(old.ViewId, out _); Dirty();
        }
        foreach (var request in requests)
        {
            var instance = repository.Registry.Instances.Single(i => i.Id == request.InstanceId);
            // A widget request must name a widget whose business type equals the instance's type.
            // A wrist request must name a wrist page for that type, and "wrist-summary" also needs
            // the page to declare a SummaryView. Any other kind is never known and gets skipped.
            var known = request.Kind == "widget"
                ? entry.Package.Manifest.Contributes.Widgets.Any(w =>
                    w.Id == request.ContributionId && entry.Package.BusinessType(w) == instance.TypeId)
                : request.Kind is "wrist" or "wrist-summary" &&
                  entry.Package.Manifest.Contributes.WristPages.Any(p => p.Id == request.ContributionId &&
                    p.InstanceTypeId == instance.TypeId &&
                    (request.Kind != "wrist-summary" || p.SummaryView is not null));
            if (!known) continue;
            var old = contexts.SingleOrDefault(c => c.InstanceId == request.InstanceId && c.Kind == request.Kind &&
                c.ContributionId == request.ContributionId);
            // An existing view keeps its ViewId and revision; a new one gets a fresh id and
            // revision 1. With no worker, Activation is Guid.Empty. Window is passed through only
            // when the manifest requires "view.window-context".
            var next = new ViewContext(old?.ViewId ?? Guid.NewGuid(), entry.Process?.Activation ?? Guid.Empty, request.Kind,
                request.ContributionId, request.InstanceId, request.WorkspaceId, old?.ContextRevision ?? 1, request.Width,
                request.Height, request.Visible, request.Language, request.FontScale, request.ThemeVersion, request.SubpageId)
            {
                Window = entry.Package.Manifest.RequiredFeatures.Contains("view.window-context")
                    ? request.Window : null
            };
            var state = StateFor(entry, request.HostState);
            // A change in host state counts only for manifests requiring "host.context" and only
            // for views that already exist. New views are attached anyway.
            var stateChanged = entry.Package.Manifest.RequiredFeatures.Contains("host.context") &&
                old is not null && entry.ViewStates.GetValueOrDefault(old.ViewId) != state;
            // Because next was built with old's revision, value equality means nothing changed.
            // Otherwise the revision is bumped, for example 3 becomes 4 after a resize.
            if (next == old && !stateChanged) continue;
            if (old is not null) next = next with { ContextRevision = old.ContextRevision + 1 };
            if (state is null) entry.ViewStates.TryRemove(next.ViewId, out _);
            else entry.ViewStates[next.ViewId] = state;
            if (entry.Process is null) entry.ContentContexts[ViewKey(request.InstanceId, request.Kind,
                request.ContributionId)] = next;
            else if (old is null) await entry.Process.AttachAsync(next, cancellationToken);
            else await entry.Process.ContextAsync(next, cancellationToken);
            Dirty();
        }
    }

    /// <summary>
    /// Builds a key such as "&lt;guid with hyphens&gt;/widget/clock"; the Guid uses the "D" format
    /// so keys compare consistently.
    /// </summary>
    private static string ViewKey(Guid instance, string kind, string id) => $"{instance:D}/{kind}/{id}";

    /// <summary>
    /// Waits for initialization, rethrows any stored service error, refuses work once stopping is
    /// cancelled, then runs the action under the gate. The finally blocks run even when the action
    /// throws. StructureChanged runs unless structure is false, and the dirty flag is swapped to 0
    /// so Publish happens once per locked call. The gate is released even if those notifications
    /// throw.
    /// </summary>
    private async Task Locked(Func<CancellationToken, Task> action, CancellationToken cancellationToken = default,
        bool structure = true)
    {
        await initialized.Task.WaitAsync(cancellationToken);
        if (serviceError.Length > 0) throw new InvalidOperationException(serviceError);
        stopping.Token.ThrowIfCancellationRequested();
        await gate.WaitAsync(cancellationToken);
        try { await action(cancellationToken); }
        finally
        {
            try
            {
                if (structure) StructureChanged();
                if (Interlocked.Exchange(ref dirty, 0) != 0) Publish();
            }
            finally { gate.Release(); }
        }
    }

    private string StageToLocalDirectory(string sourcePath, bool replaceSource)
    {
        // The path is returned untouched when there is no local directory or the source is already
        // owned locally or bundled.
        if (string.IsNullOrWhiteSpace(localDirectory) || OwnsLocalPath(sourcePath) || IsBundledPath(sourcePath)) return sourcePath;
        var full = Path.GetFullPath(sourcePath);
        var staging = Path.Combine(repository.Root, "staging", Guid.NewGuid().ToString("N"));
        ExtensionPackage validated;
        // The package is validated before anything is copied. A folder is loaded in place; an
        // archive is extracted into a throwaway folder under the repository root, which the
        // finally block deletes whether loading succeeded or not.
        try
        {
            if (Directory.Exists(full)) validated = ExtensionPackage.Load(full);
            else
            {
                Directory.CreateDirectory(staging);
                ExtensionPackage.Extract(full, staging);
                validated = ExtensionPackage.Load(staging);
            }
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                ExtensionPackage.Files(staging);
                Directory.Delete(staging, recursive: true);
            }
        }
        var existing = repository.Registry.Packages.SingleOrDefault(p => p.Id == validated.Manifest.Id);
        // A live package with the same id but a different source key is rejected unless
        // replaceSource is set; removed packages do not block.
        if (existing is not null && !existing.Removed && !replaceSource &&
            !existing.SourceKey.Equals(full, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("相同 ID 来自不同来源。请先明确选择替换来源。");
        Directory.CreateDirectory(localDirectory);
        string destination;
        if (Directory.Exists(full))
        {
            var folder = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // GetFileName yields an empty string for a root such as "D:\", so the manifest id is
            // used as the folder name instead.
            if (string.IsNullOrWhiteSpace(folder)) folder = validated.Manifest.Id;
            destination = Path.Combine(localDirectory, folder);
            if (!full.Equals(destination, StringComparison.OrdinalIgnoreCase))
            {
                // An existing destination folder is deleted first, so files left from an older
                // copy do not survive. Files are then copied one by one through Resolve.
                if (Directory.Exists(destination)) DeletePhysicalSource(destination);
                foreach (var relative in ExtensionPackage.Files(full))
                {
                    var target = ExtensionPackage.Resolve(destination, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(ExtensionPackage.Resolve(full, relative), target, true);
                }
            }
        }
        else
        {
            var file = Path.GetFileName(full);
            // Archives are stored under the ".vrdhmod.zip" suffix, so "clock.zip" becomes
            // "clock.vrdhmod.zip". No copy is made when the source already is the destination.
            if (!file.EndsWith(".vrdhmod.zip", StringComparison.OrdinalIgnoreCase))
                file = Path.GetFileNameWithoutExtension(file) + ".vrdhmod.zip";
            destination = Path.Combine(localDirectory, file);
            if (!full.Equals(destination, StringComparison.OrdinalIgnoreCase)) File.Copy(full, destination, true);
        }
        // When the package previously came from another locally owned path, that old copy and its
        // source state are removed, so only the new destination remains.
        if (existing is not null && !existing.SourceKey.Equals(destination, StringComparison.OrdinalIgnoreCase) &&
            OwnsLocalPath(existing.SourceKey))
        {
            DeletePhysicalSource(existing.SourceKey);
            ClearSourceState(existing.SourceKey);
        }
        return destination;
    }

    public Task ImportAsync(string path, CancellationToken ct = default, bool replaceSource = false,
        bool archiveToLocal = false) => Locked(async token =>
    {
        // The path is normalised before import. A manifest.json file becomes its folder, and a
        // folder without a manifest but with exactly one child folder holding one becomes that
        // child, for example "mods\clock" to "mods\clock\clock-1.0".
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("请选择有效的 MOD 路径。");
        var resolved = Path.GetFullPath(path.Trim());
        if (File.Exists(resolved) && Path.GetFileName(resolved).Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
            resolved = Path.GetDirectoryName(resolved)!;
        if (Directory.Exists(resolved) && !File.Exists(Path.Combine(resolved, "manifest.json")))
        {
            var children = Directory.GetDirectories(resolved).Where(d => File.Exists(Path.Combine(d, "manifest.json"))).ToArray();
            if (children.Length == 1) resolved = children[0];
        }
        if (archiveToLocal) resolved = StageToLocalDirectory(resolved, replaceSource);
        await ImportPackage(resolved, replaceSource, token);
        // After an archived import, the package recorded under the staged path gets its source
        // state cleared, and a pending candidate is applied at once. An InvalidOperationException
        // from the update is swallowed, so the import itself still succeeds.
        if (archiveToLocal)
        {
            var candidate = repository.Registry.Packages.SingleOrDefault(p => p.SourceKey.Equals(resolved, StringComparison.OrdinalIgnoreCase));
            if (candidate is not null)
            {
                ClearSourceState(resolved);
                if (candidate.CandidatePath is not null)
                    try { await UpdateAsync(candidate.Id, token, true); }
                    catch (InvalidOperationException) { }
            }
        }
    }, ct);

    /// <summary>
    /// Imports through the repository and looks the package up by the candidate's manifest id. A
    /// package without an entry has its active copy loaded and hash-checked. If that fails and the
    /// package is disabled with a candidate waiting, the candidate is promoted to active and
    /// committed. Otherwise the error is kept in loadErrors.
    /// </summary>
    private async Task ImportPackage(string path, bool replaceSource, CancellationToken token)
    {
        var candidate = await repository.ImportAsync(path, replaceSource, token);
        var installed = repository.Registry.Packages.Single(p => p.Id == candidate.Manifest.Id);
        if (!entries.ContainsKey(installed.Id))
        {
            try
            {
                var active = ExtensionPackage.Load(repository.PackagePath(installed));
                if (active.Hash != installed.PackageHash) throw new InvalidDataException("活动包内容与索引不一致。");
                entries[installed.Id] = new Entry(installed, active); loadErrors.Remove(installed.Id);
            }
            catch (Exception ex)
            {
                if (installed.CandidatePath is not null && !installed.Enabled)
                {
                    installed = installed with { PackagePath = installed.CandidatePath, PackageHash = candidate.Hash, CandidatePath = null };
                    await repository.CommitAsync(r => r with
                    {
                        Packages = r.Packages.Select(p => p.Id == installed.Id ? installed : p).ToArray()
                    }, token);
                    entries[installed.Id] = new Entry(installed, candidate); loadErrors.Remove(installed.Id);
                }
                else loadErrors[installed.Id] = $"活动包不可用，请先恢复原版本：{ex.Message}";
            }
        }
        else entries[installed.Id].Installed = installed;
        // Candidate is set only while the registry still lists a CandidatePath; after a promotion
        // it becomes null.
        if (entries.TryGetValue(installed.Id, out var entry))
            entry.Candidate = installed.CandidatePath is null ? null : candidate;
    }

    public Task SetEnabledAsync(string id, bool enabled, bool allowCode,
        CancellationToken ct = default) => Locked(async token =>
    {
        // Packages with no entry failed to load. They can only be disabled, and enabling reports
        // the stored load error.
        if (!entries.TryGetValue(id, out var entry))
        {
            var installed = repository.Registry.Packages.SingleOrDefault(p => p.Id == id) ??
                throw new InvalidOperationException("扩展不存在。");
            if (enabled) throw new InvalidOperationException(loadErrors.GetValueOrDefault(id, "扩展不可用。"));
            await repository.CommitAsync(r => r with { Packages = r.Packages.Select(p =>
                p.Id == id ? installed with { Enabled = false } : p).ToArray() }, token);
            return;
        }
        if (enabled && entry.Installed.Removed) throw new InvalidOperationException("请先重新导入已删除的 MOD。");
        // The process reference is cleared and the disabled state published before disposal, so no
        // caller reaches a worker that is shutting down.
        if (entry.Process is not null)
        {
            var old = entry.Process;
            entry.Process = null;
            entry.State = "disabled";
            Publish();
            await old.DisposeAsync();
        }
        entry.ContentContexts.Clear();
        entry.Management.Clear();
        var current = repository.Registry.Packages.Single(p => p.Id == id);
        // CodeAllowed is only ever turned on here, never revoked. InitializedWidgetTypes is reset
        // on a disabled-to-enabled switch, so default widgets are offered again on the next start.
        var next = current with
        {
            Enabled = enabled,
            CodeAllowed = current.CodeAllowed || allowCode,
            InitializedWidgetTypes = enabled && !current.Enabled ? [] : current.InitializedWidgetTypes
        };
        await repository.CommitAsync(r => r with { Packages = r.Packages.Select(p =>
            p.Id == id ? next : p).ToArray() }, token);
        entry.Installed = next; entry.State = "disabled"; entry.Error = "";
        if (enabled) { SetDormant(entry); RetryDirectorySource(next); }
    }, ct);

    public async Task<Guid> CreateInstanceAsync(string id, string type, string name,
        CancellationToken ct = default)
    {
        // The id is chosen outside the lock so it can be returned after Locked completes.
        var created = Guid.NewGuid();
        await Locked(async token =>
        {
            var entry = entries.GetValueOrDefault(id) ?? throw new InvalidOperationException("扩展不存在。");
            await Wake(entry, token);
            await CreateInstance(entry, created, type, name, token);
        }, ct);
        return created;
    }

    /// <summary>
    /// Checks the feature switch, a limit of 64 instances across all extensions, single-instance
    /// types and a 1–80 character name before asking the worker for seed data. Content-only entries
    /// start from empty data.
    /// </summary>
    private async Task CreateInstance(Entry entry, Guid created, string type, string name, CancellationToken token)
    {
        var id = entry.Installed.Id;
        var contribution = entry.Package.InstanceTypes.Single(w => w.Id == type);
        if (contribution.FeatureId is not null &&
            entry.Installed.DisabledFeatures.Contains(contribution.FeatureId))
            throw new InvalidOperationException("feature_disabled");
        if (repository.Registry.Instances.Length >= 64 || (!contribution.SupportsMultipleInstances &&
            repository.Registry.Instances.Any(i => i.ExtensionId == id && i.TypeId == type)))
            throw new InvalidOperationException("实例数量达到上限。");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new InvalidOperationException("名称需为 1–80 个字符。");
        var seed = entry.Process is null ? new InstanceSeed(ExtensionJson.Empty) : await entry.Process.CallAsync<InstanceSeed, CreateInstanceRequest>(
            "instance.create", new CreateInstanceRequest(created, type, name), token);
        // The serialised seed is capped at 512 * 1024 = 524288 bytes.
        if (JsonSerializer.SerializeToUtf8Bytes(seed.Data).Length > 512 * 1024)
            throw new InvalidDataException("初始数据过大。");
        var instance = new ExtensionInstance(created, id, type, name);
        await repository.WriteCandidateAsync(entry.Installed, created,
            new VersionedData(entry.Package.Manifest.DataVersion, 0, seed.Data), token);
        await repository.CommitAsync(r => r with { Instances = [.. r.Instances, instance] }, token);
        try
        {
            if (entry.Process is not null) await Restore(entry, instance, token);
        }
        catch
        {
            await repository.CommitAsync(r => r with { Instances = r.Instances.Where(i => i.Id != created).ToArray() }, CancellationToken.None);
            if (entry.Process is not null)
                try { await entry.Process.CallAsync<InstanceDeleted>("instance.deleted", new InstanceDeleted(created), CancellationToken.None); }
                catch (Exception ex) { await Fault(entry, ex); }
            await repository.DeleteInstanceStateAsync(id, created, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Instance types whose feature is not disabled and that back at least one enabled widget
    /// contribution.
    /// </summary>
    private IEnumerable<InstanceTypeContribution> DefaultWidgetTypes(Entry entry) => entry.Package.InstanceTypes.Where(t =>
        (t.FeatureId is null || !entry.Installed.DisabledFeatures.Contains(t.FeatureId)) &&
        entry.Package.Manifest.Contributes.Widgets.Any(w =>
        entry.Package.BusinessType(w) == t.Id && ContributionEnabled(entry, "widget", w.Id)));

    private bool PendingDefaultWidgets(Entry entry) => DefaultWidgetTypes(entry)
        .Any(t => !entry.Installed.InitializedWidgetTypes.Contains(t.Id));

    private async Task EnsureDefaultWidgets(Entry entry, CancellationToken ct)
    {
        // For each type not yet marked initialized, one instance is created only when none of that
        // type exists, named from the zh-CN title. The type is marked and committed one at a time,
        // so a later failure keeps earlier marks, and a widget the user deleted is not recreated.
        foreach (var type in DefaultWidgetTypes(entry).Where(t => !entry.Installed.InitializedWidgetTypes.Contains(t.Id)))
        {
            if (!repository.Registry.Instances.Any(i => i.ExtensionId == entry.Installed.Id && i.TypeId == type.Id))
                await CreateInstance(entry, Guid.NewGuid(), type.Id,
                    entry.Package.Text(type.TitleKey, "zh-CN"), ct);
            var next = entry.Installed with { InitializedWidgetTypes = [.. entry.Installed.InitializedWidgetTypes, type.Id] };
            await repository.CommitAsync(r => r with
            {
                Packages = r.Packages.Select(p => p.Id == entry.Installed.Id ? next : p).ToArray()
            }, ct);
            entry.Installed = next;
        }
    }

    public async Task<Guid> CopyInstanceAsync(Guid instanceId, string name,
        CancellationToken ct = default)
    {
        var created = Guid.NewGuid();
        await Locked(async token =>
        {
            var source = repository.Registry.Instances.SingleOrDefault(i => i.Id == instanceId) ??
                throw new InvalidOperationException("实例已不存在。");
            var entry = entries.GetValueOrDefault(source.ExtensionId) ?? throw new InvalidOperationException("扩展不存在。");
            await Wake(entry, token);
            if (entry.Package.InstanceTypes.Single(t => t.Id == source.TypeId).FeatureId is { } feature && entry.Installed.DisabledFeatures.Contains(feature))
                throw new InvalidOperationException("实例已禁用。");
            if (repository.Registry.Instances.Length >= 64) throw new InvalidOperationException("实例数量达到上限。");
            if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new InvalidOperationException("名称需为 1–80 个字符。");
            bool externalSeed = false;
            // Without a worker (a content-only extension) the source's state is copied as it is.
            InstanceSeed? seed = new(ExtensionJson.Empty);
            try
            {
                if (entry.Process is not null)
                    seed = await entry.Process.CallAsync<InstanceSeed?, DuplicateInstanceRequest>("instance.duplicate",
                        new DuplicateInstanceRequest(instanceId, created, name), token);
                if (seed is null)
                {
                    externalSeed = true;
                    seed = await entry.Process!.CallAsync<InstanceSeed, CreateInstanceRequest>("instance.create",
                        new CreateInstanceRequest(created, source.TypeId, name), token);
                }
            }
            catch (Exception error)
            {
                await Fault(entry, error);
                if (error is OperationCanceledException) throw;
                throw new InvalidOperationException("扩展无法复制此实例。", error);
            }
            // The size cap applies to the seed even when the source state is what gets written.
            if (seed is null || JsonSerializer.SerializeToUtf8Bytes(seed.Data).Length > 512 * 1024)
                throw new InvalidDataException("初始数据过大。");
            var state = repository.ReadState(entry.Installed, instanceId, entry.Package.Manifest.DataVersion);
            var copy = new ExtensionInstance(created, source.ExtensionId, source.TypeId, name);
            await repository.WriteCandidateAsync(entry.Installed, created,
                externalSeed ? new VersionedData(entry.Package.Manifest.DataVersion, 0, seed.Data) : state, token);
            await repository.CommitAsync(r => r with { Instances = [.. r.Instances, copy] }, token);
            // A failed restore removes the copy from the registry, tells the worker it was
            // deleted, faulting the entry if that call fails, and deletes the copied state before
            // reporting the failure.
            try { if (entry.Process is not null) await Restore(entry, copy, token); }
            catch (Exception ex)
            {
                await repository.CommitAsync(r => r with { Instances = r.Instances.Where(i => i.Id != created).ToArray() }, CancellationToken.None);
                try { await entry.Process!.CallAsync<InstanceDeleted>("instance.deleted", new InstanceDeleted(created), CancellationToken.None); }
                catch (Exception cleanup) { await Fault(entry, cleanup); }
                await repository.DeleteInstanceStateAsync(source.ExtensionId, created);
                throw new InvalidOperationException("扩展无法导入实例数据。", ex);
            }
        }, ct);
        return created;
    }

    public Task DeleteInstanceAsync(Guid id, CancellationToken ct = default) => Locked(async token =>
    {
        var instance = repository.Registry.Instances.SingleOrDefault(i => i.Id == id) ?? throw new InvalidOperationException("实例不存在。");
        if (!entries.TryGetValue(instance.ExtensionId, out var entry)) throw new InvalidOperationException("扩展不存在。");
        // The extension is woken first, presumably so that StopInstance can reach its worker while
        // removing the instance.
        await Wake(entry, token);
        await StopInstance(id, token);
    }, ct);
}
