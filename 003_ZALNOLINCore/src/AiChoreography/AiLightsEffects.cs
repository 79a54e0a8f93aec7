/*
 * Lighting-effect choices for the lights lane: a combinable set of effect kinds, the sparkle
 * opening, and each piece's character.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// A set of lighting effect kinds, combinable.
/// </summary>
[Flags]
public enum LightFxKinds
{
    /// <summary>
    /// Flags combined with bitwise OR; for example, Scroll | Sparkle = 10.
    /// </summary>
    None = 0,
    Gradient = 1 << 0,
    Scroll = 1 << 1,
    Bounce = 1 << 2,
    Sparkle = 1 << 3,
    All = Gradient | Scroll | Bounce | Sparkle,
}

/// <summary>
/// Sparkle's opening: random, or fading up or down.
/// </summary>
public enum SparkleCastMode
{
    Random,
    FadeUp,
    FadeDown,
}

