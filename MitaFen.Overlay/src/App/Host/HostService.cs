using System;

namespace App.Host;

/// <summary>
/// What the desktop window reads from the VR connection, whether it runs in this process
/// (RuntimeConnector) or in the host process (HudClient).
/// </summary>
internal interface HostService : IDisposable
{
    ServiceState State { get; }

    bool Enabled { get; }

    SessionState Status { get; }

    object DiagnosticSnapshot { get; }

    object MemoryResources { get; }

    /// <summary>
    /// The connection's controls, in the host process or forwarded to it: Start and Pause turn
    /// the connection on and off, Connect runs one attempt or status step on each tick,
    /// ToggleWorkspace shows or hides the workspace, Suspend and Resume suspend and resume it.
    /// </summary>
    void Start();

    void Connect();

    void Pause();

    void ToggleWorkspace();

    void Suspend();

    void Resume();
}
