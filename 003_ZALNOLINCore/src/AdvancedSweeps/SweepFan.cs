/*
 * Decodes a Fan block into effective arm and cutoff values, display names, valve sets and the wet
 * part of the sweep's arc. Stored zeros for Arms and Cutoff stand for defaults and are resolved by
 * EffectiveArms and EffectiveCutoff; WaterWindow then uses the resolved arms to decide whether a
 * cutoff applies at all. StyleOf reads a named style back from a block's variant and valves, and
 * VariantOf gives the variant to write for a style and direction.
 */
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Fan's arm count and cutoff speed, decoded from the effect block.</summary>
public static class SweepFan
{
    public const int MinArms = 1;
    public const int MaxArms = 5;
    /// <summary>
    /// The default arm count for side-split variants when the block stores 0.
    /// </summary>
    public const int MaxArmsSideSplit = 3;
    public const int DefaultArms = 4;

    /// <summary>
    /// Cutoff codes after EffectiveCutoff has turned a stored 0 into Medium; CutoffName and
    /// CutoffPosition also treat any unlisted value as Medium.
    /// </summary>
    public const int CutoffFast = 1;
    public const int CutoffMedium = 2;
    public const int CutoffSlow = 3;

    /// <summary>Sweeps with this many arms or fewer do not cut off.</summary>
    public const int MaxArmsWithoutCutoff = 2;

    /// <summary>
    /// Variants 2 and 3 are the side-split styles, matching what VariantOf writes for Sides to
    /// Center and Center to Sides; 0 and 1 are plain directions.
    /// </summary>
    public static bool IsSideSplit(int variant) =>
        variant is 2 or 3;

    /// <summary>Arms for the given block, defaulting the 0 the dialog writes for a default Arms.</summary>
    public static int EffectiveArms(AdvancedSweepBlock block) =>
        block.Arms > 0 ? block.Arms : (IsSideSplit(block.Variant) ? MaxArmsSideSplit : DefaultArms);

    /// <summary>The dialog writes 0 for Medium; map it back.</summary>
    public static int EffectiveCutoff(AdvancedSweepBlock block) =>
        block.Cutoff > 0 ? block.Cutoff : CutoffMedium;

    /// <summary>
    /// With the default 4 arms a cutoff applies; 1 or 2 arms never cut off, so WaterWindow gives
    /// them the fixed window.
    /// </summary>
    public static bool AllowsCutoff(int arms) => arms > MaxArmsWithoutCutoff;

    public static string CutoffName(int cutoff) => cutoff switch
    {
        CutoffFast => "Fast",
        CutoffSlow => "Slow",
        _ => "Medium"
    };

    public static string StyleName(FanStyle style) => style switch
    {
        FanStyle.Full => "Full",
        FanStyle.TwoToSix => "2-6",
        FanStyle.ThreeToFive => "3-5",
        FanStyle.SidesToCenter => "Sides to Center",
        FanStyle.CenterToSides => "Center to Sides",
        _ => "Custom",
    };

    /// <summary>
    /// Only variant 1 reads as Left; 0 and the side-split values 2 and 3 all read as Right.
    /// </summary>
    public static string DirectionName(int variant) => variant == 1 ? "Left" : "Right";

    /// <summary>
    /// Position at which the water cuts off, by cutoff speed and direction of travel.
    /// </summary>
    public static int CutoffPosition(int cutoff, bool movingRight) => cutoff switch
    {
        CutoffFast => movingRight ? 5 : 9,
        CutoffSlow => movingRight ? 8 : 6,
        _ => movingRight ? 7 : 7,
    };

    /// <summary>
    /// The part of a sweep that carries the jets before they cut off — the wet fraction of the arc.
    /// </summary>
    public static double WetFraction(int cutoff) =>
        (CutoffPosition(cutoff, movingRight: true) - 1) / 12.0;

    /// <summary>
    /// Start and end of the wet part of a sweep, as fractions of its arc. Sweeps that do not cut
    /// off run from 1/12 to 11/12.
    /// </summary>
    public static (double Start, double End) WaterWindow(AdvancedSweepBlock block)
    {
        // Arms are resolved first, so a stored 0 is judged as 4 (or 3 for a side-split), both of
        // which allow a cutoff.
        if (!AllowsCutoff(EffectiveArms(block))) return (1 / 12.0, 11 / 12.0);
        // Cutoff sweeps are wet from the start of the arc to WetFraction, which uses the
        // right-moving position for both directions: Fast gives (5-1)/12 = 1/3, Medium 6/12 = 1/2
        // and Slow 7/12.
        return (0.0, WetFraction(EffectiveCutoff(block)));
    }

    /// <summary>The length of the block's wet window, as a fraction of its arc.</summary>
    public static double WetFractionFor(AdvancedSweepBlock block)
    {
        var (start, end) = WaterWindow(block);
        // For example, a 2-arm sweep gives 10/12, while a 4-arm Fast sweep gives 1/3.
        return end - start;
    }

    /// <summary>
    /// Valves a style puts in a sweep. The side-splits use every valve but the centre one.
    /// </summary>
    public static ValveSet ValvesOf(FanStyle style) => style switch
    {
        FanStyle.TwoToSix => ModuleRange(2, 6),
        FanStyle.ThreeToFive => ModuleRange(3, 5),
        FanStyle.SidesToCenter or FanStyle.CenterToSides => ValveSet.All.Except(ValveSet.FromValves(11)),
        _ => ValveSet.All,
    };

    private static ValveSet ModuleRange(int first, int last)
    {
        var set = ValveSet.Empty;
        // Each module number is cast straight to SweepGroup, so module n takes the group whose
        // value is n; union keeps repeated valves out of the result.
        for (var module = first; module <= last; module++) set = set.Union(SweepLayout.GroupValves((SweepGroup)module));
        return set;
    }

    /// <summary>
    /// What the block writes back as. A valve set matching no named style is Custom.
    /// </summary>
    public static FanStyle StyleOf(AdvancedSweepBlock block)
    {
        // Outside TravelingSine the variant alone marks a side-split, whatever valves are stored,
        // so a TravelingSine block is classed only by its valves.
        if (block.Effect != SweepEffect.TravelingSine)
        {
            if (block.Variant == 2) return FanStyle.SidesToCenter;
            if (block.Variant == 3) return FanStyle.CenterToSides;
        }

        var valves = block.Valves;
        // Full is tried first, then 2-6 and 3-5; a valve set equal to none of the three is
        // reported as Custom.
        foreach (var style in new[] { FanStyle.Full, FanStyle.TwoToSix, FanStyle.ThreeToFive })
            if (valves == ValvesOf(style)) return style;
        return FanStyle.Custom;
    }

    /// <summary>
    /// Custom, and any other unlisted style, has no minimum and returns 0.
    /// </summary>
    public static double MinSeconds(FanStyle style) => style switch
    {
        FanStyle.Full => 5,
        FanStyle.TwoToSix => 4,
        FanStyle.ThreeToFive => 3,
        FanStyle.SidesToCenter or FanStyle.CenterToSides => 4,
        _ => 0,
    };

    /// <summary>
    /// Variant written for a style in a given direction. Side-splits carry their own value;
    /// the directional styles carry 0 (right) or 1 (left).
    /// </summary>
    public static int VariantOf(FanStyle style, bool movingRight) => style switch
    {
        FanStyle.SidesToCenter => 2,
        FanStyle.CenterToSides => 3,
        _ => movingRight ? 0 : 1,
    };
}
