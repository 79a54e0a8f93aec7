/*
 * Maps valve numbers to modules of three consecutive valves, and to a slot flag for each position
 * inside a module, and back again. SlotOf turns position 0, 1 or 2 into the flag 1, 2 or 4, so
 * SlotValves can combine and test slot masks with bitwise AND. GroupValves resolves a named group
 * to its valves and treats a module group's numeric value as the module number. LeftSide covers
 * valves 1-10 and RightSide covers valves 12-21, so valve 11 belongs to neither.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Valve geometry: 21 valves, 7 modules, three slots per module.</summary>
public static class SweepLayout
{
    public const int ModuleCount = 7;
    public const int ValvesPerModule = 3;

    internal static void RequireValve(int valve)
    {
        if (valve < 1 || valve > ValveSet.ValveCount)
            throw new ArgumentOutOfRangeException(
                nameof(valve),
                valve,
                $"Sweep valves are numbered 1-{ValveSet.ValveCount}.");
    }

    /// <summary>Module (1-7) containing <paramref name="valve" />.</summary>
    public static int ModuleOf(int valve)
    {
        RequireValve(valve);
        // For valve 7, (7-1)/3+1 gives module 3.
        return (valve - 1) / ValvesPerModule + 1;
    }

    /// <summary>Slot of <paramref name="valve" /> within its module.</summary>
    public static SweepSlot SlotOf(int valve)
    {
        RequireValve(valve);
        // For valve 9, (9-1)%3 = 2, which gives flag 4.
        return (SweepSlot)(1 << ((valve - 1) % ValvesPerModule));
    }

    public static int ValveOf(int module, SweepSlot slot)
    {
        if (module is < 1 or > ModuleCount)
            throw new ArgumentOutOfRangeException(nameof(module), module, $"Modules are numbered 1-{ModuleCount}.");

        // Combined flags or None match no arm and throw, so exactly one slot must be passed.
        int index = slot switch
        {
            SweepSlot.Left => 0,
            SweepSlot.Center => 1,
            SweepSlot.Right => 2,
            _ => throw new ArgumentException("Exactly one slot (Left, Center or Right) is required.", nameof(slot)),
        };

        // This is the inverse of ModuleOf and SlotOf: module 3 at index 2 gives 6+2+1 = valve 9.
        return (module - 1) * ValvesPerModule + index + 1;
    }

    /// <summary>All valves in the given slots, every module.</summary>
    public static ValveSet SlotValves(SweepSlot slots)
    {
        var valves = new List<int>();
        // A mask of several slots selects every matching position; None selects nothing and yields
        // an empty set.
        for (int valve = 1; valve <= ValveSet.ValveCount; valve++)
            if ((SlotOf(valve) & slots) != 0)
                valves.Add(valve);

        return ValveSet.FromValves(valves);
    }

    /// <summary>The valves a TARGET group names, before its slots are applied.</summary>
    public static ValveSet GroupValves(SweepGroup group) => group switch
    {
        SweepGroup.All => ValveSet.All,
        >= SweepGroup.Module1 and <= SweepGroup.Module7 => Modules((int)group),
        SweepGroup.GroupA => Modules(1, 3, 5, 7),
        SweepGroup.GroupB => Modules(2, 4, 6),
        SweepGroup.LeftSide => ValveSet.FromValves(Enumerable.Range(1, ValveSet.ValveCount / 2)),
        SweepGroup.RightSide => ValveSet.FromValves(Enumerable.Range(ValveSet.ValveCount / 2 + 2, ValveSet.ValveCount / 2)),
        SweepGroup.Odd => ValveSet.FromValves(Enumerable.Range(1, ValveSet.ValveCount).Where(v => v % 2 == 1)),
        SweepGroup.Even => ValveSet.FromValves(Enumerable.Range(1, ValveSet.ValveCount).Where(v => v % 2 == 0)),
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, "Not a defined sweep group."),
    };

    /// <summary>
    /// Module m spans valves (m-1)*3+1 to (m-1)*3+3, so GroupA's modules 1, 3, 5 and 7 give 1-3,
    /// 7-9, 13-15 and 19-21.
    /// </summary>
    private static ValveSet Modules(params int[] modules) =>
        ValveSet.FromValves(modules.SelectMany(m => Enumerable.Range((m - 1) * ValvesPerModule + 1, ValvesPerModule)));
}
