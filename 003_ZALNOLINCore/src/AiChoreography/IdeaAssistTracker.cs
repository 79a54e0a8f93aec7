/*
 * Tracks who wrote each piece of the show by fingerprinting tracked grid cells and choreography
 * blocks, then measures the user's own share. Record stores hashes of the user's edits with a
 * stored weight, a region and a run. RecordAi stores hashes of generator output in separate maps
 * and strips any user record for the same cells and blocks. Both write to the show's
 * IdeaAssistData, which is created on first use. Measure and CountingRanges read that data through
 * SliceShares, which cuts the grid into 20-column slices and weighs how much recorded work still
 * hashes to the same content. Signature returns 0 for blank, and every real hash is non-zero, so
 * the two never collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Idea Assist's bookkeeping [P-2025.921]. Every tracked cell and choreography block keeps the hash of
/// its content: under the user's records when the user wrote it, under the generator's when the
/// generator did. From these the share of the show that is the user's own work is measured.
/// Pure and unit-testable; the host supplies the clock.
/// </summary>
public static class IdeaAssistTracker
{
    public const double SubmitLimit = 0.40;

    /// <summary>Grid columns per slice [P-2025.921].</summary>
    public const int SliceCols = 20;

    /// <summary>A content fingerprint; 0 means "blank / not tracked".</summary>
    public static int Signature(string row, Model.CellData? cell)
    {
        // A null cell or a row outside the tracked set reads as blank, so edits to it are never
        // recorded.
        if (cell == null || !TrackedSet.Contains(row)) return 0;
        var sb = new System.Text.StringBuilder();
        if (row == "Wave")
        {
            // Only the start cell of a wave block carries its config [P-2025.921].
            if (!cell.WaveStartMarker || cell.WaveConfig is not Model.WaveConfig cfg) return 0;
            // Both actions and the timer form the key, so changing any of them changes the hash.
            // The timer keeps at most three decimals, so 1.2504 and 1.25 hash alike.
            AppendAction(sb, cfg.Action1);
            AppendAction(sb, cfg.Action2);
            sb.Append('t').Append(cfg.Timer.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (row is "Lighting Effects" or "Peacock FX")
        {
            // Its span and what it holds [P-2025.921].
            if (!cell.LightingEffectsStartMarker) return 0;
            // The end column is hashed with the description, so stretching or shortening an effect
            // counts as a change. A null config adds nothing.
            sb.Append("fx").Append(cell.LightingEffectsConfig?.Description).Append(cell.LightingEffectsEnd);
        }
        else
        {
            // Each present field gets a one-letter tag so values cannot run together; Water 5 with
            // Color "Red" gives "w5cRed".
            if (cell.Water is int w) sb.Append('w').Append(w);
            if (!string.IsNullOrEmpty(cell.Color)) sb.Append('c').Append(cell.Color);
            // A gradient is hashed only at its start cell, by its count and both colours.
            if (cell.GradientStart && cell.GradientData is { } gr) sb.Append('g').Append(gr.Count).Append(gr.StartColor).Append(gr.EndColor);
            if (cell.SweepSpeed is int sw) sb.Append('s').Append(sw);
            if (!string.IsNullOrEmpty(cell.SweepDirection)) sb.Append('d').Append(cell.SweepDirection);
            if (!string.IsNullOrEmpty(cell.SweepDistance)) sb.Append('l').Append(cell.SweepDistance);
        }
        // A cell with none of these fields is blank (0), not the hash of an empty string.
        return sb.Length == 0 ? 0 : Fnv1a(sb.ToString());
    }

    // [P-2025.921] A choreography block's fields, its columns included.
    public static int Signature(Wave2.Wave2Block b) => Fnv1a(
        $"w2|{(int)b.Effect}|{b.Layer}|{b.StartCol}|{b.EndCol}|{b.ModuleMask}|{(int)b.Build}|{(int)b.Style}|{b.Size}|{b.SpeedTenths}|{b.PopTenths}|{(int)b.Direction}|{(int)b.Repeat}|{b.RangeStart}|{b.RangeWidth}|{(int)b.Protection}");

    /// <summary>
    /// Targets are joined in list order, so reordering them changes the hash. The columns are part
    /// of the key, so moving a block changes its hash too, as with the Wave2 overload.
    /// </summary>
    public static int Signature(AdvancedSweeps.AdvancedSweepBlock b) => Fnv1a(
        $"cl|{(int)b.Effect}|{b.Variant}|{string.Join(",", b.Targets.Select(t => t.Data))}|{b.StartCol}|{b.EndCol}|{(int)b.Width}|{b.LegTenths}|{b.Tilt}|{b.PauseTenths}|{b.Arms}|{b.Cutoff}|{b.Spacing}|{b.Pop}|{b.Position}|{b.DrawOn}");

    /// <summary>
    /// Brackets close each action so the two actions cannot run into each other.
    /// </summary>
    private static void AppendAction(System.Text.StringBuilder sb, Model.WaveAction a) =>
        sb.Append('[').Append(a.Group).Append('|').Append(string.Join(",", a.Individual)).Append('|').Append(a.Direction)
          .Append('|').Append(a.Action).Append('|').Append(a.Pulsate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(']');

    // Stable across runs and platforms (string.GetHashCode is randomized per process).
    private static int Fnv1a(string s)
    {
        unchecked
        {
            // Standard 32-bit FNV-1a: XOR each UTF-16 char in, then multiply by the FNV prime. The
            // unchecked block lets the multiply wrap.
            uint h = 2166136261;
            foreach (var c in s) { h ^= c; h *= 16777619; }
            // A hash that lands on 0 becomes 1, so it can never be read as the blank value
            // Signature uses.
            return h == 0 ? 1 : (int)h;
        }
    }

    /// <summary>
    /// Records the user's own edits [P-2025.921]: the content hash of each changed tracked cell within
    /// <paramref name="first"/>–<paramref name="last"/> and of each given block, with the stored weight,
    /// then adds the range as a region and a run.
    /// </summary>
    public static void Record(
        Model.Show show,
        IReadOnlyList<Editing.CellChange> changes,
        int first,
        int last,
        IEnumerable<Wave2.Wave2Block>? wave2 = null,
        IEnumerable<AdvancedSweeps.AdvancedSweepBlock>? sweeps = null,
        DateTime? nowUtc = null,
        int quarters = 4,
        double factor = 1.0)
    {
        var data = show.IdeaAssist ??= new Model.IdeaAssistData();
        // A stored value of 0 means no weight entry is kept, and readers then see 0 through
        // TryGetValue or GetValueOrDefault.
        var stored = Originality.Encode(quarters, factor);
        void Block(System.Guid id, int sig)
        {
            // A block belongs to one side only: recording it as the user's removes its generator
            // and settled entries.
            data.Blocks[id] = sig;
            data.AiBlocks.Remove(id);
            // The user's own work settles whatever the generator left here [P-2026.189].
            data.SettledBlocks.Remove(id);
            if (stored != 0) data.BlockQuarters[id] = stored; else data.BlockQuarters.Remove(id);
        }
        foreach (var ch in changes)
        {
            // Changes outside first–last are skipped even when the list holds them, as are
            // untracked rows.
            if (ch.Col < first || ch.Col > last || !TrackedSet.Contains(ch.RowLabel)) continue;
            var before = Signature(ch.RowLabel, ch.Before);
            var after = Signature(ch.RowLabel, ch.After);
            // Hashes are compared, not objects, so rewriting identical content records nothing.
            if (after == before) continue;
            // The generator's memory of the cell is gone now that the user has taken it over [P-2026.189].
            data.AiCells.Remove((ch.RowLabel, ch.Col));
            data.SettledCells.Remove((ch.RowLabel, ch.Col));
            data.CellQuarters.Remove((ch.RowLabel, ch.Col));
            // Clearing a cell drops the user's record rather than storing a blank.
            if (after == 0) data.Cells.Remove((ch.RowLabel, ch.Col));
            else { data.Cells[(ch.RowLabel, ch.Col)] = after; if (stored != 0) data.CellQuarters[(ch.RowLabel, ch.Col)] = stored; }
        }
        // Content written on a lights row removes every placeholder span that holds it [P-2026.193].
        foreach (var ch in changes)
        {
            // Signature of After is non-zero only on tracked rows, so an untracked lights row
            // never clears spans. One written column removes the whole span holding it; writing at
            // 45 removes a span of 40–59.
            if (ch.Col < first || ch.Col > last || !Editing.RearrangeEditing.IsLightsRow(ch.RowLabel)) continue;
            if (Signature(ch.RowLabel, ch.After) == 0) continue;
            data.PlaceholderSpans.RemoveAll(s => ch.Col >= s.First && ch.Col <= s.Last);
        }
        // Unlike cells, every block passed in is recorded, whether or not its content changed.
        foreach (var b in wave2 ?? new Wave2.Wave2Block[0]) Block(b.Id, Signature(b));
        foreach (var b in sweeps ?? new AdvancedSweeps.AdvancedSweepBlock[0]) Block(b.Id, Signature(b));
        // The region later bounds how far a recorded cell's run reaches in SliceShares.
        data.AddRegion(first, last);
        AddRun(data, first, last, nowUtc);
    }

    // Only the latest 60 runs are kept [P-2025.921].
    private static void AddRun(Model.IdeaAssistData data, int first, int last, DateTime? nowUtc)
    {
        // Each run keeps its start, end and UTC ticks. Passing nowUtc lets tests fix the clock.
        data.Runs.Add((first, last, (nowUtc ?? DateTime.UtcNow).Ticks));
        // Removing from the front keeps the newest 60 entries.
        if (data.Runs.Count > 60) data.Runs.RemoveRange(0, data.Runs.Count - 60);
    }

    /// <summary>
    /// Records cells and blocks put down by the generator [P-2025.921]: remembers their content at the
    /// time of writing, credits nothing to the user, and adds a run over the whole show.
    /// </summary>
    public static void RecordAi(
        Model.Show show,
        IReadOnlyList<Editing.CellChange> changes,
        IEnumerable<Wave2.Wave2Block>? wave2 = null,
        IEnumerable<AdvancedSweeps.AdvancedSweepBlock>? sweeps = null,
        DateTime? nowUtc = null)
    {
        var data = show.IdeaAssist ??= new Model.IdeaAssistData();
        foreach (var ch in changes)
        {
            // Generator writes are not limited to a column range.
            if (!TrackedSet.Contains(ch.RowLabel)) continue;
            var before = Signature(ch.RowLabel, ch.Before);
            var after = Signature(ch.RowLabel, ch.After);
            if (after == before) continue;
            // What was there before the write no longer counts for the user [P-2026.175].
            data.Cells.Remove((ch.RowLabel, ch.Col));
            // Regenerating over a cell the user owns returns it to the generator, so a change the user
            // makes to it next still reads as a change [P-2026.189].
            data.CellQuarters.Remove((ch.RowLabel, ch.Col));
            data.SettledCells.Remove((ch.RowLabel, ch.Col));
            // AiCells keeps the generator's content as written, or loses the entry when the
            // generator blanked the cell.
            if (after == 0) data.AiCells.Remove((ch.RowLabel, ch.Col));
            else data.AiCells[(ch.RowLabel, ch.Col)] = after;
        }
        foreach (var b in wave2 ?? new Wave2.Wave2Block[0])
        {
            // The block's user hash, weight and settled entry are all dropped, so it counts for
            // the generator alone.
            data.AiBlocks[b.Id] = Signature(b);
            data.Blocks.Remove(b.Id); data.BlockQuarters.Remove(b.Id); data.SettledBlocks.Remove(b.Id);
        }
        foreach (var b in sweeps ?? new AdvancedSweeps.AdvancedSweepBlock[0])
        {
            data.AiBlocks[b.Id] = Signature(b);
            data.Blocks.Remove(b.Id); data.BlockQuarters.Remove(b.Id); data.SettledBlocks.Remove(b.Id);
        }
        // A generation counts as a run over the whole show [P-2026.179].
        AddRun(data, 0, System.Math.Max(0, show.TotalCols - 1), nowUtc);
    }

    // [P-2026.192] Whether a placeholder span is still exactly what was delivered: the Lighting Effects row
    // holds one effect (not "Conductor") starting at the span's first column and ending at its last, and no
    // other lights row has a cell inside the span.
    private static bool PlaceholderIntact(Model.Show show, int first, int last)
    {
        // The Lighting Effects check stops at the show's last column even if the span runs past
        // it.
        int lastCol = System.Math.Min(last, show.TotalCols - 1);
        foreach (var (rowLabel, row) in show.Grid)
        {
            if (!Editing.RearrangeEditing.IsLightsRow(rowLabel)) continue;
            if (rowLabel == "Lighting Effects")
            {
                bool ours = true;
                for (int c = first; c <= lastCol; c++)
                {
                    // Every column must hold a cell of one effect that starts at the span's first
                    // column. A gap or a different start breaks the placeholder.
                    if (!row.TryGetValue(c, out var cell) || cell.LightingEffectsStart != first) { ours = false; break; }
                    if (c == first && (!cell.LightingEffectsStartMarker || cell.LightingEffectsConfig?.Description == "Conductor")) { ours = false; break; }
                }
                // The effect must end exactly at the clamped last column; then this row passes and
                // the loop moves on.
                if (ours && (!row.TryGetValue(first, out var end) || end.LightingEffectsEnd == lastCol)) continue;
                return false;
            }
            // On any other lights row, a single cell key inside the span breaks it, whatever the
            // cell holds.
            foreach (var c in row.Keys) if (c >= first && c <= last) return false;
        }
        // A show without a Lighting Effects row, or without a cell at the first column, never has
        // an intact placeholder.
        return show.Grid.TryGetValue("Lighting Effects", out var fx) && fx.ContainsKey(first);
    }

    private static bool IsEffectRow(string row) => row is "Lighting Effects" or "Peacock FX";
    // Which lights rows an effect row lays its own work over [P-2026.192, P-2026.193]. Peacock FX owns
    // the peacock lights; Lighting Effects lays colour over every natural lights row.
    private static bool SitsUnder(string effectRow, string row)
    {
        // "Peacock Lights" and its "Light N" rows sit under Peacock FX only. Other lights rows that
        // are not effect rows sit under Lighting Effects.
        bool peacock = row == "Peacock Lights" || row.StartsWith("Light ", StringComparison.Ordinal);
        return effectRow == "Peacock FX" ? peacock : Editing.RearrangeEditing.IsLightsRow(row) && !peacock && !IsEffectRow(row);
    }

    // Whether any lights cell under the effect within first–last holds content that differs from what the
    // user last recorded there [P-2026.194].
    private static bool OverlaidByOwnLighting(Model.Show show, Model.IdeaAssistData data, string effectRow, int first, int last)
    {
        foreach (var (rowLabel, row) in show.Grid)
        {
            if (!SitsUnder(effectRow, rowLabel)) continue;
            foreach (var (col, cell) in row)
            {
                if (col < first || col > last) continue;
                // Empty cells are skipped. A coloured cell on a row whose Signature is 0 is still
                // checked, and with no record it counts as overlay.
                if (Signature(rowLabel, cell) == 0 && string.IsNullOrEmpty(cell.Color) && !cell.GradientStart) continue;
                // Any content the user has no matching record for means the effect no longer lies
                // over the user's own lights.
                if (!data.Cells.TryGetValue((rowLabel, col), out var hash) || Signature(rowLabel, cell) != hash) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// [P-2026.191] The share of the show counted as the user's own work.
    /// </summary>
    public static IdeaAssistReport Measure(Model.Show show)
    {
        var total = show.TotalCols;
        // A broken seal counts the whole show [P-2026.197].
        if (show.SealBroken && total > 0) return new IdeaAssistReport(1.0, total, total);
        var data = show.IdeaAssist;
        // Without any user cell or block record nothing counts, whatever the generator data holds.
        if (data == null || (data.Cells.Count == 0 && data.Blocks.Count == 0) || total <= 0)
            return new IdeaAssistReport(0.0, 0, Math.Max(0, total));
        // Slice shares are in columns. With 100 columns and a sum of 37.4, the report gets 0.374
        // and 37.
        double written = Math.Clamp(SliceShares(show).Values.Sum(), 0, total);
        return new IdeaAssistReport(written / total, (int)Math.Round(written), total);
    }

    /// <summary>
    /// [P-2026.191] The column ranges whose slices still carry a counted share.
    /// </summary>
    public static List<(int First, int Last)> CountingRanges(Model.Show show)
    {
        int total = show.TotalCols;
        var rings = new List<(int First, int Last)>();
        if (total <= 0) return rings;

        // A broken seal makes every column count [P-2026.197].
        if (show.SealBroken) return [(0, total - 1)];
        var data = show.IdeaAssist;
        if (data == null || (data.Cells.Count == 0 && data.Blocks.Count == 0)) return rings;
        var scratch = SliceShares(show);
        // Adjacent slices merge into one range.
        foreach (var slice in scratch.Where(kv => kv.Value > 1e-9).Select(kv => kv.Key).Order())
        {
            int from = slice * SliceCols;
            // The last slice is clipped to the show's end.
            int to = Math.Min(total - 1, from + SliceCols - 1);
            if (rings.Count > 0 && rings[^1].Last + 1 == from) rings[^1] = (rings[^1].First, to);
            else rings.Add((from, to));
        }
        return rings;
    }

    // The rows whose cells are tracked.
    private static readonly string[] TrackedRows =
        [.. ChoreographyApplier.AllWaterRows, .. ChoreographyApplier.ModuleRows, .. ChoreographyApplier.AccentRows,
         "Wave", "Speed", "Direction", "Distance", "Lighting Effects", "Peacock FX"];
    /// <summary>
    /// Static fields start in textual order, so TrackedRows must stay above this line or the set
    /// would be built from null.
    /// </summary>
    private static readonly HashSet<string> TrackedSet = new(TrackedRows);

    // [P-2026.191] The user's standing share per slice of the grid.
    private static Dictionary<int, double> SliceShares(Model.Show show)
    {
        int total = show.TotalCols;
        var data = show.IdeaAssist!;
        var written = new Dictionary<int, double>();
        var standing = new Dictionary<int, double>();
        // [P-2026.187] Per row, the columns the user has written into, so a cell's run ends at the next of them.
        var byRow = data.Cells.Keys.GroupBy(k => k.Item1).ToDictionary(g => g.Key, g => g.Select(k => k.Item2).Order().ToArray());
        // The next column after col in a sorted array, or fallback when there is none.
        int NextAfter(int[] sorted, int col, int fallback)
        {
            // For [3, 10, 25]: col 10 is found and gives 25; col 12 inserts at index 2 and gives
            // 25; col 25 gives the fallback.
            int i = Array.BinarySearch(sorted, col);
            i = i >= 0 ? i + 1 : ~i;
            return i < sorted.Length ? sorted[i] : fallback;
        }
        // Per such row, the columns that hold tracked content now.
        var touched = byRow.Keys.ToDictionary(r => r, r => show.Grid.TryGetValue(r, out var rowCells)
            ? rowCells.Where(c => Signature(r, c.Value) != 0).Select(c => c.Key).Order().ToArray() : Array.Empty<int>());
        // RunEnd is the exclusive end of the columns a record speaks for. NextTouch is the
        // exclusive end of the part still standing. Whole marks a single cell weighed as a full
        // slice.
        var entries = new List<(string Row, int Col, int Stored, bool Unchanged, int RunEnd, int NextTouch, bool Whole)>();
        foreach (var ((row, col), hash) in data.Cells)
        {
            // Records past the current end of the show are ignored.
            if (col < 0 || col >= total) continue;
            show.Grid.TryGetValue(row, out var rowCells);
            Model.CellData? now = null;
            rowCells?.TryGetValue(col, out now);
            // A cell without a stored weight gets 0.
            data.CellQuarters.TryGetValue((row, col), out var stored);
            // A cell is unchanged when its current content hashes to what the user last recorded.
            bool unchanged = Signature(row, now) == hash;
            // An effect pass over lights the user's records no longer match is not unchanged [P-2026.194].
            if (unchanged && now != null && now.LightingEffectsStartMarker && IsEffectRow(row)
                && OverlaidByOwnLighting(show, data, row, col, now.LightingEffectsEnd ?? col))
                unchanged = false;
            // Wave and effect cells are weighed one slice at a time, with no run.
            if (row == "Wave" || IsEffectRow(row)) entries.Add((row, col, stored, unchanged, col + 1, col + 1, true));
            else
            {
                // A run reaches the user's next written column on the row, bounded by the region's end.
                int runEnd = Math.Min(NextAfter(byRow[row], col, EffectiveEnd(col)), EffectiveEnd(col));
                // Keeps every run at least one column long.
                if (runEnd <= col) runEnd = col + 1;
                // With user columns 10 and 30 and content now at 18, the run from 10 ends at 30
                // but stands only for 10–17. A changed cell stands for no column.
                int nextTouch = unchanged ? Math.Min(runEnd, NextAfter(touched[row], col, runEnd)) : col;
                entries.Add((row, col, stored, unchanged, runEnd, nextTouch, false));
            }
        }
        // Slices where a lights run has changed, or where a lights cell stands that the user never wrote
        // [P-2026.187].
        var consumed = new HashSet<int>();
        foreach (var e in entries)
        {
            if (e.Unchanged || !Editing.RearrangeEditing.IsLightsRow(e.Row)) continue;
            // A changed run consumes every slice it reaches; a whole entry has RunEnd col+1, so it
            // consumes only its own slice.
            for (int slice = e.Col / SliceCols; slice <= (Math.Max(e.RunEnd, e.Col + 1) - 1) / SliceCols; slice++) consumed.Add(slice);
        }
        foreach (var (fx, cells) in show.Grid)
        {
            if (!Editing.RearrangeEditing.IsLightsRow(fx) || !TrackedSet.Contains(fx)) continue;
            foreach (var (col, cell) in cells)
            {
                if (data.Cells.ContainsKey((fx, col)) || Signature(fx, cell) == 0) continue;
                // A non-blank lights cell the user never recorded consumes its slice, unless it is
                // a Conductor effect.
                if (cell.LightingEffectsConfig?.Description != "Conductor") consumed.Add(col / SliceCols);
            }
        }

        foreach (var e in entries)
        {
            bool held = Editing.RearrangeEditing.IsLightsRow(e.Row);
            if (e.Whole)
            {
                int slice = e.Col / SliceCols;
                // On a lights row, a consumed slice makes even an unchanged whole entry stand for
                // nothing.
                AddWhole(slice, e.Stored, e.Unchanged && (!held || !consumed.Contains(slice)));
            }
            else
            {
                // Slices at or past the show's end are skipped.
                for (int slice = e.Col / SliceCols; slice <= (e.RunEnd - 1) / SliceCols && slice * SliceCols < total; slice++)
                {
                    int sliceFirst = slice * SliceCols, sliceCols = Math.Min(SliceCols, total - sliceFirst);
                    // With 45 columns, a run from 10 to 30 covers (20−10)/20 = 0.5 of slice 0 and
                    // 0.5 of slice 1. With NextTouch 18, only slice 0 stands, at 8/20 = 0.4.
                    double covered = (double)Math.Max(0, Math.Min(e.RunEnd, sliceFirst + sliceCols) - Math.Max(e.Col, sliceFirst)) / sliceCols;
                    // A consumed slice leaves nothing standing on a lights row [P-2026.192].
                    double stillStanding = (held && consumed.Contains(slice)) ? 0.0 : (double)Math.Max(0, Math.Min(e.NextTouch, sliceFirst + sliceCols) - Math.Max(e.Col, sliceFirst)) / sliceCols;
                    if (covered > 0) Add(slice, e.Stored, covered, stillStanding);
                }
            }
        }
        // Choreography blocks count for every slice they span.
        foreach (var b in show.Wave2?.Blocks ?? [])
            RingBlock(b.Id, b.StartCol, b.OccupiedEndCol, Signature(b));
        foreach (var b in show.AdvancedSweeps?.Blocks ?? [])
            RingBlock(b.Id, b.StartCol, b.EndCol, Signature(b));
        // Only placeholders that are no longer intact take columns away.
        var placeholders = data.PlaceholderSpans.Where(s => !PlaceholderIntact(show, s.First, s.Last)).ToList();
        var result = new Dictionary<int, double>();
        foreach (var (slice, covered) in written)
        {
            int sliceFirst = slice * SliceCols;
            int sliceCols = Math.Min(SliceCols, total - sliceFirst);
            // [P-2026.185] The standing share counts only for the columns no broken placeholder covers.
            double unfilled = placeholders.Sum(s => Math.Max(0, Math.Min(s.Last, sliceFirst + sliceCols - 1) - Math.Max(s.First, sliceFirst) + 1));
            // Standing divided by written is the weighted share of recorded work still standing,
            // scaled to columns. A share of 0.5 in a 20-column slice with 5 broken-placeholder
            // columns gives 0.5 × 15 = 7.5.
            result[slice] = (standing.GetValueOrDefault(slice) / covered) * Math.Max(0, sliceCols - Math.Min(unfilled, sliceCols));
        }
        return result;

        void Add(int slice, int stored, double covered, double stillStanding)
        {
            written[slice] = written.GetValueOrDefault(slice) + covered;
            // Only standing is weighted by the stored value; written always adds plain coverage.
            if (stillStanding > 0) standing[slice] = standing.GetValueOrDefault(slice) + Originality.WeightOf(stored) * stillStanding;
        }

        // A whole entry adds a full slice of coverage, as much as a run across the slice.
        void AddWhole(int slice, int stored, bool unchanged) => Add(slice, stored, 1, unchanged ? 1 : 0);

        // The end of the shortest recorded region holding the column, or the show's end [P-2026.198].
        int EffectiveEnd(int col)
        {
            int end = total;
            // The earliest end among regions holding the column wins: with regions (0, 99) and
            // (10, 39), col 20 ends at 40.
            foreach (var (start, to) in data.Regions) if (col >= start && col <= to) end = Math.Min(end, to + 1);
            return end;
        }

        // [P-2026.200] One choreography block the user recorded, at its stored weight; it still stands while
        // its content hashes to what the user last wrote.
        void RingBlock(Guid id, int from, int to, int sig)
        {
            // Blocks without a user record, such as generator-only blocks, add nothing.
            if (!data.Blocks.TryGetValue(id, out var want)) return;
            var stored = data.BlockQuarters.GetValueOrDefault(id);
            // The span is clamped to the show, and each slice it touches gets one whole entry.
            for (int slice = Math.Max(0, from) / SliceCols; slice <= Math.Min(total - 1, to) / SliceCols; slice++)
                AddWhole(slice, stored, want == sig);
        }
    }
}
