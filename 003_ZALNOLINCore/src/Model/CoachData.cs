/*
 * Holds a list of coach notes that can be changed but not replaced, and reports or clears their
 * highlight flags.
 */
namespace ZALNOLIN.Core.Model;

public sealed class CoachData
{
    public const string RowLabel = "Coach";
    public List<CoachNote> Notes { get; } = [];

    public bool IsEmpty => Notes.Count == 0;
    public bool HasHighlights => Notes.Any(n => n.Highlighted);
    public void ClearHighlights()
    {
        foreach (var n in Notes) n.Highlighted = false;
    }
}
