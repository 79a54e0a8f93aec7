/*
 * Plain mutable records for stored learning data: one device's feedback tallies keyed by string,
 * and a single measurement of a song's show style.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>One device's accumulated feedback: per key, how often kept vs
/// removed vs modified.</summary>
public sealed class DeviceFeedback
{
    public DateTime Utc { get; set; }
    /// <summary>
    /// Starts empty, so a newly made record can be added to at once.
    /// </summary>
    public Dictionary<string, FeedbackCount> Counts { get; set; } = [];
}

public sealed class FeedbackCount
{
    /// <summary>
    /// Tallies are doubles, so a count need not be a whole number.
    /// </summary>
    public double Kept { get; set; }
    public double Removed { get; set; }
    public double Modified { get; set; }
}

/// <summary>One measurement of a show's style.</summary>
public sealed class StyleMeasurement
{
    public DateTime Utc { get; set; }
    public string Song { get; set; } = "";
    public double Minutes { get; set; }
    public int Cues { get; set; }
    /// <summary>
    /// The metrics are nullable, so a measurement can leave any of them unset.
    /// </summary>
    public double? MeanFixtures { get; set; }
    /// Water changes per minute.
    public double? WaterChangesPerMin { get; set; }
    public double? HelixShare { get; set; }
    public double? DovesShare { get; set; }
    public double? PeacockShare { get; set; }
    /// Wave cues per minute.
    public double? WavesPerMin { get; set; }
    public double? PulsateShare { get; set; }
    /// Lighting change moments per minute.
    public double? MomentsPerMin { get; set; }
    public double? AllSameShare { get; set; }
    public double? FxPerMoment { get; set; }
    public double? Wave2PerMin { get; set; }
    /// Chorus-line cues per minute.
    public double? ChorusPerMin { get; set; }
    public double? SweepSpeedMean { get; set; }
    /// <summary>
    /// The palette is also optional and has no fixed length here.
    /// </summary>
    public double[]? Palette { get; set; }
}
