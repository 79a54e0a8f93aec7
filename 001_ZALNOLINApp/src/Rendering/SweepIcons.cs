/*
 * Maps each sweep effect to a set of polylines, each an array of (X, Y) points, and Lines hands
 * back the matching set. All sets are built once when the type initializes: some are written out
 * by hand and some are sampled from a sine curve with LINQ. Every point lies within 2 to 22 on
 * both axes.
 */
using System.Linq;
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.App.Rendering;

// Static icon geometry: one sweep glyph per effect, drawn as stroked
// polylines on a 24×24 canvas (unknown effects -> the Other line).
public static class SweepIcons
{
    /// <summary>
    /// Returns the shared static array itself, so a caller that writes into it changes that icon
    /// for every later call.
    /// </summary>
    public static (double X, double Y)[][] Lines(SweepEffect effect) => effect switch
    {
        SweepEffect.Legacy
            => Oscillating,
        SweepEffect.Custom
            => Module,
        SweepEffect.Fan
            => Fan,
        SweepEffect.Cascade
            => Domino,
        SweepEffect.Formation
            => Formation,
        SweepEffect.TravelingSine
            => SineWave,
        SweepEffect.Pinwheel
            => Pinwheel,
        SweepEffect.Wiggle
            => Wiggle,
        SweepEffect.Swoop
            => Swoop,
        _ => Other
    };

    /// <summary>
    /// Samples 21 points at X = 2, 3, …, 22 over one full sine period; at i = 5 the sine is 1, so Y
    /// = 12 − 9 = 3, and Y spans 3 to 21.
    /// </summary>
    private static readonly (double X, double Y)[][] Oscillating =
    [
        Enumerable.Range(0, 21).Select(i => (X: 2.0 + 20 * i / 20.0, Y: 12.0 - 9.0 * System.Math.Sin(2.0 * System.Math.PI * i / 20.0))).ToArray(),
    ];
    private static readonly (double X, double Y)[][] Module =
    [
        [(5, 21), (5, 11)],
        [(12, 21), (12, 3)],
        [(19, 21), (19, 14)],
    ];
    private static readonly (double X, double Y)[][] Fan =
    [
        [(12, 21), (3, 9)],
        [(12, 21), (8, 4)],
        [(12, 21), (16, 4)],
        [(12, 21), (21, 9)],
    ];
    private static readonly (double X, double Y)[][] Domino =
    [
        [(3, 21), (3, 6)],
        [(8, 21), (9, 6)],
        [(13, 21), (15, 7)],
        [(18, 21), (22, 10)],
    ];
    /// <summary>
    /// The first point is repeated at the end so the triangle's outline closes.
    /// </summary>
    private static readonly (double X, double Y)[][] Formation =
    [
        [(2, 21), (12, 3), (22, 21), (2, 21)],
    ];
    /// <summary>
    /// 25 samples over one and a half periods with amplitude 7 (Y from 5 to 19), plus a flat centre
    /// line at Y = 12.
    /// </summary>
    private static readonly (double X, double Y)[][] SineWave =
    [
        Enumerable.Range(0, 25).Select(i => (X: 2.0 + 20 * i / 24.0, Y: 12.0 - 7.0 * System.Math.Sin(3.0 * System.Math.PI * i / 24.0))).ToArray(),
        [(2, 12), (22, 12)],
    ];
    private static readonly (double X, double Y)[][] Pinwheel =
    [
        [(12, 12), (12, 3), (18, 6)],
        [(12, 12), (21, 12), (18, 18)],
        [(12, 12), (12, 21), (6, 18)],
        [(12, 12), (3, 12), (6, 6)],
    ];
    /// <summary>
    /// Three full periods at amplitude 3 keep Y between 9 and 15.
    /// </summary>
    private static readonly (double X, double Y)[][] Wiggle =
    [
        Enumerable.Range(0, 25).Select(i => (X: 2.0 + 20 * i / 24.0, Y: 12.0 - 3.0 * System.Math.Sin(6.0 * System.Math.PI * i / 24.0))).ToArray(),
    ];
    private static readonly (double X, double Y)[][] Swoop =
    [
        [(3, 4), (7, 14), (12, 19), (17, 14), (21, 4)],
    ];
    private static readonly (double X, double Y)[][] Other =
    [
        [(4, 12), (20, 12)],
    ];
}
