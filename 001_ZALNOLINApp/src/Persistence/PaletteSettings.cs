/*
 * Persists a fixed bank of SlotCount custom color swatches in palette-swatches.json. Load resizes
 * the saved array to exactly SlotCount entries before returning it, so callers can index 0 to
 * SlotCount - 1 directly. Any other read failure falls back to a fresh bank.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ZALNOLIN.App.Persistence;

public sealed class SwatchSlot
{
    public string? Hex { get; set; }
    public string? GradientStart { get; set; }
    public string? GradientEnd { get; set; }
    public string? GradientCenter { get; set; }
}

// Application-level persisted color swatches -- not show data.
public sealed class PaletteSettings
{
    public const int SlotCount = 64;

    /// <summary>
    /// Starts as SlotCount null elements, not empty SwatchSlot objects, so readers must allow for
    /// null slots.
    /// </summary>
    public SwatchSlot[] CustomSwatches { get; set; } = new SwatchSlot[SlotCount];

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "palette-swatches.json");

    public static PaletteSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var d = JsonSerializer.Deserialize<PaletteSettings>(json);
                if (d is not null)
                {
                    // Resize a saved array of the wrong length to SlotCount slots.
                    if (d.CustomSwatches.Length != SlotCount)
                    {
                        var resized = new SwatchSlot[SlotCount];
                        // Example: a saved 48-slot array keeps slots 0-47 and leaves 48-63 null,
                        // while an 80-slot array keeps only its first 64. A JSON null for this key
                        // throws on Length, and the catch then returns defaults.
                        Array.Copy(d.CustomSwatches, resized, Math.Min(d.CustomSwatches.Length, SlotCount));
                        d.CustomSwatches = resized;
                    }
                    return d;
                }
            }
        }
        catch { }
        return new PaletteSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
