/*
 * Measure and arrange share Layout, which walks the children in bands of 2×PerColumn and returns
 * the total height. Each band starts below the taller column of the band above.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNOLIN.App;

/// <summary>
/// Lays children out in two side-by-side columns, filling the left column with up to
/// <see cref="PerColumn"/> items, then the right, then starting a new band below.
/// </summary>
internal sealed class TwoColumnPanel : Panel
{
    private const double Gap = 14;

    public int PerColumn { get; set; } = 10;

    protected override Size MeasureOverride(Size available)
    {
        // Under unbounded width, such as a horizontal scroll host, 900 is used so the columns get
        // a finite width. With width 414 each column is (414−14)/2 = 200; anything below 100 is
        // clamped to 100.
        var width = double.IsInfinity(available.Width) ? 900 : available.Width;
        var colW = Math.Max(100, (width - Gap) / 2);
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(colW, double.PositiveInfinity));
        }
        return new Size(width, Layout(colW, null));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var colW = Math.Max(100, (finalSize.Width - Gap) / 2);
        Layout(colW, colW);
        return finalSize;
    }

    /// <summary>
    /// Measure passes null, so only heights are summed. Arrange passes a value, and its only effect
    /// is that children get placed.
    /// </summary>
    private double Layout(double colW, double? arrange)
    {
        double top = 0;
        // A PerColumn of zero or less is treated as 1, so the band step is never zero.
        var per = Math.Max(1, PerColumn);
        for (var start = 0; start < InternalChildren.Count; start += per * 2)
        {
            double left = 0;
            double right = 0;
            for (var i = start; i < Math.Min(start + per * 2, InternalChildren.Count); i++)
            {
                var child = InternalChildren[i];
                // With per = 10, indices 0–9 of a band go left and 10–19 go right, and index 20
                // opens the next band.
                var inRight = i - start >= per;
                var y = top + (inRight ? right : left);
                if (arrange.HasValue)
                {
                    child.Arrange(new Rect(inRight ? colW + Gap : 0, y, colW, child.DesiredSize.Height));
                }
                if (inRight)
                {
                    right += child.DesiredSize.Height;
                }
                else
                {
                    left += child.DesiredSize.Height;
                }
            }
            top += Math.Max(left, right);
        }
        return top;
    }
}
