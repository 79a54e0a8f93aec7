/*
 * Moves cells sideways along the timeline for a column range, limited to rows of the chosen scope,
 * and records each move in the caller's change set. Each moved cell also has the column numbers
 * stored in its wave, chase and FX fields shifted by the same delta. As a result, a span keeps
 * pointing at its own cells after the move. Scope membership is decided from row labels alone: a
 * fixed list of names and prefixes makes up the lights rows, and the water scope is every other
 * row except three named ones.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>
/// Scope axis of a timing shift — which feature class a shift touches.
/// <see cref="All"/> is the stretched-timeline case
/// (<see cref="RearrangeEditing.Shift"/> over everything); the other two are a
/// water-timeline edit or a lights timing edit.
/// </summary>
public enum RetimeScope
{
    /// <summary>Every row — the whole show.</summary>
    All,

    /// <summary>Band and marker rows only.</summary>
    Water,

    /// <summary>Light-colour feature rows only.</summary>
    Lights,
}

/// <summary>
/// The Rearrange row: shifts cells along the timeline, moving the columns embedded in
/// their fields with them.
/// </summary>
public static class RearrangeEditing
{
    public const string RowLabel = "Rearrange";

    /// <summary>The light-colour feature rows — the rows a Lights-scope timing shift
    /// touches, and nothing else.</summary>
    public static bool IsLightsRow(string label)
        => label is "Lighting Effects" or "Peacock FX"
                  or "Peacock Lights" or "Spout/Helix" or "Dove" or "Back Row"
         || label.StartsWith("Module ", StringComparison.Ordinal)
         || label.StartsWith("Light ", StringComparison.Ordinal)
         || label.StartsWith("Spout/Helix ", StringComparison.Ordinal)
         || label.StartsWith("Dove ", StringComparison.Ordinal);

    /// <summary>The scope membership test — <see cref="RetimeScope.All"/> is total;
    /// <see cref="RetimeScope.Water"/> is every row that is not a lights row, except
    /// Reset Fountain, Notes and Coach; <see cref="RetimeScope.Lights"/>
    /// is <see cref="IsLightsRow"/>.</summary>
    public static bool InScope(string label, RetimeScope scope) => scope switch
    {
        RetimeScope.Water => !IsLightsRow(label) && label is not ("Reset Fountain" or "Notes" or "Coach"),
        RetimeScope.Lights => IsLightsRow(label),
        _ => true,
    };

    /// <summary>
    /// Moves every cell in a contiguous column range
    /// (<paramref name="fromCol"/>..<paramref name="toColInclusive"/>) of the in-scope rows
    /// by <paramref name="delta"/>. Each shifted cell's embedded columns shift with it, so a
    /// wave span or chase pair moves wholesale. Cells landing past the last column are
    /// silently lost.
    /// </summary>
    public static void Shift(Show show, int fromCol, int toColInclusive, int delta,
        ChangeSetBuilder tracker, RetimeScope scope = RetimeScope.All)
    {
        // A zero delta returns before anything is tracked, so it adds no entries to the change
        // set.
        if (delta == 0) return;

        foreach (var (label, row) in show.Grid)
        {
            if (!InScope(label, scope)) continue;

            // Columns are collected first because the loop below removes and inserts keys in this
            // same row.
            var moving = row.Keys
                .Where(c => c >= fromCol && c <= toColInclusive)
                .ToList();
            moving.Sort();
            // Moving right starts from the highest column so a cell is never overwritten before it
            // moves: cells at 3 and 4 with delta +1 move 4→5, then 3→4. A negative delta keeps
            // ascending order for the same reason.
            if (delta > 0) moving.Reverse();

            foreach (var col in moving)
            {
                int target = col + delta;
                var cell = row[col];
                tracker.Track(label, col);
                row.Remove(col);
                // A cell whose target is past the last column has already been removed and
                // tracked, so it is lost from the show.
                if (target > show.TotalCols - 1) continue;

                tracker.Track(label, target);
                ShiftEmbeddedColumns(cell, delta);
                // Assignment replaces any cell already at the target that was outside the moving
                // range: shifting 3..4 by +2 overwrites a cell at column 6.
                row[target] = cell;
            }
        }
    }

    private static void ShiftEmbeddedColumns(CellData cell, int delta)
    {
        if (cell.WaveStart is { } ws) cell.WaveStart = ws + delta;
        if (cell.WaveEnd is { } we) cell.WaveEnd = we + delta;
        // The wave config's start column is changed in place on the config object the cell holds.
        if (cell.WaveConfig is { } waveConfig) waveConfig.StartCol += delta;
        if (cell.ChaseStart is { } cs) cell.ChaseStart = cs + delta;
        if (cell.ChaseEnd is { } ce) cell.ChaseEnd = ce + delta;
        if (cell.LightingEffectsStart is { } fs) cell.LightingEffectsStart = fs + delta;
        if (cell.LightingEffectsEnd is { } fe) cell.LightingEffectsEnd = fe + delta;
    }
}
