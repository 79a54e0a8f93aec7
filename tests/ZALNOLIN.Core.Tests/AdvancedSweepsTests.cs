/*
 * Advanced sweeps as the App lays them: blocks added through AdvancedSweepsEditing.Add (the sweep
 * card's commit), planned, checked for export, compiled into the CTL by CtlCompiler and decoded
 * back by the controller-side AdvancedSweepsCtlDecoder.
 */
using Xunit;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Legacy;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Tests;

public class AdvancedSweepsTests
{
    /// <summary>
    /// Builds a Legacy sweep on one group from start to end column, with a short width and a leg of
    /// 10 tenths; the tests change only the group and the columns.
    /// </summary>
    static AdvancedSweepBlock Sweep(SweepGroup group, int start, int end) => new()
    {
        Effect = SweepEffect.Legacy, Targets = [new SweepTarget(group)], StartCol = start, EndCol = end,
        Width = SweepWidth.Short, LegTenths = 10,
    };

    [Fact]
    public void Sweep_blocks_plan_export_and_decode_back()
    {
        var show = new Show { TotalCols = 300 };
        // The two blocks are on different modules and columns, so Add must accept both.
        Assert.True(AdvancedSweepsEditing.Add(show, Sweep(SweepGroup.Module1, 10, 59), SweepCalibration.Assumed).Ok);
        Assert.True(AdvancedSweepsEditing.Add(show, Sweep(SweepGroup.Module2, 100, 149), SweepCalibration.Assumed).Ok);

        Assert.All(AdvancedSweepsPlanner.PlanAll(show.AdvancedSweeps!.Blocks, SweepCalibration.Assumed), p => Assert.True(p.Plan.IsValid));
        Assert.True(AdvancedSweepsExport.Check(show, SweepCalibration.Assumed).IsValid);

        var ctl = new CtlCompiler(show, "1.0").Compile();
        var decoder = new AdvancedSweepsCtlDecoder();
        // The compiled CTL is parsed back into tokens, grouped by column in the order the columns
        // first appear, and fed column by column to a single decoder.
        var commands = CtlLegacyParser.Parse(ctl).GroupBy(t => t.Column)
            .SelectMany(g => decoder.Feed(g.Key, g.Select(t => new CtlToken(t.Address, t.Data)))).ToList();

        Assert.Empty(decoder.Errors);
        var starts = commands.OfType<StartCommand>().ToList();
        // Each block must come back as exactly one start command, in block order, carrying the
        // valves its targets resolve to.
        Assert.Equal(show.AdvancedSweeps.Blocks.Select(b => (b.StartCol, b.Valves, b.Effect, b.Width, b.LegTenths)),
            starts.Select(s => (s.Col, s.Valves, s.Effect, s.Width, s.LegTenths)));
        // A block's end lands one column past its EndCol: 59 gives 60 and 149 gives 150.
        Assert.Equal([60, 150], commands.OfType<EndCommand>().Select(e => e.Col));
    }

    [Fact]
    public void Blocks_sharing_valves_at_once_are_a_conflict_that_refuses_the_export()
    {
        var show = new Show { TotalCols = 300, AdvancedSweeps = new AdvancedSweepsData
        {
            Blocks = { Sweep(SweepGroup.Module1, 10, 59), Sweep(SweepGroup.All, 40, 89) },
        } };

        // Module1 over 10–59 and All over 40–89 overlap in columns 40–59, and the valves they
        // share are exactly Module1's.
        var conflict = Assert.Single(AdvancedSweepsValidator.FindConflicts(show.AdvancedSweeps.Blocks));
        Assert.Equal((40, 59), (conflict.OverlapStartCol, conflict.OverlapEndCol));
        Assert.Equal(new SweepTarget(SweepGroup.Module1).Valves, conflict.SharedValves);
        // Compiling refuses the show and lists the conflict's text among its errors.
        var ex = Assert.Throws<AdvancedSweepsExportException>(() => new CtlCompiler(show, "1.0").Compile());
        Assert.Contains(conflict.ToString(), ex.Errors);
        // A new Module1 block over 50–70 would clash with the one already over 10–59, so Add
        // refuses it.
        Assert.False(AdvancedSweepsEditing.Add(show, Sweep(SweepGroup.Module1, 50, 70), SweepCalibration.Assumed).Ok);
    }

    [Fact]
    public void A_block_right_after_another_waits_for_its_return_home_on_the_layer()
    {
        var first = Sweep(SweepGroup.Module1, 10, 59);
        // The second block starts right after the first ends, but the first still needs return
        // cells to get home, so the second is put on lane 1.
        var layout = AdvancedSweepsLayers.Layout([first, Sweep(SweepGroup.Module2, 60, 99)], SweepCalibration.Assumed, 300);

        Assert.True(layout[0].ReturnCells > 0);
        Assert.Equal([0, 1], layout.Select(l => l.Lane));
    }
}
