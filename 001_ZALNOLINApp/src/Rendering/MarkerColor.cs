/*
 * Keeps one process-wide marker colour as an uppercase #RRGGBB string and rebuilds a WPF pen and a
 * GDI pen from it whenever it changes. Set normalizes its input through TryParse, falls back to
 * the default on bad text, and raises Changed only when the normalized colour differs from the
 * current one.
 */
using System;
using System.Globalization;

using Gdi = System.Drawing;
using Media = System.Windows.Media;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// The sweep-marker color, held as #RRGGBB together with a frozen WPF pen and a
/// matching GDI pen, both 3 units wide.
/// </summary>
public static class MarkerColor
{
    public const string DefaultHex = "#2ED64E";

    /// <summary>Raised after <see cref="Set"/> switches to a different color.</summary>
    public static event Action? Changed;

    public static Media.Pen Wpf { get; private set; } = null!;

    public static Gdi.Pen Drawing { get; private set; } = null!;

    /// <summary>The current marker color as #RRGGBB.</summary>
    public static string Hex { get; private set; } = DefaultHex;

    /// <summary>
    /// Runs Apply before first use, so Wpf and Drawing are never read as their null placeholders.
    /// </summary>
    static MarkerColor()
    {
        Apply(DefaultHex);
    }

    /// <summary>Parses RRGGBB with an optional leading '#'; all outputs are 0 on failure.</summary>
    public static bool TryParse(string? text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        // Trims whitespace and any leading '#' characters, so " #2ed64e" becomes 2ed64e; anything
        // other than six characters fails.
        string digits = (text ?? "").Trim().TrimStart('#');
        if (digits.Length != 6)
        {
            return false;
        }

        return byte.TryParse(digits.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
            && byte.TryParse(digits.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
            && byte.TryParse(digits.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
    }

    /// <summary>Switches to <paramref name="hex"/>, or to the default when it does not parse.</summary>
    public static void Set(string hex)
    {
        string normalized = TryParse(hex, out byte r, out byte g, out byte b)
            ? $"#{r:X2}{g:X2}{b:X2}" : DefaultHex;
        // Normalization already yields uppercase, so passing 2ed64e while the default is current
        // gives #2ED64E, which equals Hex; nothing is rebuilt and Changed is not raised.
        if (string.Equals(normalized, Hex, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Apply(normalized);
        Changed?.Invoke();
    }

    private static void Apply(string hex)
    {
        TryParse(hex, out byte r, out byte g, out byte b);
        Hex = hex;
        var brush = new Media.SolidColorBrush(Media.Color.FromRgb(r, g, b));
        // Freezing makes the WPF brush and pen immutable, which lets them be shared and used from
        // threads other than the one that created them.
        brush.Freeze();
        var pen = new Media.Pen(brush, 3d);
        pen.Freeze();
        Wpf = pen;
        Gdi.Pen? previous = Drawing;
        Drawing = new Gdi.Pen(Gdi.Color.FromArgb(r, g, b), 3f);
        previous?.Dispose();
    }
}
