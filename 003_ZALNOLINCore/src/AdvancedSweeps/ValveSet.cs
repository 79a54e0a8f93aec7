/*
 * Holds a subset of the 21 valves as a bit mask where bit n-1 stands for valve n. The constructor
 * rejects any higher bit, so every stored mask fits in 21 bits. FromValves checks each number
 * through SweepLayout.RequireValve before setting its bit, while the set operations and equality
 * work directly on the mask. Valves lists members in ascending order, and ToString walks that
 * order to join consecutive valves into ranges.
 */
using System.Collections;
using System.Numerics;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>A set of sweep valves, 1-21, as a bitmask.</summary>
public readonly struct ValveSet : IEquatable<ValveSet>
{
    public const int ValveCount = 21;
    /// <summary>
    /// The low 21 bits are set, 0x1FFFFF; any bit outside this mask is not a valve.
    /// </summary>
    private const uint AllMask = (1u << ValveCount) - 1;

    public uint Mask { get; }

    public ValveSet(uint mask)
    {
        if ((mask & ~AllMask) != 0)
            throw new ArgumentOutOfRangeException(nameof(mask), "Only valves 1-21 exist.");

        Mask = mask;
    }

    /// <summary>
    /// default leaves Mask at 0, the same value the constructor allows.
    /// </summary>
    public static ValveSet Empty => default;
    public static ValveSet All => new(AllMask);

    public static ValveSet FromValves(IEnumerable<int> valves)
    {
        uint mask = 0;
        foreach (int valve in valves)
        {
            SweepLayout.RequireValve(valve);
            // Valve 1 sets bit 0 and valve 21 sets bit 20; a repeated valve sets the same bit
            // again.
            mask |= 1u << (valve - 1);
        }

        return new ValveSet(mask);
    }

    public static ValveSet FromValves(params int[] valves) => FromValves((IEnumerable<int>)valves);

    public bool IsEmpty => Mask == 0;
    public int Count => BitOperations.PopCount(Mask);

    /// <summary>
    /// Out-of-range numbers give false instead of throwing, and the range test runs before the
    /// shift.
    /// </summary>
    public bool Contains(int valve) => valve >= 1 && valve <= ValveCount && (Mask & (1u << (valve - 1))) != 0;

    public bool Overlaps(ValveSet other) => (Mask & other.Mask) != 0;

    /// <summary>
    /// Masks that already fit in 21 bits give results that fit too, so these constructor checks
    /// never fail; Except clears the high bits that ~other.Mask sets.
    /// </summary>
    public ValveSet Intersect(ValveSet other) => new(Mask & other.Mask);
    public ValveSet Union(ValveSet other) => new(Mask | other.Mask);

    /// <summary>Valves in this set but not in <paramref name="other" />.</summary>
    public ValveSet Except(ValveSet other) => new(Mask & ~other.Mask);

    public bool Equals(ValveSet other) => Mask == other.Mask;
    public override bool Equals(object? obj) => obj is ValveSet other && Equals(other);
    public override int GetHashCode() => Mask.GetHashCode();
    public static bool operator ==(ValveSet a, ValveSet b) => a.Equals(b);
    public static bool operator !=(ValveSet a, ValveSet b) => !a.Equals(b);

    /// <summary>Compact rendering, e.g. "1-3,7": runs of consecutive valves joined by ranges.</summary>
    public override string ToString()
    {
        static string Run(int from, int to) => from == to ? $"{from}" : $"{from}-{to}";

        var runs = new List<string>();
        int? runStart = null, runEnd = null;
        // This relies on Valves yielding ascending numbers. For {1,2,3,7}, the run grows from 1 to
        // 3, "1-3" is closed when 7 arrives, and the final "7" is added after the loop. An empty
        // set returns an empty string.
        foreach (int valve in Valves)
        {
            if (runEnd is { } end && valve == end + 1)
            {
                runEnd = valve;
                continue;
            }

            if (runStart is { } start)
                runs.Add(Run(start, runEnd!.Value));

            runStart = runEnd = valve;
        }

        if (runStart is { } lastStart)
            runs.Add(Run(lastStart, runEnd!.Value));

        return string.Join(",", runs);
    }

    public IEnumerable<int> Valves
    {
        get
        {
            for (int valve = 1; valve <= ValveCount; valve++)
                if (Contains(valve))
                    yield return valve;
        }
    }
}
