using System;

namespace MitaFen.Shell;

/// <summary>
/// Tracks whether the project is saved. A failure is reported once until a save succeeds, and a
/// changed project is saved again no sooner than RetryMilliseconds after a failure.
/// </summary>
internal sealed class PersistenceTracker
{
    private const double RetryMilliseconds = 5000;
    private double failedAt = double.NegativeInfinity;
    private string? persisted;

    internal bool FailurePending { get; private set; }


    /// <summary>
    /// True only for the first failure since the last successful save.
    /// </summary>
    internal bool MarkFailure(double now)
    {
        failedAt = now;
        if (FailurePending) return false;
        FailurePending = true;
        return true;
    }

    internal void MarkPersisted(string snapshot)
    {
        persisted = snapshot;
        FailurePending = false;
        failedAt = double.NegativeInfinity;
    }

    /// <summary>
    /// True when snapshot differs from what is saved and from the last persisted text, and no
    /// failure is waiting out its retry delay: after a failure at 1000 ms the next attempt is due
    /// at 6000 ms.
    /// </summary>
    internal bool ShouldReport(double now, string snapshot, string? saved)
    {
        if (string.Equals(snapshot, saved, StringComparison.Ordinal) || string.Equals(snapshot, persisted, StringComparison.Ordinal)) return false;
        return !FailurePending || now >= failedAt + RetryMilliseconds;
    }
}
