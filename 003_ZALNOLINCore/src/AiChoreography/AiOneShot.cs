/*
 * Panel options for one-shot lighting effects: direction, ring side, ring fixtures, effect variety
 * and fill. In direction, effect and fill, Auto is the 0 value, so an unset choice rolls per
 * fixture or per effect.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Direction of a one-shot lighting effect. <see cref="Auto"/> rolls one per
/// fixture; the others are explicit panel choices.
/// </summary>
public enum FxDirection
{
    Auto,
    Left,
    Right,
    CenterIn,
    CenterOut,
    PingPong,
}

/// <summary>
/// Ring side selection for ring effects — which lights, not where they go. New
/// picks should persist a <see cref="RingKinds"/> selection.
/// </summary>
public enum RingSide
{
    /// <summary>Alternate which side leads.</summary>
    Auto,
    A,
    B,
    Both,
}

/// <summary>
/// Ring fixtures an effect uses, combinable.
/// </summary>
[Flags]
public enum RingKinds
{
    /// <summary>
    /// Flags combined with bitwise OR, for example Ring1 | Candelabras = 17; None selects no
    /// fixture.
    /// </summary>
    None = 0,
    Ring1 = 1 << 0,
    Ring3 = 1 << 1,
    Ring4 = 1 << 2,
    Ring5 = 1 << 3,
    Candelabras = 1 << 4,
}

/// <summary>
/// One-shot effect variety: which effect a ring group's one-shot beat becomes.
/// <see cref="Auto"/> rolls the mix per fixture; an explicit choice forces that effect.
/// </summary>
public enum FxEffect
{
    Auto,
    Scroll,
    Bounce,
    Sparkle,
    Gradient,
}

/// <summary>
/// Fill color of a one-shot lighting effect: <see cref="Auto"/> rolls the effect's
/// own mix; the explicit fills make every row solid, blended or single.
/// </summary>
public enum FxFill
{
    Auto,
    Solid,
    Blend,
    Single,
}
