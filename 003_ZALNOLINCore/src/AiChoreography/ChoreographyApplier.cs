/*
 * Writes a planned choreography into a show's grid of rows and columns and returns every touched
 * cell for undo. ApplyAll snapshots the Wave 2 and Advanced Sweeps block lists and may remove
 * existing blocks. It then calls Apply for the per-cell work, adds the plan's blocks and snapshots
 * again. Apply clears the rows that RowsToClear picks from the options, then writes water, lights,
 * sweep triples, lighting effect spans and waves. In region mode it then puts back the states that
 * were in effect just past the region, and every cell passes through one shared tracker before its
 * first write.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Writes a ChoreographyPlan into the show grid (cleanup/clear first, then write every event), and
/// returns the changes so the caller can record them for undo.
/// </summary>
public static class ChoreographyApplier
{
    /// <summary>
    /// With Water on, these rows are all cleared, and in region mode their levels just past the
    /// region are captured and put back.
    /// </summary>
    internal static readonly string[] AllWaterRows =
    {
        "Ring 1 -> A", "Ring 1 -> B", "Ring 3 -> A", "Ring 3 -> B", "Ring 4 -> A",
        "Ring 4 -> B", "Ring 5 -> A", "Ring 5 -> B", "Candelabra -> A", "Candelabra -> B",
        "Sweeps -> A", "Sweeps -> B", "Peacock", "Helix", "Spout", "Doves", "Bazookas"
    };

    // "Module 1".."Module 7"
    internal static readonly string[] ModuleRows = Enumerable.Range(1, 7).Select(i => $"Module {i}").ToArray();

    /// <summary>
    /// Sweep motion is split over three rows, each holding one part of the Speed/Direction/Distance
    /// triple at a column.
    /// </summary>
    private static readonly string[] SweepRows = { "Speed", "Direction", "Distance" };

    /// <summary>
    /// Accent light rows; with Lights on, their colors are captured and restored along with the
    /// module rows.
    /// </summary>
    internal static readonly string[] AccentRows =
    {
        "Spout/Helix Left", "Spout/Helix Right", "Dove Left", "Dove Right", "Peacock Lights"
    };

    // rows that are cleared before the plan is written
    private static IEnumerable<string> RowsToClear(ChoreographyOptions o)
    {
        if (o.Water) foreach (var r in AllWaterRows) yield return r;
        // Create New clears more than Enhance: the sweep rows and "Lighting Effects" are only
        // cleared when fresh.
        var fresh = o.Mode == ChoreographyMode.CreateNew;
        if (fresh && o.Water && o.SweepMotion) foreach (var r in SweepRows) yield return r;
        if (fresh && o.Lights && o.ModuleFx) yield return "Lighting Effects";
        if (o.Lights)
        {
            // Example: Enhance with Lights on, Water off and AdvancedLighting off yields the seven
            // module rows and the accent rows, but no Left/Right side rows.
            foreach (var r in ModuleRows) yield return r;
            // In Create New the accent rows are cleared only when Water is also on; in Enhance
            // they are cleared whenever Lights is on.
            if (o.Water || !fresh) foreach (var r in AccentRows) yield return r;
        }
        if (o.Lights && (fresh || o.AdvancedLighting))
            foreach (var r in ModuleRows) { yield return $"{r} - Left Side"; yield return $"{r} - Right Side"; }
        if (o.Waves) yield return "Wave";
        // Extra rows are yielded as given, so a row may come twice; that does no harm, since trk
        // records each cell once and clearing again only writes the same empty values.
        foreach (var r in o.ExtraClearRows) yield return r;
    }

    /// <summary>Whether applying this plan would overwrite (clear) anything already in the rows it owns.</summary>
    public static bool WouldReplaceExisting(Show show, ChoreographyOptions o)
    {
        // No region is passed here, so a cell anywhere in a cleared row counts, even one that a
        // region apply would leave alone.
        foreach (var row in RowsToClear(o))
            if (show.Grid.TryGetValue(row, out var cells) && cells.Count > 0) return true;
        return false;
    }

    /// <summary>
    /// A single applied choreography plan plus the edits it produced.
    /// <para>
    /// The <see cref="Changes"/> payload covers the per-cell writes (water, lights, sweep, FX, waves);
    /// the snapshot lists cover the Wave 2 / Advanced Sweeps block changes that
    /// <see cref="Changes"/> cannot represent — those go down the same undo entry via
    /// <see cref="UndoHistory.RecordCombined"/> when recorded through <see cref="RecordTo"/>.
    /// </para>
    /// </summary>
    public sealed record ChoreographyApplyResult(
        List<CellChange> Changes,
        List<AdvancedSweepBlock> SweepsBefore,
        List<AdvancedSweepBlock> SweepsAfter,
        List<Wave2Block> Wave2Before,
        List<Wave2Block> Wave2After,
        List<Wave2Block> AddedWave2,
        List<AdvancedSweepBlock> AddedSweeps)
    {
        /// <summary>Record the whole apply (per-cell + block changes) as ONE undo entry.</summary>
        public void RecordTo(UndoHistory history, string description, string type = "ai") =>
            history.RecordCombined(type, description, Changes, SweepsBefore, SweepsAfter, Wave2Before, Wave2After);
    }

    /// <summary>
    /// Apply a plan and capture the Wave 2 / Advanced Sweeps block lists before and after the write,
    /// so the caller can record everything as a single combined undo step.
    /// </summary>
    public static ChoreographyApplyResult ApplyAll(Show show, ChoreographyPlan plan, ChoreographyOptions options,
        (int First, int Last)? region = null)
    {
        // Both snapshots are taken before any block is removed, so the single undo entry can bring
        // back removed blocks as well as drop added ones.
        var sweepsBefore = AdvancedSweepsEditing.Snapshot(show);
        var wave2Before = Wave2Editing.Snapshot(show);

        // Create New choreography owns the package: its Advanced Sweeps / Wave 2 boxes replace
        // any previous ones inside the region, or across the show when no region is given.
        if (options.Mode == ChoreographyMode.CreateNew && options.UseWave2AndChorusLine)
            BlockPlanner.RemoveBlocksInside(show, region?.First ?? 0, region?.Last ?? 1073741823);

        List<CellChange> changes;

        // Without smart water ingredients, the existing Advanced Sweeps / Wave 2 blocks starting in the
        // region are removed unless the options allow them.
        if (options.Water && options.Ingredients.HasFlag(WaterIngredients.Smart) == false)
        {
            // With no region, 0 and this constant serve as an open-ended column range for the
            // StartCol test.
            int first = region?.First ?? 0, last = region?.Last ?? 1073741823; // region is an inclusive col range
            // Only a block's start column is tested, so a block that starts before the region but
            // runs into it is kept.
            if (!options.AllowChorusLine)
                show.AdvancedSweeps?.Blocks.RemoveAll(b => b.StartCol >= first && b.StartCol <= last);
            if (!options.AllowWave2)
            {
                var wave2 = show.Wave2;
                if (wave2 != null)
                {
                    wave2.Blocks.RemoveAll(b => b.StartCol >= first && b.StartCol <= last);
                    // A Wave 2 list left empty is replaced by null rather than kept as an empty
                    // container.
                    if (wave2.Blocks.Count == 0) show.Wave2 = null;
                }
            }
        }

        // Per-cell writes run after the block removals above and before the plan's blocks are
        // inserted below.
        changes = Apply(show, plan, options, region);

        // Wave 2 / Advanced Sweeps are block lists (per-block, not a per-cell grid track). Upsert
        // them into the show model now; raw block-list undo is captured by the caller through
        // ApplyResult.RecordTo (RecordCombined), so Edit → Undo can roll these back too.
        var addedWave2 = new List<Wave2Block>();
        foreach (var b in plan.Wave2Blocks)
        {
            // Only upserts that report Ok with a block are listed in the result; failed ones are
            // left out without error.
            var result = Wave2Editing.Upsert(show, b);
            if (result is { Ok: true, Block: { } added }) addedWave2.Add(added);
        }

        var addedSweeps = new List<AdvancedSweepBlock>();
        foreach (var b in plan.SweepBlocks)
        {
            var result = AdvancedSweepsEditing.Add(show, b, SweepCalibration.Assumed);
            if (result is { Ok: true, Block: { } added }) addedSweeps.Add(added);
        }

        // The after-snapshots are taken once all plan blocks are in, so undo compares the full
        // before and after block lists.
        return new ChoreographyApplyResult(
            changes,
            sweepsBefore,
            AdvancedSweepsEditing.Snapshot(show),
            wave2Before,
            Wave2Editing.Snapshot(show),
            addedWave2,
            addedSweeps);
    }

    /// <summary>
    /// Write the plan into the grid and collect one undo entry. <paramref name="region"/> (inclusive
    /// first..last cols), when given, limits the clearing to that range, and after the write the states
    /// that were in effect just past its end are put back there.
    /// </summary>
    public static List<CellChange> Apply(Show show, ChoreographyPlan plan, ChoreographyOptions options,
        (int First, int Last)? region = null)
    {
        var tracker = new ChangeSetBuilder(show);
        var tracked = new HashSet<(string Row, int Col)>();
        // trk hands each (row, col) to the tracker only on its first touch, and every write below
        // calls it before changing the cell, so the tracker sees each cell as it was before this
        // apply.
        void trk(string row, int col) { if (tracked.Add((row, col))) tracker.Track(row, col); }

        // The after-region state is captured before clearing, because clearing and writing would
        // change what the scans past the region find.
        StateAfter? before = region is { } r ? CaptureStateAfter(show, options, r) : null;

        bool enhance = options.Mode == ChoreographyMode.Enhance;
        foreach (var row in RowsToClear(options))
        {
            if (!show.Grid.TryGetValue(row, out var rowCells)) continue;
            // Iterating a copy keeps the loop valid if RemoveCellIfEmpty takes the cell out of
            // this row.
            foreach (var (col, cell) in rowCells.ToList())
            {
                // Region bounds are inclusive: with region (100, 199), columns 100 and 199 are
                // cleared, 99 and 200 are not.
                if (region is { } rg && (col < rg.First || col > rg.Last)) continue;
                // A wave that starts before the region or runs past its end is left alone.
                if (region is { } rg2 && row == "Wave" && cell.WaveStart is { } ws && cell.WaveEnd is { } we
                    && (ws < rg2.First || we > rg2.Last)) continue;
                // Enhance mode keeps Wave-row cells that belong to no wave.
                if (enhance && row == "Wave" && cell.WaveConfig is null && cell.WaveStart is null) continue;
                trk(row, col);
                cell.Water = null;
                cell.Color = null;
                if (!enhance)
                {
                    // only Create New clears the visual color
                    cell.VisualColor = null;
                }
                cell.GradientStart = false;
                cell.GradientData = null;
                cell.FadeHex = null;
                cell.FadeUp = null;
                cell.FadeStart = null;
                cell.FadeEnd = null;
                cell.FadeStartMarker = false;
                cell.SweepSpeed = null;
                cell.SweepDirection = null;
                cell.SweepDistance = null;
                cell.LightingEffectsConfig = null;
                cell.LightingEffectsStart = null;
                cell.LightingEffectsEnd = null;
                cell.LightingEffectsStartMarker = false;
                cell.WaveConfig = null;
                cell.WaveStart = null;
                cell.WaveEnd = null;
                cell.WaveStartMarker = false;
                cell.WaveCtl = null;
                // Fields not reset above, such as VisualColor in Enhance, can keep a cell alive
                // here.
                show.RemoveCellIfEmpty(row, col, cell);
            }
        }

        // Plan events past the show's last column are skipped or clipped against this.
        int lastCol = show.TotalCols - 1;

        // Water — one level per event.
        foreach (var w in plan.Water)
        {
            // Water events outside 0..lastCol are dropped instead of growing the grid.
            if (w.Col < 0 || w.Col > lastCol) continue;
            trk(w.Row, w.Col);
            show.GetOrCreateCell(w.Row, w.Col).Water = w.Level;
        }

        // Lights — per row in col order; fades become gradient runs starting from the previous color.
        foreach (var grp in plan.Lights.GroupBy(l => l.Row))
        {
            // the color in effect just before the region, black when there is none
            string last = region is { } rg ? show.BackwardScanColor(grp.Key, rg.First - 1, 0) ?? "#000000" : "#000000";
            // Sorting by column makes `last` the color of the previous event in this row, so a
            // fade without FromHex starts from it.
            foreach (var l in grp.OrderBy(l => l.Col))
            {
                if (l.Col < 0 || l.Col > lastCol) continue;
                trk(l.Row, l.Col);
                var cell = show.GetOrCreateCell(l.Row, l.Col);
                if (l.FadeCols >= 2)
                {
                    // A fade is clipped at the show end; example: FadeCols 8 at col 95 with
                    // lastCol 99 gives run = min(8, 5) = 5.
                    int run = Math.Min(l.FadeCols, lastCol - l.Col + 1);
                    cell.GradientStart = true;
                    cell.GradientData = new GradientData { Count = run, StartColor = l.FromHex ?? last, EndColor = l.Hex };
                }
                else cell.Color = l.Hex;
                // After a fade, `last` becomes its end color, so a following fade continues from
                // where this one ends.
                last = l.Hex;
            }
        }

        // Sweep motion — one full Speed/Direction/Distance triple per change (col >= 1 only).
        foreach (var s in plan.Sweeps)
        {
            // All three sweep rows are written together at each change, keeping the triple
            // complete at that column.
            if (s.Col < 1 || s.Col > lastCol) continue;
            trk("Speed", s.Col);
            show.GetOrCreateCell("Speed", s.Col).SweepSpeed = s.Speed;
            trk("Direction", s.Col);
            show.GetOrCreateCell("Direction", s.Col).SweepDirection = s.Direction;
            trk("Distance", s.Col);
            show.GetOrCreateCell("Distance", s.Col).SweepDistance = s.Distance;
        }

        // Lighting FX blocks — every col carries the block's own inclusive first..last span,
        // plus the start marker and config on the very first col.
        foreach (var blk in plan.Fx)
        {
            // Every cell stores the clipped end, so a block running past the show end is recorded
            // as ending at lastCol.
            int last = Math.Min(lastCol, blk.LastCol);
            string fxRow = blk.Config.FxRow ?? "Lighting Effects";   // a block may name its own row
            for (int col = blk.FirstCol; col <= last; col++)
            {
                trk(fxRow, col);
                var cell = show.GetOrCreateCell(fxRow, col);
                cell.LightingEffectsStart = blk.FirstCol;
                cell.LightingEffectsEnd = last;
                cell.LightingEffectsStartMarker = col == blk.FirstCol;
                // Only the first cell gets a config, and as a clone, so the grid does not share
                // the plan's config object.
                cell.LightingEffectsConfig = col == blk.FirstCol ? blk.Config.Clone() : null;
            }
        }

        // Waves likewise — in the "Wave" row, in col order (col >= 1 only); the first col carries the config.
        foreach (var w in plan.Waves.OrderBy(w => w.Col))
        {
            if (w.Col < 1 || w.Col > lastCol) continue;
            // The clone lets StartCol be set below without changing the plan's own wave config.
            var cfg = w.Config.Clone();
            // The span follows the wave's timer; a "wave" action adds one more second.
            int span = Math.Max(1, (int)Math.Round(cfg.Timer * 10)) +
                       ((cfg.Action1.Action == "wave" || cfg.Action2.Action == "wave") ? 10 : 0);
            // Example: Timer 2.5 gives round(25) = 25 columns, plus 10 for a "wave" action = 35,
            // so a wave at col 100 covers 100..134 unless lastCol is lower.
            int last = Math.Min(lastCol, w.Col + span - 1);
            cfg.StartCol = w.Col;
            for (int col = w.Col; col <= last; col++)
            {
                trk("Wave", col);
                var cell = show.GetOrCreateCell("Wave", col);
                cell.WaveStart = w.Col;
                cell.WaveEnd = last;
                cell.WaveStartMarker = col == w.Col;
                cell.WaveConfig = col == w.Col ? cfg : null;
            }
        }

        // Region mode: put back the states that were in effect just past the region's end.
        if (region is { } region2 && before is not null)
            RestoreAfterRegion(show, options, region2, before, trk);

        // The built change list covers every cell passed to trk, including the clears, writes and
        // restores.
        return tracker.Build();
    }

    // Snapshot of what each touched state was doing at the end of a partial region, for putting it
    // back afterwards. Water and color hold a single value; sweeps hold three independently.
    private sealed class StateAfter
    {
        /// <summary>
        /// Missing water is stored as level 0, so a row with no earlier level compares equal to an
        /// unset one later.
        /// </summary>
        public Dictionary<string, int> Water { get; } = new();     // water level per row
        public Dictionary<string, string?> Color { get; } = new(); // backward scan; null = black
        /// <summary>
        /// Null when sweep motion is not being written; RestoreAfterRegion then skips the sweep
        /// rows.
        /// </summary>
        public (int? Speed, string? Direction, string? Distance)? Sweeps { get; set; }
    }

    private static StateAfter CaptureStateAfter(Show show, ChoreographyOptions o, (int First, int Last) r)
    {
        // The scans start at the first column past the span, so a value set exactly there is
        // captured too.
        int first = r.Last + 1;   // the first col past the span — also the scan's start for color rows
        var s = new StateAfter();
        if (o.Water)
            foreach (var row in AllWaterRows)
                s.Water[row] = show.LastWaterLevelAtOrBefore(row, first) ?? 0;
        if (o.Lights)
            foreach (var row in ModuleRows.Concat(AccentRows))
                s.Color[row] = show.BackwardScanColor(row, first, 0);
        if (o.Lights && (o.Mode == ChoreographyMode.CreateNew || o.AdvancedLighting))
            foreach (var row in ModuleRows.SelectMany(m => new[] { $"{m} - Left Side", $"{m} - Right Side" }))
                s.Color[row] = show.BackwardScanColor(row, first, 0);
        // Extra clear rows are captured only when their names carry one of these light-row
        // prefixes; other extra rows are cleared but not restored.
        foreach (var row in o.ExtraClearRows.Where(l => l.StartsWith("Module ", StringComparison.Ordinal)
                     || l.StartsWith("Light ", StringComparison.Ordinal)
                     || l.StartsWith("Spout/Helix ", StringComparison.Ordinal)
                     || l.StartsWith("Dove ", StringComparison.Ordinal)))
            s.Color[row] = show.BackwardScanColor(row, first, 0);
        if (o.Water && o.SweepMotion)
            s.Sweeps = SweepStateAt(show, first);
        return s;
    }

    /// <summary>
    /// Each of the three rows is scanned on its own for its latest column at or before col that
    /// holds a value, so the three parts may come from different columns.
    /// </summary>
    private static (int? Speed, string? Direction, string? Distance) SweepStateAt(Show show, int col)
    {
        int? speed = null;
        string? dir = null, dist = null;
        // Markers start at -1 so a value at column 0 can still win, and comparing against the best
        // column so far makes the result independent of the grid's iteration order.
        int ss = -1, sd = -1, sx = -1;
        if (show.Grid.TryGetValue("Speed", out var sp))
            foreach (var (c, cell) in sp)
                if (c <= col && c > ss && cell.SweepSpeed is { } v) { ss = c; speed = v; }
        if (show.Grid.TryGetValue("Direction", out var dr))
            foreach (var (c, cell) in dr)
                if (c <= col && c > sd && !string.IsNullOrEmpty(cell.SweepDirection)) { sd = c; dir = cell.SweepDirection; }
        if (show.Grid.TryGetValue("Distance", out var ds))
            foreach (var (c, cell) in ds)
                if (c <= col && c > sx && !string.IsNullOrEmpty(cell.SweepDistance)) { sx = c; dist = cell.SweepDistance; }
        return (speed, dir, dist);
    }

    /// <summary>
    /// Null stands for black on both sides, so a missing color and "#000000" compare equal, in any
    /// letter case.
    /// </summary>
    private static bool SameColor(string? a, string? b) =>
        string.Equals(a ?? "#000000", b ?? "#000000", StringComparison.OrdinalIgnoreCase);

    private static void RestoreAfterRegion(Show show, ChoreographyOptions o, (int First, int Last) r,
        StateAfter before, Action<string, int> track)
    {
        int first = r.Last + 1;
        // When the region ends at the last column there is no next column to restore into.
        if (first > show.TotalCols - 1) return;   // nothing exists past the applied span
        foreach (var (row, was) in before.Water)
        {
            // The level now in effect at the region's end is compared with the captured one;
            // example: captured 3, now 0 and no water of its own at the next column, so 3 is
            // written there.
            int? now = show.LastWaterLevelAtOrBefore(row, r.Last);
            if ((now ?? 0) != was && show.GetCell(row, first)?.Water is null)
            { track(row, first); show.GetOrCreateCell(row, first).Water = was; }
        }
        foreach (var (row, was) in before.Color)
        {
            string? now = show.BackwardScanColor(row, r.Last, 0);
            var cur = show.GetCell(row, first);
            // A column past the region that already has its own color or gradient start keeps it;
            // restoring would overwrite it.
            bool held = cur?.Color is not null || cur is { GradientStart: true };
            if (!SameColor(now, was) && !held)
            { track(row, first); show.GetOrCreateCell(row, first).Color = was ?? "#000000"; }
        }
        if (before.Sweeps is { } ws)
        {
            var now = SweepStateAt(show, r.Last);
            bool unowned = show.GetCell("Speed", first)?.SweepSpeed is null
                && show.GetCell("Direction", first)?.SweepDirection is null
                && show.GetCell("Distance", first)?.SweepDistance is null;
            // The triple is restored only when the next column has none of the three parts set and
            // the state now differs from the captured one.
            if (unowned && (now.Speed, now.Direction, now.Distance) != ws)
                if (now.Speed is not null || ws.Speed is not null)
                {
                    // Missing parts are filled with 0, "T" and "S" so the restored column always
                    // holds a full triple.
                    track("Speed", first); show.GetOrCreateCell("Speed", first).SweepSpeed = ws.Speed ?? 0;
                    track("Direction", first); show.GetOrCreateCell("Direction", first).SweepDirection = ws.Direction ?? "T";
                    track("Distance", first); show.GetOrCreateCell("Distance", first).SweepDistance = ws.Distance ?? "S";
                }
        }
    }
}
