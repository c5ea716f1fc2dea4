/*
 * Turns a package's state and enabled flag into a localized status message for a widget type.
 */
using System.Linq;
using Launcher;
using Localization;
using MitaFen.Extensions;

namespace App.Host;

internal static class ExtensionStatusMessages
{
    internal const string ErrorColor = "#FF7474";

    /// <summary>
    /// The checks run in order, and the first match wins. A null package is handled first, so later
    /// checks can read its properties. Two specific states report their own message before the
    /// enabled check, even when the package is disabled. For the three active states, widgets are
    /// filtered by type and, if given, by contribution id. No match gives one message, and no match
    /// whose feature is enabled gives another. Otherwise UiStrings.Bx() is returned. Any unlisted
    /// state falls through to the last message.
    /// </summary>
    internal static string GetStatusMessage(ExtensionStatus package, string type, string contribution = null)
    {
        if (package == null)
            return LocalizationManager.Lookup(UiStrings.VG());
        if (package.State == UiStrings.LY())
            return LocalizationManager.Lookup(UiStrings.Vg());
        if (package.State == UiStrings.VH())
            return LocalizationManager.Lookup(UiStrings.VG());
        if (!package.Enabled || package.State == UiStrings.LT())
            return LocalizationManager.Lookup(UiStrings.Vh());
        if (package.State == UiStrings.LU())
            return LocalizationManager.Lookup(UiStrings.VI());
        if (package.State == UiStrings.Hs())
            return LocalizationManager.Lookup(UiStrings.Vi());
        string state = package.State;
        if (state == UiStrings.jm() || state == UiStrings.gz() || state == UiStrings.Lt())
        {
            ExtensionWidgetRegistration[] widgets = package.Widgets
                .Where(widget => widget.TypeId == type && (contribution == null || widget.Id == contribution))
                .ToArray();
            if (widgets.Length == 0)
                return LocalizationManager.Lookup(UiStrings.Vj());
            if (!widgets.Any(widget => package.Features.Any(feature => feature.Id == widget.FeatureId && feature.Enabled)))
                return LocalizationManager.Lookup(UiStrings.VK());
            return UiStrings.Bx();
        }
        return LocalizationManager.Lookup(UiStrings.VJ());
    }
}
