/*
 * Holds a sweep's resolved motion: each valve's angle is read from keyframes by linear
 * interpolation, and its water from a ladder of on/off steps. These valve motions are gathered
 * into a plan together with per-line ride-in moves, timing settings and validation issues.
 * ValveMotion answers time queries by scanning its two lists in order, so both lists must be kept
 * in ascending T. A plan counts as renderable only while its issue list is empty.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>One step of a cue's water ladder: the enabled state from <see cref="T"/> on.</summary>
public readonly record struct WaterStep(double T, bool On);

/// <summary>One valve's move: an angle keyframe ladder and a water ladder.</summary>
public sealed class ValveMotion
{
    /// <summary>Keyframes, ascending T.</summary>
    public List<Keyframe> Angle { get; } = [];

    /// <summary>Steps, ascending T — each sets the water on or off from its time on.
    /// Empty when the water stays off all cue.</summary>
    public List<WaterStep> Water { get; } = [];

    /// <summary>The angle at time <see cref="t"/>, clamped to the ladder's ends.</summary>
    public double AngleAt(double t)
    {
        if (Angle.Count == 0) return 0;
        // A time at or before the first keyframe returns that keyframe's value, so the first
        // keyframe is held before it starts.
        if (t <= Angle[0].T) return Angle[0].Value;
        for (int i = 1; i < Angle.Count; i++)
        {
            // Skips forward to the first keyframe at or after t, so a and b bracket the time.
            if (t > Angle[i].T) continue;
            Keyframe a = Angle[i - 1], b = Angle[i];
            double span = b.T - a.T;
            // A zero or negative span, as with two keyframes at the same T, returns the later
            // value and avoids a division by zero. For example, with keyframes (0, 10) and (2,
            // 30), t = 0.5 gives 10 + 20·0.5/2 = 15.
            return span <= 0 ? b.Value : a.Value + (b.Value - a.Value) * (t - a.T) / span;
        }
        // A time past the last keyframe holds the last value.
        return Angle[^1].Value;
    }

    /// <summary>Whether the water is on at time <see cref="t"/> — the latest step at or
    /// before it; off before the first step.</summary>
    public bool WaterAt(double t)
    {
        bool on = false;
        foreach (WaterStep step in Water)
        {
            // The 1e-12 tolerance lets a step placed exactly at t count despite rounding. The
            // break relies on the steps being in ascending T.
            if (step.T > t + 1e-12) break;
            on = step.On;
        }
        return on;
    }
}

/// <summary>One contour line's ride-in path: hold at <see cref="FromAngle"/> until
/// <see cref="LeadSeconds"/> before the block starts, then travel to <see cref="ToAngle"/>,
/// landing at the block start.</summary>
public readonly record struct PreMove(double LeadSeconds, double FromAngle, double ToAngle);

/// <summary>A resolved motion plan: a <see cref="ValveMotion"/> per valve (by index), the
/// per-line <see cref="PreMove"/>s, the block's total length, and validation issues.</summary>
public sealed class SweepPlan
{
    /// <summary>Keyed by valve index.</summary>
    public Dictionary<int, ValveMotion> Valves { get; } = [];

    /// <summary>Keyed by line number.</summary>
    public Dictionary<int, PreMove> PreMoves { get; } = [];

    /// <summary>
    /// Any entry here makes IsValid false.
    /// </summary>
    public List<string> Issues { get; } = [];

    public double BlockSeconds { get; init; }

    public double ApproachSeconds { get; set; }
    public double ReturnHomeSeconds { get; set; }

    /// <summary>Per-valve stagger and spacing-line minimum duration, in seconds; null when unset.</summary>
    public double? StaggerSeconds { get; set; }
    public double? MinDurationSeconds { get; set; }

    public int? MinCells { get; set; }

    /// <summary>No validation issues — the editor may render.</summary>
    public bool IsValid => Issues.Count == 0;
}
