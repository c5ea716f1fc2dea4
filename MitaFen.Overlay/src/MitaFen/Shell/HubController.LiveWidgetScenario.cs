/*
 * Runs two end-to-end scenarios against live widgets and reports each outcome through
 * caller-supplied check, save and wait delegates. RunWidgetScenario keeps its shared state in an
 * ExtensionVerifier whose fields are filled in before any of its helpers run. It then presses
 * widget, action-bar and wrist controls, resizes a widget with a simulated grip, docks a second
 * panel, kills the extension's child process and checks recovery, and toggles the launchpad
 * extension while inspecting the widget menu. RunMultiWidgetScenario copies a live package into a
 * versioned folder and feeds a separate HubController rewritten snapshots with one and then two
 * widget contributions. Steps depend on order: each press is followed by a wait for the action
 * state to flip, and time is advanced between steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Valve.VR;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
	/// <summary>
	/// The lookup into widgetViews by the instance key expects the widget's view to exist already;
	/// check takes a condition and a label, save a bitmap and a name, and wait a predicate and a
	/// label.
	/// </summary>
	private static void RunWidgetScenario(HubController harness, MitaFen.Extensions.ExtensionService service, Guid instance, Action<bool, string> check, Action<BitmapSource, string> save, Action<Func<bool>, string> wait)
	{
		// The verifier's helpers read these fields, so every one is assigned before WaitForReady
		// or any press is called.
		ExtensionVerifier verifier = new();
		verifier.Harness = harness;
		verifier.wait = wait;
		verifier.instance = instance;
		verifier.check = check;
		verifier.save = save;
		verifier.service = service;
		verifier.key = WidgetKeyPrefix + verifier.instance.ToString();
		verifier.view = verifier.Harness.widgetViews[verifier.key];
		// now is the simulated clock; it starts at 10000 and is moved forward by AdvanceNow and by
		// 100 for each hand step below.
		verifier.now = 10000;
		// Test surfaces share y -100 and z -2 (the scale menu uses z -1.5) and are offset only
		// along x or by rotation, so their poses can be compared directly.
		verifier.view.Pose = Matrix4x4.CreateTranslation(0, -100, -2);
		verifier.view.LayoutWidth = WidgetWidth;
		verifier.view.LayoutHeight = 420;
		verifier.view.Scroll = 0;
		// Font scale 1, no grab stabilization and no haptics keep the later size and pose checks
		// independent of the project's saved settings.
		verifier.Harness.Project.InterfaceFontScale = 1;
		verifier.Harness.Project.GrabStabilizationLevel = 0;
		verifier.Harness.Project.HapticFeedback = false;
		verifier.Harness.ResetWorkspace();
		verifier.WaitForReady();
		verifier.AdvanceNow();
		verifier.check(IsPaintCurrent(verifier.view), "default widget snapshot");
		verifier.surface = verifier.view.Surface;
		verifier.SaveOverlayScreenshot(verifier.surface, "idle");
		// The current checked state is recorded so the first press can be checked to invert it,
		// and the action-bar press can be checked to restore it.
		bool atlasSource = verifier.IsTargetActionChecked();
		verifier.PressWidget(verifier.surface, verifier.view.Hits.Single(DelegateCache.Instance.HasAydLabel), verifier.key);
		verifier.WaitForActionState(!atlasSource);
		verifier.AdvanceNow();
		// The action bar gets its own surface with order 26, placed 1.5 to the right, with width
		// scale ActionBarWidth / 800.
		verifier.Harness.workspaceActions = new OverlaySurface(Guid.NewGuid().ToString(), 26);
		verifier.Harness.workspaceActions.UploadBitmap(verifier.Harness.RenderWorkspaceActions());
		verifier.Harness.workspaceActions.SetPlacement(Matrix4x4.CreateTranslation(1.5f, -100, -2), verifier.Harness.ActionBarWidth / 800f, 1);
		verifier.Harness.workspaceActions.SetVisible(true);
		verifier.Harness.bottomBar.Expand(verifier.now);
		verifier.SaveOverlayScreenshot(verifier.Harness.workspaceActions, "top menu");
		verifier.PressWidget(verifier.Harness.workspaceActions, verifier.Harness.workspaceActionHits.Single(DelegateCache.Instance.HasAmTooltip), "Orig_Workspaces");
		verifier.WaitForActionState(atlasSource);
		verifier.Harness.wrist = new OverlaySurface(Guid.NewGuid().ToString(), FloatingPanelOrder);
		Point corner;
		ControllerState hand;
		Matrix4x4 moved;
		WidgetView extraView;
		string extraKey;
		bool initialOpen, initialVisible;
		Matrix4x4 extraInverse;
		Vector3 localCorner;
		string packageRoot;
		int processId;
		OverlaySurface scaleMenu;
		string identity;
		// The wrist is exercised in advanced layout and then in flat layout; readyPredicate is
		// created once and reused by later waits.
		foreach(bool layout in new[] { true, false })
		{
			verifier.Harness.Project.FlatWrist = layout;
			verifier.Harness.SyncExtensions();
			verifier.wait(verifier.readyPredicate ?? (verifier.readyPredicate = new Func<bool>(verifier.HasOwnedPanel)), "wrist layout " + layout.ToString());
			verifier.Harness.wrist.UploadBitmap(verifier.Harness.RenderWrist());
			// The wrist surface is turned 0.2 rad about Y and moved to x -1.4, beside the widget.
			verifier.Harness.wrist.SetPlacement(Matrix4x4.CreateRotationY(.2f) * Matrix4x4.CreateTranslation(-1.4f, -100, -2), .45f, 1);
			verifier.Harness.wrist.SetVisible(true);
			verifier.SaveOverlayScreenshot(verifier.Harness.wrist, "Orig_Wrist " + (layout ? "advanced" : "flat"));
			// The state is read again on each pass because the previous pass's press toggled it.
			atlasSource = verifier.IsTargetActionChecked();
			verifier.PressWidget(verifier.Harness.wrist, verifier.Harness.wristHits.Single(DelegateCache.Instance.HasAydLabelB), "resize");
			verifier.WaitForActionState(!atlasSource);
		}

		// The point sits 6 logical units inside the bottom-right corner, so the simulated cursor
		// lands on the widget's corner grip.
		corner = new Point(verifier.surface.LogicalWidth - 6, verifier.surface.LogicalHeight - 6);
		hand = CreateSurfaceCursor(verifier.surface, corner, true);
		verifier.Harness.hands[1] = hand;
		// Clearing these arrays makes the held trigger count as a new press rather than one that
		// is still waiting to be released.
		Array.Clear(verifier.Harness.waitForRelease);
		Array.Clear(verifier.Harness.previousTrigger);
		// Three passes at 100-unit steps make a press at the corner, a drag of -0.18 along x and
		// +0.1 along y, and a trigger release; SaveHandStates after each pass stores that pass's
		// hand input for the next one.
		verifier.Harness.ProcessHands(verifier.now += 100, null, true);
		verifier.Harness.SaveHandStates();
		verifier.check(verifier.Harness.windowResize is not null, "surface-corner grip resizes the widget");
		moved = MatrixMath.Translate(hand.Pose, -.18f, .1f, 0);
		verifier.Harness.hands[1] = hand with
		{
			Pose = moved,
			Aim = moved
		};
		verifier.Harness.ProcessHands(verifier.now += 100, null, true);
		verifier.Harness.SaveHandStates();
		verifier.Harness.hands[1] = verifier.Harness.hands[1] with
		{
			Trigger = false
		};
		verifier.Harness.ProcessHands(verifier.now += 100, null, true);
		verifier.Harness.SaveHandStates();
		verifier.WaitForReady();
		verifier.AdvanceNow();
		// The resize must shrink the layout width while the physical width per logical unit stays
		// .65 / WidgetWidth; for example, halving LogicalWidth must halve Width too.
		verifier.check(verifier.view.LayoutWidth < WidgetWidth &&
		verifier.surface.LogicalWidth == verifier.view.LayoutWidth &&
		verifier.surface.LogicalHeight == GetWidgetHeight(verifier.view) && Math.Abs(verifier.surface.Width / verifier.surface.LogicalWidth - .65 / WidgetWidth) < .000001,
			"resizing scales logically resolved content without changing the resolution");
		verifier.SaveOverlayScreenshot(verifier.surface, "resized widget");
		verifier.Harness.workspaceActions.SetVisible(false);
		verifier.Harness.wrist.SetVisible(false);
		// A second widget view is registered under its definition's id so it can be docked to the
		// main widget.
		extraView = new WidgetView
		{
			Definition = new MitaFen.Core.WidgetDefinition
			{
				Name = "Asset Explorer"
			},
			Open = true,
			Visible = true,
			LayoutWidth = WidgetWidth,
			LayoutHeight = 420,
			Pose = Matrix4x4.CreateTranslation(0, -100, -2)
		};
		extraKey = WidgetKeyPrefix + extraView.Definition.Id.ToString();
		verifier.Harness.widgetViews[extraKey] = extraView;
		verifier.Harness.panelDocksLoaded = true;
		// Dock link: the main widget's key is linked to extraKey on the right side; the check
		// further down expects a gap of .012 between the two surfaces.
		verifier.Harness.panelDocks.Attach(verifier.key, new MitaFen.Core.PanelDock(extraKey, MitaFen.Core.DockSide.Right, 0, 35, null));
		initialOpen = false;
		initialVisible = false;
		verifier.Harness.ApplyPanelDockState(ref initialOpen, ref initialVisible);
		verifier.AdvanceNow();
		verifier.Harness.ApplyPanelDockState(ref initialOpen, ref initialVisible);
		verifier.AdvanceNow();
		// The native pose is reset and the standing universe is selected before IsAtSurfacePose is
		// polled for up to 1000 ms.
		verifier.nativePose = default;
		verifier.universe = ETrackingUniverseOrigin.TrackingUniverseStanding;
		verifier.check(SpinWait.SpinUntil(verifier.IsAtSurfacePose, 1000), "native pose");
		Matrix4x4.Invert(extraView.Surface.Pose, out extraInverse);
		// The midpoint of the main surface's left edge is moved into the docked surface's local
		// space. For a right dock it must lie in that plane (Z near 0) at X = half the docked
		// width + .012; with a docked width of 0.5 that is X = 0.262.
		localCorner = Vector3.Transform(Vector3.Transform(new Vector3(-verifier.surface.Width / 2, 0, 0),
			verifier.surface.Pose), extraInverse);
		verifier.check(Math.Abs(localCorner.Z) < .0001 &&
		Math.Abs(localCorner.X - extraView.Surface.Width / 2 - .012) < .0001,
			"right dock uses both panel half-widths plus its authored gap");
		// Closing the only docked page must hide the main surface and make it non-interactive,
		// while its view stays Open.
		extraView.Open = false;
		verifier.Harness.ApplyPanelDockState(ref initialOpen, ref initialVisible);
		verifier.AdvanceNow();
		verifier.check(verifier.view.Open && !verifier.surface.Interactive && !verifier.surface.Visible,
			"closing the only docked help page hides the whole workspace");
		extraView.Open = true;
		verifier.Harness.ApplyPanelDockState(ref initialOpen, ref initialVisible);
		verifier.WaitForReady();
		verifier.AdvanceNow();
		verifier.check(verifier.surface.Interactive && verifier.surface.Visible && verifier.view.Open, "reopening it restores the hidden workspace");
		// Removing the dock link and hiding the extra panel leaves only the main widget for the
		// crash steps.
		verifier.Harness.panelDocks.Links.Remove(verifier.key);
		extraView.Open = false;
		extraView.Surface.SetVisible(false);
		verifier.Harness.ReleasePress(true);
		Array.Clear(verifier.Harness.waitForRelease);
		verifier.Harness.Project.FlatWrist = true;
		verifier.Harness.Project.Wrist.RightHand = false;
		// Both hands are marked invalid so that no hand input runs during crash recovery.
		verifier.Harness.hands[0] = verifier.Harness.hands[0] with
		{
			Valid = false
		};
		verifier.Harness.hands[1] = verifier.Harness.hands[1] with
		{
			Valid = false
		};
		// The serialized workspace state taken before the crash; after the restart it must match
		// exactly.
		packageRoot = verifier.SerializeWorkspaceState();
		// Single throws unless exactly one package matches HasStatusId.
		processId = verifier.service.Snapshot.Management.Packages.Single(DelegateCache.Instance.HasStatusId).ProcessId;
		using(Process childProcess = Process.GetProcessById(processId))
		{
			string dotnet = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "dotnet", "dotnet.exe"));
			// The process is killed only if its main module is the bundled dotnet.exe under the
			// app's base directory; a null or different path throws before anything is killed.
			if(!string.Equals(childProcess.MainModule?.FileName, dotnet, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("The odd test process was not the bundled .NET host.");
			childProcess.Kill();
			// Waits at most 3000 ms for the process to exit before the wait for recovery starts.
			childProcess.WaitForExit(3000);
		}

		verifier.wait(new Func<bool>(verifier.IsExtensionReady), "host recovery and hung process cleanup");
		verifier.AdvanceNow();
		verifier.VerifyOverlayState("same content after crash", packageRoot);
		// Blocks on the async enable call so the following wait sees the extension's new state.
		verifier.service.SetEnabledAsync("mitafen.launchpad", true, true, CancellationToken.None).GetAwaiter()
			.GetResult();
		verifier.WaitForReady();
		verifier.AdvanceNow();
		// After re-enabling, the same surface object must be reused and shown in OpenVR, the state
		// must be unchanged, and the package must report a process id different from the killed
		// one.
		verifier.check(verifier.view.Surface == verifier.surface && verifier.surface.Visible && verifier.surface.Interactive &&
		OpenVR.Overlay.IsOverlayVisible(verifier.surface.Handle) && verifier.view.Hits.Any(DelegateCache.Instance.HasAydLabelC) && verifier.SerializeWorkspaceState() == packageRoot &&
		verifier.service.Snapshot.Management.Packages.Single(DelegateCache.Instance.HasStatusIdAlt).ProcessId != processId,
			"privately captured live UI restarts visible and interactive");
		verifier.SaveOverlayScreenshot(verifier.surface, "restarted local content");
		// No assembly loaded in this process may match HasAssemblyName, which shows the package
		// ran in its own process.
		verifier.check(!AppDomain.CurrentDomain.GetAssemblies().Any(DelegateCache.Instance.HasAssemblyName),
			"local package remains a separate process without host assemblies");
		// First throws if the launchpad list has no entry matching IsContributionKind.
		verifier.captured = ExtensionListBuilder.BuildListForSnapshot(verifier.service.Snapshot, "mitafen.launchpad").First(DelegateCache.Instance.IsContributionKind);
		verifier.Harness.widgetCreating = true;
		verifier.Harness.widgetFunctionMenu = false;
		verifier.Harness.widgetMenuView.Scroll = 10000;
		// The menu surface is disposed in the finally block even when a check or an extension call
		// throws.
		scaleMenu = new OverlaySurface(Guid.NewGuid().ToString(), 70);
		try
		{
			scaleMenu.UploadBitmap(verifier.Harness.RenderWidgetMenu());
			scaleMenu.SetPlacement(Matrix4x4.CreateTranslation(0, -100, -1.5f), .65f, 1);
			scaleMenu.SetVisible(true);
			verifier.check(verifier.Harness.widgetMenuHits.Any(verifier.MatchesCapturedLabel), "scaled Launchpad function menu");
			verifier.SaveOverlayScreenshot(scaleMenu, "large widget menu");
			identity = verifier.SerializeWorkspaceState();
			// The launchpad is disabled, and the workspace state must then still equal identity.
			verifier.service.SetEnabledAsync("mitafen.launchpad", false, false, CancellationToken.None).GetAwaiter().GetResult();
			verifier.Harness.SyncExtensions();
			verifier.AdvanceNow();
			verifier.VerifyOverlayState("phone token after overlay reload", identity);
			scaleMenu.UploadBitmap(verifier.Harness.RenderWidgetMenu());
			// While the launchpad is disabled its list must have exactly three entries, and no
			// menu hit may carry the captured label.
			verifier.check(
				ExtensionListBuilder.BuildListForSnapshot(verifier.service.Snapshot, "mitafen.launchpad").Length == 3 &&
				verifier.Harness.widgetMenuHits.All(verifier.ExcludesCapturedLabel),
				"ordinal controls stay distinct for local apps");
			// Creating a widget from the captured entry must not queue any extension creation.
			verifier.Harness.CreateWidget(verifier.captured);
			verifier.check(verifier.Harness.extensionCreations.Count == 0, "non-install actions hidden");
			verifier.SaveOverlayScreenshot(scaleMenu, "marketplace function menu");
			verifier.service.SetEnabledAsync("mitafen.launchpad", true, true, CancellationToken.None).GetAwaiter()
				.GetResult();
			verifier.WaitForReady();
			verifier.AdvanceNow();
			verifier.check(verifier.view.Surface == verifier.surface && verifier.surface.Visible && verifier.surface.Interactive &&
			OpenVR.Overlay.IsOverlayVisible(verifier.surface.Handle) && verifier.view.Hits.Any(DelegateCache.Instance.HasAydLabelD) &&
			verifier.SerializeWorkspaceState() == identity, "privately captured marketplace UI restarts visible and interactive");
			verifier.SaveOverlayScreenshot(verifier.surface, "restarted attestation-verified marketplace");
			// Menu hits are read only after RenderWidgetMenu, so the scroll is set and the menu
			// re-rendered before the check.
			verifier.Harness.widgetMenuView.Scroll = 10000;
			scaleMenu.UploadBitmap(verifier.Harness.RenderWidgetMenu());
			verifier.check(verifier.Harness.widgetMenuHits.Any(verifier.MatchesCapturedTitle),
				"marketplace editor shows Uninstall below Screenshot");
			verifier.SaveOverlayScreenshot(scaleMenu, "editor function menu with uninstall");
		}
		finally
		{
			scaleMenu.Dispose();
		}
	}

	/// <summary>
	/// value must hold exactly one Live entry; the package is copied into key/v10.
	/// </summary>
	private static void RunMultiWidgetScenario(MitaFen.Extensions.ExtensionSnapshot value, string key, Action<bool, string> check, Action<BitmapSource, string> save)
	{
		ManifestFixture fixture = new();
		MitaFen.Extensions.ExtensionLive original = value.Live.Single();
		fixture.root = Path.Combine(key, "v10");
		// Files are copied recursively with their relative paths kept; File.Copy without overwrite
		// throws if key/v10 already holds a file of the same name.
		foreach(string source in Directory.GetFiles(original.Package.Root, "*", SearchOption.AllDirectories))
		{
			string destination = Path.Combine(fixture.root, Path.GetRelativePath(original.Package.Root, source));
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			File.Copy(source, destination);
		}

		fixture.original = original.Package.Manifest;
		// The package must contribute exactly one widget, which is cloned with InstanceTypeId
		// "v10.launchpad".
		fixture.primary = fixture.original.Contributes.Widgets.Single() with
		{
			InstanceTypeId = "v10.launchpad"
		};
		// The controller is built with no-op callbacks and is disposed in the finally block.
		HubController versioned = new(_ =>
		{
		}, false, null, _ =>
		{
		}, null, null, null, false);
		try
		{
			fixture.instances = value.Management.Instances.Select(DelegateCache.Instance.RenameInstance).ToArray();
			// Live is replaced by the original entry pointing at a manifest with only the primary
			// widget, and the instances are the renamed copies.
			versioned.extensionSnapshot = value with
			{
				Live =
				[
					original with
					{
						Package = fixture.WriteManifestWithWidgets([fixture.primary])
					}
				],
				Management = value.Management with
				{
					Instances = fixture.instances
				}
			};

			MitaFen.Core.WidgetDefinition[] originalWidgets = versioned.EnumerateWidgetDefinitions().ToArray();
			check(originalWidgets.All(fixture.MatchesSingleInstanceName),
				"original widget v10 permission and identity failure");
			versioned.SyncWidgetViews(originalWidgets);
			versioned.widgetViews[WidgetKeyPrefix + originalWidgets[0].Id.ToString()].Open = true;
			// Each scale is rendered and saved as a percentage; the int cast truncates, so 1.25
			// gives "scale 125" and .8 gives "scale 80".
			foreach(double scale in new[] { .8, 1.0, 1.25 })
			{
				versioned.Project.InterfaceFontScale = scale;
				save(versioned.RenderWidgetMenu(), "Original_Workspaces scale " + ((int)(scale * 100)));
				check(versioned.widgetMenuHits.Count(fixture.LabelMatchesFirstInstance) == 1 &&
				versioned.widgetMenuHits.Any(fixture.LabelMatchesSecondInstance),
					"one marketplace editor Screenshot/Launch hit, no Uninstall yet, scale " + scale.ToString());
			}

			// The second manifest adds a copy of the primary widget with Id "appIds" and its own
			// title key; Management is carried over from the previous snapshot.
			versioned.extensionSnapshot = versioned.extensionSnapshot with
			{
				Live =
				[
					original with
					{
						Package = fixture.WriteManifestWithWidgets([fixture.primary, fixture.primary with
						{
							Id = "appIds",
							TitleKey = "widgets.launchpadAppIds"
						}])
					}
				]
			};
			fixture.multiple = versioned.EnumerateWidgetDefinitions().ToArray();
			// Every instance must match two widgets, all widget ids must be distinct, and each
			// widget id from the first pass must still be present.
			check(fixture.instances.All(fixture.HasTwoMatchingWidgets) &&
				fixture.multiple.Select(DelegateCache.Instance.GetWidgetId).Distinct().Count() == fixture.multiple.Length && originalWidgets.All(fixture.HasSameIdWidget),
				"runtime preserves each permission revocation, duplicates package values");
		}
		finally
		{
			versioned.Dispose();
		}
	}
}
