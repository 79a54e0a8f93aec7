/*
 * Reads release notes from WhatsNew.json beside the application and returns those the user hasn't
 * seen yet, newest first. A missing or unreadable file, or malformed JSON, gives an empty list
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZALNOLIN.App;

public static class WhatsNewStore
{
    private static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "WhatsNew.json");

    /// <summary>
    /// Loads all entries and returns those newer than <paramref name="lastSeenBuild"/>,
    /// ordered newest-first.
    /// </summary>
    public static List<WhatsNewEntry> LoadUnseenEntries(int lastSeenBuild)
    {
        try
        {
            if (!File.Exists(FilePath))
                return new();

            string json = File.ReadAllText(FilePath);
            // A file holding only null deserializes to null, hence the fallback.
            var all = JsonSerializer.Deserialize<List<WhatsNewEntry>>(json) ?? new();
            // Keeps only strictly newer builds: with lastSeenBuild 12 and builds 10, 13 and 15,
            // the result is 15 then 13.
            return all.Where(e => e.Build > lastSeenBuild).OrderByDescending(e => e.Build).ToList();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }
}
