using MitaFen.ExtensionContracts;
using MitaFen.Extensions;

namespace App.Host;

/// <summary>
/// One toolbar slot as QueryToolbar sees it: the slot context, the host's default entries, the
/// registered extension toolbars, the user's stored configuration (null when none is stored), and
/// the entries that result from composing them.
/// </summary>
internal sealed record ToolbarSnapshot(ToolbarContext Context, ToolbarEntry[] Defaults, RegisteredToolbar[] Contributions,
    ToolbarUserConfiguration? Configured, ResolvedToolbarEntry[] Effective);
