/*
 * Handles the window's exit button and holds a nested class of public static delegate slots
 * together with one shared instance whose methods have signatures matching those slots.
 * OnExitClicked may send a command through the HUD client before closing the window. If any step
 * throws, it re-enables the window and logs the message instead of closing. The DelegateCache
 * methods are small predicates, selectors and factories over WPF elements, configuration revisions
 * and strings. Several of them compare element text or automation names against strings from
 * UiStrings or Localizer, fetched again on every call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using App.Controls;
using App.Host;
using Desktop;
using Launcher;
using Localization;

namespace App
{
    internal sealed partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Async void event handler, so every step sits inside the try: an exception escaping it
        /// would surface on the dispatcher instead of reaching any caller. The command is sent only
        /// when service is a HudClient; for any other value, null included, the window closes
        /// without sending.
        /// </summary>
        private async void OnExitClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (service is HudClient client)
                {
                    // Awaited before closing, so the window stays open until the send completes;
                    // if it throws, exiting is never set and Close is skipped.
                    await client.SendAsync(UiStrings.ExitCommand(), UiStrings.Bx(), 0);
                }
                // Set before Close so the flag already reads true while the window raises its
                // Closing and Closed events.
                exiting = true;
                Close();
            }
            catch (Exception ex)
            {
                // Failure path: the window is re-enabled and only the exception message is logged,
                // leaving the window open for another attempt.
                IsEnabled = true;
                AppendLog(ex.Message);
            }
        }

        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// These public static slots start null and stay null until some other code assigns
            /// them. Each instance method below has a signature matching one field type; for
            /// example, IsItemEnabled fits Func&lt;ListBoxItem, bool&gt;.
            /// </summary>
            public static Func<ListBoxItem, bool> EnabledItemFilter;

            public static Action<uint> UintHandler;

            public static Func<bool> FeatureAvailableFilter;

            public static Func<bool> FeatureEnabledFilter;

            public static Action NoopAction;

            public static Func<bool> AlwaysFalseFilter;

            public static Func<MitaFen.Core.ConfigurationRevision, bool> ConfigRevisionFilter;

            public static Func<ListBoxItem, bool> RevisionStartFilter;

            public static Func<string, bool> PrefixFilter;

            public static Func<int, MitaFen.Core.WidgetButton> WidgetButtonFactory;

            public static Func<(Border, TextBlock, TextBlock), bool> CollapsedTupleFilter;

            public static Func<Wpf.Ui.Controls.Button, bool> AutomationNamedButtonFilter;

            public static Func<KeyValuePair<string, Wpf.Ui.Controls.Button>, bool> AutomationNameEntryFilter;

            public static Func<Button, bool> TooltipMatchFilter;

            public static Func<string, bool> StringPrefixFilter;

            public static Func<Wpf.Ui.Controls.ToggleSwitch, bool> SwitchVisibleFilter;

            public static Func<Button, bool> DisabledButtonFilter;

            public static Func<KeyValuePair<string, FrameworkElement>, bool> VisibleEntryFilter;

            public static Func<Grid, bool> TwoColumnGridFilter;

            public static Func<TextBlock, bool> LabelTextFilter;

            public static Func<TextBlock, bool> TextEqualsFilter;

            public static Func<Wpf.Ui.Controls.ToggleSwitch, bool> SwitchEnabledFilter;

            public static Func<Wpf.Ui.Controls.ToggleSwitch, bool> SwitchShownFilter;

            public static Func<ListBox, bool> ListBoxFilter;

            public static Func<TextBox, bool> TextBoxFilterFirst;

            public static Func<TextBox, bool> TextBoxFilterSecond;

            public static Func<TextBox, bool> TextBoxFilterThird;

            public static Func<TextBox, bool> TextBoxFilterFourth;

            public static Func<Button, bool> ButtonFilterOne;

            public static Func<HostCaption, string> ItemLabelSelector;

            public static Func<Type, bool> TypeFilterFirst;

            public static Func<Type, bool> TypeFilterSecond;

            public static Func<string, bool> StringFilterOne;

            public static Func<Button, bool> ButtonFilterTwo;

            public static Func<Button, bool> ButtonFilterThree;

            public static Func<ManagementPage, bool> SettingFilterOne;

            public static Func<TextBlock, bool> TextBlockFilterOne;

            public static Func<FrameworkElement, bool> ElementFilter;

            public static Func<ManagementPage, bool> SettingFilterTwo;

            public static Func<Button, bool> ButtonFilterFour;

            public static Func<ManagementPage, bool> SettingFilterThree;

            public static Func<string, bool> StringFilterTwo;

            public static Func<string> StringFactory;

            public static Action ResetAction;

            public static Func<Button, bool> ButtonFilterFive;

            public static Func<Button, bool> ButtonFilterSix;

            public static Func<Button, bool> ButtonFilterSeven;

            public static Func<ExtensionListItem, bool> PluginFilterOne;

            public static Func<ExtensionListItem, bool> PluginFilterTwo;

            public static Func<Button, bool> ButtonFilterEight;

            public static Func<ListBoxItem, string> RevisionTextSelector;

            public static Func<ExtensionListItem, string> PluginNameSelector;

            public static Func<Button, bool> ButtonFilterNine;

            public static Func<Button, bool> ButtonFilterTen;

            public static Func<System.Windows.Documents.InlineUIContainer, bool> InlineFilterOne;

            public static Func<System.Windows.Documents.InlineUIContainer, bool> InlineFilterTwo;

            public static Func<TextBlock, bool> TextBlockFilterTwo;

            public static Func<Button, bool> ButtonFilterEleven;

            public static Func<Rect, double> RectWidthSelector;

            public static Func<Rect, double> RectHeightSelector;

            public static Func<TextBlock, bool> TextBlockFilterThree;

            public static Func<Button, bool> ButtonFilterTwelve;

            public static Func<MitaFen.Extensions.ExtensionInstance, string> ExtensionNameSelector;

            public static Func<CheckBox, bool> CheckBoxFilter;

            public static Func<MitaFen.Extensions.FeatureStatus, bool> FeatureStatusFilter;

            public static Func<TextBlock, bool> TextBlockFilterFour;

            public static Func<TextBlock, bool> TextBlockFilterFive;

            public static Func<FrameworkElement, bool> ElementFilterTwo;

            public static Func<Button, bool> ButtonFilterThirteen;

            public static Func<Button, bool> ButtonFilterFourteen;

            public static Func<ManagementPage, bool> SettingFilterFour;

            public static Func<MitaFen.ExtensionContracts.FeatureContribution, bool> FeatureContributionFilter;

            public static Func<MitaFen.ExtensionContracts.InstanceTypeContribution, MitaFen.ExtensionContracts.InstanceTypeContribution> InstanceTypeProjection;

            public static Func<MitaFen.ExtensionContracts.WidgetContribution, MitaFen.ExtensionContracts.WidgetContribution> WidgetContributionProjection;

            public static Func<MitaFen.ExtensionContracts.ActionContribution, MitaFen.ExtensionContracts.ActionContribution> ActionContributionProjection;

            public static Func<MitaFen.Extensions.ExtensionInstance, bool> ExtensionInstanceFilterOne;

            public static Func<Button, bool> ButtonFilterFifteen;

            public static Func<MitaFen.Extensions.ExtensionInstance, bool> ExtensionInstanceFilterTwo;

            public static Func<MitaFen.Extensions.ExtensionInstance, Guid> ExtensionIdSelector;

            public static Func<ListBoxItem, bool> ListItemFilter;

            public static Func<string, bool> StringFilterThree;

            public static Func<MitaFen.ExtensionContracts.ManagementPageContribution, bool> ManagementPageFilter;

            public static Func<TextBlock, bool> TextBlockFilterSix;

            public static Func<System.Windows.Controls.Primitives.Popup, bool> PopupFilter;

            public static Func<Button, bool> ButtonFilterSixteen;

            public static Func<TextBlock, bool> TextBlockFilterSeven;

            public static Func<Button, bool> ButtonFilterSeventeen;

            public static Func<MitaFen.ExtensionContracts.UiNode, bool> UiNodeFilterOne;

            public static Func<MitaFen.ExtensionContracts.UiNode, bool> UiNodeFilterTwo;

            public static Func<Button, bool> ButtonFilterEighteen;

            public static Func<string, bool> StringFilterFour;

            public static Func<Button, bool> ButtonFilterNineteen;

            public static Func<Button, bool> ButtonFilterTwenty;

            public static Func<Button, bool> ButtonFilterTwentyOne;

            public static Func<Button, bool> ButtonFilterTwentyTwo;

            public static Func<string, bool> StringFilterFive;

            public static Func<WorkspaceCommand, Task<Preset[]>> ExtensionQueryFunc;

            public static Func<int> CounterFunc;

            /// <summary>
            /// Created once during type initialization and shared. No method reads or writes
            /// instance state, so this single object can serve as the target of every delegate
            /// built from them.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Reads IsEnabled directly, so a null item throws NullReferenceException.
            /// </summary>
            internal bool IsItemEnabled(ListBoxItem item)
            {
                return item.IsEnabled;
            }

            /// <summary>
            /// Empty body matching Action&lt;uint&gt;; the value is ignored.
            /// </summary>
            internal void OnValueChanged(uint value)
            {
            }

            /// <summary>
            /// Returns StartupManager.Enabled only when AutostartManager reports that the task
            /// exists; without the task the result is false whatever Enabled holds.
            /// IsFeatureEnabled makes the same two checks in the same order.
            /// </summary>
            internal bool IsFeatureAvailable()
            {
                if (AutostartManager.TaskExists())
                {
                    return StartupManager.Enabled;
                }
                return false;
            }

            internal bool IsFeatureEnabled()
            {
                if (AutostartManager.TaskExists())
                {
                    return StartupManager.Enabled;
                }
                return false;
            }

            internal void DoNothing()
            {
            }

            /// <summary>
            /// Constant result with no side effects, fitting a Func&lt;bool&gt; slot.
            /// </summary>
            internal bool AlwaysFalse()
            {
                return false;
            }

            /// <summary>
            /// Ordinal suffix test on the revision path, so a path that differs only in letter case
            /// does not match. A null Path throws.
            /// </summary>
            internal bool MatchesConfigPath(MitaFen.Core.ConfigurationRevision revision)
            {
                return revision.Path.EndsWith(UiStrings.cW(), StringComparison.Ordinal);
            }

            internal bool MatchesRevisionStart(ListBoxItem item)
            {
                // True when the item's displayed text begins with its revision's creation time,
                // converted to local time and formatted with the pattern from UiStrings.dW(). Tag
                // must hold a ConfigurationRevision or the cast throws InvalidCastException, and
                // Content must be non-null. Both the formatting and this StartsWith overload use
                // the current culture, so the test matches text produced under that same culture.
                return item.Content.ToString().StartsWith(((MitaFen.Core.ConfigurationRevision)item.Tag).CreatedAt.ToLocalTime().ToString(UiStrings.dW()));
            }

            /// <summary>
            /// Culture-sensitive StartsWith against UiStrings.FailPrefix(); a null text throws.
            /// HasKnownPrefix performs the identical test.
            /// </summary>
            internal bool StartsWithKnownPrefix(string text)
            {
                return text.StartsWith(UiStrings.FailPrefix());
            }

            internal MitaFen.Core.WidgetButton CreateWidgetButton(int index)
            {
                // Each call builds a new WidgetButton. The label is UiStrings.asO() with the index
                // appended as decimal text, so index 3 gives that string followed by "3". Every
                // button gets the same Chord from UiStrings.fp().
                return new MitaFen.Core.WidgetButton
                {
                    Label = UiStrings.asO() + index,
                    Chord = UiStrings.fp()
                };
            }

            internal bool IsItemCollapsed((Border, TextBlock, TextBlock) item)
            {
                // Only the third tuple element decides, and Hidden counts as not collapsed; the
                // Border and the first TextBlock are ignored.
                return item.Item3.Visibility == Visibility.Collapsed;
            }

            internal bool HasAutomationName(Wpf.Ui.Controls.Button button)
            {
                // A missing, empty or whitespace-only automation name counts as absent.
                return !string.IsNullOrWhiteSpace(AutomationProperties.GetName(button));
            }

            internal bool AutomationNameMatches(KeyValuePair<string, Wpf.Ui.Controls.Button> entry)
            {
                // Ordinal string equality between the button's automation name and the translation
                // of the dictionary key.
                return AutomationProperties.GetName(entry.Value) == Localizer.Translate(entry.Key);
            }

            internal bool HasAutomationName(Button button)
            {
                // Three conditions must all hold: Tag is a SourceRecord, the automation name
                // equals the translated Source, and the tooltip equals that same translation. A
                // tooltip that is not a string becomes null under the as cast and is compared as
                // null. Translate runs once for each comparison.
                if (button.Tag is SourceRecord record && AutomationProperties.GetName(button) == Localizer.Translate(record.Source))
                {
                    return button.ToolTip as string == Localizer.Translate(record.Source);
                }
                return false;
            }

            internal bool HasKnownPrefix(string text)
            {
                return text.StartsWith(UiStrings.FailPrefix());
            }

            internal bool IsSwitchVisible(Wpf.Ui.Controls.ToggleSwitch toggle)
            {
                return toggle.IsVisible;
            }

            internal bool IsButtonDisabled(Button button)
            {
                return !button.IsEnabled;
            }

            internal bool AutomationNameMatches(KeyValuePair<string, FrameworkElement> entry)
            {
                // Looks only at the element's Visibility, so Hidden and Collapsed both give false;
                // the key is not used.
                return entry.Value.Visibility == Visibility.Visible;
            }

            internal bool HasTwoColumnLayout(Grid grid)
            {
                // All three counts must be exactly 2. A two-column grid holding a Border and a
                // TextBlock has one Border and fails. Adding a third child of any type also fails,
                // even when two of the children are Borders.
                if (grid.ColumnDefinitions.Count == 2 && grid.Children.Count == 2 && grid.Children.OfType<Border>().Count() == 2)
                {
                    return true;
                }
                return false;
            }

            internal bool TextMatchesLabel(TextBlock textBlock)
            {
                // On every call, formats UiStrings.eQ() through Localizer with the integer 100 as
                // its only argument, then compares the result with ordinal equality.
                return textBlock.Text == Localizer.Format(UiStrings.eQ(), new object[] { 100 });
            }

            internal bool TextMatchesText(TextBlock textBlock)
            {
                // Ordinal equality with UiStrings.Gk(); a TextBlock with empty Text matches only
                // if that string is empty too.
                return textBlock.Text == UiStrings.Gk();
            }

            internal bool IsSwitchShown(Wpf.Ui.Controls.ToggleSwitch toggle)
            {
                // Same test as IsSwitchVisible. IsVisible is false whenever the toggle or any
                // ancestor is not visible, or the toggle is not in a displayed tree.
                return toggle.IsVisible;
            }
        }
    }
}
