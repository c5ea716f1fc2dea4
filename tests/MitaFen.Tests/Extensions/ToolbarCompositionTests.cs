using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Extensions;

public sealed class ToolbarCompositionTests
{
    private static readonly ToolbarContext Context = new(new HostTarget("widget", "w1", null), "widget.header", null, new Dictionary<string, string>());
    private static readonly ToolbarEntry[] Defaults = [new("back", "host.back", "prefix"), new("menu", "host.menu")];

    /// <summary>
    /// Each extension's single entry replaces the host's back entry while asking for placement
    /// primary.
    /// </summary>
    private static RegisteredToolbar Toolbar(string extension, string placement = "primary") =>
        new(extension, new ToolbarContribution("bar", "widget.header", [new ToolbarEntry("back2", extension + ".back", placement) { Replaces = "back" }]));

    /// <summary>
    /// Enables alpha/bar before beta/bar. A null configuration enables no contribution at all.
    /// </summary>
    private static ToolbarUserConfiguration Configuration(params ToolbarEntryOverride[] entries) =>
        new("widget.header", "w1", entries, ["alpha/bar", "beta/bar"]);

    [Fact]
    public void Resolve_ReplacementTakesTheTargetsPlaceAndOnlyEnabledContributionsCount()
    {
        var resolved = ToolbarComposition.Resolve(Context, Defaults, [Toolbar("alpha")], Configuration());
        var disabled = ToolbarComposition.Resolve(Context, Defaults, [Toolbar("alpha")], null);

        // Contributed ids take the form extension/contribution/entry; host defaults become
        // host/entry.
        Assert.Equal(["alpha/bar/back2", "host/menu"], resolved.Select(e => e.Id));
        // The replacement takes the replaced entry's prefix placement, not its own primary, and
        // targets the context owner.
        Assert.Equal("prefix", resolved[0].Placement);
        Assert.Equal(Context.Owner, resolved[0].Target);
        Assert.Equal(["host/back", "host/menu"], disabled.Select(e => e.Id));
    }

    [Fact]
    public void Resolve_APinnedReplacementWinsAConflictOtherwiseCompositionOrderDoes()
    {
        // Beta is registered first, but alpha comes first in the configuration's order and wins;
        // beta's entry is reported as the conflict.
        var unpinned = ToolbarComposition.Resolve(Context, Defaults, [Toolbar("beta"), Toolbar("alpha")], Configuration());
        var conflicts = ToolbarComposition.FindConflicts(Context, Defaults, [Toolbar("beta"), Toolbar("alpha")], Configuration());
        // An override on beta's entry pins it, so beta wins whatever the order.
        var pinned = ToolbarComposition.Resolve(Context, Defaults, [Toolbar("alpha"), Toolbar("beta")],
            Configuration(new ToolbarEntryOverride("beta/bar/back2", Hidden: false)));

        Assert.Equal("alpha/bar/back2", unpinned[0].Id);
        Assert.DoesNotContain(unpinned, e => e.Id == "beta/bar/back2");
        Assert.Equal(new[] { "beta/bar/back2" }, Assert.Single(conflicts).ConflictingEntryIds);
        Assert.Equal("beta/bar/back2", pinned[0].Id);
        Assert.DoesNotContain(pinned, e => e.Id == "alpha/bar/back2");
    }

    [Fact]
    public void Resolve_TheOverlaysThreeGroupsKeepTheirOrderAndAnEditedPlacementMovesAnEntry()
    {
        // The overlay places its toolbar groups as prefix, primary and trailing; its editor saves a
        // move as a placement override.
        ToolbarEntry[] groups = [new("close", "host.close", "trailing"), new("title", "host.title", "primary"), new("back", "host.back", "prefix")];

        // Output follows the groups prefix, primary, trailing, whatever order the defaults arrive
        // in.
        Assert.Equal(["host/back", "host/title", "host/close"], ToolbarComposition.Resolve(Context, groups, [], null).Select(e => e.Id));
        Assert.Equal(["host/title", "host/close", "host/back"],
            ToolbarComposition.Resolve(Context, groups, [], Configuration(new ToolbarEntryOverride("host/back", Placement: "trailing"))).Select(e => e.Id));
    }

    /// <summary>
    /// A space in the id, an unknown placement and an empty segment in Replaces are each refused.
    /// </summary>
    [Theory]
    [InlineData("bad id", "primary", null)]
    [InlineData("ok", "floating", null)]
    [InlineData("ok", "primary", "a//b")]
    public void Validate_RefusesBadEntries(string id, string placement, string? replaces)
    {
        var contribution = new ToolbarContribution("bar", "widget.header", [new ToolbarEntry(id, "x.run", placement) { Replaces = replaces }]);

        Assert.Throws<InvalidDataException>(() => ToolbarComposition.Validate(contribution));
    }
}
