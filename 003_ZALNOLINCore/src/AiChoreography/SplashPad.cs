/*
 * Produces the quick-start show from the automatic planner. Plan builds options from fixed choices
 * in which only the seed varies, asks IdeaAssistRunner for a plan over a column range, and
 * reshapes it in place with Shape. Shape zeroes water levels and replaces wave spans with Off wave
 * blocks and sweep spans with one legacy sweep style. It strips colours from effect blocks and
 * fills the columns between them with blank Conductor blocks, cut at columns where lights changed.
 * Apply then hands the plan and options to ChoreographyApplier.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// SplashPad's prescription, written once. Both frontends call <see cref="Plan"/> and <see cref="Apply"/>;
/// neither re-states the numbers below.
/// </summary>
public static class SplashPad
{
    public const double Creativity = 1.24;

    public const string White = "#FFFFFF";
    public const string Dark = "#000000";

    public const string BlankFx = "Conductor";

    public const int ChorusLegTenths = 5;

    const int MinStillCols = 4;

    public static ChoreographyOptions Options(int seed) => IdeaAssistRunner.OptionsFor(
        new IdeaAssistRunner.Choices
        {
            Water = true,
            Lights = true,
            LightsStandard = false,
            LightsModuleFx = true,
            Ingredients = WaterIngredients.Smart,
            Creativity = Creativity,
            Seed = seed,
            Rework = false,
        });

    public static (ChoreographyPlan Plan, ChoreographyOptions Options) Plan(MusicAnalysis? wholeSong, ExistingChoreography? existing, int seed, int firstCol, int lastCol, bool usesCyclone = false)
    {
        var options = Options(seed);
        var plan = IdeaAssistRunner.Plan(wholeSong, existing, options, firstCol, lastCol, usesCyclone);
        Shape(plan, firstCol, lastCol);
        return (plan, options);
    }

    public static ChoreographyApplier.ChoreographyApplyResult Apply(
        ZALNOLIN.Core.Model.Show show,
        ChoreographyPlan plan,
        ChoreographyOptions options,
        int firstCol,
        int lastCol)
        => ChoreographyApplier.ApplyAll(show, plan, options, (firstCol, lastCol));

    public static void Shape(ChoreographyPlan plan, int firstCol, int lastCol)
    {
        var water = plan.Water.Select(w => w with { Level = 0 }).ToList();
        plan.Water.Clear();
        plan.Water.AddRange(water);

        // Wave2 spans and legacy waves are merged with no gap, so touching spans join. For
        // example, (10,14) and (15,20) become (10,20), while (10,14) and (16,20) stay apart.
        var heldFx = Merge(plan.Wave2Blocks.Select(b => (b.StartCol, b.OccupiedEndCol))
                            .Concat(plan.Waves.Select(w => (w.Col, w.Col + BlockPlanner.LegacyLength(w.Config) - 1))), 0);
        plan.Waves.Clear();
        plan.Wave2Blocks.Clear();
        foreach (var (from, to) in heldFx)
            plan.Wave2Blocks.Add(ZALNOLIN.Core.Wave2.Wave2Block.Default(ZALNOLIN.Core.Wave2.Wave2Effect.Off, 1, from, to));

        var lineSpans = plan.SweepBlocks.Select(b => (b.StartCol, b.EndCol)).ToList();
        plan.SweepBlocks.Clear();
        // Sweep spans up to 10 empty columns apart join. For example, (5,8) and (19,25): 19 <=
        // 8+1+10, so they become (5,25).
        foreach (var (from, to) in Merge(lineSpans, ChorusLegTenths * 2))
            plan.SweepBlocks.Add(new ZALNOLIN.Core.AdvancedSweeps.AdvancedSweepBlock
            {
                Effect = ZALNOLIN.Core.AdvancedSweeps.SweepEffect.Legacy,
                Variant = 0,
                Targets = new List<ZALNOLIN.Core.AdvancedSweeps.SweepTarget>
                {
                    new(ZALNOLIN.Core.AdvancedSweeps.SweepGroup.GroupA, ZALNOLIN.Core.AdvancedSweeps.SweepSlot.All),
                },
                StartCol = from,
                EndCol = to,
                Width = ZALNOLIN.Core.AdvancedSweeps.SweepWidth.SuperShort,
                LegTenths = ChorusLegTenths,
            });

        var scenes = plan.Lights.GroupBy(l => l.Row).ToDictionary(g => g.Key, g => g.ToList());
        // Taken from the planner's lights before they are rewritten and cleared; these columns
        // later cut the gaps into blank blocks.
        var stillCols = plan.Lights.Select(l => l.Col).Distinct().OrderBy(c => c).ToList();
        // Returns Dark only when the light lies inside an effect block and the same row has an
        // event with the same colour, ignoring case, on the column just after that block.
        // Otherwise it returns White.
        string cols(LightEvent l, string? hex)
        {
            if (hex is null) return White;
            foreach (var fx in plan.Fx)
            {
                if (l.Col < fx.FirstCol || l.Col > fx.LastCol) continue;
                if (!scenes.TryGetValue(l.Row, out var row)) continue;
                var stepOff = row.FirstOrDefault(r => r.Col == fx.LastCol + 1);
                if (stepOff is not null && string.Equals(stepOff.Hex, hex, StringComparison.OrdinalIgnoreCase))
                    return Dark;
            }
            return White;
        }
        // Keeps only lights inside an effect block or on the column just after one.
        bool fades(LightEvent l) => plan.Fx.Any(f => l.Col >= f.FirstCol && l.Col <= f.LastCol + 1);

        var lights = plan.Lights.Where(fades).Select(l =>
        {
            var onFx = plan.Fx.Any(f => l.Col == f.LastCol + 1);
            return onFx
                ? l with { Hex = Dark, FromHex = null, FadeCols = 0 }
                : l with { Hex = cols(l, l.Hex), FromHex = l.FromHex is null ? null : cols(l, l.FromHex) };
        }).ToList();
        plan.Lights.Clear();
        plan.Lights.AddRange(lights);

        foreach (var b in plan.Fx) ClearColors(b.Config);

        // Sorted by start so the cursor sweep sees blocks left to right; Math.Max keeps
        // overlapping blocks from reopening a gap.
        var occupied = plan.Fx.Select(f => (f.FirstCol, f.LastCol)).OrderBy(f => f.FirstCol).ToList();
        var cursor = Math.Max(1, firstCol);
        var gaps = new List<(int From, int To)>();
        foreach (var (from, to) in occupied)
        {
            // With firstCol 1, lastCol 40 and blocks (5,10) and (8,20), the gaps are (1,4) and
            // (21,40).
            if (from - 1 >= cursor) gaps.Add((cursor, from - 1));
            cursor = Math.Max(cursor, to + 1);
        }
        if (lastCol >= cursor) gaps.Add((cursor, lastCol));

        foreach (var (gapFrom, gapTo) in gaps)
        {
            var starts = new List<int> { gapFrom };
            // A cut needs at least MinStillCols columns before it and after it. In gap (21,40)
            // with still columns 22, 25, 30 and 38, the cuts are 25 and 30, giving blocks 21-24,
            // 25-29 and 30-40.
            foreach (var c in stillCols.Where(c => c > gapFrom && c <= gapTo - MinStillCols + 1))
                if (c - starts[^1] >= MinStillCols) starts.Add(c);
            for (var i = 0; i < starts.Count; i++)
            {
                var from = starts[i];
                var to = i + 1 < starts.Count ? starts[i + 1] - 1 : gapTo;
                // The cut rules guarantee every segment is long enough, except when a whole gap is
                // shorter than MinStillCols; such a gap gets no block.
                if (to - from + 1 < MinStillCols) continue;
                plan.Fx.Add(new FxBlock(from, to, new ZALNOLIN.Core.Model.LightingEffectsConfig { FxRow = "Lighting Effects", Description = BlankFx }));
            }
        }

        plan.Summary.Add($"Conductor: {plan.Water.Count} water cues at level 0, {plan.Wave2Blocks.Count} wave stretches, {plan.SweepBlocks.Count} chorus line stretches, white lights");
    }

    /// <summary>
    /// Spans are sorted by start and joined when they begin within gap columns of the previous end.
    /// Math.Max stops a contained span from shortening the merged one; empty input gives an empty
    /// list.
    /// </summary>
    static List<(int From, int To)> Merge(IEnumerable<(int From, int To)> spans, int gap)
    {
        var merged = new List<(int From, int To)>();
        foreach (var (from, to) in spans.OrderBy(s => s.From))
        {
            if (merged.Count > 0 && from <= merged[^1].To + 1 + gap)
                merged[^1] = (merged[^1].From, Math.Max(merged[^1].To, to));
            else
                merged.Add((from, to));
        }
        return merged;
    }

    /// <summary>
    /// Single colours become null. A colour list is replaced by an empty list only when it exists,
    /// so an absent list stays null.
    /// </summary>
    static void ClearColors(ZALNOLIN.Core.Model.LightingEffectsConfig c)
    {
        c.SparkleBackground = null;
        c.SparkleBackgroundGradient = null;
        c.SparkleGlint1 = c.SparkleGlint2 = c.SparkleGlint3 = c.SparkleGlint4 = c.SparkleGlint5 = c.SparkleGlint6 = c.SparkleGlint7 = null;
        if (c.BounceColors is not null) c.BounceColors = new List<string>();
        c.BounceBackground = null;
        c.BounceBackgroundGradient = null;
        if (c.ScrollColors is not null) c.ScrollColors = new List<string>();
        c.FlashColor = null;
        c.GroupsColorA = c.GroupsColorB = c.GroupsColorLeft = c.GroupsColorRight = c.GroupsColorAll = null;
        if (c.GradientColors is not null) c.GradientColors = new List<string>();
    }
}
