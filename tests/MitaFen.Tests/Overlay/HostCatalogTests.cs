using Localization;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace MitaFen.Tests.Overlay;

/// <summary>
/// HostCatalog itself needs WPF; this catalog has its shape, with the hidden names the UiStrings
/// accessors give.
/// </summary>
public sealed class HostCatalogTests
{
    [Fact]
    public void ACatalogShapedLikeTheHostsIsAcceptedAndKeepsItsKnownChecks()
    {
        var schema = ExtensionJson.Value(new
        {
            type = "object",
            properties = new Dictionary<string, object>
            {
                [UiStrings.sI()] = new Dictionary<string, object> { [UiStrings.sc()] = UiStrings.sC(), [UiStrings.sD()] = new[] { UiStrings.FrameWindow() } },
                [UiStrings.RX()] = new { type = UiStrings.sb(), minimum = 0, maximum = 6 },
                [UiStrings.sq()] = new { type = UiStrings.sq() }
            },
            required = new[] { UiStrings.sI() },
            additionalProperties = false
        });
        var catalog = new HostInteractionCatalog(new([new(UiStrings.sh(), UiStrings.lK(), [UiStrings.se()], schema, new UiText(null, "BUILTIN." + UiStrings.sh()))], [], [], []));
        // The grant callback allows everything, so only the schema decides what is refused.
        HostActionDescriptor Run(object arguments) => catalog.Validate(new HostCommandRequest(Guid.NewGuid(), UiStrings.sh(), new(UiStrings.se(), "1", null), ExtensionJson.Value(arguments)), _ => true);
        Run(new Dictionary<string, object> { [UiStrings.sI()] = "any", [UiStrings.RX()] = 9.5 });
        // Leaving out the property listed in required is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Run(new Dictionary<string, object> { [UiStrings.RX()] = 1 }));
    }
}
