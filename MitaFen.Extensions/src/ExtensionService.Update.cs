/*
 * Applies an extension's staged candidate package. It checks the candidate against existing
 * instances, code permission and required capabilities, then stops the running process. When the
 * data version changes, it migrates global and per-instance state through a temporary probe
 * process. It then commits the new registry record and starts the replacement. If a step after the
 * commit fails, the saved record is written back. Any failure puts the old entry back and restarts
 * it if it was enabled.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable
{
    /// <summary>更新后改这一个注册记录；失败则不生效。</summary>
    public async Task UpdateAsync(string id, CancellationToken token, bool retainViews = false)
    {
        var entry = entries[id];
        var saved = repository.Registry.Packages.Single(p => p.Id == id);
        if (saved.CandidatePath is null) throw new InvalidOperationException("没有候选更新。");
        var candidate = ExtensionPackage.Load(ExtensionPackage.Resolve(repository.Root, saved.CandidatePath));
        // Rejects a candidate with another id. Also rejects one that drops a type still used by
        // any registered instance of this extension.
        if (candidate.Manifest.Id != id || repository.Registry.Instances.Where(i => i.ExtensionId == id).Any(i => !candidate.InstanceTypes.Any(t => t.Id == i.TypeId)))
            throw new InvalidOperationException("更新删除了仍有内容使用的业务类型，已保留旧版本。");
        // && binds tighter than ||. This is true for every enabled extension, and also for a
        // disabled one whose managed candidate changes the data version and so needs the probe.
        bool changingCode = saved.Enabled || candidate.Manifest.Runtime.Kind == "managed" && candidate.Manifest.DataVersion != entry.Package.Manifest.DataVersion;
        if (changingCode && candidate.Manifest.Runtime.Kind == "managed" && !saved.CodeAllowed) throw new InvalidOperationException("更新需要重新允许代码执行。");
        if (changingCode && candidate.Manifest.Capabilities.Required.Any(c => !saved.GrantedCapabilities.Contains(c))) throw new InvalidOperationException("请先在此 MOD 的权限列表中允许更新所需的能力。");
        if (changingCode && candidate.Manifest.Runtime.Kind == "managed") { string? codeRule = CodeExecutionError(saved); if (codeRule is { Length: > 0 }) throw new InvalidOperationException(codeRule); }
        // Only with retainViews are the current leases kept for restoring onto whichever entry
        // ends up running; otherwise they are dropped.
        var management = retainViews ? [.. entry.Management.Values] : Array.Empty<ManagementLease>();
        if (!retainViews) entry.Management.Clear();
        // The process is detached and "stopping" is published before disposal, so nothing sees a
        // half-disposed process.
        if (entry.Process is not null) { var old = entry.Process; entry.Process = null; entry.State = "stopping"; Publish(); await old.DisposeAsync(); }
        // Rollback keeps the saved record with its own Rollback cleared, so the chain stays one
        // level deep. Grants are narrowed to what the candidate declares; e.g. granted {a,b} with
        // required {a} and optional {c} leaves {a}.
        var next = saved with { PackagePath = saved.CandidatePath, PackageHash = candidate.Hash, DataGeneration = Guid.NewGuid().ToString("N"), Rollback = saved with { Rollback = null }, CandidatePath = null, GrantedCapabilities = saved.GrantedCapabilities.Intersect(candidate.Manifest.Capabilities.Required.Concat(candidate.Manifest.Capabilities.Optional)).ToArray() };
        ExtensionProcess? probe = null;
        try
        {
            try
            {
                if (candidate.Manifest.DataVersion < entry.Package.Manifest.DataVersion) throw new InvalidOperationException("不能降级读取较新的数据。");
                if (candidate.Manifest.DataVersion != entry.Package.Manifest.DataVersion && candidate.Manifest.Runtime.Kind == "managed")
                {
                    // The probe is only created for a managed candidate whose data version
                    // differs, and only then can migration run.
                    probe = new ExtensionProcess(candidate, next, repository, static () => { }, deferStart: true);
                    await probe.StartAsync(hostPath, token);
                }
                // The leading null stands for global state, which is migrated before each instance
                // of this extension.
                foreach (var current in repository.Registry.Instances.Where(i => i.ExtensionId == id).Select(i => (Guid?)i.Id).Prepend(null))
                {
                    var data = repository.ReadState(entry.Installed, current, entry.Package.Manifest.DataVersion);
                    JsonElement state = data.Data;
                    if (data.DataVersion != candidate.Manifest.DataVersion)
                    {
                        // The stored data is at another version and there is no managed code to
                        // migrate it.
                        if (probe is null) throw new InvalidOperationException("内容包不能迁移业务数据。");
                        var result = await probe.CallAsync<MigrationResult, MigrationInput>("state.migrate",
                            new MigrationInput(current is null ? "global" : "instance", current, data.DataVersion, candidate.Manifest.DataVersion, state), token);
                        if (!result.Success) throw new InvalidOperationException(result.Error ?? "migration_failed");
                        state = result.Data;
                    }
                    // Migrated state is capped at 524288 bytes (512 KiB) of serialized JSON.
                    if (JsonSerializer.SerializeToUtf8Bytes(state).Length > 524288) throw new InvalidDataException("迁移数据过大。");
                    // The read revision is kept, and data is written as a candidate under next's
                    // new DataGeneration.
                    await repository.WriteCandidateAsync(next, current, new VersionedData(candidate.Manifest.DataVersion, data.Revision, state), token);
                }
                // Setting probe to null stops the finally block from disposing it a second time.
                if (probe is not null) { await probe.DisposeAsync(); probe = null; }
                await repository.CommitAsync(r => r with { Packages = [.. r.Packages.Where(p => p.Id != id), next] }, token);
                var replacement = new Entry(next, candidate);
                entries[id] = replacement;
                try
                {
                    var accepted = next with { Rollback = null };
                    // An enabled replacement must reach "ready", pass its process check and get
                    // its leases back. With retainViews and no activity, it is then put to sleep.
                    if (next.Enabled) { await Start(replacement, token); if (replacement.State != "ready") throw new InvalidOperationException(replacement.Error); if (replacement.Process is not null) await replacement.Process.CheckAsync(token); await RestoreManagement(replacement, management, token); if (retainViews && !HasActivity(replacement)) await Sleep(replacement); }
                    await repository.CommitAsync(r => r with { Instances = [.. r.Instances.Where(i => i.ExtensionId != id || candidate.InstanceTypes.Any(t => t.Id == i.TypeId))] }, token);
                    // Installed is only replaced once start and the instance cleanup have both
                    // succeeded.
                    replacement.Installed = accepted;
                }
                catch (Exception replacementFailure)
                {
                    var old = replacement.Process; replacement.Process = null; await replacement.Files.CloseAsync(); if (old is not null) await old.DisposeAsync();
                    // CancellationToken.None lets the registry rollback run even when the caller's
                    // token is canceled.
                    await repository.CommitAsync(r => r with { Packages = [.. r.Packages.Where(p => p.Id != id), saved] }, CancellationToken.None);
                    // Rethrows with the original stack trace so the outer catch restores the old
                    // entry.
                    ExceptionDispatchInfo.Capture(replacementFailure).Throw();
                }
            }
            catch
            {
                entries[id] = entry;
                // A restart failure goes to Fault, so the original update exception is still the
                // one rethrown.
                if (saved.Enabled) { try { await Start(entry, CancellationToken.None); await RestoreManagement(entry, management, CancellationToken.None); } catch (Exception restoreFailure) { await Fault(entry, restoreFailure); } }
                throw;
            }
        }
        finally
        {
            // Runs on every exit path, including a failed migration call.
            if (probe is not null) await probe.DisposeAsync();
        }
    }
}
