/*
 * Records carrying management-view data: a view request with size, language, font scale, an
 * optional action and revision counters; an add-or-remove change to a contribution instance; a
 * selectable contribution option; and a named workspace layout grouping such options.
 */
using MitaFen.ExtensionContracts;

namespace App
{
    internal sealed record ViewRequest(
        string Id,
        string Page = "",
        Guid ViewId = default,
        int Width = 640,
        int Height = 480,
        string Language = "zh-CN",
        double FontScale = 1.0,
        ManagementActionInvocation? Action = null)
    {
        public Guid? InstanceId { get; init; }
        public long ViewRevision { get; init; }
        public long ActionRevision { get; init; }
        public long ContextRevision { get; init; }
        /// <summary>
        /// Starts at -1, unlike the other revision counters, which default to 0.
        /// </summary>
        public long ConfigurationRevision { get; init; } = -1;
    }

    /// <summary>
    /// When omitted, Remove is false and WorkspaceId is Guid.Empty.
    /// </summary>
    internal sealed record ContributionChange(
        string Kind,
        string ExtensionId,
        string ContributionId,
        Guid InstanceId,
        bool Remove = false,
        Guid WorkspaceId = default);

    internal sealed record ContributionOption(
        string Kind,
        string ExtensionId,
        string ContributionId,
        Guid InstanceId,
        string Label,
        bool Selected);
}

namespace App.Controls
{
    internal sealed record WorkspaceLayout(Guid WorkspaceId, string Name, ContributionOption[] Options);
}
