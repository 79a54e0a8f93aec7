/*
 * Times TimelineGridControl renders without a window by laying it out at 1400 × 1200 and rendering
 * it repeatedly into RenderTargetBitmaps. A Stopwatch measures each Render call, and summaries are
 * printed to the console. RunAndPrint loads a show file and runs a scroll sweep, a playback
 * simulation and a sweep with all groups expanded. RunSyntheticAndPrint builds a generated show
 * and runs only the sweep. Each run creates its own viewport and control and changes the
 * viewport's scroll and zoom between frames.
 */
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Persistence;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// Headless benchmark for the WPF grid's render cost: a full scroll through the show at
/// several zoom levels, a simulated playback run, and an optional synthetic show.
/// </summary>
public static class GridBenchmark
{
    public static void RunAndPrint(string showPath)
    {
        // UTF-8 output keeps the dashes in the printed headings intact.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var show = ShowFileReader.Load(showPath);
        Console.WriteLine($"Benchmarking: {show.AudioFile} — {show.TotalCols} columns, {show.DurationSec:F1}s, {GridLayout.Rows.Count} display rows (default-collapsed)");
        Console.WriteLine();
        RunSweep(show);
        Console.WriteLine();
        RunPlaybackSimulation(show);
        Console.WriteLine();
        Console.WriteLine("Fully expanded (every Module/Peacock Lights/Spout-Helix/Dove group open at once - a real editing session, not the default-collapsed view every measurement above uses):");
        RunSweep(show, expandAllGroups: true);
    }

    private static void RunPlaybackSimulation(Show show)
    {
        // Playback is measured at one fixed zoom of 20 px per column.
        var viewport = new TimelineViewport { PixelsPerColumn = 20 };
        var control = new TimelineGridControl(viewport)
        {
            Show = show,
            IsPlaying = true,
        };
        // Measure and Arrange give the unhosted control its 1400 × 1200 layout before rendering.
        control.Measure(new System.Windows.Size(1400, 1200));
        control.Arrange(new System.Windows.Rect(0, 0, 1400, 1200));
        // 60 frames per second, advancing one sixth of a column per frame, capped at one minute.
        int frameCount = Math.Min(show.TotalCols * 6, 3600);
        var frameTimes = new List<double>();
        for (int frame = 0; frame < frameCount; frame++)
        {
            // The scroll position is clamped so the last frames stay on the final column.
            viewport.ScrollColumn = Math.Min(show.TotalCols - 1, frame * (1.0 / 6));
            // A fresh bitmap is made each frame, outside the timed region, so only Render is
            // measured.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                1400, 1200, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bitmap.Render(control);
            sw.Stop();
            frameTimes.Add(sw.Elapsed.TotalMilliseconds);
        }

        double avgMs = frameTimes.Average();
        double worstMs = frameTimes.Max();
        // IndexOf returns the first frame that hit the maximum time.
        int worstFrame = frameTimes.IndexOf(worstMs);
        // 16.7 ms is one frame period at 60 fps.
        int overBudget = frameTimes.Count(ms => ms > 16.7);
        Console.WriteLine($"Playback simulation (20px/col, {frameCount} simulated frames @ 60fps = {frameCount / 60.0:F1}s of playback):");
        Console.WriteLine($"  avg {avgMs:F2}ms/frame, worst {worstMs:F2}ms at simulated frame {worstFrame} (~{worstFrame / 60.0:F1}s in), {overBudget} frame(s) over the 16.7ms/60fps budget");
    }

    public static void RunSyntheticAndPrint(double minutes)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var show = BuildSyntheticShow(minutes);
        Console.WriteLine($"Benchmarking synthetic show — {show.TotalCols} columns, {show.DurationSec:F1}s ({minutes:F0} min), densely edited");
        Console.WriteLine();
        RunSweep(show);
    }

    private static Show BuildSyntheticShow(double minutes)
    {
        // Ten columns per second: 2 minutes gives 1200 columns.
        int totalCols = (int)(minutes * 60 * 10);
        var show = new Show
        {
            TotalCols = totalCols,
            DurationSec = totalCols / 10.0,
        };
        string[] waterRows = { "Ring 1 -> A", "Ring 1 -> B", "Ring 3 -> A", "Ring 4 -> B", "Candelabra -> A", "Peacock" };
        string[] lightRows = { "Light 1", "Light 2", "Module 1 - Left Side", "Back Row" };
        string[] colors = { "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FF00FF" };
        // Every third column from 1 cycles through the water rows with values 0 to 5; column 4
        // gives row "Ring 1 -> B" with water 1.
        for (int col = 1; col < totalCols; col += 3)
        {
            string row = waterRows[col / 3 % waterRows.Length];
            show.GetOrCreateCell(row, col).Water = col / 3 % 6;
        }
        // Every fifth column from 2 cycles through the light rows and colours.
        for (int col = 2; col < totalCols; col += 5)
        {
            string row = lightRows[col / 5 % lightRows.Length];
            show.GetOrCreateCell(row, col).Color = colors[col / 5 % colors.Length];
        }
        // Every 20 columns, Spout and Helix alternate between on and off in opposite phase.
        for (int col = 0; col < totalCols; col += 20)
        {
            show.GetOrCreateCell("Spout", col).Water = col / 20 % 2 == 0 ? 3 : 0;
            show.GetOrCreateCell("Helix", col).Water = col / 20 % 2 == 0 ? 0 : 4;
        }
        return show;
    }

    private static void RunSweep(Show show, bool expandAllGroups = false)
    {
        var viewport = new TimelineViewport();
        var control = new TimelineGridControl(viewport)
        {
            Show = show,
        };
        // Expanding happens before layout so the measured row set includes every group.
        if (expandAllGroups) control.ExpandAllGroupsForBenchmark();
        control.Measure(new System.Windows.Size(1400, 1200));
        control.Arrange(new System.Windows.Rect(0, 0, 1400, 1200));

        // Each zoom level gets a full scroll pass over the same control.
        foreach (double zoom in new double[] { 2, 8, 20 })
        {
            viewport.PixelsPerColumn = zoom;
            // For example, a 200 px header at zoom 2 leaves 600 columns visible.
            double visibleCols = (1400 - viewport.HeaderWidth) / zoom;
            long cellsDrawn = 0;
            // A 5000-column show steps 50 columns at a time for 100 frames; shows under 200
            // columns use stride 1.
            int stride = Math.Max(1, show.TotalCols / 100); // ~100 scroll steps, regardless of song length
            var frameTimes = new List<double>();
            for (int startCol = 0; startCol < show.TotalCols; startCol += stride)
            {
                viewport.ScrollColumn = startCol;
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    1400, 1200, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                bitmap.Render(control);
                sw.Stop();
                frameTimes.Add(sw.Elapsed.TotalMilliseconds);
                // Sums the control's own count of cells drawn per render across the pass.
                cellsDrawn += control.CellsDrawnLastRender;
            }

            // With 100 frames, each tenth is 10 frames; a last-to-first ratio near 1 means render
            // cost does not grow with scroll position.
            int decile = Math.Max(1, frameTimes.Count / 10);
            double firstDecileMs = frameTimes.Take(decile).Average();
            double lastDecileMs = frameTimes.Skip(frameTimes.Count - decile).Average();
            double avgMs = frameTimes.Average();
            Console.WriteLine($"zoom {zoom,5:F1}px/col ({visibleCols,6:F0} cols visible): {frameTimes.Count} full-sweep frames, {avgMs:F2}ms/frame avg " +
                $"(first 10%: {firstDecileMs:F2}ms, last 10%: {lastDecileMs:F2}ms, ratio {lastDecileMs / firstDecileMs:F2}x), {cellsDrawn} cells drawn total");
        }

        Console.WriteLine();
        Console.WriteLine("Reference: the old app created one live DOM element per cell for the");
        Console.WriteLine("*entire* song up front, so cost scaled with song length regardless of");
        Console.WriteLine("scroll position. Here, per-frame cost only depends on what's visible —");
        Console.WriteLine("per-frame time above should stay roughly flat across zoom levels, not");
        Console.WriteLine("grow with total column count.");
    }
}
