/*
 * Maps the two FX rows to the module rows they drive, and writes an FX span as a run of cells.
 * Every cell in the run holds the span's first and last columns, and only the first cell holds the
 * config and the start marker. WriteSpan takes the caller's ChangeSetBuilder, so a span write
 * joins the caller's change set; the clipboard paste relies on this.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>
/// The Lighting Effects ("FX") rows. A span marks a range of cells, with
/// <see cref="LightingEffectsConfig"/> on its start cell — the mechanism shape
/// mirrors the Waves span machine.
/// </summary>
public static class LightingEffectsEditing
{
    public const string RowLabel = "Lighting Effects";
    public const string PeacockRowLabel = "Peacock FX";

    /// <summary>True for the two FX rows — the only carriers of Lighting Effects spans.</summary>
    public static bool IsFxRow(string label) => label is RowLabel or PeacockRowLabel;

    /// <summary>
    /// The module rows an <b>FX</b> row drives, and their count — Peacock FX drives the six
    /// "Light " rows, every other FX row the seven "Module " rows.
    /// </summary>
    public static (string Prefix, int Count) GetTargetRowInfo(string fxRow)
        => fxRow == PeacockRowLabel ? ("Light ", 6) : ("Module ", 7);

    /// <summary>The module rows an FX row drives, for the ticked module indices.</summary>
    public static List<string> GetTargetModuleLabels(string fxRow, bool[]? selected)
    {
        var labels = new List<string>();
        // A null selection gives an empty list, not every module.
        if (selected is null) return labels;
        // Any label other than Peacock FX, FX row or not, maps to the seven Module rows.
        var (prefix, count) = GetTargetRowInfo(fxRow);

        for (int index = 1; index <= count; index++)
        {
            // Index i ticks label prefix + (i+1); a shorter array leaves the remaining modules
            // unticked and extra entries are ignored. For Lighting Effects and {true, false, true}
            // the result is Module 1 and Module 3.
            if (index - 1 < selected.Length && selected[index - 1])
                labels.Add($"{prefix}{index}");
        }
        return labels;
    }

    /// <summary>Every module row an FX row drives.</summary>
    public static List<string> GetAllTargetModuleLabels(string fxRow)
    {
        var (prefix, count) = GetTargetRowInfo(fxRow);

        var labels = new List<string>(count);
        for (int index = 1; index <= count; index++)
            labels.Add($"{prefix}{index}");
        return labels;
    }

    /// <summary>
    /// Writes a span of <paramref name="config"/> across
    /// <paramref name="firstCol"/>..<paramref name="lastCol"/>. Cells outside that range
    /// that belong to an existing span starting at <paramref name="firstCol"/> are cleared.
    /// Tracks every touched cell as a single undo entry.
    /// </summary>
    public static void WriteSpan(Show show, ChangeSetBuilder tracker,
        LightingEffectsConfig config, string rowLabel, int firstCol, int lastCol)
    {
        if (show.Grid.TryGetValue(rowLabel, out var row))
        {
            // Iterates a snapshot of the row so that cells can be cleared and removed while
            // looping.
            foreach (var (col, cell) in row.ToList())
            {
                // Only cells of a span that starts at the same column are cleared; spans starting
                // elsewhere are left alone even if they overlap the new range.
                if (cell.LightingEffectsStart != firstCol) continue;
                if (col >= firstCol && col <= lastCol) continue; // part of the new span — overwritten below
                // Rewriting an old span 4..9 as 4..6 clears columns 7 through 9 here.
                tracker.Track(rowLabel, col);
                cell.LightingEffectsConfig = null;
                cell.LightingEffectsStart = null;
                cell.LightingEffectsEnd = null;
                cell.LightingEffectsStartMarker = false;
                show.RemoveCellIfEmpty(rowLabel, col, cell);
            }
        }

        for (int c = firstCol; c <= lastCol; c++)
        {
            tracker.Track(rowLabel, c);
            var cell = show.GetOrCreateCell(rowLabel, c);
            cell.LightingEffectsStart = firstCol;
            cell.LightingEffectsEnd = lastCol;
            // Body cells carry the start and end columns but no config, so only the first cell
            // holds the effect settings.
            cell.LightingEffectsStartMarker = c == firstCol;
            cell.LightingEffectsConfig = c == firstCol ? config : null;
        }
    }
}
