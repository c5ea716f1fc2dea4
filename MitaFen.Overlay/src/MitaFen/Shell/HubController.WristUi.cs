/*
 * Draws the wrist overlay and keeps its telemetry current. Each panel shows one page: media
 * controls, battery rings, three performance metrics or an extension summary. A panel can open a
 * detail pane below it that scrolls by whole rows. Per-panel detail state is read through the
 * wristPanel index, which RunForPanel switches while a strip is drawn. The hits created then are
 * wrapped so they switch back to that panel when activated. UpdateTelemetry refreshes fps, a
 * background performance sample and OpenVR battery readings on separate deadlines, and
 * MetricReadout and ReadBatteries turn those into display text.
 */
using System.Diagnostics;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Localization;
using Valve.VR;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Sets wristPanel to the given index only while the action runs, and restores the previous
    /// value in finally even if the action throws. wristDetailOpen, wristDetailOffset,
    /// WristDetailsTop and WristDetailHeight all read wristPanel, so they refer to whichever panel
    /// is active here.
    /// </summary>
    private void RunForPanel(int panel, Action action)
    {
        var previous = wristPanel;
        wristPanel = panel;
        try { action(); } finally { wristPanel = previous; }
    }

    /// <summary>
    /// Closes every panel's detail pane and scrolls each back to the top. It then drops the cached
    /// hit list, marks the wrist as unpainted and zeroes the nextUi deadline.
    /// </summary>
    private void ResetPanelState()
    {
        foreach (var panel in wristPanels)
        {
            panel.DetailOpen = false;
            panel.DetailOffset = 0;
        }

        wristHits.Clear();
        wristPainted = false;
        nextUi = 0;
    }

    /// <summary>
    /// Looks only at the pages mapped to the first WristPanelCount panels through WristPageAt, so
    /// it returns false when WristPanelCount is 0.
    /// </summary>
    private bool HasPage(string id)
    {
        for (var index = 0; index < WristPanelCount; index++)
        {
            if (WristPages[WristPageAt(index)].Id == id) return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true only when a panel that is showing the page also has its detail open.
    /// WristPerformanceExpanded relies on this.
    /// </summary>
    private bool IsPageDetailOpen(string id)
    {
        for (var index = 0; index < WristPanelCount; index++)
        {
            if (wristPanels[index].DetailOpen && WristPages[WristPageAt(index)].Id == id)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Draws each panel's strip with that panel active. It then rewraps the hits added during that
    /// pass, so activating one later switches to the same panel before the original delegate runs.
    /// </summary>
    private void BuildHitTargets(HudPainter painter)
    {
        for (var index = 0; index < WristPanelCount; index++)
        {
            // A separate copy per iteration is needed because a C# for-loop variable is shared by
            // all closures. Without it, every wrapper would see index after the loop ended, which
            // is WristPanelCount.
            var selected = index;
            var hitStart = painter.Hits.Count;
            RunForPanel(selected, () => DrawStrip(painter));

            for (var hitIndex = hitStart; hitIndex < painter.Hits.Count; hitIndex++)
            {
                // The wrappers call the original hit's delegates, not the rewritten record's, so
                // they cannot recurse into themselves. A null ActivatePoint is kept as null.
                var hit = painter.Hits[hitIndex];
                var point = hit.ActivatePoint;
                painter.Hits[hitIndex] = hit with
                {
                    Activate = value => RunForPanel(selected, () => hit.Activate(value)),
                    ActivatePoint = point is null ? null : (x, y) => RunForPanel(selected, () => point(x, y)),
                };
            }
        }

        // Shows at most 7 page dots in a window around the current group. Example: with 10 groups
        // and index 8, firstDot = clamp(5, 0, 3) = 3, so groups 3–9 are shown and dot 5 is
        // highlighted.
        if (WristGroupCount > 1)
        {
            var visibleDots = Math.Min(7, WristGroupCount);
            var firstDot = Math.Clamp(
                WristGroupIndex - 3,
                0,
                Math.Max(0, WristGroupCount - visibleDots)
            );
            for (var visibleIndex = 0; visibleIndex < visibleDots; visibleIndex++)
            {
                var groupIndex = visibleIndex + firstDot;
                // Dots are 9 apart and centred on the UI width. With 7 dots, the first sits 27
                // left of centre and the last 27 right.
                painter.DrawDot(
                    WristUiWidth / 2.0 + (visibleIndex - (visibleDots - 1) / 2.0) * 9.0,
                    WristUiHeight - 5,
                    groupIndex == WristGroupIndex
                );
            }
        }
    }


    /// <summary>
    /// Reads and writes the active panel's state, so callers outside a RunForPanel wrapper act on
    /// whatever wristPanel currently holds.
    /// </summary>
    private bool wristDetailOpen
    {
        get => wristPanels[wristPanel].DetailOpen;
        set => wristPanels[wristPanel].DetailOpen = value;
    }

    private int wristDetailOffset
    {
        get => wristPanels[wristPanel].DetailOffset;
        set => wristPanels[wristPanel].DetailOffset = value;
    }

    private double WristDetailsTop => WristDetailOffset(wristPanel);

    /// <summary>
    /// When true, UpdateTelemetry samples every WristMetric and fps rather than only the configured
    /// metrics.
    /// </summary>
    private bool WristPerformanceExpanded => IsPageDetailOpen(UiStrings.PerformancePageId());

    private int WristDetailHeight => WristDetailHeightFor(wristPanel);

    /// <summary>
    /// Does nothing if the state is unchanged, so a repeated request does not reset the scroll. A
    /// real change resets the row offset, drops cached hits and forces a repaint. It also zeroes
    /// the fps and performance deadlines so the wider metric set is sampled at once.
    /// </summary>
    private void SetDetailOpen(bool open)
    {
        if (wristDetailOpen == open) return;
        wristDetailOpen = open;
        wristDetailOffset = 0;
        wristHits.Clear();
        wristPainted = false;
        nextWristPerformance = nextWristFps = nextUi = 0;
    }

    /// <summary>
    /// The offset is counted in rows. Example: an extent of 400, a viewport of 250 and a row height
    /// of 44 give ceil(150/44) = 4, so the offset is clamped to 0–4. WristDetailScroll later clamps
    /// 4×44 = 176 back down to 150.
    /// </summary>
    private void ScrollDetail(int rows)
    {
        var maxOffset = (int)Math.Ceiling(Math.Max(0, WristDetailExtent - WristDetailViewportHeight) / WristDetailRowHeight);
        wristDetailOffset = Math.Clamp(wristDetailOffset + rows, 0, maxOffset);
        nextUi = 0;
    }

    /// <summary>
    /// Content height per page: one row per battery, one row per WristMetric value on the
    /// performance page, a fixed 88 for media, and the active panel's ContentHeight otherwise.
    /// </summary>
    private double WristDetailExtent => WristPages[WristPageIndex].Id switch
    {
        var pageId when pageId == UiStrings.BatteryPageId() => wristBatteries.Length * WristDetailRowHeight,
        var pageId when pageId == UiStrings.PerformancePageId() => Enum.GetValues<WristMetric>().Length * WristDetailRowHeight,
        var pageId when pageId == UiStrings.MediaPageId() => 88,
        _ => wristPanels[wristPanel].ContentHeight,
    };

    /// <summary>
    /// Converts the row offset to pixels and clamps the result to 0 through extent minus viewport,
    /// so a partial last row never scrolls past the end.
    /// </summary>
    private double WristDetailScroll => Math.Clamp((double)(wristDetailOffset * WristDetailRowHeight), 0, Math.Max(0, WristDetailExtent - WristDetailViewportHeight));

    /// <summary>
    /// Draws two 32×32 buttons 36 apart. The first toggles single-hand mode, with the current on or
    /// off state appended to its localized label. The second calls ShowWristPanel and is marked
    /// using settingsOpen.
    /// </summary>
    private void DrawHeaderButtons(HudPainter painter, double x, double y)
    {
        painter.DrawIconButton(
            UiStrings.ModeIcon(),
            new Rect(x, y, 32, 32),
            ToggleSingleHandMode,
            Project.SingleHandMode,
            null,
            LocalizationManager.Lookup(UiStrings.SingleHandModeLabel())
                + UiStrings.LabelSeparator()
                + LocalizationManager.Lookup(Project.SingleHandMode ? UiStrings.StateOn() : UiStrings.StateOff()),
            !Project.SingleHandMode
        );
        painter.DrawIconButton(
            UiStrings.SettingsIcon(),
            new Rect(x + 36, y, 32, 32),
            ShowWristPanel,
            settingsOpen,
            null,
            UiStrings.SettingsLabel(),
            true
        );
    }

    /// <summary>
    /// Draws the current page into a region offset to WristPageBounds, with a 72-high box centred
    /// vertically in the strip. Except for media and self-painted summaries, the box gets a hit
    /// that toggles the detail pane. The region is closed before DrawDetail runs because the detail
    /// pane opens its own region from the panel's origin.
    /// </summary>
    private void DrawStrip(HudPainter painter)
    {
        var bounds = WristPageBounds;
        var current = WristPages[WristPageIndex];
        painter.BeginRegion(bounds.X, bounds.Y);
        var width = bounds.Width;
        var box = new Rect(0, (WristStripHeight - 72) / 2.0, width, 72);
        if (current.Id == UiStrings.MediaPageId())
        {
            DrawMedia(painter, box);
        }
        else
        {
            if (current.Id == UiStrings.BatteryPageId())
            {
                // Shows batteries four at a time, starting at wristBatteryPage×4. Each ring takes
                // an equal share of the width minus a 4 gap.
                var batteries = wristBatteries.Skip(wristBatteryPage * 4).Take(4).ToArray();
                if (batteries.Length == 0)
                    painter.DrawTextInRect(UiStrings.StatusLoading(), box, OpacityPaddingX, global::App.Controls.Palette.Muted, TextAlignment.Left, false, false);
                for (var index = 0; index < batteries.Length; index++)
                    painter.DrawPercentRing(batteries[index], new Rect(index * width / Math.Max(1, batteries.Length), box.Y, width / Math.Max(1, batteries.Length) - 4, 72));
            }
            else if (current.Id == UiStrings.PerformancePageId())
            {
                // Shows the first three configured metrics, with the value in a 44-high cell and
                // the label in a 26-high cell below it. This requires Project.WristMetrics to hold
                // at least three entries.
                for (var index = 0; index < 3; index++)
                {
                    var metric = Project.WristMetrics[index];
                    var value = MetricReadout(metric);
                    var cell = width / 3.0;
                    painter.DrawTextInRect(value.Item1, new Rect(index * cell, box.Y, cell - 4, 44), 30, null, TextAlignment.Center, false, false);
                    painter.DrawTextInRect(MetricLabel(metric), new Rect(index * cell, box.Y + 44, cell - 4, 26), HelpGap, theme.Palette.Text, TextAlignment.Center, false, false);
                }
            }
            else
            {
                // The x value 8 − bounds.X cancels the region offset, so the summary starts 8 from
                // the panel's left edge. A true result means the page painted itself, so no toggle
                // hit is added.
                if (PaintWristSummary(painter, current.Id, new Rect(8 - bounds.X, 0, WristInformationWidth, WristStripHeight)))
                {
                    painter.EndRegion(bounds.X, bounds.Y);
                    if (wristDetailOpen) DrawDetail(painter);
                    return;
                }
                // Extension text is shown only when the page has snapshot content and its
                // extension package is live. At most the first three lines are drawn, 24 high
                // each, with '\r' trimmed from CRLF endings. Otherwise the page title is drawn.
                var temporaryContent = WristSnapshot(current.Id, UiStrings.NotificationDetailsId())?.Document.Root.Content;
                var live = extensionSnapshot.Live.FirstOrDefault(item => item.Package.Manifest.Id == current.Extension);
                if (temporaryContent is not null && live is not null)
                {
                    var lines = live.Package
                        .Text(temporaryContent, ExtensionLanguage)
                        .Split('\n');
                    for (var index = 0; index < Math.Min(3, lines.Length); index++)
                        painter.DrawTextInRect(lines[index].TrimEnd('\r'), new Rect(box.X, box.Y + index * 24, box.Width, 24), OpacityPaddingX, null, TextAlignment.Left, true, false);
                }
                else
                {
                    painter.DrawTextInRect(current.Title, box, HelpBodySize, null, TextAlignment.Left, false, false);
                }
            }
            // Toggles the active panel's detail pane. Through BuildHitTargets it runs with the
            // correct panel selected.
            painter.Hits.Add(new HitRegion(box, value => SetDetailOpen(!wristDetailOpen), false, current.Title, null, false, current.Title, null));
        }
        painter.EndRegion(bounds.X, bounds.Y);
        if (wristDetailOpen) DrawDetail(painter);
    }

    /// <summary>
    /// Draws a full-width frame at WristDetailsTop with a title and a close button, then the page
    /// content in a region 40 lower, clipped to the viewport. Regions are closed in reverse order
    /// of opening, and PushClip is paired with PopDrawing.
    /// </summary>
    private void DrawDetail(HudPainter painter)
    {
        var current = WristPages[WristPageIndex];
        double width = WristInformationWidth;
        var panel = new Rect(0, WristDetailsTop, WristUiWidth, WristDetailHeight);
        painter.DrawRoundedFrame(WristPanelBackground, theme.Palette.StrongBorder, panel);
        painter.BeginRegion(8, WristDetailsTop);
        painter.DrawTextInRect(current.Title, new Rect(8, 4, width - 56, 32), HelpBodySize, null, TextAlignment.Left, false, false);
        painter.DrawIconButton(UiStrings.CloseIcon(), new Rect(width - 36, 4, 32, 32), CloseDetail, false, null, null, true);
        painter.BeginRegion(0, 40);
        var wristDetailBox = new Rect(0, 0, width, WristDetailViewportHeight);
        var hitStart = painter.Hits.Count;
        painter.PushClip(wristDetailBox);
        var scroll = WristDetailScroll;
        if (current.Id == UiStrings.BatteryPageId())
        {
            if (wristBatteries.Length == 0)
                painter.DrawTextInRect(UiStrings.StatusLoading(), new Rect(8, 8, width - 16, 36), HelpGap, global::App.Controls.Palette.Muted, TextAlignment.Left, false, false);
            for (var index = 0; index < wristBatteries.Length; index++)
            {
                var item = wristBatteries[index];
                // Rows are shifted up by the pixel scroll. A row is skipped when it lies entirely
                // above the viewport (bottom at 0 or less) or entirely below it.
                var y = index * WristDetailRowHeight - scroll;
                if (y + 36 <= 0 || y >= wristDetailBox.Height) continue;
                painter.DrawListRow(item, new Rect(8, y, width - 32, 36));
            }
        }
        else if (current.Id == UiStrings.PerformancePageId())
        {
            var metrics = Enum.GetValues<WristMetric>();
            for (var index = 0; index < metrics.Length; index++)
            {
                var metric = metrics[index];
                var value = MetricReadout(metric);
                var row = new Rect(8, index * WristDetailRowHeight - scroll, width - 24, 36);
                if (row.Bottom <= 0 || row.Top >= wristDetailBox.Height) continue;
                painter.DrawIconWithShadow(UiStrings.PerformanceIcon(), new Rect(row.X, row.Y + 9, 18, 18));
                painter.DrawTextInRect(MetricLabel(metric), new Rect(row.X + 28, row.Y, row.Width - 132, row.Height), 15, null, TextAlignment.Left, false, false);
                // Only load-type metrics get a bar. The bar value is null when there is no sample
                // or the sample is older than 15 seconds.
                if (metric is WristMetric.Cpu or WristMetric.Gpu or WristMetric.Memory or WristMetric.VideoMemory)
                {
                    var sample = wristPerformance;
                    var fresh = sample is not null && (DateTime.UtcNow - sample.SampledAt).TotalSeconds <= 15;
                    painter.DrawBar(new Rect(row.X + 104, row.Y + 15, Math.Max(12, row.Width - 206), 6), fresh ? sample!.ValueOf(metric) : null, false);
                }
                painter.DrawTextInRect(value.Item1, new Rect(row.Right - 96, row.Y, 96, row.Height), 21, null, TextAlignment.Right, false, false);
                // This hit does nothing when activated. It carries the metric label and the detail
                // text from MetricReadout.
                painter.Hits.Add(new HitRegion(row, static _ => { }, false, MetricLabel(metric), null, false, value.Item2, null));
            }
        }
        else
        {
            current.Draw(painter);
        }
        painter.PopDrawing();
        // Clips every hit added while the content was drawn to the viewport. Rect.Intersect yields
        // Rect.Empty when there is no overlap, and such hits are then removed so scrolled-off rows
        // cannot be activated.
        for (var index = hitStart; index < painter.Hits.Count; index++)
            painter.Hits[index] = painter.Hits[index] with { Bounds = Rect.Intersect(painter.Hits[index].Bounds, wristDetailBox) };
        painter.Hits.RemoveAll(hit => hit.Bounds.IsEmpty || hit.Bounds.Width <= 0 || hit.Bounds.Height <= 0);
        // Only the battery and performance pages get a scroll bar.
        if (current.Id == UiStrings.BatteryPageId() || current.Id == UiStrings.PerformancePageId())
            painter.DrawSlider(new Rect(width - 11, 0, 10, wristDetailBox.Height), scroll, WristDetailExtent, wristDetailBox.Height, false);
        painter.EndRegion(0, 40);
        painter.EndRegion(8, WristDetailsTop);
    }

    /// <summary>
    /// Has three states. If media is disabled, it shows a button that enables it. If there is no
    /// media session (empty Id), it shows the status message. Otherwise it shows the title and
    /// artist, falling back to the app name, on the left and three controls on the right.
    /// </summary>
    private void DrawMedia(HudPainter painter, Rect box)
    {
        var media = wristSystemState.Media;
        if (!Project.WristMediaEnabled)
        {
            painter.DrawButton(UiStrings.MediaEnableLabel(), box, () => Project.WristMediaEnabled = true, false, true, false, true, OpacityPaddingX, true, false, false, false, null);
            return;
        }
        if (media.Id.Length == 0)
        {
            painter.DrawTextInRect(media.Message, box, OpacityPaddingX, global::App.Controls.Palette.Muted, TextAlignment.Left, false, false);
            return;
        }
        // Example: with a box width of 180, controlWidth = min(108, 93.6) = 93.6, leaving a text
        // width of 180 − 93.6 − 12 = 74.4.
        var controlWidth = Math.Min(108, box.Width * 0.52);
        var textWidth = box.Width - controlWidth - 12;
        painter.DrawTextInRect(media.Title, new Rect(4, 10, textWidth, 28), 17, null, TextAlignment.Left, true, false);
        painter.DrawTextInRect(media.Artist.Length > 0 ? media.Artist : media.App, new Rect(4, 40, textWidth, 26), 15, global::App.Controls.Palette.Muted, TextAlignment.Left, true, false);
        // With several apps, tapping the text area targets the app after the current one, wrapping
        // with modulo. If the current Id is not found, FindIndex returns −1, so the first app is
        // chosen.
        if (media.Apps.Length > 1)
        {
            var next = media.Apps[(Array.FindIndex(media.Apps, app => app.Id == media.Id) + 1) % media.Apps.Length].Id;
            painter.Hits.Add(new HitRegion(new Rect(4, 0, textWidth, box.Height), value => mediaCommand(next), false, UiStrings.MediaAppLabel(), null, false, string.Concat(UiStrings.MediaTargetPrefix(), media.App), null));
        }
        AddMediaControl(painter, box, controlWidth, 0, UiStrings.PreviousIcon(), media.CanPrevious, UiStrings.PreviousLabel(), UiStrings.PreviousHint());
        AddMediaControl(painter, box, controlWidth, 1, media.Playing ? UiStrings.PauseIcon() : UiStrings.PlayIcon(), media.Playing ? media.CanPause : media.CanPlay, media.Playing ? UiStrings.PauseLabel() : UiStrings.PlayLabel(), UiStrings.PlaybackHint());
        AddMediaControl(painter, box, controlWidth, 2, UiStrings.NextIcon(), media.CanNext, UiStrings.NextLabel(), UiStrings.NextHint());

        // Sends a SystemEvent carrying the chosen app's Id.
        void mediaCommand(string app) => WristSystem(new SystemEvent(UiStrings.uZ(), app, 0d));

        // Three equal slots at the right edge of the box, each 2 less wide and 36 high, centred
        // vertically. A disabled button is drawn at 0.25 opacity and its hit is removed.
        void AddMediaControl(HudPainter menu, Rect area, double width, int index, string icon, bool enabled, string label, string command)
        {
            // Example: with width 93.6, slots are 31.2 apart and 29.2 wide. Index 2 starts at
            // area.Right − 31.2.
            var bounds = new Rect(area.Right - width + index * width / 3d, (area.Height - 36d) / 2d, width / 3d - 2d, 36d);
            menu.PushOpacity(enabled ? 1d : 0.25);
            menu.DrawIconButton(icon, bounds, () => WristSystem(new SystemEvent(command, media.Id, 0d)), false, null, label, true);
            menu.PopLayer();
            // This assumes DrawIconButton appends exactly one hit, as the last entry.
            if (!enabled) menu.Hits.RemoveAt(menu.Hits.Count - 1);
        }
    }

    /// <summary>
    /// Deadlines are compared against now and advanced by 1000 for fps and 5000 for performance and
    /// batteries, in now's units. Each step's cost is recorded in the *Ms fields, and the finally
    /// block records the total even on the early return.
    /// </summary>
    private void UpdateTelemetry(double now)
    {
        var totalStart = Stopwatch.GetTimestamp();
        try
        {
            // A finished task is collected first so a new sample can be scheduled in the same
            // call. A faulted or cancelled task clears the sample. Reading Exception marks the
            // fault as observed.
            if (wristSampleTask is { IsCompleted: true })
            {
                if (wristSampleTask.IsCompletedSuccessfully)
                    wristPerformance = wristSampleTask.Result;
                else
                {
                    _ = wristSampleTask.Exception;
                    wristPerformance = null;
                }
                wristSampleTask = null;
            }
            // Fps is sampled only when it is shown: in the expanded performance detail or as one
            // of the configured metrics.
            if (now >= nextWristFps && (WristPerformanceExpanded || Project.WristMetrics.Contains(WristMetric.SteamVrFps)))
            {
                var fpsStart = Stopwatch.GetTimestamp();
                nextWristFps = now + 1000;
                wristFps = wristFpsSampler.Sample(now);
                wristFpsTime = now;
                wristFpsMs = Stopwatch.GetElapsedTime(fpsStart).TotalMilliseconds;
            }
            // Only one sample task runs at a time. The graphics adapter index comes from OpenVR
            // and stays 0 when OpenVR.System is null.
            if (now >= nextWristPerformance && wristSampleTask is null)
            {
                var scheduleStart = Stopwatch.GetTimestamp();
                nextWristPerformance = now + 5000;
                var metrics = WristPerformanceExpanded ? Enum.GetValues<WristMetric>() : [.. Project.WristMetrics];
                var graphicsAdapter = 0;
                OpenVR.System?.GetDXGIOutputInfo(ref graphicsAdapter);
                wristSampleTask = Task.Run(() => wristSampler.Sample(metrics, graphicsAdapter));
                wristScheduleMs = Stopwatch.GetElapsedTime(scheduleStart).TotalMilliseconds;
            }
            // Battery reads have their own deadline, so returning here skips only the battery
            // refresh.
            if (now < nextWristBattery) return;
            nextWristBattery = now + 5000;
            var batteryStart = Stopwatch.GetTimestamp();
            wristBatteries = ReadBatteries();
            wristBatteryMs = Stopwatch.GetElapsedTime(batteryStart).TotalMilliseconds;
            // Keeps the battery page valid after the count changes. Example: 9 batteries allow
            // pages 0–2, and 0 batteries allow only page 0.
            wristBatteryPage = Math.Clamp(wristBatteryPage, 0, Math.Max(0, (wristBatteries.Length - 1) / 4));
        }
        finally
        {
            wristTelemetryMs = Stopwatch.GetElapsedTime(totalStart).TotalMilliseconds;
        }
    }

    /// <summary>
    /// The field is cleared first so UpdateTelemetry no longer collects the task. With no sample in
    /// flight, the sampler is disposed on a pool thread. Otherwise the task is handed to AwaitTask
    /// as a continuation.
    /// </summary>
    private void ReleaseSampling()
    {
        wristSystem?.Dispose();
        wristSystem = null;
        var sample = wristSampleTask;
        wristSampleTask = null;
        if (sample is null)
        {
            Task.Run(wristSampler.Dispose);
            return;
        }
        sample.ContinueWith(AwaitTask, TaskScheduler.Default);
    }

    /// <summary>
    /// Sorts HMD first, then Controller and Watchman, then everything else. Trackers are ordered by
    /// the number after the last "Tracker" in their Id, with unparsable numbers last, and ties are
    /// broken by ordinal Id. Trackers and controllers are then renamed in that order. Example:
    /// "X-Tracker10" and "X-Tracker2" become "Tracker 1" (from 2) and "Tracker 2" (from 10).
    /// </summary>
    internal static BatteryReading[] JoinEntryLabels(IEnumerable<BatteryReading> readings)
    {
        var sorted = readings
            .OrderBy(battery => battery.Kind == "HMD" ? 0 : battery.Kind is "Controller" or "Watchman" ? 1 : 2)
            .ThenBy(
                battery => battery.Kind == "Tracker"
                    ? int.TryParse(
                        battery.Id.AsSpan(battery.Id.LastIndexOf("Tracker", StringComparison.Ordinal) + 7),
                        out var number
                    )
                        ? number
                        : int.MaxValue
                    : int.MaxValue
            )
            .ThenBy(battery => battery.Id, StringComparer.Ordinal)
            .ToArray();
        var tracker = 0;
        var other = 0;
        // The counters advance as ToArray enumerates, so numbering follows the sorted order. Other
        // kinds keep their Id.
        return sorted.Select(battery => battery.Kind == "Tracker" ? battery with{Id=$"Tracker {++tracker}"} : battery.Kind=="Controller"?battery with{Id=$"Controller {++other}"}:battery).ToArray();
    }

    /// <summary>
    /// Scans device indices 0–63 and skips disconnected devices, invalid devices and tracking
    /// references. Returns an empty array when OpenVR.System is null.
    /// </summary>
    private static BatteryReading[] ReadBatteries()
    {
        var batteries = new List<BatteryReading>();
        var system = OpenVR.System;
        if (system is null) return batteries.ToArray();
        for (uint device = 0; device < 64; device++)
        {
            if (!system.IsTrackedDeviceConnected(device)) continue;
            var type = system.GetTrackedDeviceClass(device);
            if (type is ETrackedDeviceClass.Invalid or ETrackedDeviceClass.TrackingReference) continue;
            var error = ETrackedPropertyError.TrackedProp_Success;
            var level = system.GetFloatTrackedDeviceProperty(device, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, ref error);
            // A valid level is a finite fraction from 0 to 1. Example: 0.876 rounds to 88. A
            // failed read or a level out of range gives null.
            int? percentage = error == ETrackedPropertyError.TrackedProp_Success && float.IsFinite(level) && level is >= 0 and <= 1
                ? (int)Math.Round(level * 100f)
                : null;
            // A missing percentage is reported as unavailable by default. It becomes "not
            // reporting" only when the device answers that it provides no battery status.
            string? statusText = percentage is null ? UiStrings.BatteryUnavailable() : null;
            var providesError = ETrackedPropertyError.TrackedProp_Success;
            var providesBattery = system.GetBoolTrackedDeviceProperty(device, ETrackedDeviceProperty.Prop_DeviceProvidesBatteryStatus_Bool, ref providesError);
            if (percentage is null && providesError == ETrackedPropertyError.TrackedProp_Success && !providesBattery)
                statusText = UiStrings.BatteryNotReporting();

            // Falls back to the label prefix plus the device index when the serial number is empty
            // or cannot be read. The error is reset before each read because the same ref variable
            // is reused.
            var name = new System.Text.StringBuilder(256);
            error = ETrackedPropertyError.TrackedProp_Success;
            system.GetStringTrackedDeviceProperty(device, ETrackedDeviceProperty.Prop_SerialNumber_String, name, 256, ref error);
            var label = error == ETrackedPropertyError.TrackedProp_Success && name.Length > 0
                ? name.ToString()
                : string.Concat(UiStrings.DeviceLabelPrefix(), device.ToString());
            error = ETrackedPropertyError.TrackedProp_Success;
            // Counts as charging only when the property read succeeded.
            var charging = system.GetBoolTrackedDeviceProperty(device, ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool, ref error) && error == ETrackedPropertyError.TrackedProp_Success;
            string kind = type == ETrackedDeviceClass.GenericTracker ? UiStrings.TrackerKind()
                : type == ETrackedDeviceClass.Controller ? UiStrings.ControllerKind()
                : type == ETrackedDeviceClass.HMD ? UiStrings.HeadsetKind()
                : UiStrings.UnknownDevice();
            var role = type == ETrackedDeviceClass.Controller
                ? system.GetControllerRoleForTrackedDeviceIndex(device) switch
                {
                    ETrackedControllerRole.LeftHand => UiStrings.LeftHandRole(),
                    ETrackedControllerRole.RightHand => UiStrings.RightHandRole(),
                    _ => UiStrings.UnassignedRole(),
                }
                : type == ETrackedDeviceClass.HMD ? UiStrings.HeadsetRole()
                : UiStrings.OtherRole();
            batteries.Add(new BatteryReading(label, role, kind, percentage, charging, statusText));
        }
        return JoinEntryLabels(batteries);
    }

    private static string MetricLabel(WristMetric metric) => metric switch
    {
        WristMetric.Cpu => UiStrings.CpuLabel(),
        WristMetric.Gpu => UiStrings.GpuLabel(),
        WristMetric.Memory => UiStrings.MemoryLabel(),
        WristMetric.VideoMemory => UiStrings.GpuMemoryLabel(),
        WristMetric.SteamVrFps => UiStrings.FpsLabel(),
        WristMetric.CpuFrameTime => UiStrings.CpuFrameTimeLabel(),
        WristMetric.GpuFrameTime => UiStrings.GpuFrameTimeLabel(),
        _ => UiStrings.UnknownMetric(),
    };

    private static string MetricTitle(WristMetric metric)
    {
        // Fps uses its own localized title, and every other metric uses its label.
        return metric != WristMetric.SteamVrFps ? MetricLabel(metric) : LocalizationManager.Lookup(UiStrings.FpsTitle());
    }

    /// <summary>
    /// Copies the array so the Project setter receives a new instance. If the metric already sits
    /// in another slot, the two slots swap, which keeps entries unique. Example: assigning Memory
    /// to slot 0 of [Cpu, Gpu, Memory] gives [Memory, Gpu, Cpu]. Zeroing the deadlines triggers a
    /// fresh sample at once.
    /// </summary>
    private void AssignMetric(int slot, WristMetric metric)
    {
        var metrics = new WristMetric[Project.WristMetrics.Length];
        Array.Copy(Project.WristMetrics, metrics, metrics.Length);
        var index = Array.IndexOf(metrics, metric);
        if (index >= 0) metrics[index] = metrics[slot];
        metrics[slot] = metric;
        Project.WristMetrics = metrics;
        nextWristPerformance = nextWristFps = nextUi = 0;
    }

    /// <summary>
    /// Returns the shown value and the detail text. Performance values count only if the sample is
    /// at most 15 seconds old. Fps counts only if it was stored within 2500 of FrameTime.
    /// </summary>
    private (string, string) MetricReadout(WristMetric metric)
    {
        var available = wristPerformance is { } sample && (DateTime.UtcNow - sample.SampledAt).TotalSeconds <= 15;
        double? value = metric != WristMetric.SteamVrFps
            ? available ? wristPerformance!.ValueOf(metric) : null
            : FrameTime - wristFpsTime <= 2500 ? wristFps : null;
        var text = metric == WristMetric.SteamVrFps ? UiStrings.FpsDetail()
            : metric is WristMetric.CpuFrameTime or WristMetric.GpuFrameTime ? UiStrings.FrameTimeDetail() : UiStrings.LoadDetail();
        // When there is no value, the detail text explains why. For fps it says fps is
        // unavailable. For a stale or missing sample it says loading. Otherwise it gives the
        // sample's own reason for that metric.
        if (value is null) text += metric == WristMetric.SteamVrFps ? UiStrings.FpsUnavailable() : !available ? UiStrings.SampleLoading() : wristPerformance!.UnavailableReason(metric);
        if ((metric is WristMetric.Gpu or WristMetric.VideoMemory or WristMetric.GpuFrameTime) && wristPerformance is { GpuName.Length: > 0 } gpuSample)
            text = text + UiStrings.GpuNameSeparator() + gpuSample.GpuName;
        // For fps, "limited" means wristFpsTime is still negative infinity, which UpdateTelemetry
        // replaces with now on each sample. For the other metrics it means the sample is stale or
        // missing. Limited missing values read as unavailable, and others read as loading.
        var limited = metric == WristMetric.SteamVrFps ? double.IsNegativeInfinity(wristFpsTime) : !available;
        string readout;
        if (value is not { } number)
            readout = limited ? UiStrings.ValueUnavailable() : LocalizationManager.Lookup(UiStrings.ValueLoading());
        else if (metric == WristMetric.SteamVrFps)
            readout = number.ToString(UiStrings.NumberFormat());
        else if (metric is WristMetric.CpuFrameTime or WristMetric.GpuFrameTime)
            readout = number.ToString(UiStrings.NumberFormat()) + UiStrings.MillisecondSuffix();
        else
            readout = number.ToString(UiStrings.NumberFormat()) + UiStrings.PercentSuffix();
        return (readout, text);
    }
}
