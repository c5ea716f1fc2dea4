/*
 * Limits a resize of the key panel so that it and the panels docked under it stop before they
 * intersect other visible panels. The constructor orders panels parents-first and fixes the pairs
 * to test. Scene rebuilds the layout for a given size, and Limit compares the scenes at the start
 * and requested sizes with separating-axis tests to scale back the move.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace MitaFen.Core;

public sealed class PanelResizeConstraints {
    /// <summary>
    /// A penetration depth at or below this counts as touching, not overlapping.
    /// </summary>
    private const float ContactTolerance=0.00001f;
    private readonly HashSet<string> affected=new();
    private readonly string key;
    private readonly string[] order;
    private readonly Dictionary<string,DockPanelState> nodes;
    private readonly IReadOnlyDictionary<string,PanelDock> links;
    private readonly Func<Vector2,DockPanelState> shape;
    private readonly Func<Vector2,float> scaleFactor;
    /// <summary>
    /// Fixed at construction, so a panel that was hidden then is never tested.
    /// </summary>
    private readonly List<(string A,string B)> pairs=new();
    /// <summary>
    /// Because order lists parents first, one pass marks the key and all its descendants as
    /// affected. Pairs where neither panel is affected are skipped, since Scene never moves them.
    /// </summary>
    public PanelResizeConstraints(string key,IReadOnlyDictionary<string,DockPanelState> nodes,IReadOnlyDictionary<string,PanelDock> links,Func<Vector2,DockPanelState> shape,Func<Vector2,float>? scaleFactor=null){this.key=key;this.nodes=new Dictionary<string,DockPanelState>(nodes);this.links=links;this.shape=shape;this.scaleFactor=scaleFactor;var sorted=new List<string>();var visited=new HashSet<string>();foreach(var n in nodes.Keys)Visit(n,visited,sorted);order=sorted.ToArray();foreach(var n in order)if(n==key||links.TryGetValue(n,out var m)&&affected.Contains(m.Parent))affected.Add(n);for(var i=0;i<order.Length;i++)for(var j=i+1;j<order.Length;j++){var a=order[i];var b=order[j];if((affected.Contains(a)||affected.Contains(b))&&nodes[a].Visible&&nodes[b].Visible)pairs.Add((a,b));}}
    /// <summary>
    /// Each affected child inherits scale from its already rebuilt parent, is re-posed against that
    /// parent, and is hidden whenever the parent is.
    /// </summary>
    public Dictionary<string,DockPanelState> Scene(Vector2 size){var s=new Dictionary<string,DockPanelState>(nodes);s[key]=shape(size);s[key]=s[key] with{Scale=nodes[key].Scale*(scaleFactor?.Invoke(size)??1f)};foreach(var n in order)if(n!=key&&affected.Contains(n)&&links.TryGetValue(n,out var l)&&s.TryGetValue(l.Parent,out var p)){var child=PanelDockGraph.InheritScale(s[n],PanelDockGraph.InheritedScale(p.Scale,l,s[n].Scale,2f));s[n]=child with{Pose=PanelDockGraph.Pose(p,child.Width,child.Height,l,0f),Visible=child.Visible&&p.Visible};}return s;}
    /// <summary>
    /// Width is clamped first, then height from that clamped point, so a block on one axis does not
    /// stop the other. The last call rechecks the straight path from the start.
    /// </summary>
    public Vector2 Limit(Vector2 from,Vector2 desired,bool proportional){if(pairs.Count==0||Vector2.DistanceSquared(from,desired)<.000000000001f)return desired;if(proportional)return Allowed(from,desired);
        var wide=Allowed(from,new Vector2(desired.X,from.Y));
        var perpendicular=Allowed(wide,new Vector2(wide.X,desired.Y));
        return Allowed(from,perpendicular); }
    /// <summary>
    /// A pair that already overlaps blocks the move only if its overlap grows. A factor below 1 is
    /// pulled back by 0.0001, so a factor of 0.5 gives a lerp of 0.4999.
    /// </summary>
    private Vector2 Allowed(Vector2 from,Vector2 desired){var oldScene=Scene(from);var newScene=Scene(desired);var factor=1f;foreach(var pair in pairs){var oldA=oldScene[pair.A];var oldB=oldScene[pair.B];var nextA=newScene[pair.A];var nextB=newScene[pair.B];var oldOverlap=Overlap(oldA,oldB);if(oldOverlap>.000000001f){if(Overlap(nextA,nextB)>oldOverlap+.00000001f)factor=0;continue;}factor=Math.Min(factor,TimeOfImpact(oldA,nextA,oldB,nextB));}return Vector2.Lerp(from,desired,Math.Max(0,factor-(factor<1?.0001f:0)));}
    private static Vector3 Axis(DockPanelState a,int i)=>Vector3.Normalize(Vector3.TransformNormal(i==0?Vector3.UnitX:i==1?Vector3.UnitY:Vector3.UnitZ,a.Pose));
    /// <summary>
    /// Panels whose normals are within 5 degrees of parallel get a thickness of 0.02 along their
    /// normal; all others get 0.0005.
    /// </summary>
    private static float Close(DockPanelState a,DockPanelState b)=>MathF.Abs(Vector3.Dot(Axis(a,2),Axis(b,2)))>=MathF.Cos(5*MathF.PI/180)?.02f:.0005f;
    private static float Projection(DockPanelState a,Vector3 axis,float tolerance)=>MathF.Abs(Vector3.Dot(Axis(a,0),axis))*(a.Width/2+.001f)+MathF.Abs(Vector3.Dot(Axis(a,1),axis))*(a.Height/2+.001f)+MathF.Abs(Vector3.Dot(Axis(a,2),axis))*tolerance;
    private static int Axes(DockPanelState a,DockPanelState b,Span<Vector3> axes){for(var i=0;i<3;i++){axes[i]=Axis(a,i);axes[i+3]=Axis(b,i);}var count=6;for(var i=0;i<3;i++)for(var j=0;j<3;j++){var cross=Vector3.Cross(axes[i],axes[j+3]);if(cross.LengthSquared()>.00000001f)axes[count++]=Vector3.Normalize(cross);}return count;}
    /// <summary>
    /// Returns 0 as soon as any axis separates the panels. Otherwise it returns the square root of
    /// the depth products on each panel's own axes.
    /// </summary>
    public static float Overlap(DockPanelState a,DockPanelState b){if(!a.Visible||!b.Visible)return 0;Span<Vector3> axes=stackalloc Vector3[15];var count=Axes(a,b,axes);float faceA=1,faceB=1;var tolerance=Close(a,b);for(var i=0;i<count;i++){var ra=Projection(a,axes[i],tolerance);var rb=Projection(b,axes[i],tolerance);var distance=Vector3.Dot(b.Pose.Translation-a.Pose.Translation,axes[i]);var depth=Math.Min(ra,distance+rb)-Math.Max(-ra,distance-rb);if(depth<=ContactTolerance)return 0;if(i<3)faceA*=depth;else if(i<6)faceB*=depth;}return MathF.Sqrt(faceA*faceB);}
    /// <summary>
    /// Each axis narrows the window of t in which the panels overlap on that axis. An empty window,
    /// or one outside 0 to 1, returns 1.
    /// </summary>
    private static float TimeOfImpact(DockPanelState a0,DockPanelState a1,DockPanelState b0,DockPanelState b1){if(!a0.Visible||!a1.Visible||!b0.Visible||!b1.Visible)return 1;Span<Vector3> axes=stackalloc Vector3[15];var count=Axes(a0,b0,axes);(float Start,float End) w=(0f,1f);var tolerance=Close(a0,b0);for(var i=0;i<count;i++){var axis=axes[i];var r0=Projection(a0,axis,tolerance)+Projection(b0,axis,tolerance);var r1=Projection(a1,axis,tolerance)+Projection(b1,axis,tolerance);var d0=Vector3.Dot(b0.Pose.Translation-a0.Pose.Translation,axis);var d1=Vector3.Dot(b1.Pose.Translation-a1.Pose.Translation,axis);if(!AddClip(r0-d0-ContactTolerance,r1-d1-ContactTolerance,ref w)||!AddClip(r0+d0-ContactTolerance,r1+d1-ContactTolerance,ref w))return 1;}if(!(w.End>0)||!(w.Start<1))return 1;return Math.Clamp(w.Start,0,1);}
    /// <summary>
    /// A Left edge with Along 0 gives x 0 and y 0.5, which is returned as (-1, 0.5) because
    /// components under 0.1 become -1.
    /// </summary>
    public static Vector2 CornerGain(PanelDock? link){if(link==null)return Vector2.One;var side=link.Edge is DockSide.Left or DockSide.Right;var x=side?link.Edge==DockSide.Right?1:0:(1-link.Along)/2;var y=side?(1+link.Along)/2:link.Edge==DockSide.Top?0:1;return new Vector2(x<.1f?-1:x,y<.1f?-1:y);}
    private void Visit(string id,HashSet<string> visited,List<string> sorted){if(!visited.Add(id))return;if(links.TryGetValue(id,out var l)&&nodes.ContainsKey(l.Parent))Visit(l.Parent,visited,sorted);sorted.Add(id);}
    /// <summary>
    /// Keeps the t where p + t(q - p) &gt; 0. For example, p -0.2 and q 0.3 give a root of 0.4,
    /// which raises Start to 0.4.
    /// </summary>
    private static bool AddClip(float p,float q,ref(float Start,float End)w){var d=q-p;if(MathF.Abs(d)<.00000001f)return p>0;var t=-p/d;if(d>0)w.Start=Math.Max(w.Start,t);else w.End=Math.Min(w.End,t);return w.Start<w.End;}
}
