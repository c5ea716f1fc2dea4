/*
 * Builds the ordered list of wrist pages and routes controller input on the wrist surfaces. The
 * saved order, hidden-page and panel-count settings live in Project.AdditionalData.
 * BuildWristPages merges them with the built-in and extension pages. The editing methods rewrite
 * those settings, then clear the cached page list and layout state so the next read rebuilds them.
 * Pages show in groups of WristPanelCount consecutive panels, with optional detail areas stacked
 * above the watch strip. Input records a press on trigger down, may lock a drag axis, and on
 * release swipes, scrolls or activates a control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Panels;
using MitaFen.Core;
using Widgets;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
    /// <summary>
    /// Returns pages in saved order, with replacements applied and, unless all is true, hidden
    /// pages removed. Ids missing from the saved order get index -1, so the stable OrderBy keeps
    /// them first, in their original order.
    /// </summary>
    WristPage[] BuildWristPages(WristPage[] pages, bool all = false)
    {
        var order = ReadWidgetOrderSection().Value ?? [];
        var pages2 = pages.OrderBy(p => Array.IndexOf(order, p.Id)).ToArray();
        // Only non-empty titles shared by two or more pages are renamed, using the localized
        // format with the title and SectionId.
        var duplicateTitles = pages2.GroupBy(p => p.Title, StringComparer.Ordinal).Where(g => g.Key.Length > 0 && g.Skip(1).Any()).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        pages2 = [.. pages2.Select(p => duplicateTitles.Contains(p.Title) ? p with{ Title = string.Format(LocalizationManager.Current.Culture, Localization.UiStrings.aRz(), p.Title, p.SectionId) } : p)];
        // ToDictionary throws if two pages share an Id, so page ids must be unique.
        var byId = pages2.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var suppressed = new HashSet<string>(StringComparer.Ordinal);
        var positionOverride = new Dictionary<string, int>(StringComparer.Ordinal);
        // A page whose Replaces names an existing page takes that page's slot until the saved
        // order lists it. Only the first replacement in each group survives. The replaced page and
        // any later replacements are dropped.
        foreach(var group in pages2.Where(p => p.Replaces is {} replaced && byId.ContainsKey(replaced)).GroupBy(p => p.Replaces!, StringComparer.Ordinal))
        {
            var replacements = group.ToArray(); var resolved = replacements[0];
            foreach(var page in replacements.Skip(1)) suppressed.Add(page.Id);
            // The surviving replacement sorts at its own index once the saved order lists it, and
            // otherwise at the replaced page's index. Example: pages [A,B,C], C replaces A, order
            // empty: C takes position 0 and A is dropped, giving [C,B].
            suppressed.Add(group.Key); positionOverride[resolved.Id] = Array.FindIndex(pages2, candidate => candidate.Id == (order.Contains(resolved.Id) ? resolved.Id : group.Key));
        }
        var ordered = pages2.Select((p, i) => (Page: p, Position: positionOverride.TryGetValue(p.Id, out var position) ? position : i)).Where(t => !suppressed.Contains(t.Page.Id)).OrderBy(t => t.Position).Select(t => t.Page).ToArray();
        // If suppression leaves nothing, the unfiltered list is used instead.
        var result = ordered.Length != 0 ? ordered : pages2;
        if (all) return result;
        var visible = result.Where(p => ReadHiddenWidgetsSection().Value?.Contains(p.Id, StringComparer.Ordinal) != true).ToArray();
        // When every page is hidden, the first page is still shown, so the strip is never empty.
        return visible.Length == 0 ? [result[0]] : visible;
    }
    /// <summary>
    /// Shows or hides a page in the saved hidden list, leaving settings alone if that section is
    /// unreadable or from an unsupported version.
    /// </summary>
    void WristSetVisible(string id,bool visible)
    {
        var section=ReadHiddenWidgetsSection();if(section.Status is ConfigurationSectionStatus.Invalid or ConfigurationSectionStatus.UnsupportedVersion)return;
        // Ids that no longer match any page are dropped before saving.
        var all=AllWristPages;var hidden=(section.Value??[]).Where(hiddenId=>all.Any(p=>p.Id==hiddenId)).ToHashSet(StringComparer.Ordinal);
        if(visible) hidden.Remove(id);
        else if(all.Count(p=>!hidden.Contains(p.Id))<=1) return;else hidden.Add(id);
        // Ids are written sorted. Clearing wristPages and the layout caches forces BuildWristPages
        // to run again on the next access.
        Project.AdditionalData??= [];ConfigurationSections.Write(Project.AdditionalData,Localization.UiStrings.aRZ(),1,hidden.OrderBy(hiddenId=>hiddenId,StringComparer.Ordinal).ToArray(),HasValidIdList,null);wristPages=null;wristPageIndex=0;ResetPanelState();ClearLayoutCaches();wristHits.Clear();wristPainted=false;nextUi=0;
    }
    /// <summary>
    /// delta is the target slot index, not an offset. Out-of-range slots, unknown ids and no-op
    /// moves return without writing.
    /// </summary>
    void WristMovePage(string id,int delta)
    {
        var section=ReadWidgetOrderSection();if(section.Status is ConfigurationSectionStatus.Invalid or ConfigurationSectionStatus.UnsupportedVersion)return;var pages=AllWristPages;var index=Array.FindIndex(pages,p=>p.Id==id);if(index<0||delta<0||delta>=pages.Length||index==delta)return;
        // Example: [A,B,C] moving C to slot 0 gives [C,A,B]. Saved ids for pages not currently
        // present are appended so their entries survive.
        var list=pages.Select(p=>p.Id).ToList();list.RemoveAt(index);list.Insert(delta,id);var final=list.Concat((section.Value??[]).Where(orderId=>!list.Contains(orderId))).ToArray();Project.AdditionalData??= [];ConfigurationSections.Write(Project.AdditionalData,Localization.UiStrings.aRy(),1,final,HasValidIdList,null);
        wristPages=null;wristPageIndex=0;ResetPanelState();ClearLayoutCaches();wristHits.Clear();wristPainted=false;nextUi=0;
    }
    /// <summary>
    /// Turns a relative offset into an absolute slot for WristMovePage. Unknown ids do nothing.
    /// </summary>
    void WristMovePageRelative(string id,int delta){var index=Array.FindIndex(AllWristPages,p=>p.Id==id);if(index>=0)WristMovePage(id,index+delta);}
    /// <summary>
    /// Builds the page settings panel: a reorderable list with visibility toggles, plus a
    /// detail-height slider for the selected page if it supports details.
    /// </summary>
    CachedSizer WristPageContent(HudPainter painter)
    {
        var result=new StackPanel2();
        result.AddChild(new TextBlock2(Localization.UiStrings.aRz(),13,false,true));
        // Editing is allowed only while a section is Missing or Available. A stale selection falls
        // back to the first page.
        var pages=AllWristPages;var editable=ReadWidgetOrderSection().Status is ConfigurationSectionStatus.Missing or ConfigurationSectionStatus.Available;var hiddenEditable=ReadHiddenWidgetsSection().Status is ConfigurationSectionStatus.Missing or ConfigurationSectionStatus.Available;if(!pages.Any(p=>p.Id==wristRegistrySelection))wristRegistrySelection=pages[0].Id;
        var index=Array.FindIndex(pages,p=>p.Id==wristRegistrySelection);var id=pages[index].Id;
        // enabledCount lets a visible row's toggle be disabled when it is the only visible page.
        var enabledCount=pages.Count(p=>ReadHiddenWidgetsSection().Value?.Contains(p.Id,StringComparer.Ordinal)!=true);
        result.AddChild(new DraggableList(Localization.UiStrings.arA(),[.. pages.Select(p=>{var hidden=ReadHiddenWidgetsSection().Value?.Contains(p.Id,StringComparer.Ordinal)==true;return new HudPainter.ListRow(Id:p.Id,Title:p.Title,Selected:p.Id==wristRegistrySelection,Select:()=>{wristRegistrySelection=p.Id;nextUi=0;},Toggle:shown=>WristSetVisible(p.Id,shown),MoveTo:slot=>WristMovePage(p.Id,slot),Enabled:!hidden,Status:"",CanMove:editable,ToggleEnabled:hiddenEditable&&(hidden||enabledCount>1),Raw:false);})],settingsReorderHand>=0?settingsReorderItemId:null,46));
        if(!pages[index].SupportsDetails)return result;
        var details=CreateSliderRow(painter,LocalizationManager.Lookup(Localization.UiStrings.ara()),GetDetailHeightRatio(id),v=>SetDetailHeightRatio(id,v),GetDefaultDetailRatio(id),0.1,Localization.UiStrings.FO());
        var detailsEditable=ReadDetailSizesSection().Status is ConfigurationSectionStatus.Missing or ConfigurationSectionStatus.Available;
        // When detail sizes cannot be edited, the current ratio is shown as read-only text in
        // place of the slider.
        result.AddChild(new LabeledField(LocalizationManager.Lookup(Localization.UiStrings.ara()),detailsEditable?details:new TextBlock2(GetDetailHeightRatio(id).ToString(Localization.UiStrings.iu())+Localization.UiStrings.FO(),14,true,true),false,440,.45,true,LocalizationManager.Lookup(Localization.UiStrings.arB())));
        // The reset action is enabled only when a stored size exists for this page.
        result.AddChild(new ActionGrid([new ActionItem(LocalizationManager.Lookup(Localization.UiStrings.arb()),()=>SetDetailHeightRatio(id,null),false,detailsEditable&&ReadDetailSizesSection().Value?.ContainsKey(id)==true,true,Localization.UiStrings.Bx())],int.MaxValue,true));
        result.AddChild(new Divider());
        return result;
    }
    /// <summary>
    /// Three built-in pages, followed by whatever EnumerateExtensionWristPages yields.
    /// </summary>
    WristPage[] RawWristPages=>[..new[]{
        new WristPage(Localization.UiStrings.BatteryPageId(),Localization.UiStrings.arc(),_=>{},GetBatteryPageCount,GetWristBatteryPage,WristBattery){DefaultDetailHeightRatio=3},
        new WristPage(Localization.UiStrings.PerformancePageId(),Localization.UiStrings.ard(),_=>{},()=>1,()=>0,_=>{}){DefaultDetailHeightRatio=3},
        new WristPage(Localization.UiStrings.MediaPageId(),Localization.UiStrings.are(),_=>{},()=>1,()=>0,_=>{}){DefaultDetailHeightRatio=1.1578947368421053,SupportsDetails=false},
    }, ..EnumerateExtensionWristPages()];
    /// <summary>
    /// Includes hidden pages and is rebuilt on every access, unlike WristPages, which is cached
    /// until an edit clears wristPages.
    /// </summary>
    WristPage[] AllWristPages=>BuildWristPages(RawWristPages, true);
    WristPage[] WristPages=>wristPages??=BuildWristPages(RawWristPages);
    int DefaultWristPage=>0;
    int WristPageIndex=>WristPageAt(wristPanel);
    Rect WristPageBoundsFor(int width)=>new(28,WristStripTop(wristPanel),width-OpacityHeight,WristStripHeight);
    Rect WristPageBounds=>WristPageBoundsFor(WristUiWidth);
    Rect WristControlBounds=>new(0,0,WristUiWidth,WristUiHeight);
    /// <summary>
    /// Only the sign of delta matters: it moves one whole group, wrapping around. Example: 5 pages,
    /// 2 panels, 3 groups. Moving forward from group 2 gives (2+1+3)%3 = 0, so page 0 is shown.
    /// </summary>
    void AdjustWrist(int delta)
    {
        var direction=Math.Sign(delta);if(direction==0)return;
        ShowWrist((DefaultWristPage+(WristGroupIndex+direction+WristGroupCount)%WristGroupCount*WristPanelCount)%WristPages.Length);
    }
    void ShowWrist(int index)
    {
        // Clamps to a valid page index and closes any open panel details.
        wristPageIndex=Math.Clamp(index,0,WristPages.Length-1);ResetPanelState();nextUi=0;
    }
    void WristMedia(bool trigger)
    {
        // A new snapshot is detected by reference, and a UI update is requested only when it
        // changes.
        wristSystem?.SetOptions(Project.WristMediaEnabled,Project.SystemNotificationsEnabled,trigger);if(wristSystem?.Snapshot is{}state&&!ReferenceEquals(state,wristSystemState)){wristSystemState=state;nextUi=0;}
        if(!trigger)
        {
            // With trigger false, any active press is released and open details are closed.
            if(wristPressHand>=0)ReleasePress(true);
            if(wristPanels.Any(p=>p.DetailOpen))ResetPanelState();
        }
    }
    /// <summary>
    /// Ceiling division into pages of four, with at least one page. Example: 5 batteries give 2
    /// pages, and 0 give 1.
    /// </summary>
    int BatteryPageCount=>Math.Max(1,(wristBatteries.Length+4-1)/4);
    void WristBattery(int page)
    {
        page=Math.Clamp(page,0,BatteryPageCount-1);if(page==wristBatteryPage)return;wristBatteryPage=page;nextUi=0;
    }
    /// <summary>
    /// The current page is clamped first, in case the battery count has shrunk since it was set.
    /// </summary>
    void WristBatteryRelative(int delta)=>WristBattery(Math.Clamp(wristBatteryPage,0,BatteryPageCount-1)+delta);
    void WristSystem(SystemEvent command)
    {
        wristSystem?.EnqueueCommand(command);nextUi=0;
    }
    void CancelWristPress()
    {
        wristPressHand=-1;wristPressSurface=null;wristPressedControl=null;wristDragAxis=0;
        wristSeekPreview=-1;
    }
    /// <summary>
    /// Maps an x position to a 0..1 fraction of the control's width. Math.Max(1, …) avoids dividing
    /// by zero on empty bounds. Example: X=100, width 200, uX=150 gives 0.25. Point handlers get a
    /// fixed y of 0.5.
    /// </summary>
    void Dispatch(HitRegion control,float uX)
    {
        var value=(float)Math.Clamp((uX-control.Bounds.X)/Math.Max(1,control.Bounds.Width),0,1);
        if(control.ActivatePoint is{}point)point(value,.5f);else control.Activate(value);nextUi=0;
    }
    bool HandleWristTouchpad(int hand,ControllerState state,PointerHit? hit,double now)
    {
        // An active press stays on the panel where it began. Otherwise the panel is taken from the
        // hit's y in UI pixels, defaulting to 0.
        var panel=wristPressHand>=0?wristPressPanel:hit?.Kind==Localization.UiStrings.WristWindow()?WristPanelAt(hit!.Uv.Y*WristUiHeight):0;
        var handled=false;
        RunForPanel(panel,()=>handled=CommitWrist(hand,state,hit,now));
        return handled;
    }
    /// <summary>
    /// Handles one frame of controller input on the wrist and date surfaces. It returns true when
    /// the input is consumed.
    /// </summary>
    bool CommitWrist(int hand,ControllerState state,PointerHit? hit,double now)
    {
        bool dateHit;
        int uiWidth;
        int uiHeight;
        string? kind;
        if(wristPressHand>=0)
        {
            // While one hand holds a press, the other hand's input is swallowed only if it points
            // at a wrist window.
            if(hand!=wristPressHand){kind=hit?.Kind;return kind==Localization.UiStrings.WristWindow()||kind==Localization.UiStrings.WristDateWindow();}
            var surface=wristPressSurface;if(surface is null||!surface.Visible){ReleasePress(true);return true;}
            dateHit=ReferenceEquals(surface,wristDate);
            uiWidth=dateHit?WristDateUiWidth:WristUiWidth;
            uiHeight=dateHit?WristDateUiHeight:WristUiHeight;
            var hits=dateHit?wristDateHits:wristHits;
            var inDetails=!dateHit&&wristDetailOpen&&wristPressPoint.Y>=WristDetailsTop&&wristPressPoint.Y<WristDetailsTop+WristDetailHeight;
            var inWatch=!dateHit&&wristPressPoint.Y>=WristWatchTop;
            // Projects the pointer onto the pressed surface, centering and flipping y into UI
            // pixels. If the hit test fails, the last known point is kept.
            var last=wristLastPoint;if(MatrixMath.TryHitTest(state.PointerPose,surface.Pose,out var local,out _))last=wristLastPoint=new((local.X/surface.Width+.5f)*uiWidth,(.5f-local.Y/surface.Height)*uiHeight);
            var move=last-wristPressPoint;var control=wristPressedControl;
            if(control?.Continuous is true)
            {
                // A continuous control, such as a slider, tracks every frame while the trigger is
                // held. On release it gets one final dispatch.
                if(Math.Abs(last.X-wristPressPoint.X)>1.5f)wristDragAxis=1;
                if(state.Trigger){Dispatch(control,last.X);return true;}
                ReleasePress(false);PulseHaptic(hand);Dispatch(control,last.X);
                return true;
            }
            if(wristDragAxis==0)
            {
                // An axis locks once movement reaches 32 pixels and dominates: horizontal in the
                // watch strip for page swipes, vertical in the details area for scrolling.
                if(inWatch&&Math.Abs(move.X)>=32&&Math.Abs(move.X)>Math.Abs(move.Y))wristDragAxis=1;else if(inDetails&&Math.Abs(move.Y)>=32&&Math.Abs(move.Y)>Math.Abs(move.X))wristDragAxis=2;
            }
            if(!state.Trigger)
            {
                // Repaints replace the hit list, so the control is found again by label and bounds.
                var press=control is null?null:hits.FirstOrDefault(item=>item.Label==control.Label&&item.Bounds==control.Bounds);var axis=wristDragAxis;var preview=wristSeekPreview;var target=press is null?Rect.Empty:Rect.Inflate(press.Bounds,8,8);
                // Activation requires no locked drag axis, release on the same surface, and a
                // pointer within the control's bounds grown by 8 pixels.
                var activate=axis==0&&ReferenceEquals(hit?.Surface,surface)&&press is not null&&target.Contains(new Point(last.X,last.Y));
                ReleasePress(false);
                if(inDetails&&axis==2&&Math.Abs(move.Y)>=32)ScrollDetail(move.Y<0?1:-1);
                else if(inWatch&&axis==1&&Math.Abs(move.X)>=32)AdjustWrist(move.X<0?1:-1);
                else if(activate&&press is not null)
                {
                    PulseHaptic(hand);
                    // A preview of -1 means no seek preview is set, and it activates with 0.
                    if(press.ActivatePoint is{}point)point((float)Math.Clamp((last.X-press.Bounds.X)/press.Bounds.Width,0,1),(float)Math.Clamp((last.Y-press.Bounds.Y)/press.Bounds.Height,0,1));else press.Activate((float)Math.Max(0,preview));nextUi=0;
                }
            }
            return true;
        }
        kind=hit?.Kind;
        // New presses start only on wrist windows, and never while another drag, a grip or a busy
        // pointer is active.
        if(!(kind==Localization.UiStrings.WristWindow()||kind==Localization.UiStrings.WristDateWindow())||dragHand>=0||state.Grip||pointer.Busy)return false;
        dateHit=hit!.Kind==Localization.UiStrings.WristDateWindow();
        uiWidth=dateHit?WristDateUiWidth:WristUiWidth;
        uiHeight=dateHit?WristDateUiHeight:WristUiHeight;
        var locationUnmapped=new Point(hit.Uv.X*uiWidth,hit.Uv.Y*uiHeight);
        if(!dateHit&&!WristControlBounds.Contains(locationUnmapped))return false;
        // Uses the dominant stick axis. Vertical scroll is negated, so pushing up gives a negative
        // modifier.
        var modifier=Math.Abs(state.ScrollX)>Math.Abs(state.Scroll)?state.ScrollX:-state.Scroll;
        var watchDetails=!dateHit&&wristDetailOpen&&locationUnmapped.Y>=WristDetailsTop&&locationUnmapped.Y<WristDetailsTop+WristDetailHeight;
        var watchStrip = !dateHit && locationUnmapped.Y >= WristWatchTop;
        // Stick scrolling is rate-limited by ModifierTapMs. Since details end above WristWatchTop,
        // the two areas never overlap.
        if((watchDetails|watchStrip)&&!state.Trigger&&Math.Abs(modifier)>.3&&now>=wristScrollAt)
        {
            if(watchDetails&&Math.Abs(state.Scroll)>=Math.Abs(state.ScrollX))ScrollDetail(modifier>0?1:-1);else if(watchStrip)AdjustWrist(modifier>0?1:-1);
            wristScrollAt=now+ModifierTapMs;
        }
        // Acts only on the trigger's rising edge, and only if the pointer can be acquired for this
        // hand.
        if(state.Trigger&&!previousTrigger[hand])
        {
            if(pointer.TryAcquire(hand,null))
            {
                wristPressHand=hand;wristPressPanel=wristPanel;wristPressSurface=hit.Surface;wristPressPoint=wristLastPoint=new((float)locationUnmapped.X,(float)locationUnmapped.Y);wristPressedControl=HudPainter.FindHitAt(dateHit?wristDateHits:wristHits,hit.Uv.X,hit.Uv.Y,uiWidth,uiHeight);wristDragAxis=0; wristSeekPreview=-1;
                // Continuous controls respond at once to the press point, before any movement.
                if(wristPressedControl?.Continuous is true)Dispatch(wristPressedControl,(float)locationUnmapped.X);
            }
        }
        return true;
    }
    /// <summary>
    /// Valid stored counts are 1 to 3.
    /// </summary>
    ConfigurationSectionRead<int> WristPanelCountSection=>ConfigurationSections.Read<int>(Project.AdditionalData!,Localization.UiStrings.arF(),1,value=>value is >= 1 and <= 3,null);
    int WristPanelCount
    {
        get
        {
            JsonElement element=default;
            // The section is parsed again only when the raw stored element differs from the last
            // one seen. Any status other than Available gives 1.
            Project.AdditionalData?.TryGetValue(Localization.UiStrings.arF(), out element);if(!element.Equals(wristPanelCountSource)){wristPanelCountSource=element;var section=WristPanelCountSection;wristPanelCountValue=section?.Status==ConfigurationSectionStatus.Available?section.Value:1;}
            return wristPanelCountValue;
        }
    }
    void SetWristPanelCount(int count)
    {
        // Unreadable or unsupported settings are left untouched. Other counts are clamped to 1..3,
        // and an unchanged count writes nothing.
        if(WristPanelCountSection.Status is ConfigurationSectionStatus.Invalid or ConfigurationSectionStatus.UnsupportedVersion)return;
        count=Math.Clamp(count,1,3);
        if(count==WristPanelCount)return;
        Project.AdditionalData??= [];ConfigurationSections.Write(Project.AdditionalData,Localization.UiStrings.arF(),1,count,value=>value is >= 1 and <= 3,null);
        if(wristPressHand>=0)ReleasePress(true);
        ResetPanelState();wristPainted=false;
        ClearLayoutCaches();
        nextUi=0;
    }
    /// <summary>
    /// A negative wristPageIndex means the default page.
    /// </summary>
    int WristFirstPageIndex=>wristPageIndex>=0 ? Math.Clamp(wristPageIndex,0,WristPages.Length-1) : DefaultWristPage;
    /// <summary>
    /// Ceiling division. Example: 5 pages in 2 panels give 3 groups.
    /// </summary>
    int WristGroupCount=>(WristPages.Length+WristPanelCount-1)/WristPanelCount;
    int WristGroupIndex=>(WristFirstPageIndex-DefaultWristPage+WristPages.Length)%WristPages.Length/WristPanelCount;
    /// <summary>
    /// Wraps around the list, so with 5 pages and 2 panels the last group shows page 4, then page
    /// 0.
    /// </summary>
    int WristPageAt(int panel)=>(WristFirstPageIndex+panel)%WristPages.Length;
    /// <summary>
    /// An open detail area adds 16, 24 and 12 pixels of padding around the page's detail height.
    /// Closed panels take 0.
    /// </summary>
    int WristDetailHeightFor(int panel)=>wristPanels[panel].DetailOpen?16+24+GetDetailHeight(WristPages[WristPageAt(panel)].Id)+12:0;
    int WristProjectionHeaderGap=>(int)Math.Round(124*WristUiWidth/SettingsSwitchDuration);
    int WristDetailOffset(int panel)
    {
        var y=0;
        // Sums the open detail areas above this panel, each followed by an 8-pixel gap.
        for(var i=0;i<panel;i++)if(wristPanels[i].DetailOpen)y+=WristDetailHeightFor(i)+8;
        return y;
    }
    int WristDetailsBottom
    {
        get
        {
            var height=0;
            for(var i=0;i<WristPanelCount;i++)if(wristPanels[i].DetailOpen)height+=WristDetailHeightFor(i)+8;
            // Drops the trailing gap. Example: open heights 100 and 60 give 100+8+60+8-8 = 168.
            return height>0?height-8:0;
        }
    }
    /// <summary>
    /// With no details open the strip starts at 0. Otherwise it starts below them, after an 8-pixel
    /// gap or the projection header gap.
    /// </summary>
    int WristWatchTop=>WristDetailsBottom<=0?0:WristDetailsBottom+(FlatWristPresentation?8:WristProjectionHeaderGap);
    int WristWatchBodyHeight=>WristUiHeight-WristWatchTop;
    /// <summary>
    /// v is a 0..1 fraction of the UI height, unlike WristPanelAt, which takes pixels.
    /// </summary>
    bool IsInWristProjectionGap(double v) { if (FlatWristPresentation || WristDetailsBottom <= 0) return false; var y = v * WristUiHeight; return y >= WristDetailsBottom && y < WristWatchTop; }
    int WristStripTop(int panel)
    {
        var y=WristWatchTop+(FlatWristPresentation?FlatWristPageTop:8);
        // Panel strips stack downward, each WristStripHeight tall with 4 pixels between them.
        for(var i=0;i<panel;i++)y+=WristStripHeight+4;
        return y;
    }
    int WristPanelAt(double v)
    {
        // Detail areas are checked first, with 4 pixels of slack into the following gap.
        if(v<WristDetailsBottom)for(var i=0;i<WristPanelCount;i++)if(wristPanels[i].DetailOpen&&v<WristDetailOffset(i)+WristDetailHeightFor(i)+4)return i;
        // Strips are scanned from the bottom up, so a point above the first strip falls through to
        // panel 0.
        for(var i=WristPanelCount-1;i>0;i--)
            if(v>=WristStripTop(i))return i;
        return 0;
    }
}
