/*
 * A thin strip above the grid that draws a small flag with its text at each note column of the
 * show, placed through the shared TimelineViewport. Refresh repaints after the notes change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

public sealed class NotesFlagOverlay : FrameworkElement
{
    private static readonly Brush FlagBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00));
    private static readonly Pen PolePen = new(FlagBrush, 1);
    private static readonly Typeface Typeface = new("Segoe UI");

    public TimelineViewport Viewport { get; }

    /// <summary>The show whose notes are drawn. Null draws nothing.</summary>
    public Show? Show { get; set; }

    public NotesFlagOverlay(TimelineViewport viewport)
    {
        Viewport = viewport;
        Viewport.Changed += InvalidateVisual;
        Height = 18;
        ClipToBounds = true;
    }

    public void Refresh() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (Show is null) return;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var (col, text) in Show.Notes)
        {
            double x = Viewport.ColumnToX(col);
            // Flags left of the header or past the right edge are not drawn.
            if (x < Viewport.HeaderWidth || x > ActualWidth) continue;
            dc.DrawLine(PolePen, new Point(x, 0), new Point(x, ActualHeight));
            var label = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                Typeface, 11, Brushes.Black, pixelsPerDip);
            dc.DrawRectangle(FlagBrush, null, new Rect(x, 1, label.Width + 6, 14));
            dc.DrawText(label, new Point(x + 3, 1));
        }
    }
}
