/*
 * Reduces a song file's first channel to waveform peaks: the lowest and highest sample in each
 * bucket of BucketSeconds.
 */
namespace ZALNOLIN.App.Audio;

public static class WaveformPeakExtractor
{
    private const double BucketSeconds = 0.01;

    public static WaveformPeaks Extract(string path, bool allowUnencryptedBypass)
    {
        var (samples, rate) = AudioSampleReader.ReadChannel0(path, allowUnencryptedBypass);
        int perBucket = Math.Max(1, (int)(rate * BucketSeconds));
        int count = (samples.Length + perBucket - 1) / perBucket;
        var min = new float[count];
        var max = new float[count];
        for (int b = 0; b < count; b++)
        {
            var bucket = samples.AsSpan(b * perBucket, Math.Min(perBucket, samples.Length - b * perBucket));
            float lo = 0, hi = 0;
            foreach (float s in bucket) { lo = Math.Min(lo, s); hi = Math.Max(hi, s); }
            (min[b], max[b]) = (lo, hi);
        }
        return new WaveformPeaks(min, max, perBucket / (double)rate);
    }
}
