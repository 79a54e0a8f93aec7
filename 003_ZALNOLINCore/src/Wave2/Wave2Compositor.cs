/*
 * Turns blocks, legacy commands and reset columns into per-valve transitions. It builds one list
 * of timed events, sorts it, and replays it against shared per-valve state. Block ops come from
 * Wave2Planner.Plan with times relative to the block's start, and any op or block end at or after
 * the next reset is dropped. During replay, unprotected blocks and legacy commands write a held
 * state, protected blocks add overlays that outrank it, and Settle records a transition only when
 * a valve's output changes.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>One command from a legacy track: a valve set on or off at a time.</summary>
public readonly record struct Wave2LegacyWrite(long Microseconds, int Valve, bool On);

/// <summary>
/// Mixes the blocks' shows, the legacy tracks' commands and the resets into each valve's
/// schedule of transitions, with the higher layer winning where blocks overlap.
/// </summary>
public static class Wave2Compositor
{
    /// <summary>
    /// Lays out every block's ops, the legacy commands and the resets on each valve.
    /// </summary>
    public static Wave2Timeline Compose(
        IEnumerable<Wave2Block> blocks,
        IEnumerable<Wave2LegacyWrite>? legacyWrites = null,
        IEnumerable<int>? resetCols = null)
    {
        // The reset columns as sorted times: at each one every valve is cleared.
        var resetTimes = (resetCols ?? Array.Empty<int>())
            .Select(col => ToMicroseconds(col / 10.0))
            .OrderBy(time => time)
            .ToList();

        // Legacy commands set the held state of their valve.
        var legacyEvents = (legacyWrites ?? Array.Empty<Wave2LegacyWrite>())
            .Select(w => new Event(w.Microseconds, EventClass.Legacy, 0, null,
                new Wave2Op(0, w.Valve, w.On ? Wave2OpKind.On : Wave2OpKind.Off)))
            .ToList();

        // Resets first, then the legacy commands, then each block's ops and end.
        var events = resetTimes.Select(t => new Event(t, EventClass.Reset, 0, null, default)).ToList();
        events.AddRange(legacyEvents);
        foreach (Wave2Block block in blocks)
        {
            // Columns become microseconds, so StartCol 10 is 1,000,000 and ReleaseCol 30 is
            // 3,000,000.
            long start = ToMicroseconds(block.StartCol / 10.0);
            long end = ToMicroseconds(block.ReleaseCol / 10.0);

            // A block's ops stop at the first reset after its start.
            long cap = resetTimes.FirstOrDefault(t => t > start, long.MaxValue);

            foreach (Wave2Op op in Wave2Planner.Plan(block))
            {
                // The op's offset is added in seconds and rounded once. For example, StartCol 10
                // with op.Seconds 0.25 gives 1,250,000.
                long time = ToMicroseconds(block.StartCol / 10.0 + op.Seconds);
                if (time >= cap) continue;
                events.Add(new Event(time, EventClass.Op, block.Layer, block, op));
            }

            // The block's end releases what it set, unless a reset comes first.
            if (end < cap) events.Add(new Event(end, EventClass.End, block.Layer, block, default));
        }

        // By time, then reset, end, legacy and op at the same instant, then by layer.
        events = events.OrderBy(e => e.Time).ThenBy(e => e.Class).ThenBy(e => e.Layer).ToList();

        // held is the state unprotected blocks and legacy commands leave on a valve; overlays
        // are what protected blocks set on it, and the highest layer among them wins.
        var held = new bool[Wave2Geometry.ValveCount];
        // Each valve holds at most one overlay per block, because an op removes that block's
        // earlier entry before adding a new one.
        var overlays = Enumerable.Range(0, Wave2Geometry.ValveCount).Select(_ => new List<(Wave2Block Block, bool Output)>()).ToArray();
        // Starts all false, which matches StateAt reporting false before a valve's first
        // transition.
        var output = new bool[Wave2Geometry.ValveCount];
        var timeline = new List<Wave2Transition>[Wave2Geometry.ValveCount];

        // Works out a valve's output and records a transition when it changes; a transition at
        // the same time replaces the one before it.
        void Settle(int valve, long time)
        {
            // The highest layer wins. Because the test is >=, a tie goes to whichever overlay was
            // added later.
            bool value = held[valve];
            if (overlays[valve].Count > 0)
            {
                var top = overlays[valve][0];
                foreach (var overlay in overlays[valve])
                    if (overlay.Block.Layer >= top.Block.Layer) top = overlay;
                value = top.Output;
            }

            if (value == output[valve]) return;
            output[valve] = value;
            var schedule = timeline[valve];
            // If the output changes twice at one instant, the earlier entry is removed. When that
            // leaves the schedule ending on the same value, nothing is added, so an off valve
            // switched on and then off at one instant gets no transition.
            if (schedule.Count > 0 && schedule[^1].Microseconds == time)
                schedule.RemoveAt(schedule.Count - 1);
            bool current = schedule.Count > 0 && schedule[^1].On;
            if (value == current) return;
            schedule.Add(new Wave2Transition(time, value));
        }

        for (int i = 0; i < timeline.Length; i++) timeline[i] = new List<Wave2Transition>();
        foreach (Event e in events)
        {
            switch (e.Class)
            {
                // Clearing the overlays as well means protected blocks that were active also stop
                // at the reset.
                case EventClass.Reset:
                    // Every valve off and every overlay gone.
                    for (int valve = 0; valve < held.Length; valve++)
                    {
                        held[valve] = false;
                        overlays[valve].Clear();
                        Settle(valve, e.Time);
                    }
                    continue;

                // Only the block's overlays are removed; held states written by an unprotected
                // block stay until another write changes them.
                case EventClass.End:
                    // The block's overlays go, and what lies beneath them shows again.
                    for (int valve = 0; valve < overlays.Length; valve++)
                        if (overlays[valve].RemoveAll(o => ReferenceEquals(o.Block, e.Block!)) > 0)
                            Settle(valve, e.Time);
                    continue;

                // A legacy command writes the held state just as an unprotected block does.
                case EventClass.Legacy:
                    held[e.Op.Valve] = e.Op.Kind == Wave2OpKind.On;
                    Settle(e.Op.Valve, e.Time);
                    continue;
            }
            // Only Op events reach this point, and those always carry a block.
            Wave2Op op = e.Op;
            int valve1 = op.Valve;
            if (e.Block!.Protection == Wave2Protection.Overwrite)
            {
                // An unprotected block sets the held state directly.
                held[valve1] = op.Kind == Wave2OpKind.On;
            }
            else
            {
                // The block's previous overlay on this valve is replaced. Leave removes it without
                // adding a new one, so lower layers or the held state show through.
                overlays[valve1].RemoveAll(o => ReferenceEquals(o.Block, e.Block));
                if (op.Kind != Wave2OpKind.Leave) overlays[valve1].Add((e.Block, op.Kind == Wave2OpKind.On));
            }
            Settle(valve1, e.Time);
        }

        return new Wave2Timeline(timeline);
    }

    /// <summary>
    /// ToMicroseconds rounds instead of truncating, so a product that lands just below a whole
    /// microsecond is not cut down by one.
    /// </summary>
    public const long MicrosecondsPerSecond = 1_000_000L;

    /// <summary>Seconds to microseconds, halves rounded away from zero.</summary>
    public static long ToMicroseconds(double seconds)
        => (long)Math.Round(seconds * MicrosecondsPerSecond, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Compose sorts by Class right after Time, so this declared order decides ties at one instant;
    /// reordering the members changes the output.
    /// </summary>
    private enum EventClass
    {
        Reset,      // first at its instant
        End,        // releases the block's overlays before a neighbour's ops at the same instant
        Legacy,     // a legacy track's command
        Op          // a block's op
    }

    /// <summary>
    /// Resets and legacy commands carry layer 0 and no block; only ops and ends carry their block.
    /// </summary>
    private readonly record struct Event(
        long Time,
        EventClass Class,
        int Layer,
        Wave2Block? Block,
        Wave2Op Op);
}
