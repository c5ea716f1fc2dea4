/*
 * Saves text snapshots to files on one background task, so callers never wait on disk I/O. Enqueue
 * records the newest path and snapshot under a lock, stamps it with an increasing revision and
 * signals the worker. A newer enqueue replaces any write not yet started, so only the latest
 * snapshot is saved. The worker publishes each outcome as Completed, and WaitForRevision polls
 * that value to report success, the write's error or a timeout. Stop sets the stopping flag and
 * wakes the worker, which finishes any queued write before exiting.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MitaFen.Core;

namespace App;

internal sealed class SnapshotWriter : IDisposable {
    private readonly object gate = new();
    /// <summary>
    /// Capacity one lets repeated signals collapse into a single wake-up; callers check
    /// CurrentCount before Release because releasing past the maximum throws.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly Task worker;
    private readonly Action<string, string> write;
    private PendingWrite? pending;
    /// <summary>
    /// Starts at revision 0 with no error, so waiting for revision 0 returns at once.
    /// </summary>
    private WriteResult completed = new(0, string.Empty, string.Empty);
    private bool stopping;
    private long revision;
    private string? latest;
    private string? latestPath;

    internal SnapshotWriter(Action<string, string>? write = null) {
        this.write = write ?? WriteSnapshot;
        worker = Task.Run(RunAsync);
    }

    internal WriteResult Completed {
        get => Volatile.Read(ref completed);
    }

    internal string? Latest {
        get => Volatile.Read(ref latest);
    }

    internal long CurrentRevision {
        get {
            lock (gate) {
                return revision;
            }
        }
    }

    internal long Enqueue(string path, string snapshot) {
        lock (gate) {
            if (stopping) {
                throw new ObjectDisposedException("ProjectDocumentWriter");
            }

            var current = Completed;
            // Skips a repeat of the newest snapshot while its write is still pending or after it
            // saved. If revision 3 failed, enqueuing the same snapshot again makes revision 4, so
            // the save is retried.
            if (latestPath == path && latest == snapshot && (current.Revision < revision || current.Error.Length == 0)) {
                return revision;
            }

            latestPath = path;
            Volatile.Write(ref latest, snapshot);
            pending = new PendingWrite(++revision, path, snapshot);
            if (wake.CurrentCount == 0) {
                wake.Release();
            }

            return revision;
        }
    }

    internal async Task WaitForRevision(long target) {
        // Polls every 20 ms for up to 500 attempts, about ten seconds. Replaced revisions are
        // never written, so a later completion also satisfies an earlier target, and that later
        // write's error is thrown for it.
        for (var attempt = 0; attempt < 500; attempt++) {
            var completion = Completed;
            if (completion.Revision >= target) {
                if (completion.Error.Length > 0) {
                    throw new IOException(completion.Error);
                }

                return;
            }

            await Task.Delay(20).ConfigureAwait(false);
        }

        throw new TimeoutException("project document save did not complete in time");
    }

    private async Task RunAsync() {
        while (true) {
            await wake.WaitAsync().ConfigureAwait(false);
            PendingWrite? next;
            lock (gate) {
                next = pending;
                pending = null;
                if (next == null && stopping) {
                    return;
                }
            }

            if (next != null) {
                var error = string.Empty;
                try {
                    write(next.Path, next.Snapshot);
                } catch (Exception ex) {
                    // A failed save is surfaced per revision.
                    error = ex.Message;
                }

                // Published only after the write returns or throws, so waiters never see a
                // revision as done while its file is still being written.
                Volatile.Write(ref completed, new WriteResult(next.Revision, next.Snapshot, error));
            }

            // Exits straight after the last queued write once stopping is set, rather than waiting
            // for another signal.
            lock (gate) {
                if (stopping && pending == null) {
                    return;
                }
            }
        }
    }

    private static void WriteSnapshot(string path, string snapshot) {
        ProjectStore.SaveSnapshot(path, snapshot);
        // Once the snapshot is saved, deletes any file whose name is the path plus this suffix.
        if (File.Exists(path + Localization.UiStrings.cw())) {
            File.Delete(path + Localization.UiStrings.cw());
        }
    }

    // false only when a save is still in flight at the deadline.
    internal bool Stop(int timeoutMilliseconds) {
        lock (gate) {
            stopping = true;
            if (wake.CurrentCount == 0) {
                wake.Release();
            }
        }

        return worker.Wait(timeoutMilliseconds);
    }

    public void Dispose() {
        // Ignores Stop's result, so a write still running after three seconds continues in the
        // background.
        Stop(3000);
    }

    internal sealed record WriteResult(long Revision, string Snapshot, string Error);

    private sealed record PendingWrite(long Revision, string Path, string Snapshot);
}
