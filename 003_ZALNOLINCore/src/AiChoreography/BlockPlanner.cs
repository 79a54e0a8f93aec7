/*
 * Plans wave 2.0 blocks and chorus-line sweep blocks for one part of a song into a scratch show
 * and returns the ones the editors accepted. Plan puts clones of the existing blocks into the
 * scratch show and, in CreateNew mode, clears the part's range. It then collects the columns
 * legacy waves and per-column timers occupy, runs the wave pass and, when required, a forced wave.
 * The chorus-line pass follows: preferred gaps round the water, wanted runs, a downbeat walk, gap
 * filling and, when required, a forced line. Every pass adds straight into the same scratch show
 * and draws from the one Random, so each later step sees the blocks placed before it. Reconcile
 * works separately on a finished plan, cutting its water round the sweep blocks that were kept.
 */
namespace ZALNOLIN.Core.AiChoreography;

using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Plans wave 2.0 and advanced sweep blocks into a scratch <see cref="Show"/> and
/// returns the accepted ones. Every block goes through the same editors as the app,
/// so overlaps and caps are already handled.
///
/// Blocks go where the song is loud or dense and keep clear of anything that is
/// already painting.
/// </summary>
internal static class BlockPlanner
{
    /// <summary>
    /// Wave2 and Sweeps hold the accepted blocks; Taken holds the column ranges of the sweep blocks
    /// placed in the preferred gaps round the water, the only pass that fills it.
    /// </summary>
    public sealed record Result(List<Wave2Block> Wave2, List<AdvancedSweepBlock> Sweeps, List<(int a, int b)> Taken);

    /// <summary>
    /// Clearance round a block, both sides, in columns.
    /// </summary>
    private const int Guard = 10;

    /// <summary>
    /// The travelling effects, drawn uniformly for a travelling block when no effect is fixed and
    /// for the bottom block of a layered stretch.
    /// </summary>
    private static readonly Wave2Effect[] Travel =
    [
        Wave2Effect.LeftToRight,
        Wave2Effect.RightToLeft,
        Wave2Effect.BothDirections,
        Wave2Effect.CenterOut,
        Wave2Effect.SidesIn,
    ];

    /// <summary>
    /// <paramref name="chorusWanted"/> holds the ranges where chorus lines are wanted,
    /// <paramref name="sweepsBusy"/> the ranges the sweep clearance may not land on.
    /// </summary>
    public static Result Plan(MusicAnalysis part, int firstCol, int totalCols,
                              ExistingChoreography existing, IReadOnlyList<WavePlacement> legacy,
                              ChoreographyOptions options, ChoreographyStyle style,
                              double intensity, Random rng,
                              IReadOnlyList<(int a, int b)>? chorusWanted = null,
                              IReadOnlyList<(int a, int b)>? sweepsBusy = null,
                              IReadOnlyList<(int a, int b)>? heavyWater = null)
    {
        // Absolute inclusive last column of the part, e.g. firstCol 300 and part.Cols 200 give
        // 499; part columns become absolute by adding firstCol.
        var last = firstCol + part.Cols - 1;
        // Throwaway show that the editors check against, at ten columns per second, so 1800
        // columns give 180 seconds.
        var scratch = new Show
        {
            Version = "4.0.0",
            TotalCols = totalCols,
            DurationSec = totalCols / 10.0,
        };

        // Existing blocks are put in via Clone, so the editors' overlap and layer checks count
        // them when new blocks are added.
        if (existing?.Wave2Blocks is { Count: > 0 } w2)
            scratch.Wave2 = new Wave2Data
            {
                Blocks = w2.Select(static b => b.Clone()).ToList(),
            };
        // Same for existing sweep blocks, which the valve-busy checks in TryBuild then see.
        if (existing?.SweepBlocks is { Count: > 0 } sw)
            scratch.AdvancedSweeps = new AdvancedSweepsData
            {
                Blocks = sw.Select(static b => b.Clone()).ToList(),
            };

        // Reworking means fresh blocks over the same part, so clear what is there
        // first. Keeping it would layer new ones on top until every cap filled.
        if (options.Mode == ChoreographyMode.CreateNew)
            RemoveBlocksInside(scratch, firstCol, last);

        // Anything already painting here, legacy waves or a per column timer.
        // New wave blocks never overlap these.
        var busy = new List<(int a, int b)>();
        // Each legacy placement is busy from its column through its estimated length, inclusive,
        // e.g. column 100 with length 25 gives (100, 124).
        foreach (var v in legacy) busy.Add((v.Col, v.Col + LegacyLength(v.Config) - 1));
        // A per-column timer occupies just its own column.
        foreach (var col in existing?.WaveCtlCols ?? []) busy.Add((col, col));
        // In CreateNew mode, only existing waves that start outside the part count as busy; those
        // starting inside the part are ignored.
        foreach (var w in existing?.Waves ?? [])
            if (options.Mode != ChoreographyMode.CreateNew || w.Col < firstCol || w.Col > last)
                busy.Add((w.Col, w.Col + LegacyLength(w.Config) - 1));

        // Starts with empty lists that the passes fill in place.
        var result = new Result([], [], []);

        // The wave pass scales intensity by the style's wave multiplier and fills result.Wave2
        // directly.
        PlanWave2(scratch, part, firstCol, last, busy, options,
            intensity * style.Wave2Mul, rng, result.Wave2);

        // A required wave is forced in when the regular pass placed none.
        if (options.RequireWave && result.Wave2.Count == 0 && legacy.Count == 0)
            ForceWave(scratch, part, firstCol, last, busy, rng, result.Wave2, options);

        // Ranges round the water effects where chorus lines are preferred over sweeps.
        var preferred = new List<(int a, int b)>();
        // Only with both options set are preferred ranges built; otherwise the list stays empty
        // and the preferred-gap pass is skipped.
        if (options.PreferChorusLine && options.Water)
        {
            // A null heavyWater adds nothing.
            preferred.AddRange(heavyWater ?? []);
            // Each new wave block is widened by Guard on both sides, e.g. 200..259 becomes
            // 190..269.
            foreach (var w in result.Wave2)
                preferred.Add((w.StartCol - Guard, w.OccupiedEndCol + Guard));
            // A legacy wave's range ends at Col + length + Guard, e.g. column 100 with length 25
            // gives 90..135.
            foreach (var v in legacy)
                preferred.Add((v.Col - Guard, v.Col + LegacyLength(v.Config) + Guard));
        }

        // Runs after the wave pass so that the preferred ranges include the wave blocks just
        // placed; null wanted and busy lists are treated as empty.
        PlanChorusLine(scratch, part, firstCol, last, options,
            intensity * style.ChorusMul, rng, result.Sweeps,
            chorusWanted ?? [], sweepsBusy ?? [], preferred, result.Taken);
        return result;
    }

    /// <summary>
    /// Cuts the plan's water round the chorus lines the sweeps kept, so the guard after
    /// each line stays clear. Blocks whose guard would run past
    /// <paramref name="lastCol"/> while water is up there are dropped instead.
    /// </summary>
    public static void Reconcile(ChoreographyPlan plan, IEnumerable<AdvancedSweepBlock> blocks, int lastCol = int.MaxValue / 2)
    {
        // Clearance ranges, one for each kept block that overlaps a wanted chorus-line range.
        var guards = new List<(int a, int b)>();
        // The snapshot lets plan.SweepBlocks be changed inside the loop even when blocks is that
        // same list, which a foreach over the list itself would not allow.
        foreach (var b in blocks.ToList())
        {
            // The default lastCol means that no region end was given, so the drop test runs only
            // for a real end. Example: lastCol 499 and a block ending at 495 gives 505 > 499; if
            // water is up at column 500, the block is dropped.
            if (lastCol < int.MaxValue / 4 && b.EndCol + Guard > lastCol && SweepsGuard.UpAt(plan.Water, lastCol + 1))
            {
                // Removed from the plan by Id, and no guard is recorded for it.
                plan.SweepBlocks.RemoveAll(x => x.Id == b.Id);
                continue;
            }
            // Blocks outside every wanted chorus-line range leave the water untouched.
            if (!plan.ChorusLineWanted.Any(w => b.StartCol <= w.End && b.EndCol >= w.Start)) continue;
            // The guard runs from the block's start to Guard columns past its end, never beyond
            // lastCol, e.g. 200..260 gives 200..270.
            guards.Add((b.StartCol, Math.Min(lastCol, b.EndCol + Guard)));
        }
        // Merge what overlaps or touches first, so each stretch is cut once.
        var merged = new List<(int a, int b)>();
        // Sorted by start, a range joins the previous one when it begins at most one column after
        // that one ends, e.g. (200, 270) and (271, 300) become (200, 300).
        foreach (var (a, b) in guards.OrderBy(static c => c.a))
        {
            if (merged.Count > 0 && a <= merged[^1].b + 1) merged[^1] = (merged[^1].a, Math.Max(merged[^1].b, b));
            else merged.Add((a, b));
        }
        // Each merged stretch is cut from the plan's water once.
        foreach (var (a, b) in merged)
            SweepsGuard.Cut(plan.Water, a, b);
    }

    /// <summary>
    /// Drops the blocks under the column range from the scratch show, so a redo can
    /// plan the range again instead of stacking a second set over the first.
    /// </summary>
    public static void RemoveBlocksInside(Show show, int first, int last)
    {
        // Only blocks lying wholly inside first..last go; a block that crosses either edge stays.
        if (show.Wave2 is { } w2)
        {
            w2.Blocks.RemoveAll(b => b.StartCol >= first && b.OccupiedEndCol <= last);
            // An emptied wave set is replaced by null rather than kept as an empty list.
            if (w2.Blocks.Count == 0) show.Wave2 = null;
        }
        // Sweep blocks use the same wholly-inside rule with EndCol; the sweep data is kept even
        // when it ends up empty.
        show.AdvancedSweeps?.Blocks.RemoveAll(b => b.StartCol >= first && b.EndCol <= last);
    }

    /// <summary>A legacy waves pass shifts between its letters, so its length is a lower bound.</summary>
    internal static int LegacyLength(WaveConfig c)
    {
        // The timer in seconds becomes columns, at least one, e.g. Timer 1.5 gives 15; 0 gives 1.
        var len = Math.Max(1, (int)Math.Round(c.Timer * 10));
        // Either action being "wave" adds ten columns, so 1.5 seconds with a wave action gives 25.
        if (c.Action1.Action == "wave" || c.Action2.Action == "wave") len += 10;
        return len;
    }

    /// <summary>
    /// Walks the downbeats and places wave gestures where the section and the local
    /// energy call for them, keeping half a block plus two beats between starts.
    /// </summary>
    private static void PlanWave2(Show scratch, MusicAnalysis part, int first, int last,
                                  List<(int a, int b)> busy, ChoreographyOptions o,
                                  double intensity, Random rng, List<Wave2Block> accepted)
    {
        // Nothing is placed when wave 2.0 blocks are turned off.
        if (!o.AllowWave2) return;

        // Beat length in columns, never below three, e.g. a period of 5.4 gives 5 and 2.2 gives 3.
        var beat = (int)Math.Max(3, Math.Round(part.BeatCols_Period));
        // With two downbeats or fewer, a 20-column grid is used instead, e.g. 130 columns give 0,
        // 20, ..., 100.
        var downbeats = part.DownbeatCols.Length > 2
            ? part.DownbeatCols
            : Enumerable.Range(0, part.Cols / 20).Select(static i => i * 20).ToArray();

        // Earliest part column for the next start; 10 keeps a block off column 0 of the part.
        var next = 10;
        foreach (var col in downbeats)
        {
            // Downbeats closer than 40 columns to the part's end are skipped, e.g. with 300
            // columns anything past 260.
            if (col < next || col > part.Cols - 40) continue;

            // The local level is the mean energy over the 30 columns after the downbeat; with
            // ReactToNotes, the note drive replaces it when that is higher.
            var sec = part.SectionAt(col);
            var local = part.MeanEnergy(col, col + 30);
            if (o.ReactToNotes) local = Math.Max(local, part.NoteDrive(col, col + 30));
            var chance = sec.Kind switch
            {
                SectionKind.Chorus => 0.42,
                SectionKind.Build => 0.5,
                SectionKind.Verse => 0.2,
                _ => 0.1,
            };
            // Example: a chorus at level 0.5 keeps 0.42 × 1.0, and intensity 1.2 makes that 0.504;
            // the downbeat is skipped when the roll comes out above.
            chance *= (0.6 + 0.8 * local) * intensity;
            if (rng.NextDouble() > chance) continue;

            // RequireWave is passed as the layered flag, so a required wave doubles the weight of
            // layered blocks and lets verses carry them.
            var gesture = PickWaveGesture(sec.Kind, local, rng, o.AvoidPopIt, o.RequireWave);
            // A fixed effect or a reduced module mask only goes with the travelling gesture.
            if (o.WaveEffect.HasValue || o.WaveModuleMask != 127) gesture = WaveGesture.Sweep;

            // Absolute start column of the block.
            var start = first + col;
            // Two to four beats, doubled, and held within 24..80, e.g. beat 5 with a draw of 1
            // gives 30, and beat 12 with a draw of 2 gives 96, held at 80.
            var len = Math.Clamp(beat * (2 + rng.Next(0, 3)) * 2, 24, 80);
            // Each adder returns how many blocks it placed. Skip doubles the length within 40..90,
            // and the pop burst uses three beats within 10..24 whatever len is.
            var added = gesture switch
            {
                WaveGesture.Sweep => AddTraveling(scratch, start, len, beat, last, busy, rng, accepted, o),
                WaveGesture.Skip => AddSkip(scratch, start, Math.Clamp(len * 2, 40, 90), last, busy, rng, accepted, o.AvoidPopIt),
                WaveGesture.Shuffle => AddShuffle(scratch, start, Math.Clamp(len, 30, 70), last, busy, rng, accepted),
                WaveGesture.Firework => AddFirework(scratch, start, Math.Clamp(len, 30, 60), last, busy, rng, accepted),
                WaveGesture.PopBurst => AddPopBurst(scratch, start, Math.Clamp(beat * 3, 10, 24), last, busy, rng, accepted),
                _ => AddLayered(scratch, start, len, beat, last, busy, rng, accepted, o.AvoidPopIt),
            };
            // The next start is half the drawn len plus two beats on, e.g. column 100, len 30 and
            // beat 5 give 125. The drawn len is used even where the gesture placed a different
            // length.
            if (added > 0) next = col + len / 2 + beat * 2;
        }
    }

    /// <summary>The kinds of wave gesture the planner can place.</summary>
    private enum WaveGesture
    {
        Sweep,     // travelling effect
        Skip,      // a run that leaps along
        Shuffle,   // a random permutation
        Firework,  // a burst from the middle
        PopBurst,  // short single hit
        Layered,   // two or three blocks crossed in the same stretch
    }

    /// <summary>
    /// Which wave gestures a section likes. Chorus gets the widest mix, build shuffles
    /// and crosses, verse keeps to travelling and random, everything else travels.
    /// </summary>
    private static WaveGesture PickWaveGesture(SectionKind kind, double e, Random rng, bool noPop = false, bool layered = false)
    {
        // <paramref name="layered"/> doubles the weight of layered blocks and lets
        // a verse carry them too.
        double layer = layered ? 2 : 1;
        // Weights per section; e.g. a chorus at energy 0.8 without layering gives 3, 2, 2, 1 and
        // 3, 11 in all.
        var table = kind switch
        {
            SectionKind.Chorus => new[] { (WaveGesture.Sweep, 3.0), (WaveGesture.Skip, 2.0), (WaveGesture.Firework, e > 0.7 ? 2.0 : 1.0), (WaveGesture.PopBurst, 1.0), (WaveGesture.Layered, 3.0 * layer) },
            SectionKind.Build => new[] { (WaveGesture.Sweep, 2.0), (WaveGesture.Shuffle, 3.0), (WaveGesture.Layered, 3.0 * layer), (WaveGesture.Skip, 1.0) },
            SectionKind.Verse => layered
                ? new[] { (WaveGesture.Sweep, 3.0), (WaveGesture.Shuffle, 1.0), (WaveGesture.Layered, 2.0) }
                : new[] { (WaveGesture.Sweep, 3.0), (WaveGesture.Shuffle, 1.0) },
            _ => new[] { (WaveGesture.Sweep, 1.0) },
        };
        // With pops turned off the pop burst is removed before the choice is made.
        if (noPop) table = [.. table.Where(t => t.Item1 != WaveGesture.PopBurst)];

        // Weighted draw: the roll falls in 0..total and each weight is subtracted in order, e.g. a
        // roll of 4.5 in that chorus table gives 1.5 after Sweep and -0.5 after Skip, so Skip is
        // chosen.
        var roll = rng.NextDouble() * table.Sum(t => t.Item2);
        foreach (var (gesture, weight) in table)
        {
            if ((roll -= weight) <= 0) return gesture;
        }
        // Reached only when rounding leaves the roll just above zero after the last entry.
        return table[0].Item1;
    }

    /// <summary>
    /// The checks run in a fixed order: region end, busy clearance, a free layer, then the editor;
    /// any failure leaves the scratch show unchanged.
    /// </summary>
    private static bool TryAdd(Show scratch, Wave2Block b, int last, List<(int a, int b)> busy,
                               List<Wave2Block> accepted)
    {
        // A block must end inside the part.
        if (b.OccupiedEndCol > last) return false;
        // Five cells of air around anything already painting. Wave blocks of our own
        // are checked by the editor itself.
        if (busy.Any(x => b.StartCol <= x.b + 5 && b.OccupiedEndCol >= x.a - 5)) return false;

        // Zero means no layer is free over the block's columns.
        var layer = Wave2Editing.FirstFreeLayer(scratch, b.StartCol, b.OccupiedEndCol);
        if (layer == 0) return false;
        // Overrides whatever layer the caller passed to Default, so the layers 2 and 3 asked for
        // in a layered stretch become the first free ones.
        b.Layer = layer;

        // The editor does the final overlap and cap checks; the block it returns is what gets
        // recorded as accepted.
        var result = Wave2Editing.Upsert(scratch, b);
        if (!result.Ok) return false;
        accepted.Add(result.Block);
        return true;
    }

    private static int AddTraveling(Show s, int start, int len, int beat, int last,
                                    List<(int a, int b)> busy, Random rng, List<Wave2Block> acc, ChoreographyOptions o)
    {
        // The operator picked one effect for every block, so the travelling list
        // is skipped here rather than overwritten afterwards.
        var effect = o.WaveEffect ?? Travel[rng.Next(Travel.Length)];
        // Layer 1 here is only provisional, since TryAdd assigns the first free one; the end
        // column is inclusive.
        var b = Wave2Block.Default(effect, 1, start, start + len - 1);
        // The valve modules the user turned off are not part of the generated block either.
        b.ModuleMask = o.WaveModuleMask;

        // One roll picks the style: below 0.15 singular, below 0.3 a pop, below 0.45 a WaveOn
        // pair, and otherwise the block keeps Default's settings.
        var style = rng.NextDouble();
        if (style < 0.15) b.Style = Wave2Style.Singular;
        else if (style < 0.3)
        {
            // The pop length is drawn even when pops are avoided, so the random sequence advances
            // the same way in both cases.
            var pop = new[] { 3, 4, 5 }[rng.Next(3)];
            if (!o.AvoidPopIt) b.PopTenths = pop;
        }
        else if (style < 0.45)
        {
            // A WaveOn is at most 20 columns long, e.g. len 48 becomes 20 and the end moves to
            // start + 19.
            b.Style = Wave2Style.WaveOn;
            len = Math.Min(len, 20);
            b.EndCol = start + len - 1;
        }

        // A rejected block places nothing and returns 0.
        if (!TryAdd(s, b, last, busy, acc)) return 0;

        // WaveOn needs its WaveOff, so the pair is planned as one.
        if (b.Style == Wave2Style.WaveOn)
        {
            // The WaveOff starts len plus two beats after the start, capped at 30 columns, e.g.
            // len 20 and beat 5 give 30, and beat 3 gives 26; it is as long as the WaveOn.
            var off = start + Math.Min(30, len + beat * 2);
            var g = Wave2Block.Default(Wave2Effect.CenterOut, 1, off, off + len - 1);
            g.Style = Wave2Style.WaveOff;
            g.ModuleMask = o.WaveModuleMask;
            // If the WaveOff cannot be placed, the WaveOn already added is removed from both the
            // scratch show and the accepted list, so no WaveOn is left unpaired.
            if (!TryAdd(s, g, last, busy, acc))
            {
                Wave2Editing.Delete(s, b.Id);
                acc.RemoveAll(x => x.Id == b.Id);
                return 0;
            }
        }
        // The pair counts as one placement.
        return 1;
    }

    private static int AddSkip(Show s, int start, int len, int last, List<(int a, int b)> busy,
                               Random rng, List<Wave2Block> acc, bool noPop = false)
    {
        // Block span is start..start+len-1, and the caller has already held len within 40..90.
        var b = Wave2Block.Default(Wave2Effect.Skip, 1, start, start + len - 1);
        // A size of two to four, and one of the first three direction values.
        b.Size = rng.Next(2, 5);
        b.Direction = (Wave2Direction)rng.Next(0, 3);
        // Without pops the run does not loop.
        if (!noPop)
        {
            // Looping with a five-tenths pop unless pops are avoided.
            b.Repeat = Wave2Repeat.Loop;
            b.PopTenths = 5;
        }
        return TryAdd(s, b, last, busy, acc) ? 1 : 0;
    }

    private static int AddShuffle(Show s, int start, int len, int last, List<(int a, int b)> busy,
                                  Random rng, List<Wave2Block> acc)
    {
        // Random-effect block with a size of two to four and a speed of three to six tenths.
        var b = Wave2Block.Default(Wave2Effect.Random, 1, start, start + len - 1);
        b.Size = rng.Next(2, 5);
        b.SpeedTenths = rng.Next(3, 7);
        return TryAdd(s, b, last, busy, acc) ? 1 : 0;
    }

    private static int AddFirework(Show s, int start, int len, int last, List<(int a, int b)> busy,
                                   Random rng, List<Wave2Block> acc)
    {
        // Size one or two.
        var b = Wave2Block.Default(Wave2Effect.Firework, 1, start, start + len - 1);
        b.Size = rng.Next(1, 3);
        return TryAdd(s, b, last, busy, acc) ? 1 : 0;
    }

    private static int AddPopBurst(Show s, int start, int len, int last, List<(int a, int b)> busy,
                                   Random rng, List<Wave2Block> acc)
    {
        // One hit as an event, not a rhythm.
        var b = Wave2Block.Default(Wave2Effect.On, 1, start, start + len - 1);
        // Pop of three or five tenths with equal odds.
        b.PopTenths = rng.NextDouble() < 0.5 ? 3 : 5;
        return TryAdd(s, b, last, busy, acc) ? 1 : 0;
    }

    /// <summary>Two or three blocks over the same stretch in different layers.</summary>
    private static int AddLayered(Show s, int start, int len, int beat, int last,
                                  List<(int a, int b)> busy, Random rng, List<Wave2Block> acc,
                                  bool noPop = false)
    {
        // Counts the blocks placed; any value above zero counts as a placement in PlanWave2.
        int result = 0;
        // The main travelling effect takes layer 1, a random fill or a skip joins it.
        var bgEffect = Travel[rng.Next(Travel.Length)];
        // The bottom block uses a travelling effect even when the options fix a wave effect or a
        // module mask, as PlanWave2 sends those cases to Sweep instead.
        var bottom = Wave2Block.Default(bgEffect, 1, start, start + len - 1);
        // Without the bottom block, nothing else is tried.
        if (!TryAdd(s, bottom, last, busy, acc)) return 0;
        result++;

        // The middle block starts a beat later, so it is visible and not an exact copy.
        var off = start + beat;
        // Even odds of a random fill of at least 20 columns or a skip of at least 30, e.g. len 40
        // and beat 5 give 35 either way; len 24 and beat 8 give 20 or 30.
        var middle = rng.NextDouble() < 0.5
            ? Wave2Block.Default(Wave2Effect.Random, 2, off, off + Math.Max(20, len - beat) - 1)
            : Wave2Block.Default(Wave2Effect.Skip, 2, off, off + Math.Max(30, len - beat) - 1);
        if (middle.Effect == Wave2Effect.Random)
        {
            middle.Size = rng.Next(2, 4);
            middle.SpeedTenths = rng.Next(3, 6);
        }
        else
        {
            middle.Size = rng.Next(2, 4);
            middle.Direction = Wave2Direction.Both;
            if (!noPop)
            {
                middle.Repeat = Wave2Repeat.Loop;
                middle.PopTenths = 5;
            }
        }
        // The middle block failing still keeps the bottom one.
        if (TryAdd(s, middle, last, busy, acc)) result++;

        // Half the time a short On pops over the top so the stretch has a beat again.
        if (!noPop && rng.NextDouble() < 0.5)
        {
            // The top hit sits at the middle of the stretch and lasts two beats within 8..16
            // columns.
            var hit = start + len / 2;
            var top = Wave2Block.Default(Wave2Effect.On, 3, hit, hit + Math.Clamp(beat * 2, 8, 16) - 1);
            top.PopTenths = 3;
            if (TryAdd(s, top, last, busy, acc)) result++;
        }
        // One to three blocks.
        return result;
    }

    // ---------- sweeps ----------

    private static void PlanChorusLine(Show scratch, MusicAnalysis part, int first, int last,
                                       ChoreographyOptions o, double intensity, Random rng,
                                       List<AdvancedSweepBlock> accepted,
                                       IReadOnlyList<(int a, int b)> wanted,
                                       IReadOnlyList<(int a, int b)> sweepsBusy,
                                       IReadOnlyList<(int a, int b)> preferred,
                                       List<(int a, int b)> taken)
    {
        // Nothing is placed when chorus lines are turned off.
        if (!o.AllowChorusLine) return;

        // Preferred gaps go first, before the regular downbeat pass takes the song.
        if (preferred.Count > 0)
            PlanInPlaceOfSweeps(scratch, part, first, last, o, rng, accepted, sweepsBusy, preferred, taken);

        // Each wanted range is clipped to the part and needs at least 15 columns.
        foreach (var (fa, fb) in wanted)
        {
            var wa = Math.Max(first, fa);
            var wb = Math.Min(last, fb);
            if (wb - wa < 14) continue;
            // Wanted runs get a short fan or cascade, at most eight seconds long.
            var c = rng.NextDouble() < 0.5
                ? new Candidate(SweepEffect.Fan, rng.NextDouble() < 0.5 ? 2 : 3, 1, 3, 6)
                : new Candidate(SweepEffect.Cascade, rng.NextDouble() < 0.5 ? 2 : 3, 1, 3, 6);
            // Replaced by the operator's effect when one is forced.
            var cc = Constrain(c, o, rng);
            // Built first and removed again when its clearance past the wanted run
            // lands on a busy sweep range.
            var blockA = TryBuild(scratch, cc, wa, Math.Min(wb, wa + 80), last, rng, o);
            // Clearance is checked from after the wanted run, but not before wa, to Guard past the
            // block's end. For example, wanted 100..150 with a block 100..160 checks 151..170. A
            // block ending at 130 reaches only 140, so nothing is checked.
            if (blockA is not null)
            {
                var sa = Math.Max(wa, fb + 1);
                var ea = blockA.EndCol + Guard;
                if (ea >= sa && SweepsGuard.Overlaps(sweepsBusy, sa, ea))
                    AdvancedSweepsEditing.Delete(scratch, blockA.Id);
                else accepted.Add(blockA);
            }
        }

        // The same 20-column fallback grid as the wave pass.
        var downbeats = part.DownbeatCols.Length > 2
            ? part.DownbeatCols
            : Enumerable.Range(0, part.Cols / 20).Select(static i => i * 20).ToArray();

        // Seeded with the blocks from the earlier passes, so the downbeat picks move away from
        // them.
        var recent = new List<(SweepEffect fx, int variant)>();
        foreach (var b in accepted) recent.Add((b.Effect, b.Variant));
        // No downbeat pick starts before part column 20.
        var next = 20;
        var beat = (int)Math.Max(3, Math.Round(part.BeatCols_Period));

        foreach (var col in downbeats)
        {
            // Downbeats within 60 columns of the part's end are skipped.
            if (col < next || col > part.Cols - 60) continue;

            var sec = part.SectionAt(col);
            // Looks 40 columns ahead, further than the wave pass.
            var local = part.MeanEnergy(col, col + 40);
            var chance = sec.Kind switch
            {
                SectionKind.Chorus => 0.3,
                SectionKind.Build => 0.35,
                SectionKind.Verse => 0.14,
                _ => 0.07,
            };
            // Strong notes raise the chance to a floor, e.g. a verse with notes at 0.4 and no
            // required line goes from 0.14 to 0.25, and then × (0.6 + 0.32) = 0.23 before
            // intensity.
            if (o.ReactToNotes)
            {
                var notes = part.NoteDrive(col, col + 40);
                local = Math.Max(local, notes);
                // Notes pull a chorus line into a section that would take few.
                if (notes >= 0.3) chance = Math.Max(chance, o.RequireChorusLine ? 0.45 : 0.25);
            }
            // Energy and intensity scale the chance as in the wave pass.
            chance *= (0.6 + 0.8 * local) * intensity;
            if (rng.NextDouble() > chance) continue;

            // Absolute start of the block.
            var start = first + col;

            // Up to four draws: a block whose clearance lands on a busy sweep range is
            // removed again and the next draw tries another effect.
            AdvancedSweepBlock? block = null;
            // Stops at the first draw that yields a block whose clearance is free.
            for (var tries = 0; tries < 4 && block is null; tries++)
            {
                var c = Constrain(Pick(sec.Kind, local, rng, recent), o, rng);
                // Length in whole seconds, e.g. a start of 400 and 4 seconds end at 439, capped at
                // the part's end.
                var len = rng.Next(c.MinSeconds, c.MaxSeconds + 1);
                var end = Math.Min(last, start + len * 10 - 1);
                // A requested range already on a busy sweep range ends all draws at this downbeat.
                if (SweepsGuard.Overlaps(sweepsBusy, start, end + Guard)) break;
                // TryBuild may return a block shorter than requested, so the check below uses the
                // block's actual columns.
                block = TryBuild(scratch, c, start, end, last, rng, o);
                if (block is not null && SweepsGuard.Overlaps(sweepsBusy, block.StartCol, block.EndCol + Guard))
                {
                    AdvancedSweepsEditing.Delete(scratch, block.Id);
                    block = null;
                }
            }
            // No block means the downbeat adds nothing and next stays where it was.
            if (block is null) continue;
            // The block also joins recent, which discounts its effect and variant in later picks.
            accepted.Add(block);
            recent.Add((block.Effect, block.Variant));
            // The gap is half the block's length plus four beats, e.g. part column 100, a
            // 40-column block and beat 5 give 100 + 19 + 20 = 139.
            next = col + (block.EndCol - start) / 2 + beat * 4;
        }

        // With notes driving the plan, the longer gaps left between sweeps are filled too.
        if (o.ReactToNotes)
            FillGaps(scratch, part, first, last, o, rng, accepted, sweepsBusy);

        // A required chorus line is forced in when nothing else landed.
        if (o.RequireChorusLine && accepted.Count == 0)
            ForceChorusLine(scratch, part, first, last, intensity, rng, accepted, sweepsBusy, o);
    }

    /// <summary>
    /// Fills long free stretches between sweeps at downbeats with enough note activity,
    /// one block per pass, until no stretch takes another block.
    /// </summary>
    private static void FillGaps(Show scratch, MusicAnalysis part, int first, int last,
                                 ChoreographyOptions o, Random rng,
                                 List<AdvancedSweepBlock> accepted,
                                 IReadOnlyList<(int a, int b)> sweepsBusy)
    {
        // A required chorus line takes shorter gaps and softer notes.
        var reqA = o.RequireChorusLine;
        // A required chorus line lowers the smallest gap worth filling from 100 to 60 columns.
        var minGap = reqA ? 60 : 100;
        // The note floor a downbeat must reach.
        var noteFloor = reqA ? 0.12 : 0.3;
        // The same 20-column fallback grid.
        var downbeats = part.DownbeatCols.Length > 2
            ? part.DownbeatCols
            : Enumerable.Range(0, part.Cols / 20).Select(static i => i * 20).ToArray();
        // Remember what already went into the show, so the picks keep varying.
        var recent = new List<(SweepEffect fx, int variant)>();
        // Seeded with all accepted blocks so far, including the downbeat pass's.
        foreach (var b in accepted) recent.Add((b.Effect, b.Variant));

        // Positions where every try failed are not retried in later passes.
        var settled = new HashSet<int>();

        // At most 40 passes, each adding at most one block before the gaps are measured again.
        for (var pass = 0; pass < 40; pass++)
        {
            // Gaps between the covering blocks; the region end closes the last gap.
            var covered = (scratch.AdvancedSweeps?.Blocks ?? [])
                .Where(b => b.EndCol >= first && b.StartCol <= last)
                .Select(static b => (a: b.StartCol, b: b.EndCol))
                .OrderBy(static x => x.a)
                .ToList();
            // A sentinel just past the region closes the last gap, e.g. last 499 adds (500, 500).
            covered.Add((last + 1, last + 1));

            // Every sweep block in the scratch show that touches the region counts as cover,
            // including existing ones.
            var prevEnd = first;
            var gap = false;
            foreach (var (a, b) in covered)
            {
                // Example: prevEnd 1000 and the next block at 1120 give a gap of 120, which passes
                // a minGap of 100.
                if (a - prevEnd > minGap)
                {
                    // Last free column before the next block.
                    var hi = a - 1;
                    foreach (var d in downbeats)
                    {
                        var pos = first + d;
                        // A fill must start at least eight columns into the gap and at least 25
                        // before its end, and no position already given up is tried again.
                        if (pos < prevEnd + 8 || pos > hi - 25 || settled.Contains(pos)) continue;
                        // Note drive is read in part columns.
                        if (part.NoteDrive(d, d + 40) < noteFloor) continue;
                        var sec2 = part.SectionAt(d);
                        // The level used for picking is the higher of energy and note drive.
                        var level = Math.Max(part.MeanEnergy(d, d + 40), part.NoteDrive(d, d + 40));
                        AdvancedSweepBlock? chosen = null;
                        for (var tries = 0; tries < 3 && chosen is null; tries++)
                        {
                            var c = Constrain(Pick(sec2.Kind, level, rng, recent), o, rng);
                            // The fill ends at least two columns before the next block and never
                            // past the region.
                            var end = Math.Min(Math.Min(last, hi - 2), pos + rng.Next(c.MinSeconds, c.MaxSeconds + 1) * 10 - 1);
                            // A requested range on a busy sweep range ends the draws at this
                            // position.
                            if (SweepsGuard.Overlaps(sweepsBusy, pos, end + Guard)) break;
                            chosen = TryBuild(scratch, c, pos, end, last, rng, o);
                            // A fill whose clearance lands on a busy sweep range is removed again.
                            if (chosen is not null && SweepsGuard.Overlaps(sweepsBusy, chosen.StartCol, chosen.EndCol + Guard))
                            {
                                AdvancedSweepsEditing.Delete(scratch, chosen.Id);
                                chosen = null;
                            }
                        }
                        // Positions where every draw failed are remembered and skipped in later
                        // passes.
                        if (chosen is null)
                        {
                            settled.Add(pos);
                            continue;
                        }
                        // After one fill, the pass ends so the gaps are measured again with the
                        // new block.
                        accepted.Add(chosen);
                        recent.Add((chosen.Effect, chosen.Variant));
                        gap = true;
                        break;
                    }
                    if (gap) break;
                }
                // Math.Max keeps prevEnd from moving back when blocks overlap.
                prevEnd = Math.Max(prevEnd, b + 1);
            }
            // A pass that placed nothing ends the filling.
            if (!gap) return;
        }
    }

    /// <summary>
    /// Places chorus lines into the preferred gaps round the water effects. Each block
    /// takes one half of a valve split, and about half of the time the other half is
    /// stacked over the same stretch.
    /// </summary>
    private static void PlanInPlaceOfSweeps(Show scratch, MusicAnalysis part, int first, int last,
                                            ChoreographyOptions o, Random rng,
                                            List<AdvancedSweepBlock> accepted,
                                            IReadOnlyList<(int a, int b)> sweepsBusy,
                                            IReadOnlyList<(int a, int b)> preferred,
                                            List<(int a, int b)> taken)
    {
        // Seeded with already accepted blocks, so picks vary against them.
        var recent = new List<(SweepEffect fx, int variant)>();
        foreach (var b in accepted) recent.Add((b.Effect, b.Variant));
        // Same beat length rule, used to step the cursor.
        var beat = (int)Math.Max(3, Math.Round(part.BeatCols_Period));
        var gaps = new List<(int a, int b)>();
        // Preferred ranges within five columns of each other are merged, e.g. (90, 135) and (138,
        // 200) become (90, 200).
        foreach (var (a, b) in preferred.OrderBy(static p => p.a))
        {
            if (gaps.Count > 0 && a <= gaps[^1].b + 5) gaps[^1] = (gaps[^1].a, Math.Max(gaps[^1].b, b));
            else gaps.Add((a, b));
        }
        // The valve splits a block and its stacked partner take turns on.
        var dual = new[]
        {
            (SweepLayout.GroupValves(SweepGroup.GroupA), SweepLayout.GroupValves(SweepGroup.GroupB)),
            (Mods(3, 4, 5), Mods(1, 2, 6, 7)),
        };
        // Each merged gap is walked from its start with a cursor.
        foreach (var (a, b) in gaps)
        {
            var ga = Math.Max(first, a);
            var gb = Math.Min(last, b);
            // A gap needs at least 21 columns inside the part and must overlap a busy sweep range;
            // other gaps are left to the later passes.
            if (gb - ga < 20 || !SweepsGuard.Overlaps(sweepsBusy, ga, gb)) continue;
            // Up to four attempts per gap, successful or not, while at least 20 columns remain.
            for (int cursor = ga, tries = 0; tries < 4 && gb - cursor >= 20; tries++)
            {
                // The cursor is absolute, so part lookups subtract first.
                var sec = part.SectionAt(cursor - first);
                var local = part.MeanEnergy(cursor - first, cursor - first + 40);
                var c = Constrain(Pick(sec.Kind, local, rng, recent), o, rng);
                // The block never runs past the gap.
                var end = Math.Min(gb, cursor + rng.Next(c.MinSeconds, c.MaxSeconds + 1) * 10 - 1);
                // Has 55% odds of stacking the other half of the split over this block.
                var second = rng.NextDouble() < 0.55;
                var pick = dual[rng.Next(dual.Length)];
                var first2 = rng.NextDouble() < 0.5;
                // With a partner, first2 picks which half goes first and the partner takes the
                // other; without one, either half is drawn.
                var mask = second ? (first2 ? pick.Item1 : pick.Item2) : (rng.NextDouble() < 0.5 ? pick.Item1 : pick.Item2);
                // A lone block tries the full valve set before its half; one with a partner is
                // limited to its half.
                var others = !second ? new[] { ValveSet.All, mask }
                    : new[] { mask };
                var block = TryBuild(scratch, c, cursor, end, last, rng, o, others);
                // A failed build moves the cursor on by two beats.
                if (block is null) { cursor += beat * 2; continue; }
                // The clearance check runs from after the gap, or from the block's start if later,
                // to Guard past its end, e.g. a gap ending at 300 and a block 260..299 check
                // 301..309. On overlap the block is removed and the gap given up.
                if (SweepsGuard.Overlaps(sweepsBusy, Math.Max(block.StartCol, b + 1), block.EndCol + Guard))
                {
                    AdvancedSweepsEditing.Delete(scratch, block.Id);
                    break;
                }
                // Recorded as taken so the caller knows these columns went to chorus lines.
                accepted.Add(block);
                taken.Add((block.StartCol, block.EndCol));
                recent.Add((block.Effect, block.Variant));

                // The other half of the split is stacked over the same stretch.
                if (second)
                {
                    // The other half: mask2 is Item1 exactly when the first block did not use it.
                    var mask2 = !first2 ? pick.Item1 : pick.Item2;
                    // A fresh pick, with the first block already in recent, so the stacked block
                    // is likely to differ.
                    var c2 = Constrain(Pick(sec.Kind, local, rng, recent), o, rng);
                    // Over exactly the first block's columns, limited to the other half.
                    var block2 = TryBuild(scratch, c2, block.StartCol, block.EndCol, last, rng, o,
                        [mask2]);
                    if (block2 is not null)
                    {
                        // A stacked block failing the clearance check is removed alone; the first
                        // block stays.
                        if (SweepsGuard.Overlaps(sweepsBusy, Math.Max(block2.StartCol, b + 1), block2.EndCol + Guard))
                        {
                            AdvancedSweepsEditing.Delete(scratch, block2.Id);
                        }
                        else
                        {
                            accepted.Add(block2);
                            taken.Add((block2.StartCol, block2.EndCol));
                            recent.Add((block2.Effect, block2.Variant));
                        }
                    }
                }
                // The next attempt starts one beat after the block.
                cursor = block.EndCol + 1 + beat;
            }
        }
    }

    /// <summary>
    /// Places a travelling wave at the loudest stretches of the part, trying the ten
    /// best in turn and stopping at the first that fits.
    /// </summary>
    private static void ForceWave(Show scratch, MusicAnalysis part, int first, int last,
                                  List<(int a, int b)> busy, Random rng, List<Wave2Block> accepted,
                                  ChoreographyOptions o)
    {
        // Same beat rule as the wave pass.
        var beat = (int)Math.Max(3, Math.Round(part.BeatCols_Period));
        // Six beats held within 24..60 columns.
        var len = Math.Clamp(beat * 6, 24, 60);

        // Candidate starts are 3, 11, 19, ... every eight columns, ending at least two columns
        // before the part's end, ranked by mean energy over the block. The ten loudest are tried.
        foreach (var (l, _) in Enumerable.Range(0, Math.Max(1, (part.Cols - len) / 8))
            .Select(static i => 3 + i * 8)
            .Where(l => l + len <= part.Cols - 2)
            .Select(l => (l, energy: part.MeanEnergy(l, l + len)))
            .OrderByDescending(static t => t.energy).Take(10))
        {
            // The first travelling block or pair placed ends the search; the options' fixed effect
            // and module mask still apply.
            if (AddTraveling(scratch, first + l, len, beat, last, busy, rng, accepted, o) > 0)
                return;
        }
    }

    /// <summary>
    /// Places one required chorus line at the loudest stretches of the part, trying the
    /// ten best with up to five draws each and stopping at the first that fits.
    /// </summary>
    private static void ForceChorusLine(Show scratch, MusicAnalysis part, int first, int last,
                                        double intensity, Random rng,
                                        List<AdvancedSweepBlock> accepted,
                                        IReadOnlyList<(int a, int b)> sweepsBusy,
                                        ChoreographyOptions o)
    {
        // Candidate starts are 4, 14, 24, ... every ten columns, ranked by 40-column energy; the
        // ten loudest are tried.
        foreach (var (col, _) in Enumerable.Range(0, Math.Max(1, (part.Cols - 30) / 10))
            .Select(static i => 4 + i * 10)
            .Where(l => l <= part.Cols - 25)
            .Select(l => (l, energy: part.MeanEnergy(l, l + 40)))
            .OrderByDescending(static t => t.energy).Take(10).ToList())
        {
            // The section at the candidate decides which table Pick uses.
            var sec = part.SectionAt(col);
            // Up to five draws per candidate.
            for (var tries = 0; tries < 5; tries++)
            {
            // Picked without recent, so no discount applies.
            var c = Constrain(Pick(sec.Kind, part.MeanEnergy(col, col + 40), rng), o, rng);
            var start = first + col;
            // Length in whole seconds, capped at the part's end.
            var end = Math.Min(last, start + rng.Next(c.MinSeconds, c.MaxSeconds + 1) * 10 - 1);
            // Shorter than 16 columns or with clearance on a busy sweep range, the draw is
            // skipped.
            if (end - start < 15 || SweepsGuard.Overlaps(sweepsBusy, start, end + Guard)) continue;
            // A failed build moves on to the next draw.
            var block = TryBuild(scratch, c, start, end, last, rng, o);
            if (block is null) continue;
            // Checked again on the built block, since TryBuild may have shortened it.
            if (SweepsGuard.Overlaps(sweepsBusy, block.StartCol, block.EndCol + Guard))
            {
                AdvancedSweepsEditing.Delete(scratch, block.Id);
                continue;
            }
            // One block is enough; the search stops.
            accepted.Add(block);
            return;
            }
        }
    }

    /// <summary>
    /// Picks the next candidate from the weighted combinations. Loud chorus and build
    /// sections lean on fan, cascade and formation, builds add pinwheel, quiet sections
    /// lead with cascade. Recent effects and variants get a discount before the draw.
    /// </summary>
    private static Candidate Pick(SectionKind kind, double e, Random rng,
        IReadOnlyList<(SweepEffect fx, int variant)>? recent = null)
    {
        // Only chorus or build sections above 0.55 energy take the loud table; a quiet build takes
        // the build table.
        var chorusish = kind is SectionKind.Chorus or SectionKind.Build;
        var loud = chorusish && e > 0.55;
        var buildish = kind == SectionKind.Build;
        var table = new List<Candidate>();

        // Spreads the weight of an effect evenly over its variants.
        void Add(SweepEffect fx, int[] variants, double weight, int min, int max)
        {
            // e.g. Fan at weight 3.0 over four variants gives 0.75 each.
            foreach (var v in variants)
                table.Add(new Candidate(fx, v, weight / variants.Length, min, max));
        }

        if (loud)
        {
            Add(SweepEffect.Fan, [0, 1, 2, 3], 3.0, 3, 6);
            Add(SweepEffect.Cascade, [0, 1, 2, 3], 3.0, 3, 6);
            // Eight formation variants share 3.0, so 0.375 each.
            Add(SweepEffect.Formation, [1, 2, 3,4, 5, 6, 7, 8], 3.0, 4, 8);
            Add(SweepEffect.Wiggle,[3,4,5,6],1.5,3,6);
            Add(SweepEffect.Swoop, [0, 1], 1.5, 4, 8);
            Add(SweepEffect.TravelingSine, [0, 1, 2, 3], 1.5, 4, 8);
            Add(SweepEffect.Pinwheel, [0, 1, 2], 1.5, 4, 8);
            Add(SweepEffect.Legacy, [0, 1, 2, 3], 0.8, 4, 8);
        }
        else if (buildish)
        {
            Add(SweepEffect.Fan, [0, 1, 2, 3], 3.0, 3, 6);
            Add(SweepEffect.Pinwheel, [0, 1, 2], 2.0, 4, 8);
            // Nine formation variants here, 0.333 each.
            Add(SweepEffect.Formation, [0, 1, 2, 3,4, 5, 6, 7, 8], 3.0, 4, 8);
            Add(SweepEffect.Cascade, [0, 1, 2, 3], 2.5, 3, 6);
            Add(SweepEffect.Wiggle, [1, 2, 3,5], 1, 3, 6);
            Add(SweepEffect.Swoop, [0, 1], 1.0, 4, 8);
            Add(SweepEffect.Legacy, [0, 1, 2, 3], 0.7, 4, 8);
        }
        else
        {
            Add(SweepEffect.Cascade, [0, 1, 2, 3], 3.0, 3, 6);
            Add(SweepEffect.Swoop, [0, 1], 2.0, 4, 8);
            Add(SweepEffect.Wiggle, [0,1,2,3,4], 2.0, 3, 6);
            Add(SweepEffect.Formation, [0,3,4,5,6,7], 2.0, 4, 8);
            Add(SweepEffect.Fan, [0, 1, 2, 3], 1.5, 3, 6);
            // The quiet table is the only one letting Legacy run up to ten seconds.
            Add(SweepEffect.Legacy, [0, 1, 2, 3], 1.2, 4, 10);
        }

        // Repeats of the last effects and of any used variant get a discount before
        // the draw, so blocks in a row keep changing.
        if (recent is { Count: > 0 })
        {
            // Multipliers stack: 0.15 if the effect was the last one, or else 0.5 if it was the
            // one before, and 0.4 if this effect and variant appear anywhere in recent. e.g. Fan 1
            // at 0.75 right after Fan 1 drops to 0.045.
            for (var i = 0; i < table.Count; i++)
            {
                var t = table[i];
                double mul = 1.0;
                if (recent[^1].fx == t.Effect) mul *= 0.15;
                else if (recent.Count > 1 && recent[^2].fx == t.Effect) mul *= 0.5;
                if (recent.Any(r => r.fx == t.Effect && r.variant == t.Variant)) mul *= 0.4;
                table[i] = t with { Weight = t.Weight * mul };
            }
        }

        // Same weighted draw as for wave gestures, falling back to the first entry.
        var total = table.Sum(static t => t.Weight);
        var roll = rng.NextDouble() * total;
        foreach (var t in table)
        {
            roll -= t.Weight;
            if (roll <= 0) return t;
        }
        return table[0];
    }

    /// <summary>
    /// A chorus-line candidate. <paramref name="Variant"/> is the effect's variant as the
    /// editor numbers it; <paramref name="Style"/> is set for fans only.
    /// </summary>
    private sealed record Candidate(SweepEffect Effect, int Variant, double Weight, int MinSeconds, int MaxSeconds, FanStyle? Style = null);

    /// <summary>
    /// Applies the chorus effect and direction chosen in the options to a candidate,
    /// so the editors still validate whatever we ask for.
    /// </summary>
    private static Candidate Constrain(Candidate c, ChoreographyOptions o, Random rng)
    {
        // With no forced effect, the candidate passes through unchanged.
        var forced = o.ChorusEffect;
        if (forced is null) return c;

        // Forced candidates carry weight 1, which is never used after the pick.
        return forced switch
        {
            // Fan: side and style.
            SweepEffect.Fan => Fan(),

            // Pinwheel: side or ping-pong.
            SweepEffect.Pinwheel => new Candidate(forced.Value,
                o.ChorusDirection switch { ChorusDirection.Left => 1, ChorusDirection.Right => 0, ChorusDirection.PingPong => 2, _ => rng.Next(3) }, 1, 4, 8),

            // Custom: one of the motion effects, drawn when none was chosen.
            SweepEffect.Custom => (o.ChorusMotion == ChorusMotion.Auto ? (ChorusMotion)rng.Next(1, 5) : o.ChorusMotion) switch
                {
                    ChorusMotion.Wiggle => new Candidate(SweepEffect.Wiggle, new[] { 3, 4, 5, 6 }[rng.Next(4)], 1, 3, 6),
                    ChorusMotion.Swoop => new Candidate(SweepEffect.Swoop, rng.Next(2), 1, 4, 8),
                    ChorusMotion.Opposed => new Candidate(forced.Value, 1, 1, 4, 8),
                    _ => new Candidate(forced.Value, 0, 1, 4, 8),
                },

            SweepEffect.Legacy when c.Effect != forced.Value => new Candidate(forced.Value, rng.Next(4), 1, 4, 8),
            SweepEffect.Legacy => c,

            // Cascade: the chosen direction, or one drawn.
            SweepEffect.Cascade => new Candidate(forced.Value,
                o.DominoDirection is DominoDirection.Auto ? rng.Next(4) : (int)o.DominoDirection, 1, 3, 6),

            _ when c.Effect != forced.Value => new Candidate(forced.Value, rng.Next(4), 1, 3, 6),
            _ => c,
        };

        // Builds the fan candidate from the chosen side and style.
        Candidate Fan()
        {
            // Without a left or right choice, the side is a coin toss.
            var right = o.ChorusDirection switch { ChorusDirection.Left => false, ChorusDirection.Right => true, _ => rng.Next(2) == 0 };
            // No chosen style draws one of the five.
            FanStyle[] pool = [FanStyle.Full, FanStyle.TwoToSix, FanStyle.ThreeToFive, FanStyle.SidesToCenter, FanStyle.CenterToSides];
            // The chosen style, or one of the five drawn.
            FanStyle style = o.ChorusFanStyle ?? pool[rng.Next(pool.Length)];
            // At least 3 seconds and at least the fan's own minimum rounded up; the maximum is one
            // more, but never below 6. e.g. 4.2 gives 5..6, and 6.5 gives 7..8.
            var floor = Math.Max(3, (int)Math.Ceiling(SweepFan.MinSeconds(style)));
            // The style is kept so that TryBuild can limit the valves to that fan's.
            return new Candidate(forced.Value, SweepFan.VariantOf(style, right), 1, floor, Math.Max(6, floor + 1), style);
        }
    }

    /// <summary>Valve set of the given modules.</summary>
    private static ValveSet Mods(params int[] modules)
    {
        // Union of the group valves for each module number, with the number cast straight to
        // SweepGroup.
        var set = ValveSet.Empty;
        foreach (var m in modules) set = set.Union(SweepLayout.GroupValves((SweepGroup)m));
        return set;
    }

    /// <summary>
    /// Keeps only the valves whose mirror is also in the set.
    /// </summary>
    private static ValveSet Mirrored(ValveSet valves)
    {
        // A valve v is kept only when valve 22 - v is also present, e.g. 3 only together with 19.
        var used = valves.Valves.ToHashSet();
        return ValveSet.FromValves(used.Where(v => used.Contains(22 - v)));
    }

    /// <summary>True when every valve has its mirror in the set, i.e. the effect hits both sides alike.</summary>
    private static bool IsMirrored(ValveSet valves)
    {
        // An empty set counts as mirrored.
        var used = valves.Valves.ToHashSet();
        return used.All(v => used.Contains(22 - v));
    }

    /// <summary>
    /// Builds the block the plan wants over one of several valve sets in turn, and
    /// retries once at the effect's own minimum length when the stretch is too short.
    /// Returns null when nothing fits.
    /// </summary>
    private static AdvancedSweepBlock? TryBuild(Show scratch, Candidate c, int start, int end, int regionLast, Random rng, ChoreographyOptions o, IReadOnlyList<ValveSet>? only = null)
    {
        // The full set, sometimes after one group, then smaller module sets.
        var others = new List<ValveSet> { ValveSet.All };
        // There are 25% odds GroupA is tried before the full set and 20% GroupB; otherwise the
        // full set comes first.
        var roll = rng.NextDouble();
        if (roll < 0.25) others.Insert(0, SweepLayout.GroupValves(SweepGroup.GroupA));
        else if (roll < 0.45) others.Insert(0, SweepLayout.GroupValves(SweepGroup.GroupB));

        // Progressively smaller module sets as fallbacks.
        others.Add(Mods(2, 3, 4, 5, 6));
        others.Add(Mods(3, 4, 5));
        others.Add(Mods(4));

        // A caller's list replaces all of these; the roll above is still drawn, so the random
        // sequence advances the same.
        if (only is not null) others = [.. only];
        // Without a module mask only sets that hit both sides alike are kept.
        if (o.ChorusModuleMask == 0) others.RemoveAll(static v => !IsMirrored(v));

        // With a module mask, the allowed modules form the only set, and the mirror filtering
        // below is skipped.
        ValveSet? dual = null;
        if (o.ChorusModuleMask != 0)
        {
            var union = ValveSet.Empty;
            // Bit m-1 selects module m, e.g. mask 20 sets bits 2 and 4, so modules 3 and 5.
            for (var m = 1; m <= 7; m++) if ((o.ChorusModuleMask & (1 << (m - 1))) != 0) union = union.Union(SweepLayout.GroupValves((SweepGroup)m));
            others = [union];
            // Kept to intersect with a forced fan's valves.
            dual = union;
        }

        // A forced fan style uses that fan's valves only.
        if (o.ChorusEffect is not null && o.ChorusEffect == SweepEffect.Fan && c.Style is { } style)
        {
            var mirrored = SweepFan.ValvesOf(style);
            // A.Except(A.Except(B)) is the intersection, e.g. {1,2,3} and {2,3,4} give {2,3}.
            others = [dual is { } dv ? mirrored.Except(mirrored.Except(dv)) : mirrored];
        }

        // Wiggle keeps only centre-slot valves and Swoop only left and right; sets left empty are
        // dropped.
        if (c.Effect is SweepEffect.Wiggle or SweepEffect.Swoop)
        {
            var slots = c.Effect == SweepEffect.Wiggle ? SweepSlot.Center : SweepSlot.Left | SweepSlot.Right;
            others = others.Select(v => v.Except(v.Except(SweepLayout.SlotValves(slots)))).Where(static v => !v.IsEmpty).ToList();
        }

        // Sets are tried in order, and the first that yields a block wins.
        foreach (var group in others)
        {
            try
            {
                // The first attempt uses the requested end; a second may use the effect's own
                // minimum.
                var cap = end;
                for (var shortened = 0; shortened < 2; shortened++)
                {
                    // A fresh model per attempt, built over the scratch show so it sees every
                    // block placed so far.
                    var m = new EffectBuilderModel(scratch, SweepCalibration.Assumed, start, cap);
                    m.SetEffect(c.Effect);
                    m.SetVariant(c.Variant);
                    // Valves already in use over these columns are removed.
                    var valves = group.Except(m.Busy);
                    // Fewer than three valves moves on to the next set.
                    if (valves.Count < 3) break;
                    if (o.ChorusModuleMask == 0)
                    {
                        // Without a module mask, unpaired valves left after the busy removal are
                        // dropped too.
                        valves = Mirrored(valves);
                        if (valves.Count < 3) break;
                    }
                    m.ForceSelect(valves);

                    // Anything other than a too-short result moves on to the next set.
                    var evaluation = m.Evaluate();
                    if (!evaluation.CanApply)
                    {
                        if (evaluation.TooShortMinCells is not { } min) break;
                        // One retry at the effect's own minimum, never past the region.
                        if (shortened == 1 || start + min - 1 > regionLast) break;
                        // One retry at the minimum, e.g. start 400 and a minimum of 45 cells give
                        // a cap of 444, only when that stays inside the region.
                        cap = start + min - 1;
                        continue;
                    }
                    // Added into the scratch show, so later builds and passes treat it as placed.
                    var result = AdvancedSweepsEditing.Add(scratch, evaluation.Block!, SweepCalibration.Assumed);
                    if (!result.Ok) break;
                    // A block that ends past the region is dropped again.
                    if (result.Block.EndCol > regionLast)
                    {
                        // A block the editor extends past the region is removed again.
                        AdvancedSweepsEditing.Delete(scratch, result.Block.Id);
                        break;
                    }
                    return result.Block;
                }
            }
            catch (Exception)
            {
                // A set the builder rejects moves on to the next one.
            }
        }
        // No set produced a block.
        return null;
    }
}
