/*
 * The segments of an Idea Assist clip, cut by dividers (the columns where each later segment
 * begins): their inclusive column ranges, where a new divider may go, and how far one may move,
 * keeping every segment at least IdeaAssistRunner.MinSegmentCols long.
 */
using ZALNOLIN.Core.AiChoreography;

namespace ZALNOLIN.App.Dialogs;

internal static class IdeaSegments
{
    /// <summary>One inclusive (first, last) column range per segment, in order.</summary>
    public static List<(int, int)> Ranges(int first, int last, IReadOnlyList<int> dividers)
    {
        var ranges = new List<(int, int)>();
        for (int i = 0; i <= dividers.Count; i++)
            ranges.Add((i == 0 ? first : dividers[i - 1], i == dividers.Count ? last : dividers[i] - 1));
        return ranges;
    }

    public static bool CanAdd(int first, int last, IReadOnlyList<int> dividers) => Add(first, last, dividers) is not null;

    /// <summary>
    /// A new divider at the middle of the longest segment that can be halved, and the slot it goes
    /// in; null when the clip has all the segments its length allows.
    /// </summary>
    public static (int At, int Slot)? Add(int first, int last, IReadOnlyList<int> dividers)
    {
        if (dividers.Count + 1 >= IdeaAssistRunner.MaxSegmentsFor(last - first + 1)) return null;
        var ranges = Ranges(first, last, dividers);
        int slot = Enumerable.Range(0, ranges.Count).MaxBy(i => ranges[i].Item2 - ranges[i].Item1);
        var (from, to) = ranges[slot];
        if (to - from + 1 < 2 * IdeaAssistRunner.MinSegmentCols) return null;
        return ((from + to + 1) / 2, slot);
    }

    /// <summary>Divider index moved to col, kept so the segments on both sides stay long enough.</summary>
    public static int Clamp(int first, int last, IReadOnlyList<int> dividers, int index, int col)
    {
        int low = (index == 0 ? first : dividers[index - 1]) + IdeaAssistRunner.MinSegmentCols;
        int high = (index == dividers.Count - 1 ? last + 1 : dividers[index + 1]) - IdeaAssistRunner.MinSegmentCols;
        return Math.Clamp(col, low, Math.Max(low, high));
    }
}
