namespace Launcher;

internal static class EntryPoint
{
    /// <summary>
    /// The main thread joins a single-threaded apartment, as window-based code requires.
    /// </summary>
    [STAThread]
    static int Main(string[] args) => Launcher.CommandDispatcher.Run(args);
}
