/*
 * Previews an edited chase on the simulator. Each label's level array, a selected column range and
 * an elapsed time pick the column whose levels go to ApplyChaseLevelsToSimulator.
 */
using ZALNOLIN.App.Controls;
using ZALNOLIN.Core;
using ZALNOLIN.Shared;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Wpf = System.Windows;
using WinSystem = System.Windows;
using Win = System.Windows.Controls;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    // --- Simulator preview for the Timeline editor ---
    private Dictionary<string, int[]>? _chaseTimelinePreviewTimeline;
    /// <summary>
    /// First and last selected columns. Last must not be below first, since Math.Clamp throws when
    /// its maximum is under its minimum.
    /// </summary>
    private int _chaseTimelinePreviewFirstCol;
    private int _chaseTimelinePreviewLastCol;
    /// <summary>
    /// Seconds since the preview started. Each tenth of a second moves on one column.
    /// </summary>
    private float _chaseTimelinePreviewElapsed;

    /// <summary>Applies the levels of the preview column reached after the elapsed time
    /// (ten columns per second, held at the last selected column) to the simulator.</summary>
    private void ApplyChaseTimelinePreviewToSimulator()
    {
        // With first 3 and last 6, an elapsed time of 0.25 gives 3 + 2 = 5, and 1.0 gives 13,
        // which is held at 6.
        int previewColumn = System.Math.Clamp(
            _chaseTimelinePreviewFirstCol + (int)(_chaseTimelinePreviewElapsed * 10f),
            _chaseTimelinePreviewFirstCol,
            _chaseTimelinePreviewLastCol);
        // Row arrays start at the first selected column, so column 5 reads index 2. The timeline
        // must be set before this runs.
        int colIndex = previewColumn - _chaseTimelinePreviewFirstCol;
        // Rows missing from the timeline, or columns past a row's end, read as level 0.
        ApplyChaseLevelsToSimulator(
            rowLabel => _chaseTimelinePreviewTimeline!.TryGetValue(rowLabel, out var row) && colIndex < row.Length ? row[colIndex] : 0,
            previewColumn);
    }

}
