using System.IO;

namespace App.Controls;

internal static class Roots
{
    /// <summary>
    /// The per-user configuration folder, %LocalAppData%\MitaFen, which the updater also backs up.
    /// Logs, the widget configuration, the language choice and presets live here.
    /// </summary>
    internal static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), global::MitaFen.ProductInfo.Name);

    /// <summary>
    /// The launch mode this process runs in, as the runtime logs it: compatibility when started
    /// from the renamed compatibility copy, otherwise normal.
    /// </summary>
    internal static string ModeName => global::MitaFen.UpdateCore.ProcessLaunchMode.Compatibility ? "compatibility" : "normal";
}
