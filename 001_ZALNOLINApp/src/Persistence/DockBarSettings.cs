/*
 * Persists the dock bar's hidden icon labels and its side in dockbar-settings.json, with the same
 * read-or-default Load and error-swallowing Save as the other settings classes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZALNOLIN.App.Persistence;

// Per-icon hide list for the DockBar.
//
// Stored as a HashSet<string> of tool labels ("Audio", "Tips", etc.).
// Default empty (all icons visible).
public sealed class DockBarSettings
{
    /// <summary>
    /// The default string comparer is case-sensitive, so "audio" would not hide "Audio"; duplicate
    /// labels in the file collapse to one entry on load.
    /// </summary>
    public HashSet<string> HiddenIcons { get; set; } = new();
    // Which side of the window the dock bar strip sits on.
    public DockBarSide Side { get; set; }

    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "dockbar-settings.json");

    public static DockBarSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var d = JsonSerializer.Deserialize<DockBarSettings>(json);
                if (d is not null) return d;
            }
        }
        catch { }
        return new DockBarSettings();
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

/// <summary>The window edge the dock bar strip sits on; Right is the default.</summary>
public enum DockBarSide
{
    Right,
    Left,
    Top,
    Bottom,
}
