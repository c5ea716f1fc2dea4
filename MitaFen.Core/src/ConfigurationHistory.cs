/*
 * Keeps content-addressed snapshots of a configuration file in a sibling ".history" folder, and
 * lists them together with the backup files that lie beside the configuration. Publish is the
 * single write path. It writes a temporary file, names it by UTC stamp and SHA-256, skips content
 * already stored, then prunes by count and total size. Read merges backups and snapshots newest
 * first, drops repeated content, and tries to load each through ProjectStore. Load and
 * PrepareRestore select a revision by that hash, and PrepareRestore loads it before capturing
 * anything, so a bad revision leaves the history unchanged.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

/// <summary>
/// One entry listed by Read. Id is the lowercase hex SHA-256 of the file's content, and Path is
/// either a snapshot or a backup. When Available is false, Error holds the load failure message,
/// and WorkspaceName and WindowCount stay empty and zero.
/// </summary>
public sealed record ConfigurationRevision(
    string Id,
    string Path,
    DateTimeOffset CreatedAt,
    bool Available,
    string Error,
    string WorkspaceName,
    int WindowCount)
{
    /// <summary>
    /// True for a snapshot the history keeps in its own folder (DirectoryFor), false for a backup
    /// file lying beside the configuration, such as ".bak" or ".recovery".
    /// </summary>
    public bool Owns => string.Equals(System.IO.Path.GetExtension(System.IO.Path.GetDirectoryName(Path)), ".history", StringComparison.Ordinal);
}

public static class ConfigurationHistory
{
    /// <summary>
    /// Pruning keeps at most 32 snapshots and at most 32 MiB in total, but it always keeps the
    /// newest one, even when that file alone exceeds the size limit.
    /// </summary>
    public const int MaximumSnapshots = 32;
    public const long MaximumBytes = 32 * 1024 * 1024;
    public static readonly TimeSpan AutomaticInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The stamp is fixed width, 23 characters once the quotes are removed, so ordinal order of
    /// file names matches chronological order.
    /// </summary>
    private const string StampFormat = "yyyyMMdd'T'HHmmssfffffff'Z'";
    /// <summary>
    /// For example, "hub.json" gives the folder "hub.json.history", which is what
    /// ConfigurationRevision.Owns tests for.
    /// </summary>
    public static string DirectoryFor(string path) => Path.GetFullPath(path) + ".history";

    /// <summary>
    /// Overwrite is false, but the destination is always a fresh temporary name.
    /// </summary>
    public static void Capture(string configuration, string source)
        => Publish(configuration, destination => File.Copy(source, destination, false));

    /// <summary>
    /// The text is stored as given, even when it is not valid JSON.
    /// </summary>
    public static void CaptureSnapshot(string configuration, string snapshot)
        => Publish(configuration, destination => File.WriteAllText(destination, snapshot));

    public static void CaptureAutomatic(
        string configuration,
        string source,
        DateTimeOffset? now = null)
    {
        var capturedAt = now ?? DateTimeOffset.UtcNow;
        var directory = DirectoryFor(configuration);
        if (Directory.Exists(directory))
        {
            // Refuses a folder that is a reparse point, such as a symbolic link or junction, so
            // snapshots are not read, written or deleted through it.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(directory);
            // The newest stamp among the snapshots, or MinValue when there are none, so the first
            // automatic capture always goes ahead.
            var latest = Snapshots(directory)
                .Select(file =>
                {
                    Parse(file.Name, out var at, out _);
                    return at;
                })
                .DefaultIfEmpty(DateTimeOffset.MinValue)
                .Max();
            // Skips only when the newest snapshot is less than five minutes in the past. With the
            // latest at 10:00:00, a call at 10:04:59 skips and one at 10:05:00 captures; a clock
            // behind the latest stamp always captures.
            if (capturedAt >= latest && capturedAt - latest < AutomaticInterval)
                return;
        }
        // Uses capturedAt as the stamp, so the interval is measured on the same clock the caller
        // supplied.
        Publish(configuration, destination => File.Copy(source, destination, false), capturedAt);
    }

    private static void Publish(string configuration, Action<string> write, DateTimeOffset? now = null)
    {
        var directory = DirectoryFor(configuration);
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(directory);
        // The temporary name has no ".json" suffix, so Snapshots never lists it while it is
        // incomplete; the finally block removes it if it was not moved.
        var temporary = Path.Combine(directory, ".import." + Guid.NewGuid().ToString("N"));
        try
        {
            write(temporary);
            string hash;
            using (var input = File.OpenRead(temporary))
                hash = Convert.ToHexStringLower(SHA256.HashData(input));
            // Content already stored under any stamp is not stored again, and the existing file
            // keeps its older stamp.
            var duplicate = Snapshots(directory).Any(file => file.Name.EndsWith(
                "-" + hash + ".json",
                StringComparison.Ordinal));
            if (!duplicate)
            {
                var stamped = (now ?? DateTimeOffset.UtcNow)
                    .ToString(StampFormat, System.Globalization.CultureInfo.InvariantCulture);
                var item = stamped + "-" + hash + ".json";
                File.Move(temporary, Path.Combine(directory, item));
            }
            // Newest first, because the stamp prefix sorts ordinally by time.
            var kept = Snapshots(directory)
                .OrderByDescending(file => file.Name, StringComparer.Ordinal)
                .ToArray();
            long retained = 0;
            for (var i = 0; i < kept.Length; i++)
            {
                retained += kept[i].Length;
                // Index 0 is always kept. Later files are kept while fewer than 32 precede them
                // and the running total stays within 32 MiB. For sizes 20, 10 and 5 MiB the totals
                // are 20, 30 and 35, so the third file and every older one are deleted.
                if (i == 0 || i < MaximumSnapshots && retained <= MaximumBytes)
                    continue;
                kept[i].Delete();
            }
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Lists only regular files whose names match the snapshot pattern, so backups and temporary
    /// files are ignored.
    /// </summary>
    private static IEnumerable<FileInfo> Snapshots(string directory)
        => new DirectoryInfo(directory).EnumerateFiles("*.json")
            .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0 &&
                Parse(file.Name, out _, out _));

    private static bool Parse(string name, out DateTimeOffset at, out string hash)
    {
        at = default;
        hash = "";
        var stampLength = StampFormat.Replace("'", "").Length;
        // A valid name is 93 characters: the 23-character stamp, "-", 64 hex digits, then ".json".
        if (name.Length != stampLength + 1 + 64 + 5 || name[stampLength] != '-' ||
            !name.EndsWith(".json", StringComparison.Ordinal))
            return false;
        hash = name.Substring(stampLength + 1, 64);
        // The stamp is read as UTC, giving the time used for ordering and for the automatic
        // interval.
        return hash.All(Uri.IsHexDigit) && DateTimeOffset.TryParseExact(
            name[..stampLength],
            StampFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal,
            out at);
    }

    public static IReadOnlyList<ConfigurationRevision> Read(string configuration)
    {
        var files = new List<(string Path, DateTimeOffset At)>();
        // Backups beside the configuration are dated by their last write time, not by any stamp.
        foreach (var candidate in new[]
        {
            configuration + ".initial.bak",
            configuration + ".bak",
            configuration + ".json.bak",
            configuration + ".new",
            configuration + ".recovery",
            configuration + ".rollback"
        })
            if (File.Exists(candidate))
                files.Add((candidate, File.GetLastWriteTimeUtc(candidate)));
        var directory = DirectoryFor(configuration);
        if (Directory.Exists(directory))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(directory);
            foreach (var snapshot in Snapshots(directory))
            {
                Parse(snapshot.Name, out var at, out _);
                files.Add((snapshot.FullName, at));
            }
        }
        var records = new List<ConfigurationRevision>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Going newest first means the seen-hash check keeps only the newest path for each
        // distinct content.
        foreach (var item in files.OrderByDescending(file => file.At))
        {
            string hash;
            try
            {
                using var input = File.OpenRead(item.Path);
                hash = Convert.ToHexStringLower(SHA256.HashData(input));
            }
            catch (IOException)
            {
                // Only IOException skips a file; other failures to open it propagate.
                continue;
            }
            if (!seen.Add(hash))
                continue;
            var available = true;
            var error = "";
            var workspace = "";
            var windows = 0;
            try
            {
                var project = ProjectStore.Load(item.Path);
                // Falls back to the first workspace; an empty list throws there and marks the
                // revision unavailable.
                var active = project.Workspaces.FirstOrDefault(
                    value => value.Id == project.ActiveWorkspaceId) ??
                    project.Workspaces[0];
                workspace = active.Name;
                windows = project.Workspaces.Sum(value => value.Windows.Count);
            }
            catch (Exception exception)
            {
                // Any load failure is recorded, not thrown, so a damaged file still appears in the
                // list.
                available = false;
                error = exception.Message;
            }
            records.Add(new ConfigurationRevision(
                hash,
                item.Path,
                item.At,
                available,
                error,
                workspace,
                windows));
        }
        return records;
    }

    public static HubProject Load(string configuration, string revision)
    {
        // Ids are unique after deduplication, so at most one entry matches; an unavailable match
        // counts as not found.
        var item = Read(configuration).SingleOrDefault(
            value => value.Id == revision && value.Available) ??
            throw new FileNotFoundException(configuration);
        return ProjectStore.Load(item.Path);
    }

    public static HubProject PrepareRestore(string configuration, string revision, string current)
    {
        // Parse the requested revision before changing state.
        var project = Load(configuration, revision);
        // Keeps the on-disk configuration in history before the restore replaces it.
        if (File.Exists(configuration))
            Capture(configuration, configuration);
        // Empty text is skipped. Other text is snapshotted even if invalid, but ".recovery" is
        // written only when it parses.
        if (current.Length > 0)
        {
            CaptureSnapshot(configuration, current);
            try
            {
                ProjectStore.Save(configuration + ".recovery", ProjectStore.Parse(current));
            }
            catch (Exception exception) when (exception is InvalidDataException or
                JsonException)
            {
                // Preserve the invalid text only as an admitted snapshot.
            }
        }
        // Returns the project only; writing it to the configuration is left to the caller.
        return project;
    }
}
