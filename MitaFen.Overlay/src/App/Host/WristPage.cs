using System;

namespace App.Host;

/// <summary>
/// One page of the wrist panel. Draw paints its strip; ContentLineCount, GetOffset and SetOffset
/// page through its detail rows. Source names the extension that contributed it, Extension holds
/// that extension's id, and Replaces names a built-in page whose slot it takes.
/// </summary>
internal sealed record WristPage(string Id, string Title, Action<HudPainter> Draw, Func<int> ContentLineCount, Func<int> GetOffset, Action<int> SetOffset)
{
    public string? Source { get; init; }

    public string? Extension { get; init; }

    public string? Replaces { get; init; }

    public double DefaultDetailHeightRatio { get; init; } = 1;

    public bool SupportsDetails { get; init; } = true;

    /// <summary>
    /// Tells pages with the same title apart: the contributing extension's name, or the page id for
    /// a built-in page.
    /// </summary>
    public string SectionId => Source ?? Id;
}
