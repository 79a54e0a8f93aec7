/*
 * Turns a music selection and a set of chosen fixtures into a ChaseConfig, which is a flat list of
 * Add/Remove steps plus one step duration. Build takes the duration from StepSecondsFor, removes
 * duplicate fixtures, and hands one seeded Random and one Chooser to one of three layout routines.
 * Each routine asks the Chooser for groups and emits them through On, Ease and Off, spending
 * exactly the requested step count. The Chooser holds the only shared state: the history of picked
 * fixtures and the last side used, so every pick depends on the order of earlier picks.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// AI Chase Builder — assisted mode. Generates a chase CONFIG (steps + step duration),
/// which the shared BuildChase turns into a REAL native chase; the result stays a
/// normal editable chase.
/// </summary>
public static class AssistedChase
{
    /// <summary>Widest step range the builder offers (auto-sized by length).</summary>
    public const int MinSteps = 3;
    public const int MaxStepsAllowed = 15;

    /// <summary>Step count for a given grid length: one step per 5 cols, at most 15, never below 0.</summary>
    public static int MaxSteps(int selectedCols) => Math.Min(MaxStepsAllowed, Math.Max(0, selectedCols / 5));

    /// <summary>
    /// Native chase step duration (0.5 or 1s) scaled to the music, from the selection's
    /// BPM and energy: slow/gentle section → long steps, fast/energetic → short.
    /// Works for any length (BPM needs 2+ beats).
    /// </summary>
    public static double StepSecondsFor(MusicAnalysis part)
    {
        if (part.Cols < 20) return 0.5;                       // short selection — snappy
        double e = part.MeanEnergy(0, part.Cols - 1);
        // A Bpm of zero or below is handled as unknown.
        if (part.Bpm > 0)
        {
            // 60/Bpm is seconds per beat, so 0.75 s or less means 80 BPM or faster. At 120 BPM a
            // beat is 0.5 s.
            double beatSec = 60.0 / part.Bpm;
            if (beatSec <= 0.75) return 0.5;                  // fast tempo: short steps
            // A slower tempo such as 70 BPM (about 0.86 s a beat) gets 0.5 s only when mean energy
            // is at least 0.7.
            return e >= 0.7 ? 0.5 : 1.0;                      // moderate + strong: 0.5 sec; else 1 sec
        }
        return e >= 0.5 ? 0.5 : 1.0;                          // BPM unknown: judge by energy
    }

    /// <summary>
    /// Two-sided fixtures give an A and a B row, Spout and Doves give one row, and every other
    /// value falls to the single Bazookas row. Next treats a two-entry result as sided.
    /// </summary>
    private static string[] RowsOf(ChaseFixture f) => f switch
    {
        ChaseFixture.Ring1    => new[] { "Ring 1 -> A", "Ring 1 -> B" },
        ChaseFixture.Ring3    => new[] { "Ring 3 -> A", "Ring 3 -> B" },
        ChaseFixture.Ring4    => new[] { "Ring 4 -> A", "Ring 4 -> B" },
        ChaseFixture.Ring5    => new[] { "Ring 5 -> A", "Ring 5 -> B" },
        ChaseFixture.Candelabra => new[] { "Candelabra -> A", "Candelabra -> B" },
        ChaseFixture.Sweeps   => new[] { "Sweeps -> A", "Sweeps -> B" },
        ChaseFixture.Spout    => new[] { "Spout" },
        ChaseFixture.Doves    => new[] { "Doves" },
        _                     => new[] { "Bazookas" },
    };

    private static bool IsPower(ChaseFixture f) => f is ChaseFixture.Ring5 or ChaseFixture.Sweeps or ChaseFixture.Bazookas;
    /// <summary>
    /// Relies on enum order: every value at or below Ring5 counts as a ring.
    /// </summary>
    private static bool IsRing(ChaseFixture f) => f <= ChaseFixture.Ring5;

    /// <summary>
    /// Each member becomes one Add at its own level. Only the first has WithPrevious false, and the
    /// layout routines count each such call as one step.
    /// </summary>
    private static void On(List<ChaseStep> steps, Group g)
    {
        for (int i = 0; i < g.Members.Count; i++)
            steps.Add(new ChaseStep { Action = "Add", Target = g.Members[i].Row, Level = g.Members[i].Level, WithPrevious = i > 0 });
    }

    /// <summary>
    /// Remove at level 0, joined to the previous entry the same way as On.
    /// </summary>
    private static void Off(List<ChaseStep> steps, Group g)
    {
        for (int i = 0; i < g.Members.Count; i++)
            steps.Add(new ChaseStep { Action = "Remove", Target = g.Members[i].Row, Level = 0, WithPrevious = i > 0 });
    }

    /// <summary>
    /// Re-sends Add to rows that On already switched on, changing only their level. Callers use it
    /// between On and Off of the same group.
    /// </summary>
    private static void Ease(List<ChaseStep> steps, Group g, int level)
    {
        for (int i = 0; i < g.Members.Count; i++)
            steps.Add(new ChaseStep { Action = "Add", Target = g.Members[i].Row, Level = level, WithPrevious = i > 0 });
    }

    /// <summary>Records a fixture, which of its sides it was on, and its level.</summary>
    private sealed record Activation(ChaseFixture Fixture, string Row, int Level);

    /// <summary>One step of the chase — one or several fixtures/rows at one beat.</summary>
    private sealed class Group(List<Activation> members)
    {
        public List<Activation> Members { get; } = members;
        /// <summary>
        /// Recomputed on each read and passed as the up list, so the next pick avoids these
        /// fixtures.
        /// </summary>
        public List<ChaseFixture> Fixtures => Members.Select(m => m.Fixture).ToList();
    }

    /// <summary>
    /// Picks one activation. Prefers the least recently used fixture; high energy
    /// favors power fixtures, low energy the others; two-sided fixtures alternate sides.
    /// </summary>
    private sealed class Chooser(IReadOnlyList<ChaseFixture> picked, double energy, Random rng)
    {
        /// <summary>
        /// Every fixture ever returned, in order. Its last index ranks how recently a fixture was
        /// used.
        /// </summary>
        private readonly List<ChaseFixture> _recent = new();
        /// <summary>
        /// Side of the most recent two-sided pick (true for A).
        /// </summary>
        private bool _sideAFirst;
        /// <summary>
        /// False until the first two-sided pick, which is random unless a side is forced.
        /// </summary>
        private bool _started;

        public Activation Next(IReadOnlyList<ChaseFixture> up, bool? wantA = null)
        {
            // Fixtures already up are never pooled. Sweeps is kept out when three rings are up or
            // when Ring1 and Ring3 both are. A ring is kept out when Sweeps and two rings are up.
            var pool = picked.Where(f =>
            {
                if (up.Contains(f)) return false;
                int upRings = up.Count(AssistedChase.IsRing);
                if (f == ChaseFixture.Sweeps && (upRings >= 3 || (up.Contains(ChaseFixture.Ring1) && up.Contains(ChaseFixture.Ring3)))) return false;
                if (IsRing(f) && up.Contains(ChaseFixture.Sweeps) && upRings >= 2) return false;
                return true;
            }).ToList();
            // The fallbacks relax the rules in turn: first drop the ring/Sweeps limits, then allow
            // anything except the latest pick, then allow anything. Because Build passes a
            // non-empty list, the pool is never empty.
            if (pool.Count == 0) pool = picked.Where(f => !up.Contains(f)).ToList();
            if (pool.Count == 0) pool = picked.Where(f => f != _recent.LastOrDefault()).ToList();
            if (pool.Count == 0) pool = picked.ToList();

            // LastIndexOf gives -1 for never-used fixtures, so they sort first, followed by the
            // least recent. At energy 0.8 a power fixture scores between -0.45 and -0.15 and any
            // other fixture between 0.15 and 0.45, so power comes first. Below 0.5 the signs flip,
            // and at exactly 0.5 only the random key decides.
            var fixture = pool
                .OrderBy(f => _recent.LastIndexOf(f))
                .ThenBy(f => (IsPower(f) ? -1 : 1) * (energy - 0.5) * (rng.NextDouble() + 0.5))
                .ThenBy(_ => rng.Next())
                .First();

            var options = RowsOf(fixture);
            string row = options[0];
            if (options.Length == 2)
            {
                // A forced side wins. Otherwise sides alternate from the last two-sided pick, with
                // a coin flip the first time. A forced side is also recorded, so alternation
                // continues from it.
                bool pickA = wantA ?? (_started ? !_sideAFirst : rng.NextDouble() < 0.5);
                row = pickA ? options[0] : options[1];
                _sideAFirst = pickA;
                _started = true;
            }

            // Energy above 0.45 always gives level 5 without drawing a random number. Lower energy
            // gives 5 with 70% odds, else 4. Skipping the draw shifts later random values for the
            // same seed.
            int level = energy > 0.45 || rng.NextDouble() < 0.7 ? 5 : 4;
            _recent.Add(fixture);
            return new Activation(fixture, row, level);
        }

        /// <summary>
        /// One step's fixtures: with size 2 a second, different fixture is added; if the
        /// first one has sides ("->"), the second takes the opposite side.
        /// </summary>
        public Group NextGroup(IReadOnlyList<ChaseFixture> up, int size)
        {
            var first = Next(up);
            var members = new List<Activation> { first };
            if (size >= 2)
            {
                // The first fixture is added to up, so the second one differs. A sided first row
                // forces the opposite side on a sided second, e.g. after Ring 3 -> A the second
                // takes its B row. A single-row first leaves normal alternation.
                bool mixed = first.Row.Contains("->");
                bool pickA = first.Row.EndsWith("-> A", StringComparison.Ordinal);
                members.Add(Next([.. up, first.Fixture], mixed ? !pickA : null));
            }
            return new Group(members);
        }
    }

    /// <summary>
    /// Build the chase config: a list of steps + the step duration.
    /// </summary>
    public static ChaseConfig Build(MusicAnalysis part, IReadOnlyList<ChaseFixture> fixtures, int steps, int seed,
        double? stepSeconds = null, int fixturesAtOnce = 1)
    {
        // An empty list returns a config with 0.5 s and no steps assigned.
        var picked = fixtures.Distinct().ToList();
        if (picked.Count == 0) return new ChaseConfig { StepSeconds = 0.5 };
        steps = Math.Clamp(steps, MinSteps, MaxStepsAllowed);
        // One seeded Random drives every choice, so the same inputs and seed rebuild the same
        // chase.
        var rng = new Random(seed);

        double scale = stepSeconds ?? StepSecondsFor(part);  // chooses pacing below
        // Zero columns fall back to a neutral energy of 0.5.
        double energy = part.Cols > 0 ? part.MeanEnergy(0, part.Cols - 1) : 0.5;
        // Pairs are used only when requested and at least two fixtures exist. Grouped layouts need
        // twice the group size so that two overlapping groups can be distinct; for example, pairs
        // drawn from three fixtures go to BuildTurns.
        int size = fixturesAtOnce >= 2 && picked.Count >= 2 ? 2 : 1;
        bool applyGroups = picked.Count >= 2 * size;

        var chooser = new Chooser(picked, energy, rng);
        var result = new List<ChaseStep>();
        // The duration also picks the layout: 0.75 s or more goes slow, anything shorter goes
        // fast.
        if (!applyGroups)
            BuildTurns(chooser, size, steps, scale, result, rng);
        else if (scale >= 0.75)
            BuildSlow(chooser, size, steps, result, rng);
        else
            BuildFast(chooser, size, steps, result);

        return new ChaseConfig { Steps = result, StepSeconds = scale };
    }

    /// <summary>
    /// Fast section: overlapping groups, each switched off as the next but one comes on.
    /// </summary>
    private static void BuildFast(Chooser chooser, int size, int steps, List<ChaseStep> result)
    {
        // Each group spends two steps, so there are steps/2 groups, and an odd count adds one ease
        // of the first group. Steps is at least 3, so seq[0] exists. Trace for 7: On g0, On g1,
        // Ease g0, Off g0, On g2, Off g1, Off g2.
        int sweeps = steps / 2;
        bool odd = steps % 2 == 1;

        // each group differs from the one before it
        var seq = new List<Group>();
        for (int i = 0; i < sweeps; i++)
            seq.Add(chooser.NextGroup(seq.Count > 0 ? seq[^1].Fixtures : [], size));

        On(result, seq[0]);
        if (odd && sweeps == 1) Ease(result, seq[0], 3);
        if (sweeps >= 2) On(result, seq[1]);
        if (odd && sweeps >= 2) Ease(result, seq[0], 3);
        // Each pass switches off the older of the two groups that are up and brings in the next,
        // so at most two groups are up at once.
        for (int i = 1; i < sweeps; i++)
        {
            Off(result, seq[i - 1]);
            if (i + 1 < sweeps) On(result, seq[i + 1]);
        }
        Off(result, seq[^1]);
    }

    /// <summary>
    /// Slow section: gentle pairs or short phrases; easing only in three-step phrases.
    /// </summary>
    private static void BuildSlow(Chooser chooser, int size, int steps, List<ChaseStep> result, Random rng)
    {
        int remaining = steps;
        while (remaining > 0)
        {
            // A four-step pulse is never taken if it would leave exactly 1. Together with the
            // three-step rule for 3 and 5, remaining never reaches 1; for example, 5 gives a
            // three-step phrase, then a pair.
            bool pulse = remaining >= 4 && remaining - 4 != 1 && rng.NextDouble() < 0.75;
            if (pulse)
            {
                // Only b avoids a. Each pulse or phrase starts with nothing up, so variety between
                // phrases comes from the Chooser's history.
                var a = chooser.NextGroup([], size);
                var b = chooser.NextGroup(a.Fixtures, size);
                On(result, a); On(result, b); Off(result, a); Off(result, b);
                remaining -= 4;
            }
            else if (remaining == 3 || remaining == 5 || (remaining >= 7 && rng.NextDouble() < 0.5))
            {
                var x = chooser.NextGroup([], size);
                On(result, x); Ease(result, x, 3); Off(result, x);
                remaining -= 3;
            }
            else
            {
                var x = chooser.NextGroup([], size);
                On(result, x); Off(result, x);
                remaining -= 2;
            }
        }
    }

    /// <summary>
    /// One group at a time: on, eased through levels, then off; phrases of 2–3 steps
    /// (slow) or 3–5 steps (fast).
    /// </summary>
    private static void BuildTurns(Chooser chooser, int size, int steps, double scale, List<ChaseStep> result, Random rng)
    {
        // Fast sections use phrases of 3 to 5 steps, slow ones 2 to 3.
        int lenMin = scale < 0.75 ? 3 : 2;
        int lenMax = scale < 0.75 ? 5 : 3;
        int remaining = steps;
        while (remaining > 0)
        {
            // A length is allowed only if it leaves zero or enough for another phrase. For
            // example, fast with 7 left allows 3 or 4 but not 5, which would leave 2.
            var lens = Enumerable.Range(lenMin, lenMax - lenMin + 1)
                .Where(l => l <= remaining && (remaining - l == 0 || remaining - l >= lenMin)).ToList();
            int len = lens.Count > 0 ? lens[rng.Next(lens.Count)] : remaining;

            var cur = chooser.NextGroup([], size);
            On(result, cur);
            // Eases match len: 2 is just on and off, 3 adds level 3, 4 adds 4 then 3, and 5 adds
            // 3, 5, 3. Each phrase therefore spends exactly len steps.
            int[] eases = len switch { 3 => [3], 4 => [4, 3], 5 => [3, 5, 3], _ => [] };
            foreach (int lv in eases) Ease(result, cur, lv);
            Off(result, cur);
            remaining -= len;
        }
    }
}
