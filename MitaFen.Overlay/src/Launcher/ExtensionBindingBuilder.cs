/*
 * Builds the list of controller actions a user can bind. Built-in dashboard actions come first.
 * Extension actions follow, from packages in the enabled, running or off state whose action is
 * switched on for the binding holder context. Actions that target an instance expand into one
 * entry per matching instance. Labels that collide get the package name as a prefix. FilterBySlot
 * uses ComposeSlotKey to find several entries that claim the same default slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;

namespace Launcher;

internal static class ExtensionBindingBuilder
{
    internal static ControllerInputMapping[] BuildBindings(ExtensionSnapshot snapshot, string language)
    {
        var choices = new List<ControllerInputMapping>();
        // Several buttons can share one action, so Distinct collapses them, and buttons whose
        // action is an empty string are skipped.
        foreach (string action in Enum.GetValues<ControllerButton>().Select(ControllerBindingDefaults.Action).Distinct().Where(action => action.Length > 0))
        {
            // Built-in entries have a null package name and default binding, so the prefixing
            // below never touches them and FilterBySlot never reports them.
            choices.Add(new ControllerInputMapping(LocalizationManager.Lookup("controller_dashboard" + action), new ControllerBinding(0, 0, ControllerGesture.Press, action), null, null));
        }

        foreach (ExtensionLive live in snapshot.Live.Where(item => item.State is "enabled" or "running" or "off"))
        {
            string packageName = live.Package.Text(live.Package.Manifest.NameKey, language);
            foreach (ActionContribution action in live.Package.Manifest.Contributes.Actions.Where(item => item.InputBinding))
            {
                if (!live.Enabled(ExtensionBindingRegistry.HolderContext, action.Id))
                {
                    continue;
                }

                string label = live.Package.Text(action.LabelKey, language);
                // Any target other than "instance" gives one entry that carries the manifest id
                // but no instance id.
                if (action.Target != "instance")
                {
                    choices.Add(new ControllerInputMapping(label, new ControllerBinding(0, 0, ControllerGesture.Press, action.Id, live.Package.Manifest.Id), packageName, action.DefaultInputBinding));
                    continue;
                }

                ExtensionInstance[] instances = snapshot.Management.Instances.Where(instance => instance.ExtensionId == live.Package.Manifest.Id
                    && instance.TypeId == action.InstanceTypeId).ToArray();
                foreach (ExtensionInstance instance in instances)
                {
                    // The instance name is appended only when more than one instance matches, and
                    // zero matches add nothing.
                    choices.Add(new ControllerInputMapping(instances.Length > 1 ? label + " / " + instance.Name : label,
                        new ControllerBinding(0, 0, ControllerGesture.Press, action.Id, live.Package.Manifest.Id, instance.Id), packageName, action.DefaultInputBinding));
                }
            }
        }

        // Ordinal comparison means labels that differ only in case are not duplicates.
        HashSet<string> duplicateLabels = choices.GroupBy(choice => choice.Label, StringComparer.Ordinal)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        // Example: two packages that both label an action "Toggle" yield "PkgA / Toggle" and "PkgB
        // / Toggle", while a label that already starts with its own prefix stays as it is.
        return choices.Select(choice => duplicateLabels.Contains(choice.Label)
            && !string.IsNullOrEmpty(choice.PackageName)
            && !choice.Label.StartsWith(choice.PackageName + " / ", StringComparison.Ordinal)
            ? choice with { Label = choice.PackageName + " / " + choice.Label } : choice).ToArray();
    }

    /// <summary>
    /// Every binding whose default slot is the given hand, button and gesture;
    /// empty unless more than one binding shares that slot.
    /// </summary>
    internal static ControllerInputMapping[] FilterBySlot(ControllerInputMapping[] choices, int state, ControllerButton button, ControllerGesture gesture)
    {
        string slot = ComposeSlotKey(state, button, gesture);
        ControllerInputMapping[] conflicts = choices.Where(choice => string.Equals(choice.DefaultInputBinding, slot, StringComparison.Ordinal)).ToArray();
        return conflicts.Length > 1 ? conflicts : [];
    }

    internal static string ComposeSlotKey(int state, ControllerButton button, ControllerGesture gesture)
    {
        // Any state other than 1 counts as the left hand.
        string hand = state == 1 ? "right" : "left";
        string[] buttons = ["Menu", "Grip", "Trigger", "TouchpadPress", "TouchpadTouch", "A", "B"];
        // Every gesture other than double click and long press, Press included, maps to the short
        // key.
        string gestureLabel = gesture switch
        {
            ControllerGesture.DoublePress => "controller_gesture_double",
            ControllerGesture.LongPress => "controller_gesture_long",
            _ => "controller_gesture_short"
        };
        // The button's integer value indexes the seven names, so a value outside 0 to 6 throws
        // IndexOutOfRangeException. For example, state 0, index 1 and LongPress give
        // "left-Grip-controller_gesture_long".
        return hand + "-" + buttons[(int)button] + "-" + gestureLabel;
    }
}
