/*
 * Runs an end-to-end smoke test of the hub against real extension packages. It builds an extension
 * service whose data folder sits under the output directory, imports and enables two extensions,
 * and grants capabilities. It then creates a widget instance and drives a HubController through
 * gestures, widget hits, text input, management actions, keyboard providers, theming, layout and a
 * registry-patched restore. Shared state lives in two helpers: `checks` holds the output path,
 * result lines and service, and `bridge` holds the controller, instances and counters whose
 * methods are passed in as callbacks and predicates. Each check adds a labelled line through
 * AppendResult, and the return value is 1 when any line starts with the fail prefix.
 */
using System.IO;
using System.Numerics;
using System.Text.Json;
using App;
using App.Controls;
using App.Host;
using UiStrings=Localization.UiStrings;

namespace MitaFen.Shell;

internal sealed partial class HubController:IHeadsetSession,IDisposable
{
    /// <summary>
    /// Returns 0 or 1 from the collected result lines. With `withHeadset` the method also
    /// initializes OpenVR as a background application and runs the overlay visibility and
    /// ray-intersection checks.
    /// </summary>
    internal static int RunSmokeTest(string sourceDirectory,string outputDirectory,bool withHeadset=false)
    {
        var checks=new ExtensionCheckRunner();
        checks.output=outputDirectory;
        // The directory must exist before the service is built, because the service's data folder
        // is a subfolder of it.
        Directory.CreateDirectory(checks.output);
        // Results are created before the try block, so both the catch block and the final return
        // can always read them.
        checks.results=new List<string>();
        checks.service=new Extensions.ExtensionService(Path.Combine(checks.output,UiStrings.ExtensionsDataFolder()),AppContext.BaseDirectory,false,null);
        try
        {
            var bridge=new ExtensionBridge();
            bridge.Runner=checks;
            if(withHeadset)
            {
                // A missing or blank variable throws here. The catch records it as launchFailed,
                // and the finally block still disposes the service and calls OpenVR.Shutdown
                // because `withHeadset` is true.
                if(string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MITAFEN_INPUT_PROCESS_ID")))
                    throw new InvalidOperationException("launchedThroughRuntime");
                var error=Valve.VR.EVRInitError.None;
                Valve.VR.OpenVR.Init(ref error,Valve.VR.EVRApplicationType.VRApplication_Background,UiStrings.DefaultArgument());
                // OpenVR reports failure through the ref argument rather than by throwing, so a
                // non-None code is turned into an exception whose message is the enum name.
                if(error!=Valve.VR.EVRInitError.None)throw new InvalidOperationException(error.ToString());
            }
            // Imports run before any enable or capability call and are blocked on synchronously;
            // GetResult rethrows the task's own exception instead of an AggregateException.
            checks.service.ImportAsync(Path.Combine(sourceDirectory,"General")).GetAwaiter().GetResult();
            checks.service.ImportAsync(Path.Combine(sourceDirectory,"Keyboard")).GetAwaiter().GetResult();
            checks.service.SetEnabledAsync(UiStrings.SmokeExtensionId(),true,true).GetAwaiter().GetResult();checks.service.SetEnabledAsync(UiStrings.SecondExtensionId(),true,false).GetAwaiter().GetResult();
            // Grants all six capabilities to the smoke extension one call at a time, each awaited
            // before the next.
            foreach(var p in new[]{UiStrings.FirstCapability(),UiStrings.WorkspaceCapability(),UiStrings.ThirdCapability(),UiStrings.lI(),UiStrings.lj(),UiStrings.SixthCapability()})
                checks.service.SetCapabilityAsync(UiStrings.SmokeExtensionId(),p,true).GetAwaiter().GetResult();
            bridge.item=AwaitTask(checks.service.CreateInstanceAsync(UiStrings.SmokeExtensionId(),UiStrings.SmokeWidgetType(),UiStrings.SmokeInstanceName()));
            // The counter starts at zero and is incremented only through CountDesktopInput, the
            // callback handed to the controller; the "input" check later requires it to still be
            // zero.
            bridge.desktopInputs=0;
            // The controller is disposed at the end of this using block, which comes before the
            // outer finally disposes the service it was built on.
            using(bridge.runtime=new HubController(delegate{},false,null,bridge.CountDesktopInput,null,null,checks.service,false))
            {
                var restored=bridge.runtime;
                // Double grab, commit preview and projection completion make the hub shown; the
                // same sequence runs again after Hide further down.
                restored.gesture.DoubleGrab(Core.FollowTarget.Head);restored.gesture.CommitPreview();restored.projection.Complete();restored.SyncExtensions();
                restored.SyncWidgetViews(restored.EnumerateWidgetDefinitions().ToArray());
                var instances=restored.widgetViews.Values.Where(bridge.MatchesExtensionId).ToArray();
                // Passes only if exactly two widget views belong to the extension and their
                // definition ids differ.
                checks.AppendResult(instances.Length==2&&instances.Select(i=>i.Definition.Id).Distinct().Count()==2,"before");
                foreach(var instance in instances)
                {
                    instance.Open=instance.Visible=true;instance.LayoutWidth=560;instance.LayoutHeight=320;
                }
                restored.Active.ExtensionWristBindings[UiStrings.WristBindingKey()]=bridge.item;
                // The flag is set before ShowWrist. FindIndex yields -1 when no wrist page carries
                // the binding key.
                restored.wasWristShown=true;
                restored.ShowWrist(Array.FindIndex(restored.WristPages,p=>p.Id==UiStrings.WristBindingKey()));
                ShowDialog(bridge.HasThreeViews);
                // Single throws unless exactly one instance is named "Details", which ends the run
                // as launchFailed.
                bridge.details=instances.Single(i=>i.Definition.Name=="Details");
                // This key is reused for rendering, paintability checks and, with the same prefix,
                // the dock keys in the restore check.
                var link=$"{UiStrings.WidgetKeyPrefix()}{bridge.details.Definition.Id}";
                restored.RenderWidget(link,bridge.details);
                if(withHeadset)
                {
                    var coordinates=new OverlayHitTest();
                    bridge.details.Surface=new OverlaySurface(UiStrings.DetailsOverlayKey(),FloatingPanelOrder);
                    coordinates.surface=bridge.details.Surface;
                    // The overlay receives the bitmap rendered for the details widget, so the
                    // pixel check passes only if that render produced non-zero bytes.
                    coordinates.surface.UploadBitmap(restored.RenderWidget(link,bridge.details));
                    coordinates.surface.SetPlacement(Matrix4x4.CreateTranslation(0,-100,-2),0.65f,1);coordinates.surface.SetVisible(true);
                    checks.AppendResult(Valve.VR.OpenVR.Overlay.IsOverlayVisible(coordinates.surface.Handle)&&
                        coordinates.surface.ReadOverlayPixels().Any(b=>b!=0),"https");
                    var target=bridge.details.Hits.Single(h=>h.Label==UiStrings.WidgetClose());
                    // The centre of the close button divided by the surface's logical size gives a
                    // UV in 0..1. For example, X=100 and Width=40 on a logical width of 560 give u
                    // = 120/560 ≈ 0.214.
                    coordinates.uCoord=(float)((target.Bounds.X+target.Bounds.Width/2)/coordinates.surface.LogicalWidth);
                    coordinates.vCoord=(float)((target.Bounds.Y+target.Bounds.Height/2)/coordinates.surface.LogicalHeight);
                    // Moves from the surface centre to the UV point. V grows downward while Y
                    // grows upward, hence 0.5-v. The 0.4 offset puts the ray origin in front of
                    // the surface. For example, u=0.25 lands a quarter of the width left of
                    // centre.
                    var pose=MatrixMath.Translate(coordinates.surface.Pose,(coordinates.uCoord-0.5f)*coordinates.surface.Width,(0.5f-coordinates.vCoord)*coordinates.surface.Height,0.4f);
                    var from=pose.Translation;
                    // The ray points along -Z from that origin in standing space, back toward the
                    // overlay.
                    coordinates.ray=new()
                    {
                        eOrigin=Valve.VR.ETrackingUniverseOrigin.TrackingUniverseStanding,vSource=new()
                        {
                            v0=from.X,v1=from.Y,v2=from.Z
                        },vDirection=new()
                        {
                            v2=-1
                        }
                    };
                    coordinates.intersection=default;
                    // The intersection is cleared first so that an old result cannot satisfy the
                    // poll. SpinUntil keeps calling IsHitAtUv for up to 1000 ms.
                    checks.AppendResult(SpinWait.SpinUntil(coordinates.IsHitAtUv,1000),"intersection");
                }
                bridge.details.Hits.Single(h=>h.Label==UiStrings.WidgetMinimize()).Activate(0.5f);
                // Activating minimize is expected to create the text field; if it is null, the
                // next line throws and the run ends as launchFailed.
                checks.AppendResult(restored.extensionText is not null,"field");
                // Replaces the whole buffer with "hello" and commits it before the key press is
                // sent.
                restored.extensionText.Buffer.SelectAll();restored.extensionText.Buffer.Insert("hello");restored.CommitTextEdit();
                restored.SendKeyPress((ushort)13,false,Array.Empty<ushort>());
                restored.RenderWidget(link,bridge.details);
                var http=bridge.details.Hits.Single(h=>h.Label==UiStrings.WidgetRefresh());
                restored.gesture.Hide();
                http.Activate(0);
                // While the hub is hidden, activating refresh must neither make the view paintable
                // nor queue any extension call.
                checks.AppendResult(!restored.IsViewPaintable(link,bridge.details)&&restored.extensionCalls.Count==0,"hidden");
                restored.gesture.DoubleGrab(Core.FollowTarget.Head);restored.gesture.CommitPreview();restored.projection.Complete();
                checks.AppendResult(restored.IsViewPaintable(link,bridge.details),"shown");
                // The same refresh hit is activated again after the hub is re-shown, this time
                // while the view is paintable.
                http.Activate(0);
                ShowDialog(bridge.HasTwoMatchingViews);
                checks.AppendResult(bridge.desktopInputs==0,"input");
                var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(restored.RenderWidget(link,bridge.details)));
                // Writes the final render of the details widget as a PNG into the output
                // directory.
                using(var stream=File.Create(Path.Combine(checks.output,"https-result.png")))encoder.Save(stream);
                // The current dispatcher is stored on the bridge before the host handler is
                // installed and the management view is opened.
                bridge.dispatcher=System.Windows.Threading.Dispatcher.CurrentDispatcher;
                checks.service.HostHandler=bridge.InvokeCapabilityAsync;
                bridge.page=AwaitTask(checks.service.OpenManagementViewAsync(UiStrings.SmokeExtensionId(),UiStrings.ManagementPageId(),640,480,"en-US",1));
                ShowDialog(bridge.HasMatchingView);
                // Resets the active workspace to one unlocked 320×160 window outside stage mode,
                // giving the edit checks a known starting width.
                restored.Active.Windows.Clear();
                restored.Active.StageMode=false;
                restored.Active.Windows.Add(new()
                {
                    Width=320,Height=160
                });
                // This hash is taken while the width is 320 and is reused below as an outdated
                // hash.
                var saved=HubProjectHelpers.ComputeWorkspaceHash(restored.Active);
                // With no hash the edit applies, so the width becomes 400 and an undo step exists.
                bridge.InvokeManagementAction(UiStrings.lj(),bridge.BuildCreatePayload(400,null),UiStrings.WidthEditCheck());
                checks.AppendResult(restored.Active.Windows.Single().Width==400&&restored.CanUndoLayout,"undo");
                // This edit carries the hash from width 320 while the workspace now has 400, and
                // the check expects it to be rejected.
                bridge.InvokeManagementAction(UiStrings.lj(),bridge.BuildCreatePayload(500,saved),UiStrings.BackupEditCheck());
                checks.AppendResult(restored.Active.Windows.Single().Width==400,"backup");
                // Locking the window must also block the 500 edit, so the width stays 400.
                restored.Active.Windows[0].Locked=true;bridge.InvokeManagementAction(UiStrings.lj(),bridge.BuildCreatePayload(500,null),UiStrings.LockedEditCheck());
                checks.AppendResult(restored.Active.Windows.Single().Width==400,"locked");
                // The window is unlocked before Undo, which must return the width from 400 to 320.
                restored.Active.Windows[0].Locked=false;restored.Undo();
                checks.AppendResult(restored.Active.Windows.Single().Width==320,"restore");

                bridge.source=new CaptureSource(UiStrings.SmokeSourceId(),"Integration Source",new System.Drawing.Rectangle(0,0,1920,1080),60,UiStrings.DefaultArgument(),0,UiStrings.DefaultArgument(),UiStrings.DefaultArgument());
                // The source is registered on the controller before the add-source action refers
                // to it by id.
                restored.Sources.Add(bridge.source);
                // Each window action sends a hash computed just before the call, unlike the
                // outdated one used above.
                bridge.InvokeManagementAction(UiStrings.lI(),new SourceAddedPayload<string,Guid,string,string>(UiStrings.AddSourceCommand(),restored.Active.Id,HubProjectHelpers.ComputeWorkspaceHash(restored.Active),bridge.source.Id),UiStrings.WindowActionCheck());
                // Single requires exactly one window created for this source; its id drives the
                // hide and remove actions.
                bridge.added=restored.Active.Windows.Single(bridge.MatchesSourceWindow).Id;
                checks.AppendResult(restored.GetCapabilityResult().Data.GetProperty("windows").EnumerateArray().Any(bridge.MatchesSourceProperty),"menu");
                bridge.InvokeManagementAction(UiStrings.lI(),new WindowAddedPayload<string,Guid,string,Guid,bool>(UiStrings.HideWindowCommand(),restored.Active.Id,HubProjectHelpers.ComputeWorkspaceHash(restored.Active),bridge.added,false),UiStrings.WindowActionCheck());
                checks.AppendResult(!restored.Active.Windows.Single(bridge.MatchesAddedWindow).Visible,"hide");
                bridge.InvokeManagementAction(UiStrings.lI(),new WindowRemovedPayload<string,Guid,string,Guid>(UiStrings.RemoveWindowCommand(),restored.Active.Id,HubProjectHelpers.ComputeWorkspaceHash(restored.Active),bridge.added),UiStrings.WindowActionCheck());
                // Removing the window must leave the source registered while no window keeps the
                // added id.
                checks.AppendResult(restored.Sources.Contains(bridge.source)&&restored.Active.Windows.All(bridge.IsNotAddedWindow),"remove");
                // Tapping modifier 16 must add it to the held modifiers.
                restored.HandleModifierTap((ushort)16,0);checks.AppendResult(restored.keyboardModifiers.Contains((ushort)16),"extendedDown");
                checks.service.SelectProviderAsync(UiStrings.FirstProviderSlot(),UiStrings.FirstProvider()).GetAwaiter().GetResult();
                // After the first provider is selected and synced, the keyboard must be 1402 wide
                // and the held modifiers must be cleared.
                restored.SyncExtensions();checks.AppendResult(restored.KeyboardWidth==1402&&restored.keyboardModifiers.Count==0,"fallback");
                checks.service.SelectProviderAsync(UiStrings.SecondProviderSlot(),UiStrings.SecondProvider()).GetAwaiter().GetResult();
                restored.SyncExtensions();
                var image=restored.RenderKeyboard();
                // The second provider must give a non-empty image 176 high, at least one
                // actionable hit, and every hit inside the keyboard.
                checks.AppendResult(image.PixelWidth>0&&restored.KeyboardHeight==176&&restored.keyboardHits.Any(h=>h.Activate!=null)&&
                    restored.keyboardHits.All(bridge.IsInsideKeyboard),"reserved");
                // The counter is saved first so the check can show that re-rendering without
                // desktop input sent nothing to the desktop.
                var desktopInputsBeforeRelease=bridge.desktopInputs;
                restored.Project.DesktopInputEnabled=false;restored.RenderKeyboard();
                checks.AppendResult(!restored.keyboardHits.Any(h=>(h.RepeatKey??h.ModifierKey)is not null)&&bridge.desktopInputs==desktopInputsBeforeRelease,"spatial");
                // Desktop input is switched back on before the remaining providers are selected.
                restored.Project.DesktopInputEnabled=true;
                checks.service.SelectProviderAsync(UiStrings.ThirdProviderSlot(),UiStrings.ThirdProvider()).GetAwaiter().GetResult();
                checks.service.SelectProviderAsync(UiStrings.FourthProviderSlot(),UiStrings.FourthProvider()).GetAwaiter().GetResult();
                checks.service.SelectProviderAsync(UiStrings.FifthProviderSlot(),UiStrings.FifthProvider()).GetAwaiter().GetResult();
                checks.service.SelectProviderAsync(UiStrings.SixthProviderSlot(),UiStrings.SixthProvider()).GetAwaiter().GetResult();
                checks.service.SelectProviderAsync(UiStrings.SeventhProviderSlot(),UiStrings.SeventhProvider()).GetAwaiter().GetResult();
                restored.SyncExtensions();
                checks.AppendResult(restored.InterfaceTheme.Palette.Accent==UiStrings.ThemeAccent()&&restored.ReducedMotion,"appearance");
                // The source was created with a rate of 60, so its capture rate must equal the
                // policy value for Sixty at the headset refresh rate.
                checks.AppendResult(restored.GetCaptureRate(bridge.source)==Core.CustomizationPolicy.CaptureRate(Core.CaptureFrameRate.Sixty,false,restored.HeadsetHz),"capture");
                restored.BeginLayoutDrag(restored.Active.Windows[0]);
                // The drag bias must equal 0.04 × WorkspaceUnits within 0.001; for example, 2
                // units give 0.08.
                checks.AppendResult(Math.Abs(restored.layoutTargetBias-0.04*restored.WorkspaceUnits)<0.001,"snap");
                restored.ResetLayoutDrag();
                // The toggle action must append a workspace in stage mode as the last one.
                bridge.InvokeManagementAction(UiStrings.WorkspaceCapability(),new WorkspaceTitlePayload<string,string>(UiStrings.StageWorkspaceCommand(),UiStrings.StageWorkspaceTitle()),"toggle");
                checks.AppendResult(restored.Project.Workspaces.Last().StageMode,"stage");
                // Disabling the second extension must drop its providers: width 1138, no custom
                // keyboard and a different accent.
                checks.service.SetEnabledAsync(UiStrings.SecondExtensionId(),false,false).GetAwaiter().GetResult();restored.SyncExtensions();
                checks.AppendResult(restored.KeyboardWidth==1138&&restored.CustomKeyboard is null
                    &&restored.InterfaceTheme.Palette.Accent!=UiStrings.ThemeAccent(),"fallbacks");
                var settingsPage=bridge.GetManagementPage();
                var currentRevision=checks.service.Snapshot.Revision;
                // Sends back every revision taken from the current page, so the service must
                // report no change.
                var current=AwaitTask(checks.service.UpdateManagementViewAsync(UiStrings.SmokeExtensionId(),settingsPage.Context!.ViewId,640,480,"en-US",1,
                    default,settingsPage.View!.Revision,settingsPage.Actions!.Revision,settingsPage.Context.ContextRevision,settingsPage.ConfigurationRevision));
                // The service snapshot revision must also stay the same across the unchanged
                // update.
                checks.AppendResult(current.Unchanged&&current.View is null&&current.Actions!.Actions.Length==0&&
                    checks.service.Snapshot.Revision==currentRevision,"current");
                var registryFile=new Extensions.ExtensionRepository(checks.service.Root);
                bridge.registry=registryFile.Registry;
                var patchedRegistry=new Extensions.ExtensionRepository(Path.Combine(checks.output,"registry-patch"));
                // Commits the registry produced by bridge.GetRegistry into a separate folder under
                // the output directory, leaving the service root alone.
                patchedRegistry.CommitAsync(bridge.GetRegistry).GetAwaiter().GetResult();
                bridge.missing=new Extensions.ExtensionService(patchedRegistry.Root,
                    AppContext.BaseDirectory,false,null);
                try
                {
                    ShowDialog(bridge.HasRevision);
                    // This second controller runs on the patched service and uses a no-op
                    // desktop-input callback.
                    using(var missingRestored=new HubController(delegate{},false,null,_=>{},null,null,bridge.missing,false))
                    {
                        var detailsId=bridge.details.Definition.Id;
                        var persistedId=instances.Single(bridge.IsNotDetails).Definition.Id;
                        // Seeds a layout, an open placement and a dock that refers to the details
                        // widget.
                        missingRestored.Project.WidgetLayouts[detailsId]=new(560,320);
                        missingRestored.Project.WidgetPlacements[detailsId]=new(true,new(){Z=-1});
                        missingRestored.Project.PanelDocks[$"{UiStrings.WidgetKeyPrefix()}{persistedId}"]=new($"{UiStrings.WidgetKeyPrefix()}{detailsId}",
                            Core.DockSide.Top,0,25,null);
                        Core.WorkspaceWidgets.Remember(missingRestored.Project,missingRestored.Active);missingRestored.SyncExtensions();
                        // Syncing with no definitions checks that the seeded entries survive when
                        // no widget definitions are passed.
                        missingRestored.SyncWidgetViews(Array.Empty<Core.WidgetDefinition>());
                        // Round-trips the project through JSON so the check reads what would be
                        // saved, not the live objects.
                        var missingProject=JsonSerializer.Deserialize<Core.HubProject>(missingRestored.SerializeProject());
                        checks.AppendResult(missingProject!.WidgetLayouts.ContainsKey(detailsId)&&
                            missingProject.WidgetPlacements[detailsId].Open&&missingProject.Workspaces.Single()
                            .Widgets.Docks.ContainsKey($"{UiStrings.WidgetKeyPrefix()}{persistedId}"),"fallbackPreserved");
                    }
                }
                finally
                {
                    // The patched service is disposed even when the checks throw; Task.Run blocks
                    // until that disposal finishes.
                    Task.Run(bridge.DisposeMissingAsync).GetAwaiter().GetResult();
                }
            }
        }
        catch(Exception exception)
        {
            // The exception text is stored as a result line, and the lines collected so far are
            // written to the results file.
            checks.results.Add("launchFailed"+exception);File.WriteAllLines(Path.Combine(checks.output,UiStrings.ResultsFileName()),checks.results);
        }
        finally
        {
            // The main service is disposed on every path, after the controllers created from it.
            Task.Run(checks.DisposeServiceAsync).GetAwaiter().GetResult();
            if(withHeadset)Valve.VR.OpenVR.Shutdown();
        }
        // Any line starting with the fail prefix makes the method return 1.
        return checks.results.Any(r=>r.StartsWith(UiStrings.FailPrefix()))?1:0;
    }
}
