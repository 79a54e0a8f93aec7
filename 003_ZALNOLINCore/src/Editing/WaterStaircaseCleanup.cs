/*
 * Finds and flattens stepped runs of water levels in the grid's water rows. FindNext walks the
 * water rows in layout order and, within each row, only the columns that hold a water level. It
 * returns the first run of at least three adjacent columns whose level changes by the same +1 or
 * -1 at every step. Apply takes such a match and tracks every column of its span. It then rewrites
 * the cells and returns the tracked changes so the caller can record them as one undoable edit.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>A stair-step run of water levels on a single row (e.g. <c>0 1 2 3 4</c>) covering
/// <see cref="StartCol"/>..<see cref="EndCol"/>, where each column differs from the previous by the same ±1.</summary>
public readonly record struct WaterStaircaseMatch(
    string RowLabel, int StartCol, int EndCol, int StartLevel, int EndLevel)
{
    /// <summary>True if the run climbs (e.g. <c>0 1 2 3</c>); false if it descends
    /// (e.g. <c>4 3 2 1 0</c>).</summary>
    public bool Ascending => EndLevel > StartLevel;
}

public static class WaterStaircaseCleanup
{
    // The water rows, in grid layout order.
    private static readonly List<string> WaterRowsInOrder = RowLayout.Rows
        .Select(r => r.Label).Where(CtlTables.WaterFwcCommands.ContainsKey).ToList();

    /// <summary>
    /// Finds the next stair-step run at or after (<paramref name="afterRowLabel"/>,
    /// <paramref name="afterCol"/>) in row-major order over the water rows.
    /// Pass <c>null</c> for <paramref name="afterRowLabel"/> to search from
    /// the very beginning. Returns <c>null</c> when no further match exists.
    /// </summary>
    public static WaterStaircaseMatch? FindNext(Show show, string? afterRowLabel, int afterCol)
    {
        // IndexOf gives -1 for a label that is not a water row, so the search restarts at the
        // first water row. In that case the afterCol cursor still limits the columns on that first
        // row.
        int startRowIdx = afterRowLabel is null ? 0 : WaterRowsInOrder.IndexOf(afterRowLabel);
        if (startRowIdx < 0) startRowIdx = 0;

        for (int rowIdx = startRowIdx; rowIdx < WaterRowsInOrder.Count; rowIdx++)
        {
            string label = WaterRowsInOrder[rowIdx];
            // A row with fewer than three cells cannot hold a run of three.
            if (!show.Grid.TryGetValue(label, out var row) || row.Count < 3) continue;

            // Only match at or after the cursor when searching from it; any column on a later row qualifies.
            int minCol = rowIdx == startRowIdx && afterRowLabel is not null ? afterCol : 1;
            // Only columns with a water level are kept, in ascending order. A missing column
            // therefore breaks a run through the cols[run] + 1 check below.
            var cols = row.Where(kv => kv.Value.Water.HasValue && kv.Key >= minCol).Select(kv => kv.Key).OrderBy(c => c).ToList();

            int i = 0;
            while (i < cols.Count)
            {
                int run = i;
                int? delta = null;
                // Extend contiguously-present columns while the step stays a constant ±1.
                while (run + 1 < cols.Count && cols[run + 1] == cols[run] + 1)
                {
                    // For example, levels 0 1 2 3 in columns 5..8 give a delta of 1 and extend the
                    // run to its fourth entry, producing the match (row, 5, 8, 0, 3). Levels 2 3 2
                    // stop at the second step, because -1 differs from the delta of 1.
                    int step = row[cols[run + 1]].Water!.Value - row[cols[run]].Water!.Value;
                    if (step != 1 && step != -1) break;
                    if (delta is null) delta = step;
                    else if (step != delta) break;
                    run++;
                }

                if (delta is not null && (run - i) + 1 >= 3)
                {
                    int startCol = cols[i];
                    int endCol = cols[run];
                    return new WaterStaircaseMatch(label, startCol, endCol, row[startCol].Water!.Value, row[endCol].Water!.Value);
                }

                // Restarting at run rather than run + 1 lets the last column of a short run begin
                // the next one. With levels 1 2 1 0, the pair 1 2 is too short, and the scan then
                // finds 2 1 0. When no step extended the run, the scan moves on by one column so
                // the loop always advances.
                i = run > i ? run : i + 1;
            }
        }
        return null;
    }

    /// <summary>Rewrites <paramref name="match"/> in place: an ascending run collapses to its end level
    /// on the first column with the rest blanked; a descending run keeps its last cell and, unless it
    /// drops from 4 to 0 over five columns after a level of at least 4, its first cell, blanking the
    /// cells between. Returns the tracked changes.</summary>
    public static List<CellChange> Apply(Show show, WaterStaircaseMatch match)
    {
        var tracker = new ChangeSetBuilder(show);
        // Tracking the whole span before any write lets the built change set cover every cell that
        // is rewritten or blanked below.
        for (int c = match.StartCol; c <= match.EndCol; c++) tracker.Track(match.RowLabel, c);

        if (match.Ascending)
        {
            // An ascending match such as 0 1 2 3 in columns 5..8 sets column 5 to level 3 and
            // clears the water level in columns 6..8.
            show.GetOrCreateCell(match.RowLabel, match.StartCol).Water = match.EndLevel;
            for (int c = match.StartCol + 1; c <= match.EndCol; c++)
            {
                if (show.GetCell(match.RowLabel, c) is { } cell)
                {
                    cell.Water = null;
                    // Only Water is cleared, so the cell's other fields stay intact. The cell is
                    // then passed to RemoveCellIfEmpty.
                    show.RemoveCellIfEmpty(match.RowLabel, c, cell);
                }
            }
        }
        else
        {
            // For levels 4 3 2 1 0 in columns 10..14, when a level of at least 4 was last set
            // before column 10, this flag is true. The loop then starts at column 10 and blanks
            // columns 10..13, leaving only the 0. In any other descending case, for example
            // without that earlier level, column 10 keeps its 4. The last cell of a descending run
            // is always kept because the loop stops before EndCol.
            bool preserveLevelFour = match.StartLevel == 4 && match.EndLevel == 0
                && match.EndCol - match.StartCol == 4
                && show.LastWaterLevelAtOrBefore(match.RowLabel, match.StartCol - 1) is >= 4;
            for (int c = preserveLevelFour ? match.StartCol : match.StartCol + 1; c < match.EndCol; c++)
            {
                if (show.GetCell(match.RowLabel, c) is { } cell)
                {
                    cell.Water = null;
                    show.RemoveCellIfEmpty(match.RowLabel, c, cell);
                }
            }
        }

        return tracker.Build();
    }
}
