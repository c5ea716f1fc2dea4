using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

public sealed class PackageTests : IDisposable
{
    private readonly PackageFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public void Load_ReadsManifestLanguagesViewsSchemasAndIconsFromAFolder()
    {
        var package = ExtensionPackage.Load(folder.Write("clock"));

        Assert.Equal("clock", package.Manifest.Id);
        Assert.Equal("Clock", package.Text("name", "en-US"));
        // fr-FR is not declared, so the lookup falls back to the default zh-CN. A key that does
        // not exist reads as "[missing]".
        Assert.Equal("时钟", package.Text("name", "fr-FR"));
        Assert.Equal("[missing]", package.Text("missing", "en-US"));
        Assert.Equal("greeting", package.Initial("views/main.json").Root.Children![0].Id);
        Assert.Equal("root", package.Initial("views/settings.json").Root.Id);
        Assert.Equal("PNG"u8.ToArray(), package.Icons["icon.png"]);
        Assert.Equal("object", package.Schema("refresh").GetProperty("type").GetString());
        package.ValidateArguments("refresh", JsonDocument.Parse("""{"count":2}""").RootElement);
        // A count of 0 is below the schema's minimum of 1.
        Assert.Throws<InvalidDataException>(() => package.ValidateArguments("refresh", JsonDocument.Parse("""{"count":0}""").RootElement));
    }

    /// <summary>
    /// In "view action", removing every action leaves the button's actionId without a target. In
    /// "managed without assembly", Clock.dll is never written to the folder.
    /// </summary>
    public static TheoryData<string, Action<JsonObject>> BadManifests => new()
    {
        { "unknown property", m => m["extra"] = 1 },
        { "manifest version", m => m["manifestVersion"] = 3 },
        { "invalid id", m => m["id"] = "Clock!" },
        { "unknown feature", m => m["requiredFeatures"] = new JsonArray("teleport") },
        { "unknown capability", m => m["capabilities"]!["optional"] = new JsonArray("root.access") },
        { "default language", m => m["defaultLanguage"] = "de-DE" },
        { "path escape", m => m["contributes"]!["widgets"]![0]!["initialView"] = "../outside.json" },
        { "missing view", m => m["contributes"]!["widgets"]![0]!["initialView"] = "views/none.json" },
        { "duplicate widget", m => m["contributes"]!["widgets"]!.AsArray().Add(m["contributes"]!["widgets"]![0]!.DeepClone()) },
        { "undeclared feature", m => m["contributes"]!["widgets"]![0]!["featureId"] = "nope" },
        { "undeclared instance type", m => m["contributes"]!["widgets"]![0]!["instanceTypeId"] = "nope" },
        { "fixed size without size", m => m["contributes"]!["widgets"]![0]!["sizing"] = "fixed" },
        { "schema not json", m => m["contributes"]!["actions"]![0]!["parameterSchema"] = "{" },
        { "unknown handler", m => m["contributes"]!["actions"]![0]!["handler"] = "shell" },
        { "view action", m => m["contributes"]!["actions"] = new JsonArray() },
        { "managed without assembly", m => m["runtime"] = JsonNode.Parse("""{"kind":"managed","entryAssembly":"Clock.dll","entryType":"Clock"}""") },
        { "missing icon", m => m["icon"] = "none.png" },
    };

    [Theory]
    [MemberData(nameof(BadManifests))]
    public void Load_RefusesAnInvalidPackage(string reason, Action<JsonObject> edit)
    {
        var path = folder.Write("bad", edit: edit);
        // A real, valid outside.json sits next to the package, so the path-escape row is refused
        // for escaping and not for a missing file.
        PackageFolder.File(folder.Root, "outside.json", File.ReadAllText(Path.Combine(path, "views/main.json")));

        var error = Record.Exception(() => ExtensionPackage.Load(path));

        // The row's reason is part of the message, so a failure points to the right case.
        Assert.True(error is InvalidDataException, reason + ": " + error);
    }

    [Fact]
    public void Load_RefusesMoreThan4096Files()
    {
        var path = folder.Write("many");
        // These 4096 files plus the six files Write creates go past the limit.
        for (var i = 0; i < 4096; i++) File.WriteAllText(Path.Combine(path, $"f{i}.txt"), "");

        Assert.Throws<InvalidDataException>(() => ExtensionPackage.Load(path));
    }

    [Theory]
    [InlineData("../escape.txt", 10)]
    [InlineData("bomb.txt", 1024 * 1024)]
    public async Task ImportAsync_RefusesAnArchiveThatEscapesOrExpandsTooFar(string entry, int zeros)
    {
        var archive = Path.Combine(folder.Root, "bad.vrdhmod.zip");
        // The archive starts from a valid package, so the added entry is the only problem: a path
        // that leaves the target, or 1 MiB of zeros that compresses to very little.
        ZipFile.CreateFromDirectory(folder.Write("zip"), archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        using (var stream = zip.CreateEntry(entry).Open())
            stream.Write(new byte[zeros]);
        var repository = new ExtensionRepository(Path.Combine(folder.Root, "data"));

        await Assert.ThrowsAsync<InvalidDataException>(() => repository.ImportAsync(archive, false, CancellationToken.None));

        // A refused import leaves no registry entry, writes nothing outside, and leaves no package
        // folder behind.
        Assert.Empty(repository.Registry.Packages);
        Assert.False(File.Exists(Path.Combine(folder.Root, "data", "escape.txt")));
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(folder.Root, "data", "packages")));
    }
}
