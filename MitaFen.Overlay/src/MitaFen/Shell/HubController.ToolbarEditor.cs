/*
 * Draws the scrollable button grid for a toolbar widget, and runs the editor that lets the user
 * pick a toolbar owner and slot and then show, hide, reorder or reset its entries and turn
 * extension toolbars on or off. Each edit reads a fresh ToolbarSnapshot through QueryToolbar,
 * rewrites the user ToolbarUserConfiguration and saves it with SaveToolbarConfiguration. Editor
 * state lives in the toolbarSettings* fields. Every button callback goes through
 * CreateRevisionGuardedAction, so a click built for an older page state is dropped once the owner,
 * slot, workspace, extensions or a revision counter has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using Launcher;
using Panels;
using MitaFen.ExtensionContracts;
using MitaFen.Extensions;
using Widgets;
using UiStrings = Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController : IHeadsetSession, IDisposable
{
/// <summary>
/// Lays out entries on a fixed 38 px pitch with 32 px buttons. For example, a 100 px wide area
/// gives 2 columns, 5 entries give 3 rows and a content height of 114, and an 80 px tall area
/// clamps Scroll to 0..34.
/// </summary>
void LayoutWidget(HudPainter list,WidgetView widget)
{
ToolbarItem[]content=ResolveWidgetEntries(widget);
// The label stamp is refreshed on every layout, so it always matches the entries drawn in this
// pass.
widget.ToolbarContentStamp=JoinEntryLabels(content);
Rect bounds=GetContentRect(widget);
// At least one column, so a rect narrower than 38 px still gets a grid and never divides by zero.
int columns=Math.Max(1,(int)(bounds.Width/38));
// Ceiling division, so a partly filled last row still counts as a full row.
int rows=(content.Length+columns-1)/columns;
widget.ContentHeight=rows*38;
// Re-clamped on every layout, because the entry count or the area size may have shrunk since the
// last scroll.
widget.Scroll=Math.Clamp(widget.Scroll,0,Math.Max(0,widget.ContentHeight-bounds.Height));
list.PushClip(bounds);
for(int index=0;index<content.Length;index++)
{
Rect slot=new(bounds.X+index%columns*38,bounds.Y+index/columns*38-widget.Scroll,32,32);
// Slots scrolled fully out of view are skipped, so they add neither drawing nor hit rects.
if(!slot.IntersectsWith(bounds))continue;
// PushClip only clips drawing. Hit rects that DrawToolbarAction adds from here on are cut to the
// viewport, so a half-scrolled button can't be pressed outside it.
int clipped=list.Hits.Count;
// Hits is read before and after this call to find the hit rects this one button added.
DrawToolbarAction(list,content[index],slot,false);
for(int hitIndex=clipped;hitIndex<list.Hits.Count;hitIndex++)
list.Hits[hitIndex]=list.Hits[hitIndex] with{Bounds=Rect.Intersect(list.Hits[hitIndex].Bounds,bounds)};
}
list.PopDrawing();
// The meter is drawn after PopDrawing, so it sits outside the content clip.
list.DrawMeter(GetTrackRect(widget),widget.Scroll,widget.ContentHeight,bounds.Height,false);
}
/// <summary>
/// Holds every editor field plus the key of each settings target, so the value changes when any of
/// them changes. The \0 separators stop two neighbouring values from running together into the same
/// text.
/// </summary>
string ToolbarSettingsEditorState=>$"{toolbarSettingsOwner}\0{toolbarSettingsSlot}\0{toolbarSettingsPanel}\0{toolbarSettingsDelete}\0{toolbarSettingsAdding}\0{toolbarSettingsUiRevision}\0{toolbarConfigurationRevision}\0"+string.Join(';',BuildSettingsTargets().Select(BuildDefinitionKey));
/// <summary>
/// The frame window is always listed first. After it come built-in windows, content windows (using
/// the content name, or the key when there is none) and widget views, each kept only when
/// CanOpenPanel allows it.
/// </summary>
KeyLabel[]BuildSettingsTargets(){List<KeyLabel>sources=[new(UiStrings.FrameWindow(),LocalizationManager.Translate(UiStrings.Eq()))];foreach(string key in BuiltinWindowKeys.Where(CanOpenPanel))sources.Add(new(key,LocalizationManager.Lookup(UiStrings.aQa()+key)));sources.AddRange(contentWindows.Where(item=>CanOpenPanel(item.Key,item.Value)).Select(item=>new KeyLabel(item.Key,item.Value.Content?.Name??item.Key)));sources.AddRange(widgetViews.Where(item=>CanOpenPanel(item.Key,item.Value)).Select(item=>new KeyLabel(item.Key,item.Value.Definition.Name)));return[..sources];}
/// <summary>
/// Bumping toolbarSettingsUiRevision makes every guarded action created earlier do nothing. The
/// layout caches and nextUi are reset along with it.
/// </summary>
void ResetUiRevision(){toolbarSettingsUiRevision++;ClearLayoutCaches();nextUi=0;}
/// <summary>
/// Captures the workspace, owner, slot and three revision numbers when the action is created. The
/// returned action does nothing if any of them differs when it runs. Unless preserveDelete is set,
/// it clears the pending delete before running the action.
/// </summary>
Action CreateRevisionGuardedAction(Action action,bool preserveDelete=false)
{var workspace=Active.Id; string? owner=toolbarSettingsOwner; string? slot=toolbarSettingsSlot; long revision=toolbarSettingsUiRevision;long configurationRevision=toolbarConfigurationRevision;var structureRevision=extensionSnapshot.StructureRevision;return()=>{if(toolbarSettingsUiRevision!=revision||toolbarConfigurationRevision!=configurationRevision||extensionSnapshot.StructureRevision!=structureRevision||Active.Id!=workspace||toolbarSettingsOwner!=owner||toolbarSettingsSlot!=slot)return;if(!preserveDelete)toolbarSettingsDelete=null;action();};}
/// <summary>
/// Leaves out the one runtime contribution matched by its fixed extension id and definition id, so
/// it never appears as a toggle in the editor.
/// </summary>
static RegisteredToolbar[]ToolbarContributionsForEditing(ToolbarSnapshot snapshot)=>snapshot.Contributions.Where(contribution=>contribution.ExtensionId!="opendesktopvr.runtime"||contribution.Definition.Id!=UiStrings.ro()).ToArray();
/// <summary>
/// With no saved configuration, this returns an empty one for the snapshot's slot and owner, so
/// callers never have to handle null.
/// </summary>
static ToolbarUserConfiguration ToolbarEditConfiguration(ToolbarSnapshot snapshot)=>snapshot.Configured??new(snapshot.Context.Slot,snapshot.Context.Owner.Id,[],[]);
/// <summary>
/// Every override is resolved as not hidden, so hidden entries still show in the editor list, where
/// they can be turned back on.
/// </summary>
static ResolvedToolbarEntry[] ResolveToolbarEditing(ToolbarSnapshot snapshot){ToolbarUserConfiguration configuration=ToolbarEditConfiguration(snapshot);return ToolbarComposition.ResolveEditable(snapshot.Context,snapshot.Defaults,snapshot.Contributions,configuration with{Entries=[.. configuration.Entries.Select(entry=>entry with{Hidden=false})]});}
ToolbarSlotDescriptor[]GetSlotDescriptors()=>GetToolbarSlots(toolbarSettingsOwner);
/// <summary>
/// Handles two option kinds: the owner picker and the slot picker. Picking either one clears the
/// selected panel, the pending delete and the adding mode, then bumps the UI revision so that older
/// menu actions lapse.
/// </summary>
void FillToolbarOptions(string kind,List<(string Label,bool Selected,Action Activate)>options)
{if(kind==UiStrings.aQB()){foreach(KeyLabel source in BuildSettingsTargets())options.Add((source.Label,source.Key==toolbarSettingsOwner,CreateRevisionGuardedAction(()=>{toolbarSettingsOwner=source.Key;toolbarSettingsPanel=null;toolbarSettingsDelete=null;toolbarSettingsAdding=false;ResetUiRevision();})));return;}
if(kind==UiStrings.aQb()){ToolbarSlotDescriptor[]slots=GetSlotDescriptors();
foreach(var slot in slots)options.Add((LocalizationManager.Lookup(UiStrings.aQC()+slot.Id),slot.Id==toolbarSettingsSlot,CreateRevisionGuardedAction(()=>{toolbarSettingsSlot=slot.Id;toolbarSettingsPanel=null;toolbarSettingsDelete=null;toolbarSettingsAdding=false;ResetUiRevision();})));}
}
/// <summary>
/// Removes any override with this id and appends a copy with only Hidden changed, keeping its other
/// fields. An entry with no override gets a new blank one.
/// </summary>
void SetEntryVisibility(string id,bool visible)
{ToolbarUserConfiguration configuration=ToolbarEditConfiguration(QueryToolbar(toolbarSettingsOwner!,toolbarSettingsSlot));var item=configuration.Entries.FirstOrDefault(entry=>entry.Id==id)??new(id,null,null,null);SaveToolbarConfiguration(toolbarSettingsOwner!,configuration with{Entries=[.. configuration.Entries.Where(entry=>entry.Id!=id),item with{Hidden=!visible}]});}
/// <summary>
/// Every resolved entry gets its list position as Order, and the moved entry takes the placement of
/// the entry it lands on. For example, moving A to index 2 in [A,B,C] gives [B,C,A] with orders
/// 0,1,2, and A takes C's placement. Overrides for ids that no longer resolve keep their old
/// values.
/// </summary>
void MoveEntryToIndex(string id,int index)
{
ToolbarSnapshot snapshot=QueryToolbar(toolbarSettingsOwner!,toolbarSettingsSlot);
ToolbarUserConfiguration configuration=ToolbarEditConfiguration(snapshot);
var entries=ResolveToolbarEditing(snapshot).ToList();
int sourceIndex=entries.FindIndex(entry=>entry.Id==id);
// Ignores unknown ids, out-of-range targets and moves onto the entry's own position, so nothing is
// saved in those cases.
if(sourceIndex<0||index<0||index>=entries.Count||sourceIndex==index)return;
ResolvedToolbarEntry moved=entries[sourceIndex] with{Placement=entries[index].Placement};
entries.RemoveAt(sourceIndex);entries.Insert(index,moved);
// ToDictionary throws on duplicate keys, so each override id must be unique in the saved
// configuration.
var overrides=configuration.Entries.ToDictionary(entry=>entry.Id,StringComparer.Ordinal);for(int position=0;position<entries.Count;position++){ResolvedToolbarEntry entry=entries[position];ToolbarEntryOverride item=overrides.GetValueOrDefault(entry.Id)??new(entry.Id,null,null,null);overrides[entry.Id]=item with{Order=position,Placement=entry.Placement};}
SaveToolbarConfiguration(toolbarSettingsOwner!,configuration with{Entries=[.. overrides.Values]});
}
/// <summary>
/// Only finds the current index. A result that falls off either end is rejected by
/// MoveEntryToIndex.
/// </summary>
void MoveEntryByOffset(string id,int delta){int index=Array.FindIndex(ResolveToolbarEditing(QueryToolbar(toolbarSettingsOwner!,toolbarSettingsSlot)),entry=>entry.Id==id);if(index>=0)MoveEntryToIndex(id,index+delta);}
/// <summary>
/// Removes the id from both lists and then adds it to exactly one, so a contribution is never both
/// enabled and disabled. The id has the form extension id/definition id.
/// </summary>
void SetContributionEnabled(string id,bool enabled)
{ToolbarUserConfiguration configuration=ToolbarEditConfiguration(QueryToolbar(toolbarSettingsOwner!,toolbarSettingsSlot));SaveToolbarConfiguration(toolbarSettingsOwner!,configuration with{EnabledContributions=[.. configuration.EnabledContributions.Where(key=>key!=id),.. enabled?new[]{id}:[]],DisabledContributions=[.. configuration.DisabledContributions.Where(key=>key!=id),.. enabled?[]:new[]{id}]});}
/// <summary>
/// Tries several sources in order: two fixed special entries, the built-in items for the current
/// owner and slot, the host action catalog, a fixed id table, then the action labels of the live
/// extensions. If none match, it returns a generic fallback label.
/// </summary>
string GetEntryDisplayName(ResolvedToolbarEntry entry)
{if(entry.Id==UiStrings.aQc() || entry.ActionId==UiStrings.apM())return LocalizationManager.Lookup(UiStrings.aQD());if(entry.Id==UiStrings.akF()||entry.ActionId==UiStrings.akc())return LocalizationManager.Translate(UiStrings.aQd());
(ToolbarItem[],ToolbarItem[],ToolbarItem[])groups=toolbarSettingsSlot==UiStrings.WristWindow()?CreateWristToolbarEntries():toolbarSettingsOwner==UiStrings.FrameWindow()?BuildToolbarButtons(false):BuildToolbarSections(toolbarSettingsOwner,ResolvePanel(toolbarSettingsOwner),BuildToolbarItems(toolbarSettingsOwner==null?null:ResolvePanel(toolbarSettingsOwner)),false);
// Built-in items have no stored id, so each one's entry id is rebuilt with the current toolbar
// context and compared with the entry's id.
foreach(ToolbarItem known in groups.Item1.Concat(groups.Item2).Concat(groups.Item3))
if(UiStrings.aaM()+CreateToolbarEntry(known,UiStrings.LM(),CreateToolbarContext(toolbarSettingsOwner,toolbarSettingsSlot)).Id==entry.Id)
{if(known.IsTitle)return LocalizationManager.Lookup(UiStrings.aQD());string label=known.Label;return label==UiStrings.KeyboardWindow()?LocalizationManager.Translate(UiStrings.aQF()):label==UiStrings.SettingsWindow()?LocalizationManager.Translate(UiStrings.ake()):label==UiStrings.aQE()||label==UiStrings.aQe()?LocalizationManager.Lookup(UiStrings.aQf()):LocalizationManager.Translate(known.Label);}
HostActionDescriptor? descriptor=HostCatalog.FindAction(entry.ActionId);if(descriptor!=null)return LocalizationManager.Lookup(UiStrings.sV()+descriptor.Id);
string id=entry.Id;
if(id==UiStrings.aQG())return LocalizationManager.Translate(UiStrings.ake());
if(id==UiStrings.aQg())return LocalizationManager.Translate(UiStrings.aQF());
if(id==UiStrings.aQH())return LocalizationManager.Lookup(UiStrings.aQf());
if(id==UiStrings.aQI())return LocalizationManager.Translate(UiStrings.yH());
if(id==UiStrings.aQL())return LocalizationManager.Translate(UiStrings.aLz());
if(id==UiStrings.aQi())return LocalizationManager.Translate(UiStrings.ait());
if(id==UiStrings.aQJ())return LocalizationManager.Translate(UiStrings.aQp());
if(id==UiStrings.aQj())return LocalizationManager.Translate(UiStrings.akV());
if(id==UiStrings.aQm())return LocalizationManager.Translate(UiStrings.aiu());
if(id==UiStrings.aQh())return LocalizationManager.Translate(UiStrings.acT());
if(id==UiStrings.aQl())return LocalizationManager.Translate(UiStrings.acx());
if(id==UiStrings.aQO())return LocalizationManager.Translate(UiStrings.aQQ());
if(id==UiStrings.aQo())return LocalizationManager.Translate(UiStrings.aiQ());
if(id==UiStrings.aQM())return LocalizationManager.Translate(UiStrings.aQq());
if(id==UiStrings.aQN())return LocalizationManager.Translate(UiStrings.aQR());
if(id==UiStrings.aQn())return LocalizationManager.Translate(UiStrings.aPR());
if(id==UiStrings.aQk())return LocalizationManager.Translate(UiStrings.aQr());
if(id==UiStrings.aQK())return LocalizationManager.Translate(UiStrings.lE());
if(id==UiStrings.aQP())return LocalizationManager.Lookup(UiStrings.akD());
// Returns the label of the first live extension whose manifest declares this action id.
foreach(ExtensionLive live in extensionSnapshot.Live){ActionContribution? action=live.Package.Manifest.Contributes.Actions.FirstOrDefault(item=>item.Id==entry.ActionId);if(action!=null)return live.Package.Text(action.LabelKey,ExtensionLanguage);}
return LocalizationManager.Lookup(UiStrings.aQS());
}
/// <summary>
/// Rebuilds the whole editor page on each call, after first correcting an owner or slot that is no
/// longer valid.
/// </summary>
StackPanel2 BuildSettingsPage(HudPainter list)
{StackPanel2 body=new();KeyLabel[] sources=BuildSettingsTargets();if(!sources.Any(source=>source.Key==toolbarSettingsOwner)){toolbarSettingsOwner=UiStrings.FrameWindow();toolbarSettingsSlot=UiStrings.Bx();toolbarSettingsPanel=null;}
// An empty or unknown slot falls back to the default slot reported for the owner.
ToolbarContext defaultContext=QueryToolbar(toolbarSettingsOwner!,null).Context;if(toolbarSettingsSlot.Length==0||!ToolbarSlots.Any(slot=>slot.Id==toolbarSettingsSlot))toolbarSettingsSlot=defaultContext.Slot;
// The reset button saves an empty configuration, and it is enabled only while a saved
// configuration exists.
body.AddChild(new Heading(LocalizationManager.Lookup(UiStrings.aQs()),true));AddTextRow(UiStrings.aQT(),UiStrings.aQB(),sources.Single(item=>item.Key==toolbarSettingsOwner).Label,false);ToolbarSnapshot snapshot=QueryToolbar(toolbarSettingsOwner!,toolbarSettingsSlot);ToolbarUserConfiguration configuration=ToolbarEditConfiguration(snapshot);AddActions(body,[CreateButton("Home/CQh.png",()=>SaveToolbarConfiguration(toolbarSettingsOwner!,new(toolbarSettingsSlot!,toolbarSettingsOwner!,[],[])),false,snapshot.Configured!=null)]);body.AddChild(new Divider());
// Conflict lines use display names where the entry resolves, and the raw ids otherwise.
ResolvedToolbarEntry[] entries=ResolveToolbarEditing(snapshot);ToolbarConflict[] conflicts=ToolbarComposition.FindConflicts(snapshot.Context,snapshot.Defaults,snapshot.Contributions,configuration);for(int index=0;index<conflicts.Length;index++){ToolbarConflict conflict=conflicts[index];ResolvedToolbarEntry? winner=entries.FirstOrDefault(entry=>entry.Id==conflict.WinnerEntryId);ResolvedToolbarEntry? loser=entries.FirstOrDefault(entry=>entry.Id==conflict.TargetId);string? target=loser is null?conflict.TargetId:GetEntryDisplayName(loser);string? displaced=winner is null?conflict.WinnerEntryId:GetEntryDisplayName(winner);body.AddChild(new TextBlock2($"{UiStrings.aQt()}{target}{UiStrings.aQU()}{displaced}{UiStrings.aQu()}",13,true,true));}
// The list key includes owner and slot, so switching either one starts a different list. The
// dragged item id is passed only while a reorder hand is active.
body.AddChild(new DraggableList($"Cefndir/CQL.png;{toolbarSettingsOwner};{toolbarSettingsSlot}",[.. entries.Select(BuildEntryElement)],settingsReorderHand>=0?settingsReorderItemId:null,46));
body.AddChild(new Heading(LocalizationManager.Lookup(UiStrings.aQv()),true));body.AddChild(new TextBlock2(LocalizationManager.Lookup(UiStrings.aQW()),13,true,true));
RegisteredToolbar[] extensionToolbars=ToolbarContributionsForEditing(snapshot);if(extensionToolbars.Length == 0)body.AddChild(new TextBlock2(LocalizationManager.Lookup(UiStrings.aQw()),13,true,true));
// The toggle flips the enabled state read when the page was built. The guard drops the click if
// the configuration revision has changed since then.
foreach(RegisteredToolbar contribution in extensionToolbars){string id=contribution.ExtensionId+"/"+contribution.Definition.Id;bool enabled=ToolbarComposition.IsEnabled(snapshot.Context,contribution,configuration);ExtensionLive extension=extensionSnapshot.Live.First(item=>item.Package.Manifest.Id==contribution.ExtensionId);string title=extension.Package.Text(extension.Package.Manifest.NameKey,ExtensionLanguage)+"  "+string.Join("  ",contribution.Definition.Entries.Select(entry=>GetEntryDisplayName(new ResolvedToolbarEntry(entry.Id,entry.ActionId,entry.Target??snapshot.Context.Owner,entry.Arguments??ExtensionJson.Empty,entry.Icon,entry.Placement,entry.ExposeWhenChecked,contribution.ExtensionId))).Distinct());body.AddChild(new LabeledField(title,list.CreateToggle(enabled,CreateRevisionGuardedAction(()=>SetContributionEnabled(id,!enabled)),LocalizationManager.Lookup(UiStrings.aQX())+"  "+title),true,440,.45,true,null));}
return body;
ActionItem CreateButton(string icon,Action action,bool primary,bool enabled)=>new(icon,CreateRevisionGuardedAction(action),primary,enabled,false,UiStrings.Bx());
void AddTextRow(string title,string kind,string value,bool disabled){body.AddChild(new TextBlock2(title,13,true,true));AddActions(body,[CreateButton(value,()=>BuildActionMenu(kind),false,!disabled)]);}
// An entry shows as visible unless its override sets Hidden to true. The guard is created and run
// at callback time, so here its effect is to clear the pending delete before the change.
HudPainter.ListRow BuildEntryElement(ResolvedToolbarEntry entry){bool visible=configuration.Entries.FirstOrDefault(item=>item.Id==entry.Id)?.Hidden!=true;return new(entry.Id,GetEntryDisplayName(entry),visible,shown=>CreateRevisionGuardedAction(()=>SetEntryVisibility(entry.Id,shown))(),index=>CreateRevisionGuardedAction(()=>MoveEntryToIndex(entry.Id,index))(),null,false,string.Empty,entry.Id!=UiStrings.aQc(),true,false);}
}
}
