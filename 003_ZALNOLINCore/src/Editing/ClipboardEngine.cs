/*
 * Copies a rectangle of timeline cells into a clipboard block and pastes it back as one change
 * set. Copy walks the selected rows and asks the classifier for each row's kind. It stores cloned
 * populated cells, or, for the two span rows, only the span start markers with their offsets.
 * Paste maps each block row to a target row using the same layout-slot logic and skips targets
 * whose kind differs. It sends span kinds to the span writers and the other kinds to per-cell
 * apply or clear. Every mutation goes through one ChangeSetBuilder, whose built list is returned
 * with a flag for skipped cells.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>Result of a paste: the mutation set plus whether Column 1 content was skipped.</summary>
public readonly record struct PasteResult(List<CellChange> Changes, bool AnyBlocked);

/// <summary>
/// Copy/paste: captures a copied range's populated cells into a clipboard block,
/// and applies one onto the grid as a single undoable change set. Rows the classifier
/// does not know are neither copied nor pasted onto.
/// </summary>
public static class ClipboardEngine
{
    /// <summary>
    /// Captures the populated cells of the copied range, grouped by row. Every classified
    /// row in the range gets an entry, whose offset is its distance from
    /// <paramref name="firstRow"/>. When <paramref name="layoutLabels"/> is given, a row's
    /// offset is its slot in that layout instead, relative to the first row's slot.
    /// </summary>
    public static ClipboardBlock Copy(
        Show show,
        IReadOnlyList<string> rowLabels,
        int firstRow, int lastRow, int firstCol, int lastCol,
        Func<string, ClipRowKind?> classify,
        IReadOnlyList<string>? layoutLabels = null)
    {
        // Layout slot of the first copied row, or -1 when there is no layout, firstRow is out of
        // range, or its label is missing from the layout; -1 makes every offset a plain row
        // distance.
        int layoutOrigin = layoutLabels is not null && (uint)firstRow < (uint)rowLabels.Count
            ? IndexOfLabel(layoutLabels, rowLabels[firstRow])
            : -1;
        // Offset for row r is its layout slot minus the origin slot when both are found, otherwise
        // r − firstRow. With the first row at slot 5 and row r at slot 8, the offset is 3, however
        // many rows lie between them in rowLabels.
        int LayoutOffset(int r)
        {
            if (layoutOrigin >= 0)
            {
                int idx = IndexOfLabel(layoutLabels!, rowLabels[r]);
                if (idx >= 0) return idx - layoutOrigin;
            }
            return r - firstRow;
        }

        // Height uses lastRow clamped to the last label, so a selection running past the end does
        // not count absent rows; firstRow 2 and lastRow 4 without a layout give Height 3.
        var block = new ClipboardBlock
        {
            Height = LayoutOffset(Math.Min(lastRow, rowLabels.Count - 1)) + 1,
            Width = lastCol - firstCol + 1,
        };

        // Stops at the end of rowLabels even when lastRow lies beyond it.
        for (int r = firstRow; r <= lastRow && r < rowLabels.Count; r++)
        {
            string label = rowLabels[r];
            var kind = classify(label);
            // Unclassified rows get no entry. A classified row gets an entry even when none of its
            // cells are populated, so a paste still clears the cells it covers.
            if (kind is null) continue;
            var entry = new ClipRowEntry { RowOffset = LayoutOffset(r), Kind = kind.Value };
            for (int c = firstCol; c <= lastCol; c++)
            {
                // A missing cell stores nothing; at paste time the absent offset clears the target
                // cell.
                CellData? cell = show.GetCell(label, c);
                if (cell is null) continue;

                if (kind == ClipRowKind.Wave)
                {
                    // Only a wave span's start cell with a config is recorded; body cells, and a
                    // start marker without a config, are skipped.
                    if (!cell.WaveStartMarker || cell.WaveConfig is not { } waveConfig) continue;
                    entry.Waves.Add(new ClipWaveEntry { ColOffset = c - firstCol, Config = waveConfig.Clone() });
                    continue;
                }

                if (kind == ClipRowKind.LightingEffects)
                {
                    if (!cell.LightingEffectsStartMarker || cell.LightingEffectsConfig is not { } fxConfig) continue;
                    // A start marker without a recorded end is dropped, since the span width
                    // cannot be computed from it.
                    if (cell.LightingEffectsEnd is not { } fxEnd) continue;
                    entry.LightingEffectsSpans.Add(new ClipLightingEffectsEntry
                    {
                        ColOffset = c - firstCol,
                        Width = fxEnd - c + 1,
                        Config = fxConfig.Clone(),
                    });
                    continue;
                }

                // Water, Lighting and SweepChild rows reach this point and keep the populated cell
                // with its offset.
                entry.Cells.Add(new ClipCellEntry { ColOffset = c - firstCol, Data = cell.Clone() });
            }

            block.Rows.Add(entry);
        }

        return block;
    }

    /// <summary>
    /// Pastes a block with its origin at (<paramref name="anchorRow"/>,
    /// <paramref name="anchorCol"/>) — rows resolve from <paramref name="anchorRow"/> via
    /// <paramref name="rowLabels"/>. Target cells at Column 0 are skipped unless
    /// <paramref name="allowColumnZero"/> is set, and flagged in
    /// <see cref="PasteResult.AnyBlocked"/>. Cells rejected by <paramref name="isBlocked"/>
    /// or <paramref name="isGradientMiddleOrEnd"/> are also skipped and flagged.
    /// </summary>
    public static PasteResult Paste(
        Show show,
        ClipboardBlock block,
        IReadOnlyList<string> rowLabels,
        int anchorRow, int anchorCol,
        bool allowColumnZero,
        Func<string, ClipRowKind?> classify,
        Func<string, int, bool>? isBlocked = null,
        Func<string, int, bool>? isGradientMiddleOrEnd = null,
        IReadOnlyList<string>? layoutLabels = null)
    {
        // Each mutation below is registered with this builder just before the cell changes; its
        // built list becomes the one undoable change set.
        var tracker = new ChangeSetBuilder(show);
        bool anyBlocked = false;

        foreach (var row in block.Rows)
        {
            // The layout, when given, decides the target row, so a block row keeps its slot
            // distance from the anchor rather than its rowLabels distance.
            string? target = ResolveTargetLabel(rowLabels, anchorRow, row.RowOffset, layoutLabels);
            if (target is null) continue; // falls off the bottom — no row to receive it
            var targetKind = classify(target);
            if (targetKind != row.Kind) continue; // unknown / different feature at the target — skipped

            if (row.Kind == ClipRowKind.Wave)
            {
                foreach (var waveEntry in row.Waves)
                {
                    int c = anchorCol + waveEntry.ColOffset;
                    // Columns outside the grid are dropped without setting the flag; only column 0
                    // marks the paste as blocked.
                    if (c < 0 || c >= show.TotalCols) continue;
                    if (c == 0 && !allowColumnZero) { anyBlocked = true; continue; }
                    WaveEditing.WriteSpan(show, tracker, waveEntry.Config.Clone(), c);
                }
                continue;
            }

            if (row.Kind == ClipRowKind.LightingEffects)
            {
                // Span-based like Wave: write the full span width. A span that would run
                // past the last column is skipped.
                foreach (var spanEntry in row.LightingEffectsSpans)
                {
                    int firstCol = anchorCol + spanEntry.ColOffset;
                    int lastCol = firstCol + spanEntry.Width - 1;
                    // The whole span must fit: anchor 5, offset 2 and width 4 give columns 7..10,
                    // which are skipped when TotalCols is 10.
                    if (firstCol < 0 || lastCol >= show.TotalCols) continue;
                    if (firstCol == 0 && !allowColumnZero) { anyBlocked = true; continue; }
                    LightingEffectsEditing.WriteSpan(show, tracker, spanEntry.Config.Clone(), target, firstCol, lastCol);
                }
                continue;
            }

            // Null when the row had no populated cells, so every column across the block width
            // takes the clearing path.
            var cellsByOffset = row.Cells.Count > 0
                ? row.Cells.ToDictionary(c => c.ColOffset)
                : null;

            // Lighting: remove the target row's gradient and fade structure under the
            // block before applying it.
            if (row.Kind == ClipRowKind.Lighting)
            {
                // This pass covers the full block width with the same column-0 and callback checks
                // as the next loop, so gradient and fade fields are kept at columns that loop
                // skips.
                for (int blockCol = 0; blockCol < block.Width; blockCol++)
                {
                    int c = anchorCol + blockCol;
                    if (c < 0 || c >= show.TotalCols) continue;
                    if (c == 0 && !allowColumnZero) continue;
                    ClipCellEntry? clearEntry = null;
                    cellsByOffset?.TryGetValue(blockCol, out clearEntry);
                    if (clearEntry is not null && isGradientMiddleOrEnd?.Invoke(target, c) == true) continue;
                    var t = show.GetCell(target, c);
                    if (t is null) continue;
                    if (t.GradientStart || t.GradientData is not null)
                    {
                        tracker.Track(target, c);
                        t.GradientStart = false;
                        t.GradientData = null;
                    }
                    // Fade fields are cleared as a whole so no fade marker is left behind.
                    if (t.FadeStart is not null || t.FadeStartMarker)
                    {
                        tracker.Track(target, c);
                        t.FadeStart = null;
                        t.FadeEnd = null;
                        t.FadeStartMarker = false;
                        t.FadeHex = null;
                        t.FadeUp = null;
                    }
                }
            }

            for (int blockCol = 0; blockCol < block.Width; blockCol++)
            {
                int c = anchorCol + blockCol;
                if (c < 0 || c >= show.TotalCols) continue;

                // Column 0 is refused before any write or clear, so the target keeps whatever it
                // held there.
                if (c == 0 && !allowColumnZero)
                { anyBlocked = true; continue; }

                ClipCellEntry? entry = null;
                cellsByOffset?.TryGetValue(blockCol, out entry);

                // The water block check applies only where the block really carries a
                // water value; the gradient middle/end check only where the block writes
                // a Lighting value.
                if (row.Kind == ClipRowKind.Water && entry?.Data.Water is not null && isBlocked?.Invoke(target, c) == true)
                { anyBlocked = true; continue; }
                // Uses the callback's answer for the target cell, which the clearing pass above
                // has not changed, because that pass only touches gradient and fade fields.
                if (row.Kind == ClipRowKind.Lighting && entry is not null && isGradientMiddleOrEnd?.Invoke(target, c) == true)
                { anyBlocked = true; continue; }

                // The target cell is cleared whether or not the source had content there, so
                // pasting over a gap removes the kind's fields at that column.
                if (entry is null)
                {
                    // An empty copied cell clears the kind's fields on the target cell.
                    var existing = show.GetCell(target, c);
                    if (existing is not null)
                    {
                        tracker.Track(target, c);
                        ClearForKind(row.Kind, existing);
                        // After ClearForKind, the cell goes to RemoveCellIfEmpty, which receives
                        // the cell just cleared along with its row and column.
                        show.RemoveCellIfEmpty(target, c, existing);
                    }
                    continue;
                }

                // Tracked before GetOrCreateCell, keeping the track-then-mutate order used
                // throughout this method.
                tracker.Track(target, c);
                var cell = show.GetOrCreateCell(target, c);
                // Only the kind's fields are overwritten; other fields on the target cell are
                // kept.
                ApplyForKind(row.Kind, cell, entry.Data);
            }
        }

        // AnyBlocked is true if any cell or span was refused for column 0 or by a callback, even
        // when other parts of the block were written.
        return new PasteResult(tracker.Build(), anyBlocked);
    }

    /// <summary>The row a block row lands on: the corresponding layout slot, else the
    /// label at <paramref name="anchorRow"/> + <paramref name="rowOffset"/>, or null past
    /// either end.</summary>
    public static string? ResolveTargetLabel(IReadOnlyList<string> rowLabels, int anchorRow, int rowOffset,
        IReadOnlyList<string>? layoutLabels = null)
    {
        // The layout path is used only when the anchor row exists and its label is found in the
        // layout; otherwise the plain row index is used.
        if (layoutLabels is not null && (uint)anchorRow < (uint)rowLabels.Count)
        {
            int anchorIdx = IndexOfLabel(layoutLabels, rowLabels[anchorRow]);
            if (anchorIdx >= 0)
            {
                int idx = anchorIdx + rowOffset;
                // An anchor label at slot 3 with offset 2 lands on slot 5. The unsigned cast also
                // rejects a negative index, so past either end gives null.
                return (uint)idx < (uint)layoutLabels.Count ? layoutLabels[idx] : null;
            }
        }

        // The fallback treats the offset as a distance in rowLabels from the anchor row.
        int fallback = anchorRow + rowOffset;
        return (uint)fallback < (uint)rowLabels.Count ? rowLabels[fallback] : null;
    }

    /// <summary>
    /// Does a linear search with ordinal string equality and returns the first matching index, or
    /// -1.
    /// </summary>
    private static int IndexOfLabel(IReadOnlyList<string> labels, string label)
    {
        for (int i = 0; i < labels.Count; i++)
            if (labels[i] == label) return i;
        return -1;
    }

    /// <summary>Writes the fields a kind copies from <paramref name="source"/> onto
    /// <paramref name="target"/>, replacing whatever the target cell carried there.</summary>
    private static void ApplyForKind(ClipRowKind kind, CellData target, CellData source)
    {
        // Wave and LightingEffects have no case here, because Paste sends those kinds to the span
        // writers before reaching the per-cell step.
        switch (kind)
        {
            case ClipRowKind.Water:
                target.Water = source.Water;
                break;
            case ClipRowKind.Lighting:
                target.Color = source.Color;
                target.GradientStart = source.GradientStart;
                // GradientData is cloned so the target does not hold the block's own instance,
                // which could be pasted again.
                target.GradientData = source.GradientData?.Clone();
                break;
            case ClipRowKind.SweepChild:
                target.SweepSpeed = source.SweepSpeed;
                target.SweepDirection = source.SweepDirection;
                target.SweepDistance = source.SweepDistance;
                break;
        }
    }

    /// <summary>Removes a kind's copied fields from a target cell, for an empty copied cell.</summary>
    private static void ClearForKind(ClipRowKind kind, CellData target)
    {
        // Mirrors ApplyForKind field for field, so clearing an offset undoes exactly what a
        // populated offset would have written.
        switch (kind)
        {
            case ClipRowKind.Water:
                target.Water = null;
                break;
            case ClipRowKind.Lighting:
                target.Color = null;
                target.GradientStart = false;
                target.GradientData = null;
                break;
            case ClipRowKind.SweepChild:
                target.SweepSpeed = null;
                target.SweepDirection = null;
                target.SweepDistance = null;
                break;
        }
    }
}
