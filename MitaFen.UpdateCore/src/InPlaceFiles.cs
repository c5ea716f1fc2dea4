namespace MitaFen.UpdateCore;

/// <summary>
/// The install step of UpdateTransaction: plans which installation files change, backs up their
/// old content, copies the staged files over them and, on failure or recovery, puts the old
/// content back. A PackageFile with an empty hash marks a file that is absent on that side.
/// </summary>
internal static class InPlaceFiles
{
    private static PackageFile Absent(string path) => new(path, 0, "");
    private static bool Exists(PackageFile file) => file.Sha256.Length > 0;
    private static PackageFile Describe(string directory, string path)
    {
        var file = UpdatePaths.SafeFile(directory, path);
        return new(path, new FileInfo(file).Length, UpdateTrust.Hash(file));
    }

    /// <summary>
    /// Lists every file whose content changes: the staged package files with its manifest and
    /// signature, and the files the installed signed manifest managed that the new one drops.
    /// Without a readable installed manifest, no old file is removed.
    /// </summary>
    public static InstallFile[] Plan(UpdatePackage package, string installation, string stage, PackageManifest manifest)
    {
        var targets = manifest.Files
            .Concat([Describe(stage, UpdatePaths.ManifestName), Describe(stage, UpdatePaths.SignatureName)])
            .ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> previous;
        try { previous = package.ReadInstalledManifest(installation).Files.Select(f => f.Path).ToArray(); }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException or
            System.Security.Cryptography.CryptographicException or ArgumentException) { previous = []; }
        var files = new List<InstallFile>();
        foreach (var path in targets.Keys.Concat(previous.Where(p => !targets.ContainsKey(p))))
        {
            var before = File.Exists(UpdatePaths.SafeFile(installation, path)) ? Describe(installation, path) : Absent(path);
            var after = targets.TryGetValue(path, out var target) ? target : Absent(path);
            if (before.Length != after.Length || !string.Equals(before.Sha256, after.Sha256, StringComparison.OrdinalIgnoreCase))
                files.Add(new(path, before, after));
        }
        return files.ToArray();
    }

    public static void Backup(string installation, string backup, InstallFile[]? files, CancellationToken cancellation)
    {
        UpdatePaths.NoLinks(backup);
        Directory.CreateDirectory(backup);
        foreach (var file in files ?? [])
        {
            cancellation.ThrowIfCancellationRequested();
            if (!Exists(file.Before)) continue;
            var copy = UpdatePaths.SafeFile(backup, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(UpdatePaths.SafeFile(installation, file.Path), copy);
            // The backup is what a rollback restores, so it must hold exactly the planned content.
            if (!UpdatePackage.Matches(backup, file.Before)) throw new IOException("旧版备份校验失败：" + file.Path);
        }
    }

    public static void Apply(string installation, string stage, InstallFile[]? files, IProgress<UpdateProgress>? progress,
        CancellationToken cancellation)
    {
        files ??= [];
        for (var index = 0; index < files.Length; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var file = files[index];
            var target = UpdatePaths.SafeFile(installation, file.Path);
            if (Exists(file.After)) Replace(UpdatePaths.SafeFile(stage, file.Path), target);
            else if (File.Exists(target)) File.Delete(target);
            progress?.Report(new UpdateProgress("正在安装新版文件", index + 1, files.Length));
        }
    }

    /// <summary>
    /// Safe to repeat: a file that already holds its old content is left alone, and a file that
    /// did not exist before is only deleted when present.
    /// </summary>
    public static void Restore(string installation, string backup, InstallFile[]? files)
    {
        foreach (var file in files ?? [])
        {
            var target = UpdatePaths.SafeFile(installation, file.Path);
            if (!Exists(file.Before))
            {
                if (File.Exists(target)) File.Delete(target);
                continue;
            }
            if (UpdatePackage.Matches(installation, file.Before)) continue;
            var saved = UpdatePaths.SafeFile(backup, file.Path);
            if (!File.Exists(saved)) throw new IOException("旧版备份缺失：" + file.Path);
            Replace(saved, target);
        }
    }

    /// <summary>
    /// Copies to a temporary file beside the target, then moves it over the target, so the target
    /// holds either its old or its whole new content.
    /// </summary>
    private static void Replace(string source, string target)
    {
        var temporary = target + ".update-tmp";
        UpdatePaths.NoLinks(temporary);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, temporary, true);
        File.Move(temporary, target, true);
    }
}
