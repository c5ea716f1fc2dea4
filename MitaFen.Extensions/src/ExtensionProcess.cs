using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

/// <summary>
/// Host side of one running managed extension: starts the worker program
/// (MitaFen.ExtensionWorker) with the arguments pipe name, activation, package root, entry assembly
/// and entry type, and talks to it over RpcLink on that pipe.
/// Host to worker: extension.start (ExtensionBootstrap, replies the optional interfaces),
/// instance.create/duplicate/restore/deleted, view.attach/update/detach, action.invoke,
/// management.update/detach/invoke, host.event, surface.input, state.migrate,
/// extension.ping, extension.shutdown.
/// Worker to host: view.publish, actions.publish, state.save, state.read, capability.request,
/// surface.open, surface.close, backend.request, backend.subscribe, backend.unsubscribe; the host
/// answers a subscription with backend.event notifications.
/// </summary>
public sealed class ExtensionProcess : IAsyncDisposable
{
    public const string WorkerName = "MitaFen.ExtensionWorker";
    private sealed record BackendCall(string Method, JsonElement Parameters);
    private sealed record BackendSubscription(Guid Id, string[] Topics);
    private sealed record BackendNotice(Guid Subscription, BackendEvent? Event, string? Error = null);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint handle, out uint process);

    private readonly ExtensionPackage package;
    private readonly InstalledExtension installed;
    private readonly ExtensionRepository repository;
    private readonly Action dirty;
    private readonly bool deferStart;
    private readonly Func<CapabilityRequest, CancellationToken, Task<CapabilityResult>>? hostRequest;
    private readonly CancellationTokenSource stopping = new();
    private readonly object sync = new();
    private readonly Dictionary<Guid, ViewContext> contexts = [];
    private readonly Dictionary<Guid, ManagementViewContext> management = [];
    private readonly Dictionary<Guid, ViewSnapshot> views = [];
    private readonly Dictionary<Guid, ExtensionSurfaceChannel> surfaces = [];
    private readonly Dictionary<Guid, (long Context, long Revision)> documents = [];
    private readonly Dictionary<Guid, IBackendEventSubscription> subscriptions = [];
    private readonly Queue<string> errors = new();
    private ActionStateSnapshot actions = new(0, []);
    private Process? process;
    private NamedPipeServerStream? pipe;
    private RpcLink? link;
    private BackendEventSession? backend;
    private ExtensionSandbox? sandbox;
    private IAsyncDisposable[] relays = [];
    private Task? started;
    private string[] interfaces = [];
    private string? failure;
    private int disposed;

    public ExtensionProcess(ExtensionPackage package, InstalledExtension installed, ExtensionRepository repository, Action dirty,
        bool deferStart, Func<CapabilityRequest, CancellationToken, Task<CapabilityResult>>? hostRequest = null)
    {
        this.package = package; this.installed = installed; this.repository = repository; this.dirty = dirty;
        this.deferStart = deferStart; this.hostRequest = hostRequest;
    }

    public Guid Activation { get; } = Guid.NewGuid();
    public int ProcessId { get; private set; }
    public bool Closing => Volatile.Read(ref disposed) != 0 || Failed;
    public ViewContext[] Contexts { get { lock (sync) return [.. contexts.Values]; } }
    public ManagementViewContext[] ManagementContexts { get { lock (sync) return [.. management.Values]; } }
    public ViewSnapshot[] Views { get { lock (sync) return [.. views.Values]; } }
    public ActionStateSnapshot Actions { get { lock (sync) return actions; } }
    public bool Failed => FailureReason is not null;

    /// <summary>
    /// A dead worker, a broken link (a frame with another activation id reads as "stale_context")
    /// or a failed call all end here; the worker's last error lines are appended.
    /// </summary>
    public string? FailureReason
    {
        get
        {
            // A disposed process reports only a failure it had before.
            if (Volatile.Read(ref failure) is { } reason || Volatile.Read(ref disposed) != 0) return Volatile.Read(ref failure);
            // A closed pipe usually means the worker is exiting, so its exit is awaited briefly.
            if (link?.Failure is { } error)
                Fail(error is IOException && process is not null && process.WaitForExit(500) ? $"extension_worker_exited ({process.ExitCode})" : error.Message);
            else if (process is { HasExited: true })
                Fail($"extension_worker_exited ({process.ExitCode})");
            return Volatile.Read(ref failure);
        }
    }

    private void Fail(string reason)
    {
        string last;
        lock (errors) last = string.Join(" ", errors);
        if (Interlocked.CompareExchange(ref failure, last.Length > 0 ? $"{reason}: {last}" : reason, null) is null) dirty();
    }

    public static NamedPipeServerStream BridgePipe(string name, SecurityIdentifier? sid = null)
    {
        if (!OperatingSystem.IsWindows())
            return new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Only this user, and the sandbox identity when one is given, may open the pipe.
        var security = new PipeSecurity();
        using var user = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(user.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        if (sid is not null) security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>
    /// hostPath is the worker executable, or the folder that holds it; a .dll path runs through
    /// the dotnet host.
    /// </summary>
    public async Task StartAsync(string hostPath, CancellationToken ct)
    {
        var runtime = package.Manifest.Runtime;
        if (runtime.Kind != "managed" || runtime.EntryAssembly is null || runtime.EntryType is null)
            throw new InvalidOperationException("extension_not_managed");
        var worker = Directory.Exists(hostPath) ? Path.Combine(hostPath, WorkerName + (OperatingSystem.IsWindows() ? ".exe" : "")) : hostPath;
        var info = new ProcessStartInfo(worker) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, WorkingDirectory = package.Root };
        if (worker.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            info.FileName = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            info.ArgumentList.Add(worker);
        }
        var name = $"MitaFen.Extension.{Guid.NewGuid():N}";
        foreach (var argument in new[] { name, Activation.ToString("D"), package.Root, runtime.EntryAssembly, runtime.EntryType })
            info.ArgumentList.Add(argument);
        // On Windows the worker runs in the package's AppContainer, which the pipe admits too.
        if (OperatingSystem.IsWindows()) sandbox = ExtensionSandbox.ForPackage(package.Manifest.Id, package.Root, Path.GetDirectoryName(Path.GetFullPath(worker))!);
        pipe = BridgePipe(name, OperatingSystem.IsWindows() ? sandbox?.Sid : null);
        process = ExtensionWorkerLaunch.Start(info, sandbox);
        ProcessId = process.Id;
        process.ErrorDataReceived += (_, line) =>
        {
            if (string.IsNullOrWhiteSpace(line.Data)) return;
            lock (errors) { errors.Enqueue(line.Data.Length > 512 ? line.Data[..512] : line.Data); if (errors.Count > 4) errors.Dequeue(); }
        };
        // A launcher that could not redirect the worker's error stream leaves nothing to read.
        try { process.BeginErrorReadLine(); } catch (InvalidOperationException) { }
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => { if (Volatile.Read(ref disposed) == 0) _ = FailureReason; };
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The worker has 10 seconds to connect; one that exits first fails the start at once.
            connect.CancelAfter(10000);
            var connected = pipe.WaitForConnectionAsync(connect.Token);
            await Task.WhenAny(connected, process.WaitForExitAsync(connect.Token));
            if (!connected.IsCompletedSuccessfully)
            {
                ct.ThrowIfCancellationRequested();
                await Task.WhenAny(process.WaitForExitAsync(CancellationToken.None), Task.Delay(500, CancellationToken.None));
                Fail(process.HasExited ? $"extension_worker_exited ({process.ExitCode})" : "extension_worker_timeout");
                throw new InvalidOperationException(FailureReason);
            }
        }
        // Only the launched worker may be served.
        if (OperatingSystem.IsWindows() && (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var client) || client != process.Id))
            throw new IOException("extension_worker_mismatch");
        if (OperatingSystem.IsWindows() && sandbox is not null) sandbox.Validate(process);
        else ExtensionWorkerLaunch.ValidateProcess(process);
        if (OperatingSystem.IsWindows() && sandbox is not null && installed.GrantedCapabilities.Contains("network.local")) relays = Relays(sandbox);
        link = new RpcLink(pipe, Activation, Handle);
        if (!deferStart) await EnsureStarted(ct);
    }

    /// <summary>
    /// A deferred process (an update's migration probe) only serves state.migrate until another
    /// call needs the extension initialized.
    /// </summary>
    private Task EnsureStarted(CancellationToken ct)
    {
        lock (sync)
            return started ??= Initialize(ct);
    }

    private async Task Initialize(CancellationToken ct)
    {
        var declared = package.Manifest.Capabilities.Required.Concat(package.Manifest.Capabilities.Optional).ToHashSet(StringComparer.Ordinal);
        var bootstrap = new ExtensionBootstrap(installed.Id, Activation, package.ApiVersion,
            [.. installed.GrantedCapabilities.Where(declared.Contains)], repository.ReadState(installed, null, package.Manifest.DataVersion))
        {
            Features = [.. package.Features.Select(f => new FeatureState(f.Id, !installed.DisabledFeatures.Contains(f.Id)))]
        };
        interfaces = await Send<string[], ExtensionBootstrap>("extension.start", bootstrap, ct, 30000);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IAsyncDisposable[] Relays(ExtensionSandbox sandbox) =>
        [new ExtensionLoopbackHttp(sandbox), new ExtensionLoopbackReceiver(sandbox), new ExtensionNetworkOwners(sandbox)];

    /// <summary>
    /// A grant changed while the worker runs: network.local exempts the sandbox from loopback
    /// isolation around commit and starts or stops the loopback relays. Every other capability is
    /// checked on each request, so only commit runs.
    /// </summary>
    public async Task ChangeCapabilityAsync(string capability, bool granted, Func<Task> commit, CancellationToken ct)
    {
        if (capability != "network.local" || !OperatingSystem.IsWindows() || sandbox is null) { await commit(); return; }
        await ExtensionSandboxNetwork.ChangeAsync(sandbox.Sid, granted, commit, ct);
        var previous = relays;
        relays = granted ? Relays(sandbox) : [];
        foreach (var relay in previous) await relay.DisposeAsync();
    }

    public async Task CallAsync<TArg>(string method, TArg arg, CancellationToken ct) =>
        await CallAsync<JsonElement, TArg>(method, arg, ct);

    public async Task<TResult> CallAsync<TResult, TArg>(string method, TArg arg, CancellationToken ct)
    {
        if (method != "state.migrate") await EnsureStarted(ct);
        return await Send<TResult, TArg>(method, arg, ct);
    }

    private async Task<TResult> Send<TResult, TArg>(string method, TArg arg, CancellationToken ct, int timeoutMs = 10000)
    {
        if (link is null || FailureReason is not null) throw new InvalidOperationException(FailureReason ?? "extension_unavailable");
        JsonElement reply;
        try { reply = await link.CallAsync(method, arg, ct, timeoutMs); }
        catch (Exception error) when (error is IOException || error is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A lost link or an unanswered call fails the worker; an error the worker replies
            // with only fails the call.
            Fail(link.Failure?.Message ?? (error is IOException ? error.Message : "extension_timeout"));
            throw new InvalidOperationException(FailureReason, error);
        }
        return typeof(TResult) == typeof(JsonElement) ? (TResult)(object)reply : ExtensionJson.Read<TResult>(reply);
    }

    public async Task CheckAsync(CancellationToken ct)
    {
        if (FailureReason is { } reason) throw new InvalidOperationException(reason);
        await Send<JsonElement, JsonElement>("extension.ping", ExtensionJson.Empty, ct);
    }

    public Task AttachAsync(ViewContext view, CancellationToken ct)
    {
        lock (sync) contexts[view.ViewId] = view;
        return CallAsync("view.attach", view, ct);
    }

    public Task ContextAsync(ViewContext view, CancellationToken ct)
    {
        lock (sync) contexts[view.ViewId] = view;
        return CallAsync("view.update", view, ct);
    }

    public async Task DetachAsync(Guid view, CancellationToken ct)
    {
        if (!Forget(view, contexts)) return;
        await CallAsync("view.detach", new ViewClosed(view, "detached"), ct);
    }

    public Task ManagementContextAsync(ManagementViewContext view, CancellationToken ct)
    {
        lock (sync) management[view.ViewId] = view;
        return CallAsync("management.update", view, ct);
    }

    public async Task DetachManagementAsync(Guid view, CancellationToken ct)
    {
        if (!Forget(view, management)) return;
        await CallAsync("management.detach", new ViewClosed(view, "closed"), ct);
    }

    private bool Forget<T>(Guid view, Dictionary<Guid, T> owner)
    {
        ExtensionSurfaceChannel? channel;
        lock (sync)
        {
            if (!owner.Remove(view)) return false;
            views.Remove(view); documents.Remove(view);
            surfaces.Remove(view, out channel);
        }
        if (channel is not null) _ = channel.DisposeAsync().AsTask();
        dirty();
        return true;
    }

    /// <summary>
    /// Marks the published document of a view as the target of surface input; only the view's
    /// current snapshot of this activation is accepted.
    /// </summary>
    public bool RegisterSurfaceDocument(ViewSnapshot view)
    {
        lock (sync)
        {
            if (view.ActivationId != Activation || !views.TryGetValue(view.ViewId, out var current) || current != view) return false;
            documents[view.ViewId] = (view.ContextRevision, view.Revision);
            return true;
        }
    }

    public bool SurfaceInputAvailable(Guid view, Guid activation, long contextRevision)
    {
        if (activation != Activation || Closing || !interfaces.Contains("surface-input")) return false;
        lock (sync)
            return ContextRevision(view) == contextRevision &&
                (surfaces.TryGetValue(view, out var channel) && channel.Failure is null && channel.Request.ContextRevision == contextRevision
                    || documents.TryGetValue(view, out var document) && document.Context == contextRevision);
    }

    public ExtensionSurfaceFrame? SurfaceFrame(Guid view, Guid activation, long contextRevision, bool forPresentation)
    {
        if (activation != Activation || Closing) return null;
        ExtensionSurfaceChannel? channel;
        lock (sync)
            if (!surfaces.TryGetValue(view, out channel) || channel.Request.ContextRevision != contextRevision || ContextRevision(view) != contextRevision) return null;
        return forPresentation ? channel.Offer() : channel.Acquire();
    }

    /// <summary>
    /// Input must name a frame the host offered from the view's stream, or the registered
    /// document's revision.
    /// </summary>
    public async Task<SurfaceInputResult> SurfaceInputAsync(SurfaceInputEvent input, CancellationToken ct)
    {
        if (!SurfaceInputAvailable(input.ViewId, input.ActivationId, input.ContextRevision)) return new(false);
        bool known;
        lock (sync)
            known = surfaces.TryGetValue(input.ViewId, out var channel) ? channel.WasOffered(input.FrameId)
                : documents.TryGetValue(input.ViewId, out var document) && document.Revision == input.FrameId;
        if (!known && input.Kind is not ("cancel" or "leave" or "blur")) return new(false);
        return await CallAsync<SurfaceInputResult, SurfaceInputEvent>("surface.input", input, ct);
    }

    private long ContextRevision(Guid view) =>
        contexts.TryGetValue(view, out var content) ? content.ContextRevision : management.TryGetValue(view, out var page) ? page.ContextRevision : -1;

    /// <summary>
    /// Serves the worker's calls. Views and actions are kept for the service, which reads them
    /// through Views, Contexts and Actions after dirty.
    /// </summary>
    private async Task<JsonElement> Handle(string kind, JsonElement payload, CancellationToken ct)
    {
        switch (kind)
        {
            case "view.publish":
            {
                var snapshot = ExtensionJson.Read<ViewSnapshot>(payload);
                package.ValidateView(snapshot.Document);
                lock (sync)
                {
                    // A snapshot must belong to this activation and no newer context than the
                    // view's, and must be newer than the one it replaces. One for a view closed or
                    // changed while it was in flight is dropped.
                    var current = ContextRevision(snapshot.ViewId);
                    if (snapshot.ActivationId != Activation || current != -1 && current < snapshot.ContextRevision ||
                        views.TryGetValue(snapshot.ViewId, out var old) && old.ContextRevision == snapshot.ContextRevision && old.Revision >= snapshot.Revision)
                        throw new InvalidOperationException("stale_context");
                    if (current != snapshot.ContextRevision) return ExtensionJson.Empty;
                    views[snapshot.ViewId] = snapshot;
                }
                dirty();
                return ExtensionJson.Empty;
            }
            case "actions.publish":
            {
                var snapshot = ExtensionJson.Read<ActionStateSnapshot>(payload);
                lock (sync)
                {
                    if (snapshot.Revision <= actions.Revision) throw new InvalidOperationException("stale_revision");
                    actions = snapshot;
                }
                dirty();
                return ExtensionJson.Empty;
            }
            case "state.read":
            {
                var request = ExtensionJson.Read<StateRead>(payload);
                return ExtensionJson.Value(repository.ReadState(installed, StateOwner(request.Scope, request.InstanceId), package.Manifest.DataVersion));
            }
            case "state.save":
            {
                var request = ExtensionJson.Read<StateWrite>(payload);
                var instance = StateOwner(request.Scope, request.InstanceId);
                if (request.DataVersion != package.Manifest.DataVersion) return ExtensionJson.Value(new SaveResult(false, 0, "data_version_mismatch"));
                if (JsonSerializer.SerializeToUtf8Bytes(request.Data).Length > 524288) return ExtensionJson.Value(new SaveResult(false, 0, "state_too_large"));
                var current = repository.ReadState(installed, instance, package.Manifest.DataVersion);
                // Optimistic concurrency: the write must be based on the stored revision.
                if (current.Revision != request.ExpectedRevision) return ExtensionJson.Value(new SaveResult(false, current.Revision, "revision_conflict"));
                await repository.WriteCandidateAsync(installed, instance, new VersionedData(request.DataVersion, current.Revision + 1, request.Data), ct);
                return ExtensionJson.Value(new SaveResult(true, current.Revision + 1));
            }
            case "capability.request":
            {
                var request = ExtensionJson.Read<CapabilityRequest>(payload);
                return ExtensionJson.Value(hostRequest is null
                    ? new CapabilityResult(false, ExtensionJson.Empty, "host_unavailable")
                    : await hostRequest(request, ct));
            }
            case "surface.open":
                return ExtensionJson.Value(OpenSurface(ExtensionJson.Read<SurfaceStreamRequest>(payload)));
            case "surface.close":
            {
                var stream = ExtensionJson.Read<Guid>(payload);
                ExtensionSurfaceChannel? channel = null;
                lock (sync)
                    if (surfaces.FirstOrDefault(s => s.Value.Lease.StreamId == stream) is { Value: not null } found)
                        surfaces.Remove(found.Key, out channel);
                if (channel is not null) { await channel.DisposeAsync(); dirty(); }
                return ExtensionJson.Empty;
            }
            case "backend.request":
            {
                var call = ExtensionJson.Read<BackendCall>(payload);
                return await Backend().RequestAsync(call.Method, call.Parameters, ct);
            }
            case "backend.subscribe":
            {
                var request = ExtensionJson.Read<BackendSubscription>(payload);
                var subscription = await Backend().SubscribeAsync(request.Topics, stopping.Token);
                lock (sync) subscriptions[request.Id] = subscription;
                _ = Forward(request.Id, subscription);
                return ExtensionJson.Value(subscription.SessionId);
            }
            case "backend.unsubscribe":
            {
                IBackendEventSubscription? subscription;
                lock (sync) subscriptions.Remove(ExtensionJson.Read<Guid>(payload), out subscription);
                if (subscription is not null) await subscription.DisposeAsync();
                return ExtensionJson.Empty;
            }
            default:
                throw new InvalidOperationException("unknown_method");
        }
    }

    private BackendEventSession Backend()
    {
        var entry = package.Manifest.Runtime.Backend ?? throw new InvalidOperationException("backend_not_supported");
        lock (sync)
            return backend ??= new BackendEventSession(package.Root, entry, (child, token) =>
            {
                ExtensionWorkerLaunch.ValidateProcess(child);
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// Sends each event of a subscription to the worker under the id the worker gave it; a notice
    /// without an event, carrying the failure if any, ends it.
    /// </summary>
    private async Task Forward(Guid id, IBackendEventSubscription subscription)
    {
        var error = "";
        try
        {
            await foreach (var value in subscription.ReadAllAsync(stopping.Token))
                link!.Notify("backend.event", new BackendNotice(id, value));
        }
        catch (Exception failure) { error = failure.Message; }
        lock (sync) subscriptions.Remove(id);
        try { link!.Notify("backend.event", new BackendNotice(id, null, error)); }
        catch (Exception failure) when (failure is IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Global state has no instance; instance state must name one of this extension's instances.
    /// </summary>
    private Guid? StateOwner(string scope, Guid? instance) => scope switch
    {
        "global" when instance is null => null,
        "instance" when instance is { } id && repository.Registry.Instances.Any(i => i.Id == id && i.ExtensionId == installed.Id) => id,
        _ => throw new InvalidOperationException("invalid_state_scope")
    };

    private SurfaceStreamLease OpenSurface(SurfaceStreamRequest request)
    {
        lock (sync)
            if (request.ActivationId != Activation || ContextRevision(request.ViewId) != request.ContextRevision)
                throw new InvalidOperationException("stale_context");
        var channel = new ExtensionSurfaceChannel(request, name => BridgePipe(name, OperatingSystem.IsWindows() ? sandbox?.Sid : null), Authenticate, dirty);
        channel.BindProducer(stopping.Token);
        ExtensionSurfaceChannel? previous;
        lock (sync) { surfaces.Remove(request.ViewId, out previous); surfaces[request.ViewId] = channel; }
        if (previous is not null) _ = previous.DisposeAsync().AsTask();
        return channel.Lease;
    }

    private void Authenticate(NamedPipeServerStream stream)
    {
        // Frames are taken only from this worker.
        if (OperatingSystem.IsWindows() && (!GetNamedPipeClientProcessId(stream.SafePipeHandle.DangerousGetHandle(), out var client) || client != ProcessId))
            throw new IOException("surface_producer_mismatch");
    }

    /// <summary>
    /// Asks the extension to shut down, then closes the link and waits up to 3 s for the worker
    /// before killing it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (link is not null && started is { IsCompletedSuccessfully: true } && FailureReason is null)
            try { await Send<JsonElement, ShutdownReason>("extension.shutdown", new ShutdownReason("stop"), CancellationToken.None, 5000); }
            catch (Exception) { }
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopping.Cancel();
        if (link is not null) await link.DisposeAsync();
        pipe?.Dispose();
        ExtensionSurfaceChannel[] channels;
        lock (sync) { channels = [.. surfaces.Values]; surfaces.Clear(); }
        foreach (var channel in channels) await channel.DisposeAsync();
        if (backend is not null) await backend.DisposeAsync();
        foreach (var relay in relays) await relay.DisposeAsync();
        if (process is not null)
        {
            try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException) { process.Kill(true); await process.WaitForExitAsync(); }
            process.Dispose();
        }
        stopping.Dispose();
    }
}
