/*
 * Assigns each block to a lane, in start order with Id breaking ties, by tracking in layerEnd the
 * column from which each lane is free again. A block gets the lane it asks for if that lane is
 * free, else the lowest-numbered free lane, else a newly appended lane. The chosen lane is then
 * marked busy up to one past EndCol plus the cells a valid plan needs to return home. Blocks
 * whose effect does not return home also get a hold end: the start of the next later block that
 * shares a valve.
 */
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>One block on a layer, with where its valves have to stay clear of whatever goes next.</summary>
public sealed record LaneBlock(AdvancedSweepBlock Block, int Lane, int ReturnCells, int? HoldEndCol)
{
    /// <summary>One past what the block and its return home occupy.</summary>
    public int ExtentEndCol => Block.EndCol + 1 + ReturnCells;
}

/// <summary>
/// Decides which layer (lane) each block runs on: the layer the block asks for when it is free,
/// otherwise the first free one, otherwise a new one. A block that does not return home holds
/// its valves until the next block that uses them begins.
/// </summary>
public static class AdvancedSweepsLayers
{
    /// <summary>The most layers there are to use.</summary>
    public const int MaxLanes = 12;

    /// <summary>
    /// Blocks in song order with their layers.
    /// </summary>
    public static IReadOnlyList<LaneBlock> Layout(IEnumerable<AdvancedSweepBlock> blocks,
        SweepCalibration calibration, int totalCols, IEnumerable<int>? resetCols = null)
    {
        var ordered = blocks.OrderBy(b => b.StartCol).ThenBy(b => b.Id).ToList();
        var planned = AdvancedSweepsPlanner.PlanAll(ordered, calibration, resetCols)
                                           .ToDictionary(p => p.Block.Id);
        // The column each layer is free again from.
        var layerEnd = new List<int>();
        var result = new List<LaneBlock>();
        foreach (var block in ordered)
        {
            int returnCells = planned.TryGetValue(block.Id, out var p) && p.Plan.IsValid
                ? AdvancedSweepsEngine.CeilCells(p.Plan.ReturnHomeSeconds, calibration) : 0;
            int end = block.EndCol + 1 + returnCells;
            int lane = -1;
            // a block asking for a layer gets it when that layer is free
            if (block.Layer > 0)
            {
                // Layer is 1-based and clamped, so Layer 2 gives index 1 and Layer 20 gives index
                // 11. Missing lanes are added as free from column 0, so with layerEnd [8] a block
                // at cell 4 asking for Layer 2 gets index 1.
                int wanted = Math.Min(block.Layer - 1, MaxLanes - 1);
                while (layerEnd.Count <= wanted) layerEnd.Add(0);
                if (layerEnd[wanted] <= block.StartCol) lane = wanted;
            }
            if (lane < 0) lane = layerEnd.FindIndex(stopped => stopped <= block.StartCol);
            if (lane < 0)
            {
                lane = layerEnd.Count;
                layerEnd.Add(0);
            }
            layerEnd[lane] = end;
            int? holdUntil = null;
            if (!SweepEffectTraits.ReturnsHome(block.Effect))
            {
                // Only blocks starting after EndCol count. Without one, the hold runs to the
                // song's end, or to one past EndCol if the song is shorter.
                holdUntil = ordered.Where(o => !ReferenceEquals(o, block) && o.StartCol > block.EndCol
                                                                          && o.Valves.Overlaps(block.Valves))
                                   .Min(o => (int?)o.StartCol) ?? Math.Max(totalCols, block.EndCol + 1);
            }
            result.Add(new LaneBlock(block, lane, returnCells, holdUntil));
        }
        return result;
    }

    /// <summary>How many layers to show: those in use plus a free one (at least one).</summary>
    public static int LaneCount(IReadOnlyList<LaneBlock> layout)
        => (layout.Count == 0 ? 0 : layout.Max(l => l.Lane) + 1) + 1;
}
