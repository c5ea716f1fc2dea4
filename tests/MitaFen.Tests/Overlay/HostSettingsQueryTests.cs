using Launcher;
using MitaFen.ExtensionContracts;
using HostController = App.HubController;

namespace MitaFen.Tests.Overlay;

/// <summary>
/// The grant check before an extension reads host settings ("host.settings.read"), over the host's
/// own descriptors (HostCatalog.CreateSnapshot itself needs WPF and the Windows language list).
/// </summary>
public sealed class HostSettingsQueryTests
{
    private static readonly HostCatalogSnapshot Catalog = new([], [.. SettingsCatalog.GetDescriptors(),
        HostSettingsMapper.CreateDescriptor(HubSettingKeys.WindowOpacity, "strGeneral", HostSettingsTargetKinds.Overlay, 1, 0.1, 1d),
        HostSettingsMapper.CreateDescriptor(HubSettingKeys.ReduceMotion, "strReduceMotion", "workspace", false)], [], []);

    [Theory]
    [InlineData("se", SettingsCatalog.Brightness, null)]
    [InlineData("se", null, typeof(UnauthorizedAccessException))]
    [InlineData("se", HubSettingKeys.WindowOpacity, typeof(UnauthorizedAccessException))]
    [InlineData("se", "missing", typeof(UnauthorizedAccessException))]
    [InlineData("se", HubSettingKeys.ReduceMotion, typeof(UnauthorizedAccessException))]
    [InlineData("window", SettingsCatalog.Brightness, typeof(InvalidDataException))]
    public void OnlyGrantedKeysOfTheTargetKindPass(string kind, string? key, Type? refused)
    {
        // Every key is granted except the window opacity.
        var query = new HostSettingsQuery(new HostTarget(kind, null, null), key is null ? null : [key]);
        var error = Record.Exception(() => HostController.ValidateHostSettingsQuery(query, Catalog, granted => granted != HubSettingKeys.WindowOpacity));
        Assert.Equal(refused, error?.GetType());
    }
}
