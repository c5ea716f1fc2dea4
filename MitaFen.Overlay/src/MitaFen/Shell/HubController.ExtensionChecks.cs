/*
 * Test helpers nested in HubController that drive extension scenarios against live OpenVR overlays
 * and then check the results. ExtensionVerifier aims a simulated controller ray at the centre of a
 * widget hit region and confirms OpenVR reports the intersection there. It then runs a trigger
 * press and release through the harness and waits for the queued extension call to succeed. It
 * also captures overlay pixels and compares serialized workspace state. The small sealed classes
 * hold the captured values that their predicate methods read, so those methods can be passed as
 * delegates to SpinWait, Single or Where. ScenarioContext writes pass/fail lines and PNG captures
 * to a directory, ManifestFixture rewrites and reloads an extension manifest, and ExtensionMatcher
 * holds predicates over snapshots, actions and regions and can swap in an edited snapshot.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Valve.VR;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
	private sealed partial class ExtensionVerifier
	{
		/// <summary>
		/// Checks visibility and pixel content on the raw buffer before reordering it, then swaps
		/// bytes 0 and 2 of each 4-byte pixel so the buffer matches the Bgra32 layout handed to
		/// BitmapSource.
		/// </summary>
		internal void SaveOverlayScreenshot(OverlaySurface overlay, string name)
		{
			var pixels = overlay.ReadOverlayPixels();
			check(OpenVR.Overlay.IsOverlayVisible(overlay.Handle) && pixels.Any(DelegateCache.Instance.IsNonZeroAlt), name + UiStrings.OverlayHasPixelsSuffix());
			for (var index = 0; index < pixels.Length; index += 4)
				(pixels[index], pixels[index + 2]) = (pixels[index + 2], pixels[index]);
			// Stride is four bytes per pixel, so a 512-pixel-wide overlay gives 2048 bytes per
			// row; 96 dpi keeps one pixel per device-independent unit.
			save(BitmapSource.Create(overlay.PixelWidth, overlay.PixelHeight, 96d, 96d, PixelFormats.Bgra32, null, pixels, overlay.PixelWidth * 4), name);
		}

		/// <summary>
		/// Simulates a full press on one region: OpenVR must hit the region centre, the harness hit
		/// test must report the expected kind, and a trigger press and release must queue an
		/// extension call that completes successfully within five seconds.
		/// </summary>
		internal void PressWidget(OverlaySurface target, HitRegion region, string kind)
		{
			var probe = new HitTestProbe();
			probe.Surface2 = target;
			var bounds = region.Bounds;
			// Aims at the region centre, e.g. bounds (10, 20, 100, 40) give the point (60, 40).
			probe.point = new Point(bounds.X + bounds.Width / 2d, bounds.Y + bounds.Height / 2d);
			var pointer = CreateSurfaceCursor(probe.Surface2, probe.point, false);
			// TransformNormal drops translation, so this is only the pointer's forward (-Z) axis;
			// the ray origin is taken separately from the pose translation M41..M43.
			var direction = Vector3.TransformNormal(-Vector3.UnitZ, pointer.PointerPose);
			probe.Ray = new VROverlayIntersectionParams_t
			{
				eOrigin = ETrackingUniverseOrigin.TrackingUniverseStanding,
				vSource = new HmdVector3_t { v0 = pointer.Pose.M41, v1 = pointer.Pose.M42, v2 = pointer.Pose.M43 },
				vDirection = new HmdVector3_t { v0 = direction.X, v1 = direction.Y, v2 = direction.Z }
			};
			probe.hit = default;
			// Retries ProbeHit for up to 1000 ms until OpenVR's intersection lands within 0.001 UV
			// of the aimed point.
			check(SpinWait.SpinUntil(probe.ProbeHit, 1000), string.Concat(UiStrings.HitTestPrefix(), kind, UiStrings.HitTestSeparator(), region.Label));
			check(Harness.FindHitTarget(pointer, null)?.Kind == kind, string.Concat(UiStrings.HitKindPrefix(), kind));
			// Hand 0 is marked invalid so only hand 1 can claim the pointer; clearing both arrays
			// removes trigger state left by earlier presses before this one is processed.
			Harness.hands[0] = Harness.hands[0] with { Valid = false };
			Harness.hands[1] = pointer with { Trigger = true };
			Array.Clear(Harness.waitForRelease);
			Array.Clear(Harness.previousTrigger);
			// Each pass advances the shared clock by 100 ms. The first pass sees the trigger down,
			// and the second pass below uses the unmodified pointer copy.
			Harness.ProcessHands(now += 100d, null, true);
			Harness.SaveHandStates();
			// The failure message carries workspace, keyboard and drag-hand state so a wrong
			// pointer owner can be diagnosed from the checks file.
			check(Harness.pointer.Hand == 1, $"{UiStrings.PointerHandPrefix()}{kind}{UiStrings.WorkspaceReadyLabel()}{Harness.WidgetsWorkspaceReady}{UiStrings.DesktopKeyboardLabel()}{Harness.keyboardForDesktop}{UiStrings.LayoutDragHandLabel()}{Harness.layoutDragHand}{UiStrings.DragHandLabel()}{Harness.dragHand}");
			Harness.hands[1] = pointer;
			Harness.ProcessHands(now += 100d, null, true);
			Harness.SaveHandStates();
			check(Harness.extensionCalls.Count > 0, UiStrings.ExtensionCallQueued());
			var calls = Harness.extensionCalls;
			// Item4 of the most recently queued call is its result task.
			var result = calls[calls.Count - 1].Item4;
			// The error text is only read when the task completed successfully; otherwise the
			// pending marker is reported.
			check(result.Wait(5000) && result.Result.Success, string.Concat(UiStrings.ExtensionCallResultPrefix(), result.IsCompletedSuccessfully ? result.Result.Error : UiStrings.ExtensionCallPending()));
			AdvanceNow();
		}

		internal bool IsTargetActionChecked()
		{
			// Single throws unless there is exactly one live extension and exactly one matching
			// action.
			return service.Snapshot.Live.Single().Actions.Actions.Single(MatchesInstanceAction).Checked;
		}

		internal bool MatchesInstanceAction(ActionState state)
		{
			return state.InstanceId == instance && state.ActionId == UiStrings.SetInstanceCheckedActionId();
		}

		/// <summary>
		/// IdleWaiter carries the expected flag, so the wait succeeds only once the action state
		/// matches and no extension calls remain queued.
		/// </summary>
		internal void WaitForActionState(bool expected)
		{
			var waiter = new IdleWaiter();
			waiter.Owner = this;
			waiter.expected = expected;
			wait(waiter.IsIdle, UiStrings.ActionStatePrefix() + waiter.expected.ToString());
		}

		internal bool HasOwnedPanel()
		{
			// Syncs first so the runtime lookup sees the latest extension snapshot.
			Harness.SyncExtensions();
			return Harness.ResolveRuntime(instance, UiStrings.WristViewKind(), UiStrings.WristViewSlot()).Item3 is not null;
		}

		internal bool IsAtSurfacePose()
		{
			// Fills the universe and nativePose fields. Only translation is compared, within
			// 1e-05, so a rotation difference still passes.
			if (OpenVR.Overlay.GetOverlayTransformAbsolute(surface.Handle, ref universe, ref nativePose) == EVROverlayError.None)
				return Vector3.Distance(MatrixMath.FromHmdMatrix(nativePose).Translation, surface.Pose.Translation) < 1e-05;
			return false;
		}

		internal string SerializeWorkspaceState()
		{
			// The anonymous type fixes property names and order, so two calls over equal state
			// produce identical strings and VerifyOverlayState can compare them as plain text.
			return JsonSerializer.Serialize(new
			{
				view.Open,
				view.LayoutWidth,
				view.LayoutHeight,
				view.Scale,
				Pose = ToPlacementPose(view.Pose),
				Harness.Project.WidgetPlacements,
				Harness.Project.WidgetLayouts,
				Harness.Project.PanelDocks,
				Workspaces = Harness.Project.Workspaces.Select(DelegateCache.Instance.GetWorkspaceWidgets),
				Harness.Active.ExtensionWristBindings,
				Harness.Active.ExtensionToolbar,
				service.Snapshot.Management.Instances
			});
		}

		/// <summary>
		/// Asserts that a hidden surface leaves the view open but not visible or interactive:
		/// OpenVR must report it hidden within one second, no hits may be registered for key, a
		/// centre hit must not resolve to key, and serialized state must equal expected.
		/// </summary>
		internal void VerifyOverlayState(string label, string expected)
		{
			check(view.Open, label + UiStrings.ViewOpenLabel() + view.Open.ToString() + UiStrings.CheckSuffix());
			check(!surface.Visible, label + UiStrings.SurfaceVisibleLabel() + surface.Visible.ToString() + UiStrings.CheckSuffix());
			check(!surface.Interactive, label + UiStrings.SurfaceInteractiveLabel() + surface.Interactive.ToString() + UiStrings.CheckSuffix());
			// Captured before waiting so the message can show visibility both before and after the
			// wait.
			var visibleBefore = OpenVR.Overlay.IsOverlayVisible(surface.Handle);
			var hidden = SpinWait.SpinUntil(IsOverlayHidden, 1000);
			check(hidden, label + UiStrings.OverlayHiddenLabel() + visibleBefore.ToString() + UiStrings.OverlayVisibleAfterLabel() + OpenVR.Overlay.IsOverlayVisible(surface.Handle).ToString() + UiStrings.CheckSuffix());
			var hits = Harness.GetHitsForKey(key);
			check(hits == null, label + UiStrings.HitsLabel() + (hits == null ? UiStrings.NoneText() : hits.Count.ToString()) + UiStrings.CheckSuffix());
			// Hit-tests the surface centre, e.g. a 400×300 logical surface is probed at (200,
			// 150).
			var hit = Harness.FindHitTarget(CreateSurfaceCursor(surface, new Point(surface.LogicalWidth / 2d, surface.LogicalHeight / 2d), false), null);
			check(hit?.Kind != key, label + UiStrings.HitKindLabel() + (hit?.Kind ?? UiStrings.NoneText()) + UiStrings.CheckSuffix());
			var state = SerializeWorkspaceState();
			// On mismatch the message includes both JSON strings for comparison.
			check(state == expected, label + UiStrings.StateLabel() + (state == expected ? UiStrings.UnchangedText() : UiStrings.ExpectedLabel() + expected + UiStrings.ActualLabel() + state));
		}

		internal bool IsOverlayHidden()
		{
			return !OpenVR.Overlay.IsOverlayVisible(surface.Handle);
		}

		internal bool IsExtensionReady()
		{
			Harness.SyncExtensions();
			// Single throws unless exactly one live extension exists.
			return service.Snapshot.Live.Single().State == UiStrings.LiveReadyState();
		}

		internal bool MatchesCapturedLabel(HitRegion region)
		{
			return region.Label == captured.Title;
		}

		internal bool ExcludesCapturedLabel(HitRegion region)
		{
			return region.Label != captured.Title;
		}

		internal bool MatchesCapturedTitle(HitRegion region)
		{
			return region.Label == captured.Title;
		}
	}

	/// <summary>
	/// Holds the surface, ray, target point and last result that ProbeHit reads on every SpinWait
	/// retry.
	/// </summary>
	private sealed class HitTestProbe
	{
		public OverlaySurface Surface2;
		public VROverlayIntersectionParams_t Ray;
		public VROverlayIntersectionResults_t hit;
		public Point point;

		internal bool ProbeHit()
		{
			// UV v runs opposite to logical Y, hence 1 - v. For point (60, 40) on a 200×100
			// surface, u must be near 0.3 and v near 0.6.
			return OpenVR.Overlay.ComputeOverlayIntersection(Surface2.Handle, ref Ray, ref hit) &&
				Math.Abs(hit.vUVs.v0 - point.X / Surface2.LogicalWidth) < 0.001 &&
				Math.Abs(1f - hit.vUVs.v1 - point.Y / Surface2.LogicalHeight) < 0.001;
		}
	}

	private sealed class IdleWaiter
	{
		public bool expected;
		public ExtensionVerifier Owner;

		internal bool IsIdle()
		{
			Owner.Harness.SyncExtensions();
			// Syncs before reading so each poll sees the current action state and call queue.
			return Owner.IsTargetActionChecked() == expected && Owner.Harness.extensionCalls.Count == 0;
		}
	}

	private sealed class ManifestFixture
	{
		public ExtensionManifest original;
		public WidgetContribution primary;
		public string root;
		public ExtensionInstance[] instances;
		public WidgetDefinition[] multiple;
		public Func<HitRegion, bool> FirstLabelFilter;
		public Func<HitRegion, bool> SecondLabelFilter;

		/// <summary>
		/// Builds from the unmodified original each time, so repeated calls do not accumulate
		/// features. It writes version 2, an API range, an added multi-instance feature, the given
		/// widgets and one instance type titled by primary. The manifest file in root is
		/// overwritten and the package is reloaded from disk.
		/// </summary>
		internal ExtensionPackage WriteManifestWithWidgets(params WidgetContribution[] widgets)
		{
			var manifest = original with
			{
				ManifestVersion = 2,
				Api = new ApiRange(UiStrings.ApiMinimum(), UiStrings.ApiMaximum()),
				RequiredFeatures = original.RequiredFeatures.Append(UiStrings.MultiInstanceFeature()).ToArray(),
				Contributes = original.Contributes with
				{
					Widgets = widgets,
					InstanceTypes = new InstanceTypeContribution[] { new InstanceTypeContribution(UiStrings.InstanceTypeId(), primary.TitleKey, true) }
				}
			};
			File.WriteAllText(Path.Combine(root, UiStrings.ManifestFileName()), JsonSerializer.Serialize(manifest, ExtensionJson.Options));
			return ExtensionPackage.Load(root);
		}

		internal bool MatchesSingleInstanceName(WidgetDefinition definition)
		{
			var matcher = new InstanceIdMatcher();
			matcher.Widget = definition;
			// Single throws unless exactly one instance has the widget's instance id.
			return matcher.Widget.Name == instances.Single(matcher.MatchesWidgetInstance).Name;
		}

		internal bool LabelMatchesFirstInstance(HitRegion region)
		{
			return region.Label == instances[0].Name;
		}

		internal bool LabelMatchesSecondInstance(HitRegion region)
		{
			return region.Label == instances[1].Name;
		}

		internal bool HasTwoMatchingWidgets(ExtensionInstance instance)
		{
			var matcher = new InstanceMatcher2();
			matcher.Instance = instance;
			// True only when the instance's widgets carry exactly two distinct names; duplicates
			// of one name count once.
			return multiple.Where(matcher.MatchesInstance).Select(DelegateCache.Instance.GetWidgetName).Distinct().Count() == 2;
		}

		internal bool HasSameIdWidget(WidgetDefinition definition)
		{
			var matcher = new WidgetIdMatcher();
			matcher.Definition2 = definition;
			return multiple.Any(matcher.MatchesDefinitionId);
		}
	}

	private sealed class InstanceIdMatcher
	{
		public WidgetDefinition Widget;

		internal bool MatchesWidgetInstance(ExtensionInstance instance)
		{
			return instance.Id == Widget.ExtensionInstanceId;
		}
	}

	private sealed class InstanceMatcher2
	{
		public ExtensionInstance Instance;

		internal bool MatchesInstance(WidgetDefinition definition)
		{
			return definition.ExtensionInstanceId == Instance.Id;
		}
	}

	private sealed class WidgetIdMatcher
	{
		public WidgetDefinition Definition2;

		internal bool MatchesDefinitionId(WidgetDefinition definition)
		{
			return definition.Id == Definition2.Id;
		}
	}

	private sealed class ScenarioContext
	{
		public System.Collections.Generic.List<string> checks;
		public string directory;
		public ExtensionService service;

		/// <summary>
		/// Rewrites the whole checks file on every call, so the file stays complete even if a later
		/// step throws.
		/// </summary>
		internal void RecordCheck(bool passed, string message)
		{
			checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
			File.WriteAllLines(Path.Combine(directory, UiStrings.ChecksFileName()), checks);
		}

		internal void SavePng(BitmapSource image, string name)
		{
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(image));
			using (var stream = File.Create(Path.Combine(directory, name + UiStrings.PngExtension())))
			{
				encoder.Save(stream);
			}
		}

		/// <summary>
		/// Polls the condition immediately and then after each HelpTitleSize-millisecond sleep, for
		/// up to 7000 ms. The outcome is recorded, and a failure then throws so the scenario stops.
		/// </summary>
		internal void WaitUntilTrue(Func<bool> condition, string message)
		{
			var deadline = Environment.TickCount64 + 7000L;
			var done = condition();
			while (!done && Environment.TickCount64 < deadline)
			{
				Thread.Sleep(HelpTitleSize);
				done = condition();
			}
			RecordCheck(done, message);
			if (!done)
				throw new InvalidOperationException(message);
		}

		internal async Task DisposeServiceAsync()
		{
			await service.DisposeAsync();
		}
	}

	private sealed partial class ExtensionMatcher
	{
		public HubController runtime;
		public Guid first;
		public Rect widgetBounds;
		public Guid second;
		public WidgetView widget;
		public ViewContext wristContext;
		public ExtensionSnapshot baseline;
		public ExtensionLive live;
		public TaskCompletionSource<ActionResult> pendingGlobal;
		public WorkspaceToolbarPanel toolbarPanel;
		public string longTitle;
		public ScenarioContext Recorder;
		public Func<ActionState, bool> AnyFirstActionFilter;
		public Func<ActionState, bool> FirstCheckedActionFilter;
		public Func<ActionState, bool> SecondCheckedActionFilter;
		public Func<ExtensionWidgetRegistration, ExtensionWidgetRegistration> WidgetRegistrationMapper;
		public Func<HitRegion, bool> LabelFilter;

		internal bool IsFirstInstanceReady()
		{
			runtime.SyncExtensions();
			// Ready only when both the widget view and the wrist view for the first instance
			// resolve a runtime.
			return runtime.ResolveRuntime(first, UiStrings.WidgetViewKind(), null).Item3 is not null &&
				runtime.ResolveRuntime(first, UiStrings.WristViewKind(), UiStrings.WristViewSlot()).Item3 is not null;
		}

		internal bool IsInsideWidgetBounds(HitRegion region)
		{
			return widgetBounds.Contains(region.Bounds);
		}

		internal bool IsInWristPageBounds(HitRegion region)
		{
			var bounds = runtime.WristPageBounds;
			// Keeps the wrist page width but limits the area to an 88-unit strip at the origin,
			// e.g. width 400 gives (0, 0, 400, 88).
			bounds = new Rect(0d, 0d, bounds.Width, 88d);
			return bounds.Contains(region.Bounds);
		}

		internal bool HasFirstInstanceAction()
		{
			runtime.SyncExtensions();
			// ??= stores the delegate in the field on first use, so later polls reuse it.
			return Recorder.service.Snapshot.Live.Single().Actions.Actions.Any(AnyFirstActionFilter ??= IsFirstInstanceCheckedAction);
		}

		internal bool IsFirstInstanceCheckedAction(ActionState state)
		{
			if (state.ActionId == UiStrings.SetInstanceCheckedActionId() && state.InstanceId == first)
				return state.Checked;
			return false;
		}

		internal bool IsSecondInstanceAction(ActionState state)
		{
			return state.ActionId == UiStrings.SetInstanceCheckedActionId() && state.InstanceId == second;
		}

		internal bool HasNoExtensionCalls()
		{
			runtime.SyncExtensions();
			return runtime.extensionCalls.Count == 0;
		}

		internal bool IsFirstActionUnchecked()
		{
			runtime.SyncExtensions();
			// The action state is only read once no extension calls are pending, so an in-flight
			// call never counts as settled.
			if (runtime.extensionCalls.Count == 0)
				return !Recorder.service.Snapshot.Live.Single().Actions.Actions.Single(FirstCheckedActionFilter ??= IsFirstInstanceAction).Checked;
			return false;
		}

		internal bool IsFirstInstanceAction(ActionState state)
		{
			return state.InstanceId == first && state.ActionId == UiStrings.SetInstanceCheckedActionId();
		}

		internal bool IsSecondActionUnchecked()
		{
			runtime.SyncExtensions();
			if (runtime.extensionCalls.Count == 0)
				return Recorder.service.Snapshot.Live.Single().Actions.Actions.Single(SecondCheckedActionFilter ??= IsSecondActionMatch).Checked;
			return false;
		}

		internal bool IsSecondActionMatch(ActionState state)
		{
			return state.InstanceId == first && state.ActionId == UiStrings.SetInstanceCheckedActionId();
		}

		internal bool IsFirstWidgetSized()
		{
			runtime.SyncExtensions();
			// Requires the resolved widget width to equal StartupSplashCanvasWidth and a runtime
			// to be present.
			return runtime.ResolveRuntime(first, UiStrings.WidgetViewKind(), null).Item2?.Width == StartupSplashCanvasWidth &&
				runtime.ResolveRuntime(first, UiStrings.WidgetViewKind(), null).Item3 is not null;
		}

		internal bool IsWidgetVisibleLabel(HitRegion region)
		{
			// The close label is always accepted; every other region must lie inside the widget's
			// content rect.
			if (region.Label != UiStrings.WidgetCloseLabel())
				return GetContentRect(widget).Contains(region.Bounds);
			return true;
		}

		internal bool IsFirstInstanceContext(ViewContext context)
		{
			return context.Kind == UiStrings.WristViewKind() && context.InstanceId == first;
		}

		internal bool IsWristView(ViewSnapshot view)
		{
			return view.ViewId == wristContext.ViewId;
		}

		internal void ReplaceContextsAndViews(ViewContext context, ViewSnapshot view)
		{
			var replacer = new ViewReplacer();
			replacer.context = context;
			replacer.view = view;
			// Replaces the runtime's cached snapshot with baseline holding only live. Its contexts
			// and views are mapped through a ViewReplacer built with the given context and view.
			runtime.extensionSnapshot = baseline with
			{
				Live = new ExtensionLive[]
				{
					live with
					{
						Contexts = live.Contexts.Select(replacer.ReplaceContext).ToArray(),
						Views = live.Views.Select(replacer.ReplaceView).ToArray()
					}
				}
			};
		}

		internal bool IsPendingTaskEntry((string, Guid, Guid, Task<ActionResult>) call)
		{
			// Reference equality identifies the exact call whose result task is pendingGlobal's
			// task.
			return ReferenceEquals(call.Item4, pendingGlobal.Task);
		}

		internal bool IsPendingTaskMatch((string, Guid, Guid, Task<ActionResult>) call)
		{
			return ReferenceEquals(call.Item4, pendingGlobal.Task);
		}

		internal bool IsToolbarEntryTarget(JsonElement element)
		{
			// Deserializes the entry and compares its target id with the first instance's id in
			// the configured Guid format.
			return ExtensionJson.Read<ToolbarEntry>(element).Target?.Id == FormatGuid(first, UiStrings.GuidFormat());
		}

		internal void ClearToolbarPanel()
		{
			// Saves the current toolbarPanel value through the runtime.
			runtime.SavePanel(toolbarPanel);
		}

		internal ExtensionStatus WithLongTitleWidgets(ExtensionStatus status)
		{
			// Replaces each widget registration's title with longTitle and leaves all other fields
			// unchanged.
			return status with { Widgets = status.Widgets.Select(WidgetRegistrationMapper ??= WithLongTitle).ToArray() };
		}

		internal ExtensionWidgetRegistration WithLongTitle(ExtensionWidgetRegistration registration)
		{
			return registration with { Title = longTitle };
		}

		internal bool MatchesOptionTitle((string, bool, Action) option)
		{
			// Compares against the localized title, so the match follows the runtime's current
			// language.
			return option.Item1 == runtime.Localize(UiStrings.OptionTitleKey());
		}

		internal bool IsSameToolbarPanel(WorkspaceToolbarPanel panel)
		{
			return panel.Id == toolbarPanel.Id;
		}

		internal JsonElement ToRetargetedJson(ToolbarEntry entry)
		{
			ToolbarEntry target;
			// Only entries with the set-checked action id are retargeted, to the second instance
			// in the active project. Other entries are serialized back unchanged.
			if (entry.Id != UiStrings.SetInstanceCheckedActionId())
				target = entry;
			else
				target = entry with { Target = new HostTarget(UiStrings.InstanceTargetKind(), FormatGuid(second, UiStrings.GuidFormat()), runtime.Active.Id) };
			return ExtensionJson.Value<ToolbarEntry>(target);
		}
	}
}
