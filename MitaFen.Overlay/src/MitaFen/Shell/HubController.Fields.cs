/*
 * Holds the hub controller's working state and its two-step start-up. Most of it is kept as
 * fields: timestamps, per-hand arrays, cached keys, hit regions, animators and pose followers. The
 * constructor needs no headset. It opens or creates the project, picks the active workspace and
 * seeds windows from screens for a fresh project. It then resets workspace gaps and copies
 * desktop-input and widget settings. Connect must be called afterwards for a non-practice
 * instance. It starts OpenVR as an overlay application, then builds the capture, input, keyboard
 * and wrist bridges, calling Dispose and rethrowing if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using Valve.VR;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell
{
internal sealed partial class HubController : IHeadsetSession, IDisposable
{
        /// <summary>
        /// Starts when the controller is constructed, not when Connect runs, so any time read from
        /// it counts from construction.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly WorkspaceGesture gesture = new() { EnableTemporaryLayout = false };
        /// <summary>
        /// The show delay (120) is set shorter than the hide delay (350).
        /// </summary>
        private readonly WristVisibility wristVisibility = new() { ShowDelayMs = 120, HideDelayMs = 350 };
        private readonly Dictionary<Guid, OverlaySurface> windows = [];
        private readonly Dictionary<string, double> captureFailures = [];
        private readonly Dictionary<string, WidthHysteresis> captureResolutions = [];
        private double captureProjectionAt = -1;
        private readonly Dictionary<Guid, RecoveryOwner> recoveryRasters = [];
        private List<HitRegion> wristHits = [];
        private List<HitRegion> sourceHits = [];
        private int sourceScrollHand = -1;
        /// <summary>
        /// Two entries, one for each element of the two-element hands array below, both starting at
        /// -1.
        /// </summary>
        private readonly double[] sourceStickTime = [-1, -1];
        private string sourceScrollContentKey = "";
        private Matrix4x4 sourceDragOffset = Matrix4x4.Identity;
        private string sourceRasterContentKey = "";
        private string sourcePublishedContentKey = "";
        private string lastSourcePaintKey = "";
        private readonly SourceFrame sourceFrame = new();
        private global::MitaFen.Core.ConfigurationRevision[] configurationRevisions = [];
        /// <summary>
        /// Built with both constructor arguments null.
        /// </summary>
        private readonly SnapshotRestorer configurationStorage = new(null, null);
        /// <summary>
        /// Starts as an already completed task, so checking or awaiting it before any backup has
        /// been started finishes at once.
        /// </summary>
        private Task configurationBackupTask = Task.CompletedTask;
        /// <summary>
        /// These two-slot arrays line up with the two entries of hands. Reference-type slots such
        /// as surfaceContacts start null.
        /// </summary>
        private readonly SurfaceContact[] surfaceContacts = new SurfaceContact[2];
        private readonly bool[] surfacePressed = new bool[2];
        private readonly bool?[] surfaceCapture = new bool?[2];
        private readonly ExtensionViewTarget[] surfaceFocusCandidates = new ExtensionViewTarget[2];
        private string surfaceTextValue = "";
        /// <summary>
        /// One tuple per Guid key, holding a content Guid and two longs as the element names give
        /// them.
        /// </summary>
        private readonly Dictionary<Guid, (Guid ContentRevision, long FocusRevision, long DesktopRevision)> surfacePainted = [];
        private readonly Dictionary<string, global::MitaFen.Extensions.ExtensionFormState> extensionForms = [];
        private readonly Dictionary<Task<ActionResult>, Action> extensionAcknowledgements = [];
        private readonly List<ExtensionCreation> extensionCreations = [];
        /// <summary>
        /// The only concurrent collection among these fields. Items can be enqueued from another
        /// thread without a lock, which the plain dictionaries and lists here do not allow.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<PendingViewRequest> extensionViewRequests = [];
        private readonly HashSet<string> extensionHiddenViews = [];
        /// <summary>
        /// An empty snapshot whose two leading revisions are 0. The constructor replaces it with
        /// the extension service's snapshot when one is passed and keeps it otherwise.
        /// </summary>
        private ExtensionSnapshot extensionSnapshot = new(0, 0, [], new ExtensionManagementSnapshot(0, [], []));
        /// <summary>
        /// These start at -1, which differs from the 0 revisions of the default snapshot above.
        /// </summary>
        private long synchronizedExtensionRevision = -1;
        private long synchronizedExtensionStructureRevision = -1;
        private long widgetExtensionRevision = -1;
        private readonly Dictionary<Guid, (Guid ContentRevision, long ListingRevision, long IconRevision, long FormRevision)> extensionPainted = [];
        private readonly List<(string Key, Guid Window, Guid Item, Task<ActionResult> Call)> extensionCalls = [];
        private Dictionary<string, global::System.Windows.Media.Imaging.BitmapSource> extensionIcons = [];
        private string extensionIconKey = "";
        private string desiredExtensionIconKey = "";
        private string extensionIconLoadKey = "";
        private string extensionLanguage = "";
        private readonly Dictionary<(Guid Item, Guid Window, string Kind), string> extensionSubpages = [];
        private readonly HashSet<(Guid Window, string Kind)> unselectedSingletonWristPages = [];
        private string vrSettingsExtension = "";
        private string vrSettingsPage = "";
        private string vrSettingsError = "";
        private readonly List<(Task<ActionResult> Action, global::MitaFen.Extensions.ExtensionFormState Form, Dictionary<string, System.Text.Json.JsonElement> Sent)> vrSettingsDetachedActions = [];
        /// <summary>
        /// Paired with hintRasterOrder, a queue of the same key type, so insertion order can be
        /// kept next to the lookup.
        /// </summary>
        private readonly Dictionary<HintKey, StaRenderer.RenderResult> hintRasters = [];
        private readonly Queue<HintKey> hintRasterOrder = new();
        private readonly Dictionary<OverlaySurface, HintKey> hintPublished = [];
        private string reducedClockKey = "";
        private float ringReveal = -1;
        private readonly global::MitaFen.Core.FadeMotion wristFade = new();
        private readonly ClockMotion clockMotion = new();
        private List<HitRegion> workspaceActionHits = [];
        private List<HitRegion> wristDateHits = [];
        private string wristDatePaintKey = "";
        private List<HitRegion> keyboardLauncherHits = [];
        private readonly ActivityTracker keyboardIdle = new();
        private readonly AutoKeyboard autoKeyboard = new();
        private int inputNoticeLanguage = -1;
        private readonly PoseFollower inputNoticeFollower = new();
        private readonly HeldStateTracker captureLatch = new();
        private readonly bool[] previousMiddle = [false, false];
        private uint mouseButton = 2;
        private readonly ModifierPress[] modifierPresses = new ModifierPress[2];
        private readonly List<ushort> nativeModifiers = [];
        private readonly HandLease pointer = new();
        private readonly bool[] waitForRelease = [true, true];
        private readonly global::App.Controls.PoseSmoother[] pointerStabilizers = [new(), new()];
        private List<HitRegion> keyboardHits = [];
        private readonly ValueAnimator keyboardMotion = new();
        private string cachedKeyboardState = "";
        private bool cachedKeyboardMotionComplete = true;
        private readonly HashSet<ushort> keyboardModifiers = [];
        private readonly Dictionary<ushort, ModifierLatch> keyboardModifierLatches = [];
        /// <summary>
        /// A field initializer, so the manifest check on the application directory runs once per
        /// controller, before the constructor body. Unlike most settings here it is not readonly
        /// and can be reassigned later.
        /// </summary>
        private bool vrTargetCompatibility = ManifestManager.IsCompatibilityEnabled(AppContext.BaseDirectory);
        private readonly PersistenceTracker checkpoint = new();
        private readonly PanelState settingsView = new() { LayoutWidth = 1000, LayoutHeight = 560 };
        private readonly PanelState keyboardView = new();
        private readonly PanelState sourceView = new() { LayoutWidth = 760, LayoutHeight = 550 };
        private string workspaceMenu = "";
        private List<HitRegion> settingsHits = [];
        /// <summary>
        /// Five localized names, folded from the start. Being a set, any two that localize to the
        /// same text count once.
        /// </summary>
        private readonly HashSet<string> foldedSettings = [
            Localization.UiStrings.TextComponent(), Localization.UiStrings.ButtonComponent(), Localization.UiStrings.BindingGroup(),
            Localization.UiStrings.PageComponent(), Localization.UiStrings.TextBoxComponent()
        ];
        private readonly Dictionary<int, double> componentScroll = [];
        private string settingsGroupFocus = "";
        private Rect presetListViewport = Rect.Empty;
        private Rect presetListTrack = Rect.Empty;
        /// <summary>
        /// Both entries default to 0, unlike the -1 starting values of the other per-hand time
        /// arrays.
        /// </summary>
        private readonly double[] lastComponentScrollTick = new double[2];
        /// <summary>
        /// Filled by a static helper because a field initializer cannot refer to instance members.
        /// </summary>
        private readonly global::MitaFen.Core.ControllerGestureRecognizer[,] bindingGestures = CreateGestureRecognizers();
        private readonly List<ControllerBinding> pendingControllerActions = [];
        private long bindingSeenRevision = -1;
        private long bindingStructure = -1;
        /// <summary>
        /// uint.MaxValue in both slots, a value set apart from ordinary indices.
        /// </summary>
        private readonly uint[] bindingDevices = [uint.MaxValue, uint.MaxValue];
        private long effectiveBindingRevision = -1;
        private int controllerBindingHandFilter = -1;
        private ControllerInputMapping[] inputActionRegistry = [];
        /// <summary>
        /// Every part starts at a value a real key is unlikely to match: -1, Guid.Empty and -1.
        /// </summary>
        private (long Service, Guid Window, int Mode) inputActionRegistryKey = (-1, Guid.Empty, -1);
        private List<HitRegion> toolHits = [];
        private int desktopHoverHand = -1;
        private readonly HelpView dialogView = new() { LayoutWidth = 480 };
        private int lastDesktopClickHand = -1;
        private string lastDesktopClickSource = "";
        private readonly PoseFollower hintPoseFollower = new();
        private string floatingForeground = "";
        private readonly Dictionary<Guid, PracticeDesktop> practiceDesktops = [];
        private readonly List<HitRegion> practiceActionHits = [];
        private string practiceActionsPaint = "";
        private string practiceHintPaint = "";
        private string practiceSecondaryHintPaint = "";
        private readonly bool[] practiceStepDone = new bool[5];
        private WorkspacePhase practiceLastPhase = WorkspacePhase.Hidden;
        private readonly bool[] distanceStickReady = new bool[2];
        private int distanceStickOwner = -1;
        private readonly global::Launcher.PoseSmoother grabPoseFilter = new();
        private readonly global::Launcher.PoseSmoother grabAimFilter = new();
        private readonly global::Launcher.PoseSmoother placementPoseFilter = new();
        private readonly HandPanel[] handPanels = [new(), new()];
        private readonly OverlaySurface[] handDots = new OverlaySurface[2];
        private readonly OverlaySurface[] handRays = new OverlaySurface[2];
        private float handPresentationScale = 1;
        private float handPresentationFromScale = 1;
        private string wristLayoutTarget = "";
        private List<HitRegion> handWristToolbarHits = [];
        private string handWristToolbarPainted = "";
        private Rect handWristTimeBounds = Rect.Empty;
        private readonly double[] learningStickTime = [-1, -1];
        private readonly HelpView helpView = new() { LayoutWidth = 800, LayoutHeight = 640 };
        private string helpTopic = Localization.UiStrings.KeyboardHelpTopic();
        private double helpReadySince = -1;
        /// <summary>
        /// The only field here that is not private. It is internal, so other code in the assembly
        /// can reach the dimmer directly.
        /// </summary>
        internal readonly DimOverlay screenDimmer = new();
        private readonly ValueAnimator interfaceMotion = new();
        private string lastSettingsView = "";
        private string lastSettingsNavigation = "";
        /// <summary>
        /// A start value far below zero, the earliest reading the stopwatch can give. The same
        /// holds for stageMotionAt, pageChanged, stageStickTime and workspaceSelectChanged.
        /// </summary>
        private double settingsNavigationChanged = -1000;
        private readonly Dictionary<Guid, global::System.Windows.Rect> stageMotionFrom = [];
        private double stageMotionAt = -1000;
        private string pendingKeyboardContext = "";
        private string publishedKeyboardContext = "";
        private int languageRevision = -1;
        private double layoutTargetBias = 24;
        private double layoutAlignDistance = 12;
        private double layoutMoveTolerance = 3;
        private readonly global::MitaFen.Core.PanelDockGraph panelDocks = new();
        private bool sourceDockVisible = true;
        private bool menuDockVisible = true;
        private string windowDragSnapshot = "";
        private string opacityTarget = "";
        private List<HitRegion> opacityHits = [];
        private string opacityPainted = "";
        private int placementStickOwner = -1;
        private int placementHands = -1;
        private readonly bool[] placementStickReady = new bool[2];
        private int customDragHand = -1;
        private readonly bool[] customArmed = new bool[2];
        private int keyboardReturnHand = -1;
        private string positionOutlineKey = "";
        private readonly Dictionary<Guid, (FrameStreamHub.ConsumedStream Stream, long Frame)> submittedDesktop = [];
        /// <summary>
        /// Both hands start with an identity pose and the same flag pattern. Index 0 and 1 match
        /// the other two-element arrays.
        /// </summary>
        private readonly ControllerState[] hands = [
            new(0, false, Matrix4x4.Identity, false, false, 0, false, false, 0, false, false, null, true, null, null, false, false, false),
            new(0, false, Matrix4x4.Identity, false, false, 0, false, false, 0, false, false, null, true, null, null, false, false, false)
        ];
        private readonly bool[] previousGrip = new bool[2];
        private readonly bool[] previousTrigger = new bool[2];
        private readonly bool[] previousSecondary = new bool[2];
        private readonly bool[] previousRightClick = new bool[2];
        private Matrix4x4 normalGroupPose = Matrix4x4.Identity;
        private Matrix4x4 previewBasis = Matrix4x4.Identity;
        private int dragHand = -1;
        private int mouseHand = -1;
        private string dragKind = "";
        private string outlineTextureKey = "";


        /// <summary>Latest programmatic headset refresh rate in hertz.</summary>
        public double HeadsetHz { get; private set; } = 60;
        /// <summary>
        /// Replaced in the constructor by the project that ProjectOpener returns.
        /// </summary>
        public global::MitaFen.Core.HubProject Project { get; private set; } = new();
        /// <summary>
        /// Stays empty for a practice controller, because the constructor skips screen enumeration
        /// there.
        /// </summary>
        public List<CaptureSource> Sources { get; private set; } = [];
        public string Status { get; private set; } = Localization.UiStrings.HubLoading();
        /// <summary>
        /// Volatile, so a thread reading the stage sees the latest reference written without taking
        /// a lock.
        /// </summary>
        private volatile string diagnosticStage = Localization.UiStrings.DiagnosticOverlayWaiting();
        /// <summary>
        /// Keys compare ordinally: case-sensitive and independent of culture.
        /// </summary>
        private readonly Dictionary<string, CaptureSource> dragCoordinateSources = new(StringComparer.Ordinal);
        private double lastTargetRejectionAt = -10000;
        private readonly Dictionary<Guid, global::System.Windows.Rect> layoutCards = [];
        /// <summary>
        /// WPF Rect takes x, y, width and height, so this area spans x 56 to 480 and y 236 to 424.
        /// </summary>
        private global::System.Windows.Rect layoutArea = new(56, 236, 424, 188);
        private double layoutMapScale = 1;
        private int layoutDragHand = -1;
        private global::System.Windows.Rect settingsContentViewport = Rect.Empty;
        private global::System.Windows.Rect settingsMainTrack = Rect.Empty;
        /// <summary>
        /// Eight page indices, all starting at the first page.
        /// </summary>
        private readonly int[] settingsPageIndex = [0, 0, 0, 0, 0, 0, 0, 0];
        private bool settingsRootNavigation = true;
        private string lastSettingsPaintKey = "";
        private string settingsPaintReason = "";
        private double pageChanged = -1000;
        private string sourcePicker = "";
        private string notice = "";
        private string hoverKind = "";
        private string settingsRasterKey = "";
        private string settingsRasterContext = "";
        private int settingsPanHand = -1;
        private string settingsPanContentKey = "";
        private List<ListRow> settingsReorderRegions = [];
        private int settingsReorderHand = -1;
        private string settingsReorderKey = "";
        private string settingsReorderItemId = "";
        private readonly int[] handSummonMode = [0, 0];
        private bool twoHandSummonEnabled = true;
        /// <summary>
        /// (0, 0, -1). In OpenVR's right-handed tracking space, -Z points forward from a pose.
        /// </summary>
        private System.Numerics.Vector3 previewDepthAxis = -Vector3.UnitZ;
        private int anchorHand = -1;
        private readonly bool[] scaleStickReady = new bool[2];
        private int scaleStickOwner = -1;
        private double workspaceDragScale = 1;
        private double wristDragScale = 1;
        private long transferFrameVersion = -1;
        private readonly OverlaySurface[] transferHints = new OverlaySurface[2];
        private readonly string[] transferHintPaint = ["", ""];
        private string workspaceReturnPaint = "";
        private string transferExtractPaint = "";
        private readonly OverlaySurface[] stageScrollHints = new OverlaySurface[2];
        private readonly int[] stageScrollHintState = [-1, -1];
        private readonly Dictionary<Guid, double> stageOffsets = [];
        private readonly Dictionary<Guid, OverlaySurface> stageTitles = [];
        private readonly Dictionary<Guid, string> stageTitlePaint = [];
        private List<HitRegion> stageListHits = [];
        private double stageStickTime = -1000;
        private double stageScrollTime = -1;
        private readonly Dictionary<Guid, double> stageScrollTargets = [];
        private readonly Dictionary<Guid, double> stageSettingsOffsets = [];
        private readonly Dictionary<Guid, List<HitRegion>> missingSourceHits = [];
        private readonly Dictionary<Guid, OverlaySurface> stageShadows = [];
        private readonly PoseFollower startupSplashFollower = new();
        private double startupSplashReadySince = -1;
        private double startupSplashStartedAt = -1;
        private double startupSplashDismissAt = -1;
        private int startupSplashStep = -1;
        private int startupSplashLanguage = -1;
        private readonly CursorCapture systemCursor = new();
        private int wristPressHand = -1;
        private BatteryReading[] wristBatteries = [];
        private readonly WristSampler wristSampler = new();
        private readonly FpsSampler wristFpsSampler = new();
        /// <summary>
        /// Negative infinity, so the current time minus this value is positive infinity and beats
        /// any finite interval.
        /// </summary>
        private double wristFpsTime = double.NegativeInfinity;
        private readonly Dictionary<string, WidgetView> widgetViews = [];
        private global::MitaFen.Core.WidgetConfiguration widgetConfig = new();
        private int widgetRevision = -1;
        private int clipboardRevision = -1;
        private List<HitRegion> widgetMenuHits = [];
        private bool widgetMenuDirty = true;
        /// <summary>
        /// Starts open and visible, unlike a fresh PanelState such as keyboardView.
        /// </summary>
        private readonly WidgetView widgetMenuView = new() { Definition = new() { Kind = Localization.UiStrings.WidgetMenu() }, Open = true, Visible = true };
        /// <summary>
        /// (-1, -1) lies outside any non-negative coordinate, so the first real hover position
        /// always differs from it.
        /// </summary>
        private Vector2 widgetMenuPaintedHover = new(-1, -1);
        private int widgetScrollHand = -1;
        private readonly double[] widgetStickTime = [-1, -1];
        private readonly Dictionary<OverlaySurface, NoticeAnimation> noticeAnimations = [];
        private readonly Queue<SystemNotification> pendingNotices = [];
        private readonly List<ExpiringItem> visibleNotices = [];
        private readonly Dictionary<uint, SystemNotification> seenNotices = [];
        private readonly PoseFollower noticeFollower = new();
        private long noticeRevision = -1;
        private string toolbarSettingsOwner = Localization.UiStrings.DefaultToolbarOwner();
        private string toolbarSettingsSlot = "";
        private readonly Dictionary<string, ToolbarPlacement> toolbarPlacements = [];
        private Dictionary<string, MitaFen.Core.DockPanelState> toolbarPlacementNodes = [];
        private PanelLayoutShape[] toolbarLayoutShapes = [];
        private readonly Dictionary<string, ContentWindowState> contentWindows = [];
        private readonly PanelState handWorkspaceView = new() { Open = true, Visible = true };
        private string windowSizeFeedbackKey = "";
        private readonly FrequencySnapper sizeMagnet = new();
        private string activeWindowToolbar = "";
        private readonly ActivityTimer bottomBar = new();
        private int lastBarState = -1;
        private readonly ToolbarState workspaceToolbar = new();
        private List<HitRegion> emptyWorkspaceHits = [];
        private int emptyWorkspaceLanguage = -1;
        private readonly FadeState idle = new();
        /// <summary>
        /// Undo and redo each keep a separate list of strings per Guid key.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> layoutUndo = [];
        private readonly Dictionary<Guid, List<string>> layoutRedo = [];
        private readonly HashSet<Guid> keepVisible = [];
        private readonly Dictionary<string, global::System.Windows.Media.Imaging.BitmapSource> outlineImages = [];
        private readonly Queue<string> outlineImageOrder = new();
        private readonly global::MitaFen.Core.ProjectionMotion projection = new();
        private global::System.Numerics.Matrix4x4 projectionSource = Matrix4x4.Identity;
        private string workspaceSelectValue = "";
        private string workspaceSelectClosing = "";
        private double workspaceSelectChanged = -1000;
        private double lastWorldSnapPulse = double.NegativeInfinity;
        private string barTooltipText = "";
        private string barTooltipTarget = "";
        private readonly PoseFollower tooltipPoseFollower = new();
        private string wristRegistrySelection = "";
        private MediaState wristSystemState = MediaState.Empty;
        private int wristPageIndex = -1;
        private string notificationPermissionMessage = "";
        /// <summary>
        /// Three panels are allocated, but the starting count is 1.
        /// </summary>
        private readonly WristPanel[] wristPanels = [new(), new(), new()];
        private int wristPanelCountValue = 1;
        private double wristSeekPreview = -1;
        private string lastBarPaint = "";
        /// <summary>
        /// Both choosers get a fixed 108 height and differ only in width: 220 against 200.
        /// </summary>
        private readonly WidgetView presetChooser = new() { Definition = new() { Kind = Localization.UiStrings.PresetChooser() }, LayoutWidth = 220, LayoutHeight = 108 };
        private readonly WidgetView addChooser = new() { Definition = new() { Kind = Localization.UiStrings.AddChooser() }, LayoutWidth = 200, LayoutHeight = 108 };
        private int presetHoldHand = -1;
        private int addHoldHand = -1;
        private string presetChooserState = "";
        private string addChooserState = "";

        #region Lifecycle

        /// <summary>
        /// Construction does no OpenVR work. Practice mode is fixed first because later steps
        /// branch on it. It chooses the surface group, drops the frame logger, swaps the input sink
        /// for a no-op and skips screen enumeration.
        /// </summary>
        public HubController(Action<string> log, bool load = true, string? configPath = null, Action<uint>? inputSink = null, ThemeDefinition? themeDefinition = null, SnapshotWriter? persistence = null, ExtensionService? extensions = null, bool practice = false)
        {
            isPractice = practice;
            surfaceGroup = new(practice);
            liveTrace = practice ? null : FrameLogger.CreateFromEnvironment();
            this.extensions = extensions!;
            extensionSnapshot = extensions?.Snapshot ?? extensionSnapshot;
            this.persistence = persistence;
            // Saving is allowed when the project is loaded or when an explicit path is given, even
            // with load false.
            canSave = load || configPath is not null;
            baseTheme = themeDefinition ?? ThemeDefinition.Default;
            // The theme is validated before anything reads it, so an invalid definition stops
            // construction here.
            baseTheme.Validate();
            // In practice mode every input code goes to an empty lambda, so desktopInput forwards
            // nothing.
            Action<uint>? sink = practice ? V => { } : inputSink;
            desktopInput = new(sink);
            HdrToneMapper.Prewarm();
            this.log = log;
            persist = load;
            // Without a path, the project file name is placed under Roots.Root.
            config = configPath ?? Path.Combine(Roots.Root, Localization.UiStrings.ProjectFile());
            Sources = practice ? [] : ScreenCapturer2.GetScreens();
            // The latest persisted snapshot, if any, and ShowNotice are passed to the opener. Its
            // result supplies the project, the saved snapshot and whether an existing state was
            // restored.
            LoadResult load0 = ProjectOpener.OpenProject(config, load, persistence?.Latest, log, ShowNotice);
            Project = load0.Project;
            savedSnapshot = load0.SavedSnapshot;
            bool restored = load0.Restored;
            // FindIndex returns -1 when no workspace matches. Math.Max turns that into 0, so index
            // 0 is used. One match at position 2 gives 2.
            spaceIndex = Math.Max(0,Project.Workspaces.FindIndex(IsActiveWorkspace));
            // Only for a fresh project: at most two screens (displays, not windows) become
            // windows, in the order the capturer returned them.
            if (!restored) foreach (CaptureSource desktop in Sources.Where(desktop => !desktop.IsWindow).Take(2)) AddWindowFromSource(desktop);
            // Every loaded workspace has its gap forced to 0 and is reflowed, so stored gap values
            // never survive loading.
            foreach(global::MitaFen.Core.Workspace item in Project.Workspaces){item.Gap = 0;item.Reflow();}
            // Desktop input copies the project's enabled and touch-mode settings after loading,
            // overriding the sink's defaults.
            desktopInput.Enabled = Project.DesktopInputEnabled;
            desktopInput.TouchMode = Project.DesktopTouchMode;
            selected = null;
            // Set only after the project is loaded and any starting windows are added.
            historyReady = true;
            RestoreWidgetScope(false);
            SyncWidgetState();
        }

        /// <summary>Initializes OpenVR, overlay session, and Windows capture/input bridges.</summary>
        public void Connect()
        {
            // Practice instances are rejected before the scope is entered or any state changes.
            if (isPractice) throw new InvalidOperationException(Localization.UiStrings.PracticeOpenVRLifecycle());
            using (surfaceGroup.EnterScope())
            {
                // Checked inside the scope, so a second call returns without initializing OpenVR
                // again.
                if (connected) return;
                EVRInitError error = EVRInitError.None;
                OpenVR.Init(ref error, EVRApplicationType.VRApplication_Overlay);
                // On failure OpenVR is shut down and the init error is put in the message.
                // connected is still false at this point, so a later call can try again.
                if (error != EVRInitError.None) { OpenVR.Shutdown(); throw new InvalidOperationException($"{Localization.UiStrings.OpenVRInitializationFailed()}{error}{Localization.UiStrings.ConfirmationPeriod()}"); }
            // Set before the try, so every later failure goes through Dispose and the exception is
            // rethrown.
            connected = true;
            try
            {
                // Created inactive, then passed to both desktop input and the frame hub so they
                // share the same instance.
                uacDesktop = new() { Active = false };
                // The logon runtime serves the service's pipe once its task runs, which only an
                // elevated overlay with the runtime enabled may start. A task that can't be run
                // leaves the secure desktop unserved, not the session unconnected.
                if (ElevationHelper.IsAdministrator && StartupManager.Enabled)
                    try { StartupManager.ExecuteTaskCommand(Process.GetCurrentProcess().SessionId, Localization.UiStrings.SingleInstanceMutexName()); }
                    catch (Exception failure) { log(failure.ToString()); }
                desktopInput.Uac = uacDesktop;
                gpuCapture = new FrameStreamHub(null, uacDesktop);
                // Desktop input looks up the secure-desktop frame epoch through this method, wired
                // only after gpuCapture exists.
                desktopInput.UacFrameEpoch = FindStreamSecureEpoch;
                // The headset's connection state is read once here and pushed into the capture
                // hub.
                headConnected = OpenVR.System.IsTrackedDeviceConnected(OpenVR.k_unTrackedDeviceIndex_Hmd); gpuCapture.SetVrConnected(headConnected);
                ApplySteamVrStartup();
                input = new(log);
                keyboard = new(Localization.UiStrings.KeyboardWindow(), FloatingPanelOrder);
                wristSystem = new();
                wristSystem.SetOptions(Project.WristMediaEnabled, Project.SystemNotificationsEnabled, false);
                wristFpsSampler.Reset();
                // Runs after the keyboard, wrist system and input bridge exist.
                InitializePanels();
                // Status becomes Ready only when every step above has succeeded. The catch below
                // disposes and rethrows with the original stack.
                SetStatus(Localization.UiStrings.Ready());
            }
            catch { Dispose(); throw; }
            }
        }
        #endregion Lifecycle
}
}
