/*
 * Places automatic wave gestures on a show grid of cells, ten per second going by the seconds
 * conversions here, by walking scene impacts, bar boundaries and chorus hits and rolling a
 * weighted chance at each. Each chosen Gesture is expanded by Place into timed config steps. It is
 * kept only if its whole span ends by the limit and clears every range in _busy by three cells.
 * _busy is the shared state: existing blocks, reserved columns, hold breakers and every placed
 * gesture claim ranges there, so earlier placements win. Plan starts from an empty show;
 * PlanAdditions loads existing blocks and reserved columns and breaks long holds before running
 * the same pass at a reduced rate.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Plans the show's wave gestures from its music analysis: one at every impact, more at
/// bar boundaries depending on the section and its energy, and on-off hits inside choruses.</summary>
internal sealed class WavePlanner
{
    private const int LongestHold = 30;          // a held stretch longer than this many cells gets broken
    /// <summary>
    /// Kinds PickFor chooses between; Place expands each into one or more config steps.
    /// </summary>
    private enum Gesture { Rise, Pulsed, Crossing, Singular, HoldRemove, OnOff, OddEven, Ripple }

    private readonly MusicAnalysis _a;
    private readonly ChoreographyStyle _s;
    /// <summary>
    /// Multiplies the bar chance and the expected wave count in PlanAdditions; hit flashes don't
    /// use it.
    /// </summary>
    private readonly double _intensity;
    private readonly Random _rng;
    private readonly List<(int a, int b)> _busy = new();   // columns a gesture is already using

    /// <summary>
    /// Output list: PlanAdditions seeds it with the existing blocks, Place and the hold breaker
    /// append to it, and Run sorts it by column at the end.
    /// </summary>
    public List<WavePlacement> Blocks { get; } = new();
    public WavePlanner(MusicAnalysis a, ChoreographyStyle s, double intensity, Random rng)
    { _a = a; _s = s; _intensity = intensity; _rng = rng; }

    /// <summary>Plans a show that has none yet.</summary>
    public void Plan(IReadOnlyList<SceneChange> scenes) => Run(scenes, 1.0, false);
    /// <summary>How many long holds were broken with a removal.</summary>
    public int HoldsBroken { get; private set; }

    /// <summary>A hold that stays on for more than LongestHold cells before it is switched off is
    /// broken with a center-out removal while it's still going.</summary>
    private void BreakLongHolds(IReadOnlyList<WavePlacement> existing)
    {
        // Each on-type or off-type action of every existing block becomes a marker at that block's
        // column, so a block carrying one of each yields two markers at the same column.
        var held = new List<(int col, bool from)>();
        foreach (var b in existing)
            foreach (var act in new[] { b.Config.Action1, b.Config.Action2 })
                if (act.Action is "all-on" or "wave-hold") held.Add((b.Col, true));
                else if (act.Action is "all-off" or "wave-remove") held.Add((b.Col, false));
        held.Sort((x, y) => x.col.CompareTo(y.col));

        void Fill(int from, int to)
        {
            // A 1.0 s removal has no sweep, so Len gives ten cells and the claimed range is col to
            // col+9.
            var c = CenterOutRemove(1.0);
            // Scans from 28 cells after the hold began back to 12 after, so the latest free slot
            // wins; a hold from 100 to 140 tries 128 first and checks 128-137.
            for (int col = from + 28; col >= from + 12; col--)
            {
                // Keeps the removal from starting within two cells of the hold's own off.
                if (col >= to - 2) continue;
                // Only the first free slot is used; if none is free the hold stays unbroken.
                if (IsFree(col, col + Len(c) - 1)) { Blocks.Add(new(col, c)); _busy.Add((col, col + Len(c) - 1)); HoldsBroken++; return; }
            }
        }

        // Start of the hold being tracked; a second on before an off keeps the earlier start, and
        // an off with nothing open is ignored.
        int? open = null;
        foreach (var (col, from) in held)
            if (from) open ??= col;
            else if (open is { } o)
            {
                // Spans of 30 cells or less are left alone.
                if (col - o > LongestHold) Fill(o, col);
                open = null;
            }
    }

    /// <summary>Adds waves to a show that already has some of its own, and returns how many
    /// blocks were added.</summary>
    public int PlanAdditions(IReadOnlyList<SceneChange> scenes, IReadOnlyList<WavePlacement> existing, IReadOnlyList<int> reservedCols)
    {
        // Existing blocks stay in the output and claim their span, so new gestures keep clear of
        // them.
        foreach (var b in existing) { Blocks.Add(b); _busy.Add((b.Col, b.Col + Len(b.Config))); }
        // Each reserved column claims a single cell, which IsFree widens by three on each side.
        foreach (var c in reservedCols) _busy.Add((c, c));
        // The return counts only what comes after the existing blocks, hold breakers included.
        int added0 = Blocks.Count;
        BreakLongHolds(existing);
        // A song that already has waves needs fewer new ones, so the wave rates are scaled down
        // by how much the existing ones already cover.
        double expected = _s.WavesPerMinute * _intensity * (_a.Cols / 600.0);
        // Worked example: 9 waves a minute, intensity 1 and 1800 cells give 27 expected; 9
        // existing gives (27-9)/27 × 0.7 ≈ 0.47, and 27 or more gives 0, stopping bar and hit
        // waves. Impacts aren't scaled.
        double rateScale = expected <= 0 ? 0 : Math.Clamp((expected - existing.Count) / expected, 0, 1) * 0.7;
        Run(scenes, rateScale, true);
        return Blocks.Count - added0;
    }

    private void Run(IReadOnlyList<SceneChange> scenes, double rateScale, bool existingMode)
    {
        int cols = _a.Cols;
        // A show under 80 cells (partial analysis) or 120 cells gets nothing.
        if (cols < (_a.IsPartial ? 80 : 120)) return;
        // Gestures must end by this column, leaving the last 30 cells free, or 4 for a partial
        // analysis.
        int limit = cols - (_a.IsPartial ? 4 : LongestHold);
        // A beat of at least 3 cells; it spaces the steps of OnOff, OddEven and Ripple.
        double barCols = Math.Max(3, _a.BeatCols_Period);

        // An impact, every time one is on the floor. In a show that already has its own waves an
        // impact only earns one where nothing is placed nearby.
        foreach (var sc in scenes)
            if (sc.Kind == SceneKind.Impact && (!existingMode || !_busy.Any(b => b.b >= sc.Col - 25 && b.a <= sc.Col + 25)))
            {
                // Never earlier than cell 12.
                int at = _a.NextDownbeat(Math.Max(sc.Col, 12), 10);
                Place(PickFor(SectionKind.Chorus, impact: true), at, barCols, limit);
            }

        // The rest of the phrasing is read at bar boundaries. Where there are too few downbeats,
        // a grid of every 20 cells is used instead.
        int[] bars = _a.DownbeatCols.Length > 4 ? _a.DownbeatCols
                     : Enumerable.Range(0, cols / 20).Select(i => i * 20).ToArray();
        // Mean bar length in seconds from first to last bar; the 20-cell grid gives 2.0, and fewer
        // than two bars fall back to 2.0.
        double barSec = bars.Length > 1 ? (bars[^1] - bars[0]) / (double)(bars.Length - 1) / 10.0 : 2.0;
        foreach (int bar in bars)
        {
            if (bar < 12 || bar > limit) continue;
            var sec = _a.SectionAt(bar);
            double e = _a.MeanEnergy(bar, bar + 20);
            // Louder bars raise the rate, quieter ones lower it.
            double weight = 0.7 + 0.6 * e;
            double sectionBoost = sec.Kind switch
            {
                SectionKind.Chorus => 1.3, SectionKind.Build => 1.2, SectionKind.Verse => 0.8,
                SectionKind.Intro => 0.5, SectionKind.Breakdown => 0.3, _ => 0.6
            };
            double w = sectionBoost * weight;
            // Worked example: 9 waves a minute, intensity 1, a chorus bar with energy 0.5 (weight
            // 1.0, w 1.3) and 2.0 s bars gives 9 × 1.3 × 2 / 60 / 1.5 ≈ 0.26.
            double chance = _s.WavesPerMinute * _intensity * w * barSec / 60.0 / 1.5 * rateScale;
            if (_rng.NextDouble() < chance)
                Place(PickFor(sec.Kind, impact: false), bar, barCols, limit);
        }

        // Hit-cued on-off flashes, in choruses only.
        foreach (int hit in _a.HitCols)
            if (hit is >= 12 && hit <= limit)
            {
                var sec = _a.SectionAt(hit);
                if (sec.Kind is not SectionKind.Chorus) continue;
                // A hit passes with chance 0.12 × WavesPerMinute / 9 × rateScale, so 12% at 9
                // waves a minute and full rate.
                if (_rng.NextDouble() > 0.12 * _s.WavesPerMinute / 9.0 * rateScale) continue;
                Place(Gesture.OnOff, _a.SnapToBeat(hit, 1), barCols, limit);
            }
        // Impacts, bars and hits are appended in separate passes, so the list is ordered by column
        // here.
        Blocks.Sort((x, y) => x.Col.CompareTo(y.Col));
    }

    // What a section tends to be made of: builds ripple and climb, choruses cross and pop,
    // breakdowns and outros are held and removed.
    private Gesture PickFor(SectionKind kind, bool impact)
    {
        (Gesture g, double w)[] weights = impact
            ? new[] { (Gesture.Pulsed, 3.0), (Gesture.OnOff, 2.0), (Gesture.Singular, 2.0), (Gesture.Crossing, 2.0) }
            : kind switch
            {
                SectionKind.Chorus    => new[] { (Gesture.Crossing, 3.0), (Gesture.Rise, 3.0), (Gesture.OddEven, 2.0), (Gesture.Singular, 3.0), (Gesture.HoldRemove, 1.0), (Gesture.Pulsed, 2.0), (Gesture.Ripple, 1.0) },
                SectionKind.Build     => new[] { (Gesture.Ripple, 3.0), (Gesture.Rise, 2.0), (Gesture.Crossing, 1.0), (Gesture.Singular, 2.0) },
                SectionKind.Breakdown or SectionKind.Outro => new[] { (Gesture.HoldRemove, 2.0), (Gesture.Singular, 1.0) },
                _                     => new[] { (Gesture.Rise, 3.0), (Gesture.Singular, 3.0), (Gesture.HoldRemove, 2.0), (Gesture.Crossing, 1.0) },
            };

        // Roulette pick: r falls in [0, total) and weights are subtracted until r reaches zero;
        // for a chorus bar the total is 15, and r = 4 passes Crossing (1 left) and stops at Rise.
        double total = weights.Sum(t => t.w), r = _rng.NextDouble() * total;
        foreach (var (g, w) in weights) { r -= w; if (r <= 0) return g; }
        // Reached only if rounding leaves r above zero after the last weight.
        return weights[0].g;
    }

    // ---- gesture bodies --------------------------------------------------------

    private static WaveAction Act(string? group, int[]? modules, string dir, string action, double pulsate = 0) => new()
    {
        Group = modules is null ? group : null, Individual = modules is null ? new() : modules.ToList(),
        Direction = dir, Action = action, Pulsate = pulsate
    };
    /// <summary>
    /// The timer is rounded to tenths, and a missing second action becomes one with direction none.
    /// </summary>
    private static WaveConfig Cfg(double timer, WaveAction a1, WaveAction? a2 = null) =>
        new() { Timer = Math.Round(timer, 1), Action1 = a1, Action2 = a2 ?? new() { Direction = "none" } };

    // How many plan rows a config occupies, so the next one can start writing once it's finished.
    private static int Len(WaveConfig c)
    {
        // One row per tenth, at least one: 1.5 s is 15 rows, and a sweep in either action adds 10,
        // giving 25.
        int rows = Math.Max(1, (int)Math.Round(c.Timer * 10));
        if (c.Action1.Action is "wave" || c.Action2.Action is "wave") rows += 10;
        return rows;
    }

    // The pair of groups taking a lit panel off in center-out order - used to close out a gesture
    // so no half-lit ring is left behind.
    private static WaveConfig CenterOutRemove(double seconds) =>
        Cfg(seconds, Act("left", null, "rtl", "wave-remove"), Act("right", null, "ltr", "wave-remove"));

    // 'both' most often, otherwise one of the two single directions.
    private string Dir()
    {
        double r = _rng.NextDouble();
        // 40% both, 35% ltr, 25% rtl.
        return r < 0.4 ? "both" : r < 0.75 ? "ltr" : "rtl";
    }
    private void Place(Gesture g, int at, double beat, int limit)
    {
        // Offsets are cells after the gesture's start column.
        var steps = new List<(int off, WaveConfig cfg)>();
        // A timer of 1.0 to 2.0 s in tenths.
        double T() => 1.0 + Math.Round(_rng.NextDouble() * 10) / 10.0;
        // Pulsate on a share of the sweeps, as the style asks.
        double pulsate = _rng.NextDouble() < _s.PulsateShare ? 0.5 : 0;
        switch (g)
        {
            case Gesture.Rise:
                // one whole-panel sweep
                steps.Add((0, Cfg(T(), Act("all", null, Dir(), "wave", pulsate))));
                break;
            case Gesture.Pulsed:
                // the same sweep, always pulsed
                steps.Add((0, Cfg(T(), Act("all", null, _rng.NextDouble() < 0.6 ? "both" : Dir(), "wave", 0.5))));
                break;
            case Gesture.Crossing:
                // the left and right groups sweeping toward each other at once
                steps.Add((0, Cfg(T(), Act("left", null, "ltr", "wave", pulsate), Act("right", null, "rtl", "wave", pulsate))));
                break;
            case Gesture.Singular:
                // a singular action at 1.0, 1.5 or 2.0 s
                steps.Add((0, Cfg(1.0 + _rng.Next(0, 3) * 0.5, Act("all", null, "both", "singular"))));
                break;
            case Gesture.HoldRemove:
                // a held wave, removed center-out a little later
                var hold = Cfg(1.0, Act("all", null, "ltr", "wave-hold"));
                steps.Add((0, hold));
                // The removal starts 22 to 28 cells in: the hold's 10 cells plus 12 plus 0-7,
                // capped at 28.
                steps.Add((Math.Min(Len(hold) + 12 + _rng.Next(0, 8), 28), CenterOutRemove(1.0)));
                break;
            case Gesture.OnOff:
                steps.Add((0, Cfg(0.5, Act("all", null, "none", "all-on"))));
                // The off follows the 5-cell on by one or two beats; with a 5-cell beat it starts
                // at 10 or 15.
                steps.Add((Len(Cfg(0.5, Act("all", null, "none", "all-on"))) + (int)(beat * (1 + _rng.Next(0, 2))), Cfg(0.5, Act("all", null, "none", "all-off"))));
                break;
            case Gesture.OddEven:
                // odd and even modules alternating on the beat, then all off
                double oe = Math.Clamp(beat / 10.0 * 0.8, 0.3, 0.8);
                int bCols = (int)Math.Round(beat);
                for (int i = 0; i < 4; i++)
                {
                    // Even steps light the odd group and clear the even group; odd steps do the
                    // reverse.
                    bool odd = i % 2 == 0;
                    steps.Add((i * bCols, Cfg(oe, Act(odd ? "odd" : "even", null, "none", "all-on"), Act(odd ? "even" : "odd", null, "none", "all-off"))));
                }
                steps.Add((4 * bCols, Cfg(oe, Act("all", null, "none", "all-off"))));
                break;
            case Gesture.Ripple:
                // module by module across the seven modules, in one direction or the other
                int g2 = (int)Math.Max(4, Math.Round(beat)), dir = _rng.NextDouble() < 0.3 ? -1 : 1;
                for (int i = 0; i < 7; i++)
                    steps.Add((i * g2, Cfg(Math.Clamp(g2 / 10.0 * 0.8, 0.3, 0.8), Act(null, new[] { dir > 0 ? i + 1 : 7 - i }, "both", "singular"))));
                break;
        }

        // Nothing is placed in the show's first twelve cells.
        int col = Math.Max(at, 12);
        int end = col;
        // The span runs to the latest step end: a HoldRemove at 100 with its removal at 125 ends
        // at 135.
        foreach (var (off, cfg) in steps) end = Math.Max(end, col + off + Len(cfg));
        if (end > limit || !IsFree(col, end)) return;         // busy stretches aren't doubled up
        foreach (var (off, cfg) in steps) Blocks.Add(new WavePlacement(col + off, cfg));
        // One busy range covers the whole gesture, including the gaps between steps.
        _busy.Add((col, end));
        Gestures++;
    }

    /// <summary>
    /// Counts gestures, not blocks: an OddEven adds five blocks but counts once, and hold breakers
    /// aren't counted.
    /// </summary>
    public int Gestures { get; private set; }

    private bool IsFree(int from, int to)
    {
        foreach (var (a, b) in _busy)
            if (from <= b + 3 && to >= a - 3) return false;      // three clear cells between gestures
        return true;
    }
}
