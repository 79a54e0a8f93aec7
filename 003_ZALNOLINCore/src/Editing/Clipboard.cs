/*
 * Data shapes for a copied grid region, with every position stored as an offset from the copied
 * block's top-left so it can be pasted anywhere.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Editing;

/// <summary>
/// ClipboardBlock — portable copy payload with origin-relative coordinates.
/// </summary>
public sealed class ClipboardBlock
{
    public int Height { get; set; }
    public int Width { get; set; }
    public List<ClipRowEntry> Rows { get; set; } = new();
}

public sealed class ClipRowEntry
{
    /// <summary>
    /// Offset from the block's first row; a row carries separate lists for cells, waves and
    /// lighting-effect spans.
    /// </summary>
    public int RowOffset { get; set; }
    public ClipRowKind Kind { get; set; }

    public List<ClipCellEntry> Cells { get; set; } = new();
    public List<ClipWaveEntry> Waves { get; set; } = new();
    public List<ClipLightingEffectsEntry> LightingEffectsSpans { get; set; } = new();
}

public sealed class ClipCellEntry
{
    public int ColOffset { get; set; }
    public CellData Data { get; set; } = new();
}

public sealed class ClipWaveEntry
{
    public int ColOffset { get; set; }
    public WaveConfig Config { get; set; } = new();
}

public sealed class ClipLightingEffectsEntry
{
    public int ColOffset { get; set; }
    /// <summary>
    /// Spans cover several columns, so unlike cells and waves they store their own width.
    /// </summary>
    public int Width { get; set; }
    public LightingEffectsConfig Config { get; set; } = new();
}
