/*
 * Turns a left-button press into exactly one gesture by testing cases in a fixed order; the first
 * match wins and returns. The order is range mode, header clicks, selection picks, the Coach,
 * notes and Reset Fountain rows, shift-extend, block drags, span edge resizes, wave body moves,
 * value moves, rearrange, and finally a drag-select. Each TryStart method only writes shared drag
 * fields such as _moveDragKind, _moveDragRow and _moveDragTargetCol, and its caller captures the
 * mouse and repaints. A wave move has three steps: UpdateWaveMove clamps a column offset,
 * DrawWaveMoveGhost previews it, and CommitWaveMove rewrites the cells and records a single undo
 * entry. Header clicks collapse sections and groups, switch the dove fixture, or close rearrange
 * mode.
 */
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SysPoint = System.Windows.Point;
using SysSize = System.Windows.Size;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    /// <summary>
    /// Focus is taken before any branch runs, so keyboard input reaches the grid even when the
    /// press only toggles a header or fires an event.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        var p = e.GetPosition(this);

        if (RangeModeActive)
        {
            HandleRangeModeClick(p);
            return;
        }

        // Any pending selection pick is ended before the header column is handled, so a pick never
        // spans a header click.
        if (p.X <= Viewport.HeaderWidth)
        {
            EndSelectionPick();
            HandleHeaderClick(p);
            return;
        }

        // Once a pick has started (_pickStartCol has a value), every cell click goes to the pick
        // handler, not just clicks on selection rows; playback and read-only mode turn this off.
        if (!IsPlaying && !IsReadOnly && (_pickStartCol.HasValue || IsSelectionRow(RowAt(p.Y))))
        {
            HandleSelectionPickClick(p);
            return;
        }

        int row = RowAt(p.Y);
        // This test comes before the IsPlaying and read-only checks, so Coach cells report their
        // column even during playback.
        if (row >= 0 && row < _visibleRows.Count && _visibleRows[row].Label == "Coach")
        {
            CoachRowClicked?.Invoke(ColAt(p.X));
            return;
        }

        // During playback nothing is edited: notes cells raise NoteCellClicked, and a click
        // anywhere else drops a marker at the playhead.
        if (IsPlaying)
        {
            int normalRow = RowAt(p.Y);
            if (normalRow >= 0 && normalRow < _visibleRows.Count && _visibleRows[normalRow].Label == NotesRowLabel)
            {
                NoteCellClicked?.Invoke(ColAt(p.X));
                return;
            }
            PlaceMarkerAtPlayhead();
            return;
        }

        int clickRow = RowAt(p.Y);
        if (clickRow >= 0 && clickRow < _visibleRows.Count && _visibleRows[clickRow].Label == "Reset Fountain")
        {
            ToggleResetCell(ColAt(p.X));
            return;
        }

        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        // Shift without Ctrl extends the current selection; if TryExtendSelectionTo declines, the
        // press falls through and starts a normal gesture.
        if (shift && !ctrl && _selection is { } sel)
        {
            if (TryExtendSelectionTo(p, sel)) return;
        }

        // The press point is kept as the origin for the click-versus-drag test, which uses a 4 px
        // threshold in UpdateWaveMove.
        _mouseDownPoint = p;
        _dragAnchorRow = RowAt(p.Y);
        _dragAnchorCol = ColAt(p.X);

        // Sweep and Wave 2.0 block drags are tried before the view-only row test below, so they
        // are not blocked by it.
        if (TryStartSweepBlockDrag(p) || TryStartWave2BlockDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        // With advanced sweeps on, a press on a view-only row ends here without capture, so no
        // resize, move or drag-select can start there.
        if (_advancedSweepsEnabled && _dragAnchorRow >= 0 && _dragAnchorRow < _visibleRows.Count
            && AdvancedSweepsView.IsViewOnlyRow(_visibleRows[_dragAnchorRow].Label))
        {
            return;
        }

        // Edge resizes are tested before the body move because the 6 px edge zones lie inside span
        // cells; with the order reversed, a press near an edge would move the span instead.
        if (TryStartWaveResizeDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        if (TryStartWaveMoveDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        if (TryStartLightingEffectsResizeDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        if (TryStartChaseResizeDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        if (TryStartGradientResizeDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        if (TryStartFadeResizeDrag(p))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        // Plain water and note cells move without modifiers, but a lighting colour moves only
        // while Ctrl is held.
        if (TryStartMoveDrag(_dragAnchorRow, _dragAnchorCol, Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        if (TryStartRearrangeDrag(_dragAnchorRow, _dragAnchorCol))
        {
            CaptureMouse();
            InvalidateVisual();
            return;
        }

        // This is the fallback when nothing else claimed the press: a drag-select anchored on a
        // one-cell selection at the pressed cell.
        _isDragSelecting = true;
        _selectionAnchorRow = _dragAnchorRow;
        _selectionAnchorCol = _dragAnchorCol;
        SetSelection(new GridSelection(_dragAnchorRow, _dragAnchorRow, _dragAnchorCol, _dragAnchorCol));
        CaptureMouse();
        InvalidateVisual();
    }

    /// <summary>
    /// Finds the wave span under the point from the WaveStart and WaveEnd stored on the clicked
    /// cell. It returns null with no show, in read-only mode, off the Wave row, in the header, or
    /// on a cell outside any span.
    /// </summary>
    private (int row, int startCol, int endCol)? HitTestWaveBody(Point p)
    {
        if (Show == null || IsReadOnly) return null;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count) return null;
        if (_visibleRows[row].Label != "Wave") return null;
        if (p.X <= Viewport.HeaderWidth) return null;

        int col = ColAt(p.X);
        var cell = Show.GetCell("Wave", col);
        // Both bounds must be present; a cell with only one of them is not treated as part of a
        // span.
        if (cell?.WaveStart is not int left || cell.WaveEnd is not int right)
            return null;
        return (row, left, right);
    }

    private bool TryStartWaveMoveDrag(Point p)
    {
        // Read-only mode is already rejected inside HitTestWaveBody, so it needs no check here.
        if (HitTestWaveBody(p) is not var (row, left, right)) return false;
        _moveDragKind = MoveDragKind.WaveMove;
        _moveDragRow = row;
        _waveMoveStartCol = left;
        _waveMoveEndCol = right;
        // The grab column keeps the block's offset under the pointer. For example, grabbing span
        // 5..8 at column 6 and moving to column 10 proposes a start of 9.
        _waveMoveGrabCol = ColAt(p.X);
        _waveMoveDelta = 0;
        _waveMoveMoved = false;
        return true;
    }

    /// <summary>
    /// Computes the clamped column offset for the dragged block and repaints only when that offset
    /// changes.
    /// </summary>
    private void UpdateWaveMove(Point p)
    {
        if (Show == null) return;

        int span = _waveMoveEndCol - _waveMoveStartCol + 1;
        // The start may go no lower than the bound returned for the current end, and the end no
        // higher than the bound returned for the current start. For a 4-cell span 5..8 with an
        // upper bound of 14, maxStart is 14-4+1 = 11.
        int minStart = Show.MinWaveResizeCol("Wave", _waveMoveEndCol);
        int maxStart = Show.MaxWaveResizeCol("Wave", _waveMoveStartCol) - span + 1;
        // Math.Max keeps Math.Clamp from throwing when maxStart falls below minStart; in that case
        // the start pins to minStart. For example, a proposed start of 9 with bounds 2..11 gives a
        // delta of 4, which moves the span to 9..12.
        int delta = Math.Clamp(_waveMoveStartCol + (ColAt(p.X) - _waveMoveGrabCol), minStart, Math.Max(minStart, maxStart)) - _waveMoveStartCol;

        // Click vs drag: a small movement stays a click.
        if (!_waveMoveMoved && (p - _mouseDownPoint).Length >= 4) _waveMoveMoved = true;
        // The hand cursor stays until the pointer passes the threshold; after that it becomes the
        // horizontal resize arrow.
        Cursor = _waveMoveMoved ? Cursors.SizeWE : Cursors.Hand;

        if (delta != _waveMoveDelta)
        {
            _waveMoveDelta = delta;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Drag fields are copied to locals and reset first, so every return path below leaves no wave
    /// move active.
    /// </summary>
    private void CommitWaveMove()
    {
        int srcStart = _waveMoveStartCol;
        int srcEnd = _waveMoveEndCol;
        int delta = _waveMoveDelta;
        bool moved = _waveMoveMoved;

        _moveDragKind = MoveDragKind.None;
        _waveMoveDelta = 0;
        _waveMoveMoved = false;

        // Below the threshold the gesture counts as a click on the span, reported as
        // WaveStartMarkerClicked with the span's start column.
        if (!moved)
        {
            InvalidateVisual();
            WaveStartMarkerClicked?.Invoke("Wave", srcStart);
            return;
        }

        // The config is read from the start cell here, before the clearing loop sets WaveConfig to
        // null. A zero delta or a start cell with no config changes nothing and records no
        // history.
        if (Show == null || delta == 0 || Show.GetCell("Wave", srcStart)?.WaveConfig is not { } config)
        {
            InvalidateVisual();
            return;
        }

        // Each cell is tracked before it is changed, so the change set captures its prior state
        // for undo.
        var builder = new ChangeSetBuilder(Show);
        // All old cells are cleared before any new cell is written. When the spans overlap, for
        // example 5..8 moved by +2 to 7..10, cells 7 and 8 end up in the new span; writing first
        // would let the clear wipe them.
        for (int c = srcStart; c <= srcEnd; c++)
        {
            var cell = Show.GetCell("Wave", c);
            if (cell == null) continue;
            builder.Track("Wave", c);
            cell.WaveConfig = null;
            cell.WaveStart = null;
            cell.WaveEnd = null;
            cell.WaveStartMarker = false;
            // A cell left with no content after clearing is removed, so moving a wave away does
            // not leave empty cells behind.
            Show.RemoveCellIfEmpty("Wave", c, cell);
        }

        int newStart = srcStart + delta;
        int newEnd = srcEnd + delta;
        for (int c = newStart; c <= newEnd; c++)
        {
            builder.Track("Wave", c);
            // Every cell in the new span stores both bounds, which is what HitTestWaveBody and
            // HitTestWaveEdge rely on. Only the start cell holds the marker and the config.
            var cell = Show.GetOrCreateCell("Wave", c);
            cell.WaveStart = newStart;
            cell.WaveEnd = newEnd;
            cell.WaveStartMarker = c == newStart;
            cell.WaveConfig = c == newStart ? config : null;
        }
        // The config's own StartCol is updated to match where its cell now sits.
        config.StartCol = newStart;

        // The whole move becomes one history entry, labelled with the cell count, for example "4
        // cell(s)" for span 9..12.
        History?.Record("wave-move", $"Move Wave • {newEnd - newStart + 1} cell(s)", builder.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// The ghost is drawn only during a wave move that has passed the click threshold.
    /// </summary>
    private void DrawWaveMoveGhost(DrawingContext dc)
    {
        if (_moveDragKind != MoveDragKind.WaveMove || !_waveMoveMoved || _moveDragRow < 0) return;

        // The left side is clamped to the header width, so a ghost scrolled partly off screen does
        // not cover row headers. If it lies fully left of the header, right <= left and nothing is
        // drawn.
        double left = Math.Max(Viewport.HeaderWidth, Viewport.ColumnToX(_waveMoveStartCol + _waveMoveDelta));
        double right = Viewport.ColumnToX(_waveMoveEndCol + _waveMoveDelta + 1);
        if (right <= left) return;

        dc.DrawRectangle(SweepGhostFill, SweepGhostPen,
            new Rect(left, _moveDragRow * Viewport.RowHeight + 0.5,
                right - left, Viewport.RowHeight - 2));
    }

    /// <summary>
    /// leftDist is the distance to the span's right border and exists only on the end cell;
    /// rightDist is the distance to its left border and exists only on the start cell. isLeftEdge
    /// means the start edge was hit.
    /// </summary>
    private WaveEdgeHit? HitTestWaveEdge(Point p)
    {
        if (Show == null) return null;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count)
            return null;

        if (_visibleRows[row].Label != "Wave")
            return null;

        int col = ColAt(p.X);
        var cell = Show.GetCell("Wave", col);
        if (cell?.WaveStart is not int startCol || cell.WaveEnd is not int endCol)
            return null;

        double? leftDist = endCol == col ? Viewport.ColumnToX(col + 1) - p.X : null;
        double? rightDist = startCol == col ? p.X - Viewport.ColumnToX(col) : null;

        // Both distances must be within 6 px. For example, on a cell spanning x 100..120, a press
        // at 104 gives rightDist 4, so the start edge is hit; a press at 118 gives leftDist 2, so
        // the end edge is hit.
        bool nearLeft = leftDist is <= 6;
        bool nearRight = rightDist is <= 6;
        if (!nearLeft && !nearRight) return null;

        // On a one-cell span both edges may be near at once; the closer edge wins, and a tie picks
        // the start edge.
        bool isLeftEdge = nearRight && (!nearLeft || rightDist!.Value <= leftDist!.Value);
        return new WaveEdgeHit(row, startCol, endCol, isLeftEdge);
    }

    /// <summary>
    /// A start-edge drag fixes the end column and starts its target at the current start; an
    /// end-edge drag does the reverse.
    /// </summary>
    private bool TryStartWaveResizeDrag(Point p)
    {
        if (HitTestWaveEdge(p) is not { } hit) return false;

        if (hit.IsLeftEdge)
        {
            _moveDragKind = MoveDragKind.WaveResizeLeft;
            _moveDragRow = hit.Row;
            _waveResizeEndCol = hit.EndCol;
            _moveDragTargetCol = hit.StartCol;
        }
        else
        {
            _moveDragKind = MoveDragKind.WaveResizeRight;
            _moveDragRow = hit.Row;
            _waveResizeStartCol = hit.StartCol;
            _moveDragTargetCol = hit.EndCol;
        }
        return true;
    }

    /// <summary>
    /// Uses the same 6 px edge rule as HitTestWaveEdge, applied to LightingEffectsStart and
    /// LightingEffectsEnd on any lighting-effects row.
    /// </summary>
    private WaveEdgeHit? HitTestLightingEffectsEdge(Point p)
    {
        if (Show == null) return null;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count)
            return null;

        string label = _visibleRows[row].Label;
        if (!IsLightingEffectsRow(label)) return null;

        int col = ColAt(p.X);
        var cell = Show.GetCell(label, col);
        if (cell?.LightingEffectsStart is not int startCol || cell.LightingEffectsEnd is not int endCol)
            return null;

        double? leftDist = endCol == col ? Viewport.ColumnToX(col + 1) - p.X : null;
        double? rightDist = startCol == col ? p.X - Viewport.ColumnToX(col) : null;

        bool nearLeft = leftDist is <= 6;
        bool nearRight = rightDist is <= 6;
        if (!nearLeft && !nearRight) return null;

        bool isLeftEdge = nearRight && (!nearLeft || rightDist!.Value <= leftDist!.Value);
        return new WaveEdgeHit(row, startCol, endCol, isLeftEdge);
    }

    /// <summary>
    /// Fills the lighting-effects resize fields the same way the wave resize does, keeping the edge
    /// that is not dragged fixed.
    /// </summary>
    private bool TryStartLightingEffectsResizeDrag(Point p)
    {
        if (HitTestLightingEffectsEdge(p) is not { } hit) return false;

        if (hit.IsLeftEdge)
        {
            _moveDragKind = MoveDragKind.LightingEffectsResizeLeft;
            _moveDragRow = hit.Row;
            _lightingEffectsResizeEndCol = hit.EndCol;
            _moveDragTargetCol = hit.StartCol;
        }
        else
        {
            _moveDragKind = MoveDragKind.LightingEffectsResizeRight;
            _moveDragRow = hit.Row;
            _lightingEffectsResizeStartCol = hit.StartCol;
            _moveDragTargetCol = hit.EndCol;
        }
        return true;
    }

    /// <summary>
    /// Uses the same edge rule, applied to ChaseStart and ChaseEnd on chase rows.
    /// </summary>
    private WaveEdgeHit? HitTestChaseEdge(Point p)
    {
        if (Show == null) return null;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count)
            return null;

        string label = _visibleRows[row].Label;
        if (!IsChaseRow(label)) return null;

        int col = ColAt(p.X);
        var cell = Show.GetCell(label, col);
        if (cell?.ChaseStart is not int startCol || cell.ChaseEnd is not int endCol)
            return null;

        double? leftDist = endCol == col ? Viewport.ColumnToX(col + 1) - p.X : null;
        double? rightDist = startCol == col ? p.X - Viewport.ColumnToX(col) : null;

        bool nearLeft = leftDist is <= 6;
        bool nearRight = rightDist is <= 6;
        if (!nearLeft && !nearRight) return null;

        bool isLeftEdge = nearRight && (!nearLeft || rightDist!.Value <= leftDist!.Value);
        return new WaveEdgeHit(row, startCol, endCol, isLeftEdge);
    }

    /// <summary>
    /// Stores the fixed chase bound and the starting target column for the chosen edge.
    /// </summary>
    private bool TryStartChaseResizeDrag(Point p)
    {
        if (HitTestChaseEdge(p) is not { } hit) return false;

        if (hit.IsLeftEdge)
        {
            _moveDragKind = MoveDragKind.ChaseResizeLeft;
            _moveDragRow = hit.Row;
            _chaseResizeEndCol = hit.EndCol;
            _moveDragTargetCol = hit.StartCol;
        }
        else
        {
            _moveDragKind = MoveDragKind.ChaseResizeRight;
            _moveDragRow = hit.Row;
            _chaseResizeStartCol = hit.StartCol;
            _moveDragTargetCol = hit.EndCol;
        }
        return true;
    }

    /// <summary>
    /// Gradient bounds come from GetGradientSpanAt, not from the cells. The end is start plus entry
    /// count minus one, so a start of 10 with 3 entries spans 10..12.
    /// </summary>
    private WaveEdgeHit? HitTestGradientEdge(Point p)
    {
        if (Show == null) return null;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count)
            return null;

        string label = _visibleRows[row].Label;
        if (!IsLightingRow(label)) return null;

        int col = ColAt(p.X);
        if (Show.GetGradientSpanAt(label, col) is not var (startCol, data)) return null;
        int endCol = startCol + data.Count - 1;

        double? leftDist = endCol == col ? Viewport.ColumnToX(col + 1) - p.X : null;
        double? rightDist = startCol == col ? p.X - Viewport.ColumnToX(col) : null;

        bool nearLeft = leftDist is <= 6;
        bool nearRight = rightDist is <= 6;
        if (!nearLeft && !nearRight) return null;

        bool isLeftEdge = nearRight && (!nearLeft || rightDist!.Value <= leftDist!.Value);
        return new WaveEdgeHit(row, startCol, endCol, isLeftEdge);
    }

    /// <summary>
    /// Stores the fixed gradient bound and the starting target column for the chosen edge.
    /// </summary>
    private bool TryStartGradientResizeDrag(Point p)
    {
        if (HitTestGradientEdge(p) is not { } hit) return false;

        if (hit.IsLeftEdge)
        {
            _moveDragKind = MoveDragKind.GradientResizeLeft;
            _moveDragRow = hit.Row;
            _gradientResizeEndCol = hit.EndCol;
            _moveDragTargetCol = hit.StartCol;
        }
        else
        {
            _moveDragKind = MoveDragKind.GradientResizeRight;
            _moveDragRow = hit.Row;
            _gradientResizeStartCol = hit.StartCol;
            _moveDragTargetCol = hit.EndCol;
        }
        return true;
    }

    /// <summary>
    /// Uses the same edge rule, applied to FadeStart and FadeEnd. It runs after the gradient test
    /// on the same lighting rows, so a gradient edge wins when both are present.
    /// </summary>
    private WaveEdgeHit? HitTestFadeEdge(Point p)
    {
        if (Show == null) return null;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count)
            return null;

        string label = _visibleRows[row].Label;
        if (!IsLightingRow(label)) return null;

        int col = ColAt(p.X);
        var cell = Show.GetCell(label, col);
        if (cell?.FadeStart is not int startCol || cell.FadeEnd is not int endCol)
            return null;

        double? leftDist = endCol == col ? Viewport.ColumnToX(col + 1) - p.X : null;
        double? rightDist = startCol == col ? p.X - Viewport.ColumnToX(col) : null;

        bool nearLeft = leftDist is <= 6;
        bool nearRight = rightDist is <= 6;
        if (!nearLeft && !nearRight) return null;

        bool isLeftEdge = nearRight && (!nearLeft || rightDist!.Value <= leftDist!.Value);
        return new WaveEdgeHit(row, startCol, endCol, isLeftEdge);
    }

    /// <summary>
    /// Stores the fixed fade bound and the starting target column for the chosen edge.
    /// </summary>
    private bool TryStartFadeResizeDrag(Point p)
    {
        if (HitTestFadeEdge(p) is not { } hit) return false;

        if (hit.IsLeftEdge)
        {
            _moveDragKind = MoveDragKind.FadeResizeLeft;
            _moveDragRow = hit.Row;
            _fadeResizeEndCol = hit.EndCol;
            _moveDragTargetCol = hit.StartCol;
        }
        else
        {
            _moveDragKind = MoveDragKind.FadeResizeRight;
            _moveDragRow = hit.Row;
            _fadeResizeStartCol = hit.StartCol;
            _moveDragTargetCol = hit.EndCol;
        }
        return true;
    }

    /// <summary>
    /// Picks a value move from the row type and the cell's content: a water level, a lighting
    /// colour (Ctrl only), or a note. A target column of -1 means no drop target has been chosen
    /// yet.
    /// </summary>
    private bool TryStartMoveDrag(int row, int col, bool ctrlHeld)
    {
        if (Show == null || row < 0 || row >= _visibleRows.Count) return false;
        string label = _visibleRows[row].Label;

        if (IsWaterRow(label) && Show.GetCell(label, col)?.Water is int level)
        {
            _moveDragKind = MoveDragKind.Water;
            _moveDragRow = row;
            _moveDragSrcCol = col;
            _moveDragTargetCol = -1;
            _moveDragWaterLevel = level;
            return true;
        }

        if (ctrlHeld && IsLightingRow(label) && Show.GetCell(label, col)?.Color is { } hex)
        {
            _moveDragKind = MoveDragKind.Lighting;
            _moveDragRow = row;
            _moveDragSrcCol = col;
            _moveDragTargetCol = -1;
            _moveDragHex = hex;
            return true;
        }

        if (label == NotesRowLabel && Show.Notes.ContainsKey(col))
        {
            _moveDragKind = MoveDragKind.NoteMove;
            _moveDragRow = row;
            _moveDragSrcCol = col;
            _moveDragTargetCol = -1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Column 0 never starts a rearrange drag, and Shift suppresses it. A press inside the current
    /// rearrange selection drags that range. Otherwise the range runs from the pressed column to
    /// the last column and the selection is cleared; for example, with 50 columns, a press at 12
    /// drags 12..49.
    /// </summary>
    private bool TryStartRearrangeDrag(int row, int col)
    {
        if (Show == null || row < 0 || row >= _visibleRows.Count) return false;
        string label = _visibleRows[row].Label;
        if (!IsRearrangeRow(label)) return false;

        if (col <= 0) return false;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return false;

        (int First, int Last)? range = GetRearrangeSelectionRange();
        if (range.HasValue && col >= range.Value.First && col <= range.Value.Last)
        {
            _rearrangeDragFromCol = range.Value.First;
            _rearrangeDragToCol = range.Value.Last;
        }
        else
        {
            _rearrangeDragFromCol = col;
            _rearrangeDragToCol = Show.TotalCols - 1;
            SetSelection(null);
        }
        _rearrangeDragAnchorCol = col;
        _rearrangeDragDeltaCols = 0;
        _rearrangeDragActive = true;
        return true;
    }

    /// <summary>
    /// Hit area of the Done badge in the header of the Rearrange row.
    /// </summary>
    private Rect GetRearrangeDoneBadgeRect(double rowY, double rowHeight) =>
        new(Viewport.HeaderWidth - 6 - RearrangeDoneBadgeWidth,
            rowY + (rowHeight - RearrangeDoneBadgeHeight) / 2,
            RearrangeDoneBadgeWidth,
            RearrangeDoneBadgeHeight);

    /// <summary>
    /// Raised after a header click switches the show between its two dove fixtures.
    /// </summary>
    public event Action? DoveFixtureChanged;

    /// <summary>
    /// Section and group headers toggle collapse and then rebuild the visible rows. Rearrange and
    /// Doves headers return early without a rebuild, and any other row ignores the click.
    /// </summary>
    private void HandleHeaderClick(Point p)
    {
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count) return;
        var dr = _visibleRows[row];
        if (dr.Kind == DisplayRowKind.SectionHeader)
        {
            if (dr.Label == "Coach") return;
            // HashSet.Remove returns false when the label was absent, so one line both expands and
            // collapses. The Coach section is excluded above, so it never collapses.
            if (!_collapsedSections.Remove(dr.Label)) _collapsedSections.Add(dr.Label);
        }
        else if (dr.Kind == DisplayRowKind.GroupHeader)
        {
            if (dr.GroupKey == "Wave 2.0 layers")
            {
                // Collapsing the group hides its layer rows, so a selection on one of them is dropped.
                if (!_collapsedGroups.Contains(dr.GroupKey) &&
                    _selection is { } sel &&
                    sel.FirstRow >= 0 && sel.FirstRow < _visibleRows.Count &&
                    Wave2View.IsLayerRow(_visibleRows[sel.FirstRow].Label))
                {
                    ClearSelection();
                }
            }
            if (!_collapsedGroups.Remove(dr.GroupKey)) _collapsedGroups.Add(dr.GroupKey);
        }
        else if (dr.Label == "Rearrange")
        {
            // The badge rectangle is built from the row's top edge, so only a press inside the
            // Done badge closes rearrange mode.
            var badge = GetRearrangeDoneBadgeRect(row * Viewport.RowHeight, Viewport.RowHeight);
            if (badge.Contains(p))
                CloseRearrangeMode();
            return;
        }
        else if (dr.Label == "Doves")
        {
            var s = Show;
            if (s is { CanSwitchDoveFixture: true } && !IsReadOnly)
            {
                // The fixture flips on each click, based on UsesCyclone; it happens only when the
                // show allows switching and the grid is editable.
                s.DoveFixture = s.UsesCyclone ? "doves" : "cyclone";
                DoveFixtureChanged?.Invoke();
                InvalidateVisual();
            }
            return;
        }
        else return; // other rows are not collapsible
        // The row list is rebuilt only after a collapse change, because collapsing alters which
        // rows are visible and their indices.
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    /// <summary>
    /// True while a move or resize, a sweep drag or a Wave 2.0 drag is active; a plain drag-select
    /// does not count.
    /// </summary>
    private bool IsEdgeScrollableDragActive
        => _moveDragKind != MoveDragKind.None || _sweepDragKind != SweepDragKind.None
           || _wave2DragKind != Wave2DragKind.None;
}
