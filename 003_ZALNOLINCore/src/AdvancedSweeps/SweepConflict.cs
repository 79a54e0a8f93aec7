/*
 * Records one clash between two sweep blocks: the valves both use and the column range where both
 * apply, with an optional note for other reasons. ToString turns it into a readable message.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>Two blocks that ask for the same valve to be turned at the same audio position.</summary>
/// <param name="First">The first of the two blocks.</param>
/// <param name="Second">The second block, which overlaps the first.</param>
/// <param name="SharedValves">The valves both blocks route to.</param>
/// <param name="OverlapStartCol">First column where both blocks are in force.</param>
/// <param name="OverlapEndCol">Last column where both blocks are in force.</param>
/// <param name="Note">Why this conflicts, if not the usual "same valve, same time".</param>
public sealed record SweepConflict(
    AdvancedSweepBlock First,
    AdvancedSweepBlock Second,
    ValveSet SharedValves,
    int OverlapStartCol,
    int OverlapEndCol,
    string? Note = null)
{
    /// <summary>
    /// With a Note, the message gives that reason instead of the shared valves and overlap columns;
    /// both forms name each block's effect and cell range.
    /// </summary>
    public override string ToString() =>
        Note is not null
            ? $"{First.Effect} (cells {First.StartCol}-{First.EndCol}) and {Second.Effect} (cells {Second.StartCol}-{Second.EndCol}): {Note}"
            : $"{First.Effect} (cells {First.StartCol}-{First.EndCol}) and {Second.Effect} (cells {Second.StartCol}-{Second.EndCol}) both use valve(s) {SharedValves} in cells {OverlapStartCol}-{OverlapEndCol}.";
}
