using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// Widget definition kinds, the same accessors the widget renderers and factories compare with,
/// and the prefix of widget view keys.
/// </summary>
internal static class WidgetKinds
{
    /// <summary>
    /// User-made toolbar widgets (floating toolbar panels); only these offer the detach and
    /// configuration slots.
    /// </summary>
    public static string Custom => UiStrings.jp();

    public static string Extension => UiStrings.jQ();

    public static string NoteBook => UiStrings.eq();

    public static string Toolbar => UiStrings.jp();

    public static string Clipboard => UiStrings.GT();

    public const string Bluetooth = "bluetooth";

    public const string ExtensionRegion = "extension-region";

    /// <summary>Widget view keys start with this (see WidgetViewKey).</summary>
    public static string Prefix => UiStrings.wD();
}

/// <summary>Keys of widget views.</summary>
internal static class WidgetViewKeys
{
    /// <summary>The view key of the widget definition with this id, as WidgetViewKey builds it.</summary>
    public static string Definition(System.Guid id) => UiStrings.wD() + id.ToString();
}

/// <summary>
/// Kind a new instance is created with to show as a widget on the workspace (the kind
/// CreateWidgetInstance and ProcessPendingCreations treat as a widget).
/// </summary>
internal static class WorkspaceKinds
{
    public static string Normal => UiStrings.sk();
}

/// <summary>Widget kinds the widget probes create.</summary>
internal static class WidgetCatalogState
{
    public static string NoteKind => WidgetKinds.NoteBook;

    public static string WidgetKind => UiStrings.WidgetKind();
}

/// <summary>Names, kinds and texts of the widgets the widget probes create.</summary>
internal static class WidgetCatalog
{
    public static readonly string[] Names =
    [
        "Sample", "Drag", "Dock", "Note", "Left", "Right", "Top", "Bottom", "Root", "Closed", "Recovery",
    ];

    /// <summary>Button widgets, notes, extension widgets.</summary>
    public static readonly string[] Kinds = [UiStrings.fo(), WidgetKinds.NoteBook, WidgetKinds.Extension];

    public const string TextBox = "Note text";

    public const string EmptyNoteText = "(empty)";

    /// <summary>The dock parent the catalog's panels attach to: the workspace.</summary>
    public const string Root = WindowTarget.Workspace;
}

/// <summary>Colours of the wrist widget painters, from the default theme palette.</summary>
internal static class WidgetTextColor
{
    public static string Bright => ThemeDefinition.Default.Palette.Text;

    public static string Separator => ThemeDefinition.Default.Palette.ControlBorder;

    public static string LowerBodyGuide => ThemeDefinition.Default.Palette.SelectedBorder;
}

/// <summary>Sources of the hit regions a note widget surface adds.</summary>
internal static class SurfaceHitSource
{
    public const string PageControl = "page-control";

    public const string RefreshButton = "refresh";

    public const string NextPageButton = "next-page";

    public const string PreviousPageButton = "previous-page";

    public static string PageButton(System.Guid page) => "page:" + page.ToString();
}

/// <summary>Animation state of a widget view.</summary>
internal enum VisualActivity
{
    Settled,
    Fading,
}
