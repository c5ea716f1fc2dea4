namespace MitaFen.Shell;

internal sealed partial class HubController : App.Host.IHeadsetSession, IDisposable
{
  /// <summary>
  /// Once is the zero value, so a default ModifierLatch is Once.
  /// </summary>
  private enum ModifierLatch
  {
    Once = 0,
    Locked = 1
  }
}
