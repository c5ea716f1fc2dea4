using System.IO.Compression;
using MitaFen.UpdateCore;

namespace MitaFen.Tests.Updates;

public sealed class UpdateTests : IDisposable
{
    private readonly UpdateFixture fixture = new();

    public void Dispose() => fixture.Dispose();

    /// <summary>
    /// The stage lives inside the work folder, which Apply is expected to clear afterwards.
    /// </summary>
    private string Stage(string installation) => Path.Combine(UpdatePaths.Work(installation), "stage");

    /// <summary>
    /// Stages a package of the given build as the updater's --install-local does, then applies it.
    /// </summary>
    private async Task<Dictionary<string, byte[]>> InstallAsync(string installation, TestLifecycle lifecycle, int sequence, params string[] extra)
    {
        var files = UpdateFixture.Build(sequence, extra);
        // The package is staged first and then applied, the two steps the updater separates.
        new UpdatePackage(fixture.Trust).Prepare(fixture.Package(files), installation, Stage(installation), true);
        await new UpdateTransaction(fixture.Trust, lifecycle, fixture.Dir("configuration")).ApplyAsync(installation);
        return files;
    }

    [Fact]
    public void SignedPackageIsInspectedAndStaged()
    {
        var installation = fixture.Dir("install");
        var files = UpdateFixture.Build(2);
        var zip = fixture.Package(files);
        var package = new UpdatePackage(fixture.Trust);

        Assert.Equal(UpdateFixture.BuildId(2), package.Inspect(zip, local: true).BuildId);
        package.Prepare(zip, installation, Stage(installation), true);

        UpdateFixture.AssertInstalled(Stage(installation), files);
        Assert.Equal(2, package.VerifyDirectory(Stage(installation)).Sequence);
    }

    [Fact]
    public async Task ApplyInstallsInPlaceAndRemovesDroppedFiles()
    {
        var installation = fixture.Dir("install");
        var lifecycle = new TestLifecycle();
        await InstallAsync(installation, lifecycle, 1, "old.dll");
        // This file belongs to no package and must survive an update that removes files.
        File.WriteAllText(Path.Combine(installation, "user-notes.txt"), "kept");

        var files = await InstallAsync(installation, lifecycle, 2, "new.dll");

        UpdateFixture.AssertInstalled(installation, files);
        Assert.False(File.Exists(Path.Combine(installation, "old.dll")));
        Assert.True(File.Exists(Path.Combine(installation, "user-notes.txt")));
        Assert.True(lifecycle.StartedWithToken);
        // One stop per install, because the same lifecycle served both.
        Assert.Equal(2, lifecycle.Stops);
        Assert.False(UpdateTransaction.Pending(installation));
        Assert.False(Directory.Exists(Stage(installation)));
        Assert.Equal(2, new UpdatePackage(fixture.Trust).VerifyDirectory(installation, true).Sequence);
    }

    [Fact]
    public async Task FailedStartCheckRollsBackToTheOldFiles()
    {
        var installation = fixture.Dir("install");
        var old = await InstallAsync(installation, new TestLifecycle(), 1, "old.dll");
        var lifecycle = new TestLifecycle { StartResult = false };

        // The failed start check surfaces as IOException only after the old files are back.
        await Assert.ThrowsAsync<IOException>(() => InstallAsync(installation, lifecycle, 2, "new.dll"));

        UpdateFixture.AssertInstalled(installation, old);
        Assert.False(File.Exists(Path.Combine(installation, "new.dll")));
        Assert.True(lifecycle.Restored);
        Assert.False(UpdateTransaction.Pending(installation));
        // The installed version.json is build 1 again, not the one from the refused build.
        Assert.Equal(1, UpdateJson.Installed(installation).Sequence);
    }

    [Fact]
    public async Task RecoverRestoresAnInterruptedTransaction()
    {
        var installation = fixture.Dir("install");
        var old = await InstallAsync(installation, new TestLifecycle(), 1, "old.dll");
        // The new copy cannot be stopped, so the rollback stops with the journal still pending.
        var failing = new TestLifecycle { StartResult = false, FailStopStarted = true };
        await Assert.ThrowsAsync<IOException>(() => InstallAsync(installation, failing, 2, "new.dll"));
        // The journal is still pending and the new build's files are still on disk, which
        // RecoverAsync must undo.
        Assert.True(UpdateTransaction.Pending(installation));
        Assert.True(File.Exists(Path.Combine(installation, "new.dll")));

        var lifecycle = new TestLifecycle();
        // A fresh lifecycle, as after a restart. Recovery finishes the rollback from the journal
        // alone.
        await new UpdateTransaction(fixture.Trust, lifecycle, fixture.Dir("configuration")).RecoverAsync(installation);

        UpdateFixture.AssertInstalled(installation, old);
        Assert.False(File.Exists(Path.Combine(installation, "new.dll")));
        Assert.False(UpdateTransaction.Pending(installation));
        Assert.True(lifecycle.Restored);
    }

    [Fact]
    public void AcquireRefusesASecondHolder()
    {
        var installation = fixture.Dir("install");
        // While the first holder is alive a second Acquire throws; once it is disposed, the lock
        // can be taken again.
        using (UpdateTransaction.Acquire(installation))
            Assert.Throws<IOException>(() => UpdateTransaction.Acquire(installation));
        UpdateTransaction.Acquire(installation).Dispose();
    }

    [Fact]
    public async Task OnlinePlanFollowsTheDeltaChain()
    {
        var installation = fixture.Dir("install");
        // The installation reports build 1, the base of the first delta.
        File.WriteAllBytes(Path.Combine(installation, "version.json"), UpdateFixture.Build(1)["version.json"]);
        var server = new ReleaseServer();
        var full = new byte[1000];
        // Two 100-byte deltas, 1 to 2 and 2 to 3, each beside a 1000-byte full package.
        server.Publish(fixture, 2, 1, full, 100);
        server.Publish(fixture, 3, 2, full, 100);
        using var updates = new GithubUpdates(fixture.Trust, server);

        var update = await updates.CheckAsync("alpha");
        var plan = await updates.PlanOnlineAsync(update!, UpdateJson.Installed(installation));

        Assert.Equal(3, update!.Manifest.Sequence);
        Assert.True(plan.IsDelta);
        Assert.Equal([2L, 3L], plan.Steps.Select(step => step.Manifest.Sequence));
        // 200 = 100 + 100 for the two deltas, instead of 1000 for the full package.
        Assert.Equal(200, plan.DownloadBytes);
    }

    [Fact]
    public async Task OnlinePlanWithoutAChainDownloadsAndStagesTheFullPackage()
    {
        var installation = fixture.Dir("install");
        File.WriteAllBytes(Path.Combine(installation, "version.json"), UpdateFixture.Build(1)["version.json"]);
        var files = UpdateFixture.Build(3);
        var server = new ReleaseServer();
        // The delta is based on build 2, which the listing does not hold.
        server.Publish(fixture, 3, 2, File.ReadAllBytes(fixture.Package(files)), 100);
        using var updates = new GithubUpdates(fixture.Trust, server);

        var update = await updates.CheckAsync("alpha");
        var plan = await updates.PlanOnlineAsync(update!, UpdateJson.Installed(installation));
        var staged = await updates.PrepareOnlineAsync(update!, installation, UpdatePaths.Work(installation), plan: plan);

        Assert.False(plan.IsDelta);
        Assert.Equal(update!.Manifest.Full.Length, plan.DownloadBytes);
        Assert.Equal(UpdateFixture.BuildId(3), staged.BuildId);
        UpdateFixture.AssertInstalled(Stage(installation), files);
    }

    [Fact]
    public async Task ShutdownServerAnswersOverItsPipe()
    {
        var replied = new TaskCompletionSource();
        using var server = new UpdateShutdownServer(() => Task.FromResult(new ShutdownReply(true)), () => replied.TrySetResult());

        // The pipe is found by process id, so this process's own id reaches the server created
        // above.
        var reply = await UpdateShutdownServer.RequestAsync(Environment.ProcessId, CancellationToken.None);

        Assert.True(reply.Ok);
        // The second callback runs after the reply, so waiting on it confirms the reply was sent.
        await replied.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task AdminBrokerAnswersPingAndStops()
    {
        var installation = fixture.Dir("install");
        var broker = AdminBrokerServer.RunAsync(installation, "elevate", "minimized");

        // Both commands answer 0, and after Stop the broker's task completes.
        Assert.Equal(0, await AdminBrokerClient.RequestAsync(installation, AdminBrokerCommand.Ping, null, true));
        Assert.Equal(0, await AdminBrokerClient.RequestAsync(installation, AdminBrokerCommand.Stop, null, true));
        await broker.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void PackageRefusesTamperingWrongKeysOldBuildsAndLocalDeltas()
    {
        var installation = fixture.Dir("install");
        var files = UpdateFixture.Build(2);
        var package = new UpdatePackage(fixture.Trust);

        // Same length, other bytes: only the hash check can catch it, and the stage is removed.
        var tampered = new Dictionary<string, byte[]>(files) { [UpdatePaths.MainExe] = files[UpdatePaths.MainExe].Reverse().ToArray() };
        Assert.Throws<InvalidDataException>(() => package.Prepare(fixture.Package(files, tampered), installation, Stage(installation), true));
        Assert.False(Directory.Exists(Stage(installation)));

        // A package signed with another fixture's key is refused even though its contents are
        // intact.
        using (var other = new UpdateFixture())
            Assert.Throws<InvalidDataException>(() => new UpdatePackage(other.Trust).Inspect(fixture.Package(files), false));

        // The installation now already holds build 2, so preparing the same build is refused as an
        // operation, not as bad data.
        File.WriteAllBytes(Path.Combine(installation, "version.json"), files["version.json"]);
        Assert.Throws<InvalidOperationException>(() => package.Prepare(fixture.Package(files), installation, Stage(installation), true));

        var delta = fixture.Package(files);
        using (var archive = ZipFile.Open(delta, ZipArchiveMode.Update))
        {
            // Rewriting the manifest as a delta and signing it again keeps the signature valid.
            // Only the kind decides the outcome below.
            var manifest = new PackageManifest
            {
                Kind = "delta", Version = "1.2", BuildId = UpdateFixture.BuildId(2), Sequence = 2,
                BaseBuildId = UpdateFixture.BuildId(1), Files = UpdateFixture.Describe(files), BaseFiles = UpdateFixture.Describe(files),
            };
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateJson.Options);
            foreach (var (name, data) in new[] { (UpdatePaths.ManifestName, json), (UpdatePaths.SignatureName, fixture.Sign(json)) })
            {
                archive.GetEntry(name)!.Delete();
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(data);
            }
        }
        // A signed delta passes online inspection but is refused as a local package.
        Assert.Equal("delta", package.Inspect(delta, local: false).Kind);
        Assert.Throws<InvalidDataException>(() => package.Inspect(delta, local: true));
    }
}
