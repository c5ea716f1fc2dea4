using System;
using System.Collections.Generic;
using App;
using Launcher;

namespace MitaFen.Shell;

/// <summary>
/// Caches window source refreshes for one frame. Between BeginFrame and EndFrame each source id is
/// read once and the result, null included, is reused; outside a frame every read calls the
/// reader.
/// </summary>
internal sealed class SourceFrame
{
    private readonly Dictionary<string, CaptureSource?> reads = new(StringComparer.Ordinal);
    private bool open;

    internal void BeginFrame()
    {
        reads.Clear();
        open = true;
    }

    internal void EndFrame()
    {
        reads.Clear();
        open = false;
    }

    /// <summary>
    /// Drops what this frame has read, so the next read of each source calls its reader again.
    /// </summary>
    internal void Invalidate()
    {
        reads.Clear();
    }

    /// <summary>
    /// A moved or retitled window keeps its id, so a read of the refreshed source finds the entry
    /// of the source it was refreshed from. Without a reader the window is read again from the
    /// desktop.
    /// </summary>
    internal CaptureSource? Read(CaptureSource source, Func<CaptureSource, CaptureSource?>? reader = null)
    {
        reader ??= WindowHelper.RefreshWindow;
        if (!open) return reader(source);
        if (reads.TryGetValue(source.Id, out var cached)) return cached;
        var result = reader(source);
        reads[source.Id] = result;
        return result;
    }
}
