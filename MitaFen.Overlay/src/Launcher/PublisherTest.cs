using System.Diagnostics;
using App.Host;

namespace Launcher;

/// <summary>
/// Checks the shared-memory state channel between the runtime and its desktop window: a reader
/// sees nothing before the writer exists, reads back what was published, and rejects a snapshot
/// of another session and one too large for the region.
/// </summary>
internal static class PublisherTest
{
    internal static void RunPublisherTest(Action<string, bool, object?> check)
    {
        int process = Environment.ProcessId;
        string session = Guid.NewGuid().ToString("N");
        check("publisher absent before creation", SharedMemoryReader.TryOpen(process, session) is null, null);
        using var writer = new SharedMemoryWriter(process, session);
        using var reader = SharedMemoryReader.TryOpen(process, session);
        check("publisher opened", reader is not null, null);
        if (reader is null) return;
        check("publisher empty before publish", reader.Read() is null, null);
        var state = new SessionSnapshot(1, session, process, nameof(ServiceState.Connected), true, 1, new SessionState(true, false, "", 0, ""), "", 1, Stopwatch.GetTimestamp(), "en", 1, false, "");
        writer.Publish(state);
        var read = reader.Read();
        check("publisher round trip", read == state, read);
        // A second read of an unchanged sequence comes from the reader's cache.
        check("publisher cached read", ReferenceEquals(reader.Read(), read), null);
        writer.Publish(state with { Session = Guid.NewGuid().ToString("N") });
        check("publisher rejects another session", reader.Read() is null, null);
        writer.Publish(state with { LogError = new string('x', SharedMemoryWriter.Capacity) });
        check("publisher rejects oversized state", reader.Read() is null, null);
        writer.Publish(state with { Frames = 2 });
        check("publisher recovers", reader.Read() is { Frames: 2 }, null);
    }
}
