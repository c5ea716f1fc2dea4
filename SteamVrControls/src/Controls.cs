/*
 * Exposes the host's audio output and microphone volume and mute settings and display brightness
 * as actions and compact UI views, plus a sleep mode that dims brightness to a chosen level and
 * later writes the saved value back. Read pulls the host catalog and a settings snapshot. Publish
 * turns that state into action states for every registered instance and into documents for every
 * visible view. The host entry points, the once-a-second poll and host events each hold a
 * single-entry semaphore while they read, write or publish, so these never interleave. Sleep
 * toggles can finish asynchronously: the write's operation id is parked until a matching host
 * event arrives and CompleteSleep judges the outcome.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace SteamVrControls;

public sealed class Controls : ExtensionBase, IExtensionHostEvents, IExtensionManagement
{
    /// <summary>
    /// The one host target used for every catalog filter, settings query and write; Read rejects a
    /// snapshot that reports any other target.
    /// </summary>
    public static readonly HostTarget Target = new(
        "application",
        "application",
        null
    );

    /// <summary>
    /// The rest of the class indexes this array by position: 0 and 1 are output volume and mute, 2
    /// and 3 are microphone volume and mute, 4 is brightness. Reordering it changes which setting
    /// each view cell, audio row and sleep step uses.
    /// </summary>
    public static readonly Control[] Items =
    [
        new("output-volume", "outputVolume", "steamvr.outputVolume"),
        new("output-muted", "outputMuted", "steamvr.outputMuted", true),
        new("microphone-volume", "microphoneVolume", "steamvr.microphoneVolume"),
        new("microphone-muted", "microphoneMuted", "steamvr.microphoneMuted", true),
        new("brightness", "brightness", "steamvr.brightness")
    ];

    /// <summary>
    /// Per-instance shortcut actions that flip the boolean named on the right; InvokeAsync rewrites
    /// them into a normal toggle or sleep-mode request carrying the inverted current value.
    /// </summary>
    private static readonly (string Action, string ControlAction)[] Shortcuts =
    [
        ("toggle-microphone", "microphone-muted"),
        ("toggle-output", "output-muted"),
        ("toggle-sleep", "sleep-mode")
    ];

    /// <summary>
    /// Workspace-level toggles that arrive with no instance id; InvokeAsync binds them to a
    /// registered instance before treating them like the action on the right.
    /// </summary>
    private static readonly (string Action, string ControlAction)[] WorkspaceToggles =
    [
        ("workspace-output-muted", "output-muted"),
        ("workspace-microphone-muted", "microphone-muted"),
        ("workspace-sleep-mode", "sleep-mode")
    ];

    /// <summary>
    /// Parsed language resources keyed by culture name, case-insensitively, filled lazily by
    /// Localize so each embedded file is deserialized at most once.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> languageCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest context per regular view id; Publish renders only the entries marked visible.
    /// </summary>
    private readonly Dictionary<Guid, ViewContext> views = [];
    private readonly Dictionary<Guid, ManagementViewContext> managementViews = [];
    /// <summary>
    /// Registered instance ids; when this and managementViews are both empty the poll skips its
    /// tick and Publish emits no per-instance or workspace states.
    /// </summary>
    private readonly HashSet<Guid> instances = [];
    /// <summary>
    /// Catalog entries for this class's setting keys that support the target kind; cleared and
    /// rebuilt on every Read, so an empty map means the last read failed early.
    /// </summary>
    private readonly Dictionary<string, HostSettingDescriptor> descriptors = [];
    /// <summary>
    /// Operation ids of writes the host accepted but had not finished; HostEventAsync removes an id
    /// when its completion event arrives and updates writeError from it.
    /// </summary>
    private readonly HashSet<Guid> pendingWrites = [];
    /// <summary>
    /// Capacity one with no reentrancy: a method already holding it must not call another entry
    /// point that waits on it, which is why InvokeManagementAsync releases it before calling
    /// InvokeAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled at shutdown to end the polling loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// Set to null at the start of each Read and left null when the read fails, so any failed read
    /// makes every control unknown and not writable.
    /// </summary>
    private HostSettingsSnapshot? snapshot;
    private string? readError;
    private string? writeError;
    /// <summary>
    /// Level is the dim target as a fraction (0.1 shows as 10%). Restore and Applied are set and
    /// cleared together. Confirmed turns true once the host reports the applied brightness.
    /// </summary>
    private SleepState sleep = new(0.1, null, null, false);
    /// <summary>
    /// Incremented by each Publish and sent with the action snapshot and with every view snapshot
    /// of that pass.
    /// </summary>
    private long revision;
    private Task? polling;
    /// <summary>
    /// Operation id of a sleep toggle write the host is still running; CompleteSleep clears it.
    /// </summary>
    private Guid? sleepOperation;
    /// <summary>
    /// Non-null while a sleep toggle is in flight (true when dimming, false when restoring). It
    /// disables SleepAvailable and makes ReconcileSleep skip, so a half-done transition is not
    /// mistaken for an outside change.
    /// </summary>
    private bool? sleepDirection;

    protected override ValueTask OnInitializeAsync(CancellationToken ct)
    {
        // The task is kept so ShutdownAsync can wait for the loop to stop before disposing the
        // token source.
        polling = Poll(lifetime.Token);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Every second, re-reads host settings under the gate and publishes only when the snapshot
    /// revision or the read error changed. For example, a read that fails with the same error as
    /// last time triggers no publish.
    /// </summary>
    private async Task Poll(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(ct))
            {
                await gate.WaitAsync(ct);
                try
                {
                    // The continue still runs the finally block, so the gate is released on idle
                    // ticks.
                    if (instances.Count == 0 && managementViews.Count == 0) continue;
                    var previous = snapshot?.Revision;
                    var previousError = readError;
                    await Read(ct);
                    // A failed read leaves snapshot null, so a change from a good snapshot to an
                    // error compares a revision against null and publishes.
                    if (snapshot?.Revision != previous || readError != previousError)
                        await Publish(ct);
                }
                finally
                {
                    gate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public override async ValueTask ShutdownAsync(ShutdownReason reason, CancellationToken ct)
    {
        await lifetime.CancelAsync();
        // Waiting for the loop guarantees no tick is still reading when the token source is
        // disposed and the final read runs.
        if (polling is not null) await polling;
        lifetime.Dispose();
        // A fresh read lets Writable and SleepActive reflect the host's current brightness before
        // the restore check below.
        await Read(ct);
        // Writes back the brightness saved before sleep mode dimmed it, only while sleep is
        // active.
        if (Writable(Items[4]) && SleepActive && sleep.Restore is { } restore)
        {
            await Context.WriteHostSettingsAsync(new HostSettingsWrite(
                Target,
                snapshot!.Revision,
                [new HostSettingChange(Items[4].Key, ExtensionJson.Value(restore))]
            ), ct);
        }
    }

    /// <summary>
    /// Registers the instance, then reads and publishes at once so it gets action states without
    /// waiting for the next poll tick.
    /// </summary>
    public override async ValueTask RestoreInstanceAsync(InstanceContext instance, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            instances.Add(instance.InstanceId);
            await Read(ct);
            await Publish(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public override async ValueTask UpdateViewContextAsync(ViewContext view, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // True on first sight of a visible view or on a hidden-to-visible change; only then is
            // a read worth doing. A visible view that only gets a new revision is republished from
            // the cached snapshot.
            var becameVisible = view.Visible && (!views.TryGetValue(view.ViewId, out var previous) || !previous.Visible);
            views[view.ViewId] = view;
            if (becameVisible) await Read(ct);
            await Publish(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Only forgets the view; nothing is published, and later Publish passes no longer render it.
    /// </summary>
    public override async ValueTask DetachViewAsync(ViewClosed view, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            views.Remove(view.ViewId);
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask UpdateManagementViewAsync(ManagementViewContext view, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Same visibility transition rule as UpdateViewContextAsync, tracked separately for
            // management views.
            var becameVisible = view.Visible && (!managementViews.TryGetValue(view.ViewId, out var previous) || !previous.Visible);
            managementViews[view.ViewId] = view;
            if (becameVisible) await Read(ct);
            await Publish(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DetachManagementViewAsync(ViewClosed view, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            managementViews.Remove(view.ViewId);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Checks the call against the latest management view context, then forwards it as an ordinary
    /// action marked as coming from management, so all writes share InvokeAsync's validation.
    /// </summary>
    public async ValueTask<ActionResult> InvokeManagementAsync(
        ManagementActionInvocation action,
        CancellationToken ct
    )
    {
        await gate.WaitAsync(ct);
        Guid? instanceId;
        try
        {
            // The view must still be visible, with the same activation and context revision the
            // caller saw; any change in between yields stale_context.
            if (!managementViews.TryGetValue(action.ViewId, out var view) ||
                !view.Visible ||
                view.ActivationId != action.ActivationId ||
                view.ContextRevision != action.ContextRevision)
                return new ActionResult(false, "stale_context");
            // A mismatch is reported only when both the action and the view name an instance and
            // they differ.
            if (view.InstanceId.HasValue &&
                action.InstanceId.HasValue &&
                action.InstanceId.Value != view.InstanceId.Value)
                return new ActionResult(false, "target_mismatch");
            // The action's own instance wins; otherwise the view's bound instance is used. The
            // gate is released before InvokeAsync, which waits on it again.
            instanceId = action.InstanceId ?? view.InstanceId;
        }
        finally
        {
            gate.Release();
        }
        return await InvokeAsync(new ActionInvocation(
            action.RequestId,
            action.ActivationId,
            action.ActionId,
            instanceId,
            Guid.Empty,
            action.Parameters,
            "management",
            action.ViewId,
            action.ViewRevision,
            action.ActionStateRevision,
            action.ContextRevision
        ), ct);
    }

    /// <summary>
    /// Removes the instance together with every regular and management view bound to it, then
    /// publishes so its action states drop out.
    /// </summary>
    public override async ValueTask DeleteInstanceAsync(InstanceDeleted instance, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            instances.Remove(instance.InstanceId);
            // Keys are copied to an array first because removing entries while enumerating the
            // dictionary would invalidate the enumeration.
            foreach (var id in views.Where(p => p.Value.InstanceId == instance.InstanceId).Select(p => p.Key).ToArray())
            {
                views.Remove(id);
            }
            foreach (var id in managementViews
                .Where(p => p.Value.InstanceId == instance.InstanceId)
                .Select(p => p.Key)
                .ToArray())
            {
                managementViews.Remove(id);
            }
            await Publish(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private bool Granted(string permission) =>
        Context.Bootstrap.GrantedCapabilities.Contains(permission);

    private HostSettingValue? Value(Control item) =>
        snapshot?.Values.FirstOrDefault(v => v.Key == item.Key);

    /// <summary>
    /// True only for a boolean effective value on toggles, or a finite number on the others. When
    /// false, value may be null, so callers read it only after a true result or through a
    /// null-conditional.
    /// </summary>
    private bool Known(Control item, out HostSettingValue value)
    {
        value = Value(item)!;
        return value is not null &&
            (item.Toggle
                ? value.Effective.ValueKind is JsonValueKind.True or JsonValueKind.False
                : value.Effective.ValueKind == JsonValueKind.Number &&
                  value.Effective.TryGetDouble(out var number) &&
                  double.IsFinite(number));
    }

    /// <summary>
    /// Needs both global write capabilities, a writable catalog entry, the entry's own write
    /// permission when it names one, and a current value that is known and marked writable. Because
    /// snapshot and descriptors empty on a failed read, nothing is writable after one.
    /// </summary>
    private bool Writable(Control item) =>
        Granted("host.settings.write") &&
        Granted("runtime.control") &&
        descriptors.TryGetValue(item.Key, out var descriptor) &&
        descriptor.Writable &&
        (descriptor.WritePermission is null || Granted(descriptor.WritePermission)) &&
        Known(item, out var value) && value.Writable;

    private string Localize(string language, string key)
    {
        // Any language other than en-US, including null-culture variants like "en-GB", falls back
        // to the zh-CN resource.
        var culture = language.Equals("en-US", StringComparison.OrdinalIgnoreCase) ? "en-US" : "zh-CN";
        if (!languageCache.TryGetValue(culture, out var values))
        {
            using var stream = typeof(Controls).Assembly
                .GetManifestResourceStream($"languages/{culture}.json")
                ?? throw new InvalidDataException("language_resource_missing");
            values = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                ?? throw new InvalidDataException("language_resource_invalid");
            languageCache[culture] = values;
        }
        // Throws KeyNotFoundException if the resource lacks the key.
        return values[key];
    }

    /// <summary>
    /// Wrist summary row with one cell each for output, microphone and brightness; the output and
    /// microphone cells also check their mute setting.
    /// </summary>
    private UiNode SummaryView(string language)
    {
        return new(
            Type: "row",
            Id: "summary",
            Spacing: "compact",
            Children:
            [
                StatusCell("summary-output", Items[0], "summaryOutput", Items[1]),
                StatusCell("summary-microphone", Items[2], "summaryMicrophone", Items[3]),
                StatusCell("summary-brightness", Items[4], "summaryBrightness", sleep: true)
            ]
        );

        // Shows the value as a rounded percentage, or a short localized reason when unknown.
        // Math.Round uses banker's rounding, so 0.125 becomes 12.5 and shows as "12%". A mute
        // suffix wins over the sleep suffix, and only the brightness cell asks for the sleep one.
        UiNode StatusCell(string id, Control item, string labelKey, Control? mute = null, bool sleep = false)
        {
            var text = Known(item, out var value)
                ? $"{Math.Round(value.Effective.GetDouble() * 100):0}%"
                : Localize(language, CompactReason(item));
            var suffix = mute is not null && Known(mute, out var muted) && muted.Effective.GetBoolean()
                ? " · " + Localize(language, "summaryMuted")
                : sleep && SleepActive
                    ? " · " + Localize(language, "summarySleep")
                    : "";
            return new("stack", id, Spacing: "compact", Children: [
                new("text", $"{id}-value", Content: new(text)),
                new("text", $"{id}-label", Content: new(Localize(language, labelKey) + suffix))]);
        }
    }

    /// <summary>
    /// Unknown values become a text node: compactReason picks the short key and keeps the action id
    /// as node id, otherwise the full reason under a "-reason" id. Known values become a percent
    /// number input. With no catalog bounds the range is 0 to 100 with step 1; bounds 0.2..1 become
    /// 20..100.
    /// </summary>
    private UiNode CompactNumber(Control item, bool compactReason, Guid? instanceId = null) {
        if (!Known(item, out var value)) {
            return new(
                Type: "text",
                Id: compactReason ? item.Action : $"{item.Action}-reason",
                Content: compactReason
                    ? new(Key: CompactReason(item))
                    : Reason(value?.Reason ?? readError ?? "setting_not_supported"),
                Label: new(Key: item.Label)
            );
        }
        descriptors.TryGetValue(item.Key, out var descriptor);
        return new("number", item.Action, new("%"), new(Key: item.Label), item.Action,
            Writable(item), false, Math.Round(value.Effective.GetDouble() * 100), (descriptor?.Minimum ?? 0) * 100, (descriptor?.Maximum ?? 1) * 100,
            (descriptor?.Step ?? .01) * 100, "compact") { InstanceId = instanceId };
    }

    /// <summary>
    /// An unknown value renders as unchecked; the toggle stays disabled unless Writable holds.
    /// </summary>
    private UiNode CompactToggle(Control item, Guid? instanceId = null) =>
        new("toggle", item.Action, Label: new(Key: item.Label), ActionId: item.Action,
            Enabled: Writable(item),
            Value: Known(item, out var value) && value.Effective.GetBoolean(),
            Spacing: "compact") { InstanceId = instanceId };

    /// <summary>
    /// When neither volume nor mute is known, only the volume's reason text is shown instead of a
    /// row of two unavailable controls.
    /// </summary>
    private UiNode AudioRow(
        string id,
        Control volume,
        Control mute,
        bool compactReason,
        Guid? instanceId = null
    ) =>
        !Known(volume, out _) && !Known(mute, out _)
            ? CompactNumber(volume, compactReason, instanceId)
            : new UiNode("row", id, Spacing: "compact", Children: [
                CompactNumber(volume, compactReason, instanceId),
                CompactToggle(mute, instanceId)]);

    /// <summary>
    /// A per-setting reason takes priority over the read error; unrecognized or missing reasons map
    /// to "unavailable". These keys are the short forms, while Reason below gives the full
    /// messages.
    /// </summary>
    private string CompactReason(Control item) =>
        (Value(item)?.Reason ?? readError) switch
        {
            "permission_denied" => "compactPermission",
            "host_unavailable" or "vr_unavailable" => "compactVr",
            "hmd_disconnected" or "hmd_unavailable" => "compactHmd",
            "endpoint_missing" or "audio_device_unavailable" => "compactAudio",
            "driver_volume_control_unsupported" => "compactDriver",
            "brightness_unsupported" or "setting_not_supported" => "compactBrightness",
            "brightness_unavailable" => "compactRead",
            "steamvr_write_failed" or "write_failed" => "compactWrite",
            "revision_conflict" or "stale_revision" => "compactConflict",
            _ => "unavailable"
        };

    /// <summary>
    /// Clears snapshot and descriptors before any await, so each early return leaves all controls
    /// unknown with readError explaining why. On success it queries only the keys the catalog
    /// offers for this target, then reconciles sleep state with the new brightness.
    /// </summary>
    private async ValueTask Read(CancellationToken ct)
    {
        snapshot = null;
        descriptors.Clear();
        if (!Granted("host.settings.read") || !Granted("host.catalog"))
        {
            readError = "permission_denied";
            return;
        }
        var catalogResult = await Context.ReadHostCatalogAsync(ct);
        if (!catalogResult.Available)
        {
            readError = catalogResult.Error ?? "host_unavailable";
            return;
        }
        var catalog = ExtensionJson.Read<HostCatalogSnapshot>(catalogResult.Data);
        foreach (var setting in catalog.Settings)
        {
            // Drops settings the class does not know and settings that cannot apply to this target
            // kind.
            if (Items.Any(i => i.Key == setting.Key) && setting.TargetKinds.Contains(Target.Kind))
                descriptors[setting.Key] = setting;
        }
        var result = await Context.ReadHostSettingsAsync(
            new HostSettingsQuery(Target, descriptors.Keys.ToArray()),
            ct
        );
        if (!result.Available)
        {
            readError = result.Error ?? "host_unavailable";
            return;
        }
        var value = ExtensionJson.Read<HostSettingsSnapshot>(result.Data);
        if (value.Target != Target) {
            readError = "target_mismatch";
            return;
        }
        snapshot = value;
        readError = null;
        ReconcileSleep();
    }

    /// <summary>
    /// Routes an action through activation and instance checks, rewrites workspace toggles and
    /// shortcuts into plain requests, then dispatches to sleep handling, refresh, or a
    /// single-setting write. Each path reads and publishes afterwards so views show what the host
    /// now reports.
    /// </summary>
    public override async ValueTask<ActionResult> InvokeAsync(
        ActionInvocation action,
        CancellationToken ct
    ) {
        await gate.WaitAsync(ct);
        try {
            if (action.ActivationId != Context.Bootstrap.ActivationId) {
                return new(false, "stale_activation");
            }
            var toggle = WorkspaceToggles.FirstOrDefault(w => w.Action == action.ActionId);
            if (toggle.Action is not null) {
                // Workspace toggles must come without an instance; they then use the first id in
                // the instance set's enumeration order.
                if (action.InstanceId.HasValue || instances.Count == 0) {
                    return new(false, "instance_missing");
                }
                action = action with {
                    ActionId = toggle.ControlAction,
                    InstanceId = instances.First()
                };
            }
            if (action.InstanceId is not { } instanceId || !instances.Contains(instanceId)) {
                return new(false, "instance_missing");
            }
            var shortcut = Shortcuts.FirstOrDefault(s => s.Action == action.ActionId);
            if (shortcut.Action is not null) {
                // Shortcuts accept only an empty JSON object as parameters; any property, or a
                // non-object, is rejected.
                if (action.Parameters.ValueKind is not JsonValueKind.Object ||
                    action.Parameters.EnumerateObject().Any()) {
                    return new(false, "invalid_parameters");
                }
                // The flip is based on a fresh read, not the cached snapshot, so two presses in a
                // row do not act on a stale value.
                await Read(ct);
                await Publish(ct);
                bool enabled;
                if (shortcut.ControlAction == "sleep-mode") {
                    if (!SleepAvailable) return new(false, "setting_not_writable");
                    enabled = SleepActive;
                } else {
                    var control = Items.Single(i => i.Action == shortcut.ControlAction);
                    if (!Writable(control) || !Known(control, out var value)) {
                        return new(false, "setting_not_writable");
                    }
                    enabled = value.Effective.GetBoolean();
                }
                // For example, output currently muted (true) becomes an output-muted request with
                // desiredValue false; it then passes the same checks as a direct toggle.
                action = action with {
                    ActionId = shortcut.ControlAction,
                    Parameters = ExtensionJson.Value(new {desiredValue = !enabled})
                };
            }
            if (action.ActionId is "sleep-mode" or "sleep-level") {
                return await InvokeSleep(action, ct);
            }
            // Clears any earlier write error and reports the outcome of the new read.
            if (action.ActionId == "refresh") {
                writeError = null;
                await Read(ct);
                await Publish(ct);
                return new(readError is null, readError);
            }
            var item = Items.FirstOrDefault(i => i.Action == action.ActionId);
            if (item is null) return new(false, "unknown_action");
            if (!Writable(item)) {
                return new(
                    false,
                    Value(item)?.Reason ??
                    readError ??
                    "setting_not_writable"
                );
            }
            // Toggles take a boolean desiredValue; numeric controls take value as a percentage.
            var parameter = item.Toggle ? "desiredValue" : "value";
            if (!action.Parameters.TryGetProperty(parameter, out var requested)) {
                return new(false, "invalid_parameters");
            }
            JsonElement requestedValue;
            if (item.Toggle) {
                if (requested.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) {
                    return new(false, "invalid_value");
                }
                requestedValue = requested.Clone();
            } else {
                // Present, since Writable already required the catalog entry.
                var descriptor = descriptors[item.Key];
                // The bound check is in percent: with minimum 0.2 and maximum 1, 20 through 100
                // pass and 150 is rejected. A value of 45 is written as 0.45.
                if (requested.ValueKind != JsonValueKind.Number ||
                    !requested.TryGetDouble(out var percent) ||
                    !double.IsFinite(percent) ||
                    percent < (descriptor.Minimum ?? 0) * 100 ||
                    percent > (descriptor.Maximum ?? 1) * 100) {
                    return new(false, "invalid_value");
                }
                requestedValue = ExtensionJson.Value(percent / 100);
            }
            // Sends the snapshot revision the decision was based on; snapshot is non-null because
            // Writable required a known value.
            var result = await Context.WriteHostSettingsAsync(new HostSettingsWrite(
                Target,
                snapshot!.Revision,
                [new HostSettingChange(item.Key, requestedValue)]
            ), ct);
            writeError = result.Available ? null : result.Error ?? "write_failed";
            if (result.Available) {
                var data = result.Data;
                // An operation id with a non-final status marks the write as pending, and
                // HostEventAsync settles writeError when it completes. No operation id, or a
                // succeeded status, counts as done.
                var hasOperation = data.TryGetProperty("operationId", out var operationValue);
                if (hasOperation && operationValue.TryGetGuid(out var operationId)) {
                    var operationStatus = data.TryGetProperty("status", out var statusValue) ? statusValue.GetString() : null;
                    if (operationStatus is "failed" or "cancelled") {
                        writeError = result.Error ?? "write_failed";
                    } else if (operationStatus != "succeeded") {
                        pendingWrites.Add(operationId);
                    }
                }
            }
            await Read(ct);
            await Publish(ct);
            // A pending write returns success here; a later failure shows up only through
            // writeError on a view.
            return new(result.Available && writeError is null, writeError);
        } finally {
            gate.Release();
        }
    }

    /// <summary>
    /// Settles pending writes and sleep toggles from host completion events, then refreshes and
    /// publishes while any instance is registered. Events carrying an operation from another
    /// activation are ignored.
    /// </summary>
    public async ValueTask HostEventAsync(HostEvent notification, CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            if (notification.Operation is { } notificationOperation &&
                notificationOperation.ActivationId != Context.Bootstrap.ActivationId) {
                return;
            }
            // Only final statuses complete the sleep toggle; CompleteSleep then re-reads and
            // decides whether sleep is now on, off, or failed.
            if (notification.OperationId == sleepOperation &&
                notification.Operation is { Status: "succeeded" or "failed" or "cancelled" }) {
                pendingWrites.Remove(notification.OperationId);
                await CompleteSleep(notification.Success, ct);
                await Publish(ct);
                return;
            } else if (pendingWrites.Contains(notification.OperationId) &&
                notification.Operation is { Status: "succeeded" or "failed" or "cancelled" }) {
                pendingWrites.Remove(notification.OperationId);
                // Reached only for a tracked non-sleep write; the read below still runs so views
                // pick up the new values.
                writeError = notification.Success ? null : notification.Error ?? "write_failed";
            }
            if (instances.Count > 0) {
                await Read(ct);
                await Publish(ct);
            }
        } finally {
            gate.Release();
        }
    }

    /// <summary>
    /// Maps a reason code to the full localization key used in non-compact views and for write
    /// errors; unknown codes map to "unavailable".
    /// </summary>
    private static UiText Reason(string? reason) =>
        new(Key: reason switch
        {
            "permission_denied" => "permissionDenied",
            "stale_revision" or "revision_conflict" => "staleRevision",
            "host_unavailable" => "disconnected",
            "vr_unavailable" => "vrUnavailable",
            "hmd_unavailable" => "hmdUnavailable",
            "audio_device_unavailable" => "audioDeviceUnavailable",
            "driver_volume_control_unsupported" => "driverVolumeUnsupported",
            "brightness_unsupported" => "brightnessUnsupported",
            "brightness_unavailable" => "brightnessUnavailable",
            "steamvr_write_failed" => "steamvrWriteFailed",
            "single_write_required" or "external_setting_single_write_required" => "singleWriteRequired",
            "hmd_disconnected" => "hmdDisconnected",
            "endpoint_missing" => "endpointMissing",
            "setting_not_supported" => "unsupported",
            "write_failed" => "writeFailed",
            _ => "unavailable"
        });

    /// <summary>
    /// Builds every action state and view document from one state and stamps them all with the same
    /// new revision. Each instance gets five setting states plus refresh, sleep-mode, sleep-level
    /// and three shortcuts, eleven in all; two instances give 22, plus three workspace states.
    /// </summary>
    private async ValueTask Publish(CancellationToken ct) {
        var next = ++revision;
        IEnumerable<ActionState> compact = instances.SelectMany(id =>
            Items.Select(item => {
                var known = Known(item, out var value);
                return new ActionState(
                    item.Action,
                    Enabled: Writable(item),
                    Checked: item.Toggle ? known && value.Effective.GetBoolean() : false,
                    InstanceId: id
                );
            })
            .Append(new("refresh", InstanceId: id))
            .Append(new("sleep-mode", Enabled: SleepAvailable, Checked: SleepActive, InstanceId: id))
            .Append(new("sleep-level", InstanceId: id))
            .Concat(Shortcuts.Select(shortcut => new ActionState(
                shortcut.Action,
                Enabled: shortcut.ControlAction == "sleep-mode"
                    ? SleepAvailable
                    : Writable(Items.Single(i => i.Action == shortcut.ControlAction)),
                InstanceId: id
            ))));
        // Workspace states are published only while some instance exists, matching InvokeAsync,
        // which rejects them with no instances.
        IEnumerable<ActionState> workspace = instances.Count == 0 ? [] : WorkspaceToggles.Select(toggle =>
            toggle.ControlAction == "sleep-mode"
                ? new ActionState(toggle.Action, InstanceId: null, Enabled: SleepAvailable, Checked: SleepActive)
                : new ActionState(
                    toggle.Action,
                    InstanceId: null,
                    Enabled: Writable(Items.Single(i => i.Action == toggle.ControlAction)),
                    Checked: Known(Items.Single(i => i.Action == toggle.ControlAction), out var value) &&
                        value.Effective.GetBoolean()
                )
        );
        await Context.PublishActionsAsync(new ActionStateSnapshot(
            next,
            compact.Concat(workspace).ToArray()
        ), ct);
        foreach (var view in views.Values.Where(v => v.Visible)) {
            // Views of kind "wrist-summary" get the localized summary; every other visible view
            // gets the full control layout.
            var document = view.Kind == "wrist-summary" ? SummaryView(view.Language) : ControlView();
            await Context.PublishViewAsync(
                new ViewSnapshot(view.ViewId, view.ActivationId, view.ContextRevision, next, new(1, document)),
                ct
            );
        }
        foreach (var view in managementViews.Values.Where(v => v.Visible)) {
            await Context.PublishViewAsync(
                new ViewSnapshot(
                    view.ViewId,
                    view.ActivationId,
                    view.ContextRevision,
                    next,
                    new(1, ManagementView(view.InstanceId))
                ),
                ct
            );
        }
    }

    /// <summary>
    /// Same layout as ControlView, but with full reason texts and every interactive node tagged
    /// with the management view's instance. The sleep toggle sits beside brightness only while
    /// brightness is known.
    /// </summary>
    private UiNode ManagementView(Guid? instanceId) {
        var cells = new List<UiNode> {
            AudioRow("output-row", Items[0], Items[1], false, instanceId),
            AudioRow("microphone-row", Items[2], Items[3], false, instanceId),
            Known(Items[4], out _)
                ? new UiNode("row", "brightness-row", Spacing: "compact", Children: [
                    CompactNumber(Items[4], false, instanceId),
                    new UiNode("toggle", "sleep-mode", Label: new(Key: "sleepMode"),
                        ActionId: "sleep-mode", Enabled: SleepAvailable, Value: SleepActive)
                        { InstanceId = instanceId }])
                : CompactNumber(Items[4], false, instanceId),
            new UiNode("row", "sleep-row", Spacing: "compact", Children: [
                new UiNode("number", "sleep-level", new("%"), new(Key: "sleepLevel"), "sleep-level",
                    true, false, SleepLevelPercent, 0, 100, 1, "compact") { InstanceId = instanceId },
                new UiNode("button", "refresh", Label: new(Key: "refresh"), ActionId: "refresh")
                    { InstanceId = instanceId }])
        };
        // The read-only hint appears only when reading works but a write capability is missing, so
        // it never hides a read error.
        if (readError is null &&
            (!Granted("host.settings.write") || !Granted("runtime.control"))) {
            cells.Add(new("text", "permission-hint", Content: new(Key: "permissionReadOnly")));
        }
        if (writeError is not null) {
            cells.Add(new("text", "write-error", Content: Reason(writeError)));
        }
        return new("stack", "management-controls", Spacing: "compact", Children: [.. cells]);
    }

    /// <summary>
    /// Regular view layout: compact reason texts and no instance ids on the nodes.
    /// </summary>
    private UiNode ControlView() {
        var cells = new List<UiNode> {
            AudioRow("output-row", Items[0], Items[1], true),
            AudioRow("microphone-row", Items[2], Items[3], true),
            Known(Items[4], out _)
                ? new UiNode("row", "brightness-row", Spacing: "compact", Children: [
                    CompactNumber(Items[4], true),
                    new UiNode("toggle", "sleep-mode", Label: new(Key: "sleepMode"),
                        ActionId: "sleep-mode", Enabled: SleepAvailable, Value: SleepActive)])
                : CompactNumber(Items[4], true),
            new UiNode("row", "sleep-row", Spacing: "compact", Children: [
                new UiNode("number", "sleep-level", new("%"), new(Key: "sleepLevel"), "sleep-level",
                    true, false, SleepLevelPercent, 0, 100, 1),
                new UiNode("button", "refresh", Label: new(Key: "refresh"), ActionId: "refresh")])
        };
        if (readError is null &&
            (!Granted("host.settings.write") || !Granted("runtime.control"))) {
            cells.Add(new("text", "permission-hint", Content: new(Key: "permissionReadOnly")));
        }
        if (writeError is not null) {
            cells.Add(new("text", "write-error", Content: Reason(writeError)));
        }
        return new("stack", "controls", Spacing: "compact", Children: [.. cells]);
    }

    /// <summary>
    /// Requires a confirmed applied level and a current brightness still matching it. If brightness
    /// is changed elsewhere, this turns false at once, and ReconcileSleep forgets the restore point
    /// on the next read.
    /// </summary>
    private bool SleepActive =>
        sleep.Confirmed &&
        sleep.Applied is { } expected &&
        Known(Items[4], out var current) &&
        SameBrightness(current.Effective.GetDouble(), expected);

    /// <summary>
    /// False while a sleep toggle is in flight, so a second toggle cannot start before the first
    /// settles.
    /// </summary>
    private bool SleepAvailable => sleepDirection is null && Writable(Items[4]);

    private double SleepLevelPercent => sleep.Level * 100d;

    /// <summary>
    /// Tolerance of 0.0001 on the 0..1 scale, so 0.10004 and 0.1 count as the same brightness.
    /// </summary>
    private static bool SameBrightness(double first, double second) =>
        Math.Abs(first - second) <= 0.0001d;

    /// <summary>
    /// Runs after each successful read. If the host shows the applied level, sleep is confirmed; if
    /// it shows anything else, restore and applied are dropped so the outside change is kept. It
    /// does nothing while a toggle is in flight.
    /// </summary>
    private void ReconcileSleep() {
        if (sleep.Applied is not { } expected || !Known(Items[4], out var value)) return;
        var observed = value.Effective.GetDouble();
        if (sleepDirection is not null) return;
        if (SameBrightness(observed, expected)) {
            sleep = sleep with { Confirmed = true };
        } else {
            sleep = sleep with { Restore = null, Applied = null, Confirmed = false };
        }
    }

    /// <summary>
    /// sleep-level only stores the new level, e.g. 25 becomes 0.25, with no write even if sleep is
    /// on; it applies at the next activation. sleep-mode writes either the dim level or the saved
    /// brightness and tracks the outcome.
    /// </summary>
    private async ValueTask<ActionResult> InvokeSleep(
        ActionInvocation action,
        CancellationToken ct
    ) {
        if (action.ActionId == "sleep-level") {
            if (!action.Parameters.TryGetProperty("value", out var level) ||
                level.ValueKind != JsonValueKind.Number ||
                !level.TryGetDouble(out var percent) ||
                !double.IsFinite(percent) ||
                percent is < 0 or > 100) {
                return new(false, "invalid_value");
            }
            sleep = sleep with { Level = percent / 100d };
            writeError = null;
            await Publish(ct);
            return new(true);
        }
        if (!action.Parameters.TryGetProperty("desiredValue", out var desired) ||
            desired.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) {
            return new(false, "invalid_value");
        }
        if (!SleepAvailable) return new(false, "setting_not_writable");
        var enabled = desired.GetBoolean();
        ReconcileSleep();
        // Asking for the current state succeeds without writing.
        if (enabled == SleepActive) return new(true);
        Known(Items[4], out var value);
        var current = value.Effective.GetDouble();
        var descriptor = descriptors[Items[4].Key];
        // Dimming clamps the level into the catalog range (0.1 with minimum 0.2 writes 0.2).
        // Restoring is reached only while sleep is active, and Restore is always set together with
        // Applied, so it has a value.
        var applied = enabled
            ? Math.Clamp(sleep.Level, descriptor.Minimum ?? 0, descriptor.Maximum ?? 1)
            : sleep.Restore!.Value;
        // Can only trip for a restore value that the current catalog range no longer allows.
        if (applied < (descriptor.Minimum ?? 0) || applied > (descriptor.Maximum ?? 1)) {
            return new(false, "invalid_value");
        }
        var previousSleep = sleep;
        if (enabled) {
            // Only dimming records the restore point; Confirmed stays false until the host reports
            // the new level.
            sleep = sleep with { Restore = current, Applied = applied, Confirmed = false };
        }
        sleepDirection = enabled;
        var result = await Context.WriteHostSettingsAsync(new HostSettingsWrite(
            Target,
            snapshot!.Revision,
            [new HostSettingChange(Items[4].Key, ExtensionJson.Value(applied))]
        ), ct);
        var status = result.Data.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : null;
        // On failure only a dimming attempt rolls back its restore point; a failed restore keeps
        // the sleep state so it can be retried.
        if (!result.Available || status is "failed" or "cancelled") {
            sleepDirection = null;
            if (enabled) sleep = previousSleep;
            writeError = result.Error ?? "write_failed";
            await Read(ct);
            await Publish(ct);
            return new(false, writeError);
        }
        // An unfinished operation is parked for HostEventAsync, and the call reports success
        // meaning the write was accepted.
        if (result.Data.TryGetProperty("operationId", out var operationValue) &&
            operationValue.TryGetGuid(out var operationId) &&
            status != "succeeded") {
            sleepOperation = operationId;
            pendingWrites.Add(operationId);
            writeError = null;
            await Read(ct);
            await Publish(ct);
            return new(true);
        }
        await CompleteSleep(true, ct);
        await Publish(ct);
        return new(writeError is null, writeError);
    }

    /// <summary>
    /// Clears the in-flight markers, then re-reads with the direction briefly set again so
    /// ReconcileSleep skips and the outcome is judged here. A confirmed dim or a matched restore
    /// clears the error; anything else sets write_failed.
    /// </summary>
    private async ValueTask CompleteSleep(bool success, CancellationToken ct) {
        var direction = sleepDirection;
        sleepDirection = null;
        sleepOperation = null;
        if (direction is null) return;
        sleepDirection = direction;
        await Read(ct);
        sleepDirection = null;
        if (!Known(Items[4], out var value)) {
            writeError ??= "write_failed";
            return;
        }
        var observed = value.Effective.GetDouble();
        if (success && direction == true &&
            sleep.Applied is { } expected && SameBrightness(observed, expected)) {
            sleep = sleep with { Confirmed = true };
            writeError = null;
            return;
        }
        if (success && direction == false &&
            sleep.Restore is { } restored && SameBrightness(observed, restored)) {
            sleep = sleep with { Restore = null, Applied = null, Confirmed = false };
            writeError = null;
            return;
        }
        // A restore that left brightness at the dim level keeps the sleep state, so sleep stays
        // active and can be retried. Example: restore 0.8, applied 0.1, observed 0.1 keeps it;
        // observed 0.5 forgets it.
        if (direction == false &&
            SameBrightness(observed, sleep.Applied ?? observed)) {
            writeError = "write_failed";
        } else {
            sleep = sleep with { Restore = null, Applied = null, Confirmed = false };
            writeError = "write_failed";
        }
    }

    /// <summary>
    /// Action is the action and node id, Label the localization key, Key the host setting; Toggle
    /// marks boolean settings, otherwise the value is a 0..1 number shown as percent.
    /// </summary>
    public sealed record Control(string Action, string Label, string Key, bool Toggle = false);
    /// <summary>
    /// Level, Restore and Applied are brightness fractions on the host's 0..1 scale.
    /// </summary>
    public sealed record SleepState(
        double Level = .10,
        double? Restore = null,
        double? Applied = null,
        bool Confirmed = false
    );
}
