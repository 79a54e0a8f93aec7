/*
 * Holds the drawable trace data for a sweep card, along with the Wiggle pattern math that orders
 * when lines open. StepOf gives each line offset a step number, and StepCount says how many
 * distinct steps a pattern has. OpenSteps combines the two: for Ping Pong it walks forward and
 * back itself, and for other patterns it reads one entry of StepOf. The trace records are
 * immutable, and all callers share one empty instance.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// A sweep card's trace: the motion samples of each line plus the water-on runs.
/// Pure data; the shell draws it on the canvas.
/// </summary>
public sealed record SweepValveTrace(
    IReadOnlyList<IReadOnlyList<SweepTracePoint>> Lines,
    IReadOnlyList<(double StartBeat, double EndBeat)> WaterRuns)
{
    /// <summary>
    /// One shared instance. IsEmpty checks only Lines, so a trace that has water runs but no lines
    /// still counts as empty.
    /// </summary>
    public static SweepValveTrace Empty { get; } = new([], []);
    public bool IsEmpty => Lines.Count == 0;
}

/// <summary>One motion sample on the trace: position, height and speed.</summary>
public readonly record struct SweepTracePoint(double Col, double Height, double Speed);

/// <summary>
/// Wiggle patterns: the order in which the lines open. Pure functions, no I/O.
/// </summary>
public static class SweepWiggle
{
    /// <summary>The fixed wiggle displacement, degrees either way from the resting angle.</summary>
    public const double AmplitudeDegrees = 10.0;

    // Pattern variants.
    public const int None = 0, Left = 1, Right = 2, CenterOut = 3, SidesIn = 4, Random = 5, PingPong = 6;

    /// <summary>Whether <paramref name="variant"/> names a wiggle pattern.</summary>
    public static bool IsValidPattern(int variant) => variant is >= None and <= PingPong;

    /// <summary>Display name of a pattern variant.</summary>
    public static string PatternName(int variant) => variant switch
    {
        Left => "Left",
        Right => "Right",
        CenterOut => "Center Out",
        SidesIn => "Sides In",
        Random => "Random",
        PingPong => "Ping Pong",
        _ => "None"
    };

    /// <summary>
    /// The number of distinct step onsets for <paramref name="count"/> lines: 1 for None,
    /// ceil(count/2) for Center Out and Sides In, 2·(count−1) for Ping Pong (1 for
    /// count ≤ 1), and count for the other patterns.
    /// </summary>
    public static int StepCount(int pattern, int count)
    {
        switch (pattern)
        {
            case CenterOut or SidesIn:
                // Equals ceil(count/2) for count ≥ 1. Count 5 gives 3 steps (the center, then ±1,
                // then ±2), and count 4 gives 2.
                return (count - 1) / 2 + 1;
            case PingPong:
                // A walk out and back that does not repeat the turning line; count 4 visits 0, 1,
                // 2, 3, 2, 1, which is 6 steps.
                return count > 1 ? 2 * (count - 1) : 1;
            case None:
                return 1;
            default:
                // Covers Left, Right and Random, and also any unrecognized number.
                return count;
        }
    }

    /// <summary>
    /// The step (0 = opens first) of each line offset 0 .. count−1; Random's order is
    /// seeded by <paramref name="pass"/>.
    /// </summary>
    public static int[] StepOf(int pattern, int count, int pass)
    {
        // Starts with all zeros. None, Ping Pong and unrecognized patterns leave it that way, so
        // every line sits at step 0.
        var step = new int[count];
        switch (pattern)
        {
            case Left:
                for (int i = 0; i < count; i++) step[i] = i;
                break;
            case Right:
                for (int i = 0; i < count; i++) step[i] = count - 1 - i;
                break;
            case CenterOut:
                // Count 5 gives steps 2, 1, 0, 1, 2. Count 4, whose center is 1.5, gives 1, 0, 0,
                // 1.
                for (int i = 0; i < count; i++) step[i] = CenterOutStep(i, count);
                break;
            case SidesIn:
                // The center-out steps reversed, so count 5 gives 0, 1, 2, 1, 0 and the outer
                // lines open first.
                for (int i = 0; i < count; i++) step[i] = StepCount(SidesIn, count) - 1 - CenterOutStep(i, count);
                break;
            case Random:
                // Fisher-Yates on an LCG seeded by the pass: a reproducible order of the
                // offsets as distinct steps 0 .. count−1.
                var order = new int[count];
                for (int i = 0; i < count; i++) order[i] = i;
                // The seed depends on the pass, so the same pass always reproduces the same order.
                // The product is wrapped to 32 bits.
                uint s = unchecked((uint)(0x9E3779B1 * (pass + 1)));
                for (int i = count - 1; i > 0; i--)
                {
                    s = unchecked(s * 1664525u + 1013904223u);
                    // Takes the state bits above the lowest 8 and reduces them to an index in 0 ..
                    // i.
                    int k = (int)((s >> 8) % (uint)(i + 1));
                    (order[i], order[k]) = (order[k], order[i]);
                }
                // Inverts the permutation: the offset shuffled into position rank opens at step
                // rank, so every offset gets a distinct step.
                for (int rank = 0; rank < count; rank++) step[order[rank]] = rank;
                break;
            default:
                break;
        }
        return step;
    }

    /// <summary>
    /// The steps at which the line at <paramref name="index"/> opens — a lone
    /// <c>StepOf(..)[index]</c>, or for Ping Pong every step of the forward-and-back
    /// walk that lands on the line.
    /// </summary>
    public static int[] OpenSteps(int pattern, int count, int pass, int index)
    {
        if (pattern == PingPong)
        {
            // With no lines or a single line, that line opens once, at step 0.
            if (count <= 1) return [0];
            var steps = new List<int>();
            int numSteps = StepCount(PingPong, count);
            for (int s = 0; s < numSteps; s++)
                if ((s < count ? s : 2 * (count - 1) - s) == index) steps.Add(s);
            return steps.ToArray();
        }
        // Index must lie in 0 .. count−1, or the array read fails.
        return [StepOf(pattern, count, pass)[index]];
    }

    /// <summary>Distance of <paramref name="index"/> from the center, rounded down.</summary>
    private static int CenterOutStep(int index, int count) => (int)Math.Floor(Math.Abs(index - (count - 1) / 2.0));
}
