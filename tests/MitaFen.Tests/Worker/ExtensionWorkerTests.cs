using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Worker;

/// <summary>
/// Runs the built SteamVrControls package in the built MitaFen.ExtensionWorker, through
/// ExtensionService built the way the overlay builds it. The test project records both output paths as assembly metadata.
/// </summary>
public sealed class ExtensionWorkerTests
{
    private const string Id = "steamvr-controls";
    private static readonly HostTarget Application = new("application", "application", null);

    /// <summary>
    /// The metadata value is a file path inside the built output, and its directory is used. Single
    /// throws if the key is missing or repeated.
    /// </summary>
    private static string Built(string key) => Path.GetDirectoryName(typeof(ExtensionWorkerTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value)!;

    /// <summary>
    /// Polls every 50 ms and returns the first non-null probe result. After the time limit, 20 s by
    /// default, it throws TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe, int milliseconds = 20000) where T : class
    {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; await Task.Delay(50))
            if (probe() is { } value) return value;
        throw new TimeoutException();
    }

    /// <summary>
    /// The empty string stands for true only because it is a non-null value.
    /// </summary>
    private static Task Until(Func<bool> probe) => Until(() => probe() ? "" : null);

    /// <summary>
    /// File.Copy does not overwrite, so the target tree must not already hold these files.
    /// </summary>
    private static string Copy(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return to;
    }

    /// <summary>
    /// The host: data root, the worker's folder as hostPath, the built package in the bundled
    /// Extensions folder, and a HostHandler standing in for 009's SteamVR settings.
    /// </summary>
    private sealed class Host : IAsyncDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("worker-").FullName;
        public readonly ExtensionService Service;
        public readonly ConcurrentQueue<HostSettingChange> Writes = new();
        private readonly Dictionary<string, JsonElement> values = new()
        {
            ["steamvr.outputVolume"] = ExtensionJson.Value(0.5), ["steamvr.outputMuted"] = ExtensionJson.Value(false),
            ["steamvr.microphoneVolume"] = ExtensionJson.Value(0.5), ["steamvr.microphoneMuted"] = ExtensionJson.Value(false),
            ["steamvr.brightness"] = ExtensionJson.Value(1.0)
        };
        /// <summary>
        /// Raised once per written change and reported as a string in each read snapshot.
        /// </summary>
        private int revision = 1;

        public Host()
        {
            Copy(Built("SteamVrControls"), Path.Combine(Root, "Extensions", Id));
            Service = new ExtensionService(Path.Combine(Root, "Data"), Built("ExtensionWorker"), Path.Combine(Root, "Extensions"));
            // Numbers get the range 0 to 1; booleans have no range.
            Service.ConfigureInteractionCatalog(new HostCatalogSnapshot([], [.. values.Select(v => new HostSettingDescriptor(v.Key,
                v.Value.ValueKind == JsonValueKind.Number ? "number" : "boolean", ["application"], v.Value, true, "host.settings.read", "runtime.control",
                v.Value.ValueKind == JsonValueKind.Number ? 0 : null, v.Value.ValueKind == JsonValueKind.Number ? 1 : null))], [], []));
            // Writes are applied and counted under the same lock a read uses, so a snapshot never
            // shows part of a batch.
            Service.HostHandler = (_, request, _) =>
            {
                lock (values)
                {
                    if (request.Capability == "host.settings.write")
                        foreach (var change in ExtensionJson.Read<HostSettingsWrite>(request.Parameters).Changes)
                        {
                            values[change.Key] = change.Value; revision++; Writes.Enqueue(change);
                        }
                    // Every capability other than a read, including a write, answers with an empty
                    // result.
                    return Task.FromResult(new CapabilityResult(true, request.Capability == "host.settings.read"
                        ? ExtensionJson.Value(new HostSettingsSnapshot(Application, revision.ToString(),
                            [.. values.Select(v => new HostSettingValue(v.Key, v.Value, v.Value, "steamvr", true))]))
                        : ExtensionJson.Empty));
                }
            };
        }

        /// <summary>
        /// Null until the service has a live entry for this package.
        /// </summary>
        public ExtensionLive? Live => Service.Snapshot.Live.SingleOrDefault(l => l.Package.Manifest.Id == Id);
        public ExtensionStatus? Status => Service.Snapshot.Management.Packages.SingleOrDefault(p => p.Id == Id);

        /// <summary>
        /// Grants what the manifest asks for and enables the bundled package; the service then
        /// starts the worker and creates and restores the default instance.
        /// </summary>
        public async Task<Guid> Enable()
        {
            // The package has to be discovered before capabilities can be granted for it.
            await Until(() => Status is not null);
            foreach (var capability in new[] { "host.catalog", "host.settings.read", "host.settings.write", "runtime.control" })
                await Service.SetCapabilityAsync(Id, capability, true);
            await Service.SetEnabledAsync(Id, true, true);
            // The enabled output-muted action shows that the default instance was restored and the
            // settings were read.
            var state = await Until(() => Live?.Actions.Actions.FirstOrDefault(a => a.ActionId == "output-muted" && a.Enabled));
            return state.InstanceId!.Value;
        }

        public async Task<ViewContext> Show(Guid instance)
        {
            // 560 × 280 widget view of the controls type, in zh-CN.
            Service.SetDesiredViews([new DesiredExtensionView(instance, "widget", "controls", Guid.Empty, 560, 280, true, "zh-CN", 1)]);
            return await Until(() => Live?.Contexts.SingleOrDefault());
        }

        public async ValueTask DisposeAsync()
        {
            await Service.DisposeAsync();
            // Worker files may still be held when the folder is deleted. That failure is ignored.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task EnablingStartsTheWorkerWhichCreatesAndRestoresTheDefaultInstance()
    {
        await using var host = new Host();
        var instance = await host.Enable();
        // A positive process id shows the extension runs in its own worker process.
        Assert.True(host.Status!.ProcessId > 0);
        Assert.Contains(host.Service.Snapshot.Management.Instances, i => i.Id == instance && i.ExtensionId == Id && i.TypeId == "controls");
        // Restore registered the instance in the worker, which read the host settings for it.
        Assert.Contains(host.Live!.Actions.Actions, a => a.ActionId == "refresh" && a.InstanceId == instance);
    }

    [Fact]
    public async Task AnAttachedViewPublishesItsDocumentToTheHostSnapshot()
    {
        await using var host = new Host();
        var context = await host.Show(await host.Enable());
        var view = await Until(() => host.Live?.Views.SingleOrDefault(v => v.ViewId == context.ViewId && v.Document.Root.Id == "controls"));
        Assert.Equal(context.ContextRevision, view.ContextRevision);
        Assert.Equal(host.Live!.Activation, view.ActivationId);
        // Children are flattened one level, and a node without children counts as itself.
        Assert.Contains(view.Document.Root.Children!.SelectMany(c => c.Children ?? [c]), n => n.ActionId == "output-muted" && n.Type == "toggle" && n.Enabled);
    }

    [Fact]
    public async Task AHostInvokedActionRunsInTheWorkerAndWritesTheHostSetting()
    {
        await using var host = new Host();
        var instance = await host.Enable();
        await host.Show(instance);
        var live = host.Live!;
        var result = new TaskCompletionSource<ActionResult>();
        // The action state revision is taken from the same snapshot the activation came from.
        await host.Service.InvokeActionAsync(Id, new ActionInvocation(Guid.NewGuid(), live.Activation, "output-muted", instance, Guid.Empty,
            ExtensionJson.Value(new { desiredValue = true }), ActionStateRevision: live.Actions.Revision), result.SetResult, CancellationToken.None);
        Assert.Equal(new ActionResult(true), await result.Task);
        var write = await Until(() => host.Writes.FirstOrDefault());
        Assert.Equal(("steamvr.outputMuted", true), (write.Key, write.Value.GetBoolean()));
        // The host's completion event reaches the worker, which republishes the toggle as checked.
        await Until(() => host.Live?.Actions.Actions.Any(a => a.ActionId == "output-muted" && a.InstanceId == instance && a.Checked) == true);
    }

    [Fact]
    public async Task AnInstanceManagementPageIsServedAndInvokedByTheWorker()
    {
        await using var host = new Host();
        var instance = await host.Enable();
        var page = await host.Service.OpenInstanceManagementViewAsync(Id, "settings", instance, 400, 300, "en-US");
        var view = await Until(() => host.Live?.Views.SingleOrDefault(v => v.ViewId == page.Context.ViewId && v.Document.Root.Id == "management-controls"));
        Assert.Contains(view.Document.Root.Children!.SelectMany(c => c.Children ?? [c]), n => n.ActionId == "output-muted" && n.InstanceId == instance);
        var result = await host.Service.InvokeManagementAsync(Id, new ManagementActionInvocation(Guid.NewGuid(), host.Live!.Activation,
            page.Context.ViewId, page.Context.ContextRevision, view.Revision, host.Live!.Actions.Revision, "output-muted", instance,
            ExtensionJson.Value(new { desiredValue = true })));
        Assert.Equal(new ActionResult(true), result);
        await Until(() => host.Writes.Any(w => w.Key == "steamvr.outputMuted"));
    }

    [Fact]
    public async Task TheWorkerStopsWhenTheServiceShutsDown()
    {
        // Disposed by hand rather than with await using, because the disposal itself is timed.
        var host = new Host();
        await host.Show(await host.Enable());
        using var worker = Process.GetProcessById(host.Status!.ProcessId);
        var clock = Stopwatch.StartNew();
        await host.DisposeAsync();
        // The worker ends by itself after the extension's shutdown, well before the host's 3 s
        // kill.
        Assert.True(worker.HasExited);
        // 2500 ms is the bound that keeps this clear of the 3 s kill.
        Assert.InRange(clock.ElapsedMilliseconds, 0, 2500);
    }

    [Fact]
    public async Task AWorkerThatDiesFailsTheExtension()
    {
        await using var host = new Host();
        await host.Show(await host.Enable());
        Process.GetProcessById(host.Status!.ProcessId).Kill();
        var live = await Until(() => host.Live is { State: "failed" } failed ? failed : null);
        // The failure reason starts with the worker-exit code, whatever detail follows it.
        Assert.StartsWith("extension_worker_exited", live.Error);
    }

    /// <summary>
    /// The package and registry entry for driving ExtensionProcess without the service.
    /// </summary>
    private static (ExtensionPackage, InstalledExtension, ExtensionRepository) Package(string root, Func<string, string>? manifest = null)
    {
        var folder = Copy(Built("SteamVrControls"), Path.Combine(root, "package"));
        // The manifest is edited before Load, so the loaded package and its hash include the edit.
        if (manifest is not null) File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest(File.ReadAllText(Path.Combine(folder, "manifest.json"))));
        var package = ExtensionPackage.Load(folder);
        return (package, new InstalledExtension(Id, folder, "package", package.Hash, "1", true, true), new ExtensionRepository(Path.Combine(root, "data")));
    }

    /// <summary>
    /// Starts ExtensionProcess on a stand-in worker that only records its arguments; the test
    /// answers on the pipe it returns.
    /// </summary>
    private static async Task<(ExtensionProcess, Task, NamedPipeClientStream)> StandIn(string root)
    {
        var script = Path.Combine(root, ExtensionProcess.WorkerName);
        // The script saves its first argument, the pipe name, to a file. It then sleeps 30 s so
        // the process stays alive while the test answers.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > '{root}/pipe'\nsleep 30\n");
        // Without the execute bit the script could not be started as the worker.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var (package, installed, repository) = Package(root);
        var process = new ExtensionProcess(package, installed, repository, () => { }, false);
        // Given relative, the worker path is not compared with the running image (here the shell).
        var start = process.StartAsync(Path.GetRelativePath(Environment.CurrentDirectory, root), CancellationToken.None);
        // The shell creates the file before echo writes the name and its newline.
        var name = (await Until(() => File.Exists(Path.Combine(root, "pipe")) && File.ReadAllText(Path.Combine(root, "pipe")) is var text && text.EndsWith('\n') ? text : null)).Trim();
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        return (process, start, pipe);
    }

    [Fact]
    public async Task AWorkerAnsweringWithAnotherActivationIsFailed()
    {
        var (process, start, pipe) = await StandIn(Directory.CreateTempSubdirectory("worker-").FullName);
        await using var _ = process;
        await using var __ = pipe;
        var request = await ExtensionWire.ReadAsync(pipe, CancellationToken.None);
        // The first message is extension.start carrying the process's own activation.
        Assert.Equal(("extension.start", process.Activation), (request.Kind, request.ActivationId));
        // A reply that names another activation must fail the start with stale_context.
        await ExtensionWire.WriteAsync(pipe, request with { ActivationId = Guid.NewGuid(), Sequence = 1, Reply = true, Payload = ExtensionJson.Value(Array.Empty<string>()) }, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => start);
        Assert.True(process.Failed);
        Assert.Equal("stale_context", process.FailureReason);
    }

    [Fact]
    public async Task APublishForAPageClosedWhileInFlightIsDroppedAndStalePublishesAreRefused()
    {
        var root = Directory.CreateTempSubdirectory("worker-").FullName;
        var (process, start, pipe) = await StandIn(root);
        await using var _ = process;
        // The test plays the worker's side of the link. It answers extension.start with an empty
        // array and everything else with an empty result.
        await using var worker = new RpcLink(pipe, process.Activation, (kind, _, _) =>
            Task.FromResult(kind == "extension.start" ? ExtensionJson.Value(Array.Empty<string>()) : ExtensionJson.Empty));
        await start;
        var page = new ManagementViewContext(Guid.NewGuid(), process.Activation, "settings", 1, 400, 300, true);
        var snapshot = new ViewSnapshot(page.ViewId, process.Activation, 1, 1, ExtensionPackage.Load(Path.Combine(root, "package")).Initial("views/loading.json"));
        await process.ManagementContextAsync(page, CancellationToken.None);
        // The first publish is accepted. Repeating the same revision, or naming another
        // activation, is refused.
        await worker.CallAsync("view.publish", snapshot, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => worker.CallAsync("view.publish", snapshot, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => worker.CallAsync("view.publish", snapshot with { ActivationId = Guid.NewGuid(), Revision = 2 }, CancellationToken.None));
        await process.DetachManagementAsync(page.ViewId, CancellationToken.None);
        // A publish after the page is detached is dropped without an error.
        await worker.CallAsync("view.publish", snapshot with { Revision = 2 }, CancellationToken.None);
        await process.ManagementContextAsync(page with { ContextRevision = 2 }, CancellationToken.None);
        // After the page is attached again with context revision 2, a snapshot built for the first
        // attachment is dropped. No view is kept, and the process is not failed.
        await worker.CallAsync("view.publish", snapshot with { Revision = 3 }, CancellationToken.None);
        Assert.Empty(process.Views);
        Assert.False(process.Failed);
    }

    /// <summary>
    /// An extension of this assembly that subscribes to its backend's events when it starts and
    /// publishes the action revision each event names.
    /// </summary>
    public sealed class BackendEventsExtension : ExtensionBase
    {
        protected override async ValueTask OnInitializeAsync(CancellationToken ct)
        {
            var subscription = await Context.SubscribeBackendEventsAsync(["media.state"], ct);
            // The events are read in the background, so initialization returns. Each event
            // publishes an action revision equal to its n.
            _ = Task.Run(async () =>
            {
                await foreach (var value in subscription.ReadAllAsync())
                    await Context.PublishActionsAsync(new ActionStateSnapshot(value.Data.GetProperty("n").GetInt64(), []), CancellationToken.None);
            });
        }
    }

    [Fact]
    public async Task BackendEventsReachTheExtensionThatSubscribed()
    {
        var root = Directory.CreateTempSubdirectory("worker-").FullName;
        var folder = Copy(Built("SteamVrControls"), Path.Combine(root, "package"));
        // The worker loads BackendEventsExtension from this copy of the test assembly.
        File.Copy(typeof(BackendEventsExtension).Assembly.Location, Path.Combine(folder, "MitaFen.Tests.dll"));
        // The backend is the system shell, copied so that it runs as the packaged file; it passes
        // its standard streams through two FIFOs to the BackendEventServer served here.
        File.Copy("/bin/sh", Path.Combine(folder, "backend"));
        File.SetUnixFileMode(Path.Combine(folder, "backend"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // WaitForExit makes sure both FIFOs exist before the backend shell or the server opens
        // them.
        foreach (var fifo in new[] { "requests", "events" }) Process.Start("mkfifo", Path.Combine(root, fifo)).WaitForExit();
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")))!;
        manifest["runtime"] = new JsonObject
        {
            ["kind"] = "managed", ["entryAssembly"] = "MitaFen.Tests.dll", ["entryType"] = typeof(BackendEventsExtension).FullName,
            ["backend"] = new JsonObject { ["executable"] = "backend", ["timeoutMs"] = 10000,
                ["arguments"] = new JsonArray("-c", $"exec 3<&0; cat <&3 > '{root}/requests' & cat '{root}/events'") }
        };
        // The backend section is used only when the manifest requires runtime.backend.
        manifest["requiredFeatures"]!.AsArray().Add("runtime.backend");
        File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest.ToJsonString());
        var package = ExtensionPackage.Load(folder);
        var server = new BackendEventServer();
        _ = Task.Run(async () =>
        {
            // Opening a FIFO blocks until the other end opens, which is why the server runs on its
            // own task.
            await using var requests = new FileStream(Path.Combine(root, "requests"), FileMode.Open, FileAccess.Read);
            await using var events = new FileStream(Path.Combine(root, "events"), FileMode.Open, FileAccess.Write);
            await server.RunAsync(requests, events, (_, _) => ValueTask.FromResult(ExtensionJson.Empty));
        });
        await using var process = new ExtensionProcess(package, new InstalledExtension(Id, folder, "package", package.Hash, "1", true, true),
            new ExtensionRepository(Path.Combine(root, "data")), () => { }, false);
        await process.StartAsync(Built("ExtensionWorker"), CancellationToken.None);
        // Events are published only once the extension has subscribed, so both events have a
        // receiver.
        await Until(() => server.HasSubscribers("media.state"));
        foreach (var n in new[] { 1, 2 }) await server.PublishAsync("media.state", ExtensionJson.Value(new { n }));
        // Revision 2 shows the second event reached the extension.
        await Until(() => process.Actions.Revision == 2);
    }

    [Fact]
    public async Task AWorkerThatCannotLoadTheEntryTypeFailsTheStartWithItsReason()
    {
        var root = Directory.CreateTempSubdirectory("worker-").FullName;
        // The entry type is renamed to one that does not exist in the package.
        var (package, installed, repository) = Package(root, text => text.Replace("SteamVrControls.Controls", "SteamVrControls.Missing"));
        await using var process = new ExtensionProcess(package, installed, repository, () => { }, false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => process.StartAsync(Built("ExtensionWorker"), CancellationToken.None));
        // The worker exits with code 3 and gives extension_load_failed as the reason.
        Assert.StartsWith("extension_worker_exited (3): extension_load_failed", process.FailureReason);
    }
}
