/*
 * Edits the show's list of Wave 2.0 blocks in place. It snapshots and restores copies for undo,
 * reports which block or layer occupies a column span, places or replaces a block after checking
 * it against its layer, and deletes blocks by id. Overlap tests use OccupiedEndCol, so the cells a
 * block needs after its end count as taken. The show's Wave2 data is dropped whenever the list
 * becomes empty and recreated on the next insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Wave2;

/// <summary>Result of an edit that the model is allowed to refuse.</summary>
public sealed record Wave2EditResult(bool Ok, string? Reason, Wave2Block? Block)
{
    /// <summary>
    /// A refusal never carries a block.
    /// </summary>
    public static Wave2EditResult Refused(string reason) => new(false, reason, null);
}

/// <summary>T017/T019: placing, replacing and lifting Wave 2.0 effects on the shared grid.
/// An edit is undone by restoring a snapshot: this class only mutates.</summary>
public static class Wave2Editing
{
    /// <summary>
    /// Clones each block so later edits to the show cannot change the snapshot. A show with no
    /// Wave2 data gives an empty list.
    /// </summary>
    public static List<Wave2Block> Snapshot(Show show) =>
        show.Wave2?.Blocks.Select(b => b.Clone()).ToList() ?? new();

    /// <summary>Replaces the blocks, removing the Wave2 data entirely when empty so a song
    /// with nothing in it looks the same as one that never had any.</summary>
    public static void Restore(Show show, IEnumerable<Wave2Block> blocks)
    {
        // Clones again, so the snapshot passed in stays usable for another restore.
        var list = blocks.Select(b => b.Clone()).ToList();
        if (list.Count == 0) show.Wave2 = null;
        else (show.Wave2 ??= new Wave2Data()).Blocks = list;
    }

    /// <summary>The block occupying a cell on a layer, including the cells the block
    /// needs after it.</summary>
    public static Wave2Block? BlockAt(Show show, int layer, int col) =>
        show.Wave2?.Blocks.FirstOrDefault(b => b.Layer == layer && col >= b.StartCol && col <= b.OccupiedEndCol);

    /// <summary>The first layer with nothing on it anywhere in the column range.</summary>
    public static int FirstFreeLayer(Show show, int startCol, int endCol, Guid? ignore = null)
    {
        // Layers are tried from 1 to 3; a result of 0 means every layer is busy somewhere in the
        // span.
        for (var layer = 1; layer <= 3; layer++)
            if (IsFree(show, layer, startCol, endCol, ignore)) return layer;
        return 0;
    }

    /// <summary>
    /// Both ends are inclusive, so a block from 10 to 12 clashes with a span starting at 12.
    /// Passing a block's own id as ignore checks it against its new position without clashing with
    /// itself.
    /// </summary>
    public static bool IsFree(Show show, int layer, int startCol, int endCol, Guid? ignore = null) =>
        !(show.Wave2?.Blocks.Any(b => b.Layer == layer && b.Id != ignore
                                      && b.StartCol <= endCol && b.OccupiedEndCol >= startCol) ?? false);

    /// <summary>Places or replaces a block, refusing one that overlaps another block on its
    /// layer or runs past the end of the song.</summary>
    public static Wave2EditResult Upsert(Show show, Wave2Block block)
    {
        var errors = block.Validate();
        if (errors.Count > 0) return Wave2EditResult.Refused(errors[0]);
        // A ReleaseCol equal to TotalCols is accepted; only a release beyond it is refused.
        if (block.ReleaseCol > show.TotalCols)
            return Wave2EditResult.Refused(block.TailCells > 0
                ? "A Wave needs a second after the selection, and that runs past the end of the song."
                : "That runs past the end of the song.");

        // The same inclusive overlap test as IsFree, skipping the block's own id so a replacement
        // does not clash with its old copy.
        var clash = show.Wave2?.Blocks.FirstOrDefault(b =>
            b.Layer == block.Layer && b.Id != block.Id
            && b.StartCol <= block.OccupiedEndCol && b.OccupiedEndCol >= block.StartCol);
        if (clash != null)
            return Wave2EditResult.Refused(
                $"Layer {block.Layer} already has {Wave2EffectTraits.DisplayName(clash.Effect)} in those cells" +
                (block.TailCells > 0 ? " (a Wave needs the second after the selection too)" : "") + ".");

        var wave2 = show.Wave2 ??= new Wave2Data();
        var index = wave2.Blocks.FindIndex(b => b.Id == block.Id);
        // The show stores a clone, so later changes to the caller's block do not reach the show.
        // The result returns the stored copy.
        var placed = block.Clone();
        // A replacement keeps its place in the list.
        if (index >= 0) wave2.Blocks[index] = placed;
        else wave2.Blocks.Add(placed);
        return new Wave2EditResult(true, null, placed);
    }

    public static bool Delete(Show show, Guid id)
    {
        var wave2 = show.Wave2;
        if (wave2 == null) return false;
        // Removes every block with that id.
        var removed = wave2.Blocks.RemoveAll(b => b.Id == id) > 0;
        // Drops the data once it is empty, as Restore does.
        if (removed && wave2.Blocks.Count == 0) show.Wave2 = null;
        return removed;
    }

    /// <summary>Reset Fountain cells on the song's grid, which end every Wave 2.0 effect
    /// (099-000 clears them all).</summary>
    public static IReadOnlyList<int> ResetCols(Show show) =>
        show.Grid.TryGetValue("Reset Fountain", out var cells)
            ? cells.Where(c => c.Value.Reset).Select(c => c.Key).OrderBy(c => c).ToList()
            : new List<int>();
}
