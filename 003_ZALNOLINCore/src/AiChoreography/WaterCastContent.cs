/*
 * Describes what a cast piece contributes. The piece can be a single member, the ring group, or
 * the lights-only bucket; ingredient pools are split into rings, specials and lights, and a flags
 * set marks which ingredients a piece carries.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// What a cast piece brings to the water: its own spout (Ring1–Ring5, Candelabra,
/// Sweeps, Chorus Line, Wave, Peacock, Helix, Spout, Bazookas, Doves), the rings
/// together, or the lights-only bucket.
/// </summary>
public enum WaterCastMember
{
    Ring1,
    Ring3,
    Ring4,
    Ring5,
    /// <summary>All rings.</summary>
    Rings,
    Candelabra,
    Sweeps,
    ChorusLine,
    Wave,
    Peacock,
    Helix,
    Spout,
    Bazookas,
    Doves,
    /// <summary>The lights-moment bucket (bursts, scrolls, gradients).</summary>
    Independents,
}

/// <summary>Which part of a cast's ingredient pool is being described.</summary>
public enum WaterCastGroup
{
    Rings,
    /// <summary>Everything but rings.</summary>
    Specials,
    /// <summary>The lights bucket.</summary>
    Independents,
}

/// <summary>
/// Ingredient context — the member identity of a piece.
/// </summary>
[Flags]
public enum WaterIngredients
{
    /// <summary>
    /// Each ingredient has its own bit, so a piece can carry several at once; for example, Rings |
    /// Helix = 3.
    /// </summary>
    None = 0,
    Rings = 1 << 0,
    Helix = 1 << 1,
    Doves = 1 << 2,
    Peacock = 1 << 3,
    Sweeps = 1 << 4,
    Wave = 1 << 5,
    ChorusLine = 1 << 6,
    Smart = 1 << 7,
    Candelabra = 1 << 8,
    Bazookas = 1 << 9,
}
