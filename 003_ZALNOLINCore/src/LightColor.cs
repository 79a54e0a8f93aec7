/*
 * Reads "#RRGGBB" light colours: parsing into channels, HSV conversions both ways, black and
 * luminance tests, and the Safe pass that lifts dark lit colours to a minimum HSV value.
 */
using System;
using System.Globalization;

namespace ZALNOLIN.Core;

public static class LightColor
{
    /// <summary>Parses "#RRGGBB" (the '#' optional) into 0..255 channels.</summary>
    public static bool TryParse(string? hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        string t = (hex ?? "").TrimStart('#');
        if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return false;
        r = (rgb >> 16) & 0xFF;
        g = (rgb >> 8) & 0xFF;
        b = rgb & 0xFF;
        return true;
    }

    public static bool IsBlack(string? hex) => TryParse(hex, out int r, out int g, out int b) && (r | g | b) == 0;

    /// <summary>Relative luminance 0..1 (Rec. 709 weights); unparsable text reads as 0.</summary>
    public static double Luminance(string? hex) =>
        TryParse(hex, out int r, out int g, out int b) ? (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0 : 0;

    /// <summary>Hue in degrees 0..360, saturation and value 0..1; unparsable text reads as black.</summary>
    public static (double H, double S, double V) Hsv(string? hex)
    {
        TryParse(hex, out int r, out int g, out int b);
        ToHsv(r, g, b, out double h, out double s, out double v);
        return (h, s, v);
    }

    public static void ToHsv(int r, int g, int b, out double h, out double s, out double v)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf)), min = Math.Min(rf, Math.Min(gf, bf));
        double d = max - min;
        v = max;
        s = max > 0 ? d / max : 0;
        if (d == 0) h = 0;
        else if (max == rf) h = 60 * ((gf - bf) / d % 6);
        else if (max == gf) h = 60 * ((bf - rf) / d + 2);
        else h = 60 * ((rf - gf) / d + 4);
        if (h < 0) h += 360;
    }

    public static void FromHsv(double h, double s, double v, out int r, out int g, out int b)
    {
        h = (h % 360 + 360) % 360;
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        (double rf, double gf, double bf) = (int)(h / 60) switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        r = (int)Math.Round((rf + m) * 255);
        g = (int)Math.Round((gf + m) * 255);
        b = (int)Math.Round((bf + m) * 255);
    }

    /// <summary>A lit colour whose HSV value is under minValue is raised to it, keeping hue and
    /// saturation. Black and unparsable text come back unchanged.</summary>
    public static string Safe(string hex, double minValue)
    {
        if (!TryParse(hex, out int r, out int g, out int b) || (r | g | b) == 0) return hex;
        ToHsv(r, g, b, out double h, out double s, out double v);
        if (v >= minValue) return hex;
        FromHsv(h, s, minValue, out r, out g, out b);
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}
