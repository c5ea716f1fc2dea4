/*
 * Converts between the hub project model and the host settings protocol. BuildDescriptors defines
 * the overlay-level and workspace-level settings and appends those from SettingsCatalog.
 * BuildValues reads the current project into values for one target, which is either the overlay or
 * a single workspace, and throws for any malformed target. CreateSnapshot adds a revision to those
 * values, and FilterSnapshot narrows them to the requested keys. ApplyWriteCopy validates a write,
 * checks its target by running BuildValues, and then applies the changes to a copy through
 * ApplyChanges, so the caller's project is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace Launcher;

internal static class HostSettingsMapper
{
    /// <summary>
    /// The returned array lists the overlay descriptors in the order written below, followed by the
    /// catalog descriptors.
    /// </summary>
    internal static HostSettingDescriptor[] BuildDescriptors()
    {
        // The system language code comes first, ahead of every available language, so following
        // the system language is one of the offered choices.
        var languageChoices = new[] { LocalizationManager.System.Code }
            .Concat(LocalizationManager.Available.Select(language => language.Code))
            .ToArray();
        // Entries built through CreateDescriptor carry a single slot and the General group. The
        // seated-overlay entries are constructed directly so they can carry two slots and the
        // Display or Advanced group.
        HostSettingDescriptor[] overlay =
        [
            CreateDescriptor(HubSettingKeys.Language, "strGeneral", "slotUi", LocalizationManager.System.Code,
                choices: languageChoices),
            CreateDescriptor(HubSettingKeys.InterfaceFontScale, "strGeneral", "slotUi", 1, .8, 1.25, .05),
            CreateDescriptor(HubSettingKeys.ReduceMotion, "strReduceMotion", "slotUi", false),
            CreateDescriptor(HubSettingKeys.KeyboardLayout, "strGeneral", "slotUi", 1, 0, 2, 1),
            CreateDescriptor(HubSettingKeys.Performance, "strGeneral", "slotCapture", 0, 0, 2, 1),
            CreateDescriptor(HubSettingKeys.CaptureBrightness, "strGeneral", "slotCapture", 1, .25, 2d),
            CreateDescriptor(HubSettingKeys.CaptureSharpness, "strGeneral", "slotCapture", 0.75d, 0, 1d),
            CreateDescriptor(HubSettingKeys.SimulatedHdr, "strGeneral", "slotCapture", 0, 0, 2, 1),
            CreateDescriptor(HubSettingKeys.DesktopTouchMode, "strGeneral", "slotTouch", DesktopTouchMode.Disabled.Code,
                choices: [DesktopTouchMode.Disabled.Code, DesktopTouchMode.Enabled.Code]),
            CreateDescriptor(HubSettingKeys.Selection, "strGeneral", "slotWorkspace", DesktopTouchMode.Disabled.Code,
                choices: [DesktopTouchMode.Disabled.Code, DesktopTouchMode.Enabled.Code],
                editable: false),
            CreateDescriptor(HubSettingKeys.WindowAutoHide, "strGeneral", "slotWorkspace", false),
            CreateDescriptor(HubSettingKeys.WindowAutoHideSeconds, "strGeneral", "slotWorkspace", 5, 1, 300, 1),
            CreateDescriptor(HubSettingKeys.WindowArrangementStyle, "strGeneral", "slotWorkspace",
                WindowArrangementStyle.Absolute.Code,
                choices: [WindowArrangementStyle.Absolute.Code, WindowArrangementStyle.Stage.Code]),
            CreateDescriptor(HubSettingKeys.WindowOpacity, "strGeneral", "slotWorkspace", 1, 0.1, 1d),
            new HostSettingDescriptor(HubSettingKeys.SeatedOverlayAnchorBone, "strAdvanced",
                new[] { HostSlots.SeatedOverlay.Slot, HostSlots.SeatedOverlay.Selectable },
                ExtensionJson.Value(1), true, "live", ProjectSettingGroups.Display,
                0.45, 2d, null, null, null, global::MitaFen.ProductInfo.Name),
            new HostSettingDescriptor(HubSettingKeys.SeatedOverlayOpacity, "strAdvanced",
                new[] { HostSlots.SeatedOverlay.Slot, HostSlots.SeatedOverlay.Selectable },
                ExtensionJson.Value(1), true, "live", ProjectSettingGroups.Advanced,
                0.1, 1d, null, null, null, global::MitaFen.ProductInfo.Name),
            new HostSettingDescriptor(HubSettingKeys.SeatedOverlayUseBodyAnchor, "strAdvanced",
                new[] { HostSlots.SeatedOverlay.Slot, HostSlots.SeatedOverlay.Selectable }, ExtensionJson.Value(false),
                true, "live", ProjectSettingGroups.Advanced, null, null, null, null, null,
                global::MitaFen.ProductInfo.Name),
            new HostSettingDescriptor(HubSettingKeys.SeatedOverlayUseBodyOrientation, "strAdvanced",
                new[] { HostSlots.SeatedOverlay.Slot, HostSlots.SeatedOverlay.Selectable }, ExtensionJson.Value(false),
                true, "live", ProjectSettingGroups.Advanced, null, null, null, null, null,
                global::MitaFen.ProductInfo.Name),
            new HostSettingDescriptor(HubSettingKeys.SeatedOverlayGazeEnabled, "strAdvanced",
                new[] { HostSlots.SeatedOverlay.Slot, HostSlots.SeatedOverlay.Selectable }, ExtensionJson.Value(true),
                true, "live", ProjectSettingGroups.Advanced, null, null, null, null, null,
                global::MitaFen.ProductInfo.Name),
            new HostSettingDescriptor(HubSettingKeys.SeatedOverlayKeyboardNavigationEnabled, "strAdvanced",
                new[] { HostSlots.SeatedOverlay.Slot, HostSlots.SeatedOverlay.Selectable }, ExtensionJson.Value(true),
                true, "live", ProjectSettingGroups.Advanced, null, null, null, null, null,
                global::MitaFen.ProductInfo.Name)
        ];
        return overlay.Concat(SettingsCatalog.GetDescriptors()).ToArray();
    }

    /// <summary>
    /// Produces one value per setting for the target. Any other target kind, a mismatched id, or an
    /// unknown workspace throws InvalidDataException.
    /// </summary>
    internal static HostSettingValue[] BuildValues(
        HubProject project,
        HostTarget target,
        HostProviderState[] providers)
    {
        var result = new List<HostSettingValue>();
        // Records the project's value as Configured and lets a matching provider override
        // Effective.
        void Add(
            string key,
            object value,
            string? slot = null,
            string scope = "configuration",
            bool editable = true,
            string? reason = null)
        {
            // A provider counts only if its slot equals the given slot and it is both selected and
            // available. Settings added without a slot match only a provider whose Slot is also
            // null.
            var provider = providers.FirstOrDefault(state =>
                state.Slot == slot && state.Selected && state.Available);
            var configured = ExtensionJson.Value(value);
            // Effective uses the provider's cloned value when one matched, otherwise the
            // configured value. Source then becomes "host:" plus the provider's extension id and
            // key; otherwise it is the given scope.
            result.Add(new HostSettingValue(key, configured, provider?.Value.Clone() ?? configured,
                provider is null ? scope : $"host:{provider.ExtensionId}:{provider.Key}", editable, reason));
        }

        if (target.Kind == HostSettingsTargetKinds.Overlay)
        {
            // An overlay target must use the overlay code as its id and must not name a workspace.
            if (!string.Equals(target.Id, HostSettingsTargetKinds.Overlay, StringComparison.Ordinal) ||
                target.WorkspaceId is not null)
            {
                throw new InvalidDataException("The host settings target is invalid.");
            }
            Add(HubSettingKeys.Language, LocalizationManager.Selection);
            // Language is patched after Add, so Effective reports the resolved current language
            // rather than the stored selection. For example, if the selection is the system code,
            // Configured holds that code, while Effective holds the resolved language and Source
            // is core-default.
            var index = result.Count - 1;
            result[index] = result[index] with
            {
                Effective = ExtensionJson.Value(LocalizationManager.Current.Code),
                Source = LocalizationManager.Selection == LocalizationManager.System.Code
                    ? "core-default" : "configuration"
            };
            Add(HubSettingKeys.InterfaceFontScale, project.InterfaceFontScale);
            // These three pass their own key as the slot, so a provider registered under that key
            // can supply the effective value.
            Add(HubSettingKeys.ReduceMotion, project.ReduceMotion, HubSettingKeys.ReduceMotion);
            Add(HubSettingKeys.KeyboardLayout, project.KeyboardLayout, HubSettingKeys.KeyboardLayout);
            Add(HubSettingKeys.Performance, project.CapturePerformance, HubSettingKeys.Performance);
            Add(HubSettingKeys.CaptureBrightness, project.CaptureBrightness);
            Add(HubSettingKeys.CaptureSharpness, project.CaptureSharpness);
            Add(HubSettingKeys.SimulatedHdr, project.SimulatedHdr);
            // The project stores touch mode as a boolean, which is reported here as the matching
            // mode code.
            Add(HubSettingKeys.DesktopTouchMode,
                project.DesktopTouchMode ? DesktopTouchMode.Enabled.Code : DesktopTouchMode.Disabled.Code);
            // Catalog values follow the overlay values in the same result.
            result.AddRange(SettingsCatalog.GetSettingValues(false, null));
            return [.. result];
        }

        if (target.Kind != HubScope.Workspace.Code)
            throw new InvalidDataException("The host settings target is invalid.");
        // A workspace target must use the workspace code as its id and must carry a workspace id
        // that matches exactly one workspace in the project.
        if (target.Id != HubScope.Workspace.Code || target.WorkspaceId is not { } id)
            throw new InvalidDataException("The host settings target is invalid.");
        var workspace = project.Workspaces.SingleOrDefault(workspace => workspace.Id == id) ??
                        throw new InvalidDataException("The host settings target is invalid.");
        // This setting is fixed: it has no slot, application scope, is not editable, and carries
        // the reason core-fixed. Its value mirrors the project's touch mode.
        Add(HubSettingKeys.Selection,
            project.DesktopTouchMode ? DesktopTouchMode.Enabled.Code : DesktopTouchMode.Disabled.Code,
            null, "application", false, "core-fixed");
        Add(HubSettingKeys.WindowAutoHide, workspace.AutoHide);
        // A workspace without its own seconds falls back to the project-wide value and reports
        // global scope. For example, if the workspace has null and the project has 5, the value is
        // 5 with scope global.
        Add(HubSettingKeys.WindowAutoHideSeconds,
            (int?)workspace.AutoHideSeconds ?? project.WorkspaceAutoHideSeconds,
            scope: workspace.AutoHideSeconds is null ? "global" : "configuration");
        // The stored StageMode boolean is reported as an arrangement style code.
        Add(HubSettingKeys.WindowArrangementStyle,
            workspace.StageMode ? WindowArrangementStyle.Stage.Code : WindowArrangementStyle.Absolute.Code);
        Add(HubSettingKeys.WindowOpacity, workspace.Opacity);
        return [.. result];
    }

    /// <summary>
    /// Builds the desired snapshot without committing it.
    /// </summary>
    internal static HostSettingsSnapshot CreateSnapshot(
        HubProject project,
        HostTarget target,
        HostProviderState[] providers,
        string? revision = null)
    {
        // Building the values first means an invalid target throws before any revision is
        // computed.
        var values = BuildValues(project, target, providers);
        return new(target,
            revision ?? HostCatalog.ComputeHash(new { project, LocalizationManager.Selection, providers }), values);
    }

    internal static HostSettingsSnapshot FilterSnapshot(
        HostSettingsSnapshot snapshot,
        string[]? keys)
    {
        // A null key list means no filtering.
        if (keys is null) return snapshot;
        // The list is rejected if it has more than 64 keys, contains duplicates under ordinal
        // comparison, or names a key absent from the snapshot.
        if (keys.Length > 64 || keys.Distinct(StringComparer.Ordinal).Count() != keys.Length ||
            keys.Any(key => !snapshot.Values.Any(value => value.Key == key)))
        {
            throw new InvalidDataException("The settings documents are invalid.");
        }
        return snapshot with
        {
            Values = keys.Select(k => snapshot.Values.Single(value => value.Key == k)).ToArray()
        };
    }

    internal static HubProject ApplyWriteCopy(HubProject project, HostSettingsWrite write)
    {
        // The key predicate accepts every key.
        HostCatalog.Validation.Validate(write, key => true);
        // The result is discarded; this call serves only to throw on an invalid target before
        // anything is copied.
        BuildValues(project, write.Target, []);
        // A JSON round trip produces a separate copy, so the caller's project is untouched.
        // Anything that does not serialize is absent from the copy.
        HubProject updated = JsonSerializer.Deserialize<HubProject>(
            JsonSerializer.Serialize(project))!;
        ApplyChanges(updated, write);
        return updated;
    }

    internal static HostSettingDescriptor CreateDescriptor(
        string key, string title, string? slot, object defaultValue,
        double? minimum = null, double? maximum = null, double? step = null, string[]? choices = null,
        bool editable = true) => new(key, title, [slot], ExtensionJson.Value(defaultValue),
            editable, "live",
            editable ? ProjectSettingGroups.General : null,
            minimum, maximum, step, null, choices, global::MitaFen.ProductInfo.Name);

    /// <summary>
    /// Mutates the project in place. The workspace-only keys dereference workspace without a null
    /// check, so they need a target that names an existing workspace; ApplyWriteCopy checks this
    /// first through BuildValues.
    /// </summary>
    internal static void ApplyChanges(HubProject project, HostSettingsWrite write)
    {
        var workspace = project.Workspaces.SingleOrDefault(workspace =>
            workspace.Id == write.Target.WorkspaceId);
        // Changes apply in order, so a later change to the same key wins. If a change throws, the
        // earlier changes remain applied.
        foreach (var change in write.Changes)
        {
            switch (change.Key)
            {
                case HubSettingKeys.Language:
                    // Language is only validated here and is not stored on the project. It throws
                    // unless the value is the system code or an available language code.
                    if (change.Value.GetString() != LocalizationManager.System.Code &&
                        LocalizationManager.Available.All(language => language.Code != change.Value.GetString()))
                    {
                        throw new InvalidDataException("The language setting is unavailable.");
                    }
                    break;
                case HubSettingKeys.InterfaceFontScale:
                    project.InterfaceFontScale = change.Value.GetDouble();
                    break;
                case HubSettingKeys.ReduceMotion:
                    project.ReduceMotion = change.Value.GetBoolean();
                    break;
                case HubSettingKeys.KeyboardLayout:
                    project.KeyboardLayout = change.Value.GetInt32();
                    break;
                case HubSettingKeys.Performance:
                    project.CapturePerformance = change.Value.GetInt32();
                    break;
                case HubSettingKeys.CaptureBrightness:
                    project.CaptureBrightness = change.Value.GetDouble();
                    break;
                case HubSettingKeys.CaptureSharpness:
                    project.CaptureSharpness = change.Value.GetDouble();
                    break;
                case HubSettingKeys.SimulatedHdr:
                    project.SimulatedHdr = change.Value.GetInt32();
                    break;
                case HubSettingKeys.DesktopTouchMode:
                    // Any string other than the enabled code turns touch mode off.
                    project.DesktopTouchMode =
                        change.Value.GetString() == DesktopTouchMode.Enabled.Code;
                    break;
                case HubSettingKeys.WindowAutoHide:
                    workspace!.AutoHide = change.Value.GetBoolean();
                    // Enabling a timer must never save a disabled second counter.
                    if (workspace.AutoHide &&
                        (workspace.AutoHideSeconds ?? project.WorkspaceAutoHideSeconds) == 0)
                    {
                        // For example, if AutoHide is turned on while the workspace has no seconds
                        // and the project value is 0, the workspace gets 5, the same as the
                        // descriptor default.
                        workspace.AutoHideSeconds = 5;
                    }
                    break;
                case HubSettingKeys.WindowAutoHideSeconds:
                    // Storing a per-workspace value makes BuildValues report configuration scope
                    // instead of global.
                    workspace!.AutoHideSeconds = change.Value.GetInt32();
                    break;
                case HubSettingKeys.WindowArrangementStyle:
                    // Only the stage code selects stage mode; any other string selects absolute.
                    workspace!.StageMode =
                        change.Value.GetString() == WindowArrangementStyle.Stage.Code;
                    break;
                case HubSettingKeys.WindowOpacity:
                    workspace!.Opacity = change.Value.GetDouble();
                    break;
                default:
                    // Any key not listed above is rejected, including Selection and the
                    // seated-overlay keys.
                    throw new InvalidDataException("The settings documents are invalid.");
            }
        }
    }
}
