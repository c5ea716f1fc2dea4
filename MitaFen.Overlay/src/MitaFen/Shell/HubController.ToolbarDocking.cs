/*
 * Builds the toolbar settings page and controls where the action bar docks and how toolbar panels
 * are placed. PopulateToolbar reads the selection fields (toolbarSettingsSlot,
 * toolbarSettingsPanel, toolbarSettingsAdding, toolbarSettingsDelete), and CreateNewPanel and
 * ShowWidgetPanel write them. A drag runs BeginToolbarDrag, then UpdateToolbarDrag on each frame,
 * then CommitToolbarPreview or ClearToolbarPreview; only the commit writes to Active.
 * RefreshToolbarPlacements rebuilds the dock panel states and bumps toolbarLayoutRevision when the
 * workspace, panel shapes or shelf visibility change. PlaceToolbarPanel re-solves a slot only when
 * its obstacles, request, scope or that revision differ, then eases the bar to the new slot over
 * 180 ms.
 */
using System.Linq;

namespace MitaFen.Shell;
internal sealed partial class HubController
{
 //Lists the toolbar panels of the current slot with their entries and add/remove controls.
 private void PopulateToolbar(global::Widgets.StackPanel2 page, System.Func<string,System.Action,bool,bool,global::App.Controls.ActionItem> button, System.Action<global::Widgets.StackPanel2,global::App.Controls.ActionItem[]>addActions, global::App.Host.ToolbarSnapshot snapshot)
 {
  // customContent is true when the current slot equals the same UiStrings value that
  // CreateNewPanel assigns to standalone panels; when true, the second add button below is left
  // out.
  var customContent=toolbarSettingsSlot==global::Localization.UiStrings.aph();
  var filter=new PanelVisibilityFilter{button=button,customContent=customContent,Settings7=this,snapshot=snapshot};
  var panels=ExportPanels().Where(filter.IsPanelVisible).ToArray();
  page.AddChild(new global::Widgets.Heading(global::Launcher.LocalizationManager.Lookup(global::Localization.UiStrings.aQx()),true));
  // The final argument turns false once ExportPanels returns 32 or more panels, which caps how
  // many panels can be added.
  var actions=new System.Collections.Generic.List<global::App.Controls.ActionItem>{button(global::Localization.UiStrings.aQY(),filter.ShowAddPanel,false,ExportPanels().Length<32)};
  if(!customContent)actions.Add(button(global::Localization.UiStrings.aQy(),filter.HideAddPanel,false,ExportPanels().Length<32));
  addActions(page,actions.ToArray());
  foreach(var panel in panels)
  {
   var panelActions=new PanelActions{panel=panel,Owner=filter};
   // The toggle goes through CreateRevisionGuardedAction, and the row shows as selected when this
   // panel's Id is the one stored in toolbarSettingsPanel.
   addActions(page,new[]{new global::App.Controls.ActionItem(panel.Name,CreateRevisionGuardedAction(panelActions.TogglePanelSelection,false),toolbarSettingsPanel==panel.Id,true,true,global::Localization.UiStrings.Bx())});
   // Only panels with a null AttachedTo get a remove button.
   if(panel.AttachedTo==null)addActions(page,new[]{button(global::Localization.UiStrings.aQZ(),()=>RemovePanel(panel.Id),false,true)});
   // Only the selected panel expands to show its entries and the adding controls.
   if(toolbarSettingsPanel!=panel.Id)continue;
   // Each stored entry is parsed from JSON. A missing Target falls back to snapshot.Context.Owner
   // and missing Arguments fall back to ExtensionJson.Empty, so GetEntryDisplayName always
   // receives a filled entry.
   foreach(var entry in panel.Entries.Select(MitaFen.ExtensionContracts.ExtensionJson.Read<MitaFen.ExtensionContracts.ToolbarEntry>))
   {var resolved=new MitaFen.ExtensionContracts.ResolvedToolbarEntry(entry.Id,entry.ActionId,entry.Target??snapshot.Context.Owner,entry.Arguments??MitaFen.ExtensionContracts.ExtensionJson.Empty,entry.Icon,entry.Placement,entry.ExposeWhenChecked,null);page.AddChild(new global::Panels.LabeledField(GetEntryDisplayName(resolved),new global::Widgets.ActionGrid(new global::App.SingleItemList<global::App.Controls.ActionItem>(button(global::Localization.UiStrings.aQz(),new EntryRemovalAction{entry=entry,Owner=panelActions}.RemoveEntry,false,true)),int.MaxValue,true),true,440d,.45,true,null));}
   // Adding stops being available at 32 entries. The delete button changes its label and pressed
   // state while toolbarSettingsDelete holds this panel's Id.
   addActions(page,new[]{button(global::Localization.UiStrings.aqA(),filter.ToggleAdding,toolbarSettingsAdding,panel.Entries.Length<32),button(toolbarSettingsDelete==panel.Id?global::Localization.UiStrings.aqB():global::Localization.UiStrings.aqa(),panelActions.ToggleDeleteConfirm,toolbarSettingsDelete==panel.Id,true)});
   // The choice grid appears only while adding is on and the panel is below the 32-entry cap.
   if(!toolbarSettingsAdding||panel.Entries.Length>=32)continue;
   page.AddChild(new global::Widgets.TextBlock2(global::Launcher.LocalizationManager.Lookup(global::Localization.UiStrings.aqb()),13,true,true));
   var choices=ResolveToolbarEntries(snapshot.Context.Owner).Select(panelActions.CreateChoiceButton).ToArray();
   page.AddChild(new global::Widgets.ActionGrid(choices,int.MaxValue,true));
  }
 }
 //Creates a numbered toolbar panel and selects it for editing.
 private void CreateNewPanel(bool standalone)
 {
  var index=1;
  // Names are compared ordinally, so a name that differs only in case does not count as taken.
  var names=ExportPanels().Select(panel=>panel.Name).ToHashSet(System.StringComparer.Ordinal);
  // The loop finds the lowest free number. For example, if names ending in 1 and 2 already exist,
  // index stops at 3.
  for(;names.Contains(global::Launcher.LocalizationManager.Lookup(global::Localization.UiStrings.aqC())+global::Localization.UiStrings.fN()+index);index++);
  // A standalone panel has no AttachedTo and is given the same slot value that PopulateToolbar
  // treats as custom content. Otherwise the panel joins the current owner and slot.
  var p=new MitaFen.Core.WorkspaceToolbarPanel{Name=global::Launcher.LocalizationManager.Lookup(global::Localization.UiStrings.aqC())+global::Localization.UiStrings.fN()+index,AttachedTo=standalone?null:toolbarSettingsOwner,Slot=standalone?global::Localization.UiStrings.aph():toolbarSettingsSlot};
  SavePanel(p);
  toolbarSettingsPanel=p.Id;
  if(standalone)ShowWidgetPanel(p.Id);
  // Adding is switched on so that the page opens straight onto the entry choices for the new
  // panel.
  toolbarSettingsAdding=true;
 }
 //Opens the panel frame targeted by an action-bar plus button.
 private void ShowWidgetPanel(System.Guid panelId)
 {
  var target=MitaFen.Core.WindowTarget.Widget(panelId);
  // If the target does not resolve to a WidgetView, the method returns and the selection stays as
  // it was.
  if(ResolvePanel(target) is not WidgetView view)return;
  // The widget is toggled only when it is closed, so a frame that is already open is not closed by
  // this call.
  if(!view.Open)ToggleWidget(target);
  toolbarSettingsOwner=target;
  toolbarSettingsSlot=global::Localization.UiStrings.aph();
  toolbarSettingsPanel=panelId;
  // The first scroll offset is reset so the newly selected panel is shown from the top.
  componentScroll[0]=0;
  TrySaveProject();
 }
 //Clamps saved docking to the four edge slots used by the action bar.
 private int DefaultToolbarEdge=>global::System.Math.Clamp(Active.ToolbarEdge,0,3);
 //Displays live preview state without changing the saved workspace.
 private int ToolbarEdge=>toolbarPreviewEdge??GetPanelEdge(global::Localization.UiStrings.FrameWindow(),DefaultToolbarEdge);
 //Reads the alignment hover separately from saved alignment so the preview stays temporary.
 private int ToolbarAlignment=>toolbarPreviewAlignment??Active.ToolbarAlignment;
 //Keeps orientation and rendering attached to edge/preview instead of an optional free-position flag.
 private bool ToolbarVertical=>toolbarPreviewVertical??ToolbarEdge>=2;
 //Keeps one authored flag dormant while the action bar always resolves to an exclusive edge.
 private bool ToolbarSnapped=>true;
 //Bar length when vertical, fixed thickness when horizontal.
 private int ActionBarHeight=>ToolbarVertical?MeasureFrameWidth(BuildActionFrame(false),false,true):HandWristToolbarHeight;
 //Fixed thickness when vertical, horizontal bar length otherwise.
 private int ActionBarWidth=>ToolbarVertical?HandWristToolbarHeight:HorizontalActionBarWidth;
 //Resolves a 0..1 snapped position to a point just outside the selected edge rectangle.
 private global::System.Numerics.Vector3 GetEdgePosition(int edge,double along)
 {
  // Edge 0 sits beyond bounds.Top, edge 1 beyond Bottom, edge 2 beyond Left and edge 3 beyond
  // Right.
  var bounds=GetEdgeBounds(edge);
  var vertical=edge>=2;
  // Measurements are in units of 800 and are scaled to WorkspaceUnits. For a horizontal edge,
  // cross is the extent along the edge; for a vertical edge it is the thickness.
  var cross=(vertical?HandWristToolbarHeight:MeasureFrameWidth(BuildActionFrame(false),true,false))/800d*WorkspaceUnits;
  var length=(vertical?MeasureFrameWidth(BuildActionFrame(false),true,true):HandWristToolbarHeight)/800d*WorkspaceUnits;
  var x=bounds.X+bounds.Width/2d;
  var y=bounds.Y+bounds.Height/2d;
  double gap=0.012f*WorkspaceUnits;
  // along 0.5 centres the bar, and 0 and 1 reach the ends. For example, a width of 320 and a bar
  // extent of 80 give x offsets from -120 to +120. Max(0, …) keeps a bar that is longer than the
  // edge centred.
  if(vertical){x=edge==2?bounds.Left-cross/2d-gap:bounds.Right+cross/2d+gap;y+=(along-.5)*global::System.Math.Max(0d,bounds.Height-length);}
  else{x+=(along-.5)*global::System.Math.Max(0d,bounds.Width-cross);y=edge==0?bounds.Top-length/2d-gap:bounds.Bottom+length/2d+gap;}
  // The result is divided back out of WorkspaceUnits, y is negated, and depth is fixed at .006.
  return new global::System.Numerics.Vector3((float)x/WorkspaceUnits,(float)(-y)/WorkspaceUnits,.006f);
 }
 //Bounds the bar docks against, including the stage on its own edge.
 private global::System.Windows.Rect GetEdgeBounds(int edge)
 {
  // The stage is added to the bounds only in stage mode and only on StageEdge.
  var bounds=GetStageFocusRect();if(Active.StageMode&&edge==StageEdge)bounds.Union(GetStageBounds());
  if(!bounds.IsEmpty)return bounds;
  // An empty rectangle falls back to a fixed one starting at (-160, -90) with a height of 180.
  return new global::System.Windows.Rect(-160d,-90d,SettingsSwitchDuration,180d);
 }
 //Offsets the bar by half the accessory extent along its axis.
 private global::System.Numerics.Vector2 GetPreviewOffset(bool vertical)
 {
  // Dividing by 1600 halves the difference between the two measurements in 800-unit scale. For
  // example, 960 and 800 give 0.1. Vertical bars shift down (negative Y) and horizontal bars shift
  // right.
  var s=BuildActionFrame(false);var travel=(MeasureFrameWidth(s,true,vertical)-MeasureFrameWidth(s,false,vertical))/1600f;return vertical?new global::System.Numerics.Vector2(0,-travel):new global::System.Numerics.Vector2(travel,0);
 }
 //Returns the grabbed point relative to the bar origin.
 private global::System.Numerics.Vector2 GetGrabOffset(bool vertical)
 {
  var execute=MeasureFrameWidth(BuildActionFrame(false),false,vertical)/800f;
  // This turns the normalized grab point back into an offset. For example, X = 0.75 with a bar
  // length of 0.5 gives 0.125 along the bar. The cross axis uses a thickness of 44/800.
  var panel=vertical?new global::System.Numerics.Vector2(toolbarGrabPoint.Y*44/800f,(.5f-toolbarGrabPoint.X)*execute):new global::System.Numerics.Vector2((toolbarGrabPoint.X-.5f)*execute,toolbarGrabPoint.Y*44/800f);
  return GetPreviewOffset(vertical)+panel;
 }
 //Starts a drag, recording the grab point and the bar's current position on its edge.
 private void BeginToolbarDrag(global::App.Controls.ControllerState state)
 {
  // The pose of the visible workspace action panel is preferred; otherwise the stage view matrix
  // is used.
  var pose=workspaceActions is{Visible:true}?workspaceActions.Pose:GetStageViewMatrix();
  // The pose is expressed relative to groupPose, so p is in the same space that GetEdgePosition
  // returns.
  var vertical=ToolbarVertical;var edge=ToolbarEdge;System.Numerics.Matrix4x4.Invert(groupPose,out var inverse);var local=pose*inverse;var group=local.Translation;
  var offset=GetPreviewOffset(vertical);
  var p=group-new global::System.Numerics.Vector3(offset,0);
  var actionsWidth=workspaceActions is{Visible:true}?workspaceActions.Width:ActionBarWidth/800f;
  var actionsHeight=workspaceActions is{Visible:true}?workspaceActions.Height:ActionBarHeight/800f;
  var local3=global::System.Numerics.Vector2.Zero;global::App.Controls.MatrixMath.TryHitTest(state.RayPose,pose,out local3,out var distance);
  // The hit point is normalized by the bar size, with the axes swapped for vertical bars. Storing
  // the bar's depth as the drag plane keeps every later hit test on that plane.
  toolbarGrabPoint=vertical?new global::System.Numerics.Vector2(.5f-local3.Y/actionsHeight,local3.X/actionsWidth):new global::System.Numerics.Vector2(.5f+local3.X/actionsWidth,local3.Y/actionsHeight);toolbarDragPlaneZ=p.Z;
  // This start point is what UpdateToolbarDrag measures against when it decides whether the
  // pointer has moved.
  global::App.Controls.MatrixMath.TryHitTest(state.RayPose,global::App.Controls.MatrixMath.Translate(groupPose,0,0,toolbarDragPlaneZ),out toolbarDragStartPoint,out distance);
  var start=GetEdgePosition(edge,0);var end=GetEdgePosition(edge,1);var span=end-start;
  // The bar is projected onto the edge line and clamped to 0..1. A degenerate span (length squared
  // at most 1e-8) uses 0.5.
  var along=span.LengthSquared()>1e-8?global::System.Math.Clamp(global::System.Numerics.Vector3.Dot(p-start,span)/span.LengthSquared(),0f,1f):.5;
  // An alignment of -1 means the bar is not on any of the three alignment points.
  toolbarPreviewPosition=p;toolbarPreviewEdge=edge;toolbarPreviewVertical=vertical;toolbarPreviewAlong=along;toolbarPreviewAlignment=-1;toolbarDragMoved=false;
  // The bar counts as free when it lies more than .001 off its projection onto the edge line.
  toolbarPreviewFree=global::System.Numerics.Vector3.Distance(p,global::System.Numerics.Vector3.Lerp(start,end,(float)along))>.001f;
  // Alignment becomes the last of 0, 0.5 or 1 whose point lies within .001 of the bar.
  for(var i=0;i<3;i++)
   if(global::System.Numerics.Vector3.Distance(p,GetEdgePosition(edge,i/2d))<.001f)toolbarPreviewAlignment=i;
 }
 //Snaps the dragged bar to the nearest edge, favouring the current edge and its three alignment points.
 private void UpdateToolbarDrag(global::App.Controls.ControllerState state)
 {
  // Frames with no aim or no hit on the drag plane leave the preview unchanged.
  if(!state.AimAvailable||!global::App.Controls.MatrixMath.TryHitTest(state.RayPose,global::App.Controls.MatrixMath.Translate(groupPose,0,0,toolbarDragPlaneZ),out var hit,out _))return;
  // Until the hit moves .001 away from the start point, nothing changes, so a press without
  // movement keeps the original placement.
  if(!toolbarDragMoved&&global::System.Numerics.Vector2.Distance(hit,toolbarDragStartPoint)<.001f)return;
  toolbarDragMoved=true;var best=float.MaxValue;var edge=ToolbarEdge;var snapped=edge;var handle=-1;var along=toolbarPreviewAlong;var point=toolbarPreviewPosition??GetEdgePosition(edge,along);
  for(var e=0;e<4;e++)
  {
   // The grab offset is removed so the bar stays under the pointer at the spot where it was
   // grabbed.
   var p=new global::System.Numerics.Vector3(hit-GetGrabOffset(e>=2),.006f);var start=GetEdgePosition(e,0);var end=GetEdgePosition(e,1);var span=end-start;
   var au=span.LengthSquared()>1e-8?global::System.Math.Clamp(global::System.Numerics.Vector3.Dot(p-start,span)/span.LengthSquared(),0f,1f):.5;var closest=global::System.Numerics.Vector3.Lerp(start,end,(float)au);
   // Other edges carry a .012 penalty. For example, 0.03 on the current edge beats 0.025 on
   // another edge, because the other edge scores 0.037; this stops the bar flickering between
   // edges.
   var distance=global::System.Numerics.Vector3.Distance(p,closest)+(e==edge?0:.012f);
   if(distance>=best)continue;best=distance;handle=-1;
   // A projection within .012 of an alignment point snaps to it, and along becomes 0, 0.5 or 1.
   for(var slot=0;slot<3;slot++)if(global::System.Numerics.Vector3.Distance(closest,GetEdgePosition(e,slot/2d))<.012f){au=slot/2d;handle=slot;break;}
   snapped=e;along=au;point=GetEdgePosition(e,au);
  }
  // A dragged bar always ends docked, so the free flag is cleared.
  toolbarPreviewEdge=snapped;toolbarPreviewVertical=snapped>=2;toolbarPreviewAlignment=handle;toolbarPreviewAlong=along;toolbarPreviewPosition=point;toolbarPreviewFree=false;nextAccessories=0;
 }
 //Discards a panel preview without mutating the saved workspace.
 private void ClearToolbarPreview()
 {toolbarPreviewPosition=null;toolbarPreviewAlignment=toolbarPreviewEdge=null;toolbarPreviewVertical=null;toolbarPreviewFree=toolbarDragMoved=false;}
 //Saves a docking edge and, when given, its alignment.
 private void CommitToolbarEdge(int edge,int?alignment=null)
 {
  // An alignment of 0, 1 or 2 maps to along 0, 0.5 or 1. The cached placement is dropped so the
  // next solve recomputes it.
  Active.ToolbarFree=false;Active.ToolbarEdge=global::System.Math.Clamp(edge,0,3);if(alignment is{}value){Active.ToolbarAlignment=value;Active.ToolbarAlong=value/2d;}
  RemoveToolbarPlacement(global::Localization.UiStrings.FrameWindow());nextAccessories=nextUi=0;
 }
 //Commits the authored freedom and exact coordinates shown by the live preview.
 private void CommitToolbarPreview()
 {
  // toolbarPreviewEdge is set together with the position in both drag methods, which is why the
  // forced Value holds here. A null alignment is saved as -1.
  if(toolbarPreviewPosition is{}p){Active.ToolbarFree=toolbarPreviewFree;Active.ToolbarX=p.X;Active.ToolbarY=p.Y;Active.ToolbarZ=p.Z;Active.ToolbarEdge=toolbarPreviewEdge!.Value;Active.ToolbarAlignment=toolbarPreviewAlignment??-1;Active.ToolbarAlong=toolbarPreviewAlong;RemoveToolbarPlacement(global::Localization.UiStrings.FrameWindow());}
  ClearToolbarPreview();nextAccessories=0;
 }
 //Follows the drag preview, else the pose solved for the current panel layout.
 private global::System.Numerics.Matrix4x4 GetToolbarPose()
 {
  // During a preview, the pose adds the same preview offset that BeginToolbarDrag subtracted.
  if(toolbarPreviewPosition is{}p)
  {var g=GetPreviewOffset(ToolbarVertical);return global::App.Controls.MatrixMath.Translate(groupPose,p.X+g.X,p.Y+g.Y,p.Z);}
  var frame=BuildActionFrame(false);
  var (matrix,width,height)=GetPanelMetrics(global::Localization.UiStrings.FrameWindow(),handWorkspaceView);
  return ResolveToolbarPose(global::Localization.UiStrings.FrameWindow(),new MitaFen.Core.DockPanelState(matrix,width,height,true,1f,true),BuildHandLayout(frame),new global::System.Numerics.Vector2(ActionBarWidth/800f,ActionBarHeight/800f));
 }
 /// <summary>
 /// Placement is busy while a hand drag, a resize, a layout drag, slider capture, a button press, a
 /// preset hold or pointer activity is in progress.
 /// </summary>
 private bool ToolbarPlacementBusy=>dragHand>=0||windowResize is not null||layoutDragHand>=0||sliderCapture is not null||buttonPress is not null||presetHoldHand>=0||pointer.Busy;
 //Forces all placements to be solved again.
 private void IncrementLayoutRevision(){unchecked{toolbarLayoutRevision++;}}
 //Drops a panel's cached placement so it is solved again.
 private void RemoveToolbarPlacement(string key){toolbarPlacements.Remove(key);}
 //Collects the visible panels, tracks layout changes and places the stage bar.
 private void RefreshToolbarPlacements()
 {
  // Switching workspaces drops the cached placements and shapes, and this happens even while
  // placement is busy.
  if(toolbarPlacementWorkspace!=Active.Id)
  {
   toolbarPlacementWorkspace=Active.Id;
   toolbarPlacements.Clear();
   toolbarLayoutShapes=global::System.Array.Empty<PanelLayoutShape>();
   unchecked{toolbarLayoutRevision++;}
  }
  // While busy, nodes and revision are left as they are, so nothing is re-solved in the middle of
  // an interaction.
  if(ToolbarPlacementBusy)return;
  var nodes=BuildDockPanelStates(settingsOpen,keyboardOpen);
  if(Active.StageMode&&!GetWindowsBounds().IsEmpty)
  {
   var b=GetStageBounds();
   // The stage node is visible when the workspace phase is Visible, projection is ready and idle
   // is not hidden, or when the hand workspace is visible.
   nodes[global::Localization.UiStrings.StageScaleDragKind()]=new MitaFen.Core.DockPanelState(GetStageTransform(b,0),(float)b.Width/WorkspaceUnits,(float)b.Height/WorkspaceUnits,gesture.Phase==MitaFen.Core.WorkspacePhase.Visible&&projection.Ready&&!idle.Hidden||HandWorkspaceVisible,1f,true);
  }
  var host=HandWristTarget;
  // Wrist nodes are added only for a non-empty host that is currently shown. The expanded wrist
  // panel adds a second node.
  if(host is not null&&host.Length>0&&IsTargetShown(host))
  {
   var (matrix,width,height)=ComputeToolbarPose(host);
   nodes[global::Localization.UiStrings.HandWristToolbar()]=new MitaFen.Core.DockPanelState(matrix,width,height,true,1f,true);
   if(handWristExpanded)
   {
    var (panelMatrix,panelWidth,panelHeight)=ComputeWristPanelPose(host);
    nodes[global::Localization.UiStrings.aqc()]=new MitaFen.Core.DockPanelState(panelMatrix,panelWidth,panelHeight,true,1f,true);
   }
  }
  // Sorting by key ordinally makes the index-by-index comparison below independent of dictionary
  // order.
  var shapes=nodes.OrderBy(item=>item.Key,global::System.StringComparer.Ordinal).Select(CreatePanelLayout).ToArray();
  var shapesMatch=shapes.Length==toolbarLayoutShapes.Length;
  for(var item=0;shapesMatch&&item<shapes.Length;item++)
  {
   var current=shapes[item];var prior=toolbarLayoutShapes[item];
   // Widths and heights match within 1e-5. Any difference in key, visibility, dock or mount also
   // counts as a change.
   shapesMatch=current.Key==prior.Key&&global::System.Math.Abs(current.Width-prior.Width)<1e-5f&&global::System.Math.Abs(current.Height-prior.Height)<1e-5f&&current.Visible==prior.Visible&&current.Dock==prior.Dock&&current.Mount==prior.Mount;
  }
  if(!shapesMatch)
  {
   toolbarLayoutShapes=shapes;
   unchecked{toolbarLayoutRevision++;}
  }
  // PlaceToolbarPanel reads these nodes as obstacles, so this assignment must come before the
  // placement call.
  toolbarPlacementNodes=nodes;
  var shelfControlsVisible=gesture.Phase==MitaFen.Core.WorkspacePhase.Visible&&projection.Ready&&!idle.Hidden&&!HandWorkspaceMoving;
  if(shelfControlsVisible!=toolbarShelfControlsVisible)
  {
   toolbarShelfControlsVisible=shelfControlsVisible;
   // A change in shelf visibility also bumps the revision, which forces placements to re-solve.
   unchecked{toolbarLayoutRevision++;}
  }
  if(shelfControlsVisible&&nodes.TryGetValue(global::Localization.UiStrings.StageScaleDragKind(),out var shelf)&&shelf.Visible)PlaceToolbarPanel(global::Localization.UiStrings.StageScaleDragKind(),shelf,GetStageBarParams(),Active.Id);
 }
 //Measures one panel's visible world footprint and asks the solver only when placement inputs changed.
 private void PlaceToolbarPanel(string key,MitaFen.Core.DockPanelState panel,DockLayout target,object scope)
 {
  // The placement entry is created on first use and kept across frames.
  if(!toolbarPlacements.TryGetValue(key,out var placement))toolbarPlacements[key]=placement=new ToolbarPlacement();
  if(!ToolbarPlacementBusy)
  {
   var all=toolbarPlacementNodes.Where(item=>item.Value.Visible&&item.Key!=key).Select(item=>item.Value).ToArray();
   // Every other visible node, including envelopes published by earlier calls, is projected as an
   // obstacle. The head position is passed only when it is valid.
   var obstacles=ProjectPanelOutlines(panel.Pose,all,target.Depth,input is{HeadValid:true}?input.Head.Translation:(global::System.Numerics.Vector3?)null);
   var obstacleChanged=!SameObstacles(obstacles,placement.Obstacles);
   // A revision mismatch counts as a request change, which is how IncrementLayoutRevision forces a
   // re-solve.
   var requestChanged=!SameLayout(placement.Request,target)||!object.Equals(placement.Scope,scope)||placement.Revision!=toolbarLayoutRevision;
   var primaryFull=false;
   // When obstacles change, the current slot is kept unless it is no longer good. An inside slot
   // re-solves once no inside slot is left. Any other slot re-solves when it is blocked, and a
   // non-preferred slot re-solves once the edge's default slot is clear again.
   if(obstacleChanged&&placement.Selection is {} s)
   {
    if(s.Inside)primaryFull=!FindBestSlot(target,obstacles,null).Inside;
    else if(!IsSlotClear(target,s,obstacles))primaryFull=true;
    else if(!s.Preferred)primaryFull=IsSlotClear(target,new DockSlot(target.Edge,0f,false,true,true,0f),obstacles);
   }
   if(requestChanged||primaryFull)
   {
    // The previous offset plus any remaining motion is passed as a hint. The hint is null when
    // there is no prior selection or request, or when the scope changed.
    var stored=placement.Selection is not null&&placement.Request is not null&&object.Equals(placement.Scope,scope)?placement.Selection.ComputeOffset(target,target.WithCrossAxis(placement.Selection.Edge).EnvelopeSize)+(ReducedMotion?global::System.Numerics.Vector3.Zero:GetMotionOffset(placement,FrameTime)):(global::System.Numerics.Vector3?)null;
    var candidate=FindBestSlot(target,obstacles,stored);
    if(!ReducedMotion&&object.Equals(placement.Scope,scope)&&placement.Selection is {} oldSelection&&placement.Request is {} oldTarget)
    {
     var newEnvelope=target.WithCrossAxis(candidate.Edge).EnvelopeSize;
     var oldEnvelope=oldSelection.Edge==candidate.Edge?newEnvelope:oldTarget.WithCrossAxis(oldSelection.Edge).EnvelopeSize;
     var fromPose=oldSelection.ComputeOffset(oldSelection.Edge==candidate.Edge?target:oldTarget,oldEnvelope);
     var toPose=candidate.ComputeOffset(target,newEnvelope);
     if(global::System.Numerics.Vector3.DistanceSquared(fromPose,toPose)>1e-8f)
     {
      // The motion starts from where the bar is currently drawn, including any unfinished motion,
      // so an interrupted move continues smoothly. It is only set when the offset moves by more
      // than 1e-4.
      var targetOffset=fromPose+GetMotionOffset(placement,FrameTime);
      placement.MotionOffset=targetOffset-toPose;
      placement.MotionStarted=FrameTime;
     }
    }
    else placement.MotionOffset=global::System.Numerics.Vector3.Zero;
    placement.Selection=candidate;placement.Request=target;placement.Scope=scope;placement.Revision=toolbarLayoutRevision;placement.Solves++;
   }
   // Obstacles are stored as a copy, and only when something changed.
   if(obstacleChanged||requestChanged)placement.Obstacles=obstacles.ToArray();
  }
  // A placement without a selection publishes nothing.
  if(placement.Selection is not {} selection)return;
  var selectedEnvelope=target.WithCrossAxis(selection.Edge).EnvelopeSize;var envelopeOrigin=selection.ComputeOffset(target,selectedEnvelope);
  // The envelope is published under the key plus a suffix, so later placements treat this bar as
  // an obstacle.
  toolbarPlacementNodes[key+global::Localization.UiStrings.aqD()]=new MitaFen.Core.DockPanelState(global::App.Controls.MatrixMath.Translate(panel.Pose,envelopeOrigin.X,envelopeOrigin.Y,envelopeOrigin.Z),selectedEnvelope.X,selectedEnvelope.Y,true,1f,true);
 }
 //Compares obstacle outlines point by point.
 private static bool SameObstacles(global::System.Collections.Generic.IReadOnlyList<global::System.Numerics.Vector2[]>a,global::System.Collections.Generic.IReadOnlyList<global::System.Numerics.Vector2[]>b)
 {
  if(a.Count!=b.Count)return false;
  for(var p=0;p<a.Count;p++)
  {
   if(a[p].Length!=b[p].Length)return false;
   // A squared tolerance of 1e-10 means points may differ by up to 1e-5.
   for(var q=0;q<a[p].Length;q++)if(global::System.Numerics.Vector2.DistanceSquared(a[p][q],b[p][q])>1e-10f)return false;
  }
  return true;
 }
 //Remaining offset of an eased 180 ms move towards the solved position.
 private static global::System.Numerics.Vector3 GetMotionOffset(ToolbarPlacement placement,double now)
 {
  // The elapsed time divided by 180 gives the fraction before easing. For example, 90 ms gives
  // 0.5. When progress reaches 1, the offset is zero.
  var progress=global::Launcher.ValueAnimator.Ease((now-placement.MotionStarted)/180);
  return placement.MotionOffset*(float)(1-progress);
 }
 //Tells the fixed-rate renderer whether the board still needs motion frames.
 private bool HasMotion(string key)=>!ReducedMotion&&toolbarPlacements.TryGetValue(key,out var placement)&&
  placement.MotionOffset.LengthSquared()>1e-10f&&FrameTime-placement.MotionStarted<180;
}
