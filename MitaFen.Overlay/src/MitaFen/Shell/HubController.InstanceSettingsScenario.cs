/*
 * Runs scripted headless checks of the hub shell: one for per-instance extension settings pages
 * and one for chains of docked widget panels. The settings scenario drives a real ExtensionService
 * and a HubController through opening, editing, switching, acting on and deleting instances, and
 * records each check in OutputChecks. The dock scenario builds a four-widget dock chain and checks
 * that moving, dragging, scaling, resizing, tilting, hiding and removing panels keeps followers
 * attached or detached as expected. Both scenarios dispose the host in finally, so a failed check
 * does not leak it.
 */
namespace MitaFen.Shell;
using System;
using System.Collections.Generic;using System.IO;using System.Linq;using System.Numerics;
using App.Controls;
using MitaFen.Core;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
internal sealed partial class HubController:IDisposable{
/// <summary>
/// The output folder must not already exist; the method throws before creating anything, so a
/// previous run's results are never mixed in.
/// </summary>
internal static int RunSettingsScenario(string packageFolder,string outputFolder){OutputChecks run=new OutputChecks();run.output=outputFolder;if(Directory.Exists(run.output))throw new InvalidOperationException(Localization.UiStrings.agq());Directory.CreateDirectory(run.output);run.checks=new List<string>();ExtensionService service=new(Path.Combine(run.output,Localization.UiStrings.aeK()),Path.Combine(AppContext.BaseDirectory,Localization.UiStrings.Zg()),false,null);run.host=null;
// Two instances of the same extension are created so the later steps can check that settings state
// for one does not show up in the other.
try{InjectionState injection=new InjectionState();service.ImportAsync(Path.Combine(packageFolder,Localization.UiStrings.agR()),default,false,false).GetAwaiter().GetResult();service.SetEnabledAsync(Localization.UiStrings.gH(),true,true).GetAwaiter().GetResult();Guid firstInstance=service.CreateInstanceAsync(Localization.UiStrings.gH(),Localization.UiStrings.gF(),Localization.UiStrings.agr()).GetAwaiter().GetResult();Guid secondInstance=service.CreateInstanceAsync(Localization.UiStrings.gH(),Localization.UiStrings.gF(),Localization.UiStrings.agS()).GetAwaiter().GetResult();
// The injection callback only counts injected input, and the final check expects zero. Views and
// windows are cleared so only the synced extension widgets exist.
injection.injected=0;run.host=new(DelegateCache.Instance.OnNoteQ,false,null,injection.CountInjectedInput,null,null,service,false);run.host.Project=new HubProject{ReduceMotion=true,WidgetPresetsMigrated=true};run.host.widgetViews.Clear();run.host.Active.Windows.Clear();
// These readiness flags are set directly instead of being loaded, so the widget sync below runs
// against an empty dock, scope and history state.
run.host.panelDocksLoaded=run.host.widgetScopeReady=run.host.historyReady=true;
// The head sits at y = -100 and the head-follow preview is committed and completed, so widget
// placement is settled before the first instance's view is looked up.
run.host.SyncWidgetViews(run.host.EnumerateWidgetDefinitions().ToArray());run.host.input=CreateHeadInput(Matrix4x4.CreateTranslation(0,-100,0),true);run.host.gesture.DoubleGrab(FollowTarget.Head);run.host.gesture.CommitPreview();run.host.projection.Complete();string viewKey=run.host.FindWidgetViewKey(firstInstance,Localization.UiStrings.zz());WidgetView view=run.host.widgetViews[viewKey];
// The view is placed 2 units in front of the head at the same height; the toolbar for it must
// contain a label matching IsFLabel before settings are opened.
view.Open=view.Visible=true;view.Pose=Matrix4x4.CreateTranslation(0,-100,-2);run.host.SyncExtensions();run.WriteOutputCheck(run.host.BuildToolbarSections(viewKey,view,[],true).Item3.Any(DelegateCache.Instance.IsFLabel),Localization.UiStrings.ags());run.host.OpenInstanceSettings(view);run.host.GetSettingsBitmap();
// The settings panel must be placed within 2 units of the head pose set above.
run.WriteOutputCheck(Vector3.Distance(run.host.settingsPose.Translation,run.host.input.Head.Translation)<2,Localization.UiStrings.agT());
// Category 6 is the page that ApplySettingsPage(6) restores later. Activating the matching hit
// triggers asynchronous page output, which WaitForOutput polls for.
run.WriteOutputCheck(run.host.settingsOpen&&run.host.ComponentCategory==6&&run.host.vrSettingsCatalogInstance==firstInstance&&run.host.settingsHits.Any(DelegateCache.Instance.HasLabelContainingB)&&!run.host.settingsHits.Any(DelegateCache.Instance.HasLabelContainingC),Localization.UiStrings.agt());run.WriteOutputCheck(run.host.GetSettingsBitmap(),Localization.UiStrings.agU());run.host.settingsHits.First(DelegateCache.Instance.HasLabelContainingD).Activate(0f);run.WaitForOutput(run.HasOutputView);
// The form object captured here is reused after switching instances to check that its edit is
// kept.
ManagementViewContext context=run.host.vrSettingsSnapshot.Context;run.WriteOutputCheck(context is not null&&context.Surface==Localization.UiStrings.agu()&&context.InstanceId==firstInstance,Localization.UiStrings.agV());ExtensionFormState form=run.host.extensionForms[run.host.VrSettingsFormKey];form.Edit(Localization.UiStrings.agv(),ExtensionJson.Value(Localization.UiStrings.agW()));
// Saved so the switch to the second instance can be shown to produce a different form key.
string previousFormKey=run.host.VrSettingsFormKey;
// The second instance's form must have its own key and must not show the edit made in the first
// form. Switching back to the first instance then reopens its page.
run.host.OpenSettingsPage(Localization.UiStrings.gH(),Localization.UiStrings.agw(),secondInstance);run.WaitForOutput(run.HasOutputPage);run.WriteOutputCheck(run.host.VrSettingsFormKey!=previousFormKey&&run.host.extensionForms[run.host.VrSettingsFormKey].Value(run.host.extensionForms[run.host.VrSettingsFormKey].Node(Localization.UiStrings.agv())).GetString()==Localization.UiStrings.Bx(),Localization.UiStrings.agX());run.host.OpenSettingsPage(Localization.UiStrings.gH(),Localization.UiStrings.agw(),firstInstance);run.WaitForOutput(run.HasOutputLayout);
run.host.GetSettingsBitmap();
// Checks the same form object captured before the switch, so the edited value survived the round
// trip to the other instance.
run.WriteOutputCheck(form.Value(form.Node(Localization.UiStrings.agv())).GetString()==Localization.UiStrings.agW(),Localization.UiStrings.agx());
// The action is sent with an empty JSON payload; an empty error string after the output arrives
// counts as success.
run.WriteOutputCheck(run.host.GetSettingsBitmap(),Localization.UiStrings.agY());ManagementPageSnapshot snapshot=run.host.vrSettingsSnapshot;UiNode actionNode=form.Node(Localization.UiStrings.aAy());run.host.HandleSettingsAction(snapshot,form,actionNode,ExtensionJson.Empty);run.WaitForOutput(run.HasOutputChildren);run.WriteOutputCheck(run.host.vrSettingsError.Length==0,Localization.UiStrings.agy());
// Single throws if zero or several children match, and the catch then records that as an exception
// line instead of a check result.
run.host.OpenSettingsPage(Localization.UiStrings.gH(),Localization.UiStrings.agw(),secondInstance);run.WaitForOutput(run.HasOutputContent);run.WriteOutputCheck(run.host.vrSettingsSnapshot.View.Document.Root.Children.Single(DelegateCache.Instance.IsDefaultNodeAlt).Label?.Text==Localization.UiStrings.xU(),Localization.UiStrings.agZ());
service.DeleteInstanceAsync(secondInstance).GetAwaiter().GetResult();
// The deleted instance is the one whose page is shown, so syncing must drop the snapshot and mark
// the page stopped.
run.host.SyncExtensions();run.WriteOutputCheck(run.host.vrSettingsSnapshot is null&&run.host.vrSettingsStopped,Localization.UiStrings.agz());
run.host.ClearSettingsState(true);
// Resets to category 6 after clearing, matching the page checked earlier, so the hit list can be
// rechecked without the deleted instance.
run.host.ApplySettingsPage(6);
run.host.GetSettingsBitmap();
run.WriteOutputCheck(!run.host.settingsHits.Any(DelegateCache.Instance.HasLabelContainingE),Localization.UiStrings.aHA());
// Passing null for the instance opens the page without an instance context; its surface must still
// match the instance pages' surface.
run.host.OpenSettingsPage(Localization.UiStrings.gH(),Localization.UiStrings.gi(),null);run.WaitForOutput(run.HasOutputDocument);run.WriteOutputCheck(run.host.vrSettingsSnapshot.Context.Surface==Localization.UiStrings.agu()&&run.host.vrSettingsSnapshot.Context.InstanceId==null,Localization.UiStrings.aHa());
run.WriteOutputCheck(run.host.GetSettingsBitmap(),Localization.UiStrings.aHB());
// Confirms the whole run counted no injected input through the host callback.
run.WriteOutputCheck(injection.injected==0,Localization.UiStrings.aHb());}catch(Exception ex){run.checks.Add(Localization.UiStrings.FailPrefix()+ex);File.WriteAllLines(Path.Combine(run.output,Localization.UiStrings.ResultsFileName()),run.checks);}finally{run.host?.Dispose();service.DisposeAsync().AsTask().GetAwaiter().GetResult();}
// The exit code is 1 when any recorded line matches the StartsWithPrefixD predicate, otherwise 0.
return run.checks.Any(DelegateCache.Instance.StartsWithPrefixD)?1:0;}
/// <summary>
/// The host is built without an extension service; widgets are created by DockScenarioState and
/// each check result goes to the caller's callback.
/// </summary>
private static void RunDockScenario(Action<bool,string>check){DockScenarioState scenario=new DockScenarioState();scenario.host=new(DelegateCache.Instance.OnNoteR,false,null,DelegateCache.Instance.OnNoteU,null,null,null,false);
// The four widgets form a chain: child docks to root, grandchild to child and leaf to grandchild.
try{scenario.host.Project.ReduceMotion=true;string root=scenario.CreateWidget(Localization.UiStrings.aHC());string child=scenario.CreateWidget(Localization.UiStrings.oe());string grandchild=scenario.CreateWidget(Localization.UiStrings.aHc());string leaf=scenario.CreateWidget(Localization.UiStrings.aHD());scenario.host.panelDocksLoaded=true;
// Along values -1, 1 and 0 cover both ends and the middle of an edge across the chain.
scenario.host.panelDocks.Attach(child,new PanelDock(root,DockSide.Bottom,-1f,null,null));
scenario.host.panelDocks.Attach(grandchild,new PanelDock(child,DockSide.Right,1f,null,null));
// The grandchild's pose is recorded before root is rotated, moved and resized, so the check can
// prove the whole chain moved.
scenario.host.panelDocks.Attach(leaf,new PanelDock(grandchild,DockSide.Top,0f,null,null));scenario.RefreshDocks();Matrix4x4 grandchildPose=scenario.host.widgetViews[grandchild].Pose;scenario.host.widgetViews[root].Pose=Matrix4x4.CreateRotationY(0.6f)*Matrix4x4.CreateRotationZ(0.2f)*Matrix4x4.CreateTranslation(0.35f,-99.8f,-2.2f);
scenario.host.widgetViews[root].LayoutWidth=820;scenario.host.widgetViews[root].LayoutHeight=460;scenario.RefreshDocks();check(new[]{child,grandchild,leaf}.All(scenario.PoseMatchesDock)&&!IsSamePose(grandchildPose,scenario.host.widgetViews[grandchild].Pose),Localization.UiStrings.aHd());Matrix4x4 rootPose=scenario.host.widgetViews[root].Pose;
// While child is dragged 0.3 units with the hand, its link is dropped but root stays put and the
// descendants keep following child.
var hand=new ControllerState(1u,true,Matrix4x4.Identity,true,false,0f,true,false,0f,false,false,null,true,null,null,false,false,false);scenario.host.hands[0]=hand;scenario.host.BeginDrag(0,child,null);scenario.host.widgetViews[child].Pose=MatrixMath.Translate(scenario.host.widgetViews[child].Pose,0.3f,0.1f,0f);scenario.host.hands[0]=hand with{Pose=Matrix4x4.CreateTranslation(0.3f,0,0)};scenario.RefreshDocks();check(!scenario.host.panelDocks.Links.ContainsKey(child)&&IsSamePose(rootPose,scenario.host.widgetViews[root].Pose)&&new[]{grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHE());
// Finishing the drag restores child's link. The hand is reset so the next drag starts from the
// identity pose.
scenario.host.FinishDrag();scenario.RefreshDocks();check(new[]{child,grandchild,leaf}.All(scenario.PoseMatchesDock)&&scenario.host.panelDocks.Links.ContainsKey(child),Localization.UiStrings.aHe());scenario.host.hands[0]=hand;
// This drag only scales child to 1.4 without moving it.
scenario.host.BeginDrag(0,child,null);scenario.host.widgetViews[child].Scale=1.4;scenario.RefreshDocks();Matrix4x4 scaledPose=scenario.host.widgetViews[child].Pose;
// A scale-only drag keeps the link and the scaled pose, with descendants still following.
scenario.host.EndDrag();scenario.RefreshDocks();check(scenario.host.panelDocks.Links.ContainsKey(child)&&IsSamePose(scaledPose,scenario.host.widgetViews[child].Pose)&&new[]{grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHF());
// Scaling to 1.5 and moving 1 unit with the hand ends with child undocked; grandchild and leaf
// stay docked to it.
scenario.host.hands[0]=hand;scenario.host.BeginDrag(0,child,null);scenario.host.widgetViews[child].Scale=1.5;scenario.host.widgetViews[child].Pose=MatrixMath.Translate(scenario.host.widgetViews[child].Pose,1f,0f,0f);scenario.host.hands[0]=hand with{Pose=Matrix4x4.CreateTranslation(1,0,0)};scenario.RefreshDocks();scenario.host.EndDrag();scenario.RefreshDocks();check(!scenario.host.panelDocks.Links.ContainsKey(child)&&new[]{grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHf());
// For every side and along value, child is re-docked at the standard widget size. The pointer is
// placed at offset (+width/2, -height/2) from its pose and pushed 1 unit in z.
foreach(DockSide side in Enum.GetValues<DockSide>()){foreach(float along in new[]{-1f,0f,1f}){scenario.host.panelDocks.Attach(child,new PanelDock(root,side,along,null,null));scenario.host.widgetViews[child].LayoutWidth=WidgetWidth;scenario.host.widgetViews[child].LayoutHeight=WidgetHeight;scenario.RefreshDocks();WidgetView childView=scenario.host.widgetViews[child];DockPanelState childState=scenario.host.BuildDockPanelStates(false,false)[child];Matrix4x4 corner=MatrixMath.Translate(childView.Pose,childState.Width/2f,-childState.Height/2f,1f);
// The hit at UV (0.99, 0.99) starts a corner resize at t=1000 ms; the move at 1050 ms drags the
// pointer by (0.1, -0.1).
var pointer=new ControllerState(1u,true,corner,false,true,0f,true,false,0f,false,false,null,true,null,null,false,false,false);scenario.host.previousTrigger[0]=false;PointerHit hit=new(child,null,new Vector2(0.99f,0.99f),1f,null);bool resizeStarted=scenario.host.TryHandleResizeGesture(0,pointer,hit,1000d);scenario.host.TryHandleResizeGesture(0,pointer with{Pose=MatrixMath.Translate(corner,0.1f,-0.1f,0f)},null,1050d);scenario.RefreshDocks();Matrix4x4 resizedPose=childView.Pose;
// After release at 1100 ms the link must keep its side and along value and the pose reached during
// the resize, with the whole chain still matching its docks.
scenario.host.TryHandleResizeGesture(0,pointer with{Trigger=false},null,1100d);scenario.RefreshDocks();check(resizeStarted&&scenario.host.panelDocks.Links[child].Edge==side&&scenario.host.panelDocks.Links[child].Along==along&&IsSamePose(resizedPose,childView.Pose)&&new[]{child,grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHG()+side+Localization.UiStrings.aHg()+along+Localization.UiStrings.aHH());}}
// For each side, child is placed where a 32-degree dock would put it while a drag is active,
// starting from a 0-degree dock.
foreach(DockSide side in Enum.GetValues<DockSide>()){scenario.host.panelDocks.Attach(child,new PanelDock(root,side,0f,0f,null));scenario.RefreshDocks();scenario.host.hands[0]=hand;scenario.host.BeginDrag(0,child,null);Dictionary<string,DockPanelState> states=scenario.host.BuildDockPanelStates(false,false);DockPanelState rootState=scenario.host.panelDocks.Resolve(root,states,0f,null);DockPanelState childState=states[child];scenario.host.widgetViews[child].Pose=PanelDockGraph.Pose(rootState,childState.Width,childState.Height,new PanelDock(root,side,0f,32f,null),0f);scenario.RefreshDocks();Matrix4x4 tiltedPose=scenario.host.widgetViews[child].Pose;
// Ending the drag must store the tilt as the dock angle, within 0.01 degrees, and keep the tilted
// pose.
scenario.host.EndDrag();scenario.RefreshDocks();check(scenario.host.panelDocks.Links.TryGetValue(child,out PanelDock? dock)&&Math.Abs(dock.AngleDegrees!.Value-32f)<0.01&&IsSamePose(tiltedPose,scenario.host.widgetViews[child].Pose)&&new[]{grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHh()+side);}
// Closing root hides all three followers and reopening shows them again.
scenario.host.widgetViews[root].Open=false;scenario.RefreshDocks();check(new[]{child,grandchild,leaf}.All(scenario.IsWidgetHidden),Localization.UiStrings.aHI());scenario.host.widgetViews[root].Open=true;scenario.RefreshDocks();check(new[]{child,grandchild,leaf}.All(scenario.IsWidgetVisible),Localization.UiStrings.aHi());
// Root is removed mid-drag, so finishing the drag must leave child undocked and visible. A new
// root is then created for the last check.
scenario.host.hands[0]=hand;scenario.host.BeginDrag(0,child,null);scenario.host.panelDocks.Remove(root);scenario.host.widgetViews.Remove(root);scenario.host.FinishDrag();scenario.RefreshDocks();check(!scenario.host.panelDocks.Links.ContainsKey(child)&&scenario.host.widgetViews[child].Visible&&new[]{grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHJ());root=scenario.CreateWidget(Localization.UiStrings.aHj());
// Removing the dock target without a drag must keep child where it was docked and leave all three
// widgets shown.
scenario.host.panelDocks.Attach(child,new PanelDock(root,DockSide.Bottom,0f,null,null));scenario.RefreshDocks();Matrix4x4 dockedPose=scenario.host.widgetViews[child].Pose;scenario.host.panelDocks.Remove(root);scenario.host.widgetViews.Remove(root);scenario.RefreshDocks();check(IsSamePose(dockedPose,scenario.host.widgetViews[child].Pose)&&new[]{child,grandchild,leaf}.All(scenario.IsWidgetShown)&&new[]{grandchild,leaf}.All(scenario.PoseMatchesDock),Localization.UiStrings.aHK());}
finally{scenario.host?.Dispose();}}
}
