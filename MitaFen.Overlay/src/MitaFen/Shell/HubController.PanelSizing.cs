/*
 * Runs a scripted check of toolbar, opacity bubble, pin and close behaviour on a widget window. It
 * also traces the timing of the opening animation, picks a docking spot for a dragged window, and
 * maps window keys to panel states, default layouts, size limits, pixel scales and saved layouts.
 * The scenario steps simulated hands through increasing timestamps and re-reads hub state after
 * each refresh. The docking search reads the current layout candidate so that a target already
 * being previewed is favoured. The special windows (settings, keyboard, source, widget menu) take
 * their layout from Project, which SyncLayoutsWithProject reapplies when Project changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using Valve.VR;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;
sealed partial class HubController : IHeadsetSession,IDisposable
{
/// <summary>
/// Each step sets hands[0], advances time through ApplyScaleAndRefresh with a larger timestamp, and
/// reports a condition to check. Later steps reuse m.bar, which is captured at the pin step, so the
/// steps must stay in this order.
/// </summary>
void RunPreviewScenario(string windowKey,WidgetView widgetView,Action<bool,string> check,Action<System.Windows.Media.Imaging.BitmapSource,string> saveImage)
{
var m=new PointerHitTester{Host=this,save=saveImage,key=windowKey,view=widgetView};
// Collapsing the toolbar first means the hover, drag and pin checks start from a hidden bar.
m.view.Toolbar.Expanded=false;m.ApplyScaleAndRefresh(2000);
hands[0]=CreateCenteredPointer(m.view.Surface,280,140);m.ApplyScaleAndRefresh(2100);
check(m.view.Toolbar.Surface is not{Visible:true},Localization.UiStrings.aJL());
// A grip begins a drag of the window, and during the drag the toolbar must show without taking
// input.
hands[0]=hands[0]with{Grip=true};BeginDrag(0,m.key,null);m.ApplyScaleAndRefresh(2100);
check(m.view.Toolbar.Surface is{Visible:true,Interactive:false},Localization.UiStrings.aJl());
hands[0]=hands[0]with{Grip=false};EndDrag();m.ApplyScaleAndRefresh(2110);
// Single throws unless exactly one pin hit exists, so the toolbar layout must keep one pin button.
m.bar=m.view.Toolbar.Surface;m.view.Toolbar.Hits.Single(DelegateCache.Instance.IsToolbarPinHit).Activate(0f);m.ApplyScaleAndRefresh(2111);
check(m.bar.Visible&&m.bar.Interactive,Localization.UiStrings.aJM());m.SaveBitmap(m.bar,Localization.UiStrings.aJm());
// Places the pointer 0.005 below the bar's bottom edge and 0.5 along local Z, just outside the
// bar, where nothing may be hit.
hands[0]=new(1u,true,MatrixMath.Translate(m.view.Surface.Pose,0,-m.view.Surface.Height/2-.005f,.5f),false,false,0f,true,false,0f,false,false,null,true,null,null,false,false,false);m.ApplyScaleAndRefresh(2150);
check(m.bar.Visible&&FindHitTarget(hands[0],null)is null,Localization.UiStrings.aJN());
// A temporary settings surface is placed 0.2 along the pointer's local -Z so it must win the hit
// test, and it is hidden again afterwards.
settings=new OverlaySurface(Localization.UiStrings.aJn(),62u);
settings.UploadBitmap(new HudPainter(200,80,true,default(Point?),false,2,null,null,Localization.UiStrings.Bx(),0d,null).RenderBitmap());settings.SetPlacement(MatrixMath.Translate(hands[0].PointerPose,0,0,-.2f),.25f,1f);settings.SetVisible(true);settings.Interactive=true;
m.ApplyScaleAndRefresh(2160);check(FindHitTarget(hands[0],null)?.Kind==Localization.UiStrings.SettingsWindow(),Localization.UiStrings.aJO());
settings.SetVisible(false);settings.Interactive=false;

// Nine widget entries (ids 1 to 9) fill the expanded toolbar so its size and hit layout can be
// checked.
hands[0]=CreateCenteredPointer(m.view.Surface,280,140);m.ApplyScaleAndRefresh(2170);var c=Enumerable.Range(1,9).Select(DelegateCache.Instance.CreateWidgetEntry).ToArray();
m.view.Toolbar.Expanded=true;m.bar.UploadBitmap(RenderToolbar(m.key,m.view,c));var bl=ViewToolbarSize(m.view,c);m.bar.SetPlacement(ComputePanelPose(m.key,m.view,bl.Item2),bl.Item1/800f,1f);
// The expanded bar must be 0.055 high within 1e-5, and every hit region must resolve to a single
// hit.
check(Math.Abs(m.bar.Height-.055f)<.00001&&m.view.Toolbar.Hits.All(m.IsSingleHitAt),Localization.UiStrings.aJo());
ToggleOpacityTarget(m.key);

// Inverting the bar pose turns the bubble's world position into bar-local coordinates.
UpdateOpacityBubble();Matrix4x4.Invert(m.bar.Pose,out var br);var l=Vector3.Transform(opacityBubble.Pose.Translation,br);
// Turns the opacity button's pixel centre into a bar-local X offset. For example, a centre of 600
// on a logical width of 800 with a bar width of 0.4 gives (0.75-0.5)*0.4=0.1.
var opacityBounds=m.view.Toolbar.Hits.Single(DelegateCache.Instance.IsOpacityHit).Bounds;var e=(float)((opacityBounds.X+opacityBounds.Width/2)/m.bar.LogicalWidth-.5)*m.bar.Width;
// The bubble must sit centred under the button, with its top 0.0075 below the bar's bottom edge.
check(Math.Abs(l.X-e)<.00001&&Math.Abs(l.Y+m.bar.Height/2+opacityBubble.Height/2+.0075f)<.00001,Localization.UiStrings.aJP());

ClearOpacityTarget(null);
m.view.Toolbar.Expanded=false;m.view.Toolbar.Painted=Localization.UiStrings.Bx();m.ApplyScaleAndRefresh(2180);var o=m.view.Toolbar.Hits.Single(DelegateCache.Instance.IsOpacityHit);
hands[0]=CreateCenteredPointer(m.bar,o.Bounds.X+16,o.Bounds.Y+16);m.ApplyScaleAndRefresh(2200);
// Pointing 16 pixels into the opacity button must target the linked key of the window.
check(FindHitTarget(hands[0],null)?.Kind==MapToLinkedKey(m.key),Localization.UiStrings.aJp());ToggleOpacityTarget(m.key);
m.ApplyScaleAndRefresh(2300);var x=(float)((o.Bounds.X+o.Bounds.Width/2)/m.bar.LogicalWidth-.5)*m.bar.Width;
// 0.00375 is half the 0.0075 gap between bar and bubble, so this pointer sits in the gap and must
// hit nothing while both stay visible.
hands[0]=new(1u,true,MatrixMath.Translate(m.bar.Pose,x,-m.bar.Height/2-.00375f,.5f),false,false,0f,true,false,0f,false,false,null,true,null,null,false,false,false);
m.ApplyScaleAndRefresh(2350);check(m.bar.Visible&&opacityBubble.Visible&&FindHitTarget(hands[0],null)is null,Localization.UiStrings.aJQ());
hands[0]=CreateCenteredPointer(opacityBubble,150,30);m.ApplyScaleAndRefresh(2400);
check(m.bar.Visible&&opacityBubble.Visible&&FindHitTarget(hands[0],null)?.Kind==Localization.UiStrings.OpacityBubble(),Localization.UiStrings.aJR());
var slider=opacityHits.Single();
// Pressing at 75% of the slider's width is expected to set the window opacity to 0.75.
hands[0]=CreateCenteredPointer(opacityBubble,slider.Bounds.X+slider.Bounds.Width*.75,slider.Bounds.Y+20)with{Trigger=true};
// Clearing waitForRelease and setting previousTrigger to false makes the press count as a new
// trigger edge. Setting previousTrigger to true before the next call lets the release register.
Array.Clear(waitForRelease);previousTrigger[0]=false;ProcessHands(2500,null,true);previousTrigger[0]=true;
hands[0]=hands[0]with{Trigger=false};ProcessHands(2600,null,true);
// The overlay alpha is read back from OpenVR, so the check covers the value applied to the runtime
// as well as the stored Opacity.
m.ApplyScaleAndRefresh(2700);var alpha=0f;OpenVR.Overlay.GetOverlayAlpha(m.view.Surface.Handle,ref alpha);
check(m.view.Opacity==.75&&Math.Abs(alpha-.75)<.001,Localization.UiStrings.aJr());m.SaveBitmap(opacityBubble,Localization.UiStrings.aJS());
// Moves the pointer far from every surface. The bar and bubble must still show at 2800 and be
// hidden by 5901.
hands[0]=hands[0]with{Pose=Matrix4x4.CreateTranslation(5,-100,-1)};
m.ApplyScaleAndRefresh(2800);check(m.bar.Visible&&opacityBubble.Visible,Localization.UiStrings.aJs());
m.ApplyScaleAndRefresh(5901);check(!m.bar.Visible&&!m.bar.Interactive&&!opacityBubble.Visible,Localization.UiStrings.aJT());

// A pinned window with the gesture hidden stays visible but takes no input, and the pointer must
// neither target nor engage it.
m.view.Pinned=true;gesture.Hide();m.ApplyScaleAndRefresh(6100);var pointer=CreateCenteredPointer(m.view.Surface,280,140);
check(m.view.Surface.Visible&&!m.view.Surface.Interactive&&FindHitTarget(pointer,null)?.Kind!=m.key&&!HandEngagedBy(0,FindHitTarget(pointer,null)),Localization.UiStrings.aJt());
m.view.Pinned=false;m.ApplyScaleAndRefresh(6200);check(!m.view.Surface.Visible&&m.view.Open,Localization.UiStrings.aJU());
// A head-follow double grab, once committed and completed, must bring the unpinned window back as
// visible and interactive.
gesture.DoubleGrab(FollowTarget.Head);gesture.CommitPreview();projection.Complete();
hands[0]=pointer;m.ApplyScaleAndRefresh(6300);check(m.view.Surface.Visible&&m.view.Surface.Interactive&&!m.bar.Visible,Localization.UiStrings.aJu());
ShowWindowToolbar(m.key,6300d);m.ApplyScaleAndRefresh(6300);
m.view.Toolbar.Hits.Single(DelegateCache.Instance.IsCloseHit).Activate(0f);m.ApplyScaleAndRefresh(6400);
check(!m.view.Open&&!m.view.Surface.Interactive&&!m.bar.Visible,Localization.UiStrings.aJV());

// For each toolbar edge 0 to 3, the opacity bubble for the frame window is placed against the
// workspace action bar and the gap between them is measured.
foreach(var edge in new[]{0,1,2,3}){
// The action surface is created only once and then reused for later edges.
Active.ToolbarEdge=edge;workspaceActions??=new OverlaySurface(Localization.UiStrings.aJv(),26u);
workspaceActions.UploadBitmap(RenderWorkspaceActions());workspaceActions.SetPlacement(Matrix4x4.CreateTranslation(2,-100,-2),ActionBarWidth/800f,1f);workspaceActions.SetVisible(true);workspaceActions.Interactive=true;
ToggleOpacityTarget(Localization.UiStrings.FrameWindow());UpdateOpacityBubble();
Matrix4x4.Invert(workspaceActions.Pose,out var inverse);var local=Vector3.Transform(opacityBubble.Pose.Translation,inverse);
var gap=edge switch{0=>local.Y-opacityBubble.Height/2-workspaceActions.Height/2,1=>local.Y+opacityBubble.Height/2+workspaceActions.Height/2,2=>local.X+opacityBubble.Width/2+workspaceActions.Width/2,_=>local.X-opacityBubble.Width/2-workspaceActions.Width/2};
// Gives ±6/800, about 0.0075. Edges 0 and 3 expect a positive signed gap and edges 1 and 2 a
// negative one, matching the signs in the switch above.
var expected=(edge==0||edge==3?1:-1)*6/800f;
check(Math.Abs(gap-expected)<.00001,Localization.UiStrings.aJW()+edge);
check(FindHitTarget(CreateCenteredPointer(opacityBubble,100,30),null)?.Kind==Localization.UiStrings.OpacityBubble(),Localization.UiStrings.aJw()+edge);
m.SaveBitmap(opacityBubble,Localization.UiStrings.aJX()+edge);ClearOpacityTarget(null);}
workspaceActions.SetVisible(false);
}
/// <summary>
/// When preview turns on, opens a 750-unit trace window and resets the counters. The per-tick
/// timing accumulators are zeroed on every call, so this must run once per tick before any timings
/// are added.
/// </summary>
void UpdateOpeningTrace(double now,bool preview,bool renderable){if(preview&&!openingWasPreview){openingTraceUntil=now+750;openingSamples=openingReports=0;}openingWasPreview=preview;traceOpening=(preview||renderable)&&now<openingTraceUntil;openingOutlineMs=openingCaptureMs=openingOutlineBuildMs=openingOutlineUploadMs=0;}
/// <summary>
/// Logs at most 8 reports per trace window. The first sample is always logged, later ones only when
/// the tick exceeds 1000/max(60,HeadsetHz) ms, for example 11.1 ms at 90 Hz. The last value is time
/// spent outside outline and capture, clamped at 0.
/// </summary>
void ReportOpeningTiming(){if(!traceOpening)return;var ms=Stopwatch.GetElapsedTime(openingTickStart).TotalMilliseconds;if(openingReports<8&&(openingSamples==0||ms>1000/Math.Max(60,HeadsetHz))){openingReports++;log(FormattableString.Invariant(FormattableStringFactory.Create(Localization.UiStrings.aJx(),openingSamples,gesture.Phase,ms,openingOutlineMs,openingOutlineBuildMs,openingOutlineUploadMs,openingCaptureMs,Math.Max(0d,ms-openingOutlineMs-openingCaptureMs))));}openingSamples++;}
/// <summary>
/// Scores every side of every other visible window by the distance from the screen point to the
/// edge box there, and returns the lowest score whose box overlaps no occupied box. Returns null if
/// none fits. layoutEdgeSlide is set in every case and is 0 when nothing is found.
/// </summary>
DockPreview FindDockPreview(HubWindow moving,double screenX,double screenY)
{var search=new DockSearchContext{moving=moving};DockPreview best=null;double bestDistance=double.MaxValue;var bestAlignment=0d;
// ToDictionary throws if two presented windows share an id.
var occupied=Active.Windows.Where(Active.Presents).ToDictionary(w=>w.Id,w=>new LayoutBox(w.X,w.Y,w.Width,w.Height));
// For left and right sides this is the Y offset of a moving window centred on the point from the
// target's centre, and for top and bottom it is the X offset.
double center(LayoutBox b,bool horizontal)=>horizontal?screenY+layoutHeight/2-b.Y-b.Height/2:screenX+layoutWidth/2-b.X-b.Width/2;
foreach(var bounds in Active.Windows.Where(search.IsOtherVisible))foreach(DockSide side in Enum.GetValues<DockSide>()){var candidate=new DockCandidateContext{MovingFilter=search};var b=occupied[bounds.Id];
var horizontal=side is DockSide.Left or DockSide.Right;
var center0=center(b,horizontal);var exact=Workspace.EdgeBox(b,layoutWidth,layoutHeight,side,center0,Active.Gap,layoutAlignDistance);
var d=Math.Sqrt(Math.Pow(exact.X-screenX,2)+Math.Pow(exact.Y-screenY,2));
var existingPreview=layoutCandidate;var sameTarget=existingPreview is not null&&existingPreview.Target==bounds.Id&&existingPreview.Side==side;
// The previewed target and side gets layoutTargetBias taken off its score, so another spot
// replaces it only when clearly nearer. Ties keep the first spot found.
var score=d-(sameTarget?layoutTargetBias:0);if(score>=bestDistance)continue;
// Keeps the box already previewed when it has the same size and lies within half
// layoutAlignDistance of the new box, so small pointer moves do not shift it.
if(sameTarget&&layoutCandidate.Boxes.TryGetValue(search.moving.Id,out var current)&&Math.Abs(current.Width-layoutWidth)<.001&&Math.Abs(current.Height-layoutHeight)<.001&&Math.Abs(current.X-exact.X)<layoutAlignDistance*.5&&Math.Abs(current.Y-exact.Y)<layoutAlignDistance*.5)exact=current;
var box=exact;
// Shrinking by 0.1 on each side stops boxes that only share an edge from counting as overlapping,
// and Math.Max keeps the size non-negative.
candidate.rect=new Rect(box.X+.1,box.Y+.1,Math.Max(0,box.Width-.2),Math.Max(0,box.Height-.2));
if(occupied.Any(candidate.Overlaps))continue;
bestDistance=score;
// The preview gets its own copy of occupied, so adding the moving box does not change the
// dictionary used for later overlap tests.
var p=new DockPreview(bounds.Id,side,new Dictionary<Guid,LayoutBox>(occupied),0,0);
p.Boxes[search.moving.Id]=exact;best=p;
// Offset of the moving box from centred along the target's edge. For example, target Y 100, height
// 300, layoutHeight 200 and exact.Y 150 gives 150-100-50=0.
bestAlignment=horizontal?exact.Y-b.Y-(b.Height-layoutHeight)/2:exact.X-b.X-(b.Width-layoutWidth)/2;}
layoutEdgeSlide=bestAlignment;return best;}
/// <summary>
/// Matches the fixed views by reference in this order. Widget and content views map to their ids,
/// and anything else falls back to the frame window key.
/// </summary>
string ResolveWindowTarget(PanelState view)=>view==dialogView?Localization.UiStrings.Dialog():view==helpView?Localization.UiStrings.Help():view==settingsView?Localization.UiStrings.SettingsWindow():view==keyboardView?Localization.UiStrings.KeyboardWindow():view==sourceView?Localization.UiStrings.SourceWindow():view==widgetMenuView?Localization.UiStrings.WidgetMenu():view is WidgetView widget?WindowTarget.Widget(widget.Definition.Id):view is ContentWindowState content?WindowTarget.Content(content.Content.Id):Localization.UiStrings.FrameWindow();
/// <summary>
/// Keys found by surfaces win. Otherwise layouts are synced first so a special view returns with
/// Project's sizes, and unknown keys give null.
/// </summary>
PanelState GetViewForKey(string key)
{if(surfaces(key)is{} places)return places;SyncLayoutsWithProject();return key==Localization.UiStrings.SettingsWindow()?settingsView:key==Localization.UiStrings.KeyboardWindow()?keyboardView:key==Localization.UiStrings.SourceWindow()?sourceView:key==Localization.UiStrings.WidgetMenu()?widgetMenuView:null;}
/// <summary>
/// Runs only when Project differs from the last project applied. It then rewrites size, scale and
/// opacity of the four special views, marks them dirty and bumps Generation.
/// </summary>
void SyncLayoutsWithProject()
{if(windowLayoutProject==Project)return;windowLayoutProject=Project;
// Saved layouts take precedence over the defaults. Settings height is 560 times SettingsScale
// clamped to 0.8 to 2, so a scale of 1.5 gives 840. The widget menu uses WidgetPickerHeight only
// when it is positive.
foreach(string key in new[]{Localization.UiStrings.SettingsWindow(),Localization.UiStrings.KeyboardWindow(),Localization.UiStrings.SourceWindow(),Localization.UiStrings.WidgetMenu()}){var bh=key==Localization.UiStrings.SettingsWindow()?settingsView:key==Localization.UiStrings.KeyboardWindow()?keyboardView:key==Localization.UiStrings.SourceWindow()?sourceView:widgetMenuView;var defaultLayout=key==Localization.UiStrings.SettingsWindow()?new WindowLayoutState(1000,(int)Math.Round(560*Math.Clamp(Project.SettingsScale,.8,2)),1,1):key==Localization.UiStrings.KeyboardWindow()?new WindowLayoutState(KeyboardWidth,KeyboardHeight,Project.KeyboardScale,1):key==Localization.UiStrings.SourceWindow()?new WindowLayoutState(760,(int)Math.Round(550*Math.Clamp(Project.SettingsScale,.65,1.6)),1,1):new WindowLayoutState(WidgetWidth,Project.WidgetPickerHeight>0?Project.WidgetPickerHeight:WidgetHeight,1,1);var state=Project.WindowLayouts.GetValueOrDefault(key)??defaultLayout;
bh.LayoutWidth=state.Width;bh.LayoutHeight=state.Height;bh.Scale=state.Scale;bh.Opacity=state.Opacity;bh.Dirty=true;bh.Generation++;}}
bool IsWindowOpen(string key)=>surfaces(key)is{} places?places.Open:key==Localization.UiStrings.SettingsWindow()?settingsOpen:key==Localization.UiStrings.KeyboardWindow()?keyboardOpen:key==Localization.UiStrings.SourceWindow()?sourcePicker!=Localization.UiStrings.Bx():key==Localization.UiStrings.WidgetMenu()&&widgetMenuOpen;
/// <summary>
/// A key found by surfaces is closed. Otherwise the workspace is reset and the matching special
/// window is ended or hidden, along with its toolbar.
/// </summary>
void ToggleWindow(string key){if(surfaces(key)is not null){CloseWindow(key);return;}ResetWorkspace();
if(key==Localization.UiStrings.SettingsWindow()){EndSourcePicker();settingsOpen=false;}
else if(key==Localization.UiStrings.KeyboardWindow())HideKeyboard();
else if(key==Localization.UiStrings.SourceWindow())EndSourcePicker();
else if(key==Localization.UiStrings.WidgetMenu())widgetMenuOpen=false;
var bh=ResolvePanel(key);if(bh is not null)HideToolbar(bh);
// Both hands must release before they can act again, so a held trigger does not hit whatever is
// now under it.
waitForRelease[0]=waitForRelease[1]=true;nextUi=0;}
int GetLayoutWidth(string key,PanelState view)=>key==Localization.UiStrings.KeyboardWindow()?KeyboardWidth:view is ContentWindowState?WidgetWidth:view.LayoutWidth;
/// <summary>
/// Content windows keep their aspect ratio at a width of 560, with a minimum of 1. A 1920x1080
/// content gives 315.
/// </summary>
int GetLayoutHeight(string key,PanelState view)=>key==Localization.UiStrings.KeyboardWindow()?KeyboardHeight:view is ContentWindowState content?Math.Max(1,(int)Math.Round(560*content.Content.Height/content.Content.Width)):view is WidgetView widget?GetWidgetHeight(widget):view.LayoutHeight;
/// <summary>
/// Once a frame has been uploaded, the surface's logical size is used instead of the layout size.
/// </summary>
int GetSurfaceWidth(string key,PanelState view)=>view.Surface is{Frames:>0}o?o.LogicalWidth:GetLayoutWidth(key,view);int GetSurfaceHeight(string key,PanelState view)=>view.Surface is{Frames:>0}o?o.LogicalHeight:GetLayoutHeight(key,view);
/// <summary>
/// The base scale comes from the hand panel or content width divided by 560, or else a fixed value
/// per key, and is then multiplied by the panel scale.
/// </summary>
float GetPixelScale(string key,PanelState view)=>((view is ContentWindowState content?(float)(FindHandPanel(key)?.Width??content.Width)/560:FindHandPanel(key) is{} panel?ResolvePanelScale(key,view,panel):key==Localization.UiStrings.SettingsWindow()?.0009f:key==Localization.UiStrings.SourceWindow()?.00094736845f:key==Localization.UiStrings.KeyboardWindow()?6e-4f:key==Localization.UiStrings.Help()?.001125f:.0011607142857142858f))*(float)GetPanelScale(key,0);
/// <summary>
/// When resizing from the top-left and not docked, the pose moves by half the size change in metres
/// (+X, -Y), keeping that corner fixed while the centre follows the new size.
/// </summary>
Matrix4x4 GetResizedPose(string key,PanelState view)=>GetPanelPose(key,view.ResizeFromTopLeft&&!panelDocks.Links.ContainsKey(key)?MatrixMath.Translate(view.Pose,GetPixelScale(key,view)*(GetSurfaceWidth(key,view)-GetLayoutWidth(key,view))/2f,-GetPixelScale(key,view)*(GetSurfaceHeight(key,view)-GetLayoutHeight(key,view))/2f,0):view.Pose);
(int Min,int MinHeight,int Max,int MaxHeight)GetSizeLimits(string key,PanelState view)=>key==Localization.UiStrings.SettingsWindow()?(640,NoticeWidth,1600,1280):key==Localization.UiStrings.SourceWindow()?(480,320,1280,1120):key==Localization.UiStrings.WidgetMenu()?(298,228,1084,714):key==Localization.UiStrings.Help()?(480,384,1280,1120):view is WidgetView?WindowSizePolicy.WidgetLimits:(GetLayoutWidth(key,view),GetLayoutHeight(key,view),GetLayoutWidth(key,view),GetLayoutHeight(key,view));
WidgetLayoutSize GetLayoutSize(string key,PanelState view)
{if(view is ContentWindowState)return new(GetLayoutWidth(key,view),GetLayoutHeight(key,view));
if(!IsSpecialTarget(key)&&view is WidgetView panel)return GetWidgetLayoutSize(panel,HasHandPanel(key));
var(minimumWidth,minimumHeight,maxWidth,maxHeight)=GetSizeLimits(key,view);var(width,height)=key==Localization.UiStrings.SettingsWindow()?(1000,WidgetWidth):key==Localization.UiStrings.SourceWindow()?(760,550):key==Localization.UiStrings.KeyboardWindow()?(KeyboardWidth,KeyboardHeight):key==Localization.UiStrings.Help()?(800,640):(WidgetWidth,WidgetHeight);
// Only resizable presentations pass their defaults through WindowSizePolicy.Default with the size
// limits, and all others keep the fixed size.
return ClassifyPresentation(key).CanResizeArea?new(WindowSizePolicy.Default(width,minimumWidth,maxWidth),WindowSizePolicy.Default(height,minimumHeight,maxHeight)):new(width,height);}
/// <summary>
/// Hand-panel bindings store body size and scale, content windows keep only scale, and special keys
/// write to Project.WindowLayouts. The frame window and keys found by surfaces are not saved.
/// </summary>
void SaveLayoutState(string key,PanelState view)
{if(key==Localization.UiStrings.FrameWindow()||surfaces(key)is not null)return;if(FindHandPanel(key) is{} binding){if(view is not ContentWindowState)binding.BodySize=new(GetLayoutWidth(key,view),GetLayoutHeight(key,view));binding.Scale=view.Scale;return;}
if(view is ContentWindowState content){content.State.Scale=view.Scale;return;}if(IsSpecialTarget(key)){Project.WindowLayouts[key]=new WindowLayoutState(GetLayoutWidth(key,view),GetLayoutHeight(key,view),view.Scale,view.Opacity);if(key==Localization.UiStrings.KeyboardWindow())Project.KeyboardScale=view.Scale;}
else if(view is WidgetView panel)UseLiveSize(panel);}
/// <summary>
/// Besides the view's own flag, the widget menu and source window have separate repaint triggers,
/// and nextUi is reset to 0.
/// </summary>
void MarkViewDirty(string key,PanelState view)
{view.Dirty=true;if(key==Localization.UiStrings.WidgetMenu())widgetMenuDirty=true;if(key==Localization.UiStrings.SourceWindow())sourcePaintAt=0;nextUi=0;
}
/// <summary>
/// The resize chevrons highlight only when the hovered key is this one and hoverUv, scaled to
/// pixels, lies in the handle rectangle. Aligned edges are drawn first, then blocked edges.
/// </summary>
void ApplyRenderState(HudPainter panel,string key,PanelState view){var width=GetLayoutWidth(key,view);var height=GetLayoutHeight(key,view);panel.DrawChevrons(ResizeHandleRect(width,height),hoverKind==key&&ResizeHandleRect(width,height).Contains(new Point(hoverUv.X*width,hoverUv.Y*height)));panel.DrawEdges(width,height,view.ResizeAlignedEdges,false);panel.DrawEdges(width,height,view.ResizeBlockedEdges,true);}
}
