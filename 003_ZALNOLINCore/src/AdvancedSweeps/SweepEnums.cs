/*
 * Option sets for the sweep builders: message severity, which valves a fan, ripple or tilt uses,
 * ripple travel, the effect list, valve groups, slots and swing width.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Severity of a sweep builder message.</summary>
public enum BuilderMessageKind
{
    /// <summary>
    /// None is 0, so an unset severity reads as None.
    /// </summary>
    None,
    Info,
    Notice,
    Error,
}

/// <summary>Which valves a fan opens.</summary>
public enum FanStyle
{
    Full,
    TwoToSix,
    ThreeToFive,
    SidesToCenter,
    CenterToSides,
    Custom,
}

/// <summary>Direction a ripple travels.</summary>
public enum RippleDirection
{
    Left,
    Right,
    CenterIn,
    CenterOut,
    BothWays,
    PingPong,
}

/// <summary>Which valves a ripple uses.</summary>
public enum RippleSpacing
{
    All,
    Even,
    Odd,
    Custom,
}

/// <summary>The sweep effects.</summary>
public enum SweepEffect
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no effect.
    /// </summary>
    Hold = 1,
    Legacy = 2,
    Fan = 3,
    Cascade = 4,
    Custom = 5,
    Formation = 6,
    TravelingSine = 7,
    Ripple = 8,
    Scissors = 9,
    Pendulum = 10,
    Domino = 11,
    Spotlight = 12,
    Pinwheel = 13,
    Wiggle = 14,
    Swoop = 15,
}

/// <summary>Which sweep valves a command addresses.</summary>
public enum SweepGroup
{
    All,
    Module1,
    Module2,
    Module3,
    Module4,
    Module5,
    Module6,
    Module7,
    GroupA,
    GroupB,
    LeftSide,
    RightSide,
    Odd,
    Even,
}

/// <summary>Sweep slots, combinable.</summary>
[Flags]
public enum SweepSlot
{
    /// <summary>
    /// Flags combined with bitwise OR; All equals 7, and None, being 0, selects no slot.
    /// </summary>
    None = 0,
    Left = 1 << 0,
    Center = 1 << 1,
    Right = 1 << 2,
    All = Left | Center | Right,
}

/// <summary>Sweep swing width.</summary>
public enum SweepWidth
{
    /// <summary>
    /// Off is 0, so an unset width means no swing.
    /// </summary>
    Off,
    SuperShort,
    Short,
    Medium,
    Long,
    Wide,
}

/// <summary>Which valves a tilt addresses.</summary>
public enum TiltGroup
{
    A,
    B,
    Even,
    Odd,
    Custom,
}

/// <summary>Tilt pulsation direction.</summary>
public enum TiltPulsate
{
    None,
    In,
    Out,
}
