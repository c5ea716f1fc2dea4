/*
 * Describes a named toolbar panel in a slot, optionally attached, whose entries stay raw JSON.
 */
using System;
using System.Text.Json;

namespace MitaFen.Core;

public sealed class WorkspaceToolbarPanel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Slot { get; set; } = string.Empty;
    public string? AttachedTo { get; set; }
    public JsonElement[] Entries { get; set; } = [];
}
