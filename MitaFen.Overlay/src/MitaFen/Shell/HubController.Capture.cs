/*
 * Turns the hub's windows into desktop-capture requests and feeds the captured GPU frames back
 * onto their overlay surfaces. BuildCaptureRecords derives the headset's pixel density from the
 * OpenVR projection. It groups windows by capture source and asks each source's resolution tracker
 * for a capture width sized to the most demanding visible member. CaptureFrame applies the capture
 * hub's published frames, upserts a stream for each visible window's source frame and passes it to
 * SubmitDesktopTexture, which skips a stream object and version it has already submitted.
 * UpdateCaptureLayout turns a rendered rectangle into crop fractions, an aspect and a pose on the
 * window's surface, and the class also declares the controller's state fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Recommended render-target width in pixels divided by the horizontal tangent span of an eye's
    /// projection, taking the larger of the two eyes. BuildCaptureRecords rebuilds it at most once
    /// every 2000 ms while the head pose is valid, and it stays zero until the first rebuild.
    /// </summary>
    private double captureHorizontalDensity;
    /// <summary>
    /// Vertical counterpart of captureHorizontalDensity: render-target height over the
    /// top-to-bottom tangent span, taking the larger of the two eyes, refreshed on the same 2000 ms
    /// schedule.
    /// </summary>
    private double captureVerticalDensity;
    private StaRenderer? recoveryWorker;
    private Task<StaRenderer.RenderResult>? recoveryJob;
    private Guid recoveryWindow;
    private RecoveryOwner? recoveryOwner;
    private PendingWindowInfo? recoveryPending;
    private List<HitRegion>? recoveryPendingHits;
    private double sourcePaintAt;
    private double catalogScroll;
    private double sourceScrollY;
    private double sourceScrollStart;
    private double sourceThumbOffset;
    private bool sourceScrollThumb;
    private bool sourcePanning;
    private HitRegion? sourceScrollButton;
    private ScrollRegion? sourceDisplayedRegion;
    private bool sourceFromSettings;
    private Guid sourceWorkspace;
    private Guid? sourceReplaceTarget;
    private StaRenderer? sourceRasterWorker;
    private Task<StaRenderer.RenderResult>? sourceRasterJob;
    private List<HitRegion>? pendingSourceHits;
    private ScrollRegion? pendingSourceRegion;
    private int sourceGeneration;
    private bool sourceWasMoving;
    private Task<ConfigurationRevision[]>? configurationRead;
    private bool configurationReadStarted;
    private string? configurationSelected;
    private double configurationScroll;
    private ScrollRegion? configurationRegion;
    private int configurationRevision;
    private bool restoreBackupPending;
    private Task? configurationRestoreTask;
    private HostWorkspacePresentation? extensionPresentation;
    private ExtensionSurfaceInputQueue? surfaceInputQueue;
    private ExtensionViewTarget? surfaceTextTarget;
    private int surfaceTextPointer;
    private int surfaceTextStart;
    private int surfaceTextLength;
    private bool openingSurfaceText;
    private ExtensionTextState? extensionText;
    private bool extensionViewBridgeReady;
    private readonly ExtensionService extensions;
    private string? synchronizedKeyboardDefinitionKey;
    private Action? pendingExtensionDragAction;
    private Task<Dictionary<string, BitmapSource>>? extensionIconLoad;
    private Guid extensionWorkspace;
    private Guid? vrSettingsInstance;
    private Guid? vrSettingsCatalogInstance;
    private ManagementPageSnapshot? vrSettingsSnapshot;
    private Task<ManagementPageSnapshot>? vrSettingsRead;
    private Task<ActionResult>? vrSettingsAction;
    private Dictionary<string, JsonElement>? vrSettingsSubmitted;
    private bool vrSettingsStopped;
    private double vrSettingsNextPoll;
    private double vrSettingsOpenedAt;
    private long vrSettingsRevision;
    private StaRenderer? hintRasterWorker;
    private Task<StaRenderer.RenderResult>? hintRasterJob;
    private HintKey? hintRasterPending;
    private double nextHintPaintLog;
    private double nextClockTexture;
    private BitmapWorker? clockTextureWorker;
    private Task<BitmapSource>? clockTextureJob;
    private AnimationFrameState? clockTextureSubmitted;
    private DiagnosticClockPainter? diagnosticClockPainter;
    private OverlaySurface? wristRing;
    private OverlaySurface? wristRingLower;
    private OverlaySurface? wristTime;
    private OverlaySurface? wristDate;
    private double wristAppeared;
    private bool wasWristShown;
    private double nextProjection;
    private const int WristDateUiWidth = 152;
    private const int WristDateUiHeight = 112;
    private const float WristProjectionWidth = 0.172f;
    private const float WristProjectionDateWidth = 0.1235f;
    private const float WristProjectionPanelWidth = 0.26f;
    private const int WristProjectionPanelHeight = 104;
    private const float WristProjectionPanelTilt = 0.6108653f;
    private bool wristDatePaintAnimating;
    private const int FlatWristPageTop = 96;
    private int wristPaintKey;
    private bool wristPainted;
    private bool wristPaintAnimating;
    private WidgetLayoutSize windowDragCanvas;
    private FocusMonitor? focusMonitor;
    internal bool AutoKeyboardProbe;
    /// <summary>
    /// User-facing notice shown when clicks cannot reach the overlay because SteamVR's overlay
    /// input override could not be switched on automatically. InputOverrideHelp below tells the
    /// user where in SteamVR's developer settings to enable it by hand.
    /// </summary>
    internal const string InputOverrideNotice = "无法点击：SteamVR 输入覆盖未能自动开启。";
    internal const string InputOverrideHelp = "请在电脑上打开 SteamVR 设置 → 开发者，开启\nExperimental overlay input overrides 实验性叠加层输入覆盖。\n开启后自动恢复。";
    private OverlaySurface? inputAvailabilityNotice;
    private bool inputNoticeUac;
    private uint mouseButtons;
    private bool overrideWarning;
    private const double ModifierDoubleTapMs = 300d;
    private const double ModifierTapMs = 350d;
    /// <summary>
    /// Holds the most recent modifier tap as the modifier value and the time it was recorded, or
    /// null when none is pending.
    /// </summary>
    private (ushort Modifier, double Time)? lastModifierTap;
    private HeldKey? heldKey;
    private PointerHit? mousePressHit;
    private double mousePressedAt;
    private bool mouseDragStarted;
    private double mouseDragUnlockedAt;
    private PointerHit? mouseLastDragHit;
    private HitRegion? sliderCapture;
    private OverlaySurface? sliderSurface;
    private PointerHit? hoveredSurface;
    private TextEditBuffer? presetNameEdit;
    private bool presetNameCaps;
    private bool keyboardBeforeRename;
    private Task<string?>? presetNamePaste;
    private JsonElement customKeyboardValue;
    private KeyboardLayoutDefinition? customKeyboardLayout;
    private bool keyboardOpen;
    private bool keyboardLayoutMenu;
    private BitmapSource? cachedKeyboard;
    private LayeredSurface? cachedKeyboardScene;
    internal const string ApplicationKey = "mitafen.overlay";
    private bool? startupApplied;
    private double nextCheckpoint;
    private string? pendingSaveSnapshot;
    private long completedSaveRevision;
    private long openingTickStart;
    private bool openingWasPreview;
    private bool traceOpening;
    private double openingTraceUntil;
    private double openingOutlineMs;
    private double openingCaptureMs;
    private double openingOutlineBuildMs;
    private double openingOutlineUploadMs;
    private int openingSamples;
    private int openingReports;
    private HubProject? windowLayoutProject;
    private PointerHit? buttonPress;
    private HitRegion? buttonControl;
    private int preferenceGroup;
    private double componentScrollMax;
    private double settingsDrawingOffsetY;
    private double settingsLayoutOffsetY;
    private bool settingsGroupFocusPending;
    private bool settingsLayoutVisible;
    private bool settingsPositionVisible;
    private double settingsNavScroll;
    private ScrollRegion? settingsNavRegion;
    private ControllerState[]? controllerBindingRawHands;
    private Guid bindingWorkspace;
    private bool bindingAwaitNeutral;
    private long controllerBindingRevision;
    private ControllerBinding[,,]? effectiveControllerBindings;
    private List<ControllerBinding>? effectiveBindingSource;
    private const string BothHandsGripBindingKey = "controller-binding-both-grip";
    private string? rejectedHoverSource;
    private double hoverRetryAt;
    private (string, int, int)? hoverPosition;
    /// <summary>
    /// nameof yields the bare member name, so this key is the string "Dialog".
    /// </summary>
    private const string DialogKey = nameof(Localization.UiStrings.Dialog);
    private Func<MessageRecord>? dialogContent;
    private (int, int, double, ThemeDefinition)? dialogMeasureKey;
    private PointerHit? lastDesktopClick;
    private double lastDesktopClickDown;
    private System.Drawing.Rectangle lastDesktopClickBounds;
    private OverlaySurface? editModeHint;
    private OverlaySurface? grabFocus;
    private const uint FloatingPanelOrder = 60u;
    private const uint DialogPanelOrder = 98u;
    private const float FloatingPanelGap = 0.02f;
    private const float FloatingPanelDistance = 0.75f;
    private const float FloatingPanelNear = 0.7f;
    private const float FloatingPanelFar = 1.2f;
    private readonly bool isPractice;
    private HubController? practiceRuntime;
    private HubController? practiceOwner;
    private bool practiceExit;
    private bool practiceRestart;
    private bool practiceExitConfirmed;
    private OverlaySurface? practiceActions;
    private Matrix4x4 practiceActionsPose;
    private OverlaySurface? practiceHint;
    private OverlaySurface? practiceSecondaryHint;
    private bool practiceWasDragging;
    private float grabDistanceOffset;
    private double grabDistanceTime;
    private bool spatialNativeChecks;
    private Matrix4x4 handPanelDragPose;
    private double handDragWidth;
    private WidgetLayoutSize handDragLayout;
    private const float DesktopRayLength = 0.5f;
    private BitmapSource? solidRayTexture;
    private BitmapSource? desktopRayTexture;
    private const float HandMaxWidth = 0.24f;
    private const float HandMaxHeight = 0.18f;
    private const double HandRevealMilliseconds = 3000d;
    private Guid handPresentationWorkspace;
    private float handPresentationBlend;
    private float handPresentationFromBlend;
    private Matrix4x4 handPresentationCenter;
    private Matrix4x4 handPresentationFromCenter;
    private bool handPresentationCompact;
    private double handPresentationStartedAt;
    private HandWristLayoutPreferences? wristDragHandLayout;
    private const string HandWristToolbarKind = "wrist-toolbar";
    private const int HandWristToolbarHeight = 44;
    private const int HandWristTimeWidth = 104;
    private const int HandWristToolbarWidth = 196;
    private OverlaySurface? handWristToolbar;
    private bool handWristExpanded;
    private const int HelpGap = 16;
    private const int HelpTitleSize = 20;
    private const int HelpBodySize = 18;
    private LearningScrollState? learningScroll;
    internal bool welcomePanelOpen;
    private bool helpShownThisSession;
    private const double SettingsSwitchDuration = 320d;
    private bool settingsContentAwaitingPresentation;
    private bool settingsNavigationAwaitingPresentation;
    private Guid stageMotionWorkspace;
    private StaRenderer? keyboardRasterWorker;
    private Task<StaRenderer.RenderResult>? keyboardRasterJob;
    private List<HitRegion>? pendingKeyboardHits;
    private bool panelDocksLoaded;
    private PanelDock? dragDockBefore;
    private Guid normalizedFocusWorkspace;
    private DockPanelState? dragDockSizeBefore;
    private bool dragDockEscaped;
    private PanelDock? panelDockPreview;
    private OverlaySurface? panelSnapSurface;
    private bool dockDragScaleOverride;
    private Guid opacityWorkspace;
    private OverlaySurface? opacityBubble;
    private const int OpacityWidth = 180;
    private const int OpacityHeight = 56;
    private const int OpacityPaddingX = 14;
    private const int OpacityOwnerGap = 6;
    private bool suppressPlacementMemory;
    private bool customPlacement;
    private bool customSettingsWasOpen;
    private OverlaySurface? customPlacementSurface;
    private Matrix4x4 customPose;
    private Matrix4x4 customDragStart;
    private Matrix4x4 customDragOriginal;
    private double customTickTime;
    private double keyboardReturnStarted;
    private double keyboardReturnProgress;
    private double keyboardReturnHintUntil;
    private bool keyboardDetachHintArmed;
    private float? wristViewAngle;
    private double wristViewTime;
    private bool resetDefaultsPending;
    private string? positionPreviewKey;
    private Matrix4x4 positionPreviewBasis;
    private Matrix4x4 positionPreviewReference;
    private OverlaySurface? positionOutline;
    private int workspaceTabStart;
    private readonly FrameLogger liveTrace;
    private readonly OverlayGroup surfaceGroup;
    private readonly ThemeDefinition baseTheme;
    private ThemeDefinition? fontTheme;
    private readonly Action<string> log;
    private FrameStreamHub? gpuCapture;
    private FrameSyncService? uacDesktop;
    private bool uacWasBlocked;
    private long uacEpoch;
    private double nextFrequency;
    private readonly InputSender desktopInput;
    private readonly string config;
    private double nextSources;
    private Task<List<CaptureSource>>? sourceRefresh;
    private int sourceRefreshVersion;
    private int sourceVersion;
    private bool idleFrameUploaded;
    private OpenVrInputSource? input;
    private OverlaySurface? wrist;
    private OverlaySurface? frame;
    private OverlaySurface? cursor;
    private OverlaySurface? tools;
    private Matrix4x4 dragStart;
    private Matrix4x4 dragOriginal;
    private HubWindow? dragWindow;
    private HubWindow? selected;
    private DockPreview? dock;
    private int page;
    private int spaceIndex;
    private bool settingsOpen;
    private bool edit;
    private bool connected;
    private bool disposed;
    private double nextCapture;
    private double nextUi;
    private double nextScroll;
    private double nextStatus;
    private bool headConnected;
    private readonly SnapshotWriter persistence;
    private readonly bool canSave;
    private bool dashboardVisible;
    private double nextSettingsPaint;
    private double nextKeyboardPaint;
    private string? lastTargetRejection;
    private double layoutHighlightUntil;
    private double layoutTick;
    private double layoutWidth;
    private double layoutHeight;
    private double layoutIntent;
    private System.Windows.Point layoutMapOrigin;
    private System.Windows.Point layoutGrabOffset;
    private System.Windows.Point layoutPosition;
    private System.Windows.Point layoutStart;
    private System.Windows.Rect layoutLimits;
    private Guid layoutDragWorkspace;
    private HubWindow? layoutDragged;
    private LayoutEditTransaction? layoutTransaction;
    private DockPreview? layoutCandidate;
    private bool layoutInside;
    private double layoutEdgeSlide;
    private ScrollRegion? settingsPresetRegion;
    private ScrollRegion? settingsScreenRegion;
    private double presetScrollPixels;
    private NumberEditState? settingNumberEdit;
    private bool settingsWasMoving;
    private int listPage;
    private double noticeUntil;
    private Guid? removePending;
    private Guid? renameWorkspace;
    private bool keyboardForDesktop;
    private string? savedSnapshot;
    private bool persist;
    private Vector2 hoverUv;
    private bool hoverPressed;
    private StaRenderer? settingsRasterWorker;
    private Task<StaRenderer.RenderResult>? settingsRasterJob;
    private LayeredSurface? lastSettingsScene;
    private HitRegion? settingsRasterSlider;
    private Guid? settingsRasterLayout;
    private LayoutSnapshot? pendingSettingsHits;
    private int settingsPanCategory;
    private int settingsPanTarget;
    private bool settingsPanThumb;
    private bool settingsPanning;
    private double settingsPanY;
    private double settingsPanStart;
    private double settingsThumbOffset;
    private HitRegion? settingsPanButton;
    private int settingsReorderCategory;
    private int settingsReorderIndex;
    private double settingsReorderStartY;
    private bool settingsReorderMoved;
    private (bool, bool) syncedSummonProject;
    private Matrix4x4 previewReference;
    private double panelScaleTime;
    private double dragStartedAt;
    private double windowDragWidth;
    private double windowDragHeight;
    private (double, double) workspaceScalePivot;
    private Matrix4x4 groupDragStartPose;
    private Matrix4x4 wristDragPose;
    private float previewDistanceOffset;
    private double previewDistanceTime;
    private SpatialTransfer? spatialTransfer;
    private OverlaySurface? transferPreview;
    private Guid transferPreviewContent;
    private OverlaySurface? workspaceReturnHint;
    private OverlaySurface? handPopOutHint;
    private OverlaySurface? transferExtractHint;
    private const float WorkspaceReturnWidth = 0.16f;
    private const float WorkspaceReturnHeight = 0.074666664f;
    private int stageGrabEdge;
    private double stageGrabScale;
    private Matrix4x4 stageGrabPose;
    private double stageEdgeSince;
    private double stageEdgeTick;
    private int stageEdgeDirection;
    private Guid? stageDragTarget;
    private double stageDragSince;
    private OverlaySurface? stageDragHighlight;
    private OverlaySurface? stageListSurface;
    private double nextStageUi;
    private Guid? stageDeleteWorkspace;
    private double stageBarUntil;
    private Guid? stageBarWorkspace;
    private const float StageBarMeters = 0.1975f;
    private HubWindow? stagePressWindow;
    private float stagePressY;
    private double stagePressOffset;
    private bool stagePanning;
    private const float StageClickSlop = 0.018f;
    private float stagePanOrigin;
    private Matrix4x4 stagePanPlane;
    private const double RecoveryPixelsPerMeter = 861.5384615384615;
    private float? stageShelfRenderedYaw;
    private OverlaySurface? startupSplash;
    private bool startupSplashShown;
    private bool startupSplashFinished;
    private const double StartupSplashReadyDelayMs = 160d;
    private const double StartupSplashDrawDurationMs = 960d;
    private const double StartupSplashHoldDurationMs = 940d;
    private const double StartupSplashFadeOutDurationMs = 360d;
    private const double StartupSplashFastDismissMs = 180d;
    /// <summary>
    /// Equals the draw, hold and fade-out durations added together (960 + 940 + 360 = 2260). The
    /// ready delay and the fast-dismiss time are not part of the sum.
    /// </summary>
    private const double StartupSplashTotalDurationMs = 2260d;
    private const int StartupSplashQuantizedSteps = 32;
    private const int StartupSplashCanvasWidth = 360;
    private const int StartupSplashCanvasHeight = 248;
    private const float StartupSplashPhysicalWidth = 0.28f;
    private BitmapSource? cursorPixels;
    private bool cursorWasSystem;
    private long noticeSurfaceSequence;
    private bool noticeBaseline;
    private double noticeLastTime;
    private const int NoticeWidth = 400;
    private const int NoticeHeight = 132;
    private long toolbarConfigurationRevision;
    private Guid? toolbarSettingsPanel;
    private Guid? toolbarSettingsDelete;
    private bool toolbarSettingsAdding;
    private long toolbarSettingsUiRevision;
    private int? toolbarPreviewEdge;
    private int? toolbarPreviewAlignment;
    private bool? toolbarPreviewVertical;
    private bool toolbarPreviewFree;
    private bool toolbarDragMoved;
    private Vector3? toolbarPreviewPosition;
    private Vector2 toolbarGrabPoint;
    private Vector2 toolbarDragStartPoint;
    private double toolbarPreviewAlong;
    private float toolbarDragPlaneZ;
    private Guid toolbarPlacementWorkspace;
    private long toolbarLayoutRevision;
    private bool toolbarShelfControlsVisible;
    private const double ToolbarMoveDuration = 180d;
    private WindowResizeState? windowResize;
    private double windowResizePaint;
    private Vector2 windowResizeInputOffset;
    private Matrix4x4 windowResizeDisplayPose;
    private const int WindowBarButtonSize = 32;
    private const int WindowBarPaddingX = 8;
    private const int WindowBarPaddingY = 6;
    private const int WindowBarButtonGap = 6;
    private const int WindowBarBodyGap = 8;
    private Guid activeToolbarWorkspace;
    private double windowToolbarUntil;
    private OverlaySurface? workspaceActions;
    private OverlaySurface? keyboardLauncher;
    private bool keyboardDocked;
    private bool keyboardWasDocked;
    private OverlaySurface? keyboardSnapBorder;
    private double keyboardSnapUntil;
    private double? keyboardMagnet;
    private Guid? keyboardSnapWindow;
    private bool keyboardSnapGroup;
    private bool launcherWasVertical;
    private OverlaySurface? barTooltip;
    private double barTooltipSince;
    private string? measuredActionName;
    private int measuredActionNameWidth;
    private bool barWasMoving;
    private double nextAccessories;
    private const int ChooserRowHeight = 46;
    private double presetHoldStarted;
    private double presetScrollAt;
    private bool presetChooserMotionPending;
    private bool addChooserMotionPending;
    private ThemeDefinition? presetChooserTheme;
    private ThemeDefinition? addChooserTheme;
    private ThemeDefinition? emptyWorkspaceTheme;
    private OverlaySurface? emptyWorkspace;
    private Guid idleWorkspace;
    private bool historyReady;
    private Guid? removeWorkspacePending;
    private byte[]? outlineUploadPixels;
    private bool projectionTarget;
    private bool projectionPreview;
    private System.Windows.Rect workspaceSelectAnchor;
    private System.Windows.Rect workspaceSelectPopup;
    private double workspaceSelectOffset;
    private ScrollRegion? workspacePopupRegion;
    private bool widgetScopeReady;
    private bool worldLevelSnapped;
    private const string WristDetailSizesSection = "feature.wrist-detail-sizes";
    private JsonElement wristDetailSizesSource;
    private ConfigurationSectionRead<Dictionary<string, double>>? wristDetailSizes;
    private const string WristOrderSection = "feature.wrist-page-order";
    private const string WristHiddenSection = "feature.wrist-page-hidden";
    private ActivityMonitor? wristSystem;
    private WristPage[]? wristPages;
    private bool notificationPermissionPending;
    private const int WristContentHeight = 88;
    private int wristDragAxis;
    private OverlaySurface? wristPressSurface;
    private HitRegion? wristPressedControl;
    private Vector2 wristPressPoint;
    private Vector2 wristLastPoint;
    private double wristScrollAt;
    private const string WristPanelsSection = "feature.wrist-panels";
    private int wristPanel;
    private int wristPressPanel;
    private JsonElement wristPanelCountSource;
    private const int WristDetailPopupGap = 8;
    private const int WristStripGap = 4;
    private const int WristDetailRowHeight = 36;
    private int wristBatteryPage;
    private const int WristBatteryPageSize = 4;
    private double nextWristBattery;
    private double nextWristPerformance;
    private double nextWristFps;
    private Task<PerformanceSample>? wristSampleTask;
    private PerformanceSample? wristPerformance;
    private double? wristFps;
    private double wristTelemetryMs;
    private double wristBatteryMs;
    private double wristFpsMs;
    private double wristScheduleMs;
    private bool widgetCreating;
    private bool widgetFunctionMenu;
    private (Guid, Task<Guid>)? builtinCreation;
    private StaRenderer? widgetRasterWorker;
    private RasterJob? widgetRasterJob;
    private Guid? clipboardFirstItem;
    private ClipboardMonitor? widgetClipboard;
    private bool widgetMenuOpen;
    private OverlaySurface? widgetMenu;
    private const int WidgetWidth = 560;
    private const int WidgetHeight = 390;
    private double windowDragScale;
    private double widgetMenuPaintAt;
    private double widgetMenuHoverUntil;
    private bool widgetMenuPaintedPressed;
    private string? widgetScrollKey;
    private double widgetScrollStartY;
    private double widgetScrollStartOffset;
    private double widgetScrollStarted;
    private double widgetThumbOffset;
    private bool widgetScrollPanning;
    private bool widgetScrollThumb;
    private HitRegion? widgetScrollButton;
    private object? widgetScrollDefinition;
    private int widgetScrollGeneration;
    private int widgetScrollClipboardRevision;

    /// <summary>
    /// Win32 call that returns the system's double-click interval in milliseconds.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint GetDoubleClickTime();

    /// <summary>
    /// Builds one capture request per distinct capture source behind the given windows, with a
    /// capture rate and a width sized to how large that source appears in the headset. Windows
    /// whose source cannot be found are dropped. Per-source resolution trackers are created on
    /// demand and discarded once their source is no longer requested.
    /// </summary>
    private FrameStreamHub.CaptureItem[] BuildCaptureRecords(
        IEnumerable<HubWindow> windows,
        double timestamp)
    {
        // The density is recomputed only while the head pose is valid, and at most once per 2000
        // ms. Between refreshes, and while tracking is lost, the cached values are reused.
        if (input?.HeadValid == true && timestamp >= captureProjectionAt)
        {
            captureProjectionAt = timestamp + 2000d;
            uint width = 0;
            uint height = 0;
            // Per-eye render target size in pixels as recommended by the runtime. It is the
            // numerator of both densities below.
            OpenVR.System.GetRecommendedRenderTargetSize(ref width, ref height);
            // Both densities are reset to zero so that the per-eye maximum below starts fresh on
            // each refresh.
            captureHorizontalDensity = captureVerticalDensity = 0;
            foreach (EVREye eye in new[] { EVREye.Eye_Left, EVREye.Eye_Right })
            {
                float left = 0;
                float right = 0;
                float top = 0;
                float bottom = 0;
                // GetProjectionRaw reports the eye frustum's edges as tangents, so right − left is
                // the horizontal tangent span. For example, a width of 2000 with left −1.2 and
                // right 1.0 gives a span of 2.2, about 909 pixels per tangent unit.
                OpenVR.System.GetProjectionRaw(
                    eye,
                    ref left,
                    ref right,
                    ref top,
                    ref bottom);
                // The span is clamped to at least 0.01, so a degenerate projection cannot divide
                // by zero. Math.Abs keeps the value positive whichever way the edges are ordered.
                captureHorizontalDensity = Math.Max(
                    captureHorizontalDensity,
                    width / Math.Max(0.01, Math.Abs(right - left)));
                captureVerticalDensity = Math.Max(
                    captureVerticalDensity,
                    height / Math.Max(0.01, Math.Abs(bottom - top)));
            }
        }

        // Several hub windows can show the same source, so windows are grouped by source Id and
        // each group yields a single capture record.
        List<FrameStreamHub.CaptureItem> targets = [];
        foreach (var group in windows
            .Select(window => (Window: window, Source: FindSourceForWindow(window)))
            .Where(item => item.Source is not null)
            .GroupBy(item => item.Source!.Id))
        {
            // Every member of the group maps to this same source. The first member's source is
            // used for its bounds, rate and Id.
            CaptureSource source = group.First().Source!;
            double requiredPixels = 0;
            foreach ((HubWindow member, _) in group)
            {
                // this.windows is the surface dictionary, distinct from the windows parameter
                // being grouped. If any member cannot be measured (no valid head pose, no density
                // yet, no surface, or a hidden surface), the requirement becomes infinity. The
                // loop stops there because no later member could exceed it.
                if (input?.HeadValid != true || captureHorizontalDensity <= 0
                    || !this.windows.TryGetValue(member.Id, out var surface) || !surface.Visible)
                {
                    requiredPixels = double.PositiveInfinity;
                    break;
                }

                // The most demanding member decides the group's requirement: the largest
                // distance-based scale among all members. It is computed from each surface's pose,
                // size and crop, the head position, both densities and the source's pixel bounds.
                requiredPixels = Math.Max(
                    requiredPixels,
                    WidthHysteresis.ComputeDistanceScale(
                        surface.Pose,
                        surface.Width,
                        surface.Height,
                        input.Head.Translation,
                        captureHorizontalDensity,
                        captureVerticalDensity,
                        surface.CaptureCropWidth,
                        surface.CaptureCropHeight,
                        source.Bounds.Width,
                        source.Bounds.Height));
            }

            // Trackers are kept across calls, and ComputeWidth receives the timestamp, so a
            // source's width computation can carry state from frame to frame.
            if (!captureResolutions.TryGetValue(source.Id, out var resolution))
            {
                captureResolutions[source.Id] = resolution = new();
            }

            // The record pairs the source with the rate from GetCaptureRate and the width the
            // tracker derives from the source width, the required pixels and the current time.
            targets.Add(new(source, GetCaptureRate(source), resolution.ComputeWidth(source.Bounds.Width, requiredPixels, timestamp)));
        }

        // Any tracker whose source was not requested on this call is removed. A source that
        // reappears later therefore starts with a new tracker. ToArray copies the keys first so
        // the dictionary is not modified while it is being enumerated.
        HashSet<string> retained = targets.Select(target => target.Source.Id).ToHashSet();
        foreach (string sourceId in captureResolutions.Keys.Where(id => !retained.Contains(id)).ToArray())
        {
            captureResolutions.Remove(sourceId);
        }

        return targets.ToArray();
    }

    /// <summary>
    /// Fits a window's surface to the part of its content that was actually rendered inside the
    /// scissor (clip) rectangle.
    /// </summary>
    private void UpdateCaptureLayout(
        HubWindow window,
        OverlaySurface surface,
        System.Windows.Rect scissor,
        System.Windows.Rect rendered,
        float depth)
    {
        // The aspect comes from the full scissor rectangle, not the rendered part. The crop below
        // then selects the rendered part within it.
        surface.SetContentAspect((float)(scissor.Width / scissor.Height));
        // Each edge of the rendered rectangle is expressed as a fraction of the scissor. For
        // example, a scissor spanning 0 to 1000 with the rendered area from 100 to 600 gives a
        // left of 0.1 and a right of 0.6.
        surface.SetCropBounds(
            (float)((rendered.Left - scissor.Left) / scissor.Width),
            (float)((rendered.Right - scissor.Left) / scissor.Width),
            (float)((rendered.Top - scissor.Top) / scissor.Height),
            (float)((rendered.Bottom - scissor.Top) / scissor.Height));
        // The pose is computed from the rendered rectangle. Width is that rectangle's width
        // converted by WorkspaceUnits, and depth is passed through unchanged.
        surface.SetPlacement(
            GetWindowPose(window, rendered),
            (float)rendered.Width / WorkspaceUnits,
            depth);
    }

    /// <summary>
    /// Total milliseconds spent inside CaptureFrame, summed only over calls that get past its
    /// early-return guard. Divide it by CaptureRetryCalls to get the average time per call.
    /// </summary>
    private double captureRetryMilliseconds;

    internal double CaptureRetryMilliseconds => captureRetryMilliseconds;

    /// <summary>
    /// Number of CaptureFrame calls that got past the guard, which is the divisor for
    /// CaptureRetryMilliseconds.
    /// </summary>
    private long captureRetryCalls;

    internal long CaptureRetryCalls => captureRetryCalls;

    /// <summary>
    /// Hands a consumed capture stream's texture to a window's surface, skipping stream objects and
    /// versions it has already submitted. submittedDesktop stores the last submitted stream per
    /// window together with a signed version. A negative version marks a provisional submission; a
    /// positive one marks a full submission.
    /// </summary>
    private void SubmitDesktopTexture(
        HubWindow window,
        OverlaySurface surface,
        FrameStreamHub.ConsumedStream result)
    {
        // Nothing is submitted while the stream is unavailable or still at version 0.
        if (!result.Available || result.Version == 0)
        {
            return;
        }

        // This is the provisional path, taken while the projection is not ready and the window is
        // not a content window, or while the frame is not yet fully ready.
        if ((!projection.Ready && !Active.ContentWindows.ContainsKey(window.Id)) || !result.FullReady)
        {
            // A provisional submission is stored with its version negated. A provisional result
            // for the same stream object and version is skipped, but a later full submission is
            // not. For example, version 5 shown provisionally is stored as −5; once the frame is
            // full-ready, −5 no longer matches 5, so the texture is set again and 5 is stored.
            if (submittedDesktop.TryGetValue(window.Id, out var previous)
                && ReferenceEquals(previous.Item1, result)
                && previous.Item2 == -result.Version)
            {
                return;
            }

            Vortice.Direct3D11.ID3D11Texture2D? pending = result.Texture;
            if (pending is not null)
            {
                surface.SetExternalTexture(pending);
                // The submission is recorded only when a texture was actually set. A null texture
                // therefore leaves the same version to be tried again on the next call.
                submittedDesktop[window.Id] = (result, -result.Version);
            }

            return;
        }

        // This is the full path. If the same stream object at the same positive version was
        // already submitted, there is nothing new to upload.
        if (submittedDesktop.TryGetValue(window.Id, out var submitted)
            && ReferenceEquals(submitted.Item1, result) && submitted.Item2 == result.Version)
        {
            return;
        }

        Vortice.Direct3D11.ID3D11Texture2D? texture = result.Texture;
        if (texture is not null)
        {
            surface.SetExternalTexture(texture);
        }

        // Unlike the provisional path, the version is recorded even when the texture was null, so
        // that version is not tried again on this path.
        submittedDesktop[window.Id] = (result, result.Version);
    }

    /// <summary>
    /// Per-frame entry point that pushes fresh capture textures onto every visible hub window in
    /// the active workspace and adds its own running time to the retry counters.
    /// </summary>
    public void CaptureFrame()
    {
        // Returns without any work or timing unless the session is connected, a capture hub
        // exists, the head pose is valid and at least one window surface is visible.
        if (!connected || gpuCapture is null || input is not { HeadValid: true } || !windows.Values.Any(window => window.Visible))
        {
            return;
        }

        double started = clock.Elapsed.TotalMilliseconds;
        // ApplyPublished runs before the hub's AcquiredFrames count is copied into CapturedFrames
        // and before any stream is upserted below.
        gpuCapture.ApplyPublished();
        CapturedFrames = gpuCapture.AcquiredFrames;
        // Layout-only windows are excluded, so they never receive a capture texture from this
        // loop.
        foreach (HubWindow window in Active.Windows.Where(window => !IsLayoutOnly(window)))
        {
            // A window is skipped for this call when it has no surface, its surface is hidden, it
            // has no visible area, or no source frame is found for it.
            if (!windows.TryGetValue(window.Id, out OverlaySurface? surface) || !surface.Visible
                || !HasVisibleArea(window) || FindSourceFrame(window) is not { } source)
            {
                continue;
            }
            // UpsertStream returns the consumed stream for this source frame. SubmitDesktopTexture
            // compares that object and its version against the window's last submission.
            SubmitDesktopTexture(window, surface, gpuCapture.UpsertStream(source));
        }
        // The counter and the elapsed time are both updated only on calls that passed the guard,
        // so their ratio gives the average cost of a working call.
        captureRetryCalls++;
        captureRetryMilliseconds += clock.Elapsed.TotalMilliseconds - started;
    }
}
