using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace MitaFen.UpdateCore;

public sealed class UpdateTransaction
{
    private readonly UpdateTrust trust;
    private readonly IUpdateLifecycle lifecycle;
    private readonly string? configurationDirectory;

    public UpdateTransaction(UpdateTrust trust, IUpdateLifecycle lifecycle, string? configurationDirectory = null)
    {
        this.trust = trust;
        this.lifecycle = lifecycle;
        this.configurationDirectory = configurationDirectory;
    }

    private static bool Finished(InstallJournal state) =>
        state.Phase is "completed" or "rolled-back" or "cancelled";

    private static IEnumerable<string> Journals(string installation) =>
        new[] { UpdatePaths.Work(installation), UpdatePaths.LegacyWork(installation) }
            .Select(work => Path.Combine(work, "transaction.json"))
            .Where(File.Exists);

    private static InstallJournal ReadJournal(string path, string installation)
    {
        UpdatePaths.NoLinks(path);
        var state = UpdateJson.Read<InstallJournal>(path);
        // A journal for a different installation root is rejected, compared case-insensitively.
        if (!UpdatePaths.Root(state.Installation).Equals(UpdatePaths.Root(installation), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("事务安装目录不匹配。");
        return state;
    }

    public static IDisposable Acquire(string installation)
    {
        var work = UpdatePaths.Work(installation);
        var locks = new List<FileStream>();
        void Lock(string directory)
        {
            UpdatePaths.NoLinks(directory);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "operation.lock");
            UpdatePaths.NoLinks(path);
            // FileShare.None makes the lock exclusive, so a second holder gets IOException.
            try { locks.Add(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
            catch (IOException) { throw new IOException("另一个更新操作正在进行，请等待它结束。"); }
        }
        try
        {
            var legacy = UpdatePaths.LegacyWork(installation);
            if (Directory.Exists(legacy))
            {
                Lock(legacy);
                var legacyJournal = Path.Combine(legacy, "transaction.json");
                // While a legacy transaction is unfinished, it must be recovered from the legacy
                // directory. So only the legacy lock is held, and the current work directory is
                // left alone.
                if (File.Exists(legacyJournal) && !Finished(ReadJournal(legacyJournal, installation))) return new LockSet(locks);
            }
            Lock(work);
            return new LockSet(locks);
        }
        catch
        {
            foreach (var item in locks) item.Dispose();
            throw;
        }
    }

    private sealed class LockSet(List<FileStream> locks) : IDisposable
    {
        public void Dispose() { foreach (var item in locks) item.Dispose(); }
    }

    private static readonly string[] ConfigurationFiles =
    {
        "vr-workspaces.json", "widgets.json", "host-settings.json",
        "mods/registry.json"
    };

    public static bool StartupAllowed(string installation)
    {
        try
        {
            // No journals at all allows startup. Otherwise each journal must be finished, or be
            // starting with a non-empty token equal to VRDH_UPDATE_TOKEN.
            return Journals(installation).Select(path => ReadJournal(path, installation)).All(state =>
                Finished(state) || (state.Phase == "starting" && state.Token.Length > 0 &&
                    Environment.GetEnvironmentVariable("VRDH_UPDATE_TOKEN") == state.Token));
        }
        catch
        {
            // An unreadable journal, or one for another installation, blocks startup.
            return false;
        }
    }

    /// <summary>
    /// Throws, rather than returning, when a journal cannot be read or names another installation.
    /// </summary>
    public static bool Pending(string installation) => Journals(installation).Any(path => !Finished(ReadJournal(path, installation)));
    private string Configuration => configurationDirectory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MitaFen");

    private static void CopyConfigurationTree(string source, string destination)
    {
        UpdatePaths.NoLinks(source);
        Directory.CreateDirectory(destination);
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            UpdatePaths.NoLinks(entry);
            var target = Path.Combine(destination, Path.GetFileName(entry));
            // File.Copy without overwrite throws if the destination already holds the name.
            if (Directory.Exists(entry)) CopyConfigurationTree(entry, target);
            else File.Copy(entry, target);
        }
    }

    private void SnapshotConfiguration(string work)
    {
        var saved = Path.Combine(work, "configuration");
        // An earlier snapshot is removed first; File.Copy without overwrite would fail on its
        // copies.
        if (Directory.Exists(saved)) UpdatePaths.DeleteTree(saved, work);
        Directory.CreateDirectory(saved);
        var existing = new List<string>();
        foreach (var name in ConfigurationFiles)
        {
            var path = Path.Combine(Configuration, name);
            if (!File.Exists(path)) continue;
            UpdatePaths.NoLinks(path);
            var copy = Path.Combine(saved, name);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(path, copy);
            existing.Add(name);
        }
        var modData = Path.Combine(Configuration, "mods", "data");
        var modDataExisted = Directory.Exists(modData);
        if (modDataExisted) CopyConfigurationTree(modData, Path.Combine(saved, "mods", "data"));
        // files.json is written last, and RestoreConfiguration returns early without it, so a
        // partly written snapshot is never restored.
        UpdateJson.Write(Path.Combine(saved, "mod-data.json"), new { existed = modDataExisted });
        UpdateJson.Write(Path.Combine(saved, "files.json"), existing);
    }

    private void RestoreConfiguration(string work)
    {
        var saved = Path.Combine(work, "configuration");
        if (!File.Exists(Path.Combine(saved, "files.json"))) return;
        var existing = UpdateJson.Read<string[]>(Path.Combine(saved, "files.json")).ToHashSet(StringComparer.Ordinal);
        Directory.CreateDirectory(Configuration);
        var hasModSnapshot = File.Exists(Path.Combine(saved, "mod-data.json"));
        var savedModData = Path.Combine(saved, "mods", "data");
        var modExisted = hasModSnapshot &&
            UpdateJson.Read<JsonElement>(Path.Combine(saved, "mod-data.json")).GetProperty("existed").GetBoolean();
        // The whole mod backup is checked first, so a missing backup stops the restore before
        // current mod data is deleted.
        if (modExisted)
        {
            if (!Directory.Exists(savedModData)) throw new IOException("MOD 数据备份缺失，保留当前数据并停止恢复。");
            UpdatePaths.NoLinks(savedModData);
            foreach (var path in Directory.EnumerateFileSystemEntries(savedModData, "*", SearchOption.AllDirectories))
                UpdatePaths.NoLinks(path);
        }

        // Without mod-data.json the snapshot holds no mod state, so files under mods/ are left as
        // they are.
        foreach (var name in ConfigurationFiles.Where(name => hasModSnapshot || !name.StartsWith("mods/", StringComparison.Ordinal)))
        {
            var target = Path.Combine(Configuration, name);
            UpdatePaths.NoLinks(target);
            // Files that did not exist at snapshot time are deleted, so the restored set matches
            // the earlier one.
            if (existing.Contains(name))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(saved, name), target, true);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
        if (hasModSnapshot)
        {
            var currentModData = Path.Combine(Configuration, "mods", "data");
            // CopyConfigurationTree does not overwrite, so current mod data is removed first. It
            // stays removed when none existed at snapshot time.
            if (Directory.Exists(currentModData)) UpdatePaths.DeleteTree(currentModData, Configuration);
            if (modExisted) CopyConfigurationTree(savedModData, currentModData);
        }
    }

    public async Task ApplyAsync(string installation, IProgress<UpdateProgress>? progress = null, CancellationToken cancellation = default)
    {
        installation = UpdatePaths.Root(installation);
        var work = UpdatePaths.Work(installation);
        var stage = Path.Combine(work, "stage");
        var backup = Path.Combine(work, "backup");
        var journal = Path.Combine(work, "transaction.json");
        // A leftover backup directory blocks a new update even without an unfinished journal, so a
        // new backup never starts on top of an old one.
        if (Pending(installation) || Directory.Exists(backup)) throw new IOException("有未完成事务，必须先恢复。");
        if (UpdateJson.Installed(installation).Development) throw new InvalidOperationException("不能通过发行更新覆盖开发版。");
        var verifier = new UpdatePackage(trust);
        var manifest = verifier.VerifyDirectory(stage, false);
        // The new sequence must be strictly greater, so an equal sequence is rejected.
        if (manifest.Sequence <= UpdateJson.Installed(installation).Sequence) throw new InvalidDataException("目标版本已过期。");
        // The journal is written as stopping before the app stops, so any interruption from here
        // on leaves Pending true.
        var state = new InstallJournal(installation, manifest.BuildId, Guid.NewGuid().ToString("N"), "stopping", "", Array.Empty<InstallFile>());
        Phase("stopping");
        var stopped = false;
        void Phase(string phase, string error = "")
        {
            state = state with { Phase = phase, Error = error };
            UpdateJson.Write(journal, state);
        }
        try
        {
            progress?.Report(new UpdateProgress("正在保存配置并等待应用退出", 0, 0, false));
            await lifecycle.StopAsync(installation, cancellation);
            stopped = true;
            cancellation.ThrowIfCancellationRequested();
            // The stage is verified again after the stop wait, right before its files are planned
            // and installed.
            verifier.VerifyDirectory(stage, false);
            UpdatePaths.NoLinks(installation);
            // The file plan is stored in state here so the next journal write records it before
            // any installation file is touched. Recovery relies on that list.
            state = state with { Files = InPlaceFiles.Plan(verifier, installation, stage, manifest) };
            SnapshotConfiguration(work);
            Phase("backing-up");
            InPlaceFiles.Backup(installation, backup, state.Files, cancellation);
            Phase("installing");
            InPlaceFiles.Apply(installation, stage, state.Files, progress, cancellation);
            // A failed check of the installed tree rolls back, because the phase is already
            // installing.
            verifier.VerifyDirectory(installation, true);
            // Written before the start so a process whose VRDH_UPDATE_TOKEN equals the journal
            // token passes StartupAllowed.
            Phase("starting");
            progress?.Report(new UpdateProgress("正在启动新版", 0, 0, false));
            if (!await lifecycle.StartAndCheckAsync(installation, state.Token, cancellation))
                throw new IOException("新版未能正常启动。");
            Phase("completed");
            // Once completed, cleanup failures are ignored and the new version stays.
            try { progress?.Report(new UpdateProgress("更新完成", 0, 0, false)); Cleanup(work); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { /* Keep the completed active version. */ }
        }
        catch (Exception ex)
        {
            try
            {
                await lifecycle.StopStartedAsync();
                // Before the installing phase no installation file has changed, so the journal is
                // only closed as cancelled.
                if (state.Phase is "installing" or "starting")
                {
                    InPlaceFiles.Restore(installation, backup, state.Files);
                    RestoreConfiguration(work);
                    Phase("rolled-back", ex.Message);
                }
                else
                {
                    Phase("cancelled", ex.Message);
                }
            }
            catch (Exception recoverFailure)
            {
                // The journal keeps its unfinished phase so Pending stays true and RecoverAsync
                // can retry from the kept backup and snapshot.
                Phase(state.Phase, ex.Message + "\n恢复失败：" + recoverFailure.Message);
                throw new IOException("更新未完成，已保留恢复文件：" + recoverFailure.Message, ex);
            }
            try { Cleanup(work); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The old version is restarted only if this call stopped it and its overlay executable
            // exists.
            if (stopped && File.Exists(Path.Combine(installation, "MitaFen.Overlay.exe"))) lifecycle.StartRestored(installation);
            throw;
        }
    }

    private static void Cleanup(string work)
    {
        foreach (var name in new[] { "stage", "backup", "configuration" })
        {
            var path = Path.Combine(work, name);
            if (Directory.Exists(path)) UpdatePaths.DeleteTree(path, work);
        }
    }

    public async Task RecoverAsync(string installation, CancellationToken cancellation = default)
    {
        installation = UpdatePaths.Root(installation);
        // The current work directory's journal is preferred over the legacy one.
        var journal = Journals(installation).FirstOrDefault(path => !Finished(ReadJournal(path, installation)));
        if (journal is null) return;
        var work = Path.GetDirectoryName(journal)!;
        var state = ReadJournal(journal, installation);
        await lifecycle.StopAsync(installation, cancellation);
        var backup = Path.Combine(work, "backup");
        UpdatePaths.NoLinks(backup);

        // Journals with a file list come from in-place updates.
        if (state.Files is not null)
        {
            // In the stopping and backing-up phases nothing was installed, so the journal is only
            // closed.
            if (state.Phase is "installing" or "starting")
            {
                InPlaceFiles.Restore(installation, backup, state.Files);
                RestoreConfiguration(work);
            }
            // The journal is marked rolled back only once the overlay executable is present.
            if (!File.Exists(Path.Combine(installation, "MitaFen.Overlay.exe")))
                throw new IOException("恢复所需文件不完整，已保留备份。");
            UpdateJson.Write(journal, state with { Phase = "rolled-back", Error = "已恢复中断的安装。" });
            try { Cleanup(work); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            lifecycle.StartRestored(installation);
            return;
        }

        // Recover transactions written by the original directory-swap format.
        if (!work.Equals(UpdatePaths.LegacyWork(installation), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("无法识别旧事务位置，已保留恢复材料。");
        // Without a backup an interrupted install cannot be undone, so the journal stays
        // unfinished instead of being marked rolled back.
        if (state.Phase is "installing" or "starting" && !Directory.Exists(backup))
            throw new IOException("恢复所需的旧版备份缺失，未把未确认的新版本标记为成功。");

        if (Directory.Exists(backup))
        {
            if (Directory.Exists(installation))
            {
                var failed = Path.Combine(work, "failed");
                if (Directory.Exists(failed)) UpdatePaths.DeleteTree(failed, work);
                // The current installation is moved into failed, replacing any earlier one, so the
                // backup can take its place.
                Directory.Move(installation, failed);
            }
            Directory.Move(backup, installation);
            RestoreConfiguration(work);
        }
        if (!File.Exists(Path.Combine(installation, "MitaFen.Overlay.exe"))) throw new IOException("恢复所需文件不完整，已保留备份。");
        UpdateJson.Write(journal, state with { Phase = "rolled-back", Error = "已恢复中断的安装事务。" });
        lifecycle.StartRestored(installation);
    }

}
