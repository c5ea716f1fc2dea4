/*
 * Runs snapshot backup and project restore on the thread pool. Each constructor delegate falls
 * back to a default when null, which lets callers substitute their own behavior.
 */
using System;
using System.Threading.Tasks;
using MitaFen.Core;

namespace App;

internal sealed class SnapshotRestorer(Action<string,string> backup=null,Func<string,string,string,HubProject> prepare=null)
{
    private readonly Action<string,string> backup=backup??new Action<string,string>(CaptureAndSaveSnapshot);
    private readonly Func<string,string,string,HubProject> prepare=prepare??new Func<string,string,string,HubProject>(ConfigurationHistory.PrepareRestore);
    internal Task BackupSnapshotAsync(string path,string snapshot)=>System.Threading.Tasks.Task.Run(()=>this.backup(path,snapshot));
    internal Task<HubProject> RestoreProjectAsync(string path,string revision,string snapshot)=>System.Threading.Tasks.Task.Run(()=>this.prepare(path,revision,snapshot));
    /// <summary>
    /// Records the snapshot in configuration history first, then writes it to path plus cT.
    /// </summary>
    private static void CaptureAndSaveSnapshot(string path,string snapshot)
    {
    ConfigurationHistory.CaptureSnapshot(path,snapshot);
    MitaFen.Core.ProjectStore.SaveSnapshot(path+Localization.UiStrings.cT(),snapshot);
    }
}
