using System.Text.Json;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

/// <summary>
/// Writes small content-only extension packages (runtime "none", so no worker process is needed)
/// and builds ExtensionService the way the app does: data root, host path, no deferred start, no
/// local directory.
/// </summary>
internal sealed class ServiceFixture : IAsyncDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("extB-").FullName;
    public string Data => Path.Combine(Root, "Data");
    public ExtensionService Service;

    public ServiceFixture() => Service = Open();

    public ExtensionService Open() => new(Data, Path.Combine(Root, "Extensions"), false, null);

    /// <summary>Disposes the current service and starts a new one on the same data root.</summary>
    public async Task<ExtensionService> ReopenAsync()
    {
        await Service.DisposeAsync();
        Service = Open();
        await Service.RefreshSourcesAsync();
        return Service;
    }

    public ExtensionStatus Status(string id) => Service.Snapshot.Management.Packages.Single(p => p.Id == id);

    public string Package(string folder, string id = "clock", string[]? required = null)
    {
        var path = Path.Combine(Root, "src", folder);
        Write(path, "manifest.json", new
        {
            manifestVersion = 2, id, version = "1.0.0", nameKey = "name", author = "test", defaultLanguage = "zh-CN",
            languages = new Dictionary<string, string> { ["zh-CN"] = "lang/zh-CN.json", ["en-US"] = "lang/en-US.json" },
            api = new { min = "2.0", maxExclusive = "3.0" }, dataVersion = 1, runtime = new { kind = "none" },
            contributes = new
            {
                widgets = new[] { new { id = "clock", titleKey = "name", initialView = "views/main.json" } },
                wristPages = Array.Empty<object>(), actions = Array.Empty<object>(),
                managementPages = new[] { new { id = "settings", titleKey = "settings", initialView = "views/settings.json" } }
            },
            capabilities = new { required = required ?? [], optional = new[] { "content.read" }.Except(required ?? []).ToArray() },
            requiredFeatures = Array.Empty<string>()
        });
        Write(path, "lang/zh-CN.json", new Dictionary<string, string> { ["name"] = "时钟", ["settings"] = "设置", ["hello"] = "你好" });
        Write(path, "lang/en-US.json", new Dictionary<string, string> { ["name"] = "Clock", ["settings"] = "Settings", ["hello"] = "Hello" });
        var view = new { schemaVersion = 1, root = new { type = "stack", id = "root", children = new[] { new { type = "text", id = "greeting", content = new { key = "hello" } } } } };
        Write(path, "views/main.json", view);
        Write(path, "views/settings.json", view);
        return path;
    }

    static void Write(string root, string relative, object value)
    {
        var file = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    public async ValueTask DisposeAsync()
    {
        await Service.DisposeAsync();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
