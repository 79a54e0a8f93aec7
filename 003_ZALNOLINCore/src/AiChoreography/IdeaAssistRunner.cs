/*
 * Plans and applies automatic water and light choreography for a chosen column range of a show,
 * keeping Idea Assist within its share of the song. Dialog choices become planner options through
 * OptionsFor. Plan runs the planner on a slice of the song analysis, filters and tops up the
 * result, shifts it onto song columns and adds Wave 2 and Chorus Line blocks. Multi-stretch work
 * goes through PlanPieces to build PlannedSegment values, then through ApplySegments on the real
 * show or TryOutSegments on a copy. Every Apply both writes the plan and records its quarters and
 * factor, so later measurements see earlier stretches, and stretches must be applied in order.
 */
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Persistence;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Everything Idea Assist does below the dialog: turning the ticked choices into planner options,
/// planning a stretch (or several) of the song, and applying the result within the 40% of the song
/// Idea Assist may make.
/// </summary>
public static class IdeaAssistRunner
{
    /// <summary>
    /// The columns Idea Assist may still spend: its 40% of the whole song, less what it has already used.
    /// </summary>
    public static int RemainingCols(IdeaAssistReport report)
        => (int)Math.Clamp(((long)Math.Floor(0.4 * report.TotalCols)
                           - report.AiCols), 0L, MaxCols);

    /// <summary>No limit on the columns a selection may span.</summary>
    public const int MaxCols = int.MaxValue;

    /// <summary>The shortest stretch Idea Assist will work on, so its edits always have room to sit.</summary>
    /// <remarks>ZALNOLIN columns run 10 per second.</remarks>
    public const int MinCols = 50;

    /// <summary>The most stretches a selection is cut into.</summary>
    public const int MaxSegments = 4;

    /// <summary>The narrowest selection that may be cut into more than one stretch.</summary>
    /// <remarks>= 2 * <see cref="MinSegmentCols"/>.</remarks>
    public const int SegmentableCols = 2 * MinSegmentCols;

    /// <summary>The shortest a stretch may be made.</summary>
    public const int MinSegmentCols = 50;

    /// <summary>How many stretches a selection of <paramref name="clipCols"/> columns may be split into.</summary>
    public static int MaxSegmentsFor(int clipCols)
        => clipCols < SegmentableCols ? 1 : Math.Min(MaxSegments, clipCols / MinSegmentCols);

    /// <summary>What the user chose for a stretch in the Idea Assist dialog.</summary>
    public sealed record Choices
    {
        /// <summary>Choreograph the water.</summary>
        public bool Water { get; init; } = true;

        /// <summary>Choreograph the lights.</summary>
        public bool Lights { get; init; } = true;

        /// <summary>Colours and effects, as the standard writing method does them.</summary>
        public bool LightsStandard { get; init; } = true;

        /// <summary>LED and prop effects, as the module writing method does them.</summary>
        public bool LightsModuleFx { get; init; } = true;

        /// <summary>Which water units to use; <see cref="WaterIngredients.Smart"/> leaves the choice to the planner.</summary>
        public WaterIngredients Ingredients { get; init; } = WaterIngredients.Smart;

        /// <summary>The colours to use; empty uses the default set.</summary>
        public IReadOnlyList<string> LightColors { get; init; } = Array.Empty<string>();

        /// <summary>Use complementary colour pairs.</summary>
        public bool LightComplementary { get; init; }

        /// <summary>The LED and prop effect kinds to use; none ticked uses them all.</summary>
        public LightFxKinds FxKinds { get; init; }

        /// <summary>The advanced lighting pass on top of the standard lights.</summary>
        public bool AdvancedLighting { get; init; }

        /// <summary>How many of the song's voices may take advanced lighting, 25% by default.</summary>
        public double AdvancedShare { get; init; } = 0.25;

        /// <summary>How much of a chosen voice carries advanced lighting, 50% by default.</summary>
        public double AdvancedMix { get; init; } = 0.5;

        /// <summary>Avoid several rings lit at once.</summary>
        public bool AvoidPopIt { get; init; }

        /// <summary>The rings to use, only with <see cref="WaterIngredients.Rings"/>; none ticked uses every ring.</summary>
        public RingKinds RingKinds { get; init; }

        /// <summary>Only with <see cref="WaterIngredients.ChorusLine"/>: keep to the oscillating chorus effect.</summary>
        public bool ChorusOscillatingOnly { get; init; }

        /// <summary>How much it is asked to do.</summary>
        public double Creativity { get; init; } = 1.0;

        /// <summary>The seed behind the plan, so planning the same stretch again gives the same result.</summary>
        public int Seed { get; init; } = 1;

        /// <summary>Rework what is there (<c>true</c>) or only enhance it (<c>false</c>).</summary>
        public bool Rework { get; init; } = true;
    }

    /// <summary>A stretch of the song, first to last column, with its choices.</summary>
    public sealed record Segment(int First, int Last, Choices Choices);

    /// <summary>A stretch's plan with the options it was planned with, and how far the share rule cuts it.</summary>
    public sealed record PlannedSegment(ChoreographyPlan Plan, ChoreographyOptions Options, int First, int Last, double Factor = 1.0);

    /// <summary>A stretch with the seeds for its water and for its lights.</summary>
    public sealed record MixPiece(Segment Segment, int Seed, int LightSeed);

    /// <summary>
    /// Turns the ticked choices into what the planner is asked to do: without Smart only the ticked
    /// units may appear, and the chorus-line and waves blocks only where water is both wanted and chosen.
    /// </summary>
    public static ChoreographyOptions OptionsFor(Choices c)
    {
        // Smart hands the choice of units to the planner, and it turns off all the explicit unit
        // lists and requirements below.
        var quickChoreo = c.Ingredients.HasFlag(WaterIngredients.Smart);
        var wantsWater = c.Water;
        // Lights count as wanted only if at least one writing method is ticked, so Lights with
        // neither standard nor module effects plans no lights.
        var wantsLights = c.Lights && (c.LightsStandard || c.LightsModuleFx);
        // Wave and chorus blocks need water. With Smart they are always allowed; without it they
        // need their own ingredient flag.
        var allowWave = wantsWater && (quickChoreo || c.Ingredients.HasFlag(WaterIngredients.Wave));
        var allowChorus = wantsWater && (quickChoreo || c.Ingredients.HasFlag(WaterIngredients.ChorusLine));
        // Without Smart the ticked units are the only ones allowed; most of them are also required.
        HashSet<string>? waterUnits = null;
        // Stays empty with Smart, so the planner is never forced to place a unit.
        var required = new List<string>();
        if (!quickChoreo)
        {
            // An empty set here means no water unit is allowed until the ticks below add some.
            // That is different from the null left by Smart, which puts no limit on units.
            waterUnits = [];
            if (c.Ingredients.HasFlag(WaterIngredients.Rings))
            {
                var kinds = c.RingKinds;
                // With Rings ticked but no ring kind chosen, the four numbered rings are used, but
                // candelabras are not; they come only from their own tick. The set drops the
                // duplicates that the following lines would add.
                if (kinds is RingKinds.None) { waterUnits.Add("R1"); waterUnits.Add("R3"); waterUnits.Add("R4"); waterUnits.Add("R5"); }
                if (kinds.HasFlag(RingKinds.Ring1)) waterUnits.Add("R1");
                if (kinds.HasFlag(RingKinds.Ring3)) waterUnits.Add("R3");
                if (kinds.HasFlag(RingKinds.Ring4)) waterUnits.Add("R4");
                if (kinds.HasFlag(RingKinds.Ring5)) waterUnits.Add("R5");
                if (kinds.HasFlag(RingKinds.Candelabras)) waterUnits.Add("Ca");
            }
            // Helix allows both Hx and Sp, but only Hx is made required. Rings are allowed but
            // never required.
            if (c.Ingredients.HasFlag(WaterIngredients.Helix)) { waterUnits.Add("Hx"); waterUnits.Add("Sp"); required.Add("Hx"); }
            if (c.Ingredients.HasFlag(WaterIngredients.Doves)) { waterUnits.Add("Dv"); required.Add("Dv"); }
            if (c.Ingredients.HasFlag(WaterIngredients.Peacock)) { waterUnits.Add("Pk"); required.Add("Pk"); }
            if (c.Ingredients.HasFlag(WaterIngredients.Bazookas)) { waterUnits.Add("Bz"); required.Add("Bz"); }
            if (c.Ingredients.HasFlag(WaterIngredients.Sweeps)) { waterUnits.Add("Sw"); required.Add("Sw"); }
        }

        // Ingredients gains the Candelabra flag only when candelabras were ticked under Rings.
        // AllowedUnit reads that flag to keep "Ca" units after planning.
        var options = new ChoreographyOptions
        {
            WaterUnits = waterUnits,
            RequiredUnits = required,
            Style = ChoreographyStyleId.Blend,
            Seed = c.Seed,
            Water = wantsWater,
            Lights = wantsLights,
            Waves = allowWave && quickChoreo,
            SweepMotion = wantsWater && (quickChoreo || c.Ingredients.HasFlag(WaterIngredients.Sweeps)),
            ModuleFx = c.LightsModuleFx,
            FxKinds = c.LightsModuleFx ? (c.FxKinds is LightFxKinds.None ? LightFxKinds.All : c.FxKinds) : LightFxKinds.None,
            FxExplicit = c.LightsModuleFx && c.FxKinds is not LightFxKinds.None,
            LightColors = c.LightColors,
            ComplementaryColors = c.LightComplementary,
            AvoidPopIt = c.AvoidPopIt,
            AdvancedLighting = wantsLights && c.LightsStandard && c.AdvancedLighting,
            AdvancedShare = c.AdvancedShare,
            AdvancedMix = c.AdvancedMix,
            PreferChorusLine = quickChoreo && wantsWater,
            ReactToNotes = true,
            Intensity = c.Creativity,
            Ingredients = c.Ingredients | ((!quickChoreo && c.Ingredients.HasFlag(WaterIngredients.Rings) && c.RingKinds.HasFlag(RingKinds.Candelabras))
                ? WaterIngredients.Candelabra : WaterIngredients.None),
            RingKinds = !quickChoreo && c.Ingredients.HasFlag(WaterIngredients.Rings) ? c.RingKinds : RingKinds.None,
        };
        // The oscillating chorus effect only when asked for, with the chorus line ticked.
        options.ChorusEffect = wantsWater && !quickChoreo && c.ChorusOscillatingOnly
                && c.Ingredients.HasFlag(WaterIngredients.ChorusLine)
            ? AdvancedSweeps.SweepEffect.Legacy
            : null;

        // RequireWave and RequireChorusLine hold only without Smart: explicit ticks demand the
        // blocks, while Smart merely permits them.
        options.AllowWave2 = allowWave;
        options.AllowChorusLine = allowChorus;
        options.RequireWave = allowWave && !quickChoreo;
        options.RequireChorusLine = allowChorus && !quickChoreo;
        options.UseWave2AndChorusLine = allowWave || allowChorus;
        // Rework replaces what is in the stretch; otherwise the planner is asked to enhance the
        // existing choreography.
        options.Mode = c.Rework ? ChoreographyMode.CreateNew : ChoreographyMode.Enhance;
        return options;
    }

    /// <summary>
    /// <c>true</c> when <paramref name="unit"/> is one of the units the ticked ingredients allow.
    /// </summary>
    private static bool AllowedUnit(string unit, ChoreographyOptions options)
    {
        // Mirrors the unit list built in OptionsFor. Plan uses it to strip units the planner
        // produced anyway; any unit id not listed here is dropped.
        var ingredients = options.Ingredients;
        if (ingredients.HasFlag(WaterIngredients.Smart)) return true;
        var kinds = options.RingKinds;
        return unit switch
        {
            "R1" => ingredients.HasFlag(WaterIngredients.Rings) && (kinds is RingKinds.None || kinds.HasFlag(RingKinds.Ring1)),
            "R3" => ingredients.HasFlag(WaterIngredients.Rings) && (kinds is RingKinds.None || kinds.HasFlag(RingKinds.Ring3)),
            "R4" => ingredients.HasFlag(WaterIngredients.Rings) && (kinds is RingKinds.None || kinds.HasFlag(RingKinds.Ring4)),
            "R5" => ingredients.HasFlag(WaterIngredients.Rings) && (kinds is RingKinds.None || kinds.HasFlag(RingKinds.Ring5)),
            "Hx" or "Sp" => ingredients.HasFlag(WaterIngredients.Helix),
            "Dv" => ingredients.HasFlag(WaterIngredients.Doves),
            "Pk" => ingredients.HasFlag(WaterIngredients.Peacock),
            "Sw" => ingredients.HasFlag(WaterIngredients.Sweeps),
            "Ca" => ingredients.HasFlag(WaterIngredients.Candelabra),
            "Bz" => ingredients.HasFlag(WaterIngredients.Bazookas),
            _ => false,
        };
    }

    /// <summary>The options for a plain build without the dialog: Blend style, every block allowed.</summary>
    public static ChoreographyOptions OptionsFor(bool water, bool lights, double intensity, int seed, bool rework = true) =>
        new ChoreographyOptions
        {
            Style = ChoreographyStyleId.Blend,
            Seed = seed,
            Water = water,
            Lights = lights,
            Waves = true,
            SweepMotion = true,
            ModuleFx = true,
            Intensity = intensity,
            UseWave2AndChorusLine = true,
            Mode = rework ? ChoreographyMode.CreateNew : ChoreographyMode.Enhance,
        };

    /// <summary>
    /// <c>null</c> when the selection works, otherwise what is wrong with it; a selection may span
    /// at most <paramref name="maxCols"/> columns.
    /// </summary>
    public static string? CheckSelection(int firstCol, int lastCol, int totalCols, int maxCols = MaxCols)
    {
        // A reversed range gives zero or fewer columns and so fails the minimum check.
        var cols = lastCol - firstCol + 1;
        // The length limit is checked before the minimum and before the song bounds, so an
        // oversized selection always gets this message.
        if (cols > maxCols) return $"Only {ClockOf(maxCols)} of this song is left for Idea Assist (it can make {(int)Math.Round(0.4 * 100)}% of a song); you selected {ClockOf(cols)}.";
        if (cols < MinCols) return "Select at least 5 seconds of the timeline for Idea Assist to work on.";
        // The bounds are checked last. A range that is both too short and out of bounds reports
        // only the length.
        if (firstCol < 0 || lastCol >= totalCols) return "The selection runs past the end of the song.";
        return null;
    }

    /// <summary>A column count as a minutes:seconds clock.</summary>
    public static string ClockOf(int cols) => $"{cols / 600}:{cols / 10 % 60:D2}";

    /// <summary>
    /// <c>true</c> when the stretch <paramref name="firstCol"/>..<paramref name="lastCol"/> already has choreography.
    /// </summary>
    public static bool StretchHasChoreography(ExistingChoreography wholeSong, int firstCol, int lastCol) =>
        wholeSong.Slice(firstCol, lastCol).HasAny;

    /// <summary>
    /// Plans the stretch <paramref name="firstCol"/>..<paramref name="lastCol"/> of the whole-song <see cref="MusicAnalysis"/>,
    /// with its existing choreography cut to match, then moves the plan's columns back onto the song's
    /// timebase and adds the Wave 2 and Chorus Line blocks.
    /// </summary>
    public static ChoreographyPlan Plan(MusicAnalysis wholeSong, ExistingChoreography? existingWholeSong,
        ChoreographyOptions options, int firstCol, int lastCol, bool usesCyclone = false)
    {
        // The planner sees only the stretch. Its output columns start at 0 for firstCol until the
        // Offset below.
        var clip = wholeSong.Slice(firstCol, lastCol);
        // The existing chorus blocks in the stretch, in the stretch's own columns.
        options.ChorusBusy.Clear();
        // ChorusBusy is cleared first because options is mutable and may be reused, and repeated
        // calls would otherwise pile up entries. The last argument passes firstCol as the shift,
        // so the entries use the stretch's own columns.
        options.ChorusBusy.AddRange(SweepsGuard.ChorusBusy(existingWholeSong?.SweepBlocks, options.Mode == ChoreographyMode.CreateNew, firstCol, lastCol, firstCol));

        // The existing choreography is cut to the same range, so the planner and the enhancer
        // compare like with like.
        var existingClip = existingWholeSong?.Slice(firstCol, lastCol);
        // existingClip is null when the show has no existing choreography.
        var plan = ChoreographyPlanner.Plan(clip, options, usesCyclone, existingClip);

        // Without Smart the planner's output is only a proposal. Disallowed rows are removed, then
        // required units are added back.
        if (!options.Ingredients.HasFlag(WaterIngredients.Smart))
        {
            // Drop the units that were not ticked, and make sure the ticked ones appear.
            plan.Water.RemoveAll(w => !AllowedUnit(WaterPlanner.UnitIdOfRow(w.Row), options));
            // Sweeps are dropped entirely unless the Sweeps ingredient is ticked.
            if (!options.Ingredients.HasFlag(WaterIngredients.Sweeps))
                plan.Sweeps.Clear();
            // Each derived seed, like seed * 31 + 7 here, is fixed by options.Seed, so planning
            // the same stretch again reproduces the same water.
            if (options.Water)
                ChoreographyEnhancer.EnsureIngredients(plan.Water, clip, existingClip?.Water ?? [],
                    options.Ingredients, new Random(options.Seed * 31 + 7), options.ChorusBusy, options.RingKinds);
        }

        // Sweeps behind the stretches the water already keeps busy.
        if (options.Water && options.SweepMotion)
        {
            // The column ranges the new water occupies become sweep spans, so sweeps are planned
            // to run under the busy water.
            var busy = SweepsGuard.Busy(plan.Water, clip.Cols)
                .Select(r => new WaterSpan("Sw", r.Item1, r.Item2)).ToList();
            if (busy.Count > 0)
            {
                // Both freshly planned sweeps and the stretch's existing sweeps are handed to the
                // sweep planner as what is already there.
                var existing = (plan.Sweeps.Concat(existingClip?.Sweeps ?? [])).ToList();
                // Intensity is clamped for this planner; for example, creativity 2.0 plans sweeps
                // at 1.6 and 0.2 at 0.4.
                var sweepPlanner = new WaterPlanner(clip, ChoreographyStyles.Resolve(options),
                    Math.Clamp(options.Intensity, 0.4, 1.6), new Random(options.Seed * 53 + 11));
                plan.Sweeps.AddRange(sweepPlanner.PlanSweepsFor(busy, [], existing));
            }
        }

        // Ring side settings are applied only when some are given, and before the offset, while
        // columns are still stretch-relative.
        if (options.RingSides.Count > 0)
            RingSides.Apply(plan.Water, options.RingSides);

        // From here on the plan is on the song's own columns.
        plan.Offset(firstCol);

        // Block planning runs on whole-song columns and needs the plan already offset.
        if (options.UseWave2AndChorusLine && (options.AllowWave2 || options.AllowChorusLine))
        {
            // When water is planned, the stretch's old water is left out and the new water takes
            // its place, so the blocks see the song as it will be. Without water the existing
            // water is used unchanged.
            var waterClip = (options.Water
                ? (existingWholeSong?.Water.Where(w => w.Col < firstCol || w.Col > lastCol) ?? []).Concat(plan.Water)
                : existingWholeSong?.Water ?? new List<WaterEvent>()).ToList();
            // Wave 2 placement is judged against busy water across the whole song, not just the
            // stretch.
            var waveClip = SweepsGuard.Busy(waterClip, wholeSong.Cols);
            // Chorus-line heavy-water ranges are computed only when the chorus line is preferred,
            // which happens only with Smart and water; otherwise null.
            var chorusClip = options.PreferChorusLine && options.Water ? SweepsGuard.HeavyWater(waterClip, wholeSong.Cols, 4, 20) : null;
            var blocks = BlockPlanner.Plan(clip, firstCol, wholeSong.Cols, existingWholeSong,
                plan.Waves, options, ChoreographyStyles.Resolve(options),
                Math.Clamp(options.Intensity, 0.4, 1.6), new Random(options.Seed * 7919 + 13),
                plan.ChorusLineWanted, waveClip, chorusClip);
            // Block results are merged into the plan. Reconcile then adjusts it against the new
            // sweep blocks up to lastCol, and a summary is added.
            plan.Wave2Blocks.AddRange(blocks.Wave2);
            plan.SweepBlocks.AddRange(blocks.Sweeps);
            plan.ChorusLineWanted.AddRange(blocks.Taken);
            BlockPlanner.Reconcile(plan, blocks.Sweeps, lastCol);
            plan.AddBlockSummary();
        }

        return plan;
    }

    /// <summary>A private deep copy of <paramref name="show"/>, for changes that must not touch the original.</summary>
    public static Show CloneShow(Show show)
    {
        // The copy is made by writing the show to its file text and loading that text back, so the
        // trial gets new objects rather than references into the original.
        using var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ShowFileWriter.SaveToString(show)));
        return ShowFileReader.Load(ms);
    }

    /// <summary>
    /// <paramref name="plan"/> applied to a throwaway copy of <paramref name="show"/>, with its report.
    /// </summary>
    public static (Show Show, IdeaAssistReport Report) TryOut(Show show, ChoreographyPlan plan,
        ChoreographyOptions options, int firstCol, int lastCol)
    {
        // The trial uses the single-stretch quarter cap of 4 and an uncut factor. The caller's
        // show is never changed.
        var trial = CloneShow(show);
        Apply(trial, plan, options, firstCol, lastCol, 4, 1.0);
        return (trial, IdeaAssistTracker.Measure(trial));
    }

    /// <summary>
    /// Writes a finished <see cref="ChoreographyPlan"/> into the show and records Idea Assist's part in it,
    /// counting at most <paramref name="maxQuarters"/> quarters.
    /// </summary>
    public static ChoreographyApplier.ChoreographyApplyResult Apply(Show show, ChoreographyPlan plan,
        ChoreographyOptions options, int firstCol, int lastCol, int maxQuarters = 4, double factor = 1.0)
    {
        // The show is captured before the plan is written, so the check below sees the stretch as
        // the user left it.
        var existing = ExistingChoreography.Capture(show);
        // Whether the stretch already held choreography feeds the quarter count.
        var stretchHadChoreography = StretchHasChoreography(existing, firstCol, lastCol);
        var result = ChoreographyApplier.ApplyAll(show, plan, options, (firstCol, lastCol));
        // maxQuarters only lowers the count. ApplySegments passes 2 when there are several
        // stretches.
        var quarters = Math.Min(maxQuarters, Originality.IdeaAssistQuarters(options.Mode == ChoreographyMode.Enhance, stretchHadChoreography));
        // The record is written into the show itself, so a later Measure or Apply on the same show
        // counts this stretch.
        IdeaAssistTracker.Record(show, result.Changes, firstCol, lastCol,
            result.AddedWave2, result.AddedSweeps, null, quarters, factor);
        return result;
    }

    /// <summary>
    /// Plans each of <paramref name="segments"/> with its own seeds, derived from <paramref name="seed"/>
    /// and <paramref name="lightSeed"/>.
    /// </summary>
    public static List<PlannedSegment> PlanSegments(MusicAnalysis wholeSong, ExistingChoreography? existingWholeSong,
        IReadOnlyList<Segment> segments, int seed, double creativity, PersonalStyleProfile? personal = null, bool usesCyclone = false,
        Show? measureOn = null, int? lightSeed = null)
        => PlanPieces(wholeSong, existingWholeSong,
            segments.Select((s, i) => new MixPiece(s, seed + 977 * i, (lightSeed ?? seed) + 977 * i)).ToList(),
            creativity, personal, usesCyclone, measureOn);

    /// <summary>
    /// <paramref name="a"/> and <paramref name="b"/> laced together: the stretch is cut at the song's cut
    /// points, and the cuts take their choices from <paramref name="a"/> and <paramref name="b"/> in turn.
    /// </summary>
    public static List<IdeaAssistRunner.MixPiece> MixPieces(MusicAnalysis wholeSong,
        IReadOnlyList<MixPiece> a, IReadOnlyList<MixPiece> b, int first, int last)
    {
        // The piece covering the column, or the last one.
        IdeaAssistRunner.MixPiece At(IReadOnlyList<IdeaAssistRunner.MixPiece> look, int col)
            => look.FirstOrDefault(p => col >= p.Segment.First && col <= p.Segment.Last) ?? look[^1];
        // Cut points split the stretch. An empty list gives no pieces.
        var cuts = StageRunner.CutPoints(wholeSong, first, last);
        var result = new List<IdeaAssistRunner.MixPiece>();
        for (var i = 0; i < cuts.Count; i++)
        {
            // Each piece runs up to the column before the next cut, and the last one runs to last;
            // for example, cuts 100, 180, 260 with last 300 give 100–179, 180–259 and 260–300.
            var last1 = i + 1 < cuts.Count ? cuts[i + 1] - 1 : last;
            // Even-numbered cuts take their choices from a and odd-numbered ones from b. The piece
            // is picked by where the cut starts, or is the last piece when no piece covers it.
            var piece = At(i % 2 == 0 ? a : b, cuts[i]);
            // The piece keeps its seeds and choices; only its range is replaced by the cut.
            result.Add(piece with { Segment = piece.Segment with { First = cuts[i], Last = last1 } });
        }
        return result;
    }

    /// <summary>
    /// Plans <paramref name="pieces"/> one by one, each with its own seeds; a piece with a separate light
    /// seed takes its lights and effects from a second plan made with that seed. With ticked water
    /// ingredients the piece's factor is cut, and measured against a Smart plan on <paramref name="measureOn"/>.
    /// </summary>
    public static List<PlannedSegment> PlanPieces(MusicAnalysis wholeSong, ExistingChoreography? existingWholeSong,
        IReadOnlyList<MixPiece> pieces, double creativity, PersonalStyleProfile? personal = null, bool usesCyclone = false,
        Show? measureOn = null)
    {
        var result = new List<PlannedSegment>();
        // Pieces are planned independently, each against the same existing choreography, not
        // against one another's output.
        foreach (var (segment, seed, lightSeed) in pieces)
        {
            // The shared creativity and the piece's seed override whatever the choices carried.
            var options = OptionsFor(segment.Choices with { Seed = seed, Creativity = creativity });
            options.Personal = personal;
            var plan = Plan(wholeSong, existingWholeSong, options, segment.First, segment.Last, usesCyclone);
            // A second plan is made only when the light seed differs and lights are wanted. Water
            // and sweeps come from the first plan, and lights and effects from the second.
            if (lightSeed != seed && options.Lights)
            {
                var lightOptions = OptionsFor(segment.Choices with { Seed = lightSeed, Creativity = creativity });
                lightOptions.Personal = personal;
                var lightPlan = Plan(wholeSong, existingWholeSong, lightOptions, segment.First, segment.Last, usesCyclone);
                plan.Lights.Clear();
                plan.Lights.AddRange(lightPlan.Lights);
                plan.Fx.Clear();
                plan.Fx.AddRange(lightPlan.Fx);
            }
            // Smart plans and plans without water keep the full factor of 1.0.
            var factor = 1.0;
            if (options.Water && !options.Ingredients.HasFlag(WaterIngredients.Smart))
            {
                // Non-Smart water plans start at 0.95 even when there is no show to measure
                // against.
                factor = 0.95;
                // Compare the share this plan adds with what a Smart plan of the same stretch would add.
                if (measureOn is not null)
                {
                    // The Smart comparison resets every water-specific choice but keeps the seed
                    // and creativity, so only the ingredient picks differ.
                    var smartOptions = OptionsFor(segment.Choices with { Ingredients = WaterIngredients.Smart, RingKinds = RingKinds.None, ChorusOscillatingOnly = false, AvoidPopIt = false, Seed = seed, Creativity = creativity });
                    smartOptions.Personal = personal;
                    var smartPlan = Plan(wholeSong, existingWholeSong, smartOptions, segment.First, segment.Last, usesCyclone);
                    // Both shares are measured on separate copies of measureOn, so neither
                    // application affects the other.
                    var withAll = ShareAdded(measureOn, smartPlan, smartOptions, segment.First, segment.Last);
                    var withGiven = ShareAdded(measureOn, plan, options, segment.First, segment.Last);
                    // If the ticked plan adds more than Smart would, the factor shrinks in
                    // proportion; for example, Smart 0.10 and ticked 0.20 give 0.95 × 0.5 = 0.475.
                    // A near-zero ticked share leaves 0.95 and avoids dividing by zero.
                    if (withGiven > 1e-9) factor *= Math.Min(1.0, withAll / withGiven);
                }
            }
            result.Add(new PlannedSegment(plan, options, segment.First, segment.Last, factor));
        }
        return result;
    }

    /// <summary>
    /// The share of the song not made by the user once <paramref name="plan"/> is applied to a copy of
    /// <paramref name="show"/> with no earlier Idea Assist record.
    /// </summary>
    private static double ShareAdded(Show show, ChoreographyPlan plan, ChoreographyOptions options, int first, int last)
    {
        // Works on a copy, so measuring never changes the caller's show.
        var trial = CloneShow(show);
        // The earlier Idea Assist record is cleared, so the measured share comes from this plan
        // alone.
        trial.IdeaAssist = null;
        // Applied with the default cap of 4 quarters and factor 1.0, whatever the stretch will
        // later get.
        Apply(trial, plan, options, first, last);
        return IdeaAssistTracker.Measure(trial).NonUserShare;
    }

    /// <summary>
    /// Applies <paramref name="planned"/> to the show in order, and joins the results into one.
    /// </summary>
    public static ChoreographyApplier.ChoreographyApplyResult ApplySegments(
        Show show, IReadOnlyList<PlannedSegment> planned)
    {
        // Several stretches count at most two quarters each.
        var cap = planned.Count > 1 ? 2 : 4;
        // Stretches are applied in list order to the live show, and each sees what the previous
        // ones wrote.
        var results = planned.Select(p => Apply(show, p.Plan, p.Options, p.First, p.Last, cap, p.Factor)).ToList();
        // Changes and added blocks are concatenated. The before counts come from the first stretch
        // and the after counts from the last, so the result spans the whole run.
        return new ChoreographyApplier.ChoreographyApplyResult(
            results.SelectMany(r => r.Changes).ToList(),
            results[0].SweepsBefore, results[^1].SweepsAfter,
            results[0].Wave2Before, results[^1].Wave2After,
            results.SelectMany(r => r.AddedWave2).ToList(),
            results.SelectMany(r => r.AddedSweeps).ToList());
    }

    /// <summary>
    /// <paramref name="planned"/> applied to a throwaway copy of <paramref name="show"/>, with its report
    /// and what each stretch gave of the song's 40% (<see cref="AllowanceOf"/>).
    /// </summary>
    public static (Show Show, IdeaAssistReport Report, List<double> StretchShares)
        TryOutSegments(Show show, IReadOnlyList<PlannedSegment> planned)
    {
        // The trial copy gets the same per-stretch cap as ApplySegments, so its report matches
        // what applying for real would record.
        var trial = CloneShow(show);
        var cap = planned.Count > 1 ? 2 : 4;
        foreach (var p in planned)
            Apply(trial, p.Plan, p.Options, p.First, p.Last, cap, p.Factor);
        // The shares are measured on a separate copy of the original show, not on the trial.
        return (trial, IdeaAssistTracker.Measure(trial), AllowanceOf(show, planned));
    }

    /// <summary>
    /// What each stretch in <paramref name="planned"/> adds, applied in order to a copy of the show,
    /// as a part of the song's 40%.
    /// </summary>
    public static List<double> AllowanceOf(Show show, IReadOnlyList<PlannedSegment> planned)
    {
        // The record is cleared, so the first stretch's share starts from zero.
        var trial = CloneShow(show);
        trial.IdeaAssist = null;
        // Uses the same cap rule as ApplySegments and TryOutSegments.
        var cap = planned.Count > 1 ? 2 : 4;
        var shares = new List<double>();
        var before = 0.0;
        foreach (var p in planned)
        {
            Apply(trial, p.Plan, p.Options, p.First, p.Last, cap, p.Factor);
            var after = IdeaAssistTracker.Measure(trial).NonUserShare;
            // Each stretch's share is the growth in the non-user share, as a part of 0.4; for
            // example, 0.08 then 0.14 give 0.2 and 0.15. A drop is reported as 0 rather than a
            // negative part.
            shares.Add(Math.Max(0.0, after - before) / 0.4);
            // before carries forward, so stretches applied later are measured only by their own
            // additions.
            before = after;
        }
        return shares;
    }
}
