/*
 * Small holder classes that carry the state for event handlers, predicates and task callbacks used
 * while the panel edits its draft of widget definitions, instances and buttons. Most matchers
 * compare one stored Guid with a WidgetDefinition's Id, an extension instance's Id or a
 * ListBoxItem's Guid Tag. ButtonsEditContext rebuilds one grid row for each WidgetButton in its
 * list. Each row gets its own ButtonRemover and ButtonRowHandlers, which handle removal, drag
 * reordering, label and chord edits, and chord recording. Edits write straight into the panel's
 * draft or the button list, then call UpdateItemSummaries(false). ConfirmationFlow settles a
 * shared TaskCompletionSource with true or false.
 */
#nullable disable
namespace App;

internal sealed partial class ExtensionManagerPanel : global::System.Windows.Controls.UserControl, global::System.IDisposable
{
    /// <summary>
    /// Holds a definition Id in Id9 so list rows can be found by the Guid stored in their Tag.
    /// </summary>
    private sealed class DefinitionIdMatcher2
    {
        public global::System.Guid Id9;

        public DefinitionIdMatcher2()
        {
        }

        internal bool MatchesTag(global::System.Windows.Controls.ListBoxItem item)
        {
            // A row whose Tag is null or is not a Guid never matches, so such rows are skipped
            // rather than causing an error.
            return item.Tag is global::System.Guid tagId ? tagId == this.Id9 : false;
        }
    }

    /// <summary>
    /// Recolours a header button's icon when the button's enabled state changes. Both icon and
    /// button must be set before the handler is attached, because the handler reads both of them.
    /// </summary>
    private sealed class HeaderButtonContext
    {
        public global::System.Windows.Controls.TextBlock icon;
        public global::System.Windows.Controls.Button button;

        public HeaderButtonContext()
        {
        }

        /// <summary>
        /// The brush is chosen from button.IsEnabled, not from the event arguments. A new frozen
        /// brush is made on each change.
        /// </summary>
        internal void OnEnabledChanged(object sender, global::System.Windows.DependencyPropertyChangedEventArgs e) => this.icon.Foreground = global::App.ThemeHelper.CreateFrozenBrush(this.button.IsEnabled ? global::Localization.UiStrings.aTT() : global::Localization.UiStrings.aTs());
    }

    /// <summary>
    /// Predicate holder matching a candidate definition against the Id stored in Id8.
    /// </summary>
    private sealed class DefinitionIdMatcher
    {
        public global::System.Guid Id8;

        public DefinitionIdMatcher()
        {
        }

        internal bool MatchesDefinition(global::MitaFen.Core.WidgetDefinition candidate) => candidate.Id == this.Id8;
    }

    /// <summary>
    /// Lets several UI paths settle one pending confirmation. Because TrySetResult is used, the
    /// first caller decides the result and later calls are silently ignored. A Cancel after a
    /// finished RunAsync therefore cannot turn true into false.
    /// </summary>
    private sealed class ConfirmationFlow
    {
        public ExtensionManagerPanel Owner;
        public global::System.Threading.Tasks.TaskCompletionSource<bool> completion;

        public ConfirmationFlow()
        {
        }

        /// <summary>
        /// The completion is set to true only after the save has finished. If
        /// SaveConfigurationAsync throws, the completion is left unset by this method and the
        /// exception goes to whoever awaits RunAsync.
        /// </summary>
        internal async global::System.Threading.Tasks.Task RunAsync()
        {
            await this.Owner.SaveConfigurationAsync();
            this.completion.TrySetResult(true);
        }

        internal global::System.Threading.Tasks.Task Confirm()
        {
            this.completion.TrySetResult(true);
            return global::System.Threading.Tasks.Task.CompletedTask;
        }

        internal global::System.Threading.Tasks.Task Cancel()
        {
            this.completion.TrySetResult(false);
            return global::System.Threading.Tasks.Task.CompletedTask;
        }
    }

    /// <summary>
    /// Adapts a plain Action to a method that returns a Task, so synchronous work fits callers that
    /// expect Func&lt;Task&gt;. An exception from the action is thrown directly, not stored in a
    /// faulted task.
    /// </summary>
    private sealed class ActionRunner
    {
        public global::System.Action action;

        public ActionRunner()
        {
        }

        internal global::System.Threading.Tasks.Task Run()
        {
            this.action();
            return global::System.Threading.Tasks.Task.CompletedTask;
        }
    }

    /// <summary>
    /// Wraps a Func&lt;Task&gt; as a click handler that routes the work through the panel's
    /// RunGuardedAsync.
    /// </summary>
    private sealed class AsyncActionHandler
    {
        public ExtensionManagerPanel Owner;
        public global::System.Func<global::System.Threading.Tasks.Task> action;

        public AsyncActionHandler()
        {
        }

        /// <summary>
        /// As an async void handler, it gives control back to WPF at the await. Any exception that
        /// escapes the awaited call is raised on the dispatcher context, because there is no task
        /// to hold it.
        /// </summary>
        internal async void OnClick(object sender, global::System.Windows.RoutedEventArgs e)
        {
            await this.Owner.RunGuardedAsync(this.action);
        }
    }

    /// <summary>
    /// Matches both list rows and definitions against one captured definition. The definition's Id
    /// is read on every call, so the field must be set before either predicate is used.
    /// </summary>
    private sealed class DefinitionContext
    {
        public global::MitaFen.Core.WidgetDefinition definition;

        public DefinitionContext()
        {
        }

        internal bool MatchesTag(global::System.Windows.Controls.ListBoxItem item)
        {
            return item.Tag is global::System.Guid tagId ? tagId == this.definition.Id : false;
        }

        internal bool MatchesDefinition(global::MitaFen.Core.WidgetDefinition candidate) => candidate.Id == this.definition.Id;
    }

    /// <summary>
    /// Fills the panel's itemsSource with tagged rows and can later pick the row whose Tag equals
    /// preferredSelection.
    /// </summary>
    private sealed class ListItemAdder
    {
        public ExtensionManagerPanel Owner;
        public object preferredSelection;

        public ListItemAdder()
        {
        }

        internal void AddItem(string title, string detail, object tag)
        {
            global::System.Windows.Controls.ListBoxItem ListBoxItem = new global::System.Windows.Controls.ListBoxItem()
            {
                Tag = tag
            };
            // Only title and detail are supplied here; the last two row-content arguments are
            // passed as null.
            this.Owner.ApplyRowContent(ListBoxItem, title, detail, (string)null, (string)null);
            // Rows are appended in the order AddItem is called, so the list order follows the
            // caller's order.
            this.Owner.itemsSource.Add(ListBoxItem);
        }

        /// <summary>
        /// object.Equals compares boxed Guid tags by value. A null preferredSelection matches only
        /// rows whose Tag is also null.
        /// </summary>
        internal bool IsPreferred(global::System.Windows.Controls.ListBoxItem item) => object.Equals(item.Tag, this.preferredSelection);
    }

    private sealed class DefinitionIdFilter
    {
        public global::System.Guid Id10;

        public DefinitionIdFilter()
        {
        }

        internal bool MatchesDefinition(global::MitaFen.Core.WidgetDefinition candidate) => candidate.Id == this.Id10;
    }

    /// <summary>
    /// Shared state for deleting an entry: the tag being removed, the panel, and the selection to
    /// restore afterwards.
    /// </summary>
    private sealed class DeleteContext
    {
        public ExtensionManagerPanel.DefinitionTag content;
        public ExtensionManagerPanel Owner;
        public object retainedSelection;

        public DeleteContext()
        {
        }

        internal bool MatchesExtension(global::MitaFen.Extensions.ExtensionInstance instance) => instance.Id == this.content.Id;

        /// <summary>
        /// Reloads by re-selecting the extension with content.Id and passing retainedSelection
        /// through, so the earlier selection can be restored.
        /// </summary>
        internal global::System.Threading.Tasks.Task Reload() => this.Owner.SelectExtensionAsync(this.content.Id, this.retainedSelection);
    }

    /// <summary>
    /// Deletes one definition from the draft along with the instances that use it. It reaches the
    /// panel through its parent DeleteContext.
    /// </summary>
    private sealed class DefinitionDeleteContext
    {
        public global::System.Guid Id11;
        public global::MitaFen.Core.WidgetDefinition definition;
        public ExtensionManagerPanel.DeleteContext Owner;
        public global::System.Predicate<global::MitaFen.Core.WidgetInstance> predicate;

        public DefinitionDeleteContext()
        {
        }

        internal bool MatchesDefinition(global::MitaFen.Core.WidgetDefinition candidate) => candidate.Id == this.Id11;

        internal global::System.Threading.Tasks.Task Delete()
        {
            // List.Remove drops only the first entry equal to definition and does nothing if it is
            // no longer there.
            this.Owner.Owner.draft.Definitions.Remove(this.definition);
            global::System.Collections.Generic.List<global::MitaFen.Core.WidgetInstance> instances = this.Owner.Owner.draft.Instances;
            global::System.Predicate<global::MitaFen.Core.WidgetInstance> match;
            // The predicate is created on first use and stored, so repeated Delete calls reuse the
            // same delegate.
            if ((object)(match = this.predicate) == null)
                match = this.predicate = new global::System.Predicate<global::MitaFen.Core.WidgetInstance>(this.MatchesInstance);
            // Every instance whose DefinitionId equals the removed Id is dropped. For example,
            // three instances pointing at the deleted definition all go, and instances of other
            // definitions stay, so no instance is left pointing at a missing definition.
            instances.RemoveAll(match);
            // The list is rebuilt only after both removals, so it never shows the orphaned
            // instances.
            this.Owner.Owner.RebuildList(-1, this.Owner.retainedSelection);
            return global::System.Threading.Tasks.Task.CompletedTask;
        }

        internal bool MatchesInstance(global::MitaFen.Core.WidgetInstance instance) => instance.DefinitionId == this.definition.Id;
    }

    /// <summary>
    /// Holds the panel and a definition Id for the editor's toggle handlers. Both handlers change
    /// the draft and then refresh the summaries.
    /// </summary>
    private sealed class EditContext
    {
        public ExtensionManagerPanel Owner;
        public global::System.Guid Id2;

        public EditContext()
        {
        }

        internal void EnableTextOnly(object sender, global::System.Windows.RoutedEventArgs e)
        {
            this.Owner.draft.TextOnly = true;
            this.Owner.UpdateItemSummaries(false);
        }

        internal void DisableTextOnly(object sender, global::System.Windows.RoutedEventArgs e)
        {
            this.Owner.draft.TextOnly = false;
            this.Owner.UpdateItemSummaries(false);
        }

        internal bool MatchesDefinition(global::MitaFen.Core.WidgetDefinition candidate) => candidate.Id == this.Id2;
    }

    /// <summary>
    /// Writes the chosen history limit from a ComboBox into the draft.
    /// </summary>
    private sealed class HistoryLimitHandler
    {
        public global::System.Windows.Controls.ComboBox limit;
        public ExtensionManagerPanel.EditContext Owner;

        public HistoryLimitHandler()
        {
        }

        internal void OnLimitChanged(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only an int selection is applied. A null selection, or an item of another type,
            // leaves HistoryLimit and the summaries unchanged.
            if (!(this.limit.SelectedItem is int selectedLimit))
                return;
            this.Owner.Owner.draft.HistoryLimit = selectedLimit;
            this.Owner.Owner.UpdateItemSummaries(false);
        }
    }

    /// <summary>
    /// Keeps a definition's Name in step with its TextBox.
    /// </summary>
    private sealed class NameEditContext
    {
        public global::MitaFen.Core.WidgetDefinition Definition;
        public global::System.Windows.Controls.TextBox name;
        public ExtensionManagerPanel.EditContext Owner;

        public NameEditContext()
        {
        }

        internal void OnNameChanged(object sender, global::System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each text change copies the box's text as it is, untrimmed and possibly empty, into
            // the definition.
            this.Definition.Name = this.name.Text;
            this.Owner.Owner.UpdateItemSummaries(false);
        }
    }

    /// <summary>
    /// Editor for one list of WidgetButtons. The rows panel always mirrors the draft list, and each
    /// change to the list is followed by a full BuildRows.
    /// </summary>
    private sealed class ButtonsEditContext
    {
        public ExtensionManagerPanel Owner;
        public global::System.Windows.Controls.StackPanel rows;
        public global::System.Collections.Generic.List<global::MitaFen.Core.WidgetButton> draft;

        public ButtonsEditContext()
        {
        }

        /// <summary>
        /// Rebuilds every row from scratch. Recording is reset first, because the record button and
        /// chord box it may point at are about to be thrown away.
        /// </summary>
        internal void BuildRows()
        {
            this.Owner.ResetRecording();
            this.rows.Children.Clear();
            foreach (global::MitaFen.Core.WidgetButton button in this.draft)
            {
                // Each button gets a fresh remover and handler object, so every row's callbacks
                // point at their own item and not at the loop variable.
                ExtensionManagerPanel.ButtonRemover remover = new ExtensionManagerPanel.ButtonRemover();
                remover.Owner = this;
                remover.item = button;
                ExtensionManagerPanel.ButtonRowHandlers handlers = new ExtensionManagerPanel.ButtonRowHandlers();
                handlers.Owner = remover;
                global::System.Windows.Controls.Grid grid1 = new global::System.Windows.Controls.Grid();
                grid1.Margin = new global::System.Windows.Thickness(0.0d, 0.0d, 0.0d, 6.0d);
                grid1.Height = 34.0;
                grid1.AllowDrop = true;
                handlers.row = grid1;
                // The five columns are a 22 px drag handle, the label, the chord, and two 32 px
                // buttons. For a 486 px row, the 86 fixed pixels leave 400, which the 1 : 1.1 star
                // ratio splits into about 190.5 px for the label and 209.5 px for the chord.
                foreach (global::System.Windows.GridLength width in new global::System.Windows.GridLength[5]
                {
          new global::System.Windows.GridLength(22.0),
          new global::System.Windows.GridLength(1.0, global::System.Windows.GridUnitType.Star),
          new global::System.Windows.GridLength(1.1, global::System.Windows.GridUnitType.Star),
          new global::System.Windows.GridLength(32.0),
          new global::System.Windows.GridLength(32.0)
                })
                    handlers.row.ColumnDefinitions.Add(new global::System.Windows.Controls.ColumnDefinition()
                    {
                        Width = width
                    });
                // The handle is never given a column, so it stays in column 0 by default.
                global::System.Windows.Controls.TextBlock textBlock = handlers.handle = new global::System.Windows.Controls.TextBlock();
                textBlock.Text = global::Localization.UiStrings.aTt();
                textBlock.FontSize = 18.0;
                textBlock.VerticalAlignment = global::System.Windows.VerticalAlignment.Center;
                textBlock.Foreground = global::App.ThemeHelper.CreateFrozenBrush(global::Localization.UiStrings.dF());
                textBlock.Cursor = global::System.Windows.Input.Cursors.SizeAll;
                textBlock.ToolTip = (object)global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTU());
                handlers.row.Children.Add((global::System.Windows.UIElement)handlers.handle);
                // No drag is pending when a row is first built.
                handlers.dragStart = new global::System.Nullable<global::System.Windows.Point>();
                handlers.handle.MouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(handlers.OnHandleDown);
                handlers.handle.MouseMove += new global::System.Windows.Input.MouseEventHandler(handlers.OnHandleMove);
                handlers.row.DragOver += new global::System.Windows.DragEventHandler(handlers.OnRowDragOver);
                handlers.row.DragLeave += new global::System.Windows.DragEventHandler(handlers.OnRowDragLeave);
                handlers.row.Drop += new global::System.Windows.DragEventHandler(handlers.OnRowDrop);
                // The label and chord boxes both start from the button's current values and accept
                // at most 80 characters.
                global::System.Windows.Controls.TextBox textBox1 = handlers.label = this.Owner.CreateEditorTextBox(remover.item.Label, false);
                textBox1.Margin = new global::System.Windows.Thickness(0.0d, 0.0d, 6.0d, 0.0d);
                textBox1.Height = 32.0;
                textBox1.MinHeight = 32.0;
                textBox1.MaxLength = 80;
                textBox1.TextChanged += new global::System.Windows.Controls.TextChangedEventHandler(handlers.OnLabelChanged);
                global::System.Windows.Controls.Grid.SetColumn((global::System.Windows.UIElement)textBox1, 1);
                handlers.row.Children.Add((global::System.Windows.UIElement)textBox1);
                global::System.Windows.Controls.TextBox textBox2 = handlers.chord = this.Owner.CreateEditorTextBox(remover.item.Chord, false);
                textBox2.Margin = new global::System.Windows.Thickness(0.0d, 0.0d, 6.0d, 0.0d);
                textBox2.Height = 32.0;
                textBox2.MinHeight = 32.0;
                textBox2.MaxLength = 80;
                textBox2.TextChanged += new global::System.Windows.Controls.TextChangedEventHandler(handlers.OnChordChanged);
                global::System.Windows.Controls.Grid.SetColumn((global::System.Windows.UIElement)textBox2, 2);
                handlers.row.Children.Add((global::System.Windows.UIElement)textBox2);
                // The record button's work is done by the OnRecordClick handler attached below, so
                // the action passed to the factory does nothing.
                global::System.Windows.Controls.Button button1 = handlers.@record = this.Owner.CreateHeaderButton(global::Localization.UiStrings.@in(), new global::System.Action(ExtensionManagerPanel.DelegateCache.Instance.DoNothing));
                button1.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Stretch;
                button1.Margin = new global::System.Windows.Thickness(0.0d, 0.0d, 4.0d, 0.0d);
                button1.Padding = new global::System.Windows.Thickness(0.0d);
                button1.MinHeight = 32.0;
                button1.Height = 32.0;
                button1.ToolTip = (object)global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTu());
                button1.Click += new global::System.Windows.RoutedEventHandler(handlers.OnRecordClick);
                global::System.Windows.Controls.Grid.SetColumn((global::System.Windows.UIElement)button1, 3);
                handlers.row.Children.Add((global::System.Windows.UIElement)button1);
                // The remove button calls this row's ButtonRemover directly.
                global::System.Windows.Controls.Button button2 = this.Owner.CreateHeaderButton(global::Localization.UiStrings.FO(), new global::System.Action(handlers.Owner.Remove));
                button2.HorizontalAlignment = global::System.Windows.HorizontalAlignment.Stretch;
                button2.Margin = new global::System.Windows.Thickness(0.0d);
                button2.Padding = new global::System.Windows.Thickness(0.0d);
                button2.MinHeight = 32.0;
                button2.Height = 32.0;
                button2.ToolTip = (object)global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTV());
                global::System.Windows.Controls.Grid.SetColumn((global::System.Windows.UIElement)button2, 4);
                handlers.row.Children.Add((global::System.Windows.UIElement)button2);
                this.rows.Children.Add((global::System.Windows.UIElement)handlers.row);
            }
        }

        /// <summary>
        /// Adds a button, up to a limit of 32. At 32 or more, only a status message is shown and
        /// the list is left unchanged.
        /// </summary>
        internal void AddButton()
        {
            if (this.draft.Count >= 32)
            {
                this.Owner.status.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTv());
            }
            else
            {
                this.draft.Add(new global::MitaFen.Core.WidgetButton()
                {
                    Label = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTW()),
                    Chord = global::Localization.UiStrings.Bx()
                });
                // The rows are rebuilt before the summaries are refreshed, so the new row exists
                // by the time the summaries change.
                this.BuildRows();
                this.Owner.UpdateItemSummaries(false);
            }
        }
    }

    /// <summary>
    /// Removes one row's button from its list and redraws the rows.
    /// </summary>
    private sealed class ButtonRemover
    {
        public global::MitaFen.Core.WidgetButton item;
        public ExtensionManagerPanel.ButtonsEditContext Owner;

        public ButtonRemover()
        {
        }

        internal void Remove()
        {
            // List.Remove drops the first equal entry, then the whole row set is rebuilt from the
            // shorter list.
            this.Owner.draft.Remove(this.item);
            this.Owner.BuildRows();
            this.Owner.Owner.UpdateItemSummaries(false);
        }
    }

    /// <summary>
    /// Per-row state: the pending drag start point, the row's controls, and the ButtonRemover that
    /// links back to the item and its editor.
    /// </summary>
    private sealed class ButtonRowHandlers
    {
        public global::System.Nullable<global::System.Windows.Point> dragStart;
        public global::System.Windows.Controls.TextBlock handle;
        public global::System.Windows.Controls.Grid row;
        public global::System.Windows.Controls.TextBox label;
        public global::System.Windows.Controls.TextBox chord;
        public global::System.Windows.Controls.Button @record;
        public ExtensionManagerPanel.ButtonRemover Owner;

        public ButtonRowHandlers()
        {
        }

        /// <summary>
        /// Pressing the handle cancels any recording in progress and stores the press point,
        /// measured relative to the handle.
        /// </summary>
        internal void OnHandleDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e)
        {
            this.Owner.Owner.Owner.ResetRecording();
            this.dragStart = new global::System.Nullable<global::System.Windows.Point>(e.GetPosition((global::System.Windows.IInputElement)this.handle));
        }

        internal void OnHandleMove(object sender, global::System.Windows.Input.MouseEventArgs e)
        {
            // If the button has been released, the stored start point is dropped, so a later move
            // cannot start a drag left over from an earlier press.
            if (e.LeftButton != global::System.Windows.Input.MouseButtonState.Pressed)
            {
                this.dragStart = new global::System.Nullable<global::System.Windows.Point>();
                return;
            }
            if (!this.dragStart.HasValue)
                return;
            global::System.Windows.Point start = this.dragStart.GetValueOrDefault();
            global::System.Windows.Point position = e.GetPosition((global::System.Windows.IInputElement)this.handle);
            // A drag starts only once the move reaches the system minimum on at least one axis. If
            // the minimum is 4 px, a move of 3 px right and 3 px down starts nothing.
            if (global::System.Math.Abs(position.X - start.X) < global::System.Windows.SystemParameters.MinimumHorizontalDragDistance && global::System.Math.Abs(position.Y - start.Y) < global::System.Windows.SystemParameters.MinimumVerticalDragDistance)
                return;
            // The start point is cleared before DoDragDrop, which blocks until the drop ends. This
            // stops one press from starting a second drag.
            this.dragStart = new global::System.Nullable<global::System.Windows.Point>();
            // The payload is the WidgetButton object itself, stored under the shared format key
            // that the rows check for.
            global::System.Windows.DragDrop.DoDragDrop((global::System.Windows.DependencyObject)this.handle, (object)new global::System.Windows.DataObject(global::Localization.UiStrings.aTw(), (object)this.Owner.item), global::System.Windows.DragDropEffects.Move);
        }

        internal void OnRowDragOver(object sender, global::System.Windows.DragEventArgs e)
        {
            // Only data in the button format is accepted as a move. The event is marked handled
            // either way, and the row is highlighted even when the data is rejected.
            e.Effects = e.Data.GetDataPresent(global::Localization.UiStrings.aTw()) ? global::System.Windows.DragDropEffects.Move : global::System.Windows.DragDropEffects.None;
            e.Handled = true;
            this.row.Background = (global::System.Windows.Media.Brush)new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromArgb((byte)36, byte.MaxValue, (byte)157, (byte)66));
        }

        internal void OnRowDragLeave(object sender, global::System.Windows.DragEventArgs e) => this.row.Background = (global::System.Windows.Media.Brush)global::System.Windows.Media.Brushes.Transparent;

        internal void OnRowDrop(object sender, global::System.Windows.DragEventArgs e)
        {
            this.row.Background = (global::System.Windows.Media.Brush)global::System.Windows.Media.Brushes.Transparent;
            global::System.Collections.Generic.List<global::MitaFen.Core.WidgetButton> buttons = this.Owner.Owner.draft;
            // The drop applies only when the payload is a button from this same list and not this
            // row's own button.
            if (e.Data.GetData(global::Localization.UiStrings.aTw()) is global::MitaFen.Core.WidgetButton dropped && buttons.Contains(dropped) && (object)dropped != (object)this.Owner.item)
            {
                // Dropping below the row's midpoint places the item after the target. For list
                // [A,B,C,D], dropping A on the lower half of C gives target 2, then 3. A's source
                // index 0 is lower, so target becomes 2 after A is removed, and the result is
                // [B,C,A,D].
                int target = buttons.IndexOf(this.Owner.item);
                if (e.GetPosition((global::System.Windows.IInputElement)this.row).Y > this.row.ActualHeight / 2.0)
                    ++target;
                int source = buttons.IndexOf(dropped);
                buttons.Remove(dropped);
                // The target shifts down when the source was above it, because removing the source
                // moved the later items up by one. Dropping D on the upper half of B needs no
                // shift: [A,D,B,C].
                if (source < target)
                    --target;
                buttons.Insert(target, dropped);
                this.Owner.Owner.BuildRows();
                this.Owner.Owner.Owner.UpdateItemSummaries(false);
            }
            // Marked handled even when nothing moved, so the drop does not travel on to parent
            // elements.
            e.Handled = true;
        }

        /// <summary>
        /// Each label edit is written into the button at once, with no trimming.
        /// </summary>
        internal void OnLabelChanged(object sender, global::System.Windows.Controls.TextChangedEventArgs e)
        {
            this.Owner.item.Label = this.label.Text;
            this.Owner.Owner.Owner.UpdateItemSummaries(false);
        }

        /// <summary>
        /// Each chord edit is written into the button at once, whether it was typed or filled in by
        /// recording through the shared recordInput box.
        /// </summary>
        internal void OnChordChanged(object sender, global::System.Windows.Controls.TextChangedEventArgs e)
        {
            this.Owner.item.Chord = this.chord.Text;
            this.Owner.Owner.Owner.UpdateItemSummaries(false);
        }

        /// <summary>
        /// Toggles recording for this row. It compares references, so only the very same button
        /// object counts as already recording.
        /// </summary>
        internal void OnRecordClick(object sender, global::System.Windows.RoutedEventArgs e)
        {
            ExtensionManagerPanel panel = this.Owner.Owner.Owner;
            if ((object)panel.recording == (object)this.Owner.item)
            {
                panel.ResetRecording();
                panel.status.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.iO());
            }
            else
            {
                // Any other row's recording is reset before this row takes over the panel's
                // recording, recordButton and recordInput fields.
                panel.ResetRecording();
                panel.recording = this.Owner.item;
                panel.recordButton = this.@record;
                panel.recordInput = this.chord;
                this.@record.Content = (object)global::Localization.UiStrings.aTX();
                this.@record.Foreground = global::App.ThemeHelper.CreateFrozenBrush(global::Localization.UiStrings.Hj());
                panel.status.Text = global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTx());
                // The panel's recordTimeout timer is started once recording begins.
                panel.recordTimeout.Start();
            }
        }
    }

    /// <summary>
    /// Holds a capture callback and an original definition Id for checks against the draft.
    /// </summary>
    private sealed class CheckContext
    {
        public global::System.Action<string> capture;
        public ExtensionManagerPanel Owner;
        public global::System.Guid originalId;

        public CheckContext()
        {
        }

        /// <summary>
        /// Passes value to capture with a fixed prefix added in front.
        /// </summary>
        internal void CaptureName(string value) => this.capture(global::Localization.UiStrings.aTY() + value);

        internal void CaptureChord(string value) => this.capture(global::Localization.UiStrings.aTy() + value);

        /// <summary>
        /// Compares against the last definition in the draft. Enumerable.Last throws
        /// InvalidOperationException if Definitions is empty.
        /// </summary>
        internal bool MatchesLastName(global::System.Windows.Controls.TextBlock block) => block.Text == global::System.Linq.Enumerable.Last<global::MitaFen.Core.WidgetDefinition>((global::System.Collections.Generic.IEnumerable<global::MitaFen.Core.WidgetDefinition>)this.Owner.draft.Definitions).Name;

        internal bool MatchesOriginalId(global::MitaFen.Core.WidgetDefinition candidate) => candidate.Id == this.originalId;
    }

    /// <summary>
    /// Checks one definition, chosen by index, against a TextBox's text.
    /// </summary>
    private sealed class DefinitionProbe
    {
        public int index;
        public ExtensionManagerPanel.CheckContext Owner;

        public DefinitionProbe()
        {
        }

        /// <summary>
        /// index must be a valid position in Definitions, or the list indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal bool MatchesDefinitionName(global::System.Windows.Controls.TextBox box) => box.Text == this.Owner.Owner.draft.Definitions[this.index].Name;
    }
}
