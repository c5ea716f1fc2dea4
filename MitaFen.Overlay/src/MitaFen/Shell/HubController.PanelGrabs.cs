using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : App.Host.IHeadsetSession, IDisposable
{
    /// <summary>
    /// The drag kind and surface key of the wrist panel.
    /// </summary>
    private static string WristKey => UiStrings.WristWindow();

    /// <summary>
    /// Widget views are keyed by this prefix and the definition id.
    /// </summary>
    private static string WidgetKeyPrefix => UiStrings.wD();

    /// <summary>
    /// One widget of an extension instance: the id is stable per instance and contribution, the
    /// name is the contribution's title in the current language.
    /// </summary>
    private WidgetDefinition BuildWidgetDefinition(ExtensionInstance extension, ExtensionLive live, WidgetContribution contribution) => new()
    {
        Id = ComputeWidgetInstanceId(extension.Id, contribution),
        Kind = ExtensionRoles.Widget,
        Name = live.Package.Text(contribution.TitleKey, ExtensionLanguage),
        ExtensionInstanceId = extension.Id,
        ExtensionViewId = contribution.Id,
    };

    /// <summary>
    /// A context of the active workspace for the contribution; without a contribution any context
    /// of the active workspace matches.
    /// </summary>
    private bool PackageContextMatch(ViewContext context, string? contribution) =>
        context.WorkspaceId == Active.Id && (contribution is null || context.ContributionId == contribution);

    /// <summary>
    /// Per-frame panel drag. A two-hand drag first checks its anchor hand, and a hand-mounted
    /// window moves through BeginHandMove. For other panels a lost hand or a cancel request cancels
    /// the drag, a spatial transfer that takes the frame (a pulled-out window, or a hand-off
    /// completed on release) ends it and releasing the grip commits it. Otherwise the scale stick
    /// applies; the toolbar and layout drags follow the ray, and the workspace, wrist or panel
    /// follows the stabilised hand's motion since the grab, pushed or pulled along the ray.
    /// </summary>
    private void UpdatePanelGrabs(bool cancel)
    {
        if (dragHand < 0 || !cancel && UpdateAnchorState()) return;
        var hand = hands[dragHand];
        if (!cancel && BeginHandMove(hand)) return;
        if (cancel || !hand.Valid)
        {
            FinishDrag();
            return;
        }
        if (UpdateSpatialTransfer(hand)) return;
        if (!hand.Grip)
        {
            EndDrag();
            return;
        }
        var filtered = FilterHandState(hand);
        AdvanceDragScale(clock.Elapsed.TotalMilliseconds);
        if (anchorHand >= 0) return;
        if (dragKind == UiStrings.WorkspaceActions()) UpdateToolbarDrag(filtered);
        else if (dragKind == UiStrings.LayoutDrag())
        {
            if (MatrixMath.TryHitTest(filtered.RayPose, groupPose, out var uv, out _))
                MoveLayoutPreview(uv.X * WorkspaceUnits - layoutGrabOffset.X, -uv.Y * WorkspaceUnits - layoutGrabOffset.Y);
        }
        else if (Matrix4x4.Invert(dragStart, out var inverseStart))
        {
            var pose = OffsetPoseByGrabDistance(dragOriginal * inverseStart * filtered.Pose, hand);
            if (dragKind == UiStrings.WorkspaceDrag()) groupPose = pose;
            else if (dragKind == UiStrings.WristWindow()) wristDragPose = pose;
            else SetPanelPose(dragKind, pose);
        }
        UpdateDockedPanelAngle();
    }

    /// <summary>
    /// Only the panel already in the foreground keeps it when one of its controls is pressed.
    /// </summary>
    private bool KeepsFocus(string key) => key == floatingForeground;

    /// <summary>
    /// Brings the panel to the foreground; null clears the foreground.
    /// </summary>
    private void FocusPanel(string? key) => SetFloatingForeground(key ?? Constants.None);

    /// <summary>
    /// A desktop press continues only while its window is still in the active workspace, as a
    /// workspace window or a content window.
    /// </summary>
    private bool RayTargetsPointerWindow(Guid? window) =>
        window is { } id && (Active.Windows.Any(item => item.Id == id) || Active.ContentWindows.ContainsKey(id));

    /// <summary>
    /// Copies one note page as a whole-note entry to the clipboard history.
    /// </summary>
    private void CopyNotePage(WidgetView view, WidgetNotePage page) => BeginCopy(view, new ClipboardEntry(Guid.NewGuid(), page.Text, null), true);

    /// <summary>
    /// Stores the built-in widget definitions in the shared widget store. The Bluetooth entry that
    /// BuildWidgetDefinitions adds, with the empty id, is not stored.
    /// </summary>
    private static void PublishBuiltinWidgets(WidgetDefinition[] definitions)
    {
        var configuration = WidgetConfigStore.Shared.Load();
        configuration.Definitions = [.. definitions.Where(definition => definition.Id != Guid.Empty)];
        WidgetConfigStore.Shared.Save(configuration);
    }

    /// <summary>
    /// Moves the stage window of the workspace out into a content window 8 cm in front of it, as
    /// the host's extract command does. Nothing happens once another workspace is active.
    /// </summary>
    private void ExtractStageWindow(Guid workspace)
    {
        if (Active.Id != workspace || GetStageWindow() is not { } window) return;
        var displayRect = GetWindowDisplayRect(window);
        var placement = new ContentWindowPlacement
        {
            Pose = ToPlacementPose(MatrixMath.Translate(GetWindowPose(window, displayRect), 0f, 0f, 0.08f)),
            Width = Math.Clamp(displayRect.Width / WorkspaceUnits, 0.08, 4d)
        };
        if (new ContentWindowTransaction(Active, window.Id).TryExtract(Active, placement, out var extracted)) ApplyWorkspace(extracted);
    }

    /// <summary>
    /// A widget-menu row for a content window: its window label, selected while open; choosing it
    /// opens or closes the window.
    /// </summary>
    private HudPainter.MenuItem CreatePanelLayout(KeyValuePair<string, ContentWindowState> entry) =>
        new(entry.Value.Content is { } window ? WindowLabel(window) : entry.Key, () => TrySetPanelOpen(entry.Key, !entry.Value.Open, out _), entry.Value.Open);

    /// <summary>
    /// Opens the settings select of this kind, anchored at its bounds moved down by the drawing
    /// offset, or closes it when it is already open. A layout drag and the keyboard close first.
    /// </summary>
    private void ApplyWorkspaceSelect(string kind, Rect bounds, double drawingOffset)
    {
        CancelLayoutDrag();
        ReleasePress(true);
        workspaceSelect = workspaceSelect == kind ? UiStrings.Bx() : kind;
        workspaceSelectAnchor = bounds;
        workspaceSelectAnchor.Offset(0d, drawingOffset);
        workspaceSelectOffset = 0d;
        nextUi = 0d;
    }

    /// <summary>
    /// The hand slot showing this binding lets it go: its outline hides and its visibility, hover
    /// and grace state start over, and the panel's toolbar hides.
    /// </summary>
    private void ReleaseHandPanel(HandPanelBinding binding)
    {
        foreach (var panel in handPanels.Where(panel => ReferenceEquals(panel.Binding, binding)))
        {
            panel.Binding = null!;
            panel.Outline?.SetVisible(false);
            panel.Visibility.Reset();
            panel.Shown = panel.BodyWasOver = panel.Interacting = panel.HiddenUntilViewExit = false;
            panel.PointerHideAt = 0;
        }
        if (ResolvePanel(binding.Target) is { } view) HideToolbar(view);
    }

    /// <summary>
    /// Points the window at another capture source, keeping its name and layout, as
    /// AddWindowFromSource fills a new window.
    /// </summary>
    private void AssignSource(HubWindow window, CaptureSource source)
    {
        captureFailures.Remove(window.SourceId);
        window.SourceKind = source.IsWindow ? CaptureKind.Application : CaptureKind.Monitor;
        window.SourceId = source.Id;
        window.SourceStableId = source.StableId;
        window.SourceApplicationPath = source.ApplicationPath;
        window.SourceWindowClass = source.WindowClass;
        window.SourceWindowTitle = source.Name;
        ForgetWindowRecovery(window.Id);
        nextCapture = 0;
    }

    /// <summary>
    /// Opens one learning window (help or dialog) in front of the head.
    /// </summary>
    private void OpenLearningWindow(string key)
    {
        if (surfaces(key) is { } view) ShowWindow(key, view, 0f);
    }

    /// <summary>
    /// Closes the help and dialog windows.
    /// </summary>
    private void CloseLearningWindows()
    {
        foreach (var key in LearningWindowKeys) CloseWindow(key);
    }

    private bool IsContentWindowKey(string key) => contentWindows.ContainsKey(key);

    /// <summary>
    /// Hidden panels are never offered as attach targets.
    /// </summary>
    private bool CanAttachVisible(KeyValuePair<string, DockPanelState> entry, string key) => entry.Value.Visible && panelDocks.CanAttach(key, entry.Key);

    /// <summary>
    /// The workspace windows are the first choice to place a panel beside; with none, or more than
    /// one, the workspace itself is used.
    /// </summary>
    private static bool IsPrimaryAnchor(KeyValuePair<string, DockPanelState> entry) => entry.Value.Visible && entry.Key.StartsWith(DockWindowPrefix, StringComparison.Ordinal);

    private static bool IsSecondaryAnchor(KeyValuePair<string, DockPanelState> entry) => entry.Value.Visible && entry.Key == DockWorkspace;

    /// <summary>
    /// Only panels whose far depth is below -0.05 and whose screen rectangle meets the view's are
    /// considered. The 0.001 margin keeps a panel sitting exactly one gap behind from counting as
    /// overlapping.
    /// </summary>
    private static bool IsNearOverlap(DockView other, DockView view) =>
        other.FarZ < -0.05f && other.Screen.IntersectsWith(view.Screen) && other.NearZ + FloatingPanelGap > view.FarZ + 0.001f;

    /// <summary>
    /// The grab frame: a 2-unit outline inset in a 600-wide canvas of the given height.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource RenderGrabFocus(int height)
    {
        var painter = new HudPainter(600, height, false, default(Point?), false, 1, null, null, UiStrings.Bx(), 0.0, null);
        painter.DrawFocusOutline(new Rect(2.0, 2.0, 596.0, height - 4), false, 1f, 2.0);
        return painter.RenderBitmap();
    }

    /// <summary>
    /// The wrist UI reaches 8 px below the last of its page strips.
    /// </summary>
    private int WristHeight(int panels) => WristStripTop(panels - 1) + WristStripHeight + 8;

    /// <summary>
    /// Binds the controller slot to the chosen action; without one the slot is left with no
    /// action.
    /// </summary>
    private void SolicitActionAssignment(int hand, ControllerButton button, ControllerGesture gesture, ControllerBinding? binding) =>
        SaveBinding(binding ?? new ControllerBinding(hand, button, gesture, string.Empty));

    /// <summary>
    /// Labels of the welcome panel's manual and leave buttons.
    /// </summary>
    private static string HelpPanelManual => LocalizationManager.Lookup(global::App.L.WelcomeStart2);

    private static string HelpPanelExit => LocalizationManager.Lookup(global::App.L.WelcomeLearn);
}
