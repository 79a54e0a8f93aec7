/*
 * Maps the aim position's thirteen steps to horizontal angles and marks the two outer steps, which
 * EffectBuilderModel's 2-12 setter never accepts.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// The aim position's range: 1-13, with 7 straight at the target. The two outer steps are the
/// ones only a fan swings through.
/// </summary>
public static class SweepPositions
{
    /// <summary>
    /// Fifteen degrees a step from 7, so position 1 is -90 degrees and 13 is 90.
    /// </summary>
    public const int Min = 1;
    public const int Max = 13;

    /// <summary>The straight-at-target aim.</summary>
    public const int Center = 7;

    /// <summary>
    /// The steps only a fan swings through: either outer step.
    /// </summary>
    public static bool IsFanOnly(int position) => position is 1 or Max;

    /// <summary>
    /// The aim's horizontal angle in degrees from straight at the target, positive toward
    /// higher-numbered positions: 15 degrees a step.
    /// </summary>
    public static double AngleDegrees(int position) => (position - 7) * 15d;
}
