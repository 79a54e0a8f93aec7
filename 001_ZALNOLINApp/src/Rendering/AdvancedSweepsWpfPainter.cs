/*
 * Renders the Advanced Sweeps rows of the timeline grid into a WPF DrawingContext. Each public
 * Draw method takes a row label plus the horizontal mapping (header width, pixels per column,
 * scroll column and visible column range). It returns early unless the label names a row of its
 * kind. It places columns at headerWidth + (col − scrollColumn) × pxPerCol and clips left edges to
 * the header. Content comes from AdvancedSweepsView; frozen static pens, typefaces and cached
 * brushes are shared by every call. DrawRow paints the valve band backgrounds, so DrawValveTrace
 * must be called after it for its trace to stay visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// Draws the Advanced Sweeps rows of the timeline grid: the header row (one block per sweep
/// with its effect icon), the per-lane block rows with their blocked ranges, the per-valve
/// speed traces with water-on runs, the legend rows, pending (being-placed) blocks, and the
/// reset-home markers shared by every row.
/// </summary>
internal static class AdvancedSweepsWpfPainter
{
    // Dashed red vertical marker drawn at every reset-home column.
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// WPF dash lengths are multiples of the pen thickness, so 3 on, 3 off gives 4.5 px dashes and
    /// gaps at thickness 1.5.
    /// </summary>
    private static readonly Pen ResetPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(211, 47, 47)), 1.5)
    {
        DashStyle = new DashStyle(new double[] { 3, 3 }, 0),
    });
    /// <summary>
    /// Round caps and joins make the short segments of one icon stroke meet without notches.
    /// </summary>
    private static readonly Pen IconPen = Freeze(new Pen(Brushes.White, 1.6)
    {
        StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
    });
    // Faint white line at the left edge of each header block.
    private static readonly Pen SeparatorPen = Freeze(new Pen(
        new SolidColorBrush(Color.FromArgb(144, 255, 255, 255)), 1));
    /// <summary>
    /// Holds one frozen brush per distinct ARGB value passed to BrushOf; entries are never removed.
    /// </summary>
    private static readonly Dictionary<uint, SolidColorBrush> BrushCache = new();

    /// <summary>
    /// Unpacks 0xAARRGGBB: the top byte is alpha, then red, green and blue; 0x55FFFFFF gives white
    /// at alpha 0x55.
    /// </summary>
    private static Color ColorOf(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Returns the same instance so a constructor with initializer can be frozen inline in a field
    /// declaration; frozen objects are immutable and cheaper for WPF to render.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : System.Windows.Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    // Frozen brushes cached per ARGB value, since they are requested on every render.
    private static SolidColorBrush BrushOf(uint argb)
    {
        // A hit returns the shared brush, so repeated renders allocate nothing for known colors.
        if (BrushCache.TryGetValue(argb, out var cached)) return cached;
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        // The assignment stores the new brush and also yields it as the return value.
        return BrushCache[argb] = brush;
    }

    /// <summary>
    /// Draws one bold line of text, ellipsis-trimmed to maxWidth and centred vertically in the row.
    /// </summary>
    private static void Text(DrawingContext dc, string text, double size, System.Windows.Media.Brush brush,
                             double x, double y, double rowHeight, double pixelsPerDip, double maxWidth)
    {
        // Below 8 px there is no room for even an ellipsis, so nothing is drawn.
        if (maxWidth < 8) return;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
            Bold, size, brush, pixelsPerDip)
        {
            MaxTextWidth = maxWidth,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Centres by offsetting the text's measured height: rowHeight 24 and text height 15 put it
        // 4.5 px below y.
        dc.DrawText(ft, new Point(x, y + (rowHeight - ft.Height) / 2));
    }

    // Icon strokes are authored on a 24-unit grid; scale them to the requested size.
    private static void DrawIcon(DrawingContext dc, SweepBlockVisual v, double x, double y, double size)
        => DrawIcon(dc, v.Block.Effect, x, y, size);

    private static void DrawIcon(DrawingContext dc, SweepEffect effect, double x, double y, double size)
    {
        // With size 18 the scale is 0.75, so a stroke point at (24, 12) lands at (x + 18, y + 9).
        var scale = size / 24;
        // Each stroke is a polyline; consecutive points are joined by separate segments.
        foreach (var stroke in SweepIcons.Lines(effect))
        {
            for (var i = 1; i < stroke.Length; i++)
            {
                dc.DrawLine(IconPen,
                    new Point(x + stroke[i - 1].Item1 * scale, y + stroke[i - 1].Item2 * scale),
                    new Point(x + stroke[i].Item1 * scale, y + stroke[i].Item2 * scale));
            }
        }
    }

    // ---- Blocks row (one lane) ----
    public static void DrawLaneBlocks(DrawingContext dc, AdvancedSweepsView view, string label,
        double y, double rowHeight, double headerWidth, double pxPerCol, double scrollColumn,
        int firstCol, int lastCol, double pixelsPerDip)
    {
        // Example: headerWidth 200, scrollColumn 10, pxPerCol 8 puts column 12 at x = 216.
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        // Only lane rows carry blocks; the lane number selects which blocks to draw.
        if (!AdvancedSweepsView.IsLaneRow(label, out int lane)) return;
        // One pixel less than the row height leaves a gap line between stacked rows.
        double height = rowHeight - 1;
        foreach (var b in view.BlocksInLane(lane))
        {
            // EndCol is inclusive, so a block is skipped only when it lies wholly outside the
            // visible columns.
            if (b.EndCol < firstCol || b.StartCol > lastCol) continue;
            // Clamping to headerWidth keeps a block scrolled partly off the left from painting
            // over the row header.
            double xStart = Math.Max(headerWidth, X(b.StartCol));
            // The right edge is the start of the column after EndCol, because EndCol itself is
            // covered.
            double xEnd = X(b.EndCol + 1);
            if (xEnd <= headerWidth) continue;
            dc.DrawRectangle(BrushOf(b.Conflict ? 0xFFD32F2F : 0xFF3C8DD8), null,
                new Rect(xStart, y, Math.Max(1, xEnd - xStart), height));
            // The label needs the block's real left edge on screen and more than 40 px of width.
            double visibleWidth = xEnd - X(b.StartCol);
            // A block scrolled 3 px under the header has xStart more than 1 px right of
            // X(StartCol), so its label is dropped rather than drawn clipped.
            if (visibleWidth <= 40 || xStart > X(b.StartCol) + 1) continue;
            // Text starts 5 px inside the block; the width limit of visibleWidth − 8 keeps a
            // margin on the right.
            Text(dc, b.EffectName, 11, Brushes.White, X(b.StartCol) + 5, y, height, pixelsPerDip, visibleWidth - 8);
        }
    }

    // ---- Pending block (icon on the header row, effect name on a lane row) ----
    public static void DrawPending(DrawingContext dc, SweepEffect effect, int startCol, int endCol,
        bool header, double y, double rowHeight, double headerWidth, double pxPerCol, double scrollColumn,
        double pixelsPerDip)
    {
        // Uses the same column mapping and clipping as the block rows; the header flag selects the
        // header colour and an icon instead of the effect name.
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        double height = rowHeight - 1;
        double xStart = Math.Max(headerWidth, X(startCol));
        double xEnd = X(endCol + 1);
        if (xEnd <= headerWidth) return;
        dc.DrawRectangle(BrushOf(header ? 0xFF005493 : 0xFF3C8DD8), null,
            new Rect(xStart, y, Math.Max(1, xEnd - xStart), height));
        // Column width is floored at 1 px so the icon arithmetic never works with zero or negative
        // widths.
        double columnWidth = Math.Max(1, pxPerCol);
        if (header)
        {
            // The icon fits in one column less 2 px and the row less 4 px: pxPerCol 20 and
            // rowHeight 25 give min(18, 20) = 18, centred with a 1 px inset.
            double iconSize = Math.Min(columnWidth - 2, height - 4);
            // Icons appear only when columns are wider than 10 px and the first column is not
            // clipped by the header.
            if (columnWidth > 10 && xStart <= X(startCol) + 1)
                DrawIcon(dc, effect, X(startCol) + (columnWidth - iconSize) / 2, y + 2, iconSize);
        }
        else
        {
            double visibleWidth = xEnd - X(startCol);
            if (visibleWidth <= 40 || xStart > X(startCol) + 1) return;
            Text(dc, SweepNames.EffectName(effect), 11, Brushes.White, X(startCol) + 5, y, height, pixelsPerDip,
                visibleWidth - 8);
        }
    }

    // ---- Legend rows ----
    private static double LegendText(DrawingContext dc, string text, double x, double y, double rowHeight,
        double pixelsPerDip, System.Windows.Media.Brush brush, double size = 10.5)
    {
        // Returns the advance width including trailing spaces so callers can lay items out left to
        // right.
        var ft = new FormattedText(text, CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight, Regular, size, brush, pixelsPerDip);
        dc.DrawText(ft, new Point(x, y + (rowHeight - ft.Height) / 2));
        return ft.WidthIncludingTrailingWhitespace;
    }

    public static void DrawLegend(DrawingContext dc, string label, double y, double rowHeight,
        double headerWidth, double pxPerCol, double scrollColumn, int lastCol, double pixelsPerDip)
    {
        // Only the row whose label is exactly "ASW Legend" draws anything.
        if (label != "ASW Legend") return;
        // The background runs from the header to the right edge of lastCol and spans this row and
        // the next (rowHeight × 2 − 1), so the legend occupies two rows.
        double xEnd = headerWidth + (lastCol + 1 - scrollColumn) * pxPerCol;
        dc.DrawRectangle(BrushOf(0xFF18242E), null,
            new Rect(headerWidth, y, Math.Max(1, xEnd - headerWidth), rowHeight * 2 - 1));
        System.Windows.Media.Brush textBrush = BrushOf(0xFFE6EDF3);
        double x = headerWidth + 10;
        // Each item advances x by its text width plus a 12 px gap.
        x += LegendText(dc, "Speed (time for a full sweep):", x, y, rowHeight, pixelsPerDip, textBrush) + 12;
        // The six labels pair by index with the six SpeedPens, so order here must match the speed
        // sample order.
        string[] labels = { "Still", "Slow, over 3 s", "Medium, 2-3 s", "Fast, 1.3-2 s", "Faster, under 1.3 s", "Approach / return home" };
        for (int i = 0; i < labels.Length; i++)
        {
            // A 16 px swatch line in that speed's pen sits at mid-row, with its text starting 21
            // px later.
            dc.DrawLine(SpeedPens[i], new Point(x, y + rowHeight / 2), new Point(x + 16, y + rowHeight / 2));
            x += 21 + LegendText(dc, labels[i], x + 21, y, rowHeight, pixelsPerDip, textBrush) + 14;
        }
        // The second legend line is drawn in the following row.
        double y2 = y + rowHeight;
        x = headerWidth + 10;
        dc.DrawRectangle(BrushOf(0xFF7FDBFF), null, new Rect(x, y2 + rowHeight / 2 - 4, 16, 8));
        x += 21 + LegendText(dc, "Valve open (water on)", x + 21, y2, rowHeight, pixelsPerDip, textBrush) + 18;
        dc.DrawLine(HomeLinePen, new Point(x, y2 + rowHeight / 2), new Point(x + 16, y2 + rowHeight / 2));
        x += 21 + LegendText(dc, "Straight up (position 7)", x + 21, y2, rowHeight, pixelsPerDip, textBrush) + 18;
        // The last text needs no advance, so its returned width is ignored.
        LegendText(dc, "Each Movement row is drawn to the farthest that valve goes; hover for the exact position and speed.",
            x, y2, rowHeight, pixelsPerDip, BrushOf(0xFF9FB0BF), 10);
    }

    // ---- Valve rows: per-valve speed trace ----
    private static readonly uint[] SpeedColors = new double[] { 0, 0.1, 0.2, 0.3, 0.5, 0.9 }
        .Select(AdvancedSweepsView.SpeedArgb).ToArray();
    /// <summary>
    /// Static initializers run in textual order, so SpeedColors is already filled when this line
    /// runs.
    /// </summary>
    private static readonly Pen[] SpeedPens = SpeedColors
        .Select(argb => Freeze(new Pen(new SolidColorBrush(ColorOf(argb)), 2)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
        })).ToArray();
    // Faint white dashed line marking the straight-up (home) position.
    private static readonly Pen HomeLinePen = Freeze(new Pen(new SolidColorBrush(ColorOf(0x55FFFFFF)), 1)
    {
        DashStyle = new DashStyle(new double[] { 2, 3 }, 0),
    });
    /// <summary>
    /// Regular weight for the legend text, in contrast to the bold block labels.
    /// </summary>
    private static readonly Typeface Regular = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);

    public static void DrawValveTrace(DrawingContext dc, AdvancedSweepsView view, string label,
        double y, double rowHeight, double headerWidth, double pxPerCol, double scrollColumn,
        int firstCol, int lastCol)
    {
        // The label yields the lane and valve whose trace is drawn.
        if (!AdvancedSweepsView.IsValveRow(label, out int lane, out int valve)) return;
        // Continuation and water rows draw no trace of their own.
        if (AdvancedSweepsView.IsValveContinuationRow(label) || AdvancedSweepsView.IsValveWaterRow(label)) return;
        // The row is split into a speed band at the top and a water band at waterBandTop.
        var (speedBandHeight, waterBandTop, waterBandHeight) = AdvancedSweepsView.ValveBands(rowHeight);
        // The trace is inset 3 px from the top and bottom of the speed band; bandMid is the home
        // level.
        double pad = 3;
        double bandTop = y + pad, bandBottom = y + speedBandHeight - pad, bandMid = (bandTop + bandBottom) / 2;
        double halfBand = (bandBottom - bandTop) / 2;
        // The valve's scale in degrees sets how far from home reaches the band edge.
        double scale = view.TraceScaleDegrees(lane, valve);
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        // Height 0.5 is home; the offset is (height − 0.5) × 180 degrees divided by scale. With
        // scale 90 and halfBand 10, height 0.75 sits 5 px above mid and height 1 reaches the band
        // top. Larger values are clamped to the band.
        double Y(double height) => Math.Clamp(bandMid - (height - 0.5) * 180 / scale * halfBand, bandTop, bandBottom);
        // The home line spans the visible columns and is at least 1 px long even when lastCol maps
        // left of the header.
        dc.DrawLine(HomeLinePen, new Point(headerWidth, Y(0.5)),
            new Point(Math.Max(headerWidth + 1, X(lastCol + 1)), Y(0.5)));
        var trace = view.GetTrace(lane, valve);
        // With no trace, only the home line shows.
        if (trace.IsEmpty) return;
        // Fill the water band under every water-on run.
        foreach (var (start, end) in trace.WaterRuns)
        {
            // Run ends are used as right-edge coordinates, not inclusive columns, so X(end) rather
            // than X(end + 1) closes the fill.
            if (end < firstCol || start > lastCol + 1) continue;
            double xStart = Math.Max(headerWidth, X(start)), xEnd = X(end);
            // Runs fully hidden under the header, or of zero width, are skipped.
            if (xEnd <= xStart) continue;
            // The fill is inset 2 px inside the water band, with width and height floored at 1 px.
            dc.DrawRectangle(BrushOf(0xFF7FDBFF), null,
                new Rect(xStart, y + waterBandTop + 2, Math.Max(1, xEnd - xStart), Math.Max(1, waterBandHeight - 4)));
        }
        // Each line is a polyline of trace points; each segment is drawn separately so it can take
        // its own speed colour.
        foreach (var points in trace.Lines)
        {
            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                // A segment is skipped only when both ends lie on the same side outside the
                // visible columns.
                if (b.Col < firstCol || a.Col > lastCol + 1) continue;
                double xa = X(a.Col), xb = X(b.Col);
                if (xb <= headerWidth) continue;
                // The segment is coloured by the speed at its end point, and its left end is
                // clamped to the header edge.
                dc.DrawLine(SpeedPens[AdvancedSweepsView.SpeedStep(b.Speed)],
                    new Point(Math.Max(headerWidth, xa), Y(a.Height)), new Point(xb, Y(b.Height)));
            }
        }
    }

    // ---- Header / lane / valve rows ----
    public static void DrawRow(DrawingContext dc, AdvancedSweepsView view, string label, bool groupCollapsed,
        double y, double rowHeight, double headerWidth, double pxPerCol,
        double scrollColumn, int firstCol, int lastCol, double pixelsPerDip)
    {
        // Visible treats both ends as inclusive columns.
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        bool Visible(int startCol, int endCol) => endCol >= firstCol && startCol <= lastCol;
        double height = rowHeight - 1;
        double headerX = headerWidth;

        // Lane and valve numbers are not needed here, only whether this is a valve row.
        bool isValveRow = AdvancedSweepsView.IsValveRow(label, out _, out _);
        bool isValveContinuation = isValveRow && AdvancedSweepsView.IsValveContinuationRow(label);
        // Column 0 gets its own shade on every non-valve row.
        if (firstCol == 0 && !isValveRow)
        {
            // Drawn only when the view starts at column 0, giving that column a distinct shade.
            dc.DrawRectangle(BrushOf(0xFF5A5A5A), null,
                new Rect(X(0), y, Math.Max(1, pxPerCol), height));
        }

        bool isHeaderRow = AdvancedSweepsView.IsHeaderRow(label);
        bool isLaneRow = AdvancedSweepsView.IsLaneRow(label, out _);

        // Valve rows: background for the speed band and the water band.
        if (isValveRow && !isValveContinuation && !AdvancedSweepsView.IsValveWaterRow(label))
        {
            // Valve rows skip the whole-row column 0 shade above; instead each band gets its own
            // background and column 0 shade, leaving the gap between bands unpainted.
            var (speedBandHeight, waterBandTop, waterBandHeight) = AdvancedSweepsView.ValveBands(rowHeight);

            foreach (var (bandTop, bandHeight) in new[] { (y, speedBandHeight), (y + waterBandTop, waterBandHeight) })
            {
                dc.DrawRectangle(BrushOf(0xFF18242E), null,
                    new Rect(headerX, bandTop, Math.Max(1, X(lastCol + 1) - headerX), bandHeight));
                if (firstCol == 0)
                {
                    dc.DrawRectangle(BrushOf(0xFF5A5A5A), null,
                        new Rect(X(0), bandTop, Math.Max(1, pxPerCol), bandHeight));
                }
            }
        }

        if (isHeaderRow)
        {
            // The header row shows every block from all lanes, not one lane's blocks.
            foreach (var b in view.Blocks)
            {
                if (!Visible(b.StartCol, b.EndCol)) continue;
                double xStart = Math.Max(headerWidth, X(b.StartCol));
                double xEnd = X(b.EndCol + 1);
                if (xEnd <= headerWidth) continue;
                dc.DrawRectangle(BrushOf(b.Conflict ? 0xFFD32F2F : 0xFF005493), null,
                    new Rect(xStart, y, Math.Max(1, xEnd - xStart), height));
                // Separator at the block's left edge, unless it is scrolled under the header.
                if (xStart > headerWidth + 0.5)
                    dc.DrawLine(SeparatorPen, new Point(xStart, y), new Point(xStart, y + height));
                double columnWidth = Math.Max(1, pxPerCol);
                double iconSize = Math.Min(columnWidth - 2, height - 4);
                // The icon uses the same size and visibility rule as DrawPending's header case.
                if (columnWidth > 10 && xStart <= X(b.StartCol) + 1)
                    DrawIcon(dc, b, X(b.StartCol) + (columnWidth - iconSize) / 2, y + 2, iconSize);
            }
        }
        else if (isLaneRow)
        {
            // Ranges a sweep cannot enter.
            foreach (var (start, end) in view.BlockedRanges)
            {
                // Blocked ranges have inclusive ends, like blocks.
                if (!Visible(start, end)) continue;
                double xStart = Math.Max(headerWidth, X(start));
                double xEnd = X(end + 1);
                if (xEnd <= headerWidth) continue;
                dc.DrawRectangle(BrushOf(0xFF4A4A4A), null,
                    new Rect(xStart, y, Math.Max(1, xEnd - xStart), height));
            }
        }

        // Reset-home markers on every row.
        foreach (int col in view.ResetCols)
        {
            // Markers outside the visible columns are skipped.
            if (col < firstCol || col > lastCol) continue;
            // Centres the line in its column and snaps it to a pixel centre: X = 216 with pxPerCol
            // 8 gives floor(220) + 0.5 = 220.5.
            double xLine = Math.Floor(X(col) + pxPerCol / 2) + 0.5;
            // Markers use the full row height rather than height − 1, so they join across stacked
            // rows.
            dc.DrawLine(ResetPen, new Point(xLine, y), new Point(xLine, y + rowHeight));
        }
    }
}
