/*
 * Loads a Show from the JSON file text ShowFileWriter writes. Root members it does not know are
 * kept in ExtraData; a seal that is missing or does not match the document marks the show
 * SealBroken rather than refusing it. MigrateHex brings a stored colour to the current
 * "#RRGGBB" uppercase form.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.Persistence;

public static class ShowFileReader
{
    /// <summary>
    /// Root members the loader reads for itself, plus the seal. Every other root member is copied
    /// into ExtraData, so a new member that Load starts reading must be added here too, or it will
    /// also be kept in ExtraData.
    /// </summary>
    private static readonly HashSet<string> Known =
    [
        "version", "timestamp", "audioFile", "lyricsText", "settings", "grid", "markers", "notes", "manualNoteColumns",
        "lyricsWordTimes", "advancedSweeps", "wave2", "ideaAssist", "coach", ShowSeal.PropertyName,
    ];

    /// <summary>
    /// It strips every leading '#', upper-cases the rest and adds one '#', so "ff8800" and
    /// "#ff8800" both become "#FF8800". Length and digits are not checked.
    /// </summary>
    public static string MigrateHex(string hex) => "#" + hex.TrimStart('#').ToUpperInvariant();

    public static Show Load(string path)
    {
        // The stream is disposed when Load(stream) returns, which happens only after the whole
        // document has been parsed and turned into a Show.
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static Show Load(Stream stream)
    {
        // Malformed JSON throws from Parse. A root that parses but is not an object throws from
        // AsObject, so nothing is partly loaded.
        var root = JsonNode.Parse(stream)!.AsObject();
        // A missing or null settings member gives a default SettingsDto, so the six settings
        // fields below take its defaults instead of failing.
        var settings = Read<SettingsDto>(root["settings"]) ?? new();
        var show = new Show
        {
            Version = (string?)root["version"] ?? "",
            Timestamp = Read<DateTimeOffset>(root["timestamp"]),
            AudioFile = (string?)root["audioFile"],
            LyricsText = (string?)root["lyricsText"],
            DoveFixture = settings.DoveFixture, Artist = settings.Artist, CreatedAt = settings.CreatedAt,
            TotalCols = settings.TotalCols, DurationSec = settings.DurationSec, WorkedSeconds = settings.WorkedSeconds,
            Grid = Read<Dictionary<string, Dictionary<int, CellDataDto>>>(root["grid"])?.ToDictionary(
                r => r.Key, r => r.Value.ToDictionary(c => c.Key, c => ShowFileWriter.Map<CellData>(c.Value))) ?? new(),
            Markers = Read<List<MarkerDto>>(root["markers"])?.Select(m => new Marker { Time = m.Time, Type = m.Type ?? "green" }).ToList() ?? new(),
            Notes = Read<Dictionary<int, string>>(root["notes"]) ?? new(),
            ManualNoteColumns = Read<HashSet<int>>(root["manualNoteColumns"]) ?? new(),
            LyricsWordTimes = Read<Dictionary<int, double>>(root["lyricsWordTimes"]) ?? new(),
            AdvancedSweeps = root["advancedSweeps"] is JsonObject s ? new AdvancedSweepsData
            {
                Version = (int?)s["version"] ?? AdvancedSweepsData.CurrentVersion,
                Blocks = Read<List<AdvancedSweepBlockDto>>(s["blocks"])?.Select(FromDto).ToList() ?? new(),
            } : null,
            Wave2 = Read<Wave2Data>(root["wave2"]),
            SealBroken = !ShowSeal.IsValid(root, (string?)root[ShowSeal.PropertyName] ?? ""),
        };
        // IdeaAssist stays null when the member is absent. When it is present, each list that has
        // no matching member is left as the constructor made it.
        if (root["ideaAssist"] is JsonObject a)
        {
            var d = show.IdeaAssist = new IdeaAssistData();
            Fill(d.Cells, a["cells"]); Fill(d.Blocks, a["blocks"]); Fill(d.AiCells, a["aiCells"]); Fill(d.AiBlocks, a["aiBlocks"]);
            Fill(d.Runs, a["runs"]); Fill(d.SettledCells, a["settledCells"]); Fill(d.SettledBlocks, a["settledBlocks"]);
            Fill(d.CellQuarters, a["cellQuarters"]); Fill(d.BlockQuarters, a["blockQuarters"]);
            Fill(d.PlaceholderSpans, a["placeholderSpans"]); Fill(d.Regions, a["regions"]);
        }
        // The assignment inside the call creates Coach first and then fills its Notes from
        // "notes".
        if (root["coach"] is JsonObject c) Fill((show.Coach = new CoachData()).Notes, c["notes"]);
        // This runs after the show is built, so only keys missing from Known reach ExtraData.
        // ShowFileWriter adds them back with TryAdd, after its own members.
        foreach (var (key, value) in root)
            if (!Known.Contains(key)) show.ExtraData[key] = JsonSerializer.SerializeToElement(value);
        return show;
    }

    /// <summary>
    /// An absent member and a JSON null both arrive here as a null node and give default(T). For
    /// example, a missing timestamp becomes default(DateTimeOffset), not an error.
    /// </summary>
    private static T? Read<T>(JsonNode? node) => node is null ? default : node.Deserialize<T>(ShowFileWriter.Options);

    private static void Fill<T>(ICollection<T> target, JsonNode? node)
    {
        // Items are appended to what the target already holds, and a missing or null node adds
        // nothing.
        foreach (var item in Read<List<T>>(node) ?? []) target.Add(item);
    }

    /// <summary>A file without a leg time but with a legacy tempo byte gets the tempo's leg time.</summary>
    private static AdvancedSweepBlock FromDto(AdvancedSweepBlockDto d) => new()
    {
        Id = Guid.TryParse(d.Id, out var id) ? id : Guid.NewGuid(), Effect = (SweepEffect)d.Effect, Variant = d.Variant,
        Targets = d.Targets?.Select(SweepTarget.Decode).ToList() ?? new(), StartCol = d.StartCol, EndCol = d.EndCol,
        Width = (SweepWidth)d.Width, LegTenths = d.LegTenths ?? (d.Tempo is { } t ? SweepLeg.FromLegacyTempo(t) : 0),
        Position = d.Position, DrawOn = d.DrawOn, Layer = d.Layer ?? 0, Tilt = d.Tilt ?? 0, PauseTenths = d.PauseTenths ?? 0,
        Arms = d.Arms ?? 0, Cutoff = d.Cutoff ?? 0, Spacing = d.Spacing ?? 0, Pop = d.Pop ?? 0,
    };
}
