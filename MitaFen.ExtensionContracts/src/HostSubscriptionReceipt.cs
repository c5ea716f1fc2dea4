using System;

namespace MitaFen.ExtensionContracts;

/// <summary>Receipt identifying a host context subscription.</summary>
public sealed record HostSubscriptionReceipt(Guid SubscriptionId, string Topic);
