/*
 * Holds the shared horizontal scroll and zoom for the timeline and converts between column numbers
 * and pixel x positions. Setting either value raises Changed, but only when the clamped value
 * actually differs, so listeners can redraw without getting duplicate notifications.
 */
namespace ZALNOLIN.App.Rendering;

/// <summary>
/// A single instance is meant to be shared so that the ruler and the lanes map columns to pixels
/// identically.
/// </summary>
public sealed class TimelineViewport
{
    private double _scrollColumn;
    private double _pixelsPerColumn = 20;

    public double PixelsPerColumn
    {
        get => _pixelsPerColumn;
        set
        {
            // Zoom is kept between 0.5 and 200 pixels per column, so the division in XToColumn
            // never divides by zero.
            var clamped = Math.Clamp(value, 0.5, 200);
            if (clamped != _pixelsPerColumn)
            {
                _pixelsPerColumn = clamped;
                Changed?.Invoke();
            }
        }
    }

    public double ScrollColumn
    {
        get => _scrollColumn;
        set
        {
            // Negative scroll is clamped to 0, so column 0 can never move right of the header
            // edge.
            var clamped = Math.Max(0, value);
            if (clamped != _scrollColumn)
            {
                _scrollColumn = clamped;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// RowHeight and HeaderWidth are plain properties, so changing them does not raise Changed.
    /// </summary>
    public double RowHeight { get; set; } = 20;
    public double HeaderWidth { get; set; } = 120;

    public event Action? Changed;

    public double ColumnToX(double column)
    {
        // With HeaderWidth 120, ScrollColumn 5 and 20 px per column, column 10 maps to 120 + 5 ×
        // 20 = 220.
        return HeaderWidth + (column - ScrollColumn) * PixelsPerColumn;
    }

    public double XToColumn(double x)
    {
        // This is the exact inverse of ColumnToX: x = 220 with the same settings gives 5 + 100 /
        // 20 = 10.
        return ScrollColumn + (x - HeaderWidth) / PixelsPerColumn;
    }
}
