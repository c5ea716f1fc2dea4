using Launcher;
using MitaFen.ExtensionContracts;
using HostController = App.HubController;

namespace MitaFen.Tests.Overlay;

/// <summary>
/// The grant check before an extension reads host settings ("host.settings.read"), over
/// SettingsCatalog's descriptors and two made with the host's HostSettingsMapper.CreateDescriptor
/// (HostCatalog.CreateSnapshot itself needs WPF and the Windows language list).
/// </summary>
public sealed class HostSettingsQueryTests
{
    private static readonly HostCatalogSnapshot Catalog = new([], [.. SettingsCatalog.GetDescriptors(),
        HostSettingsMapper.CreateDescriptor(HubSettingKeys.WindowOpacity, "strGeneral", HostSettingsTargetKinds.Overlay, 1, 0.1, 1d),
        HostSettingsMapper.CreateDescriptor(HubSettingKeys.ReduceMotion, "strReduceMotion", "workspace", false)], [], []);

    [Theory]
    [InlineData(true, SettingsCatalog.Brightness, null)]
    [InlineData(true, null, typeof(UnauthorizedAccessException))]
    [InlineData(true, HubSettingKeys.WindowOpacity, typeof(UnauthorizedAccessException))]
    [InlineData(true, HubSettingKeys.ReduceMotion, typeof(UnauthorizedAccessException))]
    [InlineData(false, SettingsCatalog.Brightness, typeof(InvalidDataException))]
    public void OnlyGrantedKeysOfTheTargetKindPass(bool overlay, string? key, Type? refused)
    {
        // Every key is granted except the window opacity.
        var query = new HostSettingsQuery(new HostTarget(overlay ? HostSettingsTargetKinds.Overlay : "window", null, null), key is null ? null : [key]);
        var error = Record.Exception(() => HostController.ValidateHostSettingsQuery(query, Catalog, granted => granted != HubSettingKeys.WindowOpacity));
        Assert.Equal(refused, error?.GetType());
    }
}
