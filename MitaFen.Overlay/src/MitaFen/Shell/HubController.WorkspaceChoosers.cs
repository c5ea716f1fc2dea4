/*
 * Builds and renders the workspace action toolbar, two pop-up choosers anchored to it (a workspace
 * list and a two-entry add menu), and the empty-workspace help, then advances the summon gesture.
 * Render methods store the hit regions they draw in workspaceActionHits, each chooser's Hits and
 * emptyWorkspaceHits. The input handlers find targets by looking up the pointer UV in those lists,
 * so a surface matches nothing until it has been rendered. Each chooser keeps a hold hand (-1 when
 * none) and acts on trigger press and release edges, with previousTrigger marking a fresh press.
 * UpdateChoosers runs each frame: it closes choosers whose hand is lost, re-renders only when a
 * state key changes, and places them as bubbles beside the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Localization;
using MitaFen.Core;
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Scopes the shared toolbar settings to the active workspace and gets three button groups from
    /// BuildToolbarButtons; the second group is the anchor set that showAnchors reveals.
    /// closure.workspace is assigned before BuildLayout receives the closure's
    /// UpdateWorkspaceVisibility callback.
    /// </summary>
    private ActionFrame BuildActionFrame(bool showAnchors = false)
    {
        var closure = new ToolbarBuildClosure { host = this, state = workspaceToolbar.Settings };
        closure.state.SetScope(Active.Id);
        var groups = BuildToolbarButtons(true);
        if (showAnchors) closure.state.Show(groups.Item2);
        closure.workspace = Active.Id;
        return closure.state.BuildLayout(groups.Item1, groups.Item2, groups.Item3, closure.UpdateWorkspaceVisibility);
    }
    /// <summary>
    /// The width is 12 pixels of padding plus the sum of ToolbarItemWidthSelector widths over
    /// either the anchor actions or the regular actions. For example, three items reporting 38 each
    /// give 12 + 114 = 126.
    /// </summary>
    private int MeasureFrameWidth(ActionFrame frame, bool anchors = false, bool vertical = false) { var selector = new ToolbarItemWidthSelector { vertical = vertical, host = this }; return 12 + (anchors ? frame.AnchorActions : frame.Actions).Sum(selector.GetItemWidth); }
    private BitmapSource RenderWorkspaceToolbar() => RenderActionFrame(BuildActionFrame(true));
    /// <summary>
    /// Lays the buttons along one axis. tbX starts at 6 and moves forward by the button width plus
    /// a 6-pixel gap; in vertical mode it is used as the Y coordinate. Only a horizontal title is
    /// wider (ActionNameWidth + 20). For example, with a name width of 60 the title spans x 6–86
    /// and the next button starts at 92.
    /// </summary>
    private BitmapSource RenderActionFrame(ActionFrame frame)
    {
        var frameWidth = MeasureFrameWidth(frame, false, ToolbarVertical);
        // The length along the toolbar is frameWidth and the thickness is HandWristToolbarHeight;
        // the two swap when the toolbar is vertical.
        var layout = BuildRenderContext(UiStrings.WorkspaceActions(), ToolbarVertical ? HandWristToolbarHeight : frameWidth, ToolbarVertical ? frameWidth : HandWristToolbarHeight);
        var main = new List<Rect>();
        var tbX = 6.0;
        foreach (var state in frame.Actions)
        {
            double btnW = state.IsTitle && !ToolbarVertical ? ActionNameWidth + 20 : 32;
            var bounds = ToolbarVertical ? new Rect(6, tbX, 32, 32) : new Rect(tbX, 6, btnW, 32);
            main.Add(bounds);
            if (state.IsTitle)
            {
                if (ToolbarVertical)
                {
                    // A 32-pixel vertical button fits only one character. StringInfo takes the
                    // first text element, so a surrogate pair or a combining sequence stays whole.
                    // An empty name falls back to the name itself.
                    var name = new StringInfo(Active.Name);
                    var glyph = name.LengthInTextElements > 0 ? name.SubstringByTextElements(0, 1) : Active.Name;
                    layout.DrawButton(glyph, bounds, state.Invoke, false, state.Enabled, false, true, 13, false, true, false, true, null);
                }
                else if (state.Enabled) layout.DrawButton(Active.Name, bounds, state.Invoke, false, true, false, true, OpacityPaddingX, false, true, false, false, null);
                else layout.DrawLabel(Active.Name, bounds.X + 8, bounds.Y + 6, OpacityPaddingX, Palette.Text, ActionNameWidth + 2, true, true);
                // An enabled title was drawn with DrawButton, so its last hit is replaced with a
                // copy that carries the action's label and hint. A disabled title is only a label,
                // so a region with a no-op activation is added to keep that label and hint
                // findable.
                if (state.Enabled) { var ahh = layout.Hits.Count - 1; var last = layout.Hits[^1]; layout.Hits[ahh] = last with { Label = state.Label, Tooltip = state.Hint }; }
                else layout.Hits.Add(new HitRegion(bounds, DelegateCache.Instance.NoOpFloatC, false, state.Label, null, false, state.Hint, null));
            }
            else DrawToolbarAction(layout, state, bounds, ToolbarVertical);
            tbX += btnW + 6;
        }
        // The highlight and progress bar are drawn over the finished buttons. The hit list is then
        // published for the chooser handlers and UpdateChoosers to search.
        DrawHandHighlight(layout, frame, main);
        DrawKeyboardReturnProgress(layout);
        workspaceActionHits = layout.Hits;
        return layout.RenderBitmap();
    }
    private void DrawKeyboardReturnProgress(HudPainter layout)
    {
        // Draws a 2-pixel bar along the bottom of the matching button, scaled by
        // keyboardReturnProgress. For example, a 40-wide button at progress 0.5 gets a bar 18
        // pixels wide that starts 2 pixels in.
        var returnHit = layout.Hits.Find(DelegateCache.Instance.IsLabelMatch); if (returnHit is not null && keyboardReturnProgress > 0) { var bounds = returnHit.Bounds; layout.DrawFocusOutline(new Rect(bounds.X + 2, bounds.Bottom - 3, (bounds.Width - 4) * keyboardReturnProgress, 2), true, 2f, 2); }
    }
    /// <summary>
    /// The width is cached against the name and measured again only when Active.Name changes. It is
    /// the measured width including trailing whitespace at size 14, rounded up, with a minimum of
    /// 48. For example, 30.2 gives 48 and 61.3 gives 62.
    /// </summary>
    private int ActionNameWidth { get { if (measuredActionName == Active.Name) return measuredActionNameWidth; measuredActionName = Active.Name; var text = new FormattedText(Active.Name, LocalizationManager.Current.Culture, FlowDirection.LeftToRight, new Typeface(LocalizationManager.Current.FontFamily), 14, Brushes.White, Palette.A(UiStrings.WorkspaceActions())); return measuredActionNameWidth = (int)Math.Ceiling(Math.Max(text.WidthIncludingTrailingWhitespace, 48)); } }
    /// <summary>
    /// The title appears when there is more than one workspace, or when the active name differs
    /// from the string UiStrings.aRj returns.
    /// </summary>
    private bool ShowWorkspaceTitle => Project.Workspaces.Count > 1 || Active.Name != UiStrings.aRj();
    /// <summary>
    /// Counts the hits before drawing so that only hits this item adds are patched or removed. A
    /// disabled item is drawn inside a 0.4 opacity layer. In vertical mode, two specific icons get
    /// a suffix. An item with an image draws a placeholder icon and then the image inset by 7
    /// pixels. After the layer is popped, a disabled item with a SettingId keeps its hit with a
    /// no-op activation; any other disabled item loses all its hits.
    /// </summary>
    private static void DrawToolbarAction(HudPainter layout, ToolbarItem item, Rect bounds, bool vertical = false) { var hits = layout.Hits.Count; if (!item.Enabled) layout.PushOpacity(0.4); var icon = vertical && (item.Icon == UiStrings.nS() || item.Icon == UiStrings.nr()) ? item.Icon + UiStrings.aRK() : item.Icon; layout.DrawIconButton(item.Image is null ? icon : UiStrings.NS(), bounds, item.Invoke, item.Selected, item.Label, item.Hint, false); if (item.Image is not null) layout.DrawImage(item.Image, new Rect(bounds.X + 7, bounds.Y + 7, bounds.Width - 14, bounds.Height - 14)); if (layout.Hits.Count > hits) { var phs = layout.Hits.Count - 1; var last = layout.Hits[^1]; layout.Hits[phs] = last with { Icon = item.Icon, IconImage = item.Image }; } if (item.Enabled) return; layout.PopLayer(); if (item.SettingId.Length > 0 && layout.Hits.Count > hits) { var phs = layout.Hits.Count - 1; var last = layout.Hits[^1]; layout.Hits[phs] = last with { Activate = DelegateCache.Instance.NoOpFloatD }; return; } layout.Hits.RemoveRange(hits, layout.Hits.Count - hits); }
    /// <summary>
    /// Rebuilds the frame on every read, without anchors, and measures it as horizontal.
    /// </summary>
    private int HorizontalActionBarWidth => MeasureFrameWidth(BuildActionFrame(false), false, false);
    /// <summary>
    /// Auto-hide is in effect only when the workspace flag is set, PresetHideSeconds is positive
    /// and the workspace is not in keepVisible.
    /// </summary>
    private bool AutoHideEnabled => Active.AutoHide && PresetHideSeconds > 0 && !keepVisible.Contains(Active.Id);
    /// <summary>
    /// Toggles from the effective state, not the raw flag. If the flag is set but the seconds are
    /// 0, AutoHideEnabled is false, so the flag stays true and the seconds become 5. It also clears
    /// the keepVisible override and resets the idle timer.
    /// </summary>
    private void ToggleAutoHide() { Active.AutoHide = !AutoHideEnabled; if (Active.AutoHide && PresetHideSeconds == 0) PresetHideSeconds = 5; keepVisible.Remove(Active.Id); idle.Reset(); nextUi = nextAccessories = 0; }
    /// <summary>
    /// The content holds one row per workspace (at least one), and the visible height is capped at
    /// five rows. For example, with 8 workspaces and a row height of 30, the content is 244 and the
    /// layout is 166, so the list scrolls.
    /// </summary>
    private void LayoutPresetChooser() { var count = Math.Max(1, Project.Workspaces.Count); presetChooser.LayoutWidth = 220; presetChooser.ContentHeight = count * ChooserRowHeight + 4; presetChooser.LayoutHeight = Math.Min(count, 5) * ChooserRowHeight + 16; }
    /// <summary>
    /// Content and layout heights come from the same row count, so they differ only by their fixed
    /// padding.
    /// </summary>
    private void LayoutAddChooser(int rows = 2) { addChooser.LayoutWidth = 200; addChooser.ContentHeight = rows * ChooserRowHeight + 4; addChooser.LayoutHeight = rows * ChooserRowHeight + 16; }
    /// <summary>
    /// Clearing Hits keeps a closed chooser's stale rows from matching a later release.
    /// </summary>
    private void ClosePresetChooser() { presetHoldHand = -1; presetChooser.Open = false; presetChooser.Visible = false; presetChooser.Surface?.SetVisible(false); presetChooser.Hits.Clear(); }
    private void CloseAddChooser() { addHoldHand = -1; addChooser.Open = false; addChooser.Visible = false; addChooser.Surface?.SetVisible(false); addChooser.Hits.Clear(); }
    /// <summary>
    /// Opening closes the preset chooser first, so only one chooser is open at a time. Dirty and
    /// Scroll = 0 force a fresh render from the top.
    /// </summary>
    private void ToggleAddChooser() { if (addChooser.Open) CloseAddChooser(); else { ClosePresetChooser(); ClearOpacityTarget(null); LayoutAddChooser(2); addChooser.Open = true; addChooser.Dirty = true; addChooser.Scroll = 0; } nextUi = nextAccessories = 0; }
    /// <summary>
    /// The second choice clears widgetMenuOpen before it calls ToggleWidgetMenu. A choice matching
    /// neither option only closes the chooser.
    /// </summary>
    private void RunAddChoice(string choice) { CloseAddChooser(); if (choice == UiStrings.ob()) ReloadSources(); else if (choice == UiStrings.sk()) { if (widgetMenuOpen) widgetMenuOpen = false; ToggleWidgetMenu(); } nextUi = nextAccessories = 0; }
    private void SelectWorkspaceFromChooser(Guid workspaceId) { ClosePresetChooser(); SelectWorkspace(workspaceId); nextUi = nextAccessories = 0; }
    /// <summary>
    /// Returns true when this handler consumed the input. With no hold, a fresh trigger on the add
    /// action, with no grip and no drag, either closes an open chooser or opens it at once and
    /// claims the hand. While this hand holds it, a held trigger is consumed, and a grip or a drag
    /// cancels. On release, a matching row runs its choice.
    /// </summary>
    private bool HandleAddChooserInput(int hand, ControllerState input, PointerHit hit, double now)
    {
        var actionHit = hit?.Kind == UiStrings.WorkspaceActions() ? HudPainter.FindHitAt(workspaceActionHits, hit.Uv.X, hit.Uv.Y, ActionBarWidth, ActionBarHeight) : null;
        var addOpenAction = actionHit is not null && (actionHit.Label == UiStrings.aQe() || actionHit.Label == UiStrings.aQE() || actionHit.Icon == UiStrings.Np());
        if (addHoldHand < 0)
        {
            // A fresh trigger anywhere except the chooser or the add button dismisses an open
            // chooser.
            if (addChooser.Open && input.Trigger && !previousTrigger[hand] && hit?.Kind != UiStrings.AddChooser() && !addOpenAction) CloseAddChooser();
            if (!addOpenAction || !input.Trigger || previousTrigger[hand] || input.Grip || dragHand >= 0) return false;
            if (addChooser.Open) { CloseAddChooser(); waitForRelease[hand] = true; nextAccessories = 0; return true; }
            ClosePresetChooser(); ClearOpacityTarget(null); LayoutAddChooser(2); addHoldHand = hand; addChooser.Open = true; addChooser.Dirty = true; addChooser.Scroll = 0; PulseHaptic(hand); nextAccessories = 0; return true;
        }
        // Another hand is consumed only while it pulls the trigger on the add action.
        if (addHoldHand != hand) return addOpenAction && input.Trigger;
        // Cancelling sets waitForRelease, so the still-held trigger does not also act elsewhere.
        if (input.Grip || dragHand >= 0) { CloseAddChooser(); waitForRelease[hand] = true; return true; }
        if (input.Trigger) return true;
        addHoldHand = -1;
        if (hit?.Kind == UiStrings.AddChooser()) { var row = HudPainter.FindHitAt(addChooser.Hits, hit.Uv.X, hit.Uv.Y, GetLayoutWidth(addChooser), GetWidgetHeight(addChooser)); if (row is not null && (row.Label == UiStrings.ob() || row.Label == UiStrings.sk())) { RunAddChoice(row.Label); return true; } }
        // Releasing over the add button or the chooser leaves it open, so a click opens it and a
        // second click can pick a row.
        if (!addOpenAction && hit?.Kind != UiStrings.AddChooser()) CloseAddChooser();
        return true;
    }
    /// <summary>
    /// Differs from the add chooser: a press only starts a timer. Holding for 450 units of now
    /// opens the list, and releasing sooner switches to the next workspace. While the trigger is
    /// held, stick scroll beyond a 0.3 deadzone moves the list.
    /// </summary>
    private bool HandlePresetChooserInput(int hand, ControllerState input, PointerHit hit, double now)
    {
        var presetOpenAction = hit?.Kind == UiStrings.WorkspaceActions() && HudPainter.FindHitAt(workspaceActionHits, hit.Uv.X, hit.Uv.Y, ActionBarWidth, ActionBarHeight)?.Label == UiStrings.aqz();
        if (presetHoldHand < 0)
        {
            if (presetChooser.Open && input.Trigger && !previousTrigger[hand] && hit?.Kind != UiStrings.PresetChooser() && !presetOpenAction) ClosePresetChooser();
            if (!presetOpenAction || !input.Trigger || previousTrigger[hand] || input.Grip || dragHand >= 0) return false;
            if (presetChooser.Open) { ClosePresetChooser(); waitForRelease[hand] = true; return true; }
            // presetScrollAt starts at the press time so that the first scroll step has a small
            // dt.
            CloseAddChooser(); presetHoldHand = hand; presetHoldStarted = presetScrollAt = now; return true;
        }
        if (presetHoldHand != hand) return presetOpenAction && input.Trigger;
        if (input.Grip || dragHand >= 0) { ClosePresetChooser(); waitForRelease[hand] = true; return true; }
        if (input.Trigger)
        {
            if (now - presetHoldStarted >= 450 && !presetChooser.Open) { CloseAddChooser(); ClearOpacityTarget(null); LayoutPresetChooser(); presetChooser.Open = true; presetChooser.Dirty = true; presetChooser.Scroll = 0; PulseHaptic(hand); }
            // dt is clamped to 0–50, so a long gap between frames cannot jump the list. For
            // example, a scroll of 1.0 over dt 16 lowers Scroll by 9.6.
            var dt = Math.Clamp(now - presetScrollAt, 0, 50);
            presetScrollAt = now;
            if (presetChooser.Open && Math.Abs(input.Scroll) > 0.3) SetWidgetScroll(presetChooser, presetChooser.Scroll - input.Scroll * 0.6 * dt);
            return true;
        }
        presetHoldHand = -1;
        if (!presetChooser.Open) { if (presetOpenAction) SwitchToNextWorkspace(); return true; }
        // Row labels are workspace Guid strings written by RenderPresetChooser, so parsing one
        // gives the workspace to select.
        if (hit?.Kind == UiStrings.PresetChooser()) { var row = HudPainter.FindHitAt(presetChooser.Hits, hit.Uv.X, hit.Uv.Y, GetLayoutWidth(presetChooser), GetWidgetHeight(presetChooser)); if (row is not null && Guid.TryParse(row.Label, out var workspace)) { SelectWorkspaceFromChooser(workspace); return true; } }
        if (!presetOpenAction && hit?.Kind != UiStrings.PresetChooser()) ClosePresetChooser();
        return true;
    }
    /// <summary>
    /// After the list is drawn, each new hit is mapped to a row from its Y position: floor((y −
    /// viewport.Y + scroll) / rowHeight). For example, with viewport.Y 8, scroll 0, y 38 and row
    /// height 30, the row is 1. Its label is replaced with the choice string that the input handler
    /// compares. The scroll meter is drawn only when the content is taller than the viewport.
    /// </summary>
    private BitmapSource RenderAddChooser() { var choices = new (string Action, string Hint)[] { (UiStrings.ob(), UiStrings.apB()), (UiStrings.sk(), UiStrings.aRk()) }; LayoutAddChooser(choices.Length); var width = GetLayoutWidth(addChooser); var height = GetWidgetHeight(addChooser); var layout = BuildRenderContext(UiStrings.AddChooser(), width, height); var viewport = GetContentRect(addChooser); addChooser.Scroll = Math.Clamp(addChooser.Scroll, 0, GetMaxScroll(addChooser)); var entries = choices.Select(CreateLabeledItem).ToArray(); var start = layout.Hits.Count; layout.DrawItemList(viewport, entries, addChooser.Scroll, ChooserRowHeight, false, UiStrings.Bx(), false, false); foreach (var hit in layout.Hits.Skip(start).ToArray()) { var row = (int)Math.Floor((hit.Bounds.Y - viewport.Y + addChooser.Scroll) / ChooserRowHeight); if (row >= 0 && row < choices.Length) { var phsin = layout.Hits.IndexOf(hit); layout.Hits[phsin] = hit with { Label = choices[row].Action, Tooltip = choices[row].Hint }; } } if (addChooser.ContentHeight > viewport.Height) layout.DrawMeter(GetTrackRect(addChooser), addChooser.Scroll, addChooser.ContentHeight, viewport.Height, false); addChooser.Hits = layout.Hits; CapturePaintState(addChooser); return layout.RenderBitmap(); }
    /// <summary>
    /// Returns null when nothing changed. The key holds the hovered row label, hoverPressed and the
    /// localization revision. It also re-renders when Dirty is set, when the theme reference
    /// changes, while controls move, and once more after motion stops through
    /// addChooserMotionPending.
    /// </summary>
    private BitmapSource RefreshAddChooser() { LayoutAddChooser(2); var hover = hoverKind == UiStrings.AddChooser() ? HudPainter.FindHitAt(addChooser.Hits, hoverUv.X, hoverUv.Y, GetLayoutWidth(addChooser), GetWidgetHeight(addChooser))?.Label ?? UiStrings.Bx() : UiStrings.Bx(); var state = $"{hover}{UiStrings.Ke()}{hoverPressed}{UiStrings.jr()}{LocalizationManager.Current.Revision}"; if (state == addChooserState && !addChooser.Dirty && ReferenceEquals(addChooserTheme, theme) && !ControlsMoving && !addChooserMotionPending) return null; var image = RenderAddChooser(); addChooserState = state; addChooserTheme = theme; addChooser.Dirty = false; addChooserMotionPending = ControlsMoving; return image; }
    /// <summary>
    /// Uses the same row mapping as the add chooser, but labels rows with workspace ids and uses
    /// workspace names as tooltips.
    /// </summary>
    private BitmapSource RenderPresetChooser() { LayoutPresetChooser(); var width = GetLayoutWidth(presetChooser); var height = GetWidgetHeight(presetChooser); var layout = BuildRenderContext(UiStrings.PresetChooser(), width, height); var viewport = GetContentRect(presetChooser); presetChooser.Scroll = Math.Clamp(presetChooser.Scroll, 0, GetMaxScroll(presetChooser)); var entries = Project.Workspaces.Select(CreateWorkspaceItem).ToArray(); var start = layout.Hits.Count; layout.DrawItemList(viewport, entries, presetChooser.Scroll, ChooserRowHeight, false, UiStrings.Bx(), false, false); foreach (var hit in layout.Hits.Skip(start).ToArray()) { var row = (int)Math.Floor((hit.Bounds.Y - viewport.Y + presetChooser.Scroll) / ChooserRowHeight); if (row >= 0 && row < Project.Workspaces.Count) { var phsin = layout.Hits.IndexOf(hit); layout.Hits[phsin] = hit with { Label = Project.Workspaces[row].Id.ToString(), Tooltip = Project.Workspaces[row].Name }; } } if (presetChooser.ContentHeight > viewport.Height) layout.DrawMeter(GetTrackRect(presetChooser), presetChooser.Scroll, presetChooser.ContentHeight, viewport.Height, false); presetChooser.Hits = layout.Hits; CapturePaintState(presetChooser); return layout.RenderBitmap(); }
    /// <summary>
    /// Measures the content height in a provisional 216-tall context, then builds a context sized
    /// to the content plus 28 pixels of padding on each side. For example, content 150 tall gives a
    /// height of 206.
    /// </summary>
    private BitmapSource RenderEmptyWorkspaceHelp() { var help = new StackPanel2 { Gap = 20 }; help.AddChild(new TextBlock2(UiStrings.aRL(), 22, false, false)); help.AddChild(new TextBlock2(UiStrings.aRl(), HelpGap, false, false)); help.AddChild(new ActionGrid(new[] { new ActionItem(UiStrings.aRM(), ShowWarningNotice, false, true, false, UiStrings.Bx()) }, int.MaxValue, false)); const double padding = 28; var layout = BuildRenderContext(UiStrings.EmptyWorkspace(), WidgetWidth, 216); var contentHeight = help.GetSize(layout, WidgetWidth - 2 * padding); layout.RenderBitmap(); layout = BuildRenderContext(UiStrings.EmptyWorkspace(), WidgetWidth, (int)Math.Ceiling(contentHeight + 2 * padding)); help.ArrangeItem(layout, new Rect(padding, padding, WidgetWidth - 2 * padding, contentHeight)); emptyWorkspaceHits = layout.Hits; return layout.RenderBitmap(); }
    /// <summary>
    /// The key also includes the joined workspace descriptions and the active id, so adding,
    /// renaming or switching a workspace causes a re-render.
    /// </summary>
    private BitmapSource RefreshPresetChooser() { LayoutPresetChooser(); var hover = hoverKind == UiStrings.PresetChooser() ? HudPainter.FindHitAt(presetChooser.Hits, hoverUv.X, hoverUv.Y, GetLayoutWidth(presetChooser), GetWidgetHeight(presetChooser))?.Label ?? UiStrings.Bx() : UiStrings.Bx(); var workspaceNames = string.Join(';', Project.Workspaces.Select(DelegateCache.Instance.DescribeWorkspace)); var state = workspaceNames + $"{UiStrings.jr()}{Active.Id}{UiStrings.jr()}{hover}{UiStrings.Ke()}{hoverPressed}{UiStrings.jr()}{LocalizationManager.Current.Revision}"; if (state == presetChooserState && !presetChooser.Dirty && ReferenceEquals(presetChooserTheme, theme) && !ControlsMoving && !presetChooserMotionPending) return null; var image = RenderPresetChooser(); presetChooserState = state; presetChooserTheme = theme; presetChooser.Dirty = false; presetChooserMotionPending = ControlsMoving; return image; }
    /// <summary>
    /// Closing runs before placement so that a chooser whose hand was lost, or whose bar is hidden
    /// or being dragged, is not shown this frame. Surfaces are created on first use with order 63.
    /// </summary>
    private void UpdateChoosers(double now)
    {
        // A hand marked waitForRelease by a cancel path also closes the chooser it holds.
        if (presetHoldHand >= 0) { var hand = hands[presetHoldHand]; if (!hand.Valid || !hand.Bound || !hand.AimAvailable || waitForRelease[presetHoldHand]) ClosePresetChooser(); }
        if (addHoldHand >= 0) { var hand = hands[addHoldHand]; if (!hand.Valid || !hand.Bound || !hand.AimAvailable || waitForRelease[addHoldHand]) CloseAddChooser(); }
        if (!WorkspaceBarVisible || dragHand >= 0) { ClosePresetChooser(); CloseAddChooser(); }
        var edge = GetPanelEdge(UiStrings.FrameWindow(), ToolbarEdge);
        if (presetChooser.Open && workspaceActions is { Visible: true } presetActions)
        {
            var surface = presetChooser.Surface ??= new OverlaySurface(UiStrings.PresetChooser(), 63);
            if (RefreshPresetChooser() is { } image) surface.UploadBitmap(image);
            var hit = workspaceActionHits.FirstOrDefault(DelegateCache.Instance.IsLabelMatchAlt);
            var x = GetLayoutWidth(presetChooser); var y = GetWidgetHeight(presetChooser);
            // The bubble is anchored on the toolbar hit found by the predicate, which may be null.
            // Its world width converts the chooser's pixel width using the toolbar's Width /
            // LogicalWidth ratio. For example, 220 pixels on a toolbar 0.3 wide with 300 logical
            // units gives 0.22.
            surface.SetPlacement(ComputeBubblePose(presetActions, hit, x, y, edge), x * presetActions.Width / presetActions.LogicalWidth, 1f);
            surface.SetVisible(true); presetChooser.Visible = true;
        }
        if (addChooser.Open && workspaceActions is { Visible: true } addActions)
        {
            var surface = addChooser.Surface ??= new OverlaySurface(UiStrings.AddChooser(), 63);
            if (RefreshAddChooser() is { } image) surface.UploadBitmap(image);
            var hit = workspaceActionHits.FirstOrDefault(DelegateCache.Instance.IsLabelOrIconMatch);
            var x = GetLayoutWidth(addChooser); var y = GetWidgetHeight(addChooser);
            surface.SetPlacement(ComputeBubblePose(addActions, hit, x, y, edge), x * addActions.Width / addActions.LogicalWidth, 1f);
            surface.SetVisible(true); addChooser.Visible = true;
        }
        // Help shows only in the Visible phase with no windows and no source picker.
        var empty = gesture.Phase == WorkspacePhase.Visible && Active.Windows.Count == 0 && sourcePicker == UiStrings.Bx();
        if (empty)
        {
            emptyWorkspace ??= new OverlaySurface(UiStrings.EmptyWorkspace(), FloatingPanelOrder);
            // The help bitmap is uploaded only on the first frame, after a language revision
            // change or after a theme change.
            if (emptyWorkspace.Frames == 0 || emptyWorkspaceLanguage != LocalizationManager.Current.Revision || !ReferenceEquals(emptyWorkspaceTheme, theme))
            {
                emptyWorkspace.UploadBitmap(RenderEmptyWorkspaceHelp());
                emptyWorkspaceLanguage = LocalizationManager.Current.Revision;
                emptyWorkspaceTheme = theme;
            }
            // Placed 0.01 in front of the workspace offset pose, 0.65 wide.
            emptyWorkspace.SetPlacement(MatrixMath.Translate(GetWorkspaceOffsetPose(), 0f, 0f, 0.01f), 0.65f, 1f);
        }
        // The null check covers frames before the help was first needed; once created, the surface
        // is hidden whenever the workspace is not empty.
        emptyWorkspace?.SetVisible(empty);
    }
    /// <summary>
    /// Uses the gesture's single-hand owner, or else the follow target's hand (0 left, 1 right). -1
    /// means either hand may cancel.
    /// </summary>
    private int PlacementCancelHand => gesture.SingleHandOwner >= 0 ? gesture.SingleHandOwner : SharedOptions.Follow switch { FollowTarget.LeftHand => 0, FollowTarget.RightHand => 1, _ => -1 };
    /// <summary>
    /// In Preview, a fresh right-click on the cancel hand resets the workspace, gesture and
    /// placement, and makes both hands wait for release. Otherwise the grip and trigger input goes
    /// to gesture.Update.
    /// </summary>
    private void UpdateGesture(double now, bool active)
    {
        var previousPhase = gesture.Phase;
        // The cancel check reads hands, while the gesture is fed from controllerBindingRawHands
        // when that is set.
        var inputHands = controllerBindingRawHands ?? hands;
        var cancel = false;
        if (active && previousPhase == WorkspacePhase.Preview)
        {
            var cancelHand = PlacementCancelHand;
            for (var handIndex = 0; handIndex < 2; handIndex++) if ((cancelHand < 0 || cancelHand == handIndex) && hands[handIndex].Valid && hands[handIndex].Bound && hands[handIndex].RightClick && !previousRightClick[handIndex]) cancel = true;
        }
        if (cancel)
        {
            ResetWorkspace();
            gesture.Cancel(); ResetPlacementState();
            waitForRelease[0] = waitForRelease[1] = true;
        }
        else
        {
            SyncSummonProjectState();
            // When two-hand summon is on and both hands share a summon mode, the project's
            // single-hand settings pass straight through.
            if (twoHandSummonEnabled && handSummonMode[0] == handSummonMode[1]) gesture.Update(now, inputHands[0].Grip, inputHands[1].Grip, SharedOptions.Follow, active, Project.SingleHandMode, inputHands[0].Trigger, inputHands[1].Trigger, inputHands[0].Valid && inputHands[0].Bound, inputHands[1].Valid && inputHands[1].Bound, Project.SingleHandGripOnly);
            else
            {
                // Otherwise each hand is decided on its own. When both bound hands grip, both
                // follow twoHandSummonEnabled; otherwise each hand follows its own non-zero mode.
                // Mode 1 on either hand means single-hand mode, in which a mode-2 hand uses its
                // grip as its trigger. For example, modes [1, 2] make hand 1's trigger its grip
                // and pass false as the last argument.
                var bound0 = inputHands[0].Valid && inputHands[0].Bound;
                var bound1 = inputHands[1].Valid && inputHands[1].Bound;
                var twoHandGrip = bound0 && bound1 && inputHands[0].Grip && inputHands[1].Grip;
                var modeSummon = handSummonMode[0] != 0 || handSummonMode[1] != 0;
                var desired0 = twoHandGrip ? twoHandSummonEnabled : handSummonMode[0] != 0;
                var desired1 = twoHandGrip ? twoHandSummonEnabled : handSummonMode[1] != 0;
                var singleHandMode = handSummonMode[0] == 1 || handSummonMode[1] == 1;
                var trigger0 = singleHandMode && handSummonMode[0] == 2 ? inputHands[0].Grip : inputHands[0].Trigger;
                var trigger1 = singleHandMode && handSummonMode[1] == 2 ? inputHands[1].Grip : inputHands[1].Trigger;
                gesture.Update(now, desired0 && inputHands[0].Grip, desired1 && inputHands[1].Grip, SharedOptions.Follow, active, modeSummon, trigger0, trigger1, bound0 && desired0, bound1 && desired1, !singleHandMode && modeSummon);
            }
        }
        // When the phase changes, placement and toolbars reset, and entering Preview expands the
        // collapsed toolbar panel.
        if (previousPhase != gesture.Phase) { ResetPlacementState(); HideWindowToolbar(); workspaceToolbar.Settings.Hide(); if (gesture.Phase == WorkspacePhase.Preview) { var barB = FindHandPanel(UiStrings.FrameWindow()); if (barB is not null) barB.Collapsed = false; } }
        // A layout drag cannot survive an inactive frame or a phase change.
        if (!active || previousPhase != gesture.Phase) CancelLayoutDrag();
        // Back in Hidden the keyboard hides fully only when no visible target still uses it.
        if (previousPhase != gesture.Phase && gesture.Phase == WorkspacePhase.Hidden) { SetWristExpanded(false); FinishDrag(); ReleasePress(true); if (ResolveVisibleTarget(UiStrings.KeyboardWindow()).Length == 0) HideKeyboard(); edit = false; }
    }
    /// <summary>
    /// The keyboard counts as focused only while it is open and at least one hand's aim matches
    /// HasMatchingAimKind.
    /// </summary>
    private bool KeyboardFocused => keyboardOpen && hands.Any(HasMatchingAimKind);
    /// <summary>
    /// Walks the dock parent chain at most Links.Count + 1 steps, so a cycle still ends. The frame
    /// window counts as the toolbar, and so does the keyboard while it is docked. An id with the
    /// UiStrings.Wk prefix and a Guid from index 7 stops the walk and answers whether the active
    /// workspace owns that window.
    /// </summary>
    private bool IsAnchoredToToolbar(string panelId) { for (int depth = 0; panelId is not null && depth <= panelDocks.Links.Count; panelId = panelDocks.Links.TryGetValue(panelId, out var dock) ? dock.Parent : null, depth++) { if (panelId == UiStrings.FrameWindow() || panelId == UiStrings.KeyboardWindow() && keyboardDocked) return true; if (panelId.StartsWith(UiStrings.Wk(), StringComparison.Ordinal) && Guid.TryParse(panelId.AsSpan(7), out var id)) return Active.Windows.Any(window => window.Id == id); } return false; }
}
