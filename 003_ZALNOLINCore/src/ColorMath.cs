/*
 * Colour arithmetic on "#RRGGBB" strings: straight RGB blends, brightness scaling and the
 * harmony suggestions (complementary, split-complementary, triadic, analogous) for a base colour.
 */
using System;
using System.Collections.Generic;

namespace ZALNOLIN.Core;

public static class ColorMath
{
    /// <summary>Blends a toward b channel by channel; t is clamped to 0..1 and unparsable
    /// text counts as black.</summary>
    public static string Lerp(string? a, string? b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        LightColor.TryParse(a, out int r1, out int g1, out int b1);
        LightColor.TryParse(b, out int r2, out int g2, out int b2);
        int Mix(int x, int y) => (int)Math.Round(x + (y - x) * t);
        return $"#{Mix(r1, r2):X2}{Mix(g1, g2):X2}{Mix(b1, b2):X2}";
    }

    /// <summary>Scales every channel to percent (0..100) of its value.</summary>
    public static string AdjustBrightness(string? hex, double percent) => Lerp("#000000", hex, percent / 100.0);

    /// <summary>Harmony colours for a base colour, each rotated around the hue circle at the
    /// base's saturation and value.</summary>
    public static IReadOnlyList<(string Hex, string Name)> GenerateComplementaryColors(string? hex)
    {
        var (h, s, v) = LightColor.Hsv(hex);
        string Rotate(double degrees)
        {
            LightColor.FromHsv(h + degrees, s, v, out int r, out int g, out int b);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        return
        [
            (Rotate(180), "Complementary"),
            (Rotate(150), "Split complementary"),
            (Rotate(210), "Split complementary"),
            (Rotate(120), "Triadic"),
            (Rotate(240), "Triadic"),
            (Rotate(30), "Analogous"),
            (Rotate(-30), "Analogous"),
        ];
    }
}
