/*
 * Holds the grid control's editing actions: two-click range picks for copy, export, idea and
 * paste; single-cell water and sweep edits; selection-wide paint, gradient, fade and water fills;
 * Module Gradient spans; reset toggles; and right-click targeting. Most edits follow one pattern:
 * return if no Show is loaded, refuse column 0 where checked, Track each cell in a
 * ChangeSetBuilder before changing it, Build the change set, pass it to History.Record with a
 * label, then call InvalidateVisual to redraw. Status and refusal text goes out through the
 * RangeStatusChanged and EditBlocked events. Range picking is a state machine kept in _rangeMode
 * and _rangeStartCol, and _rangeClipboard carries a copied block from Copy Range to Paste Range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    // ---- Range mode (Copy Range / Export Range / Paste Range) -------------

    private void HandleRangeModeClick(Point p)
    {
        // With no show loaded there is nothing to copy from or paste into, so the pending pick is
        // abandoned rather than left waiting.
        if (Show == null)
        {
            CancelRangeMode();
            return;
        }

        // A click outside the column range is ignored, but range mode stays active, so the user
        // can simply click again.
        int col = ColAt(p.X);
        if (col < 0 || col >= Show.TotalCols) return; // outside the grid columns

        // Copy, Export and Idea take two clicks: the first stores _rangeStartCol and updates the
        // status text, and the second resolves the range. Paste acts on a single click.
        switch (_rangeMode)
        {
            case RangeMode.Copy:
            case RangeMode.Export:
                if (_rangeStartCol is not int start)
                {
                    _rangeStartCol = col;
                    RangeStatusChanged?.Invoke(_rangeMode == RangeMode.Copy
                        ? RangeBreadcrumb(2)
                        : "Export Range: click an end column.");
                    break;
                }

                // Click order does not matter. Clicks at column 120 and then 40 give first 40 and
                // last 120, which is 81 columns.
                int first = Math.Min(start, col);
                int last = Math.Max(start, col);
                // The copy spans every row from index 0 to the last label in AllRowLabels, so a
                // range always covers the full show height, whichever rows are currently visible.
                var block = ClipboardEngine.Copy(Show, AllRowLabels, 0, AllRowLabels.Count - 1,
                    first, last, ClassifyRow);
                // Captured before _rangeMode is reset on the next line, because the branch below
                // still needs to know which mode ended.
                bool exporting = _rangeMode == RangeMode.Export;
                _rangeMode = RangeMode.None;
                _rangeStartCol = null;
                if (exporting)
                {
                    // The exported block goes only to the RangeExportReady listener and is not
                    // stored in _rangeClipboard. A later Paste Range therefore still uses the last
                    // copied block.
                    RangeStatusChanged?.Invoke("");
                    RangeExportReady?.Invoke(block, SuggestedExportFileName);
                }
                else
                {
                    // Kept for a later Paste Range. The mode and start column are already cleared,
                    // so the next click is an ordinary grid click.
                    _rangeClipboard = block;
                    RangeStatusChanged?.Invoke($"Copied range: {last - first + 1} column(s). Use Paste Range to apply it.");
                }

                break;

            case RangeMode.Idea:
                if (_rangeStartCol is not int ideaStart)
                {
                    _rangeStartCol = col;
                    RangeStatusChanged?.Invoke("Idea Assist: now click where the ideas should end.");
                    break;
                }

                // When the pick exceeds IdeaMaxCols, the first-clicked column is kept and the
                // other end is moved. With a start at 200 and a click at 50, iLast stays 200 and
                // iFirst becomes 200 - IdeaMaxCols + 1. With a click after the start, iLast
                // becomes iFirst + IdeaMaxCols - 1.
                int iFirst = Math.Min(ideaStart, col);
                int iLast = Math.Max(ideaStart, col);
                // Soft-clamp to the cap: keep the clicked end, shorten
                // the other side instead of refusing the pick outright.
                if (iLast - iFirst + 1 > IdeaMaxCols)
                {
                    if (col >= ideaStart) iLast = iFirst + IdeaMaxCols - 1;
                    else iFirst = iLast - IdeaMaxCols + 1;
                }
                // Fifty columns is 5.0 seconds at ten columns per second. Mode and start column
                // are left set, so the next click is measured against the same start.
                if (iLast - iFirst + 1 < 50)
                {
                    // Keep the pick active so the message guides a re-click.
                    EditBlocked?.Invoke("Pick at least 5 seconds for Idea Assist: click further from the start.");
                    break;
                }
                _rangeMode = RangeMode.None;
                _rangeStartCol = null;
                // _ideaHighlight keeps the chosen span drawn after the mode ends. It is set before
                // IdeaRangeChosen fires, so the listener sees it already in place.
                _ideaHighlight = (iFirst, iLast);
                RangeStatusChanged?.Invoke("");
                IdeaRangeChosen?.Invoke(iFirst, iLast);
                break;

            case RangeMode.Paste:
                // Paste Range with nothing copied just leaves range mode.
                if (_rangeClipboard is not { } clip)
                {
                    CancelRangeMode();
                    break;
                }

                // The block is pasted with its top at row 0 and its left edge at the clicked
                // column. The Shift state and both blocking predicates go to ClipboardEngine,
                // which decides per cell what is written and what is blocked.
                var result = ClipboardEngine.Paste(Show, clip, AllRowLabels, 0, col,
                    Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), ClassifyRow, Show.IsSpoutHelixBlocked, Show.IsGradientMiddleOrEnd);
                // Recording only when cells changed means a paste that was blocked everywhere
                // leaves no empty undo step.
                if (result.Changes.Count > 0)
                {
                    History?.Record("paste-range", $"Paste Range {result.Changes.Count} cell(s)", result.Changes);
                }

                if (result.AnyBlocked)
                {
                    EditBlocked?.Invoke("Some cells could not be pasted (column-0 protection, a Spout/Helix conflict, or an existing gradient).");
                }

                // Ending Paste mode leaves _rangeClipboard intact, so the same block can be pasted
                // again at another column.
                _rangeMode = RangeMode.None;
                RangeStatusChanged?.Invoke("");
                break;
        }

        // Dropping the hover column removes the range preview before the redraw.
        _rangeHoverCol = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Adds a show marker at the playhead position (columns are tenths of a second).
    /// </summary>
    public void PlaceMarkerAtPlayhead()
    {
        // Each column is a tenth of a second, so playhead column 153 places the marker at 15.3 s.
        if (Show == null || PlayheadColumn is not { } col) return;
        Show.Markers.Add(new Marker { Time = col / 10.0 });
    }

    /// <summary>
    /// Returns true only when the level was written. Returns false with no show, at column 0, or on
    /// a Spout/Helix conflict. Level 0 skips the conflict check, so a level can always be zeroed
    /// outside column 0.
    /// </summary>
    public bool SetWaterLevel(string rowLabel, int col, int level)
    {
        if (Show == null) return false;
        if (col == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return false;
        }
        if (level > 0 && Show.IsSpoutHelixBlocked(rowLabel, col))
        {
            EditBlocked?.Invoke(SpoutHelixMessage(rowLabel));
            return false;
        }

        // The cell is tracked before GetOrCreateCell, so the change set also covers the case where
        // the cell did not exist yet.
        var tracker = new ChangeSetBuilder(Show);
        tracker.Track(rowLabel, col);
        Show.GetOrCreateCell(rowLabel, col).Water = level;
        History?.Record("water", $"Water • {rowLabel} @ Level {level}", tracker.Build());
        InvalidateVisual();
        return true;
    }

    public bool DeleteWaterCell(string rowLabel, int col)
    {
        if (Show == null) return false;
        if (col == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return false;
        }

        // A cell with no water value gives false with nothing recorded. Otherwise the water is
        // cleared and the cell is dropped if no other field remains.
        var existing = Show.GetCell(rowLabel, col);
        if (existing?.Water is null) return false;

        var tracker = new ChangeSetBuilder(Show);
        tracker.Track(rowLabel, col);
        existing.Water = null;
        Show.RemoveCellIfEmpty(rowLabel, col, existing);
        History?.Record("clear", "Clear Water • " + rowLabel, tracker.Build());
        InvalidateVisual();
        return true;
    }

    // ---- Sweep Mechanism ----

    public void SetSweepSpeed(int col, int speed)
    {
        // Column 0 is ignored here without an EditBlocked message, unlike the water edits. Each
        // sweep setter writes only its own fixed row: Speed, Direction or Distance.
        if (Show == null || col == 0) return;
        var tracker = new ChangeSetBuilder(Show);
        tracker.Track("Speed", col);
        Show.GetOrCreateCell("Speed", col).SweepSpeed = speed;
        // The undo label looks up the speed's display name by its number as a string, falling back
        // to the raw number when it is not in SpeedNames.
        History?.Record("sweep", "Sweep Speed • " + CtlTables.SpeedNames.GetValueOrDefault(speed.ToString(), speed.ToString()), tracker.Build());
        InvalidateVisual();
    }

    public void SetSweepDirection(int col, string direction)
    {
        if (Show == null || col == 0) return;
        var tracker = new ChangeSetBuilder(Show);
        tracker.Track("Direction", col);
        Show.GetOrCreateCell("Direction", col).SweepDirection = direction;
        // An unknown direction code appears in the undo label as the code itself.
        History?.Record("sweep", "Sweep Direction • " + CtlTables.DirectionNames.GetValueOrDefault(direction, direction), tracker.Build());
        InvalidateVisual();
    }

    public void SetSweepDistance(int col, string distance)
    {
        if (Show == null || col == 0) return;
        var tracker = new ChangeSetBuilder(Show);
        tracker.Track("Distance", col);
        Show.GetOrCreateCell("Distance", col).SweepDistance = distance;
        // An unknown distance code appears in the undo label as the code itself.
        History?.Record("sweep", "Sweep Distance • " + CtlTables.DistanceNames.GetValueOrDefault(distance, distance), tracker.Build());
        InvalidateVisual();
    }

    public void PaintSelectionColor(string hex)
    {
        // Selection rows are indices into _visibleRows. The loop also stops at _visibleRows.Count,
        // so a selection reaching past the visible rows cannot index out of range.
        if (Show == null || _selection is not { } sel) return;
        var tracker = new ChangeSetBuilder(Show);
        for (int r = sel.FirstRow; r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            string label = _visibleRows[r].Label;
            if (!IsLightingRow(label)) continue;
            for (int c = sel.FirstCol; c <= sel.LastCol; c++)
            {
                if (c == 0) continue; // Time marker 00:00.0 reserved for Function commands only.
                // Cells inside an existing gradient, other than its start, are skipped. A
                // gradient's start cell can still be repainted.
                if (Show.IsGradientMiddleOrEnd(label, c)) continue; // cannot change existing gradient nodes
                tracker.Track(label, c);
                Show.GetOrCreateCell(label, c).Color = hex;
            }
        }

        var changes = tracker.Build();
        // The selection is kept after painting, unlike the gradient and fade actions, which clear
        // it.
        if (changes.Count > 0) History?.Record("paint", $"Paint {changes.Count} cell(s)", changes);
        InvalidateVisual();
    }

    public void ApplyGradientToSelection(string startHex, string endHex)
    {
        if (Show == null || _selection is not { } sel) return;
        if (sel.FirstCol == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return;
        }

        var tracker = new ChangeSetBuilder(Show);
        // Count is the number of selected columns, stored on the start cell as the gradient's
        // length. Selecting columns 20–29 gives Count 10.
        int count = sel.LastCol - sel.FirstCol + 1;
        for (int r = sel.FirstRow; r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            string label = _visibleRows[r].Label;
            if (!IsLightingRow(label)) continue;

            // Safety: clear any old gradient/fade ownership in this row selection.
            for (int c = sel.FirstCol; c <= sel.LastCol; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell is null) continue;

                // Gradient flags are removed from every cell in the span so no older gradient
                // overlaps the new one. Cell colors are left as they are.
                if (cell.GradientStart || cell.GradientData is not null)
                {
                    tracker.Track(label, c);
                    cell.GradientStart = false;
                    cell.GradientData = null;
                }

                // The five fade fields are always cleared together, so no cell keeps a partial
                // fade.
                if (cell.FadeStart is not null || cell.FadeStartMarker)
                {
                    tracker.Track(label, c);
                    cell.FadeStart = null;
                    cell.FadeEnd = null;
                    cell.FadeStartMarker = false;
                    cell.FadeHex = null;
                    cell.FadeUp = null;
                }
            }

            // Only the first selected column carries the new gradient. The other columns are just
            // cleared of older gradient and fade ownership.
            tracker.Track(label, sel.FirstCol);
            var startCell = Show.GetOrCreateCell(label, sel.FirstCol);
            startCell.GradientStart = true;
            startCell.GradientData = new GradientData
            {
                Count = count,
                StartColor = startHex,
                EndColor = endHex
            };
        }

        var changes = tracker.Build();
        if (changes.Count > 0) History?.Record("gradient", $"Gradient • {changes.Count} row(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// Module Gradient: writes a Lighting Effects span over the selected range
    /// and fans <paramref name="colors"/> across the module side zones,
    /// replacing any Module Gradient the span already started.
    /// </summary>
    public bool ApplyModulesGradient(IReadOnlyList<string> colors, string modules)
    {
        // At least two colors are needed to interpolate between. With no Lighting Effects
        // selection the method returns false without a message; only column 0 raises EditBlocked.
        if (Show == null || colors.Count < 2) return false;
        if (GetLightingEffectsSelectionRowLabel() != "Lighting Effects"
            || GetLightingEffectsSelectionRange() is not (int first, int last)) return false;
        if (first == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return false;
        }

        var config = new LightingEffectsConfig
        {
            FxRow = "Lighting Effects",
            Description = "Module Gradient",
            GradientColors = colors.ToList(),
            GradientModules = modules,
        };

        var tracker = new ChangeSetBuilder(Show);
        // When the span already starts a Module Gradient at this column, its old zone colors are
        // cleared out to the old end first. A shorter new span then leaves no stale colors past
        // last.
        var previous = Show.GetCell("Lighting Effects", first);
        if (previous?.LightingEffectsConfig?.GradientColors != null && previous.LightingEffectsEnd is { } oldEnd)
            ClearGradientModuleCells(previous.LightingEffectsConfig, first, oldEnd, tracker,
                new HashSet<(string Label, int Col)>());
        // The span and the zone colors are written into the same tracker, so undo removes the
        // whole Module Gradient in one step.
        LightingEffectsEditing.WriteSpan(Show, tracker, config, "Lighting Effects", first, last);
        WriteModulesGradient(tracker, config, first, last);

        var changes = tracker.Build();
        if (changes.Count > 0) History?.Record("gradient", $"Module Gradient • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
        return true;
    }

    /// <summary>An active Module Gradient (≥2 colors) — the
    /// trigger for regenerating zone colors on drag-resize.</summary>
    public static bool IsGradientConfigured(LightingEffectsConfig config) =>
        config.GradientColors is { Count: >= 2 };

    /// <summary>
    /// "split", null and any unlisted value all cover modules 1 to 7.
    /// </summary>
    private static (int First, int Last) GradientModuleRange(string? modules) => modules switch
    {
        "1-3" => (1, 3),
        "3-5" => (3, 5),
        "5-7" => (5, 7),
        _ => (1, 7),
    };

    /// <summary>For each module in range: clears the module's main row over
    /// the span and releases it, just after the span, to the color in effect
    /// before it; then fills the Left and Right Side rows with colors taken
    /// along <paramref name="config"/>.<c>GradientColors</c>. "split" mirrors
    /// the colors back from the middle of the modules.</summary>
    private void WriteModulesGradient(ChangeSetBuilder tracker, LightingEffectsConfig config, int first, int last)
    {
        if (Show == null || config.GradientColors is not { Count: >= 2 } colors) return;

        var (start, end) = GradientModuleRange(config.GradientModules);
        // Each module has a Left and a Right side zone, so "1-3" gives 6 slots and the full range
        // gives 14.
        int slots = (end - start + 1) * 2;
        bool split = config.GradientModules == "split";

        string At(int slot)
        {
            // In split mode the second half mirrors the first. With 14 slots, slots 7–13 map to
            // 6–0 and the divisor is 6, so slots 6 and 7 both take the last color and both outer
            // slots take the first.
            if (split) slot = slot < slots / 2 ? slot : slots - 1 - slot;
            double t = (double)slot / (split ? slots / 2 - 1 : slots - 1) * (colors.Count - 1);
            // The clamp keeps the last slot on the final color pair with a fraction of 1 instead
            // of indexing past the list. For example, with 3 colors and 6 slots, slot 5 gives t =
            // 2, so i = 1 and the result is colors[2]; slot 2 gives t = 0.8, which blends
            // colors[0] toward colors[1].
            int i = Math.Min((int)t, colors.Count - 2);
            return ColorMath.Lerp(colors[i], colors[i + 1], t - i);
        }

        // n advances Left then Right, module by module, so the colors run across zones in module
        // order. Inside one zone every column holds the same color.
        int n = 0;
        for (int m = start; m <= end; m++)
        {
            string main = $"Module {m}";

            // Release color: the main row's color before the span, written just
            // after the span unless that cell already has a color or starts a gradient.
            string wall = Show.BackwardScanColor(main, first - 1, 0);
            for (int c = first; c <= last; c++) ClearLightingCell(tracker, main, c);
            // The release color is written only inside the grid and only if the cell after the
            // span has no color and starts no gradient, so an existing cue there is kept.
            if (wall != null && last + 1 < Show.TotalCols)
            {
                var outside = Show.GetCell(main, last + 1);
                if (outside?.Color is null && outside?.GradientStart != true)
                {
                    tracker.Track(main, last + 1);
                    Show.GetOrCreateCell(main, last + 1).Color = wall;
                }
            }

            foreach (string side in new[] { "Left", "Right" })
            {
                string zone = main + " - " + side + " Side";
                string zoneColor = At(n++);
                for (int c = first; c <= last; c++)
                {
                    // Each zone cell loses any gradient or fade ownership before its solid color
                    // is written.
                    ClearLightingCell(tracker, zone, c);
                    tracker.Track(zone, c);
                    Show.GetOrCreateCell(zone, c).Color = zoneColor;
                }
            }
        }
    }

    /// <summary>Removes the Module Gradient side-zone colors in
    /// <paramref name="firstCol"/>–<paramref name="lastCol"/>, skipping cells
    /// already listed in <paramref name="clearedCells"/>.</summary>
    private void ClearGradientModuleCells(LightingEffectsConfig config, int firstCol, int lastCol,
        ChangeSetBuilder tracker, HashSet<(string Label, int Col)> clearedCells)
    {
        if (Show == null || config == null || !IsGradientConfigured(config)) return;

        var (start, end) = GradientModuleRange(config.GradientModules);
        for (int m = start; m <= end; m++)
        {
            foreach (string side in new[] { "Left", "Right" })
            {
                string zone = $"Module {m} - {side} Side";
                for (int c = firstCol; c <= lastCol; c++)
                {
                    // HashSet.Add returns false for a (zone, column) pair already in the set, so
                    // each cell is cleared at most once per shared set. Only the color is cleared,
                    // and a cell is removed once it is empty.
                    if (!clearedCells.Add((zone, c))) continue;
                    var cell = Show.GetCell(zone, c);
                    if (cell is null) continue;
                    tracker.Track(zone, c);
                    cell.Color = null;
                    Show.RemoveCellIfEmpty(zone, c, cell);
                }
            }
        }
    }

    /// <summary>Resize clean-up: clears the zone colors of the old
    /// <paramref name="oldStart"/>–<paramref name="oldEnd"/> span and
    /// regenerates the Module Gradient across the new span.</summary>
    private void RegenerateGradientForResize(ChangeSetBuilder tracker,
        LightingEffectsConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        if (Show == null || !IsGradientConfigured(config)) return;
        // The old span is cleared before the new one is written, so columns in both spans end with
        // the new colors.
        ClearGradientModuleCells(config, oldStart, oldEnd, tracker, new HashSet<(string Label, int Col)>());
        WriteModulesGradient(tracker, config, newStart, newEnd);
    }

    /// <summary>Clears one cell's Lighting Effects ownership — color, gradient
    /// flags, and fade ownership — removing the cell when nothing survives.</summary>
    private void ClearLightingCell(ChangeSetBuilder tracker, string label, int col)
    {
        var cell = Show?.GetCell(label, col);
        // Cells with nothing to clear return before Track, so the change set holds only cells that
        // actually change.
        if (cell is null || (cell.Color is null && !cell.GradientStart && cell.GradientData is null
            && cell.FadeStart is null && !cell.FadeStartMarker)) return;
        tracker.Track(label, col);
        cell.Color = null;
        cell.GradientStart = false;
        cell.GradientData = null;
        cell.FadeStart = null;
        cell.FadeEnd = null;
        cell.FadeStartMarker = false;
        cell.FadeHex = null;
        cell.FadeUp = null;
        // Show is non-null here, because the cell was just found through it.
        Show!.RemoveCellIfEmpty(label, col, cell);
    }

    public void ApplyThreeColorGradientToSelection(string startHex, string centerHex, string endHex)
    {
        if (Show == null || _selection is not { } sel) return;
        if (sel.FirstCol == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return;
        }

        // A one-column selection cannot hold two segments, so it falls back to a two-color
        // gradient from start to end and drops the center color.
        int total = sel.LastCol - sel.FirstCol + 1;
        if (total < 2)
        {
            ApplyGradientToSelection(startHex, endHex);
            return;
        }

        // For 10 columns, half is 5, so the first segment covers 6 columns (F..F+5) and the second
        // starts at F+6 with 4 columns. For 3 columns the counts are 2 and 1. Both segments share
        // centerHex at the joint.
        int half = total / 2;
        int count1 = half + 1;
        int start2Col = sel.FirstCol + half + 1;
        int count2 = total - count1;

        var tracker = new ChangeSetBuilder(Show);
        for (int r = sel.FirstRow; r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            string label = _visibleRows[r].Label;
            if (!IsLightingRow(label)) continue;

            // Safety: clear all existing gradient and fade pointers in the selection range.
            for (int c = sel.FirstCol; c <= sel.LastCol; c++)
            {
                var cell = Show.GetCell(label, c);
                if (cell is null) continue;

                if (cell.GradientStart || cell.GradientData is not null)
                {
                    tracker.Track(label, c);
                    cell.GradientStart = false;
                    cell.GradientData = null;
                }

                if (cell.FadeStart is not null || cell.FadeStartMarker)
                {
                    tracker.Track(label, c);
                    cell.FadeStart = null;
                    cell.FadeEnd = null;
                    cell.FadeStartMarker = false;
                    cell.FadeHex = null;
                    cell.FadeUp = null;
                }
            }

            // Start first gradient from startHex to centerHex
            tracker.Track(label, sel.FirstCol);
            var firstCell = Show.GetOrCreateCell(label, sel.FirstCol);
            firstCell.GradientStart = true;
            firstCell.GradientData = new GradientData
            {
                Count = count1,
                StartColor = startHex,
                EndColor = centerHex
            };
            // Start second gradient from centerHex to endHex
            if (count2 > 0)
            {
                tracker.Track(label, start2Col);
                var secondCell = Show.GetOrCreateCell(label, start2Col);
                secondCell.GradientStart = true;
                secondCell.GradientData = new GradientData
                {
                    Count = count2,
                    StartColor = centerHex,
                    EndColor = endHex
                };
            }
        }

        var changes = tracker.Build();
        if (changes.Count > 0) History?.Record("gradient", $"Gradient • {changes.Count} row(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    public void ApplyFadeToSelection(string currentHex, bool fadeUp)
    {
        if (Show == null || _selection is not { } sel) return;
        if (sel.FirstCol == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return;
        }

        var tracker = new ChangeSetBuilder(Show);
        int count = sel.LastCol - sel.FirstCol + 1;
        for (int r = sel.FirstRow; r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            string label = _visibleRows[r].Label;
            if (!IsLightingRow(label)) continue;

            for (int c = sel.FirstCol; c <= sel.LastCol; c++)
            {
                // Column 0 cannot appear here, because a selection starting at column 0 was
                // refused above. Middle and end cells of existing gradients are left untouched.
                if (Show.IsGradientMiddleOrEnd(label, c)) continue;

                // t runs from 0 at the first column to 1 at the last. Five columns give 0, 0.25,
                // 0.5, 0.75 and 1. A single column gives 0: black for a fade up, currentHex for a
                // fade down.
                double t = count > 1 ? (double)(c - sel.FirstCol) / (count - 1) : 0.0;
                string blendedHex = fadeUp
                    ? ColorMath.Lerp("#000000", currentHex, t)
                    : ColorMath.Lerp(currentHex, "#000000", t);

                tracker.Track(label, c);
                var cell = Show.GetOrCreateCell(label, c);
                cell.Color = blendedHex;
                // Every faded cell records the span in FadeStart and FadeEnd and loses any
                // gradient ownership. Only the first column carries the marker, the source color
                // and the direction.
                cell.GradientStart = false;
                cell.GradientData = null;
                cell.FadeStart = sel.FirstCol;
                cell.FadeEnd = sel.LastCol;
                cell.FadeStartMarker = c == sel.FirstCol;
                cell.FadeHex = c == sel.FirstCol ? currentHex : null;
                cell.FadeUp = c == sel.FirstCol ? fadeUp : null;
            }
        }

        var changes = tracker.Build();
        if (changes.Count > 0) History?.Record("fade", $"{(fadeUp ? "Fade Up" : "Fade Down")} • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    private void ToggleResetCell(int col)
    {
        if (Show == null) return;
        if (col == 0)
        {
            EditBlocked?.Invoke("Time marker 00:00.0 is reserved for Function commands only.");
            return;
        }
        var tracker = new ChangeSetBuilder(Show);
        tracker.Track("Reset Fountain", col);
        var cell = Show.GetOrCreateCell("Reset Fountain", col);
        // The cell is created if missing and then flipped. Turning the flag off removes the cell
        // when nothing else is stored in it.
        cell.Reset = !cell.Reset;
        if (!cell.Reset)
            Show.RemoveCellIfEmpty("Reset Fountain", col, cell);
        var changes = tracker.Build();
        // The label is chosen after the flip, so it names the new state.
        if (changes.Count > 0) History?.Record("reset", cell.Reset ? "Reset marker added" : "Reset marker removed", changes);
        InvalidateVisual();
    }

    private void ApplyWaterLevelToSelection(int level)
    {
        if (Show == null || _selection is not { } sel) return;

        var tracker = new ChangeSetBuilder(Show);
        // Blocked cells are skipped one by one, the rest of the selection is still applied, and
        // one message is raised at the end.
        bool blocked = false;
        for (int r = sel.FirstRow; r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            string label = _visibleRows[r].Label;
            if (!IsWaterRow(label)) continue;
            for (int c = sel.FirstCol; c <= sel.LastCol; c++)
            {
                // Same rules as Set Water Level: column 0 is reserved, and
                // Spout/Helix blocks nonzero levels.
                if (c == 0 || (level > 0 && Show.IsSpoutHelixBlocked(label, c))) { blocked = true; continue; }
                tracker.Track(label, c);
                Show.GetOrCreateCell(label, c).Water = level;
            }
        }

        var changes = tracker.Build();
        if (changes.Count > 0) History?.Record("water", $"Water {changes.Count} cell(s) @ Level {level}", changes);
        if (blocked)
        {
            EditBlocked?.Invoke("Some cells in the selection could not be set (column-0 protection or a Spout/Helix conflict).");
        }
        InvalidateVisual();
    }

    // ---- Mouse -----------------------------------------------------------

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        // Right-click does nothing when the option is off or during playback, and the event is
        // then not marked handled.
        if (!RightClickDeleteEnabled || IsPlaying) return;
        var p = e.GetPosition(this);
        // Hover is updated only to the right of the row header. A click over the header reuses the
        // previous hover cell.
        if (p.X > Viewport.HeaderWidth)
        {
            _hoverRow = RowAt(p.Y);
            _hoverCol = ColAt(p.X);
        }

        // The one-cell selection is set before ClearSelectionOrHoverCell runs, so that call sees
        // the clicked cell as the selection. A negative row or column leaves no selection.
        _selection = _hoverRow < 0 || _hoverCol < 0 ? null : new GridSelection(_hoverRow, _hoverRow, _hoverCol, _hoverCol);
        ClearSelectionOrHoverCell();
        InvalidateVisual();
        // Marking the event handled stops WPF from routing the right-click further.
        e.Handled = true;
    }
}
