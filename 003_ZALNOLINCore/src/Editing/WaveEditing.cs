/*
 * Writes one timed wave span onto the grid's Wave row, tracking every column it clears or writes
 * so the caller can record the edit. Leftover cells from an earlier span with the same start
 * column are cleared first. Then each column of the new span gets the span bounds, and only its
 * first column carries the configuration and the start marker.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

public static class WaveEditing
{
    public const string RowLabel = "Wave";

    /// <summary>
    /// Writes a wave span starting at <paramref name="firstCol"/>: the timer in tenths (at least one
    /// column), plus ten more columns when either action is "wave", clipped to the grid. Cells left
    /// from an earlier span with the same start but outside the new span are cleared.
    /// Returns the last column of the span.
    /// </summary>
    public static int WriteSpan(Show show, ChangeSetBuilder tracker, WaveConfig config, int firstCol)
    {
        // Math.Round rounds halves to even. For example, Timer 1.25 gives 12.5, which rounds to 12
        // columns, or 22 columns with a "wave" action. At firstCol 100 that ends at column 121
        // unless the grid is shorter.
        int length = Math.Max(1, (int)Math.Round(config.Timer * 10));
        if (config.Action1.Action == "wave" || config.Action2.Action == "wave") length += 10;
        int lastCol = Math.Min(show.TotalCols - 1, firstCol + length - 1);

        if (show.Grid.TryGetValue(RowLabel, out var row))
        {
            foreach (var (col, cell) in row.ToList())
            {
                // Cells belonging to other spans are skipped, as are cells inside the new range,
                // since the loop below overwrites those.
                if (cell.WaveStart != firstCol || (col >= firstCol && col <= lastCol)) continue;
                tracker.Track(RowLabel, col);
                cell.WaveConfig = null;
                cell.WaveStart = cell.WaveEnd = null;
                cell.WaveStartMarker = false;
                show.RemoveCellIfEmpty(RowLabel, col, cell);
            }
        }

        config.StartCol = firstCol;
        for (int col = firstCol; col <= lastCol; col++)
        {
            tracker.Track(RowLabel, col);
            var cell = show.GetOrCreateCell(RowLabel, col);
            cell.WaveStart = firstCol;
            cell.WaveEnd = lastCol;
            cell.WaveStartMarker = col == firstCol;
            cell.WaveConfig = col == firstCol ? config : null;
        }
        return lastCol;
    }
}
