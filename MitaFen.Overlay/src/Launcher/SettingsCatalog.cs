using System.Linq;
using App.Host;
using MitaFen.ExtensionContracts;

namespace Launcher;

/// <summary>
/// The runtime settings of the overlay target that are not stored in the project: the headset
/// brightness, which the screen dimmer applies. Their values are read live, so they are only
/// writable while the runtime is connected.
/// </summary>
internal static class SettingsCatalog
{
    internal const string Brightness = "steamvr.brightness";

    internal static HostSettingDescriptor[] GetDescriptors() =>
    [
        new HostSettingDescriptor(Brightness, "number", [HostSettingsTargetKinds.Overlay], ExtensionJson.Value(1d), true,
            "host.settings.read", "host.settings.write", 0, 1, .01)
    ];

    internal static bool IsKnownKey(string key) => GetDescriptors().Any(descriptor => descriptor.Key == key);

    /// <summary>
    /// Without a connected runtime and a dimmer, brightness reports full and cannot be written.
    /// </summary>
    internal static HostSettingValue[] GetSettingValues(bool connected, DimOverlay? dimmer)
    {
        var live = connected && dimmer is not null;
        var brightness = ExtensionJson.Value(live ? (double)dimmer!.Brightness : 1d);
        return [new HostSettingValue(Brightness, brightness, brightness, "runtime", live, live ? null : "runtime_unavailable")];
    }
}
