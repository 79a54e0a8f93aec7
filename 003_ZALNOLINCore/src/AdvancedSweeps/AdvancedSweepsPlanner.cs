/*
 * Turns the blocks into timed sweep plans in song order, carrying state from each block to the
 * next. Each block is planned once. When some of its valves were idle long enough beforehand, the
 * block is planned again with those valves already partway through their first turn, and the
 * second plan is kept only if it is valid. Two dictionaries carry over between blocks: where each
 * valve ends up, and until when it stays busy. A reset marker clears both and keeps every valve
 * busy until the reset time plus a quarter-turn allowance.
 */
using System.Linq;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>A block and the sweep we worked out for it (the preview uses this instead of re-planning).</summary>
public sealed record PlannedBlock(AdvancedSweepBlock Block, SweepPlan Plan);

/// <summary>
/// Works out the real timing of the blocks, the same way the fountain will. A valve that is free
/// early enough starts turning in the lead-in, so it is already on its way when the block starts.
/// The preview and the export both read from here.
/// </summary>
public static class AdvancedSweepsPlanner
{
    /// <summary>
    /// How long before a block its valves are allowed to start turning. The fountain is calm in
    /// the lead-in, so we let the valves start whenever there is time; three seconds is plenty
    /// for a small move.
    /// </summary>
    public const double MaxPreMoveLeadSeconds = 3.0;

    /// <summary>
    /// Tolerance for comparing seconds and degrees, so that rounding noise does not count as a move
    /// or as a missed cell.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// The columns that hold the song's Reset Fountain markers, in order.
    /// </summary>
    public static IReadOnlyList<int> ResetCols(Show show)
    {
        // Without a Reset Fountain row the list is empty. Otherwise only cells whose Reset flag is
        // set are returned, sorted by column.
        if (!show.Grid.TryGetValue("Reset Fountain", out var row))
            return new List<int>();
        return row.Where(c => c.Value.Reset).Select(c => c.Key).OrderBy(c => c).ToList();
    }

    /// <summary>
    /// Blocks are planned in StartCol order, with ties broken by Id, so the carried state always
    /// comes from earlier blocks. The results come back in that order, not in the caller's order.
    /// </summary>
    public static IReadOnlyList<PlannedBlock> PlanAll(IEnumerable<AdvancedSweepBlock> blocks,
        SweepCalibration calibration, IEnumerable<int>? resetCols = null)
    {
        var homeAtEnd = new Dictionary<int, int>();
        var result = new List<PlannedBlock>();
        var resets = (resetCols ?? Array.Empty<int>()).OrderBy(c => c).ToList();
        // A reset cell wipes effect state: the fountain turns the valves home at that cell,
        // whatever the blocks before it did.
        int resetIndex = 0;
        // When each valve is still busy coming home after its last block, and since when in song
        // seconds (the planner keeps time from there).
        var settleAt = new Dictionary<int, double>();
        double clockStart = 0;
        // The time a valve needs to turn home after a reset: a quarter turn at full speed.
        double homeLeeway = 90.0 / calibration.MaxAngularSpeed;
        foreach (var block in blocks.OrderBy(b => b.StartCol).ThenBy(b => b.Id))
        {
            // Applies every reset at or before this block's start cell, even several in a row.
            // Example: a reset at cell 10, with CellSeconds 0.5 and MaxAngularSpeed 45 degrees per
            // second, gives a 2 s leeway, so no valve counts as free before 7 s.
            while (resetIndex < resets.Count && resets[resetIndex] <= block.StartCol)
            {
                homeAtEnd.Clear();
                clockStart = resets[resetIndex] * calibration.CellSeconds + homeLeeway;
                settleAt.Clear();
                resetIndex++;
            }
            double startSeconds = block.StartCol * calibration.CellSeconds;
            // The engine gets a copy of the end positions, so whatever it does with them leaves
            // the carried state unchanged.
            var plan = AdvancedSweepsEngine.Plan(block, calibration, new Dictionary<int, int>(homeAtEnd));

            // Start a little earlier when a needed valve is free in time: the fountain is calm in
            // the lead-in, so the valve can turn ahead and be waiting.
            if (plan.IsValid)
            {
                var preMoves = new Dictionary<int, double>();
                var preMoveDetails = new Dictionary<int, PreMove>();
                foreach (int valve in block.Valves.Valves)
                {
                    if (!plan.Valves.TryGetValue(valve, out var vm)) continue;
                    var keyframes = vm.Angle;
                    // only the turn the effect is about to make; later keyframes are paced by the effect
                    if (keyframes.Count < 2 || keyframes[1].T <= Eps ||
                        keyframes[1].T > plan.ApproachSeconds + 1e-6) continue;
                    if (Math.Abs(keyframes[1].Value - keyframes[0].Value) <= Eps) continue;
                    double startAngle = keyframes[0].Value;
                    double endAngle = keyframes[1].Value;
                    // A valve not used since the last reset counts as free from clockStart. A
                    // valve whose water stayed on is busy forever, so it gets no pre-move until a
                    // reset clears it.
                    double busyUntil = Math.Max(settleAt.TryGetValue(valve, out var interval) ? interval : 0, clockStart);
                    double available = startSeconds - busyUntil;
                    // At least one cell of idle time is needed. Example: start 0, end 90, speed 45
                    // degrees per second and 1.5 s free give a lead of 1.5 s and a reach of 67.5,
                    // so the valve waits at 67.5. With 5 s free, the lead is capped at 3 s and the
                    // valve reaches 90.
                    if (available >= calibration.CellSeconds - Eps)
                    {
                        double lead = Math.Min(available, MaxPreMoveLeadSeconds);
                        double reach = Math.Min(Math.Abs(endAngle - startAngle), calibration.MaxAngularSpeed * lead);
                        if (reach > Eps)
                        {
                            double where = startAngle + Math.Sign(endAngle - startAngle) * reach;
                            preMoves[valve] = where;
                            preMoveDetails[valve] = new PreMove(lead, startAngle, where);
                        }
                    }
                }
                if (preMoves.Count > 0)
                {
                    var retimed = AdvancedSweepsEngine.Plan(block, calibration, new Dictionary<int, int>(homeAtEnd), preMoves);
                    if (retimed.IsValid)
                    {
                        // The minimums are kept from the plan without pre-moves.
                        retimed.MinDurationSeconds = plan.MinDurationSeconds;
                        retimed.MinCells = plan.MinCells;
                        foreach (var (v, detail) in preMoveDetails) retimed.PreMoves[v] = detail;
                        plan = retimed;
                    }
                }
            }
            result.Add(new PlannedBlock(block, plan));

            // Only valid plans update the carried state, so an invalid block leaves the valves
            // where the previous block left them.
            if (plan.IsValid)
            {
                foreach (int valve in block.Valves.Valves)
                {
                    if (!plan.Valves.TryGetValue(valve, out var vm)) continue;
                    if (SweepEffectTraits.ReturnsHome(block.Effect))
                    {
                        homeAtEnd[valve] = 7;
                    }
                    else
                    {
                        double angle = vm.AngleAt(plan.BlockSeconds);
                        // The position is 7 plus the end angle in whole positions, rounded. With
                        // 10 degrees per position, 32 degrees gives 7 + 3 = 10.
                        homeAtEnd[valve] = 7 + (int)Math.Round(angle / calibration.DegreesPerPosition);
                    }

                    // The valve is busy until the end of its last keyframe or water step,
                    // whichever is later - unless its water is still on at the end, when it
                    // stays busy.
                    bool stillWatered = vm.Water.Count > 0 && vm.Water[^1].On;
                    double lastMove = vm.Angle.Count > 0 ? vm.Angle[^1].T : 0;
                    double lastWater = vm.Water.Count > 0 ? vm.Water[^1].T : 0;
                    settleAt[valve] = stillWatered ? double.PositiveInfinity : startSeconds + Math.Max(lastMove, lastWater);
                }
            }
        }
        return result;
    }
}
