/*
 * Draws the grid's transient overlays on top of the rendered cells, one after another so later
 * layers paint over earlier ones: hover highlights and hint text, selection, the rearrange preview
 * and shift readout, coach and ownership bands, coach focus, the idea highlight, the add-highlight
 * pick menu, the range-mode preview, move/resize drag outlines and finally the playhead. Formatted
 * text and parsed cell colours are memoised in dictionaries keyed on their inputs, so repeated
 * redraws reuse the same objects. The Wave 2.0 part hit-tests layer bricks and turns a press, drag
 * and release into a live preview and then into an edit, change or delete event for the hosting
 * page. Its drag state is set by TryStartWave2BlockDrag, advanced by UpdateWave2Drag and cleared
 * by CommitWave2Drag, so they must be called in that order.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    // ───────────────────── live overlays: hover / selection / drag-target ─────────────────────

    private void DrawLiveOverlays(DrawingContext dc, double width, double height)
    {
        // Row height, header width and column width are read once, so every overlay below uses the
        // same geometry for this frame.
        double rh = Viewport.RowHeight;
        double headerW = Viewport.HeaderWidth;
        double ppc = Viewport.PixelsPerColumn;
        // Visible column range: the scroll position is floored and clamped at 0, and the column
        // under the right edge is rounded up. For example, ScrollColumn 12.4 gives firstCol 12.
        int firstCol = Math.Max(0, (int)Math.Floor(Viewport.ScrollColumn));
        int lastCol = (int)Math.Ceiling(Viewport.XToColumn(width));
        // The last column is capped at the show's final column, so hover and hint checks never
        // reach past the end of the show.
        if (Show is { } lc) lastCol = Math.Min(lastCol, lc.TotalCols - 1);
        // The last visible row is the row count minus one, capped by how many whole rows fit. For
        // example, height 300 and rh 20 give 15. With no visible rows this is -1, so every
        // row-range check below fails.
        int maxRow = Math.Min(_visibleRows.Count - 1, (int)(height / rh));
        int minRow = 0;   // band covers the full viewport vertically

        // These three draw first because DrawingContext paints in call order, so everything after
        // them is drawn on top.
        DrawSweepOverlays(dc);
        DrawWave2Overlays(dc);
        DrawWaveMoveGhost(dc);

        // hovered-row highlight
        if (!IsPlaying && !SuppressHoverTracking && !RangeModeActive && _hoverRow >= minRow && _hoverRow <= maxRow
            && HoverHintLabels.ContainsKey(_visibleRows[_hoverRow].Label))
        {
            // The highlight starts at the header's right edge so the row header stays untinted.
            // Its height of rh - 1 leaves the row's last pixel uncovered.
            double y = _hoverRow * rh;
            dc.DrawRectangle(RowHighlightBrush, null, new Rect(headerW, y, width - headerW, rh - 1));
        }
        // hovered-column highlight
        if (!IsPlaying && !SuppressHoverTracking && !RangeModeActive && _hoverCol >= firstCol && _hoverCol <= lastCol)
        {
            // The band is at least 1 px wide so it stays visible when zoomed out to less than one
            // pixel per column.
            double x = Viewport.ColumnToX(_hoverCol);
            double yTop = minRow * rh;
            double yBottom = (maxRow + 1) * rh;
            dc.DrawRectangle(ColumnHighlightBrush, null,
                             new Rect(x, yTop, Math.Max(1, ppc), yBottom - yTop));
        }

        // hover hint — only over a cell without its own Water level: shows the
        // most recent positive level held forward over it, else the row's hint.
        if (!IsPlaying && !SuppressHoverTracking && !RangeModeActive && Show is { } showF
            && _hoverRow >= minRow && _hoverRow <= maxRow
            && _hoverCol >= firstCol && _hoverCol <= lastCol)
        {
            var row = _visibleRows[_hoverRow];
            // Only rows listed in HoverHintLabels get a hint; the dictionary value is the fallback
            // text.
            if (HoverHintLabels.TryGetValue(row.Label, out var emptyHint))
            {
                var cell = showF.GetCell(row.Label, _hoverCol);
                // A missing cell yields null here, which is handled the same as a cell with no
                // Water level.
                int? explicitWater = cell?.Water;
                if (!explicitWater.HasValue)
                {
                    int? inheritedWater = showF.LastWaterLevelAtOrBefore(row.Label, _hoverCol);
                    // A held level is shown only when it is positive; a held 0 or no earlier level
                    // shows the row's fallback text. For example, level 3 set at column 40 and
                    // nothing since shows "3" when hovering column 45.
                    string hint = inheritedWater is > 0 ? inheritedWater.Value.ToString()
                        : emptyHint;
                    double x = Viewport.ColumnToX(_hoverCol);
                    double y = _hoverRow * rh;
                    double w = Math.Max(1, ppc);
                    // The text is centred in the cell both ways, using the cell's width and the
                    // row height.
                    var hintText = GetCachedText(hint, BoldTypeface, 11.0, WhiteText);
                    // no background box — the hint floats over the cell as light text
                    dc.DrawText(hintText, new Point(x + (w - hintText.Width) / 2, y + (rh - hintText.Height) / 2));
                }
            }
        }

        // selection
        if (_selection is { } sel)
        {
            // clamp the highlight to the visible rows
            int visFirst = Math.Max(minRow, sel.FirstRow);
            // If the selection lies wholly below the last visible row, visFirst exceeds visLast
            // and nothing is drawn.
            int visLast = Math.Min(maxRow, sel.LastRow);
            if (visFirst <= visLast)
            {
                double top = visFirst * rh;
                double bottom = (visLast + 1) * rh;
                double left = Viewport.ColumnToX(sel.FirstCol);
                double right = Viewport.ColumnToX(sel.LastCol + 1);
                // The left edge is clamped to the header so a selection scrolled partly off the
                // left does not paint over it. The width floors at 0 when the selection is
                // entirely behind the header.
                var rect = new Rect(Math.Max(headerW, left), top,
                                    Math.Max(0, right - Math.Max(headerW, left)), bottom - top);
                dc.DrawRectangle(SelectionFill, SelectionPen, rect);
            }
        }

        // rearrange drag — preview the whole moved block
        if (_rearrangeDragActive)
        {
            // The preview is the dragged column span shifted by the current delta, with its end
            // capped at the show's last column. It is skipped when nothing remains to the right of
            // the header.
            int boxFirst = _rearrangeDragFromCol + _rearrangeDragDeltaCols;
            int boxLast = _rearrangeDragToCol + _rearrangeDragDeltaCols;
            if (Show is { } showR) boxLast = Math.Min(boxLast, showR.TotalCols - 1);
            double left = Math.Max(headerW, Viewport.ColumnToX(boxFirst));
            double right = Viewport.ColumnToX(boxLast + 1);
            if (right > left)
                dc.DrawRectangle(RangeHighlightFill, RangeHighlightPen,
                                 new Rect(left, 0, right - left, height));
        }

        // coach row — shade each highlighted note
        int coachRow = _visibleRows.FindIndex(r => r.Label == "Coach");
        // FindIndex returns -1 when no row is labelled Coach, and then no coach shading is drawn.
        if (coachRow >= 0)
        {
            var coach = Show?.Coach;
            if (coach is not null && coach.HasHighlights)
            {
                // Each note covers columns First through Last inclusive, so the right edge is
                // taken at Last + 1.
                foreach (var note in coach.Notes.Where(n => n.Highlighted))
                {
                    double left = Math.Max(headerW, Viewport.ColumnToX(note.First));
                    double right = Viewport.ColumnToX(note.Last + 1);
                    // A note that lies entirely behind the header has right <= left and is
                    // skipped.
                    if (right <= left) continue;
                    double y = coachRow * rh;
                    dc.DrawRectangle(CoachRowBandFill, CoachHighlightPen,
                                     new Rect(left, y, right - left, rh - 1));
                }
            }
        }

        // ownership bands on the selection row — skipped while the cache was
        // built for a different Show
        var bands = _ownershipBands;
        // ReferenceEquals means the cached bands are used only for the exact Show instance they
        // were built from; an equal but different instance also skips them.
        if (bands is not null && ReferenceEquals(Show, _ownershipBandsShow))
        {
            int tailRow = _visibleRows.FindIndex(r => r.Label == SelectionRowLabel);
            if (tailRow >= 0)
            {
                // Each pair is an inclusive column span from box through col, drawn only on the
                // row labelled SelectionRowLabel.
                foreach (var (box, col) in bands)
                {
                    double left = Math.Max(headerW, Viewport.ColumnToX(box));
                    double right = Viewport.ColumnToX(col + 1);
                    if (right <= left) continue;
                    dc.DrawRectangle(OwnershipBandFill, null,
                                     new Rect(left, tailRow * rh, right - left, rh - 1));
                }
            }
        }

        // coach focus — shade the focused note's columns on the rows it is about
        var focus = CoachFocus;
        if (focus is not null)
        {
            double left = Math.Max(headerW, Viewport.ColumnToX(focus.First));
            double right = Viewport.ColumnToX(focus.Last + 1);
            // A focus span that lies wholly behind the header is not drawn on any row.
            if (right > left)
            {
                for (int r = 0; r < _visibleRows.Count; r++)
                {
                    var rowInfo = _visibleRows[r];
                    if (rowInfo.Label == "Coach") continue;   // band already drawn
                    // The LIGHTS focus spans the Lights section; the water focus spans
                    // the notes rows and every row outside a section.
                    bool isLightsRow = rowInfo.Label == "LIGHTS" || rowInfo.SectionKey == "LIGHTS";
                    // A row counts as water when it is not a lights row and is the notes row, sits
                    // in the notes section, or has no section at all. A focus marked both
                    // AboutWater and AboutLights shades both kinds, each at full row height.
                    bool isWaterRow = !isLightsRow
                        && (rowInfo.Label == NotesRowLabel || rowInfo.SectionKey is null || rowInfo.SectionKey == NotesRowLabel);
                    if ((focus.AboutWater && isWaterRow) || (focus.AboutLights && isLightsRow))
                        dc.DrawRectangle(CoachHighlightFill, null,
                                         new Rect(left, r * rh, right - left, rh));
                }
            }
        }

        // idea highlight — persistent column band for the chosen idea
        if (_ideaHighlight is { } idea)
        {
            // Item1 and Item2 are an inclusive column span, drawn over the full control height
            // like the range previews.
            double ihLeft = Math.Max(headerW, Viewport.ColumnToX(idea.Item1));
            double ihRight = Viewport.ColumnToX(idea.Item2 + 1);
            if (ihRight > ihLeft)
                dc.DrawRectangle(RangeHighlightFill, RangeHighlightPen,
                                 new Rect(ihLeft, 0, ihRight - ihLeft, height));
        }

        // rearrange drag — readout of the column shift above the Rearrange row
        if (_rearrangeDragActive && _rearrangeDragDeltaCols != 0)
        {
            int rearrangeRow = _visibleRows.FindIndex(r => r.Label == "Rearrange");
            if (rearrangeRow >= 0)
            {
                double left = Viewport.ColumnToX(_rearrangeDragFromCol + _rearrangeDragDeltaCols);
                double y = rearrangeRow * rh;
                // Ten columns make one second in this readout. For example, a delta of 7 gives "+7
                // col (+0.7s)" and a delta of -15 gives "-15 col (-1.5s)", because negative
                // numbers carry their own minus sign.
                double seconds = _rearrangeDragDeltaCols / 10.0;
                string pill = $"{(_rearrangeDragDeltaCols > 0 ? "+" : "")}{_rearrangeDragDeltaCols} col ({(seconds > 0 ? "+" : "")}{seconds:0.0}s)";
                var pillText = GetCachedText(pill, BoldTypeface, 12.0, WhiteText);
                // The pill sits 6 px above the top of the Rearrange row. It is 12 px wider and 6
                // px taller than the text, and the text is inset by 6 px and 3 px.
                var pillRect = new Rect(Math.Max(headerW, left), y - pillText.Height - 6,
                                        pillText.Width + 12, pillText.Height + 6);
                dc.DrawRoundedRectangle(System.Windows.Media.Brushes.Black, null, pillRect, 4, 4);
                dc.DrawText(pillText, new Point(pillRect.X + 6, pillRect.Y + 3));
            }
        }

        // in-progress highlight while dragging from the add-highlight anchor
        if (_pickStartCol is int ps)
        {
            // The anchor and the hovered column may come in either order, so the span takes their
            // min and max.
            double left = Math.Max(headerW, Viewport.ColumnToX(Math.Min(ps, _pickHoverCol)));
            double right = Viewport.ColumnToX(Math.Max(ps, _pickHoverCol) + 1);
            if (right > left)
                dc.DrawRectangle(RangeHighlightFill, RangeHighlightPen,
                                 new Rect(left, 0, right - left, height));

            // the add-highlight menu
            if (PickMenuVisible)
            {
                // Menu items are stacked down from the menu's top at PickMenuItemHeight each, and
                // only the item at _pickMenuHoverItem gets the blue fill.
                var menu = PickMenuBounds();
                dc.DrawRoundedRectangle(System.Windows.Media.Brushes.Black,
                                        new Pen(System.Windows.Media.Brushes.Gray, 1), menu, 4, 4);
                for (int i = 0; i < PickMenuItems.Length; i++)
                {
                    var item = new Rect(menu.X, menu.Y + i * PickMenuItemHeight, menu.Width, PickMenuItemHeight);
                    if (i == _pickMenuHoverItem)
                        dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                                             System.Windows.Media.Color.FromRgb(58, 110, 200)), null, item);
                    var itemText = GetCachedText(PickMenuItems[i].Label, BoldTypeface, 12.0, WhiteText);
                    dc.DrawText(itemText, new Point(item.X + 10, item.Y + (item.Height - itemText.Height) / 2));
                }
            }
        }

        // range mode — shade the editing/paste preview
        if (RangeModeActive && _rangeHoverCol is int hc)
        {
            int first, last;
            // Paste previews the clipboard's width starting at the hovered column, defaulting to
            // one column without a clipboard. For example, hover 20 and width 5 shade columns 20
            // to 24.
            if (_rangeMode == RangeMode.Paste)
            {
                first = hc;
                last = hc + (_rangeClipboard?.Width ?? 1) - 1;
            }
            else if (_rangeStartCol is int sc)
            {
                first = Math.Min(sc, hc);
                last = Math.Max(sc, hc);
                if (_rangeMode == RangeMode.Idea)
                {
                    // the idea span is capped during the drag, clamped next to the
                    // anchor in the drag direction
                    int cap = IdeaMaxCols;
                    // Example with anchor 10 and cap 8: hovering 30 stops the span at 17, and
                    // hovering 2 stops it at 3, so the span never exceeds the cap.
                    if (hc >= sc) last = Math.Min(last, sc + cap - 1);
                    else first = Math.Max(first, sc - cap + 1);
                }
            }
            else
            {
                // Before an anchor is set, only the hovered column is shaded.
                first = last = hc;
            }
            double left = Math.Max(headerW, Viewport.ColumnToX(first));
            double right = Viewport.ColumnToX(last + 1);
            if (right > left)
                dc.DrawRectangle(RangeHighlightFill, RangeHighlightPen,
                                 new Rect(left, 0, right - left, height));
        }

        // drag-target cell outline for a fill resize, or an effect move
        if ((_moveDragKind is MoveDragKind.WaveResizeRight or MoveDragKind.WaveResizeLeft
                              or MoveDragKind.LightingEffectsResizeRight or MoveDragKind.LightingEffectsResizeLeft
                              or MoveDragKind.ChaseResizeRight or MoveDragKind.ChaseResizeLeft
                              or MoveDragKind.GradientResizeRight or MoveDragKind.GradientResizeLeft
                              or MoveDragKind.FadeResizeRight or MoveDragKind.FadeResizeLeft)
                            && _moveDragRow >= minRow && _moveDragRow <= maxRow)
        {
            // Each resize kind has its own start and end fields; any kind not matched by the
            // lighting, chase, gradient or fade checks uses the wave fields.
            bool resizeRight = _moveDragKind is MoveDragKind.WaveResizeRight
                or MoveDragKind.LightingEffectsResizeRight
                or MoveDragKind.ChaseResizeRight
                or MoveDragKind.GradientResizeRight
                or MoveDragKind.FadeResizeRight;
            bool lightingResize = _moveDragKind is MoveDragKind.LightingEffectsResizeRight or MoveDragKind.LightingEffectsResizeLeft;
            bool chaseResize = _moveDragKind is MoveDragKind.ChaseResizeRight or MoveDragKind.ChaseResizeLeft;
            bool gradientResize = _moveDragKind is MoveDragKind.GradientResizeRight or MoveDragKind.GradientResizeLeft;
            bool fadeResize = _moveDragKind is MoveDragKind.FadeResizeRight or MoveDragKind.FadeResizeLeft;
            int startCol = lightingResize ? _lightingEffectsResizeStartCol
                : chaseResize ? _chaseResizeStartCol
                : gradientResize ? _gradientResizeStartCol
                : fadeResize ? _fadeResizeStartCol
                : _waveResizeStartCol;
            int endCol = lightingResize ? _lightingEffectsResizeEndCol
                : chaseResize ? _chaseResizeEndCol
                : gradientResize ? _gradientResizeEndCol
                : fadeResize ? _fadeResizeEndCol
                : _waveResizeEndCol;
            // Show the fill's post-resize EXTENT live: the anchored edge stays put
            // and the grabbed edge follows the target column, whichever direction
            // the drag is headed.
            double y = _moveDragRow * rh;
            // Example with a fill spanning 10 to 15: a right resize to target 18 outlines 10 to
            // 18, and a left resize to target 7 outlines 7 to 15.
            int first = resizeRight ? startCol : _moveDragTargetCol;
            int last = resizeRight ? _moveDragTargetCol : endCol;
            double x = Viewport.ColumnToX(first);
            double right = Viewport.ColumnToX(last + 1);
            dc.DrawRectangle(null, MoveDragTargetPen, new Rect(x, y, right - x, rh - 1));
        }
        else if (_moveDragKind != MoveDragKind.None && _moveDragRow >= minRow && _moveDragRow <= maxRow)
        {
            // Any other drag kind outlines the source cell, plus the target cell when it is
            // non-negative and differs from the source.
            double y = _moveDragRow * rh;
            double cellW = Math.Max(1, ppc);
            double sx = Viewport.ColumnToX(_moveDragSrcCol);
            dc.DrawRectangle(null, MoveDragSourcePen, new Rect(sx, y, cellW, rh - 1));
            if (_moveDragTargetCol >= 0 && _moveDragTargetCol != _moveDragSrcCol)
            {
                double dx = Viewport.ColumnToX(_moveDragTargetCol);
                dc.DrawRectangle(null, MoveDragTargetPen, new Rect(dx, y, cellW, rh - 1));
            }
        }

        // playhead
        if (PlayheadColumn is double pcol)
        {
            // The line is placed at Floor(px) + 0.5 so a 1 px pen sits on a pixel centre and
            // renders crisp. It is hidden while behind the header.
            double px = Viewport.ColumnToX(pcol);
            if (px >= headerW)
                dc.DrawLine(PlayheadPen, new Point(Math.Floor(px) + 0.5, 0), new Point(Math.Floor(px) + 0.5, height));
        }
    }

    // ───────────────────────── cached text drawing ─────────────────────────

    private static void DrawCached(DrawingContext dc, System.Windows.Media.FormattedText text, double x, double y, double rowHeight)
        => dc.DrawText(text, new Point(x, y + (rowHeight - text.Height) / 2));

    /// <summary>
    /// The key combines text, typeface, size and brush. DPI is not part of the key, so an entry
    /// keeps the PixelsPerDip it was built with, and nothing here removes entries.
    /// </summary>
    private System.Windows.Media.FormattedText GetCachedText(string label, Typeface typeface, double fontSize, Brush brush)
    {
        var key = (label, typeface, fontSize, brush);
        if (_labelTextCache.TryGetValue(key, out var ft)) return ft;
        ft = BuildText(label, typeface, fontSize, brush);
        _labelTextCache[key] = ft;
        return ft;
    }

    /// <summary>
    /// InvariantCulture and left-to-right flow keep the layout the same whatever the user's
    /// culture.
    /// </summary>
    private System.Windows.Media.FormattedText BuildText(string text, Typeface typeface, double fontSize, Brush brush) =>
        new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, fontSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// The cell's fill colour as a frozen brush: Color, falling back to
    /// VisualColor. Null when neither parses.
    /// </summary>
    private System.Windows.Media.SolidColorBrush? CellBrush(CellData c)
    {
        // Color takes priority; if it is null or fails to parse, VisualColor is tried before
        // returning null.
        if (c.Color is { } h && TryGetCachedBrush(h, out var b)) return b;
        if (c.VisualColor is { } vh && TryGetCachedBrush(vh, out var vb)) return vb;
        return null;
    }

    private bool TryGetCachedBrush(string hex, out System.Windows.Media.SolidColorBrush brush)
    {
        // Only successful parses are cached, so an unparsable string is parsed again on every
        // call.
        if (_cellBrushCache.TryGetValue(hex, out brush!)) return true;
        if (!TryParseHex(hex, out var color)) { brush = null!; return false; }
        brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing makes the WPF brush immutable, so one instance can be shared by every cell with
        // that colour without change tracking.
        brush.Freeze();
        _cellBrushCache[hex] = brush;
        return true;
    }

    private static bool TryParseHex(string hex, out System.Windows.Media.Color color)
    {
        color = default;
        // Leading '#' characters are removed and exactly six hex digits are required, so alpha or
        // three-digit forms fail. For example, "#FF8000" parses to red 255, green 128, blue 0.
        string t = hex.TrimStart('#');
        if (t.Length != 6) return false;
        if (byte.TryParse(t.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var r)
            && byte.TryParse(t.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g)
            && byte.TryParse(t.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
        {
            color = System.Windows.Media.Color.FromRgb(r, g, b);
            return true;
        }
        return false;
    }

    // ───────────────────────── Wave 2.0 bricks ─────────────────────────

    /// <summary>The populated Wave 2.0 layer bricks (empty view when off).</summary>
    public Wave2View Wave2Layers => _wave2Layers;

    /// <summary>True while the Wave 2.0 layers are shown this session.</summary>
    public bool Wave2Enabled => _wave2Enabled;

    /// <summary>
    /// Toggle the Wave 2.0 layer rows for this session, re-laying-out the visible
    /// rows and redrawing.
    /// </summary>
    public void SetWave2(bool enabled, Wave2View view)
    {
        // Turning Wave 2.0 off swaps in the empty view, so brick lookups find nothing. The rows
        // are recomputed before the redraw so it uses the new layout.
        _wave2Enabled = enabled;
        _wave2Layers = enabled ? view : Wave2View.Empty;
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    /// <summary>A Wave brick was clicked without being dragged.</summary>
    public event Action<Wave2Block>? Wave2BlockEditRequested;
    /// <summary>A layer brick was moved or resized to a new span — the page commits it.</summary>
    public event Action<Wave2Block, string>? Wave2BlockChangeRequested;
    /// <summary>A layer brick was deleted — the page removes it.</summary>
    public event Action<Guid>? Wave2BlockDeleteRequested;

    /// <summary>
    /// The chosen Wave brick. Bricks can overlap across a Wave group's layers, so
    /// positional hit-testing alone can't single one out. Set when a brick is
    /// pressed; Delete removes this brick when it's one of the ones covering the
    /// selection. Null = nothing chosen.
    /// </summary>
    public Guid? SelectedWave2BlockId { get; set; }

    /// <summary>The Wave 2.0 brick under <paramref name="p"/>, with the drag part.</summary>
    private Wave2BlockVisual? HitWave2Block(Point p, out Wave2DragKind part, out int row)
    {
        // The brick lookup returns null with part None when Wave 2.0 is off or the point is
        // outside the visible rows.
        part = Wave2DragKind.None;
        row = RowAt(p.Y);
        if (!_wave2Enabled || row < 0 || row >= _visibleRows.Count) return null;
        string label = _visibleRows[row].Label;
        Wave2BlockVisual? hit;
        if (label == "Wave")
        {
            // On the plain Wave row, a brick from any layer is picked, but only when the column
            // has no v1 wave cell.
            int col = ColAt(p.X);
            // a v1 wave cell on this column takes precedence over the bricks
            if (Show?.GetCell("Wave", col)?.WaveConfig is not null
                || Show?.GetCell("Wave", col)?.WaveStart is not null)
                return null;
            hit = _wave2Layers.BlockAtAnyLayer(col);
        }
        else if (Wave2View.IsLayerRow(label, out int layer))
        {
            // A layer row looks only at bricks in its own layer.
            hit = _wave2Layers.BlockAt(layer, ColAt(p.X));
        }
        else return null;
        if (hit is null) return null;
        double left = Viewport.ColumnToX(hit.StartCol);
        double right = Viewport.ColumnToX(hit.EndCol + 1);
        // Within 6 px of an edge counts as a resize grab, and the left edge is checked first. For
        // example, on a 10 px wide brick a point 5 px from each edge resolves to ResizeLeft.
        part = Math.Abs(p.X - left) <= 6 ? Wave2DragKind.ResizeLeft
             : Math.Abs(p.X - right) <= 6 ? Wave2DragKind.ResizeRight
             : Wave2DragKind.Move;
        return hit;
    }

    /// <summary>Resize/hand cursor over a Wave brick (null when read-only).</summary>
    private Cursor? Wave2HoverCursor(Point p)
    {
        // Null means no brick cursor applies: Wave 2.0 is off, the grid is read-only, or no brick
        // is under the point.
        if (!_wave2Enabled || IsReadOnly
            || HitWave2Block(p, out var part, out _) is null)
            return null;
        return part == Wave2DragKind.Move ? Cursors.Hand : Cursors.SizeWE;
    }

    /// <summary>Start a brick move/resize when pressed on one (Move = re-span, or edge resize).</summary>
    private bool TryStartWave2BlockDrag(Point p)
    {
        if (IsReadOnly) return false;
        var brick = HitWave2Block(p, out var part, out int row);
        if (brick is null) return false;
        _wave2DragKind = part;
        // The drag works on a clone, so the view's own block keeps its span until the page commits
        // a change.
        _wave2DragBlock = brick.Block.Clone();
        // All later column deltas are measured from the column where the brick was grabbed.
        _wave2DragGrabCol = ColAt(p.X);
        _wave2DragRow = row;
        _wave2DragStart = p;
        _wave2DragMoved = false;
        _wave2DragDelta = 0;
        Cursor = part == Wave2DragKind.Move ? Cursors.Hand : Cursors.SizeWE;
        // Pressing chooses this brick, so Delete targets it even where bricks on several layers
        // overlap.
        SelectedWave2BlockId = brick.Block.Id;
        SetSelection(new GridSelection(row, row, _wave2DragGrabCol, _wave2DragGrabCol));
        return true;
    }

    private void UpdateWave2Drag(Point p)
    {
        if (_wave2DragBlock is null) return;
        // Until the pointer has moved 4 units from the press point, the gesture still counts as a
        // click. Once the moved flag is set it stays set, even if the pointer returns.
        if (!_wave2DragMoved && (p - _wave2DragStart).Length < 4) return;   // click jitter
        _wave2DragMoved = true;
        Cursor = Cursors.SizeWE;
        int delta = ColAt(p.X) - _wave2DragGrabCol;
        // The redraw is requested only when the column delta changes, not on every pixel of
        // movement.
        if (delta == _wave2DragDelta) return;
        _wave2DragDelta = delta;
        InvalidateVisual();   // new preview
    }

    /// <summary>The drag's candidate span — recomputed so the redraw draws the bars where the brick will land.</summary>
    private Wave2Block? Wave2DragCandidate()
    {
        var orig = _wave2DragBlock;
        if (orig is null) return null;
        var c = orig.Clone();
        switch (_wave2DragKind)
        {
            case Wave2DragKind.Move:
                // one-sided clamp: the brick never moves before column 1
                int mv = Math.Max(1 - orig.StartCol, _wave2DragDelta);
                c.StartCol = orig.StartCol + mv;
                c.EndCol = orig.EndCol + mv;
                break;
            case Wave2DragKind.ResizeRight:
                // A right resize never pulls the end before the start, so the brick keeps at least
                // one column. For example, 8 to 12 with delta -7 becomes 8 to 8.
                c.EndCol = Math.Max(orig.StartCol, orig.EndCol + _wave2DragDelta);
                break;
            case Wave2DragKind.ResizeLeft:
                // A left resize keeps the start between column 1 and the current end.
                c.StartCol = Math.Clamp(orig.StartCol + _wave2DragDelta, 1, orig.EndCol);
                break;
        }
        return c;
    }

    private void CommitWave2Drag()
    {
        // The drag state is captured before it is cleared, so the candidate is computed from the
        // final delta. The fields are reset before any event fires, so handlers see no drag in
        // progress.
        var kind = _wave2DragKind;
        var orig = _wave2DragBlock;
        bool moved = _wave2DragMoved;
        var candidate = Wave2DragCandidate();
        _wave2DragKind = Wave2DragKind.None;
        _wave2DragBlock = null;
        _wave2DragMoved = false;
        _wave2DragDelta = 0;
        InvalidateVisual();
        if (orig is null || candidate is null) return;
        // A press without real movement becomes an edit request carrying the block cloned at press
        // time.
        if (!moved) { Wave2BlockEditRequested?.Invoke(orig); return; }
        // A drag that ends on the original span, such as one dragged back, raises no event.
        if (candidate.StartCol == orig.StartCol && candidate.EndCol == orig.EndCol) return;
        Wave2BlockChangeRequested?.Invoke(candidate,
            kind == Wave2DragKind.Move ? "Move wave effect" : "Resize wave effect");
    }

    /// <summary>
    /// When a single row — the Wave row (layer 0) or a Wave 2.0 layer row — is
    /// selected and Wave 2.0 is active, returns (layer, startCol, endCol) of the
    /// selection, with columns clamped to at least 1. Null otherwise.
    /// </summary>
    public (int layer, int startCol, int endCol)? GetWave2SelectionRange()
    {
        if (!_wave2Enabled) return null;
        if (_selection is not { } sel) return null;
        // Only a single-row selection maps to a layer; anything taller returns null.
        if (sel.FirstRow != sel.LastRow) return null;   // single row only
        if (sel.FirstRow < 0 || sel.FirstRow >= _visibleRows.Count) return null;
        string label = _visibleRows[sel.FirstRow].Label;
        int layer;
        // The plain Wave row maps to layer 0, and layer rows map to the layer Wave2View.IsLayerRow
        // parses from the label.
        if (label == "Wave")
            layer = 0;
        else if (Wave2View.IsLayerRow(label, out layer)) { }
        else return null;
        // Wave 2.0 brick spans start at column 1.
        int col = Math.Max(1, sel.FirstCol);
        int last = Math.Max(1, sel.LastCol);
        return (layer, col, last);
    }

    /// <summary>Expand the collapsed "Wave 2.0 layers" group; no-op when Wave 2.0
    /// is off or the group is not collapsed.</summary>
    public void ExpandWave2Group()
    {
        // HashSet.Remove returns false when the group is not in the collapsed set, which makes
        // this a no-op then.
        if (!_wave2Enabled || !_collapsedGroups.Remove("Wave 2.0 layers")) return;
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    /// <summary>
    /// Set the selection to the given Wave-2.0 layer row + column range. No-op
    /// when Wave 2.0 isn't enabled or the layer row isn't visible.
    /// </summary>
    public void SelectWave2Range(int layer, int startCol, int endCol)
    {
        if (!_wave2Enabled) return;
        // The group is expanded first so the layer row is in _visibleRows before it is searched
        // for.
        ExpandWave2Group();   // idempotent
        // Returns -1 when no visible row carries that layer's label, and then the selection is
        // left unchanged.
        int row = _visibleRows.FindIndex(r => r.Label == Wave2View.LayerLabel(layer));
        if (row < 0) return;
        SetSelection(new GridSelection(row, row, startCol, endCol));
        InvalidateVisual();
    }

    /// <summary>Plain click: select the clicked cell and clear the chosen brick.</summary>
    private void HandleWave2PlainClick(int row, int col)
    {
        // Clearing the chosen brick makes a later Delete fall back to a positional lookup on the
        // selected row.
        SetSelection(new GridSelection(row, row, col, col));
        SelectedWave2BlockId = null;
        InvalidateVisual();
    }

    /// <summary>Delete the chosen Wave brick (context-menu / Delete key). True → handled.</summary>
    private bool TryDeleteWave2BlockAtSelection()
    {
        if (!_wave2Enabled || IsReadOnly) return false;
        if (_selection is not { } sel || sel.FirstRow != sel.LastRow) return false;
        if (sel.FirstRow < 0 || sel.FirstRow >= _visibleRows.Count) return false;
        string label = _visibleRows[sel.FirstRow].Label;
        // Deletion works only on rows that Wave2View.IsLayerRow accepts and only for a single-row
        // selection.
        if (!Wave2View.IsLayerRow(label, out int layer)) return false;
        // The CHOSEN brick must be one of the ones the selection covers.
        // Otherwise fall back to the row's own layer at the selection start.
        var brick = (SelectedWave2BlockId is { } chosenId
                ? _wave2Layers.Blocks.FirstOrDefault(v =>
                    v.Block.Id == chosenId
                    && v.StartCol <= sel.LastCol && v.EndCol + v.TailCells >= sel.FirstCol)
                : null)
            ?? _wave2Layers.BlockAt(layer, sel.FirstCol);
        // The chosen brick is searched in every layer, and its reach includes its TailCells. For
        // example, a brick 10 to 14 with 2 tail cells matches a selection over columns 16 to 20
        // but not 17 to 20.
        if (brick is null) return true; // nothing to delete, but the keystroke is consumed
        Wave2BlockDeleteRequested?.Invoke(brick.Block.Id);
        return true;
    }

    /// <summary>Tooltip of the brick covering (<paramref name="label"/>,
    /// <paramref name="col"/>), or null when the row/col carries no wave2 block.</summary>
    private string? Wave2TooltipAt(string label, int col)
    {
        // On the plain Wave row, a tooltip comes from a brick on any layer; unlike the hit-test,
        // v1 wave cells are not checked first.
        if (label == "Wave")
            return _wave2Layers.BlockAtAnyLayer(col)?.Tooltip;
        if (Wave2View.IsLayerRow(label, out int layer))
            return _wave2Layers.BlockAt(layer, col)?.Tooltip;
        return null;
    }

    /// <summary>
    /// Set or clear the pending brick — redraws only when it changes.
    /// </summary>
    public void SetWave2Pending(Wave2PendingBlock? pending)
    {
        // The static Equals handles null on either side and otherwise uses Wave2PendingBlock's own
        // Equals to decide whether a redraw is needed.
        if (Equals(_wave2Pending, pending)) return;
        _wave2Pending = pending;
        InvalidateVisual();
    }
}
