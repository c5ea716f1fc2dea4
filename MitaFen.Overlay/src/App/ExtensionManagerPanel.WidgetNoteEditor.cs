/*
 * Provides the helper objects behind the extension manager panel's editors and list rows. Each one
 * holds the panel plus a target, so its methods can serve as predicates, event handlers and button
 * callbacks. EditorLoadContext fetches a catalog through the panel's extension request delegate
 * when its settings panel loads. It fills that panel with management pages and reuses form state
 * that the panel keeps per (instance id, page id). WidgetNoteEditor switches the shared editor
 * area between a list of note pages and a form for one page, writing edits straight into the
 * definition and page list it holds. The key and delete handlers send keyboard activation and
 * delete clicks back to the panel's expand and delete methods.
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
using Desktop;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App
{
    internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable
    {
        private sealed partial class ExtensionIdHolder
        {
            internal bool MatchesItem(ListBoxItem item)
            {
                // True only when the item's Tag is a DefinitionTag whose Id equals Id7; an item
                // with any other Tag, or none, never matches.
                return item.Tag is DefinitionTag tag && tag.Id == Id7;
            }
        }

        /// <summary>
        /// Holds one entry of a form-state map keyed by (instance id, page id), so that
        /// MatchesInstance can be passed as a predicate over instances.
        /// </summary>
        private sealed class DirtyFormContext
        {
            public KeyValuePair<(Guid, string), ExtensionFormState> formEntry;

            internal bool MatchesInstance(ExtensionInstance instance)
            {
                // Only the Guid half of the key is compared, so the form of every page of one
                // instance matches that instance.
                return instance.Id == formEntry.Key.Item1;
            }
        }

        /// <summary>
        /// Holds one editor's tag, its settings panel and a loading flag; LoadSettingsHandler is
        /// wired to an event and may be raised more than once.
        /// </summary>
        private sealed class EditorLoadContext
        {
            public DefinitionTag content;
            public ExtensionManagerPanel owner;
            public bool loading;
            public StackPanel settings;

            internal bool MatchesSettings(StackPanel panel)
            {
                // A panel whose Tag is not a Guid never matches.
                return panel.Tag is Guid id && id == content.Id;
            }

            internal async void LoadSettingsHandler(object sender, RoutedEventArgs e)
            {
                // Returns early if the panel is disposed, a load is running, the settings panel
                // already has children, or there is no request delegate. A finished load always
                // leaves at least one child, whether pages, a notice or an error, so each settings
                // panel is filled once.
                if (owner.disposed | loading || settings.Children.Count > 0 || owner.extensionRequest == null)
                    return;
                // Set before the first await, so a second event raised while the request is
                // pending returns at the check above.
                loading = true;
                try
                {
                    var response = await owner.extensionRequest(UiStrings.Cd(), JsonSerializer.Serialize(
                        new CatalogRequestPayload(LocalizationManager.Current.Code), ExtensionJson.Options));
                    // A failed response becomes an exception so that the catch below logs it and
                    // shows its message in the panel.
                    if (!response.Ok)
                        throw new InvalidOperationException(response.Error);
                    // The user may have left this editor while the request ran; if the settings
                    // panel is no longer in the editor, the results are dropped rather than added
                    // to a detached panel.
                    if (owner.disposed || !owner.editor.Children.Contains(settings))
                        return;
                    var snapshot = JsonSerializer.Deserialize<CatalogModel>(response.Data, ExtensionJson.Options).Catalog;
                    // SingleOrDefault gives null when nothing matches but throws when more than
                    // one item matches; that exception is handled by the catch below.
                    var instance = snapshot.Instances.SingleOrDefault(MatchesContentInstance);
                    var package = snapshot.Packages.SingleOrDefault(MatchesContentPackage);
                    // A missing package gives an empty array. Pages are kept only if their TypeId
                    // equals the instance's TypeId, which is null when no instance matched, and
                    // their Surfaces contain UiStrings.gI().
                    var pages = package?.InstanceManagementPages
                        .Where(item => item.TypeId == instance?.TypeId && item.Surfaces.Contains(UiStrings.gI()))
                        .ToArray() ?? [];
                    foreach (var page in pages)
                    {
                        // An existing form state for this (instance, page) pair is reused, so
                        // values entered before the editor was rebuilt carry over to the new
                        // ManagementPage.
                        var key = (content.Id, page.Id);
                        if (!owner.instanceForms.TryGetValue(key, out var form))
                            owner.instanceForms[key] = form = new ExtensionFormState();
                        settings.Children.Add(new ManagementPage(
                            content.Extension, page.Id, owner.extensionRequest, owner.extensionLog, form,
                            content.Id, true));
                    }
                    // With no matching pages a single muted notice is added, which also keeps the
                    // children check above from reloading.
                    if (pages.Length == 0)
                        settings.Children.Add(ThemeHelper.CreateTextBlock(UiStrings.ass(), 13, true));
                }
                catch (Exception ex) { owner.extensionLog?.Invoke(ex.ToString()); if (!owner.disposed && owner.editor.Children.Contains(settings)) settings.Children.Add(ThemeHelper.CreateTextBlock(ex.Message, 13, true)); }
                finally { loading = false; }
            }

            /// <summary>
            /// Both the instance id and the extension id must match, so an instance with the same
            /// Guid under another extension is not chosen.
            /// </summary>
            internal bool MatchesContentInstance(ExtensionInstance instance)
            {
                return instance.Id == content.Id && instance.ExtensionId == content.Extension;
            }

            internal bool MatchesContentPackage(ExtensionStatus package)
            {
                return package.Id == content.Extension;
            }
        }

        /// <summary>
        /// Edits a widget definition's note pages in place. Render shows the page list and EditPage
        /// shows the form for one page; each clears and rebuilds owner.editor. Every edit is
        /// written to definition or to the page at once, followed by
        /// owner.UpdateItemSummaries(false).
        /// </summary>
        private sealed class WidgetNoteEditor
        {
            public ExtensionManagerPanel owner;
            public WidgetDefinition definition;
            public List<WidgetNotePage> pages;

            internal void Render(bool animate = false)
            {
                owner.ResetRecording();
                // The editor is rebuilt from scratch on each call; no control from the previous
                // view is kept.
                owner.editor.Children.Clear();
                var nameLabel = ThemeHelper.CreateTextBlock(UiStrings.iL(), 13, false);
                nameLabel.FontWeight = FontWeights.SemiBold;
                owner.editor.Children.Add(nameLabel);
                var name = owner.CreateEditorTextBox(definition.Name, false);
                name.MaxLength = 80;
                // Each text change writes the name into definition.Name and refreshes the item
                // summaries, with no separate apply step in this code.
                name.TextChanged += (_, _) => { definition.Name = name.Text; owner.UpdateItemSummaries(false); };
                owner.editor.Children.Add(name);
                owner.editor.Children.Add(ThemeHelper.CreateDivider(new Thickness(0, 2, 0, 10)));
                var header = ThemeHelper.CreateTextBlock(UiStrings.aTk(), 13, false);
                header.FontWeight = FontWeights.SemiBold;
                header.Margin = new Thickness(0, 0, 0, 4);
                owner.editor.Children.Add(header);
                var help = ThemeHelper.CreateTextBlock(UiStrings.aTL(), 12, true);
                help.Margin = new Thickness(0, 0, 0, 10);
                owner.editor.Children.Add(help);
                var entries = new StackPanel();
                owner.editor.Children.Add(entries);
                // An empty list shows a placeholder card instead of rows; the add button below is
                // still added either way.
                if (pages.Count == 0)
                {
                    var empty = new Border
                    {
                        Background = ThemeHelper.CreateFrozenBrush(UiStrings.dg()), BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.dS()),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(18), Margin = new Thickness(0, 2, 0, 4)
                    };
                    var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    var icon = ThemeHelper.CreateIconText(UiStrings.aTl(), 20, null);
                    icon.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.dF());
                    icon.HorizontalAlignment = HorizontalAlignment.Center;
                    panel.Children.Add(icon);
                    var emptyTitle = ThemeHelper.CreateTextBlock(UiStrings.aTM(), 13.5, false);
                    emptyTitle.FontWeight = FontWeights.SemiBold;
                    emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
                    emptyTitle.Margin = new Thickness(0, 6, 0, 4);
                    panel.Children.Add(emptyTitle);
                    var emptyHelp = ThemeHelper.CreateTextBlock(UiStrings.aTm(), 12, true);
                    emptyHelp.HorizontalAlignment = HorizontalAlignment.Center;
                    panel.Children.Add(emptyHelp);
                    empty.Child = panel;
                    entries.Children.Add(empty);
                }
                foreach (var page in pages)
                {
                    // The lambda captures this iteration's page, so each row opens its own page in
                    // EditPage.
                    var row = owner.CreateHeaderButton(UiStrings.Bx(), () => EditPage(page));
                    row.HorizontalAlignment = HorizontalAlignment.Stretch;
                    row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    row.Margin = new Thickness(0, 0, 0, 6);
                    row.Padding = new Thickness(12, 8, 12, 8);
                    row.MinHeight = 48;
                    row.Background = ThemeHelper.CreateFrozenBrush(UiStrings.dC());
                    row.BorderBrush = ThemeHelper.CreateFrozenBrush(UiStrings.Ex());
                    var grid = new DockPanel();
                    var chevron = ThemeHelper.CreateIconText(UiStrings.aTN(), 12, UiStrings.dF());
                    chevron.Margin = new Thickness(12, 0, 0, 0);
                    chevron.VerticalAlignment = VerticalAlignment.Center;
                    DockPanel.SetDock(chevron, Dock.Right);
                    grid.Children.Add(chevron);
                    var marker = ThemeHelper.CreateIconText(UiStrings.aTl(), 14, UiStrings.DD());
                    marker.Margin = new Thickness(0, 0, 12, 0);
                    marker.VerticalAlignment = VerticalAlignment.Center;
                    DockPanel.SetDock(marker, Dock.Left);
                    grid.Children.Add(marker);
                    var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    // A blank or whitespace-only title is shown as a translated placeholder; the
                    // page's stored title is not changed.
                    var label = ThemeHelper.CreateTextBlock(string.IsNullOrWhiteSpace(page.Title) ? Localizer.Translate(UiStrings.aTn()) : page.Title, 13.5, false);
                    label.FontWeight = FontWeights.SemiBold;
                    label.TextTrimming = TextTrimming.CharacterEllipsis;
                    label.TextWrapping = TextWrapping.NoWrap;
                    text.Children.Add(label);
                    // Line breaks become spaces so that the text fits the one-line, ellipsized
                    // summary; for example "a\r\nb" is shown as "a  b", because only the ends are
                    // trimmed.
                    var summary = ThemeHelper.CreateTextBlock(string.IsNullOrWhiteSpace(page.Text) ? Localizer.Translate(UiStrings.aTO()) : page.Text.Replace('\r', ' ').Replace('\n', ' ').Trim(), 12, true);
                    summary.Margin = new Thickness(0, 2, 0, 0);
                    summary.TextTrimming = TextTrimming.CharacterEllipsis;
                    summary.TextWrapping = TextWrapping.NoWrap;
                    text.Children.Add(summary);
                    grid.Children.Add(text);
                    row.Content = grid;
                    entries.Children.Add(row);
                }
                var add = owner.CreateHeaderButton(UiStrings.aTo(), AddPage);
                add.Margin = new Thickness(0, 8, 0, 0);
                add.HorizontalAlignment = HorizontalAlignment.Left;
                owner.editor.Children.Add(add);
                // Animation is off by default; ShowEditor and a confirmed delete pass true so that
                // returning to the list slides in.
                if (animate)
                    ThemeHelper.SlideInHorizontal(owner.editor, -16, 200);
            }

            internal void AddPage()
            {
                // At 100 pages only the status text changes and nothing is added, so a list of 99
                // can grow to 100 and the next add is refused.
                if (pages.Count >= 100) { owner.status.Text = Localizer.Translate(UiStrings.aTP()); return; }
                // The new page gets a translated default title and opens in the page form at once.
                var page = new WidgetNotePage { Title = Localizer.Translate(UiStrings.aTp()) };
                pages.Add(page);
                owner.UpdateItemSummaries(false);
                EditPage(page);
            }

            internal void EditPage(WidgetNotePage page)
            {
                owner.ResetRecording();
                owner.editor.Children.Clear();
                // Unlike Render, EditPage also clears owner.editorActions.
                owner.editorActions.Children.Clear();
                var back = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 8) };
                // Back calls ShowEditor, which rebuilds the list with the slide-in.
                var backButton = owner.CreateHeaderButton(UiStrings.arT(), ShowEditor);
                backButton.Margin = new Thickness(0, 0, 12, 0);
                backButton.MinHeight = 32; backButton.Padding = new Thickness(12, 4, 12, 4);
                DockPanel.SetDock(backButton, Dock.Left); back.Children.Add(backButton);
                owner.editor.Children.Add(back);
                var hint = ThemeHelper.CreateTextBlock(UiStrings.aTQ(), 12, true);
                hint.Margin = new Thickness(0, 0, 0, 8);
                owner.editor.Children.Add(hint);
                var titleLabel = ThemeHelper.CreateTextBlock(UiStrings.aTq(), 13, false);
                titleLabel.FontWeight = FontWeights.SemiBold;
                owner.editor.Children.Add(titleLabel);
                var title = owner.CreateEditorTextBox(page.Title, false); title.MaxLength = 80;
                title.TextChanged += (_, _) => { page.Title = title.Text; owner.UpdateItemSummaries(false); };
                owner.editor.Children.Add(title);
                var contentLabel = ThemeHelper.CreateTextBlock(UiStrings.aTR(), 13, false);
                contentLabel.FontWeight = FontWeights.SemiBold;
                owner.editor.Children.Add(contentLabel);
                var content = owner.CreateEditorTextBox(page.Text, true);
                // The TextBox caps the content at 20000 characters, as the title is capped at 80.
                content.MaxLength = 20000;
                content.MinHeight = 180; content.Height = 220;
                content.TextChanged += (_, _) => { page.Text = content.Text; owner.UpdateItemSummaries(false); };
                owner.editor.Children.Add(content);
                var footer = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                owner.editor.Children.Add(footer);
                // Sends page.Text through the store's SendTextAsync when the store is a
                // WidgetConfigurationSource, and otherwise through the shared ClipboardMonitor.
                // The boolean result selects which status message is shown.
                var test = owner.CreateButton(UiStrings.aTr(), async () =>
                {
                    bool good = owner.store is WidgetConfigurationSource source
                        ? await source.SendTextAsync(page.Text)
                        : await ClipboardMonitor.Shared.AddTextAsync(page.Text);
                    owner.status.Text = Localizer.Translate(good ? UiStrings.BaD() : UiStrings.arX());
                }, false);
                test.Margin = new Thickness(0, 0, 8, 0);
                footer.Children.Add(test);
                // Declared as null first so that the lambda can capture the variable and pass the
                // button itself to ShowConfirmationWithChoices.
                Button deleteEntry = null;
                // The first choice removes the page, refreshes the summaries and returns to the
                // animated list; the second choice closes with no change.
                deleteEntry = owner.CreateHeaderButton(UiStrings.aTS(), () => owner.ShowConfirmationWithChoices(
                    deleteEntry, UiStrings.aTS(), page.Title, new (string, Func<Task>)[]
                    {
                        (UiStrings.ih(), () => { pages.Remove(page); owner.UpdateItemSummaries(false); Render(true); return Task.CompletedTask; }),
                        (UiStrings.iI(), () => Task.CompletedTask)
                    }));
                footer.Children.Add(deleteEntry);
                // Slides in from +16, the opposite of Render's -16, so opening a page and going
                // back move in opposite directions.
                ThemeHelper.SlideInHorizontal(owner.editor, 16, 200);
            }

            internal void ShowEditor()
            {
                Render(true);
            }
        }

        private sealed class ExpandContext
        {
            public ExtensionManagerPanel owner;
            public ListBoxItem target;
            public WidgetItemContent row;

            internal void ScrollIntoView()
            {
                // Acts only if the target is still the expanded item and is loaded, so a call left
                // over from an earlier expansion does nothing. The rectangle covers the header
                // height plus 16, which brings the header into view rather than the whole expanded
                // row.
                if (owner.expandedItem == target && target.IsLoaded)
                    target.BringIntoView(new Rect(0, 0, target.ActualWidth, row.Header.ActualHeight + 16));
            }
        }

        private sealed class ItemKeyHandler
        {
            public ExtensionManagerPanel owner;
            public ListBoxItem item;

            internal void ActivateItem()
            {
                owner.RequestExpand(item);
            }

            internal void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Only key presses raised on the item itself count, so Enter or Space from a
                // control inside the row keeps its normal effect.
                if (!ReferenceEquals(e.OriginalSource, item)
                    || (e.Key != Key.Enter && e.Key != Key.Space))
                    return;
                owner.RequestExpand(item);
                // Marking the event handled stops it from routing further after the expand
                // request.
                e.Handled = true;
            }
        }

        private sealed partial class DeleteButtonContext
        {
            public Wpf.Ui.Controls.Button delete;
            public ItemKeyHandler owner;
            public Func<Task> deleteAction;

            internal Task DeleteItemAsync()
            {
                // Passes the row's list item and its delete button to the panel's
                // HandleDeleteAsync.
                return owner.owner.HandleDeleteAsync(owner.item, delete);
            }

            internal async void OnDeleteClick(object sender, RoutedEventArgs e)
            {
                // The delete delegate is created on first use and kept; failures are reported by
                // RunGuardedAsync like every other panel action.
                await owner.owner.RunGuardedAsync(deleteAction ??= DeleteItemAsync);
            }
        }
    }
}
