/*
 * Builds the VR settings panel and keeps the overlay's hint, clock and wrist textures current,
 * re-rendering each only when its inputs change. The settings view has two modes: with no
 * extension selected it lists management pages across all packages; otherwise it shows the
 * selected extension's actions, title, error and page content. Hint rasters are produced through a
 * deferred background job, harvested on later calls into a cache of at most eight entries, and
 * uploaded by key. The clock texture is rendered on a worker with at most one job in flight,
 * throttled by frame time, while the wrist and date surfaces repaint only when a key built from
 * their inputs differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private StackPanel2 BuildVrSettingsView(HudPainter painter)
    {
        // The commands object carries state read by the callbacks handed out below (target, page,
        // form, key), so each field must be assigned before the callback that reads it can run.
        var commands = new VrSettingsCommands { Host = this };
        var panel = new StackPanel2();
        // An empty extension id selects the catalog list mode, which returns early; everything
        // after this block is the detail mode.
        if (vrSettingsExtension.Length == 0)
        {
            var layout = new ComponentToolbarLayout { Parent = commands };
            // The reset action appears only when a catalog instance is set.
            if (vrSettingsCatalogInstance.HasValue)
            {
                panel.AddChild(new ActionGrid([new ActionItem(UiStrings.wO(), commands.ResetCatalog, false, true, false, "")], int.MaxValue, false));
            }
            panel.AddChild(new TextBlock2(UiStrings.wo(), OpacityPaddingX, false, true));
            // The list is filled before the CustomElement at the end captures the layout's measure
            // and render delegates.
            layout.items = new List<HudPainter.MenuItem>();
            foreach (var package in extensionSnapshot.Management.Packages)
            {
                var packageMatch = new ExtensionPackageMatcher { Parent = layout, package = package };
                var holder = new ExtensionPackageHolder { Parent = packageMatch };
                // When no live extension matches the package, holder.live stays null and the name
                // and title below fall back to package.Name and entry.Value.
                holder.live = extensionSnapshot.Live.FirstOrDefault(packageMatch.MatchesPackage);
                foreach (var entry in package.ManagementPages.Where(commands.IsUnbound))
                {
                    var entryInvoker = new ManagementPageEntryInvoker { Parent = holder, entry = entry };
                    var extensionName = holder.live?.Package.Text(holder.live.Package.Manifest.NameKey, ExtensionLanguage) ?? package.Name;
                    var contribution = holder.live?.Package.ManagementPages.FirstOrDefault(entryInvoker.MatchesEntryKey);
                    var pageTitle = contribution != null ? holder.live.Package.Text(contribution.TitleKey, ExtensionLanguage) : entry.Value;
                    // Entries are enabled only when extensions exist and the package state equals
                    // one of two values; a disabled entry's subtitle picks between two texts by a
                    // third state value.
                    var available = extensions != null && (package.State == UiStrings.jm() || package.State == UiStrings.gz());
                    layout.items.Add(new HudPainter.MenuItem(
                        extensionName + UiStrings.ib() + pageTitle,
                        entryInvoker.ClearEntry,
                        false,
                        available ? "" : package.State == UiStrings.LT() ? UiStrings.LV() : UiStrings.wP(),
                        available,
                        false,
                        null));
                }
                // Instance pages are listed per catalog instance that belongs to this package,
                // filtered to pages of that instance's type.
                foreach (var instance in extensionSnapshot.Management.Instances.Where(packageMatch.MatchesCatalogInstance))
                {
                    var instanceMatch = new InstanceTypeMatcher { Holder = holder, instance = instance };
                    foreach (var entry in package.InstanceManagementPages.Where(instanceMatch.MatchesPageType))
                    {
                        var pageInvoker = new InstancePageInvoker { Parent = instanceMatch, entry = entry };
                        // Beyond the package-level check, an instance page also needs the live
                        // package to contribute a matching instance type.
                        var available = extensions != null && (package.State == UiStrings.jm() || package.State == UiStrings.gz()) &&
                            holder.live != null && holder.live.Package.InstanceTypes.Any(instanceMatch.MatchesTypeContribution);
                        // Ordinal comparison keeps an instance named exactly like its package from
                        // showing the name twice.
                        var instanceName = string.Equals(instance.Name, package.Name, StringComparison.Ordinal)
                            ? package.Name
                            : package.Name + UiStrings.ib() + instance.Name;
                        layout.items.Add(new HudPainter.MenuItem(
                            instanceName + UiStrings.ib() + entry.Title,
                            pageInvoker.SelectInstancePage,
                            false,
                            available ? "" : package.State == UiStrings.LT() ? UiStrings.LV() : UiStrings.wP(),
                            available,
                            false,
                            null));
                    }
                }
            }
            panel.AddChild(new CustomElement(layout.MeasureHeight, layout.Render));
            return panel;
        }
        // Detail mode always offers the catalog action first; the others depend on what the live
        // extension's manifest contributes.
        var actions = new List<ActionItem> { new ActionItem(UiStrings.wO(), commands.ShowCatalog, false, true, false, "") };
        var live = extensionSnapshot.Live.FirstOrDefault(commands.MatchesExtension);
        if (live != null)
        {
            if (live.Package.Manifest.Contributes.Actions.Any(DelegateCache.Instance.HasInputBinding))
            {
                actions.Add(new ActionItem(UiStrings.wp(), commands.ShowDetail, false, true, false, ""));
            }
            if (live.Package.Manifest.Contributes.WristPages.Length != 0)
            {
                actions.Add(new ActionItem(UiStrings.wQ(), commands.ShowList, false, true, false, ""));
            }
            // A null Toolbars array counts as zero entries.
            if ((live.Package.Manifest.Contributes.Toolbars?.Length ?? 0) > 0)
            {
                actions.Add(new ActionItem(UiStrings.wq(), commands.ShowHome, false, true, false, ""));
            }
        }
        // The grid's last argument is true only when more than the catalog action is present.
        panel.AddChild(new ActionGrid(actions.ToArray(), int.MaxValue, actions.Count > 1));
        var title = vrSettingsSnapshot?.Title ?? LocalizationManager.Lookup(UiStrings.wR());
        // commands.target is set before MatchesInstanceId runs, since that predicate reads it; a
        // matching instance prefixes its name to the title.
        if (vrSettingsInstance is { } target)
        {
            commands.target = target;
            var instance = extensionSnapshot.Management.Instances.FirstOrDefault(commands.MatchesInstanceId);
            if (instance != null)
            {
                title = instance.Name + UiStrings.ib() + title;
            }
        }
        panel.AddChild(new TextBlock2(title, HelpBodySize, true, false));
        // The error text and its action are added before the stopped and page checks, so they
        // still show when nothing else follows.
        if (vrSettingsError.Length > 0)
        {
            panel.AddChild(new TextBlock2(LocalizationManager.Current.Lookup(vrSettingsError), OpacityPaddingX, true, false));
            panel.AddChild(new ActionGrid([new ActionItem(UiStrings.EU(), commands.ShowError, false, true, false, "")], int.MaxValue, false));
        }
        if (vrSettingsStopped)
        {
            return panel;
        }
        commands.page = vrSettingsSnapshot;
        if (commands.page == null)
        {
            return panel;
        }
        // A page surface takes precedence; the form is built only when no surface is produced and
        // the page has a view.
        var pageElement = CreateManagementPageSurface(painter, commands.page);
        if (pageElement != null)
        {
            panel.AddChild(pageElement);
            return panel;
        }
        var view = commands.page.View;
        if (view == null)
        {
            return panel;
        }
        // The form is reused or updated under a fixed key, and commands.form and commands.key must
        // be assigned before BuildNode because its callbacks read them.
        commands.form = GetOrUpdateForm(VrSettingsFormKey, view.Document);
        commands.key = VrSettingsFormKey;
        panel.AddChild(ExtensionUiBuilder.BuildNode(
            painter,
            view.Document.Root,
            DelegateCache.Instance.ResolveUiText,
            DelegateCache.Instance.ApplyJsonOption,
            DelegateCache.Instance.AlwaysTrue,
            commands.form,
            commands.Activate,
            commands.GetTextBuffer,
            commands.ApplyNodeValue,
            commands.BumpRevision,
            settingsContentViewport,
            commands.HasEnabledAction,
            RegisterPageDocument(commands.page)));
        return panel;
    }
    /// <summary>
    /// The ??= assignments create each of the three non-interactive floating surfaces once and keep
    /// existing ones on later calls.
    /// </summary>
    private void EnsureHintSurfaces()
    {
        editModeHint ??= new("OpenVrEditModeHint", FloatingPanelOrder) { Interactive = false };
        barTooltip ??= new("OpenVrWristDragButton", FloatingPanelOrder) { Interactive = false };
        grabFocus ??= new("OpenVrGrabFocus", FloatingPanelOrder) { Interactive = false };
        RenderHint(barTooltip, UiStrings.wT(), CreateBlankRaster, null, false);
    }
    /// <summary>
    /// Returns true only when the layer shows the raster for the current key. It first harvests a
    /// finished background job into the cache, then reuses a published or cached raster, otherwise
    /// records a new paint and hides the layer until the raster arrives.
    /// </summary>
    private bool RenderHint(
        OverlaySurface layer,
        string hintKey,
        Func<BitmapSource> paint,
        BitmapSource icon = null,
        bool hasPainted = false)
    {
        var profile = Stopwatch.GetTimestamp();
        // A completed job is cleared whatever its outcome, which lets the recording step below
        // start another one.
        if (hintRasterJob is { IsCompleted: true } job)
        {
            hintRasterJob = null;
            if (job.IsCompletedSuccessfully)
            {
                // Evicts the oldest keys first, passing each raster to StaRenderer.Execute before
                // removal; with eight cached, one is evicted and the new result makes eight again.
                while (hintRasters.Count >= 8 && hintRasterOrder.TryDequeue(out var expired))
                {
                    StaRenderer.Execute(hintRasters[expired]);
                    hintRasters.Remove(expired);
                }
                hintRasters.Add(hintRasterPending.Value, job.Result);
                hintRasterOrder.Enqueue(hintRasterPending.Value);
            }
            else if (job.IsFaulted)
            {
                log("Settings hint raster worker failed: " + job.Exception?.GetBaseException().Message);
            }
        }
        // Any change in hint key, theme, localization revision, background or icon produces a
        // different key and misses both the published check and the cache.
        var key = new HintKey(hintKey, theme, LocalizationManager.Current.Revision, HintBackground, icon);
        var rasterizer = new HintRasterizer { Host = this, key = key };
        // Requiring Frames > 0 makes a layer that never received a frame upload again even when
        // its published key matches.
        if (hintPublished.TryGetValue(layer, out var published) && published == key && layer.Frames > 0)
        {
            return true;
        }
        if (hintRasters.TryGetValue(key, out var raster))
        {
            layer.UploadPreparedBitmap(raster.Bitmap, raster.Pixels);
            hintPublished[layer] = key;
            ProfileHintRaster(hintKey, profile, "cache");
            return true;
        }
        if (hintRasterJob == null)
        {
            // DeferRaster is restored in finally so an exception inside paint does not leave later
            // painting routed to this key's rasterizer.
            var previousDefer = HudPainter.DeferRaster;
            HudPainter.DeferRaster = rasterizer.Rasterize;
            try
            {
                paint();
            }
            finally
            {
                HudPainter.DeferRaster = previousDefer;
            }
            // Recording happens only while no job is pending, so at most one hint raster job
            // exists at a time.
            ProfileHintRaster(hintKey, profile, "record");
        }
        // A layer that has already painted keeps its previous frame visible while the new raster
        // is pending.
        if (hasPainted && layer.Frames > 0)
        {
            return false;
        }
        // Otherwise any notice animation on the layer is reset and the layer hidden until a later
        // call finds the raster.
        if (noticeAnimations.TryGetValue(layer, out var animation))
        {
            animation.Wanted = false;
            animation.Value = 0;
        }
        layer.SetVisible(false);
        return false;
    }
    private void ProfileHintRaster(string hintKey, long profile, string phase)
    {
        var elapsed = Stopwatch.GetElapsedTime(profile).TotalMilliseconds;
        // Logs only when the step took at least 2 ms and the previous log is at least 1000
        // frame-time units old; only the part of the hint key before the first ':' is printed, so
        // "a:b:c" logs as "a".
        if (elapsed < 2 || FrameTime < nextHintPaintLog)
        {
            return;
        }
        nextHintPaintLog = FrameTime + 1000;
        log(string.Create(CultureInfo.InvariantCulture, $"Settings hint raster: {hintKey.Split(':', 2)[0]}, {phase}, {elapsed:F1} ms"));
    }
    private void DisposeHintRasters()
    {
        hintRasterWorker?.Dispose();
        if (hintRasterJob is { } job)
        {
            // The continuation reads the abandoned job's Exception so a fault is observed instead
            // of surfacing as an unobserved task exception.
            _ = job.ContinueWith(done => _ = done.Exception, TaskScheduler.Default);
        }
        hintRasterJob = null;
        // Every cached raster is passed to StaRenderer.Execute before the collections are cleared,
        // so the next RenderHint starts from an empty cache.
        foreach (var raster in hintRasters.Values)
        {
            StaRenderer.Execute(raster);
        }
        hintRasters.Clear();
        hintRasterOrder.Clear();
        hintPublished.Clear();
    }
    /// <summary>
    /// Captures the clock motion state, its progress at frameTime, the head translation and the
    /// reduced-motion flag as one submission.
    /// </summary>
    private AnimationFrameState BuildClockSubmission(double frameTime, Vector3 translation) =>
        new(clockMotion.Current, clockMotion.Previous, clockMotion.Progress(frameTime), frameTime, translation, ReducedMotion);
    private void UpdateClockTexture(double frameTime)
    {
        // Never blocks: a running job makes the call return, and a finished job is consumed before
        // any new submission.
        if (clockTextureJob is { } job)
        {
            if (!job.IsCompleted) return;
            clockTextureJob = null;
            if (job.IsCompletedSuccessfully)
            {
                // The result is uploaded only if the clock text and reduced-motion flag still
                // match the submission; otherwise it is dropped.
                if (clockTextureSubmitted is { } submitted &&
                    submitted.Current == clockMotion.Current && submitted.Reduced == ReducedMotion)
                {
                    wristTime.UploadBitmap(job.Result);
                }
            }
            else
            {
                _ = job.Exception;
                // After a fault, the reduced key and the next-render time are reset so the next
                // call submits again at once.
                reducedClockKey = "";
                nextClockTexture = 0;
            }
        }
        // Throttled by frame time, except when the wrist time surface has no frame yet.
        if (frameTime < nextClockTexture && wristTime.Frames > 0) return;
        if (!Matrix4x4.Invert(wristTime.Pose, out var inverse)) return;
        // Head position in the wrist surface's local space; rounding to two decimals means 0.1234
        // and 0.1239 both give 0.12 in the key.
        var translation = Vector3.Transform(input.Head.Translation, inverse);
        var key = clockMotion.Current + "|" +
                  Math.Round(translation.X, 2) + "|" +
                  Math.Round(translation.Y, 2) + "|" +
                  Math.Round(translation.Z, 2);
        if (ReducedMotion && reducedClockKey == key)
        {
            // With reduced motion and an unchanged key nothing is submitted and the next check
            // waits at most 15 Hz: at HeadsetHz 90 that is 1000/15 ≈ 66.7 ms.
            nextClockTexture = frameTime + 1000.0 / Math.Min(15, HeadsetHz);
            return;
        }
        // The key is remembered only under reduced motion; in normal mode every due frame submits.
        reducedClockKey = ReducedMotion ? key : "";
        clockTextureWorker ??= new();
        clockTextureSubmitted = BuildClockSubmission(frameTime, translation);
        clockTextureJob = clockTextureWorker.Enqueue(clockTextureSubmitted);
        // The rate is 30 Hz while clock motion is in progress and 15 Hz once it is done, capped by
        // HeadsetHz: at 90 Hz animating the next render is 33.3 ms later, at 10 Hz it is 100 ms.
        nextClockTexture = frameTime + 1000.0 / Math.Min(clockMotion.Progress(frameTime) < 1 ? 30 : 15, HeadsetHz);
    }
    private void DisposeClockTexture()
    {
        clockTextureWorker?.Dispose();
        // Nulling the worker lets UpdateClockTexture and RefreshWristClock recreate it through
        // ??=.
        clockTextureWorker = null;
        if (clockTextureJob is { } job)
        {
            _ = job.ContinueWith(
                done => _ = done.Exception,
                TaskScheduler.Default);
        }
        clockTextureJob = null;
    }
    internal BitmapSource RenderDiagnosticClock(double frameTime, Vector3 translation)
    {
        // An empty clock text means motion was never updated, so it is filled before rendering;
        // the render runs synchronously on its own lazily created painter.
        if (clockMotion.Current.Length == 0) clockMotion.Update(DateTime.Now, frameTime, true, Project.Clock12Hour, ReducedMotion);
        return (diagnosticClockPainter ??= new()).Render(BuildClockSubmission(frameTime, translation));
    }
    /// <summary>
    /// The weight is 0.36 at x = 0, about 0.218 at x = 24 and about 0.049 at x = 48.
    /// </summary>
    private static float GaussianWeight(float x) => 0.36f * MathF.Exp(-x * x / 1152);
    internal static float[] ToSingleArray(byte[] alpha, int width, int height) =>
        Array.ConvertAll(BlurCache.ComputeDistanceField(alpha, width, height), GaussianWeight);
    /// <summary>
    /// The ring and lower matrices are offsets in the pose's frame scaled by scale, with
    /// grabCollider pulled off their z. With row-vector System.Numerics matrices, the text matrix
    /// shifts up by panel/2 − baseHeight, tilts about X, then applies the lower placement;
    /// baseHeight never exceeds the panel width.
    /// </summary>
    private static (Matrix4x4 Ring, Matrix4x4 Lower, Matrix4x4 Texts) ComputeWristPanelMatrices(
        Matrix4x4 pose, float scale, float grabCollider = 0,
        float? panelWidth = null, float? baseVisualHeight = null)
    {
        // At scale 1 the width is 104/320 = 0.325 of WristProjectionPanelWidth.
        var width = WristProjectionPanelWidth * scale * 104f / 320f;
        var panel = panelWidth ?? width;
        var baseHeight = Math.Min(panel, baseVisualHeight ?? width);
        var lower = MatrixMath.Translate(pose, 0, -0.018f * scale, 0.022f * scale + width * MathF.Sin(WristProjectionPanelTilt) - grabCollider);
        return (MatrixMath.Translate(pose, -0.032f * scale, 0.028f * scale, 0.075f * scale - grabCollider),
                MatrixMath.Translate(pose, 0.068f * scale, 0.028f * scale, 0.070f * scale - grabCollider),
                Matrix4x4.CreateTranslation(0, panel / 2 - baseHeight, 0) * Matrix4x4.CreateRotationX(WristProjectionPanelTilt) * lower);
    }
    private void RefreshWristClock()
    {
        var frameTime = FrameTime;
        clockMotion.Update(DateTime.Now, frameTime, true, Project.Clock12Hour, ReducedMotion);
        clockTextureWorker ??= new();
        // Unlike UpdateClockTexture, this waits synchronously on the worker result, using a fixed
        // translation of 0.4 along z.
        wristTime.UploadBitmap(clockTextureWorker.Enqueue(BuildClockSubmission(frameTime, new Vector3(0, 0, 0.4f))).GetAwaiter().GetResult());
        UpdateWristDate(frameTime);
        // One reveal image is uploaded to both ring surfaces.
        var ring = RenderRevealImage(1);
        wristRing.UploadBitmap(ring);
        wristRingLower.UploadBitmap(ring);
        RepaintWrist(frameTime);
    }
    private void UpdateWristDate(double frameTime = 0)
    {
        // A hovered index is looked up only when the hover is on the date window; otherwise it is
        // −1.
        var hoveredIndex = hoverKind == UiStrings.WristDateWindow() ? wristDateHits.FindIndex(GetUserConfiguration) : -1;
        var key = $"{FormatClockText()}|{LocalizationManager.Current.Revision}|{Project.SingleHandMode}|{settingsOpen}|{theme.GetHashCode()}|{hoveredIndex}|{hoverKind == UiStrings.WristDateWindow() && hoverPressed}";
        // Repaint is skipped when the surface has a frame, the key is unchanged and no animation
        // is running.
        if (wristDate.Frames > 0 && wristDatePaintKey == key && !wristDatePaintAnimating) return;
        wristDate.UploadBitmap(RenderWristDateImage());
        wristDatePaintKey = key;
        // While interface motion runs and reduced motion is off, the flag forces a repaint on
        // every call until motion ends.
        wristDatePaintAnimating = !ReducedMotion && frameTime < interfaceMotion.Until;
    }
    internal static float WristSpinAngle(double elapsed, bool reducedMotion)
    {
        if (reducedMotion) return 0;
        // Zero for the first 700 units of elapsed and under reduced motion; elapsed 1700 gives
        // (1700 − 700)/1000 × π/30 ≈ 0.105 radians.
        return (float)(Math.Max(0, elapsed - 700) / 1000 * Math.PI / 30);
    }
    private string FormatClockText()
    {
        var now = DateTime.Now;
        // Date format 1 and 2 pick their own patterns; any other value uses the default.
        var format = Project.ClockDateFormat switch
        {
            1 => UiStrings.wW(),
            2 => UiStrings.ww(),
            _ => UiStrings.wX(),
        };
        var culture = LocalizationManager.Current.Culture;
        // In 12-hour mode a separator and the culture's AM or PM designator are appended, chosen
        // by whether the hour is before 12.
        return now.ToString(format, culture) + (Project.Clock12Hour
            ? DateTime.Now.Hour < 12
                ? UiStrings.fN() + culture.DateTimeFormat.AMDesignator
                : UiStrings.fN() + culture.DateTimeFormat.PMDesignator
            : "");
    }
    private double WristLayoutScale => Math.Clamp(WristSizeValue, 0.3, 1.5);
    /// <summary>
    /// The scale is clamped again to 1–1.5, so any wrist size below 1 gives the base width: 0.5
    /// yields SettingsSwitchDuration × 1.
    /// </summary>
    private int ComputeUiWidth(double scale) => (int)Math.Round(SettingsSwitchDuration * Math.Clamp(scale, 1, 1.5));
    private int WristUiWidth => ComputeUiWidth(WristLayoutScale);
    /// <summary>
    /// Eight extra pixels are added when there is more than one group.
    /// </summary>
    private int WristUiHeight => WristHeight(WristPanelCount) + (WristGroupCount > 1 ? 8 : 0);
    private string WristPanelBackground => ToPanelColor(35);
    private void RepaintWrist(double frameTime)
    {
        if (!FlatWristPresentation && wristDate != null) UpdateWristDate(frameTime);
        // The hash collects every input that affects the wrist image, so a repaint happens only
        // when one of them changes or an animation is running.
        var hash = new HashCode();
        hash.Add(LocalizationManager.Current.Revision);
        hash.Add(FlatWristPresentation);
        hash.Add(WristUiWidth);
        hash.Add(FormatClockText());
        hash.Add(Project.Clock12Hour);
        hash.Add(settingsOpen);
        hash.Add(theme);
        hash.Add(WristPanelBackground);
        hash.Add(WristPageIndex);
        hash.Add(wristSystemState.Revision);
        hash.Add(wristSeekPreview);
        hash.Add(Project.WristMediaEnabled);
        hash.Add(Project.SystemNotificationsEnabled);
        hash.Add(notificationPermissionMessage);
        hash.Add(notificationPermissionPending);
        hash.Add(Project.SingleHandMode);
        hash.Add(WristUiHeight);
        hash.Add(wristBatteryPage);
        hash.Add(wristDetailOpen);
        hash.Add(wristDetailOffset);
        hash.Add(hoverPressed);
        hash.Add(wristBatteries);
        hash.Add(WristPanelCount);
        // Each panel's detail state and each visible page's snapshot revisions are included, so
        // page content updates repaint the wrist.
        foreach (var wristPanel in wristPanels)
        {
            hash.Add(wristPanel.DetailOpen);
            hash.Add(wristPanel.DetailOffset);
        }
        for (var panel = 0; panel < WristPanelCount; panel++)
        {
            var pageId = WristPages[WristPageAt(panel)].Id;
            hash.Add(pageId);
            var live = WristSnapshot(pageId, "time"); var ready = WristSnapshot(pageId, UiStrings.we());
            if (live != null) { hash.Add(live.ActivationId); hash.Add(live.ContextRevision); hash.Add(live.Revision); }
            if (ready != null) { hash.Add(ready.ActivationId); hash.Add(ready.ContextRevision); hash.Add(ready.Revision); }
        }
        hash.Add(hoverKind == "time" ? wristHits.FindIndex(IsHoverInsideWristBounds) : -1);
        // Hover position is quantized to 16 steps per axis and packed as X << 8 | Y: uv (0.5,
        // 0.25) gives 8 << 8 | 4 = 2052.
        hash.Add(hoverKind == "time" ? (int)(hoverUv.X * 16) << 8 | (int)(hoverUv.Y * 16) : -1);
        // All metrics count when the performance view is expanded, otherwise only the configured
        // ones; their readouts are hashed so value changes repaint.
        foreach (var metric in WristPerformanceExpanded ? Enum.GetValues<WristMetric>() : Project.WristMetrics)
        {
            hash.Add(metric);
            hash.Add(MetricReadout(metric));
        }
        if (FlatWristPresentation)
        {
            // In flat mode the image is the clock, so its text joins the key.
            hash.Add(clockMotion.Current);
        }
        var key = hash.ToHashCode();
        if (wristPainted && key == wristPaintKey && !wristPaintAnimating && wrist.Frames > 0) return;
        wrist.UploadBitmap(RenderWrist());
        wristPainted = true;
        wristPaintKey = key;
        // Keeps repainting while interface motion runs, or in flat mode until clock motion
        // completes, unless reduced motion is on.
        wristPaintAnimating = !ReducedMotion && (frameTime < interfaceMotion.Until ||
            (FlatWristPresentation && clockMotion.Progress(frameTime) < 1));
    }
    internal BitmapSource RenderWrist()
    {
        if (FlatWristPresentation) return BuildWristClockImage();
        var width = WristUiWidth;
        var height = WristUiHeight;
        // The pointer is the hover UV scaled to pixel size, present only while hovering the wrist
        // time surface.
        Point? pointer = hoverKind == "time"
            ? new Point(hoverUv.X * WristUiWidth, hoverUv.Y * WristUiHeight)
            : null;
        var canvas = new HudPainter(width, height, false, pointer, hoverPressed, 2,
            null, interfaceMotion, "Time", FrameTime, theme);
        canvas.SoftTextShadow = true;
        BuildHitTargets(canvas);
        // The hit targets built here are the ones RepaintWrist searches for the hovered index.
        wristHits = canvas.Hits;
        return canvas.RenderBitmap();
    }
}
