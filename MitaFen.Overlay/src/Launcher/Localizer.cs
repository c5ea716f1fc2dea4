/*
 * Translates keys through per-language JSON catalogs read from Strings/OL under the app base
 * directory. Each catalog is loaded once and cached. A missing file or a read or parse error
 * caches an empty catalog. Translate tries the current language, then the fallback catalog, then
 * LocalizationManager.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Localization;

namespace Launcher;

internal static class Localizer
{
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> catalogs = new();

    private static IReadOnlyDictionary<string, string> Catalog(string code) => catalogs.GetOrAdd(code, static code =>
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Strings", "OL", code + ".json");
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }
        catch (Exception error)
        {
            Trace.WriteLine("Overlay Text Error: " + error.Message);
            return new Dictionary<string, string>();
        }
    });

    /// <summary>
    /// The one language code that Translate returns keys for unchanged is always reported as
    /// translated.
    /// </summary>
    internal static bool HasTranslation(string code, string key) => code == UiStrings.fR() || Catalog(code).ContainsKey(key);

    internal static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Translate(key), args);

    internal static string Translate(string key)
    {
        var code = LocalizationManager.Current.Code;
        // For this code the key itself is the text.
        if (code == UiStrings.fR()) return key;
        return Catalog(code).TryGetValue(key, out var value) || Catalog(UiStrings.Sy()).TryGetValue(key, out value) ? value : LocalizationManager.Translate(key);
    }
}
