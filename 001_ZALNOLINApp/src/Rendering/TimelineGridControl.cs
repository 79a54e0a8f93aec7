/*
 * Lets users pick, drag, resize, select and delete Advanced Sweeps blocks on the timeline grid,
 * and draws the outlines for those blocks. It also holds the grid's shared state and the render
 * entry point. HitSweepBlock turns a pointer position into a block and the part that was grabbed.
 * TryStartSweepBlockDrag stores a clone of that block and the grab column. UpdateSweepDrag turns
 * pointer travel into a whole-column delta. SweepDragCandidate applies the delta to the clone,
 * which both the drag ghost in DrawSweepOverlays and CommitSweepDrag use; on release,
 * CommitSweepDrag raises the edit event for a click or the change event for a real drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;
using Cursors = System.Windows.Input.Cursors;

namespace ZALNOLIN.App.Rendering;

/// <summary>Hit state for Advanced Sweeps block dragging — the Wave pattern,
/// generalized across layer rows, the Chorus Line row and layer valves.</summary>
public sealed partial class TimelineGridControl : FrameworkElement
{
    /// <summary>
    /// Distance in device-independent units from a block's left or right edge within which a press
    /// resizes the block instead of moving it.
    /// </summary>
    private const double SweepEdgeHitTolerance = 6.0;
    /// <summary>
    /// None means no sweep drag is active; DrawSweepOverlays and CommitSweepDrag read this.
    /// </summary>
    private SweepDragKind _sweepDragKind;
    /// <summary>
    /// Clone of the block as it was at press time, so the candidate is always computed from the
    /// original columns; null when no drag is active.
    /// </summary>
    private AdvancedSweepBlock? _sweepDragBlock;
    /// <summary>
    /// Column under the pointer at press time; the drag delta is measured from this column.
    /// </summary>
    private int _sweepDragGrabCol;
    /// <summary>The display row the drag is drawn on — a valve drag uses its
    /// layer's row.</summary>
    private int _sweepDragRow;
    /// <summary>
    /// Press point, used for the 4-unit travel threshold that separates a click from a drag.
    /// </summary>
    private System.Windows.Point _sweepDragStart;
    /// <summary>
    /// Becomes true once the pointer travels 4 units; if it is still false on release, the gesture
    /// counts as a plain click and opens the edit dialog.
    /// </summary>
    private bool _sweepDragMoved;
    /// <summary>
    /// Whole-column offset from the grab column; only a change in this value triggers a repaint.
    /// </summary>
    private int _sweepDragDelta;
    /// <summary>True when the drag started on a valve row (view only).</summary>
    private bool _sweepDragViewOnly;

    /// <summary>
    /// Raised with the pre-drag clone when the pointer is released without crossing the drag
    /// threshold.
    /// </summary>
    public event Action<AdvancedSweepBlock>? SweepBlockEditRequested;
    /// <summary>
    /// Raised with the moved or resized candidate and a "Move sweep block" or "Resize sweep block"
    /// label; the control never edits the model itself.
    /// </summary>
    public event Action<AdvancedSweepBlock, string>? SweepBlockChangeRequested;
    /// <summary>
    /// Raised with the Id of the block chosen by TryDeleteSweepBlockAtSelection.
    /// </summary>
    public event Action<Guid>? SweepBlockDeleteRequested;

    /// <summary>The block selected in the data model — drawn with a persistent
    /// outline.</summary>
    public Guid? SelectedSweepBlockId { get; set; }

    /// <summary>
    /// True only for a single-row selection on an editable sweeps row; multi-row selections and
    /// view-only rows return false.
    /// </summary>
    public bool SelectionOnSweepsRow
    {
        get
        {
            if (!_advancedSweepsEnabled || _selection is not { } s
                || s.FirstRow != s.LastRow || s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count)
                return false;
            string label = _visibleRows[s.FirstRow].Label;
            return AdvancedSweepsView.IsSweepsRow(label) && !AdvancedSweepsView.IsViewOnlyRow(label);
        }
    }

    /// <summary>
    /// Null when nothing is selected; multi-column selections report their first column.
    /// </summary>
    public int? SelectionFirstCol => _selection?.FirstCol;

    /// <summary>
    /// True when a single-row selection sits on the sweeps header row.
    /// </summary>
    public bool SelectionOnSweepsHeader
    {
        get
        {
            if (!_advancedSweepsEnabled || _selection is not { } s
                || s.FirstRow != s.LastRow || s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count)
                return false;
            return AdvancedSweepsView.IsHeaderRow(_visibleRows[s.FirstRow].Label);
        }
    }

    /// <summary>Owning layer of the selected sweeps lane row (+1), 0 = none.</summary>
    public int SelectionSweepLayer
    {
        get
        {
            if (!_advancedSweepsEnabled || _selection is not { } s
                || s.FirstRow != s.LastRow || s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count)
                return 0;
            // The lane is shifted by one so that 0 can mean "no lane"; lane 0 reports 1 and lane 2
            // reports 3.
            return AdvancedSweepsView.IsLaneRow(_visibleRows[s.FirstRow].Label, out int lane)
                ? lane + 1 : 0;
        }
    }

    /// <summary>
    /// Resolves which block, if any, lies under a point and which part of it was hit. The row is
    /// always set, even when null is returned, and the part stays None when nothing is hit.
    /// </summary>
    private SweepBlockVisual? HitSweepBlock(Point p, out SweepDragKind part, out int row)
    {
        part = SweepDragKind.None;
        row = RowAt(p.Y);
        if (!_advancedSweepsEnabled || row < 0 || row >= _visibleRows.Count) return null;
        string label = _visibleRows[row].Label;
        int col = ColAt(p.X);
        SweepBlockVisual? hit;
        // The header row reports a block from any layer at the column, while a lane row looks only
        // in its own lane.
        if (AdvancedSweepsView.IsHeaderRow(label))
            hit = _sweepsView.BlockAtAnyLayer(col);
        else if (AdvancedSweepsView.IsLaneRow(label, out int lane))
            hit = _sweepsView.BlockAt(lane, col);
        else if (AdvancedSweepsView.IsValveRow(label, out int l2, out int valve))
        {
            // Valve rows skip the edge test, so a block on a valve can only be moved.
            hit = _sweepsView.BlockOnValve(l2, valve, col);
            if (hit is not null) part = SweepDragKind.Move; // valves move only
            return hit;
        }
        else return null;
        if (hit is null) return null;
        // x0 is the left edge of the start column and x1 is the left edge of the column after the
        // end column, which is the block's right edge.
        double x0 = Viewport.ColumnToX(hit.StartCol);
        double x1 = Viewport.ColumnToX(hit.EndCol + 1);
        // The left edge is tested first, so on a block narrower than twice the tolerance a press
        // near both edges resizes from the left.
        part = Math.Abs(p.X - x0) <= SweepEdgeHitTolerance ? SweepDragKind.ResizeLeft
             : Math.Abs(p.X - x1) <= SweepEdgeHitTolerance ? SweepDragKind.ResizeRight
             : SweepDragKind.Move;
        return hit;
    }

    /// <summary>
    /// Picks the hover cursor over a sweep block: a hand for moving, a horizontal-resize arrow near
    /// an edge, and null when the control is read-only or no block is under the pointer.
    /// </summary>
    private Cursor? SweepHoverCursor(Point p)
    {
        if (!_advancedSweepsEnabled || IsReadOnly) return null;
        if (HitSweepBlock(p, out SweepDragKind part, out int row) is null) return null;
        bool valve = row >= 0 && row < _visibleRows.Count
            && AdvancedSweepsView.IsValveRow(_visibleRows[row].Label, out _, out _);
        return part == SweepDragKind.Move || valve ? Cursors.Hand : Cursors.SizeWE;
    }

    /// <summary>
    /// Starts a block drag at the pointer and returns false when the control is read-only or no
    /// block was hit, so the caller can handle the press another way.
    /// </summary>
    private bool TryStartSweepBlockDrag(Point p)
    {
        if (IsReadOnly) return false;
        var hit = HitSweepBlock(p, out SweepDragKind part, out int row);
        if (hit is null) return false;
        // The row index is in range here because HitSweepBlock returns null for rows outside
        // _visibleRows.
        bool view = AdvancedSweepsView.IsValveRow(_visibleRows[row].Label, out _, out _);
        if (view)
        {
            // A valve drag is drawn on its layer's row.
            int hr = _visibleRows.FindIndex(r => r.Label == "ASW Layer " + (hit.Lane + 1));
            // If the layer row is not visible, the drag stays on the valve row.
            if (hr >= 0) row = hr;
        }
        _sweepDragKind = part;
        // The drag works on a clone, so the model block stays untouched until a handler applies
        // the change event.
        _sweepDragBlock = hit.Block.Clone();
        _sweepDragGrabCol = ColAt(p.X);
        _sweepDragRow = row;
        _sweepDragStart = p;
        _sweepDragMoved = false;
        _sweepDragDelta = 0;
        _sweepDragViewOnly = view;
        Cursor = part == SweepDragKind.Move ? Cursors.Hand : Cursors.SizeWE;
        // Selecting the block and the grab cell at press time gives the persistent outline and the
        // selection properties something to report during the drag.
        SelectedSweepBlockId = hit.Block.Id;
        SetSelection(new GridSelection(row, row, _sweepDragGrabCol, _sweepDragGrabCol));
        return true;
    }

    private void UpdateSweepDrag(Point p)
    {
        // Valve-row drags never set the moved flag, so releasing one always opens the edit dialog
        // and no ghost is drawn.
        if (_sweepDragBlock is null || _sweepDragViewOnly) return;
        // After the threshold is crossed, the cursor stays a resize arrow even for a move.
        if (_sweepDragMoved) Cursor = Cursors.SizeWE; // sticky on horizontal travel
        // The threshold uses straight-line distance: a travel of (3,3) has a length of about 4.24
        // and starts the drag, while (2,2) does not.
        if (!_sweepDragMoved && (p - _sweepDragStart).Length < 4.0) return;
        _sweepDragMoved = true;
        // Grab column 10 with the pointer now over column 13 gives a delta of 3.
        int delta = ColAt(p.X) - _sweepDragGrabCol;
        if (delta != _sweepDragDelta)
        {
            _sweepDragDelta = delta;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Builds the block as it would be after the current delta, working on a fresh clone so the
    /// stored original never changes; returns null when no drag is active.
    /// </summary>
    private AdvancedSweepBlock? SweepDragCandidate()
    {
        var src = _sweepDragBlock;
        if (src is null) return null;
        var c = src.Clone();
        switch (_sweepDragKind)
        {
            case SweepDragKind.Move:
                // A move keeps the block's length and stops at column 1. For example, StartCol 3
                // with a delta of -5 gives d = max(-2, -5) = -2, so the block moves to start at
                // column 1.
                int d = Math.Max(1 - src.StartCol, _sweepDragDelta);
                c.StartCol = src.StartCol + d;
                c.EndCol = src.EndCol + d;
                break;
            case SweepDragKind.ResizeRight:
                // Resizing from the right never lets the end pass the start, so the block keeps at
                // least one column.
                c.EndCol = Math.Max(src.StartCol, src.EndCol + _sweepDragDelta);
                break;
            case SweepDragKind.ResizeLeft:
                // Resizing from the left keeps the start between 1 and EndCol. With start 5, end 8
                // and a delta of +6, the start is clamped from 11 to 8.
                c.StartCol = Math.Clamp(src.StartCol + _sweepDragDelta, 1, src.EndCol);
                break;
        }
        return c;
    }

    private void CommitSweepDrag()
    {
        // The drag fields are copied before they are reset, so the control is already idle and
        // repainted without a ghost when the event handlers run.
        var kind = _sweepDragKind;
        var orig = _sweepDragBlock;
        bool moved = _sweepDragMoved;
        var candidate = SweepDragCandidate();
        _sweepDragKind = SweepDragKind.None;
        _sweepDragBlock = null;
        _sweepDragMoved = false;
        _sweepDragDelta = 0;
        _sweepDragViewOnly = false;
        InvalidateVisual();
        // A release with no drag in progress does nothing.
        if (orig is null || candidate is null) return;
        if (!moved) { SweepBlockEditRequested?.Invoke(orig); return; } // plain click → dialog
        // A drag that ends on the original columns, for example one moved away and back, raises no
        // change.
        if (candidate.StartCol == orig.StartCol && candidate.EndCol == orig.EndCol) return;
        SweepBlockChangeRequested?.Invoke(candidate,
            kind == SweepDragKind.Move ? "Move sweep block" : "Resize sweep block");
    }

    /// <summary>The single-row sweeps-row/lane/valve selection range, for copy +
    /// per-block paste; null off the sweeps.</summary>
    public (int FirstCol, int LastCol)? GetSweepSelectionRange()
    {
        // Returns the columns of a single-row selection on an editable sweeps row, with both ends
        // raised to at least 1, so a selection of (0,4) gives (1,4).
        if (!_advancedSweepsEnabled
            || _selection is not { } s || s.FirstRow != s.LastRow
            || s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count
            || !AdvancedSweepsView.IsSweepsRow(_visibleRows[s.FirstRow].Label)
            || AdvancedSweepsView.IsViewOnlyRow(_visibleRows[s.FirstRow].Label))
            return null;
        return (Math.Max(1, s.FirstCol), Math.Max(1, s.LastCol));
    }

    public bool HasMultiColumnSweepSelection
    {
        get
        {
            if (GetSweepSelectionRange() is not { } r) return false;
            // Requires at least two columns: the range (3,3) gives 1 and returns false.
            return r.LastCol - r.FirstCol + 1 >= 2;
        }
    }

    /// <summary>Expands the Chorus Line group so its rows are visible.</summary>
    public void ExpandAdvancedSweepsGroup()
    {
        // Remove returns false when the group is already expanded, which skips the row recompute
        // and the repaint.
        if (!_collapsedGroups.Remove("Chorus Line")) return;
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    public void SelectSweepRange(int startCol, int endCol)
    {
        if (!_advancedSweepsEnabled) return;
        // The group is expanded first so the Chorus Line row exists in _visibleRows; otherwise
        // FindIndex returns -1 and nothing is selected.
        ExpandAdvancedSweepsGroup();
        int row = _visibleRows.FindIndex(r => r.Label == "Chorus Line");
        if (row < 0) return;
        SetSelection(new GridSelection(row, row, startCol, endCol));
        InvalidateVisual();
    }

    private void HandleSweepsPlainClick(int row, int col, string label)
    {
        // Selects only the clicked cell and clears the block selection, so the persistent outline
        // disappears.
        SetSelection(new GridSelection(row, row, col, col));
        SelectedSweepBlockId = null; // a click on empty sweeps deselects the block
        InvalidateVisual();
    }

    /// <summary>
    /// Deletes the sweep block tied to the selection or, when there is no selection, to the hovered
    /// cell. Returns true for any sweeps row, even when nothing is deleted, so the key press is
    /// consumed and does not fall through to model cells.
    /// </summary>
    private bool TryDeleteSweepBlockAtSelection()
    {
        if (!_advancedSweepsEnabled || IsReadOnly) return false;
        if ((_selection ?? (_hoverRow >= 0 && _hoverCol >= 0
            ? new GridSelection(_hoverRow, _hoverRow, _hoverCol, _hoverCol) : null)) is not { } s
            || s.FirstRow != s.LastRow || s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count)
            return false;
        string label = _visibleRows[s.FirstRow].Label;
        if (!AdvancedSweepsView.IsSweepsRow(label)) return false;
        // Candidates are tried in order: first the selected block if it overlaps the selected
        // columns, then the block under the first selected column on a header or lane row, then
        // the selected block wherever it lies.
        var sel = SelectedSweepBlockId is { } id
            ? _sweepsView.Blocks.FirstOrDefault(v => v.Block.Id == id
                && v.StartCol <= s.LastCol && v.EndCol >= s.FirstCol)
            : null;
        sel ??= AdvancedSweepsView.IsHeaderRow(label) ? _sweepsView.BlockAtAnyLayer(s.FirstCol)
            : AdvancedSweepsView.IsLaneRow(label, out int lane) ? _sweepsView.BlockAt(lane, s.FirstCol)
            : null;
        // Also on a selected block whose selection anchors on another row.
        if (sel is null && SelectedSweepBlockId is { } id2)
            sel = _sweepsView.Blocks.FirstOrDefault(v => v.Block.Id == id2);
        if (sel is null) return true; // inside the sweeps UI → swallow; no model cells
        SweepBlockDeleteRequested?.Invoke(sel.Block.Id);
        return true;
    }

    /// <summary>
    /// Valve rows use the view's own valve tooltip; header and lane rows show the tooltip of the
    /// block under the column; any other row, or an empty cell, returns null.
    /// </summary>
    private string? SweepTooltipAt(string label, int col)
    {
        if (AdvancedSweepsView.IsValveRow(label, out int vl, out int vr))
            return _sweepsView.ValveTooltip(vl, vr, col);
        SweepBlockVisual? hit = null;
        if (AdvancedSweepsView.IsHeaderRow(label)) hit = _sweepsView.BlockAtAnyLayer(col);
        else if (AdvancedSweepsView.IsLaneRow(label, out int lane)) hit = _sweepsView.BlockAt(lane, col);
        return hit?.Tooltip;
    }

    // ---- Pending-block + selection outlines (persistent; overlays repaint) ----

    private SweepPending? _sweepPending;
    /// <summary>
    /// Gates every sweeps feature in this class; while it is false, the sweeps view is
    /// AdvancedSweepsView.Empty.
    /// </summary>
    private bool _advancedSweepsEnabled;

    public void SetSweepPending(SweepPending? pending)
    {
        // Skips the repaint when the new pending value equals the current one.
        if (Equals(_sweepPending, pending)) return;
        _sweepPending = pending;
        InvalidateVisual();
    }

    /// <summary>
    /// Freezes a freezable and returns the same instance, so brushes and pens can be frozen inside
    /// field initialisers.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : System.Windows.Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>Overlay pass: pending-block outlines, the persistent selected
    /// block outline and the move ghost.</summary>
    private void DrawSweepOverlays(DrawingContext dc)
    {
        if (!_advancedSweepsEnabled) return;
        // Each row is drawn at its index in _visibleRows times the row height.
        double row = Viewport.RowHeight;
        var pending = _sweepPending;
        if (pending is not null)
        {
            double px = Viewport.PixelsPerColumn;
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // The Chorus Line outline is drawn whenever that row is visible, whatever the layer.
            int chorus = _visibleRows.FindIndex(r => r.Label == "Chorus Line");
            if (chorus >= 0)
                AdvancedSweepsWpfPainter.DrawPending(dc, pending.Effect,
                    pending.StartCol, pending.EndCol, header: true,
                    y: chorus * row, rowHeight: row, headerWidth: Viewport.HeaderWidth,
                    pxPerCol: px, scrollColumn: Viewport.ScrollColumn, pixelsPerDip);
            // While a block is being edited, only its own lane shows the outline.
            int? editingLane = pending.EditingId is { } eid ? _sweepsView.Blocks
                .FirstOrDefault(v => v.Block.Id == eid)?.Lane : null;
            // Layer is 1-based and 0 means no layer. It is used only if it is within the lane
            // count and that lane has sweeps content; otherwise it becomes -1.
            int pendingLane = pending.Layer > 0 && pending.Layer - 1 < _sweepsView.LaneCount
                && LaneHasSweepsContent(pending.Layer - 1)
                ? pending.Layer - 1 : -1;
            // Draws at most one lane outline. With a valid pending lane, the loop jumps straight
            // to it and stops there, even if its row is hidden. Without one, it uses the first
            // lane that has content and a visible row, limited to the edited block's lane while a
            // block is being edited.
            for (int lane = 0; lane < _sweepsView.LaneCount; lane++)
            {
                if (pendingLane >= 0) lane = pendingLane;
                if (pendingLane < 0 && editingLane is { } editLane && lane != editLane) continue;
                int r2 = _visibleRows.FindIndex(r => r.Label == "ASW Layer " + (lane + 1));
                if (pendingLane < 0 && (!LaneHasSweepsContent(lane) || r2 < 0)) continue;
                if (r2 < 0) break;
                AdvancedSweepsWpfPainter.DrawPending(dc, pending.Effect,
                    pending.StartCol, pending.EndCol, header: false,
                    y: r2 * row, rowHeight: row, headerWidth: Viewport.HeaderWidth,
                    pxPerCol: px, scrollColumn: Viewport.ScrollColumn, pixelsPerDip);
                break;
            }
        }

        if (SelectedSweepBlockId is { } id
            && _sweepsView.Blocks.FirstOrDefault(v => v.Block.Id == id) is { } selected)
        {
            // The left edge is clamped to the header width so a block scrolled partly off the left
            // does not draw over the row headers; if the right edge ends up at or before it,
            // nothing is drawn.
            double x0 = Math.Max(Viewport.HeaderWidth, Viewport.ColumnToX(selected.StartCol));
            double x1 = Viewport.ColumnToX(selected.EndCol + 1);
            if (x1 > x0)
            {
                // The selection outline covers the Chorus Line row, the block's layer row and one
                // row for each of its valves; rows that are not visible are skipped.
                var rows = new List<string> { "Chorus Line",
                    "ASW Layer " + (selected.Lane + 1) };
                rows.AddRange(selected.Block.Valves.Valves.Select(v => $"ASW Valve {v} {selected.Lane + 1}"));
                foreach (string label2 in rows)
                {
                    int y = _visibleRows.FindIndex(r => r.Label == label2);
                    // Valve outlines are three row heights tall minus 2 and all others are one row
                    // minus 2; with a row height of 20 that gives 58 and 18.
                    double h2 = AdvancedSweepsView.IsValveRow(label2, out _, out _)
                        ? row * 3 - 2 : row - 2;
                    if (y >= 0) dc.DrawRectangle(null, SweepSelectionPen,
                        new Rect(x0, y * row + 0.5, x1 - x0, h2));
                }
            }
        }

        // The ghost appears only after the drag threshold is crossed, and it is drawn on the
        // stored drag row using the same candidate that the commit will raise.
        if (_sweepDragKind != SweepDragKind.None && _sweepDragMoved)
        {
            var cand = SweepDragCandidate();
            if (cand is not null && _sweepDragRow >= 0)
            {
                double x0 = Math.Max(Viewport.HeaderWidth, Viewport.ColumnToX(cand.StartCol));
                double x1 = Viewport.ColumnToX(cand.EndCol + 1);
                if (x1 > x0)
                    dc.DrawRectangle(SweepGhostFill, SweepGhostPen,
                        new Rect(x0, _sweepDragRow * row + 0.5, x1 - x0, row - 2));
            }
        }
    }

    // ---- Grid state ----

    private FormattedText? _caretExpanded;
    private FormattedText? _caretCollapsed;
    private bool _isDragSelecting;
    private System.Windows.Point _mouseDownPoint;
    private int _dragAnchorRow;
    private int _dragAnchorCol;
    private GridSelection? _selection;
    private DispatcherTimer? _dragEdgeScrollTimer;
    private int _dragEdgeScrollDirection;
    private System.Windows.Point _lastDragMousePosition;
    private const double EdgeScrollZonePx = 32.0;
    private const double EdgeScrollColumnsPerTick = 2.0;
    /// <summary>
    /// Holds the last queued hover update so that ScheduleHoverUpdate can abort it before queueing
    /// a newer one.
    /// </summary>
    private DispatcherOperation? _pendingHoverUpdate;
    private MoveDragKind _moveDragKind;
    private int _moveDragRow;
    private int _moveDragSrcCol;
    private int _moveDragWaterLevel;
    private string? _moveDragHex;
    private bool _rearrangeModeActive;
    private RetimeScope _rearrangeScope;
    private bool _rearrangeDragActive;
    private int _rearrangeDragAnchorCol;
    private int _rearrangeDragFromCol;
    private int _rearrangeDragToCol;
    private int _rearrangeDragDeltaCols;
    private int _waveResizeStartCol;
    private int _waveResizeEndCol;
    private int _lightingEffectsResizeStartCol;
    private int _lightingEffectsResizeEndCol;
    private int _chaseResizeStartCol;
    private int _chaseResizeEndCol;
    private int _gradientResizeStartCol;
    private int _gradientResizeEndCol;
    private int _fadeResizeStartCol;
    private int _fadeResizeEndCol;
    private const double WaveResizeHitToleranceX = 6.0;
    private Show? _showModel;
    private bool _isReadOnly;
    private bool _suppressHoverTracking;
    private const string SweepParentLabel = "Sweep Controls";
    private const string NotesRowLabel = "WATER | Notes";
    private const string SelectionRowLabel = "Selection";
    private int? _pickStartCol;
    private int _pickHoverCol;
    private const double PickMenuItemWidth = 118;
    private const double PickMenuItemHeight = 26;
    private bool _pickMenuDismissed;
    private bool _paletteColorPending;
    private const double BounceBlendLoopHoldSeconds = 2.0;
    private const double FlashPulseSeconds = 0.15;
    private ClipboardBlock? _clipboard;
    private ClipboardBlock? _rangeClipboard;
    private RangeMode _rangeMode;
    private int? _rangeStartCol;
    private int? _rangeHoverCol;
    private IReadOnlyList<(int, int)>? _ownershipBands;
    private Show? _ownershipBandsShow;
    private (int, int)? _ideaHighlight;
    private int _waveMoveStartCol;
    private int _waveMoveEndCol;
    private int _waveMoveGrabCol;
    private int _waveMoveDelta;
    private bool _waveMoveMoved;
    private const double RearrangeDoneBadgeWidth = 40.0;
    private const double RearrangeDoneBadgeHeight = 15.0;
    private const double RearrangeDoneBadgeMarginRight = 6.0;
    private const double Wave2EdgeHitTolerance = 6.0;
    private bool _wave2Enabled;
    private Wave2DragKind _wave2DragKind;
    private Wave2Block? _wave2DragBlock;
    private int _wave2DragGrabCol;
    private int _wave2DragRow;
    private System.Windows.Point _wave2DragStart;
    private bool _wave2DragMoved;
    private int _wave2DragDelta;
    private Wave2PendingBlock? _wave2Pending;

    /// <summary>Diagonal grey stripes, repeating every 8px.</summary>
    private static Brush BuildHatchBrush()
    {
        // Absolute mapping from (0,0) to (8,8) with Repeat spread gives the stripe period. The
        // doubled stops at 0.5 make a hard switch between the two greys instead of a gradient.
        var brush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(8, 8),
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
        };
        var light = Color.FromRgb(122, 122, 122);
        var dark = Color.FromRgb(90, 90, 90);
        brush.GradientStops.Add(new GradientStop(light, 0));
        brush.GradientStops.Add(new GradientStop(light, 0.5));
        brush.GradientStops.Add(new GradientStop(dark, 0.5));
        brush.GradientStops.Add(new GradientStop(dark, 1));
        brush.Freeze();
        return brush;
    }

    public AdvancedSweepsView SweepsView => _sweepsView;

    public bool AdvancedSweepsEnabled => _advancedSweepsEnabled;

    /// <summary>
    /// Switching the feature off swaps in the empty view, so lane counts and block lookups see no
    /// blocks. The rows are recomputed because the sweeps rows appear or disappear.
    /// </summary>
    public void SetAdvancedSweeps(bool enabled, AdvancedSweepsView view)
    {
        _advancedSweepsEnabled = enabled;
        _sweepsView = enabled ? view : AdvancedSweepsView.Empty;
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    /// <summary>
    /// Upper bound on the row count: the layout rows plus one, plus 3 and 64 per lane when sweeps
    /// are on, plus 3 for Wave2. For example, two lanes add 3 + 128 = 131 rows.
    /// </summary>
    public int MaxRowCount => GridLayout.Rows.Count + 1
        + (_advancedSweepsEnabled ? 3 + _sweepsView.LaneCount * 64 : 0)
        + (_wave2Enabled ? 3 : 0);

    public IReadOnlyList<DisplayRow> VisibleRows => _visibleRows;

    public IReadOnlySet<string> CollapsedSections => _collapsedSections;

    public IReadOnlySet<string> CollapsedGroups => _collapsedGroups;

    internal void ExpandAllGroupsForBenchmark()
    {
        // Only the row list is rebuilt here; no repaint is requested.
        _collapsedGroups.Clear();
        RecomputeVisibleRows();
    }

    /// <summary>
    /// Aborts any hover update still queued, so rapid mouse moves run only the latest action, at
    /// Render priority.
    /// </summary>
    private void ScheduleHoverUpdate(Action action)
    {
        _pendingHoverUpdate?.Abort();
        _pendingHoverUpdate = Dispatcher.BeginInvoke(DispatcherPriority.Render, action);
    }

    public Show? Show
    {
        get => _showModel;
        set
        {
            _showModel = value;
            // Replacing the show rebuilds the visible rows but does not request a repaint.
            RecomputeVisibleRows();
        }
    }

    public TimelineViewport Viewport { get; }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            _isReadOnly = value;
            // A read-only grid stops receiving mouse hits and keyboard focus; the sweep drag and
            // delete paths also check the flag.
            IsHitTestVisible = !value;
            Focusable = !value;
        }
    }

    public UndoHistory? History { get; set; }

    public string? AudioFilePath { get; set; }

    public double? PlayheadColumn { get; set; }

    public bool IsPlaying { get; set; }

    public bool SuppressHoverTracking
    {
        get => _suppressHoverTracking;
        set
        {
            // Same-value sets return early; turning suppression on closes any open hover tooltip
            // and repaints.
            if (_suppressHoverTracking == value) return;
            _suppressHoverTracking = value;
            if (value)
            {
                _hoverToolTip.IsOpen = false;
                InvalidateVisual();
            }
        }
    }

    public string? CurrentColor { get; set; }

    public bool PaintOnClick { get; set; }

    public IReadOnlyDictionary<string, string>? ColorNames { get; set; }

    public int CellsDrawnLastRender { get; private set; }

    public event Action<string, int, System.Windows.Point>? WaterCellClicked;
    public event Action<string>? EditBlocked;

    public bool EyedropperActive { get; set; }

    public event Action<string>? ColorPicked;
    public event Action<string, int>? WaveStartMarkerClicked;
    public event Action? WaveSelectionCompleted;
    public event Action? ChaseSelectionCompleted;
    public event Action<string, int>? LightingEffectsStartMarkerClicked;
    public event Action<string, int>? ChaseStartMarkerClicked;
    public event Action<string, int, System.Windows.Point>? SweepCellClicked;
    public event Action<int>? NoteCellClicked;
    public event Action? NotesChanged;

    private readonly HashSet<string> _collapsedGroups = new(GridLayout.DefaultCollapsedGroups);
    private readonly HashSet<string> _collapsedSections = new();
    private List<DisplayRow> _visibleRows = new();
    private AdvancedSweepsView _sweepsView = AdvancedSweepsView.Empty;
    /// <summary>
    /// Formatted label text is cached per combination of text, typeface, size and brush.
    /// </summary>
    private readonly Dictionary<(string, Typeface, double, Brush), FormattedText> _labelTextCache = new();
    private readonly Dictionary<string, SolidColorBrush> _cellBrushCache = new();
    /// <summary>
    /// -1 means no anchor; the same convention applies to the hover row and column below.
    /// </summary>
    private int _selectionAnchorRow = -1;
    private int _selectionAnchorCol = -1;
    private int _hoverRow = -1;
    private int _hoverCol = -1;
    private readonly System.Windows.Controls.ToolTip _hoverToolTip = new() { Placement = PlacementMode.Mouse };
    private int _moveDragTargetCol = -1;

    public bool RightClickDeleteEnabled { get; set; } = true;

    public bool ShowNotes { get; set; } = true;

    private int _pickMenuHoverItem = -1;

    public int IdeaMaxCols { get; set; } = int.MaxValue;

    private Wave2View _wave2Layers = Wave2View.Empty;

    /// <summary>
    /// Builds the row list once before any show is set and repaints whenever the viewport raises
    /// Changed.
    /// </summary>
    public TimelineGridControl(TimelineViewport viewport)
    {
        Viewport = viewport;
        ClipToBounds = true;
        Focusable = true;
        ToolTip = _hoverToolTip;
        RecomputeVisibleRows();
        Viewport.Changed += OnViewportChanged;
    }

    private void OnViewportChanged() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Rendering is skipped while the control has no area.
        if (width <= 0 || height <= 0) return;
        // The count of cells drawn by the static pass is kept in CellsDrawnLastRender, and the
        // live overlays are painted on top afterwards.
        CellsDrawnLastRender = DrawStaticContent(dc, width, height);
        DrawLiveOverlays(dc, width, height);
    }
}
