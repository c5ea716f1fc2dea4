/*
 * Saves and reloads a project's widget layouts, placements and window-scoped panel docks as part
 * of a workspace, and validates that saved state. Remember copies the layouts and placements, plus
 * every dock whose parent chain reaches a window or content key. Restore first migrates once by
 * remembering the current state. It then swaps the scoped docks and replaces layouts and
 * placements with the workspace's copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MitaFen.Core;

public sealed class WorkspaceWidgets
{
    public Dictionary<Guid, WidgetLayoutSize> Layouts { get; set; } = [];
    public Dictionary<Guid, WidgetPlacement> Placements { get; set; } = [];
    public Dictionary<string, PanelDock> Docks { get; set; } = [];

    /// <summary>
    /// Follows parent links until a key starts with "window:" or "content:" (true), leaves the
    /// dictionary (false) or repeats; a cycle such as a→b→a stops on the repeat and returns false.
    /// </summary>
    public static bool Scoped(string key, IReadOnlyDictionary<string, PanelDock> docks)
    {
        HashSet<string> seen = [];
        while (seen.Add(key))
        {
            if (key.StartsWith("window:", StringComparison.Ordinal) || key.StartsWith("content:", StringComparison.Ordinal)) return true;
            if (!docks.TryGetValue(key, out PanelDock? dock)) return false;
            key = dock.Parent;
        }
        return false;
    }

    public static void Remember(HubProject project, Workspace workspace) => workspace.Widgets = new()
    {
        Layouts = new(project.WidgetLayouts),
        Placements = new(project.WidgetPlacements),
        Docks = project.PanelDocks.Where(entry => Scoped(entry.Key, project.PanelDocks)).ToDictionary(entry => entry.Key, entry => entry.Value)
    };
    public static void Restore(HubProject project, Workspace workspace)
    {
        if (!project.WidgetPresetsMigrated) { Remember(project, workspace); project.WidgetPresetsMigrated = true; }
        WorkspaceWidgets widgets = workspace.Widgets ?? new();
        // Unscoped docks stay shared across workspaces; only scoped ones are cleared before the
        // saved ones are written back.
        foreach (string key in project.PanelDocks.Keys.Where(key => Scoped(key, project.PanelDocks)).ToArray()) project.PanelDocks.Remove(key);
        foreach (KeyValuePair<string, PanelDock> dock in widgets.Docks) project.PanelDocks[dock.Key] = dock.Value;
        project.WidgetLayouts = new(widgets.Layouts);
        project.WidgetPlacements = new(widgets.Placements);
    }
    public void Validate()
    {
        // Each collection is capped at 128 entries.
        if (Layouts is null || Placements is null || Docks is null || Layouts.Count > 128 || Placements.Count > 128 || Docks.Count > 128)
        {
            throw new InvalidDataException("Invalid widget workspace state.");
        }
        // Layout sizes must lie within 298–1084 wide and 162–714 high.
        if (Layouts.Values.Any(b => b is null || b.Width < 298 || b.Width > 1084 || b.Height < 162 || b.Height > 714) || Placements.Values.Any(x => x is null || !x.Valid())) throw new InvalidDataException("Invalid widget bounds.");
        PanelDockGraph graph = new();
        foreach (KeyValuePair<string, PanelDock> dock in Docks)
        {
            // Along must be finite and within -1 to 1, and Attach rejecting any dock fails the
            // whole graph.
            if (dock.Value is null || string.IsNullOrWhiteSpace(dock.Key) || string.IsNullOrWhiteSpace(dock.Value.Parent) || !float.IsFinite(dock.Value.Along) || Math.Abs(dock.Value.Along) > 1f || !Enum.IsDefined(dock.Value.Edge) || !graph.Attach(dock.Key, dock.Value)) throw new InvalidDataException("Invalid widget dock graph.");
        }
    }
}
