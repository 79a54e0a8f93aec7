/*
 * Holds a whole show as a sparse grid: row label, then column number, then cell, plus markers,
 * notes, lyrics timing and fixture settings. Edits go through GetOrCreateCell and
 * RemoveCellIfEmpty, so a missing row or column means an empty cell. Carry-forward lookups scan
 * one row for the highest column at or before a target where a given field is set, since
 * dictionary order is not column order. The "Reset Fountain" row forces carried water back to 0,
 * and the "Wave" row's control tokens become per-spout valve arrays. The Min/Max Resize pairs give
 * the columns a span can be dragged to before it meets a neighbouring span of the same kind on its
 * row.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Wave2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZALNOLIN.Core.Model;

/// <summary>
/// The root document — a .zalnolin file.
/// </summary>
public sealed class Show
{
    public string Version { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
    public string? AudioFile { get; set; }
    public string? LyricsText { get; set; }
    public int TotalCols { get; set; }
    /// <summary>
    /// Row label maps to column number, which maps to that cell; cells are stored only where
    /// something is set.
    /// </summary>
    public Dictionary<string, Dictionary<int, CellData>> Grid { get; set; } = new();
    public List<Marker> Markers { get; set; } = new();
    public Dictionary<int, string> Notes { get; set; } = new();
    public HashSet<int> ManualNoteColumns { get; set; } = new();
    public Dictionary<int, double> LyricsWordTimes { get; set; } = new();
    public AdvancedSweepsData? AdvancedSweeps { get; set; }
    public Wave2Data? Wave2 { get; set; }
    public double DurationSec { get; set; }
    public IdeaAssistData? IdeaAssist { get; set; }
    public CoachData? Coach { get; set; }
    public double WorkedSeconds { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }

    public const string FixtureDoves = "doves";
    public const string FixtureCyclone = "cyclone";
    public string? DoveFixture { get; set; }
    public string? Artist { get; set; }

    public bool CanSwitchDoveFixture => true;
    /// <summary>
    /// False when DoveFixture is null or holds FixtureDoves; true only for exactly FixtureCyclone.
    /// </summary>
    public bool UsesCyclone => DoveFixture == FixtureCyclone;

    public Dictionary<string, JsonElement> ExtraData { get; set; } = new();
    public bool SealBroken { get; set; }

    // ── Grid helpers ──

    public CellData? GetCell(string rowLabel, int col)
    {
        // Returns null when either the row or the column is absent and, unlike GetOrCreateCell,
        // never adds entries.
        if (Grid.TryGetValue(rowLabel, out var row) && row.TryGetValue(col, out var cell))
            return cell;
        return null;
    }

    /// <summary>
    /// Creates the row and the cell on demand and stores them in Grid, so writes to the returned
    /// cell land in the show.
    /// </summary>
    public CellData GetOrCreateCell(string rowLabel, int col)
    {
        if (!Grid.TryGetValue(rowLabel, out var row))
        {
            row = new Dictionary<int, CellData>();
            Grid[rowLabel] = row;
        }
        if (!row.TryGetValue(col, out var cell))
        {
            cell = new CellData();
            row[col] = cell;
        }
        return cell;
    }

    /// <summary>
    /// Deletes the column only when every listed field is null or false; a null cell does nothing,
    /// and the row dictionary stays even when it becomes empty.
    /// </summary>
    public void RemoveCellIfEmpty(string rowLabel, int col, CellData? cell)
    {
        if (cell != null
            && cell.Water == null && cell.Color == null && cell.VisualColor == null
            && cell.GradientData == null && cell.WaveConfig == null && cell.WaveCtl == null
            && cell.SweepCtl == null && cell.LightingEffectsConfig == null && !cell.ImportMarked
            && !cell.WaveStartMarker && !cell.LightingEffectsStartMarker
            && !cell.GradientStart && !cell.FadeStartMarker && !cell.Reset
            && cell.ModuleIndicator == null
            && cell.SweepSpeed == null && cell.SweepDirection == null && cell.SweepDistance == null)
        {
            if (Grid.TryGetValue(rowLabel, out var row))
                row.Remove(col);
        }
    }

    // ── Carry-forward ──

    public int? LastWaterLevelAtOrBefore(string rowLabel, int col)
    {
        // Uses the latest reset in the whole show, so one "Reset Fountain" column zeroes every
        // water row.
        int resetCol = LastResetColumnAtOrBefore(col);
        return LastWaterLevelAtOrBefore(rowLabel, col, resetCol);
    }

    /// <summary>
    /// Example: water 5 at column 3 and a reset at column 6, queried at column 8, gives lastCol 3,
    /// and 6 &gt; 3 returns 0. A reset at column 3 itself does not beat the water there, so 5 is
    /// returned. With no water but an earlier reset the result is 0, and with neither it is null.
    /// </summary>
    public int? LastWaterLevelAtOrBefore(string rowLabel, int col, int resetCol)
    {
        if (!Grid.TryGetValue(rowLabel, out var row)) return null;
        int lastCol = -1;
        int? val = null;
        // Columns arrive in dictionary order, so the highest qualifying column is tracked
        // explicitly rather than taking the last one seen.
        foreach (var (c, cell) in row)
        {
            if (c <= col && c > lastCol && cell.Water != null)
            { lastCol = c; val = cell.Water; }
        }
        if (resetCol > lastCol) return 0;
        return val;
    }

    /// <summary>
    /// Returns -1 when the "Reset Fountain" row is absent or has no reset at or before col, and -1
    /// never beats a real water column.
    /// </summary>
    public int LastResetColumnAtOrBefore(int col)
    {
        if (!Grid.TryGetValue("Reset Fountain", out var row)) return -1;
        int lastCol = -1;
        foreach (var (c, cell) in row)
        {
            if (c <= col && cell.Reset && c > lastCol) lastCol = c;
        }
        return lastCol;
    }

    /// <summary>
    /// Speed, direction and distance each carry forward from their own fixed row and ignore resets.
    /// </summary>
    public int? LastSweepSpeedAtOrBefore(int col)
    {
        if (!Grid.TryGetValue("Speed", out var row)) return null;
        int lastCol = -1;
        int? val = null;
        foreach (var (c, cell) in row)
        {
            if (c <= col && c > lastCol && cell.SweepSpeed != null)
            { lastCol = c; val = cell.SweepSpeed; }
        }
        return val;
    }

    public string? LastSweepDirectionAtOrBefore(int col)
    {
        if (!Grid.TryGetValue("Direction", out var row)) return null;
        int lastCol = -1;
        string? val = null;
        foreach (var (c, cell) in row)
        {
            if (c <= col && c > lastCol && cell.SweepDirection != null)
            { lastCol = c; val = cell.SweepDirection; }
        }
        return val;
    }

    public string? LastSweepDistanceAtOrBefore(int col)
    {
        if (!Grid.TryGetValue("Distance", out var row)) return null;
        int lastCol = -1;
        string? val = null;
        foreach (var (c, cell) in row)
        {
            if (c <= col && c > lastCol && cell.SweepDistance != null)
            { lastCol = c; val = cell.SweepDistance; }
        }
        return val;
    }

    /// <summary>
    /// The column returned is the grid column of the marker cell, taken from the dictionary key;
    /// the span's end is not checked, so a wave that finished before col is still returned.
    /// </summary>
    public (WaveConfig wc, int startCol)? LastWaveAtOrBefore(string rowLabel, int col)
    {
        if (!Grid.TryGetValue(rowLabel, out var row)) return null;
        int lastCol = -1;
        WaveConfig? val = null;
        foreach (var (c, cell) in row)
        {
            if (c <= col && c > lastCol && cell != null && cell.WaveStartMarker && cell.WaveConfig != null)
            { lastCol = c; val = cell.WaveConfig; }
        }
        if (val != null) return (val, lastCol);
        return null;
    }

    /// <summary>
    /// Carried per-spout valve state at or before <paramref name="col"/> on the Wave row,
    /// ignoring columns at or before <paramref name="sinceColExclusive"/>. Columns are
    /// evaluated left to right: the LAST token affecting each spout wins. Null when
    /// nothing applies.
    /// </summary>
    public bool?[]? IndividualWaveValveStateAtOrBefore(int col, int sinceColExclusive = -1)
    {
        if (!Grid.TryGetValue("Wave", out var row)) return null;
        bool?[]? state = null;
        // Sorting by column is required because later tokens must overwrite earlier ones for the
        // same spout.
        foreach (var (c, cell) in row.OrderBy(kv => kv.Key))
        {
            if (c > col || cell.WaveCtl == null) continue;
            // The default of -1 keeps every non-negative column.
            if (c <= sinceColExclusive) continue;
            foreach (var (idx, valve) in WaveIndividualValves.ParseTokens(cell.WaveCtl))
            {
                // The array is made only when the first token appears, so null means no token
                // applied at all, and slots never touched stay null.
                state ??= new bool?[50];
                state[idx] = valve;
            }
        }
        return state;
    }

    /// <summary>
    /// Last column at or before <paramref name="col"/> where each spout index was
    /// changed via Wave ctl — NOT carry-forward. -1 where a spout was never changed.
    /// </summary>
    public int[] IndividualWaveValveLastColAtOrBefore(int col)
    {
        // No sorting is needed because each slot keeps the maximum column seen.
        int[] lastCol = new int[50];
        Array.Fill(lastCol, -1);
        if (!Grid.TryGetValue("Wave", out var row))
            return lastCol;
        foreach (var (c, cell) in row)
        {
            if (c > col || cell.WaveCtl == null) continue;
            foreach (var (idx, _) in WaveIndividualValves.ParseTokens(cell.WaveCtl))
            {
                if (c > lastCol[idx]) lastCol[idx] = c;
            }
        }
        return lastCol;
    }

    /// <summary>
    /// Spout and Helix block each other: one is blocked when the other's carried, reset-aware level
    /// is above 0, with null counted as 0. Every other row is never blocked.
    /// </summary>
    public bool IsSpoutHelixBlocked(string rowLabel, int col)
    {
        switch (rowLabel)
        {
            case "Spout":
                return LastWaterLevelAtOrBefore("Helix", col).GetValueOrDefault(0) > 0;
            case "Helix":
                return LastWaterLevelAtOrBefore("Spout", col).GetValueOrDefault(0) > 0;
            default:
                return false;
        }
    }

    /// <summary>
    /// Example: a gradient starting at 10 with Count 4 covers 10 to 13, so column 12 gives true,
    /// column 10 (the start) false and column 14 false.
    /// </summary>
    public bool IsGradientMiddleOrEnd(string rowLabel, int col)
    {
        if (!Grid.TryGetValue(rowLabel, out var row)) return false;
        int lastStartCol = -1;
        foreach (var (c, cell) in row)
        {
            if (c <= col && c > lastStartCol && cell != null && cell.GradientStart && cell.GradientData != null
                && col < c + cell.GradientData.Count)
            {
                lastStartCol = c;
            }
        }
        return lastStartCol >= 0 && col != lastStartCol;
    }

    /// <summary>
    /// When several gradients cover col, the first one met in dictionary enumeration wins.
    /// </summary>
    public (int startCol, GradientData grad)? GetGradientSpanAt(string rowLabel, int col)
    {
        if (!Grid.TryGetValue(rowLabel, out var row)) return null;
        foreach (var (c, cell) in row)
        {
            if (cell != null && cell.GradientStart && cell.GradientData != null
                && cell.GradientData.Count > 0 && col >= c && col < c + cell.GradientData.Count)
            {
                return (c, cell.GradientData);
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves the colour a row shows at col from direct colours and gradient spans starting
    /// between minCol and col; a gradient that starts before minCol is ignored even if it covers
    /// col.
    /// </summary>
    public string? BackwardScanColor(string rowLabel, int col, int minCol = 0)
    {
        if (!Grid.TryGetValue(rowLabel, out var row)) return null;
        // Starting one below minCol lets any column in range win the first comparison.
        int resolvedCol = minCol - 1;
        string? resolvedColor = null;
        bool isDirectHit = false;

        foreach (var (c, cell) in row)
        {
            if (c < minCol || c > col) continue;

            if (cell.Color != null)
            {
                // A later column wins, and at the same column a direct colour replaces a
                // gradient-derived one.
                if (c > resolvedCol || (c == resolvedCol && !isDirectHit))
                {
                    resolvedCol = c;
                    resolvedColor = cell.Color;
                    isDirectHit = true;
                }
            }

            if (cell != null && cell.GradientStart && cell.GradientData != null
                && cell.GradientData.Count > 0)
            {
                var g = cell.GradientData;
                int endCol = c + g.Count - 1;
                // Example: start 2 with Count 5 covers 2 to 6, so col 4 gives t = (4-2)/4 = 0.5.
                // Count 1 gives t 0, which is the start colour.
                if (col <= endCol)
                {
                    // A direct colour sitting exactly at col beats the blend whichever of the two
                    // is met first.
                    if (!isDirectHit || resolvedCol != col)
                    {
                        double t = g.Count > 1 ? (double)(col - c) / (g.Count - 1) : 0.0;
                        resolvedCol = col;
                        resolvedColor = ColorMath.Lerp(g.StartColor, g.EndColor, t);
                        isDirectHit = false;
                    }
                }
                else if (endCol > resolvedCol)
                {
                    resolvedCol = endCol;
                    resolvedColor = g.EndColor;
                    isDirectHit = false;
                }
            }
        }

        return resolvedColor;
    }

    /// <summary>
    /// The last column a wave's end may reach: one before the earliest later wave start, else
    /// TotalCols - 1. Example: 100 columns, waves starting at 20 and 50, excludeStartCol 10 gives
    /// 19. Because the test is strictly greater, passing the wave's own start leaves it out.
    /// </summary>
    public int MaxWaveResizeCol(string rowLabel, int excludeStartCol)
    {
        int hardCap = TotalCols - 1;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.WaveStartMarker && cell.WaveStart is { } startCol && startCol > excludeStartCol)
                    hardCap = Math.Min(hardCap, startCol - 1);
            }
        }
        return hardCap;
    }

    /// <summary>
    /// The mirror rule: one after the latest wave end before excludeEndCol, else 0. Example: ends
    /// at 15 and 30 with excludeEndCol 40 give 31.
    /// </summary>
    public int MinWaveResizeCol(string rowLabel, int excludeEndCol)
    {
        int hardFloor = 0;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.WaveStartMarker && cell.WaveEnd is { } endCol && endCol < excludeEndCol)
                    hardFloor = Math.Max(hardFloor, endCol + 1);
            }
        }
        return hardFloor;
    }

    /// <summary>
    /// Same limit rule as waves, driven by the lighting-effects marker and its start field.
    /// </summary>
    public int MaxLightingEffectsResizeCol(string rowLabel, int excludeStartCol)
    {
        int hardCap = TotalCols - 1;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.LightingEffectsStartMarker
                    && cell.LightingEffectsStart is { } startCol && startCol > excludeStartCol)
                    hardCap = Math.Min(hardCap, startCol - 1);
            }
        }
        return hardCap;
    }

    public int MinLightingEffectsResizeCol(string rowLabel, int excludeEndCol)
    {
        int hardFloor = 0;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.LightingEffectsStartMarker
                    && cell.LightingEffectsEnd is { } endCol && endCol < excludeEndCol)
                    hardFloor = Math.Max(hardFloor, endCol + 1);
            }
        }
        return hardFloor;
    }

    /// <summary>
    /// Same limit rule as waves, driven by the chase marker and its start and end fields.
    /// </summary>
    public int MaxChaseResizeCol(string rowLabel, int excludeStartCol)
    {
        int hardCap = TotalCols - 1;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.ChaseStartMarker
                    && cell.ChaseStart is { } startCol && startCol > excludeStartCol)
                    hardCap = Math.Min(hardCap, startCol - 1);
            }
        }
        return hardCap;
    }

    public int MinChaseResizeCol(string rowLabel, int excludeEndCol)
    {
        int hardFloor = 0;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.ChaseStartMarker
                    && cell.ChaseEnd is { } endCol && endCol < excludeEndCol)
                    hardFloor = Math.Max(hardFloor, endCol + 1);
            }
        }
        return hardFloor;
    }

    /// <summary>
    /// Gradients store no start field, so the dictionary key serves as the start.
    /// </summary>
    public int MaxGradientResizeCol(string rowLabel, int excludeStartCol)
    {
        int hardCap = TotalCols - 1;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var (c, cell) in row)
            {
                if (cell != null && cell.GradientStart && cell.GradientData != null
                    && cell.GradientData.Count > 0 && c > excludeStartCol)
                    hardCap = Math.Min(hardCap, c - 1);
            }
        }
        return hardCap;
    }

    public int MinGradientResizeCol(string rowLabel, int excludeEndCol)
    {
        int hardFloor = 0;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var (c, cell) in row)
            {
                if (cell != null && cell.GradientStart && cell.GradientData != null
                    && cell.GradientData.Count > 0)
                {
                    // The end is derived from Count, e.g. start 5 with Count 3 ends at 7, giving a
                    // floor of 8.
                    int endCol = c + cell.GradientData.Count - 1;
                    if (endCol < excludeEndCol)
                        hardFloor = Math.Max(hardFloor, endCol + 1);
                }
            }
        }
        return hardFloor;
    }

    /// <summary>
    /// Same limit rule as waves, driven by the fade marker and its start and end fields.
    /// </summary>
    public int MaxFadeResizeCol(string rowLabel, int excludeStartCol)
    {
        int hardCap = TotalCols - 1;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.FadeStartMarker
                    && cell.FadeStart is { } startCol && startCol > excludeStartCol)
                    hardCap = Math.Min(hardCap, startCol - 1);
            }
        }
        return hardCap;
    }

    public int MinFadeResizeCol(string rowLabel, int excludeEndCol)
    {
        int hardFloor = 0;
        if (Grid.TryGetValue(rowLabel, out var row))
        {
            foreach (var cell in row.Values)
            {
                if (cell != null && cell.FadeStartMarker
                    && cell.FadeEnd is { } endCol && endCol < excludeEndCol)
                    hardFloor = Math.Max(hardFloor, endCol + 1);
            }
        }
        return hardFloor;
    }
}
