/*
 * Turns mouse movement and left-button release over the timeline grid into edits: range picking,
 * pattern picking, drag-selection, segment resizes and moves, rearrange drags, cursor shape and
 * hover tooltips. OnMouseMove checks these modes in a fixed order and stops at the first one that
 * applies. Active drags hand the pointer to ProcessDragMove, which keeps only a clamped target
 * column in _moveDragTargetCol until OnMouseLeftButtonUp commits the drag. Near the left or right
 * edge, a 50 ms DispatcherTimer scrolls the viewport and replays _lastDragMousePosition, so a drag
 * keeps extending while the mouse is still. Tooltip text comes from scanning the show's cells
 * under the hovered row and column.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    /// <summary>Applies a mouse move to whichever sweep, wave, resize or move drag is
    /// in progress; returns false when none is.</summary>
    private bool ProcessDragMove(Point p)
    {
        // Sweep and Wave2 drags are checked before any _moveDragKind, so they win if more than one
        // kind is set; OnMouseLeftButtonUp uses the same order.
        if (_sweepDragKind != SweepDragKind.None)
        {
            UpdateSweepDrag(p);
            return true;
        }
        if (_wave2DragKind != Wave2DragKind.None)
        {
            UpdateWave2Drag(p);
            return true;
        }
        if (_moveDragKind == MoveDragKind.WaveMove)
        {
            UpdateWaveMove(p);
            return true;
        }
        if (_moveDragKind == MoveDragKind.WaveResizeRight)
        {
            // A right resize keeps the target between the segment's start column and the limit
            // from Show. For example, start 10, limit 30 and mouse over column 40 give 30, while
            // the mouse over column 5 gives 10. With no Show, the limit equals the start, which
            // pins the target there.
            int maxCol = Show is null ? _waveResizeStartCol : Show.MaxWaveResizeCol("Wave", _waveResizeStartCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), _waveResizeStartCol, maxCol));
        }
        if (_moveDragKind == MoveDragKind.WaveResizeLeft)
        {
            // A left resize is the mirror case: the target stays between the lower limit (0 with
            // no Show) and the segment's end column.
            int minCol = Show is null ? 0 : Show.MinWaveResizeCol("Wave", _waveResizeEndCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), minCol, _waveResizeEndCol));
        }
        if (_moveDragKind == MoveDragKind.LightingEffectsResizeRight)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int maxCol = Show is null ? _lightingEffectsResizeStartCol : Show.MaxLightingEffectsResizeCol(row, _lightingEffectsResizeStartCol);
            // When the cell at the start column reports an effect end, the upper limit is
            // tightened further by the lighting-effect selection bound for that end column.
            if (Show?.GetCell(row, _lightingEffectsResizeStartCol)?.LightingEffectsEnd is int effectEnd)
                maxCol = System.Math.Min(maxCol, MaxLightingEffectsSelectionCol(row, effectEnd, forward: true));
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), _lightingEffectsResizeStartCol, maxCol));
        }
        if (_moveDragKind == MoveDragKind.LightingEffectsResizeLeft)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int minCol = Show is null ? 0 : Show.MinLightingEffectsResizeCol(row, _lightingEffectsResizeEndCol);
            // For a left resize, the lower limit is raised to the toStart: false bound of the
            // effect's start column whenever that cell reports one.
            if (Show?.GetCell(row, _lightingEffectsResizeEndCol)?.LightingEffectsStart is int effectStart)
                minCol = System.Math.Max(minCol, MaxLightingEffectsSelectionCol(row, effectStart, forward: false));
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), minCol, _lightingEffectsResizeEndCol));
        }
        if (_moveDragKind == MoveDragKind.ChaseResizeRight)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int maxCol = Show is null ? _chaseResizeStartCol : Show.MaxChaseResizeCol(row, _chaseResizeStartCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), _chaseResizeStartCol, maxCol));
        }
        if (_moveDragKind == MoveDragKind.ChaseResizeLeft)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int minCol = Show is null ? 0 : Show.MinChaseResizeCol(row, _chaseResizeEndCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), minCol, _chaseResizeEndCol));
        }
        if (_moveDragKind == MoveDragKind.GradientResizeRight)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int maxCol = Show is null ? _gradientResizeStartCol : Show.MaxGradientResizeCol(row, _gradientResizeStartCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), _gradientResizeStartCol, maxCol));
        }
        if (_moveDragKind == MoveDragKind.GradientResizeLeft)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int minCol = Show is null ? 0 : Show.MinGradientResizeCol(row, _gradientResizeEndCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), minCol, _gradientResizeEndCol));
        }
        if (_moveDragKind == MoveDragKind.FadeResizeRight)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int maxCol = Show is null ? _fadeResizeStartCol : Show.MaxFadeResizeCol(row, _fadeResizeStartCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), _fadeResizeStartCol, maxCol));
        }
        if (_moveDragKind == MoveDragKind.FadeResizeLeft)
        {
            string row = _visibleRows[_moveDragRow].Label;
            int minCol = Show is null ? 0 : Show.MinFadeResizeCol(row, _fadeResizeEndCol);
            return SetMoveDragTarget(System.Math.Clamp(ColAt(p.X), minCol, _fadeResizeEndCol));
        }
        // Any other move-drag kind only keeps the target column non-negative; there is no upper
        // clamp.
        if (_moveDragKind != MoveDragKind.None)
            return SetMoveDragTarget(System.Math.Max(0, ColAt(p.X)));
        return false;

        // Redraws only when the target column actually changes, so small moves inside one column
        // cost nothing. It always returns true, which tells the caller that a drag consumed this
        // move.
        bool SetMoveDragTarget(int target)
        {
            if (target != _moveDragTargetCol)
            {
                _moveDragTargetCol = target;
                InvalidateVisual();
            }
            return true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The modes below are checked in order. Range mode and pick mode return early. Hover
        // tracking does not return, so it runs alongside the drag handling that follows.
        var p = e.GetPosition(this);
        if (RangeModeActive)
        {
            // Range mode records the pointer for the auto-scroll timer and redraws only when the
            // hovered column changes.
            _lastDragMousePosition = p;
            UpdateDragEdgeAutoScroll(ComputeDragEdgeScrollDirection(p));
            int col = ColAt(p.X);
            if (col != _rangeHoverCol)
            {
                _rangeHoverCol = col;
                InvalidateVisual();
            }
            return;
        }
        if (_pickStartCol is not null && Show is not null)
        {
            if (PickMenuVisible)
            {
                // While the pointer is over a pick-menu item, the pick hover column is left as it
                // was, so hovering the menu does not move the picked range.
                int item = PickMenuItemAt(p);
                if (item != _pickMenuHoverItem)
                {
                    _pickMenuHoverItem = item;
                    InvalidateVisual();
                }
                if (item >= 0)
                    return;
            }
            _lastDragMousePosition = p;
            UpdateDragEdgeAutoScroll(ComputeDragEdgeScrollDirection(p));
            // The hovered column is clamped to [0, TotalCols - 1], and to 0 when the show has no
            // columns.
            int col = System.Math.Clamp(ColAt(p.X), 0, System.Math.Max(0, Show.TotalCols - 1));
            if (col != _pickHoverCol)
            {
                _pickHoverCol = col;
                // A pick span wider than two columns dismisses the pick menu. For example, start
                // 10 and hover 12 give a span of 3, which sets _pickMenuDismissed.
                if (System.Math.Abs(col - _pickStartCol.Value) + 1 > 2)
                    _pickMenuDismissed = true;
                InvalidateVisual();
            }
            return;
        }
        if (!IsPlaying && !SuppressHoverTracking)
        {
            // Hover tracking applies only over the grid area. Its work is passed to
            // ScheduleHoverUpdate and runs only when the hovered cell changes.
            if (p.X > Viewport.HeaderWidth)
            {
                int row = RowAt(p.Y);
                int col = ColAt(p.X);
                if (row != _hoverRow || col != _hoverCol)
                {
                    _hoverRow = row;
                    _hoverCol = col;
                    ScheduleHoverUpdate(() =>
                    {
                        UpdateHoverTooltip();
                        InvalidateVisual();
                    });
                }
            }
            else if (_hoverRow != -1)
            {
                // Moving onto the header closes the tooltip once; the -1 check stops repeated
                // closes while the pointer stays on the header.
                _hoverRow = _hoverCol = -1;
                ScheduleHoverUpdate(() =>
                {
                    _hoverToolTip.IsOpen = false;
                    InvalidateVisual();
                });
            }
        }
        // Every drag that ProcessDragMove handles also feeds the edge auto-scroll, so resizes and
        // moves can run past the visible columns.
        if (ProcessDragMove(p))
        {
            _lastDragMousePosition = p;
            UpdateDragEdgeAutoScroll(ComputeDragEdgeScrollDirection(p));
            return;
        }
        //Stretches a live rearrange-drag preview; any drag handled by
        // ProcessDragMove above takes precedence.
        if (_rearrangeDragActive)
        {
            // The delta is measured from the column where the rearrange began. The lower bound 1 -
            // fromCol keeps fromCol + delta at 1 or more. For example, fromCol 5 gives a lower
            // bound of -4, so the block cannot land below column 1.
            int colDelta = ColAt(p.X) - _rearrangeDragAnchorCol;
            int lower = 1 - _rearrangeDragFromCol;
            int clamped = System.Math.Max(colDelta, lower);   // no upper bound: never clamped toward the right edge
            if (clamped != _rearrangeDragDeltaCols) { _rearrangeDragDeltaCols = clamped; InvalidateVisual(); }
            return;
        }
        // Cursor precedence: eyedropper, sweep hover, Wave2 hover, any segment edge (resize
        // arrows), wave body (hand), then the default arrow.
        if (EyedropperActive)
            Cursor = Cursors.Cross;
        else
            Cursor = SweepHoverCursor(p) ?? Wave2HoverCursor(p) ?? ((HitTestWaveEdge(p) is not null
                         || HitTestLightingEffectsEdge(p) is not null
                         || HitTestChaseEdge(p) is not null
                         || HitTestGradientEdge(p) is not null
                         || HitTestFadeEdge(p) is not null) ? Cursors.SizeWE : (HitTestWaveBody(p) is not null ? Cursors.Hand : Cursors.Arrow));
        // The cursor is updated even during drag-selection; only the selection extension below
        // depends on _isDragSelecting.
        if (!_isDragSelecting) return;
        _lastDragMousePosition = p;
        UpdateDragEdgeAutoScroll(ComputeDragEdgeScrollDirection(p));
        ExtendDragSelectionTo(p);
        InvalidateVisual();
    }

    /// <summary>Shift-click: extends the selection from the anchor (kept when it lies
    /// inside <paramref name="current"/>, otherwise the first cell of
    /// <paramref name="current"/>) to the clicked cell.</summary>
    private bool TryExtendSelectionTo(Point p, GridSelection current)
    {
        // Clicks on the header, on an empty grid, or with no show are not handled here, so the
        // caller can fall back to its own click handling.
        if (Show is null || _visibleRows.Count == 0 || p.X <= Viewport.HeaderWidth)
            return false;
        int row = RowAt(p.Y);
        if (row < 0 || row >= _visibleRows.Count)
            return false;
        //Sweeps: the parent row is view-only, so Shift+click on it must not
        // change the selection; bail before SetSelection ever sees this row.
        if (_advancedSweepsEnabled && AdvancedSweepsView.IsViewOnlyRow(_visibleRows[row].Label))
            return false;
        // The anchor is kept only when it lies inside the current selection. For example, anchor
        // (2,5) inside rows 1–3 and columns 4–8 is kept; otherwise the selection's top-left cell
        // becomes the new anchor.
        bool keepAnchor = _selectionAnchorRow >= current.FirstRow && _selectionAnchorRow <= current.LastRow
            && _selectionAnchorCol >= current.FirstCol && _selectionAnchorCol <= current.LastCol;
        int anchorRow = keepAnchor ? _selectionAnchorRow : current.FirstRow;
        int anchorCol = keepAnchor ? _selectionAnchorCol : current.FirstCol;
        int col = System.Math.Clamp(ColAt(p.X), 0, System.Math.Max(0, Show.TotalCols - 1));
        // Within a lighting row the
        // column is clamped to the anchor's own effect's bounds (same rule the
        // drag-select `ExtendDragSelectionTo` below applies).
        if (anchorRow >= 0 && anchorRow < _visibleRows.Count && IsLightingEffectsRow(_visibleRows[anchorRow].Label))
        {
            string lightingRow = _visibleRows[anchorRow].Label;
            // The toStart: false result is the lower bound and the toStart: true result is the
            // upper bound for the column.
            col = System.Math.Clamp(col,
                MaxLightingEffectsSelectionCol(lightingRow, anchorCol, forward: false),
                MaxLightingEffectsSelectionCol(lightingRow, anchorCol, forward: true));
        }
        // The anchor is stored back so that a following Shift-click extends from the same cell.
        _selectionAnchorRow = anchorRow;
        _selectionAnchorCol = anchorCol;
        SetSelection(new GridSelection(anchorRow, row, anchorCol, col));
        // Both events can fire for one selection. Each is raised only when its range getter finds
        // a matching selection.
        if (GetWaveSelectionRange() is not null)
            WaveSelectionCompleted?.Invoke();
        if (GetChaseSelectionRange() is not null)
            ChaseSelectionCompleted?.Invoke();
        InvalidateVisual();
        return true;
    }

    private void ExtendDragSelectionTo(Point p)
    {
        // The row is clamped into the visible rows. The column only has a floor of 0, so a drag
        // past the last column is left for SetSelection to handle.
        int row = System.Math.Clamp(RowAt(p.Y), 0, System.Math.Max(0, _visibleRows.Count - 1));
        int col = System.Math.Max(0, ColAt(p.X));
        // Within a lighting row the
        // column is clamped to the anchor's own effect's bounds.
        if (_dragAnchorRow >= 0 && _dragAnchorRow < _visibleRows.Count
            && IsLightingEffectsRow(_visibleRows[_dragAnchorRow].Label))
        {
            string lightingRow = _visibleRows[_dragAnchorRow].Label;
            col = System.Math.Clamp(col,
                MaxLightingEffectsSelectionCol(lightingRow, _dragAnchorCol, forward: false),
                MaxLightingEffectsSelectionCol(lightingRow, _dragAnchorCol, forward: true));
        }
        // The selection always runs from the drag anchor to the pointer cell, whichever side of
        // the anchor the pointer is on.
        SetSelection(new GridSelection(_dragAnchorRow, row, _dragAnchorCol, col));
    }

    /// <summary>How many grid columns the viewport currently shows.</summary>
    private double VisibleColumnCount() => System.Math.Max(1.0, (ActualWidth - Viewport.HeaderWidth) / Viewport.PixelsPerColumn);

    /// <returns>-1 = near the left edge, 1 = near the right edge, 0 = neither.</returns>
    private int ComputeDragEdgeScrollDirection(Point p)
    {
        // With no show there is nothing to scroll, so the edge zones are inactive.
        if (Show is null)
            return 0;
        // Scrolling left is offered only while some columns are scrolled off to the left.
        if (p.X < Viewport.HeaderWidth + EdgeScrollZonePx && Viewport.ScrollColumn > 0)
            return -1;
        // The largest scroll position leaves the last column at the right edge. For example, 600
        // total columns and 100 visible give 500.
        double maxScroll = System.Math.Max(0.0, Show.TotalCols - VisibleColumnCount());
        if (p.X > ActualWidth - EdgeScrollZonePx && Viewport.ScrollColumn < maxScroll)
            return 1;
        return 0;
    }

    /// <summary>Starts/stops the drag edge auto-scroll timer to match the
    /// required direction (-1/0/1).</summary>
    private void UpdateDragEdgeAutoScroll(int direction)
    {
        // Repeated moves inside the same edge zone leave the running timer alone instead of
        // restarting it.
        if (direction == _dragEdgeScrollDirection)
            return;
        _dragEdgeScrollDirection = direction;
        if (direction == 0)
        {
            _dragEdgeScrollTimer?.Stop();
            return;
        }
        // The timer is created lazily and reused. Each tick scrolls two columns, so a held edge
        // moves about 40 columns per second.
        _dragEdgeScrollTimer ??= new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(50) };
        _dragEdgeScrollTimer.Tick -= TickDragEdgeAutoScroll;   // never double-subscribe across repeated start/stop cycles
        _dragEdgeScrollTimer.Tick += TickDragEdgeAutoScroll;
        _dragEdgeScrollTimer.Start();
    }

    /// <summary>One step of the drag edge auto-scroll timer: scrolls the
    /// viewport, then re-applies the last known mouse position so the selection
    /// keeps growing with the mouse stationary at the edge. Stops itself once no
    /// drag, pick or range selection is active any more.</summary>
    private void TickDragEdgeAutoScroll(object? sender, System.EventArgs e)
    {
        // Because && binds tighter than ||, the timer stops when no drag-selection,
        // edge-scrollable drag, range mode or pick is active, or when the direction is 0, or when
        // there is no show.
        if (!_isDragSelecting && !IsEdgeScrollableDragActive && !RangeModeActive && _pickStartCol is null
            || _dragEdgeScrollDirection == 0
            || Show is null)
        {
            _dragEdgeScrollDirection = 0;
            _dragEdgeScrollTimer?.Stop();
            return;
        }
        double maxScroll = System.Math.Max(0.0, Show.TotalCols - VisibleColumnCount());
        // The new scroll position is clamped to [0, maxScroll], so the last tick before an end
        // lands exactly on that end.
        Viewport.ScrollColumn = System.Math.Clamp(
            Viewport.ScrollColumn + _dragEdgeScrollDirection * 2.0,
            0, maxScroll);
        // After scrolling, the same screen point now lies over a different column. Replaying it
        // through the active mode's handler moves the selection, hover or drag target with the
        // scroll.
        if (_isDragSelecting)
        {
            ExtendDragSelectionTo(_lastDragMousePosition);
        }
        else if (RangeModeActive)
        {
            _rangeHoverCol = ColAt(_lastDragMousePosition.X);
        }
        else if (_pickStartCol is not null)
        {
            _pickHoverCol = System.Math.Clamp(
                ColAt(_lastDragMousePosition.X), 0, System.Math.Max(0, Show.TotalCols - 1));
        }
        else
        {
            ProcessDragMove(_lastDragMousePosition);
        }
        InvalidateVisual();
    }

    /// <summary>Resolves the hover tooltip for the cell under the cursor:
    /// the color on a lighting cell, or wave-block timing on a multi-column wave
    /// segment.</summary>
    private void UpdateHoverTooltip()
    {
        // The first branch whose row test matches picks the tooltip. Lighting rows are checked
        // before the sweep, wave, effect, chase, Wave2 and notes rows.
        string? tip = null;
        var show = Show;
        if (show is not null && _hoverRow >= 0 && _hoverRow < _visibleRows.Count)
        {
            string label = _visibleRows[_hoverRow].Label;
            if (IsLightingRow(label))
            {
                var cell = show.GetCell(label, _hoverCol);
                // The stored colour takes precedence over the visual colour; a cell with neither
                // shows no tooltip.
                string? colorCode = cell?.Color ?? cell?.VisualColor;
                if (colorCode is not null)
                    tip = FormatColorTooltip(colorCode);
            }
            else if (label == SweepParentLabel)
            {
                tip = FormatSweepTooltip(show, _hoverCol);
            }
            else if (IsWaveRow(label))
            {
                var waveCell = show.GetCell(label, _hoverCol);
                // Inside a wave segment, the configuration is read from the segment's start cell
                // and the length is end - start + 1. For example, 10..34 gives 25 columns, shown
                // as 0:02.5.
                if (waveCell is { WaveStart: int ws, WaveEnd: int we })
                {
                    var config = show.GetCell(label, ws)?.WaveConfig;
                    tip = config is not null
                        ? FormatWaveTooltip(config, we - ws + 1)
                        : FormatWaveDuration(we - ws + 1);
                }
                else if (WaveIndividualValves.ContainsToken(waveCell?.WaveCtl))
                {
                    // Valve indices are shown one-based, so token index 0 reads as "Valve 1".
                    tip = string.Join(", ", WaveIndividualValves.ParseTokens(waveCell!.WaveCtl)
                        .Select(t => $"Valve {t.Valve + 1}: {(t.On ? "ON" : "OFF")}"));
                }
            }
            else if (IsLightingEffectsRow(label))
            {
                // Only a cell that carries both the start and the end of an effect gets a tooltip:
                // its duration, plus the effect description when one is present.
                if (show.GetCell(label, _hoverCol) is { LightingEffectsStart: int les, LightingEffectsEnd: int lee })
                {
                    tip = FormatWaveDuration(lee - les + 1);
                    // Name the effect, since
                    // the (color, left %, right %) triple no longer identifies a
                    // specific file-format effect type.
                    string? effectDescription = show.GetCell(label, _hoverCol)!.LightingEffectsConfig?.Description;
                    if (effectDescription is { Length: > 0 })
                        tip += " — " + effectDescription;
                }
            }
            else if (IsChaseRow(label))
            {
                // The step count comes from the configuration on the chase's start cell, not from
                // the hovered cell.
                if (show.GetCell(label, _hoverCol) is { ChaseStart: int cs, ChaseEnd: int ce })
                {
                    tip = FormatWaveDuration(ce - cs + 1);
                    var config = show.GetCell(label, cs)?.ChaseConfig;
                    if (config is not null)
                        tip += $" — {config.Steps.Count} step(s)";
                }
            }
            else if (AdvancedSweepsView.IsSweepsRow(label))
            {
                tip = SweepTooltipAt(label, _hoverCol);
            }
            else if (_wave2Enabled && Wave2View.IsLayerRow(label))
            {
                tip = Wave2TooltipAt(label, _hoverCol);
            }
            else if (label == NotesRowLabel && show.Notes.TryGetValue(_hoverCol, out string? note))
            {
                tip = note;
            }
        }
        if (tip is null)
        {
            _hoverToolTip.IsOpen = false;
            return;
        }
        _hoverToolTip.Content = tip;
        // The tooltip is closed before it is reopened, so it opens again with the new text instead
        // of keeping its earlier state.
        _hoverToolTip.IsOpen = false;
        _hoverToolTip.IsOpen = true;
    }

    /// <summary>The ZALNOLIN color name
    /// followed by the hex code it resolves to, or just the bare hex for a code we
    /// can't resolve to a name.</summary>
    private string FormatColorTooltip(string hex)
    {
        // The code is normalised before lookup. For example, "#ff00aa" and "FF00AA" both become
        // the key "FF00AA", and the displayed code always has a single leading '#'.
        string normalized = hex.TrimStart('#').ToUpperInvariant();
        string hexWithHash = "#" + normalized;
        if (ColorNames is not null && ColorNames.TryGetValue(normalized, out string? name))
            return $"{name} ({hexWithHash})";
        return hexWithHash;
    }

    /// <summary>The sweep-group summary tooltip for the Sweep Controls cell at
    /// <paramref name="col"/>: the speed, direction and distance that apply to that
    /// column, found by scanning left from the hovered column for each
    /// most-recently-set value, without mutating anything. Returns null if no
    /// speed/direction/distance cell at or left of that column has been set at all,
    /// so hovering a never-set column shows no tooltip.</summary>
    private static string? FormatSweepTooltip(Show show, int col)
    {
        string? speed = null, direction = null, distance = null;
        // Each of the three values is filled independently from the nearest cell at or left of
        // col. The scan stops early once all three are found. For example, hovering column 50 with
        // speed set at 40 and direction at 48 reports both of those values.
        for (int c = col; c >= 0; c--)
        {
            speed ??= show.GetCell("Speed", c)?.SweepSpeed?.ToString();
            direction ??= NullIfBlank(show.GetCell("Direction", c)?.SweepDirection);
            distance ??= NullIfBlank(show.GetCell("Distance", c)?.SweepDistance);
            if (speed is not null && direction is not null && distance is not null)
                break;
        }
        // Raw codes are mapped through CtlTables. A code missing from a table is shown as it is
        // instead of being dropped.
        string? speedName = speed is not null ? CtlTables.SpeedNames.GetValueOrDefault(speed, speed) : null;
        string? directionName = direction is not null ? CtlTables.DirectionNames.GetValueOrDefault(direction, direction) : null;
        string? distanceName = distance is not null ? CtlTables.DistanceNames.GetValueOrDefault(distance, distance) : null;
        var parts = new List<string>();
        if (speedName is not null) parts.Add($"Speed: {speedName}");
        if (directionName is not null) parts.Add($"Direction: {directionName}");
        if (distanceName is not null) parts.Add($"Distance: {distanceName}");
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>Formats a wave/lighting segment's duration for the hover tooltip
    /// in <c>m:ss.d</c> style (one column per tenth of a second) instead of a bare
    /// column count.</summary>
    private static string FormatWaveDuration(int columns)
    {
        // One column counts as one tenth of a second. For example, 725 columns give minutes
        // 725/600 = 1, seconds (725/10) % 60 = 12 and tenths 5, shown as "1:12.5". Minutes are not
        // wrapped into hours.
        int totalTenths = (int)System.Math.Round(columns * 1.0);
        int minutes = totalTenths / 600;
        int seconds = (totalTenths / 10) % 60;
        int tenths = totalTenths % 10;
        return $"{minutes}:{seconds:D2}.{tenths}";
    }

    /// <summary>A wave block's full configurator summary for the hover tooltip: the
    /// same <c>m:ss.d</c> duration <see cref="FormatWaveDuration"/> produces, plus
    /// each configured action's one-line summary (valve/module group, action verb,
    /// and direction when relevant).</summary>
    private static string FormatWaveTooltip(WaveConfig config, int columns)
    {
        // The duration is always the first line. An action with no verb adds no line, so a
        // configuration without actions shows only the duration.
        var lines = new List<string> { FormatWaveDuration(columns) };
        string? line1 = FormatWaveActionLine(config.Action1);
        if (line1 is not null)
            lines.Add("A1: " + line1);
        string? line2 = FormatWaveActionLine(config.Action2);
        if (line2 is not null)
            lines.Add("A2: " + line2);
        return string.Join("\n", lines);
    }

    private static string? FormatWaveActionLine(WaveAction action)
    {
        if (action.Action is null)
            return null;
        // Individual module numbers take priority over the group. For example, modules 1 and 3
        // read as "Modules 1,3". An unknown group code reads "(no selection)".
        string valves = action.Individual.Count > 0
            ? $"Modules {string.Join(',', action.Individual)}"
            : action.Group switch
            {
                "all" => "All", "all-a" => "All (A)", "all-b" => "All (B)",
                "odd" => "Odd", "even" => "Even", "left" => "Left", "right" => "Right",
                _ => "(no selection)",
            };
        // Unknown action codes are shown raw. For example, "wave" with "ltr" on modules 1,3 reads
        // "Modules 1,3 · Wave · Left to Right".
        string verb = action.Action switch
        {
            "all-on" => "On", "all-off" => "Off",
            "wave" => "Wave",
            "wave-hold" => "Wave On",
            "wave-remove" => "Wave Off",
            "singular" => "Singular",
            _ => action.Action,
        };
        string line = valves + " · " + verb;
        // Only the three known direction codes add a segment; any other value leaves the line
        // without a direction.
        string? direction = action.Direction switch
        {
            "ltr" => "Left to Right", "rtl" => "Right to Left", "both" => "Both Directions",
            _ => null,
        };
        if (direction is not null)
            line += " · " + direction;
        //A pulsate segment is shown under its "Fireworks" name.
        if (action.Pulsate > 0.0001)
            line += $" · Fireworks {action.Pulsate:0.0}s";
        return line;
    }

    /// <summary>
    /// Leaving the control always resets the cursor. The edge scroll is stopped here only in range
    /// mode; other drags keep their timer.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (RangeModeActive)
            UpdateDragEdgeAutoScroll(0);
        Cursor = Cursors.Arrow;
        // The tooltip is closed and the grid redrawn only when a hover was actually active.
        if (_hoverRow == -1)
            return;
        _hoverRow = _hoverCol = -1;
        _hoverToolTip.IsOpen = false;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // The edge scroll stops before any commit, so a last timer tick cannot move the view or
        // the target after the button is released.
        _dragEdgeScrollDirection = 0;
        _dragEdgeScrollTimer?.Stop();
        base.OnMouseLeftButtonUp(e);
        // Each drag kind is committed in the same order ProcessDragMove checks them. Capture is
        // released first, and the method returns so that only one commit runs per release.
        if (_sweepDragKind != SweepDragKind.None)
        {
            ReleaseMouseCapture();
            CommitSweepDrag();
            return;
        }
        if (_wave2DragKind != Wave2DragKind.None)
        {
            ReleaseMouseCapture();
            CommitWave2Drag();
            return;
        }
        if (_moveDragKind == MoveDragKind.WaveMove)
        {
            ReleaseMouseCapture();
            CommitWaveMove();
            return;
        }
        if (_moveDragKind == MoveDragKind.WaveResizeRight)
        {
            ReleaseMouseCapture();
            CommitWaveResizeRight();
            return;
        }
        if (_moveDragKind == MoveDragKind.WaveResizeLeft)
        {
            ReleaseMouseCapture();
            CommitWaveResizeLeft();
            return;
        }
        if (_moveDragKind == MoveDragKind.LightingEffectsResizeRight)
        {
            ReleaseMouseCapture();
            CommitLightingEffectsResizeRight();
            return;
        }
        if (_moveDragKind == MoveDragKind.LightingEffectsResizeLeft)
        {
            ReleaseMouseCapture();
            CommitLightingEffectsResizeLeft();
            return;
        }
        if (_moveDragKind == MoveDragKind.ChaseResizeRight)
        {
            ReleaseMouseCapture();
            CommitChaseResizeRight();
            return;
        }
        if (_moveDragKind == MoveDragKind.ChaseResizeLeft)
        {
            ReleaseMouseCapture();
            CommitChaseResizeLeft();
            return;
        }
        if (_moveDragKind == MoveDragKind.GradientResizeRight)
        {
            ReleaseMouseCapture();
            CommitGradientResizeRight();
            return;
        }
        if (_moveDragKind == MoveDragKind.GradientResizeLeft)
        {
            ReleaseMouseCapture();
            CommitGradientResizeLeft();
            return;
        }
        if (_moveDragKind == MoveDragKind.FadeResizeRight)
        {
            ReleaseMouseCapture();
            CommitFadeResizeRight();
            return;
        }
        if (_moveDragKind == MoveDragKind.FadeResizeLeft)
        {
            ReleaseMouseCapture();
            CommitFadeResizeLeft();
            return;
        }
        // Move-drag kinds without their own branch go through the generic move commit.
        if (_moveDragKind != MoveDragKind.None)
        {
            ReleaseMouseCapture();
            CommitMoveDrag();
            return;
        }
        if (_rearrangeDragActive)
        {
            ReleaseMouseCapture();
            CommitRearrangeDrag();
            return;
        }
        // A release with no drag or selection in progress is ignored.
        if (!_isDragSelecting)
            return;
        _isDragSelecting = false;
        _dragEdgeScrollDirection = 0;
        _dragEdgeScrollTimer?.Stop();
        ReleaseMouseCapture();
        var p = e.GetPosition(this);
        // A pointer that travelled less than 4 pixels since the press counts as a plain click on
        // the anchor cell. For example, a move of (3,2) has a length of about 3.6.
        if ((p - _mouseDownPoint).Length < 4)
        {
            HandlePlainClick(_dragAnchorRow, _dragAnchorCol);
            return;
        }
        //A completed drag-select (not a plain click) with a valid wave-block or chase
        //selection raises the same completion events as the keyboard path, so the
        //add dialog can open; an ordinary multi-lane selection raises neither.
        if (GetWaveSelectionRange() is not null)
            WaveSelectionCompleted?.Invoke();
        // The wave and chase checks are independent, so one release can raise both events.
        if (GetChaseSelectionRange() is not null)
            ChaseSelectionCompleted?.Invoke();
    }
}
