/*
 * Checks a copy of the draft widget configuration field by field, saves it through the store, then
 * updates the saved configuration, the status line and the item summaries, and raises Saved. Any
 * check or save failure throws out of SaveConfigurationAsync before config changes. A second
 * method loads the creation options and then shows the creation dialog modally.
 */
using App.Host;
using Launcher;
using Localization;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using MitaFen.Core;

namespace App
{
    internal sealed partial class ExtensionManagerPanel : UserControl, IDisposable
    {
        private async Task SaveConfigurationAsync()
        {
            ResetRecording();
            // Checks and saving work on the CloneViaJson result rather than on draft itself.
            WidgetConfiguration widgetConfiguration = CloneViaJson<WidgetConfiguration>(draft);
            // The first blank name, blank label or unparsable chord throws a FormatException, so
            // nothing is saved. The message starts with the definition name, and for chord errors
            // also the button label.
            foreach (WidgetDefinition definition in widgetConfiguration.Definitions)
            {
                if (string.IsNullOrWhiteSpace(definition.Name))
                {
                    throw new FormatException(Localizer.Translate(UiStrings.atk()));
                }
                foreach (WidgetButton button in definition.Buttons)
                {
                    if (string.IsNullOrWhiteSpace(button.Label))
                    {
                        throw new FormatException(definition.Name + UiStrings.aOJ() + Localizer.Translate(UiStrings.atL()));
                    }
                    try
                    {
                        HotkeyParser.ParseChord(button.Chord);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(definition.Name + UiStrings.vq() + button.Label + UiStrings.aOJ() + ex.Message);
                    }
                }
            }
            widgetConfiguration.Validate();
            status.Text = Localizer.Translate(UiStrings.atl());
            // If SaveAsync throws, config, the summaries and the colour stay as they were, and
            // status keeps the in-progress text set just above.
            await store.SaveAsync(widgetConfiguration);
            config = CloneViaJson<WidgetConfiguration>(widgetConfiguration);
            status.Text = Localizer.Translate(UiStrings.atM());
            status.Foreground = ThemeHelper.CreateFrozenBrush(UiStrings.dF());
            UpdateItemSummaries(false);
            // Handlers get their own CloneViaJson result rather than config itself.
            this.Saved?.Invoke(CloneViaJson<WidgetConfiguration>(config));
        }

        private async Task ShowCreationDialogAsync()
        {
            // The options finish loading before the dialog is built, and ShowDialog does not
            // return until the dialog closes.
            CreateCreationDialog(await LoadCreationOptionsAsync()).ShowDialog();
        }

        private static class KeyNameCache
        {
            public static Func<Key, string> KeyNames;
        }
    }
}
