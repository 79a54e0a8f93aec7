/*
 * Paints the Wave-2 overlays on the timeline grid: the pending create stage with its optional
 * hatched tail, the outline of the selected block and a ghost while a drag has moved. Each overlay
 * turns inclusive start and end columns into pixel edges through Viewport and finds its row by
 * index in the visible rows. The shared brushes, pens, typefaces, hover labels, quick-pick entries
 * and row labels are built once as static fields. HoldForwardScanner sorts a row's matching cells
 * by column and answers forward-only queries for the value held at a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// The single custom-drawn timeline grid, rendered with WPF DrawingContext.
/// </summary>
public sealed partial class TimelineGridControl : FrameworkElement
{
    public sealed partial record Wave2PendingBlock(int Layer, int StartCol, int EndCol, bool Retain = false, int TailCells = 0);

    /// <summary>
    /// A sweep range between two columns, with its effect and layer; EditingId is an optional block
    /// id and defaults to null.
    /// </summary>
    public sealed record SweepPending(int StartCol, int EndCol, SweepEffect Effect, Guid? EditingId = null, int Layer = 0);

    private readonly record struct WaveEdgeHit(int Row, int StartCol, int EndCol, bool IsLeftEdge);

    // Draws the pending Wave-2 create stage, the selected Wave-2 block outline and the drag ghost.
    private void DrawWave2Overlays(DrawingContext dc)
    {
        // When Wave-2 is disabled none of the three overlays is drawn.
        if (!_wave2Enabled) return;
        double rowHeight = Viewport.RowHeight;

        var pending = _wave2Pending;
        if (pending is not null)
        {
            // Gives -1 when the layer's row is not among the visible rows, and the pending block
            // is then skipped.
            int row = _visibleRows.FindIndex(r => r.Label == Wave2View.LayerLabel(pending.Layer));
            if (row >= 0)
            {
                // Columns are inclusive, so the right edge is the left edge of EndCol + 1;
                // StartCol 4 and EndCol 6 paint three columns. Clamping the left edge to
                // HeaderWidth keeps a block that is scrolled left from painting over the row
                // headers.
                double x0 = Math.Max(Viewport.HeaderWidth, Viewport.ColumnToX(pending.StartCol));
                double x1 = Viewport.ColumnToX(pending.EndCol + 1);
                // Retain picks the first of the two ARGB values, otherwise the second.
                uint argb = pending.Retain ? 0xFF7B4FC9u : 0xFF0F7C8Fu;
                // Shifting and casting to byte keeps each colour byte in turn (argb >> 16 leaves
                // red in the low byte). The packed alpha is dropped and replaced with 176 so the
                // fill is partly transparent.
                var fill = new SolidColorBrush(Color.FromArgb(176, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
                // Skipped when the block lies wholly behind the header. The height is one pixel
                // short of the row.
                if (x1 > x0)
                    dc.DrawRectangle(fill, null, new Rect(x0, row * rowHeight, Math.Max(1, x1 - x0), rowHeight - 1));
                // The tail starts where the block ends and runs TailCells more columns, drawn with
                // a hatch built from the same ARGB value.
                if (pending.TailCells > 0)
                {
                    double tailX0 = Math.Max(Viewport.HeaderWidth, x1);
                    // EndCol 6 with TailCells 2 covers columns 7 and 8, so the right edge is
                    // ColumnToX(9).
                    double tailX1 = Viewport.ColumnToX(pending.EndCol + 1 + pending.TailCells);
                    if (tailX1 > tailX0)
                        dc.DrawRectangle(Wave2WpfPainter.HatchOf(argb), null, new Rect(tailX0, row * rowHeight, tailX1 - tailX0, rowHeight - 1));
                }
            }
        }

        // The selection is looked up by block id each frame, so an id with no matching block draws
        // nothing.
        if (SelectedWave2BlockId is Guid id)
        {
            var selected = _wave2Layers.Blocks.FirstOrDefault(v => v.Block.Id == id);
            if (selected is not null)
            {
                double x0 = Math.Max(Viewport.HeaderWidth, Viewport.ColumnToX(selected.StartCol));
                double x1 = Viewport.ColumnToX(selected.EndCol + 1);
                int row = _visibleRows.FindIndex(r => r.Label == Wave2View.LayerLabel(selected.Layer));
                // The half-pixel offset and the height two pixels short keep the 1.5 pixel pen
                // inside its row.
                if (x1 > x0 && row >= 0)
                    dc.DrawRectangle(null, Wave2SelectionPen, new Rect(x0, row * rowHeight + 0.5, x1 - x0, rowHeight - 2));
            }
        }

        // The ghost only appears once the pointer has moved, so a plain click on a block draws
        // none.
        if (_wave2DragKind != Wave2DragKind.None && _wave2DragMoved)
        {
            var candidate = Wave2DragCandidate();
            // The ghost uses the row stored for the drag, not a lookup by layer label, so it sits
            // on whatever row the drag is over.
            if (candidate is not null && _wave2DragRow >= 0)
            {
                double x0 = Math.Max(Viewport.HeaderWidth, Viewport.ColumnToX(candidate.StartCol));
                double x1 = Viewport.ColumnToX(candidate.EndCol + 1);
                if (x1 > x0)
                    dc.DrawRectangle(Wave2GhostFill, Wave2GhostPen, new Rect(x0, _wave2DragRow * rowHeight + 0.5, x1 - x0, rowHeight - 2));
            }
        }
    }

    /// <summary>
    /// Outline and dashed ghost styles for sweep blocks, matching the Wave-2 ones further down.
    /// </summary>
    private static readonly Pen SweepSelectionPen = Freeze(new Pen(Brushes.White, 1.5));
    private static readonly Pen SweepGhostPen = Freeze(new Pen(Brushes.White, 1.5) { DashStyle = DashStyles.Dash });
    private static readonly Brush SweepGhostFill = Freeze(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)));
    private static readonly Typeface HeaderTypeface = new("Segoe UI");
    private static readonly Typeface BoldTypeface =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Brush WaterBlue = new SolidColorBrush(Color.FromRgb(0, 84, 147));
    private static readonly Brush WaterHoldBrush = new SolidColorBrush(Color.FromArgb(128, 0, 84, 147));
    private static readonly Brush WaterShortSegmentYellow = new SolidColorBrush(Color.FromRgb(255, 214, 0));
    private static readonly Brush WaterShortSegmentHoldBrush = new SolidColorBrush(Color.FromArgb(128, 255, 214, 0));
    private static readonly Brush SweepActiveOrange = new SolidColorBrush(Color.FromRgb(255, 140, 0));
    private static readonly Brush LightsGreen = new SolidColorBrush(Color.FromRgb(0, 144, 81));
    private static readonly Brush ChaseTeal = new SolidColorBrush(Color.FromRgb(0, 139, 139));
    private static readonly Brush ResetRed = new SolidColorBrush(Color.FromRgb(211, 47, 47));
    private static readonly Brush WaveIndividualGreen = new SolidColorBrush(Color.FromRgb(46, 158, 79));
    private static readonly Brush FunctionsBandPurple = new SolidColorBrush(Color.FromRgb(123, 31, 162));
    private static readonly Brush FunctionsRowPurple = new SolidColorBrush(Color.FromRgb(139, 71, 137));
    private static readonly Brush ChildGray = new SolidColorBrush(Color.FromRgb(214, 214, 214));
    private static readonly Brush RearrangeYellow = new SolidColorBrush(Color.FromRgb(255, 236, 179));
    private static readonly Brush EmptyCellBrush = new SolidColorBrush(Color.FromRgb(139, 139, 139));
    private static readonly Brush BelowContentBrush = new SolidColorBrush(Color.FromRgb(26, 26, 26));
    private static readonly Brush GridLineBrush = new SolidColorBrush(Color.FromRgb(31, 31, 31));
    private static readonly Brush PlayheadBrush = new SolidColorBrush(Color.FromRgb(255, 59, 59));
    private static readonly Brush WhiteText = Brushes.White;
    private static readonly Brush BlackText = Brushes.Black;
    private static readonly Brush SelectionFill = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
    private static readonly Brush SelectionBorder = Brushes.White;
    private static readonly Brush RowHighlightBrush = new SolidColorBrush(Color.FromArgb(96, 0, 150, 255));
    private static readonly Brush ColumnHighlightBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255));
    private static readonly Pen GridPen = new(GridLineBrush, 1);
    private static readonly Pen PlayheadPen = new(PlayheadBrush, 1);
    private static readonly Pen SelectionPen = new(SelectionBorder, 1.5);
    // Drag source and drop target outlines.
    private static readonly Pen MoveDragSourcePen = new(Brushes.White, 1.5) { DashStyle = DashStyles.Dash };
    private static readonly Pen MoveDragTargetPen =
        new(new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F)), 2);
    private static readonly Brush RangeHighlightFill = new SolidColorBrush(Color.FromArgb(70, 255, 220, 0));
    private static readonly Pen RangeHighlightPen =
        new(new SolidColorBrush(Color.FromArgb(200, 255, 220, 0)), 2);
    private static readonly Brush HatchBrush = BuildHatchBrush();
    private static readonly Brush SpoutHelixBlockedBrush = new SolidColorBrush(Color.FromRgb(74, 74, 74));

    // Parent group -> child rows, used to outline the rows a cascading clear will hit.
    private static readonly IReadOnlyDictionary<string, string[]> ClearCascadeChildren = ZALNOLIN.Core.LightingGroups.ParentToChildren;

    /// <summary>
    /// Maps full row labels to the short codes shown as hover labels; rows not listed here have no
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, string> HoverHintLabels = new()
    {
        ["Ring 1 -> A"] = "1A",
        ["Ring 1 -> B"] = "1B",
        ["Ring 3 -> A"] = "3A",
        ["Ring 3 -> B"] = "3B",
        ["Ring 4 -> A"] = "4A",
        ["Ring 4 -> B"] = "4B",
        ["Ring 5 -> A"] = "5A",
        ["Ring 5 -> B"] = "5B",
        ["Candelabra -> A"] = "CA",
        ["Candelabra -> B"] = "CB",
        ["Sweeps -> A"] = "SA",
        ["Sweeps -> B"] = "SB",
        ["Peacock"] = "P",
        ["Helix"] = "H",
        ["Spout"] = "Sp",
        ["Doves"] = "D",
        ["Bazookas"] = "B",
        ["Curtain"] = "Cu",
    };

    private static readonly Brush CoachBand = new SolidColorBrush(Color.FromRgb(180, 123, 10));
    private static readonly Brush CoachHighlightFill = new SolidColorBrush(Color.FromArgb(60, 255, 193, 7));
    private static readonly Brush CoachRowBandFill = new SolidColorBrush(Color.FromArgb(144, 255, 224, 130));
    private static readonly Pen CoachHighlightPen =
        new(new SolidColorBrush(Color.FromArgb(176, 255, 193, 7)), 1);

    /// <summary>
    /// Names of the child rows that belong to a sweep row.
    /// </summary>
    private static readonly string[] SweepChildRows = { "Speed", "Direction", "Distance" };

    /// <summary>
    /// Each label is paired with a value in seconds. The End of song and Cancel selection entries
    /// hold int.MaxValue and 0 rather than an ordinary duration.
    /// </summary>
    private static readonly (string Label, int Seconds)[] PickMenuItems =
    {
        ("+15 seconds", 15),
        ("+30 seconds", 30),
        ("+1 minute", 60),
        ("End of song", int.MaxValue),
        ("Cancel selection", 0),
    };

    /// <summary>
    /// A single shared Random is reused across all draws.
    /// </summary>
    private static readonly Random SparkleRandom = new();
    /// <summary>
    /// Five colour strings in hex form.
    /// </summary>
    private static readonly string[] FirePalette = { "#8B0000", "#FF4500", "#FF8C00", "#FFA500", "#FFD700" };
    /// <summary>
    /// Built once when the type is first used, from GridLayout.Rows at that moment.
    /// </summary>
    private static readonly List<string> AllRowLabels = GridLayout.Rows.Select(r => r.Label).ToList();

    private static readonly Brush OwnershipBandFill = new SolidColorBrush(Color.FromArgb(176, 249, 115, 22));
    private static readonly Pen Wave2SelectionPen = Freeze(new Pen(Brushes.White, 1.5));
    private static readonly Pen Wave2GhostPen = Freeze(new Pen(Brushes.White, 1.5) { DashStyle = DashStyles.Dash });
    private static readonly Brush Wave2GhostFill = Freeze(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)));

    /// <summary>
    /// Section headers always count as expanded, so a header stays visible even when its own
    /// section is collapsed.
    /// </summary>
    private bool IsRowSectionExpanded(DisplayRow r) =>
        r.Kind == DisplayRowKind.SectionHeader || !_collapsedSections.Contains(r.SectionKey);

    /// <summary>
    /// Only group child rows depend on whether their group is collapsed; every other kind counts as
    /// expanded.
    /// </summary>
    private bool IsRowGroupExpanded(DisplayRow r) =>
        r.Kind != DisplayRowKind.GroupChild || !_collapsedGroups.Contains(r.GroupKey);

    /// <summary>
    /// The tooltip is updated before the redraw is queued, so both reflect the same hover state.
    /// </summary>
    private void RefreshHover()
    {
        UpdateHoverTooltip();
        InvalidateVisual();
    }

    /// <summary>
    /// Closes the tooltip and redraws so the hover highlight goes away as well.
    /// </summary>
    private void ClearHover()
    {
        _hoverToolTip.IsOpen = false;
        InvalidateVisual();
    }

    // Walks a row's cells left to right, returning the last selected value at or before a column.
    private sealed class HoldForwardScanner<T>
    {
        /// <summary>
        /// Tells "no value reached yet" apart from a value that equals default(T).
        /// </summary>
        private bool _hasCurrent;
        private T _current = default!;
        private readonly List<(int Col, T Value)> _timeline = new();
        /// <summary>
        /// -1 means no entry has been passed yet. The index only moves forward, so queries must use
        /// columns that never decrease.
        /// </summary>
        private int _index = -1;

        public HoldForwardScanner(Dictionary<int, CellData> rowCells, Func<CellData, (bool, T)> selector, int minCol = 0)
        {
            // A null row leaves the timeline empty, so every query returns false.
            if (rowCells == null) return;
            foreach (var (col, cell) in rowCells)
            {
                // Cells left of minCol are ignored and cannot supply a held value.
                if (col < minCol) continue;
                var (hit, value) = selector(cell);
                if (hit) _timeline.Add((col, value));
            }
            // Sorting by column is needed because the order in which the dictionary is enumerated
            // says nothing about column order.
            _timeline.Sort((a, b) => a.Col.CompareTo(b.Col));
        }

        public bool TryGetValueAtOrBefore(int col, out T value)
        {
            // Advances past every entry at or before col and keeps the last value passed. With
            // entries (2,a) and (5,b), column 1 gives false, column 3 gives a and column 7 gives
            // b. A later query for column 3 still gives b, because the index never moves back.
            while (_index + 1 < _timeline.Count && _timeline[_index + 1].Col <= col)
            {
                _index++;
                _current = _timeline[_index].Value;
                _hasCurrent = true;
            }
            value = _current;
            return _hasCurrent;
        }
    }
}
