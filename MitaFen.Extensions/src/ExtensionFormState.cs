/*
 * Tracks client-side state for an extension view. Update rebuilds the node and form-membership
 * maps, and the class also holds unsent edits (drafts), submitted edits awaiting confirmation
 * (accepted) and section expansion overrides. Edit keeps a draft only when it differs from the
 * node's own value. Capture and Acknowledge mark what was sent, and a later Update settles it.
 * Parameters turns current values into validated JSON arguments for an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MitaFen.ExtensionContracts;

namespace MitaFen.Extensions;

public sealed class ExtensionFormState
{
    public string ClosePolicy { get; private set; } = "preserve";
    /// <summary>
    /// accepted pairs each submitted value with the revision that was published when it was
    /// acknowledged.
    /// </summary>
    readonly Dictionary<string, UiNode> nodes = new(); readonly Dictionary<string, string> forms = new(); readonly Dictionary<string, JsonElement> drafts = new(); readonly Dictionary<string, (JsonElement Value, long Revision)> accepted = new(); readonly Dictionary<string, bool> sections = new();
    long publishedRevision;
    public UiNode Node(string id) => nodes[id];
    public IEnumerable<UiNode> Nodes => nodes.Values;
    public bool HasDraft(string id) => drafts.ContainsKey(id);
    /// <summary>
    /// A draft that was acknowledged and not edited since does not count as dirty.
    /// </summary>
    public bool IsDirty => drafts.Any(p => !accepted.TryGetValue(p.Key, out var a) || !JsonElement.DeepEquals(a.Value, p.Value));
    public string? ExpandedChoice { get; set; }
    public bool IsExpanded(UiNode node) => sections.GetValueOrDefault(node.Id, node.Value);
    public void ToggleSection(UiNode node) => sections[node.Id] = !IsExpanded(node);
    public void Update(ViewDocument document, long revision = 0)
    {
        nodes.Clear(); forms.Clear(); ClosePolicy = document.ClosePolicy; Map(document.Root, null);
        foreach (var stale in sections.Keys.Where(id => !nodes.ContainsKey(id)).ToArray()) sections.Remove(stale);
        foreach (var pending in accepted.ToArray())
            if (nodes.TryGetValue(pending.Key, out var node) && (revision > pending.Value.Revision || JsonElement.DeepEquals(Baseline(node), Normalize(node, pending.Value.Value, false)))) { if (drafts.TryGetValue(pending.Key, out var current) && JsonElement.DeepEquals(current, pending.Value.Value)) drafts.Remove(pending.Key); accepted.Remove(pending.Key); }
        // Revision 0 leaves publishedRevision as it was.
        if (revision > 0) publishedRevision = revision;
    }
    public JsonElement Value(UiNode node) => drafts.GetValueOrDefault(node.Id, Baseline(node));
    static JsonElement Baseline(UiNode node) => node.Type switch { "number" => ExtensionJson.Value(node.Number), "toggle" => ExtensionJson.Value(node.Value), _ => ExtensionJson.Value(node.TextValue ?? "") };
    public void Edit(string id, JsonElement value)
    {
        var node = nodes[id];
        // Typing "3" into a number node whose Number is 3 parses to 3, matches the baseline and
        // removes the draft instead of storing it.
        if (JsonElement.DeepEquals(Normalize(node, value, false), Baseline(node))) { drafts.Remove(id); return; }
        // Clone keeps the draft valid after the caller's JSON document is disposed.
        drafts[id] = value.Clone();
    }
    static JsonElement Normalize(UiNode node, JsonElement value, bool validate)
    {
        // Validated text must be a string within MaxLength, or within 16384 characters when
        // MaxLength is 0.
        if (node.Type == "textInput" && validate && (value.ValueKind != JsonValueKind.String || value.GetString()!.Length > (node.MaxLength == 0 ? 16384 : node.MaxLength))) throw new FormatException($"text_too_long: {node.Id}");
        if (node.Type != "number") return value;
        double size;
        // Numbers may come as JSON numbers or as current-culture strings. A finite result is
        // returned as a JSON number, and the Minimum..Maximum check applies only when validating.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out size) || value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out size))
            if (double.IsFinite(size) && (!validate || size >= node.Minimum && size <= node.Maximum)) return ExtensionJson.Value(size);
        if (validate) throw new FormatException(node.Label?.Text ?? node.Id);
        return value;
    }
    public JsonElement Parameters(UiNode action)
    {
        // A standalone control sends its value under Field, or else under "desiredValue" for
        // toggles and "value" otherwise; buttons send ExtensionJson.Empty.
        if (!action.Submit) return Arguments(action, action.Type == "button" ? ExtensionJson.Empty : ExtensionJson.Value(
            new Dictionary<string, JsonElement> { [action.Field ?? (action.Type == "toggle" ? "desiredValue" : "value")] = Normalize(action, Value(action), true) }));
        if (!forms.TryGetValue(action.Id, out var form)) throw new InvalidOperationException("submit_outside_form");
        var fields = nodes.Values.Where(n => forms.GetValueOrDefault(n.Id) == form && n.Type is "number" or "textInput" or "select" or "toggle").ToArray();
        // Two fields sharing a key throw rather than one silently overwriting the other.
        if (fields.Select(n => n.Field ?? n.Id).Distinct().Count() != fields.Length) throw new InvalidOperationException("duplicate_form_field");
        return Arguments(action, ExtensionJson.Value(fields.ToDictionary(n => n.Field ?? n.Id, n => Normalize(n, Value(n), true))));
    }
    public JsonElement Parameters(UiNode action, JsonElement supplied) => Arguments(action, supplied);
    static JsonElement Arguments(UiNode action, JsonElement fields)
    {
        if (action.Arguments is not { } supplied) return fields;
        var merged = fields.EnumerateObject().ToDictionary(p => p.Name, p => p.Value);
        // A name present in both sets throws instead of one being chosen.
        foreach (var p in supplied.EnumerateObject()) if (!merged.TryAdd(p.Name, p.Value)) throw new InvalidOperationException("duplicate_action_argument: " + p.Name);
        return ExtensionJson.Value(merged);
    }
    public Dictionary<string, JsonElement> Capture(UiNode action) => nodes.Values.Where(n => action.Submit ? forms.GetValueOrDefault(n.Id) == forms.GetValueOrDefault(action.Id) : n.Id == action.Id).Where(n => drafts.ContainsKey(n.Id)).ToDictionary(n => n.Id, n => drafts[n.Id]);
    /// <summary>
    /// Only drafts unchanged since capture become accepted, so an edit made while the request was
    /// in flight stays dirty.
    /// </summary>
    public void Acknowledge(Dictionary<string, JsonElement> submitted) { foreach (var pair in submitted) if (drafts.TryGetValue(pair.Key, out var current) && JsonElement.DeepEquals(current, pair.Value)) accepted[pair.Key] = (pair.Value, publishedRevision); }
    public void Reset(string? action = null)
    {
        if (action is null) { drafts.Clear(); accepted.Clear(); return; }
        var form = forms.GetValueOrDefault(action);
        // Only drafts in the action's form are discarded; an id outside any form matches drafts
        // whose nodes are also outside a form.
        foreach (var id in drafts.Keys.Where(id => forms.GetValueOrDefault(id) == form).ToArray()) { drafts.Remove(id); accepted.Remove(id); }
    }
    void Map(UiNode node, string? form)
    {
        // Descendants inherit the nearest enclosing form, and a nested form takes over for its own
        // subtree.
        if (node.Type == "form") form = node.Id;
        nodes[node.Id] = node; if (form is not null) forms[node.Id] = form;
        foreach (var child in node.Children ?? Array.Empty<UiNode>()) Map(child, form);
    }
}
