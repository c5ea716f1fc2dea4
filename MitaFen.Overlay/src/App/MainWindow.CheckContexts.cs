/*
 * Holds MainWindow's nested helpers: the handlers behind an option that turns autostart on or off,
 * and context objects that run checks against the window and a host process. The check contexts
 * share one pattern: each check appends a pass or fail line to a list and rewrites the whole
 * results file in a directory, so the file stays current even if the run stops early. Some Log
 * variants then throw on a failed check to abort the run, while others only record it. Requests go
 * out through PipeProtocol.SendRequestAsync with a process id and session string, and windows are
 * rendered into PNG files.
 */
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MitaFen.Core;
using MitaFen.Extensions;
using Wpf.Ui.Controls;
using XamlWindow = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using TextBox = System.Windows.Controls.TextBox;
using ManagementPageSnapshot = MitaFen.Extensions.ManagementPageSnapshot;
using MitaFen.ExtensionContracts;

namespace App;

internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow {
    private sealed partial class AdminOptionBuilder {
        /// <summary>
        /// Acts only while syncing is true, so it runs once as the closing step of a programmatic
        /// sync and then clears the flag. In diagnostic mode the option is forced unchecked without
        /// querying the feature.
        /// </summary>
        internal async void OnOptionEnabledAsync(object sender, RoutedEventArgs e) {
            if (!syncing) {
                return;
            }
            try {
                try {
                    // The availability query runs on the thread pool; the await resumes on the UI
                    // thread, where IsChecked is assigned.
                    option.IsChecked = Owner.diagnostic ? false : await Task.Run<bool>(DelegateCache.Instance.IsFeatureAvailable);
                } catch (Exception exception) {
                    // On failure the message shows the exception text and the option is not
                    // re-enabled; the finally block still clears syncing.
                    message.Text = exception.Message;
                    return;
                }
            } finally {
                syncing = false;
            }
            option.IsEnabled = true;
        }
        /// <summary>
        /// Applies a user toggle: it changes autostart, reads the state back and, when enabling
        /// without elevation, tries to hand off to an elevated process and close this window.
        /// </summary>
        internal async void OnOptionDisabledAsync(object sender, RoutedEventArgs e) {
            // Skipped while a sync is running, so the IsChecked writes below cannot re-enter this
            // handler, and skipped in diagnostic mode.
            if (syncing || Owner.diagnostic) {
                return;
            }
            // A null IsChecked counts as false.
            bool enable = option.IsChecked.GetValueOrDefault();
            // Set before any await and cleared in finally, so every exit path, including the early
            // return after Close, releases the flag and re-enables the option.
            syncing = true;
            option.IsEnabled = false;
            try {
                await AutostartManager.SetAutostartAsync(enable);
                bool actual = await Task.Run<bool>(DelegateCache.Instance.IsFeatureEnabled);
                // Read-back check: if the reported state differs from the request, the catch block
                // reverts the checkbox.
                if (actual != enable) {
                    throw new InvalidOperationException(UiStrings.BAq());
                }
                option.IsChecked = actual;
                // RunAsAdministrator is cleared and saved after each successful change, whichever
                // way the option was set.
                Owner.hostPreferences.RunAsAdministrator = false;
                Owner.SavePreferences();
                if (enable && !ElevationHelper.IsAdministrator) {
                    bool restarted;
                    // With a HudClient service the restart request goes through that client and
                    // any exception counts as not restarted; otherwise a broker is started and its
                    // log lines go to AppendLog.
                    if (Owner.service is HudClient client) {
                        try {
                            await client.SendAsync(UiStrings.cC(), UiStrings.Bx(), 0);
                            restarted = true;
                        } catch {
                            restarted = false;
                        }
                    } else {
                        restarted = await ElevationHelper.StartBrokerAsync(new Action<string>(Owner.AppendLog));
                    }
                    if (restarted) {
                        // exiting is set before Close so the window's close handling can tell a
                        // deliberate shutdown apart.
                        Owner.exiting = true;
                        Owner.Close();
                        return;
                    }
                }
                message.Text = Localizer.Translate(enable ? UiStrings.BAr() : UiStrings.BAR());
            } catch (Exception exception) {
                // Reverts the checkbox to the state before the click, shows a translated elevation
                // error and logs the raw message.
                option.IsChecked = !enable;
                message.Text = Localizer.Translate(ElevationHelper.GetElevationErrorMessage(exception));
                Owner.AppendLog(UiStrings.BAS() + exception.Message);
            } finally {
                syncing = false;
                option.IsEnabled = true;
            }
        }
    }
    /// <summary>
    /// Check context whose Log only records results and never throws, so later checks still run
    /// after a failure.
    /// </summary>
    private sealed class ConfigurationReport {
        public List<string> checks;
        public string directory;
        public HubController owner;
        public MainWindow window;
        internal void Log(bool passed, string text) {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + text);
            File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), checks);
        }
        /// <summary>
        /// Sends a request for the current process and the owner's session, wrapped in Task.Run so
        /// the send starts off the UI thread.
        /// </summary>
        internal Task<OperationResult> Execute(string kind, string data = "")
            => Task.Run(() => PipeProtocol.SendRequestAsync(
                Environment.ProcessId, owner.State.Session, kind,
                data, 0, 5000));
        /// <summary>
        /// Scrolls the history card into view, lets the dispatcher run for a pause, and measures
        /// layout again before rendering the window at 96 DPI.
        /// </summary>
        internal void CaptureWindow(string name) {
            window.UpdateLayout();
            window.configurationHistoryCard.BringIntoView();
            PumpUntilElapsed(250);
            window.UpdateLayout();
            // Width and height are truncated to whole pixels, for example 1279.6 becomes 1279.
            RenderTargetBitmap target = new((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(window);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using FileStream stream = File.Create(Path.Combine(directory, name + UiStrings.IZ()));
            encoder.Save(stream);
        }
    }
    private sealed class HistoryRowSelector {
        public int sessions;
        public global::MitaFen.Core.ConfigurationRevision old;
        public object selectedRow;
        public ConfigurationReport Report;
        internal IHeadsetSession NextSession() {
            int current = sessions;
            sessions = current + 1;
            throw new InvalidOperationException();
        }
        /// <summary>
        /// Tag must hold a ConfigurationRevision; the revisions are compared by Id, not by
        /// reference.
        /// </summary>
        internal bool MatchesRevision(ListBoxItem item) {
            return ((ConfigurationRevision)item.Tag).Id == old.Id;
        }
        internal bool IsSelectable(ListBoxItem item) {
            // selectedRow is typed object, so this is a reference comparison: the current row is
            // never reported as selectable.
            return item.IsEnabled && item != selectedRow;
        }
    }
    private sealed class OperationRequest {
        public string kind;
        public string data;
        public ConfigurationReport Owner;
        /// <summary>
        /// Same request as ConfigurationReport.Execute but with stored kind and data, and without
        /// moving the call onto the thread pool.
        /// </summary>
        internal Task<OperationResult> Run() {
            return PipeProtocol.SendRequestAsync(Environment.ProcessId, Owner.owner.State.Session, kind, data, 0, 5000);
        }
    }
    private sealed class SmokeTestContext {
        public List<string> checks;
        public string directory;
        public MainWindow host;
        public ExtensionManagerPanel manager;
        /// <summary>
        /// Writes the results file before throwing, so the failing check is saved before the
        /// exception ends the run.
        /// </summary>
        internal void Log(bool passed, string text) {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + text);
            File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), checks);
            if (!passed) {
                throw new InvalidOperationException(text);
            }
        }
        internal void CaptureHost(string name) {
            host.UpdateLayout();
            RenderTargetBitmap target = new((int)host.ActualWidth, (int)host.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(host);
            PngBitmapEncoder encoder = new();
            // The rendered window goes through the manager's ComposeConfirmationImage before
            // encoding, so the PNG holds that composed image.
            encoder.Frames.Add(BitmapFrame.Create(manager.ComposeConfirmationImage(target, host)));
            using FileStream stream = File.Create(Path.Combine(directory, name + UiStrings.IZ()));
            encoder.Save(stream);
        }
        internal void CaptureAfterSettle(string name) {
            // Four pump calls let pending layout and animation work settle before the capture.
            for (int frame = 0; frame < 4; frame++) {
                PumpFrames60Ms();
            }
            CaptureHost(name);
        }
    }
    private sealed class Pump60MsState {
        public DispatcherTimer timer;
        public DispatcherFrame frame;
        /// <summary>
        /// Stopping the timer keeps the tick from firing twice; clearing Continue lets the
        /// dispatcher frame pushed with this object return to its caller.
        /// </summary>
        internal void OnTick(object sender, EventArgs e) {
            timer.Stop();
            frame.Continue = false;
        }
    }
    private sealed class DesktopRunContext {
        public List<string> checks;
        public string directory;
        public MainWindow host;
        /// <summary>
        /// Records without throwing, so ProbeToggles checks every switch even after an earlier
        /// check fails.
        /// </summary>
        internal void Log(bool passed, string text) {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + text);
            File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), checks);
        }
        internal void CaptureWindow(XamlWindow window, string name) {
            window.UpdateLayout();
            PumpFramesFor(180);
            RenderTargetBitmap target = new((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(window);
            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using FileStream stream = File.Create(Path.Combine(directory, name + UiStrings.IZ()));
            encoder.Save(stream);
        }
        /// <summary>
        /// First checks how many visible ToggleSwitch controls the window holds, then drives each
        /// one through UI Automation and restores it.
        /// </summary>
        internal void ProbeToggles(XamlWindow window, int expected, string prefix) {
            ToggleSwitch[] switches = FindDescendants<ToggleSwitch>(window)
                .Where(DelegateCache.Instance.IsSwitchVisible)
                .ToArray();
            Log(switches.Length == expected, prefix + UiStrings.asU());
            foreach (ToggleSwitch toggle in switches) {
                // A null IsChecked is taken as false for the later comparisons.
                bool original = toggle.IsChecked ?? false;
                IToggleProvider provider = UIElementAutomationPeer.CreatePeerForElement(toggle)?.GetPattern(PatternInterface.Toggle) as IToggleProvider;
                Log(provider != null, prefix + UiStrings.asu());
                // If no toggle pattern exists the call is skipped, and the state-change check that
                // follows then fails.
                provider?.Toggle();
                PumpFramesFor(180);
                Log(toggle.IsChecked != original, prefix + UiStrings.asV());
                // Eight direct writes alternate true, false, … and end on false (step 7 is odd),
                // stressing the switch before the original value is restored.
                for (int step = 0; step < 8; step++) {
                    toggle.IsChecked = step % 2 == 0;
                }
                toggle.IsChecked = original;
                PumpFramesFor(180);
                // The final check also requires the switch to still have width and a height of at
                // least 20 after the rapid changes.
                Log(toggle.IsChecked == original && toggle.ActualWidth > 0 && toggle.ActualHeight >= 20, prefix + UiStrings.asv());
            }
        }
        /// <summary>
        /// Maps the element's own box, starting at (0,0) with its RenderSize, into host
        /// coordinates; WPF throws if host is not an ancestor of element.
        /// </summary>
        internal Rect GetBoundsOnHost(UIElement element)
            => element.TransformToAncestor(host).TransformBounds(
                new Rect(element.RenderSize));
        internal void CaptureMain(string name) {
            CaptureWindow(host, name);
        }
    }
    private sealed class DelayedFramePump {
        public DispatcherTimer timer;
        public DispatcherFrame frame;
        internal void OnTick(object sender, EventArgs e) {
            timer.Stop();
            frame.Continue = false;
        }
    }
    private sealed class ComboBoxItemProbe {
        public ComboBox select;
        /// <summary>
        /// False when no container has been generated for that index or it has not been measured to
        /// a nonzero height.
        /// </summary>
        internal bool IsContainerRendered(int index) {
            return select.ItemContainerGenerator.ContainerFromIndex(index)
                   is ComboBoxItem item && item.ActualHeight > 0;
        }
    }
    private sealed class LanguageMatcher {
        public LanguagePack language;
        /// <summary>
        /// True only for text that matches the pattern and has no translation in this language
        /// pack.
        /// </summary>
        internal bool NeedsTranslation(string text) {
            return Regex.IsMatch(text, UiStrings.asW()) &&
                   !Localizer.HasTranslation(language.Code, text);
        }
    }
    /// <summary>
    /// Tracks a host-process session: the latest page snapshot, how many times a page was opened,
    /// which view ids were closed, and how many invoke calls succeeded.
    /// </summary>
    private sealed class ManagementSession {
        public List<string> checks;
        public string output;
        public Process owner;
        public string session;
        public ManagementPageSnapshot snapshot;
        public int opened;
        public HashSet<Guid> closedViews;
        public int invoked;
        /// <summary>
        /// Like CheckContext.Log, it saves the results file and then throws on a failed check.
        /// </summary>
        internal void Log(bool passed, string text) {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + text);
            File.WriteAllLines(
                Path.Combine(output, UiStrings.ResultsFileName()),
                checks);
            if (!passed) {
                throw new InvalidOperationException(text);
            }
        }
        internal async Task<OperationResult> ExecuteAsync(string operation, string data) {
            OperationResult result = await PipeProtocol.SendRequestAsync(owner.Id, session, operation, data, 0, 5000);
            // For operations with this prefix, data must deserialize to a ViewRequest; one JSON
            // line per call is appended whether or not the call succeeded.
            if (operation.StartsWith(UiStrings.Ce(), StringComparison.Ordinal)) {
                ViewRequest request = JsonSerializer.Deserialize<ViewRequest>(data, ExtensionJson.Options);
                File.AppendAllText(
                    Path.Combine(output, UiStrings.BAs()),
                    JsonSerializer.Serialize(new { operation, request.ViewId, RequestId = request.Action?.RequestId, result.Ok, result.Error }, ExtensionJson.Options) + Environment.NewLine);
            }
            if (result.Ok) {
                // The snapshot and counters below change only for successful results.
                if (operation == UiStrings.gK() || operation == UiStrings.gM()) {
                    ManagementPageSnapshot page = JsonSerializer.Deserialize<ManagementPageSnapshot>(result.Data, ExtensionJson.Options);
                    // A reply marked Unchanged keeps the last full snapshot instead of replacing
                    // it.
                    if (!page.Unchanged) {
                        snapshot = page;
                    }

                    // opened counts only those page operations whose name ends with the suffix,
                    // not every page fetch.
                    if (operation.EndsWith(UiStrings.sd(), StringComparison.Ordinal)) {
                        opened++;
                    }
                }
                else if (operation == UiStrings.aVC()) {
                    ViewRequest closed = JsonSerializer.Deserialize<ViewRequest>(data, ExtensionJson.Options);
                    closedViews.Add(closed.ViewId);
                }
                else if (operation == UiStrings.aVc()) {
                    invoked++;
                }
            }

            return result;
        }
        /// <summary>
        /// Serializes the payload with the extension JSON options and waits synchronously for
        /// ExecuteAsync.
        /// </summary>
        internal OperationResult Execute(string operation, object payload)
            => WaitForTask(ExecuteAsync(operation, JsonSerializer.Serialize(
                payload, ExtensionJson.Options)));
    }
    private sealed class PausedFramePump {
        public DispatcherTimer timer;
        public DispatcherFrame frame;
        internal void OnTick(object sender, EventArgs e) {
            timer.Stop();
            frame.Continue = false;
        }
    }
    private sealed class CompletionWaiter<TResult> {
        public Task<TResult> task;
        /// <summary>
        /// Task.IsCompleted is also true for faulted and canceled tasks.
        /// </summary>
        internal bool IsDone() {
            return task.IsCompleted;
        }
    }
    /// <summary>
    /// Predicates over a ManagementSession and the extension list panel, checked after management
    /// page requests.
    /// </summary>
    private sealed class ManagementPageAssertions {
        public string runtime;
        public ExtensionListPanel manager;
        public Guid previous;
        public int openedBefore;
        public Guid reopened;
        public ManagementSession Session;
        internal bool RuntimeMarkerExists() {
            return File.Exists(Path.Combine(runtime, UiStrings.CQ()));
        }
        internal bool HasEnabledButton() {
            return !manager.IsBusy &&
                   FindLogicalDescendants<Button>(manager).Any(DelegateCache.Instance.IsPrimaryAutomationButton);
        }
        /// <summary>
        /// Single throws unless exactly one matching button exists.
        /// </summary>
        internal Button FindButton() {
            return FindLogicalDescendants<Button>(manager).Single(DelegateCache.Instance.MatchesPrimaryAutomationId);
        }
        /// <summary>
        /// Needs a view in the latest snapshot that has not been closed; All is true when no
        /// ManagementPage exists.
        /// </summary>
        internal bool HasOpenView() {
            return this.Session.snapshot?.View != null &&
                   !this.Session.closedViews.Contains(this.Session.snapshot.Context.ViewId) &&
                   FindLogicalDescendants<ManagementPage>(manager).All(DelegateCache.Instance.IsIdleWithoutError);
        }
        internal TextBox GetTextBox() {
            // Expects exactly one element matching the predicate and exactly one TextBox under it;
            // otherwise Single throws.
            return FindLogicalDescendants<TextBox>(FindLogicalDescendants<FrameworkElement>(manager).Single(DelegateCache.Instance.MatchesAutomationIdQ)).Single();
        }
        internal bool IsPreviousClosed() {
            return this.Session.closedViews.Contains(this.previous);
        }
        /// <summary>
        /// A reopen counts only if opened rose past openedBefore and the snapshot shows a new,
        /// still-open view id different from previous, with no page busy.
        /// </summary>
        internal bool HasReopenedView() {
            return this.Session.opened > this.openedBefore &&
                   this.Session.snapshot?.View != null &&
                   this.Session.snapshot.Context.ViewId != this.previous &&
                   !this.Session.closedViews.Contains(this.Session.snapshot.Context.ViewId) &&
                   FindLogicalDescendants<ManagementPage>(manager).All(DelegateCache.Instance.IsNotBusy);
        }
        internal bool IsReopenedClosed() {
            return this.Session.closedViews.Contains(this.reopened);
        }
    }
    private sealed partial class CheckContext {
        public List<string> checks;
        public string directory;
        public Process owner;
        public string session;
        public MainWindow window;
        public string packagePath;
        public XamlWindow creator;
        /// <summary>
        /// Saves the results file before throwing on a failed check.
        /// </summary>
        internal void Log(bool passed, string text) {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + text);
            File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), checks);
            if (!passed) {
                throw new InvalidOperationException(text);
            }
        }
        /// <summary>
        /// Blocks while pumping the dispatcher until the host replies, and turns a failed result
        /// into an exception carrying its error text.
        /// </summary>
        internal CatalogModel ReadInfo() {
            OperationResult result = WaitForTaskResultPumped(PipeProtocol.SendRequestAsync(
                owner.Id, session, UiStrings.Cd(), UiStrings.Bx(), 0, 5000));
            if (!result.Ok) {
                throw new InvalidOperationException(result.Error);
            }
            return JsonSerializer.Deserialize<CatalogModel>(result.Data, ExtensionJson.Options);
        }
        internal Button FindButtonById(string id) {
            ButtonIdMatcher matcher = new ButtonIdMatcher();
            matcher.ExpectedId = id;
            // Searches the visual tree of the extension manager; Single throws unless exactly one
            // button has the id.
            return FindVisualChildren<Button>(window.extensionManager).Single(matcher.MatchesButtonId);
        }
        internal void ClickButton(string id, bool allowError = false) {
            // Raises the Click routed event directly on the button, then waits until the manager
            // is no longer busy and pumps once more.
            FindButtonById(id).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitUntilTruePumped(new Func<bool>(IsNotBusy));
            PumpFramesEvery(100);
            // Any non-null LastError becomes the inner exception, with the button id as the
            // message, unless allowError is set.
            if (!allowError && window.extensionManager.LastError is { } error) {
                throw new InvalidOperationException(id, error);
            }
        }
        internal bool IsNotBusy() {
            return !window.extensionManager.IsBusy;
        }
    }
}
