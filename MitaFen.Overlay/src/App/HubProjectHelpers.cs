/*
 * Reads and changes a HubProject on behalf of extension-host requests. It builds a JSON record of
 * the active workspace and any newly added workspace or window, and computes SHA-256 hex
 * fingerprints of a workspace. It also applies toolbar and wrist-binding edits and single project
 * settings, and checks workspace change requests. Each method checks its input and throws before
 * making a change, except the toolbar edit, which drops an existing pin before its limit check.
 */
using Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App
{
    internal static class HubProjectHelpers
    {
        /// <summary>
        /// Each added id is the first current id missing from the matching previous array, or null
        /// if there is none. For example, previousWorkspaces [A] with workspaces [A, B] gives
        /// addedWorkspaceId B. The fingerprint is null when ActiveWorkspaceId matches no workspace.
        /// </summary>
        internal static JsonElement BuildWorkspaceRecord(HubProject project, Guid[] previousWorkspaces, Guid[] previousWindows)
        {
            Guid activeWorkspaceId = project.ActiveWorkspaceId;
            Guid? addedWorkspaceId = project.Workspaces.Where((Workspace workspace) => !previousWorkspaces.Contains(workspace.Id)).Select((Workspace workspace) => (Guid?)workspace.Id).FirstOrDefault();
            Guid? addedWindowId = project.Workspaces.SelectMany((Workspace workspace) => workspace.Windows).Where((HubWindow window) => !previousWindows.Contains(window.Id)).Select((HubWindow window) => (Guid?)window.Id).FirstOrDefault();
            Workspace workspace2 = project.Workspaces.FirstOrDefault((Workspace workspace) => workspace.Id == project.ActiveWorkspaceId);
            return ExtensionJson.Value(new
            {
                activeWorkspaceId = activeWorkspaceId,
                addedWorkspaceId = addedWorkspaceId,
                addedWindowId = addedWindowId,
                activeWorkspaceFingerprint = ((workspace2 != null) ? ComputeWorkspaceHash(workspace2) : null)
            });
        }

        /// <summary>
        /// Content-window keys are sorted, so their dictionary order does not change the hash.
        /// Windows are serialized in list order, so reordering them does. The result is 64
        /// uppercase hex characters.
        /// </summary>
        internal static string ComputeWorkspaceHash(Workspace workspace)
        {
            return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                workspace.Id,
                workspace.StageMode,
                workspace.StageHeight,
                workspace.Scale,
                workspace.Gap,
                workspace.Layout,
                workspace.Windows,
                ContentWindowIds = workspace.ContentWindows.Keys.Order().ToArray()
            })));
        }

        /// <summary>
        /// This covers a different field set from ComputeWorkspaceHash. It leaves out Scale, Gap
        /// and Layout, adds StageWindowId, and keeps only the flag-like fields of windows, content
        /// windows and hand panels. A change to Gap alone therefore changes ComputeWorkspaceHash
        /// but not this hash. Both dictionaries are sorted by key, so insertion order has no
        /// effect.
        /// </summary>
        internal static string ComputeWorkspaceStateHash(Workspace workspace)
        {
            return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                workspace.Id,
                workspace.StageMode,
                workspace.StageHeight,
                workspace.StageWindowId,
                Windows = workspace.Windows.Select((HubWindow window) => new
                {
                    window.Id,
                    window.SourceId,
                    window.Visible,
                    window.Locked
                }),
                ContentWindows = workspace.ContentWindows.OrderBy((KeyValuePair<Guid, ContentWindowPlacement> content) => content.Key).Select((KeyValuePair<Guid, ContentWindowPlacement> content) => new
                {
                    Id = content.Key,
                    content.Value.Open,
                    content.Value.Pinned,
                    content.Value.AutoHide,
                    content.Value.Opacity
                }),
                HandPanels = workspace.HandPanels.OrderBy((KeyValuePair<FollowTarget, HandPanelBinding> panel) => panel.Key).Select((KeyValuePair<FollowTarget, HandPanelBinding> panel) => new
                {
                    Hand = panel.Key,
                    panel.Value.Target,
                    panel.Value.DesktopTouchMode,
                    panel.Value.Collapsed,
                    panel.Value.AutoHide,
                    panel.Value.AlwaysVisible,
                    panel.Value.RevealInView
                })
            })));
        }

        internal static void ApplyExtensionEdit(HubProject project, ExtensionSnapshot snapshot, ContributionChange edit)
        {
            // SingleOrDefault also throws if more than one item matches.
            Workspace workspace = project.Workspaces.SingleOrDefault((Workspace workspace) => workspace.Id == edit.WorkspaceId) ?? throw new InvalidOperationException(UiStrings.jO());
            ExtensionLive extensionLive = snapshot.Live.SingleOrDefault((ExtensionLive extension) => extension.Package.Manifest.Id == edit.ExtensionId) ?? throw new InvalidOperationException(UiStrings.jo());
            string type;
            // Kind selects where the contribution's instance type comes from. Single throws if the
            // contribution id matches none or several entries.
            if (edit.Kind == UiStrings.WristWindow())
            {
                type = extensionLive.Package.Manifest.Contributes.WristPages.Single((WristContribution page) => page.Id == edit.ContributionId).InstanceTypeId;
            }
            else if (edit.Kind == UiStrings.jp())
            {
                ActionContribution actionContribution = extensionLive.Package.Manifest.Contributes.Actions.Single((ActionContribution action) => action.Id == edit.ContributionId && action.Toolbar != UiStrings.aeh());
                // When type is null, the action takes no instance. The pin is then stored without
                // one, and an add must carry Guid.Empty.
                type = ((actionContribution.Target == UiStrings.jQ()) ? null : actionContribution.InstanceTypeId);
            }
            else
            {
                throw new InvalidOperationException(UiStrings.jq());
            }
            // This check runs only for adds. With a non-null type, the instance must exist and
            // match both the extension and the type. Removals skip it, so a stale instance id can
            // still be unbound.
            if (!edit.Remove && ((type == null) ? (edit.InstanceId != Guid.Empty) : (!snapshot.Management.Instances.Any((ExtensionInstance instance) => instance.Id == edit.InstanceId && instance.ExtensionId == edit.ExtensionId && instance.TypeId == type))))
            {
                throw new InvalidOperationException(UiStrings.jR());
            }
            if (edit.Kind == UiStrings.WristWindow())
            {
                // One binding per extension and contribution pair. Setting it again overwrites the
                // earlier instance.
                string key = edit.ExtensionId + UiStrings.jr() + edit.ContributionId;
                if (edit.Remove)
                {
                    workspace.ExtensionWristBindings.Remove(key);
                    return;
                }
                workspace.ExtensionWristBindings[key] = edit.InstanceId;
                return;
            }
            // Any existing pin for this action is dropped first, so an add replaces it rather than
            // duplicating it. With 32 pins including this one, the removal leaves 31 and the add
            // succeeds. With 32 other pins, it throws after the removal.
            workspace.ExtensionToolbar.RemoveAll((ExtensionToolbarPin pin) => pin.ExtensionId == edit.ExtensionId && pin.ActionId == edit.ContributionId);
            if (!edit.Remove)
            {
                if (workspace.ExtensionToolbar.Count >= 32)
                {
                    throw new InvalidOperationException(UiStrings.jS());
                }
                workspace.ExtensionToolbar.Add(new ExtensionToolbarPin(edit.ExtensionId, edit.ContributionId, (type == null) ? ((Guid?)null) : new Guid?(edit.InstanceId)));
            }
        }

        internal static void ApplyProjectSetting(HubProject project, JsonElement data)
        {
            // Each setting name is handled by one branch, and its value is read with the getter
            // for the expected JSON type. A value of the wrong type makes that getter throw.
            string @string = data.GetProperty(UiStrings.js()).GetString();
            JsonElement property = data.GetProperty(UiStrings.jT());
            // The branch for this name is at the end of the method.
            if (!(@string == UiStrings.jt()))
            {
                if (@string == UiStrings.jU())
                {
                    project.ReduceMotion = property.GetBoolean();
                    return;
                }
                if (@string == UiStrings.ju())
                {
                    double num = property.GetDouble();
                    // IsFinite rejects NaN and infinities. For example, 1.3 fails because it is
                    // above 1.25, while 0.8 and 1.25 are accepted.
                    if (!double.IsFinite(num) || num < 0.8 || num > 1.25)
                    {
                        throw new InvalidDataException(UiStrings.jW());
                    }
                    project.InterfaceFontScale = num;
                    return;
                }
                // A name that matches none of the handled values is rejected as a host request
                // error.
                if (@string != UiStrings.jV())
                {
                    throw new ExtensionHostRequestException(UiStrings.jX(), UiStrings.jx());
                }
                int num2 = property.GetInt32();
                // Only 0, 1 and 2 are accepted, and the same range applies to KeyboardLayout
                // below.
                if (num2 < 0 || num2 > 2)
                {
                    throw new InvalidDataException(UiStrings.jw());
                }
                project.CapturePerformance = num2;
                return;
            }
            int num3 = property.GetInt32();
            if (num3 < 0 || num3 > 2)
            {
                throw new InvalidDataException(UiStrings.jv());
            }
            project.KeyboardLayout = num3;
        }

        /// <summary>
        /// Never changes the project. It only checks that the request names an accepted action, an
        /// existing workspace and, for most actions, that workspace's current name.
        /// </summary>
        internal static void ApplyWorkspaceChange(HubProject project, JsonElement data)
        {
            string @string = data.GetProperty(UiStrings.jY()).GetString();
            // This action needs no workspace lookup.
            if (@string == UiStrings.jy())
            {
                return;
            }
            if (@string != UiStrings.jZ() && @string != UiStrings.jz() && @string != UiStrings.KA() && @string != UiStrings.ia())
            {
                throw new ExtensionHostRequestException(UiStrings.Ka(), UiStrings.KB());
            }
            // GetGuid throws if the id property is not a GUID string.
            Workspace workspace = project.Workspaces.SingleOrDefault((Workspace workspace) => workspace.Id == data.GetProperty(UiStrings.vZ()).GetGuid()) ?? throw new ExtensionHostRequestException(UiStrings.Kb(), UiStrings.jO());
            // The name check is skipped for one action. For the others, a mismatch with the
            // current name is rejected.
            if (@string != UiStrings.jZ() && workspace.Name != data.GetProperty(UiStrings.KC()).GetString())
            {
                throw new ExtensionHostRequestException(UiStrings.Kc(), UiStrings.KD());
            }
        }
    }
}
