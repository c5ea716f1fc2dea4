using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading.Channels;
using MitaFen.ExtensionContracts;

namespace MitaFen.ExtensionWorker;

/// <summary>
/// Runs one managed extension for the host (MitaFen.Extensions' ExtensionProcess). Arguments:
/// pipe name, activation id, package root, entry assembly (package-relative) and entry type. Exit codes: 0
/// after shutdown, 1 when the link ends otherwise, 2 bad arguments, 3 the extension cannot be
/// loaded.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 5 || !Guid.TryParse(args[1], out var activation))
        {
            Console.Error.WriteLine("usage: MitaFen.ExtensionWorker <pipe> <activation> <package> <assembly> <type>");
            return 2;
        }
        IExtension extension;
        try { extension = Load(args[2], args[3], args[4]); }
        catch (Exception error)
        {
            Console.Error.WriteLine("extension_load_failed: " + error.Message);
            return 3;
        }
        using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(10000);
        var worker = new Worker(extension);
        var link = new RpcLink(pipe, activation, worker.Handle);
        worker.Link.SetResult(link);
        // The host closes the link after the shutdown reply; a shut-down extension gets 5 s more.
        while (!link.IsClosed && (worker.ShutdownAt is not { } at || Environment.TickCount64 - at < 5000))
            await Task.Delay(100);
        var failure = link.Failure;
        await link.DisposeAsync();
        if (worker.ShutdownAt is not null) return 0;
        Console.Error.WriteLine("extension_link_closed: " + failure?.Message);
        return 1;
    }

    /// <summary>
    /// The package's assemblies load in their own context; the contracts assembly is the worker's
    /// own, so the extension's IExtension is the one the worker calls.
    /// </summary>
    private static IExtension Load(string root, string entryAssembly, string entryType)
    {
        var path = Path.GetFullPath(Path.Combine(root, entryAssembly));
        var type = new PackageLoadContext(path).LoadFromAssemblyPath(path).GetType(entryType, true)!;
        return (IExtension)Activator.CreateInstance(type)!;
    }

    private sealed class PackageLoadContext(string entry) : AssemblyLoadContext(Path.GetFileNameWithoutExtension(entry))
    {
        protected override Assembly? Load(AssemblyName name)
        {
            if (name.Name == typeof(IExtension).Assembly.GetName().Name) return null;
            var candidate = Path.Combine(Path.GetDirectoryName(entry)!, name.Name + ".dll");
            return File.Exists(candidate) ? LoadFromAssemblyPath(candidate) : null;
        }
    }

    private sealed record BackendCall(string Method, JsonElement Parameters);
    private sealed record BackendSubscription(Guid Id, string[] Topics);
    private sealed record BackendNotice(Guid Subscription, BackendEvent? Event, string? Error = null);

    /// <summary>
    /// Serves the host's calls, one at a time in arrival order, on the extension.
    /// </summary>
    private sealed class Worker(IExtension extension)
    {
        internal readonly TaskCompletionSource<RpcLink> Link = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal long? ShutdownAt;
        private Context? context;

        internal async Task<JsonElement> Handle(string kind, JsonElement payload, CancellationToken ct)
        {
            switch (kind)
            {
                case "extension.start":
                    await extension.InitializeAsync(context = new Context(await Link.Task, ExtensionJson.Read<ExtensionBootstrap>(payload)), ct);
                    // The host learns whether the extension takes surface input.
                    return ExtensionJson.Value(extension is IExtensionSurfaceInput ? new[] { "surface-input" } : []);
                case "extension.ping":
                    return ExtensionJson.Empty;
                case "extension.shutdown":
                    await extension.ShutdownAsync(ExtensionJson.Read<ShutdownReason>(payload), ct);
                    ShutdownAt = Environment.TickCount64;
                    return ExtensionJson.Empty;
                case "instance.create":
                    return ExtensionJson.Value(await extension.CreateInstanceAsync(ExtensionJson.Read<CreateInstanceRequest>(payload), ct)
                        ?? throw new InvalidOperationException("instance_rejected"));
                case "instance.duplicate":
                    // The SDK has no duplicate hook, so the host copies the source's state.
                    return ExtensionJson.Value(new InstanceSeed(ExtensionJson.Empty));
                case "instance.restore":
                    await extension.RestoreInstanceAsync(ExtensionJson.Read<InstanceContext>(payload), ct);
                    return ExtensionJson.Empty;
                case "instance.deleted":
                    await extension.DeleteInstanceAsync(ExtensionJson.Read<InstanceDeleted>(payload), ct);
                    return ExtensionJson.Empty;
                case "view.attach":
                    await extension.AttachViewAsync(ExtensionJson.Read<ViewContext>(payload), ct);
                    return ExtensionJson.Empty;
                case "view.update":
                    await extension.UpdateViewContextAsync(ExtensionJson.Read<ViewContext>(payload), ct);
                    return ExtensionJson.Empty;
                case "view.detach":
                    await extension.DetachViewAsync(ExtensionJson.Read<ViewClosed>(payload), ct);
                    return ExtensionJson.Empty;
                case "action.invoke":
                    return ExtensionJson.Value(await extension.InvokeAsync(ExtensionJson.Read<ActionInvocation>(payload), ct));
                case "state.migrate":
                    return ExtensionJson.Value(await extension.MigrateAsync(ExtensionJson.Read<MigrationInput>(payload), ct));
                case "management.update":
                    await Management().UpdateManagementViewAsync(ExtensionJson.Read<ManagementViewContext>(payload), ct);
                    return ExtensionJson.Empty;
                case "management.detach":
                    await Management().DetachManagementViewAsync(ExtensionJson.Read<ViewClosed>(payload), ct);
                    return ExtensionJson.Empty;
                case "management.invoke":
                    return ExtensionJson.Value(await Management().InvokeManagementAsync(ExtensionJson.Read<ManagementActionInvocation>(payload), ct));
                case "host.event":
                    if (extension is IExtensionHostEvents events) await events.HostEventAsync(ExtensionJson.Read<HostEvent>(payload), ct);
                    return ExtensionJson.Empty;
                case "surface.input":
                    return ExtensionJson.Value(extension is IExtensionSurfaceInput input
                        ? await input.HandleSurfaceInputAsync(ExtensionJson.Read<SurfaceInputEvent>(payload), ct)
                        : new SurfaceInputResult(false));
                case "backend.event":
                    context?.Deliver(ExtensionJson.Read<BackendNotice>(payload));
                    return ExtensionJson.Empty;
                default:
                    throw new InvalidOperationException("unknown_method");
            }
        }

        private IExtensionManagement Management() =>
            extension as IExtensionManagement ?? throw new InvalidOperationException("management_not_supported");
    }

    /// <summary>
    /// What the extension calls: each member is one request to the host.
    /// </summary>
    private sealed class Context(RpcLink link, ExtensionBootstrap bootstrap) :
        IExtensionContext, IExtensionStateContext, IExtensionBackendContext, IExtensionBackendEventsContext, IExtensionSurfaceContext
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Channel<BackendEvent>> subscriptions = new();

        public ExtensionBootstrap Bootstrap => bootstrap;

        private async ValueTask<T> Call<T, TArg>(string kind, TArg payload, CancellationToken ct)
        {
            var reply = await link.CallAsync(kind, payload, ct, 10000);
            return typeof(T) == typeof(JsonElement) ? (T)(object)reply : ExtensionJson.Read<T>(reply);
        }

        public async ValueTask PublishViewAsync(ViewSnapshot snapshot, CancellationToken ct) =>
            await Call<JsonElement, ViewSnapshot>("view.publish", snapshot, ct);
        public async ValueTask PublishActionsAsync(ActionStateSnapshot snapshot, CancellationToken ct) =>
            await Call<JsonElement, ActionStateSnapshot>("actions.publish", snapshot, ct);
        public ValueTask<SaveResult> SaveStateAsync(StateWrite request, CancellationToken ct) =>
            Call<SaveResult, StateWrite>("state.save", request, ct);
        public ValueTask<CapabilityResult> RequestCapabilityAsync(CapabilityRequest request, CancellationToken ct) =>
            Call<CapabilityResult, CapabilityRequest>("capability.request", request, ct);
        public ValueTask<VersionedData> ReadStateAsync(StateRead request, CancellationToken ct) =>
            Call<VersionedData, StateRead>("state.read", request, ct);
        public ValueTask<JsonElement> RequestBackendAsync(string method, JsonElement parameters, CancellationToken ct) =>
            Call<JsonElement, BackendCall>("backend.request", new BackendCall(method, parameters), ct);
        public ValueTask<SurfaceStreamLease> OpenSurfaceStreamAsync(SurfaceStreamRequest request, CancellationToken ct) =>
            Call<SurfaceStreamLease, SurfaceStreamRequest>("surface.open", request, ct);
        public async ValueTask CloseSurfaceStreamAsync(Guid streamId, CancellationToken ct) =>
            await Call<JsonElement, Guid>("surface.close", streamId, ct);

        /// <summary>
        /// The subscription is named before the host is asked, so the events the host sends right
        /// after subscribing find it.
        /// </summary>
        public async ValueTask<IBackendEventSubscription> SubscribeBackendEventsAsync(string[] topics, CancellationToken ct)
        {
            var id = Guid.NewGuid();
            var events = Channel.CreateBounded<BackendEvent>(64);
            subscriptions[id] = events;
            try { return new Subscription(this, id, await Call<Guid, BackendSubscription>("backend.subscribe", new(id, topics), ct), events); }
            catch { subscriptions.TryRemove(id, out _); throw; }
        }

        /// <summary>
        /// A notice without an event ends the subscription; an extension that falls 64 events
        /// behind loses it, as the host's own queue does.
        /// </summary>
        internal void Deliver(BackendNotice notice)
        {
            if (!subscriptions.TryGetValue(notice.Subscription, out var events) || notice.Event is { } value && events.Writer.TryWrite(value)) return;
            subscriptions.TryRemove(notice.Subscription, out _);
            events.Writer.TryComplete(notice.Event is not null ? new IOException("backend_event_overflow")
                : notice.Error is { Length: > 0 } error ? new IOException(error) : null);
            if (notice.Event is not null) _ = Call<JsonElement, Guid>("backend.unsubscribe", notice.Subscription, CancellationToken.None).AsTask();
        }

        private sealed class Subscription(Context owner, Guid id, Guid session, Channel<BackendEvent> events) : IBackendEventSubscription
        {
            public Guid SessionId => session;

            public IAsyncEnumerable<BackendEvent> ReadAllAsync(CancellationToken ct = default) => events.Reader.ReadAllAsync(ct);

            public async ValueTask DisposeAsync()
            {
                if (!owner.subscriptions.TryRemove(id, out _)) return;
                events.Writer.TryComplete();
                await owner.Call<JsonElement, Guid>("backend.unsubscribe", id, CancellationToken.None);
            }
        }
    }
}
