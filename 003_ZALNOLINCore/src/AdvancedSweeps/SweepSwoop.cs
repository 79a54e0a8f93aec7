/*
 * Names the two Swoop movements and checks a variant number. Any value other than Outward,
 * including an invalid one, displays as Inward.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Swoop movement variants. Pure functions, no I/O.</summary>
public static class SweepSwoop
{
    public const int Inward = 0;
    public const int Outward = 1;

    /// <summary>Whether <paramref name="variant"/> names a movement.</summary>
    public static bool IsValidMovement(int variant) => variant is Inward or Outward;

    /// <summary>Display name of a movement variant.</summary>
    public static string MovementName(int variant) => variant == Outward ? "Outward" : "Inward";
}
