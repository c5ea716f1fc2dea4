using System.Text.Json;
using MitaFen.Core;

namespace MitaFen.Tests.Core;

public sealed class ConfigurationHistoryTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, removed with its contents in Dispose.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("core-history").FullName;
    private string Profile => Path.Combine(directory, "profile.json");

    public void Dispose() => Directory.Delete(directory, true);

    private static HubProject Named(string name)
    {
        var project = new HubProject();
        project.Workspaces[0].Name = name;
        return project;
    }

    [Fact]
    public void BackupIsListedAndRestoreKeepsTheCurrentProfile()
    {
        ProjectStore.Save(Profile, Named("Old"));
        // Saving over an existing profile backs up the earlier one, so "Old" is the only revision
        // listed.
        ProjectStore.Save(Profile, Named("New"));
        var current = File.ReadAllText(Profile);

        var old = Assert.Single(ConfigurationHistory.Read(Profile));
        Assert.True(old.Available);
        Assert.Equal("Old", old.WorkspaceName);

        // Returns the chosen project and writes the current text to profile.json.recovery; both
        // versions stay listed afterwards.
        var restored = ConfigurationHistory.PrepareRestore(Profile, old.Id, current);

        Assert.Equal("Old", restored.Workspaces[0].Name);
        Assert.Equal("New", ProjectStore.Load(Profile + ".recovery").Workspaces[0].Name);
        var names = ConfigurationHistory.Read(Profile).Select(revision => revision.WorkspaceName).ToArray();
        Assert.Contains("Old", names);
        Assert.Contains("New", names);
    }

    [Fact]
    public void AutomaticCaptureWaitsFiveMinutesAndStoresEqualContentOnce()
    {
        var source = Path.Combine(directory, "source.json");
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        int Count() => Directory.GetFiles(ConfigurationHistory.DirectoryFor(Profile), "*.json").Length;

        File.WriteAllText(source, "1");
        // Worked times: the capture at 0 is stored, the one at +4 minutes is skipped, the one at
        // +5 is stored, and a snapshot equal to the last stored text adds nothing.
        ConfigurationHistory.CaptureAutomatic(Profile, source, at);
        File.WriteAllText(source, "2");
        ConfigurationHistory.CaptureAutomatic(Profile, source, at.AddMinutes(4));
        Assert.Equal(1, Count());
        ConfigurationHistory.CaptureAutomatic(Profile, source, at.AddMinutes(5));
        Assert.Equal(2, Count());
        ConfigurationHistory.CaptureSnapshot(Profile, "2");
        Assert.Equal(2, Count());
    }

    [Fact]
    public void HistoryKeepsTheNewestThirtyTwoSnapshots()
    {
        // Writes "0" to "34"; only the newest 32, "3" to "34", are kept.
        for (var i = 0; i < ConfigurationHistory.MaximumSnapshots + 3; i++) ConfigurationHistory.CaptureSnapshot(Profile, i.ToString());
        var kept = Directory.GetFiles(ConfigurationHistory.DirectoryFor(Profile)).Select(File.ReadAllText).ToArray();
        Assert.Equal(ConfigurationHistory.MaximumSnapshots, kept.Length);
        Assert.Contains("34", kept);
        Assert.DoesNotContain("2", kept);
    }

    [Fact]
    public void InvalidUnsavedTextIsKeptOnlyAsAnUnloadableSnapshot()
    {
        ProjectStore.Save(Profile, Named("Saved"));
        var id = Assert.Single(ConfigurationHistory.Read(Profile)).Id;
        // Text declaring schema 99 cannot be loaded, so no recovery file is written. It is kept
        // only as a revision marked unavailable with an error, and loading it fails.
        ConfigurationHistory.PrepareRestore(Profile, id, """{"SchemaVersion":99}""");
        Assert.False(File.Exists(Profile + ".recovery"));
        var invalid = Assert.Single(ConfigurationHistory.Read(Profile), revision => !revision.Available);
        Assert.NotEmpty(invalid.Error);
        Assert.Throws<FileNotFoundException>(() => ConfigurationHistory.Load(Profile, invalid.Id));
    }
}
