/*
 * Checks preset names and deep-copies a workspace into a project under a fresh id and a unique
 * name. Duplicate round-trips the workspace through JSON, then maps every old window id to a new
 * one. It then rewrites each stored window reference (attachments, content maps, hand panel
 * targets, center and stage windows, the dock layout tree, and widget dock parents and keys).
 * Finally it reflows the copy and appends it to the project.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace MitaFen.Core;

public static class WorkspacePresets
{
    public static string Name(string value)
    {
        string trimmed = value.Trim();
        // The name is trimmed first, so "  Plan  " becomes "Plan"; a control character anywhere
        // rejects it.
        if (trimmed.Length == 0 || trimmed.Length > 48 || trimmed.Any(char.IsControl)) throw new ArgumentException("Preset name must be 1-48 visible characters.");
        return trimmed;
    }
    public static Workspace Duplicate(HubProject project, Workspace original)
    {
        // The JSON round trip gives the copy its own object graph, so edits below leave the
        // original untouched.
        Workspace copy = JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(original))!;
        copy.Id = Guid.NewGuid();
        string baseName = original.Name + " Copy";
        copy.Name = baseName;
        // If "Plan Copy" is taken, the loop tries "Plan Copy 2", then "Plan Copy 3", and so on.
        int number = 2;
        while (project.Workspaces.Any(x => x.Name == copy.Name)) copy.Name = baseName + " " + number++;
        // Both ContentWindows and hand panel targets index this map directly, so their ids must
        // belong to copied windows; references rewritten with GetValueOrDefault become Guid.Empty
        // instead.
        var ids = copy.Windows.ToDictionary(x => x.Id, _ => Guid.NewGuid());
        foreach (HubWindow w in copy.Windows) { w.Id = ids[w.Id]; if (w.AttachedTo is { } p) w.AttachedTo = ids.GetValueOrDefault(p); }
        copy.ContentWindows = copy.ContentWindows.ToDictionary(entry => ids[entry.Key], entry => entry.Value);
        copy.RemapContent(original.Id, ids);
        foreach (HandPanelBinding binding in copy.HandPanels.Values) if (WindowTarget.TryId(binding.Target, "content:", out Guid id)) binding.Target = WindowTarget.Content(ids[id]);
        if (copy.KeyboardCenterWindowId is { } center) copy.KeyboardCenterWindowId = ids.GetValueOrDefault(center);
        if (copy.StageWindowId is { } stage) copy.StageWindowId = ids.GetValueOrDefault(stage);
        // Walks the layout tree recursively and rewrites each node's window id; null children end
        // the recursion.
        void Map(DockNode? n) { if (n is null) return; if (n.WindowId is { } wid) n.WindowId = ids.GetValueOrDefault(wid); Map(n.First); Map(n.Second); }
        Map(copy.Layout);
        if (copy.Widgets is { } widgets)
        {
            // The keys are snapshotted because the loop replaces and removes entries while
            // iterating.
            foreach (string key in widgets.Docks.Keys.ToArray())
            {
                PanelDock dock = widgets.Docks[key];
                // A parent is rewritten only when it names a copied window or content; any other
                // parent is kept as is.
                if (dock.Parent.StartsWith("window:") && Guid.TryParse(dock.Parent[7..], out Guid parent) && ids.TryGetValue(parent, out Guid newParent)) widgets.Docks[key] = dock with { Parent = "window:" + newParent };
                else if (WindowTarget.TryId(dock.Parent, "content:", out Guid contentParent) && ids.TryGetValue(contentParent, out Guid newContentParent)) widgets.Docks[key] = dock with { Parent = WindowTarget.Content(newContentParent) };
                // Content-keyed docks are then moved to the new key; the value moved here already
                // carries the remapped parent.
                if (WindowTarget.TryId(key, "content:", out Guid oldId) && ids.TryGetValue(oldId, out Guid newId)) { PanelDock duplicated = widgets.Docks[key]; widgets.Docks.Remove(key); widgets.Docks[WindowTarget.Content(newId)] = duplicated; }
            }
        }
        // Reflow runs only after every id is remapped and before the copy joins the project.
        copy.Reflow();
        project.Workspaces.Add(copy);
        return copy;
    }
}
