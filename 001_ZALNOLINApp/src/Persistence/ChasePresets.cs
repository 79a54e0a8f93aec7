/*
 * Stores named chase presets, each pairing a name with a ChaseConfig, in chase-presets.json. Load
 * gives an empty list and sequence 1 when the file is missing or bad, and Save swallows errors.
 * NextName builds a label from NextSequenceNumber but never advances it, so callers must increment
 * the counter and Save before the next name differs.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Persistence;

public sealed class ChasePreset
{
    public string Name { get; set; } = "";
    public ChaseConfig Config { get; set; } = new();
}

// App-global chase preset store, kept as chase-presets.json in the app's
// local data folder.
public sealed class ChasePresets
{
    public List<ChasePreset> Items { get; set; } = new();
    public int NextSequenceNumber { get; set; } = 1;

    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "chase-presets.json");

    public static ChasePresets Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var d = JsonSerializer.Deserialize<ChasePresets>(json);
                if (d is not null) return d;
            }
        }
        catch { }
        return new ChasePresets();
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

    // "Chase {N} - {M} step(s)" using the sequence number and the
    // new chase's step count.
    public string NextName(int stepCount)
    {
        // Example: NextSequenceNumber 3 with stepCount 1 gives "Chase 3 - 1 step"; stepCount 0 or
        // 2 gives "steps".
        var stepWord = stepCount == 1 ? "step" : "steps";
        return $"Chase {NextSequenceNumber} - {stepCount} {stepWord}";
    }
}
