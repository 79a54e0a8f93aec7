/*
 * Lists the fixtures a Domino chase can target and its direction choice.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Chase fixtures that Domino can target.
/// </summary>
public enum ChaseFixture
{
    Ring1,
    Ring3,
    Ring4,
    Ring5,
    Candelabra,
    Sweeps,
    Spout,
    Doves,
    Bazookas,
}

/// <summary>
/// Domino's independent direction picker. Auto is opportunity-driven.
/// </summary>
public enum DominoDirection
{
    /// <summary>
    /// Auto sits at −1 so that the explicit directions keep the numbers 0 to 3.
    /// </summary>
    Auto = -1,
    LeftToRight = 0,
    RightToLeft = 1,
    SplitOut = 2,
    SplitIn = 3,
}
