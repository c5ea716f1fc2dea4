using System.IO.Compression;
using System.Text.Json.Nodes;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

/// <summary>
/// Each test starts from a fresh ServiceFixture. ReopenAsync replaces the service over the same
/// data folder, so checks after it read what was stored, not in-memory state.
/// </summary>
public sealed class ServiceTests
{
    [Fact]
    public async Task FolderAndZipPackagesImportAndAreListed()
    {
        await using var f = new ServiceFixture();
        await f.Service.ImportAsync(f.Package("clock"));
        var zip = Path.Combine(f.Root, "weather.zip");
        ZipFile.CreateFromDirectory(f.Package("weather", "weather"), zip);
        await f.Service.ImportAsync(zip);

        var packages = f.Service.Snapshot.Management.Packages;
        Assert.Equal(["clock", "weather"], packages.Select(p => p.Id).Order());
        // Both fixtures carry the same localized name and version, and an imported package starts
        // disabled.
        Assert.All(packages, p => Assert.Equal(("时钟", "1.0.0", false), (p.Name, p.Version, p.Enabled)));
        // Live lists both packages even though neither has been enabled.
        Assert.Equal(["clock", "weather"], f.Service.Snapshot.Live.Select(l => l.Package.Manifest.Id).Order());
    }

    [Fact]
    public async Task EnableFeatureDisableAndUninstallSurviveANewService()
    {
        await using var f = new ServiceFixture();
        await f.Service.ImportAsync(f.Package("clock"));
        await f.Service.SetEnabledAsync("clock", true, false);
        await f.Service.SetFeatureAsync("clock", "widget-face", false);
        await f.ReopenAsync();
        Assert.True(f.Status("clock").Enabled);
        Assert.False(f.Status("clock").Features.Single(x => x.Id == "widget-face").Enabled);

        await f.Service.SetEnabledAsync("clock", false, false);
        await f.ReopenAsync();
        Assert.False(f.Status("clock").Enabled);

        await f.Service.UninstallAsync("clock");
        Assert.Empty(f.Service.Snapshot.Management.Packages);
        await f.ReopenAsync();
        Assert.Empty(f.Service.Snapshot.Management.Packages);
        // Uninstalling keeps the registry entry, marked Removed, and the service still refuses to
        // enable that id.
        Assert.True(new ExtensionRepository(f.Data).Registry.Packages.Single().Removed);
        await Assert.ThrowsAsync<InvalidOperationException>(() => f.Service.SetEnabledAsync("clock", true, false));
    }

    [Fact]
    public async Task InstanceIsCreatedRenamedCopiedWithItsStateAndDeleted()
    {
        await using var f = new ServiceFixture();
        await f.Service.ImportAsync(f.Package("clock"));
        await f.Service.SetEnabledAsync("clock", true, false);
        var created = await f.Service.CreateInstanceAsync("clock", "face", "Desk");
        var repository = new ExtensionRepository(f.Data);
        var installed = repository.Registry.Packages.Single();
        // Writes state at revision 5 under the same version 1 that ReadState uses below, so the
        // copy has stored state to carry over.
        await repository.WriteCandidateAsync(installed, created, new VersionedData(1, 5, ExtensionJson.Value(new { hour = 7 })), default);

        // The name is stored trimmed; a whitespace-only name is refused with ArgumentException at
        // the end.
        await f.Service.RenameInstanceAsync(created, "  Office ");
        var copy = await f.Service.CopyInstanceAsync(created, "Office copy");
        var instances = f.Service.Snapshot.Management.Instances;
        Assert.Equal("Office", instances.Single(i => i.Id == created).Name);
        Assert.Equal(new ExtensionInstance(copy, "clock", "face", "Office copy"), instances.Single(i => i.Id == copy));
        var state = repository.ReadState(installed, copy, 1);
        Assert.Equal((5L, 7), (state.Revision, state.Data.GetProperty("hour").GetInt32()));

        await f.Service.DeleteInstanceAsync(copy);
        Assert.DoesNotContain(f.Service.Snapshot.Management.Instances, i => i.Id == copy);
        // Deleting the copy drops its state, so reading it gives revision 0, while the source
        // instance's data is untouched.
        Assert.Equal(0, repository.ReadState(installed, copy, 1).Revision);
        Assert.Equal(7, repository.ReadState(installed, created, 1).Data.GetProperty("hour").GetInt32());
        await Assert.ThrowsAsync<ArgumentException>(() => f.Service.RenameInstanceAsync(created, " "));
    }

    [Fact]
    public async Task ManagementPageOpensLocalizedUpdatesAndCloses()
    {
        await using var f = new ServiceFixture();
        await f.Service.ImportAsync(f.Package("clock"));
        await f.Service.SetEnabledAsync("clock", true, false);

        // Width 800 opens; the last line shows width 100 refused with InvalidDataException.
        var page = await f.Service.OpenManagementViewAsync("clock", "settings", 800, 600, "en-US");
        Assert.Equal(("Clock", 1L), (page.Title, page.Context.ContextRevision));
        Assert.Equal("Hello", page.View.Document.Root.Children![0].Content!.Text);
        Assert.Contains(f.Service.Snapshot.Live.Single().ManagementContexts, c => c.ViewId == page.Context.ViewId);

        var updated = await f.Service.UpdateManagementViewAsync("clock", page.Context.ViewId, 900, 600, "zh-CN");
        // Each update bumps the context revision: the open gives 1, the first update 2.
        Assert.Equal((2L, 900), (updated.Context.ContextRevision, updated.Context.Width));
        Assert.Equal("你好", updated.View.Document.Root.Children![0].Content!.Text);

        await f.Service.CloseManagementViewAsync("clock", page.Context.ViewId);
        Assert.Empty(f.Service.Snapshot.Live.Single().ManagementContexts);
        var closed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            f.Service.UpdateManagementViewAsync("clock", page.Context.ViewId, 900, 600, "zh-CN"));
        // A closed view id can't be updated again; the failure carries a fixed message code.
        Assert.Equal("management_view_closed", closed.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Service.OpenManagementViewAsync("clock", "settings", 100, 600, "zh-CN"));
    }

    [Fact]
    public async Task BadManifestAndDuplicateIdAreRefused()
    {
        await using var f = new ServiceFixture();
        var bad = f.Package("bad", "bad");
        // A manifestVersion 2 manifest with only an id fails import, and nothing from it is
        // registered.
        File.WriteAllText(Path.Combine(bad, "manifest.json"), "{\"manifestVersion\":2,\"id\":\"bad\"}");
        await Assert.ThrowsAnyAsync<InvalidDataException>(() => f.Service.ImportAsync(bad));
        Assert.Empty(f.Service.Snapshot.Management.Packages);

        await f.Service.ImportAsync(f.Package("clock"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => f.Service.ImportAsync(f.Package("clock-again")));
        // The duplicate import is refused, and the registry keeps the first package's source path.
        Assert.Equal(Path.Combine(f.Root, "src", "clock"), new ExtensionRepository(f.Data).Registry.Packages.Single().SourceKey);
    }

    [Fact]
    public async Task RemovingAnUnreadableLocalSourceDeletesItAndHidesItsError()
    {
        await using var f = new ServiceFixture();
        await f.Service.DisposeAsync();
        var local = Directory.CreateDirectory(Path.Combine(f.Root, "Local")).FullName;
        var broken = Path.Combine(local, "broken.vrdhmod.zip");
        File.WriteAllText(broken, "not a zip");
        // A service built over a local sources folder is needed so RefreshSourcesAsync scans it;
        // the fixture's first service is disposed before being replaced.
        f.Service = new ExtensionService(f.Data, AppContext.BaseDirectory, Path.Combine(f.Root, "Extensions"), false, local);
        await f.Service.RefreshSourcesAsync();
        // An unreadable zip becomes a source error keyed by its path instead of failing the
        // refresh.
        Assert.Equal(broken, f.Service.Snapshot.Management.SourceErrors.Single().Path);

        // The window's remove button sends the source's path where a package id goes.
        await f.Service.UninstallAsync(broken, true, default, deleteSource: true);
        Assert.Empty(f.Service.Snapshot.Management.SourceErrors);
        Assert.False(File.Exists(broken));
    }

    [Fact]
    public async Task RequiredCapabilityMustBeGrantedBeforeUse()
    {
        await using var f = new ServiceFixture();
        await f.Service.ImportAsync(f.Package("clock", edit: m => m["capabilities"] = JsonNode.Parse("""{"required":["content.read"],"optional":[]}""")));
        await f.Service.SetEnabledAsync("clock", true, false);
        // Enabling doesn't grant required capabilities; the package waits in permission-required
        // and instance creation is refused.
        Assert.Equal("permission-required", f.Status("clock").State);
        Assert.Equal(["content.read"], f.Status("clock").RequestedCapabilities);
        await Assert.ThrowsAsync<InvalidOperationException>(() => f.Service.CreateInstanceAsync("clock", "face", "Desk"));

        await f.Service.SetCapabilityAsync("clock", "content.read", true);
        Assert.NotEqual("permission-required", f.Status("clock").State);
        var created = await f.Service.CreateInstanceAsync("clock", "face", "Desk");
        Assert.Contains(f.Service.Snapshot.Management.Instances, i => i.Id == created);

        await f.Service.SetCapabilityAsync("clock", "content.read", false);
        // Revoking the grant returns it to permission-required, and after a new service no grant
        // is kept.
        Assert.Equal("permission-required", f.Status("clock").State);
        await f.ReopenAsync();
        Assert.Equal(("permission-required", 0), (f.Status("clock").State, f.Status("clock").GrantedCapabilities.Length));
    }
}
