/*
 * Reports which extension API versions and feature IDs this assembly offers, and checks an
 * extension's declared API range and required features against them. Describe builds a read-only
 * summary from two static tables: a version list and a feature list. Negotiate uses the same
 * tables. It either returns the highest version both sides share, formatted as "major.minor", or
 * throws an InvalidDataException built by Failure that carries a machine-readable code.
 */
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed record ExtensionFeatureSupport(string Id, string Since);
public sealed record ExtensionApiSupport(string Current, string[] Supported, int ContractAssemblyMajor, int ProtocolVersion, int[] ManifestVersions, ExtensionFeatureSupport[] Features);

/// <summary>Declares and negotiates the extension API exposed by this assembly.</summary>
public static class ExtensionCompatibility {
    /// <summary>
    /// Kept in ascending order, because both Describe and Negotiate treat the last element as the
    /// highest version.
    /// </summary>
    private static readonly Version[] versions = [new(2, 0)];
    private static readonly ExtensionFeatureSupport[] features = [
        new("ui.basic", "2.0"), new("widgets", "2.0"), new("wrist-pages", "2.0"), new("wrist.layout", "2.0"), new("actions", "2.0"),
        new("input.bindings", "2.0"), new("instance-types", "2.0"), new("management-pages", "2.0"),
        new("ui.forms", "2.0"), new("features", "2.0"), new("content-views", "2.0"), new("host.requests", "2.0"), new("host.providers", "2.0"),
        new("ui.surface", "2.0"), new("runtime.backend", "2.0"), new("sdk.base", "2.0"), new("actions.json", "2.0"), new("state.read", "2.0"), new("ui.arguments", "2.0"),
        new("ui.text", "2.0"), new("runtime.backend.events", "2.0"), new("ui.presentation", "2.0"),
        new("management.instance-pages", "2.0"), new("widgets.toolbar", "2.0"),
        new("view.window-context", "2.0"), new("host.context", "2.0"), new("host.subscriptions", "2.0"), new("view.requests", "2.0"), new("host.presentation", "2.0"), new("host.operations", "2.0"),
        new("actions.origin", "2.0"), new("management.surfaces", "2.0"),
        new("runtime.sandbox", "2.0"), new("host.files.json", "2.0"), new("host.interaction", "2.0"), new("toolbars", "2.0"),
        new("ui.surface-input", "2.0"), new("ui.surface-stream", "2.0")];

    /// <summary>
    /// The last listed version becomes Current, and each version is written with two components,
    /// giving "2.0". The protocol version is fixed at 1 and the manifest versions at [2]. The
    /// feature array is copied so callers cannot change the static table.
    /// </summary>
    public static ExtensionApiSupport Describe() {
        var ordered = versions; var hostVersion = ordered[^1];
        return new(hostVersion.ToString(2), ordered.Select(v => v.ToString(2)).ToArray(), typeof(IExtension).Assembly.GetName().Version!.Major, 1, [2], features.ToArray());
    }

    public static string Negotiate(ApiRange? range, string[]? requiredFeatures) {
        // Rejects a null range, a bound that Version.TryParse cannot read, or an empty or inverted
        // interval such as Min "2.0" with MaxExclusive "2.0".
        if (range is null || !Version.TryParse(range.Min, out var minimum) || !Version.TryParse(range.MaxExclusive, out var maximum) || minimum >= maximum) throw Failure("invalid_api_range", "扩展 API 范围无效；需要最低版本和不包含的最高版本。");
        // A version counts as shared only when the range's lower bound has major version 2 and the
        // version falls in [minimum, maximum). For example, Min "2.0" and MaxExclusive "3.0" keep
        // 2.0, while Min "1.5" keeps nothing because its major version is 1.
        var overlap = versions.Where(v => minimum.Major == 2 && minimum <= v && v < maximum).ToArray();
        if (overlap.Length == 0) throw Failure("unsupported_api", $"MOD 要求 API [{range.Min}, {range.MaxExclusive})；当前支持 {string.Join(", ", versions.Select(v => v.ToString(2)))}。保留 MOD 与数据，使用兼容的主程序或 MOD 版本。");
        // A missing feature list is an error, but an empty array passes and simply skips the loop.
        if (requiredFeatures is null) throw Failure("invalid_required_features", "缺少 requiredFeatures 声明。");
        foreach (var feature in requiredFeatures) {
            // SingleOrDefault matches the ID exactly, with case counting. It throws if the feature
            // table ever holds two entries with the same ID.
            var support = features.SingleOrDefault(f => f.Id == feature);
            if (support is null) throw Failure("unsupported_feature", $"不支持的必需特性：{feature}");
            // Both checks below compare against a fixed 2.0 rather than parsing support.Since,
            // which appears only in the messages.
            var since = new Version(2, 0);
            if (overlap[^1] < since) throw Failure("unsupported_feature_version", $"特性 {feature} 需要 API {support.Since}；MOD 声明的范围不包含可用版本。");
            if (minimum < since) throw Failure("feature_minimum_required", $"特性 {feature} 需要声明最低 API {support.Since}。");
        }
        return overlap[^1].ToString(2);
    }

    /// <summary>
    /// The code appears in the message text and is also stored under
    /// Data["extensionCompatibilityCode"], so callers can branch on it without parsing the message.
    /// </summary>
    private static InvalidDataException Failure(string code, string message) => new(code + ": " + message) { Data = { ["extensionCompatibilityCode"] = code } };
}
