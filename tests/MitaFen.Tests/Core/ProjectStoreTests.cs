using System.Text.Json;
using System.Text.Json.Nodes;
using MitaFen.Core;

namespace MitaFen.Tests.Core;

public sealed class ProjectStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temporary folder, and
    /// Dispose removes it with everything inside.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("core-store").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// This is a complete, valid profile that a test can change one property at a time, so any
    /// refusal comes only from that change.
    /// </summary>
    private static JsonObject DefaultJson() => JsonNode.Parse(JsonSerializer.Serialize(new HubProject()))!.AsObject();

    [Fact]
    public void SavedProfileLoadsBackAndTheLiveFileMovesToBak()
    {
        var path = Path.Combine(directory, "profile.json");
        var project = new HubProject();
        project.Workspaces[0].Name = "Desk";
        project.Workspaces[0].Add(new HubWindow { Name = "Editor", Width = 640, Height = 360 });
        ProjectStore.Save(path, project);
        project.Workspaces[0].Name = "Desk 2";
        // The second save moves the first file aside, so the .bak must still hold "Desk" while the
        // live file holds "Desk 2".
        ProjectStore.Save(path, project);

        var loaded = ProjectStore.Load(path);
        Assert.Equal("Desk 2", loaded.Workspaces[0].Name);
        Assert.Equal("Editor", Assert.Single(loaded.Workspaces[0].Windows).Name);
        Assert.Equal("Desk", ProjectStore.Load(path + ".bak").Workspaces[0].Name);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void OlderProfileGetsNewTransparencyDefaultsButKeepsChangedValues()
    {
        var json = DefaultJson();
        // Without SettingsBackgroundTransparency the profile counts as older, so the stored hint
        // value of 35 reads back as 15 while the interface value of 40 is kept.
        json.Remove(nameof(HubProject.SettingsBackgroundTransparency));
        json[nameof(HubProject.HintBackgroundTransparency)] = 35;
        json[nameof(HubProject.InterfaceBackgroundTransparency)] = 40;
        json[nameof(HubProject.WorkspaceAutoHideSeconds)] = 30;

        var project = ProjectStore.Parse(json.ToJsonString());

        Assert.Equal(15, project.HintBackgroundTransparency);
        Assert.Equal(40, project.InterfaceBackgroundTransparency);
        // A workspace without its own auto-hide inherits the project's.
        Assert.Equal(30, project.Workspaces[0].AutoHideSeconds);
        // Once the property is present, the same hint value of 35 is kept as written.
        json[nameof(HubProject.SettingsBackgroundTransparency)] = 20;
        Assert.Equal(35, ProjectStore.Parse(json.ToJsonString()).HintBackgroundTransparency);
    }

    public static TheoryData<string, string> InvalidProfiles => new()
    {
        { "WristMetrics", "[0,0,1]" },
        { "WristMetrics", "[0,1]" },
        { "HintVerticalDegrees", "28" },
        { "SchemaVersion", "2" },
        { "Workspaces", "[]" },
        { "Workspaces", "[null]" },
        { "PrimaryGrabStick", "0" },
        { "WindowLayouts", """{"settings":{"Width":100,"Height":100,"Scale":1,"Opacity":1}}""" },
        { "PanelDocks", """{"a":{"Parent":"b","Edge":0,"Along":0},"b":{"Parent":"a","Edge":1,"Along":0}}""" },
        { "WindowLayouts", """{"chat":{"Width":400,"Height":400,"Scale":3,"Opacity":1}}""" },
        { "PanelDocks", """{"a":{"Parent":"b","Edge":0,"Along":2}}""" },
        { "KeyboardHideSeconds", "4" },
        { "DesktopScrollSpeed", "0" },
        { "Wrist", "null" },
    };

    [Theory, MemberData(nameof(InvalidProfiles))]
    public void InvalidProfileIsRefused(string property, string value)
    {
        var json = DefaultJson();
        // Each row replaces one property of a valid profile. The dock rows cover a two-panel cycle
        // and an Along of 2, and the chat row shows that a Scale of 3 is refused outside the
        // keyboard window.
        json[property] = JsonNode.Parse(value);
        Assert.Throws<InvalidDataException>(() => ProjectStore.Parse(json.ToJsonString()));
    }

    [Fact]
    public void KeyboardLayoutMayScaleFurtherThanOtherSystemWindows()
    {
        var json = DefaultJson();
        json["WindowLayouts"] = JsonNode.Parse("""{"keyboard":{"Width":400,"Height":400,"Scale":3,"Opacity":1}}""");
        Assert.Equal(3, ProjectStore.Parse(json.ToJsonString()).WindowLayouts[SystemWindowIds.Keyboard].Scale);
    }

    /// <summary>
    /// A top-level null reaches validation and fails as invalid data. Repeated keys fail earlier in
    /// the JSON reader, even when they are nested inside a window.
    /// </summary>
    [Theory]
    [InlineData("null", typeof(InvalidDataException))]
    [InlineData("""{"SchemaVersion":1,"SchemaVersion":1}""", typeof(JsonException))]
    [InlineData("""{"Workspaces":[{"Windows":[{"Width":300,"Width":400}]}]}""", typeof(JsonException))]
    public void NullOrRepeatedPropertiesAreRefused(string json, Type error) =>
        Assert.IsType(error, Record.Exception(() => ProjectStore.Parse(json)));

    [Fact]
    public void InvalidSaveLeavesTheLiveProfileAlone()
    {
        var path = Path.Combine(directory, "profile.json");
        ProjectStore.Save(path, new HubProject());
        var before = File.ReadAllText(path);

        // Validation runs before anything is written, so a refused save leaves the live file
        // unchanged and creates no .bak.
        Assert.Throws<InvalidDataException>(() => ProjectStore.Save(path, new HubProject { KeyboardHideSeconds = 1 }));

        Assert.Equal(before, File.ReadAllText(path));
        Assert.False(File.Exists(path + ".bak"));
    }
}
