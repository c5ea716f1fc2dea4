using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MitaFen.Core
{
    /// <summary>
    /// Describes one physical-control gesture assigned to an executable HUB action.
    /// </summary>
    /// <param name="Hand">Zero for the primary/right controller and one for secondary/left.</param>
    /// <param name="Button">Physical control selected by the user.</param>
    /// <param name="Gesture">Press gesture selected for the control.</param>
    /// <param name="ActionId">Executable action identifier.</param>
    /// <param name="ExtensionId">Optional stable extension identifier recorded when plugins are installed.</param>
    /// <param name="InstanceId">Optional concrete instance for multi-instance actions.</param>
    public sealed record ControllerBinding(
        int Hand,
        ControllerButton Button,
        ControllerGesture Gesture,
        string ActionId,
        string? ExtensionId = null,
        Guid? InstanceId = null);

    /// <summary>
    /// Bundled controller action defaults and binding validation helpers.
    /// </summary>
    public static class ControllerBindingDefaults
    {
        /// <summary>
        /// Returns the bundled action for one physical control.
        /// </summary>
        /// <param name="button">Physical control.</param>
        /// <returns>Executable action identifier, or none for unknown controls.</returns>
        public static string Action(ControllerButton button) => button switch
        {
            ControllerButton.Trigger => BuiltInActions.Settings,
            ControllerButton.Grip => BuiltInActions.Keyboard,
            ControllerButton.Primary => BuiltInActions.Dashboard,
            ControllerButton.Secondary => BuiltInActions.Windows,
            ControllerButton.Stick => BuiltInActions.HubSettings,
            _ => BuiltInActions.None,
        };

        /// <summary>
        /// Validates a normal or policy binding collection.
        /// </summary>
        /// <param name="bindings">Bindings to validate.</param>
        /// <exception cref="InvalidDataException">A binding is malformed or duplicated.</exception>
        public static void Validate(IReadOnlyList<ControllerBinding> bindings)
        {
            // Rejects the whole list if any entry fails. Rules: at most 42 bindings; Hand 0 or 1;
            // defined enums; ActionId non-null and at most 256 chars (null is tested before
            // Length); ExtensionId at most 128 chars. An ActionId starting with "builtin." and no
            // ExtensionId must be a Press and equal the bundled default of some control. Each
            // (Hand, Button, Gesture) may appear once. An empty list passes.
            if (bindings.Count > 42
                || bindings.Any(b => b is null || b.Hand is < 0 or > 1
                    || !Enum.IsDefined(b.Button) || !Enum.IsDefined(b.Gesture)
                    || b.ActionId is null || b.ActionId.Length > 256
                    || b.ExtensionId is { Length: > 128 }
                    || (b.ExtensionId is null && b.ActionId.StartsWith("builtin.", StringComparison.Ordinal)
                        && (b.Gesture != ControllerGesture.Press || !Enum.GetValues<ControllerButton>().Any(c => Action(c) == b.ActionId))))
                || bindings.Select(b => (b.Hand, b.Button, b.Gesture)).Distinct().Count() != bindings.Count)
            {
                // Nothing is partially accepted; callers keep their previous bindings or handle
                // the exception.
                throw new InvalidDataException(Strings.ControllerBindingsInvalid);
            }
        }
    }
}
