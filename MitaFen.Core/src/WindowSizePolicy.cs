/*
 * Snaps integer sizes to a 16-unit grid. Each method takes the minimum rounded up to a multiple of
 * 16 and the maximum rounded down to one; when no multiple fits between them, it falls back to
 * plain clamping.
 */
namespace MitaFen.Core;

public static class WindowSizePolicy
{
    public const int Grid = 16;
    public const int Hysteresis = 2;
    public const int WidgetMinWidth = 304, WidgetMinHeight = 240, WidgetMaxWidth = 1072, WidgetMaxHeight = 704;
    public const double MinScale = .45, MaxScale = 2, MaxKeyboardScale = 3;
    public static (int MinimumWidth, int MinimumHeight, int MaximumWidth, int MaximumHeight) WidgetLimits => (WidgetMinWidth, WidgetMinHeight, WidgetMaxWidth, WidgetMaxHeight);
    public static double MaxScaleFor(string key)=>key=="keyboard"?MaxKeyboardScale:MaxScale;
    /// <summary>
    /// Rounds to the nearest multiple of 16 using banker's rounding: 40 becomes 2.5 and rounds to
    /// 2, giving 32, and 300 with minimum 304 clamps to 304.
    /// </summary>
    public static int Default(int value,int minimum,int maximum){
        int step=(int)Math.Ceiling(minimum/(double)Grid)*Grid,high=maximum/Grid*Grid;
        return step>high?Math.Clamp(value,minimum,maximum):Math.Clamp((int)Math.Round(value/(double)Grid)*Grid,step,high);
    }
    /// <summary>
    /// Keeps current when the request is within 10 of an in-range size. Otherwise it backs off by 2
    /// toward current and then rounds: current 320, request 345 gives ceil(343/16 - 0.5) = 21, so
    /// 336.
    /// </summary>
    public static int Resize(double requested,int current,int minimum,int maximum,int fallback){
        int step=(int)Math.Ceiling(minimum/(double)Grid)*Grid,high=maximum/Grid*Grid;
        if(step>high)return Math.Abs(requested-current)<10?current:Math.Clamp(fallback,minimum,maximum);
        if(requested==current||(current>=minimum&&current<=maximum&&Math.Abs(requested-current)<=10))return current;
        int direction=Math.Sign(requested-current);
        double scaled=(requested-direction*Hysteresis)/Grid;
        int magnitude=(int)(direction>0?Math.Ceiling(scaled-.5):Math.Floor(scaled+.5));
        return Math.Clamp(magnitude*Grid,step,high);
    }
    /// <summary>
    /// Moves exactly one grid line: from 330 up gives 336 and down gives 320, and from 320 up gives
    /// 336.
    /// </summary>
    public static int Next(int current,int direction,int minimum,int maximum,int fallback){
        int step=(int)Math.Ceiling(minimum/(double)Grid)*Grid,high=maximum/Grid*Grid;
        return step>high?Math.Clamp(fallback,minimum,maximum):Math.Clamp(direction>0?(int)Math.Floor(current/(double)Grid)*Grid+Grid:(int)Math.Ceiling(current/(double)Grid)*Grid-Grid,step,high);
    }
}
