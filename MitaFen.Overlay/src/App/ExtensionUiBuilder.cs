/*
 * Converts an extension's tree of UiNode values into CachedSizer layout elements that measure
 * themselves and draw onto a HudPainter, and renders a whole view document into a scrolled,
 * clipped viewport. RenderDocument syncs the shared ExtensionFormState with the document, builds
 * the tree through BuildNode, measures it, clamps the scroll offset, arranges it under a clip, and
 * then trims the hit regions it added to the viewport. BuildNode hands each node to Root, which
 * picks a layout by node type, and child fields are built back through BuildNode. User input
 * reaches the local Activate function, which checks enablement, records form edits and forwards
 * parameters to nodeInvoke or invoke.
 */
using System;
using System.Linq;
using System.Windows;
using App.Controls;
using Panels;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace App;

internal static class ExtensionUiBuilder
{
    /// <summary>
    /// Builds the element through Root. When a viewport is given, it wraps the result so the size
    /// is unchanged but arranging is skipped for bounds outside the viewport. Because children are
    /// also built through this method, the culling applies at every nested level.
    /// </summary>
    internal static CachedSizer BuildNode(HudPainter canvas, UiNode node, Func<UiText, string> text, Action<string, System.Text.Json.JsonElement> invoke, Func<string, bool> actionEnabled,
        ExtensionFormState? form = null, Action<UiNode>? editText = null, Func<string, TextEditBuffer?>? buffer = null, Action<UiNode, System.Text.Json.JsonElement>? nodeInvoke = null, Action? invalidate = null, Rect? viewport = null, Func<UiNode, bool>? nodeEnabled = null,
        ExtensionViewTarget? surfaceInput = null)
    {
        CachedSizer content = Root(canvas, node, text, invoke, actionEnabled, form, editText, buffer, nodeInvoke, invalidate, viewport, nodeEnabled, surfaceInput);
        // Rect is a struct, so Inflate changes only the local copy. The clip grows by 2 units on
        // each side, so elements that only touch the edge are still drawn.
        if (viewport is not Rect clip) return content;
        clip.Inflate(2, 2);
        return new CustomElement((painter, width) => content.GetSize(painter, width), (painter, bounds) =>
        {
            if (clip.IntersectsWith(bounds)) content.ArrangeItem(painter, bounds);
        });
    }

    /// <summary>
    /// All local functions below capture this node and the callbacks, so each built element acts on
    /// its own node. A type that matches no branch reaches the throw at the end.
    /// </summary>
    static CachedSizer Root(HudPainter canvas, UiNode node, Func<UiText, string> text, Action<string, System.Text.Json.JsonElement> invoke, Func<string, bool> actionEnabled,
        ExtensionFormState? form, Action<UiNode>? editText, Func<string, TextEditBuffer?>? buffer, Action<UiNode, System.Text.Json.JsonElement>? nodeInvoke, Action? invalidate, Rect? viewport, Func<UiNode, bool>? nodeEnabled,
        ExtensionViewTarget? surfaceInput)
    {
        string label = text(node.Label);
        bool noGap = node.Spacing == UiStrings.NoGapSpacing();
        // A node with an action is enabled only if its own flag is set and the action check
        // passes. When a nodeEnabled override is supplied, it replaces actionEnabled entirely.
        bool enabled = node.Enabled && (node.ActionId is null || (nodeEnabled?.Invoke(node) ?? actionEnabled(node.ActionId)));
        // The optional target lets grid items activate a child node while the parent's enabled
        // state still gates them.
        void Activate(System.Text.Json.JsonElement value, UiNode? target = null)
        {
            UiNode activated = target ?? node;
            // Three checks run in order: the owning node, the activated node's own flag, and then
            // the activated node's action check.
            if (!enabled || !activated.Enabled || activated.ActionId is not null && !(nodeEnabled?.Invoke(activated) ?? actionEnabled(activated.ActionId))) return;
            // Reset nodes only clear their form entry and redraw. They never invoke an action.
            if (activated.Reset)
            {
                form?.Reset(activated.Id);
                invalidate?.Invoke();
                return;
            }
            // For toggle, number and select nodes, the incoming value must be a JSON object. The
            // toggle state is read under CheckedKey, and the other two types use ValueKey.
            if (form is not null && (activated.Type == UiStrings.ToggleNodeType() || activated.Type == UiStrings.NumberNodeType() || activated.Type == UiStrings.SelectNodeType()))
                form.Edit(activated.Id, value.GetProperty(activated.Type == UiStrings.ToggleNodeType() ? UiStrings.CheckedKey() : UiStrings.ValueKey()));
            // Without an action, only the local form change happened, so a redraw is enough.
            if (activated.ActionId is not { } action)
            {
                invalidate?.Invoke();
                return;
            }
            try
            {
                // Surface nodes pass the incoming value to form.Parameters, which lets pointer
                // data reach the action. Other nodes build parameters from form state alone.
                // Without a form, the raw value is sent.
                var parameters = activated.Type == UiStrings.SurfaceNodeType() ? form?.Parameters(activated, value) ?? value : form?.Parameters(activated) ?? value;
                if (nodeInvoke != null) nodeInvoke(activated, parameters);
                else invoke(action, parameters);
            }
            catch (FormatException)
            {
                // A FormatException from building parameters or invoking the action is absorbed,
                // and the view is only redrawn.
                invalidate?.Invoke();
            }
        }
        // Clamps to the node's range before activating. For example, with Minimum 0 and Maximum
        // 10, a request of 12 sends 10.
        void SetNumber(double value) => Activate(ExtensionJson.Value(new JsonScalar<double>(Math.Clamp(value, node.Minimum, node.Maximum))));
        void ToggleSection()
        {
            form?.ToggleSection(node);
            invalidate?.Invoke();
        }
        void ToggleChoice()
        {
            if (form is not null)
                form.ExpandedChoice = form.ExpandedChoice == node.Id ? null : node.Id;
            invalidate?.Invoke();
        }
        // A disabled element is drawn at 40% opacity. Any hit regions it registered during arrange
        // are removed afterwards, so it shows but cannot be clicked.
        CachedSizer ApplyEnabled(CachedSizer content) => enabled ? content : new CustomElement((painter, width) => content.GetSize(painter, width), (painter, bounds) =>
        {
            int hits = painter.Hits.Count;
            painter.PushOpacity(0.4);
            content.ArrangeItem(painter, bounds);
            painter.PopLayer();
            painter.Hits.RemoveRange(hits, painter.Hits.Count - hits);
        });
        CachedSizer Field(UiNode child) => BuildNode(canvas, child, text, invoke, actionEnabled, form, editText, buffer, nodeInvoke, invalidate, viewport, nodeEnabled, surfaceInput);
        // Turns a grid child into an ActionItem that activates that child through the parent's
        // Activate.
        ActionItem SelectionMark(UiNode child)
        {
            string itemLabel = text(child.Label);
            Action activate = () => Activate(ExtensionJson.Empty, child);
            bool selected = child.Variant == UiStrings.ActiveVariant();
            // Reset children look enabled without the action check.
            bool itemEnabled = child.Enabled && (child.Reset || child.ActionId is null || (nodeEnabled?.Invoke(child) ?? actionEnabled(child.ActionId)));
            return new ActionItem(itemLabel, activate, selected, itemEnabled, true, UiStrings.EmptyText());
        }
        // Draws a 34-high button centered vertically in the row. The text size comes from Fit,
        // shrinking from 12 toward 10.
        void SelectionRow(HudPainter painter, Rect bounds)
        {
            Rect row = new(bounds.X, bounds.Y + (bounds.Height - 34) / 2, bounds.Width, 34);
            int weight = Fit(painter, label, Math.Max(1, row.Width - 16), 12, 10);
            painter.DrawButton(label, row, () => Activate(ExtensionJson.Empty), node.Variant == UiStrings.ActiveVariant(), enabled, false, true, weight, true, true, false, true, null);
            // Relies on DrawButton having just appended its hit region, and rewrites that region's
            // label and tooltip to the node label.
            if (enabled && painter.Hits.Count > 0)
                painter.Hits[^1] = painter.Hits[^1] with { Label = label, Tooltip = label };
        }
        void SingleLineField(HudPainter painter, Rect bounds)
        {
            HudPainter canvas1 = painter;
            // Text is chosen in order of precedence: the live edit buffer, then the form value,
            // then the node's TextValue, and finally empty text.
            string value = buffer?.Invoke(node.Id)?.Text ?? form?.Value(node).GetString() ?? node.TextValue ?? UiStrings.EmptyText();
            Rect bounds1 = bounds;
            Action interact = () => editText?.Invoke(node);
            bool haveValue = (buffer?.Invoke(node.Id)) != null;
            TextEditBuffer? buffer1 = buffer?.Invoke(node.Id);
            Action? invalidate1 = invalidate;
            // Besides the snapshot passed above, the field receives a function that reads the
            // buffer again when it is called.
            Func<TextEditBuffer?> buffer1_1 = () => buffer?.Invoke(node.Id);
            bool multiline = node.Multiline;
            canvas1.DrawTextField(value, bounds1, interact, haveValue, label, buffer1, invalidate1, buffer1_1, multiline, false);
        }
        void ChoiceButton(HudPainter painter, Rect bounds, string selected)
        {
            // Shows the label of the choice whose Id equals the selected value, and highlights it
            // while this node's menu is open.
            painter.DrawHitLabel(text(node.Choices?.FirstOrDefault(choice => choice.Id == selected)?.Label!), bounds, ToggleChoice, form?.ExpandedChoice == node.Id, true, false);
        }
        void ToggleButton(HudPainter painter, Rect bounds, bool currentToggle, Action flip)
        {
            // Narrow bounds, under 160 wide, draw the toggle as a selectable button. Wider bounds
            // draw the label on the left and a 68-wide switch on the right.
            if (bounds.Width < 160)
            {
                Rect row = new(bounds.X, bounds.Y + (bounds.Height - 34) / 2, bounds.Width, 34);
                int weight = Fit(painter, label, Math.Max(1, row.Width - 16), 12, 10);
                painter.DrawButton(label, row, flip, currentToggle, enabled, false, true, weight, true, true, false, true, null);
                if (enabled && painter.Hits.Count > 0)
                    painter.Hits[^1] = painter.Hits[^1] with { Label = label, Tooltip = label };
            }
            else
            {
                double switchWidth = 68;
                double controlHeight = painter.Metrics.ControlHeight;
                // The label width leaves an 8-unit gap before the switch. For example, bounds 300
                // wide give 300 - 68 - 8 = 224.
                double textWidth = Math.Max(1, bounds.Width - switchWidth - 8);
                painter.DrawTextInRect(label, new Rect(bounds.X, bounds.Y, textWidth, bounds.Height), Fit(painter, label, textWidth, 13, 11), null, TextAlignment.Left, true, false);
                painter.DrawToggle(currentToggle, flip, label, new Rect(bounds.Right - switchWidth, bounds.Y + (bounds.Height - controlHeight) / 2, switchWidth, controlHeight));
            }
        }
        // Lays out a label column, then a right-aligned group of minus button, slider and plus
        // button. For example, with bounds 300 wide and a label measuring 50: nameWidth =
        // clamp(54, 70, 74) = 70, columnsWidth = max(84, 300 - 70 - 6) = 224, and valueWidth =
        // max(32, 224 - 56 - 6) = 162.
        void NumberPicker(HudPainter painter, Rect bounds, double value)
        {
            string unit = text(node.Content);
            const double buttonWidth = 28, spacing = 3, nameWeight = 13;
            double nameWidth = Math.Clamp(Math.Ceiling(painter.MeasureTextWidth(label, 13, true)) + 4, 70, 74);
            double columnsWidth = Math.Max(84, bounds.Width - nameWidth - 6);
            double valueWidth = Math.Max(32, columnsWidth - 2 * buttonWidth - 2 * spacing);
            painter.DrawTextInRect(label, new Rect(bounds.X, bounds.Y, nameWidth, bounds.Height), Fit(painter, label, nameWidth, 13, 10), null, TextAlignment.Left, true, false);
            double left = bounds.Right - columnsWidth, y = bounds.Y + (bounds.Height - 34) / 2;
            Rect valueBounds = new(left + buttonWidth + spacing, y, valueWidth, 34);
            // The minus button steps down by Step. SetNumber then clamps the result to Minimum.
            painter.DrawButton(UiStrings.MinusGlyph(), new Rect(left, y, buttonWidth, 34), () => SetNumber(value - node.Step), false, enabled, false, true, (int)nameWeight, true, true, false, true, null);
            if (enabled && painter.Hits.Count > 0)
            {
                int l = painter.Hits.Count - 1;
                painter.Hits[l] = painter.Hits[l] with { Tooltip = label + UiStrings.DecreaseTooltipSeparator() + node.Step.ToString(UiStrings.NumberFormat()) + unit };
            }
            string display = value.ToString(UiStrings.NumberFormat()) + unit;
            // The 0.001 floor keeps the division finite when Minimum equals Maximum.
            double range = Math.Max(0.001, node.Maximum - node.Minimum);
            double portion = Math.Clamp((value - node.Minimum) / range, 0, 1);
            Rect plus = new(left + buttonWidth + spacing + valueWidth + spacing, y, buttonWidth, 34);
            // The slider callback ignores 4% at each end of the track, scales the rest to the
            // range, and snaps to a multiple of Step above Minimum. For example, with range 0 to
            // 100, Step 5 and normal 0.5: (0.46 / 0.92) × 100 / 5 = 10, giving 50.
            painter.DrawSlider(valueBounds, portion, display, Fit(painter, display, Math.Max(1, valueWidth - 8), 13, 11), enabled,
                (float normal) => SetNumber(node.Minimum + Math.Round(Math.Clamp((normal - 0.04) / 0.92, 0, 1) * range / node.Step) * node.Step),
                label + UiStrings.ValueSeparator() + display, label + UiStrings.ValueHintSeparator() + display);
            painter.DrawButton(UiStrings.PlusGlyph(), plus, () => SetNumber(value + node.Step), false, enabled, false, true, (int)nameWeight, true, true, false, true, null);
            if (enabled && painter.Hits.Count > 0)
            {
                int l = painter.Hits.Count - 1;
                painter.Hits[l] = painter.Hits[l] with { Tooltip = label + UiStrings.IncreaseTooltipSeparator() + node.Step.ToString(UiStrings.NumberFormat()) + unit };
            }
        }
        // Draws a label column and, to its right, a 34-high read-only status box at least 44 wide.
        void StatusReadout(HudPainter painter, Rect bounds, string status)
        {
            // Above 260 wide, the side column (the same clamp that ColumnWidths uses) and a 6 gap
            // are subtracted first. The label then takes 34% of the remaining width, clamped to
            // 68..86. For example, width 300 gives side 86, then 208 × 0.34 ≈ 71, so the label is
            // 71 wide.
            double labelWidth = Math.Clamp(Math.Round((bounds.Width > 260 ? Math.Max(1, bounds.Width - 6 - Math.Clamp(Math.Round(bounds.Width * 0.285), 78, 90)) : bounds.Width) * 0.34), 68, 86);
            painter.DrawTextInRect(label, new Rect(bounds.X, bounds.Y, labelWidth, bounds.Height), Fit(painter, label, labelWidth, 13, 10), null, TextAlignment.Left, true, false);
            Rect statusBounds = new(bounds.X + labelWidth + 6, bounds.Y + (bounds.Height - 34) / 2, Math.Max(44, bounds.Width - labelWidth - 6), 34);
            painter.DrawDisabledLabel(statusBounds, status, Fit(painter, status, Math.Max(1, statusBounds.Width - 12), 12, 10));
        }
        // Splits the width among columns with 6-unit gaps between them. The available width never
        // drops below one unit per column.
        double[] ColumnWidths(CachedSizer[] columns, double width)
        {
            if (columns.Length == 1) return [Math.Max(1, width)];
            double available = Math.Max(columns.Length, width - 6d * (columns.Length - 1));
            // A number or text field followed by a toggle or button gets a narrow fixed side
            // column for the second element instead of equal shares.
            bool split = columns.Length == 2
                && (node.Children![0].Type == UiStrings.NumberNodeType() || node.Children[0].Type == UiStrings.TextNodeType())
                && (node.Children[1].Type == UiStrings.ToggleNodeType() || node.Children[1].Type == UiStrings.ButtonNodeType());
            if (split)
            {
                // For example, width 400 gives available 394 and side = clamp(114, 78, 90) = 90,
                // so the result is [304, 90].
                double side = Math.Clamp(Math.Round(width * 0.285), 78, 90);
                return [Math.Max(1, available - side), side];
            }
            return Enumerable.Repeat(available / columns.Length, columns.Length).ToArray();
        }
        // Summary tiles are built from two unlabeled text nodes that both use the no-gap spacing.
        bool IsSummaryPart(UiNode part) => part is not null && part.Type == UiStrings.TextNodeType() && part.Label is null && part.Spacing == UiStrings.NoGapSpacing();

        string? type = node.Type;
        if (type == UiStrings.SurfaceNodeType())
        {
            // The texture is read once per build, not on every draw.
            var image = SurfaceTextureReader.Read(node.Frame);
            // The height follows the frame's aspect ratio, capped at the viewport height. For
            // example, a 1920×1080 frame at width 400 is 225 high. Surface input is routed only
            // while the node is enabled.
            return new CustomElement((_, width) => Math.Min(width * node.Frame.Height / node.Frame.Width, viewport?.Height ?? double.PositiveInfinity),
                (painter, bounds) => painter.DrawImageWithHit(image, bounds, node.Id, null, enabled ? surfaceInput : null));
        }
        if (type == UiStrings.GroupNodeType() || type == UiStrings.PanelNodeType())
        {
            // A plain no-gap group whose two children are summary parts is drawn as a single
            // 76-high tile instead of a stack.
            if (type == UiStrings.GroupNodeType() && noGap && node.Variant is null && node.Children is { Length: 2 } parts && IsSummaryPart(parts[0]) && IsSummaryPart(parts[1]))
            {
                string topText = text(parts[0].Content);
                string bottomText = text(parts[1].Content);
                // Text starting with an ASCII digit or an em dash counts as numeric and is drawn
                // large.
                bool numeric = topText.Length > 0 && (char.IsAsciiDigit(topText[0]) || topText[0] == '\u2014');
                // A middle dot in the bottom text marks the tile as active.
                bool activeTag = bottomText.Contains('·');
                string id = node.Id;
                // The node's own action wins. Otherwise the three known tile ids map to fixed
                // actions, and any other id gets none, which disables the tile.
                string? summaryAction = node.ActionId ?? (id == UiStrings.FirstSummaryTileId() ? UiStrings.FirstSummaryAction()
                    : id == UiStrings.SecondSummaryTileId() ? UiStrings.SecondSummaryAction()
                    : id == UiStrings.ThirdSummaryTileId() ? UiStrings.ThirdSummaryAction() : null);
                // The icon depends on the tile id and the active state. Other ids get no icon.
                string? summaryIcon = id == UiStrings.FirstSummaryTileId() ? (activeTag ? UiStrings.FirstActiveIcon() : UiStrings.FirstIdleIcon())
                    : id == UiStrings.SecondSummaryTileId() ? (activeTag ? UiStrings.SecondSummaryAction() : UiStrings.SecondIdleIcon())
                    : id == UiStrings.ThirdSummaryTileId() ? (activeTag ? UiStrings.ThirdActiveIcon() : UiStrings.ThirdIdleIcon()) : null;
                // This uses actionEnabled directly, even when a nodeEnabled override exists.
                bool tileEnabled = enabled && summaryAction is not null && actionEnabled(summaryAction);
                return ApplyEnabled(new CustomElement((_, _) => 76d, (painter, bounds) =>
                {
                    // Numeric text starts at size 24, or 20 with an icon, and loses 30 units of
                    // width to the icon. Other text shrinks from 11 toward 9.
                    int topSize = numeric
                        ? Fit(painter, topText, Math.Max(1, bounds.Width - (summaryIcon is null ? 8 : 30)), summaryIcon is null ? 24 : 20, 14)
                        : Fit(painter, topText, Math.Max(1, bounds.Width - 6), 11, 9);
                    int bottomSize = Fit(painter, bottomText, Math.Max(1, bounds.Width - 6), 12, 10);
                    painter.DrawTileButton(bounds, summaryIcon, topText, bottomText, numeric, activeTag, tileEnabled, topSize, bottomSize,
                        tileEnabled ? new Action(() => invoke(summaryAction!, ExtensionJson.Value(new JsonValue<bool>(!activeTag)))) : null, node.Id);
                }));
            }
            // The no-gap spacing packs children 9 apart, and other groups use 12.
            var stack = new StackPanel2 { Gap = noGap ? 9 : 12 };
            foreach (UiNode child in node.Children ?? [])
                stack.AddChild(Field(child));
            // The variant picks the wrapper. A collapsible section reads its expanded state from
            // the form, falling back to node.Value.
            CachedSizer group = node.Variant == UiStrings.PaddedVariant() ? new PaddedBox(stack)
                : node.Variant == UiStrings.CollapsibleVariant() ? new CollapsibleSection(label, form?.IsExpanded(node) ?? node.Value, ToggleSection, stack)
                : stack;
            return ApplyEnabled(group);
        }
        if (type == UiStrings.RowNodeType())
        {
            // Grid rows draw their children as selectable items rather than building them as
            // fields.
            if (node.Variant == UiStrings.GridVariant())
                return ApplyEnabled(new ActionGrid((node.Children ?? []).Select(SelectionMark).ToArray(), int.MaxValue, false));
            CachedSizer[] children = (node.Children ?? []).Select(Field).ToArray();
            // An empty row returns an empty stack without the disabled overlay.
            if (children.Length == 0) return new StackPanel2();
            // Places columns side by side. The row height is the tallest column at its assigned
            // width, and each column is centered vertically within it.
            if (noGap)
                return ApplyEnabled(new CustomElement((painter, width) =>
                {
                    double[] widths = ColumnWidths(children, width);
                    return Enumerable.Range(0, children.Length).Max(index => children[index].GetSize(painter, widths[index]));
                }, (painter, bounds) =>
                {
                    double[] widths = ColumnWidths(children, bounds.Width);
                    double x = bounds.X;
                    for (int index = 0; index < children.Length; index++)
                    {
                        double columnWidth = widths[index];
                        double columnHeight = children[index].GetSize(painter, columnWidth);
                        children[index].ArrangeItem(painter, new Rect(x, bounds.Y + (bounds.Height - columnHeight) / 2, columnWidth, columnHeight));
                        // Adds the same 6-unit gap that ColumnWidths subtracts.
                        x += columnWidth + 6;
                    }
                }));
            // Nests SplitPanes from the right, with ratio 1/(n - index) so the columns get equal
            // shares. With three children, the inner pane splits the last two at 1/2 and the outer
            // pane gives the first child 1/3.
            CachedSizer row = children[^1];
            for (int index = children.Length - 2; index >= 0; index--)
                row = new SplitPane(children[index], row, 1d / (children.Length - index), 560d);
            return ApplyEnabled(row);
        }
        if (type == UiStrings.TextNodeType())
        {
            // A labeled text node with the no-gap spacing becomes a 43-high label and status row.
            if (noGap && node.Label is not null)
            {
                string status = text(node.Content);
                return ApplyEnabled(new CustomElement((_, _) => 43d, (painter, bounds) => StatusReadout(painter, bounds, status)));
            }
            string value = text(node.Content);
            // The variant sets the size: title 24, the ValueKey variant 32, secondary 13, and
            // anything else 14.
            int size = node.Variant == UiStrings.TitleVariant() ? 24 : node.Variant == UiStrings.ValueKey() ? 32 : node.Variant == UiStrings.SecondaryVariant() ? 13 : 14;
            return new TextBlock2(value, size, true, node.Variant == UiStrings.SecondaryVariant());
        }
        if (type == UiStrings.ButtonNodeType())
        {
            // No-gap buttons become a 43-high selection row.
            if (noGap)
                return ApplyEnabled(new CustomElement((_, _) => 43d, SelectionRow));
            // Non-plain buttons use a one-item action grid so they can show an active state. Plain
            // buttons use Button2.
            if (node.Variant != UiStrings.PlainButtonVariant())
                return new ActionGrid(new SingleItemList<ActionItem>(new ActionItem(label, () => Activate(ExtensionJson.Empty), node.Variant == UiStrings.ActiveVariant(), enabled, true, UiStrings.EmptyText())), int.MaxValue, false);
            return new Button2(label, () => Activate(ExtensionJson.Empty), enabled);
        }
        if (type == UiStrings.ListNodeType())
        {
            CachedSizer[] items = (node.Children ?? []).Select(Field).ToArray();
            // Each item adds its height plus 12, including the last one. Items outside the
            // viewport are still measured, so y keeps advancing, but they are not arranged.
            return ApplyEnabled(new CustomElement((painter, width) => items.Sum(item => item.GetSize(painter, width) + 12), (painter, bounds) =>
            {
                double y = bounds.Y;
                foreach (CachedSizer item in items)
                {
                    double itemHeight = item.GetSize(painter, bounds.Width);
                    Rect itemBounds = new(bounds.X, y, bounds.Width, itemHeight);
                    if (viewport is not Rect visible || visible.IntersectsWith(itemBounds))
                        item.ArrangeItem(painter, itemBounds);
                    y += itemHeight + 12;
                }
            }));
        }
        if (type == UiStrings.EditorNodeType())
        {
            // A multiline editor is three control heights tall, and a single-line one is 44. The
            // label takes a 0.35 share.
            return ApplyEnabled(new LabeledField(label, new CustomElement((painter, _) => node.Multiline ? painter.Metrics.ControlHeight * 3d : 44d, SingleLineField), false, 560d, 0.35, true, null));
        }
        if (type == UiStrings.SelectNodeType())
        {
            // The selected value comes from the form, then the node's TextValue, then empty text.
            string selected = form?.Value(node).GetString() ?? node.TextValue ?? UiStrings.EmptyText();
            var panel = new StackPanel2();
            panel.AddChild(ApplyEnabled(new LabeledField(label, new CustomElement((_, _) => 44d, (painter, bounds) => ChoiceButton(painter, bounds, selected)), false, 560d, 0.35, true, null)));
            // The menu below the button is built only while this node is the form's expanded
            // choice.
            if (form?.ExpandedChoice == node.Id)
            {
                HudPainter.MenuItem[] choices = (node.Choices ?? []).Select(choice => new HudPainter.MenuItem(text(choice.Label), () =>
                {
                    // The menu closes before activation, so a redraw triggered by the action
                    // already shows it closed.
                    form!.ExpandedChoice = null;
                    Activate(ExtensionJson.Value(new JsonScalar<string>(choice.Id)));
                    invalidate?.Invoke();
                }, choice.Id == selected, UiStrings.EmptyText(), true, false, null)).ToArray();
                // Each choice is 44 high, plus 8 extra.
                panel.AddChild(ApplyEnabled(new CustomElement((_, _) => choices.Length * 44 + 8,
                    (painter, bounds) => painter.DrawItemList(bounds, choices, 0d, 44d, true, UiStrings.EmptyText(), false, false))));
            }
            return panel;
        }
        if (type == UiStrings.ToggleNodeType())
        {
            // With a form, the stored value must be a JSON boolean, because GetBoolean throws
            // otherwise.
            bool currentToggle = form is null ? node.Value : form.Value(node).GetBoolean();
            // Flip sends the inverse of the state captured at build time.
            void Flip() => Activate(ExtensionJson.Value(new JsonValue<bool>(!currentToggle)));
            if (noGap)
                return ApplyEnabled(new CustomElement((_, _) => 43d, (painter, bounds) => ToggleButton(painter, bounds, currentToggle, Flip)));
            return ApplyEnabled(new LabeledField(label, canvas.CreateToggle(currentToggle, Flip, label), false, 220d, 0.65, true, null));
        }
        if (type == UiStrings.NumberNodeType())
        {
            // The form value is used only when it is a JSON number. Otherwise the node's Number is
            // used.
            double currentNumber = form is not null && form.Value(node).ValueKind == System.Text.Json.JsonValueKind.Number ? form.Value(node).GetDouble() : node.Number;
            if (noGap)
                return ApplyEnabled(new CustomElement((_, _) => 43d, (painter, bounds) => NumberPicker(painter, bounds, currentNumber)));
            return ApplyEnabled(new LabeledField(label, canvas.CreateSlider(label, currentNumber, SetNumber, node.Number, node.Step, UiStrings.EmptyText()), false, 560d, 0.35, true, null));
        }
        if (type == UiStrings.ProgressNodeType())
        {
            // The fraction is clamped to 0..1. For example, 50 within 0..200 gives 0.25.
            double portion = Math.Clamp((node.Number - node.Minimum) / Math.Max(0.001, node.Maximum - node.Minimum), 0d, 1d);
            return new TextBlock2(label + UiStrings.ProgressSeparator() + portion.ToString(UiStrings.PercentFormat()), 14, true, false);
        }
        // Any node type not handled above throws.
        throw new InvalidOperationException(UiStrings.UnknownNodeTypeMessage());
    }

    /// <summary>
    /// Returns the largest size from the starting size down to minimum + 1 whose measured width
    /// fits. If none fits, it returns minimum even when that still overflows. For example, with
    /// size 12 and minimum 10, it tries 12 and 11, then falls back to 10.
    /// </summary>
    static int Fit(HudPainter canvas, string text, double width, int size, int minimum)
    {
        for (int candidate = size; candidate > minimum; candidate--)
            if (canvas.MeasureTextWidth(text, candidate, true) <= width) return candidate;
        return minimum;
    }

    /// <summary>
    /// Returns the full content height so the caller can size scrolling. Without a supplied form, a
    /// fresh one is created for this call.
    /// </summary>
    internal static double RenderDocument(HudPainter canvas, Rect viewport, ViewDocument document,
        ExtensionPackage package, string language, Action<string, System.Text.Json.JsonElement> invoke, Func<string, bool> actionEnabled,
        double scroll = 0, ExtensionFormState? form = null, Action<UiNode>? editText = null, Func<string, TextEditBuffer?>? buffer = null,
        Action<UiNode, System.Text.Json.JsonElement>? nodeInvoke = null, Action? invalidate = null, Func<UiNode, bool>? nodeEnabled = null,
        ExtensionViewTarget? surfaceInput = null)
    {
        form ??= new();
        // Updating first means the build reads form values that match this document.
        form.Update(document, 0);
        CachedSizer content = BuildNode(canvas, document.Root, value => package.Text(value, language), invoke, actionEnabled, form, editText, buffer, nodeInvoke, invalidate, viewport, nodeEnabled, surfaceInput);
        double height = content.GetSize(canvas, viewport.Width);
        // For example, content 800 high in a 600-high viewport allows scroll values from 0 to 200.
        scroll = Math.Clamp(scroll, 0, Math.Max(0, height - viewport.Height));
        // Remembers the hit count so only regions added by this render are trimmed below.
        int hits = canvas.Hits.Count;
        canvas.PushClip(viewport);
        // The content is shifted up by the scroll offset and drawn at full height, and the clip
        // hides the overflow.
        content.ArrangeItem(canvas, new Rect(viewport.X, viewport.Y - scroll, viewport.Width, height));
        canvas.PopDrawing();
        // Partly visible controls respond only inside the viewport. Rect.Intersect yields an empty
        // rectangle when there is no overlap.
        for (int index = hits; index < canvas.Hits.Count; index++)
            canvas.Hits[index] = canvas.Hits[index] with { Bounds = Rect.Intersect(canvas.Hits[index].Bounds, viewport) };
        // This pass covers the whole hit list, removing empty or zero-sized regions whichever
        // render added them.
        canvas.Hits.RemoveAll(hit => hit.Bounds.IsEmpty || hit.Bounds.Width <= 0 || hit.Bounds.Height <= 0);
        return height;
    }
}
