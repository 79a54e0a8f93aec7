/*
 * Writes a Show as its JSON file text: version, timestamp, audio file and lyrics at the root, a
 * settings object, the grid as row label to column to cell, markers, notes, lyric word times, the
 * advanced-sweep, wave, idea-assist and coach data, the extra root members kept from loading, and
 * last the seal. A show whose seal was found broken is written with the broken seal again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Persistence;

public static class ShowFileWriter
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = true,
        WriteIndented = true,
    };

    public static void Save(Show show, string path) => File.WriteAllText(path, SaveToString(show));

    public static string SaveToString(Show show)
    {
        var doc = new JsonObject
        {
            ["version"] = show.Version,
            ["timestamp"] = show.Timestamp,
            ["audioFile"] = show.AudioFile,
            ["lyricsText"] = show.LyricsText,
            ["settings"] = Node(new SettingsDto
            {
                DoveFixture = show.DoveFixture, Artist = show.Artist, CreatedAt = show.CreatedAt,
                TotalCols = show.TotalCols, DurationSec = show.DurationSec, WorkedSeconds = show.WorkedSeconds,
            }),
            ["grid"] = Node(show.Grid.ToDictionary(r => r.Key, r => r.Value.ToDictionary(c => c.Key, c => Map<CellDataDto>(c.Value)))),
            ["markers"] = Node(show.Markers.Select(m => new MarkerDto { Time = m.Time, Type = m.Type }).ToList()),
            ["notes"] = Node(show.Notes),
            ["manualNoteColumns"] = Node(show.ManualNoteColumns),
            ["lyricsWordTimes"] = Node(show.LyricsWordTimes),
            ["advancedSweeps"] = show.AdvancedSweeps is { } s
                ? new JsonObject { ["version"] = s.Version, ["blocks"] = Node(s.Blocks.Select(ToDto).ToList()) } : null,
            ["wave2"] = Node(show.Wave2),
            ["ideaAssist"] = show.IdeaAssist is { } a ? new JsonObject
            {
                ["cells"] = Node(a.Cells.ToList()), ["blocks"] = Node(a.Blocks.ToList()),
                ["aiCells"] = Node(a.AiCells.ToList()), ["aiBlocks"] = Node(a.AiBlocks.ToList()),
                ["runs"] = Node(a.Runs), ["settledCells"] = Node(a.SettledCells), ["settledBlocks"] = Node(a.SettledBlocks),
                ["cellQuarters"] = Node(a.CellQuarters.ToList()), ["blockQuarters"] = Node(a.BlockQuarters.ToList()),
                ["placeholderSpans"] = Node(a.PlaceholderSpans), ["regions"] = Node(a.Regions),
            } : null,
            ["coach"] = show.Coach is { } c ? new JsonObject { ["notes"] = Node(c.Notes) } : null,
        };
        foreach (var (key, value) in show.ExtraData)
            doc.TryAdd(key, JsonSerializer.SerializeToNode(value));
        doc[ShowSeal.PropertyName] = show.SealBroken ? ShowSeal.Broken : ShowSeal.Compute(doc);
        return doc.ToJsonString(Options);
    }

    internal static JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, Options);

    /// <summary>Copies between a model class and its DTO by their shared property names.</summary>
    internal static T Map<T>(object value) => JsonSerializer.SerializeToNode(value, Options).Deserialize<T>(Options)!;

    private static AdvancedSweepBlockDto ToDto(AdvancedSweepBlock b) => new()
    {
        Id = b.Id.ToString(), Effect = (int)b.Effect, Variant = b.Variant, Targets = b.Targets.Select(t => t.Data).ToList(),
        StartCol = b.StartCol, EndCol = b.EndCol, Width = (int)b.Width, LegTenths = b.LegTenths, Position = b.Position,
        DrawOn = b.DrawOn, Layer = b.Layer, Tilt = b.Tilt, PauseTenths = b.PauseTenths, Arms = b.Arms,
        Cutoff = b.Cutoff, Spacing = b.Spacing, Pop = b.Pop,
    };
}
