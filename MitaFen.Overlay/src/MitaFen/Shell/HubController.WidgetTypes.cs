/*
 * Declares private state types that HubController uses for workspace snapshots, the wrist panel
 * and widget rendering. A RasterJob carries a widget view together with its pending StaRenderer
 * render task and the size, definition, generation and PaintSignature it started from. WidgetView
 * keeps its own Painted signature, so the two sides hold records that can be compared by value.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using App.Controls;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController
{
    /// <summary>
    /// BuiltinKey is null unless the creator passes one.
    /// </summary>
    private sealed record WorkspaceSnapshot(
        Workspace Workspace,
        Dictionary<string, WindowLayoutState> WindowLayouts,
        string BuiltinKey = null);

    private sealed class WristPanel
    {
        internal bool DetailOpen;
        internal int DetailOffset;
        internal double ContentHeight;
    }

    /// <summary>
    /// As a positional record it compares by value over all five members, so a change in size,
    /// generation or scroll makes the signatures unequal; Definition is compared through its own
    /// Equals.
    /// </summary>
    private sealed record PaintSignature(
        object Definition,
        int Generation,
        int Width,
        int Height,
        ScrollRegion Scroll);

    private sealed record RasterJob(
        string Key,
        WidgetView View,
        System.Threading.Tasks.Task<StaRenderer.RenderResult> Task,
        List<HitRegion> Hits,
        int Width,
        int Height,
        object Definition,
        int Generation,
        PaintSignature Painted);

    /// <summary>
    /// Activity reads Idle.Opacity, which this class inherits from PanelState.
    /// </summary>
    private sealed class WidgetView : PanelState
    {
        public System.Threading.Tasks.Task<bool> PendingCopy;
        public bool CopyWholeNote;
        public double PaintAt;
        public double Scroll;
        public double ContentHeight;
        public string NoteText;
        public double NoteWidth;
        public double NoteFont;
        public PaintSignature Painted;
        public Guid? NotePage;
        public double NoteListScroll;
        public bool PaintedPressed;
        public double HoverUntil;
        public WidgetDefinition Definition = new WidgetDefinition();
        public List<HitRegion> Hits = new List<HitRegion>();
        public string Feedback = Localization.UiStrings.Bx();
        public string[] NoteLines = Array.Empty<string>();
        public string ToolbarContentStamp = Localization.UiStrings.Bx();
        public Vector2 PaintedHover = new Vector2(-1f, -1f);
        /// <summary>
        /// Fading while the idle fade is between shown and hidden, settled once it has reached
        /// either end.
        /// </summary>
        public VisualActivity Activity => Idle.Opacity is > 0f and < 1f ? VisualActivity.Fading : VisualActivity.Settled;
    }
}
