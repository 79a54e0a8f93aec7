/*
 * Turns one Wave2 block into a time-sorted list of valve operations. Plan sends Firework to its
 * own module-by-module planner. Every other effect is run over each valve list from
 * Wave2Geometry.Lists and dispatched to static, strobe, shuffled, skip or traveling planning, all
 * appending to one shared list that is sorted once at the end. Openings are written as an On
 * followed by a Leave rather than an Off. Random choices come from Wave2SplitMix64 generators
 * seeded from the block's layer and start column, so planning the same block again gives the same
 * operations.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>
/// Turns a placed Wave2 block into timed valve operations, sorted by time, valve and kind.
/// </summary>
public static class Wave2Planner
{
    public static IReadOnlyList<Wave2Op> Plan(Wave2Block block)
    {
        var ops = new List<Wave2Op>();
        // Firework ignores the build and range and works from the module mask directly.
        if (block.Effect == Wave2Effect.Firework)
        {
            PlanFirework(block, ops);
            SortOps(ops);
            return ops;
        }
        foreach (var list in Wave2Geometry.Lists(block))
        {
            switch (block.Effect)
            {
                case Wave2Effect.On:
                case Wave2Effect.Off:
                    foreach (var valve in list)
                    {
                        // Only On pops; an Off block with a pop interval still gets its single
                        // Off.
                        if (block.Effect == Wave2Effect.On && block.PopTenths > 0)
                        {
                            // Pop: within one Beat, ON pop POPIT OFF pop, repeating every two pops.
                            AddStrobe(ops, valve, 0.0, block.LengthSeconds, block.PopSeconds);
                        }
                        else
                        {
                            // A static effect is one operation at time zero with no closing
                            // operation.
                            ops.Add(new Wave2Op(0.0, valve, block.Effect == Wave2Effect.On ? Wave2OpKind.On : Wave2OpKind.Off));
                        }
                    }
                    break;
                case Wave2Effect.Random:
                    PlanStepped(block, list, ops);
                    break;
                case Wave2Effect.Skip:
                    PlanSkip(block, list, ops);
                    break;
                // Reached by the traveling effects and by any effect without a case above.
                default:
                    PlanTraveling(block, list, ops);
                    break;
            }
        }
        SortOps(ops);
        return ops;
    }

    private static void SortOps(List<Wave2Op> ops) =>
        ops.Sort((a, b) =>
        {
            // Times are compared after Wave2Compositor.ToMicroseconds, so two seconds values with
            // the same converted count tie and fall through to valve order.
            var timeCompare = Wave2Compositor.ToMicroseconds(a.Seconds).CompareTo(Wave2Compositor.ToMicroseconds(b.Seconds));
            if (timeCompare != 0) return timeCompare;
            var valveCompare = a.Valve.CompareTo(b.Valve);
            // At the same time and valve, a Leave sorts first, then an On, then any other kind
            // such as Off.
            return valveCompare == 0 ? KindRank(a.Kind).CompareTo(KindRank(b.Kind)) : valveCompare;
        });

    private static int KindRank(Wave2OpKind kind) => kind switch
    {
        Wave2OpKind.Leave => 0,
        Wave2OpKind.On => 1,
        _ => 2
    };

    private static void PlanTraveling(Wave2Block block, int[] list, List<Wave2Op> ops)
    {
        var n = list.Length;
        var length = block.LengthSeconds;
        // CenterOut and SidesIn fold the list in half, so 7 or 8 outputs both take 4 steps.
        var singularType = block.Effect is Wave2Effect.CenterOut or Wave2Effect.SidesIn;
        var steps = singularType ? (n + 1) / 2 : n;
        for (var i = 0; i < n; i++)
        {
            var fronts = Fronts(block.Effect, i, n, steps);
            var first = fronts.Min();
            switch (block.Style)
            {
                case Wave2Style.WaveOn:
                    // Each output switches on once, at its first arrival: LeftToRight over 7
                    // outputs in 1.4 s turns output 3 on at 3 × 1.4 / 7 = 0.6 s.
                    ops.Add(new Wave2Op(Time(first, steps, length), list[i], Wave2OpKind.On));
                    break;
                case Wave2Style.WaveOff:
                    ops.Add(new Wave2Op(Time(first, steps, length), list[i], Wave2OpKind.Off));
                    break;
                case Wave2Style.Singular:
                {
                    // Each valve shows all of its occurrences at one instant where they coincide.
                    const double pulse = 0.2;
                    // Pulse starts are spread by FrontTime and widened by 0.2 s; BothDirections
                    // gives two starts per output, which merge when they overlap or touch.
                    foreach (var (from, to) in Merge(fronts.Select(f => FrontTime(f, steps, length, pulse)).OrderBy(t => t).ToArray(), pulse))
                    {
                        // FrontTime already places the last pulse to end with the block when the
                        // block is longer than the pulse; shorter blocks are not cut here.
                        AddPulse(ops, list[i], from, to, double.PositiveInfinity);
                    }
                    break;
                }
                default:
                    if (block.PopTenths > 0)
                    {
                        // Pop gates this style too.
                        var pop = block.PopSeconds;
                        var starts = new List<double>();
                        // Passes repeat every steps × pop seconds while they start inside the
                        // block: pop 0.5, 4 steps and 5 s give passes at 0, 2 and 4 s, so front 1
                        // starts at 0.5, 2.5 and 4.5 s.
                        for (var pass = 0; pass * steps * pop < length; pass++)
                            foreach (var front in fronts)
                            {
                                var start = (pass * steps + front) * pop;
                                if (start < length) starts.Add(start);
                            }
                        starts.Sort();
                        // Starts closer than one pop join into a single opening, and the block
                        // length cuts any opening that would run past it.
                        foreach (var (from, to) in Merge(starts.ToArray(), pop))
                        {
                            AddPulse(ops, list[i], from, to, length);
                        }
                    }
                    else
                    {
                        // A short fixed opening so the curve is not one tick on a long note,
                        // switching off with the next opening exactly so the two stay disjoint.
                        const double atom = 0.4;
                        // Openings start at evenly spaced Time values and are not clipped to the
                        // block length, so a late one can end after the block.
                        foreach (var (from, to) in Merge(fronts.Select(f => Time(f, steps, length)).OrderBy(t => t).ToArray(), atom))
                        {
                            AddPulse(ops, list[i], from, to, double.PositiveInfinity);
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>One opening, switching off where the block ends or the next opening begins.</summary>
    private static void AddPulse(List<Wave2Op> ops, int valve, double from, double to, double cut)
    {
        // The Leave goes at the earlier of to and cut; a cut of positive infinity leaves the end
        // as given.
        ops.Add(new Wave2Op(from, valve, Wave2OpKind.On));
        ops.Add(new Wave2Op(Math.Min(to, cut), valve, Wave2OpKind.Leave));
    }

    /// <summary>The circuit step whose wave reaches this output first, outward from the fronts.</summary>
    private static int[] Fronts(Wave2Effect effect, int i, int n, int steps)
    {
        switch (effect)
        {
            case Wave2Effect.LeftToRight:
                return new[] { i };
            case Wave2Effect.RightToLeft:
                return new[] { n - 1 - i };
            case Wave2Effect.BothDirections:
                return new[] { i, n - 1 - i };
            default:
                // Center/sides-in folds the reversed carrier order onto the forward one.
                var f = n % 2 == 1 ? Math.Abs(i - (n - 1) / 2) : (i < n / 2 ? n / 2 - 1 - i : i - n / 2);
                // CenterOut starts at the middle; SidesIn mirrors the step so the outer outputs go
                // first, for example 0,1,2,3,2,1,0 over 7 outputs.
                return new[] { effect == Wave2Effect.CenterOut ? f : steps - 1 - f };
        }
    }

    /// <summary>Pop and Pop It alternate for the whole Beat.</summary>
    private static void AddStrobe(List<Wave2Op> ops, int valve, double from, double to, double pop)
    {
        // Opens every 2 × pop seconds for pop seconds, clipped at to: pop 0.1 with to 0.5 opens at
        // 0, 0.2 and 0.4, and the last opening closes at 0.5.
        for (var k = 0; ; k++)
        {
            var on = from + 2.0 * k * pop;
            if (on >= to) break;
            ops.Add(new Wave2Op(on, valve, Wave2OpKind.On));
            ops.Add(new Wave2Op(Math.Min(on + pop, to), valve, Wave2OpKind.Leave));
        }
    }

    /// <summary>
    /// The second a front's pulse starts, spread so the last pulse ends with the block.
    /// A single step, or a run no longer than the pulse, starts at zero.
    /// </summary>
    private static double FrontTime(int step, int steps, double length, double pulse) =>
        steps > 1 && length > pulse ? step * (length - pulse) / (steps - 1) : 0.0;

    /// <summary>
    /// Sorted openings that overlap or touch become one interval.
    /// </summary>
    private static List<(double, double)> Merge(double[] starts, double pulse)
    {
        // Expects starts in ascending order, which every caller sorts first: starts 0, 0.4 and 1.0
        // with width 0.4 give (0, 0.8) and (1.0, 1.4).
        var pulses = new List<(double, double)>();
        foreach (var start in starts)
        {
            var to = start + pulse;
            // Touching counts: a start equal to the previous end extends that interval instead of
            // opening a new one.
            if (pulses.Count > 0 && start <= pulses[^1].Item2 + 0.0)
            {
                pulses[^1] = (pulses[^1].Item1, Math.Max(pulses[^1].Item2, to));
            }
            else
            {
                pulses.Add((start, to));
            }
        }
        return pulses;
    }

    /// <summary>
    /// Step units as a share of the block: 3 units of 4 over 2 s is 1.5 s.
    /// </summary>
    private static double Time(int units, int divisor, double length) => units * length / divisor;

    private static void PlanFirework(Wave2Block block, List<Wave2Op> ops)
    {
        var modules = Wave2Geometry.Modules(block.ModuleMask);
        if (modules.Count == 0) return;
        // One or two lanes per burst; any other Size is clamped into that range.
        var size = Math.Clamp(block.Size, 1, 2);
        var cells = block.Cells;
        // Cells count tenths of a second here, since every cell becomes seconds by dividing by 10.
        var deadline = cells / 10.0;
            // List id 0, so the burst sequence depends only on layer and start column.
            var rng = new Wave2SplitMix64(Wave2SplitMix64.Seed(block.Layer, block.StartCol, 0));
        for (var lit = 0; lit < cells;)
        {
            var picked = new int[size];
            // Picks are indexes into the module list, not module numbers.
            picked[0] = (int)(rng.Next() % (uint)modules.Count);
            if (size == 2)
            {
                picked[1] = picked[0];
                // With one module, both lanes use it; otherwise the second draw is made from one
                // fewer choice and steps over the first pick, so the two lanes differ.
                if (modules.Count > 1)
                {
                    var other = (int)(rng.Next() % (uint)(modules.Count - 1));
                    picked[1] = other >= picked[0] ? other + 1 : other;
                }
            }
            var stepCells = 0;
            for (var lane = 0; lane < size; lane++)
            {
                var valves = Wave2Geometry.Valves(modules[picked[lane]]);
                var n = valves.Length;
                var modSteps = (n + 1) / 2;
                for (var i = 0; i < n; i++)
                {
                    var front = n % 2 == 1 ? Math.Abs(i - (n - 1) / 2) : (i < n / 2 ? n / 2 - 1 - i : i - n / 2);
                    // A second lane starts 5 cells later, each step outward from the module's
                    // middle adds 2 cells, and each valve stays open for 2 cells, cut at the block
                    // end.
                    var cell = lit + lane * 5 + front * 2;
                    // Valves that would start after the block are dropped, which truncates the
                    // last burst.
                    if (cell >= cells) continue;
                    ops.Add(new Wave2Op(cell / 10.0, valves[i], Wave2OpKind.On));
                    ops.Add(new Wave2Op(Math.Min((cell + 2) / 10.0, deadline), valves[i], Wave2OpKind.Leave));
                }
                // A burst lasts as long as its longest lane: one 7-valve module takes 4 × 2 = 8
                // cells, and a single lane adds 3 more for 11; two lanes take 5 + 8 = 13 cells
                // with no gap.
                stepCells = Math.Max(stepCells, lane * 5 + modSteps * 2);
            }
            if (size == 1) stepCells += 3;
            lit += stepCells;
        }
    }

    private static void PlanSkip(Wave2Block block, int[] list, List<Wave2Op> ops)
    {
        var n = list.Length;
        // Size is the stride through the list, at least 1: 7 outputs with size 2 visit positions
        // 0, 2, 4 and 6 in 4 steps.
        var size = Math.Max(1, block.Size);
        var steps = (n + size - 1) / size;
        var length = block.LengthSeconds;
        var fill = block.Repeat == Wave2Repeat.FillTime;
        var pop = block.PopSeconds;
        // FillTime spreads the steps over the whole block; otherwise each step lasts one pop
        // interval.
        double StartOf(long j) => fill ? j * length / steps : j * pop;
        // Loop keeps cycling through the steps until the block ends; other repeat modes play them
        // once.
        var total = block.Repeat == Wave2Repeat.Loop && (fill || pop > 0) ? long.MaxValue : steps;
        for (long pass = 0; pass < total; pass++)
        {
            var start = StartOf(pass);
            if (start >= length) break;
            var end = Math.Min(StartOf(pass + 1), length);
            var index = pass % steps;
            // Left walks from the list's start only, Right from its end only, and any other
            // direction walks from both ends at once.
            if (block.Direction != Wave2Direction.Right)
                AddPulse(ops, list[index * size], start, end, length);
            if (block.Direction != Wave2Direction.Left)
                AddPulse(ops, list[n - 1 - index * size], start, end, length);
        }
    }

    /// <summary>A fresh random set of carriers every speed step until the block ends.</summary>
    private static void PlanStepped(Wave2Block block, int[] list, List<Wave2Op> ops)
    {
        var n = list.Length;
        // A Size above the list length is capped, which lets every output be lit at once.
        var size = Math.Min(block.Size, n);
        var cells = block.Cells;
        var previous = new HashSet<int>();
        // A new set is drawn every SpeedTenths cells: speed 5 over 20 cells draws at 0, 0.5, 1.0
        // and 1.5 s.
        for (var k = 0; (long)k * block.SpeedTenths < cells; k++)
        {
            var at = k * block.SpeedTenths / 10.0;
            var lit = RandomAt(block, k, n, size, list);
            // Only changes are written: outputs lit in both sets get no operation, dropped outputs
            // get a Leave and new ones an On, each in valve order.
            foreach (var valve in previous.Where(v => !lit.Contains(v)).OrderBy(v => v))
                ops.Add(new Wave2Op(at, valve, Wave2OpKind.Leave));
            foreach (var valve in lit.Where(v => !previous.Contains(v)).OrderBy(v => v))
                ops.Add(new Wave2Op(at, valve, Wave2OpKind.On));
            previous = lit;
            // With no speed every step falls at zero, so one draw stands for the whole block.
            if (block.SpeedTenths <= 0) break;
        }
        // Whatever is still lit closes when the block ends.
        foreach (var valve in previous.OrderBy(v => v))
            ops.Add(new Wave2Op(block.LengthSeconds, valve, Wave2OpKind.Leave));
    }

    /// <summary>The k-th draw of this cell's generator, a partial Fisher-Yates over the list.</summary>
    private static HashSet<int> RandomAt(Wave2Block block, int k, int n, int count, int[] list)
    {
        var result = new HashSet<int>();
        // Each call rebuilds the generator and discards k × count draws, so step k's set depends
        // only on the seed and k; the work grows with k.
        var rng = new Wave2SplitMix64(Wave2SplitMix64.Seed(block.Layer, block.StartCol, ListId(block, list)));
        for (var skip = 0; skip < k * count; skip++) rng.Next();
        var pool = Enumerable.Range(0, n).ToArray();
        // Swapping each of the first count slots of the index pool with a random later slot picks
        // count distinct positions.
        for (var i = 0; i < count; i++)
        {
            var j = i + (int)(rng.Next() % (uint)(n - i));
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        for (var i = 0; i < count; i++) result.Add(list[pool[i]]);
        return result;
    }

    /// <summary>Which module list a value came from: every list but a multi-module Module build.</summary>
    private static int ListId(Wave2Block block, int[] list)
    {
        var modules = Wave2Geometry.Modules(block.ModuleMask);
        // Only a multi-module Module build gets a seed per list, keyed by the module of its first
        // valve, so each module shuffles on its own; every other list uses 0.
        return block.Build != Wave2Build.Module || modules.Count <= 1
            ? 0 : Wave2Geometry.ModuleOf(list[0]);
    }
}
