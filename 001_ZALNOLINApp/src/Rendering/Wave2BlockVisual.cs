/*
 * Pairs a Wave2Block with the name, tooltip and conflict flag shown for it, and forwards its
 * layer, column span and tail length from the block.
 */
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Rendering;

/// <summary>A block together with its display name, tooltip and conflict flag; layer and
/// column span come from the block.</summary>
public sealed record Wave2BlockVisual(Wave2Block Block, string Name, string Tooltip, bool Conflict)
{
    public int Layer => Block.Layer;
    public int StartCol => Block.StartCol;
    public int EndCol => Block.EndCol;
    public int TailCells => Block.TailCells;
}
