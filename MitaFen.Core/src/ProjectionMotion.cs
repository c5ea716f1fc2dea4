using System;

namespace MitaFen.Core;

// Coordinates the two phases of launching content out of the desktop.
// Progress below Split drives the preview travel; progress above Split
// drives the reveal. Moving toward the target takes 380 ms, moving back 260 ms.
public sealed class ProjectionMotion {
    public const float Split=0.6315789f;
    private double last=double.NaN;
    public float Progress{ get; private set; }
    /// <summary>
    /// The first tick after a reset or phase change counts as zero time, and gaps over 100 ms are
    /// capped so a stall cannot jump phases.
    /// </summary>
    public float Advance(double now,bool target){double dt=double.IsNaN(last)?0:Math.Clamp(now-last,0,100);last=now;Progress=Math.Clamp(Progress+(float)(dt/(target?380:260))*(target?1:-1),0,1);return Progress;}
    public float Reveal=>Math.Clamp((Progress-Split)/(1-Split),0,1);
    /// <summary>
    /// Smoothstep, so travel starts and ends at zero speed.
    /// </summary>
    public float Travel{get{float t=Math.Clamp(Progress/Split,0,1);return t*t*(3-2*t);}}
    public bool Ready=>Progress>=1;
    public void AdvancePreview(double now){Advance(now,true);Progress=Math.Min(Progress,Split);}
    public void BeginReveal(){Progress=Split;last=double.NaN;}
    public void CommitPreview()=>last=double.NaN;
    public void Reset(){Progress=0;last=double.NaN;}
    public void Complete()=>Progress=1;
}
