/*
 * Opens a hub project by trying several sources in turn, where each later success replaces the
 * earlier result. The sources are the main file, then the file at path plus cw, then the file at
 * path plus cY, then the in-memory snapshot string, and finally the first available configuration
 * revision. Failures from single sources go to reportError and are kept in lastError. The method
 * throws ProjectIOException only for unexpected I/O errors or when every source failed while an
 * error or revision exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MitaFen.Core;

namespace App;

/// <summary>
/// SavedSnapshot holds the JSON of the project as loaded from the main file; it stays set even when
/// a later source replaces Project, and it is null otherwise.
/// </summary>
internal sealed record LoadResult(HubProject Project,bool Restored,string? SavedSnapshot);

internal static class ProjectOpener
{
    internal static LoadResult OpenProject(
        string path,
        bool loadFromDisk,
        string? latestSnapshot,
        Action<string> reportError,
        Action<string> reportNotice)
    {
    var project=new HubProject();
    string? savedSnapshot=null;var index=0;var restored=false;Exception? lastError=null;
    // Probing attributes first treats a missing file or directory as absent, but any other I/O or
    // permission error aborts the whole open before any fallback is tried.
    if(loadFromDisk)try{File.GetAttributes(path);}
    catch(Exception ex)when(ex is FileNotFoundException or DirectoryNotFoundException){}
    catch(Exception ex)when(ex is IOException or UnauthorizedAccessException)
    {throw new ProjectIOException(Localization.UiStrings.cv()+ex.Message,ex);}
    if(loadFromDisk&&File.Exists(path))
    {try
    {
        project=MitaFen.Core.ProjectStore.Load(path);
        // Only a project from the main file gets its workspace gaps zeroed and reflowed; the other
        // sources skip this.
        foreach(var workspace in project.Workspaces){workspace.Gap=0;workspace.Reflow();}
        // FindIndex returns -1 for an unknown active id, and the Math.Max clamp makes the first
        // workspace active instead. An empty workspace list makes the indexer throw, which the
        // catch reports as a failed load.
        index=Math.Max(0,project.Workspaces.FindIndex(workspace=>workspace.Id==project.ActiveWorkspaceId));
        project.ActiveWorkspaceId=project.Workspaces[index].Id;
        savedSnapshot=JsonSerializer.Serialize(project);restored=true;
    }
    catch(Exception ex)
    {lastError=ex;reportError(Localization.UiStrings.cv()+ex.Message);
    // The copy is made only when nothing exists at that name yet, so a file copied after an
    // earlier failure is never overwritten.
    try{if(!File.Exists(path+Localization.UiStrings.cW()))File.Copy(path,path+Localization.UiStrings.cW());}
    catch(Exception prior)when(prior is IOException or UnauthorizedAccessException)
    {reportError(prior.ToString());}
    try{ConfigurationHistory.Capture(path,path);}
    catch(Exception captureFailure)when(captureFailure is IOException or UnauthorizedAccessException)
    {reportError(captureFailure.ToString());}}
    }
    if(loadFromDisk&&File.Exists(path+Localization.UiStrings.cw()))
    {var newer=!restored||!File.Exists(path)||File.GetLastWriteTimeUtc(path+Localization.UiStrings.cw())>File.GetLastWriteTimeUtc(path);
      if(newer)try
        {
        project=MitaFen.Core.ProjectStore.Load(path+Localization.UiStrings.cw());
        index=Math.Max(0,project.Workspaces.FindIndex(workspace=>workspace.Id==project.ActiveWorkspaceId));
        project.ActiveWorkspaceId=project.Workspaces[index].Id;
        restored=true;reportNotice(Localization.UiStrings.cX());
        }
        catch(Exception ex){lastError=ex;reportError(Localization.UiStrings.cx()+ex.Message);}}
    // This runs only when loading from disk, when nothing has been restored yet, and when the cY
    // file exists.
    if(!(!loadFromDisk||restored||!File.Exists(path+Localization.UiStrings.cY())))try
    {
    project=MitaFen.Core.ProjectStore.Load(path+Localization.UiStrings.cY());
    index=Math.Max(0,project.Workspaces.FindIndex(workspace=>workspace.Id==project.ActiveWorkspaceId));
    project.ActiveWorkspaceId=project.Workspaces[index].Id;
    restored=true;reportNotice(Localization.UiStrings.cy());
    }
    catch(Exception ex){lastError=ex;reportError(Localization.UiStrings.cZ()+ex.Message);}
    // The snapshot applies even when loadFromDisk is false and overrides any disk result; if it
    // fails to parse, the previous result stays.
    if(latestSnapshot is not null)
    {var snapshot=latestSnapshot;
    try
    {
        project=MitaFen.Core.ProjectStore.Parse(snapshot!);
        index=Math.Max(0,project.Workspaces.FindIndex(workspace=>workspace.Id==project.ActiveWorkspaceId));
        project.ActiveWorkspaceId=project.Workspaces[index].Id;
        restored=true;
    }
    catch(Exception ex){lastError=ex;reportError(Localization.UiStrings.cx()+ex.Message);}}
    if(loadFromDisk&&!restored)
    {IReadOnlyList<ConfigurationRevision> revisions;
     try{revisions=MitaFen.Core.ConfigurationHistory.Read(path);}
     catch(Exception ex)when(ex is IOException or UnauthorizedAccessException)
     {throw new ProjectIOException(Localization.UiStrings.cv()+ex.Message,ex);}
     var latest=revisions.FirstOrDefault(revision=>revision.Available);
     if(latest is not null)
     {project=MitaFen.Core.ProjectStore.Load(latest.Path);
      index=Math.Max(0,project.Workspaces.FindIndex(workspace=>workspace.Id==project.ActiveWorkspaceId));
      project.ActiveWorkspaceId=project.Workspaces[index].Id;
      restored=true;reportNotice(Localization.UiStrings.cy());}
     else if(lastError!=null || revisions.Count > 0)
        {var prefix=Localization.UiStrings.cv();
        var detail = lastError!=null ? lastError.Message : null;
        // The message prefers the last recorded error and falls back to the first revision's
        // Error. With no error and no revisions, the method returns a new empty project with
        // Restored false.
        if(detail is null)detail=revisions[0].Error;throw new ProjectIOException(prefix+detail,lastError);}}
    // After any successful restore, the main file is captured into history; capture failures are
    // reported but never stop the open.
    if(loadFromDisk&&restored&&File.Exists(path))try
        {MitaFen.Core.ConfigurationHistory.CaptureAutomatic(path,path);}
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException)
        {reportError(ex.ToString());}
    return new LoadResult(project,restored,savedSnapshot);
}}
