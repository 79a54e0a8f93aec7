/*
 * A song's waveform reduced to buckets of equal length: the lowest and highest sample in each.
 */
namespace ZALNOLIN.App.Audio;

/// <summary>Min and Max hold one entry per bucket; bucket i covers i to i+1 times SecondsPerBucket.</summary>
public sealed record WaveformPeaks(float[] Min, float[] Max, double SecondsPerBucket);
