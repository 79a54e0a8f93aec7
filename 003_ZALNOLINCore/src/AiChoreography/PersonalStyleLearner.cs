/*
 * Measures the designer's own hand-written cues in an opened show as a StyleMeasurement, and
 * counts which generated cells and blocks were kept, modified or removed in a
 * PersonalStyleProfile. A cell or block counts as generated only while its current signature still
 * equals the one stored in the show's IdeaAssist data, so Measure reads everything else as manual.
 * Each metric is filled only when its own count passes a threshold, and the whole read is dropped
 * below MinCues. LearnFromEdits changes the show's IdeaAssist maps and settled sets as it counts.
 * Learn runs it before measuring; AnalyzeOpenedSong measures only songs the profile reports as
 * needing analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Reads an opened design the way the composition rules do and
/// keeps only the relationships (<see cref="StyleMeasurement"/>).</summary>
public static class PersonalStyleLearner
{
    /// <summary>Below this a read says as much about the song as about the
    /// designer.</summary>
    public const int MinCues = 60;

    /// <summary>Keep outcomes settle after this many minutes of age.</summary>
    private const double SettleMinutes = 30d;

    private static readonly string[] TrackedWaterRows = ChoreographyApplier.AllWaterRows;

    /// <summary>Category for one landmark. Water units split per unit.
    /// Null = a landmark nobody decides.</summary>
    public static string? Category(string row)
    {
        // Water rows are checked first and grouped by their unit id, so each unit gets its own
        // "water:" category; a water row with no unit returns null and is never counted.
        if (ChoreographyApplier.AllWaterRows.Contains(row))
        {
            var unit = WaterPlanner.UnitIdOfRow(row);
            return unit == null ? null : "water:" + unit;
        }
        if (ChoreographyApplier.ModuleRows.Contains(row)) return "lights";
        if (ChoreographyApplier.AccentRows.Contains(row)) return "accents";
        if (row == "Speed" || row == "Direction" || row == "Distance") return "sweepmotion";
        if (row == "Wave") return "wave";
        if (row == "Lighting Effects") return "fx";
        return null;
    }

    /// <summary>A cell is a generator land iff its signature is in the land's
    /// maps.</summary>
    private static bool IsGenerated(IdeaAssistData? d, string row, int col,
                                    CellData? cell)
    {
        if (d == null) return false;
        // Signature 0 never counts as generated; SettleCell treats 0 as a removed cell. Otherwise
        // the cell must match at the same (row, col) in either Cells or AiCells.
        int sig = IdeaAssistTracker.Signature(row, cell);
        return sig != 0 && (d.Cells.TryGetValue((row, col), out int g) && g == sig
                            || d.AiCells.TryGetValue((row, col), out int a) && a == sig);
    }

    /// <summary>
    /// Blocks match by id and signature in Blocks or AiBlocks, the same two-map rule as for cells.
    /// </summary>
    private static bool IsGenerated(IdeaAssistData? d, Guid id, int sig)
        => d != null && (d.Blocks.TryGetValue(id, out int og) && og == sig
                         || d.AiBlocks.TryGetValue(id, out int a) && a == sig);

    /// <summary>Measures an opened song. Returns null when there is not enough
    /// to say, counted in cues (MinCues).</summary>
    public static StyleMeasurement? Measure(Show show, string songKey, DateTime utc)
    {
        int cols = show.TotalCols;
        // 600 columns make one minute, so a show under a minute yields nothing. For example, 1800
        // columns gives Minutes = 3.
        if (cols < 600) return null;
        double minutes = cols / 600d;
        var idea = show.IdeaAssist;

        var m = new StyleMeasurement { Song = songKey, Utc = utc, Minutes = minutes };
        int cues = 0;

        // Water, from levels. A level held from one script onto the next stays
        // one thing; a repeated state is not a second change.
        var levels = new Dictionary<string, int[]>();
        int waterCues = 0, waterChanges = 0;
        foreach (string row in TrackedWaterRows)
        {
            if (!show.Grid.TryGetValue(row, out var cells)) continue;
            // Only manual cells that carry a water value, ordered by column, shape the level line.
            var assigned = cells
                .Where(kv => kv.Value.Water is { } && IsManual(row, kv.Key, kv.Value))
                .OrderBy(kv => kv.Key).ToList();
            if (assigned.Count == 0) continue;
            waterCues += assigned.Count;
            // Each level holds from its column until the next assigned column, and the line is 0
            // before the first cue. With 10 columns and cues at 2 (level 5) and 6 (level 0),
            // columns 0–1 are 0, columns 2–5 are 5 and columns 6–9 are 0.
            var levelline = new int[cols];
            int over = 0, lastEnd = 0;
            foreach (var (col, cell) in assigned)
            {
                // Clamping keeps out-of-range columns inside the array: a cue at or past the end
                // fills nothing.
                int from = Math.Clamp(col, 0, cols);
                for (int x = lastEnd; x < from; x++) levelline[x] = over;
                if (col == assigned[0].Key || (cell.Water ?? 0) != over) waterChanges++;
                over = cell.Water ?? 0;
                lastEnd = Math.Max(lastEnd, from);
            }
            for (int x = lastEnd; x < cols; x++) levelline[x] = over;
            levels[row] = levelline;
        }
        cues += waterCues;

        // The water metrics need at least 20 manual water cues; below that they stay unset.
        if (waterCues >= 20)
        {
            double lit = 0;
            var share = new Dictionary<string, double>();
            foreach (string unit in WaterPlanner.UnitIds)
            {
                int n = 0;
                var ties = WaterPlanner.RowsOfUnit(unit).Where(levels.ContainsKey)
                    .Select(r => levels[r]).ToList();
                if (ties.Count == 0) { share[unit] = 0; continue; }
                // n counts the columns where the unit is lit, and lit sums n over all units.
                // MeanFixtures is therefore the average number of lit units per column: two units
                // each lit for half the show give 1.0.
                for (int x = 0; x < cols; x++)
                {
                    // A unit is lit when any of its rows is lit.
                    if (ties.Any(r => r[x] > 0)) n++;
                }
                lit += n;
                share[unit] = (double)n / cols;
            }
            m.MeanFixtures = lit / cols;
            m.WaterChangesPerMin = waterChanges / minutes;
            // The three shares are read by unit id from the per-unit dictionary.
            m.HelixShare = share["Hx"];
            m.DovesShare = share["Dv"];
            m.PeacockShare = share["Pk"];
        }

        // Tone: the colour of each hand-written module light; a gradient
        // start counts its end colour.
        var accents = new List<(int Col, string Row, string Hex)>();
        foreach (string row in ChoreographyApplier.ModuleRows)
        {
            if (!show.Grid.TryGetValue(row, out var cells)) continue;
            foreach (var (col, cell) in cells)
            {
                if (!IsManual(row, col, cell)) continue;
                // A gradient start with a non-empty end colour contributes that end colour;
                // otherwise the cell's own colour is used.
                string? hex = cell.GradientStart && cell.GradientData is { EndColor.Length: > 0 } g
                    ? g.EndColor
                    : cell.Color;
                if (string.IsNullOrEmpty(hex)) continue;
                // Upper-casing makes the same colour written in different case group as one hex
                // below.
                accents.Add((col, row, hex.ToUpperInvariant()));
            }
        }
        cues += accents.Count;
        int momentN = 0;
        if (accents.Count >= 20)
        {
            // One read per moment — columns within 12 of each other are one
            // phrase.
            accents.Sort((a, b) => a.Col.CompareTo(b.Col));
            int sameAll = 0;
            // Cues chain into one moment while each gap to the next is at most 12. This means a
            // moment can span more than 12 columns: 0, 10, 20 is one moment, while 0, 13 is two.
            for (int i = 0; i < accents.Count;)
            {
                int j = i;
                while (j + 1 < accents.Count && accents[j + 1].Col - accents[j].Col <= 12) j++;
                // The moment's own non-black reads are the picture.
                var moment = accents.GetRange(i, j - i + 1)
                    .Where(e => !LightColor.IsBlack(e.Hex)).ToList();
                if (moment.Count > 0)
                {
                    momentN++;
                    // A moment counts as all-same when one colour appears on at least 5 distinct
                    // module rows.
                    if (moment.GroupBy(e => e.Hex)
                            .Any(g => g.Select(e => e.Row).Distinct().Count() >= 5))
                        sameAll++;
                }
                i = j + 1;
            }
            // Moment rates need at least 5 non-black moments.
            if (momentN >= 5)
            {
                m.MomentsPerMin = momentN / minutes;
                m.AllSameShare = (double)sameAll / momentN;
            }
            // There are ten bins: nine hue anchors from PaletteDegrees, plus bin 9 for near-white.
            // Near-black colours are skipped entirely.
            var counts = new double[10];
            int counted = 0;
            foreach (var e in accents)
            {
                int anchor = AnchorOf(e.Hex);
                if (anchor < 0) continue;
                counts[anchor]++;
                counted++;
            }
            // The palette needs at least 40 counted colours, and its fractions sum to 1.
            if (counted >= 40)
                m.Palette = counts.Select(v => v / counted).ToArray();
        }
        // Only manual effect cells with a nonzero signature count as effect cues.
        int fxCues = show.Grid.TryGetValue("Lighting Effects", out var fx)
            ? fx.Count(kv => IsManual("Lighting Effects", kv.Key, kv.Value)
                             && IdeaAssistTracker.Signature("Lighting Effects", kv.Value) != 0)
            : 0;
        cues += fxCues;
        // momentN stays 0 when there are fewer than 20 accents, so FxPerMoment is set only
        // alongside the moment metrics. It is capped at 1 effect per moment.
        if (momentN >= 5)
            m.FxPerMoment = Math.Min(1, fxCues / (double)momentN);

        int waves = 0, pulsing = 0;
        if (show.Grid.TryGetValue("Wave", out var wave))
            foreach (var (col, cell) in wave)
            {
                // Only wave start markers that carry a WaveConfig count as waves.
                if (cell is not { WaveStartMarker: true } || cell.WaveConfig is not WaveConfig w) continue;
                if (!IsManual("Wave", col, cell)) continue;
                waves++;
                if (w.Action1.Pulsate > 0 || w.Action2.Pulsate > 0) pulsing++;
            }
        cues += waves;
        // With 3 or more waves both wave metrics are set. With fewer, only the rate is set, and
        // only if water or accents passed their own thresholds.
        if (waves >= 3)
        {
            m.WavesPerMin = waves / minutes;
            m.PulsateShare = (double)pulsing / waves;
        }
        else if (waterCues >= 20 || accents.Count >= 20)
            // Enough else was written to say that few waves is a choice.
            m.WavesPerMin = waves / minutes;

        // Wave2 and AdvancedSweeps blocks count unless they still match a stored generated
        // signature.
        int wave2 = show.Wave2?.Blocks.Count(b =>
            !IsGenerated(idea, b.Id, IdeaAssistTracker.Signature(b))) ?? 0;
        int chorus = show.AdvancedSweeps?.Blocks.Count(b =>
            !IsGenerated(idea, b.Id, IdeaAssistTracker.Signature(b))) ?? 0;
        cues += wave2 + chorus;
        // The block rates are gated on the water threshold, not on their own counts.
        if (waterCues >= 20)
        {
            m.Wave2PerMin = wave2 / minutes;
            m.ChorusPerMin = chorus / minutes;
        }

        var speeds = new List<int>();
        if (show.Grid.TryGetValue("Speed", out var speed))
            foreach (var (col, cell) in speed)
            {
                if (cell.SweepSpeed is not int s) continue;
                // Non-positive speeds are ignored.
                if (s <= 0 || !IsManual("Speed", col, cell)) continue;
                speeds.Add(s);
            }
        // Sweep speeds need at least 4 values and are never added to cues, so they cannot push a
        // read past MinCues.
        if (speeds.Count >= 4) m.SweepSpeedMean = speeds.Average();

        m.Cues = cues;
        // The measurement is fully filled before this check, but it is discarded when cues fall
        // short.
        return cues >= MinCues ? m : null;

        // IsManual captures this show's IdeaAssist data, so every check above uses the same maps.
        bool IsManual(string row, int col, CellData? cell) => !IsGenerated(idea, row, col, cell);
    }

    /// <summary>Which mood column a colour leans toward. Returns -1 for a
    /// colour with nothing to say.</summary>
    private static int AnchorOf(string hex)
    {
        var (degrees, sat, val) = LightColor.Hsv(hex);
        // Black is tested before saturation, so a dark grey returns -1 rather than white.
        if (val < 0.15) return -1;                  // near-black: nothing stated
        if (sat < 0.25) return 9;                   // near-white: hue ≈ guessed
        int best = 0;
        double bestDiff = 999;
        for (int i = 0; i < PaletteDegrees.Length; i++)
        {
            // The hue distance wraps around the circle. For hue 350, the distance to 0 is 10 and
            // to 335 is 15, so anchor 0 wins; on a tie the earlier anchor is kept.
            double diff = Math.Abs(PaletteDegrees[i] - degrees);
            if (diff > 180) diff = 360 - diff;
            if (diff < bestDiff) { bestDiff = diff; best = i; }
        }
        return best;
    }

    private static FeedbackCount Count(PersonalStyleProfile p, string category)
    {
        // A category's counter is created and stored on first use, so later increments land in the
        // profile.
        if (!p.Feedback.TryGetValue(category, out var c)) p.Feedback[category] = c = new FeedbackCount();
        return c;
    }

    /// <summary>Minutes since the newest run covering col; MaxValue when no
    /// run covers it.</summary>
    private static double AgeMinutes(IdeaAssistData d, int col, DateTime utc)
    {
        long newest = 0;
        // Run ranges are inclusive at both ends. A tick of 0 is treated as no run, and MaxValue
        // makes an uncovered column old enough to settle at once.
        foreach (var (lo, hi, tick) in d.Runs)
            if (col >= lo && col <= hi && tick > newest) newest = tick;
        return newest != 0 ? (utc.Ticks - newest) / (double)TimeSpan.TicksPerMinute : double.MaxValue;
    }

    /// <summary>Song-local edit feedback: compares the show against the cells
    /// and blocks a generator land stored with their signatures. A changed
    /// entry counts Removed or Modified against its category and drops from
    /// its map; an unchanged one older than <see cref="SettleMinutes"/>
    /// counts Kept once and is settled.</summary>
    public static void LearnFromEdits(Show show, PersonalStyleProfile profile, DateTime utc)
    {
        var d = show.IdeaAssist;
        if (d == null) return;

        // Both maps are iterated over a snapshot because SettleCell removes entries from them.
        foreach (var (key, sig) in d.Cells.ToList())
            SettleCell(key, sig, d.Cells);
        foreach (var (key, sig) in d.AiCells.ToList())
            SettleCell(key, sig, d.AiCells);

        // Entries from both block maps are counted under the single "blocks" category.
        foreach (var blocks in new[] { d.Blocks, d.AiBlocks })
            foreach (var (id, sig) in blocks.ToList())
            {
                var w = show.Wave2?.Blocks.FirstOrDefault(b => b.Id == id);
                var s = show.AdvancedSweeps?.Blocks.FirstOrDefault(b => b.Id == id);
                // A block id found in neither list passes a null signature, which counts as
                // Removed.
                if (w != null)
                    SettleBlock(id, sig, IdeaAssistTracker.Signature(w), w.StartCol, "blocks", blocks);
                else if (s != null)
                    SettleBlock(id, sig, IdeaAssistTracker.Signature(s), s.StartCol, "blocks", blocks);
                else
                    SettleBlock(id, sig, null, 0, "blocks", blocks);
            }

        void SettleCell((string Row, int Col) key, int sig, Dictionary<(string, int), int> from)
        {
            string? category = Category(key.Row);
            // Cells on uncategorised rows are neither counted nor removed, so they stay in their
            // map.
            if (category == null) return;
            int current = IdeaAssistTracker.Signature(key.Row, show.GetCell(key.Row, key.Col));
            if (current == sig)
            {
                // An unchanged cell counts Kept only once, tracked through SettledCells, and not
                // until its newest run is at least 30 minutes old.
                if (d.SettledCells.Contains(key) || AgeMinutes(d, key.Col, utc) < SettleMinutes) return;
                Count(profile, category).Kept++;
                d.SettledCells.Add(key);
                return;
            }
            var count = Count(profile, category);
            if (current == 0) count.Removed++;
            else count.Modified++;
            // Once changed, the entry leaves its map, so it is counted only once and is read as
            // manual from then on. Its settled mark is cleared along with it.
            from.Remove(key);
            d.SettledCells.Remove(key);
        }

        void SettleBlock(Guid id, int sig, int? currentSig, int startCol, string category,
                         Dictionary<Guid, int> from)
        {
            if (currentSig == sig)
            {
                // Blocks use the same rule, aged by the run covering their start column.
                if (d.SettledBlocks.Contains(id) || AgeMinutes(d, startCol, utc) < SettleMinutes) return;
                Count(profile, category).Kept++;
                d.SettledBlocks.Add(id);
                return;
            }
            var count = Count(profile, category);
            if (currentSig == null) count.Removed++;
            else count.Modified++;
            from.Remove(id);
            d.SettledBlocks.Remove(id);
        }
    }

    /// <summary>Settles edit feedback, then measures the song and adds it to
    /// the profile as one point.</summary>
    public static bool Learn(Show show, PersonalStyleProfile profile, string songKey,
                             DateTime utc)
    {
        profile.EnsureDevice();
        LearnFromEdits(show, profile, utc);
        // FeedbackUtc is stamped whenever any category exists in the profile, even if this call
        // changed no counts.
        if (profile.Feedback.Count > 0) profile.FeedbackUtc = utc;
        var m = Measure(show, songKey, utc);
        if (m == null) return false;
        // Re-reading a song revises its read; the read itself is one point no
        // matter how many times it's opened.
        profile.Add(m);
        // A successful read takes the song off the checked list.
        profile.Checked.Remove(songKey);
        return true;
    }

    /// <summary>The opened-song pass: takes a song as a point only once, by
    /// its key; a song with nothing to say is marked checked.</summary>
    public static bool AnalyzeOpenedSong(Show show, PersonalStyleProfile profile,
                                         string songKey, DateTime utc)
    {
        profile.EnsureDevice();
        // Songs the profile reports as not needing analysis are skipped, and no edit feedback is
        // settled on this path.
        if (!profile.NeedsAnalysis(songKey)) return false;
        var m = Measure(show, songKey, utc);
        if (m == null)
        {
            // A song too thin to measure is marked checked with the time.
            profile.MarkChecked(songKey, utc);
            return false;
        }
        profile.Add(m);
        return true;
    }

    // Hue anchors in degrees, one per mood column; column 9 is white.
    public static readonly double[] PaletteDegrees =
        [0, 38, 54, 120, 180, 240, 270, 300, 335];
}
