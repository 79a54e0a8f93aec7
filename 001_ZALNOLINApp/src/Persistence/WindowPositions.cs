/*
 * Remembers the top-left screen position of named windows in a JSON file beside the other
 * settings. Remember stores a window's current position under its key and saves at once. ApplyTo
 * moves a window to its stored position, pulled back so that part of it stays on the virtual
 * screen. It leaves the window alone when the key is unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace ZALNOLIN.App.Persistence;

/// <summary>Screen position for an optional window, independent of simulator layout.</summary>
public sealed class WindowPosition
{
    public double Left { get; set; }
    public double Top { get; set; }
}

public sealed class WindowPositionSettings
{
    public Dictionary<string, WindowPosition> Positions { get; set; } = [];

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNOLIN",
            "window-positions.json");

    public static WindowPositionSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<WindowPositionSettings>(File.ReadAllText(FilePath))
                       ?? new();
            }
        }
        catch { }

        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }

    public void ApplyTo(Window window, string key)
    {
        if (!Positions.TryGetValue(key, out var position)) return;

        var left = SystemParameters.VirtualScreenLeft;
        var right = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
        var top = SystemParameters.VirtualScreenTop;
        var bottom = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

        // Keeps at least 80 px of the window horizontally on the virtual screen. For a screen from
        // 0 to 1920 and an 800 px wide window, Left is clamped to the range -720 to 1840.
        window.Left = Math.Min(Math.Max(position.Left, left - window.Width + 80), right - 80);
        // Top never goes above the virtual screen's top, and stays at least 80 px above its
        // bottom.
        window.Top = Math.Min(Math.Max(position.Top, top), bottom - 80);
    }

    public void Remember(Window window, string key)
    {
        Positions[key] = new WindowPosition { Left = window.Left, Top = window.Top };
        Save();
    }
}
