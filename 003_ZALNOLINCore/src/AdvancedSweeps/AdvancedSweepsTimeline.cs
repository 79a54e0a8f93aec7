/*
 * Turns placed sweep blocks into per-valve lists of timed segments and answers queries against
 * them. The constructor plans the blocks, then walks the reset columns in ascending order. At each
 * reset it finds where every moved valve stands, adds a return-to-zero segment, and pushes back
 * blocks that would start during the longest return. Only after all resets are settled are the
 * planned segments added, at their final start times. SampleValve and Sample read those sorted
 * lists, TraceValve samples them over column spans, and Signature hashes the inputs without
 * building a timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>The planned blocks together with the valve timelines they leave behind; immutable once built.</summary>
public sealed class AdvancedSweepsTimeline
{
    private const int ValveCount = 21;

    private readonly record struct Segment(double StartSeconds, int Kind, ValveMotion Motion);   // Kind 0 = return to zero at a reset, 1 = planned move

    /// <summary>
    /// One list per valve, at index valve - 1; during construction it holds only reset returns, and
    /// the planned segments are appended and sorted at the end.
    /// </summary>
    private readonly List<Segment>[] _perValve = new List<Segment>[ValveCount];

    public IReadOnlyList<PlannedBlock> Planned { get; }
    public bool HasBlocks => Planned.Count > 0;

    public AdvancedSweepsTimeline(
        IEnumerable<AdvancedSweepBlock> blocks,
        SweepCalibration calibration,
        IEnumerable<int>? resetCols = null)
    {
        // Duplicates are dropped and columns sorted so each reset is handled once, and shifts from
        // earlier resets are in place before later ones are examined.
        var resets = (resetCols ?? Array.Empty<int>()).Distinct().OrderBy(c => c).ToList();
        Planned = AdvancedSweepsPlanner.PlanAll(blocks, calibration, resets);

        // At every reset each valve that has moved swings back to zero at full speed; any block due
        // to start while that return is still running is pushed back until it has finished.
        var entries = Planned.Where(p => p.Plan.IsValid)
                              .Select(p => (t: p.Block.StartCol * calibration.CellSeconds, p.Plan)).ToList();
        // Extra delay in seconds per entry, parallel to entries; the reset loop sets it and every
        // BuildSegments call reads it.
        var shifts = new double[entries.Count];

        for (var i = 0; i < ValveCount; i++)
            _perValve[i] = new List<Segment>();

        // Builds fresh per-valve lists from the entries at their current shifted starts; with a
        // limit, only blocks starting before it are included, so a reset sees just what came
        // before it. Valve numbers are 1-based.
        List<Segment>[] BuildSegments(double? limit)
        {
            var segments = new List<Segment>[ValveCount];
            for (var i = 0; i < segments.Length; i++)
                segments[i] = new List<Segment>();

            for (var i = 0; i < entries.Count; i++)
            {
                var st = entries[i].t + shifts[i];
                if (limit is { } l && st >= l) continue;   // starts at or after the limit - not part of this set

                foreach (var (valveNumber, motion) in entries[i].Plan.Valves)
                {
                    // A pre-move gets its own segment that ends exactly at the block's start and
                    // turns the valve from FromAngle to ToAngle with water off; it moves along
                    // with any shift of the block.
                    if (entries[i].Plan.PreMoves.TryGetValue(valveNumber, out var pre))
                        segments[valveNumber - 1].Add(new Segment(st - pre.LeadSeconds, 1, new ValveMotion
                        {
                            Angle = { new Keyframe(0.0, pre.FromAngle), new Keyframe(pre.LeadSeconds, pre.ToAngle) },
                            Water = { new WaterStep(0.0, false) }
                        }));

                    segments[valveNumber - 1].Add(new Segment(st, 1, motion));
                }
            }

            return segments;
        }

        foreach (var resetSeconds in resets)
        {
            var seconds = resetSeconds * calibration.CellSeconds;
            // Rebuilt for each reset so that shifts made at earlier resets are counted.
            var before = BuildSegments(seconds);
            var resetMotion = new ValveMotion[ValveCount];
            var resetMax = 0.0;

            for (var i = 0; i < ValveCount; i++)
            {
                // Everything this valve has been given before the reset: planned moves plus earlier returns.
                var activeBlocks = before[i].Concat(_perValve[i].Where(g => g.StartSeconds < seconds)).ToList();
                // A valve nothing has touched gets no return segment and keeps its zero default.
                if (activeBlocks.Count == 0)
                    continue;
                // The latest-starting segment governs; at equal starts Kind 1 sorts last, so a
                // planned move wins over a return.
                var last = activeBlocks.Where(g => g.StartSeconds < seconds + 1e-12)
                                       .OrderBy(g => g.StartSeconds).ThenBy(g => g.Kind).Last();
                var here = last.Motion.AngleAt(seconds - last.StartSeconds);
                var backSeconds = Math.Abs(here) / calibration.MaxAngularSpeed;   // time to swing back to zero at full speed
                var motion = new ValveMotion();
                motion.Angle.Add(new Keyframe(0.0, here));
                // A valve already at zero gets a single keyframe, which still turns its water off
                // from the reset on.
                if (backSeconds > 1e-12)
                    motion.Angle.Add(new Keyframe(backSeconds, 0.0));
                motion.Water.Add(new WaterStep(0.0, false));
                // Example: valves at 45 and -30 degrees with MaxAngularSpeed 90 need 0.5 s and
                // about 0.33 s, so resetMax is 0.5.
                resetMax = Math.Max(resetMax, backSeconds);
                resetMotion[i] = motion;
            }

            for (var i = 0; i < ValveCount; i++)
                if (resetMotion[i] is { } m)
                    _perValve[i].Add(new Segment(seconds, 0, m));

            for (var i = 0; i < entries.Count; i++)
            {
                var st = entries[i].t + shifts[i];
                // Blocks starting inside the window from the reset to reset + resetMax move to its
                // end. The shift is measured from the unshifted start, so it replaces any earlier
                // shift. The 1e-9 tolerance leaves a block starting right at the end unmoved.
                if (st >= seconds && st < seconds + resetMax - 1e-9)
                    shifts[i] = seconds + resetMax - entries[i].t;
            }
        }

        var planned = BuildSegments(null);

        for (var i = 0; i < ValveCount; i++)
        {
            _perValve[i].AddRange(planned[i]);
            // At equal starts returns sort before planned moves, so SampleValve, which takes the
            // last segment already started, plays the planned move.
            _perValve[i].Sort((a, b) => a.StartSeconds == b.StartSeconds ? a.Kind.CompareTo(b.Kind) : a.StartSeconds.CompareTo(b.StartSeconds));
        }
    }

    /// <summary>Fills <paramref name="states"/> with every valve's state at <paramref name="seconds"/>;
    /// index i holds valve i + 1.</summary>
    public void Sample(double seconds, SweepValveState[] states)
    {
        // states must hold at least 21 slots.
        for (var i = 0; i < ValveCount; i++)
            states[i] = SampleValve(i + 1, seconds);
    }

    /// <inheritdoc cref="Sample(double,ZALNOLIN.Core.AdvancedSweeps.SweepValveState[])"/>
    public SweepValveState[] Sample(double seconds)
    {
        var states = new SweepValveState[ValveCount];
        Sample(seconds, states);
        return states;
    }

    public SweepValveState SampleValve(int valve, double seconds)
    {
        // valve is 1-based; a value outside 1 to 21 makes this index throw.
        var list = _perValve[valve - 1];
        // Scanning from the end finds the latest segment already started; its motion keeps playing
        // until a later segment begins. Before any segment the valve reads 0 degrees with water
        // off.
        for (var i = list.Count - 1; i >= 0; i--)
            if (list[i].StartSeconds <= seconds)
            {
                var t = seconds - list[i].StartSeconds;
                var m = list[i].Motion;
                return new SweepValveState(m.AngleAt(t), m.WaterAt(t));
            }
        return new SweepValveState(0, false);
    }

    /// <summary>A fingerprint of everything that can change a planned timeline - the blocks' settings
    /// plus the reset markers - so a caller can tell it needs to re-plan without holding (or diffing)
    /// the whole block list. Same inputs, same fingerprint.</summary>
    public static int Signature(IEnumerable<AdvancedSweepBlock> blocks, IEnumerable<int>? resetCols = null)
    {
        // HashCode is seeded randomly per process, so fingerprints compare only within one run.
        // Block order and reset order both change the result, since resets are neither sorted nor
        // deduplicated here.
        var hash = new HashCode();
        foreach (var b in blocks)
        {
            hash.Add(b.Id);
            hash.Add((int)b.Effect);
            hash.Add(b.Variant);
            hash.Add(b.StartCol);
            hash.Add(b.EndCol);
            hash.Add((int)b.Width);
            hash.Add(b.LegTenths);
            hash.Add(b.Position);
            hash.Add(b.DrawOn);
            hash.Add(b.Tilt);
            hash.Add(b.PauseTenths);
            hash.Add(b.Arms);
            hash.Add(b.Cutoff);
            hash.Add(b.Spacing);
            hash.Add(b.Pop);
            foreach (var t in b.Targets)
                hash.Add(t.Data);
        }

        foreach (var c in resetCols ?? Array.Empty<int>())
            hash.Add(-c - 1);

        return hash.ToHashCode();
    }

    public SweepValveTrace TraceValve(int valve, IEnumerable<(int Start, int End)> spans, SweepCalibration calibration, double stepCols = 0.5)
    {
        // Steps below 0.05 columns are raised to 0.05 so the loop always advances.
        var step = Math.Max(0.05, stepCols);
        var traces = new List<IReadOnlyList<SweepTracePoint>>();
        var waterSpans = new List<(double Start, double End)>();

        foreach (var (start, end) in spans.OrderBy(s => s.Start))
        {
            if (end < start) continue;

            // Sampling runs to the end of the span's last column. Example: span 2-3 with step 0.5
            // samples columns 2, 2.5, 3, 3.5 and 4.
            var last = end + 1d;
            var points = new List<(double Column, double Angle)>();
            double? waterFrom = null;

            for (double col = start; ; col += step)
            {
                if (col > last) col = last;   // the last sample lands exactly on the end

                var state = SampleValve(valve, col * calibration.CellSeconds);
                points.Add((col, state.AngleDegrees));

                // A water run opens at the first wet sample and closes at the first dry one; a run
                // still open at the span's end closes at last. Runs from all spans go into one
                // list.
                if (state.WaterOn)
                    waterFrom ??= col;
                else if (waterFrom is { } on)
                {
                    waterSpans.Add((on, col));
                    waterFrom = null;
                }

                if (col >= last) break;
            }

            if (waterFrom is { } onAtEnd)
                waterSpans.Add((onAtEnd, last));

            var sampled = new List<SweepTracePoint>(points.Count);
            for (var i = 0; i < points.Count; i++)
            {
                var speed = 0.0;
                if (i > 0)
                {
                    var dt = (points[i].Column - points[i - 1].Column) * calibration.CellSeconds;
                    if (dt > 1e-9)
                        speed = Math.Abs(points[i].Angle - points[i - 1].Angle) / dt / calibration.MaxAngularSpeed;
                }

                // Angles from -90 to 90 map onto 0 to 1, so 0 degrees becomes 0.5; anything beyond
                // is clamped.
                sampled.Add(new SweepTracePoint(
                    points[i].Column,
                    Math.Clamp((points[i].Angle + 90.0) / 180.0, 0.0, 1.0),
                    Math.Clamp(speed, 0.0, 1.0)));
            }

            // The first point has no predecessor, so it borrows the second point's speed.
            if (sampled.Count > 1)
                sampled[0] = sampled[0] with { Speed = sampled[1].Speed };

            traces.Add(sampled);
        }

        return new SweepValveTrace(traces, waterSpans);
    }
}
