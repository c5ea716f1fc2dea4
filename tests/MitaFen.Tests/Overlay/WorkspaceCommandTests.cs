using System.Text.Json;
using App;
using Localization;
using MitaFen.Core;

namespace MitaFen.Tests.Overlay;

/// <summary>Preset commands as the host applies them to an offline project (OverlayApplication.Submit).</summary>
public sealed class WorkspaceCommandTests
{
    private static HubProject Project(params string[] names)
    {
        var project = new HubProject { Workspaces = names.Select(name => new Workspace { Name = name }).ToList() };
        // The first workspace starts active, which CreatePresets reports in its last field.
        project.ActiveWorkspaceId = project.Workspaces[0].Id;
        return project;
    }

    private static WorkspaceCommand Sent(string operation, Workspace target, string name = "") =>
        JsonSerializer.Deserialize<WorkspaceCommand>(JsonSerializer.Serialize(new WorkspaceCommand(operation, target.Id, target.Name, name)))!;

    [Fact]
    public void PresetIsAppliedAsActiveCopyThenRenamed()
    {
        var project = Project("Desk");
        var desk = project.Workspaces[0];

        WorkspaceCommands.Apply(project, Sent(UiStrings.ApplyPresetAction(), desk));
        var copy = project.Workspaces[1];
        WorkspaceCommands.Apply(project, Sent(UiStrings.RenamePresetAction(), copy, "  Games "));
        WorkspaceCommands.Apply(project, Sent(UiStrings.AssignWorkspaceAction(), desk, "Work"));

        // Applying the preset adds an active copy, the rename is stored trimmed, and the
        // assignment renames Desk to Work.
        Assert.Equal([new Preset(desk.Id, "Work", 0, false), new Preset(copy.Id, "Games", 0, true)], WorkspaceCommands.CreatePresets(project));
    }

    [Fact]
    public void PresetPanelKindsCopyRenameAndDelete()
    {
        var project = Project("Desk");
        var desk = project.Workspaces[0];

        // The preset panel (Host/PresetListPanel.cs) and the headset session's workspace capability
        // send these.
        WorkspaceCommands.Apply(project, Sent(UiStrings.KA(), desk));
        var copy = project.Workspaces[1];
        WorkspaceCommands.Apply(project, Sent(UiStrings.jz(), desk, "Work"));
        WorkspaceCommands.Apply(project, Sent(UiStrings.ia(), copy));

        Assert.Equal([new Preset(desk.Id, "Work", 0, true)], WorkspaceCommands.CreatePresets(project));
    }

    [Fact]
    public void StaleUnknownAndForbiddenCommandsLeaveTheProjectAlone()
    {
        var project = Project("Desk", "Games");
        var (desk, games) = (project.Workspaces[0], project.Workspaces[1]);

        // The command carries the name the sender saw; "Old name" doesn't match, so it is refused
        // as stale.
        Assert.Throws<InvalidDataException>(() => WorkspaceCommands.Apply(project, new WorkspaceCommand(WorkspaceCommands.Remove, games.Id, "Old name", "")));
        Assert.Throws<InvalidDataException>(() => WorkspaceCommands.Apply(project, Sent("move", games)));
        Assert.Throws<InvalidOperationException>(() => WorkspaceCommands.Apply(project, Sent(UiStrings.RenamePresetAction(), games, "Other")));
        // None of the refused commands changed a name or the order.
        Assert.Equal(["Desk", "Games"], project.Workspaces.Select(w => w.Name));

        // Removing the active workspace hands the active role to the first one left; the last one stays.
        WorkspaceCommands.Apply(project, Sent(WorkspaceCommands.Remove, desk));
        Assert.Equal(games.Id, project.ActiveWorkspaceId);
        Assert.Throws<InvalidOperationException>(() => WorkspaceCommands.Apply(project, Sent(WorkspaceCommands.Remove, games)));
        Assert.Equal(games, Assert.Single(project.Workspaces));
    }

    [Fact]
    public void ARestoredSnapshotWithAStaleActiveIdMakesItsFirstWorkspaceActive()
    {
        var saved = Project("Desk", "Games");
        saved.ActiveWorkspaceId = Guid.NewGuid();

        // The error callback fails the test, so the stale active id must be repaired on open
        // rather than reported.
        var opened = ProjectOpener.OpenProject("unused", false, JsonSerializer.Serialize(saved), error => Assert.Fail(error), _ => { }).Project;

        Assert.Equal(opened.Workspaces[0].Id, opened.ActiveWorkspaceId);
    }
}
