/*
 * Dropdown values for the Wave panel and mini-card. The explicit numbers match the panel's own
 * numbers, so stored values map directly to names. Numbers in the gaps, such as Build 2 and 3 or
 * Effect 8, 10, 12 and 13, have no name.
 */
using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.Wave2;

/// <summary>The panel's Direction dropdown.</summary>
public enum Wave2Direction
{
    Left = 0,
    Right = 1,
    Both = 2,
}

/// <summary>The panel's Wave Build dropdown — which fixture class each wave number
/// addresses.</summary>
public enum Wave2Build
{
    Module = 0,
    Group = 1,
    /// <summary>
    /// Numbering jumps from 1 to 4, so Odd is 4 and Even is 5.
    /// </summary>
    Odd = 4,
    Even = 5,
}

/// <summary>The panel's Pattern dropdown — the named patterns and their numbers.</summary>
public enum Wave2Effect
{
    /// <summary>
    /// Starts at 1, so the default value 0 is no named pattern.
    /// </summary>
    On = 1,
    Off = 2,
    LeftToRight = 3,
    RightToLeft = 4,
    BothDirections = 5,
    CenterOut = 6,
    SidesIn = 7,
    Random = 9,
    Firework = 11,
    Skip = 14,
}

/// <summary>The Wave mini-card's authored Style.</summary>
public enum Wave2Style
{
    /// <summary>The Effect dropdown picks the pattern.</summary>
    Wave = 0,
    /// <summary>Forced on.</summary>
    WaveOn = 1,
    /// <summary>Forced off.</summary>
    WaveOff = 2,
    /// <summary>A single-fixture wave.</summary>
    Singular = 3,
}
