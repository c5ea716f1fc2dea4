using System.Text.Json;
using MitaFen.ExtensionContracts;
using HostController = App.HubController;

namespace MitaFen.Tests.Overlay;

/// <summary>
/// The grant check before an extension reads host settings ("host.settings.read"). The catalog is
/// written here: HostCatalog.CreateSnapshot needs WPF and the embedded language packs.
/// </summary>
public sealed class HostSettingsQueryTests
{
    private static HostSettingDescriptor Setting(string key, string kind) =>
        new(key, "number", [kind], JsonSerializer.SerializeToElement(1), true, "read." + key, "write." + key);

    private static readonly HostCatalogSnapshot Catalog =
        new([], [Setting("opacity", "overlay"), Setting("scale", "overlay"), Setting("layout", "workspace")], [], []);

    [Theory]
    [InlineData("overlay", "opacity", null)]
    [InlineData("overlay", null, typeof(UnauthorizedAccessException))]
    [InlineData("overlay", "scale", typeof(UnauthorizedAccessException))]
    [InlineData("overlay", "missing", typeof(UnauthorizedAccessException))]
    [InlineData("overlay", "layout", typeof(UnauthorizedAccessException))]
    [InlineData("window", "opacity", typeof(InvalidDataException))]
    public void OnlyGrantedKeysOfTheTargetKindPass(string kind, string? key, Type? refused)
    {
        // Every key is granted except "scale".
        var query = new HostSettingsQuery(new HostTarget(kind, null, null), key is null ? null : [key]);
        var error = Record.Exception(() => HostController.ValidateHostSettingsQuery(query, Catalog, granted => granted != "scale"));
        Assert.Equal(refused, error?.GetType());
    }
}
