/*
 * Builds, once when the type is first used, a fixed ordered list of 61 grid rows: a water section,
 * a lighting section whose groups are parent rows followed by indented children that share the
 * parent's group key, and a functions section. A final pass copies each row with the label of the
 * nearest preceding section header, so callers can tell which section any row belongs to. The
 * default-collapsed set names groups by the same strings the group rows carry as keys, and
 * HeaderText picks the text a row shows. GridSelection turns two drag corners into ordered bounds.
 */
using System;
using System.Collections.Generic;

namespace ZALNOLIN.App.Rendering;

/// <summary>Kind of one row of the expandable label grid.</summary>
public enum DisplayRowKind
{
    /// <summary>A blue/green header, or the purple FUNCTIONS section header.</summary>
    SectionHeader,
    /// <summary>An expandable parent (a module or a light group).</summary>
    GroupHeader,
    /// <summary>A gray compact child inside an expanded group.</summary>
    GroupChild,
    /// <summary>A standalone label.</summary>
    Standalone
}

/// <summary>Colour class for an item's header.</summary>
public enum RowHeaderStyle
{
    /// <summary>Water blue.</summary>
    WaterBlue,
    /// <summary>Lights green.</summary>
    LightsGreen,
    /// <summary>Child rows under an expanded light group.</summary>
    ChildGray,
    /// <summary>The purple FUNCTIONS section.</summary>
    FunctionsPurple,
    /// <summary>The yellow Coach section header and Rearrange row.</summary>
    Yellow
}

/// <summary>One row of the expandable label grid.</summary>
public sealed record DisplayRow(
    string Label,
    DisplayRowKind Kind,
    int IndentLevel,
    RowHeaderStyle HeaderStyle,
    /// <summary>Parent key identifying the expandable group for both group headers and
    /// their child rows. Null on standalone rows and section headers.</summary>
    string? GroupKey = null)
{
    /// <summary>The enclosing section header's <see cref="Label"/> (Notes, Lights, FUNCTIONS),
    /// stamped onto every row by BuildRows. Section headers carry their own label.</summary>
    public string? SectionKey { get; init; }

    /// <summary>A shorter label shown instead of <see cref="Label"/> (for example Left /
    /// Right on a light group's <see cref="DisplayRowKind.GroupChild"/> rows), while
    /// <see cref="Label"/> stays the parameter key. Null where the label is shown as is.</summary>
    public string? DisplayLabel { get; init; }
}

/// <summary>The display grid: the water items, the lighting rows with their expandable
/// light-group children, and the purple FUNCTIONS section.</summary>
public static class GridLayout
{
    /// <summary>The expandable grid rows – the water items (WATER | Notes first), then the
    /// lighting rows with every light group as an expandable parent with compact gray
    /// children, then the FUNCTIONS section.</summary>
    public static readonly IReadOnlyList<DisplayRow> Rows = BuildRows();

    /// <summary>
    /// Order matters here, because the stamping pass at the end assigns sections by position, so
    /// each row must come after its own section header.
    /// </summary>
    private static List<DisplayRow> BuildRows()
    {
        // The initial list holds 24 rows: the water header, its 20 items, then the LIGHTS header
        // and two ungrouped lighting rows, where Lighting Effects shows Module FX but keeps its
        // full label as the key.
        var rows = new List<DisplayRow>
        {
            // Blue section – water items from the WATER | Notes list.
            new("WATER | Notes", DisplayRowKind.SectionHeader, 0, RowHeaderStyle.WaterBlue),
            // 20 water items.
            new("Wave",           DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Chase",          DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 1 -> A",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 1 -> B",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 3 -> A",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 3 -> B",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 4 -> A",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 4 -> B",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 5 -> A",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Ring 5 -> B",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Candelabra -> A", DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Candelabra -> B", DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Sweeps -> A",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Sweeps -> B",    DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Sweep Controls", DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Peacock",        DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Helix",          DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Spout",          DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Doves",          DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            new("Bazookas",       DisplayRowKind.Standalone, 0, RowHeaderStyle.WaterBlue),
            // Green section – lighting rows.
            new("LIGHTS", DisplayRowKind.SectionHeader, 0, RowHeaderStyle.LightsGreen),
            new("Lighting Effects", DisplayRowKind.Standalone, 0, RowHeaderStyle.LightsGreen)
            {
                DisplayLabel = "Module FX"
            },
            new("Peacock FX", DisplayRowKind.Standalone, 0, RowHeaderStyle.LightsGreen),
        };

        // Each module yields three rows, a header then Left then Right, all with GroupKey "Module
        // N", which gives 21 rows for modules 1 to 7; the shared key ties the children to the
        // header that expands or collapses them.
        for (int module = 1; module <= 7; module++)
        {
            string moduleName = $"Module {module}";
            // The header passes its own name as GroupKey, matching the "Module N" entries in
            // DefaultCollapsedGroups.
            rows.Add(new(moduleName, DisplayRowKind.GroupHeader, 0, RowHeaderStyle.LightsGreen, moduleName));
            // Display-only short labels (see DisplayLabel on DisplayRow); the group-qualified
            // Label stays the row's key.
            rows.Add(new($"{moduleName} - Left Side", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, moduleName)
            {
                DisplayLabel = "Left"
            });
            rows.Add(new($"{moduleName} - Right Side", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, moduleName)
            {
                DisplayLabel = "Right"
            });
        }

        // Further light groups, each with its own children.
        rows.Add(new("Peacock Lights", DisplayRowKind.GroupHeader, 0, RowHeaderStyle.LightsGreen, "Peacock Lights"));
        // Six children, Light 1 to Light 6, with no DisplayLabel, so HeaderText shows their labels
        // unchanged.
        for (int light = 1; light <= 6; light++)
        {
            rows.Add(new($"Light {light}", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, "Peacock Lights"));
        }

        // Spout/Helix follows the module pattern: a parent keyed by its own label, plus Left and
        // Right children whose full labels stay their keys.
        rows.Add(new("Spout/Helix", DisplayRowKind.GroupHeader, 0, RowHeaderStyle.LightsGreen, "Spout/Helix"));
        rows.Add(new("Spout/Helix Left", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, "Spout/Helix")
        {
            DisplayLabel = "Left"
        });
        rows.Add(new("Spout/Helix Right", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, "Spout/Helix")
        {
            DisplayLabel = "Right"
        });

        // With the cyclone flag set, HeaderText shows this parent as Cyclone, while its children
        // still show Left and Right, since only the exact labels Doves and Dove are renamed.
        rows.Add(new("Dove", DisplayRowKind.GroupHeader, 0, RowHeaderStyle.LightsGreen, "Dove"));
        rows.Add(new("Dove Left", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, "Dove")
        {
            DisplayLabel = "Left"
        });
        rows.Add(new("Dove Right", DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, "Dove")
        {
            DisplayLabel = "Right"
        });

        // Back Row carries no GroupKey, so it belongs to no expandable group.
        rows.Add(new("Back Row", DisplayRowKind.Standalone, 0, RowHeaderStyle.LightsGreen));

        // Purple section – functions only.
        rows.Add(new("FUNCTIONS", DisplayRowKind.SectionHeader, 0, RowHeaderStyle.FunctionsPurple));
        rows.Add(new("Reset Fountain", DisplayRowKind.Standalone, 0, RowHeaderStyle.FunctionsPurple));

        // Stamp every row with its enclosing section header (Notes, Lights, FUNCTIONS).
        string? section = null;
        // Walks the rows in order, carrying the latest header label forward; a header updates
        // section before it is stamped, so it gets its own label, and the rows after it get that
        // label until the next header. The keys come out as WATER | Notes, LIGHTS and FUNCTIONS,
        // and because the first row is a header, no row ends up with a null key.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Kind == DisplayRowKind.SectionHeader)
            {
                section = rows[i].Label;
            }

            // Records are immutable, so with makes a copy that has SectionKey set, and the copy
            // replaces the original at the same index.
            rows[i] = rows[i] with { SectionKey = section };
        }

        return rows;
    }

    /// <summary>Parent keys collapsed by default: modules 1–7, the lighting groups and Dove,
    /// followed by the Advanced Sweeps groups and the Wave 2.0 layers.</summary>
    public static readonly IReadOnlyCollection<string> DefaultCollapsedGroups =
    [
        "Module 1", "Module 2", "Module 3", "Module 4", "Module 5", "Module 6", "Module 7",
        "Peacock Lights", "Spout/Helix", "Dove",
        .. AdvancedSweepsView.DefaultCollapsedGroups,
        "Wave 2.0 layers"
    ];

    /// <summary>
    /// Header/label text for a grid row. With <paramref name="cyclone"/> set, the "Doves"
    /// and "Dove" rows display as "Cyclone"; every other row shows its
    /// <see cref="DisplayRow.DisplayLabel"/>, or its label when there is none.
    /// </summary>
    public static string HeaderText(DisplayRow info, bool cyclone)
    {
        // The pattern binds as Label is ("Doves" or "Dove"), so either label matches, but only
        // when cyclone is true; this check runs before DisplayLabel is read, so it wins over any
        // short label.
        if (cyclone && info.Label is "Doves" or "Dove")
        {
            return "Cyclone";
        }

        // For example, the Module 3 - Left Side row shows Left, while Wave, which has no
        // DisplayLabel, shows Wave.
        return info.DisplayLabel ?? info.Label;
    }
}

/// <summary>One rectangular span over the grid, normalized so dragging up or left
/// gives the same bounds.</summary>
public readonly struct GridSelection
{
    public int FirstRow { get; }
    public int LastRow { get; }
    public int FirstCol { get; }
    public int LastCol { get; }

    /// <summary>
    /// Takes the two corners in any order; for example, rows 5 and 2 with columns 3 and 1 give
    /// FirstRow 2, LastRow 5, FirstCol 1 and LastCol 3. The values are not checked against the grid
    /// size or for being negative.
    /// </summary>
    public GridSelection(int rowA, int rowB, int colA, int colB)
    {
        FirstRow = Math.Min(rowA, rowB);
        LastRow = Math.Max(rowA, rowB);
        FirstCol = Math.Min(colA, colB);
        LastCol = Math.Max(colA, colB);
    }
}
