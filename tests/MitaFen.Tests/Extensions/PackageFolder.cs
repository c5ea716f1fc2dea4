using System.Text.Json;
using System.Text.Json.Nodes;

namespace MitaFen.Tests.Extensions;

/// <summary>
/// Writes a small content package (runtime "none") under a temporary folder: manifest.json, two
/// language files, two views, an icon and one action with a parameter schema. edit changes the
/// manifest before it is written.
/// </summary>
internal sealed class PackageFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary folder, and every package is written below it.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("extA-").FullName;

    /// <summary>
    /// Writing to the same folder again overwrites each file in place, which lets tests change a
    /// package's content under an unchanged path.
    /// </summary>
    public string Write(string folder, string id = "clock", string text = "Clock", Action<JsonObject>? edit = null)
    {
        var path = Path.Combine(Root, folder);
        // The triple-dollar raw string keeps the JSON braces literal, and only {{{id}}} is
        // interpolated.
        var manifest = JsonNode.Parse($$$"""
        {
          "manifestVersion": 2, "id": "{{{id}}}", "version": "1.0.0", "nameKey": "name", "author": "test",
          "defaultLanguage": "zh-CN", "languages": { "zh-CN": "lang/zh-CN.json", "en-US": "lang/en-US.json" },
          "api": { "min": "2.0", "maxExclusive": "3.0" }, "dataVersion": 1, "runtime": { "kind": "none" },
          "icon": "icon.png",
          "contributes": {
            "widgets": [ { "id": "face", "titleKey": "name", "initialView": "views/main.json" } ],
            "wristPages": [],
            "actions": [ { "id": "refresh", "labelKey": "name", "target": "global",
              "parameterSchema": "{\"type\":\"object\",\"properties\":{\"count\":{\"type\":\"integer\",\"minimum\":1}},\"additionalProperties\":false}" } ],
            "managementPages": [ { "id": "settings", "titleKey": "name", "initialView": "views/settings.json" } ]
          },
          "capabilities": { "required": [], "optional": [ "content.read" ] },
          "requiredFeatures": []
        }
        """)!.AsObject();
        // The edit changes only manifest.json. The other files are still written, so a manifest
        // pointing at another path leaves that file missing.
        edit?.Invoke(manifest);
        File(path, "manifest.json", manifest.ToJsonString());
        File(path, "lang/zh-CN.json", """{ "name": "时钟", "hello": "你好" }""");
        // Only the en-US name follows text. zh-CN is the default language and stays fixed.
        File(path, "lang/en-US.json", $$"""{ "name": "{{text}}", "hello": "Hello" }""");
        // The button's actionId matches the single declared action "refresh". Both pages use this
        // same view.
        var view = """{ "schemaVersion": 1, "root": { "type": "stack", "id": "root", "children": [ { "type": "text", "id": "greeting", "content": { "key": "hello" } }, { "type": "button", "id": "go", "label": { "text": "Go" }, "actionId": "refresh" } ] } }""";
        File(path, "views/main.json", view);
        File(path, "views/settings.json", view);
        // The file holds the three ASCII bytes "PNG", not an image. PackageTests compares exactly
        // these bytes.
        File(path, "icon.png", "PNG");
        return path;
    }

    public static void File(string root, string relative, string text)
    {
        var file = Path.Combine(root, relative);
        // Creates the parent folders that nested paths such as lang/ and views/ need.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllText(file, text);
    }

    public void Dispose()
    {
        // An IOException during cleanup is ignored, so a file still held open does not fail the
        // test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
