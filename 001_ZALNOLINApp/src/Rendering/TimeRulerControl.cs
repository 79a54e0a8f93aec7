/*
 * Draws the timeline's time ruler: a dark background, tenth-of-a-second ticks, marker lines from
 * the show, and whole-second m:ss labels, all positioned through the shared TimelineViewport. It
 * repaints whenever the viewport or the marker colour signals a change. A left click to the right
 * of the header is turned into a rounded column and raised through SeekRequested. Rendering goes
 * in layers, so each layer covers the one before: ticks first, then markers, then labels.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// The time ruler  owns its own <see cref="TimelineViewport"/>, which is
/// shared with the sibling grid controls so every lane panel scrolls and
/// zooms in lockstep.
/// </summary>
public sealed class TimeRulerControl : FrameworkElement
{
    /// <summary>How tall a marker line is drawn, at most.</summary>
    public const double MarkerExtensionPx = 15;

    /// <summary>
    /// The argument is a column number (tenths of a second), rounded to a whole column, not a time
    /// in seconds.
    /// </summary>
    public event Action<double>? SeekRequested;

    public TimelineViewport Viewport { get; }

    /// <summary>The show the markers are drawn from. Null draws the
    /// timeline plain.</summary>
    public Show? Show { get; set; }

    /// <summary>When set, the orange (beat) markers are not drawn.</summary>
    public bool HideBeatMarkers { get; set; }

    public TimeRulerControl(TimelineViewport viewport)
    {
        Viewport = viewport;
        // Both subscriptions only invalidate the control, so a scroll, a zoom or a marker colour
        // change repaints on the next layout pass.
        Viewport.Changed += InvalidateVisual;
        MarkerColor.Changed += InvalidateVisual;
        ClipToBounds = true;
    }

    private static readonly Typeface Typeface = new("Segoe UI");
    private static readonly Brush Background = new SolidColorBrush(Color.FromRgb(11, 18, 35));
    private static readonly Brush TickBrush = Brushes.White;
    // A minor tick sits between two full-height ones, so it is drawn dim  a
    // full-height white line would read as a second downbeat.
    private static readonly Brush MinorTickBrush = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
    private static readonly Brush TextBrush = Brushes.White;
    private static readonly Pen MinorTickPen = new(MinorTickBrush, 1);
    private static readonly Pen TickPen = new(TickBrush, 1.5);

    private static readonly Pen OrangeMarkerPen
        = new(new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)), 3);
    private static readonly Pen YellowMarkerPen
        = new(new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)), 3);
    private static readonly Pen RedMarkerPen
        = new(new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x3B)), 3);

    /// <summary>
    /// Formatted labels keyed by their text, so each m:ss string is built once and reused across
    /// renders.
    /// </summary>
    private readonly Dictionary<string, FormattedText> _labelCache = new();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A ruler click is a transport seek.
        var x = e.GetPosition(this).X;
        // Clicks over the header area produce no seek.
        if (x < Viewport.HeaderWidth)
            return;
        // Rounded to the nearest whole column.
        var column = Math.Round(Viewport.XToColumn(x));

        SeekRequested?.Invoke(column);
    }

    /// <summary>The pen a marker line is drawn with: the default marker pen
    /// for anything but the three reserved colours.</summary>
    private static Pen MarkerPenFor(Marker marker) => marker.Type switch
    {
        "orange" => OrangeMarkerPen,
        "yellow" => YellowMarkerPen,
        "red" => RedMarkerPen,
        _ => MarkerColor.Wpf,
    };

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // An unmeasured or collapsed control draws nothing.
        if (width <= 0 || height <= 0)
            return;

        dc.DrawRectangle(Background, null, new Rect(0, 0, width, height));

        var ppc = Viewport.PixelsPerColumn;
        // There are ten columns per second, so this is the pixel width of one second.
        var minorStep = ppc * 10;
        const double MinPixelsBetweenLabels = 40;
        // Labels are kept at least 40 px apart. At 1 px per column a second is 10 px, so ceil(40 /
        // 10) = 4 and every fourth second is labelled; at 20 px per column every second is.
        var labelEvery = Math.Max(1, (int)Math.Ceiling(MinPixelsBetweenLabels / Math.Max(1, minorStep)));

        // Visible range in whole columns: from the scroll position, floored and never below 0, to
        // the column under the right edge, rounded up.
        var firstVisibleColumn = Math.Max(0, (int)Math.Floor(Viewport.ScrollColumn));
        var lastVisibleColumn = (int)Math.Ceiling(Viewport.XToColumn(width));

        // Minor ticks
        if (ppc >= 4)
        {
            for (var col = firstVisibleColumn; col <= lastVisibleColumn; col++)
            {
                // A whole-second column gets a 12 px tick instead of 6 px, drawn with the same dim
                // pen.
                var isMajor = col % 10 == 0;
                // Skip minors that fall in the label header's padding region.
                var x = Viewport.ColumnToX(col);

                if (x < Viewport.HeaderWidth)
                    continue;

                var tickHeight = isMajor ? 12 : 6;

                dc.DrawLine(MinorTickPen, new Point(x, height - tickHeight), new Point(x, height));
            }
        }

        // Marker lines  drawn before the labels so a time label sits in
        // front of the marker line.
        var show = Show;
        if (show is not null)
        {
            foreach (var marker in show.Markers)
            {
                // Beat markers are the ones typed "orange", and they are dropped only while hiding
                // is on.
                if (HideBeatMarkers && marker.Type == "orange") continue;

                // Time is seconds; a column is a tenth of a second.
                var x = Viewport.ColumnToX(marker.Time * 10);
                // Markers under the header or past the right edge are skipped.
                if (x < Viewport.HeaderWidth || x > width)
                    continue;
                // Snap onto the pixel's centre.
                var pixel = Math.Floor(x) + 0.5;
                dc.DrawLine(MarkerPenFor(marker), new Point(pixel, 0),
                            new Point(pixel, Math.Min(height, MarkerExtensionPx)));
            }
        }

        // Full ticks + time labels
        var firstFullSecond = firstVisibleColumn / 10;
        var lastFullSecond = lastVisibleColumn / 10 + 1;
        for (var second = firstFullSecond; second <= lastFullSecond; second++)
        {
            // Only multiples of labelEvery get a full tick and a label.
            if (second % labelEvery != 0)
                continue;

            var x = Viewport.ColumnToX(second * 10);

            // Skip ticks that fall in the header.
            if (x < Viewport.HeaderWidth)
                continue;

            dc.DrawLine(TickPen, new Point(x, height - 12), new Point(x, height));

            // Minutes and zero-padded seconds: second 75 becomes "1:15".
            var label = $"{second / 60}:{second % 60:D2}";

            if (!_labelCache.TryGetValue(label, out var text))
            {
                text = new FormattedText(
                    label,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    Typeface,
                    14,
                    TextBrush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                _labelCache[label] = text;
            }

            // The text sits 3 px right of its tick and 2 px from the top.
            dc.DrawText(text, new Point(x + 3, 2));
        }
    }
}
