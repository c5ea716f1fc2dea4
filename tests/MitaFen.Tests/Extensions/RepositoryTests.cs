using System.Text.Json;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

public sealed class RepositoryTests : IDisposable
{
    private readonly PackageFolder folder = new();
    /// <summary>
    /// The data root lies under the package folder, so disposing that folder removes it too.
    /// </summary>
    private string Data => Path.Combine(folder.Root, "data");

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task Commits_PersistAndSurviveANewRepositoryOnTheSameRoot()
    {
        var repository = new ExtensionRepository(Data);
        var source = folder.Write("clock");
        var package = await repository.ImportAsync(source, false, CancellationToken.None);
        var instance = new ExtensionInstance(Guid.NewGuid(), "clock", "face", "Kitchen");
        await repository.CommitAsync(r => r with { Instances = [.. r.Instances, instance], SelectedProviders = new() { ["vr.accent"] = "clock/accent" } });

        var reopened = new ExtensionRepository(Data);
        var installed = Assert.Single(reopened.Registry.Packages);

        Assert.Equal("", reopened.Error);
        // Revision 2 is one step for the import and one for the commit.
        Assert.Equal(2, reopened.Registry.Revision);
        Assert.Equal(instance, Assert.Single(reopened.Registry.Instances));
        Assert.Equal("clock/accent", reopened.Registry.SelectedProviders["vr.accent"]);
        // The installed entry records the source path and the hash, and it is disabled with no
        // candidate.
        Assert.Equal((source, package.Hash, false, null), (installed.SourceKey, installed.PackageHash, installed.Enabled, installed.CandidatePath));
        Assert.Equal(package.Hash, ExtensionPackage.Load(reopened.PackagePath(installed)).Hash);
        // No .tmp files from the writes may be left behind.
        Assert.Empty(Directory.EnumerateFiles(Data, "*.tmp"));
    }

    [Fact]
    public async Task State_RoundTripsPerInstanceAndGenerationAndIsDeletedEverywhere()
    {
        var repository = new ExtensionRepository(Data);
        await repository.ImportAsync(folder.Write("clock"), false, CancellationToken.None);
        var installed = repository.Registry.Packages.Single();
        // A different DataGeneration keeps its own state for the same instance.
        var next = installed with { DataGeneration = Guid.NewGuid().ToString("N") };
        var id = Guid.NewGuid();
        var data = new VersionedData(1, 3, JsonDocument.Parse("""{"hour":7}""").RootElement);
        await repository.WriteCandidateAsync(installed, id, data, CancellationToken.None);
        await repository.WriteCandidateAsync(next, id, data with { DataVersion = 2 }, CancellationToken.None);

        // Reading through a new repository proves the state was persisted, not just held in
        // memory.
        var read = new ExtensionRepository(Data).ReadState(installed, id, 1);
        // With no stored state, the version passed in is reported back with revision 0 and an
        // empty object.
        var missing = repository.ReadState(installed, null, 4);

        Assert.Equal((1, 3L, 7), (read.DataVersion, read.Revision, read.Data.GetProperty("hour").GetInt32()));
        Assert.Equal(2, repository.ReadState(next, id, 1).DataVersion);
        Assert.Equal((4, 0L, "{}"), (missing.DataVersion, missing.Revision, missing.Data.GetRawText()));
        // Deleting an instance's state removes it from every generation.
        await repository.DeleteInstanceStateAsync("clock", id);
        Assert.Equal(0, repository.ReadState(installed, id, 1).Revision);
        Assert.Equal(0, repository.ReadState(next, id, 1).Revision);
    }

    [Fact]
    public async Task ImportAsync_KnownIdBecomesACandidateOnlyWhenContentChanged()
    {
        var repository = new ExtensionRepository(Data);
        var source = folder.Write("clock");
        await repository.ImportAsync(source, false, CancellationToken.None);
        var first = repository.Registry.Packages.Single();

        // Importing unchanged content again creates no candidate.
        await repository.ImportAsync(source, false, CancellationToken.None);
        Assert.Null(repository.Registry.Packages.Single().CandidatePath);

        // Changing the English name changes the hash. The installed path stays the same, and the
        // new content goes to a candidate.
        folder.Write("clock", text: "Clock 2");
        var candidate = await repository.ImportAsync(source, false, CancellationToken.None);
        var updated = repository.Registry.Packages.Single();
        Assert.Equal(first.PackagePath, updated.PackagePath);
        Assert.Equal(candidate.Hash, ExtensionPackage.Load(ExtensionPackage.Resolve(repository.Root, updated.CandidatePath!)).Hash);
        Assert.Equal("Clock 2", candidate.Text("name", "en-US"));

        var other = folder.Write("elsewhere");
        // The same id from a different source is refused unless the second argument is true, which
        // then switches the SourceKey.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ImportAsync(other, false, CancellationToken.None));
        await repository.ImportAsync(other, true, CancellationToken.None);
        Assert.Equal(other, repository.Registry.Packages.Single().SourceKey);
    }

    [Fact]
    public async Task ImportAsync_ADamagedInstalledCopyIsReplacedThroughACandidate()
    {
        var repository = new ExtensionRepository(Data);
        var source = folder.Write("clock");
        await repository.ImportAsync(source, false, CancellationToken.None);
        File.WriteAllText(Path.Combine(repository.PackagePath(repository.Registry.Packages.Single()), "lang/en-US.json"), "{}");

        // The source is unchanged, yet a candidate appears, so the comparison checks the installed
        // files and not only the recorded hash.
        await repository.ImportAsync(source, false, CancellationToken.None);

        Assert.NotNull(repository.Registry.Packages.Single().CandidatePath);
    }

    [Fact]
    public async Task DamagedRegistry_IsReportedAndNeverOverwritten()
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "registry.json"), "{ broken");

        // A registry that cannot be read is reported through Error and shown as empty. Commits are
        // then refused, so the broken file stays as it was.
        var repository = new ExtensionRepository(Data);

        Assert.NotEqual("", repository.Error);
        Assert.Empty(repository.Registry.Packages);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.CommitAsync(r => r));
        Assert.Equal("{ broken", File.ReadAllText(Path.Combine(Data, "registry.json")));
    }
}
