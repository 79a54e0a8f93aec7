/*
 * Fills the selected column span of the lighting grid with sparkle, bounce, scroll and flash
 * patterns, where one column is a tenth of a second. Each public Apply method follows the same
 * order. It reads the selection range, starts a ChangeSetBuilder and writes the effect span into
 * the FX row through LightingEffectsEditing.WriteSpan. It then hands off to a private writer,
 * records the built changes in History when there are any, clears the selection and redraws. The
 * writers work out a color per module and column, pass cells to Track and set their Color on Show.
 * The Build methods only compute step lists, groups or color maps and leave Show untouched.
 */
using ZALNOLIN.App.Audio;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Shared;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl
{
    // --- Sparkle ---

    /// <summary>
    /// Applies an already-randomized <see cref="SparkleStep"/> pattern to the selected modules across the
    /// selection range, over the Sparkle background (a solid color or a gradient).
    /// </summary>
    public void ApplySparklePattern(LightingEffectsConfig config, IReadOnlyList<string> moduleLabels, List<SparkleStep> pattern)
    {
        // Returns before any edit when there is no show or the Sparkle background is neither a
        // solid color nor a gradient, because both writers below paint that background under the
        // glints. With no selection range, nothing is written either.
        if (Show == null || (config.SparkleBackground == null && config.SparkleBackgroundGradient == null)) return;
        var range = GetLightingEffectsSelectionRange();
        if (range is null) return;
        var (firstCol, lastCol) = range.Value;

        // The tracker is created before any write, so the FX-row span and every module cell
        // written below end up in one change set and become a single history entry.
        var tracker = new ChangeSetBuilder(Show);
        LightingEffectsEditing.WriteSpan(Show, tracker, config,
            config.FxRow ?? "Lighting Effects", firstCol, lastCol);
        WriteSparkleForConfig(tracker, config, moduleLabels, pattern, firstCol, lastCol);

        var changes = tracker.Build();
        // An apply whose change set comes back empty records no history entry, but the selection
        // is still cleared and the grid redrawn.
        if (changes.Count > 0)
            History?.Record("sparkle", $"Sparkle • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// Gives the background color for one column. A solid hex wins when both are set; otherwise the
    /// gradient is interpolated by the column's position in the range, so firstCol 10, lastCol 20
    /// and col 15 give t = 0.5. A one-column range uses t = 0 (the start color), which avoids
    /// dividing by zero, and black is used when neither is given.
    /// </summary>
    private static string ResolveBackgroundHex(string? backgroundHex, GradientData? backgroundGradient, int col, int firstCol, int lastCol)
    {
        if (backgroundHex != null) return backgroundHex;
        if (backgroundGradient == null) return "#000000";
        double t = lastCol > firstCol ? (double)(col - firstCol) / (lastCol - firstCol) : 0;
        return ColorMath.Lerp(backgroundGradient.StartColor, backgroundGradient.EndColor, t);
    }

    private void WriteSparkleForConfig(ChangeSetBuilder tracker, LightingEffectsConfig config,
        IReadOnlyList<string> moduleLabels, List<SparkleStep> pattern, int firstCol, int lastCol)
    {
        if (config.SparkleBackground == null && config.SparkleBackgroundGradient == null) return;
        // FadeDown and FadeCycle only fade back out, and just FadeUpDown also ramps in. Any other
        // mode writes hard glints. A missing fade time defaults to half a second.
        bool isFadeMode = config.SparkleMode is "FadeDown" or "FadeUpDown" or "FadeCycle";
        if (isFadeMode)
            WriteSparkleGlintFade(tracker, config.SparkleBackground, config.SparkleBackgroundGradient,
                moduleLabels, pattern, config.SparkleFadeSeconds ?? 0.5,
                fadeUp: config.SparkleMode == "FadeUpDown", firstCol, lastCol);
        else
            WriteSparkleModuleColors(tracker, config.SparkleBackground, config.SparkleBackgroundGradient,
                moduleLabels, pattern, firstCol, lastCol);
    }

    /// <summary>
    /// Hard sparkle: every module cell in the range is tracked, then painted with the background,
    /// and then each step's lit modules are painted over it for the step's full column span.
    /// </summary>
    private void WriteSparkleModuleColors(ChangeSetBuilder tracker, string? backgroundHex, GradientData? backgroundGradient,
        IReadOnlyList<string> moduleLabels, List<SparkleStep> pattern, int firstCol, int lastCol)
    {
        if (Show == null || moduleLabels.Count == 0) return;

        foreach (var label in moduleLabels)
            for (int col = firstCol; col <= lastCol; col++)
                tracker.Track(label, col);

        foreach (var label in moduleLabels)
            for (int col = firstCol; col <= lastCol; col++)
                Show.GetOrCreateCell(label, col).Color = ResolveBackgroundHex(backgroundHex, backgroundGradient, col, firstCol, lastCol);

        // Steps are applied in list order, so a later step wins on any cell two steps share.
        foreach (var step in pattern)
            foreach (var (module, hex) in step.Lit)
                for (int col = step.StartCol; col <= step.EndCol; col++)
                    Show.GetOrCreateCell(module, col).Color = hex;
    }

    /// <summary>Per-module "target col → fade color" map for <see cref="WriteSparkleGlintFade"/> — every
    /// module's cells get its own entry even when no step lit it (just the base colors).</summary>
    public Dictionary<string, Dictionary<int, string>> BuildSparkleGlintFadeColorMap(string? backgroundHex,
        GradientData? backgroundGradient, IReadOnlyList<string> moduleLabels, List<SparkleStep> pattern,
        double fadeSeconds, bool fadeUp, int firstCol, int lastCol)
    {
        // BgAt captures the range, so every lookup uses the same gradient span as the hard sparkle
        // writer.
        string BgAt(int x) => ResolveBackgroundHex(backgroundHex, backgroundGradient, x, firstCol, lastCol);

        // Every module gets a full base row first. Modules that no step lights still come back
        // with a background color for every column.
        var colorMap = new Dictionary<string, Dictionary<int, string>>();
        foreach (var label in moduleLabels)
        {
            var moduleBaseCols = new Dictionary<int, string>();
            for (int col = firstCol; col <= lastCol; col++)
                moduleBaseCols[col] = BgAt(col);
            colorMap[label] = moduleBaseCols;
        }

        // Sets the fade length in tenth-second columns, at least one: 0.5 s gives 5 columns, and
        // 0.02 s still gives 1.
        int fadeCols = Math.Max(1, (int)Math.Round(fadeSeconds / 0.1));
        foreach (var step in pattern)
        {
            // Fade mode draws only the first lit module of each step. Steps whose module isn't
            // among the given labels are skipped.
            if (step.Lit.Count == 0) continue;
            var (module, color) = step.Lit[0];
            if (!colorMap.TryGetValue(module, out var moduleCols)) continue;

            int bandCols = step.EndCol - step.StartCol + 1;
            // The ramp-in happens only when fadeUp is set and is never longer than the band: a
            // 3-column band with 5 fade columns ramps over all 3.
            int rampCols = fadeUp ? Math.Min(fadeCols, bandCols) : 0;

            for (int col = step.StartCol; col <= step.EndCol; col++)
            {
                string hex = color;
                // For example, band 10..19 with rampCols 5 gives t = 0.2, 0.4, 0.6, 0.8, 1.0 on
                // columns 10..14. Full color is first reached on column 14 and held through 19.
                if (rampCols > 0 && col < step.StartCol + rampCols)
                {
                    double t = (col - step.StartCol + 1) / (double)rampCols;
                    hex = ColorMath.Lerp(BgAt(col), color, t);
                }
                moduleCols[col] = hex;
            }

            // The fade-out runs up to fadeCols columns past the band but stops at lastCol
            // inclusive. With EndCol 19 and fadeCols 5, columns 20..24 get t = 0.2..1.0, the last
            // being exactly the background. Because steps run in order, a later step's band or
            // tail overwrites an earlier tail on the same module.
            int fadeEndExclusive = Math.Min(step.EndCol + fadeCols, lastCol);
            for (int col = step.EndCol + 1; col <= fadeEndExclusive; col++)
            {
                double t = (col - step.EndCol) / (double)fadeCols;
                moduleCols[col] = ColorMath.Lerp(color, BgAt(col), t);
            }
        }
        return colorMap;
    }

    /// <summary>
    /// Fade-mode sparkle: each lit step holds its color (optionally ramping up from the background first)
    /// and then cross-fades back to the background color after the step ends.
    /// </summary>
    private void WriteSparkleGlintFade(ChangeSetBuilder tracker, string? backgroundHex, GradientData? backgroundGradient,
        IReadOnlyList<string> moduleLabels, List<SparkleStep> pattern, double fadeSeconds, bool fadeUp,
        int firstCol, int lastCol)
    {
        // As in the hard writer, every module cell in the range is tracked before anything is
        // written. The whole color map is computed first and then copied onto the show.
        if (Show == null || moduleLabels.Count == 0) return;

        foreach (var label in moduleLabels)
            for (int col = firstCol; col <= lastCol; col++)
                tracker.Track(label, col);

        var colorMap = BuildSparkleGlintFadeColorMap(backgroundHex, backgroundGradient, moduleLabels, pattern,
            fadeSeconds, fadeUp, firstCol, lastCol);
        foreach (var (module, moduleCols) in colorMap)
            foreach (var (col, hex) in moduleCols)
                Show.GetOrCreateCell(module, col).Color = hex;
    }

    // --- Bounce ---

    /// <summary>
    /// Pure BounceOnOff-style step list sized to cover the given column range at the given speed,
    /// without mutating a live show.
    /// </summary>
    public List<BounceStep>? BuildBouncePattern(IReadOnlyList<string> moduleLabels, IReadOnlyList<string> colorHexes,
        string direction, bool pingPongStartLeft, double speedSeconds, int firstCol, int lastCol)
    {
        // No modules or no colors means no pattern, and null is returned.
        if (moduleLabels.Count == 0 || colorHexes.Count == 0) return null;
        // Sets the hold length per step in columns. The total step count is the range width
        // divided by that, rounded up so a last partial hold is still covered: 10 columns at 0.3 s
        // give stepCols 3 and 4 steps.
        int stepCols = Math.Max(1, (int)Math.Round(speedSeconds / 0.1));
        int totalSteps = (int)Math.Ceiling((double)(lastCol - firstCol + 1) / stepCols);
        return BuildBounceSteps(moduleLabels, colorHexes, direction, pingPongStartLeft, totalSteps);
    }

    /// <summary>
    /// One pass through every module per color in <paramref name="colorHexes"/> (one color = one hold per
    /// module; n colors = n holds per module). PingPong uses at least two passes so there's still a real
    /// return sweep when only 1 color is given.
    /// </summary>
    public List<BounceStep>? BuildBounceCycle(IReadOnlyList<string> moduleLabels, IReadOnlyList<string> colorHexes,
        string direction, bool pingPongStartLeft)
    {
        if (moduleLabels.Count == 0 || colorHexes.Count == 0) return null;
        // There is one sweep over all modules per color. PingPong is forced to at least two sweeps
        // so a single color still goes out and back; 4 modules and 1 color give 8 steps.
        int n = direction == "PingPong" ? Math.Max(colorHexes.Count, 2) : colorHexes.Count;
        return BuildBounceSteps(moduleLabels, colorHexes, direction, pingPongStartLeft, moduleLabels.Count * n);
    }

    /// <summary>
    /// Steps run module by module. loop counts completed sweeps and picks the color, wrapping
    /// through the list, while idx is the position within the sweep. With modules A, B, C, colors
    /// red and blue, and PingPong starting left, steps 0..2 are A, B, C in red and steps 3..5 are
    /// C, B, A in blue; then red starts again from A.
    /// </summary>
    private static List<BounceStep> BuildBounceSteps(IReadOnlyList<string> moduleLabels, IReadOnlyList<string> colorHexes,
        string direction, bool pingPongStartLeft, int totalSteps)
    {
        int moduleCount = moduleLabels.Count;
        var steps = new List<BounceStep>(totalSteps);
        for (int step = 0; step < totalSteps; step++)
        {
            int loop = step / moduleCount, idx = step % moduleCount;
            int colorIdx = loop % colorHexes.Count;
            // Right always sweeps from the last label to the first. PingPong flips every sweep,
            // with even sweeps going first-to-last only when pingPongStartLeft is true. Any other
            // value, including Left, sweeps first-to-last.
            bool leftToRight = direction switch
            {
                "Right" => false,
                "PingPong" => (loop % 2 == 0) == pingPongStartLeft,
                _ => true,
            };
            int moduleIdx = leftToRight ? idx : (moduleCount - 1) - idx;
            steps.Add(new BounceStep(moduleLabels[moduleIdx], colorHexes[colorIdx]));
        }
        return steps;
    }

    public void ApplyBouncePattern(LightingEffectsConfig config, IReadOnlyList<string> moduleLabels,
        List<BounceStep> pattern, double speedSeconds)
    {
        if (Show == null) return;

        // SingleIn needs no bounce colour list at all (just the window BG), so the "colors exist"
        // bail-out is per-fill-type.
        bool hasContent = (config.BounceFillType ?? "Flow") == "Single"
            ? (config.BounceBackground != null || config.BounceBackgroundGradient != null)
            : config.BounceColors?.Any() == true;
        // The Single fill needs only a background, while the other fills need at least one bounce
        // color. A missing fill type is treated as Flow.
        if (!hasContent) return;
        var range = GetLightingEffectsSelectionRange();
        if (range is null) return;
        var (firstCol, lastCol) = range.Value;

        var tracker = new ChangeSetBuilder(Show);
        LightingEffectsEditing.WriteSpan(Show, tracker, config,
            config.FxRow ?? "Lighting Effects", firstCol, lastCol);

        // Blend ignores the prebuilt pattern and works from the color list and direction. Single
        // and the default Flow both walk the pattern, and Flow paints only the modules the pattern
        // names.
        switch (config.BounceFillType ?? "Flow")
        {
            case "Blend":
                WriteBounceModuleColorsBlend(tracker, moduleLabels, config.BounceColors ?? new List<string>(),
                    speedSeconds, config.BounceDirection ?? "Left", config.BouncePingPongStartLeft ?? true,
                    config.BounceBlendMode ?? "Loop", firstCol, lastCol);
                break;
            case "Single":
                WriteBounceModuleColorsSingle(tracker, config.BounceBackground, config.BounceBackgroundGradient,
                    moduleLabels, pattern, speedSeconds, firstCol, lastCol);
                break;
            default:
                WriteBounceModuleColors(tracker, pattern, speedSeconds, firstCol, lastCol);
                break;
        }

        var changes = tracker.Build();
        if (changes.Count > 0)
            History?.Record("bounce", $"Bounce • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    /// <summary>
    /// Flow fill: each step's module takes the step's color from the step's start column and holds it
    /// until that same module's next step begins (or to the end of the range).
    /// </summary>
    private void WriteBounceModuleColors(ChangeSetBuilder tracker, List<BounceStep> pattern,
        double speedSeconds, int firstCol, int lastCol)
    {
        if (Show == null || pattern.Count == 0) return;

        // Sets the hold length in columns; for example, 0.2 s gives 2.
        int stepCols = Math.Max(1, (int)Math.Round(speedSeconds / 0.1));

        // Step i starts i * stepCols columns after firstCol. Once a step starts past lastCol, the
        // loop stops, because every later step starts later still.
        for (int i = 0; i < pattern.Count; i++)
        {
            int startCol = firstCol + (i * stepCols);
            if (startCol > lastCol) break;
            int endExclusiveCol = lastCol;
            // The hold lasts until the column before this module's next appearance in the pattern,
            // or to lastCol if it never reappears. With A, B, C, stepCols 2 and firstCol 0, A's
            // first step covers columns 0..5 because A next starts at column 6.
            for (int j = i + 1; j < pattern.Count; j++)
            {
                if (pattern[j].Module == pattern[i].Module)
                {
                    endExclusiveCol = Math.Min(lastCol, firstCol + (j * stepCols) - 1);
                    break;
                }
            }
            if (endExclusiveCol < startCol) continue;
            for (int col = startCol; col <= endExclusiveCol; col++)
            {
                // Only cells inside a step's hold are tracked and set. A module keeps its earlier
                // colors before its first step starts.
                tracker.Track(pattern[i].Module, col);
                Show.GetOrCreateCell(pattern[i].Module, col).Color = pattern[i].Hex;
            }
        }
    }

    /// <summary>
    /// BounceOnOffSingleIn: every module gets <paramref name="backgroundHex"/>/<paramref name="backgroundGradient"/>
    /// as a base, and each step of <paramref name="pattern"/> (Direction/PingPong decides the module order,
    /// exactly like Flow) lights its module in its own color for <paramref name="speedSeconds"/>, with no fade.
    /// </summary>
    private void WriteBounceModuleColorsSingle(ChangeSetBuilder tracker, string? backgroundHex,
        GradientData? backgroundGradient, IReadOnlyList<string> moduleLabels, List<BounceStep> pattern,
        double speedSeconds, int firstCol, int lastCol)
    {
        if (Show == null || moduleLabels.Count == 0) return;

        int stepCols = Math.Max(1, (int)Math.Round(speedSeconds / 0.1));

        // Unlike Flow, every module cell in the range is tracked and reset to the background, so
        // the whole block is rewritten.
        foreach (string label in moduleLabels)
            for (int col = firstCol; col <= lastCol; col++)
                tracker.Track(label, col);

        foreach (string label in moduleLabels)
            for (int col = firstCol; col <= lastCol; col++)
                Show.GetOrCreateCell(label, col).Color = ResolveBackgroundHex(backgroundHex, backgroundGradient, col, firstCol, lastCol);

        // Each step lights its module for exactly stepCols columns, cut off at lastCol, and steps
        // starting after the range are dropped. The module shows its background again afterwards
        // because the base pass already painted it.
        for (int i = 0; i < pattern.Count; i++)
        {
            int startCol = firstCol + (i * stepCols);
            if (startCol > lastCol) break;
            int endExclusiveCol = Math.Min(startCol + stepCols - 1, lastCol);
            for (int col = startCol; col <= endExclusiveCol; col++)
                Show.GetOrCreateCell(pattern[i].Module, col).Color = pattern[i].Hex;
        }
    }

    /// <summary>
    /// BounceOnOffBlend: every module blends through the whole color list on a per-module time offset
    /// (<paramref name="blendMode"/> "Loop" wraps, "OffEnd" settles on the last color after one pass),
    /// each successive module starting half a step later in its cycle so a wave visibly rolls through
    /// the group instead of every module changing at once.
    /// </summary>
    private void WriteBounceModuleColorsBlend(ChangeSetBuilder tracker, IReadOnlyList<string> moduleLabels,
        IReadOnlyList<string> colors, double speedSeconds, string direction, bool pingPongStartLeft,
        string blendMode, int firstCol, int lastCol)
    {
        if (Show == null || moduleLabels.Count == 0 || colors.Count == 0) return;

        // OffEnd makes one pass of colorCount - 1 blends, from the first color to the last, and
        // then holds the last color. Loop makes colorCount blends, the final one wrapping from the
        // last color back to the first.
        bool offEnd = blendMode == "OffEnd";
        int stepCols = Math.Max(1, (int)Math.Round(speedSeconds / 0.1));
        // Each module starts half a hold after the previous one, at least one column later.
        int staggerCols = Math.Max(1, stepCols / 2);
        // PingPong only picks the starting side here; the wave does not reverse.
        bool leftToRight = direction switch { "Right" => false, "PingPong" => pingPongStartLeft, _ => true };
        int colorCount = colors.Count;
        int loopCount = offEnd ? Math.Max(1, colorCount - 1) : colorCount;
        int periodCols = loopCount * stepCols;
        // Adds a fixed 20-column tail, two seconds at ten columns per second, after the last
        // module's pass before the whole wave repeats.
        int fadeCols = Math.Max(1, (int)Math.Round(20.0));
        // Sets the length of one full cycle: the last module's delay plus one pass plus the tail.
        // With 3 modules, 3 colors, Loop and stepCols 4, the stagger is 2, the period 12 and the
        // cycle 2 * 2 + 12 + 20 = 36 columns.
        int totalCols = ((moduleLabels.Count - 1) * staggerCols) + periodCols + fadeCols;

        for (int i = 0; i < moduleLabels.Count; i++)
        {
            string label = leftToRight ? moduleLabels[i] : moduleLabels[moduleLabels.Count - 1 - i];
            int staggerColOffset = i * staggerCols;
            for (int col = firstCol; col <= lastCol; col++)
            {
                // Gives the position within the current cycle minus this module's delay. A
                // negative value means the wave hasn't reached the module yet, so it shows the
                // first color.
                int totalRange = (col - firstCol) % totalCols;
                int offset = totalRange - staggerColOffset;

                string hex;
                if (colorCount == 1) hex = colors[0];
                else if (offset < 0) hex = colors[0];
                else if (offset >= periodCols) hex = offEnd ? colors[colorCount - 1] : colors[0];
                else
                {
                    // Continuing the example, module 1 at column offset 5 has offset 3, giving
                    // colorIdx 0 and t 0.75: three quarters of the way from the first color to the
                    // second. The modulo lets Loop's last blend wrap to colors[0].
                    int colorIdx = offset / stepCols;
                    double t = (offset % stepCols) / (double)stepCols;
                    hex = ColorMath.Lerp(colors[colorIdx % colorCount], colors[(colorIdx + 1) % colorCount], t);
                }

                tracker.Track(label, col);
                Show.GetOrCreateCell(label, col).Color = hex;
            }
        }
    }

    // --- Scroll ---

    /// <summary>
    /// Groups the selected modules in sweep order: for CenterIn, pairs taken from both ends inward (a lone
    /// middle module last), reversed for CenterOut; otherwise one module per group, reversed for Right.
    /// </summary>
    public List<List<string>> BuildScrollGroups(IReadOnlyList<string> selectedLabelsAscending, string direction)
    {
        // CenterIn with labels 1..5 gives groups [1,5], [2,4], [3], and CenterOut reverses that to
        // [3], [2,4], [1,5]. The writers delay per group, so both modules of a pair change
        // together.
        if (direction is "CenterIn" or "CenterOut")
        {
            int count = selectedLabelsAscending.Count;
            var groups = new List<List<string>>();
            for (int i = 0; i < count / 2; i++)
                groups.Add(new List<string> { selectedLabelsAscending[i], selectedLabelsAscending[count - 1 - i] });
            if (count % 2 == 1) groups.Add(new List<string> { selectedLabelsAscending[count / 2] });
            if (direction == "CenterOut") groups.Reverse();
            return groups;
        }

        // Any direction other than Right, CenterIn or CenterOut keeps ascending order.
        var ordered = direction == "Right"
            ? selectedLabelsAscending.Reverse().ToList()
            : selectedLabelsAscending.ToList();
        return ordered.Select(l => new List<string> { l }).ToList();
    }

    public void ApplyScrollPattern(LightingEffectsConfig config, IReadOnlyList<string> moduleLabels, double speedSeconds)
    {
        // A scroll needs only a direction and at least one color; width and cycle mode have
        // defaults.
        if (Show == null || config.ScrollDirection == null) return;
        var colors = config.ScrollColors;
        if (colors == null || colors.Count == 0) return;
        var range = GetLightingEffectsSelectionRange();
        if (range is null) return;
        var (firstCol, lastCol) = range.Value;

        var tracker = new ChangeSetBuilder(Show);
        LightingEffectsEditing.WriteSpan(Show, tracker, config,
            config.FxRow ?? "Lighting Effects", firstCol, lastCol);

        var groups = BuildScrollGroups(moduleLabels, config.ScrollDirection);
        int width = config.ScrollWidth ?? 1;
        // Only "Loop" or no value loops, and any other cycle mode plays once and holds the last
        // color. Any fill type other than Blend gives hard color steps.
        bool loop = (config.ScrollCycleMode ?? "Loop") == "Loop";
        if (config.ScrollFillType == "Blend")
            WriteScrollModuleColorsBlend(tracker, groups, colors, speedSeconds, width, loop, firstCol, lastCol);
        else
            WriteScrollModuleColors(tracker, groups, colors, speedSeconds, width, loop, firstCol, lastCol);

        var changes = tracker.Build();
        if (changes.Count > 0)
            History?.Record("scroll", $"Scroll • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    private void WriteScrollModuleColors(ChangeSetBuilder tracker, IReadOnlyList<List<string>> groups,
        IReadOnlyList<string> colors, double speedSeconds, int width, bool loop, int firstCol, int lastCol)
    {
        if (Show == null || groups.Count == 0 || colors.Count == 0) return;

        // stepSize sets the delay between successive groups. Multiplied by the width, it also sets
        // how long each color lasts.
        int stepSize = Math.Max(1, (int)Math.Round(speedSeconds / 0.1));
        // For example, 0.2 s and width 3 give stepSize 2 and groupUnit 6 columns per color.
        int groupUnit = Math.Max(1, width) * stepSize;
        int colorCount = colors.Count;

        for (int i = 0; i < groups.Count; i++)
        {
            int colOffset = i * stepSize;
            foreach (var label in groups[i])
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    int offset = col - firstCol - colOffset;
                    // Columns before a group's start are skipped entirely, neither tracked nor
                    // written, so they keep their earlier colors.
                    if (offset < 0) continue;
                    int sub = offset / groupUnit;
                    // Continuing the example, group 1 at column offset 8 has offset 6, so sub is 1
                    // and the color is colors[1]. Without looping, a sub past the list holds the
                    // last color.
                    string hex = loop ? colors[sub % colorCount] : colors[Math.Min(sub, colorCount - 1)];
                    tracker.Track(label, col);
                    Show.GetOrCreateCell(label, col).Color = hex;
                }
            }
        }
    }

    private void WriteScrollModuleColorsBlend(ChangeSetBuilder tracker, IReadOnlyList<List<string>> groups,
        IReadOnlyList<string> colors, double speedSeconds, int width, bool loop, int firstCol, int lastCol)
    {
        if (Show == null || groups.Count == 0 || colors.Count == 0) return;

        int stepSize = Math.Max(1, (int)Math.Round(speedSeconds / 0.1));
        int groupUnit = Math.Max(1, width) * stepSize;
        int colorCount = colors.Count;
        // Loop blends through every color and wraps from the last to the first; otherwise there
        // are colorCount - 1 blends ending on the last color.
        int groupCount = loop ? colorCount : Math.Max(1, colorCount - 1);
        int periodCols = groupCount * groupUnit;
        // Only the one-shot mode has the 20-column hold and a finite cycle. In Loop mode both are
        // 0, and the cycle length is never used as a divisor because totalRange is then just the
        // distance from firstCol.
        int fadeCols = loop ? 0 : Math.Max(1, (int)Math.Round(20.0));
        int totalCycleCols = loop ? 0 : ((groups.Count - 1) * stepSize) + periodCols + fadeCols;

        for (int i = 0; i < groups.Count; i++)
        {
            int colOffset = i * stepSize;
            foreach (var label in groups[i])
            {
                for (int col = firstCol; col <= lastCol; col++)
                {
                    // In one-shot mode the whole sweep restarts every totalCycleCols columns, so a
                    // long range repeats the pass.
                    int totalRange = loop ? (col - firstCol) : ((col - firstCol) % totalCycleCols);
                    int offset = totalRange - colOffset;

                    string hex;
                    // Unlike the hard-step scroll, columns before a group's start are written here
                    // with the first color.
                    if (colorCount == 1) hex = colors[0];
                    else if (offset < 0) hex = colors[0];
                    else if (!loop && offset >= periodCols) hex = colors[colorCount - 1];
                    else
                    {
                        // Gives the blend position within the current color. With groupUnit 6 and
                        // offset 9, sub is 1 and t is 0.5, halfway from colors[1] to colors[2],
                        // wrapping to colors[0] after the last.
                        int sub = offset / groupUnit;
                        double t = (offset % groupUnit) / (double)groupUnit;
                        hex = ColorMath.Lerp(colors[sub % colorCount], colors[(sub + 1) % colorCount], t);
                    }

                    tracker.Track(label, col);
                    Show.GetOrCreateCell(label, col).Color = hex;
                }
            }
        }
    }

    // --- Flash ---

    public void ApplyFlashPattern(LightingEffectsConfig config, IReadOnlyList<string> moduleLabels)
    {
        // EQ and Fire supply their own colors, so only the other effects need FlashColor. An
        // effect that matches no case below still gets its FX-row span written.
        if (Show == null || config.FlashEffect is null || (!(config.FlashEffect is "EQ" or "Fire") && config.FlashColor == null)) return;
        var range = GetLightingEffectsSelectionRange();
        if (range is null) return;
        var (firstCol, lastCol) = range.Value;

        var tracker = new ChangeSetBuilder(Show);
        LightingEffectsEditing.WriteSpan(Show, tracker, config,
            config.FxRow ?? "Lighting Effects", firstCol, lastCol);
        WriteFlashEffect(tracker, config, moduleLabels, firstCol, lastCol);

        var changes = tracker.Build();
        if (changes.Count > 0)
            History?.Record("flash", $"Flash • {changes.Count} cell(s)", changes);
        ClearSelection();
        InvalidateVisual();
    }

    private void WriteFlashEffect(ChangeSetBuilder tracker, LightingEffectsConfig config,
        IReadOnlyList<string> moduleLabels, int firstCol, int lastCol)
    {
        if (Show == null) return;
        // The per-offset arrays built below are indexed from 0 to totalCols - 1 and shifted by
        // firstCol when written.
        int totalCols = lastCol - firstCol + 1;

        // Each case's guard must hold or no module is painted. Strobe, QuickRamp and Pulsate need
        // a color and at least one module, and Fire needs a module. SoundStrobe also needs an
        // audio file and a successful beat detection, and EQ needs an audio file.
        switch (config.FlashEffect)
        {
            case "Strobe" when config.FlashColor is { } strobeColor && moduleLabels.Count > 0:
            {
                var onByOffset = BuildStrobeOnColumns(config.FlashSpeedSeconds ?? 0.5, totalCols);
                WriteFlashOnOffPattern(tracker, moduleLabels, strobeColor, onByOffset, firstCol);
                break;
            }
            case "SoundStrobe" when config.FlashColor is { } soundColor && moduleLabels.Count > 0
                && AudioFilePath is { } soundPath
                && DetectSoundStrobeBeats(soundPath, config.FlashSensitivity ?? 6, firstCol, lastCol) is { } beats:
            {
                var onByOffset = BuildSoundStrobeOnColumns(beats, totalCols);
                WriteFlashOnOffPattern(tracker, moduleLabels, soundColor, onByOffset, firstCol);
                break;
            }
            case "EQ" when AudioFilePath is { } eqPath:
                // EQ paints every target module of the FX row, not just the modules passed in.
                WriteFlashEq(tracker, LightingEffectsEditing.GetAllTargetModuleLabels(config.FxRow),
                    config.FlashDirection ?? "Left", config.FlashEqStyle == "Solid", config.FlashSensitivity ?? 6,
                    eqPath, firstCol, lastCol);
                break;
            case "QuickRamp" when config.FlashColor is { } rampColor && moduleLabels.Count > 0:
            {
                var colorsByOffset = BuildFlashRampColorMap(rampColor, config.FlashSpeedSeconds ?? 0.5, totalCols, symmetric: false);
                WriteFlashBroadcastColorMap(tracker, moduleLabels, colorsByOffset, firstCol);
                break;
            }
            case "Pulsate" when config.FlashColor is { } pulseColor && moduleLabels.Count > 0:
            {
                var colorsByOffset = BuildFlashRampColorMap(pulseColor, config.FlashSpeedSeconds ?? 1.0, totalCols, symmetric: true);
                WriteFlashBroadcastColorMap(tracker, moduleLabels, colorsByOffset, firstCol);
                break;
            }
            case "Fire" when moduleLabels.Count > 0:
            {
                var fireMap = BuildFlashFireColorMap(moduleLabels, config.FlashSpeedSeconds ?? FlashPulseSeconds, totalCols);
                WriteFlashFireMap(tracker, fireMap, firstCol);
                break;
            }
        }
    }

    /// <summary>
    /// Ramp-up-then-ramp-down color sequence over every column offset — the black-to-<paramref name="color"/>
    /// "breathing" motion (one way for Quick Ramp, both ways for Pulsate).
    /// </summary>
    public static string[] BuildFlashRampColorMap(string color, double periodSeconds, int totalCols, bool symmetric)
    {
        // Converts the period to columns. Quick Ramp rises over the whole period, so 0.5 s gives
        // fades 0.2, 0.4, 0.6, 0.8, 1.0 and then restarts at 0.2. Pulsate splits the period, so
        // 1.0 s rises 0.2..1.0 over 5 columns and then falls 0.8, 0.6, 0.4, 0.2, 0.0.
        int steps = Math.Max(1, (int)Math.Round(periodSeconds / 0.1));
        int rampUp = symmetric ? Math.Max(1, steps / 2) : steps;
        int rampDown = symmetric ? Math.Max(1, steps - rampUp) : 0;
        var colorsByOffset = new string[totalCols];
        for (int col = 0; col < totalCols; col++)
        {
            int phase = col % steps;
            double fade;
            if (phase < rampUp) fade = (phase + 1) / (double)rampUp;
            else if (rampDown > 0) fade = 1.0 - ((phase - rampUp + 1) / (double)rampDown);
            else fade = 0;
            // A fade of 0 is black and 1 is the full color.
            colorsByOffset[col] = ColorMath.Lerp("#000000", color, fade);
        }
        return colorsByOffset;
    }

    private void WriteFlashBroadcastColorMap(ChangeSetBuilder tracker, IReadOnlyList<string> moduleLabels,
        string[] colorsByOffset, int firstCol)
    {
        if (Show == null || moduleLabels.Count == 0) return;
        // Every module gets the same color on each column, so all modules rise and fall together.
        for (int offset = 0; offset < colorsByOffset.Length; offset++)
        {
            int col = firstCol + offset;
            foreach (var label in moduleLabels)
            {
                tracker.Track(label, col);
                Show.GetOrCreateCell(label, col).Color = colorsByOffset[offset];
            }
        }
    }

    /// <summary>"Firefly"-style fast flicker — a different, random color picked from the palette every <paramref name="flickerSeconds"/>.</summary>
    public static Dictionary<string, string[]> BuildFlashFireColorMap(IReadOnlyList<string> moduleLabels,
        double flickerSeconds, int totalCols)
    {
        // Converts the flicker interval to columns. Each module gets its own Random seeded from
        // its label's hash, so modules flicker independently. The color changes on column 0 and
        // every stepCols columns after, and never to the color just shown.
        int stepCols = Math.Max(1, (int)Math.Round(flickerSeconds / 0.1));
        var fireMap = new Dictionary<string, string[]>();
        foreach (var label in moduleLabels)
        {
            var random = new Random(label.GetHashCode());
            var colorsByOffset = new string[totalCols];
            string current = FirePalette[random.Next(FirePalette.Length)];
            for (int col = 0; col < totalCols; col++)
            {
                if (col % stepCols == 0)
                {
                    var options = FirePalette.Where(c => c != current).ToArray();
                    current = options[random.Next(options.Length)];
                }
                colorsByOffset[col] = current;
            }
            fireMap[label] = colorsByOffset;
        }
        return fireMap;
    }

    private void WriteFlashFireMap(ChangeSetBuilder tracker, Dictionary<string, string[]> fireMap, int firstCol)
    {
        if (Show == null) return;
        // Each module's array is written from firstCol onward, and every cell is tracked before it
        // is set.
        foreach (var (label, colorsByOffset) in fireMap)
        {
            for (int offset = 0; offset < colorsByOffset.Length; offset++)
            {
                int col = firstCol + offset;
                tracker.Track(label, col);
                Show.GetOrCreateCell(label, col).Color = colorsByOffset[offset];
            }
        }
    }

    /// <summary>
    /// Runs the Flash sound-reactive beat detector over the audio file for the selected column range.
    /// Any failure just returns null (no beats detected).
    /// </summary>
    private List<double>? DetectSoundStrobeBeats(string audioPath, int sensitivity, int firstCol, int lastCol)
    {
        // Any exception from reading or analysis is swallowed and null returned. That makes the
        // SoundStrobe case's guard fail, so no strobe is drawn.
        try
        {
            var (samples, sampleRate) = AudioSampleReader.ReadChannel0(audioPath, AudioLoadPolicy.IsUnencryptedBypassHeld());
            // Columns map to seconds at ten per second, and the end is lastCol + 1 so the last
            // column's full tenth is included: columns 50..59 analyze 5.0 s to 6.0 s.
            return FlashAnalyzer.DetectBeatsInRange(samples, sampleRate, firstCol / 10.0,
                (lastCol + 1) / 10.0, sensitivity);
        }
        catch { return null; }
    }

    /// <summary>
    /// Strobe: "on" for <paramref name="periodSeconds"/>, then "off" for the same time, alternating from
    /// the start of the range across every column in it.
    /// </summary>
    private static bool[] BuildStrobeOnColumns(double periodSeconds, int totalCols)
    {
        // With 0.5 s, offsets 0..4 are on, 5..9 off and 10..14 on again.
        int halfStepCols = Math.Max(1, (int)Math.Round(periodSeconds / 0.1));
        var onByOffset = new bool[totalCols];
        for (int offset = 0; offset < totalCols; offset++)
            onByOffset[offset] = (offset / halfStepCols) % 2 == 0;
        return onByOffset;
    }

    /// <summary>
    /// Sound-Strobe: each detected beat (clamped to within <paramref name="totalCols"/>) lights columns
    /// for a short fixed hold; every other column stays off.
    /// </summary>
    private static bool[] BuildSoundStrobeOnColumns(IReadOnlyList<double> beatTimesRelative, int totalCols)
    {
        const double BeatOnSeconds = 0.15;
        var onByOffset = new bool[totalCols];
        // The fixed hold is turned into whole columns, at least one.
        int onColsPerBeat = Math.Max(1, (int)Math.Round(BeatOnSeconds / 0.1));
        foreach (double relSeconds in beatTimesRelative)
        {
            // A beat at 0.84 s starts at offset 8. Starts before 0 are clipped, beats past the end
            // set nothing, and overlapping beats simply merge.
            int startCol = (int)Math.Round(relSeconds * 10.0);
            for (int offset = Math.Max(0, startCol); offset < Math.Min(totalCols, startCol + onColsPerBeat); offset++)
                onByOffset[offset] = true;
        }
        return onByOffset;
    }
}
