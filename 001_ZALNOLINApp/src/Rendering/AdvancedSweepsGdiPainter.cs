/*
 * Paints the sweep planner's rows with GDI+ into a preview whose caller supplies the header width,
 * pixels per column, scroll column and visible column range. Every method maps column c to
 * headerWidth + (c − scrollColumn) × pxPerCol, and the drawing paths that can run under the header
 * clamp their left edge to it. DrawRow paints backings, header or blocked cells and reset markers.
 * DrawLaneBlocks, DrawLegend and DrawValveTrace each check the row label first and draw nothing on
 * rows that are not theirs. Pens, fonts and brushes are static and shared across calls, and
 * brushes are cached per ARGB value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// GDI+ drawing of the advanced-sweeps planner rows: lane bars, the legend, valve position
/// traces, row backings and reset markers. Every dimension the caller passes is in the
/// preview's own pixels, so the drawn blocks stay registered to the preview's grid through
/// resize and pan.
/// </summary>
internal static class AdvancedSweepsGdiPainter
{
    /// <summary>
    /// Sizes are in pixel units, so text keeps the same size in preview pixels whatever the display
    /// settings.
    /// </summary>
    private static readonly System.Drawing.Font NameFont =
        new("Segoe UI", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
    private static readonly System.Drawing.Pen ResetPen =
        new(System.Drawing.Color.FromArgb(0xD3, 0x2F, 0x2F), 1.5f)
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
    private static readonly System.Drawing.Pen IconPen =
        new(System.Drawing.Color.White, 1.6f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
    private static readonly System.Drawing.Pen SeparatorPen =
        new(System.Drawing.Color.FromArgb(0x90, 0xFF, 0xFF, 0xFF), 1f);
    private static readonly System.Drawing.SolidBrush ColumnZeroBrush =
        new(System.Drawing.Color.FromArgb(0x5A, 0x5A, 0x5A));
    /// <summary>
    /// Shared brushes keyed by ARGB value; reach them only through BrushOf, which holds the lock.
    /// </summary>
    private static readonly Dictionary<uint, System.Drawing.SolidBrush> BrushCache = new();
    /// <summary>
    /// Six pens, one per speed step, with colours taken from the listed sample speeds. Traces index
    /// this array by SpeedStep, which must stay within 0..5. The legend indexes it by label
    /// position.
    /// </summary>
    private static readonly System.Drawing.Pen[] SpeedPens =
        new double[] { 0.0, 0.1, 0.2, 0.3, 0.5, 0.9 }.Select(speed =>
            new System.Drawing.Pen(System.Drawing.Color.FromArgb(unchecked((int)AdvancedSweepsView.SpeedArgb(speed))), 2f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
            }).ToArray();
    private static readonly System.Drawing.Pen HomeLinePen =
        new(System.Drawing.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF), 1f)
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
    private static readonly System.Drawing.Font LegendFont =
        new("Segoe UI", 8f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
    private static readonly System.Drawing.Font LegendNoteFont =
        new("Segoe UI", 7.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);

    private static System.Drawing.SolidBrush BrushOf(uint argb)
    {
        // The lock keeps lookups and inserts on the shared dictionary from overlapping.
        lock (BrushCache)
        {
            if (!BrushCache.TryGetValue(argb, out var brush))
                BrushCache[argb] = brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(unchecked((int)argb)));
            return brush;
        }
    }

    /// <summary>Vertically centred, trimmed with an ellipsis to <paramref name="maxWidth"/>;
    /// nothing at all when the bar is too narrow.</summary>
    private static void Text(System.Drawing.Graphics g, string text, System.Drawing.Font font,
        System.Drawing.Brush brush, double x, double y, double h, double maxWidth)
    {
        if (maxWidth < 8) return;        // "hidden when the bar is too narrow"
        var size = g.MeasureString(text, font);
        // The text's top is centred on the band: in a 20 px bar, 13 px tall text starts 3.5 px
        // down.
        var rect = new System.Drawing.RectangleF((float)x, (float)(y + (h - size.Height) / 2),
            (float)maxWidth, size.Height);
        using var format = new System.Drawing.StringFormat
        {
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap,
        };
        g.DrawString(text, font, brush, rect, format);
    }

    private static void DrawIcon(System.Drawing.Graphics g, SweepBlockVisual v, double x, double y, double size)
    {
        // Icon points lie on a 24-unit grid; a size of 12 halves every coordinate.
        double scale = size / 24.0;
        foreach ((double X, double Y)[] line in SweepIcons.Lines(v.Block.Effect))
        {
            var pts = line
                .Select(p => new System.Drawing.PointF((float)(x + p.X * scale), (float)(y + p.Y * scale)))
                .ToArray();
            // DrawLines needs two or more points, so a single-point line is skipped.
            if (pts.Length > 1) g.DrawLines(IconPen, pts);
        }
    }

    /// <summary>Lane bars carrying the block's effect name, clipped at the row header.
    /// Conflicting bars draw red.</summary>
    public static void DrawLaneBlocks(System.Drawing.Graphics g, AdvancedSweepsView view, string label, double y,
        double rowHeight, double headerWidth, double pxPerCol, double scrollColumn, int firstCol, int lastCol)
    {
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        if (!AdvancedSweepsView.IsLaneRow(label, out int lane)) return;
        double h = rowHeight - 1;
        foreach (SweepBlockVisual v in view.BlocksInLane(lane))
        {
            // Blocks that end before the first visible column or start after the last one are
            // skipped.
            if (v.EndCol < firstCol || v.StartCol > lastCol) continue;
            // Example: headerWidth 100, scrollColumn 10 and 6 px per column. A block over columns
            // 8..12 has X(8) = 88, clamped to 100, and X(13) = 118, so the bar is 18 px wide.
            double x0 = Math.Max(headerWidth, X(v.StartCol));
            double x1 = X(v.EndCol + 1);                   // EndExclusive
            if (x1 <= headerWidth) continue;               // hidden under the stuck name column
            g.FillRectangle(BrushOf(v.Conflict ? 0xFFD3_2F2F : 0xFF3C_8DD8),
                (float)x0, (float)y, (float)Math.Max(1, x1 - x0), (float)h);
            double w = x1 - X(v.StartCol);                 // same rect as Border.Width, left edge clipped
            // w is the unclipped width. The name draws only when the block is wider than 40 px and
            // its start is not clipped; in the example, 100 > 89, so no name is drawn.
            if (w > 40 && x0 <= X(v.StartCol) + 1)         // Width>40 AND Margin.Left==0
                Text(g, v.EffectName, NameFont, System.Drawing.Brushes.White, X(v.StartCol) + 4, y, h, w - 8);
        }
    }

    /// <summary>Draws typographic text vertically centred on its band and returns its width.</summary>
    private static double LegendText(System.Drawing.Graphics g, string text, double x, double y, double rowHeight,
        System.Drawing.Brush brush, System.Drawing.Font font)
    {
        // The typographic format drops GDI+'s default padding, so the returned widths can be added
        // up to place the next item.
        var size = g.MeasureString(text, font, 4000, System.Drawing.StringFormat.GenericTypographic);
        g.DrawString(text, font, brush, (float)x, (float)(y + (rowHeight - size.Height) / 2),
            System.Drawing.StringFormat.GenericTypographic);
        return size.Width;
    }

    /// <summary>Two-line legend on a dark band across the visible columns: the speed colours,
    /// then the water colour, the straight-up line and a note, left to right.</summary>
    public static void DrawLegend(System.Drawing.Graphics g, string label, double y, double rowHeight,
        double headerWidth, double pxPerCol, double scrollColumn, int lastCol)
    {
        // Only the "ASW Legend" row draws; its band is two rows tall, so it also covers the row
        // below.
        if (label != "ASW Legend") return;
        // The width reduces to (lastCol + 1 − scrollColumn) × pxPerCol, and is at least 1 px.
        g.FillRectangle(BrushOf(0xFF18_242E),
            (float)headerWidth,
            (float)y,
            (float)Math.Max(1, headerWidth + (lastCol + 1 - scrollColumn) * pxPerCol - headerWidth),
            (float)(rowHeight * 2 - 1));
        var textBrush = BrushOf(0xFFE6_EDF3);
        double x = headerWidth + 10;
        x += LegendText(g, "Speed (time for a full sweep):", x, y, rowHeight, textBrush, LegendFont) + 12;
        // Six labels, matched by index to the six SpeedPens.
        string[] speedLabels = { "Still", "Slow, over 3 s", "Medium, 2-3 s", "Fast, 1.3-2 s", "Faster, under 1.3 s", "Approach / return home" };
        for (int i = 0; i < speedLabels.Length; i++)
        {
            g.DrawLine(SpeedPens[i], (float)x, (float)(y + rowHeight / 2), (float)(x + 16), (float)(y + rowHeight / 2));
            // Each entry is a 16 px swatch, a 5 px gap, the label and then a 14 px gap before the
            // next entry.
            x += 21 + LegendText(g, speedLabels[i], x + 21, y, rowHeight, textBrush, LegendFont) + 14;
        }

        double y2 = y + rowHeight;
        x = headerWidth + 10;
        g.FillRectangle(BrushOf(0xFF7F_DBFF), (float)x, (float)(y2 + rowHeight / 2 - 4), 16, 8);
        x += 21 + LegendText(g, "Valve open (water on)", x + 21, y2, rowHeight, textBrush, LegendFont) + 18;
        g.DrawLine(HomeLinePen, (float)x, (float)(y2 + rowHeight / 2), (float)(x + 16), (float)(y2 + rowHeight / 2));
        x += 21 + LegendText(g, "Straight up (position 7)", x + 21, y2, rowHeight, textBrush, LegendFont) + 18;
        LegendText(g, "Each Movement row is drawn to the farthest that valve goes; hover for the exact position and speed.",
            x, y2, rowHeight, BrushOf(0xFF9F_B0BF), LegendNoteFont);
    }

    /// <summary>Position trace of one valve, coloured by speed, with its water runs and the
    /// straight-up reference line.</summary>
    public static void DrawValveTrace(System.Drawing.Graphics g, AdvancedSweepsView view, string label, double y,
        double rowHeight, double headerWidth, double pxPerCol, double scrollColumn, int firstCol, int lastCol)
    {
        // Only main valve rows draw a trace; continuation and water rows return here.
        if (!AdvancedSweepsView.IsValveRow(label, out int valve, out int side)
            || AdvancedSweepsView.IsValveContinuationRow(label)
            || AdvancedSweepsView.IsValveWaterRow(label)) return;
        (double traceTop3, double waterTop3, double waterHeight3) = AdvancedSweepsView.ValveBands(rowHeight);
        // The trace band is inset 3 px from the row top and from the start of the water area.
        double top = y + 3, bottom = y + traceTop3 - 3;
        double mid = (top + bottom) / 2, half = (bottom - top) / 2;
        double scale = view.TraceScaleDegrees(valve, side);
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        // Height 0.5 sits on the centre line. Example: scale 90 and height 0.75 give 0.25 × 180 /
        // 90 = 0.5, so the point is halfway from the centre to the top. Anything beyond the band
        // is clamped to its edge.
        double Y(double height) => Math.Clamp(mid - (height - 0.5) * 180.0 / scale * half, top, bottom);

        // The straight-up line is drawn before the empty check, so it shows even for a valve that
        // never moves.
        g.DrawLine(HomeLinePen, (float)headerWidth, (float)Y(0.5),
            (float)Math.Max(headerWidth + 1, X(lastCol + 1)), (float)Y(0.5));   // straight up = position 7

        SweepValveTrace trace = view.GetTrace(valve, side);
        if (trace.IsEmpty) return;
        // Water runs as bands in the lower strip.
        foreach ((double from, double to) range in trace.WaterRuns)
        {
            // Runs are continuous column ranges, so one that starts exactly at lastCol + 1 is
            // still allowed through.
            if (range.to < firstCol || range.from > lastCol + 1) continue;
            double x0 = Math.Max(headerWidth, X(range.from)), x1 = X(range.to);
            if (x1 > x0)
                g.FillRectangle(BrushOf(0xFF7F_DBFF), (float)x0, (float)(y + waterTop3 + 2),
                    (float)Math.Max(1, x1 - x0), (float)Math.Max(1, waterHeight3 - 4));
        }
        foreach (IReadOnlyList<SweepTracePoint> line in trace.Lines)
        {
            for (int i = 1; i < line.Count; i++)
            {
                SweepTracePoint a = line[i - 1], b = line[i];
                // A segment is skipped only when it lies wholly outside the visible range; its
                // colour comes from the later point's speed.
                if (b.Col < firstCol || a.Col > lastCol + 1) continue;
                double x0 = X(a.Col), x1 = X(b.Col);
                if (x1 <= headerWidth) continue;   // whole segment hidden behind the stuck name column
                g.DrawLine(SpeedPens[AdvancedSweepsView.SpeedStep(b.Speed)],
                    (float)Math.Max(headerWidth, x0), (float)Y(a.Height), (float)x1, (float)Y(b.Height));
            }
        }
    }

    /// <summary>Draws one planner row at the preview's current scroll and zoom, walking only the
    /// visible column range so nothing paints under the stuck name column.</summary>
    public static void DrawRow(System.Drawing.Graphics g, AdvancedSweepsView view, string label,
        bool groupCollapsed, double y, double rowHeight, double headerWidth, double pxPerCol,
        double scrollColumn, int firstCol, int lastCol)
    {
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        bool Visible(int id, int end) => end >= firstCol && id <= lastCol;
        double h = rowHeight - 1;

        void Fill(System.Drawing.Brush brush, double x0, double yy, double w, double hh) =>
            g.FillRectangle(brush, (float)x0, (float)yy, (float)w, (float)hh);

        // True for every valve row, including continuation and water rows.
        var isValveRow = AdvancedSweepsView.IsValveRow(label, out _, out _);
        var isContinuationRow = isValveRow && AdvancedSweepsView.IsValveContinuationRow(label);

        // Column 0 is greyed on every row except valve rows.
        if (firstCol == 0 && !isValveRow)
            Fill(ColumnZeroBrush, X(0), y, Math.Max(1, pxPerCol), h);

        // Valve rows (not continuation or water rows): a dark backing under the trace band and
        // under the water strip, with column 0 greyed in each.
        if (isValveRow && !isContinuationRow && !AdvancedSweepsView.IsValveWaterRow(label))
        {
            // Two backings: the trace band from the row top, then the water strip starting at
            // waterTop.
            var (traceTop, waterTop, waterHeight) = AdvancedSweepsView.ValveBands(rowHeight);
            var end = Math.Max(1, X(lastCol + 1) - headerWidth);
            foreach (var (top, height) in new[] { (y, traceTop), (y + waterTop, waterHeight) })
            {
                Fill(BrushOf(0xFF18_242E), headerWidth, top, end, height);
                if (firstCol == 0) Fill(ColumnZeroBrush, X(0), top, Math.Max(1, pxPerCol), height);
            }
        }

        var isHeader = AdvancedSweepsView.IsHeaderRow(label);
        var isBlocked = AdvancedSweepsView.IsLaneRow(label, out _);

        // Header rows take precedence; a lane row gets blocked ranges only when it is not also a
        // header.
        if (isHeader)
            foreach (var v in view.Blocks)
            {
                if (!Visible(v.StartCol, v.EndCol)) continue;
                double x0 = Math.Max(headerWidth, X(v.StartCol));
                double x1 = X(v.EndCol + 1);   // EndExclusive
                if (x1 <= headerWidth) continue;
                // Header bars draw red for a conflict and dark blue otherwise.
                Fill(BrushOf(v.Conflict ? 0xFFD3_2F2F : 0xFF00_5493), x0, y, Math.Max(1, x1 - x0), h);
                // A separator line is drawn only where a block's start shows to the right of the
                // header.
                if (x0 > headerWidth + 0.5)
                    g.DrawLine(SeparatorPen, (float)x0, (float)y, (float)x0, (float)(y + h));   // theme separator
                var side = Math.Max(1, pxPerCol);
                // The icon is one column wide minus 2 px, capped at the bar height minus 4. With
                // 16 px columns and h 19, it is 14 px, set 1 px in.
                var icon = Math.Min(side - 2, h - 4);
                // Icons appear only when columns are over 10 px wide and the block's start is not
                // clipped.
                if (side > 10 && x0 <= X(v.StartCol) + 1)
                    DrawIcon(g, v, X(v.StartCol) + (side - icon) / 2, y + 2, icon);
            }
        else if (isBlocked)
        {
            // Blocked ranges of a lane row.
            foreach ((int from, int to) in view.BlockedRanges)
            {
                if (!Visible(from, to)) continue;
                var x0 = Math.Max(headerWidth, X(from));
                var x1 = X(to + 1);   // EndExclusive
                if (x1 > headerWidth)
                    Fill(BrushOf(0xFF4A_4A4A), x0, y, Math.Max(1, x1 - x0), h);
            }
        }

        // Reset markers, drawn over whatever the row already painted.
        foreach (int col in view.ResetCols)
        {
            // Markers are limited to the visible columns, unlike ranges, which only need to
            // overlap them.
            if (col < firstCol || col > lastCol) continue;
            // Centred in the column and snapped to a half pixel: X(col) 103.2 with 6 px columns
            // gives floor(106.2) + 0.5 = 106.5.
            var tx = (float)(Math.Floor(X(col) + pxPerCol / 2) + 0.5);
            g.DrawLine(ResetPen, tx, (float)y, tx, (float)(y + rowHeight));
        }
    }
}
