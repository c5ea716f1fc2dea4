/*
 * Describes one captured window as saved to JSON: where its content comes from, its size and
 * position, how it docks to another window, and its display flags. Unknown JSON properties go to
 * AdditionalData and are written back on save. Source strings default to empty rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.Core;

public sealed class HubWindow
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    /// <summary>
    /// Each new instance gets a fresh Guid, and deserialization overwrites it when the JSON has an
    /// Id, so only entries without one get a new identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Window";
    public CaptureKind SourceKind { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public string SourceStableId { get; set; } = string.Empty;
    public string SourceApplicationPath { get; set; } = string.Empty;
    public string SourceWindowClass { get; set; } = string.Empty;
    public string SourceWindowTitle { get; set; } = string.Empty;
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 180;
    public double X { get; set; }
    public double Y { get; set; }
    public Guid? AttachedTo { get; set; }
    public DockSide AttachedSide { get; set; } = DockSide.None;
    public double EdgeSlide { get; set; }
    public double LayoutOffsetX { get; set; }
    public double LayoutOffsetY { get; set; }
    public double Opacity { get; set; } = 1;
    public bool Locked { get; set; }
    public bool Visible { get; set; } = true;
}
