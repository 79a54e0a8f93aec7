/*
 * Keeps a capped undo history and a redo history for one show, where each entry holds grid cell
 * changes and, optionally, full before and after snapshots of sweep blocks and Wave2 blocks. Every
 * Record method pushes an entry, drops the oldest entry once more than 50 are held, clears the
 * redo list and raises Changed. Undo pops the newest entry, writes back each cell change's Before
 * value in reverse order, restores the before snapshots and moves the entry to the redo list. Redo
 * does the mirror image with After values in forward order. Both write directly into the Show
 * passed to the constructor.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.Editing;

/// <summary>
/// Composite (grid + sweep) change set: the grid CellChanges applied/reverted via
/// Show.Grid, plus optional complete sweep/grid-link and Wave2 snapshots. Snapshot
/// blocks are value copies (Clone), never live references.
/// </summary>
public sealed class UndoHistory
{
    /// <summary>
    /// Entries beyond this count are dropped from the front of the undo list. The redo list only
    /// receives entries popped by Undo and is cleared by every record, so together the two lists
    /// never exceed this count.
    /// </summary>
    public const int MaxEntries = 50;

    private readonly Show _show;
    private readonly List<UndoEntry> _undoStack = new();
    private readonly List<UndoEntry> _redoStack = new();

    public UndoHistory(Show show)
    {
        _show = show;
    }

    public IReadOnlyList<UndoEntry> UndoStack => _undoStack;
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    public event Action? Changed;

    public void Record(string type, string description, IReadOnlyList<CellChange> changes)
    {
        // An empty change list records nothing at all, so the redo list survives and Changed is
        // not raised.
        if (changes.Count == 0) return;
        _undoStack.Add(new UndoEntry { Type = type, Description = description, Changes = changes, Timestamp = DateTimeOffset.Now });
        if (_undoStack.Count > MaxEntries) _undoStack.RemoveAt(0);
        // A new edit invalidates redo, because the redone states no longer follow from the current
        // grid.
        _redoStack.Clear();
        Changed?.Invoke();
    }

    public void RecordSweeps(string type, string description,
        IReadOnlyList<AdvancedSweepBlock> before, IReadOnlyList<AdvancedSweepBlock> after,
        IReadOnlyList<CellChange>? cellChanges = null)
    {
        // Unlike Record, this pushes an entry even when no cells changed, since the sweep
        // snapshots alone define the edit. An empty array stands in for missing cell changes so
        // Undo and Redo simply loop over nothing.
        _undoStack.Add(new UndoEntry
        {
            Type = type, Description = description, Changes = cellChanges ?? Array.Empty<CellChange>(),
            Timestamp = DateTimeOffset.Now,
            SweepsBefore = before.Select(b => b.Clone()).ToList(),
            SweepsAfter = after.Select(b => b.Clone()).ToList()
        });
        if (_undoStack.Count > MaxEntries) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        Changed?.Invoke();
    }

    public void RecordWave2(string type, string description, IReadOnlyList<Wave2Block> before, IReadOnlyList<Wave2Block> after)
    {
        // The Wave2 entry leaves the sweep snapshots null, so Undo and Redo skip the sweep restore
        // and touch only Wave2 blocks.
        _undoStack.Add(new UndoEntry
        {
            Type = type, Description = description, Changes = Array.Empty<CellChange>(),
            Timestamp = DateTimeOffset.Now,
            Wave2Before = before.Select(b => b.Clone()).ToList(),
            Wave2After = after.Select(b => b.Clone()).ToList()
        });
        if (_undoStack.Count > MaxEntries) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        Changed?.Invoke();
    }

    /// <summary>Single history entry covering a cell edit together with its companion sweep and grid-link mutations.</summary>
    public void RecordCombined(string type, string description, IReadOnlyList<CellChange> cellChanges,
        IReadOnlyList<AdvancedSweepBlock> sweepsBefore, IReadOnlyList<AdvancedSweepBlock> sweepsAfter,
        IReadOnlyList<Wave2Block> wave2Before, IReadOnlyList<Wave2Block> wave2After)
    {
        _undoStack.Add(new UndoEntry
        {
            Type = type, Description = description, Changes = cellChanges,
            Timestamp = DateTimeOffset.Now,
            SweepsBefore = sweepsBefore.Select(b => b.Clone()).ToList(),
            SweepsAfter = sweepsAfter.Select(b => b.Clone()).ToList(),
            Wave2Before = wave2Before.Select(b => b.Clone()).ToList(),
            Wave2After = wave2After.Select(b => b.Clone()).ToList()
        });
        if (_undoStack.Count > MaxEntries) _undoStack.RemoveAt(0);
        _redoStack.Clear();
        Changed?.Invoke();
    }

    public UndoEntry? Undo()
    {
        if (_undoStack.Count == 0) return null;
        var entry = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // Reverse order matters when one entry holds several changes to the same cell. The
        // earliest change's Before is written last, which leaves the cell exactly as it was before
        // the whole edit.
        for (int i = entry.Changes.Count - 1; i >= 0; i--)
            Apply(entry.Changes[i], useBefore: true);
        // A null snapshot means the entry never touched that layer, so the layer is left as it is.
        if (entry.SweepsBefore is not null) AdvancedSweepsEditing.Restore(_show, entry.SweepsBefore);
        if (entry.Wave2Before is not null) Wave2Editing.Restore(_show, entry.Wave2Before);
        _redoStack.Add(entry);
        Changed?.Invoke();
        return entry;
    }

    public UndoEntry? Redo()
    {
        if (_redoStack.Count == 0) return null;
        var entry = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        foreach (var c in entry.Changes)
            Apply(c, useBefore: false);
        if (entry.SweepsAfter is not null) AdvancedSweepsEditing.Restore(_show, entry.SweepsAfter);
        if (entry.Wave2After is not null) Wave2Editing.Restore(_show, entry.Wave2After);
        _undoStack.Add(entry);
        Changed?.Invoke();
        return entry;
    }

    private void Apply(CellChange change, bool useBefore)
    {
        // A null value means the cell did not exist on that side of the change, so it is removed.
        // If the row is missing, there is nothing to remove.
        var value = useBefore ? change.Before : change.After;
        if (value is null)
        {
            if (_show.Grid.TryGetValue(change.RowLabel, out var row))
                row.Remove(change.Col);
            return;
        }
        if (!_show.Grid.TryGetValue(change.RowLabel, out var targetRow))
        {
            // A row is created on demand when the value being restored belongs to a row that has
            // since disappeared from the grid.
            targetRow = [];
            _show.Grid[change.RowLabel] = targetRow;
        }
        // A clone is written so that later edits to the live cell leave the stored value
        // untouched, and the entry can be undone and redone again.
        targetRow[change.Col] = value.Clone();
    }
}
