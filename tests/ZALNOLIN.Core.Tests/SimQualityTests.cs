/*
 * The simulator's Auto quality as MainWindow drives it: SimulatorQualityAutoTuner.Update fed one
 * frame delta per draw, after Reset(Low) on entering Auto; slow windows step down, fast ones up.
 */
using Xunit;

namespace ZALNOLIN.Core.Tests;

public class SimQualityTests
{
    static SimulatorQuality Run(SimulatorQualityAutoTuner tuner, double fps, int seconds)
    {
        for (int i = 0; i < fps * seconds; i++) tuner.Update(1 / fps);
        return tuner.Level;
    }

    [Fact]
    public void Slow_frames_step_the_quality_down_and_fast_frames_step_it_back_up()
    {
        var tuner = new SimulatorQualityAutoTuner();
        tuner.Reset(SimulatorQuality.Low);

        Assert.Equal(SimulatorQuality.Low, Run(tuner, 32, 3));       // two settle windows, then one slow
        Assert.Equal(SimulatorQuality.Minimal, Run(tuner, 32, 1));   // second slow window in a row
        Assert.Equal(32, tuner.Fps);
        Assert.Equal(SimulatorQuality.Minimal, Run(tuner, 64, 13));  // settle + 11 fast windows
        Assert.Equal(SimulatorQuality.Low, Run(tuner, 64, 1));       // the 12th steps up
    }

    [Fact]
    public void A_quick_fall_back_after_a_step_up_doubles_the_wait()
    {
        var tuner = new SimulatorQualityAutoTuner(SimulatorQuality.Medium);
        Run(tuner, 64, 12);
        Assert.Equal(SimulatorQuality.High, tuner.Level);
        Assert.Equal(SimulatorQuality.Medium, Run(tuner, 32, 4));    // settle 2, slow 2
        Assert.Equal(SimulatorQuality.Medium, Run(tuner, 64, 2 + 23));
        Assert.Equal(SimulatorQuality.High, Run(tuner, 64, 1));      // 24th fast window
    }
}
