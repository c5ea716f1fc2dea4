namespace MitaFen.Core;

/// <summary>
/// Keys of the system windows whose layouts HubProject.WindowLayouts stores. Keyboard is the key
/// WindowSizePolicy.MaxScaleFor gives the larger limit.
/// </summary>
public static class SystemWindowIds
{
    public const string Chat = "chat";
    public const string Keyboard = "keyboard";
    public const string Wrist = "wrist";
    public const string Desktop = "desktop";
}
