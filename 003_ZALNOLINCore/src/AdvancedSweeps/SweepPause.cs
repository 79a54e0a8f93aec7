/*
 * Bounds and checks Cascade's pause, kept as whole tenths.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Cascade's <b>Pause</b> is a whole number of tenths of a second between legs, 0.0 to 2.0.
/// </summary>
public static class SweepPause
{
    public const int MinTenths = 0;
    public const int MaxTenths = 20;

    /// <summary>The default Pause.</summary>
    public const int DefaultTenths = 5;

    /// <summary>
    /// Both ends are inclusive, so 0 (no pause) and 20 pass, as does any whole tenth between them.
    /// </summary>
    public static bool IsValid(int tenths) => tenths is >= MinTenths and <= MaxTenths;
}
