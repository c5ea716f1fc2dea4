/*
 * Runs a scripted, self-checking scenario against a fresh HubController and returns 0 when no
 * recorded check is a failure, or 1 otherwise. It builds a widget definition with two buttons and
 * registers its view under a key. It then drives toolbar rendering, label activation, opacity
 * targeting, font scaling, a JSON round trip of the project, gesture targeting, idle auto-hide,
 * and expanded toolbar layouts for several item counts and edges. After each step it records an
 * outcome through AppendCheck and saves PNG snapshots into the given directory. Every step mutates
 * the same view and runtime, so order matters: later checks rely on the pinned, auto-hide and
 * opacity state set by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using Core = MitaFen.Core;
using Strings = global::Localization.UiStrings;
using static System.Numerics.Vector3;
namespace MitaFen.Shell;
internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// When a headset is requested, the precondition checks below throw straight to the caller.
    /// They run before the directory and runtime exist, so these exceptions are never turned into
    /// recorded check failures.
    /// </summary>
    internal static int RunWidgetScenario(string directory, bool useHeadset, bool requireEnvironment = true)
    {
        TestContext context = new TestContext();
        context.directory = directory;
        // With the environment required, a missing, empty or whitespace-only variable stops the
        // run.
        if (useHeadset && requireEnvironment && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Strings.pn())))
        {
            throw new InvalidOperationException(Strings.aiO());
        }
        // Without the environment requirement, at least one process with that name must be running
        // instead.
        if (useHeadset && !requireEnvironment && Process.GetProcessesByName(Strings.CU()).Length == 0)
        {
            throw new InvalidOperationException(Strings.aio());
        }
        // CreateDirectory succeeds if the directory already exists and creates any missing parent
        // directories.
        Directory.CreateDirectory(context.directory);
        context.checks = new List<string>();
        // The runtime gets callbacks that discard their text and count arguments, so the checks
        // read runtime state directly. The outer finally disposes it.
        context.runtime = new HubController(new Action<string>(DelegateCache.Instance.IgnoreTextR), false, null, new Action<uint>(DelegateCache.Instance.IgnoreCountP), null, null, null, false);
        int result;
        try
        {
            // Reduced motion is set on both the project and the live interface motion state before
            // anything is rendered.
            context.runtime.Project.ReduceMotion = true;
            context.runtime.interfaceMotion.Reduced = true;
            // The definition has exactly two buttons, and the non-headset branch at the end
            // asserts the count is still two after every toolbar interaction.
            Core.WidgetDefinition definition = new Core.WidgetDefinition
            {
                Name = Strings.aiP(),
                Kind = Strings.fo(),
                Buttons = new List<Core.WidgetButton>
                {
                    new Core.WidgetButton { Label = Strings.fP(), Chord = Strings.fp() },
                    new Core.WidgetButton { Label = Strings.Gl(), Chord = Strings.GM() }
                }
            };
            // The same key indexes widgetViews and toolbarPlacements, and it is passed to every
            // render and update call below.
            context.key = Strings.wD() + definition.Id.ToString();
            context.view = new WidgetView { Definition = definition, Open = true, Visible = true, LayoutWidth = WidgetWidth, LayoutHeight = 280, Pose = Matrix4x4.CreateTranslation(0f, -100f, -2f) };
            context.runtime.widgetViews[context.key] = context.view;
            // Any exception from here on becomes a failed check, so the run still yields 1 and the
            // runtime is still disposed.
            try
            {
                // The factory counts how many of its bindings are invoked, and the item-count loop
                // resets the counter between activations.
                BindingFactory factory = new BindingFactory();
                context.RunGesture();
                // Rendering with no extra items fills view.Toolbar.Hits, which the following
                // checks read.
                context.SavePng(context.runtime.RenderToolbar(context.key, (PanelState)context.view, Array.Empty<ToolbarItem>()), Strings.aip());
                // The default toolbar must contain exactly four hits, in this order.
                context.AppendCheck(context.view.Toolbar.Hits.Select(DelegateCache.Instance.GetLabel).SequenceEqual(new[] { Strings.yG(), Strings.KeyboardWindow(), Strings.aiQ(), Strings.aiq() }), Strings.aiR());
                // The linked form of the key must resolve to this same view object and must not be
                // treated as a docked panel key.
                context.AppendCheck(ReferenceEquals(context.runtime.FindWidgetByKey(MapToLinkedKey(context.key)), context.view) && !context.runtime.IsDockedPanelKey(MapToLinkedKey(context.key)), Strings.air());

                (int, int) size = context.runtime.ViewToolbarSize((PanelState)context.view, Array.Empty<ToolbarItem>());
                // The toolbar's pose comes from its height, so the point at local Y = height /
                // 1600 marks its top edge. For example, a height of 80 gives Y = 0.05.
                Matrix4x4 toolbarPose = context.runtime.ComputePanelPose(context.key, (PanelState)context.view, size.Item2);
                // Inverting the widget pose lets the top edge be measured in the widget's own
                // frame, so the widget's absolute position does not affect the check.
                Matrix4x4.Invert(context.view.Pose, out Matrix4x4 inverseView);
                Vector3 toolbarTop = Vector3.Transform(Vector3.Transform(new Vector3(0f, size.Item2 / 1600f, 0f), toolbarPose), inverseView);
                // In widget space the top edge must sit at Y = -(0.1625 + 0.01) = -0.1725 and Z =
                // 0.003, each within 1e-5.
                context.AppendCheck(Math.Abs(toolbarTop.Y + 0.1625f + 0.01f) < 1e-05 && Math.Abs(toolbarTop.Z - 0.003f) < 1e-05, Strings.aiS());

                List<HitRegion> hits = context.view.Toolbar.Hits;
                // Zip pairs each hit with its successor, so four hits give three gaps. Exactly one
                // distinct gap value means even spacing. With fewer than two hits there are no
                // gaps and the check fails.
                context.AppendCheck(hits.Zip(hits.Skip(1), DelegateCache.Instance.GapBetween).Distinct().Count() == 1, Strings.ais());
                // Each toolbar activation must update both the live view and the persisted
                // placement for the definition's Id.
                context.ActivateToolbarLabel(Strings.acT());
                context.AppendCheck(context.view.Pinned && context.runtime.Project.WidgetPlacements[definition.Id].Pinned, Strings.aiT());
                context.ActivateToolbarLabel(Strings.ait());
                context.AppendCheck(context.view.AutoHide && context.runtime.Project.WidgetPlacements[definition.Id].AutoHide, Strings.aiU());
                context.ActivateToolbarLabel(Strings.aiu());
                // The 0.63 opacity set here is the value the later persistence and duplication
                // checks expect.
                context.runtime.SetTargetOpacity(context.key, 0.63);
                context.SavePng(context.runtime.RenderOpacityImage(), Strings.aiV());

                // For each font scale the label is measured at 12 * scale, for example 15 at 1.25.
                // Its width including trailing spaces must stay within 152, and every opacity hit
                // must fit the header area.
                foreach (double scale in new[] { 0.8, 1d, 1.25 })
                {
                    context.runtime.Project.InterfaceFontScale = scale;
                    context.SavePng(context.runtime.RenderOpacityImage(), Strings.aiv() + ((int)(scale * 100d)).ToString());
                    FormattedText label = new FormattedText(LocalizationManager.Current.Lookup(Strings.aiu()) + Strings.aiW(), LocalizationManager.Current.Culture, FlowDirection.LeftToRight, new Typeface(LocalizationManager.Current.FontFamily), 12d * scale, Brushes.White, 1d);
                    context.AppendCheck(label.WidthIncludingTrailingWhitespace <= 152d && context.runtime.opacityHits.All(DelegateCache.Instance.FitsHeaderArea), Strings.aiw() + scale.ToString());
                }
                // The default scale is restored so the later renders and composite use it.
                context.runtime.Project.InterfaceFontScale = 1d;
                // Widget opacity must stay separate from the active workspace, which remains at 1.
                context.AppendCheck(context.view.Opacity == 0.63 && context.runtime.Project.WidgetPlacements[definition.Id].Opacity == 0.63 && context.runtime.Active.Opacity == 1d, Strings.aiX());

                // Retargeting to the frame window must change only Active's opacity, to 0.72, and
                // leave the widget at 0.63.
                context.runtime.ToggleOpacityTarget(Strings.FrameWindow());
                context.runtime.SetTargetOpacity(Strings.FrameWindow(), 0.72);
                context.SavePng(context.runtime.RenderOpacityImage(), Strings.aix());
                context.AppendCheck(context.runtime.Active.Opacity == 0.72 && context.view.Opacity == 0.63, Strings.aiY());
                // This render fills workspaceActionHits before Single searches it. Single throws
                // when no hit or more than one hit matches, and the catch records that as a
                // failure.
                context.runtime.RenderWorkspaceActions();
                context.runtime.workspaceActionHits.Single(DelegateCache.Instance.HasAiuLabelC).Activate(0f);
                context.SavePng(context.runtime.RenderWorkspaceActions(), Strings.aiy());
                context.AppendCheck(context.runtime.workspaceActionHits.Any(DelegateCache.Instance.HasAiuLabelD), Strings.aiZ());
                context.runtime.ClearOpacityTarget(null);

                // Remember is called before serializing, so the round trip below reads what it
                // stored for the active workspace.
                Core.WorkspaceWidgets.Remember(context.runtime.Project, context.runtime.Active);
                // Serializing and deserializing with System.Text.Json checks that pinned,
                // auto-hide and opacity survive persistence.
                Core.HubProject roundTrip = JsonSerializer.Deserialize<Core.HubProject>(JsonSerializer.Serialize(context.runtime.Project));
                Core.WidgetPlacement saved = roundTrip.Workspaces.Single(context.IsActiveWorkspace).Widgets.Placements[definition.Id];
                context.AppendCheck(saved.Pinned && saved.AutoHide && saved.Opacity == 0.63 && saved.Valid(), Strings.aiz());
                // A duplicated workspace must carry an identical placement, including its pose,
                // and keep the 0.72 workspace opacity set earlier.
                Core.Workspace duplicate = Core.WorkspacePresets.Duplicate(roundTrip, roundTrip.Workspaces.Single(context.IsActiveWorkspaceAlt));
                Core.WidgetPlacement copied = duplicate.Widgets.Placements[definition.Id];
                context.AppendCheck(copied.Pinned == saved.Pinned && copied.AutoHide == saved.AutoHide && copied.Opacity == saved.Opacity && ToMatrix(copied.Pose) == ToMatrix(saved.Pose) && duplicate.Opacity == 0.72, Strings.aJA());
                // The JSON is built by wrapping a serialized pose between two string fragments.
                // The resulting placement must come out unpinned, not auto-hidden, at opacity 1,
                // and valid.
                Core.WidgetPlacement legacy = JsonSerializer.Deserialize<Core.WidgetPlacement>(Strings.aJa() + JsonSerializer.Serialize(ToPlacementPose(context.view.Pose)) + Strings.aJB());
                context.AppendCheck(!legacy.Pinned && !legacy.AutoHide && legacy.Opacity == 1d && legacy.Valid(), Strings.aJb());

                // With the gesture hidden and auto-hide off, a pinned widget must be targeted
                // while the widget workspace is inactive. Unpinning must drop targeting but keep
                // the widget open.
                context.runtime.gesture.Hide();
                context.view.AutoHide = false;
                context.AppendCheck(context.runtime.IsWidgetTargeted(context.view) && !context.runtime.WidgetWorkspaceActive, Strings.aJC());
                context.view.Pinned = false;
                context.AppendCheck(!context.runtime.IsWidgetTargeted(context.view) && context.view.Open, Strings.aJc());
                context.view.Pinned = true;
                // A head-follow double grab must stop the widget being targeted. The preview is
                // then committed and the projection completed before the idle checks.
                context.runtime.gesture.DoubleGrab(Core.FollowTarget.Head);
                context.AppendCheck(!context.runtime.IsWidgetTargeted(context.view), Strings.aJD());
                context.runtime.gesture.CommitPreview();
                context.runtime.projection.Complete();

                context.view.AutoHide = true;
                context.view.Idle.Reset();
                // With a one-second hide preset, updates at 0 and 1200 must hide the idle widget
                // without closing it.
                context.runtime.PresetHideSeconds = 1;
                context.runtime.UpdateWidgetView(context.key, context.view, 0d);
                context.runtime.UpdateWidgetView(context.key, context.view, 1200d);
                context.AppendCheck(context.view.Idle.Hidden && context.view.Open, Strings.aJd());
                // Hand 0 becomes a valid controller one unit along the widget's local Z. The next
                // update must reveal the widget, and no entry in waitForRelease may still be
                // waiting.
                context.runtime.hands[0] = new ControllerState(1u, true, MatrixMath.Translate(context.view.Pose, 0f, 0f, 1f), false, false, 0f, true, false, 0f, false, false, null, true, null, null, false, false, false);
                context.runtime.UpdateWidgetView(context.key, context.view, 1300d);
                context.AppendCheck(!context.view.Idle.Hidden && context.runtime.waitForRelease.All(DelegateCache.Instance.IsNotWaiting), Strings.aJE());
                // The hand is invalidated again so later renders are not affected by it.
                context.runtime.hands[0] = context.runtime.hands[0] with { Valid = false };
                context.view.AutoHide = false;
                factory.invoked = 0;

                // Each item count goes through collapse, expand, four edge placements and collapse
                // again. A count of 5 also produces the saved snapshots.
                foreach (int count in new[] { 1, 4, 5, 9 })
                {
                    CountHolder counter = new CountHolder();
                    counter.count = count;
                    ExpandedBoundsCheck expanded = new ExpandedBoundsCheck();
                    // Range(1, count) makes the factory create exactly count toolbar items.
                    ToolbarItem[] items = Enumerable.Range(1, counter.count).Select(factory.CreateBinding).ToArray();
                    context.view.Toolbar.Expanded = false;
                    context.runtime.RenderToolbar(context.key, (PanelState)context.view, items);
                    int collapsedCount = context.view.Toolbar.Hits.Count;
                    // The collapsed toolbar must show no overflow hit. Activating the hit matching
                    // HasLELabel then expands it for the next render.
                    context.AppendCheck(!context.view.Toolbar.Hits.Any(DelegateCache.Instance.IsOverflowHit), Strings.aJe() + counter.count.ToString() + Strings.aJF());
                    context.view.Toolbar.Hits.Single(DelegateCache.Instance.HasLELabel).Activate(0f);

                    BitmapSource expandedImage = context.runtime.RenderToolbar(context.key, (PanelState)context.view, items);
                    expanded.expandedSize = context.runtime.ViewToolbarSize((PanelState)context.view, items);
                    List<HitRegion> expandedHits = context.view.Toolbar.Hits;
                    // After expanding, the hit count must be the collapsed count plus the items,
                    // for example 4 + 9 = 13. The height must equal HandWristToolbarHeight, and
                    // every hit must share one height.
                    context.AppendCheck(expandedHits.Count == collapsedCount + counter.count && expanded.expandedSize.Item2 == HandWristToolbarHeight && expandedHits.Select(DelegateCache.Instance.HitHeight).Distinct().Count() == 1, Strings.aJf() + counter.count.ToString() + Strings.aJF());
                    // If the gaps differ, Distinct().Single() throws rather than returning false,
                    // and the catch records the failure and ends the run.
                    bool evenlySpaced = expandedHits.All(expanded.FitsExpandedSize)
                        && expandedHits.Zip(expandedHits.Skip(1), DelegateCache.Instance.GapBetween).Distinct().Single() > 0d
                        && expandedHits.Last().Label == Strings.aiq();
                    context.AppendCheck(evenlySpaced, Strings.aJG() + counter.count.ToString() + Strings.aJF());

                    // The prior placement is saved so the finally can restore it after the edge
                    // overrides.
                    ToolbarPlacement previousPlacement = context.runtime.toolbarPlacements.GetValueOrDefault(context.key);
                    try
                    {
                        // Edges 2 and 3 are laid out vertically, so their checks compare widths
                        // and the toolbar width. Edges 0 and 1 compare heights.
                        foreach (int edge in new[] { 0, 1, 2, 3 })
                        {
                            EdgeCheck edgeCheck = new EdgeCheck();
                            context.runtime.toolbarPlacements[context.key] = new ToolbarPlacement { Selection = new DockSlot(edge, 0f, false, false, true, 0f) };
                            BitmapSource edgeImage = context.runtime.RenderToolbar(context.key, (PanelState)context.view, items);
                            edgeCheck.edgeSize = context.runtime.ViewToolbarSize((PanelState)context.view, items);
                            List<HitRegion> edgeHits = context.view.Toolbar.Hits;
                            edgeCheck.vertical = edge >= 2;
                            double[] gaps = edgeHits.Zip(edgeHits.Skip(1), edgeCheck.MeasureGap).ToArray();
                            // Each edge must keep the expanded labels in the same order, fit every
                            // hit, use one cross size equal to HandWristToolbarHeight, and space
                            // hits with one positive gap.
                            bool uniform = edgeHits.Count == expandedHits.Count
                                && edgeHits.Select(DelegateCache.Instance.GetLabel).SequenceEqual(expandedHits.Select(DelegateCache.Instance.GetLabelB))
                                && edgeHits.All(edgeCheck.FitsEdge)
                                && (edgeCheck.vertical
                                    ? edgeCheck.edgeSize.Item1 == HandWristToolbarHeight && edgeHits.Select(DelegateCache.Instance.HitWidth).Distinct().Count() == 1
                                    : edgeCheck.edgeSize.Item2 == HandWristToolbarHeight && edgeHits.Select(DelegateCache.Instance.HitHeight).Distinct().Count() == 1)
                                && gaps.Distinct().Count() == 1
                                && gaps.All(DelegateCache.Instance.IsPositive);
                            context.AppendCheck(uniform, Strings.aJg() + edge.ToString() + Strings.aJH() + counter.count.ToString() + Strings.aJF());
                            // Activating the item that matches the count must invoke a factory
                            // binding. The counter is reset so each edge is checked on its own.
                            edgeHits.Single(counter.MatchesCountLabel).Activate(0f);
                            context.AppendCheck(factory.invoked > 0, Strings.aJh() + edge.ToString() + Strings.aJH() + counter.count.ToString() + Strings.aJF());
                            factory.invoked = 0;
                            if (counter.count == 5)
                            {
                                context.SavePng(edgeImage, Strings.aJI() + edge.ToString());
                            }
                        }
                    }
                    finally
                    {
                        // With no prior placement the entry is removed rather than stored as null.
                        if (previousPlacement == null)
                        {
                            context.runtime.toolbarPlacements.Remove(context.key);
                        }
                        else
                        {
                            context.runtime.toolbarPlacements[context.key] = previousPlacement;
                        }
                    }

                    // The expanded layout captured before the edge loop must also invoke its
                    // bindings.
                    expandedHits.Single(counter.MatchesCountLabelAlt).Activate(0f);
                    context.AppendCheck(factory.invoked > 0, Strings.aJi() + counter.count.ToString() + Strings.aJF());
                    factory.invoked = 0;
                    if (counter.count == 5)
                    {
                        context.SavePng(expandedImage, Strings.aJJ());
                    }
                    // Collapsing and re-rendering must bring the hit count back to the collapsed
                    // count.
                    expandedHits.Single(DelegateCache.Instance.HasLELabelB).Activate(0f);
                    context.runtime.RenderToolbar(context.key, (PanelState)context.view, items);
                    context.AppendCheck(!context.view.Toolbar.Expanded && context.view.Toolbar.Hits.Count == collapsedCount, Strings.aJj() + counter.count.ToString() + Strings.aJF());
                }

                context.view.Toolbar.Expanded = false;
                // The settings section is expanded for the composite image, if it is not already.
                if (!context.view.Toolbar.Settings.Expanded)
                {
                    context.ActivateToolbarLabel(Strings.yG());
                }
                BitmapSource widgetImage = context.runtime.RenderWidget(context.key, context.view);
                BitmapSource toolbarImage = context.runtime.RenderToolbar(context.key, (PanelState)context.view, Array.Empty<ToolbarItem>());
                context.runtime.ToggleOpacityTarget(context.key);
                BitmapSource opacityImage = context.runtime.RenderOpacityImage();
                size = context.runtime.ViewToolbarSize((PanelState)context.view, Array.Empty<ToolbarItem>());
                Rect opacityButton = context.view.Toolbar.Hits.Single(DelegateCache.Instance.HasAiuLabel).Bounds;
                // The toolbar is centered under the widget, which is drawn at x = 32, and its top
                // sits at 312 = 24 + 280 + 8. For example, WidgetWidth 560 and toolbar width 400
                // give a left edge of 112.
                double toolbarLeft = 32d + (WidgetWidth - size.Item1) / 2d;
                double toolbarTopEdge = 312d;
                // The 180-wide opacity panel is centered on the opacity button by subtracting half
                // its width, and placed 6 below the toolbar.
                double opacityLeft = toolbarLeft + opacityButton.X + opacityButton.Width / 2d - 90d;
                double opacityTop = toolbarTopEdge + size.Item2 + 6d;
                DrawingVisual composition = new DrawingVisual();
                using (DrawingContext drawing = composition.RenderOpen())
                {
                    drawing.DrawImage(widgetImage, new Rect(32d, 24d, 560d, 280d));
                    drawing.DrawImage(toolbarImage, new Rect(toolbarLeft, toolbarTopEdge, size.Item1, size.Item2));
                    drawing.DrawImage(opacityImage, new Rect(opacityLeft, opacityTop, 180d, 56d));
                }
                // The bitmap is 640 wide at 96 DPI, and its height leaves a 24 margin below the
                // opacity panel.
                RenderTargetBitmap bitmap = new RenderTargetBitmap(640, (int)opacityTop + OpacityHeight + 24, 96d, 96d, PixelFormats.Pbgra32);
                bitmap.Render(composition);
                context.SavePng(bitmap, Strings.aJK());
                context.runtime.ClearOpacityTarget(null);

                // With a headset, OpenVR starts as a background application, and any init error
                // becomes an exception that the catch records.
                if (useHeadset)
                {
                    EVRInitError error = EVRInitError.None;
                    OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background, Strings.Bx());
                    if (error != EVRInitError.None)
                    {
                        throw new InvalidOperationException(error.ToString());
                    }
                    try
                    {
                        context.runtime.RunPreviewScenario(context.key, context.view, new Action<bool, string>(context.AppendCheck), new Action<BitmapSource, string>(context.SavePng));
                    }
                    finally
                    {
                        // The runtime is disposed before OpenVR shuts down, even when the preview
                        // scenario throws.
                        context.runtime.Dispose();
                        OpenVR.Shutdown();
                    }
                }
                else
                {
                    // Without a headset, activating this label must close the widget while the
                    // definition keeps its two buttons.
                    context.ActivateToolbarLabel(Strings.aiq());
                    context.AppendCheck(!context.view.Open && definition.Buttons.Count == 2, Strings.aJk());
                }
            }
            catch (Exception exception)
            {
                // The exception text is recorded as a failed check, so the run returns 1.
                context.AppendCheck(false, exception.ToString());
            }
            // A single failure in the check list makes the run return 1.
            result = context.checks.Any(DelegateCache.Instance.IsFailure) ? 1 : 0;
        }
        finally
        {
            // Disposal runs whether the checks passed, failed or threw.
            context.runtime?.Dispose();
        }
        return result;
    }
}
