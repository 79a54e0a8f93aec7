/*
 * Holds the timed events and effect blocks of a choreography plan, adds text lines describing its
 * Wave 2.0 and Chorus Line blocks, and moves the plan along the column axis. Every collection is
 * get-only, so Offset rebuilds each list's contents in place rather than replacing the list.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.AiChoreography;

public sealed class ChoreographyPlan
{
    public List<WaterEvent> Water { get; } = new();
    public List<LightEvent> Lights { get; } = new();
    public List<WavePlacement> Waves { get; } = new();
    public List<SweepEvent> Sweeps { get; } = new();
    public List<FxBlock> Fx { get; } = new();
    public List<Wave2Block> Wave2Blocks { get; } = new();
    public List<AdvancedSweepBlock> SweepBlocks { get; } = new();
    public List<(int Start, int End)> ChorusLineWanted { get; } = new();
    public List<string> Summary { get; } = new();
    /// <summary>
    /// This is recomputed on each enumeration, so it reflects Water as it is at that moment, and
    /// each row appears once.
    /// </summary>
    public IEnumerable<string> WaterRows => Water.Select(w => w.Row).Distinct();

    /// <summary>
    /// Each call appends to Summary, so calling this twice adds the lines twice; an empty block
    /// list adds nothing.
    /// </summary>
    public void AddBlockSummary()
    {
        if (Wave2Blocks.Count > 0)
            Summary.Add($"Wave 2.0: {Wave2Blocks.Count} blocks on {Wave2Blocks.Select(b => b.Layer).Distinct().Count()} layer(s) ({string.Join(", ", Wave2Blocks.GroupBy(b => Wave2EffectTraits.DisplayName(b.Effect)).Select(g => $"{g.Count()} {g.Key}"))})");
        if (SweepBlocks.Count > 0)
            Summary.Add($"Chorus Line: {SweepBlocks.Count} effects ({string.Join(", ", SweepBlocks.GroupBy(b => b.Effect).Select(g => $"{g.Count()} {g.Key}"))})");
    }

    /// <summary>Shift every event, FX block and chorus-line range by
    /// <paramref name="columns"/> columns.</summary>
    public void Offset(int columns)
    {
        if (columns == 0)
            return;
        // Each item is copied with its column shifted, so Col 10 with columns -4 becomes 6, and
        // results below zero are kept as they are. Wave2Blocks and SweepBlocks keep their columns.
        var water = Water.Select(w => w with { Col = w.Col + columns }).ToList();
        Water.Clear();
        Water.AddRange(water);
        var lights = Lights.Select(l => l with { Col = l.Col + columns }).ToList();
        Lights.Clear();
        Lights.AddRange(lights);
        var waves = Waves.Select(w => w with { Col = w.Col + columns }).ToList();
        Waves.Clear();
        Waves.AddRange(waves);
        var sweeps = Sweeps.Select(s => s with { Col = s.Col + columns }).ToList();
        Sweeps.Clear();
        Sweeps.AddRange(sweeps);
        var fx = Fx.Select(f => f with { FirstCol = f.FirstCol + columns, LastCol = f.LastCol + columns }).ToList();
        Fx.Clear();
        Fx.AddRange(fx);
        var chorus = ChorusLineWanted.Select(w => (Start: w.Start + columns, End: w.End + columns)).ToList();
        ChorusLineWanted.Clear();
        ChorusLineWanted.AddRange(chorus);
    }
}
