/*
 * Defines the fixed, ordered list of valve rows shown in the spreadsheet, plus a parallel list of
 * their labels alone. Row order is the sheet's top-to-bottom order, so the same index in Rows and
 * in Labels refers to the same valve. Group header rows sit at indent 0, and their member rows
 * follow directly beneath at indent 1.
 */
using System.Linq;

namespace ZALNOLIN.Core;

/// <summary>
/// One row of the valve spreadsheet: its display label and its indent level
/// (1 when the row sits inside a valve group).
/// </summary>
public readonly record struct RowInfo(string Label, int IndentLevel);

/// <summary>
/// The fixed valve layout — 54 rows, top (Wave) to bottom (Back Row).
/// </summary>
public static class RowLayout
{
    /// <summary>
    /// Order matters here. Each indent-1 row belongs to the nearest indent-0 row above it, so
    /// inserting or reordering entries shifts every later index and can regroup children. Labels is
    /// built from this list in the same order once, at type initialisation, so the two lists stay
    /// index-aligned only if Labels keeps being derived from Rows.
    /// </summary>
    public static readonly IReadOnlyList<RowInfo> Rows =
    [
        new("Wave", 0),
        new("Ring 1 -> A", 0),
        new("Ring 1 -> B", 0),
        new("Ring 3 -> A", 0),
        new("Ring 3 -> B", 0),
        new("Ring 4 -> A", 0),
        new("Ring 4 -> B", 0),
        new("Ring 5 -> A", 0),
        new("Ring 5 -> B", 0),
        new("Candelabra -> A", 0),
        new("Candelabra -> B", 0),
        new("Sweeps -> A", 0),
        new("Sweeps -> B", 0),
        new("Peacock", 0),
        new("Helix", 0),
        new("Spout", 0),
        new("Doves", 0),
        new("Bazookas", 0),
        new("Curtain", 0),
        new("Module 1", 0),         new("Module 1 - Left Side", 1),  new("Module 1 - Right Side", 1),
        new("Module 2", 0),         new("Module 2 - Left Side", 1),  new("Module 2 - Right Side", 1),
        new("Module 3", 0),         new("Module 3 - Left Side", 1),  new("Module 3 - Right Side", 1),
        new("Module 4", 0),         new("Module 4 - Left Side", 1),  new("Module 4 - Right Side", 1),
        new("Module 5", 0),         new("Module 5 - Left Side", 1),  new("Module 5 - Right Side", 1),
        new("Module 6", 0),         new("Module 6 - Left Side", 1),  new("Module 6 - Right Side", 1),
        new("Module 7", 0),         new("Module 7 - Left Side", 1),  new("Module 7 - Right Side", 1),
        new("Peacock Lights", 0),
        new("Light 1", 1), new("Light 2", 1), new("Light 3", 1), new("Light 4", 1), new("Light 5", 1), new("Light 6", 1),
        new("Spout/Helix", 0),
        new("Spout/Helix Left", 1),   new("Spout/Helix Right", 1),
        new("Dove", 0),
        new("Dove Left", 1),          new("Dove Right", 1),
        new("Back Row", 0),
    ];

    /// <summary>Just the valve names, top to bottom.</summary>
    public static readonly IReadOnlyList<string> Labels = Rows.Select(r => r.Label).ToList();
}
