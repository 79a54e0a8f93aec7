/*
 * Tracks up to MaxEntries recently opened audio paths, newest first, together with a last-opened
 * UTC time for each path, in recent-songs.json. Touch and Remove edit both collections together
 * and then call Save at once, so each call writes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZALNOLIN.App.Persistence;

// Most-recently-opened song list, machine-scoped. Newest first, capped at
// MaxEntries.
public sealed class RecentSongsSettings
{
    public const int MaxEntries = 10;

    public List<string> AudioPaths { get; set; } = new();

    // Audio path → UTC instant it was last opened.
    public Dictionary<string, DateTime> OpenedUtc { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "recent-songs.json");

    public static RecentSongsSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var data = JsonSerializer.Deserialize<RecentSongsSettings>(json);
                if (data is not null)
                {
                    var opened = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                    if (data.OpenedUtc is not null)
                        foreach (var kv in data.OpenedUtc) opened[kv.Key] = kv.Value;
                    data.OpenedUtc = opened;
                    return data;
                }
            }
        }
        catch { }
        return new RecentSongsSettings();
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

    // Move audioPath to the front (de-dupe, compare case-insensitively) and
    // cap the list.
    public void Touch(string audioPath)
    {
        // Removing every case-insensitive match first leaves one entry per path, so reopening a
        // listed song moves it to the front instead of duplicating it.
        AudioPaths.RemoveAll(p => string.Equals(p, audioPath, StringComparison.OrdinalIgnoreCase));
        AudioPaths.Insert(0, audioPath);
        OpenedUtc[audioPath] = DateTime.UtcNow;
        // Example: with 10 entries, touching a new path makes 11. Skip(10) yields the oldest path
        // and its stamp is removed, then RemoveRange(10, 1) trims it. The stamps go first because
        // the paths are gone after RemoveRange.
        if (AudioPaths.Count > MaxEntries)
        {
            // Drop stamps for truncated entries too.
            foreach (var dropped in AudioPaths.Skip(MaxEntries))
                OpenedUtc.Remove(dropped);
            AudioPaths.RemoveRange(MaxEntries, AudioPaths.Count - MaxEntries);
        }
        Save();
    }

    public void Remove(string audioPath)
    {
        AudioPaths.RemoveAll(p => string.Equals(p, audioPath, StringComparison.OrdinalIgnoreCase));
        OpenedUtc.Remove(audioPath);
        Save();
    }
}
