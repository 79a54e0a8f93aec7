/*
 * Converts between a selection of modules and slots and the valve set a project stores, asking
 * SweepLayout for each valve's module and slot. ValvesOf builds a set from module numbers and a
 * slot mask; ModulesOf and SlotsOf read the modules and the combined slot mask back out of a set,
 * and SlotsText names a mask for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// The <b>module</b> coordinate of the sweep selection: modules 1 to 7, each with a left, centre
/// and right jet (<see cref="SweepSlot"/>). Projects store valves, not modules; this converts
/// between the two.
/// </summary>
public static class SweepModuleEffect
{
    /// <summary>Every valve belonging to the selected modules, narrowed to the selected slots.</summary>
    public static ValveSet ValvesOf(IEnumerable<int> modules, SweepSlot slots)
    {
        var valves = ValveSet.Empty;
        // Module numbers outside 1 to 7 are dropped without error, and a repeated module adds
        // nothing because the set is built by union; an empty module list or a None mask yields
        // the empty set.
        foreach (var module in modules.Where(m => m is >= 1 and <= 7))
            foreach (var slot in new[] { SweepSlot.Left, SweepSlot.Center, SweepSlot.Right })
                if (slots.HasFlag(slot))
                    valves = valves.Union(ValveSet.FromValves(SweepLayout.ValveOf(module, slot)));
        return valves;
    }

    /// <summary>The distinct modules present in a valve set, ascending.</summary>
    public static IReadOnlyList<int> ModulesOf(ValveSet valves) =>
        valves.Valves.Select(SweepLayout.ModuleOf).Distinct().OrderBy(m => m).ToList();

    /// <summary>The slots present in a valve set, as one mask.</summary>
    public static SweepSlot SlotsOf(ValveSet valves) =>
        valves.Valves.Aggregate(SweepSlot.None, (slots, v) => slots | SweepLayout.SlotOf(v));

    /// <summary>"Left, Center, Right", skipping unset slots.</summary>
    public static string SlotsText(SweepSlot slots)
    {
        // Names come out in fixed left, centre, right order whatever the mask holds, and None
        // gives an empty string.
        var names = new List<string>();
        if (slots.HasFlag(SweepSlot.Left)) names.Add("Left");
        if (slots.HasFlag(SweepSlot.Center)) names.Add("Center");
        if (slots.HasFlag(SweepSlot.Right)) names.Add("Right");
        return string.Join(", ", names);
    }
}
