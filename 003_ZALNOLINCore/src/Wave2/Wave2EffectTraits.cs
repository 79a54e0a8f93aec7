/*
 * Sorts Wave2Effect values into the groups that the planner and the display branch on, and gives
 * each effect its user-facing label. IsDefined works on raw integers rather than enum values, so
 * it can check a number before that number is treated as an effect.
 */
namespace ZALNOLIN.Core.Wave2;

public static class Wave2EffectTraits
{
    /// <summary>
    /// True for 1 through 7 and for 9, 11 and 14; for example, 8 and 10 return false.
    /// </summary>
    public static bool IsDefined(int number) => number is >= 1 and <= 7 or 9 or 11 or 14;

    public static bool IsSkip(this Wave2Effect effect) => effect == Wave2Effect.Skip;

    /// <summary>
    /// A range test on the enum's numeric order, so every member whose value lies between
    /// LeftToRight and SidesIn counts as traveling.
    /// </summary>
    public static bool IsTraveling(this Wave2Effect effect) =>
        effect >= Wave2Effect.LeftToRight && effect <= Wave2Effect.SidesIn;

    public static bool IsContinuous(this Wave2Effect effect) => effect == Wave2Effect.Random;

    /// <summary>Effects that carry the pop interval.</summary>
    public static bool CarriesPopIt(this Wave2Effect effect) =>
        effect == Wave2Effect.On || effect.IsTraveling() || effect.IsSkip();

    public static bool IsFirework(this Wave2Effect effect) => effect == Wave2Effect.Firework;

    public static bool IsStatic(this Wave2Effect effect) => effect is Wave2Effect.On or Wave2Effect.Off;

    /// <summary>
    /// Members without a case here show their enum member name.
    /// </summary>
    public static string DisplayName(this Wave2Effect effect) => effect switch
    {
        Wave2Effect.On              => "On",
        Wave2Effect.Off             => "Off",
        Wave2Effect.LeftToRight     => "Left to Right",
        Wave2Effect.RightToLeft     => "Right to Left",
        Wave2Effect.BothDirections  => "Both Directions",
        Wave2Effect.CenterOut       => "Center Out",
        Wave2Effect.SidesIn         => "Sides In",
        Wave2Effect.Random          => "Shuffle",
        Wave2Effect.Firework        => "Firework",
        Wave2Effect.Skip            => "Skip",
        _                           => effect.ToString()
    };
}
