using System.Numerics;
using MitaFen.Core;

namespace MitaFen.Tests.Core;

public sealed class WorkspaceTests
{
    [Fact]
    public void DuplicatedPresetGetsNewIdentitiesEverywhere()
    {
        var project = new HubProject();
        var original = project.Workspaces[0];
        original.Name = "Desk";
        // Every kind of reference to main is set up below (attachment, content placement, hand
        // panel, toolbar owner, and both ends of a widget dock), so the copy must remap each one.
        HubWindow main = new() { Width = 400, Height = 300 }, side = new() { Width = 200, Height = 300 };
        original.Add(main);
        original.Add(side);
        Assert.True(original.Attach(side.Id, main.Id, DockSide.Right, 0));
        original.ContentWindows[main.Id] = new ContentWindowPlacement();
        original.HandPanels[FollowTarget.LeftHand] = new HandPanelBinding { Target = WindowTarget.Content(main.Id) };
        original.ToolbarConfigurations.Add(new WorkspaceToolbarConfiguration { OwnerId = WindowTarget.Content(main.Id) });
        original.Widgets = new() { Docks = { [WindowTarget.Content(main.Id)] = new PanelDock("window:" + side.Id, DockSide.Top, 0) } };

        var copy = WorkspacePresets.Duplicate(project, original);
        // Duplicating the same original again gives "Copy 2" and yet another set of window ids.
        var second = WorkspacePresets.Duplicate(project, original);

        Assert.Equal(["Desk", "Desk Copy", "Desk Copy 2"], project.Workspaces.Select(w => w.Name));
        Assert.NotEqual(original.Id, copy.Id);
        var copyMain = copy.Windows[0];
        var copySide = copy.Windows[1];
        Assert.DoesNotContain(copy.Windows, w => w.Id == main.Id || w.Id == side.Id);
        Assert.Equal(copyMain.Id, copySide.AttachedTo);
        Assert.Equal(copyMain.Id, Assert.Single(copy.ContentWindows.Keys));
        Assert.Equal(WindowTarget.Content(copyMain.Id), copy.HandPanels[FollowTarget.LeftHand].Target);
        Assert.Equal(WindowTarget.Content(copyMain.Id), copy.ToolbarConfigurations[0].OwnerId);
        var dock = Assert.Single(copy.Widgets!.Docks);
        Assert.Equal(WindowTarget.Content(copyMain.Id), dock.Key);
        Assert.Equal("window:" + copySide.Id, dock.Value.Parent);
        // The original keeps its old owner id, so the copy does not share the toolbar
        // configuration objects.
        Assert.Equal(WindowTarget.Content(main.Id), original.ToolbarConfigurations[0].OwnerId);
        // This throws on references to windows that do not exist (see the hand-panel test), so
        // passing proves the copy has none left.
        copy.ValidateSpatialWindows();
        Assert.NotEqual(copyMain.Id, second.Windows[0].Id);
    }

    [Theory]
    [InlineData("  Desk  ", "Desk")]
    [InlineData("", null)]
    [InlineData("Tab\tName", null)]
    [InlineData("123456789012345678901234567890123456789012345678", "123456789012345678901234567890123456789012345678")]
    [InlineData("1234567890123456789012345678901234567890123456789", null)]
    public void PresetNamesAreTrimmedAndBounded(string value, string? expected)
    {
        // Surrounding spaces are trimmed. The limit is 48 characters, so 48 passes and 49 throws,
        // and an empty name or one with a tab is refused.
        if (expected is null) Assert.Throws<ArgumentException>(() => WorkspacePresets.Name(value));
        else Assert.Equal(expected, WorkspacePresets.Name(value));
    }

    [Fact]
    public void HandPanelOnAMissingContentWindowIsInvalid()
    {
        var workspace = new Workspace();
        workspace.HandPanels[FollowTarget.RightHand] = new HandPanelBinding { Target = WindowTarget.Content(Guid.NewGuid()) };
        Assert.Throws<InvalidDataException>(workspace.ValidateSpatialWindows);
    }

    [Theory]
    [InlineData(DockSide.Left, -1, 0)]
    [InlineData(DockSide.Right, 1, 0)]
    [InlineData(DockSide.Top, 0, -1)]
    [InlineData(DockSide.Bottom, 0, 1)]
    public void DockedWindowSitsOnTheChosenSide(DockSide side, int dx, int dy)
    {
        var workspace = new Workspace { Gap = 10 };
        HubWindow target = new() { Width = 300, Height = 200 }, moving = new() { Width = 300, Height = 200 };
        workspace.Add(target);
        workspace.Add(moving);
        Assert.True(workspace.Dock(moving.Id, target.Id, side));
        // The offset is the size plus the gap. For example, width 300 plus gap 10 gives 310
        // sideways, and height 200 plus 10 gives 210.
        Assert.Equal(dx * 310, moving.X - target.X, 6);
        Assert.Equal(dy * 210, moving.Y - target.Y, 6);
        // A window cannot be docked to itself, so the preview offers nothing.
        Assert.Null(workspace.PreviewDock(moving.Id, moving.Id, side));
    }

    /// <summary>
    /// This is a visible panel whose translation is its centre on x. The default size is 1 by 1.
    /// </summary>
    private static DockPanelState Panel(float x, float width = 1, float height = 1) =>
        new(Matrix4x4.CreateTranslation(x, 0, 0), width, height, true);

    [Fact]
    public void PanelDocksBesideItsParentAndFollowsIt()
    {
        var graph = new PanelDockGraph();
        // The child's left edge is 12 mm right of the parent's right edge, where Pose puts it.
        var nodes = new Dictionary<string, DockPanelState> { ["parent"] = Panel(0), ["child"] = Panel(1.012f) };

        var candidate = graph.Candidate("child", nodes, 0);

        Assert.NotNull(candidate);
        Assert.Equal(new PanelDock("parent", DockSide.Right, 0, 0, 1), candidate.Value.Link);
        Assert.True(graph.Attach("child", candidate.Value.Link));
        nodes["parent"] = Panel(5);
        var resolved = graph.ResolveAll(nodes, 0);
        // The parent moved from 0 to 5, so the child moves by the same 5, from 1.012 to 6.012.
        Assert.Equal(6.012f, resolved["child"].Pose.Translation.X, 4);
        Assert.Equal(0f, resolved["child"].Pose.Translation.Y, 4);
        // With the parent at 5 and the child at 7.2, the edges are 1.2 apart, and a fresh graph
        // offers no link.
        nodes["child"] = Panel(7.2f);
        Assert.Null(new PanelDockGraph().Candidate("child", nodes, 0));
    }

    [Fact]
    public void PanelDockRefusesCyclesAndBadLinks()
    {
        var graph = new PanelDockGraph();
        // An Along of 3 is stored clamped to 1.
        Assert.True(graph.Attach("b", new PanelDock("a", DockSide.Left, 3)));
        Assert.Equal(1, graph.Links["b"].Along);
        // Linking a to b while b already follows a would close a cycle. Self-links, a NaN Along, a
        // 10 in the last argument and an undefined side are all refused as well.
        Assert.False(graph.Attach("a", new PanelDock("b", DockSide.Left, 0)));
        Assert.False(graph.Attach("a", new PanelDock("a", DockSide.Left, 0)));
        Assert.False(graph.Attach("c", new PanelDock("a", DockSide.Left, float.NaN)));
        Assert.False(graph.Attach("c", new PanelDock("a", DockSide.Left, 0, null, 10)));
        Assert.False(graph.Attach("c", new PanelDock("a", (DockSide)9, 0)));
    }

    [Fact]
    public void HiddenPanelDoesNotBlockResize()
    {
        var nodes = new Dictionary<string, DockPanelState> { ["a"] = new(Matrix4x4.Identity, 1, 1, true), ["b"] = new(Matrix4x4.CreateTranslation(2, 0, 0), 1, 1, true) };
        // b lies 2 to the right of a, but the resize callback reports a as hidden, so b does not
        // stop a from widening to 4.
        var constraints = new PanelResizeConstraints("a", nodes, new Dictionary<string, PanelDock>(), size => new DockPanelState(Matrix4x4.Identity, size.X, size.Y, false));
        Assert.Equal(new Vector2(4, 1), constraints.Limit(new Vector2(1, 1), new Vector2(4, 1), false));
    }
}
