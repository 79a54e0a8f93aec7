/*
 * Holds optional limit angles for edge valves 1–3 and 19–21 and uses them to switch off water in a
 * lane's valve states. TrySet is the only path that stores a limit, so Parse shares its side and
 * range checks; Cuts decides per valve, Apply runs it over the edge valves, and ToJson writes the
 * shape Parse reads.
 */
using System.Text.Json;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Chorus / End-of-Water-Effect cutoff angles: the edge valves
/// 1 2 3 19 20 21 may carry a limit angle. Left-end valves (1–3) cut water at or
/// below; right-end valves (19–21) cut at or above. A cut valve is force-closed
/// (water off).
/// </summary>
public sealed class ChorusCutoffs
{
    /// <summary>The edge valves that may carry a cutoff.</summary>
    public static readonly IReadOnlyList<int> Valves = [1, 2, 3, 19, 20, 21];
    /// <summary>No limits anywhere (the overwhelmingly common case).</summary>
    public static readonly ChorusCutoffs None = new();

    // Limit angle per edge valve: null = no limit. Left valves take [-90, 0],
    // right valves [0, 90].
    private readonly double?[] _angles = new double?[21];

    public bool IsEmpty => _angles.All(a => a is null);

    /// <summary>
    /// Valve numbers are 1-based and stored at index valve−1; numbers outside 1..21 read as no
    /// limit rather than throwing.
    /// </summary>
    public double? Get(int valve) => valve is >= 1 and <= 21 ? _angles[valve - 1] : null;

    public static bool IsLeftEnd(int valve) => valve is >= 1 and <= 3;
    public static bool IsRightEnd(int valve) => valve is >= 19 and <= 21;

    /// <summary>Set/clear a limit. Returns false (and changes nothing) for a
    /// non-edge valve or an angle outside the legal range for its side.</summary>
    public bool TrySet(int valve, double? angle)
    {
        var left = IsLeftEnd(valve);
        var right = IsRightEnd(valve);
        if (!left && !right) return false;
        // A null angle clears the limit; NaN and infinities are rejected, and both bounds are
        // inclusive, so -90 and 0 are legal on the left and 0 and 90 on the right.
        if (angle is { } a && (!double.IsFinite(a) ||
                               (left && (a < -90 || a > 0)) ||
                               (right && (a < 0 || a > 90)))) return false;
        _angles[valve - 1] = angle;
        return true;
    }

    /// <summary>True when this valve's water must be off at the given angle.</summary>
    public bool Cuts(int valve, double angleDegrees)
    {
        if (Get(valve) is not { } cutAt) return false;
        // With -30 on valve 1, an angle of -45 is cut and -10 is not; with 15 on valve 21, an
        // angle of 15 is cut and 10 is not.
        return IsLeftEnd(valve) ? angleDegrees <= cutAt : angleDegrees >= cutAt;
    }

    /// <summary>
    /// Apply the cutoffs to a lane's per-valve states at their current angles.
    /// Turns off any cut edge valve that is still on; mutates
    /// <paramref name="states"/>. Idempotent.
    /// </summary>
    public void Apply(SweepValveState[] states)
    {
        if (IsEmpty) return; // common case: free
        foreach (var v in Valves)
        {
            // states must hold at least 21 entries indexed valve−1; the ref lets the with-copy be
            // written back into the array slot, and states already off are skipped, so a second
            // call changes nothing.
            ref var s = ref states[v - 1];
            if (s.WaterOn && Cuts(v, s.AngleDegrees)) s = s with { WaterOn = false };
        }
    }

    public static ChorusCutoffs Parse(string? json)
    {
        var result = new ChorusCutoffs();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("cutoffs", out var cutoffs) ||
                cutoffs.ValueKind != JsonValueKind.Object)
                return result;
            foreach (var prop in cutoffs.EnumerateObject())
            {
                // Keys that are not integers and values that are not numbers are skipped, and
                // TrySet silently drops non-edge valves and out-of-range angles; a repeated valid
                // key keeps its last value.
                if (!int.TryParse(prop.Name, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var valve)) continue;
                if (prop.Value.ValueKind == JsonValueKind.Number)
                    result.TrySet(valve, prop.Value.GetDouble());
            }
        }
        catch (JsonException)
        {
            // Corrupt JSON yields no limits.
            return new ChorusCutoffs();
        }
        return result;
    }

    /// <summary>Compact JSON:
    /// {"cutoffs":{"1":-30,"21":15}} (keys as valve numbers; degrees).
    /// Deterministic valve order.</summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(new
    {
        cutoffs = Valves.Where(v => Get(v) is not null)
                        .ToDictionary(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                      v => Get(v)!.Value)
    });
}
