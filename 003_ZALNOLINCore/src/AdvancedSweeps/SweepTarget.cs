/*
 * Packs a valve group and a slot mask into one integer, group * 8 plus slots, so the low three
 * bits carry the slots. A target resolves to valves by intersecting the group's valves with the
 * slot positions. TryDecode and Decode unpack such an integer, and Cover goes the other way, from
 * a valve set to the targets that name exactly that set.
 */
using System.Collections.Generic;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// A decoded advanced-sweep TARGET value: a valve group plus slots, resolved to a set of valves.
/// </summary>
public readonly record struct SweepTarget(SweepGroup Group, SweepSlot Slots = SweepSlot.All)
{
    /// <summary>A TARGET_SLOTS of none means all three slots.</summary>
    public SweepSlot EffectiveSlots => Slots == SweepSlot.None ? SweepSlot.All : Slots;

    /// <summary>The encoded TARGET value: group * 8 + slots.</summary>
    public int Data => (int)Group * 8 + (int)EffectiveSlots;

    public ValveSet Valves => SweepLayout.GroupValves(Group).Intersect(SweepLayout.SlotValves(EffectiveSlots));

    /// <summary>The single valve named by its module plus its slot.</summary>
    public static SweepTarget ForValve(int valve) =>
        new((SweepGroup)SweepLayout.ModuleOf(valve), SweepLayout.SlotOf(valve));

    public static bool TryDecode(int data, out SweepTarget target)
    {
        target = default;
        // Negative input is refused before the division.
        if (data < 0)
            return false;

        // For example, 29 splits into group 3 and slots 5. A slots value of 0 is kept as None
        // rather than rewritten, so Data of the result can differ from the input.
        int group = data / 8;
        int slots = data % 8;
        // Group numbers above Even's numeric value are rejected.
        if (group > (int)SweepGroup.Even)
            return false;

        target = new SweepTarget((SweepGroup)group, (SweepSlot)slots);
        return true;
    }

    /// <summary>Decodes a TARGET value; throws when it is not valid.</summary>
    public static SweepTarget Decode(int data) =>
        TryDecode(data, out var target) ? target : throw new ArgumentOutOfRangeException(nameof(data), data, "Not a valid TARGET value (group 0-13, slots 0-7).");

    /// <summary>
    /// The TARGET encodings that cover exactly <paramref name="valves" />. One value when the
    /// set is a known group/slot combination; otherwise one value per module that contributes.
    /// </summary>
    public static IReadOnlyList<SweepTarget> Cover(ValveSet valves)
    {
        if (valves.IsEmpty)
            return Array.Empty<SweepTarget>();

        // All slots are tried first, then single slots, then pairs, with groups in enum order
        // inside each; the first exact match in that order is returned.
        foreach (SweepSlot slots in new[] { SweepSlot.All, SweepSlot.Left, SweepSlot.Center, SweepSlot.Right,
                                            SweepSlot.Left | SweepSlot.Center, SweepSlot.Left | SweepSlot.Right, SweepSlot.Center | SweepSlot.Right })
        {
            foreach (var group in Enum.GetValues<SweepGroup>())
            {
                var candidate = new SweepTarget(group, slots);
                if (candidate.Valves == valves)
                    return [candidate];
            }
        }

        // This fallback produces one target per module that holds any of the valves, carrying the
        // slot flags for the positions it holds. For example, {1, 5} gives module 1 with flag 1
        // and module 2 with flag 2.
        var covered = new List<SweepTarget>();
        for (int module = 1; module <= SweepLayout.ModuleCount; module++)
        {
            var slots = SweepSlot.None;
            for (int index = 0; index < SweepLayout.ValvesPerModule; index++)
            {
                int valve = (module - 1) * SweepLayout.ValvesPerModule + index + 1;
                if (valves.Contains(valve))
                    slots |= (SweepSlot)(1 << index);
            }

            if (slots != SweepSlot.None)
                covered.Add(new SweepTarget((SweepGroup)module, slots));
        }

        return covered;
    }
}
