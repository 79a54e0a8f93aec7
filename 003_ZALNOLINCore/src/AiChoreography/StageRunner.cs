/*
 * Builds and applies automated choreography for one window of a song. Plan produces a section's
 * plan, and a separate light seed or the cast's lighting materials can replace or extend its
 * lights and FX. CutPoints and MixSegments split a window into downbeat-aligned sections, and
 * PlanParts plans each one. Apply and ApplyParts write the results into the show, adding temporary
 * placeholder lighting to stretches with no lighting and recording those spans in the show's
 * IdeaAssist data. The TryOut methods do the same on cloned shows, so previews and scores never
 * touch the caller's show.
 */
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Plans a timeline in material sections with mood variation, over one full Canvas or one inch-fit
/// stretch. United model: a named Cast of materials per section, with placeholder lighting appearing only in
/// stretches that have no lighting. Plan(cast) builds one part; PlanParts several; ApplyParts applies all as
/// one undoable change set.</summary>
public static class StageRunner
{
   /// <summary>
   /// Also the chunk length PlaceholderSpans uses when it cuts a stretch into placeholder FX
   /// blocks.
   /// </summary>
   public const int PlaceholderCols = 80; // 10 s at 8 cols/s of auto lighting fill in empty stage mats

   /// <summary>One part of a timeline: a section with its own material cast, seed and creativity choice.
   /// First/Last are inclusive columns.</summary>
   public sealed record StageSegment(WaterCast Cast, int Seed, double Creativity, int First, int Last,
       int? LightSeed = null);

   /// <summary>One planned part: its plan with the options that produced it (applied over its own columns).</summary>
   public sealed record StagePart(ChoreographyPlan Plan, ChoreographyOptions Options, StageSegment Segment);

   /// <summary>Builds the segment's plan and its material ops over the song window; the cast's lighting
   /// choices are added on top. Returns the options used so previews can measure.</summary>
   public static (ChoreographyPlan Plan, ChoreographyOptions Options) Plan(
            MusicAnalysis wholeSong, ExistingChoreography? existing, WaterCast cast, int seed,
            int firstCol, int lastCol, bool usesCyclone = false, double creativity = 1.0,
            PersonalStyleProfile? personal = null, int? lightSeed = null)
   {
      // The base options always turn off syncFx and ledPixels, whatever the cast holds.
      var options = cast.ToOptions(seed, creativity, lights: false, rework: false);
      options.Personal = personal;
      var plan = IdeaAssistRunner.Plan(wholeSong, existing, options, firstCol, lastCol, usesCyclone);

      // A separate light seed re-plans the lights and FX only, with every other mat untouched.
      // Bit-identical when off.
      var lightUsedSeed = lightSeed ?? seed;
      // With no lightSeed, lightUsedSeed equals seed and this block is skipped, so the result
      // matches a plain seeded plan.
      if (lightUsedSeed != seed && cast.Lights.AutoMix)
      {
         // The second plan is built only to take its Lights and Fx lists, and everything else in
         // it is thrown away.
         var lightsOptions = cast.ToOptions(lightUsedSeed, creativity, lights: false, rework: false);
         lightsOptions.Personal = personal;
         var lightsPlan = IdeaAssistRunner.Plan(wholeSong, existing, lightsOptions, firstCol, lastCol, usesCyclone);
         plan.Lights.Clear();
         plan.Lights.AddRange(lightsPlan.Lights);
         plan.Fx.Clear();
         plan.Fx.AddRange(lightsPlan.Fx);
      }

      // The cast's lighting materials. When ZALNOLIN chooses, its own rows are cleared first so the choice
      // replaces rather than stacks.
      if (!cast.Lights.IsEmpty)
      {
         // The builder sees only the sliced window, so its columns start at zero and must be
         // shifted by firstCol below.
         var placed = StageLightsBuilder.Build(wholeSong.Slice(firstCol, lastCol), cast.Lights, lightUsedSeed);
         if (cast.Lights.AutoMix)
         {
            // Only rows owned by the cast's lighting choice are cleared, and lights on other rows
            // from the base plan stay.
            var own = cast.Lights.RowsToReplace(false).ToHashSet();
            plan.Lights.RemoveAll(e => own.Contains(e.Row));
            // An FX block with no FxRow counts as the "Lighting Effects" row when matching owned
            // rows.
            plan.Fx.RemoveAll(f => own.Contains(f.Config.FxRow ?? "Lighting Effects"));
         }

         // For example, a placed event at local column 5 with firstCol 320 lands on column 325.
         plan.Lights.AddRange(placed.Events.Select(e => e with { Col = e.Col + firstCol }));
         plan.Fx.AddRange(placed.Fx.Select(f => new FxBlock(f.FirstCol + firstCol, f.LastCol + firstCol, f.Config)));
         // The summary lists only the lighting options that are set, and null entries are filtered
         // out before joining.
         plan.Summary.Add("Lights: " + string.Join(", ", new[]
         {
            cast.Lights.AutoMix ? "ZALNOLIN Chooses" : null, cast.Lights.ModuleLights ? "Module Lights" : null,
            cast.Lights.Gradient is not null ? "Gradient" : null, cast.Lights.ModuleFx is not null ? "Module FX" : null,
            cast.Lights.PeacockFx is not null ? "Peacock FX" : null }.Where(x => x is not null)));
      }

      return (plan, options);
   }

   /// <summary>Cut points that split one song window's work into sections of roughly equal length, snapped to
   /// the nearest downbeat within 40 columns so a part boundary is a hit. Two to four parts by song length; an
   /// ideal boundary with no beat near it stays where it is. Starts with the window's first column; a cut that
   /// would leave a section under 30 columns is skipped.</summary>
   public static List<int> CutPoints(MusicAnalysis wholeSong, int first, int last)
   {
      var width = last - first + 1;
      // For example, a width of 600 gives 600/150 = 4 parts, and a width of 200 gives 1, which is
      // clamped up to 2.
      var parts = Math.Clamp(width / 150, 2, 4);
      var cuts = new List<int>() { first };
      for (var p = 1; p < parts; p++)
      {
         // With first 0 and width 600 over 4 parts, the ideal cuts fall at 150, 300 and 450.
         var ideal = first + width * p / parts;
         // Casting to int? makes FirstOrDefault return null when no downbeat is in range, so the
         // ideal column is used instead. With downbeats at 95 and 130 and an ideal of 100, the cut
         // snaps to 95.
         var snapped = wholeSong.DownbeatCols
            .Where(c => Math.Abs(c - ideal) <= 40)
            .OrderBy(c => Math.Abs(c - ideal)).Cast<int?>().FirstOrDefault() ?? ideal;
         // Both the section before the cut and the one after it must be at least 30 columns. A cut
         // that fails this is dropped, which leaves fewer sections.
         if (snapped - cuts[^1] >= 30 && last - snapped + 1 >= 30)
            cuts.Add(snapped);
      }
      return cuts;
   }

   /// <summary>Splits one song window's work into alternating sections between two mood materials: each
   /// boundary snaps to a downbeat within 40 columns, two to four sections by song length, sections alternate
   /// between the two mats, and each section gets the given creativity.</summary>
   public static List<StageSegment> MixSegments(MusicAnalysis wholeSong, StageSegment a, StageSegment b,
            double creativity)
   {
       // The window comes from a alone, and b's First and Last are overwritten by the cuts.
       var last = a.Last;
       var cuts = CutPoints(wholeSong, a.First, last);
       var segments = new List<StageSegment>();
       for (var i = 0; i < cuts.Count; i++)
       {
           // Each section runs up to the column before the next cut, and the last one runs to the
           // end of the window, so the sections tile it without gaps.
           var end = i + 1 < cuts.Count ? cuts[i + 1] - 1 : last;
           // Even-indexed sections take a and odd ones take b. With cuts [0, 300], a gets 0–299
           // and b gets 300 to last.
           var mat = i % 2 == 0 ? a : b;
           segments.Add(mat with { Creativity = creativity, First = cuts[i], Last = end });
       }
       return segments;
   }

   /// <summary>Plans each part in order over the song and the user's choreography. Returns per-part plans
   /// and options for measured previews.</summary>
   public static List<StagePart> PlanParts(MusicAnalysis wholeSong, ExistingChoreography? existing,
            IReadOnlyList<StageSegment> segments, bool usesCyclone = false, PersonalStyleProfile? personal = null)
   {
      var parts = new List<StagePart>();
      foreach (var segment in segments)
      {
         // Each segment is planned on its own, and segments are not combined or checked for
         // overlap here.
         var (plan, options) = Plan(wholeSong, existing, segment.Cast, segment.Seed, segment.First, segment.Last,
            usesCyclone, segment.Creativity, personal, segment.LightSeed);
         parts.Add(new StagePart(plan, options, segment));
      }
      return parts;
   }

   /// <summary>Measures the parts over this working show, and produces a clean ZALNOLIN preview (placeholders
   /// white) for the Idea Assist style check. Returns the preview, the full report, and the non-user share
   /// measured without earlier Idea Assist data, relative to a 40% builder share.</summary>
   public static (Show Preview, IdeaAssistReport Report, double AcShareOfNonUser) TryOutParts(Show show,
            IReadOnlyList<StagePart> parts)
   {
      // The first clone keeps any earlier IdeaAssist data, so its report reflects the whole
      // working show.
      var measured = IdeaAssistRunner.CloneShow(show);
      ApplyParts(measured, parts);
      var report = IdeaAssistTracker.Measure(measured);

      // Placeholders are a commitment cue, not a preview color, so the preview shows them white.
      ShowPlaceholdersWhite(measured);

      // The second clone drops IdeaAssist data before applying, so the returned share counts only
      // what these parts add. For example, a NonUserShare of 0.2 scores 0.2 / 0.4 = 0.5.
      var baseline = IdeaAssistRunner.CloneShow(show);
      baseline.IdeaAssist = null;
      ApplyParts(baseline, parts);
      var onBaseline = IdeaAssistTracker.Measure(baseline);
      return (measured, report, onBaseline.NonUserShare / 0.4);
   }

   /// <summary>Applies each part's ops over its song window and combines the results into one change set -
   /// the shared apply path of the AI wizard.</summary>
   public static ChoreographyApplier.ChoreographyApplyResult ApplyParts(Show show, IReadOnlyList<StagePart> parts)
   {
      // Parts are applied in order on the same show, so a later part sees the earlier parts'
      // changes.
      var results = parts.Select(p => Apply(show, p.Plan, p.Options, p.Segment.First, p.Segment.Last,
         p.Segment.Cast)).ToList();
      // The combined result expects at least one part. Before-values come from the first part's
      // result and after-values from the last, and all change lists are concatenated.
      return new ChoreographyApplier.ChoreographyApplyResult(
         results.SelectMany(r => r.Changes).ToList(), results[0].SweepsBefore,
         results[^1].SweepsAfter, results[0].Wave2Before, results[^1].Wave2After,
         results.SelectMany(r => r.AddedWave2).ToList(), results.SelectMany(r => r.AddedSweeps).ToList());
   }

   /// <summary>Applies the plan over a song window on a clone of the show. Returns the previewed clone; the
   /// caller decides whether to apply.</summary>
   public static Show TryOut(Show show, ChoreographyPlan plan, ChoreographyOptions options,
            int firstCol, int lastCol)
   {
      var preview = IdeaAssistRunner.CloneShow(show);
      ChoreographyApplier.ApplyAll(preview, plan, options, (firstCol, lastCol));
      return preview;
   }

   /// <summary>Measured try-out: applies the plan on a clone, measures it like Idea Assist, shows the
   /// placeholders white, and scores the growth of the non-user share relative to a 40% builder share.</summary>
   public static (Show Preview, IdeaAssistReport Report, double AcShareOfStretch)
            TryOutMeasured(Show show, ChoreographyPlan plan, ChoreographyOptions options,
            int firstCol, int lastCol, WaterCast cast)
   {
      var measured = IdeaAssistRunner.CloneShow(show);
      // The share is measured before applying, so the score counts only growth. For example, going
      // from 0.1 to 0.3 gives 0.2 / 0.4 = 0.5, and a drop scores 0.
      var userShare = IdeaAssistTracker.Measure(measured).NonUserShare;
      Apply(measured, plan, options, firstCol, lastCol, cast);
      var report = IdeaAssistTracker.Measure(measured);
      ShowPlaceholdersWhite(measured);
      return (measured, report, Math.Max(0.0, report.NonUserShare - userShare)
         / 0.4);
   }

   /// <summary>The apply path of a story part. A part with no chosen lighting material and no lighting in its
   /// stretch gets placeholder lighting FX; they are taken out of the plan again after the apply, left out of
   /// the recorded changes and remembered as placeholder spans.</summary>
   public static ChoreographyApplier.ChoreographyApplyResult Apply(Show show, ChoreographyPlan plan,
            ChoreographyOptions options, int firstCol, int lastCol, WaterCast cast)
   {
      // Placeholders are used only when the cast picked no lighting and the stretch has no
      // lighting cell. They start no earlier than column 1.
      var placeholders = cast.Lights.IsEmpty && !StretchHasLighting(show, firstCol, lastCol)
         ? PlaceholderSpans(Math.Max(1, firstCol), lastCol) : [];
      foreach (var f in placeholders) plan.Fx.Add(f);
      ChoreographyApplier.ChoreographyApplyResult result;
      try
      {
         result = ChoreographyApplier.ApplyAll(show, plan, options, (firstCol, lastCol));
      }
      finally
      {
         // The finally block takes the placeholders back out of the caller's plan even if ApplyAll
         // throws.
         foreach (var f in placeholders) plan.Fx.Remove(f);
      }

      // Placeholder cells are left out of the recorded changes, so they do not count toward the
      // tracked share.
      var realChanges = result.Changes.Where(c => !IsPlaceholder(c)).ToList();
      IdeaAssistTracker.Record(show, realChanges, firstCol, lastCol, result.AddedWave2, result.AddedSweeps,
         null, Originality.BuilderQuarters(cast), Originality.BuilderFactor(Originality.BuilderQuarters(cast)));

      // This creates the IdeaAssist data on the show if it is missing, so spans can be remembered.
      var data = show.IdeaAssist ??= new IdeaAssistData();
      foreach (var span in placeholders)
      {
         // The AI wizard fills the window, so its placeholders replace any earlier ones overlapping it.
         data.PlaceholderSpans.RemoveAll(s => s.Item1 <= span.LastCol && s.Item2 >= span.FirstCol);
         // The stored span is clamped to the show's last column.
         data.PlaceholderSpans.Add((span.FirstCol, Math.Min(span.LastCol, show.TotalCols - 1)));
      }
      return result;
   }

   /// <summary>Whether any Lighting cell exists in the window's columns.</summary>
   static bool StretchHasLighting(Show show, int firstCol, int lastCol)
   {
      foreach (var (rowLabel, rowCols) in show.Grid)
      {
         // Only rows that RearrangeEditing treats as lights rows are checked, and both bounds are
         // inclusive.
         if (!RearrangeEditing.IsLightsRow(rowLabel))
            continue;
         foreach (var col in rowCols.Keys)
            if (col >= firstCol && col <= lastCol)
               return true;
      }
      return false;
   }

   /// <summary>Marks each placeholder span's first column white on the seven module rows as a commitment cue,
   /// and the column after its last column black unless a cell is already there. The preview is thrown
   /// away.</summary>
   public static void ShowPlaceholdersWhite(Show preview)
   {
      // A show without IdeaAssist data has no remembered spans, so nothing is marked.
      if (preview.IdeaAssist is not { } data) return;
      foreach (var (first, last) in data.PlaceholderSpans)
      {
         for (var module = 1; module <= 7; module++)
         {
            preview.GetOrCreateCell("Module " + module, first).Color = "#FFFFFF";
            // The black end mark is skipped past the show's end and where the module row already
            // has a cell at that column.
            if (last + 1 < preview.TotalCols
               && (!preview.Grid.TryGetValue("Module " + module, out var row) || !row.ContainsKey(last + 1)))
               preview.GetOrCreateCell("Module " + module, last + 1).Color = "#000000";
         }
      }
   }

   /// <summary>
   /// This matches the marker that PlaceholderSpans puts on each placeholder block, a "Conductor"
   /// description on the "Lighting Effects" row.
   /// </summary>
   static bool IsPlaceholder(CellChange c) =>
      c.RowLabel == "Lighting Effects" && c.After?.LightingEffectsConfig?.Description == "Conductor";

   /// <summary>Splits a span into placeholder Lighting Effects FX of PlaceholderCols columns; a remainder
   /// shorter than 40 columns merges into the chunk before it.</summary>
   static List<FxBlock> PlaceholderSpans(int first, int last)
   {
      var spans = new List<FxBlock>();
      var start = first;
      while (start <= last)
      {
         var end = Math.Min(last, start + PlaceholderCols - 1);
         // For 1–200, this gives [1,80], [81,160] and [161,200]. For 1–110, the remainder after 80
         // is 30, so a single block [1,110] is made.
         if (last - end < 40)
            end = last;
         spans.Add(new FxBlock(start, end, new LightingEffectsConfig { FxRow = "Lighting Effects", Description = "Conductor" }));
         start = end + 1;
      }
      return spans;
   }
}
