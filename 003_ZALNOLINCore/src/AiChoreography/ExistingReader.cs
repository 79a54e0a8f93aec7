/*
 * Reads the hand-placed cues in a show's grid and block lists into plain event lists, cuts and
 * rebases them to a column window, and turns enhancer counts into summary lines. Capture walks the
 * water rows, module and accent light rows, the Wave and Lighting Effects rows, the Wave2 and
 * advanced sweep blocks, and finally the Speed, Direction and Distance rows. Slice works only from
 * an already captured instance and returns a new one. EnhanceReport stands apart: its public
 * counters are set by the caller, then Lines is enumerated for display.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// What's already in this sequence — hand work the deterministic layer won't
/// overwrite. Captured once, then updated in place as new patterns are added,
/// so averaging and gap-finding always see the true state.
/// </summary>
public sealed class ExistingChoreography
{
    public List<WaterEvent> Water { get; } = new();
    public List<LightEvent> Lights { get; } = new();
    public List<WavePlacement> Waves { get; } = new();
    /// <summary>
    /// Wave-row columns that are taken but have no placement of their own; Slice also adds here the
    /// columns of waves it has to clip.
    /// </summary>
    public List<int> WaveCtlCols { get; } = new();          // imported waves etc.
    /// <summary>
    /// Inclusive (start, end) column pairs read from Lighting Effects start markers.
    /// </summary>
    public List<(int start, int end)> FxSpans { get; } = new();
    public List<SweepEvent> Sweeps { get; } = new();

    public bool HasBlocks => Wave2Blocks.Count > 0 || SweepBlocks.Count > 0;
    public List<Wave2Block> Wave2Blocks { get; } = new();
    public List<AdvancedSweepBlock> SweepBlocks { get; } = new();

    public bool HasWater => Water.Count > 0;
    /// <summary>
    /// Only rows whose name starts with "Module " count here, so a light on a row without that
    /// prefix leaves this false.
    /// </summary>
    public bool HasLights => Lights.Any(l => l.Row.StartsWith("Module "));
    /// <summary>
    /// Taken control columns alone are enough to count as existing waves.
    /// </summary>
    public bool HasWaves => Waves.Count > 0 || WaveCtlCols.Count > 0;
    public bool HasAny => HasWater || HasLights || HasWaves || HasBlocks;

    public static ExistingChoreography Capture(Show show)
    {
        var ex = new ExistingChoreography();
        // Rows missing from the grid are skipped, and each row's cells are read in ascending
        // column order; levels are clamped to 0..5, so a stored 7 becomes 5.
        foreach (var row in ChoreographyApplier.AllWaterRows)
        {
            if (!show.Grid.TryGetValue(row, out var cells)) continue;
            foreach (var (col, cell) in cells.OrderBy(k => k.Key))
                if (cell.Water is { } w)
                    ex.Water.Add(new WaterEvent(row, col, Math.Clamp(w, 0, 5)));
        }
        foreach (var row in ChoreographyApplier.ModuleRows.Concat(ChoreographyApplier.AccentRows))
        {
            if (!show.Grid.TryGetValue(row, out var cells)) continue;
            foreach (var (col, cell) in cells.OrderBy(k => k.Key))
            {
                // A gradient start needs a positive count and an end colour; its length is raised
                // to at least 2, and an empty start colour becomes null. Any other cell with a
                // colour becomes a plain change of length 0.
                if (cell is { GradientStart: true, GradientData: { Count: > 0 } g }
                    && !string.IsNullOrEmpty(g.EndColor))
                {
                    ex.Lights.Add(new LightEvent(row, col, Normalize(g.EndColor), Math.Max(2, g.Count),
                        string.IsNullOrEmpty(g.StartColor) ? null : Normalize(g.StartColor)));
                }
                else if (!string.IsNullOrEmpty(cell.Color))
                    ex.Lights.Add(new LightEvent(row, col, Normalize(cell.Color!), 0));
            }
        }
        if (show.Grid.TryGetValue("Wave", out var wave))
        {
            foreach (var (col, cell) in wave.OrderBy(k => k.Key))
            {
                // A start marker with a config becomes a placement. A cell with neither config nor
                // start but with a control or import mark only reserves its column. Any other cell
                // adds nothing.
                if (cell is { WaveStartMarker: true, WaveConfig: { } cfg })
                    ex.Waves.Add(new WavePlacement(col, cfg.Clone()));
                else if (cell.WaveConfig is null && cell.WaveStart is null
                         && (cell.WaveCtl is not null || cell.ImportMarked))
                    ex.WaveCtlCols.Add(col);
            }
        }
        if (show.Grid.TryGetValue("Lighting Effects", out var modes))
        {
            foreach (var (col, cell) in modes.OrderBy(k => k.Key))
                if (cell is { LightingEffectsStartMarker: true, LightingEffectsEnd: { } e })
                    ex.FxSpans.Add((col, e));
        }
        var wave2 = show.Wave2;
        if (wave2 is not null)
            ex.Wave2Blocks.AddRange(wave2.Blocks.Select(b => b.Clone()));
        var sweeps2 = show.AdvancedSweeps;
        if (sweeps2 is not null)
            ex.SweepBlocks.AddRange(sweeps2.Blocks.Select(b => b.Clone()));
        // A column is a sweep column if any of the three rows has a value there; the sorted set
        // drops duplicates and keeps the columns ascending.
        var sweepCols = new SortedSet<int>();
        foreach (var row in new[] { "Speed", "Direction", "Distance" })
            if (show.Grid.TryGetValue(row, out var cells))
                foreach (var (col, cell) in cells)
                    if (cell.SweepSpeed is not null || !string.IsNullOrEmpty(cell.SweepDirection)
                        || !string.IsNullOrEmpty(cell.SweepDistance)) sweepCols.Add(col);
        // The values carry forward from the defaults. With Speed 6 at column 10 and Direction "B"
        // at column 20, the events are (10, 6, T, S) and (20, 6, B, S).
        int curSpeed = 4; string curDir = "T", curDist = "S";
        foreach (var col in sweepCols)
        {
            if (show.GetCell("Speed", col)?.SweepSpeed is { } s) curSpeed = s;
            if (show.GetCell("Direction", col)?.SweepDirection is { Length: > 0 } d) curDir = d;
            if (show.GetCell("Distance", col)?.SweepDistance is { Length: > 0 } dd) curDist = dd;
            ex.Sweeps.Add(new SweepEvent(col, curSpeed, curDir, curDist));
        }
        return ex;
    }

    /// <summary>Length (cols) of a wave placement, for fit checks.</summary>
    internal static int WaveLength(WaveConfig c)
    {
        // Timer is scaled by 10 and rounded, with a minimum of 1, and 10 more columns are added if
        // either action is "wave". Timer 1.5 with a wave action gives 15 + 10 = 25; Timer 0.04
        // rounds to 0 and becomes 1.
        int len = Math.Max(1, (int)Math.Round(c.Timer * 10.0));
        if (c.Action1.Action == "wave" || c.Action2.Action == "wave")
            len += 10; // transit allowance
        return len;
    }

    /// <summary>A copy re-based so the first column is 0 — for the scratch show
    /// the proposals are simulated in (any overlap clipped). Waves are kept or
    /// dropped whole; imported/hand wave markers become taken columns.</summary>
    public ExistingChoreography Slice(int first, int last)
    {
        // Point events are kept only when their column lies in the inclusive range first..last,
        // and each is shifted down by first.
        var s = new ExistingChoreography();
        foreach (var w in Water)
            if (w.Col >= first && w.Col <= last) s.Water.Add(w with { Col = w.Col - first });
        foreach (var l in Lights)
            if (l.Col >= first && l.Col <= last) s.Lights.Add(l with { Col = l.Col - first });
        foreach (var sw in Sweeps)
            if (sw.Col >= first && sw.Col <= last) s.Sweeps.Add(sw with { Col = sw.Col - first });
        foreach (var c in WaveCtlCols)
            if (c >= first && c <= last) s.WaveCtlCols.Add(c - first);
        foreach (var w in Waves)
        {
            // The end is inclusive. With a window of 100..199, a 25-column wave at 190 ends at
            // 214, so it is clipped and columns 90..99 of the slice become taken.
            int end = w.Col + WaveLength(w.Config) - 1;
            if (w.Col >= first && end <= last)
                s.Waves.Add(w with { Col = w.Col - first });
            else if (end >= first && w.Col <= last)
                for (int c = Math.Max(w.Col, first); c <= Math.Min(end, last); c++)
                    s.WaveCtlCols.Add(c - first); // clipped: keep its columns off-limits
        }
        // Any block that touches the window is cloned whole and shifted down by first, so one
        // that began before the window starts below 0.
        foreach (var b in Wave2Blocks)
            if (b.OccupiedEndCol >= first && b.StartCol <= last)
            { var c = b.Clone(); c.StartCol -= first; c.EndCol -= first; s.Wave2Blocks.Add(c); }
        foreach (var b in SweepBlocks)
            if (b.EndCol >= first && b.StartCol <= last)
            { var c = b.Clone(); c.StartCol -= first; c.EndCol -= first; s.SweepBlocks.Add(c); }
        // Spans are clipped to the window, then rebased: (90, 120) in a window of 100..199 becomes
        // (0, 20).
        foreach (var (a, b) in FxSpans)
            if (b >= first && a <= last) s.FxSpans.Add((Math.Max(a, first) - first, Math.Min(b, last) - first));
        return s;
    }

    /// <summary>
    /// Adds a missing leading '#' and upper-cases the result, so "ff00aa" becomes "#FF00AA"; the
    /// same colour then compares equal however it was entered.
    /// </summary>
    private static string Normalize(string hex)
        => (hex.StartsWith('#') ? hex : "#" + hex).ToUpperInvariant();
}

/// <summary>Counts of what the enhancer added, for the message box — the music
/// analysis done on the user's behalf, in plain terms.</summary>
public sealed class EnhanceReport
{
    /// <summary>
    /// Public counters that start at zero and are filled in by whoever runs the enhancement; this
    /// class only formats them.
    /// </summary>
    public int KeptWater, KeptLights, KeptWaves;
    public int HoldsBroken, SweepsSplit, LevelsRaised, Cascades, SupportFixtures;
    public int HelixAdded, DovesAdded, PeacockAdded, SpoutHelixFixed;
    public int Brightened, Chases, BlackoutsFilled, HoldFx, AccentsAdded;
    public int WavesAdded, SweepCommandsAdded;

    public IEnumerable<string> Lines()
    {
        // The kept line is always produced, even when every count is zero.
        yield return $"Kept your flow: {KeptWater} water changes, {KeptLights} colour changes, {KeptWaves} waves stay where you put them";
        var music = new List<string>();
        if (Cascades > 0) music.Add($"{Cascades} simultaneous starts spread into cascades");
        if (SupportFixtures > 0) music.Add($"{SupportFixtures} fixtures added to thin loud passages");
        // The feature item appears when the three counts sum above zero, and then lists all three,
        // zeros included.
        if (HelixAdded + DovesAdded + PeacockAdded > 0)
            music.Add($"features added: {HelixAdded} Helix, {DovesAdded} Doves, {PeacockAdded} Peacock");
        if (LevelsRaised > 0) music.Add($"{LevelsRaised} weak levels on rings, sweeps and candelabras raised to 3");
        if (SweepsSplit > 0) music.Add($"{SweepsSplit} stretches with both sweep sides up together split (too much spray)");
        if (SpoutHelixFixed > 0) music.Add($"{SpoutHelixFixed} Spout/Helix overlaps fixed");
        // Each section joins its items with "; " and is left out entirely when none of its counts
        // is positive.
        if (music.Count > 0) yield return "Water: " + string.Join("; ", music);
        var lights = new List<string>();
        if (Brightened > 0) lights.Add($"{Brightened} dark colours brightened for the phone");
        if (Chases > 0) lights.Add($"{Chases} all-at-once changes turned into chases");
        if (BlackoutsFilled > 0) lights.Add($"{BlackoutsFilled} dark stretches filled");
        if (HoldFx > 0) lights.Add($"{HoldFx} long holds given Module FX");
        if (AccentsAdded > 0) lights.Add($"accent lights added for {AccentsAdded} water runs");
        if (lights.Count > 0) yield return "Lights: " + string.Join("; ", lights);
        // HoldsBroken shows only inside the Waves line, so it is not reported when WavesAdded is
        // zero.
        if (WavesAdded > 0)
            yield return $"Waves: {WavesAdded} blocks added in the gaps" +
                         (HoldsBroken > 0 ? $" ({HoldsBroken} of them center-out wave offs for waves left on for more than 3 s)" : "");
        if (SweepCommandsAdded > 0)
            yield return $"Sweeps: {SweepCommandsAdded} motion commands added";
    }
}
