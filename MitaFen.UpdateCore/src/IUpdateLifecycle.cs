namespace MitaFen.UpdateCore;

public interface IUpdateLifecycle
{
    Task StopAsync(string installation, CancellationToken cancellation);
    /// <summary>
    /// The token is the journal token that StartupAllowed compares with VRDH_UPDATE_TOKEN.
    /// </summary>
    Task<bool> StartAndCheckAsync(string installation, string token, CancellationToken cancellation);
    Task StopStartedAsync();
    void StartRestored(string installation);
}
