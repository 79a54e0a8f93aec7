/*
 * Adds, replaces, deletes, copies and pastes sweep blocks in a show's block list, checking each
 * change before it is stored. Check is the shared gate. It validates a clone of the block, plans
 * it together with every other block, and pushes its end out to the planned minimum if needed. It
 * then tests song length, valve clashes that allow for each block's return-home time, and whether
 * any other block becomes unplayable. Add and Replace store the checked clone only when Check
 * succeeds. PasteSection runs each block through Add and rolls the whole list back from a snapshot
 * on the first failure.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Result of trying to add or change a sweep block.</summary>
/// <param name="Ok">True if the change was made; otherwise <paramref name="Reason"/> says why.</param>
/// <param name="Block">The block as it will be stored (possibly extended — see <paramref name="Extended"/>).</param>
/// <param name="Extended">The end cell was pushed out because the effect needs more cells than were given.</param>
/// <param name="MinimumCells">The shortest this block can be, when known.</param>
public sealed record SweepEditResult(
    bool Ok,
    string? Reason,
    AdvancedSweepBlock? Block,
    bool Extended = false,
    int? MinimumCells = null)
{
    /// <summary>
    /// A refusal never carries a block, so callers read Block only when Ok is true.
    /// </summary>
    public static SweepEditResult Refused(string reason, int? minimumCells = null) =>
        new(false, reason, null, MinimumCells: minimumCells);
}

/// <summary>
/// Add / Edit / Delete / Copy-Paste request-response logic for Advanced Sweeps
/// blocks — the core of the ∫5 require&amp;explain edit flow. This class never
/// persists the file and never builds .ctl bytes.
/// </summary>
public static class AdvancedSweepsEditing
{
    /// <summary>
    /// Shown when ConflictsFor finds valves already driven by another block.
    /// </summary>
    public const string ValvesInUseMessage =
        "This effect can't be created because it uses valves\nthat are already in use.";

    /// <summary>The editable block list, created on demand.</summary>
    public static List<AdvancedSweepBlock> BlocksOf(Show show)
    {
        // Creates the container if needed, so the returned list is the show's live list and adding
        // to it changes the show.
        show.AdvancedSweeps ??= new AdvancedSweepsData();
        return show.AdvancedSweeps.Blocks;
    }

    /// <summary>Deep copy of every block (for building proposals and checks).</summary>
    public static List<AdvancedSweepBlock> Snapshot(Show show) =>
        show.AdvancedSweeps?.Blocks.Select(b => b.Clone()).ToList() ?? [];

    /// <summary>
    /// The blocks inside a highlighted section: any block that runs into
    /// [<paramref name="startCol"/>, <paramref name="endCol"/>]. Each block's
    /// Layer is copied from the layout of ALL blocks, so two stacked blocks
    /// stay two lanes in the pasted copy too. The count is how many were cut.
    /// </summary>
    public static (List<AdvancedSweepBlock> Blocks, int Cut) CopySection(
        Show show, int startCol, int endCol, SweepCalibration calibration)
    {
        List<AdvancedSweepBlock> all = show.AdvancedSweeps?.Blocks ?? [];
        // Lanes come from laying out every block, not only the copied ones, so the lanes of
        // stacked blocks survive the copy.
        Dictionary<Guid, int> lanes = all.Count == 0
            ? []
            : AdvancedSweepsLayers.Layout(
                    all, calibration, show.TotalCols, AdvancedSweepsPlanner.ResetCols(show))
                .ToDictionary(l => l.Block.Id, l => l.Lane);

        var blocks = new List<AdvancedSweepBlock>();
        var cut = 0;
        // The overlap test is inclusive: a block at 10-20 is taken for a section 20-30, because
        // its end 20 is not before 20.
        foreach (AdvancedSweepBlock b in all
                     .Where(b => b.StartCol <= endCol && b.EndCol >= startCol)
                     .OrderBy(b => b.StartCol).ThenBy(b => b.Id))
        {
            AdvancedSweepBlock copy = b.Clone();
            // A block that sticks out is clipped to the section; for example, 5-15 copied from
            // 10-30 becomes 10-15 and counts as one cut.
            if (copy.StartCol < startCol || copy.EndCol > endCol)
            {
                copy.StartCol = Math.Max(copy.StartCol, startCol);
                copy.EndCol = Math.Min(copy.EndCol, endCol);
                cut++;
            }

            // Only a Layer of 0 is replaced, by the layout lane plus one; a block that already has
            // a nonzero Layer keeps it.
            if (copy.Layer == 0 && lanes.TryGetValue(b.Id, out int lane))
            {
                copy.Layer = lane + 1;
            }

            blocks.Add(copy);
        }

        return (blocks, cut);
    }

    /// <summary>
    /// Paste a copied section so that its first cell lands on
    /// <paramref name="targetCol"/>. Each block gets a fresh identity and checks
    /// exactly like freehand drawing: a block that would clash, come up short or
    /// run past the end of the song is not placed. Nothing is changed unless
    /// every block in the selection is placed.
    /// </summary>
    public static SweepEditResult PasteSection(
        Show show, IReadOnlyList<AdvancedSweepBlock> blocks, int anchorCol, int targetCol,
        SweepCalibration calibration)
    {
        if (blocks.Count == 0)
        {
            return SweepEditResult.Refused("There is nothing to paste.");
        }

        // For example, anchor 10 and target 50 give an offset of 40, so a block at 12-18 is pasted
        // at 52-58.
        var offset = targetCol - anchorCol;
        // Each successful Add below changes the live list, so this snapshot is what undoes earlier
        // blocks when a later one fails.
        List<AdvancedSweepBlock> backup = Snapshot(show);
        SweepEditResult? last = null;
        foreach (AdvancedSweepBlock source in blocks.OrderBy(b => b.StartCol).ThenBy(b => b.Id))
        {
            AdvancedSweepBlock b = source.Clone();
            // A new Id is needed because Check leaves out blocks with the candidate's Id; reusing
            // the source Id would hide the original from the clash check.
            b.Id = Guid.NewGuid();
            b.StartCol += offset;
            b.EndCol += offset;
            // Column 1 is the first allowed start; anything earlier rolls back the whole paste.
            if (b.StartCol < 1)
            {
                Restore(show, backup);
                return SweepEditResult.Refused("The pasted effects would start before the beginning of the song.");
            }

            // Blocks pasted earlier in this loop are already in the list, so each block is checked
            // against them too.
            SweepEditResult result = Add(show, b, calibration);
            if (!result.Ok)
            {
                Restore(show, backup);
                return result;
            }

            last = result;
        }

        // Cannot be null here: the list is non-empty and every failure returns early. The result
        // is the last block's, so Extended reports only on that block.
        return last!;
    }

    /// <summary>Put the sweep blocks back exactly as they were (undo support).</summary>
    public static void Restore(Show show, IEnumerable<AdvancedSweepBlock> blocks)
    {
        // Cloning keeps the show's list separate from the caller's, so later edits don't alter a
        // stored undo copy.
        var copy = blocks.Select(b => b.Clone()).ToList();
        // Restoring nothing into a show that never had sweep data leaves it without a container.
        if (copy.Count == 0 && show.AdvancedSweeps is null)
        {
            return;
        }

        show.AdvancedSweeps ??= new AdvancedSweepsData();
        show.AdvancedSweeps.Blocks = copy;
    }

    /// <summary>
    /// Check a block as it would be drawn (or moved) on the grid. Nothing is
    /// changed. When <paramref name="candidate"/> is shorter than the effect
    /// needs, the bar is pushed out so the whole effect fits — that is what an
    /// empty cell means. The check covers everything the block itself needs to play:
    /// - its valves are not driven by another block in the same time slot
    ///   (where the first valve has to go to 0V to release its contact),
    /// - the blocks after it still fit (TIMEx/SPEEDx, the 64-port barrel,
    ///   and giving those valves back to pyro first),
    /// - the song length.
    /// ONE valve can be driven by two blocks at once: one plays and the next
    /// couples to it (∫7 — e.g. a sweep up from a channel that pyros can't use).
    /// Overlapping blocks therefore only have to be able to play one after the
    /// other; <see cref="AdvancedSweepsPlanner"/> runs on the whole group.
    /// </summary>
    /// <param name="replacing">The block being edited (excluded from the overlap checks).</param>
    public static SweepEditResult Check(
        Show show, AdvancedSweepBlock candidate, SweepCalibration calibration, Guid? replacing = null)
    {
        // The block being edited is left out by its Id, or, when no Id is given, by the
        // candidate's own Id.
        List<AdvancedSweepBlock> others = BlocksOf(show)
            .Where(b => b.Id != (replacing ?? candidate.Id))
            .ToList();
        // Works on a clone so that extending the end never changes the caller's candidate.
        var block = candidate.Clone();

        IReadOnlyList<string> problems = block.Validate();
        if (problems.Count > 0)
        {
            return SweepEditResult.Refused(string.Join(" ", problems));
        }

        // The whole group is planned because overlapping blocks have to play one after the other,
        // so each block's plan depends on the others.
        IReadOnlyList<PlannedBlock> planned = Plan(show, others, block, calibration);
        SweepPlan plan = planned.Single(p => p.Block.Id == block.Id).Plan;
        // The minimum from the first plan is the figure reported in every later refusal.
        int? minCells = plan.MinCells;

        var extended = false;
        // For example, a block starting at 100 with 20 cells and a minimum of 30 gets EndCol 129.
        if (!plan.IsValid && plan.MinCells is int minimum && block.Cells < minimum)
        {
            block.EndCol = block.StartCol + minimum - 1;
            extended = true;
            // Effects that use TIME are capped at 999 cells, the largest TIME the decoder accepts.
            if (SweepEffectTraits.UsesTime(block.Effect) && block.Cells > 999)
            {
                return SweepEditResult.Refused(
                    $"{block.Effect} would have to be longer than {999 / 10.0:0.0} s.",
                    minimum);
            }

            // Plans again, since the longer block can change both its own plan and those of its
            // neighbours.
            planned = Plan(show, others, block, calibration);
            plan = planned.Single(p => p.Block.Id == block.Id).Plan;
        }

        // Reached when the block is still invalid after extending, or was invalid for a reason
        // length cannot fix.
        if (!plan.IsValid)
        {
            return SweepEditResult.Refused(string.Join(" ", plan.Issues), minCells);
        }

        // Checked only after extending, so a block pushed out past the song end gets the longer
        // message.
        if (block.EndMomentCol > show.TotalCols)
        {
            // The length is shown as Cells / 10, so 30 cells reads as 3.0 s.
            return SweepEditResult.Refused(extended
                    ? $"It would have to be extended to {block.Cells / 10.0:0.0} s (the " +
                      "minimum), which runs past the end of the song."
                    : "It runs past the end of the song.", minCells);
        }

        // The blocks after keep the valves until the first block has let go.
        var returnCells = planned.ToDictionary(
            p => p.Block.Id,
            p => p.Plan.IsValid ? AdvancedSweepsEngine.CeilCells(p.Plan.ReturnHomeSeconds, calibration) : 0);
        // Return-home seconds are rounded up to whole cells by CeilCells; blocks whose plan is
        // invalid count as returning in 0 cells.
        if (AdvancedSweepsValidator.ConflictsFor(
                block, others, b => returnCells.GetValueOrDefault(b.Id)).Count > 0)
        {
            return SweepEditResult.Refused(ValvesInUseMessage, minCells);
        }

        // And the block must not make one of those other blocks impossible.
        foreach ((AdvancedSweepBlock b, SweepPlan p) in planned)
        {
            // Only other blocks that the new plan makes invalid are reported; the candidate's own
            // validity was already settled above.
            if (b.Id == block.Id || p.IsValid)
            {
                continue;
            }

            // Reports the first such block in plan order and stops there.
            return SweepEditResult.Refused(
                $"It would make {Describe(b)} impossible: " +
                string.Join(" ", p.Issues), minCells);
        }

        // Returns the checked clone, possibly extended, with the minimum from the latest plan.
        return new SweepEditResult(true, null, block, extended, plan.MinCells);
    }

    /// <summary>
    /// Stores the clone returned by Check rather than the caller's object, so any extension is
    /// kept.
    /// </summary>
    public static SweepEditResult Add(Show show, AdvancedSweepBlock candidate, SweepCalibration calibration)
    {
        SweepEditResult result = Check(show, candidate, calibration);
        if (result.Ok)
        {
            BlocksOf(show).Add(result.Block!);
        }

        return result;
    }

    /// <summary>
    /// The old block is excluded from the checks, and on success the new version takes its place at
    /// the same position in the list.
    /// </summary>
    public static SweepEditResult Replace(Show show, AdvancedSweepBlock candidate, SweepCalibration calibration)
    {
        List<AdvancedSweepBlock> blocks = BlocksOf(show);
        var index = blocks.FindIndex(b => b.Id == candidate.Id);
        if (index < 0)
        {
            return SweepEditResult.Refused("That block no longer exists.");
        }

        SweepEditResult result = Check(show, candidate, calibration, candidate.Id);
        if (result.Ok)
        {
            blocks[index] = result.Block!;
        }

        return result;
    }

    /// <summary>
    /// Returns false when the show has no sweep data or no block has that Id.
    /// </summary>
    public static bool Delete(Show show, Guid id)
    {
        AdvancedSweepsData? data = show.AdvancedSweeps;
        return data is not null && data.Blocks.RemoveAll(b => b.Id == id) > 0;
    }

    /// <summary>
    /// The candidate is added last to the other blocks, and reset columns come from the show.
    /// </summary>
    private static IReadOnlyList<PlannedBlock> Plan(
        Show show, List<AdvancedSweepBlock> others, AdvancedSweepBlock block, SweepCalibration calibration) =>
        AdvancedSweepsPlanner.PlanAll(others.Append(block), calibration, AdvancedSweepsPlanner.ResetCols(show));

    /// <summary>
    /// Used in refusal messages to name the other block that would become impossible.
    /// </summary>
    private static string Describe(AdvancedSweepBlock b) => $"{SweepNames.Name(b)} (cells {b.StartCol}-{b.EndCol})";
}
