/*
 * Writes and clears lighting-effect patterns on module rows, and handles the cell clipboard and
 * column-range picking for the timeline grid. Each writer takes a ChangeSetBuilder, passes every
 * (label, column) to Track before touching the cell, then sets or nulls its Color and hands nulled
 * cells to RemoveCellIfEmpty. Public entry points create the tracker, call the writers, and record
 * the built change list in History as one entry before redrawing. The Clear*ModuleCells helpers
 * share one HashSet of visited (label, column) pairs, so several effects clearing the same area
 * reach each cell once. Range picking works by setting _rangeMode, resetting the start and hover
 * columns in EnterRangeMode, and reporting progress through RangeStatusChanged until
 * CancelRangeMode returns to None.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ZALNOLIN.App.Audio;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    // Audio Flash: writes a per-column on/off flash pattern across the target modules' rows.
    private void WriteFlashOnOffPattern(ChangeSetBuilder tracker, IReadOnlyList<string> moduleLabels, string color,
        bool[] onColumns, int firstCol)
    {
        // Index i of onColumns maps to column firstCol + i, so the array length sets how many
        // columns are written. For example, firstCol 40 with [true, false] colors column 40 and
        // clears column 41 on every target module.
        if (Show == null || moduleLabels.Count == 0) return;
        for (int i = 0; i < onColumns.Length; i++)
        {
            int col = firstCol + i;
            foreach (var label in moduleLabels)
            {
                // The cell is tracked before GetOrCreateCell and the color change, the same order
                // every writer in this class keeps.
                tracker.Track(label, col);
                var cell = Show.GetOrCreateCell(label, col);
                // An off column gets a null color, and the cell then goes to RemoveCellIfEmpty, so
                // switching a column off does not leave a cell behind.
                cell.Color = onColumns[i] ? color : null;
                if (cell.Color == null)
                    Show.RemoveCellIfEmpty(label, col, cell);
            }
        }
    }

    // Audio Flash EQ: fills the target modules from one side (left->right or right->left) in proportion to each column's
    // audio level. Reads the selected audio file synchronously; a failed read just skips the whole write.
    private void WriteFlashEq(ChangeSetBuilder tracker, IReadOnlyList<string> moduleLabels, string direction, bool solid,
        int sensitivity, string audioPath, int firstCol, int lastCol)
    {
        if (Show == null || moduleLabels.Count == 0) return;
        List<double> levels;
        string[] palette;
        try
        {
            // Columns are tenths of a second, so the analysed window runs from firstCol / 10 to
            // (lastCol + 1) / 10. Columns 50 to 59 become 5.0 s to 6.0 s. Any exception here
            // returns before a cell is tracked or changed.
            var (samples, sampleRate) = AudioSampleReader.ReadChannel0(audioPath, AudioLoadPolicy.IsUnencryptedBypassHeld());
            levels = FlashAnalyzer.AnalyzeEqLevels(samples, sampleRate, firstCol / 10.0, (lastCol + 1) / 10.0, sensitivity);
        }
        catch { return; }
        palette = FlashAnalyzer.GetPositionColors(moduleLabels.Count);
        // With "Right", position 0 becomes the last module label, so the fill grows from the other
        // side. Any other direction value keeps the given order.
        var positionOrder = direction == "Right" ? System.Linq.Enumerable.Reverse(moduleLabels).ToList() : moduleLabels.ToList();
        for (int col = firstCol; col <= lastCol; col++)
        {
            int i = col - firstCol;
            // The level is scaled by the module count, and columns beyond the returned levels
            // count as 0. With 5 modules and a level of 0.54, scaled is 2.7. Solid mode rounds
            // this to 3 full positions. Non-solid mode gives 2 full positions and a fraction of
            // 0.7 for position 2.
            double scaled = (i < levels.Count ? levels[i] : 0) * moduleLabels.Count;
            int full = solid ? (int)Math.Round(scaled) : (int)Math.Floor(scaled);
            double frac = solid ? 0 : scaled - full;
            for (int p = 0; p < positionOrder.Count; p++)
            {
                tracker.Track(positionOrder[p], col);
                var cell = Show.GetOrCreateCell(positionOrder[p], col);
                // Positions below full take their palette color. In non-solid mode, the one
                // boundary position is passed to ColorMath.Lerp with black, its palette color and
                // frac, but only when frac exceeds 0.05. Every other position is cleared.
                string? color = p < full ? palette[p]
                    : (!solid && p == full && frac > 0.05 ? ColorMath.Lerp("#000000", palette[p], frac) : null);
                cell.Color = color;
                if (cell.Color == null) Show.RemoveCellIfEmpty(positionOrder[p], col, cell);
            }
        }
    }

    /// <summary>
    /// Only cells that already exist are touched. A pair is still added to clearedCells when no
    /// cell exists, so later clears sharing the set skip it too.
    /// </summary>
    private void ClearSparkleModuleCells(LightingEffectsConfig config, int firstCol, int lastCol, ChangeSetBuilder tracker, HashSet<(string, int)> clearedCells)
    {
        // A null config, or one without SparkleModules, clears nothing.
        if (Show is null || config?.SparkleModules is not { } sm) return;
        foreach (string label in LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, sm))
            for (int c = firstCol; c <= lastCol; c++)
                if (clearedCells.Add((label, c)))
                {
                    CellData? cell = Show.GetCell(label, c);
                    if (cell == null) continue;
                    tracker.Track(label, c);
                    cell.Color = null;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
    }

    /// <summary>
    /// Same sweep as the sparkle clear, driven by BounceModules.
    /// </summary>
    private void ClearBounceModuleCells(LightingEffectsConfig config, int firstCol, int lastCol, ChangeSetBuilder tracker, HashSet<(string, int)> clearedCells)
    {
        if (Show is null || config?.BounceModules is not { } bm) return;
        foreach (string label in LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, bm))
            for (int c = firstCol; c <= lastCol; c++)
                if (clearedCells.Add((label, c)))
                {
                    CellData? cell = Show.GetCell(label, c);
                    if (cell == null) continue;
                    tracker.Track(label, c);
                    cell.Color = null;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
    }

    /// <summary>
    /// Same sweep again, driven by ScrollModules.
    /// </summary>
    private void ClearScrollModuleCells(LightingEffectsConfig config, int firstCol, int lastCol, ChangeSetBuilder tracker, HashSet<(string, int)> clearedCells)
    {
        if (Show is null || config?.ScrollModules is not { } sm) return;
        foreach (string label in LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, sm))
            for (int c = firstCol; c <= lastCol; c++)
                if (clearedCells.Add((label, c)))
                {
                    CellData? cell = Show.GetCell(label, c);
                    if (cell == null) continue;
                    tracker.Track(label, c);
                    cell.Color = null;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
    }

    private void ClearFlashModuleCells(LightingEffectsConfig config, int firstCol, int lastCol, ChangeSetBuilder tracker, HashSet<(string, int)> clearedCells)
    {
        // Returns unless FlashEffect is set. Non-EQ effects clear only the FlashModules targets.
        if (Show is null || config?.FlashEffect is null) return;
        // EQ targets every module row at once (see WriteFlashEq), so clearing must sweep every module row.
        IReadOnlyList<string> labels = config.FlashEffect == "EQ"
            ? LightingEffectsEditing.GetAllTargetModuleLabels(config.FxRow)
            : LightingEffectsEditing.GetTargetModuleLabels(config.FxRow, config.FlashModules);
        foreach (string label in labels)
            for (int c = firstCol; c <= lastCol; c++)
                if (clearedCells.Add((label, c)))
                {
                    CellData? cell = Show.GetCell(label, c);
                    if (cell == null) continue;
                    tracker.Track(label, c);
                    cell.Color = null;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
    }

    // Any Groups color slot non-null → the group is ON; all null → OFF.
    public static bool IsGroupsConfigured(LightingEffectsConfig config)
        => config.GroupsColorA != null || config.GroupsColorB != null || config.GroupsColorLeft != null
        || config.GroupsColorRight != null || config.GroupsColorAll != null;

    /// <summary>Resolves each module label to its configured Groups color (or null = clear): All broadcasts to all,
    /// 2 colors alternate by position index (odd→A, even→B), Left/Right split the module count into halves.
    /// A/B wins if both A/B and Left/Right are present.</summary>
    public static Dictionary<string, string?> ResolveGroupsColors(IReadOnlyList<string> moduleLabels, LightingEffectsConfig config)
    {
        // GroupsColorAll overrides every other slot and is written to every label, even if A/B or
        // Left/Right are also set.
        var resolved = new Dictionary<string, string?>();
        if (config.GroupsColorAll is { } all)
        {
            foreach (string label in moduleLabels) resolved[label] = all;
            return resolved;
        }

        int total = moduleLabels.Count;
        // With an odd count, the middle label is in neither half. For 5 modules, the first 2
        // labels are left and the last 2 are right, so the third resolves to null (cleared) in
        // Left/Right mode.
        var leftHalf = new HashSet<string>(moduleLabels.Take(total / 2));
        var rightHalf = new HashSet<string>(moduleLabels.Skip(total - total / 2));
        bool ab = config.GroupsColorA != null || config.GroupsColorB != null;
        bool lr = config.GroupsColorLeft != null || config.GroupsColorRight != null;

        for (int i = 0; i < total; i++)
        {
            string label = moduleLabels[i];
            string? color = null;
            // Alternation is by list index: index 0, 2, 4 get A and index 1, 3 get B. If only A is
            // set, the B positions resolve to null and are cleared.
            if (ab) color = (i + 1) % 2 == 1 ? config.GroupsColorA : config.GroupsColorB;
            else if (lr) color = leftHalf.Contains(label) ? config.GroupsColorLeft : rightHalf.Contains(label) ? config.GroupsColorRight : null;
            resolved[label] = color;
        }
        return resolved;
    }

    /// <summary>
    /// Every column of the span is written for every label, so a null resolved color actively
    /// clears that label's cells. A label missing from the dictionary also gets null.
    /// </summary>
    private void WriteGroupsColors(ChangeSetBuilder tracker, LightingEffectsConfig config, IReadOnlyList<string> moduleLabels, int firstCol, int lastCol)
    {
        if (Show is null) return;
        var resolved = ResolveGroupsColors(moduleLabels, config);
        foreach (string label in moduleLabels)
        {
            string? color = resolved.GetValueOrDefault(label);
            for (int c = firstCol; c <= lastCol; c++)
            {
                tracker.Track(label, c);
                CellData cell = Show.GetOrCreateCell(label, c);
                cell.Color = color;
                if (cell.Color == null) Show.RemoveCellIfEmpty(label, c, cell);
            }
        }
    }

    public void ApplyGroupsPattern(LightingEffectsConfig config)
    {
        if (Show is null || !IsGroupsConfigured(config)) return;
        // Returns when GetLightingEffectsSelectionRange yields no range. Otherwise sS and sE are
        // the span's first and last columns.
        if (GetLightingEffectsSelectionRange() is not var (sS, sE)) return;
        var moduleLabels = LightingEffectsEditing.GetAllTargetModuleLabels(config.FxRow);
        if (moduleLabels.Count == 0) return;

        var tracker = new ChangeSetBuilder(Show);
        // The span is written on the effects row, defaulting to "Lighting Effects" when FxRow is
        // null, before the module colors. Both go through one tracker, so undo restores the span
        // and its colors together.
        LightingEffectsEditing.WriteSpan(Show, tracker, config, config.FxRow ?? "Lighting Effects", sS, sE);
        WriteGroupsColors(tracker, config, moduleLabels, sS, sE);

        var changes = tracker.Build();
        // An entry is recorded only if something changed. The selection is cleared either way once
        // the pattern is applied.
        if (changes.Count > 0) History?.Record("groups", $"Groups • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// On a span resize, columns that leave the span are cleared and the new span is fully
    /// rewritten. For example, with old 10–30 and new 20–40, columns 10–19 are cleared and columns
    /// 20–40 are written. Overlapping columns are overwritten, not cleared first.
    /// </summary>
    private void RegenerateGroupsForResize(ChangeSetBuilder tracker, LightingEffectsConfig config, int oldStart, int oldEnd, int newStart, int newEnd)
    {
        if (Show is null || !IsGroupsConfigured(config)) return;
        var moduleLabels = LightingEffectsEditing.GetAllTargetModuleLabels(config.FxRow);
        if (moduleLabels.Count == 0) return;

        // Clear colors for columns that were in the old span but not the new one.
        foreach (string label in moduleLabels)
            for (int c = oldStart; c <= oldEnd; c++)
            {
                if (c >= newStart && c <= newEnd) continue;
                CellData? cell = Show.GetCell(label, c);
                if (cell == null) continue;
                tracker.Track(label, c);
                cell.Color = null;
                Show.RemoveCellIfEmpty(label, c, cell);
            }

        WriteGroupsColors(tracker, config, moduleLabels, newStart, newEnd);
    }

    private void ClearGroupsModuleCells(LightingEffectsConfig config, int firstCol, int lastCol, ChangeSetBuilder tracker, HashSet<(string, int)> clearedCells)
    {
        // Groups cells are cleared only while a Groups color is configured, across all module
        // rows, matching what WriteGroupsColors targets.
        if (Show is null || config is null || !IsGroupsConfigured(config)) return;
        foreach (string label in LightingEffectsEditing.GetAllTargetModuleLabels(config.FxRow))
            for (int c = firstCol; c <= lastCol; c++)
                if (clearedCells.Add((label, c)))
                {
                    CellData? cell = Show.GetCell(label, c);
                    if (cell == null) continue;
                    tracker.Track(label, c);
                    cell.Color = null;
                    Show.RemoveCellIfEmpty(label, c, cell);
                }
    }

    public bool RangeModeActive => _rangeMode != RangeMode.None;
    public event Action<string>? RangeStatusChanged;
    public event Action<ClipboardBlock, string?>? RangeExportReady;

    /// <summary>
    /// The checks run in this order and the first match wins. Labels matching none return null, and
    /// this function is handed to ClipboardEngine to sort rows by kind.
    /// </summary>
    private static ClipRowKind? ClassifyRow(string label)
    {
        if (IsWaterRow(label)) return ClipRowKind.Water;
        if (IsLightingRow(label)) return ClipRowKind.Lighting;
        if (IsWaveRow(label)) return ClipRowKind.Wave;
        if (IsLightingEffectsRow(label)) return ClipRowKind.LightingEffects;
        return null;
    }

    /// <summary>
    /// A new list is built on each access, so callers that read it repeatedly get separate copies.
    /// </summary>
    private List<string> VisibleRowLabels
        => _visibleRows.Select(r => r.Label).ToList();

    /// <summary>
    /// An explicit selection wins. Otherwise a one-cell selection is made at the hovered cell, and
    /// only when both hover indices are non-negative.
    /// </summary>
    private GridSelection? SelectionOrHoverCell()
        => _selection ?? (_hoverRow >= 0 && _hoverCol >= 0
            ? new GridSelection(_hoverRow, _hoverRow, _hoverCol, _hoverCol)
            : null);

    /// <summary>Copy the current selection (or the hovered cell) into the multi-row clipboard, including the cascade child rows
    /// of each selected row. Does not clear the grid.</summary>
    public void CopySelection()
    {
        if (Show == null || SelectionOrHoverCell() is not { } sel) return;
        var labels = RowLabelsToCopy(sel);
        if (labels.Count == 0) return;
        // The collected labels are passed as a full range from 0 to Count - 1, so cascade children
        // sit in the block alongside the selected rows. Columns come from the selection.
        _clipboard = ClipboardEngine.Copy(Show, labels, 0, labels.Count - 1,
            sel.FirstCol, sel.LastCol, ClassifyRow, AllRowLabels);
    }

    private List<string> RowLabelsToCopy(GridSelection sel)
    {
        var included = new HashSet<string>();
        // The row index is clamped to 0 and to the visible row count, so a selection that extends
        // past the grid copies only the existing rows.
        for (int r = Math.Max(0, sel.FirstRow); r <= sel.LastRow && r < _visibleRows.Count; r++)
        {
            string label = _visibleRows[r].Label;
            included.Add(label);
            if (ClearCascadeChildren.TryGetValue(label, out var children))
                foreach (var child in children) included.Add(child);
        }
        // The result follows AllRowLabels order, not selection order. The set drops duplicates,
        // and any label not in AllRowLabels is left out.
        return AllRowLabels.Where(included.Contains).ToList();
    }

    /// <summary>Copy the current selection then clear its cells.</summary>
    public void CutSelection()
    {
        if (Show == null || SelectionOrHoverCell() is not { } sel) return;
        CopySelection();
        // CopySelection resolves the same selection again, and the clear runs after the copy so
        // the clipboard holds the original cells. Holding Ctrl is forwarded to ClearCells.
        ClearCells(sel, allowColumnZero: Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
    }

    /// <summary>Paste the internal clipboard block at the current selection/hover cell, anchoring row offset 0 and column offset 0 at that cell.</summary>
    public void PasteAtSelection()
    {
        if (Show == null || _clipboard is not { } clip || SelectionOrHoverCell() is not { } target) return;
        // Row offset 0 lands on the target's first visible row and column offset 0 on its first
        // column. The Spout/Helix and gradient checks are passed in as predicates.
        var result = ClipboardEngine.Paste(Show, clip, VisibleRowLabels, target.FirstRow, target.FirstCol,
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control), ClassifyRow, Show.IsSpoutHelixBlocked, Show.IsGradientMiddleOrEnd, AllRowLabels);
        var allChanges = result.Changes;
        // Regenerated effect cells are appended to the paste changes so that a single history
        // entry undoes both.
        var sparkleChanges = RegenerateSparklesAfterPaste(clip, target.FirstRow, target.FirstCol);
        if (sparkleChanges.Count > 0)
            allChanges = allChanges.Concat(sparkleChanges).ToList();
        if (allChanges.Count > 0) History?.Record("paste", $"Paste {allChanges.Count} cell(s)", allChanges);
        if (result.AnyBlocked) EditBlocked?.Invoke("Some cells could not be pasted (column-0 protection, a Spout/Helix conflict, or an existing gradient).");
        InvalidateVisual();
    }

    /// <summary>
    /// Despite the name, this rebuilds every effect type for pasted Lighting Effects spans. Each
    /// span is shifted by the anchor: anchorCol 100, ColOffset 4 and Width 10 give columns 104 to
    /// 113. Spans falling outside 0 to TotalCols - 1 are skipped. Only the first matching branch
    /// runs, in the order sparkle, bounce, scroll, flash, groups.
    /// </summary>
    private List<CellChange> RegenerateSparklesAfterPaste(ClipboardBlock clip, int anchorRow, int anchorCol)
    {
        if (Show is null) return [];
        var tracker = new ChangeSetBuilder(Show);
        foreach (var entry in clip.Rows)
        {
            if (entry.Kind != ClipRowKind.LightingEffects) continue;
            string? label = ClipboardEngine.ResolveTargetLabel(VisibleRowLabels, anchorRow, entry.RowOffset, AllRowLabels);
            if (label is null || !IsLightingEffectsRow(label)) continue;
            foreach (var span in entry.LightingEffectsSpans)
            {
                int sCol = anchorCol + span.ColOffset;
                int eCol = sCol + span.Width - 1;
                if (sCol < 0 || eCol >= Show.TotalCols) continue;
                var cfg = span.Config;
                // Sparkle is regenerated only when a background color or gradient is set. Speed
                // defaults to 0.5 and mode to "Random".
                if (cfg.SparkleModules is { } sparkleModules
                    && (cfg.SparkleBackground is not null || cfg.SparkleBackgroundGradient is not null))
                {
                    var targetLabels = LightingEffectsEditing.GetTargetModuleLabels(cfg.FxRow, sparkleModules);
                    if (targetLabels.Count == 0) continue;
                    var glints = SparkleGlintsForMode(cfg);
                    var steps = BuildSparklePattern(targetLabels, glints,
                        cfg.SparkleSpeedSeconds ?? 0.5, sCol, eCol, cfg.SparkleMode ?? "Random") ?? [];
                    WriteSparkleForConfig(tracker, cfg, targetLabels, steps, sCol, eCol);
                }
                else if (cfg.BounceModules is { } bounceModules
                    && cfg.BounceColors is { Count: > 0 })
                {
                    string bFillType = cfg.BounceFillType ?? "Flow";
                    // A Single fill with neither a background color nor a gradient is skipped
                    // entirely.
                    if (bFillType == "Single" && cfg.BounceBackground is null && cfg.BounceBackgroundGradient is null) continue;
                    var targetLabels = LightingEffectsEditing.GetTargetModuleLabels(cfg.FxRow, bounceModules);
                    if (targetLabels.Count <= 0) continue;
                    double speed = cfg.BounceSpeedSeconds ?? 0.5;
                    string direction = cfg.BounceDirection ?? "Left";
                    bool pingPongStartLeft = cfg.BouncePingPongStartLeft ?? true;
                    // "Blend" and "Single" have their own writers. Any other value, including the
                    // "Flow" default, uses the plain step writer.
                    switch (bFillType)
                    {
                        case "Blend":
                            WriteBounceModuleColorsBlend(tracker, targetLabels, cfg.BounceColors, speed, direction, pingPongStartLeft,
                                cfg.BounceBlendMode ?? "Loop", sCol, eCol);
                            break;
                        case "Single":
                        {
                            var steps = BuildBouncePattern(targetLabels, cfg.BounceColors, direction, pingPongStartLeft, speed, sCol, eCol) ?? [];
                            WriteBounceModuleColorsSingle(tracker, cfg.BounceBackground, cfg.BounceBackgroundGradient,
                                targetLabels, steps, speed, sCol, eCol);
                            break;
                        }
                        default:
                        {
                            var steps = BuildBouncePattern(targetLabels, cfg.BounceColors, direction, pingPongStartLeft, speed, sCol, eCol) ?? [];
                            WriteBounceModuleColors(tracker, steps, speed, sCol, eCol);
                            break;
                        }
                    }
                }
                else if (cfg.ScrollModules is { } scrollModules
                    && cfg.ScrollColors is { Count: > 0 }
                    && cfg.ScrollDirection is not null)
                {
                    var targetLabels = LightingEffectsEditing.GetTargetModuleLabels(cfg.FxRow, scrollModules);
                    if (targetLabels.Count <= 0) continue;
                    var groups = BuildScrollGroups(targetLabels, cfg.ScrollDirection);
                    double speed = cfg.ScrollSpeedSeconds ?? 0.5;
                    int width = cfg.ScrollWidth ?? 1;
                    // A null cycle mode counts as "Loop". Any other value turns looping off.
                    bool isLoop = (cfg.ScrollCycleMode ?? "Loop") == "Loop";
                    if (cfg.ScrollFillType == "Blend")
                        WriteScrollModuleColorsBlend(tracker, groups, cfg.ScrollColors, speed, width, isLoop, sCol, eCol);
                    else
                        WriteScrollModuleColors(tracker, groups, cfg.ScrollColors, speed, width, isLoop, sCol, eCol);
                }
                else if (cfg.FlashEffect is { } fxType
                    && (fxType is "EQ" or "Fire" || cfg.FlashColor is not null))
                {
                    var targetLabels = fxType == "EQ"
                        ? LightingEffectsEditing.GetAllTargetModuleLabels(cfg.FxRow)
                        : LightingEffectsEditing.GetTargetModuleLabels(cfg.FxRow, cfg.FlashModules);
                    if (targetLabels.Count > 0)
                        WriteFlashEffect(tracker, cfg, targetLabels, sCol, eCol);
                }
                else if (IsGroupsConfigured(cfg))
                {
                    // Groups is the last fallback and is used only when at least one Groups color
                    // slot is set.
                    var targetLabels = LightingEffectsEditing.GetAllTargetModuleLabels(cfg.FxRow);
                    if (targetLabels.Count > 0)
                        WriteGroupsColors(tracker, cfg, targetLabels, sCol, eCol);
                }
            }
        }
        return tracker.Build();
    }

    public bool HasRangeClipboard => _rangeClipboard is not null;

    // Two-step breadcrumb for picking a column range: the current step is marked with "→".
    private static string RangeBreadcrumb(int activeStep)
    {
        // Only steps 1 and 2 are ever marked. RangeBreadcrumb(1) gives "→ Select Beginning Column
        // >  Select Ending Column".
        string Mark(int step, string label) => ((activeStep == step ? "→ " : "") + label);
        string sep = "  >  ";
        return string.Join(sep, Mark(1, "Select Beginning Column"), Mark(2, "Select Ending Column"));
    }

    private void EnterRangeMode()
    {
        // Callers set _rangeMode first. Resetting the start and hover columns keeps an earlier
        // pick from carrying into the new mode.
        _hoverToolTip.IsOpen = false;
        _rangeStartCol = null;
        _rangeHoverCol = null;
        InvalidateVisual();
    }

    public void BeginCopyRange()
    {
        _rangeMode = RangeMode.Copy;
        EnterRangeMode();
        RangeStatusChanged?.Invoke(RangeBreadcrumb(1));
    }

    public void BeginExportRange()
    {
        _rangeMode = RangeMode.Export;
        EnterRangeMode();
        RangeStatusChanged?.Invoke("Export Range: click a start column.");
    }

    public void SetOwnershipBands(IReadOnlyList<(int StartCol, int EndCol)>? bands)
    {
        _ownershipBands = bands;
        // The show is stored with the bands so they can be tied to the show they were set for.
        // Passing null clears both.
        _ownershipBandsShow = bands == null ? null : Show;
        InvalidateVisual();
    }

    public event Action<int, int>? IdeaRangeChosen;

    /// <summary>Begin picking an AI choreography range: click a start column, then an end column (no clipboard). Esc cancels.
    /// <paramref name="maxCols"/> caps the width of the range; <paramref name="status"/> replaces the default status text.</summary>
    public void BeginIdeaRange(int maxCols = int.MaxValue, string? status = null)
    {
        // Any earlier idea highlight is dropped, and the width cap is stored before the mode
        // switches.
        _ideaHighlight = null;
        IdeaMaxCols = maxCols;
        _rangeMode = RangeMode.Idea;
        EnterRangeMode();
        // int.MaxValue means there is no upper bound, and the status text then says "5 s or more".
        string cap = maxCols == int.MaxValue ? "5 s or more" : "5 s up to " + ZALNOLIN.Core.AiChoreography.IdeaAssistRunner.ClockOf(maxCols);
        RangeStatusChanged?.Invoke(status ?? "Idea Assist: click the start, then the end (" + cap + "). Esc cancels.");
    }

    public void ClearIdeaHighlight()
    {
        if (_ideaHighlight is null) return;
        _ideaHighlight = null;
        InvalidateVisual();
    }

    /// <summary>Begin range paste mode using the supplied (imported) block, or the app's current <see cref="_rangeClipboard"/>.</summary>
    public void BeginPasteRange(ClipboardBlock? importedBlock = null)
    {
        // An imported block replaces the range clipboard and stays there after the paste.
        if (importedBlock is not null) _rangeClipboard = importedBlock;
        if (_rangeClipboard is not { } clip)
        {
            // When there is no block, the mode is left unchanged and only EditBlocked is raised.
            EditBlocked?.Invoke("No range data to paste — use Copy Range or Import Range first.");
            return;
        }
        _rangeMode = RangeMode.Paste;
        EnterRangeMode();
        RangeStatusChanged?.Invoke($"Select Column To Apply Range ({clip.Width} column(s) wide)");
    }

    public void CancelRangeMode()
    {
        // Calling this outside range mode does nothing. The empty status string is sent so
        // listeners can clear their text.
        if (_rangeMode == RangeMode.None) return;
        _rangeMode = RangeMode.None;
        _rangeStartCol = null;
        _rangeHoverCol = null;
        RangeStatusChanged?.Invoke("");
        InvalidateVisual();
    }

    private string SuggestedExportFileName
    {
        get
        {
            var name = Show?.AudioFile;
            // An audio file of "song.mp3" gives "song-RangeExport.json". A null or empty audio
            // file name gives "sequence-RangeExport.json".
            var baseName = string.IsNullOrEmpty(name) ? "sequence" : System.IO.Path.GetFileNameWithoutExtension(name);
            return $"{baseName}-RangeExport.json";
        }
    }
}
