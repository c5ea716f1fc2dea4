using System.IO.Compression;
using App.Controls;
using App.Host;
using Launcher;

namespace MitaFen.Tests.Overlay;

/// <summary>
/// The desktop window's log export with a separate host: the bundle carries the host's own bundle
/// and the window's logs.
/// </summary>
public sealed class DiagnosticsExportTests
{
    [Fact]
    public async Task WindowBundleCarriesHostBundleAndWindowLogs()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var logs = new DiagnosticsLogger(Path.Combine(directory, "desktop.log"));
            // The logger is enabled and flushed so there is at least one window event for the
            // export to carry.
            logs.SetEnabled(true);
            logs.LogText("app", "export");
            logs.Flush();
            var hostBundle = Path.Combine(directory, "host-bundle.zip");
            File.WriteAllText(hostBundle, "host");
            var snapshot = new SessionSnapshot(1, "session", 1, "Waiting", true, 0, new SessionState(false, false, "", 0, ""), "", 0, 0, "en", 0, true, "");
            var path = Path.Combine(directory, "bundle.zip");

            await DiagnosticsExporter.A(path, "1.0", snapshot, null, "host text", logs.GetBufferedEvents(), logs, hostBundle);

            // The archive must hold host.zip and app.jsonl, and the host bundle file passed in
            // must be gone afterwards.
            using var archive = ZipFile.OpenRead(path);
            var names = archive.Entries.Select(entry => entry.FullName).ToArray();
            Assert.Contains("host.zip", names);
            Assert.Contains("app.jsonl", names);
            Assert.False(File.Exists(hostBundle));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
