/*
 * Turns a show's layered valve effects into display objects. Build groups the blocks by layer,
 * sorts each group by start column and flags neighbouring blocks that overlap. It also flags
 * blocks that fail their own validation or release after the show's last column, then wraps every
 * block with a one-line name, a multi-line tooltip and that flag. BuildRows emits the three layer
 * rows whose labels IsLayerRow parses back. BlockAt and BlockAtAnyLayer find the block covering a
 * column, counting tail cells. Static stroke arrays hold small polyline icons, one picked per
 * effect.
 */
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Rendering;

/// <summary>
/// Wave 2.0 blocks as they are drawn: a child grid along the song, three layer rows under a parent
/// group. Adds colors and display text to the blocks of a show.
/// </summary>
public sealed class Wave2View
{
    /// <summary>
    /// Row labels are this prefix plus the layer number, such as "WV2 Layer 2", and IsLayerRow
    /// matches it with ordinal comparison, so the two must change together.
    /// </summary>
    public const string LayerPrefix = "WV2 Layer ";
    public const string GroupKey = "Wave 2.0 layers";

    // ARGB colors.
    public const uint WaveRowArgb = 0xFF005493;
    public const uint OverwriteArgb = 0xFF0F7C8F;
    public const uint RetainArgb = 0xFF7B4FC9;
    public const uint ConflictArgb = 0xFFD32F2F;

    /// <summary>
    /// Shared result for a null show or one without blocks, so callers can use Blocks and HasBlocks
    /// without null checks.
    /// </summary>
    public static readonly Wave2View Empty = new(new List<Wave2BlockVisual>(), 0);

    private readonly List<Wave2BlockVisual> _blocks;
    public IReadOnlyList<Wave2BlockVisual> Blocks => _blocks;
    public bool HasBlocks => _blocks.Count > 0;

    private Wave2View(List<Wave2BlockVisual> blocks, int reserved) { _blocks = blocks; }

    public static string LayerLabel(int layer) => LayerPrefix + layer;

    static (double X, double Y)[] Circle(double cx, double cy, double r)
    {
        // Thirteen points with the angle stepping by a twelfth of a turn make the last point equal
        // the first, closing the polyline into a 12-sided ring; radius 3.5 at (12, 6) starts and
        // ends at (15.5, 6).
        return Enumerable.Range(0, 13).Select(i =>
        {
            var angle = 2 * Math.PI * i / 12;
            return (cx + r * Math.Cos(angle), cy + r * Math.Sin(angle));
        }).ToArray();
    }

    /// <summary>
    /// Each icon is an array of strokes, and each stroke is a polyline of points lying within about
    /// 0–22 across and 0–12 down.
    /// </summary>
    static readonly (double X, double Y)[][] OnIcon =
    {
        Circle(12, 6, 3.5),
        Circle(12, 6, 2.0),
        Circle(12, 6, 0.8),
    };

    static readonly (double X, double Y)[][] OffIcon =
    {
        Circle(12, 6, 4.0),
        new[] { (8.5, 9.5), (15.5, 2.5) },
    };

    static readonly (double X, double Y)[][] LeftToRightIcon =
    {
        new[] { (2.0, 6.0), (22.0, 6.0) },
        new[] { (16.0, 1.0), (22.0, 6.0), (16.0, 11.0) },
    };

    static readonly (double X, double Y)[][] RightToLeftIcon =
    {
        new[] { (22.0, 6.0), (2.0, 6.0) },
        new[] { (8.0, 1.0), (2.0, 6.0), (8.0, 11.0) },
    };

    static readonly (double X, double Y)[][] BothIcon =
    {
        new[] { (2.0, 6.0), (22.0, 6.0) },
        new[] { (7.0, 1.0), (2.0, 6.0), (7.0, 11.0) },
        new[] { (17.0, 1.0), (22.0, 6.0), (17.0, 11.0) },
    };

    static readonly (double X, double Y)[][] CenterOutIcon =
    {
        new[] { (12.0, 0.0), (12.0, 12.0) },
        new[] { (10.0, 6.0), (2.0, 6.0) },
        new[] { (6.0, 2.0), (2.0, 6.0), (6.0, 10.0) },
        new[] { (14.0, 6.0), (22.0, 6.0) },
        new[] { (18.0, 2.0), (22.0, 6.0), (18.0, 10.0) },
    };

    static readonly (double X, double Y)[][] SidesInIcon =
    {
        new[] { (12.0, 0.0), (12.0, 12.0) },
        new[] { (2.0, 6.0), (9.0, 6.0) },
        new[] { (5.0, 2.0), (9.0, 6.0), (5.0, 10.0) },
        new[] { (22.0, 6.0), (15.0, 6.0) },
        new[] { (19.0, 2.0), (15.0, 6.0), (19.0, 10.0) },
    };

    static readonly (double X, double Y)[][] FireworkIcon =
    {
        new[] { (12.0, 6.0), (22.0, 6.0) },
        new[] { (12.0, 6.0), (2.0, 6.0) },
        new[] { (12.0, 6.0), (12.0, 0.5) },
        new[] { (12.0, 6.0), (12.0, 11.5) },
        new[] { (12.0, 6.0), (19.0, 1.5) },
        new[] { (12.0, 6.0), (5.0, 1.5) },
        new[] { (12.0, 6.0), (19.0, 10.5) },
        new[] { (12.0, 6.0), (5.0, 10.5) },
    };

    static readonly (double X, double Y)[][] RandomIcon =
    {
        new[] { (1.0, 3.0), (6.0, 3.0), (9.0, 4.0), (12.0, 6.0), (15.0, 8.0), (18.0, 9.0), (21.0, 9.0) },
        new[] { (18.0, 6.5), (21.0, 9.0), (18.0, 11.5) },
        new[] { (1.0, 9.0), (6.0, 9.0), (9.0, 8.0), (12.0, 6.0), (15.0, 4.0), (18.0, 3.0), (21.0, 3.0) },
        new[] { (18.0, 0.5), (21.0, 3.0), (18.0, 5.5) },
    };

    /// <summary>
    /// Returns the shared static arrays rather than copies, and every effect not listed, such as
    /// Lines or Bounce, falls through to RandomIcon.
    /// </summary>
    public static (double X, double Y)[][] IconStrokes(Wave2Effect effect) => effect switch
    {
        Wave2Effect.On => OnIcon,
        Wave2Effect.Off => OffIcon,
        Wave2Effect.LeftToRight => LeftToRightIcon,
        Wave2Effect.RightToLeft => RightToLeftIcon,
        Wave2Effect.BothDirections => BothIcon,
        Wave2Effect.CenterOut => CenterOutIcon,
        Wave2Effect.SidesIn => SidesInIcon,
        Wave2Effect.Firework => FireworkIcon,
        _ => RandomIcon,
    };

    public static bool IsLayerRow(string label, out int layer)
    {
        // Needed because the StartsWith check can short-circuit before TryParse assigns it; a
        // parsed value outside 1–3, such as 4, stays in layer while the method returns false.
        layer = 0;
        return label.StartsWith(LayerPrefix, StringComparison.Ordinal)
            && int.TryParse(label.AsSpan(LayerPrefix.Length), out layer)
            && layer is >= 1 and <= 3;
    }

    public static bool IsLayerRow(string label) => IsLayerRow(label, out _);

    public static IEnumerable<DisplayRow> BuildRows(string sectionKey)
    {
        // The label carries the identity that IsLayerRow recognises, while DisplayLabel holds the
        // shorter "Layer n" text shown to the user; all three rows sit under GroupKey.
        for (var layer = 1; layer <= 3; layer++)
            yield return new DisplayRow(LayerLabel(layer), DisplayRowKind.GroupChild, 1, RowHeaderStyle.ChildGray, GroupKey)
            {
                SectionKey = sectionKey,
                DisplayLabel = $"Layer {layer}",
            };
    }

    public static Wave2View Build(Show show)
    {
        var data = show?.Wave2;
        // A null show, null Wave2 data or an empty block list all give Empty; past this point show
        // is known to be non-null, which the later TotalCols read relies on.
        if (data?.Blocks is not { Count: > 0 })
            return Empty;

        // Neighbouring effects on a layer that occupy the same columns are a conflict.
        var conflicted = new HashSet<Guid>();
        // Only neighbours in start order are compared, and both blocks of an overlapping pair are
        // marked.
        foreach (var group in data.Blocks.GroupBy(b => b.Layer))
        {
            var ordered = group.OrderBy(b => b.StartCol).ToList();
            for (var i = 1; i < ordered.Count; i++)
            {
                // The comparison is inclusive, so a block starting at 10 overlaps one whose
                // occupied end column is 10.
                if (ordered[i].StartCol <= ordered[i - 1].OccupiedEndCol)
                {
                    conflicted.Add(ordered[i].Id);
                    conflicted.Add(ordered[i - 1].Id);
                }
            }
        }

        var blocks = data.Blocks.Select(b =>
        {
            var issues = b.Validate();
            // Three separate reasons make a block bad, but the tooltip adds only one: the first
            // validation issue wins, then the overlap, then running past the end.
            var bad = conflicted.Contains(b.Id) || issues.Count > 0 || b.ReleaseCol > show.TotalCols;
            var tip = Tooltip(b);
            if (bad)
                tip += Environment.NewLine + (issues.Count > 0
                    ? issues[0]
                    : conflicted.Contains(b.Id)
                        ? "Overlaps another effect on this layer."
                        : "Runs past the end of the song.");
            return new Wave2BlockVisual(b, Name(b), tip, bad);
        }).ToList();

        return new Wave2View(blocks, 0);
    }

    public IEnumerable<Wave2BlockVisual> BlocksInLayer(int layer) => _blocks.Where(v => v.Layer == layer);

    /// <summary>
    /// Coverage is inclusive and extends over the tail: StartCol 4, EndCol 9 and TailCells 2 cover
    /// columns 4 to 11; the first match in list order is returned.
    /// </summary>
    public Wave2BlockVisual? BlockAt(int layer, int col)
        => _blocks.FirstOrDefault(v => v.Layer == layer && col >= v.StartCol && col <= v.EndCol + v.TailCells);

    /// <summary>
    /// Where blocks on several layers cover the column, the one on the highest layer number wins.
    /// </summary>
    public Wave2BlockVisual? BlockAtAnyLayer(int col)
        => _blocks.Where(v => col >= v.StartCol && col <= v.EndCol + v.TailCells).OrderByDescending(v => v.Layer).FirstOrDefault();

    /// <summary>
    /// RangeStart is zero-based and the text is one-based and inclusive: start 0, width 8 gives
    /// "Valves 1-8".
    /// </summary>
    public static string RangeText(Wave2Block b) => $"Valves {b.RangeStart + 1}-{b.RangeStart + b.RangeWidth}";

    public static string ModulesText(int mask)
    {
        // This mask short-circuits to "All" before any module list is built.
        if (mask == 127) return "All";
        var modules = Wave2Geometry.Modules(mask);
        var parts = new List<string>();
        // Runs of three or more consecutive modules collapse to "a-b", and shorter runs are listed
        // with commas: modules 1,2,3,5,6 give "M1-3,5,6". An empty list gives "M".
        for (var i = 0; i < modules.Count; i++)
        {
            var j = i;
            while (j + 1 < modules.Count && modules[j + 1] == modules[j] + 1) j++;
            parts.Add(j - i >= 2 ? $"{modules[i]}-{modules[j]}" : string.Join(",", modules.Skip(i).Take(j - i + 1)));
            // Jumping to the run's end lets the loop increment move past the whole run.
            i = j;
        }
        return "M" + string.Join(",", parts);
    }

    /// <summary>
    /// An empty result means no detail, and both Name and Tooltip then leave the detail part out.
    /// </summary>
    static string Detail(Wave2Block b)
    {
        if (Wave2EffectTraits.IsTraveling(b.Effect))
        {
            return b.Style switch
            {
                Wave2Style.Wave => "Wave",
                Wave2Style.WaveOn => "Wave On",
                Wave2Style.WaveOff => "Wave Off",
                Wave2Style.Singular => "Singular",
                _ => "Wave",
            };
        }
        if (b.Effect is Wave2Effect.Firework)
            return b.Size == 1 ? "1 explosion" : $"{b.Size} explosions";
        if ((int)b.Effect is 8) // Lines: a retired number (Wave2EffectTraits.IsDefined refuses 8 and 10)
        {
            var kind = $"{b.Direction} x{b.Size}";
            var drawing = b.Repeat switch
            {
                Wave2Repeat.Once => " Once",
                Wave2Repeat.Loop => " Loop",
                _ => " Fill",
            };
            return kind + drawing;
        }
        if ((int)b.Effect is 10) // Bounce
            return $"{b.Size} @ {b.SpeedTenths / 10.0:0.0}s";
        return "";
    }

    public static string Name(Wave2Block b)
    {
        var tail = Detail(b);
        // Parts are joined with " · ". Only the Overwrite and Ripple builds are appended, as their
        // enum names, after the valves or modules text.
        var text = Wave2EffectTraits.DisplayName(b.Effect)
                   + (tail.Length > 0 ? " · " + tail : "")
                   + " · " + (b.IsRange ? RangeText(b) : ModulesText(b.ModuleMask))
                   + (b.Build is Wave2Build.Odd or Wave2Build.Even ? " " + b.Build : "");
        if (b.PopTenths > 0)
            text += $" · Pop {b.PopTenths / 10.0:0.0}s";
        if (b.Protection == Wave2Protection.Retain)
            text += " · Retain";
        return text;
    }

    /// <summary>
    /// Build values not mapped here fall back to their enum name.
    /// </summary>
    static string BuildText(Wave2Build build) => build switch
    {
        Wave2Build.Module => "each module",
        Wave2Build.Group => "Group",
        _ => build.ToString(),
    };

    public static string Tooltip(Wave2Block b)
    {
        var lines = new List<string>
        {
            $"Layer {b.Layer} — {Wave2EffectTraits.DisplayName(b.Effect)}",
            b.IsRange
                ? "Valves: " + RangeText(b) + (b.Build is Wave2Build.Odd or Wave2Build.Even ? $" ({b.Build})" : "")
                : "Modules: " + ModulesText(b.ModuleMask)
                  + ((b.Build is Wave2Build.Module or Wave2Build.Group) && Wave2Geometry.Modules(b.ModuleMask).Count <= 1
                      ? "" : " (" + BuildText(b.Build) + ")"),
        };

        var detail = Detail(b);
        if (detail.Length > 0)
            lines.Add(detail);

        // Lines always get a repeat line, even with PopTenths at zero. Other effects get a Pop
        // line only when PopTenths is positive, and On describes an equal on/off loop.
        if ((int)b.Effect is 8) // Lines: a retired number (Wave2EffectTraits.IsDefined refuses 8 and 10)
        {
            lines.Add(b.Repeat switch
            {
                Wave2Repeat.Once => $"Once: a new valve every {b.PopTenths / 10.0:0.0} s, {b.Size} valves apart, one pass",
                Wave2Repeat.Loop => $"Loop: a new valve every {b.PopTenths / 10.0:0.0} s, {b.Size} valves apart, repeating",
                _ => $"Fill Time: {b.Size} valves apart, one pass over the selection",
            });
        }
        else if (b.PopTenths > 0)
            lines.Add(b.Effect is Wave2Effect.On
                ? $"Pop It: on {b.PopTenths / 10.0:0.0} s, off {b.PopTenths / 10.0:0.0} s, in a loop"
                : $"Pop It: each valve pops {b.PopTenths / 10.0:0.0} s, then the front moves on");

        // Any tail cells add a fixed " + 1.0 s": LengthSeconds 4 with a tail and Retain protection
        // gives "4.0 s + 1.0 s · Retain".
        lines.Add($"{b.LengthSeconds:0.0} s{(b.TailCells > 0 ? " + 1.0 s" : "")} · {b.Protection}");
        return string.Join(Environment.NewLine, lines);
    }
}
