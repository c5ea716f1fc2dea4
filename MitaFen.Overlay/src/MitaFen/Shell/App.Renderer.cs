/*
 * Places docked panels and decides which toolbar settings stay pinned beside an anchor. DockLayout
 * holds panel and anchor sizes and swaps them when a slot lies on the other axis. DockSlot turns a
 * slot into an offset that centres an extent on the anchor. ExpansionState keeps an ordered list
 * of pinned setting ids per scope and a snapshot taken on expansion, and BuildLayout turns these
 * into an action frame. Show, Toggle and BuildLayout resync the pins against the current settings,
 * and a change of scope hides the state and empties the pins.
 */
#pragma warning disable S1192
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Edge values below 2 and those of 2 or above form the two axis groups that WithCrossAxis
    /// compares; when the Cross sizes are set, they replace the plain X/Y swap.
    /// </summary>
    private sealed record DockLayout(
        float BodyWidth,
        float BodyHeight,
        Vector2 AnchorSize,
        Vector2 EnvelopeSize,
        Vector3 Preferred,
        int  Edge,
        float Gap,
        float Depth)
    {
        public Vector2? CrossAnchorSize { get; init; }

        public Vector2? CrossEnvelopeSize { get; init; }

        /// <summary>
        /// Half the size difference on each axis, with the Y sign flipped: an anchor of 10×4 and an
        /// envelope of 6×8 give (2, 2).
        /// </summary>
        public Vector2 EnvelopeShift => new(
            (AnchorSize.X - EnvelopeSize.X) / 2f,
            (EnvelopeSize.Y - AnchorSize.Y) / 2f);

        public DockLayout WithCrossAxis(int anchorEdge)
        {
            // Sizes change only across the axis divide: Edge 0 with anchorEdge 3 turns a 10×4
            // anchor into 4×10 unless CrossAnchorSize is set.
            if ((anchorEdge >= 2) != (Edge >= 2))
            {
                return this with
                {
                    AnchorSize = CrossAnchorSize ?? new Vector2(AnchorSize.Y, AnchorSize.X),
                    EnvelopeSize = CrossEnvelopeSize ?? new Vector2(EnvelopeSize.Y, EnvelopeSize.X),
                };
            }

            return this;
        }
    }

    private sealed record DockSlot(int Edge,
        float Along,
        bool  Inside,
        bool  Preferred,
        bool  Clear,
        float Inset = 0f)
    {
        public Vector3 ComputeOffset(DockLayout metrics,Vector2 extent)
        {
            var vertical = metrics.WithCrossAxis(Edge);
            // Preferred slots reuse the layout's preferred offset instead of edge placement, and
            // either way the centring term is added: an anchor of 10×4 and an extent of 6×8 add
            // (2, 2, 0).
            var at=(Preferred
                ? metrics.Preferred
                : EdgeOffset(metrics,Edge,Along,Inside,Inset))+
                new Vector3(
                    (vertical.AnchorSize.X-extent.X)/2f,
                    (extent.Y-vertical.AnchorSize.Y)/2f,
                    0f);

            return at;
        }
    }

    private sealed partial class ExpansionState
    {
        /// <summary>
        /// Ordered ids of pinned settings, kept in first-selection order; Hide leaves them in
        /// place, and only a scope change clears them.
        /// </summary>
        private readonly List<string> outside=[];

        /// <summary>
        /// Ids seen selected and exposed since the last Hide; on collapse, only these come back
        /// from the snapshot into the pinned list.
        /// </summary>
        private readonly HashSet<string> retained=[];

        // Anchor-owned entries visible when expansion began.
        private string[] snapshot=[];

        private object? scope;

        public bool Visible{get;private set;}

        // Anchor-owned entries are added to the overlay envelope.
        public bool Expanded{get;private set;}
        /// <summary>
        /// Copy of the pins taken when Show made the state visible; BuildLayout uses it so that
        /// later pins do not shift the visible actions.
        /// </summary>
        private string[] anchorIds=[];

        public bool IsInScope(object? anchorScope)=>
            Equals(scope,anchorScope);

        public void ClearScope()
        {
            Hide();
            outside.Clear();
            scope=null;
        }

        /// <summary>
        /// Calling again with the same scope keeps the pins, while a new scope hides the state and
        /// drops every pin.
        /// </summary>
        public void SetScope(object? anchorScope)
        {
            if(Equals(scope,anchorScope))
            {
                return;
            }

            Hide();
            outside.Clear();
            scope=anchorScope;
        }

        public void Show(ToolbarItem[] settings)
        {
            if(Visible)
            {
                return;
            }

            // Pins whose setting is no longer selected and exposed are dropped only here, when the
            // state turns visible.
            outside.RemoveAll(id=>!settings.Any(
                setting=>setting.ExposeWhenSelected&&setting.Selected&&
                    setting.SettingId==id));
            Visible=true;
            SyncOutside(settings);
            anchorIds=[.. outside];
        }

        public void Hide()
        {
            Visible=false;
            Expanded=false;
            retained.Clear();
            snapshot=[];
            anchorIds=[];
        }

        private void SyncOutside(ToolbarItem[] settings)
        {
            // Pins whose setting no longer exists are dropped, and newly selected exposed settings
            // are appended unless the snapshot already shows them.
            outside.RemoveAll(id=>!settings.Any(setting=>
                    setting.SettingId==id));

            foreach(var setting in settings.Where(setting=>
                        setting.ExposeWhenSelected&&setting.Selected))
            {
                retained.Add(setting.SettingId);

                if(!outside.Contains(setting.SettingId)&&
                   !snapshot.Contains(setting.SettingId))
                {
                    outside.Add(setting.SettingId);
                }
            }
        }

        public void Toggle(ToolbarItem[] settings)
        {
            Show(settings);
            SyncOutside(settings);

            if(Expanded)
            {
                // Collapsing pins the retained snapshot entries, so settings selected while
                // expanded stay visible.
                outside.AddRange(snapshot.Where(IsRetainedAndHidden));
                snapshot=[];
                Expanded=false;
                return;
            }

            // Expanding captures every unpinned setting, and BuildLayout appends these after the
            // pins.
            snapshot=settings.Where(IsNotOutside)
                .Select(setting=>setting.SettingId)
                .ToArray();
            Expanded=true;
        }

        public ActionFrame BuildLayout(
            ToolbarItem[]actions,
            ToolbarItem[]settings,
            ToolbarItem[]outside,
            Action toggle)
        {
            if(Visible)
            {
                SyncOutside(settings);
            }

            // When hidden, a pin survives only while its setting is selected, and any selected
            // exposed setting not yet pinned is added after it without changing the field.
            var anchored=Visible?this.outside.ToArray():
                this.outside.Where(id=>settings.Any(setting=>
                    setting.SettingId==id&&setting.Selected)).ToArray();

            if(!Visible)
            {
                anchored=[..anchored,
                    ..settings.Where(setting=>setting.ExposeWhenSelected&&
                            setting.Selected&&!anchored.Contains(setting.SettingId))
                        .Select(setting=>setting.SettingId)];
            }

            // Duplicate SettingId values make ToDictionary throw; ids with no matching setting are
            // skipped below.
            var byId=settings.ToDictionary(setting=>setting.SettingId);
            var ordered=actions.Concat(
                    anchored.Where(byId.ContainsKey)
                        .Select(id=>byId[id]))
                .ToList();
            var customCount=ordered.Count;

            if(Expanded)
            {
                ordered.AddRange(snapshot.Where(id=>byId.ContainsKey(id)&&
                        !anchored.Contains(id))
                    .Select(id=>byId[id]));
            }

            ordered.Add(new ToolbarItem(
                Expanded
                    ?Localization.UiStrings.RenderNormalName()
                    :Localization.UiStrings.RenderEditedName(),
                Expanded
                    ?Localization.UiStrings.TrackedHardwareCollapseHiddenApps()
                    :Localization.UiStrings.TrackedHardwareExpandHiddenApps(),
                Expanded
                    ?Localization.UiStrings.TrackedHardwareCollapseHiddenApps()
                    :Localization.UiStrings.TrackedHardwareExpandHiddenApps(),
                toggle,
                Expanded,
                true));

            var toggleIndex=ordered.Count-1;
            // This is the parameter, not the field of pinned ids.
            ordered.AddRange(outside);

            // While visible, the ids captured by Show are used, so pins added later appear in
            // ordered but not in visibleActions.
            var visibleForeign=Visible?anchorIds:anchored;
            var visibleActions=actions.Concat(
                    visibleForeign.Where(byId.ContainsKey).Select(id=>byId[id]))
                .Append(ordered[toggleIndex])
                .Concat(outside)
                .ToArray();
            // When collapsed, both indices are -1.
            return new ActionFrame(ordered.ToArray(),
                Expanded?customCount:-1,
                Expanded?toggleIndex:-1,
                visibleActions)
            {
                EnvelopeActions=[..actions,..settings,ordered[toggleIndex],..outside]
            };
        }

        private bool IsRetainedAndHidden(string id)=>
            retained.Contains(id)&&!outside.Contains(id);

        private bool IsNotOutside(ToolbarItem setting)=>
            !outside.Contains(setting.SettingId);
    }
}
