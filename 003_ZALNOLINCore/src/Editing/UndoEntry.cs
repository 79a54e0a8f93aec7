/*
 * Holds one undoable action: its type, description and time, the list of cell changes, and
 * optional before and after lists of advanced-sweep and wave-2 blocks. All properties are
 * init-only.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.Editing;

/// <summary>
/// One undoable action — the cell delta plus the before/after advanced-sweeps and
/// wave-2 states for their rows. The editor's undo/redo stacks hold entries of this type.
/// </summary>
public sealed class UndoEntry
{
    public required string Type { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyList<CellChange> Changes { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    /// <summary>
    /// The four block lists are optional, so an action that touches neither advanced sweeps nor
    /// wave-2 rows can leave them null.
    /// </summary>
    public IReadOnlyList<AdvancedSweepBlock>? SweepsBefore { get; init; }
    public IReadOnlyList<AdvancedSweepBlock>? SweepsAfter { get; init; }
    public IReadOnlyList<Wave2Block>? Wave2Before { get; init; }
    public IReadOnlyList<Wave2Block>? Wave2After { get; init; }
}
