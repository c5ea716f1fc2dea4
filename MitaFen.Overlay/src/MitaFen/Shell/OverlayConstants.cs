using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

/// <summary>
/// Pointer hit and drag kinds, the same accessors the hit tests and drag code produce.
/// </summary>
internal static class UiKind
{
    public static string WristPanel => UiStrings.WristWindow();

    public static string WristDate => UiStrings.WristDateWindow();

    public static string WristNotice => UiStrings.WristRingHit();

    public static string Keyboard => UiStrings.KeyboardWindow();

    public static string WidgetPlacement => UiStrings.CustomPlacement();

    /// <summary>The layout cards are picked up on the settings surface.</summary>
    public static string WidgetLayout => UiStrings.SettingsWindow();

    public static string Grab => UiStrings.WorkspaceDrag();

    public static string WorkspaceWindow => UiStrings.WindowHit();

    public static string DesktopContent => UiStrings.ContentKind();
}

/// <summary>Extension UI node types, as extension packages declare them.</summary>
internal static class UiNodeKind
{
    public const string Text = "text";

    public const string Button = "button";
}

/// <summary>Panel key under which the workspace is carried on a hand.</summary>
internal static class WindowPockets
{
    public static string Workspace => UiStrings.FrameWindow();
}

/// <summary>Placement mode of a view shown on the wrist.</summary>
internal static class WristHostModes
{
    public const string OnWrist = KeyboardPresentation.Wrist;
}

/// <summary>Notices the overlay shows without a hidden-string accessor.</summary>
internal static class TextCatalog
{
    internal static class DefaultText
    {
        public const string NoHandReferenceNote = "The hand position was not saved because no hand reference was found.";
    }
}

/// <summary>Key prefixes of the per-hand pointer overlays; the hand index follows.</summary>
internal static class OverlayKeys
{
    public const string DotPrefix = "hand-dot-";

    public const string OutlinePrefix = "hand-outline-";

    public const string RayPrefix = "hand-ray-";
}

/// <summary>Keys of overlay surfaces that are not panels.</summary>
internal static class Lib
{
    public const string StartupSplashSurfaceId = "startup-splash";

    /// <summary>A sequence number follows, one surface per notice.</summary>
    public const string SystemNoticeSurfaceId = "system-notice-";
}

/// <summary>Raster layer names.</summary>
internal static class Layer
{
    /// <summary>Scroll layers of host sections; the section key follows.</summary>
    public const string ContentScrollKeyPrefix = "content-scroll-";
}

/// <summary>
/// Frame-log stages, as indexes into FrameLogger's stage times (0 input, 1 layout, 2 capture,
/// 3 surfaces, 4 wrist, 5 UI, 6 keyboard paint, 7 settings paint, 8 toolbar, 9 stage list).
/// </summary>
internal static class LiveTracePhases
{
    public const int PresentCapture = 1;

    public const int CaptureScheduling = 2;

    public const int Capture = 3;

    public const int ContentSubsurfaces = 4;

    public const int KeyboardRaster = 6;

    public const int SettingsRaster = 7;

    public const int CursorRaster = 8;

    public const int PresentationComposite = 9;
}

/// <summary>Motion scope of the wrist painters.</summary>
internal static class MotionStyle
{
    public const string ReducedMotion = "reduced-motion";
}

/// <summary>Kinds of the surfaces the desktop cursor is drawn on.</summary>
internal static class NativeShell
{
    internal static class InteractionSurfaceKind
    {
        /// <summary>A desktop window shown in the workspace.</summary>
        public static string Desktop => UiStrings.WindowHit();
    }
}

/// <summary>Status of the notification feed once notifications have been read.</summary>
internal static class NativeShellStatuses
{
    public const string Ready = "OK";
}

/// <summary>
/// Interaction block reasons of a hosted view, the same reasons content presentations report
/// (an unblocked, ready view reports the empty reason).
/// </summary>
internal static class ViewPresentation
{
    public static string Hidden => UiStrings.bc();

    public static string Collapsed => UiStrings.wC();

    public static string IdleHidden => UiStrings.WJ();

    public static string TransformPreview => UiStrings.wB();

    public static string DashboardOccluded => UiStrings.wa();

    public static string HeadInvalid => UiStrings.wA();

    public static string ForegroundOpen => UiStrings.Bx();

    public static string ExtensionDegraded => UiStrings.WZ();

    public static string Full => UiStrings.Wz();
}
