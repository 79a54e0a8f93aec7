/*
 * Defines a style as a record of multipliers and shares, plus preset styles built from a neutral
 * blend with `with`, so any field a preset leaves out keeps the blend's value. Resolve turns the
 * chosen options into the one style the planners read: it picks a preset by id and, when a
 * personal profile is present, passes that preset through the profile's Apply. None of the shown
 * presets sets Wave2Mul, ChorusMul, SweepSpeedBias, PaletteMul or UnitMul. They therefore keep the
 * record defaults of 1.0, 1.0, 0, null and null, which are neutral.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// A choreography style is a bundle of biases applied on top of the track's own
/// energy curve. A <see cref="PersonalStyleProfile"/> can be applied on top of the
/// chosen preset.
/// </summary>
public sealed record ChoreographyStyle(
    string Name,
    string Tagline,
    /// <summary>Multiplier on how many water level changes get scheduled.</summary>
    double CountMul,
    /// <summary>Multiplier on how long a phrase runs before the stage is reset.</summary>
    double PhraseMul,
    /// <summary>How often music waves repeat, per minute of active phrase.</summary>
    double WavesPerMinute,
    /// <summary>Share of wave gestures that are pulsates rather than one-shots.</summary>
    double PulsateShare,
    /// <summary>How often the colours change, per minute of active phrase.</summary>
    double ColorMomentsPerMinute,
    /// <summary>Share of colour moments where every light shows the same colour.</summary>
    double AllSameColorShare,
    /// <summary>Share of colour moments that are spread rainbows.</summary>
    double RainbowShare,
    /// <summary>Share of time the show should be dark between phrases.</summary>
    double DarkShare,
    /// <summary>Share of the active show that runs Module FX patterns.</summary>
    double FxShare,
    /// <summary>Provider biases; 1.0 is neutral.</summary>
    double HelixBoost, double DovesBoost, double PeacockBoost, double PowerBoost,
    /// <summary>Multiplier on how many Wave 2 blocks this style places.</summary>
    double Wave2Mul = 1.0,
    /// <summary>Multiplier on how many Chorus Line blocks this style places.</summary>
    double ChorusMul = 1.0,
    /// <summary>Faster or slower sweep motion (percent, added to the derived speed).</summary>
    double SweepSpeedBias = 0,
    /// <summary>Per-colour multipliers on the picking weights; indexed by ColorCode. Null = neutral.</summary>
    double[]? PaletteMul = null,
    /// <summary>Per-fixture multipliers; keyed by Helix/Peacock/Cyclone/Doves. Null = neutral.</summary>
    IReadOnlyDictionary<string, double>? UnitMul = null);

/// <summary>
/// The presets are static readonly fields, initialised in the order they are written. Blend must
/// stay above every preset that copies it with `with`; if a preset were moved above it, Blend would
/// still be null when that preset is built, and the class would fail to initialise.
/// </summary>
public static class ChoreographyStyles
{
    /// <summary>Resolves the options to a single style the generators read from.</summary>
    public static ChoreographyStyle Resolve(ChoreographyOptions o)
    {
        // A missing personal profile returns the shared preset instance unchanged. Otherwise Apply
        // gets the preset and its result is what the planners see.
        var p = o.Personal;
        return p is null ? Get(o.Style) : p.Apply(Get(o.Style));
    }

    /// <summary>
    /// The discard arm covers the blend id and any id not listed, so an unrecognised value quietly
    /// falls back to the neutral blend instead of throwing.
    /// </summary>
    public static ChoreographyStyle Get(ChoreographyStyleId id) => id switch
    {
        ChoreographyStyleId.Brad => Brad,
        ChoreographyStyleId.Don => Don,
        ChoreographyStyleId.Erin => Erin,
        ChoreographyStyleId.Ryan => Ryan,
        _ => Blend,
    };

    /// <summary>
    /// The neutral blend, used when no named style is picked.
    /// </summary>
    public static readonly ChoreographyStyle Blend = new(
        Tagline: "What all four share", Name: "Signature Blend",
        CountMul: 1.0, PhraseMul: 1.0,
        WavesPerMinute: 9.0, PulsateShare: 0.50,
        ColorMomentsPerMinute: 10.5, AllSameColorShare: 0.31, RainbowShare: 0.05, DarkShare: 0.10,
        FxShare: 0.28,
        HelixBoost: 1.0, DovesBoost: 1.0, PeacockBoost: 1.0, PowerBoost: 1.0);

    // ----- busier wave work, more Peacock and Doves -------------------------
    public static readonly ChoreographyStyle Brad = Blend with
    {
        Name = "Morgan",
        Tagline = "Busy wave work, Peacock and Doves up front",
        CountMul = 1.1, PhraseMul = 1.0,
        WavesPerMinute = 20.0, PulsateShare = 0.80, DarkShare = 0.08,
        ColorMomentsPerMinute = 12.5, AllSameColorShare = 0.32, RainbowShare = 0.05,
        FxShare = 0.30, HelixBoost = 1.0,
        PeacockBoost = 1.6,
        DovesBoost = 1.4,
        PowerBoost = 1.0,
    };

    // ----- quicker cuts -----------------------------------------------------
    public static readonly ChoreographyStyle Don = Blend with
    {
        Name = "Casey",
        Tagline = "Quick changes, few fixtures, punchy lights",
        CountMul = 0.8, PhraseMul = 0.7,
        WavesPerMinute = 8.5, PulsateShare = 0.35, DarkShare = 0.20,
        ColorMomentsPerMinute = 11.7, AllSameColorShare = 0.15, RainbowShare = 0.08,
        FxShare = 0.22, HelixBoost = 0.85, DovesBoost = 0.7, PeacockBoost = 0.5, PowerBoost = 1.1,
    };

    // ----- full, colourful, bright, Helix-forward ---------------------------
    public static readonly ChoreographyStyle Erin = Blend with
    {
        Name = "Jordan",
        Tagline = "Full, colourful and bright; Helix forward",
        CountMul = 1.2, PhraseMul = 1.25,
        WavesPerMinute = 11, PulsateShare = 0.40, DarkShare = 0.02,
        ColorMomentsPerMinute = 8.3, AllSameColorShare = 0.13, RainbowShare = 0.30,
        FxShare = 0.38, HelixBoost = 1.5, DovesBoost = 1.2, PeacockBoost = 0.35, PowerBoost = 1.0,
    };

    // ----- sparser, calmer, long holds --------------------------------------
    public static readonly ChoreographyStyle Ryan = Blend with
    {
        Name = "Quinn",
        Tagline = "Calm, long holds, restrained waves",
        CountMul = 1.0, PhraseMul = 1.7,
        WavesPerMinute = 5.0, PulsateShare = 0.45, DarkShare = 0.08,
        ColorMomentsPerMinute = 9.6, AllSameColorShare = 0.42, RainbowShare = 0.05,
        FxShare = 0.15, HelixBoost = 0.8, DovesBoost = 0.55, PeacockBoost = 1.0, PowerBoost = 0.95,
    };
}
