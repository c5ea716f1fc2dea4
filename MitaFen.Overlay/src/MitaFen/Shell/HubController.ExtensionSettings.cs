/*
 * Manages extension contributions in the headset hub: selecting wrist subpages, splitting toolbar
 * pins into inline and overflow sets, listing wrist pages and actions for the widget menu, and
 * applying menu edits to the active workspace. It also drives the settings panel's extension
 * management page as a poll loop. OpenSettingsPage resets state and calls UpdateSettingsView,
 * which on each call collects finished read and action tasks, then starts a new open or refresh
 * read once nothing is pending and the poll time has passed. HandleSettingsAction starts an action
 * only while the requested snapshot's context still matches the current one. Most state changes
 * bump vrSettingsRevision and zero nextUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private int FindSubpageIndex(string key)
    {
        SubpageKeyMatcher matcher = new() { Host = this, key = key };
        // Array.FindIndex returns -1 when no subpage matches, and Math.Max turns that into 0, so
        // the first subpage is the fallback.
        return Math.Max(0, Array.FindIndex(this.WristSubpages(matcher.key), matcher.MatchesKeySubpage));
    }
    private void SelectSubpage(string key, int index)
    {
        // ElementAtOrDefault yields null for an out-of-range index, so nothing is stored in that
        // case, but nextUi is still zeroed.
        Subpage subpage = this.WristSubpages(key).ElementAtOrDefault(index);
        if (subpage != null) extensionSubpages[this.SubpageKey(key)] = subpage.Id;
        nextUi = 0d;
    }
    private ToolbarItem[] BuildToolbarPins(string group, bool overflow = false)
    {
        ToolbarPinBuilder builder = new() { Host = this, overflow = overflow, group = group };
        List<ExtensionToolbarPin> pins = Active.ExtensionToolbar;
        builder.workspace = Active.Id;
        // The first four pins are inline and the rest go to overflow; with six pins, the inline
        // call gets pins 0–3 and the overflow call gets 4–5. OfType drops null results from
        // BuildToolbarItem.
        return [.. (builder.overflow ? pins.Skip(4) : pins.Take(4)).Select(builder.BuildToolbarItem).OfType<ToolbarItem>()];
    }
    private HudPainter.MenuItem[] BuildToolbarButtons() => [.. this.BuildToolbarPins(Localization.UiStrings.Bx(), true).Select(DelegateCache.Instance.CreateHintItem)];
    internal WorkspaceLayout BuildWidgetMenu()
    {
        List<ContributionOption> options = [];
        // Instances with no live entry are skipped. Each remaining instance adds one option per
        // matching wrist page and per matching action.
        foreach (ExtensionInstance instance in extensionSnapshot.Management.Instances)
        {
            InstanceLiveMatch match = new() { instance = instance };
            ExtensionLive live = extensionSnapshot.Live.FirstOrDefault(match.MatchesLive);
            if (live == null) continue;
            foreach (WristContribution wrist in live.Package.Manifest.Contributes.WristPages.Where(match.MatchesWrist))
            {
                string title = live.Package.Text(wrist.TitleKey, ExtensionLanguage);
                // The label is just the instance name when it equals the title, otherwise the name
                // and title joined by the ib string.
                string label = string.Equals(match.instance.Name, title, StringComparison.Ordinal) ? match.instance.Name : match.instance.Name + Localization.UiStrings.ib() + title;
                // The wrist option is marked selected when ResolveWristInstance for the "extension
                // jr page" key resolves to this instance.
                options.Add(new(Localization.UiStrings.WristWindow(), match.instance.ExtensionId, wrist.Id, match.instance.Id, label, this.ResolveWristInstance(match.instance.ExtensionId + Localization.UiStrings.jr() + wrist.Id, null) == match.instance.Id));
            }
            foreach (ActionContribution action in live.Package.Manifest.Contributes.Actions.Where(match.MatchesActionContribution))
            {
                string actionLabel = live.Package.Text(action.LabelKey, ExtensionLanguage);
                string label = string.Equals(match.instance.Name, actionLabel, StringComparison.Ordinal) ? match.instance.Name : match.instance.Name + Localization.UiStrings.ib() + actionLabel;
                options.Add(new(Localization.UiStrings.jp(), match.instance.ExtensionId, action.Id, match.instance.Id, label, Active.ExtensionToolbar.Contains(new(match.instance.ExtensionId, action.Id, match.instance.Id))));
            }
        }
        // Extension-level actions that pass IsToolbarTarget use Guid.Empty as the option instance
        // and a null-instance pin for the selected check.
        foreach (ExtensionLive running in extensionSnapshot.Live)
            foreach (ActionContribution action in running.Package.Manifest.Contributes.Actions.Where(DelegateCache.Instance.IsToolbarTarget))
                options.Add(new(Localization.UiStrings.jp(), running.Package.Manifest.Id, action.Id, Guid.Empty, running.Package.Text(action.LabelKey, ExtensionLanguage), Active.ExtensionToolbar.Contains(new(running.Package.Manifest.Id, action.Id, null))));
        return new(Active.Id, Active.Name, [.. options]);
    }
    internal void ApplyWidgetEdit(ContributionChange change)
    {
        ManagementEditMatcher matcher = new() { edit = change };
        // Syncing first means the menu check below uses the current extension snapshot.
        SyncExtensions();
        if (matcher.edit.WorkspaceId != Active.Id) throw new InvalidOperationException(Localization.UiStrings.wJ());
        // Only edits that match an option the menu would offer are accepted.
        if (!BuildWidgetMenu().Options.Any(matcher.MatchesEdit)) throw new InvalidOperationException(Localization.UiStrings.wj());
        if (string.Equals(matcher.edit.Kind, Localization.UiStrings.WristWindow(), StringComparison.Ordinal))
        {
            string key = matcher.edit.ExtensionId + Localization.UiStrings.jr() + matcher.edit.ContributionId;
            // On removal the pair is recorded in unselectedSingletonWristPages and the binding is
            // dropped. Adding clears that record and binds the chosen instance.
            if (matcher.edit.Remove) { unselectedSingletonWristPages.Add((Active.Id, key)); Active.ExtensionWristBindings.Remove(key); }
            else { unselectedSingletonWristPages.Remove((Active.Id, key)); Active.ExtensionWristBindings[key] = matcher.edit.InstanceId; }
        }
        else
        {
            // Guid.Empty maps back to a null instance, matching the pins built for extension-level
            // actions.
            ExtensionToolbarPin pin = new(matcher.edit.ExtensionId, matcher.edit.ContributionId, matcher.edit.InstanceId == Guid.Empty ? null : matcher.edit.InstanceId);
            Active.ExtensionToolbar.Remove(pin);
            // The cap is checked after removal. With 32 pins where one is this pin, removal leaves
            // 31 and the re-add succeeds.
            if (!matcher.edit.Remove) { if (Active.ExtensionToolbar.Count >= 32) throw new InvalidOperationException(Localization.UiStrings.WQ()); Active.ExtensionToolbar.Add(pin); }
        }
        widgetMenuDirty = true;
        nextUi = nextAccessories = 0;
    }
    /// <summary>
    /// Keys the form state in extensionForms by extension, page and instance, using the wk string
    /// when there is no instance. It reads the current fields, so it changes when they are reset.
    /// </summary>
    private string VrSettingsFormKey => Localization.UiStrings.wK() + vrSettingsExtension + Localization.UiStrings.jr() + vrSettingsPage + Localization.UiStrings.jr() + (vrSettingsInstance?.ToString() ?? Localization.UiStrings.wk());
    private bool VrSettingsVisible => settingsOpen && ComponentCategory == 6 && this.CanOpenPanel(Localization.UiStrings.SettingsWindow(), settingsView);
    private bool VrSettingsHasContent
    {
        get
        {
            if (vrSettingsSnapshot is not { } snapshot) return false;
            if (snapshot.View != null) return true;
            using ExtensionSurfaceFrame frame = extensions?.GetSurfaceFrame(snapshot.ExtensionId, snapshot.Context.ViewId, snapshot.Context.ActivationId, snapshot.Context.ContextRevision, false);
            return frame != null;
        }
    }
    private void ClearSettingsState(bool reset = true)
    {
        if (extensionText?.Management != null) this.EndTextEdit(false, false);
        if (extensions != null)
        {
            // Pending reads and the current page are handed to a reader whose reloads run on
            // background tasks that are not awaited.
            ManagementPageReader reader = new() { service = extensions, extension = vrSettingsExtension, pending = vrSettingsAction, read = vrSettingsRead };
            if (reader.read != null) Task.Run(() => reader.ReloadAsync());
            reader.page = vrSettingsSnapshot;
            if (reader.page != null) Task.Run(() => reader.ReloadPageAsync());
        }
        // A pending action with captured values is moved to vrSettingsDetachedActions, so
        // UpdateSettingsView can still acknowledge or log it later. This must happen before the
        // fields are cleared, because the form key depends on them.
        if (vrSettingsAction is { } pending && vrSettingsSubmitted is { } submitted && extensionForms.TryGetValue(VrSettingsFormKey, out ExtensionFormState form)) vrSettingsDetachedActions.Add((pending, form, submitted));
        // The form is reset only when its close policy equals the wL string.
        if (extensionForms.TryGetValue(VrSettingsFormKey, out ExtensionFormState current) && current.ClosePolicy == Localization.UiStrings.wL()) current.Reset(null);
        vrSettingsSnapshot = null;
        vrSettingsRead = null;
        vrSettingsAction = null;
        vrSettingsSubmitted = null;
        vrSettingsStopped = false;
        // With reset false, the extension, page and instance are kept so the page can load again
        // once it becomes visible.
        if (reset) { vrSettingsExtension = vrSettingsPage = vrSettingsError = Localization.UiStrings.Bx(); vrSettingsInstance = vrSettingsCatalogInstance = null; }
        vrSettingsRevision++;
        nextUi = 0;
    }
    private void OpenSettingsPage(string extensionId, string pageId, Guid? instanceId = null)
    {
        // ClearSettingsState clears the catalog instance, so it is saved here and restored after
        // the reset.
        Guid? catalogInstance = vrSettingsCatalogInstance;
        this.ClearSettingsState();
        vrSettingsExtension = extensionId;
        vrSettingsPage = pageId;
        vrSettingsInstance = instanceId;
        vrSettingsCatalogInstance = catalogInstance;
        componentScroll[6] = 0;
        vrSettingsOpenedAt = FrameTime;
        // A poll time of 0 lets UpdateSettingsView start a read at once.
        vrSettingsNextPoll = 0;
        UpdateSettingsView();
    }
    private ExtensionInstanceManagementPage[] FindManagementPages(WidgetView widget)
    {
        ManagementPageQuery query = new() { definition = widget.Definition };
        // Only widgets whose definition kind equals the jQ string have management pages. If no
        // package status matches, the result is empty.
        if (query.definition.Kind != Localization.UiStrings.jQ()) return [];
        query.instance = extensionSnapshot.Management.Instances.FirstOrDefault(query.MatchesDefinitionInstance);
        ExtensionStatus status = extensionSnapshot.Management.Packages.FirstOrDefault(query.MatchesStatus);
        return status?.InstanceManagementPages.Where(query.MatchesPageType).ToArray() ?? [];
    }
    private void OpenInstanceSettings(WidgetView widget)
    {
        SettingsOpenContext context = new() { widget = widget };
        ExtensionInstanceManagementPage[] pages = this.FindManagementPages(context.widget);
        if (pages.Length == 0) return;
        // Single throws unless exactly one instance matches the widget.
        ExtensionInstance instance = extensionSnapshot.Management.Instances.Single(context.MatchesWidgetInstance);
        if (!settingsOpen) this.HideAllPanels();
        // If hiding the panels did not leave settings open, nothing more is done.
        if (!settingsOpen) return;
        this.ApplySettingsPage(6);
        vrSettingsCatalogInstance = instance.Id;
        componentScroll[6] = 0;
        // A single page opens directly. With several pages, only the catalog instance is set.
        if (pages.Length == 1) this.OpenSettingsPage(instance.ExtensionId, pages[0].Id, instance.Id);
        vrSettingsRevision++;
        nextUi = 0;
    }
    private void UpdateSettingsView()
    {
        ManagementPageLoader loader = new() { Host = this };
        // ToArray copies the completed entries so they can be removed from the list inside the
        // loop. A detached action acknowledges its form on success; otherwise it is logged with
        // the exception or the result error.
        foreach ((Task<ActionResult> Task, ExtensionFormState Form, Dictionary<string, JsonElement> Submitted) detached in vrSettingsDetachedActions.Where(entry => entry.Item1.IsCompleted).ToArray())
        {
            vrSettingsDetachedActions.Remove(detached);
            if (detached.Task.IsCompletedSuccessfully && detached.Task.Result.Success) detached.Form.Acknowledge(detached.Submitted);
            else log(Localization.UiStrings.wl() + (!detached.Task.IsCompletedSuccessfully ? detached.Task.Exception?.GetBaseException().Message ?? Localization.UiStrings.wM() : detached.Task.Result.Error));
        }
        if (extensions == null || vrSettingsExtension.Length == 0) return;
        // When hidden, the in-flight state is cleared but the page selection is kept.
        if (!VrSettingsVisible) { if (vrSettingsRead != null || vrSettingsSnapshot != null) this.ClearSettingsState(false); return; }
        loader.live = extensionSnapshot.Live.FirstOrDefault(loader.MatchesVrSettingsExtension);
        // The extension must be live in one of three states and still offer this page. If not, the
        // error is set only once, guarded by vrSettingsStopped.
        if (loader.live == null || !(loader.live.State == Localization.UiStrings.jm() || loader.live.State == Localization.UiStrings.gz() || loader.live.State == Localization.UiStrings.Lt()) || !loader.live.Package.ManagementPages.Any(loader.IsVrSettingsPage))
        {
            if (vrSettingsRead != null || vrSettingsSnapshot != null) this.ClearSettingsState(false);
            if (!vrSettingsStopped) { vrSettingsError = Localization.UiStrings.wm(); vrSettingsStopped = true; vrSettingsRevision++; nextUi = 0; }
            return;
        }
        if (vrSettingsAction is { } action && action.IsCompleted)
        {
            vrSettingsAction = null;
            // A failed result is turned into an exception so both paths set vrSettingsError. On
            // success, the submitted values are acknowledged on the form.
            try { ActionResult result = action.GetAwaiter().GetResult(); if (!result.Success) throw new InvalidOperationException(result.Error ?? Localization.UiStrings.wN()); if (vrSettingsSubmitted is { } submitted && extensionForms.TryGetValue(VrSettingsFormKey, out ExtensionFormState form)) form.Acknowledge(submitted); vrSettingsError = Localization.UiStrings.Bx(); }
            catch (Exception error) { vrSettingsError = error.Message; }
            vrSettingsSubmitted = null;
            // Zeroing the poll time triggers an immediate refresh after an action.
            vrSettingsNextPoll = 0;
            vrSettingsRevision++;
            nextUi = 0;
        }
        if (vrSettingsRead is { } read && read.IsCompleted)
        {
            vrSettingsRead = null;
            try
            {
                ManagementPageSnapshot snapshot = read.GetAwaiter().GetResult();
                // An Unchanged result keeps the existing snapshot.
                if (!snapshot.Unchanged)
                {
                    // A new context restarts the open timer used by the content timeout below.
                    if (vrSettingsSnapshot?.Context != snapshot.Context) vrSettingsOpenedAt = FrameTime;
                    bool changed = vrSettingsSnapshot?.View?.Revision != snapshot.View?.Revision || vrSettingsSnapshot?.Context != snapshot.Context || vrSettingsSnapshot?.Actions.Revision != snapshot.Actions.Revision;
                    vrSettingsSnapshot = snapshot;
                    if (snapshot.View is { } view) this.GetOrUpdateForm(VrSettingsFormKey, view.Document).Update(view.Document, view.Revision);
                    if (changed) { vrSettingsRevision++; nextUi = 0; }
                }
                // If there is still no content more than 5000 units of FrameTime after opening,
                // polling stops with an error.
                if (!VrSettingsHasContent && FrameTime - vrSettingsOpenedAt > 5000) { vrSettingsError = Localization.UiStrings.wn(); vrSettingsStopped = true; vrSettingsRevision++; nextUi = 0; }
            }
            catch (Exception error) { vrSettingsError = error.Message; vrSettingsStopped = true; vrSettingsRevision++; nextUi = 0; }
        }
        // Only one read runs at a time, and no read starts while an action is pending or polling
        // has stopped.
        if (vrSettingsRead != null || vrSettingsAction != null || vrSettingsStopped || FrameTime < vrSettingsNextPoll) return;
        SettingsLayout layout = SettingsLayout.Create(SettingsWidth, SettingsHeight, SettingsTheme.Metrics, true);
        // Sizes are clamped; a content width of 200 becomes 240, and a height below
        // FlatWristPageTop + 120 becomes 120.
        loader.width = Math.Clamp((int)layout.Content.Width, 240, 4096);
        loader.height = Math.Clamp((int)layout.Content.Height - FlatWristPageTop, 120, 4096);
        if (vrSettingsSnapshot == null) vrSettingsOpenedAt = FrameTime;
        loader.service = extensions;
        loader.extension = vrSettingsExtension;
        loader.contribution = vrSettingsPage;
        loader.language = ExtensionLanguage;
        loader.font = Project.InterfaceFontScale;
        loader.instance = vrSettingsInstance;
        loader.current = vrSettingsSnapshot;
        // A refresh is used when a snapshot exists; otherwise the page is opened.
        vrSettingsRead = loader.current != null ? Task.Run(() => loader.RefreshAsync()) : Task.Run(() => loader.OpenAsync());
        // Polling is slower (250) once content exists and faster (60) while waiting for it.
        vrSettingsNextPoll = FrameTime + (VrSettingsHasContent ? 250 : 60);
    }
    private void HandleSettingsAction(ManagementPageSnapshot requested, ExtensionFormState form, UiNode node, JsonElement value)
    {
        ManagementNodeInvoker invoker = new() { node = node };
        // The request is ignored if an action is pending or the snapshot's view, activation or
        // context revision differs from the requested one.
        if (extensions == null || !VrSettingsVisible || vrSettingsAction != null || vrSettingsSnapshot is not { View: { } view } snapshot || snapshot.Context.ViewId != requested.Context.ViewId || snapshot.Context.ActivationId != requested.Context.ActivationId || snapshot.Context.ContextRevision != requested.Context.ContextRevision) return;
        UiNode current = form.Nodes.FirstOrDefault(invoker.MatchesNode);
        JsonElement? expected = current?.Arguments;
        // Arguments match when both are present and deep-equal, or when both are absent.
        bool argumentsMatch = invoker.node.Arguments is { } given ? expected is { } known && JsonElement.DeepEquals(given, known) : !expected.HasValue;
        if (current == null || !current.Enabled || current.ActionId != invoker.node.ActionId || current.InstanceId != invoker.node.InstanceId || !argumentsMatch) { vrSettingsError = Localization.UiStrings.LC(); vrSettingsRevision++; nextUi = 0; return; }
        ActionState state = snapshot.Actions.Actions.FirstOrDefault(invoker.MatchesNodeState);
        // A disabled or busy action is ignored without an error.
        if (state == null || !state.Enabled || state.Busy) return;
        // The captured values are acknowledged only after the action succeeds, in
        // UpdateSettingsView.
        vrSettingsSubmitted = form.Capture(invoker.node);
        vrSettingsError = Localization.UiStrings.Bx();
        // The invocation carries a new Guid together with the snapshot's context, view revision
        // and action revision.
        invoker.action = new ManagementActionInvocation(Guid.NewGuid(), snapshot.Context.ActivationId, snapshot.Context.ViewId, snapshot.Context.ContextRevision, view.Revision, snapshot.Actions.Revision, invoker.node.ActionId, invoker.node.InstanceId, value);
        invoker.service = extensions;
        invoker.extension = snapshot.ExtensionId;
        vrSettingsAction = Task.Run(() => invoker.InvokeAsync());
        vrSettingsRevision++;
        nextUi = 0;
    }
}
