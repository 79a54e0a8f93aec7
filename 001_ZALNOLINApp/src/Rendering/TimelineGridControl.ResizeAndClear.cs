/*
 * Resizes the left edge of a fade block, re-lays out lighting and chase effects after a block
 * resize, and clears selected or hovered cells. The fade resize reads the drag state, reads the
 * start colour and direction from the current start cell, and rewrites every cell from the new
 * start to the fixed end column as a linear blend with black. Each Regenerate*ForResize helper
 * clears the module cells that the resize left behind, then hands the new range to that effect's
 * writer, using the caller's ChangeSetBuilder. ClearCells sorts each selected row into one kind
 * and clears whole blocks, cascade children, sweep rows and notes. Track is called on each cell
 * before it is changed, and one history entry is recorded at the end.
 */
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
    // ── Resize fade ──────────────────────────────────────────────────────────

    private void CommitFadeResizeLeft()
    {
        // originalStart is the drag target column, which becomes the fade's new start, while
        // oldStart (read below) is the start stored on the cells. The drag fields are copied out
        // first because the next line resets them.
        int row = _moveDragRow, endCol = _fadeResizeEndCol, originalStart = _moveDragTargetCol;
        // The drag is ended before any check, so every early return leaves no drag in progress;
        // each exit also calls InvalidateVisual so the grid is redrawn without the drag preview.
        _moveDragKind = MoveDragKind.None; _moveDragTargetCol = -1;

        if (Show is null || row < 0 || row >= _visibleRows.Count) { InvalidateVisual(); return; }
        string rowLabel = _visibleRows[row].Label;

        var origCell = Show.GetCell(rowLabel, endCol);
        // The end column must belong to a fade, and its FadeStart gives the current start. A drop
        // on that same column changes nothing, so nothing is recorded.
        if (origCell?.FadeStart is not int oldStart) { InvalidateVisual(); return; }
        if (originalStart == oldStart) { InvalidateVisual(); return; }

        var oldCell = Show.GetCell(rowLabel, oldStart);
        // Only the start cell carries the fade colour and direction (see the rewrite loop below),
        // so they are read from the old start before anything is rewritten.
        if (oldCell?.FadeHex is not { } startHex || oldCell.FadeUp is not bool isFadeUp) { InvalidateVisual(); return; }

        var tracker = new ChangeSetBuilder(Show);

        // When the start moves right, the columns it leaves are stripped of all fade fields and
        // removed if nothing else remains. For example, moving the start from 3 to 5 clears
        // columns 3 and 4. When the start moves left, nothing needs removing because the loop
        // below covers every column.
        if (originalStart > oldStart) // shrink: remove orphaned left cells
        {
            for (int col = oldStart; col < originalStart; col++)
            {
                var cell = Show.GetCell(rowLabel, col);
                if (cell is null) continue;
                tracker.Track(rowLabel, col);
                cell.Color = null; cell.FadeStart = null; cell.FadeEnd = null;
                cell.FadeStartMarker = false; cell.FadeHex = null; cell.FadeUp = null;
                Show.RemoveCellIfEmpty(rowLabel, col, cell);
            }
        }

        // The blend factor runs from 0 at the new start to 1 at endCol. For start 2 and end 6,
        // total is 5 and t is 0, 0.25, 0.5, 0.75, 1. A fade up goes from black to startHex and a
        // fade down goes from startHex to black. A one-cell fade has total 1, so t stays 0 and no
        // division by zero occurs.
        int total = endCol - originalStart + 1;
        for (int c = originalStart; c <= endCol; c++)
        {
            double t = total > 1 ? (double)(c - originalStart) / (total - 1) : 0.0;
            string color = isFadeUp ? ColorMath.Lerp("#000000", startHex, t) : ColorMath.Lerp(startHex, "#000000", t);
            tracker.Track(rowLabel, c);
            var cell = Show.GetOrCreateCell(rowLabel, c);
            cell.Color = color; cell.FadeStart = originalStart; cell.FadeEnd = endCol;
            // Only the new start cell keeps the marker, hex and direction, and every other cell
            // gets null. When growing left, this also strips them from the old start cell.
            cell.FadeStartMarker = c == originalStart; cell.FadeHex = c == originalStart ? startHex : null;
            cell.FadeUp = c == originalStart ? isFadeUp : null;
        }

        // The cells cleared on a shrink and the cells rewritten here were tracked by the same
        // builder, so one undo entry covers both.
        History?.Record("fade-resize", $"Resize {(isFadeUp ? "Fade Up" : "Fade Down")} • {total} cell(s)", tracker.Build());
        InvalidateVisual();
    }

    /// <summary>
    /// Unlike the lighting helpers, this clears water on every chase step target across the whole
    /// old range, not only the columns outside the new range. WriteChaseWaterLevels then writes the
    /// new range. The targets are put in a HashSet so each row is scanned once even if several
    /// steps name it.
    /// </summary>
    private void RegenerateChaseForResize(ChangeSetBuilder tracker, ChaseConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        if (Show is null) return;
        foreach (var target in config.Steps.Select(s => s.Target).ToHashSet())
            for (int col = oldStart; col <= oldEnd; col++)
            {
                var cell = Show.GetCell(target, col);
                if (cell?.Water is null) continue;
                tracker.Track(target, col); cell.Water = null; Show.RemoveCellIfEmpty(target, col, cell);
            }
        WriteChaseWaterLevels(tracker, config, newStart, newEnd);
    }

    private void RegenerateSparkleForResize(ChangeSetBuilder tracker, LightingEffectsConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        // Sparkle is rebuilt only when modules are set and there is a solid or gradient
        // background; otherwise the module cells are left as they are.
        if (Show is null || config.SparkleModules is not { } mods || (config.SparkleBackground is null && config.SparkleBackgroundGradient is null)) return;
        var moduleLabels = LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, mods);
        if (moduleLabels.Count == 0) return;

        foreach (var label in moduleLabels)
            for (int col = oldStart; col <= oldEnd; col++)
            {
                // Only columns outside the new range are cleared here; columns inside it are left
                // for WriteSparkleForConfig.
                if (col >= newStart && col <= newEnd) continue;
                var cell = Show.GetCell(label, col);
                if (cell is null) continue;
                tracker.Track(label, col); cell.Color = null; Show.RemoveCellIfEmpty(label, col, cell);
            }

        var glintsForMode = SparkleGlintsForMode(config);
        // The defaults are a 0.5 second speed and "Random" mode. A null pattern becomes an empty
        // list so the writer still runs over the new range.
        var pattern = BuildSparklePattern(moduleLabels, glintsForMode, config.SparkleSpeedSeconds ?? 0.5, newStart, newEnd, config.SparkleMode ?? "Random")
                       ?? new List<SparkleStep>();
        WriteSparkleForConfig(tracker, config, moduleLabels, pattern, newStart, newEnd);
    }

    private void RegenerateBounceForResize(ChangeSetBuilder tracker, LightingEffectsConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        if (Show is null || config.BounceModules is not { } mods) return;
        var fillType = config.BounceFillType ?? "Flow";
        // "Single" fill needs a solid or gradient background. A missing fill type counts as
        // "Flow", which needs no background.
        if (fillType == "Single" && config.BounceBackground is null && config.BounceBackgroundGradient is null) return;
        var colors = config.BounceColors;
        // Every fill type needs at least one bounce colour; an empty or missing list returns
        // before any cell is cleared.
        if (colors is null || colors.Count <= 0) return;
        var moduleLabels = LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, mods);
        if (moduleLabels.Count == 0) return;

        foreach (var label in moduleLabels)
            for (int col = oldStart; col <= oldEnd; col++)
            {
                if (col >= newStart && col <= newEnd) continue;
                var cell = Show.GetCell(label, col);
                if (cell is null) continue;
                tracker.Track(label, col); cell.Color = null; Show.RemoveCellIfEmpty(label, col, cell);
            }

        var speed = config.BounceSpeedSeconds ?? 0.5;
        var direction = config.BounceDirection ?? "Left";
        var startLeft = config.BouncePingPongStartLeft ?? true;

        // "Blend" uses the blend writer with a blend mode that defaults to "Loop". "Single" writes
        // the pattern over the background. Any other value, including the "Flow" default, uses the
        // plain pattern writer.
        switch (fillType)
        {
            case "Blend":
                WriteBounceModuleColorsBlend(tracker, moduleLabels, colors, speed, direction, startLeft, config.BounceBlendMode ?? "Loop", newStart, newEnd);
                break;
            case "Single":
            {
                var pattern = BuildBouncePattern(moduleLabels, colors, direction, startLeft, speed, newStart, newEnd)
                               ?? new List<BounceStep>();
                WriteBounceModuleColorsSingle(tracker, config.BounceBackground, config.BounceBackgroundGradient, moduleLabels, pattern, speed, newStart, newEnd);
                break;
            }
            default:
            {
                var pattern = BuildBouncePattern(moduleLabels, colors, direction, startLeft, speed, newStart, newEnd)
                               ?? new List<BounceStep>();
                WriteBounceModuleColors(tracker, pattern, speed, newStart, newEnd);
                break;
            }
        }
    }

    private void RegenerateScrollForResize(ChangeSetBuilder tracker, LightingEffectsConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        // Scroll needs modules, at least one colour and a direction; if any is missing, the range
        // is left untouched.
        if (Show is null || config.ScrollModules is not { } mods || config.ScrollColors is not { Count: > 0 }) return;
        if (config.ScrollDirection is null) return;
        var moduleLabels = LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, mods);
        if (moduleLabels.Count == 0) return;

        foreach (var label in moduleLabels)
            for (int col = oldStart; col <= oldEnd; col++)
            {
                if (col >= newStart && col <= newEnd) continue;
                var cell = Show.GetCell(label, col);
                if (cell is null) continue;
                tracker.Track(label, col); cell.Color = null; Show.RemoveCellIfEmpty(label, col, cell);
            }

        // Modules are grouped and ordered by direction. Width defaults to 1, and looping is on
        // when the cycle mode is missing or is "Loop".
        var orderedGroups = BuildScrollGroups(moduleLabels, config.ScrollDirection);
        var speed = config.ScrollSpeedSeconds ?? 0.5;
        var width = config.ScrollWidth ?? 1;
        var loop = (config.ScrollCycleMode ?? "Loop") == "Loop";

        // Only an exact "Blend" fill type uses the blend writer; null or any other value uses the
        // plain writer.
        if (config.ScrollFillType == "Blend")
            WriteScrollModuleColorsBlend(tracker, orderedGroups, config.ScrollColors, speed, width, loop, newStart, newEnd);
        else
            WriteScrollModuleColors(tracker, orderedGroups, config.ScrollColors, speed, width, loop, newStart, newEnd);
    }

    private void RegenerateFlashForResize(ChangeSetBuilder tracker, LightingEffectsConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        if (Show is null || config.FlashEffect is not { } effect) return;
        // "EQ" and "Fire" need no FlashColor, while every other effect returns without one. "EQ"
        // targets all module labels of the FX row, and the others target only FlashModules.
        var isEqEffect = effect == "EQ" || effect == "Fire";
        if (!isEqEffect && config.FlashColor is null) return;

        var moduleLabels = effect == "EQ"
            ? LightingEffectsEditing.GetAllTargetModuleLabels(config.FxRow)
            : LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, config.FlashModules);
        if (moduleLabels.Count == 0) return;

        foreach (var label in moduleLabels)
            for (int col = oldStart; col <= oldEnd; col++)
            {
                if (col >= newStart && col <= newEnd) continue;
                var cell = Show.GetCell(label, col);
                if (cell is null) continue;
                tracker.Track(label, col); cell.Color = null; Show.RemoveCellIfEmpty(label, col, cell);
            }

        WriteFlashEffect(tracker, config, moduleLabels, newStart, newEnd);
    }

    // ── Water-level / clear helpers ──────────────────────────────────────────

    public void ApplySelectionDigit(int level) => ApplyWaterLevelToSelection(level);

    public void ClearSelectionOrHoverCell()
    {
        // A sweep block or wave2 block at the selection takes priority; if either is deleted, no
        // other cells are cleared.
        if (TryDeleteSweepBlockAtSelection()) return;
        if (TryDeleteWave2BlockAtSelection()) return;
        // Without a selection, the hovered cell becomes a one-cell selection. With neither a
        // selection nor a hover, nothing is cleared.
        var target = _selection ?? (_hoverRow >= 0 && _hoverCol >= 0
            ? new GridSelection(_hoverRow, _hoverRow, _hoverCol, _hoverCol) : null);
        if (target is { } sel)
            ClearCells(sel, allowColumnZero: (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.None);
    }

    private void ClearCells(GridSelection sel, bool allowColumnZero)
    {
        if (Show is null) return;
        var tracker = new ChangeSetBuilder(Show);
        // The visited sets make each wave, effects or chase block clear once, even when the
        // selection covers several of its cells. clearedLightingRefs is also passed to the
        // module-clear helpers, so a lighting cell already cleared by a cascade, a sweep or an
        // effect is skipped.
        var visitedWaveStarts    = new HashSet<(string label, int start)>();
        var visitedEffectsStarts = new HashSet<(string label, int start)>();
        var visitedChaseStarts   = new HashSet<(string label, int start)>();
        var clearedLightingRefs  = new HashSet<(string label, int col)>();
        bool notesDirty = false;

        // Selected rows past the visible row count are ignored.
        for (int r = sel.FirstRow; r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            var label = _visibleRows[r].Label;
            // The kinds are exclusive and checked in order: water, lighting (or any row with
            // cascade children), wave, effects, chase, sweep parent, notes. A label matching
            // several kinds gets the first match.
            bool isWaterRow    = IsWaterRow(label);
            bool isLightingRow = !isWaterRow && (IsLightingRow(label) || ClearCascadeChildren.ContainsKey(label));
            bool isWaveRow     = !isWaterRow && !isLightingRow && IsWaveRow(label);
            bool isEffectsRow  = !isWaterRow && !isLightingRow && !isWaveRow && IsLightingEffectsRow(label);
            bool isChaseRow    = !isWaterRow && !isLightingRow && !isWaveRow && !isEffectsRow && IsChaseRow(label);
            bool isSweepParent = !isWaterRow && !isLightingRow && !isWaveRow && !isEffectsRow && !isChaseRow && label == SweepParentLabel;
            bool isNotesRow    = !isWaterRow && !isLightingRow && !isWaveRow && !isEffectsRow && !isChaseRow && !isSweepParent && label == NotesRowLabel;

            // Rows of no listed kind are left untouched.
            if (!isWaterRow && !isLightingRow && !isWaveRow && !isEffectsRow && !isChaseRow && !isSweepParent && !isNotesRow) continue;

            for (int c = sel.FirstCol; c <= sel.LastCol; c++)
            {
                if (c == 0 && !allowColumnZero) continue;

                if (isNotesRow)
                {
                    // The manual-note flag is dropped only when a note existed at that column.
                    // Note removals do not go through the tracker and are reported through
                    // NotesChanged after the loop.
                    if (Show.Notes.Remove(c)) { Show.ManualNoteColumns.Remove(c); notesDirty = true; }
                    continue;
                }

                if (isSweepParent)
                {
                    // The sweep parent has no cell of its own to clear; each sweep child row is
                    // cleared at the same column instead.
                    foreach (var childLabel in SweepChildRows)
                    {
                        if (!clearedLightingRefs.Add((childLabel, c))) continue;
                        var childCell = Show.GetCell(childLabel, c);
                        if (childCell is not null) ClearSweepCell(childLabel, c, childCell, tracker);
                    }
                    continue;
                }

                var cell = Show.GetCell(label, c);
                if (cell is null) continue;

                if (isWaveRow)
                {
                    // A wave cell without a block range loses only its WaveCtl.
                    if (cell.WaveStart is not int wStart || cell.WaveEnd is not int wEnd)
                    {
                        if (cell.WaveCtl is null) continue;
                        tracker.Track(label, c); cell.WaveCtl = null; Show.RemoveCellIfEmpty(label, c, cell);
                        continue;
                    }
                    // The whole wave block, from its start to its end, is cleared the first time
                    // any of its cells is met.
                    if (!visitedWaveStarts.Add((label, wStart))) continue;
                    for (int wc = wStart; wc <= wEnd; wc++)
                    {
                        var wCell = Show.GetCell(label, wc);
                        if (wCell is null) continue;
                        tracker.Track(label, wc);
                        wCell.WaveConfig = null; wCell.WaveStart = null; wCell.WaveEnd = null; wCell.WaveStartMarker = false;
                        Show.RemoveCellIfEmpty(label, wc, wCell);
                    }
                }
                else if (isEffectsRow)
                {
                    if (cell.LightingEffectsStart is not int lStart || cell.LightingEffectsEnd is not int lEnd) continue;
                    if (!visitedEffectsStarts.Add((label, lStart))) continue;
                    // The config is read from the start cell before the loop nulls it, because the
                    // module-clear helpers below need it to find which module cells the block
                    // wrote.
                    var fxConfig = Show.GetCell(label, lStart)?.LightingEffectsConfig;
                    for (int lc = lStart; lc <= lEnd; lc++)
                    {
                        var lCell = Show.GetCell(label, lc);
                        if (lCell is null) continue;
                        tracker.Track(label, lc);
                        lCell.LightingEffectsConfig = null; lCell.LightingEffectsStart = null; lCell.LightingEffectsEnd = null; lCell.LightingEffectsStartMarker = false;
                        Show.RemoveCellIfEmpty(label, lc, lCell);
                    }
                    ClearSparkleModuleCells(fxConfig, lStart, lEnd, tracker, clearedLightingRefs);
                    ClearBounceModuleCells(fxConfig, lStart, lEnd, tracker, clearedLightingRefs);
                    ClearScrollModuleCells(fxConfig, lStart, lEnd, tracker, clearedLightingRefs);
                    ClearFlashModuleCells(fxConfig, lStart, lEnd, tracker, clearedLightingRefs);
                    ClearGroupsModuleCells(fxConfig, lStart, lEnd, tracker, clearedLightingRefs);
                    ClearGradientModuleCells(fxConfig, lStart, lEnd, tracker, clearedLightingRefs);
                }
                else if (isChaseRow)
                {
                    if (cell.ChaseStart is not int cStart || cell.ChaseEnd is not int cEnd) continue;
                    if (!visitedChaseStarts.Add((label, cStart))) continue;
                    // As with effects, the chase config is saved before clearing so that its water
                    // cells can be removed afterwards.
                    var chaseConfig = Show.GetCell(label, cStart)?.ChaseConfig;
                    for (int cc = cStart; cc <= cEnd; cc++)
                    {
                        var cCell = Show.GetCell(label, cc);
                        if (cCell is null) continue;
                        tracker.Track(label, cc);
                        cCell.ChaseConfig = null; cCell.ChaseStart = null; cCell.ChaseEnd = null; cCell.ChaseStartMarker = false;
                        Show.RemoveCellIfEmpty(label, cc, cCell);
                    }
                    ClearChaseWaterCells(chaseConfig, cStart, cEnd, tracker, clearedLightingRefs);
                }
                else if (isLightingRow)
                {
                    // The cell is marked as visited before the checks, so a skipped empty cell is
                    // not revisited by a cascade either.
                    if (!clearedLightingRefs.Add((label, c))) continue;
                    // A cell counts as part of a gradient if it is a gradient start, holds
                    // gradient data, or is a middle or end cell according to the show.
                    bool partOfGradient = cell.GradientStart || cell.GradientData is not null || Show!.IsGradientMiddleOrEnd(label, c);
                    bool hasValues = cell.Color is not null || cell.VisualColor is not null;
                    if (!hasValues && !partOfGradient) continue;
                    ClearLightingCell(label, c, cell, tracker);
                    // Cascade children at the same column are cleared only for cells that are not
                    // part of a gradient, and children already cleared are skipped.
                    if (!partOfGradient && ClearCascadeChildren.TryGetValue(label, out var cascadeChildren))
                        foreach (var childLabel in cascadeChildren)
                        {
                            if (!clearedLightingRefs.Add((childLabel, c))) continue;
                            var childCell = Show.GetCell(childLabel, c);
                            if (childCell is not null) ClearLightingCell(childLabel, c, childCell, tracker);
                        }
                }
                else
                {
                    // On water rows only the Water value is cleared; other fields on the cell
                    // stay.
                    if (cell.Water is null) continue;
                    tracker.Track(label, c); cell.Water = null; Show.RemoveCellIfEmpty(label, c, cell);
                }
            }
        }

        var changes = tracker.Build();
        // An undo entry is recorded only when something was tracked, and its label counts the
        // tracked cells.
        if (changes.Count > 0) History?.Record("clear", $"Clear {changes.Count} cell(s)", changes);
        if (notesDirty) NotesChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Clears colour, visual colour, gradient and all fade fields together, so no fade or gradient
    /// pieces are left on the cell.
    /// </summary>
    private void ClearLightingCell(string label, int col, CellData cell, ChangeSetBuilder tracker)
    {
        tracker.Track(label, col);
        cell.Color = null; cell.VisualColor = null; cell.GradientData = null; cell.GradientStart = false;
        cell.FadeStart = null; cell.FadeEnd = null; cell.FadeStartMarker = false;
        cell.FadeHex = null; cell.FadeUp = null;
        Show!.RemoveCellIfEmpty(label, col, cell);
    }

    /// <summary>
    /// Only the sweep property that matches the row label is cleared. Any other label is still
    /// tracked and passed to RemoveCellIfEmpty, but nothing on it is changed.
    /// </summary>
    private void ClearSweepCell(string label, int col, CellData cell, ChangeSetBuilder tracker)
    {
        tracker.Track(label, col);
        switch (label)
        {
            case "Speed":    cell.SweepSpeed = null;    break;
            case "Direction": cell.SweepDirection = null; break;
            case "Distance":  cell.SweepDistance = null;  break;
        }
        Show!.RemoveCellIfEmpty(label, col, cell);
    }
}
