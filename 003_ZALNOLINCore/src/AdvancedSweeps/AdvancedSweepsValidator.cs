/*
 * Detects clashes between sweep blocks, each covering an inclusive column range StartCol..EndCol
 * and holding a ValveSet. FindConflicts checks every pair and ConflictsFor checks one candidate
 * against the rest, both through Between. BusyValves and IsTargetSelectable tell which valves a
 * new run could still take, and OscillatingBlocker finds the first effect clash for a run.
 * BlockedRanges splits the columns at block boundaries to mark stretches with no headroom, and
 * every claim extent ends at EndCol through ClaimEndCol.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Validates sweep blocks. Empty list = valid. Every returned
/// conflict is shown the same way an overlap is.</summary>
public static class AdvancedSweepsValidator
{
    /// <summary>Last column a block claims.</summary>
    /// <param name="returnHomeCells">
    /// Accepted for callers; it does not change the extent: the claim ends where
    /// the block ends.
    /// </param>
    public static int ClaimEndCol(AdvancedSweepBlock block,
                                  Func<AdvancedSweepBlock, int>? returnHomeCells = null)
        => block.EndCol;

    /// <summary>Fan-vs-Oscillating exclusion note.</summary>
    public const string OscillatingNote =
        "an Oscillating effect cannot run at the same time as another kind of effect.";

    /// <summary>All conflicts between any two of the blocks.</summary>
    public static IReadOnlyList<SweepConflict> FindConflicts(
        IReadOnlyList<AdvancedSweepBlock> blocks,
        Func<AdvancedSweepBlock, int>? returnHomeCells = null)
    {
        var conflicts = new List<SweepConflict>();
        // Each unordered pair is compared once, with the lower index passed first, so n blocks
        // cost n(n-1)/2 checks and fewer than two blocks give an empty list.
        for (var i = 0; i < blocks.Count; i++)
            for (var j = i + 1; j < blocks.Count; j++)
            {
                var c = Between(blocks[i], blocks[j], returnHomeCells);
                if (c is not null) conflicts.Add(c);
            }
        return conflicts;
    }

    /// <summary>All conflicts caused by placing <paramref name="candidate"/> among
    /// <paramref name="existing"/> — the exact rule of <see cref="FindConflicts"/>,
    /// evaluated against every existing block other than the candidate itself.</summary>
    public static IReadOnlyList<SweepConflict> ConflictsFor(
        AdvancedSweepBlock candidate,
        IEnumerable<AdvancedSweepBlock> existing,
        Func<AdvancedSweepBlock, int>? returnHomeCells = null)
    {
        var conflicts = new List<SweepConflict>();
        foreach (var other in existing)
        {
            // Matching on Id lets the candidate already sit in existing without clashing with
            // itself; any other block carrying that Id is skipped too.
            if (other.Id == candidate.Id) continue;
            var c = Between(other, candidate, returnHomeCells);
            if (c is not null) conflicts.Add(c);
        }
        return conflicts;
    }

    /// <summary>Valves held by any existing block that overlaps a run.
    /// <paramref name="ignoreBlock"/> is left out.</summary>
    public static ValveSet BusyValves(IEnumerable<AdvancedSweepBlock> blocks,
                                      int startCol, int endCol,
                                      Guid? ignoreBlock = null,
                                      Func<AdvancedSweepBlock, int>? returnHomeCells = null)
    {
        var busy = ValveSet.Empty;
        foreach (var b in blocks)
        {
            // Skipping ignoreBlock keeps a block's own valves from counting against it; the
            // overlap test below is inclusive, so a block on 4..6 and a run on 6..10 share column
            // 6.
            if (ignoreBlock is { } id && b.Id == id) continue;
            // Overlap on the claim extent.
            if (b.StartCol <= endCol && ClaimEndCol(b, returnHomeCells) >= startCol)
                busy = busy.Union(b.Valves);
        }
        return busy;
    }

    /// <summary>Whether a target's valves can all be allocated given the busy set:
    /// the target has valves and none of them is busy.</summary>
    public static bool IsTargetSelectable(SweepTarget target, ValveSet busy)
        => !target.Valves.IsEmpty && !target.Valves.Overlaps(busy);

    /// <summary>True when exactly one of the two blocks is Oscillating.</summary>
    public static bool IsOscillatingExclusionPair(AdvancedSweepBlock a, AdvancedSweepBlock b)
        => (a.Effect == SweepEffect.Legacy) != (b.Effect == SweepEffect.Legacy);

    /// <summary>
    /// Valve sharing is checked first and wins, so a pair that both shares valves and mixes Legacy
    /// with another effect yields one conflict without OscillatingNote; an effect clash with no
    /// shared valves carries an empty shared set.
    /// </summary>
    private static SweepConflict? Between(AdvancedSweepBlock a, AdvancedSweepBlock b,
                                          Func<AdvancedSweepBlock, int>? returnHomeCells)
    {
        var shared = a.Valves.Intersect(b.Valves);
        var fanVsOsc = IsOscillatingExclusionPair(a, b);
        // Valve conflict is judged on the claim extent.
        if (!shared.IsEmpty)
        {
            // Overlap runs from the later start to the earlier end: blocks on 2..8 and 5..12
            // sharing valves conflict over 5..8, while 2..4 and 5..12 give start 5 above end 4 and
            // no valve conflict.
            var vsStart = Math.Max(a.StartCol, b.StartCol);
            var vsEnd = Math.Min(ClaimEndCol(a, returnHomeCells), ClaimEndCol(b, returnHomeCells));
            if (vsStart <= vsEnd)
                return new SweepConflict(a, b, shared, vsStart, vsEnd);
        }
        // Oscillating exclusion: work cells only.
        if (!fanVsOsc) return null;
        var oStart = Math.Max(a.StartCol, b.StartCol);
        var oEnd = Math.Min(a.EndCol, b.EndCol);
        return oStart <= oEnd ? new SweepConflict(a, b, shared, oStart, oEnd, OscillatingNote) : null;
    }

    /// <summary>The other block that makes <paramref name="effect"/> inadmissible on
    /// a run — mirrors the exclusion in <see cref="Between"/>. Null when
    /// the effect is admissible there.</summary>
    public static AdvancedSweepBlock? OscillatingBlocker(
        SweepEffect effect,
        IEnumerable<AdvancedSweepBlock> blocks,
        int startCol,
        int endCol,
        Func<AdvancedSweepBlock, int>? returnHomeCells = null)
    {
        // A block blocks the run when its Legacy status differs from the effect being placed and
        // its StartCol..EndCol overlaps startCol..endCol inclusively; only the first such block in
        // enumeration order is returned.
        var placingOscillating = effect == SweepEffect.Legacy;
        // Exclusion on the work extent.
        return blocks.FirstOrDefault(b =>
            (b.Effect == SweepEffect.Legacy) != placingOscillating &&
            b.StartCol <= endCol && b.EndCol >= startCol);
    }

    /// <summary>Maximal column ranges [from,to] between block boundaries where the
    /// blocks hosted there leave no room for another block: every valve busy, an
    /// Oscillating block with no spare Left/Right valve, or a Fan block with no
    /// whole group free. Judged over the claim extent.</summary>
    public static IReadOnlyList<(int From, int To)> BlockedRanges(
        IReadOnlyList<AdvancedSweepBlock> blocks,
        Func<AdvancedSweepBlock, int>? returnHomeCells = null)
    {
        var result = new List<(int From, int To)>();
        if (blocks.Count == 0) return result;
        // Hosting only changes at a block's StartCol or one past its claim end, so the hosting set
        // is constant between consecutive edges; blocks 0..4 and 3..9 give edges 0,3,5,10 and
        // segments 0..2, 3..4 and 5..9.
        var edges = blocks
            .SelectMany(b => new[] { b.StartCol, ClaimEndCol(b, returnHomeCells) + 1 })
            .Distinct().OrderBy(c => c).ToList();
        for (var i = 0; i + 1 < edges.Count; i++)
        {
            var from = edges[i];
            var to = edges[i + 1] - 1;
            // Testing the segment's first column is enough because of that constancy; segments in
            // gaps between blocks have no hosts and are skipped.
            var hosting = blocks.Where(b => b.StartCol <= from && ClaimEndCol(b, returnHomeCells) >= from)
                                .ToList();
            if (hosting.Count == 0) continue;
            var busy = hosting.Aggregate(ValveSet.Empty, (set, b) => set.Union(b.Valves));
            var fanHosted = hosting.Any(b => b.Effect == SweepEffect.Fan);
            var oscHosted = hosting.Any(b => b.Effect == SweepEffect.Legacy);
            // Fanning headroom: SOME whole group free, and spare Left/Right valves.
            var anyGroupFree = Enumerable.Range(1, 7)
                .Any(g => SweepLayout.GroupValves((SweepGroup)g).Intersect(busy).IsEmpty);
            // anyGroupFree asks whether any of groups 1 to 7 has no busy valve; spareLR is true
            // when at least one Left or Right slot valve is not busy.
            var spareLR = !SweepLayout.SlotValves(SweepSlot.Left | SweepSlot.Right).Except(busy).IsEmpty;
            var blocked = (busy == ValveSet.All) ||
                          (oscHosted && !spareLR) ||
                          (fanHosted && !anyGroupFree);
            if (!blocked) continue;
            // Adjacent blocked segments merge: if the last range ends at 4 and this segment starts
            // at 5, the last range is stretched to this segment's end instead of adding a new one.
            if (result.Count > 0 && result[^1].To + 1 == from)
                result[^1] = (result[^1].From, to);
            else result.Add((from, to));
        }
        return result;
    }
}
