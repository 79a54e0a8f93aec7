/*
 * Holds the leg-time bounds in tenths of a second, the per-width shortest leg used by the speed
 * search, and the conversion from a legacy tempo byte.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// The leg-time rule: how a leg time is checked when a leg speed is demanded.
/// </summary>
/// <remarks>
/// Numbers are tenths of a second.
/// </remarks>
public static class SweepLeg
{
    /// <summary>The leg bounds: 0.5-9.9 s.</summary>
    public const int MinTenths = 5;

    /// <summary>
    /// A value from 5 to 99 inclusive passes IsValid.
    /// </summary>
    public const int MaxTenths = 99;

    /// <summary>The leg-time card's bounds and step.</summary>
    public const int CardMinTenths = 10;

    public const int CardMaxTenths = 50;
    public const int CardStepTenths = 5;

    /// <summary>Whether a tenths value lies within the leg bounds.</summary>
    public static bool IsValid(int tenths) => tenths is >= MinTenths and <= MaxTenths;

    /// <summary>
    /// The shortest leg for an effect of this width, in tenths: super short or short 0.5 s; long
    /// or wide 1.5 s; any other width 1.0 s.
    /// </summary>
    public static int MinTenthsFor(SweepWidth width) => width switch
    {
        SweepWidth.SuperShort or SweepWidth.Short => 5,
        SweepWidth.Long or SweepWidth.Wide => 15,
        _ => CardMinTenths,
    };

    /// <summary>
    /// The leg time for a legacy tempo byte: 16 is 5.0 s and each further 16 is a sixth of four
    /// seconds faster, down to 1.0 s over the seven steps.
    /// </summary>
    public static int FromLegacyTempo(int tempo)
    {
        // Dividing by 16 and subtracting one maps 16-31 to step 0, and each further 16 is one step
        // faster; tempos below 16 clamp to step 0 and those from 112 up to step 6.
        int index = Math.Clamp(tempo / 16 - 1, 0, 6);
        // Each step removes 40/6 tenths, then rounds: tempo 32 gives 50 - 6.67 = 43.3, so 43 (4.3
        // s); step 6 gives 10.
        return (int)Math.Round(50 - index * 40d / 6);
    }
}
