/*
 * Decides whether a host command may run against a panel, widget, workspace or service-restart
 * target, and then runs it. GetActionState checks the action and target (through ValidateTarget),
 * tracking, busy and locking, and reports the reason a command is blocked along with whether its
 * effect already holds. ExecuteCommand checks the request shape, runs GetActionState, compares the
 * caller's expected revision, and dispatches on the action id, mapping each outcome and listed
 * parse errors to a CapabilityResult. HostCommandRevision hashes the observable state and goes out
 * with every success, so a caller can send it back as ExpectedRevision and be refused with
 * StaleRevision if anything changed in between.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using App;
using App.Controls;
using Launcher;
using MitaFen.Core;
using MitaFen.Extensions;
using MitaFen.ExtensionContracts;
using static System.MemoryExtensions;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// Any change to the project snapshot, language selection, the keyboard, settings or
    /// widget-menu open flags, the gesture phase or the extension providers yields a different
    /// hash, so a revision obtained earlier stops matching.
    /// </summary>
    internal string HostCommandRevision =>
        HostCatalog.ComputeHash(new { Snapshot = DeserializeProject(), LocalizationManager.Selection, keyboardOpen, settingsOpen, widgetMenuOpen, Phase = gesture.Phase.ToString(), extensionSnapshot.Providers });

    internal HostActionState GetActionState(string actionId, HostTarget target,
        string? extension = null, bool extensionBusy = false)
    {
        var action = HostCatalog.FindAction(actionId);
        // A switch to another existing workspace is accepted here because ValidateTarget would
        // reject any workspace id other than Active.Id with WorkspaceMismatch.
        var targetKnown = actionId == Commands.SwitchWorkspace && target.Kind == Kinds.Workspace &&
            target.Id == Kinds.Workspace && target.WorkspaceId is { } workspaceId &&
            Project.Workspaces.Any(candidate => candidate.Id == workspaceId);
        // Failures are tried in order: unknown action, target kind the action does not allow, then
        // the target-specific checks. The first failure wins, and the returned state has all four
        // flags false.
        var reason = action is null ? HostActionErrors.UnknownAction
            : !action.TargetKinds.Contains(target.Kind) ? HostActionErrors.TargetMismatch
            : targetKnown ? null
            : ValidateTarget(target, extension);
        if (reason is not null)
            return new(actionId, target, false, false, false, false, reason);
        var busy = IsHostInteractionBusy(extensionBusy) || StageMoving;
        // A blocked secure desktop takes precedence over Busy, but the busy flag is still reported
        // in the returned state either way.
        if (uacDesktop?.Blocked == true) reason = HostActionErrors.SystemVisible;
        else if (busy) reason = HostActionErrors.Busy;

        // Actions that would open or place something not yet shown: the keyboard, settings, the
        // workspace while not visible, or a closed special panel. They need valid head tracking,
        // and a null input counts as unavailable.
        var parameterized = actionId == Commands.ShowKeyboard && !keyboardOpen ||
            actionId == Commands.ShowSettings && !settingsOpen ||
            actionId is Commands.OpenWorkspace or Commands.EnableStageOverlay or Commands.ReturnSource &&
                gesture.Phase != WorkspacePhase.Visible ||
            actionId is Commands.ShowPanel or Commands.FocusPanel &&
                target.Id is Panels.Keyboard or Panels.Settings or Panels.WidgetMenu or Panels.SourcePicker or Panels.Help &&
                !IsWindowOpen(target.Id);
        if (reason == null && parameterized && input?.HeadValid != true)
            reason = TrackingErrors.Unavailable;
        // The stage overlay actions need a hand panel registered under the workspace key.
        if (reason == null && actionId is Commands.EnableStageOverlay or Commands.DisableStageOverlay &&
            FindHandPanel(Kinds.Workspace) is null)
        {
            reason = HostActionErrors.Unsupported;
        }
        if (target.Kind is Kinds.Panel or Kinds.Widget)
        {
            var panel = ResolvePanel(target.Id);
            // Only ids carrying the content-window prefix resolve to a window of the active
            // workspace; other panels and widgets leave stateWindow null.
            var stateWindow = WindowTarget.TryId(target.Id, ContentWindow.Prefix, out var contentId)
                ? Active.Windows.FirstOrDefault(candidate => candidate.Id == contentId) : null;
            if (reason == null && actionId.StartsWith(Commands.SourcePrefix, StringComparison.Ordinal))
            {
                // Source actions need a content window that is unlocked. Extracting also needs it
                // visible and not already in ContentWindows, while returning needs it there.
                if (stateWindow is null)
                    reason = HostActionErrors.TargetMismatch;
                else if (stateWindow.Locked)
                    reason = WindowErrors.Locked;
                else if (actionId == Commands.ExtractSource && !stateWindow.Visible)
                    reason = HostActionErrors.Unavailable;
                else if (actionId == Commands.ExtractSource && Active.ContentWindows.ContainsKey(stateWindow.Id) ||
                    actionId == Commands.ReturnSource && !Active.ContentWindows.ContainsKey(stateWindow.Id))
                {
                    reason = HostActionErrors.Unsupported;
                }
            }
            else if (reason == null && panel == null)
                reason = HostActionErrors.Unsupported;
            else if (reason == null && panel != null && !IsPanelAvailable(target.Id, panel))
                reason = HostActionErrors.Unavailable;
            // Opacity cannot be set on a panel that has a dock parent.
            if (reason == null && actionId == Commands.SetPanelOpacity && GetDockParent(target.Id) != null)
                reason = HostActionErrors.Docked;
            if (reason == null && actionId == Commands.DetachPanelFromHand && FindHandPanel(target.Id) is null)
                reason = HostActionErrors.Unsupported;
            if (reason == null && actionId == Commands.DetachPanelFromHand &&
                input?.HeadValid != true)
            {
                reason = TrackingErrors.Unavailable;
            }
        }
        // Reports whether the action's effect already holds: for example ShowKeyboard while the
        // keyboard is open, or SwitchWorkspace to the active workspace. A ClosePanel on an
        // unresolved ordinary panel counts as not closed.
        bool actionOpen = actionId switch
        {
            Commands.ShowKeyboard => keyboardOpen,
            Commands.HideKeyboard => !keyboardOpen,
            Commands.ShowSettings => settingsOpen,
            Commands.HideSettings => !settingsOpen,
            Commands.OpenWorkspace or Commands.EnableStageOverlay =>
                gesture.Phase == WorkspacePhase.Visible,
            Commands.CloseWorkspace or Commands.DisableStageOverlay =>
                gesture.Phase == WorkspacePhase.Hidden,
            Commands.SwitchWorkspace => target.WorkspaceId == Active.Id,
            Commands.ShowPanel or Commands.FocusPanel => IsSpecialTarget(target.Id)
                ? IsWindowOpen(target.Id)
                : ResolvePanel(target.Id)?.Open ?? false,
            Commands.ClosePanel => IsSpecialTarget(target.Id)
                ? !IsWindowOpen(target.Id)
                : ResolvePanel(target.Id) is { } closingPanel && !closingPanel.Open,
            _ => false
        };
        // The action is enabled only when no reason was found; busy is passed through separately.
        return new(actionId, target, true, reason == null, actionOpen, busy, reason);
    }

    string? ValidateTarget(HostTarget target, string? extension = null)
    {
        // Any workspace id other than the active one fails first, before the kind-specific rules.
        if (target.WorkspaceId is { } workspaceId && workspaceId != Active.Id)
            return HostActionErrors.WorkspaceMismatch;
        // A service-restart target must use its kind as its id and carry no workspace id.
        if (target.Kind == Kinds.ServiceRestart)
            return target.Id == Kinds.ServiceRestart && target.WorkspaceId is null ? null : HostActionErrors.TargetMismatch;
        if (target.Kind == Kinds.Workspace)
            return target.Id == Kinds.Workspace && target.WorkspaceId is not null ? null : HostActionErrors.TargetMismatch;
        // Panels and widgets must name the active workspace explicitly; a null workspace id fails
        // here.
        if (target.Kind is not (Kinds.Panel or Kinds.Widget) || target.WorkspaceId != Active.Id)
            return HostActionErrors.TargetMismatch;
        var id = target.Id;
        if (target.Kind == Kinds.Widget)
        {
            if (!WindowTarget.TryId(id, WidgetKinds.Prefix, out _) ||
                !widgetViews.TryGetValue(id, out var widget))
            {
                return TargetErrors.NotFound;
            }
            // An extension caller may only target an extension widget whose instance belongs to
            // that extension. Widgets of other kinds are not restricted by this check.
            if (extension != null && widget.Definition.Kind == WidgetKinds.Extension &&
                !extensionSnapshot.Management.Instances.Any(instance =>
                    instance.ExtensionId == extension && instance.Id == widget.Definition.ExtensionInstanceId))
            {
                return HostActionErrors.Unauthorized;
            }

            return IsWidgetAvailable(widget.Definition) ? null : HostActionErrors.Unavailable;
        }

        // The five built-in panel ids need no lookup; any other panel id must be a content window
        // in the active workspace.
        if (id is Panels.Settings or Panels.Keyboard or Panels.WidgetMenu or Panels.SourcePicker ||
            id is Panels.Help)
        {
            return null;
        }

        if (!WindowTarget.TryId(id, ContentWindow.Prefix, out var windowId) ||
            !Active.Windows.Any(window => window.Id == windowId))
        {
            return TargetErrors.NotFound;
        }

        return null;
    }

    internal CapabilityResult ExecuteCommand(HostCommandRequest request, string? extension = null)
    {
        try
        {
            // Only these four target kinds pass request validation; a failure is expected to throw
            // and land in the catch below.
            HostCatalog.Validation.Validate(request, kind => kind is Kinds.Panel or Kinds.Widget or
                Kinds.Workspace or Kinds.ServiceRestart);
            if (request.ActionId == Commands.SwitchWorkspace)
            {
                // Workspace switching skips GetActionState. It checks the target, the secure
                // desktop, HostInteractionBusy and the revision itself, in that order.
                if (request.Target.Kind != Kinds.Workspace || request.Target.Id != Kinds.Workspace ||
                    request.Target.WorkspaceId is not { } workspaceId ||
                    !Project.Workspaces.Any(candidate => candidate.Id == workspaceId))
                {
                    return FailureResult(TargetErrors.NotFound);
                }
                if (uacDesktop?.Blocked == true) return FailureResult(HostActionErrors.SystemVisible);
                if (HostInteractionBusy) return FailureResult(HostActionErrors.Busy);
                if (request.ExpectedRevision is { } closeExpected && closeExpected != HostCommandRevision)
                    return FailureResult(HostActionErrors.StaleRevision);
                SelectWorkspace(workspaceId);
                return SuccessResult(request.Target);
            }
            // Extension busy state is passed as false here; the revision is compared only after
            // the action is enabled, so a disabled action reports its own reason rather than
            // StaleRevision.
            var state = GetActionState(request.ActionId, request.Target, extension, false);
            if (!state.Enabled) return FailureResult(state.Reason ?? HostActionErrors.Unavailable);
            if (request.ExpectedRevision is { } expected && expected != HostCommandRevision)
                return FailureResult(HostActionErrors.StaleRevision);

            var arguments = request.Arguments;
            var id = request.Target.Id;
            var outcome = string.Empty;
            var accepted = true;

            // A flag that is absent reads as null, while a present non-boolean value throws from
            // GetBoolean and becomes InvalidRequest in the catch.
            void ReadFlag(string key, out bool? value) =>
                value = arguments.TryGetProperty(key, out var flag) ? flag.GetBoolean() : null;

            switch (request.ActionId)
            {
                case Commands.ShowKeyboard:
                    if (!keyboardOpen) ShowKeyboard(false);
                    // When the keyboard is aimed at another panel, it is placed at that panel
                    // after being shown.
                    if (keyboardOpen && request.Target.Kind == Kinds.Panel && id != Panels.Keyboard)
                        PlaceKeyboardAt(id);
                    accepted = keyboardOpen;
                    break;
                case Commands.HideKeyboard:
                    if (!keyboardOpen) break;
                    HideKeyboard();
                    break;
                case Commands.ShowSettings:
                    // The category name maps to its index in HostSettingsCategories, giving -1 for
                    // an unknown name. The child index is truncated from a JSON number, so 2.9
                    // becomes 2.
                    int? category = arguments.TryGetProperty(Keys.Category, out var categoryValue)
                        ? Array.IndexOf(HostSettingsCategories, categoryValue.GetString()) : null;
                    int? childPage = arguments.TryGetProperty(Keys.ChildIndex, out var childValue)
                        ? (int)childValue.GetDouble() : null;
                    // Rejects a child page without a category, an unknown category, and a page at
                    // or beyond the category's page count. With three pages in the chosen
                    // category, child 3 fails and child 2 passes.
                    if (childPage.HasValue && !category.HasValue ||
                        category < 0 ||
                        category.HasValue && childPage.HasValue &&
                        childPage.Value >= SettingsPages[category.Value].Length)
                    {
                        return FailureResult(HostActionErrors.Invalid);
                    }
                    if (!settingsOpen) HideAllPanels();
                    // The category is applied before the page because the page index counts within
                    // that category.
                    if (category is { } selectedCategory)
                    {
                        ApplySettingsPage(selectedCategory);
                        if (childPage is { } selectedPage) SelectSettingsPage(selectedPage);
                    }
                    accepted = settingsOpen;
                    break;
                case Commands.HideSettings:
                    // Toggling only while open keeps HideSettings from reopening the window.
                    if (!settingsOpen) break;
                    ToggleWindow(Panels.Settings);
                    break;
                case Commands.OpenWorkspace:
                    // If the workspace is already visible, only idle is reset. Success is judged
                    // by the phase after the call.
                    if (gesture.Phase != WorkspacePhase.Visible) ActivateWorkspace();
                    else idle.Reset();
                    accepted = gesture.Phase == WorkspacePhase.Visible;
                    break;
                case Commands.CloseWorkspace:
                    // Deactivation runs unconditionally and leaves accepted true.
                    DeactivateWorkspace();
                    break;
                case Commands.EnableStageOverlay:
                    if (gesture.Phase != WorkspacePhase.Visible) ActivateWorkspace();
                    else idle.Reset();
                    accepted = gesture.Phase == WorkspacePhase.Visible;
                    break;
                case Commands.DisableStageOverlay:
                    DeactivateWorkspace();
                    break;
                case Commands.ShowPanel:
                    accepted = IsCommandOpen(id, out outcome);
                    break;
                case Commands.ClosePanel:
                    accepted = TrySetPanelOpen(id, false, out outcome);
                    break;
                case Commands.FocusPanel:
                    accepted = IsCommandOpen(id, out outcome);
                    // Focus is moved only after the panel was actually opened.
                    if (!accepted) break;
                    SetFloatingForeground(id);
                    break;
                case Commands.ResizePanel:
                {
                    // An empty argument object is refused before parsing. Width and height are
                    // truncated to integers, for example 640.7 to 640, and any omitted value
                    // passes as null.
                    if (!arguments.EnumerateObject().Any()) return FailureResult(HostActionErrors.MissingArguments);
                    int? width = arguments.TryGetProperty(Keys.Width, out var widthValue)
                        ? (int)widthValue.GetDouble() : null;
                    int? height = arguments.TryGetProperty(Keys.Height, out var heightValue)
                        ? (int)heightValue.GetDouble() : null;
                    double? scale = arguments.TryGetProperty(Keys.Scale, out var scaleValue)
                        ? scaleValue.GetDouble() : null;
                    accepted = TryResizePanel(id, width, height, scale, false, out outcome);
                    break;
                }
                case Commands.ResetPanelSize:
                    // All sizes are null and the reset flag is set.
                    accepted = TryResizePanel(id, null, null, null, true, out outcome);
                    break;
                case Commands.SetPanelOpacity:
                    accepted = TrySetPanelOpacity(id, arguments.GetProperty(Keys.Opacity).GetDouble(), out outcome);
                    break;
                case Commands.AttachPanelToHand:
                    // Only the exact Left value selects hand 0; any other string selects hand 1.
                    // Detaching passes null instead of a hand.
                    accepted = TrySetPanelScale(id,
                        arguments.GetProperty(Keys.Hand).GetString() == Hands.Left ? 0 : 1, out outcome);
                    break;
                case Commands.DetachPanelFromHand:
                    accepted = TrySetPanelScale(id, null, out outcome);
                    break;
                case Commands.SetPanelPinning:
                {
                    if (!arguments.EnumerateObject().Any())
                        return FailureResult(HostActionErrors.MissingArguments);
                    // Each pinning flag is optional and arrives as null when absent, but at least
                    // one argument must be present.
                    ReadFlag(Keys.Pinned, out var pinned);
                    ReadFlag(Keys.AutoHide, out var autoHide);
                    ReadFlag(Keys.RevealInView, out var revealInView);
                    ReadFlag(Keys.FixedInWorld, out var fixedInWorld);
                    accepted = TrySetPanelPinning(id, pinned, autoHide, revealInView, out outcome, fixedInWorld);
                    break;
                }
                case Commands.AddSource:
                {
                    // More than one source with the same id makes SingleOrDefault throw, which the
                    // catch reports as InvalidRequest.
                    var source = Sources.SingleOrDefault(candidate =>
                        candidate.Id == arguments.GetProperty(Keys.SourceId).GetString());
                    if (source is null) return FailureResult(SourceErrors.Unavailable);
                    // The active workspace holds at most 32 windows; adding one more fails with
                    // Capacity.
                    if (Active.Windows.Count >= 32)
                        return FailureResult(WindowErrors.Capacity);
                    AddWindowFromSource(source);
                    break;
                }
                case Commands.CloseSource:
                {
                    WindowTarget.TryId(id, ContentWindow.Prefix, out var removeId);
                    SelectWindowAndReset(Active.Windows.Single(candidate => candidate.Id == removeId));
                    break;
                }
                case Commands.ExtractSource:
                {
                    WindowTarget.TryId(id, ContentWindow.Prefix, out var extractId);
                    var window = Active.Windows.Single(candidate => candidate.Id == extractId);
                    var displayRect = GetWindowDisplayRect(window);
                    // The extracted window starts at its current pose pushed 0.08 along z. Its
                    // width is the display width in workspace units, clamped to 0.08..4; with 1000
                    // units per workspace unit, a 20-wide rect gives 0.02, which is raised to
                    // 0.08.
                    var placement = new ContentWindowPlacement
                    {
                        Pose = ToPlacementPose(MatrixMath.Translate(GetWindowPose(window, displayRect), 0f, 0f, 0.08f)),
                        Width = Math.Clamp(displayRect.Width / WorkspaceUnits, 0.08, 4d)
                    };
                    // The transaction produces a new workspace that is applied only when
                    // extraction succeeds.
                    if (!new ContentWindowTransaction(Active, window.Id).TryExtract(Active, placement, out var workspace))
                        return FailureResult(WindowErrors.TransferFailed);
                    ApplyWorkspace(workspace);
                    break;
                }
                case Commands.ReturnSource:
                {
                    WindowTarget.TryId(id, ContentWindow.Prefix, out var returnId);
                    accepted = TryReturnContentWindow(returnId);
                    // Setting the outcome unconditionally is harmless because it is only read when
                    // accepted is false.
                    outcome = WindowErrors.TransferFailed;
                    break;
                }
                default:
                    // Reached by any action that GetActionState enables but this switch does not
                    // handle.
                    return FailureResult(HostActionErrors.UnknownAction);
            }

            if (!accepted)
                return FailureResult(outcome.Length == 0 ? HostActionErrors.OperationFailed : outcome);
            // Only successful commands reach these resets; every failure returns before touching
            // them.
            nextUi = nextAccessories = 0;
            widgetMenuDirty = true;
            return SuccessResult(request.Target);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or
            ArgumentException)
        {
            // Only the listed exception types are caught, and others propagate. An
            // ExtensionHostRequestException that matches the filter keeps its own code.
            return FailureResult(ex is ExtensionHostRequestException requestFailure ? requestFailure.Code : HostActionErrors.InvalidRequest);
        }
    }

    /// <summary>
    /// Opens the target panel, or leaves it open, and reports whether it ends up open. The built-in
    /// panels set no outcome, so their failures become OperationFailed.
    /// </summary>
    bool IsCommandOpen(string id, out string outcome)
    {
        outcome = string.Empty;
        if (id == Panels.Keyboard)
        {
            if (!keyboardOpen) ShowKeyboard(false);
            return keyboardOpen;
        }
        if (id == Panels.Settings)
        {
            if (!settingsOpen) HideAllPanels();
            return settingsOpen;
        }
        if (id == Panels.Help)
        {
            if (!helpView.Open) ShowWindow(LeftKey, helpView, 0f);
            return helpView.Open;
        }
        if (id == Panels.WidgetMenu)
        {
            if (!widgetMenuOpen) ToggleWidgetMenu();
            return widgetMenuOpen;
        }
        if (id == Panels.SourcePicker)
        {
            // The source picker counts as open once it holds at least one source, reloading only
            // when empty.
            if (sourcePicker.Length == 0) ReloadSources();
            return sourcePicker.Length > 0;
        }
        return TrySetPanelOpen(id, true, out outcome);
    }

    CapabilityResult SuccessResult(HostTarget target)
    {
        // The revision is computed after the command ran, so it reflects the new state the caller
        // should send back next.
        return new CapabilityResult(true,
            ExtensionJson.Value(new { Accepted = true, target, Revision = HostCommandRevision }), null);
    }

    static CapabilityResult FailureResult(string message)
    {
        // The failure payload carries only Accepted false; the reason travels as the message.
        return new CapabilityResult(false, ExtensionJson.Value(new { Accepted = false }), message);
    }
}
