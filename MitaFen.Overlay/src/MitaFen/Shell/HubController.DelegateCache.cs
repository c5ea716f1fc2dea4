/*
 * Supplies small predicates, selectors, factories and callbacks that the rest of HubController
 * passes around as delegates. They cover hit-region label checks, dock and window filters,
 * controller-state tests, setting-change key matches, row-height and drawing callbacks, toolbar
 * entry construction and render-task continuations. None of the methods keep per-call state. The
 * only shared state is the three static delegate fields, each created on first use with ??= from
 * methods of Instance and then reused by every later call. HideProjectProperties is shaped as a
 * System.Text.Json contract modifier and only acts on HubProject metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Holds the IndexLabel delegate that BuildNotePage needs. The first BuildNotePage call for
        /// an index other than 1 creates it, and later calls reuse that one object.
        /// </summary>
        public static Func<int, string>? IndexLabelSelector;
        /// <summary>
        /// Holds the do-nothing Action that CreateWidgetEntry gives to every ToolbarItem it builds,
        /// so all those entries share one delegate and activating them has no effect.
        /// </summary>
        public static Action? DefaultAction;
        /// <summary>
        /// Holds the always-false ShouldSerialize predicate that HideProjectProperties assigns to
        /// the selected HubProject properties.
        /// </summary>
        public static Func<object, object?, bool>? ShouldSerializeFilter;

        /// <summary>
        /// String == is ordinal and case-sensitive, so a label that differs from UiStrings.xm()
        /// only by letter case does not match. The HasXxxLabel predicates below follow the same
        /// rule.
        /// </summary>
        internal bool IsCurrentLabel(HitRegion region)
        {
            return region.Label == UiStrings.xm();
        }

        /// <summary>
        /// The title depends on the index: 2 and 1 each get a fixed string, and any other value,
        /// including 0 or a negative number, gets the aYx prefix plus the number. For example, 5
        /// gives aYx() + "5".
        /// </summary>
        internal WidgetNotePage BuildNotePage(int index)
        {
            string title = index switch
            {
                2 => UiStrings.aYY(),
                1 => UiStrings.Gn(),
                _ => UiStrings.aYx() + index.ToString()
            };
            // Only index 1 gets a fixed body. Every other index, including 2, gets the same
            // generated body: labels for the numbers 1 through 32, each built by IndexLabel and
            // joined with the iB separator.
            return new WidgetNotePage
            {
                Title = title,
                Text = index == 1
                    ? UiStrings.aYy()
                    : string.Join(UiStrings.iB(), Enumerable.Range(1, 32).Select(
                        IndexLabelSelector ??= new Func<int, string>(Instance.IndexLabel)))
            };
        }

        /// <summary>
        /// Puts the number between two fixed strings, so 3 gives aYZ() + "3" + aYz().
        /// </summary>
        internal string IndexLabel(int index)
        {
            return UiStrings.aYZ() + index.ToString() + UiStrings.aYz();
        }

        /// <summary>
        /// The body is empty, so passing this as an Action&lt;string&gt; discards the text. The
        /// other IgnoreText and IgnoreCount methods do the same for string and uint arguments.
        /// </summary>
        internal void IgnoreTextR(string text)
        {
        }

        internal void IgnoreCountP(uint value)
        {
        }

        /// <summary>
        /// Returns the opposite of HasArtLabel, so a label that differs from art() only by letter
        /// case still counts as lacking it.
        /// </summary>
        internal bool LacksArtLabel(HitRegion region)
        {
            return region.Label != UiStrings.art();
        }

        internal bool HasGnLabel(HitRegion region)
        {
            return region.Label == UiStrings.Gn();
        }

        internal bool HasArTLabel(HitRegion region)
        {
            return region.Label == UiStrings.arT();
        }

        internal bool HasArtLabel(HitRegion region)
        {
            return region.Label == UiStrings.art();
        }

        internal bool HasArTLabelB(HitRegion region)
        {
            return region.Label == UiStrings.arT();
        }

        internal bool HasArTLabelC(HitRegion region)
        {
            return region.Label == UiStrings.arT();
        }

        /// <summary>
        /// Reads Label once and returns true only when it equals neither art() nor arT().
        /// </summary>
        internal bool LacksArtOrArTLabel(HitRegion region)
        {
            string label = region.Label;
            return label != UiStrings.art() && label != UiStrings.arT();
        }

        /// <summary>
        /// Checks only three edges: Left must be at least 0, Right at most ModifierTapMs, and
        /// Bottom at most 238. Top is not checked. A region with Bottom 238 passes, and one with
        /// Bottom 238.5 fails.
        /// </summary>
        internal bool IsWithinBounds2(HitRegion region)
        {
            return region.Bounds.Left >= 0d
                && region.Bounds.Right <= ModifierTapMs
                && region.Bounds.Bottom <= 238d;
        }

        internal void IgnoreTextS(string text)
        {
        }

        internal void IgnoreCountQ(uint value)
        {
        }

        internal void IgnoreTextT(string text)
        {
        }

        internal void IgnoreCountR(uint value)
        {
        }

        internal void IgnoreTextU(string text)
        {
        }

        internal void IgnoreCountS(uint value)
        {
        }

        internal void IgnoreTextV(string text)
        {
        }

        internal void IgnoreCountT(uint value)
        {
        }

        /// <summary>
        /// Returns true for any view whose Open flag is false.
        /// </summary>
        internal bool IsWidgetClosed(WidgetView view)
        {
            return !view.Open;
        }

        internal void IgnoreTextW(string text)
        {
        }

        internal void IgnoreCountU(uint value)
        {
        }

        internal void IgnoreTextX(string text)
        {
        }

        internal void IgnoreCountV(uint value)
        {
        }

        /// <summary>
        /// This StartsWith overload has no StringComparison argument, so it compares with
        /// current-culture rules rather than the ordinal rules StartsWithPrefixH and HasAyAPrefix
        /// use.
        /// </summary>
        internal bool StartsWithPrefixG(string text)
        {
            return text.StartsWith(UiStrings.re());
        }

        internal void IgnoreTextY(string text)
        {
        }

        internal void IgnoreCountW(uint value)
        {
        }

        /// <summary>
        /// Every button built here gets the same fixed Chord string. Only the label changes.
        /// </summary>
        internal WidgetButton CreateButton(string label)
        {
            return new WidgetButton { Label = label, Chord = UiStrings.fp() };
        }

        internal bool HasGmLabel(HitRegion region)
        {
            return region.Label == UiStrings.Gm();
        }

        /// <summary>
        /// Contains on a string is ordinal. Tooltip must be non-null here, because Contains is
        /// called on it directly.
        /// </summary>
        internal bool LacksASxTooltip(HitRegion region)
        {
            return !region.Tooltip.Contains(UiStrings.aSx());
        }

        /// <summary>
        /// The record with-expression copies the action with WidgetToolbar set to null. The
        /// instance passed in keeps its own value.
        /// </summary>
        internal ActionContribution ClearWidgetToolbar(ActionContribution action)
        {
            return action with { WidgetToolbar = null };
        }

        internal bool IsZzWidget(WidgetContribution widget)
        {
            return widget.Id == UiStrings.zz();
        }

        internal void IgnoreTextZ(string text)
        {
        }

        internal void IgnoreCountX(uint value)
        {
        }

        internal void IgnoreCountY(uint value)
        {
        }

        /// <summary>
        /// Gives back a copy of the toolbar whose WidgetId is LY(). The toolbar passed in is
        /// unchanged.
        /// </summary>
        internal ToolbarContribution WithLyWidgetId(ToolbarContribution toolbar)
        {
            return toolbar with { WidgetId = UiStrings.LY() };
        }

        internal void IgnoreTextAA(string text)
        {
        }

        internal void IgnoreCountZ(uint value)
        {
        }

        internal bool HasYGLabel(HitRegion region)
        {
            return region.Label == UiStrings.yG();
        }

        internal bool HasYGLabelB(HitRegion region)
        {
            return region.Label == UiStrings.yG();
        }

        internal string GetLabel(HitRegion region)
        {
            return region.Label;
        }

        /// <summary>
        /// The result is positive when the right region starts after the left one ends and negative
        /// when they overlap. If left.Right is 100 and right.Left is 112, the gap is 12; if
        /// right.Left is 92, it is -8.
        /// </summary>
        internal double GapBetween(HitRegion left, HitRegion right)
        {
            return right.Bounds.Left - left.Bounds.Right;
        }

        /// <summary>
        /// Rect.Contains(Rect) is true only when the whole region lies inside the 180 by 56 area at
        /// the origin, edges included. A region at (170, 10) that is 20 wide reaches x = 190 and
        /// fails.
        /// </summary>
        internal bool FitsHeaderArea(HitRegion region)
        {
            return new Rect(0d, 0d, 180d, 56d).Contains(region.Bounds);
        }

        internal bool HasYGLabelC(HitRegion region)
        {
            return region.Label == UiStrings.yG();
        }

        internal bool HasAiuLabel(HitRegion region)
        {
            return region.Label == UiStrings.aiu();
        }

        /// <summary>
        /// Returns its argument unchanged, which lets a bool sequence be filtered to its true
        /// values through a Func&lt;bool, bool&gt;.
        /// </summary>
        internal bool IdentityFlag(bool value)
        {
            return value;
        }

        /// <summary>
        /// The prefix check is ordinal, so a label matches only when its leading characters equal
        /// ayA() exactly.
        /// </summary>
        internal bool HasAyAPrefix(HitRegion region)
        {
            return region.Label.StartsWith(UiStrings.ayA(), StringComparison.Ordinal);
        }

        internal bool HasLELabel(HitRegion region)
        {
            return region.Label == UiStrings.lE();
        }

        internal double GetTop(HitRegion region)
        {
            return region.Bounds.Top;
        }

        internal double GapBetweenB(HitRegion left, HitRegion right)
        {
            return right.Bounds.Left - left.Bounds.Right;
        }

        internal string GetLabelB(HitRegion region)
        {
            return region.Label;
        }

        internal string GetLabelC(HitRegion region)
        {
            return region.Label;
        }

        internal double GetLeft(HitRegion region)
        {
            return region.Bounds.Left;
        }

        internal double GetTopB(HitRegion region)
        {
            return region.Bounds.Top;
        }

        /// <summary>
        /// The test is strict, so 0 and negative values return false.
        /// </summary>
        internal bool IsPositive(double value)
        {
            return value > 0d;
        }

        internal bool HasLELabelB(HitRegion region)
        {
            return region.Label == UiStrings.lE();
        }

        internal bool HasAiuLabelB(HitRegion region)
        {
            return region.Label == UiStrings.aiu();
        }

        /// <summary>
        /// This prefix test is ordinal, unlike StartsWithPrefixG.
        /// </summary>
        internal bool StartsWithPrefixH(string text)
        {
            return text.StartsWith(UiStrings.FailPrefix(), StringComparison.Ordinal);
        }

        internal bool HasYGLabelD(HitRegion region)
        {
            return region.Label == UiStrings.yG();
        }

        /// <summary>
        /// The entry uses positional constructor arguments. Only two of them depend on index, built
        /// by appending the number to aya() and to ayb(); index 4 gives aya() + "4" and ayb() +
        /// "4". The action is the shared no-op from DefaultAction, and the remaining arguments are
        /// fixed.
        /// </summary>
        internal ToolbarItem CreateWidgetEntry(int index)
        {
            return new ToolbarItem(
                UiStrings.Np(),
                UiStrings.aya() + index.ToString(),
                UiStrings.ayB(),
                DefaultAction ??= new Action(Instance.NoOpC),
                false,
                true,
                null,
                UiStrings.Bx(),
                false,
                false,
                false,
                UiStrings.ayb() + index.ToString(),
                UiStrings.Bx(),
                UiStrings.Bx());
        }

        internal void NoOpC()
        {
        }

        internal bool HasAiuLabelC(HitRegion region)
        {
            return region.Label == UiStrings.aiu();
        }

        internal bool HasAiuLabelD(HitRegion region)
        {
            return region.Label == UiStrings.aiu();
        }

        internal bool HasAiqLabel(HitRegion region)
        {
            return region.Label == UiStrings.aiq();
        }

        internal bool IsWindowVisibleB(HubWindow window)
        {
            return window.Visible;
        }

        internal Guid GetWindowGuidE(HubWindow window)
        {
            return window.Id;
        }

        /// <summary>
        /// Copies the window's position and size into a LayoutBox, in the order X, Y, Width,
        /// Height.
        /// </summary>
        internal LayoutBox ToLayoutBox(HubWindow window)
        {
            return new LayoutBox(window.X, window.Y, window.Width, window.Height);
        }

        /// <summary>
        /// The matcher carries the controller into MatchesHitButton. The method returns true when
        /// no entry of ControllerButtons matches, which includes the case where ControllerButtons
        /// is empty, because Any returns false on an empty sequence.
        /// </summary>
        internal bool HasNoControllerButtons(ControllerState controller)
        {
            ButtonHitMatcher matcher = new ButtonHitMatcher { Hit2 = controller };
            return !HubController.ControllerButtons.Any(matcher.MatchesHitButton);
        }

        internal string GetMappingLabel(ControllerInputMapping mapping)
        {
            return mapping.Label;
        }

        /// <summary>
        /// The width argument is ignored. The signature only matches the (HudPainter, double)
        /// height callback shape, and the result is the painter's current ControlHeight.
        /// </summary>
        internal double GetControlHeightB(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal double GetControlHeightC(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal double GetControlHeightD(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal double GetControlHeightE(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        /// <summary>
        /// A fixed 24 regardless of width or painter. GetMediumRowHeight, GetPanelBodyHeight and
        /// the other GetSmallRowHeight methods below also return fixed values, 42, 280 and 24.
        /// </summary>
        internal double GetSmallRowHeight(HudPainter painter, double width)
        {
            return 24d;
        }

        /// <summary>
        /// Matches the (HudPainter, Rect) drawing callback shape but draws nothing.
        /// </summary>
        internal void DrawNothing(HudPainter painter, Rect bounds)
        {
        }

        /// <summary>
        /// Item1 picks between two lookup keys. Item2 picks one key for Scale and the other for
        /// every other action.
        /// </summary>
        internal CancelCue CreateGrabStickCue((bool, GrabStickAction) slot)
        {
            // The first argument is passed as is. The other two are keys resolved through
            // LocalizationManager.Lookup, so the cue holds looked-up text. The slot (true, Scale)
            // uses keys ayc() and aKX(), and (false, any other action) uses ayC() and aKx().
            return new CancelCue(
                UiStrings.KI(),
                LocalizationManager.Lookup(slot.Item1 ? UiStrings.ayc() : UiStrings.ayC()),
                LocalizationManager.Lookup(slot.Item2 == GrabStickAction.Scale ? UiStrings.aKX() : UiStrings.aKx()));
        }

        internal string DescribeCue(CancelCue cue)
        {
            return cue.ToString();
        }

        internal DockPanelState SelectDockState(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Value;
        }

        /// <summary>
        /// Both conditions must hold: the key starts with Wk() under ordinal comparison, and the
        /// panel is visible. A hidden panel with a matching key is rejected.
        /// </summary>
        internal bool IsVisibleWkDock(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Key.StartsWith(UiStrings.Wk(), StringComparison.Ordinal) && pair.Value.Visible;
        }

        internal DockPanelState SelectDockStateB(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Value;
        }

        /// <summary>
        /// Needs an exact ordinal key match with FrameWindow(), not a prefix, plus Visible.
        /// </summary>
        internal bool IsVisibleCGDock(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Key == UiStrings.FrameWindow() && pair.Value.Visible;
        }

        internal DockPanelState SelectDockStateC(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Value;
        }

        internal bool IdentityFlagB(bool value)
        {
            return value;
        }

        internal void IgnoreCountAA(uint value)
        {
        }

        internal FollowTarget GetFollowTarget(KeyValuePair<FollowTarget, HandPanelBinding> pair)
        {
            return pair.Key;
        }

        /// <summary>
        /// The circle has no fill and is stroked 3 wide around centre (16, 16) with radius 10. Half
        /// the stroke lies outside the path, so the ink spans from 4.5 to 27.5 on each axis.
        /// </summary>
        internal void DrawRingIcon(DrawingContext context)
        {
            context.DrawEllipse(null, new Pen(HudPainter.CreateBrush(Palette.Text), 3d), new Point(16d, 16d), 10d, 10d);
        }

        /// <summary>
        /// Fills an 8 by 8 square at the origin with the Muted brush and draws no outline.
        /// </summary>
        internal void DrawMutedSquare(DrawingContext context)
        {
            context.DrawRectangle(HudPainter.CreateBrush(Palette.Muted), null, new Rect(0d, 0d, 8d, 8d));
        }

        /// <summary>
        /// The gradient runs from top to bottom because both points share x = 0.5. It starts fully
        /// transparent in the Muted colour, reaches full colour at 40 percent and stays solid after
        /// that. On this 128-high square it is solid from y = 51.2 down.
        /// </summary>
        internal void DrawFadeGradient(DrawingContext context)
        {
            Color color = HudPainter.CreateBrush(Palette.Muted).Color;
            GradientStopCollection stops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, color.R, color.G, color.B), 0d),
                new GradientStop(color, 0.4),
                new GradientStop(color, 1d)
            };
            LinearGradientBrush fade = new LinearGradientBrush(stops, new Point(0.5, 0d), new Point(0.5, 1d));
            context.DrawRectangle(fade, null, new Rect(0d, 0d, 128d, 128d));
        }

        /// <summary>
        /// Entries whose EntryId matches akF() or akC() get 104, and every other entry, including
        /// one with a null EntryId, gets 32.
        /// </summary>
        internal int GetEntryHeight(ToolbarItem item)
        {
            string entryId = item.EntryId;
            return entryId == UiStrings.akF() || entryId == UiStrings.akC() ? 104 : 32;
        }

        /// <summary>
        /// Sets ReduceMotion to false and then notifies under the jU() key. The flag is assigned
        /// first so anything reacting to the notification reads the new value. DisableReduceMotion
        /// does the same with true.
        /// </summary>
        internal void EnableReduceMotion(HubController controller)
        {
            controller.Project.ReduceMotion = false;
            controller.NotifyProviderSlotChanged(UiStrings.jU());
        }

        internal void DisableReduceMotion(HubController controller)
        {
            controller.Project.ReduceMotion = true;
            controller.NotifyProviderSlotChanged(UiStrings.jU());
        }

        internal void SetWristHandOff(HubController controller)
        {
            controller.SetWristHand(false);
        }

        internal void SetWristHandOn(HubController controller)
        {
            controller.SetWristHand(true);
        }

        /// <summary>
        /// Calls ShowPresetError only when DesktopTouchMode is true. HideTouchModeHint calls the
        /// same method only when it is false, and otherwise neither method does anything.
        /// </summary>
        internal void ShowTouchModeHint(HubController controller)
        {
            if (controller.Project.DesktopTouchMode)
                controller.ShowPresetError();
        }

        internal void HideTouchModeHint(HubController controller)
        {
            if (!controller.Project.DesktopTouchMode)
                controller.ShowPresetError();
        }

        /// <summary>
        /// Passes null as the second argument, whereas EnableSingleHandMode passes false.
        /// </summary>
        internal void DisableSingleHandMode(HubController controller)
        {
            controller.SetSingleHandMode(false, null);
        }

        internal void EnableSingleHandMode(HubController controller)
        {
            controller.SetSingleHandMode(true, false);
        }

        internal string GetChapter(HelpTopic topic)
        {
            return topic.Chapter;
        }

        /// <summary>
        /// The cutoff is inclusive: a width of 340 gives 148, while 339.9 falls back to
        /// WristDateUiHeight.
        /// </summary>
        internal double GetWristDateHeight(HudPainter painter, double width)
        {
            return width >= 340d ? 148d : WristDateUiHeight;
        }

        internal int GetScrollRegionKey(KeyValuePair<int, ScrollRegion> pair)
        {
            return pair.Key;
        }

        internal int GetOffsetKey(KeyValuePair<int, double> pair)
        {
            return pair.Key;
        }

        /// <summary>
        /// Used as a continuation on a finished render task. On success, Result is available
        /// without blocking and goes to StaRenderer.Execute. On failure, reading Exception marks
        /// the fault as observed, so TaskScheduler.UnobservedTaskException is not raised for it. A
        /// cancelled task is ignored.
        /// </summary>
        internal void CompleteRender(Task<StaRenderer.RenderResult> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                StaRenderer.Execute(task.Result);
                return;
            }
            if (task.IsFaulted)
                _ = task.Exception;
        }

        /// <summary>
        /// Keeps dock entries for which HubController.Learning returns false for the key.
        /// </summary>
        internal bool IsOrdinaryDockKey(KeyValuePair<string, DockPanelState> pair)
        {
            return !HubController.Learning(pair.Key);
        }

        internal string GetDockKey(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Key;
        }

        internal DockPanelState SelectDockStateD(KeyValuePair<string, DockPanelState> pair)
        {
            return pair.Value;
        }

        /// <summary>
        /// The &amp;&amp; operators short-circuit, so HeldStateTracker.IsIdle is only consulted for
        /// controllers that are both Valid and Bound.
        /// </summary>
        internal bool IsIdleBoundController(ControllerState controller)
        {
            return controller.Valid && controller.Bound && HeldStateTracker.IsIdle(controller);
        }

        /// <summary>
        /// Accepts every string, null included. AlwaysTrueC behaves the same.
        /// </summary>
        internal bool AlwaysTrueB(string text)
        {
            return true;
        }

        /// <summary>
        /// Flags settings whose key SettingsCatalog does not recognise. IsKnownChange applies the
        /// opposite test to change records.
        /// </summary>
        internal bool IsUnknownSetting(HostSettingValue setting)
        {
            return !SettingsCatalog.IsKnownKey(setting.Key);
        }

        internal bool AlwaysTrueC(string text)
        {
            return true;
        }

        /// <summary>
        /// Each of these change predicates matches one exact key with ordinal equality, so a change
        /// can satisfy at most one of them.
        /// </summary>
        internal bool IsTbChange(HostSettingChange change)
        {
            return change.Key == UiStrings.Tb();
        }

        internal bool IsKnownChange(HostSettingChange change)
        {
            return SettingsCatalog.IsKnownKey(change.Key);
        }

        internal bool IsSWChange(HostSettingChange change)
        {
            return change.Key == UiStrings.sW();
        }

        internal bool IsSZChange(HostSettingChange change)
        {
            return change.Key == UiStrings.sZ();
        }

        internal bool IsJtChange(HostSettingChange change)
        {
            return change.Key == UiStrings.jt();
        }

        internal bool IsJuChange(HostSettingChange change)
        {
            return change.Key == UiStrings.ju();
        }

        internal bool IsSYChange(HostSettingChange change)
        {
            return change.Key == UiStrings.sY();
        }

        internal string GetChangeKey(HostSettingChange change)
        {
            return change.Key;
        }

        internal JsonElement GetChangeValue(HostSettingChange change)
        {
            return change.Value;
        }

        internal bool IsWindowVisibleC(HubWindow window)
        {
            return window.Visible;
        }

        internal Guid GetWindowGuidF(HubWindow window)
        {
            return window.Id;
        }

        internal void CompleteRenderB(Task<StaRenderer.RenderResult> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                StaRenderer.Execute(task.Result);
                return;
            }
            if (task.IsFaulted)
                _ = task.Exception;
        }

        /// <summary>
        /// All three conditions must hold: the slot equals za(), and the provider is both selected
        /// and available.
        /// </summary>
        internal bool IsSelectedAvailableZaSlot(HostProviderState state)
        {
            return state.Slot == UiStrings.za() && state.Selected && state.Available;
        }

        internal bool IsWindowVisibleD(HubWindow window)
        {
            return window.Visible;
        }

        internal bool IsWindowVisibleE(HubWindow window)
        {
            return window.Visible;
        }

        internal string GetPanelDockKeyA(KeyValuePair<string, PanelDock> pair)
        {
            return pair.Key;
        }

        internal IEnumerable<HubWindow> GetWorkspaceWindows(Workspace workspace)
        {
            return workspace.Windows;
        }

        internal string GetPanelDockKeyB(KeyValuePair<string, PanelDock> pair)
        {
            return pair.Key;
        }

        /// <summary>
        /// Returns true when the nullable ScaleRatio has no value. A stored 0 still counts as
        /// having a ratio.
        /// </summary>
        internal bool HasNoScaleRatio(PanelDock dock)
        {
            return !dock.ScaleRatio.HasValue;
        }

        internal bool HasAiuLabelE(HitRegion region)
        {
            return region.Label == UiStrings.aiu();
        }

        internal Guid GetWindowGuidG(HubWindow window)
        {
            return window.Id;
        }

        /// <summary>
        /// Takes the six values at call time. They are value types, so later moves or resizes of
        /// the window do not change the snapshot.
        /// </summary>
        internal WindowSnapshot<Guid, double, double, double, double, bool> SnapshotWindow(HubWindow window)
        {
            return new WindowSnapshot<Guid, double, double, double, double, bool>(
                window.Id, window.X, window.Y, window.Width, window.Height, window.Visible);
        }

        internal bool IsNotWindowB(CaptureSource source)
        {
            return !source.IsWindow;
        }

        internal long GetFrameCountC(OverlaySurface surface)
        {
            return surface.Frames;
        }

        internal void IgnoreCountAB(uint value)
        {
        }

        internal bool IsNotWindowC(CaptureSource source)
        {
            return !source.IsWindow;
        }

        internal bool IsBoundController(ControllerState controller)
        {
            return controller.Valid && controller.Bound;
        }

        internal bool IsValidController(ControllerState controller)
        {
            return controller.Valid;
        }

        internal double GetWindowLeft(HubWindow window)
        {
            return window.X;
        }

        internal double GetWindowTop(HubWindow window)
        {
            return window.Y;
        }

        /// <summary>
        /// Right edge is X plus Width. A window at X 100 that is 250 wide ends at 350.
        /// GetWindowBottom adds Height to Y the same way.
        /// </summary>
        internal double GetWindowRight(HubWindow window)
        {
            return window.X + window.Width;
        }

        internal double GetWindowBottom(HubWindow window)
        {
            return window.Y + window.Height;
        }

        internal bool IsWindowVisibleF(HubWindow window)
        {
            return window.Visible;
        }

        /// <summary>
        /// Hits whose Kind equals ayD() or OpacityBubble() rank 0 and every other hit ranks 1, so
        /// sorting ascending by this key puts those two kinds first.
        /// </summary>
        internal int GetGestureRank(PointerHit hit)
        {
            string kind = hit.Kind;
            return kind == UiStrings.ayD() || kind == UiStrings.OpacityBubble() ? 0 : 1;
        }

        internal float GetHitDistance(PointerHit hit)
        {
            return hit.Distance;
        }

        internal IEnumerable<HubWindow> GetWorkspaceWindowsB(Workspace workspace)
        {
            return workspace.Windows;
        }

        internal string GetWindowSourceId(HubWindow window)
        {
            return window.SourceId;
        }

        internal string GetSourceIdB(FrameStreamHub.CaptureItem item)
        {
            return item.Source.Id;
        }

        internal bool IsWindowLocked(HubWindow window)
        {
            return window.Locked;
        }

        internal bool IsWindowVisibleG(HubWindow window)
        {
            return window.Visible;
        }

        internal double GetControlHeightF(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal double GetMediumRowHeight(HudPainter painter, double width)
        {
            return 42d;
        }

        internal double GetSmallRowHeightB(HudPainter painter, double width)
        {
            return 24d;
        }

        internal double GetPanelBodyHeight(HudPainter painter, double width)
        {
            return 280d;
        }

        internal string FormatSuffix(int value)
        {
            return value.ToString() + UiStrings.ayd();
        }

        /// <summary>
        /// Requires the state jm() and at least one wrist page. WristPages is read through Length
        /// with no null fallback, unlike Toolbars in BuildToolbars.
        /// </summary>
        internal bool HasLoadedWristPages(ExtensionLive live)
        {
            return live.State == UiStrings.jm() && live.Package.Manifest.Contributes.WristPages.Length != 0;
        }

        internal double GetSmallRowHeightC(HudPainter painter, double width)
        {
            return 24d;
        }

        internal bool HasStatusIdB(ExtensionStatus status)
        {
            return status.Id == UiStrings.ayE();
        }

        internal double GetSmallRowHeightD(HudPainter painter, double width)
        {
            return 24d;
        }

        internal void IgnoreTextAB(string text)
        {
        }

        internal void IgnoreCountAC(uint value)
        {
        }

        internal void NoOpD()
        {
        }

        internal void NoOpE()
        {
        }

        internal void NoOpF()
        {
        }

        internal bool HasXULabel(HitRegion region)
        {
            return region.Label == UiStrings.XU();
        }

        /// <summary>
        /// Uri.EscapeDataString percent-encodes everything except letters, digits and - _ . ~, so
        /// C:\a b.png becomes C%3A%5Ca%20b.png. That escaped form is inserted twice, while the file
        /// name without extension, a b, goes in unescaped between the fixed fragments.
        /// </summary>
        internal string BuildEscapedPath(string path)
        {
            string escaped = Uri.EscapeDataString(path);
            return $"{UiStrings.aye()}{Path.GetFileNameWithoutExtension(path)}{UiStrings.ayF()}{escaped}{UiStrings.ayf()}{escaped}{UiStrings.ayG()}";
        }

        internal void NoOpG()
        {
        }

        internal double GetControlHeightG(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal double GetControlHeightH(HudPainter painter, double width)
        {
            return painter.Metrics.ControlHeight;
        }

        internal bool IsNotWindowD(CaptureSource source)
        {
            return !source.IsWindow;
        }

        internal bool IsWindowEntryB(CaptureSource source)
        {
            return source.IsWindow;
        }

        /// <summary>
        /// Runs against the metadata of every type, so it returns at once for anything other than
        /// HubProject. Name is the JSON property name after any naming policy. Only properties
        /// named ayg() or ayH() get the always-false ShouldSerialize, which leaves them out when
        /// writing and does not affect reading.
        /// </summary>
        internal void HideProjectProperties(JsonTypeInfo info)
        {
            if (info.Type != typeof(HubProject))
                return;
            foreach (JsonPropertyInfo property in info.Properties)
            {
                string name = property.Name;
                if (name == UiStrings.ayg() || name == UiStrings.ayH())
                    property.ShouldSerialize = ShouldSerializeFilter ??= new Func<object, object, bool>(Instance.NeverSerialize);
            }
        }

        internal bool NeverSerialize(object owner, object value)
        {
            return false;
        }

        internal void CompleteRenderC(Task<StaRenderer.RenderResult> task)
        {
            if (task.IsCompletedSuccessfully)
            {
                StaRenderer.Execute(task.Result);
                return;
            }
            if (task.IsFaulted)
                _ = task.Exception;
        }

        /// <summary>
        /// Accepts only a valid controller with neither trigger nor grip held and a scroll
        /// magnitude above 0.3. A scroll of -0.5 counts, and exactly 0.3 does not.
        /// </summary>
        internal bool IsScrollingInput(ControllerState controller)
        {
            return controller.Valid && !controller.Trigger && !controller.Grip && Math.Abs(controller.Scroll) > 0.3f;
        }

        internal void NoOpH()
        {
        }

        /// <summary>
        /// Both the button and the gesture must match. A trigger binding with any other gesture
        /// returns false.
        /// </summary>
        internal bool IsTriggerPressBinding(ControllerBinding binding)
        {
            return binding.Button == ControllerButton.Trigger && binding.Gesture == ControllerGesture.Press;
        }

        /// <summary>
        /// This is floating-point division, so a zero Height gives Infinity or NaN instead of an
        /// exception. A window 1920 wide and 1080 high gives about 1.78.
        /// </summary>
        internal double GetWindowAspect(HubWindow window)
        {
            return window.Width / window.Height;
        }

        internal uint GetNotificationId(SystemNotification notification)
        {
            return notification.Id;
        }

        internal DateTimeOffset GetNotificationCreated(SystemNotification notification)
        {
            return notification.Created;
        }

        /// <summary>
        /// Joins ten fields with the jr() separator, so two items get the same key only when all
        /// ten match. Bools render as True or False, a null Image leaves an empty field, and a
        /// non-null Image adds its hash code. Any change in Revision alone produces a new key.
        /// </summary>
        internal string BuildEntryKey(ToolbarItem item)
        {
            string separator = UiStrings.jr();
            return $"{item.EntryId}{separator}{item.SettingId}{separator}{item.ActionId}{separator}{item.Label}{separator}{item.Icon}{separator}{item.Selected}{separator}{item.Enabled}{separator}{item.Hint}{separator}{item.Image?.GetHashCode()}{separator}{item.Revision}";
        }

        /// <summary>
        /// Maps the four fields one to one, in the same order ToWorkspaceOverride uses for the
        /// reverse direction.
        /// </summary>
        internal ToolbarEntryOverride ToContractOverride(WorkspaceToolbarEntryOverride entryOverride)
        {
            return new ToolbarEntryOverride(entryOverride.Id, entryOverride.Hidden, entryOverride.Order, entryOverride.Placement);
        }

        /// <summary>
        /// Accepts exactly three states, jm(), Lt() and gz(). Any other state, null included,
        /// returns false.
        /// </summary>
        internal bool IsLiveInUsableState(ExtensionLive live)
        {
            string state = live.State;
            return state == UiStrings.jm() || state == UiStrings.Lt() || state == UiStrings.gz();
        }

        /// <summary>
        /// A null Toolbars array is treated as empty. Select is deferred, so ToRegistered runs
        /// again each time the returned sequence is enumerated.
        /// </summary>
        internal IEnumerable<RegisteredToolbar> BuildToolbars(ExtensionLive live)
        {
            RegisteredToolbarFactory factory = new RegisteredToolbarFactory { Live = live };
            return (factory.Live.Package.Manifest.Contributes.Toolbars ?? Array.Empty<ToolbarContribution>())
                .Select(factory.ToRegistered);
        }

        /// <summary>
        /// Keeps pairs whose ToolbarItem is present. The placement predicates below read Item1
        /// only.
        /// </summary>
        internal bool HasToolbarItem((ResolvedToolbarEntry, ToolbarItem) item)
        {
            return item.Item2 is not null;
        }

        internal bool IsAAgPlacement((ResolvedToolbarEntry, ToolbarItem) item)
        {
            return item.Item1.Placement == UiStrings.aAg();
        }

        internal ToolbarItem GetToolbarItem((ResolvedToolbarEntry, ToolbarItem) item)
        {
            return item.Item2;
        }

        internal bool IsCHPlacement((ResolvedToolbarEntry, ToolbarItem) item)
        {
            return item.Item1.Placement == UiStrings.SettingsWindow();
        }

        internal ToolbarItem GetToolbarItemB((ResolvedToolbarEntry, ToolbarItem) item)
        {
            return item.Item2;
        }

        /// <summary>
        /// Accepts either of two placements, LM() or apK(), read once from Item1.
        /// </summary>
        internal bool IsLMOrApKPlacement((ResolvedToolbarEntry, ToolbarItem) item)
        {
            string placement = item.Item1.Placement;
            return placement == UiStrings.LM() || placement == UiStrings.apK();
        }

        internal ToolbarItem GetToolbarItemC((ResolvedToolbarEntry, ToolbarItem) item)
        {
            return item.Item2;
        }

        /// <summary>
        /// Passes Definition through ExtensionJson.Value and back through ExtensionJson.Read, then
        /// stores the result in a with-copy of the record. The record passed in keeps its original
        /// Definition.
        /// </summary>
        internal RegisteredToolbar CloneDefinition(RegisteredToolbar toolbar)
        {
            return toolbar with
            {
                Definition = ExtensionJson.Read<ToolbarContribution>(ExtensionJson.Value<ToolbarContribution>(toolbar.Definition))
            };
        }

        internal string BuildEntryToken(ToolbarEntry entry)
        {
            return UiStrings.aaM() + entry.Id;
        }

        /// <summary>
        /// The builder carries the toolbar into BuildEntryKey. The Select is deferred, so keys are
        /// computed only when the result is enumerated.
        /// </summary>
        internal IEnumerable<string> GetEntryKeys(RegisteredToolbar toolbar)
        {
            ToolbarEntryKeyBuilder builder = new ToolbarEntryKeyBuilder { Toolbar2 = toolbar };
            return builder.Toolbar2.Definition.Entries.Select(builder.BuildEntryKey);
        }

        internal string GetOverrideIdB(ToolbarEntryOverride entryOverride)
        {
            return entryOverride.Id;
        }

        /// <summary>
        /// The key is ExtensionId, the jr() separator, then the definition Id. Extension a with
        /// toolbar b gives a + jr() + b.
        /// </summary>
        internal string GetToolbarKey(RegisteredToolbar toolbar)
        {
            return toolbar.ExtensionId + UiStrings.jr() + toolbar.Definition.Id;
        }

        internal WorkspaceToolbarEntryOverride ToWorkspaceOverride(ToolbarEntryOverride entryOverride)
        {
            return new WorkspaceToolbarEntryOverride(entryOverride.Id, entryOverride.Hidden, entryOverride.Order, entryOverride.Placement);
        }

        /// <summary>
        /// Each JsonElement is parsed by the shared ToolbarEntryParser and then has its id prefixed
        /// by PrefixEntryId. Both steps are deferred and repeat on every enumeration, so the same
        /// panel yields fresh ToolbarEntry objects each time.
        /// </summary>
        internal IEnumerable<ToolbarEntry> GetPrefixedPanelEntries(WorkspaceToolbarPanel panel)
        {
            PanelEntryIdPrefixer prefixer = new PanelEntryIdPrefixer { Panel = panel };
            return prefixer.Panel.Entries
                .Select(CachedDelegates.ToolbarEntryParser ??= new Func<JsonElement, ToolbarEntry>(ExtensionJson.Read<ToolbarEntry>))
                .Select(prefixer.PrefixEntryId);
        }

        /// <summary>
        /// Uses the same shared parser as GetPrefixedPanelEntries but leaves the ids as they are.
        /// </summary>
        internal IEnumerable<ToolbarEntry> GetPanelEntries(WorkspaceToolbarPanel panel)
        {
            return panel.Entries
                .Select(CachedDelegates.ToolbarEntryParser ??= new Func<JsonElement, ToolbarEntry>(ExtensionJson.Read<ToolbarEntry>));
        }

        internal WidgetDefinition GetDefinitionB(WidgetView view)
        {
            return view.Definition;
        }

        internal string GetPanelDockKeyC(KeyValuePair<string, PanelDock> pair)
        {
            return pair.Key;
        }

        internal WidgetDefinition GetDefinitionC(WidgetView view)
        {
            return view.Definition;
        }

        /// <summary>
        /// A panel counts as detached only when AttachedTo is null. An empty string still counts as
        /// attached.
        /// </summary>
        internal bool IsDetachedPanel(WorkspaceToolbarPanel panel)
        {
            return panel.AttachedTo == null;
        }
    }
}
