/*
 * Builds a tree of layout nodes derived from CachedSizer. Each node reports a height for a given
 * width through MeasureSize, which is reached via GetSize, and draws itself into a given rectangle
 * through ArrangeItem using a HudPainter. Container nodes measure their children at the width they
 * will actually hand them, then arrange them in rectangles built from those same heights. Leaf
 * nodes pass drawing to painter calls. Buttons and section headers record clickable areas in the
 * painter's Hits list, and ActionGrid edits the last entry of that list just after each button is
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using App;
using App.Controls;

namespace Widgets
{
internal sealed class StackPanel2 : CachedSizer
{
    internal StackPanel2 AddChild(CachedSizer c) { Children.Add(c); return this; }
    /// <summary>
    /// Total height is the sum of the children's heights plus one Gap between each neighbouring
    /// pair, and an empty panel measures 0. For example, three children of 20, 30 and 10 with Gap
    /// 12 give 60 + 24 = 84.
    /// </summary>
    protected override double MeasureSize(HudPainter c, double d) => Children.Sum(ch => ch.GetSize(c, d)) + Math.Max(0, Children.Count - 1) * Gap;
    /// <summary>
    /// Children are laid out top to bottom at full width, each at its own measured height, so
    /// d.Height is ignored. y moves on by each height plus Gap, the same sum MeasureSize uses.
    /// </summary>
    internal override void ArrangeItem(HudPainter c, Rect d)
    { var yyy=d.Y; foreach (var ch in Children) { var h=ch.GetSize(c,d.Width); ch.ArrangeItem(c,new Rect(d.X,yyy,d.Width,h)); yyy+=h+Gap; } }
    /// <summary>
    /// Children can be changed; AddChild appends to it and returns the panel so calls can be
    /// chained.
    /// </summary>
    internal readonly List<CachedSizer> Children = []; internal double Gap=12;
}
/// <summary>
/// Text is measured and drawn with the same size and raw flag; muted only changes how it is drawn.
/// </summary>
internal sealed class TextBlock2(string text,int size=14,bool raw=false,bool muted=false):CachedSizer
{ protected override double MeasureSize(HudPainter c,double d)=>c.MeasureTextHeight(text,d,size,raw);
  internal override void ArrangeItem(HudPainter c,Rect d)=>c.DrawText(text,d,size,raw,muted);}
/// <summary>
/// Both layout passes are handed to caller-supplied delegates.
/// </summary>
internal sealed class CustomElement(Func<HudPainter,double,double> measure,Action<HudPainter,Rect> draw):CachedSizer
{ protected override double MeasureSize(HudPainter c,double d)=>measure(c,d);
  internal override void ArrangeItem(HudPainter c,Rect d)=>draw(c,d);}
internal sealed class PaddedBox(CachedSizer body) : CachedSizer
{
    /// <summary>
    /// GroupPadding is removed from both sides before the body is measured, with a floor of 1.
    /// Width 100 with padding 8 gives the body 84, and the result is the body's height + 16.
    /// </summary>
    protected override double MeasureSize(HudPainter c, double d) => body.GetSize(c, Math.Max(1, d - 2 * c.Metrics.GroupPadding)) + 2 * c.Metrics.GroupPadding;
    /// <summary>
    /// The background is drawn first so the body paints over it.
    /// </summary>
    internal override void ArrangeItem(HudPainter c, Rect d) { var p=c.Metrics.GroupPadding; c.DrawControlBackground(d); body.ArrangeItem(c,new Rect(d.X+p,d.Y+p,Math.Max(1,d.Width-2*p),Math.Max(1,d.Height-2*p))); }
}
internal sealed class Button2 : CachedSizer
{
    private readonly string label; private readonly Action activation; private readonly bool enabled;
    public Button2(string text, Action action, bool enabled) => (label, activation, this.enabled) = (text, action, enabled);
    /// <summary>
    /// The height is never below ControlHeight; the label is measured at size 16, 16 narrower than
    /// the slot, plus 24 for vertical padding.
    /// </summary>
    protected override double MeasureSize(HudPainter c, double d) => Math.Max(c.Metrics.ControlHeight, c.MeasureTextHeight(label, Math.Max(1, d - 16), 16, true) + 24);
    internal override void ArrangeItem(HudPainter c, Rect d) => c.DrawButton(label, d, activation, false, enabled, false, false, 16, true, true, true, false, null);
}
internal sealed class SplitPane(CachedSizer left, CachedSizer right, double fraction = .42, double minimum = 560) : CachedSizer
{
    private CachedSizer lhs = left, rhs = right; private double ratio = fraction, minimumWidth = minimum;
    /// <summary>
    /// The left column gets ratio of the width left after one GroupPadding gap. For d=1000, padding
    /// 20 and ratio .42, left is 411.6 and the right side gets 568.4.
    /// </summary>
    private double LeftWidth(HudPainter c, double d) { return (d - c.Metrics.GroupPadding) * ratio; }
    /// <summary>
    /// Below minimumWidth both panes are stacked at full width with GroupPadding between them;
    /// otherwise they sit side by side and the taller one sets the height.
    /// </summary>
    protected override double MeasureSize(HudPainter c, double d) => d < minimumWidth ? lhs.GetSize(c, d) + c.Metrics.GroupPadding + rhs.GetSize(c, d) : Math.Max(lhs.GetSize(c, LeftWidth(c, d)), rhs.GetSize(c, d - c.Metrics.GroupPadding - LeftWidth(c, d)));
    /// <summary>
    /// The same d &lt; minimumWidth test as in MeasureSize picks the layout, so both passes agree.
    /// In the side-by-side case both panes get the full d.Height.
    /// </summary>
    internal override void ArrangeItem(HudPainter c, Rect d)
    { var spacing = c.Metrics.GroupPadding; if (d.Width < minimumWidth) { var top=lhs.GetSize(c,d.Width); lhs.ArrangeItem(c,new Rect(d.X,d.Y,d.Width,top)); rhs.ArrangeItem(c,new Rect(d.X,d.Y+top+spacing,d.Width,rhs.GetSize(c,d.Width))); return;} var left = LeftWidth(c,d.Width); lhs.ArrangeItem(c,new Rect(d.X,d.Y,left,d.Height)); rhs.ArrangeItem(c,new Rect(d.X+left+spacing,d.Y,d.Width-left-spacing,d.Height)); }
}
internal sealed class Heading(string title,bool raw=false):CachedSizer
{protected override double MeasureSize(HudPainter c,double d)=>Math.Max(26,c.MeasureTextHeight(title,Math.Max(1,d-14),15,raw)+4);
internal override void ArrangeItem(HudPainter c,Rect d)=>c.DrawAttentionRow(title,d,raw);}
internal sealed class ActionGrid(IReadOnlyList<ActionItem> actions,int maxColumns=int.MaxValue,bool compact=false):CachedSizer
{
    /// <summary>
    /// All grid cells share one width: the widest label + 24, at least 72. An empty list gives 1.
    /// </summary>
    private double Width(HudPainter c)=>actions.Count==0?1:Math.Max(72,actions.Max(a=>c.MeasureTextWidth(a.Text,14,a.Raw))+24);
    /// <summary>
    /// SmallGap is added to d because the last column has no gap after it. With d=500, gap 8 and
    /// cell 112, 508/120 gives 4 columns, capped by maxColumns and the action count and never below
    /// 1.
    /// </summary>
    private int Columns(HudPainter c,double d)=>Math.Max(1,Math.Min(maxColumns,Math.Min(actions.Count,(int)((d+c.Metrics.SmallGap)/(Width(c)+c.Metrics.SmallGap)))));
    /// <summary>
    /// In the non-compact layout every button's height comes from the localized deactivated text,
    /// so all buttons match.
    /// </summary>
    private double Height(HudPainter c)=>compact?c.Metrics.ControlHeight:Math.Max(c.Metrics.ControlHeight,c.MeasureTextHeight(Localization.UiStrings.Deactivated(),100,14,false)+16);
    /// <summary>
    /// In compact mode each button gets its own width, capped at d. Rects are placed at origin 0,0
    /// and flow left to right, and each row is then right-aligned.
    /// </summary>
    private List<Rect> CompactRects(HudPainter c,double d)
    { var r=new List<Rect>(); double x=0,y=0; double g=c.Metrics.SmallGap; var h=Height(c);
      for(int i=0;i<actions.Count;i++){double w=Math.Min(d,Math.Max(actions.Count==1?c.CompactControlWidth:72,c.MeasureTextWidth(actions[i].Text,14,actions[i].Raw)+24));
        // The x>0 check means a row's first button never wraps, even if it is too wide. With the
        // default maxColumns, i%maxColumns is 0 only at i=0.
        if(x>0&&(x+w>d||i%maxColumns==0)){x=0;y+=h+g;} r.Add(new Rect(x,y,w,h)); x+=w+g;}
      // Runs of rects with the same Y form a row. The whole row moves right by d minus the last
      // rect's Right, so a row ending at 220 in a width of 300 moves 80.
      for(int i=0;i<r.Count;){int e=i+1;while(e<r.Count&&r[e].Y==r[i].Y)e++;var shift=d-r[e-1].Right;for(int j=i;j<e;j++){var rect=r[j];rect.Offset(shift,0);r[j]=rect;}i=e;}
      return r; }
    /// <summary>
    /// For example, 5 actions in 2 columns with height 32 and gap 8 need 3 rows: 3*40-8 = 112.
    /// </summary>
    protected override double MeasureSize(HudPainter c,double d)
      => actions.Count == 0 ? 0
      : compact ? CompactRects(c, d)[^1].Bottom
      : Math.Ceiling((double)actions.Count / Columns(c, d)) * (Height(c) + c.Metrics.SmallGap) - c.Metrics.SmallGap;
    /// <summary>
    /// The relative rects are moved to d's origin. For enabled buttons that have a tooltip, the
    /// newest hit entry is swapped for a copy that carries the tooltip, which assumes DrawButton
    /// has just added that entry.
    /// </summary>
    internal override void ArrangeItem(HudPainter c,Rect d)
    { if(compact){var rects=CompactRects(c,d.Width);for(int i=0;i<actions.Count;i++){var a=actions[i];var rect=rects[i];rect.Offset(d.X,d.Y);c.DrawButton(a.Text,rect,a.Invoke,a.Selected,a.Enabled,false,true,14,true,a.Raw,false,false,null);if(a.Enabled&&a.Tooltip.Length>0){var last=c.Hits.Count-1;c.Hits[last]=c.Hits[^1] with { Tooltip = a.Tooltip };}}return;}
      // Cells fill row by row: column i%cols and row i/cols. The row's width is split evenly after
      // subtracting the gaps between columns.
      var cols=Columns(c,d.Width);var gap=c.Metrics.SmallGap;var width=compact?Math.Min(Width(c),d.Width):(d.Width-gap*(cols-1))/cols;var height=Height(c);for(int i=0;i<actions.Count;i++){var rowCount=Math.Min(cols,actions.Count-i/cols*cols);var startX=compact?d.Right-rowCount*width-(rowCount-1)*gap:d.X;var a=actions[i];c.DrawButton(a.Text,new Rect(startX+i%cols*(width+gap),d.Y+i/cols*(height+gap),width,height),a.Invoke,a.Selected,a.Enabled,false,true,14,true,a.Raw,false,false,null);if(a.Enabled&&a.Tooltip.Length>0){var last=c.Hits.Count-1;c.Hits[last]=c.Hits[^1] with { Tooltip = a.Tooltip };}}}
}
internal sealed class TabBar(IReadOnlyList<ActionItem> tabs) : CachedSizer
{
    /// <summary>
    /// Both measuring and drawing are handed to the painter's chip-strip routines.
    /// </summary>
    protected override double MeasureSize(HudPainter c, double d) => c.MeasureChipsHeight(d, tabs);
    internal override void ArrangeItem(HudPainter c, Rect d) => c.DrawActionStrip(d, tabs);
}
internal sealed class Divider : CachedSizer
{ protected override double MeasureSize(HudPainter c,double d)=>4; internal override void ArrangeItem(HudPainter c,Rect d)=>c.DrawFadeDivider(d.X,d.Bottom-1,d.Width); }
}

namespace App.Controls
{
/// <summary>
/// An empty Tooltip means ActionGrid attaches no tooltip.
/// </summary>
internal sealed record ActionItem(string Text, Action Invoke, bool Selected = false, bool Enabled = true, bool Raw = false, string Tooltip = "");
internal sealed record ListRow(string Key, Rect Bounds, double RowHeight, IReadOnlyList<HudPainter.ListRow> Items);
}

namespace Panels
{
internal sealed class LabeledField(string label,CachedSizer control,bool rule=true,double minimum=440,double labelFraction=.45,bool raw=false,string? description=null):CachedSizer
{
    /// <summary>
    /// The label is placed above the control when the width is below minimum.
    /// </summary>
    private bool Stack(HudPainter c,double d)=>d<minimum;
    /// <summary>
    /// The label column gets labelFraction of the width, never more than 320.
    /// </summary>
    private double LabelWidth(HudPainter c,double d)=>Math.Min(d*labelFraction,320);
    /// <summary>
    /// A null or blank description adds no height; otherwise it adds 6 of spacing plus its text at
    /// size 13.
    /// </summary>
    private double DescriptionHeight(HudPainter c,double d)
        => string.IsNullOrWhiteSpace(description) ? 0 : 6 + c.MeasureTextHeight(description, d, 13, raw);
    /// <summary>
    /// Stacked, the height is label + Gap + control; side by side, it is the taller of the label
    /// and the control at the remaining width. Description height and 12 for the rule are then
    /// added.
    /// </summary>
    protected override double MeasureSize(HudPainter c,double d)
    {var gap=c.Metrics.Gap;return (Stack(c,d)?c.MeasureTextHeight(label,d,14,raw)+gap+control.GetSize(c,d):Math.Max(c.MeasureTextHeight(label,LabelWidth(c,d),14,raw),control.GetSize(c,d-LabelWidth(c,d)-gap)))+DescriptionHeight(c,d)+(rule?12:0);}
    /// <summary>
    /// h is what is left for the label and control after the description and rule space are
    /// removed. In the side-by-side branch both are centered vertically within h.
    /// </summary>
    internal override void ArrangeItem(HudPainter c,Rect d)
    {var descriptionHeight=DescriptionHeight(c,d.Width);var h=d.Height-descriptionHeight-(rule?12:0);var gap=c.Metrics.Gap;
     if(Stack(c,d.Width)){var top=c.MeasureTextHeight(label,d.Width,14,raw);c.DrawText(label,new Rect(d.X,d.Y,d.Width,top),14,raw,false);control.ArrangeItem(c,new Rect(d.X,d.Y+top+gap,d.Width,h-top-gap));}
     else{var w=LabelWidth(c,d.Width);var th=c.MeasureTextHeight(label,w,14,raw);c.DrawText(label,new Rect(d.X,d.Y+(h-th)/2,w,th),14,raw,false);var ch=control.GetSize(c,d.Width-w-gap);control.ArrangeItem(c,new Rect(d.X+w+gap,d.Y+(h-ch)/2,d.Width-w-gap,ch));}
     // The description sits 6 below h and is drawn muted.
     if(!string.IsNullOrWhiteSpace(description)) c.DrawText(description, new Rect(d.X,d.Y+h+6,d.Width,Math.Max(1,descriptionHeight-6)),13,raw,true);
     if(rule)c.DrawFadeDivider(d.X,d.Bottom-1,d.Width);}
}
internal sealed class CollapsibleSection(string title,bool open,Action toggle,CachedSizer body):CachedSizer
{ internal string Key { get; init; } = Guid.NewGuid().ToString("N");
  /// <summary>
  /// The header is at least 38 tall; the title is measured 60 narrower to leave room for the arrow
  /// and margins.
  /// </summary>
  private double Height(HudPainter c,double d)=>Math.Max(38,c.MeasureTextHeight(title,Math.Max(1,d-60),17,false)+20);
  /// <summary>
  /// The body adds to the height only when the section is open, padded on every side.
  /// </summary>
  protected override double MeasureSize(HudPainter c,double d)=>Height(c,d)+(open?c.Metrics.GroupPadding*2+body.GetSize(c,Math.Max(1,d-c.Metrics.GroupPadding*2)):0);
  internal override void ArrangeItem(HudPainter c,Rect d)
  { var h=Height(c,d.Width);var padding=c.Metrics.GroupPadding;var rect=new Rect(d.X,d.Y,d.Width,h);c.DrawSection(rect,open);
    c.DrawTextInRect(open?"⌄":"›",new Rect(d.X+12,d.Y,20,h),16,null,TextAlignment.Left,false,false);
    c.DrawText(title,new Rect(d.X+36,d.Y+(h-c.MeasureTextHeight(title,d.Width-60,17,false))/2,d.Width-60,h),17,false,false);
    // The whole header becomes a hit region that calls toggle; its accessibility text depends on
    // whether the section is open.
    c.Hits.Add(new HitRegion(rect,_=>toggle(),false,title,null,false,open?Localization.UiStrings.ToggleAutomationPattern():Localization.UiStrings.ToggleShortcut(),null));
    if(open)body.ArrangeItem(c,new Rect(d.X+padding,d.Y+h+padding,d.Width-2*padding,d.Height-h-2*padding));}
}
internal sealed class DraggableList : CachedSizer
{
    private string key;private IReadOnlyList<HudPainter.ListRow> rows; private string? dragging; private double rowHeight;
    public DraggableList(string key, IReadOnlyList<HudPainter.ListRow> items, string? draggingId = null, double rowHeight = 46) => (this.key, rows, dragging, this.rowHeight) = (key, items, draggingId, rowHeight);
    /// <summary>
    /// The list is always at least one row tall, even when empty, plus 8.
    /// </summary>
    protected override double MeasureSize(HudPainter c, double d) => Math.Max(rowHeight + 8, rows.Count * rowHeight + 8);
    /// <summary>
    /// The dragging row id is passed through to the painter, which draws the list and handles
    /// reordering.
    /// </summary>
    internal override void ArrangeItem(HudPainter c, Rect d) => c.DrawReorderList(key, d, rows, dragging, rowHeight, true);
}
}
