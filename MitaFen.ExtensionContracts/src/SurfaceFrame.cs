namespace MitaFen.ExtensionContracts;

/// <summary>Extension-produced pixels for a frame node.</summary>
public sealed record SurfaceFrame(int Width, int Height, byte[] Png);

/// <summary>
/// Label is declared non-nullable, unlike the optional texts on UiNode.
/// </summary>
public sealed record UiChoice(string Id, UiText Label);

/// <summary>Result of an action just performed.</summary>
public sealed record HostEvent(Guid OperationId,
    string Kind,
    bool Success,
    System.Text.Json.JsonElement Data,
    string? Error = null)
{
    /// <summary>
    /// Left out of the JSON entirely when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HostOperationStatus? Operation { get; init; }
}
