/*
 * Keeps the simulator's dock side, docked size fractions, undocked sizes, zoom and pan in a JSON
 * file under the user's local application data folder. Load returns the stored values. If the file
 * is absent, unreadable or malformed, or deserializes to null, it returns a new instance with the
 * property defaults instead. Properties the file lacks keep their initializer defaults. Save
 * writes every public property back and swallows any failure, so a lost write only costs the
 * remembered layout.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ZALNOLIN.App.Persistence;

/// <summary>
/// The simulator's layout, remembered between runs: on which side it is docked, how wide
/// and tall it is (as fractions of the window), and whether it came off as its own window
/// and, if so, at what size.
///</summary>
public sealed class SimulatorLayoutSettings
{
    public SimulatorSide Side { get; set; } = SimulatorSide.Right;

    public double SimulatorWidthFraction { get; set; } = 0.30;

    public double SimulatorHeightFraction { get; set; } = 0.17189189189189188;

    public double UndockedWidth { get; set; } = 1000d;

    public double UndockedHeight { get; set; } = 560d;

    // Undocked Colors panel dimensions.
    public double? ColorControlsUndockedWidth { get; set; }
    /// <summary>
    /// Null when no undocked size has been stored for the Colors panel, unlike the simulator's own
    /// undocked size, which has fixed defaults.
    /// </summary>
    public double? ColorControlsUndockedHeight { get; set; }

    /// <summary>Whether it is worn as its own window, away from the main one.</summary>
    public bool IsUndocked { get; set; }

    /// <summary>How far the simulator screen had been zoomed.</summary>
    public double SimZoomScale { get; set; } = 1.0;

    /// <summary>The simulator screen's pan offset in overlay pixels.</summary>
    public double SimPanX { get; set; } = 0;

    /// <summary>The simulator screen's pan offset in overlay pixels.</summary>
    public double SimPanY { get; set; } = 0;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNOLIN",
            "simulator-layout-settings.json");

    public static SimulatorLayoutSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                SimulatorLayoutSettings? settings =
                    JsonSerializer.Deserialize<SimulatorLayoutSettings>(File.ReadAllText(FilePath));
                if (settings != null) return settings;
            }
        }
        catch { }

        // Any exception, including malformed JSON, ends here with a default instance rather than
        // reaching the caller.
        return new SimulatorLayoutSettings();
    }

    public void Save()
    {
        try
        {
            // The folder may not exist yet, and CreateDirectory does nothing when it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}

/// <summary>The side of the main window the simulator is docked on.</summary>
public enum SimulatorSide
{
    Left,
    Right,
}
