/*
 * Runs a scripted end-to-end check of the settings panel's extension management and returns 1 if
 * any recorded line starts with "FAIL ", otherwise 0. It builds a scratch extension service,
 * imports and enables the bundled "proxitok" package, and constructs a HubController over it. It
 * then drives the settings page through selection, keyboard editing, saves, page switches,
 * clearing, closing, resizing, an optional SteamVR floating-panel pass, disabling and a
 * marketplace render. DesktopChecks records each outcome and waits for asynchronous effects by
 * re-syncing extensions before testing a predicate. ManagementFormDriver holds the form under test
 * and clicks its items by matching resolved node labels to hit regions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Valve.VR;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Any exception, including a wait timeout or a Single that finds no match, is caught and
    /// recorded as a FAIL line, so the return value still reflects it.
    /// </summary>
    internal static int RunSettingsPageCheck(string repositoryRoot, string directory, bool openSteamVr)
    {
        var run = new DesktopChecks();
        run.directory = directory;
        // CreateDirectory creates missing parent folders and does nothing if the folder already
        // exists; the service keeps its data in a "Data" subfolder beneath it.
        Directory.CreateDirectory(run.directory);
        run.checks = new List<string>();
        run.service = new ExtensionService(Path.Combine(run.directory, "Data"), AppContext.BaseDirectory, false, null);
        // host stays null until the controller is built, and the finally block uses ?. on it, so a
        // failure before construction still disposes the service.
        run.host = null;
        try
        {
            var driver = new ManagementFormDriver();
            // The driver reaches the controller only through checks2.host, so its predicates are
            // usable only after run.host is assigned below.
            driver.checks2 = run;
            if (openSteamVr)
            {
                // The SteamVR path needs VR_OVERRIDE set to a non-blank value; an init error
                // becomes an exception, and the finally block still calls OpenVR.Shutdown because
                // openSteamVr is true.
                if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VR_OVERRIDE")))
                    throw new InvalidOperationException("VR_OVERRIDE is required for SteamVR validation.");
                var error = EVRInitError.None;
                OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background, "STARTUP_INFO");
                if (error != EVRInitError.None)
                    throw new InvalidOperationException(error.ToString());
            }
            // The service API is asynchronous but this method is synchronous, so each call blocks
            // on GetResult.
            driver.checks2.service.ImportAsync(Path.Combine(repositoryRoot, "Sources", "MitaFen.Extensions", "proxitok"), default, false, false).GetAwaiter().GetResult();
            driver.checks2.service.SetEnabledAsync("proxitok", true, true, default).GetAwaiter().GetResult();
            // The counter is reset before the controller exists, so any desktop input raised
            // during construction is also counted toward the final zero check.
            driver.desktopInput = 0;
            // driver.CountDesktopInput is handed to the controller as a callback; every call
            // increments desktopInput.
            run.host = new HubController(static _ => { }, false, null, driver.CountDesktopInput, null, null, run.service, false);
            var overlay = run.host;
            overlay.input = CreateHeadInput(Matrix4x4.CreateTranslation(0f, -100f, 0f), true);
            overlay.gesture.DoubleGrab(FollowTarget.Head);
            overlay.gesture.CommitPreview();
            overlay.projection.Complete();
            overlay.settingsOpen = true;
            overlay.ApplySettingsPage(6);
            overlay.SyncExtensions();
            run.SaveScreenshot(overlay.GetSettingsBitmap(), "components.png");
            // ComponentNames must hold at least seven entries so that the category index 6 applied
            // above is in range.
            run.WriteCheck(overlay.ComponentCategory == 6 && ComponentNames.Length >= 7, "component registry with independent view scroll");
            // Single throws when zero or several hits carry this label, which ends the run as a
            // FAIL.
            overlay.settingsHits.Single(hit => hit.Label == "ProxiTok settings").Activate!(0f);
            run.WriteCheck(overlay.vrSettingsRead is not null, "attached-default extension form is read");
            run.WaitUntil(run.HasSettingsView);
            Guid? instanceId = overlay.vrSettingsSnapshot.Context.InstanceId;
            // The check expects no instance id on the context while the single installed package
            // already reports a positive process id.
            run.WriteCheck(!instanceId.HasValue && run.service.Snapshot.Management.Packages.Single().ProcessId > 0, "selecting the extension alone starts its configurator");
            var running = overlay.vrSettingsSnapshot;
            // The driver keeps this form object so every later edit, read and click targets the
            // same instance.
            driver.form = overlay.extensionForms[overlay.VrSettingsFormKey];
            run.SaveScreenshot(overlay.GetSettingsBitmap(), "extension-form.png");
            run.WriteCheck(driver.form.Nodes.Any(node => node.Type == UiNodeKind.Text) && driver.form.Nodes.Any(node => node.Type == UiNodeKind.Button), "bundled ProxiTok extension paints its settings form on the panel");
            driver.field = driver.form.Node("displayText");
            // MatchesSettingsLabel compares each hit's label with the resolved text of the
            // displayText node's Label.
            overlay.settingsHits.Single(driver.MatchesSettingsLabel).Activate!(0f);
            run.WriteCheck(overlay.extensionText?.Management?.ViewId == running.Context.ViewId && overlay.keyboardOpen, "selecting a widget focuses the visible keyboard proxy on the same running ProxiTok service");
            // The whole buffer is selected before inserting, then CommitTextEdit and
            // ActivateTextFormAction push the text into the form, which the check reads back.
            overlay.extensionText.Buffer.SelectAll();
            overlay.extensionText.Buffer.Insert("- pinned text");
            overlay.CommitTextEdit();
            overlay.ActivateTextFormAction();
            run.WriteCheck(driver.form.Value(driver.form.Node("displayText")).GetString() == "- pinned text", "attached keyboard input reaches the existing extension form");
            driver.form.Edit("displayText", ExtensionJson.Value("You are here"));
            // The check after this click expects the save to fail with "Preview service did not
            // respond" while the form stays dirty.
            driver.ActivateSettingsItem("reset");
            run.WaitUntil(run.HasNoSettingsAction);
            run.WriteCheck(overlay.vrSettingsError == "Preview service did not respond" && driver.form.IsDirty, "failing save paints an error and leaves the edit pending");
            driver.form.Edit("displayText", ExtensionJson.Value("You are here temporarily"));
            driver.form.Edit("promptSignature", ExtensionJson.Value("signature"));
            driver.form.Edit("markerOpacity", ExtensionJson.Value(9));
            // Three fields are edited before one click, then the run waits for the action to clear
            // and the form to become clean before reading disk.
            driver.ActivateSettingsItem("reset");
            run.WaitUntil(run.HasNoSettingsAction);
            run.WaitUntil(driver.IsFormClean);
            // A separate repository over the service root reads the persisted state directly
            // rather than through the running service.
            var repository = new ExtensionRepository(run.service.Root);
            var installed = repository.Registry.Packages.Single();
            run.WriteCheck(repository.ReadState(installed, null, 1).Data.GetProperty("displayText").GetString() == "You are here temporarily", "normalized attached text in persisted state");
            driver.form.Edit("displayText", ExtensionJson.Value("Closing draft"));
            driver.ActivateSettingsItem("reset");
            // The page switch follows the click without waiting, so the save is still in flight;
            // the wait drains the detached actions before the check.
            overlay.ApplySettingsPage(4);
            run.WaitUntil(run.HasNoDetachedActions);
            run.WriteCheck(!driver.form.IsDirty && repository.ReadState(installed, null, 1).Data.GetProperty("displayText").GetString() == "Closing draft", "returning Components persists in-flight edit");
            overlay.ApplySettingsPage(6);
            overlay.OpenSettingsPage("proxitok", "settings", null);
            run.WaitUntil(run.HasSettingsSnapshot);
            driver.form.Edit("displayText", ExtensionJson.Value("Unsaved draft"));
            // Recording the current view id lets HasNoNewManagementView wait until the snapshot is
            // gone and every live context still carries this id, meaning no new view was opened.
            driver.previousView = overlay.vrSettingsSnapshot.Context.ViewId;
            overlay.ApplySettingsPage(4);
            run.WaitUntil(driver.HasNoNewManagementView);
            run.WriteCheck(overlay.vrSettingsSnapshot is null && driver.form.IsDirty, "rendered component refresh preserves in-flight edit");
            overlay.ApplySettingsPage(6);
            overlay.OpenSettingsPage("proxitok", "settings", null);
            run.WaitUntil(run.HasSettingsSnapshotView);
            // A different view id with the draft still in the form shows that a new session
            // replaced the old one without losing the edit.
            run.WriteCheck(overlay.vrSettingsSnapshot.Context.ViewId != driver.previousView && driver.form.Value(driver.form.Node("displayText")).GetString() == "Unsaved draft", "failed removed ProxiTok preview is replaced by a running session when its rendered component opens");
            var snapshot = overlay.vrSettingsSnapshot;
            var reset = driver.form.Node("reset");
            // The snapshot captured before clearing is passed in as a stale action;
            // vrSettingsAction must remain null afterwards.
            overlay.ClearSettingsState(true);
            overlay.HandleSettingsAction(snapshot, driver.form, reset, driver.form.Parameters(reset));
            run.WriteCheck(overlay.vrSettingsAction is null, "cleared settings ignore a stale form action");
            overlay.OpenSettingsPage("proxitok", "settings", null);
            // Opening and clearing back to back checks that the pending read is cancelled and all
            // management contexts close.
            overlay.ClearSettingsState(true);
            run.WaitUntil(run.HasNoManagementContexts);
            run.WriteCheck(overlay.vrSettingsRead is null, "cleared settings leave no pending form read");
            overlay.OpenSettingsPage("proxitok", "settings", null);
            run.WaitUntil(run.HasSettingsSnapshotPage);
            overlay.settingsOpen = false;
            // Closing is done by clearing settingsOpen and calling UpdateSettingsView; reopening
            // uses the same two steps.
            overlay.UpdateSettingsView();
            run.WaitUntil(run.HasNoManagementViews);
            run.WriteCheck(overlay.vrSettingsSnapshot is null, "closing settings stops the extension preview");
            overlay.settingsOpen = true;
            overlay.UpdateSettingsView();
            run.WaitUntil(run.HasSettingsPage);
            PanelState panel = overlay.GetViewForKey("settings");
            // A 640 by 400 layout is small enough that the navigation gets a positive scroll
            // maximum, and every hit must keep non-negative Left and Top.
            panel.LayoutWidth = 640;
            panel.LayoutHeight = 400;
            overlay.OpenSettingsRoot();
            overlay.GetSettingsBitmap();
            var navRegion = overlay.settingsNavRegion;
            run.WriteCheck(navRegion is not null && navRegion.Max > 0d && overlay.settingsHits.All(hit => hit.Bounds.Left >= 0 && hit.Bounds.Top >= 0), "small settings panel scrolls its navigation and keeps hits inside the client area");
            // Scrolling region 4 to its maximum and re-rendering rebuilds the hits, after which a
            // "Marketplace" hit must exist.
            overlay.SetScrollOffset(4, overlay.settingsNavRegion.Max);
            overlay.GetSettingsBitmap();
            run.WriteCheck(overlay.settingsHits.Any(hit => hit.Label == "Marketplace"), "marketplace entry is reachable from the extension settings entry");
            overlay.ApplySettingsPage(6);
            overlay.OpenSettingsPage("proxitok", "settings", null);
            run.WaitUntil(run.HasSettingsContent);
            panel.LayoutWidth = 1000;
            panel.LayoutHeight = 560;
            // The larger layout is restored and the component list is scrolled back to the top
            // before the panel is painted again.
            overlay.componentScroll[6] = 0d;
            if (openSteamVr)
            {
                // Once settings is non-null, WaitUntil also calls UpdateSettingsRaster, so the
                // wait for frames drives the painting.
                overlay.settings = new OverlaySurface("MitaFen.SmokeForm", FloatingPanelOrder);
                overlay.nextUi = 0d;
                run.WaitUntil(run.SettingsHasFrames);
                run.SaveScreenshot(overlay.lastSettingsRaster, "floating-panel.png");
                overlay.settings.SetPlacement(Matrix4x4.CreateTranslation(0f, -100f, -2f), 0.9f, 1f);
                overlay.settings.SetVisible(true);
                overlay.settings.Interactive = true;
                var resetHit = overlay.settingsHits.Single(hit => hit.Label == "Reset to default");
                // The hit centre in settings pixels is mapped to panel units: x runs from -0.5 at
                // the left edge to 0.5 at the right, and y is flipped so the top is positive. A
                // centre at (750, 140) with SettingsWidth 1000 and SettingsHeight 560 gives 0.25
                // times Width and 0.25 times Height.
                var resetX = (float)((resetHit.Bounds.X + resetHit.Bounds.Width / 2d) / overlay.SettingsWidth - 0.5) * overlay.settings.Width;
                var resetY = (float)(0.5 - (resetHit.Bounds.Y + resetHit.Bounds.Height / 2d) / overlay.SettingsHeight) * overlay.settings.Height;
                var resetPose = MatrixMath.Translate(overlay.settings.Pose, resetX, resetY, 0.5f);
                // Hand 0 is a valid device 1 at the computed pose; hand 1 copies it as device 2
                // marked invalid, so only hand 0 can hit.
                overlay.hands[0] = new ControllerState(1u, true, resetPose, false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
                overlay.hands[1] = overlay.hands[0] with { Device = 2u, Valid = false };
                // Both per-hand trigger history arrays are cleared before the hit test and the
                // scripted press.
                Array.Clear(overlay.waitForRelease);
                Array.Clear(overlay.previousTrigger);
                run.WriteCheck(overlay.FindHitTarget(overlay.hands[0], null)?.Kind == "settings", "hardware primary trigger yields the floating panel's reported hit");
                // The expected image is the last raster copied as BGRA, four bytes per pixel,
                // sized from the surface's pixel dimensions.
                var beforeCapture = new byte[overlay.settings.PixelWidth * overlay.settings.PixelHeight * 4];
                PixelCopy.CopyBgraPixels(overlay.lastSettingsRaster, beforeCapture);
                byte[] after = Array.Empty<byte>();
                int differences = beforeCapture.Length;
                // The readback is polled every 20 ms for up to 2000 ms; the do-while compares at
                // least once, and the loop stops as soon as every byte matches.
                var capturedByWpf = Environment.TickCount64 + 2000L;
                do
                {
                    after = overlay.settings.ReadOverlayPixels();
                    for (int index = 0; index < after.Length; index += 4)
                        (after[index], after[index + 2]) = (after[index + 2], after[index]);
                    differences = 0;
                    for (int index = 0; index < beforeCapture.Length; index++)
                        if (beforeCapture[index] != after[index]) differences++;
                    if (differences == 0) break;
                    Thread.Sleep(20);
                }
                while (Environment.TickCount64 < capturedByWpf);
                // The final difference count and byte total are written to trace.txt whether or
                // not the frames matched.
                File.WriteAllText(Path.Combine(run.directory, "trace.txt"), $"frameDiff={differences} comparedBytes={beforeCapture.Length}");
                // The readback is saved as a 192 DPI BGRA image with a stride of four bytes per
                // pixel.
                run.SaveScreenshot(BitmapSource.Create(overlay.settings.PixelWidth, overlay.settings.PixelHeight, 192d, 192d, PixelFormats.Bgra32, null, after, overlay.settings.PixelWidth * 4), "floating-panel-readback.png");
                run.WriteCheck(differences == 0, "WPF composed frame committed to the transport");
                // Three passes at 1000, 1010 and 1020 give released, pressed, released;
                // SaveHandStates after each makes the next pass see the previous trigger state.
                overlay.ProcessHands(1000d, null, true);
                overlay.SaveHandStates();
                overlay.hands[0] = overlay.hands[0] with { Trigger = true };
                overlay.ProcessHands(1010d, null, true);
                overlay.SaveHandStates();
                overlay.hands[0] = overlay.hands[0] with { Trigger = false };
                overlay.ProcessHands(1020d, null, true);
                overlay.SaveHandStates();
                run.WriteCheck(overlay.vrSettingsExtension.Length == 0, "component details pane closes on Reset to default without changing extension state");
            }
            // Resetting the scroll and rendering before the click ensures the displayText hit
            // exists at a known position.
            overlay.OpenSettingsPage("proxitok", "settings", null);
            run.WaitUntil(run.HasSettingsLayout);
            overlay.componentScroll[6] = 0d;
            overlay.GetSettingsBitmap();
            driver.ActivateSettingsItem("displayText");
            run.WriteCheck(overlay.extensionText is not null, "selecting the text field opens its keyboard help");
            // Disabling goes straight through the service, and SyncExtensions propagates it to the
            // controller.
            run.service.SetEnabledAsync("proxitok", false, false, default).GetAwaiter().GetResult();
            overlay.SyncExtensions();
            run.WriteCheck(overlay.extensionText is null && overlay.vrSettingsSnapshot is null && overlay.vrSettingsStopped, "disabling ProxiTok stops its preview and removes its keyboard help");
            overlay.ClearSettingsState(true);
            run.SaveScreenshot(overlay.GetSettingsBitmap(), "disabled-extension.png");
            // After the state is cleared and repainted, no hit label may contain "ProxiTok" in an
            // ordinal comparison.
            run.WriteCheck(!overlay.settingsHits.Any(hit => hit.Label?.Contains("ProxiTok", StringComparison.Ordinal) == true), "disabled extensions are not startable components");
            run.WriteCheck(driver.desktopInput == 0, "the settings check injects no desktop input");
            // WPF controls need an Application; OnExplicitShutdown keeps it from shutting down
            // when windows close.
            if (Application.Current is null)
                new Application().ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var marketplace = new ExtensionListPanel(static (_, _) => Task.FromResult<OperationResult>(null!), null, null, null);
            marketplace.RenderCatalog(new CatalogModel(run.service.Snapshot.Management, null));
            // The marketplace must show no button whose automation id starts with "extension-" and
            // no ManagementPage anywhere in its visual tree.
            run.WriteCheck(!EnumerateVisualDescendants(marketplace).OfType<System.Windows.Controls.Button>().Any(button => AutomationProperties.GetAutomationId(button).StartsWith("extension-", StringComparison.Ordinal)) && !EnumerateVisualDescendants(marketplace).OfType<ManagementPage>().Any(),
                "marketplace expose API with no hosted entries");
        }
        catch (Exception error)
        {
            run.checks.Add("FAIL " + error?.ToString());
            File.WriteAllLines(Path.Combine(run.directory, "result.txt"), run.checks);
        }
        finally
        {
            // The controller is disposed before the service it uses, and OpenVR is shut down last,
            // only when it was initialised.
            run.host?.Dispose();
            run.service.DisposeAsync().AsTask().GetAwaiter().GetResult();
            if (openSteamVr) OpenVR.Shutdown();
        }
        return run.checks.Any(item => item.StartsWith("FAIL ", StringComparison.Ordinal)) ? 1 : 0;
    }

    private sealed partial class DesktopChecks
    {
        public string directory = string.Empty;
        public List<string> checks = new();
        /// <summary>
        /// Assigned in RunSettingsPageCheck before any check runs; the null! initialiser only
        /// silences the nullable warning.
        /// </summary>
        public ExtensionService service = null!;
        public HubController? host;

        /// <summary>
        /// Polls for up to 10 seconds, syncing the extensions first and, once the floating panel
        /// exists, painting it as the frame loop does.
        /// </summary>
        internal void WaitUntil(Func<bool> condition)
        {
            // The condition is tested after each sync, so one that already holds returns after a
            // single pass without sleeping.
            long deadline = Environment.TickCount64 + 10000;
            do
            {
                host!.SyncExtensions();
                if (host.settings is not null) host.UpdateSettingsRaster();
                if (condition()) return;
                Thread.Sleep(15);
            }
            while (Environment.TickCount64 < deadline);
            // The timeout propagates to the outer catch, which records it as a FAIL.
            throw new TimeoutException("Settings check timed out.");
        }

        internal void WriteCheck(bool passed, string message)
        {
            checks.Add((passed ? "PASS " : "FAIL ") + message);
        }

        /// <summary>
        /// File.Create overwrites any earlier file of the same name in the output directory.
        /// </summary>
        internal void SaveScreenshot(BitmapSource? image, string name)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = File.Create(Path.Combine(directory, name));
            encoder.Save(stream);
        }

        internal bool HasSettingsView() => host!.vrSettingsSnapshot?.View is not null && host.extensionForms.ContainsKey(host.VrSettingsFormKey);

        internal bool HasNoSettingsAction() => host!.vrSettingsAction is null;

        internal bool HasNoDetachedActions() => host!.vrSettingsDetachedActions.Count == 0;

        internal bool HasSettingsSnapshot() => host!.vrSettingsSnapshot?.View is not null;

        /// <summary>
        /// Besides a view, the snapshot's view id must appear in at least one live extension's
        /// management contexts.
        /// </summary>
        internal bool HasSettingsSnapshotView() => host!.vrSettingsSnapshot is { View: not null } snapshot
            && host.extensionSnapshot.Live.Any(live => live.ManagementContexts.Any(context => context.ViewId == snapshot.Context.ViewId));

        internal bool HasNoManagementContexts() => host!.vrSettingsRead is null && host.extensionSnapshot.Live.All(live => live.ManagementContexts.Length == 0);

        /// <summary>
        /// Passes once the snapshot's contribution id equals the page the controller has recorded
        /// as open.
        /// </summary>
        internal bool HasSettingsSnapshotPage() => host!.vrSettingsSnapshot is { } snapshot && snapshot.Context.ContributionId == host.vrSettingsPage;

        internal bool HasNoManagementViews() => host!.vrSettingsSnapshot is null && host.extensionSnapshot.Live.All(live => live.ManagementContexts.Length == 0);

        internal bool HasSettingsPage() => host!.VrSettingsVisible && host.vrSettingsSnapshot?.View is not null;

        internal bool HasSettingsContent() => host!.VrSettingsHasContent;

        /// <summary>
        /// Requires at least one painted frame on the floating surface and a saved raster for the
        /// screenshot and pixel comparison.
        /// </summary>
        internal bool SettingsHasFrames() => host!.settings!.Frames > 0 && host.lastSettingsRaster is not null;

        internal bool HasSettingsLayout()
        {
            if (!host!.VrSettingsHasContent) return false;
            // Rendering rebuilds settingsHits, so this predicate passes only after a layout has
            // produced at least one hit.
            host.GetSettingsBitmap();
            return host.settingsHits.Count > 0;
        }
    }

    private sealed partial class ManagementFormDriver
    {
        public DesktopChecks checks2 = null!;
        /// <summary>
        /// Incremented by the controller's desktop-input callback; the run expects it to remain
        /// zero.
        /// </summary>
        public int desktopInput;
        public ExtensionFormState form = null!;
        public UiNode field = null!;
        /// <summary>
        /// Holds the view id seen before a page switch, for HasNoNewManagementView.
        /// </summary>
        public Guid previousView;

        internal void CountDesktopInput(uint code)
        {
            // The key code is ignored; only the number of calls matters.
            desktopInput++;
        }

        internal bool IsFormClean() => !form.IsDirty;

        internal bool HasNoNewManagementView() => checks2.host!.vrSettingsSnapshot is null
            && checks2.host.extensionSnapshot.Live.All(live => live.ManagementContexts.All(context => context.ViewId == previousView));

        internal bool MatchesSettingsLabel(HitRegion hit) => hit.Label == DelegateCache.Instance.ResolveUiText(field.Label);

        /// <summary>
        /// Lays the panel out, then activates the hit that carries the node's label, as a click on
        /// the panel would.
        /// </summary>
        internal void ActivateSettingsItem(string id)
        {
            // The label is resolved from the form node and rendering refreshes the hits first;
            // Single throws if the label matches no hit or several hits.
            string label = DelegateCache.Instance.ResolveUiText(form.Node(id).Label);
            checks2.host!.GetSettingsBitmap();
            checks2.host.settingsHits.Single(hit => hit.Label == label).Activate(0f);
        }
    }
}
