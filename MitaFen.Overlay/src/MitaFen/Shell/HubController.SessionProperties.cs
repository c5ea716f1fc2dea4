/*
 * Draws the workspace tab strip, which shows up to four workspace buttons between back and forward
 * arrows. It also exposes session properties that read view state, frame counters and connection
 * flags, mostly computed again on each access.
 */
using System.Numerics;
using System.Windows;
using App;
using App.Controls;
using App.Host;
using MitaFen.Core;

namespace MitaFen.Shell;
internal sealed partial class HubController:IHeadsetSession,IDisposable
{
    void RenderWorkspaceTabs(HudPainter g)
    {
        // Keeps the window start valid after workspaces are removed: with 6 workspaces the start
        // is clamped to 0..2, and with 4 or fewer it is 0.
        workspaceTabStart=Math.Clamp(workspaceTabStart,0,Math.Max(0,Project.Workspaces.Count-4));
        g.DrawButton(Localization.UiStrings.PreviousLabel(),new Rect(36,114,28,34),ScrollWorkspaceTabsBack,false,workspaceTabStart>0,false,true,14,true,false,false,false,null);
        for(int i=0;i<4&&workspaceTabStart+i<Project.Workspaces.Count;i++)
        {
            Workspace item=Project.Workspaces[workspaceTabStart+i];
            // Captures item, not the loop index, so each click selects the workspace shown on that
            // button.
            g.DrawButton(item.Name,new Rect(72+i*125,114,117,34),()=>SelectWorkspace(item.Id),item.Id==Active.Id,true,false,true,12,true,true,false,false,null);
        }
        g.DrawButton(Localization.UiStrings.NextLabel(),new Rect(578,114,28,34),ScrollWorkspaceTabsForward,false,workspaceTabStart+4<Project.Workspaces.Count,false,true,14,true,false,false,false,null);
        g.DrawButton(Localization.UiStrings.AddLabel(),new Rect(616,114,40,34),ResetWorkspaceTabs,false,true,false,true,14,true,false,false,false,null);
        g.DrawButton(Localization.UiStrings.ManageLabel(),new Rect(668,114,96,34),ResetMenus,false,true,false,true,14,true,false,false,false,null);
    }

    ThemeDefinition theme=>BuildFontTheme();
    public double FrameTime=>clock.Elapsed.TotalMilliseconds;
    OverlaySurface settings{get=>settingsView.Surface;set=>settingsView.Surface=value;}
    Matrix4x4 settingsPose{get=>settingsView.Pose;set=>settingsView.Pose=value;}
    /// <summary>
    /// Each read recomputes the pose, and writes are dropped while the hand workspace is compact.
    /// </summary>
    Matrix4x4 groupPose{get=>ComputeWorkspacePose();set{if(!HandWorkspaceCompact)normalGroupPose=value;}}
    /// <summary>
    /// Clamps the index so that a stale value still returns an existing workspace.
    /// </summary>
    public Workspace Active=>Project.Workspaces[Math.Clamp(spaceIndex,0,Project.Workspaces.Count-1)];
    public long CapturedFrames{get;private set;}
    /// <summary>
    /// A null settings or wrist surface counts as zero frames.
    /// </summary>
    public long SubmittedFrames=>windows.Values.Sum(x=>x.Frames)+(settings?.Frames??0)+(wrist?.Frames??0);
    public bool ShutdownRequested{get;private set;}
    public bool Connected=>connected;
    bool IHeadsetSession.HeadsetConnected=>connected&&headConnected;
    SessionState IHeadsetSession.SessionStatus=>new(Connected,WorkspaceShown,Active.Name,Active.Windows.Count,Status);
    internal bool WorkspaceShown=>gesture.Phase!=WorkspacePhase.Hidden;
}
