namespace App;

internal static class AppRestartDecision
{
    /// <summary>
    /// The runtime may restart only while no extension management view is open and no update is
    /// waiting to be committed.
    /// </summary>
    internal static bool CanRestart(bool managementActive, bool waitingForUpdateCommit) =>
        !managementActive && !waitingForUpdateCommit;
}
