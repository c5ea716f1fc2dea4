namespace MitaFen.Shell;

using System.Linq;
using System.Threading.Tasks;
using Launcher;
using MitaFen.Core;
using App.Controls;

internal sealed partial class HubController : App.Host.IHeadsetSession, IDisposable
{
  /// <summary>
  /// Once is the zero value, so a default ModifierLatch is Once.
  /// </summary>
  private enum ModifierLatch
  {
    Once = 0,
    Locked = 1
  }

  /// <summary>
  /// The kind the keyboard panel's hits, hover and docks are recorded under.
  /// </summary>
  static string LocalDesktopKind => Localization.UiStrings.KeyboardWindow();

  /// <summary>
  /// Looks the key up in the current language; a key the language lacks gives the fallback when
  /// one is passed, else the key itself.
  /// </summary>
  static string Tr(string key, string? fallback = null)
  {
    var text = LocalizationManager.Lookup(key);
    return fallback is not null && text == key ? fallback : text;
  }

  /// <summary>
  /// Left and right Shift (160, 161), Ctrl (162, 163) and Alt (164, 165) map to 16, 17 and 18;
  /// any other key is returned as it is.
  /// </summary>
  static ushort ModifierSideIndependent(ushort key) => key is >= 160 and <= 165 ? (ushort)(16 + (key - 160) / 2) : key;

  /// <summary>
  /// A locked modifier is released; otherwise the modifier is locked until toggled again.
  /// </summary>
  void ToggleModifierLock(ushort key)
  {
    if (!KeyboardInputEnabled) return;
    if (IsModifierLatched(key)) keyboardModifierLatches.Remove(key);
    else keyboardModifierLatches[key] = ModifierLatch.Locked;
    lastModifierTap = null;
    SyncKeyboardModifiers();
  }

  /// <summary>
  /// A value set here for a provider slot replaces the provider's: a provider selected for the
  /// slot is deselected, so the slot falls back to the configured value.
  /// </summary>
  void NotifyProviderSlotChanged(string slot)
  {
    if (extensions is null || !extensionSnapshot.Providers.Any(provider => provider.Slot == slot && provider.Selected)) return;
    extensions.SelectProviderAsync(slot, null).ContinueWith(failed => log(failed.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
    nextUi = 0;
  }

  /// <summary>
  /// RenderToBitmap draws at scale 1, one pixel per device-independent unit.
  /// </summary>
  const double VisualPixelsPerDip = 1;

  /// <summary>
  /// A preview travels toward the split and stops there; otherwise the projection opens toward a
  /// renderable workspace and closes from one that is not. Reduced motion jumps to the end.
  /// </summary>
  void UpdateProjection(double now, bool renderable, bool preview)
  {
    if (preview)
    {
      projection.AdvancePreview(now);
      if (ReducedMotion) projection.BeginReveal();
    }
    else if (ReducedMotion)
    {
      if (renderable) projection.Complete();
      else projection.Reset();
    }
    else projection.Advance(now, renderable);
    // A change of target or preview state repaints the UI on this frame.
    if (renderable != projectionTarget || preview != projectionPreview) nextUi = 0;
    projectionTarget = renderable;
    projectionPreview = preview;
  }

  /// <summary>
  /// A panel's size, visibility, dock and hand mount as compared between frames.
  /// </summary>
  private sealed partial record PanelLayoutShape(string Key, float Width, float Height, bool Visible, PanelDock? Dock, object? Mount)
  {
    private readonly object? mount = Mount;
  }

  private sealed partial class DelegateCache
  {
    public static Func<MitaFen.ExtensionContracts.KeyboardKeyDefinition, double>? UnitWidthSelector;

    internal double HitHeight(HitRegion region) => region.Bounds.Height;

    internal double HitWidth(HitRegion region) => region.Bounds.Width;

    internal bool IsNotWaiting(bool waiting) => !waiting;

    internal bool IsOverflowHit(HitRegion region) => region.Label.StartsWith(Localization.UiStrings.aya(), StringComparison.Ordinal);

    internal bool IsFailure(string check) => check.StartsWith(Localization.UiStrings.FailPrefix(), StringComparison.Ordinal);
  }

  /// <summary>
  /// A docked panel shows only while its chain ends at a root: a cycle never does, and a window
  /// root needs that window in the active workspace.
  /// </summary>
  bool IsPanelShown(string key)
  {
    if (GetDockParent(key) is null) return false;
    var root = GetDockRoot(key);
    if (GetDockParent(root) is not null) return false;
    return !root.StartsWith(Localization.UiStrings.WindowKeyPrefix(), StringComparison.Ordinal) ||
      Active.Windows.Any(window => Localization.UiStrings.WindowKeyPrefix() + window.Id == root);
  }

  sealed partial class RenderContext
  {
    /// <summary>
    /// A node with an action is enabled while that action may be invoked for the node's own
    /// instance, or else the context's.
    /// </summary>
    internal bool MatchesNodeAction(MitaFen.ExtensionContracts.UiNode node) =>
      node.ActionId is null || Settings8.CanInvokeAction(live, node.ActionId, node.InstanceId ?? context.InstanceId);
  }

  /// <summary>
  /// An extension that is not ready is described by its error when it has one, else by its state.
  /// </summary>
  static string DescribeExtensionState(MitaFen.Extensions.ExtensionLive live) =>
    string.IsNullOrEmpty(live.Error) ? live.State : live.Error;

  /// <summary>
  /// Drops the source list's scroll capture: the pressed row, the pan and the thumb drag.
  /// </summary>
  void ResetScrollCapture()
  {
    sourceScrollButton = null;
    sourcePanning = false;
    sourceScrollThumb = false;
  }

  /// <summary>
  /// The hand tools follow the panel that carries the wrist target; with none, the wrist stays
  /// collapsed, the hand toolbar fades out and the watch is shown instead. True only while the
  /// wrist panel is shown expanded, or the watch is shown.
  /// </summary>
  bool UpdateHandToolPlacement(double now, bool preview)
  {
    var key = HandWristTarget;
    if (key != Localization.UiStrings.Bx()) return UpdateWristOverlay(now, preview, key);
    SetWristExpanded(false);
    handWristToolbar?.UpdateFade(false, now, ReducedMotion, false);
    return UpdateWatch(now, preview);
  }

  /// <summary>
  /// The watch worn on the wrist hand when no panel carries the wrist: shown while it faces the
  /// viewer within the wrist view angle, as hand panels are. True while it is shown.
  /// </summary>
  bool UpdateWatch(double now, bool preview)
  {
    var pose = GetCurrentWristPose();
    var scale = (float)WristLayoutScale;
    var offset = (input?.Head.Translation ?? new System.Numerics.Vector3(0, 0, 1)) - pose.Translation;
    var facing = offset.Length() > 0.1f && System.Numerics.Vector3.Dot(offset / offset.Length(), System.Numerics.Vector3.TransformNormal(System.Numerics.Vector3.UnitZ, pose)) > (wristVisibility.Visible ? 0.05f : 0.25f);
    var inView = input == null || MatrixMath.IsInView(input.Head, pose, WristProjectionPanelWidth * scale, WristProjectionPanelWidth * scale, CustomizationPolicy.WristViewAngle(Project.WristVisibilityLevel, wristVisibility.Visible));
    var shown = wristVisibility.Update(now, true, facing, inView, hands[Project.Wrist.RightHand ? 1 : 0].Valid && (input?.HeadValid ?? true), preview);
    // As on the wrist panel, the clock advances each frame and restarts its motion when shown again,
    // and media and notifications follow while it is shown.
    clockMotion.Update(DateTime.Now, now, shown && !wasWristShown, Project.Clock12Hour, ReducedMotion);
    wasWristShown = shown;
    WristMedia(shown);
    if (shown) { UpdateTelemetry(now); RepaintWrist(now); }
    var (ring, lower, texts) = ComputeWristPanelMatrices(pose, scale, 0, WristProjectionPanelWidth * scale);
    var width = WristProjectionPanelWidth * scale * 104f / 320f;
    foreach (var (surface, placement) in new[] { (wristRing, ring), (wristTime, ring), (wristRingLower, lower), (wristDate, lower) })
    {
      surface.SetPlacement(placement, width, (float)Project.Wrist.Opacity);
      surface.UpdateFade(shown && !FlatWristPresentation, now, ReducedMotion, false);
    }
    wrist.SetPlacement(FlatWristPresentation ? pose : texts, WristProjectionPanelWidth * scale, (float)Project.Wrist.Opacity);
    wrist.UpdateFade(shown, now, ReducedMotion, false);
    wrist.Interactive &= shown && dragHand < 0;
    return shown;
  }
}
