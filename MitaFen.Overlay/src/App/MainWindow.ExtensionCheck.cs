/*
 * Drives a scripted end-to-end check of the extension manager UI against a separate host process.
 * It creates an output directory and starts the host through ProcessLauncher. It then opens an
 * off-screen MainWindow tied to that process by its id and a session string, and works through
 * buttons, check boxes, list boxes and pipe requests in a fixed order. CheckContext holds the
 * directory, host process, window, creation dialog and the lines collected by probe.Log.
 * ExtensionStepChecks holds the runtime folder, pending tasks and chosen controls, and its methods
 * serve as the predicates for the pumped waits. Each step relies on the packages, instances and
 * selections left by the steps before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Automation;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Returns 0 when the script reaches its end and 1 when any step throws. The 0 only means every
    /// step ran; the outcome of each individual check is in the lines written to the results file.
    /// The calling thread becomes the WPF dispatcher thread for the application and windows created
    /// here, so it must be an STA thread as WPF requires. The outer catch handles every failure,
    /// including a Single or First call that finds a wrong number of controls or records.
    /// </summary>
    internal static int RunExtensionCheck(string packagePath, string directory)
    {
        var probe = new CheckContext
        {
            directory = directory,
            packagePath = packagePath,
        };
        // The directory is made absolute so the runtime folder and the files written in the catch
        // block resolve to the same place even if the working directory changes. CreateDirectory
        // does nothing if the folder already exists. These two calls run before the try, so a
        // failure here propagates to the caller instead of producing a results file.
        probe.directory = Path.GetFullPath(probe.directory);
        Directory.CreateDirectory(probe.directory);
        // Window, creation dialog and host process start as null so the finally block can tell
        // which of them were actually created before a failure and clean up only those.
        probe.checks = [];
        probe.owner = null;
        probe.window = null;
        probe.creator = null;
        probe.session = UiStrings.Bx();

        // An Application is created only if none exists; its constructor registers it as
        // Application.Current. OnExplicitShutdown keeps closing the check window or dialog from
        // shutting the application down while the script is still running.
        if (System.Windows.Application.Current == null)
        {
            _ = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        }

        // A DispatcherSynchronizationContext on this thread makes awaits inside the window's async
        // code resume on this same thread. The WaitUntilTruePumped and WaitForTaskResultPumped
        // helpers keep the dispatcher running here, so those continuations get processed instead
        // of deadlocking.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext(
            System.Windows.Threading.Dispatcher.CurrentDispatcher));
        try
        {
            // The runtime folder sits inside the output directory and is handed to the host
            // process below. The duplicate check later opens an ExtensionRepository inside this
            // same folder to read stored instance state straight from disk.
            var scenario = new ExtensionStepChecks
            {
                Probe = probe,
                runtime = System.IO.Path.Combine(probe.directory, UiStrings.Cu()),
            };
            Directory.CreateDirectory(scenario.runtime);
            // The host is started as a separate process with three arguments, one of them the
            // runtime folder. Its process id, together with probe.session, addresses every later
            // PipeProtocol.SendRequestAsync call and the final exit request.
            probe.owner = System.Diagnostics.Process.Start(ProcessLauncher.CreateStartInfo([
                UiStrings.BootstrapCommand(),
                scenario.runtime, UiStrings.ge()]));
            // The window is only constructed after TryLoadSession has reported true, because the
            // constructor receives probe.session and the host's process id.
            WaitUntilTruePumped(scenario.TryLoadSession);
            // The window is placed at Left -10000 so it renders without appearing on screen. It is
            // not activated or shown in the taskbar, and its fixed 1080 by 760 size gives
            // screenshots and layout checks a known starting size.
            probe.window = new (
                true, null, true, null, probe.owner.Id, probe.session)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                Left = -10000,
                Top = 0,
                ShowActivated = false,
                ShowInTaskbar = false,
                Width = 1080,
                Height = 760,
            };
            // Show builds the visual tree. Every FindVisualChildren search below depends on that
            // tree, so none of them can run before this call.
            probe.window.Show();
            // The host timer is stopped so periodic work runs only when the check calls
            // OpenWidgets itself. This keeps the widget setup in step with the checks that
            // follow it.
            probe.window.hostTimer.Stop();
            // Frames are pumped and the manager is waited on until idle before the first catalog
            // read, so the first check sees a settled state rather than a load still in progress.
            probe.window.NavigatePage(UiStrings.Es());
            PumpFramesEvery(300);
            WaitUntilTruePumped(probe.IsManagerIdle);

            // The first check expects an empty catalog, with the button for that state visible.
            probe.Log(probe.ReadInfo().Catalog.Packages.Length == 0 &&
                probe.FindButtonById(UiStrings.gO()).IsVisible,
                UiStrings.go());
            // Three imports follow, each using a different file selector delegate. The `??=`
            // stores the cached delegate in a static field on first use and reuses it afterwards.
            // The first import is expected to leave the catalog empty, and the second is expected
            // to set LastError.
            probe.window.extensionManager.SelectImportFile = DelegateCache.StringFactory ??= DelegateCache.Instance.NoValue;
            probe.ClickButton(UiStrings.gP(), false);
            probe.Log(probe.ReadInfo().Catalog.Packages.Length == 0, UiStrings.gp());
            probe.window.extensionManager.SelectImportFile = probe.GetOutputPath;
            probe.ClickButton(UiStrings.gP(), true);
            probe.Log(probe.window.extensionManager.LastError != null, UiStrings.gQ());
            // The package count is not checked right after this import. The next count check comes
            // after the drop below, so the expected single package covers both imports.
            probe.window.extensionManager.SelectImportFile = probe.GetFullPackagePath;
            probe.ClickButton(UiStrings.gP(), false);
            // A copy of the package under a new file name in the output directory is passed to
            // ImportPaths, the same entry point as a file drop. The returned task is stored in
            // scenario so the pumped wait can poll whether it has completed.
            var packagePath1 = Path.Combine(probe.directory, UiStrings.gq());
            File.Copy(probe.packagePath, packagePath1);
            scenario.dropFirst = probe.window.extensionManager.ImportPaths([packagePath1]);
            WaitUntilTruePumped(scenario.IsFirstDropCompleted);
            // GetAwaiter().GetResult() rethrows the import task's own exception rather than an
            // AggregateException. A failed import therefore reaches the catch block with its
            // original error.
            scenario.dropFirst.GetAwaiter().GetResult();
            probe.Log(probe.ReadInfo().Catalog.Packages.Length == 1, UiStrings.gR());
            // Single throws unless exactly one package exists, which ends the run with exit code
            // 1. The package id read here is appended to button-id prefixes in most later lookups,
            // for example a prefix string followed by the id.
            var status = probe.ReadInfo().Catalog.Packages.Single();
            scenario.ExtensionId = status.Id;
            var id = scenario.ExtensionId;
            probe.Log(!FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager).Single(scenario.MatchesPanelId)
                .IsVisible, UiStrings.gr());
            var target = FindVisualChildren<ExpanderCard>(probe.window.extensionManager).Single(scenario.MatchesRowId);
            // RunProbe receives the row, the logging callback, a cached delegate and the
            // screenshot callback, so any checks it performs land in the same probe.checks list.
            ActionRowProbe.RunProbe(target, probe.Log, DelegateCache.ResetAction ??= DelegateCache.Instance.ShowTimedNotice, probe.SaveScreenshotNamed, null);
            probe.Log(target.Version.IsVisible && target.Version.Text == status.Version, UiStrings.gS());
            probe.Log(target.Header == probe.FindButtonById(UiStrings.gs() + id) &&
                !target.Actions.Children.OfType<System.Windows.Controls.Button>().Any(DelegateCache.ButtonFilterFive ??= DelegateCache.Instance.HasGsAutomationPrefix),
                UiStrings.gT());
            // The next four clicks toggle the row. Each result is found by matching a StackPanel
            // through a scenario predicate and checking its visibility after the click.
            probe.ClickButton(UiStrings.gt() + id, false);
            probe.Log(!FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager).Single(scenario.MatchesPanelEntry)
                .IsVisible, UiStrings.gU());
            probe.ClickButton(UiStrings.gs() + id, false);
            probe.Log(FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager).Single(scenario.MatchesPanelDetail)
                .IsVisible, UiStrings.gu());
            // The second click on the same header collapses the row again. The details panel first
            // stops taking hit tests and is only hidden later, so the first check looks at
            // hit-testing and the second waits until the panel is actually hidden.
            probe.ClickButton(UiStrings.gs() + id, false);
            scenario.closingDetails = FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager)
                .Single(scenario.MatchesPanelSummary);
            probe.Log(!target.IsExpanded && !scenario.closingDetails.IsHitTestVisible, UiStrings.gV());
            WaitUntilTruePumped(scenario.IsClosingDetailsHidden);
            probe.Log(!scenario.closingDetails.IsVisible, UiStrings.gv());
            probe.SaveScreenshot(UiStrings.gW(), null);
            // After this click the single package is expected to report Enabled as false, with the
            // matched header panel visible.
            probe.ClickButton(UiStrings.gw() + id, false);
            probe.Log(!probe.ReadInfo().Catalog.Packages.Single().Enabled &&
                FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager).Single(scenario.MatchesPanelHeader)
                .IsVisible, UiStrings.gX());
            // The feature check box must be unique. Its content is expected to be a TextBlock
            // whose text equals the translated string, which is compared through Localizer rather
            // than a fixed literal so the check holds in any language.
            var featureCheckBox = FindVisualChildren<System.Windows.Controls.CheckBox>(probe.window.extensionManager)
                .Single(scenario.MatchesCheckBoxId);
            probe.Log(featureCheckBox.Content is System.Windows.Controls.TextBlock text &&
                text.Text == Localizer.Translate(UiStrings.gx()), UiStrings.gY());
            probe.SaveScreenshot(UiStrings.gy(), null);
            // The check box is ticked before the same button is clicked again. The script then
            // waits for exactly one instance, and that instance is expected to belong to this
            // package with a ProcessId of 0.
            featureCheckBox.IsChecked = true;
            probe.ClickButton(UiStrings.gw() + id, false);
            WaitUntilTruePumped(probe.IsSingleInstanceReady);
            var instanceId = probe.ReadInfo().Catalog.Instances.Single().Id;
            probe.Log(probe.ReadInfo().Catalog.Instances.Single().ExtensionId == id, UiStrings.gZ());
            probe.Log(probe.ReadInfo().Catalog.Packages.Single().State == UiStrings.gz() &&
                probe.ReadInfo().Catalog.Packages.Single().ProcessId == 0, UiStrings.HA());
            probe.Log(!FindVisualChildren<System.Windows.Controls.Button>(probe.window.extensionManager).Any(DelegateCache.ButtonFilterSix ??= DelegateCache.Instance.HasAutomationPrefixR),
                UiStrings.Ha());
            // OpenWidgets is called by hand because the host timer was stopped, and the widget
            // manager appears only after it has run.
            probe.window.OpenWidgets();
            WaitUntilTruePumped(probe.HasWidgetManager);
            PumpFramesEvery(100);
            scenario.manager = probe.window.widgetManager;
            // Exactly one button across the whole window, not just the manager page, must match
            // the cached predicate once the widget manager exists.
            probe.Log(FindVisualChildren<System.Windows.Controls.Button>(probe.window).Count(DelegateCache.ButtonFilterSeven ??= DelegateCache.Instance.MatchesIdAutomation)
                == 1, UiStrings.HB());
            // The creation options are loaded once and reused: they build the dialog, supply the
            // stale choice, and serve as the reference list for the later order-independent key
            // comparison.
            var kinds = WaitForTaskResultPumped(scenario.manager.LoadCreationOptionsAsync());
            probe.Log(kinds.Any(DelegateCache.PluginFilterOne ??= DelegateCache.Instance.IsKindEq) && kinds.Any(DelegateCache.PluginFilterTwo ??= DelegateCache.Instance.IsKindFo) &&
                kinds.Any(scenario.MatchesExtension), UiStrings.Hb());
            // The dialog is placed off-screen and not activated, like the main window, so
            // screenshots can be taken without stealing focus.
            probe.creator = scenario.manager.CreateCreationDialog(kinds);
            probe.creator.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            probe.creator.Left = -10000;
            probe.creator.Top = 0;
            probe.creator.ShowActivated = false;
            probe.creator.Show();
            PumpFramesEvery(100);
            probe.SaveScreenshot(UiStrings.HC(), probe.creator);
            scenario.choiceList = FindVisualChildren<System.Windows.Controls.ListBox>(probe.creator).Single();
            var choice = kinds.First(scenario.MatchesExtensionEntry);
            // A row is selected first and the extension is then disabled at a given revision. The
            // logged check expects three items, a cleared selection and a disabled dialog button,
            // so disabling must also clear the selection.
            scenario.choiceList.SelectedItem = scenario.choiceList.Items.OfType<System.Windows.Controls.ListBoxItem>()
                .First(scenario.MatchesItemExtension);
            scenario.SetEnabledAtRevision(false, 0x0F4241);
            probe.Log(scenario.choiceList.Items.Count == 3 && scenario.choiceList.SelectedItem == null &&
                !FindVisualChildren<System.Windows.Controls.Button>(probe.creator).Single(DelegateCache.ButtonFilterEight ??= DelegateCache.Instance.HasJmAutomationId).IsEnabled,
                UiStrings.Hc());
            // Selecting the stale choice is expected to fail with InvalidOperationException, which
            // sets rejected. Any other exception type escapes to the outer catch, and the instance
            // id must stay the same as before.
            scenario.staleCreation = scenario.manager.SelectCreationOptionAsync(choice);
            WaitUntilTruePumped(scenario.IsStaleCreationCompleted);
            var rejected = false;
            try
            {
                scenario.staleCreation.GetAwaiter().GetResult();
            }
            catch (InvalidOperationException)
            {
                rejected = true;
            }

            probe.Log(rejected && probe.ReadInfo().Catalog.Instances.Single().Id == instanceId,
                UiStrings.HD());
            probe.SaveScreenshot(UiStrings.Hd(), probe.creator);
            // The extension is enabled again before the pipe requests, which are sent straight to
            // the host by process id and session instead of through the UI.
            scenario.SetEnabledAtRevision(true, 0x0F4242);
            var widget = status.Widgets.First();

            // A reply with Ok false is turned into an InvalidOperationException carrying the
            // host's error, which ends the run with exit code 1.
            var serviceConfigure = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                probe.owner.Id,
                probe.session,
                UiStrings.HE(),
                JsonSerializer.Serialize(new ExtensionRequestPayload(
                    id,
                    UiStrings.Bx(),
                    widget.FeatureId,
                    UiStrings.Bx(),
                    false,
                    false), ExtensionJson.Options), 0, 5000));
            if (!serviceConfigure.Ok)
            {
                throw new InvalidOperationException(serviceConfigure.Error);
            }

            // The check logged as true only records that the wait finished; the real condition is
            // the pumped wait for three items in the choice list.
            WaitUntilTruePumped(scenario.ChoiceListHasThreeItems);
            probe.Log(true, UiStrings.He());

            // This request is identical to the previous one except that the fifth payload argument
            // is true.
            serviceConfigure = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                probe.owner.Id,
                probe.session,
                UiStrings.HE(),
                JsonSerializer.Serialize(new ExtensionRequestPayload(
                    id,
                    UiStrings.Bx(),
                    widget.FeatureId,
                    UiStrings.Bx(),
                    true,
                    false), ExtensionJson.Options), 0, 5000));
            if (!serviceConfigure.Ok)
            {
                throw new InvalidOperationException(serviceConfigure.Error);
            }

            WaitUntilTruePumped(scenario.ChoiceMatchesExtension);
            // Both key lists are sorted before SequenceEqual, so the dialog rows must carry the
            // same keys as the loaded options regardless of display order. The instance id must
            // again be unchanged.
            probe.Log(scenario.choiceList.Items.OfType<System.Windows.Controls.ListBoxItem>().Select(DelegateCache.RevisionTextSelector ??= DelegateCache.Instance.GetTagKey).Order()
                .SequenceEqual(kinds.Select(DelegateCache.PluginNameSelector
                    ??= DelegateCache.Instance.GetKey).Order()), UiStrings.HF());
            probe.Log(probe.ReadInfo().Catalog.Instances.Single().Id == instanceId,
                UiStrings.Hf());
            // This request names no package and passes the saved instance id as the seventh
            // argument. The script then waits until the catalog reports no instances.
            var emptyConfigure = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                probe.owner.Id,
                probe.session,
                UiStrings.HG(),
                JsonSerializer.Serialize(new ExtensionRequestPayload(
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    false,
                    false,
                    instanceId), ExtensionJson.Options), 0, 5000));
            if (!emptyConfigure.Ok)
            {
                throw new InvalidOperationException(emptyConfigure.Error);
            }

            WaitUntilTruePumped(probe.HasNoInstances);
            // Raising ClickEvent directly runs the button's Click handlers without the button
            // needing focus or a real mouse. The dialog is considered gone once
            // IsSingleInstanceHidden holds.
            scenario.choiceList.SelectedItem = scenario.choiceList.Items.OfType<System.Windows.Controls.ListBoxItem>()
                .First(scenario.MatchesItemExtensionCell);
            FindVisualChildren<System.Windows.Controls.Button>(probe.creator).Single(DelegateCache.ButtonFilterNine ??= DelegateCache.Instance.IsJmButton)
                .RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitUntilTruePumped(probe.IsSingleInstanceHidden);
            // The dialog reference is cleared so the finally block does not try to close it a
            // second time.
            probe.creator = null;
            probe.Log(probe.ReadInfo().Catalog.Instances.Single().ExtensionId == id,
                UiStrings.Hg());
            probe.SaveScreenshot(UiStrings.HH(), null);
            // The retained instance id, its row, the duplicate button and the row's delete button
            // are kept in scenario. Later predicates and the duplicate and rename blocks compare
            // against them.
            scenario.retained = probe.ReadInfo().Catalog.Instances.Single().Id;
            scenario.retainedRow = FindVisualChildren<System.Windows.Controls.ListBoxItem>(scenario.manager)
                .Single(scenario.MatchesRetainedRow);
            scenario.duplicateWidget = FindVisualChildren<System.Windows.Controls.Button>(probe.window)
                .Single(DelegateCache.ButtonFilterTen ??= DelegateCache.Instance.IsHqButton);
            var deleteWidget = FindVisualChildren<System.Windows.Controls.Button>(scenario.retainedRow).Single(scenario.MatchesRetainedButton);
            // Selecting index 0 moves away from the retained row. The duplicate button is then
            // expected to be disabled, and the first row's card is expected to show no action
            // buttons.
            scenario.manager.SelectIndex(0);
            PumpFramesEvery(30);
            probe.Log(!scenario.duplicateWidget.IsEnabled && !FindVisualChildren<ExpanderCard>(
                    FindVisualChildren<System.Windows.Controls.ListBox>(scenario.manager).Single().Items
                        .OfType<System.Windows.Controls.ListBoxItem>().First()).Single()
                .Actions.Children.OfType<System.Windows.Controls.Button>().Any(), UiStrings.Hh());
            // With the retained row selected, both buttons are checked by automation name and by
            // the presence of an InlineUIContainer in their TextBlock content. The delete name
            // only has to start with the translated text, matched with an ordinal comparison.
            FindVisualChildren<System.Windows.Controls.ListBox>(scenario.manager).Single().SelectedItem = scenario.retainedRow;
            PumpFramesEvery(30);
            probe.Log(AutomationProperties.GetName(scenario.duplicateWidget) == Localizer.Translate(UiStrings.HI()) &&
                (scenario.duplicateWidget.Content as System.Windows.Controls.TextBlock)?.Inlines
                    .OfType<System.Windows.Documents.InlineUIContainer>().Any(DelegateCache.InlineFilterOne ??= DelegateCache.Instance.IsInlineUiChild) == true &&
                AutomationProperties.GetName(deleteWidget).StartsWith(
                    Localizer.Translate(UiStrings.Hi()), StringComparison.Ordinal) && (
                deleteWidget.Content as System.Windows.Controls.TextBlock)?.Inlines
                    .OfType<System.Windows.Documents.InlineUIContainer>().Any(
                    DelegateCache.InlineFilterTwo ??= DelegateCache.Instance.HasInlineUiChild) == true, UiStrings.HJ());

            // The instance list is serialized before the request. After the request the serialized
            // list must be identical, which shows that the request changed only the displayed row
            // and not the stored instances.
            var beforePlacementHeaderColors = JsonSerializer.Serialize(probe.ReadInfo().Catalog.Instances);
            var emptyColors = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                probe.owner.Id,
                probe.session,
                UiStrings.gg(),
                JsonSerializer.Serialize(new ExtensionRequestPayload(
                    id,
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    false,
                    false), ExtensionJson.Options), 0, 5000));
            if (!emptyColors.Ok)
            {
                throw new InvalidOperationException(emptyColors.Error);
            }

            WaitUntilTruePumped(scenario.RetainedRowHasText);
            // The retained row must still be selected. Its title brush is cast to SolidColorBrush,
            // and this cast throws, ending the run, if the brush is of another type.
            probe.Log(object.ReferenceEquals(
                    FindVisualChildren<System.Windows.Controls.ListBox>(scenario.manager).Single().SelectedItem,
                    scenario.retainedRow) &&
                ((System.Windows.Media.SolidColorBrush)FindVisualChildren<ExpanderCard>(scenario.retainedRow).Single().Title.Foreground).Color ==
                ThemeHelper.ParseColor(UiStrings.Hj()) &&
                JsonSerializer.Serialize(probe.ReadInfo().Catalog.Instances) == beforePlacementHeaderColors &&
                !scenario.duplicateWidget.IsEnabled && deleteWidget.IsEnabled,
                UiStrings.HK());
            probe.SaveScreenshot(UiStrings.Hk(), null);
            // The window is shrunk to its minimum size. Exactly two matching buttons must lie
            // inside the manager's bounds, and the gap between the largest and smallest values
            // picked by the two cached selectors must be under 1. The original size is restored
            // afterwards.
            var oldWidth = probe.window.Width;
            var oldHeight = probe.window.Height;
            probe.window.Width = probe.window.MinWidth;
            probe.window.Height = probe.window.MinHeight;
            probe.SaveScreenshot(UiStrings.HL(), null);
            var widgetButtons = FindVisualChildren<System.Windows.Controls.Button>(probe.window)
                .Where(DelegateCache.ButtonFilterEleven ??= DelegateCache.Instance.IsIdOrHqButton).ToArray();
            var widgetButtonBounds = widgetButtons.Select(probe.GetButtonBounds).ToArray();
            // The manager's own rectangle is transformed into window coordinates so it can be
            // compared with button bounds measured in the same space.
            scenario.pageBounds = scenario.manager.TransformToAncestor(probe.window).TransformBounds(
                new System.Windows.Rect(scenario.manager.RenderSize));
            probe.Log(widgetButtons.Length == 2 && widgetButtonBounds.All(scenario.IsWithinPageBounds) &&
                widgetButtonBounds.Max(DelegateCache.RectWidthSelector ??= DelegateCache.Instance.GetRectTop) - widgetButtonBounds.Min(DelegateCache.RectHeightSelector ??=
                    DelegateCache.Instance.GetRectTopEdge) < 1, UiStrings.Hl());
            probe.window.Width = oldWidth;
            probe.window.Height = oldHeight;
            PumpFramesEvery(30);

            // This is the same request as the one above, with the fifth argument set to true. The
            // wait then expects the retained row to show no text while staying selected.
            var deleteConfigure = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                probe.owner.Id,
                probe.session,
                UiStrings.gg(),
                JsonSerializer.Serialize(new ExtensionRequestPayload(
                    id,
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    UiStrings.Bx(),
                    true,
                    false), ExtensionJson.Options), 0, 5000));
            if (!deleteConfigure.Ok)
            {
                throw new InvalidOperationException(deleteConfigure.Error);
            }

            WaitUntilTruePumped(scenario.RetainedRowHasNoText);
            probe.Log(object.ReferenceEquals(
                    FindVisualChildren<System.Windows.Controls.ListBox>(scenario.manager).Single().SelectedItem,
                    scenario.retainedRow),
                UiStrings.HM());
            probe.SaveScreenshot(UiStrings.Hm(), null);
            // The duplicate and rename blocks run only when the widget allows multiple instances.
            // Each block ends with a single instance again, which the Single call in the rename
            // block requires.
            if (widget.Multiple)
            {
                var duplicateCheck = new DuplicateCheck();
                scenario.duplicateWidget.RaiseEvent(new System.Windows.RoutedEventArgs(
                    System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The new instance is the one whose id differs from the retained id, and the
                // selection must move to its row, identified by automation id.
                WaitUntilTruePumped(scenario.HasTwoInstancesAndEnabledDuplicate);
                PumpFramesEvery(100);
                duplicateCheck.duplicate = probe.ReadInfo().Catalog.Instances.Single(scenario.IsNotRetained).Id;
                probe.Log(AutomationProperties.GetAutomationId(
                        (System.Windows.Controls.ListBoxItem)FindVisualChildren<System.Windows.Controls.ListBox>(scenario.manager)
                            .Single().SelectedItem) ==
                    UiStrings.HN() + duplicateCheck.duplicate, UiStrings.Hn());

                // State is read straight from the repository in the runtime folder, not through
                // the window. The duplicate must carry the same raw JSON data as the original.
                var state = new ExtensionRepository(Path.Combine(scenario.runtime, UiStrings.CN()));
                var packageState = state.Registry.Packages.Single();
                probe.Log(state.ReadState(packageState, scenario.retained, 1).Data.GetRawText() ==
                    state.ReadState(packageState, duplicateCheck.duplicate, 1).Data.GetRawText(),
                    UiStrings.HO());
                probe.SaveScreenshot(UiStrings.Ho(), null);

                // The first click on the duplicate row's button must leave both instances in
                // place. Only the following click on the other matched button is expected to leave
                // the retained instance as the only one.
                FindVisualChildren<System.Windows.Controls.Button>(
                        FindVisualChildren<System.Windows.Controls.ListBoxItem>(scenario.manager)
                            .Single(duplicateCheck.MatchesItemDuplicate))
                    .Single(duplicateCheck.MatchesButtonDuplicate)
                    .RaiseEvent(new System.Windows.RoutedEventArgs(
                        System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                PumpFramesEvery(30);
                probe.Log(probe.ReadInfo().Catalog.Instances.Length == 2, UiStrings.HP());

                FindVisualChildren<System.Windows.Controls.Button>(scenario.manager).Single(DelegateCache.ButtonFilterTwelve ??= DelegateCache.Instance.HasIhContent)
                    .RaiseEvent(new System.Windows.RoutedEventArgs(
                        System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                WaitUntilTruePumped(probe.HasSingleInstance);
                probe.Log(probe.ReadInfo().Catalog.Instances.Single().Id == scenario.retained,
                    UiStrings.Hp());
            }

            if (widget.Multiple)
            {
                var renameCheck = new RenameCheck();
                // A second instance is created through the creation options, and the two instance
                // names must differ. The retained instance is then removed by pipe request, and
                // every remaining instance is checked by HasDifferentName.
                var retainedInstanceId = probe.ReadInfo().Catalog.Instances.Single().Id;
                var second = WaitForTaskResultPumped(scenario.manager.LoadCreationOptionsAsync()).First(scenario.MatchesExtensionRecord);
                renameCheck.secondCreation = scenario.manager.SelectCreationOptionAsync(second);
                WaitUntilTruePumped(renameCheck.IsSecondCreationCompleted);
                renameCheck.secondCreation.GetAwaiter().GetResult();
                probe.Log(probe.ReadInfo().Catalog.Instances.Select(DelegateCache.ExtensionNameSelector ??= DelegateCache.Instance.GetInstanceName).Distinct().Count()
                    == 2, UiStrings.HQ());
                var cleanupConfigure = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                    probe.owner.Id,
                    probe.session,
                    UiStrings.HG(),
                    JsonSerializer.Serialize(new ExtensionRequestPayload(
                        UiStrings.Bx(),
                        UiStrings.Bx(),
                        UiStrings.Bx(),
                        UiStrings.Bx(),
                        false,
                        false,
                        retainedInstanceId), ExtensionJson.Options), 0, 5000));
                if (!cleanupConfigure.Ok)
                {
                    throw new InvalidOperationException(cleanupConfigure.Error);
                }

                renameCheck.afterDeletion = WaitForTaskResultPumped(scenario.manager.LoadCreationOptionsAsync()).First(scenario.MatchesExtensionRecordEntry);
                probe.Log(probe.ReadInfo().Catalog.Instances.All(renameCheck.HasDifferentName),
                    UiStrings.Hq());
            }
            // The script returns to the manager page, and this catalog snapshot serves as the base
            // for the locally built variants below.
            probe.window.NavigatePage(UiStrings.Es());
            probe.ClickButton(UiStrings.HR(), false);
            var initial = probe.ReadInfo();
            var extension = initial.Catalog.Packages.Single();
            probe.ClickButton(UiStrings.gs() + id, false);
            probe.SaveScreenshot(UiStrings.Hr(), null);

            var panel = FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager)
                .Single(scenario.MatchesPanelFooter);
            var workspace = FindVisualChildren<ExpanderCard>(probe.window.extensionManager).Single(scenario.MatchesRowEntry);
            var workspaceButton = probe.FindButtonById(UiStrings.gt() + id);
            var buttonBounds = workspaceButton.TransformToAncestor(workspace).TransformBounds(
                new System.Windows.Rect(workspaceButton.RenderSize));
            // In the collapsed state the card must be at most 64 units tall, with the button's
            // right edge within 24 units of the card's right edge.
            probe.Log(!panel.IsVisible && workspace.ActualHeight <= 64 &&
                    buttonBounds.Right >= workspace.ActualWidth - 24,
                UiStrings.HS());

            // `with` builds a modified copy of the snapshot, here a package name of 100 wide
            // characters plus a different state, update flag and error. The copy is passed
            // straight to RenderCatalog; no request is sent to the host for it.
            var longUntrusted = initial with
            {
                Catalog = initial.Catalog with
                {
                    Packages = new[]
                    {
                        extension with
                        {
                            State = UiStrings.Hs(),
                            HasUpdate = true,
                            Name = new('长', 100),
                            Error = UiStrings.HT(),
                        },
                    },
                },
            };
            probe.window.extensionManager.RenderCatalog(longUntrusted);
            probe.window.UpdateLayout();
            PumpFramesEvery(30);
            probe.Log(!(probe.FindButtonById(UiStrings.Ht() + id)).IsVisible &&
                !probe.FindButtonById(UiStrings.HU() + id).IsVisible,
                UiStrings.Hu());

            // A second package with a suffixed id is rendered only locally. The first row is
            // expanded if needed, and expanding the second is expected to leave the first
            // collapsed.
            var settings = initial with
            {
                Catalog = initial.Catalog with
                {
                    Packages = new[]
                    {
                        extension,
                        extension with { Id = id + UiStrings.HV(), Name = UiStrings.Hv() },
                    },
                },
            };
            probe.window.extensionManager.RenderCatalog(settings);
            PumpFramesEvery(30);
            if (!FindVisualChildren<ExpanderCard>(probe.window.extensionManager).Single(scenario.MatchesRowDetail)
                .IsExpanded)
            {
                probe.ClickButton(UiStrings.gs() + id, false);
            }

            probe.ClickButton(UiStrings.gs() + id + UiStrings.HV(), false);
            probe.Log(!FindVisualChildren<ExpanderCard>(probe.window.extensionManager).Single(scenario.MatchesRowSummary)
                    .IsExpanded && FindVisualChildren<ExpanderCard>(probe.window.extensionManager).Single(scenario.MatchesRowSuffix)
                    .IsExpanded,
                UiStrings.HW());
            probe.ClickButton(UiStrings.gs() + id + UiStrings.HV(), false);
            // Re-rendering the untouched snapshot returns the page to the host's real catalog
            // before the feature checks.
            probe.window.extensionManager.RenderCatalog(initial);
            PumpFramesEvery(30);
            probe.Log(extension.Features.Length != 0 && extension.Author.Length > 0,
                UiStrings.Hw());
            if (!FindVisualChildren<System.Windows.Controls.StackPanel>(probe.window.extensionManager)
                .Single(scenario.MatchesPanelTail).IsVisible)
            {
                probe.ClickButton(UiStrings.gs() + id, false);
            }

            PumpFramesEvery(30);
            probe.SaveScreenshot(UiStrings.HX(), null);

            // Setting IsChecked from code does not raise Click, so the event is raised by hand to
            // trigger the handler. The old value is restored afterwards through a second, uniquely
            // matched check box.
            scenario.feature = FindVisualChildren<System.Windows.Controls.CheckBox>(probe.window.extensionManager)
                .First(DelegateCache.CheckBoxFilter ??= DelegateCache.Instance.HasLePrefix);
            var oldFeature = scenario.feature.IsChecked == true;
            scenario.feature.IsChecked = !oldFeature;
            scenario.feature.RaiseEvent(new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitUntilTruePumped(probe.IsManagerNotBusy);
            probe.Log(probe.ReadInfo().Catalog.Packages.Single().Features.Any(DelegateCache.FeatureStatusFilter ??= DelegateCache.Instance.IsFeatureDisabled),
                UiStrings.Hx());
            var widgetCheckBox = FindVisualChildren<System.Windows.Controls.CheckBox>(probe.window.extensionManager)
                .Single(scenario.MatchesFeatureCheckBox);
            widgetCheckBox.IsChecked = oldFeature;
            widgetCheckBox.RaiseEvent(new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitUntilTruePumped(probe.IsManagerAvailable);
            // One click leaves one instance and removes the matched check boxes. The second click
            // follows without any check of its own.
            probe.ClickButton(UiStrings.gw() + id, false);
            probe.Log(probe.ReadInfo().Catalog.Instances.Length == 1, UiStrings.HY());
            probe.Log(!FindVisualChildren<System.Windows.Controls.CheckBox>(probe.window.extensionManager)
                .Any(scenario.MatchesCheckBoxEntry), UiStrings.Hy());
            probe.ClickButton(UiStrings.gw() + id, false);

            var automaticWorkspace = probe.ReadInfo().Workspaces.First();
            // The combo-box step runs only if the first workspace has an entry matching the
            // extension kind. Picking index 1 must make that entry select the single instance.
            scenario.wrist = automaticWorkspace.Entries.FirstOrDefault(scenario.MatchesExtensionKind);
            if (scenario.wrist != null)
            {
                FindVisualChildren<System.Windows.Controls.ComboBox>(probe.window.extensionManager)
                    .Single(scenario.MatchesComboBoxId).SelectedIndex = 1;
                WaitUntilTruePumped(probe.CanUseManager);
                PumpFramesEvery(100);
                probe.Log((probe.ReadInfo().Workspaces.First().Entries.Single(scenario.MatchesWristId)
                    .Selected == probe.ReadInfo().Catalog.Instances.Single().Id),
                    UiStrings.HZ());
            }

            // At minimum size, text visibility is checked once, then again for every available
            // language. Captions and the catalog are re-rendered for each language, and each
            // screenshot and log line is named after the language code.
            probe.window.Width = probe.window.MinWidth;
            probe.window.Height = probe.window.MinHeight;
            probe.SaveScreenshot(UiStrings.Hz(), null);
            probe.Log(probe.AllTextVisibleInManager(), UiStrings.hA());
            foreach (var language in LocalizationManager.Available)
            {
                LocalizationManager.SelectLanguage(language.Code);
                probe.window.RefreshHostCaptions();
                probe.window.extensionManager.RenderCatalog(probe.ReadInfo());
                probe.SaveScreenshot(UiStrings.ha() + language.Code, null);
                probe.Log(probe.AllTextVisibleInManager(), UiStrings.hB() + language.Code);
            }

            // A fixed language is selected afterwards, so later translated comparisons do not
            // depend on the last language in the list.
            LocalizationManager.SelectLanguage(UiStrings.fR());
            probe.window.RefreshHostCaptions();
            probe.window.extensionManager.RenderCatalog(probe.ReadInfo());
            probe.Log(!FindVisualChildren<System.Windows.Controls.Button>(probe.window.extensionManager)
                    .Any(DelegateCache.ButtonFilterThirteen ??= DelegateCache.Instance.HasMbPrefix) && !FindVisualChildren<ManagementPage>(probe.window.extensionManager).Any(),
                UiStrings.hb());
            probe.window.extensionManager.RenderCatalog(probe.ReadInfo());
            var expand = UiStrings.gt() + id;
            probe.ClickButton(expand, false);
            probe.Log(probe.ReadInfo().Catalog.Packages.Length == 1, UiStrings.hC());

            // A synthetic PreviewMouseDown with the left button is raised on the button, without a
            // real click. The expand button is then expected to show the translated tooltip and
            // Secondary appearance.
            probe.FindButtonById(UiStrings.HR())
                .RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(
                    System.Windows.Input.Mouse.PrimaryDevice,
                    Environment.TickCount,
                    System.Windows.Input.MouseButton.Left)
                {
                    RoutedEvent = System.Windows.Input.Mouse.PreviewMouseDownEvent,
                });
            probe.Log(object.Equals((probe.FindButtonById(expand)).ToolTip,
                    Localizer.Translate(UiStrings.hc())) && ((Wpf.Ui.Controls.Button)probe.FindButtonById(expand))
                .Appearance == Wpf.Ui.Controls.ControlAppearance.Secondary,
                UiStrings.hD());
            // Two clicks are expected to leave no packages and no instances. The original package
            // is then imported again by its full path, and the count must return to one.
            probe.ClickButton(expand, false);
            probe.ClickButton(expand, false);
            probe.Log(probe.ReadInfo().Catalog.Packages.Length == 0 &&
                probe.ReadInfo().Catalog.Instances.Length == 0,
                UiStrings.hd());
            scenario.dropSecond = probe.window.extensionManager.ImportPaths([Path.GetFullPath(probe.packagePath)]);
            WaitUntilTruePumped(scenario.IsSecondDropCompleted);
            scenario.dropSecond.GetAwaiter().GetResult();
            probe.Log(probe.ReadInfo().Catalog.Packages.Length == 1,
                UiStrings.hE());
            probe.ClickButton(expand, false);
            probe.ClickButton(expand, false);
            // The collected lines are written only here or in the catch block, so a run that is
            // killed from outside leaves no results file.
            File.WriteAllLines(Path.Combine(probe.directory, UiStrings.ResultsFileName()), probe.checks);
            return 0;
        }
        catch (Exception error)
        {
            // The full exception text goes to its own file and is also appended to the result
            // lines. The failure screenshot sits in an empty catch so a screenshot error cannot
            // replace the original one or stop the return of 1.
            File.WriteAllText(Path.Combine(probe.directory, UiStrings.GB()), error.ToString());
            probe.checks.Add(UiStrings.FailPrefix() + error);
            File.WriteAllLines(Path.Combine(probe.directory, UiStrings.ResultsFileName()), probe.checks);
            if (probe.window != null)
            {
                try
                {
                    probe.SaveScreenshot(UiStrings.Hs(), null);
                }
                catch
                {
                }
            }
            return 1;
        }
        finally
        {
            // Cleanup runs on both success and failure. Only what was actually created is closed,
            // using the null states set before the try.
            probe.creator?.Close();
            if (probe.window != null)
            {
                probe.window.exiting = true;
                probe.window.Close();
            }

            // The host is first asked to exit over the pipe and given 10 seconds. It is killed if
            // it has not exited by then or if the request throws, unless it has already exited.
            if (probe.owner != null && !probe.owner.HasExited)
            {
                try
                {
                    WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(probe.owner.Id, probe.session, UiStrings.ExitCommand(), UiStrings.Bx(), 0, 5000));
                    if (!probe.owner.WaitForExit(10000))
                    {
                        probe.owner.Kill();
                    }
                }
                catch
                {
                    if (!probe.owner.HasExited)
                    {
                        probe.owner.Kill();
                    }
                }
            }

            // Dispose releases the Process object's handle; by this point the process itself has
            // exited, has been killed, or was never started.
            probe.owner?.Dispose();
        }
    }
}
