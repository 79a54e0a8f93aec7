/*
 * Holds sweep-bar timing defaults in an immutable record whose values can be overridden with init
 * or a with expression. MoveSeconds ignores the sign of the step count: 3 steps at 180 degrees per
 * second take 3 * 15 / 180 = 0.25 seconds.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Timing assumptions about the sweep bar.
/// </summary>
public sealed record SweepCalibration
{
    /// <summary>Maximum angular speed, in degrees per second.</summary>
    public double MaxAngularSpeed { get; init; } = 360;

    /// <summary>Valve response lead, in seconds.</summary>
    public double ValveLeadSeconds { get; init; } = 0.2;

    /// <summary>Seconds per cell.</summary>
    public double CellSeconds { get; init; } = 0.1;

    /// <summary>Degrees between adjacent valve positions.</summary>
    public double DegreesPerPosition { get; init; } = 15;

    /// <summary>
    /// Returns a new default instance on each access.
    /// </summary>
    public static SweepCalibration Assumed => new();

    /// <summary>
    /// Seconds to traverse <paramref name="positions" /> position steps at
    /// <paramref name="speed" /> degrees per second.
    /// </summary>
    public double MoveSeconds(double positions, double speed) =>
        Math.Abs(positions) * DegreesPerPosition / speed;
}
