/*
 * Reads and writes host settings for the overlay, the workspace, or a single hand panel.
 * ReadSettings builds overlay and workspace snapshots from the deserialized project, and builds
 * panel snapshots from the stored panel entry, overlaid by the live panel when one exists.
 * WriteSettings applies scale, opacity and flag changes to the live panel, or else to the stored
 * entry. It then reapplies the panel state and returns a fresh snapshot from ReadSettings.
 * BuildKeyboardStatus joins the keyboard popup, touch mode and auto-hide states into one status
 * text.
 */
using System;
using System.IO;
using System.Linq;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Throws InvalidDataException when ValidateTarget reports a message or the panel id does not
    /// resolve; every result is filtered down to query.Keys.
    /// </summary>
    internal HostSettingsSnapshot ReadSettings(HostSettingsQuery query, string? extension = null) {
        if (ValidateTarget(query.Target, extension) is { } message) throw new InvalidDataException(message);
        if (query.Target.Kind == HostSettingsTargetKinds.Overlay || query.Target.Kind == HubScope.Workspace.Code) {
            var snapshot = HostSettingsMapper.CreateSnapshot(DeserializeProject(), query.Target, extensionSnapshot.Providers, HostCommandRevision);
            if (query.Target.Kind == HostSettingsTargetKinds.Overlay) {
                // Dynamic values depend on the connected, non-practice state and on screenDimmer.
                var dynamic = SettingsCatalog.GetSettingValues(connected && !isPractice, screenDimmer);
                // Keeps the stored values the dynamic ones don't replace and appends the dynamic ones. The
                // revision hashes the base revision together with those values, so a change in
                // dynamic state also changes the revision.
                snapshot = snapshot with { Values = snapshot.Values.Where(v => dynamic.All(d => d.Key != v.Key)).Concat(dynamic).ToArray(), Revision = HostCatalog.ComputeHash(new { snapshot.Revision, dynamic }) };
            }
            // Workspace values each pass through ApplyAutoHideSetting before filtering.
            if (query.Target.Kind == HubScope.Workspace.Code)
                snapshot = snapshot with { Values = snapshot.Values.Select(ApplyAutoHideSetting).ToArray() };
            return HostSettingsMapper.FilterSnapshot(snapshot, query.Keys);
        }

        // Any other target kind is treated as a panel, and its Id is used without a null check.
        var id = query.Target.Id!;
        var entry = ResolvePanel(id) ?? throw new InvalidDataException(UiStrings.UnknownHandTarget());
        var live = FindHandPanel(id);
        // A non-null dock parent makes opacity read-only and moves scale and opacity into a
        // restricted group named after that parent; scale stays writable.
        var reason = GetDockParent(id);
        // Without a live panel, AlwaysVisible and RevealInView read false and cannot be written.
        var values = new[] {
            CreateHostSetting(UiStrings.ScaleKey(), entry.Scale, GetPanelScale(id, 0), true, null, reason is null ? UiStrings.RuntimeGroup() : UiStrings.RestrictedGroupPrefix() + reason),
            CreateHostSetting(UiStrings.OpacityKey(), live?.Opacity ?? entry.Opacity, GetPanelOpacity(id), reason is null, reason is null ? null : UiStrings.RestrictedPanelReason(), reason is null ? UiStrings.RuntimeGroup() : UiStrings.RestrictedGroupPrefix() + reason),
            CreateHostSetting(UiStrings.PinnedKey(), live?.Pinned ?? entry.Pinned, null, true, null, UiStrings.RuntimeGroup()),
            CreateHostSetting(UiStrings.AutoHideKey(), live?.AutoHide ?? entry.AutoHide, null, true, null, UiStrings.RuntimeGroup()),
            CreateHostSetting(UiStrings.AlwaysVisibleKey(), live?.AlwaysVisible ?? false, null, live is not null, live is null ? UiStrings.UnknownHandTarget() : null, UiStrings.RuntimeGroup()),
            CreateHostSetting(UiStrings.RevealInViewKey(), live?.RevealInView ?? false, null, live is not null, live is null ? UiStrings.UnknownHandTarget() : null, UiStrings.RuntimeGroup())
        };
        return HostSettingsMapper.FilterSnapshot(new(query.Target, HostCommandRevision, values), query.Keys);
    }
    CapabilityResult WriteSettings(HostSettingsWrite args) {
        var id = args.Target.Id!;
        // CanMutatePanel gates the write and supplies the error text on refusal.
        if (!CanMutatePanel(id, out var entry, out var error)) return FailureResult(error!);
        // ToDictionary throws on duplicate keys, and ordinal comparison makes keys case-sensitive.
        var changeSet = new ChangeSet { changes = args.Changes.ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal) };
        var live = FindHandPanel(id);
        var pinned = TryGetBoolChange(UiStrings.PinnedKey(), ref changeSet);
        var autoHide = TryGetBoolChange(UiStrings.AutoHideKey(), ref changeSet);
        var alwaysVisible = TryGetBoolChange(UiStrings.AlwaysVisibleKey(), ref changeSet);
        var revealVisible = TryGetBoolChange(UiStrings.RevealInViewKey(), ref changeSet);
        // Checked only for live panels: autoHide and alwaysVisible both given with equal values,
        // such as both true, contradict each other.
        if (live is not null && autoHide is not null && (alwaysVisible is not null && autoHide.Value == alwaysVisible.Value)) return FailureResult(UiStrings.HandVisibilityConflict());
        // A failed resize returns before any opacity or flag change has been applied.
        if (changeSet.changes.TryGetValue(UiStrings.ScaleKey(), out var requestedScale) && !TryResizePanel(id, null, null, requestedScale.GetDouble(), false, out error)) return FailureResult(error!);
        // Without a scale change, the panel's scale is reapplied through ApplyIndependentScale.
        if (!changeSet.changes.ContainsKey(UiStrings.ScaleKey())) ApplyIndependentScale(id);
        if (changeSet.changes.TryGetValue(UiStrings.OpacityKey(), out var opacity)) { if (live is not null) live.Opacity = opacity.GetDouble(); else entry.Opacity = opacity.GetDouble(); }
        if (live is not null) {
            if (pinned is not null) live.Pinned = pinned.Value;
            if (autoHide is not null) live.AutoHide = autoHide.Value;
            else if (alwaysVisible is not null) live.AutoHide = !alwaysVisible.Value;
            // AlwaysVisible is always derived from AutoHide, so it stays the inverse even when
            // neither flag changed.
            live.AlwaysVisible = !live.AutoHide;
            if (revealVisible is not null) live.RevealInView = revealVisible.Value;
        } else {
            // Stored entries keep only pinned and autoHide; alwaysVisible and revealInView changes
            // are dropped here.
            if (pinned is not null) entry.Pinned = pinned.Value;
            if (autoHide is not null) entry.AutoHide = autoHide.Value;
        }
        // Resets idle tracking, pushes the state, restamps the toolbar signature and zeroes both
        // refresh counters.
        entry.Idle.Reset(); ApplyPanelState(id, entry, false); entry.Toolbar.Painted = UiStrings.LayoutSignature(); nextUi = nextAccessories = 0;
        // The returned snapshot is read back with no key list after all changes.
        return new(true, ExtensionJson.Value(new { changed = true, snapshot = ReadSettings(new(args.Target, null)) }), null);
    }
    string BuildKeyboardStatus() => string.Concat(Project.KeyboardAutoPopup ? UiStrings.KeyboardAutoPopup() : UiStrings.KeyboardManual(), UiStrings.StatusSeparator(), desktopInput.TouchMode ? UiStrings.TouchModeOn() : UiStrings.TouchModeOff(), UiStrings.StatusSeparator(),
        Project.KeyboardAutoHideEnabled ? $"{UiStrings.KeyboardHidePrefix()}{Project.KeyboardHideSeconds}{UiStrings.KeyboardHideSuffix()}" : UiStrings.KeyboardHideDisabled());
}
