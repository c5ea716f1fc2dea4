using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

/// <summary>Renderer-neutral extension surface.</summary>
public sealed record UiNode(string Type,
    string Id,
    UiText? Content = null,
    UiText? Label = null,
    string? ActionId = null,
    bool Enabled = true,
    bool Value = false,
    double Number = 0,
    double Minimum = 0,
    double Maximum = 100,
    double Step = 1,
    string Spacing = "normal",
    UiNode[]? Children = null)
{
    /// <summary>
    /// These explicit init properties replace the synthesized ones. JSON deserialization still
    /// binds members to the constructor parameters by name, so a missing member takes its parameter
    /// default, such as Maximum 100 or Spacing "normal".
    /// </summary>
    public string Type { get; init; } = Type;
    public string Id { get; init; } = Id;
    public UiText? Content { get; init; } = Content;
    public UiText? Label { get; init; } = Label;
    public string? ActionId { get; init; } = ActionId;
    public bool Enabled { get; init; } = Enabled;
    public bool Value { get; init; } = Value;
    public double Number { get; init; } = Number;
    public double Minimum { get; init; } = Minimum;
    public double Maximum { get; init; } = Maximum;
    public double Step { get; init; } = Step;
    public string Spacing { get; init; } = Spacing;
    /// <summary>
    /// Record equality compares this array by reference, so two nodes holding separate but
    /// identical child arrays are not equal.
    /// </summary>
    public UiNode[]? Children { get; init; } = Children;
    /// <summary>
    /// Unlike Content, Label, ActionId or Children, these are left out of the JSON when null rather
    /// than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Variant { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? InstanceId { get; init; }

    /// <summary>Primary text content of the node.</summary>
    public string? TextValue { get; init; }

    /// <summary>Options for dropdown nodes.</summary>
    public UiChoice[]? Choices { get; init; }

    /// <summary>Submit intent for text inputs.</summary>
    public bool Submit { get; init; }

    /// <summary>Names the data field a value-bearing interaction writes.</summary>
    public string? Field { get; init; }

    /// <summary>Reset the target to its default state.</summary>
    public bool Reset { get; init; }

    /// <summary>Pixel frame presented by the node.</summary>
    public SurfaceFrame? Frame { get; init; }

    /// <summary>Opaque action arguments.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Text.Json.JsonElement? Arguments { get; init; }

    /// <summary>Text inputs: multi-line editing.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Multiline { get; init; }

    /// <summary>Text inputs: maximum content length.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int MaxLength { get; init; }

}
