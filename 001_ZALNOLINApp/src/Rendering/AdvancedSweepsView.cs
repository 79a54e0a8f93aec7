/*
 * Turns a show's sweep blocks into timeline rows, coloured block visuals and hover text for each
 * valve. Build reads the show, takes lane placement and return cells from the layer layout, and
 * passes them with a whole-show timeline to the private constructor. The constructor marks a block
 * bad when the validator reports a conflict, the planner gives no valid plan, or the block runs
 * past the show's end. Row labels are the shared key: BuildRows writes them, and the static
 * Is...Row parsers read the lane and valve back out of them. Valve traces are built on first
 * request and cached, so the renderer, TraceScaleDegrees and ValveTooltip all read the same trace.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// Placement of Advanced Sweeps blocks on the timeline: the layer and valve rows, the block
/// visuals with their tooltips, and each valve's cached motion trace.
///
/// The rows under the parent are on the same scheme as moving heads: a layer header, then the
/// valve rows once the layer is expanded.
/// </summary>
public sealed class AdvancedSweepsView
{
    public const string HeaderLabel = "Chorus Line";
    public const string LanePrefix = "ASW Layer ";      // "ASW Layer N"

    /// <summary>
    /// Every row that BuildRows emits carries this section key, so the header, the legend, the
    /// layers and the valves all group under one section.
    /// </summary>
    public const string WaterSectionKey = "WATER | Notes";
    public const uint HeaderBlueArgb = 0xff005493;
    public const uint LayerBlueArgb = 0xff3c8dd8;
    public const uint ConflictArgb = 0xffd32f2f;                        // two sweeps in one place
    public const uint BlockedArgb = 0xff4a4a4a;                       // inside a gap, left idle
    /// <summary>
    /// LaneCount never drops below this, so a show with blocks on only one lane, or an Empty view,
    /// still shows three layer headers.
    /// </summary>
    public const int MinimumLanes = 3;

    /// <summary>
    /// LanePrefix, ValvePrefix and LegendLabel all start with "ASW ", which is why IsSweepsRow can
    /// recognise every child row with a single prefix test.
    /// </summary>
    public const string ValvePrefix = "ASW L";       // "ASW L1 S13"

    /// <summary>
    /// The vertical bands of a valve's position and valve-open graphs, separated by
    /// <see cref="SectionGap"/>.
    /// </summary>
    public static (double PositionY, double ValveY, double ValueHeight) ValveBands(double rowHeight)
    {
        // Worked example for a row height of 20: positionY is 39, valveY is 42, bottom is 57, and
        // the valve band is 15 high.
        double positionY = rowHeight * 2 - 1;
        double valveY = positionY + SectionGap;
        double bottom = rowHeight * 3 - 3;
        return (positionY, valveY, bottom - valveY);
    }

    /// <summary>
    /// A valve owns three rows that share one base label; these suffixes tell the second and third
    /// rows apart, and IsValveRow strips them so all three parse to the same lane and valve.
    /// </summary>
    private const string MovementContinuationSuffix = ".2";   // second row of the Movement rows
    private const string WaterRowSuffix = ".3";               // Valve Open row

    public const string LegendLabel = "ASW Legend";
    private const string LegendContinuationLabel = LegendLabel + ".2";

    /// <summary>
    /// The two movement rows plus the Valve Open row make up ValveRowSpan, which matches the three
    /// rows that BuildRows adds for each valve.
    /// </summary>
    public const int MovementRows = 2;
    public const int ValveRowSpan = 3;

    public const double SectionGap = 3;

    public const uint WaterOpenArgb = 0xff7fdbff;
    public const uint ValveRowArgb = 0xff18242e;

    public const uint HomeLineArgb = 0x55ffffff;

    /// <summary>
    /// The legend, layer and valve labels all pass through the shared "ASW " prefix test.
    /// </summary>
    public static bool IsSweepsRow(string label)
        => label == HeaderLabel || label.StartsWith("ASW ", StringComparison.Ordinal);

    public static bool IsHeaderRow(string label) => label == HeaderLabel;

    public static bool IsLaneRow(string label, out int lane)
    {
        lane = -1;
        if (!label.StartsWith(LanePrefix, StringComparison.Ordinal)) return false;
        // The parsed number is decremented to a zero-based lane, so "ASW Layer 1" gives lane 0 and
        // "ASW Layer 0" is rejected. When parsing fails, lane holds TryParse's value rather than
        // -1, so callers should read lane only after a true result.
        return int.TryParse(label.AsSpan(LanePrefix.Length), out lane) && --lane >= 0;
    }

    /// <summary>
    /// The lane is zero-based but the label is one-based: lane 1 with valve 13 gives "ASW L2 S13".
    /// </summary>
    public static string ValveRowLabel(int lane, int valve) => $"{ValvePrefix}{lane + 1} S{valve}";
    public static string ValveContinuationLabel(int lane, int valve) => ValveRowLabel(lane, valve) + MovementContinuationSuffix;
    public static string ValveWaterLabel(int lane, int valve) => ValveRowLabel(lane, valve) + WaterRowSuffix;

    /// <summary>
    /// The cheap suffix test runs first, and the full parse then confirms that the rest is a real
    /// valve label.
    /// </summary>
    public static bool IsValveContinuationRow(string label)
        => label.EndsWith(MovementContinuationSuffix, StringComparison.Ordinal) && IsValveRow(label, out _, out _);
    public static bool IsValveWaterRow(string label)
        => label.EndsWith(WaterRowSuffix, StringComparison.Ordinal) && IsValveRow(label, out _, out _);

    public static bool IsLegendRow(string label) =>
        label == LegendLabel || label == LegendContinuationLabel;

    public static bool IsLegendContinuationRow(string label) => label == LegendContinuationLabel;

    /// <summary>Rows inside a group strip that have no export binding.</summary>
    public static bool IsViewOnlyRow(string label) =>
        IsLegendRow(label) || IsValveRow(label, out _, out _);

    public static bool IsValveRow(string label, out int lane, out int valve)
    {
        lane = -1;
        valve = 0;
        if (!label.StartsWith(ValvePrefix, StringComparison.Ordinal)) return false;

        // "ASW L2 S18"
        var rest = label.AsSpan(ValvePrefix.Length);
        // Worked example: "ASW L2 S18.3" leaves "2 S18.3", with " S" at index 1. That gives layer
        // 2, and "18.3" becomes 18 once ".3" is stripped, so the result is lane 1, valve 18. An
        // index of zero or below means either no " S" or no layer digits.
        int s = rest.IndexOf(" S", StringComparison.Ordinal);
        if (s <= 0) return false;
        if (!int.TryParse(rest.Slice(0, s), out int layer) || layer < 1) return false;

        var v = rest.Slice(s + 2);
        if (v.EndsWith(MovementContinuationSuffix, StringComparison.Ordinal))
            v = v.Slice(0, v.Length - MovementContinuationSuffix.Length);
        else if (v.EndsWith(WaterRowSuffix, StringComparison.Ordinal))
            v = v.Slice(0, v.Length - WaterRowSuffix.Length);

        // The range 1 to 21 matches the 21 valves that BuildRows creates per layer, so a label
        // outside it is not a valve row.
        if (!int.TryParse(v, out valve) || valve is < 1 or > 21)
            return false;

        lane = layer - 1;
        return true;
    }

    /// <summary>
    /// The header and every layer start collapsed, not the children under them.
    /// </summary>
    public static IEnumerable<string> DefaultCollapsedGroups =>
        new[] { HeaderLabel }.Concat(Enumerable.Range(1, 21).Select(n => LanePrefix + n));

    /// <summary>
    /// The speed row's colour by the fraction of top speed a valve is moving at: blue while it
    /// is still, then cyan, green, yellow and orange up to red.
    /// </summary>
    public static uint SpeedArgb(double speedFraction)
    {
        // Each threshold is the exclusive upper bound of its step. A fraction of exactly 0.05
        // already takes the second colour, 0.30 falls in the fourth, and anything at or above
        // 0.75, including values over 1, takes the last.
        return speedFraction < 0.05 ? 0xff4c8dff : speedFraction < 0.15 ? 0xff22d3ee
            : speedFraction < 0.25 ? 0xff4ade80 : speedFraction < 0.40 ? 0xfffacc15
            : speedFraction < 0.75 ? 0xfffb923c : 0xffef4444;
    }

    /// <summary>
    /// Which step the colour above is on, as an index. The same thresholds; this exists so a
    /// test can assert the climb without reading the colour back out.
    /// </summary>
    public static int SpeedStep(double speedFraction)
    {
        // These thresholds must stay identical to SpeedArgb's, otherwise the step index and the
        // drawn colour disagree.
        return speedFraction < 0.05 ? 0 : speedFraction < 0.15 ? 1 : speedFraction < 0.25 ? 2
            : speedFraction < 0.40 ? 3 : speedFraction < 0.75 ? 4 : 5;
    }
    /// <summary>Six swatches, the same steps <see cref="SpeedArgb"/> uses.</summary>
    public const int SpeedSteps = 6;

    /// <summary>
    /// The visuals appear in the same order as the layout's entries. Lookups such as BlockOnValve
    /// return the first match in that order.
    /// </summary>
    public IReadOnlyList<SweepBlockVisual> Blocks => _visuals;
    public int LaneCount { get; }
    public bool HasBlocks => _visuals.Count > 0;

    // Each valve's trace is computed once and shared by the renderer, TraceScaleDegrees and
    // ValveTooltip.
    private readonly ConcurrentDictionary<(int Lane, int Valve), SweepValveTrace> _traces = new();

    /// <summary>The show's reset columns.</summary>
    public IReadOnlyList<int> ResetCols { get; private init; } = Array.Empty<int>();

    /// <summary>
    /// Every gap between blocks, in columns.
    /// </summary>
    public IReadOnlyList<(int Start, int End)> BlockedRanges { get; private init; } = Array.Empty<(int, int)>();
    /// <summary>
    /// The constructor fills this list with exactly one visual per layout entry, and it never
    /// changes afterwards.
    /// </summary>
    private readonly List<SweepBlockVisual> _visuals;
    /// <summary>The whole-show timeline, for hovering a valve's row. Null for <see cref="Empty"/>.</summary>
    private readonly AdvancedSweepsTimeline _timeline;

    /// <summary>
    /// Supplies the cell length in seconds, the degrees per position step and the top angular speed
    /// used by the trace, scale and tooltip maths.
    /// </summary>
    private readonly SweepCalibration _calibration;

    private AdvancedSweepsView(IReadOnlyList<LaneBlock> layout, SweepCalibration calibration, int totalCols,
        AdvancedSweepsTimeline timeline, IEnumerable<int>? resetCols = null)
    {
        _calibration = calibration;
        _timeline = timeline;
        // Lanes are zero-based, so blocks on lanes 0 and 4 give five lanes, while no blocks give
        // MinimumLanes.
        LaneCount = Math.Max(MinimumLanes, layout.Count == 0 ? 0 : layout.Max(l => l.Lane) + 1);

        var blocks = layout.Select(l => l.Block).ToList();
        // Keyed by block Id, so the same Id appearing twice in the layout makes ToDictionary
        // throw.
        var returnCells = layout.ToDictionary(l => l.Block.Id, l => l.ReturnCells);

        // Both blocks of every conflicting pair go into the set, so each one is drawn as bad and
        // its tooltip carries the conflict line.
        var conflicted = new HashSet<Guid>();
        // A block missing from the layout gets zero return cells from GetValueOrDefault.
        foreach (var c in AdvancedSweepsValidator.FindConflicts(blocks, b => returnCells.GetValueOrDefault(b.Id)))
        {
            conflicted.Add(c.First.Id);
            conflicted.Add(c.Second.Id);
        }

        // The planner receives the same reset columns as the layout and the timeline, so every
        // plan is checked against the same reset points.
        var plans = AdvancedSweepsPlanner.PlanAll(blocks, calibration, resetCols)
            .ToDictionary(p => p.Block.Id, p => p.Plan);

        BlockedRanges = AdvancedSweepsValidator.BlockedRanges(blocks);

        _visuals = layout.Select(l =>
        {
            var b = l.Block;
            // The short-circuit order matters. A conflicted block skips the lookup; otherwise a
            // missing plan or an invalid plan marks it bad. Running past the show's last column
            // marks it bad even when the plan is valid.
            bool bad = conflicted.Contains(b.Id) || !plans.TryGetValue(b.Id, out var plan)
                || !plan.IsValid || b.EndMomentCol > totalCols;
            // The drawn end includes any return cells: a block that ends at column 100 with 15
            // return cells reaches column 115.
            return new SweepBlockVisual(b, l.Lane, b.StartCol, b.EndCol,
                l.ReturnCells > 0 ? b.EndCol + l.ReturnCells : b.EndCol, l.HoldEndCol,
                SweepNames.EffectName(b.Effect),
                Tooltip(b, l.ReturnCells, plans.GetValueOrDefault(b.Id), conflicted.Contains(b.Id)), bad);
        }).ToList();
    }

    /// <summary>
    /// Built with a null timeline, so GetTrace returns an empty trace and ValveTooltip returns null
    /// instead of sampling it. It still has three lanes and no blocks.
    /// </summary>
    public static readonly AdvancedSweepsView Empty =
        new(Array.Empty<LaneBlock>(), SweepCalibration.Assumed, 0, timeline: null!);

    public static AdvancedSweepsView Build(Show? show, SweepCalibration calibration)
    {
        var sw = show?.AdvancedSweeps;
        // The same shared Empty instance comes back whether the show, its sweeps or their block
        // list is missing or empty.
        if (sw == null || sw.Blocks == null || sw.Blocks.Count == 0) return Empty;

        // The reset columns are computed once and given to the layout, the timeline, the planner
        // and ResetCols, so all four agree.
        var resets = AdvancedSweepsPlanner.ResetCols(show);
        return new AdvancedSweepsView(
            AdvancedSweepsLayers.Layout(sw.Blocks, calibration, show!.TotalCols, resets),
            calibration,
            show.TotalCols,
            new AdvancedSweepsTimeline(sw.Blocks, calibration, resets),
            resets)
        { ResetCols = resets };
    }

    public IReadOnlyList<DisplayRow> BuildRows(IReadOnlySet<string> collapsedGroups)
    {
        var rows = new List<DisplayRow>
        {
            new(HeaderLabel, DisplayRowKind.GroupHeader, 0, RowHeaderStyle.WaterBlue, HeaderLabel)
            { SectionKey = WaterSectionKey },
        };
        // A collapsed header hides everything beneath it, including the legend and the layer
        // headers.
        if (collapsedGroups.Contains(HeaderLabel)) return rows;

        // The legend appears only while at least one layer is expanded, because only valve rows
        // need it.
        if (Enumerable.Range(0, LaneCount).Any(l => !collapsedGroups.Contains(LanePrefix + (l + 1))))
        {
            // Both legend rows, not one: the legend takes two rows.
            rows.Add(new DisplayRow(LegendLabel, DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, HeaderLabel)
            { SectionKey = WaterSectionKey, DisplayLabel = "Legend" });
            rows.Add(new DisplayRow(LegendContinuationLabel, DisplayRowKind.GroupChild, 1,
                RowHeaderStyle.ChildGray, HeaderLabel)
            { SectionKey = WaterSectionKey, DisplayLabel = "" });
        }

        for (int lane = 0; lane < LaneCount; lane++)
        {
            string parent = LanePrefix + (lane + 1);
            // A layer's header row is added even when that layer is collapsed, so the layer can
            // still be expanded.
            rows.Add(new DisplayRow(parent, DisplayRowKind.GroupHeader, 1, RowHeaderStyle.WaterBlue, parent)
            { SectionKey = WaterSectionKey, DisplayLabel = $"Layer {lane + 1}" });
            if (collapsedGroups.Contains(parent)) continue;

            for (int valve = 1; valve <= 21; valve++)
            {
                string slot = SweepLayout.SlotOf(valve) switch
                {
                    SweepSlot.Left => "L",
                    SweepSlot.Center => "C",
                    _ => "R",
                };
                // Only the first of a valve's three rows carries the name. The continuation row is
                // blank, so the two movement rows read as one taller graph above the Valve Open
                // row.
                string child = $"S{valve} {slot}  Movement";
                rows.Add(new DisplayRow(ValveRowLabel(lane, valve), DisplayRowKind.GroupChild, 1,
                    RowHeaderStyle.ChildGray, parent)
                { SectionKey = WaterSectionKey, DisplayLabel = child });
                rows.Add(new DisplayRow(ValveContinuationLabel(lane, valve), DisplayRowKind.GroupChild, 1,
                    RowHeaderStyle.ChildGray, parent)
                { SectionKey = WaterSectionKey, DisplayLabel = "" });
                rows.Add(new DisplayRow(ValveWaterLabel(lane, valve), DisplayRowKind.GroupChild, 1,
                    RowHeaderStyle.ChildGray, parent)
                { SectionKey = WaterSectionKey, DisplayLabel = "Valve Open" });
            }
        }

        return rows;
    }

    /// <summary>
    /// Where a valve is, as the fraction <see cref="SweepLayout.HeightOf"/> maps to a point on
    /// its graph.
    /// </summary>
    public SweepValveTrace GetTrace(int lane, int valve)
    {
        // Only Empty has no timeline, and nothing is cached for it.
        if (_timeline == null) return SweepValveTrace.Empty;

        // GetOrAdd may run the factory more than once when calls race, but only one result is
        // stored. Nothing here clears the cache during this view's life.
        return _traces.GetOrAdd((lane, valve), key =>
        {
            var windows = BlocksInLane(key.Lane)
                .Where(v => v.Block.Valves.Contains(key.Valve))
                .Select(v =>
                {
                    // With a hold, the window stops one column before the hold end but never
                    // before the block's start: a start of 40 with a hold of 60 ends at 59, and a
                    // hold of 40 ends at 40. Without a hold, the window runs through the return
                    // cells.
                    int end = v.HoldEndCol is int hold ? Math.Max(v.StartCol, hold - 1) : v.ReturnEndCol;
                    return (Start: v.StartCol, End: end);
                })
                .ToList();

            // A valve that no block on this lane uses gets an empty trace without the timeline
            // being consulted.
            return windows.Count == 0
                ? SweepValveTrace.Empty
                : _timeline.TraceValve(key.Valve, windows, _calibration);
        });
    }

    /// <summary>
    /// The degrees the middle of a valve's position row stands for, outward each way: the widest
    /// angle its trace reaches, rounded up to a whole position and kept between 30 and 90.
    /// </summary>
    public double TraceScaleDegrees(int lane, int valve)
    {
        // A height of 0.5 is the centre line and 0 or 1 is the edge, so the distance from 0.5
        // times 180 gives degrees: a height of 0.75 is 45 degrees out.
        double widest = 0;
        foreach (var line in GetTrace(lane, valve).Lines)
            foreach (var p in line)
                widest = Math.Max(widest, Math.Abs(p.Height - 0.5) * 180);

        // Example with 15 degrees per position: a widest angle of 40 rounds up to 45. The small
        // epsilon keeps an exact 45 from drifting up to 60 through rounding noise. An empty trace
        // gives 0, which the clamp raises to 30.
        return Math.Clamp(
            Math.Ceiling(widest / _calibration.DegreesPerPosition - 1e-6) * _calibration.DegreesPerPosition,
            30,
            90);
    }

    /// <summary>
    /// A lifted nullable subtraction yields null when there is no hold, and the ?? then falls back
    /// to the return end. With a hold, the column range stops at HoldEndCol - 1, inclusive.
    /// </summary>
    public SweepBlockVisual? BlockOnValve(int lane, int valve, int col) =>
        _visuals.FirstOrDefault(v =>
            v.Lane == lane &&
            v.Block.Valves.Contains(valve) &&
            col >= v.StartCol && col <= (v.HoldEndCol - 1 ?? v.ReturnEndCol));

    /// <summary>
    /// The hover text for one cell on a valve's position row: what the valve is, where it
    /// stands, how fast it is moving, and whether water is open. The position is given as the
    /// nearest of 13.
    /// </summary>
    public string? ValveTooltip(int lane, int valve, int col)
    {
        if (_timeline == null) return null;
        var block = BlockOnValve(lane, valve, col);
        if (block == null) return null;

        // Sample time in seconds for this column. The next sample is taken half a cell later, so
        // speed is the change in angle over that half cell. With 0.1 s cells, angles of 10 and 12
        // give 2 / 0.05 = 40 degrees per second.
        double at = col * _calibration.CellSeconds;
        var now = _timeline.SampleValve(valve, at);
        var next = _timeline.SampleValve(valve, at + _calibration.CellSeconds / 2);
        double speed = Math.Abs(next.AngleDegrees - now.AngleDegrees) / (_calibration.CellSeconds / 2);
        // Zero degrees maps to position 7 of 13. With 15 degrees per position, +45 degrees gives 3
        // + 7 = 10. Math.Round rounds halves to the even neighbour.
        int position = (int)Math.Round(now.AngleDegrees / _calibration.DegreesPerPosition)
                     + 7;

        string place = SweepLayout.SlotOf(valve) switch
        {
            SweepSlot.Left => "left",
            SweepSlot.Center => "centre",
            _ => "right",
        };
        // Speeds under one degree per second read as standing still. The percentage of top speed
        // is capped at 100, and the angle is printed with an explicit sign.
        var lines = new List<string>
        {
            $"S{valve} ({place} of module {SweepLayout.ModuleOf(valve)}) on Layer {lane + 1}: {block.EffectName}",
            $"Position {position} of 13 "
                + $"({now.AngleDegrees:+0;-0;0} degrees; this row is drawn to +-{TraceScaleDegrees(lane, valve):0})",
            speed < 1 ? "Standing still"
                      : $"Moving at {speed:0} degrees per second ({Math.Min(100, speed / _calibration.MaxAngularSpeed * 100):0}% of top speed)",
            now.WaterOn ? "Water: open" : "Water: closed",
        };
        return string.Join("\n", lines);
    }

    public IEnumerable<SweepBlockVisual> BlocksInLane(int lane) =>
        _visuals.Where(v => v.Lane == lane);

    /// <summary>Whatever sweep is on any layer at this column - for the right-click menu.</summary>
    public SweepBlockVisual? BlockAtAnyLayer(int col) =>
        _visuals.Where(v => col >= v.StartCol && col <= v.EndCol)
                .OrderBy(v => v.Lane)
                .FirstOrDefault();

    /// <summary>
    /// Unlike BlockOnValve, this matches only up to EndCol, so return and hold columns do not
    /// count.
    /// </summary>
    public SweepBlockVisual? BlockAt(int lane, int col) =>
        _visuals.FirstOrDefault(v => v.Lane == lane && col >= v.StartCol && col <= v.EndCol);

    public static string Name(AdvancedSweepBlock b) => SweepNames.Name(b);

    public static string ValveText(ValveSet valves) => SweepNames.ValveText(valves);

    /// <summary>
    /// Ten cells make one second: 25 cells give "2.5 s".
    /// </summary>
    private static string Seconds(int cells) => $"{cells / 10.0:0.0} s";

    /// <summary>
    /// The clock at a column, as minutes, seconds and tenths, at 10 columns a second.
    /// </summary>
    private static string Clock(int col)
    {
        // Worked example: column 754 is 754 / 600 = 1 minute, 75 % 60 = 15 seconds and 4 tenths,
        // giving "01:15.4".
        int cells = col;
        return $"{cells / 600:00}:{cells / 10 % 60:00}.{cells % 10}";
    }

    /// <summary>
    /// Every tooltip starts with the effect name, then lists settings for the recognised effects,
    /// and ends with any warnings. An effect not handled below gets only its name and the warnings.
    /// </summary>
    private string Tooltip(AdvancedSweepBlock b, int returnCells, SweepPlan? plan, bool conflicted)
    {
        var lines = new List<string> { "Effect: " + SweepNames.EffectName(b.Effect) };

        if (b.Effect == SweepEffect.Legacy)
        {
            lines.Add("Group: " + SweepNames.GroupName(b.Valves));
            lines.Add("Motion: " + SweepNames.MotionName(b.Variant));
            lines.Add("Start At: " + SweepNames.StartAtName(b.Variant));
            lines.Add("Distance: " + SweepNames.DistanceName(b.Width));
            // LegTenths counts tenths of a second, so 35 reads as "3.5 s". The other effects
            // format it the same way.
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
        }
        else if (b.Effect == SweepEffect.Custom)
        {
            lines.Add("Modules: " + string.Join(", ", SweepModuleEffect.ModulesOf(b.Valves)));
            lines.Add("Motion: " + SweepNames.MotionName(b.Variant));
            lines.Add("Valves: " + SweepModuleEffect.SlotsText(SweepModuleEffect.SlotsOf(b.Valves)));
            lines.Add("Distance: " + SweepNames.DistanceName(b.Width));
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
        }
        else if (b.Effect == SweepEffect.TravelingSine)
        {
            lines.Add("Style: " + SweepFan.StyleName(SweepFan.StyleOf(b)));
            lines.Add("Direction: " + SweepSine.DirectionName(b.Variant));
            lines.Add("Distance: " + SweepNames.DistanceName(b.Width));
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
            lines.Add($"Spacing: {SweepSine.ValvesPerWave(b.Spacing):0.#} valves per wave");
            lines.Add("Water: " + (SweepSine.IsPulse(b.Variant) ? "Pulse" : "On"));
        }
        else if (b.Effect == SweepEffect.Fan)
        {
            lines.Add("Style: " + SweepFan.StyleName(SweepFan.StyleOf(b)));
            // Side-split fan variants have no direction, so that line is left out for them.
            if (!SweepFan.IsSideSplit(b.Variant))
                lines.Add("Direction: " + SweepFan.DirectionName(b.Variant));
            lines.Add($"Arms: {SweepFan.EffectiveArms(b)}");
            lines.Add("Cutoff: " + SweepFan.CutoffName(SweepFan.EffectiveCutoff(b)));
        }
        else if (b.Effect == SweepEffect.Wiggle)
        {
            lines.Add("Modules: " + string.Join(", ", SweepModuleEffect.ModulesOf(b.Valves)));
            lines.Add("Pop It: " + SweepWiggle.PatternName(b.Variant));
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
        }
        else if (b.Effect == SweepEffect.Swoop)
        {
            lines.Add("Modules: " + string.Join(", ", SweepModuleEffect.ModulesOf(b.Valves)));
            lines.Add("Movement: " + SweepSwoop.MovementName(b.Variant));
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
        }
        else if (b.Effect == SweepEffect.Pinwheel)
        {
            lines.Add("Modules: " + string.Join(", ", SweepModuleEffect.ModulesOf(b.Valves)));
            lines.Add("Direction: " + SweepPinwheel.DirectionName(b.Variant));
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
        }
        else if (b.Effect == SweepEffect.Cascade)
        {
            lines.Add("Modules: " + string.Join(", ", SweepModuleEffect.ModulesOf(b.Valves)));
            // Variants 0 to 2 have their own names; every other value, including negative ones,
            // reads as Split In.
            lines.Add("Direction: " + b.Variant switch
            {
                0 => "Left to Right",
                1 => "Right to Left",
                2 => "Split Out",
                _ => "Split In",
            });
            lines.Add($"Pause Before Fall: {b.PauseTenths / 10.0:0.0} s");
            lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
        }
        else if (b.Effect == SweepEffect.Formation)
        {
            // The formation tests run in order: Tilt, Single, Pop It, then Bloom. Ripple takes
            // whatever none of them claims, so a new formation must be tested before the final
            // else.
            if (SweepFormation.IsTilt(b.Variant))
            {
                lines.Add("Formation: Tilt");
                lines.Add("Group: " + SweepFormation.TiltGroupOf(b.Valves) switch
                {
                    TiltGroup.A => "A",
                    TiltGroup.B => "B",
                    TiltGroup.Even => "Even",
                    TiltGroup.Odd => "Odd",
                    _ => "Custom",
                });
                lines.Add("Tilt: " + SweepFormation.TiltText(b.Tilt));
                var pulse = SweepFormation.PulsateOf(b.Variant);
                lines.Add($"Pulsate: {pulse}");
                // Speed only matters while the tilt pulsates, so a non-pulsating tilt shows no
                // speed line.
                if (pulse != TiltPulsate.None)
                    lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
            }
            else if (SweepFormation.IsSingle(b.Variant))
            {
                lines.Add("Formation: Single");
                lines.Add("Valve: 11 (center)");
            }
            else if (SweepFormation.IsPopIt(b.Variant))
            {
                lines.Add("Formation: Pop It");
                lines.Add("Modules: " + string.Join(", ", SweepModuleEffect.ModulesOf(b.Valves)));
                lines.Add("Pattern: " + SweepFormation.PopPatternName(b.Variant));
                lines.Add($"Length: {b.Arms}");
                // Looping patterns show Pop as a percentage of ten times the value, so a Pop of 4
                // reads "40 %". Other patterns show the same field as a width.
                if (SweepFormation.PopLoops(SweepFormation.PopPatternOf(b.Variant)))
                    lines.Add($"Pop: {b.Pop * 10} %");
                else
                    lines.Add($"Width: {b.Pop}");
                lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
            }
            else if (SweepFormation.IsBloom(b.Variant))
            {
                lines.Add("Formation: Bloom");
                lines.Add("Valves: 7-15");
                lines.Add("Movement: " + SweepFormation.BloomMovementName(b.Variant));
                // A bloom that neither chases nor is an anthesis variant lists only its formation,
                // valves and movement.
                if (SweepFormation.BloomChases(b.Variant))
                {
                    lines.Add("Build: " + (SweepFormation.BloomHolds(b.Variant) ? "Hold" : "Loop"));
                    lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
                }
                else if (SweepFormation.IsAnthesis(b.Variant))
                {
                    lines.Add("Build: " + (b.Variant == 19 ? "Hold" : "Loop"));
                    lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
                }
            }
            else
            {
                // Last, and its own arm: a Ripple block is what is left over, not one decoded.
                lines.Add("Formation: Ripple");
                lines.Add("Direction: " + SweepFormation.DirectionName(SweepFormation.DirectionOf(b.Variant)));
                lines.Add("Spacing: " + SweepFormation.SpacingOf(b.Valves) switch
                {
                    RippleSpacing.All => "All",
                    RippleSpacing.Even => "Even",
                    RippleSpacing.Odd => "Odd",
                    _ => "Custom",
                });
                lines.Add($"Speed: {b.LegTenths / 10.0:0.0} s");
            }
        }

        // Warnings follow the settings. A block with no plan gets no plan text here, even though
        // the constructor still marks it bad.
        if (conflicted) lines.Add("It conflicts with another effect on the same sweeps.");
        if (plan is not null && !plan.IsValid) lines.AddRange(plan.Issues);
        return string.Join('\n', lines);
    }
}
