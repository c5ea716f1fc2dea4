/*
 * Gives IExtensionContext one typed extension method per host capability. Each method builds a
 * CapabilityRequest from a fixed capability name and a payload, passes it with the cancellation
 * token to RequestCapabilityAsync, and returns that call's result unchanged. The capability
 * strings are the only thing that tells the calls apart, so editing one changes which capability
 * is requested.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MitaFen.ExtensionContracts;

public static class HostInteractionExtensions
{
    /// <summary>
    /// The catalog request takes no argument, so its payload is ExtensionJson.Empty instead of a
    /// wrapped value.
    /// </summary>
    public static ValueTask<CapabilityResult> ReadHostCatalogAsync(
        this IExtensionContext context,
        CancellationToken ct = default)
        => context.RequestCapabilityAsync(new CapabilityRequest(
            "host.catalog",
            ExtensionJson.Empty), ct);

    /// <summary>
    /// Unlike the read methods, this one asks for "host.execute" with the command wrapped through
    /// ExtensionJson.Value.
    /// </summary>
    public static ValueTask<CapabilityResult> ExecuteHostActionAsync(
        this IExtensionContext context,
        HostCommandRequest command,
        CancellationToken ct = default)
        => context.RequestCapabilityAsync(new CapabilityRequest(
            "host.execute",
            ExtensionJson.Value(command)), ct);

    public static ValueTask<CapabilityResult> ReadHostSettingsAsync(
        this IExtensionContext context,
        HostSettingsQuery query,
        CancellationToken ct = default)
        => context.RequestCapabilityAsync(new CapabilityRequest(
            "host.settings.read",
            ExtensionJson.Value(query)), ct);

    public static ValueTask<CapabilityResult> WriteHostSettingsAsync(
        this IExtensionContext context,
        HostSettingsWrite write,
        CancellationToken ct = default)
        => context.RequestCapabilityAsync(new CapabilityRequest(
            "host.settings.write",
            ExtensionJson.Value(write)), ct);

    public static ValueTask<CapabilityResult> ReadHostActionStatesAsync(
        this IExtensionContext context,
        HostActionQuery query,
        CancellationToken ct = default)
        => context.RequestCapabilityAsync(new CapabilityRequest(
            "host.action-state",
            ExtensionJson.Value(query)), ct);
}
