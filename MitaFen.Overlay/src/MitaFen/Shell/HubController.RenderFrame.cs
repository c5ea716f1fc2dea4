/*
 * Runs the per-frame overlay pass and the window commands and teardown that share its state.
 * RenderFrame takes the frame time in milliseconds. It updates animations and the projection,
 * chooses a capture mode for the GPU capture, and reconciles the per-window surfaces with
 * Active.Windows. It then positions, fades and gates each surface and repaints the settings,
 * keyboard and toolbar rasters on throttled timers. Commands such as lock, fit, add and duplicate
 * change the layout through RunWithPivot. They set nextUi or nextCapture to 0 so the next frame
 * repaints at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Valve.VR;
using MitaFen.Core;
using UiStrings=Localization.UiStrings;

namespace MitaFen.Shell;
internal sealed partial class HubController:IHeadsetSession,IDisposable{
 /// <summary>
 /// The steps run in a fixed order: hands and projection, then capture scheduling, then the
 /// outline, the capture request, the per-window surfaces, and last the UI rasters. Later steps
 /// read the projection and phase state that earlier steps set in this same call.
 /// </summary>
 void RenderFrame(double i){
  interfaceMotion.Reduced=ReducedMotion;
  AnimateStageShelfYaw(i);
  AnimateStageScroll(i);
  SyncContentWindows();
  UpdateHandPresentation(i);
  UpdateHandPanels(i,gesture.Phase==WorkspacePhase.Preview);
  // The preview phase is tracked on its own and is not counted as renderable unless the hand
  // workspace is visible.
  bool renderable=gesture.Phase==WorkspacePhase.Visible||HandWorkspaceVisible;
  var preview=gesture.Phase==WorkspacePhase.Preview;
  UpdateOpeningTrace(i,preview,renderable);
  // The headset refresh rate is queried at most every two seconds.
  if(i>=nextFrequency){
   var deviceError=ETrackedPropertyError.TrackedProp_Success;
   float frequency=OpenVR.System.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd,ETrackedDeviceProperty.Prop_DisplayFrequency_Float,ref deviceError);
   // A failed property read falls back to 60 Hz. A successful read is passed through
   // FrameRateLimiter.ClampRate.
   HeadsetHz=deviceError==ETrackedPropertyError.TrackedProp_Success?FrameRateLimiter.ClampRate(frequency):60d;
   nextFrequency=i+2000d;
  }
  UpdateProjection(i,renderable,preview);
  CaptureSchedule(i,renderable,preview);
  // A timestamp is taken only while opening tracing is on, so a normal frame skips the Stopwatch
  // calls.
  var moved=traceOpening?Stopwatch.GetTimestamp():0L;
  // The third flag is true while the projection is in transit. In preview that means Travel is
  // below 1. Outside preview it means Progress has started but Ready is not yet set.
  BuildOutline(renderable,preview,preview&&projection.Travel<1||!preview&&projection.Progress>0&&!projection.Ready,false);
  if(traceOpening){
   openingOutlineMs=Stopwatch.GetElapsedTime(moved).TotalMilliseconds;
   moved=Stopwatch.GetTimestamp();
  }
  diagnosticStage=UiStrings.ob();
  liveTrace?.EndStage(LiveTracePhases.PresentCapture);
  var activeFrames=Active.Windows.Any(w=>w.Id==pointer.Window);

  // A pointer on an active window forces Live. Otherwise preview, or a renderable scene whose
  // projection is not ready, gives Preview. A non-renderable scene gives Paused, and so does an
  // idle-hidden scene without the hand workspace. Any other case is Live. Example: renderable,
  // projection ready, idle hidden, no hand workspace and no pointer window gives Paused.
  var phase=activeFrames?FrameStreamHub.CaptureMode.Live:preview||renderable&&!projection.Ready?FrameStreamHub.CaptureMode.Preview:
   !renderable||idle.Hidden&&!HandWorkspaceVisible?FrameStreamHub.CaptureMode.Paused:FrameStreamHub.CaptureMode.Live;
  // While paused, an empty request is sent, so no window records are built. Otherwise only windows
  // that pass IsWindowVisible are included.
  var filters=phase==FrameStreamHub.CaptureMode.Paused?Array.Empty<FrameStreamHub.CaptureItem>():
   BuildCaptureRecords(Active.Windows.Where(IsWindowVisible),i);
  // The second argument joins the source ids of every window in every workspace with the ids of
  // the filtered sources.
  gpuCapture?.ApplyRequest(
   filters,
   [.. Project.Workspaces.SelectMany(ws=>ws.Windows).Select(DelegateCache.Instance.GetWindowSourceId),
    ..filters.Select(f=>f.Source.Id)],
   phase,Project.CaptureBrightness,Project.SimulatedHdr,
   Project.CaptureSharpness);
  // Published results are applied after the request. CapturedFrames then reads the acquired count,
  // or 0 when there is no GPU capture.
  gpuCapture?.ApplyPublished();
  CapturedFrames=gpuCapture?.AcquiredFrames??0;
  if(traceOpening){openingCaptureMs=Stopwatch.GetElapsedTime(moved).TotalMilliseconds;}
  diagnosticStage=UiStrings.aOe();
  liveTrace?.EndStage(LiveTracePhases.CaptureScheduling);
  // A hand driving the mouse on an active window that is no longer shown closes the keyboard,
  // releasing the press, and makes both hands wait for release.
  if(mouseHand>=0)foreach(var workspace in Active.Windows){
   // Only the pointer's window matters, and only when it is no longer visible. The loop breaks
   // after the first such match.
   if(workspace.Id!=pointer.Window||IsWindowVisible(workspace))continue;
   ReleasePress(true);
   waitForRelease[0]=waitForRelease[1]=true;break;
  }
  var reveal=projection.Reveal;
  // The stale keys are copied with ToArray before any removal, because removing entries while
  // enumerating the dictionary would throw. Each stale surface is disposed, and its
  // submitted-desktop and recovery records are dropped.
  foreach(var key in windows.Keys.Where(k=>!Active.Windows.Any(w=>w.Id==k)).ToArray()){
   windows[key].Dispose();windows.Remove(key);submittedDesktop.Remove(key);ForgetWindowRecovery(key);
  }
  CompleteRecovery();
  foreach(var workspace in Active.Windows){
   // Surfaces are created lazily the first time a window id is seen and are reused on later
   // frames.
   if(!windows.TryGetValue(workspace.Id,out var surface))surface=windows[workspace.Id]=new(UiStrings.aOF()+workspace.Id,FloatingPanelOrder);
   var contentRenderable=Active.ContentWindows.ContainsKey(workspace.Id);var key=WindowTarget.Content(workspace.Id);
   // Content windows take their panel order. Every other window uses a fixed order of 60.
   surface.SetSortOrder((uint)(contentRenderable?(int)PanelOrderFor(key):60));
   var content=contentRenderable?contentWindows.GetValueOrDefault(key):null;
   if(content!=null)content.Surface=surface;
   if(!HasVisibleArea(workspace)){surface.SetVisible(false);surface.Interactive=false;continue;}
   // A desktop window that a hand is layout-dragging uses the live drag rectangle. Content windows
   // use a local rectangle at the origin, and all other windows use their stage rectangle.
   Rect bounds;if(!contentRenderable&&dragKind==UiStrings.LayoutDrag()&&dragHand>=0&&layoutDragged?.Id==workspace.Id)bounds=new(layoutPosition.X,layoutPosition.Y,layoutWidth,layoutHeight);
   else bounds=contentRenderable?new(0,0,workspace.Width,workspace.Height):StageRectFor(workspace);
   var mask=IsStageCandidate(workspace)?ClipToStage(bounds):bounds;
   // A clipped mask shorter than 0.01 is treated as empty, so the window is hidden.
   if(mask.IsEmpty||mask.Height<=0.01){surface.SetVisible(false);surface.Interactive=false;continue;}
   UpdateSurfaceDim(surface,contentRenderable?key:UiStrings.Wk()+workspace.Id,i);
   // Both reveal and idle.Opacity pass through the smoothstep x²(3−2x). For example, reveal 0.25
   // gives 0.0625×2.5 = 0.15625, and reveal 0.5 gives 0.5. Those factors multiply the window
   // opacity and the active opacity.
   UpdateCaptureLayout(workspace,surface,bounds,mask,(float)(workspace.Opacity*Active.Opacity)*reveal*reveal*(3-2*reveal)*idle.Opacity*idle.Opacity*(3-2*idle.Opacity));
   if(contentRenderable&&content!=null)SyncContentWindow(workspace,surface);
   // Practice mode refreshes a view instead of reading a capture. An available sample clears the
   // failure and recovery state. A sample error, or a missing source, records a failure time of
   // i+2000. A sample that is neither available nor errored leaves the failure state unchanged.
   if(IsWindowVisible(workspace)){if(isPractice)RefreshWindowView(workspace,surface);else{var source=FindSourceWithFrame(workspace);
    if(source!=null){
     var sample=gpuCapture.UpsertStream(source);
     if(sample.Available){captureFailures.Remove(source.Id);ForgetWindowRecovery(workspace.Id);}else if(sample.Error!=null)captureFailures[source.Id]=i+2000;
     SubmitDesktopTexture(workspace,surface,sample);
    }else captureFailures[workspace.SourceId]=i+2000;
   }if(captureFailures.ContainsKey(workspace.SourceId))QueueRecovery(workspace,bounds,i);}
   // Desktop windows accept input only when the scene is renderable, the projection is ready, and
   // either the idle fade is fully in (at least .99) or the hand workspace is shown.
   var interactive=contentRenderable?IsPanelInteractive(key)&&content!=null&&!content.Idle.Hidden:
    renderable&&projection.Ready&&(!idle.Hidden&&idle.Opacity>=.99f||HandWorkspaceVisible);
   // In the hand workspace, the desktop surface alpha follows the opacity of the frame hand panel,
   // which defaults to 1 when that panel is absent.
   if(HandWorkspaceVisible&&!contentRenderable)surface.SetPlacedAlpha((float)(workspace.Opacity*(FindHandPanel(UiStrings.FrameWindow())?.Opacity??1d)));
   // The source clause is true in three cases: a missing-source hit is recorded, no source is
   // found (the is-not pattern matches null), or the stream is fully ready. The last clause blocks
   // non-stage windows that have a recorded capture failure and no missing-source hit.
   surface.Interactive=interactive&&IsPanelVisible(contentRenderable?key:UiStrings.FrameWindow())&&!StageMoving&&(contentRenderable||!HandWorkspaceMoving)&&
    (missingSourceHits.ContainsKey(workspace.Id)||FindSourceWithFrame(workspace) is not{} frameSource||(gpuCapture?.UpsertStream(frameSource).FullReady??false))&&
    (IsStageCandidate(workspace)||missingSourceHits.ContainsKey(workspace.Id)||!captureFailures.ContainsKey(workspace.SourceId));
   // A compact hand workspace shows only while it is visible with some reveal. Other desktop
   // windows need both reveal and idle opacity above zero.
   var visible=contentRenderable?IsWindowVisible(workspace):HandWorkspaceCompact?HandWorkspaceVisible&&reveal>0:reveal>0&&idle.Opacity>0;
   var coordinateSource=FindSourceWithFrame(workspace);
   // The sample is hidden and made non-interactive when its Secure flag differs from whether the
   // secure desktop is blocked, with a null uacDesktop counting as not blocked.
   if(coordinateSource!=null){var source=gpuCapture?.UpsertStream(coordinateSource);
    // A secure-desktop sample is shown only while it belongs to the current secure frame.
    if(source!=null&&(source.Secure!=(uacDesktop?.Blocked??false)||(uacDesktop?.Blocked??false)&&
        (!uacDesktop.Ready||!source.FullReady||source.SecureEpoch!=uacDesktop.Current?.Frame.Epoch))){
     visible=false;surface.Interactive=false;
    }
   }
   // Interactivity is saved and ANDed back afterwards, so the fade and reset calls can lower it
   // but never raise it.
   if(contentRenderable){
    var desktopInteractive=surface.Interactive;
    if(!IsDockChainClear(key))surface.HideAndReset();
    else surface.UpdateFade(visible&&workspace.Visible&&surface.Frames>0,i,ReducedMotion,false);
    surface.Interactive&=desktopInteractive;
   }else{surface.SetVisible(visible&&workspace.Visible&&surface.Frames>0);surface.Interactive&=!surface.PlacementMoving;}
  }
  // nextCapture advances in 2 s steps. RunWithPivot resets it to 0.
  UpdateStageDragHighlight(i);if(i>=nextCapture)nextCapture=i+2000;
  diagnosticStage=UiStrings.WristWindow();
  liveTrace?.EndStage(LiveTracePhases.Capture);
  var handToolsMoved=UpdateHandToolPlacement(i,preview);
  diagnosticStage=UiStrings.aOf();
  liveTrace?.EndStage(LiveTracePhases.ContentSubsurfaces);
  // The local copy shadows the field, so preview suppresses settings for this frame only.
  var settingsOpen=this.settingsOpen&&!preview;
  // The hand toolbar needs a ready, non-idle scene with non-empty window bounds, edit mode or a
  // held layout gesture, and no active drag.
  var handControls=renderable&&!idle.Hidden&&projection.Ready&&!GetWindowsBounds().IsEmpty&&(edit||gesture.LayoutHeld)&&dragHand<0;
  // A docked keyboard also needs the scene to be renderable and not idle-hidden. An undocked
  // keyboard only needs to be open outside preview.
  var keyboardWanted=keyboardOpen&&!preview&&(!keyboardDocked||renderable&&!idle.Hidden);
  if(!settingsOpen)ResetRasterState();
  if(!keyboardWanted)CommitKeyboardRaster(false);
  if(keyboardDocked)keyboardPose=GetKeyboardPose(null);
  // Both flags are passed by ref, so the painting and state updates below use the values after
  // dock state is applied.
  ApplyPanelDockState(ref settingsOpen,ref keyboardWanted);
  // Content surfaces can only lose visibility and interactivity here, because each is ANDed with
  // its current value. Docked panels without a hand panel are resynced first.
  foreach(var record in contentWindows){var surface=record.Value.Surface;if(surface==null)continue;
   if(panelDocks.Links.ContainsKey(record.Key)&&!HasHandPanel(record.Key))SyncContentWindow(record.Value.Content,surface);
   surface.SetVisible(surface.Visible&&IsPanelVisible(record.Key,record.Value));
   surface.Interactive&=record.Value.Visible;
  }
  // A repaint runs when the 100 ms UI timer expires. It also runs when a surface that is needed
  // has never been painted (Frames == 0), or when a settings size is pending.
  if(i>=nextUi||
     (handToolsMoved&&wrist.Frames==0)||
     (settingsOpen&&(settings.Frames==0||SettingsSizePending))||
     (handControls&&tools.Frames==0)){
   if(handToolsMoved)RepaintWrist(i);
   // The settings raster otherwise repaints every 500 ms. A pending job, a pending size, a forced
   // repaint (nextUi == 0), no frames yet, moving controls or hover each bypass that wait.
   if(settingsOpen&&(settingsRasterJob!=null||SettingsSizePending||nextUi==0||settings.Frames==0||ControlsMoving||hoverKind==UiStrings.SettingsWindow()||i>=nextSettingsPaint)){
    var raster=Stopwatch.GetTimestamp();UpdateSettingsRaster();liveTrace?.AddStageElapsed(LiveTracePhases.SettingsRaster,raster);nextSettingsPaint=i+500;
   }
   if(keyboardWanted&&(keyboardRasterJob!=null||nextUi==0||keyboard.Frames==0||!cachedKeyboardMotionComplete||hoverKind==UiStrings.KeyboardWindow()||i>=nextKeyboardPaint)){var raster=Stopwatch.GetTimestamp();RefreshKeyboardRaster();liveTrace?.AddStageElapsed(LiveTracePhases.KeyboardRaster,raster);nextKeyboardPaint=i+500;}
   if(handControls)tools.UploadBitmap(BuildToolbarBitmap());
   // While the UI is moving, nextUi equals i, so every frame repaints.
   nextUi=i+(UiMoving?0:100);
  }
  // The keyboard accepts input only when its published raster matches the current keyboard
  // context.
  keyboard.Interactive=keyboardWanted&&publishedKeyboardContext==KeyboardContextKey();
  settings.Interactive=settingsOpen;
  UpdateSurfaceState(UiStrings.KeyboardWindow(),keyboard,keyboardWanted,i);
  UpdateSourcePicker(i,settingsOpen);
  UpdateSurfaceState(UiStrings.SettingsWindow(),settings,settingsOpen,i);
  // The toolbar is centred under the windows' bounding box. X is the box centre over
  // WorkspaceUnits. Y is the negated bottom edge over WorkspaceUnits, minus .105. The z offset is
  // .006 and the scale is .8325. Example: X=100 and Width=200 give a centre of 200 units.
  if(handControls){var rect=GetWindowsBounds();tools.SetPlacement(MatrixMath.Translate(groupPose,(float)(rect.X+rect.Width/2)/WorkspaceUnits,(float)(-(rect.Y+rect.Height))/WorkspaceUnits-.105f,.006f),.8325f,1);}
  tools.UpdateFade(handControls,i,ReducedMotion,true);RefreshToolbarPlacements();
  var cursorPaint=Stopwatch.GetTimestamp();
  UpdateWorkspaceBars(i);
  liveTrace?.AddStageElapsed(LiveTracePhases.CursorRaster,cursorPaint);
  var frameLimitPaint=Stopwatch.GetTimestamp();
  UpdateStage(i);
  liveTrace?.AddStageElapsed(LiveTracePhases.PresentationComposite,frameLimitPaint);
  PaintWidgets(i);
  AdvanceContentAnimations(i);
  UpdateClockTexture(i);
  Animate(i);
  foreach(var key in BuiltinWindowKeys)UpdateToolbar(key,GetViewForKey(key),null);
  UpdateOpacityBubble();
 }

 /// <summary>
 /// A hidden workspace is activated first. The toggle proceeds only if that leaves the workspace
 /// visible, and any drag and press are ended before edit mode flips.
 /// </summary>
 void ToggleEdit(){if(gesture.Phase==WorkspacePhase.Hidden)ActivateWorkspace();
  if(gesture.Phase!=WorkspacePhase.Visible)return;
  FinishDrag();ReleasePress(true);edit=!edit;nextUi=0;}
 /// <summary>
 /// The toolbar is a fixed 740×48 layout. The hit regions collected while drawing are stored in
 /// toolHits, and the scale buttons are enabled only for an unlocked selection. Compact needs more
 /// than one window and no locked window.
 /// </summary>
 internal BitmapSource BuildToolbarBitmap(){var r=BuildRenderContext(UiStrings.ToolsHit(),740,48);
  r.DrawButton(UiStrings.aOG(),new(640,8,94,30),ReloadSources,false,true,false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawButton(UiStrings.xt(),new(6,8,34,30),SetScaleSmall,false,selected?.Locked==false,false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawButton(UiStrings.alV(),new(44,8,50,30),ResetScale,false,selected?.Locked==false,false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawButton(UiStrings.iP(),new(98,8,34,30),SetScaleLarge,false,selected?.Locked==false,false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawSliderRow(UiStrings.aiu(),new(150,4,154,40),selected?.Opacity??1,SetSelectedOpacity,true);
  r.DrawButton(selected?.Locked==true?UiStrings.aOH():UiStrings.aOg(),new(316,8,100,30),ToggleSelectedLock,selected?.Locked==true,selected!=null,false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawButton(UiStrings.aOh(),new(424,8,96,30),RequestCompact,false,Active.Windows.Count>1&&!Active.Windows.Any(w=>w.Locked),false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawButton(UiStrings.Gm(),new(528,8,50,30),Undo,false,CanUndoLayout,false,true,OpacityPaddingX,true,false,false,false,null);
  r.DrawButton(UiStrings.aIp(),new(582,8,50,30),Redo,false,CanRedoLayout,false,true,OpacityPaddingX,true,false,false,false,null);
  toolHits=r.Hits;return r.RenderBitmap();
 }

 void ToggleSelectedLock(){if(selected is{} window)ToggleWindowLock(window);}
 /// <summary>
 /// Windows outside the active workspace are ignored. Both hands must release before further input,
 /// and the toolbar is repainted on the next frame.
 /// </summary>
 void ToggleWindowLock(HubWindow window){if(!Active.Windows.Contains(window))return;
  FinishDrag();StepLayout(null);window.Locked=!window.Locked;
  log.Invoke(UiStrings.Sr()+(window.Locked?UiStrings.aOi():UiStrings.aOI())+UiStrings.aOJ()+window.Name);
  waitForRelease[0]=waitForRelease[1]=true;nextUi=0;}

 /// <summary>
 /// A factor of 0 takes its width from GetSwitchDurationFor. Any other factor snaps Width×factor to
 /// an aspect. The result is clamped to between max(60, 20×aspect) and 1600, and the height keeps
 /// the aspect. Example: a 400×300 window snapped to 600 becomes 600×450.
 /// </summary>
 void FitSelectedWindow(double i){if(!Active.StageMode&&selected is{Locked:false}selection){sizeMagnet.Reset();var width=Math.Clamp(i==0?GetSwitchDurationFor(selection):SnapToWindowAspects(selection,selection.Width*i),Math.Max(60,20*selection.Width/selection.Height),1600);StepLayout(null);ResizeDragWindow(selection,width,width*selection.Height/selection.Width);}}
 /// <summary>
 /// The pose and stage state are recorded before the action runs. Placement offsets are cleared if
 /// the stage changed. In stage mode the pose is restored. Otherwise the group pose moves by the
 /// pivot's displacement, with Y negated, so the pivot stays put. Example: a pivot X change from
 /// 100 to 40 translates by +60/WorkspaceUnits.
 /// </summary>
 void RunWithPivot(Action action,HubWindow pivot=null){var start=GetWorkspaceOffsetPose();var startPosition=SerializeStageState();StepLayout(null);pivot??=Active.Windows.FirstOrDefault(w=>w.Visible);var pivotX=pivot?.X??0;var pivotY=pivot?.Y??0;action();if(startPosition!=SerializeStageState())ClearPlacementOffsets();if(Active.StageMode)SetNormalGroupPose(start);else if(pivot is{Visible:true}&&Active.Windows.Contains(pivot)){
  groupPose=MatrixMath.Translate(groupPose,(float)(pivotX-pivot.X)/WorkspaceUnits,(float)(-(pivotY-pivot.Y))/WorkspaceUnits,0);
 }
 nextUi=nextCapture=0;}
 void AddWindowFromSource(CaptureSource window){
  // The height is one sixth of the source bounds height. The width comes from ComputeUnitSize.
  HubWindow workspace=new(){SourceKind=window.IsWindow?CaptureKind.Application:CaptureKind.Monitor,Name=window.Name,SourceId=window.Id,SourceStableId=window.StableId,SourceApplicationPath=window.ApplicationPath,SourceWindowClass=window.WindowClass,SourceWindowTitle=window.Name,Width=ComputeUnitSize(window),Height=window.Bounds.Height/6d};
  RunWithPivot(()=>Active.Windows.Add(workspace));selected=workspace;
 }
 /// <summary>
 /// Every surface is hidden and its state reset without disposing anything. Notice animations are
 /// zeroed so they do not fade back in.
 /// </summary>
 void HideAllSurfaces(){practiceActions?.SetVisible(false);practiceHint?.SetVisible(false);practiceSecondaryHint?.SetVisible(false);ClearSettingsState(false);workspaceToolbar.Settings.Hide();ResetHandPanelState();ClosePresetChooser();CloseAddChooser();emptyWorkspace?.SetVisible(false);HideSurfaces();
  foreach(var animation in noticeAnimations.Values){animation.Wanted=false;animation.Value=0;}
  ResetNotices();DismissStartupSplash();
  sourceWindow?.SetVisible(false);
  helpView.Surface?.SetVisible(false);
  dialogView.Surface?.SetVisible(false);
  hintPoseFollower.Reset();
  stageDeleteWorkspace=null;HideStageTitles();
  positionOutline?.SetVisible(false);stageListSurface?.SetVisible(false);stageDragTarget=null;stageDragHighlight?.SetVisible(false);
  barTooltip?.SetVisible(false);barTooltipText=UiStrings.Bx();bottomBar.Update(0,false,false,false);
  keyboardSnapBorder?.SetVisible(false);grabFocus?.SetVisible(false);editModeHint?.SetVisible(false);workspaceActions?.SetVisible(false);keyboardLauncher?.SetVisible(false);HideHandVisualization();ResetModifierState();
  keyboard?.SetVisible(false);projection.Reset();projectionTarget=projectionPreview=false;
  foreach(var surface in windows.Values)surface.SetVisible(false);
  handWristToolbar?.SetVisible(false);wrist?.SetVisible(false);wristRing?.SetVisible(false);wristRingLower?.SetVisible(false);wristTime?.SetVisible(false);wristDate?.SetVisible(false);wristFade.Reset();wristVisibility.Reset();
  settings?.SetVisible(false);frame?.SetVisible(false);cursor?.SetVisible(false);tools?.SetVisible(false);}
 void SetStatus(string i){Status=i;log.Invoke(i);}

 /// <summary>
 /// Practice teardown and trace disposal run even on a repeated call. The disposed guard only
 /// covers the rest. The nested finally blocks dispose the surfaces and capture even if input
 /// teardown throws, and OpenVR shuts down last, only when connected.
 /// </summary>
 public void Dispose(){
  EndPractice(false);
  // Clearing connected in practice mode skips the action-set update and the OpenVR shutdown below.
  if(isPractice){connected=false;input=null;}
  liveTrace?.Dispose();
  if(disposed)return;
  ClosePresetChooser();
  presetChooser.Surface?.Dispose();presetChooser.Surface=null;
  CloseAddChooser();
  addChooser.Surface?.Dispose();addChooser.Surface=null;
  emptyWorkspace?.Dispose();emptyWorkspace=null;
  FinishDrag();ReleaseWindowResize();ApplyAllPlacements();DisposeHandPanelState();
  practiceHint?.Dispose();practiceSecondaryHint?.Dispose();practiceActions?.Dispose();
  ClearSettingsState(true);
  extensions?.SetDesiredViews([]);extensions?.SetActivePackages([]);DeactivateSurfaces();
  DisposeSurfaces();DisposeClockTexture();ReleaseSampling();
  DisposeSourceRaster();DisposeRecovery();
  DisposeHintRasters();sourceWindow?.Dispose();ReleaseRasterJob();
  DisposeKeyboardRaster();inputAvailabilityNotice?.Dispose();startupSplash?.Dispose();disposed=true;
  focusMonitor?.Dispose();
  // A failed save falls back to writing the project to the config path with a suffix. Both
  // failures are logged rather than thrown.
  FinishDrag();if(persist&&(Dirty||pendingSaveSnapshot!=null)){try{SaveProject();}catch(Exception ex){
   log.Invoke(UiStrings.aOj()+ex.Message);
   try{ProjectStore.Save(config+UiStrings.cw(),Project);}catch(Exception emergency){log.Invoke(emergency.Message);}}}
  try{ResetModifierState();ReleasePress(true);
  desktopInput.Dispose();uacDesktop?.Dispose();uacDesktop=null;}
  finally{
  if(connected&&input!=null)try{input.UpdateActionSets();}catch(Exception ex){log.Invoke(UiStrings.aOK()+ex.Message);}
  foreach(var surface in windows.Values)surface.Dispose();windows.Clear();gpuCapture?.Dispose();gpuCapture=null;
  ClearNotices();DisposeStageTitles();positionOutline?.Dispose();stageListSurface?.Dispose();stageDragHighlight?.Dispose();customPlacementSurface?.Dispose();barTooltip?.Dispose();keyboardSnapBorder?.Dispose();grabFocus?.Dispose();editModeHint?.Dispose();workspaceActions?.Dispose();keyboardLauncher?.Dispose();DisposeHandVisualization();keyboard?.Dispose();
  wristRing?.Dispose();wristRingLower?.Dispose();wristTime?.Dispose();wristDate?.Dispose();tools?.Dispose();cursor?.Dispose();frame?.Dispose();handWristToolbar?.Dispose();wrist?.Dispose();settings?.Dispose();
  try{screenDimmer.Dispose();}finally{
   if(connected){OpenVR.Shutdown();}connected=false;
  }
 }
 }

 /// <summary>
 /// Every press, drag, scroll and slider capture is cleared, and each hand index is set to -1.
 /// </summary>
 void ResetInteractionState(){learningScroll=null;ReleaseWindowResize();ResetWidgetScroll();ResetScrollCapture();buttonPress=null;buttonControl=null;mouseLastDragHit=null;sourceScrollHand=settingsPanHand=-1;dragCoordinateSources.Clear();
  stagePressWindow=null;stagePanning=false;stageDragTarget=null;mousePressHit=null;mouseDragStarted=false;
  heldKey=null;mouseHand=-1;mouseButtons=0;pointer.Release();sliderCapture=null;sliderSurface=null;CancelWristPress();}

 void ResetWorkspace(){EndNumberEdit();EndTextEdit(false,false);HideWindowToolbar();ClosePresetChooser();CloseAddChooser();stageDeleteWorkspace=null;CancelLayoutDrag();FinishDrag();ReleasePress(true);}

 /// <summary>
 /// The first source seen under each key (StableId, or Id when StableId is empty) is kept until
 /// ResetInteractionState clears the cache. A drag therefore keeps one coordinate frame.
 /// </summary>
 CaptureSource GetDragCoordinateSource(CaptureSource source){var i=string.IsNullOrEmpty(source.StableId)?source.Id:source.StableId;if(!dragCoordinateSources.TryGetValue(i,out var captured))dragCoordinateSources[i]=captured=source;return captured;}
 /// <summary>
 /// The third argument is true when either bit of mask 40 (8 or 32) is set. A denial that does not
 /// pause all input only releases ordinary input, and a pause-all denial propagates.
 /// </summary>
 void SendPointerToDesktop(CaptureSource source,Vector2 point){try{desktopInput.MoveTo(GetDragCoordinateSource(source),point.X,point.Y,(mouseButtons&40u)!=0,false,true);}
  catch(PauseRequestException exception)when(!exception.PauseAll){
  desktopInput.ReleaseOrdinary();}}
 /// <summary>
 /// A partial denial releases the press, holds the hand and clears the hover. Its notice shows only
 /// when the message changed or HandRevealMilliseconds have passed since the last one. A pause-all
 /// denial turns desktop input off and saves that setting.
 /// </summary>
 void HandleInputDenied(PauseRequestException exception,int handOverride=-1){if(!exception.PauseAll){int hand=handOverride>=0?handOverride:pointer.Hand;ReleasePress(true);if(hand>=0)waitForRelease[hand]=true;hoverPosition=null;desktopHoverHand=-1;
  if(Project.DesktopInputEnabled){if(lastTargetRejection!=exception.Message||FrameTime-lastTargetRejectionAt>HandRevealMilliseconds){
   ShowNotice(exception.Message);lastTargetRejection=exception.Message;lastTargetRejectionAt=FrameTime;}}return;}
 try{desktopInput.Enabled=false;}catch(PauseRequestException){}
 log.Invoke(UiStrings.aOk()+exception.Message);ResetInteractionState();waitForRelease[0]=waitForRelease[1]=true;ResetModifierState();Project.DesktopInputEnabled=false;renameWorkspace=null;keyboardForDesktop=false;
 ShowNotice(exception.Message+UiStrings.aOL());
 }
 /// <summary>
 /// The finally block releases the press and modifiers and holds both hands, whether or not
 /// enabling was denied.
 /// </summary>
 void SetDesktopInputEnabled(bool i){try{desktopInput.Enabled=i;Project.DesktopInputEnabled=i;log.Invoke(i?UiStrings.aOM():UiStrings.aOl());}
 catch(PauseRequestException exception){HandleInputDenied(exception);}finally{
  ReleasePress(true);ResetModifierState();waitForRelease[0]=waitForRelease[1]=true;nextUi=0;}}
 /// <summary>
 /// Pause requests raised while processing the hands go to the same denial handling as the other
 /// input paths.
 /// </summary>
 void TickScene(double i,Func<ControllerState,PointerHit>hitTest=null){try{ProcessHands(i,hitTest,false);}
  catch(PauseRequestException exception){HandleInputDenied(exception);}}
 /// <summary>
 /// The window is copied by a JSON round trip. The copy gets a new Guid, a name suffix and is
 /// unlocked, then it is added around the selection as pivot.
 /// </summary>
 void DuplicateSelectedWindow(){if(selected is not{} source)return;var copy=JsonSerializer.Deserialize<HubWindow>(JsonSerializer.Serialize(source))!;copy.Id=Guid.NewGuid();copy.Name=source.Name+UiStrings.aOm();copy.Locked=false;
  RunWithPivot(()=>Active.Windows.Add(copy));selected=copy;nextUi=0;}
}
