using System;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// What each sweep effect uses and allows. Effects are stored as an integer on the block.
/// </summary>
public static class SweepEffectTraits
{
    /// <summary>The effects that are still provisional.</summary>
    public static bool IsProvisional(this SweepEffect effect) =>
        effect is SweepEffect.Scissors or SweepEffect.Pendulum or SweepEffect.Domino or SweepEffect.Spotlight;

    /// <summary>True when Time is measured in leg seconds.</summary>
    public static bool UsesLegTime(this SweepEffect effect) =>
        effect is SweepEffect.Legacy or SweepEffect.Custom or SweepEffect.Formation or SweepEffect.TravelingSine
            or SweepEffect.Pinwheel or SweepEffect.Wiggle or SweepEffect.Swoop;

    /// <summary>True when Pause between legs is part of the effect (cascade only).</summary>
    public static bool UsesPause(this SweepEffect effect) =>
        effect is SweepEffect.Cascade;

    /// <summary>True when Time is total seconds.</summary>
    public static bool UsesTime(this SweepEffect effect) =>
        effect is SweepEffect.Fan or SweepEffect.Cascade or SweepEffect.Ripple or SweepEffect.Scissors
            or SweepEffect.Pendulum or SweepEffect.Domino or SweepEffect.Spotlight;

    /// <summary>True when Width is part of the effect.</summary>
    public static bool UsesWidth(this SweepEffect effect) =>
        effect is SweepEffect.Legacy or SweepEffect.Custom or SweepEffect.TravelingSine or SweepEffect.Ripple
            or SweepEffect.Scissors or SweepEffect.Pendulum or SweepEffect.Domino or SweepEffect.Spotlight;

    /// <summary>True when Position is meaningful (the Hold effect's stable point).</summary>
    public static bool UsesPosition(this SweepEffect effect) =>
        effect is SweepEffect.Hold;

    /// <summary>True when the sweep returns to its starting position (everything except Hold).</summary>
    public static bool ReturnsHome(this SweepEffect effect) => effect is not SweepEffect.Hold;

    /// <summary>Highest Variant the effect accepts.</summary>
    public static int MaxVariant(this SweepEffect effect) => effect switch
    {
        SweepEffect.Hold => 0,
        SweepEffect.Legacy => 3,
        SweepEffect.Fan => 3,
        SweepEffect.Cascade => 3,
        SweepEffect.Custom => 1,
        SweepEffect.Formation => SweepFormation.MaxVariant,
        SweepEffect.TravelingSine => 3,
        SweepEffect.Ripple => 1,
        SweepEffect.Scissors => 0,
        SweepEffect.Pendulum => 0,
        SweepEffect.Domino => 1,
        SweepEffect.Spotlight => 2,
        SweepEffect.Pinwheel => 2,
        SweepEffect.Wiggle => 6,
        SweepEffect.Swoop => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(effect), effect, null),
    };

    /// <summary>True when the integer is a known effect.</summary>
    public static bool IsDefined(int number) => Enum.IsDefined(typeof(SweepEffect), number);
}
