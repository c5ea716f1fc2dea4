/*
 * Runs the extension manager panel's confirmation popup, its revision-driven refreshes and the
 * extension creation dialog, and holds scripted scenario routines that drive the inline editor,
 * chord recording and confirmation animations through caller-supplied check, pump, capture and
 * send callbacks. A confirmation is shown by rebuilding the shared confirmation panel, opening
 * confirmationPopup and queuing focus onto the last choice, which doubles as the cancel action.
 * Closing only clears IsOpen, so the popup's Closed handler does the follow-up work. Shared fields
 * such as busy, recording, confirmationReturnFocus and the observed revision counters tie these
 * methods together.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Host;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.Extensions;

namespace App {
    internal sealed partial class ExtensionManagerPanel : System.Windows.Controls.UserControl, System.IDisposable {
        /// <summary>
        /// Each step acts on the panel and then passes a condition and a message to check, so a
        /// failing step is reported by its message rather than stopping the run. The order matters:
        /// one header button is clicked repeatedly and each check assumes the expanded or collapsed
        /// state left by the clicks before it.
        /// </summary>
        internal void RunInlineEditorScenario(Action<bool, string> check, Action pump, Action<string> capture, Action<string> send) {
            LayoutProbe probe = new();
            probe.pump = pump;
            probe.Owner = this;
            check.Invoke(expandedItem == null && !((UIElement)editor).IsVisible, UiStrings.JS());
            this.OnSelectionIndexChanged(1);
            probe.PumpLayout();
            WidgetItemContent content = (WidgetItemContent)((ContentControl)(ListBoxItem)list.SelectedItem).Content;
            // Snapshot of the draft as JSON, compared again after expand and collapse to prove
            // that opening the inline editor does not alter the draft.
            string savedDraft = JsonSerializer.Serialize(draft, (JsonSerializerOptions)null);
            // Height before any click; the mid-animation check further down requires the body to
            // be strictly between 0 and this value.
            double collapsedHeight = ((FrameworkElement)content.BodySlot).ActualHeight;
            capture.Invoke(UiStrings.Js());
            probe.ClickHeaderButton(content);
            check.Invoke(!((UIElement)editor).IsVisible && !((UIElement)content.BodySlot).IsHitTestVisible && expandedItem == null, UiStrings.JT());
            // The animation checks and screenshots run only when the system animation setting is
            // on; otherwise the scenario goes straight to the second click.
            if (SystemParameters.ClientAreaAnimation) {
                Image preview = (((Decorator)content.BodySlot).Child as Image);
                BitmapSource source = (preview?.Source as BitmapSource);
                DpiScale scale = VisualTreeHelper.GetDpi(list);
                // The preview bitmap must fit the list in device pixels with one pixel of slack,
                // e.g. a list 400 DIP wide at DpiScaleX 1.5 allows at most Ceiling(600) + 1 = 601
                // pixels.
                check.Invoke(source != null && !((UIElement)preview).IsHitTestVisible && (source.PixelHeight <= Math.Ceiling(((FrameworkElement)list).ActualHeight * scale.DpiScaleY) + 1) && (source.PixelWidth <= Math.Ceiling(((FrameworkElement)list).ActualWidth * scale.DpiScaleX) + 1), UiStrings.Jt());
                probe.pump.Invoke();
                UpdateLayout();
                capture.Invoke(UiStrings.JU());
                check.Invoke(((FrameworkElement)content.BodySlot).Height > 0 && ((FrameworkElement)content.BodySlot).Height < collapsedHeight, UiStrings.Ju());
            }
            // Second click on the same header; afterwards the body slot must host inlineEditorHost
            // and the editor must be visible.
            probe.ClickHeaderButton(content);
            check.Invoke(((Decorator)content.BodySlot).Child == inlineEditorHost && ((UIElement)editor).IsVisible, UiStrings.JV());
            if (SystemParameters.ClientAreaAnimation) {
                probe.pump.Invoke();
                UpdateLayout();
                capture.Invoke(UiStrings.Jv());
            }
            probe.PumpLayout();
            // After layout settles, a NaN Height means the body has returned to automatic sizing
            // and no animation is left holding the height.
            check.Invoke(content.IsExpanded && ((UIElement)content.BodySlot).Visibility == System.Windows.Visibility.Visible && double.IsNaN(((FrameworkElement)content.BodySlot).Height) && !((UIElement)content.BodySlot).HasAnimatedProperties, UiStrings.JW());
            check.Invoke(((Decorator)content.BodySlot).Child == inlineEditorHost && JsonSerializer.Serialize(draft, (JsonSerializerOptions)null) == savedDraft, UiStrings.Jw());
            // Third click, then selecting index 2: the old item must end up collapsed and empty,
            // and the editor host must move into the new selection's body slot.
            probe.ClickHeaderButton(content);
            this.OnSelectionIndexChanged(2);
            UpdateLayout();
            probe.PumpLayout();
            check.Invoke(!content.IsExpanded && ((Decorator)content.BodySlot).Child == null && !((UIElement)content.BodySlot).HasAnimatedProperties, UiStrings.JX());
            check.Invoke(expandedItem == list.SelectedItem && ((FrameworkElement)inlineEditorHost).Parent == ((WidgetItemContent)((ContentControl)(ListBoxItem)list.SelectedItem).Content).BodySlot, UiStrings.Jx());
            // The new selection has its own WidgetItemContent, so the local reference is replaced
            // before any more header clicks.
            content = (WidgetItemContent)((ContentControl)(ListBoxItem)list.SelectedItem).Content;
            probe.ClickHeaderButton(content);
            // While this header is open a string is sent through send; the check that follows
            // expects the body to be emptied with no animation left running.
            send.Invoke(UiStrings.Ep());
            probe.pump.Invoke();
            check.Invoke(((Decorator)content.BodySlot).Child == null && !((UIElement)content.BodySlot).HasAnimatedProperties, UiStrings.JY());
            send.Invoke(UiStrings.Er());
            probe.pump.Invoke();
            probe.ClickHeaderButton(content);
            probe.PumpLayout();
            check.Invoke(content.IsExpanded && double.IsNaN(((FrameworkElement)content.BodySlot).Height) && ((UIElement)editor).IsVisible, UiStrings.Jy());
            // Two clicks in a row collapse and re-expand the item, so the editor is open again for
            // the note page steps.
            probe.ClickHeaderButton(content);
            probe.ClickHeaderButton(content);
            // The title is stored on the probe before HasNoteBlock is used as the filter;
            // Enumerable.Single throws unless exactly one button matches.
            probe.noteTitle = (this.draft.Definitions[1].GetNotePages()[0].Title);
            ((UIElement)Enumerable.Single(FindDescendants<Button>((DependencyObject)editor), probe.HasNoteBlock)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            UpdateLayout();
            probe.pump.Invoke();
            UpdateLayout();
            TextBox addPageText = Enumerable.Single(FindDescendants<TextBox>((DependencyObject)editor), DelegateCache.Instance.IsMultiline);
            // The host may fall short of its desired height by at most 0.5 DIP, and the multiline
            // box must get at least 200 DIP.
            check.Invoke(inlineEditorHost.ActualHeight >= inlineEditorHost.DesiredSize.Height - 0.5 && addPageText.ActualHeight >= 200, UiStrings.JZ());
            capture.Invoke(UiStrings.Jz());
            probe.PumpLayout();
            // The text box bounds are mapped into the body slot's coordinates, so their bottom can
            // be compared directly with the slot's ActualHeight, again allowing 0.5 DIP.
            Rect addPageTextBounds = addPageText.TransformToAncestor(content.BodySlot).TransformBounds(new Rect(addPageText.RenderSize));
            check.Invoke(double.IsNaN(((FrameworkElement)content.BodySlot).Height) && addPageTextBounds.Bottom <= ((FrameworkElement)content.BodySlot).ActualHeight + 0.5, UiStrings.jA());
            capture.Invoke(UiStrings.ja());
            ((UIElement)Enumerable.Single(FindDescendants<Button>((DependencyObject)editor), DelegateCache.Instance.HasTitleLabel)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            probe.PumpLayout();
            // A second slide starts while the first is still running; after three pumps the
            // transform object must be the one taken just after the second start.
            ThemeHelper.SlideInHorizontal((System.Windows.UIElement)editor, 24, 180);
            probe.pump.Invoke();
            ThemeHelper.SlideInHorizontal((System.Windows.UIElement)editor, -24, 400);
            System.Windows.Media.Transform settledNoteEditor = ((UIElement)editor).RenderTransform;
            for (int i = 0; i < 3; i++) {
                probe.pump.Invoke();
            }
            check.Invoke(!SystemParameters.ClientAreaAnimation || ((UIElement)editor).RenderTransform == settledNoteEditor, UiStrings.jB());
            // Five more pumps must let the slide finish: identity transform, no animated
            // properties and full opacity.
            for (int i = 0; i < 5; i++) {
                probe.pump.Invoke();
            }
            check.Invoke(((UIElement)editor).RenderTransform == Transform.Identity && !((UIElement)editor).HasAnimatedProperties && ((UIElement)editor).Opacity == 1, UiStrings.jb());
            capture.Invoke(UiStrings.jC());
            Button deleteButton = content.DeleteButton;
            // Clicking delete opens the confirmation; one pump later the card's opacity must lie
            // strictly between 0 and 1 while animations are on.
            deleteButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            UpdateLayout();
            probe.pump.Invoke();
            FrameworkElement animatedConfirmation = ((FrameworkElement)confirmationPopup.Child);
            check.Invoke(!SystemParameters.ClientAreaAnimation || animatedConfirmation.Opacity > 0 && animatedConfirmation.Opacity < 1, UiStrings.jc());
            capture.Invoke(UiStrings.jD());
            this.CloseConfirmation();
            check.Invoke(!Confirming, UiStrings.jd());
            probe.pump.Invoke();
            // Reopening right after a close must still end fully opaque with no leftover animation
            // once layout has been pumped.
            deleteButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            probe.PumpLayout();
            check.Invoke(Confirming && animatedConfirmation.Opacity == 1 && !animatedConfirmation.HasAnimatedProperties, UiStrings.jE());
            this.CloseConfirmation();
            probe.pump.Invoke();
            check.Invoke(!Confirming && managerContent.IsEnabled && !animatedConfirmation.HasAnimatedProperties, UiStrings.je());
            // Stopping the timer here means no autosave tick fires after the scenario's edits.
            autoSaveTimer.Stop();
        }

        /// <summary>
        /// Edits the first TextBox of entry 1 and starts a recording on the first button of
        /// definition 0, then sends strings: the first send must clear recording and stop
        /// recordTimeout, and the later sends must leave the same TextBox, its edited text and
        /// HasChanges in place. The edited text is put back at the end.
        /// </summary>
        internal void RunEditorLayoutCheck(Action<bool, string> check, Action<string> send) {
            this.OnSelectionIndexChanged(1);
            TextBox text = Enumerable.First(((System.Windows.Controls.Panel)editor).Children.OfType<System.Windows.Controls.TextBox>());
            string previousText = text.Text;
            text.Text = UiStrings.jF();
            MitaFen.Core.WidgetButton button = this.draft.Definitions[0].Buttons[0];
            this.recording = button;
            this.recordButton = new();
            this.recordTimeout.Start();
            send.Invoke(UiStrings.Ep());
            check.Invoke(this.recording == null && !this.recordTimeout.IsEnabled, UiStrings.jf());
            send.Invoke(UiStrings.Eq());
            send.Invoke(UiStrings.Er());
            UpdateLayout();
            check.Invoke(this.editingIndex == 1 && Enumerable.First(((System.Windows.Controls.Panel)editor).Children.OfType<System.Windows.Controls.TextBox>()) == text && text.Text == UiStrings.jF() && this.HasChanges, UiStrings.jG());
            text.Text = previousText;
        }

        /// <summary>
        /// Feeds synthetic key events into the record handlers. With Ctrl and Shift both down,
        /// releasing Ctrl alone must keep recording active, and only releasing the last key stores
        /// the chord and clears recording. A second pass records Ctrl+C. A third pass presses A and
        /// then calls ResetRecording, which must leave the chord from the second pass unchanged.
        /// </summary>
        internal void RunRecordingScenario(Action<bool, string> check) {
            MitaFen.Core.WidgetButton button = new() { Label = UiStrings.jg(), Chord = UiStrings.jH() };
            this.recording = button;
            this.recordButton = new();
            this.OnRecordKeyDown(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.LeftCtrl));
            this.OnRecordKeyDown(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.LeftShift));
            this.OnRecordKeyUp(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.LeftCtrl));
            check.Invoke(this.recording != null, UiStrings.jh());
            this.OnRecordKeyUp(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.LeftShift));
            check.Invoke(button.Chord == UiStrings.jI() && this.recording == null, UiStrings.ji());
            this.recording = button;
            this.recordButton = new();
            this.OnRecordKeyDown(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.LeftCtrl));
            this.OnRecordKeyDown(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.C));
            this.OnRecordKeyUp(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.C));
            this.OnRecordKeyUp(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.LeftCtrl));
            check.Invoke(button.Chord == UiStrings.fp(), UiStrings.jJ());
            this.recording = button;
            this.recordButton = new();
            this.OnRecordKeyDown(this, this.CreatePreviewKeyArgs(System.Windows.Input.Key.A));
            this.ResetRecording();
            check.Invoke(button.Chord == UiStrings.fp(), UiStrings.jj());
            status.Text = UiStrings.Bx();
        }

        /// <summary>
        /// The handler object holds the card, so its Opened and Closed handlers act on the same
        /// card that becomes the popup's child. Tab cycling and a separate focus scope keep
        /// keyboard focus inside the confirmation while it is open.
        /// </summary>
        private void WireConfirmationPopup() {
            CardFadeHandler handler = new();
            handler.Owner = this;
            ((UIElement)confirmation).PreviewKeyDown += OnConfirmationKeyDown;
            System.Windows.Input.KeyboardNavigation.SetTabNavigation(confirmation, System.Windows.Input.KeyboardNavigationMode.Cycle);
            System.Windows.Input.FocusManager.SetIsFocusScope(confirmation, true);
            confirmationError.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.jK());
            ((FrameworkElement)confirmationError).Margin = new(0, 10, 0, 0);
            // An assertive live setting makes assistive technology announce error text as soon as
            // it changes.
            AutomationProperties.SetLiveSetting(confirmationError, AutomationLiveSetting.Assertive);
            handler.card = ThemeHelper.CreateCard(confirmation, new Thickness(16));
            ((FrameworkElement)handler.card).Margin = new(0);
            confirmationPopup.Child = handler.card;
            confirmationPopup.Opened += handler.FadeOutCard;
            confirmationPopup.Closed += handler.HideConfirmation;
        }

        private void OnConfirmationPopupClosed(object sender, EventArgs e) {
            this.CloseConfirmation();
        }

        /// <summary>
        /// Escape counts only while a confirmation is open. It is marked handled even when busy, so
        /// it does not travel on, but during a busy action the popup stays open.
        /// </summary>
        private void OnConfirmationKeyDown(object sender, KeyEventArgs e) {
            if (!Confirming || e.Key != System.Windows.Input.Key.Escape) {
                return;
            }
            e.Handled = true;
            if (busy) {
                return;
            }
            this.CloseConfirmation();
        }

        /// <summary>
        /// Only clears IsOpen; the Closed handler wired in WireConfirmationPopup does the rest.
        /// </summary>
        private void CloseConfirmation() {
            confirmationPopup.IsOpen = false;
        }

        /// <summary>
        /// Does nothing while an action runs or a confirmation is still open. The stored target is
        /// cleared before use, so focus is restored at most once per confirmation, and only if the
        /// owner window is active and the element is visible and enabled.
        /// </summary>
        private void RestoreFocus() {
            if (busy || Confirming) {
                return;
            }
            System.Windows.IInputElement returnFocus = this.confirmationReturnFocus;
            this.confirmationReturnFocus = null;
            if (ownerWindow?.IsActive == true && returnFocus is System.Windows.UIElement { IsVisible: true, IsEnabled: true } focusable) {
                focusable.Focus();
            }
        }

        /// <summary>
        /// With no anchor and no detail, the popup is centered on managerContent at 360 DIP wide.
        /// </summary>
        private void ShowConfirmation(string message, params (string label, Func<Task> action)[] choices) {
            this.ShowConfirmationWithChoices(null, message, null, choices);
        }

        /// <summary>
        /// choices must not be empty, because choices[^1] throws on an empty array. The last choice
        /// is stored as confirmationCancelled and becomes the cancel button. Any recording in
        /// progress is reset before the panel is rebuilt.
        /// </summary>
        private void ShowConfirmationWithChoices(System.Windows.FrameworkElement anchor, string question, string detail, params (string label, Func<Task> action)[] choices) {
            CancelFocusHandler focusHandler = new();
            focusHandler.Owner = this;
            this.ResetRecording();
            ((System.Windows.Controls.Panel)confirmation).Children.Clear();
            ((System.Windows.Controls.Panel)confirmationActions).Children.Clear();
            // Without an anchor, whatever holds keyboard focus now is remembered so RestoreFocus
            // can return to it later.
            this.confirmationReturnFocus = (anchor ?? System.Windows.Input.Keyboard.FocusedElement);
            this.confirmationCancelled = (choices[^1].action);
            TextBlock text = ThemeHelper.CreateTextBlock(question, 14, false);
            text.FontWeight = FontWeights.SemiBold;
            ((System.Windows.Controls.Panel)confirmation).Children.Add(text);
            AutomationProperties.SetName(confirmation, Localizer.Translate(question));
            if (!string.IsNullOrWhiteSpace(detail)) {
                // The detail text replaces the placeholder text, and the tooltip repeats it in
                // full.
                TextBlock detailText = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 13, false);
                detailText.Tag = null;
                detailText.Text = detail;
                detailText.Margin = new(0, 8, 0, 0);
                detailText.ToolTip = detail;
                ((System.Windows.Controls.Panel)confirmation).Children.Add(detailText);
            }
            // The same error TextBlock is reused on every call. It is hidden and emptied here, and
            // it can be added again because Children.Clear above detached it.
            this.confirmationError.Text = UiStrings.Bx();
            ((UIElement)confirmationError).Visibility = System.Windows.Visibility.Collapsed;
            ((System.Windows.Controls.Panel)confirmation).Children.Add(confirmationError);
            focusHandler.cancelButton = null;
            // Choices are added in reverse, so the last choice is leftmost and has no left margin,
            // and each later button gets an 8 DIP gap. For three choices the row reads third,
            // second, first, and only the first choice passes true to CreateButton.
            for (int i = choices.Length - 1; i >= 0; i--) {
                ChoiceInvoker invoker = new();
                invoker.Host = focusHandler;
                invoker.choice = choices[i];
                System.Windows.Controls.Button button = this.CreateButton(invoker.choice.Item1, invoker.InvokeChoice, i == 0);
                button.Margin = new((((System.Windows.Controls.Panel)confirmationActions).Children.Count == 0 ? 0 : 8), 0, 0, 0);
                AutomationProperties.SetName(button, Localizer.Translate(invoker.choice.Item1));
                ((System.Windows.Controls.Panel)confirmationActions).Children.Add(button);
                if (i == choices.Length - 1) {
                    invoker.Host.cancelButton = button;
                }
            }
            ((System.Windows.Controls.Panel)confirmation).Children.Add(confirmationActions);
            Border animatedCard = ((Border)confirmationPopup.Child);
            animatedCard.Width = (anchor == null ? 360 : 320);
            confirmationPopup.PlacementTarget = (anchor ?? (System.Windows.UIElement)(object)managerContent);
            confirmationPopup.Placement = (anchor == null ? System.Windows.Controls.Primitives.PlacementMode.Center : System.Windows.Controls.Primitives.PlacementMode.Bottom);
            confirmationPopup.VerticalOffset = (anchor == null ? 0 : 8);
            // With an anchor the card sits 8 DIP below it, right-aligned: an anchor 100 DIP wide
            // gives 100 - 320 = -220, which lines the card's right edge up with the anchor's right
            // edge.
            confirmationPopup.HorizontalOffset = (anchor == null ? 0 : anchor.ActualWidth - animatedCard.Width);
            // Button states are updated once before and once after IsOpen is set.
            this.UpdateButtonStates();
            confirmationPopup.IsOpen = true;
            this.UpdateButtonStates();
            // Queued at Input priority, so it runs after this method returns and the popup has
            // opened.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(focusHandler.FocusCancelButton));
        }

        /// <summary>
        /// Calls after dispose are ignored. Both refreshes are started without awaiting and can
        /// both start for the same revision. The creation options refresh needs a visible, enabled
        /// dialog, no read already in progress and a new revision. The extension refresh also needs
        /// the panel to be visible and not busy.
        /// </summary>
        internal void OnRevisionChanged(long revision) {
            if (this.disposed) {
                return;
            }
            if (this.creationDialog is { IsVisible: true, IsEnabled: true } && !this.readingCreationOptions && revision != this.observedCreationOptions) {
                _ = this.RefreshCreationOptionsAsync(revision);
            }
            if (!this.IsVisible || revision == this.observedExtensions || this.readingExtensions || this.busy) {
                return;
            }
            _ = this.RefreshExtensionsAsync(revision);
        }

        internal System.Windows.Window CreateCreationDialog(ExtensionListItem[] options) {
            CreationDialogContext context = new();
            context.Owner = this;
            System.Windows.Window owner = System.Windows.Window.GetWindow(this);
            context.window = new() {
                Title = Localizer.Translate(UiStrings.ic()),
                Owner = owner,
                Width = 440,
                Height = 520,
                MinWidth = 360,
                MinHeight = 300,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            // Overrides the initial 520 height: 160 + 62 per option, clamped to 340..580. For
            // example, 3 options give 346, 0 options give 160 → 340, and 7 options give 594 → 580.
            context.window.Height = Math.Clamp(160 + (options.Length * 62), 340, 580);
            ThemeHelper.ApplyThemeToWindow(context.window);
            // DockPanel order matters: the heading docks at the top, the buttons at the bottom and
            // the message above them, and the list, added last, fills the remaining space.
            DockPanel root = new() { Margin = new(18) };
            context.window.Content = root;
            TextBlock heading = ThemeHelper.CreateTextBlock(UiStrings.jk(), 16, false);
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = new(0, 0, 0, 12);
            DockPanel.SetDock(heading, Dock.Top);
            root.Children.Add(heading);
            WrapPanel buttons = new() {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new(0, 14, 0, 0)
            };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            context.message = ThemeHelper.CreateTextBlock(UiStrings.Bx(), 12, true);
            ((UIElement)context.message).Visibility = System.Windows.Visibility.Collapsed;
            DockPanel.SetDock(context.message, Dock.Bottom);
            root.Children.Add(context.message);
            context.list = new() {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new(0),
                Padding = new(4)
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(context.list, System.Windows.Controls.ScrollBarVisibility.Disabled);
            root.Children.Add(ThemeHelper.CreateClippedGroup((UIElement)context.list));
            AutomationProperties.SetAutomationId(context.list, UiStrings.jL());
            // displayed starts empty before the first RefreshOptions call so the refresh has a
            // valid previous set to compare against.
            context.displayed = Array.Empty<ExtensionListItem>();
            context.RefreshOptions(options);
            this.creationDialog = context.window;
            this.updateCreationOptions = context.RefreshOptions;
            // Setting -1 means the next OnRevisionChanged with any other revision refreshes the
            // options while the dialog is visible.
            this.observedCreationOptions = -1;
            context.window.Closed += context.OnWindowClosed;
            context.create = ThemeHelper.CreateButton(UiStrings.jl(), true);
            // Create stays disabled until a selection enables it. IsDefault binds Enter to it, and
            // IsCancel on the cancel button binds Escape.
            context.create.IsEnabled = false;
            context.create.IsDefault = true;
            buttons.Children.Add(context.create);
            Wpf.Ui.Controls.Button cancel = ThemeHelper.CreateButton(UiStrings.iI(), false);
            cancel.IsCancel = true;
            cancel.Margin = new(8, 0, 0, 0);
            cancel.Click += context.OnCancelClick;
            buttons.Children.Add(cancel);
            context.window.PreviewKeyDown += context.OnKeyDown;
            AutomationProperties.SetAutomationId(context.create, UiStrings.jM());
            context.list.SelectionChanged += context.OnSelectionChanged;
            context.create.Click += context.OnCreateClick;
            return context.window;
        }

        /// <summary>
        /// An id is creatable only if an instance matches it, a package matches that instance,
        /// fewer than 64 instances exist, the status message is empty, the package state is one of
        /// two accepted values and some widget matches the registration. A null extensionContents
        /// yields false, and SingleOrDefault throws if more than one instance or package matches.
        /// </summary>
        private bool IsExtensionCreatable(System.Guid id) {
            ExtensionMatchContext context = new();
            context.Id5 = id;
            context.instance = this.extensionContents?.Instances.SingleOrDefault(context.MatchesInstanceId);
            MitaFen.Extensions.ExtensionStatus package = this.extensionContents?.Packages.SingleOrDefault(context.MatchesInstanceExtension);
            bool creatable = context.instance != null && package != null && this.extensionContents.Instances.Length < 64 && ExtensionStatusMessages.GetStatusMessage(package, context.instance.TypeId, null).Length == 0;
            if (creatable) {
                string state = package.State;
                creatable = state == UiStrings.jm() || state == UiStrings.gz();
            }
            return creatable && package.Widgets.Any(context.MatchesRegistration);
        }

        /// <summary>
        /// Selects the first row matching the id, or clears the selection if none matches.
        /// UpdateEditor is called directly only when busy, not refreshing and a row is selected.
        /// </summary>
        private void SelectExtensionRow(System.Guid id) {
            ExtensionIdHolder holder = new();
            holder.Id7 = id;
            this.list.SelectedItem = (Enumerable.FirstOrDefault(this.extensionRows, holder.MatchesItem));
            if (this.busy && !this.refreshing && this.list.SelectedItem != null) {
                this.UpdateEditor();
            }
        }
    }
}
