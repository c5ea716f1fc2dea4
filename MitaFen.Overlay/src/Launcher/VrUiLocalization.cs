/*
 * Turns UI text into the chosen language. LocalizationManager loads two embedded packs, the
 * zh-Hant source and English, plus any valid JSON packs in a directory. It then picks one from a
 * saved or Windows language and publishes a new Translator for it. Each Translator layers source,
 * English and chosen strings, and translates either by key or by the source text itself: whole
 * strings first, then placeholder templates, then the longest known phrases. SelectLanguage
 * rebuilds the translator whenever the choice or the pack table changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using App.Controls;
using Localization;
namespace Launcher
{
    /// <summary>
    /// Only the concurrent cache changes after construction, so one instance can be read from many
    /// threads while LocalizationManager swaps in replacements.
    /// </summary>
    internal sealed class Translator
    {
        /// <summary>
        /// Trie node: each edge is one character of a source phrase, and Value is set only where a
        /// whole phrase ends.
        /// </summary>
        internal sealed class PhraseNode { public string Value; public readonly Dictionary<char, PhraseNode> Children = new(); }
        private readonly IReadOnlyDictionary<string, string> strings;
        private readonly PhraseNode phrases = new();
        private readonly IReadOnlyDictionary<string, string> sourceKeys;
        private readonly ConcurrentDictionary<string, string> cache = new(StringComparer.Ordinal);
        /// <summary>
        /// Source strings with {n} placeholders as anchored patterns, kept in source-pack order;
        /// the first that matches wins.
        /// </summary>
        private readonly List<(Regex Pattern, string Translation)> templates = new();
        public string Code { get; }
        public string NativeName { get; }
        public CultureInfo Culture { get; }
        public string FontFamily { get; }
        public bool RightToLeft => Culture.TextInfo.IsRightToLeft;
        public int Revision { get; }
        public Translator(LanguagePack pack, LanguagePack english, LanguagePack source, int revision)
        {
            Code = pack.Code; NativeName = pack.NativeName; Culture = CultureInfo.GetCultureInfo(pack.Culture); FontFamily = pack.FontFamily; Revision = revision;
            // Later layers overwrite earlier ones, so a key missing from the pack falls back to
            // English, then to the source text.
            var merged = new Dictionary<string, string>(source.Strings, StringComparer.Ordinal);
            foreach (var item in english.Strings) merged[item.Key] = item.Value;
            foreach (var item in pack.Strings) merged[item.Key] = item.Value;
            strings = merged;
            // When several keys share one source text, the first key in enumeration order is kept.
            sourceKeys = source.Strings.GroupBy(x => x.Value, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.First().Key, StringComparer.Ordinal);
            foreach (var item in source.Strings)
            {
                // merged holds every source key. Entries left identical to the source need no
                // template or phrase, since unmatched text passes through unchanged.
                var sourceText = item.Value; var translated = merged[item.Key]; if (sourceText == translated) continue;
                var matches = Regex.Matches(sourceText, @"\{(\d+)\}");
                if (matches.Count > 0)
                {
                    // Literal pieces between placeholders are escaped, and each placeholder number
                    // is wrapped between UiStrings.To() and UiStrings.TP(); TranslateUncached
                    // later reads captures by the group name "p" plus that number.
                    var pos = 0; var expression = new StringBuilder(@"^");
                    foreach (Match match in matches) { expression.Append(Regex.Escape(sourceText.Substring(pos, match.Index - pos))).Append(UiStrings.To() + match.Groups[1].Value + UiStrings.TP()); pos = match.Index + match.Length; }
                expression.Append(Regex.Escape(sourceText[pos..])).Append('$');
                    // Anchored at both ends, so a template applies only when it covers the whole
                    // input; NonBacktracking keeps matching linear in input length.
                    templates.Add((new Regex(expression.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking), translated));
                    continue;
                }
                var node = phrases;
                // A later source entry with the same text overwrites the translation stored at its
                // end node.
                foreach (var ch in sourceText) { if (!node.Children.TryGetValue(ch, out var child)) node.Children[ch] = child = new(); node = child; }
                node.Value = translated;
            }
        }
        public string Lookup(string key) => strings.TryGetValue(key, out var value) ? value : key;
        public string Translate(string text)
        {
            if (text.Length == 0) return text;
            // Exact source text goes straight to its key, so the layered value is returned without
            // template or trie work.
            if (sourceKeys.TryGetValue(text, out var key)) return Lookup(key);
            // Only text with a character in U+4E00–U+9FFF is processed further; anything else is
            // returned unchanged.
            if (!text.Any(ch => ch is >= '\u4e00' and <= '\u9fff')) return text;
            if (cache.TryGetValue(text, out var cached)) return cached;
            var result = TranslateUncached(text);
            // Clearing everything bounds the cache without tracking age; TryAdd ignores a text
            // another thread already stored.
            if (cache.Count >= 2_048) cache.Clear();
            cache.TryAdd(text, result);
            return result;
        }
        private string TranslateUncached(string source)
        {
            foreach (var template in templates)
            {
                var match = template.Pattern.Match(source);
                if (!match.Success) continue;
                // Each {n} in the translation is replaced by its captured text, itself translated.
                // Example: source "X{0}Y" translated "{0} Z"; input "X123Y" captures "123", which
                // has no CJK character, giving "123 Z".
                return Regex.Replace(template.Translation, @"\{(\d+)\}", m =>
                {
                    var part = match.Groups["p" + m.Groups[1].Value].Value;
                    // A capture as long as the whole input is returned as is; translating it would
                    // call Translate on the same text again without end.
                    return part.Length < source.Length ? Translate(part) : part;
                });
            }
            // Greedy longest match: from each position the trie is followed as far as the input
            // allows, keeping the last phrase end. With phrases "ab" and "abc", input "abcd" emits
            // the translation of "abc", then copies "d".
            var output = new StringBuilder(); var i = 0;
            while (i < source.Length)
            {
                var node = phrases; string match = null; var end = i;
                for (var j = i; j < source.Length && node.Children.TryGetValue(source[j], out node); j++)
                    if (node.Value is not null) { match = node.Value; end = j + 1; }
                // Characters that start no phrase are copied one at a time, so unknown text
                // survives between translated phrases.
                if (match is null) output.Append(source[i++]); else { output.Append(match); i = end; }
            }
            return output.ToString();
        }
        /// <summary>
        /// Formats with the pack's culture; Validate checks that disk packs keep each source key's
        /// placeholders.
        /// </summary>
        public string Format(string key, params object[] args) => string.Format(Culture, Lookup(key), args);
        public string ConnectionFailed => Lookup(UiStrings.ConnectionFailed());
        public string ExtensionFailed => Lookup(UiStrings.ExtensionFailed());
    }
    /// <summary>
    /// Current is read with Volatile so readers see a fully built translator after SelectLanguage
    /// publishes one.
    /// </summary>
    internal static class LocalizationManager
    {
        private static readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
        /// <summary>
        /// Both come from embedded resources during type initialization; if Load throws, the type
        /// cannot be used.
        /// </summary>
        private static readonly LanguagePack source = Load("zh-Hant"), english = Load("en");
        private static Dictionary<string, LanguagePack> packs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Until a selection runs, the source pack translates to itself with English filling gaps.
        /// </summary>
        private static Translator current = new(source, english, source, 0);
        private static int revision;
        public static Translator Current => Volatile.Read(ref current);
        public static string Selection { get; private set; } = "System";
        /// <summary>
        /// The follow-Windows choice. Its Code is the value Selection holds while it is chosen.
        /// </summary>
        public static class System { public const string Code = "System"; }
        public static string DirectoryPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "Localization");
        /// <summary>
        /// A sorted copy, so callers never hold the dictionary that LoadPacks replaces.
        /// </summary>
        public static IReadOnlyList<LanguagePack> Available => packs.Values.OrderBy(x => x.Code, StringComparer.Ordinal).ToArray();
        public static string WindowsLanguage { get; private set; } = DisplayLanguage().Name;
        public static string PreferencePath { get; private set; } = Path.Combine(Roots.Root, "language.json");
        public static IReadOnlyList<string> Errors { get; private set; } = Array.Empty<string>();
        [DllImport("kernel32.dll")] private static extern ushort GetUserDefaultUILanguage();
        public static string Translate(string text) => Current.Translate(text);
        public static string Lookup(string key) => Current.Lookup(key);
        public static string Ready => Lookup(UiStrings.Ready());
        /// <summary>
        /// Matches only the literal prefix followed by digits, with optional surrounding
        /// whitespace.
        /// </summary>
        private static readonly Regex monitorTitle = new(@"^\s*螢幕\d+\s*$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        public static string TranslateTitle(string value, bool preserve) => preserve || !monitorTitle.IsMatch(value) ? value : Translate(value);
        public static string CurrentLabel => Selection == "System" ? Lookup("跟隨 Windows") : Current.NativeName;
        public static void Initialize(bool load = true, string directory = null, string systemLanguage = null, string preferencePath = null)
        {
            DirectoryPath = directory ?? Path.Combine(AppContext.BaseDirectory, "Localization");
            PreferencePath = preferencePath ?? Path.Combine(Roots.Root, "language.json");
            WindowsLanguage = systemLanguage ?? DisplayLanguage().Name; Selection = "System";
            if (load && File.Exists(PreferencePath))
                try { using var doc = JsonDocument.Parse(File.ReadAllText(PreferencePath)); Selection = doc.RootElement.GetProperty("Language").GetString() ?? "System"; }
                catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException) { Trace.WriteLine("語言偏好設定無法讀取：" + ex.Message); }
            LoadPacks();
        }
        public static void LoadPacks()
        {
            // Embedded packs seed the table and a disk pack with the same code replaces them,
            // since duplicates are counted only among disk files.
            var loaded = new Dictionary<string, LanguagePack>(StringComparer.OrdinalIgnoreCase) { [source.Code] = source, [english.Code] = english };
            var errors = new List<string>(); var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(DirectoryPath))
                    foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                        try
                        {
                            // Files over 2 MiB are rejected before reading.
                            if (new FileInfo(file).Length > 2_097_152) throw new InvalidDataException("語言套件超過大小上限。");
                            var pack = JsonSerializer.Deserialize<LanguagePack>(File.ReadAllText(file), json) ?? throw new InvalidDataException("語言檔是空檔。");
                            Validate(pack);
                            if (!used.Add(pack.Code)) throw new InvalidDataException("重複語言代碼：" + pack.Code);
                            loaded[pack.Code] = pack;
                        }
                        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ArgumentException or UnauthorizedAccessException) { errors.Add(Path.GetFileName(file) + "：" + ex.Message); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { errors.Add(ex.Message); }
            // The table is swapped in whole, then the current choice is resolved again so added or
            // removed packs take effect.
            packs = loaded; Errors = errors; SelectLanguage(Selection);
            foreach (var error in errors) Trace.WriteLine("略過語言套件 " + error);
        }
        /// <summary>
        /// Sorted tokens ignore order but not count: "{1} {0}" and "{0}-{1}" both give
        /// ["{0}","{1}"], while "{0} {0}" does not.
        /// </summary>
        private static string[] Formats(string text) => Regex.Matches(text, @"\{\d+\}").Select(x => x.Value).Order().ToArray();
        private static void Validate(LanguagePack pack)
        {
            if (pack.SchemaVersion != 1 || string.IsNullOrWhiteSpace(pack.Code) || pack.Code.Length > 40 || string.IsNullOrWhiteSpace(pack.NativeName) || pack.NativeName.Length > 80 || string.IsNullOrWhiteSpace(pack.Culture) || string.IsNullOrWhiteSpace(pack.FontFamily) || pack.FontFamily.Length > 200 || pack.Strings is null) throw new InvalidDataException("語言套件檔頭無效。");
            _ = CultureInfo.GetCultureInfo(pack.Culture);
            foreach (var item in pack.Strings)
            {
                if (item.Value is null || item.Value.Length > 8192) throw new InvalidDataException("語言套件鍵值無效：" + item.Key);
                // Keys absent from the source pack get only the length check, since no
                // placeholders are known for them.
                if (source.Strings.TryGetValue(item.Key, out var sourceText))
                {
                    var expected = Formats(sourceText);
                    if (!expected.SequenceEqual(Formats(item.Value))) throw new InvalidDataException("語言修訂改變了格式參數：" + item.Key);
                    // Placeholder sets can match while braces are still malformed, as in "{0} }";
                    // parsing rejects that here instead of in Format at run time.
                    if (expected.Length != 0)
                        try { _ = global::System.Text.CompositeFormat.Parse(item.Value); }
                        catch (FormatException ex) { throw new InvalidDataException(UiStrings.TV() + item.Key, ex); }
                }
            }
        }
        public static void SelectLanguage(string code)
        {
            Selection = string.IsNullOrWhiteSpace(code) ? "System" : code;
            var resolved = Selection == "System" ? ResolveLanguage(WindowsLanguage) : Selection;
            // A choice with no loaded pack falls back to English.
            if (!packs.TryGetValue(resolved, out var selected)) selected = english;
            // Each selection builds a Translator with an empty cache and a higher revision, then
            // publishes it in one write.
            Volatile.Write(ref current, new(selected, english, source, Interlocked.Increment(ref revision)));
        }
        /// <summary>
        /// Returns the first found of: an exact pack code, a pack named after a parent culture, a
        /// pack whose culture shares that parent, a pack with the same two-letter language, else
        /// "en". Example: "fr-CA" with only an "fr-FR" pack reaches parent "fr", which that pack's
        /// culture shares.
        /// </summary>
        public static string ResolveLanguage(string preferred)
        {
            if (packs.ContainsKey(preferred)) return preferred;
            try
            {
                var info = CultureInfo.GetCultureInfo(preferred);
                var parent = info.Parent;
                // The invariant culture has an empty name and ends the walk.
                while (parent.Name.Length > 0)
                {
                    if (packs.ContainsKey(parent.Name)) return parent.Name;
                    var match = packs.Values.FirstOrDefault(x => CultureInfo.GetCultureInfo(x.Culture).Parent.Name == parent.Name);
                    if (match is not null) return match.Code;
                    parent = parent.Parent;
                }
                var sameLanguage = packs.Values.FirstOrDefault(x => CultureInfo.GetCultureInfo(x.Culture).TwoLetterISOLanguageName == info.TwoLetterISOLanguageName);
                if (sameLanguage is not null) return sameLanguage.Code;
            }
            catch (CultureNotFoundException) { }
            return "en";
        }
        public static void SavePreference()
        {
            // Writing a temporary file and moving it over the target replaces the preference
            // whole, so a failed write leaves the old file in place.
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath + ".tmp", JsonSerializer.Serialize(new LanguagePreference<string>(Selection), json));
            File.Move(PreferencePath + ".tmp", PreferencePath, true);
        }
        private static LanguagePack Load(string code)
        {
            // A missing resource or a null deserialization result throws.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MitaFen.Overlay.Localization." + code + ".json") ?? throw new InvalidOperationException("內嵌語言缺失：" + code);
            return JsonSerializer.Deserialize<LanguagePack>(stream, json) ?? throw new InvalidOperationException("內嵌語言損毀");
        }
        private static CultureInfo DisplayLanguage()
        {
            // The Windows UI language identifier is used as an LCID; one .NET doesn't know falls
            // back to the current UI culture.
            try { return CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()); }
            catch (CultureNotFoundException) { return CultureInfo.CurrentUICulture; }
        }
    }
}
