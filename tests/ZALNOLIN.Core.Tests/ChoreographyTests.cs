/*
 * AI choreography as MainWindow runs it, on a beat-and-tone track made here: MusicAnalyzer.Analyze,
 * ChoreographyPlanner.Plan and ChoreographyApplier.ApplyAll (recorded as one undo step), an Idea
 * Assist stretch through IdeaAssistRunner.PlanPieces/ApplySegments, a Coach review, and a
 * personal style learned from the result, saved and loaded back by PersonalStyleStore.
 */
using Xunit;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Tests;

public class ChoreographyTests
{
    /// <summary>
    /// Ten columns per second: 70 seconds of audio at 8000 samples a second map to 700 columns.
    /// </summary>
    const int Rate = 8000, Seconds = 70, Cols = Seconds * 10;

    /// <summary>
    /// A 220 Hz tone at amplitude 0.2 in the first 10 s of every 20 s and 0.6 in the other 10, plus
    /// a 0.8 click for the first 20 ms of every half second, giving quiet and loud parts and a beat
    /// every 0.5 s; cols lets a test spread the same audio over another show length.
    /// </summary>
    static MusicAnalysis Song(int cols = Cols)
    {
        var s = new float[Rate * Seconds];
        for (var i = 0; i < s.Length; i++)
        {
            var t = (double)i / Rate;
            var loud = t % 20 < 10 ? 0.2 : 0.6;
            s[i] = (float)(loud * Math.Sin(2 * Math.PI * 220 * t) + (t % 0.5 < 0.02 ? 0.8 : 0));
        }
        return MusicAnalyzer.Analyze(s, Rate, cols);
    }

    [Fact]
    public void Planner_fills_a_show_and_one_undo_clears_it()
    {
        var show = new Show { TotalCols = Cols };
        var history = new UndoHistory(show);
        var options = new ChoreographyOptions { Seed = 7 };
        // A fixed seed keeps the plan the same on every run.
        var plan = ChoreographyPlanner.Plan(Song(), options, show.UsesCyclone, null);

        var applied = ChoreographyApplier.ApplyAll(show, plan, options);
        // The whole apply goes into the history as one entry, which the single undo below relies
        // on.
        applied.RecordTo(history, "AI Choreography", "ai");
        Assert.NotEmpty(applied.Changes);
        Assert.NotEmpty(plan.Summary);
        Assert.Single(history.UndoStack);

        var review = CoachEngine.Review(Song(), ExistingChoreography.Capture(show));
        Assert.NotEmpty(review.Notes.Concat<object>(review.Praise));

        var profile = new PersonalStyleProfile();
        Assert.True(PersonalStyleLearner.Learn(show, profile, "song", DateTime.UtcNow));
        // A fresh GUID folder under the temp path keeps the saved profile apart from other runs.
        var path = PersonalStyleStore.PathFor(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "key");
        PersonalStyleStore.Save(path, profile);
        Assert.Equal(1, PersonalStyleStore.Load(path).SongCount);

        // Undoing that one entry empties every cell the planner filled.
        history.Undo();
        Assert.Empty(show.Grid.Values.SelectMany(r => r.Values));
    }

    [Fact]
    public void Planner_closes_an_accent_that_opens_in_the_last_columns()
    {
        // With this show length and seed, the doves open on a hit three columns before the end.
        var plan = ChoreographyPlanner.Plan(Song(627), new ChoreographyOptions { Seed = 8 }, false, null);
        // The last entry of each water row must be level 0, so nothing is left open at the end of
        // the show.
        Assert.All(plan.Water.GroupBy(w => w.Row), g => Assert.Equal(0, g.MaxBy(w => w.Col)!.Level));
    }

    [Fact]
    public void Idea_assist_fills_only_the_chosen_stretch()
    {
        var show = new Show { TotalCols = Cols };
        var analysis = Song();
        Assert.NotNull(IdeaAssistRunner.CheckSelection(0, 5, Cols, int.MaxValue));
        var piece = new IdeaAssistRunner.MixPiece(new IdeaAssistRunner.Segment(100, 299, new IdeaAssistRunner.Choices()), 3, 3);

        var planned = IdeaAssistRunner.PlanPieces(analysis, ExistingChoreography.Capture(show), [piece], 0.5, null, false, show);
        var applied = IdeaAssistRunner.ApplySegments(show, planned);

        Assert.NotEmpty(applied.Changes);
        // Column 300 is the state restored just past the stretch.
        Assert.All(applied.Changes, c => Assert.InRange(c.Col, 100, 300));
    }

    [Fact]
    public void A_stretch_sees_its_blocks_in_its_own_columns()
    {
        var show = new Show { TotalCols = Cols, Wave2 = new() { Blocks = [ZALNOLIN.Core.Wave2.Wave2Block.Default(ZALNOLIN.Core.Wave2.Wave2Effect.Off, 1, 150, 159)] } };
        // Slicing 100–299 rebases columns to the start of the stretch: 150–159 minus 100 gives
        // 50–59.
        var block = ExistingChoreography.Capture(show).Slice(100, 299).Wave2Blocks.Single();
        Assert.Equal((50, 59), (block.StartCol, block.EndCol));
    }

    [Fact]
    public void Coach_notes_lights_that_change_every_second_in_a_quiet_part()
    {
        var show = new Show { TotalCols = Cols };
        // A colour every 11 columns, red at multiples of 22 and blue in between, changes the light
        // about every 1.1 s, also in the quiet first 10 s of each 20.
        for (var c = 0; c < Cols; c += 11)
            show.GetOrCreateCell("Module 1", c).Color = c % 22 == 0 ? "#FF0000" : "#0000FF";

        var review = CoachEngine.Review(Song(), ExistingChoreography.Capture(show));
        Assert.Contains(review.Notes, n => n.Text.Contains("lights change about"));
    }

    [Fact]
    public void Region_apply_keeps_the_side_light_colour_past_the_region()
    {
        var show = new Show { TotalCols = Cols };
        show.GetOrCreateCell("Module 1 - Left Side", 150).Color = "#FF0000";
        var options = new ChoreographyOptions { Mode = ChoreographyMode.CreateNew };

        // An empty plan applied in CreateNew mode to columns 100–299, which hold the red set at
        // 150, must leave that red in force past the region: scanning back from column 400 still
        // finds it.
        ChoreographyApplier.ApplyAll(show, new ChoreographyPlan(), options, (100, 299));
        Assert.Equal("#FF0000", show.BackwardScanColor("Module 1 - Left Side", 400, 0));
    }
}
