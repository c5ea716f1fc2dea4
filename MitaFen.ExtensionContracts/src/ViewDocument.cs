/*
 * Describes a view by its schema version and root node.
 */
namespace MitaFen.ExtensionContracts;

public sealed record ViewDocument(
    int SchemaVersion,
    UiNode Root)
{
    /// <summary>
    /// Unless set, ClosePolicy is "preserve".
    /// </summary>
    public string ClosePolicy { get; init; } = "preserve";
}
