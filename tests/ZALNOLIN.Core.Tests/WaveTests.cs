/*
 * Waves as the App uses them: Wave 2.0 blocks placed with Wave2Editing, composited for the preview,
 * compiled to CTL and decoded back; classic waves written with WaveEditing.WriteSpan and individual
 * 7xx-nnn valve tokens on the Wave row.
 */
using Xunit;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Legacy;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.Tests;

/// <summary>
/// Exercises both wave systems end to end against compiled CTL text. Wave 2.0 blocks placed on a
/// show are planned, composited into a per-valve timeline and compiled. The CTL is then parsed back
/// into tokens and decoded into blocks that must match the originals field by field. Blocks that
/// overlap on one layer must fail both the export check and the compiler. A classic wave span and a
/// raw valve token string on the Wave row are checked in the compiled lines and in the simulator's
/// valve state.
/// </summary>
public class WaveTests
{
    /// <summary>
    /// Finds the one CTL line that starts with the given time plus a space, and splits it into the
    /// time and its tokens. Single throws when no line, or more than one line, matches.
    /// </summary>
    static string[] Line(string ctl, string time) =>
        ctl.Split('\n').Single(l => l.StartsWith(time + " ")).Split(' ');

    [Fact]
    public void Wave2_blocks_plan_composite_and_round_trip_through_ctl()
    {
        var show = new Show { TotalCols = 200 };
        var travel = Wave2Block.Default(Wave2Effect.LeftToRight, 1, 10, 29);
        var shuffle = Wave2Block.Default(Wave2Effect.Random, 2, 50, 79);
        // Both upserts succeed because the blocks sit on different layers and non-overlapping
        // columns.
        Assert.True(Wave2Editing.Upsert(show, travel).Ok);
        Assert.True(Wave2Editing.Upsert(show, shuffle).Ok);

        Assert.NotEmpty(Wave2Planner.Plan(travel));
        var timeline = Wave2Compositor.Compose(show.Wave2!.Blocks, null, Wave2Editing.ResetCols(show));
        // ToMicroseconds turns 2.0 s into the timeline's time unit. At that moment at least one
        // valve is expected to be on.
        Assert.Contains(Enumerable.Range(0, Wave2Geometry.ValveCount), v => timeline.StateAt(v, Wave2Compositor.ToMicroseconds(2.0)));

        var ctl = new CtlCompiler(show, "1.0").Compile();
        // The legacy parser yields column, address and data for each token; the decoder rebuilds
        // blocks from these alone.
        var tokens = CtlLegacyParser.Parse(ctl).Select(t => (t.Column, new CtlToken(t.Address, t.Data)));
        var decoded = Wave2CtlDecoder.Decode(tokens, show.TotalCols);

        Assert.Equal(
            show.Wave2.Blocks.Select(b => (b.Effect, b.Layer, b.StartCol, b.EndCol, b.Size, b.SpeedTenths)),
            decoded.Select(b => (b.Effect, b.Layer, b.StartCol, b.EndCol, b.Size, b.SpeedTenths)));
    }

    [Fact]
    public void Overlapping_wave2_blocks_on_one_layer_refuse_the_export()
    {
        // Both blocks are on layer 1 and cover columns 10–29 and 20–39, so they overlap on columns
        // 20–29.
        var show = new Show { TotalCols = 100, Wave2 = new Wave2Data { Blocks =
        {
            Wave2Block.Default(Wave2Effect.On, 1, 10, 29),
            Wave2Block.Default(Wave2Effect.Off, 1, 20, 39),
        } } };

        Assert.Contains(Wave2Export.Check(show).Errors, e => e.Contains("overlap on the same layer"));
        Assert.Throws<Wave2ExportException>(() => new CtlCompiler(show, "1.0").Compile());
    }

    [Fact]
    public void Classic_wave_span_and_individual_valves_reach_the_ctl_and_the_simulator()
    {
        var show = new Show { TotalCols = 100 };
        var config = new WaveConfig { Timer = 1.5, Action1 = new WaveAction { Group = "all", Action = "wave", Direction = "ltr" } };
        var lastCol = WaveEditing.WriteSpan(show, new ChangeSetBuilder(show), config, 10);
        show.GetOrCreateCell("Wave", 50).WaveCtl = "712-001 713-000";

        // WriteSpan starts at column 10 and, for this config, returns 34 as the last column it
        // wrote.
        Assert.Equal(34, lastCol);
        var ctl = new CtlCompiler(show, "1.0").Compile();
        // Column 10 compiles to time 00:01.0 and column 50 to 00:05.0, so each column here is a
        // tenth of a second.
        Assert.Equal(["00:01.0", "090-250", "255-016"], Line(ctl, "00:01.0"));
        Assert.Contains("712-001", Line(ctl, "00:05.0"));
        var valves = show.IndividualWaveValveStateAtOrBefore(60)!;
        // Token 712-001 sets valve 12 on and 713-000 sets valve 13 off. Valve 14 has no token, so
        // its state is null.
        Assert.Equal((true, false, null), (valves[12], valves[13], valves[14]));
    }
}
