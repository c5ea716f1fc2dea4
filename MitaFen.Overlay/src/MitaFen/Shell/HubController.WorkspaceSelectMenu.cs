/*
 * Builds the hub's selection popup by collecting a list of labelled choices for the popup kind,
 * sizing and placing it inside the settings surface, and drawing it with a fade in or out. Also
 * saves and reloads per-workspace widget placements, and levels panel poses against the user's
 * head yaw, with a throttled haptic pulse when snapping engages or releases. The snap helpers form
 * a chain: workspace and panel snaps call the head-adaptive snap, which calls the pure yaw
 * alignment and the pulse throttle. It also reads and writes versioned sections in the project's
 * additional data, and detail-size reads are cached against the raw JSON element they came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// The kind comes from workspaceSelect, or from workspaceSelectClosing while the close
    /// animation runs, so a fading popup keeps its last contents. Each choice pairs a label, a
    /// selected flag compared against the live setting, and the action run when its row is picked.
    /// </summary>
    private void BuildWorkspaceSelectMenu(HudPainter ui)
    {
        var currentKind = workspaceSelect;
        var closing = WorkspaceSelectClosing;
        // When the kind equals the Bx() value and no close is pending, nothing is drawn and no hit
        // regions are added.
        if (currentKind == UiStrings.Bx() && !closing) return;
        var kind = closing ? workspaceSelectClosing! : currentKind!;
        var choices = new List<(string Label, bool Selected, Action Run)>();
        if (kind == UiStrings.ch())
        {
            // The eT() choice comes first, then one row per available language under its native
            // name; a row is marked selected when Selection matches its code.
            choices.Add((LocalizationManager.Lookup(UiStrings.Tp()), LocalizationManager.Selection == UiStrings.eT(), () =>
            {
                LocalizationManager.SelectLanguage(UiStrings.eT());
            }));
            foreach (var item in LocalizationManager.Available)
            {
                var option = item.Code;
                choices.Add((item.NativeName, LocalizationManager.Selection == option, () =>
                {
                    LocalizationManager.SelectLanguage(option);
                }));
            }
        }
        else if (kind == UiStrings.aRp())
            foreach (var item in Project.Workspaces) choices.Add((item.Name, item == Active, () => SelectWorkspace(item.Id)));
        else if (kind == UiStrings.aOr())
            foreach (var item in Active.Windows) choices.Add(((item.Visible ? UiStrings.Bx() : LocalizationManager.Translate(UiStrings.aRR())) + WindowLabel(item), item == selected, () => SelectWindow(item)));
        else if (kind == UiStrings.agc()) { choices.Add((UiStrings.aLZ(), !Active.StageMode, () => PatchActive(w => w.StageMode = false))); choices.Add((UiStrings.aLz(), Active.StageMode, () => PatchActive(w => w.StageMode = true))); }
        else if (kind == UiStrings.We()) { for (var edge = 0; edge < 4; edge++) { var value = edge; choices.Add((GetStageEdgeName(value), StageEdge == value, () => PatchActive(w => w.StageListEdge = value))); } }
        else if (kind == UiStrings.aRr()) { for (var edge = 0; edge < 4; edge++) { var value = edge; choices.Add((GetStageEdgeName(value), Active.ToolbarEdge == value, () => PatchActive(w => w.ToolbarEdge = value))); } }
        else if (kind == UiStrings.aRS())
        {
            // Edges 0 and 1 use one set of alignment names and edges 2 and 3 another, sharing the
            // middle name; for example, ToolbarEdge 3 gives aRs(), aRT(), aRt().
            var names = Active.ToolbarEdge < 2 ? new[] { UiStrings.aRU(), UiStrings.aRT(), UiStrings.aRu() } : [UiStrings.aRs(), UiStrings.aRT(), UiStrings.aRt()];
            for (var align = 0; align < 3; align++) { var value = align; choices.Add((names[align], Active.ToolbarAlignment == value, () => PatchActive(w => w.ToolbarAlignment = value))); }
        }
        else if (kind == UiStrings.aRV())
        {
            var names = new[] { UiStrings.XT(), UiStrings.Xt(), UiStrings.XU() };
            for (var layoutIndex = 0; layoutIndex < names.Length; layoutIndex++) { var value = layoutIndex; choices.Add((names[layoutIndex], KeyboardLayout == value, () => SetKeyboardLayout(value))); }
        }
        else if (kind == UiStrings.aRv())
        {
            // Offers panel counts 1 to 3, labelled with the number itself.
            for (var count = 1; count <= 3; count++) { var value = count; choices.Add((value.ToString(), WristPanelCount == value, () => PatchActive(w => SetWristPanelCount(value)))); }
        }
        else if (kind.StartsWith(UiStrings.aRW(), StringComparison.Ordinal) && int.TryParse(kind[UiStrings.aRW().Length..], out var slot) && slot is >= 0 and < 3)
        {
            // The slot comes from the characters after the prefix and is checked to be 0–2
            // before it indexes WristMetrics.
            foreach (var metric in Enum.GetValues<WristMetric>()) { var value = metric; choices.Add((MetricTitle(value), Project.WristMetrics[slot] == value, () => AssignMetric(slot, value))); }
        }
        else if (kind == UiStrings.aRw()) { choices.Add((UiStrings.akV(), !Project.DesktopTouchMode, () => Touch(false))); choices.Add((UiStrings.akv(), Project.DesktopTouchMode, () => Touch(true))); }
        else if (kind == UiStrings.aRX() || kind == UiStrings.aRx())
        {
            var primary = kind == UiStrings.aRX();
            foreach (var action in Enum.GetValues<GrabStickAction>())
            {
                // The primary grab-stick list leaves out None, so only the secondary stick can be
                // unassigned.
                if (primary && action == GrabStickAction.None) continue;
                choices.Add((GetGrabStickLabel(action), (primary ? Project.PrimaryGrabStick : Project.SecondaryGrabStick) == action, () => SetGrabStickAction(primary, action)));
            }
        }
        else if (kind == UiStrings.aRQ())
        {
            var custom = IsCustomSummonMode;
            // In custom mode the value is -1, so none of the three standard rows is selected, and
            // an extra always-selected row with an empty action shows the custom label.
            var selectedValue = custom ? -1 : GetHandSummonMode(0);
            choices.Add((LocalizationManager.Lookup(UiStrings.akX()), selectedValue == 0, () => SetSingleHandMode(false)));
            choices.Add((LocalizationManager.Lookup(UiStrings.akx()), selectedValue == 1, () => SetSingleHandMode(true, false)));
            choices.Add((LocalizationManager.Lookup(UiStrings.aPh()), selectedValue == 2, () => SetSingleHandMode(true, true)));
            if (custom) choices.Add((CustomSummonLabel, true, () => { }));
        }
        // These prefix checks are separate ifs after the chain, so each matching prefix appends
        // its own options to the same list.
        if (kind.StartsWith(UiStrings.Wr(), StringComparison.Ordinal)) AppendExtensionOptions(kind, choices);
        if (kind.StartsWith(UiStrings.aRq(), StringComparison.Ordinal)) FillToolbarOptions(kind, choices);
        if (kind.StartsWith(UiStrings.ajG(), StringComparison.Ordinal)) BuildOptions(kind, choices);

        // Width is at least 240; an anchor 180 wide still gives a 240-wide popup.
        var contentWidth = Math.Max(240, workspaceSelectAnchor.Width);
        double rowHeight = 40;
        var natural = choices.Count * rowHeight;
        if (kind.StartsWith(UiStrings.aRq(), StringComparison.Ordinal) || kind.StartsWith(UiStrings.ajG(), StringComparison.Ordinal))
        {
            // For the two prefixed kinds, width grows to the widest label at size 17 plus 48 and a
            // small gap, capped at SettingsWidth - 48.
            contentWidth = Math.Min(SettingsWidth - 48, Math.Max(contentWidth, (choices.Count == 0 ? 0 : choices.Max(c => ui.MeasureTextWidth(c.Label, 17, false))) + 48 + ui.Metrics.SmallGap));
            var layoutWidth = Math.Max(1, contentWidth - 3 * ui.Metrics.SmallGap - ui.Metrics.ScrollbarWidth - 32);
            // Rows grow to the tallest wrapped label plus 16 but never below 40; three labels at
            // most 30 tall give 46-high rows and natural 138.
            rowHeight = Math.Max(rowHeight, (choices.Count == 0 ? 0 : choices.Max(c => ui.MeasureTextHeight(c.Label, layoutWidth, 17, false))) + 16);
            natural = choices.Count * rowHeight;
        }
        // Page 6 starts the popup area 24 from the top; other pages start at the settings
        // viewport.
        var popupTop = page == 6 ? 24 : settingsContentViewport.Top;
        var popupBottom = SettingsHeight - 24;
        // Adds 16 of padding but is capped to the free space, never below 56; five 40-high rows
        // give 216, or 150 if only 150 is free.
        var height = Math.Min(natural + 16, Math.Max(56, popupBottom - popupTop));
        // Keeps a 24 margin on the left and right of the settings surface.
        var x = Math.Clamp(workspaceSelectAnchor.X, 24, SettingsWidth - contentWidth - 24);
        // Opens 5 below the anchor and moves up so the bottom stays above popupBottom; the
        // Math.Max lets the top bound win when the popup is taller than the space.
        var y = Math.Clamp(workspaceSelectAnchor.Bottom + 5, popupTop, Math.Max(popupTop, popupBottom - height));
        var bounds = new Rect(x, y, contentWidth, height);
        workspaceSelectPopup = bounds;
        // A scrollbar is requested only when content exceeds the inner height, which is height
        // minus the 16 padding.
        var layout = ConfigurationLayout.Create(bounds, ui.Metrics, false, natural > height - 16);
        // Re-clamped each frame so the offset never scrolls past the last row, even after the list
        // shrinks.
        workspaceSelectOffset = Math.Clamp(workspaceSelectOffset, 0, Math.Max(0, natural - layout.Rows.Height));
        workspacePopupRegion = new(layout.Rows, layout.Track, natural, workspaceSelectOffset);
        // Hits already registered under the popup are removed so clicks reach only the popup;
        // start marks where its own hits begin.
        ui.RemoveHitsInside(bounds);
        var start = ui.Hits.Count;
        // Progress is eased over 130 on open and 90 on close in FrameTime units; ReducedMotion
        // jumps to full at once. Opacity rises from 0.25 to 1 when opening and falls from 1 to 0
        // when closing.
        var amount = ReducedMotion ? 1 : ValueAnimator.Ease((FrameTime - workspaceSelectChanged) / (closing ? 90 : 130));
        ui.PushOpacity(closing ? 1 - amount : 0.25 + 0.75 * amount);
        ui.DrawPopupFrame(bounds);
        ui.DrawItemList(layout.Rows, choices.Select(c => new HudPainter.MenuItem(c.Label, c.Run, c.Selected)).ToArray(), workspaceSelectOffset, rowHeight, false, UiStrings.Bx(), false, kind.StartsWith(UiStrings.aRq(), StringComparison.Ordinal) || kind.StartsWith(UiStrings.ajG(), StringComparison.Ordinal));
        ui.DrawMeter(layout.Track, workspaceSelectOffset, natural, layout.Rows.Height, false);
        ui.PopLayer();
        // While closing, the row hits are replaced by one hit over the whole bounds with an empty
        // action, so the fading popup still absorbs clicks without running any choice.
        if (closing) { ui.Hits.RemoveRange(start, ui.Hits.Count - start); ui.Hits.Add(new(bounds, v => { }, false, UiStrings.Bx(), null, false, UiStrings.Bx(), null)); }
    }

    /// <summary>
    /// Does nothing until a restore has set widgetScopeReady; placements are applied and docks
    /// saved before the workspace scope is remembered.
    /// </summary>
    private void RememberWidgetScope()
    {
        if (!widgetScopeReady) return;
        ApplyAllPlacements();
        if (panelDocksLoaded) SavePanelDocks(false);
        WorkspaceWidgets.Remember(Project, Active);
    }

    /// <summary>
    /// Marks the scope ready, so later calls to RememberWidgetScope can save; refresh false skips
    /// ResetWidgets.
    /// </summary>
    private void RestoreWidgetScope(bool refresh = true)
    {
        WorkspaceWidgets.Restore(Project, Active);
        widgetScopeReady = true;
        ResetWindowLayouts();
        if (refresh) ResetWidgets();
    }

    private void ReloadWidgetPlacements()
    {
        WorkspaceWidgets.Restore(Project, Active);
        // Links are cleared and docks marked unloaded so SyncPanelDocks rebuilds them from the
        // restored data.
        panelDocks.Links.Clear();
        panelDocksLoaded = false;
        SyncPanelDocks();
        foreach (var pair in widgetViews)
        {
            var widget = pair.Value;
            // Widgets without a stored placement or layout keep their current values.
            if (Project.WidgetPlacements.TryGetValue(widget.Definition.Id, out var placement))
            {
                widget.Open = placement.Open;
                widget.Pose = ToMatrix(placement.Pose);
                widget.Scale = placement.Scale;
                widget.Pinned = placement.Pinned;
                widget.AutoHide = placement.AutoHide;
                widget.Opacity = placement.Opacity;
            }
            if (Project.WidgetLayouts.TryGetValue(widget.Definition.Id, out var layout))
            { widget.LayoutWidth = layout.Width; widget.LayoutHeight = layout.Height; }
            if (FindHandPanel(pair.Key) is {} hand) RefreshHandPanel(hand);
            widget.ResizeFromTopLeft = false;
            widget.Dirty = true;
            // Marking dirty, bumping Generation and resetting the toolbar's painted value force a
            // full repaint of each widget.
            widget.Generation++;
            widget.Toolbar.Painted = UiStrings.Bx();
        }
        // Hand panels of the active workspace are refreshed here as well, including any with no
        // matching entry in widgetViews.
        foreach (var hand in Active.HandPanels.Values) RefreshHandPanel(hand);
        // Copies are passed by ref, so ApplyPanelDockState changes only these locals, not
        // settingsOpen or keyboardOpen.
        var open = settingsOpen;
        var keyboard = keyboardOpen;
        ApplyPanelDockState(ref open, ref keyboard);
    }

    /// <summary>
    /// valid is both input and output: it is false whenever the candidate comes back unchanged, and
    /// a panel that was already level may keep a roll of up to 3°, while one that was not must be
    /// within 2°.
    /// </summary>
    internal static Matrix4x4 AlignYawToTarget(Matrix4x4 candidate, bool enabled, ref bool valid, Vector3? headPosition = null, Vector3? faceDirection = null)
    {
        if (!enabled || headPosition is null || faceDirection is null)
        {
            valid = false;
            return candidate;
        }

        var toHmd = headPosition.Value - candidate.Translation;
        var face = faceDirection.Value;
        // A squared length below 0.000001 means a length below 0.001, too short to normalize
        // reliably.
        if (!float.IsFinite(toHmd.LengthSquared()) || toHmd.LengthSquared() < 0.000001f
            || !float.IsFinite(face.LengthSquared()) || face.LengthSquared() < 0.000001f)
        {
            valid = false;
            return candidate;
        }

        toHmd = Vector3.Normalize(toHmd);
        face = Vector3.Normalize(face);
        // A gaze or head offset beyond 30° from horizontal leaves no meaningful
        // horizontal front yaw to inherit.
        if (Math.Abs(face.Y) > 0.5f || Math.Abs(toHmd.Y) > 0.5f)
        {
            valid = false;
            return candidate;
        }
        // The cosine of 30° is about 0.866, so the candidate's front must point within 30° of the
        // direction to the head.
        const float gazeClamp = 30f * MathF.PI / 180f;
        var candidateFront = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, candidate));
        // Only candidates already facing the user inherit its horizontal yaw.
        // A candidate rotated sideways is preserved; forcing it to face the HMD changes the user's explicit layout.
        if (Vector3.Dot(candidateFront, toHmd) < MathF.Cos(gazeClamp)) { valid = false; return candidate; }
        // Crossing world up with the front gives a level right axis; a squared length below 0.01
        // means the front is within about 5.7° of vertical.
        var yaw = Vector3.Cross(Vector3.UnitY, candidateFront);
        if (yaw.LengthSquared() < 0.01f) { valid = false; return candidate; }
        yaw = Vector3.Normalize(yaw);
        // The up axis is perpendicular to the front and the level right axis, so the front keeps
        // its tilt while roll is removed.
        var pitch = Vector3.Normalize(Vector3.Cross(candidateFront, yaw));
        // Measures roll as the angle between the candidate's own X axis and the level right axis,
        // in degrees.
        var angle = MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, candidate)), yaw), -1, 1)) * 180 / MathF.PI;
        valid = angle <= (valid ? 3 : 2);
        if (!valid) return candidate;
        var position = candidate.Translation;
        // Rows are right, up, front and the kept translation; the axes are unit length, so any
        // scale in the candidate is dropped.
        return new(yaw.X, yaw.Y, yaw.Z, 0, pitch.X, pitch.Y, pitch.Z, 0, candidateFront.X, candidateFront.Y, candidateFront.Z, 0, position.X, position.Y, position.Z, 1);
    }

    /// <summary>
    /// True only for a visible panel whose engaged state changed at least 250 after the last pulse;
    /// with lastPulse 1000, frame 1200 gives false and 1250 gives true and stores 1250.
    /// </summary>
    internal static bool CanPulseWorldSnap(bool wasEngaged, bool isEngaged, bool panelVisible, double frameTime, ref double lastPulse)
    {
        if (!panelVisible || wasEngaged == isEngaged || frameTime - lastPulse < 250) return false;
        lastPulse = frameTime;
        return true;
    }

    private Matrix4x4 ApplyHeadAdaptiveSnap(Matrix4x4 candidate, ref bool valid, bool pulseHaptics = false)
    {
        // The engaged state before alignment is kept so the pulse check can detect a change.
        var beforeEngaged = valid;
        var headTracked = input?.HeadValid == true;
        // Head tracking supplies the head position and its forward direction, the head matrix's -Z
        // axis.
        var adjusted = AlignYawToTarget(candidate, SharedOptions.AdaptivePosition, ref valid, headTracked ? input!.Head.Translation : null, headTracked ? Vector3.TransformNormal(-Vector3.UnitZ, input!.Head) : null);
        // The pulse is allowed only when the shared setting gates it. When disabled
        // the panel still settles in place, but stays silent.
        if (pulseHaptics
            && CanPulseWorldSnap(beforeEngaged, valid, Project.HapticFeedback && SharedOptions.AdaptivePosition && input?.HeadValid == true, FrameTime, ref lastWorldSnapPulse))
            for (var handIndex = 0; handIndex < 2; handIndex++)
                if (hands[handIndex].Valid && hands[handIndex].Bound && hands[handIndex].Grip && (dragHand < 0 || dragHand == handIndex)) PulseHaptic(handIndex);
        return adjusted;
    }

    private Matrix4x4 ApplyWorkspaceSnap(Matrix4x4 candidate)
    {
        var (centerX, centerY) = GetStageCenter();
        // Shifting by the stage center, with Y negated and scaled by WorkspaceUnits, makes the
        // snap pivot about the center; the final translate shifts back.
        candidate = MatrixMath.Translate(candidate, (float)centerX / WorkspaceUnits, (float)-centerY / WorkspaceUnits, 0);
        candidate = ApplyHeadAdaptiveSnap(candidate, ref worldLevelSnapped, pulseHaptics: true);
        return MatrixMath.Translate(candidate, (float)-centerX / WorkspaceUnits, (float)centerY / WorkspaceUnits, 0);
    }

    private Matrix4x4 ApplyPanelSnap(string widgetId, Matrix4x4 candidate)
    {
        // Hand panels, docked panels and a dock drag that has not escaped are never snapped, and
        // worldLevelSnapped is reset so engagement starts fresh.
        if (FindHandPanel(widgetId) is not null || panelDocks.Links.ContainsKey(widgetId) || dragDockBefore is not null && !dragDockEscaped)
        {
            worldLevelSnapped = false;
            return candidate;
        }
        return ApplyHeadAdaptiveSnap(candidate, ref worldLevelSnapped, pulseHaptics: true);
    }

    private int WristInformationWidth => WristUiWidth - HelpGap;
    /// <summary>
    /// Strip height is a quarter of the information width; 400 gives 100.
    /// </summary>
    private int WristStripHeight => WristInformationWidth / 4;

    /// <summary>
    /// A valid section has at most 256 entries, all finite.
    /// </summary>
    private static bool HasValidDetailSizes(Dictionary<string, double> values) =>
        values.Count <= 256 &&
        values.All(pair => double.IsFinite(pair.Value));

    private ConfigurationSectionRead<Dictionary<string, double>> ReadDetailSizesSection()
    {
        JsonElement root = default;
        Project.AdditionalData?.TryGetValue(UiStrings.aRY(), out root);
        // Re-reads only when nothing is cached or the stored JSON element differs from the one
        // last read.
        if (wristDetailSizes is null || !root.Equals(wristDetailSizesSource))
        {
            wristDetailSizesSource = root;
            wristDetailSizes = ConfigurationSections.Read<Dictionary<string, double>>(Project.AdditionalData, UiStrings.aRY(), 1, HasValidDetailSizes);
        }
        return wristDetailSizes;
    }
    private double GetDefaultDetailRatio(string id) =>
        Math.Clamp(AllWristPages.First(page => page.Id == id).DefaultDetailHeightRatio, 1, 3);
    private double GetDetailHeightRatio(string id) =>
        ReadDetailSizesSection().Value is { } values
            ? values.GetValueOrDefault(id, GetDefaultDetailRatio(id))
            : GetDefaultDetailRatio(id);

    // Independent demand is the detail height, so strips cannot grow into each other.
    private int GetDetailHeight(string id) =>
        (int)Math.Clamp(Math.Round(WristStripHeight * GetDetailHeightRatio(id)), WristStripHeight, 3 * WristStripHeight);
    /// <summary>
    /// Uses the current page; with strip height 100 and ratio 1.5 the detail is 150, always kept
    /// between 100 and 300.
    /// </summary>
    private int WristDetailViewportHeight => GetDetailHeight(WristPages[WristPageIndex].Id);

    private void SetDetailHeightRatio(string id, double? ratio)
    {
        var current = ReadDetailSizesSection();
        // Refuses to write over a section that was invalid or of an unsupported version, and
        // rejects non-finite ratios.
        if (current.Status is ConfigurationSectionStatus.Invalid or ConfigurationSectionStatus.UnsupportedVersion ||
            ratio is { } value && !double.IsFinite(value)) return;
        var values = new Dictionary<string, double>(current.Value ?? [], StringComparer.Ordinal);
        // Ratios are clamped to 1–3 and rounded to two places, so 1.234 becomes 1.23; a null ratio
        // removes the entry so the page default applies.
        if (ratio is { } authored) values[id] = Math.Round(Math.Clamp(authored, 1, 3), 2);
        else values.Remove(id);
        ConfigurationSections.Write(Project.AdditionalData ??= [], UiStrings.aRY(), 1, values, HasValidDetailSizes);
        // Resetting offsets, clearing wrist hits, clearing the painted flag and zeroing nextUi
        // makes the wrist UI rebuild with the new heights.
        foreach (var impostor in wristPanels) impostor.DetailOffset = 0;
        wristHits.Clear();
        wristPainted = false;
        nextUi = 0;
    }

    /// <summary>
    /// A valid list has at most 256 ids, each non-empty and within the identifier limit, with no
    /// ordinal duplicates.
    /// </summary>
    private static bool HasValidIdList(string[] ids) =>
        ids.Length <= 256 &&
        ids.All(id => id.Length is > 0 and <= global::MitaFen.Core.MetadataLimits.IdentifierMaximumLength) &&
        ids.Distinct(StringComparer.Ordinal).Count() == ids.Length;

    private ConfigurationSectionRead<string[]> ReadWidgetOrderSection() =>
        ConfigurationSections.Read<string[]>(Project.AdditionalData, UiStrings.aRy(), 1, HasValidIdList);

    private ConfigurationSectionRead<string[]> ReadHiddenWidgetsSection() =>
        ConfigurationSections.Read<string[]>(Project.AdditionalData, UiStrings.aRZ(), 1, HasValidIdList);

    /// <summary>
    /// A missing or unreadable hidden list counts as nothing hidden.
    /// </summary>
    private bool IsWidgetNotHidden(string id) =>
        !(ReadHiddenWidgetsSection().Value ?? []).Contains(id, StringComparer.Ordinal);
}
