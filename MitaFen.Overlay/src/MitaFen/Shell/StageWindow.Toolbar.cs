/*
 * Turns toolbar items into host commands and composes the toolbar groups that panels show.
 * BuildToolbarGroups resolves the host's three item arrays plus panel entries, passes them to
 * ToolbarComposition with the registered and user configurations, and splits the composed result
 * back into three arrays. CreateToolbarItem builds one item for a resolved entry, either from a
 * live extension's contributed action or from a HostCatalog action, and stamps it with a revision
 * string. BuildHostCommand maps a clicked item to an action id, target and arguments, reading
 * shared state such as settingsOpen, keyboardOpen, Active and AutoHideEnabled. ApplySettingsAction
 * writes setting changes against the revision it has just read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using Launcher;
using Localization;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Tests run in a fixed order and the first match returns, so moving a branch changes which
    /// command wins. The result is (action id, target, arguments), and any command that matches no
    /// branch ends in the prefixed fallback at the bottom.
    /// </summary>
    private (string, HostTarget, JsonElement) BuildHostCommand(ToolbarContext context, ToolbarItem item, string command)
    {
        HostTarget owner = context.Owner;
        // Built with UiStrings.se() for both parts and no Guid. It is the target for commands
        // aimed away from the owner: the settings toggle, the keyboard toggle and desktop touch
        // mode.
        HostTarget hostTarget = new HostTarget(UiStrings.se(), UiStrings.se(), default(Guid?));
        JsonElement noArguments = ToolbarEmptyArguments;
        // An item that already carries an ActionId skips every command-specific branch below.
        if (item.ActionId.Length > 0)
        {
            return (item.ActionId, owner, noArguments);
        }
        // For this owner id every command takes the same prefixed form as the final fallback, so
        // none of the special cases below apply.
        if (owner.Id == UiStrings.SourceWindow())
        {
            return (UiStrings.apk() + command, owner, noArguments);
        }
        if (command == UiStrings.nB())
        {
            return (UiStrings.apL(), owner, noArguments);
        }
        if (command == UiStrings.apl())
        {
            return (UiStrings.apM(), owner, noArguments);
        }
        if (command == UiStrings.nC())
        {
            return (UiStrings.apm(), owner, noArguments);
        }
        // The settings command has three outcomes. The WristWindow slot gives apn, an owner of
        // kind sk gives apN, and any other owner toggles between sj and sh on settingsOpen, sent
        // to hostTarget.
        if (command == UiStrings.SettingsWindow())
        {
            if (!(context.Slot == UiStrings.WristWindow()))
            {
                if (!(context.Owner.Kind == UiStrings.sk()))
                {
                    return (settingsOpen ? UiStrings.sj() : UiStrings.sh(), hostTarget, noArguments);
                }
                return (UiStrings.apN(), owner, noArguments);
            }
            return (UiStrings.apn(), owner, noArguments);
        }
        if (command == UiStrings.KeyboardWindow())
        {
            // The keyboard is toggled on hostTarget only for a FrameWindow owner whose
            // presentation is apH. Every other combination gets apO at the owner.
            if (!(context.Owner.Kind == UiStrings.FrameWindow()) || !(context.Presentation == UiStrings.apH()))
            {
                return (UiStrings.apO(), owner, noArguments);
            }
            return (keyboardOpen ? Commands.HideKeyboard : Commands.ShowKeyboard, hostTarget, noArguments);
        }
        if (command == UiStrings.nD())
        {
            return (UiStrings.sN(), owner, noArguments);
        }
        if (command == UiStrings.nJ())
        {
            if (!(owner.Kind == UiStrings.FrameWindow()))
            {
                // A follow-target index of 0 selects Nq and any other index selects No. The pair
                // (so, value) is the key into ToolbarChoiceArguments.
                return (UiStrings.sO(), owner, ToolbarChoiceArguments[(UiStrings.so(), GetFollowTargetIndex(owner.Id) == 0 ? UiStrings.Nq() : UiStrings.No())]);
            }
            return (UiStrings.apo(), owner, noArguments);
        }
        // nR is tested twice on purpose. For FrameWindow owners the stage window is checked before the
        // hand-panel branch. For other owners the hand-panel branch comes first and the later nR
        // check only catches owners without a hand panel.
        if (command == UiStrings.nR() && owner.Kind == UiStrings.FrameWindow())
        {
            HubWindow stageWindow = GetStageWindow();
            // With no stage window this falls through to the hand-panel branch below.
            if (stageWindow != null)
            {
                return (UiStrings.aLM(), new HostTarget(UiStrings.LayoutDrag(), WindowTarget.Content(stageWindow.Id), Active.Id), noArguments);
            }
        }
        // nE and nR both toggle a hand panel, but only when FindHandPanel finds one for this
        // owner. Otherwise nE goes on to the fallback and nR to the stage-window check.
        bool togglesPanel = command == UiStrings.nE() || command == UiStrings.nR();
        if (togglesPanel && FindHandPanel(owner.Id) != null)
        {
            if (!(owner.Kind == UiStrings.FrameWindow()))
            {
                return (UiStrings.sP(), owner, noArguments);
            }
            return (UiStrings.apP(), owner, noArguments);
        }
        if (command == UiStrings.nR())
        {
            HubWindow stageWindow = GetStageWindow();
            if (stageWindow != null)
            {
                return (UiStrings.aLM(), new HostTarget(UiStrings.LayoutDrag(), WindowTarget.Content(stageWindow.Id), Active.Id), noArguments);
            }
        }
        if (command == UiStrings.nO())
        {
            return (Commands.FocusPanel, owner, noArguments);
        }
        // nF has three outcomes: aLn for non-FrameWindow owners, aLN for FrameWindow owners not in
        // presentation so, and app for FrameWindow owners in so.
        if (command == UiStrings.nF())
        {
            if (!(owner.Kind == UiStrings.FrameWindow()))
            {
                return (UiStrings.aLn(), owner, noArguments);
            }
            if (!(context.Presentation == UiStrings.so()))
            {
                return (UiStrings.aLN(), owner, noArguments);
            }
            return (UiStrings.app(), owner, noArguments);
        }
        if (command == UiStrings.kR())
        {
            // The argument reflects the current Active.StageMode: Ta when it is set, Mn when it is
            // not.
            return (UiStrings.apQ(), owner, ToolbarChoiceArguments[(UiStrings.jT(), Active.StageMode ? UiStrings.Ta() : UiStrings.Mn())]);
        }
        if (command == UiStrings.eT() && owner.Kind == UiStrings.FrameWindow() && context.Presentation == UiStrings.apH())
        {
            // Sends the negation of AutoHideEnabled, so each press flips the current state. eT
            // from any other FrameWindow context falls through to the fallback.
            return (UiStrings.apq(), owner, ToolbarBooleanArguments[(UiStrings.jT(), !AutoHideEnabled)]);
        }
        if (command == UiStrings.agc() && owner.Kind == UiStrings.FrameWindow() && context.Presentation == UiStrings.apH())
        {
            // The choice is Project.DesktopTouchMode ? nh : nI, read at the moment the command is
            // built.
            return (UiStrings.apR(), hostTarget, ToolbarChoiceArguments[(UiStrings.jT(), Project.DesktopTouchMode ? UiStrings.nh() : UiStrings.nI())]);
        }
        // These three commands apply only to non-FrameWindow owners. Each flips the item's or the hand
        // panel's current flag, and a missing hand panel counts as false.
        if (owner.Kind != UiStrings.FrameWindow())
        {
            if (command == UiStrings.apr())
            {
                return (UiStrings.sp(), owner, ToolbarBooleanArguments[(UiStrings.sQ(), !item.Selected)]);
            }
            if (command == UiStrings.eT())
            {
                return (UiStrings.sp(), owner, ToolbarBooleanArguments[(UiStrings.sR(), !item.Selected)]);
            }
            if (command == UiStrings.apS())
            {
                return (UiStrings.sp(), owner, ToolbarBooleanArguments[(UiStrings.sS(), !(FindHandPanel(owner.Id)?.RevealInView ?? false))]);
            }
        }
        // Fallback: the command string is prefixed with UiStrings.apk() and sent to the owner with
        // no arguments.
        return (UiStrings.apk() + command, owner, noArguments);
    }

    /// <summary>
    /// The resolver keeps one context and one ordinal-keyed originals dictionary across all three
    /// ResolveAll calls. Each group is tagged with its own placement name (aAg, SettingsWindow,
    /// LM), and panel entries are appended after them.
    /// </summary>
    private (ToolbarItem[], ToolbarItem[], ToolbarItem[]) BuildToolbarGroups(string panelKey, ToolbarItem[] primary, ToolbarItem[] settings, ToolbarItem[] trailing, string slot = null)
    {
        ToolbarEntryResolver resolver = new ToolbarEntryResolver();
        resolver.Host = this;
        resolver.context = CreateToolbarContext(panelKey, slot);
        resolver.originals = new Dictionary<string, ToolbarItem>(StringComparer.Ordinal);
        ToolbarEntry[] entries = resolver.ResolveAll(primary, UiStrings.aAg())
            .Concat(resolver.ResolveAll(settings, UiStrings.SettingsWindow()))
            .Concat(resolver.ResolveAll(trailing, UiStrings.LM()))
            .Concat(CollectPanelEntries(panelKey, resolver.context.Slot))
            .ToArray();
        // These fields are set only after the ResolveAll calls and before ResolvePair runs in the
        // query below.
        resolver.revision = toolbarConfigurationRevision;
        resolver.workspace = Active.Id;
        PanelState panel = ResolvePanel(panelKey);
        WidgetDefinition definition = (panel as WidgetView)?.Definition;
        HandPanelBinding binding = FindHandPanel(panelKey);
        // scopeRevision joins the panel generation, the identity hash of the widget definition and
        // the identity hash of the hand-panel binding with jr, using 0 for a missing object. For
        // example, generation 3, no definition and a binding hash of 42 give "3", jr, "0", jr,
        // "42".
        resolver.scopeRevision = $"{panel?.Generation}{UiStrings.jr()}{(definition is null ? 0 : RuntimeHelpers.GetHashCode(definition))}{UiStrings.jr()}{(binding is null ? 0 : RuntimeHelpers.GetHashCode(binding))}";
        // If composition throws InvalidDataException, the caller's three arrays come back
        // unchanged.
        ResolvedToolbarEntry[] composed;
        // Entries whose placements the composition can't read (hidden names) keep the host's own
        // groups, as a toolbar that is not composed does.
        try { composed = ToolbarComposition.Resolve(resolver.context, entries, GetRegisteredToolbars(), FindUserToolbarConfiguration(resolver.context)); }
        catch (System.IO.InvalidDataException) { return (primary, settings, trailing); }
        (ResolvedToolbarEntry, ToolbarItem)[] resolved = composed
            .Select(resolver.ResolvePair)
            .Where(DelegateCache.Instance.HasToolbarItem)
            .ToArray();
        // Entries for which HasToolbarItem is false are dropped. Each group is then filtered by
        // its own DelegateCache predicate, so an entry that matches none of the three predicates
        // appears in no group.
        return (
            resolved.Where(DelegateCache.Instance.IsAAgPlacement).Select(DelegateCache.Instance.GetToolbarItem).ToArray(),
            resolved.Where(DelegateCache.Instance.IsCHPlacement).Select(DelegateCache.Instance.GetToolbarItemB).ToArray(),
            resolved.Where(DelegateCache.Instance.IsLMOrApKPlacement).Select(DelegateCache.Instance.GetToolbarItemC).ToArray());
    }

    /// <summary>
    /// The setting key is the entry's ActionId with the first aps().Length characters cut off. The
    /// new value is the jT property of the entry's arguments.
    /// </summary>
    private void ApplySettingsAction(ResolvedToolbarEntry entry)
    {
        string settingKey = entry.ActionId.Substring(UiStrings.aps().Length);
        // The snapshot is read before the write so that its Revision can go with the changes in
        // WriteSettings.
        HostSettingsSnapshot snapshot = ReadSettings(new HostSettingsQuery(entry.Target, null), null);
        List<HostSettingChange> changes = new List<HostSettingChange>();
        JsonElement arguments = entry.Arguments;
        changes.Add(new HostSettingChange(settingKey, arguments.GetProperty(UiStrings.jT())));
        if (settingKey == UiStrings.sZ())
        {
            arguments = entry.Arguments;
            arguments = arguments.GetProperty(UiStrings.jT());
            // GetBoolean throws if the jT value is not a JSON boolean. When sZ is being turned on
            // while PresetHideSeconds is 0, a second change sets sz to 5 in the same write.
            if (arguments.GetBoolean() && PresetHideSeconds == 0)
            {
                changes.Add(new HostSettingChange(UiStrings.sz(), ExtensionJson.Value<int>(5)));
            }
        }
        // Only a write that reports Available for key sZ removes the active workspace from
        // keepVisible and resets the idle tracker. Other keys, or an unavailable write, leave both
        // alone.
        if (WriteSettings(new HostSettingsWrite(entry.Target, snapshot.Revision, changes.ToArray())).Available && settingKey == UiStrings.sZ())
        {
            keepVisible.Remove(Active.Id);
            idle.Reset();
        }
    }

    /// <summary>A Guid format that can't be read (a hidden one) gives the default format.</summary>
    internal static string FormatGuid(Guid id, string format)
    {
        // Guid.ToString throws FormatException for a format string it doesn't accept. The catch
        // then returns the parameterless ToString form.
        try
        {
            return id.ToString(format);
        }
        catch (FormatException)
        {
            return id.ToString();
        }
    }

    /// <summary>
    /// Returns null when the entry yields no item. The extension path needs both a live extension
    /// and its contributed action, and the host path needs an apT-prefixed ActionId with an
    /// Available catalog state. The icon override and the revision stamp are applied to both paths.
    /// </summary>
    private ToolbarItem CreateToolbarItem(ToolbarContext context, ResolvedToolbarEntry entry)
    {
        EntryResolution resolution = new EntryResolution();
        resolution.entry = entry;
        resolution.Host = this;
        resolution.context = context;
        resolution.live = extensionSnapshot.Live.FirstOrDefault(resolution.MatchesLive);
        resolution.contributionAction = resolution.live?.Package.Manifest.Contributes.Actions.FirstOrDefault(resolution.MatchesAction);
        resolution.workspace = Active.Id;
        // All FrameWindow-kind owners share the FrameWindow key, while other owners use their own id.
        resolution.ownerKey = resolution.context.Owner.Kind == UiStrings.FrameWindow() ? UiStrings.FrameWindow() : resolution.context.Owner.Id;
        resolution.ownerView = ResolvePanel(resolution.ownerKey);
        resolution.generation = resolution.ownerView?.Generation;
        resolution.ownerDefinition = (resolution.ownerView as WidgetView)?.Definition;
        resolution.binding = FindHandPanel(resolution.ownerKey);
        ViewContext sourceView = null;
        resolution.revision = toolbarConfigurationRevision;
        ToolbarItem result;
        if (resolution.contributionAction != null && resolution.live != null)
        {
            ActionResolution action = new ActionResolution();
            action.Owner = resolution;
            // A jQ-targeted action has no instance. Every other target asks ResolveOwnerId, and an
            // aAF target that gets no instance produces no item.
            if (!(action.Owner.contributionAction.Target == UiStrings.jQ()))
            {
                action.instance = ResolveOwnerId(action.Owner.context, action.Owner.entry, action.Owner.live, action.Owner.contributionAction);
            }
            else
            {
                action.instance = null;
            }
            if (action.Owner.contributionAction.Target == UiStrings.aAF() && !action.instance.HasValue)
            {
                return null;
            }
            if (!FeatureEnabled(action.Owner.live, UiStrings.PZ(), action.Owner.contributionAction.Id))
            {
                return null;
            }
            action.state = action.Owner.live.Actions.Actions.FirstOrDefault(action.MatchesState);
            bool enabled = CanInvokeAction(action.Owner.live, action.Owner.contributionAction.Id, action.instance);
            action.sourceInstance = CollectionExtensions.GetValueOrDefault<string, string>(action.Owner.context.Properties, UiStrings.apJ());
            // The origin counts as an extension only when the context's api property equals this
            // manifest id and apJ parses as a Guid.
            bool fromExtension = CollectionExtensions.GetValueOrDefault<string, string>(action.Owner.context.Properties, UiStrings.api()) == action.Owner.live.Package.Manifest.Id && Guid.TryParse(action.sourceInstance, out _);
            sourceView = fromExtension ? action.Owner.live.Contexts.FirstOrDefault(action.MatchesSourceView) : null;
            action.source = sourceView;
            // originReady is true when the origin isn't an extension. It is false when no matching
            // source view exists. With a source view, an aAF target also needs the instance to
            // equal the view's InstanceId, and other targets are ready. The result is ANDed into
            // enabled.
            if (fromExtension)
            {
                if (action.source != null)
                {
                    if (!(action.Owner.contributionAction.Target != UiStrings.aAF()))
                    {
                        action.originReady = action.instance.HasValue && action.source.InstanceId == action.instance.GetValueOrDefault();
                    }
                    else
                    {
                        action.originReady = true;
                    }
                }
                else
                {
                    action.originReady = false;
                }
            }
            else
            {
                action.originReady = true;
            }
            enabled &= action.originReady;
            // The tooltip uses TooltipKey when present and falls back to LabelKey.
            string toolTip = action.Owner.live.Package.Text(action.Owner.contributionAction.TooltipKey ?? action.Owner.contributionAction.LabelKey, ExtensionLanguage);
            if (action.instance.HasValue)
            {
                action.target = action.instance.GetValueOrDefault();
                // When the resolved instance differs from the source instance (compared in format
                // VU), the instance's name plus ib is put before the tooltip, if that instance is
                // found.
                if (action.sourceInstance != FormatGuid(action.target, UiStrings.VU()))
                {
                    ExtensionInstance extensionInstance = extensionSnapshot.Management.Instances.FirstOrDefault(action.MatchesInstance);
                    if (extensionInstance != null)
                    {
                        toolTip = extensionInstance.Name + UiStrings.ib() + toolTip;
                    }
                }
            }
            string icon = action.Owner.contributionAction.Icon;
            // Kind KW gives icon id nA and sets the eleventh argument to true, and other kinds
            // give Np and false. The image comes from extensionIcons keyed by package hash + jr +
            // icon, and is null when that key is absent.
            result = new ToolbarItem(
                string.Equals(action.Owner.contributionAction.Kind, UiStrings.KW(), StringComparison.Ordinal) ? UiStrings.nA() : UiStrings.Np(),
                action.Owner.live.Package.Text(action.Owner.contributionAction.LabelKey, ExtensionLanguage),
                toolTip,
                action.Dispatch,
                action.state != null && action.state.Checked,
                enabled,
                icon != null ? CollectionExtensions.GetValueOrDefault<string, BitmapSource>(extensionIcons, action.Owner.live.Package.Hash + UiStrings.jr() + icon) : null,
                UiStrings.Bx(),
                false,
                false,
                string.Equals(action.Owner.contributionAction.Kind, UiStrings.KW(), StringComparison.Ordinal),
                UiStrings.Bx(),
                UiStrings.Bx(),
                UiStrings.Bx());
        }
        else
        {
            if (!resolution.entry.ActionId.StartsWith(UiStrings.apT(), StringComparison.Ordinal))
            {
                return null;
            }
            HostActionDescriptor hostActionDescriptor = HostCatalog.FindAction(resolution.entry.ActionId);
            if (hostActionDescriptor is null)
            {
                return null;
            }
            HostActionState hostActionState = ResolveEntryState(resolution.entry);
            // A null state, or one whose Available is not true, produces no item.
            if (hostActionState?.Available != true)
            {
                return null;
            }
            // The label uses the descriptor's literal text first. Otherwise it is the localized
            // key, or a lookup of Bx when there is no key.
            string label = hostActionDescriptor.Label.Text ?? LocalizationManager.Lookup(hostActionDescriptor.Label.Key ?? UiStrings.Bx());
            string toolTip;
            // Only reason CB appends the localized apU text after ib.
            if (hostActionState.Reason == UiStrings.CB())
            {
                toolTip = label + UiStrings.ib() + LocalizationManager.Lookup(UiStrings.apU());
            }
            else
            {
                toolTip = label;
            }
            // A busy action is shown disabled even when its state says Enabled.
            result = new ToolbarItem(
                hostActionDescriptor.Icon?.Id ?? UiStrings.Np(),
                label,
                toolTip,
                resolution.Execute,
                hostActionState.Checked,
                hostActionState.Enabled && !hostActionState.Busy,
                null,
                UiStrings.Bx(),
                false,
                false,
                false,
                UiStrings.Bx(),
                UiStrings.Bx(),
                UiStrings.Bx());
        }
        IconReference entryIcon = resolution.entry.Icon;
        // A semantic-icon entry replaces the icon id and clears any image. An apu icon loads an
        // extension image only when a live extension exists. Any other entry icon leaves the item
        // as built.
        if (entryIcon != null && entryIcon.Kind == UiStrings.sv() && IconRenderer.SemanticIcons.Contains(entryIcon.Id))
        {
            result = result with { Icon = entryIcon.Id, Image = null };
        }
        else if (entryIcon != null && entryIcon.Kind == UiStrings.apu() && resolution.live != null)
        {
            result = result with { Image = CollectionExtensions.GetValueOrDefault<string, BitmapSource>(extensionIcons, resolution.live.Package.Hash + UiStrings.jr() + entryIcon.Id) };
        }
        // The revision starts with the live activation Guid in format CM, or Bx when there is
        // none. It then adds the owner definition hash and the source view's id and
        // ContextRevision when present, and ends with the generation and the binding hash (0
        // without a binding), all joined by jr.
        string revision = resolution.live is null ? UiStrings.Bx() : FormatGuid(resolution.live.Activation, UiStrings.CM());
        if (resolution.ownerDefinition != null)
        {
            revision = revision + UiStrings.jr() + RuntimeHelpers.GetHashCode(resolution.ownerDefinition);
        }
        if (sourceView != null)
        {
            revision = revision + UiStrings.jr() + FormatGuid(sourceView.ViewId, UiStrings.CM()) + UiStrings.jr() + sourceView.ContextRevision;
        }
        return result with
        {
            SettingId = resolution.entry.Placement == UiStrings.SettingsWindow() ? resolution.entry.Id : UiStrings.Bx(),
            EntryId = resolution.entry.Id,
            ActionId = resolution.entry.ActionId,
            ExposeWhenSelected = resolution.entry.ExposeWhenChecked,
            Revision = revision + UiStrings.jr() + resolution.generation + UiStrings.jr() + (resolution.binding != null ? RuntimeHelpers.GetHashCode(resolution.binding) : 0)
        };
    }
}
