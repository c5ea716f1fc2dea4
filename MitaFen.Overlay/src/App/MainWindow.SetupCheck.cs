/*
 * Holds self-check routines, debug and preset UI wiring, configuration-selection handling and
 * small service helpers for the main window. The two static check routines build real WPF windows
 * far off-screen, drive them through scripted states, and record pass/fail lines whose prefixes
 * decide the exit code. The debug, preset and configuration members read and write shared window
 * fields such as debugLogs, debugToggle, presetManager and the configuration controls. Most
 * service helpers take the connected path only when service is a HudClient and otherwise return
 * fixed fallbacks. StartStaThread hosts the application on its own STA thread and reports start-up
 * through a task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using App.Host;
using Desktop;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using MitaFen.UpdateCore;

namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Runs an end-to-end check of a package's management page against a separately launched
    /// process and returns 1 when any recorded line matches HasGbPrefixOrdinal, otherwise 0. All
    /// state (output path, checks list, launched process, window, editor, session, font scale,
    /// invoke counter) lives on one probe object, so the catch and finally blocks can reach
    /// whatever was created before a failure.
    /// </summary>
    internal static int RunSetupCheck(string packageDirectory, string outputDirectory)
    {
        ManagementPageProbe probe = new()
        {
            output = outputDirectory
        };
        // Refuses an existing output directory, so results and screenshots from an earlier run are
        // never mixed with this one.
        if (Directory.Exists(probe.output))
            throw new InvalidOperationException(UiStrings.Ia());
        Directory.CreateDirectory(probe.output);
        probe.checks = [];
        probe.owner = null;
        probe.window = null;
        probe.editor = null;
        probe.session = UiStrings.Bx();
        // Constructing an Application sets Application.Current, which is why the instance is not
        // stored; OnExplicitShutdown keeps closing the probe window from ending the app.
        if (Application.Current is null)
        {
            Application application = new()
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown
            };
        }

        // Installs a dispatcher context on this thread, so continuations of the awaited operations
        // return to the thread that owns the window and page created below.
        SynchronizationContext.SetSynchronizationContext(
            new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        // Starts at scale 1.0 with nothing shown and a zero invoke count; the loop varies font,
        // layout waits fill shown, and the final check requires invokes to still be zero.
        probe.font = 1.0;
        probe.shown = null;
        probe.invokes = 0;
        try
        {
            EditorTextLookup lookup = new EditorTextLookup();
            lookup.Probe = probe;
            lookup.runtime = Path.Combine(lookup.Probe.output, UiStrings.Cu());
            Directory.CreateDirectory(lookup.runtime);
            // Launches the companion process with three arguments including the runtime directory;
            // it is stored as owner so the finally block can ask it to exit or kill it.
            lookup.Probe.owner = Process.Start(global::App.Controls.ProcessLauncher.CreateStartInfo(new string[3]
            {
            UiStrings.BootstrapCommand(),
            lookup.runtime,
            UiStrings.ge()
            }))!;
            // Blocks until HasConfigFile reports true or the wait times out; if the property is
            // then absent, GetProperty throws and the run is recorded as failed.
            WaitUntilTrueOrTimeout(new Func<bool>(lookup.HasConfigFile));
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(
                       Path.Combine(lookup.runtime, UiStrings.CQ()))))
            {
                lookup.Probe.session = document.RootElement.GetProperty(UiStrings.gF()).GetString()!;
            }

            // Registers the package by its full path; only the Ok flag is recorded as a check, so
            // a refusal does not stop the run by itself.
            lookup.Probe.LogCheck(lookup.Probe.SendOperation(UiStrings.gf(), new ExtensionRequestPayload(
                    UiStrings.Bx(), Path.GetFullPath(packageDirectory),
                    UiStrings.Bx(),
                    UiStrings.Bx(), false, false, default(Guid))).Ok,
                UiStrings.IB());
            // Single() throws unless the catalog holds exactly one package, which sends the run to
            // the catch block instead of checking the wrong package.
            ExtensionStatus package = JsonSerializer.Deserialize<CatalogModel>(
                    WaitForTaskResultOrTimeout<OperationResult>(
                        lookup.Probe.SendOperationAsync(UiStrings.Cd(), UiStrings.Ib())).Data,
                    ExtensionJson.Options)!.Catalog.Packages.Single();
            // Second operation on the registered package id, this time with both flags true; again
            // only Ok is recorded.
            lookup.Probe.LogCheck(lookup.Probe.SendOperation(UiStrings.gg(), new ExtensionRequestPayload(
                    package.Id, UiStrings.Bx(),
                    UiStrings.Bx(),
                    UiStrings.Bx(), true, true, default(Guid))).Ok,
                UiStrings.IC());
            // The package must expose exactly one connection page; zero or several throws.
            string connection = package.ConnectionPages
                .Keys.Single();
            // The page talks through the probe's SendOperationAsync and logs through AppendLog, so
            // every request it makes goes to the launched process with the session read above.
            lookup.Probe.editor = new ManagementPage(
                    package.Id,
                    connection,
                    new Func<string?, string?, Task<OperationResult>>(lookup.Probe.SendOperationAsync),
                    new Action<string?>(lookup.Probe.AppendLog),
                    null,
                    default(Guid?),
                    true);
            // Left of -10000 keeps the window off-screen while WPF still performs real measure and
            // layout; it neither activates nor shows in the taskbar.
            lookup.Probe.window = new Window
            {
                Width = 1100.0,
                Height = 820.0,
                Left = -10000.0,
                Top = 0.0,
                ShowActivated = false,
                ShowInTaskbar = false,
                Content = new ScrollViewer
                {
                    Content = lookup.Probe.editor,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                }
            };
            ThemeHelper.ApplyThemeToWindow(lookup.Probe.window);
            lookup.Probe.window.Show();
            lookup.Probe.window.UpdateLayout();
            // shown must be set once layout settles, because the next check dereferences it
            // without a null test.
            lookup.Probe.WaitForLayout();
            lookup.Probe.LogCheck(lookup.Probe.shown.Context.Surface == UiStrings.gI(),
                UiStrings.Ic());
            // First throws if no node satisfies IsLiNode; the found node is kept on the lookup
            // object for the searches that follow.
            lookup.@field = FlattenUiTree(lookup.Probe.shown.View.Document.Root)
                .First(DelegateCache.Instance.IsLiNode);
            TextBox url = lookup.FindTextBox();
            // Puts known text in the field and selects 9 characters from index 7, so each pass can
            // confirm the same TextBox instance kept both text and selection through a relayout.
            url.Text = UiStrings.ID();
            url.Select(7, 9);
            // Eight passes: even indexes use width 560 and odd ones 1100; indexes 0, 3 and 6 use
            // font scale 1.5, the rest 1.0. So index 0 is narrow at 1.5, index 3 wide at 1.5,
            // index 1 wide at 1.0 and index 2 narrow at 1.0, covering every pairing.
            for (int index = 0; index < 8; ++index)
            {
                lookup.Probe.window.Width = index % 2 == 0 ? 560.0 : 1100.0;
                lookup.Probe.font = index % 3 == 0 ? 1.5 : 1.0;
                lookup.Probe.window.UpdateLayout();
                lookup.Probe.editor.RefreshIfDue(true);
                lookup.Probe.WaitForLayout();
                lookup.Probe.LogCheck(
                    object.ReferenceEquals(url, lookup.FindTextBox()) &&
                    lookup.FindTextBox().Text == UiStrings.ID() &&
                    lookup.FindTextBox().SelectionStart == 7 && lookup.FindTextBox().SelectionLength == 9,
                    UiStrings.Id() + index.ToString() + UiStrings.IE());
                // Three extra forced refreshes with layout waits give the page time to settle
                // before its buttons are judged.
                for (int attempt = 0; attempt < 3; ++attempt)
                {
                    lookup.Probe.editor.RefreshIfDue(true);
                    lookup.Probe.WaitForLayout();
                }

                // All returns true on an empty sequence, so a page with no submit actions passes
                // this part.
                bool flag = FlattenUiTree(lookup.Probe.shown.View.Document.Root)
                    .Where<UiNode>(DelegateCache.Instance.IsSubmitAction).ToArray<UiNode>()
                    .All<UiNode>(new Func<UiNode, bool>(lookup.Probe.IsButtonEnabled));
                // Passes only with no LastError, at least one enabled Button under the page and
                // every submit action enabled; the non-short-circuit & still combines the flag
                // computed earlier.
                lookup.Probe.LogCheck(
                    (lookup.Probe.editor.LastError == null &&
                     FindTypedChildren<Button>((DependencyObject)lookup.Probe.editor)
                         .Any<Button>(DelegateCache.Instance.IsEnabledButton)) & flag,
                    UiStrings.Ie() + index.ToString() + UiStrings.IF());
                // Screenshots are taken only for index 0 (narrow) and index 1 (wide).
                if (index < 2)
                    lookup.Probe.SaveScreenshot(index == 0 ? UiStrings.IG() : UiStrings.If());
            }

            // Any nonzero count of invokes during the whole run is recorded as a failure.
            lookup.Probe.LogCheck(lookup.Probe.invokes == 0, UiStrings.Ig());
        }
        catch (Exception ex)
        {
            // Best-effort failure screenshot; its own errors are swallowed so the original
            // exception is what gets recorded.
            try
            {
                if (probe.window != null)
                    probe.SaveScreenshot(UiStrings.Hs());
            }
            catch
            {
            }

            // The exception text is added with the failure prefix, then every collected line is
            // written to the results file.
            probe.checks.Add(UiStrings.FailPrefix() + ex);
            File.WriteAllLines(Path.Combine(probe.output, UiStrings.ResultsFileName()), probe.checks);
        }
        finally
        {
            probe.editor?.Dispose();
            probe.window?.Close();
            // Asks a still-running process to exit over the pipe with the session token, waits up
            // to 10000 ms, then kills it; if the request or wait throws, it is killed if still
            // alive.
            if (probe.owner != null && !probe.owner.HasExited)
            {
                try
                {
                    WaitForTaskResultOrTimeout<OperationResult>(PipeProtocol.SendRequestAsync(probe.owner.Id, probe.session,
                        UiStrings.ExitCommand(), UiStrings.Bx(), 0, 5000));
                    if (!probe.owner.WaitForExit(10000))
                        probe.owner.Kill();
                }
                catch
                {
                    if (!probe.owner.HasExited)
                        probe.owner.Kill();
                }
            }

            probe.owner?.Dispose();
        }

        // The exit code depends only on the collected lines.
        return probe.checks.Any<string>(DelegateCache.Instance.HasGbPrefixOrdinal) ? 1 : 0;
    }

    /// <summary>
    /// Builds a row with an export button docked right and the debug toggle filling the rest, plus
    /// a status line below. The toggle is kept in debugToggle so RefreshDebugState can sync it, and
    /// the handlers object holds the window and export button its callbacks need.
    /// </summary>
    private void BuildDebugSection(StackPanel section)
    {
        DebugCommandHandlers handlers = new DebugCommandHandlers();
        handlers.Window = this;
        DockPanel child = new DockPanel();
        handlers.export = ThemeHelper.CreateButton(UiStrings.IH(), false);
        DockPanel.SetDock((UIElement)handlers.export, Dock.Right);
        child.Children.Add((UIElement)handlers.export);
        Wpf.Ui.Controls.ToggleSwitch toggleSwitch = debugToggle = ThemeHelper.CreateToggleSwitch(UiStrings.Ih(), false);
        child.Children.Add((UIElement)toggleSwitch);
        section.Children.Add(child);
        debugStatus = new TextBlock
        {
            Text = UiStrings.II(),
            Margin = new Thickness(0.0, 10.0, 0.0, 0.0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.dF())
        };
        section.Children.Add((UIElement)debugStatus);
        // Handlers are attached after the toggle is created unchecked, so building the section
        // raises no Checked or Unchecked event.
        toggleSwitch.Checked += new RoutedEventHandler(handlers.OnEnableDebugClick);
        toggleSwitch.Unchecked += new RoutedEventHandler(handlers.OnDisableDebugClick);
        handlers.export.Click += new RoutedEventHandler(handlers.OnExportClick);
    }

    /// <summary>
    /// With a HudClient, mirrors the remote debug state into the local log switch, the toggle and
    /// the status text. Otherwise, and only while debug logging is on, logs state changes and
    /// periodic snapshots on the connection clock.
    /// </summary>
    private void RefreshDebugState()
    {
        if (service is HudClient client)
        {
            SessionSnapshot snapshot = client.Snapshot;
            debugLogs.SetEnabled(snapshot.DebugEnabled);
            // Raised only while the toggle is set from the snapshot; finally lowers it even if
            // setting IsChecked throws.
            applyingRemoteDebug = true;
            try
            {
                if (debugToggle != null)
                    debugToggle.IsChecked = snapshot.DebugEnabled;
            }
            finally
            {
                applyingRemoteDebug = false;
            }

            // Logging state is synced even while hidden; only the status text update is skipped.
            if (!IsVisible)
                return;
            // A non-empty LogError takes precedence over the translated enabled or disabled text.
            debugStatus.Text = snapshot.LogError.Length > 0
                ? snapshot.LogError
                : Localizer.Translate(snapshot.DebugEnabled ? UiStrings.Ii() : UiStrings.II());
        }
        else
        {
            if (!debugLogs.Enabled)
                return;
            string state = service.State.ToString();
            // Logs only when the state string changes, so repeated refreshes in one state add
            // nothing.
            if (state != lastDebugState)
            {
                debugLogs.LogEvent(UiStrings.gi(), (object)state);
                debugLogs.LogText(UiStrings.gi(), state);
                lastDebugState = state;
            }

            // Each schedule is re-based on the time it fired: at 4100 ms elapsed with
            // nextDebugSnapshot at 4000, a snapshot is logged and the next one is due at 6100.
            if (connectionClock.Elapsed.TotalMilliseconds >= nextDebugSnapshot)
            {
                object diagnosticSnapshot = service.DiagnosticSnapshot;
                debugLogs.LogEvent(UiStrings.CW(), diagnosticSnapshot);
                // JSON serialization of the snapshot happens only when logging is still enabled.
                if (debugLogs.Enabled)
                    debugLogs.LogText(
                        UiStrings.CW(),
                        JsonSerializer.Serialize(diagnosticSnapshot));
                nextDebugSnapshot = connectionClock.Elapsed.TotalMilliseconds + 2000.0;
            }

            // Memory figures are logged every 10000 ms and resource listings every 30000 ms, each
            // on its own timer.
            if (connectionClock.Elapsed.TotalMilliseconds >= nextMemorySnapshot)
            {
                debugLogs.LogMemory(service.MemoryResources);
                nextMemorySnapshot = connectionClock.Elapsed.TotalMilliseconds + 10000.0;
            }

            if (connectionClock.Elapsed.TotalMilliseconds >= nextRecentMemory)
            {
                debugLogs.LogResources(service.MemoryResources);
                nextRecentMemory = connectionClock.Elapsed.TotalMilliseconds + 30000.0;
            }

            if (!IsVisible || !debugLogs.Enabled)
                return;
            string text;
            if (debugLogs.Error.Length <= 0)
                text = UiStrings.IJ();
            else
                text = UiStrings.Ij() + debugLogs.Error;
            debugStatus.Text = text;
        }
    }

    /// <summary>
    /// Starts a background STA thread running host.RunApplication and returns a task for its
    /// start-up result. The task faults with a TimeoutException if no result arrives within 15
    /// seconds; the thread keeps running either way.
    /// </summary>
    internal static Task<bool> StartStaThread(
        int processId,
        string? session,
        string? directory,
        Action allowExit)
    {
        ApplicationHost host = new ApplicationHost
        {
            process = processId,
            session = session,
            directory = directory,
            allowExit = allowExit,
            result = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously)
        };
        Thread thread = new Thread(new ThreadStart(host.RunApplication))
        {
            IsBackground = true,
            Name = UiStrings.IK()
        };
        // WPF objects need a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return host.result.Task.WaitAsync(TimeSpan.FromSeconds(15.0));
    }

    /// <summary>
    /// Checks the log expander's template panel: about 170 high and hit-testable when open, no
    /// longer hit-testable at once when closed, and height near 0 after a fast open-close. Any
    /// deviation throws.
    /// </summary>
    private static void VerifyLogExpander(MainWindow window)
    {
        LogExpanderContext context = new LogExpanderContext();
        context.window = window;
        context.window.logExpander.IsExpanded = true;
        // Pumps the dispatcher until IsExpanded reports true or the limit of 800 is reached.
        PumpUntilConditionOrTimeout(new Func<bool>(context.IsExpanded), 800);
        context.panel = (Border)context.window.logExpander.Template.FindName(UiStrings.FB(),
            (FrameworkElement)context.window.logExpander);
        // Height must be within 0.01 of 170.
        if (Math.Abs(context.panel.Height - 170.0) > 0.01 || !((UIElement)context.panel).IsHitTestVisible)
            throw new Exception(UiStrings.Ik());
        context.window.logExpander.IsExpanded = false;
        // Checked immediately after collapsing with no pumping, so hit-testing must switch off
        // synchronously.
        if (((UIElement)context.panel).IsHitTestVisible)
            throw new Exception(UiStrings.IL());
        // Opening and closing back to back checks that an interrupted expand still ends fully
        // collapsed.
        context.window.logExpander.IsExpanded = true;
        context.window.logExpander.IsExpanded = false;
        PumpUntilConditionOrTimeout(new Func<bool>(context.IsCollapsed), 800);
        if (Math.Abs(context.panel.Height) > 0.01)
            throw new Exception(UiStrings.Il());
    }

    /// <summary>
    /// Drives a real MainWindow through update-notice scenarios, screenshots and recorded checks,
    /// then writes the results file. It returns 1 when any line matches StartsWithBase, else 0;
    /// exceptions become a failing line instead of escaping.
    /// </summary>
    internal static int RunUpdateCheck(string directory)
    {
        // The state is a value type passed by ref, so AddCheck and CaptureWindowToPng all act on
        // this one instance.
        DirectoryCheckState state = default;
        state.directory = directory;
        System.IO.Directory.CreateDirectory(state.directory);
        state.checks = [];
        Application application = new()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown
        };
        state.window = new MainWindow(true, null, true, null, 0, UiStrings.Bx())
        {
            ShowActivated = false,
            ShowInTaskbar = false,
            Left = -10000.0,
            Top = 0.0,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        try
        {
            ButtonLabelMatcher matcher = new ButtonLabelMatcher();
            state.window.Show();
            PumpFrames300Ms();
            // Stops the host timer after the first 300 ms pump so background refreshes cannot
            // change the notice during the checks.
            state.window.hostTimer.Stop();
            state.window.RefreshStatus();
            AddCheck(state.window.updateNotice.Visibility == Visibility.Collapsed,
                UiStrings.IM(), ref state);
            // Injects a fake available update with sequence 2 and a known build id so the notice
            // has something to show.
            state.window.availableUpdate = new AvailableUpdate(
                new ReleaseManifest
                {
                    Version = UiStrings.Im(),
                    BuildId = UiStrings.IN(),
                    Sequence = 2L
                },
                UiStrings.Bx(),
                UiStrings.Bx(),
                UiStrings.Bx(), null);
            state.window.RefreshUpdateNotice();
            // The notice must be the first child inside the page's scroll content.
            AddCheck(((StackPanel)((ScrollViewer)state.window.desktopPages[UiStrings.Ep()]).Content)
                .Children[0] == state.window.updateNotice, UiStrings.In(), ref state);
            AddCheck(state.window.updateNotice.Visibility == Visibility.Visible,
                UiStrings.IO(), ref state);
            // The expected button label and notice text depend on whether the installed update
            // data is marked as development.
            matcher.development = UpdateJson.Installed(
                AppContext.BaseDirectory).Development;
            AddCheck(FindButtons(state.window.updateNotice).Any<Button>(new Func<Button, bool>(matcher.IsMatchingLabel)),
                UiStrings.Io(), ref state);
            AddCheck(state.window.updateNoticeText.Text == Localizer.Format(matcher.development
                    ? UiStrings.Fs()
                    : UiStrings.FS(),
                new object[] { UiStrings.Im() }), UiStrings.IP(), ref state);
            CaptureWindowToPng(UiStrings.Ip(), ref state);
            // Single throws unless exactly one notice button matches HasFoLabel; clicking it must
            // hide the notice and store the build id as dismissed.
            FindButtons(state.window.updateNotice).Single<Button>(DelegateCache.Instance.HasFoLabel)
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            AddCheck(state.window.updateNotice.Visibility == Visibility.Collapsed &&
                state.window.hostPreferences.DismissedUpdateBuild == UiStrings.IN(), UiStrings.IQ(), ref state);
            // Round-trips the preferences through JSON so the dismissal is shown to survive
            // serialization.
            state.window.hostPreferences = JsonSerializer.Deserialize<AppSettings>(
                JsonSerializer.Serialize<AppSettings>(state.window.hostPreferences))!;
            state.window.RefreshUpdateNotice();
            AddCheck(state.window.updateNotice.Visibility == Visibility.Collapsed, UiStrings.Iq(),
                ref state);
            // A new build id in a copied manifest no longer matches the dismissed one, so the
            // notice must reappear.
            state.window.availableUpdate = state.window.availableUpdate with
            {
                Manifest = state.window.availableUpdate.Manifest with
                {
                    BuildId = UiStrings.IR()
                }
            };
            state.window.RefreshUpdateNotice();
            AddCheck(state.window.updateNotice.Visibility == Visibility.Visible, UiStrings.Ir(),
                ref state);
            // At minimum window size the notice text must still be wider than 120 and the notice
            // taller than 0.
            state.window.Width = state.window.MinWidth;
            state.window.Height = state.window.MinHeight;
            CaptureWindowToPng(UiStrings.IS(), ref state);
            AddCheck(state.window.updateNoticeText.ActualWidth > 120.0 &&
                state.window.updateNotice.ActualHeight > 0.0, UiStrings.Is(), ref state);
            state.window.NavigatePage(UiStrings.Eh());
            CaptureWindowToPng(UiStrings.IT(), ref state);
            AddCheck(FindButtons(state.window.desktopPages[UiStrings.Eh()]).Any<Button>(DelegateCache.Instance.HasFrLabel),
                UiStrings.It(), ref state);
            // After navigating away, the notice must not be visible on the other page.
            AddCheck(!state.window.updateNotice.IsVisible, UiStrings.IU(), ref state);
            // Both buttons must exist exactly once, and after scrolling into view at minimum size
            // both must be visible with nonzero width.
            Button primaryButton = FindButtons(state.window.desktopPages[UiStrings.Eh()])
                .Single<Button>(DelegateCache.Instance.HasEuLabel);
            Button secondaryButton = FindButtons(state.window.desktopPages[UiStrings.Eh()])
                .Single<Button>(DelegateCache.Instance.HasEVLabel);
            primaryButton.BringIntoView();
            PumpFrames300Ms();
            CaptureWindowToPng(UiStrings.Iu(), ref state);
            AddCheck(primaryButton.IsVisible && primaryButton.ActualWidth > 0.0 &&
                secondaryButton.IsVisible && secondaryButton.ActualWidth > 0.0,
                UiStrings.IV(), ref state);
            state.window.Width = 1100.0;
            state.window.Height = 900.0;
            primaryButton.BringIntoView();
            PumpFrames300Ms();
            CaptureWindowToPng(UiStrings.Iv(), ref state);
        }
        catch (Exception ex)
        {
            AddCheck(false, ex.ToString(), ref state);
        }
        finally
        {
            state.window.exiting = true;
            state.window.Close();
            application.Shutdown();
        }

        // Written after the finally block, so results are saved on both success and caught
        // failure.
        File.WriteAllLines(Path.Combine(state.directory, UiStrings.ResultsFileName()), state.checks);
        return state.checks.Any<string>(DelegateCache.Instance.StartsWithBase) ? 1 : 0;
    }

    /// <summary>
    /// Creates the preset list with a data source chosen by connection: the HudClient's load,
    /// command and revision calls when connected, otherwise local offline presets and cached
    /// delegates. Both paths use the same header and set presetManager.
    /// </summary>
    private void BuildPresetSection(StackPanel container)
    {
        PresetRemoteClient client = new PresetRemoteClient();
        client.Owner = this;
        HostService host = service;
        client.remote = host as HudClient;
        if (client.remote != null)
        {
            StackPanel stackPanel = AddSectionHeader(container, UiStrings.IW());
            this.presetManager = new PresetListPanel(
                new Func<Task<Preset[]>>(client.LoadPresetsAsync),
                new Func<WorkspaceCommand, Task<Preset[]>>(client.SendCommandAsync),
                new Func<int>(client.GetPresetRevision));
            stackPanel.Children.Add(this.presetManager);
            return;
        }

        StackPanel offlinePanel = AddSectionHeader(container, UiStrings.IW());
        this.presetManager = new PresetListPanel(
            new Func<Task<Preset[]>>(GetOfflinePresets),
            DelegateCache.Instance.LoadHostExtensionsAsync,
            DelegateCache.Instance.GetRevision);
        offlinePanel.Children.Add(this.presetManager);
    }
    /// <summary>
    /// Generated once per process, so these ids differ on every run.
    /// </summary>
    private static readonly Guid OfflinePresetPrimary = Guid.NewGuid();
    private static readonly Guid OfflinePresetSecondary = Guid.NewGuid();

    /// <summary>
    /// Any new revision selection drops the pending confirmation, hides cancel, restores the
    /// restore button's label and tag, and shows the history error or fallback text. Each control
    /// is null-checked, so the handler tolerates being called before they are built.
    /// </summary>
    private void OnRevisionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        configurationConfirmed = false;
        if (configurationCancel != null)
            configurationCancel.Visibility = Visibility.Collapsed;
        if (configurationRestore != null)
        {
            configurationRestore.Content = (object)Localizer.Translate(UiStrings.du());
            configurationRestore.Tag = new SourceRecord(UiStrings.du());
        }

        if (configurationStatus != null)
            configurationStatus.Text = configurationHistory?.Error ?? UiStrings.Bx();
        // A selection that is not a ListBoxItem, or whose Tag is not a ConfigurationRevision,
        // counts as no selection and clears the details.
        ConfigurationRevision tag =
            ((ListBox)configurationRevisions).SelectedItem as ListBoxItem is ListBoxItem
                listBoxItem
                ? listBoxItem.Tag as ConfigurationRevision
                : (ConfigurationRevision)null;
        if (configurationDetails != null)
            configurationDetails.Text = tag == null
                ? UiStrings.Bx()
                : Localizer.Translate(UiStrings.eB()) + UiStrings.Iw() +
                  tag.WindowCount.ToString();
        this.RefreshConfigurationButtons();
    }

    /// <summary>
    /// Same reset as a selection change, but it leaves selection and details alone and expects
    /// configurationCancel to already exist, since it is not null-checked.
    /// </summary>
    private void ResetConfigurationSelection()
    {
        configurationConfirmed = false;
        this.configurationCancel.Visibility = Visibility.Collapsed;
        if (this.configurationStatus != null)
            this.configurationStatus.Text = this.configurationHistory?.Error ?? UiStrings.Bx();
        if (this.configurationRestore != null)
        {
            this.configurationRestore.Content = (object)Localizer.Translate(UiStrings.du());
            this.configurationRestore.Tag = (object)new SourceRecord(UiStrings.du());
        }
    }

    /// <summary>
    /// Appends a clickable row to widgetSummaryRows; targetIndex defaults to -1 and is kept on the
    /// row context for its handlers.
    /// </summary>
    private void AddSummaryRow(string title, string detail, int targetIndex = -1)
    {
        SummaryRowContext row = new SummaryRowContext();
        row.Owner = this;
        row.targetIndex = targetIndex;
        DockPanel child = new DockPanel
        {
            Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
        };
        // A blank or whitespace detail adds no right-hand text.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            TextBlock textBlock = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 12.0, true);
            textBlock.Text = detail;
            textBlock.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            // The detail is docked right before the title is added, so the title, as the last
            // child, fills the remaining width and is trimmed with an ellipsis.
            DockPanel.SetDock((UIElement)textBlock, Dock.Right);
            child.Children.Add((UIElement)textBlock);
        }

        TextBlock label = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 12.5, false);
        label.Text = title;
        label.FontWeight = FontWeights.Medium;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.TextWrapping = TextWrapping.NoWrap;
        label.VerticalAlignment = VerticalAlignment.Center;
        child.Children.Add((UIElement)label);
        row.itemBorder = new Border
        {
            Background = ThemeHelper.CreateFrozenBrush(UiStrings.dh()),
            BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.dD()),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(6.0),
            Padding = new Thickness(12.0, 7.0, 12.0, 7.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 6.0),
            Cursor = Cursors.Hand,
            Child = (UIElement)child
        };
        ((UIElement)row.itemBorder).MouseEnter += new MouseEventHandler(row.OnMouseEnter);
        ((UIElement)row.itemBorder).MouseLeave += new MouseEventHandler(row.OnMouseLeave);
        ((UIElement)row.itemBorder).MouseLeftButtonUp += new MouseButtonEventHandler(row.OnMouseDown);
        // The release action is wired to OnMouseDown; margin on the dock panel is cleared because
        // the border already supplies the padding.
        child.Margin = new Thickness(0.0);
        this.widgetSummaryRows.Children.Add((UIElement)row.itemBorder);
    }

    /// <summary>
    /// Primary buttons get Primary appearance, SemiBold and a minimum height of 34; secondary ones
    /// get Normal weight and 32. The primary foreground depends on IsEnabled at call time, so it
    /// has to be reapplied after the enabled state changes.
    /// </summary>
    internal static void ApplyButtonStyle(Wpf.Ui.Controls.Button button, bool primary)
    {
        button.Appearance =
            primary ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary;
        button.FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal;
        ((FrameworkElement)button).MinHeight = (double)(primary ? 34 : 32);
        if (primary)
            button.Foreground = ThemeHelper.CreateFrozenBrush(((UIElement)button).IsEnabled
                ? UiStrings.DR()
                : UiStrings.IX());
        else
            button.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.dE());
    }

    /// <summary>
    /// Without a HudClient, returns an already-completed failed result and sends nothing.
    /// </summary>
    private Task<OperationResult> FetchConfigurationAsync(string operation, string payload)
    {
        return service is HudClient client
            ? client.SendAsync(operation, payload, 0)
            : Task.FromResult<OperationResult>(new OperationResult(false, UiStrings.Bx(), UiStrings.Ix(), null));
    }

    /// <summary>
    /// Returns 0 when not connected to a HudClient.
    /// </summary>
    private long GetExtensionRevision()
    {
        return service is HudClient client ? client.Snapshot.ExtensionRevision : 0L;
    }

    /// <summary>
    /// Merges the structure and preset revisions into one int via HashCode.Combine, widened to
    /// long, and returns 0 when not connected. HashCode is seeded per process, so the value is only
    /// comparable within one run.
    /// </summary>
    private long GetRevisionHash()
    {
        return service is HudClient client
            ? HashCode.Combine<long, int>(client.Snapshot.ExtensionStructureRevision,
                client.Snapshot.PresetRevision)
            : 0L;
    }
}
