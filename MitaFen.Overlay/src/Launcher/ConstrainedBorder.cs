/*
 * Border that measures its child with unbounded height, reports at most the available height, then
 * arranges the child at its full desired height so tall content overflows rather than shrinking.
 */
using System.Windows;
using System.Windows.Controls;

namespace Launcher;

internal sealed class ConstrainedBorder:Border
{
    protected override Size MeasureOverride(Size constraint)
    {
        if(Child is null)return new Size();
        Child.Measure(new Size(constraint.Width,double.PositiveInfinity));
        return new Size(Child.DesiredSize.Width,Math.Min(constraint.Height,Child.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        Child?.Arrange(new Rect(0,0,arrangeSize.Width,Math.Max(arrangeSize.Height,Child.DesiredSize.Height)));
        return arrangeSize;
    }
}
