using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Launcher;
using Localization;

namespace App.Controls;

/// <summary>
/// Diagnostics bundles of the desktop window. With a separate runtime host the window writes the
/// bundle itself: its own buffered events and logs, the host's snapshot and reply, the host's own
/// bundle and the host text it shows. Every bundle, this one and the logger's own, also carries the
/// startup crash log.
/// </summary>
internal static class DiagnosticsExporter
{
    /// <summary>
    /// Written to a temporary file first and then moved, so path never holds a partial zip.
    /// </summary>
    internal static Task A(string path, string version, SessionSnapshot snapshot, string? remoteData, string hostText, object[] events, DiagnosticsLogger logs, string hostBundle) => Task.Run(() =>
    {
        var manifest = JsonSerializer.Serialize(new { app = version, created = DateTimeOffset.UtcNow, os = Environment.OSVersion.VersionString, snapshot, events }, new JsonSerializerOptions { WriteIndented = true });
        var temporary = path + ".tmp." + Guid.NewGuid().ToString("N") + ".zip";
        try
        {
            using (var output = File.Create(temporary))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
            {
                Write(archive, "manifest.json", manifest);
                // A failed or empty host reply leaves its entry out.
                if (!string.IsNullOrEmpty(remoteData)) Write(archive, "host.json", remoteData);
                Write(archive, "host.txt", hostText);
                if (File.Exists(hostBundle)) archive.CreateEntryFromFile(hostBundle, "host.zip");
                Append(archive);
                logs.AppendLogs(archive);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(hostBundle)) File.Delete(hostBundle);
        }
    });

    /// <summary>
    /// Adds the crash log the start writes beside the program, when there is one.
    /// </summary>
    internal static void Append(ZipArchive archive)
    {
        var crash = Path.Combine(AppContext.BaseDirectory, UiStrings.CrashLogFileName());
        if (File.Exists(crash)) archive.CreateEntryFromFile(crash, Path.GetFileName(crash));
    }

    private static void Write(ZipArchive archive, string name, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }
}
