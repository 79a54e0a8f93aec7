/*
 * Maps legacy data values to colours and bit flags without side effects: DecodeTableKColor reduces
 * a value to a palette index and looks up its hex string, and RingBits splits a value into a level
 * and three flags.
 */
using ZALNOLIN.Core.Persistence;

namespace ZALNOLIN.Core.Legacy;

/// <summary>
/// Pure decoders for the legacy tables: they decode and never touch stored state.
/// </summary>
public static class LegacyCtlTables
{
    /// <summary>
    /// Default palette as "#RRGGBB" strings, indexed 0..15. Index 0 is black.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> LegacyPaletteHex =
        new Dictionary<int, string>
        {
            [0] = "#000000", [1] = "#FF0000", [2] = "#0000FF", [3] = "#BA00FF",
            [4] = "#FFE501", [5] = "#FF9001", [6] = "#00FF00", [7] = "#FF0A52",
            [8] = "#FFFFFF", [9] = "#FF3080", [10] = "#33FFFF", [11] = "#9999FF",
            [12] = "#00EE76", [13] = "#FFC200", [14] = "#4BFF3D", [15] = "#FFFFFF",
        };

    /// <summary>
    /// Decodes a colour value: data % 100 indexes the palette.
    /// </summary>
    /// <returns>"#RRGGBB", or null when the index is not one of the 16 entries.</returns>
    public static string? DecodeTableKColor(int data)
    {
        // Zero returns the stored black entry directly, without going through MigrateHex.
        if (data == 0) return LegacyPaletteHex[0];
        // Only the last two decimal digits count: 112 gives index 12 and looks up "#00EE76". A
        // remainder of 16 to 99, or a negative one, gives null.
        var palColor = data % 100;
        if (!LegacyPaletteHex.TryGetValue(palColor, out var hex)) return null;
        return ShowFileReader.MigrateHex(hex);
    }

    /// <summary>Decoded bitmask: the low nibble is the level, then flags A, B and Bypass.</summary>
    public readonly record struct RingBits(int Level, bool A, bool B, bool Bypass)
    {
        /// <summary>
        /// Example: 0x35 (53) gives Level 5 with A and B set and Bypass clear. Bits above 0x40 are
        /// ignored.
        /// </summary>
        public static RingBits Decode(int data) => new(
            Level: data & 0x0F,
            A: (data & 0x10) != 0,
            B: (data & 0x20) != 0,
            Bypass: (data & 0x40) != 0);
    }
}
