/*
 * Watches an extensions directory and collects the changes into batches for a rescan loop that the
 * caller drives. File system events are reduced to either a full-rescan flag or the top-level
 * child folder they touched. Each event pushes a shared deadline 350 ms further out, which
 * debounces bursts of events, and then invokes the signal callback. The consumer reads Delay to
 * know how long to wait, calls Take to claim a batch, and can call Retry to requeue a folder with
 * growing backoff. All state is guarded by one lock, and signal is always called after the lock is
 * released.
 */
using System.IO.Compression;
using System.Security.AccessControl;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

internal sealed class ExtensionDirectorySource : IDisposable {
    private readonly object sync = new();
    private readonly FileSystemWatcher watcher;
    private readonly HashSet<string> pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> retries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action signal;
    private bool full = true;
    private long due;
    internal string Root { get; }

    internal ExtensionDirectorySource(string directory, Action signal) {
        Root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        this.signal = signal;
        // The watcher sits on the parent folder, so the creation, deletion or renaming of Root
        // itself is also seen.
        watcher = new FileSystemWatcher(Path.GetDirectoryName(Root)!) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
        watcher.Created += Change; watcher.Deleted += Change; watcher.Changed += Change;
        watcher.Renamed += (_, e) => { Mark(e.OldFullPath); Mark(e.FullPath); };
        // A watcher error means events may have been lost, so the code falls back to a full
        // rescan.
        watcher.Error += (_, _) => { lock (sync) { full = true; due = Environment.TickCount64 + 350; } signal(); };
        watcher.EnableRaisingEvents = true;
    }
    private void Change(object? sender, FileSystemEventArgs e) => Mark(e.FullPath);
    internal void Refresh(string path) => Mark(path);
    private void Mark(string path) {
        // Comparing against Root plus a separator stops a sibling such as "RootX" from matching.
        // Matching is case-insensitive, and paths outside Root are dropped.
        if (!path.Equals(Root, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
        lock (sync) {
            if (path.Equals(Root, StringComparison.OrdinalIgnoreCase)) { full = true; retries.Clear(); }
            else { var parts = Path.GetRelativePath(Root, path).Split(Path.DirectorySeparatorChar); var dir = Path.Combine(Root, parts[0]); pending.Add(dir); retries.Remove(dir); }
            due = Environment.TickCount64 + 350;
        }
        signal();
    }
    /// <summary>
    /// Returns -1 when there is no work. Otherwise it returns the milliseconds until the deadline,
    /// never below 0.
    /// </summary>
    internal int Delay { get { lock (sync) return full || pending.Count != 0 ? (int)Math.Clamp(due - Environment.TickCount64, 0, int.MaxValue) : -1; } }
    internal void MarkFullNow() { lock (sync) { full = true; pending.Clear(); retries.Clear(); due = 0; } }
    /// <summary>
    /// Returns false while nothing is queued or the debounce deadline is still ahead. A successful
    /// call hands over all queued work and clears the queue.
    /// </summary>
    internal bool Take(out bool scanAll, out string[] paths) {
        lock (sync) {
            scanAll = false; paths = [];
            if ((!full && pending.Count == 0) || due > Environment.TickCount64) return false;
            scanAll = full; paths = pending.ToArray(); pending.Clear(); full = false; return true;
        }
    }
    /// <summary>
    /// Each path gets at most 3 retries, with backoff of 250, 500 and then 1000 ms. Math.Max only
    /// ever extends an existing wait. The path must be in the top-level folder form that Mark uses,
    /// so that a fresh change resets its count.
    /// </summary>
    internal void Retry(string path) { lock (sync) { var count = retries.GetValueOrDefault(path); if (count >= 3) return; retries[path] = count + 1; pending.Add(path); due = Math.Max(due, Environment.TickCount64 + (250 << count)); } signal(); }
    /// <summary>
    /// True only for entries directly inside Root, not for deeper descendants.
    /// </summary>
    internal bool Owns(string path) => string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Root, StringComparison.OrdinalIgnoreCase);
    public void Dispose() => watcher.Dispose();
}
