/*
 * Marks the columns of one row that fall in a positive water level lasting under 10 columns before
 * the next column with any water value set, or up to lastCol after the final one.
 */
using System;
using System.Collections.Generic;

namespace ZALNOLIN.Core.Model;

/// <summary>
/// Determines which cells of a water row are part of "short segments" (&lt; 10 cols).
/// </summary>
public static class WaterSegments
{
    /// <summary>
    /// Returns the set of columns belonging to short water segments in one row.
    /// A short segment = a non-zero water level lasting fewer than 10 columns
    /// before the next water level (or <paramref name="lastCol"/>).
    /// </summary>
    public static HashSet<int> GetShortSegmentColumns(
        Dictionary<int, CellData>? rowCells, int lastCol)
    {
        var shortCols = new HashSet<int>();
        if (rowCells == null || rowCells.Count == 0) return shortCols;

        var waterCols = new List<int>();
        foreach (var (col, cell) in rowCells)
        {
            if (cell.Water.HasValue)
                waterCols.Add(col);
        }
        // Sorting puts each water column beside the next one, and that next column ends the
        // segment.
        waterCols.Sort();

        for (int i = 0; i < waterCols.Count; i++)
        {
            int c = waterCols[i];
            var cell = rowCells[c];
            // Zero or negative levels end the segment before them but are never marked themselves.
            if (!cell.Water.HasValue || cell.Water.Value <= 0) continue;

            // Example: level 3 at column 0 and level 0 at column 5 end the first segment at 4, so
            // its length is 5 and columns 0 to 4 are marked.
            int segEnd = i + 1 < waterCols.Count ? waterCols[i + 1] - 1 : lastCol;
            // When lastCol is before the final water column, the segment shrinks to that single
            // column and counts as short.
            if (segEnd < c) segEnd = c;
            if (segEnd - c + 1 >= 10) continue;

            for (int j = c; j <= segEnd; j++)
                shortCols.Add(j);
        }

        return shortCols;
    }
}
