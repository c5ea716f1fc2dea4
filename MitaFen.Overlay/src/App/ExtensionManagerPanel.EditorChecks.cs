/*
 * Self-test routines for the extension manager panel. RunEditorChecks drives the live panel
 * through row layout, selection, expanding and collapsing the editor, the sticky header,
 * duplication and the delete confirmation. It reports each assertion through check, lets queued
 * dispatcher work run through pump, and names screenshots through capture.
 * ComposeConfirmationImage draws the open confirmation popup onto a captured bitmap of a target
 * element. VerifyEditorBehavior builds a separate panel over a SaveRecorder and checks how failed
 * and successful saves affect the draft, the saved configuration and hibernation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Launcher;
using Localization;
using MitaFen.Core;
using Tb2 = Wpf.Ui.Controls;

namespace App;

internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable
{
    /// <summary>
    /// Steps depend on each other's state: the selection, the editor's host row, the scroll offset
    /// and the definition count each carry into the next block, so reordering blocks changes what
    /// each check sees.
    /// </summary>
    internal void RunEditorChecks(Action<bool, string> check, Action pump, Action<string> capture,
        Action<string> submit)
    {
        // Row 0 is an extra entry ahead of the definitions, and row i+1 shows Definitions[i], so a
        // draft with 3 definitions must yield 4 rows.
        check(list.Items.Count == draft.Definitions.Count + 1, UiStrings.iT());
        ValidateLayout(check);
        OnSelectionIndexChanged(0);
        var row = (ListBoxItem)list.Items[1];
        list.ScrollIntoView(row);
        // UpdateLayout followed by pump lets the scrolled-in row finish its layout before its
        // bounds are measured below.
        UpdateLayout();
        pump();
        var header = ((WidgetItemContent)row.Content).Header;
        var card = FindDescendants<ExpanderCard>(row).Single();
        // Heading bounds in list coordinates; the check below allows 1 px of slack at each edge so
        // the heading spans the full list width.
        var heading = card.Heading.TransformToAncestor(list).TransformBounds(new Rect(card.Heading.RenderSize));
        capture(UiStrings.it());
        check(Math.Abs(heading.Left) <= 1 && Math.Abs(list.ActualWidth - heading.Right) <= 1,
            UiStrings.iU() + (list.ActualWidth - heading.Right).ToString(UiStrings.iu()));

        // The extra row 0 card must have no action buttons and a full-width heading.
        var first = FindDescendants<ExpanderCard>((ListBoxItem)list.Items[0]).Single();
        check(first.Actions.Children.Count == 0 && Math.Abs(first.Heading.ActualWidth - list.ActualWidth) <= 1,
            UiStrings.iV());
        // Screenshot names for the first card are prefixed so they stay apart from the definition
        // card's names.
        ActionRowProbe.RunProbe(first, check, pump, name => capture("first-" + name), list);
        ActionRowProbe.RunProbe(card, check, pump, capture, list);

        var scrollBar = FindDescendants<ScrollBar>(list).First(bar => bar.IsVisible);
        var actionBounds = card.Actions.TransformToAncestor(list).TransformBounds(new Rect(card.Actions.RenderSize));
        var barBounds = scrollBar.TransformToAncestor(list).TransformBounds(new Rect(scrollBar.RenderSize));
        // Requires at least 7 px between the right edge of the action buttons and the left edge of
        // the visible scroll bar.
        check(barBounds.Left - actionBounds.Right >= 7, UiStrings.iv());
        // The header found through the row content must be the same instance the card hosts, and
        // every action button needs an automation id.
        check(ReferenceEquals(card.Header, header) && card.Actions.Children.OfType<ButtonBase>()
                .All(button => !string.IsNullOrEmpty(AutomationProperties.GetAutomationId(button))),
            UiStrings.iW());

        header.Focus();
        // Clicking the header must expand that row, which makes it expandedItem and shows the
        // editor.
        header.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        UpdateLayout();
        pump();
        check(expandedItem == row && editor.IsVisible, UiStrings.iw());

        // For each definition, selecting row index+1 must place the editor inside the selected row
        // and show a TextBox holding that definition's name.
        for (var index = 0; index < draft.Definitions.Count; index++)
        {
            OnSelectionIndexChanged(index + 1);
            UpdateLayout();
            check(FindDescendants<TextBox>(editor).Any(box => box.Text == draft.Definitions[index].Name),
                UiStrings.iX() + index);
            check(list.SelectedItem is ListBoxItem selected && selected.IsAncestorOf(editor),
                UiStrings.ix() + index);
        }

        OnSelectionIndexChanged(2);
        UpdateLayout();
        pump();
        FindDescendants<TextBox>(editor).First().Text = UiStrings.iY();
        // The auto-save timer is stopped after the edit so no save runs and changes the draft
        // between the snapshot and the comparison.
        autoSaveTimer.Stop();
        var selectedItem = list.SelectedItem;
        var snapshot = JsonSerializer.Serialize(draft);
        var toggle = FindDescendants<ButtonBase>((ListBoxItem)selectedItem).First();
        // The first button in the selected row toggles the editor: the first click hides it
        // without changing the selection or the serialized draft, and the second click shows it
        // again.
        toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        UpdateLayout();
        pump();
        check(selectedItem == list.SelectedItem && !editor.IsVisible && JsonSerializer.Serialize(draft) == snapshot,
            UiStrings.iy());
        capture(UiStrings.iZ());
        toggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        UpdateLayout();
        pump();
        check(editor.IsVisible && FindDescendants<TextBox>(editor)
                .Any(box => box is Tb2.TextBox { PlaceholderText.Length: > 0 }),
            UiStrings.iz());

        OnSelectionIndexChanged(1);
        UpdateLayout();
        pump();
        // Scrolling 360 px moves row 1's header out of view, so the sticky title must show the
        // first definition's name.
        FindDescendants<ScrollViewer>(list).First().ScrollToVerticalOffset(360);
        UpdateLayout();
        pump();
        UpdateLayout();
        check(stickyTitle.IsVisible && stickyTitle.Text == draft.Definitions[0].Name, UiStrings.JA());
        var sticky = stickyHeader;
        var stickyOrigin = sticky.TransformToAncestor(managerContent).Transform(new Point(0, 0));
        var listOrigin = list.TransformToAncestor(managerContent).Transform(new Point(0, 0));
        capture(UiStrings.Ja());
        check(Math.Abs(stickyHeaderSurface.ActualWidth - list.ActualWidth) <= 1, UiStrings.JB());
        // Probe point at the scroll bar's horizontal centre and half the sticky header's height,
        // in panel coordinates; the hit test must land on the scroll bar, so the sticky header
        // cannot cover it.
        var probe = scrollBar.TranslatePoint(
            new Point(scrollBar.ActualWidth / 2, stickyHeader.ActualHeight / 2), this);
        check(InputHitTest(probe) is DependencyObject hit &&
              (ReferenceEquals(hit, scrollBar) || scrollBar.IsAncestorOf(hit)), UiStrings.Jb());
        ActionRowProbe.RunProbe(stickyCatalogRow, check, pump, name => capture("catalog-" + name), list);
        // The sticky header's top must match the list's top within 2 px.
        check(Math.Abs(stickyOrigin.Y - listOrigin.Y) <= 2, UiStrings.JC());
        // Clicking the sticky header must hide the editor and bring the selected header back
        // inside the list's visible height, with 1 px of slack.
        sticky.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        UpdateLayout();
        pump();
        var selectedHeader = ((WidgetItemContent)((ListBoxItem)list.SelectedItem).Content).Header;
        var headerBounds = selectedHeader.TransformToAncestor(list)
            .TransformBounds(new Rect(selectedHeader.RenderSize));
        capture(UiStrings.Jc());
        check(!editor.IsVisible && headerBounds.Top >= -1 && headerBounds.Bottom <= list.ActualHeight + 1,
            UiStrings.JD() + editor.IsVisible + UiStrings.Jd() + headerBounds);

        OnSelectionIndexChanged(2);
        // Row 2 shows Definitions[1], so originalId and count record the definition that is
        // duplicated.
        var originalId = draft.Definitions[1].Id;
        var count = draft.Definitions.Count;
        duplicateWidget.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        pump();
        UpdateLayout();
        // The copy is appended to the end of the list with a new Id, and the selection and editor
        // move to its row.
        check(draft.Definitions.Count == count + 1 && draft.Definitions.Last().Id != originalId &&
              draft.Definitions.Last().Kind == UiStrings.eq(), UiStrings.JE());
        check(list.SelectedItem is ListBoxItem duplicated && duplicated.IsAncestorOf(editor), UiStrings.Je());

        var duplicateRow = (ListBoxItem)list.SelectedItem;
        OnSelectionIndexChanged(2);
        UpdateLayout();
        pump();
        list.ScrollIntoView(duplicateRow);
        UpdateLayout();
        pump();
        // The list height is recorded so the check below can confirm that opening the confirmation
        // does not resize the list.
        var listHeight = list.ActualHeight;
        var delete = ((WidgetItemContent)duplicateRow.Content).DeleteButton;
        delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        UpdateLayout();
        pump();
        // While deletion is pending, the selection moves back to the original row, matched by the
        // Guid in its Tag, and the header actions are disabled.
        check(list.SelectedItem is ListBoxItem { Tag: Guid selectedId } && selectedId == originalId, UiStrings.JF());
        check(!HeaderActions.IsEnabled && HeaderActions.Children.OfType<Button>().All(button => !button.IsEnabled),
            UiStrings.Jf());
        check(ReferenceEquals(confirmationPopup.PlacementTarget, delete) &&
              confirmationPopup.Placement == PlacementMode.Bottom &&
              Math.Abs(list.ActualHeight - listHeight) < 1, UiStrings.JG());
        // The confirmation text must contain the name of the last definition, which is the
        // duplicate.
        check(FindDescendants<TextBlock>(confirmation)
            .Any(block => block.Text.Contains(draft.Definitions.Last().Name)), UiStrings.Jg());
        capture(UiStrings.JH());

        // Escape is raised as PreviewKeyDown from the confirmation's own presentation source, and
        // it must cancel without deleting.
        var escape = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(confirmation), 0,
            Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        confirmation.RaiseEvent(escape);
        pump();
        check(!Confirming && managerContent.IsEnabled && draft.Definitions.Count == count + 1, UiStrings.Jh());
        delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        pump();
        // Closing the popup directly must also cancel the confirmation and leave the count
        // unchanged.
        confirmationPopup.IsOpen = false;
        pump();
        check(!Confirming && managerContent.IsEnabled && draft.Definitions.Count == count + 1, UiStrings.JI());
        delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        pump();
        // After the first submitted string the confirmation must be closed and the duplicate still
        // present.
        submit(UiStrings.Ep());
        pump();
        check(!Confirming && draft.Definitions.Count == count + 1, UiStrings.Ji());
        submit(UiStrings.Er());
        pump();
        delete.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        pump();
        // Only the default button confirms the deletion, which removes the duplicate and keeps the
        // original selected.
        FindDescendants<Button>(confirmation).Single(button => button.IsDefault)
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        pump();
        UpdateLayout();
        autoSaveTimer.Stop();
        check(draft.Definitions.Count == count && draft.Definitions.Any(definition => definition.Id == originalId),
            UiStrings.JJ());
        check(list.SelectedItem is ListBoxItem { Tag: Guid remainingId } && remainingId == originalId,
            UiStrings.Jj());
        capture(UiStrings.JK());
    }

    internal BitmapSource ComposeConfirmationImage(BitmapSource source, FrameworkElement target)
    {
        // With no confirmation open, the source bitmap is returned unchanged.
        if (!Confirming) return source;
        var popup = (FrameworkElement)confirmationPopup.Child;
        popup.UpdateLayout();
        // The popup content is rendered at its own size, rounded up to whole pixels at 96 DPI.
        var overlay = new RenderTargetBitmap((int)Math.Ceiling(popup.ActualWidth), (int)Math.Ceiling(popup.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        overlay.Render(popup);
        var anchor = (FrameworkElement)confirmationPopup.PlacementTarget;
        var origin = anchor.TransformToAncestor(target)
            .Transform(new System.Windows.Point());
        // Centre placement centres the popup on its anchor: an anchor 100 wide with a popup 240
        // wide shifts X by -70. Other placements put it below the anchor, plus the popup's
        // offsets.
        if (confirmationPopup.Placement == PlacementMode.Center)
        {
            origin.X += (anchor.ActualWidth - popup.ActualWidth) / 2;
            origin.Y += (anchor.ActualHeight - popup.ActualHeight) / 2;
        }
        else
        {
            origin.X += confirmationPopup.HorizontalOffset;
            origin.Y += anchor.ActualHeight + confirmationPopup.VerticalOffset;
        }

        // Clamping keeps the popup inside the target; Math.Max(0, …) keeps the upper bound at or
        // above 0 when the popup is larger than the target, because Math.Clamp throws when max is
        // below min.
        origin.X = Math.Clamp(origin.X, 0, Math.Max(0, target.ActualWidth - popup.ActualWidth));
        origin.Y = Math.Clamp(origin.Y, 0, Math.Max(0, target.ActualHeight - popup.ActualHeight));
        var combined = new DrawingVisual();
        using (var drawing = combined.RenderOpen())
        {
            drawing.DrawImage(source, new Rect(0, 0, target.ActualWidth, target.ActualHeight));
            drawing.DrawImage(overlay, new Rect(origin, new Size(popup.ActualWidth, popup.ActualHeight)));
        }

        // The result keeps the source's pixel size, and both images are drawn in the target's
        // device-independent size.
        var bitmap = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(combined);
        return bitmap;
    }

    internal static void VerifyEditorBehavior(Action<bool, string> check)
    {
        SaveRecorder state = new();
        // The two null arguments leave the panel built over only the recorder, which fails saves
        // until Fail is cleared.
        ExtensionManagerPanel view = new(state, null, null);
        try
        {
            view.OnSelectionIndexChanged(0);
            var per = view.editor.Children.OfType<Tb2.ToggleSwitch>().Single();
            var limit = view.editor.Children.OfType<ComboBox>().Single();
            per.IsChecked = false;
            limit.SelectedItem = 50;
            // The save must throw IOException; if it returns instead, the
            // InvalidOperationException is not caught and the test fails.
            try
            {
                view.SaveConfigurationAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(UiStrings.Jk());
            }
            catch (IOException)
            {
            }

            // After the failed save, config keeps TextOnly and a limit of 25, while the draft
            // holds the edits and blocks hibernation.
            check(view.config.TextOnly && view.config.HistoryLimit == 25, UiStrings.JL());
            check(!view.draft.TextOnly && view.draft.HistoryLimit == 50 && view.HasChanges, UiStrings.Jl());
            check(!view.CanHibernate, UiStrings.JM());
            view.AddDefinition(UiStrings.eq());
            view.editor.Children.OfType<TextBox>().First().Text = UiStrings.Jm();
            // Switching to row 0 and back must keep the unsaved toggle and name, and nothing may
            // reach the recorder yet.
            view.OnSelectionIndexChanged(0);
            check(!view.editor.Children.OfType<Tb2.ToggleSwitch>().Single().IsChecked.Value, UiStrings.JN());
            view.OnSelectionIndexChanged(1);
            check(view.editor.Children.OfType<TextBox>().First().Text == UiStrings.Jm() &&
                  state.Saved.Definitions.Count == 0, UiStrings.Jn());
            state.Fail = false;
            // With failure turned off, the save must persist the toggle, the 50 limit and the new
            // name, and clear HasChanges.
            view.SaveConfigurationAsync().GetAwaiter().GetResult();
            check(!state.Saved.TextOnly && state.Saved.HistoryLimit == 50 &&
                  state.Saved.Definitions[0].Name == UiStrings.Jm(), UiStrings.JO());
            check(!view.HasChanges, UiStrings.Jo());
            check(view.CanHibernate, UiStrings.JP());
            view.AddDefinition(UiStrings.fo());
            // Setting this chord on the new definition's first button must make the save throw
            // FormatException, leaving one saved definition and unsaved changes.
            view.draft.Definitions.Last().Buttons[0].Chord = UiStrings.Jp();
            try
            {
                view.SaveConfigurationAsync().GetAwaiter().GetResult();
                throw new InvalidOperationException(UiStrings.JQ());
            }
            catch (FormatException)
            {
            }

            check(state.Saved.Definitions.Count == 1 && view.HasChanges, UiStrings.Jq());
            // With unsaved changes, waiting for owner exit shows the confirmation and stays
            // pending, which blocks hibernation.
            var cancel = view.WaitForOwnerExitAsync();
            check(view.confirmation.Visibility == Visibility.Visible && !cancel.IsCompleted, UiStrings.JR());
            check(!view.CanHibernate, UiStrings.Jr());
        }
        finally
        {
            view.Dispose();
        }
    }
}
