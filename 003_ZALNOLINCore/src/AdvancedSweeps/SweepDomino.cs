/*
 * Bounds and checks Domino's fall time, kept as whole tenths so the half-second step test is an
 * exact remainder check.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Domino falls in whole tenths, 0.5 to 5.0 seconds, in steps of 0.5.
/// </summary>
public static class SweepDomino
{
    public const int MinFallTenths = 5;
    public const int MaxFallTenths = 50;

    /// <summary>The default Fall.</summary>
    public const int DefaultFallTenths = 10;

    /// <summary>The next leg starts this fraction of the way through the fall.</summary>
    public const double NextStartFraction = 0.60;

    /// <summary>
    /// Both bounds are inclusive and the value must divide by 5: 25 (2.5 s) passes, 27 fails, and
    /// 55 fails because it is out of range.
    /// </summary>
    public static bool IsValidFall(int tenths) =>
        tenths >= MinFallTenths && tenths <= MaxFallTenths && tenths % 5 == 0;
}
