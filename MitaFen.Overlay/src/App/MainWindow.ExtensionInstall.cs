/*
 * Copies an extension package into a new output directory and rewrites its manifest there. It then
 * starts a separate runtime process, installs and enables the package through driver commands, and
 * hosts an ExtensionManagerPanel in an off-screen WPF window. The panel is driven through
 * selection, accordion toggling, detaching, hiding, disabling, copying, a second derived package
 * and a delete that is made to fail once, recording each check. Waits use predicates on
 * ExtensionInstallChecks, which holds captured baselines and instances. The check list goes to a
 * results file, and the finally block always shuts down the panel, window and runtime process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using App.Controls;
using App.Host;
using Desktop;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;


namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow {

	/// <summary>
	/// Returns 1 when an exception escapes the try block, after writing the checks plus the failure
	/// text; otherwise it returns 0. An exception thrown before the try (for example an existing
	/// output directory) propagates to the caller instead.
	/// </summary>
	internal static int InstallExtensionPackage(string packageSource, string outputDirectory) {
		ExtensionTestDriver driver = new ();
		driver.output = outputDirectory;
		// A relative outputDirectory is resolved against the process's current directory, so every
		// later path and the results file are absolute.
		driver.output = Path.GetFullPath(driver.output);
		// The directory must not exist yet; File.Copy below does not overwrite, so leftovers from
		// an earlier run would otherwise make copies throw partway through.
		if (Directory.Exists(driver.output)) throw new IOException(Localization.UiStrings.he());
		Directory.CreateDirectory(driver.output);
		// The driver fields are reset before the try because the catch and finally blocks read
		// checks, output, window, manager, owner and session even when an early step fails.
		driver.checks = [];
		driver.owner = null;
		driver.window = null;
		driver.manager = null;
		driver.session = Localization.UiStrings.Bx();
		driver.opens = 0;
		driver.closes = 0;
		// Incremented before each OnRevisionChanged call, so the panel sees 1, then 2, then 3.
		long revision = 0;
		driver.failNextDelete = false;
		driver.deleteCalls = 0;
		// Constructing an Application sets Application.Current; OnExplicitShutdown keeps closing
		// or hiding the hosted window from ending the application.
		if (Application.Current == null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
		// Continuations posted through the synchronization context then run on this thread's
		// dispatcher, the same thread that owns the WPF objects created below.
		SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
		try {
		ExtensionInstallChecks install = new ();
		install.Driver = driver;
		string packagePath = Path.Combine(install.Driver.output, Localization.UiStrings.hF());
		// The copy loop relies on Files returning paths relative to the package root, which are
		// joined both to packageSource and to packagePath.
		string[] files = ExtensionPackage.Files(Path.GetFullPath(packageSource));
		int index;
		for (index = 0; index < files.Length; index++) {
			string file = files[index];
			string target = Path.Combine(packagePath, file);
			// Creates any nested subfolder of the target before copying, since File.Copy does not
			// create directories.
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(Path.Combine(packageSource, file), target);
		}
		ExtensionManifest manifest = ExtensionPackage.Load(packagePath).Manifest;
		// Distinct keeps the added required feature to a single entry even when the manifest
		// already lists it.
		manifest = manifest with {
			RequiredFeatures = [.. manifest.RequiredFeatures.Append(Localization.UiStrings.hf()).Distinct()]
		};
		manifest = manifest with {
			Contributes = manifest.Contributes with {
				Features = manifest.Contributes.Features?.Any(DelegateCache.Instance.HasFeatureId) == true ? manifest.Contributes.Features : [.. manifest.Contributes.Features ?? [], new (Localization.UiStrings.hG(), Localization.UiStrings.hg())],
				InstanceTypes = [.. manifest.Contributes.InstanceTypes.Select(DelegateCache.Instance.ApplyDefaultFeature)],
				Widgets = [.. manifest.Contributes.Widgets.Select(DelegateCache.Instance.ApplyDefaultFeatureToWidget)],
				Actions = [.. manifest.Contributes.Actions.Select(DelegateCache.Instance.ApplyDefaultFeatureToAction)]
			}
		};
		// Only the copied manifest is overwritten; the package at packageSource is left unchanged.
		File.WriteAllText(Path.Combine(packagePath, Localization.UiStrings.hH()), System.Text.Json.JsonSerializer.Serialize(manifest, ExtensionJson.Options));
		install.runtime = Path.Combine(install.Driver.output, Localization.UiStrings.Cu());
		Directory.CreateDirectory(install.runtime);
		// The started process is stored in driver.owner so the finally block can ask it to exit or
		// kill it.
		install.Driver.owner = Process.Start(ProcessLauncher.CreateStartInfo([Localization.UiStrings.BootstrapCommand(), install.runtime, Localization.UiStrings.ge()]));
		// The runtime writes its snapshot file asynchronously, so it is polled for before being
		// read.
		WaitUntilTrueWithMessage(install.RuntimeFileExists);
		// The session string read here is needed later by the exit request in the finally block.
		using (System.Text.Json.JsonDocument snapshotDocument = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(install.runtime, Localization.UiStrings.CQ()))))
			install.Driver.session = snapshotDocument.RootElement.GetProperty(Localization.UiStrings.gF()).GetString();
		install.Driver.SendCommand(Localization.UiStrings.gf(), new ExtensionRequestPayload(Localization.UiStrings.Bx(), packagePath, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), false, false, default(Guid)));
		// Single throws unless the catalog holds exactly one package, which sends the run to the
		// catch block.
		string packageId = install.Driver.GetExtensionState().Catalog.Packages.Single().Id;
		install.Driver.SendCommand(Localization.UiStrings.gg(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), true, true, default(Guid)));
		// This command and the next differ only in their fourth argument; the instances they
		// produce are later told apart by the name predicates.
		install.Driver.SendCommand(Localization.UiStrings.hh(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.gF(), Localization.UiStrings.hI(), false, false, default(Guid)));
		install.Driver.SendCommand(Localization.UiStrings.hh(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.gF(), Localization.UiStrings.hi(), false, false, default(Guid)));
		install.first = install.Driver.GetExtensionState().Catalog.Instances.Single(DelegateCache.Instance.IsInstanceNamed);
		// The panel's configuration store lives under the output directory, and its commands go
		// through the driver's SendCommandAsync.
		install.Driver.manager = new ExtensionManagerPanel(new WidgetConfigStore(Path.Combine(install.Driver.output, Localization.UiStrings.Cp())), install.Driver.SendCommandAsync, null);
		DockPanel dock = new ();
		DockPanel.SetDock(install.Driver.manager.HeaderActions, Dock.Top);
		dock.Children.Add(install.Driver.manager.HeaderActions);
		// Added last, the manager fills the space left under the header actions docked at the top.
		dock.Children.Add(install.Driver.manager);
		Border border = new () { Child = dock, Margin = new (20) };
		// Placed far off-screen, not activated and not in the taskbar, so the window renders
		// without taking focus; the fixed size keeps screenshots comparable.
		install.Driver.window = new () {
			Content = border,
			Width = 1080,
			Height = 780,
			Left = -10000,
			Top = 0,
			ShowActivated = false,
			ShowInTaskbar = false
		};
		ThemeHelper.ApplyThemeToWindow(install.Driver.window);
		install.Driver.window.Show();
		// The panel loads catalog items only after a revision change; the wait below then polls
		// until an item for the first instance appears.
		install.Driver.manager.OnRevisionChanged(++revision);
		WaitUntilTrueWithMessage(install.AnyItemMatchesFirst);
		// List items are looked up by a fixed prefix plus the instance Id.
		FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem = install.Driver.FindElementById(Localization.UiStrings.HN() + install.first.Id.ToString());
		WaitUntilTrueWithMessage(install.Driver.AllManagerItemsMatch);
		install.Driver.RecordCheck(FindAncestors<ManagementPage>(install.Driver.manager).Count() == 1 && !FindAncestors<Button>(install.Driver.manager).Any(DelegateCache.Instance.IsLbButton), Localization.UiStrings.hJ());
		FindAncestors<TextBox>(install.Driver.manager).Single().Text = Localization.UiStrings.hj();
		install.Driver.RecordCheck(!install.Driver.manager.CanHibernate, Localization.UiStrings.hK());
		// Baselines for the open and close counters; the accordion predicates compare the driver's
		// current counts with these values.
		install.accordionOpens = install.Driver.opens;
		install.accordionCloses = install.Driver.closes;
		// The cast assumes SelectedItem is the ListBoxItem container returned by FindElementById;
		// its first ButtonBase descendant is used as the accordion toggle.
		ButtonBase accordionButton = FindAncestors<ButtonBase>((ListBoxItem)FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem).First();
		// Raising ClickEvent directly invokes the click handlers without simulated mouse input or
		// focus.
		accordionButton.RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.IsAccordionClosed);
		install.Driver.RecordCheck(!install.Driver.manager.CanHibernate, Localization.UiStrings.hk());
		accordionButton.RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.IsAccordionOpened);
		// After closing and reopening the accordion, the text typed earlier must still be shown.
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.hj(), Localization.UiStrings.hL());
		install.before = install.Driver.opens;
		// Replacing the border's child removes the whole dock from the visual tree, which should
		// close the extension; putting the dock back must reopen it with the text intact.
		border.Child = new TextBlock { Text = Localization.UiStrings.hl() };
		WaitUntilTrueWithMessage(install.Driver.HasClosedExtension);
		border.Child = dock;
		WaitUntilTrueWithMessage(install.HasOpenedSinceBaseline);
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.hj(), Localization.UiStrings.hM());
		ExtensionInstance other = install.Driver.GetExtensionState().Catalog.Instances.Single(DelegateCache.Instance.HasInstanceName);
		FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem = install.Driver.FindElementById(Localization.UiStrings.HN() + other.Id.ToString());
		WaitUntilTrueWithMessage(install.Driver.AllManagerItemsMatch);
		// Selecting the other instance must show an empty text box, and going back must bring the
		// first instance's text back.
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.Bx(), Localization.UiStrings.hm());
		FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem = install.Driver.FindElementById(Localization.UiStrings.HN() + install.first.Id.ToString());
		WaitUntilTrueWithMessage(install.Driver.AllManagerItemsMatch);
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.hj(), Localization.UiStrings.hN());
		install.before = install.Driver.opens;
		install.priorCloses = install.Driver.closes;
		// Hiding the window must produce a close beyond priorCloses, and showing it again must
		// produce an open beyond before.
		install.Driver.window.Hide();
		WaitUntilTrueWithMessage(install.HasNewClose);
		install.Driver.window.Show();
		WaitUntilTrueWithMessage(install.HasOpenedAfterBaseline);
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.hj(), Localization.UiStrings.hn());
		// The boolean flags set to false here and true at 133 make a disable followed by a
		// re-enable of the package.
		install.Driver.SendCommand(Localization.UiStrings.gg(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), false, false, default(Guid)));
		WaitUntilTrueWithMessage(install.Driver.IsRetryDisabled);
		// Records a pass with no condition of its own; it depends only on the preceding wait
		// returning.
		install.Driver.RecordCheck(true, Localization.UiStrings.hO());
		install.Driver.SendCommand(Localization.UiStrings.gg(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), true, false, default(Guid)));
		WaitUntilTrueWithMessage(install.Driver.AllManagerItemsMatch);
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.hj(), Localization.UiStrings.ho());
		install.Driver.SendCommand(Localization.UiStrings.HE(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.hG(), Localization.UiStrings.Bx(), false, false, default(Guid)));
		WaitUntilTrueWithMessage(install.Driver.IsAddDisabled);
		install.Driver.SendCommand(Localization.UiStrings.HE(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.hG(), Localization.UiStrings.Bx(), true, false, default(Guid)));
		WaitUntilTrueWithMessage(install.Driver.AllManagerItemsMatch);
		install.Driver.RecordCheck(FindAncestors<TextBox>(install.Driver.manager).Single().Text == Localization.UiStrings.hj(), Localization.UiStrings.hP());
		install.Driver.CaptureScreenshot(Localization.UiStrings.hp());
		((Button)install.Driver.FindElementById(Localization.UiStrings.hQ())).RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.Driver.AllManagerItemsMatch);
		// The runtime's registry is read straight from disk, and Single requires exactly one
		// installed package there.
		install.repository = new (Path.Combine(install.runtime, Localization.UiStrings.CN()));
		install.installed = install.repository.Registry.Packages.Single();
		WaitUntilTrueWithMessage(install.FirstStateIsOne);
		// Instance ids are captured before the copy click, so the new instance is the only one
		// whose id is not in this set.
		install.priorIds = [.. install.Driver.GetExtensionState().Catalog.Instances.Select(DelegateCache.Instance.GetInstanceId)];
		((Button)install.Driver.FindElementById(Localization.UiStrings.hq())).RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.HasExpectedCountAndSession);
		install.copied = install.Driver.GetExtensionState().Catalog.Instances.Single(install.IsNotPriorId);
		// The copied instance must become the selected item and start with state value 1.
		install.Driver.RecordCheck(FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem == install.Driver.FindElementById(Localization.UiStrings.HN() + install.copied.Id.ToString()) && install.ReadStateInt(install.copied.Id) == 1, Localization.UiStrings.hR());
		((Button)install.Driver.FindElementById(Localization.UiStrings.hQ())).RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.CopiedStateIsTwo);
		// The second click on the same button targets the selected copy, taking it to 2 while the
		// first instance must stay at 1.
		install.Driver.RecordCheck(install.ReadStateInt(install.first.Id) == 1, Localization.UiStrings.hr());
		install.Driver.CaptureScreenshot(Localization.UiStrings.hS());
		// At a width of 760 the management page must still be laid out at least 240 wide.
		install.Driver.window.Width = 760;
		install.Driver.CaptureScreenshot(Localization.UiStrings.hs());
		install.Driver.RecordCheck(FindAncestors<ManagementPage>(install.Driver.manager).Single().ActualWidth >= 240, Localization.UiStrings.hT());
		string legacyPath = Path.Combine(install.Driver.output, Localization.UiStrings.ht());
		// The second package is copied from the already rewritten package, not from packageSource.
		string[] packageFiles = ExtensionPackage.Files(packagePath);
		for (index = 0; index < packageFiles.Length; index++) {
			string packageFile = packageFiles[index];
			string legacyTarget = Path.Combine(legacyPath, packageFile);
			Directory.CreateDirectory(Path.GetDirectoryName(legacyTarget));
			File.Copy(Path.Combine(packagePath, packageFile), legacyTarget);
		}
		install.legacy = ExtensionPackage.Load(legacyPath).Manifest;
		// The derived manifest gets a suffixed id, its own API range, filtered required features
		// and only management pages without an instance type; the check at 178 expects no
		// ManagementPage for its instance.
		install.legacy = install.legacy with { Id = $"{packageId}{Localization.UiStrings.hU()}", Api = new ApiRange(Localization.UiStrings.hu(), Localization.UiStrings.hV()), RequiredFeatures = [.. install.legacy.RequiredFeatures.Where(DelegateCache.Instance.DiffersFromExpected)], Contributes = install.legacy.Contributes with { ManagementPages = [.. install.legacy.Contributes.ManagementPages.Where(DelegateCache.Instance.HasNoInstanceType)] } };
		File.WriteAllText(Path.Combine(legacyPath, Localization.UiStrings.hH()), System.Text.Json.JsonSerializer.Serialize(install.legacy, ExtensionJson.Options));
		install.Driver.SendCommand(Localization.UiStrings.gf(), new ExtensionRequestPayload(Localization.UiStrings.Bx(), legacyPath, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), false, false, default(Guid)));
		install.Driver.SendCommand(Localization.UiStrings.gg(), new ExtensionRequestPayload(install.legacy.Id, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), true, true, default(Guid)));
		WaitUntilTrueWithMessage(install.AnyInstanceLegacy);
		install.legacyInstance = install.Driver.GetExtensionState().Catalog.Instances.Single(install.MatchesLegacyExtension);
		install.Driver.manager.OnRevisionChanged(++revision);
		WaitUntilTrueWithMessage(install.AnyLegacyItem);
		FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem = install.Driver.FindElementById(Localization.UiStrings.HN() + install.legacyInstance.Id.ToString());
		WaitUntilTrueWithMessage(install.Driver.HasManagerText);
		install.Driver.RecordCheck(!FindAncestors<ManagementPage>(install.Driver.manager).Any(), Localization.UiStrings.hv());
		install.Driver.CaptureScreenshot(Localization.UiStrings.hW());
		// Disabling the first package and bumping the revision must reorder the list so the
		// derived package's item comes before the first instance's item.
		install.Driver.SendCommand(Localization.UiStrings.gg(), new ExtensionRequestPayload(packageId, Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), Localization.UiStrings.Bx(), false, false, default(Guid)));
		install.Driver.manager.OnRevisionChanged(++revision);
		WaitUntilTrueWithMessage(install.IsLegacyBeforeFirst);
		install.Driver.RecordCheck(install.Driver.GetManagerItems().ToList().FindIndex(install.MatchesLegacyItemIdCheck) < install.Driver.GetManagerItems().ToList().FindIndex(install.MatchesFirstItemIdCheck), Localization.UiStrings.hw());
		FindAncestors<ListBox>(install.Driver.manager).First().SelectedItem = install.Driver.FindElementById(Localization.UiStrings.HN() + install.copied.Id.ToString());
		// Layout is pumped so ActualHeight reflects the current selection before it is stored as
		// the baseline.
		PumpFrames25Ms();
		double listHeight = FindAncestors<ListBox>(install.Driver.manager).First().ActualHeight;
		((Button)install.Driver.FindElementById(Localization.UiStrings.hX() + install.copied.Id.ToString())).RaiseEvent(new (ButtonBase.ClickEvent));
		PumpFrames25Ms();
		// Single requires exactly one open popup anywhere under the window.
		install.popup = FindAncestors<Popup>(install.Driver.window).Single(DelegateCache.Instance.IsPopupOpen);
		install.Driver.RecordCheck(FindAncestors<TextBlock>(install.popup.Child).Any(install.MatchesCopiedName), Localization.UiStrings.hx());
		install.Driver.CaptureScreenshot(Localization.UiStrings.hY());
		// Makes the driver fail the next delete request, so the first confirmation must leave the
		// popup open, count one delete call and keep the copied instance.
		install.Driver.failNextDelete = true;
		FindAncestors<Button>(install.popup.Child).Single(DelegateCache.Instance.HasIhLabel).RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.PopupContainsCopiedName);
		PumpFrames25Ms();
		install.Driver.RecordCheck(install.popup.IsOpen && install.Driver.deleteCalls == 1 && install.Driver.GetExtensionState().Catalog.Instances.Any(install.HasCopiedId), Localization.UiStrings.hy());
		// A failed delete must not change the list's height by one unit or more.
		install.Driver.RecordCheck(Math.Abs(FindAncestors<ListBox>(install.Driver.manager).First().ActualHeight - listHeight) < 1, Localization.UiStrings.hZ());
		install.Driver.CaptureScreenshot(Localization.UiStrings.hz());
		// The second confirmation runs with no failure armed, so the popup must close and the
		// delete-call count reach 2, while the first instance remains.
		FindAncestors<Button>(install.popup.Child).Single(DelegateCache.Instance.IsIhLabelled).RaiseEvent(new (ButtonBase.ClickEvent));
		WaitUntilTrueWithMessage(install.IsPopupClosedAndUnique);
		install.Driver.RecordCheck(install.Driver.deleteCalls == 2 && install.Driver.GetExtensionState().Catalog.Instances.Any(install.HasFirstId), Localization.UiStrings.IA());
		// The results file is written here only when every step finished; the catch block writes
		// it with the failure line instead.
		File.WriteAllLines(Path.Combine(install.Driver.output, Localization.UiStrings.ResultsFileName()), install.Driver.checks);
		} catch (Exception checkFailure) {
			driver.checks.Add(Localization.UiStrings.FailPrefix() + checkFailure);
			File.WriteAllLines(Path.Combine(driver.output, Localization.UiStrings.ResultsFileName()), driver.checks);
			// A screenshot is attempted only once the window exists, and any error from it is
			// ignored so the failure result still stands.
			if (driver.window != null) try { driver.CaptureScreenshot(Localization.UiStrings.Hs()); } catch { }
			return 1;
		} finally {
			// The panel is disposed before its window is closed.
			driver.manager?.Dispose();
			driver.window?.Close();
			if (driver.owner is not null && !driver.owner.HasExited) {
				try {
					// The runtime is first asked to exit over the pipe using the stored session;
					// it is killed if it has not exited within 10000 ms or if the request throws.
					WaitForTaskResultWithMessage(PipeProtocol.SendRequestAsync(driver.owner.Id, driver.session, Localization.UiStrings.ExitCommand(), Localization.UiStrings.Bx(), 0, 5000));
					if (!driver.owner.WaitForExit(10000)) driver.owner.Kill();
				} catch {
					if (!driver.owner.HasExited) driver.owner.Kill();
				}
			}
			// Disposed whether or not it was killed; a process that never started leaves owner
			// null and is skipped.
			driver.owner?.Dispose();
		}
		return 0;
	}
}
