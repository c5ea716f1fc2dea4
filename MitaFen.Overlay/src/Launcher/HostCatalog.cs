/*
 * Builds the fixed list of built-in host actions, each with a label key, capability names, a
 * toolbar icon and a JSON Schema for its parameters. The same list serves lookup by Id, localized
 * snapshots and hashing. actionDefinitions indexes one build by ordinal Id, and CreateSnapshot
 * builds the list again and swaps each key for its looked-up text, bundling it with settings
 * descriptors, toolbar slots and semantic icons. Validation wraps a snapshot taken once, when the
 * class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App.Controls;
using Localization;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using MitaFen.Shell;
namespace Launcher
{
    internal static class HostCatalog
    {
        /// <summary>
        /// Duplicate Ids would make ToDictionary throw, which would fail type initialization.
        /// </summary>
        private static readonly Dictionary<string, HostActionDescriptor> actionDefinitions =
            BuildActions().ToDictionary(v => v.Id, StringComparer.Ordinal);

        /// <summary>
        /// The schema sets additionalProperties to false, so only listed keys are allowed. With no
        /// arguments it accepts only an empty object, and every name in required is expected to be
        /// a key of properties.
        /// </summary>
        internal static JsonElement BuildSchema(Dictionary<string, object>? properties = null, params string[] required)
            => ExtensionJson.Value(new
            {
                type = "object",
                properties = properties ?? new Dictionary<string, object>(),
                required = required,
                additionalProperties = false
            });

        /// <summary>
        /// The integer flag chooses between two type names, and the minimum and maximum are
        /// inclusive bounds in JSON Schema.
        /// </summary>
        private static object NumberSchema(double minimum, double maximum, bool integer = false)
            => new { type = integer ? UiStrings.sb() : UiStrings.Lh(), minimum = minimum, maximum = maximum };

        /// <summary>
        /// minLength 1 rejects empty strings.
        /// </summary>
        private static object StringSchema(int maxLength = 256)
            => new { type = UiStrings.sC(), minLength = 1, maxLength = maxLength };

        /// <summary>
        /// The keys come from calls, so a dictionary is used instead of an anonymous type.
        /// </summary>
        private static object EnumSchema(params string[] values)
            => new Dictionary<string, object> { [UiStrings.sc()] = UiStrings.sC(), [UiStrings.sD()] = values };

        private static HostActionDescriptor[] BuildActions()
        {
            List<HostActionDescriptor> result = new();
            // The label is stored as a key made of "BUILTIN." plus the identifier, with no text.
            // Leaving out parameters gives the empty-object schema.
            void Add(string identifier, string label, string[] capabilities, string icon, JsonElement? parameters = null)
                => result.Add(new(identifier, label, capabilities, parameters ?? BuildSchema(),
                    new UiText(null, "BUILTIN." + identifier), new IconReference("Toolbar.tsx", icon)));
            // Each loop adds one action per suffix, sharing a prefix, label, capabilities and
            // icon. This one adds two actions.
            foreach (string action in new[] { UiStrings.sd(), UiStrings.kp() })
                Add(UiStrings.sE() + action, UiStrings.lK(), new[] { UiStrings.se(), UiStrings.LayoutDrag() }, UiStrings.KeyboardWindow());
            // Five actions that take no parameters share this prefix.
            foreach (string action in new[] { UiStrings.sf(), UiStrings.nF(), UiStrings.sG(), UiStrings.sg(), UiStrings.jZ() })
                Add(UiStrings.sH() + action, UiStrings.lJ(), new[] { UiStrings.FrameWindow() }, UiStrings.nF());
            // Both properties are optional: a seven-value enum and an integer from 0 to 6.
            Add(UiStrings.sh(), UiStrings.lK(), new[] { UiStrings.se(), UiStrings.LayoutDrag() }, UiStrings.SettingsWindow(),
                BuildSchema(new Dictionary<string, object>
                {
                    [UiStrings.sI()] = EnumSchema(UiStrings.FrameWindow(), UiStrings.KeyboardWindow(), UiStrings.WristWindow(), UiStrings.kX(), UiStrings.si(), UiStrings.sJ(), UiStrings.Cd()),
                    [UiStrings.RX()] = NumberSchema(0, 6, true)
                }));
            Add(UiStrings.sj(), UiStrings.lK(), new[] { UiStrings.se(), UiStrings.LayoutDrag() }, UiStrings.SettingsWindow());
            // Three actions that take no parameters share this prefix.
            foreach (string action in new[] { UiStrings.sd(), UiStrings.kp(), UiStrings.Mn() })
                Add(UiStrings.sK() + action, UiStrings.lK(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.kp());
            // Three optional bounds: two integers from 1 to 16384 and one real from 0.45 to 2.
            Add(UiStrings.sL(), UiStrings.lj(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.nD(),
                BuildSchema(new Dictionary<string, object>
                {
                    [UiStrings.sl()] = NumberSchema(1, 16384, true),
                    [UiStrings.sM()] = NumberSchema(1, 16384, true),
                    [UiStrings.sm()] = NumberSchema(0.45, 2)
                }));
            Add(UiStrings.sN(), UiStrings.lj(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.nD());
            // The one required number must lie between 0.1 and 1.
            Add(UiStrings.sn(), UiStrings.lK(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.nB(),
                BuildSchema(new Dictionary<string, object> { [UiStrings.nB()] = NumberSchema(0.1, 1) }, UiStrings.nB()));
            // A required enum with two allowed values.
            Add(UiStrings.sO(), UiStrings.lK(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.Ns(),
                BuildSchema(new Dictionary<string, object> { [UiStrings.so()] = EnumSchema(UiStrings.No(), UiStrings.Nq()) }, UiStrings.so()));
            Add(UiStrings.sP(), UiStrings.lK(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.nO());
            // Four optional properties that are typed only, with no bounds.
            Add(UiStrings.sp(), UiStrings.lK(), new[] { UiStrings.LayoutDrag(), UiStrings.sk() }, UiStrings.nA(),
                BuildSchema(new Dictionary<string, object>
                {
                    [UiStrings.sQ()] = new { type = UiStrings.sq() },
                    [UiStrings.sR()] = new { type = UiStrings.sq() },
                    [UiStrings.sr()] = new { type = UiStrings.sq() },
                    [UiStrings.sS()] = new { type = UiStrings.sq() }
                }));
            // A required string of 1 to 256 characters.
            Add(UiStrings.ss(), UiStrings.lI(), new[] { UiStrings.FrameWindow() }, UiStrings.Np(),
                BuildSchema(new Dictionary<string, object> { [UiStrings.sT()] = StringSchema(256) }, UiStrings.sT()));
            foreach (string action in new[] { UiStrings.st(), UiStrings.sU(), UiStrings.kr() })
                Add(UiStrings.su() + action, UiStrings.lI(), new[] { UiStrings.LayoutDrag() }, UiStrings.nR());
            return result.ToArray();
        }

        /// <summary>
        /// The list is built again instead of reusing actionDefinitions, and `with` copies each
        /// record with Label turned around: looked-up text and no key. Snapshot entries carry
        /// resolved text, while FindAction returns key-only labels.
        /// </summary>
        internal static HostCatalogSnapshot CreateSnapshot() => new(BuildActions()
            .Select(v => v with { Label = new UiText(LocalizationManager.Lookup("BUILTIN." + v.Id), null) })
            .ToArray(), HostSettingsMapper.BuildDescriptors(), HubController.ToolbarSlots, IconRenderer.SemanticIcons.ToArray());

        /// <summary>
        /// Returns null for an unknown or differently cased Id.
        /// </summary>
        internal static HostActionDescriptor? FindAction(string id) => actionDefinitions.GetValueOrDefault(id);

        /// <summary>
        /// Hashes the JSON serialization with SHA-256 and gives 64 uppercase hex characters, so any
        /// change in property order or values changes the hash.
        /// </summary>
        internal static string ComputeHash(object value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
        internal static HostInteractionCatalog Validation { get; } = new(CreateSnapshot());
    }
}
