/*
 * Turns finished mouse gestures on the timeline grid into edits of the show model.
 * HandlePlainClick routes a single-cell click by row label, in a fixed order, to the eyedropper,
 * palette painting or an event answered by the host. The commit methods read state left in the
 * drag and resize fields and clear it before validating anything. They check against Show, then
 * change cells while a ChangeSetBuilder tracks each touched cell, and hand the built set to
 * History.Record. Most paths end with InvalidateVisual so the grid repaints.
 */
using System.Windows;
using System.Windows.Input;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    /// <summary>
    /// Handles a click that picks one cell without dragging, and ignores rows outside _visibleRows.
    /// Checks run in a fixed order and the first match returns. With PaintOnClick on and a colour
    /// set, for example, a lighting row is painted and no later marker event fires for it.
    /// </summary>
    private void HandlePlainClick(int row, int col)
    {
        if (row < 0 || row >= _visibleRows.Count)
        {
            return;
        }

        // Sweeps rows and wave-layer rows go to their own handlers and skip the eyedropper,
        // palette and SetSelection steps below.
        string label = _visibleRows[row].Label;
        if (AdvancedSweepsView.IsSweepsRow(label))
        {
            HandleSweepsPlainClick(row, col, label);
            return;
        }
        if (_wave2Enabled && Wave2View.IsLayerRow(label))
        {
            HandleWave2PlainClick(row, col);
            return;
        }
        // Clicking the Wave row itself expands its layer group, then falls through to the normal
        // handling below, unlike the layer rows, which return.
        if (_wave2Enabled && label == "Wave")
        {
            ExpandWave2Group();
        }

        // The eyedropper is one-shot: it is switched off on any row, but only a lighting row whose
        // colour resolves raises ColorPicked. The selection is left as it was.
        if (EyedropperActive)
        {
            EyedropperActive = false;
            if (IsLightingRow(label))
            {
                var picked = ResolveDisplayedColor(label, col);
                if (picked != null)
                {
                    ColorPicked?.Invoke(picked);
                }
            }

            InvalidateVisual();
            return;
        }

        // Evaluated against the selection as it stood before this click, because SetSelection
        // below can replace it with the clicked cell. True only when a palette colour is pending,
        // Ctrl is up and the click lands inside that range: with rows 2 to 4 and columns 10 to 20
        // selected, a click at row 3, column 15 qualifies.
        bool applyPaletteToExistingSelection =
            _paletteColorPending
            && IsLightingRow(label)
            && CurrentColor != null
            && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            && _selection is GridSelection existingSel
            && row >= existingSel.FirstRow
            && row <= existingSel.LastRow
            && col >= existingSel.FirstCol
            && col <= existingSel.LastCol;

        // Every click that gets this far, except one painting the existing selection, first
        // selects just the clicked cell, before any painting or event.
        if (!applyPaletteToExistingSelection)
        {
            SetSelection(new GridSelection(row, row, col, col));
        }
        InvalidateVisual();

        // The pending palette flag is consumed only on this path.
        if (applyPaletteToExistingSelection)
        {
            _paletteColorPending = false;
            PaintSelectionColor(CurrentColor!);
            return;
        }

        // Holding Ctrl skips painting, so the click only selects.
        if (PaintOnClick && IsLightingRow(label) && CurrentColor != null && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            PaintSelectionColor(CurrentColor);
            return;
        }

        if (IsWaterRow(label))
        {
            // Anchor for the host's popup: x from ColumnToX(col + 1), y from row * RowHeight. With
            // RowHeight 24, row 5 gives y 120.
            var anchor = new Point(Viewport.ColumnToX(col + 1), row * Viewport.RowHeight);
            WaterCellClicked?.Invoke(label, col, anchor);
            return;
        }

        // A missing show or cell counts as no marker, through the null-conditional chain and the
        // ?? false.
        if (IsWaveRow(label) && (Show?.GetCell(label, col)?.WaveStartMarker ?? false))
        {
            WaveStartMarkerClicked?.Invoke(label, col);
            return;
        }

        if (IsLightingEffectsRow(label) && Show?.GetCell(label, col)?.LightingEffectsStart is not null)
        {
            LightingEffectsStartMarkerClicked?.Invoke(label, col);
            return;
        }

        if (IsChaseRow(label) && Show?.GetCell(label, col)?.ChaseStart is not null)
        {
            ChaseStartMarkerClicked?.Invoke(label, col);
            return;
        }

        // The sweep parent row gets the same anchor calculation as water cells.
        if (label == SweepParentLabel)
        {
            var anchor = new Point(Viewport.ColumnToX(col + 1), row * Viewport.RowHeight);
            SweepCellClicked?.Invoke(label, col, anchor);
            return;
        }

        // Only the column is passed. This is reached only when no earlier branch matched.
        if (label == NotesRowLabel)
        {
            NoteCellClicked?.Invoke(col);
        }
    }

    /// <summary>
    /// Finishes a drag that moved one water level, lighting colour or note from the source column
    /// to the target column on the dragged row.
    /// </summary>
    private void CommitMoveDrag()
    {
        // The drag fields are copied to locals and reset at once, so no return below leaves a drag
        // in progress.
        var kind = _moveDragKind;
        int row = _moveDragRow;
        int src = _moveDragSrcCol;
        int dst = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        // A drop with no target, or on its own column, is treated as a plain click on the source
        // cell. A press and release without movement still selects or paints.
        if (dst < 0 || dst == src)
        {
            HandlePlainClick(row, src);
            return;
        }

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        // The builder is created before the kind checks, and the note branch never uses it.
        var b = new ChangeSetBuilder(Show);
        if (kind == MoveDragKind.Water)
        {
            // Column 0 is refused for water moves, and EditBlocked carries the message to the
            // host. Nothing is changed or recorded.
            if (dst == 0)
            {
                EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
                InvalidateVisual();
                return;
            }

            if (Show.IsSpoutHelixBlocked(label, dst))
            {
                EditBlocked?.Invoke(SpoutHelixMessage(label));
                InvalidateVisual();
                return;
            }

            // Both cells are tracked before either is written, so the recorded set covers the
            // target gaining the level and the source losing it.
            b.Track(label, dst);
            b.Track(label, src);
            // Only the Water field moves, and other data on either cell stays. The level comes
            // from _moveDragWaterLevel rather than from rereading the source cell.
            Show.GetOrCreateCell(label, dst).Water = _moveDragWaterLevel;
            var srcCell = Show.GetCell(label, src);
            if (srcCell != null)
            {
                srcCell.Water = null;
                // Called after Water is cleared, so the show can discard a source cell that holds
                // nothing else.
                Show.RemoveCellIfEmpty(label, src, srcCell);
            }

            History?.Record("move", $"Move water • {label}", b.Build());
        }
        else if (kind == MoveDragKind.Lighting)
        {
            b.Track(label, dst);
            b.Track(label, src);
            // Same pattern as the water move, with the colour taken from _moveDragHex. The column
            // 0 and spout-helix checks do not apply to lighting.
            Show.GetOrCreateCell(label, dst).Color = _moveDragHex;
            var srcCell = Show.GetCell(label, src);
            if (srcCell != null)
            {
                srcCell.Color = null;
                Show.RemoveCellIfEmpty(label, src, srcCell);
            }

            History?.Record("move", $"Move lighting • {label}", b.Build());
        }
        else if (kind == MoveDragKind.NoteMove)
        {
            // If src has no note, nothing moves. A note already at dst is overwritten by the
            // indexer, and the manual-note flag follows the note only if src had it.
            if (Show.Notes.Remove(src, out var noteText))
            {
                Show.Notes[dst] = noteText;
                if (Show.ManualNoteColumns.Remove(src))
                {
                    Show.ManualNoteColumns.Add(dst);
                }
            }

            // Note moves are not recorded in History. They raise NotesChanged instead, even when
            // nothing moved.
            NotesChanged?.Invoke();
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Commits a rearrange drag by passing the from and to columns, the column delta and
    /// _rearrangeScope to RearrangeEditing.Shift, which fills the builder with whatever it changes.
    /// </summary>
    private void CommitRearrangeDrag()
    {
        int from = _rearrangeDragFromCol;
        int to = _rearrangeDragToCol;
        int delta = _rearrangeDragDeltaCols;

        _rearrangeDragActive = false;
        _rearrangeDragDeltaCols = 0;

        // A zero delta means the drag ended where it began, so only a repaint happens.
        if (delta == 0 || Show == null)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        RearrangeEditing.Shift(Show, from, to, delta, b, _rearrangeScope);
        var changes = b.Build();
        // An empty change set records nothing, so a shift that touched no cells leaves no undo
        // entry.
        if (changes.Count > 0)
        {
            string prefix = _rearrangeScope switch
            {
                RetimeScope.Water => "Retime Water",
                RetimeScope.Lights => "Retime Lights",
                _ => "Retime All",
            };
            // Label example: delta -3 with Light scope gives "Retime Lights • shift 3 column(s)
            // earlier". Any scope other than Water or Light is labelled Retime All.
            History?.Record("rearrange", $"{prefix} • shift {Math.Abs(delta)} column(s) {(delta > 0 ? "later" : "earlier")}", changes);
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Moves the right edge of the wave span that starts at _waveResizeStartCol to the drop column.
    /// Edits always target the row labelled Wave, and the dragged row index is only bounds-checked.
    /// </summary>
    private void CommitWaveResizeRight()
    {
        int row = _moveDragRow;
        int startCol = _waveResizeStartCol;
        int newEnd = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        // The start cell must hold both the end column and the WaveConfig. The config lives only
        // on the start cell, while other span cells carry just the bounds.
        var startCell = Show.GetCell("Wave", startCol);
        if (startCell == null || startCell.WaveEnd is not int origEnd || startCell.WaveConfig is not WaveConfig config)
        {
            InvalidateVisual();
            return;
        }

        // Dropping on the current end records nothing.
        if (newEnd == origEnd)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        if (newEnd < origEnd)
        {
            // Shrink: clear the removed tail
            for (int c = newEnd + 1; c <= origEnd; c++)
            {
                // Columns without a cell are skipped rather than created.
                var cell = Show.GetCell("Wave", c);
                if (cell != null)
                {
                    b.Track("Wave", c);
                    cell.WaveConfig = null;
                    cell.WaveStart = null;
                    cell.WaveEnd = null;
                    cell.WaveStartMarker = false;
                    Show.RemoveCellIfEmpty("Wave", c, cell);
                }
            }
        }

        // Every cell of the new span, including ones already inside it, is rewritten so all carry
        // the same bounds. With start 5, old end 9 and new end 14, cells 5 to 14 get WaveEnd 14,
        // and only cell 5 keeps the marker and config.
        for (int c = startCol; c <= newEnd; c++)
        {
            b.Track("Wave", c);
            var cell = Show.GetOrCreateCell("Wave", c);
            cell.WaveStart = startCol;
            cell.WaveEnd = newEnd;
            cell.WaveStartMarker = (c == startCol);
            cell.WaveConfig = (c == startCol) ? config : null;
        }

        // Timer is the span length in cells divided by 10: cells 5 to 14 are 10 cells, giving 1.0.
        config.Timer = (newEnd - startCol + 1) / 10.0;

        History?.Record("wave-resize", $"Resize Wave • {newEnd - startCol + 1} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Mirror of the right resize: the end column _waveResizeEndCol stays fixed and the start moves
    /// to the drop column.
    /// </summary>
    private void CommitWaveResizeLeft()
    {
        int row = _moveDragRow;
        int endCol = _waveResizeEndCol;
        int newStart = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        // The original start is read from the end cell's WaveStart, and the config from the cell
        // at that start.
        if (Show.GetCell("Wave", endCol)?.WaveStart is not int origStart)
        {
            InvalidateVisual();
            return;
        }

        if (newStart == origStart)
        {
            InvalidateVisual();
            return;
        }

        var config = Show.GetCell("Wave", origStart)?.WaveConfig;
        if (config == null)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);

        // When growing left, no clearing is needed: the fill loop below rewrites the old start
        // cell, turning off its marker and removing its config.
        if (newStart > origStart)
        {
            // Shrink from left: clear cells between orig and new start
            for (int c = origStart; c < newStart; c++)
            {
                var cell = Show.GetCell("Wave", c);
                if (cell != null)
                {
                    b.Track("Wave", c);
                    cell.WaveConfig = null;
                    cell.WaveStart = null;
                    cell.WaveEnd = null;
                    cell.WaveStartMarker = false;
                    Show.RemoveCellIfEmpty("Wave", c, cell);
                }
            }
        }

        // Fill new range with the new start marker + config
        for (int c = newStart; c <= endCol; c++)
        {
            // Example: a span from 10 to 19 dragged to start at 7 fills cells 7 to 19 with
            // WaveStart 7, and the config reference moves to cell 7.
            b.Track("Wave", c);
            var cell = Show.GetOrCreateCell("Wave", c);
            cell.WaveStart = newStart;
            cell.WaveEnd = endCol;
            cell.WaveStartMarker = (c == newStart);
            cell.WaveConfig = (c == newStart) ? config : null;
        }

        // The same config object now sits on the new start cell, so its StartCol follows it. For
        // the example above, Timer becomes 13 / 10.0 = 1.3.
        config.StartCol = newStart;
        config.Timer = (endCol - newStart + 1) / 10.0;

        History?.Record("wave-resize", $"Resize Wave • {endCol - newStart + 1} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Same resize scheme as the wave version, but on the dragged row's own label and with
    /// LightingEffectsConfig and its bounds.
    /// </summary>
    private void CommitLightingEffectsResizeRight()
    {
        int row = _moveDragRow;
        int startCol = _lightingEffectsResizeStartCol;
        int newEnd = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        var startCell = Show.GetCell(label, startCol);
        // All three values must be present on the start cell, or nothing changes.
        if (startCell == null || startCell.LightingEffectsEnd is not int origEnd || startCell.LightingEffectsConfig is not LightingEffectsConfig config)
        {
            InvalidateVisual();
            return;
        }

        if (newEnd == origEnd)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        if (newEnd < origEnd)
        {
            // Shrink: clear the removed tail
            for (int c = newEnd + 1; c <= origEnd; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell != null)
                {
                    b.Track(label, c);
                    cell.LightingEffectsConfig = null;
                    cell.LightingEffectsStart = null;
                    cell.LightingEffectsEnd = null;
                    cell.LightingEffectsStartMarker = false;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
            }
        }

        for (int c = startCol; c <= newEnd; c++)
        {
            b.Track(label, c);
            var cell = Show.GetOrCreateCell(label, c);
            cell.LightingEffectsStart = startCol;
            cell.LightingEffectsEnd = newEnd;
            cell.LightingEffectsStartMarker = (c == startCol);
            cell.LightingEffectsConfig = (c == startCol) ? config : null;
        }

        // Regenerate random digits so they stay stable throughout the length of the effect
        RegenerateSparkleForResize(b, config, startCol, origEnd, startCol, newEnd);
        // Each Regenerate call takes the old span bounds, then the new ones: here (startCol,
        // origEnd) and (startCol, newEnd). Each receives the same builder, so whatever it tracks
        // lands in the single change set recorded below.
        RegenerateBounceForResize(b, config, startCol, origEnd, startCol, newEnd);
        RegenerateScrollForResize(b, config, startCol, origEnd, startCol, newEnd);
        RegenerateFlashForResize(b, config, startCol, origEnd, startCol, newEnd);
        RegenerateGroupsForResize(b, config, startCol, origEnd, startCol, newEnd);
        RegenerateGradientForResize(b, config, startCol, origEnd, startCol, newEnd);

        History?.Record("lighting-effects-resize", $"Resize {LightingEffectsDisplayName(label)} • {newEnd - startCol + 1} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Left-edge counterpart: the end column _lightingEffectsResizeEndCol stays fixed and the start
    /// moves.
    /// </summary>
    private void CommitLightingEffectsResizeLeft()
    {
        int row = _moveDragRow;
        int endCol = _lightingEffectsResizeEndCol;
        int newStart = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        if (Show.GetCell(label, endCol)?.LightingEffectsStart is not int origStart)
        {
            InvalidateVisual();
            return;
        }

        if (newStart == origStart)
        {
            InvalidateVisual();
            return;
        }

        // The config is looked up at the original start, since the end cell holds only the bounds.
        var config = Show.GetCell(label, origStart)?.LightingEffectsConfig;
        if (config == null)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);

        if (newStart > origStart)
        {
            // Shrink from left: clear cells between orig and new start
            for (int c = origStart; c < newStart; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell != null)
                {
                    b.Track(label, c);
                    cell.LightingEffectsConfig = null;
                    cell.LightingEffectsStart = null;
                    cell.LightingEffectsEnd = null;
                    cell.LightingEffectsStartMarker = false;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
            }
        }

        // Fill new range with the new start marker + config
        for (int c = newStart; c <= endCol; c++)
        {
            b.Track(label, c);
            var cell = Show.GetOrCreateCell(label, c);
            cell.LightingEffectsStart = newStart;
            cell.LightingEffectsEnd = endCol;
            cell.LightingEffectsStartMarker = (c == newStart);
            cell.LightingEffectsConfig = (c == newStart) ? config : null;
        }

        // Regenerate random digits so they stay stable throughout the length of the effect
        RegenerateSparkleForResize(b, config, origStart, endCol, newStart, endCol);
        // Here the old span is (origStart, endCol) and the new one is (newStart, endCol), so the
        // end never moves.
        RegenerateBounceForResize(b, config, origStart, endCol, newStart, endCol);
        RegenerateScrollForResize(b, config, origStart, endCol, newStart, endCol);
        RegenerateFlashForResize(b, config, origStart, endCol, newStart, endCol);
        RegenerateGroupsForResize(b, config, origStart, endCol, newStart, endCol);
        RegenerateGradientForResize(b, config, origStart, endCol, newStart, endCol);

        History?.Record("lighting-effects-resize", $"Resize {LightingEffectsDisplayName(label)} • {endCol - newStart + 1} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Chase version of the right resize, using ChaseConfig and the chase bounds on the dragged
    /// row. RegenerateChaseForResize is its only follow-up step.
    /// </summary>
    private void CommitChaseResizeRight()
    {
        int row = _moveDragRow;
        int startCol = _chaseResizeStartCol;
        int newEnd = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        var startCell = Show.GetCell(label, startCol);
        if (startCell == null || startCell.ChaseEnd is not int origEnd || startCell.ChaseConfig is not ChaseConfig config)
        {
            InvalidateVisual();
            return;
        }

        if (newEnd == origEnd)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        if (newEnd < origEnd)
        {
            // Shrink: clear the removed tail
            for (int c = newEnd + 1; c <= origEnd; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell != null)
                {
                    b.Track(label, c);
                    cell.ChaseConfig = null;
                    cell.ChaseStart = null;
                    cell.ChaseEnd = null;
                    cell.ChaseStartMarker = false;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
            }
        }

        for (int c = startCol; c <= newEnd; c++)
        {
            b.Track(label, c);
            var cell = Show.GetOrCreateCell(label, c);
            cell.ChaseStart = startCol;
            cell.ChaseEnd = newEnd;
            cell.ChaseStartMarker = (c == startCol);
            cell.ChaseConfig = (c == startCol) ? config : null;
        }

        // Called after the cells are rewritten, with the old span (startCol, origEnd) and the new
        // span (startCol, newEnd).
        RegenerateChaseForResize(b, config, startCol, origEnd, startCol, newEnd);

        History?.Record("chase-resize", $"Resize Chase • {newEnd - startCol + 1} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Chase left-edge resize, in which the end column _chaseResizeEndCol stays fixed.
    /// </summary>
    private void CommitChaseResizeLeft()
    {
        int row = _moveDragRow;
        int endCol = _chaseResizeEndCol;
        int newStart = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        if (Show.GetCell(label, endCol)?.ChaseStart is not int origStart)
        {
            InvalidateVisual();
            return;
        }

        if (newStart == origStart)
        {
            InvalidateVisual();
            return;
        }

        var config = Show.GetCell(label, origStart)?.ChaseConfig;
        if (config == null)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);

        if (newStart > origStart)
        {
            // Shrink from left: clear cells between orig and new start
            for (int c = origStart; c < newStart; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell != null)
                {
                    b.Track(label, c);
                    cell.ChaseConfig = null;
                    cell.ChaseStart = null;
                    cell.ChaseEnd = null;
                    cell.ChaseStartMarker = false;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
            }
        }

        // Fill new range with the new start marker + config
        for (int c = newStart; c <= endCol; c++)
        {
            b.Track(label, c);
            var cell = Show.GetOrCreateCell(label, c);
            cell.ChaseStart = newStart;
            cell.ChaseEnd = endCol;
            cell.ChaseStartMarker = (c == newStart);
            cell.ChaseConfig = (c == newStart) ? config : null;
        }

        // Old span (origStart, endCol), new span (newStart, endCol).
        RegenerateChaseForResize(b, config, origStart, endCol, newStart, endCol);

        History?.Record("chase-resize", $"Resize Chase • {endCol - newStart + 1} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// A gradient span is kept only on its start cell, as GradientStart plus GradientData, whose
    /// Count gives the span length. Moving the right edge therefore changes just that count.
    /// </summary>
    private void CommitGradientResizeRight()
    {
        int row = _moveDragRow;
        int startCol = _gradientResizeStartCol;
        int newEnd = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        var cell = Show.GetCell(label, startCol);
        if (cell == null || !cell.GradientStart || cell.GradientData == null)
        {
            InvalidateVisual();
            return;
        }

        var gradientData = cell.GradientData;
        // Example: start 20 with Count 5 ends at 24, and dropping the edge at 30 sets Count to 11.
        int origEnd = startCol + gradientData.Count - 1;
        if (newEnd == origEnd)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        // Only the start cell is tracked, because no other cell is written.
        b.Track(label, startCol);
        gradientData.Count = newEnd - startCol + 1;

        History?.Record("gradient-resize", $"Resize Gradient • {gradientData.Count} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Moves the start of a gradient while its end stays at _gradientResizeEndCol. The GradientData
    /// object is carried from the old start cell to the new one.
    /// </summary>
    private void CommitGradientResizeLeft()
    {
        int row = _moveDragRow;
        int endCol = _gradientResizeEndCol;
        int newStart = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        // Item1 is the start column and Item2 the data. The span must end exactly at endCol, so
        // start 20 with Count 5 matches only endCol 24. A span that merely covers endCol is left
        // alone.
        var span = Show.GetGradientSpanAt(label, endCol);
        if (span == null || span.Value.Item1 + span.Value.Item2.Count - 1 != endCol)
        {
            InvalidateVisual();
            return;
        }

        int origStart = span.Value.Item1;
        if (newStart == origStart)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        var gradientData = span.Value.Item2;

        // Clear the old start cell
        var oldCell = Show.GetCell(label, origStart);
        if (oldCell != null)
        {
            b.Track(label, origStart);
            oldCell.GradientStart = false;
            oldCell.GradientData = null;
            Show.RemoveCellIfEmpty(label, origStart, oldCell);
        }

        // Set the new start cell
        b.Track(label, newStart);
        var newCell = Show.GetOrCreateCell(label, newStart);
        newCell.GradientStart = true;
        // Count is recomputed from the new start: end 24 dragged to start 18 gives 7.
        gradientData.Count = endCol - newStart + 1;
        newCell.GradientData = gradientData;

        History?.Record("gradient-resize", $"Resize Gradient • {gradientData.Count} cell(s)", b.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Moves the end of a fade span. Unlike the other spans, every cell holds a computed Color, so
    /// each resize recolours the whole span.
    /// </summary>
    private void CommitFadeResizeRight()
    {
        int row = _moveDragRow;
        int startCol = _fadeResizeStartCol;
        int newEnd = _moveDragTargetCol;
        _moveDragKind = MoveDragKind.None;
        _moveDragTargetCol = -1;

        if (Show == null || row < 0 || row >= _visibleRows.Count)
        {
            InvalidateVisual();
            return;
        }

        string label = _visibleRows[row].Label;
        var startCell = Show.GetCell(label, startCol);
        // The start cell must carry FadeEnd, FadeHex and FadeUp. The last two are kept only on the
        // start cell.
        if (startCell == null || startCell.FadeEnd is not int origEnd || startCell.FadeHex is not string fadeHex || startCell.FadeUp is not bool fadeUp)
        {
            InvalidateVisual();
            return;
        }

        if (newEnd == origEnd)
        {
            InvalidateVisual();
            return;
        }

        var b = new ChangeSetBuilder(Show);
        if (newEnd < origEnd)
        {
            // Shrink: clear the removed tail
            for (int c = newEnd + 1; c <= origEnd; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell != null)
                {
                    b.Track(label, c);
                    // Color is cleared too, because the fade sets every span cell's colour.
                    cell.Color = null;
                    cell.FadeStart = null;
                    cell.FadeEnd = null;
                    cell.FadeStartMarker = false;
                    cell.FadeHex = null;
                    cell.FadeUp = null;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
            }
        }

        // Regenerate alpha range from black to fadeHex (or fadeHex to black)
        // Use newEnd - startCol + 1 as total steps to spread the fade across the full height
        int totalSteps = newEnd - startCol + 1;
        for (int c = startCol; c <= newEnd; c++)
        {
            // t runs from 0 at the start column to 1 at newEnd: start 40 and end 44 give 5 steps
            // and t = 0.5 at column 42. A single-cell span uses t = 0 to avoid dividing by zero.
            double t = totalSteps > 1 ? (c - startCol) / (double)(totalSteps - 1) : 0;
            // A fade up goes from black to fadeHex and a fade down the reverse, so the start cell
            // of a fade up is black.
            string newAlpha = fadeUp
                ? ColorMath.Lerp("#000000", fadeHex, t)
                : ColorMath.Lerp(fadeHex, "#000000", t);

            b.Track(label, c);
            var cell = Show.GetOrCreateCell(label, c);
            cell.Color = newAlpha;
            cell.FadeStart = startCol;
            cell.FadeEnd = newEnd;
            cell.FadeStartMarker = (c == startCol);
            // Only the start cell keeps FadeHex and FadeUp, which the next resize reads back from
            // it.
            cell.FadeHex = (c == startCol) ? fadeHex : null;
            cell.FadeUp = (c == startCol) ? fadeUp : null;
        }

        // The history label names the direction, for example "Resize Fade Up • 5 cell(s)".
        History?.Record("fade-resize", $"Resize {(fadeUp ? "Fade Up" : "Fade Down")} • {totalSteps} cell(s)", b.Build());
        InvalidateVisual();
    }
}
