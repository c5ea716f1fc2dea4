/*
 * Holds HubController's keyboard-panel drawing helpers and a set of small state-holder classes
 * whose fields are filled in by the caller and whose methods serve as delegates: hit-test
 * predicates, button callbacks, wait conditions and result loggers. The keyboard code draws each
 * key through the Renderer and then rewrites the hit region the button just added, so the last
 * entry in Renderer.Hits must belong to that key. The check-related holders share one pattern: a
 * pass/fail-prefixed line is appended to a list, often rewritten to a results file, while
 * ExtensionBridge and ExtensionVerifier poll an ExtensionService snapshot after syncing
 * extensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using File = System.IO.File;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private sealed partial class KeyboardPanelActions
    {
        /// <summary>
        /// Finds the first keyboard hit region containing the point and joins its bounds, a
        /// localized separator and the tuple's flag; with no match the bounds part interpolates as
        /// empty text.
        /// </summary>
        internal string HintTextFor((Point, bool) p)
        {
            var test = new PointHitTest { p = p };
            return $"{Host.keyboardHits.Find(test.ContainsPoint)?.Bounds}{UiStrings.Ke()}{test.p.Item2}";
        }

        internal void ToggleLayoutMenu()
        {
            // Releases any held press before the menu flips, so a key that is down is not left
            // pressed behind the menu.
            Host.ReleasePress(true);
            Host.keyboardLayoutMenu = !Host.keyboardLayoutMenu;
            Host.nextUi = 0;
        }

        internal void ToggleAutoHide()
        {
            // Copies the current popup setting into KeyboardAutoHide only while that is null, so
            // the first toggle records the earlier value and later toggles leave it alone.
            Host.Project.KeyboardAutoHide ??= Host.Project.KeyboardAutoPopup;
            Host.Project.KeyboardAutoPopup = !Host.Project.KeyboardAutoPopup;
            Host.autoKeyboard.Refresh();
            Host.nextUi = 0;
        }

        internal void SendCopyChord()
        {
            // Windows virtual-key codes: C tapped while Control is held.
            Host.TapKey(0x43, new ushort[] { 0x11 });
        }

        internal void SendPasteChord()
        {
            // V tapped while Control is held.
            Host.TapKey(0x56, new ushort[] { 0x11 });
        }

        /// <summary>
        /// Draws one key button, then patches the hit region it produced with label, modifier,
        /// tooltip and repeat data; the `with` copies rely on DrawButton having appended exactly
        /// one region.
        /// </summary>
        internal void DrawKey(string label, ushort key, Rect bounds, bool extended = false)
        {
            var cell = new KeyCell { Owner = this, key = key, extended = extended };
            // Unsigned wrap makes this a range test: keys below HelpGap wrap to huge values and
            // fail, so only HelpGap..HelpGap+2 pass, plus 91 (left Windows).
            cell.modifier = (uint)(cell.key - HelpGap) <= 2u || cell.key == 91;
            (string Display, string Hint) = ResolveKeyLabels(label, cell.key, caps, shift);
            string caption = Display;
            // The key equal to HelpTitleSize gets a caption that switches with caps instead of its
            // resolved label.
            if (cell.key == HelpTitleSize)
            {
                caption = caps ? UiStrings.azF() : UiStrings.xj();
            }

            // Shown as active when a modifier is held, when the caps-style key is on, or for Num
            // Lock (144) and Scroll Lock (145) when the desktop reports them toggled and no local
            // text edit is in progress.
            Renderer.DrawButton(caption, bounds, cell.PressKey,
                (cell.modifier && Host.keyboardModifiers.Contains(cell.key)) ||
                    (cell.key == HelpTitleSize && caps) ||
                    (!Host.LocalTextEditing && cell.key is 144 or 145 && Host.desktopInput.IsKeyToggled(cell.key)),
                Host.KeyboardInputEnabled, false, true, OpacityPaddingX, true, false, false, false, null);

            // Only an enabled keyboard gets the extra hit metadata, since disabled buttons are not
            // expected to act on it.
            if (Host.KeyboardInputEnabled)
            {
                var hits = Renderer.Hits;
                var off = hits.Count - 1;
                // Tooltip: the caps-style key picks by caps; a modifier builds a lookup key from a
                // fixed prefix plus its state, checked in order latched, pressed, has a latch
                // entry, otherwise default; other keys use a shared text.
                hits[off] = Renderer.Hits[^1] with
                {
                    Label = label,
                    ModifierKey = cell.modifier ? cell.key : (ushort?)null,
                    Tooltip = cell.key == HelpTitleSize ? caps ? UiStrings.azI() : UiStrings.azh() : cell.modifier ? LocalizationManager.Lookup(UiStrings.azf() + (Host.IsModifierLatched(cell.key) ? UiStrings.azH() : Host.modifierPresses.Any(cell.MatchesModifierPress) ? UiStrings.azg() : Host.keyboardModifierLatches.ContainsKey(cell.key) ? UiStrings.azG() : UiStrings.anl())) : UiStrings.Bx(),
                };
            }

            // A latched modifier gets a small icon in its top-right corner, dimmed to 40% when
            // input is disabled.
            if (cell.modifier && Host.IsModifierLatched(cell.key))
            {
                Renderer.PushOpacity(Host.KeyboardInputEnabled ? 1 : 0.4);
                Renderer.DrawIconWithShadow(UiStrings.Kf(), new(bounds.Right - 16, bounds.Top + 4, 12, 12));
                Renderer.PopLayer();
            }

            // Navigation and edit keys are marked with RepeatKey so holding them can repeat; the
            // extended flag travels with the key.
            if (Host.KeyboardInputEnabled && IsNavigationOrEditKey(cell.key))
            {
                var hits = Renderer.Hits;
                var off = hits.Count - 1;
                hits[off] = Renderer.Hits[^1] with
                {
                    RepeatKey = cell.key,
                    Extended = cell.extended,
                };
            }

            // The secondary hint text is drawn only when ResolveKeyLabels returned a non-empty
            // one.
            if (Hint.Length > 0)
            {
                Renderer.PushOpacity(Host.KeyboardInputEnabled ? 1 : 0.4);
                Renderer.DrawTextInRect(Hint, new(bounds.Right - 20, bounds.Top + 3, 14, 14), 11, Palette.Muted, TextAlignment.Right, true, false);
                Renderer.PopLayer();
            }
        }

        /// <summary>
        /// The button is always painted, but when desktop input is off or local text editing is
        /// active, every hit region it added is removed so it cannot be pressed.
        /// </summary>
        internal void DrawWinKeyButton(Rect bounds)
        {
            var drag = Host.Project.DesktopInputEnabled && !Host.LocalTextEditing;
            // Hit count taken before drawing marks where this button's regions start.
            var offset = Renderer.Hits.Count;
            Renderer.PushOpacity(drag ? 1 : 0.4);
            Renderer.DrawIconButton(UiStrings.MV(), bounds, SendWinKeyChord, false, UiStrings.azi(), UiStrings.azJ(), false);
            Renderer.PopLayer();
            if (!drag)
            {
                Renderer.Hits.RemoveRange(offset, Renderer.Hits.Count - offset);
            }
        }

        internal void SendWinKeyChord()
        {
            // Windows virtual-key codes: H tapped while the left Windows key is held.
            Host.TapKey(0x48, new ushort[] { 0x5b });
        }

        /// <summary>
        /// Lays out a row across 894 units starting at x=20 with 6-unit gaps; e.g. 10 keys whose
        /// width-selector values sum to 10 give unit = (894 - 54) / 10 = 84.
        /// </summary>
        internal void DrawKeyRow(double top, (string Label, ushort Key, double Weight)[] keys)
        {
            var unit = (894 - ((keys.Length - 1) * 6)) / keys.Sum(DelegateCache.Instance.GetKeyWidth);
            var xOffset = 20.0;
            var special = false;
            foreach (var (label, key, weight) in keys)
            {
                var width = unit * weight;
                // With voice shown, the space bar is drawn 50 narrower and the cursor moves width
                // - 44 (its width plus a 6 gap), leaving room for the Windows-key button added
                // later.
                if (key == 0x20 && Host.ShowKeyboardVoice)
                {
                    DrawKey(label, key, new(xOffset, top, width - 50, 44));
                    xOffset += width - 44;
                    special = true;
                    continue;
                }

                DrawKey(label, key, new(xOffset, top, width, 44));
                xOffset += width + 6;
                // The Windows-key button is placed after the key that follows the space bar,
                // taking 44 plus a 6 gap, which returns the 50 the space bar gave up; if space is
                // the last key, no button is drawn.
                if (special)
                {
                    DrawWinKeyButton(new(xOffset, top, 44, 44));
                    xOffset += 50;
                    special = false;
                }
            }
        }

        /// <summary>
        /// The float argument is not read; the call only closes the layout menu and resets nextUi.
        /// </summary>
        internal void ResetLayoutMenu(float value)
        {
            Host.keyboardLayoutMenu = false;
            Host.nextUi = 0;
        }
    }

    /// <summary>
    /// Hit-test predicate for List.Find: tests whether a region's bounds contain the stored point.
    /// </summary>
    private sealed class PointHitTest
    {
        public (Point, bool) p;

        internal bool ContainsPoint(HitRegion hit)
        {
            return hit.Bounds.Contains(p.Item1);
        }
    }

    /// <summary>
    /// Per-key state captured by a key button's callback and by the modifier-press matcher.
    /// </summary>
    private sealed class KeyCell
    {
        public bool modifier;
        public ushort key;
        public bool extended;
        public KeyboardPanelActions Owner;

        /// <summary>
        /// Modifiers go to the tap handler with the current frame time; other keys are sent with an
        /// empty modifier list.
        /// </summary>
        internal void PressKey()
        {
            if (modifier)
            {
                Owner.Host.HandleModifierTap(key, Owner.Host.FrameTime);
                return;
            }

            Owner.Host.SendKeyPress(key, extended, Array.Empty<ushort>());
        }

        internal bool MatchesModifierPress(ModifierPress press)
        {
            // Null-safe: a null press yields null, which never equals the key.
            return press?.Key == key;
        }
    }

    /// <summary>
    /// Holds a layout index so a menu item can apply it later.
    /// </summary>
    private sealed class LayoutItemContext
    {
        public int layout;
        public KeyboardPanelActions Owner;

        internal void ApplyLayout()
        {
            Owner.Host.SetKeyboardLayout(layout);
        }
    }

    /// <summary>
    /// Holds two revisions for label matching and for building shifted copies.
    /// </summary>
    private sealed class RevisionPair
    {
        public ConfigurationRevision older;
        public ConfigurationRevision latest;

        internal bool MatchesOlderLabel(HitRegion hit)
        {
            return hit.Label == FormatRevisionLabel(older);
        }

        internal bool MatchesLatestLabel(HitRegion hit)
        {
            return hit.Label == FormatRevisionLabel(latest);
        }

        /// <summary>
        /// Copies the older revision with Id set to the day count and CreatedAt moved by that many
        /// days; days = 3 gives Id "3" and a date three days later.
        /// </summary>
        internal ConfigurationRevision WithAgeDays(int days)
        {
            return older with { Id = days.ToString(), CreatedAt = older.CreatedAt.AddDays(days) };
        }
    }

    /// <summary>
    /// Ends a nested dispatcher frame either on timeout or when a task completes.
    /// </summary>
    private sealed class FrameWait
    {
        public System.Windows.Threading.DispatcherTimer timeout;
        public System.Windows.Threading.DispatcherFrame frame;
        public System.Windows.Threading.Dispatcher dispatcher;
        public Action dispatchAction;

        internal void OnTimeout(object? sender, EventArgs args)
        {
            // Stopping the timer first keeps it from firing again; clearing Continue lets the
            // pending PushFrame return.
            timeout.Stop();
            frame.Continue = false;
        }

        internal System.Windows.Threading.DispatcherOperation InvokeContinue(Task task)
        {
            // The task argument is unused; the StopFrame delegate is created once and cached for
            // later calls.
            return dispatcher.BeginInvoke(dispatchAction ?? (dispatchAction = new(this.StopFrame)));
        }

        internal void StopFrame()
        {
            frame.Continue = false;
        }
    }

    /// <summary>
    /// Each added line rewrites the whole results file, so the file on disk always matches the
    /// list, even if a later step stops the run.
    /// </summary>
    private sealed class BackupContext
    {
        public List<string> checks;
        public string directory;

        internal void AppendCheck(bool passed, string message)
        {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
            File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), checks);
        }
    }

    /// <summary>
    /// Counts attempts before throwing, so each call adds one to creates even though none of them
    /// returns a session.
    /// </summary>
    private sealed class CreateCounter
    {
        public int creates;

        internal IHeadsetSession CreateBridge()
        {
            int count = creates;
            creates = count + 1;
            throw new ProjectIOException(UiStrings.qx(), null);
        }
    }

    /// <summary>
    /// Records key events, the chosen action index and a creation count for action-bar checks.
    /// </summary>
    private sealed class ActionBarBuilder
    {
        public List<(ushort, bool)> events;
        public HubController Host;
        public int chosen;
        public int created;
        public Func<HitRegion, bool> hitFilter;

        internal void AddEvent(ushort key, bool down)
        {
            events.Add((key, down));
        }

        internal bool IsInActionBar(HitRegion hit)
        {
            // Rect.Contains(Rect) needs the whole region inside the action bar, not just an
            // overlap.
            return new Rect(0, 0, Host.ActionBarWidth, Host.ActionBarHeight).Contains(hit.Bounds);
        }

        internal HudPainter.MenuItem BuildActionItem(int index)
        {
            var choice = new ChooseAction { Owner = this, Index = index };
            // Label is a prefix plus the index; the third argument is true only for index 2, and
            // choosing the item stores its index in chosen.
            return new HudPainter.MenuItem(UiStrings.azj() + choice.Index.ToString(), choice.ChooseIndex, choice.Index == 2, UiStrings.Bx(), true, false, null);
        }

        internal void IncrementCreated()
        {
            int count = created;
            created = count + 1;
        }
    }

    private sealed class ChooseAction
    {
        public int Index;
        public ActionBarBuilder Owner;

        internal void ChooseIndex()
        {
            Owner.chosen = Index;
        }
    }

    /// <summary>
    /// Collects prefixed result lines in memory only, with no file write.
    /// </summary>
    private sealed class LineLogger
    {
        public List<string> lines;

        internal void AppendLine(bool passed, string message)
        {
            lines.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
        }
    }

    private sealed class CheckFileLogger
    {
        public List<string> checks;
        public string directory;

        internal void AppendCheckToFile(bool passed, string message)
        {
            checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
            File.WriteAllLines(Path.Combine(directory, UiStrings.ResultsFileName()), checks);
        }
    }

    private sealed class WidgetFactory
    {
        public HubController Host;

        /// <summary>
        /// Registers an open, visible widget view 298 wide at the given height, with two buttons
        /// and a pose 100 down and 2 back; the returned key is a prefix plus the definition Id, and
        /// an existing entry with that key is replaced.
        /// </summary>
        internal string CreateWidget(string name, string kind, int layoutHeight)
        {
            var view = new WidgetView
            {
                Definition = new WidgetDefinition
                {
                    Name = name,
                    Kind = kind,
                    Text = UiStrings.azK(),
                    Buttons = new List<WidgetButton>
                    {
                        new WidgetButton { Label = UiStrings.fP(), Chord = UiStrings.fp() },
                        new WidgetButton { Label = UiStrings.Gl(), Chord = UiStrings.GM() },
                    },
                },
                Open = true,
                Visible = true,
                LayoutWidth = 298,
                LayoutHeight = layoutHeight,
                Pose = Matrix4x4.CreateTranslation(0f, -100f, -2f),
            };
            string key = UiStrings.wD() + view.Definition.Id.ToString();
            Host.widgetViews[key] = view;
            return key;
        }

        /// <summary>
        /// Applies dock state, waits for rasterizing, waits up to 30 ms for the OpenVR frame sync,
        /// then sleeps 40 ms more.
        /// </summary>
        internal void PumpAndWait(double seconds)
        {
            bool first = false;
            bool second = false;
            Host.ApplyPanelDockState(ref first, ref second);
            WaitForRaster(Host, seconds);
            OpenVR.Overlay.WaitFrameSync(30u);
            Thread.Sleep(40);
        }

        internal OverlaySurface GetWidgetSurface(string key)
        {
            return Host.widgetViews[key].Surface;
        }
    }

    private sealed class PoseTransform
    {
        public Matrix4x4 pose;

        internal Vector3 TransformPoint(Vector3 point)
        {
            return Vector3.Transform(point, pose);
        }
    }

    private sealed class ExtensionCheckRunner
    {
        public List<string> results;
        public string output;
        public ExtensionService service;

        /// <summary>
        /// The line is written to disk before the throw, so a failing check is recorded in the
        /// results file before the run stops.
        /// </summary>
        internal void AppendResult(bool passed, string message)
        {
            results.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + message);
            File.WriteAllLines(Path.Combine(output, UiStrings.ResultsFileName()), results);
            if (!passed)
            {
                throw new InvalidOperationException(message);
            }
        }

        internal async Task DisposeServiceAsync()
        {
            await service.DisposeAsync();
        }
    }

    private sealed class FrameTimeout
    {
        public System.Windows.Threading.DispatcherTimer timer;
        public System.Windows.Threading.DispatcherFrame frame;

        internal void OnTimerTick(object? sender, EventArgs args)
        {
            timer.Stop();
            frame.Continue = false;
        }
    }

    private sealed class TaskHolder<T>
    {
        public Task<T> task;

        internal bool IsDone()
        {
            return task.IsCompleted;
        }
    }

    /// <summary>
    /// Shared state for extension checks; most methods are predicates or callbacks handed to waits
    /// and to the capability host.
    /// </summary>
    private sealed class ExtensionBridge
    {
        public int desktopInputs;
        public Guid item;
        public HubController runtime;
        public System.Windows.Threading.Dispatcher dispatcher;
        public ManagementPageSnapshot page;
        public CaptureSource? source;
        public Guid added;
        public ExtensionRegistry registry;
        public ExtensionService missing;
        public WidgetView? details;
        public ExtensionCheckRunner Runner;
        public Func<ViewSnapshot, bool>? viewFilter;

        internal void CountDesktopInput(uint code)
        {
            // Counts each call and ignores the key code.
            var buffer = this.desktopInputs;
            desktopInputs = buffer + 1;
        }

        internal bool MatchesExtensionId(WidgetView view)
        {
            var instanceId = view.Definition.ExtensionInstanceId;
            var expected = item;
            // A view with no extension instance id never matches.
            return instanceId is not null && instanceId.GetValueOrDefault() == expected;
        }

        internal bool HasThreeViews()
        {
            // Syncs before reading, so the snapshot holds the latest views; Single throws unless
            // exactly one live entry matches.
            runtime.SyncExtensions();
            return Runner.service.Snapshot.Live.Single(DelegateCache.Instance.HasManifestIdA).Views.Length == 3;
        }

        internal bool HasTwoMatchingViews()
        {
            runtime.SyncExtensions();
            return Runner.service.Snapshot.Live.Single(DelegateCache.Instance.HasManifestIdB).Views.Count(DelegateCache.Instance.EndsWithDocumentText) == 2;
        }

        internal Task<CapabilityResult> InvokeCapabilityAsync(string? caller, CapabilityRequest request, CancellationToken cancellationToken)
        {
            var handler = new CapabilityHandler { owner = this, request = request };
            // Ignores the caller and runs the handler on the dispatcher at Background priority,
            // returning the operation's Task so the capability completes on the UI thread.
            return dispatcher.InvokeAsync(new Func<CapabilityResult>(handler.RunCapability), System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task;
        }

        internal bool HasMatchingView()
        {
            // Unlike the count checks, this reads the snapshot without syncing first; the view-id
            // predicate is created once and cached.
            return Runner.service.Snapshot.Live.Single(DelegateCache.Instance.HasManifestIdC).Views.Any(viewFilter ?? (viewFilter = MatchesViewId));
        }

        internal bool MatchesViewId(ViewSnapshot view)
        {
            return view.ViewId == page.Context.ViewId;
        }

        internal ManagementPageSnapshot GetManagementPage()
        {
            // Requests a 640x480 management view for the stored page's view id and blocks on
            // AwaitTask for the result.
            return AwaitTask(this.Runner.service.UpdateManagementViewAsync(UiStrings.Zi(), this.page.Context.ViewId, 640, 480, UiStrings.fR(), 1, default, 0, 0, 0, -1));
        }

        internal string ReadFirstUiText()
        {
            return this.GetManagementPage().View.Document.Root.Children.Single(DelegateCache.Instance.HasNodeId).Content.Text;
        }

        /// <summary>
        /// Reads the page first to capture the view revision, sends the action with that revision
        /// and a JSON-serialized value, records whether it succeeded, then passes a condition that
        /// holds once the revision advances and the first text equals expected.
        /// </summary>
        internal void InvokeManagementAction(string name, object value, string expected)
        {
            var wait = new RevisionWait { owner = this, expected = expected };
            var snapshot = this.GetManagementPage();
            wait.revision = snapshot.View.Revision;
            var invocation = new ManagementActionInvocation(Guid.NewGuid(), snapshot.Context.ActivationId, snapshot.Context.ViewId, snapshot.Context.ContextRevision, wait.revision, snapshot.Actions.Revision, UiStrings.azk(), null, ExtensionJson.Value(new PairPayload<string, string>(name, JsonSerializer.Serialize<object>(value))));
            this.Runner.AppendResult(AwaitTask(this.Runner.service.InvokeManagementAsync(UiStrings.Zi(), invocation, default)).Success, UiStrings.azL() + name);
            ShowDialog(wait.IsRevisionAdvanced);
        }

        internal object BuildCreatePayload(double value, string? revision = null)
        {
            // The second number is always half the first, e.g. 200 gives 100; without a revision,
            // the active workspace's hash is used, and the first window of the active workspace is
            // targeted.
            return new CreatePayload<string, Guid, string, Guid, double, double, Guid?, string>(UiStrings.NQ(), this.runtime.Active.Id, revision ?? HubProjectHelpers.ComputeWorkspaceHash(this.runtime.Active), this.runtime.Active.Windows[0].Id, value, value * 0.5, null, UiStrings.azl());
        }

        internal bool MatchesSourceWindow(HubWindow window)
        {
            // The null-forgiving operator assumes source was set before this predicate runs.
            return window.SourceId == this.source!.Id;
        }

        internal bool MatchesSourceProperty(JsonElement element)
        {
            return element.GetProperty(UiStrings.Pc()).GetString() == this.source!.Id;
        }

        internal bool MatchesAddedWindow(HubWindow window)
        {
            return window.Id == this.added;
        }

        internal bool IsNotAddedWindow(HubWindow window)
        {
            return window.Id != this.added;
        }

        internal bool IsInsideKeyboard(HitRegion hit)
        {
            return new Rect(0, 0, this.runtime.KeyboardWidth, this.runtime.KeyboardHeight).Contains(hit.Bounds);
        }

        /// <summary>
        /// Ignores the current registry and always returns the stored one, so a registry swap can
        /// be forced.
        /// </summary>
        internal ExtensionRegistry GetRegistry(ExtensionRegistry current)
        {
            return this.registry;
        }

        internal bool HasRevision()
        {
            return this.missing.Snapshot.Revision > 0;
        }

        internal bool IsNotDetails(WidgetView view)
        {
            return !object.ReferenceEquals(view, this.details);
        }

        internal async Task DisposeMissingAsync()
        {
            await this.missing.DisposeAsync();
        }
    }

    private sealed class OverlayHitTest
    {
        public OverlaySurface surface;
        public VROverlayIntersectionParams_t ray;
        public VROverlayIntersectionResults_t intersection;
        public float uCoord;
        public float vCoord;

        internal bool IsHitAtUv()
        {
            // Casts the ray at the overlay and accepts only a hit within 0.001 of the target; v is
            // compared flipped, so a reported v of 0.25 matches vCoord 0.75.
            return OpenVR.Overlay.ComputeOverlayIntersection(this.surface.Handle, ref this.ray, ref this.intersection) &&
                Math.Abs(this.intersection.vUVs.v0 - this.uCoord) < 0.001 && Math.Abs(1 - this.intersection.vUVs.v1 - this.vCoord) < 0.001;
        }
    }

    private sealed class CapabilityHandler
    {
        public CapabilityRequest request;
        public ExtensionBridge owner;

        /// <summary>
        /// Two named capabilities get direct answers; any other request is handled by the runtime,
        /// whose string result is parsed as JSON.
        /// </summary>
        internal CapabilityResult RunCapability()
        {
            if (request.Capability == UiStrings.lG())
            {
                return owner.runtime.GetCapabilityResult();
            }

            if (request.Capability == UiStrings.lh())
            {
                return new CapabilityResult(true, ExtensionJson.Value(new GuidPayload<Guid>(owner.runtime.Active.Id)), null);
            }

            return new CapabilityResult(true, JsonSerializer.Deserialize<JsonElement>(owner.runtime.HandleCapabilityRequest(request)), null);
        }
    }

    private sealed class RevisionWait
    {
        public long revision;
        public string expected;
        public ExtensionBridge owner;

        internal bool IsRevisionAdvanced()
        {
            // Both conditions are needed: a newer revision alone could still show old text.
            return owner.GetManagementPage().View.Revision > revision && owner.ReadFirstUiText() == expected;
        }
    }

    private sealed partial class ExtensionVerifier
    {
        public HubController Harness;
        public Action<Func<bool>, string> wait;
        public Guid instance;
        public WidgetView view;
        public double now;
        public Action<bool, string> check;
        public Action<System.Windows.Media.Imaging.BitmapSource, string> save;
        public ExtensionService service;
        public OverlaySurface surface;
        public ETrackingUniverseOrigin universe;
        public HmdMatrix34_t nativePose;
        public string? key;
        public ExtensionListItem captured;
        public Func<bool> readyPredicate;

        /// <summary>
        /// Syncs once, then waits until IsReadyView holds, with a localized failure message.
        /// </summary>
        internal void WaitForReady()
        {
            this.Harness.SyncExtensions();
            wait(IsReadyView, UiStrings.azM());
        }

        internal bool IsReadyView()
        {
            this.Harness.SyncExtensions();
            (ExtensionLive? live, ViewContext? context, ViewSnapshot? snapshot) = this.Harness.ResolveRuntime(instance, UiStrings.sk(), null);
            // Ready means the runtime context matches the widget's layout width and height and a
            // view snapshot exists; a missing context fails the width test.
            return context?.Width == this.view.LayoutWidth && context.Height == GetWidgetHeight(this.view) && snapshot is not null;
        }

        internal void AdvanceNow()
        {
            this.Harness.SyncExtensions();
            // now grows by 100 before each wait, so from 0 the calls pass 100, 200 and so on.
            WaitForRaster(Harness, now += 100.0);
        }
    }
}
