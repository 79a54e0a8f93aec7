/*
 * Builds a ChoreographyPlan from a music analysis in a fixed order: water, then lights, then
 * waves, then the optional paired Wave 2 and Chorus Line blocks, and finally the summary lines.
 * The water step always runs, even with Water off, because its scenes and spans are what the light
 * and wave planners work from. Each planner gets its own Random seeded from one master Random.
 * That master is drawn only for branches that run, so switching Lights on or off changes the seed
 * the wave planner receives. In extend mode, each layer that already has content is enhanced
 * instead of replaced, and an EnhanceReport collects what changed.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.AiChoreography;

public static class ChoreographyPlanner
{
    public static ChoreographyPlan Plan(
        MusicAnalysis analysis, ChoreographyOptions options,
        bool usesCyclone = false, ExistingChoreography? existing = null)
    {
        var style = ChoreographyStyles.Resolve(options);
        // Out-of-range intensity is pulled to the nearest bound, so 2.0 becomes 1.6 and 0.1
        // becomes 0.4.
        double intensity = Math.Clamp(options.Intensity, 0.4, 1.6);
        var plan = new ChoreographyPlan();
        var rng = new Random(options.Seed);

        // Extend mode only counts when an existing choreography with some content is supplied;
        // otherwise every layer below is planned fresh. The three per-layer flags then choose,
        // layer by layer, between enhancing and creating.
        bool extend = options.Mode == ChoreographyMode.Enhance
                      && existing is not null && existing.HasAny;
        bool waterStands = extend && existing!.HasWater;
        bool lightsStand = extend && existing!.HasLights;
        bool wavesStand = extend && existing!.HasWaves;

        var report = new EnhanceReport();
        // These are the column intervals where sweep work is ruled out. A non-empty caller list is
        // always used, and a partial analysis also uses the caller list even when it is empty.
        // Otherwise the intervals come from the existing sweep blocks across columns 0 to Cols-1.
        var busy = options.ChorusBusy.Count > 0 || analysis.IsPartial
            ? options.ChorusBusy.ToList()
            : SweepsGuard.ChorusBusy(
                existing?.SweepBlocks, options.Mode == ChoreographyMode.CreateNew,
                0, analysis.Cols - 1, 0);

        IReadOnlyList<SceneChange> scenes;
        IReadOnlyList<WaterSpan> spans;
        WaterPlanner? waterPlanner = null;

        if (waterStands)
        {
            // The enhancer's scenes, spans and both-sweep wishes are kept whatever the Water
            // option. Only its level events are dropped when Water is off.
            var w = ChoreographyEnhancer.EnhanceWater(
                existing!.Water, analysis, style, intensity,
                new Random(rng.Next()), options.Water, report, busy, options.WaterUnits);
            if (options.Water) plan.Water.AddRange(w.Events);
            scenes = w.Scenes;
            spans = w.Spans;

            // Both-sweep wishes follow the timeline. This holds even when Water is
            // off, so unticking Water alone never changes the choreography.
            plan.ChorusLineWanted.AddRange(w.BothSweeps);

            if (options.Water && options.SweepMotion)
            {
                // Sweep motion is planned only for spans on the "Sw" unit, and it takes the
                // existing sweep commands into account.
                var wp = new WaterPlanner(analysis, style, intensity, new Random(rng.Next()));
                var sweeps = wp.PlanSweepsFor(spans.Where(s => s.Unit == "Sw").ToList(),
                                              scenes, existing!.Sweeps);
                plan.Sweeps.AddRange(sweeps);
                report.SweepCommandsAdded = sweeps.Count;
            }
        }
        else
        {
            // The planner's properties must be set before Plan() runs, because Plan() fills the
            // Events, Sweeps, Scenes, Spans and BothSweepsWanted that are read afterwards.
            waterPlanner = new WaterPlanner(analysis, style, intensity, new Random(rng.Next()));
            waterPlanner.SweepsForbidden = busy;
            waterPlanner.ReactToNotes = options.ReactToNotes;
            waterPlanner.AllowedUnits = options.WaterUnits;
            waterPlanner.RequiredUnits = options.RequiredUnits;
            waterPlanner.Plan();
            if (options.Water) plan.Water.AddRange(waterPlanner.Events);
            // Busy intervals are cut out of the water events only after those events are in
            // plan.Water. Cut works on the plan's list, not on the planner's events.
            if (options.Water)
                foreach (var iv in busy) SweepsGuard.Cut(plan.Water, iv.Item1, iv.Item2);
            if (options.Water && options.SweepMotion) plan.Sweeps.AddRange(waterPlanner.Sweeps);
            scenes = waterPlanner.Scenes;
            spans = waterPlanner.Spans;
            plan.ChorusLineWanted.AddRange(waterPlanner.BothSweepsWanted);
        }

        LightPlanner? lightPlanner = null;
        if (options.Lights)
        {
            lightPlanner = new LightPlanner(analysis, style, intensity, new Random(rng.Next()),
                options.LightColors, options.ComplementaryColors, options.FxKinds,
                options.FxExplicit,
                options.AdvancedLighting ? Math.Clamp(options.AdvancedShare, 0, 0.5) : 0,
                Math.Clamp(options.AdvancedMix, 0, 1));
            // Lights are told a water peak exists when water is being produced now or already
            // stands on the timeline.
            bool havePeak = options.Water || waterStands;

            if (lightsStand)
                plan.Lights.AddRange(lightPlanner.Enhance(existing!.Lights, existing.FxSpans,
                    spans, havePeak, options.ModuleFx, report));
            else
                plan.Lights.AddRange(lightPlanner.Plan(scenes, spans, havePeak, options.ModuleFx));

            // Fx is read only after Enhance or Plan has run on this light planner.
            plan.Fx.AddRange(lightPlanner.Fx);
        }

        WavePlanner? wavePlanner = null;
        if (options.Waves)
        {
            wavePlanner = new WavePlanner(analysis, style, intensity, new Random(rng.Next()));
            if (wavesStand)
            {
                // With waves already present, the existing waves are kept and counted, and only
                // additions are planned around them and the existing wave control columns.
                report.KeptWaves = existing!.Waves.Count;
                report.WavesAdded = wavePlanner.PlanAdditions(scenes, existing.Waves, existing.WaveCtlCols);
                report.HoldsBroken = wavePlanner.HoldsBroken;
            }
            else
            {
                wavePlanner.Plan(scenes);
            }
            plan.Waves.AddRange(wavePlanner.Blocks);
        }

        // ---- the trademark pattern: Wave 2 and Chorus Line, paired ------- //
        if (options.UseWave2AndChorusLine && !analysis.IsPartial)
        {
            // With Water off, the existing water (or an empty list) stands in as the occupied
            // water, and the busy intervals are derived from that copy.
            var busyWater = options.Water ? plan.Water : (existing?.Water ?? new List<WaterEvent>());
            var occWater = busyWater.ToList();
            var ivList = SweepsGuard.Busy(occWater, analysis.Cols);

            List<(int Start, int End)>? chorusHeavy = null;
            // Chorus-heavy intervals are only computed when Chorus Line is preferred and water is
            // being produced; otherwise null is passed.
            if (options.PreferChorusLine && options.Water)
                chorusHeavy = SweepsGuard.HeavyWater(occWater, analysis.Cols);

            // This Random is seeded straight from options.Seed instead of the master Random, so
            // block placement does not shift when other layers are toggled. For example, Seed 2
            // gives 2 * 7919 + 13 = 15851.
            var placed = BlockPlanner.Plan(analysis, 0, analysis.Cols,
                existing, plan.Waves, options, style, intensity,
                new Random(options.Seed * 7919 + 13),
                plan.ChorusLineWanted, ivList, chorusHeavy);

            plan.Wave2Blocks.AddRange(placed.Wave2);
            plan.SweepBlocks.AddRange(placed.Sweeps);
            // The block planner's taken wishes are appended after the water stage's wishes, so
            // ChorusLineWanted can hold both.
            plan.ChorusLineWanted.AddRange(placed.Taken);

            // Reconcile runs only after the placed Wave 2 and sweep blocks are already in the
            // plan.
            BlockPlanner.Reconcile(plan,
                placed.Sweeps, int.MaxValue / 2);
            plan.AddBlockSummary();
        }

        string sweeper = usesCyclone ? "Cyclone" : "Doves";

        // A Bpm of zero or less is reported as no steady pulse.
        plan.Summary.Add(analysis.Bpm > 0
            ? $"Tempo about {analysis.Bpm:0} BPM, {analysis.BeatCols.Length} beats found"
            : "No steady pulse found; timing follows the sections");
        // Sections are counted per Kind, using the lowercased enum name. For example, two sections
        // of one kind and three of another give "5 sections: 2 …, 3 …".
        plan.Summary.Add("" +
            $"{analysis.Sections.Count} sections: " +
            string.Join(", ", analysis.Sections
                .GroupBy(s => s.Kind).Select(g => $"{g.Count()} {g.Key.ToString().ToLowerInvariant()}")));

        if (extend)
        {
            plan.Summary.Add("Improved what was already on the timeline:");
            foreach (var line in report.Lines()) plan.Summary.Add("  " + line);
            // In extend mode, layers that had nothing before get an extra line saying they were
            // created from scratch.
            if (options.Lights && lightPlanner is not null && !lightsStand)
                plan.Summary.Add($"  Lights were empty, so {lightPlanner.MomentCount} colour moments were created");
            if (options.Water && !waterStands && waterPlanner is not null)
                plan.Summary.Add($"  Water was empty, so {waterPlanner.Scenes.Count} scenes were created " +
                                 $"({waterPlanner.HelixFeatures} Helix, {waterPlanner.DovesFeatures} {sweeper} features)");
        }
        else
        {
            if (options.Water && waterPlanner is not null)
                plan.Summary.Add($"{waterPlanner.Scenes.Count} water scenes, {plan.Water.Count} level changes; " +
                                 $"Helix featured {waterPlanner.HelixFeatures}x, {sweeper} featured {waterPlanner.DovesFeatures}x");
            if (options.Lights && lightPlanner is not null)
            {
                // FX are grouped by description with "AI " removed. For example, three FX
                // described "AI Chase" become "3 Chase"; an empty result prints "none".
                string fx = string.Join(", ", plan.Fx
                    .Select(f => f.Config.Description?.Replace("AI ", "")).Select(x => x!)
                    .GroupBy(x => x).Select(g => $"{g.Count()} {g.Key}"));
                plan.Summary.Add($"{lightPlanner.MomentCount} colour moments, {plan.Fx.Count} of them Module FX " +
                                 $"({(fx.Length > 0 ? fx : "none")}), {plan.Lights.Count} colour cells");
            }
            if (options.Water && options.SweepMotion)
                plan.Summary.Add($"{plan.Sweeps.Count} sweep motion commands (speed, direction, distance)");
            if (options.Waves && wavePlanner is not null)
                plan.Summary.Add($"{wavePlanner.Gestures} wave gestures, {plan.Waves.Count} wave blocks");
        }

        return plan;
    }
}
