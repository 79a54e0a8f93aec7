/*
 * Paints wave-2 blocks into a GDI+ bitmap in two row styles. DrawWaveRow draws every block of a
 * view in one row, lower layers first, with an effect picture or a stroked glyph at each block's
 * start. DrawLayerBlocks draws only the blocks of the layer that a row label names, and writes
 * their names. Both map columns to pixels the same way, clamp left edges to the header and hatch
 * any tail cells after a block. Brushes and pictures are cached in static dictionaries for the
 * process's lifetime, so callers must not dispose them.
 */
using System.Drawing;
using System.Linq;
using System.Drawing.Drawing2D;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// GDI painting of the wave-2 rows into the timeline bitmap. Column geometry is
/// <c>headerWidth + (col - scrollColumn) * pxPerCol</c>; nothing is painted over the header strip.
/// </summary>
internal static class Wave2GdiPainter
{
    /// <summary>Solid brushes per color (rows repaint constantly during a drag; cheap reuse).</summary>
    private static readonly Dictionary<uint, SolidBrush> BrushCache = new();

    /// <summary>Effect-icon pictures per resource name, loaded once from the assembly's pack URI.
    /// <c>null</c> value = not available (missing/unloadable resource).</summary>
    private static readonly Dictionary<string, Bitmap?> Pictures = new();

    /// <summary>White 1.5px pen with round caps and joins for the fallback icon strokes.</summary>
    private static readonly Pen IconPen = new(Color.White, 1.5f)
    {
        StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
    };

    /// <summary>Bold 8pt block-name font.</summary>
    private static readonly Font NameFont = new("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Point);

    /// <summary>
    /// Looks up the brush for an ARGB value and creates it on the first request; the unchecked cast
    /// keeps the bit pattern, so 0xFFD32F2F becomes a negative int whose top byte FromArgb reads as
    /// alpha 0xFF.
    /// </summary>
    private static SolidBrush BrushOf(uint argb)
    {
        if (BrushCache.TryGetValue(argb, out var b)) return b;
        return BrushCache[argb] = new SolidBrush(Color.FromArgb(unchecked((int)argb)));
    }

    /// <summary>
    /// The effect icon's picture; unavailable (<c>null</c>) when the resource is missing or
    /// cannot be loaded.
    /// </summary>
    private static Bitmap? Picture(string name)
    {
        // Null results are cached too, so a missing or unreadable resource is tried once and then
        // returns null without retrying.
        if (Pictures.TryGetValue(name, out var cached)) return cached;
        Bitmap? pic = null;
        try
        {
            var info = System.Windows.Application.GetResourceStream(new Uri(
                $"pack://application:,,,/ZALNOLIN.App;component/Assets/{name}.png",
                UriKind.Absolute));
            if (info?.Stream is { } stream) pic = new Bitmap(stream);
        }
        catch { /* resource not found → nothing drawn (caller's null check) */ }
        return Pictures[name] = pic;
    }

    public static void DrawWaveRow(Graphics g, Wave2View view, double y, double rowHeight,
        double headerWidth, double pxPerCol, double scrollColumn, int firstCol, int lastCol)
    {
        // With headerWidth 100, scrollColumn 10 and pxPerCol 20, column 12 maps to 100 + 2 × 20 =
        // 140; columns before scrollColumn land left of the header, hence the clamps below.
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        var blockH = rowHeight - 1;

        // Layer order first so higher layers draw on top of lower ones.
        foreach (var b in view.Blocks.OrderBy(b => b.Layer))
        {
            // The range test includes tail cells, so a block whose body has scrolled past but
            // whose tail is still visible is still drawn.
            if (b.EndCol + b.TailCells < firstCol || b.StartCol > lastCol) continue;
            var left = Math.Max(headerWidth, X(b.StartCol));
            var right = X(b.EndCol + 1);
            if (X(b.EndCol + 1 + b.TailCells) <= headerWidth) continue;
            uint fill = b.Conflict ? 0xFFD32F2Fu : 0xFF005493u;
            // The body is filled only when it reaches past the header, and at least 1 px wide so
            // that very narrow blocks stay visible.
            if (right > headerWidth)
                g.FillRectangle(BrushOf(fill), (float)left, (float)y,
                    (float)Math.Max(1, right - left), (float)blockH);
            // The busy-run extension after the block, hatched in the block's own colour.
            if (b.TailCells > 0)
            {
                var tailLeft = Math.Max(headerWidth, right);
                var tailRight = X(b.EndCol + 1 + b.TailCells);
                if (tailRight > tailLeft)
                {
                    var ch = Color.FromArgb(unchecked((int)fill));
                    using var hatch = new HatchBrush(HatchStyle.WideUpwardDiagonal,
                        Color.FromArgb(230, 255, 255, 255), Color.FromArgb(0x70, ch.R, ch.G, ch.B));
                    g.FillRectangle(hatch, (float)tailLeft, (float)y,
                        (float)(tailRight - tailLeft), (float)blockH);
                }
            }
            // The icon is drawn only when the block's start is on screen, meaning the header clamp
            // did not push the left edge right.
            if (right > headerWidth && left <= X(b.StartCol) + 1)
            {
                // Effect icon at the block's left edge: the picture for a known effect,
                // otherwise the hand-drawn strokes.
                var effect = b.Block.Effect;
                var picName = Wave2WpfPainter.PictureName(effect);
                if (picName is not null)
                {
                    // Picture size is the smaller of blockH − 2 and body width − 4; with blockH 19
                    // and a 60 px body, dia is 17, drawn 3 px in and centred vertically; below 8
                    // px nothing is drawn.
                    double dia = Math.Min(blockH - 2, right - X(b.StartCol) - 4);
                    if (dia >= 8)
                    {
                        var pic = Picture(picName);
                        if (pic is not null)
                            g.DrawImage(pic, (float)(X(b.StartCol) + 3), (float)(y + (blockH - dia) / 2), (float)dia, (float)dia);
                    }
                }
                else
                {
                    double dia = Math.Min(right - X(b.StartCol), 30) - 6;
                    if (dia >= 8)
                    {
                        dia = Math.Min(dia, 28);
                        const double bounds = 24;                       // glyph coords
                        // Glyph units are scaled so that 24 fit into dia horizontally and 12 fit
                        // into blockH − 4 vertically; dia 24 with blockH 19 gives min(1, 1.25) =
                        // 1, and the glyph is then centred in its box.
                        double scale = Math.Min(dia / bounds, (blockH - 4) / 12);
                        double ox = X(b.StartCol) + 3 + (dia - bounds * scale) / 2;
                        double oy = y + (blockH - 12 * scale) / 2;
                        foreach (var stroke in Wave2View.IconStrokes(effect))
                            g.DrawLines(IconPen, stroke.Select(pt =>
                                new PointF((float)(ox + pt.Item1 * scale), (float)(oy + pt.Item2 * scale))).ToArray());
                    }
                }
            }
        }
    }

    public static void DrawLayerBlocks(Graphics g, Wave2View view, string label, double y,
        double rowHeight, double headerWidth, double pxPerCol, double scrollColumn, int firstCol, int lastCol)
    {
        double X(double col) => headerWidth + (col - scrollColumn) * pxPerCol;
        if (!Wave2View.IsLayerRow(label, out var layer)) return;
        var blockH = rowHeight - 1;
        foreach (var b in view.BlocksInLayer(layer))
        {
            // As in DrawWaveRow, visibility counts the tail, so a block whose body lies before
            // firstCol or behind the header still draws its tail.
            if (b.EndCol + b.TailCells < firstCol || b.StartCol > lastCol) continue;
            var left = Math.Max(headerWidth, X(b.StartCol));
            var right = X(b.EndCol + 1);
            if (X(b.EndCol + 1 + b.TailCells) <= headerWidth) continue;
            // Conflict red takes precedence over Retain purple, which takes precedence over
            // the default teal.
            uint fill = b.Conflict ? 0xFFD32F2Fu
                : b.Block.Protection == Wave2Protection.Retain
                    ? 0xFF7B4FC9u
                    : 0xFF0F7C8Fu;
            if (right > headerWidth)
                g.FillRectangle(BrushOf(fill), (float)left, (float)y, (float)Math.Max(1, right - left), (float)blockH);
            if (b.TailCells > 0)
            {
                var tailLeft = Math.Max(headerWidth, right);
                var tailRight = X(b.EndCol + 1 + b.TailCells);
                if (tailRight > tailLeft)
                {
                    var ch = Color.FromArgb(unchecked((int)fill));
                    using var hatch = new HatchBrush(HatchStyle.WideUpwardDiagonal,
                        Color.FromArgb(0xE6, 255, 255, 255), Color.FromArgb(0x70, ch.R, ch.G, ch.B));
                    g.FillRectangle(hatch, (float)tailLeft, (float)y, (float)(tailRight - tailLeft), (float)blockH);
                }
            }

            double nameRemaining = right - X(b.StartCol);
            // Names appear only when the body is wider than 40 px and its start is not clipped by
            // the header.
            if (nameRemaining <= 40 || left > X(b.StartCol) + 1) continue;
            // The name is measured against the remaining width, vertically centred, and
            // trimmed with an ellipsis on a single line when it does not fit.
            var availW = Math.Max(1, nameRemaining - 8);
            using var fmt = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // Measuring uses the untrimmed typographic format only to get the height for vertical
            // centring; the trimming format applies when drawing.
            var nameSize = g.MeasureString(b.Name, NameFont, (int)availW, StringFormat.GenericTypographic);
            g.DrawString(b.Name, NameFont, Brushes.White,
                new RectangleF((float)(X(b.StartCol) + 4), (float)(y + (blockH - nameSize.Height) / 2),
                    (float)(nameRemaining - 8), (float)blockH), fmt);
        }
    }
}
