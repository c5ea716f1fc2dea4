/*
 * Small holder classes carry the values and callbacks that HubController's scenario routines pass
 * into queries, renderers and input hooks. Most constructors are empty, so callers assign the
 * public fields, such as the runtime, presenter, directory or lists, before calling any member.
 * Some helpers match, filter or project extension instances, toolbar entries, views and hit
 * regions. Others poll extension sync until pending creations drain or a view reaches the expected
 * layout, render forms to raw pixels, and count or record injected input codes, optionally
 * throwing. The rest drive controller grip states and record pass or fail checks, throwing on the
 * first failure.
 */
#pragma warning disable CA1822
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private sealed partial class ExtensionMatcher
    {
        /// <summary>
        /// Reads the element as a ToolbarEntry and is true only when its id is the probe entry id
        /// and its target id equals the second guid formatted as text; a null entry or null target
        /// gives false.
        /// </summary>
        internal bool MatchesToolbarEntry(JsonElement element)
        {
            ToolbarEntry entry = ExtensionJson.Read<ToolbarEntry>(element);
            if (entry is not null && entry.Id == UiStrings.ProbeToolbarEntryId())
            {
                HostTarget target = entry.Target;
                if (target is not null)
                {
                    return target.Id == FormatGuid(this.second, UiStrings.GuidFormat());
                }
            }

            return false;
        }
        internal bool MatchesFirstInstance(ExtensionInstance instance)
        {
            return instance.Id == this.first;
        }
        /// <summary>
        /// Syncs extensions, then widget views from a materialized array of definitions, then
        /// extensions again, so the final creation count is read after the widget update has run.
        /// </summary>
        internal bool IsIdleAfterRefresh()
        {
            this.runtime.SyncExtensions();
            this.runtime.SyncWidgetViews(this.runtime.EnumerateWidgetDefinitions().ToArray());
            this.runtime.SyncExtensions();
            return this.runtime.extensionCreations.Count == 0;
        }
        /// <summary>
        /// True for any instance whose id is neither of the two stored ids.
        /// </summary>
        internal bool IsNotFirstOrSecond(ExtensionInstance instance)
        {
            return instance.Id != this.first && instance.Id != this.second;
        }
        /// <summary>
        /// Only the label of the option is compared, against the localized pending-task text; the
        /// flag and the action are ignored.
        /// </summary>
        internal bool IsPendingTaskMatch((string, bool, Action) option)
        {
            return option.Item1 == this.runtime.Localize(UiStrings.PendingTaskLabelKey());
        }
        /// <summary>
        /// Unlike IsIdleAfterRefresh, this syncs extensions once and does not touch widget views
        /// before reading the count.
        /// </summary>
        internal bool HasNoCreations()
        {
            this.runtime.SyncExtensions();
            return this.runtime.extensionCreations.Count == 0;
        }
        /// <summary>
        /// Single throws unless exactly one creation is pending; the result is true only when that
        /// creation's task has already completed successfully, so a faulted, canceled or running
        /// task gives false.
        /// </summary>
        internal bool CreationSucceeded()
        {
            return this.runtime.extensionCreations.Single().Result.IsCompletedSuccessfully;
        }
        internal bool HasNoPendingCreations()
        {
            this.runtime.SyncExtensions();
            return this.runtime.extensionCreations.Count == 0;
        }
        /// <summary>
        /// Runs the same extension, widget and extension sync sequence as IsIdleAfterRefresh.
        /// </summary>
        internal bool RefreshUntilIdle()
        {
            this.runtime.SyncExtensions();
            this.runtime.SyncWidgetViews(this.runtime.EnumerateWidgetDefinitions().ToArray());
            this.runtime.SyncExtensions();
            return this.runtime.extensionCreations.Count == 0;
        }
        internal bool IsOtherInstance(ExtensionInstance instance)
        {
            return instance.Id != this.first && instance.Id != this.second;
        }
        /// <summary>
        /// Rect.Contains with a Rect is true only when the whole hit bounds lie inside the settings
        /// content viewport, not merely overlapping it.
        /// </summary>
        internal bool IsInsideContentViewport(HitRegion hit)
        {
            return this.runtime.settingsContentViewport.Contains(hit.Bounds);
        }
        /// <summary>
        /// Serializes an anonymous object whose JSON property names come from the member names;
        /// workspaces are reduced to Id and Widgets, so other workspace members never change the
        /// output string.
        /// </summary>
        internal string SerializeProject()
        {
            return JsonSerializer.Serialize(new
            {
                this.runtime.Project.WidgetPlacements,
                this.runtime.Project.WidgetLayouts,
                this.runtime.Project.PanelDocks,
                Workspaces = this.runtime.Project.Workspaces.Select(workspace => new { workspace.Id, workspace.Widgets }),
                this.runtime.Active.ExtensionWristBindings,
                this.runtime.Active.ExtensionToolbar
            });
        }
    }

    /// <summary>
    /// Each method returns the stored item when the candidate has the same ViewId and the candidate
    /// otherwise, which swaps one entry when used as a per-item projection.
    /// </summary>
    private sealed class ViewReplacer
    {
        public ViewContext context;
        public ViewSnapshot view;
        public ViewReplacer()
        {
        }
        internal ViewContext ReplaceContext(ViewContext candidate)
        {
            if (!(candidate.ViewId == context.ViewId))
            {
                return candidate;
            }

            return context;
        }
        internal ViewSnapshot ReplaceView(ViewSnapshot candidate)
        {
            if (!(candidate.ViewId == view.ViewId))
            {
                return candidate;
            }

            return view;
        }
    }
    /// <summary>
    /// WithState uses a with-expression, giving a copy whose State is replaced while the passed
    /// value keeps its own State.
    /// </summary>
    private sealed class StateCase
    {
        public string state;
        public StateCase()
        {
        }
        internal ExtensionLive WithState(ExtensionLive live)
        {
            return live with
            {
                State = state
            };
        }
    }
    /// <summary>
    /// Holds the render inputs and submission results; LabelResolver and FallbackLabelResolver
    /// cache delegates so repeated renders reuse one instance each.
    /// </summary>
    private sealed class FormPresenter
    {
        public HubController runtime;
        public ViewDocument document;
        public ExtensionPackage package;
        public UiNode edge;
        public ViewDocument formDocument;
        public JsonElement? submitted;
        public int invokes;
        public ExtensionFormState draft;
        public Func<UiText, string> LabelResolver;
        public Func<UiText, string> FallbackLabelResolver;
        public FormPresenter()
        {
        }
        /// <summary>
        /// ResolveLabel and ResolveEdgeLabel both resolve text through the package in the
        /// configured language; they differ only in which cached delegate field holds them.
        /// </summary>
        internal string ResolveLabel(UiText value)
        {
            return this.package.Text(value, UiStrings.LanguageCode());
        }
        internal string ResolveEdgeLabel(UiText value)
        {
            return this.package.Text(value, UiStrings.LanguageCode());
        }
        /// <summary>
        /// Renders formDocument with the current draft into a rectangle inset 16 units from the
        /// top-left; vertically 16 plus 468 is 484, leaving 16 units under it in the 500-high
        /// surface. OnSubmit is passed as the callback, so submissions update submitted and
        /// invokes.
        /// </summary>
        internal HudPainter ShowForm()
        {
            HudPainter painter = this.runtime.BuildRenderContext(UiStrings.FormPreviewKey(), NoticeWidth, 500);
            ExtensionUiBuilder.RenderDocument(painter, new Rect(16, 16, 368, 468), this.formDocument, this.package, UiStrings.LanguageCode(), this.OnSubmit, DelegateCache.Instance.AllowText, 0.0, this.draft, null, null, null, null, null, null);
            painter.RenderBitmap();
            return painter;
        }
        /// <summary>
        /// Keeps only the latest submitted value, ignores the id, and counts calls in invokes;
        /// OnSubmitQuiet stores the value without counting.
        /// </summary>
        internal void OnSubmit(string id, JsonElement value)
        {
            this.submitted = value;
            int count = this.invokes;
            this.invokes = count + 1;
        }
        internal void OnSubmitQuiet(string id, JsonElement value)
        {
            this.submitted = value;
        }
    }
    private sealed class FormRenderer
    {
        public Rect area;
        public FormPresenter Presenter;
        public FormRenderer()
        {
        }
        /// <summary>
        /// Returns the rendered pixels, the hit regions clipped to area with empty ones dropped,
        /// the full measured content height, and the number of distinct text-input ids requested
        /// while building.
        /// </summary>
        internal (byte[] data, (Rect bounds, string label)[] controls, double bottom, int forms) RenderForm(bool clipToArea, ref ViewportSpec viewport, ref OutlineHolder outline, ref FractionHolder scroll)
        {
            InputCollector collector = new InputCollector();
            HudPainter painter = this.Presenter.runtime.BuildRenderContext(UiStrings.FormMeasureKey(), viewport.width, 260);
            painter.OutlineText = outline.outline;
            // A fresh form state is built from the document for each call, with one choice marked
            // expanded, so earlier renders never leak state into this one.
            ExtensionFormState state = new ExtensionFormState();
            state.Update(this.Presenter.document, 0);
            state.ExpandedChoice = UiStrings.ExpandedChoiceId();
            collector.inputs = new HashSet<string>();
            Func<UiText, string> labels = this.Presenter.LabelResolver ??= new Func<UiText, string>(this.Presenter.ResolveLabel);
            // With clipToArea false no clip rectangle is passed to BuildNode; drawing is still
            // clipped to area by PushClip below.
            Rect? clip = clipToArea ? this.area : null;
            CachedSizer layout = ExtensionUiBuilder.BuildNode(painter, this.Presenter.document.Root, labels, DelegateCache.Instance.ApplyPayload, DelegateCache.Instance.AllowIdentifier, state, null, collector.CollectInput, null, null, clip, null, null);
            double height = layout.GetSize(painter, this.area.Width);
            double offset;
            // A non-negative fraction scrolls through the overflow: height 500 in an area 200 high
            // with fraction 0.5 gives offset (500 - 200) * 0.5 = 150, and content that fits gives
            // offset 0.
            if (scroll.fraction >= 0)
            {
                offset = Math.Max(0, height - this.area.Height) * scroll.fraction;
            }
            else
            {
                // A negative fraction instead scrolls to just past the edge node: its measured
                // height at the area width plus 0.25.
                Func<UiText, string> edgeLabels = this.Presenter.FallbackLabelResolver ??= new Func<UiText, string>(this.Presenter.ResolveEdgeLabel);
                offset = ExtensionUiBuilder.BuildNode(painter, this.Presenter.edge, edgeLabels, DelegateCache.Instance.ApplyStatePayload, DelegateCache.Instance.AllowState, null, null, null, null, null, null, null, null).GetSize(painter, this.area.Width) + 0.25;
            }

            painter.PushClip(this.area);
            // Content is arranged shifted up by offset at its full height, and the pushed clip
            // keeps only the part inside area.
            layout.ArrangeItem(painter, new Rect(this.area.X, this.area.Y - offset, this.area.Width, height));
            painter.PopDrawing();
            (Rect bounds, string label)[] controls = [.. painter.Hits.Select(this.ClipHit).Where(static value => !value.Item1.IsEmpty)];
            BitmapSource bitmap = painter.RenderBitmap();
            // The buffer is sized at four bytes per pixel, matching the stride passed to
            // CopyPixels.
            byte[] pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
            return (pixels, controls, height, collector.inputs.Count);
        }
        internal (Rect, string) ClipHit(HitRegion hit)
        {
            return (Rect.Intersect(hit.Bounds, this.area), hit.Label);
        }
    }
    private sealed class InputCollector
    {
        public HashSet<string> inputs;
        public InputCollector()
        {
        }
        /// <summary>
        /// Records every requested input id; the HashSet counts a repeated id once, and returning
        /// null supplies no edit buffer.
        /// </summary>
        internal TextEditBuffer? CollectInput(string id)
        {
            _ = this.inputs.Add(id);
            return null;
        }
    }
    private sealed class HandInputSink
    {
        /// <summary>
        /// Every Count method increments this one counter and ignores the code.
        /// </summary>
        public int nativeInput;
        public HubController owner;
        public ControllerState hand;
        public ControllerState rightHand;
        public HubController Host;

        internal void CountNativeEvent(uint code)
        {
            int injections = this.nativeInput;
            this.nativeInput = injections + 1;
        }
        /// <summary>
        /// Writes both hands into the owner's hands array in place, left at slot 0 and right at
        /// slot 1, with the given grip and trigger cleared. It then updates the hands, copies the
        /// owner's state to Host, and only then repaints Host's wrist and applies practice state.
        /// </summary>
        internal void SetGripAndSettle(bool grip, double time)
        {
            ControllerState[] left = this.owner.hands;
            left[0] = this.hand with
            {
                Grip = grip,
                Trigger = false
            };

            ControllerState[] right = this.owner.hands;
            right[1] = this.rightHand with
            {
                Grip = grip,
                Trigger = false
            };

            this.owner.UpdateControllerHands(time, false, true);
            this.owner.CopyStateTo(this.Host);
            this.Host.RepaintWrist(time);
            this.Host.ApplyPracticeState();
        }
        internal BitmapSource CaptureActiveWindow()
        {
            // Renders a thumbnail of the first window in Host's active state.
            return this.Host.RenderWindowThumbnail(this.Host.Active.Windows[0]);
        }
        internal BitmapSource CaptureDesktop()
        {
            return this.Host.RenderLabelBadge(UiStrings.BadgeLabel(), LocalizationManager.Lookup(UiStrings.BadgeCaptionKey()));
        }
        internal void CountNativeKeyEvent(uint code)
        {
            int injections = this.nativeInput;
            this.nativeInput = injections + 1;
        }
        internal void CountNativeMoveEvent(uint code)
        {
            int injections = this.nativeInput;
            this.nativeInput = injections + 1;
        }
        internal void CountNativeButtonEvent(uint code)
        {
            int injections = this.nativeInput;
            this.nativeInput = injections + 1;
        }
        internal void CountNativeWheelEvent(uint code)
        {
            int injections = this.nativeInput;
            this.nativeInput = injections + 1;
        }
    }
    private sealed class GripPulser
    {
        public HubController live;
        public HubController liveOwner;
        public ControllerState baseLeft;
        public ControllerState baseRight;
        public GripPulser()
        {
        }
        /// <summary>
        /// For each of frames iterations, sets grip on both base hand states, updates hands and the
        /// practice frame using the live instance's frame time read fresh each frame, then blocks
        /// for delay milliseconds. The defaults give three frames and at least 60 ms of sleep, and
        /// frames of zero or less does nothing.
        /// </summary>
        internal void PulseGrip(bool grip, int frames = 3, int delay = 20)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                double time = this.live.FrameTime;
                ControllerState[] left = this.liveOwner.hands;
                left[0] = this.baseLeft with
                {
                    Grip = grip
                };

                ControllerState[] right = this.liveOwner.hands;
                right[1] = this.baseRight with
                {
                    Grip = grip
                };

                this.liveOwner.UpdateControllerHands(time, false, true);
                this.liveOwner.UpdatePracticeFrame(time);
                Thread.Sleep(delay);
            }
        }
        internal bool IsKindOf(string key)
        {
            // True when the widget view stored under key has a definition of the configured widget
            // kind.
            return this.live.widgetViews[key].Definition.Kind == UiStrings.WidgetKind();
        }
    }
    private sealed class BitmapRenderer
    {
        public StaRenderer worker;
        public BitmapRenderer()
        {
        }
        /// <summary>
        /// Blocks on the asynchronous render; GetResult rethrows a failure directly. The finally
        /// block passes the result to StaRenderer.Execute after the bitmap has been taken for
        /// return.
        /// </summary>
        internal BitmapSource RenderBitmap(DrawingGroup drawing, int width, int height, int dpi)
        {
            StaRenderer.RenderResult result = this.worker.RenderDrawing(drawing, width, height, dpi, 0).GetAwaiter().GetResult();
            try
            {
                return result.Bitmap;
            }
            finally
            {
                StaRenderer.Execute(result);
            }
        }
    }
    private sealed class InjectionCounter
    {
        public int injections;

        /// <summary>
        /// Both methods add one to the same counter regardless of code.
        /// </summary>
        internal void CountInjection(uint code)
        {
            int injections = this.injections;
            this.injections = injections + 1;
        }
        internal void CountKeyInjection(uint code)
        {
            int injections = this.injections;
            this.injections = injections + 1;
        }
    }
    private sealed class TopicBoundsMatcher
    {
        public HelpTopic topic;
        public Func<HitRegion, bool> BoundsPredicate;
        public TopicBoundsMatcher()
        {
        }
        /// <summary>
        /// Builds the localized label from prefix, topic id and suffix; a hit with that label
        /// counts only if its bounds are at least 40 units tall.
        /// </summary>
        internal bool MatchesTopicLabel(HitRegion hit)
        {
            if (hit.Label == LocalizationManager.Lookup(UiStrings.HelpTopicPrefix() + this.topic.Id + UiStrings.HelpTopicSuffix()))
            {
                return hit.Bounds.Height >= 40d;
            }

            return false;
        }
    }
    private sealed class CheckRun
    {
        public List<string> checks;
        public string directory;
        public CheckRun()
        {
        }
        /// <summary>
        /// The pass or fail entry is added before throwing, so the list always ends with the
        /// failing check's entry when a failure stops the run.
        /// </summary>
        internal void Check(bool passed, string name)
        {
            this.checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + name);
            if (!passed)
            {
                throw new InvalidOperationException(name);
            }
        }
        /// <summary>
        /// The PNG is saved before any check runs, so the file exists even when a check throws.
        /// Pixels are then copied into the frame for HasOpaqueCoverage. For an image 400 wide, the
        /// header strip spans x 20 to 320 and 44 tall, and the close button square spans x 344 to
        /// 376 at y 24.
        /// </summary>
        internal void SaveAnnotatedPng(BitmapSource image, string name)
        {
            ImageFrame frame = default;
            frame.image = image;
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame.image));
            using (FileStream stream = File.Create(Path.Combine(this.directory, name + UiStrings.PngExtension())))
            {
                encoder.Save(stream);
                frame.stride = frame.image.PixelWidth * 4;
                frame.pixels = new byte[frame.stride * frame.image.PixelHeight];
                frame.image.CopyPixels(frame.pixels, frame.stride, 0);
                this.Check(HasOpaqueCoverage(new Rect(20, 20, frame.image.Width - 100, 44), ref frame), UiStrings.HeaderCheckPrefix() + name);
                this.Check(HasOpaqueCoverage(new Rect(frame.image.Width - 56, 24, 32, 32), ref frame), UiStrings.CloseButtonCheckPrefix() + name);
            }
        }
    }
    private sealed class LayoutCase
    {
        public (int, int) size;
        public Func<HitRegion, bool> BoundsPredicate;
        public LayoutCase()
        {
        }
        internal bool IsWithinViewport(HitRegion hit)
        {
            // The viewport runs from the origin to the stored width and height; a hit passes only
            // if fully inside.
            return new Rect(0, 0, this.size.Item1, this.size.Item2).Contains(hit.Bounds);
        }
    }
    private sealed class ReadCounter
    {
        public int reads;
        public int movedReads;
        public CaptureSource moved;

        /// <summary>
        /// The counter is incremented before the test, so calls one and two return source and every
        /// later call returns null.
        /// </summary>
        internal CaptureSource? ReadOnce(CaptureSource source)
        {
            int reads = this.reads;
            this.reads = reads + 1;
            if (this.reads > 2)
            {
                return null;
            }

            return source;
        }
        /// <summary>
        /// Ignores the argument, returns the moved source and counts the call; ReadMovedItem
        /// behaves identically on the same counter.
        /// </summary>
        internal CaptureSource ReadMoved(CaptureSource source)
        {
            int movedReads = this.movedReads;
            this.movedReads = movedReads + 1;
            return this.moved;
        }
        internal CaptureSource ReadMovedItem(CaptureSource source)
        {
            int movedReads = this.movedReads;
            this.movedReads = movedReads + 1;
            return this.moved;
        }
    }
    private sealed class ScenarioState
    {
        public HubController SettingsHost;
        public ScenarioState()
        {
        }
        internal bool IsInSettingsViewport(HitRegion hit)
        {
            // True only when the hit bounds lie fully inside the settings screen region's
            // viewport.
            return this.SettingsHost.settingsScreenRegion.Viewport.Contains(hit.Bounds);
        }
    }
    private sealed class EventRecorder
    {
        public bool denyDown;
        public List<uint> scopedEvents;
        public int hoverAttempts;
        public bool blockedMove;
        public List<uint> dragEvents;
        public bool reject;
        public List<uint> events;
        public EventRecorder()
        {
        }
        /// <summary>
        /// With denyDown set, code 2 throws before being added, so the denied code never appears in
        /// scopedEvents.
        /// </summary>
        internal void RecordScopedEvent(uint code)
        {
            if (this.denyDown && code == 2)
            {
                throw InputSender.MakeInputError(code);
            }
            this.scopedEvents.Add(code);
        }
        /// <summary>
        /// Counts the attempt and then always throws, so hover codes are never recorded.
        /// </summary>
        internal void RejectHover(uint code)
        {
            int hoverAttempts = this.hoverAttempts;
            this.hoverAttempts = hoverAttempts + 1;
            throw InputSender.MakeInputError(code);
        }
        internal void RecordDragEvent(uint code)
        {
            // With blockedMove set, any code with its lowest bit set throws: code 3 throws while
            // code 2 is recorded. The false flag distinguishes this exception from the one in
            // RecordEvent.
            if (this.blockedMove && (code & 1) != 0)
            {
                throw new PauseRequestException(UiStrings.BlockedMoveMessage(), false);
            }
            this.dragEvents.Add(code);
        }
        internal void RecordEvent(uint code)
        {
            // When reject is set, every code throws with the flag true and nothing is added.
            if (this.reject)
            {
                throw new PauseRequestException(UiStrings.RejectedInputMessage(), true);
            }
            this.events.Add(code);
        }
    }
    private sealed class WindowPair
    {
        public HubWindow front;
        public HubWindow thumbnail;

        internal PointerHit CreateBindingForDevice(ControllerState state)
        {
            // Device 1 binds to the front window and any other device value to the thumbnail;
            // Vector2(0.5f) sets both coordinates to 0.5.
            return new PointerHit(UiStrings.PointerHitKind(), null, new Vector2(0.5f), 1.0f, state.Device == 1 ? this.front : this.thumbnail);
        }
    }
    private sealed class WindowBinder
    {
        public HubWindow window;

        /// <summary>
        /// All three methods build the same hit on the stored window and ignore the controller
        /// state.
        /// </summary>
        internal PointerHit BindWindow(ControllerState state)
        {
            return new PointerHit(UiStrings.PointerHitKind(), null, new Vector2(0.5f, 0.5f), 1.0f, this.window);
        }
        internal PointerHit BindWindowCentered(ControllerState state)
        {
            return new PointerHit(UiStrings.PointerHitKind(), null, new Vector2(0.5f, 0.5f), 1.0f, this.window);
        }
        internal PointerHit BindWindowOverlay(ControllerState state)
        {
            return new PointerHit(UiStrings.PointerHitKind(), null, new Vector2(0.5f, 0.5f), 1.0f, this.window);
        }
    }
    private sealed class CheckLogger
    {
        public List<string> checks;
        public string directory;
        public bool IsPrimary;
        public CheckLogger()
        {
        }
        /// <summary>
        /// Rewrites the whole checks file on every call, before throwing, so the file on disk
        /// includes the failing entry.
        /// </summary>
        internal void CheckAndWrite(bool passed, string name)
        {
            this.checks.Add((passed ? UiStrings.PassPrefix() : UiStrings.FailPrefix()) + name);
            File.WriteAllLines(Path.Combine(this.directory, UiStrings.ChecksFileName()), this.checks);
            if (!passed)
            {
                throw new InvalidOperationException(name);
            }
        }
        internal void AppendLine(string line)
        {
            // Appends one line plus a newline to the log file, creating it if absent.
            File.AppendAllText(Path.Combine(this.directory, UiStrings.LogFileName()), line + Environment.NewLine);
        }
    }
    private sealed class ExtensionHost
    {
        public ExtensionService service;
        public ExtensionManifest definition;
        public CheckLogger Logger;
        public Func<ViewContext, bool> ContextPredicate;
        public ExtensionHost()
        {
        }
        internal ExtensionLive GetLiveExtension()
        {
            // Single throws unless the snapshot holds exactly one live extension, and GetContext
            // likewise requires exactly one matching context.
            return this.service.Snapshot.Live.Single();
        }
        internal ViewContext GetContext()
        {
            return this.GetLiveExtension().Contexts.Single(DelegateCache.Instance.IsMatchingView);
        }
        /// <summary>
        /// Takes the first context of the same contribution, finds the first view matching it,
        /// concatenates the text of the root's children and parses it as JSON. Clone returns an
        /// element independent of the parsed document, and null is returned when no view or root is
        /// found.
        /// </summary>
        internal JsonElement? GetViewDocumentJson()
        {
            ViewIdMatcher matcher = new ViewIdMatcher();
            ExtensionLive live = this.GetLiveExtension();
            matcher.view = live.Contexts.FirstOrDefault(DelegateCache.Instance.IsSameContribution);
            UiNode? root = live.Views.FirstOrDefault(new Func<ViewSnapshot, bool>(matcher.MatchesView))?.Document.Root;
            if (root is not null)
            {
                return JsonDocument.Parse(string.Concat(root.Children.Select(DelegateCache.Instance.GetUiText))).RootElement.Clone();
            }

            return null;
        }
        internal HostEvent[] ReadHostEvents()
        {
            // With no view document this returns an empty array; when a document exists,
            // GetProperty throws if the events property is absent.
            if (this.GetViewDocumentJson() is { } document)
            {
                return ExtensionJson.Read<HostEvent[]>(document.GetProperty(UiStrings.EventsProperty()));
            }

            return [];
        }
        internal CapabilityResult ReadCapabilities()
        {
            // Unlike ReadHostEvents there is no null branch: .Value throws when no view document
            // is found.
            return ExtensionJson.Read<CapabilityResult>(this.GetViewDocumentJson().Value.GetProperty(UiStrings.CapabilityProperty()));
        }
        internal bool HasMatchingView(ViewContext context)
        {
            ContextFilter matcher = new ContextFilter();
            matcher.context = context;
            // True when any view of the live extension matches the given context.
            return this.GetLiveExtension().Views.Any(new Func<ViewSnapshot, bool>(matcher.MatchesContext));
        }
        internal bool IsViewOfContext(ViewSnapshot view)
        {
            return view.ViewId == this.GetContext().ViewId;
        }
        internal bool MatchesActionId(ToolbarItem item)
        {
            // The expected action id is the manifest id with the action suffix appended.
            return item.ActionId == this.definition.Id + UiStrings.ActionIdSuffix();
        }
    }
    private sealed partial class ExtensionViewSession
    {
        public HubController runtime;
        public WidgetView widget;
        public string key;
        public Guid instance;
        public Guid subscription;
        public long beforePreview;
        public long previewRevision;
        public long beforeDock;
        public long beforeUndock;
        public ViewContext initial;
        public ExtensionHost Query;
        public Func<HostEvent, bool> ReadyEventFilter;
        public Func<HostEvent, bool> DockEventFilter;
        public ExtensionViewSession()
        {
        }
        /// <summary>
        /// Polls for up to 10 seconds, syncing extensions before each test and sleeping 15 ms
        /// between tests. The do-while tests the condition at least once, and a TimeoutException
        /// with the message is thrown when the deadline passes.
        /// </summary>
        internal void WaitUntil(Func<bool> condition, string message)
        {
            long deadline = Environment.TickCount64 + 10000;
            do
            {
                this.runtime.SyncExtensions();
                if (condition())
                {
                    return;
                }

                Thread.Sleep(15);
            }
            while (Environment.TickCount64 < deadline);
            throw new TimeoutException(message);
        }
        internal void WaitForReady()
        {
            this.WaitUntil(this.IsReady, UiStrings.ViewTransitionTimeoutMessage());
        }
        internal bool IsReady()
        {
            // Ready requires exactly two contexts and two views, every context having a matching
            // view, the primary context's width and height equal to the widget's layout size, and
            // its window equal to the built view window context. Each GetLiveExtension call
            // re-reads the snapshot.
            if (this.Query.GetLiveExtension().Contexts.Length == 2 && this.Query.GetLiveExtension().Views.Length == 2)
            {
                Func<ViewContext, bool> predicate = this.Query.ContextPredicate ??= new Func<ViewContext, bool>(this.Query.HasMatchingView);
                if (this.Query.GetLiveExtension().Contexts.All(predicate) && this.Query.GetContext().Width == GetLayoutWidth(this.widget) && this.Query.GetContext().Height == GetWidgetHeight(this.widget))
                {
                    return this.Query.GetContext().Window == this.runtime.BuildViewWindowContext(this.key, this.widget);
                }
            }

            return false;
        }
    }
}
