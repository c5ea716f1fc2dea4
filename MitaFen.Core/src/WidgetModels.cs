/*
 * Plain data types for docked panels, widget buttons, widget definitions with note pages, and the
 * stored widget configuration. WidgetConfiguration.Validate checks the whole configuration against
 * fixed size and value limits and throws InvalidDataException at the first rule broken. For text
 * widgets it reads pages through GetNotePages, so running Validate also fills in NotePages
 * wherever it was null.
 */
using System.Numerics;

namespace MitaFen.Core;

public sealed record PanelDock(string Parent, DockSide Edge, float Along, float? AngleDegrees = null, float? ScaleRatio = null);

public sealed record DockPanelState(Matrix4x4 Pose, float Width, float Height, bool Visible,
    float Scale = 1f, bool InheritsScale = true);

public sealed class WidgetButton
{
    public string Label { get; set; } = string.Empty;
    public string Chord { get; set; } = string.Empty;
}

public sealed class WidgetDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Version { get; set; } = 1;
    public string Kind { get; set; } = "text";
    public string Name { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public List<WidgetNotePage> NotePages { get; set; } = null;

    public Guid? ExtensionInstanceId { get; set; }
    public string ExtensionViewId { get; set; }

    /// <summary>
    /// Builds the page list once and stores it in NotePages, so later calls return the same list.
    /// Empty Text yields an empty list; otherwise one page carries the definition's own Id, with
    /// Name as its title.
    /// </summary>
    public List<WidgetNotePage> GetNotePages()
    {
        return NotePages ??= Text.Length == 0
            ? new List<WidgetNotePage>()
            : new List<WidgetNotePage> { new() { Id = Id, Title = Name, Text = Text } };
    }
    public List<WidgetButton> Buttons { get; set; } = new();
}

public sealed class WidgetNotePage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

public sealed class WidgetInstance
{
    public Guid DefinitionId { get; set; }
    public double Scale { get; set; } = 1;
}

public sealed class WidgetConfiguration
{
    public int Version { get; set; } = 1;
    public bool TextOnly { get; set; } = true;
    public int HistoryLimit { get; set; } = 25;
    public List<WidgetDefinition> Definitions { get; set; } = new();
    public List<WidgetInstance> Instances { get; set; } = new();

    public void Validate()
    {
        // HistoryLimit must be exactly 25, 50 or 100, so a value such as 30 is rejected even
        // though it lies in that range.
        if (Version != 1 || Definitions.Count > 64 || HistoryLimit is not 25 and not 50 and not 100)
            throw new InvalidDataException("Unsupported widget configuration version or size limit.");
        // Two definitions sharing an Id shrink the distinct count below Definitions.Count and fail
        // here.
        if (Definitions.Select(b => b.Id).Distinct().Count() != Definitions.Count)
            throw new InvalidDataException("Widget definitions must use unique stable identifiers.");
        foreach (var b in Definitions)
        {
            if (b.Version != 1 || b.Kind is not ("text" or "extension") || string.IsNullOrWhiteSpace(b.Name) ||
                b.Name.Length > 80 || b.Text.Length > 20000 || b.Buttons.Count > 32 ||
                b.Buttons.Any(p => string.IsNullOrWhiteSpace(p.Label) || p.Label.Length > 80))
                throw new InvalidDataException("Widget schema values exceed MVP limits.");
        }
        // double.IsFinite rejects NaN and infinities, which would otherwise slip past both range
        // comparisons.
        foreach (var instance in Instances)
            if (!double.IsFinite(instance.Scale) || instance.Scale < 0.45 || instance.Scale > 2)
                throw new InvalidDataException("Stored widget scale exceeds supported limits.");
        // Only text definitions get page checks; extension definitions keep whatever NotePages
        // they hold.
        foreach (var definition in Definitions.Where(b => b.Kind == "text"))
        {
            var pages = definition.GetNotePages();
            // The per-page limit alone would allow 100 pages of 20000 characters (2,000,000 in
            // all), so the total is capped separately at 200000 and summed as long.
            if (pages.Count > 100 ||
                pages.Select(page => page.Id).Distinct().Count() != pages.Count ||
                pages.Any(page => page.Id == Guid.Empty ||
                    string.IsNullOrWhiteSpace(page.Title) ||
                    page.Title.Length > 80 ||
                    page.Text.Length > 20000) ||
                pages.Sum(page => (long)page.Text.Length) > 200000)
                throw new InvalidDataException("Note page schema or size limits are invalid.");
        }
    }
}

public sealed record WidgetLayoutSize(int Width, int Height);
