/*
 * Checks and stages signed update packages for an installation directory. A package is a ZIP
 * holding a JSON manifest and its signature: UpdatePackage reads both, verifies the signature
 * through UpdateTrust, and then checks product, channel, file list and paths. Prepare builds a
 * fresh staging directory from ZIP entries, or for delta packages from matching installed files,
 * and hashes each result. It then re-verifies the whole staged tree and deletes the stage if any
 * step fails. UpdatePaths keeps every path inside its root and rejects reparse points. UpdateJson
 * reads version.json and writes JSON through a temporary file.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MitaFen.UpdateCore;

/// <summary>
/// Prepare fills Completed and Total with counts of staged files, not bytes.
/// </summary>
public sealed record UpdateProgress(string Stage, long Completed = 0, long Total = 0, bool IsDownload = false);

public static class UpdateJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. Read, Write and
    /// Verify all share these options, so manifests round-trip the same way.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// JSON that deserializes to null, such as the literal null, throws InvalidDataException
    /// instead of returning null.
    /// </summary>
    public static T Read<T>(string file) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(file), Options) ?? throw new InvalidDataException("清单为空。");

    public static void Write<T>(string file, T value)
    {
        // Both the target and its ".tmp" sibling are checked for links before any write, because
        // the move below would otherwise write through them.
        UpdatePaths.NoLinks(file);
        UpdatePaths.NoLinks(file + ".tmp");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temporary = file + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // The temp file is flushed to disk before the move replaces the target, so readers see
            // either the old file or the complete new one.
            JsonSerializer.Serialize(stream, value, Options);
            stream.Flush(true);
        }
        File.Move(temporary, file, true);
    }

    /// <summary>
    /// Without version.json, the result is an unknown version with sequence 0 and channel alpha, so
    /// any package that passes validation (sequence at least 1) counts as newer. Development is set
    /// when development.json exists or the channel reads "development".
    /// </summary>
    public static InstalledBuild Installed(string directory)
    {
        var development = File.Exists(Path.Combine(directory, "development.json"));
        var version = Path.Combine(directory, "version.json");
        if (!File.Exists(version)) return new("未知版本", "", 0, "alpha", development);
        using var document = JsonDocument.Parse(File.ReadAllText(version));
        var root = document.RootElement;
        // A missing property or a JSON null gives the fallback. A non-string value makes GetString
        // throw.
        string Text(string name, string fallback = "") =>
            root.TryGetProperty(name, out var value) ? value.GetString() ?? fallback : fallback;
        return new(Text("version"), Text("buildId"),
            root.TryGetProperty("sequence", out var sequence) ? sequence.GetInt64() : 0,
            Text("channel", "alpha"), development || Text("channel") == "development");
    }
}

public sealed class UpdateTrust
{
    string publicKey;
    public UpdateTrust(string publicKey) => this.publicKey = publicKey;

    static UpdateTrust Load()
    {
        // The null-forgiving operator hides a missing resource, which then fails when the
        // StreamReader is built, inside the static initializer.
        using var stream = typeof(UpdateTrust).Assembly.GetManifestResourceStream(
            "MitaFen.UpdateCore.update-public-key.pem")!;
        using var reader = new StreamReader(stream);
        return new(reader.ReadToEnd());
    }
    public static UpdateTrust Production { get; } = Load();

    /// <summary>
    /// The signature is checked over the exact raw bytes before any parsing, so only signed content
    /// is ever deserialized. With no format given, .NET expects an ECDSA/SHA-256 signature in the
    /// fixed-length r||s layout.
    /// </summary>
    public T Verify<T>(byte[] json, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKey);
        if (!key.VerifyData(json, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("更新签名无效，未修改已安装程序。");
        return JsonSerializer.Deserialize<T>(json, UpdateJson.Options) ?? throw new InvalidDataException("更新清单为空。");
    }

    public static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        // Gives 64 lowercase hex characters, the form IsHash accepts.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    public static bool IsHash(string value) => Regex.IsMatch(value, "^[a-fA-F0-9]{64}$");
}

public static class UpdatePaths
{
    public const string ManifestName = "update-package.json";
    public const string SignatureName = "update-package.sig";
    public const string MainExe = "MitaFen.Overlay.exe";
    public const string UpdaterExe = "updater/MitaFen.Updater.exe";
    public const string WorkDirectoryName = ".vrdesktop-update";
    /// <summary>
    /// Removes one trailing separator so "C:\App\" and "C:\App" compare equal. A drive root becomes
    /// "C:", which EnsureRoot then rejects.
    /// </summary>
    public static string Root(string directory) => Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
    public static string Work(string directory) => Path.Combine(EnsureRoot(directory), WorkDirectoryName);
    public static string LegacyWork(string directory)
    {
        var root = EnsureRoot(directory);
        var parent = Path.GetDirectoryName(root) ?? throw new InvalidDataException("程序目录无效。");
        // Gives a sibling of the install directory, for example C:\Games\MitaFen ->
        // C:\Games\.MitaFen.vrdesktop-update.
        return Path.Combine(parent, "." + Path.GetFileName(root) + WorkDirectoryName);
    }
    static string EnsureRoot(string directory)
    {
        var root = Root(directory);
        if (string.IsNullOrWhiteSpace(Path.GetFileName(root))) throw new InvalidDataException("程序目录无效。");
        return root;
    }
    /// <summary>
    /// Expects forward-slash relative paths. It covers the mods tree, the work directory and the
    /// listed settings files, which a package may not ship.
    /// </summary>
    public static bool Reserved(string relative) =>
        relative.Equals("mods", StringComparison.OrdinalIgnoreCase) ||
        relative.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) ||
        relative.Equals(WorkDirectoryName, StringComparison.OrdinalIgnoreCase) ||
        relative.StartsWith(WorkDirectoryName + "/", StringComparison.OrdinalIgnoreCase) ||
        Array.Exists(["vr-workspaces.json", "widgets.json", "host-settings.json", "development.json"],
            value => value.Equals(relative, StringComparison.OrdinalIgnoreCase));
    public static string SafeFile(string directory, string relative)
    {
        // Backslashes, leading slashes and colons are refused outright, so only '/' can separate
        // segments and no drive or stream syntax gets through.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.StartsWith('/') ||
            relative.Contains(':'))
            throw new InvalidDataException("包中含有非法路径。");
        // Each segment must be a plain Windows name. For example "a/../b", "x./y" and "CON.txt"
        // are all rejected.
        foreach (var segment in relative.Split('/'))
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith('.') ||
                segment.EndsWith(' ') || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(segment, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("包中含有非法文件名。");
        var file = Path.GetFullPath(Path.Combine(directory, relative));
        // The separator is appended so that a sibling such as "C:\App2" does not pass as inside
        // "C:\App".
        if (!file.StartsWith(Root(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("包路径超出安装目录。");
        NoLinks(file);
        return file;
    }
    /// <summary>
    /// Walks from the full path up to the drive root. Nodes that do not exist yet are skipped, so
    /// this can run before files or folders are created.
    /// </summary>
    public static void NoLinks(string path)
    {
        for (var node = Path.GetFullPath(path); node is not null; node = Path.GetDirectoryName(node))
            if ((File.Exists(node) || Directory.Exists(node)) &&
                (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("更新路径不能包含符号链接或目录联接。");
    }
    public static void DeleteTree(string directory, string allowedParent)
    {
        var target = Root(directory);
        // The target must lie strictly inside allowedParent. The parent itself is refused.
        if (!target.StartsWith(Root(allowedParent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("清理路径超出更新工作目录。");
        NoLinks(target);
        if (!Directory.Exists(target)) return;
        // Every entry is checked before the recursive delete, so the delete never starts while a
        // link sits anywhere in the tree.
        foreach (var entry in Directory.EnumerateFileSystemEntries(target, "*", SearchOption.AllDirectories))
            NoLinks(entry);
        Directory.Delete(target, true);
    }
}

public sealed class UpdatePackage
{
    UpdateTrust trust;
    /// <summary>
    /// 4 GiB cap, applied to the sum of declared lengths and to the running total of ZIP entry
    /// lengths.
    /// </summary>
    const long MaximumExpandedSize = 4L * 1024 * 1024 * 1024;
    public UpdatePackage(UpdateTrust trust) => this.trust = trust;
    /// <summary>
    /// Checks the signature and metadata without extracting anything. Local imports accept only
    /// full packages.
    /// </summary>
    public PackageManifest Inspect(string zip, bool local)
    {
        using var archive = ZipFile.OpenRead(zip);
        var manifest = ReadManifest(archive);
        if (local && manifest.Kind != "full") throw new InvalidDataException("本地导入仅支持全量 ZIP 包。");
        ValidateManifest(manifest);
        return manifest;
    }
    PackageManifest ReadManifest(ZipArchive archive)
    {
        var manifestBytes = ReadEntry(archive, UpdatePaths.ManifestName, 8 * 1024 * 1024);
        var signature = ReadEntry(archive, UpdatePaths.SignatureName, 4096);
        return trust.Verify<PackageManifest>(manifestBytes, signature);
    }
    static byte[] ReadEntry(ZipArchive archive, string name, int limit)
    {
        // The name must match exactly and case-sensitively, and must appear only once. The size
        // limit is checked against the entry header, and CopyBounded then makes sure the real
        // stream length equals that header value.
        var entries = archive.Entries.Where(e => e.FullName == name).ToArray();
        if (entries.Length != 1 || entries[0].Length > limit) throw new InvalidDataException("不是受支持的更新包：缺少或重复清单/签名。");
        using var source = entries[0].Open();
        using var output = new MemoryStream();
        CopyBounded(source, output, entries[0].Length, CancellationToken.None);
        if (output.Length > limit) throw new InvalidDataException("更新清单过大。");
        return output.ToArray();
    }
    public static void ValidateManifest(PackageManifest m)
    {
        // Delta manifests must also name a base build. Sequence must be positive, because the
        // installed sequence defaults to 0.
        if (m.Schema != 1 || m.Product != "MitaFen" || m.Architecture != "win-x64" ||
            m.Kind is not ("full" or "delta") || m.Channel != "alpha" || m.MinimumUpdaterProtocol > 1 ||
            m.Sequence <= 0 || m.BuildId.Length is < 8 or > 128 || m.Version.Length is < 1 or > 80 ||
            m.Kind == "delta" && m.BaseBuildId.Length == 0)
            throw new InvalidDataException("更新包的产品、渠道、架构或协议不兼容。");
        ValidateFiles(m.Files);
        if (m.Kind == "delta") ValidateFiles(m.BaseFiles);
        // Every target, delta included, must list the full set of required files with exact-case
        // paths.
        string[] requiredFiles = [UpdatePaths.MainExe, "MitaFen.Overlay.dll",
            "MitaFen.Overlay.runtimeconfig.json", "version.json", UpdatePaths.UpdaterExe,
            "updater/MitaFen.Updater.dll", "updater/MitaFen.Updater.runtimeconfig.json"];
        foreach (var required in requiredFiles)
            if (!m.Files.Any(f => f.Path == required))
                throw new InvalidDataException("全量目标缺少必需文件：" + required);
    }
    static void ValidateFiles(PackageFile[] files)
    {
        // Between 1 and 20000 files are allowed, and the declared total is capped before any
        // per-file check.
        if (files.Length > 20000 || files.Length == 0 || files.Sum(f => f.Length) > MaximumExpandedSize)
            throw new InvalidDataException("更新包大小或文件数量无效。");
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            // The temp directory only serves as a root for the syntax and containment checks. The
            // returned path is discarded.
            UpdatePaths.SafeFile(Path.GetTempPath(), f.Path);
            if (!set.Add(f.Path) || UpdatePaths.Reserved(f.Path) || f.Length < 0 || !UpdateTrust.IsHash(f.Sha256) ||
                f.Path.Equals(UpdatePaths.ManifestName, StringComparison.OrdinalIgnoreCase) ||
                f.Path.Equals(UpdatePaths.SignatureName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新文件清单无效。");
        }
        // Rejects a path used both as a file and as a folder, for example "a" together with
        // "a/b.txt". GetDirectoryName returns backslashes on Windows, hence the Replace.
        foreach (var f in files)
            for (var parent = Path.GetDirectoryName(f.Path); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                if (set.Contains(parent.Replace('\\', '/'))) throw new InvalidDataException("包内文件与目录重名。");
    }
    public static bool Matches(string directory, PackageFile file)
    {
        var path = UpdatePaths.SafeFile(directory, file.Path);
        // The length is compared first, so files of the wrong size are never hashed.
        return File.Exists(path) && new FileInfo(path).Length == file.Length &&
            string.Equals(UpdateTrust.Hash(path), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public PackageManifest Prepare(string zip, string installation, string stage, bool local,
        IProgress<UpdateProgress>? progress = null, CancellationToken cancellation = default)
    {
        // The stage must not exist yet. The catch below deletes the whole stage, so it must never
        // hold anything else.
        if (Directory.Exists(stage)) throw new IOException("暂存目录必须为空且不存在。");
        UpdatePaths.NoLinks(stage);
        using var archive = ZipFile.OpenRead(zip);
        var manifest = ReadManifest(archive);
        ValidateManifest(manifest);
        if (local && manifest.Kind != "full") throw new InvalidDataException("本地导入仅支持全量 ZIP 包。");
        var current = UpdateJson.Installed(installation);
        if (current.Development) throw new InvalidOperationException("开发版由 update-dev.ps1 管理，请对发行版目录执行安装。");
        // The sequence must be strictly greater, so reinstalling the same build or downgrading is
        // refused.
        if (manifest.Sequence <= current.Sequence) throw new InvalidOperationException("目标不是更新的构建，未执行覆盖或降级。");
        if (manifest.Kind == "delta")
        {
            if (manifest.BaseBuildId != current.BuildId)
                throw new InvalidDataException("差分基底不匹配。");
            foreach (var baseFile in manifest.BaseFiles)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!Matches(installation, baseFile)) throw new InvalidDataException("差分基底文件不匹配：" + baseFile.Path);
            }
        }
        var expected = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            UpdatePaths.SafeFile(stage, entry.FullName);
            // The upper 16 bits of ExternalAttributes hold a Unix mode. File type 0xA000 marks a
            // symbolic link.
            if (!entries.TryAdd(entry.FullName, entry) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("包中存在重复文件或链接。");
            // Manifest and signature entries need no declaration. Every other entry must be
            // declared with the same length, but declared files may be absent from the ZIP.
            if (entry.FullName is not (UpdatePaths.ManifestName or UpdatePaths.SignatureName))
            {
                if (!expected.TryGetValue(entry.FullName, out var f) || f.Length != entry.Length)
                    throw new InvalidDataException("包中存在未声明或大小错误的文件。");
                // checked turns a wrapped total into an OverflowException instead of a small
                // number that would slip past the cap.
                expanded = checked(expanded + entry.Length);
                if (expanded > MaximumExpandedSize) throw new InvalidDataException("包解压体积过大。");
            }
        }
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(stage))!);
        // Requires the declared total plus a 64 MiB margin on the stage's drive.
        if (drive.AvailableFreeSpace < manifest.Files.Sum(f => f.Length) + 64L * 1024 * 1024)
            throw new IOException("磁盘空间不足。");
        Directory.CreateDirectory(stage);
        try
        {
            long done = 0;
            foreach (var file in manifest.Files)
            {
                cancellation.ThrowIfCancellationRequested();
                var target = UpdatePaths.SafeFile(stage, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (entries.TryGetValue(file.Path, out var entry))
                {
                    using var input = entry.Open();
                    // CreateNew fails if the file already exists, which would mean a second write
                    // to the same path.
                    using var output = new FileStream(target, FileMode.CreateNew);
                    CopyBounded(input, output, file.Length, cancellation);
                }
                else
                {
                    // A file missing from the ZIP may be copied from the installation only in a
                    // delta, and only if the installed copy already has the declared size and
                    // hash.
                    if (manifest.Kind != "delta" || !Matches(installation, file))
                        throw new InvalidDataException("更新包缺少文件：" + file.Path);
                    File.Copy(UpdatePaths.SafeFile(installation, file.Path), target);
                }
                // Every staged file is hashed again, whether it was extracted or copied.
                if (!Matches(stage, file)) throw new InvalidDataException("文件校验失败：" + file.Path);
                progress?.Report(new("正在准备完整新版", ++done, manifest.Files.Length));
            }
            // The raw signed bytes are staged so the stage can later be checked again by
            // ReadInstalledManifest.
            File.WriteAllBytes(Path.Combine(stage, UpdatePaths.ManifestName),
                ReadEntry(archive, UpdatePaths.ManifestName, 8 * 1024 * 1024));
            File.WriteAllBytes(Path.Combine(stage, UpdatePaths.SignatureName),
                ReadEntry(archive, UpdatePaths.SignatureName, 4096));
            // With unmanaged files disallowed, the stage must hold exactly the declared files plus
            // the manifest and signature.
            VerifyDirectory(stage, false);
            return manifest;
        }
        catch
        {
            // Any failure, including cancellation, removes the stage. Its parent serves as the
            // allowed boundary.
            UpdatePaths.DeleteTree(stage, Path.GetDirectoryName(stage)!);
            throw;
        }
    }
    static void CopyBounded(Stream source, Stream destination, long length, CancellationToken cancellation)
    {
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int read;
        // The limit is checked before writing, so no more than length bytes ever reach the
        // destination. A short stream fails as truncated.
        while ((read = source.Read(buffer)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            copied += read;
            if (copied > length) throw new InvalidDataException("解压文件超过声明大小。");
            destination.Write(buffer, 0, read);
        }
        if (copied != length) throw new InvalidDataException("更新文件被截断。");
    }

    public PackageManifest ReadInstalledManifest(string directory)
    {
        UpdatePaths.NoLinks(Path.Combine(directory, UpdatePaths.ManifestName));
        UpdatePaths.NoLinks(Path.Combine(directory, UpdatePaths.SignatureName));
        // Verify throws before ValidateManifest when the signature fails, so an unsigned manifest
        // is never validated or returned.
        var manifest = trust.Verify<PackageManifest>(File.ReadAllBytes(Path.Combine(directory, UpdatePaths.ManifestName)),
            File.ReadAllBytes(Path.Combine(directory, UpdatePaths.SignatureName)));
        ValidateManifest(manifest);
        return manifest;
    }

    public PackageManifest VerifyDirectory(string directory, bool allowUnmanagedFiles = false)
    {
        var manifest = ReadInstalledManifest(directory);
        var allowed = manifest.Files.Select(f => f.Path)
            .Concat([UpdatePaths.ManifestName, UpdatePaths.SignatureName]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        UpdatePaths.NoLinks(directory);
        // When unmanaged files are allowed, as in an install folder with user files, enumeration
        // is skipped. Only files are compared against the allowed set, not folders.
        if (!allowUnmanagedFiles)
        foreach (var path in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
        {
            UpdatePaths.NoLinks(path);
            if (File.Exists(path) && !allowed.Contains(Path.GetRelativePath(directory, path).Replace('\\', '/')))
                throw new InvalidDataException("暂存目录中有未声明文件。");
        }
        foreach (var f in manifest.Files)
            if (!Matches(directory, f)) throw new InvalidDataException("暂存文件校验失败：" + f.Path);
        var actual = UpdateJson.Installed(directory);
        // version.json must agree with the signed manifest, and must not mark a development build.
        if (actual.BuildId != manifest.BuildId || actual.Sequence != manifest.Sequence ||
            actual.Version != manifest.Version || actual.Channel != manifest.Channel || actual.Development)
            throw new InvalidDataException("版本元数据与签名清单不一致。");
        return manifest;
    }
}

public sealed record ShutdownReply(bool Ok, string Error = "");
