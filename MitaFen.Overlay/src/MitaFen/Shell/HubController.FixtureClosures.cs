/*
 * Holds small private helper classes nested in HubController, each carrying a few fields that a
 * caller fills in and exposing methods used as LINQ predicates (Any, Single, SingleOrDefault,
 * FirstOrDefault), as callbacks for toolbar items and painters, or as steps of a check run that
 * writes pass or fail lines and PNG snapshots. None of the classes has a constructor, so every
 * field must be assigned before a method is called, and most methods dereference their fields
 * without null checks. Several holders point at another holder (ExtensionPredicates at
 * ExtensionScope, DefinitionContext at BindingContext, ChordContext and AssignmentCommit at
 * ControllerGestureHandler, BindingGestureContext through BindingHandContext to BindingLoop), so
 * the referenced one must be populated first. Some cache a delegate in a Func field on first use
 * and reuse it afterwards.
 */
using ActionItem = App.Controls.ActionItem;
using CaptureSource = App.CaptureSource;
using ControllerInputMapping = Launcher.ControllerInputMapping;
using ControllerState = App.Controls.ControllerState;
using HitRegion = App.Controls.HitRegion;
using HudPainter = App.HudPainter;
using IHeadsetSession = App.Host.IHeadsetSession;
using OverlaySurface = App.Controls.OverlaySurface;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, System.IDisposable
{
    private sealed partial class DockLinkPair
    {
        public MitaFen.Core.DockPanelState parent;

        public MitaFen.Core.PanelDock link;

        /// <summary>
        /// Poses the child against parent through PanelDockGraph.Pose, passing size.X as width,
        /// size.Y as height and 0f as the last argument, then wraps that pose in a new
        /// DockPanelState with the same width and height and the fixed values true, 1f, true.
        /// </summary>
        internal MitaFen.Core.DockPanelState CreateDockState(System.Numerics.Vector2 size) =>
            new MitaFen.Core.DockPanelState(MitaFen.Core.PanelDockGraph.Pose(parent, size.X, size.Y, link, 0f), size.X, size.Y, true, 1f, true);
    }

    /// <summary>
    /// Does the same computation as DockLinkPair.CreateDockState, using its own parent and link
    /// fields.
    /// </summary>
    private sealed class DockPoseFactory
    {
        public MitaFen.Core.DockPanelState parent;

        public MitaFen.Core.PanelDock link;

        internal MitaFen.Core.DockPanelState CreateDockState(System.Numerics.Vector2 size) => new MitaFen.Core.DockPanelState(MitaFen.Core.PanelDockGraph.Pose(this.parent, size.X, size.Y, this.link, 0f), size.X, size.Y, true, 1f, true);
    }

    private sealed class InputEventRecorder
    {
        /// <summary>
        /// Must be assigned before Record is first called; calls are appended in call order and
        /// repeated pairs are kept.
        /// </summary>
        public System.Collections.Generic.List<System.ValueTuple<ushort, bool>> events;

        internal void Record(ushort key, bool down) => this.events.Add(new System.ValueTuple<ushort, bool>(key, down));
    }

    private sealed class PoseBounds
    {
        /// <summary>
        /// Used only by SurfaceOf, to look surfaces up in the host's widgetViews by key.
        /// </summary>
        public HubController Host;

        /// <summary>
        /// ToLocalPose multiplies each surface pose by this matrix.
        /// </summary>
        public System.Numerics.Matrix4x4 inverse;

        /// <summary>
        /// Read by the edge methods at the index the caller passes, so poses[index] has to belong
        /// to the surface passed with it.
        /// </summary>
        public System.Numerics.Matrix4x4[] poses;

        internal OverlaySurface SurfaceOf(string key) => this.Host.widgetViews[key].Surface;

        /// <summary>
        /// The surface pose is the left operand, so with System.Numerics row-vector matrices the
        /// surface pose is applied first and inverse second.
        /// </summary>
        internal System.Numerics.Matrix4x4 ToLocalPose(OverlaySurface surface) => surface.Pose * this.inverse;

        /// <summary>
        /// Takes the x translation (M41) of the stored pose and subtracts half the surface width,
        /// converted to float; for M41 = 1.0 and Width = 0.4 the left edge is 0.8 and RightEdge
        /// gives 1.2.
        /// </summary>
        internal float LeftEdge(OverlaySurface surface, int index) => this.poses[index].M41 - ((float)surface.Width / 2f);

        internal float RightEdge(OverlaySurface surface, int index) => this.poses[index].M41 + ((float)surface.Width / 2f);

        /// <summary>
        /// Same as the horizontal edges but uses the y translation (M42) and Height, so TopEdge is
        /// the smaller y value and BottomEdge the larger.
        /// </summary>
        internal float TopEdge(OverlaySurface surface, int index) => this.poses[index].M42 - ((float)surface.Height / 2f);

        internal float BottomEdge(OverlaySurface surface, int index) => this.poses[index].M42 + ((float)surface.Height / 2f);
    }

    private sealed class LastPageMatcher
    {
        public MitaFen.Core.WidgetNotePage last;

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so only a label exactly equal to the
        /// stored page's Title matches.
        /// </summary>
        internal bool MatchesLastPage(HitRegion hit) => hit.Label == this.last.Title;
    }

    private sealed class PersistenceFixture
    {
        public HubController restored;

        public MitaFen.Core.WidgetDefinition closed;

        public MitaFen.Core.HubProject original;

        public MitaFen.Core.WidgetDefinition root;

        /// <summary>
        /// Expects every restored view to be open except the one for the definition stored in
        /// closed; the test is reference equality, so a separate but equal definition still counts
        /// as not closed and must be open.
        /// </summary>
        internal bool IsOpenStateMatching(MitaFen.Core.WidgetDefinition definition) => this.restored.widgetViews[HubController.WidgetViewKey(definition)].Open == !object.ReferenceEquals(definition, this.closed);

        /// <summary>
        /// False when the original project has no layout entry for the definition's Id; otherwise
        /// the restored view's LayoutWidth and LayoutHeight must equal the stored Width and Height
        /// exactly.
        /// </summary>
        internal bool HasMatchingLayout(MitaFen.Core.WidgetDefinition definition) => this.original.WidgetLayouts.ContainsKey(definition.Id) && this.restored.widgetViews[HubController.WidgetViewKey(definition)].LayoutWidth == this.original.WidgetLayouts[definition.Id].Width && this.restored.widgetViews[HubController.WidgetViewKey(definition)].LayoutHeight == this.original.WidgetLayouts[definition.Id].Height;

        /// <summary>
        /// Converts the original placement pose with ToMatrix and compares it with the restored
        /// view's pose through IsSamePoseAlternate.
        /// </summary>
        internal bool HasMatchingPlacement(MitaFen.Core.WidgetDefinition definition) => HubController.IsSamePoseAlternate(this.restored.widgetViews[HubController.WidgetViewKey(definition)].Pose, HubController.ToMatrix(this.original.WidgetPlacements[definition.Id].Pose));

        /// <summary>
        /// Compares the dock's Parent key with the widget view key computed for root.
        /// </summary>
        internal bool IsChildOfRoot(MitaFen.Core.PanelDock dock) => dock.Parent == HubController.WidgetViewKey(this.root);
    }

    private sealed class CaptureHandler
    {
        public HubController Host;

        public System.Action<System.Windows.Media.Imaging.BitmapSource, string> save;

        public int keys;

        public PointerHit hit;

        /// <summary>
        /// Runs ApplyPanelDockState first so panel positions are settled before painting; the two
        /// flags start false and are passed by ref, and whatever the call writes into them is not
        /// used here.
        /// </summary>
        internal void ApplyZoom(double value, bool waitForRaster = true)
        {
            bool first = false;
            bool second = false;
            this.Host.ApplyPanelDockState(ref first, ref second);
            // With waitForRaster true the value goes to WaitForRaster; otherwise PaintWidgets is
            // called with it directly.
            if (waitForRaster)
            {
                HubController.WaitForRaster(this.Host, value);
            }
            else
            {
                this.Host.PaintWidgets(value);
            }
        }

        internal void SaveSnapshot(OverlaySurface surface, string name)
        {
            // Swaps bytes 0 and 2 of each 4-byte pixel, exchanging the first and third channel so
            // the buffer matches the Bgra32 format declared below, while bytes 1 and 3 stay in
            // place.
            byte[] array = surface.ReadOverlayPixels();
            for (int i = 0; i < array.Length; i += 4)
            {
                (array[i], array[i + 2]) = (array[i + 2], array[i]);
            }
            // Each row is PixelWidth * 4 bytes, for example 2048 bytes for a 512-pixel-wide
            // surface, at 96 DPI; the bitmap and the name are then handed to the save callback.
            this.save(System.Windows.Media.Imaging.BitmapSource.Create(surface.PixelWidth, surface.PixelHeight, 96.0, 96.0, System.Windows.Media.PixelFormats.Bgra32, null, array, surface.PixelWidth * 4), name);
        }

        /// <summary>
        /// Ignores both arguments, so a press and a release each add one.
        /// </summary>
        internal void CountKey(ushort key, bool down) => this.keys++;

        /// <summary>
        /// Returns the stored hit whatever controller state is passed.
        /// </summary>
        internal PointerHit HitFor(ControllerState state) => this.hit;

        /// <summary>
        /// Runs a real hit test through the host with null as the second argument; HitForPointAlt
        /// does the same.
        /// </summary>
        internal PointerHit HitForPoint(ControllerState state) => this.Host.FindHitTarget(state, null);

        internal PointerHit HitForPointAlt(ControllerState state) => this.Host.FindHitTarget(state, null);
    }

    private sealed class OverlayVisibilityCheck
    {
        public OverlaySurface surface;

        public bool expected;

        /// <summary>
        /// Asks OpenVR whether the overlay with this surface's handle is visible and returns true
        /// when that agrees with expected, so the same check serves for expecting shown or hidden.
        /// </summary>
        internal bool IsVisibleMatching() => Valve.VR.OpenVR.Overlay.IsOverlayVisible(this.surface.Handle) == this.expected;
    }

    private sealed class ExtensionScope
    {
        public string root;

        public MitaFen.ExtensionContracts.ExtensionManifest manifest;

        public MitaFen.Core.WidgetDefinition definition;

        public MitaFen.Extensions.ExtensionService service;

        /// <summary>
        /// Serializes the manifest with ExtensionJson.Options and writes it under root with the
        /// file name from UiStrings.hH(); File.WriteAllText replaces any existing file.
        /// </summary>
        internal void WriteManifest() => System.IO.File.WriteAllText(System.IO.Path.Combine(this.root, UiStrings.hH()), System.Text.Json.JsonSerializer.Serialize(this.manifest, MitaFen.ExtensionContracts.ExtensionJson.Options));

        /// <summary>
        /// True only for a view whose Kind equals UiStrings.sk() and whose InstanceId equals the
        /// stored definition's Id.
        /// </summary>
        internal bool IsDefinitionView(MitaFen.ExtensionContracts.ViewContext view) => view.Kind == UiStrings.sk() && view.InstanceId == this.definition.Id;

        /// <summary>
        /// The entry id is the manifest Id followed by the UiStrings.BAh() suffix;
        /// MatchesManifestEntry and MatchesManifestEntryAlt use the same test, and
        /// IsNotManifestEntry is its negation.
        /// </summary>
        internal bool IsManifestEntry(ToolbarItem entry) => entry.EntryId == this.manifest.Id + UiStrings.BAh();

        internal bool IsNotManifestEntry(ToolbarItem entry) => entry.EntryId != this.manifest.Id + UiStrings.BAh();

        internal bool MatchesManifestEntry(ToolbarItem entry) => entry.EntryId == this.manifest.Id + UiStrings.BAh();

        internal bool MatchesManifestEntryAlt(ToolbarItem entry) => entry.EntryId == this.manifest.Id + UiStrings.BAh();
    }

    private sealed class ExtensionPredicates
    {
        public HubController owner;

        public System.Guid TargetId;

        public WidgetView shown;

        /// <summary>
        /// Supplies the extension service whose snapshot HasLiveExtension and HasCheckedAction
        /// read, so it must be set before either is called.
        /// </summary>
        public ExtensionScope ManifestFilter;

        /// <summary>
        /// The four delegate fields start null and are filled on first use by the ?? assignment, so
        /// each is created once and reused.
        /// </summary>
        public System.Func<MitaFen.ExtensionContracts.ViewContext, bool> ViewPredicate;

        public System.Func<MitaFen.ExtensionContracts.ActionState, bool> ActionPredicate;

        public System.Func<MitaFen.Extensions.ExtensionLive, bool> LivePredicate;

        public System.Func<MitaFen.ExtensionContracts.ActionState, bool> CheckedPredicate;

        internal bool HasLiveExtension()
        {
            // Syncs extensions first so the snapshot read next reflects the current state rather
            // than an older one.
            this.owner.SyncExtensions();
            return System.Linq.Enumerable.Any(this.ManifestFilter.service.Snapshot.Live, this.LivePredicate ?? (this.LivePredicate = this.IsActiveLive));
        }

        internal bool IsActiveLive(MitaFen.Extensions.ExtensionLive live)
        {
            // A live entry counts only if its State equals UiStrings.jm(), at least one of its
            // contexts passes IsMatchingView, and at least one of its actions passes
            // IsIdActionMatch; any failing step returns false.
            if (live.State == UiStrings.jm() && System.Linq.Enumerable.Any(live.Contexts, this.ViewPredicate ?? (this.ViewPredicate = this.IsMatchingView)))
            {
                return System.Linq.Enumerable.Any(live.Actions.Actions, this.ActionPredicate ?? (this.ActionPredicate = this.IsIdActionMatch));
            }
            return false;
        }

        internal bool IsMatchingView(MitaFen.ExtensionContracts.ViewContext view)
        {
            // A view with no Window is treated as interactable through ?? true; width and height
            // must equal the shown view's layout width and widget height exactly, and the checks
            // short-circuit left to right.
            if (view.Kind == UiStrings.sk() && view.InstanceId == this.TargetId && view.Visible && ((view.Window?.CanInteract ?? true) && view.Width == HubController.GetLayoutWidth(this.shown)))
            {
                return view.Height == HubController.GetWidgetHeight(this.shown);
            }
            return false;
        }

        internal bool IsIdActionMatch(MitaFen.ExtensionContracts.ActionState state)
        {
            System.Guid? instanceId = state.InstanceId;
            System.Guid id = this.TargetId;
            // A null InstanceId never matches; only when it equals TargetId is the action id
            // compared with UiStrings.aAf().
            if (instanceId.HasValue ? instanceId.GetValueOrDefault() == id : false)
            {
                return state.ActionId == UiStrings.aAf();
            }
            return false;
        }

        internal bool HasCheckedAction()
        {
            this.owner.SyncExtensions();
            // Single throws InvalidOperationException unless the snapshot holds exactly one live
            // extension, so this check assumes only one is loaded.
            return System.Linq.Enumerable.Any(System.Linq.Enumerable.Single(this.ManifestFilter.service.Snapshot.Live).Actions.Actions, this.CheckedPredicate ?? (this.CheckedPredicate = this.IsCheckedAction));
        }

        /// <summary>
        /// Returns the Checked flag only for the action with TargetId and UiStrings.aAf(); any
        /// other action gives false.
        /// </summary>
        internal bool IsCheckedAction(MitaFen.ExtensionContracts.ActionState state)
        {
            System.Guid? instanceId = state.InstanceId;
            System.Guid id = this.TargetId;
            if (instanceId.HasValue ? instanceId.GetValueOrDefault() == id : false)
            {
                if (state.ActionId == UiStrings.aAf())
                {
                    return state.Checked;
                }
                return false;
            }
            return false;
        }
    }

    private sealed class TestContext
    {
        /// <summary>
        /// Accumulates every check line in order; AppendCheck rewrites the results file from this
        /// list each time.
        /// </summary>
        public System.Collections.Generic.List<string> checks;

        public string directory;

        public HubController runtime;

        public string key;

        public WidgetView view;

        internal void AppendCheck(bool passed, string message)
        {
            // Prefixes the message with the pass or fail marker from UiStrings.
            this.checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
            // Rewrites the whole results file after each check, so the lines written so far stay
            // on disk even if the run stops before its last check.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(this.directory, UiStrings.ResultsFileName()), this.checks);
        }

        internal void SavePng(System.Windows.Media.Imaging.BitmapSource image, string name)
        {
            // Encodes the image as a single-frame PNG.
            System.Windows.Media.Imaging.PngBitmapEncoder pngBitmapEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            pngBitmapEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            using System.IO.FileStream stream = System.IO.File.Create(System.IO.Path.Combine(this.directory, name + UiStrings.IZ()));
            pngBitmapEncoder.Save(stream);
        }

        internal void RunGesture()
        {
            // Performs a double grab toward the head target, commits the previewed result,
            // completes the projection and resets the idle state, in that order.
            this.runtime.gesture.DoubleGrab(MitaFen.Core.FollowTarget.Head);
            this.runtime.gesture.CommitPreview();
            this.runtime.projection.Complete();
            this.runtime.idle.Reset();
        }

        internal void ActivateToolbarLabel(string label)
        {
            LabelMatcher2 matcher = new LabelMatcher2();
            matcher.label = label;
            // Renders the toolbar with no extra items so its Hits list is current before it is
            // searched.
            this.runtime.RenderToolbar(this.key, this.view, System.Array.Empty<ToolbarItem>());
            // When no hit carries the wanted label but one labelled UiStrings.AbZ() exists, that
            // hit is activated and the toolbar rendered again, and the search then runs on the new
            // hit list.
            if (!System.Linq.Enumerable.Any(this.view.Toolbar.Hits, matcher.MatchesLabel) && System.Linq.Enumerable.Any(this.view.Toolbar.Hits, (HitRegion hit) => hit.Label == UiStrings.AbZ()))
            {
                System.Linq.Enumerable.Single(this.view.Toolbar.Hits, (HitRegion hit) => hit.Label == UiStrings.AbZ()).Activate(0f);
                this.runtime.RenderToolbar(this.key, this.view, System.Array.Empty<ToolbarItem>());
            }
            // Single throws if no hit or more than one hit has the label, so the label must appear
            // exactly once after the steps above.
            System.Linq.Enumerable.Single(this.view.Toolbar.Hits, matcher.MatchesLabelAlt).Activate(0f);
        }

        /// <summary>
        /// Compares by Id, not by reference, against the runtime's active workspace;
        /// IsActiveWorkspaceAlt is identical.
        /// </summary>
        internal bool IsActiveWorkspace(MitaFen.Core.Workspace workspace) => workspace.Id == this.runtime.Active.Id;

        internal bool IsActiveWorkspaceAlt(MitaFen.Core.Workspace workspace) => workspace.Id == this.runtime.Active.Id;
    }

    private sealed class LabelMatcher2
    {
        public string label;

        internal bool MatchesLabel(HitRegion hit) => hit.Label == this.label;

        internal bool MatchesLabelAlt(HitRegion hit) => hit.Label == this.label;
    }

    private sealed class BindingFactory
    {
        public int invoked;

        public System.Action OnInvoke;

        public System.Func<int, ToolbarItem> BindingCreator;

        /// <summary>
        /// Builds a ToolbarItem whose second and twelfth arguments end with the index, for example
        /// UiStrings.aya() followed by "3" for index 3; all items share the cached OnInvoke
        /// delegate, so activating any of them increments the same invoked counter.
        /// </summary>
        internal ToolbarItem CreateBinding(int index) => new ToolbarItem(UiStrings.Np(), UiStrings.aya() + index.ToString(), UiStrings.BAI(), this.OnInvoke ?? (this.OnInvoke = this.CountInvoke), false, true, null, UiStrings.Bx(), false, false, false, UiStrings.ayb() + index.ToString(), UiStrings.Bx(), UiStrings.Bx());

        internal void CountInvoke() => this.invoked++;
    }

    private sealed class CountHolder
    {
        public int count;

        public System.Func<HitRegion, bool> ItemPredicate;

        /// <summary>
        /// Uses the same UiStrings.aya() prefix and number suffix that CreateBinding uses, so it
        /// matches the hit for the item created with index equal to count.
        /// </summary>
        internal bool MatchesCountLabel(HitRegion hit) => hit.Label == UiStrings.aya() + this.count.ToString();

        internal bool MatchesCountLabelAlt(HitRegion hit) => hit.Label == UiStrings.aya() + this.count.ToString();
    }

    private sealed class ExpandedBoundsCheck
    {
        public System.ValueTuple<int, int> expandedSize;

        /// <summary>
        /// Rect.Contains(Rect) is true only when the whole hit lies inside 0,0,width,height, edges
        /// included; with a 400x300 size a hit at (390,10) sized 20x20 fails because its right edge
        /// is 410.
        /// </summary>
        internal bool FitsExpandedSize(HitRegion hit) => new System.Windows.Rect(0.0, 0.0, this.expandedSize.Item1, this.expandedSize.Item2).Contains(hit.Bounds);
    }

    private sealed class EdgeCheck
    {
        public bool vertical;

        public System.ValueTuple<int, int> edgeSize;

        /// <summary>
        /// Measures from the end of first to the start of second along the chosen axis; for a
        /// vertical layout with first.Bottom 40 and second.Top 48 the gap is 8, and a negative
        /// result means the two overlap.
        /// </summary>
        internal double MeasureGap(HitRegion first, HitRegion second) => this.vertical ? (second.Bounds.Top - first.Bounds.Bottom) : (second.Bounds.Left - first.Bounds.Right);

        internal bool FitsEdge(HitRegion hit) => new System.Windows.Rect(0.0, 0.0, this.edgeSize.Item1, this.edgeSize.Item2).Contains(hit.Bounds);
    }

    private sealed class PointerHitTester
    {
        public HubController Host;

        public System.Action<System.Windows.Media.Imaging.BitmapSource, string> save;

        public OverlaySurface bar;

        public string key;

        public WidgetView view;

        internal void ApplyScaleAndRefresh(double value)
        {
            // Waits for the raster at the new value before refreshing the opacity bubble, so the
            // bubble is updated after that repaint.
            HubController.WaitForRaster(this.Host, value);
            this.Host.UpdateOpacityBubble();
        }

        internal void SaveBitmap(OverlaySurface surface, string name)
        {
            byte[] array = surface.ReadOverlayPixels();
            for (int i = 0; i < array.Length; i += 4)
            {
                (array[i], array[i + 2]) = (array[i + 2], array[i]);
            }
            this.save(System.Windows.Media.Imaging.BitmapSource.Create(surface.PixelWidth, surface.PixelHeight, 96.0, 96.0, System.Windows.Media.PixelFormats.Bgra32, null, array, surface.PixelWidth * 4), name);
        }

        internal bool IsSingleHitAt(HitRegion control)
        {
            PointContainment containment = new PointContainment();
            // Aims a pointer 16 logical units right of and below the control's top-left corner,
            // inside the control for any control larger than 16 by 16.
            PointerHit overlayPointerHit = this.Host.FindHitTarget(HubController.CreateCenteredPointer(this.bar, control.Bounds.X + 16.0, control.Bounds.Y + 16.0), null);
            // Converts the hit UV into the bar's logical coordinates, for example UV (0.25, 0.5)
            // on an 800x100 bar gives (200, 50); with no hit the point (-1, -1) lies outside any
            // bounds with non-negative coordinates.
            containment.point = ((overlayPointerHit == null) ? new System.Windows.Point(-1.0, -1.0) : new System.Windows.Point((double)(overlayPointerHit.Uv.X * this.bar.LogicalWidth), (double)(overlayPointerHit.Uv.Y * this.bar.LogicalHeight)));
            // The hit must land on the surface kind mapped from this key; a null hit compares as
            // not equal.
            if (overlayPointerHit?.Kind == HubController.MapToLinkedKey(this.key))
            {
                // SingleOrDefault throws if more than one toolbar hit contains the point; with
                // none it yields null and the label test fails.
                return System.Linq.Enumerable.SingleOrDefault(this.view.Toolbar.Hits, containment.ContainsPoint)?.Label == control.Label;
            }
            return false;
        }
    }

    private sealed class PointContainment
    {
        public System.Windows.Point point;

        /// <summary>
        /// Rect.Contains(Point) counts points on the edges as inside.
        /// </summary>
        internal bool ContainsPoint(HitRegion hit) => hit.Bounds.Contains(this.point);
    }

    private sealed class DockSearchContext
    {
        public MitaFen.Core.HubWindow moving;

        public System.Func<MitaFen.Core.HubWindow, bool> WindowPredicate;

        /// <summary>
        /// True for a visible window that is not the same instance as moving.
        /// </summary>
        internal bool IsOtherVisible(MitaFen.Core.HubWindow window)
        {
            if (window.Visible)
            {
                return !object.ReferenceEquals(window, this.moving);
            }
            return false;
        }
    }

    private sealed class DockCandidateContext
    {
        public System.Windows.Rect rect;

        public DockSearchContext MovingFilter;

        /// <summary>
        /// Skips the moving window's own layout entry by Id; WPF IntersectsWith also counts
        /// rectangles that only touch at an edge.
        /// </summary>
        internal bool Overlaps(System.Collections.Generic.KeyValuePair<System.Guid, MitaFen.Core.LayoutBox> entry)
        {
            if (entry.Key != this.MovingFilter.moving.Id)
            {
                return this.rect.IntersectsWith(new System.Windows.Rect(entry.Value.X, entry.Value.Y, entry.Value.Width, entry.Value.Height));
            }
            return false;
        }
    }

    private sealed class ButtonContext
    {
        public HitRegion control;

        /// <summary>
        /// Requires the same label and Bounds exactly equal, compared value by value.
        /// </summary>
        internal bool SameLabelAndBounds(HitRegion hit)
        {
            if (hit.Label == this.control.Label)
            {
                return hit.Bounds == this.control.Bounds;
            }
            return false;
        }
    }

    private sealed class PageContext
    {
        public HubController Host;

        public int category;

        /// <summary>
        /// A new PageSelector per item gives each callback its own index; the third argument is
        /// true only for the index currently stored for this category in settingsPageIndex.
        /// </summary>
        internal ActionItem CreateCategoryItem(int index)
        {
            PageSelector selector = new PageSelector();
            selector.Owner = this;
            selector.idx = index;
            return new ActionItem(HubController.ResolvePageName(this.category, selector.idx), selector.SelectSettingsPage, this.Host.settingsPageIndex[this.category] == selector.idx, true, true, UiStrings.Bx());
        }

        /// <summary>
        /// Ends number editing, clears both workspace selection strings, resets the workspace and
        /// ends the source picker before marking settings closed and setting nextUi to 0.
        /// </summary>
        internal void ResetSettings()
        {
            this.Host.EndNumberEdit();
            this.Host.workspaceSelect = UiStrings.Bx();
            this.Host.workspaceSelectClosing = UiStrings.Bx();
            this.Host.ResetWorkspace();
            this.Host.EndSourcePicker();
            this.Host.settingsOpen = false;
            this.Host.nextUi = 0.0;
        }
    }

    private sealed class BindingSelector
    {
        public int index;

        public PageContext Factory;

        /// <summary>
        /// Reaches the host through the PageContext stored in Factory, which must be set.
        /// </summary>
        internal void SelectBindingIndex() => this.Factory.Host.ApplySettingsPage(this.index);
    }

    private sealed class PageSelector
    {
        public int idx;

        public PageContext Owner;

        internal void SelectSettingsPage() => this.Owner.Host.SelectSettingsPage(this.idx);
    }

    private sealed class BindingLoop
    {
        public int HandIndex;
    }

    private sealed class BindingHandContext
    {
        public MitaFen.Core.ControllerButton Button2;

        public BindingLoop HandState;
    }

    private sealed class BindingGestureContext
    {
        public MitaFen.Core.ControllerGesture Gesture;

        public BindingHandContext ButtonState;

        /// <summary>
        /// Matches a binding only when hand, button and gesture all agree with the values held
        /// along the BindingGestureContext to BindingHandContext to BindingLoop chain.
        /// </summary>
        internal bool MatchesBinding(MitaFen.Core.ControllerBinding binding)
        {
            if (binding.Hand == this.ButtonState.HandState.HandIndex && binding.Button == this.ButtonState.Button2)
            {
                return binding.Gesture == this.Gesture;
            }
            return false;
        }
    }

    private sealed class ButtonHitMatcher
    {
        public ControllerState Hit2;

        /// <summary>
        /// Delegates to IsButtonPressed with the stored controller state for each button tested.
        /// </summary>
        internal bool MatchesHitButton(MitaFen.Core.ControllerButton button) => HubController.IsButtonPressed(this.Hit2, button);
    }

    private sealed class BindingContext
    {
        public string @extension;

        public MitaFen.Core.ControllerBinding binding;

        /// <summary>
        /// Compares the live package's manifest Id with the stored extension id by ordinal string
        /// equality.
        /// </summary>
        internal bool IsExtension(MitaFen.Extensions.ExtensionLive live) => live.Package.Manifest.Id == this.@extension;

        internal bool IsBindingAction(MitaFen.ExtensionContracts.ActionContribution action) => action.Id == this.binding.ActionId;
    }

    private sealed class DefinitionContext
    {
        public MitaFen.ExtensionContracts.ActionContribution definition;

        public BindingContext Filter;

        /// <summary>
        /// A binding without InstanceId never matches; otherwise the instance must also belong to
        /// the same extension and have the action's InstanceTypeId.
        /// </summary>
        internal bool MatchesInstance(MitaFen.Extensions.ExtensionInstance instance)
        {
            System.Guid id = instance.Id;
            System.Guid? instanceId = this.Filter.binding.InstanceId;
            if (instanceId.HasValue ? (id == instanceId.GetValueOrDefault()) : false)
            {
                return instance.ExtensionId == this.Filter.@extension && instance.TypeId == this.definition.InstanceTypeId;
            }
            return false;
        }
    }

    private sealed class ActionWrapper
    {
        public MitaFen.Core.Workspace workspace;

        public HubController Host;

        public long revision;

        public long structure;

        public System.Action action;

        /// <summary>
        /// Runs the action only when the captured workspace is still the active one (by reference)
        /// and neither the controller binding revision nor the extension structure revision has
        /// changed since capture; otherwise the call does nothing.
        /// </summary>
        internal void RunIfCurrent()
        {
            if (object.ReferenceEquals(this.workspace, this.Host.Active) && this.Host.controllerBindingRevision == this.revision && this.Host.extensionSnapshot.StructureRevision == this.structure)
            {
                this.action();
            }
        }
    }

    private sealed class BindingDifferenceCheck
    {
        public MitaFen.Core.ControllerBinding binding;

        public string @extension;

        /// <summary>
        /// Returns false only for a binding with the same hand, button and gesture; for example a
        /// binding on the same hand and button but a different gesture counts as different.
        /// </summary>
        internal bool DiffersFrom(MitaFen.Core.ControllerBinding other)
        {
            if (other.Hand == this.binding.Hand && other.Button == this.binding.Button)
            {
                return other.Gesture != this.binding.Gesture;
            }
            return true;
        }

        internal bool IsExtensionLive(MitaFen.Extensions.ExtensionLive live) => live.Package.Manifest.Id == this.@extension;

        /// <summary>
        /// Besides the id match, the action must have InputBinding set.
        /// </summary>
        internal bool IsInputAction(MitaFen.ExtensionContracts.ActionContribution action) => action.Id == this.binding.ActionId && action.InputBinding;
    }

    private sealed class ControllerGestureHandler
    {
        public HubController Host;

        public bool isGripDouble;

        public int hand;

        public int button;

        public int gesture;

        internal void ReleaseGrip() => this.Host.SetTwoHandSummonEnabled(false);

        internal void PressGrip() => this.Host.SetTwoHandSummonEnabled(true);

        /// <summary>
        /// When isGripDouble is set and the hand's summon mode is 2, the mode is reset to 0 before
        /// the binding is saved; the int fields are cast to the enums as they are.
        /// </summary>
        internal void CommitBinding()
        {
            if (this.isGripDouble && this.Host.GetHandSummonMode(this.hand) == 2)
            {
                this.Host.SetHandSummonMode(this.hand, 0);
            }
            this.Host.SaveBinding(new MitaFen.Core.ControllerBinding(this.hand, (MitaFen.Core.ControllerButton)this.button, (MitaFen.Core.ControllerGesture)this.gesture, UiStrings.Bx(), null, null));
        }

        /// <summary>
        /// Saves the binding first and then sets the hand's summon mode to 2.
        /// </summary>
        internal void CommitBindingAndSetHand()
        {
            this.Host.SaveBinding(new MitaFen.Core.ControllerBinding(this.hand, (MitaFen.Core.ControllerButton)this.button, (MitaFen.Core.ControllerGesture)this.gesture, UiStrings.Bx(), null, null));
            this.Host.SetHandSummonMode(this.hand, 2);
        }
    }

    private sealed class ChordContext
    {
        public int chordHand;

        public ControllerGestureHandler Parent;

        internal void ClearChord()
        {
            // Clears the mode only when it is 1, so a mode of 2 is left as it is.
            if (this.Parent.Host.GetHandSummonMode(this.chordHand) == 1)
            {
                this.Parent.Host.SetHandSummonMode(this.chordHand, 0);
            }
        }

        internal void ArmChord() => this.Parent.Host.SetHandSummonMode(this.chordHand, 1);
    }

    private sealed class AssignmentCommit
    {
        public MitaFen.Core.ControllerBinding assignment;

        public ControllerGestureHandler Handler;

        /// <summary>
        /// Applies the same mode-2 reset as CommitBinding, then saves the prepared assignment
        /// instead of building one.
        /// </summary>
        internal void CommitAssignment()
        {
            if (this.Handler.isGripDouble && this.Handler.Host.GetHandSummonMode(this.Handler.hand) == 2)
            {
                this.Handler.Host.SetHandSummonMode(this.Handler.hand, 0);
            }
            this.Handler.Host.SaveBinding(this.assignment);
        }
    }

    private sealed class BindingApplier
    {
        public MitaFen.Core.ControllerBinding binding;

        public string key;

        public string value;

        public HubController Host;

        /// <summary>
        /// Equality is decided by AreBindingsEqual on the mapping's binding.
        /// </summary>
        internal bool MatchesBindingOf(ControllerInputMapping mapping) => HubController.AreBindingsEqual(mapping.Binding, this.binding);

        /// <summary>
        /// Draws a button with the stored key and text in bounds fitted by FitRectToWidth to the
        /// text; ChordApplier, PresetContext and BothApplier draw their buttons the same way.
        /// </summary>
        internal void ApplyBinding(HudPainter painter, System.Windows.Rect bounds) => this.Host.Button(painter, this.key, this.value, HubController.FitRectToWidth(painter, bounds, this.value), false);
    }

    private sealed class ChordApplier
    {
        public string chordKey;

        public string chordValue;

        public BindingApplier Applier;

        internal void ApplyChord(HudPainter painter, System.Windows.Rect bounds) => this.Applier.Host.Button(painter, this.chordKey, this.chordValue, HubController.FitRectToWidth(painter, bounds, this.chordValue), false);
    }

    private sealed class PresetContext
    {
        public string summonValue;

        public HubController Host;

        internal void ApplySummon(HudPainter painter, System.Windows.Rect bounds) => this.Host.Button(painter, UiStrings.aRQ(), this.summonValue, HubController.FitRectToWidth(painter, bounds, this.summonValue), false);
    }

    private sealed class BothApplier
    {
        public string bothValue;

        public HubController Host;

        internal void ApplyBoth(HudPainter painter, System.Windows.Rect bounds) => this.Host.Button(painter, UiStrings.ajh(), this.bothValue, HubController.FitRectToWidth(painter, bounds, this.bothValue), false);
    }

    private sealed class SourceWindowFilter
    {
        public HubController Host;

        public CaptureSource source;

        internal bool IsSourceNeighbor(MitaFen.Core.HubWindow window)
        {
            // Only visible windows that are not stage candidates qualify; if FindSourceWithFrame
            // returns null the nullable Id does not equal the source Id, so the result is false.
            if (window.Visible && !this.Host.IsStageCandidate(window))
            {
                return this.Host.FindSourceWithFrame(window)?.Id == this.source.Id;
            }
            return false;
        }
    }

    private sealed class ActionRunner
    {
        public ActionItem action;

        public HubController Host;

        internal void InvokeAndNotify()
        {
            // Closes the dialog window before invoking the action, so the action runs after the
            // dialog is gone.
            this.Host.CloseWindow(UiStrings.Dialog());
            this.action.Invoke();
        }
    }

    private sealed class ForwardDistanceCalc
    {
        public System.Numerics.Matrix4x4 head;

        public System.Numerics.Vector3 forward;

        /// <summary>
        /// Projects the offset from the head to the surface onto forward; with offset (0, 0, -2)
        /// and forward (0, 0, -1) the result is 2, and it equals the distance along that axis only
        /// when forward has unit length.
        /// </summary>
        internal float ForwardDistance(OverlaySurface surface) => System.Numerics.Vector3.Dot(surface.Pose.Translation - this.head.Translation, this.forward);
    }

    private sealed class HintRenderer
    {
        public HubController Host;

        public CueGroup hint;

        internal System.Windows.Media.Imaging.BitmapSource RenderHint() => this.Host.RenderHint(this.hint);
    }

    private sealed class BitmapRenderer2
    {
        public int height;

        internal System.Windows.Media.Imaging.BitmapSource RenderBitmap()
        {
            // Paints on a 600-pixel-wide canvas of the given height.
            HudPainter painter = new HudPainter(600, this.height, false, default(System.Windows.Point?), false, 1, null, null, UiStrings.Bx(), 0.0, null);
            // The outline rect is inset 2 pixels on each side, 596 wide and height minus 4 tall,
            // for example 76 for a height of 80; a height below 4 gives a negative Rect height,
            // which WPF rejects with an exception.
            painter.DrawFocusOutline(new System.Windows.Rect(2.0, 2.0, 596.0, this.height - 4), false, 1f, 2.0);
            return painter.RenderBitmap();
        }
    }

    private sealed class DockAttachFilter
    {
        public HubController Host;

        public string key;

        public System.Numerics.Matrix4x4 inverse;

        public DockView view;

        internal bool CanAttachVisible(System.Collections.Generic.KeyValuePair<string, MitaFen.Core.DockPanelState> entry)
        {
            // Hidden panels are skipped; visible ones qualify only if the dock graph allows key to
            // attach to them.
            if (entry.Value.Visible)
            {
                return this.Host.panelDocks.CanAttach(this.key, entry.Key);
            }
            return false;
        }

        /// <summary>
        /// Converts a panel state into its view using the stored inverse matrix.
        /// </summary>
        internal DockView ToDockView(MitaFen.Core.DockPanelState state) => HubController.GetPanelBounds(state, this.inverse);

        internal bool IsNearOverlap(DockView other)
        {
            // The other panel must have FarZ below -0.05 and overlap this view on screen; its
            // NearZ plus FloatingPanelGap must then exceed this view's FarZ plus 0.001.
            if (other.FarZ < -0.05f && other.Screen.IntersectsWith(this.view.Screen))
            {
                return other.NearZ + HubController.FloatingPanelGap > this.view.FarZ + 0.001f;
            }
            return false;
        }
    }

    private sealed class ItemApplier
    {
        public CaptureSource item;

        public HubController Host;

        internal void ApplyItem()
        {
            WindowIdMatcher3 matcher = new WindowIdMatcher3();
            // When a source workspace is set and differs from the active one, the picker is ended
            // and the item is not applied.
            if (this.Host.sourceWorkspace != System.Guid.Empty && this.Host.sourceWorkspace != this.Host.Active.Id)
            {
                this.Host.EndSourcePicker();
            }
            else
            {
                // In the picker mode equal to UiStrings.Mo() with a replace target, the window
                // with that id is selected first, or null if the active workspace has none, before
                // the click is handled.
                if (this.Host.sourcePicker == UiStrings.Mo())
                {
                    System.Guid? guid = this.Host.sourceReplaceTarget;
                    if (guid.HasValue)
                    {
                        matcher.WindowId = guid.GetValueOrDefault();
                        this.Host.selected = System.Linq.Enumerable.FirstOrDefault(this.Host.Active.Windows, matcher.IsWindowId);
                    }
                }
                this.Host.HandleSourceClick(this.item);
            }
        }
    }

    private sealed class WindowIdMatcher3
    {
        public System.Guid WindowId;

        internal bool IsWindowId(MitaFen.Core.HubWindow window) => window.Id == this.WindowId;
    }

    private sealed class PointerContainment
    {
        public System.Windows.Point Pointer;

        internal bool ContainsPointer(HitRegion hit) => hit.Bounds.Contains(this.Pointer);
    }

    private sealed class TopicMatcher
    {
        public string topic;

        internal bool HasTopic(HelpTopic helpTopic) => helpTopic.Id == this.topic;
    }

    private sealed class PanelKeyFilter
    {
        public string key;

        public System.Func<System.Collections.Generic.KeyValuePair<MitaFen.Core.FollowTarget, MitaFen.Core.HandPanelBinding>, bool> PairPredicate;

        /// <summary>
        /// Both methods compare the binding's Target with key by ordinal string equality;
        /// MatchesPairTarget does it on a dictionary entry's value.
        /// </summary>
        internal bool MatchesTarget(MitaFen.Core.HandPanelBinding binding) => binding.Target == this.key;

        internal bool MatchesPairTarget(System.Collections.Generic.KeyValuePair<MitaFen.Core.FollowTarget, MitaFen.Core.HandPanelBinding> entry) => entry.Value.Target == this.key;
    }

    private sealed class PointerBoundsCheck
    {
        public System.Windows.Point pointer;

        /// <summary>
        /// Rect.Contains(Point) includes the edges, so a pointer on a region's border counts as
        /// inside.
        /// </summary>
        internal bool ContainsPointerBounds(HitRegion hit) => hit.Bounds.Contains(this.pointer);
    }
}
