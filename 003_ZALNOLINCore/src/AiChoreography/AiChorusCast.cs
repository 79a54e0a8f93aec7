/*
 * Choices for a chorus cast: which runner it rolls, and for Oscillating groups, the swing shape
 * and pendulum direction.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Which chase shape drives an Oscillating group's swing.
/// </summary>
public enum ChorusMotion
{
    Auto,
    Together,
    Opposed,
    Wiggle,
    Swoop,
}

/// <summary>
/// Which runner the chorus cast rolls.
/// </summary>
public enum ChorusCastEffect
{
    Auto,
    Oscillating,
    Module,
    Fan,
    Pinwheel,
    Domino,
}

/// <summary>
/// Oscillating pendulum direction.
/// </summary>
public enum ChorusDirection
{
    Auto,
    Left,
    Right,
    PingPong,
}
