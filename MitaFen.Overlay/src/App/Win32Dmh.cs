/*
 * Loads the preset project and answers preset commands once the controller is ready. It shares one
 * background load of the stored project across callers.
 */
using System;
using MitaFen.Core;

namespace App;

internal sealed partial class HubController : IDisposable
{
    /// <summary>
    /// Prefers the live runtime owner's project, then the latest persisted JSON, and otherwise
    /// awaits LoadStoredProject. The ??= caches that task so concurrent callers share a single
    /// load.
    /// </summary>
    private async System.Threading.Tasks.Task<HubProject> LoadPresetProjectAsync()
    {
    global::MitaFen.Shell.HubController owner=this.service.RuntimeOwner;
    if(owner is not null)return owner.DeserializeProject();
    var s=this.persistence.Latest;
    if(s is not null)return System.Text.Json.JsonSerializer.Deserialize<HubProject>(s)!;
    this.presetProjectLoad??=System.Threading.Tasks.Task.Run(LoadStoredProject);
    var result=await this.presetProjectLoad;
    // The owner and persistence are checked again because either may have appeared while the load
    // was awaited.
    var currentOwner=this.service.RuntimeOwner;
    if(currentOwner is not null)return currentOwner.DeserializeProject();
    var ss=this.persistence.Latest;
    // The serialize and deserialize round trip hands each caller a separate object, so the cached
    // task result is never modified through a returned project.
    return ss is not null?System.Text.Json.JsonSerializer.Deserialize<HubProject>(ss)!:
        System.Text.Json.JsonSerializer.Deserialize<HubProject>(System.Text.Json.JsonSerializer.Serialize(result))!;
    }
    /// <summary>
    /// TrySetResult completes the command at most once. When ready, Poll is queued on the
    /// dispatcher at Background priority; on any exception the command completes as failed with the
    /// exception message.
    /// </summary>
    private async System.Threading.Tasks.Task AddPresetOwnedAsync(global::Launcher.PipeServer.PendingRequest command)
    {
    try{var ready=await this.WaitForReadyAsync();
        command.Completion.TrySetResult(new global::App.Host.OperationResult(ready,
        Localization.UiStrings.Bx(),Localization.UiStrings.Bx(),(global::Launcher.SessionSnapshot)null));
        if(ready)this.dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,new Action(this.Poll));}
    catch(Exception ex){command.Completion.TrySetResult(new global::App.Host.OperationResult(false,
        Localization.UiStrings.Bx(),ex.Message,(global::Launcher.SessionSnapshot)null));}
    }
    private async System.Threading.Tasks.Task RefreshPresetAsync()
    {if(await this.WaitForReadyAsync())this.Poll();}
}

/// <summary>
/// Deriving from IOException means handlers that catch IOException also catch this type.
/// </summary>
internal sealed class ProjectIOException(
    string message,
    System.Exception? inner=null) : System.IO.IOException(message,inner);
