using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

/// <summary>Immutable host state and interaction hints made available to view extensions.</summary>
public sealed record ViewHostState(
    bool Open,
    bool Pinned,
    bool AutoHide,
    bool Collapsed,
    double Opacity,
    double Scale,
    bool Focused,
    string? InteractionBlock)
{
    /// <summary>
    /// Init-only members default to false or null and are left out of the positional constructor
    /// and Deconstruct.
    /// </summary>
    public bool AlwaysVisible { get; init; }

    public bool RevealInView { get; init; }

    /// <summary>
    /// Unlike Presentation, this is still written to JSON, as null, when absent.
    /// </summary>
    public ViewPlacementContext? Placement { get; init; }

    /// <summary>Optional presentation metadata; omitted from JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostViewPresentation? Presentation { get; init; }
};
