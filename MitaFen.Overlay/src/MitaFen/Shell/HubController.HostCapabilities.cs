/*
 * Keeps the hub's project, capture sources and extension host in step. ReconcileSources rebinds
 * and resizes windows when the capture source list changes, and configuration history is read,
 * selected and restored in two steps through polled background tasks. Extension capability
 * requests are dispatched to project, workspace, interface or layout edits, and each request
 * returns the serialized project. GetCapabilityResult and GetWorkspacePresentation publish
 * snapshots whose workspace hash lets later layout requests be checked for staleness. Most
 * mutators finish by zeroing nextUi, and sometimes nextCapture or nextAccessories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using App;
using App.Controls;
using App.Host;
using Launcher;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using Rect = System.Windows.Rect;
using UiStrings = global::Localization.UiStrings;

namespace MitaFen.Shell;

sealed partial class HubController
{
    /// <summary>
    /// Replaces this.Sources with a fresh list. Windows are rebound and resized against the new
    /// list, and pointer and hover state is dropped for active windows whose source left.
    /// </summary>
    private void ReconcileSources(List<CaptureSource> sources)
    {
        // Active windows whose currently bound source is not in the new list, found with
        // List.Contains.
        HashSet<Guid> changedWindows = Active.Windows
            .Where((window) => this.FindSourceForWindow(window) is { } current && !sources.Contains(current))
            .Select((window) => window.Id).ToHashSet();
        Guid pointerWindow;

        if (pointer.Window is Guid windowId)
        {
            pointerWindow = windowId;
            // The pointer is on a window whose source is going away, so the press is released. The
            // hand that held it is flagged in waitForRelease, and a negative hand means no hand.
            if (changedWindows.Contains(pointerWindow))
            {
                int hand = this.pointer.Hand;
                this.ReleasePress(true);
                if (hand >= 0) this.waitForRelease[hand] = true;
            }
        }

        if (changedWindows.Count > 0)
        {
            this.hoverPosition = null;
            this.desktopHoverHand = -1;
        }

        // Runs over every workspace, not only the active one, and still sees the old this.Sources
        // because the swap happens after this loop.
        foreach (HubWindow window in Project.Workspaces.SelectMany((workspace) => workspace.Windows))
        {
            CaptureSource current = this.Sources.FirstOrDefault((source) => source.StableId == window.SourceStableId);
            if (current is { IsWindow: true }) ApplySourceInfo(window, current);

            // A window is rematched only when its stable ID is missing from the new list and it is
            // either not handle-based (no window ID prefix) or its handle now validates as
            // missing. A handle-based ID that still validates keeps its binding.
            if (!sources.Any((source) => source.StableId == window.SourceStableId)
                && (!window.SourceStableId.StartsWith(UiStrings.WindowIdPrefix(), StringComparison.OrdinalIgnoreCase)
                    || WindowHelper.ValidateWindowHandle(window.SourceStableId) == UiStrings.Missing()))
            {
                CaptureSource match = MatchSource(window, sources);
                if (match is not null)
                {
                    window.SourceId = match.Id;
                    window.SourceStableId = match.StableId;
                    ApplySourceInfo(window, match);
                }
            }
        }

        // Invalidated before Sources is swapped, so nothing drawn from the old list is reused.
        this.sourceFrame.Invalidate();
        this.Sources = sources;
        foreach (Workspace workspace in Project.Workspaces)
        {
            bool isActive = ReferenceEquals(workspace, Active);
            // Captured before any resize so a stage-mode workspace can restore the pose it had.
            // previousPose is only read when the workspace is active.
            Matrix4x4 previousPose = isActive ? this.GetWorkspaceOffsetPose() : groupPose;
            // The first visible window's position before reflow serves as an anchor, used later to
            // cancel the shift that reflow causes.
            HubWindow anchor = workspace.Windows.FirstOrDefault((window) => window.Visible);
            double anchorX = anchor?.X ?? 0d, anchorY = anchor?.Y ?? 0d;
            bool resized = false;
            foreach (HubWindow window in workspace.Windows)
            {
                CaptureSource source = this.FindSourceWithFrame(window);
                if (source is null) continue;
                CaptureSource previous = this.FindSourceForWindow(window);
                if (previous is { IsWindow: true }) ApplySourceInfo(window, previous);
                window.SourceId = source.Id;
                window.SourceStableId = source.StableId;
                // Keeps the source's aspect ratio at the window's current width. For example,
                // width 1.2 with 1920x1080 bounds gives 1.2 * 1080 / 1920 = 0.675.
                double height = window.Width * source.Bounds.Height / source.Bounds.Width;
                // The 0.001 tolerance stops rounding noise from triggering a reflow on every
                // refresh.
                if (Math.Abs(window.Height - height) > 0.001)
                {
                    window.Height = height;
                    resized = true;
                }
            }

            // Only workspaces with a changed height are reflowed. Their stored placement offsets
            // and layout signature are dropped because they describe the old layout.
            if (!resized) continue;
            if (isActive) this.CancelLayoutDrag();
            workspace.Reflow();
            workspace.PlacementOffsets.Clear();
            workspace.PlacementLayoutSignature = UiStrings.Bx();
            if (isActive) this.ClearPlacementOffsets();
            if (isActive && workspace.StageMode)
            {
                this.SetNormalGroupPose(previousPose);
            }
            else if (isActive && anchor is not null)
            {
                // Moves the group by the anchor's displacement so it cancels out. Example: the
                // anchor X going from 0.5 to 0.3 translates by 0.2 / WorkspaceUnits. Y is negated
                // because workspace Y and pose Y run in opposite directions here.
                groupPose = MatrixMath.Translate(groupPose, (float)(anchorX - anchor.X) / WorkspaceUnits,
                    (float)(-(anchorY - anchor.Y)) / WorkspaceUnits, 0f);
            }

            // Reached only for resized workspaces, which forces both schedules to run again.
            nextUi = nextCapture = 0d;
        }
    }

    /// <summary>
    /// Starts an asynchronous history read and clears the selection and any pending restore, since
    /// both refer to the list being replaced.
    /// </summary>
    private void BeginConfigurationRead()
    {
        restoreBackupPending = false;
        configurationSelected = null;
        configurationScroll = 0d;
        configurationReadStarted = true;
        // The path is copied to a local, so the background read uses the value of config at the
        // time of the call.
        string path = config;
        configurationRead = Task.Run(() => ConfigurationHistory.Read(path).ToArray());
        // Bumping configurationRevision marks the panel content as changed.
        configurationRevision++;
        nextUi = 0d;
    }

    /// <summary>
    /// Polling step: it does nothing until the task finishes, then takes the result exactly once by
    /// nulling the field.
    /// </summary>
    private void CompleteConfigurationRead()
    {
        Task<ConfigurationRevision[]> read = configurationRead;
        if (read is null || !read.IsCompleted) return;
        configurationRead = null;
        try
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, so
            // the catch sees the real failure.
            configurationRevisions = read.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // A failed read leaves an empty list instead of the previous one, so no stale revision
            // stays selectable.
            configurationRevisions = Array.Empty<ConfigurationRevision>();
            log.Invoke(ex.ToString());
            this.ShowNotice(UiStrings.vt());
        }

        configurationRevision++;
        nextUi = 0d;
    }

    /// <summary>
    /// Ignored while a read is in flight or when the ID is not in the loaded list. Choosing a
    /// revision cancels any pending restore confirmation, so the confirmation has to be given again
    /// for the new choice.
    /// </summary>
    private void SelectConfigurationRevision(string id)
    {
        if (configurationRead is not null || !configurationRevisions.Any((revision) => revision.Id == id)) return;
        configurationSelected = id;
        restoreBackupPending = false;
        configurationRevision++;
        nextUi = 0d;
    }

    /// <summary>
    /// Builds the label from the creation time in local time using a UiStrings format. The
    /// workspace name is appended after a separator only when it is non-empty.
    /// </summary>
    private static string FormatRevisionLabel(ConfigurationRevision revision)
    {
        DateTimeOffset created = revision.CreatedAt.ToLocalTime();
        return created.ToString(UiStrings.dW()) +
               (revision.WorkspaceName.Length > 0 ? UiStrings.dw() + revision.WorkspaceName : UiStrings.Bx());
    }

    /// <summary>
    /// Called on each panel build, so the first build starts the read and later builds pick up its
    /// completion.
    /// </summary>
    private void BuildConfigurationPanel(StackPanel2 panel)
    {
        if (!configurationReadStarted) this.BeginConfigurationRead();
        this.CompleteConfigurationRead();
        ConfigurationRevision selectedRevision = configurationRevisions.FirstOrDefault(this.IsRevisionSelected);
        panel.AddChild(new CustomElement(this.GetConfigurationWidth, this.DrawConfigurationList));
        if (selectedRevision is not null)
            panel.AddChild(new TextBlock2(FormatRevisionLabel(selectedRevision), 13, true, false));
        // The reload action is offered only when no read is running. Restore also needs a selected
        // revision, and its label switches while a confirmation is pending.
        panel.AddChild(new ActionGrid(new ItemList<ActionItem>(new ActionItem[]
        {
            new ActionItem(UiStrings.dv(), this.BeginConfigurationRead, false, configurationRead is null, false, UiStrings.Bx()),
            new ActionItem(restoreBackupPending ? UiStrings.vU() : UiStrings.du(), this.RestoreSelectedConfiguration,
                restoreBackupPending, selectedRevision is not null && configurationRead is null, false, UiStrings.Bx())
        }), int.MaxValue, true));
        // While confirmation is pending, a notice and a button that clears the pending state are
        // shown.
        if (restoreBackupPending)
        {
            panel.AddChild(new TextBlock2(UiStrings.vu(), 13, false, true));
            panel.AddChild(new ActionGrid(new SingleItemList<ActionItem>(
                new ActionItem(UiStrings.dV(), this.ClearRestorePending, false, true, false, UiStrings.Bx())), int.MaxValue, true));
        }
    }

    /// <summary>
    /// Draws the same reset, backup and restore controls directly at fixed panel coordinates.
    /// Restore uses the same two-step confirmation as BuildConfigurationPanel.
    /// </summary>
    private void LayoutPanelControls(HudPainter painter)
    {
        painter.DrawLabel(UiStrings.vV(), 36d, 128d, HelpBodySize, null, 0d, false, true);
        painter.DrawLabel(UiStrings.vv(), 36d, 166d, 13, Palette.Muted, 0d, false, true);
        painter.DrawLabel(UiStrings.vW(), 36d, 222d, OpacityPaddingX, Palette.Muted, 0d, false, true);
        painter.DrawButton(resetDefaultsPending ? UiStrings.vX() : UiStrings.vw(), new Rect(36d, 494d, 200d, 32d),
            this.ResetDefaults, false, true, resetDefaultsPending, true, OpacityPaddingX, true, false, false, false, null);
        painter.DrawButton(UiStrings.dU(), new Rect(420d, 494d, 164d, 32d), this.StartBackupConfiguration, false, true,
            false, true, OpacityPaddingX, true, false, false, false, null);
        painter.DrawButton(restoreBackupPending ? UiStrings.vU() : UiStrings.du(), new Rect(600d, 494d, 164d, 32d),
            this.RestoreSelectedConfiguration, false, true, restoreBackupPending, true, OpacityPaddingX, true, false,
            false, false, null);
        if (restoreBackupPending)
        {
            painter.DrawLabel(UiStrings.vu(), 36d, 270d, 13, Palette.Muted, 540d, false, true);
            painter.DrawButton(UiStrings.dV(), new Rect(600d, 450d, 164d, 32d), this.ResetRestoreState, false, true,
                false, true, OpacityPaddingX, true, false, false, false, null);
        }
    }

    /// <summary>
    /// The old workspace, its placement state and any press are torn down before Project is
    /// replaced, so they never act on the new project.
    /// </summary>
    internal string LoadProject(HubProject project)
    {
        this.ResetWorkspace();
        this.DeactivateWorkspace();
        this.ReleasePress(true);
        Project = project;
        // FindIndex returns -1 when ActiveWorkspaceId matches no workspace, and Math.Max turns
        // that into the first workspace.
        spaceIndex = Math.Max(0, Project.Workspaces.FindIndex((a) => a.Id == Project.ActiveWorkspaceId));
        this.ResetWidgets();
        selected = Active.Windows.FirstOrDefault();
        // Undo and redo histories are cleared because their entries refer to the previous
        // project's windows.
        layoutUndo.Clear();
        layoutRedo.Clear();
        keepVisible.Clear();
        desktopInput.Enabled = Project.DesktopInputEnabled;
        desktopInput.TouchMode = Project.DesktopTouchMode;
        restoreBackupPending = false;
        sourcePicker = UiStrings.Bx();
        listPage = 0;
        if (connected) this.ApplySteamVrStartup();
        nextUi = nextCapture = 0d;
        return this.SerializeProject();
    }

    /// <summary>
    /// Each hand keeps its own wrist preferences. The current ones are saved under their hand and
    /// the other hand's are loaded, or defaults if none were saved.
    /// </summary>
    private void SetWristHand(bool rightHand)
    {
        if (Project.Wrist.RightHand == rightHand) return;
        this.FinishDrag();
        this.ReleasePress(true);
        // A JSON round trip makes a deep copy, so the stored per-hand object and Project.Wrist
        // never share an instance.
        WristPreferences current = JsonSerializer.Deserialize<WristPreferences>(JsonSerializer.Serialize(Project.Wrist));
        if (current.RightHand) Project.RightWrist = current;
        else Project.LeftWrist = current;
        // Example: switching to the right hand saves the current left settings to LeftWrist, then
        // copies RightWrist, or a new WristPreferences when it is null, into Wrist.
        WristPreferences next = (rightHand ? Project.RightWrist : Project.LeftWrist) ?? new WristPreferences();
        Project.Wrist = JsonSerializer.Deserialize<WristPreferences>(JsonSerializer.Serialize(next));
        Project.Wrist.RightHand = rightHand;
        wristVisibility.Reset();
        wristFade.Reset();
        nextUi = 0d;
    }

    /// <summary>
    /// Needs a valid head pose. Without one it only shows a notice.
    /// </summary>
    public void RepositionWindows()
    {
        if (input is null || !input.HeadValid)
        {
            this.ShowNotice(UiStrings.vx());
            return;
        }

        this.FinishDrag();
        this.ReleasePress(true);
        // Read before deactivation. ToggleKeyboard is called afterwards only when the keyboard had
        // been open.
        bool keyboardWasOpen = keyboardOpen;
        this.DeactivateWorkspace();
        bool adaptivePosition = SharedOptions.AdaptivePosition;
        // AdaptivePosition is forced on and placement memory is suppressed only for this
        // reactivation. The finally block restores both even if ActivateWorkspace throws.
        try
        {
            SharedOptions.AdaptivePosition = true;
            suppressPlacementMemory = true;
            this.ActivateWorkspace();
        }
        finally
        {
            SharedOptions.AdaptivePosition = adaptivePosition;
            suppressPlacementMemory = false;
        }

        settingsOpen = false;
        this.HideAllPanels();
        if (keyboardWasOpen) this.ToggleKeyboard();
        nextUi = 0d;
    }

    private void SwitchToNextWorkspace()
    {
        // With fewer than two workspaces there is nothing to switch to. Otherwise the index wraps,
        // so index 2 of 3 goes to 0.
        if (Project.Workspaces.Count < 2) return;
        this.SelectWorkspace(Project.Workspaces[(spaceIndex + 1) % Project.Workspaces.Count].Id);
        noticeUntil = 0d;
        nextUi = nextAccessories = 0d;
    }

    private void StartBackupConfiguration()
    {
        // The previous backup task is passed in together with a fresh serialization, and the
        // returned task replaces it.
        configurationBackupTask = this.BackupConfigurationAsync(this.SerializeProject(), configurationBackupTask);
    }

    /// <summary>
    /// A restore in progress blocks a new one. The first valid call only arms confirmation, and a
    /// second call with the confirmation still pending starts the restore.
    /// </summary>
    private void RestoreSelectedConfiguration()
    {
        Task restoreTask = configurationRestoreTask;
        if (restoreTask is not null && !restoreTask.IsCompleted) return;
        string revisionId = configurationSelected;
        if (revisionId is null || !configurationRevisions.Any((revision) => revision.Id == revisionId)) return;
        if (!restoreBackupPending)
        {
            restoreBackupPending = true;
            nextUi = 0d;
            return;
        }

        noticeUntil = 0d;
        configurationRestoreTask = this.RestoreConfigurationAsync(revisionId);
    }

    internal HubProject DeserializeProject()
    {
        // A JSON round trip through SerializeProject, so the result is a separate copy of the
        // project.
        return JsonSerializer.Deserialize<HubProject>(this.SerializeProject());
    }

    /// <summary>
    /// Applies the extension edit to the project against the current extension snapshot. It marks
    /// the widget menu for rebuild and returns the new serialized project.
    /// </summary>
    internal string ApplyWidgetCommand(ContributionChange change)
    {
        HubProjectHelpers.ApplyExtensionEdit(Project, extensions.Snapshot, change);
        widgetMenuDirty = true;
        nextUi = nextAccessories = 0d;
        return this.SerializeProject();
    }

    /// <summary>
    /// Dispatches on request.Capability. An unknown capability throws, and every handled one ends
    /// by zeroing nextUi and nextAccessories and returning the serialized project.
    /// </summary>
    internal string HandleCapabilityRequest(CapabilityRequest request)
    {
        // When uacDesktop reports Blocked, every capability is refused. A null uacDesktop counts
        // as not blocked.
        if (uacDesktop?.Blocked ?? false)
            throw new ExtensionHostRequestException(UiStrings.vY(), UiStrings.vY());
        JsonElement data = request.Parameters;
        if (request.Capability == UiStrings.li())
        {
            HubProjectHelpers.ApplyProjectSetting(Project, data);
            if (data.GetProperty(UiStrings.js()).GetString() == UiStrings.jt())
                this.SetKeyboardLayout(Project.KeyboardLayout);
            // Reapplied after each project setting because ReducedMotion falls back to
            // Project.ReduceMotion.
            interfaceMotion.Reduced = ReducedMotion;
        }
        else if (request.Capability == UiStrings.lJ())
        {
            // The helper applies the change first. The branches below then perform the operations
            // that need controller state.
            HubProjectHelpers.ApplyWorkspaceChange(Project, data);
            string operation = data.GetProperty(UiStrings.jY()).GetString();
            if (operation == UiStrings.jy())
            {
                Project.Workspaces.Add(new Workspace
                {
                    Name = WorkspacePresets.Name(data.GetProperty(UiStrings.pA()).GetString()),
                    StageMode = this.ResolveProviderSlot(UiStrings.vy(), false)
                });
            }
            else if (operation == UiStrings.jZ())
            {
                this.SelectWorkspace(data.GetProperty(UiStrings.vZ()).GetGuid());
            }
            else
            {
                // Single throws when no workspace or more than one has the requested ID, which
                // turns a bad ID into an exception.
                Workspace workspace = Project.Workspaces.Single((candidate) =>
                    candidate.Id == data.GetProperty(UiStrings.vZ()).GetGuid());
                this.ApplyWorkspaceCommand(new WorkspaceCommand(operation, workspace.Id,
                    data.GetProperty(UiStrings.KC()).GetString(),
                    data.TryGetProperty(UiStrings.pA(), out JsonElement name) ? name.GetString() : UiStrings.Bx()));
            }
        }
        else if (request.Capability == UiStrings.lK())
        {
            string action = data.GetProperty(UiStrings.jY()).GetString();
            if (action == UiStrings.vz())
            {
                this.ToggleKeyboard();
            }
            else if (action == UiStrings.WA())
            {
                settingsOpen = true;
            }
            else if (action == UiStrings.Wa())
            {
                this.ResetWorkspace();
                settingsOpen = false;
            }
            else
            {
                // An unknown interface action throws and leaves the refresh fields untouched.
                throw new InvalidOperationException(UiStrings.WB());
            }
        }
        else if (request.Capability == UiStrings.lj() || request.Capability == UiStrings.lI())
        {
            this.ApplyLayoutCapability(request);
        }
        else
        {
            throw new InvalidOperationException(UiStrings.Wb());
        }

        nextUi = nextAccessories = 0d;
        return this.SerializeProject();
    }

    /// <summary>
    /// Rejects a request unless it names the active workspace and carries that workspace's current
    /// hash, as published by GetCapabilityResult. This way, edits built from an older snapshot fail
    /// instead of applying to a changed layout.
    /// </summary>
    private void ApplyLayoutCapability(CapabilityRequest request)
    {
        JsonElement data = request.Parameters;
        if (data.GetProperty(UiStrings.vZ()).GetGuid() != Active.Id
            || data.GetProperty(UiStrings.WC()).GetString() != HubProjectHelpers.ComputeWorkspaceHash(Active))
            throw new InvalidOperationException(UiStrings.Wc());
        // Layout edits are refused while a layout drag, a drag hand or a pointer press is active.
        if (layoutDragged is not null || dragHand >= 0 || pointer.Hand >= 0)
            throw new InvalidOperationException(UiStrings.WD());
        string operation = data.GetProperty(UiStrings.jY()).GetString();
        if (request.Capability == UiStrings.lj())
        {
            if (operation != UiStrings.NQ()) throw new InvalidOperationException(UiStrings.Ka());
            Guid windowId = data.GetProperty(UiStrings.Wd()).GetGuid();
            LayoutEditTransaction transaction = new LayoutEditTransaction(Active, windowId);
            // The target is optional: a missing property or a JSON null means no target.
            Guid? targetId = !data.TryGetProperty(UiStrings.WE(), out JsonElement target) || target.ValueKind == JsonValueKind.Null
                ? null
                : target.GetGuid();
            // The side parses case-insensitively and the gap defaults to 0. Any parse failure, a
            // failed TryPrepare or a null result throws before the workspace is touched.
            if (!Enum.TryParse(data.GetProperty(UiStrings.We()).GetString(), true, out DockSide side)
                || !transaction.TryPrepare(Active, data.GetProperty(UiStrings.sl()).GetDouble(),
                    data.GetProperty(UiStrings.sM()).GetDouble(), targetId, side,
                    data.TryGetProperty(UiStrings.WF(), out JsonElement gap) ? gap.GetDouble() : 0d,
                    out LayoutEditResult result)
                || result is null)
                throw new InvalidOperationException(UiStrings.Wf());
            this.ResetWorkspace();
            this.ApplyLayoutEdit(result, windowId);
            return;
        }

        if (operation == UiStrings.AddSourceCommand())
        {
            CaptureSource source = Sources.SingleOrDefault((candidate) =>
                                       candidate.Id == data.GetProperty(UiStrings.Wd()).GetString())
                                   ?? throw new InvalidOperationException(UiStrings.WG());
            // Adding a source is refused once the active workspace holds 32 windows.
            if (Active.Windows.Count >= 32) throw new InvalidOperationException(UiStrings.Wg());
            this.ResetWorkspace();
            this.AddWindowFromSource(source);
            return;
        }

        // The remaining operations need an existing window in the active workspace. A locked
        // window accepts none of them.
        HubWindow window = Active.Windows.SingleOrDefault((candidate) =>
                               candidate.Id == data.GetProperty(UiStrings.Wd()).GetGuid())
                           ?? throw new InvalidOperationException(UiStrings.Kb());
        if (window.Locked) throw new InvalidOperationException(UiStrings.WH());
        if (operation == UiStrings.RemoveWindowCommand())
        {
            this.SelectWindowAndReset(window);
            return;
        }

        if (operation == UiStrings.HideWindowCommand())
        {
            this.ResetWorkspace();
            bool visible = data.GetProperty(UiStrings.Wh()).GetBoolean();
            // Visibility is changed through RunWithPivot rather than by a bare assignment.
            this.RunWithPivot(() => window.Visible = visible, null);
            return;
        }

        throw new InvalidOperationException(UiStrings.Ka());
    }

    /// <summary>
    /// The snapshot lists sources with their sizes, the active windows' capture states, and the
    /// active workspace ID and hash. A caller needs that ID and hash to pass
    /// ApplyLayoutCapability's staleness check.
    /// </summary>
    internal CapabilityResult GetCapabilityResult()
    {
        return new CapabilityResult(true, ExtensionJson.Value(
            new CaptureSnapshot<IEnumerable<WindowSourceRecord<string, string, bool, int, int>>, IEnumerable<CaptureEntry<Guid, bool>>, Guid, string>(
                Sources.Select((source) => new WindowSourceRecord<string, string, bool, int, int>(source.Id, source.Name,
                    source.IsWindow, source.Bounds.Width, source.Bounds.Height)),
                Active.Windows.Select(this.CreateWindowCaptureState),
                Active.Id,
                HubProjectHelpers.ComputeWorkspaceHash(Active))), null);
    }

    /// <summary>
    /// Refreshes from the live extension snapshot first, so widget and content state is current.
    /// Targets are listed in a fixed order: the root target, workspaces, the five panels, widget
    /// views, then active windows.
    /// </summary>
    internal JsonElement GetHostTargets(string extensionId = null)
    {
        if (extensions is not null) this.ApplyExtensionSnapshot(extensions.Snapshot);
        List<HostTargetDescriptor> targets = new List<HostTargetDescriptor>
        {
            new HostTargetDescriptor(new HostTarget(UiStrings.se(), UiStrings.se(), null), null, null, null, null)
        };
        targets.AddRange(Project.Workspaces.Select((workspace) =>
            new HostTargetDescriptor(new HostTarget(UiStrings.vZ(), workspace.Id.ToString(), workspace.Id), workspace.Name, null, null, null)));
        foreach (string panel in new[] { UiStrings.KeyboardWindow(), UiStrings.SettingsWindow(), UiStrings.WidgetMenu(), UiStrings.SourceWindow(), UiStrings.Help() })
        {
            targets.Add(new HostTargetDescriptor(new HostTarget(UiStrings.LayoutDrag(), panel, Active.Id), null,
                this.IsWindowOpen(panel), null, null));
        }

        foreach (KeyValuePair<string, WidgetView> pair in widgetViews)
        {
            WidgetDefinition definition = pair.Value.Definition;
            ExtensionInstance instance = extensionSnapshot.Management.Instances.FirstOrDefault((candidate) =>
                candidate.Id == definition.ExtensionInstanceId);
            // With an extensionId given, widgets of the UiStrings.jQ() kind belonging to another
            // extension are skipped. A widget with no matching instance is skipped too, because
            // its null ExtensionId differs.
            if (definition.Kind == UiStrings.jQ() && extensionId is not null && instance?.ExtensionId != extensionId)
                continue;
            targets.Add(new HostTargetDescriptor(new HostTarget(UiStrings.sk(), pair.Key, Active.Id), definition.Name,
                pair.Value.Open, instance?.Id, definition.ExtensionViewId));
        }

        targets.AddRange(Active.Windows.Select(this.CreateHostTarget));
        return ExtensionJson.Value(targets);
    }

    /// <summary>
    /// The snapshot is stored before syncing, since both sync steps read extensionSnapshot.
    /// </summary>
    internal void ApplyExtensionSnapshot(ExtensionSnapshot snapshot)
    {
        extensionSnapshot = snapshot;
        this.SyncWidgetState();
        this.SyncContentWindows();
    }

    internal HostWorkspacePresentation GetWorkspacePresentation()
    {
        string mode = HandWorkspaceCompact
            ? UiStrings.Hz()
            : gesture.Phase == WorkspacePhase.Visible ? UiStrings.Wj() : UiStrings.WJ();
        HostContentPresentation[] contents = Active.Windows.Select(this.CreateContentPresentation).ToArray();
        string state = HubProjectHelpers.ComputeWorkspaceStateHash(Active);
        Guid? stageWindowId = Active.StageMode ? this.GetStageWindow()?.Id : null;
        HostWorkspacePresentation presentation = new HostWorkspacePresentation(mode, state, stageWindowId,
            Active.StageHeight, Project.DesktopTouchMode ? UiStrings.nI() : UiStrings.nh(), contents);
        // Returns the previous instance when nothing changed, so callers can detect "unchanged" by
        // reference. The record comparison swaps in the new Contents because array members compare
        // by reference, and SequenceEqual then compares the elements.
        HostWorkspacePresentation previous = extensionPresentation;
        if (previous is not null && previous with { Contents = contents } == presentation
                                 && previous.Contents.AsSpan().SequenceEqual(contents))
            return previous;
        return extensionPresentation = presentation;
    }

    private HostViewPresentation CreateViewPresentation(string key)
    {
        return new HostViewPresentation(this.ResolvePanelDock(key), UiStrings.WK(), true);
    }

    /// <summary>
    /// A visible target wins. Otherwise the key follows the parent links until it reaches a key
    /// with no dock entry, which is the result.
    /// </summary>
    private string ResolvePanelDock(string key)
    {
        string target = this.ResolveVisibleTarget(key);
        if (target.Length > 0) return target;
        // The walk is bounded by the link count plus one, so a cycle in the links cannot loop
        // forever.
        for (int depth = 0; depth <= panelDocks.Links.Count; depth++)
        {
            // Keys with the UiStrings.Wk() prefix are treated as the frame window before the
            // lookup.
            if (key.StartsWith(UiStrings.Wk(), StringComparison.Ordinal)) key = UiStrings.FrameWindow();
            if (!panelDocks.Links.TryGetValue(key, out PanelDock dock)) return key;
            key = dock.Parent;
        }

        return key;
    }

    /// <summary>
    /// A value supplied by an extension provider for the slot overrides the fallback.
    /// </summary>
    private T ResolveProviderSlot<T>(string slot, T fallback)
    {
        return HostProviderSlots.Resolve(extensionSnapshot.Providers, slot, fallback);
    }

    private bool ReducedMotion
    {
        // Falls back to the project's own ReduceMotion setting when no provider supplies the slot.
        get { return this.ResolveProviderSlot(UiStrings.jU(), Project.ReduceMotion); }
    }
}
