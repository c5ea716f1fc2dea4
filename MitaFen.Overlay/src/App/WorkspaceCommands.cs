using System.IO;
using System.Linq;
using Localization;
using MitaFen.Core;

namespace App;

/// <summary>
/// The preset list's view of a project and the commands it sends. Each preset is one workspace;
/// a command names its workspace by id and by the name the sender last saw, so a command based on
/// a stale list is refused.
/// </summary>
internal static class WorkspaceCommands
{
    /// <summary>Sent when the sender asks to remove a workspace.</summary>
    internal const string Remove = "remove";

    internal static Preset[] Export(HubProject project) =>
        project.Workspaces.Select(workspace => new Preset(workspace.Id, workspace.Name, workspace.Windows.Count, workspace.Id == project.ActiveWorkspaceId)).ToArray();

    internal static Preset[] CreatePresets(HubProject project) => Export(project);

    /// <summary>
    /// Throws InvalidDataException when no workspace has both the id and the expected name.
    /// </summary>
    internal static Workspace FindTarget(HubProject project, WorkspaceCommand command) =>
        project.Workspaces.SingleOrDefault(workspace => workspace.Id == command.Id && workspace.Name == command.ExpectedName)
        ?? throw new InvalidDataException("The workspace has changed or no longer exists.");

    /// <summary>
    /// Applying a preset opens a copy of it as a new, active workspace; assigning renames the
    /// workspace; renaming applies only to the active workspace; removing keeps at least one
    /// workspace. Any other operation throws.
    /// </summary>
    internal static void Apply(HubProject project, WorkspaceCommand command)
    {
        var target = FindTarget(project, command);
        if (command.Operation == UiStrings.ApplyPresetAction() || command.Operation == UiStrings.KA())
        {
            project.ActiveWorkspaceId = WorkspacePresets.Duplicate(project, target).Id;
        }
        else if (command.Operation == UiStrings.AssignWorkspaceAction() || command.Operation == UiStrings.jz())
        {
            target.Name = WorkspacePresets.Name(command.Name);
        }
        else if (command.Operation == UiStrings.RenamePresetAction())
        {
            if (target.Id != project.ActiveWorkspaceId) throw new InvalidOperationException("Only the active workspace can be renamed.");
            // A blank name keeps the current one.
            if (!string.IsNullOrWhiteSpace(command.Name)) target.Name = WorkspacePresets.Name(command.Name);
        }
        else if (command.Operation == Remove || command.Operation == UiStrings.ia())
        {
            if (project.Workspaces.Count == 1) throw new InvalidOperationException("The last workspace cannot be removed.");
            project.Workspaces.Remove(target);
            if (project.ActiveWorkspaceId == target.Id) project.ActiveWorkspaceId = project.Workspaces[0].Id;
        }
        else
        {
            throw new InvalidDataException("The workspace operation is not supported.");
        }
    }
}
