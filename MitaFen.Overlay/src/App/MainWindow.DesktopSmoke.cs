/*
 * Provides two headless check runs of the app that run on the calling thread's dispatcher.
 * RunDesktopSmoke shows a MainWindow off screen and drives it through pages, sizes, widget data,
 * the extension manager panel and every available language, recording each result through run.Log
 * and saving window captures. RunScreenshotCapture starts a separate process, reads a session
 * value from the JSON file that process writes, and sends requests to it. It also hosts an
 * ExtensionListPanel in a hidden window and clicks through open, close and reopen of a management
 * view, saving one PNG along the way. Both methods create a WPF Application and install a
 * DispatcherSynchronizationContext before building any control, so awaits inside the panels resume
 * on this thread while PumpFramesFor or WaitUntilTrue pump it. Each method returns 1 when a
 * recorded check entry matches its prefix predicate, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using UiStrings = Localization.UiStrings;

namespace App
{
    internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Runs every desktop check in a fixed order, because later steps depend on the page, size
        /// and widget state left by earlier ones. An exception ends the sequence, is logged as one
        /// failed check, and the finally block still tears the window and application down.
        /// </summary>
        internal static int RunDesktopSmoke(string directory)
        {
            var run = new DesktopRunContext();
            run.directory = directory;
            Directory.CreateDirectory(run.directory);
            // Removes any file left at the store path before the store is bound, so the window
            // starts without saved widget state. The empty catch lets the run continue if the file
            // cannot be removed.
            try { File.Delete(Path.Combine(run.directory, UiStrings.Cp())); } catch { }
            // With explicit shutdown, hiding the host or exiting the per-language windows does not
            // end the application. Only application.Shutdown in the finally block ends it.
            Application application = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            run.checks = new List<string>();
            // This must be set before the window is constructed, so continuations of tasks started
            // by the panels are posted back to this dispatcher, which the frame-pumping helpers
            // drive.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            run.host = new MainWindow(true, null, true, null, 0, UiStrings.Bx());
            run.host.BindWidgetManager(new WidgetConfigStore(Path.Combine(run.directory, UiStrings.Cp())));
            ExtensionManagerPanel manager = run.host.widgetManager;
            try
            {
                var probe = new ComboBoxItemProbe();
                ShowWindowOffscreen(run.host);
                // Stopping the timer means the status shown comes only from the explicit
                // RefreshStatus calls, not from ticks that land between checks.
                run.host.hostTimer.Stop();
                run.host.RefreshStatus();
                run.CaptureWindow(run.host, UiStrings.Gc());
                // Passes only if every entry of connectedActions satisfies IsButtonDisabled. An
                // empty collection also passes, because All is true on no elements.
                run.Log(run.host.connectedActions.All(DelegateCache.Instance.IsButtonDisabled), UiStrings.GD());
                foreach (string page in new[] { UiStrings.Eq(), UiStrings.Eh(), UiStrings.eg() })
                {
                    run.host.NavigatePage(page);
                    run.host.UpdateLayout();
                    // Requiring a count of exactly one fails both when no page matches the
                    // navigated page and when several pages match at once.
                    run.Log(run.host.desktopPages.Count(DelegateCache.Instance.AutomationNameMatches) == 1, UiStrings.Gd() + page);
                    // Picks the capture name from the page: the first page in the list, then the
                    // second, and any other page gets the third name.
                    run.CaptureWindow(run.host, page == UiStrings.Eq() ? UiStrings.GF() : page == UiStrings.Eh() ? UiStrings.Ge() : UiStrings.GE());
                }
                run.host.NavigatePage(UiStrings.Eh());
                run.ProbeToggles(run.host, 1, UiStrings.Gf());
                run.host.NavigatePage(UiStrings.eg());
                run.ProbeToggles(run.host, 1, UiStrings.eH());
                VerifyLogExpander(run.host);
                run.Log(true, UiStrings.GG());
                // Log scroll and selection check: 200 lines are appended, the view is scrolled to
                // the top, and 12 characters starting at offset 4 are selected. After one more
                // line is appended, the selected text must be unchanged and the vertical offset
                // must stay under 10. Passing means the appended text neither moved the view to
                // the end nor dropped the selection.
                run.host.logExpander.IsExpanded = true;
                for (int line = 0; line < 200; line++)
                    run.host.hostLog.AppendLine(UiStrings.Gg() + line);
                run.host.UpdateLogView();
                run.host.UpdateLayout();
                // Pumping frames lets layout and rendering settle, so the scroll offset and
                // selection are read from the rendered state.
                PumpFramesFor(180);
                run.host.log.ScrollToVerticalOffset(0);
                run.host.log.Select(4, 12);
                PumpFramesFor(180);
                string selection = run.host.log.SelectedText;
                run.host.hostLog.AppendLine(UiStrings.GH());
                run.host.UpdateLogView();
                run.host.UpdateLayout();
                run.Log(run.host.log.SelectedText == selection && run.host.log.VerticalOffset < 10, UiStrings.Gh());
                run.CaptureWindow(run.host, UiStrings.GI());
                run.host.Width = run.host.MinWidth;
                run.host.Height = run.host.MinHeight;
                run.host.NavigatePage(UiStrings.Ep());
                run.host.UpdateLayout();
                PumpFramesFor(180);
                // Single throws when no Grid or more than one Grid matches the predicate. That
                // sends the run to the catch block as a failed check instead of measuring the
                // wrong element.
                Grid columns = FindDescendants<Grid>(run.host).Single(DelegateCache.Instance.HasTwoColumnLayout);
                // The first two children of the grid must not overlap in host coordinates at the
                // minimum window size. The same grid is measured again after widening the window
                // to 1080.
                run.Log(!run.GetBoundsOnHost(columns.Children[0]).IntersectsWith(run.GetBoundsOnHost(columns.Children[1])), UiStrings.Gi());
                run.CaptureWindow(run.host, UiStrings.GJ());
                run.host.Width = 1080;
                run.host.UpdateLayout();
                PumpFramesFor(180);
                run.Log(!run.GetBoundsOnHost(columns.Children[0]).IntersectsWith(run.GetBoundsOnHost(columns.Children[1])), UiStrings.Gj());
                // A fresh configuration with no definitions is set, so the summary rows reflect
                // only HistoryLimit 100.
                run.host.desktopWidgets = new WidgetConfiguration { HistoryLimit = 100 };
                run.host.RefreshWidgetSummary();
                run.Log(FindDescendants<TextBlock>(run.host.widgetSummaryRows).Any(DelegateCache.Instance.TextMatchesLabel), UiStrings.GK());
                run.host.desktopWidgets.HistoryLimit = 25;
                run.host.desktopWidgets.Definitions.Add(new WidgetDefinition { Name = UiStrings.Gk() });
                run.host.RefreshWidgetSummary();
                // After one definition is added, the count text must equal the localized format
                // filled with 1, and one summary TextBlock must also satisfy TextMatchesText.
                run.Log(run.host.widgetCount.Text == Localizer.Format(UiStrings.eP(), new object[] { 1 })
                        && FindDescendants<TextBlock>(run.host.widgetSummaryRows).Any(DelegateCache.Instance.TextMatchesText),
                    UiStrings.GL());
                // The definitions are replaced with a widget that has three buttons and a widget
                // of a different Kind that has two note pages. This populated summary is what the
                // following captures show at 720 height and at minimum width.
                run.host.desktopWidgets.Definitions.Clear();
                run.host.desktopWidgets.Definitions.Add(new WidgetDefinition
                {
                    Name = UiStrings.fm(),
                    Buttons = new List<WidgetButton>
                    {
                        new() { Label = UiStrings.fP(), Chord = UiStrings.fp() },
                        new() { Label = UiStrings.Gl(), Chord = UiStrings.GM() },
                        new() { Label = UiStrings.Gm(), Chord = UiStrings.GN() }
                    }
                });
                run.host.desktopWidgets.Definitions.Add(new WidgetDefinition
                {
                    Name = UiStrings.fM(),
                    Kind = UiStrings.eq(),
                    NotePages = new List<WidgetNotePage>
                    {
                        new() { Title = UiStrings.Gn(), Text = UiStrings.GO() },
                        new() { Title = UiStrings.Go(), Text = UiStrings.GP() }
                    }
                });
                run.host.RefreshWidgetSummary();
                run.host.Height = 720;
                run.CaptureWindow(run.host, UiStrings.Gp());
                run.host.Width = run.host.MinWidth;
                run.CaptureWindow(run.host, UiStrings.GQ());
                run.host.Width = run.host.MinWidth;
                run.host.NavigatePage(UiStrings.Eh());
                run.host.UpdateLayout();
                run.CaptureWindow(run.host, UiStrings.Gq());
                // Only switches that pass IsSwitchShown are tested. If none pass, the check
                // succeeds.
                run.Log(FindDescendants<Wpf.Ui.Controls.ToggleSwitch>(run.host)
                        .Where(DelegateCache.Instance.IsSwitchShown)
                        .All(DelegateCache.Instance.IsToggleRendered),
                    UiStrings.GR());
                // Hiding and showing the window, then pumping frames, checks that the selected
                // page is still visible afterwards.
                run.host.Hide();
                run.host.Show();
                PumpFramesFor(180);
                run.Log(run.host.desktopPages[UiStrings.Eh()].Visibility == Visibility.Visible, UiStrings.Gr());
                run.host.Width = 1080;
                run.host.Height = 760;
                run.host.NavigatePage(UiStrings.Er());
                run.host.UpdateLayout();
                PumpFramesFor(180);
                // The manager panel must sit inside the host window, and the application must hold
                // exactly one window, so the panel opened no separate window.
                run.Log(Window.GetWindow(manager) == run.host && Application.Current.Windows.Count == 1, UiStrings.GS());
                run.Log(FindDescendants<ListBox>(manager).Any(DelegateCache.Instance.IsListBoxWide), UiStrings.Gs());
                manager.OnSelectionIndexChanged(0);
                manager.UpdateLayout();
                PumpFramesFor(180);
                run.ProbeToggles(run.host, 1, UiStrings.GT());
                run.CaptureWindow(run.host, UiStrings.Gt());
                probe.select = FindDescendants<ComboBox>(manager).Single();
                // The drop-down is opened through the UI Automation expand/collapse pattern rather
                // than by setting IsDropDownOpen. The check then needs the drop-down open and
                // probe.IsContainerRendered true for indexes 0, 1 and 2.
                var expandCollapse = (IExpandCollapseProvider)new ComboBoxAutomationPeer(probe.select).GetPattern(PatternInterface.ExpandCollapse);
                expandCollapse.Expand();
                PumpFramesFor(180);
                run.Log(probe.select.IsDropDownOpen && Enumerable.Range(0, 3).All(probe.IsContainerRendered), UiStrings.GU());
                expandCollapse.Collapse();
                probe.select.SelectedIndex = 1;
                // The cast to int throws if the item at index 1 is not an int, which ends the run
                // through the catch block. Otherwise the item must equal 50 before it is set to
                // 25.
                run.Log((int)probe.select.SelectedItem == 50, UiStrings.Gu());
                probe.select.SelectedItem = 25;
                manager.OnSelectionIndexChanged(1);
                // The scenario gets run.Log as its callback, so its results land in the same
                // checks list that decides the return value.
                manager.RunRecordingScenario(new Action<bool, string>(run.Log));
                run.CaptureWindow(run.host, UiStrings.GV());
                run.Log(FindDescendants<TextBox>(manager)
                        .Where(DelegateCache.Instance.IsTextBoxVisible)
                        .All(DelegateCache.Instance.IsTextBoxWide),
                    UiStrings.Gv());
                manager.OnSelectionIndexChanged(2);
                run.CaptureWindow(run.host, UiStrings.GW());
                run.host.Width = run.host.MinWidth;
                run.host.Height = run.host.MinHeight;
                manager.OnSelectionIndexChanged(1);
                run.CaptureWindow(run.host, UiStrings.Gw());
                run.Log(FindDescendants<TextBox>(manager)
                        .Where(DelegateCache.Instance.IsTextBoxShown)
                        .All(DelegateCache.Instance.IsTextBoxRoomy),
                    UiStrings.GX());
                manager.RunEditorLayoutCheck(new Action<bool, string>(run.Log), new Action<string>(run.host.NavigatePage));
                ExtensionManagerPanel.VerifyEditorBehavior(new Action<bool, string>(run.Log));
                run.host.Width = 1080;
                run.host.Height = 760;
                // The async flow is pumped in 20-unit slices until it completes or 10 seconds of
                // UTC time pass. A timeout throws, and GetResult rethrows any exception the task
                // ended with, so both reach the catch block.
                Task flow = manager.RunEditorLayoutCheckAsync(new Action<bool, string>(run.Log), new Action<string>(run.CaptureMain));
                DateTime flowDeadline = DateTime.UtcNow.AddSeconds(10);
                while (!flow.IsCompleted && DateTime.UtcNow < flowDeadline) PumpFramesFor(20);
                if (!flow.IsCompleted) throw new TimeoutException(UiStrings.Gx());
                flow.GetAwaiter().GetResult();
                run.host.NavigatePage(UiStrings.Ep());
                // Exit request check: after RequestExit, exitRequested must be set, the page must
                // have switched to the Er page, and the window must stay visible. Navigating
                // elsewhere must then leave the page on Er. Clicking the matching button must
                // clear exitRequested with the window still visible.
                run.host.RequestExit();
                PumpFramesFor(180);
                run.Log(run.host.exitRequested && run.host.desktopPage == UiStrings.Er() && run.host.IsVisible, UiStrings.GY());
                run.host.NavigatePage(UiStrings.Eh());
                run.Log(run.host.desktopPage == UiStrings.Er(), UiStrings.Gy());
                FindDescendants<Button>(manager).Single(DelegateCache.Instance.HasExpectedButtonText)
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                PumpFramesFor(180);
                run.Log(!run.host.exitRequested && run.host.IsVisible, UiStrings.GZ());
                // For each language, the host is captured at minimum width and its heading must
                // equal the translated page name. Captions whose source string fails
                // matcher.NeedsTranslation are listed, deduplicated so each string appears once in
                // the message. A second window, bound to the same store path, is captured on its
                // Er page and then torn down.
                foreach (LanguagePack language in LocalizationManager.Available)
                {
                    var matcher = new LanguageMatcher();
                    matcher.language = language;
                    LocalizationManager.SelectLanguage(matcher.language.Code);
                    run.host.Width = run.host.MinWidth;
                    run.host.NavigatePage(UiStrings.Eh());
                    run.host.RefreshStatus();
                    run.host.UpdateLayout();
                    run.CaptureWindow(run.host, UiStrings.Gz() + matcher.language.Code);
                    run.Log(run.host.desktopHeading.Text == Localizer.Translate(UiStrings.Eh()), UiStrings.gA() + matcher.language.Code);
                    string[] untranslated = run.host.hostCaptions.Select(DelegateCache.Instance.GetItemSource)
                        .Where(matcher.NeedsTranslation).Distinct().ToArray();
                    run.Log(untranslated.Length == 0, UiStrings.ga() + matcher.language.Code + UiStrings.fN() + string.Join(UiStrings.gB(), untranslated));
                    run.host.NavigatePage(UiStrings.Ep());
                    run.CaptureWindow(run.host, UiStrings.gb() + matcher.language.Code);

                    var local = new MainWindow(true, null, true, null, 0, UiStrings.Bx()) { Width = 920, Height = 660 };
                    local.BindWidgetManager(new WidgetConfigStore(Path.Combine(run.directory, UiStrings.Cp())));
                    ShowWindowOffscreen(local);
                    local.hostTimer.Stop();
                    local.NavigatePage(UiStrings.Er());
                    local.widgetManager.OnSelectionIndexChanged(1);
                    run.CaptureWindow(local, UiStrings.gC() + matcher.language.Code);
                    // The widget manager is disposed and detached before RequestExit, in the same
                    // order the finally block uses for the host.
                    local.widgetManager.Dispose();
                    local.widgetManager = null;
                    local.RequestExit();
                }
                // Selecting this language after the loop leaves the process on one known language
                // for the two checks that follow.
                LocalizationManager.SelectLanguage(UiStrings.fR());
                run.Log(Application.Current.Resources.MergedDictionaries.Count == 0, UiStrings.gc());
                // Reflection check: of the assembly's types that pass IsTypeWithNamePrefix, none
                // may pass IsWindowType.
                run.Log(!typeof(MainWindow).Assembly.GetTypes()
                        .Where(DelegateCache.Instance.IsTypeWithNamePrefix)
                        .Any(DelegateCache.Instance.IsWindowType),
                    UiStrings.gD());
            }
            catch (Exception error) { File.WriteAllText(Path.Combine(run.directory, UiStrings.GB()), error.ToString()); run.Log(false, error.Message); }
            finally
            {
                // These steps run after success and after a caught exception: dispose the panel,
                // detach it from the host, request the host's exit, then shut the application
                // down.
                manager.Dispose(); run.host.widgetManager = null; run.host.RequestExit(); application.Shutdown();
            }
            // Only entries matching StartsWithBasePrefix make the method return 1. Any other
            // entries, including passed checks, leave it at 0.
            return run.checks.Any(DelegateCache.Instance.StartsWithBasePrefix) ? 1 : 0;
        }

        internal void OpenDefaultPage() { this.NavigatePage(UiStrings.Eq()); }

        /// <summary>
        /// Runs a click-through of the management view against a separately started process and
        /// writes its output under the output directory. The finally block always closes the window
        /// and ends that process, by exit request or by Kill.
        /// </summary>
        internal static int RunScreenshotCapture(string directory, string output)
        {
            var journey = new ManagementSession();
            journey.output = output;
            // An existing output directory is refused, so files from an earlier run cannot mix
            // with this run's output.
            if (Directory.Exists(journey.output))
                throw new InvalidOperationException(UiStrings.gd());
            Directory.CreateDirectory(journey.output);
            journey.checks = new List<string>();
            journey.owner = null;
            Window window = null;
            journey.session = UiStrings.Bx();
            // WPF allows one Application per AppDomain, so one is created only when none exists.
            // Its constructor registers it as Application.Current, which is why the instance is
            // not stored.
            if (Application.Current == null)
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
            journey.snapshot = null;
            journey.opened = 0;
            journey.invoked = 0;
            journey.closedViews = new HashSet<Guid>();
            try
            {
                var page = new ManagementPageAssertions();
                page.Session = journey;
                page.runtime = Path.Combine(journey.output, UiStrings.Cu());
                Directory.CreateDirectory(page.runtime);
                // The started process is kept in journey.owner so the finally block can ask it to
                // exit or kill it.
                journey.owner = Process.Start(ProcessLauncher.CreateStartInfo(new[] { UiStrings.BootstrapCommand(), page.runtime, UiStrings.ge() }));
                WaitUntilTrue(page.RuntimeMarkerExists);
                // The session value read from the status JSON is later passed to the pipe exit
                // request. Using disposes the JsonDocument's pooled buffers.
                using (JsonDocument status = JsonDocument.Parse(File.ReadAllText(Path.Combine(page.runtime, UiStrings.CQ()))))
                    journey.session = status.RootElement.GetProperty(UiStrings.gF()).GetString();
                journey.Log(journey.Execute(UiStrings.gf(), new ExtensionRequestPayload(UiStrings.Bx(), Path.GetFullPath(directory), UiStrings.Bx(), UiStrings.Bx(), false, false, default(Guid))).Ok, UiStrings.gG());
                journey.Log(journey.Execute(UiStrings.gg(), new ExtensionRequestPayload(UiStrings.gH(), UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), true, true, default(Guid))).Ok, UiStrings.gh());
                // The panel sends its requests through journey.ExecuteAsync, the same session
                // object used by the direct Execute calls.
                page.manager = new ExtensionListPanel(new Func<string, string, Task<OperationResult>>(journey.ExecuteAsync), null, null, null);
                // The window sits at Left -10000 with no activation and no taskbar entry, so it
                // renders without appearing on screen.
                window = new Window
                {
                    Content = new ScrollViewer { Content = page.manager, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                    Width = 1000,
                    Height = 820,
                    Left = -10000,
                    Top = 0,
                    ShowActivated = false,
                    ShowInTaskbar = false
                };
                ThemeHelper.ApplyThemeToWindow(window);
                window.Show();
                WaitUntilTrue(page.HasEnabledButton);
                page.FindButton().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                WaitUntilTrue(page.HasOpenView);
                // The pattern match binds context inside the && chain, so the later Surface,
                // InstanceId and ContributionId reads run only if the snapshot context is a
                // ManagementViewContext.
                journey.Log(FindLogicalDescendants<ManagementPage>(page.manager).Count() == 1
                            && journey.snapshot.Context is ManagementViewContext context
                            && context.Surface == UiStrings.gI()
                            && !context.InstanceId.HasValue
                            && context.ContributionId == UiStrings.gi(),
                    UiStrings.gJ());
                journey.Log(FindLogicalDescendants<TextBlock>(page.manager).Any(DelegateCache.Instance.IsTextEqualToExpected), UiStrings.gj());
                // This check passes only when the request is rejected.
                journey.Log(!journey.Execute(UiStrings.gK(), new ViewRequest(UiStrings.gH(), UiStrings.SettingsWindow(), default(Guid), 640, 480, UiStrings.fR(), 1, null)).Ok, UiStrings.gk());
                page.GetTextBox().Text = UiStrings.gL();
                // The current view id is saved to confirm later that it was closed and that the
                // reopened view has a different id.
                page.previous = journey.snapshot.Context.ViewId;
                window.UpdateLayout();
                // The bitmap uses the window's size after layout, truncated to whole pixels, at 96
                // DPI, so one pixel equals one device-independent unit.
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (FileStream stream = File.Create(Path.Combine(journey.output, UiStrings.gl())))
                    encoder.Save(stream);
                page.openedBefore = journey.opened;
                page.FindButton().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                WaitUntilTrue(page.IsPreviousClosed);
                // Passes only when a request naming the closed view's id is rejected.
                journey.Log(!journey.Execute(UiStrings.gM(), new ViewRequest(UiStrings.gH(), UiStrings.Bx(), page.previous, 640, 480, UiStrings.fR(), 1, null)).Ok, UiStrings.gm());
                // The snapshot is cleared before reopening, so the reads at the next check come
                // from the reopened view and not from the closed one.
                journey.snapshot = null;
                page.FindButton().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                WaitUntilTrue(page.HasReopenedView);
                // The reopened view must have a new id and still show the text typed before it was
                // closed.
                journey.Log(journey.snapshot.Context.ViewId != page.previous && page.GetTextBox().Text == UiStrings.gL(), UiStrings.gN());
                page.reopened = journey.snapshot.Context.ViewId;
                // Clicking the matching button must raise the invoked count by exactly one. After
                // the close, a request for the reopened id must fail, and no ManagementPage may
                // report a last error.
                int previousInvocations = journey.invoked;
                FindLogicalDescendants<Button>(page.manager).Single(DelegateCache.Instance.MatchesAutomationIdLower)
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                page.FindButton().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                WaitUntilTrue(page.IsReopenedClosed);
                journey.Log(journey.invoked - previousInvocations == 1
                            && !journey.Execute(UiStrings.gM(), new ViewRequest(UiStrings.gH(), UiStrings.Bx(), page.reopened, 640, 480, UiStrings.fR(), 1, null)).Ok
                            && FindLogicalDescendants<ManagementPage>(page.manager).All(DelegateCache.Instance.HasNoLastError),
                    UiStrings.gn());
            }
            catch (Exception error) { journey.checks.Add(UiStrings.FailPrefix() + error); File.WriteAllLines(Path.Combine(journey.output, UiStrings.ResultsFileName()), journey.checks); }
            finally
            {
                window?.Close();
                if (journey.owner != null && !journey.owner.HasExited)
                {
                    try
                    {
                        // The exit request goes through the pipe using the session value, with
                        // 5000 as its timeout argument. If the process has not exited 10 seconds
                        // later, it is killed. Any exception on this path kills it too, unless it
                        // has already exited.
                        WaitForTask(PipeProtocol.SendRequestAsync(journey.owner.Id, journey.session, UiStrings.ExitCommand(), UiStrings.Bx(), 0, 5000));
                        if (!journey.owner.WaitForExit(10000)) journey.owner.Kill();
                    }
                    catch { if (!journey.owner.HasExited) journey.owner.Kill(); }
                }
                // Disposing releases the Process handle whether or not the process was started or
                // has exited.
                journey.owner?.Dispose();
            }
            // Returns 1 when any check entry passes HasBasePrefixOrdinal, otherwise 0.
            return journey.checks.Any(DelegateCache.Instance.HasBasePrefixOrdinal) ? 1 : 0;
        }
    }
}
