/*
 * Saving a show and opening it again, as MainWindow's SaveShowTo and LoadShowAndAudio do through
 * ShowFileWriter.Save and ShowFileReader.Load.
 */
using System.Text.Json.Nodes;
using Xunit;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Persistence;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.Tests;

/// <summary>
/// Round-trips a sample show through the save and load path, and checks that a file edited outside
/// the writer still loads. SampleShow fills several parts of a show so the round trip covers each
/// one: a water value, a color, a classic wave start with its config, a Wave 2.0 block, a marker
/// and show-level fields. The first test writes a temp file and compares the writer's full text for
/// the original and the loaded show, then spot-checks single values. The second test edits one
/// water value in the JSON and loads it from a stream. It expects the seal to read as broken while
/// the edited value is kept.
/// </summary>
public class ShowFileTests
{
    /// <summary>
    /// Each call builds a new show, so the tamper test serializes its own copy and shares no
    /// objects with the round-trip test.
    /// </summary>
    static Show SampleShow()
    {
        var show = new Show { Version = "4.0.3537", TotalCols = 300, DurationSec = 30, DoveFixture = Show.FixtureCyclone, Artist = "Band", CreatedAt = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero), WorkedSeconds = 42.5 };
        show.GetOrCreateCell("Ring 1 -> A", 5).Water = 3;
        show.GetOrCreateCell("Module 2", 7).Color = "#FF8800";
        var wave = show.GetOrCreateCell("Wave", 20);
        wave.WaveStartMarker = true;
        // StartCol repeats column 20, the column of the cell that carries the wave start marker.
        wave.WaveConfig = new WaveConfig { Timer = 1.5, StartCol = 20, Action1 = new WaveAction { Group = "all", Action = "wave", Direction = "ltr" } };
        show.Wave2 = new Wave2Data { Blocks = { Wave2Block.Default(Wave2Effect.LeftToRight, 2, 40, 59) } };
        show.Markers.Add(new Marker { Time = 12.5, Type = "red" });
        return show;
    }

    [Fact]
    public void Saved_show_loads_back_the_same()
    {
        // A GUID file name keeps parallel runs from colliding. The file is deleted before the
        // asserts, so a failing assert still leaves nothing behind.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fountain");
        var show = SampleShow();
        ShowFileWriter.Save(show, path);
        var back = ShowFileReader.Load(path);
        File.Delete(path);

        Assert.False(back.SealBroken);
        // Comparing the writer's whole output for both shows catches any field that SaveToString
        // writes but the spot checks below do not name.
        Assert.Equal(ShowFileWriter.SaveToString(show), ShowFileWriter.SaveToString(back));
        Assert.Equal(3, back.GetCell("Ring 1 -> A", 5)!.Water);
        Assert.Equal("all", back.GetCell("Wave", 20)!.WaveConfig!.Action1.Group);
        Assert.Equal(Wave2Effect.LeftToRight, Assert.Single(back.Wave2!.Blocks).Effect);
        Assert.Equal(("red", 12.5), (back.Markers[0].Type, back.Markers[0].Time));
        Assert.Equal((Show.FixtureCyclone, "Band", 300, 30.0, 42.5), (back.DoveFixture, back.Artist, back.TotalCols, back.DurationSec, back.WorkedSeconds));
        Assert.Equal(show.CreatedAt, back.CreatedAt);
    }

    [Fact]
    public void Tampered_file_loads_with_its_seal_marked_broken()
    {
        var doc = JsonNode.Parse(ShowFileWriter.SaveToString(SampleShow()))!.AsObject();
        // The grid is keyed by row name, then by column number as a string, then by field name.
        // Only this water value changes, from 3 to 9, so the loaded content no longer matches what
        // was saved.
        doc["grid"]!["Ring 1 -> A"]!["5"]!["water"] = 9;

        var back = ShowFileReader.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(doc.ToJsonString())));

        Assert.True(back.SealBroken);
        Assert.Equal(9, back.GetCell("Ring 1 -> A", 5)!.Water);
        // A broken seal is written back broken, not resealed.
        Assert.True(ShowFileReader.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ShowFileWriter.SaveToString(back)))).SealBroken);
    }
}
