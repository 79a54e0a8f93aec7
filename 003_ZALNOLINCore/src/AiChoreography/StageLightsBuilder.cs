/*
 * Turns an analysed song part and a lights cast into timed color events on named rows, plus effect
 * blocks that carry each effect's settings. Build first lays static module colors, then module
 * effects, then accent colors, then Peacock effects. Each effect runs Fx, which may split the
 * frames with EffectSpans and choose each span's effect with PickEffect. FxSpan then has Scroll,
 * Bounce or Sparkle fill a per-row color grid and turns it into one event per color change. One
 * seeded Random is shared through all these calls, so the call order fixes the output for a given
 * seed.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Lighting for Stage Lights choreography: the cast's module and accent colors, and catalogued
/// lighting effects.
/// </summary>
internal static class StageLightsBuilder
{
    /// <summary>
    /// Fallback colors for any part of the cast that names none; AutoColors shuffles them and
    /// passes each pick through Safe.
    /// </summary>
    private static readonly string[] AutoPalette =
    [
        "#FF0000", "#FFA500", "#FFFF00", "#00FF00", "#0000FF", "#8B00FF", "#EE82EE",
        "#FF00FF", "#00FFFF", "#F5276C", "#00FF7F", "#90EE90", "#FFCC99", "#FFFFFF", "#FFE4B5",
    ];

    /// <summary>The module bit masks a gradient effect may cover.</summary>
    public static readonly int[] GradientGroups = [7, 28, 112, 127];

    /// <summary>
    /// No cut in EffectSpans leaves a span shorter than this, and Fx varies effects only over at
    /// least twice this many frames.
    /// </summary>
    private const int MinEffectSpan = 30;

    /// <summary>
    /// Returns empty lists when the part has fewer than 10 columns; otherwise the same seed and
    /// inputs give the same result.
    /// </summary>
    public static Result Build(MusicAnalysis part, LightsCast cast, int seed)
    {
        var rng = new Random(seed * 131 + 17);
        var events = new List<LightEvent>();
        var fx = new List<FxBlock>();
        var n = part.Cols;
        if (n < 10)
            return new Result(events, fx);

        var anyModule = cast.Gradient is not null || cast.ModuleLights;
        string[] rows = [.. Enumerable.Range(1, 7).Select(i => $"Module {i}")];
        // With module effects as well, the static module lights take the first third and the effects the rest.
        var split = cast.ModuleFx is not null && anyModule && n >= 45 ? n / 3 : 0;
        // The number of frames the static module lights cover.
        var half = split > 0 ? split : n;

        // A gradient takes priority over module lights, and a fixed assignment is used only when
        // it gives exactly one color per module.
        if (cast.Gradient is { } grad)
            AddGradient(events, rows, half, grad, rng);
        else if (cast.ModuleLights && cast.ModuleAssign.Count == 7)
            foreach (var (row, c) in rows.Zip(cast.ModuleAssign))
                events.Add(new LightEvent(row, 0, c, 0));
        else if (cast.ModuleLights)
            AddModuleLights(events, rows, part, half, cast.ModuleColors, rng);

        // Module effects need at least 14 frames after the split and are the only effects allowed
        // to vary from span to span.
        if (cast.ModuleFx is { } mfx && n - split >= 14)
            Fx(events, fx, part, mfx, rows, "Lighting Effects", split, n - split, rng, vary: true);

        AddAccents(events, cast, n, rng);

        // Peacock effects always run as one span over the whole length on the six Light rows; a
        // Gradient pick there falls through to Sparkle in FxSpan.
        if (cast.PeacockFx is { } pfx && n >= 14)
        {
            string[] light = [.. Enumerable.Range(1, 6).Select(i => $"Light {i}")];
            Fx(events, fx, part, pfx, light, "Peacock FX", 0, n, rng);
        }

        return new Result(events, fx);
    }

    private static string Safe(string hex) => LightColor.Safe(hex, 0.9);

    /// <summary>A shuffled pick from the palette, skipping the colors to avoid.</summary>
    private static List<string> AutoColors(Random rng, int count, IEnumerable<string>? avoid = null)
    {
        // A null avoid list means nothing is skipped; the colors are compared case-insensitively
        // against the unsafe palette strings.
        var skip = new HashSet<string>(avoid ?? [], StringComparer.OrdinalIgnoreCase);
        // Ordering by fresh random keys shuffles the palette; if fewer colors than count are left,
        // the list is shorter.
        return [.. AutoPalette.Where(c => !skip.Contains(c)).OrderBy(_ => rng.Next()).Take(count).Select(Safe)];
    }

    /// <summary>
    /// A color that fails to parse counts as white.
    /// </summary>
    private static (int R, int G, int B) Rgb(string hex)
        => LightColor.TryParse(hex, out var r, out var g, out var b) ? (r, g, b) : (255, 255, 255);

    /// <summary>A straight RGB lerp between two colors.</summary>
    private static string Mix(string a, string b, double t)
    {
        // Math.Round rounds halves to even, so mixing #000000 and #FF0000 at 0.5 gives 127.5 → 128
        // and returns #800000.
        t = Math.Clamp(t, 0, 1);
        var (ar, ag, ab) = Rgb(a);
        var (br, bg, bb) = Rgb(b);
        return $"#{(int)Math.Round(ar + (br - ar) * t):X2}{(int)Math.Round(ag + (bg - ag) * t):X2}{(int)Math.Round(ab + (bb - ab) * t):X2}";
    }

    /// <summary>Each row fades from start to middle over the first half, then from middle to end.</summary>
    private static void AddGradient(List<LightEvent> events, string[] rows, int n, GradientSpec g, Random rng)
    {
        // Three fallback colors are always drawn, even when all three gradient colors are given,
        // and none repeat a given color.
        var fallback = AutoColors(rng, 3, [.. new[] { g.Start, g.Middle, g.End }.Where(c => c is not null)]);
        var (start, mid, end) = (g.Start ?? fallback[0], g.Middle ?? fallback[1], g.End ?? fallback[2]);
        // For n = 30, half = 15: each row fades start→mid over frames 0-15, then mid→end from 15
        // for 15 frames. The second fade is added only when at least 2 frames are left.
        var half = Math.Max(2, n / 2);
        foreach (var row in rows)
        {
            events.Add(new LightEvent(row, 0, mid, half, start));
            if (n - half >= 2)
                events.Add(new LightEvent(row, half, end, n - half, mid));
        }
    }

    /// <summary>Module colors changing on downbeats at least 45 frames apart, in one of three patterns per change.</summary>
    private static void AddModuleLights(List<LightEvent> events, string[] rows, MusicAnalysis part, int n,
        IReadOnlyList<string> chosen, Random rng)
    {
        // With no chosen colors, four auto colors rotate.
        var colors = chosen.Count > 0 ? chosen.ToList() : AutoColors(rng, 4);
        var cols = new List<int> { 0 };
        // AddRange adds items one at a time, so cols[^1] is the last accepted change. For
        // downbeats 30, 60, 80 and 130 with n = 200, this keeps 0, 60 and 130. Downbeats within 20
        // frames of either end are dropped.
        cols.AddRange(part.DownbeatCols.Where(c => c > 20 && c < n - 20).OrderBy(c => c)
            .Where(c => c - cols[^1] >= 45));
        // With no usable downbeat, colors change every 55 frames instead.
        if (cols.Count == 1)
            for (var c = 55; c < n - 20; c += 55) cols.Add(c);

        // The color each row last got, so a row whose color stays the same gets no new event.
        var last = new string?[rows.Length];
        for (var i = 0; i < cols.Count; i++)
        {
            var a = colors[i % colors.Count];
            var b = colors[(i + 1) % colors.Count];
            // 0 all one color, 1 alternating, 2 middle vs outer.
            var pattern = colors.Count == 1 ? 0 : rng.Next(3);
            for (var r = 0; r < rows.Length; r++)
            {
                // Pattern 2 gives rows 2-4 (Modules 3-5) color a and the outer rows color b.
                var c = pattern switch { 1 => r % 2 == 0 ? a : b, 2 => r is >= 2 and <= 4 ? a : b, _ => a };
                if (!string.Equals(last[r], c, StringComparison.OrdinalIgnoreCase))
                {
                    events.Add(new LightEvent(rows[r], cols[i], c));
                    last[r] = c;
                }
            }
        }
    }

    private static void AddAccents(List<LightEvent> events, LightsCast cast, int n, Random rng)
    {
        // A side pair gets nothing when off; with no colors both sides share one auto color, and
        // with one color both sides use it.
        void Pair(bool on, IReadOnlyList<string> colors, string left, string right)
        {
            if (!on) return;
            var c = colors.Count > 0 ? colors[0] : AutoColors(rng, 1)[0];
            var d = colors.Count > 1 ? colors[1] : c;
            events.Add(new LightEvent(left, 0, c));
            events.Add(new LightEvent(right, 0, d));
        }

        if (cast.Peacock)
        {
            // No pick mirrors three auto colors; one fills all six, two split them in halves, more go left to right.
            var p = cast.PeacockColors;
            string[] colors;
            if (p.Count == 0)
            {
                var a = AutoColors(rng, 3);
                colors = [a[0], a[1], a[2], a[2], a[1], a[0]];
            }
            else if (p.Count == 1)
                colors = [.. Enumerable.Repeat(p[0], 6)];
            else if (p.Count == 2)
                colors = [p[0], p[0], p[0], p[1], p[1], p[1]];
            else
                colors = [.. Enumerable.Range(0, 6).Select(i => i < p.Count ? p[i] : null!)];
            for (var i = 0; i < 6; i++)
            {
                var c = colors[i];
                if (c is not null)
                    events.Add(new LightEvent($"Light {i + 1}", 0, c));
            }
        }

        Pair(cast.Spout, cast.SpoutColors, "Spout/Helix Left", "Spout/Helix Right");
        Pair(cast.Helix, cast.HelixColors, "Spout/Helix Left", "Spout/Helix Right");// shares the Spout/Helix rows
        Pair(cast.Doves, cast.DoveColors, "Dove Left", "Dove Right");
    }

    /// <summary>
    /// A catalog effect over the ordered rows. An auto-picked effect on a varied stretch of at least two
    /// minimum spans is divided into back-to-back spans, each with its own pick; otherwise the whole
    /// length is one span.
    /// </summary>
    private static void Fx(List<LightEvent> events, List<FxBlock> blocks, MusicAnalysis part,
        FxSpec spec, string[] rows, string markerRow, int first, int len, Random rng, bool vary = false)
    {
        // A fixed effect, a non-varied call or fewer than 60 frames gives one span. An Auto effect
        // is then replaced by one of enum values 1 to 3.
        if (!vary || spec.Effect != FxEffect.Auto || len < MinEffectSpan * 2)
        {
            FxSpan(events, blocks, part, spec, spec.Effect == FxEffect.Auto ? (FxEffect)(1 + rng.Next(3)) : spec.Effect,
                rows, markerRow, first, len, rng);
            return;
        }
        FxEffect? previous = null;
        var used = new HashSet<FxEffect>();
        foreach (var (from, to) in EffectSpans(part, first, len))
        {
            // Spans are inclusive, so a span's length is to - from + 1.
            var effect = PickEffect(part, from, to - from + 1, previous, used, rng);
            FxSpan(events, blocks, part, spec, effect, rows, markerRow, from, to - from + 1, rng);
            previous = effect;
            used.Add(effect);
        }
    }

    /// <summary>
    /// Divides the frames into inclusive (first, last) spans: cut at the first section start 40-90 frames
    /// on, failing that the first beat 50-90 frames on, failing that the beat nearest 70 frames on; no
    /// span is cut shorter than <see cref="MinEffectSpan"/> frames.
    /// </summary>
    internal static List<(int First, int Last)> EffectSpans(MusicAnalysis part, int first, int len)
    {
        // end is exclusive.
        var end = first + len;
        var sectionStarts = part.Sections.Select(s => s.StartCol).ToHashSet();
        // Section starts join the downbeats, so either can be a cut.
        var beats = part.DownbeatCols.Concat(sectionStarts).Distinct().OrderBy(c => c).ToList();
        var spans = new List<(int, int)>();
        var at = first;
        // Cuts continue only while at least 80 frames remain; whatever is left becomes the last
        // span.
        while (end - at >= 80)
        {
            // FirstOrDefault returns 0 when nothing matches, and a real cut is always at least 40,
            // so 0 means no candidate.
            var cut = beats.FirstOrDefault(c => sectionStarts.Contains(c) && c >= at + 40 && c <= at + 90
                                                && end - c >= MinEffectSpan);
            if (cut == 0)
                cut = beats.FirstOrDefault(c => c >= at + 50 && c <= at + 90 && end - c >= MinEffectSpan);
            if (cut == 0)
                cut = part.SnapToBeat(at + 70, 2);
            // Stops cutting when the snapped beat would leave either side shorter than the minimum
            // span.
            if (end - cut < MinEffectSpan || cut - at < MinEffectSpan)
                break;
            // For first = 30, len = 170 and a section start at 100, the first span is (30, 99). If
            // the snap at 170 then returns 170, the spans become (100, 169) and (170, 199).
            spans.Add((at, cut - 1));
            at = cut;
        }

        spans.Add((at, end - 1));
        return spans;
    }

    /// <summary>A weighted pick over the catalog: energy and section fit decide, unused over used, never a back-to-back repeat.</summary>
    private static FxEffect PickEffect(MusicAnalysis part, int from, int len, FxEffect? previous,
        HashSet<FxEffect> used, Random rng)
    {
        // Column indexes are clamped into the part; a part with no columns counts as energy 0.5.
        var energy = part.Cols > 0 ? part.MeanEnergy(Math.Min(from, part.Cols - 1), Math.Min(part.Cols - 1, from + len - 1)) : 0.5;
        // Quiet stretches, intros and breakdowns count as restful and favor Sparkle.
        var restful = energy < 0.35 || part.SectionAt(Math.Min(from, Math.Max(0, part.Cols - 1))).Kind is SectionKind.Intro or SectionKind.Breakdown;
        (FxEffect Effect, double Weight)[] pool =
        [
            (FxEffect.Scroll, 3),
            (FxEffect.Bounce, energy > 0.55 ? 4 : 2),
            (FxEffect.Sparkle, restful ? 5 : 1),
        ];
        var weights = new double[pool.Length];
        var total = 0.0;
        for (var i = 0; i < pool.Length; i++)
        {
            // The previous effect weighs 0 and any unused effect weighs three times as much. With
            // energy 0.6, not restful, and Scroll just used, the weights are 0, 12 and 3, so
            // Bounce is picked 12 times out of 15.
            weights[i] = pool[i].Effect == previous ? 0 : pool[i].Weight * (used.Contains(pool[i].Effect) ? 1 : 3);
            total += weights[i];
        }

        var roll = rng.NextDouble() * total;
        for (var i = 0; i < pool.Length; i++)
        {
            roll -= weights[i];
            if (roll <= 0)
                return pool[i].Effect;
        }

        // Reached only if rounding leaves the roll above zero after every weight is subtracted.
        return pool[0].Effect;
    }

    /// <summary>One catalog effect over one span.</summary>
    private static void FxSpan(List<LightEvent> events, List<FxBlock> blocks, MusicAnalysis part,
        FxSpec spec, FxEffect effect, string[] rows, string markerRow, int first, int len, Random rng)
    {
        // The gradient needs exactly seven module rows; anywhere else a Gradient effect lands in
        // the default case and becomes Sparkle.
        if (effect == FxEffect.Gradient && rows.Length == 7)
        {
            GradientAcrossModules(events, spec, rows, first, len, rng);
            return;
        }

        var count = rows.Length;
        // One bit per row: 127 for seven rows and 63 for six.
        var all = (1 << count) - 1;
        // Bits past the last row are dropped, and a mask that is zero or becomes empty selects
        // every row, so sel is never empty.
        var mask = spec.Modules > 0 ? spec.Modules & all : all;
        if (mask == 0)
            mask = all;

        var sel = Enumerable.Range(0, count).Where(j => (mask & (1 << j)) != 0).ToArray();
        // A beat period under 3 frames is raised to 3.
        var bp = Math.Max(3, part.BeatCols_Period);
        var energy = part.Cols > 0
            ? part.MeanEnergy(Math.Min(first, part.Cols - 1), Math.Min(part.Cols - 1, first + len - 1)) : 0.5;
        var grid = new string[count][];
        for (var i = 0; i < count; i++)
            grid[i] = new string[len];
        // Each effect fills its own settings into this config, and the block keeps it.
        var cfg = new LightingEffectsConfig { FxRow = markerRow, Description = $"Stage {effect}" };
        var isSel = Enumerable.Range(0, count).Select(j => (mask & (1 << j)) != 0).ToArray();

        switch (effect)
        {
            case FxEffect.Scroll:
                // Only effects covering every row may use the center directions.
                Scroll(spec, grid, sel, len, bp, energy, rng, cfg, isSel, allModules: mask == all);
                break;
            case FxEffect.Bounce:
                Bounce(spec, grid, sel, len, bp, energy, rng, cfg, isSel);
                break;
            default:
                Sparkle(spec, grid, sel, count, len, bp, rng, cfg, isSel);
                break;
        }

        // Deselected rows sit still on a selected row's first color.
        var frame = FirstColor(grid, sel) ?? "#FFFFFF";
        foreach (var j in Enumerable.Range(0, count).Except(sel))
            for (var t = 0; t < len; t++)
                grid[j][t] = frame;

        // One event per color change on each row.
        for (var i = 0; i < count; i++)
        {
            string? prev = null;
            for (var t = 0; t < len; t++)
            {
                var c = grid[i][t];
                // Empty cells add no event, and each event is placed at the span start plus the
                // frame offset.
                if (c is not null && !string.Equals(c, prev, StringComparison.OrdinalIgnoreCase))
                {
                    events.Add(new LightEvent(rows[i], first + t, c));
                    prev = c;
                }
            }
        }

        // Block ends are inclusive, like the spans.
        blocks.Add(new FxBlock(first, first + len - 1, cfg));
    }

    /// <summary>
    /// A gradient across the modules of one gradient group, two side colors per module; the other
    /// modules hold the first color.
    /// </summary>
    private static void GradientAcrossModules(List<LightEvent> events, FxSpec spec, string[] rows,
        int first, int len, Random rng)
    {
        // The cast's module mask is used only if it equals one of the groups; otherwise a group is
        // picked at random.
        var group = GradientGroups.Contains(spec.Modules) ? spec.Modules : GradientGroups[rng.Next(GradientGroups.Length)];
        var colors = spec.Colors.Take(3).ToList();
        // Up to three colors are used; with none, two auto colors are drawn, and a single color is
        // padded with one auto color.
        if (colors.Count == 0)
            colors = AutoColors(rng, 2);
        while (colors.Count < 2)
            colors.Add(AutoColors(rng, 1, colors)[0]);

        var selected = Enumerable.Range(0, rows.Length).Where(j => (group & (1 << j)) != 0).ToArray();
        // Each module has a left and a right side slot, so the colors spread over twice as many
        // slots as modules.
        var slots = selected.Length * 2;
        string Color(int k)
        {
            // With group 7 (three modules, six slots) and two colors, slot 0 gets the first color
            // and slot 5 the second. With three colors, slot 5 maps to t = 2, i = 1, a fraction of
            // 1, and so the third color.
            var t = (double)k / (slots - 1) * (colors.Count - 1);
            var i = Math.Min((int)t, colors.Count - 2);
            return ColorMath.Lerp(colors[i], colors[i + 1], t - i);
        }

        for (var m = 0; m < selected.Length; m++)
        {
            var row = rows[selected[m]];
            // Events already placed on this module row inside the span are removed, because its
            // two side rows carry the gradient instead.
            events.RemoveAll(e => e.Row == row && e.Col >= first && e.Col < first + len);
            for (var side = 0; side < 2; side++)
            {
                var c = Color(m * 2 + side);
                events.Add(new LightEvent($"{row} - {(side == 0 ? "Left" : "Right")} Side", first, c, len, c));
            }
        }

        // Modules outside the group switch to the first color at the span start.
        for (var j = 0; j < rows.Length; j++)
            if ((group & (1 << j)) == 0)
                events.Add(new LightEvent(rows[j], first, colors[0]));
    }

    private static string? FirstColor(string[][] grid, int[] sel)
    {
        foreach (var j in sel)
            if (grid[j][0] is { } c)
                return c;
        return null;
    }

    /// <summary>
    /// With no cast colors three auto colors are used, and the list is padded to atLeast with auto
    /// colors it does not already hold.
    /// </summary>
    private static List<string> EffectColors(FxSpec spec, Random rng, int atLeast = 2)
    {
        var colors = spec.Colors.ToList();
        if (colors.Count == 0)
            colors = AutoColors(rng, 3);
        while (colors.Count < atLeast)
            colors.Add(AutoColors(rng, 1, colors)[0]);
        return colors;
    }

    /// <summary>
    /// A scrolling wash: the palette moves across the selected rows, solid or blended. The direction
    /// comes from the cast or is picked; the center directions need all modules, and ping-pong falls
    /// back to left.
    /// </summary>
    private static void Scroll(FxSpec spec, string[][] grid, int[] sel, int len, double bp, double energy,
        Random rng, LightingEffectsConfig cfg, bool[] all, bool allModules)
    {
        var colors = EffectColors(spec, rng);

        // Frames per step, halved when the energy is high.
        var width = Math.Clamp((int)Math.Round(bp / (energy > 0.7 ? 2.0 : 1.0)), 2, 8);
        // Each color spans one or two row positions.
        var length = rng.Next(1, 3);
        // Auto fill blends about four times in ten.
        var blend = spec.Fill == FxFill.Blend || (spec.Fill == FxFill.Auto && rng.NextDouble() < 0.40);
        var dirs = spec.Direction;
        if (dirs == FxDirection.Auto)
            dirs = (FxDirection)(1 + rng.Next(allModules ? 4 : 2));
        if (dirs is FxDirection.CenterIn or FxDirection.CenterOut && !allModules)
            dirs = FxDirection.Left;
        if (dirs == FxDirection.PingPong)
            dirs = FxDirection.Left;

        var s = sel.Length;
        var palette = colors.Count;
        var cycle = palette * length;
        for (var j = 0; j < s; j++)
        {
            var i = sel[j];
            // Distance of the row from the middle of the selection; with seven rows, row 0 gives 3
            // and row 3 gives 0.
            var edge = (int)Math.Round(Math.Abs(2.0 * j - (s - 1)) / 2.0);
            var pos = dirs switch
            {
                FxDirection.Left => j,
                FxDirection.Right => s - 1 - j,
                FxDirection.CenterOut => edge,
                _ => (s - 1) / 2 - edge,
            };

            for (var t = 0; t < len; t++)
            {
                if (blend)
                {
                    // Position along the palette, shifted over time.
                    var p = (pos - (double)t / width) / length;
                    // Wraps negative positions back into the range 0 to palette.
                    p = (p % palette + palette) % palette;
                    var h = (int)Math.Floor(p);
                    grid[i][t] = Mix(colors[h % palette], colors[(h + 1) % palette], p - h);
                }
                else
                {
                    // Solid steps once every width frames. With three colors, length 1, width 4
                    // and pos 2, frame 0 shows color 2 and frame 4 shows color 1.
                    var p = (pos - t / width) % cycle;
                    p = (p % cycle + cycle) % cycle;
                    grid[i][t] = colors[p / length];
                }
            }
        }

        cfg.ScrollModules = all;
        cfg.ScrollColors = [.. colors];
        cfg.ScrollDirection = dirs switch
        {
            FxDirection.Right => "Right",
            FxDirection.CenterIn => "CenterIn",
            FxDirection.CenterOut => "CenterOut",
            _ => "Left",
        };
        cfg.ScrollFillType = blend ? "Blend" : "Solid";
        cfg.ScrollCycleMode = "Loop";
        // Converts frames per step into seconds at ten frames per second.
        cfg.ScrollSpeedSeconds = width / 10.0;
        cfg.ScrollWidth = length;
    }

    /// <summary>
    /// A bouncing wash over the selected rows. Flow fills each row in turn and holds it, pass by pass
    /// through the palette; Single lights one row at a time over a background color; Blend runs the
    /// palette across the rows like a blended scroll.
    /// </summary>
    private static void Bounce(FxSpec spec, string[][] grid, int[] sel, int len, double bp, double energy,
        Random rng, LightingEffectsConfig cfg, bool[] all)
    {
        var colors = EffectColors(spec, rng);
        // The energy threshold here is 0.6, against 0.7 in Scroll.
        var width = Math.Clamp((int)Math.Round(bp / (energy > 0.6 ? 2.0 : 1.0)), 2, 8);
        // Auto fill becomes one of enum values 1 to 3.
        var fill = spec.Fill == FxFill.Auto ? (FxFill)(1 + rng.Next(3)) : spec.Fill;
        var dir = spec.Direction is FxDirection.Left or FxDirection.Right or FxDirection.PingPong
            ? spec.Direction
            : new[] { FxDirection.Left, FxDirection.Right, FxDirection.PingPong }[rng.Next(3)];
        // Right always runs the rows in reverse, and PingPong reverses them on odd passes.
        int[] Order(int pass) => dir == FxDirection.Right || (dir == FxDirection.PingPong && pass % 2 == 1)
            ? [.. sel.Reverse()]
            : sel;

        var s = sel.Length;
        var palette = colors.Count;
        // The background is always drawn, but only Single uses it.
        var background = AutoColors(rng, 1, colors)[0];
        if (fill == FxFill.Blend)
        {
            for (var j = 0; j < s; j++)
                for (var t = 0; t < len; t++)
                {
                    // Each pass lasts two steps per palette color, and a row's place in that
                    // pass's order delays it by half a step.
                    var forward = Array.IndexOf(Order(t / (width * 2 * palette)), sel[j]);
                    var p = t / (width * 2.0) - forward * 0.5;
                    p = (p % palette + palette) % palette;
                    var h = (int)Math.Floor(p);
                    grid[sel[j]][t] = Mix(colors[h % palette], colors[(h + 1) % palette], p - h);
                }
        }
        else if (fill == FxFill.Single)
        {
            foreach (var i in sel)
                for (var t = 0; t < len; t++)
                    grid[i][t] = background;
            var pass = 0;
            // Each hit lights one row for width frames, then it returns to the background. With
            // width 3 and three rows going Left, frames 0-8 light the rows in turn in color 0, and
            // frame 9 starts pass 1 in color 1.
            for (var hit = 0; hit * width < len; pass++)
                foreach (var i in Order(pass))
                {
                    if (hit * width >= len)
                        break;
                    for (var t = hit * width; t < Math.Min(len, (hit + 1) * width); t++)
                        grid[i][t] = colors[pass % palette];
                    hit++;
                }
        }
        else
        {
            // Flow starts every row on the last color; each hit repaints its row from that frame
            // to the end, so a row holds its color until the next pass reaches it.
            foreach (var i in sel)
                for (var t = 0; t < len; t++)
                    grid[i][t] = colors[^1];
            var pass = 0;
            for (var hit = 0; hit * width < len; pass++)
                foreach (var i in Order(pass))
                {
                    if (hit * width >= len)
                        break;
                    for (var t = hit * width; t < len; t++)
                        grid[i][t] = colors[pass % palette];
                    hit++;
                }
        }

        cfg.BounceModules = all;
        cfg.BounceColors = [.. colors];
        cfg.BounceDirection = dir switch
        {
            FxDirection.Right => "Right",
            FxDirection.PingPong => "PingPong",
            _ => "Left",
        };
        // PingPong always starts from the left.
        cfg.BouncePingPongStartLeft = true;
        cfg.BounceSpeedSeconds = width / 10.0;
        cfg.BounceFillType = fill switch
        {
            FxFill.Blend => "Blend",
            FxFill.Single => "Single",
            _ => "Flow",
        };
        if (fill == FxFill.Blend)
            cfg.BounceBlendMode = "Loop";
        if (fill == FxFill.Single)
            cfg.BounceBackground = background;
    }

    /// <summary>
    /// Glints over a background color, run by run. Random lights a shuffled set of rows with the glint
    /// colors each run; FadeUp and FadeDown light one row per run with the first glint and fade it back.
    /// </summary>
    private static void Sparkle(FxSpec spec, string[][] grid, int[] sel, int m, int len, double bp,
        Random rng, LightingEffectsConfig cfg, bool[] all)
    {
        // The background is the cast background, else the first cast color, else an auto color.
        var background = spec.Background ?? (spec.Colors.Count > 0 ? spec.Colors[0] : AutoColors(rng, 1)[0]);
        var glints = spec.Glints.Take(2).ToList();
        // At most two glints; with none given, the cast colors after the first are used, else
        // white plus zero or one auto color.
        if (glints.Count == 0 && spec.Colors.Count > 1)
            glints = spec.Colors.Skip(1).Take(2).ToList();
        if (glints.Count == 0)
            glints = [Safe("#FFFFFF"), .. AutoColors(rng, 1, [background]).Take(rng.Next(0, 2))];

        // For a beat period of 3, run = Math.Round(1.5) = 2 (halves round to even) and life = 4.
        var run = Math.Clamp((int)Math.Round(bp / 2.0), 2, 5);
        var life = Math.Clamp(run * 2, 3, 8);
        var s = sel.Length;
        if (spec.Mode == SparkleCastMode.Random)
        {
            // Each run lights as many rows as there are glints, one glint each, and the rest show
            // the background.
            for (var gi = 0; gi * run < len; gi++)
            {
                // Each run shuffles the rows; the first ones in the shuffle glint.
                var shuffled = sel.OrderBy(_ => rng.Next()).ToArray();
                for (var t = gi * run; t < Math.Min(len, (gi + 1) * run); t++)
                    foreach (var i in sel)
                    {
                        var turn = Array.IndexOf(shuffled, i);
                        grid[i][t] = turn < glints.Count ? glints[turn] : background;
                    }
            }
        }
        else
        {
            var colour = glints[0];
            var up = spec.Mode == SparkleCastMode.FadeUp;
            // One row per run, never the same row twice in a row.
            var pick = new int[len / run + 2];
            var last = -1;
            for (var k = 0; k < pick.Length; k++)
            {
                int next;
                do
                    next = sel[rng.Next(s)];
                while (s > 1 && next == last);
                pick[k] = next;
                last = next;
            }

            foreach (var i in sel)
                for (var t = 0; t < len; t++)
                {
                    var g = t / run;
                    var tt = t - g * run;
                    var c = background;
                    if (pick[g] == i)
                        c = up ? Mix(background, colour, Math.Min(1, (tt + 1) / (double)Math.Min(life, run))) : colour;
                    else
                        for (var k = 1; k <= g && t - (g - k + 1) * run < life; k++)
                            if (pick[g - k] == i)
                            {
                                c = Mix(colour, background, Math.Min(1, (t - (g - k + 1) * run + 1) / (double)life));
                                break;
                            }
                    grid[i][t] = c;
                }
        }

        cfg.SparkleModules = all;
        cfg.SparkleBackground = background;
        cfg.SparkleSpeedSeconds = run / 10.0;
        cfg.SparkleMode = spec.Mode switch
        {
            SparkleCastMode.FadeUp => "FadeUpDown",
            SparkleCastMode.FadeDown => "FadeDown",
            _ => "Random",
        };
        if (spec.Mode != SparkleCastMode.Random)
            cfg.SparkleFadeSeconds = Math.Clamp(life / 10.0, 0.2, 1);
        cfg.SparkleGlint1 = glints[0];
        // A second glint is recorded only in Random mode, the only mode that uses it.
        if (glints.Count > 1 && spec.Mode == SparkleCastMode.Random)
            cfg.SparkleGlint2 = glints[1];
    }

    /// <summary>
    /// Events holds every light change in the order added; Fx holds one block per effect span.
    /// </summary>
    public sealed record Result(List<LightEvent> Events, List<FxBlock> Fx);
}
