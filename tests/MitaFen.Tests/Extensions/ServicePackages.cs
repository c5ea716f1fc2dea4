using System.Text.Json.Nodes;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

/// <summary>
/// Writes content-only extension packages (runtime "none", so no worker process is needed) with
/// PackageFolder and builds ExtensionService the way the app does: data root, the program's own
/// folder as host path, a bundled folder, no deferred start, no local directory.
/// </summary>
internal sealed class ServiceFixture : IAsyncDisposable
{
    private readonly PackageFolder packages = new();
    public string Root => packages.Root;
    public string Data => Path.Combine(Root, "Data");
    public ExtensionService Service;

    public ServiceFixture() => Service = Open();

    public ExtensionService Open() => new(Data, AppContext.BaseDirectory, Path.Combine(Root, "Extensions"), false, null);

    /// <summary>Disposes the current service and starts a new one on the same data root.</summary>
    public async Task<ExtensionService> ReopenAsync()
    {
        await Service.DisposeAsync();
        Service = Open();
        await Service.RefreshSourcesAsync();
        return Service;
    }

    public ExtensionStatus Status(string id) => Service.Snapshot.Management.Packages.Single(p => p.Id == id);

    /// <summary>A PackageFolder package under Root/src.</summary>
    public string Package(string folder, string id = "clock", Action<JsonObject>? edit = null) =>
        packages.Write(Path.Combine("src", folder), id, edit: edit);

    public async ValueTask DisposeAsync()
    {
        await Service.DisposeAsync();
        packages.Dispose();
    }
}
