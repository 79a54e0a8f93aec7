/*
 * Finds beat times in a song's samples for the Beat Detection dialog, on the Core's music
 * analysis: peaks of one band's per-column level (energy), or rises of the mid band (vocals),
 * and the tempo those beats imply.
 */
using ZALNOLIN.Core.AiChoreography;

namespace ZALNOLIN.App.Audio;

public static class BeatDetector
{
    /// <summary>
    /// Beat times in seconds: columns where the band ("bass", "mid", "treble", else the overall
    /// onset) peaks above a threshold; sensitivity 1..10, higher finds more beats.
    /// </summary>
    public static List<double> DetectEnergyBands(float[] samples, int sampleRate, string band, int sensitivity)
    {
        var a = Analyze(samples, sampleRate);
        double[] series = band switch { "bass" => a.Bass, "mid" => a.Mid, "treble" => a.High, _ => a.Onset };
        return Peaks(series, 0.9 - 0.07 * (Math.Clamp(sensitivity, 1, 10) - 1), 2);
    }

    /// <summary>Times in seconds where the mid (voice) band rises sharply, at least 0.5 s apart.</summary>
    public static List<double> DetectVocalChanges(float[] samples, int sampleRate)
    {
        var mid = Analyze(samples, sampleRate).Mid;
        var rise = new double[mid.Length];
        for (int c = 1; c < mid.Length; c++) rise[c] = Math.Max(0, mid[c] - mid[c - 1]);
        return Peaks(rise, 0.15, 5);
    }

    /// <summary>Beats per minute from the median gap between beats; 0 with fewer than two.</summary>
    public static int CalculateBpm(List<double> beats)
    {
        var gaps = beats.Zip(beats.Skip(1), (a, b) => b - a).Where(g => g > 0).Order().ToList();
        return gaps.Count == 0 ? 0 : (int)Math.Round(60 / gaps[gaps.Count / 2]);
    }

    private static MusicAnalysis Analyze(float[] samples, int sampleRate) =>
        MusicAnalyzer.Analyze(samples, sampleRate, (int)Math.Ceiling(samples.Length * 10.0 / sampleRate));

    /// <summary>Column times (col / 10) of local maxima at or above threshold, at least minGap columns apart.</summary>
    private static List<double> Peaks(double[] x, double threshold, int minGap)
    {
        var times = new List<double>();
        int last = -minGap;
        for (int c = 0; c < x.Length; c++)
        {
            bool peak = x[c] >= threshold && (c == 0 || x[c] >= x[c - 1]) && (c == x.Length - 1 || x[c] > x[c + 1]);
            if (peak && c - last >= minGap) { times.Add(c / 10.0); last = c; }
        }
        return times;
    }
}
