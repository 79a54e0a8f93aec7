/*
 * Holds the constants that bound and default the three Wave 2 effects' settings, given in tenths
 * of a second, seconds, counts and valve indices.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>Shared numeric ranges for the three Wave reimagined effects.</summary>
public static class Wave2Limits
{
    /// <summary>Always three simultaneous Wave 2 effects.</summary>
    public const int Layers = 3;

    public const int MaxTimeTenths = 999;      // 99.9 s

    public const double WavePulseSeconds = 0.4;       // 4 tenths on
    public const double WaveTailSeconds = 1.0;        // 10 tenths of nothing
    /// <summary>
    /// Matches WaveTailSeconds at ten cells per second, so the two values must change together.
    /// </summary>
    public const int WaveTailCells = 10;

    public const double SingularPulseSeconds = 0.2;   // 1 Wave2 cell on, 1 off

    public const int MinRandomCount = 1;
    public const int MaxRandomCount = 5;
    public const int MinExplosions = 1;
    public const int MaxExplosions = 2;

    /// <summary>Fireworks ring tenths, plus delay and settle gap.</summary>
    public const int FireworkRingTenths = 2;
    public const int FireworkDelayTenths = 5;         // 0.5 s
    public const int FireworkSettleTenths = 3;        // 0.3 s extra gap after ring stop

    /// <summary>
    /// Step speed runs from 0.2 s to 1.0 s and defaults to 0.5 s. Each Default value here lies
    /// within its Min/Max pair.
    /// </summary>
    public const int MinStepSpeedTenths = 2;
    public const int MaxStepSpeedTenths = 10;
    public const int DefaultSpeedTenths = 5;

    public const int MinSkipSpacing = 2;
    public const int MaxSkipSpacing = 5;
    public const int DefaultSkipSpacing = 2;
    public const int DefaultSkipLoopTenths = 5;      // 0.5 s

    public const int MinRangeWidth = 3;
    public const int MaxRangeWidth = 25;
    /// <summary>Default 3 wide starting at valve 23 (1-based indices 23–25).</summary>
    public const int DefaultRangeStart = 23;
    public const int DefaultRangeWidth = 3;

    /// <summary>Allowed explosion interval preset values.</summary>
    public static readonly int[] PopChoices = { 2, 3, 4, 5, 10 };
}
