/*
 * For each unit whose side is not None, gathers the ring notes on its A and B rows by column,
 * fills each kept row with the other row's notes at columns it lacks, then deletes the row that
 * was not chosen.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Applies each unit's RingSide to the round's own ring notes, in place: a
/// column-per-column copy between the unit's A-row and B-row notes, then the unwanted
/// row's ring notes are dropped.</summary>
public static class RingSides
{
    private const string SideA = " -> A";
    private const string SideB = " -> B";
    public static void Apply(List<WaterEvent> events,
        IReadOnlyDictionary<string, RingSide> sides)
    {
        foreach (var (unit, side) in sides)
        {
            if (side == RingSide.Auto) continue;
            var rowA = unit + SideA;
            var rowB = unit + SideB;
            // ToDictionary throws if one row holds two notes in the same column.
            var a = events.Where(e => e.Row == rowA).ToDictionary(e => e.Col);
            var b = events.Where(e => e.Row == rowB).ToDictionary(e => e.Col);
            if (a.Count == 0 && b.Count == 0) continue;
            // With A at columns {2,5} and B at {5,7}, side A adds column 7 to A at B's level,
            // keeps A's own level at column 5, then removes B.
            if (side == RingSide.A || side == RingSide.Both) Fill(rowA, a, b);
            if (side is RingSide.B or RingSide.Both) Fill(rowB, b, a);
            if (side == RingSide.A) events.RemoveAll(e => e.Row == rowB);
            if (side == RingSide.B) events.RemoveAll(e => e.Row == rowA);
        }

        void Fill(string row, Dictionary<int, WaterEvent> own,
            Dictionary<int, WaterEvent> other)
        {
            foreach (var (col, other_) in other)
                if (!own.ContainsKey(col)) events.Add(new WaterEvent(row, col, other_.Level));
        }
    }
}
