/*
 * Declares immutable records for a session's state snapshot, a window's visibility, and a message
 * keyed by protocol, session and id.
 */
using App.Host;

namespace Launcher;

internal sealed record SessionSnapshot(int Protocol, string Session, int ProcessId, string State, bool Enabled, int Attempts, SessionState Workspace, string InputWarning, long Frames, long LastFrameTimestamp, string Language, int WidgetRevision, bool DebugEnabled, string LogError, bool Stopping = false)
{
    /// <summary>
    /// These init-only members lie outside the positional constructor, so they stay false, null or
    /// zero unless set by an initializer or with-expression.
    /// </summary>
    public bool Sleeping { get; init; }
    public bool DesktopSleepRequested { get; init; }
    public bool PrimaryTrayAvailable { get; init; }
    public bool? HeadsetConnected { get; init; }
    public int PresetRevision { get; init; }
    public long ExtensionRevision { get; init; }
    public long ExtensionStructureRevision { get; init; }
}

internal sealed record WindowVisibility(int ProcessId, bool Active, bool Hidden);
/// <summary>
/// Data and Revision have defaults, so four arguments are enough.
/// </summary>
internal sealed record SessionMessage(int Protocol, string Session, Guid Id, string Kind, string Data = "", int Revision = 0);
