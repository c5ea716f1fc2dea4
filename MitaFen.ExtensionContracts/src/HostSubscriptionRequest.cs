namespace MitaFen.ExtensionContracts;

/// <summary>Request to perform a subscription operation on a host context topic.</summary>
public sealed record HostSubscriptionRequest(string Operation, string Topic);
