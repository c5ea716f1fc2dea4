/*
 * Builds a list of widget entries from an extension management snapshot: three built-in entries,
 * plus one entry for each widget registration of each package. CreateListItem turns each
 * registration into an item. It works out whether the widget is available, a reason text when it
 * is not, and a proposed instance name from GenerateUniqueKey or TruncateKey. BuildListItems then
 * drops unavailable items and sorts the rest. Items that declare a replacement take a built-in's
 * slot, and repeated titles are told apart. CreateWidgetDefinition separately creates a new
 * definition for the two built-in kinds it accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.Extensions;

namespace App.Host;

internal static class ExtensionListBuilder
{
    /// <summary>
    /// Proposes a name of at most 80 chars that no instance of the same extension and type already
    /// uses. It tries the title plus a suffix made from a UiStrings value and index 1, 2, 3 and so
    /// on. The loop ends because the set of names is finite.
    /// </summary>
    internal static string GenerateUniqueKey(string title, string extensionId, string typeId, ExtensionManagementSnapshot snapshot)
    {
        HashSet<string> existingNames = snapshot.Instances
            .Where(instance => instance.ExtensionId == extensionId && instance.TypeId == typeId)
            .Select(instance => instance.Name)
            .ToHashSet(StringComparer.Ordinal);
        int index = 1;
        while (true)
        {
            string suffix = UiStrings.fN() + index;
            // Trims the title so title plus suffix fits in 80. For example, a 100-char title with
            // a 2-char suffix keeps 78 chars, giving 80 in total.
            string candidate = TruncateKey(title, 80 - suffix.Length) + suffix;
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }
            index++;
        }
    }

    /// <summary>
    /// Cuts the text to maxLength, then steps back one char if the cut would leave a high surrogate
    /// without its low half. For example, "abcd" followed by an emoji with maxLength 5 gives
    /// "abcd".
    /// </summary>
    internal static string TruncateKey(string text, int maxLength)
    {
        int length = Math.Min(text.Length, maxLength);
        if (length > 0 && char.IsHighSurrogate(text[length - 1]))
        {
            length--;
        }
        return text.Substring(0, length);
    }

    /// <summary>
    /// Only two kinds are accepted; any other kind throws. The display name is translated according
    /// to the kind, and one kind starts with a single default button.
    /// </summary>
    internal static WidgetDefinition CreateWidgetDefinition(string kind)
    {
        if (kind != UiStrings.fo() && kind != UiStrings.eq())
        {
            throw new InvalidOperationException(UiStrings.Vo());
        }
        WidgetDefinition definition = new WidgetDefinition
        {
            Kind = kind,
            Name = Localizer.Translate(kind == UiStrings.eq() ? UiStrings.Vp() : UiStrings.VP())
        };
        if (kind == UiStrings.fo())
        {
            definition.Buttons.Add(new WidgetButton());
        }
        return definition;
    }

    /// <summary>
    /// Maps a registration's Replaces value to a built-in item key. Either the built-in's kind or
    /// its key is accepted. Null means the registration replaces nothing.
    /// </summary>
    private static string ResolveBuiltInKey(string replaces)
    {
        if (replaces == UiStrings.GT() || replaces == UiStrings.VQ())
            return UiStrings.VQ();
        if (replaces == UiStrings.fo() || replaces == UiStrings.Vq())
            return UiStrings.Vq();
        if (replaces == UiStrings.eq() || replaces == UiStrings.VR())
            return UiStrings.VR();
        return null;
    }

    internal static ExtensionListItem[] BuildListForSnapshot(ExtensionSnapshot snapshot, string language)
    {
        return BuildListItems(ExtensionService.LocalizeManagement(snapshot, language));
    }

    /// <summary>
    /// Only the first built-in gets Guid.Empty as Existing; the other two leave it null.
    /// </summary>
    internal static ExtensionListItem[] BuildListItems(ExtensionManagementSnapshot snapshot)
    {
        List<ExtensionListItem> builtIns = new List<ExtensionListItem>
        {
            new ExtensionListItem(UiStrings.VQ(), Localizer.Translate(UiStrings.ep()), UiStrings.CL(), UiStrings.GT(), UiStrings.GT(), UiStrings.Bx(), UiStrings.Bx(), true, UiStrings.Bx(), Guid.Empty)
        };
        builtIns.Add(new ExtensionListItem(UiStrings.Vq(), Localizer.Translate(UiStrings.fm()), UiStrings.CL(), UiStrings.fo(), UiStrings.fo(), UiStrings.Bx(), UiStrings.Bx(), true, UiStrings.Bx()));
        builtIns.Add(new ExtensionListItem(UiStrings.VR(), Localizer.Translate(UiStrings.fM()), UiStrings.CL(), UiStrings.eq(), UiStrings.eq(), UiStrings.Bx(), UiStrings.Bx(), true, UiStrings.Bx()));
        // Unavailable items are removed here, so their reasons never reach this list. The rest are
        // ordered by provider and then title, using ordinal comparison.
        List<ExtensionListItem> extensionItems = snapshot.Packages
            .SelectMany(package => package.Widgets.Select(registration => CreateListItem(package, registration, snapshot)))
            .Where(item => item.Enabled)
            .OrderBy(item => item.Provider, StringComparer.Ordinal)
            .ThenBy(item => item.Title, StringComparer.Ordinal)
            .ToList();
        HashSet<string> suppressedExtensionKeys = new HashSet<string>(StringComparer.Ordinal);
        // Items are grouped by the built-in they replace. The first item of a group, in
        // provider/title order, takes over the built-in's slot. Every item in the group is removed
        // from the extension tail, so the winner does not appear twice.
        foreach (IGrouping<string, ExtensionListItem> group in extensionItems.Where(item => item.Replaces != null).GroupBy(item => item.Replaces, StringComparer.Ordinal))
        {
            int index = builtIns.FindIndex(item => item.Key == group.Key);
            if (index >= 0)
            {
                ExtensionListItem[] replacements = group.ToArray();
                builtIns[index] = replacements[0];
                foreach (ExtensionListItem replacement in replacements)
                {
                    suppressedExtensionKeys.Add(replacement.Key);
                }
            }
        }
        ExtensionListItem[] items = builtIns.Concat(extensionItems.Where(item => !suppressedExtensionKeys.Contains(item.Key))).ToArray();
        // Titles that occur more than once across the final list, built-ins included.
        HashSet<string> duplicateTitles = items
            .GroupBy(item => item.Title, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        return items.Select(item => ApplyDuplicateTitleSuffix(item, duplicateTitles)).ToArray();
    }

    private static ExtensionListItem ApplyDuplicateTitleSuffix(ExtensionListItem item, HashSet<string> duplicateTitles)
    {
        // Only extension items get the provider appended; built-ins keep their title. A title that
        // already ends with the closing string is left as is, so running this again does not add a
        // second suffix.
        if (duplicateTitles.Contains(item.Title) && item.Kind == UiStrings.jQ() && !item.Title.EndsWith(UiStrings.ajL(), StringComparison.Ordinal))
        {
            return item with { Title = item.Title + UiStrings.ajk() + item.Provider + UiStrings.ajL() };
        }
        return item;
    }

    private static ExtensionListItem CreateListItem(ExtensionStatus package, ExtensionWidgetRegistration registration, ExtensionManagementSnapshot snapshot)
    {
        // Multiple-instance registrations never point at an existing instance. Single ones point
        // at the first instance of the same extension and type, if there is one.
        Guid? existing = registration.Multiple
            ? null
            : snapshot.Instances.FirstOrDefault(instance => instance.ExtensionId == package.Id && instance.TypeId == registration.TypeId)?.Id;
        bool running = package.State == UiStrings.jm() || package.State == UiStrings.gz();
        // Available only if the package is enabled, in one of two running states, and the
        // registration's feature exists and is enabled.
        bool isAvailable = package.Enabled && running && package.Features.Any(feature => feature.Id == registration.FeatureId && feature.Enabled);
        string key = package.Id + UiStrings.jr() + registration.Id;
        string reason;
        if (isAvailable)
        {
            reason = UiStrings.Bx();
        }
        else if (package.Error.Length > 0)
        {
            reason = package.Error;
        }
        else
        {
            reason = running ? Localizer.Translate(UiStrings.awI()) : Localizer.Translate(UiStrings.awh());
        }
        string newName = registration.Multiple
            ? GenerateUniqueKey(registration.Title, package.Id, registration.TypeId, snapshot)
            : TruncateKey(registration.Title, 80);
        return new ExtensionListItem(key, registration.Title, package.Name, UiStrings.jQ(), registration.TypeId, package.Id, registration.Id, isAvailable, reason, existing, newName, ResolveBuiltInKey(registration.Replaces));
    }
}
