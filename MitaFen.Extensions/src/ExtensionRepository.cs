using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

/// <summary>
/// The on-disk registry under Root: registry.json holds the installed packages and instances,
/// packages/&lt;folder&gt; the imported package copies, and data/&lt;extension&gt;/&lt;generation&gt;/ one
/// VersionedData file per instance plus global.json. Every file is written to a temporary name and
/// moved over the old one, so a reader sees either the old or the new content.
/// </summary>
public sealed class ExtensionRepository
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private ExtensionRegistry registry = new(0, [], []);

    public string Root { get; }

    /// <summary>
    /// Read once at construction; only CommitAsync changes it afterwards.
    /// </summary>
    public ExtensionRegistry Registry => Volatile.Read(ref registry);

    /// <summary>
    /// Empty unless registry.json exists but cannot be read. The registry then stays empty and
    /// CommitAsync refuses to overwrite the damaged file.
    /// </summary>
    public string Error { get; } = "";

    private string RegistryFile => Path.Combine(Root, "registry.json");

    public ExtensionRepository(string root)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!File.Exists(RegistryFile)) return;
        try
        {
            ExtensionPackage.RejectLinks(RegistryFile);
            var loaded = JsonSerializer.Deserialize<ExtensionRegistry>(ReadShared(RegistryFile), ExtensionJson.Options)
                ?? throw new InvalidDataException("扩展索引为空。");
            Validate(loaded);
            registry = loaded;
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            Error = "扩展索引无法读取：" + error.Message;
        }
    }

    /// <summary>
    /// Applies change to the current registry, raises the revision by one and persists the result
    /// before publishing it. If writing fails, Registry keeps the previous value.
    /// </summary>
    public async Task CommitAsync(Func<ExtensionRegistry, ExtensionRegistry> change, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (Error.Length > 0) throw new InvalidOperationException(Error);
            var current = Registry;
            var next = change(current) with { Revision = current.Revision + 1 };
            Validate(next);
            await WriteAtomicAsync(RegistryFile, JsonSerializer.SerializeToUtf8Bytes(next, ExtensionJson.Options), ct);
            Volatile.Write(ref registry, next);
        }
        finally { gate.Release(); }
    }

    public string PackagePath(InstalledExtension installed) => ExtensionPackage.Resolve(Root, installed.PackagePath);

    /// <summary>
    /// Reads the stored state of an instance, or the global state when instance is null, from the
    /// data generation of installed. Missing state reads as an empty object at revision 0 in
    /// dataVersion; stored state keeps its own data version.
    /// </summary>
    public VersionedData ReadState(InstalledExtension installed, Guid? instance, int dataVersion)
    {
        var path = StatePath(installed.Id, installed.DataGeneration, instance);
        if (!File.Exists(path)) return new(dataVersion, 0, ExtensionJson.Empty);
        var state = JsonSerializer.Deserialize<VersionedData>(ReadShared(path), ExtensionJson.Options);
        if (state is null || state.Data.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("扩展数据已损坏。");
        return state;
    }

    /// <summary>
    /// Writes state into the data generation of installed, which need not be committed yet: an
    /// update writes the candidate's new generation before the registry points at it.
    /// </summary>
    public Task WriteCandidateAsync(InstalledExtension installed, Guid? instance, VersionedData data, CancellationToken ct)
        => WriteAtomicAsync(StatePath(installed.Id, installed.DataGeneration, instance),
            JsonSerializer.SerializeToUtf8Bytes(data, ExtensionJson.Options), ct);

    /// <summary>
    /// Removes the instance's state from every data generation of the extension.
    /// </summary>
    public Task DeleteInstanceStateAsync(string extensionId, Guid instance, CancellationToken ct = default)
    {
        var directory = ExtensionPackage.Resolve(Root, "data/" + extensionId);
        if (!Directory.Exists(directory)) return Task.CompletedTask;
        foreach (var generation in Directory.EnumerateDirectories(directory))
        {
            ct.ThrowIfCancellationRequested();
            var file = Path.Combine(generation, instance.ToString("N") + ".json");
            ExtensionPackage.RejectLinks(file);
            File.Delete(file);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies a package folder, or unpacks a package archive, into its own folder under packages
    /// and registers it. A new id is installed disabled with a fresh data generation. For a known
    /// id the copy becomes the candidate update, unless it has the installed hash and the installed
    /// copy is intact; re-importing also clears Removed. Returns the package loaded from its copy.
    /// </summary>
    public async Task<ExtensionPackage> ImportAsync(string path, bool replaceSource, CancellationToken ct)
    {
        var source = Path.GetFullPath(path);
        var relative = "packages/" + Guid.NewGuid().ToString("N");
        var target = ExtensionPackage.Resolve(Root, relative);
        var keep = false;
        try
        {
            if (Directory.Exists(source))
            {
                foreach (var file in ExtensionPackage.Files(source))
                {
                    ct.ThrowIfCancellationRequested();
                    var copy = ExtensionPackage.Resolve(target, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    File.Copy(ExtensionPackage.Resolve(source, file), copy);
                }
            }
            else if (File.Exists(source))
            {
                ExtensionPackage.RejectLinks(source);
                ExtensionPackage.Extract(source, target);
            }
            else throw new FileNotFoundException("MOD 路径不存在。", source);
            ct.ThrowIfCancellationRequested();
            var package = ExtensionPackage.Load(target);
            var existing = Registry.Packages.SingleOrDefault(p => p.Id == package.Manifest.Id);
            if (existing is not null && !existing.Removed && !replaceSource &&
                !existing.SourceKey.Equals(source, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("相同 ID 来自不同来源。请先明确选择替换来源。");
            InstalledExtension next;
            if (existing is null)
            {
                next = new(package.Manifest.Id, source, relative, package.Hash, Guid.NewGuid().ToString("N"));
                keep = true;
            }
            else
            {
                var sourceKey = existing.Removed || replaceSource ? source : existing.SourceKey;
                var active = package.Hash == existing.PackageHash ? Intact(existing) : null;
                keep = active is null;
                next = existing with { SourceKey = sourceKey, CandidatePath = keep ? relative : null, Removed = false };
                if (active is not null) package = active;
            }
            await CommitAsync(r => r with
            {
                Packages = existing is null ? [.. r.Packages, next] : r.Packages.Select(p => p.Id == next.Id ? next : p).ToArray()
            }, ct);
            // The replaced candidate never ran, so its copy can go.
            if (existing?.CandidatePath is { } obsolete && obsolete != next.CandidatePath) TryDelete(ExtensionPackage.Resolve(Root, obsolete));
            return package;
        }
        finally
        {
            if (!keep) TryDelete(target);
        }
    }

    /// <summary>
    /// The installed copy, or null when it no longer loads or its content changed.
    /// </summary>
    private ExtensionPackage? Intact(InstalledExtension installed)
    {
        try
        {
            var package = ExtensionPackage.Load(PackagePath(installed));
            return package.Hash == installed.PackageHash ? package : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private string StatePath(string extensionId, string generation, Guid? instance)
        => ExtensionPackage.Resolve(Root, $"data/{extensionId}/{generation}/{(instance is Guid id ? id.ToString("N") : "global")}.json");

    private static void Validate(ExtensionRegistry value)
    {
        if (value.Packages is null || value.Instances is null || value.SelectedProviders is null ||
            value.Packages.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != value.Packages.Length ||
            value.Instances.Select(i => i.Id).Distinct().Count() != value.Instances.Length)
            throw new InvalidDataException("扩展索引包含重复或缺失的记录。");
    }

    /// <summary>
    /// Lets a concurrent writer replace the file while it is being read.
    /// </summary>
    private static byte[] ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, ct);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
