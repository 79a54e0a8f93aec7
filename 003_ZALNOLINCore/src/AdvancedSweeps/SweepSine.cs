/*
 * Computes the Traveling Sine sweep. A variant number carries both the direction and the pulse
 * mode, and valves are given phase offsets that grow by SPACING·15° along the line. WaterWindows
 * turns one valve's starting phase into the time spans where its water is on. A caller builds the
 * variant with VariantOf and checks spacing with IsValidSpacing. It then passes each valve's Phase
 * into WaterWindows.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Traveling Sine sweep geometry: every valve swings on a sine, each at a phase
/// SPACING · 15° from its neighbor. The four variants are the two travel
/// directions × two modes — Smooth and Pulse. Pure functions, no I/O.
/// </summary>
public static class SweepSine
{
    /// <summary>
    /// SPACING bounds, inclusive; IsValidSpacing checks against these.
    /// </summary>
    public const int MinSpacing = 1;
    public const int MaxSpacing = 13;
    /// <summary>The card editor's upper spacing limit.</summary>
    public const int CardMaxSpacing = 8;

    /// <summary>The default SPACING.</summary>
    public const int DefaultSpacing = 3;

    /// <summary>Adjacent valves differ by this many degrees of phase per unit of SPACING.</summary>
    public const double PhaseDegreesPerSpacing = 15.0;

    /// <summary>The angle sample period: 0.1 s.</summary>
    public const double StepSeconds = 0.1;

    // Variant 0 Smooth, Right · 1 Smooth, Left · 2 Pulse, Right · 3 Pulse, Left.

    /// <summary>Whether <paramref name="spacing"/> is in the valid range.</summary>
    public static bool IsValidSpacing(int spacing) => spacing is >= MinSpacing and <= MaxSpacing;

    /// <summary>Whether the variant shuts the water off between sections.</summary>
    public static bool IsPulse(int variant) => variant >= 2;

    /// <summary>Whether the variant travels right.</summary>
    public static bool MovesRight(int variant) => variant is 0 or 2;

    /// <summary>The variant for a direction and a pulse flag.</summary>
    public static int VariantOf(bool movesRight, bool pulse) => (movesRight ? 0 : 1) + (pulse ? 2 : 0);

    /// <summary>Valves to one full wave — 360 / (SPACING · 15).</summary>
    public static double ValvesPerWave(int spacing) => 360.0 / (spacing * PhaseDegreesPerSpacing);

    /// <summary>
    /// The anchor phase (radians) of the valve at <paramref name="index"/>: index
    /// anchors along the line, each SPACING · 15° further. Right is phase-negated.
    /// </summary>
    public static double Phase(int index, int variant, int spacing)
    {
        // Degrees converted to radians; for example, index 2 at spacing 3 gives 90°, which is π/2.
        double anchor = index * spacing * PhaseDegreesPerSpacing * Math.PI / 180.0;
        return MovesRight(variant) ? -anchor : anchor;
    }

    /// <summary>
    /// The water windows (start, end in seconds, clipped to 0 .. <paramref name="length"/>)
    /// in which the valve's phase, starting at <paramref name="phase"/> and advancing by
    /// π / <paramref name="leg"/> per second, lies within a quarter turn of a multiple of 2π.
    /// </summary>
    public static List<(double, double)> WaterWindows(double phase, double leg, double length)
    {
        var windows = new List<(double, double)>();
        // The phase advances π every leg seconds, so one full cycle takes 2·leg seconds.
        double omega = Math.PI / leg;
        // Starts at the window just before the one the valve may already be inside at t = 0, so a
        // window that overlaps time zero is not missed. Earlier windows clip to nothing and are
        // dropped. Example with phase 0, leg 1 and length 4: k begins at −1, and the loop yields
        // (0, 0.5), (1.5, 2.5) and (3.5, 4).
        int k = (int)Math.Floor((phase - Math.PI / 2.0) / (2.0 * Math.PI));
        while (true)
        {
            double start = (2.0 * Math.PI * k - Math.PI / 2.0 - phase) / omega;
            double end = (2.0 * Math.PI * k + Math.PI / 2.0 - phase) / omega;
            // Windows are produced in increasing time, so the first one that starts at or past the
            // length ends the search.
            if (start >= length) break;
            start = Math.Max(start, 0.0);
            end = Math.Min(end, length);
            // Drops windows that clipping reduced to zero or negative width.
            if (end - start > 1e-9) windows.Add((start, end));
            k++;
        }
        return windows;
    }

    /// <summary>Display name of a variant.</summary>
    public static string DirectionName(int variant) => MovesRight(variant) ? "Right" : "Left";
}
