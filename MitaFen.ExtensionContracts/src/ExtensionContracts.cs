/*
 * Declares the async contract between a host and an extension: IExtension is the set of lifecycle
 * calls an extension implements, and IExtensionContext, given to InitializeAsync, lets it publish
 * view and action snapshots, save state and request capabilities. The other interfaces group
 * further operations: state reads, backend requests and event subscriptions, surface streams and
 * input, feature changes, host events and management views.
 */
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

public interface IExtension
{
    ValueTask InitializeAsync(IExtensionContext context, CancellationToken ct);
    /// <summary>
    /// The result is a nullable InstanceSeed, so null is a legal answer from an implementation and
    /// callers must handle it.
    /// </summary>
    ValueTask<InstanceSeed?> CreateInstanceAsync(CreateInstanceRequest request, CancellationToken ct);
    ValueTask RestoreInstanceAsync(InstanceContext instance, CancellationToken ct);
    ValueTask AttachViewAsync(ViewContext view, CancellationToken ct);
    ValueTask UpdateViewContextAsync(ViewContext view, CancellationToken ct);
    ValueTask<ActionResult> InvokeAsync(ActionInvocation action, CancellationToken ct);
    ValueTask DetachViewAsync(ViewClosed view, CancellationToken ct);
    ValueTask DeleteInstanceAsync(InstanceDeleted instance, CancellationToken ct);
    ValueTask<MigrationResult> MigrateAsync(MigrationInput input, CancellationToken ct);
    ValueTask ShutdownAsync(ShutdownReason reason, CancellationToken ct);
}

public interface IExtensionContext
{
    ExtensionBootstrap Bootstrap { get; }
    ValueTask PublishViewAsync(ViewSnapshot snapshot, CancellationToken ct);
    ValueTask PublishActionsAsync(ActionStateSnapshot snapshot, CancellationToken ct);
    ValueTask<SaveResult> SaveStateAsync(StateWrite request, CancellationToken ct);
    ValueTask<CapabilityResult> RequestCapabilityAsync(CapabilityRequest request, CancellationToken ct);
}

public interface IExtensionStateContext
{
    ValueTask<VersionedData> ReadStateAsync(StateRead request, CancellationToken ct);
}

public interface IExtensionBackendContext
{
    /// <summary>
    /// The method name and JSON values are untyped here, so each backend method's request and
    /// response shapes are agreed outside this interface.
    /// </summary>
    ValueTask<JsonElement> RequestBackendAsync(string method, JsonElement parameters, CancellationToken ct);
}

public interface IExtensionSurfaceContext
{
    ValueTask<SurfaceStreamLease> OpenSurfaceStreamAsync(SurfaceStreamRequest request, CancellationToken ct);
    /// <summary>
    /// Closing takes only the stream's Guid, not the lease returned by OpenSurfaceStreamAsync.
    /// </summary>
    ValueTask CloseSurfaceStreamAsync(Guid streamId, CancellationToken ct);
}

public interface IExtensionFeatures
{
    ValueTask FeaturesChangedAsync(FeatureState[] features, CancellationToken ct);
}

public interface IExtensionHostEvents
{
    ValueTask HostEventAsync(HostEvent notification, CancellationToken ct);
}

public interface IExtensionSurfaceInput
{
    ValueTask<SurfaceInputResult> HandleSurfaceInputAsync(SurfaceInputEvent input, CancellationToken ct);
}

public interface IExtensionManagement
{
    ValueTask UpdateManagementViewAsync(ManagementViewContext view, CancellationToken ct);
    ValueTask<ActionResult> InvokeManagementAsync(ManagementActionInvocation action, CancellationToken ct);
    ValueTask DetachManagementViewAsync(ViewClosed view, CancellationToken ct);
}

public interface IExtensionBackendEventsContext
{
    ValueTask<IBackendEventSubscription> SubscribeBackendEventsAsync(string[] topics, CancellationToken ct);
}

/// <summary>
/// Ending a subscription is done by disposing it, since no unsubscribe method exists; ReadAllAsync
/// exposes the events as an async stream with its own optional token.
/// </summary>
public interface IBackendEventSubscription : IAsyncDisposable
{
    Guid SessionId { get; }
    IAsyncEnumerable<BackendEvent> ReadAllAsync(CancellationToken ct = default);
}
