/*
 * Lays out, scrolls and hit-tests the hub's widget panels, and builds the static tables and row,
 * raster and presentation helpers used alongside them. Widget geometry is built in layers:
 * GetWidgetLayout gives the base layout, GetContentRect cuts the viewport out of it, GetTrackRect
 * aligns the scrollbar to that viewport, and GetContentHeight and GetMaxScroll bound the scroll
 * offset that SetWidgetScroll applies. HandleWidgetPointer runs per hand and per frame. A trigger
 * press on a widget records a press in the shared widgetScroll* fields, later frames pan the
 * content or drag the thumb, and a release without panning activates the pressed button. The two
 * rasterize methods start background renders and hand back a blank placeholder bitmap straight
 * away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Splits text into lines at '\n' and then into chunks of at most `width` text elements, so
    /// combining sequences stay whole. For example, a line of 50 elements with width 24 yields
    /// chunks starting at elements 0, 24 and 48, giving 24, 24 and 2 elements.
    /// </summary>
    internal static string[] WrapGraphemes(string text, int width = 24)
    {
        var lines = new List<string>();
        foreach (string line in text.Replace(UiStrings.kP(), UiStrings.Bx()).Split('\n'))
        {
            // Holds the string index where each text element starts; chunk boundaries are taken
            // from these starts, not from raw char positions.
            int[] starts = StringInfo.ParseCombiningCharacters(line);
            if (starts.Length == 0)
            {
                // An empty source line still produces one output line, so blank lines are kept.
                lines.Add(UiStrings.Bx());
                continue;
            }
            for (int i = 0; i < starts.Length; i += width)
            {
                // The chunk ends where the next chunk's first element starts, or at the end of the
                // line for the last chunk.
                int end = i + width < starts.Length ? starts[i + width] : line.Length;
                lines.Add(line.Substring(starts[i], end - starts[i]));
            }
        }
        return lines.DefaultIfEmpty(UiStrings.Bx()).ToArray();
    }

    private void HideSurfaces()
    {
        // Clears the opacity target before the surfaces are hidden.
        ClearOpacityTarget(null);
        foreach (WidgetView view in widgetViews.Values)
        {
            view.Surface?.SetVisible(false);
            HideToolbar((PanelState)view);
        }
        widgetMenu?.SetVisible(false);
        panelSnapSurface?.SetVisible(false);
    }

    private void DisposeSurfaces()
    {
        // Raster work is cancelled before any surface is disposed.
        CancelRasterWork();
        foreach (WidgetView view in widgetViews.Values)
        {
            view.Surface?.Dispose();
            view.Toolbar.Surface?.Dispose();
        }
        opacityBubble?.Dispose();
        widgetMenu?.Dispose();
        panelSnapSurface?.Dispose();
    }

    /// <summary>
    /// NP widgets pass false for the last layout argument, the chooser kinds compute it from
    /// content height, and all other kinds use the overload without it.
    /// </summary>
    private static SettingsLayout GetWidgetLayout(WidgetView view)
    {
        if (view.Definition.Kind == UiStrings.NP())
            return SettingsLayout.Create(GetLayoutWidth(view), GetWidgetHeight(view), ThemeDefinition.Default.Metrics, false);
        string kind = view.Definition.Kind;
        // The two chooser kinds reserve the scrollbar track once the content is taller
        // than the widget height less 12; for a 300 px widget, content of 290 px already counts.
        return kind == UiStrings.PresetChooser() || kind == UiStrings.AddChooser()
            ? SettingsLayout.Create(GetLayoutWidth(view), GetWidgetHeight(view), ThemeDefinition.Default.Metrics, view.ContentHeight > GetWidgetHeight(view) - 12)
            : SettingsLayout.Create(GetLayoutWidth(view), GetWidgetHeight(view), ThemeDefinition.Default.Metrics);
    }

    /// <summary>
    /// Returns the scrollable viewport in widget pixels. Chooser kinds use the layout content as
    /// is. Other kinds move the top down by the note offset and take off a footer: 28 for NP, 24
    /// when feedback text is present, otherwise 0. The height never goes below 54.
    /// </summary>
    private static Rect GetContentRect(WidgetView view)
    {
        Rect content = GetWidgetLayout(view).Content;
        string kind = view.Definition.Kind;
        if (kind == UiStrings.PresetChooser() || kind == UiStrings.AddChooser())
            return content;
        double offset = GetNoteOffset(view);
        double footer = view.Definition.Kind == UiStrings.NP() ? 28 : view.Feedback.Length > 0 ? 24 : 0;
        double height = Math.Max(54d, content.Height - offset - footer);
        double width = content.Width;
        // For fo grids, the width grows to the full layout width minus equal side margins when all
        // button rows fit without scrolling. Each row is 68 px minus a final 14 px gap, so 10
        // buttons in 4 columns need 3 rows and 3*68-14 = 190 px.
        if (view.Definition.Kind == UiStrings.fo())
        {
            double fullWidth = GetLayoutWidth(view) - 2d * content.X;
            if (Math.Max(0d, Math.Ceiling((double)view.Definition.Buttons.Count / GridMetrics.ColumnCount(fullWidth)) * 68d - 14d) <= height)
                width = fullWidth;
        }
        return new Rect(content.X, content.Y + offset, width, height);
    }

    private static Rect GetTrackRect(WidgetView view)
    {
        SettingsLayout layout = GetWidgetLayout(view);
        Rect content = GetContentRect(view);
        // The track keeps the layout's X and width, starts at the viewport top, ends at whichever
        // bottom is higher, and is at least 1 px tall.
        return new Rect(layout.Track.X, content.Y, layout.Track.Width, Math.Max(1d, Math.Min(layout.Track.Bottom, content.Bottom) - content.Y));
    }

    private static ScrollRegion GetScrollRegion(WidgetView view)
    {
        return new ScrollRegion(GetContentRect(view), GetTrackRect(view), GetContentHeight(view), view.Scroll);
    }

    /// <summary>
    /// For fo grids the height comes from the same row formula as GetContentRect, but the column
    /// count uses the final viewport width. Zero buttons give max(0, -14) = 0.
    /// </summary>
    private static double GetContentHeight(WidgetView view)
    {
        if (view.Definition.Kind != UiStrings.fo())
            return view.ContentHeight;
        return Math.Max(0d, Math.Ceiling((double)view.Definition.Buttons.Count / GridMetrics.ColumnCount(GetContentRect(view).Width)) * 68d - 14d);
    }

    /// <summary>
    /// Resolves a hit key to its view. Chooser keys return their view only while that chooser is
    /// open, and the widget menu only while it is open and its dock is visible. Any other key is
    /// looked up in widgetViews, and null means no such view.
    /// </summary>
    private WidgetView FindWidgetView(string key)
    {
        if (key == UiStrings.PresetChooser())
            return presetChooser.Open ? presetChooser : null;
        if (key == UiStrings.AddChooser())
            return addChooser.Open ? addChooser : null;
        if (key == UiStrings.WidgetMenu())
            return widgetMenuOpen && menuDockVisible ? widgetMenuView : null;
        return widgetViews.TryGetValue(key, out WidgetView view) ? view : null;
    }

    private static double GetMaxScroll(WidgetView view)
    {
        // Never negative; content that fits the viewport gives a maximum of 0 and so no scrolling.
        return Math.Max(0d, GetContentHeight(view) - GetContentRect(view).Height);
    }

    /// <summary>
    /// Clamps the requested offset into [0, max]. Changes under 0.01 px are dropped so the view is
    /// not marked dirty for nothing. Otherwise the offset is stored and Dirty is set so the view
    /// gets repainted.
    /// </summary>
    private static void SetWidgetScroll(WidgetView view, double scroll)
    {
        double clamped = Math.Clamp(scroll, 0d, GetMaxScroll(view));
        if (Math.Abs(clamped - view.Scroll) < 0.01)
            return;
        view.Scroll = clamped;
        view.Dirty = true;
    }

    /// <summary>
    /// Clears the press state that HandleWidgetPointer records. A hand of -1 and a null key mean no
    /// press is in progress.
    /// </summary>
    private void ResetWidgetScroll()
    {
        widgetScrollKey = null;
        widgetScrollHand = -1;
        widgetScrollButton = null;
        widgetScrollPanning = false;
        widgetScrollThumb = false;
    }

    /// <summary>
    /// Returns true when the widget consumed this hand's input for the frame. The first branch runs
    /// only for the hand that owns an active press. Otherwise a new hit can start a press or scroll
    /// with the stick.
    /// </summary>
    private bool HandleWidgetPointer(int hand, ControllerState state, PointerHit hit, double now)
    {
        if (widgetScrollHand == hand && widgetScrollKey is { } key)
        {
            var matcher = new ButtonMatcher();
            WidgetView view = FindWidgetView(key);
            bool unavailable = view == null || !view.Open || !view.Visible;
            // The chooser kinds stay usable while the widgets workspace is not ready; other
            // widgets count as unavailable.
            if (!unavailable && !WidgetsWorkspaceReady && key != UiStrings.PresetChooser() && key != UiStrings.AddChooser())
                unavailable = true;
            // Abandons the press when the widget went away, a grip or drag began, the paint is
            // stale, or the definition or generation changed since the press. For GT widgets a new
            // clipboard revision also abandons it. Input stays consumed unless the grip is held.
            if (unavailable || state.Grip || dragHand >= 0 || !IsPaintCurrent(view)
                || !ReferenceEquals(widgetScrollDefinition, view.Definition) || widgetScrollGeneration != view.Generation
                || view.Definition.Kind == UiStrings.GT() && widgetScrollClipboardRevision != (widgetClipboard?.Revision ?? -1))
            {
                ReleasePress(true);
                return !state.Grip;
            }

            double y = widgetScrollStartY;
            // While the pointer is still on the same widget, y comes straight from the hit UV.
            if (hit?.Kind == key)
            {
                y = hit.Uv.Y * GetWidgetHeight(view);
            }
            else
            {
                OverlaySurface surface = view.Surface;
                // Off the widget, the pointer ray is tested against the surface plane itself, so
                // panning keeps tracking after the pointer slides off the edge. The surface UV has
                // a centred origin with Y up, so 0.5 - v/height maps it to pixels measured
                // downward. A hit with a non-positive distance leaves y at the start value.
                if (surface != null && MatrixMath.TryHitTest(state.PointerPose, surface.Pose, out var uv, out float distance) && distance > 0f)
                    y = (0.5 - uv.Y / surface.Height) * GetWidgetHeight(view);
            }

            if (state.Trigger)
            {
                // Panning starts only after the click-protection time has passed and the pointer
                // has moved more than 10 px. A quick tap with a little jitter therefore still
                // counts as a click.
                if (!widgetScrollPanning && now - widgetScrollStarted >= Project.ClickProtectionMs && Math.Abs(y - widgetScrollStartY) > 10d)
                    widgetScrollPanning = true;
                if (widgetScrollPanning)
                {
                    if (widgetScrollThumb)
                        SetWidgetScroll(view, view.Painted.Scroll.OffsetForThumb(y, widgetThumbOffset));
                    else
                        SetWidgetScroll(view, widgetScrollStartOffset + widgetScrollStartY - y);
                }
                return true;
            }

            matcher.button = widgetScrollButton;
            // On release, the pressed button's bounds grow by 6 px on each side so a slightly
            // shaky release still counts.
            Rect bounds = matcher.button?.Bounds ?? Rect.Empty;
            if (!bounds.IsEmpty)
                bounds.Inflate(6d, 6d);
            // Activation needs the same definition, generation and (for GT) clipboard revision as
            // at the press. It also needs no panning, a pressed button, a release point on the
            // same widget inside the grown bounds, and the button still present in the view's
            // hits.
            bool release = ReferenceEquals(widgetScrollDefinition, view.Definition) && widgetScrollGeneration == view.Generation
                && (view.Definition.Kind != UiStrings.GT() || widgetScrollClipboardRevision == (widgetClipboard?.Revision ?? -1))
                && !widgetScrollPanning && matcher.button is not null
                && hit?.Kind == key && bounds.Contains(new Point(hit.Uv.X * GetLayoutWidth(view), hit.Uv.Y * GetWidgetHeight(view)))
                && view.Hits.Any(matcher.MatchesButton);
            // The press is released before the button runs, so whatever the activation does starts
            // with the press state already cleared.
            ReleasePress(false);
            if (release)
            {
                PulseHaptic(hand);
                // Passes the release point relative to the button's bounds. Because of the 6 px
                // tolerance these values can fall slightly outside 0 to 1.
                matcher.button.ActivateAt(
                    (float)((hit.Uv.X * GetLayoutWidth(view) - matcher.button.Bounds.X) / matcher.button.Bounds.Width),
                    (float)((hit.Uv.Y * GetWidgetHeight(view) - matcher.button.Bounds.Y) / matcher.button.Bounds.Height));
            }
            return true;
        }

        WidgetView target = hit == null ? null : FindWidgetView(hit.Kind);
        bool blocked = target == null || !target.Open || !target.Visible;
        if (!blocked && !WidgetsWorkspaceReady && hit.Kind != UiStrings.PresetChooser() && hit.Kind != UiStrings.AddChooser())
            blocked = true;
        // Returning false here leaves the input to other handlers when no usable widget is hit, a
        // grip or drag is active, or the pointer is already busy.
        if (blocked || state.Grip || dragHand >= 0 || pointer.Busy)
            return false;
        if (!IsPaintCurrent(target))
            return state.Trigger || Math.Abs(state.Scroll) > 0.3;

        ScrollRegion region = target.Painted.Scroll;
        var scope = new HitScope();
        scope.point = new Point(hit.Uv.X * GetLayoutWidth(target), hit.Uv.Y * GetWidgetHeight(target));
        Rect viewport = region.Viewport;
        // The thumb only counts when there is something to scroll (Max > 0); outside both the
        // viewport and that track the hit is not handled here.
        bool onThumb = region.Track.Contains(scope.point) && region.Max > 0d;
        if (!viewport.Contains(scope.point) && !onThumb)
            return false;

        // A press starts only on the trigger's rising edge and only if this hand can take the
        // pointer. The definition, generation and clipboard revision recorded here are compared
        // every later frame to detect changes.
        if (state.Trigger && !previousTrigger[hand] && pointer.TryAcquire(hand, null))
        {
            widgetScrollKey = hit.Kind;
            widgetScrollHand = hand;
            widgetScrollStartY = scope.point.Y;
            widgetScrollStartOffset = target.Scroll;
            widgetScrollStarted = now;
            widgetScrollPanning = widgetScrollThumb = onThumb;
            widgetScrollDefinition = target.Definition;
            widgetScrollGeneration = target.Generation;
            widgetScrollClipboardRevision = widgetClipboard?.Revision ?? -1;
            // A thumb press starts panning at once and moves the scroll so the thumb sits where it
            // was grabbed, keeping that grab offset for later frames.
            if (onThumb)
            {
                widgetThumbOffset = region.ThumbOffsetAt(scope.point.Y);
                SetWidgetScroll(target, region.OffsetForThumb(scope.point.Y, widgetThumbOffset));
            }
            // May be null when the press is not on a button; the release then activates nothing.
            widgetScrollButton = target.Hits.FirstOrDefault(scope.ContainsPoint);
            return true;
        }

        if (!state.Trigger && Math.Abs(state.Scroll) > 0.3)
        {
            // Stick scrolling is time-based: elapsed seconds since this hand's last frame, capped
            // at 0.04, with 0.016 for the first sample. Full deflection moves 440 px per second,
            // so 1.0 over 16 ms scrolls about 7 px, and a positive stick value lowers the offset.
            double elapsed = widgetStickTime[hand] < 0d ? 0.016 : Math.Clamp((now - widgetStickTime[hand]) / 1000d, 0d, 0.04);
            widgetStickTime[hand] = now;
            SetWidgetScroll(target, target.Scroll - state.Scroll * 440f * elapsed);
            return true;
        }
        // The stick time is refreshed even when idle so the next active frame measures only one
        // frame gap.
        widgetStickTime[hand] = now;
        return false;
    }

    private static readonly Geometry[] ClockSegments = ClockSegmentGeometries();
    private static readonly string[] BuiltinWindowKeys = { UiStrings.SettingsWindow(), UiStrings.KeyboardWindow(), UiStrings.SourceWindow(), UiStrings.WidgetMenu(), UiStrings.Help(), UiStrings.Dialog() };
    private static readonly string[] ComponentNames = { UiStrings.Eq(), UiStrings.aQF(), UiStrings.aQd(), UiStrings.ary(), UiStrings.arZ(), UiStrings.arz(), UiStrings.Es(), UiStrings.aSA() };
    /// <summary>
    /// Holds every value of the ControllerButton enum.
    /// </summary>
    private static readonly ControllerButton[] ControllerButtons = Enum.GetValues<ControllerButton>();

    /// <summary>
    /// Each topic pairs a key and a second string with a map from action keys to help actions; some
    /// topics have an empty map.
    /// </summary>
    private static readonly HelpTopic[] HelpTopics =
    {
        new HelpTopic(UiStrings.aBw(), UiStrings.aSa(), new Dictionary<string, HelpAction>
        {
            [UiStrings.jm()] = new HelpAction(UiStrings.kQ(), UiStrings.aNz()),
            [UiStrings.aKs()] = new HelpAction(UiStrings.Ko(), UiStrings.ane()),
            [UiStrings.abe()] = new HelpAction(UiStrings.Ko(), UiStrings.aSB()),
        }),
        new HelpTopic(UiStrings.Hr(), UiStrings.aSa(), new Dictionary<string, HelpAction>
        {
            [UiStrings.abe()] = new HelpAction(UiStrings.Ko(), UiStrings.aSB()),
        }),
        new HelpTopic(UiStrings.ku(), UiStrings.aSa(), new Dictionary<string, HelpAction>
        {
            [UiStrings.jm()] = new HelpAction(UiStrings.kQ(), UiStrings.aNz()),
            [UiStrings.aKs()] = new HelpAction(UiStrings.Ko(), UiStrings.ane()),
        }),
        new HelpTopic(UiStrings.kV(), UiStrings.aSa(), new Dictionary<string, HelpAction>
        {
            [UiStrings.abe()] = new HelpAction(UiStrings.Ko(), UiStrings.ana()),
        }),
        new HelpTopic(UiStrings.kv(), UiStrings.aSa(), new Dictionary<string, HelpAction>
        {
            [UiStrings.abe()] = new HelpAction(UiStrings.kR(), UiStrings.anc()),
            [UiStrings.aKt()] = new HelpAction(UiStrings.kS(), UiStrings.@and()),
            [UiStrings.aKT()] = new HelpAction(UiStrings.kS(), UiStrings.aSb()),
            [UiStrings.kr()] = new HelpAction(UiStrings.kr(), UiStrings.aSC()),
        }),
        new HelpTopic(UiStrings.kU(), UiStrings.aSa(), new Dictionary<string, HelpAction>()),
        new HelpTopic(UiStrings.kS(), UiStrings.aSc(), new Dictionary<string, HelpAction>
        {
            [UiStrings.aKs()] = new HelpAction(UiStrings.Ko(), UiStrings.aSD()),
            [UiStrings.abe()] = new HelpAction(UiStrings.kS(), UiStrings.aSd()),
            [UiStrings.aKt()] = new HelpAction(UiStrings.kS(), UiStrings.aSE()),
            [UiStrings.aKT()] = new HelpAction(UiStrings.kS(), UiStrings.aSe()),
            [UiStrings.kr()] = new HelpAction(UiStrings.kr(), UiStrings.aSF()),
        }),
        new HelpTopic(UiStrings.kw(), UiStrings.aSc(), new Dictionary<string, HelpAction>
        {
            [UiStrings.abe()] = new HelpAction(UiStrings.Ko(), UiStrings.aSB()),
        }),
        new HelpTopic(UiStrings.kX(), UiStrings.aSc(), new Dictionary<string, HelpAction>()),
        new HelpTopic(UiStrings.WristWindow(), UiStrings.aSc(), new Dictionary<string, HelpAction>
        {
            [UiStrings.abe()] = new HelpAction(UiStrings.Ko(), UiStrings.aSf()),
        }),
        new HelpTopic(UiStrings.KeyboardWindow(), UiStrings.aSc(), new Dictionary<string, HelpAction>
        {
            [UiStrings.abe()] = new HelpAction(UiStrings.Ko(), UiStrings.aSG()),
            [UiStrings.aKU()] = new HelpAction(UiStrings.KeyboardWindow(), UiStrings.aSg()),
        }),
    };

    private static readonly string[] LearningWindowKeys = { UiStrings.Help(), UiStrings.Dialog() };
    private static readonly string[] HostSettingsCategories = { UiStrings.FrameWindow(), UiStrings.KeyboardWindow(), UiStrings.WristWindow(), UiStrings.kX(), UiStrings.si(), UiStrings.sJ(), UiStrings.Cd() };

    /// <summary>
    /// Jagged table of settings pages: eight groups, each page listing its item keys.
    /// SettingsPageNames and SettingsTranslatedNames below also have eight groups and match each
    /// other group for group.
    /// </summary>
    private static readonly SettingsPage[][] SettingsPages =
    {
        new[]
        {
            new SettingsPage(new[] { UiStrings.ca() }),
            new SettingsPage(new[] { UiStrings.aOr() }),
            new SettingsPage(new[] { UiStrings.aON(), UiStrings.aOn(), UiStrings.oa() }),
            new SettingsPage(new[] { UiStrings.aOO() }),
            new SettingsPage(new[] { UiStrings.kq() }),
            new SettingsPage(new[] { UiStrings.jp() }),
            new SettingsPage(new[] { UiStrings.ob() }),
        },
        new[]
        {
            new SettingsPage(new[] { UiStrings.kR(), UiStrings.eT() }),
        },
        new[]
        {
            new SettingsPage(new[] { UiStrings.aOv() }),
            new SettingsPage(new[] { UiStrings.aOx(), UiStrings.aOy(), UiStrings.aOw() }),
            new SettingsPage(new[] { UiStrings.aOz(), UiStrings.kq() }),
        },
        new[]
        {
            new SettingsPage(new[] { UiStrings.aoa(), UiStrings.aOv(), UiStrings.aOO() }),
            new SettingsPage(new[] { UiStrings.aob() }),
        },
        new[]
        {
            new SettingsPage(new[] { UiStrings.ch(), UiStrings.LG(), UiStrings.aOv() }),
            new SettingsPage(new[] { UiStrings.oa() }),
            new SettingsPage(new[] { UiStrings.Help() }),
        },
        new[]
        {
            new SettingsPage(new[] { UiStrings.aoE(), UiStrings.aoe() }),
            new SettingsPage(new[] { UiStrings.wT() }),
            new SettingsPage(new[] { UiStrings.aAy() }),
        },
        new[]
        {
            new SettingsPage(Array.Empty<string>()),
        },
        new[]
        {
            new SettingsPage(new[] { UiStrings.aSH() }),
            new SettingsPage(new[] { UiStrings.aSh() }),
            new SettingsPage(new[] { UiStrings.aSI() }),
            new SettingsPage(new[] { UiStrings.aSi() }),
        },
    };

    private static readonly string[] SettingsPageNames0 = { UiStrings.aSJ(), UiStrings.aOS(), UiStrings.aSj(), UiStrings.aOT(), UiStrings.aOR(), UiStrings.aOs(), UiStrings.aOU() };

    private static readonly string[][] SettingsPageNames =
    {
        SettingsPageNames0,
        new[] { UiStrings.aOu(), UiStrings.aOV() },
        new[] { UiStrings.aSK(), UiStrings.aSk(), UiStrings.aSL() },
        new[] { UiStrings.aoB(), UiStrings.uY() },
        new[] { UiStrings.aSl(), UiStrings.aSM(), UiStrings.aOP() },
        new[] { UiStrings.aSm(), UiStrings.aSN(), UiStrings.aof() },
        new[] { UiStrings.aSn() },
        new[] { UiStrings.aSO(), UiStrings.akr(), UiStrings.akS(), UiStrings.aov() },
    };

    private static readonly string[][] SettingsTranslatedNames =
    {
        new[] { UiStrings.aSJ(), UiStrings.aOS(), UiStrings.aOt(), UiStrings.aOT(), UiStrings.aOR(), UiStrings.aSo(), UiStrings.aOU() },
        new[] { UiStrings.aOu(), UiStrings.aOV() },
        new[] { UiStrings.aOW(), UiStrings.aOY(), UiStrings.aoA() },
        new[] { UiStrings.aoB(), UiStrings.uY() },
        new[] { UiStrings.aod(), UiStrings.aOt(), UiStrings.aOP() },
        new[] { UiStrings.du(), UiStrings.aSN(), UiStrings.aof() },
        new[] { UiStrings.Es() },
        new[] { UiStrings.aSP(), UiStrings.akr(), UiStrings.akS(), UiStrings.aSp() },
    };

    /// <summary>
    /// Placeholder bitmap returned by the rasterize methods while their background render runs.
    /// </summary>
    private static readonly BitmapSource emptySettingsRaster = CreateBlankBitmap();
    private static readonly JsonSerializerOptions settingsContentJson = CreateJsonOptions();
    private static readonly JsonElement ToolbarEmptyArguments = ExtensionJson.Empty;

    /// <summary>
    /// Precomputed at type load from (name, flag) pairs built for four names. ToDictionary throws
    /// if two entries produce the same key, so every generated key must be distinct.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string, bool), JsonElement> ToolbarBooleanArguments =
        new[] { UiStrings.sQ(), UiStrings.sR(), UiStrings.sS(), UiStrings.jT() }
            .SelectMany<string, (string, bool)>(DelegateCache.Instance.BuildBoolChoices)
            .ToDictionary<(string, bool), (string, bool), JsonElement>(DelegateCache.Instance.GetKeyWidth, DelegateCache.Instance.GetTupleItem);

    /// <summary>
    /// Maps six fixed (name, choice) pairs to JSON arguments; as above, duplicate keys would throw
    /// at type load.
    /// </summary>
    private static readonly IReadOnlyDictionary<(string, string), JsonElement> ToolbarChoiceArguments =
        new (string, string)[]
        {
            (UiStrings.so(), UiStrings.No()),
            (UiStrings.so(), UiStrings.Nq()),
            (UiStrings.jT(), UiStrings.Ta()),
            (UiStrings.jT(), UiStrings.Mn()),
            (UiStrings.jT(), UiStrings.nh()),
            (UiStrings.jT(), UiStrings.nI()),
        }.ToDictionary<(string, string), (string, string), JsonElement>(DelegateCache.Instance.GetKeyWidth, DelegateCache.Instance.GetTupleItem);

    /// <summary>
    /// Creates the renderer on first use, starts a drawing render capped at 2048, and keeps the job
    /// in recoveryJob, replacing any earlier one. The placeholder is returned, not the rendered
    /// image.
    /// </summary>
    private BitmapSource RasterizeDrawing(DrawingGroup drawing, int width, int height, int scale)
    {
        recoveryWorker ??= new StaRenderer();
        recoveryJob = recoveryWorker.RenderDrawing(drawing, width, height, scale, 2048);
        return emptySettingsRaster;
    }

    /// <summary>
    /// The row's action is bound to a helper object holding this host and the source; the title is
    /// translated, and the secondary string depends on whether the source is a window.
    /// </summary>
    private HudPainter.MenuItem CreateWindowRow(CaptureSource source)
    {
        var applier = new ItemApplier();
        applier.Host = this;
        applier.item = source;
        return new HudPainter.MenuItem(LocalizationManager.TranslateTitle(applier.item.Name, applier.item.IsWindow), applier.ApplyItem, false,
            applier.item.IsWindow ? UiStrings.aSq() : UiStrings.aSQ(), true, false, null);
    }

    private void ResetViewState()
    {
        // Source counts are reported before the list is scrolled back to row 0.
        ReportSourceCounts();
        ScrollToRow(0);
    }

    private BitmapSource RasterizeSource(LayeredSurface surface)
    {
        // Same pattern as RasterizeDrawing: the scene render for the source window, tagged with
        // its UI version, runs on the lazily created worker and the placeholder comes back.
        sourceRasterWorker ??= new StaRenderer();
        sourceRasterJob = sourceRasterWorker.RenderScene(UiStrings.SourceWindow(), surface, sourceWindow.UiVersion, false);
        return emptySettingsRaster;
    }

    private bool IsRevisionSelected(ConfigurationRevision revision)
    {
        // Selected means both the matching id and that the revision is available.
        return revision.Id == configurationSelected && revision.Available;
    }

    private double GetConfigurationWidth(HudPainter painter, double width)
    {
        // Width is one HandWristToolbarHeight per revision plus 8 and two small gaps, clamped to
        // 100–220.
        return Math.Clamp(configurationRevisions.Length * HandWristToolbarHeight + 8 + 2d * painter.Metrics.SmallGap, 100d, 220d);
    }

    private void DrawConfigurationList(HudPainter painter, Rect bounds)
    {
        // Content height uses one HandWristToolbarHeight per revision plus 8. A scrollbar is
        // reserved when this exceeds the bounds less two small gaps, and the stored scroll is
        // clamped to the visible rows before drawing.
        double contentHeight = configurationRevisions.Length * HandWristToolbarHeight + 8;
        ConfigurationLayout layout = ConfigurationLayout.A(bounds, painter.Metrics, false, contentHeight > bounds.Height - 2d * painter.Metrics.SmallGap);
        configurationScroll = Math.Clamp(configurationScroll, 0d, Math.Max(0d, contentHeight - layout.Rows.Height));
        painter.DrawPanel(bounds);
        if (configurationRevisions.Length == 0)
        {
            // With no revisions, the label is drawn only while configurationRead is null;
            // otherwise the panel stays empty.
            if (configurationRead == null)
                painter.DrawLabel(UiStrings.dX(), bounds.X + 12d, bounds.Y + 16d, OpacityPaddingX, null, 0d, false, true);
        }
        else
        {
            painter.DrawItemList(layout.Rows, configurationRevisions.Select(CreateRevisionRow).ToArray(), configurationScroll, 44d, false, UiStrings.Bx(), false, false);
        }
        painter.DrawMeter(layout.Track, configurationScroll, contentHeight, layout.Rows.Height, false);
        // Stores the region just drawn so later input can hit-test against the same geometry.
        configurationRegion = new ScrollRegion(layout.Rows, layout.Track, contentHeight, configurationScroll);
    }

    /// <summary>
    /// The row shows as selected on an id match even if the revision is unavailable; availability
    /// decides only whether the row is enabled.
    /// </summary>
    private HudPainter.MenuItem CreateRevisionRow(ConfigurationRevision revision)
    {
        var restorer = new RevisionRestorer();
        restorer.owner = this;
        restorer.point = revision;
        return new HudPainter.MenuItem(FormatRevisionLabel(restorer.point), restorer.RestoreRevision, restorer.point.Id == configurationSelected,
            UiStrings.Bx(), restorer.point.Available, false, null);
    }

    /// <summary>
    /// Clears the pending backup-restore flag and zeroes nextUi.
    /// </summary>
    private void ClearRestorePending()
    {
        restoreBackupPending = false;
        nextUi = 0d;
    }

    private void ResetRestoreState()
    {
        restoreBackupPending = false;
        nextUi = 0d;
    }

    private bool IsWorkspaceActive(Workspace workspace)
    {
        return workspace.Id == Project.ActiveWorkspaceId;
    }

    private CaptureEntry<Guid, bool> CreateWindowCaptureState(HubWindow window)
    {
        // A window counts as capturing only when a source with a frame is found and no capture
        // failure is recorded for its source id.
        return new CaptureEntry<Guid, bool>(window.Id, FindSourceWithFrame(window) is not null && !captureFailures.ContainsKey(window.SourceId));
    }

    /// <summary>
    /// The open state comes from the content-window placement when the window has one, else from
    /// the window's own visibility.
    /// </summary>
    private HostTargetDescriptor CreateHostTarget(HubWindow window)
    {
        return new HostTargetDescriptor(
            new HostTarget(UiStrings.LayoutDrag(), WindowTarget.Content(window.Id), Active.Id),
            window.Name,
            Active.ContentWindows.TryGetValue(window.Id, out ContentWindowPlacement placement) ? placement.Open : window.Visible,
            null,
            null);
    }

    /// <summary>
    /// Builds a window's presentation state. The target key is the content-window key for content
    /// windows and the frame key otherwise. A window is presented when visible and, in stage mode,
    /// only if it is a content window or the current stage window. Interactive additionally needs
    /// the id visible, extension content ready, no dashboard, desktop input enabled and a valid
    /// head when input exists.
    /// </summary>
    private HostContentPresentation CreateContentPresentation(HubWindow window)
    {
        bool isContent = Active.ContentWindows.ContainsKey(window.Id);
        string target = isContent ? WindowTarget.Content(window.Id) : UiStrings.FrameWindow();
        string follow = ResolveVisibleTarget(target);
        int followIndex = follow.Length > 0 ? GetFollowTargetIndex(follow) : -1;
        bool presented = IsWindowVisible(window) && (!Active.StageMode || isContent || GetStageWindow()?.Id == window.Id);
        bool interactive = presented && IsWindowIdVisible(window.Id) && ExtensionContentReady && !dashboardVisible
            && Project.DesktopInputEnabled && (input == null || input.HeadValid);
        bool touch = IsWindowTouchMode(window);
        // Indexing is safe here because isContent was checked with ContainsKey.
        bool open = isContent ? Active.ContentWindows[window.Id].Open : window.Visible;

        string reason;
        // Reasons are checked in priority order and the first match wins: closed, followed panel
        // collapsed, not presented, drag or resize in progress, dashboard, input disabled, head
        // invalid, extension not ready. The final !interactive case covers what remains, such as
        // the window id not being visible.
        if (!open)
            reason = UiStrings.bc();
        else if (follow.Length > 0 && (FindHandPanel(follow)?.Collapsed ?? false))
            reason = UiStrings.wC();
        else if (!presented)
            reason = UiStrings.WJ();
        else if (dragHand >= 0 || layoutDragHand >= 0 || windowResize?.Key == target)
            reason = UiStrings.wB();
        else if (dashboardVisible)
            reason = UiStrings.wa();
        else if (!Project.DesktopInputEnabled)
            reason = UiStrings.aSR();
        else if (input != null && !input.HeadValid)
            reason = UiStrings.wA();
        else if (!ExtensionContentReady)
            reason = UiStrings.WZ();
        else if (!interactive)
            reason = UiStrings.Wz();
        else
            reason = UiStrings.Bx();

        // The mode is wc when following a target, else content or frame. The follow slot is null
        // when not following, No for index 0 and Nq for any other index.
        return new HostContentPresentation(
            window.Id,
            followIndex >= 0 ? UiStrings.wc() : isContent ? UiStrings.LayoutDrag() : UiStrings.FrameWindow(),
            followIndex < 0 ? null : followIndex == 0 ? UiStrings.No() : UiStrings.Nq(),
            ResolvePanelDock(target),
            open,
            presented,
            interactive,
            touch ? UiStrings.nI() : UiStrings.nh(),
            reason);
    }
}
