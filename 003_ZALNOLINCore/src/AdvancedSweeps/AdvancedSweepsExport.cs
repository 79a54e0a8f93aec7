/*
 * Plans the show's blocks with its reset markers and collects what blocks or qualifies an export.
 * Errors come from each plan's own issues, from blocks running past the song's end, from identical
 * blocks in one cell, and from conflicts computed with each block's return-home length in cells.
 * Warnings come from reset markers inside a running block and from the assumed hardware values.
 * The plans travel with the result in Planned.
 */
using System.Linq;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>What <see cref="AdvancedSweepsExport.Check"/> found; export only runs when it passes.</summary>
public sealed class AdvancedSweepsExportCheck
{
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public IReadOnlyList<PlannedBlock> Planned { get; init; } = Array.Empty<PlannedBlock>();
    /// <summary>
    /// Warnings never make a check invalid; only errors do.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}

public sealed class AdvancedSweepsExportException : Exception
{
    public IReadOnlyList<string> Errors { get; }

    /// <summary>
    /// The message puts each error on its own line after a heading, each prefixed with a dash.
    /// </summary>
    public AdvancedSweepsExportException(IReadOnlyList<string> errors)
        : base("The Advanced Sweeps cannot be exported:" + Environment.NewLine +
               string.Join(Environment.NewLine, errors.Select(e => "  - " + e)))
    {
        Errors = errors;
    }
}

/// <summary>
/// Checks the Advanced Sweeps timeline before it is written to the song.
/// </summary>
public static class AdvancedSweepsExport
{
    /// <summary>
    /// The plan, with the checks that must pass before export: every sweep fits, no two blocks
    /// are identical, and no block runs into another one.
    /// </summary>
    public static AdvancedSweepsExportCheck Check(Show show, SweepCalibration calibration)
    {
        // A show without Advanced Sweeps is checked as an empty list and gets neither errors nor
        // warnings.
        var blocks = show.AdvancedSweeps?.Blocks ?? new List<AdvancedSweepBlock>();
        var planned = AdvancedSweepsPlanner.PlanAll(blocks, calibration, AdvancedSweepsPlanner.ResetCols(show));
        var check = new AdvancedSweepsExportCheck { Planned = planned };
        var returnCells = new Dictionary<Guid, int>();
        foreach (var (block, plan) in planned)
        {
            string where = $"{block.Effect} (cells {block.StartCol}-{block.EndCol})";
            foreach (string issue in plan.Issues) check.Errors.Add(where + ": " + issue);
            if (block.EndMomentCol > show.TotalCols)
                check.Errors.Add($"{where}: it runs past the end of the song ({show.TotalCols} cells).");
            // An invalid plan counts as taking no return cells in the conflict search.
            returnCells[block.Id] = plan.IsValid ? AdvancedSweepsEngine.CeilCells(plan.ReturnHomeSeconds, calibration) : 0;
        }

        // Blocks that came out identical cannot be told apart: the fountain reads them as one
        // block, so one of them would never be commanded.
        foreach (var duplicates in planned.Where(p => p.Plan.IsValid)
            .GroupBy(p => (p.Block.StartCol, p.Block.Effect, p.Block.Variant, p.Block.Width, p.Block.LegTenths,
                               p.Block.Position, p.Block.DrawOn,
                               (p.Block.Arms, p.Block.Cutoff, p.Block.PauseTenths, p.Block.Tilt, p.Block.Spacing,
                                p.Block.Pop, SweepEffectTraits.UsesTime(p.Block.Effect) ? p.Block.Cells : 0)))
            .Where(g => g.Count() > 1))
        {
            // Valves are not part of the key, so blocks that differ only in their targets still
            // count as identical. Cells counts only for effects that use time. One error is
            // reported per group, along with the group's size.
            var block = duplicates.First().Block;
            check.Errors.Add($"{block.Effect} (cell {block.StartCol}): {duplicates.Count()} blocks with identical settings start in the same cell; " +
                             "the fountain would read them as one block. Combine them into one block with several targets.");
        }

        foreach (var conflict in AdvancedSweepsValidator.FindConflicts(blocks, b => returnCells.GetValueOrDefault(b.Id)))
            check.Errors.Add(conflict.ToString());

        // A Reset Fountain marker while a block is running, return included, stops it
        // (099-000); warn about the first such marker.
        foreach (var (block, plan) in planned.Where(p => p.Plan.IsValid))
        {
            int last = block.EndCol + returnCells[block.Id];
            // The scan starts one cell after the start because PlanAll already applies a marker in
            // the start cell before planning the block. It covers the return cells, and the break
            // limits it to one warning per block.
            for (int c = block.StartCol + 1; c <= last; c++)
            {
                if (show.GetCell("Reset Fountain", c)?.Reset == true)
                {
                    check.Warnings.Add($"{block.Effect} (cells {block.StartCol}-{block.EndCol}): " +
                                       $"the Reset Fountain marker at cell {c} stops the sweeps (099-000).");
                    break;
                }
            }
        }

        // Not blocking: the timings rest on assumed hardware values.
        if (blocks.Count > 0)
            check.Warnings.Add("Advanced Sweeps timings use assumed hardware values until the bench calibration replaces them.");

        return check;
    }
}
