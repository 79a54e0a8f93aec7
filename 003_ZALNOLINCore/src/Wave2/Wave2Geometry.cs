/*
 * Maps Wave2's 1-based modules to 0-based valve numbers and back, turns module sets into bitmasks,
 * and resolves a block's coverage into the ordered valve lists the planner walks. Lists returns a
 * single list except for a multi-module Module build, which gets one list per module.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>
/// Wave2 panel facts: seven modules of 7/7/7/8/7/7/7 for 50 valves, carrying
/// outputs 0..49 in module order.
/// </summary>
public static class Wave2Geometry
{
    public const int ModuleCount = 7;
    public const int ValveCount = 50;
    /// <summary>
    /// Bit m-1 stands for module m, so all seven bits set gives 127.
    /// </summary>
    public const int AllModulesMask = (1 << ModuleCount) - 1;

    /// <summary>
    /// Running sums of ValveCounts: 21 plus module 4's eight valves gives 29 as module 5's first
    /// valve.
    /// </summary>
    private static readonly int[] FirstValves = { 0, 7, 14, 21, 29, 36, 43 };
    private static readonly int[] ValveCounts = { 7, 7, 7, 8, 7, 7, 7 };

    /// <summary>
    /// Modules are 1-based; 0 or 8 indexes outside the arrays and throws.
    /// </summary>
    public static int ValvesIn(int module) => ValveCounts[module - 1];

    public static int[] Valves(int module)
    {
        var count = ValveCounts[module - 1];
        var valves = new int[count];
        for (var i = 0; i < count; i++) valves[i] = FirstValves[module - 1] + i;
        return valves;
    }

    /// <summary>The module holding a carrier: the last one whose first valve is not above it.</summary>
    public static int ModuleOf(int valve)
    {
        // Scanning down from module 7 returns the first module whose start is not above the valve:
        // valve 28 gives module 4 (28 ≥ 21 but < 29), anything above 49 gives 7, and anything
        // negative falls through to 1.
        for (var m = ModuleCount; m >= 1; m--)
            if (valve >= FirstValves[m - 1]) return m;
        return 1;
    }

    public static int MaskOf(int module) => 1 << (module - 1);

    /// <summary>The selected modules, module 1 first.</summary>
    public static IReadOnlyList<int> Modules(int mask)
    {
        var modules = new List<int>();
        for (var module = 1; module <= ModuleCount; module++)
            if ((mask & MaskOf(module)) != 0) modules.Add(module);
        return modules;
    }

    /// <summary>
    /// The build layer's resolved output lists. A range is one line of consecutive outputs
    /// from its start, thinned to every other output by Odd/Even.
    /// </summary>
    public static IReadOnlyList<int[]> Lists(Wave2Block block)
    {
        if (!block.IsRange)
            return Lists(block.ModuleMask, block.Build);
        // Odd and Even thin by position in the line, not by output number: start 10 with width 5
        // gives 10..14, Odd keeps 10, 12, 14 and Even keeps 11, 13.
        var line = Enumerable.Range(block.RangeStart, block.RangeWidth).ToArray();
        return block.Build switch
        {
            Wave2Build.Odd  => new[] { line.Where((_, i) => i % 2 == 0).ToArray() },
            Wave2Build.Even => new[] { line.Where((_, i) => i % 2 == 1).ToArray() },
            _               => new[] { line }
        };
    }

    /// <summary>All covered carriers, or a Module Build's ordered valve list per module.</summary>
    public static IReadOnlyList<int[]> Lists(int mask, Wave2Build build)
    {
        var modules = Modules(mask);
        if (modules.Count == 0) return Array.Empty<int[]>();
        // A Module build over a single module falls through and is treated like a plain full build.
        if (build == Wave2Build.Module && modules.Count > 1)
            return modules.Select(Valves).ToList();
        // Module lists are joined in module order before thinning, so the alternation runs on
        // across module borders.
        var all = modules.SelectMany(Valves).ToArray();
        return build switch
        {
            Wave2Build.Odd  => new[] { all.Where((_, i) => i % 2 == 0).ToArray() },
            Wave2Build.Even => new[] { all.Where((_, i) => i % 2 == 1).ToArray() },
            _               => new[] { all }
        };
    }
}
