/*
 * Two test entry points drive a real MainWindow positioned off-screen and record each check as a
 * text line, then write a summary to a results file and return 0 when nothing failed or 1
 * otherwise. RunSetupVerification builds project files on disk and starts a HubController. It
 * sends requests through report.Execute and walks the configuration page's revision list,
 * confirming that file bytes change only after a confirmed restore. RunSmokeTest seeds a 48-entry
 * widget configuration and checks header placement, sidebar collapse widths, accessibility names
 * and tooltips in every available language. Each run keeps its window, controller or manager and
 * check list on one report or context object, which its finally block tears down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Desktop;
using Launcher;
using Localization;
using MitaFen.Core;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Path = System.IO.Path;


namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow {
    /// <summary>
    /// Unlike RunSmokeTest, an existing directory is reused here. The summary is appended rather
    /// than overwritten, so repeated runs accumulate lines in the results file.
    /// </summary>
    internal static int RunSetupVerification(string directory) {
        var report = new ConfigurationReport();
        report.directory = directory;
        Directory.CreateDirectory(report.directory);
        // An Application that is already running is reused. Otherwise one is created with explicit
        // shutdown, so closing the test window does not end it.
        if (Application.Current == null) {
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        }
        // The caller's context is saved and a dispatcher context is installed, so async
        // continuations resume on this thread while PumpUntilElapsed runs the dispatcher. The old
        // context is put back in finally.
        var previousContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        report.checks = new List<string>();

        var configurationDirectory = Path.Combine(report.directory, UiStrings.Fz());
        var configurationPath = Path.Combine(configurationDirectory, UiStrings.ProjectFile());
        Directory.CreateDirectory(configurationDirectory);
        var configurationProject = new HubProject();
        configurationProject.Workspaces[0].Name = UiStrings.fA();
        configurationProject.ActiveWorkspaceId = configurationProject.Workspaces[0].Id;
        // The first workspace gets exactly four windows, and later checks expect WindowCount == 4
        // for the chosen revision and after the restore.
        for (var index = 0; index < 4; ++index) {
            configurationProject.Workspaces[0].Windows.Add(new HubWindow { Name = UiStrings.fa() + index });
        }
        configurationProject.Workspaces[0].HandPanels[FollowTarget.LeftHand] = new HandPanelBinding { Target = UiStrings.FrameWindow(), BodySize = new WidgetLayoutSize(560, 0) };
        // A serialized copy of the four-window project goes to a sibling path. Its bytes are
        // captured later to show that restoring never touches that file.
        File.WriteAllText(configurationPath + UiStrings.cW(), JsonSerializer.Serialize(configurationProject));
        // The main path receives a different project, named by fB, so the current file content
        // differs from the four-window copy.
        var otherProject = new HubProject();
        otherProject.Workspaces[0].Name = UiStrings.fB();
        ProjectStore.Save(configurationPath, otherProject);
        report.window = null;
        report.owner = null;
        using var ready = new EventWaitHandle(false, EventResetMode.AutoReset);
        try {
            // The selector carries state shared by the lambdas below. The final check requires
            // sessions to still be 0 after every step.
            var selector = new HistoryRowSelector();
            selector.Report = report;
            selector.sessions = 0;
            report.owner = new HubController(ready, selector.NextSession, configurationDirectory, () => false, null, false);
            // The dispatcher is pumped for 100 ms so the new controller can finish its startup
            // work before the first request.
            PumpUntilElapsed(100);
            var oldMetadataResponse = report.Execute(UiStrings.cD(), UiStrings.Bx());
            WaitForTask(oldMetadataResponse);
            report.Log(oldMetadataResponse.Result.Ok, UiStrings.fb());
            var oldMetadata = JsonSerializer.Deserialize<PresetConfigurationReply>(oldMetadataResponse.Result.Data);
            // Single throws if the reply lists that revision id zero times or more than once. The
            // catch below then records a failed check.
            selector.old = oldMetadata.Revisions.Single(x => x.Id == "configuration-v15");
            var old = selector.old;
            report.Log(old.Available && old.WindowCount == 4, UiStrings.fC());
            // These baseline snapshots are compared after each step that must not write.
            var oldBytes = File.ReadAllBytes(configurationPath);
            var otherBytes = File.ReadAllBytes(configurationPath + UiStrings.cW());
            // A restore request for the old revision with fc as its second argument must be
            // refused and leave the project file byte-for-byte the same.
            var rejectedResponse = report.Execute(UiStrings.cd(), JsonSerializer.Serialize(new ProjectRevisionRequest(old.Id, UiStrings.fc())));
            WaitForTask(rejectedResponse);
            report.Log(!rejectedResponse.Result.Ok && oldBytes.SequenceEqual(File.ReadAllBytes(configurationPath)), UiStrings.fD());
            // The file is held open with FileShare.Read, so no writer can open it inside this
            // block. The restore must fail and the bytes stay unchanged. A fresh query must still
            // report the original CurrentId.
            using (File.Open(configurationPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var lockedResponse = report.Execute(UiStrings.cd(), JsonSerializer.Serialize(new ProjectRevisionRequest(old.Id, oldMetadata.CurrentId)));
                WaitForTask(lockedResponse);
                var lockedRun = report.Execute(UiStrings.cD(), UiStrings.Bx());
                WaitForTask(lockedRun);
                report.Log(!lockedResponse.Result.Ok && oldBytes.SequenceEqual(File.ReadAllBytes(configurationPath)) && JsonSerializer.Deserialize<PresetConfigurationReply>(lockedRun.Result.Data).CurrentId == oldMetadata.CurrentId, UiStrings.fd());
            }
            // The window sits at -10000,-10000 without activation or a taskbar entry, so it
            // renders without appearing on screen, and it shares the controller's session.
            report.window = new MainWindow(true, null, true, null, Environment.ProcessId, report.owner.State.Session) {
                ShowActivated = false, ShowInTaskbar = false, Left = -10000, Top = -10000, Width = 1060, Height = 820, WindowStartupLocation = WindowStartupLocation.Manual
            };
            var window = report.window;
            window.startupAttempted = true;
            window.Show();
            // The host timer is stopped right after Show, so only the steps below change the
            // window's state.
            window.hostTimer.Stop();
            window.NavigatePage(UiStrings.Eh());
            // This pumps in 30 ms slices until configurationBusy clears. There is no timeout, so a
            // flag that never clears stops the run here.
            while (window.configurationBusy) {
                PumpUntilElapsed(30);
            }
            WaitForTask(window.LoadConfigurationHistoryAsync());
            report.Log(window.configurationHistory != null && window.configurationRevisions.Items.Count >= 2, UiStrings.fE());
            report.Log(window.configurationRevisions != null && window.configurationRevisions.Items.OfType<ListBoxItem>().All(x => x.IsEnabled), UiStrings.fe());
            // This selects the list row for the chosen old revision. Single throws when no row or
            // several rows match.
            window.configurationRevisions.SelectedItem = window.configurationRevisions.Items.OfType<ListBoxItem>().Single(selector.MatchesRevision);
            report.CaptureWindow(UiStrings.cD());
            // The first restore only arms a confirmation: configurationConfirmed becomes true,
            // Cancel is shown, and the file bytes are still the baseline.
            WaitForTask(window.RestoreConfigurationAsync());
            report.Log(window.configurationConfirmed && window.configurationCancel.Visibility == Visibility.Visible && oldBytes.SequenceEqual(File.ReadAllBytes(configurationPath)), UiStrings.fF());
            // Moving the selection to another selectable row must drop the pending confirmation
            // without writing anything.
            selector.selectedRow = window.configurationRevisions.SelectedItem;
            window.configurationRevisions.SelectedItem = window.configurationRevisions.Items.OfType<ListBoxItem>().First(selector.IsSelectable);
            report.Log(!window.configurationConfirmed && oldBytes.SequenceEqual(File.ReadAllBytes(configurationPath)), UiStrings.ff());
            // Reselecting the saved row and restoring twice re-arms the confirmation and then
            // carries it out, with a capture taken while it is armed.
            window.configurationRevisions.SelectedItem = selector.selectedRow;
            WaitForTask(window.RestoreConfigurationAsync());
            report.CaptureWindow(UiStrings.fG());
            WaitForTask(window.RestoreConfigurationAsync());
            var oldProject = ProjectStore.Load(configurationPath);
            // After the restore the file must hold the original workspace id with four windows.
            report.Log(oldProject.Workspaces[0].Id == configurationProject.Workspaces[0].Id && oldProject.Workspaces[0].Windows.Count == 4, UiStrings.fg());
            // The path built with fH must still load the project named by fB, and the sibling copy
            // must be byte-identical to its snapshot.
            report.Log(ProjectStore.Load(configurationPath + UiStrings.fH()).Workspaces[0].Name == UiStrings.fB() && otherBytes.SequenceEqual(File.ReadAllBytes(configurationPath + UiStrings.cW())), UiStrings.fh());
            report.Log(!window.configurationConfirmed && window.configurationCancel.Visibility == Visibility.Collapsed && window.configurationHistory != null, UiStrings.fI());
            report.CaptureWindow(UiStrings.fi());
            // This request goes through ce and must succeed, and the file at the cT-suffixed path
            // must carry the original workspace id.
            var switchedRun = report.Execute(UiStrings.ce(), UiStrings.Bx());
            WaitForTask(switchedRun);
            report.Log(switchedRun.Result.Ok && ProjectStore.Load(configurationPath + UiStrings.cT()).Workspaces[0].Id == configurationProject.Workspaces[0].Id, UiStrings.fJ());
            report.Log(selector.sessions == 0, UiStrings.fj());
        } catch (Exception e) {
            report.Log(false, e.ToString());
        } finally {
            // exiting is set before Close. Then the controller is disposed and a 30 ms pump runs
            // queued work before the previous context is restored.
            if (report.window != null) {
                report.window.exiting = true;
                report.window.Close();
            }
            report.owner?.Dispose();
            PumpUntilElapsed(30);
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }

        // The passed count is the total minus the lines starting with the failure prefix. For
        // example, 12 checks with 1 failure write 11 and 1 and return 1.
        var failures = report.checks.Count(f => f.StartsWith(UiStrings.FailPrefix()));
        File.AppendAllText(Path.Combine(report.directory, UiStrings.ResultsFileName()), $"{report.checks.Count - failures}{UiStrings.fk()}{failures}{UiStrings.fL()}");
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// An existing directory throws IOException before anything runs, so each run needs a fresh
    /// directory. Every check line is written to the results file, and 1 is returned if any line is
    /// a failure.
    /// </summary>
    internal static int RunSmokeTest(string directory) {
        var context = new SmokeTestContext();
        context.directory = directory;
        if (Directory.Exists(context.directory)) {
            throw new IOException(UiStrings.fl());
        }
        Directory.CreateDirectory(context.directory);
        // A new Application is always created here, and WPF allows only one per AppDomain. This
        // method therefore must run before any other Application exists.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        context.checks = new List<string>();
        var storage = new WidgetConfigStore(Path.Combine(context.directory, UiStrings.Cp()));
        var configuration = new WidgetConfiguration();
        // Definitions alternate by index. Even ones get kind fo and one button, odd ones get kind
        // eq and one note page. Index 0 is numbered 1 with the fm prefix, and index 1 is numbered
        // 2 with fM.
        for (var index = 0; index < 48; ++index) {
            configuration.Definitions.Add(new WidgetDefinition {
                Name = $"{(index % 2 == 0 ? UiStrings.fm() : UiStrings.fM())}{UiStrings.fN()}{(index + 1).ToString(UiStrings.fn())}{UiStrings.fO()}",
                Kind = index % 2 == 0 ? UiStrings.fo() : UiStrings.eq(),
                Buttons = index % 2 == 0 ? new() { new WidgetButton { Label = UiStrings.fP(), Chord = UiStrings.fp() } } : new(),
                NotePages = index % 2 != 0 ? new() { new WidgetNotePage { Title = UiStrings.fQ(), Text = UiStrings.fq() } } : new()
            });
        }
        // The first definition gets 24 buttons labelled 01 to 24. The chord suffix is index % 14,
        // so suffixes repeat: button 14 gets 0 and button 15 gets 1.
        configuration.Definitions[0].Buttons = Enumerable.Range(1, 24).Select(index => new WidgetButton { Label = $"{UiStrings.fr()} {index:00}", Chord = $"{UiStrings.eV()}{index % 14}" }).ToList();
        storage.Save(configuration);
        // The language fR is selected for the layout checks, and finally selects it again after
        // the per-language loop.
        LocalizationManager.SelectLanguage(UiStrings.fR());
        context.host = new MainWindow(true, null, true, null, 0, UiStrings.Bx()) {
            Width = 1200, Height = 800, Left = -10000, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual,
            ShowActivated = false, ShowInTaskbar = false
        };
        var host = context.host;
        // The manager is bound to the seeded store before Show, so the page opens with the 48
        // definitions.
        host.BindWidgetManager(storage);
        context.manager = host.widgetManager;
        var manager = context.manager;
        try {
            host.Show();
            host.hostTimer.Stop();
            host.NavigatePage(UiStrings.Er());
            PumpFrames60Ms();
            // The header actions must sit entirely above the manager with right edges within 1 px,
            // and they are visible only on the page named by Er.
            var headerBounds = manager.HeaderActions.TransformToAncestor(host).TransformBounds(new Rect(manager.HeaderActions.RenderSize));
            var managerBounds = manager.TransformToAncestor(host).TransformBounds(new Rect(manager.RenderSize));
            context.Log(headerBounds.Bottom <= managerBounds.Top && Math.Abs(headerBounds.Right - managerBounds.Right) <= 1, UiStrings.fr());
            host.NavigatePage(UiStrings.Ep());
            context.Log(!manager.HeaderActions.IsVisible, UiStrings.fS());
            host.NavigatePage(UiStrings.Er());
            context.Log(manager.HeaderActions.IsVisible, UiStrings.fs());
            // The sidebar starts expanded at 220 px. One toggle click collapses it to 64, so the
            // page must widen by at least 150 of the 156 px freed.
            context.Log(host.sidebarCol.ActualWidth == 220 && !host.isSidebarCollapsed, UiStrings.fT());
            context.CaptureAfterSettle(UiStrings.ft());
            var expandedWidth = host.desktopPages[UiStrings.Er()].ActualWidth;
            host.navToggleBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            host.UpdateLayout();
            context.Log(host.isSidebarCollapsed && host.sidebarCol.ActualWidth == 64, UiStrings.fU());
            context.Log(host.desktopPages[UiStrings.Er()].ActualWidth >= expandedWidth + 150, UiStrings.fu());
            // When collapsed, every nav item's third element is hidden, while every nav button
            // keeps a non-blank automation name.
            context.Log(host.desktopNavItems.Values.All(item => item.Item3.Visibility == Visibility.Collapsed), UiStrings.fV());
            context.Log(host.desktopNavigation.Values.All(button => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(button))), UiStrings.fv());
            context.Log(!string.IsNullOrWhiteSpace(host.hideBtn.ToolTip as string) && !string.IsNullOrWhiteSpace(host.exitBtn.ToolTip as string), UiStrings.fW());
            context.CaptureAfterSettle(UiStrings.fw());
            // These manager scenarios receive the logging, pumping, capture and navigation
            // callbacks, so their checks land in the same list.
            manager.RunInlineEditorScenario(context.Log, PumpFrames60Ms, context.CaptureHost, host.NavigatePage);
            manager.RunEditorChecks(context.Log, PumpFrames60Ms, context.CaptureAfterSettle, host.NavigatePage);
            // The window shrinks to its minimum size before layout validation.
            host.Width = host.MinWidth;
            host.Height = host.MinHeight;
            host.UpdateLayout();
            PumpFrames60Ms();
            manager.ValidateLayout(context.Log);
            context.CaptureAfterSettle(UiStrings.fX());
            // A second click restores the expanded 220 px sidebar, and the layout is validated
            // again at minimum size.
            host.navToggleBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            host.UpdateLayout();
            PumpFrames60Ms();
            context.Log(!host.isSidebarCollapsed && host.sidebarCol.ActualWidth == 220, UiStrings.fx());
            manager.ValidateLayout(context.Log);
            context.CaptureAfterSettle(UiStrings.fY());
            // For each language the toggle tooltip must match dz while expanded and EA after
            // ApplySidebarState(true, false). Each language ends with ApplySidebarState(false,
            // false), so the next one starts from the same state, and its code is appended to
            // every check name.
            foreach (var language in LocalizationManager.Available) {
                LocalizationManager.SelectLanguage(language.Code);
                host.RefreshStatus();
                host.UpdateLayout();
                context.Log((string)host.navToggleBtn.ToolTip == Localizer.Translate(UiStrings.dz()), UiStrings.fy() + language.Code);
                host.ApplySidebarState(true, false);
                host.RefreshStatus();
                host.UpdateLayout();
                context.Log((string)host.navToggleBtn.ToolTip == Localizer.Translate(UiStrings.EA()), UiStrings.fZ() + language.Code);
                context.Log(host.desktopNavigation.All(entry => AutomationProperties.GetName(entry.Value) == entry.Value.ToolTip as string), UiStrings.fz() + language.Code);
                context.Log(manager.HeaderActions.Children.OfType<Button>().All(button => !string.IsNullOrWhiteSpace(button.ToolTip as string)), UiStrings.GA() + language.Code);
                context.CaptureAfterSettle(UiStrings.Ga() + language.Code);
                host.ApplySidebarState(false, false);
            }
        } catch (Exception exception) {
            // The exception text goes to a diagnostics file. A failure line is added only when the
            // last check is not already a failure, so one fault is not counted twice.
            var diagnostics = Path.Combine(context.directory, UiStrings.GB());
            File.WriteAllText(diagnostics, exception.ToString());
            if (context.checks.Count == 0 || !context.checks[context.checks.Count - 1].StartsWith(UiStrings.FailPrefix()))
                context.checks.Add(UiStrings.FailPrefix() + exception.Message);
        }
        finally {
            // The cleanup restores the language, disposes the manager, clears the field, asks the
            // host to exit and shuts down the Application. The check lines are then written, even
            // after an exception.
            LocalizationManager.SelectLanguage(UiStrings.fR());
            manager.Dispose();
            host.widgetManager = null;
            host.RequestExit();
            application.Shutdown();
            File.WriteAllLines(Path.Combine(context.directory, UiStrings.ResultsFileName()), context.checks);
        }

        return context.checks.Any(f => f.StartsWith(UiStrings.FailPrefix())) ? 1 : 0;
    }
}
