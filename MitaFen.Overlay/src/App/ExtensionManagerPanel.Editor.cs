/*
 * Keeps the extension manager's editor in step with its working draft. RebuildList refills the row
 * list from the draft, and UpdateEditor rebuilds the controls for the selected row. Every edit
 * handler writes into the draft and then calls UpdateItemSummaries, which relabels the rows and
 * either schedules or starts a save. Hotkey recording state (recording, recordButton, recordInput,
 * recordingHeld, recorded) is shared by OnRecordKeyDown, OnRecordKeyUp and ResetRecording.
 * Deletion goes through a confirmation, and the removal happens only in the chosen callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Host;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.Extensions;

namespace App;

internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable
{
    /// <summary>
    /// Relabels each draft definition's row and drives auto-save. With restart true, a pending
    /// change is saved at once through RunGuardedAsync. Otherwise the timer is stopped and started
    /// again, so each edit restarts the wait before saving.
    /// </summary>
    private void UpdateItemSummaries(bool restart = false)
    {
        UpdateButtonStates();
        foreach (var saved in draft.Definitions)
        {
            // Rows are matched to definitions by their Guid tag, and a definition with no row is
            // skipped.
            ListBoxItem? row = itemsSource.FirstOrDefault(item => item.Tag is Guid id && id == saved.Id);
            if (row is null)
                continue;
            // A definition counts as changed when the saved config has no entry with its Id or
            // when the two serialize to different JSON, so the comparison is by content.
            WidgetDefinition? previous = config.Definitions.FirstOrDefault(item => item.Id == saved.Id);
            var changed = previous is null ||
                JsonSerializer.Serialize(previous) != JsonSerializer.Serialize(saved);
            // A blank or whitespace name falls back to a translated placeholder, and a suffix
            // chosen by the changed flag is appended.
            string marker = (string.IsNullOrWhiteSpace(saved.Name) ? Localizer.Translate(UiStrings.ie()) : saved.Name) +
                (changed ? UiStrings.iF() : UiStrings.Bx());
            // Note definitions show their page count, or a fixed text when they have zero pages;
            // every other kind shows its button count.
            string kindDetail = saved.Kind == UiStrings.eq()
                ? saved.GetNotePages().Count == 0
                    ? Localizer.Translate(UiStrings.iG())
                    : Localizer.Format(UiStrings.er(), saved.GetNotePages().Count)
                : Localizer.Format(UiStrings.@if(), saved.Buttons.Count);
            ApplyRowContent(row, marker, kindDetail, null, null);
        }
        if (HasChanges)
        {
            autoSaveTimer.Stop();
            if (restart)
                RunGuardedAsync(SaveConfigurationAsync);
            else
                autoSaveTimer.Start();
        }
        else
            autoSaveTimer.Stop();
    }

    /// <summary>
    /// Row 0 is always the settings row and definition i sits at row i+1, so index is a row
    /// position and a negative index clears the selection. A preferredSelection tag that matches a
    /// rebuilt row wins over the index.
    /// </summary>
    private void RebuildList(int index, object? preferredSelection = null)
    {
        // Read before the rows are cleared, because the selection and expanded row are lost once
        // they are cleared.
        var wasEditing = expandedItem is not null || index >= 0;
        // Stays true while rows are removed and re-added and becomes false again before
        // UpdateEditor or UpdateButtonStates runs.
        refreshing = true;
        var adder = new ListItemAdder { Owner = this, preferredSelection = preferredSelection };
        itemsSource.Clear();
        // The Guid.Empty tag marks the general settings row; UpdateEditor and HandleDeleteAsync
        // both check for it.
        adder.AddItem(Localizer.Translate(UiStrings.ep()), Localizer.Translate(UiStrings.ig()), Guid.Empty);
        foreach (WidgetDefinition definition in draft.Definitions)
        {
            adder.AddItem(definition.Name, definition.Kind == UiStrings.eq()
                ? definition.GetNotePages().Count == 0
                    ? Localizer.Translate(UiStrings.iG())
                    : Localizer.Format(UiStrings.er(), definition.GetNotePages().Count)
                : Localizer.Format(UiStrings.@if(), definition.Buttons.Count), definition.Id);
        }
        // Extension rows are kept as ready-made items and always follow the definition rows.
        foreach (ListBoxItem row in extensionRows)
            itemsSource.Add(row);
        ListBoxItem? preferred = preferredSelection is null
            ? null
            : itemsSource.FirstOrDefault(item => Equals(item.Tag, preferredSelection));
        if (preferred is not null)
        {
            list.SelectedItem = preferred;
            list.ScrollIntoView(preferred);
        }
        else if (index >= 0)
            SelectIndex(Math.Clamp(index, 0, draft.Definitions.Count));
        else
        {
            list.SelectedItem = null;
            CollapseItem(expandedItem);
        }
        refreshing = false;
        // If a row was open or selected before, the editor is rebuilt for the new selection;
        // otherwise only the buttons are refreshed.
        if (wasEditing)
            UpdateEditor();
        else
            UpdateButtonStates();
    }

    private void AddDefinition(string kind)
    {
        // The draft holds at most 64 definitions; past that only a status message is shown.
        if (draft.Definitions.Count >= 64)
        {
            status.Text = Localizer.Translate(UiStrings.iH());
            return;
        }
        draft.Definitions.Add(ExtensionListBuilder.CreateWidgetDefinition(kind));
        // After the add, Count is the row position of the new definition. For example, with three
        // definitions, index 3 selects rows 0–3's last entry, the new one.
        RebuildList(draft.Definitions.Count);
    }

    /// <summary>
    /// Multiline boxes wrap, accept Enter and are 200 high with a scrollbar that appears only when
    /// needed. Single-line boxes are 32 high with centred text.
    /// </summary>
    private TextBox CreateEditorTextBox(string text, bool multiline = false) => new()
    {
        Text = text,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MinHeight = multiline ? 180 : 32,
        Height = multiline ? 200 : 32,
        VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
        Margin = new Thickness(0, 6, 0, 12),
        VerticalScrollBarVisibility = multiline
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Hidden,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = multiline ? new Thickness(10, 8, 10, 8) : new Thickness(10, 5, 10, 5),
        Background = ThemeHelper.CreateFrozenBrush(UiStrings.DS()),
        BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.dI())
    };

    private Task HandleDeleteAsync(ListBoxItem item, FrameworkElement sender)
    {
        // Ignored while a confirmation is already open, for rows no longer listed, and for clicks
        // that did not come from this row's own delete button.
        if (Confirming || !itemsSource.Contains(item))
            return Task.CompletedTask;
        if (item.Content is not WidgetItemContent panel || panel.DeleteButton != sender)
            return Task.CompletedTask;
        // If the deleted row is the selected one there is nothing to keep, so RebuildList falls
        // back to the index. Otherwise the other row's tag is remembered so it is selected again.
        object? retainedSelection = list.SelectedItem == item
            ? null
            : ((list.SelectedItem as ListBoxItem)?.Tag);
        if (item.Tag is DefinitionTag(var instanceId, _, _))
        {
            // The name falls back to the placeholder when extensionContents is null or has no
            // instance with this id.
            string context = extensionContents?.Instances
                .FirstOrDefault(instance => instance.Id == instanceId)?.Name ??
                Localizer.Translate(UiStrings.ie());
            ShowConfirmationWithChoices(sender, UiStrings.Hi(), context, new (string, Func<Task>)[]
            {
                (UiStrings.ih(), ConfirmSelectedDeleteAsync),
                (UiStrings.iI(), static () => Task.CompletedTask)
            });
            return Task.CompletedTask;
        }
        // The settings row (Guid.Empty) and untagged rows cannot be deleted.
        if (item.Tag is not Guid id || id == Guid.Empty)
            return Task.CompletedTask;
        int definitionIndex = draft.Definitions.FindIndex(entry => entry.Id == id);
        if (definitionIndex < 0)
            return Task.CompletedTask;
        WidgetDefinition definition = draft.Definitions[definitionIndex];
        ShowConfirmationWithChoices(sender, UiStrings.Hi(), definition.Name, new (string, Func<Task>)[]
        {
            (UiStrings.ih(), () =>
            {
                // Runs only on confirmation. RebuildList(definitionIndex) selects the row just
                // above the removed one. For example, removing definitions[2] at row 3 selects row
                // 2, which is definitions[1]; removing definitions[0] selects the settings row.
                draft.Definitions.Remove(definition);
                status.Text = Localizer.Translate(UiStrings._Y());
                RebuildList(definitionIndex, retainedSelection);
                return Task.CompletedTask;
            }),
            (UiStrings.iI(), static () => Task.CompletedTask)
        });
        return Task.CompletedTask;

        // Captures instanceId and retainedSelection from the enclosing method for the confirm
        // choice.
        Task ConfirmSelectedDeleteAsync()
        {
            return SelectExtensionAsync(instanceId, retainedSelection);
        }
    }

    private void UpdateEditor()
    {
        if (expandedItem is not null && expandedItem != list.SelectedItem)
            CollapseItem(expandedItem);
        // Extension rows use their own editor and return before the teardown below.
        if (list.SelectedItem is ListBoxItem current && current.Tag is DefinitionTag extension)
        {
            ShowEditor(extension);
            ExpandSelectedItem();
            UpdateButtonStates();
            return;
        }
        // The teardown stops any hotkey recording, disposes the old sections and clears both
        // panels before new controls are added.
        ResetRecording();
        DisposeSections();
        editor.Children.Clear();
        editorActions.Children.Clear();
        if (list.SelectedItem is not ListBoxItem selected)
            return;
        status.Text = UiStrings.Bx();
        if (selected.Tag is Guid selectedItem)
        {
            if (selectedItem == Guid.Empty)
            {
                // editingIndex mirrors the row position: 0 for settings, and the definition index
                // plus 1 for definitions.
                editingIndex = 0;
                TextBlock intro = ThemeHelper.CreateTextBlock(UiStrings.ii(), 12, true);
                intro.Margin = new Thickness(0, 0, 0, 12);
                editor.Children.Add(intro);
                Wpf.Ui.Controls.ToggleSwitch textOnly = ThemeHelper.CreateToggleSwitch(UiStrings.iJ(), draft.TextOnly);
                textOnly.Checked += (s, e) => { draft.TextOnly = true; UpdateItemSummaries(); };
                textOnly.Unchecked += (s, e) => { draft.TextOnly = false; UpdateItemSummaries(); };
                editor.Children.Add(textOnly);
                TextBlock textOnlyInfo = ThemeHelper.CreateTextBlock(UiStrings.ij(), 12, true);
                textOnlyInfo.Margin = new Thickness(0, -2, 0, 12);
                editor.Children.Add(textOnlyInfo);
                editor.Children.Add(ThemeHelper.CreateDivider(new Thickness(0, 0, 0, 12)));
                TextBlock history = ThemeHelper.CreateTextBlock(UiStrings.iK(), 13, false);
                history.FontWeight = FontWeights.SemiBold;
                editor.Children.Add(history);
                // Only 25, 50 and 100 are offered; any other stored HistoryLimit shows no
                // selection.
                var combo = new ComboBox { ItemsSource = new[] { 25, 50, 100 }, SelectedItem = draft.HistoryLimit, Height = 32, Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 6, 0, 6) };
                combo.SelectionChanged += (s, e) => { draft.HistoryLimit = (int)combo.SelectedItem; UpdateItemSummaries(); };
                editor.Children.Add(combo);
                TextBlock historyInfo = ThemeHelper.CreateTextBlock(UiStrings.ik(), 12, true);
                historyInfo.Margin = new(0, 0, 0, 8);
                editor.Children.Add(historyInfo);
            }
            else
            {
                WidgetDefinition? definition = draft.Definitions.FirstOrDefault(item => item.Id == selectedItem);
                if (definition is null)
                    return;
                editingIndex = draft.Definitions.IndexOf(definition) + 1;
                if (definition.Kind == UiStrings.eq())
                    LoadNotePages(definition);
                else
                {
                    TextBlock nameLabel = ThemeHelper.CreateTextBlock(UiStrings.iL(), 13, false);
                    nameLabel.FontWeight = FontWeights.SemiBold;
                    editor.Children.Add(nameLabel);
                    TextBox name = CreateEditorTextBox(definition.Name, false);
                    // Names are capped at 80 characters, and each keystroke updates the definition
                    // and its row label.
                    name.MaxLength = 80;
                    name.TextChanged += (s, e) => { definition.Name = name.Text; UpdateItemSummaries(); };
                    editor.Children.Add(name);
                    editor.Children.Add(ThemeHelper.CreateDivider(new Thickness(0, 2, 0, 10)));
                    BuildButtonEditor(definition.Buttons);
                }
            }
        }
        UpdateItemSummaries(false);
        ExpandSelectedItem();
        ThemeHelper.SlideInVertical(editor, 8, 150);
    }

    /// <summary>
    /// WPF reports Alt combinations as Key.System, with the real key in SystemKey, and IME input as
    /// Key.ImeProcessed, with the real key in ImeProcessedKey. Both are unwrapped here.
    /// </summary>
    private static Key GetEffectiveKey(KeyEventArgs e) =>
        e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;

    /// <summary>
    /// The left and right variants of a modifier share one name, so the later Distinct calls merge
    /// them.
    /// </summary>
    private static string GetKeyDisplayName(Key key) => key switch
    {
        Key.LWin or Key.RWin => UiStrings.iN(),
        Key.LeftCtrl or Key.RightCtrl => UiStrings.il(),
        Key.LeftShift or Key.RightShift => UiStrings.iM(),
        Key.LeftAlt or Key.RightAlt => UiStrings.im(),
        _ => key.ToString()
    };

    /// <summary>
    /// Writes the recording's chord back into its input before clearing state. After a success this
    /// is the new chord; after Escape or a parse failure it is the old one.
    /// </summary>
    private void ResetRecording()
    {
        recordTimeout.Stop();
        Button? button = recordButton;
        if (button is not null)
        {
            button.Content = UiStrings.@in();
            button.ClearValue(Control.ForegroundProperty);
        }
        TextBox? input = recordInput;
        if (input is not null && recording is not null)
            input.Text = recording.Chord;
        recording = null;
        recordButton = null;
        recordInput = null;
        recordingHeld.Clear();
        recorded.Clear();
    }

    private void OnRecordKeyDown(object sender, KeyEventArgs e)
    {
        if (recording is null)
            return;
        // Marked handled so that, while recording, keys do not act on other controls.
        e.Handled = true;
        Key key = GetEffectiveKey(e);
        if (key == Key.Escape)
        {
            ResetRecording();
            status.Text = Localizer.Translate(UiStrings.iO());
            return;
        }
        // Auto-repeat is skipped. recordingHeld tracks the keys held right now, while recorded
        // keeps press order without duplicates.
        if (key == Key.None || e.IsRepeat)
            return;
        recordingHeld.Add(key);
        if (!recorded.Contains(key))
            recorded.Add(key);
        Button? button = recordButton;
        if (button is not null)
            button.ToolTip = string.Join(UiStrings.io(), recorded.Select(GetKeyDisplayName).Distinct());
    }

    private void OnRecordKeyUp(object sender, KeyEventArgs e)
    {
        if (recording is null)
            return;
        e.Handled = true;
        recordingHeld.Remove(GetEffectiveKey(e));
        // The chord is finished only when every held key has been released and at least one key
        // was recorded.
        if (recordingHeld.Count > 0 || recorded.Count == 0)
            return;
        // OrderBy is stable, so press order is kept and only Key.System moves to the end. For
        // example, pressing Ctrl, Shift, K and releasing them gives their three names joined by
        // the separator in that order.
        string chord = string.Join(UiStrings.iP(), recorded
            .OrderBy(item => item == Key.System ? 1 : 0).Select(GetKeyDisplayName).Distinct());
        try
        {
            // ParseChord acts as the validator. If it throws, its message is shown and the chord
            // is left unchanged.
            HotkeyParser.ParseChord(chord);
            recording.Chord = chord;
            status.Text = Localizer.Translate(UiStrings.ip());
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
        ResetRecording();
        UpdateItemSummaries(false);
    }

    /// <summary>
    /// The parameter named draft is the definition's button list, not the panel's draft field.
    /// ButtonsEditContext builds the rows and handles the add button.
    /// </summary>
    private void BuildButtonEditor(List<WidgetButton> draft)
    {
        var title = ThemeHelper.CreateTextBlock(UiStrings.iQ(), 12, true);
        title.Margin = new Thickness(0, 0, 0, 10);
        editor.Children.Add(title);
        var rows = new StackPanel();
        editor.Children.Add(rows);
        var buttons = new ButtonsEditContext { Owner = this, rows = rows, draft = draft };
        buttons.BuildRows();
        Button add = CreateHeaderButton(UiStrings.iq(), buttons.AddButton);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 8, 0, 0);
        editor.Children.Add(add);
    }

    internal void ValidateLayout(Action<bool, string> add)
    {
        // Each add call reports one pass or fail check: the list takes at least 88% of the panel's
        // width and is at least 260 high.
        add(list.ActualWidth >= ActualWidth * .88 && list.ActualHeight >= 260, UiStrings.iR());
        // managerContent must hold exactly one Border that contains the list, with the list
        // filling it to within 3 pixels each way.
        add(managerContent.Children.Count == 1 && managerContent.Children[0] is Border content &&
            content.IsAncestorOf(list) && list.ActualWidth >= managerContent.ActualWidth - 3 &&
            list.ActualHeight >= managerContent.ActualHeight - 3, UiStrings.ir());
        // There must be no GridSplitter anywhere and at most one column, so the list has no side
        // pane.
        add(!FindDescendants<GridSplitter>(this).Any() && managerContent.ColumnDefinitions.Count <= 1, UiStrings.iS());
        var scroll = FindDescendants<ScrollViewer>(list).First();
        // The list's first ScrollViewer must have content taller than its viewport, which means
        // the list can scroll.
        add(scroll.ViewportHeight > 0 && scroll.ExtentHeight > scroll.ViewportHeight, UiStrings.@is());
    }
}
