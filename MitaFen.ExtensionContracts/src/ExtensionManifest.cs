/*
 * Holds an extension's manifest as one immutable record with value equality.
 */
namespace MitaFen.ExtensionContracts;

/// <summary>
/// Positional; the last four parameters default to null, so callers may omit description key, icon,
/// preview and license file.
/// </summary>
public sealed record ExtensionManifest(
    int ManifestVersion,
    string Id,
    string Version,
    string NameKey,
    string Author,
    string DefaultLanguage,
    Dictionary<string, string> Languages,
    ApiRange Api,
    int DataVersion,
    RuntimeEntry Runtime,
    Contributions Contributes,
    Capabilities Capabilities,
    string[] RequiredFeatures,
    string? DescriptionKey = null,
    string? Icon = null,
    string? Preview = null,
    string? LicenseFile = null);
