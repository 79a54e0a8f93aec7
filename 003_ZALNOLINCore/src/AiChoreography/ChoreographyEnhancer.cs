/*
 * Refines a column-indexed list of water on/off events for a piece and derives summaries from it.
 * EnhanceWater changes events only when asked to and when the piece has at least 120 columns. It
 * then raises weak levels, staggers simultaneous edges, adds support units in energetic windows,
 * adds featured units in long pieces, separates Spout and Helix, and splits overlapping sweep
 * sides, in that order. Most steps rebuild a per-unit on/off grid from the events through
 * RowLevels and AllUnitState, and keep that grid current as they add runs, so later checks see
 * earlier additions. EnsureIngredients is a separate entry that adds at most one run for each
 * requested kind the plan lacks, and all steps record their counts in the shared EnhanceReport.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Доработка воды готового плана: подъем слабых уровней, каскады,
/// добор поддержки и эффектов, разведение конфликтующих рядов.
/// </summary>
internal static class ChoreographyEnhancer
{
    /// <summary>
    /// Вода главы строкой
    /// </summary>
    public static WaterEnhancement EnhanceWater(
        IReadOnlyList<WaterEvent> existing, MusicAnalysis a, ChoreographyStyle s,
        double intensity, Random rng, bool modify, EnhanceReport rep,
        IReadOnlyList<(int From, int To)>? chorusBusy = null,
        IReadOnlySet<string>? allowedUnits = null)
    {
        // Sorting by column first matters: StaggerClusters finds on and off edges by walking
        // events in list order, and this is the only sort before it.
        List<WaterEvent> ev = existing.OrderBy(e => e.Col).ToList();
        List<(int From, int To)> sw = [];
        // KeptWater records the incoming event count before any step adds, moves or removes
        // events.
        rep.KeptWater = ev.Count;

        // When modify is false or the piece is shorter than 120 columns, no event is changed, sw
        // stays empty, and spans and scenes come from the sorted input.
        if (modify && a.Cols >= 120)
        {
            // Runs added by AddSupport and AddFeatures come after staggering, so they are not
            // staggered themselves.
            RaiseLowLevels(ev, rep);
            StaggerClusters(ev, a, rng, rep);
            AddSupport(ev, a, s, intensity, rng, rep, chorusBusy ?? [], allowedUnits);
            AddFeatures(ev, a, s, rng, rep, allowedUnits);
            // ExcludeSpoutHelix returns a new list, so ev must be reassigned; the sweep split then
            // edits that list in place.
            ev = ExcludeSpoutHelix(ev, rep);
            sw = SplitSweepsSides(ev, a.Cols, rep);
        }
        (List<WaterSpan> spans, List<SceneChange> scenes) = Derive(ev, a);
        return new WaterEnhancement(ev, scenes, spans, sw);
    }

    // Уровень каждой строки по столбцам, ступеньками.
    private static Dictionary<string, int[]> RowLevels(List<WaterEvent> ev, int n)
    {
        // Builds a step function per row: each column holds the level of the row's latest event at
        // or before it, and 0 before its first event. Events at column 10 level 5 and column 20
        // level 0 with n = 30 give 0 in 0–9, 5 in 10–19 and 0 in 20–29. When several events share
        // a column, the last one's level holds.
        Dictionary<string, int[]> lv = new();
        foreach (var g in ev.GroupBy(e => e.Row))
        {
            int[] arr = new int[n];
            int cur = 0;
            int prev = 0;
            foreach (var e in g.OrderBy(e => e.Col))
            {
                // Columns are clamped to 0..n, so events past the end only end the fill, and
                // negative columns act as column 0.
                int c = Math.Clamp(e.Col, 0, n);
                for (int i = prev; i < c; i++)
                {
                    arr[i] = cur;
                }
                cur = e.Level;
                prev = Math.Max(prev, c);
            }
            // The last event's level carries through to the final column.
            for (int i = prev; i < n; i++)
            {
                arr[i] = cur;
            }
            lv[g.Key] = arr;
        }
        return lv;
    }

    /// <summary>
    /// A unit is on in a column when any of its rows has a positive level there; rows without
    /// events contribute nothing, so a silent unit yields all false.
    /// </summary>
    private static bool[] UnitOn(Dictionary<string, int[]> lv, string unit, int n)
    {
        bool[] on = new bool[n];
        foreach (string r in WaterPlanner.RowsOfUnit(unit))
        {
            if (lv.TryGetValue(r, out int[]? arr))
            {
                for (int i = 0; i < n; i++)
                {
                    if (arr[i] > 0)
                    {
                        on[i] = true;
                    }
                }
            }
        }
        return on;
    }

    private static Dictionary<string, bool[]> AllUnitState(List<WaterEvent> ev, int n)
    {
        Dictionary<string, int[]> lv = RowLevels(ev, n);
        // The result has one array of length n per id in WaterPlanner.UnitIds, and callers index
        // it by unit id.
        return WaterPlanner.UnitIds.ToDictionary(id => id, id => UnitOn(lv, id, n));
    }

    private static int RingsUp(Dictionary<string, bool[]> state, int from, int to)
    {
        // Counts how many of the four ring units R1, R3, R4 and R5 have water anywhere in from..to
        // inclusive; callers treat three or more as too busy for sweeps.
        return new[] { "R1", "R3", "R4", "R5" }.Count(id => AnyOn(state[id], from, to));
    }

    private static bool AnyOn(bool[] on, int from, int to)
    {
        // The range is inclusive at both ends and clamped to the array, so windows reaching past
        // either edge are checked only where columns exist, and an empty range returns false.
        for (int i = Math.Max(0, from); i <= Math.Min(on.Length - 1, to); i++)
        {
            if (on[i])
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the number of runs added. Occupancy checks use existing together with plan, so water
    /// in either blocks placement, but only plan is written to and re-sorted.
    /// </summary>
    internal static int EnsureIngredients(List<WaterEvent> plan, MusicAnalysis part,
        IReadOnlyList<WaterEvent> existing, WaterIngredients wanted, Random rng,
        IReadOnlyList<(int From, int To)> chorusBusy,
        RingKinds ringKinds = RingKinds.None)
    {
        int n = part.Cols;
        // Nothing is added for parts under 40 columns or when the Smart flag is set.
        if (n < 40 || wanted.HasFlag(WaterIngredients.Smart))
        {
            return 0;
        }
        var wishes = new List<(string Unit, string[] Alternatives, int MinLen, int MaxLen)>();
        if (wanted.HasFlag(WaterIngredients.Rings))
        {
            var ring = new List<string>();
            // With no ring kinds given, all four rings are candidates in the order R5, R4, R1, R3;
            // candelabras join only when asked for explicitly. The whole list becomes the wish's
            // alternatives, tried in that order.
            if (ringKinds == RingKinds.None || ringKinds.HasFlag(RingKinds.Ring5))
            {
                ring.Add("R5");
            }
            if (ringKinds == RingKinds.None || ringKinds.HasFlag(RingKinds.Ring4))
            {
                ring.Add("R4");
            }
            if (ringKinds == RingKinds.None || ringKinds.HasFlag(RingKinds.Ring1))
            {
                ring.Add("R1");
            }
            if (ringKinds == RingKinds.None || ringKinds.HasFlag(RingKinds.Ring3))
            {
                ring.Add("R3");
            }
            if (ringKinds.HasFlag(RingKinds.Candelabras))
            {
                ring.Add("Ca");
            }
            wishes.Add((ring[0], [.. ring], 36, 56));
        }
        if (wanted.HasFlag(WaterIngredients.Helix))
        {
            wishes.Add(("Hx", ["Hx"], 40, 70));
        }
        if (wanted.HasFlag(WaterIngredients.Doves))
        {
            wishes.Add(("Dv", ["Dv"], 35, 60));
        }
        if (wanted.HasFlag(WaterIngredients.Peacock))
        {
            wishes.Add(("Pk", ["Pk"], 50, 90));
        }
        if (wanted.HasFlag(WaterIngredients.Bazookas))
        {
            wishes.Add(("Bz", ["Bz"], 30, 60));
        }
        if (wanted.HasFlag(WaterIngredients.Sweeps))
        {
            wishes.Add(("Sw", ["Sw"], 40, 60));
        }
        int added = 0;
        foreach ((string unit, string[] alternatives, int minLen, int maxLen) in wishes)
        {
            // уже есть в плане - ничего не добавляем
            if (plan.Any(e => e.Level > 0 && alternatives.Contains(WaterPlanner.UnitIdOfRow(e.Row) ?? "")))
            {
                continue;
            }
            // Occupancy is rebuilt for every wish, so runs added for earlier wishes block later
            // ones.
            var all = existing.Concat(plan).ToList();
            var state = AllUnitState(all, n);
            // Length is drawn from minLen..maxLen inclusive and capped at n - 14; a cap below 14
            // drops the wish, so a 27-column part, with its cap of 13, gets nothing.
            int len = Math.Min(rng.Next(minLen, maxLen + 1), n - 14);
            if (len < 14)
            {
                continue;
            }
            // Candidate starts are 5, 10, 15 and so on, max(1, (n - len - 10) / 5) of them, kept
            // when c + len is at most n - 4 and ordered by mean energy over the run. For n = 200
            // and len = 50 that gives 28 starts from 5 to 140, and the most energetic is tried
            // first.
            var starts = Enumerable.Range(0, Math.Max(1, (n - len - 10) / 5))
                .Select(i => 5 + i * 5).Where(c => c + len <= n - 4)
                .Select(c => (Col: c, Energy: part.MeanEnergy(c, c + len)))
                .OrderByDescending(x => x.Energy).ToList();
            // Each alternative gets every start before the next is tried, so a later ring is used
            // only when earlier ones fit nowhere.
            foreach (string alt in alternatives)
            {
                bool wrote = false;
                foreach ((int c0, _) in starts)
                {
                    int start = part.SnapToBeat(c0, 2);
                    int end = start + len;
                    // After beat snapping, a run must end by n - 3, start at column 2 or later,
                    // and keep 3 columns clear of the same unit's water on both sides.
                    if (end > n - 3 || start < 2 || AnyOn(state[alt], start - 3, end + 3))
                    {
                        continue;
                    }
                    // Helix needs a 6-column gap from any Sp water.
                    if (alt == "Hx" && AnyOn(state["Sp"], start - 6, end + 6))
                    {
                        continue;
                    }
                    // Sweeps are refused when chorusBusy overlaps the run plus 70 columns after
                    // it, or when SweepsGuard.UpAt reports true at its start or end.
                    if (alt == "Sw" && (SweepsGuard.Overlaps(chorusBusy, start, end + 70)
                        || SweepsGuard.UpAt(all, start) || SweepsGuard.UpAt(all, end)))
                    {
                        continue;
                    }
                    // Sweeps are also refused when three or more rings run within 3 columns of the
                    // run.
                    if (alt == "Sw" && RingsUp(state, start - 3, end + 3) >= 3)
                    {
                        continue;
                    }
                    // Only the first fitting start of the first fitting alternative is written;
                    // breaking both loops keeps each wish to one run.
                    WriteRun(plan, alt, start, end, rng);
                    added++;
                    wrote = true;
                    break;
                }
                if (wrote)
                {
                    break;
                }
            }
        }
        // WriteRun appends at the end, so the plan is re-sorted by column before returning.
        plan.Sort((x, y) => x.Col.CompareTo(y.Col));
        return added;
    }

    /// <summary>
    /// Appends an on event at level and an off event for each chosen row, with row i shifted i
    /// columns later: rows A and B from 100 to 140 turn A on at 100 and off at 140, and B on at 101
    /// and off at 141.
    /// </summary>
    private static void WriteRun(List<WaterEvent> ev, string unit, int start, int end, Random rng, int level = 5)
    {
        string[] rows = WaterPlanner.RowsOfUnit(unit);
        bool split = WaterPlanner.IsPairedUnit(unit);
        // For paired units the mask picks sides: Sw, R1 and R3 get exactly one side, each with
        // even odds; other paired units get both sides half the time and each single side a
        // quarter of the time. Unpaired units write every row because the mask is not consulted.
        int sides = split
            ? (unit == "Sw" || unit == "R1" || unit == "R3")
                ? (rng.NextDouble() < 0.5 ? 1 : 2)
                : (rng.NextDouble() < 0.5 ? 0b11 : (rng.NextDouble() < 0.5 ? 1 : 2))
            : 0b1;
        for (int i = 0; i < rows.Length; i++)
        {
            // Only bits 0 and 1 can be set, so a paired unit writes at most its first two rows.
            if (split && (sides & 1 << i) == 0)
            {
                continue;
            }
            ev.Add(new WaterEvent(rows[i], start + i, level));
            ev.Add(new WaterEvent(rows[i], end + i, 0));
        }
    }

    // Слабые уровни колец, свипов и канделябров поднимаются до 3.
    private static void RaiseLowLevels(List<WaterEvent> ev, EnhanceReport rep)
    {
        // Only levels 1 and 2 on rows with these name prefixes change, so off events and levels of
        // 3 and up stay; each raised event adds one to LevelsRaised.
        for (int i = 0; i < ev.Count; i++)
        {
            WaterEvent e = ev[i];
            if ((e.Level is 1 or 2) && (e.Row.StartsWith("Ring ") || e.Row.StartsWith("Sweeps") || e.Row.StartsWith("Candelabra")))
            {
                ev[i] = e with { Level = 3 };
                rep.LevelsRaised++;
            }
        }
    }

    // Одновременные включения (и выключения) нескольких юнитов в одной колонке
    // разносятся лесенкой, не заходя за следующее событие той же строки.
    private static void StaggerClusters(List<WaterEvent> ev, MusicAnalysis a, Random rng, EnhanceReport rep)
    {
        int n = a.Cols;
        Dictionary<string, int> prev = [];
        bool[] onE = new bool[ev.Count];
        bool[] offE = new bool[ev.Count];
        // An event is an on edge when its row was at 0 before it, as every row is at the start,
        // and an off edge when it drops a positive row to 0. A change between two positive levels
        // is neither. This relies on ev being in column order.
        for (int i = 0; i < ev.Count; i++)
        {
            int p = prev.GetValueOrDefault(ev[i].Row, 0);
            onE[i] = ev[i].Level > 0 && p == 0;
            offE[i] = ev[i].Level == 0 && p > 0;
            prev[ev[i].Row] = ev[i].Level;
        }
        int[] nextCol = new int[ev.Count];
        Dictionary<string, int> next = [];
        // A backward pass stores, for each event, the column of the same row's next event, or
        // int.MaxValue for its last one, taken before anything moves.
        for (int i = ev.Count - 1; i >= 0; i--)
        {
            nextCol[i] = next.GetValueOrDefault(ev[i].Row, int.MaxValue);
            next[ev[i].Row] = ev[i].Col;
        }
        foreach (bool rising in new[] { true, false })
        {
            bool[] flags = rising ? onE : offE;
            // Simultaneous starts need three distinct units and simultaneous stops four before a
            // cascade is made.
            int minRows = rising ? 3 : 4;
            foreach (var grp in Enumerable.Range(0, ev.Count).Where(i => flags[i]).GroupBy(i => ev[i].Col).ToList())
            {
                List<int> idxs = grp.ToList();
                List<string> units = idxs.Select(i => WaterPlanner.UnitIdOfRow(ev[i].Row)).Where(u => u != null)
                    .Select(u => u!).Distinct().ToList();
                if (units.Count < minRows)
                {
                    continue;
                }
                List<string> order = units.OrderBy(WaterPlanner.OrderOfUnit).ToList();
                // Units go in WaterPlanner.OrderOfUnit order, reversed with probability 0.35.
                if (rng.NextDouble() >= 0.65)
                {
                    order.Reverse();
                }
                int step = rising ? (rng.NextDouble() < 0.6 ? 1 : 2) : (rng.NextDouble() < 0.6 ? 1 : 2);
                bool moved = false;
                foreach (int i in idxs)
                {
                    string? u = WaterPlanner.UnitIdOfRow(ev[i].Row);
                    if (u == null)
                    {
                        continue;
                    }
                    // Each unit's rows shift by its place in the order times the step, which is 1
                    // with probability 0.6 and otherwise 2. Three units at column 200 with step 2
                    // land at 200, 202 and 204.
                    int c = ev[i].Col + order.IndexOf(u) * step;
                    // The shift is capped one column before the row's next event and at n - 3, so
                    // a row's events keep their order; a cap at or below the current column leaves
                    // the event where it is.
                    int cap = Math.Min(nextCol[i] == int.MaxValue ? n - 3 : nextCol[i] - 1, n - 3);
                    c = Math.Min(c, cap);
                    if (c > ev[i].Col)
                    {
                        ev[i] = ev[i] with { Col = c };
                        moved = true;
                    }
                }
                if (moved)
                {
                    // A cluster counts as one cascade only if at least one of its events moved.
                    rep.Cascades++;
                }
            }
        }
        // Moved events break column order, so the list is re-sorted for the later steps.
        ev.Sort((x, y) => x.Col.CompareTo(y.Col));
    }

    // В энергичных окнах, где воды меньше нужного, добавляется мощный юнит.
    private static void AddSupport(List<WaterEvent> ev, MusicAnalysis a, ChoreographyStyle s, double intensity, Random rng,
        EnhanceReport rep, IReadOnlyList<(int From, int To)> chorusBusy,
        IReadOnlySet<string>? allowedUnits = null)
    {
        int n = a.Cols;
        // Only pieces of at least 400 columns, or 150 for a partial analysis, get support.
        if (n < (a.IsPartial ? 150 : 400))
        {
            return;
        }
        var state = AllUnitState(ev, n);
        int margin = a.IsPartial ? 6 : 60;
        // Added runs are capped at ceil(n / 600 * 3): 1200 columns allow 6 and 400 allow 2.
        int cap = (int)Math.Ceiling(n / 600.0 * 3);
        int forced = 0;
        // Windows are 45 columns wide, start at 40, and must end before n - margin, where margin
        // is 60 for a full piece and 6 for a partial one.
        for (int c = 40; c + 45 < n - margin && forced < cap; c += 45)
        {
            double e = a.MeanEnergy(c, c + 45);
            if (e < 0.6)
            {
                continue;
            }
            double existing = 0;
            foreach (var row in state.Values)
            {
                for (int i = c; i < c + 45; i++)
                {
                    if (row[i])
                    {
                        existing++;
                    }
                }
            }
            // Summing on-columns of all units and dividing by 45 gives the average number of units
            // running in the window.
            existing /= 45;
            double need = (1.1 + 1.8 * e) * s.CountMul * intensity;
            // A window is filled only when that average is at most need - 1.5. Energy 0.8 with
            // CountMul and intensity of 1 gives need 2.54, so it is filled only if at most 1.04
            // units run on average.
            if (existing > need - 1.5)
            {
                continue;
            }
            var cand = new List<(string Unit, double W)>();
            foreach (string id in WaterPlanner.UnitIds)
            {
                if (allowedUnits != null && !allowedUnits.Contains(id))
                {
                    continue;
                }
                // Candidates must be allowed, be power units, and be silent throughout the window.
                if (!WaterPlanner.IsPowerUnit(id) || AnyOn(state[id], c, c + 45))
                {
                    continue;
                }
                // Helix also needs Sp silent from 5 columns before the window to 40 columns after
                // it.
                if (id == "Hx" && AnyOn(state["Sp"], c - 5, c + 45 + 40))
                {
                    continue;
                }
                // Sweeps are refused when chorusBusy overlaps the window plus 70 columns, or when
                // three or more rings run in it.
                if (id == "Sw" && (SweepsGuard.Overlaps(chorusBusy, c, c + 45 + 70)
                    || (RingsUp(state, c, c + 45) >= 3)))
                {
                    continue;
                }
                // Weight is the unit's affinity at this energy, scaled by the style's helix or
                // peacock boost and by any per-unit multiplier; units with weight 0 or less drop
                // out.
                double w = WaterPlanner.AffinityOfUnit(id, e)
                    * (id == "Hx" ? s.HelixBoost * 0.6
                       : id == "Pk" ? s.PeacockBoost * 0.5 : 1.0);
                if (s.UnitMul != null && s.UnitMul.TryGetValue(id, out double mul))
                {
                    w *= mul;
                }
                if (w > 0)
                {
                    cand.Add((id, w));
                }
            }
            if (cand.Count == 0)
            {
                continue;
            }
            // Weighted choice: the roll lands in [0, total weight), and the first unit whose
            // running weight reaches it wins; cand[0] is the fallback if rounding leaves the roll
            // positive.
            double roll = rng.NextDouble() * cand.Sum(x => x.W);
            string unit = cand[0].Unit;
            foreach ((string id, double w) in cand)
            {
                roll -= w;
                if (roll <= 0)
                {
                    unit = id;
                    break;
                }
            }
            // The start is moved 0–9 columns into the window and snapped. Length is the unit's
            // hold plus -8..15, clamped to 18–70, and the end stops 6 columns before the end for a
            // partial piece or 40 for a full one.
            int start = a.SnapToBeat(c + rng.Next(0, 10), 2);
            int len = Math.Clamp(WaterPlanner.HoldOfUnit(unit) + rng.Next(-8, 16), 18, 70);
            int end = Math.Min(n - (a.IsPartial ? 6 : 40), start + len);
            // упереться в уже идущую воду этого юнита - обрезать отрезок
            for (int i = start; i <= end; i++)
            {
                if (state[unit][i])
                {
                    end = i - 3;
                    break;
                }
            }
            // Runs shorter than 14 columns after trimming are dropped and do not use up the cap.
            if (end - start >= 14)
            {
                WriteRun(ev, unit, start, end, rng);
                // Marking the grid lets later windows see this run, which can be up to 70 columns
                // long and so reach into the next window's count.
                for (int i = start; i <= end; i++)
                {
                    state[unit][i] = true;
                }
                if (unit == "Hx")
                {
                    for (int i = start; i <= end; i++)
                    {
                        state["Hx"][i] = true;
                    }
                }
                rep.SupportFixtures++;
                forced++;
            }
        }
        ev.Sort((x, y) => x.Col.CompareTo(y.Col));
    }

    // Спираль, голуби и павлин добавляются в энергичные места длинных песен,
    // если их доля в песне ниже порога.
    private static void AddFeatures(List<WaterEvent> ev, MusicAnalysis a, ChoreographyStyle s, Random rng, EnhanceReport rep,
        IReadOnlySet<string>? allowedUnits = null)
    {
        int n = a.Cols;
        // Only pieces of 900 columns or more get features.
        if (n < 900)
        {
            return;
        }
        var state = AllUnitState(ev, n);
        // Each tuple gives a unit, the share of columns below which it is added, its maximum
        // number of runs, and its length range.
        foreach ((string unit, double share, int maxN, int minLen, int maxLen) in new[] { ("Hx", 0.03, 2, 40, 70), ("Dv", 0.02, 2, 35, 60), ("Pk", 0.015, 1, 50, 90) })
        {
            if (allowedUnits != null && !allowedUnits.Contains(unit))
            {
                continue;
            }
            // The share is measured once, before any run for that unit is added.
            if (state[unit].Count(x => x) / (double)n >= share)
            {
                continue;
            }
            // Candidates are at 100, 130, 160 and so on, (n - 260) / 30 of them, kept when their
            // 60-column mean energy is at least 0.65 and tried most energetic first. For n = 900
            // that is 21 candidates, from 100 to 700.
            var starts = Enumerable.Range(0, (n - 260) / 30).Select(i => 100 + i * 30)
                .Select(c => (Col: c, Energy: a.MeanEnergy(c, c + 60))).Where(x => x.Energy >= 0.65)
                .OrderByDescending(x => x.Energy).ToList();
            var used = new List<int>();
            foreach ((int col, _) in starts)
            {
                if (used.Count >= maxN)
                {
                    break;
                }
                // Accepted candidates must be 300 columns apart, measured on candidate columns
                // rather than snapped starts; rejected ones are not recorded.
                if (used.Any(c => Math.Abs(c - col) < 300))
                {
                    continue;
                }
                int start = a.SnapToBeat(col + rng.Next(0, 12), 2);
                int end = start + rng.Next(minLen, maxLen + 1);
                // Runs must end at least 80 columns before the end and keep 3 columns clear of the
                // same unit's water.
                if (end > n - 80 || AnyOn(state[unit], start - 3, end + 3))
                {
                    continue;
                }
                if (unit == "Hx" && AnyOn(state["Sp"], start - 6, end + 6))
                {
                    continue;
                }
                WriteRun(ev, unit, start, end, rng);
                for (int i = start; i <= end; i++)
                {
                    state[unit][i] = true;
                }
                used.Add(col);
                if (unit == "Hx")
                {
                    rep.HelixAdded++;
                }
                else if (unit == "Dv")
                {
                    rep.DovesAdded++;
                }
                else
                {
                    rep.PeacockAdded++;
                }
            }
        }
        ev.Sort((x, y) => x.Col.CompareTo(y.Col));
    }

    // Где обе стороны свипов идут одновременно, сторона B гасится;
    // длинные такие участки возвращаются.
    private static List<(int From, int To)> SplitSweepsSides(List<WaterEvent> ev, int n, EnhanceReport rep)
    {
        List<(int From, int To)> spans = [];
        if (n <= 0)
        {
            return spans;
        }
        Dictionary<string, int[]> lv = RowLevels(ev, n);
        // Splitting needs events on both sweep sides; otherwise nothing is returned.
        if (!lv.TryGetValue("Sweeps -> A", out int[]? sideA) || !lv.TryGetValue("Sweeps -> B", out int[]? sideB))
        {
            return spans;
        }
        int c = 0;
        while (c < n)
        {
            if (sideA[c] <= 0 || sideB[c] <= 0)
            {
                c++;
                continue;
            }
            int from = c;
            // Each maximal stretch where both sides are above 0 is handled once, and the scan
            // resumes after it.
            while (c < n && sideA[c] > 0 && sideB[c] > 0)
            {
                c++;
            }
            int to = c - 1;
            bool wasOn = from > 0 && sideB[from - 1] > 0;
            // B's events inside the stretch are removed. If B was on just before it, B gets an off
            // at from; if B is still on just after it, an on at to + 1 with its old level brings
            // it back. A on 100–199 with B on 150–249 leaves B running 200–249 and reports (150,
            // 199).
            ev.RemoveAll(e => e.Row == "Sweeps -> B" && e.Col >= from && e.Col <= to);
            if (wasOn)
            {
                ev.Add(new WaterEvent("Sweeps -> B", from, 0));
            }
            if (to + 1 < n && sideB[to + 1] > 0)
            {
                ev.Add(new WaterEvent("Sweeps -> B", to + 1, sideB[to + 1]));
            }
            // Only stretches of 15 columns or more are returned, but every stretch counts in
            // SweepsSplit.
            if (to - from >= 14)
            {
                spans.Add((from, to));
            }
            rep.SweepsSplit++;
        }
        ev.Sort((x, y) => x.Col.CompareTo(y.Col));
        return spans;
    }

    // Spout и Helix не работают одновременно: включение одного гасит другой.
    private static List<WaterEvent> ExcludeSpoutHelix(List<WaterEvent> ev, EnhanceReport rep)
    {
        // Walks events by column while tracking the current level and latest event column of the
        // rows named Spout and Helix.
        List<WaterEvent> sorted = ev.OrderBy(e => e.Col).ToList();
        List<WaterEvent> result = new(sorted.Count + 4);
        Dictionary<string, int> level = new() { ["Spout"] = 0, ["Helix"] = 0 };
        Dictionary<string, int> lastCol = new() { ["Spout"] = 0, ["Helix"] = 0 };
        foreach (WaterEvent e in sorted)
        {
            if (e.Row is "Spout" or "Helix")
            {
                string other = e.Row == "Spout" ? "Helix" : "Spout";
                if (e.Level > 0 && level[other] > 0)
                {
                    // The other row is turned off one column before the new on, but never at or
                    // before its own latest event. Helix on at 100 and Spout on at 150 put a Helix
                    // off at 149.
                    int off = Math.Max(lastCol[other] + 1, e.Col - 1);
                    result.Add(new WaterEvent(other, off, 0));
                    level[other] = 0;
                    lastCol[other] = off;
                    rep.SpoutHelixFixed++;
                }
                level[e.Row] = e.Level;
                lastCol[e.Row] = Math.Max(lastCol[e.Row], e.Col);
            }
            result.Add(e);
        }
        // лишние повторы того же уровня выбрасываются
        Dictionary<string, int> cur = [];
        List<WaterEvent> clean = new(result.Count);
        // Within a column, off events sort ahead of on events. An event is kept when it changes
        // its row's level or is the row's first event.
        foreach (WaterEvent e in result.OrderBy(x => x.Col).ThenBy(x => x.Level > 0 ? 1 : 0))
        {
            if (cur.GetValueOrDefault(e.Row, 0) != e.Level || !clean.Any(f => f.Row == e.Row))
            {
                cur[e.Row] = e.Level;
                clean.Add(e);
            }
        }
        return clean;
    }

    // Отрезки работы юнитов и смены сцен по сгусткам событий.
    private static (List<WaterSpan> Spans, List<SceneChange> Scenes) Derive(List<WaterEvent> ev, MusicAnalysis a)
    {
        int n = a.Cols;
        List<WaterSpan> spans = [];
        if (n > 0)
        {
            // Spans are maximal runs of on columns per unit, kept when they are at least 8 columns
            // long; WaterSpan gets the first on column and the column after the last.
            foreach ((string unit, bool[] on) in AllUnitState(ev, n))
            {
                int c = 0;
                while (c < n)
                {
                    if (!on[c])
                    {
                        c++;
                        continue;
                    }
                    int from = c;
                    while (c < n && on[c])
                    {
                        c++;
                    }
                    if (c - from >= 8)
                    {
                        spans.Add(new WaterSpan(unit, from, c));
                    }
                }
            }
            spans.Sort((x, y) => x.From.CompareTo(y.From));
        }
        List<SceneChange> scenes = [];
        // Distinct event columns are grouped while consecutive gaps are at most 12, and each group
        // yields one scene at its first column: columns 100, 105, 115 and 140 give scenes at 100
        // and 140.
        List<int> cols = ev.Select(e => e.Col).Distinct().OrderBy(x => x).ToList();
        int i = 0;
        while (i < cols.Count)
        {
            int j = i;
            while (j + 1 < cols.Count && cols[j + 1] - cols[j] <= 12)
            {
                j++;
            }
            int col = cols[i];
            MusicSection sec = a.SectionAt(col);
            SceneKind kind = SceneKind.Normal;
            int idx = -1;
            // The section's index is found by matching start columns, and the last match wins;
            // prevLevel is -1 for the first section.
            for (int k = 0; k < a.Sections.Count; k++)
            {
                if (a.Sections[k].StartCol == sec.StartCol)
                {
                    idx = k;
                }
            }
            int prevLevel = idx > 0 ? a.Sections[idx - 1].Level : -1;
            // Kinds are checked in priority order, and a Build section always yields Build even
            // near the end of the piece.
            if (scenes.Count == 0 && col <= 40 && !a.IsPartial)
            {
                kind = SceneKind.Intro;
            }
            else if (sec.Kind == SectionKind.Build)
            {
                kind = SceneKind.Build;
            }
            else if (sec.Kind == SectionKind.Breakdown && col - sec.StartCol < 20)
            {
                kind = SceneKind.Soften;
            }
            else if (!a.IsPartial && col >= n - 90 && sec.Level >= 2)
            {
                // Finale needs a full piece, a column within the last 90, and a section level of
                // at least 2.
                kind = SceneKind.Finale;
            }
            else if (sec.StartCol > 40 && col - sec.StartCol < 15 && sec.Kind == SectionKind.Chorus && prevLevel < sec.Level)
            {
                // Impact needs a chorus that starts after column 40, a scene within 15 columns of
                // its start, and a level above the previous section's.
                kind = SceneKind.Impact;
            }
            // Scene energy is the mean over the next 30 columns, clamped to 0–1.
            scenes.Add(new SceneChange(col, kind, Math.Clamp(a.MeanEnergy(col, col + 30), 0.0, 1.0), sec));
            i = j + 1;
        }
        return (spans, scenes);
    }
}
