/*
 * Builds the status and live snapshots that ExtensionService reports for installed extensions,
 * records per-source load errors, and copies widget instances. Status and Live read the loaded
 * entries map, and Status falls back to a minimal "invalid" record when no entry is loaded. Source
 * errors are kept in sourceErrors and filtered by dismissals and removed packages before they are
 * shown. CreateCore checks a copy request, writes the copied state as a candidate, commits the new
 * instance to the registry, and undoes the steps already done if a later one throws.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed partial class ExtensionService : IAsyncDisposable {
    private ExtensionStatus Status(InstalledExtension p) {
        bool bundled = IsBundledPath(p.SourceKey);
        // Without a loaded entry the status uses the id as its name, an empty version, state
        // "invalid", the recorded load error or a default message, and zero counts.
        if (!entries.TryGetValue(p.Id, out var e)) {
            return new ExtensionStatus(p.Id, p.Id, "", "invalid", loadErrors.GetValueOrDefault(p.Id, "扩展不可用。"), p.Enabled, false, p.CandidatePath is not null, 0, [], null, p.CodeAllowed, "", "", 0, 0) {
                GrantedCapabilities = p.GrantedCapabilities,
                IsBundled = bundled
            };
        }
        var manifest = e.Package.Manifest;
        // Actions whose toolbar is "none" are not counted. Toolbar entries are deduplicated by
        // ordinal id, so "a" listed on two toolbars counts once. The sum becomes the final
        // constructor argument.
        int actions = manifest.Contributes.Actions.Count(a => a.Toolbar != "none");
        int toolbarEntries = manifest.Contributes.Toolbars?.SelectMany(t => t.Entries).Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() ?? 0;
        // All titles are resolved for "zh-CN". Each widget registration looks up its instance type
        // with Single, which throws unless exactly one instance type matches the widget's business
        // type.
        return new ExtensionStatus(
            p.Id,
            e.Package.Text(manifest.NameKey, "zh-CN"),
            manifest.Version,
            e.State,
            e.Error,
            p.Enabled,
            manifest.Runtime.Kind == "managed",
            p.CandidatePath is not null,
            e.Process?.ProcessId ?? 0,
            manifest.Contributes.Widgets.Select(w => w.Id).ToArray(),
            manifest.Contributes.Widgets.ToDictionary(w => w.Id, w => e.Package.Text(w.TitleKey, "zh-CN")),
            p.CodeAllowed,
            manifest.Author,
            manifest.DescriptionKey is { } d ? e.Package.Text(d, "zh-CN") : "",
            manifest.Contributes.WristPages.Length,
            actions + toolbarEntries) {
            // Pages with no instance type are split by surface: "vr" pages fill ManagementPages
            // and "windows" pages fill ConnectionPages, so a page allowing both appears in both.
            // ToDictionary throws on a duplicate page id.
            ManagementPages = e.Package.ManagementPages
                .Where(page => page.InstanceTypeId is null && e.Package.AllowsManagementSurface(page, "vr"))
                .ToDictionary(page => page.Id, page => e.Package.Text(page.TitleKey, "zh-CN")),
            ConnectionPages = e.Package.ManagementPages
                .Where(page => page.InstanceTypeId is null && e.Package.AllowsManagementSurface(page, "windows"))
                .ToDictionary(page => page.Id, page => e.Package.Text(page.TitleKey, "zh-CN")),
            InstanceManagementPages = e.Package.ManagementPages
                .Where(page => page.InstanceTypeId is not null)
                .Select(page => new ExtensionInstanceManagementPage(page.Id, page.InstanceTypeId, e.Package.Text(page.TitleKey, "zh-CN")) {
                    Surfaces = new[] { "vr", "windows" }.Where(s => e.Package.AllowsManagementSurface(page, s)).ToArray()
                })
                .ToArray(),
            InstanceTypes = e.Package.InstanceTypes.ToDictionary(type => type.Id, type => e.Package.Text(type.TitleKey, "zh-CN")),
            WidgetContentTypes = manifest.Contributes.Widgets.ToDictionary(w => w.Id, w => e.Package.BusinessType(w)),
            Widgets = manifest.Contributes.Widgets
                .Select(w => new ExtensionWidgetRegistration(
                    w.Id,
                    e.Package.BusinessType(w),
                    e.Package.Text(w.TitleKey, "zh-CN"),
                    e.Package.Feature("widget", w.Id),
                    e.Package.InstanceTypes.Single(t => t.Id == e.Package.BusinessType(w)).SupportsMultipleInstances) {
                    Replaces = w.Replaces
                })
                .ToArray(),
            Features = e.Package.Features
                .Select(f => new FeatureStatus(f.Id, e.Package.Text(f.TitleKey, "zh-CN"), !p.DisabledFeatures.Contains(f.Id)))
                .ToArray(),
            GrantedCapabilities = p.GrantedCapabilities,
            RequestedCapabilities = RequestedCapabilities(e),
            IsBundled = bundled
        };
    }

    /// <summary>
    /// Every capability the manifest declares, required ones first, each listed once.
    /// </summary>
    private static string[] RequestedCapabilities(Entry e) =>
        [.. e.Package.Manifest.Capabilities.Required.Concat(e.Package.Manifest.Capabilities.Optional).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// With a running process, its activation, contexts and views are used. Otherwise activation is
    /// Guid.Empty and contexts and views come from the entry's stored content.
    /// </summary>
    private ExtensionLive Live(Entry e) =>
        new ExtensionLive(
            e.Package,
            e.State,
            e.Error,
            e.Process?.Activation ?? Guid.Empty,
            e.Process?.Contexts ?? e.ContentContexts.Values.ToArray(),
            e.Process?.Views ?? ContentViews(e),
            EffectiveActions(e)) {
            ManagementContexts = ManagementContexts(e),
            DisabledFeatures = e.Installed.DisabledFeatures
        };

    /// <summary>
    /// An error is hidden once dismissed, or when a removed package has the same source key,
    /// compared case-insensitively.
    /// </summary>
    private bool ShowsSourceError(ExtensionRegistry r, KeyValuePair<string, string> p) =>
        !dismissedSourceErrors.Contains(p.Key)
        && !r.Packages.Any(e => e.SourceKey.Equals(p.Key, StringComparison.OrdinalIgnoreCase) && e.Removed);

    /// <summary>
    /// Links the error to the first non-removed package with a case-insensitively equal source key,
    /// or to null when none matches.
    /// </summary>
    private static ExtensionSourceError SourceError(ExtensionRegistry r, KeyValuePair<string, string> p) =>
        new ExtensionSourceError(p.Key, p.Value, r.Packages.FirstOrDefault(e => e.SourceKey.Equals(p.Key, StringComparison.OrdinalIgnoreCase) && !e.Removed)?.Id);

    private static bool Owns(ExtensionDirectorySource source, InstalledExtension p) => source.Owns(p.SourceKey);

    private void ReportSourceError(string path, string message) {
        // An unchanged message returns early, so StructureChanged is not raised again for the same
        // error.
        if (sourceErrors.GetValueOrDefault(path) == message) return;
        sourceErrors[path] = message;
        StructureChanged();
    }

    private static bool IsUninitializedWidgetType(Entry e, InstanceTypeContribution t) =>
        !e.Installed.InitializedWidgetTypes.Contains(t.Id);

    private static bool IsInstanceOfType(ExtensionInstance i, Entry e, InstanceTypeContribution type) =>
        i.ExtensionId == e.Installed.Id && i.TypeId == type.Id;

    /// <summary>
    /// Swaps in the package with the same id and keeps the order of the others. With no match, the
    /// content is unchanged.
    /// </summary>
    private static ExtensionRegistry WithPackage(ExtensionRegistry r, InstalledExtension next) =>
        r with { Packages = r.Packages.Select(p => p.Id == next.Id ? next : p).ToArray() };

    private async Task CreateCore(Guid sourceInstanceId, string name, Guid created, CancellationToken token) {
        ExtensionInstance source = repository.Registry.Instances.SingleOrDefault(i => i.Id == sourceInstanceId) ?? throw new InvalidOperationException("target_missing");
        if (entries.GetValueOrDefault(source.ExtensionId) is not { } e) throw new InvalidOperationException("extension_unavailable");
        InstanceTypeContribution type = e.Package.InstanceTypes.Single(t => t.Id == source.TypeId);
        if (!e.Installed.Enabled || e.Installed.Removed) throw new InvalidOperationException("请先启用扩展。");
        if (type.FeatureId is { } featureId && e.Installed.DisabledFeatures.Contains(featureId)) throw new InvalidOperationException("feature_disabled");
        // The limit of 64 counts every instance in the registry, not only this extension's.
        if (!type.SupportsMultipleInstances || repository.Registry.Instances.Length >= 64) throw new InvalidOperationException("实例数量达到上限。");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new InvalidOperationException("名称需为 1–80 个字符。");
        await Wake(e, token);
        VersionedData state = repository.ReadState(e.Installed, source.Id, e.Package.Manifest.DataVersion);
        ExtensionInstance copy = source with { Id = created, Name = name };
        bool committed = false;
        try {
            // The copy starts at revision 0 and holds a Clone of the source data instead of the
            // source's own Data value.
            await repository.WriteCandidateAsync(e.Installed, created, state with { Revision = 0, Data = state.Data.Clone() }, token);
            await repository.CommitAsync(r => r with { Instances = [.. r.Instances, copy] }, token);
            committed = true;
            if (e.Process is not null) await Restore(e, copy, token);
        } catch {
            // committed shows whether the registry already holds the copy. Rollback steps pass
            // CancellationToken.None, so the original token cannot stop the cleanup.
            if (committed) {
                await repository.CommitAsync(r => r with { Instances = r.Instances.Where(i => i.Id != created).ToArray() }, CancellationToken.None);
                if (e.Process is not null) {
                    try {
                        // A failure to notify the process faults the entry, and the original
                        // exception is still rethrown.
                        await e.Process.CallAsync<InstanceDeleted>("instance.deleted", new InstanceDeleted(created), CancellationToken.None);
                    } catch (Exception unwind) {
                        await Fault(e, unwind);
                    }
                }
            }
            // The candidate state is deleted on every failure path, whether or not the commit ran,
            // before the original exception is rethrown.
            await repository.DeleteInstanceStateAsync(source.ExtensionId, created, CancellationToken.None);
            throw;
        }
    }
}
