/*
 * Record holding an extension's management page view and action snapshots, with an init-only
 * Unchanged flag and configuration revision.
 */
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed record ManagementPageSnapshot(
    string ExtensionId,
    string Title,
    ManagementViewContext Context,
    ViewSnapshot View,
    ActionStateSnapshot Actions)
{
    public bool Unchanged { get; init; }
    public long ConfigurationRevision { get; init; }
}
