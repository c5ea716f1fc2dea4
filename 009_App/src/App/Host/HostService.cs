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
}
