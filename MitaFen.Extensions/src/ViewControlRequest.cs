namespace MitaFen.Extensions;

/// <summary>
/// A view.control request from an extension, bound to one view context by ViewId, ActivationId and
/// ContextRevision. Each option belongs to one Operation: Width, Height and Scale to "resize",
/// Opacity to "opacity", Hand to "hand", Visible to "visibility", and Pinned, AutoHide,
/// AlwaysVisible and RevealInView to "display-policy"; unset options stay null.
/// </summary>
public sealed record ViewControlRequest(Guid ViewId, Guid ActivationId, long ContextRevision, string Operation)
{
    public bool? Visible { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public double? Scale { get; init; }
    public double? Opacity { get; init; }
    public bool? Pinned { get; init; }
    public bool? AutoHide { get; init; }
    public bool? AlwaysVisible { get; init; }
    public bool? RevealInView { get; init; }
    public string? Hand { get; init; }
}
