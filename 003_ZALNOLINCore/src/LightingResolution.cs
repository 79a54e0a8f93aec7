/*
 * Resolves the color each lighting row shows at one timeline column by scanning a show's grid
 * leftward for the latest cell or gradient span. Module sides are read at the column itself and
 * fall back to the parent Module's scan only when both are empty or black. Green children use
 * their own scan and fall back to their parent's. Peacock Lights compares the column where the
 * parent and each Light last received a color to choose one shared color or per-Light colors,
 * optionally memoized per column in a caller-owned cache. The display methods build on these to
 * report a parent's shared color or whether its children disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core;

/// <summary>
/// Pure resolution of the effective backward-scan color for every lighting row
/// (modules, parent groups, and green children) at a single timeline column.
///
/// Backward-scan rule:
///   - walk left from the current column, honoring gradient-span boundaries
///   - return the latest effective color found
///
/// Per-module rules applied on top of the raw scan:
///   - A Module is considered off when both its Left and Right child cells
///     are empty or explicitly black; only then is the parent Module's
///     scanned color resolved.
/// </summary>
public static class LightingResolution
{
    /// <summary>Independently-colored peacock lights.</summary>
    public static readonly string[] PeacockLightLabels =
    {
        "Light 1", "Light 2", "Light 3", "Light 4", "Light 5", "Light 6"
    };

    /// <summary>
    /// One shared empty map is handed to every compact PeacockState, so no dictionary is allocated
    /// per column.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoLightHex =
        new Dictionary<string, string>();

    /// <summary>Resolved state for one module at one column.</summary>
    public readonly record struct ModuleState(
        bool ChildActive,
        string? LeftHex,
        string? RightHex,
        string? ParentHex);

    /// <summary>
    /// Resolved state for the Peacock Lights group at one column. When
    /// <see cref="Individual"/> is false the parent scans compact and
    /// <see cref="LightHex"/> is empty (callers must render the whole group
    /// with <see cref="CompactHex"/>). When true, each entry of
    /// <see cref="LightHex"/> is one Light's color (its own, or the parent's
    /// when the parent was set later).
    /// </summary>
    public readonly record struct PeacockState(
        bool Individual,
        string? CompactHex,
        IReadOnlyDictionary<string, string> LightHex);

    /// <summary>
    /// Resolves one module: reads the Left and Right side cells at col, and
    /// when both are empty or black (<c>000000</c>) the module counts as off
    /// and the parent Module's backward-scanned color is resolved.
    /// When a side is active the parent stays null.
    /// </summary>
    public static ModuleState ResolveModule(Show show, int moduleNumber, int col, int minCol = 0)
    {
        // Side rows are named by appending a suffix to the parent label, so module 3 reads "Module
        // 3 - Left Side" and "Module 3 - Right Side".
        var parent = $"Module {moduleNumber}";
        // Sides are read only at col, not scanned backward, so a side set at an earlier column
        // does not keep the module active here.
        var left = NormalizeHex(show.GetCell(parent + " - Left Side", col)?.Color);
        var right = NormalizeHex(show.GetCell(parent + " - Right Side", col)?.Color);

        // BackgroundHex is uppercase like NormalizeHex output, so "#000000" and "000000" both
        // count as off.
        bool leftOff = left == null || left == BackgroundHex;
        bool rightOff = right == null || right == BackgroundHex;
        bool bothOff = leftOff && rightOff;
        bool childActive = !bothOff;

        // The parent is scanned only when both sides are off, which keeps ParentHex null whenever
        // ChildActive is true.
        string? parentHex = bothOff
            ? NormalizeHex(show.BackwardScanColor(parent, col, minCol))
            : null;

        return new ModuleState(childActive, left, right, parentHex);
    }

    /// <summary>
    /// Resolves one green child row: its own backward-scanned color at col,
    /// falling back to the parent's backward scan when the child's own scan
    /// yields no color. With <paramref name="blackMeansUnset"/> a child that
    /// carries the background color (<c>000000</c>) also falls back.
    /// StateResolves is true only when the child's own color is used.
    /// </summary>
    public static (string? Hex, bool StateResolves) ResolveGreenChild(Show show, string childLabel, string? parentLabel, int col, int minCol = 0, bool blackMeansUnset = false)
    {
        var back = ScanBackwardWithColumn(show, childLabel, col, minCol);
        string? hex = back?.Color;
        // The scanned color is already normalized. With blackMeansUnset, a child whose latest
        // color is black is treated as unset and falls through to the parent.
        if (hex != null && (!blackMeansUnset || hex != BackgroundHex))
            return (hex, true);

        if (parentLabel == null)
            return (null, false);

        // An inherited color still reports StateResolves as false, so callers can tell an
        // inherited color from the child's own.
        return (NormalizeHex(show.BackwardScanColor(parentLabel, col, minCol)), false);
    }

    /// <summary>
    /// The side's color the Lighting SIMULATOR renders at a fixed column:
    /// the side's own color at the column (cell or gradient span), falling
    /// back to the backward-scanned parent when that is empty or black.
    /// </summary>
    public static string? ResolveModuleSideForSimulator(Show show, string sideLabel, string parentLabel, int col, int minCol = 0)
    {
        // Unlike ResolveModule, a side inside a gradient span counts as set here, because
        // ColorAtColumn interpolates the span at col.
        var cellColor = ColorAtColumn(show, sideLabel, col);
        if (cellColor != null && cellColor != BackgroundHex)
            return cellColor;

        return NormalizeHex(show.BackwardScanColor(parentLabel, col, minCol));
    }

    /// <summary>
    /// Returns the row's color exactly at col. A real cell wins over a gradient span covering the
    /// column, and nothing is scanned backward.
    /// </summary>
    private static string? ColorAtColumn(Show show, string rowLabel, int col)
    {
        if (NormalizeHex(show.GetCell(rowLabel, col)?.Color) is { } hex)
            return hex;

        if (show.GetGradientSpanAt(rowLabel, col) is (var start, var gd))
        {
            // Position in the span maps linearly onto 0..1. For example, a span starting at 10
            // with Count 5 gives t = (12-10)/4 = 0.5 at column 12, and a one-column span uses 0.
            double t2 = gd.Count > 1 ? (double)(col - start) / (gd.Count - 1) : 0.0;
            return NormalizeHex(ColorMath.Lerp(gd.StartColor, gd.EndColor, t2));
        }
        return null;
    }

    /// <summary>
    /// Resolves the Peacock Lights group — compact when the parent's own
    /// backward-scan owner is later than every Light's (or nothing is set),
    /// individual otherwise. See <see cref="PeacockState"/>.
    ///
    /// Pass a single shared per-call <paramref name="cache"/> so each column
    /// is resolved at most once.
    /// </summary>
    public static PeacockState ResolvePeacock(Show show, int col, int minCol = 0, Dictionary<int, PeacockState>? cache = null)
    {
        // The cache is keyed only by column, so one cache must be shared only across calls with
        // the same show and minCol.
        if (cache != null && cache.TryGetValue(col, out var cached))
            return cached;

        // The parent and all six Lights are scanned with their columns, because the decision
        // compares where each last received a color, not just the colors.
        var parentBack = ScanBackwardWithColumn(show, "Peacock Lights", col, minCol);
        var childBacks = new Dictionary<string, (int Col, string Color)?>();
        foreach (var child in PeacockLightLabels)
            childBacks[child] = ScanBackwardWithColumn(show, child, col, minCol);

        // Compact when no Light was set at or after the parent's own owner.
        bool compact = parentBack is { } p
            ? childBacks.Values.All(c => c == null || c.Value.Col < p.Col)
            : childBacks.Values.All(c => c == null);

        PeacockState result;
        if (compact)
        {
            // CompactHex is null when neither the parent nor any Light has a color in range.
            result = new PeacockState(false, parentBack?.Color, NoLightHex);
        }
        else
        {
            var lights = new Dictionary<string, string>();
            foreach (var label in PeacockLightLabels)
            {
                // Example: parent last set at 4, Light 2 at 7, Light 3 at 4, Light 1 never. The
                // group is individual. Light 1 takes the parent color, and Light 2 and Light 3
                // keep their own.
                var back = childBacks[label];
                // The later of parent and Light wins; a Light wins ties.
                string? c = (parentBack, back) switch
                {
                    (null, null) => null,
                    (_, null) => parentBack!.Value.Color,
                    (null, _) => back.Value.Color,
                    _ => back.Value.Col >= parentBack!.Value.Col
                        ? back.Value.Color : parentBack.Value.Color
                };
                lights[label] = c!;
            }
            result = new PeacockState(true, null, lights);
        }

        // The result is stored after it is computed, so a repeated column within one pass skips
        // all seven scans.
        if (cache != null)
            cache[col] = result;
        return result;
    }

    /// <summary>
    /// Display state of a parent row at one column. For Module rows the
    /// first value is the module's ChildActive flag and the hex is the
    /// module's parent color. For Peacock Lights and other parent groups the
    /// first value is true when the children disagree (hex then null), else
    /// the hex is the shared color.
    /// </summary>
    public static (bool IsMixed, string? SingleHex) ResolveParentCellDisplay(
        Show show,
        string parentLabel,
        int col,
        int minCol = 0,
        Dictionary<int, PeacockState>? peacockCache = null)
    {
        // A label is resolved as a module only when its suffix parses as an integer, so "Module 3"
        // gives 3. A suffix that does not parse falls through to the later checks.
        if (parentLabel.StartsWith("Module ", StringComparison.Ordinal)
            && int.TryParse(parentLabel.AsSpan("Module ".Length), out int moduleNum))
        {
            var state = ResolveModule(show, moduleNum, col, minCol);
            // Here IsMixed carries the module's ChildActive flag: true means a side is lit, and
            // the parent color is then null.
            return (state.ChildActive, state.ParentHex);
        }

        if (parentLabel == "Peacock Lights")
        {
            var state = ResolvePeacock(show, col, minCol, peacockCache);
            // In compact mode the group shares one color, so it is never reported as mixed.
            if (!state.Individual)
                return (false, state.CompactHex);
            // Each Light is compared with the first Light. A missing entry reads as null, and the
            // first difference ends the loop.
            string? consensus = null;
            bool first = true, isMixed = false;
            foreach (var l in PeacockLightLabels)
            {
                var c = state.LightHex.GetValueOrDefault(l);
                if (first)
                {
                    consensus = c;
                    first = false;
                    continue;
                }
                if (c != consensus)
                {
                    isMixed = true;
                    break;
                }
            }
            return isMixed ? (true, null) : (false, consensus);
        }

        // Each child's color includes ResolveGreenChild's parent fallback, so children that
        // inherit the parent's color agree with each other.
        if (LightingGroups.ParentToChildren.TryGetValue(parentLabel, out var children))
        {
            string? consensus = null;
            bool first = true, isMixed = false;
            foreach (var c in children)
            {
                string? hex = ResolveGreenChild(show, c, parentLabel, col, minCol).Hex;
                if (first)
                {
                    consensus = hex;
                    first = false;
                    continue;
                }
                if (hex != consensus)
                {
                    isMixed = true;
                    break;
                }
            }
            return isMixed ? (true, null) : (false, consensus);
        }

        // Labels that are neither a module, Peacock Lights nor a known group report no color and
        // no mix.
        return (false, null);
    }

    /// <summary>One green child row's own displayed color, or null when the child does not resolve for itself.</summary>
    public static string? ResolveChildCellDisplay(Show show, string childLabel, string parentLabel, int col, int minCol = 0, Dictionary<int, PeacockState>? peacockCache = null)
    {
        // Module children show their raw cell at col, with no backward scan and no parent
        // fallback.
        if (parentLabel.StartsWith("Module ", StringComparison.Ordinal))
            return NormalizeHex(show.GetCell(childLabel, col)?.Color);

        if (parentLabel == "Peacock Lights")
        {
            var state = ResolvePeacock(show, col, minCol, peacockCache);
            // In compact mode no Light shows a color of its own, so the child cell stays blank.
            return state.Individual
                ? state.LightHex.GetValueOrDefault(childLabel)
                : null;
        }

        // Colors inherited from the parent are suppressed, so only a child's own scanned color is
        // displayed.
        var (hex, resolves) = ResolveGreenChild(show, childLabel, parentLabel, col, minCol);
        return resolves ? hex : null;
    }

    /// <summary>
    /// Backward scan that also reports the column where the hit color was
    /// found — needed so callers can tell which side of a competing parent a
    /// carried color belongs to (see PeacockState). The color-only
    /// <see cref="Show.BackwardScanColor"/> would be ambiguous.
    /// </summary>
    private static (int Col, string Color)? ScanBackwardWithColumn(Show show, string rowLabel, int col, int minCol)
    {
        // lastCol starts just before minCol, so the first in-range color always beats it.
        if (!show.Grid.TryGetValue(rowLabel, out var row)) return null;
        int lastCol = minCol - 1;
        string? lastColor = null;
        bool found = false;
        // Each step compares against lastCol, so the result does not depend on the order in which
        // the row yields its cells.
        foreach (var (c, cd) in row)
        {
            if (c < minCol || c > col) continue;
            var hex = NormalizeHex(cd.Color);
            // At an equal column, a real cell replaces a gradient-derived value (found false), but
            // it never replaces another cell.
            if (hex != null && (c > lastCol || (c == lastCol && !found)))
            {
                lastCol = c;
                lastColor = hex;
                found = true;
            }
            if (cd is { GradientStart: true, GradientData: { Count: > 0 } gd })
            {
                // The last column the span covers. For example, a span starting at 2 with Count 4
                // ends at 5.
                int end = c + gd.Count - 1;
                if (col <= end)
                {
                    // A span covering col gives the interpolated color at col, unless a real cell
                    // at col was already recorded. For example, start 2, Count 4, col 3 gives t =
                    // 1/3.
                    if (!found || lastCol != col)
                    {
                        double t = gd.Count > 1 ? (double)(col - c) / (gd.Count - 1) : 0.0;
                        lastCol = col;
                        lastColor = NormalizeHex(ColorMath.Lerp(gd.StartColor, gd.EndColor, t));
                        // found is cleared to mark the value as gradient-derived, so a real cell
                        // at the same column can still replace it.
                        found = false;
                    }
                }
                else if (end > lastCol)
                {
                    // A span that ended before col contributes its end color at its last column,
                    // for example column 5 when scanning to column 8, if nothing later has been
                    // seen.
                    lastCol = end;
                    lastColor = NormalizeHex(gd.EndColor);
                    found = false;
                }
            }
        }
        // Returns the column that owns the color together with the color, or null when nothing in
        // range had a color.
        return lastColor != null ? (lastCol, lastColor) : null;
    }

    internal static string? NormalizeHex(string? color)
    {
        // Null and empty colors both resolve to no color.
        if (string.IsNullOrEmpty(color)) return null;
        // Leading '#' characters are stripped and letters are uppercased, so "#ff8800" becomes
        // "FF8800". Any other length, such as "#fff", yields null.
        string hex = color.TrimStart('#').ToUpperInvariant();
        return hex.Length != 6 ? null : hex;
    }

    /// <summary>
    /// Kept uppercase so it compares directly with NormalizeHex output.
    /// </summary>
    private const string BackgroundHex = "000000";
}
