/*
 * Snapshot records pair a view document with its revisions and an optional subpage list.
 */
namespace MitaFen.ExtensionContracts;

public sealed record Subpage(
    string Id,
    string TitleKey)
{
}

public sealed record ViewSnapshot(
    Guid ViewId,
    Guid ActivationId,
    long ContextRevision,
    long Revision,
    ViewDocument Document,
    Subpage[]? Subpages = null);
