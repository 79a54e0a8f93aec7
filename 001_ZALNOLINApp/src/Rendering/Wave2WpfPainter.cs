/*
 * Paints wave blocks in WPF: the wave row draws every block ordered by layer, and each layer row
 * draws only its own blocks. Each block gets a solid body from its start column through its
 * inclusive end column, then a hatched tail for TailCells more columns. Anything left of
 * headerWidth is clipped off, and colour follows conflict and protection state. Brushes, hatch
 * tiles and bitmaps are built on first use, frozen, and kept in static dictionaries keyed by
 * colour or name. Icons come either from a bundled PNG or from stroke polylines scaled from 24 ×
 * 12 art.
 */
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Rendering;

/// <summary>WPF drawing of the wave row and the wave layer rows.</summary>
internal static class Wave2WpfPainter
{
    // Frozen solid brushes, keyed by their ARGB value.
    private static readonly Dictionary<uint, System.Windows.Media.SolidColorBrush> BrushCache = new();

    // One hatched tile per color: a translucent fill under a rising white line.
    private static readonly Dictionary<uint, System.Windows.Media.DrawingBrush> HatchCache = new();

    /// <summary>
    /// Builds a 7 × 7 pixel tile: a fill of the colour at alpha 0x70 with a white diagonal from the
    /// bottom-left to the top-right. Absolute viewport units keep the tile at 7 px rather than
    /// stretching it over the rectangle.
    /// </summary>
    internal static System.Windows.Media.DrawingBrush HatchOf(uint argb)
    {
        if (HatchCache.TryGetValue(argb, out var cached)) return cached;
        // Only the red, green and blue bytes are used; the incoming alpha byte is replaced by the
        // tile's own translucency.
        var c = System.Windows.Media.Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        var fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x70, c.R, c.G, c.B));
        var line = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE0, 255, 255, 255)), 1.2);

        var group = new System.Windows.Media.DrawingGroup();
        group.Children.Add(new System.Windows.Media.GeometryDrawing(fill, null,
            new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 7, 7))));
        group.Children.Add(new System.Windows.Media.GeometryDrawing(null, line,
            new System.Windows.Media.LineGeometry(new System.Windows.Point(0, 7), new System.Windows.Point(7, 0))));

        var brush = new System.Windows.Media.DrawingBrush(group)
        {
            TileMode = System.Windows.Media.TileMode.Tile,
            Viewport = new System.Windows.Rect(0, 0, 7, 7),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewbox = new System.Windows.Rect(0, 0, 7, 7),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
        };
        // Freezing lets the cached brush be shared across renders without change tracking.
        brush.Freeze();
        return HatchCache[argb] = brush;
    }

    /// <summary>
    /// Unlike HatchOf, this brush keeps all four bytes, including the alpha byte.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush BrushOf(uint argb)
    {
        if (BrushCache.TryGetValue(argb, out var cached)) return cached;
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16),
                                                (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return BrushCache[argb] = brush;
    }

    // ---- drawing -------------------------------------------------

    /// <summary>The blocks of the wave row: the body, the hatched tail and the
    /// effect icon at the block's start.</summary>
    public static void DrawWaveRow(System.Windows.Media.DrawingContext dc, Wave2View view, double y,
        double rowHeight, double headerWidth, double pxPerCol, double scrollColumn,
        int firstCol, int lastCol)
    {
        // Uses the same mapping as TimelineViewport.ColumnToX, rebuilt from the passed values.
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        const int pad = 1;  // the row's bottom pixel stays bare

        // Lower layers are painted first, so overlapping blocks from higher layers sit on top.
        foreach (var block in view.Blocks.OrderBy(b => b.Layer))
        {
            // The visible-range test counts the tail, so a block whose body is off-screen but
            // whose tail shows is still drawn.
            if (block.EndCol + block.TailCells < firstCol || block.StartCol > lastCol) continue;
            // A block that ends, tail included, under the header is not drawn.
            if (X(block.EndCol + 1 + block.TailCells) <= headerWidth) continue;
            // The left edge is clamped to the header, so a block that starts under the header
            // begins at the header line.
            var x = Math.Max(headerWidth, X(block.StartCol));
            // EndCol is inclusive, so the right edge is one column further: StartCol 10 and EndCol
            // 14 at 20 px per column span 100 px.
            var far = X(block.EndCol + 1);
            // Conflicting blocks are drawn red; all others are drawn in one blue.
            var hatchArgb = block.Conflict ? 0xFFD32F2Fu : 0xFF005493u;

            // The body is drawn only if its right edge clears the header, and it is at least 1 px
            // wide.
            if (far > headerWidth)
                dc.DrawRectangle(BrushOf(hatchArgb), null,
                    new System.Windows.Rect(x, y, Math.Max(1, far - x), rowHeight - pad));

            // The tail on top, hatched, clipped at the header.
            if (block.TailCells > 0)
            {
                // The tail starts at the body's right edge or at the header, whichever is further
                // right, so a tail whose body is hidden is still clipped correctly.
                var tx = Math.Max(headerWidth, far);
                var tf = X(block.EndCol + 1 + block.TailCells);
                if (tf > tx)
                    dc.DrawRectangle(HatchOf(hatchArgb), null,
                        new System.Windows.Rect(tx, y, tf - tx, rowHeight - pad));
            }

            // The effect icon, only while the block's start is not under the header.
            if (far > headerWidth && x <= X(block.StartCol) + 1)
                DrawIcon(dc, block.Block.Effect, X(block.StartCol), y, Math.Min(far - X(block.StartCol), 30), rowHeight - pad);
        }
    }

    /// <summary>The picture an effect is drawn with, or null when it is drawn
    /// from strokes.</summary>
    internal static string? PictureName(Wave2Effect effect) => effect switch
    {
        Wave2Effect.Firework => @"firework",
        Wave2Effect.Skip => @"skip",
        _ => null,
    };

    /// <summary>
    /// Decoded pictures keyed by name, loaded once each.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> Pictures = new();

    private static System.Windows.Media.Imaging.BitmapImage Picture(string name)
    {
        if (Pictures.TryGetValue(name, out var cached)) return cached;
        // The pack URI reads the PNG from the application assembly's Assets folder.
        var image = new System.Windows.Media.Imaging.BitmapImage(
            new Uri($"pack://application:,,,/ZALNOLIN.App;component/Assets/{name}.png", UriKind.Absolute));
        image.Freeze();
        return Pictures[name] = image;
    }

    /// <summary>The round-capped white pen the icon strokes are drawn with.</summary>
    private static System.Windows.Media.Pen MakeIconPen()
    {
        var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1.5)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    private static readonly System.Windows.Media.Pen IconPen = MakeIconPen();

    private static void DrawIcon(System.Windows.Media.DrawingContext dc, Wave2Effect effect,
        double x, double y, double width, double height)
    {
        var picture = PictureName(effect);
        if (picture is not null)
        {
            // A picture wants the square, centred in the row, never past the
            // block's edge.
            var icon = Math.Min(height - 2, width - 4);
            // Pictures smaller than 8 px are skipped, but the method still returns without drawing
            // strokes.
            if (icon >= 8)
                dc.DrawImage(Picture(picture),
                    new System.Windows.Rect(x + 3, y + (height - icon) / 2, icon, icon));
            return;
        }

        // At most 28 pixels wide and never past the block's right edge; below
        // 8 pixels, no icon.
        var size = Math.Min(width - 6, 28);
        if (size < 8) return;
        var scale = Math.Min(size / 24, (height - 4) / 12);   // 24 x 12 art
        double ix = x + 3 + (size - 24 * scale) / 2;
        double iy = y + (height - 12 * scale) / 2;

        // Each stroke is an open, unfilled polyline that starts at its first point, with every
        // point scaled and offset into the row.
        foreach (var stroke in Wave2View.IconStrokes(effect))
        {
            var geometry = new System.Windows.Media.StreamGeometry();
            using (var gc = geometry.Open())
            {
                gc.BeginFigure(new System.Windows.Point(ix + stroke[0].Item1 * scale, iy + stroke[0].Item2 * scale), false, false);
                for (var i = 1; i < stroke.Length; i++)
                    gc.LineTo(new System.Windows.Point(ix + stroke[i].Item1 * scale, iy + stroke[i].Item2 * scale), isStroked: true, isSmoothJoin: true);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, IconPen, geometry);
        }
    }

    /// <summary>One layer row's blocks: the solid fill, the hatched tail and
    /// the block's name.</summary>
    public static void DrawLayerBlocks(System.Windows.Media.DrawingContext dc, Wave2View view,
        string? label, double y, double rowHeight, double headerWidth, double pxPerCol,
        double scrollColumn, int firstCol, int lastCol, double pixelsPerDip)
    {
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        const int pad = 1;  // the row's bottom pixel stays bare

        // Rows whose label is not a layer row draw nothing; otherwise index selects the blocks.
        if (!Wave2View.IsLayerRow(label, out var index)) return;
        foreach (var block in view.BlocksInLayer(index))
        {
            // The visible-range test counts the tail, as in the wave row.
            if (block.EndCol + block.TailCells < firstCol || block.StartCol > lastCol) continue;
            // A block that ends, tail included, under the header is not drawn.
            var x = Math.Max(headerWidth, X(block.StartCol));
            var far = X(block.EndCol + 1);
            if (X(block.EndCol + 1 + block.TailCells) <= headerWidth) continue;

            // Conflict takes priority and gives red; physical protection gives purple; any other
            // block gets teal.
            var dark = block.Conflict ? 0xFFD32F2Fu
                     : block.Block.Protection == Wave2Protection.Retain ? 0xFF7B4FC9u
                     : 0xFF0F7C8Fu;
            if (far > headerWidth)
                dc.DrawRectangle(BrushOf(dark), null,
                    new System.Windows.Rect(x, y, Math.Max(1, far - x), rowHeight - pad));

            // The tail on top, hatched, clipped at the header.
            if (block.TailCells > 0)
            {
                var tx = Math.Max(headerWidth, far);
                var tf = X(block.EndCol + 1 + block.TailCells);
                if (tf > tx)
                    dc.DrawRectangle(HatchOf(dark), null,
                        new System.Windows.Rect(tx, y, tf - tx, rowHeight - pad));
            }

            // The name width uses the block's full, unclipped width, so a block partly under the
            // header is judged by its true size.
            var nameWidth = far - X(block.StartCol);
            // The name is drawn only for blocks wider than 40 px whose start is not clamped under
            // the header.
            if (nameWidth > 40 && x <= X(block.StartCol) + 1)
            {
                // 11pt bold, one line, trimmed with an ellipsis.
                var text = new System.Windows.Media.FormattedText(block.Name,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight, Bold, 11,
                    System.Windows.Media.Brushes.White, pixelsPerDip)
                { MaxTextWidth = nameWidth - 8, MaxLineCount = 1, Trimming = System.Windows.TextTrimming.CharacterEllipsis };
                // The text starts 5 px into the block and is centred vertically in the padded row.
                // Its maximum width of nameWidth − 8 leaves about 3 px of margin on the right.
                dc.DrawText(text, new System.Windows.Point(X(block.StartCol) + 5,
                    y + (rowHeight - pad - text.Height) / 2));
            }
        }
    }

    /// <summary>
    /// A bold Segoe UI typeface shared by every block name.
    /// </summary>
    private static readonly System.Windows.Media.Typeface Bold = new(
        new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
        System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
}
