namespace App.Host;

/// <summary>
/// Base names of the runtime's per-session pipe and shared state region; the process id and
/// session follow them.
/// </summary>
internal static class HubConstants
{
    internal const string PassthroughBrightnessBridgeMailslotName = "MitaFen.Runtime.Mailbox";
    internal const string PassthroughBrightnessBridgeMemoryRegionName = "MitaFen.Runtime.State";
}
