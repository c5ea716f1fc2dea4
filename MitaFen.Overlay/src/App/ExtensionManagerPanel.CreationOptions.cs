/*
 * Supports the extension manager panel's creation options and unsaved-changes prompt.
 * WaitForOwnerExitAsync decides whether the owner may leave the panel. It answers false while busy
 * and true when there are no changes. Otherwise it shows a confirmation and waits for the choice,
 * and the shared ownerExit field makes overlapping callers wait on one prompt.
 * SelectCreationOptionAsync loads the options from LoadCreationOptionsAsync, finds the chosen
 * entry again and branches on its Kind. RunEditorLayoutCheckAsync switches editor tabs, inspects
 * the generated controls and clicks buttons, reporting each result through its check callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using App.Host;
using Launcher;
using Localization;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using ToggleSwitch = Wpf.Ui.Controls.ToggleSwitch;

namespace App {
    internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable {
        /// <summary>
        /// Each check call receives a condition and a message, and save receives a label. After
        /// each OnSelectionIndexChanged, the steps call UpdateLayout so that FindDescendants2
        /// searches controls built for the new tab rather than the old one.
        /// </summary>
        internal async Task RunEditorLayoutCheckAsync(Action<bool, string> check, Action<string> save) {
            OperationCompletion completion = new OperationCompletion();
            completion.Owner = this;
            OnSelectionIndexChanged(2);
            UpdateLayout();
            check(!FindDescendants2<TextBox>(editor).Any(DelegateCache.Instance.IsMultilineEditor), UiStrings.aTZ());
            completion.SubmitLabel(UiStrings.aTo());
            FindDescendants2<TextBox>(editor).Single(DelegateCache.Instance.IsMultilineInput).Text = UiStrings.aTz();
            FindDescendants2<TextBox>(editor).Where(DelegateCache.Instance.IsSingleLine).Last().Text = UiStrings.aTj();
            save(UiStrings.atA());
            completion.SubmitLabel(UiStrings.arT());
            save(UiStrings.ata());
            // After the two saves, the second definition must have exactly two note pages and
            // pending changes, with no multiline box left in the editor.
            check(draft.Definitions[1].GetNotePages().Count == 2 && HasChanges && !FindDescendants2<TextBox>(editor).Any(DelegateCache.Instance.IsMultilineBox), UiStrings.atB());
            OnSelectionIndexChanged(0);
            UpdateLayout();
            check(editor.Children.OfType<ToggleSwitch>().Any(), UiStrings.atb());
            OnSelectionIndexChanged(1);
            UpdateLayout();
            check(FindDescendants2<TextBox>(editor).Any(DelegateCache.Instance.HasFixedText), UiStrings.atC());
            OnSelectionIndexChanged(2);
            UpdateLayout();
            FindDescendants2<Button>(editor).Single(DelegateCache.Instance.HasNoteTextBlock).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            UpdateLayout();
            check(FindDescendants2<TextBox>(editor).Single(DelegateCache.Instance.IsMultilineArea).Text == UiStrings.aTz(), UiStrings.atc());
            // The exit wait starts before the tab switch, so it must still be pending while the
            // confirmation is open. The check on the next lines relies on that order.
            Task<bool> exit = WaitForOwnerExitAsync();
            OnSelectionIndexChanged(0);
            check(Confirming && !managerContent.IsEnabled && editingIndex == 2 && !exit.IsCompleted, UiStrings.atD());
            // Clicking the matching confirmation action must complete the pending wait with false
            // and re-enable the manager content.
            confirmationActions.Children.OfType<Button>().Single(DelegateCache.Instance.HasOptionLabel).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check(!await exit, UiStrings.atd());
            check(!Confirming && managerContent.IsEnabled, UiStrings.atE());
            Task<bool> secondExit = WaitForOwnerExitAsync();
            // Closing the popup without choosing must also complete the second wait with false and
            // leave no confirmation active.
            confirmationPopup.IsOpen = false;
            check(!await secondExit && !Confirming && managerContent.IsEnabled, UiStrings.ate());
            // Fresh completion sources use RunContinuationsAsynchronously, so completing them does
            // not run awaiting code inline on the caller's stack.
            completion.operation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            completion.cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            ShowConfirmation(UiStrings.atF(), new (string, Func<Task>)[] {
                (UiStrings.aTK(), completion.GetOperationTask),
                (UiStrings.Lp(), completion.CancelOperation)
            });
            confirmationActions.Children.OfType<Button>().Single(DelegateCache.Instance.HasAlternateLabel).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            confirmationPopup.IsOpen = false;
            // The operation faults only after the popup has been closed. The code then waits until
            // the cancel action has completed the cancelled task.
            completion.operation.SetException(new InvalidOperationException(UiStrings.atf()));
            await completion.cancelled.Task;
            // Awaiting an empty delegate at ContextIdle yields until the dispatcher has drained
            // work of higher priority, so any cleanup queued by the fault has run before the state
            // is checked.
            await Dispatcher.InvokeAsync(delegate {
            }, DispatcherPriority.ContextIdle);
            check(!Confirming && !busy && managerContent.IsEnabled, UiStrings.atG() + Confirming + UiStrings.atg() + busy + UiStrings.atH() + managerContent.IsEnabled);
            status.Text = UiStrings.Bx();
        }

        internal async Task<bool> WaitForOwnerExitAsync() {
            ConfirmationFlow flow = new ConfirmationFlow();
            flow.Owner = this;
            if (busy) {
                return false;
            }
            if (!HasChanges) {
                return true;
            }
            // A second caller arriving while a prompt is open awaits the same task instead of
            // opening another popup.
            if (ownerExit != null) {
                return await ownerExit.Task;
            }
            // The flow and the field share one completion source, and the three confirmation
            // actions resolve it through the flow.
            flow.completion = ownerExit = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            RevealRequested?.Invoke();
            ShowConfirmation(UiStrings.atF(), new (string, Func<Task>)[] {
                (UiStrings.aTK(), flow.RunAsync),
                (UiStrings.ath(), flow.Confirm),
                (UiStrings.Lp(), flow.Cancel)
            });
            try {
                return await flow.completion.Task;
            } finally {
                ownerExit = null;
            }
        }

        internal async Task SelectCreationOptionAsync(ExtensionListItem option) {
            OptionKeyMatcher matcher = new OptionKeyMatcher();
            matcher.option = option;
            ExtensionListItem[] options = await LoadCreationOptionsAsync();
            // The caller's option is looked up again in the freshly loaded list by key. If there
            // is no match, the lookup throws instead of acting on a stale entry.
            matcher.option = options.FirstOrDefault(matcher.MatchesKey) ?? throw new InvalidOperationException(Localizer.Translate(UiStrings.atI()));
            if (matcher.option.Kind == UiStrings.GT()) {
                RebuildList(0, null);
                return;
            }
            if (matcher.option.Kind != UiStrings.jQ()) {
                // At most 64 definitions are allowed. With 64 already present, adding another
                // throws before anything is changed.
                if (draft.Definitions.Count >= 64) {
                    throw new InvalidOperationException(Localizer.Translate(UiStrings.iH()));
                }
                AddDefinition(matcher.option.Kind);
                await SaveConfigurationAsync();
                return;
            }
            // For an option pointing at an existing extension, the list is refreshed first so the
            // row with that id exists when it is selected.
            Guid? existing = matcher.option.Existing;
            if (existing.HasValue) {
                Guid existingId = existing.GetValueOrDefault();
                await RefreshExtensionListAsync();
                SelectExtensionRow(existingId);
                return;
            }
            if (extensionRequest == null) {
                throw new InvalidOperationException(UiStrings.ati());
            }
            // NewName falls back to Title when it is null, and the empty Guid marks a request that
            // targets no existing extension.
            OperationResult result = await extensionRequest(UiStrings.hh(), JsonSerializer.Serialize(new ExtensionRequestPayload(matcher.option.Extension, UiStrings.Bx(), matcher.option.Type, matcher.option.NewName ?? matcher.option.Title, false, false, default(Guid)), ExtensionJson.Options));
            if (!result.Ok) {
                throw new InvalidOperationException(result.Error);
            }
            await RefreshExtensionListAsync();
        }

        internal async Task<ExtensionListItem[]> LoadCreationOptionsAsync() {
            // The fallback is built from a snapshot with zero counters and empty arrays for the
            // current language. It is returned only when no request delegate is set.
            List<ExtensionListItem> fallback = ExtensionListBuilder.BuildListForSnapshot(new ExtensionSnapshot(0L, 0L, Array.Empty<ExtensionLive>(), new ExtensionManagementSnapshot(0L, Array.Empty<ExtensionStatus>(), Array.Empty<ExtensionInstance>())), LocalizationManager.Current.Code).ToList();
            if (extensionRequest == null) {
                return fallback.ToArray();
            }
            OperationResult result = await extensionRequest(UiStrings.Cd(), JsonSerializer.Serialize(new CatalogRequestPayload(LocalizationManager.Current.Code), ExtensionJson.Options));
            if (!result.Ok) {
                throw new InvalidOperationException(result.Error);
            }
            // The response data is deserialized as a catalog model, and list items are built from
            // its Catalog.
            return ExtensionListBuilder.BuildListItems(JsonSerializer.Deserialize<CatalogModel>(result.Data, ExtensionJson.Options).Catalog);
        }

        private async Task SelectExtensionAsync(Guid id, object preferredSelection) {
            OperationResult result = await extensionRequest(UiStrings.HG(), JsonSerializer.Serialize(new ExtensionRequestPayload(UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), UiStrings.Bx(), false, false, id), ExtensionJson.Options));
            if (!result.Ok) {
                throw new InvalidOperationException(result.Error);
            }
            // The list is rebuilt with -1 and the preferred selection before the refresh, so the
            // refreshed rows can be matched against that selection.
            RebuildList(-1, preferredSelection);
            await RefreshExtensionListAsync();
        }
    }
}
