/*
 * Declares the nested state types that HubController keeps for overlay panels and their toolbars.
 * PanelState holds a panel's layout size, pose, opacity, scale, fade and toolbar state, and
 * ContentWindowState adds the hosted window and its placement. ToolbarState tracks a toolbar's
 * surface, hit regions and paint stamps. EnvelopeContext answers lookups over toolbar items by id,
 * selection and exposure, with SettingIdMatcher as the predicate. ToolbarItem, ActionFrame and
 * WindowResizeState are immutable records for toolbar entries, a range of shown actions and an
 * ongoing resize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Media.Imaging;
using App.Controls;
using App.Host;
using MitaFen.Core;
namespace MitaFen.Shell;
internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    private sealed partial class ExpansionState
    {
        private sealed partial class EnvelopeContext
        {
            internal bool HasSelectedSetting(string id)
            {
                // The matcher carries the id so Any can test each setting through a method group;
                // the result is true when at least one item has this SettingId and is selected,
                // and false for an empty collection.
                SettingIdMatcher matcher = new SettingIdMatcher();
                matcher.id = id;
                return settings.Any(matcher.MatchesSelectedSetting);
            }
            internal bool ShouldExposeItem(ToolbarItem item)
            {
                // True only for an item that asks to be exposed when selected, is selected now,
                // and whose SettingId is not yet in the exposed set.
                return item.ExposeWhenSelected && item.Selected && !exposed.Contains(item.SettingId);
            }
            internal ToolbarItem GetItem(string key)
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown key, so
                // callers unsure of the key can check with IsUnexposed or the dictionary first.
                return byId[key];
            }
            internal bool IsUnexposed(string key)
            {
                // An unknown key gives false rather than throwing.
                return byId.ContainsKey(key) && !exposed.Contains(key);
            }
            internal ToolbarItem GetItemById(string key)
            {
                return byId[key];
            }
            internal ToolbarItem GetItemByKey(string key)
            {
                return byId[key];
            }
        }
        private sealed class SettingIdMatcher
        {
            public string id = "";
            internal bool MatchesSelectedSetting(ToolbarItem item)
            {
                // Both the id and the selected flag must hold; an item with the matching id that
                // is not selected does not count.
                return item.SettingId == id && item.Selected;
            }
        }
    }

    private sealed record ActionFrame(ToolbarItem[] Actions, int FrameFirst, int FrameLast, ToolbarItem[] AnchorActions)
    {
        /// <summary>
        /// Defaults to the same array as Actions unless an object initializer sets it.
        /// </summary>
        public ToolbarItem[] EnvelopeActions { get; init; } = Actions;
        /// <summary>
        /// For FrameFirst 0 and FrameLast 3 the stamp is "0", separator, "3", separator, then the
        /// joined labels of Actions.
        /// </summary>
        public string Stamp => FrameFirst.ToString() + Localization.UiStrings.StampSeparator() + FrameLast.ToString() + Localization.UiStrings.StampSeparator() + JoinEntryLabels(Actions);
    }

    private sealed class ToolbarState
    {
        public OverlaySurface Surface;
        public bool Expanded;
        public bool WasMoving;
        public List<HitRegion> Hits = [];
        public readonly ExpansionState Settings = new();
        public string Painted = Localization.UiStrings.DefaultPaintStamp();
        public string LayoutStamp = Localization.UiStrings.DefaultPaintStamp();
    }

    /// <summary>Stores an overlay panel with its surface.</summary>
    private class PanelState
    {
        public int Generation;
        public bool Open;
        public bool Visible;
        public bool Pinned;
        public bool AutoHide;
        public int LayoutWidth = 560;
        public int LayoutHeight;
        public bool ResizeFromTopLeft;
        public int ResizeAlignedEdges;
        public int ResizeBlockedEdges;
        public Matrix4x4 Pose = Matrix4x4.Identity;
        public double Opacity = 1.0;
        public double Scale = 1.0;
        public bool Dirty = true;
        public OverlaySurface Surface;
        public readonly FadeState Idle = new();
        public readonly ToolbarState Toolbar = new();
    }

    private sealed class ContentWindowState : PanelState
    {
        public HubWindow? Content;
        public ContentWindowPlacement? State;
        public bool FixedInWorld;
        public double Width = 0.6;
    }

    /// <summary>
    /// Holds the hand, pose, start point and size captured when a resize begins; HandMount and
    /// OriginalMount are optional and Snapshot defaults to empty.
    /// </summary>
    private sealed record WindowResizeState(string Key, int Hand, Matrix4x4 Pose, Vector2 Start, int Width, int Height, PanelDock Dock, Matrix4x4? HandMount = default, PlacementPose? OriginalMount = null, string Snapshot = "");

    private sealed record ToolbarItem(string Icon, string Label, string Hint, Action Invoke, bool Selected = false, bool Enabled = true, BitmapSource? Image = null, string SettingId = "", bool ExposeWhenSelected = false, bool IsTitle = false, bool IsToggle = false, string EntryId = "", string ActionId = "", string Revision = "");
}
