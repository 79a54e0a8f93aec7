/*
 * Renders a song's waveform, its cue markers and a playhead against a TimelineViewport, and turns
 * mouse input into marker edits and seek requests. Timeline positions are columns, ten per second:
 * marker times in seconds are multiplied by 10, and dragged or dropped positions are divided by
 * 10. OnRender keeps a cached waveform geometry in step with the viewport. It either rebuilds the
 * geometry synchronously into a reused StreamGeometry or has StartPrefetch build a frozen one on
 * the thread pool, whose continuation hands it back through the _prefetch fields for the next
 * render to swap in. The mouse handlers share _draggingMarker across press, move and release.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.App.Audio;

namespace ZALNOLIN.App.Rendering;


/// <summary>
/// Draws an audio waveform on a zoomable, scrollable timeline, with markers and a playhead on top.
///
/// The control follows <see cref="TimelineViewport"/>'s zoom and scroll state. It converts each pixel column back
/// into the time range that column represents and asks <see cref="WaveformPeaks"/> for the min/max over that range.
/// The result is drawn as one filled <see cref="StreamGeometry"/>.
///
/// The geometry is cached for a buffer six visible widths wide, which starts one visible width before the visible
/// range. While scrolling stays inside the buffer, the cached geometry is drawn with a translate. When fewer than two
/// visible widths of cached geometry remain to the right, a new buffer is built on the thread pool and swapped in on
/// a later render. A scroll that leaves the buffer altogether rebuilds it at once.
///
/// Grips drag-move: a press on a grip only grabs it, and the grip moves while the button is held. A click away from
/// a grip drops a marker at the playhead while playing and seeks otherwise. Right-clicking a grip removes it.
/// </summary>
public sealed class WaveformControl : FrameworkElement {
    private static readonly Brush WaveBrush = new SolidColorBrush(Color.FromRgb(0x6e, 0xc6, 0xff));
    private static readonly Brush BackgroundBrush = new SolidColorBrush(Color.FromRgb(0x0b, 0x12, 0x23));
    private static readonly Brush PlayheadBrush = new SolidColorBrush(Color.FromRgb(0xff, 0x3b, 0x3b));

    // Marker colours by type; any other type uses the marker colour chosen in the app.
    private static readonly Pen OrangeMarkerPen = new(new SolidColorBrush(Color.FromRgb(0xff, 0x8c, 0x00)), 3);
    private static readonly Pen YellowMarkerPen = new(new SolidColorBrush(Color.FromRgb(0xff, 0xd7, 0x00)), 3);
    private static readonly Pen RedMarkerPen = new(new SolidColorBrush(Color.FromRgb(0xff, 0x3b, 0x3b)), 3);

    /// <summary>
    /// HideBeatMarkers treats the orange type as beat markers, hiding them and making them
    /// ungrabbable.
    /// </summary>
    private static Pen MarkerPenFor(Core.Model.Marker marker) => marker.Type switch {
        "orange" => OrangeMarkerPen,
        "yellow" => YellowMarkerPen,
        "red" => RedMarkerPen,
        _ => MarkerColor.Wpf,
    };
    private static readonly Pen PlayheadPen = new(PlayheadBrush, 1);

    /// <summary>
    /// These three are refilled by every synchronous rebuild on the UI thread; background builds
    /// get their own instances, so the thread pool never touches them.
    /// </summary>
    private readonly StreamGeometry _reusableGeometry = new();
    private readonly List<Point> _topPointsBuffer = new();
    private readonly List<Point> _bottomPointsBuffer = new();
    private WaveformPeaks? _peaks;

    /// <summary>
    /// Starts true so the first render builds a buffer; setting Peaks or resizing the control sets
    /// it again.
    /// </summary>
    private bool _forceRebuild = true;
    private double _lastWidth = -1, _lastHeight = -1;
    /// <summary>
    /// The marker grabbed by a left press on its grip, held until the button is released; while it
    /// is set, mouse moves retime it.
    /// </summary>
    private Core.Model.Marker? _draggingMarker;

    public TimelineViewport Viewport { get; }

    public WaveformPeaks? Peaks {
        get => _peaks;
        set {
            _peaks = value;
            _forceRebuild = true;
        }
    }

    public Core.Model.Show? Show { get; set; }
    /// <summary>
    /// Playhead position in timeline columns, or null to draw no playhead.
    /// </summary>
    public double? PlayheadColumn { get; set; }

    /// <summary>Raised at the end of each render.</summary>
    public event Action? Rendered;
    public bool HideBeatMarkers { get; set; }

    public bool IsPlaying { get; set; }
    public event Action<double>? SeekRequested; // fed a rounded column

    /// <summary>
    /// Returns targetGeometry refilled with one closed, filled outline: top points run left to
    /// right, then bottom points run right to left, so the band between each pixel's max and min is
    /// filled. Pixel col covers columns originCol + col/pixelsPerColumn up to the next pixel's
    /// start, which are divided by 10 for seconds and then by SecondsPerBucket for a fractional
    /// bucket index. Returns null when there are no peaks or fewer than two points.
    /// </summary>
    private static StreamGeometry? BuildWaveformGeometryInto(
        WaveformPeaks peaks, double originCol, double pixelsPerColumn, int pixelWidth, double height,
        List<Point> topPoints, List<Point> bottomPoints, StreamGeometry targetGeometry) {
        if (peaks is null || peaks.Min.Length == 0) return null;
        double middle = height / 2, halfHeight = height / 2;
        int buckets = peaks.Min.Length;
        topPoints.Clear();
        bottomPoints.Clear();
        for (int col = 0; col < pixelWidth; col++) {
            // For example, with originCol 100, pixelsPerColumn 0.5 and SecondsPerBucket 0.25, col
            // 3 spans columns 106 to 108, which is 10.6 s to 10.8 s or bucket indices 42.4 to
            // 43.2, so buckets 42 and 43 are merged.
            double startSec = ((originCol + col / pixelsPerColumn) / 10.0) / peaks.SecondsPerBucket;
            double endSec = ((originCol + (col + 1) / pixelsPerColumn) / 10.0) / peaks.SecondsPerBucket;
            // Pixels wholly before column 0 are skipped, so the first point's x can be above 0;
            // once a pixel starts past the last bucket, the loop stops.
            if (originCol + (col + 1) / pixelsPerColumn < 0) continue;
            int firstBucket = Math.Max(0, (int)startSec);
            if (firstBucket >= buckets) break;
            // lastBucket is never below firstBucket, so a pixel narrower than one bucket still
            // reads one bucket.
            int lastBucket = Math.Min(buckets - 1, Math.Max(firstBucket, (int)endSec));
            float min = peaks.Min[firstBucket], max = peaks.Max[firstBucket];
            for (int b = firstBucket + 1; b <= lastBucket; b++) {
                if (peaks.Min[b] < min) min = peaks.Min[b];
                if (peaks.Max[b] > max) max = peaks.Max[b];
            }
            // A value of 1 maps to y 0 and −1 to y height, with 0 on the midline.
            topPoints.Add(new Point(col, middle - max * halfHeight));
            bottomPoints.Add(new Point(col, middle - min * halfHeight));
        }
        if (topPoints.Count <= 1) return null;
        // Open replaces whatever the geometry held, which is what lets the same StreamGeometry be
        // refilled.
        using var context = targetGeometry.Open();
        context.BeginFigure(topPoints[0], isFilled: true, isClosed: true);
        context.PolyLineTo(topPoints, isStroked: false, isSmoothJoin: false);
        for (int i = bottomPoints.Count - 1; i >= 0; i--) context.LineTo(bottomPoints[i], isStroked: false, isSmoothJoin: false);
        return targetGeometry;
    }

    private const double MarkerHitToleranceX = 5; // pixels either side of a marker line

    // The cached buffer covers this many visible widths; a prefetch starts once fewer than
    // PrefetchRemainingVisibleWidths of cached geometry remain to the right of the visible range.
    private const double BufferWidthInVisibleWidths = 6, PrefetchRemainingVisibleWidths = 2;

    private StreamGeometry? _cachedGeometry;
    /// <summary>
    /// The buffer's origin and width in columns, and the zoom it was built at; a different zoom
    /// forces a rebuild because the cached x positions assume it.
    /// </summary>
    private double _bufferOriginCol, _bufferWidthCols, _bufferPixelsPerColumn;

    /// <summary>
    /// _prefetchInFlight limits background builds to one at a time, and _prefetchReady marks a
    /// finished build awaiting swap-in. Both are set and read on the UI thread.
    /// </summary>
    private bool _prefetchInFlight;
    private bool _prefetchReady;
    private StreamGeometry? _prefetchGeometry;
    private double _prefetchOriginCol, _prefetchWidthCols, _prefetchPixelsPerColumn;

    public WaveformControl(TimelineViewport viewport) {
        Viewport = viewport;
        Viewport.Changed += InvalidateVisual;
        MarkerColor.Changed += InvalidateVisual;
        // The translated buffer extends past both edges, so clipping keeps it inside the control.
        ClipToBounds = true;
    }

    /// <summary>The grip within reach of a pixel column -- the nearest marker whose line is within
    /// MarkerHitToleranceX of it.</summary>
    private Core.Model.Marker? HitTestMarker(double x) {
        if (Show is null) return null;
        // Because the comparison is <=, a tie between markers goes to the later one in
        // Show.Markers.
        Core.Model.Marker? best = null; var bestDistance = MarkerHitToleranceX;
        foreach (var marker in Show.Markers) {
            if (HideBeatMarkers && marker.Type == "orange") continue;   // beat grips aren't grabbable while hidden
            var distance = Math.Abs(Viewport.ColumnToX(marker.Time * 10) - x);
            if (distance <= bestDistance) { best = marker; bestDistance = distance; }
        }
        return best;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        base.OnMouseLeftButtonDown(e);
        var point = e.GetPosition(this);
        var under = HitTestMarker(point.X);
        // Grab only: the press records which grip was under the cursor, but nothing moves until there's an actual
        // drag -- a single click on a grip is a no-op.
        if (under is not null) {
            _draggingMarker = under;
            // Capture keeps move and release events arriving when the pointer leaves the control
            // mid-drag.
            CaptureMouse();
            return;
        }
        if (IsPlaying) {
            // Drop a marker at the playhead while playing instead of seeking
            if (Show is null || PlayheadColumn is not { } playheadColumn) return;
            // Dividing the playhead column by 10 gives the new marker's time in seconds; no Type
            // is set here.
            Show.Markers.Add(new Core.Model.Marker { Time = playheadColumn / 10 });
            InvalidateVisual();
            return;
        }
        // Not playing and no grip under the press: the column under the cursor is rounded to a
        // whole column before it is raised.
        SeekRequested?.Invoke(Math.Round(Viewport.XToColumn(point.X)));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        var x = e.GetPosition(this).X;
        // The resize cursor shows while a grip is being dragged and while one is merely hovered;
        // null restores the inherited cursor.
        Cursor = _draggingMarker is not null || HitTestMarker(x) is not null ? Cursors.SizeWE : null;
        if (_draggingMarker is null) return;
        var column = Viewport.XToColumn(x);
        _draggingMarker.Time = Math.Max(0, column / 10);   // a drag can't push a grip before the show's start
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        base.OnMouseLeftButtonUp(e);
        // A release with no grab, after a seek or a dropped marker, has nothing to let go.
        if (_draggingMarker is null) return;
        _draggingMarker = null;
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) {
        base.OnLostMouseCapture(e);
        _draggingMarker = null;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) {
        base.OnMouseRightButtonDown(e);
        var point = e.GetPosition(this);
        // A right-click away from any grip stays unhandled.
        if (HitTestMarker(point.X) is not { } marker) return;
        Show?.Markers.Remove(marker);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc) {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;

        dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, width, height));

        var headerWidth = Viewport.HeaderWidth;

        // The cached geometry depends on both dimensions: its vertical scale comes from height and
        // its pixel count from width.
        if (width != _lastWidth || height != _lastHeight) {
            _lastWidth = width;
            _lastHeight = height;
            _forceRebuild = true;
        }

        // A finished prefetch becomes the cached geometry before this render decides whether to prefetch again
        if (_prefetchReady && !_forceRebuild) {
            _cachedGeometry = _prefetchGeometry;
            _bufferOriginCol = _prefetchOriginCol;
            _bufferWidthCols = _prefetchWidthCols;
            _bufferPixelsPerColumn = _prefetchPixelsPerColumn;
            _prefetchReady = false;
            _prefetchGeometry = null;
            _forceRebuild = false;
        }

        // The number of columns visible to the right of the header, at least 1 so that buffer
        // sizes never collapse. For example, width 1000, header 100 and 3 pixels per column give
        // 300.
        var visibleColumnCount = Math.Max(1.0, (width - headerWidth) / Viewport.PixelsPerColumn);

        bool zoomChanged = Viewport.PixelsPerColumn != _bufferPixelsPerColumn;
        double prefetchRemainingCols = visibleColumnCount * PrefetchRemainingVisibleWidths;
        // visibleScrollPixels holds the header width in columns, which widens the left-edge test
        // by the part of the view behind the header.
        double visibleScrollPixels = headerWidth / Viewport.PixelsPerColumn;
        // A buffer that starts at column 0 is never judged as left on the left side. With a buffer
        // covering 700 to 2500 and 300 visible columns, scrolling past 2200 leaves it on the
        // right.
        bool outsideCoveredRange = (_bufferOriginCol > 0
                && Viewport.ScrollColumn - visibleScrollPixels < _bufferOriginCol)
            || Viewport.ScrollColumn + visibleColumnCount > _bufferOriginCol + _bufferWidthCols;

        // On a first render, forced rebuild or zoom change the stale buffer is dropped at once, so
        // no waveform is drawn until the background build lands.
        if (_cachedGeometry is null || _forceRebuild || zoomChanged) {
            _cachedGeometry = null;
            _forceRebuild = false;
            _prefetchReady = false;
            // Built off-thread; a build already running is left to land instead of starting a second one
            if (!_prefetchInFlight) StartPrefetch(visibleColumnCount, height);
        } else if (outsideCoveredRange) {
            // The visible range has left the buffer: rebuild it now, starting one visible width before the
            // visible range
            _bufferOriginCol = Math.Max(0, Viewport.ScrollColumn - visibleColumnCount);
            _bufferWidthCols = visibleColumnCount * BufferWidthInVisibleWidths;
            _bufferPixelsPerColumn = Viewport.PixelsPerColumn;
            // In the running example, ScrollColumn 1000 gives a buffer covering columns 700 to
            // 2500, which is 5400 pixels wide.
            int pixelWidth = (int)Math.Ceiling(_bufferWidthCols * _bufferPixelsPerColumn);
            // When Peaks is null, the builder returns null and nothing is drawn.
            _cachedGeometry = BuildWaveformGeometryInto(Peaks!, _bufferOriginCol, _bufferPixelsPerColumn, pixelWidth, height, _topPointsBuffer, _bottomPointsBuffer, _reusableGeometry);
            _prefetchReady = false;   // a prefetch still waiting was built for a range this scroll has left
        } else {
            // In the example, this falls below 600 columns (two visible widths) once ScrollColumn
            // passes 1600, which starts a background build around the new position.
            double remainingCols = _bufferOriginCol + _bufferWidthCols - (Viewport.ScrollColumn + visibleColumnCount);
            if (!_prefetchInFlight && remainingCols < prefetchRemainingCols) {
                StartPrefetch(visibleColumnCount, height);
            }
        }

        if (_cachedGeometry != null) {
            // The buffer is drawn shifted by its origin's offset from the visible origin
            double offsetX = headerWidth + (_bufferOriginCol - Viewport.ScrollColumn) * Viewport.PixelsPerColumn;
            // In the example, offsetX is 100 + (700 − 1000) × 3 = −800, which puts buffer column
            // 1000 at the header edge.
            dc.PushTransform(new TranslateTransform(offsetX, 0));
            dc.DrawGeometry(WaveBrush, null, _cachedGeometry);
            dc.Pop();
        }

        // Markers and playhead are drawn fresh per render since they aren't part of the cached geometry.
        var show = Show;
        if (show != null) {
            foreach (var marker in show.Markers) {
                if (HideBeatMarkers && marker.Type == "orange") continue;
                var markerColumn = marker.Time * 10;
                double markerX = Viewport.ColumnToX(markerColumn);
                if (markerX < headerWidth || markerX > width) continue;
                // Flooring and then adding half a pixel centres the line on a pixel, so it isn't
                // blurred across two.
                double x = Math.Floor(markerX) + 0.5;
                dc.DrawLine(MarkerPenFor(marker), new Point(x, 0), new Point(x, height));
            }
        }

        if (PlayheadColumn is { } playheadCol) {
            double playheadX = Viewport.ColumnToX(playheadCol);
            double x = Math.Floor(playheadX) + 0.5;
            if (playheadX >= headerWidth && playheadX <= width) dc.DrawLine(PlayheadPen, new Point(x, 0), new Point(x, height));
        }
        Rendered?.Invoke();
    }

    // Builds the next buffer on the thread pool; the result is stashed in _prefetchGeometry and swapped in at the
    // top of the next OnRender.
    private void StartPrefetch(double visibleCols, double height) {
        _prefetchInFlight = true;
        // The range, zoom and peaks are captured on the UI thread, so the task reads no control
        // state.
        double originCol = Math.Max(0, Viewport.ScrollColumn - visibleCols);
        double widthCols = visibleCols * BufferWidthInVisibleWidths;
        double pixelsPerColumn = Viewport.PixelsPerColumn;
        int pixelWidth = (int)Math.Ceiling(widthCols * pixelsPerColumn);
        var peaks = Peaks;

        Task.Run(() => {
            var topPoints = new List<Point>();
            var bottomPoints = new List<Point>();
            var geometry = BuildWaveformGeometryInto(peaks!, originCol, pixelsPerColumn, pixelWidth, height, topPoints, bottomPoints, new StreamGeometry());
            geometry?.Freeze();   // handed across threads
            return geometry;
        }).ContinueWith(t => {
            // StartPrefetch runs from OnRender, so this continuation runs on the UI thread and
            // writes these fields on the thread that reads them. A failed build is dropped, and a
            // later render can start another.
            _prefetchInFlight = false;
            // Built for peaks or a height that have since been replaced: render again to start a new build
            if (!ReferenceEquals(peaks, Peaks) || height != _lastHeight) { InvalidateVisual(); return; }
            if (t.Exception is not null) return;
            // Nothing built
            if (t.Result is not { } geometry) return;
            _prefetchGeometry = geometry;
            _prefetchOriginCol = originCol;
            _prefetchWidthCols = widthCols;
            _prefetchPixelsPerColumn = pixelsPerColumn;
            _prefetchReady = true;
            // Requests the render that swaps the buffer in.
            InvalidateVisual();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }
}
