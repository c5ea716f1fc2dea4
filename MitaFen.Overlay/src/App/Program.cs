/*
 * Provides the private helper types behind ExtensionManagerPanel: a lazy depth-first walk of the
 * WPF visual tree, a shared set of small predicates and selectors over controls and extension
 * tuples, and small context objects whose fields carry the values their handler methods read. The
 * descendant walk yields the start element first when it already is the requested type, then
 * recurses into each visual child in index order. The confirmation handlers share the owner's
 * confirmationCancelled callback and detach it before any await, so a running handler does not
 * leave it for another path to pick up. The creation-dialog context rebuilds its list from option
 * arrays, keeps the selection by key, and clears the owner's dialog references when its own window
 * closes.
 */
using System.Linq;

namespace App
{
    sealed partial class ExtensionManagerPanel : System.Windows.Controls.UserControl, System.IDisposable
    {
        sealed partial class DescendantEnumerator<T> : System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable, System.Collections.Generic.IEnumerator<T>, System.Collections.IEnumerator, System.IDisposable
            where T : System.Windows.DependencyObject
        {
            /// <summary>
            /// Iterator state: 0 handed out and not started, -1 running or finished, 1 just yielded
            /// the start element, 2 just yielded a value from a child, -3 a child enumerator is
            /// open, -2 reusable by GetEnumerator (also what Dispose leaves behind).
            /// </summary>
            private int state31;
            private T current;
            /// <summary>
            /// Thread that created this object; GetEnumerator hands out this same instance only
            /// when called on that thread, and every other caller gets a fresh enumerator.
            /// </summary>
            private readonly int initialThreadId;
            private System.Windows.DependencyObject parent;
            /// <summary>
            /// Root element set by the creator; GetEnumerator copies it into parent on the
            /// enumerator it returns, so repeated enumerations of one object each start from the
            /// same root.
            /// </summary>
            public System.Windows.DependencyObject source;
            /// <summary>
            /// Index of the visual child whose subtree is being walked; it is checked against
            /// GetChildrenCount each time a subtree runs out, so the count is read again per child.
            /// </summary>
            private int childIndex;
            /// <summary>
            /// Recursive enumerator over the current child's subtree, null between children and
            /// after the walk ends.
            /// </summary>
            private System.Collections.Generic.IEnumerator<T> childEnumerator;

            /// <summary>
            /// Passing 0 gives an enumerator that is ready for MoveNext; with -2, GetEnumerator may
            /// hand out this instance itself on the creating thread.
            /// </summary>
            public DescendantEnumerator(int state)
            {
                state31 = state;
                initialThreadId = System.Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// An open child enumerator (state -3, or 2 after a child's yield) is disposed as well.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                // Afterwards the state is -2, so MoveNext falls to its default case and returns
                // false.
                if(state31 == -3 || state31 == 2)
                {
                    this.DisposeChildEnumerator();
                }
                childEnumerator = null;
                state31 = -2;
            }

            /// <summary>
            /// Pre-order depth-first walk. Example with T = Button: a Grid holding Button A and a
            /// Border that wraps Button B yields A, then B; the Grid is skipped because it is not a
            /// Button, and A is yielded before anything inside it.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // Marks a normal return; if anything throws before it is set, the finally block
                // disposes this enumerator together with any open child enumerator.
                bool completed = false;
                try
                {
                    switch(state31)
                    {
                        case 0:
                        state31 = -1;
                        // The start element itself counts: a walk for Button that starts at a
                        // Button yields that button before its content.
                        if(this.parent is T self)
                        {
                            current = self;
                            state31 = 1;
                            completed = true;
                            return true;
                        }
                        childIndex = 0;
                        break;
                        // Resuming after the start element was yielded: begin with the first
                        // visual child.
                        case 1:
                        state31 = -1;
                        childIndex = 0;
                        break;
                        // Resuming after a child's value: keep the same child enumerator and ask
                        // it for its next element.
                        case 2:
                        state31 = -3;
                        break;
                        // States -1, -2 and -3 mean finished, disposed, or already inside
                        // MoveNext, so nothing more is produced.
                        default:
                        completed = true;
                        return false;
                    }
                    while(true)
                    {
                        if(childEnumerator == null)
                        {
                            // All children done: the walk ends. For an element with no visual
                            // children this happens right after the start element, or on the first
                            // call if the start is not a T.
                            if(childIndex >= System.Windows.Media.VisualTreeHelper.GetChildrenCount(this.parent))
                            {
                                completed = true;
                                return false;
                            }
                            // Each child gets its own recursive enumerator, so the depth of nested
                            // enumerators follows the depth of the visual tree.
                            childEnumerator = ExtensionManagerPanel.FindDescendants2<T>(System.Windows.Media.VisualTreeHelper.GetChild(this.parent, childIndex)).GetEnumerator();
                            state31 = -3;
                        }
                        if(childEnumerator.MoveNext())
                        {
                            current = childEnumerator.Current;
                            state31 = 2;
                            completed = true;
                            return true;
                        }
                        // The child's subtree is exhausted; it is disposed before the index moves
                        // on so that no more than one child enumerator is open at a time.
                        this.DisposeChildEnumerator();
                        childEnumerator = null;
                        childIndex = childIndex + 1;
                    }
                }
                finally
                {
                    // Runs only on an exception; normal returns set completed first, so they keep
                    // the state they set.
                    if(!completed)
                    {
                        ((System.IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Sets state -1 first, then disposes the child if one is open; callers set the field
            /// to null themselves.
            /// </summary>
            private void DisposeChildEnumerator()
            {
                state31 = -1;
                if(childEnumerator != null)
                {
                    childEnumerator.Dispose();
                }
            }

            /// <summary>
            /// Holds the value stored by the latest MoveNext that returned true; before the first
            /// call it is default(T), and after the end it keeps the last value.
            /// </summary>
            T System.Collections.Generic.IEnumerator<T>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // Restarting means calling GetEnumerator again, which yields a fresh walk from
                // source.
                throw new System.NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator()
            {
                DescendantEnumerator<T> enumerator;
                // Reuse only applies when the object is in state -2 and on its creating thread;
                // otherwise a new enumerator starts at state 0, so concurrent loops never share
                // state.
                if(state31 == -2 && initialThreadId == System.Environment.CurrentManagedThreadId)
                {
                    state31 = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new DescendantEnumerator<T>(0);
                }
                // Every returned enumerator starts from source, whether it is this object or a new
                // one.
                enumerator.parent = this.source;
                return enumerator;
            }

            [System.Diagnostics.DebuggerHidden]
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                // The non-generic form hands out the same enumerator as the generic one.
                return ((System.Collections.Generic.IEnumerable<T>)this).GetEnumerator();
            }
        }

        [System.Serializable]
        sealed class DelegateCache
        {
            /// <summary>
            /// One shared instance is the target object for the instance methods below; the static
            /// fields hold delegates typed to fit them.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            public static System.Func<System.Windows.Controls.ListBoxItem, bool> ListItemEmptyGuidPredicate;
            
            public static System.Func<MitaFen.Core.WidgetDefinition, string> WidgetNameSelector;
            
            public static System.Func<System.Threading.Tasks.Task> CompletedTaskSourceFirst;
            
            public static System.Func<System.Threading.Tasks.Task> CompletedTaskSourceSecond;
            
            public static System.Func<System.Windows.Input.Key, int> KeyCodeSelector;
            
            public static System.Action NoOpAction;
            
            public static System.Func<System.Windows.Controls.Primitives.ScrollBar, bool> ScrollBarPredicate;
            
            public static System.Func<System.Windows.Controls.Primitives.ButtonBase, bool> ButtonBasePredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> PlaceholderTextBoxPredicate;
            
            public static System.Func<System.Windows.Controls.Button, bool> DisabledButtonPredicate;
            
            public static System.Func<System.Windows.Controls.Button, bool> FirstLabelButtonPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> MultilineTextBoxPredicate;
            
            public static System.Func<System.Windows.Controls.Button, bool> SecondDisabledButtonPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> FixedTextBoxPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> SingleLineTextBoxPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> MultilineInputPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> MultilineEditorPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> MultilineAreaPredicate;
            
            public static System.Func<System.Windows.Controls.TextBlock, bool> NoteTextBlockPredicate;
            
            public static System.Func<System.Windows.Controls.Button, bool> NoteButtonPredicate;
            
            public static System.Func<System.Windows.Controls.TextBox, bool> OptionTextBoxPredicate;
            
            public static System.Func<System.Windows.Controls.Button, bool> OptionButtonPredicate;
            
            public static System.Func<System.Windows.Controls.Button, bool> AlternateButtonPredicate;
            
            public static System.Action NoOpActionAlternate;
            
            public static System.Func<System.Windows.Controls.ListBoxItem, System.Guid> WidgetIdSelector;
            
            public static System.Func<System.ValueTuple<MitaFen.Extensions.ExtensionInstance, MitaFen.Extensions.ExtensionStatus, string, bool, int>, bool> ExtensionEnabledPredicate;
            
            public static System.Func<System.ValueTuple<MitaFen.Extensions.ExtensionInstance, MitaFen.Extensions.ExtensionStatus, string, bool, int>, int> ExtensionOrderSelector;
            
            public static System.Func<System.Windows.Controls.ListBoxItem, bool> NotWidgetItemPredicate;
            
            public static System.Func<System.Windows.Controls.StackPanel, System.Collections.Generic.IEnumerable<global::App.ManagementPage>> PanelItemsSelector;
            
            public static System.Func<global::App.ManagementPage, bool> NotBusyPredicate;
            
            public static System.Func<System.Windows.Controls.StackPanel, System.Collections.Generic.IEnumerable<global::App.ManagementPage>> StackPanelItemsSelector;
            
            public static System.Func<System.Threading.Tasks.Task> CompletedTaskSourceThird;

            /// <summary>
            /// True only for a boxed Guid tag equal to Guid.Empty; any other tag, including null or
            /// a DefinitionTag, gives false.
            /// </summary>
            internal bool IsEmptyGuidTag(System.Windows.Controls.ListBoxItem item)
            {
                System.Guid id;
                object tag = item.Tag;
                if(tag is System.Guid)
                {
                    id = (System.Guid)tag;
                    return id == System.Guid.Empty;
                }
                return false;
            }

            internal string GetWidgetName(MitaFen.Core.WidgetDefinition definition)
            {
                return definition.Name;
            }

            internal System.Threading.Tasks.Task GetCompletedTask()
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            internal System.Threading.Tasks.Task GetCompletedTaskAsync()
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            internal int GetKeyBlockCode(System.Windows.Input.Key key)
            {
                // Compares the key's display name with four localized strings.
                string name = ExtensionManagerPanel.GetKeyDisplayName(key);
                bool isModifier;
                if(name == global::Localization.UiStrings.il() || name == global::Localization.UiStrings.im() || name == global::Localization.UiStrings.iM() || name == global::Localization.UiStrings.iN())
                {
                    isModifier = true;
                }
                else
                {
                    isModifier = false;
                }
                // Returns 0 when the name matched one of the four strings, otherwise 1; for
                // example, a key whose display name equals none of them gives 1.
                return !isModifier ? 1 : 0;
            }

            internal void DoNothing()
            {
            }

            internal bool IsVisibleScrollBar(System.Windows.Controls.Primitives.ScrollBar scrollBar)
            {
                // Both conditions are needed: horizontal bars are ignored, and IsVisible is false
                // for a bar that is collapsed or whose ancestors are hidden.
                return scrollBar.Orientation == System.Windows.Controls.Orientation.Vertical && scrollBar.IsVisible;
            }

            internal bool HasAutomationIdPrefix(System.Windows.Controls.Primitives.ButtonBase button)
            {
                // Ordinal comparison, so the prefix must match case and characters exactly.
                return System.Windows.Automation.AutomationProperties.GetAutomationId(button).StartsWith(global::Localization.UiStrings.hX(), System.StringComparison.Ordinal);
            }

            internal bool HasPlaceholderText(System.Windows.Controls.TextBox textBox)
            {
                return textBox.Text == global::Localization.UiStrings.iY();
            }

            internal bool IsDisabled(System.Windows.Controls.Button button)
            {
                return !button.IsEnabled;
            }

            internal bool HasHeaderLabel(System.Windows.Controls.Button button)
            {
                string content = button.Content as string;
                // Content that is not a string (such as a panel) fails the null check; the label
                // is translated again on each call, so it follows the current language.
                return content != null && content == global::Launcher.Localizer.Translate(global::Localization.UiStrings.ih());
            }

            internal bool IsMultiline(System.Windows.Controls.TextBox textBox)
            {
                // AcceptsReturn true means the box takes Enter as a newline.
                return textBox.AcceptsReturn;
            }

            internal bool HasTitleLabel(System.Windows.Controls.Button button)
            {
                // Matches buttons whose string content equals the translated label.
                return button.Content as string == global::Launcher.Localizer.Translate(global::Localization.UiStrings.arT());
            }

            internal bool IsMultilineEditor(System.Windows.Controls.TextBox textBox)
            {
                return textBox.AcceptsReturn;
            }

            internal bool IsMultilineInput(System.Windows.Controls.TextBox textBox)
            {
                return textBox.AcceptsReturn;
            }

            internal bool IsSingleLine(System.Windows.Controls.TextBox textBox)
            {
                // The inverse of the AcceptsReturn checks above.
                return !textBox.AcceptsReturn;
            }

            internal bool IsMultilineBox(System.Windows.Controls.TextBox textBox)
            {
                return textBox.AcceptsReturn;
            }

            internal bool HasFixedText(System.Windows.Controls.TextBox textBox)
            {
                // Exact, case-sensitive text match against the localized string.
                return textBox.Text == global::Localization.UiStrings.fp();
            }

            internal bool HasNoteTextBlock(System.Windows.Controls.Button button)
            {
                // Searches the button's visual subtree; Any stops at the first TextBlock whose
                // text matches.
                return ExtensionManagerPanel.FindDescendants2<System.Windows.Controls.TextBlock>(button).Any((System.Windows.Controls.TextBlock textBlock) => textBlock.Text == global::Localization.UiStrings.aTj());
            }

            internal bool HasNoteText(System.Windows.Controls.TextBlock textBlock)
            {
                // Same text test as above, applied to a single TextBlock.
                return textBlock.Text == global::Localization.UiStrings.aTj();
            }

            internal bool IsMultilineArea(System.Windows.Controls.TextBox textBox)
            {
                return textBox.AcceptsReturn;
            }

            internal bool HasOptionLabel(System.Windows.Controls.Button button)
            {
                // Matches buttons by translated string content, like HasTitleLabel.
                return button.Content as string == global::Launcher.Localizer.Translate(global::Localization.UiStrings.Lp());
            }

            internal bool HasAlternateLabel(System.Windows.Controls.Button button)
            {
                return button.Content as string == global::Launcher.Localizer.Translate(global::Localization.UiStrings.aTK());
            }

            internal void DoNothingAlternate()
            {
            }

            internal System.Guid GetWidgetId(System.Windows.Controls.ListBoxItem item)
            {
                // The cast throws when Tag holds anything other than a DefinitionTag.
                return ((DefinitionTag)item.Tag).Id;
            }

            internal bool IsExtensionEnabled(System.ValueTuple<MitaFen.Extensions.ExtensionInstance, MitaFen.Extensions.ExtensionStatus, string, bool, int> item)
            {
                // Item4 is what BuildWidgetTuple sets to whether the status message is non-empty.
                return item.Item4;
            }

            internal int GetExtensionOrder(System.ValueTuple<MitaFen.Extensions.ExtensionInstance, MitaFen.Extensions.ExtensionStatus, string, bool, int> item)
            {
                // Item5 is the order value passed to BuildWidgetTuple.
                return item.Item5;
            }

            internal bool IsNotWidgetItem(System.Windows.Controls.ListBoxItem item)
            {
                // True for items without a DefinitionTag tag, including those whose Tag is a Guid
                // or null.
                return !(item.Tag is DefinitionTag);
            }

            internal System.Collections.Generic.IEnumerable<global::App.ManagementPage> GetPanelItems(System.Windows.Controls.StackPanel panel)
            {
                // OfType filters lazily, so the panel's children are read only when the result is
                // enumerated, and children of other types are skipped.
                return panel.Children.OfType<global::App.ManagementPage>();
            }

            internal bool IsNotBusy(global::App.ManagementPage page)
            {
                // Pages that report IsBusy are excluded.
                return !page.IsBusy;
            }

            internal System.Collections.Generic.IEnumerable<global::App.ManagementPage> GetStackPanelItems(System.Windows.Controls.StackPanel panel)
            {
                return panel.Children.OfType<global::App.ManagementPage>();
            }

            internal System.Threading.Tasks.Task GetCompletedTaskOther()
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }
        }

        sealed class LayoutProbe
        {
            /// <summary>
            /// Called once per pass before the layout update; the delegate is supplied by the
            /// creator of the probe.
            /// </summary>
            public System.Action pump;

            public ExtensionManagerPanel Owner;

            public string noteTitle;
            
            public System.Func<System.Windows.Controls.TextBlock, bool> NoteTextBlockPredicate;

            internal void PumpLayout()
            {
                // Five fixed passes of pump and UpdateLayout give deferred work several chances to
                // settle before the caller looks at the layout.
                for(int pass = 0; pass < 5; pass++)
                {
                    this.pump();
                    this.Owner.UpdateLayout();
                }
            }

            internal void ClickHeaderButton(WidgetItemContent content)
            {
                // Raising ClickEvent directly runs the Click handlers on the header without
                // pointer input; the layout update afterwards applies the effects of those
                // handlers.
                content.Header.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                this.Owner.UpdateLayout();
            }

            internal bool HasNoteBlock(System.Windows.Controls.Button button)
            {
                // Any match among the TextBlocks under the button counts; the comparison uses the
                // probe's noteTitle field, so set it first.
                return ExtensionManagerPanel.FindDescendants<System.Windows.Controls.TextBlock>(button).Any((System.Windows.Controls.TextBlock textBlock) => textBlock.Text == this.noteTitle);
            }

            internal bool HasNoteTitle(System.Windows.Controls.TextBlock textBlock)
            {
                return textBlock.Text == this.noteTitle;
            }
        }

        sealed class OperationCompletion
        {
            public ExtensionManagerPanel Owner;
            
            public System.Threading.Tasks.TaskCompletionSource<bool> operation;
            
            public System.Threading.Tasks.TaskCompletionSource<bool> cancelled;

            /// <summary>
            /// A fresh matcher holds the label for the Single lookup below.
            /// </summary>
            internal void SubmitLabel(string label)
            {
                LabelButtonMatcher matcher = new LabelButtonMatcher();
                matcher.label = label;
                // Updating layout before the search lets generated visual children exist in the
                // editor's tree.
                this.Owner.UpdateLayout();
                // Single throws unless exactly one Button in the editor carries the translated
                // label, so a missing or duplicated label fails loudly rather than clicking the
                // wrong button.
                ExtensionManagerPanel.FindDescendants2<System.Windows.Controls.Button>(this.Owner.editor).Single(matcher.MatchesLabel).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                this.Owner.UpdateLayout();
            }

            internal System.Threading.Tasks.Task GetOperationTask()
            {
                return this.operation.Task;
            }

            internal System.Threading.Tasks.Task CancelOperation()
            {
                // TrySetResult does nothing if the source is already completed, so repeated calls
                // are harmless.
                this.cancelled.TrySetResult(true);
                return System.Threading.Tasks.Task.CompletedTask;
            }
        }

        sealed class LabelButtonMatcher
        {
            public string label;

            internal bool MatchesLabel(System.Windows.Controls.Button button)
            {
                string content = button.Content as string;
                // Non-string content is rejected; the stored label is translated at match time.
                return content != null && content == global::Launcher.Localizer.Translate(this.label);
            }
        }

        sealed class CardFadeHandler
        {
            public System.Windows.Controls.Border card;
            
            public ExtensionManagerPanel Owner;

            internal void FadeOutCard(object sender, System.EventArgs e)
            {
                // Signature fits an EventHandler subscription; it passes the card, 0.0 and 140 to
                // ThemeHelper.
                ThemeHelper.SlideInVertical(this.card, 0.0, 140);
            }

            /// <summary>
            /// Async void event handler; the owner's fields are reset before any await, so the
            /// popup is already torn down while the callback runs.
            /// </summary>
            internal async void HideConfirmation(object sender, System.EventArgs e)
            {
                ThemeHelper.ClearAnimations(this.card);
                // Taking the callback and setting the field to null before awaiting means no other
                // handler can pick up and run the same callback.
                System.Func<System.Threading.Tasks.Task> onCancelled = this.Owner.confirmationCancelled;
                this.Owner.confirmationCancelled = null;
                this.Owner.confirmationPopup.PlacementTarget = null;
                this.Owner.confirmation.Children.Clear();
                this.Owner.confirmationActions.Children.Clear();
                this.Owner.UpdateButtonStates();
                // The callback is skipped once the owner is disposed; RunGuardedAsync wraps the
                // call.
                if(onCancelled != null && !this.Owner.disposed)
                {
                    await this.Owner.RunGuardedAsync(onCancelled);
                }
                // Focus is restored whether or not a callback ran.
                this.Owner.RestoreFocus();
            }
        }

        sealed class CancelFocusHandler
        {
            public ExtensionManagerPanel Owner;
            public System.Windows.Controls.Button cancelButton;

            internal void FocusCancelButton()
            {
                // Focus moves only while a confirmation is showing and the button can take it:
                // present, visible and enabled.
                if(this.Owner.Confirming && this.cancelButton != null && this.cancelButton.IsVisible && this.cancelButton.IsEnabled)
                {
                    this.cancelButton.Focus();
                }
            }
        }

        sealed class ChoiceInvoker
        {
            public System.ValueTuple<string, System.Func<System.Threading.Tasks.Task>> choice;
            public CancelFocusHandler Host;

            /// <summary>
            /// Runs one confirmation choice; the cancel callback is detached first so closing the
            /// confirmation after a successful choice does not also run it.
            /// </summary>
            internal async System.Threading.Tasks.Task InvokeChoice()
            {
                System.Func<System.Threading.Tasks.Task> onCancelled = this.Host.Owner.confirmationCancelled;
                this.Host.Owner.confirmationCancelled = null;
                try
                {
                    await this.choice.Item2.Invoke();
                    // Closes only after the choice completed without an exception.
                    this.Host.Owner.CloseConfirmation();
                }
                catch
                {
                    // On failure with the confirmation still open, the callback is put back so a
                    // later dismissal still runs it; if the confirmation already closed, it runs
                    // now. The original exception is rethrown in both cases.
                    if(this.Host.Owner.Confirming)
                    {
                        this.Host.Owner.confirmationCancelled = onCancelled;
                    }
                    else if(onCancelled != null)
                    {
                        await onCancelled.Invoke();
                    }
                    throw;
                }
            }
        }

        sealed class OptionKeyMatcher
        {
            public global::App.Host.ExtensionListItem option;

            internal bool MatchesKey(global::App.Host.ExtensionListItem candidate)
            {
                // Options are matched by Key only, so two options with different titles but the
                // same key count as the same.
                return candidate.Key == this.option.Key;
            }
        }

        sealed class CreationDialogContext
        {
            public global::App.Host.ExtensionListItem[] displayed;

            public System.Windows.Controls.ListBox list;
            
            public ExtensionManagerPanel Owner;

            public System.Windows.Window window;
            
            public Wpf.Ui.Controls.Button create;
            
            public System.Windows.Controls.TextBlock message;

            internal void RefreshOptions(global::App.Host.ExtensionListItem[] options)
            {
                // Element-wise comparison with the list already shown; an identical array skips
                // the rebuild and keeps the current items and selection. A null displayed array
                // counts as empty.
                if(System.MemoryExtensions.SequenceEqual<global::App.Host.ExtensionListItem>(new System.ReadOnlySpan<global::App.Host.ExtensionListItem>(options), new System.ReadOnlySpan<global::App.Host.ExtensionListItem>(this.displayed)))
                {
                    return;
                }
                string selectedKey;
                // Remembers the selected option's key before the items are cleared, so the
                // selection can be restored on the new items.
                global::App.Host.ExtensionListItem selected = (this.list.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as global::App.Host.ExtensionListItem;
                selectedKey = selected != null ? selected.Key : null;
                this.displayed = options;
                this.list.Items.Clear();
                foreach(global::App.Host.ExtensionListItem option in options)
                {
                    System.Windows.Controls.StackPanel newPanel = new System.Windows.Controls.StackPanel();
                    newPanel.Margin = new System.Windows.Thickness(8.0, 5.0, 8.0, 5.0);
                    System.Windows.Controls.StackPanel panel = newPanel;
                    System.Windows.Controls.TextBlock title = ThemeHelper.CreateTextBlock(option.Title, 14.0, false);
                    title.FontWeight = System.Windows.FontWeights.SemiBold;
                    title.TextWrapping = System.Windows.TextWrapping.NoWrap;
                    title.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                    title.ToolTip = option.Title;
                    panel.Children.Add(title);
                    System.Windows.Controls.ListBoxItem item;
                    // The provider line is added only when it differs from the title, so an option
                    // whose provider equals its title shows a single line.
                    if(option.Provider != option.Title)
                    {
                        System.Windows.Controls.TextBlock provider = ThemeHelper.CreateTextBlock(option.Provider, 12.0, true);
                        provider.Margin = new System.Windows.Thickness(0.0, 2.0, 0.0, 0.0);
                        provider.TextWrapping = System.Windows.TextWrapping.NoWrap;
                        provider.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                        provider.ToolTip = option.Provider;
                        panel.Children.Add(provider);
                    }
                    System.Windows.Controls.ListBoxItem newItem = new System.Windows.Controls.ListBoxItem();
                    newItem.Content = panel;
                    newItem.Tag = option;
                    newItem.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    newItem.Margin = new System.Windows.Thickness(0.0, 1.0, 0.0, 1.0);
                    item = newItem;
                    // The accessible name joins title and provider with a localized separator only
                    // when they differ; otherwise it is the title alone.
                    System.Windows.Automation.AutomationProperties.SetName(item, option.Title == option.Provider ? option.Title : option.Title + global::Localization.UiStrings.ib() + option.Provider);
                    this.list.Items.Add(item);
                    // Selection is restored by key; if several new options share that key, the
                    // last one ends up selected.
                    if(option.Key == selectedKey)
                    {
                        this.list.SelectedItem = item;
                    }
                }
            }

            internal void OnWindowClosed(object sender, System.EventArgs e)
            {
                // Only clears the owner's references when this window is still the owner's current
                // dialog, so closing an older dialog leaves a newer one's references in place.
                if(this.Owner.creationDialog == this.window)
                {
                    this.Owner.creationDialog = null;
                    this.Owner.updateCreationOptions = null;
                }
            }

            internal void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
            {
                this.window.Close();
            }

            internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
            {
                if(e.Key == System.Windows.Input.Key.Escape)
                {
                    // Marked handled so Escape does not reach other handlers after the window
                    // closes.
                    e.Handled = true;
                    this.window.Close();
                }
            }

            internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            {
                Wpf.Ui.Controls.Button createButton = this.create;
                System.Windows.Controls.ListBoxItem item = this.list.SelectedItem as System.Windows.Controls.ListBoxItem;
                // Create is enabled only when the selection is a ListBoxItem tagged with an option
                // whose Enabled flag is set; no selection or a foreign tag disables it.
                bool enabled = false;
                if(item != null)
                {
                    global::App.Host.ExtensionListItem option = item.Tag as global::App.Host.ExtensionListItem;
                    if(option != null)
                    {
                        enabled = option.Enabled;
                    }
                }
                createButton.IsEnabled = enabled;
            }

            internal async void OnCreateClick(object sender, System.Windows.RoutedEventArgs e)
            {
                System.Windows.Controls.ListBoxItem item = this.list.SelectedItem as System.Windows.Controls.ListBoxItem;
                if(item == null)
                {
                    return;
                }
                global::App.Host.ExtensionListItem option = item.Tag as global::App.Host.ExtensionListItem;
                if(option == null)
                {
                    return;
                }
                // The window is disabled while the selection runs, which blocks a second click or
                // a change of selection in the meantime.
                this.window.IsEnabled = false;
                try
                {
                    await this.Owner.SelectCreationOptionAsync(option);
                    this.window.Close();
                }
                catch(System.Exception ex)
                {
                    this.window.IsEnabled = true;
                    this.message.Text = ex.Message;
                    this.message.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        sealed class ExtensionStatusLookup
        {
            public global::App.CatalogModel state;

            internal System.ValueTuple<MitaFen.Extensions.ExtensionInstance, MitaFen.Extensions.ExtensionStatus, string, bool, int> BuildWidgetTuple(MitaFen.Extensions.ExtensionInstance instance, int order)
            {
                ExtensionInstanceMatcher matcher = new ExtensionInstanceMatcher();
                matcher.content = instance;
                // SingleOrDefault gives null when no package matches the instance's ExtensionId
                // and throws if more than one matches.
                MitaFen.Extensions.ExtensionStatus status = this.state.Catalog.Packages.SingleOrDefault(matcher.MatchesExtension);
                string statusMessage = global::App.Host.ExtensionStatusMessages.GetStatusMessage(status, matcher.content.TypeId, null);
                // Tuple layout: instance, status, message, whether the message is non-empty, and
                // the order argument; IsExtensionEnabled and GetExtensionOrder read the last two.
                return new System.ValueTuple<MitaFen.Extensions.ExtensionInstance, MitaFen.Extensions.ExtensionStatus, string, bool, int>(matcher.content, status, statusMessage, statusMessage.Length > 0, order);
            }
        }

        sealed class ExtensionInstanceMatcher
        {
            public MitaFen.Extensions.ExtensionInstance content;

            internal bool MatchesExtension(MitaFen.Extensions.ExtensionStatus status)
            {
                // Packages are matched on Id equal to the instance's ExtensionId.
                return status.Id == this.content.ExtensionId;
            }
        }

        sealed class ExtensionMatchContext
        {
            public System.Guid Id5;

            public MitaFen.Extensions.ExtensionInstance instance;
            
            internal bool MatchesInstanceId(MitaFen.Extensions.ExtensionInstance candidate)
            {
                return candidate.Id == this.Id5;
            }

            internal bool MatchesInstanceExtension(MitaFen.Extensions.ExtensionStatus status)
            {
                // The null-conditional access keeps a null instance from throwing here.
                return status.Id == this.instance?.ExtensionId;
            }

            internal bool MatchesRegistration(MitaFen.Extensions.ExtensionWidgetRegistration registration)
            {
                // Both conditions must hold: the same TypeId and a registration that allows
                // multiple instances.
                return registration.TypeId == this.instance.TypeId && registration.Multiple;
            }
        }

        sealed class ExtensionIdMatcher
        {
            public System.Guid Id6;

            internal bool MatchesId(MitaFen.Extensions.ExtensionInstance candidate)
            {
                // Exact Guid equality with the stored Id6.
                return candidate.Id == Id6;
            }
        }

        sealed partial class ExtensionIdHolder
        {
            public System.Guid Id7;
        }
    }
}
