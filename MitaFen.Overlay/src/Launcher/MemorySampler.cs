using System.Diagnostics;

namespace Launcher;

/// <summary>
/// Samples this process's memory for the resource log. Deltas are against the previous sample of
/// the same session; the first sample of a session reports zero deltas.
/// </summary>
internal sealed class MemorySampler
{
    private string session;
    private long workingSet;
    private long managed;

    internal object Sample(string session)
    {
        using var process = Process.GetCurrentProcess();
        long currentWorkingSet = process.WorkingSet64;
        long currentManaged = GC.GetTotalMemory(false);
        bool first = this.session != session;
        var sample = new
        {
            session,
            workingSet = currentWorkingSet,
            privateBytes = process.PrivateMemorySize64,
            managed = currentManaged,
            handles = process.HandleCount,
            threads = process.Threads.Count,
            gen0 = GC.CollectionCount(0),
            gen1 = GC.CollectionCount(1),
            gen2 = GC.CollectionCount(2),
            workingSetDelta = first ? 0 : currentWorkingSet - workingSet,
            managedDelta = first ? 0 : currentManaged - managed
        };
        this.session = session;
        workingSet = currentWorkingSet;
        managed = currentManaged;
        return sample;
    }
}
