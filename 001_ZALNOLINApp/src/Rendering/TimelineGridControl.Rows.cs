/*
 * Works out which rows the timeline grid shows, turns clicks on the Selection row into column
 * selections, resolves each cell's display color, and writes wave, chase, lighting-effect and
 * sparkle patterns into the show. The visible row list is rebuilt from the layout, the collapse
 * sets and the transient Coach, Selection, Rearrange, sweeps and Wave 2.0 rows. Selections store
 * row indices into that list, so a rebuild can leave a stored selection pointing at a different
 * row. In this code every selection change goes through SetSelection. Each commit gathers its cell
 * writes in a ChangeSetBuilder, records them in History as one undo step, then clears the
 * selection.
 */
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
    /// <summary>The Coach note most recently jumped to, or null.</summary>
    public ZALNOLIN.Core.Model.CoachNote? CoachFocus { get; set; }
    /// <summary>Raised when the Coach focus row is clicked.</summary>
    public event Action<int>? CoachRowClicked;
    /// <summary>Rebuilds the visible rows when the Coach data changes so the Coach section
    /// appears as soon as data lands.</summary>
    public void RefreshCoach()
    {
        // The rows are rebuilt before the layout and render passes are invalidated, so those
        // passes see the Coach header row, or its absence.
        bool hadCoach = _visibleRows.Count > 0 && _visibleRows[0].Label == "Coach";
        RecomputeVisibleRows();
        // A stored selection moves with its rows when the Coach header appears or goes away.
        int shift = (_visibleRows.Count > 0 && _visibleRows[0].Label == "Coach" ? 1 : 0) - (hadCoach ? 1 : 0);
        if (shift != 0 && _selection is { } s)
        {
            // A selection that began on the Coach row itself starts at row 0 once that row goes.
            int first = Math.Max(0, s.FirstRow + shift);
            _selectionAnchorRow = Math.Max(0, _selectionAnchorRow + shift);
            SetSelection(new GridSelection(first, Math.Max(first, s.LastRow + shift), s.FirstCol, s.LastCol));
        }
        InvalidateMeasure();
        InvalidateVisual();
    }
    /// <summary>
    /// A label counts as a water row exactly when it has an entry in WaterFwcCommands.
    /// </summary>
    private static bool IsWaterRow(string label) => CtlTables.WaterFwcCommands.ContainsKey(label);
    /// <summary>
    /// Water rows are excluded first, so a label listed in both the water and a lighting table
    /// counts only as water.
    /// </summary>
    private static bool IsLightingRow(string label) =>
        !IsWaterRow(label) &&
        (CtlTables.LightingCodeMap.ContainsKey(label) ||
         CtlTables.ModuleChildCodes.ContainsKey(label) ||
         CtlTables.PeacockChildCodes.ContainsKey(label) ||
         LightingGroups.ParentToChildren.ContainsKey(label));

    /// <summary>
    /// These special rows are matched by exact, case-sensitive label.
    /// </summary>
    private static bool IsWaveRow(string label) => label == "Wave";
    private static bool IsLightingEffectsRow(string label) => LightingEffectsEditing.IsFxRow(label);
    private static bool IsChaseRow(string label) => label == "Chase";
    private static bool IsRearrangeRow(string label) => label == "Rearrange";

    /// <summary>
    /// Rebuilds the visible row list, with the transient Selection (or Rearrange) row
    /// directly above the Wave row.
    /// </summary>
    private void RecomputeVisibleRows()
    {
        // Section headers are always kept, so a collapsed section still shows its header. Group
        // children are dropped when their section or their own group is collapsed.
        _visibleRows = GridLayout.Rows
            .Where(r => r.Kind == DisplayRowKind.SectionHeader || !_collapsedSections.Contains(r.SectionKey))
            .Where(r => r.Kind != DisplayRowKind.GroupChild || !_collapsedGroups.Contains(r.GroupKey))
            .ToList();
        // The Rearrange row is built here but inserted later. Its Label stays "Rearrange" so
        // IsRearrangeRow matches it, while DisplayLabel names the retime scope.
        DisplayRow? rearrangeRow = _rearrangeModeActive
            ? new DisplayRow("Rearrange", DisplayRowKind.Standalone, 0, RowHeaderStyle.Yellow)
                {
                    DisplayLabel = _rearrangeScope switch
                    {
                        RetimeScope.Water => "Retime Water",
                        RetimeScope.Lights => "Retime Lights",
                        _ => "Retime All",
                    }
                }
            : null;
        // The Coach header goes in at index 0 before the Wave lookup, so waveRow already counts
        // it.
        if (Show?.Coach is { IsEmpty: false })
            _visibleRows.Insert(0, new DisplayRow("Coach", DisplayRowKind.SectionHeader, 0, RowHeaderStyle.Yellow));
        // Selection selector: a transient row inserted just ABOVE the Wave row; in rearrange
        // mode the Rearrange row takes its place.
        int waveRow = _visibleRows.FindIndex(r => r.Label == "Wave");
        // Both insertions happen at the same index, so the later one lands on top. Example: Wave
        // at 5 and three sweeps rows gives sweeps at 5–7 and Wave at 8; then Selection at 5 pushes
        // sweeps to 6–8 and Wave to 9.
        if (waveRow >= 0)
        {
            // Advanced Sweeps rows go just above the Wave row, below the Selection row.
            if (_advancedSweepsEnabled)
                _visibleRows.InsertRange(waveRow, _sweepsView.BuildRows(_collapsedGroups));
            // Without a Wave row there is no Selection row at all, and a Rearrange row is appended
            // at the end instead.
            _visibleRows.Insert(waveRow, rearrangeRow ?? new DisplayRow("Selection", DisplayRowKind.Standalone, 0, RowHeaderStyle.FunctionsPurple));
        }
        else if (rearrangeRow is not null)
            _visibleRows.Add(rearrangeRow);
        // Wave 2.0 layers: the Wave row turns into an expandable group header with its
        // layer rows right below it unless the group is collapsed.
        if (_wave2Enabled)
        {
            // Wave is found again because the insertions above it have shifted its index.
            int anchor = _visibleRows.FindIndex(r => r.Label == "Wave");
            if (anchor >= 0)
            {
                // The `with` copy keeps the "Wave" label, so every label lookup for Wave still
                // finds this row after it becomes a group header.
                _visibleRows[anchor] = _visibleRows[anchor] with
                {
                    Kind = DisplayRowKind.GroupHeader,
                    GroupKey = "Wave 2.0 layers",
                };
                // Layer rows take the Wave row's section key, or "WATER | Notes" when it has none.
                if (!_collapsedGroups.Contains("Wave 2.0 layers"))
                    _visibleRows.InsertRange(anchor + 1, Wave2View.BuildRows(
                        _visibleRows[anchor].SectionKey ?? "WATER | Notes"));
            }
        }
    }

    /// <summary>
    /// Returns the first span whose half-open range holds the column. A span starting at 10 with
    /// Count 4 covers columns 10 to 13. Returns null when no span covers it.
    /// </summary>
    private static (int Start, GradientData Gradient)? FindGradientSpanAt(List<(int Start, GradientData Gradient)> spans, int col)
    {
        foreach (var span in spans)
        {
            if (col >= span.Start && col < span.Start + span.Gradient.Count) return span;
        }
        return null;
    }

    /// <summary>
    /// Resolves the color a cell displays: gradient spans, flow-through parents and children,
    /// then the cell's own color.
    /// </summary>
    private string? ResolveDisplayedColor(string label, int col)
    {
        // Precedence is gradient span, then flow-through parent, then flow-through child, then the
        // cell's own color. Each earlier case returns without looking at the later ones.
        if (Show == null) return null;
        (int StartColumn, GradientData Gradient)? span = Show.GetGradientSpanAt(label, col);
        if (span is not null)
        {
            var g = span.Value.Gradient;
            // t is the column's fraction along the span. With Count 5, StartColumn 10 and col 12,
            // t = 2/4 = 0.5. A one-cell span uses t = 0, which gives the start color and avoids
            // dividing by zero.
            var t = g.Count <= 1 ? 0.0 : (double)(col - span.Value.StartColumn) / (g.Count - 1);
            return ColorMath.Lerp(g.StartColor, g.EndColor, t);
        }
        // For a flow-through parent, a suppressed result shows no color even if the cell holds
        // one. Resolved hex gets a '#' prefix.
        if (LightingGroups.VisualFlowThroughParents.Contains(label))
        {
            var (suppressed, visual) = LightingResolution.ResolveParentCellDisplay(Show, label, col);
            return !suppressed && visual is not null ? $"#{visual}" : null;
        }
        // A child of a flow-through parent is resolved together with its parent. A null result
        // shows no color, and the child's own cell color is never consulted.
        if (LightingGroups.ChildToFlowThroughParent.TryGetValue(label, out var parentLabel))
        {
            var visual = LightingResolution.ResolveChildCellDisplay(Show, label, parentLabel, col);
            return visual is not null ? $"#{visual}" : null;
        }
        // The cell's Color wins over VisualColor. A missing cell gives null.
        var cell = Show.GetCell(label, col);
        return cell?.Color ?? cell?.VisualColor;
    }
    /// <summary>
    /// Builds the user message for a blocked level change. Any label other than Spout or Helix gets
    /// the generic text.
    /// </summary>
    private static string SpoutHelixMessage(string rowLabel) => rowLabel switch
    {
        "Spout" => "Cannot set Spout level - Helix is active. Set Helix to level 0 first.",
        "Helix" => "Cannot set Helix level - Spout is active. Set Spout to level 0 first.",
        _ => "Cannot set water level: conflicting Spout/Helix fixture is active",
    };

    // ----- Coordinate helpers ----------------------------------------------------------------

    private int RowAt(double y) => (int)(y / Viewport.RowHeight);
    /// <summary>
    /// Math.Floor keeps x positions just left of column 0 at -1; a plain cast would truncate them
    /// to 0. RowAt uses the plain cast.
    /// </summary>
    private int ColAt(double x) => (int)Math.Floor(Viewport.XToColumn(x));

    // ----- Selection and editing -------------------------------------------------------------

    /// <summary>True when the row index is the Selection row.</summary>
    private bool IsSelectionRow(int row) => row >= 0 && row < _visibleRows.Count
        && _visibleRows[row].Label == "Selection";

    /// <summary>
    /// True while the column-range pick menu is shown: a pick is pending and not dismissed,
    /// the show is neither playing nor read-only, the hover column is within one column of
    /// the start, and the Selection row is visible.
    /// </summary>
    private bool PickMenuVisible => _pickStartCol is { } pick
                                    && !_pickMenuDismissed && !IsPlaying && !IsReadOnly
                                    && Math.Abs(_pickHoverCol - pick) + 1 <= 2
                                    && PickMenuRow() >= 0;

    /// <summary>Index of the Selection row in the visible rows, or -1 when it isn't
    /// among them.</summary>
    private int PickMenuRow() => _visibleRows.FindIndex(r => r.Label == SelectionRowLabel);

    /// <summary>Panel (viewport) bounds of the pick menu, clamped horizontally between the
    /// label gutter and the right edge.</summary>
    private Rect PickMenuBounds()
    {
        // The menu is one fixed-width item wide and one item height per entry tall.
        double w = PickMenuItemWidth, h = PickMenuItemHeight * PickMenuItems.Length;
        // The menu is aligned to the pick's start column. With no pick pending, GetValueOrDefault
        // falls back to column 0.
        double x = Viewport.ColumnToX(_pickStartCol.GetValueOrDefault());
        // The right clamp keeps the whole menu plus 2 units inside the control. When the control
        // is narrower than that, Math.Max wins and the menu sits at the label gutter.
        x = Math.Max(Viewport.HeaderWidth, Math.Min(x, ActualWidth - w - 2));
        // Opens just below the Selection row.
        double y = (PickMenuRow() + 1) * Viewport.RowHeight + 2;
        return new Rect(x, y, w, h);
    }

    private int PickMenuItemAt(Point p)
    {
        // Points outside the menu return -1, which callers treat as "no item".
        Rect b = PickMenuBounds();
        if (!b.Contains(p)) return -1;
        // The item index is the vertical offset divided by item height. Math.Min maps a point on
        // the inclusive bottom edge, where the quotient equals the item count, onto the last item.
        return Math.Min((int)((p.Y - b.Y) / PickMenuItemHeight), PickMenuItems.Length - 1);
    }

    /// <summary>Applies a pick-menu item from the clicked column: "Off" clears the selection,
    /// ×N selects N×10 columns clamped to the last column, and the whole-track item runs to
    /// the last column.</summary>
    private void ApplyPickMenuItem(int item)
    {
        // The start column comes from the pending pick, so nothing happens unless a first click
        // has been made.
        if (Show == null || _pickStartCol is not { } c) return;
        // Index of the last column, floored at 0 for a show with no columns.
        int max = Math.Max(0, Show.TotalCols - 1);
        int mult = PickMenuItems[item].Seconds;
        // A multiplier of 0 is the "Off" item. ClearSelection also ends the pending pick.
        if (mult == 0)
        {
            ClearSelection();
            return;
        }
        // The whole-track item uses int.MaxValue and runs to the last column. Otherwise the span
        // is mult×10 columns, at least one: c = 40 with ×3 gives 40..69, cut to max if the show is
        // shorter.
        int last = mult == int.MaxValue ? max :
                   Math.Min(c + Math.Max(1, mult * 10) - 1, max);
        // c was read before EndSelectionPick clears _pickStartCol, so the start column survives
        // the reset.
        EndSelectionPick();
        _selectionAnchorRow = 0;
        _selectionAnchorCol = c;
        // The selection covers every visible row. Math.Max keeps the last row at 0 when no rows
        // are visible.
        SetSelection(new GridSelection(0, Math.Max(0, _visibleRows.Count - 1), c, last));
        InvalidateVisual();
    }

    /// <summary>Left-click on the Selection row: a click on a menu item applies it; otherwise
    /// the first click starts the pick and the second selects the columns between the two
    /// clicks across all rows.</summary>
    private void HandleSelectionPickClick(Point p)
    {
        if (Show == null) return;
        // A click on an open menu item takes priority over picking a column.
        if (PickMenuVisible && PickMenuItemAt(p) is var item && item >= 0)
        {
            ApplyPickMenuItem(item);
            return;
        }
        // The clicked column is clamped into the show, so clicks past either end pick the first or
        // last column.
        int col = Math.Clamp(ColAt(p.X), 0, Math.Max(0, Show.TotalCols - 1));
        if (_pickStartCol is not { } first)
        {
            // Setting the hover column to the clicked column puts their distance at 0, so
            // PickMenuVisible is true right away.
            _pickStartCol = _pickHoverCol = col;
            _pickMenuDismissed = false;
            _pickMenuHoverItem = -1;
            InvalidateVisual();
            return;
        }
        EndSelectionPick();
        // The two clicks may come in either order. A first click at 30 and a second at 12 selects
        // 12..30, anchored at 12.
        int l = Math.Min(first, col), r = Math.Max(first, col);
        _selectionAnchorRow = 0;
        _selectionAnchorCol = l;
        SetSelection(new GridSelection(0, Math.Max(0, _visibleRows.Count - 1), l, r));
        InvalidateVisual();
    }

    /// <summary>Ends the pending pick and stops any drag-edge autoscroll.</summary>
    private void EndSelectionPick()
    {
        // These resets match the state a new first click sets in HandleSelectionPickClick.
        _pickStartCol = null;
        _pickMenuDismissed = false;
        _pickMenuHoverItem = -1;
        UpdateDragEdgeAutoScroll(0);
    }

    public (int First, int Last)? GetSelectedColumnRange()
    {
        // Only the column span is reported; the selection's rows are ignored.
        if (_selection is not { } s) return null;
        return (s.FirstCol, s.LastCol);
    }

    /// <summary>
    /// Raised whenever the selection is set.
    /// </summary>
    public event Action? SelectionChanged;

    private void SetSelection(GridSelection? value)
    {
        // A selection change retires any pending deferred palette paint — its column range was the OLD selection's.
        if (!Equals(_selection, value)) _paletteColorPending = false;
        _selection = value;
        // Raised on every call, even when the value has not changed.
        SelectionChanged?.Invoke();
    }

    /// <summary>True if any Lighting row cell in the selection (from column 1 on) already
    /// holds a color.</summary>
    private bool SelectionHasPaintedLightingCell()
    {
        if (Show is null || _selection is not { } s) return false;
        // The loop stops at the end of the visible list, even if the selection claims more rows.
        for (int r = s.FirstRow; r <= s.LastRow && r < _visibleRows.Count; r++)
        {
            var label = _visibleRows[r].Label;
            if (!IsLightingRow(label)) continue;
            // Column 0 is never checked, so a color there does not defer a palette paint.
            for (int c = Math.Max(s.FirstCol, 1); c <= s.LastCol; c++)
                if (Show.GetCell(label, c)?.Color is not null) return true;
        }
        return false;
    }

    /// <summary>Palette paint entry point: paints <paramref name="hex"/> across the selection
    /// unless it already holds Lighting colors, in which case the paint is marked pending.</summary>
    public void PaintSelectionColorFromPalette(string hex)
    {
        if (SelectionHasPaintedLightingCell())
        {
            // Defer the paint; the pending flag is cleared by the next selection change.
            _paletteColorPending = true;
            return;
        }
        // A direct paint also retires any earlier deferred paint.
        _paletteColorPending = false;
        PaintSelectionColor(hex);
    }

    /// <summary>
    /// True when the selection spans at least two columns and at least one selected, visible row is
    /// a Lighting row.
    /// </summary>
    public bool HasMultiColumnLightingSelection => _selection is { } s &&
        s.LastCol - s.FirstCol + 1 > 1 &&
        Enumerable.Range(s.FirstRow, s.LastRow - s.FirstRow + 1)
            .Any(r => r < _visibleRows.Count && IsLightingRow(_visibleRows[r].Label));

    public bool HasMultiColumnLightingEffectsSelection =>
        GetLightingEffectsSelectionRange() is { } r && r.LastCol - r.FirstCol + 1 >= 2;

    public bool HasSelection => _selection is not null;

    public void ClearSelection()
    {
        // Ending the pick first also hides the pick menu and stops drag-edge autoscroll.
        EndSelectionPick();
        SetSelection(null);
        InvalidateVisual();
    }

    /// <summary>
    /// The selected column span when the Wave row is the selection's only row. Null for
    /// anything else.
    /// </summary>
    public (int FirstCol, int LastCol)? GetWaveSelectionRange()
    {
        if (_selection is not { } s) return null;
        // Only a single-row selection counts. Because Wave 2.0 keeps the "Wave" label, its header
        // row qualifies too.
        if (s.FirstRow != s.LastRow) return null;
        if (s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count) return null;
        if (_visibleRows[s.FirstRow].Label != "Wave") return null;
        return (s.FirstCol, s.LastCol);
    }

    /// <summary>
    /// firstCol is where writing starts. WaveEditing.WriteSpan decides the end and returns it.
    /// </summary>
    public void ApplyWaveConfig(WaveConfig config, int firstCol)
    {
        if (Show == null) return;
        var tracker = new ChangeSetBuilder(Show);
        int lastCol = WaveEditing.WriteSpan(Show, tracker, config, firstCol);
        // The description counts the written span: 10..19 gives "10 cell(s)". Unlike the chase
        // commit, a step is recorded even when nothing changed.
        History?.Record("wave", $"Wave • {lastCol - firstCol + 1} cell(s)", tracker.Build());
        ClearSelection();
    }

    public void SelectColumns(int firstCol, int lastCol)
    {
        if (_visibleRows.Count == 0) return;
        // Spans every visible row. The columns are stored as given, without clamping to the show.
        SetSelection(new GridSelection(0, _visibleRows.Count - 1, firstCol, lastCol));
        InvalidateVisual();
    }

    /// <summary>
    /// Selects the given column range on the Wave header row only.
    /// No-op if there is no Wave row.
    /// </summary>
    public void SelectWaveRange(int firstCol, int lastCol)
    {
        // With no Wave row visible, the current selection is left as it was.
        int row = _visibleRows.FindIndex(r => r.Label == "Wave");
        if (row < 0) return;
        SetSelection(new GridSelection(row, row, firstCol, lastCol));
        InvalidateVisual();
    }

    public (int FirstCol, int LastCol)? GetLightingEffectsSelectionRange()
    {
        if (_selection is not { } s) return null;
        if (s.FirstRow != s.LastRow) return null;
        if (s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count) return null;
        // The row must pass LightingEffectsEditing.IsFxRow, so any fx row label qualifies, not a
        // fixed one.
        if (!IsLightingEffectsRow(_visibleRows[s.FirstRow].Label)) return null;
        return (s.FirstCol, s.LastCol);
    }

    /// <summary>The fx row label holding the current single-row selection, or null.</summary>
    public string? GetLightingEffectsSelectionRowLabel()
    {
        if (_selection is not { } s) return null;
        if (s.FirstRow != s.LastRow) return null;
        if (s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count) return null;
        var label = _visibleRows[s.FirstRow].Label;
        return IsLightingEffectsRow(label) ? label : null;
    }

    public void SelectLightingEffectsRange(string fxRowLabel, int firstCol, int lastCol)
    {
        // The label must match the visible row exactly. A hidden fx row leaves the selection
        // untouched.
        int row = _visibleRows.FindIndex(r => r.Label == fxRowLabel);
        if (row < 0) return;
        SetSelection(new GridSelection(row, row, firstCol, lastCol));
        InvalidateVisual();
    }

    /// <summary>Water-row analog of <see cref="SelectLightingEffectsRange"/>: expands the water
    /// section first so the row is found, then selects its column range.</summary>
    public void SelectWaterRange(string rowLabel, int firstCol, int lastCol)
    {
        // Remove returns true only when the water section was collapsed, so the rows are rebuilt
        // only then. A row in any other collapsed section is still not found.
        if (_collapsedSections.Remove("WATER | Notes")) RecomputeVisibleRows();
        int row = _visibleRows.FindIndex(r => r.Label == rowLabel);
        if (row < 0) return;
        SetSelection(new GridSelection(row, row, firstCol, lastCol));
        InvalidateVisual();
    }

    // ----- Chase selection + menus + commits ----------------------------------------------------

    public bool HasMultiColumnChaseSelection =>
        GetChaseSelectionRange() is { } r && r.LastCol - r.FirstCol + 1 >= 2;

    public (int FirstCol, int LastCol)? GetChaseSelectionRange()
    {
        if (_selection is not { } s) return null;
        if (s.FirstRow != s.LastRow) return null;
        if (s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count) return null;
        // Same single-row rule as the Wave and fx getters, keyed on the "Chase" label.
        if (!IsChaseRow(_visibleRows[s.FirstRow].Label)) return null;
        return (s.FirstCol, s.LastCol);
    }

    public (int FirstCol, int LastCol)? GetRearrangeSelectionRange()
    {
        if (_selection is not { } s) return null;
        if (s.FirstRow != s.LastRow) return null;
        if (s.FirstRow < 0 || s.FirstRow >= _visibleRows.Count) return null;
        // Matches the transient Rearrange row, which exists only while rearrange mode is active.
        if (!IsRearrangeRow(_visibleRows[s.FirstRow].Label)) return null;
        return (s.FirstCol, s.LastCol);
    }

    /// <summary>Creates the Rearrange selector row and pre-seeds the requested movement mode.</summary>
    public void OpenRearrangeMode(RetimeScope scope = RetimeScope.All)
    {
        // Reopening with a different scope falls through, which relabels the row and resets the
        // drag state.
        if (_rearrangeModeActive && _rearrangeScope == scope)
        {
            // Same mode already open — nothing to do.
            return;
        }
        _rearrangeScope = scope;
        // Any rearrange drag in progress is dropped when the mode is opened or switched.
        _rearrangeDragActive = false;
        _rearrangeModeActive = true;

        // If the user's prior selection is on the erasable Selection row, drop it (it
        // gets wiped by RecomputeVisibleRows). Other-row selections persist.
        if (_selection is { } r && r.FirstRow < _visibleRows.Count && _visibleRows[r.FirstRow].Label == "Selection")
            SetSelection(null);

        // Rebuilding puts the Rearrange row where the Selection row was, just above Wave.
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    public void CloseRearrangeMode()
    {
        // Closing when the mode is not open does nothing, so the rows are not rebuilt.
        if (!_rearrangeModeActive) return;
        _rearrangeModeActive = false;
        _rearrangeDragActive = false;

        // If the user's prior selection was on the transient Rearrange row,
        // drop it (RecomputeVisibleRows wipes that row).
        if (_selection is { } r && r.FirstRow < _visibleRows.Count && IsRearrangeRow(_visibleRows[r.FirstRow].Label))
            SetSelection(null);

        // Rebuilding restores the Selection row above Wave.
        RecomputeVisibleRows();
        InvalidateVisual();
    }

    /// <summary>
    /// Selects the given column range on the Chase header row only. Symmetric with
    /// <see cref="SelectWaveRange"/>. No-op if there is no Chase row.
    /// </summary>
    public void SelectChaseRange(int firstCol, int lastCol)
    {
        // With no Chase row visible, the current selection is left as it was.
        int row = _visibleRows.FindIndex(r => r.Label == "Chase");
        if (row < 0) return;
        SetSelection(new GridSelection(row, row, firstCol, lastCol));
        InvalidateVisual();
    }

    /// <summary>
    /// Writes the chase span and its water levels, records them as one undo step when
    /// anything changed, then clears the selection.
    /// </summary>
    public void ApplyChaseConfig(ChaseConfig config, int firstCol, int lastCol)
    {
        if (Show == null) return;
        var tracker = new ChangeSetBuilder(Show);

        // The span and the water levels share one tracker, so both sets of writes become a single
        // undo step.
        ChaseEditing.WriteSpan(Show, tracker, config, firstCol, lastCol);

        WriteChaseWaterLevels(tracker, config, firstCol, lastCol);

        // Record the Chase writes as ONE undo step.
        var changes = tracker.Build();
        // The description counts tracked entries, which include the water-level cells as well as
        // the span cells.
        if (changes.Count > 0)
            History?.Record("chase", $"Chase • {changes.Count} cell(s)", changes);

        ClearSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// Writes each chase target row's level sequence into its water cells across the span,
    /// skipping columns that repeat the previous column's level.
    /// </summary>
    private void WriteChaseWaterLevels(ChangeSetBuilder tracker, ChaseConfig config, int firstCol, int lastCol)
    {
        if (Show == null) return;
        // The timeline may hold rows that no step targets; those rows are skipped.
        var targets = config.Steps.Select(s => s.Target).ToHashSet();
        foreach (var (parentLabel, sequence) in ChaseEditing.BuildTimeline(config, firstCol, lastCol))
        {
            if (!targets.Contains(parentLabel)) continue;
            // Only changes are written. A sequence 0,0,3,3,0 over columns 20–24 writes columns 20,
            // 22 and 24. The first column is always written, and skipped columns keep whatever
            // level they already had.
            int? last = null;
            for (int col = firstCol; col <= lastCol; col++)
            {
                // The sequence is read relative to firstCol, one entry per column of the span.
                int level = sequence[col - firstCol];
                if (last is int l && l == level) continue; // same as the previous column → skip
                tracker.Track(parentLabel, col);
                Show.GetOrCreateCell(parentLabel, col).Water = level;
                last = level;
            }
        }
    }

    /// <summary>Clears the water level of every chase target row cell in the span, once per
    /// cell, removing cells left empty.</summary>
    private void ClearChaseWaterCells(ChaseConfig config, int firstCol, int lastCol, ChangeSetBuilder tracker,
                                       HashSet<(string Label, int Col)> clearedCells)
    {
        // The rows come from ChaseEditing.TargetRows, not from config. clearedCells is shared by
        // the caller, so a cell already handled in an earlier pass is skipped.
        if (Show == null || config == null) return;
        foreach (var waterLabel in ChaseEditing.TargetRows)
        {
            for (int col = firstCol; col <= lastCol; col++)
            {
                if (!clearedCells.Add((waterLabel, col))) continue;
                var cell = Show.GetCell(waterLabel, col);
                if (cell?.Water is null) continue;
                // The cell is tracked before it is changed, the same order WriteChaseWaterLevels
                // uses.
                tracker.Track(waterLabel, col);
                cell.Water = null;
                Show.RemoveCellIfEmpty(waterLabel, col, cell);
            }
        }
    }

    /// <summary>
    /// The target rows are the prefix followed by 1..count, so a count of 3 checks the prefix with
    /// 1, 2 and 3 appended.
    /// </summary>
    private bool ModuleRowsHaveColor(string fxRowLabel, int col)
    {
        if (Show == null) return false;
        var (targetPrefix, count) = LightingEffectsEditing.GetTargetRowInfo(fxRowLabel);
        for (int i = 1; i <= count; i++)
        {
            if (Show.GetCell($"{targetPrefix}{i}", col)?.Color is not null) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks outward from the anchor and stops just before the first column whose module rows hold
    /// a color. With anchor 10 going forward and color at 14, the result is 13. If column 11 is
    /// colored, the result is the anchor itself. With no color found, the result is the show's edge
    /// column.
    /// </summary>
    private int MaxLightingEffectsSelectionCol(string fxRowLabel, int anchorCol, bool forward)
    {
        // With no show loaded the reach is unbounded in the given direction.
        if (Show == null) return forward ? int.MaxValue : int.MinValue;
        int end = forward ? Show.TotalCols - 1 : 0;
        int step = forward ? 1 : -1;
        int col = anchorCol + step;
        while (forward ? col <= end : col >= end)
        {
            if (ModuleRowsHaveColor(fxRowLabel, col)) return col - step;
            col += step;
        }
        return end;
    }

    /// <summary>
    /// Commits a Lighting Effects configuration (palette indices) to the current selection.
    /// </summary>
    public void ApplyLightingEffectsConfig(LightingEffectsConfig config, int firstCol, int lastCol)
    {
        if (Show == null) return;
        // A config without an fx row writes to the "Lighting Effects" row.
        var fxRow = config.FxRow ?? "Lighting Effects";
        var tracker = new ChangeSetBuilder(Show);
        LightingEffectsEditing.WriteSpan(Show, tracker, config, fxRow, firstCol, lastCol);
        // The step is recorded whether or not anything changed, with a count taken from the column
        // span.
        History?.Record("lighting-effects", $"{LightingEffectsDisplayName(fxRow)} • {lastCol - firstCol + 1} cell(s)", tracker.Build());
        ClearSelection();
    }

    /// <summary>
    /// Undo-history name of an fx row: "Peacock FX" for the peacock row, "Module FX" otherwise.
    /// </summary>
    private static string LightingEffectsDisplayName(string fxRowLabel) => fxRowLabel == "Peacock FX" ? "Peacock FX" : "Module FX";

    // ----- Sparkle pattern builder ------------------------------------------------------------

    /// <summary>
    /// Generates a sparkle pattern, one step per speed-derived block of columns:
    ///  - Random: the modules are shuffled and paired with the glints.
    ///  - Other modes: one module per step, never the same as the previous step's.
    /// </summary>
    public List<SparkleStep> BuildSparklePattern(IReadOnlyList<string> moduleLabels, IReadOnlyList<string> glintHexes, double speedSeconds, int firstCol, int lastCol, string mode = "Random")
    {
        if (moduleLabels.Count == 0) return null!;

        // Speed sets the block width in 0.1-second columns, at least one. 0.35 s rounds 3.5 to 4,
        // while 0.25 s rounds 2.5 to 2, because Math.Round rounds halves to even.
        int cellsPerBeat = Math.Max(1, (int)Math.Round(speedSeconds / 0.10));
        var steps = new List<SparkleStep>();

        if (mode == "Random")
        {
            // Blocks stop at lastCol. Columns 10–20 with 4 per block give 10–13, 14–17 and 18–20.
            for (int col = firstCol; col <= lastCol; col += cellsPerBeat)
            {
                int end = Math.Min(col + cellsPerBeat - 1, lastCol);
                // Each block gets a fresh order from SparkleRandom. The modules and glints are
                // paired by position, so the shorter list sets how many pairs there are.
                var shuffled = moduleLabels.OrderBy(_ => SparkleRandom.Next()).ToList();
                int available = Math.Min(shuffled.Count, glintHexes.Count);
                var moduleGlints = new List<(string Label, string Hex)>(available);
                for (int k = 0; k < available; k++)
                    moduleGlints.Add((shuffled[k], glintHexes[k]));

                steps.Add(new SparkleStep(col, end, moduleGlints));
            }
            return steps;
        }

        // Other modes rely on the active glint palette.
        if (glintHexes.Count == 0) return steps;

        string? previousModule = null;
        int glintCursor = 0;  // cycles through the palette one tick at a time for Cycle / FadeCycle
        for (int col = firstCol; col <= lastCol; col += cellsPerBeat)
        {
            int end = Math.Min(col + cellsPerBeat - 1, lastCol);

            // The previous step's module is excluded so no module repeats back to back. With a
            // single module, that module is used every step.
            var available = moduleLabels.Count > 1
                ? moduleLabels.Where(m => m != previousModule).ToList()
                : moduleLabels.ToList();

            var picked = available[SparkleRandom.Next(available.Count)];
            previousModule = picked;

            // Cycle modes advance one glint per step and wrap: three glints give 0, 1, 2, 0. All
            // other modes use the first glint.
            var hex = (mode == "Cycle" || mode == "FadeCycle")
                ? glintHexes[glintCursor++ % glintHexes.Count]
                : glintHexes[0];

            steps.Add(new SparkleStep(col, end, new List<(string, string)> { (picked, hex) }));
        }

        return steps;
    }

    /// <summary>The configured glints the sparkle mode uses: one for the fade modes, seven for
    /// the cycle modes, three otherwise; unset glints are skipped.</summary>
    private static List<string> SparkleGlintsForMode(LightingEffectsConfig config)
    {
        // Unknown modes, Random included, fall into the three-glint case.
        string?[] glints = config.SparkleMode switch
        {
            "FadeDown" or "FadeUpDown" => new string?[] { config.SparkleGlint1 },
            "Cycle" or "FadeCycle" => new string?[]
            {
                config.SparkleGlint1, config.SparkleGlint2, config.SparkleGlint3, config.SparkleGlint4,
                config.SparkleGlint5, config.SparkleGlint6, config.SparkleGlint7,
            },
            _ => new string?[] { config.SparkleGlint1, config.SparkleGlint2, config.SparkleGlint3 },
        };
        // Unset glints are dropped and the rest keep their order, so glint indices in
        // BuildSparklePattern can shift.
        return glints.Where(g => g != null).Select(g => g!).ToList();
    }
}
