/*
 * Grid edits as TimelineGridControl and MainWindow make them: a paste through ClipboardEngine,
 * a retime through RearrangeEditing.Shift and a water staircase cleanup, each recorded in
 * UndoHistory (raising Changed) and undone and redone there.
 */
using Xunit;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Tests;

public class EditingTests
{
    const string R1 = "Ring 1 -> A", R4 = "Ring 4 -> A";
    static readonly string[] Rows = [R1, R4];
    /// <summary>
    /// Treats every row as a water row for copy and paste.
    /// </summary>
    static ClipRowKind? Water(string _) => ClipRowKind.Water;

    [Fact]
    public void Undo_and_redo_replay_a_recorded_edit_and_raise_changed()
    {
        var show = new Show { TotalCols = 20 };
        var history = new UndoHistory(show);
        var changed = 0;
        history.Changed += () => changed++;
        var b = new ChangeSetBuilder(show);
        // Track comes before the edit, so the builder records the cell as absent, and Undo
        // restores it to that state.
        b.Track(R1, 3);
        show.GetOrCreateCell(R1, 3).Water = 2;
        history.Record("edit", "Set level", b.Build());

        history.Undo();
        Assert.Null(show.GetCell(R1, 3));
        history.Redo();
        Assert.Equal(2, show.GetCell(R1, 3)!.Water);
        // Changed fires once each for Record, Undo and Redo.
        Assert.Equal(3, changed);
    }

    [Fact]
    public void Copied_cells_paste_at_the_anchor_and_column_zero_is_blocked()
    {
        var show = new Show { TotalCols = 20 };
        show.GetOrCreateCell(R1, 2).Water = 3;
        var clip = ClipboardEngine.Copy(show, Rows, 0, 0, 2, 3, Water, Rows);

        var pasted = ClipboardEngine.Paste(show, clip, Rows, 1, 10, false, Water, null, null, Rows);
        // With the anchor at row index 1 and column 10, the copied R1 cell from column 2 lands on
        // R4 at column 10.
        Assert.Equal(3, show.GetCell(R4, 10)!.Water);
        Assert.NotEmpty(pasted.Changes);
        // Pasting with the anchor at column 0 is reported as blocked.
        Assert.True(ClipboardEngine.Paste(show, clip, Rows, 0, 0, false, Water).AnyBlocked);
    }

    [Fact]
    public void Rearrange_shifts_cells_in_scope_and_undo_puts_them_back()
    {
        var show = new Show { TotalCols = 20 };
        show.GetOrCreateCell(R1, 4).Water = 1;
        var history = new UndoHistory(show);
        var b = new ChangeSetBuilder(show);
        // Moves the water in column 4 by 3 columns, to column 7, and writes the change into the
        // builder so it can be undone.
        RearrangeEditing.Shift(show, 4, 4, 3, b, RetimeScope.Water);
        history.Record("rearrange", "Retime Water", b.Build());

        Assert.Equal(1, show.GetCell(R1, 7)!.Water);
        history.Undo();
        Assert.Equal(1, show.GetCell(R1, 4)!.Water);
        Assert.Null(show.GetCell(R1, 7));
    }

    [Fact]
    public void Ascending_water_staircase_collapses_to_its_end_level()
    {
        var show = new Show { TotalCols = 20 };
        // Levels 0, 1, 2 and 3 on columns 5 to 8 form an ascending staircase.
        for (var c = 5; c <= 8; c++) show.GetOrCreateCell(R1, c).Water = c - 5;

        var match = WaterStaircaseCleanup.FindNext(show, null, 0)!.Value;
        Assert.Equal((R1, 5, 8), (match.RowLabel, match.StartCol, match.EndCol));
        WaterStaircaseCleanup.Apply(show, match);
        // The run collapses into its end level 3 at its start column, and the steps after it are
        // removed.
        Assert.Equal(3, show.GetCell(R1, 5)!.Water);
        Assert.Null(show.GetCell(R1, 6));
    }
}
