using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// Hit kinds, drag kinds, source ids and select kinds the toolbar and settings code test for.
/// None is the empty value the source picker and the workspace select are reset to.
/// </summary>
internal static class BuiltinSource
{
    internal static string None => UiStrings.Bx();
    internal static string Keyboard => UiStrings.KeyboardWindow();
    internal static string Toolbar => UiStrings.WorkspaceActions();
    internal static string LayoutResize => UiStrings.ResizeDragKind();
    internal const string KeyboardDictation = "keyboard-dictation";
    internal const string MouseHovermap = "mouse-hovermap";
    internal const string ExtensionHost = "extension-host";
    internal const string Browser = "browser";
    internal const string Youtube = "youtube";
    internal const string ExtensionPrefix = "extension:";
    internal const string ImportSortedProject = "import-sorted-project";
    internal const string ChoosePointer = "choose-pointer";
    internal const string WidgetLongPress = "widget-long-press";
    internal const string ScreenshotFormat = "screenshot-format";
    internal const string ProjectVisionFormat = "project-vision-format";
    internal const string WorkspaceTransition = "workspace-transition";
    internal const string ScreenshotArrowHead = "screenshot-arrow-head";
}

/// <summary>
/// Operations of an extension's view.control request (MitaFen.Extensions.ViewControlRequest) as
/// the view requests built in this project name them, its hand values, and the feature kind of a
/// widget contribution (as ExtensionLive.Enabled is asked for widgets elsewhere).
/// </summary>
internal static class CapabilityNames
{
    internal const string ViewsList = "focus";
    internal const string ViewsSet = "visibility";
    internal const string ViewsResize = "resize";
    internal const string ViewsCenter = "reset-size";
    internal const string ViewsOpacity = "opacity";
    internal const string ViewsAlign = "hand";
    internal const string ViewsUnalign = "restore";
    internal const string ViewsPin = "display-policy";
    internal const string Left = "left";
    internal const string Right = "right";
    internal const string Surface = "widget";
}

/// <summary>
/// How a view is placed, as reported to its extension (ViewPlacementContext.Reference): on the
/// first hand, on the other hand, docked, or floating.
/// </summary>
internal static class KeyboardPresentation
{
    internal const string Wrist = nameof(UiStrings.Wx);
    internal const string Dock = nameof(UiStrings.WY);
    internal const string Hand = "hand";
    internal const string Floating = "floating";
}

/// <summary>
/// States of a live extension that let its widget draw (Ready: the running state the other
/// checks of ExtensionLive.State use).
/// </summary>
internal static class ExtensionStates
{
    internal const string Open = "starting";
    internal const string Ready = "ready";
    internal const string Responsive = "dormant";
}

/// <summary>
/// The widget kind of extension widgets (as WidgetKinds.Extension) and the id of the start-menu
/// widget contribution.
/// </summary>
internal static class ExtensionRoles
{
    internal static string Widget => WidgetKinds.Extension;
    internal const string StartMenu = "start-menu";
}

/// <summary>
/// Placeholder signature that never equals a rendered state, so the next paint rebuilds.
/// </summary>
internal static class ContentState
{
    internal const string Loading = "loading";
}

/// <summary>
/// The running state of a live extension, the one the other checks of ExtensionLive.State use.
/// </summary>
internal static class ExtensionRuntimeState
{
    internal const string Active = "ready";
    internal const string Available = "ready";
}

internal enum ActionTarget
{
    Package
}

/// <summary>
/// The handler of an action the host carries out itself, and the feature under which an action
/// names its origin, as the package loader and the extension service spell them.
/// </summary>
internal static class ActionHandler
{
    internal const string Host = "host.openWidget";
}

internal static class ExtensionFeature
{
    internal const string ContextActions = "actions.origin";
}

/// <summary>
/// The contribution kind whose feature switch gates an extension action, as the toolbar asks
/// ExtensionLive.Enabled for actions.
/// </summary>
internal static class ExtensionActionHosts
{
    internal const string Dashboard = "action";
}

/// <summary>
/// ActionContribution.Kind of a plain command.
/// </summary>
internal static class ExtensionActionKinds
{
    internal const string HostCommand = "command";
}

/// <summary>
/// ActionContribution.Target of actions that need their source instance, as the toolbar and the
/// widget menu compare it.
/// </summary>
internal static class ContributionTarget
{
    internal static string Instance => UiStrings.aAF();
}

/// <summary>
/// ActionInvocation.Origin of an action fired by a controller input binding.
/// </summary>
internal static class ExtensionInvocationSource
{
    internal const string Input = "binding";
}

/// <summary>
/// DesktopInputMode of a view whose presentation its extension authored.
/// </summary>
internal static class HostPresentationPolicy
{
    internal const string Authored = "authored";
}

/// <summary>
/// The OpenVR application key of the overlay, and the provider slot of a custom keyboard.
/// </summary>
internal static class KnownExtensions
{
    internal const string AppKey = HubController.ApplicationKey;
    internal const string KeyboardType = "keyboard.keys";
}

/// <summary>
/// Host catalog toolbar entries carry this prefix (the one CreateToolbarItem requires of
/// non-extension entries); the catalog owner key repaints the host catalog toolbar.
/// </summary>
internal static class ExtensionHostActionCatalog
{
    internal static string BuiltInPrefix => UiStrings.apT();
    internal const string CatalogTarget = "host-catalog";
}

/// <summary>
/// Toolbar context property carrying the component (instance) id, the same key the toolbar
/// context stores the instance under.
/// </summary>
internal static class ExtensionToolbarProperties
{
    internal static string ComponentId => ToolbarVisibilityKeys.Instance;
}

/// <summary>
/// The toolbar slot on the hand, whose entries are the wrist entries (the slot the toolbar
/// commands compare ToolbarContext.Slot with for the wrist).
/// </summary>
internal static class ExtensionToolbarSlots
{
    internal static string Hand => UiStrings.WristWindow();
}

/// <summary>
/// Host action target kinds, as Kinds.
/// </summary>
internal static class HostTargetKinds
{
    internal const string Widget = Kinds.Widget;
}

internal static class ElementKeys
{
    internal const string Toolbar = "toolbar";
}

/// <summary>
/// Empty text of painted stamps and tooltips, and the log prefix of a failed render.
/// </summary>
internal static class Constants
{
    internal const string None = "";
    internal const string RenderFailedPrefix = "render failed: ";
}
