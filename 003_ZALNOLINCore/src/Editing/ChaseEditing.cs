/*
 * Places chase blocks on the dedicated chase row and expands a block's step list into per-column
 * levels for a fixed set of target rows. WriteSpan records every cell it touches with the tracker
 * before changing it. BuildTimeline is pure: it turns a config and a column range into level
 * arrays.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>
/// Chase-block placement and timeline generation.
/// </summary>
public static class ChaseEditing
{
    public const string RowLabel = "Chase";

    /// <summary>
    /// Only these rows receive timeline levels; steps aimed at any other target are ignored.
    /// </summary>
    public static readonly IReadOnlyList<string> TargetRows =
    [
        "Ring 1 -> A", "Ring 1 -> B", "Ring 3 -> A", "Ring 3 -> B",
        "Ring 4 -> A", "Ring 4 -> B", "Ring 5 -> A", "Ring 5 -> B",
        "Candelabra -> A", "Candelabra -> B", "Sweeps -> A", "Sweeps -> B",
        "Helix", "Doves", "Bazookas", "Spout",
    ];

    public static void WriteSpan(Show show, ChangeSetBuilder tracker,
        ChaseConfig config, int firstCol, int lastCol)
    {
        if (show.Grid.TryGetValue(RowLabel, out var chaseRow))
        {
            // Iterates over a copy because emptied cells are removed from the row inside the loop.
            // When the block that starts at firstCol is resized, its columns now outside the range
            // are cleared; e.g. rewriting 10–20 as 10–15 clears 16–20.
            foreach (var (col, cell) in chaseRow.ToList())
            {
                if (cell.ChaseStart == firstCol && (col < firstCol || col > lastCol))
                {
                    tracker.Track(RowLabel, col);
                    cell.ChaseConfig = null;
                    cell.ChaseStart = null;
                    cell.ChaseEnd = null;
                    cell.ChaseStartMarker = false;
                    show.RemoveCellIfEmpty(RowLabel, col, cell);
                }
            }
        }

        for (int col = firstCol; col <= lastCol; col++)
        {
            tracker.Track(RowLabel, col);
            var cell = show.GetOrCreateCell(RowLabel, col);
            cell.ChaseStart = firstCol;
            cell.ChaseEnd = lastCol;
            cell.ChaseStartMarker = col == firstCol;
            // Only the first column carries the config and the start marker; the other columns
            // just record the span.
            cell.ChaseConfig = col == firstCol ? config : null;
        }
    }

    /// <summary>
    /// Pre-generate a level per 0.1-s display column into the target cell rows.
    /// Indices are relative to <paramref name="firstCol"/>.
    /// </summary>
    public static Dictionary<string, int[]> BuildTimeline(ChaseConfig config, int firstCol, int lastCol)
    {
        int totalCols = lastCol - firstCol + 1;
        // A reversed range gives empty arrays rather than a negative length.
        var timeline = TargetRows.ToDictionary(t => t, _ => new int[Math.Max(0, totalCols)]);
        if (config.Steps.Count == 0 || totalCols <= 0)
            return timeline;

        // Step length in 0.1-s columns, at least one; e.g. 0.25 s gives 2.5, which Math.Round
        // rounds to even, giving 2.
        int colsPerStep = Math.Max(1, (int)Math.Round(config.StepSeconds * 10));

        var desired = TargetRows.ToDictionary(t => t, _ => 0);

        var steps = new List<List<ChaseStep>>();
        foreach (var step in config.Steps)
        {
            // A WithPrevious step joins the preceding group and fires in the same column; a
            // leading one starts its own group.
            if (step.WithPrevious && steps.Count > 0)
                steps[^1].Add(step);
            else
                steps.Add(new List<ChaseStep> { step });
        }

        // Groups repeat in order until the span is filled, and levels carry over, so a target that
        // a group does not name keeps its last level. E.g. with 5 columns, 2 per step and 2
        // groups: columns 0–1 get group 0, 2–3 group 1, and 4 group 0 cut short.
        int colInBlock = 0;
        int blockIdx = 0;
        while (colInBlock < totalCols)
        {
            foreach (var step in steps[blockIdx % steps.Count])
            {
                if (desired.ContainsKey(step.Target))
                    desired[step.Target] = step.Action == "Remove" ? 0 : step.Level;
            }

            int stepEnd = Math.Min(colsPerStep, totalCols - colInBlock);
            for (int s = 0; s < stepEnd; s++)
            {
                foreach (var target in TargetRows)
                    timeline[target][colInBlock + s] = desired[target];
            }

            colInBlock += stepEnd;
            blockIdx++;
        }

        return timeline;
    }
}
