namespace Launcher;

internal static class ExtensionBindingRegistry
{
    /// <summary>The contribution kind under which an extension's actions are enabled or disabled.</summary>
    internal const string HolderContext = "action";
}
