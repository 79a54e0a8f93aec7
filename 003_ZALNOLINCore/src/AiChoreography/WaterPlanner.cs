/*
 * Turns a music analysis into fountain water events and sweep-arm commands. Plan walks the columns
 * phrase by phrase, giving each phrase a scene kind and an energy. ApplyScene then drops and adds
 * units, using a target count, the spray budget and the pairing rules, all checked against the
 * per-unit State in _st. TurnOn, TurnOff and SetMask write through WriteUnit into Set, which adds
 * WaterEvents to Events. After the walk, FinalOff closes the remaining units or records their
 * spans, sorts the events and keeps the spout and helix apart. PlanSweepMotion then reads the
 * finished sweep spans, so it must run last. Every random choice draws from the supplied Random,
 * so the output depends on its state and on the order of the draws.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Writes the on/off, channel and level events for the fountain units (candelabra, rings,
/// sweeps, bazookas, spout, helix, doves, peacock) phrase by phrase, then the sweep arm's speed,
/// direction and distance commands. The spout and the helix are never on together.</summary>
internal sealed class WaterPlanner
{
    /// <summary>One unit and everything the planner needs to know about it. Adding a unit is one
    /// row here.</summary>
    private sealed record Unit(string Id, string[] Rows, bool Paired,
        double Low, double Mid, double High, int Hold, int Order, bool Power);

    /// <summary>
    /// One row per unit, in this column order: Id, nozzle rows, whether paired, energy affinity at
    /// low, mid and high energy, base hold in columns, stagger order and power flag. Row 0 of a
    /// paired unit is channel A (mask bit 1) and row 1 is channel B (mask bit 2). Each Order value
    /// is distinct, from 0 to 10.
    /// </summary>
    private static readonly Unit[] Units =
    [
        new("Ca", ["Candelabra -> A", "Candelabra -> B"], true,  0.13, 0.17, 0.15, 41, 0,  false),
        new("R1", ["Ring 1 -> A", "Ring 1 -> B"],         true,  0.13, 0.11, 0.08, 47, 1,  false),
        new("R3", ["Ring 3 -> A", "Ring 3 -> B"],         true,  0.05, 0.06, 0.045, 40, 2, false),
        new("R4", ["Ring 4 -> A", "Ring 4 -> B"],         true,  0.12, 0.16, 0.13, 39, 3,  false),
        new("R5", ["Ring 5 -> A", "Ring 5 -> B"],         true,  0.17, 0.25, 0.30, 37, 4,  true),
        new("Sw", ["Sweeps -> A", "Sweeps -> B"],         true,  0.19, 0.31, 0.43, 52, 5,  true),
        new("Bz", ["Bazookas"],                           false, 0.09, 0.14, 0.28, 63, 6,  true),
        new("Sp", ["Spout"],                              false, 0.14, 0.11, 0.09, 39, 7,  false),
        new("Hx", ["Helix"],                              false, 0.11, 0.14, 0.21, 56, 8,  true),
        new("Dv", ["Doves"],                              false, 0.08, 0.09, 0.10, 42, 9,  false),
        new("Pk", ["Peacock"],                            false, 0.06, 0.09, 0.20, 84, 10, true),
    ];

    /// <summary>Sweep arm speeds and their base weights.</summary>
    private static readonly (int Speed, double Weight)[] SpeedWeights =
        [(1, 0.02), (2, 0.07), (3, 0.18), (4, 0.26), (5, 0.19), (6, 0.13), (7, 0.15)];

    /// <summary>
    /// Returns null for a row that belongs to no unit. The lookups below use First, so an unknown
    /// id throws InvalidOperationException.
    /// </summary>
    internal static string? UnitIdOfRow(string row) =>
        Units.FirstOrDefault(u => u.Rows.Contains(row))?.Id;
    internal static string[] RowsOfUnit(string id) => Units.First(u => u.Id == id).Rows;
    internal static int OrderOfUnit(string id) => Units.First(u => u.Id == id).Order;
    internal static int HoldOfUnit(string id) => Units.First(u => u.Id == id).Hold;
    internal static bool IsPowerUnit(string id) => Units.First(u => u.Id == id).Power;
    internal static bool IsPairedUnit(string id) => Units.First(u => u.Id == id).Paired;
    /// <summary>
    /// Passes through to Affinity with the unit's three affinity values. For example, the sweeps at
    /// energy 0.3 give 0.25.
    /// </summary>
    internal static double AffinityOfUnit(string id, double e) => Affinity(Units.First(u => u.Id == id), e);

    /// <summary>Ids of all units, in table order.</summary>
    internal static IEnumerable<string> UnitIds => Units.Select(u => u.Id);

    // minimum columns a unit stays on, and off before it may start again
    private const int MinOn = 12;
    /// <summary>
    /// Read by CanStart and AccentHits against State.OffSince.
    /// </summary>
    private const int MinOff = 8;

    // Sweep commands already in the document: boxes that hold any of them are left alone.
    private IReadOnlyList<SweepEvent>? _existingSweeps;

    /// <summary>
    /// Supplies column count, energy, note drive, sections, beat period, downbeats, hits and the
    /// partial-window flag.
    /// </summary>
    private readonly MusicAnalysis _a;
    private readonly ChoreographyStyle _s;
    private readonly double _intensity;
    /// <summary>
    /// The only source of randomness; every probability below is a draw from it.
    /// </summary>
    private readonly Random _rng;

    /// <summary>
    /// Looks only at columns strictly before col. Because the comparison is strict, a command in
    /// Sweeps wins a tie with an existing command at the same column.
    /// </summary>
    private SweepEvent? LastCommandBefore(int col)
    {
        // Latest command before the column, from this pass or from the existing ones.
        SweepEvent? best = null;
        foreach (var e in Sweeps)
        {
            if (e.Col >= col) { continue; }
            if (best is null || e.Col > best.Col)
            {
                best = e;
            }
        }
        if (_existingSweeps is not null)
        {
            foreach (var e in _existingSweeps)
            {
                if (e.Col >= col) { continue; }
                if (best is null || e.Col > best.Col)
                {
                    best = e;
                }
            }
        }
        return best;
    }

    /// <summary>Spray budget for the units on together; big moments get one more.</summary>
    internal const double SprayLimit = 4.5;
    /// <summary>
    /// Set by each ApplyScene and read by SprayAllows. Checks made later by AccentHits still use
    /// the value the last scene set.
    /// </summary>
    private bool _bigMoment;

    /// <summary>Plans sweep motion over spans planned elsewhere, leaving boxes that already hold
    /// commands alone.</summary>
    internal List<SweepEvent> PlanSweepsFor(
        IReadOnlyList<WaterSpan> spans, IReadOnlyList<SceneChange> scenes,
        IReadOnlyList<SweepEvent> existing)
    {
        // Spans and Scenes are appended to, not replaced. SceneKindAt stops at the first scene
        // past its column, so the scenes passed in are expected in column order. The returned list
        // is the planner's own Sweeps.
        _existingSweeps = existing;
        Spans.AddRange(spans);
        Scenes.AddRange(scenes);
        PlanSweepMotion();
        return Sweeps;
    }

    /// <summary>How many times the helix and the doves were featured.</summary>
    public int HelixFeatures { get; private set; }
    public int DovesFeatures { get; private set; }

    /// <summary>When true, the note drive can raise a phrase's energy.</summary>
    public bool ReactToNotes { get; set; }

    public List<WaterEvent> Events { get; } = [];
    public List<SceneChange> Scenes { get; } = [];
    public List<WaterSpan> Spans { get; } = [];
    public List<SweepEvent> Sweeps { get; } = [];

    /// <summary>Lays speed, direction and distance commands over every sweep box: an opening
    /// command, a few changes at scene changes inside the box, a speed-up at big moments, and
    /// sometimes a stop after the box. Commands end up sorted by column.</summary>
    private void PlanSweepMotion()
    {
        // Only sweep spans matter here, taken in start order so the carried state below moves
        // forward in time.
        var boxes = Spans.Where(sp => sp.Unit == "Sw").OrderBy(sp => sp.From).ToList();
        if (boxes.Count == 0) { return; }

        // A track holds until the next change, so the state carries across boxes.
        int speed = 4;
        string dir = "T", dist = "S";
        // Far below any column, so the first command is never pushed forward.
        int lastCmd = -100;
        bool stopped = true;
        void Emit(int col, int v, string d, string s)
        {
            // Commands are kept within 1 to Cols-2 before being pushed past the previous command.
            col = Math.Clamp(col, 1, _a.Cols - 2);
            // For example, two commands aimed at column 40 land at 40 and 41.
            if (col <= lastCmd) { col = lastCmd + 1; }   // one command per column
            Sweeps.Add(new SweepEvent(col, v, d, s));
            lastCmd = col;
            // Keeps the running state in step with what was written; speed 0 means a stop.
            speed = v; dir = d; dist = s; stopped = v == 0;
        }

        for (int bi = 0; bi < boxes.Count; bi++)
        {
            var sp = boxes[bi];

            // A box that already holds commands keeps them.
            if (_existingSweeps is not null
                && _existingSweeps.Any(c => c.Col >= sp.From - 10 && c.Col <= sp.To + 5))
            { continue; }

            // Resumes from the latest earlier command. After a stop, the last nonzero speed is
            // kept for any later change.
            var last = LastCommandBefore(sp.From);
            if (last is not null)
            {
                stopped = last.Speed == 0;
                speed = last.Speed == 0 ? speed : last.Speed;
                dir = last.Direction;
                dist = last.Distance;
            }

            // Energy of the first 40 columns of the box sets the opening speed.
            double energy = _a.MeanEnergy(sp.From, sp.From + 40);
            // 55% of boxes start at their first column; the others start 1 to 8 columns in.
            int offset = _rng.NextDouble() < 0.55 ? 0 : _rng.Next(1, 9);
            // The start is kept at least two columns before the box end but never before its
            // start. For example, From 100, To 104 and offset 6 give min(106, 102) = 102.
            int startAt = Math.Min(sp.From + offset, Math.Max(sp.From, sp.To - 2));
            // A stopped arm always needs a start command; a moving one is re-commanded half the
            // time.
            if (stopped || _rng.NextDouble() < 0.5)
            {
                Emit(startAt, PickSpeed(energy, SceneKindAt(sp.From)),
                     _rng.NextDouble() < 0.5 ? "T" : "O", _rng.NextDouble() < 0.67 ? "S" : "L");
            }

            // scene changes inside the box: flip direction, step the speed, or swap distance
            foreach (var scene in Scenes.Where(sc => sc.Col > startAt + MinOn && sc.Col < sp.To - 10))
            {
                // A scene inside the box acts only with a 24% draw and only 16 or more columns
                // after the last command.
                if (scene.Col - lastCmd < 16 || _rng.NextDouble() > 0.24) { continue; }
                double r = _rng.NextDouble();
                // The split is 46/79 (about 58%) to flip direction, 20/79 (about 25%) to step the
                // speed and 13/79 (about 16%) to swap distance.
                if (r < 46.0 / 79) { Emit(scene.Col, speed, dir == "T" ? "O" : "T", dist); }
                else if (r < 66.0 / 79) { Emit(scene.Col, StepSpeed(speed, scene.Energy, scene.Kind), dir, dist); }
                else { Emit(scene.Col, speed, dir, dist == "S" ? "L" : "S"); }
            }

            // big moments speed the arm up
            foreach (var scene in Scenes.Where(sc => sc.Col > startAt + MinOn && sc.Col < sp.To - 10
                                                      && sc.Kind is SceneKind.Impact or SceneKind.Finale))
            {
                // Only arms below speed 6 and at least 8 columns past the last command speed up,
                // by 1 or 2 and capped at 7. For example, speed 5 becomes 6 or 7.
                if (scene.Col - lastCmd >= 8 && speed < 6)
                {
                    Emit(scene.Col, Math.Min(7, speed + 1 + _rng.Next(0, 2)), dir, dist);
                }
            }

            // stop after the box unless the next one follows closely
            bool nextClose = bi + 1 < boxes.Count && boxes[bi + 1].From <= sp.To + 25;
            // In a partial window, a box that reaches the window's end gets no stop. Elsewhere,
            // 40% of boxes without a close follower get a stop one column after their end.
            if (!nextClose && (!_a.IsPartial || sp.To < _a.Cols - 2) && _rng.NextDouble() < 0.4)
            {
                Emit(sp.To + 1, 0, dir, dist);
            }
        }
        // Orders the commands by column.
        Sweeps.Sort((x, y) => x.Col.CompareTo(y.Col));
    }

    /// <summary>Kind of the last scene that starts no later than four columns after the column.</summary>
    private SceneKind SceneKindAt(int col)
    {
        // Normal is returned when the first scene starts more than four columns after col.
        var kind = SceneKind.Normal;
        foreach (var sc in Scenes)
        {
            // Relies on Scenes being in column order, so the first scene that is too late ends the
            // search.
            if (sc.Col > col + 4) { break; }
            kind = sc.Kind;
        }
        return kind;
    }

    /// <summary>Weighted pick of an arm speed: fast speeds for energetic and big moments, slow
    /// ones for quiet passages and softening scenes, leaning by the style's sweep speed bias.</summary>
    private int PickSpeed(double e, SceneKind kind)
    {
        double sum = 0;
        var w = new double[SpeedWeights.Length];
        for (int k = 0; k < w.Length; k++)
        {
            int v = SpeedWeights[k].Speed;
            // Energy above 0.66 favours speeds 5 to 7 and energy below 0.33 favours 1 to 3, each
            // by 1.35.
            double f = e > 0.66 && v >= 5 ? 1.35 : e < 0.33 && v <= 3 ? 1.35 : 1;
            // The bias leaves speed 4 unchanged. At bias 1, speed 7 is multiplied by e^1.05, about
            // 2.86, and speed 1 by about 0.35.
            f *= Math.Exp(_s.SweepSpeedBias * (v - 4) * 0.35);
            if (kind is SceneKind.Impact or SceneKind.Finale && v >= 5) { f *= 1.5; }
            if (kind == SceneKind.Soften && v <= 3) { f *= 2; }
            w[k] = SpeedWeights[k].Weight * f;
            sum += w[k];
        }
        // Roulette pick: a point in the total weight is walked down the table until it runs out.
        double x = _rng.NextDouble() * sum;
        for (int k = 0; k < w.Length; k++)
        {
            x -= w[k];
            if (x <= 0) { return SpeedWeights[k].Speed; }
        }
        // Reached only if rounding leaves the point just above zero after the last weight.
        return 4;
    }

    /// <summary>Moves the speed toward a fresh pick, by at most two steps and always by one.</summary>
    private int StepSpeed(int speed, double e, SceneKind kind)
    {
        // For example, speed 2 with a pick of 6 moves by the two-step cap to 4.
        int want = PickSpeed(e, kind);
        // An equal pick is nudged one step up or down within 1 to 7, so the scene usually changes
        // the speed.
        if (want == speed) { want = Math.Clamp(speed + (_rng.NextDouble() < 0.5 ? -1 : 1), 1, 7); }
        int step = Math.Min(2, Math.Abs(want - speed)) * Math.Sign(want - speed);
        return Math.Clamp(speed + step, 1, 7);
    }

    /// <summary>Spans where both sweep arms should run together.</summary>
    public List<(int From, int To)> BothSweepsWanted { get; } = [];
    /// <summary>
    /// These start far in the past, so the first helix, doves or accent is not held back by its
    /// spacing.
    /// </summary>
    int _lastHelix = -1000;
    int _lastDoves = -1000;
    int _lastAccent = -1000;
    /// <summary>
    /// Column where each unit's current span began; TurnOff turns it into a WaterSpan.
    /// </summary>
    readonly Dictionary<string, int> _spanStart = [];

    /// <summary>Units that must be featured at least once. Each is started once, at a point
    /// of the show picked at random per unit.</summary>
    public IReadOnlyList<string> RequiredUnits { get; set; } = Array.Empty<string>();
    /// <summary>
    /// TurnOn adds every unit it starts, so a required unit started any other way also counts as
    /// featured.
    /// </summary>
    readonly HashSet<string> _featured = [];
    /// <summary>
    /// Each missing required unit gets its entry point once, as a fraction of the show between 0.05
    /// and 0.5.
    /// </summary>
    readonly Dictionary<string, double> _requiredAt = [];

    /// <summary>Column ranges a sweep must not overlap.</summary>
    public IReadOnlyList<(int From, int To)> SweepsForbidden { get; set; } = Array.Empty<(int, int)>();

    public WaterPlanner(MusicAnalysis a, ChoreographyStyle s, double intensity, Random rng)
    { _a = a; _s = s; _intensity = intensity; _rng = rng; }

    public void Plan()
    {
        int n = _a.Cols;
        // Shows under 60 columns get no events, spans or sweep commands.
        if (n < 60) { return; }
        // Phrases start at column 3 and stop 25 columns before end, leaving room for FinalOff's
        // staggered closes.
        int end = n - 4;
        int col = 3;
        // finale zone: the last 90 columns, none inside a partial window
        int swLimit = _a.IsPartial ? int.MaxValue : n - 90;

        // One beat in columns, at least 3, so phrase lengths never collapse.
        double phrase = Math.Max(3, _a.BeatCols_Period);
        while (col < end - 25)
        {
            var sec = _a.SectionAt(col);
            // The amplitude envelope decides how big a section is.
            double e = Math.Clamp(_a.MeanEnergy(col, col + 30), 0, 1);
            // The note drive can only raise the energy, never lower it.
            if (ReactToNotes) { e = Math.Max(e, _a.NoteDrive(col, col + 30)); }

            SceneKind kind = SceneKind.Normal;
            // Only the first matching kind is kept. Intro applies only at the very start of a
            // whole show, and Soften only in the first 20 columns of a breakdown.
            if (col <= 6 && !_a.IsPartial) { kind = SceneKind.Intro; }
            else if (sec.Kind == SectionKind.Build) { kind = SceneKind.Build; }
            else if (sec.Kind == SectionKind.Breakdown && col - sec.StartCol < 20) { kind = SceneKind.Soften; }
            else if (col >= swLimit && sec.Level >= 2) { kind = SceneKind.Finale; }
            // impact: a chorus that just arrived at a higher level
            if (col >= sec.StartCol && col - sec.StartCol < MinOn && sec.StartCol > 40
                && sec.Kind == SectionKind.Chorus && PrevLevel(sec) < sec.Level)
            { kind = SceneKind.Impact; }

            // The scene is applied before it is recorded, and AccentHits runs after it so it sees
            // the new on-states.
            ApplyScene(col, kind, e, sec);
            Scenes.Add(new SceneChange(col, kind, e, sec));

            AccentHits(col, e, sec);

            // phrase length in beats, halved late in a build
            double beats = e > 0.6 ? (_rng.NextDouble() < 0.6 ? 4 : 8) : (_rng.NextDouble() < 0.7 ? 8 : 4);
            // Late in a build, phrases are halved, but never below 2 beats.
            if (kind == SceneKind.Build && Progress(col, sec) > 0.7) { beats = Math.Max(2, beats / 2.0); }
            // For example, 8 beats, a period of 6 and PhraseMul 1 give 31.68 columns. Scaled by
            // 0.85 to 1.25 this is about 27 to 40, then clamped to 18 to 120.
            double len = beats * phrase * _s.PhraseMul * 0.66 * (0.85 + 0.4 * _rng.NextDouble());
            int next = col + (int)Math.Round(Math.Clamp(len, 18, 120));

            // A phrase that would cross a section start ends at the downbeat near it instead,
            // or at the start itself when that downbeat comes too early.
            foreach (var s in _a.Sections)
            {
                // Only the first section in list order whose start lies more than 8 columns ahead
                // and before next is used.
                if (s.StartCol <= col + 8 || s.StartCol >= next) { continue; }
                next = _a.NextDownbeat(s.StartCol - 3, 8);
                // For example, from column 100 with a section at 130, a downbeat returned at or
                // before 108 is replaced by 130.
                if (next <= col + 8) { next = s.StartCol; }
                break;
            }

            col = _a.SnapToBeat(next, 2); // nozzles settle on the beat grid; a mid-beat change reads as twitchy
        }
        // FinalOff closes the last spans before PlanSweepMotion reads them.
        FinalOff(n);
        PlanSweepMotion();
    }

    /// <summary>Level of the section before this one, -1 for the first.</summary>
    private int PrevLevel(MusicSection s)
    {
        // Uses the last section whose start matches; an unmatched section also yields -1.
        int idx = -1;
        for (int i = 0; i < _a.Sections.Count; i++)
        {
            if (_a.Sections[i].StartCol == s.StartCol) { idx = i; }
        }
        // With -1 for the first section, any level beats it; Impact still needs a start past
        // column 40.
        return idx <= 0 ? -1 : _a.Sections[idx - 1].Level;
    }

    /// <summary>0..1 position through a section, for build ramps and climax landings.</summary>
    private static double Progress(int col, MusicSection s)
        => s.Length <= 0 ? 0 : Math.Clamp((col - s.StartCol) / (double)s.Length, 0, 1);

    // ---- scene: decide how much water is on for the next while --------------------
    private void ApplyScene(int col, SceneKind kind, double e, MusicSection sec)
    {
        // A big moment gets a larger spray budget.
        _bigMoment = kind is SceneKind.Impact or SceneKind.Finale;
        // Target how many units should be active (1..7), rising with energy.
        double n0 = (1.1 + 1.8 * e) * _s.CountMul * _intensity + Gauss() * 0.6;
        // A build ramps from 1 toward 3.6 units as it progresses.
        if (kind == SceneKind.Build) { n0 = 1 + Progress(col, sec) * (2.6 * _s.CountMul * _intensity) + Gauss() * 0.3; }
        // Impact targets at least 4.2 times intensity, plus 0 or 1.
        if (kind == SceneKind.Impact) { n0 = Math.Max(n0, 4.2 * _intensity) + _rng.Next(0, 2); }
        if (kind == SceneKind.Finale) { n0 = Math.Max(n0, 4.6 * _intensity); }
        if (kind == SceneKind.Soften) { n0 = 1 + _rng.Next(0, 2); }
        if (kind == SceneKind.Intro) { n0 = 1 + (_rng.NextDouble() < 0.35 ? 1 : 0); }
        // Rounded and clamped to 1 to 7 active units.
        int want = Math.Clamp((int)Math.Round(n0), 1, 7);

        // release units that have run their hold
        var drops = new List<Unit>();
        // Units under MinOn are kept. After that, the drop chance is 5% before 70% of the hold,
        // 45% before 120% of it and 85% later. With a hold of 40: age 20 gives 5%, age 30 gives
        // 45%, age 50 gives 85%.
        foreach (var u in Units)
        {
            var st = _st[u.Id];
            if (!st.On) { continue; }
            int age = col - st.Since;
            if (age < MinOn) { continue; }
            double chance = age < st.Hold * 0.7 ? 0.05 : age < st.Hold * 1.2 ? 0.45 : 0.85;
            // Impacts clear light units, and softening clears power units.
            if (kind == SceneKind.Impact && !(u.Power)) { chance = Math.Max(chance, 0.7); }
            if (kind == SceneKind.Soften) { chance = u.Power ? 0.95 : Math.Max(chance, 0.3); }
            // A finale keeps its power units here, though the trim below can still drop them.
            if (kind == SceneKind.Finale && u.Power) { chance = 0; }
            if (_rng.NextDouble() < chance) { drops.Add(u); }
        }

        // Count expected after the drops above.
        int active = Units.Count(u => _st[u.Id].On) - drops.Count;
        // too many -> drop the longest-running ones
        if (active > want)
        {
            // Trims the oldest units past MinOn. If too few qualify, the count stays above target.
            var oldest = Units.Where(u => _st[u.Id].On && !drops.Contains(u) && col - _st[u.Id].Since >= MinOn)
                              .OrderBy(u => _st[u.Id].Since);
            foreach (var u in oldest)
            {
                if (active <= want) { break; }
                drops.Add(u);
                active--;
            }
        }

        // too few -> add the ones that fit the band
        var adds = new List<Unit>();
        // Units that stay on; each add below joins this list, so later checks see it.
        var chosen = Units.Where(u => _st[u.Id].On && !drops.Contains(u)).ToList();
        // Section character shared by the forced-feature branches below.
        bool scenelift = e > 0.35 && kind != SceneKind.Soften;

        // features get a chance regardless of the target band
        if (scenelift && col - _lastHelix > 900
            && !chosen.Any(u => u.Id == "Hx") && CanStart("Hx", col, chosen))
        { adds.Add(Units.First(u => u.Id == "Hx")); chosen.Add(adds.Last()); HelixFeatures++; }
        if (scenelift && col - _lastDoves > 1100
            && !chosen.Any(u => u.Id == "Dv") && CanStart("Dv", col, chosen))
        { adds.Add(Units.First(u => u.Id == "Dv")); chosen.Add(adds.Last()); DovesFeatures++; }

        // Required units are featured once, each at its own point of the show; near the end
        // every one still missing is taken.
        if (RequiredUnits.Count > 0 && kind != SceneKind.Soften)
        {
            // Position through the show from 0 to 1, compared against each unit's drawn entry
            // point.
            double progress = _a.Cols > 0 ? col / (double)_a.Cols : 1;
            // In the last 70 columns every missing required unit is tried regardless of its entry
            // point.
            bool wrapping = col >= _a.Cols - 70;
            foreach (var id in RequiredUnits)
            {
                if (_featured.Contains(id)) { continue; }
                if (!_requiredAt.TryGetValue(id, out var at)) { _requiredAt[id] = at = 0.05 + 0.45 * _rng.NextDouble(); }
                if (progress < at && !wrapping) { continue; }  // vary the entry point across versions
                // A required unit that cannot start now is retried at the next scene.
                if (chosen.Any(u => u.Id == id) || !CanStart(id, col, chosen)) { continue; }
                var u = Units.First(u => u.Id == id);
                adds.Add(u);
                chosen.Add(u);
                _featured.Add(id);
            }
        }

        // At most 20 picks; PickUnit returns null once nothing can start.
        int guard = 0;
        while (chosen.Count < want && guard++ < 20)
        {
            var pick = PickUnit(col, e, chosen, kind);
            if (pick is null) { break; }
            adds.Add(pick);
            chosen.Add(pick);
        }

        // helix pulls the spout out
        foreach (var add in adds.Where(u => u.Id == "Hx").ToList())
        {
            // The spout is closed whenever the helix is added, even before its MinOn.
            if (_st["Sp"].On && !drops.Any(d => d.Id == "Sp"))
            { drops.Add(Units.First(u => u.Id == "Sp")); }
        }

        // apply: drops first, then adds, staggered by the scene's step
        int step = Step(kind);
        int t = 0;
        foreach (var u in drops.OrderBy(u => u.Order))
        { int offCol = col + t; t += step; TurnOff(u, Math.Max(offCol, col)); }

        // Adds go in ascending Order 65% of the time and descending otherwise.
        var adding = _rng.NextDouble() < 0.65
            ? adds.OrderBy(u => u.Order).ToList()
            : adds.OrderByDescending(u => u.Order).ToList();
        // After drops, adds wait up to two columns so closes come before openings.
        t = drops.Count > 0 ? Math.Min(2, step) : 0;
        foreach (var u in adding)
        {
            TurnOn(u, col + t, e, kind);
            t += step;
        }

        // channel changes for paired units already on, only at scene changes
        foreach (var u in Units.Where(u => u.Paired && _st[u.Id].On && !drops.Contains(u) && !adds.Contains(u)))
        {
            var st = _st[u.Id];
            if (col - st.Since < 16) { continue; }
            double r = _rng.NextDouble();
            if (u.Id == "Sw")
            {
                // the sweeps only ever swap arms
                if (r < 0.14) { SetMask(u, st.Mask == 1 ? 2 : 1, col + _rng.Next(0, 3)); }
                continue;
            }
            if (u.Id is "R1" or "R3")
            {
                // Rings 1 and 3 move to both channels 5% of the time and swap channels a further
                // 25%. Other paired units do so 22% and 14% of the time. Once on both channels,
                // they stay there in this loop.
                if (st.Mask != 3 && r < 0.05) { SetMask(u, 3, col + _rng.Next(0, 4)); }
                else if (st.Mask != 3 && r < 0.30) { SetMask(u, st.Mask == 1 ? 2 : 1, col + _rng.Next(0, 3)); }
            }
            else
            {
                if (st.Mask != 3 && r < 0.22) { SetMask(u, 3, col + _rng.Next(0, 4)); }
                else if (st.Mask != 3 && r < 0.36) { SetMask(u, st.Mask == 1 ? 2 : 1, col + _rng.Next(0, 3)); }
            }
        }
    }

    /// <summary>Units that may be started; null allows all.</summary>
    public IReadOnlySet<string>? AllowedUnits { get; set; }

    private bool CanStart(string id, int col, List<Unit> chosen)
    {
        // A null set allows every unit.
        if (AllowedUnits is not null && !AllowedUnits.Contains(id)) { return false; }
        // A sweep must not run into a forbidden range.
        if (id == "Sw" && SweepsGuard.Overlaps(SweepsForbidden, col, col + HoldOfUnit(id) * 2)) { return false; }
        var st = _st[id];
        if (st.On) { return false; }
        // For example, a unit closed at column 100 may start again from column 108.
        if (col - st.OffSince < MinOff) { return false; }
        // The spray budget and ring rules are checked against chosen, not just the units on in
        // state.
        if (!SprayAllows(id, chosen)) { return false; }
        if (id == "Sp")
        {
            // the spout never starts alongside the helix
            if (chosen.Any(u => u.Id == "Hx") || _st["Hx"].On) { return false; }
        }
        return true;
    }

    private static bool IsRing(string id) => id is "R1" or "R3" or "R4" or "R5";

    // Spray each unit adds to the shared budget.
    internal static double SprayOf(string id) => id switch
    {
        "R1" or "R3" => 1.5,
        "Ca" => 1,
        "Sw" => 2,
        "R4" or "R5" => 0.5,
        _ => 0,
    };

    private bool SprayAllows(string id, List<Unit> chosen)
    {
        // For example, sweeps (2) plus ring 1 (1.5) plus candelabra (1) make exactly 4.5, which
        // passes. Adding ring 4 (0.5) then fails unless a big moment raises the limit to 5.5.
        if (chosen.Sum(c => SprayOf(c.Id)) + SprayOf(id) > SprayLimit + (_bigMoment ? 1 : 0))
        { return false; }
        int rings = chosen.Count(c => IsRing(c.Id));
        bool sw = chosen.Any(c => c.Id == "Sw");
        bool r1 = chosen.Any(c => c.Id == "R1"), r3 = chosen.Any(c => c.Id == "R3");
        // a sweep does not start over three rings, or over rings 1 and 3 together
        if (id == "Sw" && (rings >= 3 || (r1 && r3))) { return false; }
        // under a sweep: at most two rings, and rings 1 and 3 never together
        if (IsRing(id) && sw && (rings >= 2 || (id == "R1" && r3) || (id == "R3" && r1)))
        { return false; }
        return true;
    }

    /// <summary>Picks the unit to add, weighted by its energy affinity, the style's boosts, the
    /// scene, and the units it works well with.</summary>
    private Unit? PickUnit(int col, double e, List<Unit> chosen, SceneKind kind)
    {
        double sum = 0;
        var w = new double[Units.Length];
        for (int k = 0; k < Units.Length; k++)
        {
            var u = Units[k];
            // Candidates already in chosen are skipped below, so this is true for a unit in chosen
            // or one still on in state, including one being dropped.
            bool has(string id) => chosen.Any(c => c.Id == id) || _st[id].On && !chosen.Contains(u);
            // Units that cannot start keep weight 0.
            if (chosen.Contains(u) || !CanStart(u.Id, col, chosen)) { continue; }
            double v = Affinity(u, e);
            // style boosts for the lead units
            v *= u.Id switch { "Hx" => _s.HelixBoost * 0.6, "Dv" => _s.DovesBoost * 0.55, "Pk" => _s.PeacockBoost * 0.5, _ => 1 };
            if (u.Power) { v *= _s.PowerBoost; }
            if (_s.UnitMul is { } mul && mul.TryGetValue(u.Id, out var m)) { v *= m; }
            if (kind is SceneKind.Impact or SceneKind.Finale && u.Power) { v *= 2.2; }
            if (kind == SceneKind.Intro && u.Power) { v *= 0.4; }
            if (kind == SceneKind.Soften && u.Power) { v *= 0.1; }
            // Complementary pairs read as one move.
            if (u.Id == "Sw" && (has("Hx") || has("Pk"))) { v *= 1.8; }
            if (u.Id == "Bz" && (has("Pk") || has("Hx") || has("Sw"))) { v *= 1.6; }
            if (u.Id == "Dv" && has("Hx")) { v *= 1.6; }
            if (u.Id == "Hx" && has("Dv")) { v *= 1.6; }
            if (u.Id == "R5" && (has("Sw") || has("R4"))) { v *= 1.3; }
            // No stack of accents: a third light unit is unlikely.
            if (!u.Power && chosen.Count(c => !c.Power) >= 2) { v *= 0.3; }
            w[k] = v; sum += v;
        }
        // Null when every weight is 0.
        if (sum <= 0) { return null; }
        double x = _rng.NextDouble() * sum;
        for (int k = 0; k < Units.Length; k++)
        {
            x -= w[k];
            // The weight check keeps a zero-weight unit from being returned when the point reaches
            // exactly zero.
            if (x <= 0 && w[k] > 0) { return Units[k]; }
        }
        return null;
    }

    /// <summary>
    /// Linear from Low at energy 0.1 to Mid at 0.5, then to High at 0.9, flat outside that range.
    /// For example, the sweeps at 0.7 give 0.31 + 0.12 × 0.5 = 0.37.
    /// </summary>
    private static double Affinity(Unit u, double e)
    => e <= 0.5 ? u.Low + (u.Mid - u.Low) * Math.Clamp((e - 0.1) / 0.4, 0, 1)
                : u.Mid + (u.High - u.Mid) * Math.Clamp((e - 0.5) / 0.4, 0, 1);

    /// <summary>Columns of stagger between consecutive units in the same scene change; big
    /// moments keep it to one or two.</summary>
    private int Step(SceneKind kind) => kind is SceneKind.Impact or SceneKind.Finale
        ? _rng.Next(1, 3)
        : _rng.NextDouble() switch
        {
            < 0.45 => 1,
            < 0.65 => 2,
            < 0.77 => 3,
            < 0.92 => 4,
            _ => _rng.Next(5, 7),
        };

    /// <summary>
    /// One mutable State per unit, shared by every planning step.
    /// </summary>
    private readonly Dictionary<string, State> _st = Units.ToDictionary(u => u.Id, _ => new State());

    /// <summary>On/off for a unit, resolved into nozzle rows. Paired units can be A only, B only,
    /// or both: the switch is a 2-bit mask (1 = A, 2 = B).</summary>
    private void TurnOn(Unit u, int col, double noteDrive, SceneKind kind)
    {
        var st = _st[u.Id];
        st.On = true;
        st.Since = col;
        _featured.Add(u.Id);
        // The hold is 0.8 to 1.5 times the base. For example, sweeps at the midpoint give 59, the
        // spray cut gives 44, and an impact gives 57.
        st.Hold = (int)(u.Hold * (0.8 + 0.7 * _rng.NextDouble()));
        // Spray-heavy units (candelabra, rings 1 and 3, sweeps) hold shorter.
        if (SprayOf(u.Id) >= 1) { st.Hold = (int)(st.Hold * 0.75); }
        if (kind is SceneKind.Impact or SceneKind.Finale) { st.Hold = (int)(st.Hold * 1.3); }

        // Which channels run, and whether the unit starts on one channel and adds the
        // second a few columns later.
        int mask = 1, restoreAt = -1;
        if (u.Paired)
        {
            double r = _rng.NextDouble();
            if (u.Id == "Sw")
            {
                // The sweeps always start on one arm.
                mask = _rng.NextDouble() < 0.5 ? 1 : 2;
                // Both arms together are recorded as a span rather than set as a mask.
                if (r < 0.40) { BothSweepsWanted.Add((col, col + st.Hold)); }
            }
            else if (u.Id is "R1" or "R3")
            {
                // lean single: these two read as a cross, they should rarely be together
                if (r < 0.06) { mask = 3; }
                else if (r < 0.50) { mask = 1; }
                else if (r < 0.94) { mask = 2; }
                else { mask = 1; restoreAt = col + _rng.Next(3, 9); }
            }
            else if (r < 0.40) { mask = 3; }
            else if (r < 0.60) { mask = 1; }
            else if (r < 0.80) { mask = 2; }
            else { mask = 1; restoreAt = col + _rng.Next(3, 9); }
        }

        // power level: usually full, sometimes lower, more often full when the music drives
        double same = 0.72 + 0.17 * noteDrive;
        int level = 5;
        // The lower level is 4, or 3 for a light unit in quiet music 40% of the time.
        if (_rng.NextDouble() > same) { level = !u.Power && noteDrive < 0.35 && _rng.NextDouble() < 0.4 ? 3 : 4; }
        st.Level = level;
        if (u.Id == "Hx") { _lastHelix = col; }
        if (u.Id == "Dv") { _lastDoves = col; }

        st.Mask = mask;
        WriteUnit(u, mask, level, col);
        // The late channel is a second write; Set keeps it after the first.
        if (restoreAt > 0)
        {
            // late second channel
            st.Mask = 3;
            WriteUnit(u, 3, level, restoreAt);
        }
        // A new start overwrites any unclosed start column for the unit.
        _spanStart[u.Id] = col;
    }

    private void TurnOff(Unit u, int col)
    {
        var st = _st[u.Id];
        // Closing a unit that is already off writes nothing and adds no span.
        if (!st.On) { return; }
        st.On = false;
        st.OffSince = col;
        WriteUnit(u, 0, 0, col);
        if (_spanStart.TryGetValue(u.Id, out int from))
        {
            Spans.Add(new WaterSpan(u.Id, from, col));
            _spanStart.Remove(u.Id);
        }
    }

    private void SetMask(Unit u, int mask, int col)
    {
        var st = _st[u.Id];
        st.Mask = mask;
        // Keeps the level from TurnOn; only the channels change.
        WriteUnit(u, mask, st.Level, col);
    }

    /// <summary>Writes a unit's nozzle rows from its 2-bit channel mask and power level.
    /// Paired units: bit set = channel on at that level, clear = off. Unpaired units have one
    /// row, which carries the full level while the unit is on and closes otherwise.</summary>
    private void WriteUnit(Unit u, int mask, int level, int col)
    {
        for (int i = 0; i < u.Rows.Length; i++)
        {
            // For example, a paired unit with mask 2 writes 0 to row A and the level to row B.
            int lvl = !u.Paired
                ? (mask != 0 ? level : 0)
                : ((mask & (1 << i)) != 0 ? level : 0);
            Set(u.Rows[i], col, lvl);
        }
    }

    /// <summary>Writes one nozzle row change. A repeat of the row's current level is skipped,
    /// a change asked for in the last two columns moves back to the third from last, and each
    /// row's columns stay strictly increasing, even when that puts a change after it.</summary>
    private void Set(string row, int col, int level)
    {
        // A row with no events yet counts as level 0, so an opening close is skipped.
        if (_rowLevel.GetValueOrDefault(row, 0) == level) { return; }
        if (col >= _a.Cols - 2) { col = _a.Cols - 3; }
        // A change on the same or an earlier column moves to one past that row's last change.
        if (_rowLastCol.TryGetValue(row, out int last) && col <= last) { col = last + 1; }
        Events.Add(new WaterEvent(row, col, level));
        _rowLevel[row] = level; _rowLastCol[row] = col;
    }

    private readonly Dictionary<string, int> _rowLevel = [];
    private readonly Dictionary<string, int> _rowLastCol = [];

    /// <summary>Beat accents on whatever is free: doves, bazookas, peacock or spout on a hit.
    /// At most one every 90 columns, only where the music calls for it.</summary>
    private void AccentHits(int col, double e, MusicSection sec)
    {
        // No accents below energy 0.55 or in verses and breakdowns.
        if (e < 0.55 || sec.Kind is SectionKind.Verse or SectionKind.Breakdown) { return; }
        // Hit rate is low: about 30% of the eligible hits.
        foreach (int hit in _a.HitCols)
        {
            // Hits are taken more than 6 and up to 40 columns ahead, at least 90 columns after the
            // last accent.
            if (hit <= col + 6 || hit > col + 40 || hit - _lastAccent < 90) { continue; }
            if (_rng.NextDouble() > 0.3) { continue; }
            var avail = Units
                .Where(u => u.Id is "Dv" or "Bz" or "Pk" or "Sp"
                            && !_st[u.Id].On && hit - _st[u.Id].OffSince >= MinOff
                            && CanStart(u.Id, hit, Units.Where(x => _st[x.Id].On).ToList())).ToList();
            // When no unit is free, the whole call ends rather than trying later hits.
            if (avail.Count == 0) { return; }
            var unit = avail[_rng.Next(avail.Count)];
            TurnOn(unit, _a.SnapToBeat(hit, 1), e, SceneKind.Normal);
            // The 14-column hold lets the accent drop soon after MinOn, overriding TurnOn's drawn
            // hold.
            _st[unit.Id].Hold = 14;
            _lastAccent = hit;
            // At most one accent per call.
            return;
        }
    }

    private void FinalOff(int n)
    {
        if (_a.IsPartial)
        {
            // A planning window leaves its units running into the next one: record their spans
            // up to the window's end and write no close.
            foreach (var u in Units.Where(u => _st[u.Id].On))
            {
                if (_spanStart.TryGetValue(u.Id, out int f))
                { Spans.Add(new WaterSpan(u.Id, f, n)); _spanStart.Remove(u.Id); }
            }
            // Column order, with ties broken by row name, ready for the exclusion pass.
            Events.Sort((a, b) => a.Col == b.Col ? string.CompareOrdinal(a.Row, b.Row) : a.Col.CompareTo(b.Col));
            EnforceSpoutHelixExclusion();
            return;
        }

        // For example, with 300 columns closes start at 272. A unit on since 265 waits until 277,
        // the next closes at 279, and all stay at or before 296.
        int final = Math.Max(n - 28, 8);
        foreach (var u in Units.Where(u => _st[u.Id].On).OrderBy(u => u.Order))
        {
            if (final - _st[u.Id].Since < MinOn) { final = _st[u.Id].Since + MinOn; }
            TurnOff(u, Math.Min(final, n - 4));
            final += 2;
        }
        Events.Sort((a, b) => a.Col == b.Col ? string.CompareOrdinal(a.Row, b.Row) : a.Col.CompareTo(b.Col));
        EnforceSpoutHelixExclusion();
    }

    /// <summary>Defensive pass after event sorting: the spout and the helix are never on together.
    /// When one ignites while the other is on, the other is closed one column earlier, but never
    /// before the column after its own last ignition. Same-level repeats are dropped.</summary>
    private void EnforceSpoutHelixExclusion()
    {
        var withCloses = new List<WaterEvent>(Events.Count + 8);
        var curLv = new Dictionary<string, int> { ["Spout"] = 0, ["Helix"] = 0 };
        var lastIgn = new Dictionary<string, int> { ["Spout"] = 0, ["Helix"] = 0 };
        foreach (var e in Events)
        {
            if (e.Row is "Spout" or "Helix")
            {
                string other = e.Row == "Spout" ? "Helix" : "Spout";
                if (e.Level > 0 && curLv[other] > 0)
                {
                    // For example, with the helix on at 100 and the spout opening at 130, the
                    // helix closes at 129. The close is kept after that row's latest column seen.
                    int close = Math.Max(lastIgn[other] + 1, e.Col - 1);
                    withCloses.Add(new WaterEvent(other, close, 0));
                    curLv[other] = 0;
                    lastIgn[other] = close;
                }
                curLv[e.Row] = e.Level;
                lastIgn[e.Row] = Math.Max(lastIgn[e.Row], e.Col);
            }
            withCloses.Add(e);
        }

        var seen = new Dictionary<string, int>();
        Events.Clear();
        // Closes sort before openings in the same column. The later original close of a row
        // already closed is then dropped as a repeat.
        foreach (var e in withCloses.OrderBy(e => e.Col).ThenBy(e => e.Level > 0 ? 1 : 0))
        {
            // Each row starts at level 0 here, so leading closes are dropped too.
            if (seen.GetValueOrDefault(e.Row, 0) == e.Level) { continue; } // redundant same-level hold
            seen[e.Row] = e.Level;
            Events.Add(e);
        }
    }

    // ----------------------------------------------------------------------------------
    private double Gauss() { double u1 = 1 - _rng.NextDouble(), u2 = _rng.NextDouble(); return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2); }

    /// <summary>
    /// Mask holds channel bits (1 = A, 2 = B), and Since is the start column. OffSince starts far
    /// in the past so MinOff never blocks a first start.
    /// </summary>
    private sealed class State
    {
        public bool On;
        public int Mask;
        public int Level;
        public int Since;
        public int Hold;
        public int OffSince = -1000;
    }
}
