/*
 * Audio analysis for the Flash lighting effects over a time range of a song: beat times for
 * Sound Strobe, per-column levels for EQ (VU meter), and the meter's colors by position.
 */
using ZALNOLIN.Core;
using ZALNOLIN.Core.AiChoreography;

namespace ZALNOLIN.App.Audio;

public static class FlashAnalyzer
{
    /// <summary>Beat times in seconds from startT, for startT..endT; sensitivity 1..10, higher finds more.</summary>
    public static List<double> DetectBeatsInRange(float[] samples, int sampleRate, double startT, double endT, int sensitivity) =>
        BeatDetector.DetectEnergyBands(Slice(samples, sampleRate, startT, endT), sampleRate, "overall", sensitivity);

    /// <summary>One level from 0 to 1 per 0.1 s column of startT..endT; higher sensitivity raises the levels.</summary>
    public static List<double> AnalyzeEqLevels(float[] samples, int sampleRate, double startT, double endT, int sensitivity)
    {
        int cols = Math.Max(1, (int)Math.Round((endT - startT) * 10));
        var level = MusicAnalyzer.Analyze(Slice(samples, sampleRate, startT, endT), sampleRate, cols).Level;
        double gain = 0.5 + Math.Clamp(sensitivity, 1, 10) / 10.0;
        return level.Select(l => Math.Clamp(l * gain, 0, 1)).ToList();
    }

    /// <summary>Meter colors from the first position to the last: green, through yellow, to red.</summary>
    public static string[] GetPositionColors(int count) =>
        Enumerable.Range(0, count).Select(i =>
        {
            double t = count <= 1 ? 0 : i / (double)(count - 1);
            return t < 0.5 ? ColorMath.Lerp("#00FF00", "#FFFF00", t * 2) : ColorMath.Lerp("#FFFF00", "#FF0000", t * 2 - 1);
        }).ToArray();

    private static float[] Slice(float[] samples, int sampleRate, double startT, double endT)
    {
        int from = Math.Clamp((int)(startT * sampleRate), 0, samples.Length);
        int to = Math.Clamp((int)(endT * sampleRate), from, samples.Length);
        return samples[from..to];
    }
}
