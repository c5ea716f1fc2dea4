/*
 * Helpers on IExtensionContext that build state, capability and backend request messages, turning
 * typed payloads into JSON through ExtensionJson.Value. Optional features are found by checking
 * whether the context also implements a narrower interface. When it doesn't, the helper returns a
 * faulted ValueTask holding a NotSupportedException instead of throwing at once, so the error
 * appears only when the caller awaits.
 */
using System.Text.Json;

namespace MitaFen.ExtensionContracts;

public static class ExtensionContextExtensions
{
	public static ValueTask<IBackendEventSubscription> SubscribeBackendEventsAsync(this IExtensionContext context, string[] topics, CancellationToken ct = default)
	{
		if (context is not IExtensionBackendEventsContext backendEvents)
			return ValueTask.FromException<IBackendEventSubscription>(new NotSupportedException("backend_events_not_supported"));

		return backendEvents.SubscribeBackendEventsAsync(topics, ct);
	}

	/// <summary>
	/// Global state uses scope "global" with no instance id, and instance state pairs "instance"
	/// with the given id.
	/// </summary>
	public static ValueTask<VersionedData> ReadGlobalAsync(this IExtensionContext context, CancellationToken ct = default) =>
		Read(context, new StateRead("global", null), ct);

	public static ValueTask<VersionedData> ReadInstanceAsync(this IExtensionContext context, Guid instanceId, CancellationToken ct = default) =>
		Read(context, new StateRead("instance", instanceId), ct);

	private static ValueTask<VersionedData> Read(IExtensionContext context, StateRead request, CancellationToken ct)
	{
		if (context is not IExtensionStateContext state)
			return ValueTask.FromException<VersionedData>(new NotSupportedException("state_read_not_supported"));

		return state.ReadStateAsync(request, ct);
	}

	/// <summary>
	/// Unlike reads, saves call the base context directly with no feature check, and they pass
	/// dataVersion and expectedRevision through unchanged in the StateWrite.
	/// </summary>
	public static ValueTask<SaveResult> SaveGlobalAsync<T>(this IExtensionContext context, int dataVersion, long expectedRevision, T data, CancellationToken ct = default) =>
		context.SaveStateAsync(new StateWrite("global", null, dataVersion, expectedRevision, ExtensionJson.Value(data)), ct);

	public static ValueTask<SaveResult> SaveInstanceAsync<T>(this IExtensionContext context, Guid instanceId, int dataVersion, long expectedRevision, T data, CancellationToken ct = default) =>
		context.SaveStateAsync(new StateWrite("instance", instanceId, dataVersion, expectedRevision, ExtensionJson.Value(data)), ct);

	public static ValueTask<CapabilityResult> RequestHostAsync<T>(this IExtensionContext context, string capability, T parameters, CancellationToken ct = default) =>
		context.RequestCapabilityAsync(new CapabilityRequest(capability, ExtensionJson.Value(parameters)), ct);

	/// <summary>
	/// Returns the backend reply as raw JSON, which callers deserialize themselves.
	/// </summary>
	public static ValueTask<JsonElement> RequestBackendAsync<T>(this IExtensionContext context, string method, T parameters, CancellationToken ct = default)
	{
		if (context is not IExtensionBackendContext backend)
			return ValueTask.FromException<JsonElement>(new NotSupportedException("backend_not_supported"));

		return backend.RequestBackendAsync(method, ExtensionJson.Value(parameters), ct);
	}
}
