/*
 * Builds a per-valve timeline of angle keyframes and water on/off steps for one timed pattern
 * block, and works out the shortest block length that pattern needs. Plan validates the block,
 * then hands it to one pattern planner in the private Context, chosen by the block's effect. Each
 * planner works out how long every valve needs to reach its starting angle, records a minimum
 * duration, and stops with an issue if the block is too short. Otherwise it writes each valve's
 * motion and the time the valves need to get home after the block. MinimumCells and
 * ReturnHomeCells run the same planning and read one number from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Plans the color tracks for one advanced-sweeps block: each valve's own angle
/// and water at every moment.  This is where "does it fit, on the current
/// controller?" is answered (`MinimumCells`), so the patterns and their minimum
/// lengths can be checked without a controller attached.
/// </summary>
public static class AdvancedSweepsEngine
{
    /// <summary>
    /// Tolerance for comparing times against boundaries such as the block's end; the separate 1e-12
    /// checks only ask whether a move takes any time at all.
    /// </summary>
    private const double Eps = 1e-9;

    /// <param name="initialPositions">
    /// The position each valve is already at; used for valves that have no entry in
    /// <paramref name="startAngles"/>.
    /// </param>
    /// <param name="startAngles">
    /// The angle each valve is actually at right now, in degrees.  The block starts
    /// where the controller <i>is</i>.  A valve with no entry here falls back to
    /// <paramref name="initialPositions"/>, and failing that to the center position.
    /// </param>
    public static SweepPlan Plan(AdvancedSweepBlock block, SweepCalibration calibration,
        IReadOnlyDictionary<int, int>? initialPositions = null,
        IReadOnlyDictionary<int, double>? startAngles = null)
    {
        // Set before validation, so even a plan that fails validation still reports the block's
        // length in seconds.
        var plan = new SweepPlan { BlockSeconds = block.Cells * calibration.CellSeconds };

        var issues = block.Validate();
        // On a validation failure nothing else is filled in: MinCells stays unset and no valve
        // gets a motion.
        if (issues.Count > 0) { plan.Issues.AddRange(issues); return plan; }

        // The context carries the block, calibration and start positions to every planner, and
        // fills this same plan object.
        var ctx = new Context(block, calibration, initialPositions, startAngles, plan);
        switch (block.Effect)
        {
            case SweepEffect.Hold:
                // Every selected valve is sent to the single position given on the block.
                ctx.PlanStatic(block.Valves.Valves.ToDictionary(v => v, _ => block.Position));
                break;
            case SweepEffect.Formation:
                ctx.PlanFormation();
                break;
            case SweepEffect.Legacy:
                ctx.PlanOscillation(centerValvesMove: false);
                break;
            case SweepEffect.Custom:
                // For the custom effect only variant 0 lets the center valves swing; every other
                // variant keeps them still, like the legacy effect.
                ctx.PlanOscillation(centerValvesMove: block.Variant == 0); // "out": centers move too
                break;
            case SweepEffect.Fan:
                ctx.PlanFan();
                break;
            case SweepEffect.Cascade:
                ctx.PlanCascade();
                break;
            case SweepEffect.TravelingSine:
                ctx.PlanSineWave();
                break;
            case SweepEffect.Pinwheel:
                ctx.PlanPinwheel();
                break;
            case SweepEffect.Wiggle:
                ctx.PlanWiggle();
                break;
            case SweepEffect.Swoop:
                ctx.PlanSwoop();
                break;
            default:
                // An unhandled effect leaves the plan with an issue and no valve motions.
                plan.Issues.Add($"{block.Effect} is not implemented in the engine yet.");
                break;
        }
        return plan;
    }

    /// <summary>
    /// The shortest the block can be on this controller, in cells; null when the
    /// pattern cannot move here at all (and <see cref="SweepPlan.Issues"/> says why).
    /// </summary>
    public static int? MinimumCells(AdvancedSweepBlock block, SweepCalibration calibration,
        IReadOnlyDictionary<int, int>? initialPositions = null)
        => Plan(block, calibration, initialPositions).MinCells;

    /// <summary>
    /// How many cells the valves need after the block to get back home; zero when
    /// the block cannot be planned.
    /// </summary>
    public static int ReturnHomeCells(AdvancedSweepBlock block, SweepCalibration calibration,
        IReadOnlyDictionary<int, int>? initialPositions = null)
    {
        // Plans without start angles, so each valve starts from its entry in initialPositions, or
        // from the center.
        var plan = Plan(block, calibration, initialPositions);
        // The return time is rounded up to whole cells. For example, 0.7 s with 0.5 s cells gives
        // 2 cells.
        return plan.IsValid ? CeilCells(plan.ReturnHomeSeconds, calibration) : 0;
    }

    /// <summary>Seconds → whole cells, rounding up, without letting floating point push a clean boundary over.</summary>
    internal static int CeilCells(double seconds, SweepCalibration calibration)
        => Math.Max(0, (int)Math.Ceiling(seconds / calibration.CellSeconds - Eps));

    /// <summary>
    /// Per-call working state for one Plan call. Each public planner writes into the shared plan:
    /// approach seconds, minimum duration and cells, one ValveMotion per valve, and usually the
    /// return-home seconds.
    /// </summary>
    private sealed class Context
    {
        private readonly AdvancedSweepBlock _block;
        private readonly SweepCalibration _cal;
        private readonly IReadOnlyDictionary<int, int>? _initial;
        private readonly IReadOnlyDictionary<int, double>? _startAngles;
        private readonly SweepPlan _plan;
        private readonly double _blockSeconds;

        public Context(AdvancedSweepBlock block, SweepCalibration cal,
            IReadOnlyDictionary<int, int>? initial, IReadOnlyDictionary<int, double>? startAngles, SweepPlan plan)
        {
            _block = block; _cal = cal; _initial = initial; _startAngles = startAngles; _plan = plan;
            _blockSeconds = block.Cells * cal.CellSeconds;
        }

        /// <summary>
        /// Position 7 is angle 0, which this code treats as home and center. With 5 degrees per
        /// position, position 10 is 15 degrees and position 4 is -15 degrees.
        /// </summary>
        private double Theta(int position) => (position - 7) * _cal.DegreesPerPosition;

        /// <summary>
        /// Where a valve is right now, in the same angle scale the pattern is drawn in.
        /// A caller-supplied angle wins; otherwise the known position, or the center.
        /// </summary>
        private double CurrentAngle(int valve)
            => _startAngles != null && _startAngles.TryGetValue(valve, out double angle)
                ? angle
                : Theta(_initial != null && _initial.TryGetValue(valve, out int p) ? p : 7);

        /// <summary>How long a valve needs to get to <paramref name="to"/>° at the safe speed.</summary>
        private double Approach(double from, double to)
            => Math.Abs(to - from) / _cal.MaxAngularSpeed;

        /// <summary>Records that a pattern cannot be done in fewer seconds than this on this controller.</summary>
        private void SetMinimum(double seconds)
        {
            // The unrounded minimum in seconds is stored next to the rounded cell count.
            _plan.MinDurationSeconds = seconds;
            // Never below one cell, even when a pattern needs no time at all, for example a hold
            // where every valve is already in place.
            _plan.MinCells = Math.Max(1, CeilCells(seconds, _cal));
        }

        /// <summary>Adds the standard "needs more cells" issue when the block is too short; true when it is long enough.</summary>
        private bool CheckLongEnough()
        {
            // With no recorded minimum the check fails quietly and adds no issue of its own.
            if (_plan.MinCells is not { } min) return false;
            if (_block.Cells >= min) return true;
            // The message turns the minimum back into seconds using the cell length, so it shows
            // whole cells, not the raw minimum duration.
            _plan.Issues.Add($"{_block.Effect} needs at least {min} cells ({min * _cal.CellSeconds:0.0} s); the block has {_block.Cells}.");
            return false;
        }

        /// <summary>
        /// The formations: every chosen valve goes to its pose (home, its tilt position
        /// or its bloom position) and holds it for the block.  The water is on once all
        /// have arrived, or follows the pattern's hits when the formation pulses or ripples.
        /// </summary>
        public void PlanFormation()
        {
            // The pop and opening-flower formations have their own timing and are planned
            // separately.
            if (SweepFormation.IsPopIt(_block.Variant)) { PlanPopIt(); return; }
            if (SweepFormation.IsAnthesis(_block.Variant)) { PlanAnthesis(); return; }

            // Selection order is kept, because the ripple below gives each valve its hits by its
            // index in this list.
            var valves = _block.Valves.Valves.ToList();
            bool tilt = SweepFormation.IsTilt(_block.Variant);
            bool bloom = SweepFormation.IsBloom(_block.Variant);
            bool bloomHolds = bloom && SweepFormation.BloomHolds(_block.Variant);
            // Legs are stored in tenths of a second; for example, 5 becomes 0.5 s.
            double leg = _block.LegTenths * 0.1;

            var poses = new List<(int Valve, double Target, double Approach, double Current)>();
            foreach (int valve in valves)
            {
                // Tilt formations aim at each valve's tilt position and blooms at its bloom
                // position; every other formation aims at home, angle 0.
                double target = tilt ? Theta(SweepFormation.TiltPosition(valve, _block.Tilt))
                    : bloom ? Theta(SweepFormation.BloomPosition(valve)) : 0d;
                double current = CurrentAngle(valve);
                poses.Add((valve, target, Approach(current, target), current));
            }
            // The water waits for the slowest valve, so the shared approach is the longest single
            // approach.
            double approach = poses.Max(p => p.Approach);
            _plan.ApproachSeconds = approach;

            var pulsate = SweepFormation.PulsateOf(_block.Variant);
            int phraseLength = 1;
            double step = _cal.CellSeconds;
            var hits = new Dictionary<int, IReadOnlyList<int>>();
            // A pulsing tilt uses an 11-leg phrase in which each valve gets one hit, at the step
            // its pulse setting gives it.
            if (tilt && pulsate != default)
            {
                phraseLength = 11;
                step = leg;
                foreach (int valve in valves)
                    hits[valve] = [SweepFormation.PulseStep(valve, pulsate)];
            }
            else if (!tilt && !SweepFormation.IsSingle(_block.Variant)
                     && (!bloom || SweepFormation.BloomChases(_block.Variant)))
            {
                RippleDirection direction = bloom ? SweepFormation.BloomDirection(_block.Variant) : SweepFormation.DirectionOf(_block.Variant);
                step = leg;
                for (int i = 0; i < valves.Count; i++)
                    hits[valves[i]] = SweepFormation.RippleHits(direction, i, valves.Count, out phraseLength);
            }

            // A steady formation needs its approach plus one cell; a pulsing or rippling one needs
            // a full phrase after the approach. For example, 0.4 s + 11 legs × 0.5 s = 5.9 s.
            SetMinimum(approach + (hits.Count == 0 ? _cal.CellSeconds : phraseLength * step));
            if (!CheckLongEnough()) return;

            double blockEnd = _blockSeconds;
            double ret = 0d;
            foreach (var (valve, target, arriveAt, current) in poses)
            {
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, current));
                // When the valve is already at its target, the first keyframe is replaced rather
                // than adding a second keyframe at time 0.
                if (arriveAt > 1e-12) motion.Angle.Add(new Keyframe(arriveAt, target));
                else motion.Angle[0] = new Keyframe(0d, target);
                // A hold keyframe at the block's end, unless arrival already falls there.
                if (blockEnd - arriveAt > Eps) motion.Angle.Add(new Keyframe(blockEnd, target));
                // The return home is keyed after the block's end, at the safe speed, from the
                // target angle the valve held.
                double back = Math.Abs(target) / _cal.MaxAngularSpeed;
                if (back > 1e-12) motion.Angle.Add(new Keyframe(blockEnd + back, 0d));
                ret = Math.Max(ret, back);

                AddWater(motion, 0d, on: false);
                // A bloom that holds turns its water on at its first hit and leaves it on; this
                // branch is reached only when the ripple produced hits.
                if (hits.Count == 0) AddWater(motion, approach, on: true);
                else if (bloomHolds) AddWater(motion, approach + hits[valve].Min() * step, on: true);
                else
                    foreach (var (begin, end) in SweepFormation.WetWindows(hits[valve], phraseLength, step, approach, blockEnd, 1d))
                    { AddWater(motion, begin, on: true); if (end < blockEnd - Eps) AddWater(motion, end, on: false); }
                // Every formation valve ends the block dry.
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// The opening flower: every valve goes home, then ring by ring the water comes
        /// on and the outer rings open out to their bloom positions.  The repeating
        /// variant closes each ring again and starts over every eleven legs.
        /// </summary>
        public void PlanAnthesis()
        {
            var valves = _block.Valves.Valves.ToList();
            // Only variant 20 repeats its cycle; every other variant opens once.
            bool repeats = _block.Variant == 20;
            double leg = _block.LegTenths * 0.1;
            // All valves must reach home before the first ring starts; the slowest decides when
            // that is.
            double arrival = valves.Max(v => Approach(CurrentAngle(v), 0d));
            _plan.ApproachSeconds = arrival;
            // The longest move from home out to any selected valve's bloom position.
            double opening = valves.Max(v => Math.Abs(Theta(SweepFormation.BloomPosition(v))) / _cal.MaxAngularSpeed);
            // The minimum covers arrival, five legs and the longest opening. For example, 0.2 s +
            // 5 × 0.5 s + 0.3 s = 3.0 s.
            SetMinimum(arrival + 5d * leg + opening);
            if (!CheckLongEnough()) return;

            double blockEnd = _blockSeconds;
            double ret = 0d;
            foreach (int valve in valves)
            {
                int ring = SweepFormation.AnthesisRing(valve);
                double bloomAngle = Theta(SweepFormation.BloomPosition(valve));
                // Time for this valve to move between home and its bloom angle, one way.
                double travel = Math.Abs(bloomAngle) / _cal.MaxAngularSpeed;
                double current = CurrentAngle(valve);
                double toHome = Approach(current, 0d);
                var keys = new List<Keyframe>();
                var water = new List<(double T, bool On)>();
                // A valve already at home gets a single keyframe at time 0 instead of a
                // zero-length move.
                if (toHome > 1e-12)
                {
                    keys.Add(new Keyframe(0d, current));
                    keys.Add(new Keyframe(toHome, 0d));
                }
                else keys.Add(new Keyframe(0d, 0d));

                // The non-short-circuit `|` makes this run once when not repeating. When repeating
                // it has no upper bound and ends only through the break below.
                for (int cycle = 0; cycle == 0 | repeats; cycle++)
                {
                    // Each repeat starts eleven legs after the previous one, counted from the
                    // shared arrival.
                    double cycleStart = arrival + cycle * 11 * leg;
                    if (cycleStart >= blockEnd - Eps) break;
                    // The water comes on `ring` legs into the cycle, so ring 0 turns on first.
                    water.Add((cycleStart + ring * leg, true));
                    if (ring >= 1)
                    {
                        // Rings 1 and up hold at home until one leg after their water turns on,
                        // then open out to bloom. Ring 0 never leaves home.
                        double openAt = cycleStart + (ring + 1) * leg;
                        keys.Add(new Keyframe(openAt, 0d));
                        keys.Add(new Keyframe(openAt + travel, bloomAngle));
                    }
                    if (repeats)
                    {
                        // In the repeating variant each ring turns dry and, if it opened, closes
                        // back home at the step AnthesisRemoveStep gives its ring.
                        double closeAt = cycleStart + SweepFormation.AnthesisRemoveStep(ring) * leg;
                        water.Add((closeAt, false));
                        if (ring >= 1)
                        {
                            keys.Add(new Keyframe(closeAt, bloomAngle));
                            keys.Add(new Keyframe(closeAt + travel, 0d));
                        }
                    }
                }

                var motion = new ValveMotion();
                // Only keyframes strictly before the block's end are kept. The count assumes the
                // keys were added in time order, which the cycle loop does.
                int inBlock = keys.Count(k => k.T < blockEnd - Eps);
                for (int i = 0; i < inBlock; i++) motion.Angle.Add(keys[i]);
                // The first keyframe is at time 0, so at least one keyframe is always kept.
                double finalAngle = motion.Angle[^1].Value;
                if (inBlock < keys.Count)
                {
                    var before = keys[inBlock - 1];
                    var after = keys[inBlock];
                    // When a move runs past the block's end, the angle there is interpolated along
                    // that move. For example, from (4.0 s, 0°) to (4.5 s, 30°) with the end at 4.2
                    // s gives 12°.
                    finalAngle = before.Value + (after.Value - before.Value) * (blockEnd - before.T) / (after.T - before.T);
                }
                // A keyframe at the block's end, unless one is already there.
                if (blockEnd - motion.Angle[^1].T > Eps) motion.Angle.Add(new Keyframe(blockEnd, finalAngle));
                double back = Math.Abs(finalAngle) / _cal.MaxAngularSpeed;
                if (back > 1e-12) motion.Angle.Add(new Keyframe(blockEnd + back, 0d));
                ret = Math.Max(ret, back);

                AddWater(motion, 0d, on: false);
                foreach (var (t, on) in water)
                    if (t < blockEnd - Eps) AddWater(motion, t, on);
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// The pop patterns: every selected valve goes home and holds there while the
        /// water pulses on the pattern's hits, one hit per leg.
        /// </summary>
        public void PlanPopIt()
        {
            var valves = _block.Valves.Valves.ToList();
            double pulse = _block.LegTenths * 0.1;
            // The pop pattern number decides below whether hits are mirrored across the row or
            // looping.
            int pattern = SweepFormation.PopPatternOf(_block.Variant);
            double blockEnd = _blockSeconds;

            // Phase 0: every chosen valve together.
            var phases = new List<(int Offset, List<int> Members)> { (0, valves) };

            // Each valve heads home on its own clock; the pulses wait for the last of them.
            var approach = valves.ToDictionary(v => v, v => Approach(CurrentAngle(v), 0d));
            double arrival = approach.Values.Max();
            _plan.ApproachSeconds = arrival;

            // The number of pulse slots from arrival to the block's end, rounded up, plus one. For
            // example, (6 − 1) / 0.5 = 10, so 11 slots.
            int slots = (int)Math.Ceiling((blockEnd - arrival) / pulse - Eps) + 1;
            var hits = new Dictionary<int, IReadOnlyList<int>>();
            var lengths = new Dictionary<int, int>();
            // Looping patterns use a fractional count taken from the pop setting. For example,
            // Arms 3 and Pop 5 give 2.5.
            double arms = !SweepFormation.PopLoops(pattern) ? _block.Arms : _block.Arms - 1 + _block.Pop / 10d;
            double longest = 1d;
            // The phase list built above holds one phase, offset 0, with all selected valves.
            foreach (var (offset, members) in phases)
            {
                if (!SweepFormation.PopLoops(pattern))
                {
                    var (mirrored, phraseLength) = SweepFormation.MirroredPopHits(pattern, members, _block.Pop);
                    // Mirrored hits are laid out over the longer of the phrase or the block's
                    // slots.
                    int length = Math.Max(slots, phraseLength);
                    for (int i = 0; i < members.Count; i++)
                    {
                        hits[members[i]] = mirrored[i];
                        lengths[members[i]] = length;
                    }
                    // The last hit starts at phraseLength − 1 and then runs for `arms` pulses.
                    longest = Math.Max(longest, phraseLength - 1 + arms);
                }
                else
                {
                    var (phaseHits, phraseLength) = SweepFormation.PopHits(pattern, members.Count, offset, slots);
                    for (int i = 0; i < members.Count; i++)
                    {
                        hits[members[i]] = phaseHits[i];
                        lengths[members[i]] = phraseLength;
                    }
                    // Pattern 1 needs one pulse per member; other looping patterns need their
                    // whole phrase.
                    longest = Math.Max(longest, pattern == 1 ? members.Count : phraseLength);
                }
            }
            // For example, arrival 0.5 s and 4 pulses of 0.5 s give 2.5 s.
            double need = arrival + longest * pulse;
            SetMinimum(need);
            if (!CheckLongEnough()) return;

            foreach (int valve in valves)
            {
                var motion = new ValveMotion();
                double current = CurrentAngle(valve);
                double from = approach[valve];
                motion.Angle.Add(new Keyframe(0d, current));
                // A valve already at home keeps a single keyframe at time 0.
                if (from > 1e-12) motion.Angle.Add(new Keyframe(from, 0d));
                else motion.Angle[0] = new Keyframe(0d, 0d);
                // Holds at home to the block's end.
                if (blockEnd - from > Eps) motion.Angle.Add(new Keyframe(blockEnd, 0d));

                AddWater(motion, 0d, on: false);
                foreach (var (begin, end) in SweepFormation.WetWindows(hits[valve], lengths[valve], pulse, arrival, blockEnd, arms))
                { AddWater(motion, begin, on: true); if (end < blockEnd - Eps) AddWater(motion, end, on: false); }
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[valve] = motion;
            }
            // Every pop valve holds at home, so no return time is needed.
            _plan.ReturnHomeSeconds = 0d;
        }

        /// <summary>
        /// A held pose: every chosen valve to its target column for the whole block,
        /// water on once the last of them has arrived.
        /// </summary>
        public void PlanStatic(Dictionary<int, int> positions)
        {
            double approach = 0d;
            var moveAt = new Dictionary<int, double>();
            foreach (var (valve, toPosition) in positions)
            {
                // Each valve's travel time from where it is now to its target column.
                double t = Approach(CurrentAngle(valve), Theta(toPosition));
                moveAt[valve] = t;
                approach = Math.Max(approach, t);
            }
            _plan.ApproachSeconds = approach;
            // The minimum is just the approach; SetMinimum still raises it to at least one cell.
            SetMinimum(approach);
            if (!CheckLongEnough()) return;

            foreach (var (valve, toPosition) in positions)
            {
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, CurrentAngle(valve)));
                double hitAt = moveAt[valve];
                // After arrival the valve holds its target; no keyframe is added at the block's
                // end.
                if (hitAt > 1e-12) motion.Angle.Add(new Keyframe(hitAt, Theta(toPosition)));
                else motion.Angle[0] = new Keyframe(0d, Theta(toPosition));
                AddWater(motion, 0d, on: false);
                // All valves turn wet together once the slowest arrives, and stay wet.
                AddWater(motion, approach, on: true);
                _plan.Valves[valve] = motion;
            }
        }

        /// <summary>
        /// The oscillations: the chosen valves swing between ±width, one leg each way.
        /// The center valves either stay or move too; the variant decides which end
        /// each valve starts from.
        /// </summary>
        public void PlanOscillation(bool centerValvesMove)
        {
            var width = _block.Width;
            // Even variants start out first; variants 2 and up swap the starting end.
            bool firstOut = _block.Variant % 2 == 0;
            bool swapIn = _block.Variant >= 2;
            // Width counts positions each way from center; for example, 4 positions at 5 degrees
            // is ±20 degrees.
            double amplitude = (int)width * _cal.DegreesPerPosition;
            double leg = _block.LegTenths * 0.1;

            // One leg covers the full swing of 2 × amplitude. For example, 40 degrees in 0.5 s
            // needs 80 degrees per second, which must not exceed the safe maximum.
            if (2 * amplitude / leg > _cal.MaxAngularSpeed + Eps)
            {
                _plan.Issues.Add($"{_block.Effect} would need {2 * amplitude / leg:0} degrees per second; the safe maximum is {_cal.MaxAngularSpeed:0}. Use a longer sweep time or a shorter distance.");
                return;
            }

            var runs = new List<Run>();
            foreach (int valve in _block.Valves.Valves)
            {
                var slot = SweepLayout.SlotOf(valve);
                if (slot == SweepSlot.Center && !centerValvesMove) continue;

                double outAngle = -amplitude, inAngle = amplitude;
                // Only right-slot valves in the odd variants are false here.
                bool toRight = firstOut || slot != SweepSlot.Right;
                // Variant 0 starts every valve at −amplitude and variant 2 at +amplitude. Variant
                // 1 starts right-slot valves at +amplitude and the rest at −amplitude; variant 3
                // is the reverse of variant 1.
                double startAngle = (toRight != swapIn) ? outAngle : inAngle;
                double otherEnd = (startAngle == outAngle) ? inAngle : outAngle;
                // Rank 0 for every valve, so all swings run in step.
                runs.Add(MakeRun(valve, startAngle, otherEnd, rank: 0));
            }
            // Empty when nothing is selected, or when only center valves are selected and they are
            // held.
            if (runs.Count == 0)
            {
                _plan.Issues.Add($"{_block.Effect} moves the left and right valves; none are selected.");
                return;
            }

            double approach = runs.Max(r => r.ApproachSeconds);
            _plan.ApproachSeconds = approach;
            // Oscillation needs at least one second, and a cell past the approach so the swings
            // start inside the block; for example, one second with 0.5 s cells rounds to 2 cells.
            SetMinimum(Math.Max(1d, approach + _cal.CellSeconds));
            if (!CheckLongEnough()) return;

            // Swings start together once the slowest valve reaches its starting end.
            EmitLoops(runs, effectStart: approach, leg: leg, stagger: 0d);
        }

        /// <summary>
        /// The fans: each valve makes one pass across ±6 positions, staggered along
        /// the row, with the water on for the style's window of the pass.
        /// </summary>
        public void PlanFan()
        {
            // Each fan pass spans ±6 positions around center.
            double baseHalf = 6d * _cal.DegreesPerPosition;
            var selected = _block.Valves.Valves.ToList();
            var runs = new List<Run>();
            int ranks;
            switch (_block.Variant)
            {
                case 0:
                case 1:
                {
                    // Variant 0 strokes from −6 to +6 positions in selection order; variant 1
                    // strokes the other way in reverse order.
                    bool strokeLeft = _block.Variant == 0;
                    var order = strokeLeft ? selected : selected.AsEnumerable().Reverse().ToList();
                    ranks = order.Count;
                    for (int i = 0; i < order.Count; i++)
                        runs.Add(MakeRun(order[i], strokeLeft ? -baseHalf : baseHalf, strokeLeft ? baseHalf : -baseHalf, rank: i));
                    break;
                }
                default:
                {
                    // Out / back sweeps: the rank counts from the valve's end of the row.
                    bool outSweep = _block.Variant == 2;
                    // Out and back sweeps always share the stagger over ten ranks, however many
                    // valves are selected.
                    ranks = 10;
                    foreach (int v in selected)
                    {
                        bool right = v <= 10;
                        // The out sweep counts ranks up from each end of the row and the back
                        // sweep counts them the other way. For example, valve 3 gets rank 2 going
                        // out and rank 7 coming back.
                        int rank = outSweep ? (right ? v - 1 : 21 - v) : (right ? 10 - v : v - 12);
                        // Valves on the low-numbered side start at −6 positions on the out sweep
                        // and at +6 on the back sweep; the other side mirrors this.
                        runs.Add(MakeRun(v, right == outSweep ? -baseHalf : baseHalf, right == outSweep ? baseHalf : -baseHalf, rank));
                    }
                    break;
                }
            }

            double approach = runs.Max(r => r.ApproachSeconds);
            _plan.ApproachSeconds = approach;

            double wetFraction = SweepFan.WetFractionFor(_block);
            double wetPositions = SweepFan.EffectiveArms(_block);
            // One valve's time per pass: whichever is longer of a 12-position travel at the safe
            // speed, or the cells its water window needs stretched over the wet fraction.
            double perValveDowntime = Math.Max(12 * _cal.DegreesPerPosition / _cal.MaxAngularSpeed, wetPositions * _cal.CellSeconds / wetFraction);

            var style = SweepFan.StyleOf(_block);
            // Non-custom styles have a fixed minimum; the custom style scales the per-valve time
            // by the same stagger factor used below.
            double need = style != FanStyle.Custom
                ? SweepFan.MinSeconds(style)
                : approach + perValveDowntime * (1 + (ranks - 1) * wetFraction / wetPositions);
            SetMinimum(need);
            if (!CheckLongEnough()) return;

            // The time after the approach is shared between one pass and the stagger of the later ranks.
            double cycle = (_blockSeconds - approach) / (1 + (ranks - 1) * wetFraction / wetPositions);
            // With a single rank there is nothing to stagger.
            double stagger = ranks == 1 ? 0d : cycle * wetFraction / wetPositions;
            _plan.StaggerSeconds = stagger;

            EmitSinglePass(runs, effectStart: approach, sweep: cycle, stagger: stagger,
                window: SweepFan.WaterWindow(_block));
        }

        /// <summary>
        /// The falls: every valve goes home, pauses, then sweeps out to ±5 positions
        /// staggered along the row and holds where it landed; the water is on from the
        /// approach until the valve's sweep ends.  The split variants run the two halves
        /// of the row in opposite directions.
        /// </summary>
        public void PlanCascade()
        {
            // Falls sweep from home out to ±5 positions.
            double edge = 5d * _cal.DegreesPerPosition;
            var selected = _block.Valves.Valves.ToList();
            var runs = new List<Run>();
            int size;
            if (_block.Variant >= 2)
            {
                // The split variants divide the selection into a first half and the rest; an odd
                // count puts the extra valve in the second half.
                int half = selected.Count / 2;
                // Inward ranks count from both outer ends toward the middle; outward ranks count
                // from the middle toward both ends.
                bool inward = _block.Variant == 3;
                for (var i = 0; i < half; i++)
                    runs.Add(MakeRun(selected[i], 0d, inward ? edge : -edge, inward ? i : half - 1 - i));
                for (var i = half; i < selected.Count; i++)
                    runs.Add(MakeRun(selected[i], 0d, inward ? -edge : edge, inward ? selected.Count - 1 - i : i - half));
                // The larger half sets how many stagger steps there are; for example, 7 valves
                // give halves of 3 and 4, so 4.
                size = Math.Max(half, selected.Count - half);
            }
            else
            {
                bool leftwards = _block.Variant == 0;
                var order = leftwards ? selected : selected.AsEnumerable().Reverse().ToList();
                size = order.Count;
                for (var i = 0; i < order.Count; i++)
                    runs.Add(MakeRun(order[i], 0d, leftwards ? edge : -edge, i));
            }
            double approach = runs.Max(r => r.ApproachSeconds);
            _plan.ApproachSeconds = approach;

            double pause = _block.PauseTenths * 0.1, run = _block.LegTenths * 0.1;
            // Each next rank starts 60% of a sweep after the previous one.
            double stagger = run * 0.6;
            // For example, approach 0.3 s, pause 0.5 s, run 1 s and 4 ranks give 0.3 + 0.5 + 1 ×
            // (1 + 1.8) = 3.6 s.
            SetMinimum(approach + pause + run * (1 + 0.6 * (size - 1)));
            if (!CheckLongEnough()) return;
            _plan.StaggerSeconds = stagger;

            double blockEnd = _blockSeconds;
            double ret = 0d;
            foreach (var r in runs)
            {
                // Each valve starts after the shared approach and pause, delayed by its rank.
                double start = approach + pause + r.Rank * stagger;
                double startEnd = start + run;
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, r.CurrentAngle));
                if (r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(r.ApproachSeconds, r.StartAngle));
                else motion.Angle[0] = new Keyframe(0d, r.StartAngle);
                // Holds at home until its own sweep starts.
                if (start - r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(start, r.StartAngle));
                motion.Angle.Add(new Keyframe(startEnd, r.OtherEndAngle));
                if (blockEnd - startEnd > Eps)
                    motion.Angle.Add(new Keyframe(blockEnd, r.OtherEndAngle));
                double back = Math.Abs(r.OtherEndAngle) / _cal.MaxAngularSpeed;
                // The return home is keyed from the later of the block's end and the sweep's end.
                if (back > 1e-12) motion.Angle.Add(new Keyframe(Math.Max(blockEnd, startEnd) + back, 0d));
                ret = Math.Max(ret, back);
                AddWater(motion, 0d, on: false);
                // The water comes on at the shared approach for every valve, not at the valve's
                // own start, and turns off when its sweep ends.
                AddWater(motion, approach, on: true);
                AddWater(motion, startEnd, on: false);
                _plan.Valves[r.Valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// The traveling sine: each valve follows A sin(πt/period + phase), its phase
        /// stepped along the column order; the steady variants hold the water on, the
        /// pulse variants follow the sine's water windows.
        /// </summary>
        public void PlanSineWave()
        {
            var order = _block.Valves.Valves.ToList();
            // Width is in positions; the sine's amplitude is in degrees.
            double amp = (int)_block.Width * _cal.DegreesPerPosition;
            double period = _block.LegTenths * 0.1;
            // `period` is half a cycle, so one full sine takes two legs. The peak speed is amp ×
            // omega; for example, 20 degrees with a 0.5 s period needs about 126 degrees per
            // second.
            double omega = Math.PI / period;
            if (amp * omega > _cal.MaxAngularSpeed + Eps)
            {
                _plan.Issues.Add($"A sine wave would need {amp * omega:0} degrees per second; the safe maximum is {_cal.MaxAngularSpeed:0}. Use a longer sweep time or a shorter distance.");
                return;
            }
            bool pulse = SweepSine.IsPulse(_block.Variant);

            var phaseOf = new Dictionary<int, double>();
            var approachOf = new Dictionary<int, double>();
            var targetOf = new Dictionary<int, double>();
            for (int i = 0; i < order.Count; i++)
            {
                double phase = SweepSine.Phase(i, _block.Variant, _block.Spacing);
                phaseOf[order[i]] = phase;
                // Each valve first moves to where its own phase puts the sine at effect time 0.
                targetOf[order[i]] = amp * Math.Sin(phase);
                approachOf[order[i]] = Approach(CurrentAngle(order[i]), targetOf[order[i]]);
            }
            // The sine starts for all valves together once the slowest has reached its start
            // angle.
            double effectStart = approachOf.Values.Max();
            _plan.ApproachSeconds = effectStart;

            // The block must hold at least one full sine cycle after the start.
            SetMinimum(effectStart + 2 * period);
            if (!CheckLongEnough()) return;

            double blockEnd = _blockSeconds;
            // How long the sine runs inside the block.
            double tail = blockEnd - effectStart;
            double ret = 0d;
            foreach (int valve in order)
            {
                double phiV = phaseOf[valve];
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, CurrentAngle(valve)));
                if (approachOf[valve] > 1e-12) motion.Angle.Add(new Keyframe(approachOf[valve], targetOf[valve]));
                else motion.Angle[0] = new Keyframe(0d, targetOf[valve]);
                // Valves that arrive early hold their start angle until the shared start.
                if (effectStart - approachOf[valve] > 1e-12) motion.Angle.Add(new Keyframe(effectStart, targetOf[valve]));
                // A knot every tenth of a second, then one at exactly the block's end.
                for (int i = 1; effectStart + i * 0.1 < blockEnd - Eps; i++)
                    motion.Angle.Add(new Keyframe(effectStart + i * 0.1, amp * Math.Sin(omega * i * 0.1 + phiV)));
                // The exact sine value at the block's end, used both for its keyframe and for the
                // return home.
                double finalAngle = amp * Math.Sin(omega * tail + phiV);
                if (tail > 1e-12) motion.Angle.Add(new Keyframe(blockEnd, finalAngle));
                double back = Math.Abs(finalAngle) / _cal.MaxAngularSpeed;
                if (back > 1e-12) motion.Angle.Add(new Keyframe(blockEnd + back, 0d));
                ret = Math.Max(ret, back);

                AddWater(motion, 0d, on: false);
                if (!pulse) AddWater(motion, effectStart, on: true);
                else
                    foreach (var w in SweepSine.WaterWindows(phiV, period, tail))
                    { AddWater(motion, effectStart + w.Item1, on: true); if (w.Item2 < tail - Eps) AddWater(motion, effectStart + w.Item2, on: false); }
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// The pinwheels: the selected valves sweep between ±6 positions, staggered by
        /// their rank.  Ping-pong variants sweep back and forth; the others return to
        /// their start at the safe maximum speed after each sweep.
        /// </summary>
        public void PlanPinwheel()
        {
            var valves = _block.Valves.Valves.ToList();
            // Pinwheels sweep between ±6 positions.
            double edge = 6d * _cal.DegreesPerPosition;
            double leg = _block.LegTenths * 0.1;
            // One leg must cover the full 12-position sweep within the safe speed.
            if (2 * edge / leg > _cal.MaxAngularSpeed + Eps)
            {
                _plan.Issues.Add($"A pinwheel would need {2 * edge / leg:0} degrees per second; the safe maximum is {_cal.MaxAngularSpeed:0}. Use a longer sweep time.");
                return;
            }
            bool right = SweepPinwheel.SweepsRight(_block.Variant);

            var runs = valves
                       .Select(v => MakeRun(v, right ? -edge : edge, right ? edge : -edge, SweepPinwheel.Rank(v, _block.Variant)))
                       .ToList();
            double approach = runs.Max(r => r.ApproachSeconds);
            _plan.ApproachSeconds = approach;
            double stagger = SweepPinwheel.StaggerSeconds(leg, _block.Spacing);
            // The undrawn return: the full 12-position travel back at the safe maximum speed.
            double quickReturn = 2 * edge / _cal.MaxAngularSpeed;
            bool pingPong = SweepPinwheel.IsPingPong(_block.Variant);
            // The last rank starts maxRank × stagger after the approach, then needs two legs for
            // ping-pong or one leg plus the quick return. For example, 0.2 + 3 × 0.3 + 1 + 0.5 =
            // 2.6 s.
            double pinwheelNeed = approach + runs.Max(r => r.Rank) * stagger + (pingPong ? 2 * leg : leg + quickReturn);
            SetMinimum(pinwheelNeed);
            if (!CheckLongEnough()) return;
            _plan.StaggerSeconds = stagger;

            if (pingPong) EmitLoops(runs, approach, leg, stagger);
            else EmitReturningSweeps(runs, approach, leg, stagger, quickReturn);
        }

        /// <summary>Wet sweeps to the far end, each followed by a dry quick return to the start.</summary>
        private void EmitReturningSweeps(List<Run> runs, double effectStart, double sweep, double stagger, double quickReturn)
        {
            double blockEnd = _blockSeconds;
            double cycle = sweep + quickReturn; // the round trip between two bursts of water
            double ret = 0d;
            foreach (var r in runs)
            {
                // Each rank starts one stagger later than the rank before.
                double start = effectStart + r.Rank * stagger;
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, r.CurrentAngle));
                if (r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(r.ApproachSeconds, r.StartAngle));
                else motion.Angle[0] = new Keyframe(0d, r.StartAngle);
                // Holds at its start angle until its rank's turn.
                if (start - r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(start, r.StartAngle));

                AddWater(motion, 0d, on: false);
                // Tracks where the valve is when the block ends; the return home is measured from
                // it.
                double angle = r.StartAngle;
                for (int cycles = 0; ; cycles++)
                {
                    double begin = start + cycles * cycle;
                    if (begin >= blockEnd - Eps) break;
                    // Water is on only during each forward sweep.
                    AddWater(motion, begin, on: true);
                    double stroke = begin + sweep, back = stroke + quickReturn;
                    if (stroke >= blockEnd - Eps)
                    {
                        // Leave the block where the sweep got to.
                        angle = r.StartAngle + (r.OtherEndAngle - r.StartAngle) * Math.Min(1d, (blockEnd - begin) / sweep);
                        motion.Angle.Add(new Keyframe(blockEnd, angle));
                        break;
                    }
                    motion.Angle.Add(new Keyframe(stroke, r.OtherEndAngle));
                    // The quick return runs dry.
                    AddWater(motion, stroke, on: false);
                    if (back >= blockEnd - Eps)
                    {
                        // Same cut, measured along the return toward the start angle.
                        angle = r.OtherEndAngle + (r.StartAngle - r.OtherEndAngle) * Math.Min(1d, (blockEnd - stroke) / quickReturn);
                        motion.Angle.Add(new Keyframe(blockEnd, angle));
                        break;
                    }
                    motion.Angle.Add(new Keyframe(back, r.StartAngle));
                    angle = r.StartAngle;
                }
                // Covers a valve whose first sweep would begin at or after the block's end, so its
                // track still reaches the end.
                if (motion.Angle[^1].T < blockEnd - Eps) motion.Angle.Add(new Keyframe(blockEnd, angle));

                double close = Math.Abs(angle) / _cal.MaxAngularSpeed;
                if (close > 1e-12) motion.Angle.Add(new Keyframe(blockEnd + close, 0d));
                ret = Math.Max(ret, close);
                // A sweep cut by the block's end keeps its water on until this final off.
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[r.Valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// The wiggles: every valve goes home, then wiggles ±10 degrees around it, a
        /// quarter leg per step.  Variant 0 keeps the water on; the others open the
        /// water on the steps <see cref="SweepWiggle"/> gives each valve in each phrase.
        /// </summary>
        public void PlanWiggle()
        {
            // Sorted by valve number, so each valve's rank in the water pattern follows its
            // number.
            var order = _block.Valves.Valves.OrderBy(v => v).ToList();
            double leg = _block.LegTenths * 0.1;
            // Despite its name, this is the wiggle's size in degrees either side of home.
            const double speed = 10d;
            // Each quarter-leg step moves 10 degrees, so the speed is 40 degrees per leg; for
            // example, a 0.5 s leg needs 80 degrees per second.
            if (4 * speed / leg > _cal.MaxAngularSpeed + Eps)
            {
                _plan.Issues.Add($"A wiggle would need {4 * speed / leg:0} degrees per second; the safe maximum is {_cal.MaxAngularSpeed:0}. Use a longer speed.");
                return;
            }
            int variant = _block.Variant;

            // Every valve reaches its own home on its own clock and dwells there;
            // the shared wiggle waits for the last of them.
            var approach = order.ToDictionary(v => v, v => Approach(CurrentAngle(v), 0d));
            double arrival = approach.Values.Max();
            _plan.ApproachSeconds = arrival;
            // The steady variant needs at least one second and a cell past the arrival; the
            // others need the arrival plus one leg.
            SetMinimum(variant == 0 ? Math.Max(1d, arrival + _cal.CellSeconds) : arrival + leg);
            if (!CheckLongEnough()) return;

            double blockEnd = _blockSeconds;
            // One wiggle cycle 0, +10, 0, −10, back to 0 takes four strides, one leg.
            double stride = leg / 4d;
            double ret = 0d;
            for (int rank = 0; rank < order.Count; rank++)
            {
                int valve = order[rank];
                double current = CurrentAngle(valve);
                double fromAt = approach[valve];
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, current));
                if (fromAt > 1e-12) motion.Angle.Add(new Keyframe(fromAt, 0d));
                else motion.Angle[0] = new Keyframe(0d, 0d);
                // Valves that arrive early hold home until the shared arrival.
                if (arrival - fromAt > 1e-12) motion.Angle.Add(new Keyframe(arrival, 0d));

                double angle = 0d;
                for (int wave = 1; ; wave++)
                {
                    double atT = arrival + wave * stride;
                    // Steps 1 and 3 of every four go to +10 and −10 degrees; steps 0 and 2 return
                    // to home.
                    double targetH = Math.Abs(wave % 4) switch { 1 => speed, 3 => -speed, _ => 0d };
                    if (atT >= blockEnd - Eps)
                    {
                        double previous = Math.Abs((wave - 1) % 4) switch { 1 => speed, 3 => -speed, _ => 0d };
                        // Interpolates within the cut stride. For example, going from 10 to 0
                        // degrees, 0.1 s into a 0.25 s stride gives 6 degrees.
                        angle = previous + (targetH - previous) * Math.Clamp((blockEnd - (arrival + (wave - 1) * stride)) / stride, 0d, 1d);
                        if (blockEnd - motion.Angle[^1].T > Eps) motion.Angle.Add(new Keyframe(blockEnd, angle));
                        break;
                    }
                    motion.Angle.Add(new Keyframe(atT, targetH));
                }
                double close = Math.Abs(angle) / _cal.MaxAngularSpeed;
                if (close > 1e-12) motion.Angle.Add(new Keyframe(blockEnd + close, 0d));
                ret = Math.Max(ret, close);

                AddWater(motion, 0d, on: false);
                // The steady variant turns on for every valve at the shared arrival and stays on.
                if (variant == 0) AddWater(motion, arrival, on: true);
                else
                {
                    // Each phrase lasts `period` legs; SweepWiggle decides which steps of the
                    // phrase open this valve.
                    int period = SweepWiggle.StepCount(variant, order.Count);
                    for (int phrase = 0; ; phrase++)
                    {
                        double phraseAt = arrival + phrase * period * leg;
                        if (phraseAt >= blockEnd - Eps) break;
                        foreach (int j in SweepWiggle.OpenSteps(variant, order.Count, phrase, rank))
                        {
                            // Each open step turns water on for exactly one leg.
                            double atW = phraseAt + j * leg;
                            if (atW >= blockEnd - Eps) break;
                            AddWater(motion, atW, on: true);
                            double offAt = atW + leg;
                            // An off that would land at the block's end is left to the final off.
                            if (offAt < blockEnd - Eps) AddWater(motion, offAt, on: false);
                        }
                    }
                }
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// The swoops: every valve makes one wet pass between ±6 positions in one leg,
        /// the direction set by its side of the row and the variant.
        /// </summary>
        public void PlanSwoop()
        {
            var selected = _block.Valves.Valves.ToList();
            // Six positions in degrees, used as the edge angle of each swoop.
            double releaseSeconds = 6d * _cal.DegreesPerPosition;
            double leg = _block.LegTenths * 0.1;
            // One leg must cover the full 12-position pass within the safe speed.
            if (2 * releaseSeconds / leg > _cal.MaxAngularSpeed + Eps)
            {
                _plan.Issues.Add($"A swoop would need {2 * releaseSeconds / leg:0} degrees per second; the safe maximum is {_cal.MaxAngularSpeed:0}. Use a longer speed.");
                return;
            }

            bool leftSweep = _block.Variant == 0;
            var runs = new List<Run>();
            foreach (var valve in selected)
            {
                // Reads as (slot is Left) == leftSweep. It is true for left-slot valves in variant
                // 0 and for every other valve in other variants, and those valves sweep from −6 to
                // +6 positions.
                bool right = SweepLayout.SlotOf(valve) == SweepSlot.Left == leftSweep;
                runs.Add(MakeRun(valve, right ? -releaseSeconds : releaseSeconds, right ? releaseSeconds : -releaseSeconds, rank: 0));
            }
            double approach = runs.Max(r => r.ApproachSeconds);
            _plan.ApproachSeconds = approach;
            SetMinimum(approach + leg);
            if (!CheckLongEnough()) return;

            // Rank 0 for every valve, and water for the whole pass.
            EmitSinglePass(runs, effectStart: approach, sweep: leg, stagger: 0d, window: (0, 1));
        }

        private Run MakeRun(int valve, double startAngle, double otherEnd, int rank)
        {
            // Read once, so the run's start and its approach time agree.
            double current = CurrentAngle(valve);
            return new Run { Valve = valve, CurrentAngle = current, StartAngle = startAngle,
                             OtherEndAngle = otherEnd, Rank = rank, ApproachSeconds = Approach(current, startAngle) };
        }

        /// <summary>Keyframes for runs that bounce between <c>startAngle</c> and <c>otherEnd</c> every <c>leg</c> seconds.</summary>
        private void EmitLoops(List<Run> runs, double effectStart, double leg, double stagger)
        {
            double blockEnd = _blockSeconds;
            double ret = 0d;
            foreach (var r in runs)
            {
                // Each rank starts one stagger later than the rank before.
                double start = effectStart + r.Rank * stagger;
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, r.CurrentAngle));
                if (r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(r.ApproachSeconds, r.StartAngle));
                else motion.Angle[0] = new Keyframe(0d, r.StartAngle);
                // Holds the start angle until the valve's own start.
                if (start - r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(start, r.StartAngle));

                double angle = r.StartAngle, toward = r.OtherEndAngle, lastT = start;
                for (int k = 1; ; k++)
                {
                    double t = start + k * leg;
                    if (t > blockEnd + Eps) break;
                    // A swing ending within Eps of the block's end is snapped to it, so no tiny
                    // extra keyframe is made.
                    if (Math.Abs(t - blockEnd) <= Eps) t = blockEnd;
                    (angle, toward) = (toward, angle);
                    motion.Angle.Add(new Keyframe(t, angle));
                    lastT = t;
                }
                double finalAngle = angle;
                if (blockEnd - lastT > Eps)
                { finalAngle = angle + (toward - angle) * (blockEnd - lastT) / leg; motion.Angle.Add(new Keyframe(blockEnd, finalAngle)); }
                double back = Math.Abs(finalAngle) / _cal.MaxAngularSpeed;
                if (back > 1e-12) motion.Angle.Add(new Keyframe(blockEnd + back, 0d));
                ret = Math.Max(ret, back);

                AddWater(motion, 0d, on: false);
                // The water stays on from the valve's own start to the block's end.
                AddWater(motion, start, on: true);
                AddWater(motion, blockEnd, on: false);
                _plan.Valves[r.Valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>A straight pass per run with one water window, everything held to the block's end.</summary>
        private void EmitSinglePass(List<Run> runs, double effectStart, double sweep, double stagger, (double Begin, double End) window)
        {
            double blockEnd = _blockSeconds;
            double ret = 0d;
            foreach (var r in runs)
            {
                double start = effectStart + r.Rank * stagger;
                // The pass always lasts `sweep` seconds, whether or not the block ends first.
                double end = start + sweep;
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0d, r.CurrentAngle));
                if (r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(r.ApproachSeconds, r.StartAngle));
                else motion.Angle[0] = new Keyframe(0d, r.StartAngle);
                if (start - r.ApproachSeconds > 1e-12) motion.Angle.Add(new Keyframe(start, r.StartAngle));
                motion.Angle.Add(new Keyframe(end, r.OtherEndAngle));
                // After the pass the valve holds the far end to the block's end.
                if (blockEnd - end > Eps) motion.Angle.Add(new Keyframe(blockEnd, r.OtherEndAngle));
                double back = Math.Abs(r.OtherEndAngle) / _cal.MaxAngularSpeed;
                // The return home is keyed from the later of the block's end and the pass's end.
                if (back > 1e-12) motion.Angle.Add(new Keyframe(Math.Max(blockEnd, end) + back, 0d));
                ret = Math.Max(ret, back);

                AddWater(motion, 0d, on: false);
                // The window is a fraction of the pass. For example, (0.25, 0.75) of a 2 s pass is
                // wet from 0.5 s to 1.5 s after the start, with no extra off at the block's end.
                AddWater(motion, start + sweep * window.Begin, on: true);
                AddWater(motion, start + sweep * window.End, on: false);
                _plan.Valves[r.Valve] = motion;
            }
            _plan.ReturnHomeSeconds = ret;
        }

        /// <summary>
        /// One valve's straight move: where it is now, the end it starts from, the far end, its
        /// stagger rank, and how long it takes to reach its start.
        /// </summary>
        private sealed class Run
        {
            public int Valve { get; init; }
            public double CurrentAngle { get; init; }
            public double StartAngle { get; init; }
            public double OtherEndAngle { get; init; }
            public int Rank { get; init; }
            public double ApproachSeconds { get; init; }
        }

        private static void AddWater(ValveMotion motion, double t, bool on)
        {
            // A second step at the same time replaces the first, so the last call for a moment
            // wins. For example, off at 0 followed by on at 0 leaves a single on at 0.
            if (motion.Water.Count > 0 && Math.Abs(motion.Water[^1].T - t) < 1e-12)
                motion.Water[^1] = new WaterStep(t, on);
            else
                motion.Water.Add(new WaterStep(t, on));
        }
    }
}
