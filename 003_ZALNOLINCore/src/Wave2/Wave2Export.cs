/*
 * Checks a show's Wave 2.0 blocks before export. A block's own validation failures, a release past
 * the song's end, and an adjacent pair on one layer whose occupied cells overlap all become
 * errors. Valid blocks crossed by a Reset Fountain marker after their start cell get a warning.
 * The exception joins its errors into one message, each on its own indented dash line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Wave2;

/// <summary>What is wrong with a song's Wave 2.0 effects (T020). Errors refuse the
/// export; warnings are sequences that work but not the way they appear to.</summary>
public sealed class Wave2ExportCheck
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Warnings do not affect validity.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}

/// <summary>The export refused: there is nothing honest to write for these effects.</summary>
public sealed class Wave2ExportException : Exception
{
    public IReadOnlyList<string> Errors { get; }
    public Wave2ExportException(IReadOnlyList<string> errors)
        : base("The Wave 2.0 effects cannot be exported:" + System.Environment.NewLine +
               string.Join(System.Environment.NewLine, errors.Select(e => "  - " + e)))
        => Errors = errors;
}

public static class Wave2Export
{
    /// <summary>
    /// Shows EndCol, not the tail cells the block occupies after it.
    /// </summary>
    public static string Describe(Wave2Block block) =>
        $"Layer {block.Layer} {Wave2EffectTraits.DisplayName(block.Effect)} (cells {block.StartCol}-{block.EndCol})";

    public static Wave2ExportCheck Check(Show show)
    {
        var result = new Wave2ExportCheck();
        // A show with no Wave2 data checks as valid, with nothing to report.
        var blocks = show.Wave2?.Blocks ?? new List<Wave2Block>();

        foreach (var block in blocks)
        {
            foreach (var error in block.Validate()) result.Errors.Add(Describe(block) + ": " + error);

            if (block.ReleaseCol > show.TotalCols)
                result.Errors.Add(Describe(block) + ": it runs past the end of the song (" +
                                  show.TotalCols + " cells)" +
                                  (block.TailCells > 0 ? ", counting the second a Wave needs after the selection" : "") + ".");
        }

        // One effect per layer at a time: starting a second one on a layer changes what it
        // is doing on the modules it covers, and 195 cannot tell one layer's blocks apart.
        foreach (var byLayer in blocks.GroupBy(b => b.Layer))
        {
            // After sorting by start, each block is compared only with the block before it, using
            // that block's OccupiedEndCol.
            var ordered = byLayer.OrderBy(b => b.StartCol).ToList();
            for (var i = 1; i < ordered.Count; i++)
                if (ordered[i].StartCol <= ordered[i - 1].OccupiedEndCol)
                    result.Errors.Add(Describe(ordered[i - 1]) + " and " + Describe(ordered[i]) +
                                      " overlap on the same layer.");
        }

        // Only blocks that validate are checked for Reset Fountain markers.
        foreach (var block in blocks.Where(b => b.Validate().Count == 0))
        {
            // Starts one past the start cell and runs through the occupied tail; only the first
            // marker per block is reported.
            for (int col = block.StartCol + 1; col <= block.OccupiedEndCol; col++)
            {
                if (show.GetCell("Reset Fountain", col)?.Reset == true)
                {
                    result.Warnings.Add(Describe(block) + ": the Reset Fountain marker at cell " + col +
                                        " stops it (099-000).");
                    break;
                }
            }
        }

        return result;
    }
}
