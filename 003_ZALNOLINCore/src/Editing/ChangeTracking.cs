/*
 * Records cell edits as before/after pairs. Track clones a cell's current state ahead of an edit,
 * and Build later clones the same cells again to pair each snapshot with its result.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>One tracked cell mutation (before/after clone).</summary>
public sealed record CellChange(string RowLabel, int Col, CellData Before, CellData After);

/// <summary>Snapshot cells before mutation, then build the change list after.</summary>
public sealed class ChangeSetBuilder
{
    private readonly Show _show;
    private readonly List<(string Row, int Col, CellData? Before)> _pending = new();

    public ChangeSetBuilder(Show show) => _show = show;

    public void Track(string rowLabel, int col)
    {
        // A cell that does not exist yet is recorded as null; cloning keeps the snapshot unchanged
        // by the edit.
        var before = _show.GetCell(rowLabel, col)?.Clone();
        _pending.Add((rowLabel, col, before));
    }

    public List<CellChange> Build()
    {
        var list = new List<CellChange>(_pending.Count);
        foreach (var (row, col, before) in _pending)
        {
            // Read when Build runs, so Build must follow all mutations; tracking a cell twice
            // gives two entries.
            var after = _show.GetCell(row, col)?.Clone();
            list.Add(new CellChange(row, col, before, after));
        }
        return list;
    }
}
