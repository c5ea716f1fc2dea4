using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// Toolbar slot ids. Each slot id is also the owner kind of the toolbars it holds, a host target
/// kind: the workspace (dashboard), panels (top toolbar) and widgets (bottom toolbar). The detach
/// slot is the one slot detached (floating) toolbar panels use.
/// </summary>
internal static class Slot
{
    public static string Dashboard => UiStrings.FrameWindow();

    public static string GlobalTopToolbar => UiStrings.LayoutDrag();

    public static string GlobalBottomToolbar => UiStrings.sk();

    public static string WidgetDetachButton => UiStrings.aph();

    public const string WidgetConfigurationButton = "widget.configuration";
}

/// <summary>
/// Toolbar presentations: all entries shown for a panel in space, collapsible information for a
/// panel on a hand (the same values toolbar definitions and commands use).
/// </summary>
internal static class ToolbarVisibility
{
    public static string AllVisible => UiStrings.apH();

    public static string CollapsibleInformation => UiStrings.so();
}

/// <summary>
/// Toolbar context property names: "widgetId" and "extensionId" as ToolbarComposition binds
/// widget toolbars, and the instance under the key toolbar commands read it from.
/// </summary>
internal static class ToolbarVisibilityKeys
{
    public const string ExtensionView = "widgetId";

    public const string Extension = "extensionId";

    public static string Instance => UiStrings.apJ();
}

/// <summary>Ids of built-in toolbar entries.</summary>
internal static class ToolbarEntryIds
{
    /// <summary>The clock entry of the wrist toolbar.</summary>
    public static string Time => UiStrings.akF();
}

/// <summary>Hidden delivery name of toolbars the overlay hosts.</summary>
internal static class ToolbarDelivery
{
    public static string OverlayOrP() => nameof(OverlayOrP);
}

/// <summary>
/// Toolbar owners and slots of the overlay itself, and the stamp that marks cached toolbar paints
/// stale.
/// </summary>
internal static class MitaFenContract
{
    /// <summary>The desktop (dashboard) toolbar.</summary>
    public static string DesktopToolbarOwner => Slot.Dashboard;

    /// <summary>The toolbar of the hand workspace panel.</summary>
    public static string HandToolbarOwner => UiStrings.HandWorkspaceTarget();

    public const string WindowChromeToolbarOwner = "window-chrome";

    public const string SettingsWindowChromeToolbarOwner = "settings-chrome";

    public const string RadialMenuToolbarOwner = "radial-menu";

    /// <summary>The settings panel.</summary>
    public static string SettingsWindowTarget => UiStrings.SettingsWindow();

    /// <summary>The slot of floating toolbar panels (the detach slot).</summary>
    public static string OverflowWorkspaceToolbarSlot => Slot.WidgetDetachButton;

    /// <summary>
    /// A new paint stamp. It never equals an earlier stamp or a paint signature, so a toolbar given
    /// it repaints.
    /// </summary>
    public static string Pid() => System.Guid.NewGuid().ToString("N");
}
