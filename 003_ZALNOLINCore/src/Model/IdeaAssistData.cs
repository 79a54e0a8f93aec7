/*
 * Keeps assist bookkeeping keyed by (string, int) cell keys or by block Guids, along with runs,
 * settled sets, quarter maps, placeholder spans and merged step regions.
 */
namespace ZALNOLIN.Core.Model;

public sealed class IdeaAssistData
{
    public Dictionary<(string, int), int> Cells { get; } = new();
    public Dictionary<Guid, int> Blocks { get; } = new();
    public Dictionary<(string, int), int> AiCells { get; } = new();
    public Dictionary<Guid, int> AiBlocks { get; } = new();
    public List<(int First, int Last, long Index)> Runs { get; } = new();
    public HashSet<(string, int)> SettledCells { get; } = new();
    public HashSet<Guid> SettledBlocks { get; } = new();
    public Dictionary<(string, int), int> CellQuarters { get; } = new();
    public Dictionary<Guid, int> BlockQuarters { get; } = new();
    public List<(int First, int Last)> PlaceholderSpans { get; } = new();
    /// <summary>Step ranges to merge; adding a range sorts them and joins
    /// overlapping or adjacent ones.</summary>
    public List<(int First, int Last)> Regions { get; } = new();
    /// <summary>
    /// For example, with (1,3) stored, adding (4,6) gives (1,6) because 4 is at most 3 + 1; adding
    /// (8,9) then stays separate because 8 exceeds 6 + 1.
    /// </summary>
    public void AddRegion(int first, int last)
    {
        Regions.Add((first, last));
        Regions.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var merged = new List<(int, int)>();
        foreach (var r in Regions)
        {
            if (merged.Count > 0 && r.Item1 <= merged[^1].Item2 + 1)
                merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, r.Item2));
            else
                merged.Add(r);
        }
        Regions.Clear();
        Regions.AddRange(merged);
    }
    /// <summary>
    /// Only the two cell maps, the two block maps and placeholder spans count here; runs, regions,
    /// quarter maps and settled sets do not.
    /// </summary>
    public bool IsEmpty => Cells.Count == 0 && Blocks.Count == 0
        && AiCells.Count == 0 && AiBlocks.Count == 0
        && PlaceholderSpans.Count == 0;
}
