/*
 * Reviews an existing choreography against a music analysis and turns what it finds into placed
 * coaching notes and a list of praise, and offers three undoable fixes: lengthening short water
 * changes, zeroing idle sweep speed and brightening very dark colors. Review runs per-section
 * pacing checks first, then whole-show checks built on a few shared helpers: Runs turns a
 * per-column test into merged stretches, and WaveHolds finds held waves. Counts taken between
 * groups of checks decide which praise lines apply, and a final pass gives each note its own
 * anchor column. Each fix edits the show grid through a ChangeSetBuilder and records one undo
 * entry only when something changed.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Finds what is worth changing in what you already made: lights so dark the water hides
/// them, water paired with no light, a wave buried under too much water, a long stretch of
/// the song with nothing going on.
///
/// Every note says what is wrong and what to try.
/// </summary>
public static class CoachEngine
{
    /// <summary>
    /// Longer note texts are cut when the final notes are built, keeping the first 319 characters
    /// plus an ellipsis, so a cut note is exactly this long.
    /// </summary>
    public const int MaxNoteLength = 320;

    /// <summary>
    /// Palette colors never count as very dark, even when their brightest channel is under the cut;
    /// the lookup ignores letter case.
    /// </summary>
    private static readonly HashSet<string> DefaultPalette = new(StringComparer.OrdinalIgnoreCase)
    { "#000000", "#FF0000", "#FFA500", "#FFFF00", "#00FF00", "#0000FF", "#8B00FF",
      "#EE82EE", "#FF00FF", "#00FFFF", "#F5276C", "#00FF7F", "#90EE90", "#FFCC99",
      "#FFFFFF", "#FFE4B5" };

    /// <summary>A lit color that is not a palette default and whose brightest channel
    /// is under 55%.</summary>
    internal static bool IsVeryDark(string hex) =>
        hex.Length == 7 &&
        !LightColor.IsBlack(hex) &&
        !DefaultPalette.Contains(hex) &&
        ValueOf(hex) < 0.55;

    /// <summary>
    /// Columns are tenths of a second throughout, so 10 columns is one second and 600 is one
    /// minute. Checks run in a fixed order, and counts of notes taken between groups feed the
    /// praise at the end.
    /// </summary>
    public static CoachReview Review(MusicAnalysis analysis, ExistingChoreography existing)
    {
        // Dark marks the dark-color notes; Scope is passed through to each CoachNote unchanged.
        // Notes are collected unsorted and are placed only at the end.
        var notes = new List<(int First, int Last, string Text, bool Dark, int Scope)>();
        int cols = analysis.Cols;
        // Returns an empty review when there is nothing to coach or the song is shorter than 100
        // columns (10 seconds).
        if (!existing.HasAny || cols < 100)
            return new CoachReview(new List<CoachNote>(), 0, 0, new List<string>());

        // combos counts sections long enough to judge (at least 8 seconds); cleanCombos counts
        // those that drew no note; pairedCombos counts those that have both water and lights.
        int combos = 0, cleanCombos = 0, pairedCombos = 0;
        // Sections under 60 columns (6 seconds) are dropped. When none are left, the whole song is
        // judged as one section.
        var sections = analysis.Sections.Count > 0
            ? analysis.Sections.Where(s => s.EndCol - s.StartCol >= 60).ToList()
            : new List<MusicSection> { new(0, cols - 1, SectionKind.Verse, analysis.MeanEnergy(0, cols - 1), 0, 1) };
        if (sections.Count == 0)
            sections = new List<MusicSection> { new(0, cols - 1, SectionKind.Verse, analysis.MeanEnergy(0, cols - 1), 0, 1) };
        foreach (var section in sections)
        {
            int first = section.StartCol;
            // Clamped so that a section running past the end is judged only up to the last column.
            int last = Math.Min(cols - 1, section.EndCol);
            int before = notes.Count;
            var slice = existing.Slice(first, last);
            // Clamped to at least one column so the rates below never divide by zero.
            double sectionMinutes = Math.Max(last - first + 1, 1) / 600.0;
            double seconds = (last - first + 1) / 10.0;
            double meanEnergy = analysis.MeanEnergy(first, last);
            // && binds tighter than ||, so a part counts as calm when the tempo is known and under
            // 100, or when its mean energy is under 0.3. A part can be both calm and energetic.
            bool calm = analysis.Bpm > 0 && analysis.Bpm < 100 || meanEnergy < 0.3;
            bool energetic = analysis.Bpm >= 125 || meanEnergy >= 0.65;

            // Light changes per minute of this part; module changes less than a second
            // apart count as one.
            int changeBlocks = 0;
            int changeLast = int.MinValue;
            // Only counts a module change when it lands more than 10 columns after the last
            // counted one. Example: changes at 0, 5, 12 and 30 count as three, because 5 is within
            // 10 of 0.
            foreach (int c in slice.Lights.Where(l => l.Row.StartsWith("Module ", StringComparison.Ordinal))
                         .Select(l => l.Col).Distinct().OrderBy(c => c))
                if ((long)c - changeLast > 10) { changeBlocks++; changeLast = c; }
            // Each effect span counts as one more change.
            double lightRate = (changeBlocks + slice.FxSpans.Count) / sectionMinutes;
            // Several water rows changing in the same column count as a single change.
            int waterChanges = slice.Water.Select(w => w.Col).Distinct().Count();
            double waterRate = waterChanges / sectionMinutes;

            // 80/600 minutes is 8 seconds. Example: a calm 30-second part (0.5 minutes) with 20
            // change blocks and 4 effect spans gives (20+4)/0.5 = 48 changes a minute, which is
            // over 40, so it gets a note.
            if (calm && sectionMinutes >= (80 / 600.0) && (lightRate > 40 || slice.FxSpans.Count / sectionMinutes > 10))
                notes.Add((first, last,
                    $"This part is quiet and slower, but the lights change about {lightRate:0} times a minute. A lot of flashing can pull attention from the music; longer holds or slower fades may let it breathe."
                , false, 2));
            else if (sectionMinutes >= (80 / 600.0) && lightRate > 60)
            {
                // Parts that are not calm get a note only at the higher limit of 60 changes a
                // minute.
                notes.Add((first, last,
                    $"The lights change about {lightRate:0} times a minute here, which is very busy. Fewer, longer color moments would make it calmer, if that is what you want."
                , false, 2));
            }

            // Only one of these three water notes can be added per section. The calm case is
            // checked last, so a part that is both calm and energetic is judged as energetic.
            if (energetic && sectionMinutes >= (80 / 600.0) && slice.HasWater && waterRate < 25)
                notes.Add((first, last,
                    $"This is a high-energy part of the song, but there is very little water movement ({waterChanges} change{(waterChanges == 1 ? "" : "s")} in {seconds:0} seconds). More fixtures changing with the beat would match its energy."
                , false, 1));
            else if (energetic && sectionMinutes >= (80 / 600.0) && !slice.HasWater)
                notes.Add((first, last,
                    "This part of the song is high energy, but there is no water here."
                , false, 1));
            else if (calm && sectionMinutes >= (80 / 600.0) && waterRate > 150)
                notes.Add((first, last,
                    $"The water changes about {waterRate:0} times a minute under a calm part of the song. Fewer, bigger moves may suit it better."
                , false, 1));

            // Water with no light cannot be seen: a spray is invisible with all the
            // lights off.
            if (sectionMinutes >= (100 / 600.0) && slice.HasWater && !slice.HasLights)
                notes.Add((first, last,
                    "There is water here but no lighting. Light is what makes the spray visible."
                , false, 3));
            // Lights without water only get a note when the part has some energy (a mean of 0.4 or
            // more).
            if (sectionMinutes >= (100 / 600.0) && slice.HasLights && !slice.HasWater && meanEnergy >= 0.4)
                notes.Add((first, last,
                    "There are lights here but no water."
                , false, 3));
            // 100/600 minutes is 10 seconds, so these pairing checks skip shorter sections.
            if (sectionMinutes >= (100 / 600.0) && !slice.HasWater && !slice.HasLights && meanEnergy >= 0.55)
                notes.Add((first, last,
                    "Nothing is happening in this loud part of the song. It may be a good place for something to stand out."
                , false, 3));

            // Judged after all of this section's notes, so a section counts as clean only when
            // none of the checks above added a note for it.
            if (sectionMinutes >= (80 / 600.0))
            {
                combos++;
                if (notes.Count == before) cleanCombos++;
                if (slice.HasWater && slice.HasLights) pairedCombos++;
            }
        }

        // Very dark module colors, grouped into stretches, one note per stretch.
        var lights = existing.Lights.Where(l => l.Row.StartsWith("Module ", StringComparison.Ordinal) &&
            !l.Row.Contains('-') && !LightColor.IsBlack(l.Hex)).ToList();
        // Only lit module colors on rows without a hyphen are checked, and each one is judged on
        // its own by IsVeryDark.
        var dark = lights.Where(l => IsVeryDark(l.Hex)).ToList();
        int darkCount = dark.Count;
        int raise = 0;
        if (darkCount > 0)
        {
            var weakest = dark.Select(l => RaisePercent(l.Hex)).Where(p => p > 0).OrderBy(p => p).ToList();
            // Uses the median of the positive raise percents, rounded to a multiple of 5 and at
            // least 10. Example: raises of 12, 18 and 25 take 18, and 18/5 = 3.6 rounds to 4,
            // giving 20. When no dark color gains anything, 20 is used.
            raise = weakest.Count > 0 ? Math.Max(10, (int)Math.Round(weakest[weakest.Count / 2] / 5.0) * 5) : 20;

            var runs = new List<(int First, int Last, int Count)>();
            var ordered = dark.OrderBy(l => l.Col).ToList();
            // Chains dark colors into stretches. A color joins the current stretch when it is
            // within 30 columns of that stretch's last color, and each stretch reaches 10 columns
            // past its last color.
            for (int i = 0; i < ordered.Count;)
            {
                int first = ordered[i].Col, end = first;
                int j = i;
                while (j + 1 < ordered.Count && ordered[j + 1].Col - end <= 30)
                { j++; end = ordered[j].Col; }
                runs.Add((first, Math.Min(cols - 1, end + 10), j - i + 1));
                i = j + 1;
            }
            foreach (var (first, end, darkHere) in runs)
            {
                // The count of all lit module colors in the stretch, so the note can give the dark
                // share.
                int dirHere = lights.Count(l => l.Col >= first && l.Col <= end);
                // More than a little of it: a couple of dark colors among many bright
                // ones is a color choice.
                if (darkHere < 2 || darkHere * 100 / Math.Max(1, dirHere) < 25) continue;
                // Example: 3 dark colors among 10 lit ones is 30%, which passes the 25% cut, so
                // the stretch gets a note.
                notes.Add((first, end,
                    $"{darkHere} of the {dirHere} colors here are very dark. Light has to carry through the water, and a dark color hardly shows on the spray. Bringing them up about {raise}% would help.",
                    Dark: true, Scope: 2));
            }
        }

        // Marks where the per-unit water checks begin, so that unitNotes can count only the notes
        // that follow.
        int unitNotesStart = notes.Count;
        // Events for each row are sorted by column so that Level can stop at the first event past
        // the column it is asked about.
        var waterGroups = existing.Water.GroupBy(w => w.Row).ToDictionary(g => g.Key, g => g.OrderBy(e => e.Col).ToList());
        var lightGroups = existing.Lights.GroupBy(l => l.Row).ToDictionary(g => g.Key, g => g.OrderBy(e => e.Col).ToList());

        // Returns the level of the row's latest water event at or before the column, or 0 when the
        // row has none yet.
        int Level(string row, int col)
        {
            if (!waterGroups.TryGetValue(row, out var row2)) return 0;
            int level = 0;
            foreach (var e in row2) { if (e.Col > col) break; level = e.Level; }
            return level;
        }

        bool Up(string row, int col) => Level(row, col) > 0;

        // Samples every second column, merges stretches that are up to 10 columns apart, and keeps
        // only those at least 15 columns (1.5 seconds) long.
        foreach (var (first, end) in Runs(cols, 2, c =>
            Up("Sweeps -> A", c) && Up("Sweeps -> B", c), minCols: 15, gap: 10))
            notes.Add((first, end,
                "Both Sweeps (A and B) are up at the same time here. That is a lot of water spray; one side at a time, or the Chorus Line effects, usually look cleaner."
            , false, 1));

        foreach (var (first, end) in Runs(cols, 2, c =>
        {
            // A ring counts as up when either of its sides is up, so the most this count can reach
            // is 3.
            int count = new[] { "Ring 1", "Ring 3", "Candelabra" }
                .Count(r => Up(r + " -> A", c) || Up(r + " -> B", c));
            return (Up("Sweeps -> A", c) || Up("Sweeps -> B", c)) && count >= 3;
        }, minCols: 20, gap: 15))
            notes.Add((first, end,
                "The Sweeps are up with three or more rings here. Sweeps plus that many rings throws a lot of spray; fewer rings under the Sweeps usually looks cleaner."
            , false, 1));

        // && binds tighter than ||, so the test holds when Ring 1 has both sides up or when Ring 3
        // has both sides up.
        foreach (var (first, end) in Runs(cols, 2, c =>
            Up("Ring 1 -> A", c) && Up("Ring 1 -> B", c) || Up("Ring 3 -> A", c) && Up("Ring 3 -> B", c),
            minCols: 30, gap: 20))
            notes.Add((first, end,
                "Ring 1 or Ring 3 has both sides (A and B) up at the same time for a while here. Both sides together is a lot of water; it works best used sparingly."
            , false, 1));

        foreach (var (first, end) in Runs(cols, 2, c =>
        {
            // Example: the Sweeps (2), Ring 1 and Ring 3 (1.5 each) and the Candelabra (1) make
            // exactly 6, which does not pass; adding Ring 4 (0.5) gives 6.5, which does.
            double load = SprayLoad(Up, c);
            return load > 6;
        }, minCols: 40, gap: 20))
            notes.Add((first, end,
                $"A lot of water is up at once for about {(end - first + 1) / 10.0:0} seconds. Keeping things moving, with fixtures coming and going, usually looks better than a lot of water sitting up.",
                false, 1));

        // Water changes that hold for less than a second, grouped into stretches.
        var shortWater = new List<(int First, int Last)>();
        // A strip is an on-change that the next event on the same row replaces less than 10
        // columns later. It is stored as the span from the change up to one column before the next
        // event.
        foreach (var track in waterGroups.Values)
            for (int i = 0; i + 1 < track.Count; i++)
                if (track[i].Level > 0 && track[i + 1].Col - track[i].Col < 10)
                    shortWater.Add((track[i].Col, track[i + 1].Col - 1));
        // Stores the exact span of each short-water note, so the final pass can flag those notes
        // for the Adjust fix.
        var shortWaterRuns = new HashSet<(int, int)>();
        // Sorting orders strips by first column, then by last, which the grouping below depends
        // on.
        shortWater.Sort();
        for (int i = 0; i < shortWater.Count;)
        {
            int j = i;
            int end = shortWater[i].Last;
            // A strip joins the group when it starts within 30 columns of the furthest end reached
            // so far.
            while (j + 1 < shortWater.Count && shortWater[j + 1].First - end <= 30)
            {
                j++;
                end = Math.Max(end, shortWater[j].Last);
            }
            int count = j - i + 1;
            string text = count == 1
                ? "A water change here holds for less than 1 second (it shows yellow). The valves need about a second to bring the water to full height. Adjust gives it that time."
                : $"{count} water changes here hold for less than 1 second (they show yellow). The valves need about a second to bring the water to full height. Adjust gives each of them that time.";
            notes.Add((shortWater[i].First, end, text, false, 1));
            shortWaterRuns.Add((shortWater[i].First, end));
            i = j + 1;
        }

        // Only holds of more than 30 columns (3 seconds) get a note. A wave that is brought up and
        // never taken down forms no hold.
        foreach (var (first, end) in WaveHolds(existing.Waves, cols))
            if (end - first > 30)
                notes.Add((first, end,
                    $"The wave is left on for about {(end - first) / 10.0:0} seconds. After roughly 3 seconds it helps to do something with it, such as a wave off from the center out."
                , false, 1));

        // Three or more rings, sweeps or candelabra below level 3 close together.
        var weak = existing.Water
            .Where(w => w.Level > 0 && w.Level < 3 &&
                (w.Row.StartsWith("Ring ", StringComparison.Ordinal) ||
                 w.Row.StartsWith("Sweeps", StringComparison.Ordinal) ||
                 w.Row.StartsWith("Candelabra", StringComparison.Ordinal)))
            .OrderBy(w => w.Col).ToList();
        // Chains weak levels that each fall within 150 columns (15 seconds) of the one before. A
        // chain needs three or more to get a note, and the note runs one second past the last of
        // them.
        for (int i = 0; i < weak.Count;)
        {
            int j = i;
            while (j + 1 < weak.Count && weak[j + 1].Col - weak[j].Col <= 150) j++;
            if (j - i + 1 >= 3)
                notes.Add((weak[i].Col, weak[j].Col + 10,
                    $"{j - i + 1} rings, sweeps or candelabra are set below level 3 here, which can look weak from the audience. Level 3 or higher usually looks better."
                , false, 1));
            i = j + 1;
        }

        if (existing.SweepBlocks.Count > 0)
        {
            // Computed once and reused for every sweep block tested below.
            var busy = SweepsGuard.Busy(existing.Water, cols);
            foreach (var block in existing.SweepBlocks.Where(b => SweepsGuard.Overlaps(busy, b.StartCol, b.EndCol)))
                notes.Add((block.StartCol, block.EndCol,
                    "The Sweeps water and a Chorus Line effect overlap here. They are meant to run one at a time."
                , false, 1));
        }

        // minCols 101 keeps only stretches longer than 10 seconds.
        foreach (var (first, end) in Runs(cols, 2, c => Up("Helix", c), minCols: 101, gap: 10))
            notes.Add((first, end,
                $"The Helix is up for about {(end - first + 1) / 10.0:0} seconds here. It makes a moment stand out, and it loses that when it stays up this long. Under 10 seconds usually works better."
            , false, 1));

        if (lightGroups.TryGetValue("Peacock Lights", out var peacockLights))
        {
            // Uses the latest Peacock Lights event at or before the column; it reads as off before
            // any event.
            bool PeacockLitAt(int col)
            {
                bool on = false;
                foreach (var e in peacockLights)
                {
                    if (e.Col > col) break;
                    // A fade counts as lit when its starting color is lit.
                    on = !LightColor.IsBlack(e.Hex) || (e.FromHex != null && !LightColor.IsBlack(e.FromHex));
                }
                return on;
            }
            foreach (var (first, end) in Runs(cols, 2, c => PeacockLitAt(c) && !Up("Peacock", c),
                         minCols: 20, gap: 10))
                notes.Add((first, end,
                    "The Peacock lights are on here, but the Peacock is not up. The lights have no water to light. Either bring the Peacock up, or turn the Peacock lights off."
                , false, 3));
        }

        var stopMotionRuns = new HashSet<(int, int)>();
        // holds is true for a speed turned on with no Sweeps coming, and false for motion left on
        // through a long gap, and it picks which text is shown.
        foreach (var (first, last, _, holds) in SweepMotionProblems(existing, cols))
        {
            notes.Add((first, last,
                holds
                    ? "The sweep motion is turned on here, but no Sweeps are up, and none come up within the next 3 seconds. Unless they are coming soon, the motion has nothing to move."
                    : "The sweep motion is still on, but the Sweeps are off. If it is not being used, or the Sweeps are not coming back within about 5 seconds, set the Speed to 0 to turn the motion off."
            , false, 1));
            // Stores the exact span, so the final pass can flag the note for the stop-motion fix.
            stopMotionRuns.Add((first, last));
        }

        // Counts the notes from the per-unit water checks onward; none of them may exist for the
        // clean-water praise.
        int unitNotes = notes.Count - unitNotesStart;

        double durationSeconds = cols / 10.0;
        bool usedFeature = false, usedWaves = false;
        // Checked only for songs of at least 60 seconds, and the notes point at the section with
        // the highest energy.
        if (durationSeconds >= 60)
        {
            var biggest = sections.OrderByDescending(s => s.Energy).First();
            int first = biggest.StartCol;
            int last = Math.Min(cols - 1, biggest.EndCol);
            if (existing.HasWater)
            {
                var units = existing.Water
                    .Where(e => e.Level > 0)
                    .Select(e => WaterPlanner.UnitIdOfRow(e.Row))
                    .Where(u => u != null)
                    .ToHashSet();
                // Only unit ids of rows whose water goes up at some point are counted.
                usedFeature = units.Contains("Hx") || units.Contains("Dv") || units.Contains("Pk");
                usedWaves = existing.Waves.Count > 0 || existing.WaveCtlCols.Count > 0 || existing.Wave2Blocks.Count > 0;
                if (!usedFeature) notes.Add((first, last,
                    "The Helix, Doves and Peacock are not used anywhere in the song. They are the fixtures that make a moment stand out; this loudest part may be a good place for one."
                    , false, 1));
                if (!usedWaves) notes.Add((first, last,
                    "There are no waves anywhere in the song. A wave can mark a change in the music; this loudest part is one place to try one."
                    , false, 1));
            }
        }

        int lightsOutBefore = notes.Count;
        if (existing.HasLights)
        {
            // Events of Module 1 to Module 7, each sorted by column. LightsOut reads each module
            // as black before its first event.
            var moduleRows = Enumerable.Range(1, 7).Select(m => existing.Lights
                .Where(l => l.Row == $"Module {m}").OrderBy(l => l.Col).ToList()).ToList();
            bool LightsOut(int c)
            {
                foreach (var module in moduleRows)
                {
                    string hex = "#000000";
                    foreach (var e in module) { if (e.Col > c) break; hex = e.Hex; }
                    if (!LightColor.IsBlack(hex)) return false;
                }
                return true;
            }
            // The first column of any lit module color, or -1 when no module is ever lit.
            int firstLit = existing.Lights.Where(l => l.Row.StartsWith("Module ", StringComparison.Ordinal) && !l.Row.Contains('-') && !LightColor.IsBlack(l.Hex))
                .Select(l => l.Col).DefaultIfEmpty(-1).Min();
            int lastLit = -1;
            // The end of a lit color is the column of that module's next event, or the last column
            // when nothing follows it. lastLit keeps the latest such end.
            foreach (var module in moduleRows)
                for (int k = 0; k < module.Count; k++)
                    if (!LightColor.IsBlack(module[k].Hex))
                        lastLit = Math.Max(lastLit, k + 1 < module.Count ? module[k + 1].Col : cols - 1);
            // Only stretches strictly between the first and last lit moments get a note, so a dark
            // opening or ending is not reported. minCols 11 needs more than a second of dark.
            if (firstLit >= 0)
                foreach (var (first, end) in Runs(cols, 2, LightsOut, minCols: 11, gap: 4))
                    if (first > firstLit && end < lastLit)
                        notes.Add((first, end,
                            $"All the lights are off here for about {(end - first + 1) / 10.0:0.#} seconds. Water without light disappears; if the dark is on purpose, ignore this, otherwise a color would keep the water visible.",
                            false, 2));
        }

        int lightsOutNotes = notes.Count - lightsOutBefore;
        int waveBefore = notes.Count;

        var activeWaves = new List<(int First, int Last, string Side)>();
        foreach (var w in existing.Waves)
        {
            string a1 = w.Config.Action1.Group ?? "", a2 = w.Config.Action2.Group ?? "";
            // The pattern binds only to a2, so a wave is side A when its first action targets
            // all-a and its second action is empty or also all-a; side B works the same way, and
            // anything else has no side.
            string side = (a1 == "all-a" && a2 is "" or "all-a") ? "A"
                        : (a1 == "all-b" && a2 is "" or "all-b") ? "B" : "";
            // Each placed wave covers the columns from where it starts through its length.
            activeWaves.Add((w.Col, w.Col + ExistingChoreography.WaveLength(w.Config) - 1, side));
        }
        foreach (var (first, end) in WaveHolds(existing.Waves, cols))
            activeWaves.Add((first, end, ""));
        foreach (var block in existing.Wave2Blocks)
        {
            const int SideAModules = 85;
            const int SideBModules = 42;
            // A block is side A when its mask has no bits outside SideAModules, side B when it has
            // none outside SideBModules, and has no side otherwise.
            string side = (block.ModuleMask & ~SideAModules) == 0 ? "A" : (block.ModuleMask & ~SideBModules) == 0 ? "B" : "";
            activeWaves.Add((block.StartCol, block.OccupiedEndCol, side));
        }

        if (activeWaves.Count > 0)
        {
            foreach (var (first, end) in Runs(cols, 2, c =>
            {
                var at = activeWaves.Where(w => c >= w.First && c <= w.Last).ToList();
                if (at.Count == 0) return false;
                bool sweeps = Up("Sweeps -> A", c) || Up("Sweeps -> B", c);
                string[] rings = { "Ring 1", "Ring 3", "Candelabra" };
                int ringsUp = rings.Count(r => Up(r + " -> A", c) || Up(r + " -> B", c));
                // Without the Sweeps, all three of Ring 1, Ring 3 and the Candelabra have to be up
                // for the column to count.
                if (!sweeps && ringsUp <= 2) return false;
                // Water on one side only leaves the other side free for a wave there.
                bool noB = rings.All(r => !Up(r + " -> B", c));
                bool noA = rings.All(r => !Up(r + " -> A", c));
                // Excused only when, with no Sweeps up, all the water is on one side and every
                // wave active here is on the other side.
                if (!sweeps && ((noB && at.All(w => w.Side == "B")) || (noA && at.All(w => w.Side == "A")))) return false;
                return true;
            }, minCols: 10, gap: 10))
            {
                bool UpInRun(string unit)
                {
                    // Samples every second column, the same as Runs, to find which units come up
                    // anywhere in the stretch.
                    for (int col = first; col <= end; col += 2)
                        if (Up(unit + " -> A", col) || Up(unit + " -> B", col)) return true;
                    return false;
                }
                bool sweepsInRun = UpInRun("Sweeps");
                var crowded = new[] { ("Ring 1", "Ring 1"), ("Ring 3", "Ring 3"), ("Candelabra", "the candelabras") }
                    .Where(r => UpInRun(r.Item1)).Select(r => r.Item2).ToList();
                string text;
                // The Sweeps text takes priority, and the crowded list is used only when no Sweeps
                // come up in the stretch.
                if (sweepsInRun)
                    text = "The wave is hard to see here. The Sweeps are up, and they throw a lot of scatter that hides it. To get this look, try the Oscillating effect in Chorus Line instead, which sweeps without the scatter over the wave.";
                else
                {
                    // Two names are joined with "and"; all three are spelled out in a fixed
                    // phrase.
                    string list = crowded.Count == 3 ? "Ring 1, Ring 3 and the candelabras" : string.Join(" and ", crowded);
                    text = $"The wave is hard to see here. {char.ToUpper(list[0])}{list.Substring(1)} are all up with it, and that much water hides the wave. Fewer would help; water on just one side, with the wave filling in the other side, also works.";
                }
                notes.Add((first, end, text, false, 1));
            }
        }

        int waveNotes = notes.Count - waveBefore;

        var liked = new List<string>();
        // Integer percent. Example: 3 clean sections out of 5 gives 60, which is enough for this
        // praise.
        if (combos > 0 && cleanCombos * 100 / combos >= 60)
            liked.Add("Your choreography matches the energy of the music. It gets busier in the big moments and calmer in the quiet ones, which makes the show feel made for this song.");

        if (existing.HasWater && unitNotes == 0 && waveNotes == 0)
            liked.Add("Your water looks clean. You did not stack too many fixtures at once, so each one can be seen.");

        // Needs at least two judged sections, with 70% or more of them having both water and
        // lights.
        bool paired = combos > 1 && existing.HasWater && existing.HasLights && pairedCombos * 100 / combos >= 70;
        bool lit = existing.HasLights && lightsOutNotes == 0;
        if (paired && lit)
            liked.Add("Your lighting is well timed. It stays with the water through the song and never drops out in the middle, so the spray is visible from start to finish.");
        else if (paired)
            liked.Add("Your lighting is well timed. You paired water with light through most of the song, and light is what makes the spray visible.");
        else if (lit)
            liked.Add("Your lighting is well timed. You kept the lights on through the middle of the song, so the water stays visible.");

        if (existing.HasLights && darkCount == 0)
            liked.Add("Your color choices are strong. They are bright enough to carry through the water, so the audience will see them.");

        if (usedFeature)
            liked.Add("You used the Helix, Doves or Peacock. These fixtures make a moment stand out, and using them shows real thought.");

        if (usedWaves)
            liked.Add("You used waves to mark changes in the music. They add movement that the audience will enjoy.");

        // Orders notes by start and then end, which decides which note gets first claim on an
        // anchor column.
        var sorted = notes.OrderBy(f => f.First).ThenBy(f => f.Last).ToList();

        var used = new HashSet<int>();
        var final = new List<CoachNote>();
        foreach (var (first, last, text, darkColors, scope) in sorted)
        {
            // Each note gets a unique anchor column. It starts at the note's first column, steps
            // forward through its span while the column is taken, and falls back to one past the
            // highest anchor used. Example: three notes spanning 100 to 150 land at 100, 101 and
            // 102.
            int pos = Math.Max(0, first);
            while (used.Contains(pos) && pos <= Math.Max(first, last)) pos++;
            if (used.Contains(pos)) pos = used.Max() + 1;
            used.Add(pos);
            final.Add(new CoachNote
            {
                Col = pos,
                First = Math.Max(0, first),
                Last = Math.Min(cols - 1, Math.Max(first, last)),
                Text = text.Length > CoachEngine.MaxNoteLength ? text.Substring(0, 319) + "…" : text,
                Highlighted = true, DarkColors = darkColors, Scope = scope,
                ShortWater = shortWaterRuns.Contains((first, last)),
                StopMotion = stopMotionRuns.Contains((first, last)),
            });
        }

        return new CoachReview(final, darkCount, raise, liked);
    }

    /// <summary>
    /// Moves the change that follows a water change holding for less than a second out
    /// to a full second after it. Where another change is in the way, the strip is
    /// counted as a conflict and left alone.
    /// </summary>
    public static (int Strips, int Conflicts) LengthenShortWater(Show show, UndoHistory history, int firstCol = 0, int lastCol = int.MaxValue)
    {
        // The on-change column is what firstCol and lastCol filter on; the change after it is what
        // moves.
        var builder = new ChangeSetBuilder(show);
        var tracker = show.IdeaAssist;
        int fixedStrips = 0, conflicts = 0;
        foreach (var unit in ChoreographyApplier.AllWaterRows)
        {
            if (!show.Grid.TryGetValue(unit, out var cells)) continue;
            // Only columns holding a water value are listed, sorted, so cols[i + 1] is the next
            // water change on the row.
            var cols = cells.Where(k => k.Value.Water is not null).Select(k => k.Key).OrderBy(c => c).ToList();
            for (int i = 0; i + 1 < cols.Count; i++)
            {
                int col = cols[i], next = cols[i + 1];
                if (col < firstCol || col > lastCol) continue;
                // Skips entries that are not on-changes (null or not above zero) and any change
                // that already holds for at least 10 columns.
                if (cells[col].Water is not > 0 || next - col >= 10) continue;
                // Example: on at 100 and off at 104, with the next change at 130, moves the off
                // from 104 to 110.
                int newCol = col + 10;
                bool nextIsWater = cells[next].Water is > 0;
                // No room: past the end of the show, the change after next sits at or
                // before the new column, or it would follow an "on" change by under a second.
                if (newCol >= show.TotalCols || (i + 2 < cols.Count && (cols[i + 2] <= newCol || (nextIsWater && cols[i + 2] - newCol < 10))))
                {
                    conflicts++; continue;
                }
                // Both cells are tracked before any edit, so the recorded change set covers both
                // the vacated cell and the new one.
                builder.Track(unit, next);
                builder.Track(unit, newCol);
                var source = cells[next];
                var dest = show.GetOrCreateCell(unit, newCol);
                dest.Water = source.Water;
                source.Water = null;
                show.RemoveCellIfEmpty(unit, next, source);
                // When the idea assist knew the moved cell, its entry moves with it and is
                // re-signed for the new position.
                if (tracker is not null && tracker.Cells.Remove((unit, next), out _))
                    tracker.Cells[(unit, newCol)] = IdeaAssistTracker.Signature(unit, dest);
                // Keeps the list in step with the grid, so the next pass checks room against the
                // moved change.
                cols[i + 1] = newCol;
                fixedStrips++;
            }
        }
        // Nothing is recorded when no strip moved, so a run that changes nothing adds no undo
        // step.
        if (fixedStrips > 0) history.Record("coach", "Coach • lengthen short water", builder.Build());
        return (fixedStrips, conflicts);
    }

    /// <summary>
    /// Stretches where the sweep motion is on with no Sweeps to move: a gap of more than
    /// five seconds without Sweeps while the speed is still on a second into it, or a
    /// speed turned on with no Sweeps within the next three seconds. Col is the Speed
    /// cell to set to 0.
    /// </summary>
    internal static List<(int first, int last, int col, bool holds)> SweepMotionProblems(ExistingChoreography existing, int cols)
    {
        var motion = new List<(int first, int last, int col, bool holds)>();
        // With no speed events there is no motion to report.
        if (existing.Sweeps.Count == 0) return motion;

        var water = existing.Water
            .GroupBy(w => w.Row).ToDictionary(g => g.Key, g => g.OrderBy(e => e.Col).ToList());
        var blocks = existing.SweepBlocks;
        bool SweepUp(string row, int col)
        {
            if (!water.TryGetValue(row, out var track)) return false;
            int level = 0;
            foreach (var e in track) { if (e.Col > col) break; level = e.Level; }
            return level > 0;
        }
        // Sweep blocks count as Sweeps being up, so a Chorus Line effect in use never makes a gap.
        bool SweepsUp(int col) => SweepUp("Sweeps -> A", col) || SweepUp("Sweeps -> B", col) ||
            blocks.Any(b => col >= b.StartCol && col <= b.EndCol);

        // The latest speed at or before a column.
        var speeds = existing.Sweeps.OrderBy(s => s.Col).ToList();
        // Returns the latest speed at or before the column, or 0 before the first speed event.
        int SpeedAt(int col)
        {
            int level = 0;
            foreach (var e in speeds) { if (e.Col > col) return level; level = e.Speed; }
            return level;
        }

        // Walks each stretch without Sweeps. A stretch is reported when it is not at the show
        // start, runs for at least 10 columns with the speed still on at 10 columns in, and is
        // longer than 50 columns. The note covers at most the first 50 columns, and the Speed cell
        // at 10 columns in is the one to zero.
        for (int c = 0; c < cols;)
        {
            if (SweepsUp(c)) { c++; continue; }
            int start = c;
            while (c + 1 < cols && !SweepsUp(c + 1)) c++;
            bool moving = start + 10 <= c && SpeedAt(start + 10) > 0;
            if (start > 0 && moving && c - start + 1 > 50)
                motion.Add((start, Math.Min(c, start + 50), start + 10, false));
            c++;
        }

        // Starts at 0, so a first speed event that is above zero counts as the speed turning on.
        int previous = 0;
        foreach (var e in speeds)
        {
            // Example: the speed goes from 0 to 4 at column 200 and the Sweeps first come up at
            // 260; none of columns 200 to 230 has Sweeps, so the span 200 to 230 is reported.
            if (e.Speed > 0 && previous == 0)
                if (!Enumerable.Range(e.Col, 31).Any(j => j < cols && SweepsUp(j)))
                    motion.Add((e.Col, Math.Min(cols - 1, e.Col + 30), e.Col, true));
            previous = e.Speed;
        }
        return motion;
    }

    /// <summary>
    /// Sets the Speed to 0 at every sweep motion problem SweepMotionProblems finds
    /// within the given columns.
    /// </summary>
    public static int StopSweepMotion(Show show, UndoHistory history, int firstCol = 0, int lastCol = int.MaxValue)
    {
        // Takes a fresh capture, so the problems match the show as it is now.
        var existing = ExistingChoreography.Capture(show);
        var builder = new ChangeSetBuilder(show);
        int fixedProblems = 0;
        foreach (var (first, last, col, _) in SweepMotionProblems(existing, show.TotalCols))
        {
            // Only problems whose whole span lies inside the range are fixed.
            if (first < firstCol || last > lastCol) continue;
            builder.Track("Speed", col);
            show.GetOrCreateCell("Speed", col).SweepSpeed = 0;
            fixedProblems++;
        }
        if (fixedProblems > 0) history.Record("coach", "Coach • stop sweep motion", builder.Build());
        return fixedProblems;
    }

    /// <summary>
    /// Brightens every very-dark color across every fixture row within the given columns.
    /// Idea assist cells that were still as the idea assist left them are re-stamped
    /// rather than turned into human edits.
    /// </summary>
    public static int BrightenDarkColors(Show show, UndoHistory history, int firstCol = 0, int lastCol = int.MaxValue)
    {
        var builder = new ChangeSetBuilder(show);
        var tracker = show.IdeaAssist;
        var restamp = new List<(string row, int col, int signature)>();
        int edited = 0;

        // Covers the seven modules plus the Peacock, Spout/Helix and Dove light rows set up in the
        // static constructor.
        foreach (var row in BrightenRows)
        {
            if (!show.Grid.TryGetValue(row, out var cells)) continue;
            foreach (var (col, data) in cells.ToList())
            {
                if (col < firstCol || col > lastCol) continue;
                // A cell is edited when its solid color, the start of its gradient or the end of
                // its gradient is very dark; within it, only the dark parts change.
                bool veryDark = data.Color is { } c && IsVeryDark(c)
                    || data.GradientData is { } g && (IsVeryDark(g.StartColor) || IsVeryDark(g.EndColor));
                if (!veryDark) continue;

                // Taken before brightening, so it tells whether the cell was still as
                // the idea assist left it.
                int signature = IdeaAssistTracker.Signature(row, data);
                // The cell was as the idea assist left it when the tracker's stored signature
                // matches the signature taken before the edit.
                bool wasAlive = tracker is not null && tracker.Cells.TryGetValue((row, col), out var was) && was == signature;

                builder.Track(row, col);
                if (data.Color is { } direct && IsVeryDark(direct)) data.Color = Brightened(direct);
                if (data.GradientData is { } gradient)
                {
                    if (IsVeryDark(gradient.StartColor)) gradient.StartColor = Brightened(gradient.StartColor);
                    if (IsVeryDark(gradient.EndColor)) gradient.EndColor = Brightened(gradient.EndColor);
                }
                if (wasAlive) restamp.Add((row, col, signature));
                edited++;
            }
        }

        // Returns before recording anything, so a range with no dark color adds no undo step.
        if (edited == 0) return 0;
        // Re-signed after all the edits, so these cells still match the tracker and keep counting
        // as idea assist output.
        foreach (var (row, col, _) in restamp)
            if (show.Grid.TryGetValue(row, out var cells) && cells.TryGetValue(col, out var data) && tracker is not null)
                tracker.Cells[(row, col)] = IdeaAssistTracker.Signature(row, data);

        history.Record("coach", "Coach • brighten dark colors", builder.Build());
        return edited;
    }

    /// <summary>
    /// Tests every step columns and extends each raw stretch by step-1 so that it covers the
    /// skipped columns. Stretches up to gap columns apart are merged, and only those of at least
    /// minCols columns are kept. Example: step 2 with the test true at 10 through 20 gives the
    /// stretch 10 to 21.
    /// </summary>
    private static List<(int First, int Last)> Runs(int cols, int step, Func<int, bool> test,
        int minCols, int gap)
    {
        var raw = new List<(int First, int Last)>();
        int? runStart = null, runLast = null;
        for (int c = 0; c < cols; c += step)
        {
            if (test(c)) { runStart ??= c; runLast = c; }
            else if (runStart is not null) { raw.Add((runStart.Value, runLast!.Value + step - 1)); runStart = null; }
        }
        // A stretch still open at the end is closed at the last column.
        if (runStart is not null) raw.Add((runStart.Value, Math.Min(cols - 1, runLast!.Value + step - 1)));

        var merged = new List<(int First, int Last)>();
        foreach (var r in raw)
        {
            // Merging compares against the merged list's last entry, so a chain of close stretches
            // becomes one.
            if (merged.Count > 0 && r.First - merged[^1].Last <= gap)
                merged[^1] = (merged[^1].First, r.Last);
            else
                merged.Add(r);
        }
        return merged.Where(r => r.Last - r.First + 1 >= minCols).ToList();
    }

    /// <summary>
    /// How much spray a column's water throws: Ring 1 and Ring 3 count 1.5 each, Ring 4
    /// and Ring 5 0.5 each, the Candelabra 1 and the Sweeps 2.
    /// </summary>
    private static double SprayLoad(Func<string, int, bool> up, int col)
    {
        double load = 0;
        foreach (var r in new[] { "Ring 1", "Ring 3" })
            if (up(r + " -> A", col) || up(r + " -> B", col)) load += 1.5;
        foreach (var r in new[] { "Ring 4", "Ring 5" })
            if (up(r + " -> A", col) || up(r + " -> B", col)) load += 0.5;
        if (up("Candelabra -> A", col) || up("Candelabra -> B", col)) load += 1;
        if (up("Sweeps -> A", col) || up("Sweeps -> B", col)) load += 2;
        return load;
    }

    private static List<(int First, int Last)> WaveHolds(IReadOnlyList<WavePlacement> waves, int cols)
    {
        var mask = new List<(int First, int Last)>();
        int? holdFrom = null;
        // Pairs the first up action with the next down action. A wave with both up and down
        // actions is skipped, and further up actions while a hold is open keep its start.
        foreach (var w in waves.OrderBy(w => w.Col))
        {
            var actions = new[] { w.Config.Action1.Action, w.Config.Action2.Action };
            bool up = actions.Any(a => a is "all-on" or "wave-hold");
            bool down = actions.Any(a => a is "all-off" or "wave-remove");
            if (up && down) continue;
            if (up) holdFrom ??= w.Col;
            else if (down && holdFrom is not null) { mask.Add((holdFrom.Value, w.Col)); holdFrom = null; }
        }
        return mask;
    }

    private static double ValueOf(string hex)
    {
        // The HSV value: the brightest channel over 255. Malformed text reads as 0. Example: a
        // brightest channel of 128 gives about 0.50, under the 0.55 cut.
        if (hex.Length != 7 || !LightColor.TryParse(hex, out int r, out int g, out int b)) return 0;
        return Math.Max(r, Math.Max(g, b)) / 255.0;
    }

    /// <summary>
    /// Example: a value of 0.30 brightens to 0.56, a raise of 26.
    /// </summary>
    private static int RaisePercent(string hex) =>
        (int)Math.Round((ValueOf(Brightened(hex)) - ValueOf(hex)) * 100);

    internal static string Brightened(string hex)
    {
        if (hex.Length != 7 || !LightColor.TryParse(hex, out int r, out int g, out int b))
            return hex;
        LightColor.ToHsv(r, g, b, out double h, out double s, out double v);
        // Adds 0.25 to the value with a floor of 0.56 and a cap of 1, keeping hue and saturation.
        // Example: 0.20 becomes 0.56 and 0.50 becomes 0.75.
        v = Math.Min(1.0, Math.Max(v + 0.25, 0.56));
        LightColor.FromHsv(h, s, v, out r, out g, out b);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Filled once by the static constructor and read by BrightenDarkColors.
    /// </summary>
    private static readonly string[] BrightenRows;

    static CoachEngine()
    {
        // Module 1 to Module 7, followed by five other light rows, for twelve rows in all.
        var rows = Enumerable.Range(1, 7).Select(i => $"Module {i}").ToList();
        rows.Add("Peacock Lights");
        rows.Add("Spout/Helix Left");
        rows.Add("Spout/Helix Right");
        rows.Add("Dove Left");
        rows.Add("Dove Right");
        BrightenRows = rows.ToArray();
    }
}
