/*
 * The sweep card's dimming: a module whose valves another block already holds over the run gets
 * a reason from EffectBuilderModel.BlockReason; a free module gets none.
 */
using Xunit;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Tests;

public class EffectBuilderTests
{
    [Fact]
    public void Busy_module_is_dimmed_free_module_is_not()
    {
        var show = new Show { TotalCols = 300 };
        var held = new AdvancedSweepBlock
        {
            Effect = SweepEffect.Legacy, Targets = [new SweepTarget(SweepGroup.Module1)], StartCol = 10, EndCol = 59,
            Width = SweepWidth.Short, LegTenths = 10,
        };
        Assert.True(AdvancedSweepsEditing.Add(show, held, SweepCalibration.Assumed).Ok);

        var model = new EffectBuilderModel(show, SweepCalibration.Assumed, 20, 40);

        Assert.NotNull(model.BlockReason(SweepEffect.Legacy, (int)SweepGroup.Module1));
        Assert.Null(model.BlockReason(SweepEffect.Legacy, (int)SweepGroup.Module2));
    }
}
