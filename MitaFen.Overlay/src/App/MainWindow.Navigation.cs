/*
 * Drives the desktop side of the main window: it picks which page panel is visible, restyles the
 * navigation entries, and refreshes headings, summaries and the log view. NavigatePage is the
 * central switch, and it always ends by calling RefreshHostCaptions. That method retranslates the
 * captions recorded by LocalizeTree. After a language revision change it also reapplies the font
 * and resyncs the language combo, extension list and widget labels. RefreshSummary reads the
 * service status and, for a HudClient, starts a widget reload when the remote widget revision
 * differs from the one last loaded. ExportScreenshots renders an off-screen window once per
 * available language, after checking that every tracked caption is translated.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Host;
using Desktop;
using Launcher;
using Localization;

namespace App
{
    internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        // Select the desktop page shown on the right side of the main window.
        internal void NavigatePage(string page)
        {
            // While an exit is requested, only the UiStrings.Er() page can still be selected;
            // every other request returns without changing anything.
            if (exitRequested && page != UiStrings.Er()) return;
            // The UiStrings.eg() page has no panel of its own and maps onto the UiStrings.Eh()
            // panel, while desktopPage keeps the raw name passed in.
            var canonicalPage = page == UiStrings.eg() ? UiStrings.Eh() : page;
            // Unknown page names are dropped before any state is touched.
            if (!desktopPages.ContainsKey(canonicalPage)) return;
            // The raw name is compared, so going from eg() to Eh() counts as a change even though
            // the same panel stays visible; changed gates the animations and the history reload.
            bool changed = desktopPage != page;
            // The branches read desktopPage before it is overwritten; the final branch refreshes
            // the preset manager for the Eq() page, and that call is not awaited.
            if (page == UiStrings.eg())
            {
                ShowSettingsCategory(UiStrings.eg(), false);
            }
            else if (page == UiStrings.Eh())
            {
                // Coming to Eh() from the eg() view resets the settings category to ec(), so the
                // shared panel no longer shows eg(); the history load is not awaited, so
                // navigation returns before it finishes.
                if (desktopPage == UiStrings.eg() || settingsCategory == UiStrings.eg()) ShowSettingsCategory(UiStrings.ec(), false);
                if (changed) _ = LoadConfigurationHistoryAsync();
            }
            else if (canonicalPage == UiStrings.Eq() && presetManager is not null) presetManager.RefreshAsync(true);
            // Stored only after the branches, which need the previous page to decide what to
            // reset.
            desktopPage = page;
            // Widget header actions appear only on the Er() page and only once a widget manager
            // exists.
            widgetHeaderActionsHost.Visibility = canonicalPage == UiStrings.Er() && widgetManager is not null
                ? Visibility.Visible : Visibility.Collapsed;

            // Exactly the panel under the canonical key stays visible; every other panel is
            // collapsed.
            foreach (var item in desktopPages)
            {
                var selected = item.Key == canonicalPage;
                item.Value.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                // Animating only on change means repeated calls for the current page do not
                // restart the slide.
                if (selected && changed) ThemeHelper.SlideInVertical(item.Value, 10.0, 180);
            }
            // The heading uses the raw name, so eg() and Eh() show different headings over the
            // same panel.
            desktopHeading.Text = page;
            // The description is chosen by raw name; any page not listed falls back to Et().
            desktopDescription.Text = page == UiStrings.Eq() ? UiStrings.ej()
                : page == UiStrings.Er() ? UiStrings.eK()
                : page == UiStrings.Es() ? UiStrings.ek()
                : page == UiStrings.Eh() ? UiStrings.eL()
                : page == UiStrings.eg() ? UiStrings.el()
                : UiStrings.Et();
            // The version badge may not exist; when it does, it shows only on the Ep() page.
            if (overviewVersionBadge is not null)
            {
                var selected = canonicalPage == UiStrings.Ep();
                overviewVersionBadge.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                if (selected && changed) ThemeHelper.SlideInVertical(overviewVersionBadge, 4.0, 160);
            }
            if (changed)
            {
                ThemeHelper.SlideInVertical(desktopHeading, 4.0, 150); ThemeHelper.SlideInVertical(desktopDescription, 4.0, 170);
            }
            // Navigation entries share keys with the pages. The selected entry gets highlight
            // brushes, and the others get the dj() brush for both background and border.
            foreach (var item in desktopNavigation)
            {
                var selected = item.Key == canonicalPage;
                item.Value.Background = ThemeHelper.CreateFrozenBrush(selected ? UiStrings.dp() : UiStrings.dj());
                item.Value.BorderBrush = ThemeHelper.CreateFrozenBrush(selected ? UiStrings.eM() : UiStrings.dj());
                // Entries without a desktopNavItems record keep only their background and border
                // styling.
                if (!desktopNavItems.TryGetValue(item.Key, out var parts)) continue;
                parts.Row.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                if (selected && changed) ThemeHelper.SlideInVertical(parts.Row, 3.0, 140);
                parts.Icon.Foreground = ThemeHelper.CreateFrozenBrush(selected ? UiStrings.DD() : UiStrings.dF());
                parts.Label.Foreground = ThemeHelper.CreateFrozenBrush(selected ? UiStrings.eN() : UiStrings.em());
                parts.Label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
            // Called last so any text revealed or changed above is translated in the same pass.
            RefreshHostCaptions();
        }
        private void RefreshSummary()
        {
            // On the Eq() page the preset list is refreshed with a false argument on every summary
            // refresh; the call is not awaited.
            if (desktopPage == UiStrings.Eq() && presetManager is not null) presetManager.RefreshAsync(false);
            var snap = service.Status;
            // Connected status formats the source count into eO(); otherwise the en() text is
            // shown.
            screenSummary.Text = snap.Connected ? Localizer.Format(UiStrings.eO(), snap.SourceCount) : Localizer.Translate(UiStrings.en());
            // Widgets must follow the shared UI language and refresh only after the remote revision changes.
            if (desktopWidgetLanguage != LocalizationManager.Current.Revision)
            {
                // The revision is stored before the rebuild, so one language change triggers
                // exactly one rebuild here.
                desktopWidgetLanguage = LocalizationManager.Current.Revision;
                RefreshWidgetSummary();
            }
            // A reload starts only for a HudClient, when no load is in progress, the revision
            // differs and connectionClock has reached nextDesktopWidgetRetry (milliseconds).
            if (service is HudClient remote && !loadingDesktopWidgets && remote.Snapshot.WidgetRevision != desktopWidgetRevision
                && connectionClock.Elapsed.TotalMilliseconds >= nextDesktopWidgetRetry)
            {
                StartWidgetRefresh(remote);
            }
        }

        private void RefreshWidgetSummary()
        {
            // Rows are rebuilt from scratch on each call; with no widgets loaded, only the eo()
            // placeholder count is shown.
            widgetSummaryRows.Children.Clear();
            if (desktopWidgets is null) { widgetCount.Text = Localizer.Translate(UiStrings.eo()); return; }
            widgetCount.Text = Localizer.Format(UiStrings.eP(), desktopWidgets.Definitions.Count);
            // Row 0 always holds the history limit; definition rows are numbered from 1.
            AddSummaryRow(Localizer.Translate(UiStrings.ep()), Localizer.Format(UiStrings.eQ(), desktopWidgets.HistoryLimit), 0);
            int index = 1;
            // At most three definitions get their own row.
            foreach (var definition in desktopWidgets.Definitions.Take(3))
            {
                var number = index++;
                // For eq() kinds the note page count is shown. When NotePages is null, it counts 1
                // if Text is non-empty and 0 otherwise, so null pages with Text "abc" show 1.
                // Other kinds show the button count.
                AddSummaryRow(definition.Name, definition.Kind == UiStrings.eq()
                    ? Localizer.Format(UiStrings.er(), definition.NotePages?.Count ?? (definition.Text.Length == 0 ? 0 : 1))
                    : Localizer.Format(UiStrings.eR(), definition.Buttons.Count), number);
            }
            // Extra definitions collapse into one row numbered 4; with 5 definitions it reports 2
            // more.
            if (desktopWidgets.Definitions.Count > 3)
                AddSummaryRow(Localizer.Format(UiStrings.eS(), desktopWidgets.Definitions.Count - 3), UiStrings.Bx(), 4);
        }

        private void UpdateLogView()
        {
            // The log is only written while the eg() or Eh() page is shown and the expander is
            // open, so it can lag until the next call after opening.
            if ((desktopPage != UiStrings.eg() && desktopPage != UiStrings.Eh()) || !logExpander.IsExpanded) return;
            // A null hostLog leaves just hostDetail plus a trailing newline.
            var visible = hostDetail + Environment.NewLine + hostLog?.ToString();
            // Skipping identical text keeps the caret, selection and scroll position untouched.
            if (log.Text == visible) return;

            // "Near bottom" requires no selection and an offset within 2 units of the end; only
            // then does the view follow new output.
            var wasNearBottom = log.SelectionLength == 0
                && log.VerticalOffset >= log.ExtentHeight - log.ViewportHeight - 2;
            var previousOffset = log.VerticalOffset;
            var previousSelectionStart = log.SelectionStart;
            var previousSelectionLength = log.SelectionLength;
            var previousText = log.Text;

            // The UI log keeps only 8,000 characters. Work out how much text rolled off so the
            // full-text update keeps the selection on the same characters.
            var discardedPrefix = 0;
            // A non-append update means the head of the text was trimmed, so the code estimates
            // how many leading characters vanished.
            if (previousText.Length > 0 && !visible.StartsWith(previousText, StringComparison.Ordinal))
            {
                // The search starts at max(0, length − 8,000). For 9,000 previous chars it starts
                // at 1,000; a newline at 1,050 makes the suffix start at 1,051.
                var firstRetainedLineStart = previousText.IndexOf('\n',
                    Math.Max(0, previousText.Length - 8_000));
                if (firstRetainedLineStart >= 0)
                {
                    var retainedSuffix = previousText[(firstRetainedLineStart + 1)..];
                    // If that suffix is found at 51 in the new text, discardedPrefix = 1,051 − 51
                    // = 1,000. If it is not found, the offset stays 0 and the old absolute
                    // position is reused.
                    var retainedSuffixStart = visible.IndexOf(retainedSuffix, StringComparison.Ordinal);
                    if (retainedSuffixStart >= 0)
                        discardedPrefix = firstRetainedLineStart + 1 - retainedSuffixStart;
                }
            }

            // The append path adds only the tail, which leaves existing text and layout in place.
            if (visible.StartsWith(previousText, StringComparison.Ordinal))
            {
                // Most coalesced log updates append, so avoid replacing the complete text.
                log.AppendText(visible[previousText.Length..]);
            }
            else
            {
                log.Text = visible;
            }
            // The start is shifted back by the discarded count and clamped into the new text, and
            // the length is cut to fit. Start 1,200 and length 50 with 1,000 discarded select
            // 200–250.
            log.Select(Math.Clamp(previousSelectionStart - discardedPrefix, 0, visible.Length),
                Math.Min(previousSelectionLength,
                    Math.Max(0, visible.Length - Math.Clamp(previousSelectionStart - discardedPrefix, 0, visible.Length))));

            // At the bottom the view follows the tail; otherwise the previous vertical offset is
            // restored.
            if (wasNearBottom) log.ScrollToEnd();
            else log.ScrollToVerticalOffset(previousOffset);
        }

        // Keep the combo box aligned when some other window or page changes the language.
        private void SyncLanguageCombo()
        {
            if (languageCombo == null) return;
            // The flag stays raised for the whole programmatic update and is cleared in finally
            // even if an assignment throws.
            syncingLanguageCombo = true;
            try
            {
                // The auto item's caption comes from the localizer, so it is retranslated on each
                // sync.
                if (languageAutoItem != null) languageAutoItem.Content = Localizer.Translate(UiStrings.es());
                var selection = LocalizationManager.Selection;
                ComboBoxItem? selected = null;
                // Tags are matched case-insensitively against the current selection; when nothing
                // matches, the auto item is selected.
                foreach (var item in languageCombo.Items.OfType<ComboBoxItem>())
                    if (string.Equals(item.Tag as string, selection, StringComparison.OrdinalIgnoreCase))
                    { selected = item; break; }
                languageCombo.SelectedItem = selected ?? languageAutoItem;
            }
            finally { syncingLanguageCombo = false; }
        }

        // Language switcher: manual selection or automatic OS-language following.
        private void BuildLanguagePanel(StackPanel c)
        {
            var row = new DockPanel { LastChildFill = true }; // DockPanel:確実に右寄せで句間を空ける
            // The combo and every item are registered in dynamicDesktopCaptions; language items
            // show their native names.
            languageCombo = new ComboBox { Width = 220, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            dynamicDesktopCaptions.Add(languageCombo);
            // The auto item, tagged eT(), is always the first entry.
            languageAutoItem = new ComboBoxItem { Tag = UiStrings.eT(), Content = Localizer.Translate(UiStrings.es()) };
            dynamicDesktopCaptions.Add(languageAutoItem);
            languageCombo.Items.Add(languageAutoItem);
            foreach (var lang in LocalizationManager.Available)
            {
                var item = new ComboBoxItem { Tag = lang.Code, Content = lang.NativeName };
                dynamicDesktopCaptions.Add(item);
                languageCombo.Items.Add(item);
            }
            // Syncing before SelectionChanged is attached keeps the initial selection from calling
            // OnConfigurationChangedAsync.
            SyncLanguageCombo();
            languageCombo.SelectionChanged += OnConfigurationChangedAsync;
            // The combo is added before the label, so the label becomes the last child and fills
            // the remaining width.
            DockPanel.SetDock(languageCombo, Dock.Right);
            row.Children.Add(languageCombo);
            var lbl = ThemeHelper.CreateTextBlock(UiStrings.et(), 12, true);
            lbl.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(lbl);
            c.Children.Add(row);
        }

        private void BuildStartupPanel(StackPanel c)
        {
            // The controller owns the buttons and texts created below and works against this
            // window as Owner.
            var controller = new CompatModeController();
            controller.Owner = this;
            var title = ThemeHelper.CreateTextBlock(UiStrings.eU(), 12, true);
            title.Margin = new Thickness(0, 0, 0, 8);
            c.Children.Add(title);
            // The initial mode is read from the manifest in the application base directory.
            controller.selectedCompat = ManifestManager.IsCompatibilityEnabled(AppContext.BaseDirectory);
            controller.currentEntryText = CreateCaptionText(12.5, false);
            controller.currentEntryText.FontWeight = FontWeights.Medium;
            controller.currentEntryText.Margin = new Thickness(0, 0, 0, 2);
            c.Children.Add(controller.currentEntryText);
            // The two buttons get opposite flags, derived from the same compatibility state.
            controller.defaultBtn = ThemeHelper.CreateButton(UiStrings.eu(), !controller.selectedCompat);
            controller.compatBtn = ThemeHelper.CreateButton(UiStrings.eV(), controller.selectedCompat);
            // The relabel method is kept so the entry text can be refreshed later; it also runs
            // once immediately.
            updateStartupEntryUi = controller.RefreshLabels;
            controller.RefreshLabels();
            controller.statusMsg = CreateCaptionText(12, true);
            controller.statusMsg.Margin = new Thickness(0, 6, 0, 0);
            controller.defaultBtn.Click += controller.OnDefaultClick;
            controller.compatBtn.Click += controller.OnCompatClick;
            AddButtonRow(c, new Button[] { controller.defaultBtn, controller.compatBtn });
            c.Children.Add(controller.statusMsg);
        }

        private void HookWindowEvents()
        {
            // The handler is wired only when the service is a HudClient; otherwise no window event
            // is subscribed.
            var handler = new SleepRequestHandler();
            handler.Owner = this;
            handler.remote = service as HudClient;
            if (handler.remote == null) return;
            IsVisibleChanged += handler.OnPropertyChanged;
            StateChanged += handler.OnTimerElapsed;
            Loaded += handler.OnClick;
            // A desktop sleep request from the remote client is routed to ScheduleHide.
            handler.remote.DesktopSleepRequested += handler.ScheduleHide;
        }

        // Manage user-installed extensions as API catalog entries.
        private void BuildExtensionPanel(StackPanel c)
        {
            // The panel gets delegates for fetching configuration, logging, revision and hash, and
            // its header caption is registered like the other dynamic captions.
            extensionManager = new ExtensionListPanel(FetchConfigurationAsync, AppendLog, GetExtensionRevision, GetRevisionHash);
            dynamicDesktopCaptions.Add(extensionManager.HeaderCaption);
            c.Children.Add(extensionManager);

        }

        // Traverse WPF content and record elements currently rendering one of the source captions for later language checks.
        private void LocalizeTree(DependencyObject root)
        {
            // The context carries the window and the current node and is passed by reference to
            // each TrackCaption call.
            var context = new CaptionContext { OwnerWindow = this, root = root };
            // workspaceText and statusBadgeText are excluded from Text tracking.
            if (context.root is TextBlock && context.root != workspaceText && context.root != statusBadgeText) TrackCaption(TextBlock.TextProperty, ref context);
            if (context.root is ContentControl) TrackCaption(ContentControl.ContentProperty, ref context);
            if (context.root is HeaderedContentControl) TrackCaption(HeaderedContentControl.HeaderProperty, ref context);
            // Every FrameworkElement has its tooltip checked, so one element may be tracked under
            // several properties.
            if (context.root is FrameworkElement) TrackCaption(FrameworkElement.ToolTipProperty, ref context);
            // Recursion follows the logical tree, so parts generated by control templates are not
            // visited.
            foreach (var child in LogicalTreeHelper.GetChildren(context.root).OfType<DependencyObject>()) LocalizeTree(child);
        }

        // Render each supported locale to PNG files.
        internal static void ExportScreenshots(string outputDirectory)
        {
            // A headless run gets an Application with explicit shutdown, so closing the window
            // does not end it.
            if (Application.Current is null) new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The window sits at −10000, −10000 and stays out of the taskbar, so rendering it does
            // not disturb the desktop.
            var window = new MainWindow(true, null, true, null, 0, UiStrings.Bx()) { ShowInTaskbar = false, ShowActivated = false, Left = -10000, Top = -10000, WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show();
            // Stopping the timer keeps periodic updates from changing content between captures.
            window.hostTimer.Stop();
            foreach (var lang in LocalizationManager.Available)
            {
                // Layout is forced after the language switch so translated text is measured before
                // rendering.
                LocalizationManager.SelectLanguage(lang.Code); window.RefreshStatus(); window.UpdateLayout();
                // A caption that does not match its translation aborts the export with an
                // exception naming the source; PNGs already written for earlier languages remain.
                foreach (var caption in window.hostCaptions)
                    if (!Equals(caption.Target.GetValue(caption.Property), Localizer.Translate(caption.Source)))
                        throw new InvalidOperationException(UiStrings.ev() + caption.Source);
                // Animations are stopped so each capture shows final values rather than a
                // mid-slide frame.
                StopAnimations(window);
                // The bitmap takes the window's actual size at 96 DPI.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                // Each file is named from the language code plus eW(), and the stream is disposed
                // at the end of each iteration.
                using var stream = System.IO.File.Create(System.IO.Path.Combine(outputDirectory, lang.Code + UiStrings.eW()));
                encoder.Save(stream);
            }
            // Reached only if every language passed the caption check.
            window.RequestExit();
        }
        private void RefreshHostCaptions()
        {
            var settings = LocalizationManager.Current;
            // reapply is true when the language revision differs from the one last applied to the
            // captions.
            bool reapply = hostLanguageRevision != settings.Revision;
            foreach (var caption in hostCaptions)
            {
                // Only string values are handled; other content is left alone.
                if (caption.Target.GetValue(caption.Property) is not string current) continue;
                // Without a language change, a caption still showing its last translation is
                // skipped.
                if (!reapply && current == caption.Last) continue;
                // A value different from Last was set elsewhere and becomes the new source. If
                // Last was "X" and the value is now "Y", "Y" is translated and stored.
                if (current != caption.Last) caption.Source = current;
                caption.Last = Localizer.Translate(caption.Source);
                // SetCurrentValue updates the value without replacing the property's existing
                // binding or local value.
                caption.Target.SetCurrentValue(caption.Property, caption.Last);
            }

            // Re-apply visible dynamic captions only after an actual language change, then keep font switching automatic.
            if (reapply)
            {
                // The font comes from the current language settings.
                FontFamily = new FontFamily(settings.FontFamily);
                // The revision is recorded first, so the dependent refreshes below run once per
                // change.
                hostLanguageRevision = settings.Revision;
                RefreshSidebarState();
                SyncLanguageCombo();
                extensionManager?.RefreshListTitle();
                widgetManager?.RefreshLocalizedLabels();
            }
        }

        private static System.Windows.Media.Animation.DoubleAnimation CreateFadeAnimation(double from, double to, int duration)
        {
            // When system client-area animations are off, the duration is zero and the value jumps
            // immediately.
            var enabled = SystemParameters.ClientAreaAnimation;
            return new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromMilliseconds(enabled ? duration : 0))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };
        }
        private static void FadeIn(System.Windows.UIElement element, double from, int duration)
        {
            // Setting the base opacity to 1 first matters because FillBehavior.Stop drops back to
            // the base value when the animation ends.
            element.Opacity = 1;
            element.BeginAnimation(OpacityProperty, CreateFadeAnimation(from, 1, duration));
        }

        private void BuildNavStyles()
        {
            // This toggle-button template becomes the header of the log expander built below.
            var togBtn = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
            // The root border is named ew() so trigger setters can target it.
            var root = new System.Windows.FrameworkElementFactory(typeof(Border)) { Name = UiStrings.ew() };
            root.SetValue(Border.BackgroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.dh()));
            root.SetValue(Border.BorderBrushProperty, ThemeHelper.CreateFrozenBrush(UiStrings.dI()));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // Padding is bound to the templated parent's dK() property.
            root.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding(UiStrings.dK()) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var body = new System.Windows.FrameworkElementFactory(typeof(DockPanel));
            // The arrow is named eX(), docked right, and has its text swapped to eZ() by the
            // checked trigger.
            var arrow = new System.Windows.FrameworkElementFactory(typeof(TextBlock)) { Name = UiStrings.eX() };
            arrow.SetValue(TextBlock.TextProperty, UiStrings.ex()); arrow.SetValue(TextBlock.ForegroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.dF()));
            arrow.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); arrow.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));
            arrow.SetValue(DockPanel.DockProperty, Dock.Right); body.AppendChild(arrow);
            var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); body.AppendChild(content);
            root.AppendChild(body); togBtn.VisualTree = root;
            var hover = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new System.Windows.Setter(Border.BackgroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.dp()), UiStrings.ew()));
            hover.Setters.Add(new System.Windows.Setter(Border.BorderBrushProperty, ThemeHelper.CreateFrozenBrush(UiStrings.eY()), UiStrings.ew()));
            togBtn.Triggers.Add(hover);
            // The checked trigger is added after the hover trigger, so its setters win when both
            // apply.
            var check = new System.Windows.Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            check.Setters.Add(new System.Windows.Setter(Border.BackgroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.ey()), UiStrings.ew()));
            check.Setters.Add(new System.Windows.Setter(Border.BorderBrushProperty, ThemeHelper.CreateFrozenBrush(UiStrings.dL()), UiStrings.ew()));
            check.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.DD())));
            check.Setters.Add(new System.Windows.Setter(TextBlock.ForegroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.DD()), UiStrings.eX()));
            check.Setters.Add(new System.Windows.Setter(TextBlock.TextProperty, UiStrings.eZ(), UiStrings.eX()));
            togBtn.Triggers.Add(check);

            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Expander));
            var panel = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
            var toggleButton = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            // Content is bound through ez(), and IsChecked is bound two-way through Fa(), so
            // clicking the header changes the expander's state.
            toggleButton.SetBinding(System.Windows.Controls.ContentControl.ContentProperty, new System.Windows.Data.Binding(UiStrings.ez()) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            toggleButton.SetValue(System.Windows.Controls.Control.TemplateProperty, togBtn);
            toggleButton.SetValue(System.Windows.Controls.Control.ForegroundProperty, ThemeHelper.CreateFrozenBrush(UiStrings.FA()));
            toggleButton.SetValue(System.Windows.Controls.Control.FontWeightProperty, FontWeights.Medium); toggleButton.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            toggleButton.SetValue(System.Windows.Controls.Control.PaddingProperty, new Thickness(14, 8, 14, 8));
            toggleButton.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(UiStrings.Fa()) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent), Mode = System.Windows.Data.BindingMode.TwoWay });
            panel.AppendChild(toggleButton);
            // The body starts at height 0 with clipping, so its content stays hidden until its
            // height is changed; the template has no trigger for that.
            var expandedPanel = new System.Windows.FrameworkElementFactory(typeof(Border)) { Name = UiStrings.FB() };
            expandedPanel.SetValue(HeightProperty, 0.0); expandedPanel.SetValue(System.Windows.UIElement.ClipToBoundsProperty, true);
            expandedPanel.SetValue(MarginProperty, new Thickness(0, 8, 0, 0));
            var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            presenter.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty, new System.Windows.Data.Binding(UiStrings.Fb()) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            expandedPanel.AppendChild(presenter);
            panel.AppendChild(expandedPanel);
            // The template is installed on logExpander and the expand and collapse handlers are
            // attached.
            template.VisualTree = panel; logExpander.Template = template; logExpander.Expanded += OnLogExpanded; logExpander.Collapsed += OnLogCollapsed;
        }
        private void AnimateStatusText()
        {
            // A fade runs only when the text differs from the value seen on the previous call.
            if (lastHostStatus != status.Text)
            {
                lastHostStatus = status.Text;
                FadeIn(status, .45, 160);
            }

            if (lastWorkspaceSummary != workspaceText.Text)
            {
                lastWorkspaceSummary = workspaceText.Text;
                FadeIn(workspaceText, .55, 150);
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so an existing tray alone is enough. Otherwise this is
        /// true only for a HudClient whose snapshot reports a primary tray, or whose cN()
        /// environment variable equals cn().
        /// </summary>
        internal bool CanStartInTray => tray is not null || service is HudClient remote
                                        && (remote.Snapshot.PrimaryTrayAvailable
                                            || Environment.GetEnvironmentVariable(UiStrings.cN()) == UiStrings.cn());

        /// <summary>
        /// A thin wrapper that returns a frozen brush for the given hex string.
        /// </summary>
        private static Brush CreateBrush(string hex)
        {
            return ThemeHelper.CreateFrozenBrush(hex);
        }
    }
}
