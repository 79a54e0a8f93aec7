/*
 * Every child is measured at ColWidth with unbounded height, and consecutive runs of PerColumn
 * children form one column. Measure reports a width that grows with the number of columns and a
 * height equal to the tallest column. Arrange repeats the same grouping to place the children.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNOLIN.App;

/// <summary>
/// Flows children top to bottom into fixed-width columns of <see cref="PerColumn"/> items each,
/// adding columns to the right as needed.
/// </summary>
internal sealed class ColumnFlowPanel : Panel
{
    public const double Gap = 14;

    public int PerColumn { get; set; } = 12;

    public double ColWidth { get; set; } = 400;

    protected override Size MeasureOverride(Size available)
    {
        double tallest = 0;
        var per = Per();
        var columns = new List<double>();
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            child.Measure(new Size(ColWidth, double.PositiveInfinity));
            if (i % per == 0)
            {
                columns.Add(0);
            }
            columns[^1] += child.DesiredSize.Height;
        }
        foreach (var height in columns)
        {
            tallest = Math.Max(tallest, height);
        }
        // For 3 columns of 400 the width is 3×414−14 = 1228, since no gap follows the last column.
        // With no children the size is 0 by 0.
        return new Size(columns.Count * (ColWidth + Gap) - (columns.Count > 0 ? Gap : 0), tallest);
    }

    /// <summary>
    /// Clamping to 1 prevents modulo and division by zero.
    /// </summary>
    private int Per() => Math.Max(1, PerColumn);

    protected override Size ArrangeOverride(Size finalSize)
    {
        var per = Per();
        double y = 0;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            if (i % per == 0)
            {
                y = 0;
            }
            var child = InternalChildren[i];
            // Integer division gives the column index, for example i = 25 with per = 12 is column
            // 2 at x = 828. y restarts at 0 whenever a new column begins.
            child.Arrange(new Rect(i / per * (ColWidth + Gap), y, ColWidth, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
        }
        return finalSize;
    }
}
