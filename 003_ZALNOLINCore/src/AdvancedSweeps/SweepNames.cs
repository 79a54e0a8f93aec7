/*
 * Builds display text for sweep blocks, valve sets and widths. Name switches on a block's effect
 * and reads its Variant, passing parts of the text to per-effect helpers. VariantName reuses Name
 * by building a block that holds only the effect and variant. ValveText tries, in order, the whole
 * bar, a single named group, a union of whole modules, and finally raw valve ranges.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Display names for sweep valves, groups, and effect variants.</summary>
public static class SweepNames
{
    /// <summary>A block's self-describing name, built from its own fields.</summary>
    public static string Name(AdvancedSweepBlock b) => b.Effect switch
    {
        SweepEffect.Hold => "Hold",
        SweepEffect.Legacy => b.Variant % 2 == 0 ? "Oscillating Together" : "Oscillating Opposed",
        SweepEffect.Custom => b.Variant == 0 ? "Module Together" : "Module Opposed",
        SweepEffect.Fan => FanName(b),
        SweepEffect.TravelingSine => "Sine Wave " + SweepSine.DirectionName(b.Variant) + (SweepSine.IsPulse(b.Variant) ? " Pulse" : ""),
        SweepEffect.Pinwheel => "Pinwheel " + SweepPinwheel.DirectionName(b.Variant),
        SweepEffect.Wiggle => b.Variant == 0 ? "Wiggle" : "Wiggle " + SweepWiggle.PatternName(b.Variant),
        SweepEffect.Swoop => "Swoop " + SweepSwoop.MovementName(b.Variant),
        SweepEffect.Cascade => "Domino " + (b.Variant == 0 ? "Left to Right" : b.Variant == 1 ? "Right to Left" : b.Variant == 2 ? "Split Out" : "Split In"),
        SweepEffect.Formation => SweepFormation.IsTilt(b.Variant)
            ? "Tilt" + (b.Variant == 0 ? "" : b.Variant == 1 ? " In" : " Out")
            : SweepFormation.IsSingle(b.Variant) ? "Single"
            : SweepFormation.IsPopIt(b.Variant) ? "Pop It " + SweepFormation.PopPatternName(b.Variant)
            : SweepFormation.IsAnthesis(b.Variant) ? "Anthesis" + (b.Variant == 20 ? " Loop" : "")
            : SweepFormation.IsBloom(b.Variant) ? "Bloom" + (b.Variant == 9 ? "" : $" {SweepFormation.BloomMovementName(b.Variant)}" + (SweepFormation.BloomHolds(b.Variant) ? " Hold" : ""))
            : "Ripple " + SweepFormation.DirectionName(SweepFormation.DirectionOf(b.Variant)),
        _ => b.Effect.ToString(),
    };

    /// <summary>
    /// Side-split variants show only the style. Otherwise a Custom style shows only the direction,
    /// and any other style shows the style followed by the direction.
    /// </summary>
    private static string FanName(AdvancedSweepBlock b)
    {
        var style = SweepFan.StyleOf(b);
        if (SweepFan.IsSideSplit(b.Variant))
            return "Fan " + SweepFan.StyleName(style);

        return style == FanStyle.Custom
            ? "Fan " + SweepFan.DirectionName(b.Variant)
            : "Fan " + SweepFan.StyleName(style) + " " + SweepFan.DirectionName(b.Variant);
    }

    /// <summary>
    /// A valve set as display text. Whole groups are named directly; unions of whole
    /// modules come out as module runs; anything else as raw valve runs.
    /// </summary>
    public static string ValveText(ValveSet valves)
    {
        // Handled here so the loop below can skip the All group.
        if (valves == ValveSet.All)
            return "All";

        // Groups are tried in enum order, and the first whose valves equal the set names it.
        foreach (var group in Enum.GetValues<SweepGroup>())
        {
            if (group == SweepGroup.All || SweepLayout.GroupValves(group) != valves)
                continue;
            return group switch
            {
                SweepGroup.GroupA => "Group A",
                SweepGroup.GroupB => "Group B",
                SweepGroup.LeftSide => "Left Side",
                SweepGroup.RightSide => "Right Side",
                SweepGroup.Odd => "Odd",
                SweepGroup.Even => "Even",
                _ => $"Module {(int)group}",
            };
        }

        // These are the modules 1 to 7 whose three valves all lie in the set.
        var modules = Enumerable.Range(1, 7).Where(m => valves.Intersect(SweepLayout.GroupValves((SweepGroup)m)) == SweepLayout.GroupValves((SweepGroup)m)).ToList();
        var union = ValveSet.Empty;
        foreach (int m in modules)
            union = union.Union(SweepLayout.GroupValves((SweepGroup)m));

        // This is true only when the set is made of whole modules. An empty set gives an empty
        // union but no modules, so it falls through and comes out as "S".
        if (union == valves && modules.Count > 0)
        {
            var parts = new List<string>();
            for (int i = 0; i < modules.Count;)
            {
                int j = i;
                while (j + 1 < modules.Count && modules[j + 1] == modules[j] + 1)
                    j++;
                // Runs of three or more modules become a range, and shorter runs are listed one by
                // one: modules 1, 2, 4, 5, 6 give "M1, M2, M4–M6".
                parts.Add(j > i && modules[j] - modules[i] >= 2 ? $"M{modules[i]}–M{modules[j]}" : string.Join(", ", modules.Skip(i).Take(j - i + 1).Select(m => $"M{m}")));
                i = j + 1;
            }

            return string.Join(", ", parts);
        }

        // Raw valve ranges, with hyphens swapped for en dashes: {1,2,3,5} is not made of whole
        // modules and gives "S1–3,5".
        return "S" + valves.ToString().Replace("-", "–");
    }

    /// <summary>Launcher button naming. Returns A, B, or Both.</summary>
    public static string GroupName(ValveSet valves)
    {
        // A subset of GroupA returns A before B is tested, so an empty set also returns A.
        if (valves.Except(SweepLayout.GroupValves(SweepGroup.GroupA)).IsEmpty)
            return "A";

        if (valves.Except(SweepLayout.GroupValves(SweepGroup.GroupB)).IsEmpty)
            return "B";

        return "Both";
    }

    /// <summary>Display name for a width; empty for Off.</summary>
    public static string DistanceName(SweepWidth width) => width switch
    {
        SweepWidth.Off => "",
        SweepWidth.SuperShort => "Very Short",
        _ => width.ToString(),
    };

    /// <summary>
    /// Even variants are Together and odd ones are Opposed; this includes negative odd values,
    /// whose remainder is -1.
    /// </summary>
    public static string MotionName(int variant) => variant % 2 == 0 ? "Together" : "Opposed";

    /// <summary>
    /// Variants below 2, including negatives, start at the left; 2 and above start at the right.
    /// </summary>
    public static string StartAtName(int variant) => variant < 2 ? "Left Side" : "Right Side";

    /// <summary>Name of an effect variant.</summary>
    public static string VariantName(SweepEffect effect, int variant) =>
        Name(new AdvancedSweepBlock { Effect = effect, Variant = variant });

    /// <summary>
    /// Effects without an arm, such as Hold and Fan, fall back to the enum member name.
    /// </summary>
    public static string EffectName(SweepEffect effect) => effect switch
    {
        SweepEffect.Legacy => "Oscillating",
        SweepEffect.Custom => "Module",
        SweepEffect.Cascade => "Domino",
        SweepEffect.TravelingSine => "Sine Wave",
        SweepEffect.Pinwheel => "Pinwheel",
        SweepEffect.Wiggle => "Wiggle",
        SweepEffect.Swoop => "Swoop",
        SweepEffect.Formation => "Formation",
        _ => effect.ToString(),
    };
}
