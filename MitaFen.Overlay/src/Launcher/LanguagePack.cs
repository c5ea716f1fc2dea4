/*
 * Shape of a language pack: schema version, language code, native display name, culture name, font
 * list, and a table of strings keyed by ordinal comparison.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Launcher
{
    internal sealed class LanguagePack
    {
        public int SchemaVersion { get; set; } = 1;
        public string Code { get; set; } = "";
        public string NativeName { get; set; } = "";
        public string Culture { get; set; } = "";
        public string FontFamily { get; set; } = "Segoe UI, Microsoft JhengHei UI, Microsoft YaHei UI, sans-serif";
        public Dictionary<string, string> Strings { get; set; } = new(StringComparer.Ordinal);
    }
}
