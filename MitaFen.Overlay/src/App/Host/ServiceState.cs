namespace App.Host;

/// <summary>
/// The states of a host service, in the order RuntimeConnector moves through them. HudClient
/// parses the name it reads from the runtime's snapshot.
/// </summary>
internal enum ServiceState
{
    Waiting,
    Connecting,
    Connected,
    Retrying,
    Paused,
    Stopped,
    CompatibilityRequired
}
